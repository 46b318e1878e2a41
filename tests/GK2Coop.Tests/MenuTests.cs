/*
 * Drives the co-op and settings menus of one or two game processes with typed clicks and keys. It
 * then checks the effects on the screen, in printed lines, and in the config file written on quit.
 * Settings tests round-trip every switch through the file and through a fresh game on the same
 * folder. Host-and-partner tests cover trusting, removing, approving mods, teleports, looks and
 * the plain F8 window. One test pauses the partner's process with the system kill command to act
 * as a game that hangs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using static GK2Coop.Tests.JoinByIpTests;

namespace GK2Coop.Tests
{
    /// <summary>The co-op menu's own jobs: settings, the players list, bans, mods, teleports, the look.</summary>
    public class MenuTests
    {
        /// <summary>
        /// Starts a [Hosting] section in which the host doesn't ask before letting a partner in;
        /// further hosting lines may follow it.
        /// </summary>
        private const string NoAsking = "[Hosting]\nAskFirst = Nobody\n";

        /// <summary>Each settings switch (its header steps it back one), the config line that follows and the value shown.</summary>
        private static readonly (string Header, string Line, string Shown)[] Switches =
        {
            ("Connect through", "ConnectVia = IP", "IP address"),
            ("Rejoin where I left", "ReturnToSavedSpot = false", "ui_off"),
            ("Who can join", "WhoCanJoin = InviteOnly", "Invite only"),
            ("Players", "MaxPlayers = 3", "3"),
            ("Ask me first", "AskFirst = Nobody", "Off"),
            ("Other mods", "OtherMods = None", "None"),
            ("Non-friends may", "NonFriendsMay = LookOnly", "Only look"),
            ("Sanity limits", "SanityLimits = false", "ui_off"),
            ("Back up my save", "BackUpSave = Never", "Never"),
            ("Players may teleport", "PlayersMayTeleport = Nobody", "Nobody"),
            ("Activity in chat", "ActivityInChat = Off", "Off"),
            ("New partners start with", "NewPartnerStartsWith = StarterKit", "The starter kit"),
            ("Day length", "DayLength = 3", "3 times"),
            ("Story talks need everyone", "RequireBothPlayers = true", "ui_on"),
            ("Share my speech bubbles", "MirrorSpeech = false", "ui_off"),
            ("Watch the host's scenes", "WatchHostScenes = false", "ui_off"),
            ("When near the host", "WatchNearbyInPlace = false", "Take their place"),
            ("Chat", "Enabled = false", "ui_off"),
            ("Messages over heads", "OverHeads = false", "ui_off"),
            ("Chat fades after", "FadeAfter = 5", "5 s"),
            ("When faded", "WhenFaded = Faint", "Faint"),
            ("Story in chat", "StoryLines = Choices", "Choices"),
            ("Detailed logs", "VerboseLogging = false", "ui_off"),
        };

        [Fact]
        public void EverySettingsSwitchAndFieldWritesItsSettingAndReadsItBack()
        {
            string dir;
            // The old game name and password are set so that their fields can be clicked by the
            // text they show.
            using (var game = new Game(config: "[Hosting]\nGameName = Old world\nPassword = oldpw\n"))
            {
                game.WaitFor("loaded.");
                // F9 opens the settings page directly.
                game.Do("key F9", "wait 0.3");
                // One click on every header, sent in a single batch, moves each switch one step to
                // the value in its row.
                game.Do(Switches.Select(s => "click " + s.Header).ToArray());
                // The test expects clicking a field and typing to replace what it held, as the
                // file check after quitting shows.
                game.Do("wait 0.6", "click Old world", "type New world", "click oldpw", "type newpw", "wait 0.3");
                // Quit waits for the process to end, so the config is read only after the game has
                // written it.
                game.Quit();
                dir = game.Dir;
                var file = File.ReadAllText(game.ConfigFile);
                foreach (var s in Switches)
                    Assert.Contains(s.Line + "\n", file.Replace("\r", ""));
                Assert.Contains("GameName = New world", file);
                Assert.Contains("Password = newpw", file);
            }
            // No config is passed, so the new game reads the file that the first one wrote in the
            // same folder.
            using var again = new Game(dir);
            again.WaitFor("loaded.");
            again.Do("key F9", "wait 0.5");
            var screen = again.Show();
            foreach (var s in Switches)
                Assert.Equal((s.Header, s.Shown), (s.Header, screen[screen.IndexOf("[" + s.Header + "]") + 1]));
            // The game name field shows as a line reading field: followed by its text.
            Assert.Contains("field: New world", screen);
        }

        [Fact]
        public void DayLengthPlayersAndMarkerScaleOutOfRangeAreClamped()
        {
            // Each value lies outside its range: 20 players, a day half the normal length, and a
            // marker scale of 5.
            using var game = new Game(config: "[Hosting]\nMaxPlayers = 20\n[World]\nDayLength = 0.5\n[UI]\nMapMarkerScale = 5\n");
            game.WaitFor("loaded.");
            game.Do("key F9", "wait 0.5");
            var screen = game.Show();
            // The screen is captured before quitting, and the file is read afterwards, once the
            // clamped values have been written.
            game.Quit();
            // The clamps: 20 players becomes 8, DayLength 0.5 becomes 1 (shown as As the game),
            // and MapMarkerScale 5 becomes 1.
            Assert.Equal("8", screen[screen.IndexOf("[Players]") + 1]);
            Assert.Equal("As the game", screen[screen.IndexOf("[Day length]") + 1]);
            var file = File.ReadAllText(game.ConfigFile);
            Assert.Contains("MaxPlayers = 8", file);
            Assert.Contains("DayLength = 1", file);
            Assert.Contains("MapMarkerScale = 1", file);
        }

        [Fact]
        public void TheHostTrustsAGuestAndTakesTheTrustBack()
        {
            using var host = new Game(config: Config("Hosty", 27840, NoAsking + "NonFriendsMay = BuildNotTake\n"));
            using var partner = new Game(config: Config("Joiny", 27840));
            HostThisWorld(host, 27840);
            Join(partner);
            host.WaitFor("Spawned Joiny's character");
            host.Do("wait 0.6");
            // Before trust, the partner's line in the players list ends with ", guest".
            Assert.Contains(host.Show(), l => l.EndsWith(", guest"));
            host.Do("click Trust");
            host.WaitFor("Joiny is trusted for this session: they may do what a friend may.");
            // The wait lets the menu be drawn again with the Trust button now reading Untrust.
            host.Do("wait 0.8");
            var screen = host.Show();
            Assert.Contains("[Untrust]", screen);
            Assert.DoesNotContain(screen, l => l.EndsWith(", guest"));
            host.Do("click Untrust");
            host.WaitFor("Joiny isn't trusted any more");
        }

        [Fact]
        public void TheHostRemovesAPartnerWhoGoesBackToTheMainMenu()
        {
            using var host = new Game(config: Config("Hosty", 27841, NoAsking));
            using var partner = new Game(config: Config("Joiny", 27841));
            HostThisWorld(host, 27841);
            Join(partner);
            host.WaitFor("Spawned Joiny's character");
            // btn_ok confirms the removal dialog that Remove opens.
            host.Do("wait 0.6", "click Remove", "wait 0.3", "click btn_ok");
            host.WaitFor("Removing Joiny from the world.");
            partner.WaitFor("Hosty removed us from their world: leaving.");
            partner.WaitFor("Returning to the main menu.");
            host.WaitFor("Joiny left. Still hosting.");
            // With no forced-disconnect line, the partner must have left on its own.
            Assert.DoesNotContain("didn't leave when removed", host.Output);
        }

        [Fact]
        public void APartnerWhoDoesntLeaveWhenRemovedIsDisconnectedAfterFourSeconds()
        {
            using var host = new Game(config: Config("Hosty", 27842, NoAsking));
            using var partner = new Game(config: Config("Joiny", 27842));
            HostThisWorld(host, 27842);
            Join(partner);
            host.WaitFor("Spawned Joiny's character");
            host.Do("wait 0.6");
            // The partner's game hangs: it gets the removal but can't act on it.
            Signal(partner, "STOP");
            // The CONT in finally resumes the partner so it can be killed and disposed whether or
            // not the checks pass.
            try
            {
                host.Do("click Remove", "wait 0.3", "click btn_ok");
                // The time is taken as soon as the clicks are sent, so the gap until the forced
                // disconnect covers the host's whole wait.
                var asked = DateTime.UtcNow;
                host.WaitFor("Removing Joiny from the world.");
                host.WaitFor("Joiny didn't leave when removed: disconnecting them.");
                // More than 3.5 s must pass; that is half a second short of the four seconds in
                // the test's name, as slack for timing between processes.
                Assert.True(DateTime.UtcNow - asked > TimeSpan.FromSeconds(3.5));
                host.WaitFor("Joiny left. Still hosting.");
            }
            finally { Signal(partner, "CONT"); }
        }

        [Fact]
        public void UnbanOnTheBansPageTakesThePlayerOffTheList()
        {
            // One ban entry is set in the config, so the settings page shows a count of 1 on its
            // button.
            using var game = new Game(config: "[Hosting]\nBanned = 76561198000000042=Griefer\n");
            game.WaitFor("loaded.");
            game.Do("key F9", "wait 0.3", "click Banned players (1)", "wait 0.3");
            Assert.Contains("Griefer", game.Show());
            game.Do("click Unban");
            game.WaitFor("Unbanned 76561198000000042.");
            game.Do("wait 0.6");
            Assert.Contains("Banned (0)", game.Show());
            game.Quit();
            // An empty ban list is written as a bare Banned = line.
            Assert.Contains("Banned = \n", File.ReadAllText(game.ConfigFile).Replace("\r", ""));
        }

        // The Approved rule's refusal is the same ModCheck.Problem path as the mod check at join
        // (covered in depth with SameAsMine and None by the mod check tests); here it is driven
        // from the Mods page.
        [Fact]
        public void ApprovingAPartnersModOnTheModsPageLetsThemInAndUnapprovingTakesItBack()
        {
            // Approved lets partners in only with mods the host has approved, and none are
            // approved yet.
            using var host = new Game(config: Config("Hosty", 27843, NoAsking + "OtherMods = Approved\n"));
            // The partner runs with one extra mod, which the refusal names as Beta 2.0.
            using var partner = new Game(config: Config("Joiny", 27843), mods: new[] { "com.test.beta=Beta=2.0" });
            HostThisWorld(host, 27843);
            partner.WaitFor("loaded.");
            partner.Do("click Co-op", "wait 0.3", "click Join");
            partner.WaitFor("The host turned you away: this world allows only the host's approved mods: turn off Beta 2.0");

            // The Mods page button shows counts, here none of the host's own and none approved.
            host.Do("key F9", "wait 0.3", "click Mods (0 yours, 0 approved)", "wait 0.3");
            Assert.Contains("Beta", host.Show());
            host.Do("click Approve");
            host.WaitFor("Beta 2.0 is approved for your games.");
            // Waiting for the buttons to come back makes sure the refusal has been handled before
            // the retry.
            partner.WaitFor("Gave the main menu's game buttons back.");
            partner.Do("wait 0.5");
            // If the refusal left the co-op menu closed, F8 opens it again so Join can be clicked.
            if (!partner.Show().Contains("[Join]")) partner.Do("key F8", "wait 0.3");
            partner.Do("click Join");
            partner.WaitFor("Received the host's world");
            host.WaitFor("Hosting. Joiny is in your world.");

            host.Do("wait 0.6", "click Unapprove");
            host.WaitFor("Beta 2.0 is no longer approved for your games.");
            host.Quit();
            // Unapproving empties the approved list, which is written as a bare ApprovedMods =
            // line.
            Assert.Contains("ApprovedMods = \n", File.ReadAllText(host.ConfigFile).Replace("\r", ""));
        }

        [Fact]
        public void TheHostBringsEveryoneBringsOneHereAndGoesToThem()
        {
            using var host = new Game(config: Config("Hosty", 27844, NoAsking));
            using var partner = new Game(config: Config("Joiny", 27844));
            HostThisWorld(host, 27844);
            Join(partner);
            host.WaitFor("Spawned Joiny's character");
            // The partner moves away from the host, so being brought is a real move.
            partner.Do("key D", "key D", "key D");
            host.Do("wait 0.6", "click Bring everyone here");
            partner.WaitFor("brought by the host.");
            // The partner moves again, so the single-player Bring here also has distance to cover.
            partner.Do("key D", "key D");
            host.Do("wait 0.3", "click Bring here");
            partner.WaitFor("brought by the host.");
            // Go to sends the host to the partner, whose location is named in the printed line.
            host.Do("wait 0.3", "click Go to");
            host.WaitFor("Going to Joiny in 'main'");
        }

        [Fact]
        public void APartnersGoToFollowsWhomTheHostLetsTeleport()
        {
            using var host = new Game(config: Config("Hosty", 27845, NoAsking));
            using var partner = new Game(config: Config("Joiny", 27845));
            HostThisWorld(host, 27845);
            Join(partner);
            host.WaitFor("Spawned Joiny's character");
            // Before the rule is changed, the partner's Go to is granted: the host sends Joiny,
            // and the partner confirms that it asked for this.
            partner.Do("wait 0.5", "key F8", "wait 0.5", "click Go to");
            host.WaitFor("Sending Joiny to ");
            partner.WaitFor(", as we asked.");

            // Everyone → Nobody → Friends only, on the host's settings page; over IP no one is a friend.
            host.Do("key F9", "wait 0.3", "click Players may teleport");
            // After one click the rule is Nobody, and the host's refusal reaches the partner as a
            // notice.
            partner.Do("wait 0.5", "key F8", "wait 0.5", "click Go to");
            partner.WaitFor("Notice from the host: The host doesn't let players teleport in this world.");
            // A second click sets Friends only, which still refuses the partner, because over IP
            // no one is a friend.
            host.Do("click Players may teleport");
            partner.Do("wait 0.3", "click Go to");
            partner.WaitFor("Notice from the host: The host only lets their friends teleport in this world.");
        }

        [Fact]
        public void UnstuckInThePauseMenuAsksAndThenTakesYouHome()
        {
            using var game = new Game();
            game.WaitFor("loaded.");
            // Escape opens the pause menu in the new world; Unstuck asks for confirmation before
            // it acts.
            game.Do("click New game", "wait 0.5", "key Escape", "wait 0.3", "click Unstuck", "wait 0.3");
            Assert.Contains("Go home to the bed in your house? Use it if you're stuck or fell through the map.", game.Show());
            // btn_ok confirms and M opens the map, where the printed position of the player icon
            // must match the home spot the test expects.
            game.Do("click btn_ok", "wait 0.3", "key M", "wait 0.3");
            Assert.Contains(game.Show(), l => l.StartsWith("PlayerIcon at (4") && l.Contains(", 6"));
        }

        [Fact]
        public void ABroughtPartnerLandsBesideTheHostAndInTheIntroUnstuckTakesTheHostWhereItLastStood()
        {
            // With this variable the host runs the intro, where Unstuck returns the player to
            // where it last stood rather than to a bed.
            var intro = new System.Collections.Generic.Dictionary<string, string> { ["GK2COOP_GAME_INTRO"] = "1" };
            var (host, partner) = SyncWorldTests.Connected(28342, hostEnv: intro);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // Three steps move the partner off the host, so Bring here has to move it.
                for (var i = 0; i < 3; i++) partner.Do("key D", "wait 0.1");
                host.Do("wait 0.6", "click Bring here");
                // The host stands at the start: the partner comes down on the ground a step to its side.
                partner.WaitFor("Teleporting to 'main' at (0.90, 0.00, 0.00) (light 'outdoor'), brought by the host.");

                // Two steps west the host stood on the ground last: in the intro Unstuck takes it back there.
                host.Do("click Close", "key A", "wait 0.1", "key A", "wait 1", "key Escape", "wait 0.3", "click Unstuck", "wait 0.3");
                // In the intro, the confirmation offers to go back rather than to go home.
                Assert.Contains("Go back where you last stood? Use it if you're stuck or fell through the map.", host.Show());
                host.Do("click btn_ok", "wait 0.3", "key M", "wait 0.3");
                var screen = host.Show();
                // The host has already stood somewhere, so there is a place to go back to, and the
                // map icon shows the host two steps west of the start.
                Assert.DoesNotContain("There's nowhere to take you back to yet.", screen);
                Assert.Contains(screen, l => l.StartsWith("PlayerIcon at (-2.00, 0.00)"));
            }
        }

        [Fact]
        public void ChangeMyLookReachesTheOtherPlayer()
        {
            using var host = new Game(config: Config("Hosty", 27846, NoAsking));
            using var partner = new Game(config: Config("Joiny", 27846));
            HostThisWorld(host, 27846);
            Join(partner);
            host.WaitFor("Spawned Joiny's character");
            // Next body changes the look and Apply sends it; the host sees the change as player
            // info from Joiny.
            partner.Do("wait 0.5", "key F8", "wait 0.5", "click Change my look", "wait 0.3", "click Next body", "click Apply");
            partner.WaitFor("Applied a new look from the customization window.");
            partner.WaitFor("Our look changed; sending it to everyone.");
            host.WaitFor("Player info from Joiny");
        }

        [Fact]
        public void WithoutTheGamesBugReportWindowF8OpensThePlainWindowThatHostsJoinsListsSaysAndDisconnects()
        {
            // Both games run without the game's bug report window, so F8 builds the plain co-op
            // window instead.
            var plain = new System.Collections.Generic.Dictionary<string, string> { ["GK2COOP_GAME_NO_BUG_REPORT"] = "1" };
            using var host = new Game(config: Config("Hosty", 27847, NoAsking), env: plain);
            using var partner = new Game(config: Config("Joiny", 27847), env: plain);
            host.WaitFor("loaded.");
            host.Do("click New game", "wait 0.5", "key F8", "wait 0.3");
            host.WaitFor("The game has no bug report window here to make the co-op menu from.");
            host.Do("click Host this world");
            host.WaitFor("Hosting on port 27847");
            partner.WaitFor("loaded.");
            // From the main menu, F8 opens the same plain window, whose Join connects by IP.
            partner.Do("key F8", "wait 0.3", "click Join");
            partner.WaitFor("Spawned Hosty's character");
            host.WaitFor("Spawned Joiny's character");
            host.Do("wait 1");
            // The plain window lists each partner with their distance from the host.
            Assert.Contains(host.Show(), l => l.StartsWith("Joiny: ") && l.Contains(" m away"));
            // Joining closed the partner's window; F8 opens it again in the host's world.
            partner.Do("key F8", "wait 0.5", "type hello plainly", "click Send");
            host.WaitFor("Message from Joiny: hello plainly");
            // Disconnect in the plain window makes the partner leave while the host keeps hosting.
            partner.Do("click Disconnect");
            host.WaitFor("Joiny left. Still hosting.");
        }

        /// <summary>Stops or continues the game's process, as a game that hangs and comes back.</summary>
        private static void Signal(Game game, string signal)
        {
            // Reads Game's private process field by reflection, because Game doesn't expose it.
            var process = (Process)typeof(Game).GetField("process", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game);
            // Runs the system kill command with -STOP or -CONT on that process id and waits for it
            // to finish, so the game is paused or resumed before the test goes on; this needs a
            // platform with that command.
            Process.Start("kill", $"-{signal} {process.Id}").WaitForExit();
        }
    }
}
