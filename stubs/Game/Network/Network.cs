// Stand-in of the game's own assembly (not the real game): the game's network layer — LazyNetwork, the
// game's UNetworkManager over Netcode's NetworkManager.Singleton (start host, connect, disconnect, the
// connection events), the message channel manager, the connection notices, the LAN address helper, the
// saved network player, the connection state machine and the Steam bootstrap.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Steamworks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace LazyBearTechnology
{
    public class LazyNetwork : LazySingleton<LazyNetwork>
    {
        private UNetworkManager networkManager;
        private UNetworkMessageChannelManager messageChannelManager;

        public static bool IsInitialized => Instance != null && Instance.networkManager != null;
        public static UNetworkManager NetworkManager => Instance?.networkManager;

        public void Init(UNetworkManager networkManager, UNetworkMessageChannelManager messageChannelManager)
        {
            this.networkManager = networkManager;
            this.messageChannelManager = messageChannelManager;
        }
    }

    public class UNetworkMessageChannelManager
    {
    }

    // The game's manager: starts and stops Netcode and turns its callbacks into the game's events.
    public class UNetworkManager : MonoBehaviour
    {
        [SerializeField] private UnityTransport networkTransport;
        private bool isCoopGame;
        private Unity.Netcode.NetworkManager hooked;

        public List<ulong> OtherClients { get; } = new List<ulong>();

        public event Action OnClientStarted;
        public event Action OnClientStopped;
        public event Action OnServerStopped;
        public event Action<ulong> OnClientConnected;
        public event Action<ulong> OnClientDisconnected;

        public bool StartHostGame(string address, ushort port)
        {
            isCoopGame = true;
            Unity.Netcode.NetworkManager netcode = Hook();
            networkTransport.SetConnectionData(address, port);
            return netcode.StartHost();
        }

        public bool ConnectToHost(string address, ushort port)
        {
            isCoopGame = true;
            Unity.Netcode.NetworkManager netcode = Hook();
            networkTransport.SetConnectionData(address, port);
            return netcode.StartClient();
        }

        public void DisconnectFromHost()
        {
            Unity.Netcode.NetworkManager.Singleton?.Shutdown();
            isCoopGame = false;
            OtherClients.Clear();
        }

        private Unity.Netcode.NetworkManager Hook()
        {
            Unity.Netcode.NetworkManager netcode = Unity.Netcode.NetworkManager.Singleton;
            if (hooked == netcode) return netcode;
            if (hooked != null)
            {
                hooked.OnClientConnectedCallback -= ClientConnected;
                hooked.OnClientDisconnectCallback -= ClientDisconnected;
                hooked.OnClientStopped -= ClientStopped;
                hooked.OnServerStopped -= ServerStopped;
            }
            hooked = netcode;
            netcode.OnClientConnectedCallback += ClientConnected;
            netcode.OnClientDisconnectCallback += ClientDisconnected;
            netcode.OnClientStopped += ClientStopped;
            netcode.OnServerStopped += ServerStopped;
            return netcode;
        }

        private void ClientConnected(ulong clientId)
        {
            if (clientId == hooked.LocalClientId)
            {
                OnClientStarted?.Invoke();
                return;
            }
            if (!OtherClients.Contains(clientId)) OtherClients.Add(clientId);
            OnClientConnected?.Invoke(clientId);
        }

        private void ClientDisconnected(ulong clientId)
        {
            if (clientId == hooked.LocalClientId) return;
            OtherClients.Remove(clientId);
            OnClientDisconnected?.Invoke(clientId);
        }

        private void ClientStopped(bool wasHost)
        {
            isCoopGame = false;
            OtherClients.Clear();
            OnClientStopped?.Invoke();
        }

        private void ServerStopped(bool wasHost)
        {
            isCoopGame = false;
            OtherClients.Clear();
            OnServerStopped?.Invoke();
        }
    }

    public class ConnectionNotificationManager : MonoBehaviour
    {
        public static ConnectionNotificationManager Singleton { get; private set; }

        private void Awake() { if (Singleton == null) Singleton = this; }

        private void OnDestroy() { if (Singleton == this) Singleton = null; }
    }

    public static class LobbyHelper
    {
        // This machine's first IPv4 address that isn't loopback, or null.
        public static string GetLocalIpAddress()
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(unicast.Address))
                        return unicast.Address.ToString();
                }
            }
            return null;
        }
    }
}

[Serializable]
public class NetworkPlayer
{
    public int clientId;
    public PlayerData playerData;

    public NetworkPlayer() { }

    public NetworkPlayer(int clientId, PlayerData playerData)
    {
        this.clientId = clientId;
        this.playerData = playerData;
    }

    public PlayerData PlayerData => playerData;
}

public abstract class ConnectionState
{
    public abstract void Enter();
    public abstract void Exit();
}

public class ConnectionManager : MonoBehaviour
{
    private ConnectionState currentState;

    public void ChangeState(ConnectionState nextState)
    {
        currentState?.Exit();
        currentState = nextState;
        currentState?.Enter();
    }
}

// Steamworks.NET's bootstrap as the game carries it: starts the Steam API once and runs its callbacks every frame.
public class SteamManager : MonoBehaviour
{
    private static SteamManager s_instance;
    private bool m_bInitialized;

    /// <summary>
    /// Initialized gives false when no SteamManager exists in this stub; Steamworks.NET's
    /// SteamManager reads it through its Instance property, which creates a new SteamManager
    /// GameObject when none exists.
    /// </summary>
    public static bool Initialized => s_instance != null && s_instance.m_bInitialized;

    private void Awake()
    {
        // A second SteamManager only returns here and stays alive in this stub; Steamworks.NET's
        // SteamManager destroys the duplicate's GameObject instead. Its Awake also calls
        // DontDestroyOnLoad so the first one lasts across scene loads, which this stub never does.
        if (s_instance != null) return;
        s_instance = this;
        m_bInitialized = SteamAPI.Init();
        if (!m_bInitialized) Debug.LogError("[Steamworks.NET] SteamAPI_Init() failed.");
    }

    private void Update()
    {
        if (m_bInitialized) SteamAPI.RunCallbacks();
    }

    private void OnDestroy()
    {
        if (s_instance != this) return;
        s_instance = null;
        if (m_bInitialized) SteamAPI.Shutdown();
        m_bInitialized = false;
    }
}
