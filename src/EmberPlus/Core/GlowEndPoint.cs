/*
 * Keeps one TCP connection from a consumer to an Ember+ provider and moves Glow trees in both
 * directions. Connect opens the socket within a time limit, then a background thread feeds
 * received bytes to a GlowReader, whose callbacks decode trees, answer keep-alive requests and
 * report decoding errors. Write encodes a tree into framed packages on the caller's thread, and it
 * shares the _sync lock with the keep-alive answers so their bytes cannot interleave on the
 * stream. _client is the shared state: Close clears it before closing the socket, and that is how
 * the receive thread tells a local close from a lost link.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using EmberLib;
using EmberLib.Framing;
using EmberLib.Glow;
using EmberLib.Glow.Framing;

namespace EmberPlus.Core
{
    /// <summary>
    /// Consumer side of an Ember+ link: one TCP connection to a provider. Received trees are raised
    /// as GlowRootReady; bad data and a lost link are raised as Notification.
    /// </summary>
    public class GlowEndPoint
    {
        public class GlowRootReadyArgs : EventArgs
        {
            public GlowRootReadyArgs(GlowContainer root)
            {
                Root = root;
            }

            public GlowContainer Root { get; private set; }
        }

        public class NotificationArgs : EventArgs
        {
            public enum NotificationType
            {
                /// <summary>Received bytes that cannot be decoded.</summary>
                InvalidData,
                /// <summary>A receive failure, or the provider closed the connection.</summary>
                ConsumerException,
            }

            public NotificationArgs(NotificationType notificationType, string message)
            {
                this.notificationType = notificationType;
                this.message = message;
            }

            public NotificationType notificationType { get; private set; }
            public string message { get; private set; }
        }

        /// <summary>
        /// Package size handed to GlowOutput in Write; each framed package the output produces is
        /// written to the stream by its callback.
        /// </summary>
        private const int MaxPackageLength = 1024;
        /// <summary>
        /// A provider that does not accept within this time makes Connect return false.
        /// </summary>
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

        private readonly object _sync = new object();
        /// <summary>
        /// Set only after a successful connect, and cleared by Close or by the receive thread when
        /// the link drops; readers copy it to a local first because another thread may null it at
        /// any time.
        /// </summary>
        private TcpClient _client;

        public GlowEndPoint(string hostName, int port)
        {
            HostName = hostName;
            TcpPort = port;
        }

        public event EventHandler<GlowRootReadyArgs> GlowRootReady;
        public event EventHandler<NotificationArgs> Notification;

        public string HostName { get; private set; }
        public int TcpPort { get; private set; }

        public bool Connected
        {
            get
            {
                var client = _client;
                return client != null && client.Connected;
            }
        }

        /// <summary>
        /// Connects and starts receiving; false when the provider cannot be reached in time.
        /// </summary>
        public bool Connect()
        {
            var client = new TcpClient();
            try
            {
                // TcpClient.Connect takes no timeout, so BeginConnect plus a wait on its handle
                // bounds the attempt; closing the client on timeout abandons the pending connect.
                var result = client.BeginConnect(HostName, TcpPort, null, null);
                if (!result.AsyncWaitHandle.WaitOne(ConnectTimeout))
                {
                    client.Close();
                    return false;
                }
                // A refused or failed connection surfaces here as SocketException and is caught
                // below.
                client.EndConnect(result);
            }
            catch (SocketException)
            {
                client.Close();
                return false;
            }

            // A new reader per connection, so framing state never carries over from an earlier
            // link.
            var reader = new GlowReader(Reader_RootReady, Reader_KeepAliveRequestReceived);
            reader.Error += (sender, e) => Notify(NotificationArgs.NotificationType.InvalidData, "Error " + e.ErrorCode + ": " + e.Message);
            reader.FramingError += (sender, e) => Notify(NotificationArgs.NotificationType.InvalidData, e.Message);
            // Assigned before the thread starts so that Receive's CompareExchange finds this same
            // client.
            _client = client;
            new Thread(() => Receive(client, reader)) { IsBackground = true }.Start();
            return true;
        }

        public void Close()
        {
            var client = _client;
            _client = null;
            if (client != null)
                client.Close();
        }

        /// <summary>
        /// Encodes the tree and sends it in framed packages; false when not connected or sending fails.
        /// </summary>
        public bool Write(GlowContainer glow)
        {
            var client = _client;
            if (client == null || !client.Connected)
                return false;
            try
            {
                var stream = client.GetStream();
                // The callback writes each package straight to the stream during Encode and
                // Finish, which is why both run under _sync.
                var output = new GlowOutput(MaxPackageLength, 0, (_, e) => stream.Write(e.FramedPackage, 0, e.FramedPackageLength));
                lock (_sync)
                {
                    glow.Encode(output);
                    // Finish emits the last, partly filled package; without it the tail of the
                    // tree would never be sent.
                    output.Finish();
                }
                return true;
            }
            catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException || exception is InvalidOperationException)
            {
                // A link lost mid-write is reported only through this false; the receive thread
                // raises the Notification.
                return false;
            }
        }

        private void Receive(TcpClient client, GlowReader reader)
        {
            // Kept when Read returns 0, meaning the provider closed the connection in an orderly
            // way.
            string error = "Connection closed by " + HostName + ":" + TcpPort;
            try
            {
                var stream = client.GetStream();
                var buffer = new byte[4096];
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    reader.ReadBytes(buffer, 0, count);
            }
            catch (Exception exception) when (exception is IOException || exception is SocketException || exception is ObjectDisposedException)
            {
                error = exception.Message;
            }
            // Called on every exit path, whether the loop ended normally or by an exception.
            reader.Dispose();

            // A connection closed by Close is not reported.
            if (Interlocked.CompareExchange(ref _client, null, client) == client)
            {
                // Reached only while _client still held this connection; a later Connect that
                // replaced _client also keeps this thread quiet.
                client.Close();
                Notify(NotificationArgs.NotificationType.ConsumerException, error);
            }
        }

        private void Reader_RootReady(object sender, AsyncDomReader.RootReadyArgs e)
        {
            // Anything decoded that is not a Glow container is reported as InvalidData instead of
            // being raised.
            var root = e.Root as GlowContainer;
            if (root == null)
                Notify(NotificationArgs.NotificationType.InvalidData, "Unexpected Ember root: " + e.Root.GetType());
            else if (GlowRootReady != null)
                GlowRootReady(this, new GlowRootReadyArgs(root));
        }

        private void Reader_KeepAliveRequestReceived(object sender, FramingReader.KeepAliveRequestReceivedArgs e)
        {
            var client = _client;
            if (client != null)
            {
                // The keep-alive answer takes the same lock as Write, so it is never inserted in
                // the middle of a framed package.
                lock (_sync)
                    client.GetStream().Write(e.Response, 0, e.ResponseLength);
            }
        }

        /// <summary>
        /// Called from the receive thread, so Notification handlers, like GlowRootReady handlers,
        /// run on that thread and not on the caller's.
        /// </summary>
        private void Notify(NotificationArgs.NotificationType notificationType, string message)
        {
            if (Notification != null)
                Notification(this, new NotificationArgs(notificationType, message));
        }
    }
}
