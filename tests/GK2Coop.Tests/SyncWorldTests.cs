using System.IO;
using System.Linq;
using Xunit;
using static GK2Coop.Tests.JoinByIpTests;

namespace GK2Coop.Tests
{
    public class SyncWorldTests
    {
        /// <summary>Host and partner in one world by IP (the partner a guest, over an IP address), each
        /// with settings, a folder and the host with an environment of its own where given.</summary>
        internal static (Game host, Game partner) Connected(int port, string hostMore = "", string partnerMore = "",
            string hostDir = null, string partnerDir = null, System.Collections.Generic.Dictionary<string, string> hostEnv = null)
        {
            var host = new Game(hostDir, Config("Hosty", port, "[Hosting]\nAskFirst = Nobody\n" + hostMore), env: hostEnv);
            var partner = new Game(partnerDir, Config("Joiny", port, partnerMore));
            HostThisWorld(host, port);
            Join(partner);
            host.WaitFor("Spawned Joiny's character");
            return (host, partner);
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
        public void TheHostSeesThePartnersNameOverThePartner()
        {
            var (host, partner) = Connected(28320);
            using (host) using (partner)
            {
                // The partner stands a little south of the host, in front of the host's camera.
                partner.WaitFor("Join fix done");
                host.Do("click Close");
                Assert.Contains("Joiny", host.Screen("Joiny"));
            }
        }

        [Fact]
        public void ThePartnersClockFollowsTheHostsDayLength()
        {
            var (host, partner) = Connected(27921, "[World]\nDayLength = 2\n");
            using (host) using (partner)
            {
                // The host's clock reaches the partner from its first second in the world, before or after the spawn.
                partner.Printed("A day lasts 48 minutes in the host's game (24 here): the same here.");
            }
        }

        [Fact]
        public void ThePartnersDayAndTimeFollowTheHostsAfterANight()
        {
            var (host, partner) = Connected(28322);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // The host's bed sleeps everyone; the host's game wakes on the next morning and the partner's day follows.
                host.Do("key B");
                partner.Do("key L");
                var day = "";
                for (var i = 0; i < 30 && !day.StartsWith("Day 2, 06:"); i++)
                {
                    partner.Do("wait 0.5");
                    day = partner.Show().FirstOrDefault(l => l.StartsWith("Day ")) ?? "";
                }
                Assert.StartsWith("Day 2, 06:", day);
            }
        }

        [Fact]
        public void AnItemTheHostDropsIsOnThePartnersGroundAndTheirPickupOnTheHosts()
        {
            var (host, partner) = Connected(27922);
            using (host) using (partner)
            {
                host.Do("key I", "wait 0.3", "click stick x5", "wait 0.3", "click Drop");
                partner.Logged("Mirrored drop stick x5 (");
                // The partner, next to the host, picks it up: it's gone from the host's ground too.
                partner.Do("key F");
                host.Logged("Mirrored pickup of stick (");
            }
        }

        [Fact]
        public void ADropQueuedInTheHostsGameIsPlacedOnceThePartnerComesWithinReachAndReachesThem()
        {
            var (host, partner) = Connected(28380);
            using (host) using (partner)
            {
                // The host sends the bag's apple to the field 45 m south, a scene no one has loaded: the game queues it.
                partner.WaitFor("Join fix done");
                host.Do("key F12", "wait 1.5");
                Assert.DoesNotContain("queued drop", host.Log);
                // Six steps south the partner is within 40 m of it: the host's game places it, and it reaches the partner.
                for (var i = 0; i < 6; i++) partner.Do("key S", "wait 0.1");
                host.Logged("Placed 1 queued drop(s) near partners.");
                partner.Logged("Mirrored drop apple x1 (");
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
                partner.Logged("Created fence (");
                partner.Do("key N", "wait 0.1", "key Space");
                partner.WaitFor("Sent our build-mode Add of fence to the host.");
                host.WaitFor("Client 1 sent world Add for fence ");
                host.Logged("Created fence (");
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
                Assert.DoesNotContain("Created fence (", host.Log);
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
                Assert.Contains("Hosty is using this chest.", partner.Screen("Hosty is using this chest."));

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
                Assert.Contains("[take apple x3]", partner.Screen("[take apple x3]"));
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
                Assert.Contains("[take apple x3]", partner.Screen("[take apple x3]"));
                partner.Do("click take apple x3", "wait 0.5", "key E");
                host.WaitFor("Joiny took from a chest, which the host lets only friends do: refused.");
                Assert.Contains("[take apple x3]", OpenChest(host));
            }
        }

        [Fact]
        public void ThePartnersToolStrokeCarriedLogAndBuildAreSeenAndHeardOnTheHost()
        {
            var (host, partner) = Connected(28020);
            using (host) using (partner)
            {
                // The partner swings the tool, walks to the log, carries it and builds a fence.
                partner.WaitFor("Join fix done");
                partner.Do("key P", "wait 0.6", "key S", "key S", "key S", "wait 0.2", "key C", "key N", "wait 0.1", "key Space", "key N");
                host.Logged("Joiny's carried items changed (");
                host.Do("wait 0.5", "key L");
                var look = host.Screen("someone at (1.2, -3.4), facing south, carrying wood");
                Assert.Contains("someone at (1.2, -3.4), facing south, carrying wood", look);
                var heard = look.FirstOrDefault(l => l.StartsWith("Heard: ")) ?? "";
                Assert.Contains("tool_any", heard);
                Assert.Contains("oh_wood_grab", heard);
                Assert.Contains("build_place", heard);
            }
        }

        [Fact]
        public void TheHostsWeatherAfterTheNightIsThePartners()
        {
            var (host, partner) = Connected(28021);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // The host's bed sleeps everyone; the morning's weather is rolled by the host's game only.
                host.Do("key B");
                host.Logged("Weather on host: rain");
                partner.Logged("Weather clear -> rain (host).");
            }
        }

        [Fact]
        public void TheHostsMerchantComesOverOnThePartnersSideToo()
        {
            var (host, partner) = Connected(28022);
            using (host) using (partner)
            {
                // The merchant comes over to the host, and on the partner's side he stands just where the host's game has
                // him: the partner's own NPCs, which would bring him over to the partner (4.7 m away), stand still.
                partner.WaitFor("Join fix done");
                host.Do("key W", "wait 0.1", "key W", "wait 0.1", "key W");
                partner.Do("wait 1", "key L");
                Assert.Contains("npc_merchant at (-2.0, 3.0)", partner.Screen("npc_merchant at (-2.0, 3.0)"));
            }
        }

        [Fact]
        public void AnUpgradeAndATakeDownGoBothWays()
        {
            var (host, partner) = Connected(28023);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                host.Do("key N", "wait 0.1", "key Space");
                partner.Logged("Created fence (");
                // The partner, in front of the host's fence, upgrades it to stone; the host takes that down.
                partner.Do("key A", "key N", "wait 0.1", "key P");
                host.WaitFor("Client 1 sent world Replace for fence_stone ");
                host.Logged("Applied world Replace to fence (");
                host.Do("key X");
                partner.Logged("Applied world Remove to fence_stone (");
            }
        }

        [Fact]
        public void ABuildTheHostTurnsAndMovesIsTurnedAndMovedForThePartnerWhoCannotMoveIt()
        {
            var (host, partner) = Connected(28024);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                host.Do("key N", "wait 0.1", "key Space", "wait 0.3", "key Y");
                partner.Logged("default/1,");
                host.Do("key C", "key D", "key D", "key C");
                partner.Logged("Moved fence to ");
                partner.Do("key D", "key L");
                Assert.Contains("fence at (2.0, 1.0), turned 1", partner.Screen("fence at (2.0, 1.0), turned 1"));
                partner.Do("key N", "wait 0.1", "key C");
                Assert.Contains(partner.Screen("Only the host can move things for now."), l => l.Contains("Only the host can move things for now."));
            }
        }

        [Fact]
        public void APartnersStrokesBreakARockWhoseDeathTheHostRuns()
        {
            var (host, partner) = Connected(28025);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                partner.Do("key D", "key D", "key P", "wait 0.6", "key P", "wait 0.6", "key P");
                partner.WaitFor("Destroyed rock (");
                host.Logged("Ran the death of rock (");
                host.Do("key L");
                Assert.Contains(host.Screen("rock at (3.0, 1.0)"), l => l.StartsWith("rock at (3.0, 1.0)") && l.EndsWith(", dead"));
            }
        }

        [Fact]
        public void AHouseTheHostRepairsIsRepairedForThePartner()
        {
            var (host, partner) = Connected(28026);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                host.Do("key Y");
                partner.Do("wait 1", "key L");
                Assert.Contains("house at (-3.0, -3.0), repair stage 1", partner.Screen("house at (-3.0, -3.0), repair stage 1"));
            }
        }

        [Fact]
        public void ConveyorBeltsAPartnerLaysAreLinkedInTheHostsGame()
        {
            var (host, partner) = Connected(28180);
            using (host) using (partner)
            {
                // The partner lays two belt pieces side by side; the host's copies come unlinked, then take the partner's links.
                partner.WaitFor("Join fix done");
                partner.Do("key N", "wait 0.1", "key Alpha5", "key D", "key Alpha5", "key N");
                host.WaitFor("Client 1 sent world Add for conveyor_belt ");
                host.Do("key L");
                var look = host.Screen("conveyor_belt at (2.2, 0.6), belt links 1");
                Assert.Contains("conveyor_belt at (2.2, 0.6), belt links 1", look);
                Assert.Contains("conveyor_belt at (1.2, 0.6), belt links 1", look);
            }
        }

        [Fact]
        public void ThePartnersZombieSpawnAndConveyorSystemsStandStillWhileTheHostRunsThem()
        {
            var (host, partner) = Connected(28181);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                host.Do("key L");
                partner.Do("wait 0.5", "key L");
                var hostBefore = SystemsRun(host);
                var partnerBefore = SystemsRun(partner);
                host.Do("wait 1");
                partner.Do("wait 1");
                Assert.NotEqual(hostBefore, SystemsRun(host));
                Assert.Equal(partnerBefore, SystemsRun(partner));
                Assert.Contains("zombies ", partnerBefore);
                Assert.Contains("spawns ", partnerBefore);
                Assert.Contains("conveyors ", partnerBefore);
            }
        }

        [Fact]
        public void AWorldValueTheHostChangesReachesThePartner()
        {
            var (host, partner) = Connected(28182);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                host.Do("key F11");
                partner.Logged("World values from the host: bell_rings 0 -> 1.");
            }
        }

        [Fact]
        public void APanicReductionMachineThePartnerLoadsIsLoadedInTheHostsGame()
        {
            var (host, partner) = Connected(28183, "[Player]\nNewPartnerStartsWith = StarterKit\n");
            using (host) using (partner)
            {
                // The partner walks up to the machine (2 m north-east) and loads it with their apple: the host's game adds the days.
                partner.WaitFor("Join fix done");
                partner.Do("key W", "key W", "key U", "wait 0.3", "click load apple");
                host.WaitFor("Joiny loaded the panic reduction machine with apple x1: 2 day(s) more, 2 left.");
                Assert.Contains("Days left: 2", partner.Screen("Days left: 2"));
            }
        }

        [Fact]
        public void TheOrdersTheHostsGameGivesAZombieStationAreThePartnersToo()
        {
            var (host, partner) = Connected(28184);
            using (host) using (partner)
            {
                // The host sets the zombie to work at the workbench and queues a plank: its crew is ordered to bring sticks.
                partner.WaitFor("Join fix done");
                host.Do("key A", "key A", "key A", "key S", "key S", "key S", "key Z", "wait 0.3", "click Work at the workbench", "key Z",
                    "key D", "key D", "key D", "key D", "key D", "key J", "wait 0.3", "click queue plank", "key J");
                partner.Do("wait 1", "key L");
                Assert.Contains("workbench at (2.0, -2.0), orders: DeliveryOrder stick x2", partner.Screen("workbench at (2.0, -2.0), orders: DeliveryOrder stick x2"));
            }
        }

        // The look panel's line of how long the world's systems have run.
        private static string SystemsRun(Game game)
        {
            var line = "";
            for (var i = 0; i < 20 && line == ""; i++)
            {
                line = game.Show().FirstOrDefault(l => l.StartsWith("World systems have run: ")) ?? "";
                if (line == "") game.Do("wait 0.5");
            }
            return line;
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

        [Fact]
        public void ASlotItemChosenOnAConveyorChestIsChosenOnTheOtherPlayersChestToo()
        {
            var (host, partner) = Connected(28220, "[Player]\nNewPartnerStartsWith = StarterKit\n");
            using (host) using (partner)
            {
                // The partner lays a conveyor chest ahead and chooses their apple for its first slot; the host then the
                // host's apple for the next one, beside it.
                partner.WaitFor("Join fix done");
                partner.Do("key N", "wait 0.1", "key F6", "key N");
                host.WaitFor("Client 1 sent world Add for conveyor_chest ");
                partner.Do("wait 1", "key F7");
                host.WaitFor("Joiny chose [apple] for a slot of conveyor_chest (");
                host.Do("key L");
                Assert.Contains("slots: Up apple, Down -,", LookLine(host, "slots: Up apple"));
                host.Do("key F7");
                partner.Do("key L");
                Assert.Contains("slots: Up apple, Down apple, Left -", LookLine(partner, "Down apple"));
            }
        }

        [Fact]
        public void AStackSizeAModRaisesInTheHostsGameIsThePartnersToo()
        {
            // The host's game has Bigger Stacks (a made-up mod, stubs/Mods/BiggerStacks): a stack of sticks holds 50, not 20.
            var host = new Game(ModLangLogTests.WithPlugins("BiggerStacks"), Config("Hosty", 28221, "[Hosting]\nAskFirst = Nobody\n"));
            var partner = new Game(config: Config("Joiny", 28221));
            using (host) using (partner)
            {
                HostThisWorld(host, 28221);
                Join(partner);
                partner.Logged("Stack sizes follow the host's: 1 items changed here (stick 20 -> 50).");
            }
        }

        [Fact]
        public void AnItemMovingAlongTheHostsBeltsMovesTheSameOnThePartnersBelts()
        {
            var (host, partner) = Connected(28230);
            using (host) using (partner)
            {
                // The host lays a conveyor chest and two belt pieces north of it and chooses the apple for the chest's Up slot:
                // the host's conveyor steps carry apples up the belts, and each step is played on the partner's belts.
                partner.WaitFor("Join fix done");
                host.Do("key N", "wait 0.1", "key F6", "key W", "key Alpha5", "key W", "key Alpha5", "key N", "key F7");
                partner.Do("key W", "key W", "key L");
                var far = "";
                for (var i = 0; i < 20 && far == ""; i++, partner.Do("wait 0.5"))
                    far = partner.Show().FirstOrDefault(l => l.Contains("conveyor_belt at ") && l.EndsWith(", belt links 1, carries apple")) ?? "";
                Assert.NotEqual("", far);
            }
        }

        // The look panel's line that has the text (or the chest's line after ten seconds).
        private static string LookLine(Game game, string text)
        {
            var line = "";
            for (var i = 0; i < 20 && !line.Contains(text); i++)
            {
                if (i > 0) game.Do("wait 0.5");
                line = game.Show().FirstOrDefault(l => l.Contains("conveyor_chest at ")) ?? "";
            }
            return line;
        }

        [Fact]
        public void APartnersHouseRepairAndBellRingAreDoneInTheHostsWorld()
        {
            var (host, partner) = Connected(28300);
            using (host) using (partner)
            {
                // A step west of where the partner comes in: the house's repair spot and the bell are within 5 m.
                partner.WaitFor("Join fix done");
                partner.Do("key A", "wait 0.1", "key Y", "wait 0.1", "key F11");
                host.WaitFor("Ran Joiny's action on village_bell");
                host.Do("key L");
                var look = host.Screen("village_bell at (-1.0, 3.0), rung 1");
                Assert.Contains("village_bell at (-1.0, 3.0), rung 1", look);
                Assert.Contains("house at (-3.0, -3.0), repair stage 1", look);
            }
        }
    }
}
