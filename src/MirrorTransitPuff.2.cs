using HarmonyLib;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// Mirrors the puff shown when <c>WgoData</c> teleports to a transit point, passing the
    /// place it left and the place it arrived.
    /// </summary>
    [HarmonyPatch(typeof(WgoData), "OnTeleportToTransitPoint")]
    internal static class MirrorTransitPuff
    {
        private static void Postfix(WgoData __instance, Vector3 from, Vector3 to)
        {
            // The Postfix runs inside the game's own teleport call, so an exception is logged here
            // rather than allowed to escape into the game.
            try
            {
                NpcSync.OnLocalTransitPuff(__instance, from, to);
            }
            catch (System.Exception e)
            {
                CoopLog.Error("Mirroring a door puff failed", e);
            }
        }
    }
}
