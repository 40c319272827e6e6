// Stand-in for Unity Netcode's NetworkTransport and the Unity Transport (Unity.Netcode.Transports.UTP.UnityTransport), written from
// the scripts' calls and the packages' public docs: each peer is its own process; the server listens on the address and port that
// SetConnectionData names and each client connects there over a loopback TCP socket. Frames are [int32 length][kind][bytes]; the
// transport pings each connection twice a second for GetCurrentRtt.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Netcode's NetworkEvent also has a TransportFailure member, which this stub leaves out, so
    /// nothing here can report a transport failure.
    /// </summary>
    public enum NetworkEvent { Data, Connect, Disconnect, Nothing }

    public abstract class NetworkTransport : MonoBehaviour
    {
        // The round-trip time to a peer in milliseconds (0 when unknown).
        public abstract ulong GetCurrentRtt(ulong clientId);
        internal abstract bool StartServer();
        internal abstract bool StartClient();
        /// <summary>
        /// Netcode's NetworkTransport declares these members public, its Send takes an
        /// ArraySegment&lt;byte&gt; with a NetworkDelivery mode and its PollEvent also gives a
        /// receive time; this stub's Send takes a plain byte array and no delivery mode, so every
        /// message goes over the same ordered stream.
        /// </summary>
        internal abstract void Send(ulong clientId, byte[] payload);
        internal abstract NetworkEvent PollEvent(out ulong clientId, out byte[] payload);
        internal abstract void DisconnectRemoteClient(ulong clientId);
        internal abstract void Shutdown();
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new() { Address = "127.0.0.1", Port = 7777 };
        const int MaxConnectAttempts = 60, ConnectTimeoutMS = 1000;
        enum Frame : byte { Data, Ping, Pong }

        sealed class Link
        {
            public ulong Id;
            public TcpClient Socket;
            public long RttTicks;
        }

        readonly ConcurrentQueue<(NetworkEvent kind, ulong id, byte[] payload)> events = new();
        readonly ConcurrentDictionary<ulong, Link> links = new();
        TcpListener listener;
        Timer pinger;
        long nextClientId;
        volatile bool running;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null) =>
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };

        public override ulong GetCurrentRtt(ulong clientId) =>
            links.TryGetValue(clientId, out Link link) ? (ulong)(link.RttTicks * 1000 / Stopwatch.Frequency) : 0;

        internal override bool StartServer()
        {
            string address = string.IsNullOrEmpty(ConnectionData.ServerListenAddress) ? ConnectionData.Address : ConnectionData.ServerListenAddress;
            try
            {
                listener = new TcpListener(IPAddress.Parse(address), ConnectionData.Port);
                listener.Start();
            }
            catch (Exception e) when (e is SocketException or FormatException)
            {
                UnityEngine.Debug.LogError($"Server failed to bind to {address}:{ConnectionData.Port}: {e.Message}");
                listener = null;
                return false;
            }
            Begin();
            new Thread(() =>
            {
                while (running)
                {
                    try { Open(listener.AcceptTcpClient(), (ulong)Interlocked.Increment(ref nextClientId)); }
                    catch (Exception) { return; }
                }
            }) { IsBackground = true, Name = "UnityTransport accept" }.Start();
            return true;
        }

        // Connects in the background, trying again each second as Unity Transport does; Disconnect is reported if no attempt succeeds.
        internal override bool StartClient()
        {
            Begin();
            ConnectionAddressData target = ConnectionData;
            new Thread(() =>
            {
                for (int attempt = 0; attempt < MaxConnectAttempts && running; attempt++)
                {
                    var started = Stopwatch.StartNew();
                    var socket = new TcpClient();
                    try
                    {
                        if (socket.ConnectAsync(target.Address, target.Port).Wait(ConnectTimeoutMS) && running)
                        {
                            Open(socket, NetworkManager.ServerClientId);
                            return;
                        }
                    }
                    catch (Exception) { }
                    socket.Dispose();
                    int left = ConnectTimeoutMS - (int)started.ElapsedMilliseconds;
                    if (left > 0) Thread.Sleep(left);
                }
                if (running) events.Enqueue((NetworkEvent.Disconnect, NetworkManager.ServerClientId, null));
            }) { IsBackground = true, Name = "UnityTransport connect" }.Start();
            return true;
        }

        void Begin()
        {
            running = true;
            pinger = new Timer(_ =>
            {
                byte[] now = BitConverter.GetBytes(Stopwatch.GetTimestamp());
                foreach (Link link in links.Values) Write(link, Frame.Ping, now);
            }, null, 0, 500);
        }

        void Open(TcpClient socket, ulong id)
        {
            socket.NoDelay = true;
            var link = new Link { Id = id, Socket = socket };
            links[id] = link;
            events.Enqueue((NetworkEvent.Connect, id, null));
            new Thread(() => Read(link)) { IsBackground = true, Name = "UnityTransport receive " + id }.Start();
        }

        void Read(Link link)
        {
            try
            {
                Stream stream = link.Socket.GetStream();
                var header = new byte[5];
                while (true)
                {
                    stream.ReadExactly(header);
                    var body = new byte[BitConverter.ToInt32(header, 0)];
                    stream.ReadExactly(body);
                    switch ((Frame)header[4])
                    {
                        case Frame.Data: events.Enqueue((NetworkEvent.Data, link.Id, body)); break;
                        case Frame.Ping: Write(link, Frame.Pong, body); break;
                        case Frame.Pong: link.RttTicks = Stopwatch.GetTimestamp() - BitConverter.ToInt64(body); break;
                    }
                }
            }
            catch (Exception) { }
            // A link this side closed itself is already gone: only a loss the peer caused is reported.
            if (links.TryRemove(new(link.Id, link))) events.Enqueue((NetworkEvent.Disconnect, link.Id, null));
            link.Socket.Dispose();
        }

        static void Write(Link link, Frame kind, byte[] body)
        {
            var frame = new byte[body.Length + 5];
            BitConverter.TryWriteBytes(frame, body.Length);
            frame[4] = (byte)kind;
            body.CopyTo(frame, 5);
            try { lock (link) link.Socket.GetStream().Write(frame); }
            catch (Exception) { link.Socket.Dispose(); }
        }

        internal override void Send(ulong clientId, byte[] payload)
        {
            if (links.TryGetValue(clientId, out Link link)) Write(link, Frame.Data, payload);
        }

        internal override NetworkEvent PollEvent(out ulong clientId, out byte[] payload)
        {
            if (events.TryDequeue(out var e)) { clientId = e.id; payload = e.payload; return e.kind; }
            clientId = 0;
            payload = null;
            return NetworkEvent.Nothing;
        }

        // Closes the sending side: what was sent still arrives, then the peer sees the end of the stream.
        internal override void DisconnectRemoteClient(ulong clientId)
        {
            if (!links.TryRemove(clientId, out Link link)) return;
            try { lock (link) link.Socket.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { link.Socket.Dispose(); }
        }

        internal override void Shutdown()
        {
            running = false;
            pinger?.Dispose();
            listener?.Stop();
            listener = null;
            foreach (ulong id in links.Keys) DisconnectRemoteClient(id);
            events.Clear();
        }

        void OnDestroy() => Shutdown();
    }
}
