using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GK2Coop.Tests
{
    // Steam is the plugin's default way to connect. The Steam stand-in lives in one process with one
    // signed-in user, so each test is one player's side on it.
    public class SteamTests
    {
        private const ulong Banned = 76561198000000002;

        [Fact]
        public void HostingOnSteamPutsTheSettingsInTheLobbyInvitesAndStopHostingClosesIt()
        {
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
            Assert.Equal("1", Data(steam, "gk2coop_lock"));
            Assert.Equal("1", Data(steam, "gk2coop_ask"));
            Assert.Matches(@"^Day [1-9]\d*$", Data(steam, "gk2coop_world"));
            Assert.Equal("76561198000000001", Data(steam, "gk2coop_host"));
            Assert.Equal("1.0.0", Data(steam, "gk2coop_game"));
            Assert.Equal(HostRules.BanToken(Data(steam, "gk2coop_salt"), Banned), Data(steam, "gk2coop_bans"));
            Assert.Contains($"rich presence gk2coop_lobby = {lobby}", steam);

            host.Do("wait 0.3", "click Invite Steam friends");
            Assert.Contains($"overlay opened: InviteDialog {lobby}", Steam(host));

            host.Do("click Stop hosting", "wait 0.2", "click btn_ok");
            host.WaitFor("Steam: left the lobby.");
            Assert.DoesNotContain(Steam(host), l => l.StartsWith("lobby") || l.StartsWith("rich presence"));
        }

        [Fact]
        public void ANewUserHostsUnderTheirSteamNameAndChangesApplyWhileHosting()
        {
            using var game = new Game(env: new Dictionary<string, string> { ["GK2COOP_STEAM_NAME"] = "Stella", ["GK2COOP_STEAM_ID"] = "76561198000000077" });
            game.WaitFor("loaded.");
            game.Do("key F8", "wait 0.3", "click Host from here");
            game.WaitFor("Steam: lobby open (friends only, up to 4 players).");
            var steam = Steam(game);
            Assert.Contains($"lobby {Lobby(steam)}: k_ELobbyTypeFriendsOnly, up to 4, 1 member(s)", steam);
            Assert.Equal("Stella's world", Data(steam, "gk2coop_title"));
            Assert.Equal("Starting a game", Data(steam, "gk2coop_world"));
            Assert.Equal("76561198000000077", Data(steam, "gk2coop_host"));
            Assert.Equal("0", Data(steam, "gk2coop_lock"));
            Assert.Equal("0", Data(steam, "gk2coop_ask"));
            Assert.Equal("", Data(steam, "gk2coop_bans"));

            // Invite only, while hosting: a private lobby, kept out of rich presence.
            game.Do("click Hosting options", "wait 0.3", "click Who can join");
            game.WaitFor("Steam: your game is invite only now.");
            var invite = Steam(game);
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
            host.Do("type   hello pad ");
            host.WaitFor("Message from Hosty: hello pad");
            host.Do("wait 0.3");
            Assert.Contains("Hosty: hello pad", host.Show());
        }

        /// <summary>What the game has put on Steam, as the host's part prints it on "show" (the "[steam] " lines).</summary>
        private static List<string> Steam(Game game)
        {
            game.Show();
            var all = game.Output.Split('\n');
            var i = Array.FindLastIndex(all, l => l.StartsWith("[host] shown ")) - 1;
            while (i >= 0 && all[i].StartsWith("[screen] ")) i--;
            var steam = new List<string>();
            for (; i >= 0 && all[i].StartsWith("[steam] "); i--) steam.Insert(0, all[i].Substring(8).TrimEnd());
            return steam;
        }

        private static string Lobby(List<string> steam) => steam.Single(l => l.StartsWith("lobby ") && !l.StartsWith("lobby data ")).Split(' ', ':')[1];

        private static string Data(List<string> steam, string key) =>
            steam.Single(l => l.StartsWith($"lobby data {key} =")).Substring($"lobby data {key} =".Length).Trim();
    }
}
