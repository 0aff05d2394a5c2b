/*
 * A user ID accessor that returns null for every context.
 */
using System.Web;
using com.wily.introscope.agent;
using com.wily.introscope.agent.trace;

namespace com.ca.gd.asp
{
    public class NoUserIDAccessor : IUserIDAccessor
    {
        public string IUserIDAccessor_accessUserID(HttpContext context)
        {
            return null;
        }
    }
}
