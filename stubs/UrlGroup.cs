// A stand-in for the agent's API: URL grouping, which names a URL by the first rule whose path
// prefix it starts with.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using com.wily.dotnetglue.java.util;

namespace com.wily.introscope.agent.urlgroup
{
    public sealed class URLComponents
    {
        public readonly String fProtocol;
        public readonly String fHost;
        public readonly int fPort;
        public readonly String fPath;
        public readonly AbstractMapGlue fParameters;

        /// <summary>parameters holds the query's String[] values by name.</summary>
        public URLComponents(String protocol, String host, int port, String path, AbstractMapGlue parameters)
        {
            fProtocol = protocol;
            fHost = host;
            fPort = port;
            fPath = path;
            fParameters = parameters;
        }

        /// <summary>The first value of a query parameter, or "" when it is absent.</summary>
        public String getParameter(String name)
        {
            String[] values = fParameters == null ? null : fParameters.getValue(name) as String[];
            return values == null || values.Length == 0 ? "" : values[0];
        }
    }

    public sealed class URLGroupRuleContainer
    {
        private static readonly Regex kParameterPattern = new Regex(@"\{param:([^}]*)\}");

        private readonly List<KeyValuePair<String, String>> fRules = new List<KeyValuePair<String, String>>();

        /// <summary>
        /// A path prefix ending in "*" matches any rest of the path; "*" alone matches every path.
        /// </summary>
        public void add(String pathPrefix, String format)
        {
            fRules.Add(new KeyValuePair<String, String>(pathPrefix.TrimEnd('*'), format));
        }

        public int size()
        {
            return fRules.Count;
        }

        /// <summary>
        /// The format of the first rule that matches, with {protocol}, {host}, {port}, {path} and
        /// {param:NAME} filled in; null when no rule matches.
        /// </summary>
        public String matchFirstRule(URLComponents components)
        {
            foreach (KeyValuePair<String, String> rule in fRules)
            {
                if (components.fPath.StartsWith(rule.Key, StringComparison.Ordinal))
                {
                    String name = rule.Value
                        .Replace("{protocol}", components.fProtocol)
                        .Replace("{host}", components.fHost)
                        .Replace("{port}", components.fPort.ToString())
                        .Replace("{path}", components.fPath);
                    return kParameterPattern.Replace(name, m => components.getParameter(m.Groups[1].Value));
                }
            }
            return null;
        }
    }
}
