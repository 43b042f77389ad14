/*
 * Copies the configuration section read from the config file into the plain SimpleServiceSection
 * object that the rest of the module works with. Convert maps the top-level settings one to one
 * and turns enum values, such as the bindings and the default port, into strings. It then copies
 * the override endpoints, the first secondary configuration point and each named service.
 * WCFConfigurationManager calls Convert once and caches the result.
 */
namespace WCFCommunications.Module.Services
{
    using WCFCommunications.Interface.Biz_Entities;

    public static class SimpleServiceModelUtility
    {
        private const string Protocol_NetTcp = "net.tcp://";
        private const string Protocol_Http = "http://";

        public static SimpleServiceSection Convert(SimpleServiceModelSection ssms)
        {
            // Enum-typed settings are stored as their names through ToString, and the port as its
            // decimal text. WCFConfigurationManager later parses DefaultPort back with
            // Convert.ToInt32 and the override bindings back with Enum.Parse.
            SimpleServiceSection newSsm = new SimpleServiceSection()
            {
                AutoConfigurationChannelUri = ssms.AutoConfigurationChannelUri,                
                AutoConfigurationInstanceId = ssms.AutoConfigurationInstanceId,
                AutoConfigurationChannelBinding = ssms.AutoConfigurationChannelBinding,
                DefaultEventProtocol = ssms.AutoConfigurationDefaultEventBinding.ToString(),
                DefaultGroup = ssms.AutoConfigurationDefaultGroupId,
                DefaultPort = ssms.AutoConfigurationDefaultPort.ToString(),
                DefaultProtocol = ssms.AutoConfigurationDefaultBinding.ToString(),
                HeartbeatInterval = ssms.HeartbeatInterval,
                Hostname = ssms.Hostname,                
                ServerConnectionTimeout = ssms.ServerConnectionTimeout,
                PollInterval = ssms.PollInterval,
                StaleServiceInterval = ssms.StaleServiceInterval,
                HttpGetEnabled = ssms.HttpGetEnabled,
                IncludeExceptionDetailInFaults = ssms.IncludeExceptionDetailInFaults,
                BaseAddress = ssms.BaseAddress,
                IsAutoConfigHost = ssms.IsAutoConfigHost,
                UseCompression = ssms.UseCompression,
                IsAutoBatch = ssms.IsAutoBatch,
                BatchSize = ssms.BatchSize,
                BatchInterval = ssms.BatchInterval,
            };

            // Each override becomes one NetworkEndpoint. RetrieveManualConnections later turns
            // each of them into an auto-configuration channel description.
            foreach (ServiceProviderElement ep in ssms.Overrides)
            {
                NetworkEndpoint newEp = new NetworkEndpoint();
                newEp.Address = ep.ProviderAddress;
                newEp.Binding = ep.ProviderBinding.ToString();
                newEp.EndpointName = ep.ProviderName;
                newSsm.Overrides.Add(newEp);
            }
            // The loop exits after its first pass, so only the first secondary configuration point
            // is kept. When there is none, the secondary fields are not set here.
            foreach (ServiceProviderElement ep in ssms.SecondaryConfigurationPoints)
            {
                newSsm.SecondaryConfigurationAddress = ep.ProviderAddress;
                newSsm.SecondaryConfigurationBinding = ep.ProviderBinding.ToString();
                newSsm.SecondaryConfigurationName = ep.ProviderName;
                break;
            }

            foreach (SimpleServiceModelConfigElement elem in ssms.Services)
            {
                NetworkServicesSection newSvc = new NetworkServicesSection();

                newSvc.Address = elem.Address;
                newSvc.Binding = elem.Binding;
                newSvc.GroupId = elem.GroupId;
                newSvc.InternalAddress = elem.InternalAddress;
                newSvc.InternalBinding = elem.InternalBinding;
                newSvc.MaxConcurrentConnections = elem.MaxConcurrentConnections;
                newSvc.ReaderQuotas = elem.ReaderQuotas;
                newSvc.SocketBufferSize = elem.SocketBufferSize;
                newSvc.HttpGetEnabled = elem.HttpGetEnabled;
                newSvc.IncludeExceptionDetailInFaults = elem.IncludeExceptionDetailInFaults;
                // Each service gets the section-wide BaseAddress rather than one of its own.
                newSvc.BaseAddress = newSsm.BaseAddress;

                // Services are keyed by element name; RetrieveDescription looks them up by the WCF
                // contract name, so the two must match for a configured section to be used.
                newSsm.Services.Add(elem.Name, newSvc);
            }

            return newSsm;
        }

        public static void VerifyDefaultMessageBinding(SimpleServiceModelSection ssms)
        {
            int iIndex = ssms.AutoConfigurationChannelUri.IndexOf(Protocol_Http);

            foreach (SimpleServiceModelConfigElement elem in ssms.Services)
            {
                iIndex = elem.Address.IndexOf(Protocol_Http);
                if (0 == iIndex)
                {
                    return;
                }
            }
        }
    }
}
