/*
 * Checks which trace parameters the tracers report, by running the example program with a profile
 * and comparing the printed lines other than the metric line, plus the log for misconfigurations.
 * kFull enables the HTTP properties, and kUrl carries user info, a port, a mixed-case path and the
 * query id=7.
 */
using System;
using Xunit;

namespace com.ca.gd.asp.tests
{
    /// <summary>The rules by which the tracers fill the transaction-trace parameters.</summary>
    public class TraceParameterTests
    {
        private const String kFull = "introscope.agent.asp.disableHttpProperties=false\n";
        private const String kUrl = "http://joe@localhost:8080/shop/Cart/View.aspx?id=7";

        [Fact]
        public void byDefaultOnlyTheFullUrl()
        {
            // Even with -u and -g supplied, the empty profile yields the single URL parameter,
            // kept whole.
            ExampleRun run = new ExampleRun("", "PageInfoTracer", kUrl, "-u", "alice", "-g", "guid-1");

            Assert.Equal(new[] { "URL=http://joe@localhost:8080/shop/Cart/View.aspx?id=7" }, run.parameters());
        }

        [Fact]
        public void optionalPropertiesAddSchemeReferrerAndMethod()
        {
            ExampleRun run = new ExampleRun(kFull + "introscope.agent.asp.optionalProperties=true\n",
                "SynthPageInfoTracer", kUrl, "-H", "Referer: http://localhost/from");

            // The URL is split into path and query; only the first six parameters are compared, in
            // order, and with no -g given no CorGUID= is expected.
            Assert.Equal(new[] { "URL=/shop/Cart/View.aspx", "URL Query=id=7", "Scheme=http", "Server Port=8080",
                "Refering URL=http://localhost/from", "Method=GET" }, run.parameters().GetRange(0, 6));
            Assert.DoesNotContain(run.parameters(), p => p.StartsWith("CorGUID="));
        }

        /// <summary>
        /// The methods read URL user info, the X-User header or the uid session value; -u alice is
        /// never the result.
        /// </summary>
        [Theory]
        [InlineData("HttpContext.Request.Uri.UserInfo", "joe")]
        [InlineData("HttpRequest.Headers.Get\nintroscope.agent.transactiontracer.userid.key=X-User", "bob")]
        [InlineData("HttpContext.Session.Contents\nintroscope.agent.transactiontracer.userid.key=uid", "carol")]
        public void userIdByMethod(String method, String user)
        {
            ExampleRun run = new ExampleRun(kFull + "introscope.agent.transactiontracer.userid.method=" + method + "\n",
                "PageInfoTracer", kUrl, "-u", "alice", "-H", "X-User: bob", "-s", "uid=carol");

            Assert.Equal("User ID=" + user, run.parameters()[0]);
        }

        /// <summary>
        /// Header and session methods need a userid.key, and an unknown method is logged by name;
        /// the URL parameter coming first shows no User ID was set.
        /// </summary>
        [Theory]
        [InlineData("introscope.agent.transactiontracer.userid.method=HttpRequest.Headers.Get", "ERROR Agent_Transaction_Trace_UserID_Missing_Key")]
        [InlineData("introscope.agent.transactiontracer.userid.method=HttpContext.Session.Contents", "ERROR Agent_Transaction_Trace_UserID_Missing_Key")]
        [InlineData("introscope.agent.transactiontracer.userid.method=Request.User", "ERROR Agent_Transaction_Trace_UserID_Unknown_Method Request.User")]
        [InlineData("", "WARN Agent_Transaction_Trace_UserID_Not_Configured")]
        public void noUserIdWithoutAUsableMethod(String method, String logged)
        {
            ExampleRun run = new ExampleRun(kFull + method + "\n", "SynthPageInfoTracer", kUrl, "-u", "alice", "-H", "uid: bob", "-s", "uid=carol");

            Assert.Equal("URL=/shop/Cart/View.aspx", run.parameters()[0]);
            Assert.Contains(logged, run.fLog);
        }

        [Fact]
        public void watchedParameterLists()
        {
            ExampleRun run = new ExampleRun(kFull
                + "introscope.agent.transactiontracer.parameter.httprequest.headers=X-Missing\n"
                + "introscope.agent.transactiontracer.parameter.httprequest.parameters=id\n"
                + "introscope.agent.transactiontracer.parameter.httprequest.attributes=id\n"
                + "introscope.agent.transactiontracer.parameter.httpsession.attributes=cart\n",
                "PageInfoTracer", kUrl, "-s", "cart=3");

            // X-Missing is absent and yields nothing; request parameter, request attribute and
            // session attribute precede URL.
            Assert.Equal(new[] { "httprequest.parameter.id=7", "httprequest.attribute.id=7", "httpsession.attribute.cart=3",
                "URL=/shop/Cart/View.aspx" }, run.parameters().GetRange(0, 4));
        }
    }
}
