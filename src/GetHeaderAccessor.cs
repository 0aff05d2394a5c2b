/*
 * Reads a single HTTP request header whose name is fixed at construction.
 */
using System;
using System.Web;
using com.wily.introscope.agent;
using com.wily.introscope.agent.trace;

namespace com.ca.gd.asp
{
    public class GetHeaderAccessor : AParameterAccessor
    {
        private readonly String fHeaderName;

        /// <summary>
        /// For key "User-Agent" the parameter name becomes "httprequest.header.User-Agent", while
        /// the lookup itself uses the bare key.
        /// </summary>
        public GetHeaderAccessor(String key)
            :base("httprequest.header." + key)
        {
            fHeaderName = key;
        }

        public override String IParameterAccessor_accessParameter(HttpContext context)
        {
            HttpRequest request = context.Request;
            if (request != null)
            {
                // Returns null when the header is absent.
                return request.Headers.Get(fHeaderName);
            }
            return null;
        }
    }
}
