/*
 * Uses an HTTP header value as the user ID by delegating to the inherited header lookup, so an
 * absent header yields null.
 */
using System;
using System.Web;
using com.wily.introscope.agent;
using com.wily.introscope.agent.trace;

namespace com.ca.gd.asp
{
    // builds a user id from an http header
    public class GetHeaderUserIDAccessor : GetHeaderAccessor, IUserIDAccessor
    {
        public GetHeaderUserIDAccessor(String key)
            : base(key)
        {
        }

        public String IUserIDAccessor_accessUserID(HttpContext context)
        {
            return IParameterAccessor_accessParameter(context);
        }
    }
}
