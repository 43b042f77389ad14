using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Module.Biz_Entities;
using WCFCommunications.Module.Constants;
using WCFCommunications.Interface.Services;


namespace WCFCommunications.Module.Services.EventProxy
{
    /// <summary>
    /// Exposes the EventProxy with multiple "Receive" overloads, based upon the EventType and the Message Type.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    public abstract class UnicastGenericEventProxy<T, M> : GenericReceiver<M>, ISubscriptionManager<T>, IDisposable
    {
        /// <summary>
        /// State object for using with the thread parameter object
        /// </summary>
        protected class ThreadStateBase
        {
            /// <summary>
            /// The client service
            /// </summary>
            public SimpleServiceDescription ServiceDescription;

            /// <summary>
            /// Running flag
            /// </summary>
            public bool Running;

            /// <summary>
            /// The thread prior to instantiation
            /// </summary>
            public Thread ThreadHandle;
        }

        /// <summary>
        /// Message data to be sent over the wire to clients
        /// </summary>
        protected struct MessageData
        {
            /// <summary>
            /// Carried with each message so that receivers see the originating service id.
            /// </summary>
            public string ServiceId;

            /// <summary>
            /// The data payload
            /// </summary>
            public M Data;

            /// <summary>
            /// The compressed data payload
            /// </summary>
            public byte[] CompressedData;

            /// <summary>
            /// The batch data payload
            /// </summary>
            public ICollection<M> BatchData;

            /// <summary>
            /// Has the batch data payload been set
            /// </summary>
            public bool IsBatch;
        }

        /// <summary>
        /// Type def for sending data to clients
        /// </summary>
        protected enum SendStatus
        {
            /// <summary>
            /// Disconnected client
            /// </summary>
            Disconnected,

            /// <summary>
            /// Failure to send
            /// </summary>
            Failed,

            /// <summary>
            /// Success sending data
            /// </summary>
            Success
        }

        /// <summary>
        /// _connectionManager proxy
        /// </summary>
        protected NetworkConnectionManager _connectionManager = NetworkConnectionManager.InternalInstance;

        /// <summary>
        /// The subscription list for publishing data.
        /// </summary>
        protected IDictionary<SimpleServiceDescription, ThreadStateBase> _subscriptionList;

        /// <summary>
        /// Have the UnicastReliableEventProxy to enable GZipCompression
        /// </summary>
        protected bool _useCompression;

        /// <summary>
        /// Tracks every channel opened by CreateConnection, keyed by the client description.
        /// </summary>
        private NetworkResourceManager _resourceManager;

        /// <summary>
        /// Set by Dispose and polled by every publish thread's loop. It is written without
        /// synchronization.
        /// </summary>
        private bool _disposing;

        /// <summary>
        /// Send and receive timeout applied to each client connection. A slow client fails one send
        /// after 15 seconds instead of blocking its thread indefinitely.
        /// </summary>
        private readonly TimeSpan DEFAULT_UNICAST_EVENT_TIMEOUT = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Constructor
        /// </summary>
        internal UnicastGenericEventProxy()
        {
            _resourceManager = new NetworkResourceManager();
            _subscriptionList = new Dictionary<SimpleServiceDescription, ThreadStateBase>();
        }

        /// <summary>
        /// Dispatches the process request to the derived class
        /// </summary>
        /// <param name="data"></param>
        protected abstract void DoProcessReceiveRequest(MessageData data);

        /// <summary>
        /// Derived class dispatch to create the ThreadState object
        /// </summary>
        /// <returns></returns>
        protected abstract ThreadStateBase CreateThreadState();

        /// <summary>
        /// Dispatch message sending to the derived class
        /// </summary>
        /// <param name="baseState"></param>
        /// <returns></returns>
        protected abstract SendStatus DoProcessMessages(ThreadStateBase baseState);

        /// <summary>
        /// Dispatch notification when a client is shutdown to the derived class
        /// </summary>
        /// <param name="baseState"></param>
        protected abstract void DoPublishThreadShutdown(ThreadStateBase baseState);

        /// <summary>
        /// Invoked when a single event is received for publication.
        /// </summary>
        public override void Receive(string serviceId, M message)
        {
            // With compression on, the payload is serialized once here and shared by all
            // subscriber queues, rather than once per client.
            MessageData data = new MessageData { Data = message, ServiceId = serviceId, IsBatch = false };
            if (_useCompression)
            {
                data.CompressedData = GenericReceiver<M>.Compress(message);
            }

            DoProcessReceiveRequest(data);
        }

        /// <summary>
        /// Invoked when a batch of events is received for publication.
        /// </summary>
        public override void BatchReceive(string serviceId, ICollection<M> compoundMessage)
        {
            MessageData data = new MessageData { BatchData = compoundMessage, ServiceId = serviceId, IsBatch = true };
            if (_useCompression)
            {
                // A batch is compressed as a single collection, so a client inflates the whole
                // batch at once.
                data.CompressedData = GenericReceiver<ICollection<M>>.Compress(compoundMessage);
            }

            DoProcessReceiveRequest(data);
        }
        /// <summary>
        /// Subscribes a client using the callbackService service description for callback.
        /// </summary>
        /// <param name="callbackService">The service description of the client event callback service.</param>
        public void Subscribe(SimpleServiceDescription callbackService)
        {
            // Each subscription gets its own background send thread. A slow client therefore
            // stalls only its own queue.
            NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.NetworkEventManagement, "Adding callback for type: {0}; description: {1}", typeof(M), callbackService);

            try
            {
                lock (_subscriptionList)
                {
                    if (callbackService != null)
                    {
                        // IsBackground is set so that open send threads do not keep the process
                        // alive at shutdown.
                        Thread publishThread = new Thread(PublishThread);
                        publishThread.Name = typeof(M).Name + " to " + callbackService.MachineName + "/" + callbackService.ProcessName;
                        publishThread.IsBackground = true;
                        ThreadStateBase state = CreateThreadState();
                        state.Running = true;
                        state.ServiceDescription = callbackService;
                        state.ThreadHandle = publishThread;

                        // Add throws on a duplicate description. The catch below logs the error,
                        // and the new thread is never started, so the existing subscription keeps
                        // running.
                        _subscriptionList.Add(callbackService, state);

                        // The state is registered before the thread starts. The first
                        // DoProcessReceiveRequest after this lock is released already feeds the
                        // new queue.
                        publishThread.Start(state);
                    }
                    else
                    {
                        NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.NetworkEventManagement, TraceEventType.Warning, "Null subscription request received; possible serialization error");
                    }
                }
            }
            catch (Exception ex)
            {
                NetworkDiagnosticsManager.Instance.LogError(NetworkDiagnosticsSource.NetworkEventManagement, "Error on subscription attempt for {0} by {1}: {2}", typeof(M).Name, callbackService, ex);
            }

        }

        /// <summary>
        /// Unsubscribes a client using the callbackService service description.
        /// </summary>
        /// <param name="callbackService">The service description of the client event callback service.</param>
        public void Unsubscribe(SimpleServiceDescription callbackService)
        {
            try
            {
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.NetworkEventManagement, "Unsubscribing callback for type: {0}; description: {1}", typeof(M), callbackService);

                if (callbackService != null)
                {
                    lock (_subscriptionList)
                    {
                        // Unsubscribing an unknown client is not an error. It logs the current
                        // keys to help diagnose mismatched descriptions.
                        if (_subscriptionList.ContainsKey(callbackService))
                        {
                            
                            ThreadStateBase threadState = _subscriptionList[callbackService];
                            // Clearing Running under the state's lock makes the send thread leave
                            // its loop after the current message. The thread is not joined.
                            lock (threadState)
                            {
                                threadState.Running = false;
                                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.NetworkEventManagement, "Stopping send thread for {0} on {1}", typeof(M), callbackService);
                            }

                            _subscriptionList.Remove(callbackService);
                        }
                        else
                        {
                            var sb = new StringBuilder();
                            foreach (var key in _subscriptionList.Keys)
                            {
                                sb.AppendLine(key.ToString());
                            }

                            NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.NetworkEventManagement, "Subscription list for {0} does not contain {1}. Keys: {2}", typeof(M), callbackService, sb);
                        }
                        
                    }
                }
                else
                {
                    NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.NetworkEventManagement, TraceEventType.Warning, "Null unsubscription request received; possible serialization error");
                }

                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.NetworkEventManagement, "Unsubscribed callback for type: {0}; description: {1}", typeof(M), callbackService);
            }
            catch (Exception ex)
            {
                NetworkDiagnosticsManager.Instance.LogError(NetworkDiagnosticsSource.NetworkEventManagement, "Error on unsubscription attempt for {0} by {1}: {2}", typeof(M).Name, callbackService, ex);
            }
        }

        /// <summary>
        /// Thread that posts data to subscribers of events.
        /// </summary>
        /// <param name="state">Our THreadState</param>
        private void PublishThread(object state)
        {
            // The loop ends on dispose, on a disconnect reported by the derived class, or when
            // Unsubscribe clears Running. Failed results keep looping.
            ThreadStateBase threadState = (ThreadStateBase)state;
            SendStatus currentStatus = SendStatus.Failed;
            
            while (!_disposing && currentStatus != SendStatus.Disconnected && threadState.Running)
            {
                currentStatus = DoProcessMessages(threadState);
            }
            // Only the disconnect path removes the subscription itself. The other exits were
            // already removed or are shutting down as a whole. A subscription that was already
            // removed is not looked up again, since an equal one may have been made since.
            if (currentStatus == SendStatus.Disconnected)
            {
                lock (_subscriptionList)
                    if (threadState.Running)
                        Unsubscribe(threadState.ServiceDescription);
            }

            // Always runs last, so the derived class can release anything this client still holds
            // pending.
            DoPublishThreadShutdown(threadState);
        }

        /// <summary>
        /// Sends data to a subscribed client and reports the outcome.
        /// </summary>
        /// <param name="callbackDescription">Service description of the client.</param>
        /// <param name="subscriber">The WCF subscriber</param>
        /// <param name="data">Data to be sent.</param>
        protected SendStatus Publish(SimpleServiceDescription callbackDescription, IGenericReceiver<M> subscriber, MessageData data)
        {
            // The branch is chosen by IsBatch and compression. CompressedData must have been
            // filled whenever _useCompression was true at enqueue time.
            try
            {
                if (data.IsBatch && _useCompression)
                {
                    subscriber.CompressedBatchReceive(data.ServiceId, data.CompressedData);
                }
                else if (data.IsBatch)
                {
                    // The batch is copied, so the serializer never enumerates the shared
                    // collection that other client threads also read.
                    subscriber.BatchReceive(data.ServiceId, new LinkedList<M>(data.BatchData));
                }
                else if (_useCompression)
                {
                    subscriber.CompressedReceive(data.ServiceId, data.CompressedData);
                }
                else
                {
                    subscriber.Receive(data.ServiceId, data.Data);
                }

                return SendStatus.Success;
            }
            catch (EndpointNotFoundException)
            {
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.NetworkEventManagement, TraceEventType.Warning, "Disconnected subscriber: " + callbackDescription.Address + " found!");
                return SendStatus.Disconnected;
            }
            catch (ObjectDisposedException)
            {
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.NetworkEventManagement, TraceEventType.Warning, "Disposed connection: {0} found! Connection id: {1}", callbackDescription.Address, subscriber.GetHashCode());
            }
            catch (CommunicationException ex)
            {
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.NetworkEventManagement, TraceEventType.Warning, "Dead connection: {0} found due to {2}! Connection id: {1}", callbackDescription.Address, subscriber.GetHashCode(), ex.Message);
            }
            catch (TimeoutException)
            {
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.NetworkEventManagement, TraceEventType.Warning, "General network timeout: {0} found! Connection id: {1}", callbackDescription.Address, subscriber.GetHashCode());
            }
            catch (InvalidOperationException ex)
            {
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.NetworkEventManagement, TraceEventType.Warning, "Unable to send to {0} due to {1} Connection id: {2}",callbackDescription.Address, ex.Message, subscriber.GetHashCode());
            }

            return SendStatus.Failed;
        }

        /// <summary>
        /// Create connection to a client.
        /// </summary>
        /// <param name="callbackService">Client to connect to</param>
        /// <returns></returns>
        protected IGenericReceiver<M> CreateConnection(SimpleServiceDescription callbackService)
        {
            // Mutates the shared description. Every later use of this description therefore
            // carries the 15 second timeouts.
            callbackService.SendTimeout = DEFAULT_UNICAST_EVENT_TIMEOUT;
            callbackService.ReceiveTimeout = DEFAULT_UNICAST_EVENT_TIMEOUT;

            callbackService.ToExternalEndpoint().Contract.CallbackContractType = AutoConnectionConstants.AUTO_CONFIG_DUMMY_CALLBACK;
            
            NetworkDiagnosticsManager.Instance.Log("Creating physical connection to {0}", callbackService.Address);
            IGenericReceiver<M> connection = _connectionManager.CreatePrivateEventProxy<IGenericReceiver<M>>(callbackService);
            // The connection is registered as an IChannel. If the proxy is not a channel, null is
            // passed.
            _resourceManager.ManageHandler(callbackService, connection as IChannel);
            
            return connection;
        }

        /// <summary>
        /// Marks the object as disposing so that publisher threads stop.
        /// </summary>
        public void Dispose()
        {
            // Does not stop threads immediately. Each one exits after its current
            // DoProcessMessages returns.
            _disposing = true;
        }
    }
}
