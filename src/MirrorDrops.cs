/*
 * Drop changes made on this machine reach DropSync through patches on the scene's drop list and on
 * the drop pickup handlers. For an add, DropSync is asked first whether it goes ahead, and only an
 * add that went ahead is reported afterwards. For a remove, whether the drop was in the list is
 * recorded before the call and handed to DropSync afterwards. While DropSync is mirroring, drop
 * sounds are filtered by audibility. The big-drop and zombie-drop handlers share one field
 * accessor to ask DropSync whether a pickup must be refused.
 */
using HarmonyLib;

namespace GK2Coop
{
    // Drops are added to and removed from a scene's droppedItems list; each
    // change is handed to DropSync to be mirrored.
    [HarmonyPatch(typeof(GameSceneData), nameof(GameSceneData.AddDrop), new[] { typeof(DropData) })]
    internal static class MirrorDropAdd
    {
        // The one bool from DropSync.BeforeAdd decides whether the original runs and is kept as
        // __state, so Postfix sees the same answer the call got.
        private static bool Prefix(GameSceneData __instance, DropData drop, out bool __state)
        {
            __state = DropSync.BeforeAdd(__instance, drop);
            return __state;   // an object already carried is not added twice
        }

        private static void Postfix(GameSceneData __instance, DropData drop, bool __state)
        {
            // Postfix runs even when the prefix skipped the original; this return keeps a skipped
            // add from being reported.
            if (!__state)
            {
                return;
            }

            // A mirroring failure is logged here instead of escaping from the game's AddDrop call.
            try
            {
                DropSync.OnLocalAdd(__instance.id, drop);
            }
            catch (System.Exception e) { CoopLog.Error("Mirroring a drop failed", e); }
        }
    }

    [HarmonyPatch(typeof(GameSceneData), nameof(GameSceneData.RemoveDrop))]
    internal static class MirrorDropRemove
    {
        private static void Prefix(GameSceneData __instance, DropData drop, out bool __state)
        {
            // Taken before the call because afterwards the list no longer holds the drop; it is
            // false for a null drop, a null list, or a drop that isn't in the list.
            __state = drop != null && __instance.droppedItems != null && __instance.droppedItems.Contains(drop);
        }

        private static void Postfix(GameSceneData __instance, DropData drop, bool __state)
        {
            try
            {
                // Called even when __state is false; the flag tells DropSync whether this call
                // actually removed something.
                DropSync.OnLocalRemove(__instance.id, drop, __state);
            }
            catch (System.Exception e) { CoopLog.Error("Mirroring a pickup failed", e); }
        }
    }

    // While drops are being mirrored, a drop's sound plays only within hearing
    // distance.
    [HarmonyPatch(typeof(DropView), nameof(DropView.PlayItemDropSound))]
    internal static class FarDropsAreQuiet
    {
        private static bool Prefix(DropView dropView)
        {
            // A sound is silenced only while mirroring, and only for a view that exists and isn't
            // audible at its position.
            return !DropSync.Mirroring
                || dropView == null
                || CoopSounds.Audible(dropView.transform.position);
        }
    }

    // A drop that DropSync counts as a ghost - already gone elsewhere - is not
    // picked up.
    [HarmonyPatch(typeof(BigDropInteractionHandler), nameof(BigDropInteractionHandler.Interact))]
    internal static class StaleDropsArentPickedUp
    {
        /// <summary>
        /// Reads the handler's non-public "drop" field; StaleBodiesArentPickedUp passes a
        /// ZombieDropInteractionHandler to it, which compiles only because that type passes as a
        /// BigDropInteractionHandler.
        /// </summary>
        internal static readonly AccessTools.FieldRef<BigDropInteractionHandler, DropView> DropField =
            AccessTools.FieldRefAccess<BigDropInteractionHandler, DropView>("drop");

        private static bool Prefix(BigDropInteractionHandler __instance, ref bool __result)
        {
            if (!DropSync.RefuseGhostPickup(DropField(__instance)))
            {
                return true;
            }

            // Interact reports false and the original is skipped, so nothing is picked up.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ZombieDropInteractionHandler), nameof(ZombieDropInteractionHandler.Interact))]
    internal static class StaleBodiesArentPickedUp
    {
        private static bool Prefix(ZombieDropInteractionHandler __instance, ref bool __result)
        {
            if (!DropSync.RefuseGhostPickup(StaleDropsArentPickedUp.DropField(__instance)))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }
}
