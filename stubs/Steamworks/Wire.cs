// Stand-in of Steam's P2P relay (not Steam): with a shared folder (Shared.cs), a P2P connection to another
// process's user is a TCP connection on 127.0.0.1 to the port that user published there (their first listen
// socket opens it: GK2COOP_STEAM_PORT, or one the system picks). Each frame is a 4-byte little-endian
// length, a kind byte and the body: Hello (the caller's Steam id and virtual port), Accept, Data (message
// number, flags, bytes) and Close (end reason, text). Threads only read sockets and queue what arrives;
// Net.Pump acts on it on the game's thread, under Client.Gate.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Steamworks
{
    internal sealed class Link
    {
        public Socket Socket;
        public NetworkStream Stream;
        public Net.Conn Conn;
        public bool Shut;

        public void Send(byte kind, byte[] body)
        {
            if (Shut) return;
            var frame = new byte[5 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length + 1);
            frame[4] = kind;
            body.CopyTo(frame, 5);
            try { Stream.Write(frame, 0, frame.Length); }
            catch (Exception) { Shut = true; }
        }

        // Nothing more from this side; the reader closes the socket once the other side has closed too.
        public void Finish()
        {
            if (Shut) return;
            Shut = true;
            try { Socket.Shutdown(SocketShutdown.Send); } catch (Exception) { }
        }
    }

    internal static class Wire
    {
        internal const byte Hello = 0, Accept = 1, Data = 2, Close = 3, Gone = 255;

        internal static int Port;
        internal static readonly ConcurrentQueue<(Link Link, byte Kind, byte[] Body)> Arrived = new ConcurrentQueue<(Link, byte, byte[])>();
        private static TcpListener listener;

        // This user's listener, opened once and published in the shared folder; false when the port can't be had.
        internal static bool Listen()
        {
            if (listener != null) return true;
            var opened = new TcpListener(IPAddress.Loopback, Port);
            try { opened.Start(); }
            catch (SocketException) { return false; }
            listener = opened;
            new Thread(() =>
            {
                while (true)
                {
                    Socket socket;
                    try { socket = opened.AcceptSocket(); }
                    catch (Exception) { return; }
                    Start(new Link { Socket = socket });
                }
            }) { IsBackground = true, Name = "Steam P2P accept" }.Start();
            using (Shared.Open())
                if (Shared.Users.TryGetValue(Client.User, out var me)) me.Port = ((IPEndPoint)opened.LocalEndpoint).Port;
            return true;
        }

        // Reaches the user's listener and says who is calling; the connection stays Connecting until Accept.
        internal static void Dial(Net.Conn conn, Shared.User user, int virtualPort)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                if (user.Port == 0) throw new SocketException((int)SocketError.ConnectionRefused);
                socket.Connect(IPAddress.Loopback, user.Port);
            }
            catch (SocketException)
            {
                socket.Dispose();
                Net.End(conn, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer, Net.EndMiscGeneric,
                    "No listen socket on virtual port " + virtualPort);
                return;
            }
            var link = new Link { Socket = socket, Conn = conn };
            conn.Link = link;
            Start(link);
            var hello = new byte[12];
            BinaryPrimitives.WriteUInt64LittleEndian(hello, Client.User);
            BinaryPrimitives.WriteInt32LittleEndian(hello.AsSpan(8), virtualPort);
            link.Send(Hello, hello);
        }

        internal static byte[] Ending(int reason, string text)
        {
            var body = new byte[4 + Encoding.UTF8.GetByteCount(text)];
            BinaryPrimitives.WriteInt32LittleEndian(body, reason);
            Encoding.UTF8.GetBytes(text, 0, text.Length, body, 4);
            return body;
        }

        internal static byte[] Message(Net.Message message)
        {
            var body = new byte[12 + message.Data.Length];
            BinaryPrimitives.WriteInt64LittleEndian(body, message.Number);
            BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(8), message.Flags);
            message.Data.CopyTo(body, 12);
            return body;
        }

        internal static void Stop()
        {
            listener?.Stop();
            listener = null;
        }

        private static void Start(Link link)
        {
            link.Socket.NoDelay = true;
            link.Stream = new NetworkStream(link.Socket, false);
            new Thread(() => Read(link)) { IsBackground = true, Name = "Steam P2P read" }.Start();
        }

        private static void Read(Link link)
        {
            var header = new byte[4];
            try
            {
                while (Fill(link.Stream, header))
                {
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    if (length < 1) break;
                    var frame = new byte[length];
                    if (!Fill(link.Stream, frame)) break;
                    Arrived.Enqueue((link, frame[0], frame.AsSpan(1).ToArray()));
                }
            }
            catch (Exception) { }
            Arrived.Enqueue((link, Gone, null));
            try { link.Socket.Dispose(); } catch (Exception) { }
        }

        private static bool Fill(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }
    }
}
