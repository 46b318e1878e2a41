using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static GK2Coop.Tests.JoinByIpTests;

namespace GK2Coop.Tests
{
    /// <summary>Sync, part 2: progress shared between host and partner.</summary>
    public class SyncProgressTests
    {
        /// <summary>
        /// hostEnv stays null unless a test gives one, and is passed on as it is.
        /// </summary>
        private static (Game host, Game partner) Connect(int port, string hostMore = "", string partnerMore = "", Dictionary<string, string> hostEnv = null)
        {
            var (host, partner) = SyncWorldTests.Connected(port, hostMore, partnerMore, hostEnv: hostEnv);
            host.Do("click Close");
            return (host, partner);
        }

        /// <summary>
        /// Gives a partner who is new to the host's save a new game's bag.
        /// </summary>
        private const string StarterKit = "[Player]\nNewPartnerStartsWith = StarterKit\n";

        // Five steps north from the start: beside the bishop (7 m north).
        private static void ToTheBishop(Game game)
        {
            // Five W presses put the player 5 m north, 2 m short of the bishop, and then wait half
            // a second.
            for (var i = 0; i < 5; i++) game.Do("key W", "wait 0.1");
            game.Do("wait 0.5");
        }

        [Fact]
        public void TheHostsTechReachesThePartnerAndThePartnersTechIsBoughtOnTheHost()
        {
            var (host, partner) = Connect(27950);
            using (host) using (partner)
            {
                // The host unlocks carpentry in its own tree, and the unlock is sent to everyone.
                host.Do("key T", "wait 0.3", "click tech_carpentry");
                host.WaitFor("Tech 'tech_carpentry' unlocked on the host; sent to everyone.");
                partner.WaitFor("Applied tech 'tech_carpentry' from the host.");

                // The partner's click only asks. The host buys masonry with the shared points and
                // sends the unlock back.
                partner.Do("key T", "wait 0.3", "click tech_masonry");
                partner.WaitFor("Asked the host to buy tech 'tech_masonry'.");
                host.WaitFor("Joiny bought tech 'tech_masonry' with the shared points.");
                partner.WaitFor("Applied tech 'tech_masonry' from the host.");
                partner.Do("wait 0.3");
                var screen = partner.Show();
                // Both techs show as unlocked in the partner's tree: the host's own and the one
                // the partner asked for.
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
                // Q sends the partner's quest trigger, which the host runs.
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
                // Sends 241 presses, one more than the 240 let in within 60 s.
                partner.Do(Enumerable.Repeat("key Q", 241).ToArray());
                host.WaitFor("Joiny sent story triggers more than 240 times in 60 s; the rest of this 60 s are: refused.", 90);
                // The triggers let in run a moment later; the rest never do.
                host.Do("wait 1");
                host.Show();
                // 240 triggers ran; the 241st was refused.
                Assert.Equal(240, Regex.Matches(host.Output, "Running Joiny's quest trigger").Count);
            }
        }

        [Fact]
        public void APartnersTownOrderCountsOnTheHostWhoseAchievementReachesThePartner()
        {
            var (host, partner) = Connect(27954);
            using (host) using (partner)
            {
                // The partner delivers the meat onto the order crate, then collects the done order's reward on the board.
                partner.Do("key O", "wait 0.3", "click Put order_meat on the board", "wait 0.2", "key O");
                // Four steps west and two north put the partner by the meat, a step south of the
                // crate.
                for (var i = 0; i < 6; i++) partner.Do(i < 4 ? "key A" : "key W", "wait 0.1");
                // C then U puts the meat on the crate, which the host runs as a delivery.
                partner.Do("key C", "wait 0.3", "key U");
                host.WaitFor("Ran Joiny's delivery onto town_palette");
                // After a 3 s wait the partner collects the done order's reward on the board.
                partner.Do("wait 3", "key O", "wait 0.3", "click Collect order_meat", "wait 0.2", "key O");
                // The partner counts the progress for everyone, the host unlocks the achievement,
                // and the unlock comes back to the partner.
                partner.WaitFor("Achievement progress 'order_done' +1 here: counting it for the other players too.");
                host.WaitFor("Achievement ach_first_town_order unlocked here: unlocking it for the partners too.");
                partner.WaitFor("Achievement ach_first_town_order unlocked for us (the host's game unlocked it).");
                // The host's log also names the player whose progress it was.
                Assert.Contains("Achievement progress 'order_done' +1: Joiny did it.", host.Output);
            }
        }

        [Fact]
        public void TheHostsTalkIsMirroredAsALineInThePartnersChat()
        {
            var (host, partner) = Connect(27955);
            using (host) using (partner)
            {
                // G starts the host's talk with the merchant near the start.
                host.Do("key G");
                host.Show();
                partner.Do("wait 1");
                Assert.Contains(partner.Show(), line => line.Contains("Merchant") && line.Contains("Good day, keeper."));
            }
        }

        [Fact]
        public void APartnersBookAndTalentLevelReachTheHost()
        {
            var (host, partner) = Connect(28060, StarterKit);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // Using the book teaches the partner a craft, which is sent to the host and
                // shared.
                partner.Do("key I", "wait 0.3", "click book_masonry", "wait 0.3", "click Use", "wait 0.2", "key I");
                partner.WaitFor("We learned Craft 'craft_grave_stone'; sent to the host.");
                host.WaitFor("Joiny learned Craft 'craft_grave_stone' in their game: learned here and shared.");

                // Studying a talent level is bought in the host's game.
                partner.Do("key T", "wait 0.3", "click Study burial_2");
                host.WaitFor("Joiny: talent PurchaseLevel 'burial_2' 0.");
                // Bought in the host's game, it comes back, and the partner's own talents reach the host.
                host.Logged("Joiny's talents: burial 1/2 0p, 1 talent perks.");
            }
        }

        [Fact]
        public void APartnerWhoStudiedATalentLevelHasItWhenTheyRejoinTheHostsSavedWorld()
        {
            var (host, partner) = Connect(28381);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                partner.Do("key T", "wait 0.3", "click Study burial_2", "wait 0.3", "key T");
                host.Logged("Joiny's talents: burial 1/2 0p, 1 talent perks.");
                // F8 opens the co-op menu, where the partner leaves.
                partner.Do("key F8", "wait 0.3", "click Leave");
                // The host keeps the leaving partner's character for its next save.
                host.WaitFor("Partner characters kept for the host's next save (Joiny left): Joiny.");
                // The host saves the world with the partner's character, loads it again and hosts it.
                host.Do("key F8", "wait 0.3", "click Stop hosting", "wait 0.2", "click btn_ok", "wait 0.3", "click Close", "wait 0.2",
                    "key Escape", "wait 0.3", "click Main menu");
                host.WaitFor("Saved 1 partner(s) in the save: Joiny.");
                // Continue loads that save, and the host hosts it again on the same port.
                host.Do("wait 0.5", "click Continue", "wait 0.5", "key F8", "wait 0.3", "click Host this world");
                host.WaitFor("Hosting on port 28381");
                // The partner joins again and gets back the talent level they studied before.
                partner.Do("wait 0.5", "click Close", "click Co-op", "wait 0.3", "click Join");
                partner.WaitFor("Our talents here: our own levels (burial 1/2 0p");
            }
        }

        [Fact]
        public void APartnersGraveKitRunsItsWorldScriptsOnTheHost()
        {
            var (host, partner) = Connect(28061, StarterKit);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // Using the grave kit sends two world-changing script calls to the host's game.
                partner.Do("key I", "wait 0.3", "click grave_kit", "wait 0.3", "click Use", "wait 0.2", "key I");
                partner.WaitFor("Using grave_kit: 2 script call(s) that change the shared world sent to the host's game");
                host.WaitFor("Ran Joiny's 'SpawnWgo(\"grave\")' (Using grave_kit) here.");
                // The grave stands in the partner's world too, and the quest it started grew the story's bag.
                partner.Logged("Created grave (");
                host.WaitFor("A quest script changed the bag by +2: the story's bag slots are now 2, for the partners too.");
                partner.WaitFor("The host's story changed the bag by +2: ours now has 22 slots.");
                // The grave was placed before its quest opened: the host counts it once things are quiet.
                host.WaitFor("Counting OBJECT_WAS_PLACED 'grave' for quest 'quest_tend_graves' (done before the quest opened).");
                partner.WaitFor("Quest 'quest_tend_graves': IN_PROGRESS -> DONE (from the host).");
            }
        }

        [Fact]
        public void APartnersTalkWithTheBishopRunsOnTheHostAndThePartnerPicksTheAnswer()
        {
            var (host, partner) = Connect(28062);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                // The host comes along (the talk needs the host near); the partner, beside the host, steps west to the bishop.
                ToTheBishop(host);
                ToTheBishop(partner);
                // From beside the host, one step west reaches the bishop, and G starts the talk.
                partner.Do("key A", "wait 0.3", "key G");
                partner.WaitFor("Forwarded talk with npc_bishop");
                host.WaitFor("Running Joiny's talk with npc_bishop on the host.");
                // Three answers are offered, and the partner is the one who picks.
                partner.WaitFor("Showing the answer menu (we pick): bishop_blessing / bishop_rite / common_bye.");
                partner.Do("click Bless me, father.");
                host.WaitFor("Joiny picked 'bishop_blessing'.");
                host.Do("wait 0.5");
                // The partner's pick shows in the host's chat under their name.
                Assert.Contains(host.Show(), line => line.Contains("Joiny") && line.Contains("Bless me, father."));
            }
        }

        [Fact]
        public void TheHostsTalkWaitsForThePartnerWhoCallsItOff()
        {
            // RequireBothPlayers makes talks wait for everyone, and StandInForHost = false keeps
            // the partner from standing in for the host.
            var (host, partner) = Connect(28063,
                "[Story]\nRequireBothPlayers = true\nStandInForHost = false\n[Advanced]\nSettingsVersion = 2\n");
            using (host) using (partner)
            {
                // The partner is ten steps east, well outside the 8 m everyone must be within: the talk waits.
                partner.WaitFor("Join fix done");
                // Ten D presses put the partner 10 m east.
                for (var i = 0; i < 10; i++) partner.Do("key D", "wait 0.1");
                ToTheBishop(host);
                host.Do("wait 1", "key G");
                host.WaitFor("Hosty wants to talk to npc_bishop; waiting for everyone to gather.");
                // The partner calls off the host's waiting talk from the F8 menu.
                partner.Do("wait 1", "key F8", "wait 0.5", "click Cancel the talk request");
                host.WaitFor("Talk gathering for npc_bishop ended (cancelled by Joiny).");
            }
        }

        [Fact]
        public void ThePartnerStandsInForTheHostsBurialRite()
        {
            var (host, partner) = Connect(28064);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                ToTheBishop(host);
                // The rite starts the scene in which the partner stands in for the host.
                host.Do("key G", "wait 0.3", "click Read the burial rite.");
                // The scene's first line waits for the partner to stand in; its text screen is shown to them.
                partner.WaitFor("Watch mode on (cinematic).");
                partner.WaitFor("Standing in for the host");
                host.WaitFor("until Joiny is here to see it.");
                partner.WaitFor("Showing the host's text screen 'The bishop reads the rite over the old graves.'.");
                partner.WaitFor("Watch mode off");
            }
        }

        [Fact]
        public void TheHostsTalkIsInThePartnersChatAndTheBishopsBatIsThePartnersToo()
        {
            var (host, partner) = Connect(28065);
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                ToTheBishop(host);
                host.Do("key G", "wait 0.3", "click Bless me, father.");
                // The host's blessing gave them a bat, and the partner, who had none, gets one
                // too.
                partner.WaitFor("The host has a BaseballBat (bat) and we had none: got ours (bat).");
                var chat = partner.Show();
                Assert.Contains(chat, line => line.Contains("Bishop") && line.Contains("Peace be with you, keeper."));
                Assert.Contains(chat, line => line.Contains("Hosty") && line.Contains("Bless me, father."));
            }
        }

        // The screen, read until a line holds the text.
        private static void OnScreen(Game game, string text)
        {
            // Checks up to 30 times, 0.2 s apart (about 6 s), and stops as soon as a line holds
            // the text. The assert after it fails the test if none does.
            for (var i = 0; i < 30 && !game.Show().Any(l => l.Contains(text)); i++) game.Do("wait 0.2");
            Assert.Contains(game.Show(), l => l.Contains(text));
        }

        [Fact]
        public void TheStorysItemInTheHostsIntroReachesThePartner()
        {
            // The host's new game starts in its guided intro.
            var (host, partner) = Connect(28200, hostEnv: new Dictionary<string, string> { ["GK2COOP_GAME_INTRO"] = "1" });
            using (host) using (partner)
            {
                partner.WaitFor("Join fix done");
                ToTheBishop(host);
                host.Do("key G", "wait 0.3", "click Bless me, father.");
                // The intro's bat from the bishop goes to the partners as well.
                host.WaitFor("Tutorial: the story gave bat x1; partners get theirs too.");
                partner.WaitFor("Tutorial item bat x1 added to our inventory.");
                host.Logged("The intro is under way (chapter 1): everyone gets its items.");
            }
        }

        [Fact]
        public void APartnersTalentLockedCraftIsJudgedOnTheHostByThePartnersOwnTalent()
        {
            const int port = 28201;
            // Built by hand, without Connect, so the host can act before anyone joins; using var
            // disposes both games when the method ends.
            using var host = new Game(config: Config("Hosty", port, "[Hosting]\nAskFirst = Nobody\n" + StarterKit));
            using var partner = new Game(config: Config("Joiny", port));
            // Before anyone joins, the host studies the burial talent's second level, which the grave cross needs.
            host.WaitFor("loaded.");
            // Starts a new game, studies burial_2, closes the tree and hosts, all before the
            // partner joins.
            host.Do("click New game", "wait 0.5", "key T", "wait 0.3", "click Study burial_2", "key T",
                "key F8", "wait 0.3", "click Host this world");
            host.WaitFor($"Hosting on port {port}");
            // Join, from JoinByIpTests, connects the partner to the waiting host.
            Join(partner);
            host.Do("click Close");
            // New here, the partner has none of the host's levels.
            host.Logged("Joiny's talents: burial 1/1 1p, 0 talent perks.");
            // The host makes a cross at the bench with its own level, which is enough.
            host.Do("key J", "wait 0.3", "click make grave_cross", "wait 0.2", "click work");
            host.WaitFor("Made grave_cross x1 at workbench: into our bag.");
            // Stops working and closes the bench, so the partner can use it.
            host.Do("click stop working", "key J");
            // Once the host has let go of the bench, the partner makes one: the host's game finds them below the level.
            partner.Do("wait 1.5", "key J", "wait 0.3", "click make grave_cross", "wait 0.5", "click work");
            // The partner's cross fails in the host's game, which judges it by the partner's own
            // level.
            OnScreen(partner, "grave_cross: failed");
        }

        [Fact]
        public void AFarPartnerIsBroughtToTheHostsSceneAndHearsItsMusic()
        {
            // partnerMore sets StandInForHost = false on the partner's side, so they only watch
            // the host's scene.
            var (host, partner) = Connect(28202, partnerMore: "[Story]\nStandInForHost = false\n");
            using (host) using (partner)
            {
                // The partner walks 15 m east (past the 12 m TeleportDistance) and looks around; the host goes to the bishop.
                partner.WaitFor("Join fix done");
                // Fifteen D presses put the partner 15 m east, farther than the 12 m
                // TeleportDistance.
                for (var i = 0; i < 15; i++) partner.Do("key D", "wait 0.1");
                partner.Do("key L");
                ToTheBishop(host);
                host.Do("key G", "wait 0.3", "click Read the burial rite.");
                // The host's scene brings the far partner to the host, and the partner hears the
                // scene's music.
                partner.WaitFor("Brought the joining player next to the host (");
                OnScreen(partner, "Music: burial_rite");
            }
        }
    }
}
