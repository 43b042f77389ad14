/*
 * Tests the connection manager as its callers use it: the example hub and peer processes and this
 * process's own services are started by the shared NetworkFixture, and each test asks the manager
 * for services, event providers, group ids and fault or delegate handlers. Every test uses the
 * same singleton manager, so a test that changes shared state, such as the service status, puts it
 * back afterwards. The stop test is ordered last because it stops that manager. Delivery happens
 * on other threads and processes, so most checks poll with Wait.For instead of asserting at once.
 * The unreachable-channel test starts a separate manager in an application domain of its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using WCFCommunications.Example;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Interface.Constants;
using WCFCommunications.Interface.Services;
using WCFCommunications.Module.Services;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace WCFCommunications.Tests
{
    /// <summary>
    /// The jobs a caller uses, run through NetworkConnectionManager.Instance against the example
    /// hub and peer and against this process's own services.
    /// </summary>
    /// <summary>Runs the test that stops the connection manager after all the others.</summary>
    public class StopLastOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // OrderBy on a bool puts false before true, so only the stop test moves to the end;
            // OrderBy is stable, so the other tests keep their order.
            return testCases.OrderBy(t => t.TestMethod.Method.Name == "StopAnnouncesTheStopToTheHub");
        }
    }

    /// <summary>
    /// This contract is used only to build provider descriptions for the removal test; Count is
    /// never called.
    /// </summary>
    [ServiceContract]
    public interface ITally
    {
        [OperationContract]
        int Count();
    }

    /// <summary>
    /// Tests in one xUnit collection share the NetworkFixture instance and never run in parallel
    /// with each other.
    /// </summary>
    [Collection("Network")]
    [TestCaseOrderer("WCFCommunications.Tests.StopLastOrderer", "WCFCommunications.Tests")]
    public class NetworkJobTests
    {
        private readonly NetworkFixture _network;
        /// <summary>
        /// Instance is a singleton, so every test here, the stop test included, acts on the same
        /// manager.
        /// </summary>
        private readonly Interface.Providers.INetworkConnectionManager _manager = NetworkConnectionManager.Instance;

        public NetworkJobTests(NetworkFixture network)
        {
            _network = network;
        }

        [Fact]
        public void SettingsComeFromTheConfigFile()
        {
            Assert.Equal("localhost", WCFConfigurationManager.Default.DefaultHostname);
            // Each expected value here comes from the test configuration file, for example the
            // one-second heartbeat.
            Assert.Equal(52420, WCFConfigurationManager.Default.DefaultUnicastPort);
            Assert.Equal(TimeSpan.FromSeconds(1), WCFConfigurationManager.Default.HeartbeatInterval);
            Assert.Equal(52500, _manager.MLSInternalPort);
            // Single asserts that exactly one manual connection is configured: the example's
            // secondary address.
            Assert.Equal(Program.SecondaryUri, WCFConfigurationManager.Default.RetrieveManualConnections().Single().Address);
        }

        [Fact]
        public void ExamplePeerAndHubFindEachOtherAfterTheHubWasUnreachable()
        {
            // The peer's global handler got null for the channel it missed; its retry thread then reached the hub.
            Wait.For(() => _network.Peer.Has("peer: event"), "an event at the peer");
            Wait.For(() => _network.Hub.Has("hub: heartbeat from"), "a heartbeat at the hub");
            // Comparing line indexes shows that the peer's missed connection was logged before its
            // first successful call.
            Assert.True(_network.Peer.Lines.ToList().FindIndex(l => l.Contains("not reached")) < _network.Peer.Lines.ToList().FindIndex(l => l.Contains("2 + 3")));
        }

        [Fact]
        public void ProvidedServicesAreReachedThroughTheirOverloads()
        {
            Assert.Equal(8, _manager.RequestService<IDoubler>().Double(4));
            Assert.Equal("hi", _manager.RequestService<IEcho>().Echo("hi"));
            // The provider of ITagger is registered under the group "fixed", so a request for
            // "other" finds nothing and returns null.
            Assert.Equal("#x", _manager.RequestService<ITagger>("fixed").Tag("x"));
            Assert.Null(_manager.RequestService<ITagger>("other"));
            Assert.Equal("fixed", _manager.RequestGroupId<ITagger>());
        }

        [Fact]
        public void RequestServiceReturnsAWorkingProxyOrNull()
        {
            Assert.Equal(5, _manager.RequestService<ICalculator>().Add(2, 3));
            // The overloads with a timeout, with or without a group, reach the same calculator as
            // the plain request.
            Assert.Equal(7, _manager.RequestService<ICalculator>(string.Empty, TimeSpan.FromSeconds(20)).Add(3, 4));
            Assert.Equal(9, _manager.RequestService<ICalculator>(TimeSpan.FromSeconds(20)).Add(4, 5));
            Assert.Equal(string.Empty, _manager.RequestGroupId<ICalculator>());
            Assert.Null(_manager.RequestService<ICalculator>("elsewhere"));
            // A contract with no provider gives null from both the service request and the group
            // request, not an exception.
            Assert.Null(_manager.RequestService<IDummyCallback>());
            Assert.Null(_manager.RequestGroupId<IDummyCallback>());
        }

        [Fact]
        public void ALeavingProviderIsTheOneRemoved()
        {
            var earlier = Tally("http://localhost:52438/Tally", "earlier");
            var later = Tally("http://localhost:52439/Tally", "later");
            // Two providers of one contract are registered in the manager's list, each under its
            // own group.
            NetworkConnectionManager.InternalInstance.AddExternalService(earlier);
            NetworkConnectionManager.InternalInstance.AddExternalService(later);

            // A new description with the same address and group is passed rather than the
            // registered object, so removal matches by value; "later" must be the provider that
            // remains.
            NetworkConnectionManager.InternalInstance.RemoveExternalService(Tally(earlier.Address, "earlier"));
            Assert.Equal("later", _manager.RequestGroupId<ITally>());
            NetworkConnectionManager.InternalInstance.RemoveExternalService(later);
            // Once both providers are removed, the contract has no provider and its group id is
            // null.
            Assert.Null(_manager.RequestGroupId<ITally>());
        }

        private static SimpleServiceDescription Tally(string address, string group)
        {
            return new SimpleServiceDescription(ContractDescription.GetContract(typeof(ITally)), MessageBinding.Http, address, MessageBinding.Unknown,
                address, 0, group, 0, null, group, "localhost", 0, "localhost", 0, false, false, null);
        }

        [Fact]
        public void RemoteAddressIsUsedToReachTheHub()
        {
            var calculator = _manager.RequestService<ICalculator>();
            Assert.Equal("127.0.0.1", ((IClientChannel)calculator).RemoteAddress.Uri.Host);
            Assert.Equal(3, calculator.Add(1, 2));
        }

        [Fact]
        public void DuplexServiceCallsBackTheRegisteredCallback()
        {
            _manager.RequestService<IChat>().Say("hello");
            string heard;
            // The callback comes back on another thread; TryTake waits up to 30 seconds for it.
            Assert.True(_network.ChatListener.Heard.TryTake(out heard, 30000));
            Assert.Equal("heard hello", heard);
        }

        [Fact]
        public void EventProviderDeliversToEverySubscriber()
        {
            var provider = _manager.RequestEventProvider<IGenericReceiver<Reading>>();
            var second = new Collector<Reading>();
            ((ISubscriptionManager<IGenericReceiver<Reading>>)provider).Subscribe(EventHosting.Host(second, "http://localhost:52430/Second"));

            provider.Receive("readings", new Reading { Value = 101 });
            provider.BatchReceive("readings", new List<Reading> { new Reading { Value = 102 }, new Reading { Value = 103 } });

            // Both subscribers must get all three readings: 101, plus 102 and 103 from the batch.
            Wait.For(() => new[] { 101, 102, 103 }.All(ReadingHandler.Values.Contains), "the single-call handler's readings");
            Wait.For(() => second.Received.Count == 3, "the second subscriber's readings");
            // The two-item batch reaches the second subscriber as one call.
            Assert.Contains("Batch2", second.Calls);
            Assert.Equal("readings", _manager.RequestEventProviderGroupId<IGenericReceiver<Reading>>());
        }

        [Fact]
        public void SingletonAndSingleCallHandlersReceiveEvents()
        {
            Wait.For(() => _network.Ticks.Received.Count > 0, "a tick from the hub at the singleton handler");
            // The instance count is read before sending, because earlier tests have already
            // created handlers.
            int before = ReadingHandler.Instances;
            var provider = _manager.RequestEventProvider<IGenericReceiver<Reading>>();
            provider.Receive("readings", new Reading { Value = 201 });
            provider.Receive("readings", new Reading { Value = 202 });
            Wait.For(() => ReadingHandler.Values.Contains(201) && ReadingHandler.Values.Contains(202), "both readings");
            // Each event creates a new single-call handler, so there are at least two more; other
            // deliveries may add further instances.
            Assert.True(ReadingHandler.Instances >= before + 2);
        }

        [Fact]
        public void ServiceChangesReachTheContractAndGlobalHandlers()
        {
            // Unlike the peer, this process never hands its global change handler a null change.
            Assert.DoesNotContain(null, _network.GlobalChanges);
            Assert.Contains(_network.CalculatorChanges, c => c.Status == ConnectionStatus.Connected && c.ContractType == typeof(ICalculator));
            Assert.Contains(_network.GlobalChanges, c => c != null && c.ContractType == typeof(IGenericReceiver<Tick>));
        }

        [Fact]
        public void HeartbeatsCarryTheStatusAndResubscribeADroppedSubscriber()
        {
            // The status set here is carried by this instance's heartbeats and is put back to
            // Healthy in the finally block, because later tests share the manager.
            _manager.SetServiceStatus(ServiceStatus.Degraded);
            try
            {
                Wait.For(() => _network.Heartbeats.Any(h => h.Status == ServiceStatus.Degraded && h.InstanceId == WCFConfigurationManager.Default.InstanceId), "a degraded heartbeat");
            }
            finally
            {
                _manager.SetServiceStatus(ServiceStatus.Healthy);
            }

            var provider = _manager.RequestEventProvider<IGenericReceiver<Reading>>();
            // DesiredServices is keyed by message type; unsubscribing the handler stored for
            // Reading imitates a subscriber the provider has dropped.
            var handler = NetworkConnectionManager.InternalInstance.DesiredServices[typeof(Reading)];
            ((ISubscriptionManager<IGenericReceiver<Reading>>)provider).Unsubscribe(handler);
            // The log line shows that the heartbeat subscribed the handler again; the reading sent
            // afterwards proves the new subscription delivers.
            Wait.For(() => _network.Log.Has("reconnecting to " + handler), "the heartbeat to subscribe the handler again");
            provider.Receive("readings", new Reading { Value = 301 });
            Wait.For(() => ReadingHandler.Values.Contains(301), "a reading after the new subscription");
        }

        [Fact]
        public void OverrideIsPolledAndAnswered()
        {
            Wait.For(() => _network.Log.Has("Successfully polled address: " + Program.SecondaryUri), "a successful poll");
            // After the first successful poll, three more seconds must pass without a connection
            // failure or a general exception being logged.
            System.Threading.Thread.Sleep(3000);
            var afterSuccess = _network.Log.Lines.SkipWhile(l => !l.Contains("Successfully polled")).ToList();
            Assert.DoesNotContain(afterSuccess, l => l.Contains("Unable to connect to " + Program.SecondaryUri) || l.Contains("General exception"));
        }

        [Fact]
        public void RegisteredNetworkFaultHandlerIsCalled()
        {
            NetworkFaultEventArgs fault = null;
            // The assertions run as soon as the event is fired, so the handler must be called
            // before FireNetworkFaultEvent returns.
            _manager.RegisterNetworkFaultHandler<Tick>((s, e) => fault = e);
            _manager.FireNetworkFaultEvent<Tick>("ticks");
            Assert.Equal(typeof(Tick), fault.MessageType);
            Assert.Equal("ticks", fault.GroupId);
        }

        [Fact]
        public void PerformanceCountersReportTheQueueSize()
        {
            _manager.EnablePerformanceCounters();
            // The counter is opened writable (readOnly is false) so the test can seed it.
            using (var counter = new PerformanceCounter("WCF Messaging", "Current Queue Size", "Reading", false))
            {
                // 999 is a marker: any queue-size report written after the send replaces it.
                counter.RawValue = 999;
                _manager.RequestEventProvider<IGenericReceiver<Reading>>().Receive("readings", new Reading { Value = 401 });
                Wait.For(() => counter.RawValue != 999, "the queue size report");
            }
        }

        [Fact]
        public void StopAnnouncesTheStopToTheHub()
        {
            _manager.Stop();
            // Once stopped, the manager has no calculator provider.
            Assert.Null(_manager.RequestGroupId<ICalculator>());

            // The hub answers a new peer's announcement by replying to every process it knows;
            // this process's reply host is still open (Mono cannot close it), so only the stop
            // announcement keeps the hub's services from coming back.
            using (var latePeer = new ExampleProcess("peer"))
            {
                Wait.For(() => latePeer.Has("peer: 2 + 3 = 5"), "a later peer to reach the hub");
                // The wait gives the hub time to send its replies to this process as well.
                System.Threading.Thread.Sleep(3000);
            }
            // The hub's services must still be absent after the hub has answered the later peer.
            Assert.Null(_manager.RequestGroupId<ICalculator>());
        }

        [Fact]
        public void DelegateIsRegisteredAndRetrieved()
        {
            CanBroadcast canBroadcast = () => true;
            // Delegates are stored by their type, so a type that was never registered, such as
            // Func<int>, gives null.
            _manager.RegisterDelegate(canBroadcast);
            Assert.Same(canBroadcast, _manager.RetrieveDelegateHandler<CanBroadcast>());
            Assert.Null(_manager.RetrieveDelegateHandler<Func<int>>());
        }
    }
}

namespace WCFCommunications.Tests
{
    /// <summary>
    /// Start of a connection manager whose channel nothing serves, in an application domain of its
    /// own, with settings of its own.
    /// </summary>
    public class UnreachableChannelTests
    {
        /// <summary>
        /// Only a hostname and a net.tcp auto-configuration channel are configured, and nothing
        /// serves that channel.
        /// </summary>
        private const string Settings = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections>
    <section name=""simpleServiceModelSection"" type=""WCFCommunications.Interface.Biz_Entities.SimpleServiceModelSection, WCFCommunications.Interface"" />
  </configSections>
  <simpleServiceModelSection hostname=""localhost"" autoConfigurationChannelUri=""net.tcp://localhost:52440/AutoConfig"" autoConfigurationChannelBinding=""NetTcp"" />
</configuration>";

        /// <summary>
        /// As a MarshalByRefObject, this runs inside the other application domain, and only the
        /// returned string crosses back.
        /// </summary>
        public class Manager : MarshalByRefObject
        {
            /// <summary>Returns the log when the second start fails otherwise than the first.</summary>
            public string StartAgainWhileRetrying()
            {
                int misses = 0;
                var log = new LogCollector();
                var manager = NetworkConnectionManager.Instance;
                // The handler is called from other threads, so the miss count is raised with
                // Interlocked; each start that misses the channel adds one.
                manager.RegisterGlobalServiceChangeHandler((s, e) => System.Threading.Interlocked.Increment(ref misses));
                try
                {
                    manager.Start(log);
                    Wait.For(() => misses == 1, "the first start to miss the channel");
                    // The retry thread holds the state open only for moments.
                    Wait.For(() => { manager.Start(); return misses >= 2; }, "a second start to miss it");
                    // The wait ends when either the start error or two endpoint-creation lines
                    // have been logged.
                    Wait.For(() => log.Has("Unknown error on start") || log.Lines.Count(l => l.Contains(": On configuration endpoint creation")) >= 2, "the second start's end");
                    // The whole log is returned only on the start error, so the assertion that
                    // fails shows it; otherwise the result is null.
                    return log.Has("Unknown error on start") ? string.Join(Environment.NewLine, log.Lines) : null;
                }
                finally
                {
                    // The retry thread is ended even when a wait times out, so it does not keep
                    // running in the test domain.
                    NetworkFixture.EndRetryThread();
                }
            }
        }

        [Fact]
        public void AStartThatFailsWhileTheRetryThreadRunsLeavesItRunning()
        {
            string settings = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(settings, Settings);
            // A domain of its own gives this manager's singleton a separate instance and reads the
            // temporary file as its configuration, leaving the shared manager untouched.
            var domain = AppDomain.CreateDomain("unreachable", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = settings });
            var manager = (Manager)domain.CreateInstanceAndUnwrap(typeof(Manager).Assembly.FullName, typeof(Manager).FullName);
            Assert.Null(manager.StartAgainWhileRetrying());
            System.IO.File.Delete(settings);
        }
    }
}
