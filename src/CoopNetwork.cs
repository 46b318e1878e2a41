/*
 * Builds one persistent network object holding Unity Transport, a Netcode NetworkManager and the
 * game's UNetworkManager, then initializes the game's LazyNetwork with them. StartHost, Connect
 * and ConnectSteam each build that stack when needed and refuse while already listening. They
 * choose the UDP or Steam transport through UseTransport, then ask the game's manager to host or
 * connect, clearing the game's coop flag if that fails. The coop flag and the manager's transport
 * are private fields reached through Harmony field references. SteamIdOf reads Netcode's
 * client-to-transport map by reflection to name the Steam account behind a client.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// Drives the game's own network layer: Netcode for GameObjects with Unity Transport,
    /// with the game's own UNetworkManager so its NetworkMessageChannels work as the game expects.
    /// </summary>
    internal static class CoopNetwork
    {
        /// <summary>
        /// Calling a Harmony field ref returns a ref to the private field, so the same accessor
        /// both reads and assigns it.
        /// </summary>
        private static readonly AccessTools.FieldRef<UNetworkManager, UnityTransport> TransportField =
            AccessTools.FieldRefAccess<UNetworkManager, UnityTransport>("networkTransport");

        private static readonly AccessTools.FieldRef<UNetworkManager, bool> IsCoopGameField =
            AccessTools.FieldRefAccess<UNetworkManager, bool>("isCoopGame");

        /// <summary>
        /// Null if the field isn't found; SteamIdOf's null-conditional then yields 0.
        /// </summary>
        private static readonly FieldInfo ConnectionManagerField =
            AccessTools.Field(typeof(NetworkManager), "ConnectionManager");
        /// <summary>
        /// Resolved on the first SteamIdOf call from the connection manager's runtime type, then
        /// reused.
        /// </summary>
        private static FieldInfo transportMapField;
        private static bool mapWarned;

        private static GameObject root;
        private static UnityTransport transport;
        /// <summary>
        /// Created only the first time Steam is chosen, then kept on root and reused.
        /// </summary>
        private static SteamTransport steamTransport;
        /// <summary>
        /// Null until EnsureInitialized runs; the coop-flag methods do nothing while it is null.
        /// </summary>
        private static UNetworkManager gameNetworkManager;

        /// <summary>
        /// Requires both the game's layer and this class's manager. A layer initialized any other
        /// way counts as not initialized, and EnsureInitialized then throws.
        /// </summary>
        public static bool IsInitialized => LazyNetwork.IsInitialized && gameNetworkManager != null;
        public static bool IsListening => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening;

        public static ulong LocalClientId => NetworkManager.Singleton.LocalClientId;

        public static bool UsingSteam { get; private set; }

        /// <summary>Builds the network stack once.</summary>
        public static void EnsureInitialized()
        {
            if (IsInitialized)
            {
                return;
            }
            if (LazyNetwork.IsInitialized)
            {
                throw new InvalidOperationException("The game's network layer was initialized by something else; the co-op mod can't take it over.");
            }

            root = new GameObject("GK2Coop.Network");
            root.SetActive(false); // Netcode wires things up when the settings are assigned
            UnityEngine.Object.DontDestroyOnLoad(root);

            transport = root.AddComponent<UnityTransport>();
            // 60000 ms gives a silent peer 60 seconds before its connection is dropped.
            transport.DisconnectTimeoutMS = 60000;

            NetworkManager netcode = root.AddComponent<NetworkManager>();
            // Configured while root is still inactive, so none of its components has woken yet.
            netcode.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = transport,
                EnableSceneManagement = false, // the game loads scenes itself
                ConnectionApproval = false
            };
            // Added only when none exists, so a second one is never created.
            if (ConnectionNotificationManager.Singleton == null)
            {
                root.AddComponent<ConnectionNotificationManager>();
            }

            gameNetworkManager = root.AddComponent<UNetworkManager>();
            // The transport is set before root is activated, so the game manager already has it
            // when it wakes.
            TransportField(gameNetworkManager) = transport;
            root.SetActive(true);

            if (NetworkManager.Singleton != netcode)
            {
                // UNetworkManager's Awake grabs the slot first; netcode allows one singleton.
                netcode.SetSingleton();
            }

            LazyNetwork network = LazySingleton<LazyNetwork>.Instance;
            if (!network.gameObject.activeSelf)
            {
                // The game's LazyNetwork object is switched on before Init if it was left
                // inactive.
                network.gameObject.SetActive(true);
            }
            network.Init(gameNetworkManager, new UNetworkMessageChannelManager());

            Plugin.Log.LogInfo("Game network layer initialized (Netcode for GameObjects + Unity Transport).");
        }

        /// <summary>Starts a host on this machine.</summary>
        public static bool StartHost(ushort port, bool steam, out string error)
        {
            EnsureInitialized();
            // Each start path refuses while listening, before changing the transport.
            if (IsListening)
            {
                error = "Already connected.";
                return false;
            }
            if (!UseTransport(steam, out error))
            {
                return false;
            }
            if (!LazyNetwork.NetworkManager.StartHostGame("0.0.0.0", port))
            {
                error = steam ? "Couldn't start hosting on Steam. Check the BepInEx log." :
                    $"Couldn't start hosting on port {port}. Is another program using it? Check the BepInEx log.";
                // A failed start clears the coop flag and the other-client list, leaving no coop
                // state behind.
                ResetCoopFlag();
                return false;
            }
            error = null;
            return true;
        }

        /// <summary>Connects to a host by direct IP address.</summary>
        public static bool Connect(string address, ushort port, out string error)
        {
            EnsureInitialized();
            if (IsListening)
            {
                error = "Already connected.";
                return false;
            }
            // Resolved before the transport is touched, so a bad address leaves the configured
            // transport unchanged.
            if (!TryResolveIPv4(address, out string ip))
            {
                error = "Couldn't find an IPv4 address for \"" + address + "\".";
                return false;
            }
            if (!UseTransport(false, out error))
            {
                return false;
            }
            if (!LazyNetwork.NetworkManager.ConnectToHost(ip, port))
            {
                error = "Netcode refused to start the client. Check the BepInEx log.";
                ResetCoopFlag();
                return false;
            }
            error = null;
            return true;
        }

        /// <summary>Connects to a host over Steam networking.</summary>
        public static bool ConnectSteam(ulong hostSteamId, out string error)
        {
            EnsureInitialized();
            if (IsListening)
            {
                error = "Already connected.";
                return false;
            }
            if (!UseTransport(true, out error))
            {
                return false;
            }
            // The Steam transport carries the real target; the address is a loopback placeholder.
            steamTransport.HostSteamId = hostSteamId;
            // HostSteamId is set just above, after UseTransport(true) has created steamTransport.
            if (!LazyNetwork.NetworkManager.ConnectToHost("127.0.0.1", (ushort)Plugin.Port.Value))
            {
                error = "Couldn't start connecting over Steam. Check the BepInEx log.";
                ResetCoopFlag();
                return false;
            }
            error = null;
            return true;
        }

        private static bool UseTransport(bool steam, out string error)
        {
            error = null;
            NetworkManager netcode = NetworkManager.Singleton;
            // The transport on the shared config is reassigned on every call, so an IP session
            // after a Steam one goes back to Unity Transport. UsingSteam follows the choice.
            if (!steam)
            {
                netcode.NetworkConfig.NetworkTransport = transport;
                UsingSteam = false;
                return true;
            }
            // When Steam is unavailable, the error is returned and both the transport and
            // UsingSteam stay as they were.
            if (!SteamLobby.Available)
            {
                error = "Steam isn't running, or the game wasn't started through it. Start Steam (and the game from Steam or r2modman), or use an IP address.";
                return false;
            }
            if (steamTransport == null)
            {
                steamTransport = root.AddComponent<SteamTransport>();
            }
            netcode.NetworkConfig.NetworkTransport = steamTransport;
            UsingSteam = true;
            return true;
        }

        public static void Shutdown()
        {
            if (IsListening)
            {
                // Disconnects only while listening; the flag is cleared either way.
                gameNetworkManager.DisconnectFromHost();
            }
            ResetCoopFlag();
        }

        /// <summary>Clears the game's coop flag and its list of other clients.</summary>
        public static void ResetCoopFlag()
        {
            if (gameNetworkManager == null)
            {
                return;
            }
            IsCoopGameField(gameNetworkManager) = false;
            gameNetworkManager.OtherClients.Clear();
        }

        // Clears the game's coop flag for a while; true when it was set.
        public static bool SuspendCoopFlag()
        {
            // Returns false without changing anything when there is no manager or the flag is
            // already clear, so only a call that actually cleared it gets true.
            if (gameNetworkManager == null || !IsCoopGameField(gameNetworkManager))
            {
                return false;
            }
            IsCoopGameField(gameNetworkManager) = false;
            return true;
        }

        public static void RestoreCoopFlag()
        {
            // Sets the flag whenever a session is listening, whether or not SuspendCoopFlag
            // cleared it.
            if (gameNetworkManager != null && IsListening)
            {
                IsCoopGameField(gameNetworkManager) = true;
            }
        }

        /// <summary>The Steam account behind a connected friend's game connection (0 when unknown, or over direct IP).</summary>
        public static ulong SteamIdOf(ulong clientId)
        {
            // Returns 0 over direct IP, before the Steam transport exists, or without a Netcode
            // manager.
            if (!UsingSteam || steamTransport == null || NetworkManager.Singleton == null)
            {
                return 0UL;
            }
            try
            {
                var connectionManager = ConnectionManagerField?.GetValue(NetworkManager.Singleton);
                if (connectionManager != null)
                {
                    // Not a public member: read it by reflection.
                    transportMapField ??= AccessTools.Field(connectionManager.GetType(), "ClientIdToTransportIdMap");
                    // A missing field, a map of another type or an unknown client id returns 0
                    // without a warning; only exceptions warn.
                    if (transportMapField?.GetValue(connectionManager) is Dictionary<ulong, ulong> map && map.TryGetValue(clientId, out ulong transportId))
                    {
                        return steamTransport.SteamIdOf(transportId);
                    }
                }
            }
            catch (Exception e)
            {
                // One warning for the session.
                if (!mapWarned)
                {
                    mapWarned = true;
                    CoopLog.Warn("Couldn't tell which Steam account a player is (" + e.Message + "): passwords, bans and asking first can't work.");
                }
            }
            return 0UL;
        }

        /// <summary>The disconnect reason Netcode recorded, for logs and error text.</summary>
        public static string DisconnectReason
        {
            get
            {
                // The refusal is fetched on every read. It is returned when Netcode's reason is
                // empty, when there is no manager, or when reading the reason throws.
                string refusal = SteamTransport.TakeRefusal();
                try
                {
                    string reason = NetworkManager.Singleton?.DisconnectReason;
                    return string.IsNullOrEmpty(reason) ? refusal : reason;
                }
                catch
                {
                    return refusal;
                }
            }
        }

        /// <summary>The machine's non-loopback IPv4 addresses, for the host-join text.</summary>
        public static List<string> GetLocalAddresses()
        {
            var addresses = new List<string>();
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Skips adapters that are down and loopback ones. Each IPv4 unicast address is
                    // listed as the address followed by the adapter name in parentheses.
                    if (adapter.OperationalStatus != OperationalStatus.Up
                        || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }
                    foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            addresses.Add($"{unicast.Address} ({adapter.Name})");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't list network interfaces: " + e.Message);
            }
            // Falls back to the game's helper only when nothing was found; a failure there is
            // ignored and the list stays empty.
            if (addresses.Count == 0)
            {
                try
                {
                    string lan = LobbyHelper.GetLocalIpAddress();
                    if (!string.IsNullOrEmpty(lan))
                    {
                        addresses.Add(lan);
                    }
                }
                catch
                {
                }
            }
            return addresses;
        }

        private static bool TryResolveIPv4(string address, out string ip)
        {
            ip = null;
            // Null or blank input trims to empty and fails at once.
            address = (address ?? "").Trim();
            if (address.Length == 0)
            {
                return false;
            }
            // An IPv4 literal is normalized and returned without a lookup. An IPv6 literal fails
            // this check, and its lookup gives no IPv4 address, so it is refused.
            if (IPAddress.TryParse(address, out IPAddress parsed) && parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                ip = parsed.ToString();
                return true;
            }
            try
            {
                // For a host name, the first IPv4 address DNS returns is used. A lookup error, or
                // a name with only IPv6 addresses, returns false.
                IPAddress resolved = Dns.GetHostAddresses(address).FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                ip = resolved?.ToString();
                return ip != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
