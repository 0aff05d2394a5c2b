/*
 * Serves a session value as the user ID by reusing the parameter read, so both interfaces return
 * the same value.
 */
using System;
using System.Web;

namespace com.ca.gd.asp
{
	public class SessionGetAttributeUserIdAccessor:SessionGetAttributeAccessor,IUserIDAccessor
	{
		
		public SessionGetAttributeUserIdAccessor(String key):base(key){}
		
		public String IUserIDAccessor_accessUserID(HttpContext context)
		{
			return IParameterAccessor_accessParameter(context);
		}
		
	}
}
