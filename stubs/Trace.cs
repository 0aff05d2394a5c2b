// A stand-in for the agent's API: the tracer base classes and the data of one traced invocation.
using System;
using System.Collections.Generic;
using com.wily.dotnetglue.java.lang;
using com.wily.dotnetglue.java.util;
using com.wily.introscope.agent;
using com.wily.util.properties;

namespace com.wily.introscope.agent.trace
{
    public enum ReentrancyLevel
    {
        kNone,
        kInstance
    }

    public interface ITracer
    {
        void ITracer_startTrace(int tracerIndex, InvocationData data);
        void ITracer_finishTrace(int tracerIndex, InvocationData data);
    }

    public interface IInvocationDataParameterCallback
    {
        void IInvocationDataParameterCallback_addParameters(InvocationData data, MapGlue parameters);
    }

    /// <summary>Identifies the probe that a tracer belongs to.</summary>
    public sealed class ProbeIdentification
    {
    }

    /// <summary>The tracer's settings from its directive: here the metric name alone.</summary>
    public sealed class AttributeListing
    {
        private readonly String fMetricName;

        public AttributeListing(String metricName)
        {
            fMetricName = metricName;
        }

        public String getMetricName()
        {
            return fMetricName;
        }
    }

    /// <summary>
    /// One traced invocation: the traced method's arguments, values by key, and what the tracers
    /// note on it by tracer index.
    /// </summary>
    public class InvocationData
    {
        private readonly Object[] fParameters;
        private readonly Dictionary<String, Object> fValues = new Dictionary<String, Object>();
        private readonly Dictionary<int, String> fComponentNames = new Dictionary<int, String>();
        private readonly Dictionary<int, long> fStartTimes = new Dictionary<int, long>();
        private IInvocationDataParameterCallback fParameterCallback;

        public InvocationData(params Object[] parameters)
        {
            fParameters = parameters;
        }

        public bool hasInvocationParametersAvailable()
        {
            return fParameters != null;
        }

        public int getInvocationParameterCount()
        {
            return fParameters == null ? 0 : fParameters.Length;
        }

        public Object getInvocationParameterAsObject(int index)
        {
            return fParameters[index];
        }

        public Object get_Renamed(String key)
        {
            Object value;
            return fValues.TryGetValue(key, out value) ? value : null;
        }

        public void put_Renamed(String key, Object value)
        {
            fValues[key] = value;
        }

        public void setComponentNameAt(String name, int tracerIndex)
        {
            fComponentNames[tracerIndex] = name;
        }

        public String getComponentNameAt(int tracerIndex)
        {
            String name;
            return fComponentNames.TryGetValue(tracerIndex, out name) ? name : null;
        }

        public void setStartTimeAt(long time, int tracerIndex)
        {
            fStartTimes[tracerIndex] = time;
        }

        public long getStartTimeAt(int tracerIndex)
        {
            long time;
            return fStartTimes.TryGetValue(tracerIndex, out time) ? time : 0;
        }

        public void setParameterCallback(IInvocationDataParameterCallback callback)
        {
            fParameterCallback = callback;
        }

        public IInvocationDataParameterCallback getParameterCallback()
        {
            return fParameterCallback;
        }
    }

    /// <summary>Marks whether the current thread is inside a traced URL.</summary>
    public sealed class ComponentTracer
    {
        private bool fInURLTracingContext;

        public void setInURLTracingContext()
        {
            fInURLTracingContext = true;
        }

        public void clearInURLTracingContext()
        {
            fInURLTracingContext = false;
        }
    }

    /// <summary>
    /// Base of the tracers that start and finish a frontend (a page or URL) trace in the agent.
    /// </summary>
    public abstract class FrontendTracer : ITracer
    {
        private readonly IAgent fFrontendAgent;
        private readonly AttributeListing fParameters;
        private readonly ComponentTracer fComponentTracer = new ComponentTracer();

        protected FrontendTracer(IAgent agent, AttributeListing parameters, ProbeIdentification probe, Object sampleTracedObject)
        {
            fFrontendAgent = agent;
            fParameters = parameters;
        }

        public abstract void ITracer_startTrace(int tracerIndex, InvocationData data);

        public abstract void ITracer_finishTrace(int tracerIndex, InvocationData data);

        public virtual ReentrancyLevel ITracerFactory_getReentrancyLevel()
        {
            return ReentrancyLevel.kInstance;
        }

        public virtual bool ITracerFactory_isShutoff()
        {
            return false;
        }

        protected ReentrancyLevel calculateReentrancyLevel(ReentrancyLevel level)
        {
            return level;
        }

        protected ComponentTracer getComponentTracer()
        {
            return fComponentTracer;
        }

        protected IndexedProperties getIndexedProperties()
        {
            return fFrontendAgent.IAgent_getIndexedProperties();
        }

        protected virtual String getComponentName(InvocationData data)
        {
            return formatParameterizedName(data);
        }

        /// <summary>The metric name from the tracer's settings.</summary>
        protected String formatParameterizedName(InvocationData data)
        {
            return fParameters == null ? null : fParameters.getMetricName();
        }

        protected void doStartFrontendTrace(int tracerIndex, InvocationData data, String name)
        {
            data.setStartTimeAt(SystemGlue.currentTimeMillis(), tracerIndex);
        }

        /// <summary>Collects the trace parameters and hands the finished trace to the agent.</summary>
        protected void doFinishFrontendTrace(int tracerIndex, InvocationData data, String name)
        {
            HashMapGlue parameters = new HashMapGlue();
            if (data.getParameterCallback() != null)
            {
                data.getParameterCallback().IInvocationDataParameterCallback_addParameters(data, parameters);
            }
            long duration = SystemGlue.currentTimeMillis() - data.getStartTimeAt(tracerIndex);
            ((IntroscopeAgent)fFrontendAgent).recordFrontendTrace(name, duration, parameters);
        }
    }
}
