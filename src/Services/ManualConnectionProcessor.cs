/*
 * Polls a fixed list of remote endpoints, each on its own background thread, and at each interval
 * calls the endpoint's manual-start operation with this process's reply address and provided
 * services. The constructor builds one nested ServiceProvider per distinct address, and each one
 * starts its thread at once; Dispose asks every poller to stop. Each poller keeps one channel,
 * replaces it when it is no longer usable, and logs only when polling turns from failing to
 * succeeding or back, so an endpoint that stays down produces a single warning.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Diagnostics;
using System.Threading;
using System;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Interface.Constants;
using WCFCommunications.Interface.Services;
using WCFCommunications.Module.Biz_Entities;


namespace WCFCommunications.Module.Services
{
    internal class ManualConnectionProcessor : IDisposable
    {
        /// <summary>
        /// Each processor hands its own poll interval to its pollers.
        /// </summary>
        private TimeSpan _pollInterval;

        private IDictionary<string, ServiceProvider> _providers;

        public ManualConnectionProcessor(IList<SimpleServiceDescription> providers, TimeSpan pollInterval)
        {
            _pollInterval = pollInterval;

            // TotalSeconds is compared exactly, so only a zero interval falls back to the default;
            // for example, 500 ms gives 0.5 and is kept.
            if (_pollInterval.TotalSeconds == 0)
                _pollInterval = SimpleServiceModelConfigurationConstants.DEFAULT_POLL_INTERVAL;

            _providers = new Dictionary<string, ServiceProvider>();

            foreach (var provider in providers)
            {
                Trace.WriteLine("ServiceProvider adding service " + provider.Address);
                // The address is the key, so a provider listed again at the same address is
                // polled once.
                if (_providers.ContainsKey(provider.Address))
                    continue;
                // Constructing the ServiceProvider starts its polling thread, so polling begins
                // before this constructor returns.
                var sp = new ServiceProvider(provider, _pollInterval);
                _providers.Add(provider.Address, sp);
            }
        }

        public void Dispose()
        {
            Trace.WriteLine("ServiceProvider Dispose");
            // TerminatePolling does not join the thread, so a poll already in progress can still
            // finish after Dispose returns; each poller aborts its own channel when its loop ends.
            foreach (var provider in _providers.Values)
            {
                provider.TerminatePolling();
            }

        }

        private class ServiceProvider
        {
            private readonly object _pollMutex = new object();

            private SimpleServiceDescription _ssd;

            private Thread _providerPoller;

            private bool _terminatePoller;

            private readonly TimeSpan _pollInterval;

            public ServiceProvider(SimpleServiceDescription providerDescription, TimeSpan pollInterval)
            {
                _ssd = providerDescription;
                _pollInterval = pollInterval;
                StartPolling();
            }



            public void TerminatePolling()
            {
                Trace.WriteLine("ServiceProvider Terminate polling on " + _ssd.Address);
                // The flag is set before the pulse, so a poller woken from its wait sees it at the
                // loop check and exits without polling again.
                _terminatePoller = true;
                lock (_pollMutex)
                {
                    Monitor.Pulse(_pollMutex);
                }
            }

            private void StartPolling()
            {
                _providerPoller = new Thread(PollProviders);
                _providerPoller.IsBackground = true;
                _providerPoller.Start();
            }



            private void PollProviders()
            {
                // Null means no poll has finished yet, true means the last poll succeeded, and
                // false means it failed. A log line is written only when this value changes: fail,
                // fail, succeed logs one warning and then one success message.
                bool? success = null;
                NetworkConnectionManager connectionManager = NetworkConnectionManager.InternalInstance;
                // One channel is created up front and reused for every poll while it stays usable.
                var connProc = connectionManager.CreateConnectionService(_ssd);
                while (!_terminatePoller)
                {
                    try
                    {
                        // some bindings invalidate our channel when they cause the endpoint not found exception...
                        var state = ((ICommunicationObject)connProc).State;
                        // A faulted or closed channel is aborted and replaced before the call.
                        // Created and Opening channels are kept, since they can still open.
                        if (state != CommunicationState.Opened 
                            && state != CommunicationState.Opening 
                            && state != CommunicationState.Created)
                        {
                            ((ICommunicationObject)connProc).Abort();
                            connProc = connectionManager.CreateConnectionService(_ssd);
                        }
                        // The reply address and provided services are read on every poll, so
                        // changes in the connection manager are sent at the next interval.
                        connProc.OnExternalServerManualStart(connectionManager.PrimaryReplyAddress, connectionManager.ProvidedServices);

                        if (!(success.HasValue && success.Value))
                        {
                            NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.General, "Successfully polled address: " + _ssd.Address);
                            success = true;
                        }
                    }
                    catch (EndpointNotFoundException)
                    {
                        // EndpointNotFoundException derives from CommunicationException, so it
                        // must be caught first to reach this branch; both branches log the same
                        // warning.
                        if (!success.HasValue || success.Value)
                        {
                            NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.General, TraceEventType.Warning, "Unable to connect to {0}", _ssd.Address);
                            success = false;
                        }
                    }
                    catch (CommunicationException)
                    {
                        if (!success.HasValue || success.Value)
                        {
                            NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.General, TraceEventType.Warning, "Unable to connect to {0}", _ssd.Address);
                            success = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is logged with its details instead of the address,
                        // under the same rule of logging only when the state changes.
                        if (!success.HasValue || success.Value)
                        {
                            NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.General, TraceEventType.Warning, "General exception {0}", ex);
                            success = false;
                        }
                    }

                    lock (_pollMutex)
                    {
                        // Waiting on the monitor lets TerminatePolling cut the interval short; a
                        // terminate that came during the call is seen here, under the lock.
                        if (!_terminatePoller)
                            Monitor.Wait(_pollMutex, _pollInterval);
                    }
                }
                ((ICommunicationObject)connProc).Abort();
            }

        }
    }
}
