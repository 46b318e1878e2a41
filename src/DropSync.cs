/*
 * Harmony patches that decide, in a shared world, which player's game picks up or places each
 * drop, plus a host-side ticker for drops the game held in its queue. Several patch pairs bracket
 * a game call: a Prefix sets a flag in DropSync and a Finalizer clears it, so DropSync knows what
 * is producing or collecting a drop while that call runs. Harmony runs the Finalizer even when the
 * call throws. The pickup patches on PlayerData, DropSearcher and DropCollector refuse drops
 * reserved for another player, story items on a partner's game, and anything reaching a body other
 * than ours. On a partner's game, drops go straight into scenes that are ready and the game's
 * queue is never placed from; on the host, QueuedDrops.Tick places queued drops once a ready
 * partner comes within reach.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop
{
    /// Marks the time while the player drops what they carried overhead.
    [HarmonyPatch(typeof(PlayerData), "DropOverheadItem", new[] { typeof(Item) })]
    internal static class PartnerDropsWhatTheyCarried
    {
        private static void Prefix()
        {
            DropSync.DroppingOverhead = true;
        }

        // Harmony runs this whether or not DropOverheadItem throws, so the flag is never left set
        // after the call.
        private static void Finalizer()
        {
            DropSync.DroppingOverhead = false;
        }
    }

    /// A talk's reward that belongs to a partner is sent to them instead of dropped here.
    [HarmonyPatch(typeof(DropSystem), "DropItem")]
    internal static class PartnerTalkRewardsAreTheirs
    {
        private static bool Prefix(Item droppableItem, string worldId, Vector3 pos, ref bool __result)
        {
            // Only the host reroutes talk rewards; on a partner's game and in solo play the item
            // drops as usual.
            if (CoopSession.Role != CoopRole.Host)
                return true;
            try
            {
                if (DropSync.SendTalkReward(droppableItem, worldId, pos))
                {
                    // When DropSync reports that it handled the item, the original DropItem is
                    // skipped and the caller still sees a successful drop.
                    __result = true;
                    return false;
                }
            }
            catch (Exception ex) { CoopLog.Debug("Checking a talk's reward failed: " + ex.Message); }
            // If the check fails, the game's own DropItem runs, so the item is still dropped
            // normally.
            return true;
        }
    }

    /// On a partner's game, falling asleep gathers only our own tech points; the rest is the host's.
    [HarmonyPatch(typeof(DropSystem), "CollectAllGameResDropsToPlayer")]
    internal static class SleepGatheringIsTheHosts
    {
        private static bool Prefix(DropSystem __instance, float duration)
        {
            // On the host, in solo play, and on a partner not yet in the world, the game gathers
            // everything as usual.
            if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld)
                return true;
            try
            {
                var collector = CollectorMethod?.Invoke(null, null) as Transform;
                if (collector != null)
                {
                    // Pending points are flushed as world drops before the collection pass, which
                    // then pulls every tech point drop to the collector over the sleep's duration.
                    TechPointsSpawner.FlushPendingAsWorldDrops();
                    TechPointDrop.CollectAllToPlayer(collector, duration);
                    ViewlessMethod?.Invoke(__instance, null);
                }
            }
            catch (Exception ex) { CoopLog.Warn("Gathering our tech points as we fell asleep failed: " + ex.Message); }
            // The original is skipped on a partner's game even when the collector or a reflected
            // method is missing, so the game's full gathering never runs there.
            return false;
        }

        /// <summary>
        /// Looked up once by name through reflection; if the game has no such method the field is
        /// null and the null-conditional Invoke skips the call.
        /// </summary>
        private static readonly MethodInfo CollectorMethod = AccessTools.Method(typeof(DropSystem), "GetPlayerDropCollectorTransform");
        private static readonly MethodInfo ViewlessMethod = AccessTools.Method(typeof(DropSystem), "CollectViewlessTechPointDrops");
    }

    /// Marks pickups made by the local player while the game collects them.
    [HarmonyPatch(typeof(PlayerData), nameof(PlayerData.CollectDrop))]
    internal static class NoteLocalDropPickup
    {
        private static void Prefix(PlayerData __instance, out bool __state)
        {
            // __state records whether this call is for our own PlayerData, so the Finalizer ends
            // only a collect that this Prefix began; pickups by any other PlayerData are not
            // marked.
            __state = __instance == MainGame.PlayerData;
            if (__state)
                DropSync.BeginLocalCollect();
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state)
                DropSync.EndLocalCollect();
            // Returning __exception rethrows whatever CollectDrop threw, after the flag has been
            // cleared.
            return __exception;
        }
    }

    /// <summary>
    /// Same bracket as NoteLocalDropPickup, here for resource pickups through CollectResDrop.
    /// </summary>
    [HarmonyPatch(typeof(PlayerData), nameof(PlayerData.CollectResDrop))]
    internal static class NoteLocalResPickup
    {
        private static void Prefix(PlayerData __instance, out bool __state)
        {
            __state = __instance == MainGame.PlayerData;
            if (__state)
                DropSync.BeginLocalCollect();
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state)
                DropSync.EndLocalCollect();
            return __exception;
        }
    }

    /// Drops reserved for someone else, story items on a partner's game and items a
    /// partner already has are not picked up.
    [HarmonyPatch(typeof(PlayerData), nameof(PlayerData.CollectDrop))]
    internal static class StoryItemsStayWithHost
    {
        /// <summary>
        /// Time of the last thought from either refusal, so the two messages together show at most
        /// once every 3 seconds. For example, after one at 10.0 s, a refusal at 12.5 s stays silent
        /// and one at 13.1 s shows again.
        /// </summary>
        private static float lastNotice;

        private static bool Prefix(DropView dropView)
        {
            // The reservation check runs before the try, in every role; a refused pickup skips
            // CollectDrop entirely.
            if (DropSync.ReservedForAnother(dropView?.Data))
                return false;
            try
            {
                var item = dropView?.Data?.Item;
                if (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && TutorialSync.IsStoryItem(item))
                {
                    if (Time.unscaledTime - lastNotice > 3f)
                    {
                        lastNotice = Time.unscaledTime;
                        CoopRunner.Think("That's for " + (PlayerSync.Host?.Label ?? "the host") + " to pick up (it's part of the story).");
                    }
                    return false;
                }
                // Checked in every role, after the story-item rule.
                if (TutorialSync.PartnerSkipsPickup(item))
                {
                    if (Time.unscaledTime - lastNotice > 3f)
                    {
                        lastNotice = Time.unscaledTime;
                        CoopRunner.Think("I already have one of these.");
                    }
                    return false;
                }
            }
            catch (Exception ex) { CoopLog.Debug("Checking a pickup failed: " + ex.Message); }
            // If any check throws, the pickup goes ahead.
            return true;
        }
    }

    /// Only our own character's searcher pulls drops in; story items on a partner's
    /// game and drops reserved for someone else stay where they are.
    [HarmonyPatch(typeof(DropSearcher), nameof(DropSearcher.TryFindAndMoveDropToCollector))]
    internal static class DropsGoToOurCharacter
    {
        private static bool Prefix(DropSearcher __instance, TriggerColliderComponentLinker linker)
        {
            var player = MainGame.PlayerController;
            // Outside a co-op session, or with no local controller, the game's own search runs
            // untouched.
            if (player == null || __instance == null || CoopSession.Role == CoopRole.Solo)
                return true;

            // On a partner's game, story items and items the partner already has are refused
            // before any other test, so the searcher never starts moving them.
            if (CoopSession.Role == CoopRole.Client && linker?.Component is DropView viewForSteps
                && (TutorialSync.IsStoryItem(viewForSteps.Data?.Item) || TutorialSync.PartnerSkipsPickup(viewForSteps.Data?.Item)))
                return false;

            var body = __instance.GetComponentInParent<PlayerPhysicalBody>();
            // A searcher under another player's body is not ours; a searcher under no body passes
            // this test.
            if (body != null && body != player.PhysicalBody)
                return false;

            if (DropSync.StandingInForHost)
                return false;

            // Triggers that are not drops pass; a drop passes unless DropSync reserves it for
            // someone else.
            return !(linker?.Component is DropView view) || !DropSync.ReservedForAnother(view.Data);
        }
    }

    // Resources reserved for another player are left for them.
    [HarmonyPatch(typeof(PlayerData), nameof(PlayerData.CollectResDrop))]
    internal static class HarvestResLeftForHarvester
    {
        private static bool Prefix(PlayerData __instance, DropData drop)
        {
            // Only our own PlayerData is held back; collection for any other PlayerData runs as
            // the game does it.
            return __instance != MainGame.PlayerData || !DropSync.ReservedForAnother(drop);
        }
    }

    /// Drops made while the host takes a building down are marked as such.
    [HarmonyPatch(typeof(Wgo), "DoBuildRemove")]
    internal static class BuildTakeDownDropsAreOurs
    {
        private static void Prefix(out bool __state)
        {
            // Only the host brackets DoBuildRemove; __state keeps the Finalizer from ending what
            // was never begun.
            __state = CoopSession.Role == CoopRole.Host;
            if (__state) DropSync.BeginBuildRemove();
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) DropSync.EndBuildRemove();
            return __exception;
        }
    }

    /// Drops made by a work object on the host are tied to that object while it makes them.
    [HarmonyPatch(typeof(WgoData), nameof(WgoData.MakeDrop), typeof(Item))]
    internal static class WorkDropsAreTheirs
    {
        private static void Prefix(WgoData __instance, out bool __state)
        {
            __state = false;
            if (CoopSession.Role != CoopRole.Host)
                return;
            try
            {
                DropSync.BeginMakeDrop(__instance);
                // This is set only after BeginMakeDrop returns, so a begin that threw is never
                // followed by EndMakeDrop.
                __state = true;
            }
            catch (Exception ex) { CoopLog.Debug($"Finding whose work a drop is failed: {ex.Message}"); }
        }

        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state)
                DropSync.EndMakeDrop();
            return __exception;
        }
    }

    /// Only our own character's collector picks drops up, and not while standing in for the host.
    [HarmonyPatch(typeof(DropCollector), nameof(DropCollector.TryCollectDrop))]
    internal static class OnlyOurCollectorPicksUp
    {
        private static bool Prefix(DropCollector __instance)
        {
            var player = MainGame.PlayerController;
            // These are the same body and StandingInForHost tests as in DropsGoToOurCharacter,
            // without the story and reservation checks.
            if (player == null || __instance == null || CoopSession.Role == CoopRole.Solo)
                return true;

            var body = __instance.GetComponentInParent<PlayerPhysicalBody>();
            if (body != null && body != player.PhysicalBody)
                return false;

            // While StandingInForHost, even our own collector does not pick anything up.
            return !DropSync.StandingInForHost;
        }
    }
}
