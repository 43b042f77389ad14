/*
 * Builds, compares and converts the description of a service endpoint passed between processes.
 * Descriptions come from service settings, from an existing WCF ServiceEndpoint, or from the two
 * factory methods for the configuration channels, all chaining through the private constructor
 * that records this machine, process and default timeouts. A missing address is generated from
 * binding, host, port, contract name and instance id. ToExternalEndpoint and ToInternalEndpoint
 * turn a description back into a ServiceEndpoint, choosing a WCF binding from MessageBinding and
 * applying timeouts, buffer size and reader quotas.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.MsmqIntegration;
using System.Xml;
using WCFCommunications.Interface.Constants;
using WCFCommunications.Interface.Services;

namespace WCFCommunications.Interface.Biz_Entities
{
    /// <summary>
    /// Describes one service endpoint: its contract, its external and internal addresses and
    /// bindings, the process that provides it, and its channel and event settings. Descriptions
    /// are equal when contract and address are equal.
    /// </summary>
    [DataContract]
    public class SimpleServiceDescription
    {
        [DataMember] public string Address { get; set; }
        [DataMember] public string InternalAddress { get; set; }
        [DataMember] public MessageBinding Binding { get; set; }
        [DataMember] public MessageBinding InternalBinding { get; set; }
        [DataMember] public string ContractTypeFullyQualifiedName { get; set; }
        [DataMember] public string ContractTypeName { get; set; }

        [DataMember] public string GroupId { get; set; }
        [DataMember] public string InstanceId { get; set; }
        [DataMember] public string Hostname { get; set; }
        [DataMember] public string MachineName { get; set; }
        [DataMember] public string ProcessName { get; set; }
        [DataMember] public ServiceMessageModel Model { get; set; }
        [DataMember] public ConnectionStatus Status { get; set; }
        [DataMember] public string[] ProviderAddresses { get; set; }
        [DataMember] public bool DiagnosticService { get; set; }
        [DataMember] public bool IsAutoConfigHost { get; set; }

        [DataMember] public TimeSpan ReceiveTimeout { get; set; }
        [DataMember] public TimeSpan SendTimeout { get; set; }
        [DataMember] public int MaxConcurrentConnections { get; set; }
        [DataMember] public int SocketBufferSize { get; set; }
        /// <summary>
        /// Not a data member, so on a received description this is null and its bindings keep the
        /// default reader quotas.
        /// </summary>
        public XmlDictionaryReaderQuotasElement ReaderQuotas { get; set; }
        [DataMember] public bool HttpGetEnabled { get; set; }
        [DataMember] public bool IncludeExceptionDetailInFaults { get; set; }
        [DataMember] public string BaseAddress { get; set; }

        [DataMember] public bool UseCompression { get; set; }
        [DataMember] public bool IsAutoBatch { get; set; }
        [DataMember] public int BatchSize { get; set; }
        [DataMember] public TimeSpan BatchInterval { get; set; }
        [DataMember] public bool EnableSlowConsumerNotification { get; set; }
        [DataMember] public int SlowConsumerLowerBound { get; set; }
        [DataMember] public double SlowConsumerQueueRatio { get; set; }
        [DataMember] public int SlowConsumerUpperBound { get; set; }
        [DataMember] public int PgmTransmitRate { get; set; }
        [DataMember] public int PgmWindowSize { get; set; }
        [DataMember] public int? MaxPending { get; set; }
        [DataMember] public int? Threshold { get; set; }
        /// <summary>
        /// Also not serialized; only local code sees this handler, and DeepClone shares it.
        /// </summary>
        public EventHandler OnBelowThreshold { get; set; }

        /// <summary>
        /// Every constructor runs this first. Machine and process names are the current process's,
        /// but as data members a received description carries the sender's values, since
        /// deserialization doesn't run constructors.
        /// </summary>
        private SimpleServiceDescription()
        {
            MachineName = Environment.MachineName;
            ProcessName = Process.GetCurrentProcess().ProcessName;
            SendTimeout = TimeSpan.FromMinutes(1);
            ReceiveTimeout = TimeSpan.FromMinutes(10);
        }

        private SimpleServiceDescription(Type contractType, MessageBinding binding, string address, MessageBinding internalBinding,
            string internalAddress, string instanceId, string hostname, int port, string internalHostname, int internalPort,
            bool httpGetEnabled, bool includeExceptionDetailInFaults, string baseAddress)
            : this()
        {
            // GetContract throws if the type isn't a service contract. ContractTypeName and
            // InstanceId are set before the addresses because MakeAddress reads them.
            ContractDescription contract = ContractDescription.GetContract(contractType);
            ContractTypeFullyQualifiedName = contractType.AssemblyQualifiedName;
            ContractTypeName = contract.Name;
            InstanceId = instanceId;
            Binding = binding;
            // An Unknown (or None) internal binding means the internal side uses the external
            // binding.
            InternalBinding = internalBinding == MessageBinding.Unknown ? binding : internalBinding;
            Address = string.IsNullOrEmpty(address) ? MakeAddress(Binding, hostname, port) : address;
            InternalAddress = string.IsNullOrEmpty(internalAddress) ? MakeAddress(InternalBinding, internalHostname, internalPort) : internalAddress;
            // Only the external hostname is stored.
            Hostname = hostname;
            HttpGetEnabled = httpGetEnabled;
            IncludeExceptionDetailInFaults = includeExceptionDetailInFaults;
            BaseAddress = baseAddress;
        }

        public SimpleServiceDescription(ContractDescription contract, MessageBinding binding, string address, MessageBinding internalBinding,
            string internalAddress, int socketBufferSize, string groupId, int maxConcurrentConnections, XmlDictionaryReaderQuotasElement readerQuotas,
            string instanceId, string hostname, int port, string internalHostname, int internalPort,
            bool httpGetEnabled, bool includeExceptionDetailInFaults, string baseAddress)
            : this(contract.ContractType, binding, address, internalBinding, internalAddress, instanceId, hostname, port,
                internalHostname, internalPort, httpGetEnabled, includeExceptionDetailInFaults, baseAddress)
        {
            // The contract's type went to the private constructor, which reads the contract
            // description again from it; these per-service settings are added after.
            SocketBufferSize = socketBufferSize;
            GroupId = groupId;
            MaxConcurrentConnections = maxConcurrentConnections;
            ReaderQuotas = readerQuotas;
        }

        public SimpleServiceDescription(ServiceEndpoint endpoint)
            : this()
        {
            ContractTypeFullyQualifiedName = endpoint.Contract.ContractType.AssemblyQualifiedName;
            ContractTypeName = endpoint.Contract.Name;
            // Contract, address and binding all come from the endpoint, and the internal side is
            // set the same as the external side; GroupId and InstanceId stay unset.
            Address = InternalAddress = endpoint.Address.Uri.ToString();
            // A binding other than NetTcp, MsmqIntegration or BasicHttp maps to Unknown.
            Binding = InternalBinding = ToMessageBinding(endpoint.Binding);
        }

        public static SimpleServiceDescription CreateMeshConfigChannelDescription(MessageBinding binding, string address,
            MessageBinding internalBinding, string internalAddress, string instanceId, string hostname, int port,
            bool httpGetEnabled, bool includeExceptionDetailInFaults, string baseAddress, bool isAutoConfigHost = false)
        {
            // Uses the same hostname and port for both sides, so with empty addresses and matching
            // bindings the internal address equals the external one.
            return new SimpleServiceDescription(typeof(IAutoConnectable), binding, address, internalBinding, internalAddress,
                instanceId, hostname, port, hostname, port, httpGetEnabled, includeExceptionDetailInFaults, baseAddress)
            {
                IsAutoConfigHost = isAutoConfigHost
            };
        }

        public static SimpleServiceDescription CreateTargetedConfigChannelDescription(string url, string instanceId, string hostname,
            int port, bool httpGetEnabled, bool includeExceptionDetailInFaults, string baseAddress)
        {
            // NetTcp on both sides, which supports the duplex callback this contract declares; an
            // empty url yields a generated net.tcp address.
            return new SimpleServiceDescription(typeof(IAutoConnectableReceiver), MessageBinding.NetTcp, url, MessageBinding.NetTcp, url,
                instanceId, hostname, port, hostname, port, httpGetEnabled, includeExceptionDetailInFaults, baseAddress);
        }

        /// <summary>
        /// The address with its port moved to the first one, from port upward, that no active TCP
        /// listener uses.
        /// </summary>
        public static string GenerateHttpAddress(string address, int port)
        {
            // Takes one snapshot of active listeners: port 8080 with 8080 and 8081 in use becomes
            // 8082.
            var used = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(p => p.Port).ToList();
            while (used.Contains(port))
            {
                port++;
            }

            return new UriBuilder(address) { Port = port }.Uri.ToString().TrimEnd('/');
        }

        public ServiceEndpoint ToExternalEndpoint()
        {
            // Throws if the contract type can't be loaded.
            return ToExternalEndpoint(true);
        }

        /// <summary>
        /// With allowAdd false, a contract type that does not load in this process gives null
        /// instead of an error.
        /// </summary>
        public ServiceEndpoint ToExternalEndpoint(bool allowAdd)
        {
            return ToEndpoint(Binding, Address, allowAdd);
        }

        public ServiceEndpoint ToInternalEndpoint()
        {
            // Always throws when the contract type can't be loaded in this process.
            return ToEndpoint(InternalBinding, InternalAddress, true);
        }

        public SimpleServiceDescription DeepClone()
        {
            // MemberwiseClone copies fields shallowly; the provider address array is copied so
            // editing its entries in the clone leaves the original alone, while ReaderQuotas and
            // OnBelowThreshold stay shared.
            var clone = (SimpleServiceDescription)MemberwiseClone();
            clone.ProviderAddresses = ProviderAddresses == null ? null : (string[])ProviderAddresses.Clone();
            return clone;
        }

        public override bool Equals(object obj)
        {
            var other = obj as SimpleServiceDescription;
            // Only contract and external address count: the same service at the same address with
            // another status, group or instance is equal, and the internal address is ignored.
            return other != null && other.ContractTypeFullyQualifiedName == ContractTypeFullyQualifiedName && other.Address == Address;
        }

        public override int GetHashCode()
        {
            // Nulls hash as empty strings, consistent with Equals.
            return (ContractTypeFullyQualifiedName ?? "").GetHashCode() ^ (Address ?? "").GetHashCode();
        }

        public override string ToString()
        {
            return ContractTypeName + " @ " + Address;
        }

        private ServiceEndpoint ToEndpoint(MessageBinding messageBinding, string address, bool allowAdd)
        {
            // Passing false makes GetType return null for an unloadable type instead of throwing,
            // so allowAdd decides between null and the exception below.
            Type contractType = Type.GetType(ContractTypeFullyQualifiedName, false);
            if (contractType == null)
            {
                if (!allowAdd)
                {
                    return null;
                }
                throw new InvalidOperationException("Contract type not found in this process: " + ContractTypeFullyQualifiedName);
            }

            System.ServiceModel.Channels.Binding binding = CreateBinding(messageBinding);
            // The description's timeouts apply to every binding kind, MSMQ included.
            binding.SendTimeout = SendTimeout;
            binding.ReceiveTimeout = ReceiveTimeout;
            return new ServiceEndpoint(ContractDescription.GetContract(contractType), binding, new EndpointAddress(address));
        }

        private System.ServiceModel.Channels.Binding CreateBinding(MessageBinding messageBinding)
        {
            switch (messageBinding)
            {
                case MessageBinding.Http:
                case MessageBinding.Json:
                case MessageBinding.Https:
                    // Http, Json and Https all use BasicHttpBinding; only Https turns on transport
                    // security.
                    var http = new BasicHttpBinding(messageBinding == MessageBinding.Https ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
                    ApplyQuotas(http.ReaderQuotas);
                    // Both limits get the same value because WCF requires them equal for buffered
                    // transfers; at 0 the binding's own limits stay.
                    if (SocketBufferSize > 0)
                    {
                        http.MaxBufferSize = SocketBufferSize;
                        http.MaxReceivedMessageSize = SocketBufferSize;
                    }
                    return http;
                case MessageBinding.NetTcp:
                    var tcp = new NetTcpBinding(SecurityMode.None);
                    ApplyQuotas(tcp.ReaderQuotas);
                    if (SocketBufferSize > 0)
                    {
                        tcp.MaxBufferSize = SocketBufferSize;
                        tcp.MaxReceivedMessageSize = SocketBufferSize;
                    }
                    return tcp;
                // The MSMQ binding gets no quotas or buffer sizes.
                case MessageBinding.MsmqToSubscriber:
                    return new MsmqIntegrationBinding(MsmqIntegrationSecurityMode.None);
                // Unknown, and None as its alias, have no binding and throw.
                default:
                    throw new ArgumentException("No binding for " + messageBinding);
            }
        }

        private void ApplyQuotas(XmlDictionaryReaderQuotas quotas)
        {
            // No quotas element, as on a received description, leaves the binding defaults.
            if (ReaderQuotas == null)
            {
                return;
            }
            // Each quota overrides only when above 0, so a value left at 0 keeps the binding's
            // default.
            if (ReaderQuotas.MaxDepth > 0) quotas.MaxDepth = ReaderQuotas.MaxDepth;
            if (ReaderQuotas.MaxStringContentLength > 0) quotas.MaxStringContentLength = ReaderQuotas.MaxStringContentLength;
            if (ReaderQuotas.MaxArrayLength > 0) quotas.MaxArrayLength = ReaderQuotas.MaxArrayLength;
            if (ReaderQuotas.MaxBytesPerRead > 0) quotas.MaxBytesPerRead = ReaderQuotas.MaxBytesPerRead;
            if (ReaderQuotas.MaxNameTableCharCount > 0) quotas.MaxNameTableCharCount = ReaderQuotas.MaxNameTableCharCount;
        }

        private static MessageBinding ToMessageBinding(System.ServiceModel.Channels.Binding binding)
        {
            // Checked in this order; an https BasicHttpBinding maps back to Https and a plain one
            // to Http, so a Json description never round-trips as Json.
            if (binding is NetTcpBinding) return MessageBinding.NetTcp;
            if (binding is MsmqIntegrationBinding) return MessageBinding.MsmqToSubscriber;
            var http = binding as BasicHttpBinding;
            if (http != null) return http.Security.Mode == BasicHttpSecurityMode.Transport ? MessageBinding.Https : MessageBinding.Http;
            return MessageBinding.Unknown;
        }

        private string MakeAddress(MessageBinding binding, string hostname, int port)
        {
            // NetTcp, Https and MsmqToSubscriber get their own schemes; Http, Json and anything
            // else get http.
            string scheme = binding == MessageBinding.NetTcp ? "net.tcp"
                : binding == MessageBinding.Https ? "https"
                : binding == MessageBinding.MsmqToSubscriber ? "net.msmq" : "http";
            // The path is contract name then instance id; a null instance id leaves an empty last
            // segment.
            return string.Format("{0}://{1}:{2}/{3}/{4}", scheme, hostname, port, ContractTypeName, InstanceId);
        }
    }
}
