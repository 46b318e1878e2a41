/*
 * Runs both ends of watching the host's scripted scenes: the host broadcasts a director packet and
 * its screen and story effects, and the guest replays them while moving, freezing and dressing its
 * own character to stand in. Tick is the per-frame entry. On the host it only sends director
 * packets; on a client in the world it runs camera snapping, the join fix, the placement guard and
 * fall checks before stepping a phase machine (Off, Arriving, Active, Returning). OnDirector
 * writes the host's focus, wisp and preset into shared static fields that TickActive, DriveWisp
 * and DriveCamera read every frame. Restore undoes what EnterActive took over and then either
 * sends the character back or leaves it with the host.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GK2.FlowCanvasNodes;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop;

/// <summary>
/// Cooperative play for the host's scripted scenes (cutscenes, the prologue, story moves). While a
/// host scene runs, the guest's character stands in for the host: controls off, body held kinematic
/// and moved onto the host's position with the host's animation, facing, outfit and carried items;
/// the wisp and the camera follow the host's. The host sends its camera focus, wisp and light preset,
/// and its screen and story effects, which the guest replays.
///
/// When the scene ends, the guest gets its own look, position and control back — or stays with the
/// host where the scene took them.
/// </summary>
internal static class StandIn
{
    /// <summary>
    /// Op codes on the "GK2Coop.Director" channel. OpDirector alone carries the director layout;
    /// every other op carries a text, three floats and an int. OpFade to OpShake hold the same
    /// values as FadeEffect to ShakeEffect, so either name reaches the same switch branch.
    /// </summary>
    private const byte OpDirector = 1;
    private const byte OpFade = 2;
    private const byte OpCameraAnim = 3;
    private const byte OpPostProcess = 4;
    private const byte OpLightOverride = 5;
    private const byte OpShake = 6;

    /// <summary>
    /// OnDirector treats every code from SoundEffect (7) upward as a story effect for
    /// ApplyStoryEffect, and the lower codes as screen effects for ApplyEffect. The numeric value
    /// of a new code therefore decides which path replays it.
    /// </summary>
    public const byte FadeEffect = 2;
    public const byte CameraAnimEffect = 3;
    public const byte PostProcessEffect = 4;
    public const byte LightOverrideEffect = 5;
    public const byte ShakeEffect = 6;
    public const byte SoundEffect = 7;
    public const byte PlaylistEffect = 8;
    public const byte FxEffect = 9;
    public const byte HudEffect = 10;
    public const byte GdPointEffect = 11;
    public const byte NoticeEffect = 12;
    public const byte TutorialEffect = 13;
    public const byte ArrowEffect = 14;
    public const byte CinematicEffect = 15;
    public const byte SleepFadeEffect = 16;
    public const byte TextFadeEffect = 17;
    public const byte EndGameEffect = 18;

    /// <summary>Separates the lines of a text screen.</summary>
    public const char TextSeparator = '\u001F';

    /// <summary>
    /// EndGrace is how many seconds after RequestEnd (or after a travel while an end is pending)
    /// Tick waits before it asks HostIsReallyFree. RejoinWindow is how many seconds after Restore
    /// WorthPullingIn still pulls us into a new host scene, whatever the distance.
    /// </summary>
    private const float EndGrace = 2.5f;
    private const float RejoinWindow = 10f;

    /// <summary>
    /// Arriving: a teleport toward the host's scene is running. Active: the scene is shown.
    /// Returning: after the scene we teleport back to savedScene, and Tick goes to Off when we
    /// arrive or after 30 s.
    /// </summary>
    private enum Phase { Off, Arriving, Active, Returning }
    private static Phase phase = Phase.Off;
    /// <summary>
    /// Set by SetPhase and by TickJoinFix; the 30-second timeouts of Arriving, Returning and the
    /// join arrival all count from it.
    /// </summary>
    private static float phaseSince;

    // ---- the host's director ---------------------------------------------

    // Director (host -> guest): the camera's focus, the wisp and the light preset; while we stand in,
    // they're applied.
    public static bool ApplyingRemote;
    /// <summary>
    /// Host side: unscaled time of the next director send.
    /// </summary>
    private static float nextDirector;
    /// <summary>
    /// Set by the first director packet and cleared only by Reset. Until it is set, DriveWisp,
    /// DriveCamera and the in-place camera pan ignore the host's focus and wisp, and a fresh join
    /// keeps waiting for it.
    /// </summary>
    private static bool haveDirector;
    private static Vector3 hostFocus;
    private static bool hostWispActive;
    private static Vector3 hostWispPosition;
    private static WispType hostWispType;
    /// <summary>
    /// The host's time-of-day preset name from the last director packet; empty means none received
    /// yet, and TickActive then leaves our preset alone.
    /// </summary>
    private static string hostPreset = "";
    /// <summary>
    /// Path points with this tag are never recorded by NotePathPoint, so SendPathPoints never
    /// replays them to a late joiner.
    /// </summary>
    private const string OwnPathPointTag = "mist_wall_disable_zone";
    /// <summary>
    /// Host side: the last enabled state per path point id. A later switch of the same id
    /// overwrites the earlier one, so a joiner gets one message per id with the final state.
    /// </summary>
    private static readonly Dictionary<string, bool> switchedPathPoints = new();
    /// <summary>
    /// Host-side copy of what its own screen shows, kept by RememberScreen and sent by
    /// OnPartnerStandingIn. screenSleepFade is -1 when no sleep screen is up, else the sleep
    /// animation type.
    /// </summary>
    private static bool screenFaded;
    private static bool screenHudHidden;
    private static bool screenCinematic;
    private static string screenPostProcess = "";
    private static string screenLight = "";
    private static float screenLightIntensity;
    private static int screenSleepFade = -1;
    /// <summary>
    /// Client side: scene id to the last preset the host had there, filled from director packets
    /// and read by PresetFor when the host is elsewhere.
    /// </summary>
    private static readonly Dictionary<string, string> hostPresetIn = new();
    /// <summary>
    /// The scene TickArriving waits for; set by GoToHost and by a story travel in TickActive.
    /// </summary>
    private static string arrivingScene;

    // Screen effects that arrived before we were standing in, applied once we are.
    private static readonly Dictionary<byte, HeldEffect> heldScreen = new();
    /// <summary>
    /// Set whenever a remote effect is applied. ClearEffects does nothing unless it is set, so a
    /// scene that sent no effects leaves our screen as it was.
    /// </summary>
    private static bool effectsUsed;

    // ---- joining a running scene -------------------------------------

    private static string savedScene;

    /// <summary>
    /// Captured by Begin and used by Restore to send us back. TickArenaExit can rewrite them so the
    /// return goes outside a finished fight's arena.
    /// </summary>
    private static Vector3 savedPosition;
    private static Vector2 savedDirection;
    private static string savedPreset;
    /// <summary>
    /// True when Begin found we had a spot of our own and were in another scene or more than
    /// FetchedDistance (25 m) from the host. ShouldReturn returns false unless it is set.
    /// </summary>
    private static bool fetched;
    private static string startHostScene;
    private const float FetchedDistance = 25f;
    /// <summary>
    /// The rigidbody's kinematic flag before FreezeBody froze it, put back on unfreeze.
    /// </summary>
    private static bool savedKinematic;
    /// <summary>
    /// The wisp's own active flag, type and kinematic flag saved by TakeWisp and put back by
    /// ReleaseWisp.
    /// </summary>
    private static bool savedWispActive;
    private static WispType savedWispType;
    private static bool savedWispKinematic;

    // ---- end of the scene --------------------------------------------

    private static bool bodyFrozen;
    private static bool wispTaken;
    private static float endAt = -1f;
    /// <summary>
    /// Where the host stood when the end was requested (or where a story travel lands).
    /// HostIsReallyFree measures how far the host has walked from it.
    /// </summary>
    private static Vector3 hostSpotAtEnd;

    // What we show of the host's character.
    private static bool lookApplied;
    /// <summary>
    /// The gear byte we dressed in; TickActive dresses us again when the host's gear differs from
    /// it.
    /// </summary>
    private static byte appliedHostGear;
    /// <summary>
    /// -1 forces the next host animation to be applied. animAppliedAt limits how often TickActive
    /// re-applies a state that has drifted.
    /// </summary>
    private static int appliedAnim = -1;
    private static float animAppliedAt;

    // When we last went back home, to notice that walking off cut us loose.
    private static float lastReturnAt = -100f;
    /// <summary>
    /// Last facing copied from the host; TickActive only writes a new one when it changes.
    /// </summary>
    private static Vector2 appliedDirection;
    /// <summary>
    /// Base64 of the host's carried-item bytes last shown, or null when nothing was applied;
    /// Restore only refreshes our overhead items when it is not null.
    /// </summary>
    private static string appliedCarry;
    /// <summary>
    /// Only the sign of this is used: DriveWisp mirrors our wisp's x scale to match.
    /// </summary>
    private static float hostWispScale = 1f;

    // When our character started being about on its own.
    private static float offSpotSince = -1f;

    /// <summary>
    /// The scene the host's world put us in (NoteJoinSpot), which a fresh join replaces with the
    /// host's current scene.
    /// </summary>
    private static string joinScene;

    /// <summary>
    /// Waiting for host state or director data before the join teleport; TickJoinFix clears it and
    /// sets joinArriving.
    /// </summary>
    private static bool joinFixPending;

    // We're on our way to the host's scene: controls off, everything else running, so the scene there
    // gets built and initialized properly before we enter it.
    private static bool joinArriving;

    /// <summary>
    /// Where the join teleport aims; TickJoinFix adds a small offset so we don't land on the host.
    /// </summary>
    private static Vector3 joinPosition;

    // Deadline for the host's state before the join fix moves on anyway.
    private static float joinDeadline;

    /// <summary>
    /// Counts the teleports this class starts; only read by Describe and zeroed by Reset.
    /// </summary>
    public static int Teleports;

    // Near the host's scene, there's no need to take the guest anywhere: the scene is watched from
    // where our character stands, without dressing it as the host.
    private static bool inPlace;

    // How close the host must be for the stand-in to stay in our room rather than go to where they are.
    private const float InPlaceRange = 25f;
    /// <summary>
    /// Larger than InPlaceRange on purpose: in-place watching begins within 25 m and only ends
    /// beyond 30 m, so a host hovering near 25 m doesn't flip the mode each frame.
    /// </summary>
    private const float LeavePlaceRange = 30f;

    // ---- our character's last resting spot ---------------------------
    private static bool joinOwnSpot;

    /// <summary>
    /// Set by AfterJoinLoad for a player new to the save: TickJoinFix then waits for the host's
    /// live state and aims at the host, not at joinScene.
    /// </summary>
    private static bool joinToHost;
    /// <summary>
    /// True while the black screen is ours (from BlackOut) rather than the host's; EndBlackOut and
    /// ApplyHeldScreen clear it.
    /// </summary>
    private static bool blackedOut;

    public static bool WantsBlackOut;

    // Where our character was when it started being about on its own.
    private static Vector3 offSpot;
    /// <summary>
    /// Set only by ComeTo moves we asked for (backIfFall). TickGuard sends us back here if that
    /// move drops us through the floor; null means no way back is kept.
    /// </summary>
    private static string cameFromScene;
    private static Vector3 cameFromSpot;
    private static string cameFromPreset;

    // The host leaving a fight's arena: the place the host was in and where they went.
    private static string exitScene;

    /// <summary>
    /// The host's arena, where the host went, and a deadline of 10 s after LeaveArena; -1 means no
    /// arena exit is pending. ArenaMargin widens the bounds on x and z.
    /// </summary>
    private static Bounds exitArena;
    private static string exitToScene;
    private static Vector3 exitTo;
    private static string exitPreset;
    private static float exitUntil = -1f;
    private const float ArenaMargin = 2f;

    // After the guest is placed somewhere, they're watched for a while for falling out of the world.
    private static string guardScene;
    /// <summary>
    /// The spot and scene GuardPlacement last watched, whether that spot is preferred over the
    /// host's, and when the watch ends (-1 when off).
    /// </summary>
    private static Vector3 guardSpot;
    private static bool guardPrefersSpot;
    private static float guardUntil = -1f;
    private const float GuardSeconds = 6f;
    private const float GuardDrop = 3f; // metres below the guard spot that counts as a fall
    private const float FallDrop = 25f; // metres below the last standing spot (or the host) that counts as a fall

    // ---- falling out of the world ------------------------------------
    private static string safeScene;
    /// <summary>
    /// The last place TickFall found us on a floor, and in which scene; the fall rescue and
    /// TryGetSafeSpot use it.
    /// </summary>
    private static Vector3 safeSpot;
    /// <summary>
    /// TickFall runs at most every 0.5 s; lastRescue lets a second fall within 30 s go beside the
    /// host instead.
    /// </summary>
    private static float nextFallCheck;
    private static float lastRescue = -100f;

    // ---- the camera ----------------------------------------------------
    private static Transform cameraProxy;
    /// <summary>
    /// True while the camera follows cameraProxy. PanSeconds is the duration of the in-place pan
    /// onto the host's focus.
    /// </summary>
    private static bool cameraTaken;
    private const float PanSeconds = 0.5f;

    /// <summary>
    /// The camera's target before we took it, or null when it already was the proxy; ReleaseCamera
    /// falls back to our view then.
    /// </summary>
    private static Transform savedCameraTarget;
    /// <summary>
    /// The in-place pan's completion flag and start time; CameraReady waits on them for at most 1
    /// s.
    /// </summary>
    private static bool panDone;
    private static float panStartedAt;
    private static bool cameraReturning;
    private static float cameraReturnSince;

    /// <summary>
    /// ReleaseCamera glides back only within 15 m of the landing spot. FollowAfterScene is how far
    /// the host may be after a scene before Restore puts us beside them.
    /// </summary>
    private const float GlideBackDistance = 15f;
    private const float FollowAfterScene = 12f;
    /// <summary>
    /// For snapFrames frames after an instant release, TickCameraSnap points the camera at snapTo
    /// again.
    /// </summary>
    private static Transform snapTo;
    private static int snapFrames;
    /// <summary>
    /// Seconds after the end request that HostIsReallyFree waits when the host hasn't walked off.
    /// </summary>
    private const float FreeAfter = 5f;

    // How long the host's end waits when the scene left us away from our own scene, and the longest a
    // locked host keeps us.
    private const float FreeAfterFetched = 10f;
    /// <summary>
    /// A movement-locked host holds the end for up to 600 s from the end request; then the usual
    /// rules apply.
    /// </summary>
    private const float LockedHoldMax = 600f;
    /// <summary>
    /// When the current end was requested (or pushed back by OnTravel); HostIsReallyFree counts
    /// from here.
    /// </summary>
    private static float endRequestedAt;

    /// <summary>
    /// Which host story effects are still on our screen; ClearStoryEffects takes down only those
    /// that are set.
    /// </summary>
    private static bool cinematicShown, hudHidden, musicChanged;
    private static bool sleepFadeShown;

    /// <summary>
    /// Private game members reached through HarmonyLib's AccessTools. FieldRefAccess gives a
    /// delegate that reads a field on an instance; the MethodInfo and FieldInfo handles are
    /// null-checked where they are used.
    /// </summary>
    private static readonly AccessTools.FieldRef<WispController, WispType> WispTypeField =
        AccessTools.FieldRefAccess<WispController, WispType>("wispType");
    private static readonly MethodInfo RefreshOverheadMethod =
        AccessTools.Method(typeof(PlayerData), "RefreshOverheadVisuals");
    private static readonly FieldInfo CameraStateField =
        AccessTools.Field(typeof(CameraController), "currentState");
    private static readonly AccessTools.FieldRef<CameraController, Transform> DollyField =
        AccessTools.FieldRefAccess<CameraController, Transform>("dollyTarget");
    private static readonly AccessTools.FieldRef<UISleepFade, UnityEngine.UI.Image> SleepHairField =
        AccessTools.FieldRefAccess<UISleepFade, UnityEngine.UI.Image>("hrs");
    private static readonly AccessTools.FieldRef<UISleepFade, UnityEngine.UI.Image> SleepBeardField =
        AccessTools.FieldRefAccess<UISleepFade, UnityEngine.UI.Image>("brd");
    private static readonly MethodInfo SleepSkinPartMethod =
        AccessTools.Method(typeof(UISleepFade), "ApplySkinPart");

    /// <summary>
    /// Back to nothing: our character is restored if we were standing in, and every bit of state is cleared.
    /// </summary>
    public static void Reset()
    {
        exitUntil = -1f;
        switchedPathPoints.Clear();
        // Restore runs while saved state is still in place, with returnToSpot false so a reset
        // never starts a teleport back.
        if (Engaged)
        {
            try { Restore(returnToSpot: false); }
            catch (Exception ex) { CoopLog.Error("Restoring our character after standing in failed", ex); }
        }
        phase = Phase.Off;
        endAt = -1f;
        lastReturnAt = -100f;
        haveDirector = false;
        hostPreset = "";
        joinScene = null;
        joinFixPending = false;
        joinArriving = false;
        ApplyingRemote = false;
        Teleports = 0;
        safeScene = null;
        lastRescue = -100f;
        // The proxy is kept across scene loads by DontDestroyOnLoad, so it is destroyed here;
        // TakeCamera makes a new one when needed.
        if (cameraProxy != null)
        {
            UnityEngine.Object.Destroy(cameraProxy.gameObject);
            cameraProxy = null;
        }
    }

    /// <summary>
    /// Order matters. Camera snapping, the join fix and the fall guard run first. While a join is
    /// pending or arriving, the arena exit and the phase machine are skipped so nothing else moves
    /// the character. TickFall only runs with the phase Off, because standing in keeps the body
    /// kinematic. After the phase step, a pending end is checked.
    /// </summary>
    public static void Tick()
    {
        if (CoopSession.Role == CoopRole.Host)
        {
            TickDirector();
            return;
        }
        if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld) return;

        TickCameraReturn();
        TickCameraSnap();
        TickJoinFix();
        TickGuard();
        if (phase == Phase.Off && !joinFixPending && !joinArriving) TickFall();
        // The black screen of a fetch is lifted only once no join is running, we're not standing
        // in and no host scene is being watched.
        if (blackedOut && !joinFixPending && !joinArriving && phase == Phase.Off && !StorySync.Watching)
            EndBlackOut();
        if (joinFixPending || joinArriving) return;

        TickArenaExit();
        switch (phase)
        {
            case Phase.Off:
                NoteOwnSpot();
                if (Enabled && StorySync.Watching && !StorySync.EndingWatch && !IsTeleporting() && WorthPullingIn())
                    Begin();
                break;
            case Phase.Arriving:
                TickArriving();
                break;
            case Phase.Active:
                TickActive();
                break;
            case Phase.Returning:
                // Returning ends once we're back in savedScene, or after 30 s even if that travel
                // failed, and then the watch is finished.
                if (!IsTeleporting()
                    && (MainGame.PlayerData.currentGameSceneId == savedScene
                        || UnityEngine.Time.unscaledTime - phaseSince > 30f))
                {
                    SetPhase(Phase.Off);
                    StorySync.FinishWatch("returned after the scene");
                }
                break;
        }

        // endAt is cleared before Restore so the same end can't run twice. It only fires while
        // Arriving or Active; Restore then decides between returning and staying.
        if (endAt > 0f && UnityEngine.Time.unscaledTime >= endAt
            && (phase == Phase.Active || phase == Phase.Arriving)
            && !IsTeleporting() && HostIsReallyFree())
        {
            endAt = -1f;
            Restore(ShouldReturn());
        }
    }

    private static void SetPhase(Phase next)
    {
        if (phase != next) CoopLog.Info($"Stand-in: {phase} -> {next}.");
        phase = next;
        phaseSince = UnityEngine.Time.unscaledTime;
        if (next == Phase.Off) offSpotSince = -1f;
    }

    private static bool IsTeleporting()
    {
        // A running teleport shows as the Teleport control type being disabled; a missing
        // controller counts as not teleporting.
        PlayerController pc = MainGame.PlayerController;
        return pc != null && !pc.IsControlEnabledByType(TakenControlType.Teleport);
    }

    private static string ownPose;

    /// <summary>The trigger that takes our character out of a chained pose of the host's.</summary>
    private const string ChainsBreak = "mc_chained_transit_02";

    /// <summary>
    /// The host just told us to change rooms as part of an intro scene: follow right away.
    /// </summary>
    public static void TravelAlong(string scene, Vector3 position, string preset)
    {
        // While a teleport is already running, this request is dropped rather than queued.
        if (IsTeleporting()) return;
        CoopLog.Info($"The host is going to '{scene}' (the intro): going along.");
        Teleport(scene, position, preset);
    }

    /// <summary>Whether the camera is dollying, and the point it's on.</summary>
    private static bool Gliding(CameraController camera, out Vector3 point)
    {
        point = Vector3.zero;
        try
        {
            if (CameraStateField == null || CameraStateField.GetValue(camera)?.ToString() != "TrackingDolly")
                return false;
            Transform dolly = DollyField(camera);
            if (dolly == null) return false;
            point = dolly.position;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Nothing is sent while ApplyingRemote is set, so an effect being replayed from a remote
    /// source is not sent out again.
    /// </summary>
    private static bool HostSends =>
        CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients && CoopSession.IsInGame && !ApplyingRemote;

    /// <summary>The host sends where its camera looks, its wisp and its light preset.</summary>
    private static void TickDirector()
    {
        if (!HostSends || UnityEngine.Time.unscaledTime < nextDirector) return;
        // 20 packets a second while the host's story runs, 2 a second otherwise.
        nextDirector = UnityEngine.Time.unscaledTime + (StorySync.HostStoryActive ? 0.05f : 0.5f);
        PlayerController pc = MainGame.PlayerController;
        if (pc == null) return;

        // The focus starts at the host's view (or body), is replaced by the camera target when
        // there is one, and by the dolly point while the camera glides.
        Vector3 focus = pc.View != null ? pc.View.transform.position : pc.transform.position;
        try
        {
            CameraController camera = CameraSystem.Instance?.GetCameraController(CameraType.CameraTarget);
            Transform target = camera?.Target;
            if (target != null) focus = target.position;
            if (camera != null && Gliding(camera, out Vector3 glide)) focus = glide;
        }
        catch { }

        WispController wisp = pc.WispController;
        bool wispActive = wisp != null && wisp.gameObject.activeInHierarchy;
        // The write order must match OnDirector's reads: op, focus, wisp active byte, wisp
        // position, wisp x scale, wisp type, preset name. Unreliable sequenced delivery drops
        // stale packets; a newer one follows shortly.
        using (FastBufferWriter writer = CoopMessages.NewWriter())
        {
            FastBufferWriter w = writer;
            w.WriteValueSafe(OpDirector);
            CoopMessages.WriteVector3(ref w, focus);
            w.WriteValueSafe((byte)(wispActive ? 1 : 0));
            CoopMessages.WriteVector3(ref w, wisp != null ? wisp.transform.position : Vector3.zero);
            float scale = wisp != null ? wisp.transform.localScale.x : 1f;
            w.WriteValueSafe(scale);
            int wispType = wisp != null ? (int)WispTypeField(wisp) : 0;
            w.WriteValueSafe(wispType);
            CoopMessages.WriteString(ref w, EnvironmentEngine.Instance?.TimesOfDay?.name ?? "");
            CoopMessages.SendToReadyClients("GK2Coop.Director", w, NetworkDelivery.UnreliableSequenced, null);
        }
    }

    /// <summary>A screen or story effect on the host's side: remembered for late joiners and sent.</summary>
    public static void HostEffect(byte op, string text, float a = 0f, float b = 0f, float c = 0f, int kind = 0)
    {
        // The screen is remembered even with no ready clients, so a player who joins later still
        // gets the current state.
        if (CoopSession.Role == CoopRole.Host && !ApplyingRemote) RememberScreen(op, text, a, kind);
        if (!HostSends) return;
        SendEffect(null, op, text, a, b, c, kind);
    }

    /// <summary>
    /// onlyTo sends to one client (late joiners); null broadcasts to ready clients. Reliable
    /// sequenced delivery keeps effects in order and undropped, since each changes state.
    /// </summary>
    private static void SendEffect(ulong? onlyTo, byte op, string text, float a = 0f, float b = 0f, float c = 0f,
        int kind = 0)
    {
        using (FastBufferWriter writer = CoopMessages.NewWriter())
        {
            FastBufferWriter w = writer;
            w.WriteValueSafe(op);
            CoopMessages.WriteString(ref w, text ?? "");
            w.WriteValueSafe(a);
            w.WriteValueSafe(b);
            w.WriteValueSafe(c);
            w.WriteValueSafe(kind);
            if (onlyTo.HasValue)
            {
                CoopMessages.SendTo("GK2Coop.Director", onlyTo.Value, w, NetworkDelivery.ReliableSequenced);
                return;
            }
            CoopMessages.SendToReadyClients("GK2Coop.Director", w, NetworkDelivery.ReliableSequenced, null);
        }
    }

    /// <summary>The host's story switched a path point: remembered for players who join later.</summary>
    public static void NotePathPoint(GDPointData point, bool enabled)
    {
        // Only the host records; tagged points are left out.
        if (CoopSession.Role == CoopRole.Host && point.CustomTag != OwnPathPointTag)
            switchedPathPoints[point.Id] = enabled;
    }

    /// <summary>
    /// One reliable message per recorded point, kind 1 for enabled, 0 for disabled.
    /// </summary>
    public static void SendPathPoints(ulong clientId)
    {
        if (CoopSession.Role != CoopRole.Host) return;
        foreach (KeyValuePair<string, bool> point in switchedPathPoints)
            SendEffect(clientId, GdPointEffect, point.Key, 0f, 0f, 0f, point.Value ? 1 : 0);
    }

    public static bool HostBarsOn => screenCinematic;

    /// <summary>What the host's screen shows right now, so a player joining in the middle gets it.</summary>
    private static void RememberScreen(byte op, string text, float a, int kind)
    {
        // Kinds follow ApplyEffect: a fade of kind 0 or 2 leaves the screen black, 1 or 3 opens
        // it; HUD kind 1 is visible; cinematic kind 1 shows bars; a sleep fade of kind 0 or 2
        // shows the screen with animation a. Example: HostEffect(OpFade, "", 0.5f, kind: 0) sets
        // screenFaded; a later kind 3 clears it.
        switch (op)
        {
            case OpFade:
                screenFaded = kind == 0 || kind == 2;
                break;
            case HudEffect:
                screenHudHidden = kind != 1;
                break;
            case OpPostProcess:
                screenPostProcess = text ?? "";
                break;
            case OpLightOverride:
                screenLight = text ?? "";
                screenLightIntensity = a;
                break;
            case CinematicEffect:
                screenCinematic = kind == 1;
                break;
            case SleepFadeEffect:
                screenSleepFade = kind == 0 || kind == 2 ? (int)a : -1;
                break;
        }
    }

    /// <summary>
    /// A player starts standing in: they get what our screen shows right now.
    /// </summary>
    public static void OnPartnerStandingIn(ulong clientId)
    {
        // Before sending, each remembered flag is checked against the UI actually showing, so a
        // fade or bars that ended unreported aren't sent. Fade and HUD state are always sent, as
        // instant kinds 2/3 and 0/1; the rest only when set. Sleep kind 2 shows it at once.
        if (CoopSession.Role != CoopRole.Host) return;
        // What we're currently showing is the state, not what we believe was last sent.
        try
        {
            var fade = LazyUI.Get<UIFade>();
            if (screenFaded && (fade == null || !fade.IsFadeShowing)) screenFaded = false;
            var sleepFade = LazyUI.Get<UISleepFade>();
            if (screenSleepFade >= 0 && (sleepFade == null || !sleepFade.IsFadeShowing)) screenSleepFade = -1;
            var cinematic = LazyUI.Get<UICinematic>();
            if (screenCinematic && (cinematic == null || !cinematic.gameObject.activeSelf)) screenCinematic = false;
        }
        catch (Exception e) { CoopLog.Debug("Checking our screen failed: " + e.Message); }
        SendEffect(clientId, OpFade, "", 0, 0, 0, screenFaded ? 2 : 3);
        SendEffect(clientId, HudEffect, "", 0, 0, 0, screenHudHidden ? 0 : 1);
        if (screenCinematic) SendEffect(clientId, CinematicEffect, "", 1, 0, 0, 1);
        if (!string.IsNullOrEmpty(screenPostProcess)) SendEffect(clientId, OpPostProcess, screenPostProcess, 0, 0, 0);
        if (!string.IsNullOrEmpty(screenLight)) SendEffect(clientId, OpLightOverride, screenLight, screenLightIntensity, 0, 0);
        if (screenSleepFade >= 0) SendEffect(clientId, SleepFadeEffect, "", screenSleepFade, 0, 0, 2);
        CoopLog.Debug($"Sent our screen to client {clientId}: faded={screenFaded} hudHidden={screenHudHidden} cinematic={screenCinematic} post='{screenPostProcess}' light='{screenLight}' sleepScreen={screenSleepFade}.");
    }

    /// <summary>A new host: nothing of the old one's story screen still applies.</summary>
    public static void ResetHostScreen()
    {
        // Path points and hostPresetIn are kept; only the remembered screen is cleared.
        screenFaded = false;
        screenHudHidden = false;
        screenCinematic = false;
        screenPostProcess = "";
        screenLight = "";
        screenSleepFade = -1;
    }

    /// <summary>
    /// The host's light preset for a scene: the current one where the host is, else the last one the
    /// host had there.
    /// </summary>
    private static string PresetFor(string scene, string fallback)
    {
        // Example: host in "A" with preset "night": PresetFor("A", x) gives "night";
        // PresetFor("B", x) gives the preset last recorded for B, or x if none was.
        var host = PlayerSync.Host;
        if (host != null && host.Scene == scene && !string.IsNullOrEmpty(hostPreset)) return hostPreset;
        return !string.IsNullOrEmpty(scene) && hostPresetIn.TryGetValue(scene, out var preset)
            ? preset : fallback;
    }

    /// <summary>Whether the stand-in is wanted at all.</summary>
    public static bool Enabled => Plugin.WatchHostScenes.Value && Plugin.StandInForHost.Value;

    /// <summary>
    /// Active covers the teleport there; Showing is Active only; Engaged also covers Returning.
    /// </summary>
    public static bool Active => phase is Phase.Arriving or Phase.Active;

    /// <summary>We act the host's scene out.</summary>
    public static bool ActsAsHost => phase == Phase.Active && !inPlace;

    /// <summary>Our own character is shown as the host's.</summary>
    public static bool HidesOwnCharacter => Active && !inPlace;

    /// <summary>Whether the host's scene is being shown on our screen right now.</summary>
    public static bool Showing => phase == Phase.Active;

    /// <summary>The host is involved at all: on the way there, standing in, or going back.</summary>
    public static bool Engaged => phase != Phase.Off;

    public static bool CanTravel => phase is Phase.Active or Phase.Arriving;

    /// <summary>
    /// The player's own teleport happened: whatever host position we last knew is old.
    /// </summary>
    public static void OnTravel(Vector3 position)
    {
        fetched = false;
        inPlace = false;
        ReleaseCamera(pan: false);
        if (endAt > 0f)
        {
            endAt = UnityEngine.Time.unscaledTime + EndGrace;
            endRequestedAt = UnityEngine.Time.unscaledTime;
            hostSpotAtEnd = position;
        }
    }

    /// <summary>The host's time-of-day preset.</summary>
    public static string HostPreset => hostPreset;

    /// <summary>
    /// Only while the host is in our scene and a director packet has arrived.
    /// </summary>
    public static bool HostWispVisible =>
        haveDirector && hostWispActive && PlayerSync.Host != null
        && PlayerSync.Host.Scene == MainGame.PlayerData?.currentGameSceneId;
    public static Vector3 HostWispPosition => hostWispPosition;

    /// <summary>The host's avatar is hidden while our own character stands in for it.</summary>
    public static bool HidesAvatarOf(RemotePlayer remote)
        => CoopSession.Role == CoopRole.Client && Active && !inPlace && remote != null
           && remote.ClientId == NetworkManager.ServerClientId;

    /// <summary>We're being moved: joining, or a teleport is running.</summary>
    public static bool Moving => joinFixPending || joinArriving || IsTeleporting();

    /// <summary>
    /// Where the host's world has us as we join, and whether that's a spot of our own.
    /// </summary>
    public static void NoteJoinSpot(string scene, Vector3 position, bool ownSpot)
    {
        // offSpotSince is reset so NoteOwnSpot starts a new 10-second measure from here.
        joinScene = scene;
        joinPosition = position;
        joinOwnSpot = ownSpot;
        offSpotSince = -1f;
    }

    /// <summary>
    /// Our own fade to black, held while we're being fetched to the host.
    /// </summary>
    public static void BlackOut()
    {
        // blackedOut is only set if the instant fade didn't throw.
        try
        {
            (LazyUI.Get<UIFade>() as UIBasicFade)?.FadeInInstant();
            blackedOut = true;
        }
        catch (Exception ex) { CoopLog.Debug("Couldn't black out the screen: " + ex.Message); }
    }

    /// <summary>Black was ours, not the host's: once nobody is fetching us, the screen is opened.</summary>
    private static void EndBlackOut()
    {
        if (!blackedOut) return;
        blackedOut = false;
        // Opens the screen over 0.35 s; blackedOut is cleared first, so a failure is not retried.
        try { (LazyUI.Get<UIFade>() as UIBasicFade)?.FadeOut(0.35f); }
        catch (Exception ex) { CoopLog.Debug("Couldn't end the black screen: " + ex.Message); }
    }

    /// <summary>Notice that our character has been about on its own (between scenes).</summary>
    private static void NoteOwnSpot()
    {
        // Once set, joinOwnSpot stays set; NoteJoinSpot can overwrite it. Example: we stood still
        // for over 10 s, or moved more than 4 m (squared distance 16) from where we started, and
        // from then on a fetching scene sends us back afterwards.
        if (joinOwnSpot) return;
        var body = MainGame.PlayerController?.PhysicalBody;
        if (body == null || IsTeleporting()) { offSpotSince = -1f; return; }
        if (offSpotSince < 0f)
        {
            offSpotSince = UnityEngine.Time.unscaledTime;
            offSpot = body.transform.position;
        }
        else if (UnityEngine.Time.unscaledTime - offSpotSince > 10f
                 || (body.transform.position - offSpot).sqrMagnitude > 4f * 4f)
        {
            joinOwnSpot = true;
            CoopLog.Debug("We've been about on our own: after a scene that fetches us, we go back to where we were.");
        }
    }

    /// <summary>
    /// The game finished loading our game: new to this save, we go to the host right away; else to the
    /// scene the host's world has us in.
    /// </summary>
    public static void AfterJoinLoad()
    {
        // Three cases. A player without a spot of their own is frozen, blacked out and waits up to
        // 6 s for the host's state and director. A player already in joinScene only gets the
        // placement guard. A player in another scene that exists in this world is frozen and waits
        // up to 1.5 s for the director.
        PlayerData mine = MainGame.PlayerController?.PlayerData;
        joinToHost = false;
        if (mine != null && !joinOwnSpot)
        {
            // New to this save: we go to the host's scene, frozen where we stand and with a black
            // screen until we're there.
            FreezeBody(true);
            joinFixPending = true;
            joinToHost = true;
            joinDeadline = UnityEngine.Time.unscaledTime + 6f;
            BlackOut();
            CoopLog.Info("New to this save: joining next to the host.");
            return;
        }
        if (mine != null && !string.IsNullOrEmpty(joinScene) && mine.currentGameSceneId == joinScene)
        {
            // preferSpot makes TickGuard put us back on this saved spot if it has floor, rather
            // than beside the host.
            GuardPlacement(joinScene, joinPosition, preferSpot: true);
            return;
        }

        if (mine == null || string.IsNullOrEmpty(joinScene)) return;
        if (MainGame.WorldData?.GetGameSceneDataById(joinScene) == null)
        {
            CoopLog.Warn($"The host's world had us in '{joinScene}', which isn't in this world; staying in '{mine.currentGameSceneId}'.");
            return;
        }
        FreezeBody(true);
        joinFixPending = true;
        joinDeadline = UnityEngine.Time.unscaledTime + 1.5f;
        CoopLog.Info($"Loading put us in '{mine.currentGameSceneId}', but the host's world has us in '{joinScene}'; going there.");
    }

    private static void TickJoinFix()
    {
        var host = PlayerSync.Host;
        // The host's state only counts once it has a scene and isn't mid-transition.
        bool theirState = host != null && host.HasState && !host.Transitioning && !string.IsNullOrEmpty(host.Scene);

        // A fresh join needs both host state and director data; a scene fix only needs director
        // data; either moves on at joinDeadline with what it has.
        if (joinFixPending
            && ((joinToHost ? theirState && haveDirector : haveDirector)
                || UnityEngine.Time.unscaledTime >= joinDeadline))
        {
            joinFixPending = false;
            joinArriving = true;
            phaseSince = UnityEngine.Time.unscaledTime;
            if (joinToHost && theirState)
            {
                joinScene = host.Scene;
                joinPosition = host.Target;
            }
            // The 1.2 m sideways and 0.4 m back offset keeps us off the host's exact spot.
            Teleport(joinScene, joinPosition + new Vector3(1.2f, 0f, -0.4f),
                PresetFor(joinScene, hostPreset));
            return;
        }

        // Arrival ends on reaching joinScene, or after 30 s; the body is unfrozen and our black
        // screen lifted unless a host scene is being watched.
        if (joinArriving && !IsTeleporting()
            && (MainGame.PlayerData.currentGameSceneId == joinScene
                || UnityEngine.Time.unscaledTime - phaseSince > 30f))
        {
            joinArriving = false;
            FreezeBody(false);
            if (!StorySync.Watching) EndBlackOut();
            CoopLog.Info(
                $"Join fix done: in '{MainGame.PlayerData.currentGameSceneId}' at {MainGame.PlayerController.PhysicalBody.transform.position}.");
        }
    }

    private static void Teleport(string scene, Vector3 position, string preset)
    {
        // The guard starts before the move so both a same-scene move and a scene load are watched
        // for falls.
        Teleports++;
        CoopLog.Info($"Teleporting to '{scene}' at {position} (light '{preset}').");
        GuardPlacement(scene, position);
        PlayerController pc = MainGame.PlayerController;
        // Already in the scene: a plain position set, no load.
        if (pc.PlayerData.currentGameSceneId == scene)
        {
            pc.SetPosition(position);
            return;
        }

        // If the game refuses a scene teleport, we're moved within the current scene instead.
        if (!PlayerController.Teleport(new CoopTeleportData(scene, position, preset)))
        {
            CoopLog.Warn($"The game refused to teleport us to '{scene}'.");
            pc.SetPosition(position);
        }
    }

    private static void FreezeBody(bool freeze)
    {
        PlayerPhysicalBody body = MainGame.PlayerController?.PhysicalBody;
        // Repeat calls with the same value do nothing, so the saved kinematic flag is never
        // overwritten by our own frozen state. Velocity is zeroed on both freeze and unfreeze.
        if (body?.Rb == null || freeze == bodyFrozen) return;
        if (freeze)
        {
            savedKinematic = body.Rb.isKinematic;
            body.Rb.linearVelocity = Vector3.zero;
            body.Rb.isKinematic = true;
        }
        else
        {
            body.Rb.isKinematic = savedKinematic;
            body.Rb.linearVelocity = Vector3.zero;
        }

        bodyFrozen = freeze;
    }

    private static bool WorthPullingIn()
    {
        var host = PlayerSync.Host;
        var pc = MainGame.PlayerController;
        if (host == null || !host.HasState || pc?.PhysicalBody == null) return false;
        bool sameScene = host.Scene == pc.PlayerData.currentGameSceneId
                         && Vector3.Distance(host.Target, pc.PhysicalBody.transform.position) <= InPlaceRange;
        // Example: host in another scene, nothing fetched, story minor, last return 20 s ago:
        // false. The same host 10 s away in our scene: true.
        return sameScene
               || SceneWait.Fetched
               || StorySync.StoryIsSubstantial
               || UnityEngine.Time.unscaledTime - lastReturnAt < RejoinWindow; // they just walked off: follow them back in
    }

    // ---- begin -------------------------------------------------------

    private static void Begin()
    {
        var host = PlayerSync.Host;
        PlayerController pc = MainGame.PlayerController;
        if (host == null || !host.HasState || pc?.PhysicalBody == null) return;
        // Our own work stops for the host's scene.
        PlayerSync.StopOwnWork("the host's scene");

        PlayerData data = pc.PlayerData;
        savedScene = data.currentGameSceneId;
        savedPosition = pc.PhysicalBody.transform.position;
        savedDirection = data.Direction;
        savedPreset = EnvironmentEngine.Instance?.TimesOfDay?.name ?? "";
        // A fresh join (no spot of its own) is never fetched, so ShouldReturn keeps it with the
        // host.
        fetched = joinOwnSpot && (savedScene != host.Scene
                                  || Vector3.Distance(savedPosition, host.Target) > FetchedDistance);
        startHostScene = host.Scene;
        float hostDistance = Vector3.Distance(savedPosition, host.Target);
        // In-place needs the setting, a spot of our own, the same scene, the host within 25 m and
        // no story travel running.
        inPlace = Plugin.WatchNearbyInPlace.Value
                  && joinOwnSpot // a new join fetches our character to the host's scene — never "in place"
                  && savedScene == host.Scene
                  && hostDistance <= InPlaceRange
                  && !SceneWait.IsTravelling;
        if (inPlace)
            CoopLog.Info("The host is close by: watching from here.");

        // Cleared so the first TickActive applies the host's animation, facing and carry.
        appliedAnim = -1;
        appliedDirection = Vector2.zero;
        appliedCarry = null;
        endAt = -1f;

        CoopLog.Info(
            $"Standing in for the host: we were in '{savedScene}' at {savedPosition}; the host is in '{host.Scene}' at {host.Target}.");
        GoToHost(host);
    }

    private static void GoToHost(RemotePlayer host)
    {
        PlayerData data = MainGame.PlayerData;

        // A different scene that exists in this world means teleporting there first; a missing
        // scene, or the same scene, goes straight to Active.
        if (!string.IsNullOrEmpty(host.Scene) && host.Scene != data.currentGameSceneId)
        {
            if (MainGame.WorldData?.GetGameSceneDataById(host.Scene) == null)
            {
                CoopLog.Warn($"The host's area '{host.Scene}' isn't in this world; watching from here.");
                EnterActive();
                return;
            }

            // Watching from a distance is impossible across scenes, so in-place is dropped.
            inPlace = false;
            arrivingScene = host.Scene;
            SetPhase(Phase.Arriving);
            Teleport(host.Scene, host.Target, hostPreset);
        }
        else
        {
            EnterActive();
        }
    }

    private static void TickArriving()
    {
        // Wait for the teleport to finish; then Active either on arrival or after 30 s wherever we
        // are.
        if (IsTeleporting()) return;
        if (MainGame.PlayerData.currentGameSceneId == arrivingScene)
        {
            EnterActive();
            return;
        }

        if (UnityEngine.Time.unscaledTime - phaseSince > 30f)
        {
            CoopLog.Warn($"Didn't arrive in '{arrivingScene}' within 30 s; watching from here.");
            EnterActive();
        }
    }

    private static void EnterActive()
    {
        // The body, wisp and camera are taken in every mode, and held screen effects applied.
        // In-place watching stops there and keeps our own look and position.
        SetPhase(Phase.Active);
        FreezeBody(true);
        TakeWisp();
        TakeCamera();
        ApplyHeldScreen();
        if (inPlace) return;
        ApplyHostLook();
        Snap();
        // The host's character arrived mid-pose: play their pose on ours too.
        if (!string.IsNullOrEmpty(PlayerSync.LastHostTrigger)
            && UnityEngine.Time.unscaledTime - PlayerSync.LastHostTriggerAt < 120f)
        {
            try
            {
                MainGame.PlayerController.View.PlayerAnimation.SetTrigger(PlayerSync.LastHostTrigger);
                NoteOwnPose(PlayerSync.LastHostTrigger);
            }
            catch { }
        }
    }

    private static void ApplyHostLook()
    {
        PlayerCustomizationData cust = PlayerSync.CustomizationOf(PlayerSync.Host);
        if (cust == null) return;
        try
        {
            // The gear used is saved so TickActive can tell when the host's changes; lookApplied
            // tells Restore to put our own outfit back.
            appliedHostGear = PlayerSync.Host?.Gear ?? 0;
            PlayerSync.ApplyLookAndArmor(MainGame.PlayerController.View, cust, appliedHostGear);
            lookApplied = true;
        }
        catch (Exception ex)
        {
            CoopLog.Warn($"Couldn't dress our character as the host: {ex.Message}");
        }
    }

    private static void Snap()
    {
        // Only where the host's scene is the one on screen.
        var host = PlayerSync.Host;
        // Skipped while the host is in another scene; TickActive moves us once the scenes match.
        if (host == null || host.Scene != MainGame.PlayerData.currentGameSceneId) return;
        MoveBody(host.Target);
    }

    /// <summary>
    /// Takes us next to the host, in their scene. `backIfFall` marks a move we asked for ourselves:
    /// if it drops us out of the world, we're taken back where we came from.
    /// </summary>
    public static bool ComeTo(string scene, Vector3 position, string preset, Vector2 facing,
        bool backIfFall)
    {
        PlayerController pc = MainGame.PlayerController;
        // Refused while engaged, watching, or teleporting; returns false then, and when the game
        // refuses the teleport.
        if (pc?.PlayerData == null || pc.PhysicalBody == null || Engaged || StorySync.Watching
            || IsTeleporting()) return false;
        // A carried item is dropped before the move.
        if (pc.PlayerData.HasOverheadItem) pc.PlayerData.DropOverheadItem();
        Vector3 spot = SpotBeside(position, facing);

        CoopRunner.CloseMenus();

        Teleports++;
        CoopLog.Info($"Teleporting to '{scene}' at {spot} (light '{preset}'){(backIfFall ? ", as we asked" : ", brought by the host")}.");
        GuardPlacement(scene, spot);
        // Only a move we asked for keeps a way back; a move by the host leaves cameFromScene null,
        // so TickGuard puts us beside the host instead.
        cameFromScene = backIfFall ? pc.PlayerData.currentGameSceneId : null;
        cameFromSpot = pc.PhysicalBody.transform.position;
        cameFromPreset = EnvironmentEngine.Instance?.TimesOfDay?.name ?? "outdoor";
        if (!PlayerController.Teleport(new CoopTeleportData(scene, spot,
                string.IsNullOrEmpty(preset) ? "outdoor" : preset)))
        {
            CoopLog.Warn($"The game refused to take us to the host; moving us there.");
            if (pc.PlayerData.currentGameSceneId == scene)
                pc.SetPosition(spot);
            return false;
        }

        // Only a teleport the game accepted is reported to CombatSync.
        CombatSync.NoteBroughtTo(scene);
        return true;
    }

    /// <summary>A spot beside a character's spot, on their floor.</summary>
    public static Vector3 SpotNear(Vector3 spot, Vector2 facing) => SpotBeside(spot, facing);
    public static bool FloorAt(Vector3 position, float height) => HasFloor(position, height);
    public static string HostLight(string scene) => PresetFor(scene, "outdoor");

    /// <summary>
    /// The host's fight is over and the host left its arena: if we're still in the arena a moment
    /// later, we come out too.
    /// </summary>
    public static void LeaveArena(string scene, Bounds arena, string toScene, Vector3 to, string preset)
    {
        // The exit is handled at most once within 10 s, trying right away and otherwise on later
        // ticks once no teleport runs.
        exitScene = scene;
        exitArena = arena;
        exitToScene = toScene;
        exitTo = to;
        exitPreset = string.IsNullOrEmpty(preset) ? "outdoor" : preset;
        exitUntil = UnityEngine.Time.unscaledTime + 10f;
        TickArenaExit();
    }

    /// <summary>
    /// Height is ignored: only x and z are tested, widened by ArenaMargin on each side.
    /// </summary>
    private static bool InArena(Bounds arena, Vector3 position)
        => position.x >= arena.min.x - ArenaMargin && position.x <= arena.max.x + ArenaMargin
           && position.z >= arena.min.z - ArenaMargin && position.z <= arena.max.z + ArenaMargin;

    private static void TickArenaExit()
    {
        // The window ends on timeout or a missing character; during a teleport it waits. Otherwise
        // it runs once: exitUntil is cleared before any outcome.
        if (exitUntil < 0f) return;
        PlayerController pc = MainGame.PlayerController;
        if (UnityEngine.Time.unscaledTime > exitUntil || pc?.PlayerData == null || pc.PhysicalBody == null)
        {
            exitUntil = -1f;
            return;
        }
        if (IsTeleporting()) return;
        exitUntil = -1f;
        if (pc.PlayerData.currentGameSceneId != exitScene) return;

        // While standing in away from our spot, our body isn't moved; only a return spot inside
        // the arena is replaced by the host's exit.
        if (Engaged && !inPlace)
        {
            // Standing in: the place we go back to after the scene moves out of the arena.
            if (savedScene == exitScene && InArena(exitArena, savedPosition))
            {
                savedScene = exitToScene;
                savedPosition = exitTo;
                savedPreset = exitPreset;
                CoopLog.Info($"The host left its fight's arena for {exitTo}: after the scene we go there, not back into the arena.");
            }
            return;
        }

        Vector3 here = pc.PhysicalBody.transform.position;
        if (!InArena(exitArena, here))
        {
            CoopLog.Info($"The host left its fight's arena; we're outside it ({here}): staying.");
            return;
        }
        if (MainGame.WorldData?.GetGameSceneDataById(exitToScene) == null)
        {
            CoopLog.Warn($"The host left its fight's arena for '{exitToScene}', which isn't in this world; staying here.");
            return;
        }
        if (pc.PlayerData.HasOverheadItem) pc.PlayerData.DropOverheadItem();
        RemotePlayer host = PlayerSync.Host;
        Vector3 spot = SpotBeside(exitTo, host != null ? host.Direction : Vector2.zero);
        Teleports++;
        CoopLog.Info($"The host's fight is over and the host left its arena for {exitTo} in '{exitToScene}' (light '{exitPreset}'): coming out too.");
        GuardPlacement(exitToScene, spot);
        if (!PlayerController.Teleport(new CoopTeleportData(exitToScene, spot, exitPreset)))
        {
            CoopLog.Warn("The game refused to take us out of the arena.");
            // If the game refuses, a same-scene exit is done by moving us and setting the light
            // directly; a refused cross-scene exit leaves us where we are.
            if (exitToScene == exitScene)
            {
                pc.SetPosition(spot);
                SetPreset(PresetFor(exitToScene, exitPreset));
            }
        }
    }

    /// <summary>A spot with floor beside the host's: to their side first, then behind, then ahead.</summary>
    private static Vector3 SpotBeside(Vector3 hostSpot, Vector2 facing)
    {
        // Example with facing (0, 1): side is (1, 0, 0) and ahead (0, 0, 1), so the tries are +x
        // 0.9, -x 0.9, -z 0.9, +z 0.9, then ±x 0.5. Zero facing counts as (0, 1); with no floor
        // anywhere the host's own spot is used.
        Vector2 forward = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector2.up;
        Vector3 side = new Vector3(forward.y, 0f, -forward.x);
        Vector3 ahead = new Vector3(forward.x, 0f, forward.y);
        foreach (Vector3 offset in new[] { side * 0.9f, -side * 0.9f, -ahead * 0.9f, ahead * 0.9f, side * 0.5f, -side * 0.5f })
        {
            Vector3 spot = hostSpot + offset;
            if (HasFloor(spot, hostSpot.y)) return spot;
        }
        CoopLog.Info("No floor beside the host: staying on their spot.");
        return hostSpot;
    }

    private static bool HasFloor(Vector3 position, float height)
    {
        RaycastHit hit = default;
        try
        {
            // Floor means a topmost ground hit within 0.6 m of the given height; a cast that
            // throws counts as no floor.
            return SpecialPhysicsCastUtils.TryGetTopmostGroundHit(position, ref hit)
                   && Mathf.Abs(hit.point.y - height) < 0.6f;
        }
        catch
        {
            return false;
        }
    }

    private static void GuardPlacement(string scene, Vector3 spot, bool preferSpot = false)
    {
        // Only one placement is watched; a later call replaces the earlier one and restarts the 6
        // s.
        guardScene = scene;
        guardSpot = spot;
        guardPrefersSpot = preferSpot;
        guardUntil = UnityEngine.Time.unscaledTime + GuardSeconds;
    }

    private static void TickGuard()
    {
        if (guardUntil < 0f) return;
        PlayerController pc = MainGame.PlayerController;
        PlayerPhysicalBody body = pc != null ? pc.PhysicalBody : null;
        if (body == null || pc.PlayerData == null || IsTeleporting()) return;
        // In another scene (the load not yet done) the window keeps moving forward, so the 6 s
        // count from arrival.
        if (pc.PlayerData.currentGameSceneId != guardScene)
        {
            guardUntil = UnityEngine.Time.unscaledTime + GuardSeconds;
            return;
        }
        if (UnityEngine.Time.unscaledTime > guardUntil)
        {
            // When the watch ends, the way back from ComeTo is dropped.
            guardUntil = -1f;
            cameFromScene = null;
            return;
        }

        // A fall more than 3 m below the placed spot after a move we asked for takes us back where
        // we came from, in that scene directly or by teleport.
        if (body.transform.position.y < guardSpot.y - GuardDrop && cameFromScene != null)
        {
            string backScene = cameFromScene;
            cameFromScene = null;
            guardUntil = -1f;
            if (body.Rb != null) body.Rb.linearVelocity = Vector3.zero;
            CoopLog.Warn($"Fell out of the world after going to {guardSpot} in '{guardScene}': back where we were, '{backScene}' at {cameFromSpot}.");
            CoopRunner.Notify("You fell through the map there: back where you were.");
            if (pc.PlayerData.currentGameSceneId == backScene)
            {
                MoveBody(cameFromSpot);
                return;
            }
            if (!PlayerController.Teleport(new CoopTeleportData(backScene, cameFromSpot, cameFromPreset)))
                MoveBody(cameFromSpot);
            return;
        }

        // Otherwise a fall puts us on the guard spot if it is preferred and has floor, else beside
        // (preferred) or on the host if they are in the scene. A preferred spot without floor and
        // no host here is left alone and watched on.
        if (body.transform.position.y < guardSpot.y - GuardDrop)
        {
            RemotePlayer host = PlayerSync.Host;
            bool hostHere = host != null && host.HasState && host.Scene == guardScene;
            bool spotHasFloor = guardPrefersSpot && HasFloor(guardSpot, guardSpot.y);
            if (guardPrefersSpot && !spotHasFloor && !hostHere) return;
            Vector3 back = spotHasFloor
                ? guardSpot
                : hostHere
                    ? guardPrefersSpot ? SpotBeside(host.Target, host.Direction) : host.Target
                    : guardSpot;
            if (body.Rb != null) body.Rb.linearVelocity = Vector3.zero;
            MoveBody(back);
            guardUntil = -1f;
            CoopLog.Warn($"Fell out of the world after being placed at {guardSpot} in '{guardScene}': put back at {back}.");
        }
    }

    /// <summary>Where our character last stood on a floor in a scene.</summary>
    public static bool TryGetSafeSpot(string scene, out Vector3 spot)
    {
        // spot always carries the last safe spot; the result only says whether it belongs to this
        // scene.
        spot = safeSpot;
        return safeScene != null && safeScene == scene;
    }

    private static void TickFall()
    {
        PlayerController pc = MainGame.PlayerController;
        PlayerPhysicalBody body = pc != null ? pc.PhysicalBody : null;
        // Checks twice a second, and not while kinematic, since a frozen body can't fall.
        if (body?.Rb == null || pc.PlayerData == null || UnityEngine.Time.unscaledTime < nextFallCheck
            || IsTeleporting()) return;
        nextFallCheck = UnityEngine.Time.unscaledTime + 0.5f;
        if (body.Rb.isKinematic) return;

        string scene = pc.PlayerData.currentGameSceneId;
        Vector3 position = body.transform.position;
        // Standing on floor only records the spot; nothing else happens.
        if (HasFloor(position, position.y))
        {
            safeScene = scene;
            safeSpot = position;
            return;
        }

        RemotePlayer host = PlayerSync.Host;
        bool hostHere = host != null && host.HasState && !host.Transitioning && host.Scene == scene;
        bool haveSafe = safeScene == scene;
        // A rescue needs a reference (safe spot, else the host) and a drop beyond 25 m below it.
        // Example: safe spot at y = 10, we're at y = -16: -16 is below -15, so we're put back.
        if (!haveSafe && !hostHere || position.y > (haveSafe ? safeSpot.y : host.Target.y) - FallDrop) return;

        // The safe spot is preferred, but when the host is here and the last rescue was within 30
        // s (we fell again from there) we go beside the host.
        bool toSafe = haveSafe && (!hostHere || UnityEngine.Time.unscaledTime - lastRescue > 30f);
        Vector3 back = toSafe ? safeSpot : SpotBeside(host.Target, host.Direction);
        body.Rb.linearVelocity = Vector3.zero;
        MoveBody(back);
        lastRescue = UnityEngine.Time.unscaledTime;
        CoopLog.Warn($"Fell out of the world at {position} in '{scene}': put back {(toSafe ? "where we last stood" : "next to the host")}, at {back}.");
    }

    private static void MoveBody(Vector3 position)
    {
        PlayerController pc = MainGame.PlayerController;
        PlayerPhysicalBody body = pc.PhysicalBody;
        // Transform, rigidbody and the player's saved position are all set, so physics and saved
        // data agree on the new spot.
        body.transform.position = position;
        if (body.Rb != null) body.Rb.position = position;
        pc.PlayerData.position.Value = position;
    }

    private static void TickActive()
    {
        RemotePlayer host = PlayerSync.Host;
        PlayerController pc = MainGame.PlayerController;
        if (host == null || !host.HasState || pc == null)
        {
            Restore(ShouldReturn());
            return;
        }

        // During a story travel we teleport to its scene first. While the host hasn't reached it,
        // we wait there; once it has, the camera is taken if an earlier TakeCamera skipped it.
        if (SceneWait.Travelling(out string travelScene, out Vector3 travelSpot, out string travelPreset))
        {
            if (pc.PlayerData.currentGameSceneId != travelScene)
            {
                if (IsTeleporting()) return;
                if (MainGame.WorldData?.GetGameSceneDataById(travelScene) == null)
                {
                    CoopLog.Warn($"The host's story is going to '{travelScene}', which isn't in this world; staying here.");
                    // A scene that doesn't exist here cancels the travel rather than retrying it
                    // every tick.
                    SceneWait.CancelTravel();
                    return;
                }
                arrivingScene = travelScene;
                SetPhase(Phase.Arriving);
                Teleport(travelScene, travelSpot, travelPreset);
                return;
            }
            if (host.Scene != travelScene) return;
            if (!cameraTaken) TakeCamera();
        }

        // The host moving to another scene outside a story travel is followed through GoToHost.
        if (!host.Transitioning && !string.IsNullOrEmpty(host.Scene) && host.Scene != pc.PlayerData.currentGameSceneId)
        {
            GoToHost(host);
            return;
        }

        if (!inPlace && lookApplied && host.Gear != appliedHostGear) ApplyHostLook();

        // In-place watching ends when the host changes scene or moves beyond LeavePlaceRange; we
        // then dress as the host, jump to them and replay their recent trigger.
        if (inPlace && pc.PhysicalBody != null
            && (host.Scene != pc.PlayerData.currentGameSceneId
                || Vector3.Distance(host.Target, pc.PhysicalBody.transform.position) > LeavePlaceRange))
        {
            CoopLog.Info("The host's scene moved away from us: standing in for them from here.");
            inPlace = false;
            ApplyHostLook();
            Snap();
            if (!string.IsNullOrEmpty(PlayerSync.LastHostTrigger)
                && UnityEngine.Time.unscaledTime - PlayerSync.LastHostTriggerAt < 120f)
            {
                try
                {
                    pc.View.PlayerAnimation.SetTrigger(PlayerSync.LastHostTrigger);
                    NoteOwnPose(PlayerSync.LastHostTrigger);
                }
                catch { }
            }
        }

        bool cinematic = StorySync.CinematicPlaying;
        // While a cinematic plays, our body, animation and camera are left to it; only the wisp
        // and light are driven.
        if (!inPlace && !cinematic)
        {
            // Ease toward the host's spot; a big jump is taken at once.
            Vector3 body = pc.PhysicalBody.transform.position;
            // A frame-rate independent ease: at 60 fps the factor is about 0.22 of the gap per
            // frame. A gap beyond 6 m (squared 36) is jumped at once.
            float follow = 1f - Mathf.Exp(-15f * UnityEngine.Time.deltaTime);
            MoveBody((host.Target - body).sqrMagnitude > 36f ? host.Target : Vector3.Lerp(body, host.Target, follow));

            if (host.Direction.sqrMagnitude > 0.0001f && (host.Direction - appliedDirection).sqrMagnitude > 0.0001f)
            {
                appliedDirection = host.Direction;
                pc.PlayerData.Direction = host.Direction;
                pc.View.UpdateAnimationDirection(host.Direction);
            }

            PlayerAnimation animation = pc.View.PlayerAnimation;
            // A new host animation is applied at once; an animator state that drifted from the
            // host's is corrected at most every 0.5 s.
            bool drifted = (int)animation.GetState() != host.Anim;
            if (host.Anim != appliedAnim || drifted && UnityEngine.Time.unscaledTime - animAppliedAt > 0.5f)
            {
                appliedAnim = host.Anim;
                animAppliedAt = UnityEngine.Time.unscaledTime;
                animation.SetState((AnimationState)host.Anim);
            }

            ShowHostCarry(host);
        }

        DriveWisp();
        if (!cinematic) DriveCamera();

        // The host's light is kept on us every tick it differs.
        if (!string.IsNullOrEmpty(hostPreset) && EnvironmentEngine.Instance != null
            && EnvironmentEngine.Instance.TimesOfDay != null
            && EnvironmentEngine.Instance.TimesOfDay.name != hostPreset)
            EnvironmentEngine.Instance.SetTimeOfDayPreset(hostPreset);
    }

    private static void ShowHostCarry(RemotePlayer host)
    {
        // Comparing the base64 string avoids deserializing bytes that haven't changed; null bytes
        // mean nothing carried and remove our overhead item.
        string carry = host.CarryBytes == null ? "" : Convert.ToBase64String(host.CarryBytes);
        if (carry == appliedCarry) return;
        appliedCarry = carry;
        PlayerController pc = MainGame.PlayerController;
        try
        {
            List<Item> items = host.CarryBytes != null
                ? SafeOdin.Deserialize<List<Item>>(host.CarryBytes) ?? new List<Item>()
                : new List<Item>();
            if (items.Count == 0) pc.RemoveOverheadItem();
            else pc.SetOverheadItems(items);
        }
        catch (Exception ex)
        {
            CoopLog.Warn("Couldn't show what the host carries: " + ex.Message);
        }
    }

    // ---- the wisp ----------------------------------------------------

    private static void TakeWisp()
    {
        // Saves the wisp's own state and stops its controller, so DriveWisp alone moves it.
        WispController wisp = MainGame.PlayerController?.WispController;
        if (wisp == null || wispTaken) return;
        savedWispActive = wisp.gameObject.activeSelf;
        savedWispType = WispTypeField(wisp);
        Rigidbody rb = wisp.GetComponent<Rigidbody>();
        if (rb != null)
        {
            savedWispKinematic = rb.isKinematic;
            rb.linearVelocity = Vector3.zero;
            rb.isKinematic = true;
        }
        wisp.enabled = false;
        wispTaken = true;
    }

    private static void DriveWisp()
    {
        WispController wisp = MainGame.PlayerController?.WispController;
        // Nothing is driven before the first director packet.
        if (wisp == null || !wispTaken || !haveDirector) return;
        if (wisp.gameObject.activeSelf != hostWispActive) wisp.ChangeActiveState(hostWispActive);
        if (WispTypeField(wisp) != hostWispType) wisp.ChangeWispType(hostWispType);
        if (!hostWispActive) return;

        Vector3 from = wisp.transform.position;
        float follow = 1f - Mathf.Exp(-12f * UnityEngine.Time.deltaTime);
        // Eased like the body with a factor of 12; a gap beyond 5 m (squared 25) is jumped.
        wisp.transform.position = (hostWispPosition - from).sqrMagnitude > 25f
            ? hostWispPosition
            : Vector3.Lerp(from, hostWispPosition, follow);
        Vector3 scale = wisp.transform.localScale;
        // Only the sign of the x scale follows the host; our wisp's size is kept.
        if (!Mathf.Approximately(Mathf.Sign(scale.x), Mathf.Sign(hostWispScale)))
            wisp.transform.localScale = new Vector3(Mathf.Abs(scale.x) * Mathf.Sign(hostWispScale), scale.y, scale.z);
    }

    private static void ReleaseWisp()
    {
        WispController wisp = MainGame.PlayerController?.WispController;
        // Puts the controller, rigidbody, type and active flag back, then snaps an active wisp
        // back to its target.
        if (wisp == null || !wispTaken) return;
        wispTaken = false;
        wisp.enabled = true;
        Rigidbody rb = wisp.GetComponent<Rigidbody>();
        if (rb != null) rb.isKinematic = savedWispKinematic;
        if (WispTypeField(wisp) != savedWispType) wisp.ChangeWispType(savedWispType);
        if (wisp.gameObject.activeSelf != savedWispActive) wisp.ChangeActiveState(savedWispActive);
        if (savedWispActive) wisp.TeleportToTarget(true);
    }

    // ---- the camera --------------------------------------------------

    private static void TakeCamera()
    {
        CameraController camera = CameraSystem.Instance?.GetCameraController(CameraType.CameraTarget);
        if (camera == null) return;
        // During a story travel the camera isn't taken until the host is in the target scene;
        // TickActive calls this again then.
        if (SceneWait.Travelling(out string travelScene, out _, out _) && PlayerSync.Host?.Scene != travelScene)
            return;

        if (cameraProxy == null)
        {
            var focus = new GameObject("GK2Coop camera focus");
            UnityEngine.Object.DontDestroyOnLoad(focus);
            cameraProxy = focus.transform;
        }
        // Already taken: the camera is pointed at the proxy again at once, leaving
        // savedCameraTarget as it was.
        if (cameraTaken)
        {
            camera.SetTargetInstant(cameraProxy);
            return;
        }

        Transform current = camera.Target;
        // The proxy is never saved as the target to go back to.
        savedCameraTarget = current != null && current != cameraProxy ? current : null;
        Vector3 own = MainGame.PlayerController.View.transform.position;
        cameraTaken = true;
        // In-place watching pans from our view to the host's focus over PanSeconds; otherwise the
        // camera jumps to the host's focus, or to our own view during a story travel or before any
        // director packet.
        if (inPlace && haveDirector)
        {
            cameraProxy.position = hostFocus;
            panDone = false;
            panStartedAt = UnityEngine.Time.unscaledTime;
            camera.SetTarget(cameraProxy, PanSeconds, () => panDone = true);
            return;
        }
        cameraProxy.position = haveDirector && !SceneWait.IsTravelling ? hostFocus : own;
        camera.SetTargetInstant(cameraProxy);
        panDone = true;
    }

    private static void DriveCamera()
    {
        if (!cameraTaken || cameraProxy == null || !haveDirector) return;
        Vector3 from = cameraProxy.position;
        RemotePlayer host = PlayerSync.Host;
        PlayerPhysicalBody body = MainGame.PlayerController?.PhysicalBody;
        // While the host is in another scene, the proxy follows our own body instead of the host's
        // focus.
        Vector3 to = host != null && host.Scene != MainGame.PlayerData?.currentGameSceneId && body != null
            ? body.transform.position
            : hostFocus;
        // In-place the proxy eases slower (factor 8) and never jumps; standing in it eases with 14
        // and jumps gaps beyond 8 m (squared 64).
        if (inPlace)
        {
            float ease = 1f - Mathf.Exp(-8f * UnityEngine.Time.deltaTime);
            cameraProxy.position = Vector3.Lerp(from, to, ease);
            return;
        }
        float follow = 1f - Mathf.Exp(-14f * UnityEngine.Time.deltaTime);
        cameraProxy.position = (to - from).sqrMagnitude > 64f ? to : Vector3.Lerp(from, to, follow);
    }

    /// <summary>Whether the camera has arrived on the host's scene.</summary>
    public static bool CameraReady
    {
        get
        {
            if (phase != Phase.Active) return false;
            // Only an in-place pan is waited for, and for at most 1 s.
            if (!inPlace || cameraProxy == null || !haveDirector) return true;
            return panDone || UnityEngine.Time.unscaledTime - panStartedAt > 1f;
        }
    }

    private static void TickCameraReturn()
    {
        if (!cameraReturning) return;
        CameraController camera = CameraSystem.Instance?.GetCameraController(CameraType.CameraTarget);
        PlayerView view = MainGame.PlayerController?.View;
        if (camera == null || view == null || cameraProxy == null)
        {
            cameraReturning = false;
            return;
        }
        Vector3 from = cameraProxy.position;
        Vector3 to = view.transform.position;
        float ease = 1f - Mathf.Exp(-6f * UnityEngine.Time.deltaTime);
        cameraProxy.position = Vector3.MoveTowards(from, Vector3.Lerp(from, to, ease),
            30f * UnityEngine.Time.deltaTime + 0.02f);
        if ((cameraProxy.position - to).sqrMagnitude < 0.09f
            || UnityEngine.Time.unscaledTime - cameraReturnSince > 2f
            || (from - to).sqrMagnitude > 3600f)
        {
            cameraReturning = false;
            camera.SetTargetInstant(view.transform);
        }
    }

    private static void TickCameraSnap()
    {
        // For up to six frames after an instant release the camera is pointed back at our target;
        // it stops early once the camera is taken again.
        if (snapFrames <= 0) return;
        snapFrames--;
        CameraController camera = CameraSystem.Instance?.GetCameraController(CameraType.CameraTarget);
        if (camera == null || snapTo == null || cameraTaken)
        {
            snapFrames = 0;
            return;
        }
        camera.SetTargetInstant(snapTo);
    }

    private static void ReleaseCamera(bool pan = false, Vector3? landing = null)
    {
        if (!cameraTaken) return;
        cameraTaken = false;
        CameraController camera = CameraSystem.Instance?.GetCameraController(CameraType.CameraTarget);
        PlayerView view = MainGame.PlayerController?.View;
        // Back to the saved target, else our view; the saved one is cleared either way.
        Transform target = savedCameraTarget != null ? savedCameraTarget : view != null ? view.transform : null;
        savedCameraTarget = null;
        if (camera == null || target == null) return;

        Vector3 end = landing ?? target.position;
        // A glide of 0.9 s only when asked and the proxy is within 15 m of the landing spot;
        // otherwise an instant switch followed by six frames of snapping.
        if (pan && cameraProxy != null
            && (cameraProxy.position - end).sqrMagnitude < GlideBackDistance * GlideBackDistance)
        {
            camera.SetTarget(target, 0.9f, null);
            return;
        }
        camera.SetTargetInstant(target);
        // The game may take the camera back for a few frames after a teleport.
        snapTo = target;
        snapFrames = 6;
    }

    // ---- ending ------------------------------------------------------

    private static void Restore(bool returnToSpot)
    {
        PlayerController pc = MainGame.PlayerController;
        // Taken before anything changes the phase or in-place flag.
        bool wasStandingIn = !inPlace && phase == Phase.Active;
        lastReturnAt = UnityEngine.Time.unscaledTime;
        // No pan back after a teleport to another scene; a return within this scene or staying
        // with the host may pan.
        bool panBack = !returnToSpot || savedScene == pc?.PlayerData?.currentGameSceneId;
        Vector3? landing = null;

        // Everything EnterActive took is put back first: wisp, outfit, carried items, screen
        // effects, animation and frozen body.
        ReleaseWisp();
        if (lookApplied && pc?.PlayerData?.customization != null)
        {
            try
            {
                PlayerSync.ApplyLook(pc.View, pc.PlayerData.customization);
                PlayerSync.RestoreOwnArmor(pc);
            }
            catch (Exception ex)
            {
                CoopLog.Warn("Couldn't put our own outfit back: " + ex.Message);
            }
            lookApplied = false;
        }
        if (appliedCarry != null && pc?.PlayerData != null)
        {
            RefreshOverheadMethod?.Invoke(pc.PlayerData, null);
            appliedCarry = null;
        }
        ClearEffects();
        try
        {
            pc?.View?.PlayerAnimation?.SetState(default(AnimationState));
            // A chained pose from the host is broken with its release trigger, so our character
            // isn't left in chains.
            if (IsChainedPose(ownPose))
            {
                pc?.View?.PlayerAnimation?.SetTrigger(ChainsBreak);
                CoopLog.Info($"Our character was still in the host's pose '{ownPose}': out of the chains.");
            }
        }
        catch { }
        ownPose = null;
        FreezeBody(false);

        // A return to a scene that exists here teleports, ends in Returning and releases the
        // camera first; a return within this scene moves us directly and fixes the light.
        bool travelBack = returnToSpot && !string.IsNullOrEmpty(savedScene) && pc != null
                          && savedScene != pc.PlayerData.currentGameSceneId
                          && MainGame.WorldData?.GetGameSceneDataById(savedScene) != null;
        if (returnToSpot && pc != null && !string.IsNullOrEmpty(savedScene))
        {
            CoopLog.Info($"Scene over: back to '{savedScene}' at {savedPosition}.");
            if (travelBack)
            {
                ReleaseCamera();
                Teleport(savedScene, savedPosition, PresetFor(savedScene, savedPreset));
            }
            else
            {
                pc.SetPosition(savedPosition);
                SetPreset(PresetFor(savedScene, savedPreset));
                landing = savedPosition;
            }
            // A saved zero facing is left alone.
            if (savedDirection.sqrMagnitude > 0.0001f)
            {
                pc.PlayerData.Direction = savedDirection;
                pc.View.UpdateAnimationDirection(savedDirection);
            }
        }

        if (!returnToSpot && pc != null)
        {
            CoopLog.Info($"Scene over: staying with the host in '{pc.PlayerData.currentGameSceneId}'.");
            SetPreset(PresetFor(pc.PlayerData.currentGameSceneId, ""));
            RemotePlayer host = PlayerSync.Host;
            bool farOff = host != null && host.HasState && pc.PhysicalBody != null
                          && (pc.PhysicalBody.transform.position - host.Target).sqrMagnitude
                          > FollowAfterScene * FollowAfterScene;
            if ((wasStandingIn || farOff) && host != null && host.HasState
                && host.Scene == pc.PlayerData.currentGameSceneId && pc.PhysicalBody != null)
            {
                if (!wasStandingIn)
                    CoopLog.Info($"The scene took the host {Vector3.Distance(pc.PhysicalBody.transform.position, host.Target):0} m away: going over to them.");
                Vector3 spot = SpotBeside(host.Target, host.Direction);
                MoveBody(spot);
                GuardPlacement(pc.PlayerData.currentGameSceneId, spot);
                landing = spot;
            }
        }

        ReleaseCamera(panBack && !travelBack, landing);
        PlayerSync.RefreshOtherLooks();
        // Held effects from this scene are dropped so the next one starts empty.
        heldScreen.Clear();
        inPlace = false;
        // Only a cross-scene return waits in Returning; otherwise the watch ends here.
        if (travelBack)
        {
            SetPhase(Phase.Returning);
            return;
        }
        SetPhase(Phase.Off);
        StorySync.FinishWatch("the host's scene is over");
    }

    private static void SetPreset(string preset)
    {
        try
        {
            // Empty names and the preset already shown are skipped; failures are only logged.
            if (!string.IsNullOrEmpty(preset) && EnvironmentEngine.Instance != null
                && EnvironmentEngine.Instance.TimesOfDay?.name != preset)
            {
                EnvironmentEngine.Instance.SetTimeOfDayPreset(preset);
                CoopLog.Debug($"Light preset -> '{preset}'.");
            }
        }
        catch (Exception ex)
        {
            CoopLog.Warn($"Setting the light preset '{preset}' failed: {ex.Message}");
        }
    }

    /// <summary>Whether we go back where we were after the scene, rather than staying with the host.</summary>
    private static bool ShouldReturn()
    {
        // Only a fetched player goes back, and not when a fight started around the host or the
        // scene moved the host to another scene.
        if (!fetched) return false;
        if (CombatSync.FightAroundHost)
        {
            CoopLog.Info("The scene led into a fight; staying with the host.");
            return false;
        }
        string hostScene = PlayerSync.Host?.Scene;
        if (!string.IsNullOrEmpty(startHostScene) && !string.IsNullOrEmpty(hostScene) && hostScene != startHostScene)
        {
            CoopLog.Info($"The scene took the host from '{startHostScene}' to '{hostScene}'; staying with them.");
            return false;
        }
        return true;
    }

    /// <summary>The host's scene is over: we end once the host is really free.</summary>
    public static void RequestEnd()
    {
        // Only the first request counts until the end runs or is cancelled.
        if (endAt >= 0f) return;
        endAt = UnityEngine.Time.unscaledTime + EndGrace;
        endRequestedAt = UnityEngine.Time.unscaledTime;
        // During a story travel the host is measured from the travel's landing spot, not from
        // where they stand.
        hostSpotAtEnd = SceneWait.Travelling(out _, out Vector3 travelSpot, out _)
            ? travelSpot
            : PlayerSync.Host?.Target ?? Vector3.zero;
    }

    private static bool HostIsReallyFree()
    {
        // True with no host, or a host in another scene; false during a story travel or while the
        // host is locked (up to 600 s). Example: fetched into the host's scene, end asked at t:
        // Tick first asks at t + 2.5 s and we go at t + 10 s. Not fetched: free once the host with
        // free controls walks 0.75 m or 3 s pass, else after 1.5 m or 5 s.
        RemotePlayer host = PlayerSync.Host;
        if (host == null || !host.HasState) return true;
        if (SceneWait.IsTravelling) return false;
        if (host.Scene != MainGame.PlayerData?.currentGameSceneId && !string.IsNullOrEmpty(host.Scene)) return true;
        float since = UnityEngine.Time.unscaledTime - endRequestedAt;
        if (host.MovementLocked && since < LockedHoldMax) return false;

        PlayerData data = MainGame.PlayerData;
        bool awayFromOwn = fetched && data != null && !string.IsNullOrEmpty(savedScene)
                           && savedScene != data.currentGameSceneId;
        if (!awayFromOwn && host.ControlsFree
            && (Vector3.Distance(host.Target, hostSpotAtEnd) > 0.75f || since > 3f))
            return true;
        if (awayFromOwn) return since > FreeAfterFetched;
        return Vector3.Distance(host.Target, hostSpotAtEnd) > 1.5f || since > FreeAfter;
    }

    public static void NoteOwnPose(string trigger)
    {
        // Remembered so Restore can see whether our character was left in a chained pose.
        ownPose = trigger;
    }

    private static bool IsChainedPose(string trigger)
        => !string.IsNullOrEmpty(trigger) && trigger.StartsWith("mc_chained_") && trigger != ChainsBreak;

    /// <summary>The host went through a door within our scene: we follow.</summary>
    public static void FollowDoor(string scene, Vector3 position, string preset)
    {
        PlayerController pc = MainGame.PlayerController;
        if (pc?.PlayerData == null || Engaged || IsTeleporting() || pc.PlayerData.currentGameSceneId != scene) return;
        RemotePlayer host = PlayerSync.Host;
        Vector3 spot = SpotBeside(position, host != null ? host.Direction : Vector2.zero);
        Teleports++;
        CoopLog.Info($"The host went through a door to {position} (light '{preset}'): following.");
        GuardPlacement(scene, spot);
        // A refused teleport falls back to moving us and setting the light directly.
        if (!PlayerController.Teleport(new CoopTeleportData(scene, spot, preset)))
        {
            CoopLog.Warn("The game refused to take us through the door; moving us there.");
            pc.SetPosition(spot);
            SetPreset(PresetFor(scene, preset));
        }
    }

    public static void CancelEnd()
    {
        // Drops a pending end without touching anything else; a later RequestEnd starts a fresh
        // one.
        endAt = -1f;
    }

    /// <summary>
    /// Stops standing in at once, staying where we are.
    /// </summary>
    public static void ForceStop()
    {
        // Restore(false) keeps us where we are; the phase and end are cleared even if Restore
        // threw.
        if (Engaged)
        {
            try { Restore(false); }
            catch (Exception ex) { CoopLog.Error("Restoring our character after standing in failed", ex); }
        }

        phase = Phase.Off;
        endAt = -1f;
    }

    private static bool IsScreenEffect(byte op)
        => op == OpFade || op == OpPostProcess || op == OpLightOverride || op == HudEffect || op == CinematicEffect;

    /// <summary>Screen effects that arrived before we were standing in, applied now.</summary>
    private static void ApplyHeldScreen()
    {
        // Black is now the host's to open or keep, so our own blackout no longer ends it.
        blackedOut = false;
        if (heldScreen.Count == 0) return;
        // Copied and cleared before applying, so nothing applied here ends up held again.
        var held = new List<HeldEffect>(heldScreen.Values);
        heldScreen.Clear();
        foreach (HeldEffect effect in held)
        {
            // A held fade is shown at once.
            int kind = (effect.Op == OpFade || effect.Op == SleepFadeEffect) && effect.Kind <= 1
                ? effect.Kind + 2
                : effect.Kind;
            // HUD, bars and sleep screen go through ApplyStoryEffect; bars get a = 1, so they
            // appear without animation.
            if (effect.Op == HudEffect || effect.Op == CinematicEffect || effect.Op == SleepFadeEffect)
            {
                effectsUsed = true;
                ApplyingRemote = true;
                try
                {
                    ApplyStoryEffect(effect.Op, effect.Text, effect.Op == CinematicEffect ? 1f : effect.A,
                        effect.B, effect.C, kind);
                }
                catch (Exception ex)
                {
                    CoopLog.Warn("Applying the host's HUD state failed: " + ex.Message);
                }
                finally
                {
                    ApplyingRemote = false;
                }
                continue;
            }
            ApplyEffect(effect.Op, effect.Text, effect.A, effect.B, effect.C, kind);
        }
        CoopLog.Debug($"Applied {held.Count} screen effect(s) from before we were in place.");
    }

    /// <summary>The host's screen effects: only while we show their scene (held until then).</summary>
    private static void ApplyEffect(byte op, string text, float a, float b, float c, int kind)
    {
        // Before the scene is shown, screen effects are kept per op (the latest of each wins), and
        // only while arriving or active; anything else is dropped.
        if (!Showing)
        {
            if (IsScreenEffect(op) && Active)
                heldScreen[op] = new HeldEffect { Op = op, Text = text, A = a, B = b, C = c, Kind = kind };
            return;
        }

        effectsUsed = true;
        // ApplyingRemote stays set during the replay so the game's own hooks see it, and is
        // cleared in finally even if the effect throws.
        ApplyingRemote = true;
        try
        {
            switch (op)
            {
                case OpFade:
                {
                    UIFade fade = LazyUI.Get<UIFade>();
                    if (fade == null) break;
                    switch (kind)
                    {
                        // Kind 0 fades in over a seconds, 1 fades out, 2 and 3 do the same at
                        // once.
                        case 0: fade.FadeIn(a); break;
                        case 1: fade.FadeOut(a); break;
                        case 2: fade.FadeInInstant(); break;
                        case 3: fade.FadeOutInstant(); break;
                    }
                    break;
                }

                case OpCameraAnim:
                    CameraSystem.Instance?.MainCamera?.PlayAnimation(text, () => { });
                    break;

                case OpPostProcess:
                    if (string.IsNullOrEmpty(text)) CameraSystem.Instance?.MainCamera?.ResetPostProcessProfile();
                    else CameraSystem.Instance?.MainCamera?.SetPostProcessProfile(text);
                    break;

                case OpLightOverride:
                    if (string.IsNullOrEmpty(text)) EnvironmentEngine.Instance?.ApplyOverridePreset((LightEnvironmentPreset)null, 0f);
                    else EnvironmentEngine.Instance?.ApplyOverridePreset(text, a);
                    break;

                case OpShake:
                    // A negative kind shakes without a noise type; otherwise kind is the noise
                    // type, with a, b and c passed through.
                    if (kind < 0)
                        CameraSystem.Instance?.GetCameraController(CameraType.CameraTarget)
                            ?.ShakeCamera(a, b, c);
                    else
                        CameraSystem.Instance?.GetCameraController(CameraType.CameraTarget)
                            ?.ShakeCamera((CameraNoiseType)kind, a, b, c);
                    break;
            }
        }
        catch (Exception ex)
        {
            CoopLog.Warn($"Replaying the host's scene effect {op} '{text}' failed: {ex.Message}");
        }
        finally
        {
            ApplyingRemote = false;
        }
    }

    public static void OnDirector(ulong sender, FastBufferReader reader)
    {
        // The op is read before the role check, and the whole payload of an effect before the
        // in-world check.
        reader.ReadValueSafe(out byte op);
        if (CoopSession.Role != CoopRole.Client) return;

        if (op == OpDirector)
        {
            hostFocus = CoopMessages.ReadVector3(ref reader);
            reader.ReadValueSafe(out byte active);
            hostWispPosition = CoopMessages.ReadVector3(ref reader);
            reader.ReadValueSafe(out hostWispScale);
            reader.ReadValueSafe(out int wispType);
            hostPreset = CoopMessages.ReadString(ref reader);
            var host = PlayerSync.Host;
            // The preset is recorded for the host's scene only when the host is settled in one, so
            // a transition doesn't file it under the wrong scene.
            if (host != null && !host.Transitioning && !string.IsNullOrEmpty(host.Scene)
                && !string.IsNullOrEmpty(hostPreset))
                hostPresetIn[host.Scene] = hostPreset;
            hostWispActive = active != 0;
            hostWispType = (WispType)wispType;
            haveDirector = true;
            return;
        }

        string text = CoopMessages.ReadString(ref reader);
        reader.ReadValueSafe(out float a);
        reader.ReadValueSafe(out float b);
        reader.ReadValueSafe(out float c);
        reader.ReadValueSafe(out int kind);
        if (!CoopSession.ClientInWorld) return;

        // Story effects apply as AppliesOutsideStandIn decides, or else only while the scene is
        // shown; unshown HUD, bars and sleep screen are held while arriving or active, and the
        // rest dropped.
        if (op >= SoundEffect)
        {
            if (!AppliesOutsideStandIn(op, out bool apply)) apply = Showing;
            if (!apply)
            {
                // Not showing the host's scene yet: its HUD, bars and sleep screen wait for it.
                if ((op == HudEffect || op == CinematicEffect || op == SleepFadeEffect) && Active)
                    heldScreen[op] = new HeldEffect { Op = op, Text = text, A = a, B = b, C = c, Kind = kind };
                return;
            }
            ApplyingRemote = true;
            try
            {
                // Path points and world FX don't set effectsUsed, since ClearEffects has nothing
                // of theirs to undo.
                if (op != GdPointEffect && op != FxEffect) effectsUsed = true;
                ApplyStoryEffect(op, text, a, b, c, kind);
            }
            catch (Exception ex)
            {
                CoopLog.Warn($"Replaying the host's story effect {op} '{text}' failed: {ex.Message}");
            }
            finally { ApplyingRemote = false; }
            return;
        }

        ApplyEffect(op, text, a, b, c, kind);
    }

    /// <summary>
    /// Debug snapshot for the log.
    /// </summary>
    public static string Describe()
        => CoopSession.Role == CoopRole.Host
            ? $"director story={StorySync.HostStoryActive}"
            : $"phase={phase} saved='{savedScene}' director={haveDirector} preset='{hostPreset}' " +
              $"wisp={hostWispActive} teleports={Teleports} joinFix={joinFixPending || joinArriving}";

    // ---- story effects -----------------------------------------------

    /// <summary>
    /// Story effects that apply whether or not we stand in, and whether they apply now.
    /// </summary>
    private static bool AppliesOutsideStandIn(byte op, out bool apply)
    {
        // Returns true when this op is decided here, with apply saying whether it runs now; false
        // leaves the decision to Showing.
        apply = false;
        if (op == EndGameEffect) { apply = true; return true; } // the credits
        if (op is GdPointEffect or NoticeEffect or ArrowEffect) { apply = true; return true; } // path points, notifications, the tutorial arrow
        if (op is FxEffect or SoundEffect or PlaylistEffect) // only where the host is in our scene
        {
            var p = PlayerSync.Host;
            apply = p != null && p.Scene == MainGame.PlayerData?.currentGameSceneId;
            return true;
        }
        return false;
    }

    private static void ApplyStoryEffect(byte op, string text, float a, float b, float c, int kind)
    {
        switch (op)
        {
            case SoundEffect:
                // Kind 1 stops the named sound; any other kind plays it.
                if (kind == 1) LazyAudio.Stop(text);
                else LazyAudio.Play(text);
                break;

            case PlaylistEffect:
                ApplyPlaylist(text, a, kind);
                break;

            case FxEffect:
                WorldFX.Spawn(new Vector3(a, b, c), text);
                break;

            case HudEffect:
                // Applied as just the visibility state.
                GUIElements.Instance?.SetVisibilityState(kind == 1);
                hudHidden = kind != 1;
                break;

            case GdPointEffect:
                // Every point with this id is set, and only a change is logged; an unknown id
                // yields an empty list.
                foreach (GDPointData point in MainGame.Instance?.GameSave?.worldData
                             ?.gdPointsData?.GetGDPointsDataById(text)
                         ?? new List<GDPointData>())
                    if (point != null && point.Enabled != (kind == 1))
                    {
                        point.Enabled = kind == 1;
                        CoopLog.Debug($"Path point '{text}' {(kind == 1 ? "opened" : "closed")} by the host's story.");
                    }
                break;

            case NoticeEffect:
            {
                // The text is "first|second": kind 1 shows a body notification with the first
                // part; otherwise a text notification with an icon, the second part or empty.
                string[] p = (text ?? "").Split('|');
                if (kind == 1) LazySingleton<UINotificator>.Instance.ShowNewBodyNotification(p[0]);
                else LazySingleton<UINotificator>.Instance.ShowSimpleTextWithIconNotification(p[0], p.Length > 1 ? p[1] : "");
                break;
            }

            case TutorialEffect:
                (LazyUI.GetWindow<UITutorialWindow>() as LazyWindow<UITutorialWindowData>)
                    ?.Open(new UITutorialWindowData(text));
                break;

            case ArrowEffect:
            {
                // An empty or unknown target detaches the arrow.
                WgoData target = string.IsNullOrEmpty(text) ? null : MainGame.WorldData?.GetWgoData(SGuid.Parse(text));
                if (target != null) LazySingleton<UITutorialArrow>.Instance.Attach(target);
                else LazySingleton<UITutorialArrow>.Instance.UnAttach();
                break;
            }

            case SleepFadeEffect:
                ApplySleepFade(kind, (int)a);
                break;

            case TextFadeEffect:
                // Several lines go in as a list; one line as a plain string.
            {
                var textFade = LazyUI.Get<UIFadeWithText>();
                if (textFade != null)
                {
                    // kind carries the delay in milliseconds: 1500 gives 1.5 s.
                    string[] lines = (text ?? "").Split(TextSeparator);
                    if (lines.Length > 1)
                        textFade.ScreenTextFade(new List<string>(lines),
                            fadeIn: a, stay: b, fadeOut: c, delayTime: kind / 1000f);
                    else
                        textFade.ScreenTextFade(text ?? "", fadeIn: a, stay: b, fadeOut: c,
                            delayTime: kind / 1000f);
                    CoopLog.Info($"Showing the host's text screen '{(text ?? "").Replace(TextSeparator, '/')}'.");
                }
                break;
            }

            case CinematicEffect:
            {
                UICinematic cine = LazyUI.Get<UICinematic>();
                if (cine == null) break;
                // a above 0.5 switches the bars without animation; cinematicShown lets
                // ClearStoryEffects take shown bars down.
                if (kind == 1) { cine.EnableCinematic(null, a > 0.5f); cinematicShown = true; }
                else { cine.DisableCinematic(null, a > 0.5f); cinematicShown = false; }
                break;
            }

            case EndGameEffect:
                CoopLog.Info("The host's game is complete: the credits.");
                // kind 1 is passed on as the first argument of CompleteGame.
                MainGame.Instance?.CompleteGame(kind == 1, null);
                break;
        }
    }

    private static void ApplyPlaylist(string text, float duration, int kind)
    {
        musicChanged = true;
        // The text is "playlist|track"; kind is the playlist control type, and a duration of 0 or
        // less uses the calls without a duration.
        string[] parts = (text ?? "").Split('|');
        string playlist = parts[0];
        string track = parts.Length > 1 ? parts[1] : "";
        switch ((Flow_PlaylistControl.ControlType)kind)
        {
            case Flow_PlaylistControl.ControlType.Play:
                if (duration <= 0f) LazyAudio.PlayPlaylist(playlist);
                else LazyAudio.PlayPlaylist(playlist, duration);
                break;
            case Flow_PlaylistControl.ControlType.Pause:
            case Flow_PlaylistControl.ControlType.Mute:
                if (duration <= 0f) LazyAudio.PausePlaylist(playlist);
                else LazyAudio.PausePlaylist(playlist, duration);
                break;
            case Flow_PlaylistControl.ControlType.Unmute:
            case Flow_PlaylistControl.ControlType.Unpause:
                if (duration <= 0f) LazyAudio.UnPausePlaylist(playlist);
                else LazyAudio.UnPausePlaylist(playlist, duration);
                break;
            case Flow_PlaylistControl.ControlType.Stop:
                if (duration <= 0f) LazyAudio.StopPlaylist(playlist);
                else LazyAudio.StopPlaylist(playlist, duration);
                break;
            case Flow_PlaylistControl.ControlType.PlayNext:
                LazyAudio.PlayNextTrack(playlist);
                break;
            case Flow_PlaylistControl.ControlType.PlayTrack:
                // A track is only played when one was named.
                if (!string.IsNullOrEmpty(track)) LazyAudio.PlayTrackInPlaylist(track, playlist);
                break;
        }
    }

    private static void ApplySleepFade(int kind, int anim)
    {
        UISleepFade sleep = LazyUI.Get<UISleepFade>();
        if (sleep == null) return;
        // Kinds 0 and 2 show the sleep screen (2 at once) with the host's hair and beard; 1 fades
        // it out; 3 passes true to FadeOut.
        switch (kind)
        {
            case 0:
            case 2:
                sleep.FadeIn(null, default(FadeFlag), false, (SleepAnimType)anim, kind == 2);
                ShowHostInBed(sleep);
                sleepFadeShown = true;
                break;
            case 1:
                sleep.FadeOut(null, false);
                sleepFadeShown = false;
                break;
            case 3:
                sleep.FadeOut(null, true);
                sleepFadeShown = false;
                break;
        }
        string state = kind == 0 || kind == 2 ? $"up ({(SleepAnimType)anim})" : "down";
        CoopLog.Debug("The host's sleep screen: " + state + (kind >= 2 ? " at once" : "") + ".");
    }

    /// <summary>The sleep screen shows the host's hair and beard, not ours.</summary>
    private static void ShowHostInBed(UISleepFade sleep)
    {
        try
        {
            // The image names are built from the host's beard and hairstyle ids plus a fixed
            // suffix; no host skin, or no method, leaves ours as it is.
            SkinPresetGK2 skin = PlayerSync.Host?.Body?.PlayerView?.PlayerAnimation?.SkinPreset;
            if (skin == null || SleepSkinPartMethod == null) return;
            SleepSkinPartMethod.Invoke(null,
                new object[] { SleepBeardField(sleep), skin.beard.id.ToString() + "_brd_static_down", skin, skin.beard });
            SleepSkinPartMethod.Invoke(null,
                new object[] { SleepHairField(sleep), skin.hairstyle.id.ToString() + "_hrs_static_down", skin, skin.hairstyle });
        }
        catch (Exception ex)
        {
            CoopLog.Debug("Putting the host's look in the bed failed: " + ex.Message);
        }
    }

    /// <summary>What the host's story left on our screen goes when we stop standing in.</summary>
    private static void ClearStoryEffects()
    {
        // The sleep screen is only taken down when we aren't sleeping or between sleep states
        // ourselves.
        if (sleepFadeShown)
        {
            sleepFadeShown = false;
            EnergySystem energy = MainGame.PlayerController?.PlayerData?.energySystem;
            UISleepFade sleep = LazyUI.Get<UISleepFade>();
            if (sleep != null && sleep.IsFadeShowing
                && (energy == null || !energy.IsSleeping && !energy.IsInTransitionBetweenSleep))
                sleep.FadeOut(null, true);
        }
        if (cinematicShown)
        {
            cinematicShown = false;
            LazyUI.Get<UICinematic>()?.DisableCinematic(null, true);
        }
        if (hudHidden)
        {
            hudHidden = false;
            GUIElements.Instance?.SetVisibilityState(true);
        }
        // Any playlist change from the host ends with all playlists stopped and "gameplay" played.
        if (musicChanged)
        {
            musicChanged = false;
            LazyAudio.StopAllPlaylistsImmediately();
            LazyAudio.PlayPlaylist("gameplay");
        }
    }

    private static void ClearEffects()
    {
        // Runs only after an effect was used; fade, post-process and light override are reset
        // together with the story effects, under ApplyingRemote.
        if (!effectsUsed) return;
        effectsUsed = false;
        ApplyingRemote = true;
        try
        {
            ClearStoryEffects();
            var fade = LazyUI.Get<UIFade>();
            if (fade != null && fade.IsFadeShowing) fade.FadeOutInstant();
            CameraSystem.Instance?.MainCamera?.ResetPostProcessProfile();
            EnvironmentEngine.Instance?.ApplyOverridePreset((LightEnvironmentPreset)null, 0f);
        }
        catch (Exception ex)
        {
            CoopLog.Warn($"Clearing the host's scene effects failed: {ex.Message}");
        }
        finally
        {
            ApplyingRemote = false;
        }
    }

    /// <summary>
    /// One screen effect kept until we show the host's scene, with the same fields as a message.
    /// </summary>
    private struct HeldEffect
    {
        public byte Op;
        public string Text;
        public float A;
        public float B;
        public float C;
        public int Kind;
    }
}
