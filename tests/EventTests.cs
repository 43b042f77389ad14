/*
 * Checks that events sent through the module's publisher proxies arrive whole at handlers hosted
 * in this process, that queue messages reach their receivers, and that diagnostics are gated by
 * TraceEnabled. EventHosting.Host puts a handler online as a WCF service, and NetworkJobTests uses
 * it too. Publisher lets the caller change the event description before the factory builds the
 * proxy, then subscribes a freshly hosted handler, so every setting a test needs must be set in
 * the configure callback. The queue tests bypass MSMQ by pointing a queue proxy straight at a
 * receiver wrapper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using System.ServiceModel.MsmqIntegration;
using WCFCommunications.Interface.Biz_Entities;
using WCFCommunications.Interface.Biz_Entities.Queue;
using WCFCommunications.Interface.Constants;
using WCFCommunications.Interface.Services;
using WCFCommunications.Module;
using WCFCommunications.Module.Biz_Entities;
using WCFCommunications.Module.Services;
using WCFCommunications.Module.Services.QueueProxy;
using Xunit;

namespace WCFCommunications.Tests
{
    /// <summary>
    /// The data contract lets the serializer carry Text; it is the payload of every event test in
    /// this file.
    /// </summary>
    [DataContract]
    public class Sample
    {
        [DataMember]
        public string Text { get; set; }
    }

    public static class EventHosting
    {
        /// <summary>Hosts a handler at an address and returns the description a publisher subscribes.</summary>
        public static SimpleServiceDescription Host<T>(GenericReceiver<T> handler, string address)
        {
            // Taking the contract from IGenericReceiver<T> lets a handler of any message type be
            // hosted; the address goes in twice, first with the Http binding and then with
            // MessageBinding.Unknown.
            var description = new SimpleServiceDescription(ContractDescription.GetContract(typeof(IGenericReceiver<T>)), MessageBinding.Http,
                address, MessageBinding.Unknown, address, 0, null, 0, null, "handler", "localhost", 0, "localhost", 0, false, false, null);
            // The host is given the handler object itself, so the Received and Calls lists the
            // tests read belong to the instance that serves the messages.
            NetworkManagerUtilities.CreateServiceHost(handler.GetType(), description, handler, new NetworkResourceManager(), false);
            return description;
        }

        /// <summary>An event proxy made by the module's own factory, with one subscribed handler.</summary>
        public static IGenericReceiver<Sample> Publisher(Action<SimpleServiceDescription> configure, Collector<Sample> handler, string address)
        {
            var description = WCFConfigurationManager.Default.RetrieveEventDescription(typeof(IGenericReceiver<Sample>), MessageBinding.Http, "");
            // This runs before the proxy is created, so compression or batching flags set here are
            // the ones the factory builds the proxy with.
            configure(description);
            var proxy = NetworkManagerUtilities.CreateEventServiceProxy<IGenericReceiver<Sample>>(description, new NetworkResourceManager());
            ((ISubscriptionManager<IGenericReceiver<Sample>>)proxy).Subscribe(Host(handler, address));
            return proxy;
        }
    }

    public class EventTests
    {
        [Fact]
        public void CompressedEventsTravelCompressedAndArriveWhole()
        {
            var handler = new Collector<Sample>();
            var proxy = EventHosting.Publisher(d => d.UseCompression = true, handler, "http://localhost:52431/Compressed");
            // One single send and a two-item batch make three samples in all.
            proxy.Receive("g", new Sample { Text = "one" });
            proxy.BatchReceive("g", new List<Sample> { new Sample { Text = "two" }, new Sample { Text = "three" } });

            Wait.For(() => handler.Received.Count == 3, "three samples");
            // Arrival order is not fixed, so texts and call names are both sorted before
            // comparing.
            Assert.Equal(new[] { "one", "three", "two" }, handler.Received.Select(s => s.Text).OrderBy(t => t));
            Assert.Equal(new[] { "Batch2", "Compressed", "CompressedBatch" }, handler.Calls.OrderBy(c => c));
            ((IDisposable)proxy).Dispose();

            // A compressed message is read only as the types its receiver expects.
            Assert.Throws<SerializationException>(() => GenericReceiver<Sample>.Decompress(GenericReceiver<Reading>.Compress(new Reading { Value = 1 })));
        }

        [Fact]
        public void BatchedEventsGoOutWhenTheBatchIsFullOrTheIntervalPasses()
        {
            var handler = new Collector<Sample>();
            // With BatchSize 3, the proxy flushes as soon as three events are queued; fewer wait
            // for the 500 ms interval.
            var proxy = EventHosting.Publisher(d => { d.IsAutoBatch = true; d.BatchSize = 3; d.BatchInterval = TimeSpan.FromMilliseconds(500); },
                handler, "http://localhost:52432/Batched");
            // Three sends fill the batch, so they go out together as one call.
            for (int i = 0; i < 3; i++)
            {
                proxy.Receive("g", new Sample { Text = "full" + i });
            }
            Wait.For(() => handler.Received.Count == 3, "a full batch");
            // A lone fourth event cannot fill a batch, so only the interval sends it, as a batch
            // of one.
            proxy.Receive("g", new Sample { Text = "late" });
            Wait.For(() => handler.Received.Count == 4, "the batch after the interval");

            // This list is not sorted: the full batch must be delivered before the interval batch.
            Assert.Equal(new[] { "Batch3", "Batch1" }, handler.Calls);
            ((IDisposable)proxy).Dispose();
        }
    }

    public class QueueTests
    {
        [Fact]
        public void QueueReceiverReadsWhatTheQueueProxyWrites()
        {
            // MSMQ cannot run under Mono: the writer's channel is replaced by the reader it would reach.
            var handler = new Collector<Sample>();
            Writer(QueueOperations.CreateQueueReceiverWrapper(handler)).Receive("queue", new Sample { Text = "queued" });
            // Single also proves that exactly one message was delivered.
            Assert.Equal("queued", handler.Received.Single().Text);

            // A single-call handler is made for the message.
            Writer(QueueOperations.CreateQueueReceiverWrapper<Reading, ReadingHandler>()).Receive("queue", new Reading { Value = -1 });
            // Values is static and other tests add to it, so only membership is checked.
            Assert.Contains(-1, ReadingHandler.Values);
        }

        private static MulticastQueueEventProxy<IGenericReceiver<M>, M> Writer<M>(IMsmqReceiver<M> reader)
        {
            // GetUninitializedObject runs no constructor, so every field of the writer is left at
            // its default and no queue is opened; only _remoteProxy is then set, to the reader.
            var writer = (MulticastQueueEventProxy<IGenericReceiver<M>, M>)FormatterServices.GetUninitializedObject(typeof(MulticastQueueEventProxy<IGenericReceiver<M>, M>));
            typeof(MulticastQueueEventProxy<IGenericReceiver<M>, M>).GetField("_remoteProxy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(writer, reader);
            return writer;
        }
    }

    public class DiagnosticsTests
    {
        [Fact]
        public void MessagesReachTraceAndTheLoggerOnlyWhileTracingIsOn()
        {
            var logger = new LogCollector();
            var trace = new System.IO.StringWriter();
            var listener = new TextWriterTraceListener(trace);
            // Trace.Listeners is shared by the whole process, so the listener is removed again in
            // the finally block.
            Trace.Listeners.Add(listener);
            var diagnostics = NetworkDiagnosticsManager.Instance;
            // Instance is a shared singleton; the previous logger is kept so it can be put back.
            var previous = diagnostics.Logger;
            diagnostics.Logger = logger;
            try
            {
                // The first message of a process only creates the trace sources.
                diagnostics.Log("first");
                // Formatting gives "traced 1", which both the logger and the trace must receive
                // under the "[Networking]" prefix.
                diagnostics.Log(NetworkDiagnosticsSource.AutoServer, "traced {0}", 1);
                // With tracing off, the error below must reach neither the logger nor the trace.
                diagnostics.TraceEnabled = false;
                diagnostics.LogError("untraced {0}", 2);
            }
            finally
            {
                // Restored so that tests sharing the singleton see tracing on.
                diagnostics.TraceEnabled = true;
                diagnostics.Logger = previous;
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains("[Networking] traced 1", logger.Lines);
            Assert.Contains("[Networking] traced 1", trace.ToString());
            Assert.False(logger.Has("untraced"));
            Assert.DoesNotContain("untraced", trace.ToString());
        }
    }
}
