using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static GK2Coop.Tests.JoinByIpTests;

namespace GK2Coop.Tests
{
    /// <summary>Sync, part 2: progress shared between host and partner.</summary>
    public class SyncProgressTests
    {
        private static (Game host, Game partner) Connect(int port)
        {
            var (host, partner) = SyncWorldTests.Connected(port);
            host.Do("click Close");
            return (host, partner);
        }

        [Fact]
        public void TheHostsTechReachesThePartnerAndThePartnersTechIsBoughtOnTheHost()
        {
            var (host, partner) = Connect(27950);
            using (host) using (partner)
            {
                host.Do("key T", "wait 0.3", "click tech_carpentry");
                host.WaitFor("Tech 'tech_carpentry' unlocked on the host; sent to everyone.");
                partner.WaitFor("Applied tech 'tech_carpentry' from the host.");

                partner.Do("key T", "wait 0.3", "click tech_masonry");
                partner.WaitFor("Asked the host to buy tech 'tech_masonry'.");
                host.WaitFor("Joiny bought tech 'tech_masonry' with the shared points.");
                partner.WaitFor("Applied tech 'tech_masonry' from the host.");
                partner.Do("wait 0.3");
                var screen = partner.Show();
                Assert.Contains("tech_carpentry (unlocked)", screen);
                Assert.Contains("tech_masonry (unlocked)", screen);
            }
        }

        [Fact]
        public void APartnersQuestTriggerRunsOnTheHostAndTheQuestStateComesBack()
        {
            var (host, partner) = Connect(27951);
            using (host) using (partner)
            {
                partner.Do("key Q");
                host.WaitFor("Running Joiny's quest trigger QuestStart 'quest_first_grave'.");
                host.WaitFor("Quest changes: quest_first_grave=IN_PROGRESS.");
                partner.WaitFor("Quest 'quest_first_grave': NOT_STARTED -> IN_PROGRESS (from the host).");
            }
        }

        [Fact]
        public void TheHostsTutorialPageIsShownToThePartner()
        {
            var (host, partner) = Connect(27952);
            using (host) using (partner)
            {
                // The game shows the tech tree's tutorial page the first time it opens.
                host.Do("key T");
                host.WaitFor("Tutorial page 'tutorial_tech_tree' sent to partners.");
                partner.WaitFor("Showing the host's tutorial page 'tutorial_tech_tree'.");
            }
        }

        [Fact]
        public void ThePartnersStoryTriggersPastTheHostsLimitAreRefused()
        {
            var (host, partner) = Connect(27953);
            using (host) using (partner)
            {
                partner.Do(Enumerable.Repeat("key Q", 241).ToArray());
                host.WaitFor("Joiny sent story triggers more than 240 times in 60 s; the rest of this 60 s are: refused.", 90);
                // The triggers let in run a moment later; the rest never do.
                host.Do("wait 1");
                host.Show();
                Assert.Equal(240, Regex.Matches(host.Output, "Running Joiny's quest trigger").Count);
            }
        }

        [Fact]
        public void APartnersTownOrderCountsOnTheHostWhoseAchievementReachesThePartner()
        {
            var (host, partner) = Connect(27954);
            using (host) using (partner)
            {
                partner.Do("key O", "wait 0.3", "click Put order_meat on the board", "wait 0.2", "click Deliver order_meat", "wait 0.2", "key O");
                partner.WaitFor("Achievement progress 'order_done' +1 here: counting it for the other players too.");
                host.WaitFor("Achievement ach_first_town_order unlocked here: unlocking it for the partners too.");
                partner.WaitFor("Achievement ach_first_town_order unlocked for us (the host's game unlocked it).");
                Assert.Contains("Achievement progress 'order_done' +1: Joiny did it.", host.Output);
            }
        }

        [Fact]
        public void TheHostsTalkIsMirroredAsALineInThePartnersChat()
        {
            var (host, partner) = Connect(27955);
            using (host) using (partner)
            {
                host.Do("key G");
                host.Show();
                partner.Do("wait 1");
                Assert.Contains(partner.Show(), line => line.Contains("Merchant") && line.Contains("Good day, keeper."));
            }
        }
    }
}
