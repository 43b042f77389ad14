/*
 * xUnit facts that pin down the rules the communication code relies on: how a settings section is
 * converted, how hosts in URLs are replaced, how service descriptions fill in addresses and
 * bindings, build endpoints and compare, how status events compare, that a contract keeps only one
 * host, and when the timed batch queue hands items on. Each fact builds its own objects. The
 * exception is the handler-address fact, which reads the shared WCFConfigurationManager.Default.
 * The host fact passes one NetworkResourceManager to both CreateServiceHost calls, and that shared
 * instance is what lets the second call find the first host.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using WCFCommunications.Example;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Interface.Biz_Entities.Queue;
using WCFCommunications.Interface.Constants;
using WCFCommunications.Module.Services;
using Xunit;

namespace WCFCommunications.Tests
{
    /// <summary>
    /// Rules the jobs rest on: how settings are converted, how descriptions make addresses and
    /// endpoints and are compared, which hosts are kept, and when the batch queue hands items on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ConvertCopiesEventSettingsAndLeavesAMissingSecondaryPointEmpty()
        {
            var converted = SimpleServiceModelUtility.Convert(new SimpleServiceModelSection
            {
                UseCompression = true,
                IsAutoBatch = true,
                BatchSize = 7,
                BatchInterval = TimeSpan.FromSeconds(2),
                AutoConfigurationDefaultEventBinding = MessageBinding.NetTcp
            });

            Assert.True(converted.UseCompression);
            Assert.True(converted.IsAutoBatch);
            Assert.Equal(7, converted.BatchSize);
            Assert.Equal(TimeSpan.FromSeconds(2), converted.BatchInterval);
            // The section's AutoConfigurationDefaultEventBinding comes out as
            // DefaultProtocolEventProvider.
            Assert.Equal(MessageBinding.NetTcp, converted.DefaultProtocolEventProvider);
            Assert.Equal(string.Empty, converted.SecondaryConfigurationAddress);
        }

        [Fact]
        public void RemoteAddressReplacesTheHostOfAUriWithoutAPath()
        {
            var configuration = new WCFConfigurationManager { RemoteAddress = "127.0.0.1" };
            string url = "http://localhost:52400";
            configuration.ChangeIPAddress(configuration.RemoteAddress, ref url);
            Assert.Equal("http://127.0.0.1:52400", url);
        }

        [Fact]
        public void DescriptionMakesMissingAddressesAndTakesTheExternalBindingForAnUnknownInternalOne()
        {
            var description = new SimpleServiceDescription(ContractDescription.GetContract(typeof(ICalculator)), MessageBinding.NetTcp,
                "", MessageBinding.Unknown, "", 0, "g", 0, null, "inst", "localhost", 52001, "localhost", 52002, false, false, null);

            Assert.Equal("net.tcp://localhost:52001/ICalculator/inst", description.Address);
            Assert.Equal("net.tcp://localhost:52002/ICalculator/inst", description.InternalAddress);
            Assert.Equal(MessageBinding.NetTcp, description.InternalBinding);
            Assert.Equal(typeof(ICalculator), description.ToInternalEndpoint().Contract.ContractType);
        }

        [Fact]
        public void ATcpHandlerAddressTakesTheUnicastPort()
        {
            var description = new SimpleServiceDescription(ContractDescription.GetContract(typeof(ICalculator)), MessageBinding.NetTcp,
                "net.tcp://localhost:52006/Handler", MessageBinding.Unknown, "", 0, "g", 0, null, "inst", "localhost", 52006, "localhost", 52006, false, false, null);

            // The description names port 52006, yet the expected port is DefaultUnicastPort from
            // the shared Default configuration, so the given port is replaced for this TCP
            // address.
            var address = NetworkManagerUtilities.GenerateExternalAddress<Reading>(WCFConfigurationManager.Default, description);

            Assert.Equal(WCFConfigurationManager.Default.DefaultUnicastPort, address.Port);
        }

        [Fact]
        public void DescriptionOfAContractThisProcessLacksGivesNoEndpointOnlyWhenAllowed()
        {
            var description = SimpleServiceDescription.CreateTargetedConfigChannelDescription("net.tcp://localhost:52003/Reply", "inst", "localhost", 52003, false, false, null);
            // This assembly-qualified name cannot be resolved here, so no contract type is
            // available.
            description.ContractTypeFullyQualifiedName = "Nowhere.IMissing, Nowhere";

            // With false the call returns null. The parameterless call, which is the default,
            // throws InvalidOperationException instead.
            Assert.Null(description.ToExternalEndpoint(false));
            Assert.Throws<InvalidOperationException>(() => description.ToExternalEndpoint());
        }

        [Fact]
        public void DescriptionsAreEqualByContractAndAddressAndClonesAreIndependent()
        {
            var original = SimpleServiceDescription.CreateTargetedConfigChannelDescription("net.tcp://localhost:52004/Reply", "inst", "localhost", 52004, false, false, null);
            original.ProviderAddresses = new[] { "a" };
            var clone = original.DeepClone();
            var keys = new Dictionary<SimpleServiceDescription, int> { { original, 1 } };

            clone.Status = ConnectionStatus.NotConnected;
            clone.Hostname = "elsewhere";
            clone.ProviderAddresses[0] = "b";
            // The clone still finds the original's dictionary entry after its Status, Hostname and
            // ProviderAddresses change, so equality and hashing ignore those fields. The next
            // lines show the array was copied rather than shared.
            Assert.Equal(1, keys[clone]);
            Assert.Equal("a", original.ProviderAddresses[0]);
            Assert.Equal(ConnectionStatus.Connected, original.Status);

            // Changing the address alone is enough to make the two unequal.
            clone.Address = "net.tcp://localhost:52005/Reply";
            Assert.NotEqual(original, clone);
        }

        [Fact]
        public void StatusEventsAreEqualByInstanceGroupAndContract()
        {
            // The two events differ in status and in every string except the first and last, but
            // share those and the contract type.
            var connected = new ServiceStatusEventArgs("g", typeof(ICalculator), ConnectionStatus.Connected, ServiceMessageModel.Simplex, null, "p", "m", "i");
            var gone = new ServiceStatusEventArgs("g", typeof(ICalculator), ConnectionStatus.NotConnected, ServiceMessageModel.Simplex, null, "q", "n", "i");
            var list = new LinkedList<ServiceStatusEventArgs>(new[] { connected });

            // LinkedList.Remove matches by Equals, so removing gone takes out connected.
            Assert.True(list.Remove(gone));
            // Changing only the first argument from g to h makes the events unequal.
            Assert.NotEqual(connected, new ServiceStatusEventArgs("h", typeof(ICalculator), ConnectionStatus.Connected, ServiceMessageModel.Simplex, null, "p", "m", "i"));
        }

        [Fact]
        public void ASecondHostForAContractClosesTheFirst()
        {
            var resources = new NetworkResourceManager();
            var first = NetworkManagerUtilities.CreateServiceHost(typeof(Echo), EchoAt("net.tcp://localhost:52434/Echo"), resources, null, false);
            NetworkManagerUtilities.CreateServiceHost(typeof(Echo), EchoAt("net.tcp://localhost:52435/Echo"), resources, null, false);

            // The check is only that the first host is not Opened, so any other state passes.
            Assert.NotEqual(CommunicationState.Opened, first.State);
        }

        private static SimpleServiceDescription EchoAt(string address)
        {
            // The same address serves as both external and internal address, and both ports are 0.
            return new SimpleServiceDescription(ContractDescription.GetContract(typeof(IEcho)), MessageBinding.NetTcp,
                address, MessageBinding.Unknown, address, 0, null, 0, null, "echo", "localhost", 0, "localhost", 0, false, false, null);
        }

        [Fact]
        public void BatchQueueHandsOnWhatIsLeftWhenStopped()
        {
            var batches = new List<List<int>>();
            // A five-minute interval and a size of 10 mean neither limit fires during the test.
            // The callback stores a copy of each batch it is handed.
            var queue = new TimedBatchQueue<int>("test", TimeSpan.FromMinutes(5), 10, batch => batches.Add(new List<int>(batch)));
            queue.Start();
            queue.Enqueue(1);
            queue.Enqueue(2);
            // Two items stay below the batch size, so after 200 ms nothing has been handed on.
            Thread.Sleep(200);
            Assert.Empty(batches);

            // Stop hands the leftover items on as one batch in enqueue order, before it returns,
            // since the assertion follows at once.
            queue.Stop();

            Assert.Equal(new[] { 1, 2 }, Assert.Single(batches));
        }
    }
}
