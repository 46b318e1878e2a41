/*
 * Runs a host game and a partner game in one world, each test on its own port, and checks through
 * their logs and screens that story items, crafts, money and village buffs are settled in the
 * host's game. Connected, from SyncWorldTests, starts the pair, and both games are disposed when
 * the test ends. Every test waits for the partner's join to finish, then presses keys and clicks
 * in one game while waiting for the matching log line in the other.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static GK2Coop.Tests.SyncWorldTests;

namespace GK2Coop.Tests
{
    // Story drops, crafting and the economy with a host and a partner in one world (ports 28040-28059).
    public class SyncCraftTests
    {
        [Fact]
        public void AStoryItemTheHostDropsStaysForTheHost()
        {
            // No other test uses this port, so two hosts never listen on the same one.
            var (host, partner) = Connected(28040);
            using (host) using (partner)
            {
                // Nothing is done until the partner has finished joining, so each later step acts
                // on a world that is already shared.
                partner.WaitFor("Join fix done");
                // Opens the bag, picks the letter and drops it, with short waits so each window is
                // open before the next click.
                host.Do("key I", "wait 0.3", "click keeper_letter", "wait 0.3", "click Drop");
                partner.Logged("Mirrored drop keeper_letter x1 (");
                // It lies on the partner's ground too, but their pickup is refused (said at most every 3 s of the game's
                // clock, counted from its start), and the host's goes ahead.
                partner.Do("wait 1.5", "key F");
                // Screen is given the text it should show, and its result is checked for that text
                // again.
                Assert.Contains("That's for Hosty to pick up (it's part of the story).", partner.Screen("That's for Hosty to pick up (it's part of the story)."));
                host.Do("key F");
                partner.Logged("Mirrored pickup of keeper_letter (");
                // The host's own pickup is not mirrored back to the host: only the partner logs
                // it.
                Assert.DoesNotContain("Mirrored pickup of keeper_letter (", host.Log);
            }
        }

        [Fact]
        public void APartnersCraftRunsOnTheHostAndItsOutputGoesToTheirBag()
        {
            // StarterKit gives the partner a new game's bag, which holds the sticks the plank is
            // made from.
            var (host, partner) = Connected(28041, StarterKit);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                partner.Do("key J", "wait 0.3", "click make plank");
                // "1 paid" is one stack of the partner's materials, taken by the host when the
                // craft is queued.
                host.WaitFor("Joiny queued craft_plank x1 at workbench (1 paid).");
                // The host's craft shows at the partner's workbench; they work at it until it's done.
                partner.Screen("plank: 0/30");
                // The partner's work at its own bench carries the host's craft to its end.
                partner.Do("click work");
                host.WaitFor("Joiny made plank x1 at workbench: sent to their bag.");
                partner.WaitFor("Got plank x1 from workbench in the host's game: into our bag.");
                partner.Do("key J", "key I");
                var bag = partner.Screen("[plank]");
                Assert.Contains("[stick x3]", bag);
            }
        }

        [Fact]
        public void ACraftAPartnerQueuesAndTakesOutAgainIsPaidBack()
        {
            var (host, partner) = Connected(28042, StarterKit);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                partner.Do("key J", "wait 0.3", "click queue plank");
                host.WaitFor("Joiny queued craft_plank x1 at workbench (1 paid).");
                // Waits for the take-out button before clicking it.
                partner.Screen("[take out plank]");
                partner.Do("click take out plank");
                host.WaitFor("Joiny removed craft_plank from workbench's queue.");
                // The stack paid when queuing comes back as one stack, the same count that was
                // paid.
                partner.WaitFor("Got 1 stacks back from the host.");
                partner.Do("key J", "key I");
                var bag = partner.Screen("[stick x2]");
                Assert.Contains("[stick x3]", bag);
            }
        }

        [Fact]
        public void ACraftAPartnerCancelsOnTheHostGivesThemItsMaterialsBack()
        {
            var (host, partner) = Connected(28045, StarterKit);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                partner.Do("key J", "wait 0.3", "click make plank");
                host.WaitFor("Joiny queued craft_plank x1 at workbench (1 paid).");
                partner.Screen("[cancel plank]");
                partner.Do("click cancel plank");
                // Cancelling leads the host to log a refund to the partner by name, as well as the
                // cancel itself.
                host.WaitFor("Refunded 1 stacks to Joiny.");
                host.WaitFor("Joiny cancelled the craft at workbench.");
                partner.WaitFor("Got 1 stacks back from the host.");
            }
        }

        [Fact]
        public void MoneyAPartnerPicksUpIsAddedToTheHostsAsAChange()
        {
            // No StarterKit here: the coins come from the ground, not from a bag.
            var (host, partner) = Connected(28043);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // Five coins lie two steps west of the partner; both players start with 10 money, the host's total.
                partner.Do("key A", "key A", "wait 0.3", "key F");
                // The partner's pickup is sent as a change of +5, not as a new total, so the host
                // adds it to its own money.
                host.WaitFor("Joiny changed shared currencies: money=5");
                host.Do("key I");
                // The host's 10 plus the partner's change of 5 gives 15.
                Assert.Contains("money 15", host.Screen("money 15"));
            }
        }

        [Fact]
        public void AVillageBuffAPartnerStartsIsTheHostsAndEveryonesToo()
        {
            // The partner uses the banner from the new game's bag that StarterKit gives.
            var (host, partner) = Connected(28044, StarterKit);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                partner.Do("key I", "wait 0.3", "click motivator_banner", "wait 0.3", "click Use");
                // The buff goes from the partner to the host, is given to everyone there, and
                // comes back with 300 left on it.
                partner.WaitFor("Village-wide buff buff_motivator_1 from our game: sent to the host's.");
                host.WaitFor("Joiny gave everyone buff_motivator_1.");
                partner.WaitFor("Village-wide buff buff_motivator_1 from the host (300 left).");
            }
        }

        // A player new to the host's save starts with a new game's bag.
        private const string StarterKit = "[Player]\nNewPartnerStartsWith = StarterKit\n";
    }
}
