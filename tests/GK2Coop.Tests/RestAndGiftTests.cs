/*
 * Drives a connected host and partner game through shared resting and item gifts, checking each
 * side's log lines and the menu text that Show returns. Each test gets its pair from Connected on
 * its own port. The nested using blocks dispose both games when the test ends, whether it passes
 * or fails.
 */
using Xunit;
using static GK2Coop.Tests.SyncWorldTests;

namespace GK2Coop.Tests
{
    public class RestAndGiftTests
    {
        [Fact]
        public void SharedRestStartsWhenBothRestAndStopsWhenOneGetsUp()
        {
            var (host, partner) = Connected(27910);
            using (host) using (partner)
            {
                host.Do("key R");
                // Waiting for the host's own line before the partner presses R fixes the order, so
                // the host logs its own rest before Joiny's.
                host.WaitFor("We sat down to rest.");
                partner.Do("key R");
                host.WaitFor("Joiny sat down to rest.");
                // The fast clock starts only once both players rest, and each side reports it in
                // its own words.
                host.WaitFor("Everyone is resting: time runs fast.");
                partner.WaitFor("Everyone is resting: our clock runs fast too.");

                // A second R press ends the partner's rest, and one player getting up is enough to
                // restore the normal pace on both sides.
                partner.Do("key R");
                host.WaitFor("Joiny got up.");
                host.WaitFor("Not everyone is resting: time keeps its pace.");
                partner.WaitFor("Not everyone is resting: our clock keeps its pace.");
            }
        }

        [Fact]
        public void AGiftFromTheItemMenuReachesThePartnerWithinReach()
        {
            var (host, partner) = Connected(27911);
            using (host) using (partner)
            {
                // Each wait gives the menu time to open or redraw before the next click picks an
                // entry by its text.
                host.Do("key I", "wait 0.3", "click apple", "wait 0.3", "click Give to Joiny");
                host.WaitFor("Gave apple to Joiny.");
                partner.WaitFor("Hosty gave us apple.");
                partner.Do("key I", "wait 0.3");
                Assert.Contains("[apple]", partner.Show());

                // Ten steps away the partner is out of reach: the menu offers the gift disabled.
                partner.Do("key I");
                for (var i = 0; i < 10; i++) partner.Do("key D", "wait 0.1");
                // The two-second wait gives the host time to see the partner's new position before
                // it opens the stick stack's menu.
                host.Do("wait 2", "click stick x5", "wait 0.3");
                Assert.Contains("[(Give to Joiny)]", host.Show());
            }
        }

        [Fact]
        public void AGiftOfPartOfAStackGivesTheCountChosenInTheCountWindow()
        {
            var (host, partner) = Connected(28341);
            using (host) using (partner)
            {
                // The count window opens on the whole stack of five sticks; the host gives two.
                host.Do("key I", "wait 0.3", "click stick x5", "wait 0.3", "click Give to Joiny", "wait 0.3", "click 5", "type 2", "click btn_ok");
                partner.WaitFor("Hosty gave us stick x2.");
                partner.Do("key I", "wait 0.3");
                Assert.Contains("[stick x2]", partner.Show());
                // The host keeps the rest of the stack: 5 - 2 = 3 sticks.
                Assert.Contains("[stick x3]", host.Show());
            }
        }
    }
}
