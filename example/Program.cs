// The example program: it does the agent's part for one page request, on the stand-in agent of
// stubs/, so that the tracers of src/ can be run here.
//   mono Example.exe PROFILE CLASS URL [-a PATH] [-H "Name: value"]... [-u NAME] [-s KEY=VALUE]...
//                    [-g GUID] [-r PROFILE2] [-n NAME]
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using com.ca.gd.asp;
using com.wily.dotnetglue.java.util;
using com.wily.introscope.agent;
using com.wily.introscope.agent.trace;
using com.wily.util.properties;

namespace com.ca.gd.asp.example
{
    /// <summary>
    /// A request made from a URL: its scheme, host, port, path and query, and the given headers.
    /// The URL's user info reaches Request.Url through the server name.
    /// </summary>
    public class UrlWorkerRequest : SimpleWorkerRequest
    {
        /// <summary>
        /// Gives the path, scheme, port and host that the overrides below report; the query goes to
        /// the base constructor instead.
        /// </summary>
        private readonly Uri fUrl;
        /// <summary>
        /// Each entry is a two-element name/value array as split makes it, kept in command-line
        /// order.
        /// </summary>
        private readonly List<String[]> fHeaders;

        /// <summary>
        /// The base gets page "" and the query without its '?', so "?id=7" becomes "id=7". Its
        /// response output goes to a StringWriter that nothing reads.
        /// </summary>
        public UrlWorkerRequest(String appPath, Uri url, List<String[]> headers)
            : base(appPath, Environment.CurrentDirectory, "", url.Query.TrimStart('?'), new StringWriter())
        {
            fUrl = url;
            fHeaders = headers;
        }

        public override String GetUriPath() { return fUrl.AbsolutePath; }
        public override String GetProtocol() { return fUrl.Scheme; }
        public override bool IsSecure() { return fUrl.Scheme == Uri.UriSchemeHttps; }
        public override int GetLocalPort() { return fUrl.Port; }

        public override String GetServerName()
        {
            return fUrl.UserInfo.Length > 0 ? fUrl.UserInfo + "@" + fUrl.Host : fUrl.Host;
        }

        /// <summary>
        /// Find returns the first match, so a known header given twice reports its first value; an
        /// absent one gives null.
        /// </summary>
        public override String GetKnownRequestHeader(int index)
        {
            String[] header = fHeaders.Find(h => GetKnownRequestHeaderIndex(h[0]) == index);
            return header == null ? null : header[1];
        }

        /// <summary>
        /// Headers that HttpWorkerRequest has no index for, such as X-Tenant, come back as the same
        /// name/value arrays.
        /// </summary>
        public override String[][] GetUnknownRequestHeaders()
        {
            return fHeaders.FindAll(h => GetKnownRequestHeaderIndex(h[0]) < 0).ToArray();
        }
    }

    public static class Program
    {
        /// <summary>
        /// Main catches only this type. Any other exception leaves Main uncaught.
        /// </summary>
        private sealed class ExampleException : Exception
        {
            public ExampleException(String message) : base(message) {}
        }

        /// <summary>
        /// Exit code 0 after a run; 1 after an ExampleException, whose message goes to standard
        /// error.
        /// </summary>
        public static int Main(String[] args)
        {
            try
            {
                run(args);
                return 0;
            }
            catch (ExampleException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static void run(String[] args)
        {
            if (args.Length < 3)
            {
                throw new ExampleException("usage: Example.exe PROFILE CLASS URL [-a PATH] [-H \"Name: value\"] [-u NAME] [-s KEY=VALUE] [-g GUID] [-r PROFILE2] [-n NAME]");
            }
            Uri url;
            if (!Uri.TryCreate(args[2], UriKind.Absolute, out url) || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
            {
                throw new ExampleException("bad URL: " + args[2]);
            }
            // Defaults when no option sets them: app path "/" and metric name "ASP.NET".
            String appPath = "/", user = null, guid = null, changedProfile = null, name = "ASP.NET";
            List<String[]> headers = new List<String[]>();
            SessionStateItemCollection session = null;
            // Options are read in name/value pairs. Repeated -a, -u, -g, -r or -n keep the last
            // value, while -H and -s accumulate.
            for (int i = 3; i < args.Length; i += 2)
            {
                if (i + 1 == args.Length)
                {
                    throw new ExampleException("option " + args[i] + " needs a value");
                }
                String value = args[i + 1];
                switch (args[i])
                {
                    case "-a": appPath = value; break;
                    // "X-Tenant: acme" becomes ["X-Tenant", "acme"].
                    case "-H": headers.Add(split(value, ':')); break;
                    case "-u": user = value; break;
                    case "-s":
                        String[] entry = split(value, '=');
                        // The collection is made only when -s appears, so without -s the context
                        // gets no session state at all.
                        session = session ?? new SessionStateItemCollection();
                        // A repeated key overwrites the earlier value.
                        session[entry[0]] = entry[1];
                        break;
                    case "-g": guid = value; break;
                    case "-r": changedProfile = value; break;
                    case "-n": name = value; break;
                    default: throw new ExampleException("unknown option " + args[i]);
                }
            }

            IntroscopeAgent agent = new IntroscopeAgent(loadProfile(args[0]));
            HttpContext context = new HttpContext(new UrlWorkerRequest(appPath, url, headers));
            if (user != null)
            {
                // The user has no roles.
                context.User = new GenericPrincipal(new GenericIdentity(user), new String[0]);
            }
            if (session != null)
            {
                // The session gets a fresh ID, a 20-minute timeout, the new-session flag, cookie
                // mode, in-process mode and read-write access.
                SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(
                    new SessionIDManager().CreateSessionID(context), session, new HttpStaticObjectsCollection(),
                    20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            }
            // The context is the traced invocation's only argument.
            InvocationData data = new InvocationData(context);
            if (guid != null)
            {
                data.put_Renamed("x-wily-guid", guid);
            }

            ITracer tracer;
            // The -n value serves both as the tracers' metric name and as the formatter's pattern.
            AttributeListing listing = new AttributeListing(name);
            switch (args[1])
            {
                case "PageInfoTracer":
                    tracer = new PageInfoTracer(agent, listing, new ProbeIdentification(), context);
                    break;
                case "SynthPageInfoTracer":
                    tracer = new SynthPageInfoTracer(agent, listing, new ProbeIdentification(), context);
                    break;
                case "ApplicationNameFormatter":
                    // The formatter prints its result and returns without tracing, so -r has no
                    // effect here.
                    Console.WriteLine(new ApplicationNameFormatter(agent).INameFormatter_format(name, data));
                    return;
                default:
                    throw new ExampleException("unknown class " + args[1] + ": PageInfoTracer, SynthPageInfoTracer or ApplicationNameFormatter");
            }
            // The new profile is applied after the tracer is built and before the trace starts.
            // This is the order that profileChangeRenamesTheNextRequest relies on.
            if (changedProfile != null)
            {
                agent.changeProperties(loadProfile(changedProfile));
            }

            // Start and finish use the same tracer index, 0, so the finish finds the start time
            // and component name stored under it.
            tracer.ITracer_startTrace(0, data);
            tracer.ITracer_finishTrace(0, data);

            if (agent.getFrontendTraces().Count == 0)
            {
                Console.WriteLine("no frontend trace recorded");
            }
            foreach (FrontendTrace trace in agent.getFrontendTraces())
            {
                Console.WriteLine("metric: " + trace.fName);
                // Parameters print in the order they were first put.
                for (IteratorGlue i = trace.fParameters.entrySet().iterator(); i.hasNext();)
                {
                    MapEntryGlue parameter = (MapEntryGlue)i.next();
                    Console.WriteLine(parameter.getKey() + "=" + parameter.getValue());
                }
            }
        }

        /// <summary>
        /// Splits at the first separator only, so "a=b=c" gives "a" and "b=c". An empty value is
        /// allowed ("cart=" gives "cart" and ""). A missing separator or an empty name, as in "=x",
        /// is rejected.
        /// </summary>
        private static String[] split(String text, char separator)
        {
            int at = text.IndexOf(separator);
            if (at <= 0)
            {
                throw new ExampleException("expected NAME" + separator + "VALUE: " + text);
            }
            return new String[] { text.Substring(0, at).Trim(), text.Substring(at + 1).Trim() };
        }

        /// <summary>
        /// Turns any failure to read the profile into an ExampleException, so the run ends with
        /// exit code 1 and a message.
        /// </summary>
        private static IndexedProperties loadProfile(String fileName)
        {
            try
            {
                return IndexedProperties.load(fileName);
            }
            catch (Exception e)
            {
                throw new ExampleException("cannot read profile " + fileName + ": " + e.Message);
            }
        }
    }
}
