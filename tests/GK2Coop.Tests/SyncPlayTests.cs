using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static GK2Coop.Tests.JoinByIpTests;

namespace GK2Coop.Tests
{
    /// <summary>Sync, part 3: what host and partner do together in the host's world.</summary>
    public class SyncPlayTests
    {
        private static (Game host, Game partner) Connect(int port, string hostMore = "")
        {
            var (host, partner) = SyncWorldTests.Connected(port, hostMore);
            host.Do("click Close");
            return (host, partner);
        }

        [Fact]
        public void APartnersBedAsksTheHostAndTheHostsBedSleepsEveryoneUntilAllAreRested()
        {
            var (host, partner) = Connect(27940);
            using (host) using (partner)
            {
                partner.Do("key B");
                partner.WaitFor("In bed: asked the host to sleep.");
                host.WaitFor("Joiny is trying to sleep.");

                host.Do("key B");
                host.WaitFor("In bed: everyone sleeps now.");
                partner.WaitFor("Shared sleep started.");
                // The sleep screen shows everyone's energy, one named bar each.
                partner.Do("wait 0.5");
                var screen = partner.Show();
                Assert.Contains("Hosty", screen);
                Assert.Contains("Joiny", screen);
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
                partner.Do("wait 2", "key B");
                partner.WaitFor("In bed again: already asked the host to sleep a moment ago.");
                partner.Do("wait 0.3");
                Assert.Contains(partner.Show(), line => line.Contains("I already asked Hosty to sleep."));
                host.Do("wait 1");
                host.Show();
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
                partner.WaitFor("Found on the map: areas zone_forest; sent to the host.");
                host.WaitFor("Joiny found on the map: areas zone_forest.");
                host.Do("wait 0.5");
                Assert.DoesNotContain("Joiny", host.Show());
                host.Do("key M", "wait 0.5");
                Assert.Contains("Joiny", host.Show());
            }
        }

        [Fact]
        public void APartnersTownBoardChangeIsSettledOnTheHost()
        {
            var (host, partner) = Connect(27942);
            using (host) using (partner)
            {
                partner.Do("key O", "wait 0.3", "click Put order_meat on the board", "wait 0.2", "key O");
                partner.WaitFor("Closed the town board: 1 order slot(s) changed, 0 reward(s) collected; sent to the host.");
                host.WaitFor("Joiny set board slot 0 to ");
                host.Do("key O", "wait 0.5");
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
                partner.Do("key N", "wait 0.1", "key Space");
                host.WaitFor("Activity: Joiny built a fence.");
                partner.Do("wait 0.5");
                Assert.Contains(partner.Show(), line => line.Contains("Joiny built a fence."));
                partner.Do("key X");
                host.WaitFor("Activity: Joiny took down a fence.");
            }
        }

        [Fact]
        public void WithActivityForTheHostOnlyThePartnerSeesNoLine()
        {
            var (host, partner) = Connect(27945, "ActivityInChat = HostOnly\n");
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                partner.Do("key N", "wait 0.1", "key Space");
                host.WaitFor("Activity: Joiny built a fence.");
                host.Do("wait 0.3");
                Assert.Contains(host.Show(), line => line.Contains("Joiny built a fence."));
                partner.Do("wait 1");
                Assert.DoesNotContain(partner.Show(), line => line.Contains("Joiny built a fence."));
            }
        }
    }
}
