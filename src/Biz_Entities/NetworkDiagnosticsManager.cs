/*
 * Routes networking diagnostic messages to one of three trace sources. When a message's level
 * passes that source's switch, it is written to Trace and to an optional logger. A single shared
 * instance is exposed through a static property that can also be replaced. The shorter Log and
 * LogError overloads fill in the general networking source and a Verbose or Error level, then hand
 * off to the full Log. The trace sources are built lazily by the first check made while tracing is
 * enabled, so none are created while tracing stays off.
 */
using System;
using System.Diagnostics;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Interface.Constants;
using WCFCommunications.Interface.Services;

namespace WCFCommunications.Module.Biz_Entities
{
    public class NetworkDiagnosticsManager
    {
        #region Fields
        /// <summary>
        /// Names of the three trace sources. Initialize creates each one with SourceLevels.All.
        /// </summary>
        private const string TraceSourceNetworkDiagnosticsName = "Quabetro.INSITE.Networking.Core";
        private const string TraceSourceNetworkDiscoveryName = "Quabetro.INSITE.Networking.AutoDiscovery";
        private const string TraceSourceNetworkEventManagementName = "Quabetro.INSITE.Networking.EventManagement";

        /// <summary>
        /// Created when the type is first used. The Instance setter can swap it, but callers that
        /// kept the old reference go on using that one.
        /// </summary>
        private static NetworkDiagnosticsManager _instance = new NetworkDiagnosticsManager();
        
        private TraceSource _networkTraceSource;

        private TraceSource _networkDiscoverySource;

        private TraceSource _networkEventManagementSource;

        /// <summary>
        /// Starts true in the constructor. While it is false, ShouldTrace returns false before any
        /// trace source is built.
        /// </summary>
        private bool _traceEnabled;

        /// <summary>
        /// Set only by Initialize. It stops the trace sources from being rebuilt on every check.
        /// </summary>
        private bool _traceInitialized;

        private bool _logEnabled;

        /// <summary>
        /// Optional sink. When it is null, messages go to Trace only.
        /// </summary>
        private INetworkDiagnosticsLogging logger;

        public INetworkDiagnosticsLogging Logger
        {
            get { return logger; }
            set { logger = value; }
        }

        #endregion

        #region Properties

        public bool TraceEnabled
        {
            get
            {
                return _traceEnabled;
            }
            set
            {
                _traceEnabled = value;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the NetworkDiagnosticsManager class.
        /// </summary>
        private NetworkDiagnosticsManager()
        {
            _traceEnabled = true;
            _traceInitialized = false;
        }

        #endregion

        #region Methods

        public static NetworkDiagnosticsManager Instance
        {
            get
            {
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        private void Initialize()
        {
            // All three sources are replaced together and then marked built. ShouldTrace calls
            // this only while that flag is false.
            _networkTraceSource = new TraceSource(TraceSourceNetworkDiagnosticsName, SourceLevels.All);
            _networkDiscoverySource = new TraceSource(TraceSourceNetworkDiscoveryName, SourceLevels.All);
            _networkEventManagementSource = new TraceSource(TraceSourceNetworkEventManagementName, SourceLevels.All);
            _traceInitialized = true;
        }

        public void LogError(string format, params object[] args)
        {
            LogError(NetworkDiagnosticsSource.GeneralNetworking, format, args);
        }

        public void LogError(NetworkDiagnosticsSource source, string format, params object[] args)
        {
            Log(source, TraceEventType.Error, format, args);
        }

        public void Log(string information, params object[] args)
        {
            Log(NetworkDiagnosticsSource.GeneralNetworking, information, args);
        }

        public void Log(NetworkDiagnosticsSource source, string information, params object[] args)
        {
            Log(source, TraceEventType.Verbose, information, args);
        }

        /// <summary>
        /// Every overload ends here. An unknown source throws ArgumentException; the level is
        /// checked against the switch of the message's own source.
        /// </summary>
        public void Log(NetworkDiagnosticsSource source, TraceEventType level, string information, params object[] args)
        {
            if (ShouldTrace(ToTraceSource(source), level))
            {
                // The format string is the prefix joined to information. For example, 'x={0}' with
                // args [5] gives '[Networking] x=5'. A stray brace in information makes
                // string.Format throw.
                Trace.WriteLine(string.Format("[Networking] " + information, args));
                if (logger != null)
                    logger.WriteLog(string.Format("[Networking] " + information, args), level);
            }
        }

        private TraceSource ToTraceSource(NetworkDiagnosticsSource traceSource)
        {
            // Returns the matching field as it stands, which is null until Initialize has run.
            TraceSource result;
            if (traceSource == NetworkDiagnosticsSource.GeneralNetworking)
            {
                result = _networkTraceSource;
            }
            else if (traceSource == NetworkDiagnosticsSource.NetworkDiscovery)
            {
                result = _networkDiscoverySource;
            }
            else if (traceSource == NetworkDiagnosticsSource.NetworkEventManagement)
            {
                result = _networkEventManagementSource;
            }
            else
            {
                throw new ArgumentException("Unexpected TraceSource: " + traceSource, "traceSource");
            }

            return result;
        }

        private Severity ToSeverity(TraceEventType eventType)
        {
            // Critical and Error map to Error and Warning maps to Warning. Every other level,
            // Verbose included, maps to Information.
            if (eventType == TraceEventType.Error || eventType == TraceEventType.Critical)
            {
                return Severity.Error;
            }

            if (eventType == TraceEventType.Warning)
            {
                return Severity.Warning;
            }

            return Severity.Information;
        }

        private bool ShouldTrace(TraceSource source, TraceEventType level)
        {
            // The global flag is checked before Initialize. A null source counts as not tracing
            // instead of throwing.
            if (!_traceEnabled)
            {
                return false;
            }

            if (!_traceInitialized)
            {
                Initialize();
            }

            if (source == null || !source.Switch.ShouldTrace(level))
            {
                return false;
            }

            return true;
        }
        #endregion
    }
}
