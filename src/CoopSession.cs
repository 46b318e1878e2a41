/*
 * Runs the lifecycle of one co-op session: hosting or joining, tracking which clients are still
 * loading and which are ready, loading the host's world on a client, driving every sync module
 * each frame, and tearing everything down again. Host and BeginJoin set Role, reset every sync
 * module through ResetSessionState and register the message handlers, while network events hooked
 * once in HookEvents feed the per-client callbacks. On a client the world arrives through
 * OnWorldReceived, may wait in pendingWorld until our character is here, and the load is finished
 * by Tick once the loading overlay is gone. Leave and OnNetworkStopped both end in CleanUp, which
 * also strips co-op player data from the live game save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>One shared game.</summary>
    internal static class CoopSession
    {
        /// <summary>
        /// Slot name handed to ContinueGame when a client loads the host's world; BlockSaves is
        /// raised just before that load.
        /// </summary>
        private const string ClientSlotName = "gk2coop_client";
        /// <summary>
        /// Seconds of unscaled time between routine snapshot log lines when nothing has changed.
        /// </summary>
        private const float SnapshotInterval = 10f;
        /// <summary>
        /// Seconds between SnapshotKey checks; a changed key logs a snapshot at once, so a state
        /// change shows in the log within about a quarter second.
        /// </summary>
        private const float SnapshotKeyInterval = 0.25f;
        /// <summary>
        /// Message counters are added to a snapshot line at most once per this many seconds.
        /// </summary>
        private const float CountersInterval = 60f;

        /// <summary>
        /// Host side: ids that finished loading. OnClientReady adds to it, and a disconnect or
        /// reset removes from it; HasReadyClients and KeepWorldRunning read it.
        /// </summary>
        private static readonly HashSet<ulong> readyClients = new HashSet<ulong>();
        // Clients that connected but are still downloading the world/character/scene: present,
        // but nothing is aimed at them yet (sends toward them would only stack up).
        private static readonly HashSet<ulong> loadingClients = new HashSet<ulong>();
        /// <summary>
        /// Host side: client id mapped to the unscaled time by which it must have sent its name;
        /// filled on connect and checked by CheckHelloTimeouts.
        /// </summary>
        private static readonly Dictionary<ulong, float> awaitingHello = new Dictionary<ulong, float>();
        /// <summary>
        /// The network handlers are static and added with +=, so without this flag every host or
        /// join would add another copy of each handler.
        /// </summary>
        private static bool eventsHooked;
        /// <summary>
        /// Client side: true from the ContinueGame call until Tick sees the game in play with no
        /// loading overlay.
        /// </summary>
        private static bool clientLoadPending;
        /// <summary>
        /// Unscaled time of the next routine snapshot; a state change can log earlier and pushes
        /// this back.
        /// </summary>
        private static float nextSnapshot;
        private static float nextSnapshotKey;
        private static float nextCounters;
        /// <summary>
        /// Null until the first check, so the first key is only recorded and never counts as a
        /// change.
        /// </summary>
        private static string lastSnapshotKey;
        /// <summary>
        /// Tick hands it back to OnWorldReceived once CharacterArrived turns true; both reset
        /// methods clear it.
        /// </summary>
        private static GameSave pendingWorld;          // the world waiting for our character/crest
        /// <summary>
        /// Seconds a connected client has to send its name; the deadline keeps moving forward while
        /// HostRules is still deciding on it.
        /// </summary>
        private const float HelloTimeout = 15f;
        /// <summary>
        /// Text of the latest error, written by Run and NoteError and cleared when a session
        /// starts.
        /// </summary>
        public static string LastError;

        public static CoopRole Role { get; private set; } = CoopRole.None;
        /// <summary>
        /// Raised before a client loads the host's world and lowered only in OnGoToMainMenu, so
        /// saving stays off until the main menu is reached.
        /// </summary>
        public static bool BlockSaves { get; private set; }
        /// <summary>
        /// Set by FinishClientLoad; ResetSessionState and OnGoToMainMenu clear it, CleanUp does
        /// not.
        /// </summary>
        public static bool ClientInWorld { get; private set; }
        public static string Status { get; set; } = "Not connected.";
        /// <summary>True while still waiting for the host's world (before anything is loaded).</summary>
        public static bool ClientWaitingForWorld => Role == CoopRole.Client && !ClientInWorld && !clientLoadPending && pendingWorld == null;
        /// <summary>
        /// True between handing the world to ContinueGame and Tick finishing the load.
        /// </summary>
        public static bool ClientLoadingWorld => Role == CoopRole.Client && clientLoadPending;
        public static IEnumerable<ulong> ReadyClients => readyClients;
        public static bool HasReadyClients => readyClients.Count > 0;
        /// <summary>Clients still on their way into the world.</summary>
        public static IEnumerable<ulong> LoadingClients => loadingClients;
        /// <summary>
        /// Clients from OnClientLoading that have not yet reached OnClientReady or disconnected.
        /// </summary>
        public static bool HasLoadingClients => loadingClients.Count > 0;
        /// <summary>True when a partner is in the world or on their way in.</summary>
        public static bool HasWorldClients => HasReadyClients || HasLoadingClients;
        /// <summary>
        /// Both game-state checks tolerate a missing MainGame by reporting false.
        /// </summary>
        public static bool IsInGame => MainGame.Instance != null && MainGame.Instance.gameState == MainGame.GameState.InGame;
        public static bool IsInMainMenu => MainGame.Instance != null && MainGame.Instance.gameState == MainGame.GameState.Menu;
        /// <summary>True while a partner shares the world, so it must not stay paused.</summary>
        public static bool KeepWorldRunning => (Role == CoopRole.Host && HasReadyClients) || (Role == CoopRole.Client && ClientInWorld);

        /// <summary>
        /// Returns false with Status explaining why when not in a world (or at the menu with
        /// fromMenu), during a fight, or without a name; returns true once the network is
        /// listening.
        /// </summary>
        public static bool Host(ushort port, bool fromMenu = false, bool steam = false)
        {
            // With fromMenu false the host must already be in a game; with fromMenu true being at
            // the main menu is enough.
            if (!IsInGame && !(fromMenu && IsInMainMenu))
            {
                Status = "Load into your world first, then host it.";
                return false;
            }
            // The fight controller is only asked while in game; from the menu fight stays null and
            // the fight check is skipped.
            var fight = IsInGame ? LazySingleton<FightingGameController>.Instance : null;
            if (fight != null && fight.CurrentFightState != FightState.Idle)
            {
                Status = "Not during a fight.";
                return false;
            }
            // The name is checked in its PartnerProfiles.Key form, so a name whose key comes out
            // empty counts as no name.
            if (PartnerProfiles.Key(Plugin.PlayerName.Value).Length == 0)
            {
                Status = "Enter your name first.";
                return false;
            }
            try
            {
                // Setup and event hooks come before StartHost so the hooked connect events are in
                // place once the host is listening.
                CoopNetwork.EnsureInitialized();
                HookEvents();
                if (!CoopNetwork.StartHost(port, steam, out string why))
                {
                    Status = why;
                    CoopLog.Warn(why);
                    return false;
                }
                // Role changes only after StartHost succeeds; a failed start returns with Role as
                // it was.
                Role = CoopRole.Host;
                ResetSessionState();
                WorldTransfer.RegisterHandlers();
                CoopMessages.Register();
                // The Steam lobby is opened only for Steam hosting.
                if (steam)
                    SteamLobby.Open();
                string how = steam ? "on Steam" : $"on port {port}";
                Status = fromMenu
                    ? $"Hosting {how} from the menu. Partners can join now; start a new game (or load one) and they come in with you."
                    : $"Hosting {how}. Waiting for a player to join...";
                // Local addresses are logged only for direct port hosting, where partners need one
                // to connect.
                CoopLog.Info(steam
                    ? Status
                    : Status + " Addresses: " + string.Join(", ", CoopNetwork.GetLocalAddresses()));
                return true;
            }
            catch (Exception e)
            {
                // Any exception during setup becomes the Status text and an error log entry.
                Fail("Hosting failed", e);
                return false;
            }
        }

        /// <summary>Joining from the main menu, before anything is loaded. Runs on both the IP
        /// screen and the Steam friend picker, so the same bar has to hold for both.</summary>
        public static bool CanJoin(out string why)
        {
            // The host's world is loaded with ContinueGame and the main menu window is then
            // closed, so a join has to start from the menu.
            if (!IsInMainMenu)
            {
                why = "Go to the main menu to join someone's world.";
                return false;
            }
            // Same key check as Host; the host stores this client's character under that name.
            if (PartnerProfiles.Key(Plugin.PlayerName.Value).Length == 0)
            {
                why = "Enter your name first. The host saves your character under it.";
                return false;
            }
            // A null reason means the join may go ahead.
            why = null;
            return true;
        }

        /// <summary>
        /// The delegate returns null on success or the reason text on failure, which is the
        /// contract BeginJoin expects from connect.
        /// </summary>
        public static bool Join(string address, ushort port)
        {
            return BeginJoin($"{address}:{port}", () =>
                CoopNetwork.Connect(address, port, out string why) ? null : why);
        }

        /// <summary>Joins a friend's lobby over Steam; does the same bookkeeping Join does.</summary>
        public static bool JoinSteam(ulong hostSteamId, string hostLabel)
        {
            return BeginJoin($"{hostLabel} over Steam", () =>
                CoopNetwork.ConnectSteam(hostSteamId, out string why) ? null : why);
        }

        /// <summary>
        /// Shared by both join paths: check, set up the network, take the Client role, reset state,
        /// connect, then register message handlers.
        /// </summary>
        private static bool BeginJoin(string target, Func<string> connect)
        {
            if (!CanJoin(out string refusal))
            {
                Status = refusal;
                return false;
            }
            try
            {
                CoopNetwork.EnsureInitialized();
                HookEvents();
                // Role becomes Client before connecting, since the hooked OnClientStarted handler
                // only sends the hello when Role is Client.
                Role = CoopRole.Client;
                ResetSessionState();
                // Clears a refusal flag from an earlier attempt so it cannot hide this attempt's
                // disconnect message in OnNetworkStopped.
                PartnerProfiles.TurnedAway = false;
                string why = connect();
                // A non-null result is a failed connect: Role falls back to None and the reason
                // becomes the status.
                if (why != null)
                {
                    Role = CoopRole.None;
                    Status = why;
                    CoopLog.Warn(why);
                    return false;
                }
                // Handlers are registered only after the connect call has succeeded.
                WorldTransfer.RegisterHandlers();
                CoopMessages.Register();
                // Not "downloading the world yet" — that line is only true once the host has answered.
                Status = "Connecting to " + target + "...";
                CoopLog.Info(Status);
                return true;
            }
            catch (Exception e)
            {
                // An exception also drops the Client role taken above.
                Role = CoopRole.None;
                Fail("Joining failed", e);
                return false;
            }
        }

        /// <summary>
        /// Saves what must survive, tears down all session state and the network, and sends a
        /// client back to the main menu unless returnToMenu is false.
        /// </summary>
        public static void Leave(bool returnToMenu = true)
        {
            string how = Role == CoopRole.Host ? "Stopped hosting." : "Disconnected.";
            CoopLog.Info("Leaving session (" + how + ")");
            // Runs before CleanUp resets MoveSync.
            MoveSync.PutBack();
            // A client that got into the world uploads its character and a host saves every
            // partner profile; a client still loading saves nothing.
            if (Role == CoopRole.Client && ClientInWorld)
                PartnerProfiles.UploadCharacter();
            else if (Role == CoopRole.Host)
                PartnerProfiles.SaveAll("stopped hosting");

            // Must be read here, because Role is cleared below.
            bool menu = Role == CoopRole.Client && returnToMenu;
            CleanUp();
            CoopNetwork.Shutdown();
            SteamLobby.Close();
            Role = CoopRole.None;
            Status = how;

            // Only a client leaves the world; the host keeps it open.
            if (menu)
                ReturnToMenu();
        }

        /// <summary>The host keeps the finished world open (players can still join, and a
        /// disconnect must not fall back to a blank default world). A client's world is the
        /// host's; leave it once the host is gone.</summary>
        private static void ReturnToMenu()
        {
            // Nothing to unload when not in a game.
            if (!IsInGame) return;
            try
            {
                CoopLog.Info("Unloading the host's world (returning to the main menu).");
                MainGame.Instance.GoToMenu(null);
            }
            catch (Exception e)
            {
                CoopLog.Error("Returning to the main menu failed", e);
                // BlockSaves is only cleared in OnGoToMainMenu, so saving stays off until the
                // player gets to the menu.
                Status += " Return to the main menu yourself; saving stays off until you do.";
            }
        }

        public static void OnClientLoading(ulong clientId)
        {
            // Only the host tracks loading clients.
            if (Role != CoopRole.Host) return;
            // Already in readyClients means its ready message simply arrived ahead of its loading
            // message — don't count it as still loading, or it would never be counted again.
            if (!readyClients.Contains(clientId))
                loadingClients.Add(clientId);
        }

        /// <summary>
        /// Runs whatever the role; removing an id that is not there changes nothing.
        /// </summary>
        public static void OnClientNotLoading(ulong clientId) => loadingClients.Remove(clientId);

        /// <summary>
        /// Host side, when a client reports it has finished loading; moves it to the ready set and
        /// sends it the current shared state.
        /// </summary>
        public static void OnClientReady(ulong clientId)
        {
            // Ignored unless hosting inside a game.
            if (Role != CoopRole.Host || !IsInGame) return;
            loadingClients.Remove(clientId);
            // HashSet adds are idempotent, but a repeated ready message still re-runs every module
            // call below for that client.
            readyClients.Add(clientId);
            // A joiner can catch the host with the world paused; put it back before the snapshot.
            EnsureWorldRunning();
            // Each sync module gets its chance to send its current state; calls given clientId can
            // aim at the joiner, the others take no id.
            NpcSync.OnClientReady();
            EconomySync.OnClientReady(clientId);
            WorldStateSync.OnClientReady();
            VendorSync.OnClientReady(clientId);
            CraftSync.OnClientReady();
            StationOrders.OnClientReady();
            FisherView.OnClientReady();
            ZombieSheets.OnClientReady();
            InteractionProxy.OnClientReady(clientId);
            CombatSync.OnClientReady(clientId);
            WorldSync.OnClientReady(clientId);
            StandIn.SendPathPoints(clientId);
            ConveyorSync.OnClientReady(clientId);
            MoveSync.OnClientReady(clientId);
            BuffSync.OnClientReady(clientId);
            MilitarySync.OnClientReady(clientId);
            ProgressSync.OnClientReady(clientId);
            TutorialSync.OnClientReady(clientId);
            // The player count just changed, so sleep and rest recount before the joiner's own
            // sleep state is sent.
            SleepSync.OnPlayersChanged();
            RestSync.OnPlayersChanged();
            SleepSync.OnClientReady(clientId);
            MapSync.OnClientReady(clientId);
            PlayerSync.SendAllInfoTo(clientId);
            StorySync.OnClientReady(clientId);
            // Falls back to a numbered label when no profile name is known for the id.
            string who = PartnerProfiles.NameOf(clientId) ?? $"Player {clientId}";
            Status = $"Hosting. {who} is in your world.";
            CoopLog.Info(Status);
            // Everyone is told except the joiner.
            SessionTools.Notice(who + " joined.", except: clientId);
        }

        // ---- client side ----
        public static void OnWorldReceived(GameSave gameSave)
        {
            // Only a client loads a received world.
            if (Role != CoopRole.Client) return;
            // Put our own character and crest into it before anything is built from it. If the
            // world arrives first, it waits until the character is here.
            if (!PartnerProfiles.CharacterArrived)
            {
                CoopLog.Info("World arrived before our character; waiting for it.");
                // Only the latest early world is kept; a second early arrival replaces the first.
                pendingWorld = gameSave;
                return;
            }
            try
            {
                // The save's host and client player entries are cleared before our own character
                // and crest are applied.
                gameSave.hostPlayer = null;
                gameSave.clientPlayers?.Clear();
                PartnerProfiles.ApplyToWorld(gameSave);
                // When playerData is missing the join spot falls back to the origin and a null
                // scene.
                StandIn.NoteJoinSpot(gameSave.playerData?.currentGameSceneId,
                    gameSave.playerData?.position.Value ?? Vector3.zero, PartnerProfiles.StartedAtOwnSpot);
                BlockSaves = true;     // before ContinueGame
                // Makes Tick watch for the end of the load and call FinishClientLoad.
                clientLoadPending = true;
                var slot = new SaveSlotData { slotName = ClientSlotName };
                CoopLog.Info($"Loading the host's world (day {gameSave.environmentData?.Day}, " +
                    $"player at {gameSave.playerData?.position.Value}).");
                // The black-out is wanted only when we do not start at our own spot.
                StandIn.WantsBlackOut = !PartnerProfiles.StartedAtOwnSpot;
                MainGame.Instance.ContinueGame(slot, gameSave);
                // Closing the menu window is best effort; a failure is only logged.
                try { LazyUI.GetWindow<UIMainMenuWindow>()?.Close(); }
                catch (Exception e) { CoopLog.Warn("Couldn't close the main menu: " + e.Message); }
                Status = "Loading the host's world...";
            }
            catch (Exception e)
            {
                // Any failure is reported and the whole session is left, which also returns a
                // client to the menu.
                Fail("Loading the host's world failed", e);
                Leave();
            }
        }

        // ---- per frame ----
        public static void Tick()
        {
            // A client's "loading" window only really closes once the host's world is in the scene.
            if (clientLoadPending && Role == CoopRole.Client && IsInGame && !IsLoadingOverlayShown())
            {
                // Cleared before FinishClientLoad so the load finishes once only.
                clientLoadPending = false;
                FinishClientLoad();
            }
            // These run outside a session too, so they come before the early return below.
            Run("lobby (always)", Lobby.TickAlways);
            // Each module runs inside Run, so one that throws does not stop the ones after it.
            Run("chat", CoopChat.Tick);
            Run("steam", SteamLobby.Tick);
            Run("stuck items", CraftSync.DropStuckBigItems);
            Run("other mods", ModCompat.Tick);
            Run("early steps", EarlySteps.Tick);
            Run("bodies under the map", BodyCount.Tick);
            Run("repairs left broken", RepairsLeftBroken.Tick);
            // Everything below needs a session.
            if (Role == CoopRole.None) return;
            // a client can receive its Hello (and so its character) a beat after the world
            if (pendingWorld != null && PartnerProfiles.CharacterArrived)
            {
                // Cleared first so the stored world is handed over once; with the character
                // present OnWorldReceived loads it.
                var world = pendingWorld;
                pendingWorld = null;
                OnWorldReceived(world);
            }
            Run("hello timeouts", CheckHelloTimeouts);
            Run("join requests", HostRules.Tick);
            Run("activity", ActivityLog.Tick);
            Run("teleports", PlayerTeleports.Tick);
            Run("stack sizes", StackSizes.Tick);
            Run("players", PlayerSync.Tick);
            Run("time", TimeSync.Tick);
            Run("story", StorySync.Tick);
            Run("npcs", NpcSync.Tick);
            Run("economy", EconomySync.Tick);
            Run("profiles", PartnerProfiles.Tick);
            Run("containers", ContainerSync.Tick);
            Run("drops", DropSync.Tick);
            Run("queued drops", QueuedDrops.Tick);
            Run("sleep", SleepSync.Tick);
            Run("rest", RestSync.Tick);
            Run("world state", WorldStateSync.Tick);
            Run("story bag", StoryBag.Tick);
            Run("vendors", VendorSync.Tick);
            Run("crafts", CraftSync.Tick);
            Run("chest locks", ChestLocks.Tick);
            Run("object state", WorldSync.Tick);
            Run("combat", CombatSync.Tick);
            Run("conveyors", ConveyorSync.Tick);
            Run("conveyor links", ConveyorLinks.Tick);
            Run("progress", ProgressSync.Tick);
            Run("own talents", OwnTalents.Tick);
            Run("panic reduction machine", PrMachineSync.Tick);
            Run("stand-in", StandIn.Tick);
            Run("scene wait", SceneWait.Tick);
            Run("effects", EffectSync.Tick);
            Run("fishing", FishingSync.Tick);
            Run("fishers", FisherView.Tick);
            Run("views", ViewKeeper.Tick);
            Run("fighters", FighterSync.Tick);
            Run("map", MapSync.Tick);
            Run("session tools", SessionTools.Tick);
            Run("zombie sheets", ZombieSheets.Tick);
            Run("zombie store", ZombieStore.Tick);
            Run("station orders", StationOrders.Tick);
            Run("troops", TroopSync.Tick);
            Run("military", MilitarySync.Tick);
            Run("tutorial", TutorialSync.Tick);
            Run("outfits", OutfitUnlocks.Tick);
            Run("sermons", SermonSync.Tick);
            Run("lobby", Lobby.Tick);
            string why = null;
            // Every 0.25 s the key is rebuilt; for example a change of scene alters the key, why
            // becomes "state changed", and a snapshot is logged right away.
            if (Time.unscaledTime >= nextSnapshotKey)
            {
                nextSnapshotKey = Time.unscaledTime + SnapshotKeyInterval;
                string key = SnapshotKey();
                if (lastSnapshotKey != null && key != lastSnapshotKey) why = "state changed";
                lastSnapshotKey = key;
            }
            // A snapshot also restarts the 10 s routine timer, so an early one pushes the next
            // routine line back.
            if (Time.unscaledTime >= nextSnapshot || why != null)
            {
                nextSnapshot = Time.unscaledTime + SnapshotInterval;
                LogSnapshot(why);
            }
        }

        /// <summary>Runs every frame after Update, for the fishing lines.</summary>
        public static void LateTick()
        {
            // Fishing lines update only while in a session.
            if (Role != CoopRole.None)
                Run("fishing lines", FishingSync.LateTick);
        }

        /// <summary>
        /// Last error text per module name, so an error repeated every frame is logged once.
        /// </summary>
        private static readonly Dictionary<string, string> lastModuleError = new Dictionary<string, string>();

        private static void Run(string module, Action tick)
        {
            try { tick(); }
            catch (Exception e) // never let one sync module stop the rest, but don't go silent either
            {
                string now = e.GetType().Name + ": " + e.Message;
                // For example a module throwing the same NullReferenceException each frame logs
                // only on the first frame; a different type or message logs again.
                if (!lastModuleError.TryGetValue(module, out string before) || before != now)
                {
                    lastModuleError[module] = now;
                    LastError = module + ": " + now;
                    CoopLog.Error("Co-op " + module + " update failed", e);
                }
            }
        }

        /// <summary>
        /// Logs an error only when its type and message differ from LastError, then records it.
        /// </summary>
        internal static void NoteError(Exception e)
        {
            string now = e.GetType().Name + ": " + e.Message;
            if (now != LastError)
            {
                LastError = now;
                CoopLog.Error("Unhandled co-op error", e);
            }
        }

        /// <summary>
        /// Client side, once the host's world is in the scene: apply what was held back during the
        /// load, unpause, then tell the host we are ready.
        /// </summary>
        private static void FinishClientLoad()
        {
            ClientInWorld = true;
            var p = MainGame.PlayerController;
            CoopLog.Info($"Finished loading the host's world. Local player at {p?.PlayerData?.position.Value} " +
                $"scene '{p?.PlayerData?.currentGameSceneId}', controls enabled {p?.IsControlsEnabled}.");
            // World changes and kept messages that arrived during the load are applied now that
            // the scene exists.
            WorldSync.FlushPending();
            CoopMessages.FlushKept();
            StandIn.AfterJoinLoad();
            EnsureWorldRunning();
            // The host may have gone during the load; only a listening network gets the ready and
            // local player info.
            if (CoopNetwork.IsListening)
            {
                WorldTransfer.SendReady();
                PlayerSync.SendLocalInfo(null);
                Status = "In the host's world. Saving is off on this side.";
            }
            else Status = "Loaded, but the host has disconnected.";
            CoopLog.Info(Status);
        }

        /// <summary>Everything the log needs to answer "what was each client actually doing then".
        /// Changes between snapshots are named in the line itself.</summary>
        private static string SnapshotKey()
        {
            // One pipe-joined string of the values worth watching; a change in any of them changes
            // the key, and missing values format as empty.
            var p = MainGame.PlayerController;
            return $"{Role}|{IsInGame}|{ClientInWorld}|{readyClients.Count}|{p?.PlayerData?.currentGameSceneId}|" +
                   $"{p?.IsControlsEnabled}|{StorySync.Watching}|{StorySync.HostStoryActive}|{StandIn.Engaged}|{StandIn.Showing}|" +
                   $"{CombatSync.HostInFight}|{CombatSync.InHostFight}|{PlayerSync.Remotes.Count()}";
        }

        private static void LogSnapshot(string why)
        {
            // Nothing is built unless verbose logging is on.
            if (!CoopLog.Verbose) return;
            try
            {
                var pc = MainGame.PlayerController;
                var local = pc?.PlayerData;
                // The live body position is preferred over the saved player position when a body
                // exists.
                string mine = local == null ? "no local player" :
                    $"pos={(pc.PhysicalBody != null ? pc.PhysicalBody.transform.position : local.position.Value)} " +
                    $"scene='{local.currentGameSceneId}' anim={local.charState.Value} controls={pc.IsControlsEnabled}";
                string counts = "";
                // With snapshots every 10 s, about one line in six carries the counters.
                if (Time.unscaledTime >= nextCounters)
                {
                    nextCounters = Time.unscaledTime + CountersInterval;
                    counts = " msgs(" + CoopLog.Counters() + ")";
                }
                CoopLog.Debug($"[snapshot]{(why != null ? " (" + why + ")" : "")} listening={CoopNetwork.IsListening} inGame={IsInGame} clientInWorld={ClientInWorld} " +
                    $"ready=[{string.Join(",", readyClients)}] local({mine}) remotes({PlayerSync.Describe()}) " +
                    $"time({TimeSync.Describe()}) story({StorySync.Describe()}) world(sent={WorldSync.Sent} applied={WorldSync.Applied} missing={WorldSync.Missing}) " +
                    $"drops(sent={DropSync.Sent} applied={DropSync.Applied}) npcs({NpcSync.Describe()}) economy({EconomySync.Describe()}) tech({KnowledgeSync.Describe()}) containers({ContainerSync.Describe()}) sleep({SleepSync.Describe()}) vendors({VendorSync.Describe()}) effects({EffectSync.Describe()}) crafts({CraftSync.Describe()}) " +
                    $"combat({CombatSync.Describe()}) shots({ProjectileSync.Describe()}) conveyors({ConveyorSync.Describe()}) progress({ProgressSync.Describe()}) zombies({InteractionProxy.Describe()}) standIn({StandIn.Describe()}) sceneWait({SceneWait.Describe()}) tutorial({TutorialSync.Describe()}) lobby({Lobby.Describe()}) profiles({PartnerProfiles.Describe()})" + counts);
            }
            catch (Exception e) { CoopLog.Debug("[snapshot] failed: " + e.Message); }
        }

        // ---- lifecycle ----
        private static void HookEvents()
        {
            // Subscribes once; later hosts and joins reuse these handlers, which check Role on
            // each call.
            if (eventsHooked) return;
            eventsHooked = true;
            var nm = LazyNetwork.NetworkManager;
            // A stopped server and a stopped client are handled the same way.
            nm.OnServerStopped += OnNetworkStopped;
            nm.OnClientStopped += OnNetworkStopped;
            // A client sends its hello, which carries our name, as soon as its network client
            // starts.
            nm.OnClientStarted += () =>
            {
                if (Role == CoopRole.Client)
                {
                    Status = "Connected. Downloading the host's world...";
                    CoopLog.Info(Status + $" Our client id is {CoopNetwork.LocalClientId}.");
                    PartnerProfiles.SendHello();
                }
            };
            // The host starts the name deadline for each new connection.
            nm.OnClientConnected += (ulong id) =>
            {
                if (Role == CoopRole.Host)
                {
                    awaitingHello[id] = Time.unscaledTime + HelloTimeout;
                    Status = $"Player {id} connected. Waiting for their name...";
                    CoopLog.Info(Status);
                }
            };
            // Host side: removes the departed client from every place that tracks it, saves
            // profiles, then tells the remaining players.
            nm.OnClientDisconnected += (ulong id) =>
            {
                if (Role != CoopRole.Host) return;
                // Read first, because ForgetClient below drops the profile the name comes from.
                string who = PartnerProfiles.NameOf(id) ?? $"Player {id}";
                awaitingHello.Remove(id);
                HostRules.Forget(id);
                OwnTalents.Forget(id);
                readyClients.Remove(id);
                loadingClients.Remove(id);
                CombatSync.OnPartnerLeft(id);
                PlayerSync.Remove(id);
                PlayerSync.BroadcastLeft(id);
                // Profiles are saved before ForgetClient removes the leaver's entry.
                PartnerProfiles.SaveAll(who + " left");
                PartnerProfiles.ForgetClient(id);
                ChestLocks.OnPlayerLeft(id);
                ContainerSync.OnPartnerLeft(id);
                SleepSync.OnPlayersChanged();
                RestSync.OnPlayersChanged();
                Status = who + " left. Still hosting.";
                CoopLog.Info(Status);
                SessionTools.Notice(who + " left.");
            };
            // Not tied to Role, so menu returns are seen outside a session too.
            MainGame.OnGoToMainMenu += OnGoToMainMenu;
        }

        /// <summary>
        /// Host side: drops clients that named themselves, keeps the deadline moving for those
        /// waiting on a host decision, and disconnects the rest once their deadline passes.
        /// </summary>
        private static void CheckHelloTimeouts()
        {
            if (Role != CoopRole.Host || awaitingHello.Count == 0) return;
            // A copy is looped over because entries are removed and rewritten inside the loop.
            foreach (var pair in awaitingHello.ToList())
            {
                // A known name means the hello arrived, so the entry is no longer needed.
                if (PartnerProfiles.NameOf(pair.Key) != null) { awaitingHello.Remove(pair.Key); continue; }
                if (HostRules.IsWaiting(pair.Key))
                    awaitingHello[pair.Key] = Time.unscaledTime + HelloTimeout;   // reset while the host decides
                else if (Time.unscaledTime > pair.Value)
                {
                    awaitingHello.Remove(pair.Key);
                    CoopLog.Warn($"Client {pair.Key} never sent its name; disconnecting it (different mod version?).");
                    Unity.Netcode.NetworkManager.Singleton?.DisconnectClient(pair.Key,
                        "No hello received. Is the co-op mod the same version on both sides?");
                }
            }
        }

        /// <summary>
        /// Runs when the network stops on its own or after a shutdown; a second call after Role is
        /// None does nothing.
        /// </summary>
        private static void OnNetworkStopped()
        {
            if (Role == CoopRole.None) return;
            // The reason and role are captured before CleanUp and the role change wipe them.
            string why = CoopNetwork.DisconnectReason;
            bool wasClient = Role == CoopRole.Client;
            CleanUp();
            CoopNetwork.ResetCoopFlag();
            SteamLobby.Close();
            Role = CoopRole.None;
            if (wasClient)
            {
                // A turned-away client keeps the refusal message already shown, and the flag is
                // consumed.
                if (PartnerProfiles.TurnedAway)
                    PartnerProfiles.TurnedAway = false;
                else
                {
                    // CleanUp leaves ClientInWorld and clientLoadPending alone, so they still say
                    // whether the client had got in: "host disconnected" if so, "couldn't connect"
                    // if not.
                    Status = (ClientInWorld || clientLoadPending ? "The host disconnected." : "Couldn't connect to the host.")
                        + (string.IsNullOrEmpty(why) ? "" : " (" + why + ")");
                    CoopRunner.Toast(Status, 5f);     // visible even with the menu closed
                }
                // A client always leaves the host's world.
                ReturnToMenu();
            }
            else Status = "Stopped hosting.";
            CoopLog.Info("Network stopped: " + Status);
        }

        /// <summary>
        /// Each cleanup step has its own try so one failure does not skip the rest.
        /// </summary>
        private static void OnGoToMainMenu()
        {
            CoopLog.Info("Returning to the main menu.");
            try { CoopRunner.CloseMenus(); }
            catch (Exception e) { CoopLog.Debug("Closing the co-op menus failed: " + e.Message); }
            try { BuildMoveHelper.Cancel(); }
            catch (Exception e) { CoopLog.Warn("Putting back what was being moved failed: " + e.Message); }
            try
            {
                if (BuildController.Instance != null && BuildController.Instance.IsBuildModeActive)
                    BuildController.Instance.DisableBuildMode();
            }
            catch (Exception e) { CoopLog.Warn("Ending build mode failed: " + e.Message); }
            // Already heading to the menu, so Leave must not call GoToMenu again.
            if (Role != CoopRole.None) Leave(returnToMenu: false);
            // These client flags are cleared here because Leave and CleanUp leave them set.
            BlockSaves = false;
            ClientInWorld = false;
            clientLoadPending = false;
            Status = "Not connected.";
        }

        /// <summary>
        /// Called when a session starts; unlike CleanUp it also clears client flags, LastError, log
        /// counters, CoopMessages and StoryBag, but does not touch WorldTransfer or the game save.
        /// </summary>
        private static void ResetSessionState()
        {
            readyClients.Clear();
            loadingClients.Clear();
            ClientInWorld = false;
            clientLoadPending = false;
            LastError = null;
            CoopLog.ResetCounters();
            CoopMessages.Reset();
            PlayerSync.Clear();
            TimeSync.Reset();
            WorldSync.Reset();
            StorySync.Reset();
            NpcSync.Reset();
            DropSync.Reset();
            EconomySync.Reset();
            KnowledgeSync.Reset();
            ContainerSync.Reset();
            SleepSync.Reset();
            RestSync.Reset();
            WorldStateSync.Reset();
            VendorSync.Reset();
            EffectSync.Reset();
            FishingSync.Reset();
            FisherView.Reset();
            PlayerSounds.Reset();
            StoryBag.Reset();
            ViewKeeper.Reset();
            FighterSync.Reset();
            MapSync.Reset();
            SessionTools.Reset();
            HostRules.Reset();
            ModCheck.Reset();
            HostGuard.Reset();
            PlayerTeleports.Reset();
            SaveBackups.Reset();
            StackSizes.Reset();
            ActivityLog.Reset();
            CoopSounds.Reset(); CoopChat.Reset();
            ZombieSheets.Reset();
            ZombieStore.Reset();
            StationOrders.Reset();
            CraftSync.Reset();
            ChestLocks.Reset();
            CombatSync.Reset();
            ProjectileSync.Reset();
            ConveyorSync.Reset();
            ConveyorLinks.Reset();
            MoveSync.Reset();
            ProgressSync.Reset();
            OwnTalents.Reset();
            PrMachineSync.Reset();
            InteractionProxy.Reset();
            TroopSync.Reset();
            MilitarySync.Reset();
            BuffSync.Reset();
            AchievementSync.Reset();
            ItemScripts.Reset();
            SermonSync.Reset();
            StandIn.Reset();
            TutorialSync.Reset();
            Lobby.Reset();
            SceneWait.Reset();
            PartnerProfiles.ResetClient();
            PartnerProfiles.ResetHost();
            awaitingHello.Clear();
            pendingWorld = null;
        }

        /// <summary>
        /// Called when a session ends from Leave or OnNetworkStopped; unlike ResetSessionState it
        /// also resets WorldTransfer and strips co-op players from the current save.
        /// </summary>
        private static void CleanUp()
        {
            StorySync.Reset();
            PlayerSync.Clear();
            readyClients.Clear();
            loadingClients.Clear();
            awaitingHello.Clear();
            pendingWorld = null;
            WorldTransfer.Reset();
            TimeSync.Reset();
            WorldSync.Reset();
            NpcSync.Reset();
            DropSync.Reset();
            EconomySync.Reset();
            KnowledgeSync.Reset();
            ContainerSync.Reset();
            SleepSync.Reset();
            RestSync.Reset();
            WorldStateSync.Reset();
            VendorSync.Reset();
            EffectSync.Reset();
            FishingSync.Reset();
            FisherView.Reset();
            PlayerSounds.Reset();
            ViewKeeper.Reset();
            FighterSync.Reset();
            MapSync.Reset();
            SessionTools.Reset();
            HostRules.Reset();
            ModCheck.Reset();
            HostGuard.Reset();
            PlayerTeleports.Reset();
            SaveBackups.Reset();
            StackSizes.Reset();
            ActivityLog.Reset();
            CoopSounds.Reset(); CoopChat.Reset();
            ZombieSheets.Reset();
            ZombieStore.Reset();
            StationOrders.Reset();
            CraftSync.Reset();
            ChestLocks.Reset();
            CombatSync.Reset();
            ProjectileSync.Reset();
            ConveyorSync.Reset();
            ConveyorLinks.Reset();
            MoveSync.Reset();
            ProgressSync.Reset();
            OwnTalents.Reset();
            PrMachineSync.Reset();
            InteractionProxy.Reset();
            TroopSync.Reset();
            MilitarySync.Reset();
            BuffSync.Reset();
            AchievementSync.Reset();
            ItemScripts.Reset();
            SermonSync.Reset();
            StandIn.Reset();
            TutorialSync.Reset();
            Lobby.Reset();
            SceneWait.Reset();
            PartnerProfiles.ResetClient();
            PartnerProfiles.ResetHost();
            // Never let a session's co-op data reach a normal save.
            var gameSave = MainGame.Instance?.GameSave;
            if (gameSave != null)
            {
                gameSave.hostPlayer = null;
                gameSave.clientPlayers?.Clear();
            }
        }

        private static void EnsureWorldRunning()
        {
            // Does nothing when the game is not paused.
            if (!MainGame.IsGamePaused) return;
            try
            {
                // The unpause method is found by name through Harmony reflection; any failure,
                // including a missing method, is caught and logged.
                AccessTools.Method(typeof(MainGame), "UnpauseGame")
                    .Invoke(MainGame.Instance, null);
                CoopLog.Info("Resumed the world (it was paused by an open window).");
            }
            catch (Exception e) { CoopLog.Error("Resuming the paused world failed", e); }
        }

        /// <summary>True while the game's own loading overlay is still showing.</summary>
        public static bool IsLoadingOverlayShown()
        {
            // Any exception is treated as no overlay, which lets Tick finish a client load.
            try
            {
                var overlay = LazyUI.Get<UILoadingOverlay>();
                return overlay != null && overlay.IsShown;
            }
            catch { return false; }
        }

        /// <summary>
        /// Puts the message in Status for the menu and logs the full exception.
        /// </summary>
        private static void Fail(string what, Exception e)
        {
            Status = what + ": " + e.Message;
            CoopLog.Error(what, e);
        }
    }
}
