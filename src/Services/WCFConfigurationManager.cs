/*
 * Supplies the settings that this module's WCF endpoints are built from. It reads
 * simpleServiceModelSection from the application config, or the section given through
 * ConfigModelSection when the file has none. It converts that section once with
 * SimpleServiceModelUtility.Convert and caches the result. On each later read, it rewrites the
 * host of the auto-configuration channel URI to RemoteAddress when one is set. Host name, unicast
 * port, mesh, instance id and intervals are loaded lazily on first use and then cached. The
 * Retrieve and Load methods combine these values with per-contract service sections into
 * SimpleServiceDescription objects.
 */
namespace WCFCommunications.Module.Services
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.Configuration;
    using System.Diagnostics;
    using System.Net;
    using System.Net.NetworkInformation;
    using Elneto.Utilities;
    using WCFCommunications.Interface.Biz_Entities;
    using WCFCommunications.Interface.Constants;
    using WCFCommunications.Module.Biz_Entities;
    using WCFCommunications.Module.Constants;

    public class WCFConfigurationManager
    {
        /// <summary>
        /// When set, RemoteAddress replaces the host in the auto-configuration channel URI each
        /// time the section is read.
        /// </summary>
        public string RemoteAddress { get; set; }
        public int MLSExternalForMGCPort { get; set; }
        public int MLSInternalPort { get; set; }
        public int MLSReplyToMGCPort { get; set; }
        /// <summary>
        /// MGCStartReceivePort and MGCEndReceivePort bound the random port search only when start
        /// is below end; otherwise 52140 to 52340 is used.
        /// </summary>
        public int MGCStartReceivePort { get; set; }
        public int MGCEndReceivePort { get; set; }

        public int DefaultUnicastPort
        {
            get
            {
                // -1 marks the port as not loaded yet. The first read chooses a port, possibly a
                // random free one, and later reads reuse it.
                if (-1 == _defaultTcpPort)
                {
                    _defaultTcpPort = LoadDefaultUnicastPort();
                }
                return _defaultTcpPort;
            }
        }

        public string DefaultMesh
        {
            get
            {
                // An empty result also counts as not loaded, so an empty mesh host is looked up
                // again on every read.
                if (String.IsNullOrEmpty(_defaultMesh))
                {
                    _defaultMesh = LoadDefaultMesh();
                }
                return _defaultMesh;
            }
        }

        public string DefaultHostname
        {
            get
            {
                if (String.IsNullOrEmpty(_defaultHost))
                {
                    _defaultHost = LoadDefaultHostName();
                }
                return _defaultHost;
            }
        }
        public static WCFConfigurationManager Default
        {
            get { return defaultManager; }
        }
        public const string SERVICE_MODEL_SECTION_ID = "simpleServiceModelSection";

        private string _defaultMesh, _defaultHost;
        private int _defaultTcpPort = -1;
        private TimeSpan _staleInterval = TimeSpan.Zero;
        private TimeSpan _heartbeatInterval = TimeSpan.Zero;
        private SimpleServiceSection simpleServiceSectionInstance;
        private string _instanceId;
        private SimpleServiceModelSection _configModelSection;

        /// <summary>
        /// Created during type initialization, before any ConfigModelSection can be set.
        /// Configuration is read only on the first call that needs it.
        /// </summary>
        private static WCFConfigurationManager defaultManager = new WCFConfigurationManager();

        public string InstanceId
        {
            get
            {
                // LoadInstanceId makes a new id on every call. Caching it here keeps one id for
                // this manager, so the queue names and endpoint URLs built from it stay
                // consistent.
                if (String.IsNullOrEmpty(_instanceId))
                {
                    _instanceId = LoadInstanceId();
                }
                return _instanceId;
            }
        }

        public TimeSpan HeartbeatInterval
        {
            get
            {
                // GetSimpleServiceModel runs on every read, which also reapplies the RemoteAddress
                // rewrite. A configured interval of zero is never cached, so the section is
                // consulted again each time.
                SimpleServiceSection ssms = GetSimpleServiceModel();
                if (TimeSpan.Zero == _heartbeatInterval)
                {
                    _heartbeatInterval = ssms.HeartbeatInterval;
                }

                return _heartbeatInterval;
            }

        }

        public TimeSpan StaleServiceInterval
        {
            get
            {
                SimpleServiceSection ssms = GetSimpleServiceModel();
                // Caching works as in HeartbeatInterval: a zero value is read from the section
                // again on every access.
                if (TimeSpan.Zero == _staleInterval)
                {
                    _staleInterval = ssms.StaleServiceInterval;
                }

                return _staleInterval;
            }

        }

        public SimpleServiceModelSection ConfigModelSection
        {
            set { _configModelSection = value; }
        }

        public SimpleServiceDescription RetrieveEventDescription(Type contractType, MessageBinding fixedBinding, string fixedGroup)
        {
            SimpleServiceSection ssms = GetSimpleServiceModel();
            // The configured event protocol serves as the binding only when the contract has no
            // configured section and fixedBinding is Unknown.
            MessageBinding binding = ssms.DefaultProtocolEventProvider;

            return RetrieveDescription(contractType, fixedBinding, fixedGroup, binding);
        }

        public SimpleServiceDescription RetrieveEventDescription(ServiceEndpoint endPoint, string instanceID, string hostName, string baseAddress)
        {
            // No configuration is read; the description comes from the endpoint and the identity
            // values passed in.
            SimpleServiceDescription ssd = new SimpleServiceDescription(endPoint)
            {
                InstanceId = instanceID,
                Hostname = hostName,
                BaseAddress = baseAddress
            };
            return ssd;
        }

        public SimpleServiceDescription RetrieveDescription(Type contractType, MessageBinding fixedBinding, string fixedGroup, MessageBinding defaultBinding)
        {
            SimpleServiceSection ssms = GetSimpleServiceModel();

            ContractDescription cd = ContractDescription.GetContract(contractType);
            NetworkServicesSection netSection;
            // A contract configured under its name uses its own section, and fixedBinding and
            // fixedGroup are then ignored. They apply only when the name is missing or mapped to
            // null.
            if ((!ssms.Services.ContainsKey(cd.Name)) || ((netSection = ssms.Services[cd.Name]) == null))
            {
                netSection = new NetworkServicesSection();
                netSection.Name = cd.Name;

                // For example, fixedBinding Unknown with defaultBinding Http gives Http, while any
                // other fixed binding is used as given.
                if (fixedBinding == MessageBinding.Unknown)
                {
                    netSection.Binding = defaultBinding;
                }
                else
                {
                    netSection.Binding = fixedBinding;
                }

                // An empty fixedGroup means the configured default group.
                if (fixedGroup == "")
                {
                    netSection.GroupId = ssms.DefaultGroup;
                }
                else
                {
                    netSection.GroupId = fixedGroup;
                }
            }

            // The same host name and unicast port fill two separate parameter pairs of this
            // constructor.
            SimpleServiceDescription ssd = new SimpleServiceDescription(
                cd,
                netSection.Binding,
                netSection.Address,
                netSection.InternalBinding,
                netSection.InternalAddress,
                netSection.SocketBufferSize,
                netSection.GroupId,
                netSection.MaxConcurrentConnections,
                netSection.ReaderQuotas,
                InstanceId,
                DefaultHostname,
                DefaultUnicastPort,
                DefaultHostname,
                DefaultUnicastPort,
                netSection.HttpGetEnabled,
                netSection.IncludeExceptionDetailInFaults,
                netSection.BaseAddress);

            // simpleServiceSectionInstance is the object GetSimpleServiceModel returned above. A
            // zero timeout leaves the description's own timeouts in place; a non-zero one sets
            // both the receive and send timeouts.
            if (TimeSpan.Zero != simpleServiceSectionInstance.ServerConnectionTimeout)
            {
                ssd.ReceiveTimeout = simpleServiceSectionInstance.ServerConnectionTimeout;
                ssd.SendTimeout = simpleServiceSectionInstance.ServerConnectionTimeout;
            }
            Trace.WriteLine("WcfConfigurationManager.RetrieveDescription(): " + "ssd.ProcessName = " + ssd.ProcessName + ", ssd.ReceiveTimeout.TotalSeconds = " + ssd.ReceiveTimeout.TotalSeconds + ", ssd.SendTimeout.TotalSeconds = " + ssd.SendTimeout.TotalSeconds);

            // Compression, batching, slow-consumer and PGM settings are section-wide and are
            // copied onto every description.
            ssd.UseCompression = ssms.UseCompression;
            ssd.IsAutoBatch = ssms.IsAutoBatch;
            ssd.BatchSize = ssms.BatchSize;
            ssd.BatchInterval = ssms.BatchInterval;
            Trace.WriteLine("Enable slow consumers = " + ssms.EnableSlowConsumerNotification.ToString());
            ssd.EnableSlowConsumerNotification = ssms.EnableSlowConsumerNotification;
            ssd.SlowConsumerLowerBound = ssms.SlowConsumerLowerBound;
            ssd.SlowConsumerQueueRatio = ssms.SlowConsumerRatio;
            ssd.SlowConsumerUpperBound = ssms.SlowConsumerUpperBound;
            ssd.PgmTransmitRate = ssms.PgmTransmitRate;
            ssd.PgmWindowSize = ssms.PgmWindowSize;

            return ssd;
        }

        public IList<SimpleServiceDescription> RetrieveConfigurationListeners()
        {
            SimpleServiceSection ssms = GetSimpleServiceModel();

            List<SimpleServiceDescription> services = new List<SimpleServiceDescription>();
            // A listener is added only when a secondary address was configured. Convert keeps just
            // the first secondary point, so the list holds at most one entry.
            if (ssms.SecondaryConfigurationAddress != string.Empty)
            {
                SimpleServiceDescription meshConfigListen = SimpleServiceDescription.CreateMeshConfigChannelDescription(
                    ssms.SecondaryConfigurationProviderBinding,
                    ssms.SecondaryConfigurationAddress,
                    ssms.SecondaryConfigurationProviderBinding,
                    ssms.SecondaryConfigurationAddress,
                    InstanceId,
                    DefaultHostname,
                    DefaultUnicastPort,
                    ssms.HttpGetEnabled,
                    ssms.IncludeExceptionDetailInFaults,
                    ssms.BaseAddress);
                services.Add(meshConfigListen);
            }

            return services;
        }

        /// <summary>
        /// One auto-configuration channel for each configured override, to be polled by hand.
        /// </summary>
        public IList<SimpleServiceDescription> RetrieveManualConnections()
        {
            SimpleServiceSection ssms = GetSimpleServiceModel();

            List<SimpleServiceDescription> services = new List<SimpleServiceDescription>();
            foreach (NetworkEndpoint endpoint in ssms.Overrides)
            {
                // The binding name stored by Convert is parsed back here; a name that is not a
                // MessageBinding member makes Enum.Parse throw.
                MessageBinding binding = (MessageBinding)Enum.Parse(typeof(MessageBinding), endpoint.Binding);
                services.Add(SimpleServiceDescription.CreateMeshConfigChannelDescription(
                    binding, endpoint.Address, binding, endpoint.Address, InstanceId, DefaultHostname, DefaultUnicastPort,
                    ssms.HttpGetEnabled, ssms.IncludeExceptionDetailInFaults, ssms.BaseAddress));
            }

            return services;
        }

        public TimeSpan PollInterval
        {
            get { return GetSimpleServiceModel().PollInterval; }
        }

        public string LoadDefaultMesh()
        {
            SimpleServiceSection ssms = GetSimpleServiceModel();

            // The URI already carries the RemoteAddress rewrite from GetSimpleServiceModel, so the
            // mesh host follows it.
            Uri mesh = ElnetoUtils.ConstructUri(ssms.AutoConfigurationChannelUri);

            return mesh.Host;
        }

        public int LoadDefaultUnicastPort()
        {
            int uPort = 0;

            SimpleServiceSection ssms = GetSimpleServiceModel();

            // A configured port of 0 means a free port is picked at random from the receive range.
            uPort = Convert.ToInt32(ssms.DefaultPort);
            if (0 == uPort)
            {
                uPort = LoadAvailablePort();
            }

            return uPort;
        }

        public string LoadDefaultHostName()
        {
            string hostName = null;

            SimpleServiceSection ssms = GetSimpleServiceModel();

            hostName = ssms.Hostname;
            // Falls back from the configured host name to the first IPv4 address, and then to the
            // machine name.
            if (string.IsNullOrEmpty(hostName))
            {
                hostName = Common.GetFirstIpv4Address();
                if (string.IsNullOrEmpty(hostName))
                {
                    hostName = Environment.MachineName;
                }
            }

            return hostName;
        }

        public SimpleServiceDescription LoadAutoConfigUniEndpoint(string remoteServer, bool isAutoConfigHost)
        {
            SimpleServiceSection ssms = GetSimpleServiceModel();
            bool httpGetEnabled = ssms.HttpGetEnabled;
            bool includeExceptionDetailInFaults = ssms.IncludeExceptionDetailInFaults;
            string baseAddress = ssms.BaseAddress;

            string ip = Common.GetIpAddressForUniEndpoint(remoteServer);
            // The auto-configuration host uses the shared default port; any other process gets a
            // free port picked at random from the receive range.
            int port = (isAutoConfigHost) ? DefaultUnicastPort : LoadAvailablePort();

            string url = string.Format("{0}://{1}:{2}/{3}_{4}", AutoConnectionConstants.AUTO_CONFIG_UNI_PROTOCOL, ip, port, "AutoReply", InstanceId);

            // The URL carries the chosen port, while the unicast port argument of the description
            // is still DefaultUnicastPort.
            return SimpleServiceDescription.CreateTargetedConfigChannelDescription(
                ElnetoUtils.ConstructUri(url).ToString(),
                InstanceId,
                DefaultHostname,
                DefaultUnicastPort,
                httpGetEnabled,
                includeExceptionDetailInFaults,
                baseAddress);
        }

        public SimpleServiceDescription LoadAutoConfigMultiEndpoint()
        {
            SimpleServiceSection ssms = GetSimpleServiceModel();

            MessageBinding binding = ssms.AutoConfigurationChannelBinding;
            // The mesh URI reflects the RemoteAddress rewrite done in GetSimpleServiceModel.
            Uri mesh = ElnetoUtils.ConstructUri(ssms.AutoConfigurationChannelUri);
            bool httpGetEnabled = ssms.HttpGetEnabled;
            bool includeExceptionDetailInFaults = ssms.IncludeExceptionDetailInFaults;
            string baseAddress = ssms.BaseAddress;
            bool isAutoConfigHost = ssms.IsAutoConfigHost;


            return SimpleServiceDescription.CreateMeshConfigChannelDescription(
                binding,
                mesh.ToString(),
                binding,
                mesh.ToString(),
                InstanceId,
                DefaultHostname,
                DefaultUnicastPort,
                httpGetEnabled,
                includeExceptionDetailInFaults,
                baseAddress,
                isAutoConfigHost);
        }

        public string LoadInstanceId()
        {
            // Joining the process name with a new GUID gives two processes with the same name
            // different ids; every call returns a new id.
            return "Instance_" + Process.GetCurrentProcess().ProcessName + "_" + Guid.NewGuid();
        }

        public void VerifyDefaultBinding()
        {
            // Reads the section the same way as GetSimpleServiceModel, but without caching or the
            // address rewrite.
            SimpleServiceModelSection ssms = (SimpleServiceModelSection)ConfigurationManager.GetSection(SERVICE_MODEL_SECTION_ID);
            if (null == ssms && null != _configModelSection)
            {
                ssms = _configModelSection;
            }
            SimpleServiceModelUtility.VerifyDefaultMessageBinding(ssms);
        }

        public static int GetSendPortNumber(string serviceName)
        {
            // 52125 is returned when the lookup finds no port properties or throws; any exception
            // is swallowed.
            int iPort = 52125;
            try
            {
                PortProperties portProp = NetworkUtils.GetPortForService(serviceName);
                if (null != portProp)
                {
                    iPort = portProp.StartSendPort;
                }
            }
            catch (Exception)
            {
            }

            return iPort;
        }

        public static int GetReceivePortNumber(string serviceName, bool start)
        {
            int iPort = 0;
            // The defaults are 52140 for the start and 52340 for the end, the same range
            // LoadAvailablePort falls back on.
            if (start)
            {
                iPort = 52140;
            }
            else
            {
                iPort = 52340;
            }

            try
            {
                PortProperties portProp = NetworkUtils.GetPortForService(serviceName);
                if (null != portProp)
                {
                    if (start)
                    {
                        iPort = portProp.StartReceivePort;
                    }
                    else
                    {
                        iPort = portProp.EndReceivePort;
                    }
                }
            }
            catch (Exception)
            {
            }

            return iPort;
        }

        private int LoadAvailablePort()
        {
            int uPort = 0;

            try
            {
                bool isPortInUse;
                // Draws random ports and repeats until a draw matches no active TCP listener.
                do
                {
                    isPortInUse = false;

                    int beginRange = 52140, endRange = 52340;
                    if (MGCStartReceivePort < MGCEndReceivePort)
                    {
                        beginRange = MGCStartReceivePort;
                        endRange = MGCEndReceivePort;
                    }
                    // Random.Next excludes its upper bound, so with the defaults the port lies
                    // between 52140 and 52339.
                    uPort = new Random().Next(beginRange, endRange);

                    IPGlobalProperties ipgp = IPGlobalProperties.GetIPGlobalProperties();
                    IPEndPoint[] listeners = ipgp.GetActiveTcpListeners();
                    foreach (IPEndPoint p in listeners)
                    {
                        if (p.Port == uPort)
                        {
                            isPortInUse = true;
                        }
                    }

                } while (isPortInUse);
            }
            catch (ArgumentOutOfRangeException)
            {
                // On ArgumentOutOfRangeException the fixed auto-config port is used in place of a
                // random one.
                NetworkDiagnosticsManager.Instance.LogError(NetworkDiagnosticsSource.Internal, "Unable to scan list of open ports; falling back on default port: {0}", AutoConnectionConstants.AUTO_CONFIG_UNI_PORT);
                uPort = AutoConnectionConstants.AUTO_CONFIG_UNI_PORT;
            }

            return uPort;
        }

        private NetworkServicesSection GetNetworkServicesSection(SimpleServiceModelSection ssms)
        {
            NetworkServicesSection netSection = new NetworkServicesSection();

            foreach (SimpleServiceModelConfigElement elem in ssms.Services)
            {
                netSection.Address = elem.Address;
                netSection.Binding = elem.Binding;
                netSection.GroupId = elem.GroupId;
                netSection.InternalAddress = elem.InternalAddress;
                netSection.InternalBinding = elem.InternalBinding;
                netSection.MaxConcurrentConnections = elem.MaxConcurrentConnections;
                netSection.ReaderQuotas = elem.ReaderQuotas;
                netSection.SocketBufferSize = elem.SocketBufferSize;
            }

            return netSection;
        }

        internal SimpleServiceDescription RetrieveDescription(Type contractType, MessageBinding messageBinding, string fixedGroup)
        {
            // Callers that give no default binding get Http. MulticastQueueEventProxy passes
            // Unknown, so it gets Http when its contract has no configured section.
            return RetrieveDescription(contractType, messageBinding, fixedGroup, MessageBinding.Http);
        }

        private SimpleServiceSection GetSimpleServiceModel()
        {
            string autoCfgChannelUri;

            // Built once. The config file section takes precedence, and ConfigModelSection is used
            // only when the file has none, so it must be set before the first read for it to take
            // effect.
            if (null == simpleServiceSectionInstance)
            {
                SimpleServiceModelSection ssms = (SimpleServiceModelSection)ConfigurationManager.GetSection(SERVICE_MODEL_SECTION_ID);
                if (null == ssms && null != _configModelSection)
                {
                    ssms = _configModelSection;
                }
                simpleServiceSectionInstance = SimpleServiceModelUtility.Convert(ssms);

            }

            // The rewrite runs on every call, so a RemoteAddress set after the first read still
            // applies.
            autoCfgChannelUri = simpleServiceSectionInstance.AutoConfigurationChannelUri;
            ChangeIPAddress(RemoteAddress, ref autoCfgChannelUri);
            simpleServiceSectionInstance.AutoConfigurationChannelUri = autoCfgChannelUri;

            return simpleServiceSectionInstance;
        }

        internal void ChangeIPAddress(string address, ref string url)
        {
            int schemeEnd;
            if (!string.IsNullOrEmpty(address))
            {
                // A URL that already contains the address anywhere is left unchanged.
                if (!url.Contains(address))
                {
                    schemeEnd = url.IndexOf("://");
                    int pathStart = url.IndexOf("/", schemeEnd + 3);
                    // A URI with no path ends its host part at its end.
                    if (pathStart < 0)
                    {
                        pathStart = url.Length;
                    }
                    var hostAndPort = url.Substring(schemeEnd + 3, pathStart - schemeEnd - 3);
                    var hostParts = hostAndPort.Split(new char[] {':'});
                    // Only the host part is replaced; the same text may stand in the path.
                    url = url.Substring(0, schemeEnd + 3) + RemoteAddress + url.Substring(schemeEnd + 3 + hostParts[0].Length);
                }
            }
        }
    }
}
