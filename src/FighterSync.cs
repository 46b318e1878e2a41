/*
 * Keeps fights in a co-op game looking the same on every machine. On the host, each nearby
 * fighting agent's animator layer weights and visible weapon are packed into a bit mask. Changed
 * masks are sent to ready clients, with a full resend every three seconds, and fighters' animation
 * states are queued and sent in batches. A client applies the masks it receives to the matching
 * characters, draws them as fighting agents and lets the local player pass through them, until the
 * host has not mentioned them for seven seconds. Player animator triggers go from a client to the
 * host, which relays them to the other clients; triggers set by the story are held back by a depth
 * counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop;

internal static class FighterSync
{
    /// <summary>
    /// The first byte of every "GK2Coop.Fighters" message; OnFighters switches on it to choose how
    /// to read the rest.
    /// </summary>
    private const byte OpLooks = 1;
    private const byte OpPlayerTrigger = 2;

    /// <summary>
    /// Intervals are in unscaled seconds, so time scaling or pausing does not slow the sending.
    /// </summary>
    private const float LookInterval = 0.5f;
    /// <summary>
    /// A full resend every three seconds keeps each client's agentSeenAt entries inside the
    /// seven-second AgentFresh window while a fighter stays near. It also repairs any message a
    /// client missed.
    /// </summary>
    private const float LookRefresh = 3.0f;
    private const float PoseFlushInterval = 0.05f;
    private static float nextLooks, nextLookRefresh, nextPoseFlush;
    private static bool wasInFight;

    /// <summary>
    /// A layer's position in this array is its bit in the mask: layer 6 is bit 0 and layer 18 is
    /// bit 5. The weapon number starts at bit 8, above these six bits.
    /// </summary>
    private static readonly int[] LookLayers = { 6, 7, 8, 9, 10, 18 };
    /// <summary>
    /// Host only: the last mask sent for each character id, used to send only changes between
    /// refreshes.
    /// </summary>
    private static readonly Dictionary<string, int> sentLooks = new();
    // Which fighter an animator belongs to, keyed by the animator's
    // instance id.
    private static readonly Dictionary<int, FightingAgent> agentOf = new();
    /// <summary>
    /// Animator instance ids that had no FightingAgent parent, with the time they were checked, so
    /// the parent search is not repeated on every pose.
    /// </summary>
    private static readonly Dictionary<int, float> notAgentAt = new();
    /// <summary>
    /// Only the latest state per character survives between flushes, so at most one pose per
    /// fighter goes out every 0.05 s.
    /// </summary>
    private static readonly Dictionary<string, AnimationState> pendingPoses = new();

    public static int LooksApplied { get; private set; }
    public static int PosesSent { get; private set; }

    /// <summary>
    /// Clears host and client state alike, and puts every ignored collision back to normal before
    /// the tables are emptied.
    /// </summary>
    public static void Reset()
    {
        sentLooks.Clear();
        agentOf.Clear();
        notAgentAt.Clear();
        pendingPoses.Clear();
        looks.Clear();
        // Iterates over a copy of the keys because LetCollide removes entries from passThrough.
        foreach (string uid in new List<string>(passThrough.Keys))
        {
            LetCollide(uid);
        }
        agentSeenAt.Clear();
        drawnAsAgents.Clear();
        nextApply = nextPass = nextPoseFlush = nextLookRefresh = nextLooks = 0f;
        wasInFight = false;
        storyTriggerDepth = 0;
        LooksApplied = PosesSent = 0;
    }

    public static void Tick()
    {
        if (!CoopSession.IsInGame)
        {
            return;
        }

        if (CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients)
        {
            bool fighting = CombatSync.HostInFight;
            // When a fight starts or ends, both animator caches are dropped and rebuilt from
            // scratch.
            if (fighting != wasInFight)
            {
                wasInFight = fighting;
                agentOf.Clear();
                notAgentAt.Clear();
            }

            // After a fight ends, looks keep being sampled until a pass finds nothing changed,
            // which then clears sentLooks and stops these calls.
            if (fighting || sentLooks.Count > 0)
            {
                TickHostLooks();
            }

            if (pendingPoses.Count > 0 && Time.unscaledTime >= nextPoseFlush)
            {
                nextPoseFlush = Time.unscaledTime + PoseFlushInterval;
                List<KeyValuePair<string, AnimationState>> batch = new(pendingPoses);
                pendingPoses.Clear();
                NpcSync.SendViewAnimsNow(batch);
                PosesSent += batch.Count;
            }
        }
        else if (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld)
        {
            TickClientLooks();
        }
    }

    /// <summary>
    /// Without an animator the count is 0, so Look and ApplyLook touch no layer.
    /// </summary>
    private static int LayerCount(AnimationComponent animation)
    {
        Animator animator = animation.Animator;
        return animator != null ? animator.layerCount : 0;
    }

    // Which layers the battery considers simulated right now, in one
    // bit each, and which of the NPC's weapons is out.
    private static int Look(WgoPart part)
    {
        // -1 means the part has no animation component; both callers skip the character then.
        AnimationComponent animation = part.GetComponentInChildren<AnimationComponent>();
        if (animation == null)
        {
            return -1;
        }

        // Example: layers 6 and 9 above 0.5 and the second weapon active give bits 0 and 3 (9)
        // plus 2 << 8 (512), so 521.
        int look = 0;
        int layers = LayerCount(animation);
        for (int i = 0; i < LookLayers.Length; i++)
        {
            if (LookLayers[i] < layers && animation.GetLayerWeight(LookLayers[i]) > 0.5f)
            {
                look |= 1 << i;
            }
        }

        // One of the NPC's weapons is out at a time.
        Weapon[] weapons = part.GetComponentsInChildren<Weapon>(true);
        for (int i = 0; i < weapons.Length; i++)
        {
            if (weapons[i] != null && weapons[i].gameObject.activeSelf)
            {
                look |= ((i + 1) << 8);
                break;
            }
        }
        return look;
    }

    // Which of the host's characters are in a fight, and how they are
    // holding themselves - so the fight is seen as the host has it.
    private static void TickHostLooks()
    {
        // Runs at most every LookInterval; refresh is decided once per pass, so one pass sends
        // either every mask or only changed ones.
        if (Time.unscaledTime < nextLooks)
        {
            return;
        }
        nextLooks = Time.unscaledTime + LookInterval;
        bool refresh = Time.unscaledTime >= nextLookRefresh;
        if (refresh)
        {
            nextLookRefresh = Time.unscaledTime + LookRefresh;
        }

        List<KeyValuePair<string, int>> changed = new();
        // The whole scene is searched on each pass, so fighters spawned mid-fight are picked up
        // within half a second.
        FightingAgent[] agents = UnityEngine.Object.FindObjectsByType<FightingAgent>(FindObjectsSortMode.None);
        for (int i = 0; i < agents.Length; i++)
        {
            FightingAgent agent = agents[i];
            Wgo wgo = agent?.Wgo;
            WgoPart part = wgo?.MainWgoPart;
            // Skips agents that are invalid or that are not on their Wgo's main part, so each
            // character is sampled once.
            if (part == null || part.gameObject != agent.gameObject || !agent.IsValid)
            {
                continue;
            }
            // Only characters with an id that NpcSync.NearPartners accepts are sampled.
            if (wgo.Data?.UniqueId == null || !NpcSync.NearPartners(wgo.Data))
            {
                continue;
            }

            int look = Look(part);
            string uid = wgo.Data.UniqueId.Id;
            if (look < 0)
            {
                continue;
            }
            // A mask is recorded and sent when this is a refresh pass, when it has never been sent
            // or when it differs from the last one sent.
            if (refresh || !sentLooks.TryGetValue(uid, out int was) || was != look)
            {
                sentLooks[uid] = look;
                changed.Add(new KeyValuePair<string, int>(uid, look));
            }
        }

        // Sends at most 80 entries per message; for example 170 changes go out as 80, 80 and 10.
        for (int c = 0; c < changed.Count; c += 80)
        {
            List<KeyValuePair<string, int>> part = changed.GetRange(c, Math.Min(80, changed.Count - c));
            using FastBufferWriter message = CoopMessages.NewWriter();
            FastBufferWriter writer = message;
            byte op = OpLooks;
            writer.WriteValueSafe(ref op);
            int count = part.Count;
            writer.WriteValueSafe(ref count);
            foreach (KeyValuePair<string, int> item in part)
            {
                CoopMessages.WriteString(ref writer, item.Key);
                int bits = item.Value;
                writer.WriteValueSafe(ref bits);
            }
            CoopMessages.SendToReadyClients("GK2Coop.Fighters", writer);
        }

        // A fight that is over, with nothing left to tell, forgets what
        // was sent.
        if (!CombatSync.HostInFight && changed.Count == 0)
        {
            sentLooks.Clear();
        }
    }

    // Whether the host has lately told us this character is one of its
    // fighters.
    public static bool IsHostAgent(string uid)
    {
        // True only if a looks message named this id in the last AgentFresh (7) seconds. A null id
        // or an empty table gives false.
        return uid != null && agentSeenAt.Count > 0 &&
               agentSeenAt.TryGetValue(uid, out float seen) &&
               Time.unscaledTime - seen < AgentFresh;
    }

    private static void TickClientLooks()
    {
        // Applies at most four times a second; OnFighters zeroes nextApply so a new message takes
        // effect on the next call.
        if (looks.Count == 0 || Time.unscaledTime < nextApply)
        {
            return;
        }
        nextApply = Time.unscaledTime + 0.25f;

        // A name that stops coming is somebody the host has put away,
        // and goes back the way it was.
        List<string> lost = null;
        // Stale ids are collected first and removed after the loop, since removing from looks
        // while enumerating it would throw.
        foreach (KeyValuePair<string, int> item in looks)
        {
            if (!IsHostAgent(item.Key))
            {
                (lost ??= new List<string>()).Add(item.Key);
                continue;
            }

            Wgo wgo = GameScene.GetWgoViewGlobal(SGuid.Parse(item.Key));
            WgoPart part = wgo?.MainWgoPart;
            // Characters not loaded here are skipped but kept, so they are handled once they
            // appear.
            if (part == null)
            {
                continue;
            }

            // HashSet.Add is true only on first sight, so each fighter is redrawn once, not on
            // every pass.
            if (drawnAsAgents.Add(item.Key))
            {
                Redraw(wgo, true);
            }

            // The mask is only written when the character's current look differs, which avoids
            // resetting layer weights and weapons needlessly.
            if (Look(part) != item.Value)
            {
                ApplyLook(part, item.Value);
                LooksApplied++;
            }
        }

        if (lost != null)
        {
            foreach (string uid in lost)
            {
                looks.Remove(uid);
                agentSeenAt.Remove(uid);
                LetCollide(uid);
                // A character is redrawn only if it had been drawn as an agent. Collisions are
                // restored even if it is not loaded.
                if (drawnAsAgents.Remove(uid))
                {
                    Redraw(GameScene.GetWgoViewGlobal(SGuid.Parse(uid)), false);
                }
            }
        }

        // Reached only while looks is non-empty, since the method returns early otherwise.
        TickPassThrough();
    }

    // Re-evaluates the conditional drawers that depend on whether the
    // character is a fighting agent.
    private static readonly MethodInfo EvaluateByEvent = AccessTools.Method(typeof(ConditionalDrawer), "EvaluateByEvent");

    /// <summary>
    /// Both directions fire OnAgentActivated; the agent flag only changes the log text. Each drawer
    /// re-reads its context, where HostFightersAreAgents says whether it counts as a fighter.
    /// </summary>
    private static void Redraw(Wgo wgo, bool agent)
    {
        if (wgo == null || EvaluateByEvent == null)
        {
            return;
        }
        ConditionalDrawer[] drawers = wgo.GetComponentsInChildren<ConditionalDrawer>();
        for (int i = 0; i < drawers.Length; i++)
        {
            // Each drawer has its own try, so one failing drawer does not stop the rest from being
            // redrawn.
            try
            {
                EvaluateByEvent.Invoke(drawers[i], new object[] { ConditionalEventType.OnAgentActivated });
            }
            catch (Exception e)
            {
                CoopLog.Debug("Redrawing " + wgo.Data?.id + " as " + (agent ? "one of the host's fighters" : "out of the fight") + " failed: " + e.GetBaseException().Message);
            }
        }
        CoopLog.Debug(wgo.Data?.id + " (" + wgo.Data?.UniqueId?.Id + ") is " +
                      (agent ? "one of the host's fighters: drawn as one here" : "out of the host's fight: drawn as it is") + ".");
    }

    // The collider pairs made to pass through each other, per host
    // fighter, so that they collide again once it is no longer one.
    private const float AgentFresh = 7f;
    /// <summary>
    /// Compared squared against sqrMagnitude, so 20 units means 400.
    /// </summary>
    private const float PassRange = 20f;
    /// <summary>
    /// Every pair made to pass through is recorded under the fighter's id, so LetCollide can undo
    /// exactly those pairs.
    /// </summary>
    private static readonly Dictionary<string, List<KeyValuePair<Collider, Collider>>> passThrough = new();

    // Pairs are remade twice a second, for host fighters near the
    // local player.
    private static float nextPass;
    private static void TickPassThrough()
    {
        if (Time.unscaledTime < nextPass || drawnAsAgents.Count == 0)
        {
            return;
        }
        // The local player's position is the centre for the range check.
        nextPass = Time.unscaledTime + 0.5f;

        PlayerPhysicalBody body = MainGame.PlayerController?.PhysicalBody;
        if (body == null)
        {
            return;
        }
        Vector3 centre = body.transform.position;

        List<Collider> ours = null;
        foreach (string uid in drawnAsAgents)
        {
            Wgo wgo = GameScene.GetWgoViewGlobal(SGuid.Parse(uid));
            // Only fighters with an id, within PassRange and on TeamA are made passable.
            if (wgo == null || wgo.Data?.id == null || (wgo.transform.position - centre).sqrMagnitude > PassRange * PassRange ||
                wgo.TeamType != LazyConsts.Fighting.TeamType.TeamA)
            {
                continue;
            }

            // The player's solid colliders are gathered once per pass, and only if some fighter
            // qualifies.
            ours ??= body.GetComponentsInChildren<Collider>().Where(c => c != null && !c.isTrigger).ToList();
            if (!passThrough.TryGetValue(uid, out List<KeyValuePair<Collider, Collider>> among))
            {
                passThrough[uid] = among = new List<KeyValuePair<Collider, Collider>>();
            }
            foreach (Collider theirs in wgo.GetComponentsInChildren<Collider>())
            {
                if (theirs == null || theirs.isTrigger)
                {
                    continue;
                }
                foreach (Collider mine in ours)
                {
                    // Ignoring is re-applied on every pass for every pair. Only new pairs are
                    // recorded, and new colliders on the fighter are covered on the next pass.
                    Physics.IgnoreCollision(mine, theirs, true);
                    if (!among.Exists(p => ReferenceEquals(p.Key, mine) && ReferenceEquals(p.Value, theirs)))
                    {
                        among.Add(new KeyValuePair<Collider, Collider>(mine, theirs));
                    }
                }
            }
        }
    }

    /// <summary>
    /// The entry is removed before restoring, so a second call for the same id does nothing.
    /// </summary>
    private static void LetCollide(string uid)
    {
        if (!passThrough.TryGetValue(uid, out List<KeyValuePair<Collider, Collider>> among))
        {
            return;
        }
        passThrough.Remove(uid);
        foreach (KeyValuePair<Collider, Collider> pair in among)
        {
            // Colliders destroyed since the pair was made compare equal to null in Unity and are
            // skipped.
            if (pair.Key != null && pair.Value != null)
            {
                Physics.IgnoreCollision(pair.Key, pair.Value, false);
            }
        }
    }

    /// <summary>
    /// Inverse of Look. Layers stop at the first index the animator lacks, since LookLayers is
    /// ascending.
    /// </summary>
    private static void ApplyLook(WgoPart part, int look)
    {
        AnimationComponent animation = part.GetComponentInChildren<AnimationComponent>();
        if (animation != null)
        {
            int layers = LayerCount(animation);
            for (int i = 0; i < LookLayers.Length && LookLayers[i] < layers; i++)
            {
                animation.SetLayerWeight(LookLayers[i], (look & (1 << i)) != 0 ? 1f : 0f);
            }
        }

        // Example: 521 >> 8 is 2, so weapon 1 is shown and every other weapon hidden. A mask with
        // no weapon bits gives -1, hiding all of them.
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

    // On the host, a fighter's new animation state is queued to be sent
    // to the clients.
    public static void OnHostPose(AnimationComponentBase animation, AnimationState state)
    {
        // wasInFight is only updated by Tick on a host with ready clients, so no poses are queued
        // otherwise.
        if (!wasInFight || animation == null || CoopSession.Role != CoopRole.Host)
        {
            return;
        }

        int key = animation.GetInstanceID();
        if (!agentOf.TryGetValue(key, out FightingAgent agent))
        {
            // Remembered as not-an-agent for a couple of seconds and
            // no longer: the wearer's fighter component can come along
            // after her first pose of the fight is set.
            if (notAgentAt.TryGetValue(key, out float at) && Time.unscaledTime - at < 2f)
            {
                return;
            }
            agent = animation.GetComponentInParent<FightingAgent>();
            if (agent == null)
            {
                notAgentAt[key] = Time.unscaledTime;
                return;
            }
            notAgentAt.Remove(key);
            agentOf[key] = agent;
        }
        WgoData wgoData = agent?.Wgo?.Data;
        if (wgoData?.UniqueId == null || !NpcSync.NearPartners(wgoData))
        {
            return;
        }

        // Keyed by character id, so a newer pose replaces one not yet flushed.
        pendingPoses[wgoData.UniqueId.Id] = state;
    }

    private static float nextApply;

    // How the host has its fighters holding themselves right now, keyed by
    // the characters' ids, each as which simulated layers are on and
    // which weapon is out.
    private static readonly Dictionary<string, int> looks = new();

    /// <summary>
    /// Client only: when each id was last named in a looks message; IsHostAgent reads it.
    /// </summary>
    private static readonly Dictionary<string, float> agentSeenAt = new();

    // The fighters this machine has been told are the host's, drawn as
    // such until the host stops telling us.
    private static readonly HashSet<string> drawnAsAgents = new();

    /// <summary>
    /// Counts for status output; the host reports what it sends and a client what it applies.
    /// </summary>
    public static string Describe()
    {
        return CoopSession.Role == CoopRole.Host
            ? "looks=" + sentLooks.Count + " posesSent=" + PosesSent
            : "looks=" + looks.Count + " applied=" + LooksApplied;
    }

    // Tells the others about a trigger set on the local player's
    // animator, unless the story set it.
    public static void OnLocalTrigger(AnimationComponentBase animation, int trigger)
    {
        // Only the local player's animation is sent; story triggers and closed networking stop it
        // too.
        PlayerAnimation local = MainGame.PlayerController?.View?.PlayerAnimation;
        if (local == null || !ReferenceEquals(animation, local) || storyTriggerDepth > 0 || !CoopNetwork.IsListening)
        {
            return;
        }

        bool host = CoopSession.Role == CoopRole.Host;
        // A host needs ready clients; a client must be in the world.
        if ((host && !CoopSession.HasReadyClients) || (!host && (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld)))
        {
            return;
        }

        using FastBufferWriter writer = CoopMessages.NewWriter();
        byte op = OpPlayerTrigger;
        writer.WriteValueSafe(ref op);
        ulong who = CoopNetwork.LocalClientId;
        writer.WriteValueSafe(ref who);
        writer.WriteValueSafe(ref trigger);
        if (host)
        {
            CoopMessages.SendToReadyClients("GK2Coop.Fighters", writer);
        }
        else
        {
            CoopMessages.SendToHost("GK2Coop.Fighters", writer);
        }
    }

    // Triggers the story sets on the player's animator are played on
    // every machine by the story itself, so they are not sent.
    public static void BeginStoryTrigger()
    {
        // A counter rather than a flag, so nested story triggers keep sending paused until the
        // outermost ends.
        storyTriggerDepth++;
    }

    public static void EndStoryTrigger()
    {
        // Clamped at zero so an extra End cannot make the count negative.
        storyTriggerDepth = Math.Max(0, storyTriggerDepth - 1);
    }

    private static int storyTriggerDepth;

    // The host's fighters' looks, and the players' animator triggers,
    // which the host relays to the other clients.
    public static void OnFighters(ulong sender, FastBufferReader reader)
    {
        // Unknown ops are read and ignored.
        reader.ReadValueSafe(out byte op);
        switch (op)
        {
            case OpLooks:
            {
                reader.ReadValueSafe(out int count);
                for (int i = 0; i < count; i++)
                {
                    string uid = CoopMessages.ReadString(ref reader);
                    reader.ReadValueSafe(out int look);
                    // The host still reads each entry to advance the reader, but only a client
                    // stores them.
                    if (CoopSession.Role == CoopRole.Client)
                    {
                        looks[uid] = look;
                        agentSeenAt[uid] = Time.unscaledTime;
                    }
                }
                nextApply = 0f;
                break;
            }
            case OpPlayerTrigger:
            {
                reader.ReadValueSafe(out ulong who);
                reader.ReadValueSafe(out int trigger);
                // The host trusts the connection rather than the claimed id. It relays the trigger
                // to the ready clients, passing the sender along.
                if (CoopSession.Role == CoopRole.Host)
                {
                    // who it is is whoever sent it, from here on.
                    who = sender;
                    using FastBufferWriter writer = CoopMessages.NewWriter();
                    byte o = OpPlayerTrigger;
                    writer.WriteValueSafe(ref o);
                    writer.WriteValueSafe(ref who);
                    writer.WriteValueSafe(ref trigger);
                    CoopMessages.SendToReadyClients("GK2Coop.Fighters", writer, Unity.Netcode.NetworkDelivery.ReliableSequenced, sender);
                }

                // The local player's own trigger is not replayed; it has already played here.
                if (who != CoopNetwork.LocalClientId)
                {
                    RemotePlayer remote = PlayerSync.Get(who);
                    PlayerAnimation animation = remote?.Body != null ? remote.Body.PlayerView?.PlayerAnimation : null;
                    if (animation != null)
                    {
                        animation.SetTrigger(trigger);
                    }
                }
                break;
            }
        }
    }
}

// On a client, the host's fighters count as fighting agents for the
// rules that decide how they are drawn. Checked where the engine
// updates the context's flags.
[HarmonyPatch(typeof(ConditionalDrawerContext), nameof(ConditionalDrawerContext.UpdateCachedValues))]
internal static class HostFightersAreAgents
{
    /// <summary>
    /// Looked up once; if the setter is not found, the patch does nothing.
    /// </summary>
    private static readonly MethodInfo SetActive = AccessTools.PropertySetter(typeof(ConditionalDrawerContext), nameof(ConditionalDrawerContext.IsFightingAgentActive));

    /// <summary>
    /// Runs after the engine has computed the flags and only raises IsFightingAgentActive from
    /// false to true, for characters the host reported recently.
    /// </summary>
    private static void Postfix(ConditionalDrawerContext __instance)
    {
        try
        {
            if (CoopSession.Role != CoopRole.Client || __instance.IsFightingAgentActive || SetActive == null)
            {
                return;
            }

            SGuid uid = __instance.WgoPart != null ? __instance.WgoPart.Wgo?.Data?.UniqueId : null;
            if (uid != null && FighterSync.IsHostAgent(uid.Id))
            {
                SetActive.Invoke(__instance, new object[] { true });
            }
        }
        catch (Exception e)
        {
            CoopLog.Debug("Telling a fighter's rules it's the host's failed: " + e.Message);
        }
    }
}

// On the host, a fighter's new animation state is sent to the clients.
[HarmonyPatch(typeof(AnimationComponentBase), "SetState")]
internal static class SendFighterPoseNow
{
    /// <summary>
    /// Runs after every SetState; OnHostPose decides whether the state is queued.
    /// </summary>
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

// Triggers set on the local player's animator are sent to the others.
[HarmonyPatch]
internal static class SendOwnAnimatorTrigger
{
    /// <summary>
    /// Both SetTrigger overloads are patched so that name and hash triggers are both caught.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(AnimationComponentBase), nameof(AnimationComponentBase.SetTrigger), new[] { typeof(string) });
        yield return AccessTools.Method(typeof(AnimationComponentBase), nameof(AnimationComponentBase.SetTrigger), new[] { typeof(int) });
    }

    private static void Postfix(AnimationComponentBase __instance, object[] __args)
    {
        try
        {
            object a = __args != null && __args.Length > 0 ? __args[0] : null;
            // Names are hashed with Animator.StringToHash, so both overloads send the same int. A
            // result of 0 is not sent.
            int trigger = a is string s ? Animator.StringToHash(s) : a is int i ? i : 0;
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

// While the story sets an animator trigger, the player's triggers are
// not sent.
[HarmonyPatch(typeof(Flow_SetTriggerToAnimator), nameof(Flow_SetTriggerToAnimator.SetTrigger))]
internal static class StoryTriggerScope
{
    private static void Prefix()
    {
        FighterSync.BeginStoryTrigger();
    }

    /// <summary>
    /// A Harmony finalizer runs even if SetTrigger throws, so the depth count stays balanced.
    /// </summary>
    private static void Finalizer()
    {
        FighterSync.EndStoryTrigger();
    }
}
