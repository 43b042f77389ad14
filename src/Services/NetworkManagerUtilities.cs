using Elneto.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Interface.Constants;
using WCFCommunications.Interface.Services;
using WCFCommunications.Module.Biz_Entities;
using WCFCommunications.Module.Services.EventProxy;
using WCFCommunications.Module.Services.QueueProxy;


namespace WCFCommunications.Module.Services
{
    /// <summary>
    /// Helps NetworkConnectionManager by provided static methods that
    /// facilitate the creation of service hosts & clients.
    /// </summary>
    internal static class NetworkManagerUtilities
    {
        /// <summary>
        /// Tells NetworkConnectionManager how to create a service host
        /// to deliver an instance of TServiceImplementation over the network.
        /// </summary>
        /// <typeparam name="TServiceImplementation">The class that implements the service to be delivered.</typeparam>
        /// <param name="service">The ServiceDescription that describes the location and behavior characteristics of the network service.</param>
        /// <param name="singleton">The instance of TServiceImplementation that will serve all requests over the network.</param>
        /// <param name="resourceManager">The NetworkResourceManager instance to track the service host in.</param>
        internal static ServiceHost CreateServiceHost<TServiceImplementation>(
            SimpleServiceDescription service, TServiceImplementation singleton,
            NetworkResourceManager resourceManager, bool isExternal)
        {
            // The generic overload only picks the service type from TServiceImplementation and
            // passes no secondary endpoints; the singleton instance is handed to the host as the
            // object that serves every request.
            return CreateServiceHost(typeof(TServiceImplementation), service, singleton, resourceManager, null, isExternal);
        }

        /// <summary>
        /// Tells NetworkConnectionManager how to create a service host
        /// to deliver an instance of a singleton number of a service over the
        /// network.
        /// </summary>
        /// <param name="serviceType">The type of the data contract defining the service.</param>
        /// <param name="serviceDescription">The ServiceDescription instance that describes the location and behavior characteristics of the netowork service.</param>
        /// <param name="singleton">The instance of type T that will serve all requests over the network.</param>
        /// <param name="resourceManager">The NetworkResourceManager instance to track the service host in.</param>
        internal static ServiceHost CreateServiceHost(Type serviceType, SimpleServiceDescription serviceDescription,
            Object singleton, NetworkResourceManager resourceManager, bool isExternal)
        {
            // Same as the overload with secondary descriptions, passing null so that only the
            // primary endpoint is published.
            return CreateServiceHost(serviceType, serviceDescription, singleton, resourceManager, null, isExternal);
        }

        /// <summary>
        /// Builds a host that creates its own service instances from TServiceImplementation rather
        /// than using a supplied object, with no secondary endpoints.
        /// </summary>
        internal static ServiceHost CreateServiceHost<TServiceImplementation>(SimpleServiceDescription serviceDescription, NetworkResourceManager resourceManager, bool isExternal)
        {
            return CreateServiceHost(typeof(TServiceImplementation), serviceDescription, resourceManager, null, isExternal);
        }

        /// <summary>
        /// Publishes the secondary descriptions as extra endpoints on the same host as the primary
        /// one.
        /// </summary>
        internal static ServiceHost CreateServiceHost<TServiceImplementation>(SimpleServiceDescription serviceDescription,
            NetworkResourceManager resourceManager, ICollection<SimpleServiceDescription> secondaryDescriptions, bool isExternal)
        {
            return CreateServiceHost(typeof(TServiceImplementation), serviceDescription, resourceManager, secondaryDescriptions, isExternal);
        }



        /// <summary>
        /// Tells NetworkConnectionManager how to create a service host that
        /// delivers a service via a generically created instance of type T.
        /// </summary>
        /// <param name="serviceType">The data contract type for the service.</param>
        /// <param name="serviceDescription">The ServiceDescription instance that describes the location and behavior characteristics of the network service.</param>
        /// <param name="resourceManager">The NetworkResourceManager instance to track the service host in.</param>
        /// <param name="secondaryDescriptions">Additional endpoints to publish on the same host.</param>
        internal static ServiceHost CreateServiceHost(Type serviceType, SimpleServiceDescription serviceDescription,
            NetworkResourceManager resourceManager, ICollection<SimpleServiceDescription> secondaryDescriptions, bool isExternal)
        {
            ServiceHost host = null;
            // Only HTTP and HTTPS hosts get a base address, so that the metadata and debug
            // behaviors added in OpenHost have an HTTP location to serve from; other bindings rely
            // on the full addresses given to each endpoint.
            if (serviceDescription.InternalBinding == MessageBinding.Http ||
                serviceDescription.InternalBinding == MessageBinding.Https)
            {
                Uri hostBaseAddress = ElnetoUtils.ConstructUri(
                    SimpleServiceDescription.GenerateHttpAddress(
                        String.Format("http://localhost:{0}", NetworkConnectionManager.Instance.MLSInternalPort),
                        NetworkConnectionManager.Instance.MLSInternalPort) + "/Service");
                host = new ServiceHost(serviceType, hostBaseAddress);
            }
            else
            {
                host = new ServiceHost(serviceType);
            }
            // Endpoints, throttling and behaviors must all be added before Open, because a
            // ServiceHost cannot change its description once it is opened.
            OpenHost(host, serviceDescription, secondaryDescriptions, isExternal);

            // A faulted host cannot be reopened, so the handler aborts it, which frees its address,
            // and builds and opens a fresh host with the same arguments. The new host registers its
            // own Faulted handler, which keeps the restart going for later faults too.
            host.Faulted += (e, o) => {
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.WCF, TraceEventType.Warning,
                    "Service {0} @ {1} faulted!", host.Description.Endpoints[0].Contract.Name, serviceDescription.Address);
                host.Abort();
                // The replacement host is registered with the resource manager inside the
                // recursive call, which replaces the faulted host's entry under the same key.
                ServiceHost restartedHost = CreateServiceHost(serviceType, serviceDescription, resourceManager, secondaryDescriptions, isExternal);
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.WCF, TraceEventType.Warning,
                    "Service {0} @ {1} restarted!", restartedHost.Description.Endpoints[0].Contract.Name, serviceDescription.Address);
            };
            // Manage the connection for dispose when shutting down.
            if (serviceDescription.Model == ServiceMessageModel.Multicast)
            {
                // Multicast hosts are tracked by their description and others by contract type, so
                // each entry is replaced when a host for the same key is created again.
                resourceManager.ManageHandler(serviceDescription, host);
            }
            else
            {
                // This key is the contract of the first endpoint, so a host with secondary
                // endpoints is tracked only under its primary contract.
                resourceManager.ManageConnection(host.Description.Endpoints[0].Contract.ContractType, host);
            }
            return host;
        }

        /// <summary>
        /// Tells NetworkConnectionManager how to create a singleton instance of TServiceImplementation
        /// and connect it to the network.
        /// </summary>   
        /// <param name="serviceType">The type implementing the service to be delivered.</param>
        /// <param name="serviceDescription">The ServiceDescription that describes the location and behavior characteristics of the network service.</param>
        /// <param name="singleton">The instance of TImpl that will serve all requests over the network.</param>
        /// <param name="resourceManager">The NetworkResourceManager instance to track the service host in.</param>
        internal static ServiceHost CreateServiceHost(Type serviceType, SimpleServiceDescription serviceDescription,
            Object singleton, NetworkResourceManager resourceManager, ICollection<SimpleServiceDescription> secondaryDescriptions, bool isExternal)
        {
            ServiceHost host = null;
            if (serviceDescription.InternalBinding == MessageBinding.Http ||
                serviceDescription.InternalBinding == MessageBinding.Https)
            {
                Uri hostBaseAddress = ElnetoUtils.ConstructUri(
                    SimpleServiceDescription.GenerateHttpAddress(
                        String.Format("http://localhost:{0}", NetworkConnectionManager.Instance.MLSInternalPort),
                        NetworkConnectionManager.Instance.MLSInternalPort) + "/Service");
                host = new ServiceHost(singleton, hostBaseAddress);
            }
            else
            {
                host = new ServiceHost(singleton);
            }
            // Any host already registered for this description is closed first. This frees its
            // address before the new host opens; otherwise two hosts would try to listen on the
            // same endpoint.
            resourceManager.DisposeHandler(serviceDescription);
            OpenHost(host, serviceDescription, secondaryDescriptions, isExternal);

            // The restart reuses the same singleton object, so any state held in the instance
            // carries over to the replacement host. The faulted host is aborted first.
            host.Faulted += (e, o) => {
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.WCF, TraceEventType.Warning,
                    "Service {0} @ {1} faulted!", host.Description.Endpoints[0].Contract.Name, serviceDescription.Address);
                host.Abort();
                ServiceHost restartedHost = CreateServiceHost(serviceType, serviceDescription, singleton, resourceManager, secondaryDescriptions, isExternal);
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.WCF, TraceEventType.Warning,
                    "Service {0} @ {1} restarted!", restartedHost.Description.Endpoints[0].Contract.Name, serviceDescription.Address);
            };
            // Manage the connection for dispose when shutting down.
            if (serviceDescription.Model == ServiceMessageModel.Multicast)
            {
                resourceManager.ManageHandler(serviceDescription, host);
            }
            else
            {
                resourceManager.ManageConnection(host.Description.Endpoints[0].Contract.ContractType, host);
            }
            return host;
        }

        /// <summary>
        /// Tells NetworkConnectionManager how to create a singleton instance of TServiceImplementation
        /// and connect it to the network.
        /// </summary>   
        /// <typeparam name="TEventData">The data contract of the instance of service handling events.</typeparam>
        /// <param name="serviceType">The type implementing the service to be delivered.</param>
        /// <param name="serviceDescription">The ServiceDescription that describes the location and behavior characteristics of the network service.</param>
        /// <param name="singleton">The instance of TImpl that will serve all requests over the network.</param>
        /// <param name="resourceManager">The NetworkResourceManager instance to track the service host in.</param>
        internal static ServiceHost CreateServiceHost<TEventData>(Type serviceType, SimpleServiceDescription serviceDescription,
            Object singleton, NetworkResourceManager resourceManager, bool isExternal)
        {
            return CreateServiceHost<TEventData>(serviceType, serviceDescription, singleton, resourceManager, null, isExternal);
        }

        /// <summary>
        /// This matches the singleton overload, but on a fault it also raises a network fault event
        /// for TEventData before restarting, so that subscribers learn the group lost its handler.
        /// </summary>
        internal static ServiceHost CreateServiceHost<TEventData>(Type serviceType, SimpleServiceDescription serviceDescription,
            Object singleton, NetworkResourceManager resourceManager, ICollection<SimpleServiceDescription> secondaryDescriptions, bool isExternal)
        {
            Trace.WriteLine("NetworkconnnectionManager CreateServiceHost<" + typeof(TEventData).Name + "> invoked ");
            ServiceHost host = null;
            if (serviceDescription.InternalBinding == MessageBinding.Http ||
                serviceDescription.InternalBinding == MessageBinding.Https)
            {
                Uri hostBaseAddress = ElnetoUtils.ConstructUri(
                    SimpleServiceDescription.GenerateHttpAddress(
                        String.Format("http://localhost:{0}", NetworkConnectionManager.Instance.MLSInternalPort),
                        NetworkConnectionManager.Instance.MLSInternalPort) + "/Service");
                host = new ServiceHost(singleton, hostBaseAddress);
            }
            else
            {
                host = new ServiceHost(singleton);
            }
            // Any earlier handler for this description is closed before the new host opens on the
            // same address.
            resourceManager.DisposeHandler(serviceDescription);
            OpenHost(host, serviceDescription, secondaryDescriptions, isExternal);

            host.Faulted += (e, o) => {
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.WCF, TraceEventType.Warning,
                    "Service {0} @ {1} faulted!", host.Description.Endpoints[0].Contract.Name, serviceDescription.Address);
                host.Abort();
                Trace.WriteLine("NetworkConnnectionManager callback in CreateServiceHost<" + typeof(TEventData).Name + "> invoked ");
                // Errors from the fault event are traced and swallowed so that a failing
                // subscriber cannot stop the host from being restarted.
                try {
                    NetworkConnectionManager.InternalInstance.FireNetworkFaultEvent<TEventData>
                        (serviceDescription.GroupId);
                } catch (Exception e1) { Trace.WriteLine("NetworkConnnectionManager Failed to raise the event " + e1); }
                ServiceHost restartedHost = CreateServiceHost<TEventData>(serviceType, serviceDescription, singleton, resourceManager, secondaryDescriptions, isExternal);
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.WCF, TraceEventType.Warning,
                    "Service {0} @ {1} restarted!", restartedHost.Description.Endpoints[0].Contract.Name, serviceDescription.Address);
            };
            // Manage the connection for dispose when shutting down.
            if (serviceDescription.Model == ServiceMessageModel.Multicast)
            {
                resourceManager.ManageHandler(serviceDescription, host);
            }
            else
            {
                resourceManager.ManageConnection(host.Description.Endpoints[0].Contract.ContractType, host);
            }
            return host;
        }

        private static void OpenHost(ServiceHost host, SimpleServiceDescription serviceDescription,
            ICollection<SimpleServiceDescription> secondaryDescriptions, bool isExternal)
        {
            AddEndpoint(host, serviceDescription, isExternal);
            // A value of zero or less leaves WCF's default session limit in place.
            if (serviceDescription.MaxConcurrentConnections > 0)
            {
                ServiceThrottlingBehavior throttle = new ServiceThrottlingBehavior();
                throttle.MaxConcurrentSessions = serviceDescription.MaxConcurrentConnections;
                host.Description.Behaviors.Add(throttle);
            }

            if (serviceDescription.InternalBinding == MessageBinding.Http ||
                serviceDescription.InternalBinding == MessageBinding.Https)
            {
                ServiceMetadataBehavior metadata = new ServiceMetadataBehavior();
                metadata.HttpGetEnabled = serviceDescription.HttpGetEnabled;
                ServiceDebugBehavior debug = new ServiceDebugBehavior();
                debug.IncludeExceptionDetailInFaults = serviceDescription.IncludeExceptionDetailInFaults;
                // A behavior of the same type may already be on the description, for example from
                // configuration. Adding a second one would make Open throw, so the existing
                // behavior is updated instead.
                if (host.Description.Behaviors.Find<ServiceMetadataBehavior>() == null)
                {
                    host.Description.Behaviors.Add(metadata);
                }
                else
                {
                    host.Description.Behaviors.Find<ServiceMetadataBehavior>().HttpGetEnabled = metadata.HttpGetEnabled;
                }
                if (host.Description.Behaviors.Find<ServiceDebugBehavior>() == null)
                {
                    host.Description.Behaviors.Add(debug);
                }
                else
                {
                    host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = debug.IncludeExceptionDetailInFaults;
                }
            }

            // Secondary endpoints get no throttle or metadata settings of their own; they share
            // the host-wide behaviors set from the primary description.
            if (secondaryDescriptions != null)
            {
                foreach (SimpleServiceDescription endpointDescription in secondaryDescriptions)
                {
                    AddEndpoint(host, endpointDescription, isExternal);
                }
            }

            host.Open();
        }

        private static void AddEndpoint(ServiceHost host, SimpleServiceDescription endpointDescription, bool isExternal)
        {
            ServiceEndpoint endpoint;
            // The isExternal flag picks the endpoint form for every endpoint on the host,
            // including the secondary ones.
            if (isExternal == false)
            {
                endpoint = endpointDescription.ToInternalEndpoint();
            }
            else
            {
                endpoint = endpointDescription.ToExternalEndpoint();
            }
            Type contractType = endpoint.Contract.ContractType;
            // Only the contract, binding and URI are copied onto the host; any behaviors attached
            // to the built endpoint are not carried over.
            host.AddServiceEndpoint(contractType, endpoint.Binding, endpoint.Address.Uri);
            NetworkDiagnosticsManager.Instance.Log("Opening host on " + endpoint.Address.Uri);
        }

        /// <summary>
        /// Creates an instance of TServiceContract that (statically) defines the
        /// contract for a client-side proxy to be used in raising events.
        /// </summary>
        /// <typeparam name="TServiceContract">A static interface defining the service to be called on to raise an event.</typeparam>

        /// <param name="eventDescription">The simple service description that describes the event handling network service's description.</param>
        /// <param name="resourceManager">The NetworkResourceManager to track this request's resources.</param>
        internal static TServiceContract CreateEventServiceProxy<TServiceContract>(
            SimpleServiceDescription eventDescription, NetworkResourceManager resourceManager)
        {
            Trace.WriteLine("CreateEventServiceProxy<T>(...): Type=" + eventDescription.ContractTypeName + " Binding=" + eventDescription.Binding + " Batch=" + eventDescription.IsAutoBatch);
            TServiceContract proxy;
            // Queue transports use a multicast queue proxy and every other binding uses a reliable
            // unicast proxy. In both cases the result is a proxy that implements TServiceContract.
            if (QueueOperations.IsQueueType(eventDescription))
            {
                proxy = UnsafeNetworkManagerUtilities
                        .CreateGenericFlatProxy<TServiceContract>(typeof(MulticastQueueEventProxy<,>));
            }
            else
            {
                proxy = UnsafeNetworkManagerUtilities
                        .CreateGenericFlatProxy<TServiceContract>(typeof(UnicastReliableEventProxy<,>), eventDescription);
            }

            // For auto-batching, the base proxy is wrapped in a batch proxy, so sends go through
            // batching first and then on to the queue or reliable proxy.
            if (eventDescription.IsAutoBatch)
            {
                proxy = UnsafeNetworkManagerUtilities.CreateGenericFlatProxy<TServiceContract>
                    (typeof(BatchEventProxy<,>), eventDescription, proxy, proxy);
            }
            return proxy;
        }

        /// <summary>
        /// Tells NetworkConnectionManager how to create a singleton instance of TReceiver
        /// and connect it to the network.
        /// </summary>   
        /// <typeparam name="TEventData">The data contract of the instance of service handling events.</typeparam>
        /// <param name="eventService">The ServiceDescription that describes the location and behavior characteristics of the network service.</param>
        /// <param name="singleton">The instance of TReceiver that will serve all requests over the network.</param>
        /// <param name="resourceManager">The NetworkResourceManager instance to track the service host in.</param>
        /// <returns>A ServiceHost instance useful for allowing external systems to send events to local event handlers.</returns>
        internal static ServiceHost CreateSingletonEventHandler<TEventData>(SimpleServiceDescription eventService,
            IGenericReceiver<TEventData> singleton, NetworkResourceManager resourceManager, bool isExternal)
        {
            object instance = singleton;
            // A clone is changed here so that the caller's description keeps its contract name and
            // address.
            SimpleServiceDescription clone = eventService.DeepClone();
            // If we've got a Message queue, wrap the receipt of events in type-specific handling logic.
            if (QueueOperations.IsQueueType(eventService))
            {
                // Queue delivery needs a receiver of type IMsmqReceiver, so the singleton is
                // wrapped and the contract name is switched to match the wrapper.
                instance = QueueOperations.CreateQueueReceiverWrapper<TEventData>(singleton);
                clone.ContractTypeFullyQualifiedName = typeof(IMsmqReceiver<TEventData>).AssemblyQualifiedName;
            }
            
            // The internal address is worked out again for the clone before hosting, so queue
            // descriptions resolve to their queue address.
            clone.InternalAddress = GenerateInternalAddress<TEventData>(WCFConfigurationManager.Default, clone).ToString();
            // The host type comes from the instance, which is the wrapper type when the transport
            // is a queue.
            return CreateServiceHost<TEventData>(instance.GetType(), clone, instance, resourceManager, isExternal);
        }

        /// <summary>
        /// Hosts the handler type itself, so every call gets a new handler instance. Reached by
        /// reflection from UnsafeNetworkManagerUtilities.CreateSingleCallEventHandler.
        /// </summary>
        internal static ServiceHost CreateSingleCallEventHandler<TEventData, TService>(SimpleServiceDescription eventService,
            NetworkResourceManager resourceManager) where TService : IGenericReceiver<TEventData>, new()
        {
            SimpleServiceDescription clone = eventService.DeepClone();
            Type serviceType = typeof(TService);
            if (QueueOperations.IsQueueType(eventService))
            {
                serviceType = QueueOperations.CreateQueueReceiverWrapper<TEventData, TService>().GetType();
                clone.ContractTypeFullyQualifiedName = typeof(IMsmqReceiver<TEventData>).AssemblyQualifiedName;
            }

            clone.InternalAddress = GenerateInternalAddress<TEventData>(WCFConfigurationManager.Default, clone).ToString();
            return CreateServiceHost(serviceType, clone, resourceManager, null, false);
        }

        internal static ServiceHost CreateUntypedEventHandler<TEventData>(Type serviceType, SimpleServiceDescription eventService,
            NetworkResourceManager resourceManager)
        {
            return UnsafeNetworkManagerUtilities.CreateSingleCallEventHandler(typeof(TEventData), serviceType, eventService, resourceManager);
        }

        /// <summary>
        /// The changes are made in place on the factory's operation behaviors, and the same factory
        /// is returned; null is returned unchanged. Setting the limit to Int32.MaxValue lifts the
        /// serializer's item cap so large object graphs can be sent.
        /// </summary>
        internal static ChannelFactory<T> SetMaxItemsInObjectGraph<T>(ChannelFactory<T> factory)
        {
            if (factory != null)
            {
                foreach (OperationDescription operation in factory.Endpoint.Contract.Operations)
                {
                    DataContractSerializerOperationBehavior dataContractBehavior =
                        operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                    if (dataContractBehavior != null)
                    {
                        dataContractBehavior.MaxItemsInObjectGraph = Int32.MaxValue;
                    }
                }
            }
            return factory;
        }
        /// <summary>
        /// This is the duplex form of the overload above, with the same in-place change and the
        /// same handling of null.
        /// </summary>
        internal static DuplexChannelFactory<T> SetMaxItemsInObjectGraph<T>(DuplexChannelFactory<T> factory)
        {
            if (factory != null)
            {
                foreach (OperationDescription operation in factory.Endpoint.Contract.Operations)
                {
                    DataContractSerializerOperationBehavior dataContractBehavior =
                        operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                    if (dataContractBehavior != null)
                    {
                        dataContractBehavior.MaxItemsInObjectGraph = Int32.MaxValue;
                    }
                }
            }
            return factory;
        }

        internal static Uri GenerateInternalAddress<T>(WCFConfigurationManager configurationManager, SimpleServiceDescription serviceDescription)
        {
            if (QueueOperations.IsQueueType(serviceDescription))
            {
                return QueueOperations.HandleQueueRequest<T>(configurationManager, serviceDescription.Address);
            }
            else
            {
                return GenerateExternalAddress<T>(configurationManager, serviceDescription);
            }
        }

        internal static Uri GenerateExternalAddress<T>(WCFConfigurationManager configurationManager, SimpleServiceDescription serviceDescription)
        {
            // A multicast address from the configuration is returned as it is, with no host name
            // or instance ID added.
            Uri externalUri = ElnetoUtils.ConstructUri(serviceDescription.Address);
            // Multicast addresses containined in configurations are enough.
            if (IsMulticastAddress(externalUri))
            {
                return externalUri;
            }

            // Public TCP addresses should have contain a port and an instance ID for uniqueness.
            if (serviceDescription.Binding == MessageBinding.NetTcp)
            {
                return ElnetoUtils.ConstructUri(
                    String.Format("{0}://{1}:{2}{3}", externalUri.Scheme, configurationManager.DefaultHostname,
                        configurationManager.DefaultUnicastPort,
                        externalUri.PathAndQuery + "/" + configurationManager.InstanceId));
            }
            else
            {
                return ElnetoUtils.ConstructUri(
                    String.Format("{0}://{1}:{2}{3}", externalUri.Scheme, configurationManager.DefaultHostname,
                        configurationManager.DefaultUnicastPort,
                        externalUri.PathAndQuery + "/" + configurationManager.InstanceId));
            }
        }

        internal static Boolean IsMulticastAddress(Uri address)
        {
            IPAddress multicastAddress;
            // Host names that are not IP literals are never treated as multicast.
            if (!IPAddress.TryParse(address.Host, out multicastAddress))
            {
                return false;
            }
            if (multicastAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                // Determine if they specifed at class D address (between 224.0.0.0 and 239.255.255.255)
                return (multicastAddress.GetAddressBytes()[0] & 240) == 224;
            }
            else
            {
                return multicastAddress.IsIPv6Multicast;
            }
        }

        internal static Boolean IsHostedEventProxy(SimpleServiceDescription eventService)
        {
            // Every transport that is not a queue counts as hosted.
            return (!QueueOperations.IsQueueType(eventService));
        }
    }
}
