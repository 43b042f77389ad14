using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Module.Biz_Entities;
using WCFCommunications.Interface.Constants;
using WCFCommunications.Interface.Services;

namespace WCFCommunications.Module.Services.EventProxy
{
    /// <summary>
    /// An class that can be used to reliably publish events to subscribed clients.
    /// </summary>
    /// <typeparam name="T">The service contract type that clients use to communicate with this instance.</typeparam>
    /// <typeparam name="M">The event data type.</typeparam>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true, MaxItemsInObjectGraph = int.MaxValue)]
    class UnicastReliableEventProxy<T, M> : UnicastGenericEventProxy<T, M>, IQueueableEvents
    {
        /// <summary>
        /// Max retry count/backoff exponent
        /// </summary>
        private const int MAX_RETRY_COUNT = 5;

        /// <summary>
        /// Max failure count before Subscriber is disconnected
        /// </summary>
        private const int MAX_FAIL_COUNT = 50;

        /// <summary>
        /// Maximum number of pending events
        /// </summary>
        private const int MAX_PENDING_COUNT = 10000;

        /// <summary>
        /// Upper bound of response to load ratio
        /// </summary>
        private const int CONSUMER_UPPER_BOUND = 2000;

        /// <summary>
        /// Lower bound of response to load ratio
        /// </summary>
        private const int CONSUMER_LOWER_BOUND = 100;

        /// <summary>
        /// Scalar for response to each give load doubling
        /// </summary>
        private const double CONSUMER_RATIO = 2;

        /// <summary>
        /// Threashold event shared lock handle
        /// </summary>
        private object _fireThresholdMutex = new object();

        /// <summary>
        /// Hides the base field of the same value. CreateConnection uses the base field, not this
        /// one.
        /// </summary>
        private readonly TimeSpan DEFAULT_UNICAST_EVENT_TIMEOUT = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Current count of pending events
        /// </summary>
        private int _pendingCount;

        /// <summary>
        /// Max allowable event size
        /// </summary>
        private int _maxPending;

        private int _threshold;

        private EventHandler _belowThreshold;

        private bool _maxExceeded;

        private bool _shouldLog;

        private event CanBroadcast CanBroadcast;

        /// <summary>
        /// Embeds the thread state within the class.
        /// </summary>
        protected class ReliableThreadState : ThreadStateBase
        {
            /// <summary>
            /// Queue of data packets pending for delivery
            /// </summary>
            public Queue<MessageData> DataQueue;

            /// <summary>
            /// Receiver
            /// </summary>
            public IGenericReceiver<M> Receiver;

            /// <summary>
            /// Timestamp of last send
            /// </summary>
            public DateTime LastSend;
        }

        /// <summary>
        /// Constructor for the event proxy.
        /// </summary>
        internal UnicastReliableEventProxy(SimpleServiceDescription eventService)
        {
            // Without a configured limit, up to 10000 pending deliveries (counted per subscriber)
            // are allowed before the overflow warning.
            _maxPending = eventService.MaxPending.GetValueOrDefault(MAX_PENDING_COUNT);
            // A missing threshold becomes 0, and a pending count below zero is never reached, so
            // the below-threshold event never fires.
            _threshold = eventService.Threshold.GetValueOrDefault();
            _belowThreshold = eventService.OnBelowThreshold;
            _useCompression = eventService.UseCompression;
            // Heartbeats re-subscribe clients that were dropped. The handler is never removed, so
            // the connection manager keeps this proxy reachable.
            NetworkConnectionManager.Instance.OnServiceHeartbeat += HandleHeartbeatMessage;
            CanBroadcast = NetworkConnectionManager.Instance.RetrieveDelegateHandler<CanBroadcast>();
        }

        /// <summary>
        /// Creates a state object for tracking publication of data to clients.
        /// </summary>
        /// <returns></returns>
        protected override ThreadStateBase CreateThreadState()
        {
            return new ReliableThreadState() { DataQueue = new Queue<MessageData>() };
        }

        /// <summary>
        /// Consumer request: add data to a thread specific queue for processing by the publisher thread.
        /// </summary>
        /// <param name="data">Data packet</param>
        protected override void DoProcessReceiveRequest(MessageData data)
        {
            // Overflow only warns and sets the flag. The data is still enqueued below, so memory
            // is not bounded.
            if (_pendingCount > _maxPending)
            {
                lock (_fireThresholdMutex)
                {
                    _maxExceeded = true;
                }
            
                StringBuilder sb = new StringBuilder("[TCP-Q] Max pending count: " + _maxPending + "; Queue sizes: " + Environment.NewLine);

                lock (_subscriptionList)
                {
                    foreach (ReliableThreadState state in _subscriptionList.Values)
                    {
                        lock (state)
                        {
                            sb.AppendLine("[TCP-Q] " + state.ServiceDescription.Address + ": " + state.DataQueue.Count);
                        }
                    }
                }

                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.NetworkEventManagement, TraceEventType.Warning, sb.ToString());
            }

            lock (_subscriptionList)
            {
                foreach (ReliableThreadState subscriber in _subscriptionList.Values)
                {
                    lock (subscriber)
                    {
                        subscriber.DataQueue.Enqueue(data);
                    }
                    // The count rises once per subscriber queue. With 3 clients, one event adds 3,
                    // and each delivery or discard subtracts 1.
                    Interlocked.Increment(ref _pendingCount);
                }
            }
        }

        /// <summary>
        /// Publish thread handler. Pull requests off and process them. If publish fails, mark client(s) for disconnect.
        /// </summary>
        /// <param name="baseState">Publisher thread state</param>
        protected override SendStatus DoProcessMessages(ThreadStateBase baseState)
        {
            bool hasData;
            MessageData data = new MessageData();
            SendStatus status = SendStatus.Success;
            ReliableThreadState threadState = (ReliableThreadState)baseState;

            lock (threadState)
            {
                if (threadState.DataQueue.Count > 0)
                {
                    hasData = true;
                    data = threadState.DataQueue.Dequeue();
                }
                else
                {
                    hasData = false;
                }
            }

            if (hasData)
            {
                // A channel idle for more than 10 seconds is rebuilt before sending, and so is the
                // very first send, whose LastSend is MinValue.
                if (DateTime.Now - threadState.LastSend > TimeSpan.FromSeconds(10))
                    threadState.Receiver = CreateConnection(threadState.ServiceDescription);
                IChannel channel = threadState.Receiver as IChannel;
                if (channel != null)
                {
                    // A channel that is faulted or closed skips the send, and the message is still
                    // counted as complete. It is lost, not retried.
                    if (channel.State == CommunicationState.Opened || channel.State == CommunicationState.Created)
                    {
                        threadState.LastSend = DateTime.Now;
                        if (_shouldLog)
                        {
                            NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.NetworkEventManagement, "Sending {0} message to {1}", typeof(M).Name, threadState.ServiceDescription.Address);
                        }

                        status = Publish(threadState.ServiceDescription, threadState.Receiver, data);

                        if (_shouldLog)
                        {
                            NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.NetworkEventManagement, "Sent {0} message to {1}; Status: {2}", typeof(M).Name, threadState.ServiceDescription.Address, status);
                        }

                        // Any failed send counts as a disconnect, so a single error drops the
                        // client until a heartbeat re-subscribes it.
                        if (status == SendStatus.Failed || status == SendStatus.Disconnected)
                        {
                            // We are marking them for disconnect.
                            status = SendStatus.Disconnected;
                        }
                    }
                }

                // Decrements even when the send was skipped, keeping _pendingCount consistent with
                // the queue contents.
                SendComplete();
            }
            else
                Thread.Sleep(10);
            return status;

        }

        /// <summary>
        /// Kills the publish thread. 
        /// </summary>
        /// <param name="baseState">Thread state</param>
        protected override void DoPublishThreadShutdown(ThreadStateBase baseState)
        {
            ReliableThreadState state = (ReliableThreadState)baseState;
            // Leftover messages are discarded and counted as complete, so the pending total falls
            // when a client goes away.
            if (state.DataQueue.Count > 0)
            {
                lock (state)
                {
                    while (state.DataQueue.Count > 0)
                    {
                        state.DataQueue.Dequeue();
                      
                        SendComplete();
                    }
                }
            }

            NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.NetworkEventManagement, "Exiting send thread for {0}; Running?: {1}; Queue Size: {2}", state.ServiceDescription.Address, state.Running, state.DataQueue.Count);
        }

        private void SendComplete()
        {
            Interlocked.Decrement(ref _pendingCount);
            PerformanceCounters.ReportQueueSize<M>(_pendingCount);

            // Fires only after an overflow has occurred. The mutex makes one drop below the
            // threshold raise the event just once.
            if (_pendingCount < _threshold && _belowThreshold != null)
            {
                bool fireEvent = false;
                lock (_fireThresholdMutex)
                {
                    if (_maxExceeded)
                    {
                        _maxExceeded = false;
                        fireEvent = true;
                    }
                }

                if (fireEvent)
                {
                    // Raised on the send thread that crossed the threshold, outside the lock.
                    _belowThreshold(this, EventArgs.Empty);
                }
            }
        }

        private void HandleHeartbeatMessage(object sender, HeartbeatMessage heartbeatMessage)
        {
            // Only the peer wanted for this event type's full name is considered. One peer per
            // type is handled per heartbeat.
            if (heartbeatMessage.DesiredServices != null && heartbeatMessage.DesiredServices.ContainsKey(typeof(M).FullName))
            {
                SimpleServiceDescription desiredPeer = heartbeatMessage.DesiredServices[typeof(M).FullName];
                // Read without taking the subscription lock. A race with Subscribe ends in a
                // logged duplicate-key error.
                if (!_subscriptionList.ContainsKey(desiredPeer))
                {
                    NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.NetworkEventManagement, TraceEventType.Warning, "Disconnected client detetected; reconnecting to {0}", desiredPeer);
                    Subscribe(desiredPeer);
                }
            }
        }

        /// <summary>
        /// Total undelivered messages across all subscribers, not the number of distinct events.
        /// </summary>
        public int QueueSize
        {
            get
            {
                return _pendingCount;
            }
        }
    }
}
