/*
 * Contract naming a parameter and reading its string from an HttpContext.
 */
using System;
using System.Web;

namespace com.ca.gd.asp
{
    interface IParameterAccessor
    {
        String IParameterAccessor_getParameterName();
        String IParameterAccessor_accessParameter(HttpContext context);
    }
}
