using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using LazyBearTechnology;
using Sirenix.Serialization;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// Who's at our table, and what's in it.
    ///
    /// A partner's identity is their Steam account (or, with Steam off, the
    /// name they type): the host keeps their inventory, resources and spot
    /// under that key, and when they next join they get their own character
    /// back, whatever it is called this time.
    ///
    /// The host keeps the partners' characters in a cache while it plays and
    /// puts them into the save's client list whenever it saves.
    /// </summary>
    internal static class PartnerProfiles
    {
        const byte OpHello = 1;
        const byte OpReject = 2;
        const byte OpCharacter = 3;
        const byte OpLobby = 4;   // host: you're waiting in my lobby
        const byte OpWaiting = 5; // host: let me check, then you're in

        public const string Channel = "GK2Coop.Profile";

        /// <summary>
        /// Bumped whenever the two sides' notion of the shared character
        /// changes shape. Host and client must agree exactly.
        /// </summary>
        public const int ProtocolVersion = 42;

        /// <summary>
        /// Our side uploads its character to the host this often while in the world.
        /// </summary>
        const float UploadInterval = 20f;
        const float SleepUploadInterval = 5f;
        static float lastUpload = -100f;
        static bool uploadsLogged;

        /// <summary>The host's bookkeeping, keyed by transport id: one entry per joined partner.</summary>
        static readonly Dictionary<ulong, string> names = new Dictionary<ulong, string>();
        static readonly Dictionary<ulong, string> keys = new Dictionary<ulong, string>();

        /// <summary>
        /// Their character (a serialized copy of <see cref="PartnerCharacter"/>), by
        /// <see cref="Key"/>. Kept for the whole session and read back at every save:
        /// if the host quits with nobody here, their stuff still goes into the file.
        /// </summary>
        static readonly Dictionary<string, byte[]> latest = new Dictionary<string, byte[]>();
        static readonly Dictionary<string, string> shownAs = new Dictionary<string, string>();
        static readonly HashSet<string> dirty = new HashSet<string>();
        static readonly HashSet<string> receiptsLogged = new HashSet<string>();

        /// <summary>An old partner folder to put aside once the next save has taken its files in.</summary>
        static string retireAfterSave;

        /// <summary>A user-facing account key, e.g. <c>steam:12345</c>.</summary>
        public static string SteamKey(ulong steamId) => SteamKeyPrefix + steamId;

        const string NameMarker = "gk2coop_partner|";   // the partner's name, stored in their resources
        const string SteamMarker = "gk2coop_steam|";    // the partner's Steam account, stored in their resources
        const string SteamKeyPrefix = "steam:";         // the account a key is
        const int FirstPartnerId = 1000;                // above the host's ids, which start at 0

        /// <summary>What a partner is called in notes and on screen: their name, not "steam:123".</summary>
        static string Shown(string key)
        {
            string name;
            // Shown names come from the cache; an unknown account shows as "a Steam player" so no
            // number reaches the screen.
            return shownAs.TryGetValue(key, out name) ? name
                : key.StartsWith(SteamKeyPrefix) ? "a Steam player"
                : key;   // old folders: the key was the name
        }

        static string Shown(IEnumerable<string> list) => string.Join(", ", list.Select(Shown));

        /// <summary>Their character's identity, by transport id: their account, or their name when Steam sees nobody.</summary>
        static string KeyOf(ulong clientId) => keys.TryGetValue(clientId, out var k) ? k : Key(NameOf(clientId));

        /// <summary>
        /// With no Steam id for this client the key is the name; otherwise the current name is
        /// remembered for display under the account key.
        /// </summary>
        static string CharacterKey(ulong sender, string name)
        {
            var steamId = CoopNetwork.SteamIdOf(sender);
            if (steamId == 0) return Key(name);
            var key = SteamKey(steamId);
            shownAs[key] = name;
            return key;
        }

        /// <summary>
        /// An account gets back their character when they join again, whatever
        /// their name is now. If a character is still kept under the name
        /// they're using now and none under their account, it moves to the
        /// account, provided they are the host's Steam friend.
        /// </summary>
        static void TakeOverNamed(ulong sender, string name)
        {
            var key = KeyOf(sender);
            var nameKey = Key(name);
            // Only a key of the form "steam:<number>" can take over a named character; a
            // name-keyed partner keeps whatever is under their name already.
            if (!key.StartsWith(SteamKeyPrefix) || !ulong.TryParse(key.Substring(SteamKeyPrefix.Length), out var steamId))
            {
                return;   // this account joined with no Steam identity; there's nothing a name could prove
            }
            shownAs[key] = name;
            // An account that already has a character keeps it; a character kept under the name
            // never overwrites it.
            if (latest.ContainsKey(key)) return;
            byte[] bytes;
            if (!latest.TryGetValue(nameKey, out bytes)) return;
            var friend = false;
            // Any Steamworks failure leaves friend false, so the character stays under the name
            // rather than moving.
            try { friend = Steamworks.SteamFriends.HasFriend(new Steamworks.CSteamID(steamId), Steamworks.EFriendFlags.k_EFriendFlagImmediate); } catch { }
            if (!friend)
            {
                CoopLog.Info($"There's a character called '{name}' here, but {name} isn't your Steam friend: they start with their own.");
                return;
            }
            // The entry moves rather than copies, and the dirty mark goes with it, so the next
            // save holds it once, under the account.
            latest.Remove(nameKey);
            dirty.Remove(nameKey);
            latest[key] = bytes;
            dirty.Add(key);
            CoopLog.Info($"{name}'s character (kept under their name) now goes with their Steam account.");
        }

        static readonly AccessTools.FieldRef<PlayerData, List<Item>> OverheadItemsField =
            AccessTools.FieldRefAccess<PlayerData, List<Item>>("overheadItems");
        static readonly AccessTools.FieldRef<PlayerData, GameRes> ResField =
            AccessTools.FieldRefAccess<PlayerData, GameRes>("res");

        // ------------------------------------------------------------- client

        /// <summary>Their character as they arrived.</summary>
        static byte[] pendingCharacter;
        static bool pendingStartKit;
        static bool characterArrived;

        /// <summary>True once the host's answer about our character is in hand.</summary>
        public static bool CharacterArrived => characterArrived;

        /// <summary>True if the host turned us away.</summary>
        public static bool TurnedAway { get; set; }

        /// <summary>In the host's lobby (it announced itself).</summary>
        public static bool InHostLobby;
        /// <summary>The host's name for the lobby line ("X's game"); null when unknown.</summary>
        public static string LobbyHostName;

        public static void ResetClient()
        {
            InHostLobby = false;
            LobbyHostName = null;
            pendingCharacter = null;
            characterArrived = false;
            lastUpload = -100f;
            uploadsLogged = false;
        }

        /// <summary>The host forgets a client that left.</summary>
        public static void ForgetClient(ulong clientId)
        {
            names.Remove(clientId);
            keys.Remove(clientId);
            lobby.Remove(clientId);
        }

        /// <summary>The host forgets every client.</summary>
        public static void ResetHost()
        {
            names.Clear();
            keys.Clear();
            lobby.Clear();
            receiptsLogged.Clear();
        }

        public static void SendHello()
        {
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpHello);
                w.WriteValueSafe(ProtocolVersion);
                CoopMessages.WriteString(ref w, Plugin.PlayerName.Value.Trim());
                CoopMessages.WriteString(ref w, Plugin.Release);
                CoopMessages.WriteString(ref w, SteamLobby.PasswordProof ?? "");   // the password proof, if we have one
                ModCheck.Write(ref w, ModCheck.Ours());                            // what we run, for the host's Mods page
                CoopMessages.WriteString(ref w, UnityEngine.Application.version ?? "");  // the game build
                CoopMessages.SendToHost(Channel, w, NetworkDelivery.ReliableSequenced);
            }
            var ours = ModCheck.Ours();
            CoopLog.Info($"Sent hello as '{Plugin.PlayerName.Value.Trim()}'" +
                (string.IsNullOrEmpty(SteamLobby.PasswordProof) ? "" : ", with a password") + ", " +
                (ours.Count == 0 ? "no other mods" : "other mods: " + string.Join(", ", ours)) + ".");
        }

        /// <summary>Uploads more often during a shared sleep (see <see cref="SleepSync.InSharedSleep"/>).</summary>
        public static void Tick()
        {
            // During a shared sleep the interval is 5 seconds rather than UploadInterval.
            var interval = SleepSync.InSharedSleep ? SleepUploadInterval : UploadInterval;
            // lastUpload starts at -100, so the first tick in the world uploads at once.
            if (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && Time.unscaledTime - lastUpload >= interval) UploadCharacter();
        }

        /// <summary>Sends our character to the host.</summary>
        public static void UploadCharacter()
        {
            var data = MainGame.PlayerController?.PlayerData;
            if (data == null || !CoopNetwork.IsListening) return;
            // Stamped before the attempt, so a failing upload is retried after the interval, not
            // every frame.
            lastUpload = Time.unscaledTime;
            try
            {
                var character = Capture(data);
                // Our records ride inside the resources sent, and ApplyOurRecords reads them back
                // from the same resources.
                AchievementSync.WriteOurRecords(character.res);
                var bytes = SerializationUtility.SerializeValue(character, DataFormat.Binary);
                using (var writer = CoopMessages.NewWriter())
                {
                    var w = writer;
                    w.WriteValueSafe(OpCharacter);
                    CoopMessages.WriteBytes(ref w, bytes);
                    // Clients always send kind 0; the host reads the byte but does not use it.
                    w.WriteValueSafe((byte)0);
                    // Fragmented delivery because a whole character can exceed one packet.
                    CoopMessages.SendToHost(Channel, w, NetworkDelivery.ReliableFragmentedSequenced);
                }
                if (!uploadsLogged)
                {
                    uploadsLogged = true;
                    CoopLog.Debug($"Uploaded our character to the host ({bytes.Length} bytes); again every 20 s, not logged.");
                }
            }
            catch (Exception e)
            {
                CoopLog.Error("Uploading our character failed", e);
            }
        }

        /// <summary>
        /// Called as the client's save is built: who we are, at our own spot,
        /// with our own inventory, our own resources merged with the host's,
        /// and our own energy, stamina and health. The host's stats, skills,
        /// upgrades and calendar stay as they are.
        /// </summary>
        public static void ApplyToWorld(GameSave gameSave)
        {
            var data = gameSave.playerData;
            // Read before anything is written into data, so the host's resources are the ones
            // merged at the end.
            var hostRes = ResField(data);   // the host's resources, merged with ours below

            PartnerCharacter character = null;
            // An empty or missing character, or one that fails to read, falls through to a fresh
            // start below.
            if (pendingCharacter != null && pendingCharacter.Length > 0)
            {
                try { character = SafeOdin.Deserialize<PartnerCharacter>(pendingCharacter); }
                catch (Exception e) { CoopLog.Error("Reading our saved character failed; starting fresh", e); }
            }
            if (character == null)
            {
                // A fresh player data with the start state applied, used for the kit if the host gives one.
                var kit = PlayerData.CreatePlayerData();
                kit.TryApplyStartState();
                character = Capture(pendingStartKit ? kit : PlayerData.CreatePlayerData());
                character.res = ResField(kit);
                character.customization = data.customization;   // the host's face
                CoopLog.Info("No saved character for us on this host save: starting " +
                    (pendingStartKit ? "with the starter kit" : "with an empty inventory") + ".");
            }
            else
            {
                CoopLog.Info($"Restoring our saved character '{character.name}'.");
            }
            // Each part falls back to a fresh default, so a character saved without some part
            // never leaves the host's own part in place.
            data.inventory = character.inventory ?? PlayerData.CreatePlayerData().inventory;
            data.toolBeltInventory = character.toolBeltInventory ?? PlayerData.CreatePlayerData().toolBeltInventory;
            OverheadItemsField(data) = character.overheadItems ?? new List<Item>();
            data.energySystem = character.energySystem ?? new EnergySystem();
            data.staminaSystem = character.staminaSystem ?? new StaminaSystem();
            data.hpComponent = character.hpComponent ?? new HPComponent(100);
            data.pinnedItems = character.pinnedItems ?? new string[4];
            if (character.customization != null) data.customization = character.customization;
            // Reset on every build, so a previous session's spot never carries over.
            StartedAtOwnSpot = false;
            if (character.hasPosition && !string.IsNullOrEmpty(character.sceneId) && Plugin.ReturnToSavedSpot.Value)
            {
                // The spot is used only if the host's world knows that scene; otherwise we start
                // where the host's save puts the player.
                if (gameSave.worldData?.GetGameSceneDataById(character.sceneId) != null)
                {
                    data.position.Value = new Vector3(character.posX, character.posY, character.posZ);
                    data.currentGameSceneId = character.sceneId;
                    StartedAtOwnSpot = true;
                    CoopLog.Info($"Starting where we left off: '{character.sceneId}' at ({character.posX:0.0}, {character.posY:0.0}, {character.posZ:0.0}).");
                }
            }
            // Done after the character is chosen so both the restored and the fresh path merge the
            // host's resources with ours.
            ResField(data) = EconomySync.BuildPartnerRes(hostRes, character.res);
            AchievementSync.ApplyOurRecords(gameSave, character.res);
            BuffSync.OnPartnerWorld(gameSave);
            DropSync.OnPartnerWorld(gameSave);
        }

        /// <summary>
        /// True when the client's save put us back where we left off.
        /// </summary>
        public static bool StartedAtOwnSpot { get; private set; }

        static PartnerCharacter Capture(PlayerData data)
        {
            var character = new PartnerCharacter
            {
                name = Plugin.PlayerName.Value.Trim(),
                inventory = data.inventory,
                toolBeltInventory = data.toolBeltInventory,
                overheadItems = OverheadItemsField(data),
                res = ResField(data),
                energySystem = data.energySystem,
                staminaSystem = data.staminaSystem,
                hpComponent = data.hpComponent,
                pinnedItems = data.pinnedItems,
                customization = data.customization,
            };
            // No spot is recorded before we are in the world, during a cutscene, or inside the
            // host's fight arena; the stored character then has hasPosition false and keeps no
            // spot.
            if (data.position != null && !string.IsNullOrEmpty(data.currentGameSceneId) &&
                CoopSession.ClientInWorld && !StorySync.Watching && !CombatSync.InHostFightArena(data.position.Value))   // not during a cutscene or in the host's fight arena
            {
                // A safe spot near where we stand, if there is one; otherwise where we stand.
                if (!StandIn.TryGetSafeSpot(data.currentGameSceneId, out var spot)) spot = data.position.Value;
                character.hasPosition = true;
                character.posX = spot.x;
                character.posY = spot.y;
                character.posZ = spot.z;
                character.sceneId = data.currentGameSceneId;
            }
            return character;
        }

        public static void OnMessage(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte op);
            switch (op)
            {
                case OpHello:
                    OnHello(sender, ref reader);
                    break;
                case OpLobby:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        var hostName = CoopMessages.ReadString(ref reader);
                        // The host's name is read for every lobby notice; it is kept for the "X's
                        // game" line.
                        InHostLobby = true;
                        LobbyHostName = hostName;
                        CoopSession.Status = "In " + hostName + "'s lobby. You'll join as soon as they start the game.";
                        if (!CoopRunner.AnyMenuShown) CoopRunner.Toast(CoopSession.Status, 8f);
                        CoopLog.Info(CoopSession.Status);
                    }
                    break;
                case OpWaiting:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        var hostName = CoopMessages.ReadString(ref reader);
                        CoopSession.Status = "Waiting for " + hostName + " to let you in...";
                        if (!CoopRunner.AnyMenuShown) CoopRunner.Toast(CoopSession.Status, 8f);
                        CoopLog.Info(CoopSession.Status);
                    }
                    break;
                case OpReject:
                {
                    var reason = CoopMessages.ReadString(ref reader);
                    TurnedAway = true;
                    CoopSession.Status = "The host turned you away: " + reason;
                    CoopRunner.Toast(CoopSession.Status, 8f);
                    CoopLog.Warn(CoopSession.Status);
                    // A password problem: ask for it again.
                    if (CoopNetwork.UsingSteam && reason != null &&
                        (reason.StartsWith("wrong password") || reason.StartsWith("this world has a password")))
                        SteamLobby.AskPasswordAgain(reason.StartsWith("wrong password"));
                    break;
                }
                case OpCharacter:
                {
                    var bytes = CoopMessages.ReadBytes(ref reader);
                    reader.ReadValueSafe(out byte kind);
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        pendingStartKit = kind != 0;   // 0 = no kit, 1 = kit
                        // An empty payload means the host has no character for us; null makes
                        // ApplyToWorld build a fresh one.
                        pendingCharacter = bytes.Length > 0 ? bytes : null;
                        // Set even when empty, so a first-time player does not wait for a
                        // character that will never come.
                        characterArrived = true;       // either way: a first-time player has nothing to come
                        CoopLog.Info(bytes.Length > 0
                            ? $"Host sent our saved character ({bytes.Length} bytes)."
                            : "Host has no character for us yet; we'll start fresh.");
                    }
                    else if (CoopSession.Role == CoopRole.Host)
                    {
                        // Uploads from a client that was never admitted, or was forgotten, are
                        // dropped.
                        if (NameOf(sender) is string name)
                        {
                            var key = KeyOf(sender);
                            // Replaces the previous upload whole; the latest copy is what goes
                            // into the next save.
                            latest[key] = bytes;
                            shownAs[key] = name;
                            dirty.Add(key);
                            // Logged once per partner: it arrives every 20 s.
                            if (receiptsLogged.Add(key)) CoopLog.Debug($"Got {name}'s character ({bytes.Length} bytes); again every 20 s, not logged.");
                        }
                    }
                    break;
                }
            }
        }

        static void OnHello(ulong sender, ref FastBufferReader reader)
        {
            if (CoopSession.Role != CoopRole.Host) return;

            reader.ReadValueSafe(out int protocol);
            var name = CoopMessages.ReadString(ref reader)?.Trim() ?? "";
            var version = CoopMessages.ReadString(ref reader);
            // The password and the mod list are read only when the protocol matches: an older
            // client's hello may be laid out differently, so nothing after the name and version is
            // trusted to be there unless the versions agree.
            var password = protocol == ProtocolVersion ? CoopMessages.ReadString(ref reader) ?? "" : "";
            var mods = protocol == ProtocolVersion ? ModCheck.Read(ref reader) : null;
            // The game build is read only if bytes remain after the mod list, so a hello that ends
            // early still parses; a missing build is then not checked below.
            var game = mods != null && reader.Position < reader.Length ? CoopMessages.ReadString(ref reader) : null;   // their game build
            CoopLog.Info($"Hello from client {sender}: '{name}', mod {version}, protocol {protocol}" +
                (password.Length > 0 ? ", with a password" : "") + ", " +
                (mods == null ? "no mod list" : mods.Count == 0 ? "no other mods" : "other mods: " + string.Join(", ", mods)) +
                (game != null ? $", game {game}" : "") + ".");
            // Noted before the verdict, so the Mods page also lists what turned-away clients run.
            ModCheck.Note(sender, mods);   // before the verdict: who's in the mix, whether or not they get in
            string reason = null;
            if (protocol != ProtocolVersion)
                reason = $"different mod version (host {Plugin.Release}, you {version})";
            else if (!string.IsNullOrEmpty(game) && game != Application.version)
                reason = $"different game version (host {Application.version}, you {game}): everyone needs the same version of Graveyard Keeper 2";
            else if (Key(name).Length == 0)
                reason = "set your name in the Co-op menu first";
            else if (Key(name) == Key(Plugin.PlayerName.Value) || names.Values.Any(n => Key(n) == Key(name)) || HostRules.Asking.Any(a => Key(a.Name) == Key(name)))
                reason = $"someone called '{name}' is already playing";
            else if ((reason = ModCheck.Problem(mods)) != null)
            {
                CoopRunner.Notify($"{name} was turned away for their mods ({reason}). The Co-op menu's Mods page has what they run.");
            }
            else
            {
                // Ask returns early with no reject and no admit: the client stays connected and
                // waits until the host decides elsewhere.
                var rule = HostRules.Check(sender, name, password, out reason);
                if (rule == HostRules.Verdict.Reject) { /* reason is set by the rules */ }
                else if (rule == HostRules.Verdict.Ask)
                {
                    // They wait while the host decides, and we tell them so.
                    using (var writer = CoopMessages.NewWriter())
                    {
                        var w = writer;
                        w.WriteValueSafe(OpWaiting);
                        CoopMessages.WriteString(ref w, Plugin.PlayerName.Value ?? "The host");
                        CoopMessages.SendTo(Channel, sender, w, NetworkDelivery.ReliableSequenced);
                    }
                    CoopSession.Status = $"{name} asks to join. Let them in?";
                    return;
                }
                else reason = null;
            }
            if (reason != null)
            {
                Reject(sender, name, reason);
                return;
            }
            // Reached only with matching protocols, so a different release string with the same
            // protocol is a warning, not a reject.
            if (version != Plugin.Release)
            {
                CoopLog.Warn($"{name} has GK2 Co-op {version}; we have {Plugin.Release}.");
                CoopRunner.Notify($"{name} has GK2 Co-op {version}, you have {Plugin.Release}. You can play together, but update to the same build.");
            }
            Admit(sender, name);
        }

        /// <summary>
        /// Tells the client why, and disconnects it: nothing of theirs reaches the world.
        /// </summary>
        public static void Reject(ulong sender, string name, string problem)
        {
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpReject);
                CoopMessages.WriteString(ref w, problem);
                CoopMessages.SendTo(Channel, sender, w, NetworkDelivery.ReliableSequenced);
            }
            CoopLog.Warn($"Rejected client {sender} ('{name}'): {problem}");
            // Let the reject message out before the connection closes.
            CoopRunner.Instance.StartCoroutine(DisconnectSoon(sender, problem));
        }

        /// <summary>They're allowed in. If the host's game is up, they go straight into it; if not, into its lobby, and the world opens when the host starts one (<see cref="ReleaseLobby"/>).</summary>
        public static void Admit(ulong sender, string name)
        {
            names[sender] = name;
            HostRules.NoteRecent(sender, name);
            // The key is fixed at admission; a Steam client's key follows their account, anyone
            // else's follows their name.
            keys[sender] = CharacterKey(sender, name);
            if (!CoopSession.IsInGame)
            {
                // The lobby holds transport ids only; ForgetClient removes a leaver so
                // ReleaseLobby skips them.
                lobby.Add(sender);
                using (var writer = CoopMessages.NewWriter())
                {
                    var w = writer;
                    w.WriteValueSafe(OpLobby);
                    CoopMessages.WriteString(ref w, Plugin.PlayerName.Value ?? "The host");
                    CoopMessages.SendTo(Channel, sender, w, NetworkDelivery.ReliableSequenced);
                }
                CoopSession.Status = $"{name} is in your lobby. Start a new game (or load one) and they'll join you.";
                CoopRunner.Toast($"{name} joined your lobby.", 5f);
                CoopLog.Info($"{name} is waiting in the lobby.");
                return;
            }
            SendIntoWorld(sender, name);
        }

        /// <summary>People the host let in while their game wasn't running, waiting in its lobby.</summary>
        static readonly HashSet<ulong> lobby = new HashSet<ulong>();
        public static bool LobbyWaiting => lobby.Count > 0;
        /// <summary>Is this client one of ours (someone we let in)?</summary>
        public static bool IsAdmitted(ulong clientId) => names.ContainsKey(clientId);
        public static IEnumerable<ulong> LobbyClients => lobby;

        // ----------------------------------------------------------- host side

        /// <summary>The host's game is up: everyone waiting in the lobby goes into it now. Returns who was waiting.</summary>
        public static List<ulong> ReleaseLobby()
        {
            // Copied and cleared before sending, so the set is empty while clients go into the
            // world.
            var waiting = lobby.ToList();
            lobby.Clear();
            foreach (var client in waiting)
                if (NameOf(client) is string name) SendIntoWorld(client, name);   // skipped if they've been forgotten since
            return waiting;
        }

        /// <summary>Sends the character, then the world.</summary>
        static void SendIntoWorld(ulong sender, string name)
        {
            // Taken before anything of theirs is sent or cached for this join.
            SaveBackups.BeforeJoin(sender, name);
            // Must run before LoadCharacter, which looks up by KeyOf: after a takeover the account
            // key finds the character that was under the name.
            TakeOverNamed(sender, name);            // map their account's character to them under its current name first
            var saved = LoadCharacter(sender);
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpCharacter);
                CoopMessages.WriteBytes(ref w, saved);          // empty: a first-time player starts fresh
                // The kit flag follows the character bytes; the client reads them in this order. 1
                // means starter kit, 0 an empty inventory. It only matters when the bytes are
                // empty.
                w.WriteValueSafe((byte)(Plugin.NewPartnerStart.Value == NewPartnerItems.StarterKit ? 1 : 0));
                CoopMessages.SendTo(Channel, sender, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            CoopLog.Info(saved != null ? $"Sending {name} their saved character ({saved.Length} bytes)." : $"{name} is new to this save; they'll start fresh.");
            CoopSession.Status = $"{name} connected. Sending your world...";
            CoopRunner.Instance.StartCoroutine(WorldTransfer.SendWorld(sender));
        }

        static System.Collections.IEnumerator DisconnectSoon(ulong clientId, string reason)
        {
            yield return new WaitForSecondsRealtime(0.5f);   // lets the reject message out
            try { NetworkManager.Singleton?.DisconnectClient(clientId, reason); }
            catch (Exception e) { CoopLog.Warn($"Disconnecting client {clientId} failed: {e.Message}"); }
        }

        // ------------------------------------------------------ save storage

        /// <summary>
        /// The old per-slot folder where partner files were kept before they
        /// went into the save itself.
        /// </summary>
        static string Folder(string slot) =>
            Path.Combine(Application.persistentDataPath, "GK2Coop", "partners", Key(string.IsNullOrEmpty(slot) ? "default" : slot));

        /// <summary>
        /// The host is loading this world. Every partner the save holds is
        /// taken into the cache, and the save's client list is emptied. A save
        /// with none takes the files in the old per-slot folder instead; that
        /// folder is put aside after the next save.
        /// </summary>
        public static void OnWorldLoading(GameSave gameSave, string slot)
        {
            // Loading starts from an empty cache: nothing of the previous world's partners
            // survives into this one.
            latest.Clear();
            shownAs.Clear();
            dirty.Clear();
            retireAfterSave = null;
            var found = 0;
            // Only entries carrying the name marker count as partners; other entries are skipped,
            // yet the whole list is cleared.
            if (gameSave?.clientPlayers is { } clientPlayers)
            {
                foreach (var player in clientPlayers)
                {
                    if (!TryReadPartner(player?.playerData, out var key, out var name, out var bytes)) continue;
                    latest[key] = bytes;
                    shownAs[key] = name;
                    found++;
                }
                // Hand the list over empty: the partners are put back in at every save.
                clientPlayers.Clear();
            }
            // The old folder is read only when the save holds no partners, so a save that already
            // took them in never takes them in twice.
            if (found > 0)
            {
                CoopLog.Info($"This save has {found} partner(s): {Shown(latest.Keys)}.");
                return;
            }
            var folder = Folder(slot);
            try
            {
                if (Directory.Exists(folder))
                {
                    foreach (var file in Directory.GetFiles(folder, "*.dat"))
                    {
                        // Old files are named by name key, so these partners come back under their
                        // name until a Steam account takes them over.
                        var key = Path.GetFileNameWithoutExtension(file);
                        latest[key] = File.ReadAllBytes(file);
                        // Marked dirty because they are not yet in any save.
                        dirty.Add(key);
                    }
                    if (latest.Count > 0)
                    {
                        // The folder is moved only after a save has been written with them in it;
                        // if no save happens it stays where it is.
                        retireAfterSave = folder;
                        CoopLog.Info($"Took {latest.Count} partner(s) from the old folder {folder}; they go into the save when it next saves.");
                    }
                }
            }
            catch (Exception e) { CoopLog.Error("Reading old partner files in " + folder + " failed", e); }
        }

        /// <summary>
        /// A new game on this slot: no partners have been here, so any old
        /// folder kept for them is put out of the way rather than coming
        /// back into the save.
        /// </summary>
        public static void OnNewGame(string slot)
        {
            latest.Clear();
            shownAs.Clear();
            dirty.Clear();
            retireAfterSave = null;
            // Moved aside with an "old" suffix and a timestamp, so nothing is deleted.
            Retire(Folder(slot), "old");
        }

        static void Retire(string folder, string why)
        {
            try
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
                // Example: ".../partners/slot1" becomes
                // ".../partners/slot1.imported-20240101-120000".
                var to = folder + "." + why + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                Directory.Move(folder, to);
                CoopLog.Info($"Put the old partner folder aside: {to}");
            }
            catch (Exception e) { CoopLog.Warn($"Couldn't put {folder} aside: {e.Message}"); }
        }

        /// <summary>
        /// Called as the host's save is built: puts every cached partner
        /// into the save's client list. Returns how many went in.
        /// </summary>
        public static int PutIntoSave(GameSave gameSave)
        {
            // Nothing is added when the cache is empty; the list was emptied on loading, so such a
            // save holds no partners.
            if (gameSave == null || latest.Count == 0) return 0;
            gameSave.clientPlayers ??= new List<NetworkPlayer>();
            // Ids run 1000, 1001, ... in cache order and are fresh at every save; they are not
            // partner identities.
            var id = FirstPartnerId;   // above the host's ids, which start at 0
            foreach (var p in latest)
            {
                var data = ToPlayerData(p.Key, p.Value);
                // A character that can't be read is left out, and its id is not used.
                if (data != null) gameSave.clientPlayers.Add(new NetworkPlayer(id++, data));
            }
            // The count of partners actually written, which Saved logs.
            return id - FirstPartnerId;
        }

        /// <summary>Called once the save containing <paramref name="count"/> partner(s) has been written.</summary>
        public static void Saved(int count)
        {
            // Everything cached went into this save, so nothing is unsaved any more.
            dirty.Clear();
            if (count > 0) CoopLog.Info($"Saved {count} partner(s) in the save: {Shown(latest.Keys)}.");
            if (retireAfterSave != null)
            {
                Retire(retireAfterSave, "imported");
                retireAfterSave = null;
            }
        }

        /// <summary>
        /// Called just before a save: notes which partner characters have
        /// changed since the last one; they go in with the host's next save.
        /// </summary>
        public static void SaveAll(string why)
        {
            if (dirty.Count > 0)
                CoopLog.Info($"Partner characters kept for the host's next save ({why}): {Shown(dirty)}.");
        }

        /// <summary>Items our partners are carrying (their "overhead items"), one list per partner.</summary>
        public static List<List<Item>> CarriedItems()
        {
            var all = new List<List<Item>>();
            foreach (var p in latest)
            {
                try
                {
                    // Each character is read anew from its bytes, so changes to these lists don't
                    // reach the cache.
                    if (SafeOdin.Deserialize<PartnerCharacter>(p.Value)?.overheadItems is { } items) all.Add(items);
                }
                catch (Exception e) { CoopLog.Warn($"Reading what {Shown(p.Key)} carries failed: {e.Message}"); }
            }
            return all;
        }

        /// <summary>The saved character for a partner, by their key, whatever they're called this time.</summary>
        static byte[] LoadCharacter(ulong clientId) => latest.TryGetValue(KeyOf(clientId), out var bytes) ? bytes : null;

        /// <summary>
        /// Rebuilds one partner's player data from their stored character,
        /// with their identity markers in its resources and where they were.
        /// </summary>
        static PlayerData ToPlayerData(string key, byte[] bytes)
        {
            PartnerCharacter c;
            try { c = SafeOdin.Deserialize<PartnerCharacter>(bytes); }
            catch (Exception e) { CoopLog.Error($"Reading {key}'s character for the save failed", e); return null; }
            if (c == null) return null;

            var data = PlayerData.CreatePlayerData();
            if (c.inventory != null) data.inventory = c.inventory;
            if (c.toolBeltInventory != null) data.toolBeltInventory = c.toolBeltInventory;
            OverheadItemsField(data) = c.overheadItems ?? new List<Item>();
            // Any marker already in the resources is dropped before the current ones are written,
            // so each saved partner carries exactly one of each.
            var res = new GameRes(c.res?.List?.Where(a => a != null && a.type != null && !a.type.StartsWith(NameMarker) && !a.type.StartsWith(SteamMarker))
                .Select(a => new GameResAtom(a)).ToList() ?? new List<GameResAtom>());
            // The name marker is what TryReadPartner finds; without a stored name the shown name
            // stands in.
            res.SetWithoutSystemsCheck(NameMarker + (string.IsNullOrEmpty(c.name) ? Shown(key) : c.name.Trim()), 1f);
            // Only Steam keys get the account marker; a name-keyed partner is read back by name.
            if (key.StartsWith(SteamKeyPrefix))
                res.SetWithoutSystemsCheck(SteamMarker + key.Substring(SteamKeyPrefix.Length), 1f);
            ResField(data) = res;
            if (c.energySystem != null) data.energySystem = c.energySystem;
            if (c.staminaSystem != null) data.staminaSystem = c.staminaSystem;
            if (c.hpComponent != null) data.hpComponent = c.hpComponent;
            if (c.pinnedItems != null) data.pinnedItems = c.pinnedItems;
            if (c.customization != null) data.customization = c.customization;
            // Without a usable spot the scene is cleared, so the save doesn't place them in the
            // fresh data's scene.
            if (c.hasPosition && !string.IsNullOrEmpty(c.sceneId) && data.position != null)
            {
                data.position.Value = new Vector3(c.posX, c.posY, c.posZ);
                data.currentGameSceneId = c.sceneId;
            }
            else
            {
                data.currentGameSceneId = null;
            }
            return data;
        }

        /// <summary>
        /// Picks a partner out of a save's player data: the one carrying the
        /// name marker in its resources. The markers are left out of the
        /// character read back; they are written again at the next save.
        /// </summary>
        static bool TryReadPartner(PlayerData data, out string key, out string name, out byte[] bytes)
        {
            key = null; name = null; bytes = null;
            var res = data != null ? ResField(data) : null;
            // The first name marker decides; resources without one are not a partner.
            var marker = res?.List?.FirstOrDefault(a => a != null && a.type != null && a.type.StartsWith(NameMarker));
            if (marker == null) return false;
            var steamMarker = res.List.FirstOrDefault(a => a != null && a.type != null && a.type.StartsWith(SteamMarker));
            name = marker.type.Substring(NameMarker.Length);
            var c = new PartnerCharacter
            {
                name = name,
                inventory = data.inventory,
                toolBeltInventory = data.toolBeltInventory,
                overheadItems = OverheadItemsField(data),
                res = new GameRes(res.List
                    .Where(a => a != null && !ReferenceEquals(a, marker) && !ReferenceEquals(a, steamMarker))
                    .Select(a => new GameResAtom(a)).ToList()),
                energySystem = data.energySystem,
                staminaSystem = data.staminaSystem,
                hpComponent = data.hpComponent,
                pinnedItems = data.pinnedItems,
                customization = data.customization,
            };
            if (!string.IsNullOrEmpty(data.currentGameSceneId) && data.position != null)
            {
                var p = data.position.Value;
                c.hasPosition = true;
                c.posX = p.x; c.posY = p.y; c.posZ = p.z;
                c.sceneId = data.currentGameSceneId;
            }
            try { bytes = SerializationUtility.SerializeValue(c, DataFormat.Binary); }
            catch (Exception e) { CoopLog.Error($"Reading partner '{name}' from the save failed", e); return false; }
            // An account marker of 0 or one that doesn't parse falls back to the name key.
            key = steamMarker != null && ulong.TryParse(steamMarker.type.Substring(SteamMarker.Length), out var steamId) && steamId != 0
                ? SteamKey(steamId)
                : Key(name);
            return true;
        }

        public static string Describe()
        {
            if (CoopSession.Role != CoopRole.Host)
                return $"name='{Plugin.PlayerName.Value}' characterArrived={characterArrived}";
            return $"partners=[{string.Join(",", names.Select(p => $"{p.Key}:{p.Value}"))}] cached={latest.Count} unsaved={dirty.Count}";
        }

        /// <summary>
        /// Trimmed and lower case; letters, digits, '-' and '_' are kept,
        /// anything else becomes '_'.
        /// </summary>
        public static string Key(string name)
        {
            var sb = new StringBuilder();
            // Example: " Ann Lee! " gives "ann_lee_". An empty or all-space name gives "", which
            // OnHello rejects.
            var normalized = (name ?? "").Trim().ToLowerInvariant();
            for (int i = 0; i < normalized.Length; i++)
            {
                var c = normalized[i];
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            return sb.ToString();
        }

        public static string NameOf(ulong clientId) => names.TryGetValue(clientId, out var n) ? n : null;
        public static int PlayerCount => names.Count;
    }
}
