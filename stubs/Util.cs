// A stand-in for the agent's API: its string, query, logging, profile and message utilities.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using com.wily.dotnetglue.java.util;

namespace com.wily.util
{
    public sealed class StringUtils
    {
        /// <summary>Replaces every occurrence of pattern in text.</summary>
        public static String replace(String text, String pattern, String replacement)
        {
            return text.Replace(pattern, replacement);
        }

        /// <summary>Splits list on delimiter; entries are trimmed and empty ones dropped.</summary>
        public static String[] parseList(String list, String delimiter)
        {
            List<String> entries = new List<String>();
            foreach (String entry in list.Split(new String[] { delimiter }, StringSplitOptions.None))
            {
                String trimmed = entry.Trim();
                if (trimmed.Length > 0)
                {
                    entries.Add(trimmed);
                }
            }
            return entries.ToArray();
        }
    }

    public sealed class TomcatUtil
    {
        /// <summary>
        /// Decodes a query string in the given encoding and puts each name with its String[] values.
        /// </summary>
        public static void parseParameters(MapGlue map, String query, String encoding)
        {
            NameValueCollection values = HttpUtility.ParseQueryString(query, Encoding.GetEncoding(encoding));
            foreach (String name in values.AllKeys)
            {
                if (name != null)
                {
                    map.put(name, values.GetValues(name));
                }
            }
        }
    }
}

namespace com.wily.util.feedback
{
    public sealed class Module
    {
        public Module(String name)
        {
        }
    }

    public interface IModuleFeedbackChannel
    {
        void debug(String message);
        void debug(Exception e);
        void verbose(String message);
        void verbose(Exception e);
        void info(String message);
        void warn(String message);
        void error(String message);
        void error(String message, Exception e);
        bool isVerboseEnabled();
    }
}

namespace com.wily.util.properties
{
    /// <summary>
    /// The agent profile: a properties file of key=value lines, blank and # lines skipped.
    /// </summary>
    public class IndexedProperties : PropertiesGlue
    {
        public static IndexedProperties load(String fileName)
        {
            IndexedProperties props = new IndexedProperties();
            foreach (String line in File.ReadAllLines(fileName))
            {
                String text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.Length > 0 && !text.StartsWith("#") && equals > 0)
                {
                    props.setProperty(text.Substring(0, equals).Trim(), text.Substring(equals + 1).Trim());
                }
            }
            return props;
        }

        public String getTrimmedProperty(String key)
        {
            String value = getProperty(key);
            return value == null ? null : value.Trim();
        }

        /// <summary>True or false, in any case; the default when unset or neither.</summary>
        public bool getBooleanProperty(String key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(getTrimmedProperty(key), out value) ? value : defaultValue;
        }
    }
}

namespace com.wily.util.text
{
    /// <summary>
    /// The agent's message catalogue can't be had: the stand-in's messages are their keys.
    /// </summary>
    public interface IStringLocalizer
    {
        String IStringLocalizer_getLocalizedString(String key);
        String IStringLocalizer_getFormattedLocalizedString(String key, Object argument);
    }
}
