/*
 * Runs a host and a partner as two separate game processes, each with its own config built by
 * Config, and drives both through typed commands to check who gets into the host's world and when.
 * Each test brings the host up first, from the menu or through HostThisWorld, then has the partner
 * join. It reads the outcome from lines both games print, waited for in order with WaitFor. The
 * tests cover the lobby, a clashing name, the password, the host asking first, the chat rate limit
 * and the guest build rule. Each test uses a port of its own, so tests of other classes running at
 * the same time never bind the same one.
 */
using System.Linq;
using Xunit;
using static GK2Coop.Tests.JoinByIpTests;

namespace GK2Coop.Tests
{
    /// <summary>Who gets into the host's world, and when: the lobby, names, the password, asking first.</summary>
    public class AdmissionTests
    {
        /// <summary>
        /// Appended to Config's text, this opens a [Hosting] section, so any line added after it,
        /// such as a Password, lands in that section too.
        /// </summary>
        private const string NoAsking = "[Hosting]\nAskFirst = Nobody\n";

        /// <summary>The partner opens the co-op menu in the main menu and clicks Join, as typed so far.</summary>
        private static void ClickJoin(Game partner, string password = null)
        {
            // Waits for the main menu before clicking. The password field is clicked only when a
            // password is given, so ClickJoin(partner) joins with the field untouched.
            partner.WaitFor("loaded.");
            partner.Do("click Co-op", "wait 0.3");
            if (password != null) partner.Do("click Password (only if the host has one)", "type " + password);
            partner.Do("click Join");
        }

        [Fact]
        public void HostingFromTheMenuKeepsThePartnerInTheLobbyUntilTheHostLoadsAWorld()
        {
            // The host doesn't ask first, so the partner waits only for a world, not for approval.
            using var host = new Game(config: Config("Hosty", 27820, NoAsking));
            using var partner = new Game(config: Config("Joiny", 27820));
            host.WaitFor("loaded.");
            // Hosting starts from the main menu, before any world is loaded.
            host.Do("click Co-op", "wait 0.3", "click Host from here");
            host.WaitFor("Hosting on port 27820 from the menu.");
            ClickJoin(partner);
            partner.WaitFor("In Hosty's lobby. You'll join as soon as they start the game.");
            host.WaitFor("Joiny is waiting in the lobby.");
            // Two seconds in the lobby with nothing received shows that the partner gets no world
            // until the host loads one.
            partner.Do("wait 2");
            Assert.DoesNotContain("Received the host's world", partner.Output);

            // Closing the co-op menu frees the main menu's New game button; starting that world is
            // what sends it to the waiting partner.
            host.Do("click Close", "wait 0.2", "click New game");
            partner.WaitFor("Received the host's world");
            partner.WaitFor("In the host's world. Saving is off on this side.");
            partner.WaitFor("Spawned Hosty's character");
        }

        [Fact]
        public void ASecondPlayerWithTheHostsNameIsTurnedAway()
        {
            using var host = new Game(config: Config("Hosty", 27821, NoAsking));
            // The name differs from the host's only in case, and the refusal quoting 'hosty' shows
            // that names clash regardless of case.
            using var partner = new Game(config: Config("hosty", 27821));
            HostThisWorld(host, 27821);
            ClickJoin(partner);
            partner.WaitFor("The host turned you away: someone called 'hosty' is already playing");
            host.WaitFor("Rejected client");
            Assert.DoesNotContain("Received the host's world", partner.Output);
        }

        [Fact]
        public void AWrongPasswordIsTurnedAwayAndTheRightOneLetIn()
        {
            // Because it follows NoAsking, the Password line falls in the [Hosting] section.
            using var host = new Game(config: Config("Hosty", 27822, NoAsking + "Password = sesame\n"));
            using var partner = new Game(config: Config("Joiny", 27822));
            HostThisWorld(host, 27822);
            ClickJoin(partner, "barley");
            partner.WaitFor("The host turned you away: wrong password");
            // Waiting for the menu buttons to come back makes sure the refusal has been handled
            // before the password is typed again.
            partner.WaitFor("Gave the main menu's game buttons back.");

            // The co-op menu stays open with the refusal; the player types the password again.
            partner.Do("wait 0.5");
            // Show returns whole screen lines, so this checks for a line that is exactly the
            // refusal, still shown in the open menu.
            Assert.Contains("The host turned you away: wrong password", partner.Show());
            // The field is clicked by the text it now shows. Six Backspace presses, one per
            // character of barley, empty it before the right password is typed.
            partner.Do("click barley");
            partner.Do(Enumerable.Repeat("key Backspace", "barley".Length).ToArray());
            partner.Do("type sesame", "click Join");
            partner.WaitFor("Received the host's world");
            host.WaitFor("Hosting. Joiny is in your world.");
        }

        [Fact]
        public void AfterAWrongPasswordASecondTryByClickingJoinGetsIn()
        {
            using var host = new Game(config: Config("Hosty", 28340, NoAsking + "Password = rose\n"));
            using var partner = new Game(config: Config("Joiny", 28340));
            HostThisWorld(host, 28340);
            ClickJoin(partner, "tulip");
            partner.WaitFor("The host turned you away: wrong password");
            // The stopped network marks the first attempt as torn down, so the next Join starts a
            // fresh one.
            partner.WaitFor("Network stopped");

            // Clicking Join took the keyboard off the password field, so the menu is drawn again and the field,
            // clicked again, takes the new password in place of the old.
            partner.Screen("[Join]");
            partner.Do("click Password (only if the host has one)", "type rose", "click Join");
            partner.WaitFor("Received the host's world");
        }

        [Fact]
        public void AskingFirstTheHostTurnsAPlayerAwayThenLetsThemIn()
        {
            // Here the host asks about everyone, so the partner is held until the host answers in
            // its dialog.
            using var host = new Game(config: Config("Hosty", 27823, "[Hosting]\nAskFirst = Everyone\n"));
            using var partner = new Game(config: Config("Joiny", 27823));
            HostThisWorld(host, 27823);
            ClickJoin(partner);
            partner.WaitFor("Waiting for Hosty to let you in...");
            host.WaitFor("Joiny asks to join");
            // The half-second wait lets the dialog be drawn before the screen is read; Asking to
            // join must be a whole screen line.
            host.Do("wait 0.5");
            var screen = host.Show();
            Assert.Contains("Asking to join", screen);
            host.Do("click Turn away");
            partner.WaitFor("The host turned you away: the host said no");
            partner.WaitFor("Gave the main menu's game buttons back.");

            // The co-op menu is still open after the refusal, so clicking Join again sends a new
            // request, which the host sees as a second ask.
            partner.Do("wait 0.5", "click Join");
            host.WaitFor("Joiny asks to join");
            host.Do("wait 0.5", "click Let in");
            partner.WaitFor("Received the host's world");
            host.WaitFor("Hosting. Joiny is in your world.");
        }

        /// <summary>The partner types chat lines one after another.</summary>
        private static void Say(Game partner, int from, int to)
        {
            // The range is inclusive, so Say(partner, 10, 10) sends a single line. Each line opens
            // chat with Return, types, and sends with a second Return, with 0.3 s of waits around
            // it.
            for (var i = from; i <= to; i++)
                partner.Do("key Return", "wait 0.2", "type line " + i, "key Return", "wait 0.1");
        }

        [Fact]
        public void ThePartnersNinthChatLineInTenSecondsIsDroppedAndTheNextTenSecondsLetLinesThrough()
        {
            using var host = new Game(config: Config("Hosty", 27824, NoAsking));
            using var partner = new Game(config: Config("Joiny", 27824));
            HostThisWorld(host, 27824);
            Join(partner);
            host.WaitFor("Spawned Joiny's character");
            Say(partner, 1, 9);
            host.WaitFor("Message from Joiny: line 8");
            host.WaitFor("Joiny sent chat lines more than 8 times in 10 s");
            partner.Do("wait 15");
            Say(partner, 10, 10);
            host.WaitFor("Message from Joiny: line 10");
            Assert.DoesNotContain("Message from Joiny: line 9", host.Output);
        }

        [Fact]
        public void WithSanityLimitsOffEveryChatLinePasses()
        {
            // SanityLimits = false lands in [Hosting] after NoAsking. Twelve lines, more than the
            // eight allowed per window, must all arrive with no refusal printed anywhere.
            using var host = new Game(config: Config("Hosty", 27825, NoAsking + "SanityLimits = false\n"));
            using var partner = new Game(config: Config("Joiny", 27825));
            HostThisWorld(host, 27825);
            Join(partner);
            host.WaitFor("Spawned Joiny's character");
            Say(partner, 1, 12);
            host.WaitFor("Message from Joiny: line 12");
            Assert.DoesNotContain("refused", host.Output);
        }

        [Fact]
        public void AGuestMayBuildButNotTakeDownUntilTheHostTrustsThem()
        {
            // BuildNotTake lets a guest who isn't trusted place buildings but not take them down.
            using var host = new Game(config: Config("Hosty", 27826, NoAsking + "NonFriendsMay = BuildNotTake\n"));
            using var partner = new Game(config: Config("Joiny", 27826));
            HostThisWorld(host, 27826);
            Join(partner);
            host.WaitFor("Spawned Joiny's character");
            // Waits for the partner's join to settle before it starts building.
            partner.WaitFor("Join fix done");
            // N then Space places a fence, which the host logs as a world Add from client 1.
            partner.Do("key N", "wait 0.1", "key Space");
            host.WaitFor("Client 1 sent world Add for fence ");
            // X tries to take the building down, which the host refuses while Joiny is only a
            // guest.
            partner.Do("wait 0.5", "key X");
            host.WaitFor("Joiny took down a building, which the host lets only friends do: refused.");

            // Trusted from the players list in the host's co-op menu (still open), the guest may take down.
            host.Do("wait 0.5", "click Trust");
            host.WaitFor("Joiny is trusted for this session");
            partner.Do("wait 1", "key X");
            host.WaitFor("Client 1 sent world Remove for ");
            // The wait gives a second refusal time to print if the trust had not taken effect;
            // exactly one refusal line may appear in the host's output.
            host.Do("wait 1");
            Assert.Single(host.Output.Split('\n'), l => l.Contains("lets only friends do"));
        }
    }
}
