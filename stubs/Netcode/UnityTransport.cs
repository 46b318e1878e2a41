// Stand-in of Unity Transport for Netcode (not Unity's package): UnityTransport carrying Netcode's payloads
// over real TCP sockets. Each frame on the wire is a 4-byte little-endian length, a kind byte (data, ping,
// pong) and the bytes. A listener thread accepts connections and one reader thread per connection queues
// the events that PollEvent hands out on the main thread; a closed socket gives a Disconnect event, and a
// peer not heard from for DisconnectTimeoutMS is dropped. The server is transport id 0, clients 1, 2, ...
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// Drops any earlier session on each start, then uses background threads to connect or accept
    /// and to read frames into a queue, which PollEvent empties on the main thread. Unlike Unity's
    /// UnityTransport, which runs over UDP through the Unity Transport package, this stub uses
    /// plain TCP. OnEarlyUpdate, called once a frame, sends timestamped pings whose echoes set the
    /// round-trip time. It also drops quiet peers with a ProtocolTimeout disconnect. On a client,
    /// PollEvent records a disconnect's reason through SetDisconnectEvent, so the manager can
    /// report it.
    /// </summary>
    public class UnityTransport : NetworkTransport
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };
        public int ConnectTimeoutMS { get; set; } = 1000;
        public int MaxConnectAttempts { get; set; } = 60;
        public int DisconnectTimeoutMS { get; set; } = 30000;
        public int HeartbeatTimeoutMS { get; set; } = 500;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
        }

        public override ulong ServerClientId => 0;

        private const byte DataFrame = 0, PingFrame = 1, PongFrame = 2;

        private struct QueuedEvent
        {
            public NetworkEvent Type;
            public ulong Id;
            public byte[] Payload;
            public DisconnectEvents Why;
            public string Message;
        }

        // One started server or client; threads of an earlier session only ever touch their own.
        private sealed class Session
        {
            public readonly ConcurrentQueue<QueuedEvent> Events = new ConcurrentQueue<QueuedEvent>();
            public readonly ConcurrentDictionary<ulong, Connection> Connections = new ConcurrentDictionary<ulong, Connection>();
            public volatile bool Running = true;
            public TcpListener Listener;
            public long NextId = 0;
        }

        private sealed class Connection
        {
            public ulong Id;
            public Socket Socket;
            public NetworkStream Stream;
            public readonly object WriteLock = new object();
            public volatile bool Closing;
            public long LastHeard = Clock.ElapsedMilliseconds;
            public long LastPing = Clock.ElapsedMilliseconds;
            public long Rtt;
            public Timer CloseLater;
        }

        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        private Session session;
        private bool isServer;

        /// <summary>
        /// This stub does nothing here, unlike Unity's UnityTransport, which does its setup in
        /// Initialize; here the connection settings are read only when StartServer or StartClient
        /// runs.
        /// </summary>
        public override void Initialize(NetworkManager networkManager = null)
        {
        }

        public override bool StartServer()
        {
            Shutdown();
            string listen = string.IsNullOrEmpty(ConnectionData.ServerListenAddress) ? ConnectionData.Address : ConnectionData.ServerListenAddress;
            if (!IPAddress.TryParse(listen ?? "", out IPAddress address))
            {
                UnityEngine.Debug.LogError("[UnityTransport] Invalid network endpoint: " + listen + ":" + ConnectionData.Port + ".");
                return false;
            }
            Session s = new Session();
            try
            {
                s.Listener = new TcpListener(address, ConnectionData.Port);
                s.Listener.Start();
            }
            catch (SocketException e)
            {
                UnityEngine.Debug.LogError("[UnityTransport] Server failed to bind to " + listen + ":" + ConnectionData.Port + " (" + e.Message + "). This is usually caused by another process being bound to the same port.");
                s.Listener?.Stop();
                return false;
            }
            session = s;
            isServer = true;
            new Thread(() => AcceptLoop(s)) { IsBackground = true, Name = "UnityTransport accept" }.Start();
            return true;
        }

        public override bool StartClient()
        {
            Shutdown();
            if (!IPAddress.TryParse(ConnectionData.Address ?? "", out IPAddress address))
            {
                UnityEngine.Debug.LogError("[UnityTransport] Invalid network endpoint: " + ConnectionData.Address + ":" + ConnectionData.Port + ".");
                return false;
            }
            Session s = new Session();
            session = s;
            isServer = false;
            IPEndPoint endPoint = new IPEndPoint(address, ConnectionData.Port);
            int timeout = Math.Max(1, ConnectTimeoutMS), attempts = Math.Max(1, MaxConnectAttempts);
            new Thread(() => ConnectLoop(s, endPoint, timeout, attempts)) { IsBackground = true, Name = "UnityTransport connect" }.Start();
            return true;
        }

        private static void AcceptLoop(Session s)
        {
            while (s.Running)
            {
                Socket socket;
                try { socket = s.Listener.AcceptSocket(); }
                catch (Exception) { return; }
                if (!s.Running) { socket.Dispose(); return; }
                ulong id = (ulong)Interlocked.Increment(ref s.NextId);
                Open(s, id, socket);
            }
        }

        private static void ConnectLoop(Session s, IPEndPoint endPoint, int timeoutMs, int attempts)
        {
            string last = "no answer";
            for (int attempt = 0; attempt < attempts && s.Running; attempt++)
            {
                long started = Clock.ElapsedMilliseconds;
                Socket socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    using (CancellationTokenSource cancel = new CancellationTokenSource(timeoutMs))
                    {
                        socket.ConnectAsync(endPoint, cancel.Token).AsTask().GetAwaiter().GetResult();
                    }
                    if (!s.Running) { socket.Dispose(); return; }
                    Open(s, 0, socket);
                    return;
                }
                catch (Exception e)
                {
                    socket.Dispose();
                    last = e is OperationCanceledException ? "timed out" : e.Message;
                }
                long left = timeoutMs - (Clock.ElapsedMilliseconds - started);
                if (left > 0) Thread.Sleep((int)left);
            }
            if (!s.Running) return;
            s.Events.Enqueue(new QueuedEvent
            {
                Type = NetworkEvent.Disconnect, Id = 0, Why = DisconnectEvents.MaxConnectionAttempts,
                Message = "Failed to connect to " + endPoint + " after " + attempts + " attempts (" + last + ")."
            });
        }

        private static void Open(Session s, ulong id, Socket socket)
        {
            socket.NoDelay = true;
            Connection c = new Connection { Id = id, Socket = socket, Stream = new NetworkStream(socket, false) };
            s.Connections[id] = c;
            s.Events.Enqueue(new QueuedEvent { Type = NetworkEvent.Connect, Id = id });
            new Thread(() => ReadLoop(s, c)) { IsBackground = true, Name = "UnityTransport read " + id }.Start();
        }

        private static void ReadLoop(Session s, Connection c)
        {
            byte[] header = new byte[4];
            string why = "The connection was closed by the remote end.";
            try
            {
                while (true)
                {
                    if (!ReadFully(c.Stream, header, 4)) break;
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    if (length < 1) throw new InvalidDataException("bad frame length " + length);
                    byte[] frame = new byte[length];
                    if (!ReadFully(c.Stream, frame, length)) break;
                    Interlocked.Exchange(ref c.LastHeard, Clock.ElapsedMilliseconds);
                    if (c.Closing) continue;
                    switch (frame[0])
                    {
                        case DataFrame:
                            byte[] payload = new byte[length - 1];
                            Buffer.BlockCopy(frame, 1, payload, 0, payload.Length);
                            s.Events.Enqueue(new QueuedEvent { Type = NetworkEvent.Data, Id = c.Id, Payload = payload });
                            break;
                        case PingFrame:
                            frame[0] = PongFrame;
                            Write(c, frame, 0, frame.Length);
                            break;
                        case PongFrame:
                            if (length >= 9) Interlocked.Exchange(ref c.Rtt, Clock.ElapsedMilliseconds - BitConverter.ToInt64(frame, 1));
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                why = "The connection was lost: " + e.Message;
            }
            Close(c);
            if (c.Closing || !s.Running) return;
            c.Closing = true;
            s.Connections.TryRemove(c.Id, out _);
            s.Events.Enqueue(new QueuedEvent { Type = NetworkEvent.Disconnect, Id = c.Id, Why = DisconnectEvents.ClosedByRemote, Message = why });
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        private static bool Write(Connection c, byte[] frame, int offset, int count)
        {
            try
            {
                lock (c.WriteLock)
                {
                    byte[] header = new byte[4];
                    BinaryPrimitives.WriteInt32LittleEndian(header, count);
                    c.Stream.Write(header, 0, 4);
                    c.Stream.Write(frame, offset, count);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Close(Connection c)
        {
            try { c.Socket.Dispose(); } catch (Exception) { }
        }

        // Says goodbye after what was already sent; the reader drains until the other side closes too,
        // and the socket is closed anyway after a few seconds.
        private static void Finish(Connection c)
        {
            c.Closing = true;
            try { c.Socket.Shutdown(SocketShutdown.Send); } catch (Exception) { }
            c.CloseLater = new Timer(_ => Close(c), null, 5000, Timeout.Infinite);
        }

        /// <summary>
        /// networkDelivery is ignored in this stub, so every payload goes through the one TCP
        /// stream and arrives reliably and in order. Unity's UnityTransport instead sends the
        /// unreliable kinds without retransmission or ordering.
        /// </summary>
        public override void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery)
        {
            if (session == null || !session.Connections.TryGetValue(clientId, out Connection c) || c.Closing) return;
            byte[] frame = new byte[payload.Count + 1];
            frame[0] = DataFrame;
            payload.AsSpan().CopyTo(frame.AsSpan(1));
            Write(c, frame, 0, frame.Length);
        }

        public override NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime)
        {
            receiveTime = Time.realtimeSinceStartup;
            if (session == null || !session.Events.TryDequeue(out QueuedEvent e))
            {
                clientId = 0;
                payload = default(ArraySegment<byte>);
                return NetworkEvent.Nothing;
            }
            clientId = e.Id;
            payload = e.Payload != null ? new ArraySegment<byte>(e.Payload) : default(ArraySegment<byte>);
            if (e.Type == NetworkEvent.Disconnect)
            {
                session.Connections.TryRemove(e.Id, out _);
                if (!isServer) SetDisconnectEvent(e.Why, e.Message);
            }
            return e.Type;
        }

        protected override void OnEarlyUpdate()
        {
            if (session == null) return;
            long now = Clock.ElapsedMilliseconds;
            foreach (Connection c in session.Connections.Values)
            {
                if (c.Closing) continue;
                if (now - Interlocked.Read(ref c.LastHeard) > DisconnectTimeoutMS)
                {
                    c.Closing = true;
                    Close(c);
                    session.Connections.TryRemove(c.Id, out _);
                    session.Events.Enqueue(new QueuedEvent
                    {
                        Type = NetworkEvent.Disconnect, Id = c.Id, Why = DisconnectEvents.ProtocolTimeout,
                        Message = "Nothing heard from the other side for " + DisconnectTimeoutMS + " ms."
                    });
                    continue;
                }
                if (now - c.LastPing >= Math.Max(100, HeartbeatTimeoutMS))
                {
                    c.LastPing = now;
                    byte[] ping = new byte[9];
                    ping[0] = PingFrame;
                    BitConverter.TryWriteBytes(ping.AsSpan(1), now);
                    Write(c, ping, 0, ping.Length);
                }
            }
        }

        public override void DisconnectRemoteClient(ulong clientId)
        {
            if (session != null && session.Connections.TryRemove(clientId, out Connection c)) Finish(c);
        }

        public override void DisconnectLocalClient()
        {
            if (session != null && session.Connections.TryRemove(ServerClientId, out Connection c)) Finish(c);
        }

        public override ulong GetCurrentRtt(ulong clientId)
        {
            return session != null && session.Connections.TryGetValue(clientId, out Connection c) ? (ulong)Math.Max(0, Interlocked.Read(ref c.Rtt)) : 0;
        }

        public override void Shutdown()
        {
            Session s = session;
            session = null;
            isServer = false;
            if (s == null) return;
            s.Running = false;
            try { s.Listener?.Stop(); } catch (Exception) { }
            foreach (Connection c in s.Connections.Values) Finish(c);
            s.Connections.Clear();
        }
    }
}
