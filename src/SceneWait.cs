using System;
using System.Collections.Generic;
using System.Linq;
using GameplayEngine.Instances.Characters.Players;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// Keeps a partner from turning up in an empty room.
    ///
    /// When the host's story teleports it to another scene, the partners standing in with it are sent
    /// there too, and the host holds its arrival until they have loaded the scene or a bounded time
    /// (45 s) has passed. The host also holds story lines and answer menus, and stops time when a scene
    /// starts, until the partners who are coming have got there.
    /// </summary>
    internal static class SceneWait
    {
        // The scene the host's held arrival waits on, or null.
        private static string waitScene;
        private static Action heldArrival;
        private static float heldSince;
        private static float armedAt = -100f;           // when the host armed the current wait
        private static float nextNotice;

        // The partners the held arrival waits for.
        private static List<ulong> waitFor = new List<ulong>();

        // The light each partner last reported.
        private static readonly Dictionary<ulong, string> partnerLight = new Dictionary<ulong, string>();

        public static int Holds;    // times we actually delayed an arrival, for the status line
        private static string sentLight;
        private static float nextLightCheck;

        // The host is sending us on, and we're going.
        private static string travelScene;
        private static Vector3 travelPosition;
        private static string travelPreset;
        private static float travelAt = -100f;
        private static float fetchedUntil = -100f;      // while we've said we're coming to watch the host's scene

        /// <summary>
        /// Both ends read these codes from the wire, so host and partner must agree on their
        /// values.
        /// </summary>
        private const byte OpTravel = 1, OpFetch = 2, OpComing = 3, OpDoor = 4, OpLight = 5;
        private const float MaxWait = 45f;

        public static void Reset()
        {
            // Time is restarted before the held lines and arrival run, so they never run with the
            // world stopped.
            Unfreeze("session over");
            sceneWasOn = false;
            ReleaseLines("session over");
            askedAt.Clear();
            coming.Clear();
            notComing.Clear();
            fetchedUntil = -100f;
            ReleaseArrival("session over");
            // ReleaseArrival only clears waitScene when an arrival was held, so it is cleared here
            // too.
            waitScene = null;
            waitFor = new List<ulong>();
            travelScene = null;
            partnerLight.Clear();
            sentLight = null;
            nextLightCheck = 0f;
        }

        // ---- the Petri light -------------------------------------------------------------------------

        /// <summary>Tells the host which time-of-day preset we're in whenever it changes, checked once a second.</summary>
        private static void TickLight()
        {
            if (!CoopSession.ClientInWorld || Time.unscaledTime < nextLightCheck)
            {
                return;
            }
            // Real time is used so the check keeps running while the host has time stopped.
            nextLightCheck = Time.unscaledTime + 1f;

            var preset = MainGame.Instance?.GameSave?.environmentData?.timeOfDayPresetName;
            // Only a change is sent. sentLight is cleared on Reset, so a new session sends the
            // preset again.
            if (string.IsNullOrEmpty(preset) || preset == sentLight)
            {
                return;
            }
            sentLight = preset;

            // A using variable can't be passed by ref, so the writer is used through a local copy;
            // the using still disposes the buffer.
            using var buffer = CoopMessages.NewWriter();
            var writer = buffer;
            writer.WriteValueSafe(OpLight);
            CoopMessages.WriteString(ref writer, preset);
            CoopMessages.SendToHost("GK2Coop.Travel", writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>The light a ready partner last reported, if they're standing in this scene within the
        /// given distance of the position.</summary>
        public static string LightNear(string scene, Vector3 position, float within)
        {
            // The first matching partner in ReadyClients order wins.
            foreach (var id in CoopSession.ReadyClients)
            {
                var remote = PlayerSync.Get(id);
                if (remote == null || !remote.HasState || remote.Scene != scene)
                {
                    continue;
                }
                if (!partnerLight.TryGetValue(id, out var preset))
                {
                    continue;
                }
                var p = remote.Position;
                // Only horizontal distance counts; height is ignored. Squared values are compared,
                // e.g. within 10 means up to 100.
                if (new Vector2(p.x - position.x, p.z - position.z).sqrMagnitude <= within * within)
                {
                    return preset;
                }
            }
            return null;
        }

        // ---- host side -------------------------------------------------------------------------------

        public static void OnHostTeleport(TeleportDataBase data)
        {
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || data == null)
            {
                return;
            }
            // Teleports the mod starts itself are not story travel, and sending partners on for
            // them would chain more travel.
            if (data is CoopTeleportData)
            {
                return; // one of ours — not the story
            }

            var from = MainGame.PlayerData?.currentGameSceneId;
            var to = data.GetDestinationSceneData()?.id;

            // Through a door to elsewhere in the same scene.
            if (!string.IsNullOrEmpty(to) && to == from)
            {
                OnHostDoor(data, to);
                return;
            }

            // Partners standing in with us go along; during the guided intro every ready partner does.
            var intro = TutorialSync.GuidedIntro;
            // During the guided intro every ready partner goes, whether standing in or not.
            var travellers = PlayerSync.Remotes.Where(r => (r.StandingIn || intro) && CoopSession.ReadyClients.Contains(r.ClientId)).ToList();
            // With no travellers or no destination nothing is armed, and any earlier wait stays as
            // it was.
            if (travellers.Count == 0 || string.IsNullOrEmpty(to))
            {
                return;
            }

            // Any arrival still held from an earlier teleport runs now, before the wait is
            // re-armed for the new destination and partners.
            ReleaseArrival("another teleport");
            waitScene = to;
            armedAt = Time.unscaledTime;
            waitFor = travellers.Select(r => r.ClientId).ToList();

            var position = data.GetPosition();
            // An empty preset is sent as "outdoor", so the partner always receives a name.
            var preset = string.IsNullOrEmpty(data.environmentPreset) ? "outdoor" : data.environmentPreset;

            // One message is written once and sent to each traveller in turn.
            using var buffer = CoopMessages.NewWriter();
            var writer = buffer;
            writer.WriteValueSafe(OpTravel);
            CoopMessages.WriteString(ref writer, to);
            CoopMessages.WriteVector3(ref writer, position);
            CoopMessages.WriteString(ref writer, preset);
            foreach (var id in waitFor)
            {
                CoopMessages.SendTo("GK2Coop.Travel", id, writer, NetworkDelivery.ReliableSequenced);
            }

            CoopLog.Info($"Story teleport to '{to}' at {position}: {waitFor.Count} partner(s) go there now, and our arrival waits for them.");
        }

        /// <summary>A door within the host's scene. Only during the guided intro are the partners in the
        /// same scene who aren't standing in brought through it too.</summary>
        private static void OnHostDoor(TeleportDataBase data, string scene)
        {
            if (!TutorialSync.GuidedIntro)
            {
                return;
            }
            var travellers = PlayerSync.Remotes.Where(r => !r.StandingIn && r.Scene == scene
                && CoopSession.ReadyClients.Contains(r.ClientId)).ToList();
            if (travellers.Count == 0)
            {
                return;
            }

            var position = data.GetPosition();
            var preset = string.IsNullOrEmpty(data.environmentPreset) ? "outdoor" : data.environmentPreset;
            using var buffer = CoopMessages.NewWriter();
            var writer = buffer;
            writer.WriteValueSafe(OpDoor);
            CoopMessages.WriteString(ref writer, scene);
            CoopMessages.WriteVector3(ref writer, position);
            CoopMessages.WriteString(ref writer, preset);
            foreach (var remote in travellers)
            {
                CoopMessages.SendTo("GK2Coop.Travel", remote.ClientId, writer, NetworkDelivery.ReliableSequenced);
            }

            CoopLog.Info($"Through a door to {position} in '{scene}' (the intro): {travellers.Count} partner(s) come along.");
        }

        /// <summary>
        /// Gives an arrival somewhere to wait: if we're on the way to this scene and partners are
        /// loading it, the returned delegate is what they run once it's safe. Null if there's nothing
        /// to wait for.
        /// </summary>
        public static Action HoldArrival(string sceneId, Action arrival)
        {
            if (CoopSession.Role != CoopRole.Host || waitScene == null || sceneId != waitScene)
            {
                return null;
            }
            // An arrival more than 60 s after the wait was armed is not held. This bounds a stale
            // waitScene left by a teleport whose arrival never came.
            if (Time.unscaledTime - armedAt > 60f)
            {
                return null;
            }

            return () =>
            {
                if (StillLoading().Count == 0)
                {
                    CoopLog.Info($"Arrived in '{sceneId}'; partners are already there.");
                    waitScene = null;
                    arrival?.Invoke();
                    return;
                }

                Holds++;
                // A null arrival becomes a no-op so heldArrival is still non-null and Tick treats
                // the arrival as held.
                heldArrival = arrival ?? (() => { });
                heldSince = Time.unscaledTime;
                nextNotice = 0f;
                CoopLog.Info($"Loaded '{sceneId}'; holding our arrival until partners have loaded it too.");
            };
        }

        private static List<ulong> StillLoading()
        {
            var still = new List<ulong>();
            foreach (var id in waitFor)
            {
                var remote = PlayerSync.Get(id);
                // Partners who left or aren't ready are dropped from the wait, not held for.
                if (remote == null || !CoopSession.ReadyClients.Contains(id))
                {
                    continue; // gone, or a client who never came — not worth holding the floor for
                }
                // A partner who stopped standing in is no longer waited for, except in the guided
                // intro, where everyone travels.
                if (!remote.StandingIn && !TutorialSync.GuidedIntro)
                {
                    continue;
                }
                if (remote.Scene != waitScene || remote.Transitioning)
                {
                    still.Add(id);
                }
            }
            return still;
        }

        public static void Tick()
        {
            if (CoopSession.Role == CoopRole.Client)
            {
                TickLight();
                TickPartner();
                return;
            }
            if (CoopSession.Role != CoopRole.Host)
            {
                return;
            }

            // Line holding and the scene-start freeze run every host frame, whether or not an
            // arrival is held.
            TickLines();

            if (heldArrival == null)
            {
                return;
            }

            var still = StillLoading();
            if (still.Count == 0)
            {
                ReleaseArrival("everyone has loaded");
                return;
            }

            // The 45 s runs from when the arrival was held, not from when the wait was armed.
            if (Time.unscaledTime - heldSince > MaxWait)
            {
                ReleaseArrival($"waited {MaxWait:0} s");
                return;
            }

            if (Time.unscaledTime >= nextNotice)
            {
                // The toast lasts 3.2 s and repeats every 3 s, so the notice stays up without a
                // gap.
                nextNotice = Time.unscaledTime + 3f;
                var names = string.Join(", ", still.Select(id => PartnerProfiles.NameOf(id) ?? $"Player {id}"));
                CoopRunner.Toast($"Waiting for {names} to load the area...", 3.2f);
            }
        }

        private static void ReleaseArrival(string why)
        {
            // The held arrival is taken and cleared before it runs, so a teleport it triggers,
            // which calls this again, can't run it twice. A throwing arrival is logged, not
            // rethrown, so the host's tick keeps going.
            var arrival = heldArrival;
            heldArrival = null;
            if (arrival == null)
            {
                return;
            }
            // waitScene is cleared only when something was actually held; with nothing held it is
            // left as it was.
            waitScene = null;
            CoopLog.Info($"Carrying on with our arrival ({why}, after {Time.unscaledTime - heldSince:0.0} s).");
            try
            {
                arrival();
            }
            catch (Exception e)
            {
                CoopLog.Error("Finishing our held arrival failed", e);
            }
        }

        // ---- client side -----------------------------------------------------------------------------

        public static void OnTravel(ulong sender, FastBufferReader reader)
        {
            // Every operation shares one message name; the first byte picks the operation. The
            // rest is read only for an operation meant for this role, and anything else is
            // dropped.
            reader.ReadValueSafe(out byte operation);
            if (operation == OpLight)
            {
                if (CoopSession.Role == CoopRole.Host)
                {
                    var light = CoopMessages.ReadString(ref reader);
                    // An empty name or one over 64 characters is dropped, so the host keeps the
                    // last valid one.
                    if (!string.IsNullOrEmpty(light) && light.Length <= 64)
                    {
                        partnerLight[sender] = light;
                    }
                }
                return;
            }

            if (operation == OpComing && CoopSession.Role == CoopRole.Host)
            {
                reader.ReadValueSafe(out byte yes);
                OnComing(sender, yes != 0);
                return;
            }
            if (operation == OpFetch && CoopSession.Role == CoopRole.Client)
            {
                OnFetch();
                return;
            }
            if (operation == OpDoor && CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld)
            {
                var doorScene = CoopMessages.ReadString(ref reader);
                var doorPosition = CoopMessages.ReadVector3(ref reader);
                var doorPreset = CoopMessages.ReadString(ref reader);
                StandIn.FollowDoor(doorScene, doorPosition, doorPreset);
                return;
            }

            if (operation != OpTravel || CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld)
            {
                return;
            }

            var scene = CoopMessages.ReadString(ref reader);
            var position = CoopMessages.ReadVector3(ref reader);
            var preset = CoopMessages.ReadString(ref reader);

            // A partner who can't travel only goes along during the opening; otherwise the travel
            // is logged and ignored.
            if (!StandIn.CanTravel)
            {
                // During the opening we go along wherever the host goes, even when we can't travel ourselves.
                if (TutorialSync.Active)
                {
                    StandIn.TravelAlong(scene, position, preset);
                    return;
                }

                CoopLog.Info($"The host's story is going to '{scene}', but we're not watching it.");
                return;
            }

            travelScene = scene;
            travelPosition = position;
            travelPreset = preset;
            travelAt = Time.unscaledTime;

            StandIn.OnTravel(position);

            CoopLog.Info($"The host's story is going to '{scene}': going there now.");
        }

        /// <summary>Where the host is sending us, while we're on the way.</summary>
        public static bool Travelling(out string scene, out Vector3 position, out string preset)
        {
            scene = travelScene;
            position = travelPosition;
            preset = travelPreset;
            return travelScene != null;
        }

        /// <summary>True while the host is sending us somewhere.</summary>
        public static bool IsTravelling => travelScene != null;

        /// <summary>Forget where the host was sending us.</summary>
        public static void CancelTravel()
        {
            travelScene = null;
        }

        private static void TickPartner()
        {
            if (travelScene == null)
            {
                return;
            }

            var host = PlayerSync.Host;
            // The host counts as arrived only once its reported scene matches and it is no longer
            // transitioning.
            if (host != null && host.HasState && host.Scene == travelScene && !host.Transitioning)
            {
                CoopLog.Info($"The host has arrived in '{travelScene}' too.");
                travelScene = null;
                return;
            }

            // Give up after a while, or once we can no longer travel, so a lost packet can't strand us.
            if (Time.unscaledTime - travelAt > 75f || !StandIn.CanTravel)
            {
                CoopLog.Info($"Stopped waiting for the host in '{travelScene}'.");
                travelScene = null;
            }
        }

        // ---- the first arrival -----------------------------------------------------------------------

        private static bool HostInScene() => StorySync.HostSceneNow();

        // ---- host side: holding a line until the partners are there ----------------------------------

        // The host's story lines and answer menus are held while partners who are coming are still on
        // their way, and replayed in order once they're here or the wait runs out.
        private static readonly List<Action> heldLines = new List<Action>();
        private static readonly Dictionary<ulong, float> askedAt = new Dictionary<ulong, float>();  // partners asked whether they're coming
        private static readonly HashSet<ulong> coming = new HashSet<ulong>();      // said yes: the host waits for them
        private static readonly HashSet<ulong> notComing = new HashSet<ulong>();   // said no, left, or given up on
        private static float linesHeldSince, nextLineNotice;
        private const float AskWait = 2f;       // how long an unanswered ask is waited on
        private const float MaxLineWait = 45f;
        private static bool replayingLines;

        public static int LineHolds;
        private static float lastInSceneAt = -100f;     // when the host was last standing in the scene

        // ---- the host arriving in a scene the partners are waiting for -------------------------------

        // When the host's scene starts with a partner still on the way, time is stopped until every
        // partner who is coming is standing in the same scene, or a bounded wait runs out.
        private static bool sceneWasOn;
        private static float nextFreezeNotice;
        private static bool frozen;
        private static float frozenSince;
        public static int Freezes;
        private static float savedTimeScale = 1f;

        /// <summary>
        /// Holds a story line or answer menu while partners are on their way: false means it was held
        /// and will be replayed, true means it goes ahead now.
        /// </summary>
        public static bool BeforeStoryLine(Action replay, string what)
        {
            // Replaying a held line calls the patched method again, so this prefix runs once more;
            // replayingLines lets that call go ahead instead of holding it a second time and
            // looping.
            if (replayingLines || CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || !HostInScene())
            {
                return true;
            }
            lastInSceneAt = Time.unscaledTime;

            // Once one line is held, every later line queues behind it even if nobody is waited on
            // any more, so lines still play in their original order.
            if (heldLines.Count > 0)
            {
                heldLines.Add(replay);
                return false;
            }

            // Asking first matters: a partner asked just now counts as unanswered for AskWait (2
            // s), so the first line waits up to that long for a reply.
            AskNewPartners();
            var waiting = LineWaitingFor();
            if (waiting.Count == 0)
            {
                return true;
            }

            heldLines.Add(replay);
            linesHeldSince = Time.unscaledTime;
            nextLineNotice = Time.unscaledTime + 0.6f;
            LineHolds++;
            CoopLog.Info($"Holding {what} until {Names(waiting)} {(waiting.Count == 1 ? "is" : "are")} here to see it.");
            return false;
        }

        /// <summary>Asks every ready partner not yet asked whether they're coming to watch this scene.</summary>
        private static void AskNewPartners()
        {
            foreach (var id in CoopSession.ReadyClients.ToList())
            {
                if (askedAt.ContainsKey(id))
                {
                    continue;
                }
                askedAt[id] = Time.unscaledTime;

                using var buffer = CoopMessages.NewWriter();
                var writer = buffer;
                writer.WriteValueSafe(OpFetch);
                CoopMessages.SendTo("GK2Coop.Travel", id, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>The partners still to be waited on: asked only just now and not yet answered, or
        /// coming and not yet standing in the host's scene.</summary>
        private static List<ulong> LineWaitingFor()
        {
            var waiting = new List<ulong>();
            var hostScene = MainGame.PlayerData?.currentGameSceneId;
            float now = Time.unscaledTime;
            foreach (var id in CoopSession.ReadyClients)
            {
                var remote = PlayerSync.Get(id);
                if (notComing.Contains(id) || remote == null || !remote.HasState)
                {
                    continue;
                }
                // Unanswered means asked under 2 s ago and not yet a yes. After 2 s with no reply,
                // a partner is only waited on if they are standing in.
                bool unanswered = !coming.Contains(id) && askedAt.TryGetValue(id, out var asked) && now - asked < AskWait;
                // A partner who said yes but isn't standing in is always on the way; a partner
                // standing in is on the way until they are in the host's scene and not
                // transitioning.
                bool onTheWay = (coming.Contains(id) || remote.StandingIn)
                    && (!remote.StandingIn || remote.Scene != hostScene || remote.Transitioning);
                if (unanswered || onTheWay)
                {
                    waiting.Add(id);
                }
            }
            return waiting;
        }

        private static void OnComing(ulong sender, bool yes)
        {
            if (yes)
            {
                coming.Add(sender);
                notComing.Remove(sender);
            }
            else
            {
                notComing.Add(sender);
                coming.Remove(sender);
            }
            CoopLog.Debug($"{PartnerProfiles.NameOf(sender) ?? sender.ToString()} {(yes ? "is coming to watch" : "isn't watching")} this scene.");
        }

        /// <summary>Stops time when the host's scene starts with a partner still on the way, and starts it
        /// again once they're here, the scene ends, the host changes area or the wait runs out.</summary>
        private static void TickSceneStart()
        {
            bool inScene = HostInScene();

            // Only the moment the scene starts can stop time; later far partners don't freeze a
            // running scene.
            if (inScene && !sceneWasOn && CoopSession.HasReadyClients)
            {
                AskNewPartners();
                // No freeze while the host itself is changing area.
                if (!frozen && AnyoneFar() && !HostTeleporting())
                {
                    frozen = true;
                    frozenSince = Time.unscaledTime;
                    nextFreezeNotice = Time.unscaledTime + 0.6f;
                    // If time was already stopped, 1 is saved instead, so unfreezing never leaves
                    // the world at scale 0.
                    savedTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
                    Time.timeScale = 0f;
                    Freezes++;
                    CoopLog.Info("A scene is starting with a partner still on the way: holding it (time stopped) until they're here.");
                }
            }
            sceneWasOn = inScene;

            if (!frozen)
            {
                return;
            }

            // The freeze starts on AnyoneFar, which also counts distance, but ends on
            // LineWaitingFor, which doesn't. A partner 30 m away in the same scene can start a
            // freeze but won't keep it going.
            var stillGoing = LineWaitingFor();
            if (!inScene)
            {
                Unfreeze("the scene is over");
                return;
            }
            if (stillGoing.Count == 0)
            {
                Unfreeze("everyone is here");
                return;
            }
            if (HostTeleporting())
            {
                Unfreeze("we're changing area");
                return;
            }

            // Measured from when time stopped; it reads unscaledTime because scaled time isn't
            // moving.
            if (Time.unscaledTime - frozenSince > MaxWait)
            {
                // Gave up waiting: don't wait for them again in this scene
                foreach (var id in stillGoing)
                {
                    // Partners given up on go to notComing, so later lines and freezes in this
                    // scene don't wait for them again.
                    notComing.Add(id);
                }
                Unfreeze($"waited {MaxWait:0} s");
                return;
            }
            if (Time.unscaledTime >= nextFreezeNotice)
            {
                nextFreezeNotice = Time.unscaledTime + 3f;
                // Only partners still loading or in another scene are named; a partner waited on
                // only because they haven't answered gets no toast.
                var loading = LoadingIn(stillGoing);
                if (loading.Count > 0)
                {
                    CoopRunner.Toast($"Waiting for {Names(loading)} to get here before the scene starts...", 3.2f);
                }
            }
        }

        /// <summary>Start the world again, once.</summary>
        private static void Unfreeze(string why)
        {
            // A second call does nothing, so timeScale is restored only once per freeze.
            if (!frozen)
            {
                return;
            }
            frozen = false;
            Time.timeScale = savedTimeScale > 0f ? savedTimeScale : 1f;
            CoopLog.Info($"Starting the scene ({why}, after {Time.unscaledTime - frozenSince:0.0} s).");
        }

        /// <summary>Carry on from the held lines, replaying them in order.</summary>
        private static void ReleaseLines(string why)
        {
            if (heldLines.Count == 0)
            {
                return;
            }
            // The list is copied and emptied before replay. A failing line is logged and the rest
            // still play, and the finally always clears replayingLines.
            var lines = heldLines.ToList();
            heldLines.Clear();
            CoopLog.Info($"Carrying on with the scene ({why}, after {Time.unscaledTime - linesHeldSince:0.0} s).");
            replayingLines = true;
            try
            {
                foreach (var line in lines)
                {
                    try
                    {
                        line();
                    }
                    catch (Exception e)
                    {
                        CoopLog.Error("Showing a held line failed", e);
                    }
                }
            }
            finally
            {
                replayingLines = false;
            }
        }

        private static List<ulong> LoadingIn(List<ulong> ids)
        {
            var hostScene = MainGame.PlayerData?.currentGameSceneId;
            return ids.Where(id =>
            {
                var remote = PlayerSync.Get(id);
                return remote != null && remote.HasState && (remote.Scene != hostScene || remote.Transitioning);
            }).ToList();
        }

        private static string Names(List<ulong> ids) =>
            string.Join(", ", ids.Select(id => PartnerProfiles.NameOf(id) ?? $"Player {id}"));

        // ---- a host starting somewhere new -----------------------------------------------------------

        /// <summary>
        /// The host asks whether we're coming to watch the scene it's starting: we answer, and if we are,
        /// count ourselves fetched for a while.
        /// </summary>
        private static void OnFetch()
        {
            // A yes needs all three: in the world, the watch setting on and StandIn enabled.
            var come = CoopSession.ClientInWorld && Plugin.WatchHostScenes.Value && StandIn.Enabled;
            if (come)
            {
                // The partner counts as fetched for 20 s after saying yes.
                fetchedUntil = Time.unscaledTime + 20f;
            }
            using var buffer = CoopMessages.NewWriter();
            var writer = buffer;
            writer.WriteValueSafe(OpComing);
            writer.WriteValueSafe(come ? (byte)1 : (byte)0);
            CoopMessages.SendToHost("GK2Coop.Travel", writer, NetworkDelivery.ReliableSequenced);
            CoopLog.Debug($"The host's scene is starting; {(come ? "coming to watch" : "not watching")}.");
        }

        public static bool Fetched => Time.unscaledTime < fetchedUntil;

        public static string Describe()
        {
            if (CoopSession.Role != CoopRole.Host)
            {
                return $"travelling='{travelScene}' fetched={Fetched}";
            }
            return $"holds={Holds} holding={heldArrival != null} waitScene='{waitScene}' lineHolds={LineHolds} heldLines={heldLines.Count} freezes={Freezes} frozen={frozen} coming=[{string.Join(",", coming)}] notComing=[{string.Join(",", notComing)}]";
        }

        /// <summary>When a partner last reported standing in our scene.</summary>
        private static readonly Dictionary<ulong, float> watchingSince = new Dictionary<ulong, float>();

        /// <summary>A client reports it is standing in.</summary>
        public static void NoteStandingIn(ulong clientId)
        {
            watchingSince[clientId] = Time.unscaledTime;
        }

        /// <summary>
        /// Whether a partner's camera is ready: they've said so, or they've been standing in for longer
        /// than <see cref="CameraWait"/>.
        /// </summary>
        private static bool CameraThere(RemotePlayer remote) =>
            remote.WatchReady || (watchingSince.TryGetValue(remote.ClientId, out var since)
                                  && Time.unscaledTime - since > CameraWait);

        public static void OnPartnerStoppedStandingIn(ulong clientId)
        {
            // A partner who stops standing in is no longer waited on. While the host is in a
            // scene, they are also counted as not coming for the rest of it.
            coming.Remove(clientId);
            if (HostInScene())
            {
                notComing.Add(clientId);
            }
        }

        private const float CameraWait = 1.2f;

        private static void TickLines()
        {
            float now = Time.unscaledTime;
            TickSceneStart();

            // The answers are forgotten only after the host has been out of the scene for over 3 s
            // with no lines held, so each new scene visit asks again.
            if (HostInScene())
            {
                lastInSceneAt = now;
            }
            else if (heldLines.Count == 0 && now - lastInSceneAt > 3f)
            {
                // Out of the scene for a while: the answers belonged to that visit.
                if (askedAt.Count > 0 || coming.Count > 0 || notComing.Count > 0)
                {
                    askedAt.Clear();
                    coming.Clear();
                    notComing.Clear();
                }
            }

            if (heldLines.Count == 0)
            {
                return;
            }

            // A partner who has become ready since must still be asked.
            AskNewPartners();

            var stillWaiting = LineWaitingFor();
            if (stillWaiting.Count == 0)
            {
                ReleaseLines("everyone is here");
                return;
            }

            // Counted from the first held line, not the latest, so a long run of held lines still
            // ends 45 s after the first.
            if (now - linesHeldSince > MaxLineWait)
            {
                foreach (var id in stillWaiting)
                {
                    notComing.Add(id); // gave up on them: don't hold the next line for them either
                }
                ReleaseLines($"waited {MaxLineWait:0} s");
                return;
            }

            if (now >= nextLineNotice)
            {
                nextLineNotice = now + 3f;
                var loading = LoadingIn(stillWaiting);
                if (loading.Count > 0)
                {
                    CoopRunner.Toast($"Waiting for {Names(loading)} to get here before the scene goes on...", 3.2f);
                }
            }
        }

        /// <summary>
        /// The host is teleporting between areas right now: its controls are taken for level elements loading.
        /// </summary>
        private static bool HostTeleporting()
        {
            var hero = MainGame.PlayerController;
            // The host counts as teleporting while its control is taken for level elements
            // loading.
            return hero != null && !hero.IsControlEnabledByType(TakenControlType.LevelElementsLoading);
        }

        /// <summary>A ready partner who is in another scene, still loading, or far from the host.</summary>
        private static bool AnyoneFar()
        {
            var player = MainGame.PlayerController;
            var hostScene = MainGame.PlayerData?.currentGameSceneId;
            // With no body the host is taken to be at the origin, so distances are measured from
            // there.
            var hostPos = player?.PhysicalBody != null ? player.PhysicalBody.transform.position : Vector3.zero;
            foreach (var id in CoopSession.ReadyClients)
            {
                var remote = PlayerSync.Get(id);
                if (remote == null || !remote.HasState || notComing.Contains(id))
                {
                    continue;
                }
                // Over 25 m from the host, or in another scene or loading, counts as far.
                if (remote.Scene != hostScene || remote.Transitioning
                    || UnityEngine.Vector3.Distance(remote.Target, hostPos) > 25f)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Holds the host's story lines while partners are on their way, replaying them once they're there.
    /// </summary>
    [HarmonyPatch(typeof(Bubble), nameof(Bubble.Talk))]
    internal static class HoldLineForPartners
    {
        private static bool Prefix(PhraseData data)
        {
            try
            {
                // Returning false skips the original; the replay calls Bubble.Talk again. On any
                // error the line goes ahead, so it is never lost.
                return SceneWait.BeforeStoryLine(() => Bubble.Talk(data), $"the line '{data.text}'");
            }
            catch (Exception e)
            {
                CoopLog.Error("Holding a line for partners failed", e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Bubble), nameof(Bubble.ShowMultiAnswer))]
    internal static class HoldAnswersForPartners
    {
        private static bool Prefix(System.Collections.Generic.List<AnswerVisualData> answers,
            UnityEngine.Transform targetTransform, WgoData dialogParticipant, Action<string> onChosen,
            Action onDisappeared, bool isOverBlackout)
        {
            try
            {
                // The replay passes the same arguments, callbacks included, so the answer menu
                // behaves as it would have.
                return SceneWait.BeforeStoryLine(() => Bubble.ShowMultiAnswer(answers, targetTransform, dialogParticipant, onChosen, onDisappeared, isOverBlackout),
                    "the answer menu");
            }
            catch (Exception e)
            {
                CoopLog.Error("Holding an answer menu for partners failed", e);
                return true;
            }
        }
    }
}
