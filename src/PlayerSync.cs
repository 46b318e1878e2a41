/*
 * Shares player characters across a networked session by sending each machine's own character
 * state and rebuilding the other players' characters as puppets. Tick drives the local side: it
 * sends position, facing, animation state, flags, a gear byte and a combat pose at most every 0.05
 * s (and once a second even when nothing changed), polls carried items and the outfit, then moves,
 * dresses and repairs every puppet. Incoming "GK2Coop.State" and "GK2Coop.Info" messages reach
 * OnState and OnInfo; on the host they are credited to the sending connection and relayed to the
 * other ready clients, and on every machine they update a RemotePlayer kept per client id. A
 * puppet is spawned from its first state, follows its target with smoothing, and is dressed by
 * ApplySkin (preset, palette, armor, armor layers). CheckLayers and CheckParts later put the
 * outfit on again when the animator has dropped layers or stopped drawing arms, hair or beard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using LazyBearTechnology;
using Sirenix.Serialization;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>Shares each player's character between the machines. Host-authoritative:
    /// each machine sends its own state, name and outfit, the host relays them, and every
    /// machine spawns the others' characters from the game's own player prefab as puppets:
    /// position and animation through the game's own PlayerView code, appearance through the
    /// game's own skin presets.</summary>
    internal static class PlayerSync
    {
        /// <summary>
        /// Spawn names every puppet root with this prefix followed by the client id, and
        /// IsAvatarTransform tests a transform's root name against it, so both sides must keep the
        /// same text.
        /// </summary>
        public const string AvatarPrefix = "GK2Coop Avatar";

        /// <summary>
        /// First byte of every "GK2Coop.Info" message, which OnInfo switches on: 1 carries a name
        /// and outfit, 2 the id of a client that left, 3 serialized carried items. State messages
        /// use their own channel and carry no op byte.
        /// </summary>
        private const byte OpInfo = 1;
        private const byte OpLeft = 2;
        private const byte OpCarry = 3;
        /// <summary>
        /// Carried items are compared five times a second; a change shows up on other machines at
        /// most 0.2 s late.
        /// </summary>
        private const float CarryCheckInterval = 0.2f;
        /// <summary>
        /// Caps state messages at 20 per second per machine; SendLocalState still sends less often
        /// when nothing changed.
        /// </summary>
        private const float SendInterval = 0.05f;
        /// <summary>
        /// An unchanged state is still sent once a second, which keeps LastStateTime moving on the
        /// other machines so IsSilent stays false for a player who simply stands still.
        /// </summary>
        private const float HeartbeatInterval = 1f;
        /// <summary>
        /// Compared squared (36) in UpdateAvatar: a target more than 6 units away is jumped to in
        /// one frame instead of being approached by smoothing.
        /// </summary>
        private const float SnapDistance = 6f;

        /// <summary>
        /// Snapshot of what SendLocalState last decided on; each new reading is compared against
        /// these fields to decide whether a message is needed before the heartbeat is due.
        /// </summary>
        private static byte lastSentGear;
        private static CombatPose lastSentCombat;
        private static float nextSend;
        private static float lastSentTime;
        private static Vector3 lastSentPosition;
        private static Vector2 lastSentDirection;
        private static string lastSentScene;
        private static byte lastSentFlags;
        /// <summary>
        /// Incremented once per state actually sent and written into the message; receivers only
        /// store it in LastSeq, which Describe prints.
        /// </summary>
        private static uint sequence;
        /// <summary>
        /// Unscaled time of the next carried-items poll; SendCarryNow zeroes it to force an
        /// immediate check.
        /// </summary>
        private static float nextCarryCheck;

        /// <summary>
        /// Harmony field accessors read and write the game's private fields by name. The player
        /// prefab is what Spawn instantiates for a puppet; when it reads null, CloneLocalPlayer is
        /// used instead.
        /// </summary>
        private static readonly AccessTools.FieldRef<MainGame, GameObject> PlayerPrefabField =
            AccessTools.FieldRefAccess<MainGame, GameObject>("playerPrefab");
        /// <summary>
        /// Read only on the host, where it sets flag 32 in the sent state; receivers store it as
        /// MovementLocked.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerPhysicalBody, bool> MovementLockedField =
            AccessTools.FieldRefAccess<PlayerPhysicalBody, bool>("isMovementLocked");
        /// <summary>
        /// These two flags drive the gear byte in OurGear and the restore in RestoreOwnArmor: bit 1
        /// follows the armor view, bit 2 the helmet.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerController, bool> ArmorViewField =
            AccessTools.FieldRefAccess<PlayerController, bool>("isArmorViewActive");
        private static readonly AccessTools.FieldRef<PlayerController, bool> ArmorHelmetField =
            AccessTools.FieldRefAccess<PlayerController, bool>("armorViewUsesHelmet");
        /// <summary>
        /// Invoked with a null target, so CopyPart is static; ApplyArmorLook uses it to copy single
        /// preset parts into a preset built from armor and the wearer's own head, hair and beard.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CopyPartMethod =
            AccessTools.Method(typeof(PlayerSkinHelper), "CopyPart");

        /// <summary>
        /// The index of each layer here is its bit in CombatPose.Layers: FistAttack 1, SwordAttack
        /// 2, WoodenStickSpecialAttack 4, BowAttack 8. Sender and receiver both walk this array, so
        /// reordering it changes the meaning of the bits.
        /// </summary>
        private static readonly AnimationComponent.Layers[] CombatLayers = new[]
        {
            AnimationComponent.Layers.FistAttack,
            AnimationComponent.Layers.SwordAttack,
            AnimationComponent.Layers.WoodenStickSpecialAttack,
            AnimationComponent.Layers.BowAttack,
        };

        /// <summary>
        /// Hashed animator parameter names; they are read or written only when ParamsOf shows the
        /// animator really has that parameter.
        /// </summary>
        private static readonly int AttackFocusId = Animator.StringToHash("attack_focus");
        private static readonly int BowPrepareId = Animator.StringToHash("bow_preparing");
        private static readonly int BowShootId = Animator.StringToHash("bow_shoot");

        private static readonly int WalkSpeedId = Animator.StringToHash("walk_speed");
        private static readonly int MovementDirectionId = Animator.StringToHash("MovementDirection");

        /// <summary>
        /// Parameter hashes per animator, keyed by the animator's instance id and filled on the
        /// first lookup, so animator.parameters is walked only once per animator.
        /// </summary>
        private static readonly Dictionary<int, HashSet<int>> animatorParams = new();

        /// <summary>
        /// One entry per other player, keyed by client id. OnState, OnInfo and carry messages
        /// create entries through GetOrCreate; the local client id is never added because both
        /// handlers return before that. Remove and Clear take entries out.
        /// </summary>
        private static readonly Dictionary<ulong, RemotePlayer> remotes = new();
        /// <summary>
        /// Reach the tool's animation component and its OnToolLoopFinished delegate, which
        /// FinishToolSwing invokes directly to end a swing the animation still holds.
        /// </summary>
        private static readonly AccessTools.FieldRef<ToolComponent, AnimationComponentBase> ToolAnimationField =
            AccessTools.FieldRefAccess<ToolComponent, AnimationComponentBase>("animation");
        private static readonly AccessTools.FieldRef<AnimationComponentBase, Action<ItemType>> ToolLoopFinishedField =
            AccessTools.FieldRefAccess<AnimationComponentBase, Action<ItemType>>("OnToolLoopFinished");

        /// <summary>
        /// Unscaled time at which TickWorkHold first saw a held tool swing with no work going; -1
        /// means nothing is being timed.
        /// </summary>
        private static float workHeldSince = -1f;
        /// <summary>
        /// The four wisp markers of a character view, one per facing; WispSpot picks one for a
        /// puppet's wisp to follow.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerView, Transform> WispRightField =
            AccessTools.FieldRefAccess<PlayerView, Transform>("wispTargetRightDirection");
        private static readonly AccessTools.FieldRef<PlayerView, Transform> WispLeftField =
            AccessTools.FieldRefAccess<PlayerView, Transform>("wispTargetLeftDirection");
        private static readonly AccessTools.FieldRef<PlayerView, Transform> WispUpField =
            AccessTools.FieldRefAccess<PlayerView, Transform>("wispTargetUpDirection");
        private static readonly AccessTools.FieldRef<PlayerView, Transform> WispDownField =
            AccessTools.FieldRefAccess<PlayerView, Transform>("wispTargetDownDirection");
        /// <summary>
        /// A child transform of the wisp whose local position is added to the marker position, so
        /// the copy keeps the same offset the wisp's own animation uses.
        /// </summary>
        private static readonly AccessTools.FieldRef<WispController, Transform> WispOffsetField =
            AccessTools.FieldRefAccess<WispController, Transform>("animationObjectForPositionChange");
        private static readonly AccessTools.FieldRef<WispController, WispType> WispTypeField =
            AccessTools.FieldRefAccess<WispController, WispType>("wispType");

        /// <summary>
        /// Private switches of the animation component. CheckLayers only checks layers whose switch
        /// is on, and skips the check entirely when custom layers are not set on init.
        /// </summary>
        private static readonly AccessTools.FieldRef<AnimationComponent, bool> CustomLayersOnInit =
            AccessTools.FieldRefAccess<AnimationComponent, bool>("setCustomLayersOnInit");
        private static readonly AccessTools.FieldRef<AnimationComponent, bool> LightLayerOn =
            AccessTools.FieldRefAccess<AnimationComponent, bool>("enableLightLayer");
        private static readonly AccessTools.FieldRef<AnimationComponent, bool> BreathLayerOn =
            AccessTools.FieldRefAccess<AnimationComponent, bool>("enableBreathLayer");
        private static readonly AccessTools.FieldRef<AnimationComponent, bool> OverheadLayerOn =
            AccessTools.FieldRefAccess<AnimationComponent, bool>("enableOverheadLayer");
        private static readonly AccessTools.FieldRef<AnimationComponent, bool> BackpackLayerOn =
            AccessTools.FieldRefAccess<AnimationComponent, bool>("enableBackpackLayer");
        private static readonly System.Reflection.MethodInfo ApplyCustomLayersMethod =
            AccessTools.Method(typeof(AnimationComponent), "ApplyCustomLayers");
        /// <summary>
        /// The Rebind(bool) overload looked up by reflection; RelearnParts calls the parameterless
        /// Rebind when this lookup yields null.
        /// </summary>
        private static readonly System.Reflection.MethodInfo RebindKeeping =
            AccessTools.Method(typeof(Animator), "Rebind", new[] { typeof(bool) });
        /// <summary>
        /// The skin preset currently set on an animation component, read to learn which hair and
        /// beard a puppet should be drawing.
        /// </summary>
        private static readonly AccessTools.FieldRef<AnimationComponentBase, SkinPresetGK2> SkinPresetOf =
            AccessTools.FieldRefAccess<AnimationComponentBase, SkinPresetGK2>("skinPreset");

        // The parts that may be left switched off on the animator's children.
        private static readonly string[] SwitchedParts = { "gfx/arm", "gfx/brd", "gfx/hrs" };

        public static IEnumerable<RemotePlayer> Remotes => remotes.Values;
        /// <summary>
        /// Starts at -1 so the first real animation state differs from it and counts as a change.
        /// </summary>
        private static int lastSentAnim = -1;
        private static string lastCarrySignature = "";
        /// <summary>
        /// Eight heartbeat intervals: a player counts as silent after eight seconds without any
        /// state message.
        /// </summary>
        private const float SilentSeconds = 8f;
        /// <summary>
        /// Seconds a tool swing may keep control with no work and no Action key before TickWorkHold
        /// releases it.
        /// </summary>
        private const float WorkHoldMax = 3f;
        /// <summary>
        /// Used as 1 - exp(-4 * deltaTime), a frame-rate independent share of the remaining gap. At
        /// 60 fps that is about 6.5% per frame, so a wisp halves its distance in roughly 0.17 s.
        /// </summary>
        private const float WispFollowRate = 4f;
        /// <summary>
        /// Compared squared (25): a wisp more than 5 units from its spot jumps there instead of
        /// gliding.
        /// </summary>
        private const float WispJumpDistance = 5f;
        /// <summary>
        /// Set by the first exception in UpdateWisp; while it is set, UpdateWisp returns at once
        /// for every remote, and Clear does not reset it.
        /// </summary>
        private static bool wispFailed;

        /// <summary>
        /// Seconds that arms, hair or beard must stay undrawn, across consecutive checks, before
        /// CheckParts acts.
        /// </summary>
        private const float PartsGoneMax = 1f;

        /// <summary>
        /// CheckLocalLook polls every two seconds; lastLook holds the binary form of the outfit
        /// last seen, null until the first successful read.
        /// </summary>
        private static float nextLookCheck;
        private static byte[] lastLook;

        /// <summary>
        /// True only in a game with player data: for the host that is enough, a client also needs
        /// ClientInWorld. Tick sends nothing and moves no puppet while this is false.
        /// </summary>
        public static bool LocalInWorld
            => CoopSession.IsInGame && MainGame.PlayerController?.PlayerData != null
               && (CoopSession.Role == CoopRole.Host
                   || (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld));

        /// <summary>True when a player's state (sent at least once a second) has not arrived
        /// for a while.</summary>
        public static bool IsSilent(RemotePlayer remote)
            => remote != null && remote.HasState && Time.unscaledTime - remote.LastStateTime > SilentSeconds;

        public static RemotePlayer Get(ulong clientId)
            => remotes.TryGetValue(clientId, out var remote) ? remote : null;

        /// <summary>
        /// Netcode for GameObjects gives the server client id 0, so this is the host's entry on a
        /// client; on the host itself nothing is stored under 0 because states about ourselves are
        /// dropped.
        /// </summary>
        public static RemotePlayer Host => Get(0);

        /// <summary>
        /// Avatars are named in Spawn and kept as scene roots, so a transform anywhere inside a
        /// puppet has a root whose name starts with the prefix.
        /// </summary>
        public static bool IsAvatarTransform(Transform t) => t != null && t.root != null && t.root.name.StartsWith(AvatarPrefix);

        /// <summary>
        /// Per-frame entry point. TickLookRefresh runs first and even outside the world, so a
        /// refresh scheduled before leaving still fires. For each remote, UpdateAvatar runs before
        /// CheckLayers and UpdateWisp because it spawns the body and sets Visible, which both of
        /// the others require.
        /// </summary>
        public static void Tick()
        {
            TickLookRefresh();
            if (!LocalInWorld)
            {
                return;
            }
            SendLocalState();
            CheckLocalCarry();
            CheckLocalLook();
            TickWorkHold();
            foreach (var remote in remotes.Values)
            {
                UpdateAvatar(remote);
                CheckLayers(remote);
                UpdateWisp(remote);
            }
        }

        /// <summary>Stop the local character's work: end the interaction and release a tool
        /// swing the animation still holds.</summary>
        public static void StopOwnWork(string why)
        {
            // Any exception is logged as a warning and the method returns; the caller is never
            // interrupted by a failed stop.
            try
            {
                var work = MainGame.PlayerController?.PlayerWorkComponent;
                // Nothing to stop when there is no work component, or no object, no work in
                // progress and no control taken at the same time.
                if (work == null || (work.Wgo == null && !work.WorkInProgress && !work.WorkIsTookControl))
                {
                    return;
                }
                // Read first, so the log line can still name the object worked on.
                var target = work.Wgo?.Data?.id;
                work.StopInteraction();
                // Only a swing the animation still holds is ended by hand; otherwise
                // StopInteraction alone is used.
                if (work.ToolComponent != null && work.ToolComponent.IsControlTakenByAnimation)
                {
                    FinishToolSwing(work.ToolComponent);
                }
                CoopLog.Info($"Stopped our work{(target != null ? $" at {target}" : "")} ({why}).");
            }
            catch (Exception e)
            {
                CoopLog.Warn($"Stopping our work ({why}) failed: {e.Message}");
            }
        }

        /// <summary>
        /// Invokes the animation's OnToolLoopFinished subscribers with ItemType.Any as though the
        /// loop had ended; with no animation component or no subscribers nothing happens.
        /// </summary>
        private static void FinishToolSwing(ToolComponent tool)
        {
            var anim = ToolAnimationField(tool);
            var finished = anim != null ? ToolLoopFinishedField(anim) : null;
            finished?.Invoke(ItemType.Any);
        }

        /// <summary>A tool swing that keeps control with no work going and no button held is
        /// released after a few seconds.</summary>
        private static void TickWorkHold()
        {
            // A swing counts as stuck only with a tool, control taken, no work in progress and the
            // Action key not held; any other case resets the timer.
            var work = MainGame.PlayerController?.PlayerWorkComponent;
            bool holding = work != null && work.ToolComponent != null && work.WorkIsTookControl && !work.WorkInProgress
                && !LazyInput.GetKey(GameKey.Action);
            if (!holding)
            {
                workHeldSince = -1f;
                return;
            }
            // The first stuck tick only starts the clock.
            if (workHeldSince < 0f)
            {
                workHeldSince = Time.unscaledTime;
                return;
            }
            // Example: first seen stuck at t = 10.0, so every tick before 13.0 returns here and
            // the first tick at or after 13.0 releases the swing.
            if (Time.unscaledTime - workHeldSince < WorkHoldMax)
            {
                return;
            }
            // The timer is cleared before the attempt, so a failed release is retried only after
            // another full WorkHoldMax.
            workHeldSince = -1f;
            try
            {
                if (work.Wgo != null)
                {
                    work.StopInteraction();
                }
                FinishToolSwing(work.ToolComponent);
                CoopLog.Info("Our character's tool swing never finished (no work going, no button held): let it go.");
            }
            catch (Exception e)
            {
                CoopLog.Warn($"Letting go of a stuck tool swing failed: {e.Message}");
            }
        }

        /// <summary>Show a copy of our wisp next to a visible remote character while our own
        /// wisp is shown, following the wisp marker that matches their facing.</summary>
        private static void UpdateWisp(RemotePlayer remote)
        {
            if (wispFailed)
            {
                return;
            }
            try
            {
                // The copy is shown only while our own wisp object is active and the puppet is
                // spawned and visible; otherwise an existing copy is switched off but kept for
                // later.
                var original = MainGame.PlayerController?.WispController;
                bool show = original != null && original.gameObject.activeSelf && remote.IsSpawned
                            && remote.Visible;
                if (!show)
                {
                    if (remote.Wisp != null && remote.Wisp.activeSelf)
                    {
                        remote.Wisp.SetActive(false);
                    }
                    return;
                }
                // Made once per remote on first need and reused afterwards; DestroyAvatar destroys
                // it.
                if (remote.Wisp == null)
                {
                    remote.Wisp = MakeWisp(original, remote);
                }
                var controller = remote.Wisp.GetComponent<WispController>();
                var offset = controller != null ? WispOffsetField(controller) : null;
                // With no view or no marker, the wisp aims 1.5 units above the body's position.
                var spot = WispSpot(remote.Body.PlayerView, remote.Direction);
                var wanted = (spot != null ? spot.position : remote.Body.transform.position + Vector3.up * 1.5f)
                             + (offset != null ? offset.localPosition : Vector3.zero);

                var wispTransform = remote.Wisp.transform;
                if (!remote.Wisp.activeSelf)
                {
                    // A freshly shown wisp starts where it should be.
                    wispTransform.position = wanted;
                    remote.Wisp.SetActive(true);
                }
                else if ((wispTransform.position - wanted).sqrMagnitude > WispJumpDistance * WispJumpDistance)
                {
                    wispTransform.position = wanted;
                }
                else
                {
                    wispTransform.position = Vector3.Lerp(wispTransform.position, wanted, 1f - Mathf.Exp(-WispFollowRate * Time.deltaTime));
                }
                if (controller == null)
                {
                    return;
                }
                // The copy takes our wisp's type each frame, so a type change on our wisp is
                // mirrored at once.
                var type = WispTypeField(original);
                if (WispTypeField(controller) != type)
                {
                    controller.ChangeWispType(type);
                }
                // This wisp type is flipped towards where it moves.
                if (type != WispType.Four)
                {
                    wispTransform.localScale = Vector3.one;
                }
                else if (Mathf.Abs(wispTransform.position.x - wanted.x) > 0.1f)
                {
                    // A wisp left of or level with its spot (moving right) gets x scale -1; a wisp
                    // to the right gets the normal scale.
                    wispTransform.localScale = wispTransform.position.x <= wanted.x ? new Vector3(-1, 1, 1) : Vector3.one;
                }
            }
            catch (Exception e)
            {
                // One failure switches wisps off for every remote, as the guard at the top of this
                // method shows.
                wispFailed = true;
                CoopLog.Warn($"Showing {remote.Label}'s wisp failed: {e.Message}");
            }
        }

        /// <summary>The wisp marker of a character view matching the facing; down when there
        /// is no facing.</summary>
        private static Transform WispSpot(PlayerView view, Vector2 facing)
        {
            // The larger axis of the facing wins and equal axes go to vertical. Example: (0.6,
            // -0.8) has the larger y, which is negative, so the down marker is used; (0.8, 0.8)
            // gives up.
            if (view == null)
            {
                return null;
            }
            if (facing.sqrMagnitude < 0.0001f) return WispDownField(view);
            if (Mathf.Abs(facing.x) > Mathf.Abs(facing.y))
                return facing.x > 0 ? WispRightField(view) : WispLeftField(view);
            return facing.y > 0 ? WispUpField(view) : WispDownField(view);
        }

        /// <summary>
        /// Instantiated under an inactive holder, the copy is inactive in the hierarchy, so Unity
        /// holds back its Awake and OnEnable until the copy's controller, rigidbodies and colliders
        /// are switched off. The holder is destroyed in finally even when a step throws.
        /// </summary>
        private static GameObject MakeWisp(WispController ours, RemotePlayer remote)
        {
            var holder = new GameObject("GK2Coop wisp holder");
            holder.SetActive(false);
            try
            {
                var copy = UnityEngine.Object.Instantiate(ours.gameObject, holder.transform, false);
                copy.name = $"GK2Coop wisp {remote.ClientId}";
                var controller = copy.GetComponent<WispController>();
                if (controller != null)
                {
                    controller.enabled = false;
                }
                foreach (var body in copy.GetComponentsInChildren<Rigidbody>(true))
                {
                    body.isKinematic = true;
                    body.detectCollisions = false;
                }
                foreach (var col in copy.GetComponentsInChildren<Collider>(true))
                {
                    col.enabled = false;
                }
                copy.SetActive(false);
                // Detached from the holder before the holder is destroyed, so the copy survives
                // it; with worldPositionStays false the copy's local values become its world
                // values.
                copy.transform.SetParent(null, false);
                // Placed in the same scene as MainGame rather than whichever scene is active.
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(copy, MainGame.Instance.gameObject.scene);
                CoopLog.Debug($"Made a wisp for {remote.Label}'s character.");
                return copy;
            }
            finally
            {
                UnityEngine.Object.Destroy(holder);
            }
        }


        // The standing and walking clips of the base layer.
        private static readonly Regex RestingClip =
            new(@"^(static|walk|overhead_walk)_(left|right|down)$");

        /// <summary>The character stands or walks: no transition, no layer beyond the base
        /// weighted (16 and 17 aside), and the base layer playing a standing or walking clip.</summary>
        private static bool InRestingPose(Animator animator)
        {
            // An animator that is off, not initialized or in a base-layer transition is never
            // resting.
            if (animator == null || !animator.isActiveAndEnabled || !animator.isInitialized || animator.IsInTransition(0))
            {
                return false;
            }
            // Any layer above the base with positive weight means some other animation is on top,
            // except layers 16 and 17, which are skipped.
            for (int layer = 1; layer < animator.layerCount; layer++)
            {
                if (layer == 16 || layer == 17 || animator.GetLayerWeight(layer) <= 0f)
                {
                    continue;
                }
                return false;
            }
            bool restingPose = false;
            // Clips under 1% weight are ignored; every remaining clip must match RestingClip, and
            // at least one must be present, otherwise the result is false.
            foreach (var info in animator.GetCurrentAnimatorClipInfo(0))
            {
                if (info.clip == null || info.weight < 0.01f)
                {
                    continue;
                }
                if (!RestingClip.IsMatch(info.clip.name))
                {
                    return false;
                }
                restingPose = true;
            }
            return restingPose;
        }

        /// <summary>Play the reset clip, switch the part objects back on, rebind the animator
        /// and apply the custom layers again; the puppet's pose is then applied anew.</summary>
        private static void RelearnParts(RemotePlayer remote, PlayerAnimation animation, Animator animator)
        {
            // Order matters: the part objects are switched on before the rebind so the animator
            // binds to them, and custom layers are applied after the rebind. An exception is
            // logged and the applied markers stay as they were.
            try
            {
                animation.TryPlayResetClip();
                foreach (var name in SwitchedParts)
                {
                    var part = animator.transform.Find(name);
                    if (part != null && !part.gameObject.activeSelf)
                    {
                        part.gameObject.SetActive(true);
                    }
                }
                if (RebindKeeping != null)
                {
                    RebindKeeping.Invoke(animator, new object[] { false });
                }
                else
                {
                    animator.Rebind();
                }
                // Custom layers are applied again only when the component normally applies them on
                // init.
                if (CustomLayersOnInit(animation))
                {
                    ApplyCustomLayersMethod?.Invoke(animation, null);
                }
                // Clearing these makes UpdateAvatar set the animation state, combat pose and
                // facing again on its next run.
                remote.AppliedAnim = -1;
                remote.AppliedDirection = Vector2.zero;
                remote.CombatApplied = false;
            }
            catch (Exception e)
            {
                CoopLog.Error($"Switching {remote.Label}'s arms and beard back on failed", e);
            }
        }

        /// <summary>While a remote character rests, check that its arm, hair and beard parts
        /// are drawn. When they stay missing for a second, switch the parts back on if needed
        /// and put the outfit on again, a limited number of times.</summary>
        private static void CheckParts(RemotePlayer remote)
        {
            // Called from CheckLayers, so it runs at most every half second per visible puppet.
            var animation = remote.Body.PlayerView != null ? remote.Body.PlayerView.PlayerAnimation : null;
            if (animation == null)
            {
                return;
            }
            var animator = animation.Animator;
            // Only a standing or walking pose is judged, because other animations may hide these
            // parts on purpose; any other pose clears the timer.
            if (!InRestingPose(animator))
            {
                remote.PartsGoneSince = -1f;
                return;
            }
            var preset = SkinPresetOf(animation);
            int arms = 0, armHits = 0, hair = 0, hairHits = 0, beard = 0, beardHits = 0;
            // Counts sprite renderers named exactly arm, brd or hrs anywhere under the body,
            // inactive ones included; a part counts as drawn only when active in the hierarchy,
            // enabled and holding a sprite.
            foreach (var part in remote.Body.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (part == null)
                {
                    continue;
                }
                bool drawn = part.gameObject.activeInHierarchy && part.enabled && part.sprite != null;
                if (part.name == "arm")
                {
                    arms++;
                    if (drawn) armHits++;
                }
                else if (part.name == "brd")
                {
                    beard++;
                    if (drawn) beardHits++;
                }
                else if (part.name == "hrs")
                {
                    hair++;
                    if (drawn) hairHits++;
                }
            }
            // With nothing named arm there is nothing to judge, and the parts are described in the
            // log only once per remote.
            if (arms == 0)
            {
                // No part called 'arm' on the body: describe the parts once.
                if (!remote.PartsDescribed)
                {
                    remote.PartsDescribed = true;
                    CoopLog.Info($"{remote.Label}'s character has no part called 'arm' to check:" + DescribeParts(remote, animation, preset));
                }
                return;
            }
            // Beard and hair are judged only when the preset has one (id above 0) and such parts
            // exist; arms are lost only when no arm part at all is drawn.
            bool hasBeard = preset?.beard != null && preset.beard.id > 0;
            bool armsLost = armHits == 0;
            bool beardLost = hasBeard && beard > 0 && beardHits == 0;
            bool hairLost =
                preset?.hairstyle != null && preset.hairstyle.id > 0 && hair > 0 && hairHits == 0;

            // Everything drawn again: the timer stops and, if a loss had been logged, the recovery
            // is logged and the fix count starts over at zero.
            if (!armsLost && !beardLost && !hairLost)
            {
                remote.PartsGoneSince = -1f;
                if (remote.PartsMissingLogged)
                {
                    remote.PartsMissingLogged = false;
                    remote.PartFixes = 0;
                    CoopLog.Info(
                        $"{remote.Label}'s character draws its arms, hair and beard again " +
                        $"({armHits}/{arms} arm parts, {hairHits}/{hair} hair parts, " +
                        $"{beardHits}/{beard} beard parts).");
                }
                return;
            }
            // The first failing check starts the timer. Example: seen at t = 20.0, still missing
            // at 20.5 (under one second, so wait), acted on at 21.0.
            if (remote.PartsGoneSince < 0f)
            {
                remote.PartsGoneSince = Time.unscaledTime;
                return;
            }
            if (Time.unscaledTime - remote.PartsGoneSince < PartsGoneMax)
            {
                return;
            }
            // Cleared before acting, so another fix needs another full second of missing parts.
            remote.PartsGoneSince = -1f;
            // At most ten fixes until the parts are seen drawn again, which resets the count.
            if (remote.PartFixes >= 10)
            {
                return;
            }
            remote.PartFixes++;
            remote.PartsMissingLogged = true;
            // Names only the lost parts, e.g. "arms or beard".
            string which = string.Join(" or ", new[]
                { armsLost ? "arms" : null, hairLost ? "hair" : null, beardLost ? "beard" : null }
                .Where(s => s != null));
            bool restoreSwitches = false;
            // A switch counts as off only when its object exists and is inactive; the beard object
            // counts only when the preset has a beard.
            foreach (var name in SwitchedParts)
            {
                var part = animator.transform.Find(name);
                restoreSwitches |= part != null && !part.gameObject.activeSelf
                    && (name != "gfx/brd" || hasBeard);
            }
            CoopLog.Info(
                $"{remote.Label}'s character draws no {which} " +
                $"({armHits}/{arms} arm parts, {hairHits}/{hair} hair parts, " +
                $"{beardHits}/{beard} beard parts) in pose " +
                $"{remote.Anim}, gear {remote.Gear}, carrying {remote.CarryCount}, scene '{remote.Scene}'" +
                $": {(restoreSwitches ? "its animator had them switched off; switching them on and binding it again, " : "")}" +
                $"putting its outfit on again (time {remote.PartFixes})." +
                (remote.PartFixes <= 2 ? DescribeParts(remote, animation, preset) : ""));
            // The switches and rebind come first, then the outfit is put on again; the long part
            // listing in the log is limited to the first two fixes.
            if (restoreSwitches)
            {
                RelearnParts(remote, animation, animator);
            }
            ApplySkin(remote, refresh: true);
        }

        /// <summary>The remote character's sprite set, animator and every sprite part, and the
        /// same for our own character's parts.</summary>
        private static string DescribeParts(RemotePlayer remote, PlayerAnimation animation, SkinPresetGK2 preset)
        {
            // Builds log text only: the puppet's preset part ids and outfit size, its animator,
            // every sprite part with its path, and then our own character for comparison.
            var sb = new System.Text.StringBuilder();
            sb.Append($"\n  its sprite set: body {preset?.body?.id} arms {preset?.arms?.id} " +
                      $"hair {preset?.hairstyle?.id} beard {preset?.beard?.id} head {preset?.head?.id} " +
                      $"(player set {preset?.isPlayerPreset}); outfit {(remote.Customization != null ? remote.Customization.Length + " bytes" : "none yet")}");
            sb.Append("\n  " + DescribeAnimator(animation));
            foreach (var r in remote.Body.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (r != null)
                {
                    sb.Append("\n  " + PartPath(r.transform, remote.Body.transform) + ": " + DescribeRenderer(r));
                }
            }
            var ourView = MainGame.PlayerController != null ? MainGame.PlayerController.View : null;
            if (ourView != null)
            {
                var ourPreset = SkinPresetOf(ourView.PlayerAnimation);
                sb.Append($"\n  ours: sprite set arms {ourPreset?.arms?.id} beard {ourPreset?.beard?.id}; " +
                          DescribeAnimator(ourView.PlayerAnimation));
                foreach (var r in ourView.GetComponentsInChildren<SpriteRenderer>(true))
                {
                    string path = r != null ? PartPath(r.transform, ourView.transform) : null;
                    // Our own parts are limited to paths containing main_character/gfx and outside
                    // /tol/ and /light/.
                    if (path != null && path.Contains("main_character/gfx") && !path.Contains("/tol/")
                        && !path.Contains("/light/"))
                    {
                        sb.Append($"\n  ours {path}: {DescribeRenderer(r)}");
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>The animator's state: layer weights, state and direction parameters, and
        /// the clips playing on the base layer and on every weighted layer.</summary>
        private static string DescribeAnimator(PlayerAnimation animation)
        {
            // Log text such as "layers 0:1 1:0 2:0.5": weights print with up to two decimals, so 1
            // prints as "1" and 0.5 as "0.5". Weights, clips and parameters are read only from an
            // initialized animator.
            var animator = animation != null ? animation.Animator : null;
            if (animator == null)
            {
                return "no animator";
            }
            var layers = new List<string>();
            if (animator.isInitialized)
            {
                for (int i = 0; i < animator.layerCount; i++)
                {
                    layers.Add($"{i}:{animator.GetLayerWeight(i):0.##}");
                }
            }
            var playing = new List<string>();
            if (animator.isInitialized)
            {
                for (int i = 0; i < animator.layerCount; i++)
                {
                    // Layer 0 is always listed; other layers only with positive weight.
                    if (i > 0 && animator.GetLayerWeight(i) <= 0f)
                    {
                        continue; // layers switched off
                    }
                    var info = animator.GetCurrentAnimatorClipInfo(i);
                    playing.Add($"{i}:[" + string.Join(",", info.Where(c => c.clip != null)
                        .Select(c => c.clip.name)) + "]");
                }
            }
            string motion = animator.isInitialized
                ? $", State {animator.GetInteger(AnimationComponentBase.idStateAnimator)}, " +
                  $"Direction {animator.GetFloat(AnimationComponentBase.idDirectionAnimator):0.#}, " +
                  $"playing {string.Join(" ", playing)}"
                : "";
            return $"animation {(animation.enabled ? "on" : "off")}, animator " +
                   $"{(animator.enabled ? "on" : "off")}{(animator.isInitialized ? "" : " (not initialized)")}, " +
                   $"culling {animator.cullingMode}, layers {string.Join(" ", layers)}{motion}";
        }

        /// <summary>
        /// Example outputs: "object off, renderer off, no sprite", or just the sprite's name when
        /// everything is on.
        /// </summary>
        private static string DescribeRenderer(SpriteRenderer r)
            => (r.gameObject.activeInHierarchy ? "" : "object off, ") + (r.enabled ? "" : "renderer off, ")
               + (r.sprite != null ? r.sprite.name : "no sprite");

        /// <summary>
        /// Walks up from the transform and stops at root, which is left out; a transform that is
        /// root itself returns just its own name.
        /// </summary>
        private static string PartPath(Transform t, Transform root)
        {
            string path = t.name;
            for (var p = t.parent; p != null && p != root; p = p.parent)
            {
                path = p.name + "/" + path;
            }
            return path;
        }

        private static void CheckLayers(RemotePlayer remote)
        {
            // Runs at most every half second per visible puppet with a body.
            if (remote.Body == null || !remote.Visible || Time.unscaledTime < remote.NextLayerCheck)
            {
                return;
            }
            remote.NextLayerCheck = Time.unscaledTime + 0.5f;
            try
            {
                // A reapply of the outfit was scheduled: do it now.
                if (remote.ReapplyAt > 0f && Time.unscaledTime >= remote.ReapplyAt)
                {
                    remote.ReapplyAt = -1f;
                    ApplySkin(remote, refresh: true);
                }
                // CheckParts runs even when the layer check below has to return early.
                CheckParts(remote);
                var animation = remote.Body.PlayerView != null ? remote.Body.PlayerView.PlayerAnimation : null;
                var animator = animation != null ? animation.Animator : null;
                if (animator == null || !animator.isActiveAndEnabled || !animator.isInitialized
                    || !CustomLayersOnInit(animation))
                {
                    return;
                }
                var dropped = new List<string>();
                // A layer counts as dropped when its switch is on, the animator has that many
                // layers, and its weight is under 0.5. The enum value is the layer index.
                void Check(bool wanted, AnimationComponent.Layers layer)
                {
                    int i = (int)layer;
                    if (wanted && i < animator.layerCount && animator.GetLayerWeight(i) < 0.5f)
                        dropped.Add(layer.ToString());
                }
                Check(LightLayerOn(animation), AnimationComponent.Layers.Light);
                Check(BreathLayerOn(animation), AnimationComponent.Layers.Breath);
                Check(OverheadLayerOn(animation), AnimationComponent.Layers.Overhead);
                Check(BackpackLayerOn(animation), AnimationComponent.Layers.Backpack);
                if (dropped.Count == 0)
                {
                    return;
                }
                // Layers first, then the outfit, so the outfit is applied with the layers back in
                // place.
                ApplyCustomLayersMethod?.Invoke(animation, null);
                ApplySkin(remote, refresh: true);
                // LayerFixes is compared before it is incremented, so the message is logged for
                // the first 20 repairs only, while repairs go on.
                if (remote.LayerFixes++ < 20)
                {
                    CoopLog.Info($"{remote.Label}'s character had lost its {string.Join(", ", dropped)} animation layer(s); put them and the outfit back.");
                }
            }
            catch (Exception e)
            {
                CoopLog.Debug($"Checking {remote.Label}'s animation layers failed: {e.Message}");
                // After a failure this puppet is not checked again for ten seconds.
                remote.NextLayerCheck = Time.unscaledTime + 10f;
            }
        }

        /// <summary>Every two seconds, send our look again if our customization changed.</summary>
        private static void CheckLocalLook()
        {
            // Every two seconds our outfit is serialized with Odin's binary format and compared
            // byte for byte with the last one.
            if (Time.unscaledTime < nextLookCheck)
            {
                return;
            }
            nextLookCheck = Time.unscaledTime + 2f;
            var customization = MainGame.PlayerController?.PlayerData?.customization;
            if (customization == null)
            {
                return;
            }
            byte[] current;
            try
            {
                current = SerializationUtility.SerializeValue(customization, DataFormat.Binary);
            }
            catch
            {
                // A serialization failure skips this check; the next one comes two seconds later.
                return;
            }
            // The first successful read only records the bytes and sends nothing.
            if (lastLook == null)
            {
                lastLook = current;
                return;
            }
            if (current.SequenceEqual(lastLook))
            {
                return;
            }
            lastLook = current;
            CoopLog.Info("Our look changed; sending it to everyone.");
            SendLocalInfo();
        }

        /// <summary>Open the game's customization window for our character; an applied look
        /// is put on our character and sent on the next look check.</summary>
        public static void OpenCustomization()
        {
            // The window edits the value built from our current customization; only an applied
            // result is written into the player data.
            var windowData = new UICustomizationWindowData
            {
                CurrentData = PlayerCustomizationData.Copy(MainGame.PlayerData.customization),
            };
            var window = LazyUI.GetWindow<UICustomizationWindow>();
            // The handlers are declared first so each lambda can name both; whichever fires
            // removes both, so opening the window again does not stack handlers.
            Action<PlayerCustomizationData> applied = null;
            Action cancelled = null;
            applied = customization =>
            {
                window.OnCustomizationApplied -= applied;
                window.OnCustomizationCanceled -= cancelled;
                MainGame.PlayerData.ApplyCustomization(customization);
                // Zeroing the timer makes the next Tick compare the look at once and send it if it
                // changed.
                nextLookCheck = 0f;
                CoopLog.Info("Applied a new look from the customization window.");
            };
            cancelled = () =>
            {
                window.OnCustomizationApplied -= applied;
                window.OnCustomizationCanceled -= cancelled;
            };
            window.OnCustomizationApplied += applied;
            window.OnCustomizationCanceled += cancelled;
            window.Open(windowData);
        }

        #region carried items

        /// <summary>
        /// Our overhead items without null or empty ones; an empty list when there is no controller
        /// or data.
        /// </summary>
        private static List<Item> LocalCarry()
            => MainGame.PlayerController?.PlayerData?.OverheadItems is { } items
               ? items.Where(i => i != null && !i.IsEmpty).ToList() : new List<Item>();

        /// <summary>
        /// Example: a single stack with id "wood", count 3 and some unique id gives "woodx3#"
        /// followed by that id; stacks join with commas, so a change in order also counts as a
        /// change.
        /// </summary>
        private static string CarrySignature(List<Item> items)
            => string.Join(",", items.Select(i => i.id + "x" + i.Count + "#" + i.UniqueId));

        /// <summary>Check the carried items right away.</summary>
        public static void SendCarryNow()
        {
            nextCarryCheck = 0f;
            CheckLocalCarry();
        }

        /// <summary>Send the carried items when they change (polled a few times a second).</summary>
        private static void CheckLocalCarry()
        {
            // The signature is compared every CarryCheckInterval; only a different signature leads
            // to a message.
            if (Time.unscaledTime < nextCarryCheck)
            {
                return;
            }
            nextCarryCheck = Time.unscaledTime + CarryCheckInterval;
            var items = LocalCarry();
            string signature = CarrySignature(items);
            if (signature == lastCarrySignature)
            {
                return;
            }
            lastCarrySignature = signature;
            CoopLog.Debug($"Now carrying [{string.Join(",", items.Select(i => i.id + "x" + i.Count))}].");
            SendCarry(CoopNetwork.LocalClientId, PackCarry(items), onlyTo: null);
        }

        /// <summary>
        /// A list that fails to serialize is replaced by an empty one, so the message still goes
        /// out and receivers show nothing carried.
        /// </summary>
        private static byte[] PackCarry(List<Item> items)
        {
            try
            {
                return SerializationUtility.SerializeValue(items ?? new List<Item>(), DataFormat.Binary);
            }
            catch (Exception e)
            {
                CoopLog.Warn($"Packing carried items failed: {e.Message}");
                return SerializationUtility.SerializeValue(new List<Item>(), DataFormat.Binary);
            }
        }

        /// <summary>
        /// Message layout: op, source id, bytes. A client always sends to the host and ignores
        /// onlyTo and except; the host relays in OnInfo. The host sends to onlyTo alone when given,
        /// otherwise to every ready client except the one named.
        /// </summary>
        private static void SendCarry(ulong source, byte[] carry, ulong? onlyTo, ulong? except = null)
        {
            using var buffer = CoopMessages.NewWriter();
            // A using variable is read-only in C# and cannot be passed by ref, so the writer is a
            // copy of it; the using still disposes the buffer when the method ends.
            var writer = buffer;
            byte op = OpCarry;
            writer.WriteValueSafe(in op);
            writer.WriteValueSafe(in source);
            CoopMessages.WriteBytes(ref writer, carry);
            if (CoopSession.Role == CoopRole.Client)
            {
                CoopMessages.SendToHost("GK2Coop.Info", writer,
                    NetworkDelivery.ReliableSequenced);
                return;
            }
            if (onlyTo.HasValue)
            {
                CoopMessages.SendTo("GK2Coop.Info", onlyTo.Value, writer,
                    NetworkDelivery.ReliableSequenced);
                return;
            }
            CoopMessages.SendToReadyClients("GK2Coop.Info", writer,
                NetworkDelivery.ReliableSequenced, except);
        }

        /// <summary>Show a puppet's carried items again.</summary>
        public static void RefreshCarry(RemotePlayer remote) => ApplyCarry(remote);

        /// <summary>
        /// Zombie wins over corpse and corpse over wood; with no matching group or id no sound
        /// plays. Any exception is swallowed.
        /// </summary>
        private static void PlayGrabSound(RemotePlayer remote, Item item)
        {
            try
            {
                var groups = item?.Definition?.itemGroupIds;
                string sound = groups != null && groups.Contains("zombie") ? "oh_zombie_grab"
                    : groups != null && groups.Contains("corpse") ? "oh_corpse_grab"
                    : item?.id == "wood" ? "oh_wood_grab" : null;
                if (sound != null)
                {
                    LazyAudio.PlayAtGameObject(sound, remote.Body.transform, SpatialType.ThreeD);
                }
            }
            catch { }
        }

        /// <summary>Match a puppet's overhead items to its carried items: pickup, drop or switch.</summary>
        private static void ApplyCarry(RemotePlayer remote)
        {
            // Needs a spawned puppet with a controller; a remote without a body keeps its
            // CarryBytes and is updated later through Spawn or a reshow.
            if (!remote.IsSpawned || remote.Controller == null)
            {
                return;
            }
            try
            {
                // No bytes, or bytes that deserialize to null, mean nothing is carried.
                var items = remote.CarryBytes != null
                    ? SafeOdin.Deserialize<List<Item>>(remote.CarryBytes) ?? new List<Item>()
                    : new List<Item>();
                // The grab sound plays only when a visible puppet goes from carrying nothing to
                // carrying something, not on a swap between items.
                if (items.Count > 0 && remote.CarryCount == 0 && remote.Visible)
                {
                    PlayGrabSound(remote, items[0]);
                }
                remote.CarryCount = items.Count;
                // An empty list removes the overhead item; anything else replaces the overhead
                // items with the received list.
                if (items.Count == 0)
                {
                    remote.Controller.RemoveOverheadItem();
                }
                else
                {
                    remote.Controller.SetOverheadItems(items);
                }
            }
            catch (Exception e)
            {
                CoopLog.Error($"Showing what {remote.Label} carries failed", e);
            }
        }

        #endregion

        #region sending

        private static void SendLocalState()
        {
            // State is gathered at most every SendInterval; between gathers this returns at once.
            float now = Time.unscaledTime;
            if (now < nextSend)
            {
                return;
            }
            nextSend = now + SendInterval;

            var controller = MainGame.PlayerController;
            var data = controller.PlayerData;
            // The physical body's position is used when there is one, otherwise the stored
            // position from player data.
            var position = controller.PhysicalBody != null
                ? controller.PhysicalBody.transform.position
                : data.position.Value;
            var direction = data.Direction;
            // The animation's facing overrides the data direction when it is non-zero; a failure
            // keeps the data direction.
            try
            {
                if (controller.View?.PlayerAnimation != null)
                {
                    var facing = controller.View.PlayerAnimation.GetDirection();
                    if (facing.sqrMagnitude > 0.0001f)
                    {
                        direction = facing;
                    }
                }
            }
            catch { }
            // The animation's current state is sent when there is a view, otherwise the state
            // stored in player data.
            int anim = (int)(controller.View != null && controller.View.PlayerAnimation != null
                ? controller.View.PlayerAnimation.GetState()
                : data.charState.Value);
            var scene = data.currentGameSceneId ?? "";
            // Flags: 1 busy, 2 standing in, 4 hiding our own character, 8 controls free (host),
            // 16 camera ready, 32 movement locked (host).
            byte flags = (byte)(!controller.IsControlEnabledByType(TakenControlType.UIKit) ? 1 : 0);
            if (StandIn.Active)
            {
                flags |= 2;
            }
            if (StandIn.HidesOwnCharacter)
            {
                flags |= 4;
            }
            if (StandIn.CameraReady)
            {
                flags |= 16;
            }
            // Flag 8 only on the host and only when movement, inventory, UI and interaction
            // control are all enabled.
            if (CoopSession.Role == CoopRole.Host
                && controller.IsControlEnabledByType(TakenControlType.Movement)
                && controller.IsControlEnabledByType(TakenControlType.Inventory)
                && controller.IsControlEnabledByType(TakenControlType.UIKit)
                && controller.IsControlEnabledByType(TakenControlType.Interaction))
            {
                flags |= 8;
            }
            if (CoopSession.Role == CoopRole.Host && controller.PhysicalBody != null
                && MovementLockedField(controller.PhysicalBody))
            {
                flags |= 32;
            }
            byte gear = OurGear(controller);
            var combat = OurCombatPose(controller);
            // Send only when something changed or the heartbeat is due.
            bool changed = (position - lastSentPosition).sqrMagnitude > 0.0004f
                           || anim != lastSentAnim
                           || (direction - lastSentDirection).sqrMagnitude > 0.0001f
                           || scene != lastSentScene || flags != lastSentFlags || gear != lastSentGear
                           || !combat.Equals(lastSentCombat);
            lastSentFlags = flags;
            lastSentGear = gear;
            lastSentCombat = combat;
            // Nothing changed and the last message is under a second old: skip this tick.
            if (!changed && now - lastSentTime < HeartbeatInterval)
            {
                return;
            }
            // A scene change schedules, through refreshLooksAt, a refresh of everyone's look and
            // collisions one second later.
            if (scene != lastSentScene)
            {
                CoopLog.Info($"Local player is now in scene '{scene}' at {position}.");
                refreshLooksAt = Time.unscaledTime + 1f;
            }
            lastSentTime = now;
            lastSentPosition = position;
            lastSentDirection = direction;
            lastSentAnim = anim;
            lastSentScene = scene;
            sequence++;
            using var buffer = CoopMessages.NewWriter();
            var writer = buffer;
            WriteState(ref writer, CoopNetwork.LocalClientId, sequence, position, direction, anim, scene, flags, gear, combat);
            // The host sends straight to every ready client; a client sends to the host, which
            // relays. Unreliable sequenced delivery may drop a message, and the next change or the
            // heartbeat replaces it.
            if (CoopSession.Role == CoopRole.Host)
            {
                CoopMessages.SendToReadyClients("GK2Coop.State", writer, NetworkDelivery.UnreliableSequenced);
            }
            else
            {
                CoopMessages.SendToHost("GK2Coop.State", writer, NetworkDelivery.UnreliableSequenced);
            }
        }

        /// <summary>
        /// OnState reads these values in exactly this order, and the host's relay writes them again
        /// through here, so the two must stay in step.
        /// </summary>
        private static void WriteState(ref FastBufferWriter writer, ulong source, uint seq, Vector3 position,
            Vector2 direction, int anim, string scene, byte flags, byte gear, CombatPose combat)
        {
            writer.WriteValueSafe(in source);
            writer.WriteValueSafe(in seq);
            CoopMessages.WriteVector3(ref writer, position);
            writer.WriteValueSafe(in direction.x);
            writer.WriteValueSafe(in direction.y);
            writer.WriteValueSafe(in anim);
            CoopMessages.WriteString(ref writer, scene);
            writer.WriteValueSafe(in flags);
            writer.WriteValueSafe(in gear);
            writer.WriteValueSafe(in combat.Layers);
            writer.WriteValueSafe(in combat.Bools);
            writer.WriteValueSafe(in combat.WalkSpeed);
            writer.WriteValueSafe(in combat.MoveDirection);
        }

        /// <summary>
        /// Built on the first query for an animator and reused afterwards.
        /// </summary>
        private static HashSet<int> ParamsOf(Animator animator)
        {
            int key = animator.GetInstanceID();
            if (!animatorParams.TryGetValue(key, out var set))
            {
                set = new HashSet<int>();
                foreach (var p in animator.parameters)
                {
                    set.Add(p.nameHash);
                }
                animatorParams[key] = set;
            }
            return set;
        }

        /// <summary>Which combat layers are weighted, the attack and bow parameters, walk speed
        /// and movement direction of our character's animator.</summary>
        private static CombatPose OurCombatPose(PlayerController controller)
        {
            // WalkSpeed starts at 100, which the receiver turns back into 1.0, so a missing
            // parameter or animator leaves the default speed. A failure midway returns the pose as
            // far as it was filled.
            var pose = new CombatPose { WalkSpeed = 100 };
            try
            {
                var animation = controller.View?.PlayerAnimation;
                var animator = animation != null ? animation.Animator : null;
                if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null)
                {
                    return pose;
                }
                for (int i = 0; i < CombatLayers.Length; i++)
                {
                    // A combat layer counts as on above weight 0.5; the receiver sets it to
                    // exactly 1 or 0.
                    if (animation.GetLayerWeight(CombatLayers[i]) > 0.5f)
                    {
                        pose.Layers |= (byte)(1 << i);
                    }
                }
                var parameters = ParamsOf(animator);
                // Bool bits: 1 attack_focus, 2 bow_preparing, 4 bow_shoot.
                if (parameters.Contains(AttackFocusId) && animator.GetBool(AttackFocusId))
                {
                    pose.Bools |= 1;
                }
                if (parameters.Contains(BowPrepareId) && animator.GetBool(BowPrepareId))
                {
                    pose.Bools |= 2;
                }
                if (parameters.Contains(BowShootId) && animator.GetBool(BowShootId))
                {
                    pose.Bools |= 4;
                }
                if (parameters.Contains(WalkSpeedId))
                {
                    // Sent in hundredths as a short: 1.25 becomes 125, and the clamp keeps the
                    // value inside the short range.
                    pose.WalkSpeed = (short)Mathf.Clamp(
                        Mathf.RoundToInt(animator.GetFloat(WalkSpeedId) * 100f), -30000, 30000);
                }
                if (parameters.Contains(MovementDirectionId))
                {
                    // Sent rounded to whole units and clamped to ±720.
                    pose.MoveDirection = (short)Mathf.Clamp(
                        Mathf.RoundToInt(animator.GetFloat(MovementDirectionId)), -720, 720);
                }
            }
            catch { }
            return pose;
        }

        /// <summary>
        /// Mirror of OurCombatPose: each combat layer gets weight 1 or 0 from its bit, the bools
        /// from their bits, walk speed divided back by 100. Parameters the animator lacks are
        /// skipped.
        /// </summary>
        private static void ApplyCombatPose(PlayerView view, CombatPose pose)
        {
            try
            {
                var animation = view.PlayerAnimation;
                var animator = animation != null ? animation.Animator : null;
                if (animator == null || animator.runtimeAnimatorController == null)
                {
                    return;
                }
                for (int i = 0; i < CombatLayers.Length; i++)
                {
                    animation.SetLayerWeight(CombatLayers[i], (pose.Layers & (1 << i)) != 0 ? 1f : 0f);
                }
                var parameters = ParamsOf(animator);
                if (parameters.Contains(AttackFocusId)) animator.SetBool(AttackFocusId, (pose.Bools & 1) != 0);
                if (parameters.Contains(BowPrepareId)) animator.SetBool(BowPrepareId, (pose.Bools & 2) != 0);
                if (parameters.Contains(BowShootId)) animator.SetBool(BowShootId, (pose.Bools & 4) != 0);
                if (parameters.Contains(WalkSpeedId)) animator.SetFloat(WalkSpeedId, pose.WalkSpeed / 100f);
                if (parameters.Contains(MovementDirectionId)) animator.SetFloat(MovementDirectionId, pose.MoveDirection);
            }
            catch (Exception e)
            {
                CoopLog.Debug($"Showing a player's attack failed: {e.Message}");
            }
        }

        /// <summary>Our gear byte: 0 without the armor view; otherwise bit 1, bit 2 for the
        /// helmet, bit 4 for a melee weapon, bit 8 for a ranged weapon, and the number at the
        /// end of the equipped armor's id in the high four bits.</summary>
        private static byte OurGear(PlayerController controller)
        {
            // Any failure gives 0, the same as no armor view.
            try
            {
                if (controller == null || !ArmorViewField(controller))
                {
                    return 0;
                }
                // The armor number is the text after the last underscore of the equipped armor's
                // id; an id without an underscore or without a number leaves 0.
                int armor = 0;
                var tool = controller.PlayerData?.toolBeltInventory?.Data?.GetItemByType(ItemType.Armor);
                if (tool != null && !tool.IsEmpty)
                {
                    var id = tool.id;
                    int underscore = id != null ? id.LastIndexOf('_') : -1;
                    if (underscore >= 0)
                    {
                        int.TryParse(id.Substring(underscore + 1), out armor);
                    }
                }
                bool helmet = ArmorHelmetField(controller);
                var attack = controller.AttackComponent;
                bool weapon = attack != null && attack.weapon != null;
                // Example: helmet on, melee weapon drawn, armor number 3 gives 1 | 2 | 4 | (3 <<
                // 4) = 55. Numbers above 15 are clamped to 15 to fit the high four bits.
                return (byte)(1 | (helmet ? 2 : 0) | (weapon && !attack.IsRangedWeapon ? 4 : 0)
                              | (weapon && attack.IsRangedWeapon ? 8 : 0)
                              | (Mathf.Clamp(armor, 0, 15) << 4));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>Send our name and outfit (to one machine, or to everyone).</summary>
        public static void SendLocalInfo(ulong? onlyTo = null)
        {
            // Nothing is sent without player data. If the outfit fails to serialize, the name is
            // still sent with null bytes.
            var data = MainGame.PlayerController?.PlayerData;
            if (data == null)
            {
                return;
            }
            byte[] bytes = null;
            try
            {
                bytes = SerializationUtility.SerializeValue(data.customization, DataFormat.Binary);
            }
            catch (Exception e)
            {
                CoopLog.Warn($"Couldn't serialize the player's outfit: {e.Message}");
            }
            SendInfo(CoopNetwork.LocalClientId, Plugin.PlayerName.Value, bytes, onlyTo);
        }

        /// <summary>
        /// Message layout: op, source id, name, outfit bytes; routing is the same as SendCarry's.
        /// </summary>
        private static void SendInfo(ulong source, string name, byte[] customization, ulong? onlyTo,
            ulong? except = null)
        {
            using var buffer = CoopMessages.NewWriter();
            var writer = buffer;
            byte op = OpInfo;
            writer.WriteValueSafe(in op);
            writer.WriteValueSafe(in source);
            CoopMessages.WriteString(ref writer, name);
            CoopMessages.WriteBytes(ref writer, customization);
            if (CoopSession.Role == CoopRole.Client)
            {
                CoopMessages.SendToHost("GK2Coop.Info", writer, NetworkDelivery.ReliableSequenced);
                return;
            }
            if (onlyTo.HasValue)
            {
                CoopMessages.SendTo("GK2Coop.Info", onlyTo.Value, writer, NetworkDelivery.ReliableSequenced);
                return;
            }
            CoopMessages.SendToReadyClients("GK2Coop.Info", writer, NetworkDelivery.ReliableSequenced, except);
        }

        /// <summary>Give one client everyone's identity and carried items.</summary>
        public static void SendAllInfoTo(ulong clientId)
        {
            // Sends our own info and carry, then the stored info and carry of every other known
            // remote, each credited to its own id; the target's own entry is left out.
            SendLocalInfo(clientId);
            SendCarry(CoopNetwork.LocalClientId, PackCarry(LocalCarry()), clientId);
            foreach (var remote in remotes.Values.Where(r => r.ClientId != clientId))
            {
                SendInfo(remote.ClientId, remote.Name, remote.Customization, clientId);
                // A remote whose carry has never arrived is sent as carrying nothing.
                SendCarry(remote.ClientId, remote.CarryBytes ?? PackCarry(null), clientId);
            }
        }

        /// <summary>Erase a disconnected machine's player from every client.</summary>
        public static void BroadcastLeft(ulong clientId)
        {
            // Only op and client id; each receiver drops that player in OnInfo through Remove.
            using var buffer = CoopMessages.NewWriter();
            var writer = buffer;
            byte op = OpLeft;
            writer.WriteValueSafe(in op);
            writer.WriteValueSafe(in clientId);
            CoopMessages.SendToReadyClients("GK2Coop.Info", writer, NetworkDelivery.ReliableSequenced);
        }

        #endregion

        #region receiving

        public static void OnState(ulong sender, FastBufferReader reader)
        {
            // Reads in the order WriteState writes.
            reader.ReadValueSafe(out ulong source);
            reader.ReadValueSafe(out uint seq);
            var position = CoopMessages.ReadVector3(ref reader);
            reader.ReadValueSafe(out float dirX);
            reader.ReadValueSafe(out float dirY);
            reader.ReadValueSafe(out int anim);
            string scene = CoopMessages.ReadString(ref reader);
            reader.ReadValueSafe(out byte flags);
            reader.ReadValueSafe(out byte gear);
            var combat = new CombatPose();
            reader.ReadValueSafe(out combat.Layers);
            reader.ReadValueSafe(out combat.Bools);
            reader.ReadValueSafe(out combat.WalkSpeed);
            reader.ReadValueSafe(out combat.MoveDirection);

            // The host relays every client's state to all other ready clients, so clients see each
            // other through the host.
            if (CoopSession.Role == CoopRole.Host)
            {
                source = sender; // attribute it by the connection, not by what it claims
                using var outBuffer = CoopMessages.NewWriter();
                var outWriter = outBuffer;
                WriteState(ref outWriter, source, seq, position, new Vector2(dirX, dirY), anim, scene, flags, gear, combat);
                CoopMessages.SendToReadyClients("GK2Coop.State", outWriter, NetworkDelivery.UnreliableSequenced, except: sender);
            }
            // States about our own character are dropped.
            if (source == CoopNetwork.LocalClientId)
            {
                return;
            }
            var remote = GetOrCreate(source);
            if (remote.HasState && remote.Scene != scene)
            {
                CoopLog.Info($"{remote.Label} moved to scene '{scene}' at {position}.");
            }
            else if (!remote.HasState)
            {
                CoopLog.Info($"First position from {remote.Label}: {position} in scene '{scene}'.");
            }
            remote.HasState = true;
            remote.LastSeq = seq;
            remote.Target = position;
            remote.Direction = new Vector2(dirX, dirY);
            remote.Anim = anim;
            remote.Combat = combat;
            remote.Scene = scene;
            // Flag 1 is stored as Transitioning, which hides the puppet in UpdateAvatar.
            if (remote.Transitioning != ((flags & 1) != 0))
            {
                remote.Transitioning = (flags & 1) != 0;
                CoopLog.Debug($"{remote.Label} {(remote.Transitioning ? "started" : "finished")} changing location.");
            }
            // Flag 4 is stored as ActsAsHost, which also hides the puppet.
            remote.ActsAsHost = (flags & 4) != 0;
            remote.ControlsFree = (flags & 8) != 0;
            remote.WatchReady = (flags & 16) != 0;
            if (remote.Gear != gear)
            {
                // Bits 4 and 8 (mask 12) are the weapon bits. Example: 49 (armor 3, no helmet, no
                // weapon) to 53 (sword drawn) leaves 49 either way after masking, so only the
                // armor layers change; any other bit change puts the whole outfit on again.
                bool outfitChanged = (remote.Gear & ~12) != (gear & ~12);
                remote.Gear = gear;
                string stance = (gear & 4) != 0 ? ", sword out" : (gear & 8) != 0 ? ", bow out" : "";
                CoopLog.Debug($"{remote.Label} " +
                              ((gear & 1) != 0
                                  ? $"has armor {gear >> 4} on{((gear & 2) != 0 ? " with the helmet" : "")}{stance}"
                                  : "took the armor off") + ".");
                if (remote.IsSpawned)
                {
                    if (outfitChanged)
                    {
                        ApplySkin(remote, refresh: true);
                    }
                    else
                    {
                        ApplyArmorLayers(remote.Body.PlayerView, gear);
                    }
                }
            }
            if (remote.MovementLocked != ((flags & 32) != 0))
            {
                remote.MovementLocked = (flags & 32) != 0;
                CoopLog.Debug($"{remote.Label}'s walking is {(remote.MovementLocked ? "locked by the story" : "free again")}.");
            }
            if (remote.StandingIn != ((flags & 2) != 0))
            {
                remote.StandingIn = (flags & 2) != 0;
                CoopLog.Debug($"{remote.Label} {(remote.StandingIn ? "is watching the story with the host" : "is back on their own")}.");
                // Only the host reacts to a partner starting or stopping standing in, through
                // StandIn and SceneWait.
                if (remote.StandingIn && CoopSession.Role == CoopRole.Host)
                {
                    StandIn.OnPartnerStandingIn(remote.ClientId);
                    SceneWait.NoteStandingIn(remote.ClientId);
                }
                else if (!remote.StandingIn && CoopSession.Role == CoopRole.Host)
                {
                    SceneWait.OnPartnerStoppedStandingIn(remote.ClientId);
                }
            }
            // Set last, after every field of this state has been stored.
            remote.LastStateTime = Time.unscaledTime;
        }

        public static void OnInfo(ulong sender, FastBufferReader reader)
        {
            // One channel carries three message kinds, told apart by the op byte.
            reader.ReadValueSafe(out byte op);
            if (op == OpLeft)
            {
                reader.ReadValueSafe(out ulong left);
                Remove(left);
                return;
            }
            if (op == OpCarry)
            {
                reader.ReadValueSafe(out ulong cid);
                byte[] carry = CoopMessages.ReadBytes(ref reader);
                // The host credits the carry to the sending connection and relays it to every
                // other ready client.
                if (CoopSession.Role == CoopRole.Host)
                {
                    cid = sender;
                    SendCarry(cid, carry, onlyTo: null, except: sender);
                }
                if (cid == CoopNetwork.LocalClientId)
                {
                    return;
                }
                var carrier = GetOrCreate(cid);
                carrier.CarryBytes = carry;
                CoopLog.Debug($"{carrier.Label}'s carried items changed ({carry.Length} bytes).");
                ApplyCarry(carrier);
                return;
            }
            reader.ReadValueSafe(out ulong source);
            string name = CoopMessages.ReadString(ref reader);
            byte[] customization = CoopMessages.ReadBytes(ref reader);

            if (CoopSession.Role == CoopRole.Host)
            {
                // The connection, not the claimed source, decides whose info this is; the original
                // claim is discarded.
                source = sender;
                // Relay to every other client.
                SendInfo(source, name, customization, onlyTo: null, except: sender);
            }
            if (source == CoopNetwork.LocalClientId)
            {
                return;
            }
            var remote = GetOrCreate(source);
            remote.Name = name ?? "";
            // An empty outfit counts as none, so ApplySkin keeps showing our own outfit in its
            // place.
            remote.Customization = (customization != null && customization.Length > 0) ? customization : null;
            CoopLog.Info($"Player info from {remote.Label} (id {source}), outfit {(customization != null ? customization.Length : 0)} bytes.");
            // A puppet not yet spawned gets this outfit when Spawn calls ApplySkin.
            if (remote.IsSpawned)
            {
                ApplySkin(remote, refresh: true);
            }
        }

        #endregion

        #region avatars

        private static RemotePlayer GetOrCreate(ulong clientId)
        {
            if (!remotes.TryGetValue(clientId, out var remote))
            {
                remote = new RemotePlayer { ClientId = clientId };
                remotes[clientId] = remote;
            }
            return remote;
        }

        private static void UpdateAvatar(RemotePlayer remote)
        {
            // No puppet is made before the first state, since the position would not be known.
            if (!remote.HasState)
            {
                return;
            }
            if (!remote.IsSpawned)
            {
                // A failed or skipped spawn is tried again at most every two seconds.
                if (Time.unscaledTime >= remote.NextSpawnAttempt)
                {
                    remote.NextSpawnAttempt = Time.unscaledTime + 2f;
                    Spawn(remote);
                }
                if (!remote.IsSpawned)
                {
                    return;
                }
            }
            string localScene = MainGame.PlayerController.PlayerData.currentGameSceneId;
            // Shown only when the player is not changing location, not acting as host, not hidden
            // by StandIn, and in our scene; an unknown scene on either side counts as the same.
            bool shouldShow = !remote.Transitioning && !remote.ActsAsHost && !StandIn.HidesAvatarOf(remote)
                              && (string.IsNullOrEmpty(remote.Scene) || string.IsNullOrEmpty(localScene)
                                  || remote.Scene == localScene);
            // Visibility changes toggle drawing only; the puppet object stays active.
            if (shouldShow != remote.Visible)
            {
                remote.Visible = shouldShow;
                SetDrawn(remote, shouldShow);
                CoopLog.Debug($"{remote.Label} avatar {(shouldShow ? "shown" : "hidden")} (their scene '{remote.Scene}', ours '{localScene}').");
                if (shouldShow)
                {
                    // Apply the pose anew, reapply the look a second later and show the carried items.
                    remote.AppliedAnim = -1;
                    remote.CombatApplied = false;
                    remote.AppliedDirection = Vector2.zero;
                    remote.ReapplyAt = Time.unscaledTime + 1f;
                    ApplyCarry(remote);
                }
            }
            if (!shouldShow)
            {
                return;
            }

            var body = remote.Body;
            var current = body.transform.position;
            // Far jumps snap instead of gliding across the map.
            var next = (remote.Target - current).sqrMagnitude > SnapDistance * SnapDistance
                ? remote.Target
                : Vector3.Lerp(current, remote.Target, 1f - Mathf.Exp(-14f * Time.deltaTime));
            body.transform.position = next;
            // The rigidbody is moved as well, so body transform and rigidbody agree on the new
            // position.
            if (body.Rb != null)
            {
                body.Rb.position = next;
            }

            var view = body.PlayerView;
            // The animation state is set only when it differs from the last one set on this
            // puppet.
            if (remote.Anim != remote.AppliedAnim)
            {
                remote.AppliedAnim = remote.Anim;
                view.PlayerAnimation.SetState((AnimationState)remote.Anim);
            }
            if (!remote.CombatApplied || !remote.Combat.Equals(remote.AppliedCombat))
            {
                remote.AppliedCombat = remote.Combat;
                remote.CombatApplied = true;
                ApplyCombatPose(view, remote.Combat);
            }
            // A zero direction keeps the last facing; a new facing is applied only when it differs
            // noticeably from the last one applied.
            if (remote.Direction.sqrMagnitude > 0.0001f &&
                (remote.Direction - remote.AppliedDirection).sqrMagnitude > 0.0001f)
            {
                remote.AppliedDirection = remote.Direction;
                view.UpdateAnimationDirection(remote.Direction);
            }
        }

        private static void Spawn(RemotePlayer remote)
        {
            GameObject avatar = null;
            try
            {
                // Each puppet gets its own player data, started from the game's start state and
                // placed at the last received position, wrapped in a NetworkPlayer under the
                // client id.
                var playerData = PlayerData.CreatePlayerData();
                CombatSync.GiveOwnId(playerData);
                playerData.TryApplyStartState();
                playerData.position.Value = remote.Target;
                var networkPlayer = new NetworkPlayer((int)remote.ClientId, playerData);

                var prefab = PlayerPrefabField(MainGame.Instance);
                avatar = prefab != null ? UnityEngine.Object.Instantiate(prefab) : CloneLocalPlayer();
                avatar.name = $"{AvatarPrefix} {remote.ClientId}";
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(avatar, MainGame.Instance.gameObject.scene);

                var body = avatar.GetComponent<PlayerPhysicalBody>()
                           ?? avatar.GetComponentInChildren<PlayerPhysicalBody>(true);
                // Whether our wisp was on is recorded before the puppet is set up, so it can be
                // put back if the setup below changes it.
                var ours = MainGame.PlayerController?.WispController;
                bool ourWisp = ours != null && ours.gameObject.activeSelf;
                // InitNetworkPlayer runs before the view and gameplay parts are touched.
                body.InitNetworkPlayer(networkPlayer);
                remote.Body = body;
                remote.Controller = avatar.GetComponent<PlayerController>();
                // The puppet's view does not control a wisp.
                body.PlayerView.ControllingWispView = false;

                DisableGameplayParts(avatar, remote.Controller);

                if (ours != null && ours.gameObject.activeSelf != ourWisp)
                {
                    ours.gameObject.SetActive(ourWisp);
                    CoopLog.Info($"{remote.Label}'s character shares our wisp object; left our wisp {(ourWisp ? "on" : "off")}.");
                }
                avatar.transform.position = remote.Target;
                avatar.SetActive(true);
                remote.Visible = true;
                remote.AppliedAnim = -1;
                remote.AppliedDirection = Vector2.zero;
                // With refresh false the carried items are not shown here; ApplyCarry below does
                // that.
                ApplySkin(remote, refresh: false);
                // Reapply the look a second later.
                remote.ReapplyAt = Time.unscaledTime + 1f;
                ApplyCarry(remote);
                IgnoreCollisions(remote);
                // Only on a client, only for the host's character, and only for a trigger noted
                // less than 120 seconds ago.
                if (CoopSession.Role == CoopRole.Client && remote.ClientId == 0
                    && !string.IsNullOrEmpty(LastHostTrigger)
                    && Time.unscaledTime - LastHostTriggerAt < 120f)
                {
                    // Play the host's last trigger (within two minutes) on their new character.
                    try { remote.Body.PlayerView.PlayerAnimation.SetTrigger(LastHostTrigger); CoopLog.Debug($"Gave the host's new character their last pose '{LastHostTrigger}'."); } catch { }
                }
                CoopLog.Info($"Spawned {remote.Label}'s character at {remote.Target} (scene '{remote.Scene}', prefab {(prefab != null ? "playerPrefab" : "clone")}).");
            }
            catch (Exception e)
            {
                CoopLog.Error($"Spawning {remote.Label}'s character failed", e);
                // A body or avatar left half set up is destroyed, so the next attempt starts over.
                if (remote.Body != null)
                {
                    UnityEngine.Object.Destroy(remote.Body.gameObject);
                }
                if (avatar != null)
                {
                    UnityEngine.Object.Destroy(avatar);
                }
                remote.Body = null;
            }
        }

        /// <summary>Fallback when playerPrefab can't be read: a copy of our own player without
        /// its audio listeners and with its cameras off.</summary>
        private static GameObject CloneLocalPlayer()
        {
            // Audio listeners are destroyed and cameras switched off, so the copy neither hears
            // nor renders for the local player.
            CoopLog.Warn("MainGame.playerPrefab is missing; cloning the local player instead.");
            var clone = UnityEngine.Object.Instantiate(MainGame.PlayerController.gameObject);
            foreach (var listener in clone.GetComponentsInChildren<AudioListener>(true))
            {
                UnityEngine.Object.Destroy(listener);
            }
            foreach (var cam in clone.GetComponentsInChildren<Camera>(true))
            {
                cam.enabled = false;
            }
            return clone;
        }

        /// <summary>Switch off a puppet's colliders, its RVO agents, its interaction component
        /// and a wisp that is its own child.</summary>
        private static void DisableGameplayParts(GameObject avatar, PlayerController controller)
        {
            // Colliders and interaction are switched off on the puppet; RVO components are found
            // by type name prefix.
            foreach (var col in avatar.GetComponentsInChildren<Collider>(true))
            {
                col.enabled = false;
            }
            foreach (var behaviour in avatar.GetComponentsInChildren<Behaviour>(true))
            {
                if (behaviour != null && behaviour.GetType().Name.StartsWith("RVO"))
                {
                    behaviour.enabled = false;
                }
            }
            if (controller != null)
            {
                if (controller.PlayerInteractionComponent != null)
                {
                    controller.PlayerInteractionComponent.enabled = false;
                }
                try
                {
                    // A wisp is hidden only when it lives under the puppet's own transform.
                    var wisp = controller.WispController;
                    if (wisp != null && wisp.transform.IsChildOf(avatar.transform))
                    {
                        wisp.gameObject.SetActive(false);
                    }
                }
                catch { }
            }
        }

        /// <summary>The last animator trigger noted for the host's character.</summary>
        public static string LastHostTrigger { get; private set; }
        /// <summary>Unscaled time at which the trigger above was noted.</summary>
        public static float LastHostTriggerAt { get; private set; }

        /// <summary>
        /// forceRenderingOff stops a renderer drawing while its object and components stay active,
        /// so a hidden puppet keeps running.
        /// </summary>
        private static void SetDrawn(RemotePlayer remote, bool drawn)
        {
            if (remote.Body == null)
            {
                return;
            }
            foreach (var r in remote.Body.GetComponentsInChildren<Renderer>(true))
            {
                if (r != null)
                {
                    r.forceRenderingOff = !drawn;
                }
            }
        }

        /// <summary>Ignore collisions between a puppet's and our own body's non-trigger colliders.</summary>
        private static void IgnoreCollisions(RemotePlayer remote)
        {
            // Every non-trigger collider pair between our body and the puppet is told to ignore
            // each other: n of ours and m of theirs make n times m calls.
            var ourBody = MainGame.PlayerController?.PhysicalBody;
            if (ourBody == null || remote?.Body == null)
            {
                return;
            }
            var ours = ourBody.GetComponentsInChildren<Collider>(true).Where(c => c != null && !c.isTrigger).ToList();
            var theirs = remote.Body.GetComponentsInChildren<Collider>(true).Where(c => c != null && !c.isTrigger).ToList();
            foreach (var a in ours)
            {
                foreach (var b in theirs)
                {
                    Physics.IgnoreCollision(a, b, true);
                }
            }
        }

        /// <summary>
        /// Unscaled time of the next scheduled look refresh; -1 means none is scheduled.
        /// </summary>
        private static float refreshLooksAt = -1f;
        /// <summary>Put every spawned puppet's outfit on again.</summary>
        public static void RefreshOtherLooks()
        {
            // Each puppet is refreshed on its own, so one failure does not stop the others.
            foreach (var remote in remotes.Values)
            {
                if (remote.IsSpawned)
                {
                    try { ApplySkin(remote, refresh: true); }
                    catch (Exception e) { CoopLog.Debug($"Refreshing {remote.Label}'s look failed: {e.Message}"); }
                }
            }
        }

        private static void TickLookRefresh()
        {
            // Fires once: the time is cleared before the refresh runs.
            if (refreshLooksAt > 0f && Time.unscaledTime >= refreshLooksAt)
            {
                refreshLooksAt = -1f;
                RefreshOtherLooks();
                // Our body may have changed with the area: ignore the collisions again.
                foreach (var r in remotes.Values)
                {
                    IgnoreCollisions(r);
                }
                CoopLog.Debug("Re-applied the others' looks after changing area.");
            }
        }

        /// <summary>Remember a trigger played on the host's character and when it came.</summary>
        public static void NoteHostTrigger(string trigger)
        {
            // Spawn reads these two values to replay the host's last trigger on a new puppet of
            // the host.
            LastHostTrigger = trigger;
            LastHostTriggerAt = Time.unscaledTime;
        }

        public static PlayerCustomizationData CustomizationOf(RemotePlayer remote)
        {
            // Null when there are no bytes or they fail to deserialize.
            if (remote?.Customization == null)
            {
                return null;
            }
            try { return SafeOdin.Deserialize<PlayerCustomizationData>(remote.Customization); }
            catch { return null; }
        }

        /// <summary>Put a customization and the armor described by a gear byte on a character
        /// view.</summary>
        public static void ApplyLookAndArmor(PlayerView view, PlayerCustomizationData customization, byte gear)
        {
            // Does the same as ApplyLook, then puts the armor described by the gear byte on top.
            if (view == null || customization == null)
            {
                return;
            }
            var preset = PlayerSkinHelper.GetPresetForCustomizationData(customization);
            view.SetPlayerPreset(preset);
            view.PlayerAnimation.ApplyPlayerColors(PaletteFor(customization, preset).palette,
                PlayerSkinHelper.CharacterCustomizationData.affectedPartTypes, preset);
            ApplyArmorLook(view, gear, preset);
        }

        /// <summary>Put our own armor view back as our controller's state says, or reset the
        /// armor layers when it is off.</summary>
        public static void RestoreOwnArmor(PlayerController controller)
        {
            // With the armor view on, it is set again with the stored helmet flag; with it off,
            // only the armor layers are reset.
            if (controller == null)
            {
                return;
            }
            if (ArmorViewField(controller))
            {
                controller.SetArmorView(true, null, ArmorHelmetField(controller));
            }
            else
            {
                controller.View?.PlayerAnimation?.ResetArmorLayers();
            }
        }

        /// <summary>
        /// One palette per customization element, chosen by that element's color index in the
        /// customization and by the preset's part id for the same type, then combined against the
        /// source palette.
        /// </summary>
        public static ColorReplacePalette PaletteFor(PlayerCustomizationData customization, SkinPresetGK2 preset)
        {
            var data = PlayerSkinHelper.CharacterCustomizationData;
            var palettes = new List<Texture2D>();
            for (int i = 0; i < data.customizationElements.Count; i++)
            {
                var e = data.customizationElements[i];
                var type = e.playerColorCustomizationType;
                palettes.Add(e.GetPaletteByIndex(
                    customization.GetColorCustomizationIndexByType(type), preset.GetSkinPresetPartId(type)));
            }
            return PaletteReplaceHelper.CombinePalettes(palettes, data.sourcePalette);
        }

        /// <summary>Put a customization on a character view: preset first, then the palettes on
        /// the parts the game's own skin helper colorizes.</summary>
        public static void ApplyLook(PlayerView view, PlayerCustomizationData customization)
        {
            // Preset first, then colors for the affected part types; a null view or customization
            // does nothing.
            if (view == null || customization == null)
            {
                return;
            }
            var preset = PlayerSkinHelper.GetPresetForCustomizationData(customization);
            view.SetPlayerPreset(preset);
            view.PlayerAnimation.ApplyPlayerColors(PaletteFor(customization, preset).palette,
                PlayerSkinHelper.CharacterCustomizationData.affectedPartTypes, preset);
        }

        /// <summary>Put the armor of a gear byte on a character view. With the helmet the
        /// game's armor preset is used whole; without it, the armor's body and arms are combined
        /// with the wearer's head, hair and beard and only body and arms get the armor palette.
        /// The armor layers follow.</summary>
        private static void ApplyArmorLook(PlayerView view, byte gear, SkinPresetGK2 own)
        {
            // Bit 1 clear means no armor: only the armor layers are reset and the preset set just
            // before stays.
            try
            {
                if ((gear & 1) == 0)
                {
                    view.PlayerAnimation.ResetArmorLayers();
                    return;
                }
                bool helmet = (gear & 2) != 0;
                // The armor number lives in the high four bits; e.g. gear 55 gives (55 >> 4) & 15
                // = 3.
                int armor = (gear >> 4) & 0xF;
                SkinPresetGK2 skin;
                if (helmet)
                {
                    // Object.Instantiate clones the armor preset asset, so the view gets its own
                    // copy.
                    skin = UnityEngine.Object.Instantiate(PlayerSkinHelper.ArmorPreset);
                }
                else
                {
                    skin = ScriptableObject.CreateInstance<SkinPresetGK2>();
                    skin.isPlayerPreset = true;
                    skin.body = (SkinPresetPartGK2)CopyPartMethod.Invoke(null, new object[] { PlayerSkinHelper.ArmorPreset.body });
                    skin.arms = (SkinPresetPartGK2)CopyPartMethod.Invoke(null, new object[] { PlayerSkinHelper.ArmorPreset.arms });
                    skin.head = (SkinPresetPartGK2)CopyPartMethod.Invoke(null, new object[] { own.head });
                    skin.hairstyle = (SkinPresetPartGK2)CopyPartMethod.Invoke(null, new object[] { own.hairstyle });
                    skin.beard = (SkinPresetPartGK2)CopyPartMethod.Invoke(null, new object[] { own.beard });
                }
                view.SetPlayerPreset(skin);
                var data = PlayerSkinHelper.CharacterCustomizationData.armorPresetData;
                // With the helmet every armor part type is recolored; without it only body and
                // arms, so the wearer's head, hair and beard keep their own colors.
                var types = helmet
                    ? data.affectedPartTypes
                    : data.affectedPartTypes.FindAll(t => t == CustomizablePartType.Body || t == CustomizablePartType.Arms);
                view.PlayerAnimation.ApplyPlayerColors(data.GetColorReplacePalette(armor).palette, types, skin);
                ApplyArmorLayers(view, gear);
            }
            catch (Exception e)
            {
                CoopLog.Debug($"Showing armor on a player's character failed: {e.Message}");
            }
        }

        /// <summary>Reset the armor layers, then weight the one the gear byte calls for: one
        /// layer without the helmet, and with it one each for a melee weapon, a ranged weapon or
        /// no weapon.</summary>
        private static void ApplyArmorLayers(PlayerView view, byte gear)
        {
            try
            {
                // Every armor layer is reset first, so at most one is weighted afterwards.
                view.PlayerAnimation.ResetArmorLayers();
                if ((gear & 1) == 0)
                {
                    return;
                }
                // Without the helmet the standard armor layer is used whatever weapon is drawn.
                // With it: melee gives ArmorArmsWeapon, ranged ArmorArmsWeaponRanged, none
                // ArmorRobe.
                var armor = AnimationComponent.Layers.ArmorStandard;
                if ((gear & 2) != 0)
                {
                    armor = (gear & 4) != 0 ? AnimationComponent.Layers.ArmorArmsWeapon
                          : (gear & 8) != 0 ? AnimationComponent.Layers.ArmorArmsWeaponRanged
                          : AnimationComponent.Layers.ArmorRobe;
                }
                view.PlayerAnimation.SetLayerWeight(armor, 1f);
            }
            catch (Exception e)
            {
                CoopLog.Debug($"Showing a player's armor layer failed: {e.Message}");
            }
        }

        private static void ApplySkin(RemotePlayer remote, bool refresh)
        {
            try
            {
                PlayerCustomizationData cust = null;
                if (remote.Customization != null)
                {
                    // The outfit bytes are deserialized again on every call.
                    cust = SafeOdin.Deserialize<PlayerCustomizationData>(remote.Customization);
                }
                // Our own outfit stands in until theirs arrives.
                cust = cust ?? MainGame.PlayerController.PlayerData.customization;
                if (cust == null)
                {
                    return;
                }
                // Same order as ApplyLook, then armor on top.
                var view = remote.Body.PlayerView;
                var preset = PlayerSkinHelper.GetPresetForCustomizationData(cust);
                view.SetPlayerPreset(preset);
                view.PlayerAnimation.ApplyPlayerColors(PaletteFor(cust, preset).palette,
                    PlayerSkinHelper.CharacterCustomizationData.affectedPartTypes, preset);
                ApplyArmorLook(view, remote.Gear, preset);
                // Eye blinking is on without armor or without the helmet.
                view.PlayerAnimation.EyesBlinkingMultiflag.UpdateFlag(
                    PlayerAnimation.EyesBlinkingReason.Armor, (remote.Gear & 1) == 0 || (remote.Gear & 2) == 0);
                // Markers cleared so UpdateAvatar sets animation state and facing again after the
                // preset change.
                remote.AppliedAnim = -1;
                remote.AppliedDirection = Vector2.zero;
                // On a refresh of a visible puppet, show its carried items again.
                if (refresh && remote.Visible)
                {
                    ApplyCarry(remote);
                }
                CoopLog.Debug($"Applied outfit to {remote.Label} ({(remote.Customization != null ? "theirs" : "ours as placeholder")}).");
            }
            catch (Exception e)
            {
                CoopLog.Error($"Applying {remote.Label}'s outfit failed", e);
            }
        }

        /// <summary>Drop one player's avatar (they left); the next message from them is a first contact again.</summary>
        public static void Remove(ulong clientId)
        {
            // The entry is removed before the avatar is destroyed; a later message from the same
            // id creates a new entry through GetOrCreate.
            if (remotes.TryGetValue(clientId, out var remote))
            {
                remotes.Remove(clientId);
                DestroyAvatar(remote);
                CoopLog.Info($"Removed {remote.Label}.");
            }
        }

        public static void Clear()
        {
            // Besides the puppets, the send snapshot is reset: lastSentTime 0 makes the next state
            // go out at once, and a null lastSentScene makes it count as a scene change.
            foreach (var remote in remotes.Values)
            {
                DestroyAvatar(remote);
            }
            remotes.Clear();
            lastCarrySignature = "";
            lastLook = null;
            lastSentScene = null;
            lastSentAnim = -1;
            lastSentTime = 0f;
        }

        /// <summary>Destroy a puppet's wisp and character.</summary>
        private static void DestroyAvatar(RemotePlayer remote)
        {
            // The wisp copy goes first; a remote without a body has nothing more to destroy.
            if (remote.Wisp != null)
            {
                UnityEngine.Object.Destroy(remote.Wisp);
                remote.Wisp = null;
            }
            if (remote.Body == null)
            {
                return;
            }
            // TroopSync is told before the body is destroyed.
            TroopSync.OnCopyGone(remote);
            try
            {
                remote.Body.PlayerView.UnPrepareFromGame();
            }
            catch { }
            // Our controller's event is unhooked before the puppet is destroyed.
            ForgetInteractionHandler(remote.Controller);
            UnityEngine.Object.Destroy(remote.Body.gameObject);
            remote.Body = null;
        }

        /// <summary>Unhook a puppet's interaction handler from our controller's
        /// OnControlStateChanged.</summary>
        private static void ForgetInteractionHandler(PlayerController controller)
        {
            // Delegate removal matches target and method, so a new delegate for the same handler
            // and method removes that subscription if there is one.
            var handler = controller != null ? controller.PlayerInteractionComponent : null;
            var pc = MainGame.PlayerController;
            if (handler == null || pc == null)
            {
                return;
            }
            try
            {
                var method = System.Delegate.CreateDelegate(typeof(Action), handler, "OnPlayerControlStateChanged") as Action;
                pc.OnControlStateChanged -= method;
            }
            catch (Exception e)
            {
                CoopLog.Warn($"Couldn't unhook a puppet's interaction handler: {e.Message}");
            }
        }

        #endregion

        #region rendering

        /// <summary>Name tags are hidden out of the world, behind a modal window, while we sleep
        /// or while the screen is covered.</summary>
        public static bool NameTagsHidden
            => !LocalInWorld || LazyWindowsStackController.HasAnyModalWindowOpened || IsLocalAsleep()
               || ScreenCovered();

        /// <summary>A fade, the sleep fade or a cinematic covers the screen.</summary>
        private static bool ScreenCovered()
        {
            try
            {
                // Any exception while asking the UI falls through to the story's cinematic flag.
                var fade = LazyUI.Get<UIFade>();
                if (fade != null && fade.IsFadeShowing)
                {
                    return true;
                }
                var sleepFade = LazyUI.Get<UISleepFade>();
                if (sleepFade != null && sleepFade.IsFadeShowing)
                {
                    return true;
                }
                var cinematic = LazyUI.Get<UICinematic>();
                if (cinematic != null && cinematic.gameObject.activeSelf)
                {
                    return true;
                }
            }
            catch { }
            return StorySync.CinematicPlaying;
        }

        public static void DrawNameTags(GUIStyle style)
        {
            // Same conditions as NameTagsHidden.
            if (!LocalInWorld || LazyWindowsStackController.HasAnyModalWindowOpened || IsLocalAsleep() || ScreenCovered())
            {
                return;
            }
            foreach (var remote in remotes.Values)
            {
                if (!remote.IsSpawned || !remote.Visible)
                {
                    continue;
                }
                try
                {
                    // Tags sit at the controller's bubble point, or 2 units above the body without
                    // one.
                    var anchor = remote.Controller != null ? remote.Controller.BubblePoint : null;
                    var point = CameraSystem.WorldToScreenPoint(
                        anchor != null ? anchor.position : remote.Body.transform.position + Vector3.up * 2f);
                    // A point with z at or below zero lies behind the camera and gets no tag.
                    if (point.z <= 0f)
                    {
                        continue;
                    }
                    // The y coordinate is flipped with Screen.height because GUI coordinates count
                    // from the top; the 180 by 22 label is centred horizontally and raised 28
                    // pixels.
                    GUI.Label(new Rect(point.x - 90f, Screen.height - point.y - 28f, 180f, 22f), remote.Label, style);
                }
                catch { }
            }
        }

        /// <summary>Our character sleeps or is going into or out of sleep.</summary>
        private static bool IsLocalAsleep()
        {
            // True while sleeping and during the move into or out of sleep.
            var energy = MainGame.PlayerController?.PlayerData?.energySystem;
            return energy != null && (energy.IsSleeping || energy.IsInTransitionBetweenSleep);
        }

        #endregion

        /// <summary>
        /// Debug text for each remote: name and id, target and actual position, scene, visibility,
        /// animation state, seconds since the last state (-1 before any) and last sequence number.
        /// </summary>
        public static string Describe()
        {
            if (remotes.Count == 0)
            {
                return "no remote players";
            }
            return string.Join(" | ", remotes.Values.Select(r =>
                $"{r.Label}#{r.ClientId} target={r.Target} " +
                $"actual={(r.IsSpawned ? r.Body.transform.position.ToString() : "unspawned")} " +
                $"scene='{r.Scene}' visible={r.Visible} anim={(AnimationState)r.Anim} " +
                $"age={(r.HasState ? Time.unscaledTime - r.LastStateTime : -1):0.0}s seq={r.LastSeq}"));
        }
    }
}
