/*
 * Messages and event arguments passed between processes and raised to local handlers.
 * HeartbeatMessage is a data contract carrying a process's provided and wanted service
 * descriptions with its intervals, instance id and status; the two event argument classes report a
 * service's connection change, or a network fault by message type and group.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WCFCommunications.Interface.Constants;

namespace WCFCommunications.Interface.Biz_Entities
{
    public delegate void HeartbeatMessageHandler(object sender, HeartbeatMessage message);

    public delegate bool CanBroadcast();

    /// <summary>
    /// What one process tells its peers on each beat: the services it provides, the ones it wants,
    /// its intervals, its instance and its status.
    /// </summary>
    [DataContract]
    public class HeartbeatMessage
    {
        /// <summary>
        /// The data contract serializer writes these private fields, so the wire form uses the
        /// concrete List and Dictionary while the properties expose interfaces.
        /// </summary>
        [DataMember] private List<SimpleServiceDescription> _livingServices;
        [DataMember] private Dictionary<string, SimpleServiceDescription> _desiredServices;

        public HeartbeatMessage(ICollection<SimpleServiceDescription> livingServices, IDictionary<string, SimpleServiceDescription> desiredServices,
            TimeSpan heartbeatInterval, TimeSpan staleServiceInterval, string instanceId, ServiceStatus status)
        {
            // Copies both collections so later changes by the caller don't alter a built message;
            // a null collection stays null rather than becoming empty.
            _livingServices = livingServices == null ? null : new List<SimpleServiceDescription>(livingServices);
            _desiredServices = desiredServices == null ? null : new Dictionary<string, SimpleServiceDescription>(desiredServices);
            HeartbeatInterval = heartbeatInterval;
            StaleServiceInterval = staleServiceInterval;
            InstanceId = instanceId;
            Status = status;
        }

        /// <summary>
        /// Returns the stored list itself, so changes through this property do change the message.
        /// </summary>
        public ICollection<SimpleServiceDescription> LivingServices { get { return _livingServices; } }
        public IDictionary<string, SimpleServiceDescription> DesiredServices { get { return _desiredServices; } }
        /// <summary>
        /// Private setters still take part in serialization, and the serializer fills members
        /// without running the constructor.
        /// </summary>
        [DataMember] public TimeSpan HeartbeatInterval { get; private set; }
        [DataMember] public TimeSpan StaleServiceInterval { get; private set; }
        [DataMember] public string InstanceId { get; private set; }
        [DataMember] public ServiceStatus Status { get; private set; }
    }

    /// <summary>
    /// A service that connected or went away. Two of them are equal when instance, group and
    /// contract are.
    /// </summary>
    public class ServiceStatusEventArgs : EventArgs
    {
        public ServiceStatusEventArgs(string groupId, Type contractType, ConnectionStatus status, ServiceMessageModel messageModel,
            string[] providerAddresses, string processName, string machineName, string instanceId)
        {
            GroupId = groupId;
            ContractType = contractType;
            Status = status;
            MessageModel = messageModel;
            ProviderAddresses = providerAddresses;
            ProcessName = processName;
            MachineName = machineName;
            InstanceId = instanceId;
        }

        public string GroupId { get; private set; }
        public Type ContractType { get; private set; }
        public ConnectionStatus Status { get; private set; }
        public ServiceMessageModel MessageModel { get; private set; }
        public string[] ProviderAddresses { get; private set; }
        public string ProcessName { get; private set; }
        public string MachineName { get; private set; }
        public string InstanceId { get; private set; }

        /// <summary>
        /// Status, model and addresses are left out, so a Connected and a NotConnected event for
        /// the same instance, group and contract compare equal; a set of these keeps one entry per
        /// service.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as ServiceStatusEventArgs;
            return other != null && other.InstanceId == InstanceId && other.GroupId == GroupId && other.ContractType == ContractType;
        }

        public override int GetHashCode()
        {
            // Null fields hash like empty strings, keeping equal objects at equal hashes; two
            // events with null GroupId and the same instance and contract hash the same.
            return (InstanceId ?? "").GetHashCode() ^ (GroupId ?? "").GetHashCode() ^ (ContractType == null ? 0 : ContractType.GetHashCode());
        }
    }

    public class NetworkFaultEventArgs : EventArgs
    {
        public NetworkFaultEventArgs(Type messageType, string groupId)
        {
            MessageType = messageType;
            GroupId = groupId;
        }

        public Type MessageType { get; private set; }
        public string GroupId { get; private set; }
    }
}
