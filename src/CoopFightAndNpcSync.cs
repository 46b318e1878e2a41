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
        private static void Prefix(PlayerHPActivity __instance)
        {
            // Only the host notes its own harvest hits, under its own client id.
            if (CoopSession.Role == CoopRole.Host)
            {
                DropSync.NoteHarvestHit(__instance?.WgoData, CoopNetwork.LocalClientId);
            }
        }
    }

    [HarmonyPatch(typeof(WgoData), "NotifyApplyTool")]
    internal static class MirrorToolHit
    {
        private static void Postfix(WgoData __instance, bool isFirstHit)
        {
            EffectSync.OnLocalHit(__instance, isFirstHit);
        }
    }

    [HarmonyPatch(typeof(WgoData), "ForceDeath")]
    internal static class MirrorDeathVisual
    {
        private static void Prefix(WgoData __instance)
        {
            EffectSync.OnLocalDeath(__instance);
        }
    }

    // most kills don't go through ForceDeath, they come out of HandleDeath.
    [HarmonyPatch(typeof(WgoData), "HandleDeath")]
    internal static class MirrorCombatDeathVisual
    {
        private static void Prefix(WgoData __instance)
        {
            EffectSync.OnLocalDeath(__instance);
        }
    }

    [HarmonyPatch(typeof(WgoData), "SetStateToAnimator")]
    internal static class MirrorAnimatorState
    {
        private static void Postfix(WgoData __instance, AnimationState animationState)
        {
            EffectSync.OnLocalAnimState(__instance, animationState);
        }
    }

    [HarmonyPatch(typeof(WgoData), "SetLayerWeightToAnimator")]
    internal static class MirrorAnimatorLayer
    {
        private static void Postfix(WgoData __instance, int layerIndex, float weight)
        {
            EffectSync.OnLocalAnimLayer(__instance, layerIndex, weight);
        }
    }

    [HarmonyPatch(typeof(WgoData), "SetTriggerToAnimator")]
    internal static class MirrorAnimatorTrigger
    {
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
            EffectSync.OnLocalAnimTrigger(__instance, triggerName, true);
        }
    }

    // the story puts its animations in action through this node, by the object or the
    // player's state.
    [HarmonyPatch(typeof(Flow_SetTriggerToAnimator), "SetTrigger")]
    internal static class MirrorStoryAnimatorTrigger
    {
        private static readonly AccessTools.FieldRef<Flow_SetTriggerToAnimator, ValueInput<string>> TriggerField
            = AccessTools.FieldRefAccess<Flow_SetTriggerToAnimator, ValueInput<string>>("triggerName");

        private static readonly AccessTools.FieldRef<Flow_SetTriggerToAnimator, ValueInput<GameObject>> ObjectField
            = AccessTools.FieldRefAccess<Flow_SetTriggerToAnimator, ValueInput<GameObject>>("gameObject");

        private static readonly AccessTools.FieldRef<Flow_SetTriggerToAnimator, ValueInput<AnimationState>> StateField
            = AccessTools.FieldRefAccess<Flow_SetTriggerToAnimator, ValueInput<AnimationState>>("animationState");

        private static void Prefix(Flow_SetTriggerToAnimator __instance)
        {
            try
            {
                // With setState the node sets a state instead of firing a trigger. Only the body's
                // state is mirrored, and the trigger path is never taken.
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

                // NoSet fires no trigger, so there is nothing to mirror.
                if (__instance.animatorType == Flow_SetTriggerToAnimator.AnimatorType.NoSet)
                {
                    return;
                }

                string trigger = TriggerField(__instance)?.value;
                if (__instance.animatorType == Flow_SetTriggerToAnimator.AnimatorType.Body)
                {
                    EffectSync.OnHostPlayerTrigger(trigger);
                }
                else
                {
                    ValueInput<GameObject> bound = ObjectField(__instance);
                    // An unbound or empty object input is passed on as null.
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
        private static void Postfix(WgoData __instance, bool __runOriginal)
        {
            // A false __runOriginal means a prefix skipped the original, so no step was used and
            // nothing is mirrored.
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
        private static readonly MethodInfo GetWgoDataMethod
            = AccessTools.Method(typeof(GKCustomFlowNodeWithWgoData), "GetWgoData");

        private static void Prefix(Flow_EnableLazyAnimationController __instance)
        {
            try
            {
                // GetWgoData is reached through reflection. If the method isn't found, null is
                // passed on as the object.
                WgoData data = GetWgoDataMethod?.Invoke(__instance, null) as WgoData;
                EffectSync.OnHostAnimController(data, __instance.isEnable);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Mirroring an animation controller failed: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(UnityEngine.Playables.PlayableDirector), "Play", new Type[] { })]
    internal static class MirrorObjectTimeline
    {
        private static void Postfix(UnityEngine.Playables.PlayableDirector __instance)
        {
            // Timelines are only mirrored from the host, and only when a client is ready to
            // receive them.
            if (CoopSession.Role != CoopRole.Host
                || !CoopSession.HasReadyClients
                || __instance == null)
            {
                return;
            }

            try
            {
                // Only a director under a world object is mirrored; others are ignored.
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
        private static readonly AccessTools.FieldRef<GK2.FlowCanvasNodes.Flow_EmulateSwordAttack, ValueInput<WgoData>> AttackerField
            = AccessTools.FieldRefAccess<GK2.FlowCanvasNodes.Flow_EmulateSwordAttack, ValueInput<WgoData>>(
                "targetWgo");

        private static readonly AccessTools.FieldRef<GK2.FlowCanvasNodes.Flow_EmulateSwordAttack, ValueInput<float>> DelayField
            = AccessTools.FieldRefAccess<GK2.FlowCanvasNodes.Flow_EmulateSwordAttack, ValueInput<float>>(
                "delay");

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
        private static void Postfix(
            FightingCapturePoint __instance,
            LazyConsts.Fighting.TeamType team)
        {
            // A sector set while a remote change is being applied is not sent back out, so it
            // doesn't echo.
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

    /// <summary>
    /// This keeps fighters' layer weights and drawn weapons the same on clients as on the host,
    /// sends the host's fighter poses, and relays each player's own animator triggers. Both kinds
    /// of message go over the GK2Coop.Fighters channel, told apart by the first byte.
    /// </summary>
    internal static class FighterSync
    {
        private const byte OpLooks = 1;
        private const byte OpPlayerTrigger = 2;
        private const float LookInterval = 0.5f;
        private const float LookRefresh = 3f;
        private const float PoseFlushInterval = 0.05f;

        // the layers the look is read on, one bit each in this order; the bits from 8 up
        // tell which of the fighter's weapons is drawn (0 for none).
        private static readonly int[] LookLayers = new int[] { 6, 7, 8, 9, 10, 18 };

        private static float nextLooks;
        private static float nextLookRefresh;
        private static float nextPoseFlush;
        private static readonly Dictionary<string, int> sentLooks = new Dictionary<string, int>();
        private static readonly Dictionary<int, FightingAgent> agentOf = new Dictionary<int, FightingAgent>();
        private static readonly Dictionary<int, float> notAgentAt = new Dictionary<int, float>();
        private static readonly Dictionary<string, AnimationState> pendingPoses = new Dictionary<string, AnimationState>();

        private static bool wasInFight;

        private static readonly Dictionary<string, int> looks = new Dictionary<string, int>();
        private static float nextApply;

        public static int LooksApplied { get; private set; }
        public static int PosesSent { get; private set; }
        private static int storyTriggerDepth;

        /// <summary>
        /// Clears all state on both sides. Zero times make every timed step run on its next tick.
        /// </summary>
        public static void Reset()
        {
            sentLooks.Clear();
            agentOf.Clear();
            notAgentAt.Clear();
            pendingPoses.Clear();
            looks.Clear();
            nextLooks = 0f;
            nextLookRefresh = 0f;
            nextPoseFlush = 0f;
            nextApply = 0f;
            wasInFight = false;
            storyTriggerDepth = 0;
            LooksApplied = 0;
            PosesSent = 0;
        }

        public static void Tick()
        {
            if (!CoopSession.IsInGame)
            {
                return;
            }

            if (CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients)
            {
                bool inFight = CombatSync.HostInFight;
                // The animator caches are thrown away whenever the fight starts or ends, so
                // fighters that came or went are looked up afresh.
                if (inFight != wasInFight)
                {
                    wasInFight = inFight;
                    agentOf.Clear();
                    notAgentAt.Clear();
                }

                // Looks keep being sent after the fight while some are still remembered, so the
                // end state reaches the clients.
                if (inFight || sentLooks.Count > 0)
                {
                    TickHostLooks();
                }

                if (pendingPoses.Count > 0 && Time.unscaledTime >= nextPoseFlush)
                {
                    nextPoseFlush = Time.unscaledTime + PoseFlushInterval;
                    // A copy is handed on before the queue is cleared, so poses queued during the
                    // send go into the next flush.
                    var placed = pendingPoses.ToList();
                    pendingPoses.Clear();
                    NpcSync.SendViewAnimsNow(placed);
                    PosesSent += placed.Count;
                }

                return;
            }

            if (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld)
            {
                TickClientLooks();
            }
        }

        private static int LayerCount(AnimationComponent animation)
        {
            Animator animator = animation.Animator;
            if (animator == null)
            {
                return 0;
            }

            return animator.layerCount;
        }

        // the fighter's look: which of the look layers are weighted in, and which of
        // its own weapons is drawn.
        private static int Look(WgoPart part)
        {
            AnimationComponent animation = part.GetComponentInChildren<AnimationComponent>();
            if (animation == null)
            {
                // -1 means there is nothing to read. The host skips such a fighter instead of
                // sending an empty look.
                return -1;
            }

            int look = 0;
            int layerCount = LayerCount(animation);
            for (int bit = 0; bit < LookLayers.Length; bit++)
            {
                // A layer the animator doesn't have is left as 0. A weight above one half counts
                // as on, and ApplyLook writes it back as exactly 1 or 0.
                if (LookLayers[bit] < layerCount && animation.GetLayerWeight(LookLayers[bit]) > 0.5f)
                {
                    look |= 1 << bit;
                }
            }

            Weapon[] weapons = part.GetComponentsInChildren<Weapon>(true);
            for (int i = 0; i < weapons.Length; i++)
            {
                if (weapons[i] != null && weapons[i].gameObject.activeSelf)
                {
                    // The weapon is stored from bit 8 up as its index plus one, so 0 means none is
                    // drawn. For example, the second weapon (i = 1) with layers 6 and 8 weighted
                    // in gives (2 << 8) | 0b101 = 517. Only the first active weapon counts. The
                    // index names the same weapon on both sides only if both list the fighter's
                    // weapons in the same order.
                    look |= (i + 1) << 8;
                    break;
                }
            }

            return look;
        }

        private static void TickHostLooks()
        {
            if (Time.unscaledTime < nextLooks)
            {
                return;
            }

            nextLooks = Time.unscaledTime + LookInterval;

            // every few seconds all looks are sent again, changed or not.
            bool fresh = Time.unscaledTime >= nextLookRefresh;
            if (fresh)
            {
                nextLookRefresh = Time.unscaledTime + LookRefresh;
            }

            List<KeyValuePair<string, int>> changed = new List<KeyValuePair<string, int>>();
            FightingAgent[] agents = UnityEngine.Object.FindObjectsByType<FightingAgent>(
                FindObjectsSortMode.None);
            for (int i = 0; i < agents.Length; i++)
            {
                FightingAgent agent = agents[i];
                Wgo wgo = agent != null ? agent.Wgo : null;
                WgoPart part = wgo != null ? wgo.MainWgoPart : null;
                // Only an agent that sits on its object's main part is read, so each fighter is
                // counted once.
                if (part == null || part.gameObject != agent.gameObject)
                {
                    continue;
                }

                // Fighters without an id, or not near a partner, are neither sent nor remembered.
                if (wgo.Data?.UniqueId == null || !NpcSync.NearPartners(wgo.Data))
                {
                    continue;
                }

                int look = Look(part);
                string id = wgo.Data.UniqueId.Id;
                if (look < 0)
                {
                    continue;
                }

                int previous;
                // Outside a refresh, a fighter whose look matches what was last sent is skipped. A
                // refresh every three seconds resends them all, changed or not.
                if (!fresh && sentLooks.TryGetValue(id, out previous) && previous == look)
                {
                    continue;
                }

                sentLooks[id] = look;
                changed.Add(new KeyValuePair<string, int>(id, look));
            }

            // Looks go out 80 to a message, keeping each message bounded however many fighters
            // there are. For example, 170 changes go out as 80, 80 and 10.
            const int Batch = 80;
            for (int start = 0; start < changed.Count; start += Batch)
            {
                List<KeyValuePair<string, int>> part = changed
                    .Skip(start)
                    .Take(Batch)
                    .ToList();

                using (FastBufferWriter writer = CoopMessages.NewWriter())
                {
                    FastBufferWriter message = writer;
                    byte op = OpLooks;
                    message.WriteValueSafe(ref op);
                    int count = part.Count;
                    message.WriteValueSafe(ref count);
                    foreach (KeyValuePair<string, int> entry in part)
                    {
                        CoopMessages.WriteString(ref message, entry.Key);
                        int look = entry.Value;
                        message.WriteValueSafe(ref look);
                    }

                    CoopMessages.SendToReadyClients(
                        "GK2Coop.Fighters",
                        message,
                        NetworkDelivery.ReliableSequenced);
                }
            }

            // out of the fight with nothing left changing, what is remembered is dropped.
            if (!CombatSync.HostInFight && changed.Count == 0)
            {
                sentLooks.Clear();
            }
        }

        private static void ApplyLook(WgoPart part, int look)
        {
            AnimationComponent animation = part.GetComponentInChildren<AnimationComponent>();
            if (animation != null)
            {
                int layerCount = LayerCount(animation);
                // The loop stops at the first layer the animator lacks. LookLayers is in ascending
                // order, so every later layer is missing too.
                for (int bit = 0; bit < LookLayers.Length && LookLayers[bit] < layerCount; bit++)
                {
                    bool on = (look & (1 << bit)) != 0;
                    animation.SetLayerWeight(LookLayers[bit], on ? 1f : 0f);
                }
            }

            // This reverses the +1 from Look: a look with nothing from bit 8 up gives -1, which
            // matches no index, so every weapon is switched off.
            int weapon = (look >> 8) - 1;
            Weapon[] weapons = part.GetComponentsInChildren<Weapon>(true);
            for (int i = 0; i < weapons.Length; i++)
            {
                if (weapons[i] != null && weapons[i].gameObject.activeSelf != (i == weapon))
                {
                    weapons[i].gameObject.SetActive(i == weapon);
                }
            }
        }

        private static void TickClientLooks()
        {
            if (looks.Count == 0 || Time.unscaledTime < nextApply)
            {
                return;
            }

            nextApply = Time.unscaledTime + 0.25f;
            foreach (KeyValuePair<string, int> entry in looks)
            {
                Wgo wgo = GameScene.GetWgoViewGlobal(SGuid.Parse(entry.Key));
                WgoPart part = wgo != null ? wgo.MainWgoPart : null;
                if (part == null)
                {
                    continue;
                }

                // The stored look is checked again every quarter second and only written where it
                // differs. Anything the client's own game changes is put back to the host's look
                // on the next pass.
                if (Look(part) == entry.Value)
                {
                    continue;
                }

                ApplyLook(part, entry.Value);
                LooksApplied++;
            }
        }

        public static void OnHostPose(
            AnimationComponentBase animation,
            AnimationState state)
        {
            // Poses are collected only while the host was in a fight at the last tick.
            if (!wasInFight || animation == null || CoopSession.Role != CoopRole.Host)
            {
                return;
            }

            // every pose any animator takes passes through here, so whether that
            // animator belongs to a fighter is remembered per animator rather than
            // looked up on every pose.
            int animator = animation.GetInstanceID();
            FightingAgent agent;
            if (!agentOf.TryGetValue(animator, out agent))
            {
                float failedAt;
                // For two seconds after a lookup finds no fighter, that animator's poses are
                // dropped without searching again. This keeps the lookup off every frame for
                // scenery animators.
                if (notAgentAt.TryGetValue(animator, out failedAt)
                    && Time.unscaledTime - failedAt < 2f)
                {
                    return;
                }

                agent = animation.GetComponentInParent<FightingAgent>();
                if (agent == null)
                {
                    notAgentAt[animator] = Time.unscaledTime;
                    return;
                }

                notAgentAt.Remove(animator);
                agentOf[animator] = agent;
            }

            WgoData data = agent != null ? agent.Wgo?.Data : null;
            if (data?.UniqueId == null || !NpcSync.NearPartners(data))
            {
                return;
            }

            // a later pose for the same fighter only ever replaces the one queued.
            pendingPoses[data.UniqueId.Id] = state;
        }

        public static void BeginStoryTrigger()
        {
            storyTriggerDepth++;
        }

        public static void EndStoryTrigger()
        {
            // The count is clamped at zero, so an end without a matching begin cannot push it
            // negative and hide later story triggers.
            storyTriggerDepth = Math.Max(0, storyTriggerDepth - 1);
        }

        public static void OnLocalTrigger(AnimationComponentBase animation, int trigger)
        {
            PlayerAnimation own = MainGame.PlayerController?.View?.PlayerAnimation;
            // Only the local player's own animator is relayed, and only outside a story trigger.
            if (own == null || animation != own || storyTriggerDepth > 0 || !CoopNetwork.IsListening)
            {
                return;
            }

            bool host = CoopSession.Role == CoopRole.Host;
            // The host sends only when a client is ready to receive. A client sends only once it
            // is in the world.
            if (host
                    ? !CoopSession.HasReadyClients
                    : CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld)
            {
                return;
            }

            using (FastBufferWriter writer = CoopMessages.NewWriter())
            {
                FastBufferWriter message = writer;
                byte op = OpPlayerTrigger;
                message.WriteValueSafe(ref op);
                ulong actor = CoopNetwork.LocalClientId;
                message.WriteValueSafe(ref actor);
                message.WriteValueSafe(ref trigger);
                if (host)
                {
                    CoopMessages.SendToReadyClients(
                        "GK2Coop.Fighters",
                        message,
                        NetworkDelivery.ReliableSequenced);
                }
                else
                {
                    CoopMessages.SendToHost(
                        "GK2Coop.Fighters",
                        message,
                        NetworkDelivery.ReliableSequenced);
                }
            }
        }

        public static void OnFighters(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte op);
            switch (op)
            {
                case OpLooks:
                {
                    reader.ReadValueSafe(out int count);
                    for (int i = 0; i < count; i++)
                    {
                        string id = CoopMessages.ReadString(ref reader);
                        reader.ReadValueSafe(out int look);
                        // The host still reads every entry so the reader keeps its place, but only
                        // a client keeps them.
                        if (CoopSession.Role == CoopRole.Client)
                        {
                            looks[id] = look;
                        }
                    }

                    // A fresh batch clears the wait, so the new looks are applied on the client's
                    // next tick.
                    nextApply = 0f;
                    break;
                }

                case OpPlayerTrigger:
                {
                    reader.ReadValueSafe(out ulong actor);
                    reader.ReadValueSafe(out int trigger);
                    if (CoopSession.Role == CoopRole.Host)
                    {
                        // The host takes the actor from the connection that sent the message, not
                        // from its content. The message is then forwarded with the sender passed
                        // along, so it is relayed to the other clients.
                        actor = sender;
                        using (FastBufferWriter writer = CoopMessages.NewWriter())
                        {
                            FastBufferWriter message = writer;
                            byte forwarded = OpPlayerTrigger;
                            message.WriteValueSafe(ref forwarded);
                            message.WriteValueSafe(ref actor);
                            message.WriteValueSafe(ref trigger);
                            CoopMessages.SendToReadyClients(
                                "GK2Coop.Fighters",
                                message,
                                NetworkDelivery.ReliableSequenced,
                                sender);
                        }
                    }

                    // The host plays the trigger on a client's body here too. A trigger that names
                    // this machine's own id is never played back on it.
                    if (actor != CoopNetwork.LocalClientId)
                    {
                        RemotePlayer remote = PlayerSync.Get(actor);
                        PlayerAnimation animation = remote?.Body != null
                            ? remote.Body.PlayerView?.PlayerAnimation
                            : null;
                        if (animation != null)
                        {
                            animation.SetTrigger(trigger);
                        }
                    }

                    break;
                }
            }
        }

        public static string Describe()
        {
            if (CoopSession.Role == CoopRole.Host)
            {
                return $"looks={sentLooks.Count} posesSent={PosesSent}";
            }

            return $"looks={looks.Count} applied={LooksApplied}";
        }
    }

    [HarmonyPatch(typeof(AnimationComponentBase), "SetState")]
    internal static class SendFighterPoseNow
    {
        private static void Postfix(AnimationComponentBase __instance, AnimationState animationState)
        {
            try
            {
                FighterSync.OnHostPose(__instance, animationState);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Sending a fighter's pose failed: " + e.Message);
            }
        }
    }

    // the local player's own animator triggers are sent to the other side.
    [HarmonyPatch]
    internal static class SendOwnAnimatorTrigger
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(
                typeof(AnimationComponentBase),
                "SetTrigger",
                new Type[] { typeof(string) });

            yield return AccessTools.Method(
                typeof(AnimationComponentBase),
                "SetTrigger",
                new Type[] { typeof(int) });
        }

        private static void Postfix(AnimationComponentBase __instance, object[] __args)
        {
            try
            {
                object first = __args != null && __args.Length > 0 ? __args[0] : null;
                // A trigger set by name is turned into the same hash Animator uses, so both
                // overloads send one int. The receiver always calls the int overload.
                int trigger = first is string name
                    ? Animator.StringToHash(name)
                    : first is int hash ? hash : 0;
                // A zero result, from no argument or an argument of another type, is not sent.
                if (trigger != 0)
                {
                    FighterSync.OnLocalTrigger(__instance, trigger);
                }
            }
            catch (Exception e)
            {
                CoopLog.Debug("Sending our animator trigger failed: " + e.Message);
            }
        }
    }

    // triggers the story sets are not sent as the player's own.
    [HarmonyPatch(typeof(Flow_SetTriggerToAnimator), "SetTrigger")]
    internal static class StoryTriggerScope
    {
        /// <summary>
        /// While the depth is above zero, OnLocalTrigger sends nothing. So the SetTrigger calls
        /// this node makes on the player's animator are not relayed as the player's own;
        /// MirrorStoryAnimatorTrigger mirrors them instead.
        /// </summary>
        private static void Prefix()
        {
            FighterSync.BeginStoryTrigger();
        }

        /// <summary>
        /// A finalizer runs even when the node throws, so the depth raised in the prefix always
        /// comes back down; without it one failed story trigger would stop every later trigger of
        /// the player's from being sent.
        /// </summary>
        private static void Finalizer()
        {
            FighterSync.EndStoryTrigger();
        }
    }
}
