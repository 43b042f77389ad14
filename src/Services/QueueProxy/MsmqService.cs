/*
 * Carries events over MSMQ to IGenericReceiver handlers and sends them onward the same way. A
 * single message travels as an XML string. MulticastQueueEventProxy wraps the service id and data
 * in ReceiveParameters, serializes them with DataContractSerializer and hands the text to a remote
 * IMsmqReceiver proxy. On the receiving side, ReadParameters turns the text back into
 * ReceiveParameters and the receiver passes the id and body to its handler. A batch message
 * carries ReceiveParameters with a collection body directly and skips the string step.
 * MsmqReceiver builds a fresh handler per call, while MsmqSingleReceiver forwards every call to
 * the one handler given at construction.
 */
namespace WCFCommunications.Module.Services.QueueProxy
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.MsmqIntegration;
    using System.Text;
    using System.Xml;
    using WCFCommunications.Interface.Biz_Entities;
    using WCFCommunications.Interface.Biz_Entities.Queue;
    using WCFCommunications.Interface.Constants;
    using WCFCommunications.Interface.Services;

    /// <summary>
    /// Builds a new TService for every message and every batch.
    /// </summary>
    public class MsmqReceiver<TEventData, TService> : IMsmqReceiver<TEventData> where TService : IGenericReceiver<TEventData>, new()
    {
        /// <summary>
        /// ReadParameters is shared with MsmqSingleReceiver, so both receivers expect the same XML
        /// layout.
        /// </summary>
        public void OnReceipt(MsmqMessage<string> message)
        {
            ReceiveParameters<TEventData> receiveParameters = MsmqSingleReceiver<TEventData>.ReadParameters(message);
            // The new() constraint allows this per-call construction, so no handler state carries
            // over from one message to the next.
            TService proxy = new TService();
            proxy.Receive(receiveParameters.Id, receiveParameters.Body);
        }

        public void OnBatchReceipt(MsmqMessage<ReceiveParameters<ICollection<TEventData>>> message)
        {
            TService proxy = new TService();
            proxy.BatchReceive(message.Body.Id, message.Body.Body);
        }
    }

    /// <summary>
    /// Single instance mode keeps one service object, so the handler passed to the constructor
    /// serves every incoming message.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class MsmqSingleReceiver<T> : IMsmqReceiver<T>
    {
        IGenericReceiver<T> _singleton;

        public MsmqSingleReceiver(IGenericReceiver<T> clientHandler)
        {
            _singleton = clientHandler;
        }

        public void OnReceipt(MsmqMessage<string> message)
        {
            ReceiveParameters<T> receiveParameters = ReadParameters(message);
            _singleton.Receive(receiveParameters.Id, receiveParameters.Body);
        }

        /// <summary>
        /// The body must be XML in the form MulticastQueueEventProxy.Receive writes; text that does
        /// not match makes ReadObject throw.
        /// </summary>
        internal static ReceiveParameters<T> ReadParameters(MsmqMessage<string> message)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(ReceiveParameters<T>));
            XmlReader reader = XmlReader.Create(new StringReader(message.Body));
            return (ReceiveParameters<T>)serializer.ReadObject(reader);
        }

        public void OnBatchReceipt(MsmqMessage<ReceiveParameters<ICollection<T>>> message)
        {
            _singleton.BatchReceive(message.Body.Id, message.Body.Body);
        }
    }

    internal class MulticastQueueEventProxy<T, M> : GenericReceiver<M>, ISubscriptionManager<T>
    {
        private IMsmqReceiver<M> _remoteProxy;
        NetworkConnectionManager _connectionManager = NetworkConnectionManager.InternalInstance;

        /// <summary>
        /// The description is looked up for the IGenericReceiver&lt;M&gt; contract with no fixed
        /// binding or group, so configured or default settings apply. Its contract name is then
        /// switched to IMsmqReceiver&lt;M&gt; so that the proxy speaks the queue contract.
        /// </summary>
        public MulticastQueueEventProxy()
        {
            SimpleServiceDescription description = WCFConfigurationManager.Default.RetrieveDescription(typeof(IGenericReceiver<M>), MessageBinding.Unknown, "");
            description.ContractTypeFullyQualifiedName = typeof(IMsmqReceiver<M>).AssemblyQualifiedName;
            _remoteProxy = _connectionManager.CreatePrivateEventProxy<IMsmqReceiver<M>>(description);
        }

        public void Subscribe(SimpleServiceDescription callbackService)
        {
        }

        public void Unsubscribe(SimpleServiceDescription callbackService)
        {
        }

        public void Clear()
        {
        }

        public override void Receive(string serviceId, M message)
        {
            ReceiveParameters<M> receiveParams = new ReceiveParameters<M>(serviceId, message);
            // byte and byte[] are declared as known types so that message data of those types can
            // be written.
            DataContractSerializer serializer = new DataContractSerializer(typeof(ReceiveParameters<M>), new Type[] { typeof(byte), typeof(byte[]) });
            StringBuilder stringBuilder = new StringBuilder();
            XmlWriter xmlWriter = XmlWriter.Create(stringBuilder);
            serializer.WriteObject(xmlWriter, receiveParams);
            // Flush pushes buffered output into the StringBuilder; without it, ToString could
            // return incomplete XML.
            xmlWriter.Flush();
            _remoteProxy.OnReceipt(new MsmqMessage<string>(stringBuilder.ToString()));
        }
    }
}
