using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Interface.Biz_Entities.Queue;
using WCFCommunications.Interface.Services;

namespace WCFCommunications.Module.Services.EventProxy
{
    /// <summary>
    /// Event proxy that batches events before forwarding them to a remote receiver.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    public class BatchEventProxy<T, U> : GenericReceiver<U>, ISubscriptionManager<T>, IDisposable
        where T : class
    {
        
        /// <summary>
        /// The remote receiver that batches are forwarded to.
        /// </summary>
        private IGenericReceiver<U> _remoteProxy;

        /// <summary>
        /// The subscription implementation.
        /// </summary>
        private ISubscriptionManager<T> _subscriptionManager;

        /// <summary>
        /// Thin client proxy for opening connections using the network connection manager internal instance.
        /// </summary>
        private NetworkConnectionManager _connectionManager;

        /// <summary>
        /// The backend batch queue.  Queues events until either the batch size has been exceeded, or the timer has expired.
        /// </summary>
        private IAsyncBatchQueue<U> _batchQueue;

        /// <summary>
        /// Params constructor for Batch Event Proxy
        /// </summary>
        public BatchEventProxy(SimpleServiceDescription eventDescription, IGenericReceiver<U> remoteProxy, ISubscriptionManager<T> subscriptionManager)
        {
            // Shared internal connection manager. It supplies the group id stamped on every
            // outgoing batch.
            _connectionManager = NetworkConnectionManager.InternalInstance;
            _remoteProxy = remoteProxy;
            _subscriptionManager = subscriptionManager;
            // A batch fires when BatchSize events are queued or BatchInterval elapses, whichever
            // comes first. The queue name includes the event type, so each proxy type is
            // distinguishable.
            _batchQueue = new TimedBatchQueue<U>("BatchEventProxyOf_" + typeof(U).Name, eventDescription.BatchInterval, eventDescription.BatchSize, OnBatchReady);
            // Started in the constructor, so events received right after construction are already
            // buffered.
            _batchQueue.Start();
        }

        /// <summary>
        /// Subscribes a client using the callbackService service description for callback.
        /// </summary>
        /// <param name="callbackService">The service description of the client event callback service.</param>
        public void Subscribe(SimpleServiceDescription callbackService)
        {
            _subscriptionManager.Subscribe(callbackService);
        }

        /// <summary>
        /// Unsubscribes a client using the callbackService service description.
        /// </summary>
        /// <param name="callbackService">The service description of the client event callback service.</param>
        public void Unsubscribe(SimpleServiceDescription callbackService)
        {
            _subscriptionManager.Unsubscribe(callbackService);
        }

        /// <summary>
        /// Forwards a batch of events directly to the remote receiver.
        /// </summary>
        public override void BatchReceive(string serviceId, ICollection<U> compoundMessage)
        {
            // Incoming batches skip the local queue and go straight through with the caller's
            // serviceId.
            _remoteProxy.BatchReceive(serviceId, compoundMessage);
        }

        /// <summary>
        /// Queues a single event for batched delivery.
        /// </summary>
        public override void Receive(string serviceId, U message)
        {
            // The serviceId of a single event is dropped. Batched events are re-stamped with the
            // provider group id in OnBatchReady.
            _batchQueue.Enqueue(message);
        }

        /// <summary>
        /// Invoked whenever a batch of events are queued up and ready to be sent to the remote process/machine.
        /// </summary>
        /// <param name="batch">The enumerable collection of events to be sent.</param>
        private void OnBatchReady(IEnumerable<U> batch)
        {
            // The batch is copied into a List because the queue's enumerable may be reused or
            // consumed lazily after this call.
            _remoteProxy.BatchReceive(_connectionManager.RequestEventProviderGroupId<T>(), new List<U>(batch));
        }

        /// <summary>
        /// Disposes the BatchEventProxy
        /// </summary>
        public void Dispose()
        {
            // Only stops the queue timer. The remote proxy and the subscription manager are not
            // disposed here.
            _batchQueue.Stop();
        }
    }
}
