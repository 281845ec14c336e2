using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EmberLib.Glow;

namespace EmberPlus.Core
{
    /// <summary>
    /// Provider side of Ember+ links: accepts consumers on a port, gives each a Client, and feeds
    /// what they send through one PlugInProvider, whose query events it re-raises.
    /// </summary>
    public class GlowListener
    {
        private readonly TcpListener _listener;
        private readonly int _maxPackageLength;
        private readonly PlugInProvider _provider = new PlugInProvider();
        private readonly List<Client> _clients = new List<Client>();

        public GlowListener(int port, int maxPackageLength)
        {
            _maxPackageLength = maxPackageLength;
            _provider.EmberQueryEvent += (sender, args) =>
            {
                if (EmberQueryEvent != null)
                    EmberQueryEvent(sender, args);
            };
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public event PlugInProvider.EventHandler EmberQueryEvent;

        /// <summary>
        /// Sends the tree to every connected consumer; false when there is none.
        /// </summary>
        public bool Write(GlowContainer glow)
        {
            List<Client> clients;
            lock (_clients)
                clients = _clients.ToList();

            foreach (var client in clients)
            {
                try
                {
                    client.Write(glow);
                }
                catch (ObjectDisposedException)
                {
                    CloseClient(client);
                }
            }
            return clients.Count > 0;
        }

        public void CloseClient(Client client)
        {
            lock (_clients)
                _clients.Remove(client);
            client.Dispose();
        }

        private void Accept()
        {
            while (true)
            {
                var socket = _listener.AcceptSocket();
                var client = new Client(this, socket, _maxPackageLength, _provider);
                lock (_clients)
                    _clients.Add(client);
                new Thread(() => Receive(client, socket)) { IsBackground = true }.Start();
            }
        }

        private void Receive(Client client, Socket socket)
        {
            var buffer = new byte[4096];
            try
            {
                int count;
                while ((count = socket.Receive(buffer)) > 0)
                {
                    // The provider holds one client at a time, so reads are taken one by one.
                    lock (_provider)
                    {
                        _provider.ReadGlow(client);
                        client.Read(buffer, count);
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            CloseClient(client);
        }
    }
}
