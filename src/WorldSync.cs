/*
 * Harmony patches that report world-object adds, removes, replaces, changes and moves,
 * town-structure changes, house repairs and deaths to WorldSync. A remove captures the object in
 * the prefix, only while it still exists in the scene, and reports it after the call. Replace,
 * Change and Move open a compound with BeginCompound, so the removes they trigger inside are not
 * reported separately, and then report one operation. Town-structure removes are reported only on
 * the host, and every town-repair report is wrapped so that its errors are logged.
 */
using System;
using System.Collections.Generic;
using ComponentChunking;
using Gsg.Ecs;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;

namespace GK2Coop
{
    [HarmonyPatch(typeof(WorldData), nameof(WorldData.RemoveWgoDataFromGameScene), new[] { typeof(WgoData), typeof(bool) })]
    static class MirrorRemoveByData
    {
        // Captures only if no compound is open, the object has a unique id and the scene still
        // holds it. Removing something already gone, or a remove inside Replace, Change or Move,
        // reports nothing.
        static void Prefix(WorldData __instance, WgoData wgoData, out WgoData __state)
            => __state = !WorldSync.InCompound && wgoData?.UniqueId != null && __instance.GetWgoData(wgoData.UniqueId) != null ? wgoData : null;

        static void Postfix(WgoData __state)
        {
            if (__state != null)
                WorldSync.OnLocalChange(WorldSync.Op.Remove, __state.UniqueId.Id, "", "", __state);
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.RemoveWgoDataFromGameScene), new[] { typeof(SGuid) })]
    static class MirrorRemoveById
    {
        // Looked up before the call, while the scene still holds the object; a null result means
        // nothing is reported.
        static void Prefix(WorldData __instance, SGuid sGuid, out WgoData __state)
            => __state = !WorldSync.InCompound && sGuid != null ? __instance.GetWgoData(sGuid) : null;

        static void Postfix(WgoData __state)
        {
            if (__state != null)
                WorldSync.OnLocalChange(WorldSync.Op.Remove, __state.UniqueId.Id, "", "", __state);
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.ReplaceWgoData))]
    static class MirrorReplace
    {
        static void Prefix(WgoData wgoData, out string __state)
        {
            // Reported as old id, newWgoId and the resulting object's unique id. Nothing is
            // reported if either id is missing.
            __state = wgoData?.UniqueId?.Id;
            WorldSync.BeginCompound();
        }

        static void Postfix(string newWgoId, WgoData __result, string __state)
        {
            // The compound is closed before the single Replace is reported.
            WorldSync.EndCompound();
            if (__state != null && __result?.UniqueId != null)
                WorldSync.OnLocalChange(WorldSync.Op.Replace, __state, newWgoId, __result.UniqueId.Id, __result);
        }

        /// <summary>
        /// Harmony skips postfixes when the original throws, so the compound is closed here
        /// instead. Without this, InCompound would stay set and later removes would go unreported.
        /// </summary>
        static void Finalizer(Exception __exception)
        {
            if (__exception != null)
                WorldSync.EndCompound();
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.ChangeWgoData))]
    static class MirrorChange
    {
        static void Prefix(WgoData wgoData, out string __state)
        {
            __state = wgoData?.UniqueId?.Id;
            WorldSync.BeginCompound();
        }

        static void Postfix(WgoData wgoData, string newWgoId, string __state)
        {
            WorldSync.EndCompound();
            // Unlike Replace, no result is checked; the passed-in wgoData is reported with
            // newWgoId.
            if (__state != null)
                WorldSync.OnLocalChange(WorldSync.Op.Change, __state, newWgoId, "", wgoData);
        }

        static void Finalizer(Exception __exception)
        {
            if (__exception != null)
                WorldSync.EndCompound();
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.MoveWgoDataToAnotherGameScene))]
    static class MirrorMove
    {
        static void Prefix(WgoData wgoData, out string __state)
        {
            __state = wgoData?.UniqueId?.Id;
            WorldSync.BeginCompound();
        }

        static void Postfix(WgoData wgoData, string gameSceneIdTo, string __state)
        {
            WorldSync.EndCompound();
            // A Move carries the destination scene id in the second field.
            if (__state != null)
                WorldSync.OnLocalChange(WorldSync.Op.Move, __state, gameSceneIdTo, "", wgoData);
        }

        static void Finalizer(Exception __exception)
        {
            if (__exception != null)
                WorldSync.EndCompound();
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.AddWgoData), new[] { typeof(WgoData) })]
    static class MirrorAdd
    {
        static void Postfix(WgoData data)
        {
            // Adds carry the template id and world id; the overload with a bool reports the same
            // way.
            if (data?.UniqueId != null)
                WorldSync.OnLocalChange(WorldSync.Op.Add, data.UniqueId.Id, data.id, data.WorldId, data);
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.AddWgoData), new[] { typeof(WgoData), typeof(bool) })]
    static class MirrorAddRecheck
    {
        static void Postfix(WgoData data)
        {
            if (data?.UniqueId != null)
                WorldSync.OnLocalChange(WorldSync.Op.Add, data.UniqueId.Id, data.id, data.WorldId, data);
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.AddWgoData), new[] { typeof(string), typeof(Vector3), typeof(string), typeof(string), typeof(WgoData), typeof(bool) },
        new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Normal })]
    static class MirrorAddById
    {
        static void Postfix(bool __result, ref WgoData wgoData)
        {
            // Only a successful add is reported, using the object produced through the out
            // parameter.
            if (__result && wgoData?.UniqueId != null)
                WorldSync.OnLocalChange(WorldSync.Op.Add, wgoData.UniqueId.Id, wgoData.id, wgoData.WorldId, wgoData);
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.RemoveWsoDataFromGameScene), new[] { typeof(WsoData) })]
    static class MirrorWsoRemoveByData
    {
        // Town-structure removes are captured only on the host, and only if the scene still holds
        // the structure.
        static void Prefix(WorldData __instance, WsoData wsoData, out WsoData __state)
            => __state = CoopSession.Role == CoopRole.Host && wsoData?.UniqueId != null && __instance.GetWsoData(wsoData.UniqueId) != null ? wsoData : null;

        static void Postfix(WsoData __state)
        {
            if (__state == null)
                return;
            try
            {
                WorldSync.OnHostWsoRemoved(__state);
            }
            catch (Exception e)
            {
                CoopLog.Error("Mirroring a town repair failed", e);
            }
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.RemoveWsoDataFromGameScene), new[] { typeof(SGuid) })]
    static class MirrorWsoRemoveById
    {
        static void Prefix(WorldData __instance, SGuid sGuid, out WsoData __state)
            => __state = CoopSession.Role == CoopRole.Host ? __instance.GetWsoData(sGuid) : null;

        static void Postfix(WsoData __state)
        {
            if (__state == null)
                return;
            try
            {
                WorldSync.OnHostWsoRemoved(__state);
            }
            catch (Exception e)
            {
                CoopLog.Error("Mirroring a town repair failed", e);
            }
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.AddWsoData), new[] { typeof(string), typeof(Vector3), typeof(string), typeof(WsoData) },
        new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
    static class MirrorWsoAdd
    {
        static void Postfix(bool __result, ref WsoData wsoData)
        {
            // Reported whenever the add succeeded, with the structure produced through the out
            // parameter.
            if (!__result)
                return;
            try
            {
                WorldSync.OnHostWsoAdded(wsoData);
            }
            catch (Exception e)
            {
                CoopLog.Error("Mirroring a town repair failed", e);
            }
        }
    }

    [HarmonyPatch(typeof(TownUtils), nameof(TownUtils.RepairHouse))]
    static class MirrorHouseRepair
    {
        static void Postfix(WsoData wsoData, int stageIdx, int __result)
        {
            try
            {
                // Passes the stage index together with RepairHouse's return value.
                WorldSync.OnHostHouseRepaired(wsoData, stageIdx, __result);
            }
            catch (Exception e)
            {
                CoopLog.Error("Mirroring a town repair failed", e);
            }
        }
    }

    // A death reached through the view is handed on to the data-level ForceDeath
    // when it is forwarded, instead of letting the view run it.
    [HarmonyPatch(typeof(Wgo), nameof(Wgo.ForceDeath))]
    static class ForwardDeathFromView
    {
        /// <summary>
        /// If ForwardDeath(showCorpse: true) returns true, the data-level ForceDeath runs and the
        /// view's own ForceDeath is skipped. That call also passes through ForwardDeathFromData,
        /// which calls ForwardDeath again with showCorpse false.
        /// </summary>
        static bool Prefix(Wgo __instance)
        {
            var data = __instance.Data;
            if (data == null || !WorldSync.ForwardDeath(data, showCorpse: true))
                return true;
            data.ForceDeath();
            return false;
        }
    }

    [HarmonyPatch(typeof(WgoData), nameof(WgoData.ForceDeath))]
    static class ForwardDeathFromData
    {
        /// <summary>
        /// The return value is ignored, so the original ForceDeath always runs.
        /// </summary>
        static void Prefix(WgoData __instance) => WorldSync.ForwardDeath(__instance, showCorpse: false);
    }

    [HarmonyPatch(typeof(WgoData), nameof(WgoData.HandleDeath))]
    static class ForwardDeathFromCombat
    {
        /// <summary>
        /// As with ForceDeath, HandleDeath always runs after the forward.
        /// </summary>
        static void Prefix(WgoData __instance) => WorldSync.ForwardDeath(__instance, showCorpse: false);
    }
}
