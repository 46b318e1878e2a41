// Stand-in of Netcode for GameObjects (not Unity's package): NetworkManager, its settings, its connection
// bookkeeping and named messages. The server gives ids 1, 2, ... to clients as their transport connects and
// tells each one its id in a first message; the host itself is client 0. Every frame (Update) the manager
// delivers the host's messages to itself and polls its transport until Nothing; a requested Shutdown is
// carried out at the end of the frame (LateUpdate), as Netcode does.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        /// <summary>
        /// Never read in this stub: every client whose transport connects is approved at once,
        /// unlike Netcode, which with this set asks its ConnectionApprovalCallback first.
        /// </summary>
        public bool ConnectionApproval;
        /// <summary>
        /// Never read in this stub, so no scenes are synchronized, unlike Netcode, which with this
        /// on loads the server's scenes on each client.
        /// </summary>
        public bool EnableSceneManagement = true;
    }

    internal class NetworkConnectionManager
    {
        internal Dictionary<ulong, ulong> ClientIdToTransportIdMap = new Dictionary<ulong, ulong>();
        internal Dictionary<ulong, ulong> TransportIdToClientIdMap = new Dictionary<ulong, ulong>();
        internal readonly List<ulong> ConnectedClientIds = new List<ulong>();
        internal ulong NextClientId = 1;
        internal string DisconnectReason;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        // What the first byte of every payload the manager sends says it is.
        internal const byte ApprovedMessage = 1, NamedMessage = 2, ReasonMessage = 3, PeerConnectedMessage = 4, PeerDisconnectedMessage = 5;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig;
        internal NetworkConnectionManager ConnectionManager = new NetworkConnectionManager();

        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => ConnectionManager.ConnectedClientIds;
        public string DisconnectReason => ConnectionManager.DisconnectReason;

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action<bool> OnServerStopped;
        public event Action<bool> OnClientStopped;

        private NetworkTransport transport;
        private bool shuttingDown;
        private readonly Queue<KeyValuePair<ulong, byte[]>> toSelf = new Queue<KeyValuePair<ulong, byte[]>>();

        public void SetSingleton() { Singleton = this; }

        private void OnEnable()
        {
            if (Singleton == null) Singleton = this;
        }

        private void OnDestroy()
        {
            if (IsListening) ShutdownNow();
            if (Singleton == this) Singleton = null;
        }

        public bool StartHost() { return Begin(true); }

        public bool StartClient() { return Begin(false); }

        private bool Begin(bool host)
        {
            if (IsListening)
            {
                Debug.LogWarning("[Netcode] Cannot start " + (host ? "host" : "client") + " while an instance is already running");
                return false;
            }
            transport = NetworkConfig?.NetworkTransport;
            if (transport == null)
            {
                Debug.LogError("[Netcode] No transport has been selected!");
                return false;
            }
            ConnectionManager.ClientIdToTransportIdMap.Clear();
            ConnectionManager.TransportIdToClientIdMap.Clear();
            ConnectionManager.ConnectedClientIds.Clear();
            ConnectionManager.NextClientId = 1;
            ConnectionManager.DisconnectReason = null;
            toSelf.Clear();
            CustomMessagingManager = new CustomMessagingManager(this);
            LocalClientId = ServerClientId;
            transport.ClearDisconnectEvent();
            transport.Initialize(this);
            if (!(host ? transport.StartServer() : transport.StartClient()))
            {
                Debug.LogError("[Netcode] " + (host ? "Server" : "Client") + " is shutting down due to network transport start failure of " + transport.GetType().Name + "!");
                transport.Shutdown();
                return false;
            }
            IsListening = true;
            IsServer = IsHost = host;
            IsClient = true;
            if (host)
            {
                IsConnectedClient = true;
                ConnectionManager.ConnectedClientIds.Add(ServerClientId);
                OnClientConnectedCallback?.Invoke(ServerClientId);
            }
            return true;
        }

        /// <summary>
        /// discardMessageQueue is ignored in this stub: the host's queued messages to itself are
        /// dropped at shutdown either way, unlike Netcode, which flushes its outgoing messages
        /// first unless this is true.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (IsListening) shuttingDown = true;
        }

        public void DisconnectClient(ulong clientId) { DisconnectClient(clientId, null); }

        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!IsServer) throw new InvalidOperationException("Only the server can disconnect remote clients.");
            if (clientId == ServerClientId) throw new InvalidOperationException("Disconnecting the local server-host client is not allowed. Use NetworkManager.Shutdown instead.");
            if (!ConnectionManager.ClientIdToTransportIdMap.TryGetValue(clientId, out ulong transportId)) return;
            if (!string.IsNullOrEmpty(reason))
            {
                FastBufferWriter writer = new FastBufferWriter(16 + reason.Length * 2, Allocator.Temp, int.MaxValue);
                writer.WriteValueSafe(ReasonMessage);
                writer.WriteValueSafe(reason);
                transport.Send(transportId, new ArraySegment<byte>(writer.ToArray()), NetworkDelivery.ReliableSequenced);
                writer.Dispose();
            }
            transport.DisconnectRemoteClient(transportId);
            ClientGone(clientId, transportId);
        }

        private void Update()
        {
            if (!IsListening || shuttingDown) return;
            transport.EarlyUpdate();
            while (toSelf.Count > 0 && IsListening && !shuttingDown)
            {
                KeyValuePair<ulong, byte[]> message = toSelf.Dequeue();
                HandlePayload(message.Key, new ArraySegment<byte>(message.Value));
            }
            while (IsListening && !shuttingDown)
            {
                NetworkEvent kind = transport.PollEvent(out ulong transportId, out ArraySegment<byte> payload, out float receiveTime);
                if (kind == NetworkEvent.Nothing) break;
                HandleEvent(kind, transportId, payload);
            }
        }

        private void LateUpdate()
        {
            if (!IsListening) return;
            transport.PostLateUpdate();
            if (shuttingDown) ShutdownNow();
        }

        private void HandleEvent(NetworkEvent kind, ulong transportId, ArraySegment<byte> payload)
        {
            NetworkConnectionManager cm = ConnectionManager;
            switch (kind)
            {
                case NetworkEvent.Connect:
                    if (IsServer)
                    {
                        ulong clientId = cm.NextClientId++;
                        cm.ClientIdToTransportIdMap[clientId] = transportId;
                        cm.TransportIdToClientIdMap[transportId] = clientId;
                        FastBufferWriter approval = new FastBufferWriter(64, Allocator.Temp, int.MaxValue);
                        approval.WriteValueSafe(ApprovedMessage);
                        approval.WriteValueSafe(clientId);
                        approval.WriteValueSafe(cm.ConnectedClientIds.Count);
                        foreach (ulong id in cm.ConnectedClientIds) approval.WriteValueSafe(id);
                        transport.Send(transportId, new ArraySegment<byte>(approval.ToArray()), NetworkDelivery.ReliableSequenced);
                        approval.Dispose();
                        TellPeers(PeerConnectedMessage, clientId);
                        cm.ConnectedClientIds.Add(clientId);
                        OnClientConnectedCallback?.Invoke(clientId);
                    }
                    else
                    {
                        cm.ClientIdToTransportIdMap[ServerClientId] = transportId;
                        cm.TransportIdToClientIdMap[transportId] = ServerClientId;
                    }
                    break;
                case NetworkEvent.Data:
                    if (cm.TransportIdToClientIdMap.TryGetValue(transportId, out ulong sender)) HandlePayload(sender, payload);
                    break;
                case NetworkEvent.Disconnect:
                    if (IsServer)
                    {
                        if (cm.TransportIdToClientIdMap.TryGetValue(transportId, out ulong gone)) ClientGone(gone, transportId);
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(cm.DisconnectReason)) cm.DisconnectReason = transport.DisconnectEventMessage;
                        cm.ClientIdToTransportIdMap.Clear();
                        cm.TransportIdToClientIdMap.Clear();
                        OnClientDisconnectCallback?.Invoke(LocalClientId);
                        Shutdown(true);
                    }
                    break;
                case NetworkEvent.TransportFailure:
                    Debug.LogError("[Netcode] The transport failed; shutting down.");
                    Shutdown(true);
                    break;
            }
        }

        private void ClientGone(ulong clientId, ulong transportId)
        {
            NetworkConnectionManager cm = ConnectionManager;
            cm.ClientIdToTransportIdMap.Remove(clientId);
            cm.TransportIdToClientIdMap.Remove(transportId);
            cm.ConnectedClientIds.Remove(clientId);
            TellPeers(PeerDisconnectedMessage, clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        private void TellPeers(byte what, ulong clientId)
        {
            FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp, int.MaxValue);
            writer.WriteValueSafe(what);
            writer.WriteValueSafe(clientId);
            byte[] bytes = writer.ToArray();
            writer.Dispose();
            foreach (KeyValuePair<ulong, ulong> peer in ConnectionManager.ClientIdToTransportIdMap)
            {
                if (peer.Key != clientId) transport.Send(peer.Value, new ArraySegment<byte>(bytes), NetworkDelivery.ReliableSequenced);
            }
        }

        private void HandlePayload(ulong sender, ArraySegment<byte> payload)
        {
            FastBufferReader reader = new FastBufferReader(payload, Allocator.Temp);
            try
            {
                reader.ReadValueSafe(out byte what);
                if (what == NamedMessage)
                {
                    reader.ReadValueSafe(out string name);
                    CustomMessagingManager.Deliver(name, sender, payload.Slice(reader.Position));
                    return;
                }
                // Only the server tells clients who they are, who else is there and why they were dropped.
                if (IsServer || sender != ServerClientId) return;
                NetworkConnectionManager cm = ConnectionManager;
                switch (what)
                {
                    case ApprovedMessage:
                        reader.ReadValueSafe(out ulong yourId);
                        reader.ReadValueSafe(out int count);
                        cm.ConnectedClientIds.Clear();
                        for (int i = 0; i < count; i++)
                        {
                            reader.ReadValueSafe(out ulong id);
                            cm.ConnectedClientIds.Add(id);
                        }
                        cm.ConnectedClientIds.Add(yourId);
                        LocalClientId = yourId;
                        IsConnectedClient = true;
                        OnClientConnectedCallback?.Invoke(yourId);
                        break;
                    case ReasonMessage:
                        reader.ReadValueSafe(out string reason);
                        cm.DisconnectReason = reason;
                        break;
                    case PeerConnectedMessage:
                        reader.ReadValueSafe(out ulong joined);
                        if (!cm.ConnectedClientIds.Contains(joined)) cm.ConnectedClientIds.Add(joined);
                        break;
                    case PeerDisconnectedMessage:
                        reader.ReadValueSafe(out ulong left);
                        cm.ConnectedClientIds.Remove(left);
                        break;
                }
            }
            catch (OverflowException e)
            {
                Debug.LogWarning("[Netcode] A malformed message from client " + sender + " was dropped: " + e.Message);
            }
            finally
            {
                reader.Dispose();
            }
        }

        internal void SendNamed(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery delivery)
        {
            if (!IsListening) throw new InvalidOperationException("Cannot send a named message: the NetworkManager is not listening.");
            FastBufferWriter writer = new FastBufferWriter(messageStream.Length + 8 + name.Length * 2, Allocator.Temp, int.MaxValue);
            writer.WriteValueSafe(NamedMessage);
            writer.WriteValueSafe(name);
            writer.WriteBytesSafe(messageStream.ToArray());
            byte[] bytes = writer.ToArray();
            writer.Dispose();
            if (clientId == LocalClientId && IsConnectedClient)
            {
                toSelf.Enqueue(new KeyValuePair<ulong, byte[]>(LocalClientId, bytes));
                return;
            }
            if (!IsServer && clientId != ServerClientId)
            {
                Debug.LogError("[Netcode] A client can only send to the server, not to client " + clientId + ".");
                return;
            }
            if (!ConnectionManager.ClientIdToTransportIdMap.TryGetValue(clientId, out ulong transportId))
            {
                Debug.LogWarning("[Netcode] Trying to send " + name + " to client " + clientId + " which is not in a connected state.");
                return;
            }
            transport.Send(transportId, new ArraySegment<byte>(bytes), delivery);
        }

        private void ShutdownNow()
        {
            bool wasServer = IsServer, wasClient = IsClient, wasHost = IsHost;
            NetworkConnectionManager cm = ConnectionManager;
            if (wasServer)
            {
                foreach (ulong transportId in cm.TransportIdToClientIdMap.Keys) transport.DisconnectRemoteClient(transportId);
            }
            else if (cm.ClientIdToTransportIdMap.ContainsKey(ServerClientId))
            {
                transport.DisconnectLocalClient();
            }
            transport.Shutdown();
            cm.ClientIdToTransportIdMap.Clear();
            cm.TransportIdToClientIdMap.Clear();
            cm.ConnectedClientIds.Clear();
            toSelf.Clear();
            IsListening = IsServer = IsClient = IsHost = IsConnectedClient = shuttingDown = false;
            if (wasClient) OnClientStopped?.Invoke(wasHost);
            if (wasServer) OnServerStopped?.Invoke(wasHost);
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            manager.SendNamed(messageName, clientId, messageStream, networkDelivery);
        }

        internal void Deliver(string name, ulong sender, ArraySegment<byte> payload)
        {
            if (!handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) return;
            FastBufferReader reader = new FastBufferReader(payload, Allocator.Temp);
            try
            {
                handler(sender, reader);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                reader.Dispose();
            }
        }
    }
}
