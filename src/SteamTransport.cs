/*
 * Carries Unity Netcode traffic between a host and its players over Steam's peer-to-peer sockets.
 * StartServer or StartClient first runs Begin, which resets everything and subscribes
 * OnStatusChanged. Steam's connection updates then drive Accept, PeerOf and Closed, which keep the
 * peers and byConn maps and the accepted set in step and queue Connect and Disconnect events.
 * Netcode's update hooks flush held-back reliable frames and pull incoming messages through
 * ReceiveAll and Receive, which rebuild split messages into Data events that PollEvent hands out
 * one at a time. Shutdown closes every handle and restores the starting state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Steamworks;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop {
    // <summary>The part of the co-op mod that actually sends game messages, over Steam's peer-to-peer networking.
    // "Hosting" means: listen on Steam for players; when one asks to join, accept the Steam connection; then let
    // Netcode treat that connection like any other player.
    //
    // Netcode thinks in "transport ids" (one 64-bit number per player, the host is always 0). Steam thinks in
    // connection handles and Steam ids. Translation goes both ways below.</summary>
    internal class SteamTransport: NetworkTransport {
        public override ulong ServerClientId {get {return 0;}}
        // Not in the interface.
        public int Connections {get {return peers.Count;}}

        /// <summary>
        /// Returns 0 for an unknown transport id. On a client the only peer is id 0, which maps to
        /// HostSteamId.
        /// </summary>
        public ulong SteamIdOf(ulong transportId) {
            Peer peer;
            return peers.TryGetValue(transportId, out peer) ? peer.SteamId.m_SteamID : 0;
        }

        // ---- starting -------------------------------------------------

        public override void Initialize(NetworkManager networkManager = null) {
        }

        /// <summary>
        /// Begin runs first, so a second start drops the previous session. If the listen socket
        /// fails, Shutdown undoes Begin's callback subscription. running is set last, and
        /// OnStatusChanged ignores every update until then.
        /// </summary>
        public override bool StartServer() {
            if (!Begin()) return false;
            SteamNetworkingConfigValue_t[] options = Options();
            listenSocket = SteamNetworkingSockets.CreateListenSocketP2P(VirtualPort, options.Length, options);
            if (listenSocket == HSteamListenSocket.Invalid) {
                CoopLog.Warn("Steam: couldn't open a listen socket.");
                Shutdown();
                return false;
            }
            // Accept puts each connection in this group, so ReceiveAll can read every player's
            // messages with one call.
            pollGroup = SteamNetworkingSockets.CreatePollGroup();
            isServer = true;
            running = true;
            CoopLog.Info("Steam: listening for friends as " + SteamLobby.Describe(SteamUser.GetSteamID()) + ".");
            return true;
        }

        public override bool StartClient() {
            // HostSteamId must be set before this call; 0 counts as unset and fails at once.
            if (HostSteamId == 0 || !Begin()) return false;
            CSteamID host = new CSteamID(HostSteamId);
            SteamNetworkingIdentity identity = default(SteamNetworkingIdentity);
            identity.SetSteamID(host);
            SteamNetworkingConfigValue_t[] options = Options();
            // Only starts the attempt. The Connected status later makes PeerOf register the host
            // under id 0. A failure before that reaches Closed's second branch.
            serverConnection = SteamNetworkingSockets.ConnectP2P(ref identity, VirtualPort, options.Length, options);
            if (serverConnection == HSteamNetConnection.Invalid) {
                CoopLog.Warn("Steam: couldn't start a connection to " + SteamLobby.Describe(host) + ".");
                Shutdown();
                return false;
            }
            isServer = false;
            running = true;
            CoopLog.Info("Steam: connecting to " + SteamLobby.Describe(host) + "...");
            return true;
        }

        private bool Begin() {
            // Clears any earlier session's sockets, maps and callback before anything new is
            // opened.
            Shutdown();
            if (!SteamLobby.Available) {
                CoopLog.Warn("Steam: not available (Steam isn't running, or the game wasn't started through it).");
                return false;
            }
            // Subscribed before any socket exists, so the first status changes of a new connection
            // are seen.
            statusChanged = Callback<SteamNetConnectionStatusChangedCallback_t>.Create(OnStatusChanged);
            SteamNetworkingUtils.InitRelayNetworkAccess();
            return true;
        }

        // Longer timeouts, a bigger send buffer and a higher send rate than Steam's defaults, for the large messages
        // a game in progress sends.
        private static SteamNetworkingConfigValue_t[] Options() {
            // Timeouts are in milliseconds: 20 s to establish and 60 s once connected. The buffer
            // is 4 MiB (4194304 bytes), and the rate cap is 8 MiB (8388608 bytes) per second. The
            // same array is passed to the listen socket and to the outgoing connection.
            return new SteamNetworkingConfigValue_t[] {
                Int32(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_TimeoutInitial, 20000),
                Int32(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_TimeoutConnected, 60000),
                Int32(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendBufferSize, 4*1024*1024),
                Int32(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax, 8*1024*1024),
            };
        }
        /// <summary>
        /// The data-type tag tells Steam to read the m_int32 member of the value union.
        /// </summary>
        private static SteamNetworkingConfigValue_t Int32(ESteamNetworkingConfigValue what, int value) {
            return new SteamNetworkingConfigValue_t {
                m_eValue = what, m_eDataType = ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32,
                m_val = new SteamNetworkingConfigValue_t.OptionValue {m_int32 = value},
            };
        }

        // An exception out of a Steam callback has no one above it who knows what to do with it, so it is caught here.
        private void OnStatusChanged(SteamNetConnectionStatusChangedCallback_t data) {
            // The running check drops updates that arrive after Shutdown for connections that are
            // already gone.
            try { if (running) OnStatus(data.m_hConn, data.m_info); } catch (Exception e) { CoopLog.Error("Steam connection update failed", e); }
        }
        /// <summary>
        /// States not listed here, such as finding a route, are ignored. A client's own outgoing
        /// connection also reports Connecting, but isServer is false there, so nothing happens.
        /// </summary>
        private void OnStatus(HSteamNetConnection conn, SteamNetConnectionInfo_t info) {
            CSteamID remote = info.m_identityRemote.GetSteamID();
            switch (info.m_eState) {
                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connecting:
                    // Only connections that came in on our own listen socket are accepted.
                    if (isServer && listenSocket != HSteamListenSocket.Invalid && info.m_hListenSocket == listenSocket) Accept(conn, remote);
                    break;
                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected:
                    // The returned peer is not needed here. The first received message also calls
                    // PeerOf, so whichever comes first creates the peer, and the other finds it in
                    // byConn.
                    PeerOf(conn);
                    break;
                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer:
                case ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ProblemDetectedLocally:
                    Closed(conn, remote, info);
                    break;
            }
        }

        // ---- the host's connections -----------------------------------

        private void Accept(HSteamNetConnection conn, CSteamID remote) {
            string name = SteamLobby.Describe(remote);

            // Declined before accepting, so the player is told why instead of waiting in silence.
            string refusal;
            // The refusal text travels as the close's debug string under RefusedReason. The
            // client's Closed picks it up from there for TakeRefusal.
            if (!HostRules.MayConnect(remote, out refusal)) {
                SteamNetworkingSockets.CloseConnection(conn, RefusedReason, refusal, false);
                return;
            }
            if (!SteamLobby.MayJoin(remote)) {
                // Only the wording differs by visibility setting; both cases close the connection
                // the same way.
                bool inviteOnly = Plugin.Visibility.Value == GameVisibility.InviteOnly;
                CoopLog.Warn("Steam: turned away " + name + " (not a Steam friend and not in your lobby).");
                SteamNetworkingSockets.CloseConnection(conn, RefusedReason, inviteOnly ? "Only people the host invited can join." : "Only the host's Steam friends can join.", false);
                return;
            }

            // A Steam player signs in again as the same account he's already playing from, because he lost the
            // connection or closed the game without saying goodbye. Netcode still knows the old one, and a second one would
            // put two of him in the room, so close the old one and let him come in fresh.
            var returning = new List<Peer>();
            // Matches are collected first because Forget removes entries from peers, and that
            // cannot happen while peers is being enumerated.
            foreach (Peer peer in peers.Values) if (peer.SteamId == remote) returning.Add(peer);
            foreach (Peer peer in returning) {
                CoopLog.Info(string.Format("Steam: {0} connected again; closing their old connection (transport id {1}).", name, peer.Id));
                // Forget runs before the close so that a later close update for this handle finds
                // nothing in byConn. Netcode therefore gets exactly the one Disconnect queued
                // below.
                Forget(peer);
                SteamNetworkingSockets.CloseConnection(peer.Conn, 0, "Replaced by a new connection.", false);
                events.Enqueue(new QueuedEvent {Type = NetworkEvent.Disconnect, Id = peer.Id, Time = Time.realtimeSinceStartup});
            }
            // No peer or event exists yet, so a failed accept only needs the handle closed.
            EResult acceptResult = SteamNetworkingSockets.AcceptConnection(conn);
            if (acceptResult != EResult.k_EResultOK) {
                CoopLog.Warn(string.Format("Steam: couldn't accept {0} ({1}).", name, acceptResult));
                SteamNetworkingSockets.CloseConnection(conn, 0, null, false);
                return;
            }
            SteamNetworkingSockets.SetConnectionPollGroup(conn, pollGroup);
            // The connection waits here without a transport id until Steam reports it Connected.
            // Until then Netcode does not see it.
            accepted[conn.m_HSteamNetConnection] = remote;
            CoopLog.Info("Steam: " + name + " is connecting.");
        }

        // ---- connections ----------------------------------------------

        private Peer PeerOf(HSteamNetConnection conn) {
            // Host side: only handles that Accept stored get a peer, numbered from nextId. The
            // first player gets 1 and the next gets 2, and ids are not reused until Shutdown
            // resets nextId. Client side: only serverConnection qualifies, always as id 0. Any
            // other handle gives null, and Receive then drops the message.
            Peer peer;
            if (byConn.TryGetValue(conn.m_HSteamNetConnection, out peer)) return peer;
            CSteamID steamId;
            ulong id;
            if (isServer) {
                if (!accepted.TryGetValue(conn.m_HSteamNetConnection, out steamId)) return null;
                accepted.Remove(conn.m_HSteamNetConnection);
                id = nextId++;
            } else {
                if (conn != serverConnection) return null;
                steamId = new CSteamID(HostSteamId);
                id = ServerClientId;
            }
            peer = new Peer {Id = id, Conn = conn, SteamId = steamId};
            peers[id] = peer;
            byConn[conn.m_HSteamNetConnection] = peer;
            events.Enqueue(new QueuedEvent {Type = NetworkEvent.Connect, Id = id, Time = Time.realtimeSinceStartup});
            CoopLog.Info(isServer
                ? string.Format("Steam: {0} connected (transport id {1}).", SteamLobby.Describe(steamId), id)
                : "Steam: connected to the host, " + SteamLobby.Describe(steamId) + ".");
            return peer;
        }

        private void Closed(HSteamNetConnection conn, CSteamID remote, SteamNetConnectionInfo_t info) {
            // Runs for closes by the remote and for local problems such as timeouts. It is the
            // only place that queues a Disconnect for a connection Steam ended by itself.
            uint key = conn.m_HSteamNetConnection;
            // Covers a player who left between Accept and Connected; he never had a transport id.
            accepted.Remove(key);
            bool closedByPeer = info.m_eState == ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer;
            string reason = info.m_szEndDebug + " (code " + info.m_eEndReason + ")";
            CoopLog.Info("Steam: connection with " + SteamLobby.Describe(remote) + " " + (closedByPeer ? "closed by them" : "lost") + ": " + reason);
            Peer peer;
            if (byConn.TryGetValue(key, out peer)) {
                Forget(peer);
                // Only the client reports a reason to Netcode: a deliberate close from the host
                // versus a lost connection.
                if (!isServer) SetDisconnectEvent(closedByPeer ? DisconnectEvents.ClosedByRemote : DisconnectEvents.ProtocolTimeout, reason);
                events.Enqueue(new QueuedEvent {Type = NetworkEvent.Disconnect, Id = peer.Id, Time = Time.realtimeSinceStartup});
            } else if (!isServer && conn == serverConnection) {
                // Only closes carrying the host's refusal code are kept, so a plain timeout leaves
                // the earlier refusal text untouched.
                if (info.m_eEndReason == RefusedReason && !string.IsNullOrEmpty(info.m_szEndDebug)) refusal = info.m_szEndDebug;
                SetDisconnectEvent(DisconnectEvents.MaxConnectionAttempts,
                                   "Couldn't reach the host over Steam: " + reason);
                events.Enqueue(new QueuedEvent {Type = NetworkEvent.Disconnect, Id = ServerClientId, Time = Time.realtimeSinceStartup});
            }
            // Frees the handle on our side, whichever way the connection ended.
            SteamNetworkingSockets.CloseConnection(conn, 0, null, false);
            if (conn == serverConnection) serverConnection = HSteamNetConnection.Invalid;
        }
        /// <summary>
        /// Drops the peer from both maps along with any unsent frames and half-built message. It
        /// does not close the Steam connection; each caller does that itself.
        /// </summary>
        private void Forget(Peer peer) {
            peers.Remove(peer.Id);
            byConn.Remove(peer.Conn.m_HSteamNetConnection);
            peer.Pending.Clear();
            peer.Assembly = null;
        }

        // ---- netcode's calls ------------------------------------------

        public override NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime) {
            // Netcode calls this repeatedly until it gets Nothing, so one event is handed out per
            // call in arrival order.
            if (events.Count == 0) { clientId = 0; payload = default(ArraySegment<byte>); receiveTime = Time.realtimeSinceStartup; return NetworkEvent.Nothing; }
            QueuedEvent e = events.Dequeue(); clientId = e.Id; payload = e.Payload; receiveTime = e.Time; return e.Type;
        }

        /// <summary>
        /// Held-back reliable frames go out before new messages are read. OnPostLateUpdate flushes
        /// again after the frame's own sends.
        /// </summary>
        protected override void OnEarlyUpdate() {
            if (!running) return;
            FlushAll();
            ReceiveAll();
        }
        protected override void OnPostLateUpdate() { if (running) FlushAll(); }

        /// <summary>
        /// Unreliable payloads are sent only when they fit in one part; anything of 262144 bytes or
        /// more is dropped, and nothing unreliable is ever queued. Reliable payloads are cut into
        /// MaxPart pieces. For example, 614400 bytes becomes Part 262144, Part 262144 and LastPart
        /// 90112. An empty payload still runs the loop once and sends a Whole frame holding only
        /// the kind byte.
        /// </summary>
        public override void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery) {
            Peer peer;
            if (!running || !peers.TryGetValue(clientId, out peer)) return;
            if (networkDelivery == NetworkDelivery.Unreliable || networkDelivery == NetworkDelivery.UnreliableSequenced) {
                if (payload.Count < MaxPart) SendNow(peer, Frame(Whole, payload, 0, payload.Count), Constants.k_nSteamNetworkingSend_UnreliableNoNagle);
                return;
            }
            // Earlier held-back frames must leave before this message's parts, or the receiver
            // would join parts of two different messages.
            Flush(peer);
            int offset = 0;
            do {
                int length = Math.Min(MaxPart, payload.Count - offset);
                bool last = offset + length >= payload.Count;
                byte[] framed = Frame(offset == 0 && last ? Whole : last ? LastPart : Part, payload, offset, length);
                // Once one frame is queued, every later frame is queued behind it, even if Steam
                // has room again, to keep the order.
                if (peer.Pending.Count > 0 || !SendReliable(peer, framed)) peer.Pending.Enqueue(framed);
                offset += length;
            } while (offset < payload.Count);
        }

        /// <summary>
        /// Unsent frames get one last try before the connection closes. Lingering lets Steam finish
        /// delivering the reliable data it has already taken. No Disconnect event is queued here,
        /// and Forget keeps Closed from queuing one later.
        /// </summary>
        public override void DisconnectRemoteClient(ulong clientId) {
            Peer peer;
            if (!peers.TryGetValue(clientId, out peer)) return;
            Flush(peer);
            Forget(peer);
            SteamNetworkingSockets.CloseConnection(peer.Conn, 0, "Disconnected by the host.", true);
        }

        public override void DisconnectLocalClient() {
            // Nothing to leave when no connection was made or it has already ended.
            if (serverConnection == HSteamNetConnection.Invalid) return;
            Peer peer;
            if (peers.TryGetValue(ServerClientId, out peer)) {
                Flush(peer);
                Forget(peer);
            }
            SteamNetworkingSockets.CloseConnection(serverConnection, 0, "Left.", true);
            serverConnection = HSteamNetConnection.Invalid;
        }

        // Steam measures each connection's round trip.
        public override ulong GetCurrentRtt(ulong clientId) {
            Peer peer;
            if (!peers.TryGetValue(clientId, out peer)) return 0;
            try {
                SteamNetConnectionRealTimeStatus_t status = new SteamNetConnectionRealTimeStatus_t {
                    reserved = new uint[16]};
                // nLanes = 0 means the lane array is not used.
                SteamNetConnectionRealTimeLaneStatus_t lane = new SteamNetConnectionRealTimeLaneStatus_t {
                    reserved = new uint[10]};
                // m_nPing is in milliseconds. An unknown client, a failed call or any exception
                // gives 0.
                EResult result = SteamNetworkingSockets.GetConnectionRealTimeStatus(peer.Conn, ref status, 0, ref lane);
                // Clamped: the field is signed.
                return result == EResult.k_EResultOK ? (ulong)Math.Max(0, status.m_nPing) : 0;
            } catch {
                return 0;
            }
        }

        public override void Shutdown() {
            // A second call after a full stop does nothing. The check lets a half-finished Begin,
            // with a callback but not running, still be cleaned up.
            if (!running && statusChanged == null) return;
            // Cleared first, so status updates caused by the closes below are ignored.
            running = false;
            try {
                // Connected peers close with lingering, so already-sent reliable data can still
                // arrive. Handles that are only accepted or still connecting are closed without
                // it.
                foreach (Peer peer in peers.Values) SteamNetworkingSockets.CloseConnection(peer.Conn, 0, "Shutting down.", true);
                foreach (uint key in accepted.Keys) SteamNetworkingSockets.CloseConnection(new HSteamNetConnection(key), 0, null, false);
                // On a client, serverConnection is also the host peer's handle once connected. The
                // byConn check keeps it from being closed twice.
                if (serverConnection != HSteamNetConnection.Invalid && !byConn.ContainsKey(serverConnection.m_HSteamNetConnection))
                    SteamNetworkingSockets.CloseConnection(serverConnection, 0, null, false);
                if (listenSocket != HSteamListenSocket.Invalid) SteamNetworkingSockets.CloseListenSocket(listenSocket);
                if (pollGroup != HSteamNetPollGroup.Invalid) SteamNetworkingSockets.DestroyPollGroup(pollGroup);
            } catch (Exception e) {
                CoopLog.Error("Steam: closing connections failed", e);
            }
            if (statusChanged != null) statusChanged.Dispose();
            statusChanged = null;
            peers.Clear();
            byConn.Clear();
            accepted.Clear();
            events.Clear();
            listenSocket = HSteamListenSocket.Invalid;
            pollGroup = HSteamNetPollGroup.Invalid;
            serverConnection = HSteamNetConnection.Invalid;
            isServer = false;
            // The static refusal text is not cleared here, so a client can still read it with
            // TakeRefusal after a refused attempt has shut the transport down.
            nextId = 1;
            lastSendError = null;
        }

        // ---- the wire -------------------------------------------------

        // Every message starts with a kind byte. A reliable message bigger than one part is split, and the parts are
        // put together again on arrival.
        private const byte Whole = 0, Part = 1, LastPart = 2;
        /// <summary>
        /// Counts payload bytes per part; each frame on the wire is one byte longer for its kind
        /// byte.
        /// </summary>
        private const int MaxPart = 256*1024;
        /// <summary>
        /// Caps how much the host will assemble from one player's split message: 16 MiB, 16777216
        /// bytes.
        /// </summary>
        private const int MaxFromPlayer = 16*1024*1024;
        /// <summary>
        /// ReceiveAll reads up to this many messages per call and makes at most 32 calls, so at
        /// most 2048 messages per update.
        /// </summary>
        private const int ReceiveBatch = 64;
        /// <summary>
        /// Host and client both use this port, and the two must match for a connection to be made.
        /// </summary>
        private const int VirtualPort = 0;
        /// <summary>
        /// End-reason code that Accept's refusals use and that Closed checks before keeping the
        /// refusal text.
        /// </summary>
        private const int RefusedReason = 1001;

        /// <summary>
        /// One per connected player (host side) or for the host (client side). Its Id is the
        /// transport id Netcode uses.
        /// </summary>
        private class Peer {
            public ulong Id;
            public HSteamNetConnection Conn;
            public CSteamID SteamId;
            public MemoryStream Assembly;
            public readonly Queue<byte[]> Pending = new Queue<byte[]>(); // reliable messages Steam couldn't take yet
            /// <summary>
            /// The number of the last unreliable message taken. -1 lets any first message number of
            /// 0 or more through.
            /// </summary>
            public long LastUnreliable = -1; // Steam delivers these out of order; netcode's channels don't want that
        }
        private struct QueuedEvent {
            public NetworkEvent Type;
            public ulong Id;
            /// <summary>
            /// For Data events it views either the received frame past its kind byte or a freshly
            /// assembled array; it is empty for Connect and Disconnect.
            /// </summary>
            public ArraySegment<byte> Payload;
            public float Time;
        }

        private readonly Dictionary<ulong, Peer> peers = new Dictionary<ulong, Peer>();
        /// <summary>
        /// Holds the same Peer objects as peers, keyed by Steam's connection handle value. PeerOf
        /// and Forget change both maps together.
        /// </summary>
        private readonly Dictionary<uint, Peer> byConn = new Dictionary<uint, Peer>();
        private readonly Dictionary<uint, CSteamID> accepted = new Dictionary<uint, CSteamID>(); // greeted, not yet given an id
        private readonly Queue<QueuedEvent> events = new Queue<QueuedEvent>();
        /// <summary>
        /// Reused for every receive call; each entry is only valid until ReceiveAll releases it.
        /// </summary>
        private readonly IntPtr[] received = new IntPtr[ReceiveBatch];

        private Callback<SteamNetConnectionStatusChangedCallback_t> statusChanged;
        private HSteamListenSocket listenSocket = HSteamListenSocket.Invalid;
        private HSteamNetPollGroup pollGroup = HSteamNetPollGroup.Invalid;
        private HSteamNetConnection serverConnection = HSteamNetConnection.Invalid;
        // Where our own numbers come from. 0 is reserved for the host, as in every netcode transport.
        private ulong nextId = 1;
        private bool isServer, running;
        /// <summary>
        /// The Steam id to connect to; the caller must set it before StartClient.
        /// </summary>
        public ulong HostSteamId;
        // Only worth logging when it changes.
        private string lastSendError;
        // The refusal text the host last gave as its reason for turning us away.
        private static string refusal;
        /// <summary>
        /// Hands the text out once; a second call returns null until the host refuses again.
        /// </summary>
        public static string TakeRefusal() {string r = refusal; refusal = null; return r;}

        private void ReceiveAll() {
            for (int batches = 0; batches < 32; batches++) {
                int n;
                // The host reads every player through the poll group; a client reads only its one
                // connection to the host.
                if (isServer) { if (pollGroup == HSteamNetPollGroup.Invalid) return; n = SteamNetworkingSockets.ReceiveMessagesOnPollGroup(pollGroup, received, ReceiveBatch); }
                else { if (serverConnection == HSteamNetConnection.Invalid) return; n = SteamNetworkingSockets.ReceiveMessagesOnConnection(serverConnection, received, ReceiveBatch); }
                for (int i = 0; i < n; i++) {
                    // Release runs in finally, so a message that fails to parse is still freed.
                    try { Receive(SteamNetworkingMessage_t.FromIntPtr(received[i])); }
                    catch (Exception e) { CoopLog.Error("Steam: reading a message failed", e); }
                    finally { SteamNetworkingMessage_t.Release(received[i]); }
                }
                // A batch that is not full means Steam's queue is empty for now.
                if (n < ReceiveBatch) return;
            }
        }

        private void Receive(SteamNetworkingMessage_t message) {
            // May create the peer here, if the message is handled before the Connected update.
            Peer peer = PeerOf(message.m_conn);
            // A message with no bytes has no kind byte to read, so it is dropped.
            if (peer == null || message.m_cbSize < 1) return;
            byte[] data = new byte[message.m_cbSize];
            // Copied into a managed array because the native buffer is released right after this
            // method returns.
            Marshal.Copy(message.m_pData, data, 0, message.m_cbSize);

            // Reliable messages arrive in order already; only the unreliable ones need filtering, same as netcode's channels.
            if ((message.m_nFlags & Constants.k_nSteamNetworkingSend_Reliable) == 0) {
                // Message numbers rise with each send on a connection, so an unreliable message
                // not newer than the last one taken is dropped.
                if (message.m_nMessageNumber <= peer.LastUnreliable) return; // stale, or a duplicate
                peer.LastUnreliable = message.m_nMessageNumber;
            }

            // Any kind byte other than the three known ones is ignored.
            switch (data[0]) {
                // The segment starts past the kind byte, so the payload is handed on without
                // another copy.
                case Whole: Deliver(peer, new ArraySegment<byte>(data, 1, data.Length - 1)); break;
                case Part:
                    // The limit applies on the host only. The check counts the incoming frame with
                    // its kind byte, and on overflow the whole half-built message is discarded.
                    if (isServer && peer.Assembly != null && peer.Assembly.Length + data.Length > MaxFromPlayer) {
                        CoopLog.Warn(string.Format("Steam: a message from transport id {0} passed {1} MB in parts; dropped it.",
                            peer.Id, MaxFromPlayer/(1024*1024)));
                        peer.Assembly = null;
                        break;
                    }
                    (peer.Assembly ?? (peer.Assembly = new MemoryStream())).Write(data, 1, data.Length - 1);
                    break;
                case LastPart:
                    // Happens when the earlier parts were dropped, for example by the size limit
                    // above.
                    if (peer.Assembly == null) { CoopLog.Warn("Steam: got the end of a split message without its start; dropped it."); break; }
                    peer.Assembly.Write(data, 1, data.Length - 1);
                    // ToArray copies the bytes, so the stream can be dropped at once.
                    byte[] whole = peer.Assembly.ToArray();
                    peer.Assembly = null;
                    Deliver(peer, new ArraySegment<byte>(whole));
                    break;
            }
        }

        private void Deliver(Peer peer, ArraySegment<byte> payload) {
            // Queued, not handed over, so Netcode receives it on its next PollEvent.
            events.Enqueue(new QueuedEvent {Type = NetworkEvent.Data, Id = peer.Id, Payload = payload, Time = Time.realtimeSinceStartup});
        }

        // ---- sending --------------------------------------------------

        private static byte[] Frame(byte kind, ArraySegment<byte> payload, int offset, int length) {
            // The kind byte goes first and the slice follows. A zero length gives a one-byte
            // frame.
            byte[] framed = new byte[length + 1];
            framed[0] = kind;
            if (length > 0) Buffer.BlockCopy(payload.Array, payload.Offset + offset, framed, 1, length);
            return framed;
        }

        // False only when Steam's queue is full; the message is then kept for later.
        private bool SendReliable(Peer peer, byte[] framed) {
            // Any other failure counts as done, so the frame is neither queued nor retried, and
            // the queue cannot stall on a dead connection.
            return SendNow(peer, framed, Constants.k_nSteamNetworkingSend_ReliableNoNagle) != EResult.k_EResultLimitExceeded;
        }

        private EResult SendNow(Peer peer, byte[] framed, int flags) {
            // Pinned so the garbage collector cannot move the array while Steam reads from its
            // address. It is freed in finally even if the call throws.
            GCHandle pin = GCHandle.Alloc(framed, GCHandleType.Pinned);
            EResult result;
            try {
                long messageNumber;
                result = SteamNetworkingSockets.SendMessageToConnection(peer.Conn, pin.AddrOfPinnedObject(), (uint)framed.Length, flags, out messageNumber);
            } finally {
                pin.Free();
            }
            if (result != EResult.k_EResultOK && result != EResult.k_EResultLimitExceeded) {
                string error = string.Format("Steam: sending to {0} failed ({1}).", SteamLobby.Describe(peer.SteamId), result);
                // The same failure repeated on every send is logged once, until a different
                // message replaces it.
                if (error != lastSendError) {
                    lastSendError = error;
                    CoopLog.Warn(error);
                }
            }
            return result;
        }

        /// <summary>
        /// Stops at the first frame Steam refuses, so later frames never go out ahead of it.
        /// </summary>
        private void Flush(Peer peer) {while (peer.Pending.Count > 0 && SendReliable(peer, peer.Pending.Peek())) peer.Pending.Dequeue();}

        /// <summary>
        /// Called from both update hooks, so held-back frames are retried at least twice per frame.
        /// </summary>
        private void FlushAll() {foreach (Peer p in peers.Values) if (p.Pending.Count > 0) Flush(p);}
    }
}
