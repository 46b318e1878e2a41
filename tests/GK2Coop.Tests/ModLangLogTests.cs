/*
 * Tests for how the co-op handles other mods. Each test starts one or more Game instances, each
 * with its own config, port and sometimes a prepared player folder. It then drives the games with
 * clicks and keys and checks their output, screen and log files. The areas covered are mod-list
 * checks at join time, notices about known mods of another build, the menu's translation files,
 * session-log rotation and contents, and mods whose partner-side actions must reach the host.
 * WithPlugins, PartnerWith, TryToJoin and Read are the shared helpers; every test uses its own
 * port, so games from different tests never meet.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static GK2Coop.Tests.JoinByIpTests;

namespace GK2Coop.Tests
{
    public class ModLangLogTests
    {
        /// <summary>
        /// Only presses Join and does not wait for the outcome, so a test can go on to wait for a
        /// refusal line instead of a successful join.
        /// </summary>
        private static void TryToJoin(Game partner)
        {
            partner.WaitFor("loaded.");
            partner.Do("click Co-op", "wait 0.3", "click Join");
        }

        [Fact]
        public void AHostOnlyModIsTurnedAwayEvenWhenAnyModsMayJoin()
        {
            // AskFirst = Nobody keeps the host from holding the joiner for approval, so the mod
            // check alone decides the join.
            using var host = new Game(config: Config("Hosty", 27880, "[Hosting]\nAskFirst = Nobody\n"));
            // The partner carries a host-only mod and an unrelated one; the expected refusal names
            // only Zombie Care, so the unrelated mod is no obstacle.
            using var partner = new Game(config: Config("Joiny", 27880),
                mods: new[] { "gk2.ZombieCare=Zombie Care=1.0.0", "com.example.free=Free Mod=1.0.0" });
            HostThisWorld(host, 27880);
            TryToJoin(partner);
            Assert.EndsWith("The host turned you away: turn off Zombie Care 1.0.0: the host's game runs that for everyone in its world",
                partner.WaitFor("The host turned you away:", 60));
            host.WaitFor("Rejected client", 60);
        }

        [Fact]
        public void UnderSameAsMineTheJoinerIsToldWhichModsDifferAndClientSideModsDontCount()
        {
            // Under SameAsMine the joiner's mod list must match the host's; the host's
            // gk2.hudnumbers is a client-side mod, so it never shows in the refusal.
            using var host = new Game(config: Config("Hosty", 27881, "[Hosting]\nAskFirst = Nobody\nOtherMods = SameAsMine\n"),
                mods: new[] { "com.example.shared=Shared Mod=1.0.0", "com.example.hostextra=Host Extra=2.0.0", "gk2.hudnumbers=GK2 HUD Numbers=1.0.0" });
            // The using block disposes the refused game before Samey starts on the same port, so
            // the host sees a new join afterwards.
            using (var differs = new Game(config: Config("Joiny", 27881),
                mods: new[] { "com.example.shared=Shared Mod=1.1.0", "com.example.own=Own Mod=1.0.0", "gk2.whattimeisit=What Time Is It=1.0.0" }))
            {
                HostThisWorld(host, 27881);
                TryToJoin(differs);
                // The refusal lists what to add, then what to turn off, then versions to change;
                // the joiner's client-side gk2.whattimeisit is absent from it.
                Assert.EndsWith("The host turned you away: this world needs the host's mods: add Host Extra 2.0.0; turn off Own Mod 1.0.0; " +
                    "use Shared Mod 1.0.0 (you have 1.1.0)", differs.WaitFor("The host turned you away:", 60));
            }
            // Samey has the host's two shared mods at the host's versions and differs only by a
            // client-side mod, so this join must succeed.
            using var same = new Game(config: Config("Samey", 27881),
                mods: new[] { "com.example.shared=Shared Mod=1.0.0", "com.example.hostextra=Host Extra=2.0.0", "gk2.whattimeisit=What Time Is It=1.0.0" });
            Join(same);
            host.WaitFor("Hosting. Samey is in your world.", 60);
        }

        [Fact]
        public void AModTheGamesModLoaderLoadedCountsAsOneOfTheHostsMods()
        {
            // Any assembly will do as the mod's code: this one, in the game's Kebo/mods/Foo folder.
            var dir = Path.Combine(Path.GetTempPath(), "gk2coop-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Kebo", "mods", "Foo"));
            // The copied assembly is only a file to be found in Kebo/mods/Foo; the host reports it
            // as "Kebo: Foo 1.0.0" and the partner, who has no mods, is told to add it.
            File.Copy(typeof(ModLangLogTests).Assembly.Location, Path.Combine(dir, "Kebo", "mods", "Foo", "Foo.dll"));
            using var host = new Game(dir, Config("Hosty", 27882, "[Hosting]\nAskFirst = Nobody\nOtherMods = SameAsMine\n"));
            using var partner = new Game(config: Config("Joiny", 27882));
            HostThisWorld(host, 27882);
            TryToJoin(partner);
            var refusal = partner.WaitFor("The host turned you away:", 60);
            Assert.Contains("Kebo: Foo 1.0.0 is a mod loaded outside BepInEx: it counts as one of our mods.", host.Output);
            Assert.EndsWith("The host turned you away: this world needs the host's mods: add Kebo: Foo 1.0.0", refusal);
        }

        [Fact]
        public void KnownModsOfAnotherBuildGetOneNoticeAndOtherModsNone()
        {
            // Prefix of the single combined notice; the test counts lines starting with it.
            const string notice = "GK2 Co-op was made to work with";
            using var known = new Game(mods: new[] { "gk2.longerdays=GK2 Longer Days=1.5.0",
                "example.author.gk2.recipepin=Pin My Recipe=1.6.0", "com.example.other=Other Mod=1.0.0" });
            using var unknown = new Game(mods: new[] { "com.example.other=Other Mod=1.0.0" });
            // Both games start a new game, which is when the notices about known mods appear.
            foreach (var game in new[] { known, unknown }) { game.WaitFor("loaded."); game.Do("click New game", "wait 1.5"); }

            // 1.5.0 differs from the known 1.6.0, so the Longer Days feature in co-op is switched
            // off for this game.
            known.WaitFor("GK2 Longer Days 1.5.0 isn't the one we know (1.6.0): in co-op, a joiner's day is as long as the host's is off.");
            var lines = known.Show().Where(l => l.StartsWith(notice)).ToList();
            // Both known mods end up in one line, Pin My Recipe first, even though its version
            // string equals the known one.
            Assert.Equal("GK2 Co-op was made to work with Pin My Recipe 1.6.0, and your 1.6.0 has changed where we reach in; " +
                "GK2 Longer Days 1.6.0, and your 1.5.0 has changed where we reach in. In co-op they may not work right together " +
                "until GK2 Co-op is updated (Co-op menu, Mods page).", Assert.Single(lines));

            // Other Mod is not a known mod, so the game holding only it gets no notice of either
            // kind.
            Assert.DoesNotContain(unknown.Show(), l => l.StartsWith(notice));
            Assert.DoesNotContain("the one we know", unknown.Output);
            Assert.DoesNotContain("GK2 Co-op was made for", unknown.Output);
        }

        [Fact]
        public void TheMenuFollowsTheGamesLanguageFromItsTranslationFileOrStaysInEnglish()
        {
            var dir = Path.Combine(Path.GetTempPath(), "gk2coop-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config", "GK2Coop-lang"));
            // A line starting with # is skipped; each "en:" line is followed by its "de:" text.
            // The German line swaps {0} and {1}, which the Mods check below depends on.
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "GK2Coop-lang", "de.txt"),
                "# the co-op menu in German\nen: Host from here\nde: Von hier aus hosten\n" +
                "en: Mods ({0} yours, {1} approved)\nde: Mods ({1} freigegeben, {0} eigene)\n");
            // ApprovedMods lists two entries (a;b) and the game has one mod, so the Mods label
            // gets {0} = 1 and {1} = 2.
            using var game = new Game(dir, Config("Solo", 27883, "[Hosting]\nApprovedMods = a;b\n"),
                mods: new[] { "com.example.one=One=1.0.0" });
            game.WaitFor("loaded.");
            // The English label is checked first, before any language change.
            game.Do("key F8", "wait 0.3");
            Assert.Contains("[Host from here]", game.Show());

            // The player sets the game to German in the game's own settings window.
            game.Do("click Close", "click Settings", "wait 0.3", "click Next language", "click Back", "key F8", "wait 0.3");
            // The mod counts the two translated pairs from the file and none built in.
            game.WaitFor("The mod's text in 'de': 2 lines (0 built in, 2 from GK2Coop-lang).");
            Assert.Contains("[Von hier aus hosten]", game.Show());
            game.Do("key F9", "wait 0.3");
            // The swapped placeholders give "2 freigegeben, 1 eigene" where English would read
            // "Mods (1 yours, 2 approved)".
            Assert.Contains("[Mods (2 freigegeben, 1 eigene)]", game.Show());

            // French has no text of the mod's: English stays.
            game.Do("click Close", "click Settings", "wait 0.3", "click Next language", "click Back", "key F8", "wait 0.3");
            game.WaitFor("The game is in 'fr': the mod has no text in it, so it stays in English.");
            Assert.Contains("[Host from here]", game.Show());
        }

        [Fact]
        public void TheSessionLogKeepsTheNewestTwelveAndHoldsSnapshotsCountersAndUnityErrors()
        {
            var dir = Path.Combine(Path.GetTempPath(), "gk2coop-tests", Guid.NewGuid().ToString("N"));
            var logs = Path.Combine(dir, "BepInEx", "GK2Coop-logs");
            Directory.CreateDirectory(logs);
            // Thirteen old logs with timestamps 00 to 12; the pause between writes gives each file
            // a distinct write time, so the order is clear when the oldest are chosen for
            // deletion.
            for (var i = 0; i < 13; i++)
            {
                File.WriteAllText(Path.Combine(logs, $"coop_2020-01-01_00-00-{i:00}_pid1.log"), "old");
                Thread.Sleep(20);
            }
            // A save the game can't read: loading it is an error Unity reports.
            Directory.CreateDirectory(Path.Combine(dir, "save", "Saves"));
            // Text that isn't a save, so that loading it raises the error counted below.
            File.WriteAllText(Path.Combine(dir, "save", "Saves", "broken.sav"), "not a save");

            // A second game in its own folder with detailed logging off, used at the end to show
            // that snapshots are left out.
            using var quiet = new Game(config: Config("Quiet", 27885, "[Debug]\nVerboseLogging = false\n"));
            using var host = new Game(dir, Config("Hosty", 27884, "[Hosting]\nAskFirst = Nobody\n"));
            quiet.WaitFor("loaded.");
            quiet.Do("click Co-op", "wait 0.3", "click Host from here");
            host.WaitFor("loaded.");
            // Once the host has loaded, its new log has joined the thirteen old ones; fourteen
            // files cut to twelve means the two oldest, 00 and 01, are removed.
            var files = Directory.GetFiles(logs).Select(Path.GetFileName).ToList();
            Assert.Equal(12, files.Count);
            Assert.DoesNotContain("coop_2020-01-01_00-00-00_pid1.log", files);
            Assert.DoesNotContain("coop_2020-01-01_00-00-01_pid1.log", files);
            Assert.Contains("coop_2020-01-01_00-00-02_pid1.log", files);
            // The only name that doesn't start with the old prefix is this session's log.
            var log = Path.Combine(logs, files.Single(f => !f.StartsWith("coop_2020")));

            // Before the session the error is the single-player game's; in the session, it is logged three
            // times, then only counted.
            host.Do("click Continue");
            // The first load fails before any co-op session exists.
            host.WaitFor("[Exception] JsonReaderException");
            host.Do("click Co-op", "wait 0.3", "click Host from here");
            host.WaitFor("Hosting on port 27884 from the menu.");
            using var partner = new Game(config: Config("Joiny", 27884));
            TryToJoin(partner);
            host.WaitFor("Joiny is waiting in the lobby.", 60);
            host.Do("click Close");
            // Five more loads inside the session give five errors; the log keeps three in full and
            // only counts the rest.
            for (var i = 0; i < 5; i++) host.Do("click Continue", "wait 0.1");
            for (var i = 0; i < 5; i++) host.WaitFor("[Exception] JsonReaderException");

            // Message counters ride on a snapshot once a (game) minute.
            string text = null;
            // Polls once a second for up to 240 seconds until a snapshot shows both sent and
            // received counters, in the form name=count/sizeKB.
            for (var tries = 0; tries < 240 && !Regex.IsMatch(text ?? "", @"msgs\(sent\[\S+=\d+/\d+KB.*recv\[\S+=\d+/\d+KB"); tries++)
            {
                Thread.Sleep(1000);
                text = Read(log);
            }
            // The first snapshot is taken while listening and before any message, so both counter
            // lists read [-].
            Assert.Matches(@"\[snapshot\] listening=True .*msgs\(sent\[-\] recv\[-\]\)", text);
            Assert.Matches(@"\[snapshot\] .*msgs\(sent\[\S+=\d+/\d+KB.*recv\[\S+=\d+/\d+KB", text);
            // Exactly three session errors are logged in full with the HOST tag.
            Assert.Equal(3, Regex.Matches(text, @"HOST   UNITY Exception: JsonReaderException").Count);
            Assert.Contains("UNITY (further repeats of this error are counted, not logged) JsonReaderException", text);
            // Four copies of the error's own message, one more than the three HOST-tagged lines of
            // the session.
            Assert.Equal(4, Regex.Matches(text, "JsonReaderException: Unexpected").Count);
            // Without detailed logs, no snapshots.
            quiet.WaitFor("Hosting on port 27885 from the menu.");
            // The quiet game's log folder holds a single file, and it has no snapshot line.
            Assert.DoesNotContain("[snapshot]", Read(Directory.GetFiles(Path.Combine(quiet.Dir, "BepInEx", "GK2Coop-logs")).Single()));
        }

        [Fact]
        public void PinMyRecipeCountsAPartnersCraftMadeOnTheHostForTheirPin()
        {
            // StarterKit gives the new partner starting items, which the craft below pays from ("1
            // paid").
            var (host, partner) = PartnerWith("PinMyRecipe", 28140, "[Player]\nNewPartnerStartsWith = StarterKit\n");
            using (host) using (partner)
            {
                Assert.Contains("Pin My Recipe 1.6.0 is here: a partner's crafts count for its pins.", partner.Output);
                partner.Do("click pin plank", "key J", "wait 0.3", "click make plank");
                // The craft happens on the host, under the partner's name.
                host.WaitFor("Joiny queued craft_plank x1 at workbench (1 paid).");
                // The pin in the partner's game counts the craft made on the host.
                Assert.Contains("plank pinned: made 1", partner.Screen("plank pinned: made 1"));
            }
        }

        [Fact]
        public void MoveBuildingsAPartnersUpgradeInPlaceIsMadeOnTheHost()
        {
            var (host, partner) = PartnerWith("MoveBuildings", 28141);
            using (host) using (partner)
            {
                Assert.Contains("GK2 Move Buildings 0.7.5 is here: upgrades in place go through the host.", partner.Output);
                // The host's keys set up the fence that the partner then finds at (0.0, 1.0).
                host.Do("key N", "wait 0.1", "key Space", "key N");
                partner.Do("key A", "key L");
                partner.Screen("fence at (0.0, 1.0)");
                // Outside build mode, where the partner's own upgrade would stay in their game.
                partner.Do("key F2");
                // The upgrade reaches the host as a world Replace from client 1, and the host's
                // scan then shows fence_stone in the fence's place.
                host.WaitFor("Client 1 sent world Replace for fence_stone ");
                host.Do("key L");
                Assert.Contains("fence_stone at (0.0, 1.0)", host.Screen("fence_stone at (0.0, 1.0)"));
            }
        }

        [Fact]
        public void KeepersRelocationAStationThePartnerMovesMovesInTheHostsGame()
        {
            var (host, partner) = PartnerWith("Relocation", 28142);
            using (host) using (partner)
            {
                Assert.Contains("Keeper's Relocation Service 2.3.7 is here: moved stations move in everyone's game.", partner.Output);
                // The partner comes in at (1.2, -0.4), 2.6 m from the workbench.
                partner.Do("key F3", "key W", "key W", "key F3");
                // The host gives positions as (x, y, z); the workbench moves from (2.00, 0.00,
                // -2.00) to where the partner set it down.
                host.WaitFor("Moved workbench from (2.00, 0.00, -2.00) to (1.20, 0.00, 2.60), as in the other game.");
            }
        }

        [Fact]
        public void AGraveMoveAGraveThePartnerMovesMovesInTheHostsGame()
        {
            var (host, partner) = PartnerWith("GraveMove", 28143);
            using (host) using (partner)
            {
                Assert.Contains("A Grave Move 1.0.9 is here: moved graves and benches move in everyone's game.", partner.Output);
                // Two steps east and three south reach the grave; F4 picks it up, four steps north
                // carry it, and F4 sets it down.
                partner.Do("key D", "key D", "key S", "key S", "key S", "key F4", "key W", "key W", "key W", "key W", "key F4");
                host.WaitFor("Moved grave_old from (4.00, 0.00, -4.00) to (3.20, 0.00, 1.60), as in the other game.");
            }
        }

        [Fact]
        public void AModOnlyTheModFrameworkLoadsCountsAsOneOfTheHostsMods()
        {
            var dir = WithPlugins("Framework");
            Directory.CreateDirectory(Path.Combine(dir, "GK2Framework", "mods"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "FrameworkMod.dll"), Path.Combine(dir, "GK2Framework", "mods", "FrameworkMod.dll"));
            using var host = new Game(dir, Config("Hosty", 28144, "[Hosting]\nAskFirst = Nobody\nOtherMods = SameAsMine\n"));
            using var partner = new Game(config: Config("Joiny", 28144));
            HostThisWorld(host, 28144);
            TryToJoin(partner);
            var refusal = partner.WaitFor("The host turned you away:", 60);
            Assert.Contains("Tidy Graves 1.0.0 (example.gk2fw.tidygraves) is a mod only the GK2 Mod Framework loads (no BepInEx plugin): " +
                "it counts as one of our mods.", host.Output);
            // Both the framework and the mod it loaded must be added, so the partner, with no
            // mods, is refused.
            Assert.EndsWith("The host turned you away: this world needs the host's mods: add GK2 Mod Framework 1.0.0, Tidy Graves 1.0.0", refusal);
        }

        // A player's folder whose BepInEx/plugins holds these stand-ins of other mods (stubs/Mods, built beside the tests).
        internal static string WithPlugins(params string[] mods)
        {
            // A fresh folder named by a GUID, so no two games share files.
            var dir = Path.Combine(Path.GetTempPath(), "gk2coop-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "plugins"));
            // The config folder is made empty so that tests can write a mod's .cfg into it before
            // the game starts.
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            foreach (var mod in mods) File.Copy(Path.Combine(AppContext.BaseDirectory, mod + ".dll"), Path.Combine(dir, "BepInEx", "plugins", mod + ".dll"));
            return dir;
        }

        // Host and partner in one world by IP, the partner with the mod.
        private static (Game host, Game partner) PartnerWith(string mod, int port, string hostMore = "")
        {
            // Only the partner gets the mod's folder; hostMore is passed as extra host config,
            // such as the StarterKit setting.
            var (host, partner) = SyncWorldTests.Connected(port, hostMore, partnerDir: WithPlugins(mod));
            // Returns only after the partner's join is done, so the caller's keys and clicks act
            // in the shared world.
            partner.WaitFor("Join fix done");
            return (host, partner);
        }

        private static string Read(string file)
        {
            // FileShare.ReadWrite lets this open a log that a running game still has open for
            // writing.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }
    }
}
