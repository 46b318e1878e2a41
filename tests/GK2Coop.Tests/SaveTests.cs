/*
 * Checks how the co-op plugin treats save files: it backs up the host's slot before a partner
 * joins, keeps partner characters in the host's save and restores them on rejoin, stops the
 * partner side from saving, and repairs certain states when a save loads. The tests reuse Config,
 * Join and HostThisWorld from JoinByIpTests. The local helpers take a game from a new world
 * through the main menu to a continued, hosted one. ContinueSave writes saves directly with the
 * game's own data types and serializer, so a test can load states that play itself can't reach.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static GK2Coop.Tests.JoinByIpTests;

namespace GK2Coop.Tests
{
    public class SaveTests
    {
        /// <summary>
        /// This config lets partners in without asking the host; tests append further keys or
        /// sections to it.
        /// </summary>
        private const string LetIn = "[Hosting]\nAskFirst = Nobody\n";

        /// <summary>
        /// This is the game's save folder inside a test game's directory; slot files and the backup
        /// folder are looked up under it.
        /// </summary>
        private static string Saves(Game game) => Path.Combine(game.Dir, "save", "Saves");

        /// <summary>The host starts a new game, saves it by going to the main menu, continues it and hosts it.</summary>
        private static void HostASavedWorld(Game host, int port)
        {
            host.WaitFor("loaded.");
            // Continue loads the slot that going to the main menu just wrote, so the hosted world
            // comes from a save on disk.
            host.Do("click New game", "wait 0.5", "key Escape", "wait 0.3", "click Main menu", "wait 0.5", "click Continue", "wait 0.5");
            HostLoaded(host, port);
        }

        private static void HostLoaded(Game host, int port)
        {
            // F8 opens the co-op menu, and waiting for the port in the hosting line makes sure the
            // listener is up before a partner joins.
            host.Do("key F8", "wait 0.3", "click Host this world");
            host.WaitFor($"Hosting on port {port}");
        }

        private static void Leave(Game partner)
        {
            partner.Do("key F8", "wait 0.3", "click Leave");
            partner.WaitFor("Returning to the main menu.");
        }

        private static void JoinAgain(Game partner)
        {
            // Close dismisses what is still on screen after leaving, then Co-op and Join connect
            // again with the partner's config.
            partner.Do("wait 0.5", "click Close", "click Co-op", "wait 0.3", "click Join");
            partner.WaitFor("In the host's world. Saving is off on this side.");
        }

        [Fact]
        public void TheSaveIsBackedUpBeforeAPartnerJoinsAtMostOnceInTenMinutesAndTheNewestTenKept()
        {
            using var host = new Game(config: Config("Hosty", 27860, LetIn));
            using var partner = new Game(config: Config("Joiny", 27860));
            var backups = Path.Combine(Saves(host), "GK2Coop backups");
            // Ten folders already fill the backup area, so the backup made on join brings the
            // count to eleven and one old folder must go to get back to ten.
            for (var i = 0; i < 10; i++) Directory.CreateDirectory(Path.Combine(backups, "old " + i));
            HostASavedWorld(host, 27860);
            Join(partner);
            host.WaitFor("Backed up save slot 'slot");
            host.WaitFor("Removed an old save backup: old ");
            var folders = Directory.GetDirectories(backups);
            Assert.Equal(10, folders.Length);
            // Exactly one folder is named after this join, and it holds a single slot file.
            var made = Assert.Single(folders, f => f.EndsWith(" before Joiny joined"));
            Assert.Single(Directory.GetFiles(made, "slot*.sav"));

            Leave(partner);
            JoinAgain(partner);
            // Rejoining moments later falls inside the ten-minute window, so no folder is added
            // and the count stays at ten.
            host.WaitFor("Save backup before Joiny joined: skipped (the last one was");
            Assert.Equal(10, Directory.GetDirectories(backups).Length);
        }

        [Fact]
        public void NoBackupWhenTheRuleIsNever()
        {
            using var host = new Game(config: Config("Hosty", 27861, LetIn + "BackUpSave = Never\n"));
            using var partner = new Game(config: Config("Joiny", 27861));
            HostASavedWorld(host, 27861);
            Join(partner);
            // This line shows the join is complete, so any backup would already have been made.
            host.WaitFor("Hosting. Joiny is in your world.");
            // With BackUpSave = Never the backup folder isn't even created.
            Assert.False(Directory.Exists(Path.Combine(Saves(host), "GK2Coop backups")));
            Assert.DoesNotContain("Backed up save slot", host.Output);
        }

        [Fact]
        public void APartnersCharacterIsKeptInTheHostsSaveAndComesBackWhenTheyRejoin()
        {
            // NewPartnerStartsWith decides what a partner with no saved character starts with.
            using var host = new Game(config: Config("Hosty", 27862, LetIn + "[Player]\nNewPartnerStartsWith = StarterKit\n"));
            using var partner = new Game(config: Config("Joiny", 27862));
            HostASavedWorld(host, 27862);
            Join(partner);
            host.WaitFor("Joiny is new to this save; they'll start fresh.");
            Assert.Contains("No saved character for us on this host save: starting with the starter kit.", partner.Output);
            Leave(partner);
            host.WaitFor("Partner characters kept for the host's next save (Joiny left): Joiny.");

            // Saved with the host's world, read back when it is loaded again.
            host.Do("click Stop hosting", "wait 0.2", "click btn_ok", "wait 0.3", "click Close", "wait 0.2", "key Escape", "wait 0.3", "click Main menu");
            host.WaitFor("Saved 1 partner(s) in the save: Joiny.");
            // The partner record is searched as raw text in the single slot file: a
            // gk2coop_partner key, a bar, then the name.
            Assert.Contains("gk2coop_partner|Joiny", File.ReadAllText(Directory.GetFiles(Saves(host), "slot*.sav").Single()));
            host.Do("wait 0.5", "click Continue", "wait 0.5");
            host.WaitFor("This save has 1 partner(s): Joiny.");
            HostLoaded(host, 27862);
            JoinAgain(partner);
            // On rejoin the host sends the stored character instead of a fresh one, and the
            // partner starts in scene 'main'.
            host.WaitFor("Sending Joiny their saved character (");
            Assert.Contains("Restoring our saved character 'Joiny'.", partner.Output);
            Assert.Contains("Starting where we left off: 'main' at", partner.Output);
        }

        [Fact]
        public void APartnerNeverSavesTheHostsWorld()
        {
            using var host = new Game(config: Config("Hosty", 27863, LetIn));
            using var partner = new Game(config: Config("Joiny", 27863));
            HostThisWorld(host, 27863);
            Join(partner);
            partner.Do("key Escape", "wait 0.3", "click Main menu");
            partner.WaitFor("Skipped a save: this game is a co-op copy of the host's world.");
            // A partner save folder that doesn't exist counts as empty too.
            Assert.Empty(Directory.Exists(Saves(partner)) ? Directory.GetFiles(Saves(partner)) : new string[0]);
        }
    
        /// <summary>A save carrying what play can't make here, written in the game's save format, then continued.</summary>
        private static Game ContinueSave(GameSave save, string config = null)
        {
            // Each call gets a fresh temporary game directory, with the save folder made in
            // advance so slot1.sav exists before the game starts.
            var dir = Path.Combine(Path.GetTempPath(), "gk2coop-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "save", "Saves"));
            // The save is written with the game's binary serializer, so the game reads it as an
            // ordinary slot.
            File.WriteAllBytes(Path.Combine(dir, "save", "Saves", "slot1.sav"), new OdinBinaryFileSerializer().Serialize(save));
            var game = new Game(dir, config);
            game.WaitFor("loaded.");
            game.Do("click Continue", "wait 0.5");
            return game;
        }

        /// <summary>
        /// Builds a minimal save: one scene 'main' holding the given drops, a player placed in it,
        /// and empty world and zombie data.
        /// </summary>
        private static GameSave World(params DropData[] drops)
        {
            var player = PlayerData.CreatePlayerData();
            player.currentGameSceneId = "main";
            var scene = new GameSceneData { id = "main" };
            scene.droppedItems.AddRange(drops);
            var world = new WorldData();
            world.gameSceneDataList.Add(scene);
            return new GameSave { worldData = world, playerData = player, zombieSystemData = new ZombieSystemData() };
        }

        /// <summary>
        /// Drops a single corpse at x 5, z 0 in 'main'. y sets its height, so Body(-100) puts it
        /// below the ground.
        /// </summary>
        private static DropData Body(float y) => new DropData(new Item("body_corpse", 1), new Vector3(5, y, 0), "main");

        [Fact]
        public void TheHostsSaveIsMendedWhenItLoads()
        {
            var save = World();
            var fence = new WgoData { id = "fence", worldId = "main" };
            save.worldData.gameSceneDataList[0].wgoDataList.Add(fence);
            // The second fence copies the first one's unique id, so the scene holds the same
            // object twice.
            save.worldData.gameSceneDataList[0].wgoDataList.Add(new WgoData { id = "fence", worldId = "main", uniqueId = new SGuid(fence.uniqueId.Guid) });
            using var host = ContinueSave(save);
            // The duplicate is reported under the shared id and taken off 'main'.
            host.WaitFor($"Took a second copy of fence ({fence.uniqueId.Id}) off 'main'.");
            host.WaitFor("This save had 1 leftover(s) of a zombie placed twice: mended.");
        }

        [Fact]
        public void TheMorguesBodyCountIsRecountedOnLoad()
        {
            // Two bodies lie in the world while the stored count says 5, so loading corrects the
            // count to 2.
            var save = World(Body(0), Body(0));
            save.playerData.SetRes("cur_bodies_count", 5);
            using var host = ContinueSave(save);
            host.WaitFor("Unburied bodies: 5 -> 2, the bodies in the world.");
        }

        [Fact]
        public void ABodyUnderTheMapIsDroppedAgainAtTheMorgue()
        {
            var save = World(Body(0), Body(-100));
            // This morgue spawn point is where the body found under the map is dropped again.
            save.worldData.gdPointsData.points.Add(new GDPointData { Id = "RT_morgue_body_spawn", GameSceneDataId = "main", Position = new Vector3(3, 0, 3) });
            using var host = ContinueSave(save);
            host.WaitFor("A body fell under the map in main at (5.00, -100.00, 0.00): dropped again at RT_morgue_body_spawn in main.");
            // The test waits four seconds, quits, then counts the log lines: the fall must be
            // reported exactly once.
            host.Do("wait 4");
            host.Quit();
            Assert.Single(host.Output.Split('\n'), l => l.Contains("A body fell under the map"));
        }

        [Fact]
        public void AJoinerLeavesOutATypeTheGamesDataNeverHolds()
        {
            var item = new Item("stone", 1);
            // The game's data never holds a Stopwatch, so the joiner has to leave it out when it
            // reads the host's world.
            item.properties.Add(new System.Diagnostics.Stopwatch());
            using var host = ContinueSave(World(new DropData(item, Vector3.zero, "main")), Config("Hosty", 27864, LetIn));
            using var partner = new Game(config: Config("Joiny", 27864));
            HostLoaded(host, 27864);
            Join(partner);
            Assert.Contains("Data from another game named the type System.Diagnostics.Stopwatch", partner.Output);
        }
    
        [Fact]
        public void TheJoinersPreorderCheckChangesOnlyTheOutfit()
        {
            using var host = new Game(config: Config("Hosty", 27865, LetIn));
            using var partner = new Game(config: Config("Joiny", 27865));
            HostThisWorld(host, 27865);
            Join(partner);
            Assert.Contains("The game's pre-order check takes the reward away here: only the outfit is ours", partner.Output);
            // Only the joiner runs this check; the host's output never mentions the bathhouse.
            Assert.DoesNotContain("bathhouse", host.Output);
        }
    }
}
