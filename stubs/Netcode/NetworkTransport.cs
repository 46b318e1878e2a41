// Stand-in of Netcode for GameObjects (not Unity's package): the transport base class the NetworkManager
// drives (polled once a frame, early and late hooks), its event and delivery kinds, and the disconnect
// event a transport records for the manager to report.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkEvent { Data, Connect, Disconnect, TransportFailure, Nothing }

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public abstract class NetworkTransport : MonoBehaviour
    {
        public enum DisconnectEvents { ClosedByRemote, ProtocolTimeout, MaxConnectionAttempts }

        public DisconnectEvents DisconnectEvent { get; private set; }
        public string DisconnectEventMessage { get; private set; }

        public abstract ulong ServerClientId { get; }
        public abstract void Send(ulong clientId, ArraySegment<byte> payload, NetworkDelivery networkDelivery);
        public abstract NetworkEvent PollEvent(out ulong clientId, out ArraySegment<byte> payload, out float receiveTime);
        public abstract bool StartClient();
        public abstract bool StartServer();
        public abstract void DisconnectRemoteClient(ulong clientId);
        public abstract void DisconnectLocalClient();
        public abstract ulong GetCurrentRtt(ulong clientId);
        public abstract void Shutdown();
        public abstract void Initialize(NetworkManager networkManager = null);

        protected virtual void OnEarlyUpdate() { }
        protected virtual void OnPostLateUpdate() { }

        protected void SetDisconnectEvent(DisconnectEvents disconnectEvent, string message = null)
        {
            DisconnectEvent = disconnectEvent;
            DisconnectEventMessage = message;
        }

        internal void ClearDisconnectEvent() { DisconnectEventMessage = null; }
        internal void EarlyUpdate() { OnEarlyUpdate(); }
        internal void PostLateUpdate() { OnPostLateUpdate(); }
    }
}
