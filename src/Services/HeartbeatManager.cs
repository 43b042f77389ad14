using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Interface.Constants;
using WCFCommunications.Interface.Services;
using WCFCommunications.Module.Biz_Entities;

namespace WCFCommunications.Module.Services
{
    /// <summary>
    /// Overseeing class for the heartbeat service.  This heartbeat service is used as a diagnostic tool
    /// to understand what services are available.  It also is used by the ConnectionManager to detect when
    /// a service is no longer responding.
    /// </summary>
    class HeartbeatManager : IDisposable
    {
        /// <summary>
        /// Pause between listener passes, so incoming beats wait at most about half a second before
        /// they are processed and freshness is reviewed.
        /// </summary>
        private static readonly TimeSpan ListenerNapTime = TimeSpan.FromMilliseconds(500);
        private bool _heartIsBeating;
        private bool _clientEnabled;
        private bool _serviceEnabled;
        private bool _diagnosticHeartbeats;
        private string _instanceId;
        /// <summary>
        /// A zero send interval means Start never creates the sender thread, so this process sends
        /// no beats and only listens, if the listener is enabled.
        /// </summary>
        private TimeSpan _senderInterval = TimeSpan.Zero;
        private TimeSpan _senderStaleInterval = TimeSpan.Zero;
        private Thread _heartbeatSender;
        private Thread _heartbeatListener;
        private ServiceStatus _state;
        private readonly IDictionary<string, bool> _logOnError = new Dictionary<string, bool>();
        private readonly IDictionary<string, ErrorBackoff> _lastError = new Dictionary<string, ErrorBackoff>();
        private readonly LinkedList<ServiceStatusEventArgs> _availableHeartbeatServices = new LinkedList<ServiceStatusEventArgs>();
        private readonly IDictionary<string, bool> _desiredServices = new Dictionary<string, bool>();
        private NetworkConnectionManager _connectionManager;
        private readonly HeartbeatMessageProcessor _messageHandler;
        private readonly object _heartbeatSenderLock = new object();
        /// <summary>
        /// The history, interval and stale tables are read and written by the listener thread. Only
        /// the history table is locked, and only in ReviewFreshness.
        /// </summary>
        private Dictionary<SimpleServiceDescription, DateTime> _heartbeatHistory;
        private Dictionary<SimpleServiceDescription, TimeSpan> _heartbeatInterval;
        private List<SimpleServiceDescription> _heartbeatStale;

        /// <summary>
        /// Constructor for this simple instance
        /// </summary>
        public HeartbeatManager()
        {
            // The tables are created here rather than in Start because CreateListenThread clears
            // them and so relies on them already existing.
            InitializeHeartbeatTable();
            _messageHandler = new HeartbeatMessageProcessor();
        }

        /// <summary>
        /// Initialize our heartbeat configuration
        /// </summary>
        public void Initialize(TimeSpan heartbeatInterval, TimeSpan staleServiceInterval, string instance)
        {
            _senderInterval = heartbeatInterval;
            _senderStaleInterval = staleServiceInterval;
            _instanceId = instance;
            _state = ServiceStatus.Healthy;
            _connectionManager = NetworkConnectionManager.InternalInstance;
            // This keeps _availableHeartbeatServices up to date, and SendHeartbeat walks that list
            // to find peers. Without it, no beats are sent.
            _connectionManager.RegisterServiceChangeHandler<IHeartbeatService>(OnHeartbeatConnectivityChange);
        }

        /// <summary>
        /// Simple call to start our threads
        /// </summary>
        public void Start()
        {
            if (!_heartIsBeating)
            {
                try
                {
                    // The sender is started before the listener. If starting the listener throws,
                    // the sender keeps running while _heartIsBeating stays false.
                    if (_senderInterval > TimeSpan.Zero)
                        CreateSendThread();
                    // A listener that ran before a Stop is created again.
                    if (_serviceEnabled || _heartbeatListener != null)
                        CreateListenThread();

                    // This is set only after both threads started. A repeat call to Start after an
                    // exception will try to create them again.
                    _heartIsBeating = true;
                }
                catch (InvalidOperationException e)
                {
                    NetworkDiagnosticsManager.Instance.LogError(NetworkDiagnosticsSource.General, "Error on attempt to start heartbeat manager: {0}", e);
                }
            }
        }

        /// <summary>
        /// Simple call to halt our heartbeat threads
        /// </summary>
        public void Stop()
        {
            if (_heartIsBeating)
            {
                // Clearing the enabled flags ends both loops at their next check. The 10 ms joins
                // do not wait for a full sleep, so the threads may still run briefly after Stop
                // returns; a thread that a later Start has replaced ends at its next check too.
                _heartIsBeating = false;
                _serviceEnabled = false;
                _clientEnabled = false;
                if (_heartbeatSender != null)
                    _heartbeatSender.Join(10);
                if (_heartbeatListener != null)
                    _heartbeatListener.Join(10);
            }
        }

        /// <summary>
        /// Called when we need to ensure our system has a heartbeat service, this method will turn on that
        /// service if it is not already running
        /// </summary>
        public void EnsureHeartbeatService()
        {
            // Before Start, this only sets the flag, and Start then creates the listener. After
            // Start, the listener is created here only if it is not already enabled, which avoids
            // a second listener thread.
            if (!_heartIsBeating)
                _serviceEnabled = true;

            if (!_serviceEnabled)
                CreateListenThread();
        }

        /// <summary>
        /// Ensure that we have the heartbeat service, also set a flag so we know
        /// we ought to run the diagnostic version of the service
        /// </summary>
        public void EnsureDiagnosticHeartbeatService()
        {
            // This must be set before EnsureHeartbeatService, because CreateListenThread copies it
            // into the service description when the listener is created. Setting it later has no
            // effect on a running listener.
            _diagnosticHeartbeats = true;
            EnsureHeartbeatService();
        }

        /// <summary>
        /// Whenever we decide that we are no longer interested in a service 
        /// we call here to unregister the heartbeat register
        /// </summary>
        /// <param name="instanceId">Instance id for the service we don't want heartbeats from</param>
        public void UnregisterDesiredService(string instanceId)
        {
            NetworkDiagnosticsManager.Instance.Log("Unregistering heartbeats for {0}", instanceId);
            lock (_desiredServices)
                _desiredServices.Remove(instanceId);
        }

        /// <summary>
        /// Whenever we decide that we are interested in a service we track that information and use it
        /// to request labeled services from our list of known services
        /// </summary>
        /// <param name="instanceId">The instance id of the service we want</param>
        public void RegisterDesiredService(string instanceId)
        {
            NetworkDiagnosticsManager.Instance.Log("Registering heartbeats for {0}", instanceId);
            lock (_desiredServices)
                _desiredServices[instanceId] = true;
        }

        /// <summary>
        /// Sets the status we report in our heartbeats and wakes the sender so the change goes out right away
        /// </summary>
        /// <param name="status">The new status of this process</param>
        public void SetServiceStatus(ServiceStatus status)
        {
            _state = status;
            lock (_heartbeatSenderLock)
                Monitor.Pulse(_heartbeatSenderLock);
        }

        /// <summary>
        /// The thread to send out a heartbeat
        /// </summary>
        private void HeartbeatSenderDoWork()
        {
            while (_clientEnabled && _heartbeatSender == Thread.CurrentThread)
            {
                //Scan for our provided services, for diagnostics if anyother service wants to know, they will
                var providedServices = ScanProvidedServices();

                // This is rebuilt on every beat, so each message lists exactly the services wanted
                // at send time, keyed by contract full name.
                var desiredServices = new Dictionary<string, SimpleServiceDescription>();

                // Locking DesiredServices also covers the reads of DesiredCallbackServices and
                // AvailableServices in this block. Dictionary.Add throws if a desired service and
                // a callback service share a full name. That exception is not caught here and ends
                // the sender thread.
                lock (_connectionManager.DesiredServices)
                {
                    foreach (var desiredService in _connectionManager.DesiredServices)
                    {
                        desiredServices.Add(desiredService.Key.FullName, desiredService.Value);
                    }

                    // Each wanted callback contract is matched to the first available provider
                    // whose contract name equals the contract's assembly-qualified name. Both
                    // loops stop after the first match, so at most one description is added per
                    // contract.
                    foreach (var availService in _connectionManager.DesiredCallbackServices)
                    {
                        foreach (var provService in _connectionManager.AvailableServices)
                        {
                            var sent = false;
                            foreach (var ssd in provService)
                            {
                                if (string.Equals(ssd.ContractTypeFullyQualifiedName,
                                    availService.Key.AssemblyQualifiedName))
                                {
                                    desiredServices.Add(availService.Key.FullName, ssd);
                                    sent = true;
                                    break;
                                }
                            }

                            if (sent)
                                break;
                        }
                    }
                }

                //Send out a Heartbeat
                var heartbeat = ConstructHeartbeat(providedServices, desiredServices);
                SendHeartbeat(heartbeat);

                //Sleep the requested amount of time, we take the lock here to allow the shutdown to cut our sleep short
                if (_clientEnabled)
                {
                    // Waiting on the monitor instead of sleeping lets SetServiceStatus pulse the
                    // lock and cut the wait short.
                    lock (_heartbeatSenderLock)
                        Monitor.Wait(_heartbeatSenderLock, _senderInterval);
                }
            }
        }

        /// <summary>
        /// The thread to listen to the queue, and process any incoming heartbeat
        /// </summary>
        private void HeartbeatListenerDoWork()
        {
            while (_serviceEnabled && _heartbeatListener == Thread.CurrentThread)
            {
                try
                {
                    // The timestamp is taken before the queue is drained, so services refreshed in
                    // this pass are compared against a slightly earlier time and are not marked
                    // stale by it.
                    var freshStamp = DateTime.Now;

                    // The queue is locked while it is drained, so the handler cannot enqueue
                    // during processing. Long processing here delays incoming beats.
                    lock (_messageHandler.BeatQueue)
                    {
                        while (_messageHandler.BeatQueue.Count > 0)
                        {
                            var message = _messageHandler.BeatQueue.Dequeue();

                            // A message with no service list is logged and dropped. It is neither
                            // processed nor raised as an event.
                            if (message.LivingServices != null)
                            {
                                ProcessOneHeartbeatMsg(message);

                                // and then fire our public event for general consumption (backup service...etc)
                                _connectionManager.FireHeartbeatEvent(message);
                            }
                            else
                            {
                                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.General, TraceEventType.Warning, "Received empty heartbeat message");
                            }
                        }
                    }

                    ReviewFreshness(freshStamp);
                }
                catch (Exception e)
                {
                    // Any failure is traced and the loop carries on, so one bad message does not
                    // stop the listener thread.
                    Trace.WriteLine("Exception occurred when processing HeartBeat messages " + e);
                }

                //Sleep a short amount of time to give messages a chance to appear in the queue
                if (_serviceEnabled)
                {
                    Thread.Sleep(ListenerNapTime);
                }
            }
        }

        /// <summary>
        /// See what known services we currently have in our database - use that list to 
        /// relay our heartbeats
        /// </summary>
        /// <param name="heartbeatMessage"></param>
        private void SendHeartbeat(HeartbeatMessage heartbeatMessage)
        {
            LinkedList<ServiceStatusEventArgs> hbServicesCopy;
            // Work from a copy so connectivity callbacks can add or remove peers while beats are
            // being sent.
            lock (_availableHeartbeatServices)
            {
                hbServicesCopy =
                    new LinkedList<ServiceStatusEventArgs>(_availableHeartbeatServices);
            }

            foreach (var heartbeatInfo in hbServicesCopy)
            {
                try
                {
                    // The boolean check could be done in RequestService<T>, but just checking already
                    // constructed dictionary is a good bit faster
                    bool desired;
                    lock (_desiredServices)
                        desired = _desiredServices.ContainsKey(heartbeatInfo.InstanceId) && _desiredServices[heartbeatInfo.InstanceId];
                    if (desired)
                    {
                        var heartbeatProxy = _connectionManager.RequestService<IHeartbeatService>(heartbeatInfo.GroupId);
                        if (heartbeatProxy != null)
                        {
                            // Backoff is kept per group. While less time than BackoffSpan has
                            // passed since the last failure, that peer is skipped without counting
                            // as another failure.
                            if (!_lastError.ContainsKey(heartbeatInfo.GroupId) || DateTime.Now.Subtract(_lastError[heartbeatInfo.GroupId].LastError) > _lastError[heartbeatInfo.GroupId].BackoffSpan)
                            {
                                heartbeatProxy.Heartbeat(heartbeatMessage);
                                // Each beat gets a proxy of its own; an open one would hold a session on the peer.
                                ((ICommunicationObject)heartbeatProxy).Close();
                                // The log flags are shared with the connectivity callback, under its lock.
                                lock (_availableHeartbeatServices)
                                    _logOnError[heartbeatInfo.GroupId] = true;
                                // A successful send clears the backoff, so the next failure starts
                                // again at 10 seconds.
                                _lastError.Remove(heartbeatInfo.GroupId);
                            }
                        }
                        else
                        {
                            // With no proxy available, a later failure for this group will not be
                            // logged.
                            lock (_availableHeartbeatServices)
                                _logOnError[heartbeatInfo.GroupId] = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    TryLogHeartbeatFailure(heartbeatInfo, ex);
                }
            }
        }

        void TryLogHeartbeatFailure(ServiceStatusEventArgs heartbeatInfo, Exception ex)
        {
            bool log;
            // A group with no entry is not logged, so only the first failure after a success or an
            // Available callback produces a warning.
            // The log flags are shared with the connectivity callback, under its lock.
            lock (_availableHeartbeatServices)
            {
                if (!_logOnError.TryGetValue(heartbeatInfo.GroupId, out log))
                    log = false;
                if (log)
                    NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.General, TraceEventType.Warning, "Failed to heartbeat (may be due to disconnected process): {0}", ex);

                _logOnError[heartbeatInfo.GroupId] = false;
            }
            ErrorBackoff errorBackoff;
            if (_lastError.ContainsKey(heartbeatInfo.GroupId))
            {
                errorBackoff = _lastError[heartbeatInfo.GroupId];
                // The span doubles on each failure: 10 s, then 20 s, then 40 s, and so on, with no
                // upper limit.
                errorBackoff.BackoffSpan += errorBackoff.BackoffSpan;
                errorBackoff.LastError = DateTime.Now;
                _lastError[heartbeatInfo.GroupId] = errorBackoff;
            }
            else
            {
                errorBackoff = new ErrorBackoff { BackoffSpan = TimeSpan.FromSeconds(10), LastError = DateTime.Now };
                _lastError[heartbeatInfo.GroupId] = errorBackoff;
            }

        }

        /// <summary>
        /// This method determines if any services we know about have gone stale according to the rules they reported
        /// </summary>
        private void ReviewFreshness(DateTime freshStamp)
        {
            var staleServices = new List<SimpleServiceDescription>();

            lock (_heartbeatHistory)
            {
                foreach (var kvp in _heartbeatHistory)
                {
                    // A service is stale once the time since its last beat is greater than the
                    // interval stored with its first recorded beat. A zero interval means it is
                    // never marked stale.
                    if (_heartbeatInterval.ContainsKey(kvp.Key) 
                        && _heartbeatInterval[kvp.Key] != TimeSpan.Zero
                        && (freshStamp - kvp.Value > _heartbeatInterval[kvp.Key]))
                    {
                        staleServices.Add(kvp.Key);
                    }
                }
            }

            // Stale services are reported after the history lock is released, because
            // ReportStaleService removes entries from that same dictionary.
            foreach (var ssd in staleServices)
            {
                ReportStaleService(ssd);
            }
        }

        /// <summary>
        /// Our proactive knowledge of a service has proven to be stale.
        /// </summary>
        private void ReportUnknownService(SimpleServiceDescription unknownService)
        {
            // Unknown is only raised for services already marked stale. Removing the service from
            // the stale list means it is raised once per stale period.
            if (_heartbeatStale.Contains(unknownService))
            {
                _heartbeatStale.Remove(unknownService);
                _connectionManager.ServiceIsUnknown(unknownService);
            }
        }

        /// <summary>
        /// Our proactive knowledge of a service has proven to be stale. 
        /// </summary>
        /// <param name="staleService">The endpoint that is no longer responding</param>
        private void ReportStaleService(SimpleServiceDescription staleService)
        {
            // Dropping the history and interval entries stops the service from being reported
            // stale again on every pass. The next beat records it again with a fresh interval.
            _heartbeatHistory.Remove(staleService);
            _heartbeatInterval.Remove(staleService);

            if (!_heartbeatStale.Contains(staleService))
                _heartbeatStale.Add(staleService);

            _connectionManager.ServiceIsStale(staleService);
        }

        /// <summary>
        /// Process one message - this method inspects the message to see if the process that sent it
        /// was aware of any services we are concerned about.  If it turns out we were the only process
        /// who thought a particular service may be stale, we alert each process registered to be concerned
        /// about that endpoint.
        /// </summary>
        private void ProcessOneHeartbeatMsg(HeartbeatMessage heartbeatMessage)
        {
            foreach(var liveService in heartbeatMessage.LivingServices)
            {
                var serverKnows = false;
                var availableServices = _connectionManager.AvailableServices;
                lock (availableServices)
                {
                    try
                    {
                        // The loop searches every provider group. One match is enough to treat the
                        // service as known.
                        foreach (var providers in availableServices)
                        {
                            serverKnows = providers.Contains(liveService);
                            if (serverKnows)
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Exception occurred when iterating list of available services" + ex);
                    }
                }

                if (serverKnows)
                {
                    ProcessOneServiceBeat(liveService, heartbeatMessage.HeartbeatInterval);
                }
                else
                {
                    // A service that no group lists, and that this process does not provide
                    // itself, is reported unknown. Services we provide ourselves never go through
                    // this path.
                    lock(_connectionManager.ProvidedServices)
                        serverKnows = _connectionManager.ProvidedServices.Contains(liveService);
                    if (!serverKnows)
                        ReportUnknownService(liveService);
                }

            }
        }

        /// <summary>
        /// Process one service beat, for a service that we know wants to have its heartbeat recorded
        /// </summary>
        private void ProcessOneServiceBeat(SimpleServiceDescription service, TimeSpan interval)
        {
            if (!_heartbeatHistory.ContainsKey(service))
                _heartbeatHistory.Add(service, DateTime.Now);
            else
                _heartbeatHistory[service] = DateTime.Now;

            // Only the first interval reported for a service is kept. Later beats with a different
            // interval do not replace it until the service has gone stale.
            if (!_heartbeatInterval.ContainsKey(service))
                _heartbeatInterval.Add(service, interval);

            if (_heartbeatStale.Contains(service))
                _heartbeatStale.Remove(service);
        }

        /// <summary>
        /// Construct a list of service descriptions that represent the services you provide
        /// </summary>
        private List<SimpleServiceDescription> ScanProvidedServices()
        {
            var results = new List<SimpleServiceDescription>();
            lock(_connectionManager.ProvidedServices)
            {
                foreach(var p in _connectionManager.ProvidedServices)
                {
                    results.Add(p);
                }
            }
            return results;
        }

        /// <summary>
        /// Construct a heartbeat service
        /// </summary>
        private HeartbeatMessage ConstructHeartbeat(ICollection<SimpleServiceDescription> serviceList, IDictionary<string, SimpleServiceDescription> desiredList)
        {
            return new HeartbeatMessage(serviceList, desiredList, _senderInterval, _senderStaleInterval, _instanceId, _state);
        }

        /// <summary>
        /// Just helps set up our dictionaries
        /// </summary>
        private void InitializeHeartbeatTable()
        {
            _heartbeatHistory = new Dictionary<SimpleServiceDescription, DateTime>();
            _heartbeatInterval = new Dictionary<SimpleServiceDescription, TimeSpan>();
            _heartbeatStale = new List<SimpleServiceDescription>();
        }

        /// <summary>
        /// Tiny helper function to clean up the code
        /// </summary>
        private void CreateSendThread()
        {
            _heartbeatSender = new Thread(HeartbeatSenderDoWork) { IsBackground = true };
            _clientEnabled = true;
            _heartbeatSender.Start();
        }

        /// <summary>
        /// Starts the listening thread
        /// </summary>
        private void CreateListenThread()
        {
            _heartbeatListener = new Thread(HeartbeatListenerDoWork) { IsBackground = true }; 
            // Clearing here means a new listener starts with no history, so it does not inherit
            // stale or fresh marks from an earlier run.
            _heartbeatHistory.Clear();
            _heartbeatStale.Clear();
            // The diagnostic flag is copied into the JSON heartbeat service description when the
            // listener is created; the message handler is then hosted and announced under it.
            var heartbeatDescription = WCFConfigurationManager.Default.RetrieveDescription(typeof(IHeartbeatService), MessageBinding.Json, null);
            heartbeatDescription.DiagnosticService = _diagnosticHeartbeats;
            _connectionManager.InternalAddSingletonServiceWithDescription(_messageHandler, heartbeatDescription);
            _serviceEnabled = true;
            _heartbeatListener.Start();
        }

        /// <summary>
        /// Handle any call backs about discovering services of the IHeartbeatService interface.  This list of available
        /// services is used to propogate our local knowledge (perhaps about a particular service we have deluded ourselves
        /// into believing works) to other remote processes.
        /// </summary>
        private void OnHeartbeatConnectivityChange(object sender, ServiceStatusEventArgs args)
        {
            NetworkDiagnosticsManager.Instance.Log("Receive heartbeat service update from {0} on {1}", args.ProcessName, args.MachineName);
            lock (_availableHeartbeatServices)
            {
                if (args.Status == ConnectionStatus.Available)
                {
                    NetworkDiagnosticsManager.Instance.Log("Adding heartbeat service, instance: {0}, group:{1}", args.InstanceId, args.GroupId);
                    _availableHeartbeatServices.AddLast(args);
                    // A newly available group gets logging turned back on, so its next failure is
                    // reported.
                    _logOnError[args.GroupId] = true;
                }
                else if (args.Status == ConnectionStatus.Unavailable)
                {
                    NetworkDiagnosticsManager.Instance.Log("Removing heartbeat service, instance: {0}, group:{1}", args.InstanceId, args.GroupId);
                    _availableHeartbeatServices.Remove(args);
                    _logOnError.Remove(args.GroupId);
                }
            }

        }

        /// <summary>
        /// Implement IDisposable
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

    }
}
