/*
 * Reads one named value from the request's session as a string, returning null when the request
 * has no session.
 */
using System;
using System.Web;

namespace com.ca.gd.asp
{
	public class SessionGetAttributeAccessor:AParameterAccessor
	{
		
		private readonly String fName;
		
		public SessionGetAttributeAccessor(String key):base("httpsession.attribute."+key)
		{
			fName = key;
		}
		
		public override String IParameterAccessor_accessParameter(HttpContext context)
		{
			System.Web.SessionState.HttpSessionState session = context.Session;
			if(session != null)
			{
				// A missing key yields null; a stored value that is not a string makes this cast
				// throw.
				return (String)session.Contents[fName];
			}
			return null;
		}
		
	}
}
