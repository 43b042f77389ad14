/*
 * Keeps WCF communication objects, mostly service hosts, in two tables so they can be closed when
 * replaced or at shutdown: provided services are keyed by contract type, event handlers by their
 * SimpleServiceDescription. Replacing, removing or disposing an entry passes the old object to
 * SafeClose, which starts an asynchronous close, and CloseComplete finishes it, logging any error
 * and aborting on timeout. Objects already in the Faulted state are neither closed nor aborted
 * here. Every access to the event-handler table happens inside a lock on that dictionary.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Text;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Module.Biz_Entities;
using System.Diagnostics;

namespace WCFCommunications.Module.Services
{
    /// <summary>
    /// Manages describable network resources such as service hosts.
    /// </summary>
    internal class NetworkResourceManager : IDisposable
    {
        /// <summary>
        /// The amount of time allowed to close a ICommunictionObject connection.
        /// </summary>
        private static readonly TimeSpan MAX_CLOSE_WAIT = new TimeSpan(0, 0, 0, 0, 10);

        /// <summary>
        /// Provided services are kept one per contract type, so registering a second host for the
        /// same type closes the first and replaces its entry.
        /// </summary>
        private IDictionary<Type, ICommunicationObject> _providedServiceConnections;
        /// <summary>
        /// Keyed by description, so DisposeHandler and ManageHandler find an entry only when
        /// SimpleServiceDescription's Equals and GetHashCode match the stored key.
        /// </summary>
        private IDictionary<SimpleServiceDescription, ICommunicationObject> _eventHandlerConnections;

        public NetworkResourceManager()
        {
            _providedServiceConnections = new Dictionary<Type, ICommunicationObject>();
            _eventHandlerConnections = new Dictionary<SimpleServiceDescription, ICommunicationObject>();
        }

        public void DisposeService(Type serviceType)
        {
            // Unknown types are ignored, so disposing a service twice does nothing.
            if (_providedServiceConnections.ContainsKey(serviceType))
            {
                SafeClose(_providedServiceConnections[serviceType]);
                _providedServiceConnections.Remove(serviceType);
            }
        }

        /// <summary>
        /// The host-creation helpers call this before opening a new singleton host, so a
        /// description with no entry yet is an expected case: it is logged, not thrown.
        /// </summary>
        public void DisposeHandler(SimpleServiceDescription eventDescription)
        {
            NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.ResourceManager, 
                "Disposing event handler: {0}", eventDescription);
            lock (_eventHandlerConnections)
            {
                if (_eventHandlerConnections.ContainsKey(eventDescription))
                {
                    SafeClose(_eventHandlerConnections[eventDescription]);
                    _eventHandlerConnections.Remove(eventDescription);
                    return;
                }
                // The miss is logged as a warning together with every stored key, to help trace a
                // description that does not equal the key it was registered under.
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.ResourceManager, TraceEventType.Warning,
                    "Network resource manager does not contain a handle for event {0}; EventHandleCount = {1}; ServiceHandleCount = {2}",
                    eventDescription.ContractTypeFullyQualifiedName, _eventHandlerConnections.Count, _providedServiceConnections.Count);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Contents of EventResource collection: ");
                foreach (SimpleServiceDescription key in _eventHandlerConnections.Keys)
                {
                    sb.AppendFormat("** {0} **{1}", key, Environment.NewLine);
                }
                NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.ResourceManager, sb.ToString());
            }
        }

        public void ManageConnection(Type serviceType, ICommunicationObject connection)
        {
            // One host per contract type: a second registration closes the previous host, then
            // overwrites its entry.
            if (_providedServiceConnections.ContainsKey(serviceType))
            {
                SafeClose(_providedServiceConnections[serviceType]);
                _providedServiceConnections[serviceType] = connection;
                return;
            }
            _providedServiceConnections.Add(serviceType, connection);
        }

        public void ManageHandler(SimpleServiceDescription eventDescription, ICommunicationObject connection)
        {
            lock (_eventHandlerConnections)
            {
                // Same replace-then-close rule as ManageConnection, but under the table lock
                // because handlers are also removed by DisposeHandler.
                if (_eventHandlerConnections.ContainsKey(eventDescription))
                {
                    SafeClose(_eventHandlerConnections[eventDescription]);
                    _eventHandlerConnections[eventDescription] = connection;
                    return;
                }
                _eventHandlerConnections.Add(eventDescription,
                    connection);
            }
        }

        public void SafeClose(ICommunicationObject networkedObject)
        {
            // A faulted object cannot be closed gracefully, so it is skipped; the fault handlers
            // in the host-creation helpers abort such hosts themselves.
            if (networkedObject.State != CommunicationState.Faulted)
            {
                try
                {
                    // BeginClose returns at once, so the catches below only see errors raised
                    // while starting the close; errors from the close itself surface in
                    // CloseComplete.
                    networkedObject.BeginClose(new AsyncCallback(CloseComplete), networkedObject);
                }
                catch (TimeoutException)
                {
                    NetworkDiagnosticsManager.Instance.Log(
                        NetworkDiagnosticsSource.WCF, TraceEventType.Warning, "Timeout on closing {0}; aborting connection", 
                        networkedObject.GetType().Name);
                    // Abort tears the object down at once, so a close that timed out still
                    // releases its resources.
                    networkedObject.Abort();
                }
                catch (CommunicationObjectFaultedException)
                {
                    // This catch must stay before the CommunicationException one:
                    // CommunicationObjectFaultedException derives from it, and C# rejects a catch
                    // that an earlier one already covers.
                    NetworkDiagnosticsManager.Instance.Log(
                        NetworkDiagnosticsSource.WCF, TraceEventType.Warning, "Fault on closing {0}; connection already aborted", 
                        networkedObject.GetType().Name);
                }
                catch (CommunicationException e)
                {
                    NetworkDiagnosticsManager.Instance.Log(
                        NetworkDiagnosticsSource.WCF, TraceEventType.Warning, "General network error on closing {0}; {1}",
                        networkedObject.GetType().Name, e.Message);
                }
                catch (Exception e)
                {
                    NetworkDiagnosticsManager.Instance.Log(
                        NetworkDiagnosticsSource.WCF, TraceEventType.Warning, "General error on closing {0}; {1}",
                        networkedObject.GetType().Name, e.Message);
                }
            }
        }

        private void CloseComplete(IAsyncResult result)
        {
            // The object arrives through AsyncState, because SafeClose passed it as the state
            // argument to BeginClose.
            ICommunicationObject networkedObject = (ICommunicationObject) result.AsyncState;
            try
            {
                // EndClose rethrows any error the asynchronous close hit, including a timeout, so
                // the handling below mirrors SafeClose.
                networkedObject.EndClose(result);
            }
            catch (TimeoutException)
            {
                NetworkDiagnosticsManager.Instance.Log(
                    NetworkDiagnosticsSource.WCF, TraceEventType.Warning, "Timeout on closing {0}; aborting connection", networkedObject.GetType().Name);
                networkedObject.Abort();
            }
            catch (CommunicationObjectFaultedException)
            {
                NetworkDiagnosticsManager.Instance.Log(
                    NetworkDiagnosticsSource.WCF, TraceEventType.Warning, "Fault on closing {0}; connection already aborted",
                    networkedObject.GetType().Name);
            }
            catch (CommunicationException e)
            {
                NetworkDiagnosticsManager.Instance.Log(
                    NetworkDiagnosticsSource.WCF, TraceEventType.Warning, "General network error on closing {0}; {1}",
                    networkedObject.GetType().Name, e.Message);
            }
            catch (Exception e)
            {
                NetworkDiagnosticsManager.Instance.Log(
                    NetworkDiagnosticsSource.WCF, TraceEventType.Warning, "General error on closing {0}; {1}",
                    networkedObject.GetType().Name, e.Message);
            }
        }

        /// <summary>
        /// Closes are only started here and finish later on callback threads, so Dispose returns
        /// before the objects are fully closed.
        /// </summary>
        public void Dispose()
        {
            foreach (KeyValuePair<Type, ICommunicationObject> m in _providedServiceConnections)
            {
                NetworkDiagnosticsManager.Instance.Log("Closing service: {0}", m.Key);
                SafeClose(m.Value);
            }
            // Clearing after the loop means a later DisposeHandler or DisposeService finds nothing
            // and closes nothing twice.
            _providedServiceConnections.Clear();

            lock (_eventHandlerConnections)
            {
                foreach (ICommunicationObject connection in _eventHandlerConnections.Values)
                {
                    SafeClose(connection);
                }
                _eventHandlerConnections.Clear();
            }
        }
    }
}
