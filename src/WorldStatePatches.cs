/*
 * Harmony hooks report fight-level changes to WorldStateSync. While
 * WorldStateSync.ClientFollowsHost is set, they skip the game's own weather rolls, vendor restocks
 * and order settling. A prefix that returns false stops the original method from running. Opening
 * and closing the town board are passed on to VendorSync.
 */
using HarmonyLib;

namespace GK2Coop
{
    // ----- the host's fight progress ---------------------------------------

    [HarmonyPatch(typeof(FightingLevelData), nameof(FightingLevelData.CurStageId), MethodType.Setter)]
    static class FightStageChanged
    {
        static void Postfix() => WorldStateSync.NoteFightLevelsChanged();
    }

    [HarmonyPatch(typeof(GameSceneData), nameof(GameSceneData.AddFightingLevelData))]
    static class FightLevelAdded
    {
        /// <summary>
        /// __state is true only when the list exists and holds no level with this id yet, so
        /// re-adding a known id, or a null list, is never reported.
        /// </summary>
        static void Prefix(GameSceneData __instance, string id, out bool __state) =>
            __state = __instance.fightingLevels != null &&
                      !__instance.fightingLevels.Exists(l => l != null && l.id == id);

        /// <summary>
        /// Reports only when the id was absent before the call and present after it, that is, the
        /// original really added it. Errors are logged instead of being thrown into the game.
        /// </summary>
        static void Postfix(GameSceneData __instance, string id, bool __state)
        {
            try
            {
                if (__state && __instance.fightingLevels.Exists(l => l != null && l.id == id))
                    WorldStateSync.OnFightLevelAdded(id);
            }
            catch (System.Exception e) { CoopLog.Error("Noting a new fight level failed", e); }
        }
    }

    [HarmonyPatch(typeof(GameSceneData), nameof(GameSceneData.RemoveFightingLevelData))]
    static class FightLevelRemoved
    {
        static void Postfix() => WorldStateSync.NoteFightLevelsChanged();
    }

    // ----- the world is the host's -----------------------------------------
    //
    // While the client follows the host, it does not roll weather, restock
    // vendors or settle orders itself.

    [HarmonyPatch(typeof(WorldZoneData), nameof(WorldZoneData.TryCallOnMaxQualityChangedExpressions))]
    static class HostGivesZoneQualityInspiration
    {
        /// <summary>
        /// Skips the original only when the client follows the host and the HostRunsWorld setting
        /// is also on; with either off, this client runs it itself.
        /// </summary>
        static bool Prefix() => !WorldStateSync.ClientFollowsHost || !Plugin.HostRunsWorld.Value;
    }

    [HarmonyPatch(typeof(WeatherSystem), nameof(WeatherSystem.RollNextWeatherState))]
    static class HostRollsWeather
    {
        /// <summary>
        /// Weather, vendor restocks and orders below use the same rule without the setting: skipped
        /// on a following client, run everywhere else.
        /// </summary>
        static bool Prefix() => !WorldStateSync.ClientFollowsHost;
    }

    [HarmonyPatch(typeof(VendorSystem), nameof(VendorSystem.UpdateSystemAtTheEndOfDay))]
    static class HostRestocksVendors
    {
        static bool Prefix() => !WorldStateSync.ClientFollowsHost;
    }

    [HarmonyPatch(typeof(VendorSystem), nameof(VendorSystem.TryResolveOrders))]
    static class HostSettlesOrders
    {
        static bool Prefix() => !WorldStateSync.ClientFollowsHost;
    }

    [HarmonyPatch(typeof(UIVendorOrdersWindow), nameof(UIVendorOrdersWindow.ShowWindow))]
    static class TownBoardOpened
    {
        static void Postfix() => VendorSync.OnBoardOpened();
    }

    [HarmonyPatch(typeof(UIVendorOrdersWindow), nameof(UIVendorOrdersWindow.HideWindow))]
    static class TownBoardClosed
    {
        static void Postfix() => VendorSync.OnBoardClosed();
    }
}
