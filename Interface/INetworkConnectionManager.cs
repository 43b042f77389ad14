/*
 * Declares what callers do with the connection manager: host services and event handlers, start
 * with an optional logger and trace flag, request channels and event providers typed by their
 * service contract, register callbacks and status, fault and heartbeat handlers, and stop. Group
 * ids and connection timeouts appear as optional overload parameters throughout.
 */
using System;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Interface.Constants;
using WCFCommunications.Interface.Services;

namespace WCFCommunications.Interface.Providers
{
    /// <summary>
    /// The connection manager as a caller sees it: configure, add services and handlers, start,
    /// request services and event providers, stop.
    /// </summary>
    public interface INetworkConnectionManager
    {
        /// <summary>
        /// Raised with a HeartbeatMessage, the same type FireHeartbeatEvent takes.
        /// </summary>
        event HeartbeatMessageHandler OnServiceHeartbeat;

        string RemoteAddress { get; set; }
        int MLSExternalForMGCPort { get; set; }
        int MLSInternalPort { get; set; }
        int MLSReplyToMGCPort { get; set; }
        SimpleServiceDescription PrimaryReplyAddress { get; }
        bool IfReestablishConnectionOnFault { get; set; }

        void Start();
        void Start(INetworkDiagnosticsLogging logger);
        void Start(INetworkDiagnosticsLogging logger, bool traceEnabled);
        void Stop();
        void Stop(bool closeAllServices);

        /// <summary>
        /// Takes a SimpleServiceModelSection whose properties and collections were filled in code.
        /// </summary>
        void ManuallyReigsterConfigSection(SimpleServiceModelSection ssms);
        /// <summary>
        /// Overloads differ in how the implementation is given: a message model and type to create,
        /// a ready singleton, or a contract with a fixed binding or a fixed group.
        /// </summary>
        void AddService(ServiceMessageModel model, Type implementationType);
        void AddService(object singleton, Type implementationType);
        void AddService<TServiceContract, TServiceImplementation>(TServiceImplementation singleton);
        void AddService<TServiceImplementation>(ServiceMessageModel model);
        void AddService<TServiceContract>(ServiceMessageModel model, MessageBinding fixedBinding);
        void AddService<TServiceContract, TServiceImplementation>(TServiceImplementation singleton, string fixedGroup);

        /// <summary>
        /// Returns a channel typed as the contract TChannel; the other overloads add a group id, a
        /// connection timeout, or both.
        /// </summary>
        TChannel RequestService<TChannel>() where TChannel : class;
        TChannel RequestService<TChannel>(string groupId) where TChannel : class;
        TChannel RequestService<TChannel>(string groupId, TimeSpan aConnTimeout) where TChannel : class;
        TChannel RequestService<TChannel>(TimeSpan aConnTimeout) where TChannel : class;
        TServiceContract RequestEventProvider<TServiceContract>() where TServiceContract : class;
        string RequestEventProviderGroupId<TServiceContract>() where TServiceContract : class;
        string RequestGroupId<TServiceContract>() where TServiceContract : class;

        /// <summary>
        /// Either a ready singleton handler or only the implementation type.
        /// </summary>
        void AddEventHandler<TEventServiceContract, THandlerImplementation>(THandlerImplementation singleton);
        void AddEventHandler<TEventServiceContract, THandlerImplementation>();

        /// <summary>
        /// Callbacks can be named by generic contract type or by a Type object, with the
        /// overwritable flag passed as given.
        /// </summary>
        void RegisterCallback<TChannel>(object callbackImplementation);
        void RegisterCallback<TChannel>(object callbackImplementation, bool overwritable);
        void RegisterCallback(Type callbackType, object callbackImplementation);
        void RegisterCallback(Type callbackType, object callbackImplementation, bool overwritable);
        void RegisterGlobalServiceChangeHandler(EventHandler<ServiceStatusEventArgs> handler);
        void RegisterServiceChangeHandler<TChannel>(EventHandler<ServiceStatusEventArgs> handler);
        /// <summary>
        /// Handlers receive NetworkFaultEventArgs with a message type and group id, the same two
        /// values FireNetworkFaultEvent takes as type argument and parameter.
        /// </summary>
        void RegisterNetworkFaultHandler<TMessage>(EventHandler<NetworkFaultEventArgs> handler);
        /// <summary>
        /// RetrieveDelegateHandler takes the same delegate type as its type argument.
        /// </summary>
        void RegisterDelegate<TDelegate>(TDelegate handler);
        TDelegate RetrieveDelegateHandler<TDelegate>();

        void SetServiceStatus(ServiceStatus status);
        void EnablePerformanceCounters();
        string GetContractName(Type contractType);
        void FireHeartbeatEvent(HeartbeatMessage heartbeatMessage);
        void FireNetworkFaultEvent<TMessage>(string groupId);
    }
}
