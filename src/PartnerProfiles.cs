using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using Sirenix.Serialization;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// What the players carry.
    ///
    /// Host -> client: whoever joins gets the character saved under
    /// their Steam id (or their name without one), or a clean start if
    /// there's none.
    ///
    /// Client -> host: the player they have open now, sent up every so
    /// often and held by key until the host saves. When the host saves,
    /// each one goes into the save file as a NetworkPlayer after the
    /// host's own player, with markers for their name, Steam id and
    /// light, so they come back from the save when it is loaded.
    /// </summary>
    internal static class PartnerProfiles
    {
        /// <summary>
        /// These op codes are the first byte of every message on Channel, and both sides must agree
        /// on them. A changed meaning needs a new ProtocolVersion.
        /// </summary>
        private const byte OpHello = 1;
        private const byte OpReject = 2;
        private const byte OpCharacter = 3;
        private const byte OpLobby = 4;

        //  The host has to let them in before they join.
        private const byte OpWaiting = 5;
        public const string Channel = "GK2Coop.Profile";

        //  Bumped when the messages no longer mean the same thing.
        public const int ProtocolVersion = 48;
        private const float UploadInterval = 20f;
        //  While everyone sleeps together, our character goes up more often.
        private const float SleepUploadInterval = 5f;
        /// <summary>
        /// Key() turns ':' into '_', so a name key can never start with this prefix. A player named
        /// "steam:5" gets the key "steam_5" and cannot land on a Steam entry.
        /// </summary>
        private const string SteamKeyPrefix = "steam:";
        private static byte[] pendingCharacter;
        private static bool pendingStartKit;
        private static bool characterArrived;

        //  Whether we wait in the host's lobby, and whose it is.
        public static bool InHostLobby;
        public static string LobbyHostName;
        private static bool uploadsLogged;

        //  The save markers, and where the partner entries' ids start.
        private const string NameMarker = "gk2coop_partner|";
        private const string SteamMarker = "gk2coop_steam|";
        private const string LightMarker = "gk2coop_light|";
        /// <summary>
        /// Partner entries are numbered upward from here in the order they go into the save.
        /// </summary>
        private const int FirstPartnerId = 1000;

        //  An old folder to be put aside once the host's next save has
        //  taken all of its characters into the save.
        private static string retireAfterSave;

        public static string SteamKey(ulong steamId)
        {
            return SteamKeyPrefix + steamId;
        }

        private static string Shown(string key)
        {
            // A Steam key with no known name is logged as "a Steam player", not as the raw id. A
            // name key is shown as it is.
            return shownAs.TryGetValue(key, out string name) ? name : (key.StartsWith(SteamKeyPrefix) ? "a Steam player" : key);
        }

        private static string Shown(IEnumerable<string> list)
        {
            return string.Join(", ", System.Linq.Enumerable.Select(list, (System.Func<string, string>)Shown));
        }

        private static string KeyOf(ulong clientId)
        {
            // Falls back to the name key when the client has none recorded. A client that was
            // never admitted has no name, so it gets Key(null), which is "".
            return keys.TryGetValue(clientId, out string key) ? key : Key(NameOf(clientId));
        }

        /// <summary>Their character arrived from the host; until then we only have a name.</summary>
        public static bool CharacterArrived => characterArrived;

        /// <summary>We open the save standing where our character was saved.</summary>
        public static bool StartedAtOwnSpot { get; private set; }
        public static string StartLight { get; private set; }

        public static string NameOf(ulong clientId)
        {
            return names.TryGetValue(clientId, out string name) ? name : null;
        }

        /// <summary>
        /// The host told us no. Why is in Status.
        /// </summary>
        public static bool TurnedAway { get; set; }

        /// <summary>Clients let in so far.</summary>
        public static int PlayerCount => names.Count;

        /// <summary>
        /// The name as a key: trimmed, lower case, and anything but
        /// letters, digits, '-' and '_' made '_'.
        /// </summary>
        public static string Key(string name)
        {
            // For example, "  Anna Lee! " becomes "anna_lee_". Only an empty or all-whitespace
            // name gives "", because every other character becomes either itself or '_'. Different
            // spellings can share a key: "Anna Lee" and "anna_lee" both give "anna_lee".
            System.Text.StringBuilder key = new System.Text.StringBuilder();
            string raw = (name ?? "").Trim().ToLowerInvariant();

            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];

                key.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }

            return key.ToString();
        }

        public static void ResetClient()
        {
            InHostLobby = false;
            LobbyHostName = null;
            pendingCharacter = null;
            characterArrived = false;
            // -100 makes the first Tick upload straight away: unscaledTime + 100 is already past
            // either interval.
            lastUpload = -100f;
            uploadsLogged = false;
        }

        public static void ForgetClient(ulong clientId)
        {
            // The client's bytes in latest stay, so a partner who leaves is still written by the
            // host's next save.
            names.Remove(clientId);
            keys.Remove(clientId);
            lobby.Remove(clientId);
        }

        public static void ResetHost()
        {
            names.Clear();
            keys.Clear();
            lobby.Clear();
            receiptsLogged.Clear();
        }

        public static void SendHello()
        {
            using (FastBufferWriter scope = CoopMessages.NewWriter())
            {
                FastBufferWriter writer = scope;

                writer.WriteValueSafe(OpHello);
                writer.WriteValueSafe(ProtocolVersion);
                CoopMessages.WriteString(ref writer, Plugin.PlayerName.Value.Trim());
                // The host reads these fields in this order: protocol, name, release, password,
                // mods, game version. Any change here has to be made in OnHello as well, with a
                // new ProtocolVersion.
                CoopMessages.WriteString(ref writer, Plugin.Release);

                //  The lobby's password, if it has one, for the host to check.
                CoopMessages.WriteString(ref writer, SteamLobby.PasswordProof ?? "");
                ModCheck.Write(ref writer, ModCheck.Ours());
                CoopMessages.WriteString(ref writer, Application.version ?? "");
                CoopMessages.SendToHost(Channel, writer, NetworkDelivery.ReliableSequenced);
            }

            List<ModCheck.Mod> ours = ModCheck.Ours();
            CoopLog.Info("Sent hello as '" + Plugin.PlayerName.Value.Trim() + "'" + (string.IsNullOrEmpty(SteamLobby.PasswordProof) ? "" : ", with a password") + ", " + (ours.Count == 0 ? "no other mods" : "other mods: " + string.Join(", ", ours)) + ".");
        }

        /// <summary>
        /// Sends our character up every so often while we're in the
        /// world, more often while everyone sleeps together.
        /// </summary>
        public static void Tick()
        {
            // The interval is picked on every call, so the switch takes effect as soon as shared
            // sleep starts or ends.
            float every = SleepSync.InSharedSleep ? SleepUploadInterval : UploadInterval;

            if (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld &&
                Time.unscaledTime - lastUpload >= every)
            {
                UploadCharacter();
            }
        }

        public static void UploadCharacter()
        {
            PlayerData data = MainGame.PlayerController?.PlayerData;

            if (data == null || !CoopNetwork.IsListening)
            {
                return;
            }

            // The time is set before the attempt, so a failing upload waits out the full interval
            // instead of being retried every frame.
            lastUpload = Time.unscaledTime;

            try
            {
                PartnerCharacter character = Capture(data);

                //  Our achievement records travel with the character.
                AchievementSync.WriteOurRecords(character.res);
                //  And so do our talents.
                OwnTalents.WriteChunks(character.res, OwnTalents.OurText());

                byte[] bytes = SerializationUtility.SerializeValue(character, DataFormat.Binary);

                using (FastBufferWriter scope = CoopMessages.NewWriter())
                {
                    FastBufferWriter writer = scope;

                    writer.WriteValueSafe(OpCharacter);
                    CoopMessages.WriteBytes(ref writer, bytes);
                    // The host ignores this byte, but OnMessage always reads a byte after the
                    // character bytes. Without it the message would be one byte short.
                    writer.WriteValueSafe((byte)0);
                    // Fragmented delivery is used because a serialized character can be larger
                    // than one packet.
                    CoopMessages.SendToHost(Channel, writer, NetworkDelivery.ReliableFragmentedSequenced);
                }

                if (!uploadsLogged)
                {
                    uploadsLogged = true;
                    CoopLog.Debug(string.Format("Uploaded our character to the host ({0} bytes); again every 20 s, not logged.", bytes.Length));
                }
            }
            catch (Exception exception)
            {
                CoopLog.Error("Uploading our character failed", exception);
            }
        }

        /// <summary>
        /// After the host's save is loaded, and before our own world is
        /// dressed out: put our character's inventory and resources
        /// into the player that save already has.
        /// </summary>
        public static void ApplyToWorld(GameSave gameSave)
        {
            PlayerData player = gameSave.playerData;

            //  What the loaded player's own resources say.
            GameRes own = ResField(player);

            PartnerCharacter character = null;

            if (pendingCharacter != null && pendingCharacter.Length > 0)
            {
                try
                {
                    character = SafeOdin.Deserialize<PartnerCharacter>(pendingCharacter);
                }
                catch (Exception exception)
                {
                    CoopLog.Error("Reading our saved character failed; starting fresh", exception);
                }
            }

            bool isNew = character == null;
            if (character == null)
            {
                //  Nothing saved: a fresh player, with the starter kit if
                //  the host gives one, and the start state's resources.
                PlayerData clean = PlayerData.CreatePlayerData();
                clean.TryApplyStartState();
                // The start state is always applied to `clean`, but its items are only used with
                // the starter kit. Otherwise an untouched PlayerData gives the empty inventory,
                // while the resources still come from the start state.
                character = Capture(pendingStartKit ? clean : PlayerData.CreatePlayerData());
                character.res = ResField(clean);
                // A fresh character keeps the look the loaded save already has, and the null check
                // below leaves it in place.
                character.customization = player.customization;
                CoopLog.Info("No saved character for us on this host save: starting " + (pendingStartKit ? "with the starter kit" : "with an empty inventory") + ".");
            }
            else
            {
                CoopLog.Info("Restoring our saved character '" + character.name + "'.");
            }

            player.inventory = character.inventory ?? PlayerData.CreatePlayerData().inventory;
            player.toolBeltInventory = character.toolBeltInventory ?? PlayerData.CreatePlayerData().toolBeltInventory;
            OverheadItemsField(player) = character.overheadItems ?? new List<Item>();
            player.energySystem = character.energySystem ?? new EnergySystem();
            player.staminaSystem = character.staminaSystem ?? new StaminaSystem();
            // Every missing part falls back to a new default, so a character saved with fields
            // missing still loads.
            player.hpComponent = character.hpComponent ?? new HPComponent(100);
            player.pinnedItems = character.pinnedItems ?? new string[4];

            if (character.customization != null)
            {
                player.customization = character.customization;
            }

            StartedAtOwnSpot = false;
            StartLight = null;

            //  Standing where we left off, when that's wanted. The scene is
            //  only used if it is really there on this save.
            if (character.hasPosition && !string.IsNullOrEmpty(character.sceneId) && Plugin.ReturnToSavedSpot.Value)
            {
                // A scene this save doesn't have leaves the position the save already gives the
                // player.
                if (gameSave.worldData?.GetGameSceneDataById(character.sceneId) != null)
                {
                    player.position.Value = new Vector3(character.posX, character.posY, character.posZ);
                    player.currentGameSceneId = character.sceneId;
                    StartedAtOwnSpot = true;

                    //  The light we last had there, if we know it.
                    StartLight = string.IsNullOrEmpty(character.lightPreset) ? null : character.lightPreset;
                    CoopLog.Info(string.Format("Starting where we left off: '{0}' at ({1:0.0}, {2:0.0}, {3:0.0})", character.sceneId, character.posX, character.posY, character.posZ) + (StartLight != null ? ", light '" + StartLight + "'." : "."));
                }
            }

            // Resources are merged only after everything else is in place. The records and sync
            // calls below then work on the finished player.
            ResField(player) = EconomySync.BuildPartnerRes(own, character.res);
            OwnTalents.OnPartnerWorld(gameSave, OwnTalents.ReadChunks(character.res?.List), isNew, own, ResField(player), character.res);
            AchievementSync.ApplyOurRecords(gameSave, character.res);
            BuffSync.OnPartnerWorld(gameSave);
            DropSync.OnPartnerWorld(gameSave);
        }

        private static PartnerCharacter Capture(PlayerData data)
        {
            // The object initializer takes the player's own instances. The result is serialized
            // right away in UploadCharacter.
            PartnerCharacter character = new PartnerCharacter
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
                customization = data.customization
            };

            //  Where we stand now, only while we're actually in the world,
            //  not watching a story scene and not in the host's fight arena.
            if (data.position != null && !string.IsNullOrEmpty(data.currentGameSceneId) && CoopSession.ClientInWorld && !StorySync.Watching && !CombatSync.InHostFightArena(data.position.Value))
            {
                Vector3 spot;

                //  A safe spot for this scene if there is one, else where
                //  we stand.
                if (!StandIn.TryGetSafeSpot(data.currentGameSceneId, out spot))
                {
                    spot = data.position.Value;
                }

                character.hasPosition = true;
                character.posX = spot.x;
                character.posY = spot.y;
                character.posZ = spot.z;
                character.sceneId = data.currentGameSceneId;
                // The light is the host world's current preset. It is only kept together with a
                // position.
                character.lightPreset = MainGame.Instance?.GameSave?.environmentData?.timeOfDayPresetName;
            }

            return character;
        }

        public static void OnMessage(ulong sender, FastBufferReader reader)
        {
            // Every message starts with its op byte. Each case then reads the rest in the order
            // its sender wrote it.
            reader.ReadValueSafe(out byte op);

            switch (op)
            {
                case OpHello:
                    OnHello(sender, ref reader);
                    break;

                case OpLobby:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        string host = CoopMessages.ReadString(ref reader);

                        InHostLobby = true;
                        LobbyHostName = host;
                        CoopSession.Status = "In " + host + "'s lobby. You'll join as soon as they start the game.";

                        if (!CoopRunner.AnyMenuShown)
                        {
                            CoopRunner.Toast(CoopSession.Status, 8f);
                        }

                        CoopLog.Info(CoopSession.Status);
                    }
                    break;

                case OpWaiting:
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        string host = CoopMessages.ReadString(ref reader);

                        CoopSession.Status = "Waiting for " + host + " to let you in...";

                        if (!CoopRunner.AnyMenuShown)
                        {
                            CoopRunner.Toast(CoopSession.Status, 8f);
                        }

                        CoopLog.Info(CoopSession.Status);
                    }
                    break;

                case OpReject:
                {
                    string reason = CoopMessages.ReadString(ref reader);

                    TurnedAway = true;
                    CoopSession.Status = "The host turned you away: " + reason;
                    CoopRunner.Toast(CoopSession.Status, 8f);
                    CoopLog.Warn(CoopSession.Status);

                    //  Asked again before trying again: the last attempt's
                    //  password was wrong, or we've given none at all.
                    if (CoopNetwork.UsingSteam && reason != null &&
                        (reason.StartsWith("wrong password") || reason.StartsWith("this world has a password")))
                    {
                        SteamLobby.AskPasswordAgain(reason.StartsWith("wrong password"));
                    }
                    break;
                }

                case OpCharacter:
                {
                    byte[] bytes = CoopMessages.ReadBytes(ref reader);

                    // Read before the role check so that the whole message is always consumed.
                    // Only a client uses the value: 1 means the starter kit.
                    reader.ReadValueSafe(out byte startKitByte);

                    if (CoopSession.Role == CoopRole.Client)
                    {
                        pendingStartKit = startKitByte != 0;
                        pendingCharacter = bytes.Length > 0 ? bytes : null;
                        characterArrived = true;
                        CoopLog.Info(bytes.Length > 0 ? string.Format("Host sent our saved character ({0} bytes).", bytes.Length) : "Host has no character for us yet; we'll start fresh.");
                    }
                    else if (CoopSession.Role == CoopRole.Host)
                    {
                        string name = NameOf(sender);

                        // An upload from a client with no recorded name, not yet admitted or
                        // already forgotten, is dropped.
                        if (name != null)
                        {
                            string key = KeyOf(sender);

                            // Each upload replaces the previous bytes under that key. `dirty`
                            // remembers that the save has not taken them yet.
                            latest[key] = bytes;
                            shownAs[key] = name;
                            dirty.Add(key);

                            if (receiptsLogged.Add(key))
                            {
                                CoopLog.Debug(string.Format("Got {0}'s character ({1} bytes); again every 20 s, not logged.", name, bytes.Length));
                            }
                        }
                    }
                    break;
                }
            }
        }

        private static void OnHello(ulong sender, ref FastBufferReader reader)
        {
            if (CoopSession.Role != CoopRole.Host)
            {
                return;
            }

            reader.ReadValueSafe(out int protocol);

            string name = (CoopMessages.ReadString(ref reader) ?? "").Trim();
            string release = CoopMessages.ReadString(ref reader);
            // Past the release field, a hello of another protocol may be laid out differently, so
            // nothing more is read from it. It is rejected below for its protocol anyway.
            string password = protocol == ProtocolVersion ? (CoopMessages.ReadString(ref reader) ?? "") : "";

            //  A hello of another protocol is not read past the release:
            //  no mod list is not the same as an empty one.
            List<ModCheck.Mod> theirMods = protocol == ProtocolVersion ? ModCheck.Read(ref reader) : null;

            //  The game version, when the hello has one.
            string theirGame = theirMods != null && reader.Position < reader.Length
                ? CoopMessages.ReadString(ref reader)
                : null;

            CoopLog.Info(string.Format("Hello from client {0}: '{1}', mod {2}, protocol {3}{4}, ", sender, name, release, protocol, password.Length > 0 ? ", with a password" : "") + (theirMods == null ? "no mod list" : theirMods.Count == 0 ? "no other mods" : "other mods: " + string.Join(", ", theirMods)) + (theirGame != null ? ", game " + theirGame : "") + ".");

            ModCheck.Note(sender, theirMods);

            string problem = null;

            if (protocol != ProtocolVersion)
            {
                problem = "different mod version (host " + Plugin.Release + ", you " + release + ")";
            }
            else if (!string.IsNullOrEmpty(theirGame) && theirGame != Application.version)
            {
                problem = "different game version (host " + Application.version + ", you " + theirGame + "): everyone needs the same version of Graveyard Keeper 2";
            }
            else if (Key(name).Length == 0)
            {
                problem = "set your name in the Co-op menu first";
            }
            else if (Key(name) == Key(Plugin.PlayerName.Value) || System.Linq.Enumerable.Any(names.Values, n => Key(n) == Key(name)) || System.Linq.Enumerable.Any(HostRules.Asking, a => Key(a.Name) == Key(name)))
            {
                problem = "someone called '" + name + "' is already playing";
            }
            else if ((problem = ModCheck.Problem(theirMods)) != null)
            {
                CoopRunner.Notify(name + " was turned away for their mods (" + problem + "). The Co-op menu's Mods page has what they run.");
            }

            //  The host's rules have their say after the mod list: no point
            //  asking for a join we would turn away for the mods anyway.
            if (problem == null)
            {
                // An Ask verdict keeps the client connected and unadmitted. It returns here
                // without calling Reject or Admit, and the client is only told to wait.
                HostRules.Verdict verdict = HostRules.Check(sender, name, password, out problem);

                if (verdict == HostRules.Verdict.Ask)
                {
                    using (FastBufferWriter scope = CoopMessages.NewWriter())
                    {
                        FastBufferWriter writer = scope;

                        writer.WriteValueSafe(OpWaiting);
                        CoopMessages.WriteString(ref writer, Plugin.PlayerName.Value ?? "The host");
                        CoopMessages.SendTo(Channel, sender, writer, NetworkDelivery.ReliableSequenced);
                    }

                    CoopSession.Status = name + " asks to join. Let them in?";
                    return;
                }

                // Admit overrides any text HostRules.Check put in `problem`. Any other verdict
                // rejects with that text.
                if (verdict == HostRules.Verdict.Admit)
                {
                    problem = null;
                }
            }

            if (problem != null)
            {
                Reject(sender, name, problem);
                return;
            }

            // A different release with the same protocol is allowed and only warned about.
            if (release != Plugin.Release)
            {
                CoopLog.Warn(name + " has GK2 Co-op " + release + "; we have " + Plugin.Release + ".");
                CoopRunner.Notify(name + " has GK2 Co-op " + release + ", you have " + Plugin.Release + ". You can play together, but update to the same build.");
            }

            Admit(sender, name);
        }

        public static void Reject(ulong sender, string name, string problem)
        {
            using (FastBufferWriter scope = CoopMessages.NewWriter())
            {
                FastBufferWriter writer = scope;

                writer.WriteValueSafe(OpReject);
                CoopMessages.WriteString(ref writer, problem);
                CoopMessages.SendTo(Channel, sender, writer, NetworkDelivery.ReliableSequenced);
            }

            CoopLog.Warn(string.Format("Rejected client {0} ('{1}'): {2}", sender, name, problem));

            //  Disconnecting in the same frame can beat the message to them.
            CoopRunner.Instance.StartCoroutine(DisconnectSoon(sender, problem));
        }

        public static void Admit(ulong sender, string name)
        {
            // The name is recorded first. From here on IsAdmitted is true, even for a client who
            // only waits in the lobby.
            names[sender] = name;
            HostRules.NoteRecent(sender, name);
            keys[sender] = CharacterKey(sender, name);

            if (!CoopSession.IsInGame)
            {
                //  The host is at the title screen: the client waits in
                //  the lobby until the host is in a game.
                lobby.Add(sender);

                using (FastBufferWriter scope = CoopMessages.NewWriter())
                {
                    FastBufferWriter writer = scope;

                    writer.WriteValueSafe(OpLobby);
                    CoopMessages.WriteString(ref writer, Plugin.PlayerName.Value ?? "The host");
                    CoopMessages.SendTo(Channel, sender, writer, NetworkDelivery.ReliableSequenced);
                }

                CoopSession.Status = name + " is in your lobby. Start a new game (or load one) and they'll join you.";
                CoopRunner.Toast(name + " joined your lobby.", 5f);
                CoopLog.Info(name + " is waiting in the lobby.");
                return;
            }

            SendIntoWorld(sender, name);
        }

        public static bool LobbyWaiting => lobby.Count > 0;

        /// <summary>Let in, whether in the world or still in the lobby.</summary>
        public static bool IsAdmitted(ulong clientId)
        {
            return names.ContainsKey(clientId);
        }
        public static IEnumerable<ulong> LobbyClients => lobby;

        /// <summary>
        /// The host's world is up: everyone waiting joins it now.
        /// Returns who, so their presence list can stop counting them
        /// as in the lobby.
        /// </summary>
        public static List<ulong> ReleaseLobby()
        {
            // The set is copied and cleared before anyone is sent in. A client forgotten in the
            // meantime has no name, so it is not sent, but it is still returned.
            List<ulong> released = new List<ulong>(lobby);
            lobby.Clear();

            foreach (ulong clientId in released)
            {
                string name = NameOf(clientId);

                if (name != null)
                {
                    SendIntoWorld(clientId, name);
                }
            }

            return released;
        }

        private static string CharacterKey(ulong sender, string name)
        {
            //  The Steam id is the real identity: names change, the
            //  account doesn't.
            ulong steamId = CoopNetwork.SteamIdOf(sender);

            // A Steam id of 0 means none is known, so the character is kept under the name key.
            if (steamId == 0)
            {
                return Key(name);
            }

            string key = SteamKey(steamId);

            shownAs[key] = name;
            return key;
        }

        /// <summary>
        /// A Steam id with nothing saved under it, but a character saved
        /// under their name from before: it moves to the Steam key, but
        /// only for a Steam friend, so that taking somebody's name
        /// doesn't take their character.
        /// </summary>
        private static void TakeOverNamed(ulong sender, string name)
        {
            string key = KeyOf(sender);
            string named = Key(name);

            // Only Steam keys qualify. A name key has no account that could prove who is asking
            // for the character.
            if (!key.StartsWith(SteamKeyPrefix) || !ulong.TryParse(key.Substring(SteamKeyPrefix.Length), out ulong steamId))
            {
                return;
            }

            shownAs[key] = name;
            // Whatever is already under the Steam key wins, and the named entry is left alone.
            if (latest.ContainsKey(key))
            {
                return;
            }

            if (!latest.TryGetValue(named, out byte[] character))
            {
                return;
            }

            bool mine = false;

            try
            {
                // Only an immediate Steam friend of the host takes over the named character.
                mine = Steamworks.SteamFriends.HasFriend(new Steamworks.CSteamID(steamId), Steamworks.EFriendFlags.k_EFriendFlagImmediate);
            }
            catch
            {
                //  No Steam here at all: never assume the bytes are theirs.
            }

            if (mine)
            {
                latest.Remove(named);
                dirty.Remove(named);
                // The bytes are moved rather than copied, so one character never exists under two
                // keys.
                latest[key] = character;
                dirty.Add(key);
                CoopLog.Info(name + "'s character (kept under their name) now goes with their Steam account.");
            }
            else
            {
                CoopLog.Info("There's a character called '" + name + "' here, but " + name + " isn't your Steam friend: they start with their own.");
            }
        }

        private static void SendIntoWorld(ulong sender, string name)
        {
            SaveBackups.BeforeJoin(sender, name);

            // The takeover has to run before LoadCharacter so that a character just moved to the
            // Steam key is the one sent.
            TakeOverNamed(sender, name);
            byte[] character = LoadCharacter(sender);

            using (FastBufferWriter scope = CoopMessages.NewWriter())
            {
                FastBufferWriter writer = scope;

                writer.WriteValueSafe(OpCharacter);
                CoopMessages.WriteBytes(ref writer, character);
                // The trailing byte tells the client whether a fresh start gets the starter kit.
                writer.WriteValueSafe(Plugin.NewPartnerStart.Value == NewPartnerItems.StarterKit ? (byte)1 : (byte)0);
                CoopMessages.SendTo(Channel, sender, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }

            CoopLog.Info(character != null ? string.Format("Sending {0} their saved character ({1} bytes).", name, character.Length) : name + " is new to this save; they'll start fresh.");

            CoopSession.Status = name + " connected. Sending your world...";

            CoopRunner.Instance.StartCoroutine(WorldTransfer.SendWorld(sender));
        }

        //  Ours alone: the markers ride in the same resource map the save
        //  keeps for everything else, so the file format doesn't move.
        private static bool IsMarker(GameResAtom atom)
        {
            // Any atom whose type starts with one of the three prefixes counts as a marker. The
            // marker's text after the prefix holds the name, Steam id or light.
            return atom != null && atom.type != null && (atom.type.StartsWith(NameMarker) || atom.type.StartsWith(SteamMarker) || atom.type.StartsWith(LightMarker));
        }

        private static string Folder(string slot)
        {
            //  Old folder, only read from: nothing is written here any more.
            return System.IO.Path.Combine(Application.persistentDataPath, "GK2Coop", "partners", Key(string.IsNullOrEmpty(slot) ? "default" : slot));
        }

        /// <summary>
        /// The host's save is loading: the partners it carries are taken
        /// out of its client players and kept here until it next saves.
        /// A save that carries none falls back on the old folder beside it.
        /// </summary>
        public static void OnWorldLoading(GameSave gameSave, string slot)
        {
            // State from the previous save is dropped first so that nothing carries over into this
            // one.
            latest.Clear();
            shownAs.Clear();
            dirty.Clear();
            retireAfterSave = null;

            int fromSave = 0;
            List<NetworkPlayer> inSave = gameSave?.clientPlayers;

            if (inSave != null)
            {
                foreach (NetworkPlayer entry in inSave)
                {
                    if (TryReadPartner(entry?.playerData, out string key, out string name, out byte[] bytes))
                    {
                        latest[key] = bytes;
                        shownAs[key] = name;
                        fromSave++;
                    }
                }

                //  Taken out: they go back in when the host saves.
                inSave.Clear();
            }

            // The save's own partners win. The old folder is only read when the save holds none.
            if (fromSave > 0)
            {
                CoopLog.Info(string.Format("This save has {0} partner(s): {1}.", fromSave, Shown(latest.Keys)));
                return;
            }

            string folder = Folder(slot);

            try
            {
                if (System.IO.Directory.Exists(folder))
                {
                    foreach (string file in System.IO.Directory.GetFiles(folder, "*.dat"))
                    {
                        // The file name without ".dat" is used as the key as it stands. Marking
                        // the key dirty makes the next save take it up.
                        string key = System.IO.Path.GetFileNameWithoutExtension(file);

                        latest[key] = System.IO.File.ReadAllBytes(file);
                        dirty.Add(key);
                    }

                    //  From the next save on they're in it, and the folder
                    //  is put aside then.
                    if (latest.Count > 0)
                    {
                        // The folder is put aside only after a save has gone through, so the files
                        // stay if the game never saves.
                        retireAfterSave = folder;

                        CoopLog.Info(string.Format("Took {0} partner(s) from the old folder {1}; they go into the save when it next saves.", latest.Count, folder));
                    }
                }
            }
            catch (Exception exception)
            {
                CoopLog.Error("Reading old partner files in " + folder + " failed", exception);
            }
        }

        /// <summary>
        /// The host started a new game: whatever that slot held from
        /// before belongs to the save it just replaced, and must not
        /// follow the host into it.
        /// </summary>
        public static void OnNewGame(string slot)
        {
            latest.Clear();
            shownAs.Clear();
            dirty.Clear();
            retireAfterSave = null;

            // The folder is put aside at once: a new game must not read the old one later.
            Retire(Folder(slot), "old");
        }

        private static void Retire(string folder, string why)
        {
            try
            {
                if (!string.IsNullOrEmpty(folder) && System.IO.Directory.Exists(folder))
                {
                    // The new name is the folder plus ".old-" or ".imported-" and the local time
                    // to the second. If that name already exists the move throws and only a
                    // warning is logged.
                    string to = folder + "." + why + "-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss");

                    System.IO.Directory.Move(folder, to);
                    CoopLog.Info("Put the old partner folder aside: " + to);
                }
            }
            catch (Exception exception)
            {
                CoopLog.Warn("Couldn't put " + folder + " aside: " + exception.Message);
            }
        }

        /// <summary>
        /// The host is saving: every partner we have goes into the save's
        /// client players, each with their own id. Returns how many.
        /// </summary>
        public static int PutIntoSave(GameSave gameSave)
        {
            if (gameSave == null || latest.Count == 0)
            {
                return 0;
            }

            if (gameSave.clientPlayers == null)
            {
                gameSave.clientPlayers = new List<NetworkPlayer>();
            }

            // An entry that cannot be read takes no id, so the ids stay consecutive and the return
            // value counts only entries that were added.
            int id = FirstPartnerId;

            foreach (KeyValuePair<string, byte[]> pair in latest)
            {
                PlayerData data = ToPlayerData(pair.Key, pair.Value);

                if (data != null)
                {
                    gameSave.clientPlayers.Add(new NetworkPlayer(id++, data));
                }
            }

            return id - FirstPartnerId;
        }

        /// <summary>
        /// The host's save went through: nothing is unsaved any more,
        /// and an old folder it took in is put aside.
        /// </summary>
        public static void Saved(int count)
        {
            // Called only when the save went through. This is the point where nothing counts as
            // unsaved any more and the old folder can be put aside.
            dirty.Clear();

            if (count > 0)
            {
                CoopLog.Info(string.Format("Saved {0} partner(s) in the save: {1}.", count, Shown(latest.Keys)));
            }

            if (retireAfterSave != null)
            {
                Retire(retireAfterSave, "imported");
                retireAfterSave = null;
            }
        }

        /// <summary>Nothing per-player to write any more: kept so call sites don't churn.</summary>
        public static void SaveAll(string why)
        {
            if (dirty.Count > 0)
            {
                CoopLog.Info("Partner characters kept for the host's next save (" + why + "): " + Shown(dirty) + ".");
            }
        }

        /// <summary>
        /// What each partner carries overhead, as last sent up.
        /// </summary>
        public static List<List<Item>> CarriedItems()
        {
            List<List<Item>> sets = new List<List<Item>>();

            foreach (KeyValuePair<string, byte[]> pair in latest)
            {
                try
                {
                    // A partner whose bytes cannot be read is left out of the result rather than
                    // failing the whole list.
                    List<Item> items = SafeOdin.Deserialize<PartnerCharacter>(pair.Value)?.overheadItems;

                    if (items != null)
                    {
                        sets.Add(items);
                    }
                }
                catch (Exception exception)
                {
                    CoopLog.Warn("Reading what " + Shown(pair.Key) + " carries failed: " + exception.Message);
                }
            }

            return sets;
        }

        /// <summary>
        /// Removes from every partner's carried items those that match,
        /// and returns how many went.
        /// </summary>
        public static int MendCarried(Func<Item, bool> isLeftover)
        {
            int mended = 0;

            //  A copy of the keys: entries change as we go.
            foreach (string key in System.Linq.Enumerable.ToList(latest.Keys))
            {
                try
                {
                    PartnerCharacter character = SafeOdin.Deserialize<PartnerCharacter>(latest[key]);
                    int removed = character?.overheadItems?.RemoveAll(item => isLeftover(item)) ?? 0;

                    if (removed > 0)
                    {
                        // Re-serialized only when something was removed. Otherwise the stored
                        // bytes stay as they are.
                        latest[key] = SerializationUtility.SerializeValue(character, DataFormat.Binary);
                        mended += removed;
                    }
                }
                catch (Exception exception)
                {
                    CoopLog.Warn("Checking what " + Shown(key) + " carries failed: " + exception.Message);
                }
            }

            return mended;
        }

        private static byte[] LoadCharacter(ulong clientId)
        {
            return latest.TryGetValue(KeyOf(clientId), out byte[] bytes) ? bytes : null;
        }

        private static PlayerData ToPlayerData(string key, byte[] bytes)
        {
            PartnerCharacter character;

            try
            {
                character = SafeOdin.Deserialize<PartnerCharacter>(bytes);
            }
            catch (Exception exception)
            {
                CoopLog.Error("Reading " + key + "'s character for the save failed", exception);
                return null;
            }

            if (character == null)
            {
                return null;
            }

            PlayerData data = PlayerData.CreatePlayerData();

            if (character.inventory != null)
            {
                data.inventory = character.inventory;
            }

            if (character.toolBeltInventory != null)
            {
                data.toolBeltInventory = character.toolBeltInventory;
            }

            OverheadItemsField(data) = character.overheadItems ?? new List<Item>();

            //  The atoms go in fresh, as copies and without old markers:
            //  two GameRes sharing one atom would change each other.
            List<GameResAtom> atoms = character.res?.List?.Where(a => a != null && a.type != null && !IsMarker(a)).Select(a => new GameResAtom(a)).ToList() ?? new List<GameResAtom>();
            GameRes res = new GameRes(atoms);

            //  Their name, Steam id and light ride in their own resources,
            //  written without the systems check.
            res.SetWithoutSystemsCheck(NameMarker + (string.IsNullOrEmpty(character.name) ? Shown(key) : character.name.Trim()), 1f);

            // Only Steam keys get a Steam marker. When the save is loaded, a name key is rebuilt
            // from the name marker.
            if (key.StartsWith(SteamKeyPrefix))
            {
                res.SetWithoutSystemsCheck(SteamMarker + key.Substring(SteamKeyPrefix.Length), 1f);
            }

            if (!string.IsNullOrEmpty(character.lightPreset))
            {
                res.SetWithoutSystemsCheck(LightMarker + character.lightPreset, 1f);
            }

            ResField(data) = res;

            if (character.energySystem != null)
            {
                data.energySystem = character.energySystem;
            }

            if (character.staminaSystem != null)
            {
                data.staminaSystem = character.staminaSystem;
            }

            if (character.hpComponent != null)
            {
                data.hpComponent = character.hpComponent;
            }

            if (character.pinnedItems != null)
            {
                data.pinnedItems = character.pinnedItems;
            }

            if (character.customization != null)
            {
                data.customization = character.customization;
            }

            //  Where they were standing, when we know; otherwise no scene.
            if (character.hasPosition && !string.IsNullOrEmpty(character.sceneId) && data.position != null)
            {
                data.position.Value = new Vector3(character.posX, character.posY, character.posZ);
                data.currentGameSceneId = character.sceneId;
            }
            else
            {
                // Without a known position the entry gets no scene, rather than the default that
                // CreatePlayerData gave it.
                data.currentGameSceneId = null;
            }

            return data;
        }

        private static bool TryReadPartner(PlayerData data, out string key, out string name, out byte[] bytes)
        {
            key = null;
            name = null;
            bytes = null;

            GameRes res = data == null ? null : ResField(data);
            // The first name marker wins. An entry without one is never read as a partner.
            GameResAtom nameAtom = res?.List?.FirstOrDefault(a => a != null && a.type != null && a.type.StartsWith(NameMarker));

            //  Without a marker this is not one of our partners.
            if (nameAtom == null)
            {
                return false;
            }

            GameResAtom steamAtom = res.List.FirstOrDefault(a => a != null && a.type != null && a.type.StartsWith(SteamMarker));
            GameResAtom lightAtom = res.List.FirstOrDefault(a => a != null && a.type != null && a.type.StartsWith(LightMarker));

            name = nameAtom.type.Substring(NameMarker.Length);

            PartnerCharacter character = new PartnerCharacter
            {
                name = name,
                inventory = data.inventory,
                toolBeltInventory = data.toolBeltInventory,
                overheadItems = OverheadItemsField(data),

                //  The atoms go in fresh, for the reason ToPlayerData gives,
                //  and without the markers: they are put on again when the
                //  character goes back into a save.
                res = new GameRes(res.List.Where(a => a != null && !IsMarker(a)).Select(a => new GameResAtom(a)).ToList()),
                energySystem = data.energySystem,
                staminaSystem = data.staminaSystem,
                hpComponent = data.hpComponent,
                pinnedItems = data.pinnedItems,
                customization = data.customization
            };

            // The light is restored only together with a position, just as Capture only records it
            // with one.
            if (!string.IsNullOrEmpty(data.currentGameSceneId) && data.position != null)
            {
                Vector3 where = data.position.Value;

                character.hasPosition = true;
                character.posX = where.x;
                character.posY = where.y;
                character.posZ = where.z;
                character.sceneId = data.currentGameSceneId;

                //  Read off the save's marker.
                if (lightAtom != null)
                {
                    character.lightPreset = lightAtom.type.Substring(LightMarker.Length);
                }
            }

            try
            {
                bytes = SerializationUtility.SerializeValue(character, DataFormat.Binary);
            }
            catch (Exception exception)
            {
                CoopLog.Error("Reading partner '" + name + "' from the save failed", exception);
                return false;
            }

            //  Steam id first: names can change, the account can't.
            key = steamAtom != null && ulong.TryParse(steamAtom.type.Substring(SteamMarker.Length), out ulong steamId) && steamId != 0
                ? SteamKey(steamId)
                : Key(name);

            return true;
        }

        /// <summary>The state in one line, for the log.</summary>
        public static string Describe()
        {
            return CoopSession.Role == CoopRole.Host
                ? string.Format("partners=[{0}] cached={1} unsaved={2}", string.Join(",", System.Linq.Enumerable.Select(names, p => string.Format("{0}:{1}", p.Key, p.Value))), latest.Count, dirty.Count)
                : string.Format("name='{0}' characterArrived={1}", Plugin.PlayerName.Value, characterArrived);
        }

        /// <summary>
        /// These access private fields of PlayerData by name, and the strings must match the game's
        /// field names. The returned ref is assignable, which is how the code above writes these
        /// fields.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerData, List<Item>> OverheadItemsField =
            AccessTools.FieldRefAccess<PlayerData, List<Item>>("overheadItems");

        private static readonly AccessTools.FieldRef<PlayerData, GameRes> ResField =
            AccessTools.FieldRefAccess<PlayerData, GameRes>("res");
        private static readonly Dictionary<ulong, string> names = new Dictionary<ulong, string>();
        private static readonly Dictionary<ulong, string> keys = new Dictionary<ulong, string>();

        //  Key -> character bytes, for every partner.
        private static readonly Dictionary<string, byte[]> latest = new Dictionary<string, byte[]>();

        //  The display names under those keys, so chat and logs still say
        //  who's who when the key is an opaque Steam id.
        private static readonly Dictionary<string, string> shownAs = new Dictionary<string, string>();

        //  Keys whose bytes changed since the save last took them up.
        private static readonly HashSet<string> dirty = new HashSet<string>();
        private static float lastUpload = -100f;
        /// <summary>
        /// One debug line per key per host session, so the regular uploads don't flood the log.
        /// </summary>
        private static readonly HashSet<string> receiptsLogged = new HashSet<string>();

        //  Clients waiting here while the host is at the title screen, to
        //  be sent into the world when the host is in a game.
        private static readonly HashSet<ulong> lobby = new HashSet<ulong>();

        private static System.Collections.IEnumerator DisconnectSoon(ulong clientId, string reason)
        {
            yield return new WaitForSecondsRealtime(0.5f);

            try
            {
                NetworkManager.Singleton?.DisconnectClient(clientId, reason);
            }
            catch (Exception exception)
            {
                CoopLog.Warn(string.Format("Disconnecting client {0} failed: {1}", clientId, exception.Message));
            }
        }
    }
}
