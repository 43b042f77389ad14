using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Interface.Constants;
using WCFCommunications.Interface.Providers;
using WCFCommunications.Interface.Services;
using WCFCommunications.Module;
using WCFCommunications.Module.Services;

namespace WCFCommunications.Example
{
    [ServiceContract]
    public interface ICalculator
    {
        [OperationContract]
        int Add(int a, int b);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class Calculator : ICalculator
    {
        public int Add(int a, int b)
        {
            return a + b;
        }
    }

    [DataContract]
    public class Tick
    {
        [DataMember]
        public int Number { get; set; }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class TickPrinter : GenericReceiver<Tick>
    {
        public override void Receive(string serviceId, Tick message)
        {
            Console.WriteLine("peer: event {0} from group '{1}'", message.Number, serviceId);
        }
    }

    /// <summary>
    /// "hub" is the auto-configuration host: it provides a calculator and publishes a Tick a second.
    /// "peer" finds the hub, prints the ticks, adds two numbers on the hub and sends heartbeats.
    /// Usage: WCFCommunications.Example.exe hub|peer [seconds]
    /// </summary>
    public static class Program
    {
        public const string ChannelUri = "http://localhost:52400/AutoConfig";
        public const string SecondaryUri = "net.tcp://localhost:52405/Secondary";

        public static int Main(string[] args)
        {
            string role = args.Length > 0 ? args[0] : "";
            if (role != "hub" && role != "peer")
            {
                Console.WriteLine("usage: WCFCommunications.Example.exe hub|peer [seconds]");
                return 2;
            }

            // Each reply to an announcement holds a pool thread while its duplex channel closes.
            RaiseThreadPool(32);
            INetworkConnectionManager manager = NetworkConnectionManager.Instance;
            var section = new SimpleServiceModelSection
            {
                Hostname = "localhost",
                AutoConfigurationChannelUri = ChannelUri,
                AutoConfigurationChannelBinding = MessageBinding.Http,
                AutoConfigurationDefaultEventBinding = MessageBinding.Http
            };
            manager.RegisterGlobalServiceChangeHandler((sender, e) => Console.WriteLine(e == null
                ? role + ": auto-configuration channel not reached, retrying"
                : role + ": " + e.ContractType.Name + " " + e.Status + " in " + e.ProcessName));

            if (role == "hub")
            {
                section.IsAutoConfigHost = true;
                section.AutoConfigurationDefaultPort = 52401;
                AddService(section, manager.GetContractName(typeof(ICalculator)), MessageBinding.NetTcp, "net.tcp://localhost:52402/Calculator");
                AddService(section, manager.GetContractName(typeof(IGenericReceiver<Tick>)), MessageBinding.Http, "http://localhost:52403/Ticks");
                AddService(section, manager.GetContractName(typeof(IHeartbeatService)), MessageBinding.NetTcp, "net.tcp://localhost:52404/Heartbeat");
                // A second way in, for processes that poll the hub as an override.
                section.SecondaryConfigurationPoints.Add(new ServiceProviderElement { ProviderName = "hub", ProviderAddress = SecondaryUri, ProviderBinding = MessageBinding.NetTcp });
                manager.ManuallyReigsterConfigSection(section);
                manager.AddService<ICalculator, Calculator>(new Calculator());
                manager.AddService<IGenericReceiver<Tick>>(ServiceMessageModel.EventModel);
                manager.OnServiceHeartbeat += (sender, beat) => Console.WriteLine("hub: heartbeat from {0}, status {1}", beat.InstanceId, beat.Status);
            }
            else
            {
                section.HeartbeatInterval = TimeSpan.FromSeconds(1);
                manager.ManuallyReigsterConfigSection(section);
                manager.AddEventHandler<IGenericReceiver<Tick>, TickPrinter>(new TickPrinter());
                manager.RegisterServiceChangeHandler<ICalculator>((sender, e) =>
                {
                    if (e.Status == ConnectionStatus.Connected)
                    {
                        Console.WriteLine("peer: 2 + 3 = {0}", manager.RequestService<ICalculator>().Add(2, 3));
                    }
                });
            }

            manager.Start();
            Console.WriteLine("{0}: started", role);

            DateTime end = args.Length > 1 ? DateTime.Now.AddSeconds(int.Parse(args[1])) : DateTime.MaxValue;
            Thread input = new Thread(() => Console.ReadLine()) { IsBackground = true };
            input.Start();
            for (int number = 1; DateTime.Now < end && (args.Length > 1 || input.IsAlive); number++)
            {
                Thread.Sleep(1000);
                var publisher = manager.RequestEventProvider<IGenericReceiver<Tick>>();
                if (publisher != null)
                {
                    publisher.Receive("hub", new Tick { Number = number });
                }
            }

            manager.Stop();
            Console.WriteLine("{0}: stopped", role);
            return 0;
        }

        /// <summary>
        /// Mono's pool adds a thread only every half second, and each open WCF channel holds one
        /// while its HTTP client needs a free one for every request it sends: a request can then wait
        /// for good. A new minimum takes effect only once the pool has run work, so the pool is made
        /// to run work and start threads here.
        /// </summary>
        public static void RaiseThreadPool(int threads)
        {
            ThreadPool.SetMinThreads(threads, threads);
            for (DateTime end = DateTime.Now.AddSeconds(1); DateTime.Now < end; Thread.Sleep(1))
            {
                ThreadPool.QueueUserWorkItem(_ => { });
            }
            var started = new CountdownEvent(threads / 2);
            for (int i = 0; i < threads / 2; i++)
            {
                ThreadPool.QueueUserWorkItem(_ => { started.Signal(); started.Wait(30000); });
            }
            started.Wait(30000);
        }

        private static void AddService(SimpleServiceModelSection section, string contractName, MessageBinding binding, string address)
        {
            // Every heartbeat opens a session of its own, so the default session limit is soon reached.
            section.Services.Add(new SimpleServiceModelConfigElement { Name = contractName, Binding = binding, Address = address, InternalAddress = address, MaxConcurrentConnections = 1000 });
        }
    }
}
