/*
 * Town object data changes are reported to WorldSync, and only on the host. Removes look the
 * object up before the call and pass it on after the call. Adds report the out argument after a
 * true result. Each house repair step is sent with its stage index and result. Every call into
 * WorldSync is wrapped so that a failure is logged instead of being thrown into the game's own
 * call.
 */
using HarmonyLib;
using UnityEngine;

namespace GK2Coop
{
    // A town object's data - a wreck and the stage it is repaired to - is carried
    // from the host to the others as it is added or removed.
    [HarmonyPatch(typeof(WorldData), nameof(WorldData.RemoveWsoDataFromGameScene), new[] { typeof(WsoData) })]
    internal static class MirrorWsoRemoveByData
    {
        private static void Prefix(WorldData __instance, WsoData wsoData, out WsoData __state)
        {
            // __state stays null, and nothing is sent, on any non-host role, for an object without
            // an id, or for one GetWsoData no longer finds.
            __state = CoopSession.Role != CoopRole.Host || wsoData?.UniqueId == null || __instance.GetWsoData(wsoData.UniqueId) == null
                ? null : wsoData;
        }

        private static void Postfix(WsoData __state)
        {
            if (__state == null) return;
            try
            {
                WorldSync.OnHostWsoRemoved(__state);
            }
            catch (System.Exception e) { CoopLog.Error("Mirroring a town repair failed", e); }
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.RemoveWsoDataFromGameScene), new[] { typeof(SGuid) })]
    internal static class MirrorWsoRemoveById
    {
        private static void Prefix(WorldData __instance, SGuid sGuid, out WsoData __state)
        {
            // Looked up before the call, because after a removal by id the data can't be found; on
            // a non-host nothing is recorded.
            __state = CoopSession.Role != CoopRole.Host ? null : __instance.GetWsoData(sGuid);
        }

        private static void Postfix(WsoData __state)
        {
            if (__state == null) return;
            try
            {
                WorldSync.OnHostWsoRemoved(__state);
            }
            catch (System.Exception e) { CoopLog.Error("Mirroring a town repair failed", e); }
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.AddWsoData),
        new[] { typeof(string), typeof(Vector3), typeof(string), typeof(WsoData) },
        new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
    internal static class MirrorWsoAdd
    {
        // wsoData is the out argument filled by the original; it is read only when the add
        // succeeded.
        private static void Postfix(bool __result, ref WsoData wsoData)
        {
            if (!__result) return;
            try
            {
                WorldSync.OnHostWsoAdded(wsoData);
            }
            catch (System.Exception e) { CoopLog.Error("Mirroring a town repair failed", e); }
        }
    }

    // A single repair step on a house is sent as itself.
    [HarmonyPatch(typeof(TownUtils), nameof(TownUtils.RepairHouse))]
    internal static class MirrorHouseRepair
    {
        /// <summary>
        /// This patch has no role check or result check of its own; every call is passed on with
        /// the stage index and the returned int.
        /// </summary>
        private static void Postfix(WsoData wsoData, int stageIdx, int __result)
        {
            try
            {
                WorldSync.OnHostHouseRepaired(wsoData, stageIdx, __result);
            }
            catch (System.Exception e) { CoopLog.Error("Mirroring a town repair failed", e); }
        }
    }
}
