/*
 * Helpers for the queue-based event path. They name a private MSMQ queue per process instance and
 * event type, create that queue on demand with a multicast address, and return the format-name URI
 * that endpoints bind to. Two factory methods choose the receiver wrapper: one builds a handler
 * per message, the other shares a given handler. IsQueueType tells whether a service uses the MSMQ
 * subscriber binding.
 */
namespace WCFCommunications.Module.Services.QueueProxy
{
    using System;
    using System.Messaging;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using Elneto.Utilities;
    using WCFCommunications.Interface.Biz_Entities;
    using WCFCommunications.Interface.Services;

    internal static class QueueOperations
    {
        private static void CreateQueue(string internalName, string externalName)
        {
            // An existing queue is left as it is, so its multicast address is not updated when
            // externalName changes.
            if (!MessageQueue.Exists(internalName))
            {
                using (MessageQueue queue = MessageQueue.Create(internalName))
                {
                    Uri uri = ElnetoUtils.ConstructUri(externalName);
                    // Only the AbsolutePath of the external URI is stored as the multicast
                    // address.
                    queue.MulticastAddress = uri.AbsolutePath;
                }
            }
        }

        internal static Uri HandleQueueRequest<T>(WCFConfigurationManager configurationManager, string externalName)
        {
            string internalName = GetQueueName<T>(configurationManager);
            CreateQueue(internalName, externalName);
            // The result is a direct format name built from the private queue path, not a public
            // queue name.
            return ElnetoUtils.ConstructUri("msmq.formatname:DIRECT=OS:" + internalName);
        }

        internal static string GetQueueName<T>(WCFConfigurationManager configurationManager)
        {
            // For example, host srv1, instance id Instance_app_x and event type Quote give
            // srv1\private$\Instance_app_x_Quote, so each process instance and event type gets its
            // own private queue.
            return configurationManager.DefaultHostname + "\\private$\\" + configurationManager.InstanceId + "_" + typeof(T).Name;
        }

        internal static IMsmqReceiver<TEventData> CreateQueueReceiverWrapper<TEventData, TService>() where TService : IGenericReceiver<TEventData>, new()
        {
            return new MsmqReceiver<TEventData, TService>();
        }

        internal static IMsmqReceiver<TEventData> CreateQueueReceiverWrapper<TEventData>(IGenericReceiver<TEventData> singletonReceiver)
        {
            return new MsmqSingleReceiver<TEventData>(singletonReceiver);
        }

        internal static bool IsQueueType(SimpleServiceDescription service)
        {
            return service.Binding == Interface.Constants.MessageBinding.MsmqToSubscriber;
        }
    }
}
