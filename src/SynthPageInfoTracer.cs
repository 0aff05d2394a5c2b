using System;
using System.Runtime.CompilerServices ;
using System.IO;
using System.Text;
using System.Web;
using System.Web.SessionState;

using com.wily.dotnetglue.java.util ; 
using com.wily.util;
using com.wily.util.feedback ;
using com.wily.util.properties ;
using com.wily.util.text;
using com.wily.introscope.agent;
using com.wily.introscope.agent.trace;
using com.wily.introscope.agent.urlgroup;

namespace com.ca.gd.asp
{
	/**
	 * A class that traces an ASP.NET application by retrieving URL information off
	 * of the HttpContext object that is passed in when the page is executed.
	 */
	public class SynthPageInfoTracer : FrontendTracer, ITracer, IInvocationDataParameterCallback
	{
		private ReentrancyLevel fReentrancyLevel;
		private IAgent fAgent;
		private bool fDoAppNaming;

		private static readonly bool kLogHttpProperties = true;
		// logging
		private static com.wily.util.feedback.Module sModule = new com.wily.util.feedback.Module("SynthPageInfoTracer") ;
		
		// url grouping
		private static String kURLGroupPrefix = "introscope.agent.urlgroup";
		private static String kURLGroupKeysKey = kURLGroupPrefix + ".keys";
		private static String kURLGroupKeyPrefix = kURLGroupPrefix + ".group.";
		private static String kURLGroupPathPrefixSuffix = ".pathprefix";
		private static String kURLGroupFormatSuffix = ".format"; 
		private static String kWebAppPathSeparator = "/" ; 
		private static String kQueryMarker = "?";
		private static String kURLGroupToLower = kURLGroupPrefix + ".tolower";
		// static, like the rules whose prefixes it lowercases: every instance matches the same way
		private static volatile bool sDoURLGroupToLower ;
		// must use volatile since these will be set in one thread and accessed in
		// other threads.  Use with double-checked locking.
		private static volatile bool sUrlGroupsInitialized = false; 
		/// <summary>
		/// Read by getNormalizedURL to skip matching entirely when no rules are configured.
		/// </summary>
		private static volatile int sUrlGroupCount = 0; 
		private static URLGroupRuleContainer sRuleContainer = null;
		// STORM-121: counter and max count for URL grouping errors in a row
		private static int sCompNameErrorCount = 0;
		/// <summary>
		/// Consecutive getComponentName failures tolerated before URL naming is abandoned.
		/// </summary>
		private static int sCompNameConsecutiveErrorThreshold = 100;
		private static bool sHaveGivenUpGettingCompName = false;
		private IndexedProperties fProps;
		private static bool sGetOptionalHttpProperties = false;
		private static bool sDisableHttpProperties = false;
		private static String kGetOptionalProperties = "introscope.agent.asp.optionalProperties";
		private static String kDisableHttpParamAccess = "introscope.agent.asp.disableHttpProperties";
		
		// Metric naming constants
		private static readonly String kAppsMetricGroupPrefix = KMetricNameConstants.kAppsCategory+"|" ;	
		private static readonly String kURLsNodeString = "|URLs|";

		//do normalization
		private static IParameterAccessor[] sParameterAccessors = null;
		private static IConfigurationListener sUrlConfigListener;
		private static IUserIDAccessor sUserIDAccessor = null;
   		public static readonly String kUrlUserInfoGetValue = "HttpContext.Request.Uri.UserInfo";
   		public static readonly String kUserIdentityGetValue = "HttpContext.User.Identity.Name";
   		public static readonly String kHttpRequestGetHeaderValue = "HttpRequest.Headers.Get";
   		public static readonly String kHttpSessionGetAttributeValue = "HttpContext.Session.Contents";
		public static readonly string kDefaultCharacterEncoding = "ISO-8859-1";
		private static int sNormalizationErrorCount = 0;
		/// <summary>
		/// Consecutive getNormalizedURL failures tolerated before normalization is abandoned.
		/// </summary>
		private static int sConsecutiveErrorThreshold = 100;
		private static bool sHaveGivenUpGettingComponents = false;
		
		/**
		  * Constructor
		  *
		  *
		  * @param agent	  		  IntroscopeAgent instance
		  * @param parameters  		  Parameters defined in the tracer configuration
		  * @param probe	 		  ProbeIdentification of the probe associated with this tracer
		  * @param sampleTracedObject  Sample object (i.e an HttpContext) that will be used when matching
		  *                            this tracer
		  */		
		public SynthPageInfoTracer(IAgent agent, AttributeListing parameters, 
			ProbeIdentification probe, Object sampleTracedObject)
		: base(agent, parameters, probe, sampleTracedObject)
		{
			fReentrancyLevel = calculateReentrancyLevel(ReentrancyLevel.kInstance);
			fAgent = agent;
			// This is the baseline the configuration listener compares new profiles against.
			fProps = fAgent.IAgent_getIndexedProperties();
			
			// These statics are rewritten by every constructed instance. With no setting,
			// parameter access defaults to disabled, so only the URL is collected.
			sDisableHttpProperties = fAgent.IAgent_getIndexedProperties().getBooleanProperty(kDisableHttpParamAccess, true);
			sGetOptionalHttpProperties = fAgent.IAgent_getIndexedProperties().getBooleanProperty(kGetOptionalProperties, false);
			//check agent profile to see if this transaction should be named by the component or the page
			fDoAppNaming = true;
			// A missing blame type keeps URL naming on. Any other value than "boundary", or any
			// failure reading it, turns naming off.
			try
			{
				String blameType = ((PropertiesGlue)fAgent.IAgent_getIndexedProperties()).getProperty("introscope.agent.blame.type");
				if (blameType!=null)
					fDoAppNaming = blameType.Equals("boundary");
			} 
			catch(Exception e)
			{
				getModuleFeedback().debug(e);
				fDoAppNaming = false;
			}
			
			// initialize URL groups
			lock (GetType())
			{
				// Double-checked on a volatile flag. URL groups are built and the listener is
				// registered once per process, bound to whichever instance gets here first.
				if (! sUrlGroupsInitialized)
				{
					initializeURLGroups(fAgent);
					sUrlGroupsInitialized = true;
					// create an inner class as a configuration listener
					sUrlConfigListener = new URLConfigurationListener(this);
					fAgent.addConfigurationListener(sUrlConfigListener);
				}
			}
		}
		
		/**
		 * The callback for the beginning of a trace.
		 *
		 * @param tracerIndex	Index of the tracer for data-holder purposes
		 * @param data			InvocationData object where we can store information about the invocation
		 */
		public override void	ITracer_startTrace(int tracerIndex, InvocationData data)
		{
			// This is paired with the clear in ITracer_finishTrace, which runs on both branches
			// there.
			getComponentTracer().setInURLTracingContext();
			
			// The callback is set even when URL naming is off, so request parameters are still
			// collected.
			data.setParameterCallback(this);
			if (fDoAppNaming)
			{
				// get the component name from the data object directly
				String componentName = getComponentName(data);
				data.setComponentNameAt(componentName, tracerIndex);
				// do the frontend tracing now that we have all the input we need
				doStartFrontendTrace(tracerIndex, data, componentName);
		    }
		}
		
		/**
		 * The callback for the ending of a trace.
		 *
		 * @param tracerIndex	Index of the tracer for data-holder purposes
		 * @param data			InvocationData object where we can store information about the invocation
		 */
		public override void	ITracer_finishTrace(int tracerIndex, InvocationData data)
		{
			if (fDoAppNaming)
			{
				try
				{
					String componentName = data.getComponentNameAt(tracerIndex);
					
					// do the frontend tracing
					doFinishFrontendTrace(tracerIndex, data, componentName);
				} 
				catch(Exception e)
				{
					fAgent.IAgent_getModuleFeedback().verbose(e);
				}
				finally
				{
					// The context is cleared even when finishing the frontend trace throws.
					getComponentTracer().clearInURLTracingContext();
				}
			}    
			else
			{
				// startTrace set the context whether or not naming is on, so it must be cleared
				// here too.
				getComponentTracer().clearInURLTracingContext();
			}
		}
		
		/**
		 * Nested traces of the same type are not ignored
		 *
		 * @return reentrancy level
		 */
		public override ReentrancyLevel	ITracerFactory_getReentrancyLevel()
		{
			// Nested invocations of this tracer are each traced.
			return ReentrancyLevel.kNone;
		}
		
		public override bool 	ITracerFactory_isShutoff()
		{
			return false;
		}
		
		/**
		 * Callback to catch parameters of the http request
		 *
		 * @param data		The InvocationData instance that holds the URL hashtable to put the parameters in
		 * @param parameters	All accessible parameters from the http request that we might want to add to the URL hashtable.
		 */
		public void IInvocationDataParameterCallback_addParameters(InvocationData data, MapGlue parameters_)
		{
			HashMapGlue parameters = (HashMapGlue)parameters_ ; 
			//get a reference to the module feedback object for debugging 
			IModuleFeedbackChannel feedback = fAgent.IAgent_getModuleFeedback();
			
			// make sure we're not doing an expensive parameter collection without an indication from the user
			if (sDisableHttpProperties) {
				if (data.hasInvocationParametersAvailable() && data.getInvocationParameterCount() > 0) {
					HttpContext context = (HttpContext) data.getInvocationParameterAsObject(0) ;
					if (context != null) {
						HttpRequest request = context.Request ;
						if (request!=null) {
							String requestURL = request.Url.ToString() ;
							if (requestURL != null) {
								// With properties disabled, the full URL is stored (scheme, host
								// and query included). The branch below stores only request.Path
								// under the same key.
								parameters.put("URL", requestURL);
								if (kLogHttpProperties) feedback.debug("[SynthPageInfoTracer::] URL->" + requestURL) ;
							}
						}
					}
				}
			} else {
				//if the first parameter of parameters is an HttpContext - try to extract out the URL/URI
				if (data.hasInvocationParametersAvailable() && data.getInvocationParameterCount() > 0)
				{
					HttpContext context = (HttpContext)data.getInvocationParameterAsObject(0) ;
					if (context != null) {
						HttpRequest request = context.Request;
						HttpSessionState session = context.Session ; 
						HttpServerUtility server = context.Server ; 
						// get user info
						addUserInfo(context, parameters);
						// get CorGuID
						addCorGUID(parameters, data) ;
						//Map to hold query params
						addWatchedParameters(context, parameters);
						if (request != null)
						{
							String requestURL = request.Path;
							parameters.put("URL", requestURL);
							Uri uri = request.Url;
							//if the query isn't already an inner wrapped parameter - use the query string from the httpcontext.request param
							if (uri != null) {
								// An existing "URL Query" wins, and that includes one put by a
								// watched parameter configured under that name.
								if (parameters.getValue("URL Query") == null)
								{
									String query = uri.Query ;
									if (query != null) {
										// "?id=7&x=1" becomes "id=7&x=1". An empty query is not
										// stored.
										if (query.Length > 1) query = query.Substring(1); // remove "?" at front of query string
										if (!query.Equals(""))// only put if it has a length>0
											parameters.put("URL Query", query);
									}
								}
								if (sGetOptionalHttpProperties) {
									String scheme = uri.Scheme;
									parameters.put("Scheme", scheme);
								}
								int port = uri.Port;
								parameters.put("Server Port", port.ToString());
							}
							if (sGetOptionalHttpProperties) {
								if (request.UrlReferrer != null) {
									parameters.put("Refering URL", request.UrlReferrer.ToString());
								}
								if (request.HttpMethod != null) {
									parameters.put("Method", request.HttpMethod);
								}
							}
							String contextPath = request.ApplicationPath;
							if (contextPath != null) {
								try {
									// "/shop/admin" becomes "shop/admin", then "shop", then
									// "/shop". With no second separator, IndexOf returns -1 and
									// the second Substring throws. The value is then left after
									// the first step: "/shop" ends as "shop" and "/" ends as "".
									contextPath = contextPath.Substring(1);
									contextPath = contextPath.Substring(0, contextPath.IndexOf(kWebAppPathSeparator));
									contextPath = contextPath.Insert(0, kWebAppPathSeparator);
								} catch (ArgumentOutOfRangeException) {}
							}
							// Both keys get the same trimmed application path.
							parameters.put("Application Name", contextPath);
							parameters.put("Context Path", contextPath);
						}
						if (session != null)
						{
							if (session.SessionID != null)
								parameters.put("Session ID", session.SessionID);
						}
						if (server != null)
						{
							if (server.MachineName != null)
								parameters.put("Server Name", server.MachineName);
							// add URL normalization if needed
							if (request != null) {
								// This must run after "URL Query" is stored above, because
								// getNormalizedURL reads the query from this map.
								addNormalizedURL(context, request, server, parameters);
							}
						}
					}
				}
				// DEBUG
				if (kLogHttpProperties) {
					feedback.debug("[SynthPageInfoTracer::addParameters] Dumping map content") ;
					// The map dump runs only when HTTP properties are enabled.
					for (IteratorGlue i = ((CollectionGlue)parameters.entrySet()).iterator(); i.hasNext();) 
					{
						MapEntryGlue entry = (MapEntryGlue) i.next();
						feedback.debug(entry.getKey() + "=" + entry.getValue());
					}
				}
			}
		}
			
		private void initializeURLGroups(IAgent agent) 
		{
			initializeURLGroups(agent.IAgent_getIndexedProperties(), agent.IAgent_getModuleFeedback());
		}
		
		private void initializeURLGroups(IndexedProperties props, IModuleFeedbackChannel feedback) 
		{
			try
			{
				// build the rules apart, so that requests never see a partly built set
				URLGroupRuleContainer ruleContainer = new URLGroupRuleContainer();
				// The flag is read before the prefixes are built because prefixes and request
				// paths must be lowercased under the same setting. It defaults to true.
				sDoURLGroupToLower = props.getBooleanProperty(kURLGroupToLower, true) ;	
				//lookup the group keys
				String keys = ((PropertiesGlue)props).getProperty(kURLGroupKeysKey);
				int count = 0;
				if (keys != null && keys.Length > 0)
				{
					// Entries are not trimmed. "a, b" yields the keys "a" and " b", and the second
					// looks up ".group. b.pathprefix".
					String[] groupKeys = keys.Split(',') ;
					foreach(String key in groupKeys)
					{
						feedback.debug("[SynthPageInfoTracer::getNormalizedURL] Token " + count + " - " + key);
						String groupName = kURLGroupKeyPrefix + key;
						String pathPrefixKey = groupName + kURLGroupPathPrefixSuffix;
						String formatKey = groupName + kURLGroupFormatSuffix ; 
						String prefixValue = ((PropertiesGlue)props).getProperty(pathPrefixKey);
						if(sDoURLGroupToLower && prefixValue != null)
							prefixValue = prefixValue.ToLower();
						String formatValue = null;
						if (prefixValue != null && prefixValue.Length > 0)
						{
							formatValue = ((PropertiesGlue)props).getProperty(formatKey);
							if (formatValue != null && formatValue.Length > 0)
							{
								ruleContainer.add(prefixValue, formatValue);
							}
							else
							{
								feedback.warn("Mis-configured agent properties: " + pathPrefixKey + " has value " +
									prefixValue + ", " + formatKey + " has value " + formatValue + 
									" (both must be non-null and non-empty)");
							}
						}
						else
						{
							feedback.warn("Mis-configured agent properties: " + pathPrefixKey + " has value " + 
								prefixValue + " -- it must be non-null and non-empty");
						}
					}
				}
				// The finished container is published before the volatile count, so a reader that
				// sees a nonzero count also finds the rules. If building throws, the previous
				// container and count stay in effect.
				sRuleContainer = ruleContainer;
				sUrlGroupCount = ruleContainer.size();
			}
			catch (Exception e)
			{
				feedback.error("HttpServletTracer: Could not initialize URL groupings", e);
			}
		}
	
		/**
		 * Gets a normalized URL that has the first matching URL group rule
		 * from the agent properties applied to it.  The query string stored under
		 * "URL Query" in the given parameters is parsed and used for matching.
		 * If no rule matches, the partial path is returned.
		 *
		 * @return a normalized URL
		 *
		 * @see {@link URLComponents}
		 * @see {@link URLGroupRuleContainer}
		 */
		private String getNormalizedURL(String protocol, String host, int port,
			String partPath, HashMapGlue parameters) 
		{
			String normalizedURL = null;
			
			if (partPath != null)
			{
				if (sDoURLGroupToLower)
					partPath = partPath.ToLower();
			}
		 	
		 	// Once set, this flag stays set for the life of the process. The only reset runs
		 	// inside this branch, so normalization is skipped from then on and the raw path is
		 	// returned.
		 	if (!sHaveGivenUpGettingComponents)
		 	{
				if (sUrlGroupCount == 0)
					normalizedURL = partPath;
				else 
				{

					if (parameters!=null)
					{
						// Rules are matched against the parsed query parameters only, not the
						// whole collected map. If parsing fails, the map stays empty and matching
						// goes ahead without parameters.
						HashMapGlue paramsAsMap = new HashMapGlue();
						String queryParams = (String) parameters.getValue("URL Query");
						try 
						{
							if (queryParams != null)
							{
								TomcatUtil.parseParameters(paramsAsMap, queryParams, kDefaultCharacterEncoding);
							}
						}
						catch (Exception) { }
						parameters = paramsAsMap;
					}
					try
					{
						// There is now a grouping for URLs with matching patterns
						URLComponents components = new URLComponents(protocol, host,
							port, partPath, parameters);
					
						sNormalizationErrorCount = 0;//reset count
						sHaveGivenUpGettingComponents = false; //reset before each call to indicate that we (re-)try every time
						
						normalizedURL = sRuleContainer.matchFirstRule(components);
						// if no match, then pass through partial path
						if (normalizedURL == null)
							normalizedURL = partPath;
					}
					catch (Exception)
					{
						// Failures count across all requests. 100 in a row stop normalization, and
						// any success resets the count to zero.
						if (++sNormalizationErrorCount >= sConsecutiveErrorThreshold)
						{
							sHaveGivenUpGettingComponents = true;
						}
						normalizedURL = partPath;
					}
				}
			}
			else 
			{
				normalizedURL = partPath;
			}
				
			// Every ':' becomes '%', so "/a:b" turns into "/a%b". No ':' reaches the metric name
			// built from this value.
			return normalizedURL.Replace(':','%');
		}
		
		private void addNormalizedURL(HttpContext context, HttpRequest request, HttpServerUtility server, HashMapGlue parameters) 
		{
			String path = request.Path;
			Uri uri = request.Url;
			String protocol = uri.Scheme;
			String host = server.MachineName;
			int port = uri.Port;
			String normalizedURL = getNormalizedURL(protocol, host, port, path, parameters);
			if (normalizedURL != null)
				parameters.put("Normalized URL", normalizedURL);
		}
		
		private void addUserInfo(HttpContext context, HashMapGlue parameters)
		{
			loadUserIDMethodIfNecessary();
			String userID = sUserIDAccessor.IUserIDAccessor_accessUserID(context);
			if (userID != null)
				parameters.put("User ID", userID);
		}
		
		private void addCorGUID(HashMapGlue parameters, InvocationData data) 
		{
			String corGUID = (String) data.get_Renamed("x-wily-guid");
			// Only non-empty values are copied.
			if ((corGUID != null) && (corGUID.Length > 0)) 
				parameters.put("CorGUID", corGUID);
		}
		
		private void loadWatchedParametersIfNecessary() 
		{
			// Double-checked: the array is assigned once, only after it is fully built, so other
			// threads see either null or the complete set.
			if(sParameterAccessors  == null)
			{
				lock (GetType())
				{
					if(sParameterAccessors  == null)
					{
						loadWatchedParameters();
					}
				}
			} 
		}
		
		private void loadWatchedParameters() 
		{
			ListGlue accessors = new LinkedListGlue() ;
			IndexedProperties props = fAgent.IAgent_getIndexedProperties() ;
			String headers = props.getTrimmedProperty("introscope.agent.transactiontracer.parameter.httprequest.headers");
			String[] headerList;
			
			if (headers != null) {
				headerList = StringUtils.parseList(headers, ",");
				for (int i = 0; i < headerList.Length; i++) {
					accessors.add(new GetHeaderAccessor(headerList[i]));
				}
			}
			
			String parameters = props.getTrimmedProperty("introscope.agent.transactiontracer.parameter.httprequest.parameters");
			String[] parameterList;
			
			if (parameters != null) {
				parameterList = StringUtils.parseList(parameters, ",");
			
				for (int i = 0; i < parameterList.Length; i++) {
			      	accessors.add(new RequestGetParameterAccessor(parameterList[i]));
				}
			}
			
			String attributes = props.getTrimmedProperty("introscope.agent.transactiontracer.parameter.httprequest.attributes");
			String[] attributeList;
				
			if (attributes != null) {
				attributeList = StringUtils.parseList(attributes, ",");
					
				for (int i = 0; i < attributeList.Length; i++) {
			  		accessors.add(new RequestGetAttributeAccessor(attributeList[i]));
				}
			}
			
			String sessionAttributes = props.getTrimmedProperty("introscope.agent.transactiontracer.parameter.httpsession.attributes");
			String[] sessionAttributeList;

			if (sessionAttributes != null) {
				sessionAttributeList = StringUtils.parseList(sessionAttributes, ",");
					
				for (int i = 0; i < sessionAttributeList.Length; i++) {
			  		accessors.add(new SessionGetAttributeAccessor(sessionAttributeList[i]));
				}
			}		

			// Accessors are ordered headers, request parameters, request attributes, then session
			// attributes, and are applied in that order.
			sParameterAccessors = (IParameterAccessor[]) accessors.toArray(new IParameterAccessor[0]);
		}
		
		protected void addWatchedParameters(HttpContext context, MapGlue parameters) 
		{
			loadWatchedParametersIfNecessary() ;
			
			for (int i = 0; i < sParameterAccessors.Length; i++) 
			{
				// Each accessor fails on its own, so one bad parameter does not stop the rest from
				// being read.
				try 
				{
					String value = sParameterAccessors[i].IParameterAccessor_accessParameter(context);
					if(value != null) 
					{
						String paramName = sParameterAccessors[i].IParameterAccessor_getParameterName();
						fAgent.IAgent_getModuleFeedback().debug("[SynthPageInfoTracer::adding watched parameters] adding param ->" + paramName + " Value ->" + value);
						parameters.put(paramName, value);
					}
				} catch (Exception e) 
				{
					if(fAgent.IAgent_getModuleFeedback().isVerboseEnabled())
					{
						fAgent.IAgent_getModuleFeedback().verbose(fAgent.IAgent_getStringLocalizer().IStringLocalizer_getFormattedLocalizedString("Agent_Transaction_Trace_Error_Accessing_Parameter", "User ID"));
						getModuleFeedback().verbose(e);
					}
				}
			}
		
		}
		
		private void loadUserIDMethodIfNecessary() 
		{
			if(sUserIDAccessor  == null)
			{
				lock (GetType())
				{
					if(sUserIDAccessor  == null)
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
		
		/// <summary>
		/// Every branch assigns an accessor, so sUserIDAccessor is never null after this runs.
		/// Missing, keyless or unrecognized settings fall back to NoUserIDAccessor.
		/// </summary>
		private void loadUserIDMethod() 
		{
			String userIdentMethod = fAgent.IAgent_getIndexedProperties().getTrimmedProperty("introscope.agent.transactiontracer.userid.method");
			String key ; 
			
			//We can't retrieve the UserID, fall back to the empty accessor
			if(userIdentMethod == null) 
			{
				sUserIDAccessor = new NoUserIDAccessor();
				this.getModuleFeedback().warn(getStringLocalizer().IStringLocalizer_getLocalizedString("Agent_Transaction_Trace_UserID_Not_Configured"));
			} 
			else if(userIdentMethod.Equals(kUrlUserInfoGetValue))
			{
				sUserIDAccessor = new UrlUserInfoUserIDAccessor();
			} 
			else if(userIdentMethod.Equals(kUserIdentityGetValue))
			{
				sUserIDAccessor = new ContextIdentityUserIDAccessor();
			} 
			else if(userIdentMethod.Equals(kHttpRequestGetHeaderValue))
			{
				key = getIndexedProperties().getTrimmedProperty("introscope.agent.transactiontracer.userid.key");
				if(key == null)
				{
					sUserIDAccessor = new NoUserIDAccessor();
					this.getModuleFeedback().error(getStringLocalizer().IStringLocalizer_getLocalizedString("Agent_Transaction_Trace_UserID_Missing_Key"));
				} 
				else
				{
					sUserIDAccessor = new GetHeaderUserIDAccessor(key);
				}
			} 
			else if(userIdentMethod.Equals(kHttpSessionGetAttributeValue))
			{
				key = getIndexedProperties().getTrimmedProperty("introscope.agent.transactiontracer.userid.key");
				if(key == null)
				{
					sUserIDAccessor = new NoUserIDAccessor();
					this.getModuleFeedback().error(getStringLocalizer().IStringLocalizer_getLocalizedString("Agent_Transaction_Trace_UserID_Missing_Key"));
				} 
				else
				{
					sUserIDAccessor = new SessionGetAttributeUserIdAccessor(key);
				}
			} 
			else
			{
				sUserIDAccessor = new NoUserIDAccessor();
				this.getModuleFeedback().error(getStringLocalizer().IStringLocalizer_getFormattedLocalizedString("Agent_Transaction_Trace_UserID_Unknown_Method", userIdentMethod));
			}
		}
	
		
		/**
		 * Gets a component (metric) name for the given data.
		 *
		 * The name is built from the application path, whether the request comes
		 * from a synthetic or a real user (judged by request headers) and the
		 * URL as normalized by the configured URL groups.
		 *
		 * If no name can be built, the parameterized name of the base tracer is used.
		 *
		 * @param data		The data object containing the HttpContext object
		 * @return the component name as it should be built
		 */
		protected override string	getComponentName(InvocationData data)
		{
			String componentName = null;
			
			//If we should be using URL naming
			if (fDoAppNaming)
			{
				// After 100 consecutive failures, this path is skipped for the rest of the process
				// and the parameterized name is used instead.
				if (! sHaveGivenUpGettingCompName)
				{
					//get the request object
					if (data.getInvocationParameterCount() > 0)
					{
						HttpContext context = (HttpContext) data.getInvocationParameterAsObject(0);
						if (context != null) 
						{
							HttpRequest request = context.Request;
							if (request != null) 
							{
								try 
								{
									//get relevant params
									String partPath = request.Path ;
									Uri uri = request.Url;
									String protocol = uri.Scheme ;
									HttpServerUtility server = context.Server ; 
									String host = server.MachineName ;
									int port = uri.Port ; 
									// The map is fresh, so the query always comes from the Uri. It
									// exists only to carry "URL Query" into getNormalizedURL.
									HashMapGlue parameters = new HashMapGlue();
									//if the query isn't already an inner wrapped parameter - use the query string from the httpcontext.request param
									if (parameters.getValue("URL Query") == null)
									{
										String query = uri.Query ;
										if (kLogHttpProperties) 
										{
											fAgent.IAgent_getModuleFeedback().debug("[SynthPageInfoTracer::] query from URL->" + query) ; 
										}
										if (query != null) {
											if (query.Length > 1) query = query.Substring(1); // remove "?" at front of query string
											if (!query.Equals(""))// only put if it has a length>0
												parameters.put("URL Query", query);
										}
									}
									String normalizedURL = getNormalizedURL(protocol, host, port, partPath, parameters); 
									String contextPath = request.ApplicationPath;
									if (contextPath != null) {
										try {
											contextPath = contextPath.Substring(1);
											contextPath = contextPath.Substring(0, contextPath.IndexOf(kWebAppPathSeparator));
											contextPath = contextPath.Insert(0, kWebAppPathSeparator);
										} catch (ArgumentOutOfRangeException) {}
									}
									// An empty result from the trimming above, as for "/", becomes
									// "rootContext".
									if(contextPath == null || contextPath.Length == 0) 
									{
										contextPath = "rootContext" ; 
									}
									 
									StringBuilder metricNameToReturn = new StringBuilder() ; 
									metricNameToReturn.Append(kAppsMetricGroupPrefix) ; // Apps|
									metricNameToReturn.Append(contextPath); // app|
									metricNameToReturn.Append("|");// Apps|app|
									try 
									{
										//Determine if its a synthetic user
										bool syntheticTrace = false;
										String syntheticUser = request.Headers.Get("Synthetic_Transaction");
										String syntheticTraceByVuser = request.Headers.Get("Synthetic_Trace_By_Vuser");
										// The VUser level is added only when that header has
										// non-blank content.
										if( (syntheticTraceByVuser != null) && (syntheticTraceByVuser.Trim().Length >0) )
											syntheticTrace = true;
										
										// Get TAG and TRACE info
										if (syntheticUser == null) 
										{
											String extraInfo =  request.Headers.Get("x-wtg-info");
											if (extraInfo != null) 
											{
												String[] extraInfoSplit = extraInfo.Split('&');
												String requestId = "0.0.0.0" ; 
												String scriptName = "unknownScript";
												String group = "unknownGroup";
												String seqNum = "0";
												foreach (String one in extraInfoSplit) {
													if (one == null) continue;
													if (one.Trim().StartsWith("request_id=")) {
														int equals = one.IndexOf("=");
														syntheticUser = one.Substring(equals+1).Trim();
													}
													if (one.Trim().StartsWith("ipaddress=")) {
														int equals = one.IndexOf("=");
														requestId = one.Substring(equals+1).Trim();
													}
													if (one.Trim().StartsWith("name=")) {
														int equals = one.IndexOf("=");
														scriptName = one.Substring(equals+1).Trim();
													}
													if (one.Trim().StartsWith("group=")) {
														int equals = one.IndexOf("=");
														group = one.Substring(equals+1).Trim();
													}
													if (one.Trim().StartsWith("sequencenumber=")) {
														int equals = one.IndexOf("=");
														seqNum = one.Substring(equals+1).Trim();
													}
												}
												// Without a request_id entry, the last level is
												// "Action".
												if (syntheticUser == null) syntheticUser="Action";
												/* IP|Script group|Script name|Page/transaction */ 
												syntheticUser = requestId+"|"+group+"|"+scriptName+"|"+syntheticUser;
												
											}
										}
										if (syntheticUser != null) 
										{
											// AGENT-2266: We need to add a component level indension so we have a fourth level identifier
											metricNameToReturn.Append("Synthetic Users") ; //Apps|app|Synthetic Users
											//DE49274 - For VUser
											if(syntheticTrace)
											{
												metricNameToReturn = metricNameToReturn.Append("|"+syntheticTraceByVuser) ; 
											}
											metricNameToReturn = metricNameToReturn.Append("|"+syntheticUser) ;
										}
										else
											metricNameToReturn = metricNameToReturn.Append("Real Users");//Apps|app|Real Users
									}
									catch( Exception uee) 
									{
										// A failure reading headers still yields a name, with this
										// user level in place of the synthetic or real one.
										metricNameToReturn = metricNameToReturn.Append("Tag and Trace Issue Users") ;
										Console.WriteLine(uee.StackTrace);
									}
									// A full name looks like kAppsMetricGroupPrefix + "/shop|Real
									// Users|URLs|/shop/cart.aspx".
									metricNameToReturn = metricNameToReturn.Append(kURLsNodeString) ; //Apps|app|<users>|URLs|
									metricNameToReturn = metricNameToReturn.Append(normalizedURL);//Apps|app|<users>|URLs|<normalized URL>
									
									componentName = metricNameToReturn.ToString(); 
									//STORM-121 reset count of consecutive errors
									sCompNameErrorCount = 0;
								} 
								catch(Exception e)
								{
									//STORM-121 count of consecutive errors
									try
									{
										getModuleFeedback().error("An error occurred while formatting asp metrics: " + e);
										getModuleFeedback().verbose(e);
									}
									catch(Exception) {}
									
									// Shared across all requests. 100 failures in a row stop URL
									// naming for good, and the successful path above resets the
									// count.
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

			// Reached when naming is off, has been given up, the context or request is missing, or
			// building failed.
			if (componentName == null)
			{
				componentName = formatParameterizedName(data);
			}
		
			return componentName;
		}
		
		/**
		 * Utility class for listening for IntroscopeAgent configuration changes.
		 * If any of the URL group properties change in the agent profile,
		 * the URL groups are re-initialized.
		 */
		private class URLConfigurationListener : IConfigurationListener
		{
			private SynthPageInfoTracer tracer;
			private IModuleFeedbackChannel feedback;
			
			public URLConfigurationListener(SynthPageInfoTracer tracer)
			{
				this.tracer = tracer;
				this.feedback = tracer.fAgent.IAgent_getModuleFeedback();
			}
			
			public void	onChange(IndexedProperties props)
			{
				// checkForChange only walks the property names of its first argument, so both
				// directions are checked. A URL group key removed from the profile exists only in
				// the old set, and a newly added key exists only in the new one.
				if (checkForChange(tracer.fProps, props))
				{
					tracer.initializeURLGroups(props, feedback);
				}
				else if (checkForChange(props, tracer.fProps))
				{
					tracer.initializeURLGroups(props, feedback);
				}
				// keep track of the old props
				tracer.fProps = props;
			}
			
			private bool checkForChange(IndexedProperties props1, IndexedProperties props2)
			{
				for (EnumerationGlue i = ((PropertiesGlue)props1).propertyNames(); i.hasMoreElements();)
				{
					String propName = (String) i.nextElement();
					// This matches the prefix anywhere in the name, not only at the start. It
					// covers the ".keys", ".group." and ".tolower" settings alike.
					if (propName.IndexOf(kURLGroupPrefix) > -1)
					{
						String value = props1.getTrimmedProperty(propName);
						String oldValue = props2.getTrimmedProperty(propName); 
						// A key present in one set and absent in the other counts as a change.
						// Both null counts as no change.
						if (value != null)
						{
							if (! value.Equals(oldValue))
							{
								tracer.fAgent.IAgent_getModuleFeedback().info("Url grouping: properties have changed, groups will be re-initialized");
								return true;
							}
						}
						else
						{
							if (oldValue != null)
							{
								tracer.fAgent.IAgent_getModuleFeedback().info("Url grouping: properties have changed, groups will be re-initialized");
								return true;
							}
						}					
					}
				}
				return false;
			}
		}
	}
}
