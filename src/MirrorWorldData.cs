/*
 * Object adds, removes, replaces, changes and moves in WorldData are reported to
 * WorldSync.OnLocalChange with an Op and up to three strings. Replace, change and move open a
 * compound section in their prefix and close it either in the postfix or, when the original
 * throws, in the finalizer. While WorldSync.InCompound holds, both remove patches record nothing.
 * Removes capture the object before the call, and replace, change and move capture the old unique
 * id before the call. Adds are reported after the call, and only when the object has a unique id.
 */
using HarmonyLib;
using UnityEngine;

namespace GK2Coop
{
    // World changes run through WorldData's add, remove, replace, change and move
    // calls. The compound ones suppress the removes they run internally, so each
    // change is mirrored once; WorldSync sends the finished frame.
    [HarmonyPatch(typeof(WorldData), nameof(WorldData.RemoveWgoDataFromGameScene), new[] { typeof(WgoData), typeof(bool) })]
    internal static class MirrorRemoveByData
    {
        // A null __state means no report: inside a compound, an object without an id, or an id
        // GetWgoData no longer finds.
        private static void Prefix(WorldData __instance, WgoData wgoData, out WgoData __state)
        {
            // Only an object that is still here is a change.
            __state = WorldSync.InCompound || wgoData?.UniqueId == null || __instance.GetWgoData(wgoData.UniqueId) == null ? null : wgoData;
        }

        private static void Postfix(WgoData __state)
        {
            if (__state != null)
            {
                // The two empty strings fill the slots that the other ops use for a new id and a
                // world id.
                WorldSync.OnLocalChange(WorldSync.Op.Remove, __state.UniqueId.Id, "", "", __state);
            }
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.RemoveWgoDataFromGameScene), new[] { typeof(SGuid) })]
    internal static class MirrorRemoveById
    {
        private static void Prefix(WorldData __instance, SGuid sGuid, out WgoData __state)
        {
            // The object is looked up before the call, since after a removal by id there would be
            // nothing to find.
            __state = WorldSync.InCompound || sGuid == null ? null : __instance.GetWgoData(sGuid);
        }

        private static void Postfix(WgoData __state)
        {
            if (__state != null)
            {
                WorldSync.OnLocalChange(WorldSync.Op.Remove, __state.UniqueId.Id, "", "", __state);
            }
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.ReplaceWgoData))]
    internal static class MirrorReplace
    {
        private static void Prefix(WgoData wgoData, out string __state)
        {
            // The old unique id is read before the call; Postfix sends it together with newWgoId
            // and the resulting object's unique id.
            __state = wgoData?.UniqueId?.Id;
            WorldSync.BeginCompound();   // the remove/add it runs internally is the same change
        }

        private static void Postfix(string newWgoId, WgoData __result, string __state)
        {
            // The compound is closed before reporting, so the report itself happens outside it.
            WorldSync.EndCompound();

            if (__state != null && __result?.UniqueId != null)
            {
                WorldSync.OnLocalChange(WorldSync.Op.Replace, __state, newWgoId, __result.UniqueId.Id, __result);
            }
        }

        /// <summary>
        /// Harmony skips Postfix when the original throws, so the compound is closed here only in
        /// that case; left open, both remove patches would keep ignoring every later remove.
        /// </summary>
        private static void Finalizer(System.Exception __exception)
        {
            if (__exception != null)
            {
                WorldSync.EndCompound();
            }
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.ChangeWgoData))]
    internal static class MirrorChange
    {
        private static void Prefix(WgoData wgoData, out string __state)
        {
            __state = wgoData?.UniqueId?.Id;
            WorldSync.BeginCompound();
        }

        private static void Postfix(WgoData wgoData, string newWgoId, string __state)
        {
            WorldSync.EndCompound();

            if (__state != null)
            {
                WorldSync.OnLocalChange(WorldSync.Op.Change, __state, newWgoId, "", wgoData);
            }
        }

        /// <summary>
        /// Same cleanup as for replace: only a thrown change closes the compound here.
        /// </summary>
        private static void Finalizer(System.Exception __exception)
        {
            if (__exception != null)
            {
                WorldSync.EndCompound();
            }
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.MoveWgoDataToAnotherGameScene))]
    internal static class MirrorMove
    {
        private static void Prefix(WgoData wgoData, out string __state)
        {
            __state = wgoData?.UniqueId?.Id;
            WorldSync.BeginCompound();
        }

        private static void Postfix(WgoData wgoData, string gameSceneIdTo, string __state)
        {
            WorldSync.EndCompound();

            if (__state != null)
            {
                // For a move, the second slot carries the destination scene id instead of a new
                // type id.
                WorldSync.OnLocalChange(WorldSync.Op.Move, __state, gameSceneIdTo, "", wgoData);
            }
        }

        /// <summary>
        /// Only a thrown move closes the compound here; a normal return closes it in Postfix.
        /// </summary>
        private static void Finalizer(System.Exception __exception)
        {
            if (__exception != null)
            {
                WorldSync.EndCompound();
            }
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.AddWgoData), new[] { typeof(WgoData) })]
    internal static class MirrorAdd
    {
        // Reports the unique id, the type id and the world id; an object without a unique id is
        // not reported.
        private static void Postfix(WgoData data)
        {
            if (data?.UniqueId != null)
            {
                WorldSync.OnLocalChange(WorldSync.Op.Add, data.UniqueId.Id, data.id, data.WorldId, data);
            }
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.AddWgoData), new[] { typeof(WgoData), typeof(bool) })]
    internal static class MirrorAddRecheck
    {
        private static void Postfix(WgoData data)
        {
            if (data?.UniqueId != null)
            {
                WorldSync.OnLocalChange(WorldSync.Op.Add, data.UniqueId.Id, data.id, data.WorldId, data);
            }
        }
    }

    [HarmonyPatch(typeof(WorldData), nameof(WorldData.AddWgoData),
        new[] { typeof(string), typeof(Vector3), typeof(string), typeof(string), typeof(WgoData), typeof(bool) },
        new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Normal })]
    internal static class MirrorAddById
    {
        // wgoData is the method's out argument, read by ref after the call; only a true result
        // with an id is reported.
        private static void Postfix(bool __result, ref WgoData wgoData)
        {
            if (__result && wgoData?.UniqueId != null)
            {
                WorldSync.OnLocalChange(WorldSync.Op.Add, wgoData.UniqueId.Id, wgoData.id, wgoData.WorldId, wgoData);
            }
        }
    }
}
