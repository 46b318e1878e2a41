/*
 * Keeps far-off objects' views loaded while a partner acts on them, and hooks game methods with
 * Harmony so that world edits, drops, town repairs, deaths, inventory events and object states
 * reach the sync classes. ViewKeeper holds a map of objects to unscaled-time deadlines. Each
 * object is flagged through ChunkedObjectUtility when first kept, and a once-a-second Tick clears
 * the flag after the deadline passes. A look that arrives before a part knows its looks is parked
 * by the TryApplyState prefix and applied from the InitVisuals postfix. Most patches capture a
 * value in a prefix (__state) and report it from the postfix. Replace, Change and Move open a
 * WorldSync compound so that the nested removal patches stay silent, and a finalizer closes the
 * compound when the game method throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// An object only has a view near a player. When a partner acts on an object far from us, its
    /// view is loaded and kept for a while so the change lands on a real view; a slow tick hands
    /// the view back once that time is up.
    /// </summary>
    internal static class ViewKeeper
    {
        /// <summary>
        /// The flag set in Keep and cleared in Release; both must pass the same value or views are
        /// never handed back.
        /// </summary>
        const ChunkingIgnoreType ForPartner = ChunkingIgnoreType.Custom;
        /// <summary>
        /// Every Keep pushes the deadline to now plus this. Tick only looks once a second, so a
        /// view can stay up for about one second longer.
        /// </summary>
        const float KeepSeconds = 10f;

        /// <summary>
        /// Counts Keep calls that found the object without a main part. Only Reset lowers it, so it
        /// counts loads rather than views held now.
        /// </summary>
        internal static int Loaded { get; private set; }

        /// <summary>
        /// Maps each kept object to its deadline in Time.unscaledTime seconds, so pausing or
        /// scaling game time does not stretch the hold.
        /// </summary>
        static readonly Dictionary<Wgo, float> kept = new Dictionary<Wgo, float>();
        static float nextCheck;

        // A look that a part can't take yet (its looks aren't known until its view has loaded)
        // waits here until the view is loaded; InitVisuals resolves it then. The key is the part's data.
        static readonly Dictionary<WgoPartData, KeyValuePair<string, int>> pendingStates =
            new Dictionary<WgoPartData, KeyValuePair<string, int>>();

        /// <summary>
        /// Only the first Keep for an object sets the flag; later calls only extend the deadline.
        /// Example: Keep at t=5 gives deadline 15; Keep again at t=12 gives 22 with no second
        /// UpdateFlag.
        /// </summary>
        internal static void Keep(Wgo wgo)
        {
            if (wgo == null || CoopSession.Role == CoopRole.None)
                return;
            // Read before the write below, otherwise every call would look like a refresh and the
            // flag would never be set.
            bool refresh = kept.ContainsKey(wgo);
            kept[wgo] = Time.unscaledTime + KeepSeconds;
            if (refresh)
                return;
            // Sampled before UpdateFlag because setting the flag may create the main part; the log
            // line then reports whether it exists afterwards.
            bool needsView = wgo.MainWgoPart == null;   // about to load
            try
            {
                // If this throws, the entry stays in kept, so Tick still calls Release on it when
                // the deadline passes.
                ChunkedObjectUtility.UpdateFlag(wgo, ForPartner, true);
                if (needsView)
                {
                    Loaded++;
                    CoopLog.Debug($"{wgo.Data?.id} is off our screen: loaded its view " +
                                  $"({(wgo.MainWgoPart != null ? "ready" : "still bare")}).");
                }
            }
            catch (Exception e) { CoopLog.Debug($"Couldn't load {wgo.Data?.id}'s view for a partner's action: {e.Message}"); }
        }

        internal static void Tick()
        {
            // Throttled to one scan per second of unscaled time, and skipped entirely when nothing
            // is kept.
            if (kept.Count == 0 || Time.unscaledTime < nextCheck)
                return;
            nextCheck = Time.unscaledTime + 1f;
            // Stale keys are collected first because removing from a Dictionary while enumerating
            // it throws. The list is only allocated when something is stale.
            List<Wgo> stale = null;
            foreach (var kv in kept)
                if (kv.Key == null || Time.unscaledTime >= kv.Value)
                    (stale ?? (stale = new List<Wgo>())).Add(kv.Key);
            if (stale == null)
                return;
            foreach (var wgo in stale)
            {
                // Removed before Release, so a failing Release, which is only logged, cannot leave
                // the entry to be retried every second.
                kept.Remove(wgo);
                Release(wgo);
            }
        }

        /// <summary>
        /// Hands back every held view and drops parked looks and the load count, so a new session
        /// starts empty.
        /// </summary>
        internal static void Reset()
        {
            foreach (var wgo in new List<Wgo>(kept.Keys))
                Release(wgo);
            kept.Clear();
            pendingStates.Clear();
            Loaded = 0;
        }

        /// <summary>
        /// Called before a part's look is changed. Only acts while the part knows no looks: on the
        /// host the object's view is loaded, and the look waits for the view.
        /// </summary>
        internal static void BeforeState(WgoPartData part, SGuid parent, string variationId, int rotationIndex)
        {
            // && binds tighter than ||, so this returns when the part already has a non-empty
            // looks list, when the look id is empty, or when we are not in the world; only a part
            // with no known looks goes on.
            if (part == null || parent == null || part.AvailableVariations != null && part.AvailableVariations.Count > 0
                || string.IsNullOrEmpty(variationId) || !InWorld)
                return;
            // Only the host loads the view; a client just parks the look.
            Wgo wgo = GameScene.GetWgoViewGlobal(parent);
            if (CoopSession.Role == CoopRole.Host && wgo != null)
                Keep(wgo);
            // A later look for the same part overwrites the parked one, so only the last look
            // waits.
            if (part.AvailableVariations == null || part.AvailableVariations.Count == 0)
            {
                // The part's looks aren't known yet. Remember the change; InitVisuals resolves it
                // once the looks exist.
                pendingStates[part] = new KeyValuePair<string, int>(variationId, rotationIndex);
                CoopLog.Debug($"{wgo?.Data?.id ?? parent.Id}'s look '{variationId}' waits for its view to load " +
                              "(its looks aren't known here yet).");
            }
            else
                CoopLog.Debug($"{wgo?.Data?.id} takes the look '{variationId}' off our screen " +
                              "(its view loaded for it).");
        }

        /// <summary>
        /// Called as a part's view is loaded: a look that waited for it now applies.
        /// </summary>
        internal static void AfterViewLoaded(WgoPart wgoPart)
        {
            // Cheap exit first, since this runs for every part whose view loads.
            WgoPartData data = wgoPart?.WgoPartData;
            if (pendingStates.Count == 0 || data == null
                || !pendingStates.TryGetValue(data, out var pending))
                return;
            // Removed before applying, so the look is tried only once even if TryApplyState throws
            // or re-enters BeforeState.
            pendingStates.Remove(data);
            SGuid wgoId = wgoPart.Wgo?.Data?.UniqueId;
            // Nothing to do if the part already shows the parked look.
            if (wgoId == null || data.variationId == pending.Key)
                return;
            // On a client the parked look came from the host, so ApplyingRemote is raised for the
            // apply. |= keeps a true that was already set, and the finally restores the prior
            // value. Example: client, was=false → true during the apply → false after.
            bool mirrored = CoopSession.Role == CoopRole.Client;
            bool was = WorldSync.ApplyingRemote;
            WorldSync.ApplyingRemote |= mirrored;
            try
            {
                if (data.TryApplyState(wgoId, pending.Key, pending.Value))
                    CoopLog.Debug($"{wgoPart.Wgo.Data.id} took the look '{pending.Key}' that waited for its view.");
            }
            finally { WorldSync.ApplyingRemote = was; }
        }

        /// <summary>
        /// Host: in game. Client: in the world.
        /// </summary>
        static bool InWorld => CoopSession.Role == CoopRole.Host && CoopSession.IsInGame
                               || CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld;

        /// <summary>
        /// Clears only the partner flag; a failure is logged and the object is not retried.
        /// </summary>
        static void Release(Wgo wgo)
        {
            if (wgo == null)
                return;
            try { ChunkedObjectUtility.UpdateFlag(wgo, ForPartner, false); }
            catch (Exception e) { CoopLog.Debug($"Couldn't hand {wgo.Data?.id}'s view back: {e.Message}"); }
        }
    }

    [HarmonyPatch(typeof(WorldData), "RemoveWgoDataFromGameScene", new Type[] { typeof(WgoData), typeof(bool) })]
    internal static class MirrorRemoveByData
    {
        // Records the data only when it is outside a compound and still present in WorldData
        // before removal, so removing something unknown reports nothing.
        static void Prefix(WorldData __instance, WgoData wgoData, out WgoData __state)
        {
            __state = WorldSync.InCompound || wgoData?.UniqueId == null || __instance.GetWgoData(wgoData.UniqueId) == null
                ? null : wgoData;
        }

        static void Postfix(WgoData __state)
        {
            if (__state != null)
                WorldSync.OnLocalChange(WorldSync.Op.Remove, __state.UniqueId.Id, "", "", __state);
        }
    }

    [HarmonyPatch(typeof(WorldData), "RemoveWgoDataFromGameScene", new Type[] { typeof(SGuid) })]
    internal static class MirrorRemoveById
    {
        static void Prefix(WorldData __instance, SGuid sGuid, out WgoData __state)
        {
            // The lookup must happen before removal, since afterwards the id no longer resolves.
            __state = !WorldSync.InCompound && sGuid != null ? __instance.GetWgoData(sGuid) : null;
        }

        static void Postfix(WgoData __state)
        {
            if (__state != null)
                WorldSync.OnLocalChange(WorldSync.Op.Remove, __state.UniqueId.Id, "", "", __state);
        }
    }

    [HarmonyPatch(typeof(WorldData), "ReplaceWgoData")]
    internal static class MirrorReplace
    {
        static void Prefix(WgoData wgoData, out string __state)
        {
            // The old unique id is captured now because the data and its id may change during the
            // replace.
            __state = wgoData?.UniqueId?.Id;
            // Inside the compound, the removal patches above see InCompound and stay silent, so
            // the replace is sent as one Replace.
            WorldSync.BeginCompound();
        }

        static void Postfix(string newWgoId, WgoData __result, string __state)
        {
            // EndCompound runs here on success and in the Finalizer on an exception. A postfix
            // does not run when the original throws, so the compound is closed exactly once either
            // way.
            WorldSync.EndCompound();
            // Sends the old unique id, the new type id and the new data's unique id.
            if (__state != null && __result?.UniqueId != null)
                WorldSync.OnLocalChange(WorldSync.Op.Replace, __state, newWgoId, __result.UniqueId.Id, __result);
        }

        static void Finalizer(Exception __exception)
        {
            // Only on an exception, because the postfix has already ended the compound otherwise.
            if (__exception != null)
                WorldSync.EndCompound();
        }
    }

    [HarmonyPatch(typeof(WorldData), "ChangeWgoData")]
    internal static class MirrorChange
    {
        static void Prefix(WgoData wgoData, out string __state)
        {
            __state = wgoData?.UniqueId?.Id;
            WorldSync.BeginCompound();
        }

        static void Postfix(WgoData wgoData, string newWgoId, string __state)
        {
            WorldSync.EndCompound();
            // Sends the old unique id and the new type id for the changed data.
            if (__state != null)
                WorldSync.OnLocalChange(WorldSync.Op.Change, __state, newWgoId, "", wgoData);
        }

        static void Finalizer(Exception __exception)
        {
            if (__exception != null)
                WorldSync.EndCompound();
        }
    }

    [HarmonyPatch(typeof(WorldData), "MoveWgoDataToAnotherGameScene")]
    internal static class MirrorMove
    {
        static void Prefix(WgoData wgoData, out string __state)
        {
            __state = wgoData?.UniqueId?.Id;
            WorldSync.BeginCompound();
        }

        static void Postfix(WgoData wgoData, string gameSceneIdTo, string __state)
        {
            WorldSync.EndCompound();
            // Sends the destination scene id along with the moved data.
            if (__state != null)
                WorldSync.OnLocalChange(WorldSync.Op.Move, __state, gameSceneIdTo, "", wgoData);
        }

        static void Finalizer(Exception __exception)
        {
            if (__exception != null)
                WorldSync.EndCompound();
        }
    }

    [HarmonyPatch(typeof(WorldData), "AddWgoData", new Type[] { typeof(WgoData) })]
    internal static class MirrorAdd
    {
        static void Postfix(WgoData data)
        {
            // Sends unique id, type id and world id, the same shape as the other AddWgoData
            // overloads.
            if (data?.UniqueId != null)
                WorldSync.OnLocalChange(WorldSync.Op.Add, data.UniqueId.Id, data.id, data.WorldId, data);
        }
    }

    [HarmonyPatch(typeof(WorldData), "AddWgoData", new Type[] { typeof(WgoData), typeof(bool) })]
    internal static class MirrorAddRecheck
    {
        static void Postfix(WgoData data)
        {
            if (data?.UniqueId != null)
                WorldSync.OnLocalChange(WorldSync.Op.Add, data.UniqueId.Id, data.id, data.WorldId, data);
        }
    }

    /// <summary>
    /// The ArgumentType list marks the fifth parameter as out; without it the patch would not match
    /// this overload.
    /// </summary>
    [HarmonyPatch(typeof(WorldData), "AddWgoData",
        new Type[] { typeof(string), typeof(Vector3), typeof(string), typeof(string), typeof(WgoData), typeof(bool) },
        new ArgumentType[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Normal })]
    internal static class MirrorAddById
    {
        static void Postfix(bool __result, ref WgoData wgoData)
        {
            // Reported only when the add returned true and produced data with a unique id.
            if (__result && wgoData?.UniqueId != null)
                WorldSync.OnLocalChange(WorldSync.Op.Add, wgoData.UniqueId.Id, wgoData.id, wgoData.WorldId, wgoData);
        }
    }

    [HarmonyPatch(typeof(WorldData), "RemoveWsoDataFromGameScene", new Type[] { typeof(WsoData) })]
    internal static class MirrorWsoRemoveByData
    {
        static void Prefix(WorldData __instance, WsoData wsoData, out WsoData __state)
        {
            // Host only, and only for data present before the removal.
            __state = CoopSession.Role != CoopRole.Host || wsoData?.UniqueId == null || __instance.GetWsoData(wsoData.UniqueId) == null
                ? null : wsoData;
        }

        static void Postfix(WsoData __state)
        {
            if (__state == null)
                return;
            // Sync errors are caught and logged so they never reach the game's removal code.
            try { WorldSync.OnHostWsoRemoved(__state); }
            catch (Exception e) { CoopLog.Error("Mirroring a town repair failed", e); }
        }
    }

    [HarmonyPatch(typeof(WorldData), "RemoveWsoDataFromGameScene", new Type[] { typeof(SGuid) })]
    internal static class MirrorWsoRemoveById
    {
        static void Prefix(WorldData __instance, SGuid sGuid, out WsoData __state)
        {
            // Host only. The data is looked up before the removal, while the id still resolves.
            __state = CoopSession.Role == CoopRole.Host ? __instance.GetWsoData(sGuid) : null;
        }

        static void Postfix(WsoData __state)
        {
            if (__state == null)
                return;
            try { WorldSync.OnHostWsoRemoved(__state); }
            catch (Exception e) { CoopLog.Error("Mirroring a town repair failed", e); }
        }
    }

    [HarmonyPatch(typeof(WorldData), "AddWsoData",
        new Type[] { typeof(string), typeof(Vector3), typeof(string), typeof(WsoData) },
        new ArgumentType[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
    internal static class MirrorWsoAdd
    {
        static void Postfix(bool __result, ref WsoData wsoData)
        {
            // A failed add produces nothing to mirror.
            if (!__result)
                return;
            try { WorldSync.OnHostWsoAdded(wsoData); }
            catch (Exception e) { CoopLog.Error("Mirroring a town repair failed", e); }
        }
    }

    [HarmonyPatch(typeof(TownUtils), "RepairHouse")]
    internal static class MirrorHouseRepair
    {
        static void Postfix(WsoData wsoData, int stageIdx, int __result)
        {
            // Runs on every repair call, passing the stage index and the method's result.
            try { WorldSync.OnHostHouseRepaired(wsoData, stageIdx, __result); }
            catch (Exception e) { CoopLog.Error("Mirroring a town repair failed", e); }
        }
    }

    [HarmonyPatch(typeof(Wgo), "ForceDeath")]
    internal static class ForwardDeathFromView
    {
        static bool Prefix(Wgo __instance)
        {
            WgoData data = __instance.Data;
            // When ForwardDeath with true returns true, the view's ForceDeath is skipped and the
            // data's ForceDeath runs instead. That call passes through ForwardDeathFromData, which
            // calls ForwardDeath again with false.
            if (data == null || !WorldSync.ForwardDeath(data, true))
                return true;
            data.ForceDeath();
            return false;
        }
    }

    [HarmonyPatch(typeof(WgoData), "ForceDeath")]
    internal static class ForwardDeathFromData
    {
        static void Prefix(WgoData __instance)
        {
            // The return value is ignored; the data-level death always runs.
            WorldSync.ForwardDeath(__instance, false);
        }
    }

    [HarmonyPatch(typeof(WgoData), "HandleDeath")]
    internal static class ForwardDeathFromCombat
    {
        static void Prefix(WgoData __instance)
        {
            // Same as the ForceDeath prefix: combat deaths are reported and always proceed.
            WorldSync.ForwardDeath(__instance, false);
        }
    }

    [HarmonyPatch(typeof(Inventory), "NotifyItemsAdded")]
    internal static class ContainerAddsGoOut
    {
        static void Postfix(Inventory __instance)
        {
            // Adds and removes both go to the same handler, which receives only the inventory.
            ContainerSync.OnInventoryEvent(__instance);
        }
    }

    [HarmonyPatch(typeof(Inventory), "NotifyItemsRemoved")]
    internal static class ContainerRemovesGoOut
    {
        static void Postfix(Inventory __instance)
        {
            ContainerSync.OnInventoryEvent(__instance);
        }
    }

    [HarmonyPatch(typeof(GameSceneData), "AddDrop", new Type[] { typeof(DropData) })]
    internal static class MirrorDropAdd
    {
        static bool Prefix(GameSceneData __instance, DropData drop, out bool __state)
        {
            // BeforeAdd both decides whether the add runs and, through __state, whether the
            // postfix reports it. Harmony still runs postfixes when a prefix skips the original,
            // so the postfix needs that guard.
            __state = DropSync.BeforeAdd(__instance, drop);
            return __state;
        }

        static void Postfix(GameSceneData __instance, DropData drop, bool __state)
        {
            if (!__state)
                return;
            try { DropSync.OnLocalAdd(__instance.id, drop); }
            catch (Exception e) { CoopLog.Error("Mirroring a drop failed", e); }
        }
    }

    [HarmonyPatch(typeof(GameSceneData), "RemoveDrop")]
    internal static class MirrorDropRemove
    {
        static void Prefix(GameSceneData __instance, DropData drop, out bool __state)
        {
            // Whether the drop was in the scene's list before removal; the postfix passes this
            // along rather than deciding itself.
            __state = drop != null && __instance.droppedItems != null && __instance.droppedItems.Contains(drop);
        }

        static void Postfix(GameSceneData __instance, DropData drop, bool __state)
        {
            try { DropSync.OnLocalRemove(__instance.id, drop, __state); }
            catch (Exception e) { CoopLog.Error("Mirroring a pickup failed", e); }
        }
    }

    [HarmonyPatch(typeof(DropView), "PlayItemDropSound")]
    internal static class FarDropsAreQuiet
    {
        static bool Prefix(DropView dropView)
        {
            // Only while DropSync.Mirroring; then the sound plays only if CoopSounds.Audible
            // accepts the view's position.
            return !DropSync.Mirroring || dropView == null || CoopSounds.Audible(dropView.transform.position);
        }
    }

    [HarmonyPatch(typeof(BigDropInteractionHandler), "Interact")]
    internal static class StaleDropsArentPickedUp
    {
        /// <summary>
        /// Reads the handler's "drop" field. The zombie handler reuses it, which compiles only
        /// because that handler is a BigDropInteractionHandler.
        /// </summary>
        internal static readonly AccessTools.FieldRef<BigDropInteractionHandler, DropView> DropField =
            AccessTools.FieldRefAccess<BigDropInteractionHandler, DropView>("drop");

        static bool Prefix(BigDropInteractionHandler __instance, ref bool __result)
        {
            // A refused pickup returns false to the caller and skips the original.
            if (!DropSync.RefuseGhostPickup(DropField(__instance)))
                return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ZombieDropInteractionHandler), "Interact")]
    internal static class StaleBodiesArentPickedUp
    {
        static bool Prefix(ZombieDropInteractionHandler __instance, ref bool __result)
        {
            if (!DropSync.RefuseGhostPickup(StaleDropsArentPickedUp.DropField(__instance)))
                return true;
            __result = false;
            return false;
        }
    }

    /// <summary>While a client follows the host, these world systems run on the host only.</summary>
    [HarmonyPatch]
    internal static class HostRunsWorldSystems
    {
        /// <summary>
        /// Used both to pick the CustomUpdate methods to patch and to filter ScheduledUpdate, so
        /// every type added here must declare CustomUpdate(float).
        /// </summary>
        public static readonly HashSet<Type> Systems = new HashSet<Type>
        {
            typeof(NPCLifeSimulator), typeof(ZombieSystem), typeof(ZombiePorterSystem), typeof(WgoDelayedSpawnSystem),
            typeof(WgoDelayedEventsSystem), typeof(WgoCustomDeathSystem), typeof(ConveyorSystem), typeof(CraftSystem),
            typeof(GameLogicsSystem), typeof(DropSystem)
        };

        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (Type system in Systems)
                yield return AccessTools.Method(system, "CustomUpdate", new Type[] { typeof(float) });
        }

        static bool Prefix()
        {
            // Skips each listed system's own update while the client follows the host.
            return !NpcSync.ClientFollowsHost;
        }
    }

    [HarmonyPatch(typeof(ScheduledUpdate), "CallUpdate")]
    internal static class HostRunsWorldSystemsAlone
    {
        static bool Prefix(ScheduledUpdate __instance, float deltaTime, bool applyTimeMultiplier)
        {
            // Runs the original unless following the host and at least one updatable here is a
            // listed system.
            if (!NpcSync.ClientFollowsHost || __instance?.customUpdatables == null
                || !__instance.customUpdatables.Exists(u => u != null && HostRunsWorldSystems.Systems.Contains(u.GetType())))
                return true;
            // Example: deltaTime 0.02 with TimeMultiplier 3 gives 0.06 to each updatable.
            if (applyTimeMultiplier)
                deltaTime *= MainGame.UpdateManager.TimeMultiplier;
            // Each remaining updatable gets its own try/catch, so one failure is logged and the
            // rest still update.
            foreach (ICustomUpdatable updatable in __instance.customUpdatables)
                if (updatable != null && !HostRunsWorldSystems.Systems.Contains(updatable.GetType()))
                    try { updatable.CustomUpdate(deltaTime); }
                    catch (Exception e) { Debug.LogException(e); }
            return false;
        }
    }

    [HarmonyPatch(typeof(MovementSystem), "CustomUpdate")]
    internal static class HostRunsMovement
    {
        static bool Prefix(float deltaTime)
        {
            // While following the host, this replaces the movement loop: wisps, sermon actors and
            // our own player still move locally; other walkers have their walks ended unless a
            // fight is happening around the host.
            if (!NpcSync.ClientFollowsHost)
                return true;
            List<MovementComponent> moving = MainGame.Instance.GameSave?.movementSystemData?.movingObjects;
            MovementComponent own = MainGame.PlayerController?.MovementComponent;
            // Walks backwards because Update and EndStrayWalk may remove entries. The i >= Count
            // check covers cases where more than one entry disappears in one step.
            if (moving != null)
                for (int i = moving.Count - 1; i >= 0; i--)
                {
                    if (i >= moving.Count)
                        continue;
                    if (NpcSync.IsWisp(moving[i]) || SermonSync.IsActorMover(moving[i]) || ReferenceEquals(moving[i], own))
                        moving[i].Update(deltaTime);
                    else if (!CombatSync.FightAroundHost)
                        NpcSync.EndStrayWalk(moving[i]);
                }
            return false;
        }
    }

    [HarmonyPatch(typeof(WgoPartData), "TryApplyState")]
    [HarmonyPriority(Priority.First)]
    internal static class StatesOfObjectsOffScreen
    {
        static void Prefix(WgoPartData __instance, SGuid parent, string variationId, int rotationIndex)
        {
            try { ViewKeeper.BeforeState(__instance, parent, variationId, rotationIndex); }
            catch (Exception e) { CoopLog.Debug("Loading an object's looks before its change failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(WgoPart), "InitVisuals")]
    internal static class PendingStatesOnViewLoad
    {
        /// <summary>
        /// Runs after InitVisuals, once the part's looks are known, so a parked look can apply.
        /// </summary>
        static void Postfix(WgoPart __instance)
        {
            try { ViewKeeper.AfterViewLoaded(__instance); }
            catch (Exception e) { CoopLog.Debug("Giving a view its waiting look failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(WgoPartData), "TryApplyState")]
    internal static class MirrorPartState
    {
        static void Prefix(WgoPartData __instance, out int __state)
        {
            // The state hash is taken before the apply and compared after, so only real changes
            // are reported.
            __state = __instance.GetStateHash();
        }

        static void Postfix(WgoPartData __instance, bool __result, SGuid parent, int __state)
        {
            // A successful apply that leaves the hash unchanged, such as reapplying the current
            // look, marks nothing.
            if (__result && parent != null && __instance.GetStateHash() != __state)
                WorldSync.MarkStateDirty(parent);
        }
    }

    [HarmonyPatch]
    internal static class MirrorObjectValues
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Picks every public instance overload of the four resource methods declared on
            // WgoData.
            foreach (MethodInfo method in typeof(WgoData).GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public))
                if (method.Name == "SetGameRes" || method.Name == "AddGameRes"
                    || method.Name == "SubGameRes" || method.Name == "MultiplyGameRes")
                    yield return method;
        }

        static void Prefix(WgoData __instance)
        {
            // BeforeResChange and OnResChanged bracket each call, so WorldSync can compare the
            // values before and after.
            WorldSync.BeforeResChange(__instance);
        }

        static void Postfix(WgoData __instance)
        {
            WorldSync.OnResChanged(__instance);
        }
    }

    [HarmonyPatch(typeof(FishingMiniGame), "HandleSuccess")]
    internal static class SendOwnCatch
    {
        static void Prefix()
        {
            // Finalizer always runs, so EndOwnChange pairs with BeginOwnChange even when
            // HandleSuccess throws.
            WorldSync.BeginOwnChange();
        }

        static void Finalizer()
        {
            WorldSync.EndOwnChange();
        }
    }

    [HarmonyPatch(typeof(WgoData), "IsHidden", MethodType.Setter)]
    internal static class MirrorHiddenState
    {
        static void Prefix(WgoData __instance, out bool __state)
        {
            __state = __instance.IsHidden;
        }

        static void Postfix(WgoData __instance, bool __state)
        {
            // Marked only when the setter actually changed the value.
            if (__instance.IsHidden != __state)
                WorldSync.MarkStateDirty(__instance);
        }
    }

    [HarmonyPatch(typeof(WgoData), "IsInteractable", MethodType.Setter)]
    internal static class MirrorInteractableState
    {
        static void Prefix(WgoData __instance, out bool __state)
        {
            // Read through WorldSync.InteractableField rather than the property, both before and
            // after the set.
            __state = WorldSync.InteractableField(__instance);
        }

        static void Postfix(WgoData __instance, bool __state)
        {
            if (WorldSync.InteractableField(__instance) != __state)
                WorldSync.MarkStateDirty(__instance);
        }
    }

    [HarmonyPatch(typeof(WgoData), "AddWgoPart")]
    internal static class MirrorPartAdded
    {
        static void Postfix(WgoData __instance)
        {
            // Any part added marks the parent for a state resend.
            WorldSync.MarkStateDirty(__instance);
        }
    }

    [HarmonyPatch(typeof(WgoData), "RemoveWgoPart")]
    internal static class MirrorPartRemoved
    {
        static void Postfix(WgoData __instance)
        {
            // Any part removed marks the parent for a state resend.
            WorldSync.MarkStateDirty(__instance);
        }
    }

    [HarmonyPatch]
    internal static class MirrorWorkbenchLinks
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // The four workbench link methods that take an SGuid; adding or removing a link marks
            // the object.
            foreach (string name in new string[] { "AddWorkbenchExtension", "AddWorkbenchParent", "RemoveWorkbenchExtension", "RemoveWorkbenchParent" })
                yield return AccessTools.Method(typeof(WgoData), name, new Type[] { typeof(SGuid) });
        }

        static void Postfix(WgoData __instance)
        {
            WorldSync.MarkStateDirty(__instance);
        }
    }
}
