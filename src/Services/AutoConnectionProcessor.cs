/*
 * A singleton WCF service that takes concurrent calls and handles announcements between servers.
 * When another server starts, this one replies with its own provided services over a duplex
 * channel and registers the announced services with the shared NetworkConnectionManager. Replies
 * and service changes run on BackgroundWorkers so the incoming call returns quickly.
 * replyAddressDict holds the known peers' reply addresses under addressDictLock, and peers that
 * cannot be answered are dropped from it. The start, reply and respond traces log only once per
 * key through static flag dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Interface.Services;
using WCFCommunications.Module.Services;
using WCFCommunications.Module.Biz_Entities;
using System.ServiceModel.Description;
using System.ServiceModel;
using WCFCommunications.Interface.Constants;
using System.Collections;
using System.ServiceModel.Channels;
using System.Diagnostics;

namespace WCFCommunications.Module.Services
{
	/// <summary>
	/// One instance serves every call with Multiple concurrency, so calls run in parallel on this
	/// object and all shared state here is taken under a lock.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class AutoConnectionProcessor : IAutoConnectable, IAutoConnectableReceiver
	{
		private NetworkConnectionManager networkConnectionManager = NetworkConnectionManager.InternalInstance;
		/// <summary>
		/// Keyed by the peer's Address string; a later announcement from the same address replaces
		/// the stored description.
		/// </summary>
		private Dictionary<string, SimpleServiceDescription> replyAddressDict = new Dictionary<string, SimpleServiceDescription>();

		/// <summary>
		/// Serializes adds and removes of external services on the manager across the background
		/// workers.
		/// </summary>
		private object networkConnectionManagerMutex = new object();
		/// <summary>
		/// Static trace flags shared by all instances: a false value means the key was already
		/// logged. Entries are never removed.
		/// </summary>
		private static IDictionary<SimpleServiceDescription, bool> _logOnStart = new Dictionary<SimpleServiceDescription, bool>();
		private static IDictionary<string, bool> _logOnRespond = new Dictionary<string, bool>();

		private static IDictionary<int, bool> _logOnReply = new Dictionary<int, bool>();
		private object addressDictLock = new object();


		public AutoConnectionProcessor()
		{

		}
		
		public int TestAutoConnector()
		{
			// Returns a constant and touches no state.
			return 4;
		}
		
		public void OnExternalServerStart(SimpleServiceDescription externalReplyAddress, ICollection<SimpleServiceDescription> services)
		{
			TraceOnExternalServerStart(externalReplyAddress, services);
			// A server also hears its own announcement; comparing with the primary reply address
			// skips it.
			if (externalReplyAddress.Address != networkConnectionManager.PrimaryReplyAddress.Address)
			{
				lock (addressDictLock)
				{
					// A peer seen for the first time gets a reply here; a peer that is already
					// known is answered by the loop below instead.
					if (!replyAddressDict.ContainsKey(externalReplyAddress.Address))
					{
						BeginRespondToExternalServer(externalReplyAddress);
					}
				}

				// Registration runs in the background, but the extensions needed to build clients
				// are added synchronously before this call returns.
				BeginAddServices(services);
				AddExternalServiceForClientCreation(services);

				lock (addressDictLock)
				{
					// Every known peer gets this process's services again. The new peer is not in
					// the dictionary yet, so it gets only one reply. The loop only queues workers,
					// and their failure clean-up waits for this lock.
					foreach (var kvp in replyAddressDict)
					{
						BeginRespondToExternalServer(kvp.Value);
					}
				}
				
				lock (addressDictLock)
				{
					// Recording the peer after the replies is what keeps the loop above from
					// answering it twice.
					replyAddressDict[externalReplyAddress.Address] = externalReplyAddress;
				}
			}
		}

		public void OnExternalServerManualStart(SimpleServiceDescription externalReplyAddress, ICollection<SimpleServiceDescription> services)
		{
			try
			{
				// Same handling as an announced start; the failure is logged and rethrown with its
				// stack unchanged.
				OnExternalServerStart(externalReplyAddress, services);
			}
			catch (Exception ex)
			{
				NetworkDiagnosticsManager.Instance.LogError("Exception on manual service start: {0}", ex);
				throw;
			}
		}

		/// <summary>
		/// Only the reply address is forgotten; services already registered from that server are
		/// not removed here.
		/// </summary>
		public void OnExternalServerStop(SimpleServiceDescription externalReplyAddress, ICollection<SimpleServiceDescription> services)
		{
			TraceOnExternalServiceStop(externalReplyAddress, services);
			lock (addressDictLock)
			{
				if (replyAddressDict.ContainsKey(externalReplyAddress.Address))
				{
					replyAddressDict.Remove(externalReplyAddress.Address);
				}
			}
		}

		public void OnExternalServiceChange(SimpleServiceDescription externalReplyAddress, ICollection<SimpleServiceDescription> services)
		{
			TraceOnExternalServiceChange(externalReplyAddress, services);
			// Each service's own Status chooses between add and remove in the background; the
			// server's own address is ignored.
			if (externalReplyAddress.Address != networkConnectionManager.PrimaryReplyAddress.Address)
			{
				BeginChangeServices(services);
			}
		}

		public void OnExternalServiceReply(ICollection<SimpleServiceDescription> services)
		{
			TraceOnExternalServiceReply(services);
			// Services come from a peer answering this process's announcement, so no address check
			// is made.
			BeginAddServices(services);
		}

		/// <summary>
		/// Adds the extensions of the external services so that clients can be created for them.
		/// </summary>
		/// <param name="services"></param>
		private void AddExternalServiceForClientCreation(ICollection<SimpleServiceDescription> services)
		{
			foreach (var service in services)
			{
				networkConnectionManager.AddExternalServiceExtensions(service);
			}
		}
		
		private void OnExternalServiceChange(SimpleServiceDescription service)
		{
			// Connected adds and Disconnected removes. Any other status throws, which stops the
			// rest of that worker's collection and is logged in ChangeServices_RunWorkerCompleted.
			if (service.Status == ConnectionStatus.Connected)
			{
				lock (networkConnectionManagerMutex)
				{
					networkConnectionManager.AddExternalService(service);
				}
			}
			else if (service.Status == ConnectionStatus.Disconnected)
			{
				lock (networkConnectionManagerMutex)
				{
					networkConnectionManager.RemoveExternalService(service);
				}
			}
			else
			{
				throw new ArgumentException("Invalid Connection State: " + service.Status);
			}
		}

		private void RespondToExternalServer(SimpleServiceDescription replyAddressDescription)
		{
			// Sends whatever the manager provides at the moment the worker runs.
			RespondToExternalServer(replyAddressDescription, networkConnectionManager.ProvidedServices);
		}

		private void RespondToExternalServer(SimpleServiceDescription replyAddressDescription, ICollection<SimpleServiceDescription> providedServices)
		{
			// Set right after the remote call, so a failure while closing still counts as success
			// and keeps the peer; any failure before that call drops it in finally.
			bool successfulConnection = false;
			ServiceEndpoint extEndpoint = null;
			DuplexChannelFactory<IAutoConnectableReceiver> externalFactory = null;
			try
			{
				extEndpoint = replyAddressDescription.ToExternalEndpoint();

				if (extEndpoint == null)
				{
					NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.AutoServer,
						"{0} {1}: RespondToExternalServer() - Null endpoint found = {2}", 
						DateTime.Now, 
						Process.GetCurrentProcess().ProcessName,
						replyAddressDescription.Address);
					// This early return still passes through finally, so a peer without a usable
					// endpoint is dropped from the dictionary.
					return;
				}

				TraceRespondToExternalServer(extEndpoint);

				// A duplex factory needs a callback object even though this one-shot reply never
				// receives anything on it.
				externalFactory =
					new DuplexChannelFactory<IAutoConnectableReceiver>(
					new DummyCallback(),
						extEndpoint.Binding);
				IAutoConnectableReceiver replyProxy = externalFactory.CreateChannel(extEndpoint.Address);
				replyProxy.OnExternalServiceReply(providedServices);
				successfulConnection = true;
				((IChannel)replyProxy).Close();
				externalFactory.Close();
			}
			catch (Exception)
			{
				// Aborting the factory also aborts the reply channel it made.
				if (externalFactory != null)
				{
					externalFactory.Abort();
				}
				NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.AutoServer,
					"Client {0} was disconnected or disposed, and will be removed from reply address list.",
					replyAddressDescription.Address);
			}
			finally
			{
				//if we were unable to respond they probably shut down or something so remove them from the reply address list
				if (!successfulConnection)
				{
					lock (addressDictLock)
					{
						// Matches by reference, so only the exact description object handed to
						// this call is removed. break is needed because removing from the
						// dictionary while enumerating it would throw on the next step.
						foreach (var item in
							replyAddressDict.Where(o => object.ReferenceEquals(o.Value, replyAddressDescription)))
						{
							replyAddressDict.Remove(item.Key);
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Begins an asynchronous add to ensure the network flow is not blocked by the processing.
		/// </summary>
		/// <param name="services">The services.</param>
		private void BeginAddServices(ICollection<SimpleServiceDescription> services)
		{
			// The same path as a change: each description's Status decides whether it is added or
			// removed.
			BeginChangeServices(services);
		}

		/// <summary>
		/// Background worker thread to remove or add the specified services.
		/// </summary>
		/// <param name="services">The services.</param>
		private void BeginChangeServices(ICollection<SimpleServiceDescription> services)
		{
			// Each call gets its own worker, so batches from different calls can run in parallel
			// and finish in any order.
			BackgroundWorker bg = new BackgroundWorker();
			bg.DoWork += ChangeServices_DoWork;
			bg.RunWorkerCompleted += ChangeServices_RunWorkerCompleted;
			bg.RunWorkerAsync(services);
		}

		private void ChangeServices_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// e.Error carries the exception that ChangeServices_DoWork rethrew.
			if (e.Error != null)
			{
				NetworkDiagnosticsManager.Instance.LogError(NetworkDiagnosticsSource.AutoServer,
					"Unable to change services to client: {0}",
					e.Error);
			}
		}

		/// <summary>
		/// Body of the background worker thread.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="System.ComponentModel.DoWorkEventArgs"/> instance containing the event data.</param>
		private void ChangeServices_DoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				// An argument that is not a description collection does nothing.
				var services = e.Argument as ICollection<SimpleServiceDescription>;
				if (services != null)
				{
					foreach (SimpleServiceDescription service in services)
					{
						OnExternalServiceChange(service);
					}
				}
			}
			catch (Exception ex)
			{
				NetworkDiagnosticsManager.Instance.LogError(NetworkDiagnosticsSource.AutoServer,
					"BackgroundWorker Exception: {0}",
					ex);
				// Rethrowing is what puts the exception in RunWorkerCompleted's e.Error, so it is
				// logged a second time there.
				throw;
			}
		}

		/// <summary>
		/// Begins an asynchronous response to the server.
		/// </summary>
		/// <param name="replyAddressDescription">The reply address description.</param>
		private void BeginRespondToExternalServer(SimpleServiceDescription replyAddressDescription)
		{
			// No completion handler is attached because RespondToExternalServer catches and logs
			// its own failures.
			BackgroundWorker bg = new BackgroundWorker();
			bg.DoWork += RespondToExternalService_DoWork;
			bg.RunWorkerAsync(replyAddressDescription);
		}

		/// <summary>
		/// Body of the background worker thread.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="System.ComponentModel.DoWorkEventArgs"/> instance containing the event data.</param>
		private void RespondToExternalService_DoWork(object sender, DoWorkEventArgs e)
		{
			SimpleServiceDescription replyAddressDescription = e.Argument as SimpleServiceDescription;
			if (replyAddressDescription != null)
			{
				RespondToExternalServer(replyAddressDescription);
			}
		}

		private void TraceOnExternalServerStart(SimpleServiceDescription externalReplyAddress, ICollection<SimpleServiceDescription> services)
		{

			// The trace flags are shared by every call and worker, so each is read and set under its lock.
			lock (_logOnStart)
			{
				// A key that is missing or still true is logged and then set to false, so each
				// announcing description is traced once per process.
				if (!_logOnStart.ContainsKey(externalReplyAddress) || _logOnStart[externalReplyAddress])
				{
					NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.AutoServer,
						"{1} {0}: OnExternalServiceStart() ",
						DateTime.Now,
						Process.GetCurrentProcess().ProcessName);
					StringBuilder sb = new StringBuilder();
					sb.AppendFormat("{0} Provides: ", externalReplyAddress.Address);
					foreach (var service in services)
					{
						sb.AppendFormat("{0}, ", service.ContractTypeName);
					}
					sb.AppendLine();
					NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.AutoServer,
						sb.ToString());
					NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.AutoServer,
						"My address: {0}",
						networkConnectionManager.PrimaryReplyAddress.Address);
					NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.AutoServer,
						"Target addresss: {0}",
						externalReplyAddress.Address);
					_logOnStart[externalReplyAddress] = false;
				}
			}
		}

		private void TraceOnExternalServiceReply(ICollection<SimpleServiceDescription> services)
		{
			// XOR of the item hash codes gives a key that does not depend on order. Example:
			// hashes 5 and 3 give 6 in either order, and an empty collection gives 0. Two
			// different sets with the same XOR share one flag.
			int refcounter = 0;
			foreach (var item in services)
			{
				//We want to call each one's hashcode to add to reference counter so that 
				//out tracing doesn't go wild when we connect to another client app's server
				refcounter = refcounter ^ item.GetHashCode();
			}
			lock (_logOnReply)
			{
				if (!_logOnReply.ContainsKey(refcounter) || _logOnReply[refcounter])
				{
					NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.AutoServer,
						"{1} {0}: OnExternalServiceReply() ",
						DateTime.Now,
						Process.GetCurrentProcess().ProcessName);
					StringBuilder sb = new StringBuilder();
					sb.AppendFormat("Provides: ");
					if (services != null)
					{
						foreach (var service in services)
						{
							sb.AppendFormat("{0}, ", service.ContractTypeName);
						}
					}
					sb.AppendLine();
					NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.AutoServer,
						sb.ToString());

					//log it only once per client connection
					_logOnReply[refcounter] = false;
				}
			}
		}

		private void TraceRespondToExternalServer(ServiceEndpoint extEndpoint)
		{
			// Keyed by the endpoint URI text, so each reply target is traced once.
			string uri = extEndpoint.Address.Uri.ToString();
			lock (_logOnRespond)
			{
				if (!_logOnRespond.ContainsKey(uri)
					|| _logOnRespond[uri])
				{
					NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.AutoServer,
						"{0} {1}: RespondToExternalServer() - Responding to Address = {2}",
						DateTime.Now,
						Process.GetCurrentProcess().ProcessName,
						extEndpoint.Address);

					StringBuilder sb = new StringBuilder();
					sb.AppendFormat("{0} Services Provided: ", Process.GetCurrentProcess().ProcessName);
					// Takes networkConnectionManagerMutex and then the ProvidedServices collection
					// itself while holding _logOnRespond, and always in that order.
					lock (networkConnectionManagerMutex)
					{
						lock (networkConnectionManager.ProvidedServices)
						{
							foreach (var service in networkConnectionManager.ProvidedServices)
							{
								sb.AppendFormat("{0}, ", service.ContractTypeFullyQualifiedName);
							}
						}
					}
					sb.AppendLine();
					NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.AutoServer,
						sb.ToString());


					_logOnRespond[uri] = false;
				}
			}
		}

		private void TraceOnExternalServiceChange(SimpleServiceDescription externalReplyAddress, ICollection<SimpleServiceDescription> services)
		{
			// Change traces have no once-only flag and log on every call.
			NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.AutoServer,
				"{1} {0}: OnExternalServiceChange() ",
				DateTime.Now,
				Process.GetCurrentProcess().ProcessName);
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("{0} Added/Removed: ", externalReplyAddress.Address);
			if (services != null)
			{
				foreach (var service in services)
				{
					sb.AppendFormat("{0}, ", service.ContractTypeName);
				}
			}
			NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.AutoServer,
				sb.ToString());
		}

		private void TraceOnExternalServiceStop(SimpleServiceDescription externalReplyAddress, ICollection<SimpleServiceDescription> services)
		{
			// Stop traces also log on every call, with no flag.
			NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.AutoServer,
				"{1} {0}: OnExternalServiceStop() ",
				DateTime.Now,
				Process.GetCurrentProcess().ProcessName);
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("{0} Stopped: ", externalReplyAddress.Address);
			if (services != null)
			{
				foreach (var service in services)
				{
					sb.AppendFormat("{0}, ", service.ContractTypeName);
				}
			}
			NetworkDiagnosticsManager.Instance.Log(NetworkDiagnosticsSource.AutoServer,
				sb.ToString());
		}
	}
}
