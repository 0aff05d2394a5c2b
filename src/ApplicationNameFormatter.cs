/*
 * Expands two placeholders in a name string using the HttpContext passed as the first invocation
 * parameter. {application} becomes the application path and {url} becomes the request URL's
 * absolute path. INameFormatter_format checks for each placeholder and calls a separate lookup for
 * it. Both lookups follow the same null-checked chain from invocation data to context, request and
 * value. At the first missing link they log a debug message through the agent and fall back to
 * fixed text.
 */
using System;
using com.wily.introscope.agent.trace;
using com.wily.introscope.transaction;
using com.wily.introscope.agent;
using com.wily.util;
using System.Web;

namespace com.ca.gd.asp
{
    /*
     * Name formatter that replaces occurrences of
     *   - {application} with the ASP.Net application path
     *   - {url} with the absolute path of the requested URL
     */
    public sealed class ApplicationNameFormatter : INameFormatter
    {
        public const String kApplicationPlaceHolder = "{application}";
        public const String kURLPlaceHolder = "{url}";

        // IAgent instance used for logging purpose
        private readonly IAgent fAgent;

        /// <summary>
        /// The agent is used only to reach module feedback for debug messages when a lookup fails.
        /// </summary>
        public ApplicationNameFormatter(IAgent agent)
        {
            fAgent = agent;
        }

        /// <summary>
        /// A null name is returned as is. The application substitution runs first, so an
        /// application path that itself contains {url} is expanded by the second step. For example,
        /// "{application}{url}" with path "/shop" and URL path "/shop/cart.aspx" yields
        /// "/shop/shop/cart.aspx".
        /// </summary>
        public String INameFormatter_format(String name, InvocationData data)
        {
            if (name != null)
            {
                // The IndexOf guard skips the lookup, and any debug logging, when the placeholder
                // is absent.
                if (name.IndexOf(kApplicationPlaceHolder, 0) >= 0)
                {
                    name = StringUtils.replace(name, kApplicationPlaceHolder, getApplicationName(data));
                }

                if (name.IndexOf(kURLPlaceHolder, 0) >= 0)
                {
                    name = StringUtils.replace(name, kURLPlaceHolder, getURL(data));
                }
            }

            return name;
        }

        /// <summary>
        /// Returns HttpRequest.ApplicationPath, such as "/shop" for an application mounted there.
        /// Each null or missing step logs its own message before the shared fallback.
        /// </summary>
        private String getApplicationName(InvocationData data)
        {
            if (data.hasInvocationParametersAvailable())
            {
                if (data.getInvocationParameterCount() > 0)
                {
                    // Parameter 0 must be an HttpContext. A null passes the cast and is handled
                    // below, but an object of another type makes the cast throw instead of
                    // reaching the fallback.
                    HttpContext context = (HttpContext) data.getInvocationParameterAsObject(0);
                    if (context != null)
                    {
                        HttpRequest request = context.Request;
                        if (request != null)
                        {
                            String appName = request.ApplicationPath;
                            if (appName != null)
                            {
                                return appName;
                            }
                            fAgent.IAgent_getModuleFeedback().debug("[ApplicationNameFormatter::getApplicationName] application path is null");
                        }
                        else
                        {
                            fAgent.IAgent_getModuleFeedback().debug("[ApplicationNameFormatter::getApplicationName] HttpRequest is null");
                        }
                    }
                    else
                    {
                        fAgent.IAgent_getModuleFeedback().debug("[ApplicationNameFormatter::getApplicationName] HttpContext is null");
                    }
                }
                else
                {
                    fAgent.IAgent_getModuleFeedback().debug("[ApplicationNameFormatter::getApplicationName] method has no parameters");
                }
            }
            else
            {
                fAgent.IAgent_getModuleFeedback().debug("[ApplicationNameFormatter::getApplicationName] parameters are not available");
            }

            // Reached only after one of the branches above has logged why, so the formatted name
            // still gets a readable substitute.
            return "Unknown Application";
        }

        /// <summary>
        /// Follows the same checks as getApplicationName but reads Request.Url.
        /// </summary>
        private String getURL(InvocationData data)
        {
            if (data.hasInvocationParametersAvailable())
            {
                if (data.getInvocationParameterCount() > 0)
                {
                    HttpContext context = (HttpContext) data.getInvocationParameterAsObject(0);
                    if (context != null)
                    {
                        HttpRequest request = context.Request;
                        if (request != null)
                        {
                            Uri url = request.Url;
                            if (url != null)
                            {
                                return url.AbsolutePath;
                            }
                            fAgent.IAgent_getModuleFeedback().debug("[ApplicationNameFormatter::getURL] Uri is null");
                        }
                        else
                        {
                            fAgent.IAgent_getModuleFeedback().debug("[ApplicationNameFormatter::getURL] HttpRequest is null");
                        }
                    }
                    else
                    {
                        fAgent.IAgent_getModuleFeedback().debug("[ApplicationNameFormatter::getURL] HttpContext is null");
                    }
                }
                else
                {
                    fAgent.IAgent_getModuleFeedback().debug("[ApplicationNameFormatter::getURL] method has no parameters");
                }
            }
            else
            {
                fAgent.IAgent_getModuleFeedback().debug("[ApplicationNameFormatter::getURL] parameters are not available");
            }

            return "Unknown URL";
        }
    }
}
