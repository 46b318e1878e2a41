// Stand-in of Steamworks.NET and Steam's networking sockets (not Steam): P2P listen sockets, connections and
// poll groups of this process. A connection to a listen socket of this process works, and so does one to a
// user signed in to the shared folder (GK2COOP_STEAM_DIR), over TCP (Wire.cs); anything else fails as Steam
// reports it, through SteamNetConnectionStatusChangedCallback_t. Received messages are unmanaged
// SteamNetworkingMessage_t blocks, freed by SteamNetworkingMessage_t.Release.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Steamworks
{
    public struct HSteamNetConnection : IEquatable<HSteamNetConnection>
    {
        public uint m_HSteamNetConnection;
        public static readonly HSteamNetConnection Invalid = new HSteamNetConnection(0);
        public HSteamNetConnection(uint value) { m_HSteamNetConnection = value; }
        public override string ToString() => m_HSteamNetConnection.ToString();
        public override bool Equals(object other) => other is HSteamNetConnection h && h.m_HSteamNetConnection == m_HSteamNetConnection;
        public bool Equals(HSteamNetConnection other) => other.m_HSteamNetConnection == m_HSteamNetConnection;
        public override int GetHashCode() => m_HSteamNetConnection.GetHashCode();
        public static bool operator ==(HSteamNetConnection x, HSteamNetConnection y) => x.m_HSteamNetConnection == y.m_HSteamNetConnection;
        public static bool operator !=(HSteamNetConnection x, HSteamNetConnection y) => x.m_HSteamNetConnection != y.m_HSteamNetConnection;
    }

    public struct HSteamListenSocket : IEquatable<HSteamListenSocket>
    {
        public uint m_HSteamListenSocket;
        public static readonly HSteamListenSocket Invalid = new HSteamListenSocket(0);
        public HSteamListenSocket(uint value) { m_HSteamListenSocket = value; }
        public override string ToString() => m_HSteamListenSocket.ToString();
        public override bool Equals(object other) => other is HSteamListenSocket h && h.m_HSteamListenSocket == m_HSteamListenSocket;
        public bool Equals(HSteamListenSocket other) => other.m_HSteamListenSocket == m_HSteamListenSocket;
        public override int GetHashCode() => m_HSteamListenSocket.GetHashCode();
        public static bool operator ==(HSteamListenSocket x, HSteamListenSocket y) => x.m_HSteamListenSocket == y.m_HSteamListenSocket;
        public static bool operator !=(HSteamListenSocket x, HSteamListenSocket y) => x.m_HSteamListenSocket != y.m_HSteamListenSocket;
    }

    public struct HSteamNetPollGroup : IEquatable<HSteamNetPollGroup>
    {
        public uint m_HSteamNetPollGroup;
        public static readonly HSteamNetPollGroup Invalid = new HSteamNetPollGroup(0);
        public HSteamNetPollGroup(uint value) { m_HSteamNetPollGroup = value; }
        public override string ToString() => m_HSteamNetPollGroup.ToString();
        public override bool Equals(object other) => other is HSteamNetPollGroup h && h.m_HSteamNetPollGroup == m_HSteamNetPollGroup;
        public bool Equals(HSteamNetPollGroup other) => other.m_HSteamNetPollGroup == m_HSteamNetPollGroup;
        public override int GetHashCode() => m_HSteamNetPollGroup.GetHashCode();
        public static bool operator ==(HSteamNetPollGroup x, HSteamNetPollGroup y) => x.m_HSteamNetPollGroup == y.m_HSteamNetPollGroup;
        public static bool operator !=(HSteamNetPollGroup x, HSteamNetPollGroup y) => x.m_HSteamNetPollGroup != y.m_HSteamNetPollGroup;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SteamNetworkingIdentity
    {
        /// <summary>
        /// Only a SteamID64 is held here, while the Steamworks.NET identity also carries an
        /// identity type, a size and room for other kinds of identity, such as IP addresses.
        /// </summary>
        private ulong m_steamID64;
        public void SetSteamID(CSteamID steamID) { m_steamID64 = steamID.m_SteamID; }
        public CSteamID GetSteamID() => new CSteamID(m_steamID64);
    }

    public static class Constants
    {
        public const int k_nSteamNetworkingSend_UnreliableNoNagle = 1;
        public const int k_nSteamNetworkingSend_Reliable = 8;
        public const int k_nSteamNetworkingSend_ReliableNoNagle = 9;
    }

    public enum ESteamNetworkingConnectionState
    {
        k_ESteamNetworkingConnectionState_None = 0,
        k_ESteamNetworkingConnectionState_Connecting = 1,
        k_ESteamNetworkingConnectionState_Connected = 3,
        k_ESteamNetworkingConnectionState_ClosedByPeer = 4,
        k_ESteamNetworkingConnectionState_ProblemDetectedLocally = 5,
    }

    public enum ESteamNetworkingConfigValue
    {
        k_ESteamNetworkingConfig_SendBufferSize = 9,
        k_ESteamNetworkingConfig_SendRateMax = 11,
        k_ESteamNetworkingConfig_TimeoutInitial = 24,
        k_ESteamNetworkingConfig_TimeoutConnected = 25,
    }

    public enum ESteamNetworkingConfigDataType
    {
        k_ESteamNetworkingConfig_Int32 = 1,
    }

    public struct SteamNetworkingConfigValue_t
    {
        public ESteamNetworkingConfigValue m_eValue;
        public ESteamNetworkingConfigDataType m_eDataType;
        public OptionValue m_val;

        public struct OptionValue
        {
            public int m_int32;
        }
    }

    public struct SteamNetConnectionInfo_t
    {
        public SteamNetworkingIdentity m_identityRemote;
        public HSteamListenSocket m_hListenSocket;
        public ESteamNetworkingConnectionState m_eState;
        public int m_eEndReason;
        public string m_szEndDebug;
    }

    public struct SteamNetConnectionStatusChangedCallback_t
    {
        public HSteamNetConnection m_hConn;
        public SteamNetConnectionInfo_t m_info;
        public ESteamNetworkingConnectionState m_eOldState;
    }

    public struct SteamNetConnectionRealTimeStatus_t
    {
        public int m_nPing;
        public uint[] reserved;
    }

    public struct SteamNetConnectionRealTimeLaneStatus_t
    {
        public uint[] reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SteamNetworkingMessage_t
    {
        public IntPtr m_pData;
        public int m_cbSize;
        public HSteamNetConnection m_conn;
        public SteamNetworkingIdentity m_identityPeer;
        public long m_nMessageNumber;
        public int m_nFlags;

        public static SteamNetworkingMessage_t FromIntPtr(IntPtr msg) => Marshal.PtrToStructure<SteamNetworkingMessage_t>(msg);

        public static void Release(IntPtr pointer)
        {
            lock (Client.Gate)
            {
                // This stub throws on a pointer it never handed out or on a second release, while
                // Steam's release makes no such check.
                if (!Net.Live.Remove(pointer)) throw new InvalidOperationException("Not a message Steam handed out, or released twice.");
                Marshal.FreeHGlobal(Marshal.PtrToStructure<SteamNetworkingMessage_t>(pointer).m_pData);
                Marshal.FreeHGlobal(pointer);
            }
        }
    }

    public static class SteamNetworkingUtils
    {
        public static void InitRelayNetworkAccess()
        {
            // Only a flag is set: no relay network is reached, unlike Steam, which starts
            // connecting to its relays here.
            lock (Client.Gate) { Client.Check(); SteamStandIn.RelayNetworkAccessStarted = true; }
        }
    }

    public static class SteamNetworkingSockets
    {
        public static HSteamListenSocket CreateListenSocketP2P(int nLocalVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
        {
            lock (Client.Gate)
            {
                Client.Check();
                foreach (var l in Net.Listens.Values) if (l.Port == nLocalVirtualPort) return HSteamListenSocket.Invalid;
                if (Shared.Dir != null && !Wire.Listen()) return HSteamListenSocket.Invalid;
                var socket = new Net.Listen { Handle = Net.NextHandle(), Port = nLocalVirtualPort, TimeoutInitial = Net.TimeoutInitial(nOptions, pOptions) };
                Net.Listens[socket.Handle] = socket;
                return new HSteamListenSocket(socket.Handle);
            }
        }

        // The user of this process, or one signed in to the shared folder, on a virtual port with a listen socket.
        public static HSteamNetConnection ConnectP2P(ref SteamNetworkingIdentity identityRemote, int nRemoteVirtualPort, int nOptions, SteamNetworkingConfigValue_t[] pOptions)
        {
            lock (Client.Gate)
            {
                Client.Check();
                var remote = identityRemote.GetSteamID();
                if (!remote.IsValid()) return HSteamNetConnection.Invalid;
                var conn = Net.Open(remote.m_SteamID, 0, Net.TimeoutInitial(nOptions, pOptions));
                var user = remote.m_SteamID != Client.User ? Shared.Find(remote.m_SteamID) : null;
                if (user != null) Wire.Dial(conn, user, nRemoteVirtualPort);
                else if (remote.m_SteamID != Client.User)
                    Net.End(conn, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally, Net.EndP2PRendezvous,
                        "Failed to find " + remote.m_SteamID + ": no such user is signed in to Steam here");
                else
                {
                    Net.Listen socket = null;
                    foreach (var l in Net.Listens.Values) if (l.Port == nRemoteVirtualPort) socket = l;
                    if (socket == null)
                        Net.End(conn, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer, Net.EndMiscGeneric,
                            "No listen socket on virtual port " + nRemoteVirtualPort);
                    else
                    {
                        var other = Net.Open(Client.User, socket.Handle, socket.TimeoutInitial);
                        conn.Peer = other;
                        other.Peer = conn;
                    }
                }
                return new HSteamNetConnection(conn.Handle);
            }
        }

        public static EResult AcceptConnection(HSteamNetConnection hConn)
        {
            lock (Client.Gate)
            {
                Client.Check();
                if (!Net.Conns.TryGetValue(hConn.m_HSteamNetConnection, out var conn)) return EResult.k_EResultInvalidParam;
                if (conn.Listen == 0 || conn.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting || (conn.Peer == null && conn.Link == null))
                    return EResult.k_EResultInvalidState;
                conn.Link?.Send(Wire.Accept, new byte[0]);
                Net.Connected(conn);
                if (conn.Peer != null) Net.Connected(conn.Peer);
                return EResult.k_EResultOK;
            }
        }

        // The handle is freed; a peer still connected sees ClosedByPeer with the reason and text.
        public static bool CloseConnection(HSteamNetConnection hPeer, int nReason, string pszDebug, bool bEnableLinger)
        {
            lock (Client.Gate)
            {
                Client.Check();
                if (!Net.Conns.TryGetValue(hPeer.m_HSteamNetConnection, out var conn)) return false;
                // bEnableLinger is ignored and the close is sent at once; with linger, Steam keeps
                // delivering reliable messages already sent before it closes.
                Net.Close(conn, nReason, pszDebug);
                return true;
            }
        }

        // The connections accepted through it are closed with it.
        public static bool CloseListenSocket(HSteamListenSocket hSocket)
        {
            lock (Client.Gate)
            {
                Client.Check();
                if (!Net.Listens.Remove(hSocket.m_HSteamListenSocket)) return false;
                foreach (var conn in new List<Net.Conn>(Net.Conns.Values))
                    if (conn.Listen == hSocket.m_HSteamListenSocket) Net.Close(conn, 0, null);
                return true;
            }
        }

        public static HSteamNetPollGroup CreatePollGroup()
        {
            lock (Client.Gate)
            {
                Client.Check();
                var group = Net.NextHandle();
                Net.PollGroups.Add(group);
                return new HSteamNetPollGroup(group);
            }
        }

        public static bool DestroyPollGroup(HSteamNetPollGroup hPollGroup)
        {
            lock (Client.Gate)
            {
                Client.Check();
                if (!Net.PollGroups.Remove(hPollGroup.m_HSteamNetPollGroup)) return false;
                foreach (var conn in Net.Conns.Values) if (conn.PollGroup == hPollGroup.m_HSteamNetPollGroup) conn.PollGroup = 0;
                return true;
            }
        }

        public static bool SetConnectionPollGroup(HSteamNetConnection hConn, HSteamNetPollGroup hPollGroup)
        {
            lock (Client.Gate)
            {
                Client.Check();
                if (!Net.Conns.TryGetValue(hConn.m_HSteamNetConnection, out var conn)) return false;
                if (hPollGroup != HSteamNetPollGroup.Invalid && !Net.PollGroups.Contains(hPollGroup.m_HSteamNetPollGroup)) return false;
                conn.PollGroup = hPollGroup.m_HSteamNetPollGroup;
                return true;
            }
        }

        // The bytes are copied at once; a message sent while connecting goes out when the connection is made.
        public static EResult SendMessageToConnection(HSteamNetConnection hConn, IntPtr pData, uint cbData, int nSendFlags, out long pOutMessageNumber)
        {
            lock (Client.Gate)
            {
                Client.Check();
                pOutMessageNumber = 0;
                if (!Net.Conns.TryGetValue(hConn.m_HSteamNetConnection, out var conn) || cbData > Net.MaxMessage || (cbData > 0 && pData == IntPtr.Zero))
                    return EResult.k_EResultInvalidParam;
                if (conn.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting &&
                    conn.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected)
                    return EResult.k_EResultNoConnection;
                var data = new byte[cbData];
                if (cbData > 0) Marshal.Copy(pData, data, 0, (int)cbData);
                // Only the reliable bit of the send flags is kept. Every message arrives, reliable
                // or not, and the no-Nagle and no-delay flags change nothing here, while Steam may
                // drop unreliable messages and batches sends that allow Nagle.
                var message = new Net.Message { Data = data, Number = conn.NextNumber++, Flags = nSendFlags & Constants.k_nSteamNetworkingSend_Reliable };
                pOutMessageNumber = message.Number;
                if (conn.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting) conn.Outgoing.Add(message);
                else Net.Send(conn, message);
                return EResult.k_EResultOK;
            }
        }

        public static int ReceiveMessagesOnConnection(HSteamNetConnection hConn, IntPtr[] ppOutMessages, int nMaxMessages)
        {
            lock (Client.Gate)
            {
                Client.Check();
                Net.Pump();
                if (!Net.Conns.TryGetValue(hConn.m_HSteamNetConnection, out var conn)) return -1;
                int max = Math.Min(nMaxMessages, ppOutMessages.Length), n = 0;
                while (n < max && conn.Inbox.Count > 0) ppOutMessages[n++] = Net.Hand(conn, conn.Inbox.Dequeue());
                return n;
            }
        }

        // Messages of all the group's connections, in the order they arrived.
        public static int ReceiveMessagesOnPollGroup(HSteamNetPollGroup hPollGroup, IntPtr[] ppOutMessages, int nMaxMessages)
        {
            lock (Client.Gate)
            {
                Client.Check();
                Net.Pump();
                if (!Net.PollGroups.Contains(hPollGroup.m_HSteamNetPollGroup)) return -1;
                var members = new List<Net.Conn>();
                foreach (var c in Net.Conns.Values) if (c.PollGroup == hPollGroup.m_HSteamNetPollGroup && c.Inbox.Count > 0) members.Add(c);
                int max = Math.Min(nMaxMessages, ppOutMessages.Length), n = 0;
                while (n < max)
                {
                    Net.Conn first = null;
                    foreach (var c in members) if (c.Inbox.Count > 0 && (first == null || c.Inbox.Peek().Order < first.Inbox.Peek().Order)) first = c;
                    if (first == null) break;
                    ppOutMessages[n++] = Net.Hand(first, first.Inbox.Dequeue());
                }
                return n;
            }
        }

        // Both ends are in this process, or on this machine: no time passes on the way.
        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus, int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes)
        {
            lock (Client.Gate)
            {
                Client.Check();
                if (!Net.Conns.ContainsKey(hConn.m_HSteamNetConnection)) return EResult.k_EResultNoConnection;
                if (nLanes > 1) return EResult.k_EResultInvalidParam;
                pStatus.m_nPing = 0;
                return EResult.k_EResultOK;
            }
        }
    }

    internal static class Net
    {
        internal const int MaxMessage = 512 * 1024;
        internal const int EndAppGeneric = 1000, EndMiscGeneric = 5001, EndMiscTimeout = 5003, EndP2PRendezvous = 5008;

        internal class Listen
        {
            public uint Handle;
            public int Port;
            public int TimeoutInitial;
        }

        internal class Message
        {
            public byte[] Data;
            public long Number, Order;
            public int Flags;
        }

        internal class Conn
        {
            public uint Handle, Listen, PollGroup;
            public ulong Remote;
            public ESteamNetworkingConnectionState State;
            public int EndReason;
            public string EndDebug = "";
            public Conn Peer;
            public Link Link;
            public long NextNumber = 1;
            public int TimeoutInitial;
            public long Started;
            public readonly Queue<Message> Inbox = new Queue<Message>();
            public readonly List<Message> Outgoing = new List<Message>();
        }

        internal static readonly Dictionary<uint, Conn> Conns = new Dictionary<uint, Conn>();
        internal static readonly Dictionary<uint, Listen> Listens = new Dictionary<uint, Listen>();
        internal static readonly HashSet<uint> PollGroups = new HashSet<uint>();
        internal static readonly HashSet<IntPtr> Live = new HashSet<IntPtr>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static uint nextHandle = 1;
        private static long nextOrder = 1;

        internal static uint NextHandle() => nextHandle++;

        internal static int TimeoutInitial(int count, SteamNetworkingConfigValue_t[] options)
        {
            // Of the given options only TimeoutInitial is read, starting from 10000 ms as in
            // Steam. TimeoutConnected, SendRateMax, SendBufferSize and all global config values
            // have no effect here, unlike Steam.
            int timeout = 10000;
            for (int i = 0; options != null && i < count && i < options.Length; i++)
                if (options[i].m_eValue == ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_TimeoutInitial &&
                    options[i].m_eDataType == ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32)
                    timeout = options[i].m_val.m_int32;
            return timeout;
        }

        internal static Conn Open(ulong remote, uint listen, int timeoutInitial)
        {
            var conn = new Conn { Handle = NextHandle(), Listen = listen, Remote = remote, TimeoutInitial = timeoutInitial, Started = clock.ElapsedMilliseconds };
            Conns[conn.Handle] = conn;
            Changed(conn, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting);
            return conn;
        }

        internal static void Changed(Conn conn, ESteamNetworkingConnectionState state)
        {
            var old = conn.State;
            conn.State = state;
            var identity = default(SteamNetworkingIdentity);
            identity.SetSteamID(new CSteamID(conn.Remote));
            Client.Post(new SteamNetConnectionStatusChangedCallback_t
            {
                m_hConn = new HSteamNetConnection(conn.Handle),
                m_eOldState = old,
                m_info = new SteamNetConnectionInfo_t
                {
                    m_identityRemote = identity, m_hListenSocket = new HSteamListenSocket(conn.Listen),
                    m_eState = state, m_eEndReason = conn.EndReason, m_szEndDebug = conn.EndDebug,
                },
            });
        }

        internal static void Connected(Conn conn)
        {
            Changed(conn, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected);
            foreach (var m in conn.Outgoing) Send(conn, m);
            conn.Outgoing.Clear();
        }

        // The connection ends on this side; its handle stays until the game closes it.
        internal static void End(Conn conn, ESteamNetworkingConnectionState state, int reason, string debug)
        {
            conn.Peer = null;
            conn.Link?.Finish();
            conn.EndReason = reason;
            conn.EndDebug = debug ?? "";
            conn.Outgoing.Clear();
            Changed(conn, state);
        }

        internal static void Close(Conn conn, int reason, string debug)
        {
            Conns.Remove(conn.Handle);
            conn.Link?.Send(Wire.Close, Wire.Ending(reason == 0 ? EndAppGeneric : reason, string.IsNullOrEmpty(debug) ? "Application closed connection" : debug));
            conn.Link?.Finish();
            var peer = conn.Peer;
            conn.Peer = null;
            if (peer != null && Conns.ContainsKey(peer.Handle))
                End(peer, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer,
                    reason == 0 ? EndAppGeneric : reason, string.IsNullOrEmpty(debug) ? "Application closed connection" : debug);
        }

        internal static void Send(Conn from, Message message)
        {
            if (from.Link != null) from.Link.Send(Wire.Data, Wire.Message(message));
            else Deliver(from.Peer, message);
        }

        // What came over the wire (Wire.cs): a caller for a listen socket, the accept, messages and ends.
        internal static void Pump()
        {
            while (Wire.Arrived.TryDequeue(out var a))
            {
                var conn = a.Link.Conn;
                bool live = conn != null && Conns.ContainsKey(conn.Handle) &&
                    (conn.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting ||
                     conn.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected);
                switch (a.Kind)
                {
                    case Wire.Hello when conn == null && a.Body.Length >= 12:
                        int port = BinaryPrimitives.ReadInt32LittleEndian(a.Body.AsSpan(8));
                        Listen socket = null;
                        foreach (var l in Listens.Values) if (l.Port == port) socket = l;
                        if (socket == null)
                        {
                            a.Link.Send(Wire.Close, Wire.Ending(EndMiscGeneric, "No listen socket on virtual port " + port));
                            a.Link.Finish();
                            break;
                        }
                        a.Link.Conn = Open(BinaryPrimitives.ReadUInt64LittleEndian(a.Body), socket.Handle, socket.TimeoutInitial);
                        a.Link.Conn.Link = a.Link;
                        break;
                    case Wire.Accept when live && conn.Listen == 0 && conn.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting:
                        Connected(conn);
                        break;
                    case Wire.Data when live && a.Body.Length >= 12:
                        Deliver(conn, new Message
                        {
                            Number = BinaryPrimitives.ReadInt64LittleEndian(a.Body), Flags = BinaryPrimitives.ReadInt32LittleEndian(a.Body.AsSpan(8)),
                            Data = a.Body.AsSpan(12).ToArray(),
                        });
                        break;
                    case Wire.Close when live && a.Body.Length >= 4:
                        End(conn, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer,
                            BinaryPrimitives.ReadInt32LittleEndian(a.Body), Encoding.UTF8.GetString(a.Body, 4, a.Body.Length - 4));
                        break;
                    case Wire.Gone when live:
                        End(conn, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally, EndMiscTimeout,
                            "Connection to the remote host was lost");
                        break;
                }
            }
        }

        internal static void Deliver(Conn to, Message message)
        {
            if (to == null || !Conns.ContainsKey(to.Handle)) return;
            to.Inbox.Enqueue(new Message { Data = message.Data, Number = message.Number, Flags = message.Flags, Order = nextOrder++ });
        }

        internal static IntPtr Hand(Conn conn, Message message)
        {
            var data = Marshal.AllocHGlobal(Math.Max(1, message.Data.Length));
            if (message.Data.Length > 0) Marshal.Copy(message.Data, 0, data, message.Data.Length);
            var identity = default(SteamNetworkingIdentity);
            identity.SetSteamID(new CSteamID(conn.Remote));
            var block = Marshal.AllocHGlobal(Marshal.SizeOf<SteamNetworkingMessage_t>());
            Marshal.StructureToPtr(new SteamNetworkingMessage_t
            {
                m_pData = data, m_cbSize = message.Data.Length, m_conn = new HSteamNetConnection(conn.Handle),
                m_identityPeer = identity, m_nMessageNumber = message.Number, m_nFlags = message.Flags,
            }, block, false);
            Live.Add(block);
            return block;
        }

        // Connections not accepted within their initial timeout fail on both sides.
        internal static void CheckTimeouts()
        {
            long now = clock.ElapsedMilliseconds;
            foreach (var conn in new List<Conn>(Conns.Values))
            {
                if (conn.State != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting || now - conn.Started < conn.TimeoutInitial) continue;
                var peer = conn.Peer;
                End(conn, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally, EndMiscTimeout, "Timed out attempting to connect");
                if (peer != null && Conns.ContainsKey(peer.Handle) && peer.State == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting)
                    End(peer, ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally, EndMiscTimeout, "Timed out attempting to connect");
            }
        }

        // Steam going away ends every connection of this process; handed-out messages stay until released.
        internal static void CloseAll()
        {
            foreach (var conn in Conns.Values) conn.Link?.Finish();
            Wire.Stop();
            Conns.Clear();
            Listens.Clear();
            PollGroups.Clear();
        }
    }
}
