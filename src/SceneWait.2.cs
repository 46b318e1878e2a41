using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// Keeps players who are standing in the same place at the same time.
    ///
    ///   The host at a DOOR. When her story is about to teleport her somewhere else, send
    ///   the partners standing with her along, and hold her arrival until they are through
    ///   too, so the host never walks into an empty place.
    ///
    ///   Dialogue. While the host is in a scene, hold a line — and a choice — until each
    ///   partner is in that scene too. And when the host's scene STARTS with a partner still
    ///   on the way, time stops until they are there (<see cref="TickSceneStart"/>).
    /// </summary>

    internal static class SceneWait
    {
        /// <summary>
        /// All four ops share the "GK2Coop.Travel" message. The first byte says which one a packet
        /// is.
        /// </summary>
        private const byte OpTravel = 1;
        private const byte OpFetch  = 2;
        private const byte OpComing = 3;
        private const byte OpDoor   = 4;   // the host, going through one of her own doors

        // How long the host will hold her arrival waiting for a partner who never comes.
        private const float MaxWait = 45f;

        // -------------------------------------------------------------------
        // Host — holds her arrival until the partners sent along are there too.
        // -------------------------------------------------------------------

        private static string waitScene;                       // null when nothing is held
        /// <summary>
        /// Runs exactly once, on release or session end, and is cleared first.
        /// </summary>
        private static Action heldArrival;                     // the story's own continuation — exactly once
        private static List<ulong> waitFor = new List<ulong>();// partner(s) we must be with
        private static float armedAt = -100f, heldSince;
        private static float nextNotice;                       // last "still waiting" toast
        public static int Holds;                               // how many arrivals were ever held

        // -------------------------------------------------------------------
        // Client — told where the host's story has taken her.
        // -------------------------------------------------------------------

        private static string travelScene;
        private static Vector3 travelPosition;
        private static string travelPreset;
        private static float travelAt = -100f;

        public static void Reset()
        {
            // Time is restored first. Then held lines are shown and a held arrival is run, so
            // neither the story nor the clock is left stuck when a session ends.
            Unfreeze("session over");
            sceneWasOn = false;
            ReleaseLines("session over");
            askedAt.Clear();
            coming.Clear();
            notComing.Clear();
            fetchedUntil = -100f;
            // The held arrival still runs at session end, so the host's own scene load completes.
            ReleaseArrival("session over");
            waitScene = null;
            waitFor = new List<ulong>();
            travelScene = null;
        }

        /// <summary>
        /// The host is about to teleport somewhere else. Send every partner who is standing
        /// with her along — unless this teleport stays inside the very same scene.
        /// </summary>
        public static void OnHostTeleport(TeleportDataBase data)
        {
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || data == null)
                return;
            // Our own copy going through one of HER doors is never waited on.
            if (data is CoopTeleportData) return;

            // Comparing with the host's current scene separates a door within one scene from
            // travel to another.
            string hostScene = MainGame.PlayerData?.currentGameSceneId;
            string goingTo = data.GetDestinationSceneData()?.id;
            if (string.IsNullOrEmpty(goingTo)) return;

            // A door in the very same scene.
            if (goingTo == hostScene) { OnHostDoor(data, goingTo); return; }

            bool intro = TutorialSync.GuidedIntro;
            // In the guided intro, every ready partner is sent along, whether or not they are
            // standing in.
            var together = PlayerSync.Remotes.Where(r => (r.StandingIn || intro)
                                                         && CoopSession.ReadyClients.Contains(r.ClientId))
                                             .Select(r => r.ClientId).ToList();
            if (together.Count == 0) return;

            Vector3 where = data.GetPosition();
            // An empty preset is sent as "outdoor", so the client always gets a preset.
            string preset = string.IsNullOrEmpty(data.environmentPreset) ? "outdoor" : data.environmentPreset;

            // Only one arrival can be held. A new story teleport first lets any older held arrival
            // go on, then arms the wait for the new scene.
            ReleaseArrival("another teleport");
            waitScene = goingTo;
            armedAt = Time.unscaledTime;
            waitFor = together;

            using (var message = CoopMessages.NewWriter())
            {
                // A using variable is read-only and cannot be passed by ref, so it is copied into
                // a local writer.
                var writer = message;
                writer.WriteValueSafe(OpTravel);
                CoopMessages.WriteString(ref writer, goingTo);
                CoopMessages.WriteVector3(ref writer, where);
                CoopMessages.WriteString(ref writer, preset);
                // The one written message is sent to each partner in turn.
                foreach (ulong id in together)
                    CoopMessages.SendTo("GK2Coop.Travel", id, writer, NetworkDelivery.ReliableSequenced);
            }
            CoopLog.Info($"Story teleport to '{goingTo}' at {where}: {together.Count} partner(s) " +
                         "go there now, and our arrival waits for them.");
        }

        /// <summary>
        /// The host is taking one of her OWN doors inside the guided intro: partners standing
        /// in the same scene (and not standing in for her) follow her through it
        /// (<see cref="StandIn.FollowDoor"/>).
        /// </summary>
        private static void OnHostDoor(TeleportDataBase data, string scene)
        {
            if (!TutorialSync.GuidedIntro) return;
            // Partners standing in are left out here, because they follow the host's own view
            // instead.
            var who = PlayerSync.Remotes.Where(r => !r.StandingIn && r.Scene == scene
                                                    && CoopSession.ReadyClients.Contains(r.ClientId))
                                        .Select(r => r.ClientId).ToList();
            if (who.Count == 0) return;

            Vector3 where = data.GetPosition();
            string preset = string.IsNullOrEmpty(data.environmentPreset) ? "outdoor" : data.environmentPreset;
            using (var message = CoopMessages.NewWriter())
            {
                var writer = message;
                writer.WriteValueSafe(OpDoor);
                CoopMessages.WriteString(ref writer, scene);
                CoopMessages.WriteVector3(ref writer, where);
                CoopMessages.WriteString(ref writer, preset);
                foreach (ulong id in who) CoopMessages.SendTo("GK2Coop.Travel", id, writer, NetworkDelivery.ReliableSequenced);
            }
            CoopLog.Info($"Through a door to {where} in '{scene}' (the intro): {who.Count} partner(s) come along.");
        }

        /// <summary>
        /// Called with the host's arrival. Either run <paramref name="arrival"/> now (the
        /// partners are already there), or hold it until <see cref="Tick"/> sees them land in
        /// the scene too.
        /// </summary>
        public static Action HoldArrival(string sceneId, Action arrival)
        {
            // The hold applies only to the scene the partners were sent to, and only within 60 s
            // of sending them. A later or different load of that scene goes through untouched.
            if (CoopSession.Role != CoopRole.Host || waitScene == null
                || sceneId != waitScene
                // The partners were told too long ago: do not hold the host for it.
                || Time.unscaledTime - armedAt > 60f)
                return null;

            // The choice between running now and holding is made when the scene has loaded, not
            // when loading starts, so partners who landed during the load do not hold anything.
            return () =>
            {
                if (StillLoading().Count == 0)
                {
                    CoopLog.Info($"Arrived in '{sceneId}'; partners are already there.");
                    waitScene = null;
                    // Nothing is held here, so the wait is disarmed before the arrival runs.
                    arrival?.Invoke();
                    return;
                }
                Holds++;
                // A null arrival becomes a no-op, because a non-null heldArrival is what marks an
                // arrival as held for Tick and Describe.
                heldArrival = arrival ?? (() => { });
                heldSince = Time.unscaledTime;
                nextNotice = 0f;
                CoopLog.Info($"Loaded '{sceneId}'; holding our arrival until partners have loaded it too.");
            };
        }

        /// <summary>The partner(s) we must still be standing with when the host comes, and
        /// who are not there yet.</summary>
        private static List<ulong> StillLoading()
        {
            var missing = new List<ulong>();
            foreach (ulong id in waitFor)
            {
                var r = PlayerSync.Get(id);
                // A partner who left the session, or who has no remote player, no longer holds the
                // arrival.
                if (r == null || !CoopSession.ReadyClients.Contains(id)) continue;   // gone: no wait at all
                // Outside the guided intro, only partners standing in are waited for. In the
                // intro, every partner sent along is waited for.
                if (!r.StandingIn && !TutorialSync.GuidedIntro) continue;            // left them behind
                // Being in the scene is not enough: a partner still transitioning is still
                // missing.
                if (r.Scene != waitScene || r.Transitioning) missing.Add(id);
            }
            return missing;
        }

        public static void Tick()
        {
            if (CoopSession.Role == CoopRole.Client) { TickPartner(); return; }
            if (CoopSession.Role != CoopRole.Host) return;
            TickLines();
            if (heldArrival == null) return;

            var missing = StillLoading();
            if (missing.Count == 0)
            {
                ReleaseArrival("everyone has loaded");
                return;
            }

            // The host's arrival is never held for more than MaxWait, even when partners are still
            // missing.
            if (Time.unscaledTime - heldSince > MaxWait)
            {
                ReleaseArrival($"waited {MaxWait:0} s");
                return;
            }

            if (Time.unscaledTime >= nextNotice)
            {
                // Each toast lasts 3.2 s and the next comes after 3 s, so the waiting notice stays
                // on screen without a gap.
                nextNotice = Time.unscaledTime + 3f;
                CoopRunner.Toast($"Waiting for {Names(missing)} to load the area...", 3.2f);
            }
        }

        private static void ReleaseArrival(string why)
        {
            // The field is cleared before the arrival runs. A teleport or throw inside the story's
            // continuation then cannot run it a second time.
            Action arrival = heldArrival;
            heldArrival = null;
            if (arrival == null) return;

            waitScene = null;
            CoopLog.Info($"Carrying on with our arrival ({why}, after {Time.unscaledTime - heldSince:0.0} s).");
            try { arrival(); }
            catch (Exception ex) { CoopLog.Error("Finishing our held arrival failed", ex); }
        }

        /// <summary>A Travel packet: the host's orders to a client, or a client's answer to the host.</summary>
        public static void OnTravel(ulong sender, FastBufferReader reader)
        {
            // The op byte is read first, and each branch reads only the fields its op carries. Ops
            // meant for the other role are dropped unread.
            reader.ReadValueSafe(out byte op);

            // A client answers the host's ask: coming to watch this scene, or not.
            if (op == OpComing && CoopSession.Role == CoopRole.Host)
            { reader.ReadValueSafe(out byte yes); OnComing(sender, yes != 0); return; }

            // The host's scene is starting: say whether we are coming to watch it.
            if (op == OpFetch && CoopSession.Role == CoopRole.Client) { OnFetch(); return; }

            // The host walks on through one of her OWN doors: her partner follows.
            if (op == OpDoor && CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld)
            {
                string toScene = CoopMessages.ReadString(ref reader);
                Vector3 toPos  = CoopMessages.ReadVector3(ref reader);
                string toPre   = CoopMessages.ReadString(ref reader);
                StandIn.FollowDoor(toScene, toPos, toPre);
                return;
            }

            if (op != OpTravel || CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld) return;

            string scene = CoopMessages.ReadString(ref reader);
            Vector3 where = CoopMessages.ReadVector3(ref reader);
            string preset = CoopMessages.ReadString(ref reader);

            // A partner who cannot travel is not sent on, except during the tutorial, when it goes
            // along anyway.
            if (!StandIn.CanTravel)
            {
                // In the tutorial, the partner goes along with the host's teleport anyway.
                if (TutorialSync.Active)
                {
                    StandIn.TravelAlong(scene, where, preset);
                    return;
                }
                CoopLog.Info($"The host's story is going to '{scene}', but we're not watching it.");
                return;
            }

            // The destination is kept, so TickPartner can tell when the host has got there, and
            // Travelling can report it while on the way.
            travelScene = scene;
            travelPosition = where;
            travelPreset = preset;
            travelAt = Time.unscaledTime;
            StandIn.OnTravel(where);
            CoopLog.Info($"The host's story is going to '{scene}': going there now.");
        }

        /// <summary>
        /// Where the host's story is taking this client, while it is on its way there.
        /// </summary>
        public static bool Travelling(out string scene, out Vector3 position, out string preset)
        {
            scene = travelScene;
            position = travelPosition;
            preset = travelPreset;
            return travelScene != null;
        }

        /// <summary>
        /// Set by a travel order, and cleared on arrival, on give-up, or by CancelTravel.
        /// </summary>
        public static bool IsTravelling => travelScene != null;

        /// <summary>Stop that — something else took us somewhere first.</summary>
        public static void CancelTravel() => travelScene = null;

        /// <summary>Finish the travel once the host has arrived in its destination, or give up on it.</summary>
        private static void TickPartner()
        {
            if (travelScene == null) return;

            var host = PlayerSync.Host;
            // The host counts as arrived only once her state is synced, she is in that scene and
            // she is not mid-transition.
            if (host != null && host.HasState && host.Scene == travelScene && !host.Transitioning)
            {
                CoopLog.Info($"The host has arrived in '{travelScene}' too.");
                travelScene = null;
                return;
            }

            // She never got there — stop waiting for her.
            if (Time.unscaledTime - travelAt > 75f || !StandIn.CanTravel)
            {
                CoopLog.Info($"Stopped waiting for the host in '{travelScene}'.");
                travelScene = null;
            }
        }

        // -------------------------------------------------------------------
        // Host's dialogue is not for a partner who isn't there.
        // -------------------------------------------------------------------

        private const float MaxLineWait = 45f;    // never hold the story up for longer than this

        private static readonly List<Action> heldLines = new List<Action>();
        private static float linesHeldSince;
        private static float nextLineNotice;
        /// <summary>
        /// While set, BeforeStoryLine lets every call through, so replaying a held line cannot hold
        /// it again.
        /// </summary>
        private static bool replayingLines;       // our own ReleaseLines, going back to the game —
                                                  // not a fresh line, which would only be held again
        public static int LineHolds;              // how many lines the host has been held back over

        // How long after a partner is asked does the host wait on her answer?
        private const float AskWait = 2f;

        private static readonly Dictionary<ulong, float> askedAt = new Dictionary<ulong, float>();
        private static readonly HashSet<ulong> coming = new HashSet<ulong>();      // have said "I'm coming"
        private static readonly HashSet<ulong> notComing = new HashSet<ulong>();   // have not — don't wait on them
        // When the host was last in a scene.
        private static float lastInSceneAt = -100f;
        // Until when this client counts as fetched into the host's scene.
        private static float fetchedUntil = -100f;

        /// <summary>
        /// How long the partner's camera must have been on the host before it counts.
        /// </summary>
        private const float CameraWait = 1.2f;

        /// <summary>Per player: when they were last noted standing in.</summary>
        private static readonly Dictionary<ulong, float> watchingSince = new Dictionary<ulong, float>();

        /// <summary>Is the host in a scene of her story right now?</summary>
        private static bool HostInScene() => StorySync.HostSceneNow();

        /// <summary>
        /// The host has a line (or a menu) for her dialogue — hold it until her partners
        /// are in this scene too. false means the caller should stop: <paramref name="what"/>
        /// is held, and will be shown again when they are.
        /// </summary>
        public static bool BeforeStoryLine(Action replay, string what)
        {
            if (replayingLines || CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients
                || !HostInScene()) return true;

            lastInSceneAt = Time.unscaledTime;
            // Once something is held, every later line or menu queues behind it, even if the
            // partners have since arrived. This keeps the story's lines in their original order.
            if (heldLines.Count > 0) { heldLines.Add(replay); return false; }
            AskNewPartners();
            List<ulong> missing = LineWaitingFor();
            if (missing.Count == 0) return true;

            heldLines.Add(replay); linesHeldSince = Time.unscaledTime;
            nextLineNotice = Time.unscaledTime + 0.6f; LineHolds++;
            CoopLog.Info($"Holding {what} until {Names(missing)} {(missing.Count == 1 ? "is" : "are")} " +
                         $"here to see it.");
            return false;
        }

        /// <summary>
        /// Ask every ready client who has not been asked yet — including any who joined
        /// mid-session.
        /// </summary>
        private static void AskNewPartners()
        {
            // The ready set is copied before iterating, since sending may run while it changes.
            // Each client is asked once until the answers are cleared.
            foreach (ulong id in CoopSession.ReadyClients.ToList())
            {
                if (askedAt.ContainsKey(id)) continue;
                askedAt[id] = Time.unscaledTime;
                using (var message = CoopMessages.NewWriter())
                {
                    var writer = message;
                    writer.WriteValueSafe(OpFetch);
                    CoopMessages.SendTo("GK2Coop.Travel", id, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        /// <summary>Who a held line is still waiting FOR: a partner just asked who has not
        /// answered yet, or one coming (or standing in) who is not in the host's scene.</summary>
        private static List<ulong> LineWaitingFor()
        {
            var missing = new List<ulong>();
            string hostScene = MainGame.PlayerData?.currentGameSceneId;
            float now = Time.unscaledTime;
            foreach (ulong id in CoopSession.ReadyClients)
            {
                var r = PlayerSync.Get(id);
                // A partner who said no, or who has no synced state yet, is never waited on.
                if (notComing.Contains(id) || r == null || !r.HasState) continue;
                // A partner counts as just asked for 2 s after the ask, until they answer. For
                // example, asked at 10.0 s, they hold a line at 11.5 s but not at 12.0 s.
                bool unanswered = !coming.Contains(id) && askedAt.TryGetValue(id, out float at) && now - at < AskWait;
                // A partner who is coming or standing in holds the line until they stand in, in
                // the host's scene and not mid-transition. Standing in elsewhere still holds.
                bool onTheWay = (coming.Contains(id) || r.StandingIn)
                                  && (!r.StandingIn || r.Scene != hostScene || r.Transitioning);
                if (unanswered || onTheWay) missing.Add(id);
            }
            return missing;
        }

        /// <summary>A client's answer to our ask: are they coming to this scene?</summary>
        private static void OnComing(ulong sender, bool yes)
        {
            // The latest answer wins, and a partner is never in both sets at once.
            if (yes) { coming.Add(sender); notComing.Remove(sender); }
            else { notComing.Add(sender); coming.Remove(sender); }
            CoopLog.Debug($"{PartnerProfiles.NameOf(sender) ?? sender.ToString()} " +
                          $"{(yes ? "is coming to watch" : "isn't watching")} this scene.");
        }

        /// <summary>Note when a partner was seen standing in.</summary>
        public static void NoteStandingIn(ulong clientId) => watchingSince[clientId] = Time.unscaledTime;

        /// <summary>Is the partner's camera on us? Their own report says it settled, or it has
        /// been there long enough.</summary>
        private static bool CameraThere(RemotePlayer remote) =>
            remote.WatchReady || watchingSince.TryGetValue(remote.ClientId, out float since)
                              && Time.unscaledTime - since > CameraWait;

        /// <summary>A previously watching partner left the scene.</summary>
        public static void OnPartnerStoppedStandingIn(ulong clientId)
        {
            coming.Remove(clientId);
            // Leaving while the host is still in a scene counts as a no, so the rest of that scene
            // is not held for this partner.
            if (HostInScene()) notComing.Add(clientId);   // partner really left while host is here
        }

        private static void TickLines()
        {
            float now = Time.unscaledTime;
            TickSceneStart();
            // Answers are forgotten only after 3 s out of any scene with nothing held, so a short
            // gap between scenes keeps them.
            if (HostInScene())
                lastInSceneAt = now;
            else if (heldLines.Count == 0 && now - lastInSceneAt > 3f)
            {
                // The scene is over and nothing is held: forget the answers it collected.
                if (askedAt.Count > 0 || coming.Count > 0 || notComing.Count > 0)
                { askedAt.Clear(); coming.Clear(); notComing.Clear(); }

            }

            if (heldLines.Count == 0) return;

            AskNewPartners();

            List<ulong> stillWaiting = LineWaitingFor();
            if (stillWaiting.Count == 0) { ReleaseLines("everyone is here"); return; }

            // Nobody's coming — stop holding the story for them.
            if (now - linesHeldSince > MaxLineWait)
            {
                // Partners who timed out are marked as not coming, so the next line does not start
                // a fresh 45 s wait for them.
                foreach (ulong id in stillWaiting) notComing.Add(id);
                ReleaseLines(string.Format("waited {0:0} s", MaxLineWait));
                return;
            }

            if (now >= nextLineNotice)
            {
                // Toasts repeat every 3 s and are shown only for partners still loading. A partner
                // who is only waited on for an answer does not trigger one.
                nextLineNotice = now + 3f;
                var loading = LoadingIn(stillWaiting);
                if (loading.Count > 0)
                    CoopRunner.Toast($"Waiting for {Names(loading)} to get here before the scene goes on...", 3.2f);
            }
        }

        /// <summary>Is the host mid-teleport? (Her input is off for the whole of one.)</summary>
        private static bool HostTeleporting()
        {
            var pc = MainGame.PlayerController;
            // The game takes the host's control away for the whole of a teleport, so control being
            // off for Teleport means one is under way.
            return pc != null && !pc.IsControlEnabledByType(TakenControlType.Teleport);
        }

        /// <summary>Is any partner out of our scene, still moving between scenes, or too far
        /// away to be watching?</summary>
        private static bool AnyoneFar()
        {
            var pc = MainGame.PlayerController;
            string hostScene = MainGame.PlayerData?.currentGameSceneId;
            Vector3 here = pc?.PhysicalBody != null ? pc.PhysicalBody.transform.position : Vector3.zero;
            foreach (ulong id in CoopSession.ReadyClients)
            {
                var r = PlayerSync.Get(id);
                if (r == null || !r.HasState || notComing.Contains(id)) continue;
                // A partner more than 25 units from the host's body counts as far, even in the
                // same scene. With no body, distance is measured from the origin.
                if (r.Scene != hostScene || r.Transitioning || Vector3.Distance(r.Target, here) > 25f) return true;
            }
            return false;
        }

        private static bool sceneWasOn;
        private static bool frozen;
        private static float frozenSince;
        private static float nextFreezeNotice;
        private static float savedTimeScale = 1f;
        public static int Freezes;

        private static void TickSceneStart()
        {
            bool inScene = HostInScene();
            float now = Time.unscaledTime;
            // The freeze is considered only on the frame a scene begins, not on every frame the
            // host is in one.
            if (inScene && !sceneWasOn && CoopSession.HasReadyClients)
            {
                AskNewPartners();
                // No freeze is started while the host is already mid-teleport. Nor is one started
                // while already frozen.
                if (!frozen && AnyoneFar() && !HostTeleporting())
                {
                    frozen = true; frozenSince = now; nextFreezeNotice = now + 0.6f;
                    // The scale in force is saved so Unfreeze can restore it. A scale already at 0
                    // is saved as 1, so unfreezing never leaves time stopped.
                    savedTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
                    Time.timeScale = 0f;
                    Freezes++;
                    CoopLog.Info("A scene is starting with a partner still on the way: holding it " +
                                 "(time stopped) until they're here.");
                }
            }
            sceneWasOn = inScene;

            if (!frozen) return;

            // The wait list is taken before the exit checks, and the same list is used for the
            // timeout marking and the toast below.
            var missing = LineWaitingFor();
            if (!inScene) { Unfreeze("the scene is over"); return; }          // the host walked away
            if (missing.Count == 0) { Unfreeze("everyone is here"); return; }
            // A teleport during the freeze lifts it, because the arrival wait takes over for a
            // change of area.
            if (HostTeleporting()) { Unfreeze("we're changing area"); return; }
            if (now - frozenSince > MaxLineWait)
            {
                // As with held lines, a timed-out partner is marked not coming, so the lines that
                // follow are not held for them either.
                foreach (ulong id in missing) notComing.Add(id);
                Unfreeze(string.Format("waited {0:0} s", MaxLineWait));
                return;
            }

            if (now >= nextFreezeNotice)
            {
                nextFreezeNotice = now + 3f;
                var loading = LoadingIn(missing);
                if (loading.Count > 0)
                    CoopRunner.Toast($"Waiting for {Names(loading)} to get here before the scene starts...", 3.2f);
            }
        }

        private static void Unfreeze(string why)
        {
            if (!frozen) return;
            frozen = false;
            // Time is never restored to 0, even if the saved value somehow were.
            Time.timeScale = savedTimeScale > 0f ? savedTimeScale : 1f;
            CoopLog.Info($"Starting the scene ({why}, after {Time.unscaledTime - frozenSince:0.0} s).");
        }

        /// <summary>Show the lines we were holding — they wait no longer.</summary>
        private static void ReleaseLines(string why)
        {
            if (heldLines.Count == 0) return;
            // The held list is copied and cleared before replaying, so a line that gets held again
            // during the replay lands in a fresh list instead of the one being walked.
            var lines = heldLines.ToList();
            heldLines.Clear();
            CoopLog.Info($"Carrying on with the scene ({why}, after {Time.unscaledTime - linesHeldSince:0.0} s).");
            replayingLines = true;
            try
            {
                foreach (var show in lines)
                {
                    // Each held line has its own try, so one failing line does not drop the rest.
                    try { show(); }
                    catch (Exception ex) { CoopLog.Error("Showing a held line failed", ex); }
                }
            }
            finally { replayingLines = false; }
        }

        /// <summary>Of these partners, the ones not (yet) in the host's scene.</summary>
        private static List<ulong> LoadingIn(List<ulong> ids)
        {
            string hostScene = MainGame.PlayerData?.currentGameSceneId;
            return ids.Where(id => { var r = PlayerSync.Get(id); return r != null && r.HasState &&
                                     (r.Scene != hostScene || r.Transitioning); }).ToList();
        }

        /// <summary>The partners' names for toasts, "Player n" when unknown.</summary>
        private static string Names(List<ulong> ids) =>
            string.Join(", ", ids.Select(id => PartnerProfiles.NameOf(id) ?? $"Player {id}"));

        /// <summary>The host's scene is starting: tell her whether we are coming to watch it.</summary>
        private static void OnFetch()
        {
            bool come = CoopSession.ClientInWorld && Plugin.WatchHostScenes.Value && StandIn.Enabled;
            // Saying yes marks this client as fetched for the next 20 s.
            if (come) fetchedUntil = Time.unscaledTime + 20f;
            using (var message = CoopMessages.NewWriter())
            {
                var writer = message;
                writer.WriteValueSafe(OpComing);
                writer.WriteValueSafe(come ? (byte)1 : (byte)0);
                CoopMessages.SendToHost("GK2Coop.Travel", writer, NetworkDelivery.ReliableSequenced);
            }
            CoopLog.Debug($"The host's scene is starting; {(come ? "coming to watch" : "not watching")}.");
        }

        /// <summary>
        /// Fetched stays true for 20 s after the last yes.
        /// </summary>
        public static bool Fetched => Time.unscaledTime < fetchedUntil;

        public static string Describe()
        {
            if (CoopSession.Role != CoopRole.Host) return $"travelling='{travelScene}' fetched={Fetched}";
            return $"holds={Holds} holding={heldArrival != null} waitScene='{waitScene}' " +
                   $"lineHolds={LineHolds} heldLines={heldLines.Count} freezes={Freezes} frozen={frozen} " +
                   $"coming=[{string.Join(",", coming)}] notComing=[{string.Join(",", notComing)}]";
        }
    }

    // ---------------------------------------------------------------------
    // Host's story teleports: the partners standing with her go there too,
    // and the host's arrival waits for them.
    // ---------------------------------------------------------------------

    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.Teleport))]
    internal static class TellPartnersWhereStoryGoes
    {
        private static void Prefix(TeleportDataBase teleportData)
        {
            try { SceneWait.OnHostTeleport(teleportData); }
            catch (Exception ex) { CoopLog.Error("Telling partners about our teleport failed", ex); }
            // Each call has its own try, so a failure in one still lets the other run, and neither
            // stops the teleport.
            try { CombatSync.OnHostTeleport(teleportData); }
            catch (Exception ex) { CoopLog.Error("Taking partners out of the fight's arena failed", ex); }
        }
    }

    // ---------------------------------------------------------------------
    // Hold the messages of the host's dialogue until her partner is in the scene.
    // ---------------------------------------------------------------------

    [HarmonyPatch(typeof(Bubble), nameof(Bubble.Talk))]
    internal static class HoldLineForPartners
    {
        private static bool Prefix(PhraseData data)
        {
            // Any failure lets the game show the line, so an error here never swallows dialogue.
            try { return SceneWait.BeforeStoryLine(() => Bubble.Talk(data), $"the line '{data.text}'"); }
            catch (Exception ex) { CoopLog.Error("Holding a line for partners failed", ex); return true; }
        }
    }

    [HarmonyPatch(typeof(Bubble), nameof(Bubble.ShowMultiAnswer))]
    internal static class HoldAnswersForPartners
    {
        private static bool Prefix(List<AnswerVisualData> answers, Transform targetTransform,
            WgoData dialogParticipant, Action<string> onChosen, Action onDisappeared, bool isOverBlackout)
        {
            try
            {
                return SceneWait.BeforeStoryLine(
                    () => Bubble.ShowMultiAnswer(answers, targetTransform, dialogParticipant,
                                                 onChosen, onDisappeared, isOverBlackout),
                    "the answer menu");
            }
            catch (Exception ex) { CoopLog.Error("Holding an answer menu for partners failed", ex); return true; }
        }
    }

    // ---------------------------------------------------------------------
    // Hold the host's arrival until her partners are there too.
    // ---------------------------------------------------------------------

    [HarmonyPatch(typeof(GameSceneManager), nameof(GameSceneManager.LoadScene))]
    internal static class HoldArrivalForPartners
    {
        private static void Prefix(string sceneId, ref Action onSceneLoaded)
        {
            try
            {
                Action held = SceneWait.HoldArrival(sceneId, onSceneLoaded);
                // The game's callback is replaced only when there is something to wait for.
                if (held != null) onSceneLoaded = held;
            }
            catch (Exception ex) { CoopLog.Error("Holding our arrival for partners failed", ex); }
        }
    }
}
