/*
 * Starts single games and checks start-up: every Harmony patch group is applied, every setting is
 * written to the config file, one log file is created, F8 opens the co-op menu, and a settings
 * change survives a restart. Reflection over the plugin assembly gives the expected counts, so
 * they follow any added patch class or setting field.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Xunit;

namespace GK2Coop.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWritesEverySettingAndTheLogAndAppliesEveryPatch()
        {
            using var game = new Game();
            game.WaitFor("Applied ");
            game.WaitFor("GK2 Co-op 1.3.1");
            game.Quit();

            Assert.DoesNotContain("failed", game.Output);
            // A patch group is any type in the plugin assembly that declares a HarmonyPatch
            // attribute itself; passing false ignores inherited attributes.
            var patches = typeof(Plugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes<HarmonyLib.HarmonyPatch>(false).Any());
            Assert.Contains($"Applied {patches} patch groups.", game.Output);
            // Each static non-public ConfigEntryBase field on Plugin is one setting, and each
            // should appear as exactly one " = " line in the config file.
            var settings = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Count(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType));
            Assert.Equal(settings, File.ReadAllLines(game.ConfigFile).Count(l => l.Contains(" = ")));
            // A fresh game directory should hold exactly one coop_*.log.
            var logs = Directory.GetFiles(Path.Combine(game.Dir, "BepInEx", "GK2Coop-logs"), "coop_*.log");
            Assert.Contains("patch groups", File.ReadAllText(Assert.Single(logs)));
        }

        [Fact]
        public void F8OpensTheCoopMenuOnItsMainPage()
        {
            using var game = new Game();
            game.WaitFor("loaded.");
            game.Do("key F8", "wait 0.3");
            var screen = game.Show();
            game.Quit();

            Assert.Contains("Co-op", screen);
            Assert.Contains("Your name", screen);
        }

        [Fact]
        public void ASettingChangedOnTheSettingsPageSurvivesARestart()
        {
            string dir;
            using (var game = new Game())
            {
                game.WaitFor("loaded.");
                // F9 opens the settings page, and one click on Sanity limits switches it to false.
                game.Do("key F9", "wait 0.3", "click Sanity limits", "wait 0.3");
                game.Quit();
                dir = game.Dir;
                Assert.Contains("SanityLimits = false", File.ReadAllText(game.ConfigFile));
            }
            // The second game reuses the first one's directory, so it reads the config file
            // written on quit.
            using (var again = new Game(dir))
            {
                again.WaitFor("loaded.");
                again.Do("key F9", "wait 0.3");
                var screen = again.Show();
                again.Quit();
                // Show returns lines, and the line after a setting's entry holds its state: ui_off
                // for the switched-off box.
                var row = screen.IndexOf("[Sanity limits]");
                Assert.Equal("ui_off", screen[row + 1]);
            }
        }
    }
}
