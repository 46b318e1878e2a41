/*
 * Postfixes on GameSceneData.AddDrop and RemoveDrop pass the scene id and the drop to DropSync.
 * Each call is wrapped so that a mirroring exception is logged through CoopLog.Error and does not
 * reach the game's own add or remove.
 */
using HarmonyLib;
using LazyBearTechnology;

namespace GK2Coop
{
    // Drops added to or removed from a scene are passed on to the partner.
    [HarmonyPatch(typeof(GameSceneData), nameof(GameSceneData.AddDrop), typeof(DropData))]
    static class MirrorDropAdd
    {
        static void Postfix(GameSceneData __instance, DropData drop)
        {
            try
            {
                DropSync.OnLocalAdd(__instance.id, drop);
            }
            catch (System.Exception e)
            {
                CoopLog.Error("Mirroring a drop failed", e);
            }
        }
    }

    /// <summary>
    /// Matched by name alone, unlike AddDrop, which is pinned to its DropData overload.
    /// </summary>
    [HarmonyPatch(typeof(GameSceneData), nameof(GameSceneData.RemoveDrop))]
    static class MirrorDropRemove
    {
        static void Postfix(GameSceneData __instance, DropData drop)
        {
            try
            {
                DropSync.OnLocalRemove(__instance.id, drop);
            }
            catch (System.Exception e)
            {
                CoopLog.Error("Mirroring a pickup failed", e);
            }
        }
    }
}
