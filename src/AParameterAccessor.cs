/*
 * Abstract base for parameter accessors. It keeps the parameter name fixed at construction and
 * returns it unchanged, while each subclass decides how to read the value from an HttpContext.
 */
using System;
using System.Web;
using com.wily.introscope.agent;
using com.wily.introscope.agent.trace;

namespace com.ca.gd.asp
{
    public abstract class AParameterAccessor : IParameterAccessor
    {
        private readonly String fParameterName;

        public abstract String IParameterAccessor_accessParameter(HttpContext request);

        public AParameterAccessor(String paramName)
        {
            fParameterName = paramName;
        }

        public String IParameterAccessor_getParameterName()
        {
            return fParameterName;
        }
    }
}
