/*
 * Contract for reading a user ID string from an HttpContext.
 */
using System;
using System.Web;

namespace com.ca.gd.asp
{
    interface IUserIDAccessor
    {
        String IUserIDAccessor_accessUserID(HttpContext context);
    }
}
