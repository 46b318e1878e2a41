/*
 * Drives a host game and a partner game through what they do together in the host's world: trades,
 * fights, shots, graves, zombies, flags, building, sleep, the map, the town board and chat.
 * Connect starts a connected pair and closes the host's first window, and Walk moves a player one
 * key press at a time, so each test's distances are counted in steps from where the partner comes
 * in. In most tests the partner acts and the host's log shows that the host's game settled it.
 * Where the host's result matters to the partner, the partner's log or screen is checked as well.
 * Each test has its own port and disposes both games at the end.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static GK2Coop.Tests.JoinByIpTests;

namespace GK2Coop.Tests
{
    /// <summary>Sync, part 3: what host and partner do together in the host's world.</summary>
    public class SyncPlayTests
    {
        /// <summary>
        /// Passes hostMore on as extra host config text, then clicks Close on the host so every
        /// test starts with that window shut.
        /// </summary>
        private static (Game host, Game partner) Connect(int port, string hostMore = "")
        {
            var (host, partner) = SyncWorldTests.Connected(port, hostMore);
            host.Do("click Close");
            return (host, partner);
        }

        // Steps with a W/A/S/D key, one metre each.
        private static void Walk(Game game, string key, int steps)
        {
            // Waits 0.1 s after each press, so Walk(partner, "S", 8) sends eight presses with 0.8
            // s of waiting in all.
            for (var i = 0; i < steps; i++) game.Do("key " + key, "wait 0.1");
        }

        [Fact]
        public void APartnersTradeWithAVendorIsSettledOnTheHost()
        {
            // The partner starts with a new game's bag, which holds the stick that is sold.
            var (host, partner) = Connect(28100, "[Player]\nNewPartnerStartsWith = StarterKit\n");
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // The partner comes in a step east of the host; the butcher stands nine steps west and eight south.
                Walk(partner, "A", 9);
                Walk(partner, "S", 8);
                // V opens the nearby shop. Closing the shop after the sale is what sends the
                // vendor's stock and money to the host.
                partner.Do("key V", "wait 0.3", "click Sell stick", "wait 0.2", "click Close shop");
                partner.WaitFor("Closed vendor_butcher's shop; sent the vendor's stock and money to the host.");
                host.WaitFor("Joiny traded with vendor_butcher.");
                // The host takes the vendor's money and stock as the partner's shop left them.
                host.Logged("Vendor vendor_butcher updated from client 1: money 98, 1 stacks.");
            }
        }

        [Fact]
        public void APartnersSwordHitOnAnEnemyIsAppliedOnTheHost()
        {
            var (host, partner) = Connect(28101);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // The enemy stands eight steps south of where the partner comes in.
                Walk(partner, "S", 8);
                // H swings the sword: 25 off the enemy's 100 HP leaves 75.
                partner.Do("key H");
                host.Logged("Joiny hit enemy_skeleton for 25 (HP 75/100).");
                // The host's HP comes back to the partner's fight window.
                partner.Do("wait 0.5");
                // The fight window shows the HP the host reported, with the enemy's pose after it.
                Assert.Contains("enemy_skeleton: HP 75/100, None", partner.Show());
            }
        }

        [Fact]
        public void InTheHostsFightThePartnerGearsUpAndIsKnockedOutByTheHostsEnemy()
        {
            var (host, partner) = Connect(28102);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // The battle camp stands two steps south of the start.
                host.Do("key U");
                host.WaitFor("Host fight state: Start (level 'fight_camp', area 'main').");
                // With no weapon of their own, the partner is given the intro's sword and joins
                // with it.
                partner.WaitFor("We had no weapon of our own: got the intro's sword (sword_0).");
                partner.WaitFor("Joined Hosty's fight with sword_0.");
                // Walking south to the enemy makes the partner a target in the host's fight.
                Walk(partner, "S", 8);
                host.WaitFor("Joiny is now a fight target.");
                partner.WaitFor("Knocked out in the host's fight.");
                host.WaitFor("Joiny is knocked out.");
                var screen = partner.Show();
                Assert.Contains("You're knocked out until the fight ends.", screen);
                // The enemy's blows show on the partner in its attack pose.
                Assert.Contains("enemy_skeleton: HP 100/100, AttackHostile", screen);
            }
        }

        [Fact]
        public void APartnersArrowIsShownOnTheHost()
        {
            var (host, partner) = Connect(28103);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // K fires an arrow; the host only shows it.
                partner.Do("key K");
                host.WaitFor("Showing other players' shots here (an arrow, 'arrow').");
            }
        }

        [Fact]
        public void APartnersExhumingIsDoneInTheHostsWorld()
        {
            var (host, partner) = Connect(28104);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // The grave lies three steps east and four south; the host turns it into an exhumed one.
                Walk(partner, "D", 3);
                Walk(partner, "S", 4);
                // U opens the grave's menu, and Exhume sends the act to the host.
                partner.Do("key U", "wait 0.2", "click Exhume");
                partner.WaitFor("Exhuming grave_old: sent to the host's game.");
                // The host's game turns grave_old into grave_exhume.
                host.WaitFor("Joiny exhumed grave_exhume (");
            }
        }

        [Fact]
        public void APartnersResurrectionMakesTheZombieOnTheHostWhichReachesThePartnersList()
        {
            var (host, partner) = Connect(28105);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // The resurrection table stands five steps west and eight south.
                Walk(partner, "A", 5);
                Walk(partner, "S", 8);
                partner.Do("key U", "wait 0.2", "click Resurrect");
                partner.WaitFor("Preparing a resurrection at resurrection_table: sent to the host's game.");
                // The zombie is made and named in the host's game, and its name then reaches the
                // partner's list.
                host.WaitFor("Joiny prepared a resurrection at resurrection_table: zombie ");
                host.WaitFor("New zombie Grim (");
                partner.WaitFor("The host's new zombie Grim (");
            }
        }

        [Fact]
        public void APartnerPicksUpAZombieInTheHostsGameAndCarriesWhatTheHostSays()
        {
            var (host, partner) = Connect(28108);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // The worker zombie Bob stands five steps west and four south.
                Walk(partner, "A", 5);
                Walk(partner, "S", 4);
                // U at Bob sends the interaction. The host runs the handler and sends back what
                // the partner now carries.
                partner.Do("key U");
                partner.WaitFor("Zombie interaction with zombie (ZombieInteractionHandler) sent to the host's game.");
                host.WaitFor("Ran Joiny's ZombieInteractionHandler on zombie; they carry [body_zombie");
                partner.WaitFor("The host's game says we now carry [body_zombie");
            }
        }

        [Fact]
        public void APartnersZombieRenameReachesTheHostsZombie()
        {
            var (host, partner) = Connect(28109);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // Bob's spot again: five steps west and four south.
                Walk(partner, "A", 5);
                Walk(partner, "S", 4);
                partner.Do("key Z", "wait 0.2", "click Rename");
                partner.WaitFor("Renamed zombie to 'Bob the Second': sent to the host.");
                // The host logs the rename as a change to the zombie's equipment or body.
                host.WaitFor("Joiny changed zombie's equipment or body (");
            }
        }

        [Fact]
        public void APartnersFlagIsTakenUpInTheHostsGameAndReplayed()
        {
            var (host, partner) = Connect(28110);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // The battle camp's flag stands three steps east and nine south.
                Walk(partner, "D", 3);
                Walk(partner, "S", 9);
                // U at the flag sends the action. The host runs it, and the partner replays the
                // result.
                partner.Do("key U");
                partner.WaitFor("Flag action FlagInteractionHandler on fight_flag (");
                host.WaitFor("Ran Joiny's FlagInteractionHandler on fight_flag; they carry '");
                partner.WaitFor("Replayed FlagInteractionHandler on ");
            }
        }

        [Fact]
        public void APartnersBarracksJoinsTheHostsMilitaryBase()
        {
            var (host, partner) = Connect(28111);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // N opens building and the 1 key picks the barracks change.
                partner.Do("key N", "wait 0.1", "key Alpha1");
                partner.WaitFor("Military base change 1 for barracks: sent to the host.");
                host.WaitFor("Joiny's military base change 1 for barracks made here.");
            }
        }

        [Fact]
        public void APartnersSermonSendsTheWeeksFlagsAndTheCollectionToTheHost()
        {
            var (host, partner) = Connect(28106);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // The pulpit stands nine steps west and four south, the church's box beside it.
                Walk(partner, "A", 9);
                Walk(partner, "S", 4);
                partner.Do("key U", "wait 0.2", "click Hold sermon_basic");
                // A sermon sets the week's flags on the host and puts its collection of 30 into
                // the box.
                host.WaitFor("Joiny's sermon: the week's flags set here (sermon_ready=1).");
                host.WaitFor("Joiny's sermon collection (30) put in sermon_box.");
            }
        }

        [Fact]
        public void OtherPlayersOnTheMapAreSizedByTheMarkerScale()
        {
            // MapMarkerScale in the host's config sizes every player marker on its map.
            var (host, partner) = Connect(28107, "[UI]\nMapMarkerScale = 0.4\n");
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                host.Do("key M", "wait 0.5");
                var map = host.Show();
                // PlayerIcon is the host's own marker; the partner's line carries their name.
                Assert.Contains(map, line => line.StartsWith("PlayerIcon at ") && line.EndsWith(", size 0.4"));
                Assert.Contains(map, line => line.StartsWith("Joiny at ") && line.EndsWith(", size 0.4"));
            }
        }

        [Fact]
        public void APartnersBedAsksTheHostAndTheHostsBedSleepsEveryoneUntilAllAreRested()
        {
            // Unlike most tests, this one doesn't wait for the join fix before acting.
            var (host, partner) = Connect(27940);
            using (host) using (partner)
            {
                // B puts the partner in bed, but the partner only asks the host to sleep.
                partner.Do("key B");
                partner.WaitFor("In bed: asked the host to sleep.");
                host.WaitFor("Joiny is trying to sleep.");

                // The host's bed starts the sleep for everyone.
                host.Do("key B");
                host.WaitFor("In bed: everyone sleeps now.");
                partner.WaitFor("Shared sleep started.");
                // The sleep screen shows everyone's energy, one named bar each.
                partner.Do("wait 0.5");
                var screen = partner.Show();
                Assert.Contains("Hosty", screen);
                Assert.Contains("Joiny", screen);
                // The host decides when everyone is rested and wakes both games.
                host.WaitFor("Everyone is rested: waking everyone up.");
                partner.WaitFor("Host says everyone is rested: waking up.");
                partner.WaitFor("Shared sleep finished.");
                host.WaitFor("Shared sleep finished.");
            }
        }

        [Fact]
        public void APartnerInBedAgainSoonDoesNotAskTheHostTwice()
        {
            var (host, partner) = Connect(27944);
            using (host) using (partner)
            {
                partner.Do("key B");
                partner.WaitFor("In bed: asked the host to sleep.");
                host.WaitFor("Joiny is trying to sleep.");
                // The second bed comes 2 s after the first ask, close enough that no new ask is
                // sent.
                partner.Do("wait 2", "key B");
                partner.WaitFor("In bed again: already asked the host to sleep a moment ago.");
                partner.Do("wait 0.3");
                // The partner is told in chat that they already asked.
                Assert.Contains(partner.Show(), line => line.Contains("I already asked Hosty to sleep."));
                host.Do("wait 1");
                host.Show();
                // Counts the request line over the host's whole output, prefix included, so
                // exactly one request got through.
                Assert.Single(Regex.Matches(host.Output, @"GK2 Co-op\] Joiny is trying to sleep\."));
            }
        }

        [Fact]
        public void ThePartnersDiscoveryReachesTheHostWhoseMapShowsThePartner()
        {
            var (host, partner) = Connect(27941);
            using (host) using (partner)
            {
                // Five steps east take the partner out of the village into the forest.
                for (var i = 0; i < 5; i++) partner.Do("key D", "wait 0.1");
                // Five steps east reach the forest, and the discovery is sent to the host.
                partner.WaitFor("Found on the map: areas zone_forest; sent to the host.");
                host.WaitFor("Joiny found on the map: areas zone_forest.");
                host.Do("wait 0.5");
                // With the map shut, no marker line for the partner is shown.
                Assert.DoesNotContain(host.Show(), l => l.StartsWith("Joiny at "));
                // M opens the map, where the partner's marker now shows.
                host.Do("key M", "wait 0.5");
                Assert.Contains(host.Show(), l => l.StartsWith("Joiny at "));
            }
        }

        [Fact]
        public void APartnersTownBoardChangeIsSettledOnTheHost()
        {
            var (host, partner) = Connect(27942);
            using (host) using (partner)
            {
                // O opens the board, the order is placed, and O again closes it, which sends the
                // change.
                partner.Do("key O", "wait 0.3", "click Put order_meat on the board", "wait 0.2", "key O");
                partner.WaitFor("Closed the town board: 1 order slot(s) changed, 0 reward(s) collected; sent to the host.");
                host.WaitFor("Joiny set board slot 0 to ");
                host.Do("key O", "wait 0.5");
                // The host's board now holds the order in slot 0.
                Assert.Contains("Slot 0: order_meat", host.Show());
            }
        }

        [Fact]
        public void APartnersBuildAndTakeDownBecomeChatLinesForEveryone()
        {
            var (host, partner) = Connect(27943);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // N opens building and Space places a fence.
                partner.Do("key N", "wait 0.1", "key Space");
                host.WaitFor("Activity: Joiny built a fence.");
                partner.Do("wait 0.5");
                // The partner's own activity line reaches its own chat too.
                Assert.Contains(partner.Show(), line => line.Contains("Joiny built a fence."));
                // X takes the fence down, which is also reported.
                partner.Do("key X");
                host.WaitFor("Activity: Joiny took down a fence.");
            }
        }

        [Fact]
        public void WithActivityForTheHostOnlyThePartnerSeesNoLine()
        {
            // ActivityInChat = HostOnly keeps activity lines in the host's chat alone.
            var (host, partner) = Connect(27945, "ActivityInChat = HostOnly\n");
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                partner.Do("key N", "wait 0.1", "key Space");
                host.WaitFor("Activity: Joiny built a fence.");
                host.Do("wait 0.3");
                Assert.Contains(host.Show(), line => line.Contains("Joiny built a fence."));
                // Waits a full second, so a line that came late would still be seen.
                partner.Do("wait 1");
                Assert.DoesNotContain(partner.Show(), line => line.Contains("Joiny built a fence."));
            }
        }

        [Fact]
        public void APartnersUseOfTheBattleCampStartsTheHostsFight()
        {
            var (host, partner) = Connect(28301);
            using (host) using (partner)
            {
                // The battle camp stands within reach of where the partner comes in.
                partner.WaitFor("Join fix done");
                // U at the camp is run on the host as a talk with battle_camp, which starts the
                // host's fight.
                partner.Do("key U");
                host.WaitFor("Running Joiny's talk with battle_camp on the host.");
                host.WaitFor("Host fight state: Start (level 'fight_camp', area 'main').");
            }
        }

        [Fact]
        public void APartnersOrderDeliveredOnTheCrateIsCountedOnceOnTheHost()
        {
            var (host, partner) = Connect(28302);
            using (host) using (partner)
            {
                partner.Do("key O", "wait 0.3", "click Put order_meat on the board", "wait 0.2", "key O");
                // The order is on the board first, so the meat delivered below counts for it.
                host.WaitFor("Joiny set board slot 0 to ");
                // The meat lies four steps west and two north of where the partner comes in, a step south of the order crate.
                Walk(partner, "A", 4);
                Walk(partner, "W", 2);
                // C and U deliver the meat onto the crate. The second U comes after the partner's
                // hands are empty.
                partner.Do("key C", "wait 0.3", "key U", "wait 0.5", "key U");
                host.WaitFor("Ran Joiny's delivery onto town_palette; they carry [] (was [meat]).");
                host.Do("key O", "wait 0.5");
                // Only one delivery is counted, despite the second U.
                Assert.Contains("order_meat: Completed, delivered 1", host.Show());
            }
        }

        [Fact]
        public void APartnersArrowHitsTheHostsEnemy()
        {
            var (host, partner) = Connect(28303);
            using (host) using (partner)
            {
                // Twelve steps south of the start, the enemy (nine south) stands ahead of the partner.
                partner.WaitFor("Join fix done");
                Walk(partner, "A", 1);
                Walk(partner, "S", 12);
                // The arrow does 15: 100 - 15 leaves 85.
                partner.Do("key K");
                host.Logged("Joiny hit enemy_skeleton for 15 (HP 85/100).");
            }
        }

        [Fact]
        public void APartnersWonFightStaysOnItsWinWindowUntilTheHostClosesHers()
        {
            var (host, partner) = Connect(28400);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // U at the camp starts the host's fight, and the partner joins it.
                partner.Do("key U");
                partner.WaitFor("Joined Hosty's fight with sword_0.");
                // The enemy (100 HP) stands eight steps south; four sword hits of 25 bring it down.
                Walk(partner, "S", 8);
                // Four hits of 25 take the enemy's HP from 100 to 75, 50, 25 and 0.
                for (var i = 0; i < 4; i++) partner.Do("key H", "wait 0.1");
                Assert.Contains("Fight won", partner.Screen("Fight won"));
                partner.Do("wait 1");
                // A second later the win window is still up: the partner's win alone doesn't close
                // it.
                Assert.Contains("Fight won", partner.Show());
                // The host closes her window; her fight state None then reaches the partner, whose
                // window closes.
                host.Do("click Close");
                host.WaitFor("Host fight state: None");
                partner.WaitFor("Host fight state None");
                partner.Do("wait 0.2");
                Assert.DoesNotContain("Fight won", partner.Show());
            }
        }
    }
}
