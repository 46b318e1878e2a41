/*
 * Shares each player's fishing line and a fixed set of fishing sounds. TickOwn captures the local
 * rod's container every 0.1 s while it is active and sends one reliable inactive message when it
 * closes. A client sends to the host, and the host sends to its ready clients. OnFishing runs on
 * the host and forwards client messages to the other clients, stamping them with the connection's
 * sender id. The latest state for each client is stored in shown, and LateTick applies it each
 * frame to that player's avatar: bob position, rope colour and emission, sign, underwater fish,
 * animator bools and layer states. boolParams caches each controller's bool parameter hashes, so
 * bit i means the same parameter on both ends when the controllers match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    // Your fishing line, on the others' machines: the line's state is sent while the rod is
    // out and once more as it is put away, together with the fishing sounds.
    internal static class FishingSync
    {
        private const byte OpLine = 1;
        private const byte OpSound = 2;
        /// <summary>
        /// Updates go out at most every 0.1 s; a remote state older than 3 s is ignored, and
        /// LateTick falls back to the pose check.
        /// </summary>
        private const float SendInterval = 0.1f, StaleSeconds = 3f;
        /// <summary>
        /// The cap on captured and sent animator layers; every per-layer array is sized by it.
        /// </summary>
        private const int MaxLayers = 4;

        /// <summary>
        /// Field-ref delegates read the private emission and fish-type fields directly, without a
        /// reflection lookup on every call.
        /// </summary>
        private static readonly AccessTools.FieldRef<RopeRenderer, float> RopeEmission = AccessTools.FieldRefAccess<RopeRenderer, float>("emissionIntensity");
        private static readonly AccessTools.FieldRef<FishUnderwaterGfx, FishGfxUnderwaterType> FishTypeField = AccessTools.FieldRefAccess<FishUnderwaterGfx, FishGfxUnderwaterType>("fishGfxType");

        /// <summary>
        /// Only these ids cross the network; the set is checked both before sending and before
        /// playing.
        /// </summary>
        private static readonly HashSet<string> SharedSounds = new HashSet<string>
        {
            "fishing_bite",
            "fishing_bite_success",
            "fishing_success",
            "fishing_fail",
            "fishing_line_break",
        };

        /// <summary>
        /// One snapshot of a line; when Active is false, every other field keeps its default and
        /// only the flag goes on the wire.
        /// </summary>
        private sealed class LineState
        {
            public bool Active;
            public Vector3 Bob;
            public Color Color = Color.white;
            public float Emission;
            public bool Sign;
            public byte FishType, FishState;
            /// <summary>
            /// Only the first Layers entries of these arrays hold data.
            /// </summary>
            public readonly int[] Hashes = new int[MaxLayers];
            public readonly float[] Times = new float[MaxLayers];
            public readonly float[] Weights = new float[MaxLayers];
            public int Layers;
            /// <summary>
            /// Bit i of Bools is bool parameter i from BoolParams; BoolCount lets the receiver
            /// check that its controller lists the same number of bools.
            /// </summary>
            public int BoolCount, Bools;
        }

        /// <summary>
        /// Receiver-side record per remote client: the last state, when it arrived, whether the
        /// line is currently shown, and the per-layer state hash last played.
        /// </summary>
        private sealed class Shown
        {
            public LineState State;
            public float At;
            public bool On;
            public readonly int[] Applied = new int[MaxLayers];

            // The fish and its state are only applied when they change.
            public int AppliedFish = -1, AppliedFishState = -1;
        }

        /// <summary>
        /// Keyed by client id; entries are only removed by Reset.
        /// </summary>
        private static readonly Dictionary<ulong, Shown> shown = new Dictionary<ulong, Shown>();
        private static readonly Dictionary<int, int[]> boolParams = new Dictionary<int, int[]>();
        /// <summary>
        /// Whether the last message sent said active; this lets exactly one put-away message follow
        /// the last active one.
        /// </summary>
        private static bool sentActive;
        private static float nextSend;

        public static void Reset()
        {
            shown.Clear(); boolParams.Clear(); sentActive = false; nextSend = 0f;
        }

        public static void Tick()
        {
            if (!CoopSession.IsInGame) return;
            // The host sends only when it has ready clients; a client sends only once it is in the
            // world.
            if (CoopSession.Role == CoopRole.Host ? CoopSession.HasReadyClients : (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld)) TickOwn();
        }

        // Our own line.
        private static void TickOwn()
        {
            FishingContainer container = MainGame.PlayerController?.View?.FishingContainer;
            if (container == null) return;
            bool active = container.gameObject.activeSelf;
            if (!active && !sentActive) return;
            // The throttle applies only while active, so the put-away message leaves at once.
            if (active && Time.unscaledTime < nextSend) return;
            nextSend = Time.unscaledTime + SendInterval;

            // Putting it away, too, so nobody else still sees our line.
            LineState state = Capture(container, active);
            using (FastBufferWriter owned = CoopMessages.NewWriter())
            {
                FastBufferWriter writer = owned;
                writer.WriteValueSafe(OpLine);
                writer.WriteValueSafe(CoopNetwork.LocalClientId);
                Write(ref writer, state);

                // Active updates are unreliable because the next one supersedes them within 0.1 s;
                // the final put-away is reliable because nothing later would correct a lost one.
                NetworkDelivery delivery = active ? NetworkDelivery.UnreliableSequenced : NetworkDelivery.ReliableSequenced;
                if (CoopSession.Role == CoopRole.Host) CoopMessages.SendToReadyClients("GK2Coop.Fishing", writer, delivery);
                else CoopMessages.SendToHost("GK2Coop.Fishing", writer, delivery);
            }
            if (active != sentActive) CoopLog.Debug("Our fishing line is " + (active ? "out" : "put away") + ": telling the others.");
            sentActive = active;
        }

        private static LineState Capture(FishingContainer container, bool active)
        {
            LineState state = new LineState { Active = active };
            if (!active) return state;

            // Falls back to the container's own position when there is no bob object.
            state.Bob = container.Bob != null ? container.Bob.transform.position : container.transform.position;
            RopeRenderer rope = container.Rope;
            if (rope != null) { state.Color = rope.ropeColor; state.Emission = RopeEmission(rope); }
            state.Sign = container.SignGameObject != null && container.SignGameObject.activeSelf;

            FishUnderwaterGfx gfx = container.FishUnderwaterGfx;
            if (gfx != null) { state.FishType = (byte)FishTypeField(gfx); state.FishState = (byte)gfx.FishState; }

            Animator animator = container.AnimationComponent != null ? container.AnimationComponent.Animator : null;
            if (animator != null && animator.isActiveAndEnabled && animator.runtimeAnimatorController != null)
            {
                state.Layers = Math.Min(animator.layerCount, MaxLayers);
                for (int layer = 0; layer < state.Layers; layer++)
                {
                    AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(layer);
                    state.Hashes[layer] = info.fullPathHash;
                    state.Times[layer] = info.normalizedTime;
                    // Layer 0 is always recorded at full weight; Show never sets layer 0's weight.
                    state.Weights[layer] = layer == 0 ? 1f : animator.GetLayerWeight(layer);
                }
                int[] bools = BoolParams(animator);
                state.BoolCount = bools.Length;
                // Parameters [a, b, c] with only b and c true give Bools = 0b110 = 6.
                for (int i = 0; i < bools.Length; i++) if (animator.GetBool(bools[i])) state.Bools |= 1 << i;
            }
            return state;
        }

        private static void Write(ref FastBufferWriter w, LineState state)
        {
            w.WriteValueSafe(state.Active);
            // An inactive state is a single bool on the wire.
            if (!state.Active) return;

            CoopMessages.WriteVector3(ref w, state.Bob);
            w.WriteValueSafe(state.Color.r); w.WriteValueSafe(state.Color.g); w.WriteValueSafe(state.Color.b); w.WriteValueSafe(state.Color.a);
            w.WriteValueSafe(state.Emission);
            w.WriteValueSafe(state.Sign);
            w.WriteValueSafe(state.FishType);
            w.WriteValueSafe(state.FishState);
            w.WriteValueSafe((byte)state.Layers);
            for (int i = 0; i < state.Layers; i++)
            {
                w.WriteValueSafe(state.Hashes[i]);
                w.WriteValueSafe(state.Times[i]);
                w.WriteValueSafe(state.Weights[i]);
            }
            w.WriteValueSafe((byte)state.BoolCount);
            w.WriteValueSafe(state.Bools);
        }

        private static LineState Read(ref FastBufferReader reader)
        {
            LineState state = new LineState();
            reader.ReadValueSafe(out state.Active);
            if (!state.Active) return state;

            state.Bob = CoopMessages.ReadVector3(ref reader);
            reader.ReadValueSafe(out float r); reader.ReadValueSafe(out float g); reader.ReadValueSafe(out float b); reader.ReadValueSafe(out float a);
            state.Color = new Color(r, g, b, a);
            reader.ReadValueSafe(out state.Emission);
            reader.ReadValueSafe(out state.Sign);
            reader.ReadValueSafe(out state.FishType);
            reader.ReadValueSafe(out state.FishState);
            reader.ReadValueSafe(out byte layers);
            // Every layer triple the sender wrote is still read, but only the first MaxLayers are
            // kept; with 6 layers, 6 triples are read and 4 stored, so the fields after them stay
            // aligned.
            state.Layers = Math.Min((int)layers, MaxLayers);
            for (int i = 0; i < layers; i++)
            {
                reader.ReadValueSafe(out int hash);
                reader.ReadValueSafe(out float time);
                reader.ReadValueSafe(out float weight);
                if (i < MaxLayers) { state.Hashes[i] = hash; state.Times[i] = time; state.Weights[i] = weight; }
            }
            reader.ReadValueSafe(out byte boolCount);
            state.BoolCount = boolCount;
            reader.ReadValueSafe(out state.Bools);
            return state;
        }

        public static void OnSoundPlayed(string id, Transform at)
        {
            // Returns early when there is no session, no transform, an empty id, or a sound
            // outside the shared set.
            if (CoopSession.Role == CoopRole.None || at == null || string.IsNullOrEmpty(id) || !SharedSounds.Contains(id)) return;

            PlayerController local = MainGame.PlayerController;
            // Only sounds played somewhere under the local player's transform are sent.
            if (local == null || !at.IsChildOf(local.transform)) return;

            SendSound(CoopNetwork.LocalClientId, id, null);
        }

        /// <summary>
        /// except names the client the host skips when relaying, so the originator is not sent its
        /// own sound back; it is null for our own sounds.
        /// </summary>
        private static void SendSound(ulong source, string id, ulong? except)
        {
            using (FastBufferWriter owned = CoopMessages.NewWriter())
            {
                FastBufferWriter writer = owned;
                writer.WriteValueSafe(OpSound);
                writer.WriteValueSafe(source);
                CoopMessages.WriteString(ref writer, id);
                if (CoopSession.Role == CoopRole.Host)
                    CoopMessages.SendToReadyClients("GK2Coop.Fishing", writer, NetworkDelivery.ReliableSequenced, except);
                else CoopMessages.SendToHost("GK2Coop.Fishing", writer, NetworkDelivery.ReliableSequenced);
            }
        }

        public static void OnFishing(ulong sender, FastBufferReader reader)
        {
            // Every fishing message starts with its op byte, which is read here rather than by the
            // caller.
            reader.ReadValueSafe(out byte op);
            if (op == OpSound)
            {
                reader.ReadValueSafe(out ulong origin);
                string id = CoopMessages.ReadString(ref reader);
                // The host replaces the claimed origin with the connection's id, forwards the
                // sound to every other ready client, and then plays it itself.
                if (CoopSession.Role == CoopRole.Host) { origin = sender; SendSound(origin, id, sender); }

                // A sound that originated here has no remote avatar, so it is not replayed.
                RemotePlayer remote = origin == CoopNetwork.LocalClientId ? null : PlayerSync.Get(origin);
                if (remote?.Body != null && remote.Visible && SharedSounds.Contains(id)) LazyAudio.PlayAtGameObject(id, remote.Body.transform, default(SpatialType), true);
                return;
            }
            if (op != OpLine) return;

            reader.ReadValueSafe(out ulong senderId);
            LineState state = Read(ref reader);
            if (CoopSession.Role == CoopRole.Host)
            {
                // The host overwrites the id written in the packet with the connection's id, then
                // re-encodes the state and forwards it to every ready client except the sender,
                // using the same delivery rule as TickOwn.
                senderId = sender;
                using (FastBufferWriter owned = CoopMessages.NewWriter())
                {
                    FastBufferWriter writer = owned;
                    writer.WriteValueSafe(OpLine);
                    writer.WriteValueSafe(senderId);
                    Write(ref writer, state);
                    CoopMessages.SendToReadyClients("GK2Coop.Fishing", writer, state.Active ? NetworkDelivery.UnreliableSequenced : NetworkDelivery.ReliableSequenced, sender);
                }
            }
            // Our own line is never applied to an avatar.
            if (senderId == CoopNetwork.LocalClientId) return;

            if (!shown.TryGetValue(senderId, out Shown entry)) { entry = new Shown(); shown[senderId] = entry; }
            entry.State = state;
            entry.At = Time.unscaledTime;
        }

        /// <summary>
        /// Runs once per frame over every remote avatar, applying the freshest stored state to its
        /// fishing container.
        /// </summary>
        public static void LateTick()
        {
            if (!CoopSession.IsInGame || CoopSession.Role == CoopRole.None) return;
            foreach (RemotePlayer remote in PlayerSync.Remotes)
            {
                FishingContainer container = remote?.Body?.PlayerView?.FishingContainer;
                if (container == null) continue;

                shown.TryGetValue(remote.ClientId, out Shown entry);
                // A packet counts only if it arrived within StaleSeconds.
                bool hasPacket = entry?.State != null && Time.unscaledTime - entry.At < StaleSeconds;
                // Without a recent packet the line stays only while the character is in a fishing pose.
                bool active = hasPacket ? entry.State.Active
                    : (container.gameObject.activeSelf && InFishingPose(remote.Anim));
                if (!active)
                {
                    // Hiding the container and clearing On makes the next activation reset colour
                    // and every applied cache.
                    if (container.gameObject.activeSelf) { container.gameObject.SetActive(false); CoopLog.Debug("Put " + remote.Label + "'s fishing line away on their character."); }
                    if (entry != null) entry.On = false;
                    continue;
                }
                // In a fishing pose but with no fresh packet, the container is left exactly as it
                // is.
                if (!hasPacket) continue;

                // On first show, or when something else deactivated the container, it is reset and
                // the caches cleared, so Show reapplies everything.
                if (!entry.On || !container.gameObject.activeSelf)
                {
                    container.ResetColor();
                    container.gameObject.SetActive(true);
                    entry.On = true;
                    Array.Clear(entry.Applied, 0, entry.Applied.Length);
                    entry.AppliedFish = entry.AppliedFishState = -1;
                }
                Show(container, entry);
            }
        }

        /// <summary>
        /// True for Anim values 201 through 206 inclusive.
        /// </summary>
        private static bool InFishingPose(int anim) { return anim >= 201 && anim <= 206; }

        private static void Show(FishingContainer container, Shown entry)
        {
            LineState state = entry.State;

            if (container.Bob != null)
            {
                Transform bob = container.Bob.transform;
                // Snaps when more than 2 units away (squared distance over 4); otherwise it eases
                // with factor 1 - exp(-20·dt), about 0.28 of the gap per frame at 60 fps, whatever
                // the frame rate.
                bob.position = (bob.position - state.Bob).sqrMagnitude > 4f ? state.Bob : Vector3.Lerp(bob.position, state.Bob, 1f - Mathf.Exp(-20f * Time.deltaTime));
            }

            RopeRenderer rope = container.Rope;
            if (rope != null)
            {
                // Colour and emission are only pushed when they differ, so the setters do not run
                // every frame.
                if (rope.ropeColor != state.Color) rope.SetColor(state.Color);
                if (!Mathf.Approximately(RopeEmission(rope), state.Emission)) rope.SetEmission(state.Emission);
            }

            if (container.SignGameObject != null && container.SignGameObject.activeSelf != state.Sign) container.SignGameObject.SetActive(state.Sign);

            FishUnderwaterGfx gfx = container.FishUnderwaterGfx;
            if (gfx != null)
            {
                // A new fish type sets AppliedFishState back to -1, so the state is applied again
                // after UpdateGfx.
                if (entry.AppliedFish != state.FishType) { entry.AppliedFish = state.FishType; entry.AppliedFishState = -1; gfx.UpdateGfx((FishGfxUnderwaterType)state.FishType); }
                if (entry.AppliedFishState != state.FishState) { entry.AppliedFishState = state.FishState; gfx.SetFishState((FishUnderwaterGfx.FishGfxState)state.FishState); }
            }

            Animator animator = container.AnimationComponent != null ? container.AnimationComponent.Animator : null;
            if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null) return;

            int[] bools = BoolParams(animator);
            // Bools are applied only when the local controller has the same number of bool
            // parameters, because otherwise bit i could name a different parameter.
            if (bools.Length == state.BoolCount)
                for (int i = 0; i < bools.Length; i++)
                {
                    bool want = (state.Bools & (1 << i)) != 0;
                    if (animator.GetBool(bools[i]) != want) animator.SetBool(bools[i], want);
                }

            int layers = Math.Min(state.Layers, animator.layerCount);
            for (int layer = 0; layer < layers; layer++)
            {
                // Only states this controller has.
                if (entry.Applied[layer] != state.Hashes[layer] && animator.HasState(layer, state.Hashes[layer]))
                {
                    // A hash this controller lacks is never recorded, so it is checked again every
                    // frame until the state changes.
                    entry.Applied[layer] = state.Hashes[layer];
                    // Only the fractional part of the normalized time is passed, so a looping
                    // state at 2.3 starts at 0.3; Play runs only when the state changes, and the
                    // animation then advances locally.
                    animator.Play(state.Hashes[layer], layer, state.Times[layer] - Mathf.Floor(state.Times[layer]));
                }
                // Layer 0's weight is never changed, matching the fixed 1 the sender records.
                if (layer > 0 && !Mathf.Approximately(animator.GetLayerWeight(layer), state.Weights[layer])) animator.SetLayerWeight(layer, state.Weights[layer]);
            }
        }

        /// <summary>
        /// Caches the hashes of each controller's bool parameters, keyed by its instance id; the
        /// list is cut to 31 so each fits a bit from 1&lt;&lt;0 to 1&lt;&lt;30 of the int mask.
        /// </summary>
        private static int[] BoolParams(Animator animator)
        {
            int key = animator.runtimeAnimatorController.GetInstanceID();
            if (!boolParams.TryGetValue(key, out int[] array))
            {
                // Accessing Animator.parameters copies the controller's whole parameter list each time.
                array = animator.parameters.Where(p => p.type == AnimatorControllerParameterType.Bool)
                    .Select(p => p.nameHash).Take(31).ToArray();
                boolParams[key] = array;
            }
            return array;
        }

    }

    /// <summary>
    /// A Harmony postfix runs after every PlayAtGameObject call and receives its arguments matched
    /// by parameter name.
    /// </summary>
    [HarmonyPatch(typeof(LazyAudio), "PlayAtGameObject")]
    internal static class FishingSoundsToOthers
    {
        private static void Postfix(string id, Transform obj)
        {
            // Any exception from the sync is swallowed so that game audio is never interrupted.
            try { FishingSync.OnSoundPlayed(id, obj); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(PlayerInteractionComponent), "Init")]
    internal static class SkipPuppetInteractionInit
    {
        /// <summary>
        /// Returning false skips the original Init for transforms PlayerSync reports as avatars;
        /// for every other instance, Init runs as usual.
        /// </summary>
        private static bool Prefix(PlayerInteractionComponent __instance)
        {
            return !PlayerSync.IsAvatarTransform(__instance.transform);
        }
    }
}
