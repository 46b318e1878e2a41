using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GK2Coop {
    // Marks a drop made from what the player carried overhead.
    [HarmonyPatch(typeof(PlayerData), "DropOverheadItem", new[] { typeof(Item) })]
    internal static class PartnerDropsWhatTheyCarried {
        static void Prefix() {
            // Cleared by the finalizer even when the drop throws, so the flag never outlives the
            // call.
            DropSync.DroppingOverhead = true;
        }

        static void Finalizer() {
            DropSync.DroppingOverhead = false;
        }
    }

    // On the host, a talk's reward meant for a partner is sent to that partner instead of dropped here.
    [HarmonyPatch(typeof(DropSystem), "DropItem")]
    internal static class PartnerTalkRewardsAreTheirs {
        static bool Prefix(Item droppableItem, string worldId, Vector3 pos, ref bool __result) {
            if (CoopSession.Role != CoopRole.Host) return true;
            try {
                // When the reward was sent to a partner, setting __result to true reports the drop
                // to the game's caller as done.
                if (DropSync.SendTalkReward(droppableItem, worldId, pos)) {
                    __result = true;
                    return false;
                }
            } catch (Exception e) {
                CoopLog.Debug("Checking a talk's reward failed: " + e.Message);
            }
            return true;
        }
    }

    // A client in the world gathers only its own tech points when falling asleep.
    [HarmonyPatch(typeof(DropSystem), "CollectAllGameResDropsToPlayer")]
    internal static class SleepGatheringIsTheHosts {
        static bool Prefix(DropSystem __instance, float duration) {
            // The host, and a client not yet in the world, keep the game's own gathering.
            if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld) return true;
            try {
                var collector = CollectorMethod?.Invoke(null, null) as Transform;
                if (collector != null) {
                    // Pending tech points become world drops first so that the gathering below
                    // also pulls them in.
                    TechPointsSpawner.FlushPendingAsWorldDrops();
                    TechPointDrop.CollectAllToPlayer(collector, duration);
                    ViewlessMethod?.Invoke(__instance, null);
                }
            } catch (Exception e) {
                CoopLog.Warn("Gathering our tech points as we fell asleep failed: " + e.Message);
            }
            // Skips the game's gathering even when the collector is missing or gathering fails, so
            // a client never gathers every resource drop.
            return false;
        }

        private static readonly MethodInfo CollectorMethod = AccessTools.Method(typeof(DropSystem), "GetPlayerDropCollectorTransform");
        private static readonly MethodInfo ViewlessMethod = AccessTools.Method(typeof(DropSystem), "CollectViewlessTechPointDrops");
    }

    // Brackets the local player's own pickups.
    [HarmonyPatch(typeof(PlayerData), "CollectDrop")]
    internal static class NoteLocalDropPickup {
        static void Prefix(PlayerData __instance, out bool __state) {
            // Only the local player's pickups are bracketed, and __state carries that answer to
            // the finalizer.
            __state = __instance == MainGame.PlayerData;
            if (__state) DropSync.BeginLocalCollect();
        }

        /// <summary>
        /// Runs even when the pickup throws, so the begin is always paired with an end, and the
        /// exception is handed back unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception, bool __state) {
            if (__state) DropSync.EndLocalCollect();
            return __exception;
        }
    }

    /// <summary>
    /// Same bracketing as for CollectDrop, applied to resource pickups.
    /// </summary>
    [HarmonyPatch(typeof(PlayerData), "CollectResDrop")]
    internal static class NoteLocalResPickup {
        static void Prefix(PlayerData __instance, out bool __state) {
            __state = __instance == MainGame.PlayerData;
            if (__state) DropSync.BeginLocalCollect();
        }

        static Exception Finalizer(Exception __exception, bool __state) {
            if (__state) DropSync.EndLocalCollect();
            return __exception;
        }
    }

    // A resource drop reserved for another player is left for them.
    [HarmonyPatch(typeof(PlayerData), "CollectResDrop")]
    internal static class HarvestResLeftForHarvester {
        static bool Prefix(PlayerData __instance, DropData drop) {
            // Other players' PlayerData instances are let through untouched, so only the local
            // character is held back.
            return __instance != MainGame.PlayerData || !DropSync.ReservedForAnother(drop);
        }
    }

    // Drops are pulled only towards our own character.
    [HarmonyPatch(typeof(DropSearcher), "TryFindAndMoveDropToCollector")]
    internal static class DropsGoToOurCharacter {
        static bool Prefix(DropSearcher __instance, TriggerColliderComponentLinker linker) {
            var pc = MainGame.PlayerController;
            if (pc == null || __instance == null || CoopSession.Role == CoopRole.None) return true;
            // On a client, story items and items a partner skips are never pulled, matching the
            // pickup checks in StoryItemsStayWithHost.
            if (CoopSession.Role == CoopRole.Client && linker?.Component is DropView view) {
                if (TutorialSync.IsStoryItem(view.Data?.Item) || TutorialSync.PartnerSkipsPickup(view.Data?.Item)) return false;
            }
            var body = __instance.GetComponentInParent<PlayerPhysicalBody>();
            // A searcher on another character's body never pulls drops here.
            if (body != null && body != pc.PhysicalBody) return false;
            // While standing in for the host, nothing is pulled towards this character.
            if (DropSync.StandingInForHost) return false;
            return !(linker?.Component is DropView drop) || !DropSync.ReservedForAnother(drop.Data);
        }
    }

    /// <summary>Place the drops the game held back, once someone is actually there to see them.</summary>
    internal static class QueuedDrops
    {
        /// <summary>
        /// Tick scans at most once every 0.5 s of unscaled time, and a partner within 40 units
        /// places a drop.
        /// </summary>
        private const float Interval = 0.5f;
        private const float Reach = 40f;

        private static float nextTick;

        public static void Tick()
        {
            // Only the host places queued drops, and only with partners in the world and a game
            // running; PartnerLeavesHostsQueue blocks placement on a partner's game.
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasWorldClients || !CoopSession.IsInGame)
                return;
            if (Time.unscaledTime < nextTick)
                return;
            nextTick = Time.unscaledTime + Interval;

            var scenes = MainGame.WorldData?.gameSceneDataList;
            if (scenes == null)
                return;

            // A queued drop is placed once a partner is within reach of it.
            var players = CoopSession.ReadyClients.Select(PlayerSync.Get).Where(r => r != null).Select(r => r.Target).ToList();
            // Partners without a PlayerSync record are ignored; if none are left, there is nothing
            // to measure distance against.
            if (players.Count == 0)
                return;

            int placed = 0;
            foreach (var scene in scenes)
            {
                if (scene?.queuedDrops == null || scene.queuedDrops.Count == 0)
                    continue;
                // A copy is walked, so the scene's queuedDrops can change during PlaceQueuedDrop
                // without breaking the loop.
                foreach (var drop in scene.queuedDrops.ToList())
                {
                    if (drop == null || drop.IsRemoving)
                        continue;
                    // Squared distances avoid a square root. 40 squared is 1600, so a partner 39
                    // units away (1521) places the drop and one 41 units away (1681) does not. The
                    // distance is measured in 3D.
                    if (!players.Any(p => (p - drop.Position).sqrMagnitude < Reach * Reach))
                        continue;
                    // A failing drop is logged and skipped, and the rest of the queue is still
                    // tried on this tick.
                    try { if (scene.PlaceQueuedDrop(drop)) placed++; }
                    catch (Exception ex) { CoopLog.Debug($"Placing queued drop {drop.Id} failed: {ex.Message}"); }
                }
            }
            if (placed > 0)
                CoopLog.Debug($"Placed {placed} queued drop(s) near partners.");
        }

        /// Removes a queued drop by its id.
        public static void ForgetQueued(GameSceneData scene, string uid)
        {
            if (scene == null) return;
            // Every entry with a matching id is removed. Entries without a UniqueId are kept, and
            // a missing list is ignored.
            scene.queuedDrops?.RemoveAll(d => d?.UniqueId != null && d.UniqueId.Id == uid);
        }

        /// <summary>
        /// Reflected once; if the game has no such method this is null and BeforeDrop always leaves
        /// the drop to the game.
        /// </summary>
        private static readonly MethodInfo IntoWorld = AccessTools.Method(typeof(DropSystem), "DropItemIntoWorld");

        /// <summary>
        /// On a partner's game, a drop whose scene is ready goes straight into the
        /// world instead of the game's queue.
        /// </summary>
        public static bool BeforeDrop(DropSystem system, Item item, string worldId, Vector3 pos)
        {
            if (CoopSession.Role != CoopRole.Client || IntoWorld == null)
                return true;
            // A scene that isn't ready for drops keeps the game's queue, on a partner's game too.
            if (!DropSystem.IsSceneReadyForDrops(worldId))
                return true;

            // The arguments must follow DropItemIntoWorld's order: item, worldId, pos. Returning
            // false makes the patch skip DropItemInternal, so the item is not also queued.
            IntoWorld.Invoke(system, new object[] { item, worldId, pos });
            return false;
        }
    }

    /// On a partner's game, drops skip the game's queue where their scene is ready.
    [HarmonyPatch(typeof(DropSystem), nameof(DropSystem.DropItemInternal))]
    internal static class PartnerDropsGoIntoTheWorld
    {
        private static bool Prefix(DropSystem __instance, Item droppableItem, string worldId, Vector3 pos)
        {
            try
            {
                return QueuedDrops.BeforeDrop(__instance, droppableItem, worldId, pos);
            }
            catch (Exception ex)
            {
                CoopLog.Debug($"Dropping {droppableItem?.id} into the world failed, the game queues it: {ex.Message}");
                // If the reflected call throws, the original DropItemInternal still runs and the
                // drop takes the game's usual path.
                return true;
            }
        }
    }

    /// <summary>The game's own queue is left alone on a partner's game.</summary>
    [HarmonyPatch(typeof(GameSceneData), nameof(GameSceneData.PlaceQueuedDrop))]
    internal static class PartnerLeavesHostsQueue
    {
        private static bool Prefix(ref bool __result)
        {
            if (CoopSession.Role != CoopRole.Client)
                return true;
            // With the original skipped and false reported, nothing is ever placed from the queue
            // on a partner's game, and callers see a failed placement.
            __result = false;
            return false;
        }
    }

    // On the host, drops from taking down a building are marked as such.
    [HarmonyPatch(typeof(Wgo), "DoBuildRemove")]
    internal static class BuildTakeDownDropsAreOurs {
        static void Prefix(out bool __state) {
            __state = CoopSession.Role == CoopRole.Host;
            // Paired with EndBuildRemove in the finalizer, which also runs when the removal
            // throws.
            if (__state) DropSync.BeginBuildRemove();
        }

        static Exception Finalizer(Exception __exception, bool __state) {
            if (__state) DropSync.EndBuildRemove();
            return __exception;
        }
    }

    // On the host, a drop made by an object's work is tied to whoever did the work.
    [HarmonyPatch(typeof(WgoData), "MakeDrop", new[] { typeof(Item) })]
    internal static class WorkDropsAreTheirs {
        static void Prefix(WgoData __instance, out bool __state) {
            __state = false;
            if (CoopSession.Role != CoopRole.Host) return;
            try {
                DropSync.BeginMakeDrop(__instance);
                // Set only once BeginMakeDrop succeeded, so EndMakeDrop is never called without a
                // matching begin.
                __state = true;
            } catch (Exception e) {
                CoopLog.Debug("Finding whose work a drop is failed: " + e.Message);
            }
        }

        static Exception Finalizer(Exception __exception, bool __state) {
            if (__state) DropSync.EndMakeDrop();
            return __exception;
        }
    }

    // Only our own character's collector picks drops up.
    [HarmonyPatch(typeof(DropCollector), "TryCollectDrop")]
    internal static class OnlyOurCollectorPicksUp {
        static bool Prefix(DropCollector __instance) {
            var pc = MainGame.PlayerController;
            if (pc == null || __instance == null || CoopSession.Role == CoopRole.None) return true;
            var body = __instance.GetComponentInParent<PlayerPhysicalBody>();
            // A collector on another character's body never picks up drops here.
            if (body != null && body != pc.PhysicalBody) return false;
            return !DropSync.StandingInForHost;
        }
    }
}
