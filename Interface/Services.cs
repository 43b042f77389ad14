/*
 * Declares the WCF contracts processes use with each other: a generic receiver for one-way plain,
 * batched and compressed messages, subscription and auto-configuration channels, a heartbeat and
 * an MSMQ receiver, plus two local interfaces for logging and queue size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.MsmqIntegration;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Interface.Biz_Entities.Queue;

namespace WCFCommunications.Interface.Services
{
    [ServiceContract]
    public interface IGenericReceiver<T>
    {
        /// <summary>
        /// One-way operations return once the message is sent, so the sender gets neither a reply
        /// nor a fault from the receiver.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Receive(string serviceId, T message);

        [OperationContract(IsOneWay = true)]
        void BatchReceive(string serviceId, ICollection<T> compoundMessage);

        /// <summary>
        /// Compressed payloads arrive as raw bytes beside the service id.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void CompressedReceive(string serviceId, byte[] message);

        [OperationContract(IsOneWay = true)]
        void CompressedBatchReceive(string serviceId, byte[] message);
    }

    [ServiceContract]
    public interface ISubscriptionManager<T>
    {
        [OperationContract]
        void Subscribe(SimpleServiceDescription callbackService);

        [OperationContract]
        void Unsubscribe(SimpleServiceDescription callbackService);
    }

    [ServiceContract]
    public interface IAutoConnectable
    {
        [OperationContract]
        void OnExternalServerStart(SimpleServiceDescription externalReplyAddress, ICollection<SimpleServiceDescription> services);

        [OperationContract]
        void OnExternalServerManualStart(SimpleServiceDescription externalReplyAddress, ICollection<SimpleServiceDescription> services);

        [OperationContract]
        void OnExternalServerStop(SimpleServiceDescription externalReplyAddress, ICollection<SimpleServiceDescription> services);

        [OperationContract]
        void OnExternalServiceChange(SimpleServiceDescription externalReplyAddress, ICollection<SimpleServiceDescription> services);

        [OperationContract]
        int TestAutoConnector();
    }

    /// <summary>
    /// Naming a callback contract makes this a duplex contract, which needs a duplex-capable
    /// binding; SimpleServiceDescription.CreateTargetedConfigChannelDescription describes it with
    /// NetTcp.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IDummyCallback))]
    public interface IAutoConnectableReceiver
    {
        [OperationContract]
        void OnExternalServiceReply(ICollection<SimpleServiceDescription> services);
    }

    /// <summary>
    /// A single one-way no-op operation, enough to stand as the callback contract above.
    /// </summary>
    [ServiceContract]
    public interface IDummyCallback
    {
        [OperationContract(IsOneWay = true)]
        void NoOp();
    }

    [ServiceContract]
    public interface IHeartbeatService
    {
        [OperationContract(IsOneWay = true)]
        void Heartbeat(HeartbeatMessage heartBeatMessage);
    }

    [ServiceContract]
    public interface IMsmqReceiver<T>
    {
        /// <summary>
        /// Action "*" makes this the operation for any incoming message whose action matches no
        /// other operation of the contract.
        /// </summary>
        [OperationContract(IsOneWay = true, Action = "*")]
        void OnReceipt(MsmqMessage<string> message);

        [OperationContract(IsOneWay = true)]
        void OnBatchReceipt(MsmqMessage<ReceiveParameters<ICollection<T>>> message);
    }

    public interface INetworkDiagnosticsLogging
    {
        /// <summary>
        /// Levels use the standard TraceEventType values.
        /// </summary>
        void WriteLog(string message, TraceEventType level);
    }

    public interface IQueueableEvents
    {
        int QueueSize { get; }
    }
}
