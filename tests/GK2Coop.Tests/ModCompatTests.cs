using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static GK2Coop.Tests.JoinByIpTests;

namespace GK2Coop.Tests
{
    // Other authors' mods that GK2 Co-op knows (src/ModCompat.cs), as stand-ins in stubs/Mods, each in the
    // game's BepInEx/plugins: the co-op finds and hooks them, and their work runs through their own code.
    public class ModCompatTests
    {
        // Steps with a W/A/S/D key, one metre each.
        private static void Walk(Game game, string key, int steps)
        {
            for (var i = 0; i < steps; i++) game.Do("key " + key, "wait 0.1");
        }

        [Fact]
        public void BabyPetsAPartnersPetFollowsThePartnerAndTheHostsTheHost()
        {
            var (host, partner) = SyncWorldTests.Connected(28160, hostDir: ModLangLogTests.WithPlugins("BabyPets"), partnerDir: ModLangLogTests.WithPlugins("BabyPets"));
            using (host) using (partner)
            {
                Assert.Contains("GK2 Baby Pets Companion Mod 1.2.0 is here: your pet follows you, not the other players.", host.Output);
                partner.WaitFor("Join fix done");
                for (var i = 0; i < 5; i++) partner.Do("key D", "wait 0.1");
                partner.WaitFor("Your baby pet follows Player, looking (1.00, 0.00).");
                // The host sees the partner's character walk east; the host's pet stays with the host.
                var away = "";
                for (var i = 0; i < 20 && !away.StartsWith("6 m away"); i++)
                {
                    host.Do("wait 0.5");
                    away = host.Show().FirstOrDefault(l => l.Contains(" m away")) ?? "";
                }
                Assert.StartsWith("6 m away", away);
                var pet = host.Output.Split('\n').Where(l => l.Contains("Your baby pet follows")).ToList();
                Assert.NotEmpty(pet);
                Assert.All(pet, l => Assert.DoesNotContain("(1.00, 0.00)", l));
                Assert.All(pet, l => Assert.Contains("follows Player,", l));
            }
        }

        [Fact]
        public void ZombieChoresAZombieAPartnerPutsDownToFishStaysInTheHostsWorldAndFishesForBoth()
        {
            var (host, partner) = SyncWorldTests.Connected(28162, hostDir: ModLangLogTests.WithPlugins("ZombieChores"), partnerDir: ModLangLogTests.WithPlugins("ZombieChores"));
            using (host) using (partner)
            {
                Assert.Contains("Zombie Chores 1.2.10 is here: zombies a partner puts down to fish stay in the world, and fishers show for everyone.", host.Output);
                host.Do("click Close");
                partner.WaitFor("Join fix done");
                // The worker zombie Bob stands five steps west and four south; the pond two steps further south.
                Walk(partner, "A", 5);
                Walk(partner, "S", 4);
                partner.Do("key U");
                partner.WaitFor("The host's game says we now carry [body_zombie");
                Walk(partner, "S", 2);
                partner.Do("key U");
                partner.WaitFor("Zombie interaction with reservoir_pond (ReservoirInteractionHandler) sent to the host's game.");
                host.WaitFor("Bob fishes at reservoir_pond.");
                partner.WaitFor("Bob fishes at reservoir_pond.");
                // Bob stands on the pond's bank in the partner's world too.
                partner.Do("key L");
                var around = new System.Collections.Generic.List<string>();
                for (var i = 0; i < 20 && !around.Contains("zombie at (-4.0, -5.0)"); i++) { partner.Do("wait 0.3"); around = partner.Show(); }
                Assert.Contains("zombie at (-4.0, -5.0)", around);
            }
        }

        [Fact]
        public void AutopsyAssistantAPartnersBatchGoesOnPastTheFirstStepInTheHostsGame()
        {
            var (host, partner) = SyncWorldTests.Connected(28163, hostDir: ModLangLogTests.WithPlugins("AutopsyAssistant"), partnerDir: ModLangLogTests.WithPlugins("AutopsyAssistant"));
            using (host) using (partner)
            {
                Assert.Contains("Autopsy Assistant 1.3.5 is here: a partner's autopsy batches go on past the first step.", partner.Output);
                host.Do("click Close");
                partner.WaitFor("Join fix done");
                // The autopsy table stands six steps east and two south: its window, the mod's batch, then work at it.
                Walk(partner, "D", 6);
                Walk(partner, "S", 2);
                partner.Do("key U", "wait 0.3", "click Do every step", "key J", "wait 0.3", "click work");
                host.WaitFor("Joiny made blood x1 at autopsy_table: sent to their bag.");
                host.WaitFor("Joiny made heart x1 at autopsy_table: sent to their bag.");
            }
        }

        [Fact]
        public void LongerDaysAJoinersDayIsAsLongAsTheHostsWhateverTheirOwnSetting()
        {
            var hostDir = ModLangLogTests.WithPlugins("LongerDays");
            File.WriteAllText(Path.Combine(hostDir, "BepInEx", "config", "gk2.longerdays.cfg"), "[Day]\nDayMinutes = 60\n");
            var (host, partner) = SyncWorldTests.Connected(28161, hostDir: hostDir, partnerDir: ModLangLogTests.WithPlugins("LongerDays"));
            using (host) using (partner)
            {
                Assert.Contains("GK2 Longer Days 1.6.0 is here: a joiner's day is as long as the host's.", partner.Output);
                // The host's clock comes every second: the partner's own 48 minutes never come back.
                Thread.Sleep(4000);
                Assert.Contains("A day lasts 60 minutes in the host's game (", Assert.Single(partner.Output.Split('\n'), l => l.Contains("A day lasts ")));
            }
        }
    }
}
