/*
 * Takes the user ID from the request URL's user-info component.
 */
using System;
using System.Web;

namespace com.ca.gd.asp
{
    public class UrlUserInfoUserIDAccessor : IUserIDAccessor
    {
        public String IUserIDAccessor_accessUserID(HttpContext context)
        {
            HttpRequest request = context.Request;
            if (request != null)
            {
                Uri url;
                if ((url = request.Url) != null)
                {
                    // UserInfo is empty, not null, when the URL has none.
                    return url.UserInfo;
                }
            }

            // Null means no request or URL.
            return null;
        }
    }
}
