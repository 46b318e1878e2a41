using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>Co-op through Steam: your game appears under <i>Join host</i> for the friends who
    /// play it with you, a friend who is told so (the overlay's invite window, or <c>+connect_lobby</c>)
    /// is asked again if they are not in a world, and join does the rest.</summary>
    internal static class SteamLobby
    {
        internal struct HostedWorld
        {
            public ulong Lobby;
            public string Host;
            public string Version;
            public bool SameVersion;
            public string Title;
            public string World;
            public int Players;
            public int Max;
            public bool Locked;
            public bool Asks;
            public string Mods;
            public string Game;

            /// <summary>Human-readable, for the Co-op menu.</summary>
            public string Details
            {
                get
                {
                    var parts = new List<string>();
                    if (!string.IsNullOrEmpty(World)) parts.Add(World);
                    if (Players > 0)
                        parts.Add(Max > 0 ? $"{Players}/{Max} players" : $"{Players} playing");
                    if (Locked) parts.Add("password");
                    if (Asks) parts.Add("asks first");
                    if (OtherGame) parts.Add($"game {Game} (yours {Application.version})");
                    var m = ModCheck.Describe(Mods, out var differ);
                    if (m.Length > 0) parts.Add(differ ? $"{m} (turn yours off to join)" : m);
                    if (SameVersion && !string.IsNullOrEmpty(Version) && Version != Plugin.Release)
                        parts.Add(Version);
                    return string.Join(", ", parts);
                }
            }

            public bool BannedHere;

            /// <summary>True when the host's game build differs from ours.</summary>
            public bool OtherGame => !string.IsNullOrEmpty(Game) && Game != Application.version;

            /// <summary>
            /// A zero max means no known limit, so the game is never full.
            /// </summary>
            public bool Full => Max > 0 && Players >= Max;
        }

        public static ulong InviteLobby { get; private set; }
        public static string InviteFrom { get; private set; }
        public static string HostStatus { get; private set; }

        /// <summary><c>true</c> while this game is listed on Steam.</summary>
        public static bool IsOpen => hosting && lobby.IsValid();

        public static bool Joining => joiningLabel != null;

        /// <summary>Set while we are asking for a password-protected world's password.</summary>
        public static ulong PasswordLobby { get; private set; }
        public static string PasswordFor { get; private set; }

        /// <summary>True when the last attempt reached the host and was turned away: the
        /// window says so instead of asking as if for the first time.</summary>
        public static bool PasswordWasWrong { get; private set; }

        /// <summary>The password we joined with, for the proof checked before a save is sent.</summary>
        public static string PasswordProof { get; private set; } = "";

        /// <summary>A direct join has no Steam lobby, so its proof is made with a fixed salt of its own.</summary>
        public static void UseIpPassword(string password) =>
            PasswordProof = HostRules.Proof("gk2coop-ip", password);

        /// <summary>True once Steam has answered at least once: until then the window would
        /// say nothing is there even when a game is a moment away.</summary>
        public static bool BrowseDone { get; private set; }

        public static string BrowseStatus { get; private set; } = "";

        private static readonly FieldInfo SteamManagerInstance =
            AccessTools.Field(typeof(SteamManager), "s_instance");
        private static readonly AccessTools.FieldRef<SteamManager, bool> SteamManagerReady =
            AccessTools.FieldRefAccess<SteamManager, bool>("m_bInitialized");

        // Keeps the pending call results alive until Steam answers.
        private static readonly List<System.IDisposable> requests = new List<System.IDisposable>();

        private static CSteamID lobby = CSteamID.Nil;
        private static List<HostedWorld> hosts = new List<HostedWorld>();
        private static readonly Dictionary<ulong, float> askedForData = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, float> askedForPresence = new Dictionary<ulong, float>();
        private static readonly Dictionary<string, string> shown = new Dictionary<string, string>();
        private static List<HostedWorld> publicGames = new List<HostedWorld>();

        private static bool callbacksMade;
        private static float nextAvailableCheck;
        private static Callback<GameLobbyJoinRequested_t> joinRequested;
        private static Callback<LobbyDataUpdate_t> lobbyDataUpdated;
        private static bool hosting;
        private static string joiningLabel;
        private static string joiningPassword;
        private static string lastScanSummary;

        // Lobby data keys.
        private const string KeyProtocol = "gk2coop";
        private const string KeyVersion = "gk2coop_version";
        private const string KeyHost = "gk2coop_host";
        private const string KeyName = "gk2coop_name";
        /// <summary>The rich presence key that carries our lobby's id to friends; left empty for an
        /// invite-only game.</summary>
        private const string RichLobby = "gk2coop_lobby";
        private const string KeyMod = "gk2coop_mod";
        private const string KeyTitle = "gk2coop_title";
        private const string KeyWorld = "gk2coop_world";
        private const string KeyPlayers = "gk2coop_players";
        private const string KeyMax = "gk2coop_max";
        private const string KeyLock = "gk2coop_lock";
        private const string KeyAsk = "gk2coop_ask";
        private const string KeyMods = "gk2coop_mods";
        private const string KeyGame = "gk2coop_game";
        private const string KeySalt = "gk2coop_salt";
        private const string KeyBans = "gk2coop_bans";
        private const float ScanInterval = 3f;

        private static float nextScan;
        private static bool commandLineChecked;
        private static GameVisibility shownVisibility;
        private static int shownMax;
        private const float HostUpdateInterval = 2f;
        private static float nextHostUpdate;

        // Public games, listed by asking Steam for lobbies people made to be public and that are tagged
        // as ours: the same announcement a friend's game sends, for anyone with the mod in the world.
        private const float BrowseInterval = 15f;
        private static float nextBrowse;
        private static bool browsing;
        private static CallResult<LobbyMatchList_t> listed;

        /// <summary>Which game was joined last, kept however it ended, so its password can be asked
        /// for again.</summary>
        private static ulong lastLobby;
        private static string lastLabel;

        /// <summary>True if the game is running through Steam: <see cref="SteamManager"/> has to
        /// have got past its one-time setup.</summary>
        public static bool Available
        {
            get
            {
                try
                {
                    // Reflection reads the manager's instance and its ready flag; any failure
                    // counts as Steam not running.
                    return SteamManagerInstance?.GetValue(null) is SteamManager m &&
                           m != null && SteamManagerReady(m);
                }
                catch { return false; }
            }
        }

        /// <summary>Our name on Steam, for our own throwaway lobbies.</summary>
        public static string LocalName
        {
            get
            {
                try { return Available ? SteamFriends.GetPersonaName() : null; } catch { return null; }
            }
        }

        /// <summary>A Steam user's name as we see it, or "a Steam user" when it isn't known.</summary>
        public static string Describe(CSteamID id)
        {
            try
            {
                var name = id == SteamUser.GetSteamID()
                    ? SteamFriends.GetPersonaName()
                    : SteamFriends.GetFriendPersonaName(id);
                // Steam can report "[unknown]" for a name it has not loaded, and that is treated
                // as having no name.
                return string.IsNullOrEmpty(name) || name == "[unknown]" ? "a Steam user" : name;
            }
            catch { return "a Steam user"; }
        }

        /// <summary>Whether this Steam user may join our game: friends always, anyone in a public
        /// game, and otherwise only members of our lobby.</summary>
        public static bool MayJoin(CSteamID who)
        {
            // Immediate friends are allowed even when we are not hosting a lobby.
            if (SteamFriends.HasFriend(who, EFriendFlags.k_EFriendFlagImmediate)) return true;
            if (!hosting || !lobby.IsValid()) return false;
            // In a public game anyone may join; otherwise only current members of our lobby may.
            if (shownVisibility == GameVisibility.Public) return true;
            int members = SteamMatchmaking.GetNumLobbyMembers(lobby);
            for (int i = 0; i < members; i++)
                if (SteamMatchmaking.GetLobbyMemberByIndex(lobby, i) == who) return true;
            return false;
        }

        /// <summary>Called every frame on the main thread: sets up the Steam callbacks once Steam
        /// is running, checks the command line for an invite once in the main menu, and keeps our
        /// lobby's data current while hosting.</summary>
        public static void Tick()
        {
            // Callbacks are made only once, when Steam is found running; until then the check runs
            // at most once a second.
            if (!callbacksMade)
            {
                // Steam may come up after the mod does: check now and then.
                if (Time.unscaledTime < nextAvailableCheck) return;
                nextAvailableCheck = Time.unscaledTime + 1f;
                if (!Available) return;
                MakeCallbacks();
            }

            // The command line is read only once, after the main menu is reached, so an invite
            // from it can act on a settled session.
            if (!commandLineChecked && CoopSession.IsInMainMenu)
            {
                commandLineChecked = true;
                CheckCommandLine();
            }

            if (!IsOpen || Time.unscaledTime < nextHostUpdate) return;
            nextHostUpdate = Time.unscaledTime + HostUpdateInterval;
            try { UpdateHostedLobby(); }
            catch (Exception e) { CoopLog.Debug("Steam: updating our lobby failed: " + e.Message); }
        }

        private static void MakeCallbacks()
        {
            callbacksMade = true;
            joinRequested = Callback<GameLobbyJoinRequested_t>.Create(OnJoinRequested);
            // Any lobby data update makes the next friends scan run right away, instead of waiting
            // out ScanInterval.
            lobbyDataUpdated = Callback<LobbyDataUpdate_t>.Create(_ => nextScan = 0f);
            SteamNetworkingUtils.InitRelayNetworkAccess();
            CoopLog.Info("Steam is running (signed in as " + Describe(SteamUser.GetSteamID()) +
                         "): hosting and joining through Steam are available.");
        }

        /// <summary>The game was started through a friend's invite: <c>+connect_lobby &lt;id&gt;</c>.</summary>
        private static void CheckCommandLine()
        {
            var args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end because the lobby id is the argument after the
            // flag.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "+connect_lobby" && ulong.TryParse(args[i + 1], out var lobbyId))
                {
                    Invited(lobbyId, "your friend");
                    return;
                }
            }
        }

        /// <summary>Steam: a friend's invite was accepted, or their game was joined from the friends list.</summary>
        private static void OnJoinRequested(GameLobbyJoinRequested_t request)
        {
            try { Invited(request.m_steamIDLobby.m_SteamID, Describe(request.m_steamIDFriend)); }
            catch (Exception e) { CoopLog.Error("Steam: handling a join request failed", e); }
        }

        /// <summary>A friend asked (the overlay's invite window, or <c>+connect_lobby</c> when the
        /// game was started that way): join now, or be told what to do first.</summary>
        private static void Invited(ulong lobbyId, string from)
        {
            CoopLog.Info("Steam: asked to join " + from + "'s world.");
            // Already there (the window asking about the world we came from): nothing to do.
            if (CoopSession.Role == CoopRole.Client && lobby.m_SteamID == lobbyId) return;
            InviteLobby = lobbyId;
            InviteFrom = from;
            if (CoopSession.Role == CoopRole.Host)
                CoopRunner.Toast("To join " + from +
                                 ", stop hosting first (Co-op menu).", 5);
            else if (CoopSession.Role == CoopRole.Client)
                CoopRunner.Toast("To join " + from +
                                 ", leave this world first (Co-op menu).", 5);
            else if (!CoopSession.IsInMainMenu)
                CoopRunner.Toast("To join " + from +
                                 ", go to the main menu and open the Co-op menu.", 5);
            else if (CoopSession.CanJoin(out var why))
                Join(lobbyId, from);
            else
            {
                CoopSession.Status = why + " Then join " + from + ".";
                CoopRunner.ShowWindow();
            }
        }

        public static void Join(ulong lobbyId, string label, string password = null)
        {
            // A second Join while one is pending, or while hosting or connected, is ignored.
            if (!callbacksMade || CoopSession.Role != CoopRole.None || Joining) return;
            if (!CoopSession.CanJoin(out var why)) { CoopSession.Status = why; return; }
            // Any lobby we host or sit in is left first, so only one lobby is ever held.
            Close();
            joiningLabel = label;
            joiningPassword = password;
            // The lobby and label are kept after the join ends so AskPasswordAgain can ask for
            // this game again.
            lastLobby = lobbyId;
            lastLabel = label;
            CoopSession.Status = "Finding " + label + "'s world on Steam...";
            CoopLog.Info(CoopSession.Status);
            var call = CallResult<LobbyEnter_t>.Create(OnLobbyEntered);
            call.Set(SteamMatchmaking.JoinLobby(new CSteamID(lobbyId)));
            requests.Add(call);
        }

        /// <summary>Stop waiting for Steam and say the game has a password.</summary>
        public static void AskPassword(ulong lobbyId, string label)
        {
            PasswordLobby = lobbyId;
            PasswordFor = label;
            PasswordWasWrong = false;
            CoopSession.Status = label + "'s world has a password.";
        }

        /// <summary>The host turned the attempt away: ask again for the same game, this time saying
        /// the password did not work.</summary>
        public static void AskPasswordAgain(bool wrong)
        {
            // Zero means nothing was joined yet, so there is no game to ask about.
            if (lastLobby == 0) return;
            PasswordLobby = lastLobby;
            PasswordFor = lastLabel;
            PasswordWasWrong = wrong;
        }

        public static void CancelPassword()
        {
            PasswordLobby = 0;
            PasswordFor = null;
            PasswordWasWrong = false;
        }

        private static void OnLobbyEntered(LobbyEnter_t result, bool ioFailure)
        {
            var id = new CSteamID(result.m_ulSteamIDLobby);
            var entered = !ioFailure &&
                (EChatRoomEnterResponse)result.m_EChatRoomEnterResponse ==
                    EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            // Label and password are taken and cleared first so that every return below leaves
            // Joining false and a new Join can start.
            var name = joiningLabel;
            var password = joiningPassword;
            joiningLabel = null;
            joiningPassword = null;
            // A null label means nothing is waiting for this result any more: Close or an earlier
            // result cleared it, so an entered lobby is left again at once.
            if (name == null)
            {
                // No longer waiting for this lobby (a second invitation, or the invite window
                // asking after a join that already succeeded): leave it again.
                if (entered) SteamMatchmaking.LeaveLobby(id);
                return;
            }
            if (!entered)
            {
                var why = ioFailure ? "Steam didn't answer"
                    : (EChatRoomEnterResponse)result.m_EChatRoomEnterResponse ==
                        EChatRoomEnterResponse.k_EChatRoomEnterResponseFull ? "it's full"
                    : (EChatRoomEnterResponse)result.m_EChatRoomEnterResponse ==
                        EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist ? "it's gone"
                    : ((EChatRoomEnterResponse)result.m_EChatRoomEnterResponse).ToString();
                CoopSession.Status = "Couldn't reach " + name + "'s world on Steam (" + why + "). Are they still hosting?";
                CoopLog.Warn(CoopSession.Status);
                return;
            }
            lobby = id;
            hosting = false;
            // The invite is cleared only when this is the lobby it named, so an invite to another
            // game stays pending.
            if (InviteLobby == id.m_SteamID) { InviteLobby = 0; InviteFrom = null; }
            var version = SteamMatchmaking.GetLobbyData(id, KeyProtocol);
            // The protocol tag must equal the number the host writes in OnLobbyCreated; an empty
            // tag means the lobby was not made by this mod, any other value means an incompatible
            // protocol, and both end the join.
            if (version != 42.ToString())
            {
                var their = SteamMatchmaking.GetLobbyData(id, KeyVersion);
                CoopSession.Status = string.IsNullOrEmpty(version)
                    ? name + " isn't hosting a GK2 Co-op world."
                    : name + " has GK2 Co-op " + their + " and you have " + Plugin.Release +
                      ". You both need the same version.";
                CoopLog.Warn(CoopSession.Status);
                Close();
                return;
            }
            if (BannedFrom(id))
            {
                CoopSession.Status = "You can't join " + name + "'s worlds.";
                CoopLog.Warn(name + " banned us: not joining.");
                Close();
                return;
            }
            var locked = SteamMatchmaking.GetLobbyData(id, KeyLock) == "1";
            // A locked game reached without a password stops here; the join is retried later
            // through Join with the password the player types.
            if (locked && string.IsNullOrEmpty(password))
            {
                // Close runs before AskPassword because Close clears PasswordProof and the join
                // state, while AskPassword only sets the password prompt fields.
                Close();  // Nothing was loaded beforehand: stop waiting, show the password box.
                AskPassword(id.m_SteamID, name);
                CoopLog.Info(name + "'s world has a password: asking for it.");
                if (!CoopRunner.AnyMenuShown) CoopRunner.ShowWindow();
                return;
            }
            var hostRelease = SteamMatchmaking.GetLobbyData(id, KeyVersion);
            // A different release with the same protocol still joins, so this only warns; an empty
            // version key skips the warning.
            if (!string.IsNullOrEmpty(hostRelease) && hostRelease != Plugin.Release)
            {
                CoopLog.Warn(name + " has GK2 Co-op " + hostRelease + "; we have " + Plugin.Release + ".");
                CoopRunner.Toast(name + " has GK2 Co-op " + hostRelease + ", you have " + Plugin.Release +
                                 ". You can play together, but update to the same build.", 8f);
            }
            // The proof is salted with the host's own lobby salt, so it matches only the salt
            // written for this lobby; an unlocked game carries an empty proof.
            PasswordProof = locked
                ? HostRules.Proof(SteamMatchmaking.GetLobbyData(id, KeySalt), password)
                : "";
            CancelPassword();
            var idText = SteamMatchmaking.GetLobbyData(id, KeyHost);
            // The host id written by the host is preferred over the lobby owner, since ownership
            // can move to another member; the owner is used only when the key is missing or
            // unreadable.
            var host = ulong.TryParse(idText, out var h) ? h : SteamMatchmaking.GetLobbyOwner(id).m_SteamID;
            // If the session refuses to start, the lobby is left again so no entered lobby is kept
            // without a session.
            if (!CoopSession.JoinSteam(host, name)) Close();
        }

        // ------------------------------------------------------------------ hosting

        public static void Open()
        {
            Close();
            if (!callbacksMade) { HostStatus = "Steam isn't running, so friends can't find your world."; return; }
            hosting = true;
            HostStatus = "Opening your Steam lobby...";
            shownVisibility = Plugin.Visibility.Value;
            shownMax = MaxPlayers;
            var call = CallResult<LobbyCreated_t>.Create(OnLobbyCreated);
            call.Set(SteamMatchmaking.CreateLobby(LobbyType(shownVisibility), shownMax));
            requests.Add(call);
        }

        /// <summary>
        /// The player limit is kept between 2 and 8 whatever the setting holds.
        /// </summary>
        private static int MaxPlayers => Mathf.Clamp(Plugin.MaxPlayers.Value, 2, 8);

        private static ELobbyType LobbyType(GameVisibility visibility)
        {
            switch (visibility)
            {
                case GameVisibility.Public: return ELobbyType.k_ELobbyTypePublic;
                // Invite-only maps to a private lobby; anything other than public or invite-only
                // is friends only.
                case GameVisibility.InviteOnly: return ELobbyType.k_ELobbyTypePrivate;
                default: return ELobbyType.k_ELobbyTypeFriendsOnly;
            }
        }

        private static void OnLobbyCreated(LobbyCreated_t result, bool ioFailure)
        {
            var id = new CSteamID(result.m_ulSteamIDLobby);
            var created = !ioFailure && result.m_eResult == EResult.k_EResultOK;
            // Hosting may have stopped, or the role changed, while Steam created the lobby; a
            // lobby created for nobody is left straight away.
            if (!hosting || CoopSession.Role != CoopRole.Host)
            {
                // Left before Steam answered: take the lobby straight back out.
                if (created) SteamMatchmaking.LeaveLobby(id);
                return;
            }
            if (!created)
            {
                HostStatus = "Couldn't open a Steam lobby (" +
                    (ioFailure ? "Steam didn't answer" : result.m_eResult.ToString()) +
                    "), so friends can't find your world. Stop hosting and try again.";
                CoopLog.Warn(HostStatus);
                return;
            }
            lobby = id;
            shown.Clear();
            // A fresh salt per lobby means ban tokens and password proofs from an earlier lobby do
            // not match this one.
            HostRules.NewSalt();
            SetData(KeyProtocol, 42.ToString());
            SetData(KeyVersion, Plugin.Release);
            SetData(KeyHost, SteamUser.GetSteamID().m_SteamID.ToString());
            SetData(KeyMod, "1");
            SetData(KeySalt, HostRules.Salt);
            // The listing is written before the lobby becomes joinable, so a player who enters
            // always finds the protocol, salt, lock and ban keys already set.
            UpdateHostedLobby();
            // Open to joins only once the lobby data is written.
            SteamMatchmaking.SetLobbyJoinable(id, true);
            CoopLog.Info($"Steam: lobby open ({Describe(shownVisibility)}, up to " +
                         shownMax + " players" +
                         (HostRules.HasPassword ? ", with a password" : "") + ").");
        }

        private static string Describe(GameVisibility visibility)
        {
            switch (visibility)
            {
                case GameVisibility.InviteOnly: return "invite only";
                case GameVisibility.Public: return "public";
                default: return "friends only";
            }
        }

        private static void SetData(string key, string value)
        {
            // Null is stored as an empty string, so null and empty count as the same value and are
            // never sent twice.
            value = value ?? "";
            // Unchanged values are skipped using the shown cache, which is cleared whenever the
            // lobby changes, so a new lobby always gets every key written once.
            if (shown.TryGetValue(key, out var was) && was == value) return;
            shown[key] = value;
            SteamMatchmaking.SetLobbyData(lobby, key, value);
        }

        /// <summary>Keeps the lobby's listing as the in-game settings say it should be.</summary>
        private static void UpdateHostedLobby()
        {
            if (!IsOpen) return;
            // Only values that changed are sent to Steam again.
            var visibility = Plugin.Visibility.Value;
            if (visibility != shownVisibility)
            {
                SteamMatchmaking.SetLobbyType(lobby, LobbyType(visibility));
                CoopLog.Info($"Steam: your game is {Describe(visibility)} now.");
                shownVisibility = visibility;
            }
            var max = MaxPlayers;
            if (max != shownMax)
            {
                SteamMatchmaking.SetLobbyMemberLimit(lobby, max);
                shownMax = max;
            }
            SetData(KeyName, Plugin.PlayerName.Value ?? "");
            SetData(KeyTitle, Title());
            SetData(KeyWorld, WorldLabel());
            // The host counts as one player on top of the partners, so a host alone shows 1.
            SetData(KeyPlayers, (1 + PartnerProfiles.PlayerCount).ToString());
            SetData(KeyMax, max.ToString());
            SetData(KeyLock, HostRules.HasPassword ? "1" : "0");
            SetData(KeyBans, HostRules.BanTokens());
            SetData(KeyMods, ModCheck.LobbyValue());
            SetData(KeyGame, Application.version ?? "");
            var ask = Plugin.AskBeforeJoining.Value;
            // NotFriends asks first only in a public game; Everyone always asks; any other setting
            // writes "0".
            SetData(KeyAsk, ask == AskFirst.Everyone ||
                            (ask == AskFirst.NotFriends && visibility == GameVisibility.Public) ? "1" : "0");
            // The lobby's id goes to friends through rich presence, except for an invite-only game.
            var richLobby = visibility == GameVisibility.InviteOnly ? "" : lobby.m_SteamID.ToString();
            // Rich presence is cached in shown too, under the same key, so it is set only when it
            // changes; Close clears it when hosting ends.
            if (!shown.TryGetValue(RichLobby, out var wasLobby) || wasLobby != richLobby)
            {
                shown[RichLobby] = richLobby;
                SteamFriends.SetRichPresence(RichLobby, richLobby);
            }
            // Tells the host who can join now.
            HostStatus = visibility == GameVisibility.InviteOnly
                ? "Only people you invite through Steam can join."
                : visibility == GameVisibility.Public
                    ? "Your game is public: anyone with the mod can find it under Browse games."
                    : "Your Steam friends can join you now.";
        }

        /// <summary>What friends see as the game's name: the game's own name if it has one, else
        /// whoever started it.</summary>
        private static string Title()
        {
            var game = (Plugin.GameName.Value ?? "").Trim();
            // Titles longer than 40 characters are cut to 40, the same limit Clean applies when
            // reading.
            if (game.Length > 0) return game.Length <= 40 ? game : game.Substring(0, 40);
            var name = (Plugin.PlayerName.Value ?? "").Trim();
            return name.Length > 0 ? name + "'s world" : "A GK2 Co-op world";
        }

        private static string WorldLabel()
        {
            if (!CoopSession.IsInGame) return "Starting a game";
            // A missing game or save reads as day 0, shown as "In the world".
            var day = MainGame.Instance?.GameSave?.environmentData?.Day ?? 0;
            return day > 0 ? $"Day {day}" : "In the world";
        }

        public static void Close()
        {
            joiningLabel = null;
            joiningPassword = null;
            PasswordProof = "";
            if (lobby.IsValid())
            {
                try { SteamMatchmaking.LeaveLobby(lobby); CoopLog.Info("Steam: left the lobby."); }
                catch (Exception e) { CoopLog.Warn("Steam: leaving the lobby failed: " + e.Message); }
            }
            if (hosting)
            {
                try { SteamFriends.SetRichPresence(RichLobby, ""); }
                catch (Exception e) { CoopLog.Debug("Steam: clearing our lobby from rich presence failed: " + e.Message); }
            }
            lobby = CSteamID.Nil;
            hosting = false;
            HostStatus = null;
            shown.Clear();
        }

        /// <summary>Steam's own invite window for our lobby. Needs the overlay switched on.</summary>
        public static void InviteFriends()
        {
            if (!IsOpen) return;
            if (!SteamUtils.IsOverlayEnabled())
            {
                CoopRunner.Toast("The Steam overlay is off, so Steam can't show its invite window. Friends can join from their Co-op menu.", 5f);
                return;
            }
            SteamFriends.ActivateGameOverlayInviteDialog(lobby);
        }

        /// <summary>Reads what a host put on Steam for their lobby.</summary>
        private static HostedWorld Read(CSteamID id, string host)
        {
            var protocol = SteamMatchmaking.GetLobbyData(id, KeyProtocol);
            int.TryParse(SteamMatchmaking.GetLobbyData(id, KeyPlayers), out var players);
            int.TryParse(SteamMatchmaking.GetLobbyData(id, KeyMax), out var max);
            // A missing or zero max in the lobby data falls back to Steam's own member limit for
            // the lobby.
            max = max > 0 ? max : SteamMatchmaking.GetLobbyMemberLimit(id);
            var title = Clean(SteamMatchmaking.GetLobbyData(id, KeyTitle));
            // The host's own name, used when no name is given.
            var hostName = Clean(SteamMatchmaking.GetLobbyData(id, KeyName));
            // Host falls back from the caller's name to the host's own name key, then to "Someone"
            // when both are empty.
            return new HostedWorld
            {
                Lobby = id.m_SteamID,
                Host = !string.IsNullOrEmpty(host)
                    ? host
                    : string.IsNullOrEmpty(hostName) ? "Someone" : hostName,
                Version = Clean(SteamMatchmaking.GetLobbyData(id, KeyVersion)),
                SameVersion = string.IsNullOrEmpty(protocol) || protocol == 42.ToString(),
                Title = string.IsNullOrEmpty(title) ? null : title,
                World = Clean(SteamMatchmaking.GetLobbyData(id, KeyWorld)),
                Players = players,
                Max = max,
                Locked = SteamMatchmaking.GetLobbyData(id, KeyLock) == "1",
                Asks = SteamMatchmaking.GetLobbyData(id, KeyAsk) == "1",
                Mods = SteamMatchmaking.GetLobbyData(id, KeyMods) ?? "",
                Game = SteamMatchmaking.GetLobbyData(id, KeyGame) ?? "",
                BannedHere = BannedFrom(id)
            };
        }

        /// <summary>Whether the host has banned us: the lobby lists salted tokens instead of Steam IDs.</summary>
        private static bool BannedFrom(CSteamID id)
        {
            var list = SteamMatchmaking.GetLobbyData(id, KeyBans);
            if (string.IsNullOrEmpty(list)) return false;
            var mine = HostRules.BanToken(SteamMatchmaking.GetLobbyData(id, KeySalt), SteamUser.GetSteamID().m_SteamID);
            // Our token is made from the lobby's salt and our Steam id and compared against the
            // comma-separated list; without a ban list nothing is computed.
            return Array.IndexOf(list.Split(','), mine) >= 0;
        }

        /// <summary>Made safe to show: no rich-text tags or line breaks, at most 40 characters.</summary>
        private static string Clean(string text)
        {
            // Angle and square brackets are swapped for look-alikes so host text cannot add markup
            // to the menu, and line breaks become spaces.
            text = (text ?? "").Replace("<", "‹").Replace(">", "›").Replace("[", "(").Replace("]", ")")
                .Replace("\n", " ").Replace("\r", " ").Trim();
            return text.Length <= 40 ? text : text.Substring(0, 40);
        }

        // ------------------------------------------------------------------ finding friends' worlds

        /// <summary>Worlds that friends playing this game are in, refreshed every few seconds
        /// during the menu's layout pass.</summary>
        public static List<HostedWorld> FriendsHosting()
        {
            // The scan runs only in the Layout pass (or outside any GUI event) so that Layout and
            // Repaint of one frame see the same list.
            var layout = Event.current == null || Event.current.type == EventType.Layout;
            if (callbacksMade && layout && Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + ScanInterval;
                try { Scan(); }
                catch (Exception e) { CoopLog.Debug("Steam: listing friends' worlds failed: " + e.Message); }
            }
            return hosts;
        }

        /// <summary>Looks through friends playing this game for the lobbies they are in.</summary>
        private static void Scan()
        {
            var list = new List<HostedWorld>();
            var seen = new HashSet<ulong>();
            var game = SteamUtils.GetAppID();
            int friends = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate);
            int playing = 0, notRead = 0;
            for (int i = 0; i < friends; i++)
            {
                var friend = SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate);
                if (!SteamFriends.GetFriendGamePlayed(friend, out var info) || info.m_gameID.AppID() != game) continue;
                playing++;
                var wherever = info.m_steamIDLobby;
                // When Steam reports no lobby for the friend, the id in their rich presence is
                // tried; zero or unparsable values are ignored.
                if (!wherever.IsValid() && ulong.TryParse(SteamFriends.GetFriendRichPresence(friend, RichLobby), out var id) && id != 0)
                    wherever = new CSteamID(id);
                if (!wherever.IsValid())
                {
                    // No lobby is known yet: ask for the friend's rich presence now and then.
                    if (!askedForPresence.TryGetValue(friend.m_SteamID, out var was) ||
                        Time.unscaledTime - was > BrowseInterval)
                    {
                        askedForPresence[friend.m_SteamID] = Time.unscaledTime;
                        SteamFriends.RequestFriendRichPresence(friend);
                    }
                    continue;
                }
                // A lobby is listed once even if several friends are in it.
                if (!seen.Add(wherever.m_SteamID)) continue;  // two friends naming the same world
                // An unread lobby is still added below with empty fields; the data update callback
                // resets nextScan so the next menu pass fills it in.
                if (string.IsNullOrEmpty(SteamMatchmaking.GetLobbyData(wherever, KeyProtocol)))
                {
                    // Not known yet (the world was noticed a moment ago): ask for its details, then look.
                    if (!askedForData.TryGetValue(wherever.m_SteamID, out var was) ||
                        Time.unscaledTime - was > BrowseInterval)
                    {
                        askedForData[wherever.m_SteamID] = Time.unscaledTime;
                        SteamMatchmaking.RequestLobbyData(wherever);
                    }
                    notRead++;
                }
                var persona = SteamFriends.GetFriendPersonaName(friend);
                // The lobby's host may not be the friend seen in it: name the host instead.
                var hostIdText = SteamMatchmaking.GetLobbyData(wherever, KeyHost);
                // When the host key names someone other than this friend, the host's name is
                // shown; if Steam does not know that name, the name key from the lobby is used.
                if (ulong.TryParse(hostIdText, out var hostSteamId) && hostSteamId != friend.m_SteamID)
                {
                    var named = Describe(new CSteamID(hostSteamId));
                    persona = named == "a Steam user"
                        ? SteamMatchmaking.GetLobbyData(wherever, KeyName)
                        : named;
                }
                var world = Read(wherever, string.IsNullOrEmpty(persona) ? "A friend" : persona);
                if (!world.BannedHere) list.Add(world);
            }
            hosts = list;
            var summary = $"{playing} friend(s) in the game, {list.Count} hosting ({notRead} still being looked up)";
            // The summary is logged only when it changes, so a scan every three seconds does not
            // flood the log.
            if (summary == lastScanSummary) return;
            lastScanSummary = summary;
            CoopLog.Info("Steam: " + summary + ".");
        }

        /// <summary>Public games, listed by asking Steam for lobbies people made to be public and
        /// that are tagged as ours: the same announcement a friend's game sends, so a player with
        /// the mod and nobody they know in GK2 can still find one.</summary>
        public static List<HostedWorld> PublicGames(bool refreshNow = false)
        {
            // A request already out is never doubled; refreshNow only skips the wait between
            // requests.
            if (callbacksMade && !browsing && (refreshNow || Time.unscaledTime >= nextBrowse)) RequestPublic();
            return publicGames;
        }

        private static void RequestPublic()
        {
            nextBrowse = Time.unscaledTime + BrowseInterval;
            try
            {
                browsing = true;
                if (!BrowseDone || string.IsNullOrEmpty(BrowseStatus)) BrowseStatus = "Looking for games...";
                // These filters apply only to the next RequestLobbyList call, so they are added
                // again on every request.
                SteamMatchmaking.AddRequestLobbyListStringFilter(KeyMod, "1",
                    ELobbyComparison.k_ELobbyComparisonEqual);

                SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterWorldwide);
                SteamMatchmaking.AddRequestLobbyListResultCountFilter(50);
                if (listed == null) listed = CallResult<LobbyMatchList_t>.Create(OnPublicListed);
                listed.Set(SteamMatchmaking.RequestLobbyList());
            }
            catch (Exception e)
            {
                // browsing is reset on failure so the next call can try again after the interval.
                browsing = false;
                BrowseStatus = "Couldn't ask Steam for games: " + e.Message;
                CoopLog.Warn("Steam: " + BrowseStatus);
            }
        }

        private static void OnPublicListed(LobbyMatchList_t result, bool ioFailure)
        {
            browsing = false;
            BrowseDone = true;
            if (ioFailure) { BrowseStatus = "Steam didn't answer. Refresh to try again."; return; }
            var list = new List<HostedWorld>();
            var mine = SteamUser.GetSteamID().m_SteamID;
            for (int i = 0; i < (int)result.m_nLobbiesMatching; i++)
            {
                var id = SteamMatchmaking.GetLobbyByIndex(i);
                if (!id.IsValid()) continue;
                // Our own lobby is left out of the public list by matching its host key against
                // our id.
                if (ulong.TryParse(SteamMatchmaking.GetLobbyData(id, KeyHost), out var host) && host == mine) continue;
                var world = Read(id, null);
                if (!world.BannedHere) list.Add(world);
            }
            list.Sort((a, b) =>
            {
                // Games of the same version with room come first; within each group more players
                // come first.
                int Group(HostedWorld x) => x.SameVersion && !x.Full ? 0 : 1;
                int rank = Group(a).CompareTo(Group(b));
                return rank != 0 ? rank : b.Players.CompareTo(a.Players);
            });
            publicGames = list;
            BrowseStatus = list.Count == 0
                ? "No public games right now. The list checks again every 15 seconds."
                : list.Count + " public game" + (list.Count == 1 ? "" : "s") + ".";
            CoopLog.Info($"Steam: {list.Count} public game(s) listed.");
        }

        /// <summary>Makes the next call to <see cref="PublicGames"/> ask Steam again, showing
        /// "Looking for games..." meanwhile.</summary>
        public static void StopBrowsing()
        {
            nextBrowse = 0;
            BrowseDone = false;
        }
    }
}
