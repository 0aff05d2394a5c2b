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
    public class PageInfoTracerTest
    {
        [Fact]
        public void namesThePageUnderItsApplication()
        {
            String profile = Path.GetTempFileName();
            File.WriteAllText(profile, "introscope.agent.blame.type=boundary\n");
            IntroscopeAgent agent = new IntroscopeAgent(IndexedProperties.load(profile));
            HttpContext context = new HttpContext(new SimpleWorkerRequest("/shop", Environment.CurrentDirectory, "Cart/View.aspx", "", new StringWriter()));
            PageInfoTracer tracer = new PageInfoTracer(agent, new AttributeListing("ASP.NET"), new ProbeIdentification(), context);
            InvocationData data = new InvocationData(context);

            tracer.ITracer_startTrace(0, data);
            tracer.ITracer_finishTrace(0, data);

            Assert.Equal("Apps|shop|URLs|/shop/cart/view.aspx", Assert.Single(agent.getFrontendTraces()).fName);
        }
    }
}
