/*
 * Defines the library's configuration surface. SimpleServiceModelSection and its element
 * collections map XML attributes and child lists onto typed properties through the
 * ConfigurationElement property bag, with defaults declared on the attributes, and the same
 * classes can be filled in code instead of from the file. SimpleServiceSection,
 * NetworkServicesSection and NetworkEndpoint are plain objects holding the flattened settings,
 * some bindings kept as strings and parsed back on read. Each ConfigurationProperty name must
 * match the string key its getter and setter use, since both go through the base class indexer.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel.Configuration;
using WCFCommunications.Interface.Constants;

namespace WCFCommunications.Interface.Biz_Entities
{
    /// <summary>
    /// The application configuration section "simpleServiceModelSection"; it can also be built in
    /// code and handed to the connection manager.
    /// </summary>
    public class SimpleServiceModelSection : ConfigurationSection
    {
        /// <summary>
        /// Used when the attribute is absent: a net.tcp address on the local machine, matching the
        /// NetTcp default of autoConfigurationChannelBinding below.
        /// </summary>
        [ConfigurationProperty("autoConfigurationChannelUri", DefaultValue = "net.tcp://localhost:52128/AutoConfiguration")]
        public string AutoConfigurationChannelUri { get { return (string)this["autoConfigurationChannelUri"]; } set { this["autoConfigurationChannelUri"] = value; } }

        /// <summary>
        /// No DefaultValue is declared, so an absent attribute yields the configuration system's
        /// own default for a string rather than a value chosen here.
        /// </summary>
        [ConfigurationProperty("autoConfigurationInstanceId")]
        public string AutoConfigurationInstanceId { get { return (string)this["autoConfigurationInstanceId"]; } set { this["autoConfigurationInstanceId"] = value; } }

        /// <summary>
        /// Enum attributes are written by MessageBinding member name, such as
        /// autoConfigurationChannelBinding="NetTcp"; None and Unknown share value 0, so either name
        /// reads back as the same value.
        /// </summary>
        [ConfigurationProperty("autoConfigurationChannelBinding", DefaultValue = MessageBinding.NetTcp)]
        public MessageBinding AutoConfigurationChannelBinding { get { return (MessageBinding)this["autoConfigurationChannelBinding"]; } set { this["autoConfigurationChannelBinding"] = value; } }

        /// <summary>
        /// Two separate defaults, one for event providers and one for other services, and both
        /// start at Http.
        /// </summary>
        [ConfigurationProperty("autoConfigurationDefaultEventBinding", DefaultValue = MessageBinding.Http)]
        public MessageBinding AutoConfigurationDefaultEventBinding { get { return (MessageBinding)this["autoConfigurationDefaultEventBinding"]; } set { this["autoConfigurationDefaultEventBinding"] = value; } }

        [ConfigurationProperty("autoConfigurationDefaultBinding", DefaultValue = MessageBinding.Http)]
        public MessageBinding AutoConfigurationDefaultBinding { get { return (MessageBinding)this["autoConfigurationDefaultBinding"]; } set { this["autoConfigurationDefaultBinding"] = value; } }

        /// <summary>
        /// Empty by default, the same default a service entry's own groupId has.
        /// </summary>
        [ConfigurationProperty("autoConfigurationDefaultGroupId", DefaultValue = "")]
        public string AutoConfigurationDefaultGroupId { get { return (string)this["autoConfigurationDefaultGroupId"]; } set { this["autoConfigurationDefaultGroupId"] = value; } }

        /// <summary>
        /// An int here, while SimpleServiceSection.DefaultPort is a string; 0 when the attribute is
        /// absent.
        /// </summary>
        [ConfigurationProperty("autoConfigurationDefaultPort", DefaultValue = 0)]
        public int AutoConfigurationDefaultPort { get { return (int)this["autoConfigurationDefaultPort"]; } set { this["autoConfigurationDefaultPort"] = value; } }

        /// <summary>
        /// TimeSpan defaults are given as hh:mm:ss text and converted by the configuration system,
        /// so "00:00:30" reads as 30 seconds; this one defaults to zero.
        /// </summary>
        [ConfigurationProperty("heartbeatInterval", DefaultValue = "00:00:00")]
        public TimeSpan HeartbeatInterval { get { return (TimeSpan)this["heartbeatInterval"]; } set { this["heartbeatInterval"] = value; } }

        /// <summary>
        /// One minute by default, equal to
        /// SimpleServiceModelConfigurationConstants.DefaultConnectionTimeout; keep the two in step
        /// when changing either.
        /// </summary>
        [ConfigurationProperty("serverConnectionTimeout", DefaultValue = "00:01:00")]
        public TimeSpan ServerConnectionTimeout { get { return (TimeSpan)this["serverConnectionTimeout"]; } set { this["serverConnectionTimeout"] = value; } }

        /// <summary>
        /// 30 seconds by default, equal to
        /// SimpleServiceModelConfigurationConstants.DEFAULT_POLL_INTERVAL.
        /// </summary>
        [ConfigurationProperty("pollInterval", DefaultValue = "00:00:30")]
        public TimeSpan PollInterval { get { return (TimeSpan)this["pollInterval"]; } set { this["pollInterval"] = value; } }

        [ConfigurationProperty("staleServiceInterval", DefaultValue = "00:00:00")]
        public TimeSpan StaleServiceInterval { get { return (TimeSpan)this["staleServiceInterval"]; } set { this["staleServiceInterval"] = value; } }

        /// <summary>
        /// Hostname and baseAddress declare no default.
        /// </summary>
        [ConfigurationProperty("hostname")]
        public string Hostname { get { return (string)this["hostname"]; } set { this["hostname"] = value; } }

        [ConfigurationProperty("baseAddress")]
        public string BaseAddress { get { return (string)this["baseAddress"]; } set { this["baseAddress"] = value; } }

        /// <summary>
        /// Section-wide flags; each service entry also carries its own httpGetEnabled and
        /// includeExceptionDetailInFaults.
        /// </summary>
        [ConfigurationProperty("httpGetEnabled", DefaultValue = false)]
        public bool HttpGetEnabled { get { return (bool)this["httpGetEnabled"]; } set { this["httpGetEnabled"] = value; } }

        [ConfigurationProperty("includeExceptionDetailInFaults", DefaultValue = false)]
        public bool IncludeExceptionDetailInFaults { get { return (bool)this["includeExceptionDetailInFaults"]; } set { this["includeExceptionDetailInFaults"] = value; } }

        [ConfigurationProperty("isAutoConfigHost", DefaultValue = false)]
        public bool IsAutoConfigHost { get { return (bool)this["isAutoConfigHost"]; } set { this["isAutoConfigHost"] = value; } }

        [ConfigurationProperty("useCompression", DefaultValue = false)]
        public bool UseCompression { get { return (bool)this["useCompression"]; } set { this["useCompression"] = value; } }

        /// <summary>
        /// Batching is off, and batch size and interval are zero, unless set.
        /// </summary>
        [ConfigurationProperty("isAutoBatch", DefaultValue = false)]
        public bool IsAutoBatch { get { return (bool)this["isAutoBatch"]; } set { this["isAutoBatch"] = value; } }

        [ConfigurationProperty("batchSize", DefaultValue = 0)]
        public int BatchSize { get { return (int)this["batchSize"]; } set { this["batchSize"] = value; } }

        [ConfigurationProperty("batchInterval", DefaultValue = "00:00:00")]
        public TimeSpan BatchInterval { get { return (TimeSpan)this["batchInterval"]; } set { this["batchInterval"] = value; } }

        /// <summary>
        /// No setter: the collection instance belongs to the section, and code that builds the
        /// section fills it through the collection's Add.
        /// </summary>
        [ConfigurationProperty("services")]
        public SimpleServiceModelConfigElementCollection Services { get { return (SimpleServiceModelConfigElementCollection)this["services"]; } }

        /// <summary>
        /// Overrides and secondaryConfigurationPoints share one element type and differ only in
        /// their attribute name.
        /// </summary>
        [ConfigurationProperty("overrides")]
        public ServiceProviderElementCollection Overrides { get { return (ServiceProviderElementCollection)this["overrides"]; } }

        [ConfigurationProperty("secondaryConfigurationPoints")]
        public ServiceProviderElementCollection SecondaryConfigurationPoints { get { return (ServiceProviderElementCollection)this["secondaryConfigurationPoints"]; } }
    }

    /// <summary>
    /// One service entry, named after its contract.
    /// </summary>
    public class SimpleServiceModelConfigElement : ConfigurationElement
    {
        /// <summary>
        /// The required key: an entry without name fails when the section is loaded, and the
        /// element collection indexes entries by it.
        /// </summary>
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name { get { return (string)this["name"]; } set { this["name"] = value; } }

        [ConfigurationProperty("address", DefaultValue = "")]
        public string Address { get { return (string)this["address"]; } set { this["address"] = value; } }

        /// <summary>
        /// External binding defaults to Http.
        /// </summary>
        [ConfigurationProperty("binding", DefaultValue = MessageBinding.Http)]
        public MessageBinding Binding { get { return (MessageBinding)this["binding"]; } set { this["binding"] = value; } }

        /// <summary>
        /// Unknown by default; SimpleServiceDescription takes an Unknown internal binding to mean
        /// the external binding serves both sides.
        /// </summary>
        [ConfigurationProperty("internalBinding", DefaultValue = MessageBinding.Unknown)]
        public MessageBinding InternalBinding { get { return (MessageBinding)this["internalBinding"]; } set { this["internalBinding"] = value; } }

        [ConfigurationProperty("groupId", DefaultValue = "")]
        public string GroupId { get { return (string)this["groupId"]; } set { this["groupId"] = value; } }

        /// <summary>
        /// Empty by default; SimpleServiceDescription generates an address from binding, hostname,
        /// port, contract name and instance id when handed an empty one.
        /// </summary>
        [ConfigurationProperty("internalAddress", DefaultValue = "")]
        public string InternalAddress { get { return (string)this["internalAddress"]; } set { this["internalAddress"] = value; } }

        [ConfigurationProperty("maxConcurrentConnections", DefaultValue = 0)]
        public int MaxConcurrentConnections { get { return (int)this["maxConcurrentConnections"]; } set { this["maxConcurrentConnections"] = value; } }

        /// <summary>
        /// WCF's own reader quota element; a quota left at 0 keeps the binding's default, because
        /// ApplyQuotas copies only values above 0.
        /// </summary>
        [ConfigurationProperty("readerQuotas")]
        public XmlDictionaryReaderQuotasElement ReaderQuotas { get { return (XmlDictionaryReaderQuotasElement)this["readerQuotas"]; } }

        /// <summary>
        /// 0 by default; SimpleServiceDescription.CreateBinding changes buffer and message size
        /// limits only when this is above 0.
        /// </summary>
        [ConfigurationProperty("socketBufferSize", DefaultValue = 0)]
        public int SocketBufferSize { get { return (int)this["socketBufferSize"]; } set { this["socketBufferSize"] = value; } }

        /// <summary>
        /// Per-service versions of the section-wide flags of the same names.
        /// </summary>
        [ConfigurationProperty("httpGetEnabled", DefaultValue = false)]
        public bool HttpGetEnabled { get { return (bool)this["httpGetEnabled"]; } set { this["httpGetEnabled"] = value; } }

        [ConfigurationProperty("includeExceptionDetailInFaults", DefaultValue = false)]
        public bool IncludeExceptionDetailInFaults { get { return (bool)this["includeExceptionDetailInFaults"]; } set { this["includeExceptionDetailInFaults"] = value; } }
    }

    /// <summary>
    /// Another process's auto-configuration channel: an override to poll, or an extra listener.
    /// </summary>
    public class ServiceProviderElement : ConfigurationElement
    {
        [ConfigurationProperty("providerName", IsRequired = true, IsKey = true)]
        public string ProviderName { get { return (string)this["providerName"]; } set { this["providerName"] = value; } }

        /// <summary>
        /// Required like providerName, so an entry without an address fails on load.
        /// </summary>
        [ConfigurationProperty("providerAddress", IsRequired = true)]
        public string ProviderAddress { get { return (string)this["providerAddress"]; } set { this["providerAddress"] = value; } }

        /// <summary>
        /// Defaults to NetTcp, the same default as the section's own
        /// autoConfigurationChannelBinding.
        /// </summary>
        [ConfigurationProperty("providerBinding", DefaultValue = MessageBinding.NetTcp)]
        public MessageBinding ProviderBinding { get { return (MessageBinding)this["providerBinding"]; } set { this["providerBinding"] = value; } }
    }

    /// <summary>
    /// Element collection keyed by service name; Add wraps the protected BaseAdd so entries can be
    /// added from code, and in the file entries appear as add elements since no other item name is
    /// set.
    /// </summary>
    public class SimpleServiceModelConfigElementCollection : ConfigurationElementCollection
    {
        public void Add(SimpleServiceModelConfigElement element)
        {
            BaseAdd(element);
        }

        /// <summary>
        /// Called by the base collection for each entry it reads, to get an empty element to fill.
        /// </summary>
        protected override ConfigurationElement CreateNewElement()
        {
            return new SimpleServiceModelConfigElement();
        }

        /// <summary>
        /// The key the base collection uses to find and compare entries; the cast fails if an
        /// element of another type was added.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((SimpleServiceModelConfigElement)element).Name;
        }
    }

    /// <summary>
    /// Same pattern as the services collection, keyed by ProviderName instead.
    /// </summary>
    public class ServiceProviderElementCollection : ConfigurationElementCollection
    {
        public void Add(ServiceProviderElement element)
        {
            BaseAdd(element);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new ServiceProviderElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ServiceProviderElement)element).ProviderName;
        }
    }

    /// <summary>
    /// The flat settings the module reads, converted from SimpleServiceModelSection. Bindings are
    /// kept as strings and read back as MessageBinding.
    /// </summary>
    public class SimpleServiceSection
    {
        /// <summary>
        /// Starts with an empty secondary address and empty Services and Overrides containers, so
        /// callers can add to them at once; the string bindings stay null until set.
        /// </summary>
        public SimpleServiceSection()
        {
            SecondaryConfigurationAddress = string.Empty;
            Services = new Dictionary<string, NetworkServicesSection>();
            Overrides = new List<NetworkEndpoint>();
        }

        public string AutoConfigurationChannelUri { get; set; }
        public string AutoConfigurationInstanceId { get; set; }
        public MessageBinding AutoConfigurationChannelBinding { get; set; }
        /// <summary>
        /// Bindings and port are held as strings; DefaultEventProtocol is read back as a
        /// MessageBinding through DefaultProtocolEventProvider.
        /// </summary>
        public string DefaultEventProtocol { get; set; }
        public string DefaultGroup { get; set; }
        public string DefaultPort { get; set; }
        public string DefaultProtocol { get; set; }
        public TimeSpan HeartbeatInterval { get; set; }
        public string Hostname { get; set; }
        public TimeSpan ServerConnectionTimeout { get; set; }
        public TimeSpan PollInterval { get; set; }
        public TimeSpan StaleServiceInterval { get; set; }
        public bool HttpGetEnabled { get; set; }
        public bool IncludeExceptionDetailInFaults { get; set; }
        public string BaseAddress { get; set; }
        public bool IsAutoConfigHost { get; set; }
        public string SecondaryConfigurationAddress { get; set; }
        public string SecondaryConfigurationBinding { get; set; }
        public string SecondaryConfigurationName { get; set; }
        /// <summary>
        /// The setters are private, so these stay the containers made by the constructor and
        /// callers fill them in place.
        /// </summary>
        public IDictionary<string, NetworkServicesSection> Services { get; private set; }
        public IList<NetworkEndpoint> Overrides { get; private set; }

        public bool UseCompression { get; set; }
        public bool IsAutoBatch { get; set; }
        public int BatchSize { get; set; }
        public TimeSpan BatchInterval { get; set; }
        public bool EnableSlowConsumerNotification { get; set; }
        public int SlowConsumerLowerBound { get; set; }
        public double SlowConsumerRatio { get; set; }
        public int SlowConsumerUpperBound { get; set; }
        public int PgmTransmitRate { get; set; }
        public int PgmWindowSize { get; set; }

        /// <summary>
        /// Parses DefaultEventProtocol by member name on every read: "NetTcp" gives
        /// MessageBinding.NetTcp, and "None" gives the value 0 shared with Unknown; a null string
        /// throws ArgumentNullException and an unknown name throws ArgumentException.
        /// </summary>
        public MessageBinding DefaultProtocolEventProvider
        {
            get { return (MessageBinding)Enum.Parse(typeof(MessageBinding), DefaultEventProtocol); }
        }

        /// <summary>
        /// Same parsing for SecondaryConfigurationBinding, which the constructor leaves null, so
        /// reading this before that string is set throws.
        /// </summary>
        public MessageBinding SecondaryConfigurationProviderBinding
        {
            get { return (MessageBinding)Enum.Parse(typeof(MessageBinding), SecondaryConfigurationBinding); }
        }
    }

    /// <summary>
    /// Settings of one service: the fields of a service entry plus BaseAddress, with bindings
    /// already as MessageBinding values.
    /// </summary>
    public class NetworkServicesSection
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public MessageBinding Binding { get; set; }
        public string GroupId { get; set; }
        public string InternalAddress { get; set; }
        public MessageBinding InternalBinding { get; set; }
        public int MaxConcurrentConnections { get; set; }
        public XmlDictionaryReaderQuotasElement ReaderQuotas { get; set; }
        public int SocketBufferSize { get; set; }
        public bool HttpGetEnabled { get; set; }
        public bool IncludeExceptionDetailInFaults { get; set; }
        public string BaseAddress { get; set; }
    }

    /// <summary>
    /// One provider endpoint as held in SimpleServiceSection.Overrides, its binding kept as a
    /// string.
    /// </summary>
    public class NetworkEndpoint
    {
        public string Address { get; set; }
        public string Binding { get; set; }
        public string EndpointName { get; set; }
    }
}
