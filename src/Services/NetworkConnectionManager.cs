/*
 * Hosts this process's WCF services and connects it to services that other processes announce.
 * Start sets the state to Opening, starts the heartbeat manager and runs CreateAutoConfigDoWork on
 * a BackgroundWorker. That worker opens the multicast and unicast auto-configuration channels and
 * announces every provided service. If that fails, the DetectAutoConfig thread retries and
 * suspends itself once an announcement succeeds. AddExternalService and RemoveExternalService keep
 * _availableServices, keyed by contract name, and RequestService picks from it to build client
 * channels; event-model providers are also subscribed to through local receiver hosts. Stop
 * announces the shutdown, drops every registry and disposes the managed resources.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Interface.Constants;
using WCFCommunications.Interface.Providers;
using WCFCommunications.Interface.Services;
using Elneto.Utilities;
using Spy = Elneto.Utilities.StackTraceHelper;
using WCFCommunications.Module.Biz_Entities;

namespace WCFCommunications.Module.Services
{
    /// <summary>
    /// The NetworkConnectionManager is a manager class for service-oriented network
    /// applications.  The NCM is responsible for managing both client and server connections
    /// across the network.  In addition, the NCM manages automated configuration
    /// such that a network application is able to automatically detect when peers
    /// are available.
    /// 
    /// A connection may represent either a server-side service, in which case the NCM is responsible
    /// for hosting that service, or it may be a client-side service, in which case the NCM
    /// is responsible for creating access to that service.  The NCM is capable
    /// of managing more than one service at any given time.
    /// 
    /// In addition to its general managerial responsibilities, the NCM provides an
    /// Event Delivery System for managing "data-publish" style events.  It understands
    /// the model whereby a producer of data would responsible for publishing events, as well
    /// as the notion of remote channels consuming those events.  The NCM is capable of
    /// "tying" consumers with producers -- managing subscription across the network.
    /// The requirements for using the event delivery system is that both the producer and 
    /// consumer link their configuration with the NetworkConnectionManager, and that they
    /// share the same subscription interface.
    /// </summary>
    public class NetworkConnectionManager : INetworkConnectionManager, IDisposable
    {
        /// <summary>
        /// Created when the type is initialized, so the constructor, and its configured port
        /// lookups, run once per process. Instance and InternalInstance both return this object.
        /// </summary>
        private static NetworkConnectionManager _instance = new NetworkConnectionManager();

        /// <summary>
        /// Services this process offers, sent in each auto-config announcement. PostAddService keys
        /// them by implementation type, while AddExternalServiceExtensions keys them by contract
        /// type. Most paths lock on the dictionary itself, and the ProvidedServices property hands
        /// out a copy.
        /// </summary>
        private IDictionary<Type, SimpleServiceDescription> _providedServices;
        /// <summary>
        /// Remote providers, keyed by WCF contract name. Each list keeps insertion order with the
        /// newest last, and SelectConnection relies on this when no group is asked for.
        /// RemoveExternalService drops a key once its list becomes empty.
        /// </summary>
        private IDictionary<string, LinkedList<SimpleServiceDescription>> _availableServices;
        private IDictionary<Type, object> _delegateServices;
        /// <summary>
        /// Callback objects for duplex contracts, keyed by contract type.
        /// CreateClientSideDuplexConnection looks them up when it builds a DuplexChannelFactory.
        /// </summary>
        private IDictionary<Type, object> _callbackImplementations;
        /// <summary>
        /// Moves Closed, then Opening (Start), then Opened (the start worker or the retry thread),
        /// then Closing and Closed again (Stop). A failed start sets it back to Closed.
        /// </summary>
        private CommunicationState connectionMgrState;
        private HeartbeatManager _heartbeatManager;
        private NetworkResourceManager _resourceManager;
        private IAutoConnectable autoConnector;
        /// <summary>
        /// The unicast auto-config endpoint that CreateAutoConfig assigns, sent as the reply
        /// address in every announcement. It stays null until CreateAutoConfig reaches that
        /// assignment.
        /// </summary>
        private SimpleServiceDescription _primaryReplyAddress;
        /// <summary>
        /// The multicast address first, then each secondary listener address. The array is copied
        /// by reference into the ProviderAddresses of provided services, and it is null until
        /// LoadSecondaryConfigurationListeners runs.
        /// </summary>
        private string[] _configurationAddresses;
        private IDictionary<Type, EventHandler<ServiceStatusEventArgs>> _serviceChangeHandlers;
        private EventHandler<ServiceStatusEventArgs> _globalServiceChangeHandler;
        /// <summary>
        /// For each event data type, the description of the local receiver host that this process
        /// opened. AddExternalEventService reuses it to resubscribe instead of hosting a second
        /// receiver with the same binding. DesiredServices exposes it.
        /// </summary>
        private IDictionary<Type, SimpleServiceDescription> _rawUnicastEventHandler;
        /// <summary>
        /// Publisher proxies, keyed by contract type. PostCreatePublicEventProxy only adds a proxy
        /// when the key is absent, so the first proxy registered for a contract is the one kept.
        /// Stop disposes them.
        /// </summary>
        private IDictionary<Type, object> _networkedEventProxies;
        /// <summary>
        /// Handler objects per event data type. CreateServiceHost checks this dictionary before
        /// _singleCallEventHandlers, so a singleton wins when both hold an entry.
        /// </summary>
        private IDictionary<Type, object> _singletonEventHandlers;
        private IDictionary<Type, Type> _singleCallEventHandlers;
        private IDictionary<Type, EventHandler<NetworkFaultEventArgs>> _networkFaultHandlers;
        private ManualConnectionProcessor _manualProcessor;
        private HeartbeatMessageHandler _heartbeatHandler;
        /// <summary>
        /// Created in the constructor but started only by CreateAutoConfigDoWork, after the first
        /// auto-config attempt fails.
        /// </summary>
        private Thread _autoDetectThread;
        /// <summary>
        /// When true, CreateClientSideConnection attaches a Faulted handler to each new client
        /// channel. The constructor sets it to true.
        /// </summary>
        private bool _handleFault;

        public event HeartbeatMessageHandler OnServiceHeartbeat
        {
            add { _heartbeatHandler += value; }
            remove { _heartbeatHandler -= value; }
        }

        private string remoteAddress;
        public string RemoteAddress
        {
            get { return remoteAddress; }
            // The setter also copies the value into WCFConfigurationManager.Default.
            // CreateClientSideConnection and CreateAutoConfig read it back through this property
            // or its field.
            set { remoteAddress = value; WCFConfigurationManager.Default.RemoteAddress = remoteAddress; }
        }

        private WCFConfigurationManager _configurationManager = WCFConfigurationManager.Default;

        /// <summary>
        /// The constructor replaces these defaults with configured send ports. The properties also
        /// copy a new value into WCFConfigurationManager.Default, but writing to the public field
        /// directly does not.
        /// </summary>
        public int externalForMGCPort = 52127;
        public int MLSExternalForMGCPort
        {
            get { return externalForMGCPort; }
            set { externalForMGCPort = value; WCFConfigurationManager.Default.MLSExternalForMGCPort = externalForMGCPort; }
        }
        public int internalPort = 52128;
        public int MLSInternalPort { get { return internalPort; } set { internalPort = value; WCFConfigurationManager.Default.MLSInternalPort = internalPort; } }
        public int replyToMGCPort = 52129;
        public int MLSReplyToMGCPort { get { return replyToMGCPort; } set { replyToMGCPort = value; WCFConfigurationManager.Default.MLSReplyToMGCPort = replyToMGCPort; } }

        internal ICollection<SimpleServiceDescription> ProvidedServices
        {
            // Copies the values under the lock, so callers can enumerate them while announcements
            // change the dictionary.
            get { lock (_providedServices) { return new List<SimpleServiceDescription>(_providedServices.Values); } }
        }

        public SimpleServiceDescription PrimaryReplyAddress
        {
            get { return _primaryReplyAddress; }
        }

        internal IDictionary<Type, object> DesiredCallbackServices
        {
            // Returns the live dictionary with no copy and no lock.
            get { return _callbackImplementations; }
        }

        internal IDictionary<Type, SimpleServiceDescription> DesiredServices
        {
            get { return _rawUnicastEventHandler; }
        }


        internal ICollection<LinkedList<SimpleServiceDescription>> AvailableServices
        {
            // Copies only the outer collection. Each LinkedList inside is still the shared
            // instance that the add and remove paths change.
            get { lock (_availableServices) { return new List<LinkedList<SimpleServiceDescription>>(_availableServices.Values); } }
        }

        public bool IfReestablishConnectionOnFault
        {
            get { return _handleFault; }
            set { _handleFault = value; }
        }

        public void SetServiceStatus(ServiceStatus status)
        {
            // The heartbeat manager is created in the constructor, so this can be called before
            // Start.
            _heartbeatManager.SetServiceStatus(status);
        }

        #region construction & Instance methods

        public static INetworkConnectionManager Instance
        {
            get { return _instance; }
        }

        internal static NetworkConnectionManager InternalInstance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Builds every registry empty, leaves the state Closed and turns on fault reconnection. It
        /// creates the retry thread without starting it. IsBackground keeps that thread from
        /// holding the process open. It then reads the MLS port numbers from configuration.
        /// </summary>
        private NetworkConnectionManager()
        {
            _providedServices = new Dictionary<Type, SimpleServiceDescription>();
            _availableServices = new Dictionary<string, LinkedList<SimpleServiceDescription>>();
            _callbackImplementations = new Dictionary<Type, object>();
            _resourceManager = new NetworkResourceManager();
            _networkedEventProxies = new Dictionary<Type, object>();
            _singletonEventHandlers = new Dictionary<Type, object>();
            _singleCallEventHandlers = new Dictionary<Type, Type>();
            _rawUnicastEventHandler = new Dictionary<Type, SimpleServiceDescription>();
            _networkFaultHandlers = new Dictionary<Type, EventHandler<NetworkFaultEventArgs>>();
            connectionMgrState = CommunicationState.Closed;
            _serviceChangeHandlers = new Dictionary<Type, EventHandler<ServiceStatusEventArgs>>();
            _handleFault = true;
            _heartbeatManager = new HeartbeatManager();
            _delegateServices = new Dictionary<Type, object>();

            _autoDetectThread = new Thread(DetectAutoConfig);
            _autoDetectThread.IsBackground = true;

            externalForMGCPort = WCFConfigurationManager.GetSendPortNumber(ServiceNameCollection.MessageLogServerExternalForMGCCommunications);
            internalPort = WCFConfigurationManager.GetSendPortNumber(ServiceNameCollection.MessageLogServerInternal);
            replyToMGCPort = WCFConfigurationManager.GetSendPortNumber(ServiceNameCollection.MessageLogServerReplyToMGCCommunications);
            // Stores the start and end of the receive port range, both taken from the
            // MessageLogServerInternal entry.
            WCFConfigurationManager.Default.MGCStartReceivePort = WCFConfigurationManager.GetReceivePortNumber(ServiceNameCollection.MessageLogServerInternal, start: true);
            WCFConfigurationManager.Default.MGCEndReceivePort = WCFConfigurationManager.GetReceivePortNumber(ServiceNameCollection.MessageLogServerInternal, start: false);
        }

        /// <summary>
        /// The start method will cause the NetworkConnectionManager instance
        /// to attempt to automatically configure itself in the background, leveraging
        /// the information found in its configuration section.
        /// </summary>
        public void Start(INetworkDiagnosticsLogging logger, bool traceEnabled)
        {
            NetworkDiagnosticsManager.Instance.TraceEnabled = traceEnabled;

            Start(logger);
        }

        public void Start(INetworkDiagnosticsLogging logger)
        {
            NetworkDiagnosticsManager.Instance.Logger = logger;

            Start();
        }

        public void Start()
        {
            // Start does nothing while the state is Opening or Opened. After a failed start the
            // state is Closed again, so Start can be called once more.
            if (connectionMgrState != CommunicationState.Opened &&
                connectionMgrState != CommunicationState.Opening)
            {
                connectionMgrState = CommunicationState.Opening;

                BeginStart();
            }
        }

        /// <summary>
        /// The stop method signals to the NCM to prepare for shutting down
        /// gracefully.  The NCM will close any active incoming or outgoing
        /// communications channels, remove or inform remote services accordingly,
        /// clean up any used, internal resources and exit.
        /// </summary>
        public void Stop()
        {
            Stop(true);
        }

        /// <summary>
        /// Only an Opened manager is torn down; in any other state only the global handler is
        /// cleared. The order is: heartbeats stop, the stop announcement goes out with a snapshot
        /// of provided services, the manual processor is disposed, then provided services,
        /// publisher proxies, available services, receivers and callbacks are cleared, and the
        /// resources are disposed last.
        /// </summary>
        public void Stop(bool closeAllServices)
        {
            try
            {
                if (connectionMgrState == CommunicationState.Opened)
                {
                    NetworkDiagnosticsManager.Instance.Log("{0}: Stop() - Shutting down AutoConfig", DateTime.Now);
                    connectionMgrState = CommunicationState.Closing;

                    _heartbeatManager.Stop();

                    if (_autoDetectThread.ThreadState == System.Threading.ThreadState.Running)
                    {
                        _autoDetectThread.Join(10);
                    }

                    if (autoConnector != null)
                    {
                        // Snapshot taken under the lock, so the announcement is sent without
                        // holding it.
                        ICollection<SimpleServiceDescription> localSideDescriptions;
                        lock (_providedServices)
                        {
                            localSideDescriptions = new List<SimpleServiceDescription>(_providedServices.Values);
                        }

                        // Failures in the stop announcement are swallowed so the rest of the
                        // teardown still runs.
                        try
                        {
                            autoConnector.OnExternalServerStop(_primaryReplyAddress, localSideDescriptions);
                        }
                        catch (CommunicationException)
                        {
                        }
                        catch (Exception)
                        {
                            /* expected on shutdown if that service is removed exc. */
                        }
                    }

                    if (_manualProcessor != null)
                    {
                        _manualProcessor.Dispose();
                    }

                    lock (_providedServices)
                    {
                        foreach (SimpleServiceDescription localSideDescription in _providedServices.Values)
                        {
                            // Marks each description NotConnected before it is dropped. Other
                            // holders of those objects, such as the reply to a ProvidedServices
                            // copy, see the new status.
                            localSideDescription.Status = ConnectionStatus.NotConnected;
                        }

                        _providedServices.Clear();
                    }

                    lock (_networkedEventProxies)
                    {
                        foreach (KeyValuePair<Type, object> proxy in _networkedEventProxies)
                        {
                            var disposable = proxy.Value as IDisposable;
                            if (disposable != null)
                            {
                                disposable.Dispose();
                            }
                        }

                        _networkedEventProxies.Clear();
                    }

                    // The descriptions are copied out and the dictionary is cleared before the
                    // removals. So GroupMatchesAny finds no remaining providers, and NotConnected
                    // fires for each description removed. Passing shutdown true also makes hosted
                    // event subscriptions unsubscribe, and it keeps RemoveExternalService from
                    // touching the already cleared dictionary.
                    LinkedList<SimpleServiceDescription> extList = new LinkedList<SimpleServiceDescription>();
                    lock (_availableServices)
                    {
                        foreach (LinkedList<SimpleServiceDescription> providers in _availableServices.Values)
                        {
                            foreach (SimpleServiceDescription desc in providers)
                            {
                                extList.AddLast(desc);
                            }
                        }

                        _availableServices.Clear();
                    }

                    foreach (SimpleServiceDescription serviceDescription in extList)
                    {
                        RemoveExternalService(serviceDescription, true);
                    }

                    lock (_rawUnicastEventHandler)
                    {
                        _rawUnicastEventHandler.Clear();
                    }

                    lock (_callbackImplementations)
                    {
                        _callbackImplementations.Clear();
                    }

                    // Disposed after every registry is cleared, and the state is set to Closed
                    // only after that.
                    _resourceManager.Dispose();
                    PerformanceCounters.Shutdown();
                    connectionMgrState = CommunicationState.Closed;
                }

                // Runs in every state, so a later Start needs handlers that are registered again.
                _globalServiceChangeHandler = null;
            }
            catch (CommunicationException ex)
            {
                NetworkDiagnosticsManager.Instance.LogError("Network error on connection manager shutdown: {0}", ex);
            }
        }
        #endregion
        #region event handler registration

        public void RegisterCallback<TChannel>(object callbackImplementation)
        {
            this.RegisterCallback<TChannel>(callbackImplementation, true);
        }

        /// <summary>
        /// With overwritable true, a new callback replaces the old one. With false, Dictionary.Add
        /// throws ArgumentException if the type already has a callback.
        /// </summary>
        public void RegisterCallback<TChannel>(object callbackImplementation, bool overwritable)
        {
            if (overwritable)
            {
                _callbackImplementations[typeof(TChannel)] = callbackImplementation;
            }
            else
            {
                _callbackImplementations.Add(typeof(TChannel), callbackImplementation);
            }
        }

        public void RegisterCallback(Type callbackType, object callbackImplementation)
        {
            RegisterCallback(callbackType, callbackImplementation, true);
        }

        /// <summary>
        /// Same rule as the generic overload, keyed by a Type passed at run time.
        /// </summary>
        public void RegisterCallback(Type callbackType, object callbackImplementation, bool overwritable)
        {
            if (overwritable)
            {
                _callbackImplementations[callbackType] = callbackImplementation;
            }
            else
            {
                _callbackImplementations.Add(callbackType, callbackImplementation);
            }
        }

        /// <summary>
        /// Handlers combine into one multicast delegate. FireServiceChangeHandler calls it for
        /// every contract, and the startup failure path calls it with null event args.
        /// </summary>
        public void RegisterGlobalServiceChangeHandler(EventHandler<ServiceStatusEventArgs> handler)
        {
            if (_globalServiceChangeHandler == null)
            {
                _globalServiceChangeHandler = handler;

            }
            else
            {
                _globalServiceChangeHandler += handler;
            }
        }

        /// <summary>
        /// Handlers for one contract type combine into a multicast delegate.
        /// FireServiceChangeHandler invokes it only for that contract. The dictionary is not locked
        /// here.
        /// </summary>
        public void RegisterServiceChangeHandler<TChannel>(EventHandler<ServiceStatusEventArgs> handler)
        {
            if (_serviceChangeHandlers.ContainsKey(typeof(TChannel)))
            {
                _serviceChangeHandlers[typeof(TChannel)] += handler;
            }
            else
            {
                _serviceChangeHandlers.Add(typeof(TChannel), handler);
            }
        }

        /// <summary>
        /// Keyed by message type and combined like the service change handlers.
        /// FireNetworkFaultEvent reads them.
        /// </summary>
        public void RegisterNetworkFaultHandler<TMessage>(EventHandler<NetworkFaultEventArgs> handler)
        {
            if (_networkFaultHandlers.ContainsKey(typeof(TMessage)))
            {
                _networkFaultHandlers[typeof(TMessage)] += handler;
            }
            else
            {
                _networkFaultHandlers.Add(typeof(TMessage), handler);
            }
        }

        /// <summary>
        /// A later registration of the same delegate type replaces the earlier one.
        /// </summary>
        public void RegisterDelegate<TDelegate>(TDelegate handler)
        {
            if (_delegateServices.ContainsKey(typeof(TDelegate)))
            {
                _delegateServices[typeof(TDelegate)] = handler;
            }
            else
            {
                _delegateServices.Add(typeof(TDelegate), handler);
            }
        }

        #endregion
        #region service addition

        /// <summary>
        /// A null section is ignored and the current section stays.
        /// </summary>
        public void ManuallyReigsterConfigSection(SimpleServiceModelSection ssms)
        {
            if (ssms != null)
            {
                WCFConfigurationManager.Default.ConfigModelSection = ssms;
            }
        }

        public void AddService(ServiceMessageModel model, Type implementationType)
        {
            // Calls the private generic InternalAddService by name through reflection, with
            // implementationType as its type argument. Renaming that method breaks this call at
            // run time, not at compile time.
            UnsafeNetworkManagerUtilities.InvokeInstanceAsGeneric(this, "InternalAddService", implementationType, model, MessageBinding.None);
        }

        public void AddService(object singleton, Type implementationType)
        {
            // Reflective call to InternalAddSingletonService, with an empty fixed group.
            UnsafeNetworkManagerUtilities.InvokeInstanceAsGeneric(this, "InternalAddSingletonService", implementationType, singleton, string.Empty);
        }

        public void AddService<TServiceContract, TServiceImplementation>(TServiceImplementation singleton)
        {
            // The description and the registry key both come from TServiceImplementation.
            InternalAddSingletonService<TServiceImplementation>(singleton, string.Empty);
        }

        public void AddService<TServiceImplementation>(ServiceMessageModel model)
        {
            InternalAddService<TServiceImplementation>(model, MessageBinding.None);
        }

        public void AddService<TServiceContract>(ServiceMessageModel model, MessageBinding fixedBinding)
        {
            InternalAddService<TServiceContract>(model, fixedBinding);
        }

        public void AddService<TServiceContract, TServiceImplementation>(
            TServiceImplementation singleton, string fixedGroup)
        {
            InternalAddSingletonService<TServiceImplementation>(singleton, fixedGroup);
        }

        #endregion
        #region service connections

        /// <summary>
        /// Uses the default connection timeout and no group, so the provider listed most recently
        /// is chosen.
        /// </summary>
        public TChannel RequestService<TChannel>() where TChannel : class
        {
            return this.RequestService<TChannel>(SimpleServiceModelConfigurationConstants.DefaultConnectionTimeout);
        }

        public TChannel RequestService<TChannel>(string groupId) where TChannel : class
        {
            return this.RequestService<TChannel>(groupId,
                SimpleServiceModelConfigurationConstants.DefaultConnectionTimeout);
        }

        /// <summary>
        /// Returns null when no provider of the contract is listed or none has the group. See
        /// SelectConnection for the choice.
        /// </summary>
        public TChannel RequestService<TChannel>(string groupId, TimeSpan aConnTimeout) where TChannel : class
        {
            return RequestServiceImpl<TChannel>(groupId, aConnTimeout);
        }

        public TChannel RequestService<TChannel>(TimeSpan aConnTimeout) where TChannel : class
        {
            return RequestServiceImpl<TChannel>(null, aConnTimeout);
        }

        /// <summary>
        /// Returns the publisher proxy that adding an event-model service created, or null if none
        /// exists for the type.
        /// </summary>
        public TServiceContract RequestEventProvider<TServiceContract>() where TServiceContract : class
        {
            if (_networkedEventProxies.ContainsKey(typeof(TServiceContract)))
            {
                return (TServiceContract)_networkedEventProxies[typeof(TServiceContract)];
            }

            return null;
        }

        /// <summary>
        /// Looks up a locally provided service without taking the lock; returns null when the type
        /// is not registered.
        /// </summary>
        public string RequestEventProviderGroupId<TServiceContract>() where TServiceContract : class
        {
            if (_providedServices.ContainsKey(typeof(TServiceContract)))
            {
                return _providedServices[typeof(TServiceContract)].GroupId;
            }

            return null;
        }

        /// <summary>
        /// Gives the group of the provider that RequestService would choose with no group, which is
        /// the last one listed.
        /// </summary>
        public string RequestGroupId<TServiceContract>() where TServiceContract : class
        {
            string address = GetContractName(typeof(TServiceContract));
            // Read under the writers' lock: a contract's list is empty there before its first entry.
            lock (_availableServices)
            {
                if (_availableServices.ContainsKey(address))
                {
                    return SelectConnection(_availableServices[address]).GroupId;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the event data type from the contract, then calls AddEventHandlerSingletonEx by
        /// name with the type arguments [event data type, handler type].
        /// </summary>
        public void AddEventHandler<TEventServiceContract, THandlerImplementation>(
            THandlerImplementation singleton)
        {
            Type eventDataType = UnsafeNetworkManagerUtilities.GetEventDataType<TEventServiceContract>();
            UnsafeNetworkManagerUtilities.InvokeInstanceAsGeneric(this, "AddEventHandlerSingletonEx",
                new[] { eventDataType, typeof(THandlerImplementation) }, singleton);
        }

        /// <summary>
        /// Like the singleton overload, but calls AddEventHandlerEx, which registers only the
        /// handler type.
        /// </summary>
        public void AddEventHandler<TEventServiceContract, THandlerImplementation>()
        {
            Type eventDataType = UnsafeNetworkManagerUtilities.GetEventDataType<TEventServiceContract>();
            UnsafeNetworkManagerUtilities.InvokeInstanceAsGeneric(this, "AddEventHandlerEx",
                new[] { eventDataType, typeof(THandlerImplementation) }, new Type[0]);
        }

        /// <summary>
        /// Registers the handler type, replacing any earlier one. If a provider of
        /// IGenericReceiver&lt;TMessage&gt; is already listed, it subscribes on a pool thread.
        /// Otherwise the subscription happens later, when AddExternalService lists such a provider.
        /// </summary>
        public void AddEventHandlerEx<TMessage, THandlerImplementation>()
        {
            if (_singleCallEventHandlers.ContainsKey(typeof(TMessage)))
            {
                _singleCallEventHandlers[typeof(TMessage)] = typeof(THandlerImplementation);
            }
            else
            {
                _singleCallEventHandlers.Add(typeof(TMessage), typeof(THandlerImplementation));
            }

            string serviceType = GetContractName(typeof(IGenericReceiver<TMessage>));
            if (_availableServices.ContainsKey(serviceType))
            {
                SimpleServiceDescription serviceDescription = SelectConnection(_availableServices[serviceType]);
                ThreadPool.QueueUserWorkItem(AddExternalEventServiceWrapper<TMessage>, serviceDescription);
            }
        }

        /// <summary>
        /// Same flow with a handler instance. CreateServiceHost prefers this instance over a
        /// handler type registered for the same message.
        /// </summary>
        public void AddEventHandlerSingletonEx<TMessage, THandlerImplementation>(
            THandlerImplementation singleton)
        {
            if (_singletonEventHandlers.ContainsKey(typeof(TMessage)))
            {
                _singletonEventHandlers[typeof(TMessage)] = singleton;
            }
            else
            {
                _singletonEventHandlers.Add(typeof(TMessage), singleton);
            }

            string serviceType = GetContractName(typeof(IGenericReceiver<TMessage>));
            if (_availableServices.ContainsKey(serviceType))
            {
                SimpleServiceDescription serviceDescription = SelectConnection(_availableServices[serviceType]);
                ThreadPool.QueueUserWorkItem(AddExternalEventServiceWrapper<TMessage>, serviceDescription);
            }
        }

        /// <summary>
        /// Returns default(TDelegate), which is null for delegate types, when nothing is
        /// registered.
        /// </summary>
        public TDelegate RetrieveDelegateHandler<TDelegate>()
        {
            TDelegate eventHandler = default(TDelegate);

            if (_delegateServices.ContainsKey(typeof(TDelegate)))
            {
                eventHandler = (TDelegate)_delegateServices[typeof(TDelegate)];
            }

            return eventHandler;
        }

        #endregion

        /// <summary>
        /// Connects the performance counters to the network event systems in place for this
        /// process.
        /// </summary>
        public void EnablePerformanceCounters()
        {
            Type[] eventDataTypes;
            lock (_networkedEventProxies)
            {
                eventDataTypes = new Type[_networkedEventProxies.Keys.Count];
                var index = 0;
                foreach (var eventType in _networkedEventProxies.Keys)
                {
                    if (eventType.IsGenericType)
                    {
                        eventDataTypes[index] = eventType.GetGenericArguments()[0];
                        index++;
                    }
                }
            }

            PerformanceCounters.Startup(eventDataTypes);
        }

        /// <summary>
        /// This WCF contract name is the key of _availableServices, so it matches the
        /// endpoint.Contract.Name that AddExternalService stores under.
        /// </summary>
        public string GetContractName(Type contractType)
        {
            return ContractDescription.GetContract(contractType).Name;
        }

        /// <summary>
        /// The heartbeat manager gets its intervals and instance id first. It is started right
        /// after the worker is queued, so heartbeats can run while auto-config is still opening its
        /// channels.
        /// </summary>
        void BeginStart()
        {
            _heartbeatManager.Initialize(_configurationManager.HeartbeatInterval, _configurationManager.StaleServiceInterval, _configurationManager.InstanceId);

            BackgroundWorker startWorker = new BackgroundWorker();
            startWorker.DoWork += CreateAutoConfigDoWork;
            startWorker.RunWorkerCompleted += createAutoConfig_RunWorkerCompleted;

            startWorker.RunWorkerAsync();
            _heartbeatManager.Start();
        }

        /// <summary>
        /// An event-model service gets a publisher proxy instead of a service host. PostAddService
        /// then registers and announces it.
        /// </summary>
        private void InternalAddService<TServiceImplementation>(ServiceMessageModel model, MessageBinding messageBinding)
        {
            SimpleServiceDescription description = PreAddService<TServiceImplementation>(model, messageBinding);

            if (model == ServiceMessageModel.EventModel)
            {
                CreatePublicEventProxy<TServiceImplementation>(description);
            }
            else
            {
                NetworkManagerUtilities.CreateServiceHost<TServiceImplementation>(description, _resourceManager, isExternal: false);
            }

            PostAddService<TServiceImplementation>(description);
        }

        private void InternalAddSingletonService<TServiceImplementation>(TServiceImplementation singleton, string fixedGroup)
        {
            // The description comes from configuration for the implementation type, the given
            // group and no fixed binding.
            SimpleServiceDescription simpleDesc = WCFConfigurationManager.Default.RetrieveDescription(typeof(TServiceImplementation), MessageBinding.None, fixedGroup);
            InternalAddSingletonServiceWithDescription(singleton, simpleDesc);
        }

        /// <summary>
        /// Takes a ready-made description, so internal callers can skip the configuration lookup.
        /// </summary>
        internal void InternalAddSingletonServiceWithDescription<TServiceImplementation>(TServiceImplementation singleton, SimpleServiceDescription description)
        {
            NetworkManagerUtilities.CreateServiceHost<TServiceImplementation>(description, singleton, _resourceManager, isExternal: false);

            PostAddService<TServiceImplementation>(description);
        }

        internal SimpleServiceDescription CreatePublicEventProxy<TServiceContract>(SimpleServiceDescription serviceDescription)
        {
            // The addresses are null before auto-config loads its listeners.
            // LoadSecondaryConfigurationListeners later fills in every provided description, but
            // not this proxy's own description unless PostAddService has registered it.
            serviceDescription.ProviderAddresses = _configurationAddresses;

            var serviceProxy = NetworkManagerUtilities.CreateEventServiceProxy<TServiceContract>(serviceDescription, _resourceManager);

            PostCreatePublicEventProxy<TServiceContract>(serviceDescription, serviceProxy);

            return serviceDescription;
        }

        private void PostCreatePublicEventProxy<TServiceContract>(SimpleServiceDescription serviceDescription, TServiceContract serviceProxy)
        {
            if (!_networkedEventProxies.ContainsKey(typeof(TServiceContract)))
            {
                _networkedEventProxies.Add(typeof(TServiceContract), serviceProxy);
            }

            // For a hosted proxy, a deep clone of the description is renamed to
            // ISubscriptionManager<TServiceContract> and hosted with the proxy itself as its
            // implementation. Remote consumers subscribe through that host. The clone keeps the
            // publisher's own description unchanged.
            if (NetworkManagerUtilities.IsHostedEventProxy(serviceDescription))
            {
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.Information, "Creating subscription manager");
                var subDescription = serviceDescription.DeepClone();
                var subType = typeof(ISubscriptionManager<TServiceContract>);
                subDescription.ContractTypeFullyQualifiedName = subType.AssemblyQualifiedName;
                subDescription.ContractTypeName = subType.Name;
                NetworkManagerUtilities.CreateServiceHost(serviceProxy.GetType(), subDescription, serviceProxy, _resourceManager, isExternal: false);

                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.Information, "Created subscription manager");
            }
        }

        /// <summary>
        /// Event-model services get their description from RetrieveEventDescription, and all others
        /// from RetrieveDescription. The model is then written onto the result.
        /// </summary>
        private SimpleServiceDescription PreAddService<TServiceImplementation>(ServiceMessageModel model, MessageBinding fixedBinding)
        {
            SimpleServiceDescription description;
            if (model == ServiceMessageModel.EventModel)
            {
                description =
                    WCFConfigurationManager.Default.RetrieveEventDescription(typeof(TServiceImplementation), fixedBinding,
                        string.Empty);
            }
            else
            {
                description =
                    WCFConfigurationManager.Default.RetrieveDescription(
                        typeof(TServiceImplementation), fixedBinding, string.Empty);
            }

            description.Model = model;
            return description;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the same type was already added, after its
        /// host or proxy has been created.
        /// </summary>
        private void PostAddService<TServiceImplementation>(SimpleServiceDescription description)
        {
            lock (_providedServices)
            {
                _providedServices.Add(typeof(TServiceImplementation), description);
            }

            description.ProviderAddresses = _configurationAddresses;
            ICollection<SimpleServiceDescription> providedServices =
                new List<SimpleServiceDescription> { description };

            NetworkDiagnosticsManager.Instance.Log("Added service: {0} with groupId: {1}; service model: {2}", typeof(TServiceImplementation), description.GroupId, description.Model);

            // Event publishers need the heartbeat service, so PostAddService makes sure it exists.
            if (description.Model == ServiceMessageModel.EventModel)
            {
                _heartbeatManager.EnsureHeartbeatService();
            }
            // The service is announced only once the manager is Opened. Services added before then
            // go out in the start announcement snapshot instead.
            if (connectionMgrState == CommunicationState.Opened)
            {
                autoConnector.OnExternalServiceChange(_primaryReplyAddress, providedServices);
            }
        }

        #region internal auto-config operations

        /// <summary>
        /// Builds the address list, with the primary address first. For example, primary "A" with
        /// listeners "B" and "C" gives ["A","B","C"]. Every registered service is then updated to
        /// point at the new array.
        /// </summary>
        private ICollection<SimpleServiceDescription> LoadSecondaryConfigurationListeners(string primaryAddress)
        {
            IList<SimpleServiceDescription> extraSideListenDescs =
                WCFConfigurationManager.Default.RetrieveConfigurationListeners();

            List<string> addresses = new List<string>(extraSideListenDescs.Count + 1) { primaryAddress };
            foreach (SimpleServiceDescription desc in extraSideListenDescs)
            {
                addresses.Add(desc.Address);
            }

            _configurationAddresses = addresses.ToArray();
            lock (_providedServices)
            {
                foreach (SimpleServiceDescription description in _providedServices.Values)
                {
                    description.ProviderAddresses = _configurationAddresses;
                }
            }

            return extraSideListenDescs;
        }

        /// <summary>
        /// Adapts AddExternalEventService to the WaitCallback signature that
        /// ThreadPool.QueueUserWorkItem needs.
        /// </summary>
        private void AddExternalEventServiceWrapper<TMessage>(object state)
        {
            AddExternalEventService<TMessage>(state as SimpleServiceDescription);
        }

        /// <summary>
        /// Sets the hostname first, then builds an endpoint without registering it. A null endpoint
        /// only logs a warning. A description already listed, by the list's Equals comparison, is
        /// ignored.
        /// </summary>
        internal void AddExternalService(SimpleServiceDescription service)
        {
            service.Hostname = _configurationManager.DefaultHostname;
            ServiceEndpoint endpoint = service.ToExternalEndpoint(allowAdd: false);

            if (endpoint != null)
            {
                Type contractType = endpoint.Contract.ContractType;

                string serviceTypeKey = endpoint.Contract.Name;
                bool listed;
                lock (_availableServices)
                {
                    listed = _availableServices.ContainsKey(serviceTypeKey) &&
                        _availableServices[serviceTypeKey].Contains(service);
                }
                if (!listed)
                {
                    NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.ClientMode, "Client received contract: {0}; model: {1}", endpoint.Contract.Name, service.Model);

                    // Event-model providers are subscribed to synchronously, through reflection,
                    // before they are listed.
                    if (service.Model == ServiceMessageModel.EventModel)
                    {
                        AddExternalEventServiceReflected(contractType, service);
                    }
                    if (service.DiagnosticService)
                    {
                        _heartbeatManager.RegisterDesiredService(service.InstanceId);
                    }
                    // The key, and the service, may also be inserted here by another thread since the
                    // check above. They are therefore checked again under the lock.
                    lock (_availableServices)
                    {
                        if (!_availableServices.ContainsKey(serviceTypeKey))
                        {
                            _availableServices.Add(serviceTypeKey, new LinkedList<SimpleServiceDescription>());
                        }

                        if (!_availableServices[serviceTypeKey].Contains(service))
                        {
                            _availableServices[serviceTypeKey].AddLast(service);
                        }
                    }

                    // Fired after the entry is listed, so handlers calling RequestService can
                    // already reach the new provider.
                    FireServiceChangeHandler(service.GroupId, contractType, ConnectionStatus.Connected, service.Model,
                        service.ProviderAddresses, service.ProcessName,
                        service.MachineName, service.InstanceId);
                }
            }
            else
            {
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.ClientMode, TraceEventType.Warning, "Unable to add external service: {0}", service);
            }
        }

        /// <summary>
        /// Records a remote service among the provided ones, keyed by contract type. An existing
        /// entry for that contract is kept.
        /// </summary>
        internal void AddExternalServiceExtensions(SimpleServiceDescription service)
        {
            ServiceEndpoint endpoint = service.ToExternalEndpoint(allowAdd: false);
            if (endpoint != null)
            {
                Type contractType = endpoint.Contract.ContractType;

                lock (_providedServices)
                {
                    if (!_providedServices.ContainsKey(contractType))
                    {
                        _providedServices.Add(contractType, service);
                    }
                }
            }
            else
            {
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.ClientMode, TraceEventType.Warning, "Unable to add external service: {0}", service);
            }
        }

        /// <summary>
        /// Under the lock, a receiver already hosted with the same binding is reused. Otherwise a
        /// new receiver host is built from the registered handler, and when no handler is
        /// registered nothing is hosted or subscribed. A hosted publisher is then sent the receiver
        /// description through its subscription manager. A reused receiver for a publisher that is
        /// not hosted gets another host.
        /// </summary>
        private void AddExternalEventService<TEventData>(SimpleServiceDescription eventService)
        {
            NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.Information, "Adding event service (generic call)");
            SimpleServiceDescription eventServiceConnection = null;
            bool creatingHost = true;
            lock (_rawUnicastEventHandler)
            {
                if (_rawUnicastEventHandler.ContainsKey(typeof(TEventData)) &&
                     _rawUnicastEventHandler[typeof(TEventData)].Binding == eventService.Binding)
                {
                    eventServiceConnection = _rawUnicastEventHandler[typeof(TEventData)];
                    creatingHost = false;
                    NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.Information, "Process already has service open for {0}; resubscribing", eventServiceConnection);
                }
                else
                {
                    //Host the service on this process if this is the first time we are adding it
                    var serviceHost = CreateServiceHost<TEventData>(eventService);

                    if (serviceHost != null)
                    {
                        // The receiver's description is built from the first endpoint of the new
                        // host, this process's instance id and hostname, and the publisher's base
                        // address.
                        eventServiceConnection = WCFConfigurationManager.Default.RetrieveEventDescription(serviceHost.Description.Endpoints[0],
                            _configurationManager.InstanceId, _configurationManager.DefaultHostname, eventService.BaseAddress);
                        eventServiceConnection.Address.Replace("localhost", _configurationManager.DefaultHostname);
                        lock (_rawUnicastEventHandler)
                        {
                            // Stored per event data type, replacing any receiver that used a
                            // different binding.
                            _rawUnicastEventHandler[typeof(TEventData)] = eventServiceConnection;
                        }
                    }
                }
            }

            if (eventServiceConnection != null)
            {
                if (NetworkManagerUtilities.IsHostedEventProxy(eventService))
                {
                    var endpoint = eventService.ToExternalEndpoint();

                    NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.Information, "Subscribing for type {0}", typeof(TEventData).Name);
                    try
                    {
                        // The subscription proxy is closed once the subscription is made.
                        var subscription = ChannelFactory<ISubscriptionManager<IGenericReceiver<TEventData>>>.CreateChannel(endpoint.Binding, endpoint.Address);
                        subscription.Subscribe(eventServiceConnection);

                        // Register the service with the heartbeat manager.
                        _heartbeatManager.RegisterDesiredService(eventService.InstanceId);
                        NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.Information, "Subscribed for type {0}", typeof(TEventData).Name);
                        ((ICommunicationObject)subscription).Close();
                    }
                    catch (EndpointNotFoundException)
                    {
                        NetworkDiagnosticsManager.Instance.LogError("Unable to subscribe for type {0} due to connectivity failure", typeof(TEventData).Name);
                    }
                    catch (CommunicationException)
                    {
                        NetworkDiagnosticsManager.Instance.LogError("Unable to subscribe for type {0} due to connectivity failure", typeof(TEventData).Name);
                    }
                    catch (TimeoutException)
                    {
                        NetworkDiagnosticsManager.Instance.LogError("Unable to subscribe for type {0} due to connectivity failure", typeof(TEventData).Name);
                    }
                    catch (Exception ex)
                    {
                        NetworkDiagnosticsManager.Instance.LogError("Unable to subscribe for type {0} due to failure {1}", typeof(TEventData).Name, ex);
                    }
                }
                else if (!creatingHost)
                {
                    CreateServiceHost<TEventData>(eventService);
                }
            }
        }

        /// <summary>
        /// The event args are built once and shared. The global handler runs first, then the
        /// handler registered for the contract, if any.
        /// </summary>
        private void FireServiceChangeHandler(string groupId, Type contractType, ConnectionStatus status,
                ServiceMessageModel messageModel, string[] providerAddresses,
                string process, string machine, string instanceId)
        {
            var eventArgs = new ServiceStatusEventArgs(groupId, contractType, status, messageModel, providerAddresses, process, machine, instanceId);
            if (_globalServiceChangeHandler != null)
            {
                _globalServiceChangeHandler(this, eventArgs);
            }

            if (_serviceChangeHandlers.ContainsKey(contractType))
            {
                var handler = _serviceChangeHandlers[contractType];
                if (handler != null)
                {
                    handler(this, eventArgs);
                }
            }
        }

        internal void RemoveExternalService(SimpleServiceDescription service)
        {
            RemoveExternalService(service, shutdown: false);
        }

        /// <summary>
        /// Builds a simplex or duplex proxy from the description. When it faults, the handler
        /// builds another proxy from the same description, which the recursive call hands to
        /// _resourceManager.
        /// </summary>
        internal TServiceContract CreatePrivateEventProxy<TServiceContract>(SimpleServiceDescription description)
        {
            var endpoint = description.ToExternalEndpoint();
            TServiceContract eventProviderProxy;

            if (description.Model == ServiceMessageModel.Duplex)
            {
                eventProviderProxy = CreateClientSideDuplexConnection<TServiceContract>(endpoint);
            }
            else
            {
                eventProviderProxy = CreateClientSideSimplexConnection<TServiceContract>(endpoint);
            }

            (eventProviderProxy as IChannel).Faulted += (e, o) =>
                {
                    NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.Faults, TraceEventType.Warning, "Event publisher ({0}) faulted!", endpoint.Contract.Name);
                    CreatePrivateEventProxy<TServiceContract>(description);
                    NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.Faults, TraceEventType.Warning, "Event publisher ({0}) restarted", endpoint.Contract.Name);
                };

            _resourceManager.ManageHandler(description, eventProviderProxy as IChannel);
            return eventProviderProxy;
        }

        /// <summary>
        /// Hosts the singleton handler when one is registered, else the single-call handler type.
        /// Returns null when neither is registered for the event data type.
        /// </summary>
        private ServiceHost CreateServiceHost<TEventData>(SimpleServiceDescription eventService)
        {
            ServiceHost serviceHost;
            if (_singletonEventHandlers.ContainsKey(typeof(TEventData)))
            {
                var singleton = (IGenericReceiver<TEventData>)_singletonEventHandlers[typeof(TEventData)];
                serviceHost = NetworkManagerUtilities.CreateSingletonEventHandler(eventService, singleton,
                    _resourceManager, isExternal: false);
            }
            else if (_singleCallEventHandlers.ContainsKey(typeof(TEventData)))
            {
                serviceHost = NetworkManagerUtilities.CreateUntypedEventHandler<TEventData>(
                    _singleCallEventHandlers[typeof(TEventData)], eventService, _resourceManager);
            }
            else
            {
                serviceHost = null;
            }

            return serviceHost;
        }

        private SimpleServiceDescription SelectConnection(LinkedList<SimpleServiceDescription> connections)
        {
            return SelectConnection(null, connections);
        }

        /// <summary>
        /// With no group and a non-empty list, the last entry, the newest, is returned. Otherwise
        /// the last entry whose group equals groupId wins. For example, [g1-a, g2, g1-b] with "g1"
        /// gives g1-b. An empty list or no match gives null.
        /// </summary>
        private SimpleServiceDescription SelectConnection(string groupId, LinkedList<SimpleServiceDescription> connections)
        {
            SimpleServiceDescription serviceToConnect = null;
            if (connections.Count > 0 && groupId == null)
            {
                serviceToConnect = connections.Last.Value;
            }
            else
            {
                foreach (SimpleServiceDescription service in connections)
                {
                    if (service.GroupId == groupId)
                    {
                        serviceToConnect = service;
                    }
                }
            }

            return serviceToConnect;
        }

        /// <summary>
        /// Dispatches on the model; any model other than Simplex, Duplex or EventModel throws
        /// ArgumentException. During shutdown the list is left alone because Stop has already
        /// cleared it.
        /// </summary>
        internal void RemoveExternalService(SimpleServiceDescription service, bool shutdown)
        {
            ServiceEndpoint endpoint = service.ToExternalEndpoint(allowAdd: false);
            if (endpoint != null)
            {
                Type serviceContractType = endpoint.Contract.ContractType;

                string serviceTypeKey = endpoint.Contract.Name;
                if (service.Model == ServiceMessageModel.Simplex ||
                      service.Model == ServiceMessageModel.Duplex)
                {
                    RemoveExternalRpcService(service, serviceContractType);
                }
                else if (service.Model == ServiceMessageModel.EventModel)
                {
                    RemoveExternalEventServiceReflected(serviceContractType, service, shutdown);
                }
                else
                {
                    throw new ArgumentException("Unhandled service model: " + service.Model);
                }

                if (!shutdown)
                {
                    lock (_availableServices)
                    {
                        NetworkDiagnosticsManager.Instance.Log("Removing service: {0}", endpoint.Contract.Name);
                        if (_availableServices.ContainsKey(serviceTypeKey))
                        {
                            // The listed entry equal to the description passed in (same contract
                            // and address) is removed.
                            _availableServices[serviceTypeKey].Remove(service);

                            if (_availableServices[serviceTypeKey].Count == 0)
                            {
                                _availableServices.Remove(serviceTypeKey);
                            }
                        }
                    }
                }

                // NotConnected fires only when no listed provider of the contract still has this
                // group. With two providers in group "g", removing one fires nothing; removing the
                // second fires it.
                if (!GroupMatchesAny(serviceContractType, service.GroupId))
                {
                    FireServiceChangeHandler(service.GroupId, endpoint.Contract.ContractType, ConnectionStatus.NotConnected,
                        service.Model, service.ProviderAddresses, service.ProcessName,
                        service.MachineName, service.InstanceId);
                }
            }
            else
            {
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.ClientMode, TraceEventType.Warning, "Unable to remove external service: {0}", service);
            }
        }

        private void RemoveExternalRpcService(SimpleServiceDescription description, Type contractType)
        {
        }

        /// <summary>
        /// Scans under the lock the list keyed by the contract name, comparing groups with string
        /// equality.
        /// </summary>
        private bool GroupMatchesAny(Type serviceType, string groupId)
        {
            string key = GetContractName(serviceType);
            lock (_availableServices)
            {
                if (_availableServices.ContainsKey(key))
                {
                    foreach (SimpleServiceDescription service in _availableServices[key])
                    {
                        if (service.GroupId == groupId)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The provider is chosen under the lock, and the channel is built after the lock is
        /// released, so network setup never holds it.
        /// </summary>
        private TChannel RequestServiceImpl<TChannel>(string groupId, TimeSpan timeout) where TChannel : class
        {
            string key = GetContractName(typeof(TChannel));
            SimpleServiceDescription serviceToConnect;
            // Read under the writers' lock, as announcements add and remove providers.
            lock (_availableServices)
            {
                if (!_availableServices.ContainsKey(key))
                {
                    return null;
                }

                serviceToConnect = SelectConnection(groupId, _availableServices[key]);
            }
            if (serviceToConnect == null)
            {
                return null;
            }

            // The timeout is written into the listed description itself, so that entry keeps it
            // for later requests.
            SetTimeoutOnService(serviceToConnect, timeout);

            return CreateClientSideConnection<TChannel>(serviceToConnect, allowAdd: true);
        }

        private void SetTimeoutOnService(SimpleServiceDescription service, TimeSpan timeout)
        {
            service.ReceiveTimeout = timeout;
            service.SendTimeout = timeout;
        }

        /// <summary>
        /// Reflectively calls AddExternalEventService with the contract's first generic argument,
        /// as with IGenericReceiver&lt;T&gt;. GetGenericArguments()[0] throws for a contract that
        /// is not generic.
        /// </summary>
        private void AddExternalEventServiceReflected(Type serviceContractType, SimpleServiceDescription eventService)
        {
            UnsafeNetworkManagerUtilities.InvokeInstanceAsGeneric(this, "AddExternalEventService",
                serviceContractType.GetGenericArguments()[0], eventService);
        }

        private TChannel CreateClientSideConnection<TChannel>(SimpleServiceDescription service, bool allowAdd)
        {
            // Builds a fresh endpoint, whose address ChangeIPAddress may rewrite using
            // RemoteAddress before the channel is made.
            var endpoint = service.ToExternalEndpoint();

            TChannel clientProxy;

            var address = endpoint.Address.ToString();
            WCFConfigurationManager.Default.ChangeIPAddress(RemoteAddress, ref address);

            endpoint.Address = new EndpointAddress(address);

            if (service.Model == ServiceMessageModel.Duplex)
            {
                // If this is a duplex connection, we need to create a call-backable client; use our connector
                clientProxy = CreateClientSideDuplexConnection<TChannel>(endpoint);
            }
            else
            {
                // If this is not a duplex connection, the call-backable client can be null
                clientProxy = CreateClientSideSimplexConnection<TChannel>(endpoint);
            }

            // Add the faulted handler if reconnection is enabled.
            if (clientProxy is IChannel && _handleFault)
            {

                (clientProxy as IChannel).Faulted +=
                    (e, o) =>
                        HandleClientFault<TChannel>(service, endpoint.Contract.Name);
            }

            if (clientProxy is IContextChannel)
            {
                // As good as unbounded: Mono turns the timeout into int milliseconds, and
                // TimeSpan.MaxValue overflows there (x86 sockets and HTTP channels refuse it).
                (clientProxy as IContextChannel).OperationTimeout = TimeSpan.FromMilliseconds(int.MaxValue);

                (clientProxy as IContextChannel).Faulted +=
                    (e, o) =>
                        HandleClientFault<TChannel>(service, endpoint.Contract.Name);
            }
            return clientProxy;
        }

        /// <summary>
        /// Builds a one-way client channel from the endpoint's binding and address, after
        /// SetMaxItemsInObjectGraph has adjusted the factory.
        /// </summary>
        private TChannel CreateClientSideSimplexConnection<TChannel>(ServiceEndpoint endpoint)
        {
            ChannelFactory<TChannel> simplexConnector = new ChannelFactory<TChannel>(
                endpoint.Binding, endpoint.Address);

            return NetworkManagerUtilities.SetMaxItemsInObjectGraph<TChannel>(simplexConnector).CreateChannel();
        }

        /// <summary>
        /// Auto-config contracts get a DummyCallback, and other contracts get the callback
        /// registered for them. With neither, default(TChannel), null for reference types, comes
        /// back, and CreateClientSideConnection then returns it unchanged.
        /// </summary>
        private TChannel CreateClientSideDuplexConnection<TChannel>(ServiceEndpoint endpoint)
        {
            if (endpoint.Contract.CallbackContractType == WCFCommunications.Module.Constants.AutoConnectionConstants.AUTO_CONFIG_DUMMY_CALLBACK)
            {
                DuplexChannelFactory<TChannel> duplexConnector = new DuplexChannelFactory<TChannel>(
                    new DummyCallback(),
                    endpoint.Binding,
                    endpoint.Address);

                return NetworkManagerUtilities.SetMaxItemsInObjectGraph<TChannel>(duplexConnector).CreateChannel();
            }
            else if (_callbackImplementations.ContainsKey(endpoint.Contract.ContractType))
            {
                DuplexChannelFactory<TChannel> duplexConnector = new DuplexChannelFactory<TChannel>(
                    _callbackImplementations[endpoint.Contract.ContractType],
                    endpoint.Binding,
                    endpoint.Address);

                return NetworkManagerUtilities.SetMaxItemsInObjectGraph<TChannel>(duplexConnector).CreateChannel();
            }
            else
            {
                return default(TChannel);
            }
        }

        private void HandleClientFault<TChannel>(SimpleServiceDescription service, string contractName)
        {
        }

        /// <summary>
        /// Reflectively calls RemoveExternalEventService with the contract's first generic
        /// argument.
        /// </summary>
        private void RemoveExternalEventServiceReflected(Type serviceContractType, SimpleServiceDescription eventService, bool shutdown)
        {
            UnsafeNetworkManagerUtilities.InvokeInstanceAsGeneric(this, "RemoveExternalEventService",
                serviceContractType.GetGenericArguments()[0], eventService, shutdown);
        }

        /// <summary>
        /// Unsubscribes only during shutdown, only from hosted publishers, and only when a local
        /// receiver exists. The _rawUnicastEventHandler entry itself is left in place.
        /// </summary>
        private void RemoveExternalEventService<TEventData>(SimpleServiceDescription eventService, bool shutdown)
        {
            SimpleServiceDescription eventServiceConnection = null;
            lock (_rawUnicastEventHandler)
            {
                if (_rawUnicastEventHandler.ContainsKey(typeof(TEventData)))
                {
                    eventServiceConnection = _rawUnicastEventHandler[typeof(TEventData)];
                }
            }

            if (shutdown &&
                 NetworkManagerUtilities.IsHostedEventProxy(eventService) &&
                 eventServiceConnection != null)
            {
                var endpoint = eventService.ToExternalEndpoint();

                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.Information, "Unsubscribing for type {0}", typeof(TEventData));
                try
                {
                    var subscription = ChannelFactory<ISubscriptionManager<IGenericReceiver<TEventData>>>.CreateChannel(
                        endpoint.Binding, endpoint.Address);
                    subscription.Unsubscribe(eventServiceConnection);

                    // Unregister using the *service* description since the heartbeat manager uses both; a
                    // desired service (under a group) and a registered service (producing actual heartbeat messages).
                    _heartbeatManager.UnregisterDesiredService(eventService.InstanceId);
                    NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.Information, "Unsubscribed for type {0}", typeof(TEventData));
                    ((ICommunicationObject)subscription).Close();
                }
                catch (EndpointNotFoundException)
                {
                    NetworkDiagnosticsManager.Instance.LogError("Unable to unsubscribe for type {0} due to connectivity failure at {1}", typeof(TEventData).Name, endpoint.Address.Uri);
                }
                catch (CommunicationException)
                {
                    NetworkDiagnosticsManager.Instance.LogError("Unable to unsubscribe for type {0} due to connectivity failure at {1}", typeof(TEventData).Name, endpoint.Address.Uri);
                }
                catch (TimeoutException)
                {
                    NetworkDiagnosticsManager.Instance.LogError("Unable to unsubscribe for type {0} due to connectivity failure at {1}", typeof(TEventData).Name, endpoint.Address.Uri);
                }
                catch (Exception ex)
                {
                    NetworkDiagnosticsManager.Instance.LogError("Unable to unsubscribe for type {0} due to failure: {1}", typeof(TEventData).Name, ex);
                }
            }
        }

        /// <summary>
        /// Only logs; the stale description stays listed.
        /// </summary>
        public void ServiceIsStale(SimpleServiceDescription staleService)
        {
            NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.ClientMode, TraceEventType.Warning, "Stale service {0} discovered", staleService);
        }

        /// <summary>
        /// A service heard about without an announcement is listed as if it had been announced.
        /// </summary>
        public void ServiceIsUnknown(SimpleServiceDescription unknownService)
        {
            NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.ClientMode, TraceEventType.Warning, "Unknown service {0} discovered", unknownService);
            AddExternalService(unknownService);
        }

        public void FireHeartbeatEvent(HeartbeatMessage heartbeatMessage)
        {
            if (_heartbeatHandler != null)
            {
                _heartbeatHandler(this, heartbeatMessage);
            }
        }

        /// <summary>
        /// Calls the fault handlers registered for the message type with the group id, and traces
        /// each branch taken.
        /// </summary>
        public void FireNetworkFaultEvent<TMessage>(string groupId)
        {
            Trace.WriteLine("NetworkManagerUtilities.cs:FireNetworkFaultEvent<TMessage> where Tmessage is" + typeof(TMessage));
            if (_networkFaultHandlers.ContainsKey(typeof(TMessage)))
            {
                var handler = _networkFaultHandlers[typeof(TMessage)];
                if (handler != null)
                {
                    Trace.WriteLine("NetworkManagerUtilities:FireNetworkFaultEvent<TMessage> invoking the callback before");
                    var networkFaultEventArgs = new NetworkFaultEventArgs(typeof(TMessage), groupId);
                    handler(this, networkFaultEventArgs);
                    Trace.WriteLine("NetworkManagerUtilities:FireNetworkFaultEvent<TMessage> invoking the callback after");
                }
                else
                {
                    Trace.WriteLine("NetworkManagerUtilities no event set for the NetworkfaultEvent");
                }
            }
            else
            {
                Trace.WriteLine(" NetworkManagerUtilities.cs:FireNetworkFaultEvent<TMessage> not contained");
            }
        }

        #endregion

        /// <summary>
        /// Builds a new channel factory on each call.
        /// </summary>
        internal IAutoConnectable CreateConnectionService(SimpleServiceDescription connectionDescription)
        {
            ChannelFactory<IAutoConnectable> connFactory =
                new ChannelFactory<IAutoConnectable>(connectionDescription.ToExternalEndpoint());

            return connFactory.CreateChannel();
        }

        /// <summary>
        /// Forwards to LoadSecondaryConfigurationListeners, which also sets
        /// _configurationAddresses.
        /// </summary>
        private ICollection<SimpleServiceDescription> LoadAutoConfigurationExtensions(string primaryAddress)
        {
            return LoadSecondaryConfigurationListeners(primaryAddress);
        }

        #region configuration worker support

        /// <summary>
        /// Runs after the start worker ends and logs any error that escaped it.
        /// </summary>
        private static void createAutoConfig_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                NetworkDiagnosticsManager.Instance.LogError(NetworkDiagnosticsSource.ClientMode, "Unknown error on start: {0}", e.Error);
            }
        }

        /// <summary>
        /// The state becomes Opened before the start announcement. If the announcement throws, the
        /// catch sets it back to Closed.
        /// </summary>
        private void CreateAutoConfigDoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                WCFConfigurationManager.Default.VerifyDefaultBinding();
                autoConnector = CreateAutoConfig();

                connectionMgrState = CommunicationState.Opened;

                ICollection<SimpleServiceDescription> localSideDescriptions;
                lock (_providedServices)
                {
                    localSideDescriptions = new List<SimpleServiceDescription>(_providedServices.Values);
                }

                autoConnector.OnExternalServerStart(_primaryReplyAddress, localSideDescriptions);
            }
            catch (Exception ex)
            {
                // The global handler gets null event args here, unlike normal status changes.
                if (_globalServiceChangeHandler != null)
                {
                    _globalServiceChangeHandler(this, null);
                }
                // Only a thread that DetectAutoConfig already suspended is resumed here; its state
                // is then the flag pair Suspended|Background, because the thread is made a
                // background thread before it starts. Only a thread not yet started is started; one
                // that is still in its retry loop, for example Running or WaitSleepJoin, goes on.
                if (_autoDetectThread.IsAlive && _autoDetectThread.ThreadState == (System.Threading.ThreadState.Suspended | System.Threading.ThreadState.Background))
                {
                    _autoDetectThread.Resume();
                }
                else if ((_autoDetectThread.ThreadState & System.Threading.ThreadState.Unstarted) != 0)
                {
                    _autoDetectThread.Start();
                }
                // Logs the failure with the current process name, and the state goes back to
                // Closed so Start can run again.
                NetworkDiagnosticsManager.Instance.LogError(NetworkDiagnosticsSource.ClientMode, "{1}: On configuration endpoint creation: {0}", ex, Process.GetCurrentProcess().ProcessName);
                connectionMgrState = CommunicationState.Closed;
            }
        }

        /// <summary>
        /// Opens the multicast client channel, and when this process is the auto-config host also
        /// hosts an AutoConnectionProcessor on it. isExternal is true when RemoteAddress is set to
        /// something other than "localhost". Then it hosts the unicast reply endpoint with the
        /// secondary listeners and creates the manual processor.
        /// </summary>
        private IAutoConnectable CreateAutoConfig()
        {
            SimpleServiceDescription autoConfigMultiEndpoint = WCFConfigurationManager.Default.LoadAutoConfigMultiEndpoint();

            NetworkDiagnosticsManager.Instance.Log(
                String.Format("{0}: Opening multicast listener on auto configuration channel: {1}",
                Process.GetCurrentProcess().ProcessName, autoConfigMultiEndpoint.Address));

            ChannelFactory<IAutoConnectable> multicastConnector =
                new ChannelFactory<IAutoConnectable>(autoConfigMultiEndpoint.ToExternalEndpoint());
            IAutoConnectable autoConfigConnector = multicastConnector.CreateChannel();

            try
            {
                if (autoConfigMultiEndpoint.IsAutoConfigHost)
                {
                    if (remoteAddress == "localhost" || string.IsNullOrEmpty(remoteAddress))
                    {
                        NetworkManagerUtilities.CreateServiceHost<AutoConnectionProcessor>(autoConfigMultiEndpoint, _resourceManager, false);
                    }
                    else
                    {
                        NetworkManagerUtilities.CreateServiceHost<AutoConnectionProcessor>(autoConfigMultiEndpoint, _resourceManager, true);
                    }
                }
            }
            catch (Exception ex)
            {
                NetworkDiagnosticsManager.Instance.LogError(NetworkDiagnosticsSource.ClientMode, "On configuration endpoint creation: {0}", ex);
                connectionMgrState = CommunicationState.Closed;
            }

            SimpleServiceDescription autoConfigUnicastEndpoint =
                WCFConfigurationManager.Default.LoadAutoConfigUniEndpoint(RemoteAddress, autoConfigMultiEndpoint.IsAutoConfigHost);

            NetworkDiagnosticsManager.Instance.Log(
                String.Format("{0}: Opening targeted listener on auto configuration channel: {1}",
                Process.GetCurrentProcess().ProcessName, autoConfigUnicastEndpoint.Address));

            // Set before the unicast host is opened and before any announcement, because both the
            // start and stop announcements send it.
            _primaryReplyAddress = autoConfigUnicastEndpoint;
            ICollection<SimpleServiceDescription> autoConfigExtensions =
                LoadAutoConfigurationExtensions(autoConfigMultiEndpoint.Address);

            NetworkManagerUtilities.CreateServiceHost<AutoConnectionProcessor>(autoConfigUnicastEndpoint, _resourceManager, autoConfigExtensions, isExternal: false);
            // Polls the configured manual connections at the configured interval. Stop disposes
            // it.
            _manualProcessor = new ManualConnectionProcessor(WCFConfigurationManager.Default.RetrieveManualConnections(), WCFConfigurationManager.Default.PollInterval);

            NetworkDiagnosticsManager.Instance.Log(
                String.Format("{0}: Opened multicast listener on auto configuration channel: {1}",
                Process.GetCurrentProcess().ProcessName, autoConfigMultiEndpoint.Address));
            NetworkDiagnosticsManager.Instance.Log(
                String.Format("{0}: Opened targeted listener on auto configuration channel: {1}",
                Process.GetCurrentProcess().ProcessName, _primaryReplyAddress.Address));

            return autoConfigConnector;
        }

        /// <summary>
        /// Each pass opens a new multicast channel, sets the state to Opened and announces the
        /// provided services. On success the thread suspends itself; CreateAutoConfigDoWork resumes
        /// it, and the loop then starts another pass. On failure the factory is aborted, the state
        /// goes back to Closed and the loop tries again.
        /// </summary>
        private void DetectAutoConfig()
        {
            while (true)
            {
                ChannelFactory<IAutoConnectable> multicastConnector = null;
                try
                {
                    multicastConnector =
                            new ChannelFactory<IAutoConnectable>(
                            WCFConfigurationManager.Default.LoadAutoConfigMultiEndpoint().ToExternalEndpoint());
                    IAutoConnectable autoConfigConnector = multicastConnector.CreateChannel();
                    autoConnector = autoConfigConnector;
                    connectionMgrState = CommunicationState.Opened;

                    ICollection<SimpleServiceDescription> localSideDescriptions;
                    lock (_providedServices)
                    {
                        localSideDescriptions = new List<SimpleServiceDescription>(_providedServices.Values);
                    }

                    autoConnector.OnExternalServerStart(_primaryReplyAddress, localSideDescriptions);
                    _autoDetectThread.Suspend();
                }
                catch (Exception ex)
                {
                    NetworkDiagnosticsManager.Instance.LogError(NetworkDiagnosticsSource.ClientMode, "On configuration endpoint creation: {0}", ex);
                    connectionMgrState = CommunicationState.Closed;
                    // The failed attempt's factory, and the channel it made, are released.
                    if (multicastConnector != null)
                    {
                        multicastConnector.Abort();
                    }
                }
                finally
                {
                    if (_autoDetectThread.ThreadState == System.Threading.ThreadState.Running)
                    {
                        Thread.Sleep(1);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Runs the full Stop with every service closed.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
