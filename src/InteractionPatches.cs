/*
 * Harmony patches that, in a co-op session, either send a partner's interactions to the host
 * through InteractionProxy or report host-side world changes so they can be mirrored. Forwarding
 * prefixes return the proxy's answer, where false skips the game's own method, and when forwarding
 * throws, most log the error and let the local method run instead. Worker, dock and zombie
 * work-state patches call WorldSync.MarkStateDirty or InteractionProxy after the game changes a
 * value, sometimes capturing the old value in a prefix through Harmony's __state. ZombieBook and
 * GardenerFollowsBed are public helpers that rewrite the game's zombie bookkeeping through
 * private-field refs.
 */
using HarmonyLib;
using LazyBearTechnology;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// Runs before every custom object action; __result is passed by reference so the proxy can
    /// supply the return value when it skips the local call.
    /// </summary>
    [HarmonyPatch(typeof(CustomInteractionHandler), nameof(CustomInteractionHandler.Interact),
        new[] { typeof(PlayerController) })]
    internal static class PartnerObjectActionsRunOnHost
    {
        private static bool Prefix(WGOInteractionHandlerBase __instance,
            PlayerController interactor, ref bool __result)
        {
            try
            {
                return InteractionProxy.BeforeCustomInteract(__instance, interactor, ref __result);
            }
            catch (Exception e)
            {
                CoopLog.Error("Sending an object's action to the host failed", e);
                // Returning true on failure lets the game run the action locally.
                return true;
            }
        }

        // Harmony runs a finalizer after the method even when the original throws, so
        // AfterCustomInteract follows every call that reached the prefix.
        private static void Finalizer() => InteractionProxy.AfterCustomInteract();
    }

    [HarmonyPatch(typeof(UIGraveWindowData), nameof(UIGraveWindowData.ExhumeBody))]
    internal static class PartnerExhumesOnHost
    {
        private static bool Prefix(UIGraveWindowData __instance)
        {
            try
            {
                // False from the proxy skips the local exhumation; true lets it run as usual.
                return InteractionProxy.BeforeExhume(__instance);
            }
            catch (Exception e)
            {
                CoopLog.Error("Sending an exhumation to the host failed", e);
                return true;
            }
        }
    }

    /// <summary>
    /// Keeps two lists of the zombie system in step for one zombie, the on-scene ids and the
    /// dropped zombie data; each method moves the zombie from one list to the other.
    /// </summary>
    internal static class ZombieBook
    {
        /// <summary>
        /// Ref to the private cache dictionary of ZombieSystemData, reached by field name and set
        /// to null after every list edit below.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZombieSystemData,
            Dictionary<Guid, ZombieWgoData>> CacheField =
            AccessTools.FieldRefAccess<
                ZombieSystemData, Dictionary<Guid, ZombieWgoData>>("cache");

        public static void OnZombieAdded(ZombieWgoData zombie)
        {
            var book = MainGame.ZombieSystemData;
            // A missing zombie system, zombie or unique id makes this a no-op.
            if (book == null || zombie?.UniqueId == null) return;
            var uid = zombie.UniqueId.Id;
            // Matching by Guid Id rather than by object reference removes any copy of the same
            // zombie, so calling this twice still leaves one on-scene entry and no drop entry.
            book.zombieDrops.RemoveAll(z => z?.UniqueId != null && z.UniqueId.Id == uid);
            if (!book.zombieOnSceneWgoIds.Any(g => g != null && g.Id == uid))
                book.zombieOnSceneWgoIds.Add(zombie.UniqueId);
            // The cache is nulled after both lists change, in both methods, so no cached
            // dictionary outlives an edit.
            CacheField(book) = null;
        }

        public static void OnZombieRemoved(ZombieWgoData zombie)
        {
            var book = MainGame.ZombieSystemData;
            if (book == null || zombie?.UniqueId == null) return;
            var uid = zombie.UniqueId.Id;
            // Mirror of OnZombieAdded: the id leaves the on-scene list, and the zombie object
            // itself, not just its id, joins the drops at most once.
            book.zombieOnSceneWgoIds.RemoveAll(g => g != null && g.Id == uid);
            if (!book.zombieDrops.Any(z => z?.UniqueId != null && z.UniqueId.Id == uid))
                book.zombieDrops.Add(zombie);
            CacheField(book) = null;
        }
    }

    /// <summary>
    /// Points a gardener zombie's attached-object link at the garden plot it now works, and sends
    /// the previous gardener back to its station, when a plot's worker id changes.
    /// </summary>
    internal static class GardenerFollowsBed
    {
        private static readonly AccessTools.FieldRef<ZombieWgoData, SGuid> AttachedIdField =
            AccessTools.FieldRefAccess<ZombieWgoData, SGuid>("attachedWgoDataUniqueId");

        private static readonly AccessTools.FieldRef<ZombieWgoData, WgoData> AttachedField =
            AccessTools.FieldRefAccess<ZombieWgoData, WgoData>("attachedWgoData");

        private static readonly AccessTools.FieldRef<ZombieWgoData, SGuid> StationField =
            AccessTools.FieldRefAccess<ZombieWgoData, SGuid>("gardenerStation");

        /// <summary>
        /// Acts only when NpcSync.ClientFollowsHost is set and the object is a garden plot; before
        /// and after are worker id strings, and either may be null or empty.
        /// </summary>
        public static void OnWorker(WgoData bed, string before, string after)
        {
            if (!NpcSync.ClientFollowsHost) return;
            if (bed?.UniqueId == null || !GardenBedNavigation.IsGardenPlot(bed)) return;
            try
            {
                var uid = bed.UniqueId.Id;
                // Example: with before A and after B, A is detached, then B is attached; when
                // before equals after, this block is skipped and only the second one runs.
                if (!string.IsNullOrEmpty(before) && before != after)
                {
                    var old = Gardener(before);
                    // The old gardener is detached only while it still points at this plot, so a
                    // gardener already moved to another plot is left alone.
                    if (old != null && AttachedIdField(old)?.Id == uid)
                    {
                        var station = StationField(old);
                        // With a null or empty station the id is left unchanged, but the object
                        // link is still cleared below.
                        if (station != null && !station.IsEmpty)
                            AttachedIdField(old) = SGuid.Parse(station.Id);
                        AttachedField(old) = null;
                    }
                }
                if (!string.IsNullOrEmpty(after))
                {
                    var given = Gardener(after);
                    // Writes only when the id or the object link differs, so repeated calls with
                    // the same worker change nothing.
                    if (given != null && (AttachedIdField(given)?.Id != uid || AttachedField(given) != bed))
                    {
                        AttachedIdField(given) = SGuid.Parse(uid);
                        AttachedField(given) = bed;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including from parsing an id or looking up a zombie, is logged at
                // debug level, and links already written stay as they are.
                CoopLog.Debug($"Pointing the gardener of {bed.id} at it failed: {e.Message}");
            }
        }

        /// <summary>
        /// Returns the zombie with this id only if it is a gardener; any other zombie type, or no
        /// zombie, gives null.
        /// </summary>
        private static ZombieWgoData Gardener(string id)
        {
            var zombie = MainGame.ZombieSystemData?.GetZombie(SGuid.Parse(id));
            return zombie != null && zombie.ZombieType == ZombieType.Gardener ? zombie : null;
        }
    }

    [HarmonyPatch(typeof(PlayerWorkComponent), "ReleaseStaleGardenBedWorker")]
    internal static class PartnerLeavesGardenerOnBed
    {
        private static bool Prefix(WgoData wgoData)
        {
            // While the client follows the host, returning false skips the release for a bed whose
            // worker is a zombie, so the gardener stays on it; other workers, and sessions that
            // don't follow, run the original.
            try { return !NpcSync.ClientFollowsHost || !(wgoData?.Worker is ZombieWgoData); }
            catch (Exception e)
            {
                CoopLog.Debug($"Checking the worker of {wgoData?.id} failed: {e.Message}");
                // On failure the original release runs.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(ZombieWgoData), nameof(ZombieWgoData.CrafterIsEnoughMastery))]
    internal static class ZombieMasteryOnJoiner
    {
        private static bool Prefix(ZombieWgoData __instance, WgoData wgoData, ref bool __result)
        {
            // The original runs when not following the host, or when the zombie's own attached
            // object already has a current craft def; the replacement below only covers the other
            // cases.
            if (!NpcSync.ClientFollowsHost || __instance.AttachedWgoData?.CraftComponent?.CurrentCraftElement?.Def != null) return true;
            try
            {
                var def = wgoData?.CraftComponent?.CurrentCraftElement?.Def;
                // No current craft, or a star, autopsy, pocket-extract or survey craft, counts as
                // enough mastery.
                if (def == null || def.isStarCraft || def.isAutopsyCraft
                    || def.isPocketExtractCraft || def is SurveyDef)
                {
                    __result = true;
                    return false;
                }
                // Otherwise the zombie's mastery in the object's talent branch must reach the
                // craft's talentLock: with talentLock 3, level 3 passes and level 2 fails.
                __result = __instance.GetMasteryLevelForTalentBranch(
                    wgoData.Definition?.talent, def) >= def.talentLock;
                return false;
            }
            catch (Exception)
            {
                // Any exception also reports enough mastery and skips the original.
                __result = true;
                return false;
            }
        }
    }

    /// <summary>
    /// Patches Interact(PlayerController) on each listed zombie-work handler so a partner's use is
    /// routed through InteractionProxy.BeforeInteract.
    /// </summary>
    [HarmonyPatch]
    internal static class PartnerZombieWorkRunsOnHost
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var type in new[]
            {
                typeof(StationInteractionHandler),
                typeof(PorterStationInteractionHandler),
                typeof(GardenStationInteractionHandler),
                typeof(ConveyorTransporterStationInteractionHandler),
                typeof(PowerSourceInteractionHandler),
                typeof(ZombieCarrierInteractionHandler),
                typeof(ZombieClayInteractionHandler),
                typeof(ZombieMineInteractionHandler),
                typeof(ZombieSandInteractionHandler),
                typeof(ZombieSawmillInteractionHandler),
                typeof(ZombieInteractionHandler),
                typeof(CraftInteractionHandler),
                typeof(FightersContainerInteractionHandler),
                typeof(TownPaletteInteractionHandler),
                typeof(ConveyorCellInteractionHandler),
                typeof(ChoirPlaceInteractionHandler),
                typeof(ReservoirInteractionHandler),
            })
            {
                var method = AccessTools.Method(type, nameof(WGOInteractionHandlerBase.Interact),
                    new[] { typeof(PlayerController) });
                // AccessTools.Method also finds inherited methods; keeping only those declared on
                // the type itself skips types without their own override and keeps a shared base
                // method from being patched through them.
                if (method != null && method.DeclaringType == type) yield return method;
            }
        }

        /// <summary>
        /// HarmonyBefore puts this prefix ahead of prefixes registered under the Harmony id
        /// gk2.ZombieChores on the same methods.
        /// </summary>
        [HarmonyBefore("gk2.ZombieChores")]
        private static bool Prefix(WGOInteractionHandlerBase __instance,
            PlayerController interactor, ref bool __result)
        {
            try
            {
                return InteractionProxy.BeforeInteract(__instance, interactor, ref __result);
            }
            catch (Exception e)
            {
                CoopLog.Error("Sending a zombie interaction to the host failed", e);
                // On failure the local interaction runs for every handler except the reservoir,
                // whose original is skipped, leaving __result at whatever value it then holds.
                return !(__instance is ReservoirInteractionHandler);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerInteractionComponent), nameof(PlayerInteractionComponent.ResetInteractionState))]
    internal static class StandInSkipsInteractionReset
    {
        /// <summary>
        /// Skips the interaction-state reset when PlayerSync reports the component's transform as
        /// an avatar; every other reset runs.
        /// </summary>
        private static bool Prefix(PlayerInteractionComponent __instance) =>
            !PlayerSync.IsAvatarTransform(__instance.transform);
    }

    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TryTeleportPlayerToAnyFreePlace))]
    internal static class StandInStaysPut
    {
        /// <summary>
        /// The same avatar check keeps the free-place teleport from moving that transform.
        /// </summary>
        private static bool Prefix(PlayerController __instance) =>
            !PlayerSync.IsAvatarTransform(__instance.transform);
    }

    [HarmonyPatch(typeof(WgoData), nameof(WgoData.TrySetWorker))]
    internal static class MirrorWorkerSet
    {
        /// <summary>
        /// Marks the object dirty for WorldSync after every TrySetWorker call, whatever that call
        /// did, because a postfix runs regardless of the method's result.
        /// </summary>
        private static void Postfix(WgoData __instance) => WorldSync.MarkStateDirty(__instance);
    }

    [HarmonyPatch(typeof(WgoData), nameof(WgoData.ClearWorker))]
    internal static class MirrorWorkerCleared
    {
        private static void Postfix(WgoData __instance) => WorldSync.MarkStateDirty(__instance);
    }

    [HarmonyPatch(typeof(WgoData), nameof(WgoData.OccupyDockPoint))]
    internal static class MirrorDockTaken
    {
        private static void Postfix(WgoData __instance, SGuid dockPointParent)
        {
            // Both the object and the dock parent passed by id are marked dirty.
            WorldSync.MarkStateDirty(__instance);
            WorldSync.MarkStateDirty(dockPointParent);
        }
    }

    [HarmonyPatch(typeof(WgoData), nameof(WgoData.UnOccupyDockPoint))]
    internal static class MirrorDockFreed
    {
        /// <summary>
        /// Reads the parent id before the original runs, so the postfix still knows which dock
        /// parent to mark, whatever the original does to this field.
        /// </summary>
        private static void Prefix(WgoData __instance, out SGuid __state)
            => __state = __instance.takenDockPointsParentSGuid;

        private static void Postfix(WgoData __instance, SGuid __state)
        {
            WorldSync.MarkStateDirty(__instance);
            // With a null or empty id, only the object itself is marked.
            if (__state != null && !__state.IsEmpty) WorldSync.MarkStateDirty(__state);
        }
    }

    /// <summary>
    /// On the host only, remembers which dock parent a zombie stood on when it is interacted with,
    /// and marks that parent dirty afterwards.
    /// </summary>
    [HarmonyPatch(typeof(ZombieInteractionHandler), nameof(ZombieInteractionHandler.Interact),
        new[] { typeof(PlayerController) })]
    internal static class MirrorZombieTakenOff
    {
        // Private assignedWgo field of the handler base, reached by name.
        private static readonly AccessTools.FieldRef<WGOInteractionHandlerBase, Wgo> AssignedWgoField =
            AccessTools.FieldRefAccess<WGOInteractionHandlerBase, Wgo>("assignedWgo");

        private static void Prefix(ZombieInteractionHandler __instance, out SGuid __state)
        {
            // A null state makes the postfix do nothing, which covers clients, non-zombie objects
            // and read failures.
            __state = null;
            try
            {
                if (CoopSession.Role == CoopRole.Host
                    && AssignedWgoField(__instance)?.Data is ZombieWgoData zombie)
                    __state = zombie.takenDockPointsParentSGuid;
            }
            catch (Exception e)
            {
                CoopLog.Debug($"Reading what a zombie stood on failed: {e.Message}");
            }
        }

        private static void Postfix(SGuid __state)
        {
            try
            {
                if (__state != null && !__state.IsEmpty) WorldSync.MarkStateDirty(__state);
            }
            catch (Exception e)
            {
                CoopLog.Debug($"Marking what a zombie stood on failed: {e.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(UIResurrectionWindowData), nameof(UIResurrectionWindowData.PrepareResurrection))]
    internal static class PartnerResurrectionOnHost
    {
        private static bool Prefix(UIResurrectionWindowData __instance)
        {
            try
            {
                // Same contract as the exhumation patch: false from the proxy skips the local
                // preparation, and a throw falls back to running it.
                return InteractionProxy.BeforePrepareResurrection(__instance);
            }
            catch (Exception e)
            {
                CoopLog.Error("Sending a resurrection to the host failed", e);
                return true;
            }
        }
    }

    /// <summary>
    /// Reports a zombie's carried item whenever one of its three portable-item setters runs.
    /// </summary>
    [HarmonyPatch]
    internal static class MirrorZombieCarry
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.PropertySetter(typeof(ZombieWgoData), nameof(ZombieWgoData.CaretakerPortableItem));
            yield return AccessTools.PropertySetter(typeof(ZombieWgoData), nameof(ZombieWgoData.GardenerPortableItem));
            yield return AccessTools.PropertySetter(typeof(ZombieWgoData), nameof(ZombieWgoData.ConveyorTransporterPortableItem));
        }

        private static void Postfix(ZombieWgoData __instance, MethodBase __originalMethod)
        {
            try
            {
                // Kind byte is 1 for the conveyor transporter setter and 0 for both the caretaker
                // and gardener setters.
                InteractionProxy.OnCarryChanged(__instance,
                    (byte)(__originalMethod.Name == "set_ConveyorTransporterPortableItem"
                        ? 1 : 0));
            }
            catch (Exception e)
            {
                CoopLog.Debug($"Sending a zombie's load failed: {e.Message}");
            }
        }
    }

    [HarmonyPatch]
    internal static class MirrorZombieWorkState
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.PropertySetter(typeof(ZombieWgoData), nameof(ZombieWgoData.QuarrymanState));
            yield return AccessTools.PropertySetter(typeof(ZombieWgoData), nameof(ZombieWgoData.GardenerState));
            yield return AccessTools.PropertySetter(typeof(ZombieWgoData), nameof(ZombieWgoData.CaretakerState));
            yield return AccessTools.PropertySetter(typeof(ZombieWgoData), nameof(ZombieWgoData.ConveyorTransporterState));
        }

        /// <summary>
        /// Substring(4) drops the set_ prefix of the setter name, so set_GardenerState becomes
        /// GardenerState and maps to 1; QuarrymanState and any unknown name map to 0.
        /// </summary>
        private static byte Kind(MethodBase setter) => setter.Name.Substring(4) switch
        {
            nameof(ZombieWgoData.GardenerState) => 1,
            nameof(ZombieWgoData.CaretakerState) => 2,
            nameof(ZombieWgoData.ConveyorTransporterState) => 3,
            _ => 0,
        };

        /// <summary>
        /// Captures this kind's work state before the setter runs; the value stays -1 if reading it
        /// fails.
        /// </summary>
        private static void Prefix(ZombieWgoData __instance, MethodBase __originalMethod, out int __state)
        {
            __state = -1;
            try { __state = InteractionProxy.WorkState(__instance, Kind(__originalMethod)); }
            catch (Exception e) { CoopLog.Debug($"Reading a zombie's work state failed: {e.Message}"); }
        }

        private static void Postfix(ZombieWgoData __instance, MethodBase __originalMethod, int __state)
        {
            try
            {
                var kind = Kind(__originalMethod);
                // Sends only when the value actually changed and is not being set inside a
                // CustomUpdate that is tracking the same zombie and kind; those changes are sent
                // once, when that update ends.
                if (InteractionProxy.WorkState(__instance, kind) != __state
                    && !ZombieWorkStateOncePerUpdate.Deciding(__instance, kind))
                    InteractionProxy.OnWorkStateChanged(__instance, kind);
            }
            catch (Exception e) { CoopLog.Debug($"Sending a zombie's work state failed: {e.Message}"); }
        }
    }

    /// <summary>
    /// Collapses the work-state changes made during one CustomUpdate of a caretaker or conveyor
    /// transporter into at most one message, and only on a host with ready clients.
    /// </summary>
    [HarmonyPatch(typeof(ZombieWgoData), nameof(ZombieWgoData.CustomUpdate))]
    internal static class ZombieWorkStateOncePerUpdate
    {
        /// <summary>
        /// The zombie and kind currently being tracked, held in one static slot and read by
        /// Deciding from the setter postfix.
        /// </summary>
        private static ZombieWgoData updating;
        private static byte updatingKind;

        public static bool Deciding(ZombieWgoData zombie, byte kind) =>
            zombie == updating && kind == updatingKind;

        private static void Prefix(ZombieWgoData __instance, out int __state)
        {
            __state = -1;
            var type = __instance.ZombieType;
            if (type != ZombieType.Caretaker && type != ZombieType.ConveyorTransporter)
                return;
            // Leaving __state at -1 marks the update as untracked, so the finalizer returns at
            // once.
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients)
                return;
            updating = __instance;
            // Kind 2 for a caretaker and 3 for a conveyor transporter, matching
            // MirrorZombieWorkState.Kind.
            updatingKind = type == ZombieType.Caretaker
                ? (byte)2 : (byte)3;
            __state = InteractionProxy.WorkState(__instance, updatingKind);
        }

        /// <summary>
        /// Runs even when CustomUpdate throws, so a tracked zombie is cleared even then.
        /// </summary>
        private static void Finalizer(ZombieWgoData __instance, int __state)
        {
            if (__state < 0) return;
            updating = null;
            try
            {
                // Compares the final state with the start: if a state goes from 1 to 2 and back to
                // 1 in one update, nothing is sent.
                if (InteractionProxy.WorkState(__instance, updatingKind) != __state)
                    InteractionProxy.OnWorkStateChanged(__instance, updatingKind);
            }
            catch (Exception e) { CoopLog.Debug($"Sending a zombie's work state failed: {e.Message}"); }
        }
    }
}
