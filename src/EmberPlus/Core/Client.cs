/*
 * Wraps one connected socket for a glow listener. Incoming bytes pass through Read into a
 * GlowReader, whose callbacks answer keep-alive requests on the socket, log errors and hand each
 * decoded root to the PlugInProvider. Outgoing containers pass through Write, which encodes them
 * into packages of at most MaxPackageLength and sends each one on the socket. Socket, Host and the
 * reader are shared by these paths and guarded by _sync: each path copies them under the lock and
 * then works on the copy, so once Dispose clears them, reads and sends do nothing.
 */
#region Using Directives

using System;
using System.Linq;
using System.Net.Sockets;
using EmberLib;
using EmberLib.Framing;
using EmberLib.Glow;
using EmberLib.Glow.Framing;

#endregion

namespace EmberPlus.Core
{
    public class Client : IDisposable
    {
        private GlowReader _reader;
        /// <summary>
        /// Held only while Socket, Host and _reader are copied or cleared; no socket call runs
        /// inside the lock.
        /// </summary>
        private readonly object _sync = new object();

        public Client(GlowListener host, Socket socket, int maxPackageLength, PlugInProvider provider)
        {
            Host = host;
            Socket = socket;
            MaxPackageLength = maxPackageLength;
            Provider = provider;

            // The reader reports complete roots and keep-alive requests through these two
            // callbacks, and reports errors through the events attached below.
            _reader = new GlowReader(GlowReader_RootReady, GlowReader_KeepAliveRequestReceived);
            _reader.Error += GlowReader_Error;
            _reader.FramingError += GlowReader_FramingError;
        }

        public GlowListener Host { get; private set; }
        public int MaxPackageLength { get; private set; }
        public PlugInProvider Provider { get; private set; }
        public Socket Socket { get; private set; }

        #region IDisposable Members

        public void Dispose()
        {
            Socket oldSocket;
            GlowReader oldReader;

            // Clearing under the lock means Read, the send callback and the keep-alive handler see
            // either the old objects or null; a second Dispose finds nulls and does nothing.
            lock (_sync)
            {
                oldSocket = Socket;
                oldReader = _reader;

                Socket = null;
                _reader = null;
                Host = null;
            }

            // Close runs outside the lock, and any exception it throws is swallowed so that the
            // reader is still disposed.
            if (oldSocket != null)
                try
                {
                    oldSocket.Close();
                }
                catch { }

            if (oldReader != null)
                oldReader.Dispose();
        }

        #endregion

        public void Read(byte[] buffer, int count)
        {
            GlowReader reader;

            lock (_sync)
                reader = _reader;

            // After Dispose the reader is null and the bytes are dropped without error.
            if (reader != null)
                reader.ReadBytes(buffer, 0, count);
        }

        public void Write(GlowContainer glow)
        {
            // Encoding may yield several packages; the callback from CreateOutput sends each one
            // as it fills, and Finish flushes the last.
            var output = CreateOutput();
            glow.Encode(output);
            output.Finish();
        }

        private GlowOutput CreateOutput()
        {
            return new GlowOutput
            (
                MaxPackageLength, 0, (_, e) =>
                {
                    Socket socket;
                    GlowListener host;

                    lock (_sync)
                    {
                        socket = Socket;
                        host = Host;
                    }

                    // Once the client is disposed, the copied socket is null and the package is
                    // skipped.
                    if (socket != null)
                        try
                        {
                            socket.Send(e.FramedPackage, e.FramedPackageLength, SocketFlags.None);
                        }
                        catch (SocketException)
                        {
                            // A failed send asks the listener to close this client, unless Dispose
                            // has already cleared Host.
                            if (host != null)
                                host.CloseClient(this);
                        }
                }
            );
        }

        #region Event Handlers

        private void GlowReader_Error(object sender, GlowReader.ErrorArgs e)
        {
            Console.WriteLine("GlowReader error {0}: {1}", e.ErrorCode, e.Message);
        }

        private void GlowReader_FramingError(object sender, FramingReader.FramingErrorArgs e)
        {
            Console.WriteLine("GlowReader framing error: {0}", e.Message);
        }

        private void GlowReader_KeepAliveRequestReceived(object sender, FramingReader.KeepAliveRequestReceivedArgs e)
        {
            Socket socket;

            lock (_sync)
                socket = Socket;

            if (socket != null)
                socket.Send(e.Response, e.ResponseLength, SocketFlags.None);
        }

        private void GlowReader_RootReady(object sender, AsyncDomReader.RootReadyArgs e)
        {
            var root = e.Root as GlowContainer;
            var visitor = Element.CreateRoot();

            if (root != null)
            {
                // If the visitor accepts the root, its collected children are reported as one node
                // notice; otherwise the provider walks the root and raises an event for each
                // element it meets.
                if (root.Accept<object, bool>(visitor, null))
                {
                    var list = visitor.Children.ToList();
                    Provider.SetNodeNotice(list);
                }
                else
                {
                    Provider.Walk(root);
                }
            }
            else
            {
                // Roots that are not glow containers are only logged.
                Console.WriteLine("Unexpected Ember Root: {0} ({1})", e.Root, e.Root.GetType());
            }
        }

        #endregion
    }
}
