/*
 * Checks the metric names that PageInfoTracer and SynthPageInfoTracer give a request. Most tests
 * run the example program through ExampleRun and read its first printed line, which starts with
 * "metric: ", along with the agent log on standard error. Each ExampleRun is a fresh process, so
 * every profile here gets its own static tracer settings. Two tests instead build the agent,
 * tracers or formatter in this process with empty IndexedProperties and read the result directly.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using com.wily.introscope.agent;
using com.wily.introscope.agent.trace;
using com.wily.util.properties;
using Xunit;

namespace com.ca.gd.asp.tests
{
    /// <summary>The rules by which the tracers and the formatter name a request.</summary>
    public class NamingTests
    {
        /// <summary>
        /// Keys are listed as noprefix, bad, orders, shop: noprefix has no pathprefix and bad has
        /// no format, so both are logged as misconfigured; /shop/Orders/list.aspx fits both the
        /// orders and shop prefixes and is expected to take the orders format with its id value.
        /// </summary>
        private const String kGroups = "introscope.agent.urlgroup.keys=noprefix,bad,orders,shop\n"
            + "introscope.agent.urlgroup.group.bad.pathprefix=/shop/bad\n"
            + "introscope.agent.urlgroup.group.orders.pathprefix=/shop/orders/*\n"
            + "introscope.agent.urlgroup.group.orders.format=/orders/{param:id}\n"
            + "introscope.agent.urlgroup.group.shop.pathprefix=/shop/\n"
            + "introscope.agent.urlgroup.group.shop.format=/shop/other\n";

        /// <summary>
        /// "/" as application path is named rootContext; the colon in a:b is expected as %, and
        /// /Default.aspx as /default.aspx.
        /// </summary>
        [Theory]
        [InlineData("/", "http://localhost/Default.aspx", "Apps|rootContext|URLs|/default.aspx")]
        [InlineData("/shop", "http://localhost/shop/a:b.aspx", "Apps|shop|URLs|/shop/a%b.aspx")]
        public void pageInfoTracerNamesApplicationAndPath(String appPath, String url, String metric)
        {
            ExampleRun run = new ExampleRun("", "PageInfoTracer", url, "-a", appPath);

            Assert.Equal("metric: " + metric, run.fLines[0]);
        }

        [Fact]
        public void blameTypeOtherThanBoundaryNamesNothing()
        {
            ExampleRun run = new ExampleRun("introscope.agent.blame.type=component\n", "PageInfoTracer", "http://localhost/a.aspx");

            // Only this line is printed, so no metric is named.
            Assert.Equal(new[] { "no frontend trace recorded" }, run.fLines);
        }

        [Theory]
        [InlineData("http://localhost/shop/Orders/list.aspx?id=42", "/orders/42")]
        [InlineData("http://localhost/shop/bad/list.aspx", "/shop/other")]
        [InlineData("http://localhost/home/Index.aspx", "/home/index.aspx")]
        public void firstMatchingUrlGroupNamesThePath(String url, String path)
        {
            ExampleRun run = new ExampleRun(kGroups, "PageInfoTracer", url);

            // The third URL matches no group and keeps its own lowercased path.
            Assert.Equal("metric: Apps|rootContext|URLs|" + path, run.fLines[0]);
            // The empty value shows as two spaces before the dashes.
            Assert.Contains("WARN Mis-configured agent properties: introscope.agent.urlgroup.group.noprefix.pathprefix has value  -- it must be non-null and non-empty", run.fLog);
            Assert.Contains("WARN Mis-configured agent properties: introscope.agent.urlgroup.group.bad.pathprefix has value /shop/bad, introscope.agent.urlgroup.group.bad.format has value  (both must be non-null and non-empty)", run.fLog);
        }

        [Fact]
        public void synthTracerKeepsThePathsCaseWhenToLowerIsFalse()
        {
            ExampleRun run = new ExampleRun("introscope.agent.urlgroup.tolower=false\n" + kGroups, "SynthPageInfoTracer", "http://localhost/Home/Index.aspx");

            // Without synthetic headers the user kind is Real Users.
            Assert.Equal("metric: Apps|rootContext|Real Users|URLs|/Home/Index.aspx", run.fLines[0]);
        }

        [Fact]
        public void everySynthTracerLowercasesThePath()
        {
            // Both tracers share one agent and context, and only the second is run; exactly one
            // frontend trace is expected.
            IntroscopeAgent agent = new IntroscopeAgent(new IndexedProperties());
            HttpContext context = new HttpContext(new SimpleWorkerRequest("/", Environment.CurrentDirectory, "Home/Index.aspx", "", new StringWriter()));
            new SynthPageInfoTracer(agent, new AttributeListing("ASP.NET"), new ProbeIdentification(), context);
            SynthPageInfoTracer second = new SynthPageInfoTracer(agent, new AttributeListing("ASP.NET"), new ProbeIdentification(), context);
            InvocationData data = new InvocationData(context);

            second.ITracer_startTrace(0, data);
            second.ITracer_finishTrace(0, data);

            Assert.Equal("Apps|rootContext|Real Users|URLs|/home/index.aspx", Assert.Single(agent.getFrontendTraces()).fName);
        }

        [Theory]
        [InlineData("Synthetic Users|v7|t1", "Synthetic_Trace_By_Vuser: v7", "Synthetic_Transaction: t1")]
        [InlineData("Synthetic Users|1.2.3.4|g|n|r7", "x-wtg-info: ipaddress=1.2.3.4&group=g&name=n&request_id=r7")]
        [InlineData("Synthetic Users|0.0.0.0|unknownGroup|n|Action", "x-wtg-info: name=n")]
        [InlineData("Real Users", "X-Other: 1")]
        public void synthTracerNamesTheUserKind(String users, params String[] headers)
        {
            // Each header becomes a "-H" pair, e.g. two headers give -H, h0, -H, h1.
            String[] options = new String[headers.Length * 2];
            for (int i = 0; i < headers.Length; i++)
            {
                options[2 * i] = "-H";
                options[2 * i + 1] = headers[i];
            }

            ExampleRun run = new ExampleRun("", "SynthPageInfoTracer", "http://localhost/a.aspx", options);

            Assert.Equal("metric: Apps|rootContext|" + users + "|URLs|/a.aspx", run.fLines[0]);
        }

        [Theory]
        [InlineData("Apps|Pages", "Apps|Pages")]
        [InlineData("{application}|{url}", "Unknown Application|Unknown URL")]
        public void formatterWithoutARequest(String name, String formatted)
        {
            // InvocationData holds no request here, so placeholders fall back to fixed names while
            // literal text passes through.
            ApplicationNameFormatter formatter = new ApplicationNameFormatter(new IntroscopeAgent(new IndexedProperties()));

            Assert.Equal(formatted, formatter.INameFormatter_format(name, new InvocationData()));
        }
    }
}
