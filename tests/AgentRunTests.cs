/*
 * Checks the metric names and trace parameters that the tracers produce for a page request, one
 * test per behaviour. The first test builds the agent, context and PageInfoTracer by hand and
 * reads the single recorded trace. The other tests go through ExampleRun, passing profile text, a
 * class name, a URL and Program's options. They compare its lines with what Program prints: a
 * "metric: " line, then one NAME=VALUE line per parameter. The expected names have the form
 * Apps|application|URLs|lower-cased path, with Synthetic Users or Real Users levels added for
 * SynthPageInfoTracer.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using com.ca.gd.asp;
using com.wily.introscope.agent;
using com.wily.introscope.agent.trace;
using com.wily.util.properties;
using Xunit;

namespace com.ca.gd.asp.tests
{
    /// <summary>One test for each thing the tracers do, run as the agent runs them.</summary>
    public class AgentRunTests
    {
        /// <summary>
        /// A profile line that many tests put ahead of their own lines.
        /// </summary>
        private const String kBoundary = "introscope.agent.blame.type=boundary\n";
        /// <summary>
        /// Its port 8080 and query id=7 reappear in fullTraceParameters as Server Port and URL
        /// Query.
        /// </summary>
        private const String kCartUrl = "http://localhost:8080/shop/Cart/View.aspx?id=7";

        [Fact]
        public void pageInfoTracerNamesThePageUnderItsApplication()
        {
            IntroscopeAgent agent = new IntroscopeAgent(IndexedProperties.load(ExampleRun.profileFile(kBoundary)));
            // App path /shop and page Cart/View.aspx; the expected name has the path lower-cased.
            HttpContext context = new HttpContext(new SimpleWorkerRequest("/shop", Environment.CurrentDirectory, "Cart/View.aspx", "", new StringWriter()));
            PageInfoTracer tracer = new PageInfoTracer(agent, new AttributeListing("ASP.NET"), new ProbeIdentification(), context);
            InvocationData data = new InvocationData(context);

            tracer.ITracer_startTrace(0, data);
            tracer.ITracer_finishTrace(0, data);

            // Assert.Single fails unless exactly one trace was recorded.
            Assert.Equal("Apps|shop|URLs|/shop/cart/view.aspx", Assert.Single(agent.getFrontendTraces()).fName);
        }

        [Fact]
        public void urlGroupRuleRenamesAMatchingPath()
        {
            // The rule's prefix /shop/Orders/ differs in case from the URL's path, yet the
            // expected name shows the rule applies.
            ExampleRun run = new ExampleRun(kBoundary + "introscope.agent.urlgroup.keys=orders\n"
                + "introscope.agent.urlgroup.group.orders.pathprefix=/shop/Orders/\n"
                + "introscope.agent.urlgroup.group.orders.format=/shop/orders/all\n",
                "PageInfoTracer", "http://localhost/shop/orders/list.aspx", "-a", "/shop");

            Assert.Equal("metric: Apps|shop|URLs|/shop/orders/all", run.fLines[0]);
        }

        [Fact]
        public void syntheticTransactionIsNamedUnderSyntheticUsers()
        {
            ExampleRun run = new ExampleRun(kBoundary, "SynthPageInfoTracer", kCartUrl, "-a", "/shop", "-H", "Synthetic_Transaction: t1");

            Assert.Equal("metric: Apps|shop|Synthetic Users|t1|URLs|/shop/cart/view.aspx", run.fLines[0]);
        }

        [Fact]
        public void fullTraceParameters()
        {
            ExampleRun run = new ExampleRun("introscope.agent.asp.disableHttpProperties=false\n",
                "PageInfoTracer", kCartUrl, "-a", "/shop", "-s", "cart=3", "-g", "guid-1");

            // The first six parameters are checked in order. The session ID is generated, so it is
            // matched by pattern; the server name is expected to be the machine name, not the
            // URL's host.
            Assert.Equal(new[] { "CorGUID=guid-1", "URL=/shop/Cart/View.aspx", "URL Query=id=7", "Server Port=8080",
                "Application Name=shop", "Context Path=shop" }, run.parameters().GetRange(0, 6));
            Assert.Matches("^Session ID=.+", run.parameters()[6]);
            Assert.Equal("Server Name=" + Environment.MachineName, run.parameters()[7]);
            Assert.Equal("Normalized URL=/shop/cart/view.aspx", run.parameters()[8]);
        }

        [Fact]
        public void userIdFromTheIdentityName()
        {
            // Without -a the app path stays "/".
            ExampleRun run = new ExampleRun("introscope.agent.asp.disableHttpProperties=false\n"
                + "introscope.agent.transactiontracer.userid.method=HttpContext.User.Identity.Name\n",
                "PageInfoTracer", kCartUrl, "-u", "alice");

            Assert.Equal("User ID=alice", run.parameters()[0]);
        }

        [Fact]
        public void watchedHeaderIsATraceParameter()
        {
            ExampleRun run = new ExampleRun("introscope.agent.asp.disableHttpProperties=false\n"
                + "introscope.agent.transactiontracer.parameter.httprequest.headers=X-Tenant\n",
                "SynthPageInfoTracer", kCartUrl, "-H", "X-Tenant: acme");

            Assert.Contains("httprequest.header.X-Tenant=acme", run.fLines);
        }

        /// <summary>
        /// A rule with a path prefix but no format; each case below decides the format.
        /// </summary>
        private const String kGroup = "introscope.agent.urlgroup.keys=g\nintroscope.agent.urlgroup.group.g.pathprefix=/shop\n";

        [Theory]
        [InlineData("PageInfoTracer", kGroup + "introscope.agent.urlgroup.group.g.format=/old\n", "URLs|/new")]
        [InlineData("PageInfoTracer", "", "URLs|/new")]
        [InlineData("SynthPageInfoTracer", "", "Real Users|URLs|/new")]
        public void profileChangeRenamesTheNextRequest(String className, String start, String named)
        {
            // Every case switches, through -r, to a profile whose format is /new. The expected
            // name therefore ends in /new whether the starting profile had an /old rule or none.
            String changed = ExampleRun.profileFile(kGroup + "introscope.agent.urlgroup.group.g.format=/new\n");

            ExampleRun run = new ExampleRun(start, className, kCartUrl, "-r", changed);

            // The default app path "/" appears in the expected name as rootContext.
            Assert.Equal("metric: Apps|rootContext|" + named, run.fLines[0]);
        }

        [Fact]
        public void formatterFillsApplicationAndUrl()
        {
            // -n supplies the pattern. The test expects exactly one output line, with
            // {application} filled by the app path and {url} by the URL's path.
            ExampleRun run = new ExampleRun("", "ApplicationNameFormatter", kCartUrl, "-a", "/shop", "-n", "Apps|{application}|{url}");

            Assert.Equal(new[] { "Apps|/shop|/shop/Cart/View.aspx" }, run.fLines);
        }
    }
}
