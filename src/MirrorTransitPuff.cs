/*
 * Runs after the game's OnTeleportToTransitPoint and passes the object and its from and to
 * positions to NpcSync; any exception is logged and never thrown back into the game's method.
 */
using HarmonyLib;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// The puff an NPC leaves when she teleports through a door
    /// (WgoData.OnTeleportToTransitPoint) is handed to NpcSync, which
    /// mirrors it for the other players.
    /// </summary>
    [HarmonyPatch(typeof(WgoData), "OnTeleportToTransitPoint")]
    internal static class MirrorTransitPuff
    {
        static void Postfix(WgoData __instance, Vector3 from, Vector3 to)
        {
            try { NpcSync.OnLocalTransitPuff(__instance, from, to); }
            catch (System.Exception e) { CoopLog.Error("Mirroring a door puff failed", e); }
        }
    }
}
