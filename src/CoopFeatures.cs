/*
 * Harmony patches that, on a client following the host, stop the world-simulation systems and most
 * movement from running, and that report local world-object changes to WorldSync. The simulation
 * patches check NpcSync.ClientFollowsHost on every call, so the flag can change during a session
 * with no re-patching. The mirroring patches call WorldSync.MarkStateDirty when a part's state,
 * visibility, interactability, part list or workbench link changes. Resource edits go to
 * WorldSync.OnResChanged, and a fishing catch is bracketed by BeginOwnChange and EndOwnChange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gsg.Ecs;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;

namespace GK2Coop
{
    // The host of a session runs the world's simulation; a client that follows
    // the host leaves it to the host and only steps what stays its own.

    // ---------- client: don't simulate the world on our own ----------

    [HarmonyPatch]
    static class HostRunsWorldSystems
    {
        /// <summary>
        /// This one set both picks the methods HostRunsWorldSystems patches and filters the
        /// updatables HostRunsWorldSystemsAlone skips, so a type added here is handled by both.
        /// </summary>
        public static readonly HashSet<Type> Systems = new()
        {
            typeof(NPCLifeSimulator),
            typeof(ZombieSystem),
            typeof(ZombiePorterSystem),
            typeof(WgoDelayedSpawnSystem),
            typeof(WgoDelayedEventsSystem),
            typeof(WgoCustomDeathSystem),
            typeof(ConveyorSystem),
            typeof(CraftSystem),
            typeof(GameLogicsSystem),
            typeof(DropSystem),
        };

        /// <summary>
        /// Yields each listed system's CustomUpdate(float) overload, so one prefix covers all of
        /// them.
        /// </summary>
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var type in Systems)
                yield return AccessTools.Method(type, "CustomUpdate", new[] { typeof(float) });
        }

        // A client that follows the host leaves these systems to the host.
        static bool Prefix() => !NpcSync.ClientFollowsHost;
    }

    // A scheduled update that holds one of those systems steps only its other
    // updatables on a client that follows the host.
    [HarmonyPatch(typeof(ScheduledUpdate), nameof(ScheduledUpdate.CallUpdate))]
    static class HostRunsWorldSystemsAlone
    {
        /// <summary>
        /// Replaces CallUpdate only when the client follows the host and at least one non-null
        /// updatable is a listed system. It then steps the remaining updatables itself. In every
        /// other case it returns true and the game's own CallUpdate runs unchanged.
        /// </summary>
        static bool Prefix(ScheduledUpdate __instance, float deltaTime, bool applyTimeMultiplier)
        {
            if (!NpcSync.ClientFollowsHost || __instance?.customUpdatables == null ||
                !__instance.customUpdatables.Exists(u => u != null && HostRunsWorldSystems.Systems.Contains(u.GetType())))
                return true;
            // The original is skipped, so the time scaling is applied here. For example, deltaTime
            // 0.02 with TimeMultiplier 3 becomes 0.06 for every remaining updatable.
            if (applyTimeMultiplier)
                deltaTime *= MainGame.UpdateManager.TimeMultiplier;
            foreach (var u in __instance.customUpdatables)
                if (u != null && !HostRunsWorldSystems.Systems.Contains(u.GetType()))
                    u.CustomUpdate(deltaTime);
            // Returning false skips the original, so the listed systems are never stepped from
            // this scheduled update.
            return false;
        }
    }

    [HarmonyPatch(typeof(MovementSystem), nameof(MovementSystem.CustomUpdate))]
    static class HostRunsMovement
    {
        // A client that follows the host moves only wisps, sermon actors and
        // its own player; everything else moves as the host says.
        static bool Prefix(float deltaTime)
        {
            // When not following the host, the game's own MovementSystem update runs.
            if (!NpcSync.ClientFollowsHost)
                return true;

            // If there is no save or no movement data, the list is null. Nothing moves then, but
            // the original is still skipped.
            var list = MainGame.Instance.GameSave?.movementSystemData?.movingObjects;
            var local = MainGame.PlayerController?.MovementComponent;
            if (list != null)
            {
                // Each mover is stepped at most once per frame. The local player is matched by
                // reference to the controller's movement component.
                for (int i = 0; i < list.Count; i++)
                    if (NpcSync.IsWisp(list[i]) || SermonSync.IsActorMover(list[i]) || list[i] == local)
                        list[i].Update(deltaTime);
            }
            return false;
        }
    }

    // ---------- state changes to mirror ----------

    [HarmonyPatch(typeof(WgoPartData), nameof(WgoPartData.TryApplyState))]
    static class MirrorPartState
    {
        // A part whose state actually changed marks its parent world object dirty.
        static void Prefix(WgoPartData __instance, out int __state) => __state = __instance.GetStateHash();

        /// <summary>
        /// The prefix stored the state hash before TryApplyState. Dirty is marked only if the call
        /// succeeded, a parent id was given and the hash differs, so a successful call that leaves
        /// the state unchanged sends nothing.
        /// </summary>
        static void Postfix(WgoPartData __instance, bool __result, SGuid parent, int __state)
        {
            if (__result && parent != null && __instance.GetStateHash() != __state)
                WorldSync.MarkStateDirty(parent);
        }
    }

    [HarmonyPatch]
    static class MirrorObjectValues
    {
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Matches by name among public instance methods declared on WgoData itself. Every
            // overload of the four resource methods is patched, and inherited ones are not.
            foreach (var m in typeof(WgoData).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                if (m.Name is "SetGameRes" or "AddGameRes" or "SubGameRes" or "MultiplyGameRes")
                    yield return m;
        }

        static void Postfix(WgoData __instance) => WorldSync.OnResChanged(__instance);
    }

    [HarmonyPatch(typeof(FishingMiniGame), "HandleSuccess")]
    static class SendOwnCatch
    {
        static void Prefix() => WorldSync.BeginOwnChange();
        /// <summary>
        /// A finalizer runs even if HandleSuccess throws, so EndOwnChange always follows
        /// BeginOwnChange.
        /// </summary>
        static void Finalizer() => WorldSync.EndOwnChange();
    }

    [HarmonyPatch(typeof(WgoData), nameof(WgoData.IsHidden), MethodType.Setter)]
    static class MirrorHiddenState
    {
        /// <summary>
        /// The old value is kept so that assigning the same value again does not mark the object
        /// dirty.
        /// </summary>
        static void Prefix(WgoData __instance, out bool __state) => __state = __instance.IsHidden;
        static void Postfix(WgoData __instance, bool __state)
        {
            if (__instance.IsHidden != __state)
                WorldSync.MarkStateDirty(__instance);
        }
    }

    [HarmonyPatch(typeof(WgoData), nameof(WgoData.IsInteractable), MethodType.Setter)]
    static class MirrorInteractableState
    {
        /// <summary>
        /// The same accessor is used before and after the setter, so both sides of the comparison
        /// read the same value.
        /// </summary>
        static void Prefix(WgoData __instance, out bool __state) => __state = WorldSync.InteractableField.Invoke(__instance);
        static void Postfix(WgoData __instance, bool __state)
        {
            if (WorldSync.InteractableField.Invoke(__instance) != __state)
                WorldSync.MarkStateDirty(__instance);
        }
    }

    [HarmonyPatch(typeof(WgoData), nameof(WgoData.AddWgoPart))]
    static class MirrorPartAdded
    {
        /// <summary>
        /// Adding a part always marks the object dirty; there is no before-and-after check.
        /// </summary>
        static void Postfix(WgoData __instance) => WorldSync.MarkStateDirty(__instance);
    }

    [HarmonyPatch(typeof(WgoData), nameof(WgoData.RemoveWgoPart))]
    static class MirrorPartRemoved
    {
        static void Postfix(WgoData __instance) => WorldSync.MarkStateDirty(__instance);
    }

    [HarmonyPatch]
    static class MirrorWorkbenchLinks
    {
        // A workbench gaining or losing its parent or extensions marks it dirty.
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // All four link methods are found by name with a single SGuid parameter and share one
            // postfix.
            yield return AccessTools.Method(typeof(WgoData), "AddWorkbenchExtension", new[] { typeof(SGuid) });
            yield return AccessTools.Method(typeof(WgoData), "AddWorkbenchParent", new[] { typeof(SGuid) });
            yield return AccessTools.Method(typeof(WgoData), "RemoveWorkbenchExtension", new[] { typeof(SGuid) });
            yield return AccessTools.Method(typeof(WgoData), "RemoveWorkbenchParent", new[] { typeof(SGuid) });
        }

        static void Postfix(WgoData __instance) => WorldSync.MarkStateDirty(__instance);
    }
}
