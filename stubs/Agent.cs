// A stand-in for the agent's API: the agent itself, which in production is the host program that
// loads the tracers. It holds the profile, logs to standard error and keeps the finished traces.
using System;
using System.Collections.Generic;
using com.wily.dotnetglue.java.util;
using com.wily.introscope.agent.trace;
using com.wily.util.feedback;
using com.wily.util.properties;
using com.wily.util.text;

namespace com.wily.introscope.agent
{
    public interface IAgent
    {
        IndexedProperties IAgent_getIndexedProperties();
        IModuleFeedbackChannel IAgent_getModuleFeedback();
        IStringLocalizer IAgent_getStringLocalizer();
        void addConfigurationListener(IConfigurationListener listener);
    }

    public interface IConfigurationListener
    {
        void onChange(IndexedProperties props);
    }

    public sealed class KMetricNameConstants
    {
        public const String kAppsCategory = "Apps";
    }

    /// <summary>A frontend trace as the agent received it when the tracer finished it.</summary>
    public sealed class FrontendTrace
    {
        public readonly String fName;
        public readonly long fDuration;
        public readonly HashMapGlue fParameters;

        public FrontendTrace(String name, long duration, HashMapGlue parameters)
        {
            fName = name;
            fDuration = duration;
            fParameters = parameters;
        }
    }

    public class IntroscopeAgent : IAgent, IModuleFeedbackChannel, IStringLocalizer
    {
        private IndexedProperties fProperties;
        private readonly List<IConfigurationListener> fListeners = new List<IConfigurationListener>();
        private readonly List<FrontendTrace> fFrontendTraces = new List<FrontendTrace>();

        public IntroscopeAgent(IndexedProperties properties)
        {
            fProperties = properties;
        }

        public IndexedProperties IAgent_getIndexedProperties()
        {
            return fProperties;
        }

        public IModuleFeedbackChannel IAgent_getModuleFeedback()
        {
            return this;
        }

        public IStringLocalizer IAgent_getStringLocalizer()
        {
            return this;
        }

        public void addConfigurationListener(IConfigurationListener listener)
        {
            fListeners.Add(listener);
        }

        /// <summary>What the agent does when its profile file changes.</summary>
        public void changeProperties(IndexedProperties properties)
        {
            fProperties = properties;
            foreach (IConfigurationListener listener in fListeners)
            {
                listener.onChange(properties);
            }
        }

        public void recordFrontendTrace(String name, long duration, HashMapGlue parameters)
        {
            fFrontendTraces.Add(new FrontendTrace(name, duration, parameters));
        }

        public List<FrontendTrace> getFrontendTraces()
        {
            return fFrontendTraces;
        }

        private void log(String level, Object message)
        {
            Console.Error.WriteLine(level + " " + message);
        }

        public void debug(String message) { log("DEBUG", message); }
        public void debug(Exception e) { log("DEBUG", e); }
        public void verbose(String message) { log("VERBOSE", message); }
        public void verbose(Exception e) { log("VERBOSE", e); }
        public void info(String message) { log("INFO", message); }
        public void warn(String message) { log("WARN", message); }
        public void error(String message) { log("ERROR", message); }
        public void error(String message, Exception e) { log("ERROR", message + ": " + e); }

        public bool isVerboseEnabled()
        {
            return true;
        }

        public String IStringLocalizer_getLocalizedString(String key)
        {
            return key;
        }

        public String IStringLocalizer_getFormattedLocalizedString(String key, Object argument)
        {
            return key + " " + argument;
        }
    }
}

namespace com.wily.introscope.transaction
{
    public interface INameFormatter
    {
        String INameFormatter_format(String name, InvocationData data);
    }
}
