/*
 * Enumerations and fixed values shared across the library; several members are aliases that share
 * a value with another member, so comparisons treat them as the same case.
 */
using System;

namespace WCFCommunications.Interface.Constants
{
    /// <summary>
    /// None is Unknown under another name, value 0; Http through MsmqToSubscriber follow as 1 to 5.
    /// </summary>
    public enum MessageBinding
    {
        Unknown = 0,
        None = Unknown,
        Http,
        Https,
        NetTcp,
        Json,
        MsmqToSubscriber
    }

    public enum ServiceMessageModel
    {
        Simplex = 0,
        Duplex,
        EventModel,
        Multicast
    }

    /// <summary>
    /// Only two values: Connected and Available are 0, the other three names are 1, so a test
    /// against Unavailable also matches Disconnected.
    /// </summary>
    public enum ConnectionStatus
    {
        Connected = 0,
        NotConnected,
        Disconnected = NotConnected,
        Available = Connected,
        Unavailable = NotConnected
    }

    public enum ServiceStatus
    {
        Healthy = 0,
        Degraded,
        Failed
    }

    public enum Severity
    {
        Error,
        Warning,
        Information
    }

    public static class SimpleServiceModelConfigurationConstants
    {
        /// <summary>
        /// These two equal the serverConnectionTimeout and pollInterval defaults declared on
        /// SimpleServiceModelSection.
        /// </summary>
        public static readonly TimeSpan DefaultConnectionTimeout = TimeSpan.FromMinutes(1);

        public static readonly TimeSpan DEFAULT_POLL_INTERVAL = TimeSpan.FromSeconds(30);
    }
}

namespace WCFCommunications.Interface.Biz_Entities
{
    /// <summary>
    /// The three diagnostics trace sources; the other names are aliases of them.
    /// </summary>
    public enum NetworkDiagnosticsSource
    {
        GeneralNetworking = 0,
        NetworkDiscovery,
        NetworkEventManagement,
        /// <summary>
        /// Because aliases share values, a switch cannot list an alias and its target as separate
        /// case labels.
        /// </summary>
        AutoServer = NetworkDiscovery,
        ClientMode = NetworkDiscovery,
        Faults = GeneralNetworking,
        General = GeneralNetworking,
        Information = GeneralNetworking,
        Internal = GeneralNetworking,
        ResourceManager = GeneralNetworking,
        WCF = GeneralNetworking
    }
}
