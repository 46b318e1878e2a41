// Stands in for "GK2 Longer Days" (gk2.longerdays 1.6.0), another author's BepInEx mod that can't be had here: a
// small working replacement with only what GK2 Co-op reaches (src/ModCompat.cs HookLongerDays: the plugin's own
// Update). Its work: in a world, a day lasts [Day] DayMinutes minutes (its config; 48 by default, the game's is 24).
using BepInEx;
using BepInEx.Configuration;

namespace GK2LongerDays
{
    [BepInPlugin("gk2.longerdays", "GK2 Longer Days", "1.6.0")]
    public class LongerDaysPlugin : BaseUnityPlugin
    {
        private ConfigEntry<float> dayMinutes;

        private void Awake() => dayMinutes = Config.Bind("Day", "DayMinutes", 48f, "How many minutes a day lasts.");

        private void Update()
        {
            if (MainGame.Instance?.GameSave != null && EnvironmentEngine.Instance != null)
                EnvironmentEngine.Instance.gameplayDayInMinutes = dayMinutes.Value;
        }
    }
}
