/*
 * Runs EmberPlusConsumer against an EmberPlusProvider in the same process on a free loopback port,
 * where Box answers the consumer's queries from a fixed tree of two nodes. The tests connect, let
 * the consumer walk the tree until it raises its configuration-ready event, then check the
 * identifier-keyed configuration it builds, its change events when the provider pushes values, the
 * message it sends when a value is modified, and how it reports a lost or failed connection.
 * Events come from other threads, so the tests wait on ManualResetEventSlim or SpinWait for up to
 * five seconds and sleep briefly before counting, so that a late extra event would show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EmberLib.Glow;
using EmberPlus.Core;
using Xunit;

namespace LsmConnect.Tests
{
    /// <summary>
    /// EmberPlusConsumer against the project's own EmberPlusProvider, over 127.0.0.1.
    /// </summary>
    public class EmberPlusTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Binding port 0 lets the OS pick a free port, which is read and then released for the
        /// test's own provider or listener.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The parameter's type is taken from its value, so the two always agree.
        /// </summary>
        private static GlowParameter Parameter(int number, string identifier, GlowValue value)
        {
            return new GlowParameter(number) { Identifier = identifier, Value = value, Type = value.Type };
        }

        /// <summary>
        /// A provider whose root holds node 1 "device" and node 2 "empty"; asked for node 1, it sends
        /// parameters 1 "gain" (integer) and 2 "name" (string), and for node 2 the bare node, which
        /// has no children. Queries are recorded.
        /// </summary>
        private class Box
        {
            public readonly EmberPlusProvider Provider;
            /// <summary>
            /// Every event in arrival order, locked because the provider raises them while the test
            /// thread reads the list.
            /// </summary>
            public readonly List<EmberDataEventArgs> Queries = new List<EmberDataEventArgs>();

            public Box(int port)
            {
                Provider = new EmberPlusProvider(port, 1024);
                Provider.EmberDataEvent += (sender, args) =>
                {
                    lock (Queries)
                        Queries.Add(args);
                    // Only the first Command, the root query, gets the listing of both nodes;
                    // later Commands get no answer.
                    if (args.Args == "Command" && Queries.Count == 1)
                    {
                        var root = new GlowRootElementCollection();
                        root.Insert(new GlowNode(1) { Identifier = "device" });
                        root.Insert(new GlowNode(2) { Identifier = "empty" });
                        Provider.Write(root);
                    }
                    else if (args.Args == "Node" && args.EmberArgs is GlowNode node && node.Number == 1)
                    {
                        // Node 1 is answered with gain = 5 and name = "box".
                        Provider.Write(DeviceNode(Parameter(1, "gain", new GlowValue(5)), Parameter(2, "name", new GlowValue("box"))));
                    }
                    else if (args.Args == "Node" && args.EmberArgs is GlowNode empty && empty.Number == 2)
                    {
                        // Node 2 is answered with the bare node, so the consumer finds no children
                        // to ask for under it.
                        var root = new GlowRootElementCollection();
                        root.Insert(new GlowNode(2));
                        Provider.Write(root);
                    }
                };
            }

            /// <summary>
            /// Wraps the parameters in node 1 "device" under a root; used for the first answer and
            /// again to push new values.
            /// </summary>
            public static GlowRootElementCollection DeviceNode(params GlowParameter[] parameters)
            {
                var node = new GlowNode(1) { Identifier = "device" };
                foreach (var parameter in parameters)
                    node.EnsureChildren().Insert(parameter);
                var root = new GlowRootElementCollection();
                root.Insert(node);
                return root;
            }
        }

        private static EmberPlusConsumer.ConfigurationReadyArgs ConnectAndFetch(EmberPlusConsumer consumer)
        {
            EmberPlusConsumer.ConfigurationReadyArgs ready = null;
            var done = new ManualResetEventSlim();
            // The handler is attached before the fetch, so the ready event cannot be missed.
            consumer._configurationReadyEvent += (sender, args) => { ready = args; done.Set(); };
            Assert.True(consumer.Connect());
            Assert.True(consumer.GetDeviceConfiguration());
            Assert.True(done.Wait(Timeout), "configuration not ready");
            return ready;
        }

        [Fact]
        public void ConsumerFetchesTheWholeTreeDirectoryByDirectory()
        {
            int port = FreePort();
            var box = new Box(port);
            var consumer = new EmberPlusConsumer("127.0.0.1", port);

            var configuration = ConnectAndFetch(consumer).Configuration;

            Assert.Equal(2, configuration.Count);
            // The integer arrives as a LongInteger, keyed by its identifier.
            Assert.Equal(ParameterType.LongInteger, configuration["gain"].Value.Type);
            Assert.Equal(5, configuration["gain"].Value.LongValue);
            Assert.Equal(ParameterType.String, configuration["name"].Value.Type);
            Assert.Equal("box", configuration["name"].Value.StringValue);
            // The root query, then each node query walked as its node and its command; the empty
            // node is asked once.
            Thread.Sleep(200);
            Assert.Equal(new[] { "Command", "Node", "Command", "Node", "Command" }, box.Queries.Select(q => q.Args));
            consumer.Disconnect();
        }

        [Fact]
        public void ValueWrittenByTheProviderRaisesOneChangeEvent()
        {
            int port = FreePort();
            var box = new Box(port);
            var consumer = new EmberPlusConsumer("127.0.0.1", port);
            ConnectAndFetch(consumer);
            var changes = new List<Parameter>();
            var changed = new ManualResetEventSlim();
            // Attached after the fetch, so the initial values raise no change.
            consumer._parameterChangeEvent += (sender, args) => { changes.Add(args.Parameter); changed.Set(); };

            // Only "gain" differs from what the consumer holds.
            box.Provider.Write(Box.DeviceNode(Parameter(1, "gain", new GlowValue(7)), Parameter(2, "name", new GlowValue("box"))));

            Assert.True(changed.Wait(Timeout));
            // The pause lets any second event arrive, such as one for the unchanged "name", so
            // that Assert.Single would catch it.
            Thread.Sleep(200);
            var change = Assert.Single(changes);
            Assert.Equal("gain", change.Identifier);
            Assert.Equal(7, change.Value.LongValue);
            consumer.Disconnect();
        }

        [Fact]
        public void ModifyParameterValueReachesTheProviderAsANodeNotice()
        {
            int port = FreePort();
            var box = new Box(port);
            var consumer = new EmberPlusConsumer("127.0.0.1", port);
            ConnectAndFetch(consumer);

            // Identifiers match regardless of case, as "NAME" finds "name"; text that is not a
            // number for the integer "gain", or an unknown identifier, gives false.
            Assert.True(consumer.ModifyParameterValue("NAME", "other"));
            Assert.False(consumer.ModifyParameterValue("gain", "not a number"));
            Assert.False(consumer.ModifyParameterValue("unknown", "1"));

            EmberDataEventArgs notice = null;
            Assert.True(SpinWait.SpinUntil(() => { lock (box.Queries) return (notice = box.Queries.Find(q => q.Elementlist != null)) != null; }, Timeout));
            Assert.Equal("Node", notice.Args);
            // The new value travels inside its parent: node 1 holding only parameter 2 with the
            // new string.
            var node = Assert.Single(notice.Elementlist);
            Assert.Equal(ElementType.Node, node.Type);
            Assert.Equal(1, node.Number);
            var parameter = Assert.Single(node.Children);
            Assert.Equal(ElementType.Parameter, parameter.Type);
            Assert.Equal(2, parameter.Number);
            Assert.Equal("other", parameter.Value.String);
            consumer.Disconnect();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UndecodableDataOrAClosedPeerLosesTheConnection(bool sendGarbage)
        {
            // A bare TcpListener stands in as a peer that does not speak Ember+.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var consumer = new EmberPlusConsumer("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            var lost = new ManualResetEventSlim();
            consumer._ConnectionLostEvent += (sender, args) => lost.Set();

            Assert.True(consumer.Connect());
            var socket = listener.AcceptSocket();
            // With sendGarbage set, the peer sends a few bytes that the test expects the consumer
            // to fail to decode; otherwise it closes the socket; either way the lost event must
            // follow.
            if (sendGarbage)
                socket.Send(new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07 });
            else
                socket.Close();

            Assert.True(lost.Wait(Timeout));
            // After the loss the consumer is disconnected and refuses to fetch.
            Assert.False(consumer.Connected);
            Assert.False(consumer.GetDeviceConfiguration());
            consumer.Disconnect();
            listener.Stop();
        }

        [Fact]
        public void UnreachableProviderDoesNotConnect()
        {
            // Nothing listens on the freshly freed port, so Connect returns false.
            var consumer = new EmberPlusConsumer("127.0.0.1", FreePort());

            Assert.False(consumer.Connect());
            Assert.False(consumer.Connected);
        }
    }
}
