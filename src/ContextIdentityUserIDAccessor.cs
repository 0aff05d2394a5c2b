/*
 * Reads the user name from the context's principal identity. It returns null when no user or
 * identity is attached.
 */
using System.Security.Principal;
using System.Web;
using com.wily.introscope.agent;
using com.wily.introscope.agent.trace;

namespace com.ca.gd.asp
{
    // extracts the username from the request's identity
    public class ContextIdentityUserIDAccessor : IUserIDAccessor
    {
        /// <summary>
        /// The context itself must not be null, since it is dereferenced without a check.
        /// </summary>
        public string IUserIDAccessor_accessUserID(HttpContext context)
        {
            IPrincipal user = context.User;
            if (user != null)
            {
                IIdentity identity = user.Identity;
                if (identity != null)
                {
                    return identity.Name;
                }
            }
            return null;
        }
    }
}
