using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using WCFCommunications.Example;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Interface.Constants;
using WCFCommunications.Interface.Services;
using WCFCommunications.Module;
using WCFCommunications.Module.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WCFCommunications.Tests
{
    [ServiceContract]
    public interface IDoubler
    {
        [OperationContract]
        int Double(int value);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class Doubler : IDoubler
    {
        public int Double(int value) { return value * 2; }
    }

    [ServiceContract]
    public interface IEcho
    {
        [OperationContract]
        string Echo(string text);
    }

    public class Echo : IEcho
    {
        string IEcho.Echo(string text) { return text; }
    }

    [ServiceContract]
    public interface ITagger
    {
        [OperationContract]
        string Tag(string text);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class Tagger : ITagger
    {
        public string Tag(string text) { return "#" + text; }
    }

    [ServiceContract]
    public interface IChatCallback
    {
        [OperationContract(IsOneWay = true)]
        void Said(string text);
    }

    [ServiceContract(CallbackContract = typeof(IChatCallback))]
    public interface IChat
    {
        [OperationContract(IsOneWay = true)]
        void Say(string text);
    }

    public class Chat : IChat
    {
        public void Say(string text)
        {
            OperationContext.Current.GetCallbackChannel<IChatCallback>().Said("heard " + text);
        }
    }

    public class ChatListener : IChatCallback
    {
        public readonly BlockingCollection<string> Heard = new BlockingCollection<string>();
        public void Said(string text) { Heard.Add(text); }
    }

    [DataContract]
    public class Reading
    {
        [DataMember]
        public int Value { get; set; }
    }

    /// <summary>Single-call handler: the host makes one per call.</summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class ReadingHandler : GenericReceiver<Reading>
    {
        public static readonly ConcurrentQueue<int> Values = new ConcurrentQueue<int>();
        public static int Instances;

        public ReadingHandler() { Interlocked.Increment(ref Instances); }

        public override void Receive(string serviceId, Reading message) { Values.Enqueue(message.Value); }
    }

    /// <summary>Singleton handler that records what arrives and through which operation.</summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Collector<T> : GenericReceiver<T>
    {
        public readonly ConcurrentQueue<T> Received = new ConcurrentQueue<T>();
        public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();

        public override void Receive(string serviceId, T message) { Received.Enqueue(message); }

        public override void BatchReceive(string serviceId, ICollection<T> compoundMessage)
        {
            Calls.Enqueue("Batch" + compoundMessage.Count);
            base.BatchReceive(serviceId, compoundMessage);
        }

        public override void CompressedReceive(string serviceId, byte[] message)
        {
            Calls.Enqueue("Compressed");
            base.CompressedReceive(serviceId, message);
        }

        public override void CompressedBatchReceive(string serviceId, byte[] message)
        {
            Calls.Enqueue("CompressedBatch");
            base.CompressedBatchReceive(serviceId, message);
        }
    }

    public class LogCollector : INetworkDiagnosticsLogging
    {
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        public void WriteLog(string message, TraceEventType level) { Lines.Enqueue(message); }
        public bool Has(string part) { return Lines.Any(l => l.Contains(part)); }
    }

    /// <summary>
    /// An example program run under mono, its output collected line by line.
    /// </summary>
    public sealed class ExampleProcess : IDisposable
    {
        private readonly Process _process;
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        /// <summary>It runs until its input closes, so it also ends when this process does.</summary>
        public ExampleProcess(string role)
        {
            // Run from the example's own output, where this assembly's contracts do not load.
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "example", "bin", "Debug", "net48", "WCFCommunications.Example.exe"));
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + role)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            });
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public bool Has(string part) { return Lines.Any(l => l.Contains(part)); }

        public bool WaitForExit(int milliseconds) { return _process.WaitForExit(milliseconds); }

        public int ExitCode { get { return _process.ExitCode; } }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit(10000);
            }
        }
    }

    /// <summary>
    /// The example peer and hub, and the test process's one connection manager, configured by this
    /// assembly's config file, which finds the hub. It provides services and an event publisher of
    /// its own, and announces them to itself through its secondary configuration listener, as
    /// another process would.
    /// </summary>
    public sealed class NetworkFixture : IDisposable
    {
        public readonly LogCollector Log = new LogCollector();
        public readonly ConcurrentQueue<ServiceStatusEventArgs> GlobalChanges = new ConcurrentQueue<ServiceStatusEventArgs>();
        public readonly ConcurrentQueue<ServiceStatusEventArgs> CalculatorChanges = new ConcurrentQueue<ServiceStatusEventArgs>();
        public readonly ConcurrentQueue<HeartbeatMessage> Heartbeats = new ConcurrentQueue<HeartbeatMessage>();
        public readonly Collector<Tick> Ticks = new Collector<Tick>();
        public readonly ChatListener ChatListener = new ChatListener();
        public ExampleProcess Peer { get; private set; }
        public ExampleProcess Hub { get; private set; }

        public NetworkFixture()
        {
            try
            {
                Start();
            }
            catch
            {
                // xunit calls no Dispose for a fixture whose constructor throws.
                Dispose();
                throw;
            }
        }

        private void Start()
        {
            // Every open WCF session holds a pool thread.
            Program.RaiseThreadPool(64);
            // Mono queues HTTP requests beyond two per server, also behind requests that never end.
            System.Net.ServicePointManager.DefaultConnectionLimit = 64;
            // The peer starts first and misses the hub; the hub then comes up and the peer's
            // retry thread finds it. This process starts once the hub serves.
            Peer = new ExampleProcess("peer");
            Wait.For(() => Peer.Has("not reached"), "the peer to miss the hub");
            Hub = new ExampleProcess("hub");
            Wait.For(() => Peer.Has("peer: 2 + 3 = 5"), "the hub to serve the peer");

            var manager = NetworkConnectionManager.Instance;
            manager.RemoteAddress = "127.0.0.1";
            manager.RegisterGlobalServiceChangeHandler((s, e) => GlobalChanges.Enqueue(e));
            manager.RegisterServiceChangeHandler<ICalculator>((s, e) => CalculatorChanges.Enqueue(e));
            manager.OnServiceHeartbeat += (s, m) => Heartbeats.Enqueue(m);
            manager.RegisterCallback<IChat>(ChatListener);

            manager.AddService(new Doubler(), typeof(Doubler));
            manager.AddService(ServiceMessageModel.Simplex, typeof(Echo));
            manager.AddService<ITagger, Tagger>(new Tagger(), "fixed");
            manager.AddService<Chat>(ServiceMessageModel.Duplex);
            manager.AddService<IGenericReceiver<Reading>>(ServiceMessageModel.EventModel);
            manager.AddEventHandler<IGenericReceiver<Tick>, Collector<Tick>>(Ticks);
            manager.AddEventHandler<IGenericReceiver<Reading>, ReadingHandler>();

            manager.Start(Log);
            // A reply the hub could not send is sent again on the next poll of the override.
            Wait.For(() => manager.RequestGroupId<ICalculator>() != null, "the hub's calculator", 120);

            var secondary = WCFConfigurationManager.Default.RetrieveConfigurationListeners()[0].ToExternalEndpoint();
            var listener = new ChannelFactory<IAutoConnectable>(secondary).CreateChannel();
            Assert.Equal(4, listener.TestAutoConnector());
            var announcer = SimpleServiceDescription.CreateTargetedConfigChannelDescription("net.tcp://localhost:52429/Announcer", "announcer", "localhost", 52429, false, false, null);
            // Listed services are ignored when announced again, so a lost announcement is repeated.
            for (int attempt = 0; ; attempt++)
            {
                listener.OnExternalServiceChange(announcer, NetworkConnectionManager.InternalInstance.ProvidedServices.ToList());
                try
                {
                    Wait.For(() => manager.RequestGroupId<IChat>() != null && NetworkConnectionManager.InternalInstance.DesiredServices.ContainsKey(typeof(Reading)),
                        "this process's own services, announced to its secondary listener", 30);
                    break;
                }
                catch (TimeoutException) when (attempt < 2)
                {
                }
            }
        }

        public void Dispose()
        {
            Peer?.Dispose();
            Hub?.Dispose();
            NetworkConnectionManager.Instance.Stop();
            EndRetryThread();
        }

        /// <summary>
        /// The module's retry thread runs while the channel is out of reach; a request it starts
        /// while xunit unloads this domain never returns under Mono, and the unload waits for it.
        /// </summary>
        public static void EndRetryThread()
        {
            var retry = (Thread)typeof(NetworkConnectionManager).GetField("_autoDetectThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(NetworkConnectionManager.InternalInstance);
            if ((retry.ThreadState & System.Threading.ThreadState.Suspended) != 0)
            {
                retry.Resume();
            }
            if (retry.IsAlive)
            {
                retry.Abort();
            }
        }
    }

    [CollectionDefinition("Network")]
    public class NetworkCollection : ICollectionFixture<NetworkFixture>
    {
    }

    public static class Wait
    {
        public static void For(Func<bool> condition, string what, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("Timed out waiting for " + what);
                }
                Thread.Sleep(100);
            }
        }
    }
}
