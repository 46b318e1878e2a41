/*
 * Runs the plugin's Steam hosting, browsing and joining against a Steam set up through
 * GK2COOP_STEAM_* environment variables. It checks the game log and what the game has put on
 * Steam. Steam reads the "[steam] " lines printed before a screen dump, and Lobby and Data pick
 * the lobby id and lobby data values out of them. OnOneSteam and AnnHostsForFriends start two
 * games on one shared Steam folder, with a P2P port for the host, and bring each game to where a
 * test starts. The nested class makes the test process itself a Steam client that calls the host
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Steamworks;
using Xunit;

namespace GK2Coop.Tests
{
    // Steam is the plugin's default way to connect. The Steam stand-in has one signed-in user per process;
    // alone it is one player's side, and two processes naming one shared folder meet on it (OnOneSteam).
    public class SteamTests
    {
        /// <summary>
        /// This banned account id is written into the host config as id=name and compared through
        /// the lobby's ban token.
        /// </summary>
        private const ulong Banned = 76561198000000002;

        [Fact]
        public void HostingOnSteamPutsTheSettingsInTheLobbyInvitesAndStopHostingClosesIt()
        {
            // Each hosting option set here shows up again as a lobby data key checked below.
            using var host = new Game(config: "[Player]\nName = Hosty\n[Hosting]\nWhoCanJoin = Public\nGameName = Night shift\n" +
                                              $"Password = secret\nAskFirst = Everyone\nMaxPlayers = 3\nBanned = {Banned}=Baddy\n");
            host.WaitFor("loaded.");
            host.Do("click New game", "wait 0.5", "key F8", "wait 0.3", "click Host this world on Steam");
            host.WaitFor("Steam: lobby open (public, up to 3 players, with a password).");
            var steam = Steam(host);
            var lobby = Lobby(steam);
            Assert.Contains($"lobby {lobby}: k_ELobbyTypePublic, up to 3, 1 member(s)", steam);
            Assert.Equal("Night shift", Data(steam, "gk2coop_title"));
            Assert.Equal("3", Data(steam, "gk2coop_max"));
            // The lobby stores 1 in gk2coop_lock for a password and 1 in gk2coop_ask for AskFirst
            // = Everyone. The next test checks the 0s when neither is set.
            Assert.Equal("1", Data(steam, "gk2coop_lock"));
            Assert.Equal("1", Data(steam, "gk2coop_ask"));
            Assert.Matches(@"^Day [1-9]\d*$", Data(steam, "gk2coop_world"));
            Assert.Equal("76561198000000001", Data(steam, "gk2coop_host"));
            Assert.Equal("1.0.0", Data(steam, "gk2coop_game"));
            // Bans are published as tokens that HostRules.BanToken builds from the lobby's salt
            // and a banned id, so a player can compare a token with one made from their own id.
            Assert.Equal(HostRules.BanToken(Data(steam, "gk2coop_salt"), Banned), Data(steam, "gk2coop_bans"));
            Assert.Contains($"rich presence gk2coop_lobby = {lobby}", steam);

            host.Do("wait 0.3", "click Invite Steam friends");
            Assert.Contains($"overlay opened: InviteDialog {lobby}", Steam(host));

            host.Do("click Stop hosting", "wait 0.2", "click btn_ok");
            host.WaitFor("Steam: left the lobby.");
            // After leaving, no lobby or rich presence line remains on Steam.
            Assert.DoesNotContain(Steam(host), l => l.StartsWith("lobby") || l.StartsWith("rich presence"));
        }

        [Fact]
        public void ANewUserHostsUnderTheirSteamNameAndChangesApplyWhileHosting()
        {
            // With no Name in the config, the Steam name becomes the player name and goes into the
            // title.
            using var game = new Game(env: new Dictionary<string, string> { ["GK2COOP_STEAM_NAME"] = "Stella", ["GK2COOP_STEAM_ID"] = "76561198000000077" });
            game.WaitFor("loaded.");
            game.Do("key F8", "wait 0.3", "click Host from here");
            game.WaitFor("Steam: lobby open (friends only, up to 4 players).");
            var steam = Steam(game);
            Assert.Contains($"lobby {Lobby(steam)}: k_ELobbyTypeFriendsOnly, up to 4, 1 member(s)", steam);
            Assert.Equal("Stella's world", Data(steam, "gk2coop_title"));
            // Hosting began from the main menu before any world loaded, so gk2coop_world holds
            // "Starting a game" instead of "Day N".
            Assert.Equal("Starting a game", Data(steam, "gk2coop_world"));
            Assert.Equal("76561198000000077", Data(steam, "gk2coop_host"));
            Assert.Equal("0", Data(steam, "gk2coop_lock"));
            Assert.Equal("0", Data(steam, "gk2coop_ask"));
            Assert.Equal("", Data(steam, "gk2coop_bans"));

            // Invite only, while hosting: a private lobby, kept out of rich presence.
            game.Do("click Hosting options", "wait 0.3", "click Who can join");
            game.WaitFor("Steam: your game is invite only now.");
            var invite = Steam(game);
            // The lobby id from before still matches, so changing who can join alters the open
            // lobby rather than making a new one.
            Assert.Contains($"lobby {Lobby(steam)}: k_ELobbyTypePrivate, up to 4, 1 member(s)", invite);
            Assert.DoesNotContain(invite, l => l.StartsWith("rich presence gk2coop_lobby"));

            // A new lobby gets a fresh salt.
            game.Do("click Back", "wait 0.3", "click Stop hosting", "wait 0.2", "click btn_ok", "wait 0.3", "click Host from here");
            game.WaitFor("Steam: lobby open (invite only, up to 4 players).");
            Assert.NotEqual(Data(steam, "gk2coop_salt"), Data(Steam(game), "gk2coop_salt"));
        }

        [Fact]
        public void BrowsingPublicGamesAsksSteamAndSaysWhenThereAreNone()
        {
            using var game = new Game(config: "[Player]\nName = Joiny\n");
            game.WaitFor("loaded.");
            game.Do("key F8", "wait 0.3", "click Browse public games");
            game.WaitFor("Steam: 0 public game(s) listed.");
            game.Do("wait 0.3");
            Assert.Contains("No public games right now. The list checks again every 15 seconds.", game.Show());
        }

        [Fact]
        public void TheGamepadBringsUpSteamsKeyboardAndItsTextGoesToTheChat()
        {
            using var host = new Game(config: "[Player]\nName = Hosty\n[Chat]\nGamepadButtons = JoystickButton8\n");
            host.WaitFor("loaded.");
            host.Do("click New game", "wait 0.5", "key F8", "wait 0.3", "click Host this world on Steam");
            host.WaitFor("Steam: lobby open");
            host.Do("click Close", "wait 0.2", "key JoystickButton8", "wait 0.3");
            Assert.Contains("Steam keyboard: Chat", host.Show());
            // The text is typed with spaces around it, and the chat shows it trimmed to "hello
            // pad".
            host.Do("type   hello pad ");
            host.WaitFor("Message from Hosty: hello pad");
            host.Do("wait 0.3");
            Assert.Contains("Hosty: hello pad", host.Show());
        }

        // Two players on one Steam: the stand-in's shared folder (GK2COOP_STEAM_DIR), the host's P2P port given.
        private const ulong HostId = 76561198000000001, PartnerId = 76561198000000002;

        private static (Game host, Game partner) OnOneSteam(int port, string hostConfig)
        {
            // A fresh GUID folder per pair keeps pairs from different tests from meeting on one
            // Steam.
            var steam = Path.Combine(Path.GetTempPath(), "gk2coop-tests", Guid.NewGuid().ToString("N"));
            // Only the host gets GK2COOP_STEAM_PORT, the port for its P2P listener.
            var host = new Game(config: "[Player]\nName = Hosty\n" + hostConfig, env: new Dictionary<string, string>
                { ["GK2COOP_STEAM_DIR"] = steam, ["GK2COOP_STEAM_ID"] = HostId.ToString(), ["GK2COOP_STEAM_NAME"] = "Hosty", ["GK2COOP_STEAM_PORT"] = port.ToString() });
            var partner = new Game(config: "[Player]\nName = Joiny\n", env: new Dictionary<string, string>
                { ["GK2COOP_STEAM_DIR"] = steam, ["GK2COOP_STEAM_ID"] = PartnerId.ToString(), ["GK2COOP_STEAM_NAME"] = "Joiny" });
            host.WaitFor("loaded.");
            host.Do("click New game", "wait 0.5", "key F8", "wait 0.3", "click Host this world on Steam");
            host.WaitFor("Steam: lobby open (public");
            partner.WaitFor("loaded.");
            // The partner is left on the public games list, and each test waits there for the
            // listing it expects.
            partner.Do("key F8", "wait 0.3", "click Browse public games");
            return (host, partner);
        }

        [Fact]
        public void APublicGameIsListedByItsTitleAndThePartnerJoinsItOverSteam()
        {
            var (host, partner) = OnOneSteam(28000, "[Hosting]\nWhoCanJoin = Public\nGameName = Night shift\nAskFirst = Nobody\n");
            using (host) using (partner)
            {
                partner.WaitFor("Steam: 1 public game(s) listed.");
                partner.Do("wait 0.7");
                // A listed entry reads title, "hosted by" and the host's name, then the day.
                Assert.Contains(partner.Show(), l => l.StartsWith("Night shift, hosted by Hosty: Day "));
                partner.Do("click Join Night shift");
                partner.WaitFor("Steam: connected to the host, Hosty.");
                partner.WaitFor("In the host's world. Saving is off on this side.");
                host.WaitFor("Steam: Joiny connected (transport id 1).");
                host.WaitFor("Spawned Joiny's character");
                host.Do("wait 0.5");
                Assert.Contains("Joiny", host.Show());
            }
        }

        [Fact]
        public void APublicGameThatBannedTheBrowsingPlayerIsLeftOutOfTheirList()
        {
            var (host, partner) = OnOneSteam(28001, $"[Hosting]\nWhoCanJoin = Public\nGameName = Night shift\nBanned = {PartnerId}=Joiny\n");
            using (host) using (partner)
            {
                // Nothing is listed for the partner, though the lobby is on their Steam, as the
                // checks below show.
                partner.WaitFor("Steam: 0 public game(s) listed.");
                partner.Do("wait 0.7");
                Assert.Contains("No public games right now. The list checks again every 15 seconds.", partner.Show());
                // The game is on their Steam, with a ban token made from their own id.
                var steam = Steam(partner);
                Assert.Equal("Night shift", Data(steam, "gk2coop_title"));
                Assert.Equal(HostRules.BanToken(Data(steam, "gk2coop_salt"), PartnerId), Data(steam, "gk2coop_bans"));
            }
        }

        [Fact]
        public void ALockedGameAsksForThePasswordAndTheRightOneGetsIn()
        {
            var (host, partner) = OnOneSteam(28003, "[Hosting]\nWhoCanJoin = Public\nPassword = secret\nAskFirst = Nobody\n");
            using (host) using (partner)
            {
                partner.WaitFor("Steam: 1 public game(s) listed.");
                // The menu redraws every half second.
                partner.Do("wait 0.7", "click Join Hosty's world", "wait 0.7");
                // Join on a locked game asks for the password instead of joining.
                Assert.Contains("Hosty's world has a password", partner.Show());
                partner.Do("click Password", "type secret", "click Join");
                partner.WaitFor("In the host's world. Saving is off on this side.");
                host.WaitFor("Spawned Joiny's character");
            }
        }

        [Fact]
        public void BanOnThePlayersListWritesTheBanAndSendsThePartnerAway()
        {
            var (host, partner) = OnOneSteam(28004, "[Hosting]\nWhoCanJoin = Public\nAskFirst = Nobody\n");
            using (host) using (partner)
            {
                JoinFromTheList(host, partner);
                host.Do("wait 0.6", "click Ban", "wait 0.3", "click btn_ok");
                host.WaitFor($"Banned Joiny ({PartnerId}).");
                partner.WaitFor("Hosty removed us from their world: leaving.");
                partner.WaitFor("Returning to the main menu.");
                // The ban is written to the config in the same id=name form the tests use to set
                // one.
                Assert.Contains($"Banned = {PartnerId}=Joiny", File.ReadAllText(host.ConfigFile));
            }
        }

        [Fact]
        public void ABanFromPlayedWithYouKeepsThatPlayerOut()
        {
            var (host, partner) = OnOneSteam(28005, "[Hosting]\nWhoCanJoin = Public\nAskFirst = Nobody\n");
            using (host) using (partner)
            {
                JoinFromTheList(host, partner);
                partner.Do("key F8", "wait 0.3", "click Leave");
                host.WaitFor("Joiny left. Still hosting.");
                partner.WaitFor("Returning to the main menu.");
                // The partner reopens the list, so they hold a Join entry from before the ban that
                // follows.
                partner.Do("wait 1", "key F8", "wait 0.3", "click Browse public games");
                partner.WaitFor("Steam: 1 public game(s) listed.");

                // The Banned players page offers Joiny, who played in this session, for banning.
                host.Do("click Banned players", "wait 0.3", "click Ban", "wait 0.3", "click btn_ok");
                host.WaitFor($"Banned Joiny ({PartnerId}).");
                Assert.Contains($"Banned = {PartnerId}=Joiny", File.ReadAllText(host.ConfigFile));
                // Once the lobby lists the ban, Joiny's join from the list they still have is refused.
                var token = "";
                // Polls the partner's copy of gk2coop_bans for up to ten seconds until it is no
                // longer empty.
                for (var until = DateTime.UtcNow.AddSeconds(10); token == "" && DateTime.UtcNow < until; ) token = Data(Steam(partner), "gk2coop_bans");
                Assert.Equal(HostRules.BanToken(Data(Steam(partner), "gk2coop_salt"), PartnerId), token);
                // The click uses the entry listed before the ban, so the refusal comes from the
                // ban check at join time.
                partner.Do("click Join Hosty's world");
                partner.WaitFor("Hosty banned us: not joining.");
                partner.Do("wait 0.7");
                Assert.Contains("You can't join Hosty's worlds.", partner.Show());
            }
        }

        // A banned account that skips the lobby (and its ban tokens) and calls the host's P2P listen socket straight.
        // This test process is that client, on the Steam stand-in itself: process-wide, so run apart like HostGuardTests.
        [Collection(HostGuardTests.InProcess)]
        public class StraightToTheListenSocket
        {
            [Fact]
            public void ABannedAccountCallingTheHostDirectlyIsRefusedWhenItsConnectionComesIn()
            {
                var dir = Path.Combine(Path.GetTempPath(), "gk2coop-tests", Guid.NewGuid().ToString("N"));
                using var host = new Game(config: $"[Player]\nName = Hosty\n[Hosting]\nBanned = {PartnerId}=Baddy\n", env: new Dictionary<string, string>
                    { ["GK2COOP_STEAM_DIR"] = dir, ["GK2COOP_STEAM_ID"] = HostId.ToString(), ["GK2COOP_STEAM_NAME"] = "Hosty", ["GK2COOP_STEAM_PORT"] = "28010" });
                host.WaitFor("loaded.");
                host.Do("click New game", "wait 0.5", "key F8", "wait 0.3", "click Host this world on Steam");
                // The host is listening on its P2P port before the test process signs in and
                // connects.
                host.WaitFor("Steam: listening for friends as Hosty");

                // Signed in as the banned account only while Init reads the settings, so no game started later inherits them.
                SteamAPI.Shutdown();
                var settings = new Dictionary<string, string> { ["GK2COOP_STEAM_DIR"] = dir, ["GK2COOP_STEAM_ID"] = PartnerId.ToString(), ["GK2COOP_STEAM_NAME"] = "Baddy" };
                foreach (var s in settings) Environment.SetEnvironmentVariable(s.Key, s.Value);
                try { Assert.True(SteamAPI.Init()); }
                finally { foreach (var s in settings) Environment.SetEnvironmentVariable(s.Key, null); }
                try
                {
                    SteamNetConnectionInfo_t? end = null;
                    // The callback keeps the connection info once its state reaches ClosedByPeer
                    // or any later state. It only runs from RunCallbacks.
                    using var status = Callback<SteamNetConnectionStatusChangedCallback_t>.Create(c =>
                        { if (c.m_info.m_eState >= ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer) end = c.m_info; });
                    var identity = default(SteamNetworkingIdentity);
                    identity.SetSteamID(new CSteamID(HostId));
                    var conn = SteamNetworkingSockets.ConnectP2P(ref identity, 0, 0, null);
                    // Pumps Steam callbacks every 20 ms for up to 15 seconds until the status
                    // callback fills end.
                    for (var until = DateTime.UtcNow.AddSeconds(15); end == null && DateTime.UtcNow < until; Thread.Sleep(20)) SteamAPI.RunCallbacks();
                    Assert.NotNull(end);
                    // The connection ends as closed by the host, with its reason code and text,
                    // not by a timeout or a local problem.
                    Assert.Equal(ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_ClosedByPeer, end.Value.m_eState);
                    Assert.Equal(1001, end.Value.m_eEndReason);
                    Assert.Equal("You can't join this host's games.", end.Value.m_szEndDebug);
                    SteamNetworkingSockets.CloseConnection(conn, 0, null, false);
                }
                finally { SteamAPI.Shutdown(); }
                host.WaitFor($"Steam: turned away Baddy ({PartnerId}): banned.");
                // The host turns the account away before logging a connecting line.
                Assert.DoesNotContain("Steam: Baddy is connecting.", host.Output);
            }
        }

        // Friends on one Steam: Ann hosts friends only (the default) and names Bob as her friend; the other player names Ann.
        private const ulong AnnId = 76561198000000011, BobId = 76561198000000012, CidId = 76561198000000013;

        private static (Game ann, Game other) AnnHostsForFriends(int port, string name, ulong id)
        {
            var steam = Path.Combine(Path.GetTempPath(), "gk2coop-tests", Guid.NewGuid().ToString("N"));
            var ann = new Game(config: "[Player]\nName = Ann\n", env: new Dictionary<string, string>
                { ["GK2COOP_STEAM_DIR"] = steam, ["GK2COOP_STEAM_ID"] = AnnId.ToString(), ["GK2COOP_STEAM_NAME"] = "Ann", ["GK2COOP_STEAM_PORT"] = port.ToString(), ["GK2COOP_STEAM_FRIENDS"] = BobId.ToString() });
            var other = new Game(config: $"[Player]\nName = {name}\n", env: new Dictionary<string, string>
                { ["GK2COOP_STEAM_DIR"] = steam, ["GK2COOP_STEAM_ID"] = id.ToString(), ["GK2COOP_STEAM_NAME"] = name, ["GK2COOP_STEAM_FRIENDS"] = AnnId.ToString() });
            ann.WaitFor("loaded.");
            ann.Do("click New game", "wait 0.5", "key F8", "wait 0.3", "click Host this world on Steam");
            ann.WaitFor("Steam: lobby open (friends only");
            other.WaitFor("loaded.");
            // The other player waits on the co-op menu's main page, where friends who host are
            // shown.
            other.Do("key F8", "wait 0.3");
            return (ann, other);
        }

        [Fact]
        public void AFriendJoinsAFriendsOnlyGameFromFriendsHostingWithoutBeingAskedAbout()
        {
            var (ann, bob) = AnnHostsForFriends(28360, "Bob", BobId);
            using (ann) using (bob)
            {
                bob.WaitFor("Steam: 1 friend(s) in the game, 1 hosting");
                // The entry shows Day 1 and 1/4 players: Ann alone out of four.
                Assert.Contains("[Join Ann's world (Day 1, 1/4 players)]", bob.Screen("[Join Ann's world (Day 1, 1/4 players)]"));
                bob.Do("click Join Ann's world (Day 1, 1/4 players)");
                bob.WaitFor("In the host's world. Saving is off on this side.");
                ann.WaitFor("Spawned Bob's character");
                // The friend gets in without the host being asked about the join.
                Assert.DoesNotContain("asks to join", ann.Output);
            }
        }

        [Fact]
        public void SomeoneWhoNamesTheHostButIsNotHerFriendDoesNotSeeHerFriendsOnlyGame()
        {
            var (ann, cid) = AnnHostsForFriends(28361, "Cid", CidId);
            using (ann) using (cid)
            {
                // Cid names Ann, but Ann's list names only Bob, so Cid sees no friend in the game.
                cid.WaitFor("Steam: 0 friend(s) in the game, 0 hosting");
                Assert.Contains("No one right now. Steam friends show up here once they host.", cid.Show());
            }
        }

        private static void JoinFromTheList(Game host, Game partner)
        {
            // This helper needs a host config with AskFirst = Nobody, as its callers give, so the
            // join goes through without the host's answer.
            partner.WaitFor("Steam: 1 public game(s) listed.");
            partner.Do("wait 0.7", "click Join Hosty's world");
            partner.WaitFor("In the host's world. Saving is off on this side.");
            host.WaitFor("Spawned Joiny's character");
        }

        /// <summary>What the game has put on Steam, as the host's part prints it on "show" (the "[steam] " lines).</summary>
        private static List<string> Steam(Game game)
        {
            // Show makes the game print its screen. The "[steam] " lines come just before the
            // "[screen] " lines, which end with "[host] shown ". The loop starts above that last
            // marker, skips the screen lines, and collects the steam lines upward. Substring(8)
            // removes the 8-character "[steam] " prefix, and inserting at the front keeps the
            // printed order.
            game.Show();
            var all = game.Output.Split('\n');
            var i = Array.FindLastIndex(all, l => l.StartsWith("[host] shown ")) - 1;
            while (i >= 0 && all[i].StartsWith("[screen] ")) i--;
            var steam = new List<string>();
            for (; i >= 0 && all[i].StartsWith("[steam] "); i--) steam.Insert(0, all[i].Substring(8).TrimEnd());
            return steam;
        }

        /// <summary>
        /// A line like "lobby 42: k_ELobbyTypePublic, ..." splits on spaces and colons into
        /// "lobby", "42", ..., so index 1 is the id. Single throws unless exactly one such line
        /// exists.
        /// </summary>
        private static string Lobby(List<string> steam) => steam.Single(l => l.StartsWith("lobby ") && !l.StartsWith("lobby data ")).Split(' ', ':')[1];

        /// <summary>
        /// "lobby data gk2coop_max = 3" gives "3". Single throws if the key is missing or repeated.
        /// </summary>
        private static string Data(List<string> steam, string key) =>
            steam.Single(l => l.StartsWith($"lobby data {key} =")).Substring($"lobby data {key} =".Length).Trim();
    }
}
