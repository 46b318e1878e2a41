/*
 * hooks game methods with Harmony and forwards what they report to EffectSync, and in one case to
 * DropSync. The hooked methods cover tool hits, deaths, animator calls, story flow nodes, notes,
 * timelines, scripted attacks, armor and capture sectors. Prefixes run before the game method and
 * read its inputs before it acts; postfixes run only after it returns. Private node inputs are
 * read through AccessTools field accessors built once per patch class. The patches from the story
 * trigger onward catch their own exceptions and log them, so a failed mirror doesn't stop the game
 * method from running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FlowCanvas;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    [HarmonyPatch(typeof(PlayerHPActivity), "UseTool")]
    internal static class NoteOwnHarvestHit
    {
        /// <summary>
        /// runs before UseTool and only on the host, recording the host's own client id against the
        /// activity's object; the null-conditional passes null on instead of throwing when the
        /// activity itself is null.
        /// </summary>
        private static void Prefix(PlayerHPActivity __instance)
        {
            if (CoopSession.Role == CoopRole.Host)
            {
                DropSync.NoteHarvestHit(__instance?.WgoData, CoopNetwork.LocalClientId);
            }
        }
    }

    [HarmonyPatch(typeof(WgoData), "NotifyApplyTool")]
    internal static class MirrorToolHit
    {
        /// <summary>
        /// as a postfix this only fires after NotifyApplyTool returns without throwing, and
        /// isFirstHit is the game's own argument passed through unchanged.
        /// </summary>
        private static void Postfix(WgoData __instance, bool isFirstHit)
        {
            EffectSync.OnLocalHit(__instance, isFirstHit);
        }
    }

    [HarmonyPatch(typeof(WgoData), "ForceDeath")]
    internal static class MirrorDeathVisual
    {
        /// <summary>
        /// a prefix, so EffectSync sees the object before ForceDeath changes it; the HandleDeath
        /// patch below feeds the same OnLocalDeath.
        /// </summary>
        private static void Prefix(WgoData __instance)
        {
            EffectSync.OnLocalDeath(__instance);
        }
    }

    // most kills don't go through ForceDeath, they come out of HandleDeath.
    [HarmonyPatch(typeof(WgoData), "HandleDeath")]
    internal static class MirrorCombatDeathVisual
    {
        /// <summary>
        /// same hand-off as the ForceDeath patch, but on HandleDeath, the path most combat kills
        /// take.
        /// </summary>
        private static void Prefix(WgoData __instance)
        {
            EffectSync.OnLocalDeath(__instance);
        }
    }

    [HarmonyPatch(typeof(WgoData), "SetStateToAnimator")]
    internal static class MirrorAnimatorState
    {
        /// <summary>
        /// forwards the state the game just set on the object's animator, after the game call has
        /// finished.
        /// </summary>
        private static void Postfix(WgoData __instance, AnimationState animationState)
        {
            EffectSync.OnLocalAnimState(__instance, animationState);
        }
    }

    [HarmonyPatch(typeof(WgoData), "SetLayerWeightToAnimator")]
    internal static class MirrorAnimatorLayer
    {
        /// <summary>
        /// the layer index and weight go out exactly as the game passed them, with no range check
        /// here.
        /// </summary>
        private static void Postfix(WgoData __instance, int layerIndex, float weight)
        {
            EffectSync.OnLocalAnimLayer(__instance, layerIndex, weight);
        }
    }

    [HarmonyPatch(typeof(WgoData), "SetTriggerToAnimator")]
    internal static class MirrorAnimatorTrigger
    {
        /// <summary>
        /// false marks a plain animator trigger, so EffectSync can tell it from the custom trigger
        /// patched below.
        /// </summary>
        private static void Postfix(WgoData __instance, string triggerName)
        {
            EffectSync.OnLocalAnimTrigger(__instance, triggerName, false);
        }
    }

    [HarmonyPatch(typeof(WgoData), "SetCustomAnimationTrigger")]
    internal static class MirrorAnimatorCustomTrigger
    {
        private static void Postfix(WgoData __instance, string triggerName)
        {
            // true marks this as the custom trigger path, as opposed to SetTriggerToAnimator
            // above.
            EffectSync.OnLocalAnimTrigger(__instance, triggerName, true);
        }
    }

    // the story puts its animations in action through this node, by the object or the
    // player's state.
    [HarmonyPatch(typeof(Flow_SetTriggerToAnimator), "SetTrigger")]
    internal static class MirrorStoryAnimatorTrigger
    {
        /// <summary>
        /// these accessors read the node's private inputs by field name; each one returns the
        /// ValueInput object, whose value is read later.
        /// </summary>
        private static readonly AccessTools.FieldRef<Flow_SetTriggerToAnimator, ValueInput<string>> TriggerField
            = AccessTools.FieldRefAccess<Flow_SetTriggerToAnimator, ValueInput<string>>("triggerName");

        private static readonly AccessTools.FieldRef<Flow_SetTriggerToAnimator, ValueInput<GameObject>> ObjectField
            = AccessTools.FieldRefAccess<Flow_SetTriggerToAnimator, ValueInput<GameObject>>("gameObject");

        private static readonly AccessTools.FieldRef<Flow_SetTriggerToAnimator, ValueInput<AnimationState>> StateField
            = AccessTools.FieldRefAccess<Flow_SetTriggerToAnimator, ValueInput<AnimationState>>("animationState");

        /// <summary>
        /// the node takes one of three paths: setting a state, doing nothing for NoSet, or firing a
        /// trigger on the body or on a bound object.
        /// </summary>
        private static void Prefix(Flow_SetTriggerToAnimator __instance)
        {
            try
            {
                // when the node sets a state it never fires a trigger, so this branch always
                // returns; only a Body node forwards the state, and other animator types send
                // nothing.
                if (__instance.setState)
                {
                    if (__instance.animatorType == Flow_SetTriggerToAnimator.AnimatorType.Body)
                    {
                        ValueInput<AnimationState> state = StateField(__instance);
                        if (state != null)
                        {
                            EffectSync.OnHostPlayerState(state.value);
                        }
                    }

                    return;
                }

                if (__instance.animatorType == Flow_SetTriggerToAnimator.AnimatorType.NoSet)
                {
                    return;
                }

                // a missing trigger input gives a null name here, which is passed on as it is.
                string trigger = TriggerField(__instance)?.value;
                if (__instance.animatorType == Flow_SetTriggerToAnimator.AnimatorType.Body)
                {
                    EffectSync.OnHostPlayerTrigger(trigger);
                }
                else
                {
                    // Unity's overloaded null check turns a destroyed GameObject into a real null
                    // before it reaches EffectSync.
                    ValueInput<GameObject> bound = ObjectField(__instance);
                    EffectSync.OnHostObjectTrigger(
                        bound != null && bound.value != null ? bound.value : null,
                        trigger);
                }
            }
            catch (Exception e)
            {
                CoopLog.Debug("Couldn't mirror a story animation trigger: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(WgoData), "AddInteractionEvent")]
    internal static class MirrorInteractionEventAdded
    {
        /// <summary>
        /// true marks an added event; isFake is the game's flag for it, passed straight through.
        /// </summary>
        private static void Postfix(WgoData __instance, string id, bool isFake)
        {
            try
            {
                EffectSync.OnHostInteractionEvent(__instance, id, isFake, true);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Mirroring an interaction event failed: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(WgoData), "RemoveInteractionEvent")]
    internal static class MirrorInteractionEventRemoved
    {
        /// <summary>
        /// removal always sends isFake as false and added as false, since RemoveInteractionEvent
        /// has no fake flag.
        /// </summary>
        private static void Postfix(WgoData __instance, string id)
        {
            try
            {
                EffectSync.OnHostInteractionEvent(__instance, id, false, false);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Mirroring an interaction event failed: " + e.Message);
            }
        }
    }

    // the note window everyone reads the story through, which every message
    // and choice goes out through.
    [HarmonyPatch(typeof(UINotesWindow), "Draw", new Type[] { typeof(UINotesWindowData) })]
    internal static class MirrorNote
    {
        // the type array in the attribute picks the Draw overload that takes UINotesWindowData,
        // and the note data is only forwarded after the window has drawn it.
        private static void Postfix(UINotesWindow __instance, UINotesWindowData data)
        {
            try
            {
                EffectSync.OnHostNote(__instance, data);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Mirroring a note failed: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(WgoData), "FireInteractionEvent")]
    internal static class MirrorInteractionEventUsed
    {
        /// <summary>
        /// __runOriginal is false when some prefix skipped FireInteractionEvent; in that case
        /// nothing is mirrored, and clients never send.
        /// </summary>
        private static void Postfix(WgoData __instance, bool __runOriginal)
        {
            if (!__runOriginal || CoopSession.Role != CoopRole.Host)
            {
                return;
            }

            try
            {
                EffectSync.OnHostInteractionEventsUsed(__instance);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Mirroring a used story step failed: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Flow_EnableLazyAnimationController), "Toggle")]
    internal static class MirrorAnimController
    {
        /// <summary>
        /// GetWgoData is declared on the GKCustomFlowNodeWithWgoData base class and called through
        /// reflection; if the method isn't found, or returns something other than WgoData, data is
        /// null and is still passed on with isEnable.
        /// </summary>
        private static readonly MethodInfo GetWgoDataMethod
            = AccessTools.Method(typeof(GKCustomFlowNodeWithWgoData), "GetWgoData");

        private static void Prefix(Flow_EnableLazyAnimationController __instance)
        {
            try
            {
                WgoData data = GetWgoDataMethod?.Invoke(__instance, null) as WgoData;
                EffectSync.OnHostAnimController(data, __instance.isEnable);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Mirroring an animation controller failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// the empty type array selects the parameterless Play overload.
    /// </summary>
    [HarmonyPatch(typeof(UnityEngine.Playables.PlayableDirector), "Play", new Type[] { })]
    internal static class MirrorObjectTimeline
    {
        private static void Postfix(UnityEngine.Playables.PlayableDirector __instance)
        {
            // nothing is sent unless this is the host and at least one client is ready.
            if (CoopSession.Role != CoopRole.Host
                || !CoopSession.HasReadyClients
                || __instance == null)
            {
                return;
            }

            try
            {
                // GetComponentInParent searches the director's own object and then its parents, so
                // a timeline under any child of a Wgo counts for that Wgo.
                Wgo wgo = __instance.GetComponentInParent<Wgo>();
                if (wgo != null && wgo.Data != null)
                {
                    EffectSync.OnHostDirectorPlay(wgo.Data);
                }
            }
            catch (Exception e)
            {
                CoopLog.Debug("Mirroring a timeline failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// the first argument false marks a bow attack; the action enum travels as its int value.
    /// </summary>
    [HarmonyPatch(typeof(GK2.FlowCanvasNodes.Flow_EmulateBowAttack), "Execute")]
    internal static class MirrorBowAttackEmulation
    {
        private static readonly AccessTools.FieldRef<GK2.FlowCanvasNodes.Flow_EmulateBowAttack, ValueInput<WgoData>> AttackerField
            = AccessTools.FieldRefAccess<GK2.FlowCanvasNodes.Flow_EmulateBowAttack, ValueInput<WgoData>>(
                "attackerWgo");

        private static readonly AccessTools.FieldRef<GK2.FlowCanvasNodes.Flow_EmulateBowAttack, ValueInput<List<WgoData>>> TargetsField
            = AccessTools.FieldRefAccess<GK2.FlowCanvasNodes.Flow_EmulateBowAttack, ValueInput<List<WgoData>>>(
                "targets");

        private static readonly AccessTools.FieldRef<GK2.FlowCanvasNodes.Flow_EmulateBowAttack, ValueInput<float>> DelayField
            = AccessTools.FieldRefAccess<GK2.FlowCanvasNodes.Flow_EmulateBowAttack, ValueInput<float>>(
                "delay");

        /// <summary>
        /// a missing delay input falls back to 0; missing attacker or target inputs become null.
        /// </summary>
        private static void Prefix(GK2.FlowCanvasNodes.Flow_EmulateBowAttack __instance)
        {
            if (CoopSession.Role != CoopRole.Host)
            {
                return;
            }

            try
            {
                ValueInput<float> delay = DelayField(__instance);
                EffectSync.OnHostAttackEmulation(
                    false,
                    AttackerField(__instance)?.value,
                    TargetsField(__instance)?.value,
                    (int)__instance.action,
                    delay != null ? delay.value : 0f);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Mirroring a scripted bow attack failed: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(GK2.FlowCanvasNodes.Flow_EmulateSwordAttack), "Execute")]
    internal static class MirrorSwordAttackEmulation
    {
        /// <summary>
        /// the sword node's targetWgo input is what gets sent in the attacker slot.
        /// </summary>
        private static readonly AccessTools.FieldRef<GK2.FlowCanvasNodes.Flow_EmulateSwordAttack, ValueInput<WgoData>> AttackerField
            = AccessTools.FieldRefAccess<GK2.FlowCanvasNodes.Flow_EmulateSwordAttack, ValueInput<WgoData>>(
                "targetWgo");

        private static readonly AccessTools.FieldRef<GK2.FlowCanvasNodes.Flow_EmulateSwordAttack, ValueInput<float>> DelayField
            = AccessTools.FieldRefAccess<GK2.FlowCanvasNodes.Flow_EmulateSwordAttack, ValueInput<float>>(
                "delay");

        /// <summary>
        /// true marks a sword attack, and the target list is always null for it.
        /// </summary>
        private static void Prefix(GK2.FlowCanvasNodes.Flow_EmulateSwordAttack __instance)
        {
            if (CoopSession.Role != CoopRole.Host)
            {
                return;
            }

            try
            {
                ValueInput<float> delay = DelayField(__instance);
                EffectSync.OnHostAttackEmulation(
                    true,
                    AttackerField(__instance)?.value,
                    null,
                    (int)__instance.action,
                    delay != null ? delay.value : 0f);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Mirroring a scripted sword attack failed: " + e.Message);
            }
        }
    }

    // the node puts the body's armor on or off, and which parts of it turn on with it.
    [HarmonyPatch(typeof(GK2.FlowCanvasNodes.Flow_SetPlayerArmorState), "SetArmorState")]
    internal static class MirrorStoryArmor
    {
        /// <summary>
        /// reads the node's four flags before SetArmorState applies them, on any role; any role
        /// filtering is left to OnHostArmor.
        /// </summary>
        private static void Prefix(GK2.FlowCanvasNodes.Flow_SetPlayerArmorState __instance)
        {
            try
            {
                EffectSync.OnHostArmor(
                    __instance.isEnabled,
                    __instance.withArmor,
                    __instance.withSword,
                    __instance.withHelmet);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Mirroring the story's armor failed: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(FightingCapturePoint), "SetOwnedByTeam")]
    internal static class MirrorFightSector
    {
        /// <summary>
        /// the team is the one just given to the capture point, read after SetOwnedByTeam has
        /// finished.
        /// </summary>
        private static void Postfix(
            FightingCapturePoint __instance,
            LazyConsts.Fighting.TeamType team)
        {
            // skips clients, and skips any change made while EffectSync.ApplyingRemote is set, so
            // a sector change applied from the network isn't sent out again.
            if (CoopSession.Role != CoopRole.Host || EffectSync.ApplyingRemote)
            {
                return;
            }

            try
            {
                EffectSync.OnHostSector(__instance, team);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Mirroring a fight sector failed: " + e.Message);
            }
        }
    }
}
