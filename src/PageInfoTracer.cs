/*
 * Names ASP.NET page requests for metrics and collects request data into the parameter map of each
 * invocation. The constructor reads agent properties into instance and static flags. The first
 * instance to be built loads the URL group rules and registers a listener that rebuilds those
 * rules when URL group properties change. On start the tracer marks the URL tracing context and
 * registers itself as the parameter callback. When app naming is on, it builds a name from the
 * HttpContext in the first invocation parameter and starts the frontend trace under that name;
 * finish clears the context. Rules, error counters, parameter accessors and the user ID accessor
 * are static, so every instance shares them.
 */
using System;
using com.ca.gd.asp;
using com.wily.dotnetglue.java.lang;
using com.wily.dotnetglue.java.util;
using com.wily.introscope.agent;
using com.wily.introscope.agent.trace;
using com.wily.introscope.agent.urlgroup;
using com.wily.util;
using com.wily.util.feedback;
using com.wily.util.properties;
using com.wily.util.text;
using System.Web;
using System.Web.SessionState;


namespace com.ca.gd.asp
{

    /// <summary>
    /// 
    /// PageInfoTracer.cs
    /// 
    /// </summary>
    public class PageInfoTracer : FrontendTracer, ITracer, IInvocationDataParameterCallback
    {
        /// <summary>
        /// Computed by the base class from the instance level; ITracerFactory_getReentrancyLevel
        /// below reports kNone no matter what this holds.
        /// </summary>
        private readonly ReentrancyLevel fReentrancyLevel;
        private IAgent fAgent;
        private readonly bool fDoAppNaming;

        /// <summary>
        /// Indicates whether or not to log http param data at debug level.
        /// </summary>
        private static readonly bool kLogHttpProperties = true;

        /// <summary>
        /// Our ModuleFeedback instance.
        /// </summary>
        private static readonly Module sModule = new Module("PageInfoTracer");

        /// <summary>
        /// URL grouping constants
        /// </summary>
        private static readonly string kURLGroupPrefix = "introscope.agent.urlgroup";
        private static readonly string kURLGroupKeysKey = "introscope.agent.urlgroup.keys";
        private static readonly string kURLGroupKeyPrefix = "introscope.agent.urlgroup.group.";
        private static readonly string kURLGroupPathPrefixSuffix = ".pathprefix";
        private static readonly string kURLGroupFormatSuffix = ".format";
        private static readonly string kWebAppPathSeparator = "/";
        private static readonly string kQueryMarker = "?";
        /// <summary>
        /// Set once under the type lock in the constructor. After that, later constructors skip
        /// both loading the rules and registering a listener.
        /// </summary>
        private static volatile bool sUrlGroupsInitialized = false;
        /// <summary>
        /// Read without a lock by getNormalizedURL; a value of zero there means the path is used as
        /// is.
        /// </summary>
        private static volatile int sUrlGroupCount = 0;
        /// <summary>
        /// Replaced as a whole by initializeURLGroups, never changed in place, so a reader sees
        /// either the old rule set or the new one.
        /// </summary>
        private static URLGroupRuleContainer sRuleContainer;

        /// <summary>
        /// Consecutive failures in getComponentName; it is reset to zero on each name built
        /// successfully.
        /// </summary>
        private static int sCompNameErrorCount = 0;
        private static int sCompNameConsecutiveErrorThreshold = 100; // used to decouple the post-deployment bursts

        /// <summary>
        /// Once set, nothing shown clears it, so for the rest of the process getComponentName
        /// always falls back to the base formatParameterizedName.
        /// </summary>
        private static bool sHaveGivenUpGettingCompName = false; // used to limit the number of errors the user sees from a configuration mistake

        /// <summary>URL configuration change listener (only initialized once). </summary>
        private static IConfigurationListener sUrlConfigListener;

        /// <summary>
        /// We keep track of the original set of properties set on agent initialization, for use
        /// when checking for config changes.
        /// </summary>
        private IndexedProperties fProps;

        /// <summary>
        /// Indicates whether or not to report more http param data as metrics.
        /// </summary>
        private static bool sGetOptionalHttpProperties = false;

        /// <summary>
        /// Indicates whether or not to bypass reporting of all http params but the URL for ASP.
        /// </summary>
        private static bool sDisableHttpProperties = false;

        /// <summary>
        /// Read in every constructor. It turns on Scheme, Refering URL and Method in the map when
        /// HTTP data is not disabled.
        /// </summary>
        private static readonly string kGetOptionalProperties = "introscope.agent.asp.optionalProperties";
        /// <summary>
        /// Defaults to true when absent, so unless it is set to false addParameters records only
        /// the full URL.
        /// </summary>
        private static readonly string kDisableHttpParamAccess = "introscope.agent.asp.disableHttpProperties";

        static PageInfoTracer() {}

        /// <summary>
        /// Every constructor overwrites the two static flags from its own agent's properties, so
        /// the instance built last decides them for all instances.
        /// </summary>
        public PageInfoTracer(IAgent agent, AttributeListing parameters, ProbeIdentification probe, Object sampleTracedObject) : base(agent, parameters, probe, sampleTracedObject)
        {
            fReentrancyLevel = base.calculateReentrancyLevel(ReentrancyLevel.kInstance);
            fAgent = agent;
            fProps = fAgent.IAgent_getIndexedProperties();
            sDisableHttpProperties = fAgent.IAgent_getIndexedProperties().getBooleanProperty(kDisableHttpParamAccess, true);
            sGetOptionalHttpProperties = fAgent.IAgent_getIndexedProperties().getBooleanProperty(kGetOptionalProperties, false);
            fDoAppNaming = true;
            try
            {
                // The property is read through a PropertiesGlue cast. If the cast or the read
                // throws, the catch turns app naming off instead of leaving the default on.
                String blameType = ((PropertiesGlue)fAgent.IAgent_getIndexedProperties()).getProperty("introscope.agent.blame.type");
                // With no blame type set, naming stays on. Any value other than "boundary" turns
                // it off, and "boundary" matches case-sensitively.
                if (blameType != null)
                {
                    fDoAppNaming = blameType.Equals("boundary");
                }
            }
            catch (Exception e)
            {
                getModuleFeedback().debug(e);
                fDoAppNaming = false;
            }

            // Lets only one constructor build the rule set and add the listener. The listener
            // keeps a reference to that first instance and uses its fProps for later comparisons.
            lock (GetType())
            {
                if (!sUrlGroupsInitialized)
                {
                    initializeURLGroups(fAgent);
                    sUrlGroupsInitialized = true;

                    sUrlConfigListener = new URLConfigurationListener(this);
                    fAgent.addConfigurationListener(sUrlConfigListener);
                }
            }
        }     

        public override void ITracer_startTrace(int tracerIndex, InvocationData data)
        {
            // The URL tracing context is set on every start and cleared on every finish.
            getComponentTracer().setInURLTracingContext();
            // Lets the invocation data call IInvocationDataParameterCallback_addParameters on this
            // tracer when it needs the parameter map.
            data.setParameterCallback(this);
            // With naming off no frontend trace is started, but the URL tracing context set above
            // is still cleared in ITracer_finishTrace.
            if ( fDoAppNaming )
            {
            	String aName = getComponentName(data);
            	// Stores the name in this tracer's slot so that finish reads back the same name
            	// instead of building it again.
            	data.setComponentNameAt(aName, tracerIndex); 
            	doStartFrontendTrace(tracerIndex, data, aName);
            }
        }

        public override void ITracer_finishTrace(int tracerIndex, InvocationData data)
        {
            if( fDoAppNaming )
            {
                try
                {
                    // Reads the name stored by ITracer_startTrace for this tracer index, so both
                    // ends of the trace use one metric name.
                    String aName = data.getComponentNameAt(tracerIndex);       
          
                    doFinishFrontendTrace(tracerIndex, data, aName);
                }
                catch (Exception e)
                {
                    fAgent.IAgent_getModuleFeedback().verbose(e);
                }
                finally
                {
                    // The clearing sits in finally so that a failing finish still leaves the URL
                    // tracing context.
                    getComponentTracer().clearInURLTracingContext();
                }
            }
            else
            {
                getComponentTracer().clearInURLTracingContext();
            }
        }

        public override ReentrancyLevel ITracerFactory_getReentrancyLevel()
        {
            return ReentrancyLevel.kNone;
        }

        public override bool ITracerFactory_isShutoff()
        {
            return false;
        }

        /// <summary>
        /// The map must be a HashMapGlue, or the cast throws. The first invocation parameter must
        /// be an HttpContext, or the cast inside either branch throws.
        /// </summary>
        public void IInvocationDataParameterCallback_addParameters(InvocationData data, MapGlue parameters_)
        {
            HashMapGlue parameters = (HashMapGlue)parameters_;

            IModuleFeedbackChannel feedback = fAgent.IAgent_getModuleFeedback();

            // In this branch the map gets only the "URL" key, and nothing is dumped to the debug
            // log afterward.
            if (sDisableHttpProperties)
            {
                // extract HTTP data from the parameter invocation data
                if (data.hasInvocationParametersAvailable())
                {
                    if (data.getInvocationParameterCount() > 0)
                    {
                        HttpContext context = (HttpContext)data.getInvocationParameterAsObject(0);

                        if (context != null)
                        {
                            HttpRequest request = context.Request;

                            if (request != null)
                            {
                                // Uri.ToString gives the full URL with scheme, host and query. The
                                // other branch stores only the path under the same key.
                                String zURL = request.Url.ToString();                     
                                if (zURL != null)
                                {
                                    parameters.put("URL", zURL);
                                    if (kLogHttpProperties)
                                    {
                                        feedback.debug("[PageInfoTracer::] URL->" + zURL);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // extract HTTP data from the parameter invocation data
                if (data.hasInvocationParametersAvailable())
                {
                    if (data.getInvocationParameterCount() > 0)
                    {
                        HttpContext context = (HttpContext)data.getInvocationParameterAsObject(0);

                        if (context != null)
                        {
                            HttpRequest request = context.Request;
                            HttpSessionState session = context.Session;
                            HttpServerUtility server = context.Server;

                            // These three run before the URL fields are added. Any key they write
                            // that is also written below, such as "URL Query", is kept or
                            // overwritten by the rules further down.
                            addUserInfo(context, parameters);
                            addCorGUID(parameters, data);
                            addWatchedParameters(context, parameters);

                            if (request != null)
                            {
                                // Under this branch "URL" holds the path alone, for example
                                // "/shop/cart.aspx", not the full URL.
                                String requestURI = request.Path;
                                parameters.put("URL", requestURI);
                                Uri url = request.Url;

                                if (url != null)
                                {
                                    // An existing "URL Query" value, for example one put by an
                                    // earlier helper, is kept and not replaced by the query of the
                                    // Uri.
                                    if (parameters.getValue("URL Query") == null)
                                    {
                                        String queryString = url.Query;
                                        if (queryString != null)
                                        {
                                            // Uri.Query begins with '?' when a query exists, so
                                            // "?a=1&b=2" becomes "a=1&b=2". A value of length one
                                            // is kept as it is, and an empty string is not stored.
                                            if (queryString.Length > 1)
                                            {
                                                queryString = queryString.Substring(1);
                                            }
                                            if (!queryString.Equals(""))
                                            {
                                                parameters.put("URL Query", queryString);
                                            }
                                        }
                                    }

                                    if (sGetOptionalHttpProperties)
                                    {
                                        String scheme = url.Scheme;
                                        parameters.put("Scheme", scheme);
                                    }

                                    int port = url.Port;
                                    // The port is recorded whenever the Uri is present, whatever
                                    // the optional-properties flag says.
                                    parameters.put("Server Port", port.ToString());
                                }

                                if (sGetOptionalHttpProperties)
                                {
                                    if (request.UrlReferrer != null) parameters.put("Refering URL", request.UrlReferrer.ToString());
                                    if(request.HttpMethod != null) parameters.put("Method", request.HttpMethod);
                                }

                                String contextPath = request.ApplicationPath;

                                // Worked cases: "/shop/sub" gives "shop/sub", then "shop", then
                                // "/shop". For "/shop" the IndexOf returns -1 and the second
                                // Substring throws, which leaves "shop" with no slash. For "/" the
                                // result is "", and for "" the first Substring throws and leaves
                                // "".
                                if (contextPath != null)
                                {
                                    // if the path has an application name at the front, strip
                                    // it off
                                    try
                                    {
                                        contextPath = contextPath.Substring(1);
                                        contextPath = contextPath.Substring(0, contextPath.IndexOf(kWebAppPathSeparator));
                                        contextPath = contextPath.Insert(0, kWebAppPathSeparator);
                                    }
                                    catch (ArgumentOutOfRangeException)
                                    {
                                        // don't care
                                    }
                                }
                                
                                // The same stripped value goes under both keys, and it may be null
                                // when ApplicationPath is null.
                                parameters.put("Application Name", contextPath);
                                parameters.put("Context Path", contextPath);
                            }

                            if (session != null)
                            {
                                if (session.SessionID != null)
                                {
                                    parameters.put("Session ID", session.SessionID);
                                }
                            }
                        
                            if (server != null)
                            {
                                if (server.MachineName != null)
                                {
                                    parameters.put("Server Name", server.MachineName);
                                }
                                
                                // The normalized URL is added only when both the server and the
                                // request exist, because addNormalizedURL reads from both.
                                if( request != null)
                                    addNormalizedURL(context, request, server, parameters);
                            }
                        }
                    }
                }

                // The whole map is logged at debug level, including values put by the helpers
                // above.
                if (kLogHttpProperties)
                {
                    feedback.debug("[PageInfoTracer::addParameters] Dumping map content");
                    IteratorGlue iterator = ((CollectionGlue)parameters.entrySet()).iterator();
                    while (iterator.hasNext())
                    {
                        MapEntryGlue entry = (MapEntryGlue)iterator.next();
                        feedback.debug(entry.getKey() + "=" + entry.getValue());
                    }
                }
            }
        }

        /**
	     * Loads the URL groups from the agent profile, using the specified agent.
	     *
	     * @param agent
	     */
        private void initializeURLGroups(IAgent agent)
        {
            // Feeds the live agent properties to the overload below, which the config listener
            // also calls with the new properties.
            initializeURLGroups(agent.IAgent_getIndexedProperties(), agent.IAgent_getModuleFeedback());
        }

        /**
         * Initializes URL groups given a set of properties, rather than an
         * agent instance. This allows us to decouple the reading from the
         * live properties in some cases.
         * 
         * @param props
         * @param feedback
         */
        private void initializeURLGroups(IndexedProperties props, IModuleFeedbackChannel feedback)
        {
            try
            {
                // The rules are built apart and then replace the old ones, so requests never see
                // a partly built set.
                URLGroupRuleContainer ruleContainer = new URLGroupRuleContainer();

                // Holds a comma list of group names, for example "a,b". Each name selects the
                // properties introscope.agent.urlgroup.group.<name>.pathprefix and .format.
                String groupKeysStr = ((PropertiesGlue)props).getProperty(kURLGroupKeysKey);

                int tokenCount = 0;

                if (groupKeysStr != null && groupKeysStr.Length > 0)
                {

                    // Names are not trimmed, so "a, b" looks up a group named " b" with the
                    // leading space.
                    String[] groupKeys = groupKeysStr.Split(',');

                    foreach(String key in groupKeys)
                    {
                        feedback.debug("[PageInfoTracer::getNormalizedURL] Token " + tokenCount + " - " + key);

                        String prefix = kURLGroupKeyPrefix + key;
                        String pathPrefixKey = prefix + kURLGroupPathPrefixSuffix;
                        String formatKey = prefix + kURLGroupFormatSuffix;

                        String pathPrefix = ((PropertiesGlue)props).getProperty(pathPrefixKey);
                        // The prefix is lowercased because getNormalizedURL lowercases the request
                        // path before it tries the rules.
                        if (pathPrefix != null) pathPrefix = pathPrefix.ToLower();

                        String formatStr = null;

                        // A group lacking either its prefix or its format is skipped with a
                        // warning, and the other groups are still added.
                        if (pathPrefix != null && pathPrefix.Length > 0)
                        {
                            formatStr = ((PropertiesGlue)props).getProperty(formatKey);

                            if (formatStr != null && formatStr.Length > 0)
                            {
                                ruleContainer.add(pathPrefix, formatStr);
                            }
                            else
                            {
                                feedback.warn("Mis-configured agent properties: " + pathPrefixKey + " has value " + pathPrefix + ", " + formatKey + " has value " + formatStr + " (both must be non-null and non-empty)");
                            }
                        }
                        else
                        {
                            feedback.warn("Mis-configured agent properties: " + pathPrefixKey + " has value " + pathPrefix + " -- it must be non-null and non-empty");
                        }
                    }
                }
                // On an exception neither static is assigned, so the previous rules and count stay
                // in force.
                sRuleContainer = ruleContainer;
                // getNormalizedURL uses a count of zero to skip rule matching entirely.
                sUrlGroupCount = ruleContainer.size();
            }
            catch (Exception ex)
            {
                feedback.error("HttpServletTracer: Could not initialize URL groupings", ex);
            }
        }



        /// <summary>
        /// Returns the lowercased path, or the output of the first matching rule. Every ':' is
        /// replaced by '%', so "/A:B.aspx" with no rules becomes "/a%b.aspx".
        /// </summary>
        private String getNormalizedURL(String protocol, String host, int port, String partPath, HashMapGlue parameters)
        {
            String normalizedPath = null;

            if (partPath != null)
            {
                // Make sure to be case insensitive
                partPath = partPath.ToLower();
            }

            // After enough consecutive failures, rule matching is skipped for the rest of the
            // process and only the lowercased path is used.
            if (!sHaveGivenUpGettingComponents )
            {
                if (sUrlGroupCount == 0) //no rules
                {
                    normalizedPath = partPath;
                }
                else
                {
                    // The rules get a new map parsed from "URL Query", not the caller's map, so
                    // the caller's parameters are never changed here. With a null map, null is
                    // passed on.
                    if (parameters != null)
                    {
                        HashMapGlue queryMap = new HashMapGlue();

                        String queryString = (String)parameters.getValue("URL Query");

                        try
                        {
                            if (queryString != null)
                            {
                                // The query is decoded as ISO-8859-1. A parse failure leaves
                                // queryMap empty or partly filled, and matching still goes on.
                                TomcatUtil.parseParameters(queryMap, queryString, kDefaultCharacterEncoding);
                            }
                        }
                        catch (Exception)
                        {
                            // an unparsable query string is ignored
                        }

                        parameters = queryMap;
                    }

                    try
                    {
                        // Built from the scheme, the machine name of the server, the port, the
                        // lowercased path and the query parameters. The rules match against these
                        // parts.
                        URLComponents components = new URLComponents(protocol, host, port, partPath, parameters);

                        // clear the fail count on success
                        sNormalizationErrorCount = 0;
                        sHaveGivenUpGettingComponents = false;

                        // When no rule matches, a null comes back and the plain lowercased path is
                        // used instead.
                        normalizedPath = sRuleContainer.matchFirstRule(components);

                        if (normalizedPath == null)
                        {
                            normalizedPath = partPath;
                        }
                    }
                    catch (Exception)
                    {
                        // fail gracefully
                        if (++sNormalizationErrorCount >= sConsecutiveErrorThreshold)
                        {
                            sHaveGivenUpGettingComponents = true;
                        }
                        normalizedPath = partPath;
                    }
                }
            }
            else
            {
                normalizedPath = partPath;
            }
            return normalizedPath.Replace(':', '%');
        }

        /// <summary>
        /// The host is the machine name of the server, not the host named in the request URL, so
        /// rules see the machine that served the request.
        /// </summary>
        private void addNormalizedURL(HttpContext context, HttpRequest request, HttpServerUtility server, HashMapGlue parameters)
        {
            String path = request.Path;
            Uri url = request.Url;
            String protocol = url.Scheme;
            String host = server.MachineName;
            int port = url.Port;

            String normalizedPath = getNormalizedURL(protocol, host, port, path, parameters);

            if (normalizedPath != null)
            {
                parameters.put("Normalized URL", normalizedPath);
            }
        }

        /// <summary>
        /// The accessor is chosen once per process from the agent properties. A null user ID leaves
        /// "User ID" out of the map.
        /// </summary>
        private void addUserInfo(HttpContext context, HashMapGlue parameters)
        {
            loadUserIDMethodIfNecessary();
            String userID = sUserIDAccessor.IUserIDAccessor_accessUserID(context);
            if (userID != null)
            {
                parameters.put("User ID", userID);
            }
        }

        private void addCorGUID(HashMapGlue parameters, InvocationData data)
        {
            // Reads the correlation value stored on the invocation data under "x-wily-guid". The
            // cast requires a string, and an empty value is not recorded.
            String corGUID = (String)data.get_Renamed("x-wily-guid");

            if (corGUID != null && corGUID.Length > 0)
            {
                parameters.put("CorGUID", corGUID);
            }
        }

        /// <summary>
        /// The check is repeated inside the lock so that only one thread builds the accessor array.
        /// Once built, nothing shown rebuilds it, so later property changes do not add or remove
        /// watched items.
        /// </summary>
        private void loadWatchedParametersIfNecessary()
        {
            if (sParameterAccessors == null)
            {
                lock (GetType())
                {
                    if (sParameterAccessors == null)
                    {
                        loadWatchedParameters();
                    }
                }
            }
        }

        /// <summary>
        /// Builds accessors in a fixed order: headers, request parameters, request attributes,
        /// session attributes. Each property holds a comma list. The result is an empty array when
        /// none are set.
        /// </summary>
        private void loadWatchedParameters()
        {
            ListGlue watchList = new LinkedListGlue();

            IndexedProperties props = fAgent.IAgent_getIndexedProperties();
            String watchedHeaders = props.getTrimmedProperty("introscope.agent.transactiontracer.parameter.httprequest.headers");
            if (watchedHeaders != null)
            {
                String[] keys = StringUtils.parseList(watchedHeaders, ",");
                for (int i = 0; i < keys.Length; i++)
                {
                    watchList.add(new GetHeaderAccessor(keys[i]));
                }
            }
            String watchedParameters = props.getTrimmedProperty("introscope.agent.transactiontracer.parameter.httprequest.parameters");
            if (watchedParameters != null)
            {
                String[] keys = StringUtils.parseList(watchedParameters, ",");
                for (int i = 0; i < keys.Length; i++)
                {
                    watchList.add(new RequestGetParameterAccessor(keys[i]));
                }
            }
            String watchedReqAttribs = props.getTrimmedProperty("introscope.agent.transactiontracer.parameter.httprequest.attributes");
            if (watchedReqAttribs != null)
            {
                String[] keys = StringUtils.parseList(watchedReqAttribs, ",");
                for (int i = 0; i < keys.Length; i++)
                {
                    watchList.add(new RequestGetAttributeAccessor(keys[i]));
                }
            }
            String watchedSessAttribs = props.getTrimmedProperty("introscope.agent.transactiontracer.parameter.httpsession.attributes");
            if (watchedSessAttribs != null)
            {
                String[] keys = StringUtils.parseList(watchedSessAttribs, ",");
                for (int i = 0; i < keys.Length; i++)
                {
                    watchList.add(new SessionGetAttributeAccessor(keys[i]));
                }
            }

            // The array is assigned only after it is complete, so a reader that finds it non-null
            // gets the whole list.
            sParameterAccessors = (IParameterAccessor[])watchList.toArray(new IParameterAccessor[0]);
        }

        /// <summary>
        /// Each accessor is tried on its own. One that throws is logged only at verbose level and
        /// the loop moves on, and null values are left out of the map.
        /// </summary>
        protected void addWatchedParameters(HttpContext context, MapGlue parameters)
        {
            loadWatchedParametersIfNecessary();

            for (int i = 0; i < sParameterAccessors.Length; i++)
            {
                try
                {
                    String paramValue = sParameterAccessors[i].IParameterAccessor_accessParameter(context);
                    if (paramValue != null)
                    {
                        String paramString = sParameterAccessors[i].IParameterAccessor_getParameterName();
                        fAgent.IAgent_getModuleFeedback().debug("[PageInfoTracer::adding watched parameters] adding param ->" + paramString + " Value ->"+paramValue);
                        // A later accessor with the same parameter name overwrites the value put
                        // by an earlier one.
                        parameters.put(paramString, paramValue);
                    }
                }
                catch (Exception ex)
                {
                    if (fAgent.IAgent_getModuleFeedback().isVerboseEnabled())
                    {
                        fAgent.IAgent_getModuleFeedback().verbose(fAgent.IAgent_getStringLocalizer().IStringLocalizer_getFormattedLocalizedString("Agent_Transaction_Trace_Error_Accessing_Parameter", "User ID"));
                        getModuleFeedback().verbose(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Same double-checked lazy load as for the watched parameters: the first caller picks the
        /// accessor, and it stays fixed afterward.
        /// </summary>
        private void loadUserIDMethodIfNecessary()
        {
            if (sUserIDAccessor == null)
            {
                lock (GetType())
                {
                    if (sUserIDAccessor == null)
                    {
                        loadUserIDMethod();
                    }
                }
            }
        }

        private IModuleFeedbackChannel getModuleFeedback()
        {
            return fAgent.IAgent_getModuleFeedback();
        }

        private IStringLocalizer getStringLocalizer()
        {
            return fAgent.IAgent_getStringLocalizer();
        }
      
        private void loadUserIDMethod()
        {
            // The value is compared case-sensitively with the four public constants. No value, an
            // unknown value, or a header or session method without a key all end in
            // NoUserIDAccessor and a logged message.
            String userIdentMethod = fAgent.IAgent_getIndexedProperties().getTrimmedProperty("introscope.agent.transactiontracer.userid.method");
            if (userIdentMethod == null)
            {
                sUserIDAccessor = new NoUserIDAccessor();
                getModuleFeedback().warn(getStringLocalizer().IStringLocalizer_getLocalizedString("Agent_Transaction_Trace_UserID_Not_Configured"));
            }
            else if (userIdentMethod.Equals(kUrlUserInfoGetValue))
            {
                sUserIDAccessor = new UrlUserInfoUserIDAccessor();
            }
            else if (userIdentMethod.Equals(kUserIdentityGetValue))
            {
                sUserIDAccessor = new ContextIdentityUserIDAccessor();
            }
            else if (userIdentMethod.Equals(kHttpRequestGetHeaderValue))
            {
                // The header and session methods also need
                // introscope.agent.transactiontracer.userid.key, which names the header or session
                // entry that holds the user ID.
                String userIDKey = getIndexedProperties().getTrimmedProperty("introscope.agent.transactiontracer.userid.key");
                if (userIDKey == null)
                {
                    sUserIDAccessor = new NoUserIDAccessor();
                    getModuleFeedback().error(getStringLocalizer().IStringLocalizer_getLocalizedString("Agent_Transaction_Trace_UserID_Missing_Key"));
                }
                else
                {
                    sUserIDAccessor = new GetHeaderUserIDAccessor(userIDKey);
                }
            }
            else if (userIdentMethod.Equals(kHttpSessionGetAttributeValue))
            {
                String userIDKey = getIndexedProperties().getTrimmedProperty("introscope.agent.transactiontracer.userid.key");
                if (userIDKey == null)
                {
                    sUserIDAccessor = new NoUserIDAccessor();
                    getModuleFeedback().error(getStringLocalizer().IStringLocalizer_getLocalizedString("Agent_Transaction_Trace_UserID_Missing_Key"));
                }
                else
                {
                    sUserIDAccessor = new SessionGetAttributeUserIdAccessor(userIDKey);
                }
            }
            else
            {
                sUserIDAccessor = new NoUserIDAccessor();
                getModuleFeedback().error(getStringLocalizer().IStringLocalizer_getFormattedLocalizedString("Agent_Transaction_Trace_UserID_Unknown_Method", userIdentMethod));
            }
        }

        /// <summary>
        /// Rebuilds the URL rules only when a property whose name contains the URL group prefix
        /// differs between the old and the new property sets.
        /// </summary>
        private class URLConfigurationListener : IConfigurationListener
        {
            private PageInfoTracer tracer;
            private IModuleFeedbackChannel feedback;

            public URLConfigurationListener(PageInfoTracer tracer)
            {
                this.tracer = tracer;
                feedback = tracer.fAgent.IAgent_getModuleFeedback();
            }

            public void onChange(IndexedProperties props)
            {
                // Both directions are checked. The first call catches values that changed or were
                // removed, since it walks the old names. The second catches names that exist only
                // in the new set.
                if (checkForChange(tracer.fProps, props))
                {
                    tracer.initializeURLGroups(props, feedback);
                }
                else if (checkForChange(props, tracer.fProps))
                {
                    tracer.initializeURLGroups(props, feedback);
                }

                // The new properties become the baseline for the next change, whether or not the
                // rules were rebuilt.
                tracer.fProps = props;
            }

            /**
             * Given two sets of properties, this method checks to see if the properties of
             * one have changed from the other or if one has properties remaining that the other 
             * does not have. If either is true, <code>true</code> is returned.
             *
             * @param props1   a set of properties to check that have changed from props2
             * @param props2   a set of properties to check against for change
             * @return  <code>true</code>   if the properties in props1 are different from the 
             *   		same properties in props2;
             *          <code>false</code>  otherwise
             */
            private bool checkForChange(IndexedProperties props1, IndexedProperties props2)
            {
                // Walks only the names in props1. A name present only in props2 is never visited,
                // which is why onChange calls this a second time with the arguments swapped.
                EnumerationGlue propNames = ((PropertiesGlue)props1).propertyNames();

                while (propNames.hasMoreElements())
                {
                    String propName = (String)propNames.nextElement();

                    // check group changes only
                    if (propName.IndexOf(kURLGroupPrefix) >= 0)
                    {

                        String value1 = props1.getTrimmedProperty(propName);
                        String value2 = props2.getTrimmedProperty(propName);

                        if (value1 != null)
                        {
                            // Values are compared after trimming, so whitespace changes alone do
                            // not trigger a rebuild. For example, a format present in the old set
                            // but missing from the new one gives value2 null, which fails Equals
                            // and returns true.
                            if (!value1.Equals(value2))
                            {
                                tracer.fAgent.IAgent_getModuleFeedback().info("Url grouping: properties have changed, groups will be re-initialized");
                                return true;
                            }
                        }
                        else if (value2 != null)
                        {
                            tracer.fAgent.IAgent_getModuleFeedback().info("Url grouping: properties have changed, groups will be re-initialized");
                            return true;
                        }
                    }
                }
                return false;
            }
        }
 
        /// <summary>
        /// Used to log ASP metric names.
        /// </summary>
        protected override String getComponentName(InvocationData data)
        {
            // Unlike addParameters, this does not check hasInvocationParametersAvailable before
            // reading the first parameter.
            String bestName = null;
            if( fDoAppNaming )
            {
            	if (!sHaveGivenUpGettingCompName)
              	{
	                // extract HTTP data from the parameter invocation data
	                if (data.getInvocationParameterCount() > 0)
	                {
	                    HttpContext context = (HttpContext)data.getInvocationParameterAsObject(0);
	
	                    if (context != null)
	                    {
	                        HttpRequest request = context.Request;
	                        if (request != null)
	                        {
	                            String requestURI;
	
	                            try
	                            {
		                                requestURI = request.Path;
	
		                                Uri url = request.Url;
		
		                                // Any failure from here on, such as a null Url or Server,
		                                // is caught below. It leaves bestName null so that the
		                                // base class builds the name instead.
		                                String protocol = url.Scheme;
		                               	HttpServerUtility httpServer = context.Server;
	                              		String host = httpServer.MachineName;
		                                int port = url.Port;
		
		                                HashMapGlue parameters = new HashMapGlue();
		
		                                if (parameters.getValue("URL Query") == null)
	                                    {
		                                        String queryString = url.Query;
	   											if(kLogHttpProperties) {
	                        						fAgent.IAgent_getModuleFeedback().debug("[PageInfoTracer::] query from URL->" + queryString);
	                    						}
		                                        if (queryString != null)
		                                        {
		                                            if (queryString.Length > 1)
		                                            {
		                                                queryString = queryString.Substring(1);
		                                            }
		                                            if (!queryString.Equals(""))
		                                            {
		                                                parameters.put("URL Query", queryString);
		                                            }
		                                        }
	                                    	
	                                    }
		                                // Example with no rules: ApplicationPath "/shop/cart" and
		                                // path "/Shop/Cart/View.aspx" give contextPath "/shop" and
		                                // the normalized path "/shop/cart/view.aspx".
		                                String normalizedPath = getNormalizedURL(protocol, host, port, requestURI, parameters);
		
		                                String contextPath = request.ApplicationPath;
		
		                                if (contextPath != null)
		                                {
		                                    // if the path has an application name at the front, strip
		                                    // it off
		                                    try
		                                    {
		                                        contextPath = contextPath.Substring(1);
		                                        contextPath = contextPath.Substring(0, contextPath.IndexOf(kWebAppPathSeparator));
		                                        contextPath = contextPath.Insert(0, kWebAppPathSeparator);
		                                    }
		                                    catch (ArgumentOutOfRangeException)
		                                    {
		                                        // don't care
		                                    }
		                                }
		                                // The root application "/" strips down to "", so it is
		                                // named "rootContext" instead of leaving an empty segment
		                                // in the metric name.
		                                if ((contextPath == null)||(contextPath.Length == 0 ))
		                                {
		                                    contextPath = "rootContext";
		                                }
		
										// The name joins the Apps prefix, the context path,
										// "|URLs|" and the normalized path. With the example above
										// the end is "/shop|URLs|/shop/cart/view.aspx".
										bestName = kAppsMetricGroupPrefix + contextPath + kURLsNodeString + normalizedPath;
	
		                                sCompNameErrorCount = 0;
		
		
	                               }
	                               catch (Exception e)
	                               {
	                                   // don't set bestName!
	                                   try
	                                   {
		                                   getModuleFeedback().error("An error occurred while formatting asp metrics: " + e);
		                                   getModuleFeedback().verbose(e);
	                                   }
	                                   catch (Exception)
	                                   {
	                                       // do nothing -- this was a BRT exception & it doesn't warrant another exception
	                                   }
	                                   // The 100th consecutive failure sets the give-up flag, and
	                                   // from then on every name comes from
	                                   // formatParameterizedName.
	                                   if (++sCompNameErrorCount >= sCompNameConsecutiveErrorThreshold)
	                                   {
	                                       sHaveGivenUpGettingCompName = true;
	                                   }
	                                }
		                         }
		                     }
	                  }
	             }
            }

            if (bestName == null)
            {
                // Used when naming is off, when the tracer has given up, when there is no context
                // or request, or when building the name threw.
                bestName = base.formatParameterizedName(data);
            }
            
            return bestName;
        }

    

        /// <summary>
        /// Combined with kURLsNodeString in getComponentName to form the metric path of each page.
        /// </summary>
        private static readonly String kAppsMetricGroupPrefix = KMetricNameConstants.kAppsCategory + "|";
        private static readonly String kURLsNodeString = "|URLs|";

        private static int sNormalizationErrorCount = 0;
        /// <summary>
        /// Bounds the consecutive failures in getNormalizedURL before rule matching is switched off
        /// for good.
        /// </summary>
        private static int sConsecutiveErrorThreshold = 100; // used to decouple the post-deployment bursts

        private static bool sHaveGivenUpGettingComponents = false; // used to limit the number of errors the user sees from a configuration mistake
        
        /// <summary>
        /// Built lazily by loadWatchedParameters and shared by all instances; it stays null until
        /// the first call to addWatchedParameters.
        /// </summary>
        private static IParameterAccessor[] sParameterAccessors;

        private static IUserIDAccessor sUserIDAccessor;

        /// <summary>
        /// These four values are what introscope.agent.transactiontracer.userid.method must equal,
        /// character for character, to select an accessor.
        /// </summary>
        public static readonly String kUrlUserInfoGetValue = "HttpContext.Request.Uri.UserInfo";
        public static readonly String kUserIdentityGetValue = "HttpContext.User.Identity.Name";
        public static readonly String kHttpRequestGetHeaderValue = "HttpRequest.Headers.Get";
        public static readonly String kHttpSessionGetAttributeValue = "HttpContext.Session.Contents";

        /// <summary>
        /// Used as the encoding when the query string is parsed into parameters for rule matching.
        /// </summary>
        public static readonly String kDefaultCharacterEncoding = "ISO-8859-1";
    }
    
    /// <summary>
    /// Reads one named value from HttpRequest.Params, which combines query string, form, cookie and
    /// server-variable values. The base is given the key with the prefix "httprequest.attribute.".
    /// </summary>
    public class RequestGetAttributeAccessor : AParameterAccessor
    {
        private readonly String fAttributeName;

        public RequestGetAttributeAccessor(String key) : base("httprequest.attribute." + key)
        {
            fAttributeName = key;
        }

        public override String IParameterAccessor_accessParameter(HttpContext context)
        {
            HttpRequest req = context.Request;
            if (req != null)
            {
                String val = req.Params.Get(fAttributeName);
                return val;
            }

            // A missing request, or a missing value in Params, gives null, and
            // addWatchedParameters then leaves the entry out.
            return null;
        }
    }
        /// <summary>
        /// Reads the same HttpRequest.Params collection as the class above. Only the prefix passed
        /// to the base differs, "httprequest.parameter." instead of "httprequest.attribute.".
        /// </summary>
        public class RequestGetParameterAccessor : AParameterAccessor
        {
            private readonly String fParameterName;

            public RequestGetParameterAccessor(String key) : base("httprequest.parameter." + key)
            {
                fParameterName = key;
            }

            public override String IParameterAccessor_accessParameter(HttpContext context)
            {
                HttpRequest req = context.Request;
                if (req != null)
                {
                    // Params.Get joins multiple values for the same key with commas into one
                    // string.
                    String val = req.Params.Get(fParameterName);
                    return val;
                }

                return null;
            }
        }

    }
