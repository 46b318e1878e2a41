using HarmonyLib;

namespace GK2Coop
{
    // A death is forwarded to the others as it happens, from any of the paths
    // that lead to it; WorldSync.ForwardDeath decides which deaths are sent.
    [HarmonyPatch(typeof(Wgo), nameof(Wgo.ForceDeath))]
    internal static class ForwardDeathFromView
    {
        private static bool Prefix(Wgo __instance)
        {
            WgoData data = __instance.Data;
            // Unless ForwardDeath claims the death, the view's own ForceDeath runs unchanged.
            if (data == null || !WorldSync.ForwardDeath(data, immediate: true)) return true;
            // This call is itself patched, so ForwardDeathFromData sees it too.
            data.ForceDeath();   // the data's own death runs in place of the view's
            return false;
        }
    }

    [HarmonyPatch(typeof(WgoData), nameof(WgoData.ForceDeath))]
    internal static class ForwardDeathFromData
    {
        private static void Prefix(WgoData __instance)
        {
            WorldSync.ForwardDeath(__instance);
        }
    }

    /// <summary>
    /// A private method, patched by name.
    /// </summary>
    [HarmonyPatch(typeof(WgoData), "HandleDeath")]
    internal static class ForwardDeathFromCombat
    {
        private static void Prefix(WgoData __instance)
        {
            WorldSync.ForwardDeath(__instance);
        }
    }
}
