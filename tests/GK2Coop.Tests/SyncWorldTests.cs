using System.IO;
using System.Linq;
using Xunit;
using static GK2Coop.Tests.JoinByIpTests;

namespace GK2Coop.Tests
{
    public class SyncWorldTests
    {
        /// <summary>Host and partner in one world by IP (the partner a guest, over an IP address).</summary>
        internal static (Game host, Game partner) Connected(int port, string hostMore = "")
        {
            var host = new Game(config: Config("Hosty", port, "[Hosting]\nAskFirst = Nobody\n" + hostMore));
            var partner = new Game(config: Config("Joiny", port));
            HostThisWorld(host, port);
            Join(partner);
            host.WaitFor("Spawned Joiny's character");
            return (host, partner);
        }

        private static void Printed(Game game, string text, int seconds = 20)
        {
            for (var i = 0; i < seconds * 10 && !game.Output.Contains(text); i++) System.Threading.Thread.Sleep(100);
            Assert.Contains(text, game.Output);
        }

        // The co-op log (BepInEx/GK2Coop-logs) with its debug lines, written as it happens.
        private static string LogOf(Game game)
        {
            var file = Directory.GetFiles(Path.Combine(game.Dir, "BepInEx", "GK2Coop-logs"), "coop_*.log").Single();
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }

        private static void Logged(Game game, string text, int seconds = 20)
        {
            for (var i = 0; i < seconds * 10 && !LogOf(game).Contains(text); i++) System.Threading.Thread.Sleep(100);
            Assert.Contains(text, LogOf(game));
        }

        [Fact]
        public void TheHostSeesThePartnerWalkAway()
        {
            var (host, partner) = Connected(27920);
            using (host) using (partner)
            {
                // The partner comes in next to the host (1 m away), then walks five steps.
                partner.WaitFor("Join fix done");
                for (var i = 0; i < 5; i++) partner.Do("key D", "wait 0.1");
                var away = "";
                for (var i = 0; i < 20 && !away.StartsWith("6 m away"); i++)
                {
                    host.Do("wait 0.5");
                    away = host.Show().FirstOrDefault(l => l.Contains(" m away")) ?? "";
                }
                Assert.StartsWith("6 m away", away);
            }
        }

        [Fact]
        public void ThePartnersClockFollowsTheHostsDayLength()
        {
            var (host, partner) = Connected(27921, "[World]\nDayLength = 2\n");
            using (host) using (partner)
            {
                // The host's clock reaches the partner from its first second in the world, before or after the spawn.
                Printed(partner, "A day lasts 48 minutes in the host's game (24 here): the same here.");
            }
        }

        [Fact]
        public void AnItemTheHostDropsIsOnThePartnersGroundAndTheirPickupOnTheHosts()
        {
            var (host, partner) = Connected(27922);
            using (host) using (partner)
            {
                host.Do("key I", "wait 0.3", "click stick x5", "wait 0.3", "click Drop");
                Logged(partner, "Mirrored drop stick x5 (");
                // The partner, next to the host, picks it up: it's gone from the host's ground too.
                partner.Do("key F");
                Logged(host, "Mirrored pickup of stick (");
            }
        }

        [Fact]
        public void BuildsGoBothWays()
        {
            var (host, partner) = Connected(27923);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                host.Do("key N", "wait 0.1", "key Space", "key N");
                Logged(partner, "Created fence (");
                partner.Do("key N", "wait 0.1", "key Space");
                partner.WaitFor("Sent our build-mode Add of fence to the host.");
                host.WaitFor("Client 1 sent world Add for fence ");
                Logged(host, "Created fence (");
            }
        }

        [Fact]
        public void AGuestWhoMayOnlyLookCannotBuild()
        {
            var (host, partner) = Connected(27924, "NonFriendsMay = LookOnly\n");
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                partner.Do("key N", "wait 0.1", "key Space");
                host.WaitFor("Joiny built, which the host lets only friends do: refused.");
                Assert.DoesNotContain("Created fence (", LogOf(host));
            }
        }

        [Fact]
        public void AChestOneUsesIsLockedForTheOther()
        {
            var (host, partner) = Connected(27925);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                Assert.Contains("[take apple x3]", OpenChest(host));
                partner.Do("key E");
                Assert.Contains("Hosty is using this chest.", Screen(partner, "Hosty is using this chest."));

                host.Do("key E");
                Assert.Contains("[take apple x3]", OpenChest(partner));
            }
        }

        [Fact]
        public void APartnersTakeFromAChestGoesThroughTheHost()
        {
            var (host, partner) = Connected(27926);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                partner.Do("key E");
                Assert.Contains("[take apple x3]", Screen(partner, "[take apple x3]"));
                partner.Do("click take apple x3", "wait 0.5", "key E");
                host.WaitFor("Joiny took 3 apples from a chest.");
                var chest = OpenChest(host);
                Assert.Contains("== Chest ==", chest);
                Assert.DoesNotContain("[take apple x3]", chest);
            }
        }

        [Fact]
        public void AGuestWhoMayBuildButNotTakeIsRefusedAChestsItems()
        {
            var (host, partner) = Connected(27927, "NonFriendsMay = BuildNotTake\n");
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                partner.Do("key E");
                Assert.Contains("[take apple x3]", Screen(partner, "[take apple x3]"));
                partner.Do("click take apple x3", "wait 0.5", "key E");
                host.WaitFor("Joiny took from a chest, which the host lets only friends do: refused.");
                Assert.Contains("[take apple x3]", OpenChest(host));
            }
        }

        // E until the chest window opens (a lock the other player just gave back may still be on its way).
        private static System.Collections.Generic.List<string> OpenChest(Game game)
        {
            var screen = game.Show();
            for (var i = 0; i < 10 && !screen.Contains("== Chest =="); i++)
            {
                game.Do("key E", "wait 1");
                screen = game.Show();
            }
            return screen;
        }

        // The screen once it shows the line (or after ten seconds).
        private static System.Collections.Generic.List<string> Screen(Game game, string line)
        {
            var screen = game.Show();
            for (var i = 0; i < 20 && !screen.Contains(line); i++)
            {
                game.Do("wait 0.5");
                screen = game.Show();
            }
            return screen;
        }
    }
}
