/*
 * Shared helpers build each game's config, bring a host up, and bring a partner in by IP. The
 * tests here use them for a full join, chat and leave, the host's typing bubble, the host
 * stopping, and refused hosting and joining. Every step is a command typed into a game process,
 * with outcomes read from its printed lines in order.
 */
using System.IO;
using Xunit;

namespace GK2Coop.Tests
{
    public class JoinByIpTests
    {
        /// <summary>
        /// For example, Config("Joiny", 27822) gives [Network] with ConnectVia = IP and Port =
        /// 27822, then [Player] with Name = Joiny. Extra text goes after the name, so it needs its
        /// own section header to land anywhere else.
        /// </summary>
        internal static string Config(string name, int port, string more = "") =>
            $"[Network]\nConnectVia = IP\nPort = {port}\n[Player]\nName = {name}\n{more}";

        /// <summary>The host loads a new world and hosts it by IP from the co-op menu.</summary>
        internal static void HostThisWorld(Game host, int port)
        {
            host.WaitFor("loaded.");
            // F8 opens the co-op menu once New game has loaded a world; the helper returns only
            // when the host prints that it is hosting on the given port.
            host.Do("click New game", "wait 0.5", "key F8", "wait 0.3", "click Host this world");
            host.WaitFor($"Hosting on port {port}");
        }

        /// <summary>The partner joins from the main menu and comes into the host's world.</summary>
        internal static void Join(Game partner, string host = "Hosty")
        {
            partner.WaitFor("loaded.");
            // The helper returns once the world has arrived, saving is off on the partner's side,
            // and the host's character is spawned.
            partner.Do("click Co-op", "wait 0.3", "click Join");
            partner.WaitFor("Received the host's world");
            partner.WaitFor("In the host's world. Saving is off on this side.");
            partner.WaitFor($"Spawned {host}'s character");
        }

        [Fact]
        public void APartnerJoinsGetsTheWorldChatsBothWaysAndLeaves()
        {
            using var host = new Game(config: Config("Hosty", 27801, "[Hosting]\nAskFirst = Nobody\n"));
            using var partner = new Game(config: Config("Joiny", 27801));
            HostThisWorld(host, 27801);
            Join(partner);
            host.WaitFor("Hosting. Joiny is in your world.");
            host.WaitFor("Spawned Joiny's character");
            host.Do("wait 1");
            // Show gives whole screen lines, so the host's co-op menu must have a line that is
            // just Joiny.
            Assert.Contains("Joiny", host.Show());

            host.Do("click Close", "key Return", "wait 0.2", "type hello there", "key Return");
            partner.WaitFor("Message from Hosty: hello there");
            // A blank line isn't sent; the next line is.
            partner.Do("key Return", "wait 0.2", "type    ", "key Return", "wait 0.2",
                       "key Return", "wait 0.2", "type   hi back  ", "key Return");
            // WaitFor returns the first new line from Joiny, so this also proves the blank line
            // sent nothing. The text must end exactly with hi back, so the spaces around it were
            // trimmed.
            Assert.EndsWith("Message from Joiny: hi back", host.WaitFor("Message from Joiny:"));

            partner.Do("key F8", "wait 0.3", "click Leave");
            partner.WaitFor("Returning to the main menu.");
            host.WaitFor("Partner characters kept for the host's next save (Joiny left): Joiny.");
            host.WaitFor("Joiny left. Still hosting.");
        }

        [Fact]
        public void TheHostsTypingBubbleLeavesThePartnersScreenWhenTheHostStopsTyping()
        {
            var (host, partner) = SyncWorldTests.Connected(28321);
            // The using statements dispose both games however the test ends.
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                host.Do("click Close", "key Return");
                // Opening chat on the host shows a typing bubble on the partner; Screen keeps
                // looking for about ten seconds until a line is exactly the dots.
                Assert.Contains("...", partner.Screen("..."));
                host.Do("key Escape");
                var screen = partner.Show();
                // After Escape the bubble may take a moment to leave, so the screen is read again
                // every half second, up to twenty times.
                for (var i = 0; i < 20 && screen.Contains("..."); i++)
                {
                    partner.Do("wait 0.5");
                    screen = partner.Show();
                }
                Assert.DoesNotContain("...", screen);
            }
        }

        [Fact]
        public void ThePartnerSeesTheHostStop()
        {
            using var host = new Game(config: Config("Hosty", 27802, "[Hosting]\nAskFirst = Nobody\n"));
            using var partner = new Game(config: Config("Joiny", 27802));
            HostThisWorld(host, 27802);
            Join(partner);
            // btn_ok confirms the dialog that Stop hosting opens.
            host.Do("click Stop hosting", "wait 0.2", "click btn_ok");
            partner.WaitFor("Returning to the main menu.");
            partner.Do("wait 0.5");
            Assert.Contains("The host disconnected.", string.Join("\n", partner.Show()));
        }

        [Fact]
        public void RefusalsOfHostingAndJoining()
        {
            // Without Steam running, as a nameless player would otherwise go by their Steam name.
            using (var nameless = new Game(config: Config("", 27803), env: new System.Collections.Generic.Dictionary<string, string> { ["GK2COOP_STEAM_RUNNING"] = "0" }))
            {
                HostAttempt(nameless);
                // A player with an empty name can't host; the screen lines are joined so the
                // complaint can be found as a substring.
                Assert.Contains("Enter your name first.", string.Join("\n", nameless.Show()));
            }
            using var game = new Game(config: Config("Solo", 27803));
            game.WaitFor("loaded.");
            // The address field, clicked by the text it shows, takes an IPv6 literal, which Join
            // refuses because it looks only for an IPv4 address.
            game.Do("key F8", "wait 0.3", "click 127.0.0.1", "type ::1", "click Join");
            game.WaitFor("Couldn't find an IPv4 address for \"::1\".");
            // 70000 lies above 65535, so Join is refused with the port range message.
            game.Do("click 27803", "type 70000", "click Join", "wait 0.3");
            Assert.Contains("Enter a port between 1 and 65535.", string.Join("\n", game.Show()));
            // In a world, the menu offers hosting only.
            game.Do("click Close", "click New game", "wait 0.5", "key F8", "wait 0.3");
            var screen = game.Show();
            // Once in a world, the co-op menu has a Host this world button and no Join button.
            Assert.Contains("[Host this world]", screen);
            Assert.DoesNotContain("[Join]", screen);
        }

        private static void HostAttempt(Game game)
        {
            // Like HostThisWorld, but it doesn't wait for hosting to start, because the attempt
            // may be refused.
            game.WaitFor("loaded.");
            game.Do("click New game", "wait 0.5", "key F8", "wait 0.3", "click Host this world", "wait 0.3");
        }
    }
}
