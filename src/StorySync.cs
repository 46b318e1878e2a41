/*
 * Mirrors story activity between the host and the partners over two named messages. The host
 * builds "GK2Coop.Story" messages through Send, covering scene state, cinematics, speech lines,
 * answer menus, hovers, picks, line ends, gather status and notices. Partners send
 * "GK2Coop.Request" messages (interact, answer, hover, cancel gather), which OnRequest dispatches.
 * Tick splits by role: the host debounces HostSceneNow and drives talk gathering, while a partner
 * keeps watch mode, the camera and answer-menu lifetimes going. An answer travels HostAnswers →
 * OnStory → ShowRealAnswers or the panel → SendAnswerId → ChooseAnswerFor → HostAnswerChosen →
 * OpAnswerChosen on every partner. All state is static; Reset clears it when a session ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DG.Tweening;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    // Shared stories: when the host talks to an NPC or watches a cinematic, the
    // partners see the same speech bubbles and answer menus.
    //
    // NPC talk: the host mirrors each bubble (Bubble.Show) and each answer menu
    // to the partners. A partner's own talk with a story NPC is sent to the host
    // to run, and that partner then picks the answers.
    //
    // Cinematics and scenes: the partners watch along, camera on the host.
    internal static class StorySync
    {
        /// <summary>
        /// First byte of every "GK2Coop.Story" message, matched by the switch in OnStory; host and
        /// partner must agree on each value. OpGather (7) is declared further down.
        /// </summary>
        const byte OpStoryState = 1;
        const byte OpCinematic = 2;
        const byte OpCinematicEnd = 3;
        const byte OpPhrase = 4;
        const byte OpNotice = 5;
        const byte OpAnswers = 6;
        const byte OpAnswerChosen = 8;
        const byte OpLineEnd = 9;
        const byte OpAnswerHover = 10;
        /// <summary>
        /// First byte of every "GK2Coop.Request" message, dispatched by OnRequest. This is a
        /// separate number space from the Op codes, so RequestInteract and OpStoryState can both be
        /// 1.
        /// </summary>
        const byte RequestInteract = 1;
        const byte RequestAnswer = 3;
        const byte RequestHover = 4;
        const byte RequestCancelGather = 2;
        const byte OpGather = 7;
        /// <summary>
        /// Seconds a new HostSceneNow value must hold before TickHost accepts and broadcasts it, so
        /// a flicker of taken controls doesn't send a start/end pair.
        /// </summary>
        const float StoryDebounce = 0.35f;

        /// <summary>
        /// One line of the partner's fallback story panel; AddLine keeps only the newest four.
        /// </summary>
        struct StoryLine
        {
            public string Speaker;
            public string Text;
        }

        /// <summary>
        /// Fills a message body after Send has created the writer; each body writes its own op byte
        /// first.
        /// </summary>
        delegate void WriteBody(FastBufferWriter writer);

        /// <summary>
        /// The debounced host story state, the one actually broadcast; pendingStoryActive and
        /// pendingSince hold the raw candidate and when it was first seen.
        /// </summary>
        static bool hostStoryActive;
        static bool pendingStoryActive;
        static float pendingSince;
        /// <summary>
        /// Set by HostCinematicStarted and cleared by HostCinematicEnded; OnClientReady replays it
        /// to a partner who joins mid-cinematic.
        /// </summary>
        static string currentCinematicId;
        /// <summary>
        /// Partner-side panel lines; AddLine drops the oldest once there are more than four.
        /// </summary>
        static readonly List<StoryLine> lines = new List<StoryLine>();

        // Partner side.
        static bool hostInStory;
        /// <summary>
        /// The kind string the host last sent ("cinematic" or "scene"); TickClient retries
        /// BeginWatch with it, and StoryIsSubstantial reads it.
        /// </summary>
        static string hostStoryKind = "";
        static bool watching;
        static bool endingWatch;
        /// <summary>
        /// Throttles TickClient's control and camera checks to one every 0.25 s.
        /// </summary>
        static float nextLockCheck;
        /// <summary>
        /// The camera target before FollowHostCamera took over, restored by RestoreCamera; null
        /// falls back to our own view.
        /// </summary>
        static Transform savedCameraTarget;
        static bool cameraOnHost;
        /// <summary>
        /// Unscaled time the partner started replaying a host cinematic, or -1 for none;
        /// CinematicPlaying treats anything older than 240 s as over.
        /// </summary>
        static float cinematicSince = -1f;
        /// <summary>
        /// Start time and line count of the current host story on a partner, reset on each start;
        /// StoryIsSubstantial reads both.
        /// </summary>
        static float storyStartedAt;
        static int storyLines;

        /// <summary>
        /// True only while a partner replays the host's cinematic, so HostCinematicStarted doesn't
        /// take it for a new one.
        /// </summary>
        public static bool ReplayingCinematic;

        /// <summary>
        /// Reflection into Bubble's private singleton and its preset list; ShowPhrase uses preset 0
        /// for speech and preset 1 for other types.
        /// </summary>
        static readonly FieldInfo BubbleInstanceField = AccessTools.Field(typeof(Bubble), "instance");
        static readonly AccessTools.FieldRef<Bubble, List<SpeechBubblePreset>> BubblePresets =
            AccessTools.FieldRefAccess<Bubble, List<SpeechBubblePreset>>("speechBubblePresets");

        // Answer options on the partner's panel (ids, and the text shown).
        static List<string> answerIds = new List<string>();
        /// <summary>
        /// Parallel to answerIds by index; ClearAnswers always replaces both lists together, so
        /// they stay the same length.
        /// </summary>
        static List<string> answerTexts = new List<string>();

        // Whose talk the host is running: a partner's client id, or 0 for the
        // host's own.
        static ulong talkOwner;

        // The partner a running scene belongs to, or 0.
        static ulong sceneOwner;
        /// <summary>
        /// When the panel answers were shown; DrawPanel drops them after 300 s without a pick.
        /// </summary>
        static float answerShownAt;

        // The partner whose pick the host is applying right now.
        static string picking;

        // --- NPC talk: answer menus on every player's screen ----------------
        //
        // When a choice opens, the host asks each partner's game to show the same
        // menu; the partner whose talk it is picks in it. We don't run the mod's
        // own question panel for those: it would stack a second copy of the menu
        // on top of the game's.
        static UIMultiAnswer realAnswers;
        /// <summary>
        /// realAnswersMine: this partner picks in the real menu. realAnswersLocked: TickRealAnswers
        /// has already made it non-interactable. realAnswersShownAt and realAnswersChooser: when it
        /// opened and whose pick it is.
        /// </summary>
        static bool realAnswersMine;
        static bool realAnswersLocked;
        static float realAnswersShownAt;
        static string realAnswersChooser;
        /// <summary>
        /// Whether HoldForAnswers currently has our movement taken.
        /// </summary>
        static bool answerHold;
        /// <summary>
        /// Compared against squared distances, so the limit is 196 in squared metres.
        /// </summary>
        const float AnswerNear = 14f;     // metres
        const float SoloTalkMax = 900f;   // 15 minutes, in case a scene never closes
        /// <summary>
        /// A talk the host began without gathering; soloTalkSince times the 1.5 s grace and the
        /// SoloTalkMax cap in HostSceneNow.
        /// </summary>
        static bool soloTalk;
        static float soloTalkSince;

        /// <summary>
        /// Reflection handles into the game's answer menu: multiAnswers is read as a static list of
        /// open menus, with GetValue(null).
        /// </summary>
        static readonly FieldInfo MultiAnswersField = AccessTools.Field(typeof(UIMultiAnswer), "multiAnswers");
        static readonly FieldInfo VisualDataField = AccessTools.Field(typeof(UIMultiAnswer), "visualData");
        static readonly MethodInfo ChangeInteractableMethod = AccessTools.Method(typeof(UIMultiAnswer), "ChangeInteractable");
        static readonly MethodInfo StartDisappearMethod = AccessTools.Method(typeof(UIMultiAnswer), "StartDisappearAnimation");
        /// <summary>
        /// Per-option private fields: the option's answer data and the menu that owns it.
        /// </summary>
        static readonly AccessTools.FieldRef<UIMultiAnswerOption, AnswerVisualData> OptionDataField =
            AccessTools.FieldRefAccess<UIMultiAnswerOption, AnswerVisualData>("visualData");
        static readonly AccessTools.FieldRef<UIMultiAnswerOption, UIMultiAnswer> OptionMenuField =
            AccessTools.FieldRefAccess<UIMultiAnswerOption, UIMultiAnswer>("multiAnswer");
        // Set while we apply a hover from elsewhere, so it isn't echoed back.
        static bool applyingHover;
        /// <summary>
        /// Last hover id sent, so the same id isn't sent twice in a row; cleared whenever a new
        /// menu is shown.
        /// </summary>
        static string lastHoverSent;
        /// <summary>
        /// Menus whose exit animation has started, each with the unscaled time after which
        /// TickDismissed destroys it if it is still there.
        /// </summary>
        static readonly List<KeyValuePair<UIMultiAnswer, float>> dismissed = new List<KeyValuePair<UIMultiAnswer, float>>();
        static readonly AccessTools.FieldRef<UIMultiAnswer, List<UIMultiAnswerOption>> OptionsField =
            AccessTools.FieldRefAccess<UIMultiAnswer, List<UIMultiAnswerOption>>("answerOptions");
        /// <summary>
        /// A menu someone else picked in, kept for 0.55 s so the pick can be seen before
        /// TickClosingAnswers dismisses it.
        /// </summary>
        static UIMultiAnswer closingAnswers;
        static float closeAnswersAt;
        /// <summary>
        /// Rate-limits NoteStoryLocked to one message every 3 s.
        /// </summary>
        static float lastLockedNotice;
        /// <summary>
        /// Starts far in the past so the first scene after startup isn't credited to a partner by
        /// TickHost's ten-second rule.
        /// </summary>
        static float partnerTalkAt = -100f;

        // Talks the host runs for the others: who's waiting and since when.
        const float GatherTimeout = 150f;
        /// <summary>
        /// Non-null while the host waits for players to gather at this object; gatherRequester 0
        /// means the host asked.
        /// </summary>
        static Wgo gatherWgo;
        static ulong gatherRequester;
        static float gatherStarted;
        static float nextGatherUpdate;
        /// <summary>
        /// True only while RunTalk fires the interaction. AllowInteraction then lets it through,
        /// and PartnerTalkOwner reads talkOwner instead of sceneOwner.
        /// </summary>
        static bool gatherRunning;
        /// <summary>
        /// On the host these are built by TickGather; on a partner they come from OpGather.
        /// DrawGather draws them.
        /// </summary>
        static string gatherTitle;
        static List<string> gatherLines = new List<string>();

        /// <summary>
        /// Bubbles ShowPhrase created for host lines, closed by CloseMirroredBubbles on the next
        /// line or on the host's line end.
        /// </summary>
        static readonly List<UISpeechBubble> mirroredBubbles = new List<UISpeechBubble>();
        /// <summary>
        /// Private bubble internals: mouth animation, voice-over flag, phrase data, the hide call,
        /// the voice key and the NPC portrait drawing.
        /// </summary>
        static readonly FieldInfo BubbleAnimationField = AccessTools.Field(typeof(UIDialogBubble), "animationComponent");
        static readonly FieldInfo BubbleVoiceOverField = AccessTools.Field(typeof(UIDialogBubble), "hasVoiceOver");
        static readonly MethodInfo ForceHideMethod = AccessTools.Method(typeof(UISpeechBubble), "ForceHide");
        static readonly MethodInfo VoiceKeyGetter = AccessTools.PropertyGetter(typeof(UISpeechBubble), "VoiceOverLocalKey");
        static readonly FieldInfo BubblePhraseField = AccessTools.Field(typeof(UIDialogBubble), "phraseData");
        static readonly MethodInfo DrawNpcStuffMethod = AccessTools.Method(typeof(UIDialogBubble), "DrawNPCRelatedStuff");

        /// <summary>
        /// The 240 s bound keeps the flag from staying on if the end message never arrives.
        /// </summary>
        public static bool CinematicPlaying => cinematicSince > 0f && Time.unscaledTime - cinematicSince < 240f;

        public static bool Watching => watching;

        public static bool HostInStory => hostInStory;

        /// <summary>
        /// True when any menu in the game's open-menu list is active in the hierarchy; a failing
        /// reflection read counts as no menu.
        /// </summary>
        public static bool AnswerMenuOpen
        {
            get
            {
                try
                {
                    var shown = MultiAnswersField?.GetValue(null) as IList;
                    return shown != null && shown.Cast<object>().Any(o =>
                        o is UIMultiAnswer menu && menu != null && menu.gameObject.activeInHierarchy);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// One-line debug summary; partners report what the host told them, the host its own
        /// debounced state.
        /// </summary>
        public static string Describe()
        {
            if (CoopSession.Role != CoopRole.Host)
                return string.Format("host story={0}({1}) watching={2} camOnHost={3}", hostInStory, hostStoryKind, watching, cameraOnHost);
            return string.Format("host story={0} cinematic='{1}'", hostStoryActive, currentCinematicId);
        }

        // --- Teardown ---------------------------------------------------------

        public static void Reset()
        {
            StandIn.ForceStop();
            EndWatch("session ended");
            endingWatch = false;
            hostStoryActive = false;
            pendingStoryActive = false;
            currentCinematicId = null;
            hostInStory = false;
            lines.Clear();
            gatherWgo = null;
            gatherTitle = null;
            gatherLines = new List<string>();
            talkOwner = 0;
            sceneOwner = 0;
            partnerTalkAt = -100f;
            mirroredBubbles.Clear();
            picking = null;
            ClearAnswers();
            // Gives movement back if an answer menu had taken it.
            if (answerHold) HoldForAnswers(false);
        }

        // === Tick =================================================================

        public static void Tick()
        {
            // A session with neither role does nothing.
            if (CoopSession.Role == CoopRole.Host) TickHost();
            else if (CoopSession.Role == CoopRole.Client) TickClient();
        }

        // --- Host: notice when a scene starts or ends, let everyone know ------

        static void TickHost()
        {
            var player = MainGame.PlayerController;
            if (!CoopSession.IsInGame || player == null) return;
            TickGather();

            // Two-stage debounce. If HostSceneNow turns true at t=10.0, pending becomes true with
            // pendingSince 10.0, and from t=10.35 hostStoryActive follows and the state is sent.
            // If it turns back at 10.2, pending resets and nothing is sent.
            bool active = HostSceneNow();
            if (active != pendingStoryActive)
            {
                pendingStoryActive = active;
                pendingSince = Time.unscaledTime;
            }
            if (pendingStoryActive != hostStoryActive && Time.unscaledTime - pendingSince >= StoryDebounce)
            {
                hostStoryActive = pendingStoryActive;

                // A scene that starts within ten seconds of a partner's talk
                // belongs to that partner.
                sceneOwner = hostStoryActive && talkOwner != 0
                    && (Time.unscaledTime - partnerTalkAt) < 10f ? talkOwner : 0;
                // A finished story also ends whatever talk the host was running for a partner.
                if (!hostStoryActive) SetTalkOwner(0ul);
                // The kind is "cinematic" when cutscene control is taken from the host, otherwise
                // "scene".
                string kind = !player.IsControlEnabledByType(TakenControlType.GamePlayCutscene)
                    ? "cinematic" : "scene";
                CoopLog.Info("Host story " + (hostStoryActive ? "started" : "ended") + " (" + kind + ").");
                SendStoryState(hostStoryActive, kind, null);
            }
        }

        /// <summary>
        /// "The host is in a story scene": cutscene or dialogue controls taken,
        /// and not asleep.
        /// </summary>
        public static bool HostSceneNow()
        {
            // A scene counts when cutscene or dialogue controls are taken and the host isn't
            // asleep or in shared sleep; soloTalk changes the rule.
            var player = MainGame.PlayerController;
            if (player == null) return false;
            var energy = MainGame.PlayerData?.energySystem;
            bool sleep = SleepSync.InSharedSleep ||
                         (energy != null && (energy.IsSleeping || energy.IsInTransitionBetweenSleep));
            bool modal = LazyBearTechnology.LazyWindowsStackController.HasAnyModalWindowOpened;
            bool cinematic = !player.IsControlEnabledByType(TakenControlType.GamePlayCutscene);
            // A talk the host started on their own.
            if (soloTalk)
            {
                bool inControl = cinematic || StandIn.HostBarsOn;
                if (player.IsControlEnabledByType(TakenControlType.DialogUIBlockControls) && !inControl && !modal &&
                    Time.unscaledTime - soloTalkSince > 1.5f || Time.unscaledTime - soloTalkSince > SoloTalkMax)
                    soloTalk = false;
                else
                    return !sleep && inControl;
            }
            // Otherwise cutscene control taken counts, and so does dialogue control taken with no
            // modal open. A modal opening during an active story does not end it.
            return !sleep && (!player.IsControlEnabledByType(TakenControlType.GamePlayCutscene)
                              || (!player.IsControlEnabledByType(TakenControlType.DialogUIBlockControls)
                                  && (!modal || hostStoryActive)));
        }

        /// <summary>onlyTo: null sends to every ready client.</summary>
        static void SendStoryState(bool active, string kind, ulong? onlyTo) =>
            Send(onlyTo, w => { w.WriteValueSafe(OpStoryState); w.WriteValueSafe(active ? (byte)1 : (byte)0); CoopMessages.WriteString(ref w, kind); });

        /// <summary>A partner just finished joining: bring them up to date.</summary>
        public static void OnClientReady(ulong clientId)
        {
            // A partner joining mid-scene starts watching right away.
            if (hostStoryActive)
                SendStoryState(true, currentCinematicId != null ? "cinematic" : "scene", clientId);

            // Sent after the state, and both travel reliably in sequence, so the partner is
            // already watching when the cinematic arrives.
            if (currentCinematicId != null)
                SendCinematic(currentCinematicId, clientId);
        }

        // --- Host: cinematics -------------------------------------------------

        public static void HostCinematicStarted(string id)
        {
            // Partners replaying a cinematic must not send it back out.
            if (ReplayingCinematic || CoopSession.Role != CoopRole.Host) return;
            currentCinematicId = id;
            CoopLog.Info("Host cinematic '" + id + "' started.");
            SendCinematic(id, null);
        }

        static void SendCinematic(string id, ulong? onlyTo) =>
            Send(onlyTo, w => { w.WriteValueSafe(OpCinematic); CoopMessages.WriteString(ref w, id); });

        public static void HostCinematicEnded()
        {
            // Only ends a cinematic that HostCinematicStarted recorded.
            if (CoopSession.Role != CoopRole.Host || currentCinematicId == null) return;
            CoopLog.Info("Host cinematic '" + currentCinematicId + "' ended.");
            currentCinematicId = null;
            Send(null, w => w.WriteValueSafe(OpCinematicEnd));
        }

        // --- Host: the bubbles that show on our own screen --------------------

        /// <summary>
        /// Every speech bubble shown on the host's own screen arrives here. We
        /// pass it on so the other players read what we read.
        /// </summary>
        public static void HostPhrase(PhraseData data)
        {
            // Nothing is sent without ready partners, with speech mirroring off, or for empty
            // lines.
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients
                || !Plugin.MirrorSpeech.Value || string.IsNullOrEmpty(data.text)) return;
            // Field order must match ShowPhrase: text, isPlayer byte, NPC unique id, NPC
            // definition id, speech type, corner, fixed show time, blackout byte. Empty strings
            // mean no NPC.
            Send(null, w =>
            {
                w.WriteValueSafe(OpPhrase);
                CoopMessages.WriteString(ref w, data.text);
                w.WriteValueSafe(data.isPlayer ? (byte)1 : (byte)0);
                CoopMessages.WriteString(ref w, data.npcWgoData?.UniqueId?.Id ?? "");
                CoopMessages.WriteString(ref w, data.npcWgoData?.id ?? "");
                // Enums go over the wire as ints and are cast back on the partner.
                int speechType = (int)data.speechType;
                w.WriteValueSafe(speechType);
                int cornerPosition = (int)data.cornerPosition;
                w.WriteValueSafe(cornerPosition);
                w.WriteValueSafe(data.fixedShowTimeValue);
                w.WriteValueSafe(data.isOverBlackout ? (byte)1 : (byte)0);
            });
            CoopLog.Debug("Mirrored line '" + data.text + "' (" + (data.isPlayer ? "host" : (data.npcWgoData?.id)) + ").");
        }

        // --- Host: NPC talk ---------------------------------------------------

        /// <summary>
        /// The partner whose talk the host is running (or whose scene is
        /// playing), if they're still here.
        /// </summary>
        public static ulong? PartnerTalkOwner
        {
            get
            {
                // During RunTalk the owner is the talk's; during a story it is the scene's;
                // otherwise there is none. A partner who has left yields null.
                ulong id = gatherRunning ? talkOwner : hostStoryActive ? sceneOwner : 0;
                return id != 0 && CoopSession.ReadyClients.Contains(id) ? id : (ulong?)null;
            }
        }

        static void SetTalkOwner(ulong owner)
        {
            // Logs only actual changes of owner.
            if (talkOwner != owner)
                CoopLog.Debug("Talk owner is now " + (owner != 0 ? PlayerSync.Get(owner)?.Label ?? owner.ToString() : "the host") + ".");
            talkOwner = owner;
        }

        // --- Host: answer menus, mirrored to the partners ---------------------

        static void ClearAnswers() { answerIds = new List<string>(); answerTexts = new List<string>(); }

        /// <summary>
        /// A choice just opened on the host's screen: every partner gets the
        /// menu, and the partner whose talk it is picks in it. The others are
        /// told who's choosing.
        /// </summary>
        public static void HostAnswers(List<AnswerVisualData> answers, object[] args)
        {
            // Menus are mirrored only when someone is there to see them.
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients
                || answers == null) return;
            // A talk the host started on their own keeps its choices to the host.
            if (soloTalk && !hostStoryActive) return;

            lastHoverSent = null;
            KnowledgeSystem knowledge = MainGame.Instance.GameSave.knowledgeSystem;
            // The same filter the game's own menu applies: null or empty ids, hidden answers not
            // yet unlocked, and blacklisted ones are dropped. ShowRealAnswers relies on this and
            // clears hiddenByDefault.
            var shown = answers.Where(a =>
                a != null && !string.IsNullOrEmpty(a.id) &&
                (!a.hiddenByDefault || knowledge.unlockedPhrases.Contains(a.id)) &&
                !knowledge.blackListPhrases.Contains(a.id)).ToList();
            var ids = shown.Select(a => a.id).ToList();

            // If the talk's partner has left, the host picks and the chooser shown is the host's
            // name.
            bool partnerTalk = talkOwner != 0 && CoopSession.ReadyClients.Contains(talkOwner);
            string chooser = partnerTalk ? PlayerSync.Get(talkOwner)?.Label ?? "Your partner"
                                         : Plugin.PlayerName.Value ?? "Host";

            // The same context the game passes to ShowMessage, for whoever gets a
            // real menu: where to anchor it, whose bubble it replaces, the corner,
            // and whether it shows over blackouts.
            var point = args != null && args.Length > 1 ? args[1] as Transform : null;
            var participant = args != null && args.Length > 2 ? args[2] as WgoData : null;
            // Indexes 5, 6 and 7 are read as corner, main flag and blackout flag; a short array or
            // an unexpected type gives 0 or false.
            int corner = args != null && args.Length > 5 && args[5] is UIBasicBubble.ForceCornerPosition c
                ? (int)c : 0;
            bool isMain = args != null && args.Length > 6 && args[6] is bool m && m;
            bool overBlackout = args != null && args.Length > 7 && args[7] is bool o && o;

            // Full details, so the partners can show the real menu (same look,
            // hover sounds... everything the game's UIMultiAnswer gives).
            var player = MainGame.PlayerController;
            // onPlayer is true when the menu has no anchor or is anchored under the host's
            // character, so partners anchor it near a player rather than at an NPC.
            bool onPlayer = point == null || (player != null && point.IsChildOf(player.transform));
            byte[] full = null;
            // Odin binary of the filtered answers. On failure an empty byte array is sent and
            // partners rebuild the options from the ids alone.
            try { full = Sirenix.Serialization.SerializationUtility.SerializeValue(shown, Sirenix.Serialization.DataFormat.Binary); }
            catch (Exception e) { CoopLog.Debug("Answer details didn't serialize (" + e.Message + "); sending the ids only."); }
            // One message per partner, because only the talk owner gets mine=1; ToList takes a
            // snapshot of the ready list before sending.
            foreach (ulong id in CoopSession.ReadyClients.ToList())
            {
                byte mine = partnerTalk && id == talkOwner ? (byte)1 : (byte)0;
                Send(id, w =>
                {
                    // Field order must match the OpAnswers case in OnStory.
                    w.WriteValueSafe(OpAnswers);
                    w.WriteValueSafe(ids.Count);
                    foreach (var a in ids) CoopMessages.WriteString(ref w, a);
                    w.WriteValueSafe(mine);
                    CoopMessages.WriteString(ref w, chooser);
                    CoopMessages.WriteString(ref w, participant?.UniqueId?.Id ?? "");
                    w.WriteValueSafe(onPlayer ? (byte)1 : (byte)0);
                    w.WriteValueSafe(corner);
                    w.WriteValueSafe(isMain ? (byte)1 : (byte)0);
                    w.WriteValueSafe(overBlackout ? (byte)1 : (byte)0);
                    CoopMessages.WriteBytes(ref w, full ?? new byte[0]);
                });
            }
            // Shown on the host's screen so the host doesn't try to pick.
            if (partnerTalk) CoopRunner.Notify(chooser + " is choosing the answer.");
        }

        /// <summary>A choice was made on the host's screen.</summary>
        public static void HostAnswerChosen(string answerId)
        {
            if (CoopSession.Role != CoopRole.Host) return;
            // A partner's pick applied through ChooseAnswerFor carries their name.
            string who = picking ?? Plugin.PlayerName.Value ?? "Host";
            ShowChoice(who, answerId, mine: picking == null);
            if (!CoopSession.HasReadyClients) return;
            // Partners decide whether a pick was theirs by comparing this name with their own.
            Send(null, w => { w.WriteValueSafe(OpAnswerChosen); CoopMessages.WriteString(ref w, answerId ?? ""); CoopMessages.WriteString(ref w, who); });
        }

        /// <summary>
        /// Shows a choice for the others: the player's name and the answer they
        /// chose.
        /// </summary>
        static void ShowChoice(string who, string answerId, bool mine)
        {
            // An empty id announces nothing.
            if (string.IsNullOrEmpty(answerId)) return;
            string text = AnswerText(answerId);
            // Answers the chat already shows are not announced a second time.
            if (answerId.StartsWith("common_") ? CoopChat.Available : CoopChat.AddChoice(who, text)) return;
            if (!mine) CoopRunner.Notify(who + " said \"" + text + "\"");
        }

        /// <summary>The answer's text as the others see it, else its id.</summary>
        static string AnswerText(string answerId)
        {
            // Localizes the id and strips square brackets, so a line " [Yes] " becomes "Yes"; no
            // usable line falls back to the id itself.
            string phrase = null;
            try { phrase = string.IsNullOrEmpty(answerId) ? null : LLBase.L(answerId); }
            catch { /* no line of that name */ }
            if (!string.IsNullOrWhiteSpace(phrase)) return phrase.Replace("[", "").Replace("]", "").Trim();
            return answerId;
        }

        // --- Host: answer menus shown to the whole party ---------------------

        /// <summary>The partner's game picked an answer in the real menu.</summary>
        static void ChooseAnswerFor(ulong sender, string answerId)
        {
            // Picks from anyone but the talk owner are dropped; that includes every partner pick
            // while the host owns the talk.
            string label = PlayerSync.Get(sender)?.Label ?? "Player " + sender;
            if (sender != talkOwner)
            {
                CoopLog.Info(label + " tried to pick '" + answerId + "', but the talk isn't theirs; ignored.");
                return;
            }
            // The newest menu showing this answer is theirs; a scene can hold
            // several at once.
            UIMultiAnswer target = null;
            // Walks the open-menu list from its end, so the newest menu holding the answer wins.
            if (MultiAnswersField?.GetValue(null) is IList shown)
                for (int i = shown.Count - 1; i >= 0 && target == null; i--)
                    if (shown[i] is UIMultiAnswer menu && VisualDataField?.GetValue(menu) is List<AnswerVisualData> data
                        && data.Any(v => v != null && v.id == answerId)) target = menu;
            if (target == null)
            {
                CoopLog.Info(label + " picked '" + answerId + "', but no open choice has it.");
                SendNotice(sender, "That choice isn't open any more.");
                return;
            }
            CoopLog.Info(label + " picked '" + answerId + "'.");
            // picking names the partner for any HostAnswerChosen call made during OnAnswerSelect;
            // finally clears it even if the selection throws.
            picking = label;
            try { target.OnAnswerSelect(answerId); }
            finally { picking = null; }
        }

        /// <summary>Takes our movement away while an answer menu is up.</summary>
        static void HoldForAnswers(bool on)
        {
            // Repeated calls with the same value do nothing. Passing !on means true takes movement
            // away and false gives it back.
            if (answerHold == on) return;
            answerHold = on;
            try { MainGame.PlayerController?.SetControlTakenType(TakenControlType.GamePlayMovement, !on); }
            catch (Exception e) { CoopLog.Debug("Holding our controls for the answer menu failed: " + e.Message); }
        }

        /// <summary>Shows the game's own answer menu with the full options.</summary>
        static bool ShowRealAnswers(List<string> ids, byte[] full, bool mine, string chooser,
                                    string participantUid, bool onPlayer, int corner, bool isMain,
                                    bool overBlackout)
        {
            try
            {
                List<AnswerVisualData> answers = null;
                if (full != null && full.Length > 0)
                {
                    try { answers = SafeOdin.Deserialize<List<AnswerVisualData>>(full); }
                    catch (Exception e) { CoopLog.Debug("Answer details didn't load (" + e.Message + "); using the ids."); }
                }
                // With no details, failed deserialization, or a count that differs from the ids,
                // bare entries carrying only the id are used.
                if (answers == null || answers.Count != ids.Count)
                    answers = ids.Select(id => new AnswerVisualData { id = id }).ToList();
                // The host already filtered what can be shown.
                foreach (var a in answers) a.hiddenByDefault = false;

                // The NPC the menu belongs to, looked up by unique id; empty means none.
                WgoData participant = string.IsNullOrEmpty(participantUid) ? null
                                      : MainGame.WorldData?.GetWgoData(SGuid.Parse(participantUid));

                PlayerController player = MainGame.PlayerController;
                var partner = PlayerSync.Host;
                bool nearPartner = partner?.Controller != null && partner.Visible && partner.Body != null &&
                                   (partner.Body.transform.position - player.transform.position).sqrMagnitude <= AnswerNear * AnswerNear;
                Transform point =
                    StandIn.ActsAsHost ? player.BubblePoint
                    : nearPartner ? partner.Controller.BubblePoint
                    : player.BubblePoint;
                if (!onPlayer && participant != null)
                {
                    Wgo wgo = GameScene.GetWgoViewGlobal(participant.UniqueId);
                    if (wgo != null && (StandIn.Showing || (wgo.transform.position - player.transform.position).sqrMagnitude <= AnswerNear * AnswerNear))
                        point = wgo.transform;
                }

                // Only one mirrored menu is kept; any earlier one is dismissed first.
                CloseRealAnswers();
                // The close callback clears realAnswers, so a menu that closes by itself is
                // forgotten.
                UIMultiAnswer.ShowAnswers(answers, point, participant,
                    OnRealAnswer, () => realAnswers = null, (UIBasicBubble.ForceCornerPosition)corner, isMain, overBlackout);
                // The newest entry of the game's list is taken as the menu just shown.
                realAnswers = (MultiAnswersField?.GetValue(null) as IList)?.Cast<object>().LastOrDefault() as UIMultiAnswer;
                realAnswersMine = mine;
                realAnswersLocked = false;
                lastHoverSent = null;
                realAnswersShownAt = Time.unscaledTime;
                realAnswersChooser = chooser;
                CoopLog.Info("Showing the answer menu (" + (mine ? "we pick" : chooser + " picks") + "): " + string.Join(" / ", ids) + ".");
                // False sends OpAnswers handling on to the text panel.
                return realAnswers != null;
            }
            catch (Exception e)
            {
                CoopLog.Error("Showing the answer menu failed; using the story panel", e);
                return false;
            }
        }

        /// <summary>Our real menu says which choice was made.</summary>
        static void OnRealAnswer(string id)
        {
            // Whoever's menu this was, it is gone now.
            realAnswers = null;

            // Selecting in a menu someone else picks in sends nothing; only a notice shows whose
            // pick it is.
            if (!realAnswersMine) { CoopRunner.Notify(realAnswersChooser + " is choosing the answer."); return; }
            SendAnswerId(id);               // ours: the host's game runs it
        }

        /// <summary>
        /// Lets our movement go once the menu is gone, and locks a menu that
        /// somebody else picks in shortly after it appears.
        /// </summary>
        static void TickRealAnswers()
        {
            // Movement returns as soon as no mirrored menu is up.
            if (answerHold && realAnswers == null) HoldForAnswers(false);
            // Someone else's menu becomes non-interactable 0.4 s after it appears, and only once.
            if (realAnswers == null || realAnswersMine || realAnswersLocked
                || Time.unscaledTime - realAnswersShownAt < 0.4f) return;
            realAnswersLocked = true;
            try { ChangeInteractableMethod?.Invoke(realAnswers, new object[] { false }); }
            catch (Exception e) { CoopLog.Debug("Couldn't lock the answer menu: " + e.Message); }
        }

        static void CloseRealAnswers()
        {
            // realAnswers is cleared before Dismiss so the menu's close callback finds nothing
            // left to reset.
            if (realAnswers == null) return;
            var open = realAnswers;
            realAnswers = null;
            Dismiss(open);
        }

        /// <summary>Lets the menu's own exit animation play.</summary>
        static void Dismiss(UIMultiAnswer open)
        {
            // Starts the exit animation and puts the menu on the dismissed list with a 1 s
            // deadline.
            try
            {
                if (open != null && open.gameObject != null)
                {
                    StartDisappearMethod?.Invoke(open, null);
                    // TickDismissed removes it if it's still there a second later.
                    dismissed.Add(new KeyValuePair<UIMultiAnswer, float>(open, Time.unscaledTime + 1f));
                }
            }
            catch (Exception e) { CoopLog.Debug("Couldn't close the answer menu: " + e.Message); }
        }

        /// <summary>
        /// Menus still open a second after their exit began are removed outright,
        /// instead of leaving the choice up for good.
        /// </summary>
        static void TickDismissed()
        {
            // Walks backwards so RemoveAt doesn't shift entries not yet visited. Destroyed menus
            // are dropped; past their deadline, menus are taken off the game's list and destroyed.
            for (int i = dismissed.Count - 1; i >= 0; i--)
            {
                var entry = dismissed[i];
                if (entry.Key == null) { dismissed.RemoveAt(i); continue; }
                if (Time.unscaledTime < entry.Value) continue;
                dismissed.RemoveAt(i);
                try
                {
                    (MultiAnswersField?.GetValue(null) as IList)?.Remove(entry.Key);
                    UnityEngine.Object.Destroy(entry.Key.gameObject);
                    CoopLog.Debug("Removed an answer menu that hadn't closed.");
                }
                catch (Exception e) { CoopLog.Debug("Couldn't remove a stuck answer menu: " + e.Message); }
            }
        }

        /// <summary>A hover we apply from elsewhere is not our own to send.</summary>
        public static bool AllowLocalHover(UIMultiAnswerOption option)
        {
            // True lets the game handle the hover. On a partner, hovers on someone else's mirrored
            // menu are blocked; hovers Highlight applies always pass.
            if (applyingHover || option == null) return true;
            // On a partner's screen, hovering a menu somebody else picks in does
            // nothing.
            return CoopSession.Role != CoopRole.Client || realAnswers == null || realAnswersMine ||
                   OptionMenuField(option) != realAnswers;
        }

        /// <summary>We hovered an answer of our real menu: show it to the others.</summary>
        public static void OnLocalHover(UIMultiAnswerOption option, bool over)
        {
            // Leaving an option sends "", which clears the highlight on the other screens; a
            // repeat of the last id sends nothing.
            if (applyingHover || option == null) return;
            string id = over ? OptionDataField(option)?.id : "";
            if (id == null || id == lastHoverSent) return;
            // The host shares hovers only in its own talk (talkOwner 0).
            if (CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients && talkOwner == 0)
            {
                lastHoverSent = id;
                SendHover(null, id);
            }
            else if (CoopSession.Role == CoopRole.Client && realAnswers != null && realAnswersMine
                     && OptionMenuField(option) == realAnswers)
            {
                lastHoverSent = id;
                using (var writer = CoopMessages.NewWriter())
                {
                    var w = writer;
                    w.WriteValueSafe(RequestHover);
                    CoopMessages.WriteString(ref w, id);
                    CoopMessages.SendToHost("GK2Coop.Request", w, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        /// <summary>except: the client not to send to, or null for none.</summary>
        static void SendHover(ulong? except, string id)
        {
            // except keeps the echo from the partner who hovered; null sends to every ready
            // partner.
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpAnswerHover);
                CoopMessages.WriteString(ref w, id ?? "");
                CoopMessages.SendToReadyClients("GK2Coop.Story", w,
                    NetworkDelivery.ReliableSequenced, except);
            }
        }

        /// <summary>A partner's finger moved over an option: show it for real.</summary>
        static void HoverFor(ulong sender, string id)
        {
            // Only the talk owner's hovers apply. An id found in no menu, such as "", falls back
            // to the newest menu, where Highlight clears every option.
            if (sender != talkOwner) return;
            var menu = LatestMenuWith(id) ?? LatestMenu();
            Highlight(menu, id, false);
            // Everyone else sees that one too.
            SendHover(sender, id);
        }

        static UIMultiAnswer LatestMenu() =>
            (MultiAnswersField?.GetValue(null) as IList)?.Cast<object>().LastOrDefault() as UIMultiAnswer;

        /// <summary>The newest menu that has this answer on it (several can be open at once).</summary>
        static UIMultiAnswer LatestMenuWith(string id)
        {
            if (string.IsNullOrEmpty(id) || !(MultiAnswersField?.GetValue(null) is IList shown)) return null;
            for (int i = shown.Count - 1; i >= 0; i--)
                if (shown[i] is UIMultiAnswer menu && VisualDataField?.GetValue(menu) is List<AnswerVisualData> data
                    && data.Any(v => v != null && v.id == id)) return menu;
            return null;
        }

        /// <summary>
        /// Sets the focus highlight (and its sound) like the game does for the
        /// given option id, or clears it when the id matches nothing.
        /// </summary>
        static void Highlight(UIMultiAnswer menu, string id, bool picked)
        {
            // applyingHover makes OnLocalHover and AllowLocalHover ignore the over/out calls made
            // here. picked adds a short punch-scale on the chosen option.
            if (menu == null || menu.gameObject == null) return;
            List<UIMultiAnswerOption> options = OptionsField(menu);
            if (options == null) return;
            applyingHover = true;
            try
            {
                foreach (UIMultiAnswerOption o in options)
                {
                    if (o == null) continue;
                    if (!string.IsNullOrEmpty(id) && OptionDataField(o)?.id == id)
                    {
                        o.OnItemOver();
                        if (picked) o.transform.DOPunchScale(new Vector3(0.12f, 0.12f, 0f), 0.4f, 6, 0.6f);
                    }
                    else o.OnItemOut();
                }
            }
            catch (Exception e) { CoopLog.Debug("Highlighting answer '" + id + "' failed: " + e.Message); }
            finally { applyingHover = false; }
        }

        static void TickClosingAnswers()
        {
            // Runs once the 0.55 s display of someone else's pick has passed.
            if (closingAnswers == null || Time.unscaledTime < closeAnswersAt) return;
            var open = closingAnswers;
            closingAnswers = null;
            Dismiss(open);
        }

        /// <summary>
        /// Sends a pick to the host, whose OnRequest passes it to ChooseAnswerFor.
        /// </summary>
        static void SendAnswerId(string id)
        {
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(RequestAnswer);
                CoopMessages.WriteString(ref w, id);
                CoopMessages.SendToHost("GK2Coop.Request", w, NetworkDelivery.ReliableSequenced);
            }
            CoopLog.Info("Picked answer '" + id + "'.");
        }

        /// <summary>Chosen by a click on the partner's own panel.</summary>
        static void SendAnswer(int index)
        {
            // Out-of-range indexes are ignored; the panel empties after a pick is sent.
            if (index < 0 || index >= answerIds.Count) return;
            SendAnswerId(answerIds[index]);
            ClearAnswers();
        }

        /// <summary>onlyTo: null is every ready client.</summary>
        public static void SendNotice(ulong? onlyTo, string text) =>
            Send(onlyTo, w => { w.WriteValueSafe(OpNotice); CoopMessages.WriteString(ref w, text); });

        /// <summary>
        /// Only the host sends. onlyTo picks one client, null means every ready one. Reliable
        /// sequenced delivery keeps, for example, a story state ahead of the cinematic that follows
        /// it.
        /// </summary>
        static void Send(ulong? onlyTo, WriteBody body)
        {
            if (CoopSession.Role != CoopRole.Host) return;
            using (var writer = CoopMessages.NewWriter())
            {
                body(writer);
                if (onlyTo.HasValue) CoopMessages.SendTo("GK2Coop.Story", onlyTo.Value, writer, NetworkDelivery.ReliableSequenced);
                else CoopMessages.SendToReadyClients("GK2Coop.Story", writer, NetworkDelivery.ReliableSequenced, null);
            }
        }

        // --- Host: which NPC talks to include partners ------------------------

        /// <summary>
        /// NPCs whose talks the host runs for everyone (or every scripted
        /// object, if the scope says so).
        /// </summary>
        public static bool IsStoryTarget(WgoData data)
        {
            // The AllObjectsScripted scope covers any object; otherwise only definition ids
            // starting with "npc_".
            if (data == null) return false;
            if (Plugin.StoryGateScope.Value == StoryScope.AllScriptedObjects) return true;
            return data.id != null && data.id.StartsWith("npc_");
        }

        // Battle camps: partners ask the host to start them.
        static bool IsBattleCamp(WgoData data) { return data.Definition?.attachedScript?.StartsWith("battle_camp", StringComparison.Ordinal) ?? false; }
        /// <summary>Town-building talks, which the host runs on their own.</summary>
        public static bool IsTownBuildingTalk(WgoData data) { return data != null && ((data.TownBuildingWgoComponent?.IsActive ?? false) || (data.id != null && data.id.StartsWith("t_b_"))); }

        /// <summary>
        /// On a partner's screen, story events on objects don't run: story NPCs
        /// are forwarded to the host, and the rest is the host's to do.
        /// </summary>
        public static bool PartnerMayFire(WgoData data)
        {
            // True lets the event run: off-world or non-partner cases, and events applied while
            // mirroring remote world or effect changes.
            if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || data == null ||
                WorldSync.ApplyingRemote || EffectSync.ApplyingRemote) return true;
            var events = data.Events;
            // Objects whose first event is missing or fake carry no story step.
            if (events == null || events.Count == 0 || events[0] == null || events[0].isFake) return true;
            // Story NPCs always go to the host, and the local event is skipped.
            if (IsStoryTarget(data) && data.UniqueId != null)
            {
                ForwardTalk(data);
                return false;
            }
            // A sermon reward handled by SermonSync also stops the local event.
            if (SermonSync.TryTakeReward(data, events[0].str)) return false;
            string hostLabel = PlayerSync.Host?.Label ?? "the host";
            CoopRunner.Think("That's part of the story: " + hostLabel + " does it.");
            CoopLog.Info("Didn't run the story step '" + events[0].str + "' on " + data.id + " here: that's the host's to do.");
            return false;
        }

        /// <summary>
        /// Partner clients don't start scripted conversations with story NPCs:
        /// the host runs those once and both screens see the same dialogue.
        /// </summary>
        public static bool StoryLocked(WgoData data)
        {
            // True blocks the interaction on a partner. During the tutorial, "intro_" and "_quest"
            // objects are locked.
            if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || data == null) return false;
            if (TutorialSync.Active && data.id != null
                && (data.id.StartsWith("intro_") || data.id.EndsWith("_quest"))) return true;
            var events = data.Events;
            // Story targets are not locked here; AllowInteraction forwards them. Other objects
            // lock for a real first event, and for a fake one only during the guided intro.
            if (events == null || events.Count == 0 || events[0] == null || IsStoryTarget(data)) return false;
            return !events[0].isFake || TutorialSync.GuidedIntro;
        }

        public static void NoteStoryLocked(WgoData data)
        {
            // At most one message every 3 s, however often the lock is hit.
            if (Time.unscaledTime - lastLockedNotice < 3f) return;
            lastLockedNotice = Time.unscaledTime;
            string hostLabel = PlayerSync.Host?.Label ?? "the host";
            CoopRunner.Think("That's part of the story: " + hostLabel + " does it.");
            CoopLog.Info("Didn't start work on " + data?.id + " here: it's part of the story, the host's to do.");
        }

        /// <summary>This client's own talk with an NPC (or battle camp), sent to the host to run.</summary>
        static void ForwardTalk(WgoData data)
        {
            // Payload is the unique id, then the definition id, matching the RequestInteract read
            // in OnRequest. Callers check UniqueId first.
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(RequestInteract);
                CoopMessages.WriteString(ref w, data.UniqueId.Id);
                CoopMessages.WriteString(ref w, data.id ?? "");
                CoopMessages.SendToHost("GK2Coop.Request", w, NetworkDelivery.ReliableSequenced);
            }
            CoopLog.Info("Forwarded talk with " + data.id + " (" + data.UniqueId.Id + ") to the host.");
        }

        /// <summary>
        /// The host talks on their own: the partners carry on, unless part of
        /// the talk plays as a scene.
        /// </summary>
        static void BeginSoloTalk(WgoData data)
        {
            // From here HostSceneNow follows the soloTalk rules until the talk ends.
            soloTalk = true;
            soloTalkSince = Time.unscaledTime;
            CoopLog.Info("Host talks to " + data.id + ": partners carry on unless part of it plays as a scene.");
        }

        /// <summary>
        /// True lets the game run the interaction; false means it was forwarded, gathered or
        /// refused.
        /// </summary>
        public static bool AllowInteraction(Wgo wgo)
        {
            var data = wgo?.Data;
            if (data == null) return true;

            // Town-building talks, and story talks nobody has to gather for
            // (or a vendor while partners are away), are the host's own.
            if (CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients && !gatherRunning
                && (IsTownBuildingTalk(data) || IsStoryTarget(data)
                    && (!Plugin.RequireBothPlayers.Value || VendorSync.FindVendorForNpc(data) != null && PlayersNotNear(data).Any())))
            {
                ClearGather("talk started"); SetTalkOwner(0); BeginSoloTalk(data);
                return true;
            }

            // Battle camps on a partner's screen are started by the host.
            if (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && IsBattleCamp(data))
            {
                // A fight near the host blocks battle camps; otherwise the camp is forwarded, and
                // the local start is always refused.
                if (CombatSync.FightAroundHost) CoopRunner.Think("Not during a fight.");
                else if (data.UniqueId != null) ForwardTalk(data);
                return false;
            }

            // Anything not a story NPC goes ahead unchanged.
            if (!IsStoryTarget(data)) return true;

            if (CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients && Plugin.RequireBothPlayers.Value)
            {
                // RunTalk sets gatherRunning while it fires the interaction, so that interaction
                // passes here.
                if (gatherRunning) return true;

                // Everyone is within PartnerRadius: the talk runs now, owned by the host.
                var missing = PlayersNotNear(data).ToList();
                if (missing.Count == 0)
                {
                    CoopLog.Info("Host talks to " + data.id + " with everyone nearby.");
                    ClearGather("talk started");
                    SetTalkOwner(0);
                    return true;
                }

                if (OnlyHostNeeded)
                {
                    CoopLog.Info("Host talks to " + data.id + "; partners watch it with us.");
                    ClearGather("talk started");
                    SetTalkOwner(0);
                    return true;
                }

                // Someone is missing: the host's talk waits for them and the interaction is
                // refused.
                StartGather(wgo, 0);
                return false;
            }

            // A partner talking to a vendor NPC gets the shop instead.
            if (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && VendorSync.TryOpenShop(data)) return false;

            // A partner's talk with a story NPC runs on the host.
            if (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && Plugin.ClientTalksRunOnHost.Value)
            {
                // The host runs it via OnRequest; the partner's own interaction doesn't happen.
                ForwardTalk(data);
                return false;
            }

            // Reached when no rule applies, for example a host with no ready partners.
            return true;
        }

        /// <summary>Ready partners who aren't close enough to the target yet.</summary>
        static IEnumerable<RemotePlayer> PlayersNotNear(WgoData target)
        {
            // Lazily yields partners without a known position or farther than PartnerRadius.
            // Silent partners are skipped and logged on each enumeration. An unknown client yields
            // a placeholder with only its id.
            float radius = Plugin.PartnerRadius.Value;
            foreach (ulong id in CoopSession.ReadyClients)
            {
                RemotePlayer p = PlayerSync.Get(id);
                if (PlayerSync.IsSilent(p)) { CoopLog.Debug(p.Label + " hasn't been heard from for a while: not waiting for them."); continue; }
                if (p != null && p.HasState && Vector3.Distance(p.Target, target.Position) <= radius) continue;
                yield return p ?? new RemotePlayer { ClientId = id };
            }
        }

        /// <summary>
        /// An unknown scene on either side counts as the same scene.
        /// </summary>
        static bool SameScene(string a, string b) { return string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a == b; }

        public static void OnRequest(ulong sender, FastBufferReader reader)
        {
            if (CoopSession.Role != CoopRole.Host) return;
            reader.ReadValueSafe(out byte type);
            // Cancel, answer and hover requests carry at most one string; unknown request types
            // are ignored.
            if (type == RequestCancelGather)
            {
                ClearGather("cancelled by " + (PlayerSync.Get(sender)?.Label ?? "Player " + sender));
                return;
            }
            if (type == RequestAnswer)
            {
                ChooseAnswerFor(sender, CoopMessages.ReadString(ref reader));
                return;
            }
            if (type == RequestHover)
            {
                HoverFor(sender, CoopMessages.ReadString(ref reader));
                return;
            }
            if (type != RequestInteract) return;

            string wgoId = CoopMessages.ReadString(ref reader);
            string defId = CoopMessages.ReadString(ref reader);
            string name = PlayerSync.Get(sender)?.Label ?? "Player " + sender;

            // The object must be loaded on the host; if not, both sides are told to go there
            // together.
            Wgo target = GameScene.GetWgoViewGlobal(SGuid.Parse(wgoId));
            if (target == null || target.Data == null)
            {
                SendNotice(sender, (PlayerSync.Host?.Label ?? Plugin.PlayerName.Value) + " needs to be here too to talk to " + PrettyId(defId) + ".");
                CoopRunner.Think(name + " wants to talk to " + PrettyId(defId) + ". We should go there together.");
                CoopLog.Info("Talk request from " + name + " for " + defId + ": not loaded on the host.");
                return;
            }
            // Battle camps are refused while the host is fighting.
            if (IsBattleCamp(target.Data) && CombatSync.HostInFight)
            {
                SendNotice(sender, "Not during a fight.");
                CoopLog.Info(name + " tried to start " + target.Data.id + " during a fight; refused.");
                return;
            }
            if (OnlyHostNeeded && !HostNear(target.Data))
            {
                SendNotice(sender, (PlayerSync.Host?.Label ?? Plugin.PlayerName.Value) + " has to be here for that talk.");
                CoopLog.Info(name + " tried to talk to " + target.Data.id + " without the host there; refused.");
                return;
            }
            // Otherwise the host and every partner must be near; if not, a gather starts with the
            // asking partner as requester.
            if (!OnlyHostNeeded && (!HostNear(target.Data) || PlayersNotNear(target.Data).Any()))
            {
                StartGather(target, sender);
                return;
            }
            // Everyone is here: the talk runs now, and the partner picks its answers.
            RunTalk(target, name, sender);
        }

        // --- Host: gathering everyone for a talk ------------------------------

        public static bool GatherActive => CoopSession.Role != CoopRole.Host ? gatherTitle != null : gatherWgo != null;

        /// <summary>
        /// The host uses the same PartnerRadius as the partners.
        /// </summary>
        static bool HostNear(WgoData target)
        {
            var player = MainGame.PlayerController;
            return player?.PhysicalBody != null
                   && Vector3.Distance(player.PhysicalBody.transform.position, target.Position) <= Plugin.PartnerRadius.Value;
        }

        static bool OnlyHostNeeded => StandIn.Enabled;

        /// <summary>
        /// Replaces any gather in progress without a notice. nextGatherUpdate 0 makes the next
        /// TickGather check at once.
        /// </summary>
        static void StartGather(Wgo wgo, ulong requester)
        {
            gatherWgo = wgo;
            gatherRequester = requester;
            gatherStarted = Time.unscaledTime;
            nextGatherUpdate = 0f;
            string who = requester != 0
                ? PlayerSync.Get(requester)?.Label ?? "Player " + requester
                : PlayerSync.Host?.Label ?? Plugin.PlayerName.Value;
            SessionTools.Notice(OnlyHostNeeded
                ? who + " wants to talk to " + DisplayName(wgo.Data) + ": it starts when " + (Plugin.PlayerName.Value?.Trim() ?? "the host") + " is there."
                : who + " wants to talk to " + DisplayName(wgo.Data) + ": it starts when everyone is there.", null);
            if (OnlyHostNeeded)
            {
                CoopLog.Info(who + " wants to talk to " + wgo.Data.id + "; waiting for the host to come over.");
                CoopRunner.Think(who + " wants to talk to " + DisplayName(wgo.Data) + ". I need to go over there.");
                return;
            }
            CoopLog.Info(who + " wants to talk to " + wgo.Data.id + "; waiting for everyone to gather.");
            CoopRunner.Think("To talk to " + DisplayName(wgo.Data) + ", we all need to be there.");
        }

        /// <summary>
        /// A partner clears its own box immediately instead of waiting for the host's OpGather 0.
        /// </summary>
        public static void CancelGather()
        {
            if (CoopSession.Role == CoopRole.Host)
            {
                ClearGather("cancelled");
                return;
            }
            if (CoopSession.Role == CoopRole.Client)
            {
                using (var writer = CoopMessages.NewWriter())
                {
                    var w = writer;
                    w.WriteValueSafe(RequestCancelGather);
                    CoopMessages.SendToHost("GK2Coop.Request", w, NetworkDelivery.ReliableSequenced);
                }
                gatherTitle = null;
            }
        }

        static void ClearGather(string why)
        {
            // Does nothing when no gather is waiting.
            if (gatherWgo == null) return;
            CoopLog.Info("Talk gathering for " + gatherWgo.Data?.id + " ended (" + why + ").");
            // The reasons are compared as literal strings; only "everyone is here" and "talk
            // started" skip the called-off notice.
            if (why != "everyone is here" && why != "talk started")
                SessionTools.Notice("The talk with " + (gatherWgo.Data != null ? DisplayName(gatherWgo.Data) : "them") + " was called off (" + why + ").", null);
            // gatherTitle isn't cleared on the host, but DrawGather checks gatherWgo first there.
            gatherWgo = null;
            // OpGather 0 makes partners drop their box.
            Send(null, w => { w.WriteValueSafe(OpGather); w.WriteValueSafe((byte)0); });
        }

        /// <summary>Runs the talk on the host; owner 0 is the host's own.</summary>
        static void RunTalk(Wgo wgo, string who, ulong owner)
        {
            var player = MainGame.PlayerController;
            // If the host's controls are taken, the talk doesn't start and the gather is already
            // gone.
            if (player != null && !player.IsControlsEnabled)
            {
                CoopRunner.Think("I'm busy. The talk can start when I'm free.");
                return;
            }
            CoopRunner.Think(owner == 0
                ? who + " started a conversation with " + DisplayName(wgo.Data) + "."
                : who + " started a conversation with " + DisplayName(wgo.Data) + " and picks the answers.");
            CoopLog.Info("Running " + who + "'s talk with " + wgo.Data.id + " on the host.");
            // partnerTalkAt lets TickHost credit a scene starting within 10 s to this partner.
            SetTalkOwner(owner);
            if (owner != 0) partnerTalkAt = Time.unscaledTime;
            gatherRunning = true;
            try
            {
                var events = wgo.Data.Events;
                // A real first event handled by FireInteractionEvent ends it; otherwise the global
                // interaction trigger and the object's "interaction" event fire. finally resets
                // gatherRunning.
                if (events.Count > 0 && events[0] != null && !events[0].isFake && wgo.Data.FireInteractionEvent()) return;
                GlobalEventsSystem.FireTrigger(GlobalEventsSystem.Event.Type.WgoInteraction, wgo.Data.id ?? "");
                wgo.FireEvent("interaction");
            }
            finally { gatherRunning = false; }
        }

        static void TickGather()
        {
            // Runs at most every 0.5 s and only while a gather is waiting.
            if (gatherWgo == null || Time.unscaledTime < nextGatherUpdate) return;
            nextGatherUpdate = Time.unscaledTime + 0.5f;
            WgoData target = gatherWgo != null ? gatherWgo.Data : null;
            // The end checks run in order: object gone, 150 s timeout, requester left.
            if (gatherWgo == null || target == null) { ClearGather("the NPC is gone"); return; }
            if (Time.unscaledTime - gatherStarted > GatherTimeout) { ClearGather("timed out"); return; }
            if (gatherRequester != 0 && !CoopSession.ReadyClients.Contains(gatherRequester)) { ClearGather("requester left"); return; }

            float radius = Plugin.PartnerRadius.Value;
            var status = new List<string>();
            bool everyone = true;
            var player = MainGame.PlayerController;
            everyone &= HostNear(target);
            status.Add(GatherLine(PlayerSync.Host?.Label ?? Plugin.PlayerName.Value, player.PhysicalBody.transform.position,
                player.PlayerData.currentGameSceneId, target, radius));
            foreach (ulong id in CoopSession.ReadyClients)
            {
                RemotePlayer p = PlayerSync.Get(id);
                bool near = p != null && p.HasState && Vector3.Distance(p.Target, target.Position) <= radius;
                everyone &= near || OnlyHostNeeded;
                status.Add(p == null ? "Player " + id + ": ?" : GatherLine(p.Label, p.Target, p.Scene, target, radius));
            }
            // wgo and owner are captured before ClearGather nulls gatherWgo.
            if (everyone)
            {
                var wgo = gatherWgo;
                string who = gatherRequester != 0 ? PlayerSync.Get(gatherRequester)?.Label ?? "a partner" : Plugin.PlayerName.Value;
                ulong owner = gatherRequester;
                ClearGather("everyone is here");
                RunTalk(wgo, who, owner);
                return;
            }
            string title = OnlyHostNeeded
                ? string.Format("Talk with {0}: waiting for the host (within {1:0} m)", DisplayName(target), radius)
                : string.Format("Talk with {0}: everyone within {1:0} m", DisplayName(target), radius);
            gatherTitle = title;
            gatherLines = status;
            // Partners get the full status twice a second while the gather lasts.
            Send(null, w =>
            {
                w.WriteValueSafe(OpGather);
                w.WriteValueSafe((byte)1);
                CoopMessages.WriteString(ref w, title);
                w.WriteValueSafe(status.Count);
                foreach (string line in status) CoopMessages.WriteString(ref w, line);
            });
        }

        static string GatherLine(string name, Vector3 position, string scene, WgoData target, float radius)
        {
            // With radius 10: 200 m gives "far away", 42.4 m gives "42 m away", 8 m gives "here".
            // The negated test also treats a NaN distance as away.
            float distance = Vector3.Distance(position, target.Position);
            if (distance > 150f) return name + ": far away";
            if (!(distance <= radius)) return string.Format("{0}: {1:0} m away", name, distance);
            return name + ": here";
        }

        public static void DrawGather(GUIStyle style)
        {
            // Hidden when no gather is waiting, and behind any modal window.
            if (CoopSession.Role == CoopRole.Host && gatherWgo == null) return;
            if (CoopSession.Role == CoopRole.Client && gatherTitle == null) return;
            if (gatherTitle == null || LazyWindowsStackController.HasAnyModalWindowOpened) return;
            float width = 360f;
            // The box starts 35% down the right edge; its height is 34 px plus 22 px per line, so
            // 3 lines make 100 px.
            float height = 34f + gatherLines.Count * 22f;
            var box = new Rect(Screen.width - width - 20f, Screen.height * 0.35f, width, height);
            GUI.Box(box, GUIContent.none);
            GUI.Label(new Rect(box.x + 10f, box.y + 6f, width - 20f, 22f), Lang.T(gatherTitle), style);
            float y = box.y + 28f;
            foreach (string line in gatherLines)
            {
                GUI.Label(new Rect(box.x + 16f, y, width - 26f, 22f), Lang.T(line), style);
                y += 22f;
            }
        }

        // --- Partner: what the host sends -------------------------------------

        public static void OnStory(ulong sender, FastBufferReader reader)
        {
            // Every message starts with an op byte; each case reads its own fields in the order
            // the host wrote them. Unknown ops are ignored.
            reader.ReadValueSafe(out byte op);
            switch (op)
            {
                case OpStoryState:
                {
                    reader.ReadValueSafe(out byte active);
                    string kind = CoopMessages.ReadString(ref reader);
                    // Counters reset only on an off-to-on change, so a repeated start keeps them.
                    if (active != 0 && !hostInStory)
                    {
                        storyStartedAt = Time.unscaledTime;
                        storyLines = 0;
                    }
                    hostInStory = active != 0;
                    hostStoryKind = kind;
                    CoopLog.Info("Host story " + (hostInStory ? "started" : "ended") + " (" + kind + ").");
                    // On the end, watch mode ends and panel answers go. A mirrored menu closes
                    // only if someone else picks in it; our own stays open.
                    if (hostInStory) { BeginWatch(kind); return; }
                    EndWatch("host scene ended");
                    ClearAnswers();
                    if (realAnswers != null && !realAnswersMine) CloseRealAnswers();
                    return;
                }
                case OpLineEnd:
                {
                    string key = CoopMessages.ReadString(ref reader);
                    // Closes only mirrored bubbles with the ended line's voice key.
                    CloseMirroredBubbles("the host's line ended", key);
                    return;
                }
                case OpAnswerHover:
                {
                    string id = CoopMessages.ReadString(ref reader);
                    // Hovers apply only to menus someone else picks in.
                    if (realAnswers != null && !realAnswersMine) Highlight(realAnswers, id, false);
                    return;
                }
                case OpAnswerChosen:
                {
                    string answerId = CoopMessages.ReadString(ref reader);
                    string who = CoopMessages.ReadString(ref reader);
                    // The pick is ours if the sender's name matches our player name, trimmed and
                    // case-insensitive.
                    if (!string.IsNullOrEmpty(who))
                        ShowChoice(who, answerId, string.Equals(who.Trim(), (Plugin.PlayerName.Value ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                    ClearAnswers();
                    // Someone else's menu shows the pick with a punch for 0.55 s before
                    // TickClosingAnswers closes it; realAnswers is cleared now. Any other menu
                    // closes at once.
                    if (realAnswers != null && !realAnswersMine && realAnswers.gameObject != null)
                    {
                        // Show the pick for a moment before the menu goes.
                        Highlight(realAnswers, answerId, true);
                        closingAnswers = realAnswers;
                        closeAnswersAt = Time.unscaledTime + 0.55f;
                        realAnswers = null;
                    }
                    else CloseRealAnswers();
                    if (!StandIn.Showing) AddLine(who, Localize(answerId));
                    return;
                }
                case OpCinematic:
                {
                    string id = CoopMessages.ReadString(ref reader);
                    // Partners outside the world skip the replay; ReplayingCinematic stops
                    // HostCinematicStarted from taking the replay for a new one.
                    if (CoopSession.ClientInWorld)
                    {
                        CoopLog.Info("Playing the host's cinematic '" + id + "'.");
                        cinematicSince = Time.unscaledTime;
                        ReplayingCinematic = true;
                        try { LazySingleton<CinematicsSceneDisplayManager>.Instance.DisplayCinematicsScene(id, null); }
                        finally { ReplayingCinematic = false; }
                    }
                    return;
                }
                case OpCinematicEnd:
                {
                    // Cleared even outside the world, so CinematicPlaying ends.
                    cinematicSince = -1f;
                    if (CoopSession.ClientInWorld)
                    {
                        bool stopped = LazySingleton<CinematicsSceneDisplayManager>.Instance.Cancel();
                        CoopLog.Info("Host cinematic ended (" + (stopped ? "stopped ours" : "ours had already finished") + ").");
                    }
                    return;
                }
                case OpPhrase:
                    // Counted before showing, even outside the world, for StoryIsSubstantial.
                    storyLines++;
                    ShowPhrase(ref reader);
                    return;
                case OpNotice:
                {
                    string text = CoopMessages.ReadString(ref reader);
                    CoopRunner.Think(text);
                    CoopLog.Info("Notice from host: " + text);
                    return;
                }
                case OpGather:
                {
                    reader.ReadValueSafe(out byte on);
                    // 0 hides the box; 1 is followed by the title, a count and that many lines.
                    if (on == 0)
                    {
                        gatherTitle = null;
                        gatherLines = new List<string>();
                        return;
                    }
                    gatherTitle = CoopMessages.ReadString(ref reader);
                    reader.ReadValueSafe(out int count);
                    var status = new List<string>();
                    for (int i = 0; i < count; i++) status.Add(CoopMessages.ReadString(ref reader));
                    gatherLines = status;
                    return;
                }
                case OpAnswers:
                {
                    // Fields in the order HostAnswers wrote them; the ids are localized for the
                    // panel.
                    reader.ReadValueSafe(out int count);
                    var ids = new List<string>();
                    for (int i = 0; i < count; i++) ids.Add(CoopMessages.ReadString(ref reader));
                    reader.ReadValueSafe(out byte mine);
                    string chooser = CoopMessages.ReadString(ref reader);
                    string participant = CoopMessages.ReadString(ref reader);
                    reader.ReadValueSafe(out byte onPlayer);
                    reader.ReadValueSafe(out int corner);
                    reader.ReadValueSafe(out byte isMain);
                    reader.ReadValueSafe(out byte overBlackout);
                    byte[] full = CoopMessages.ReadBytes(ref reader);
                    var texts = ids.Select(Localize).ToList();

                    if ((StandIn.Showing || mine != 0)
                        && ShowRealAnswers(ids, full, mine != 0, chooser, participant, onPlayer != 0, corner, isMain != 0, overBlackout != 0))
                    {
                        ClearAnswers();
                        if (!StandIn.Showing) HoldForAnswers(true);
                        return;
                    }
                    // Without a real menu, our pick falls back to panel buttons.
                    if (mine != 0)
                    {
                        answerIds = ids;
                        answerTexts = texts;
                        answerShownAt = Time.unscaledTime;
                        AddLine("Your answer", "pick one below");
                        CoopLog.Info("We pick the answer: " + string.Join(" / ", ids) + ".");
                        return;
                    }
                    // Someone else's pick becomes one text line listing the options.
                    ClearAnswers();
                    AddLine(chooser + " is choosing", string.Join("  /  ", texts));
                    return;
                }
            }
        }

        /// <summary>
        /// The bubble's voice-over key, or null on any error; it matches the host's line end to
        /// mirrored bubbles.
        /// </summary>
        static string KeyOf(UISpeechBubble bubble)
        {
            try { return VoiceKeyGetter?.Invoke(bubble, null) as string; }
            catch { return null; }
        }

        /// <summary>Shows one of the host's lines on our screen.</summary>
        static void ShowPhrase(ref FastBufferReader reader)
        {
            string text = CoopMessages.ReadString(ref reader);
            reader.ReadValueSafe(out byte isPlayer);
            string npcUid = CoopMessages.ReadString(ref reader);
            string npcId = CoopMessages.ReadString(ref reader);
            reader.ReadValueSafe(out int speechType);
            reader.ReadValueSafe(out int corner);
            reader.ReadValueSafe(out float fixedTime);
            reader.ReadValueSafe(out byte overBlackout);

            WgoData npc = null;
            if (isPlayer == 0 && !string.IsNullOrEmpty(npcUid))
                npc = MainGame.WorldData?.GetWgoData(SGuid.Parse(npcUid));
            // The wisp gets its own bubble at the wisp's position.
            bool wisp = isPlayer == 0 && npcId == "player_wisp";
            string speaker = isPlayer == 0
                ? (npc != null ? DisplayName(npc) : PrettyId(npcId))
                : PlayerSync.Host?.Label ?? "Host";

            // Outside the world, host lines go only to the panel.
            if (!CoopSession.ClientInWorld)
            {
                AddLine(speaker, Localize(text));
                return;
            }
            if (!wisp) CoopChat.AddStory(speaker, Localize(text));
            // During a story each new line replaces the previous mirrored bubbles.
            if (hostInStory) CloseMirroredBubbles("next line");
            // Someone else's menu older than 0.5 s closes when the next line arrives.
            if (realAnswers != null && !realAnswersMine && Time.unscaledTime - realAnswersShownAt > 0.5f)
                CloseRealAnswers();

            try
            {
                List<SpeechBubblePreset> presets = BubblePresets((Bubble)BubbleInstanceField.GetValue(null));
                var type = (SpeechBubbleType)speechType;
                // Speech uses preset 0 and every other type preset 1, so the list needs at least
                // two entries.
                SpeechBubblePreset preset = presets[type == SpeechBubbleType.Speech ? 0 : 1];
                UISpeechBubble bubble = null;
                bool portrait = npc != null && npc.Definition != null && npc.Definition.usePortraitInDialogues;

                if (StandIn.ActsAsHost || npc != null && !wisp && isPlayer == 0 && !portrait)
                {
                    var phrase = new PhraseData
                    {
                        text = text,
                        isPlayer = isPlayer != 0,
                        npcWgoData = isPlayer != 0 ? null : npc,
                        onFinished = () => { },
                        cornerPosition = (UIBasicBubble.ForceCornerPosition)corner,
                        fixedShowTimeValue = fixedTime,
                        isOverBlackout = overBlackout != 0,
                        speechType = type,
                        preset = preset
                    };
                    if (isPlayer != 0 || npc != null) bubble = UIDialogBubble.ShowMessage(phrase);
                }
                else if (isPlayer != 0 || portrait)
                {
                    RemotePlayer host = PlayerSync.Host;
                    // Portrait lines show even when the host's body isn't visible.
                    if (host?.Controller != null && (host.Visible || portrait))
                    {
                        Transform point = host.Controller.BubblePoint;
                        // The hash serves as speaker id. The position falls back to 1.6 m above
                        // the host's reported position when the bubble point is gone.
                        bubble = ShowFloatingLine(text, preset, (UIBasicBubble.ForceCornerPosition)corner, fixedTime,
                            portrait ? npc.GetHashCode() : host.Controller.GetHashCode(),
                            () => point != null ? point.position : host.Position + Vector3.up * 1.6f,
                            portrait ? null : host.Body.PlayerView.PlayerAnimation,
                            portrait ? npc : null, overBlackout != 0);
                    }
                }
                else if (wisp && StandIn.HostWispVisible)
                {
                    // A fixed speaker id and a point 0.4 m above the wisp.
                    bubble = ShowFloatingLine(text, preset, (UIBasicBubble.ForceCornerPosition)corner, fixedTime, 356695,
                        () => StandIn.HostWispPosition + Vector3.up * 0.4f, null, null, overBlackout != 0);
                }

                // A line with no bubble shown goes to the panel instead.
                if (bubble != null) mirroredBubbles.Add(bubble);
                else AddLine(speaker, Localize(text));
            }
            catch (Exception e)
            {
                CoopLog.Error("Showing the host's line '" + text + "' failed", e);
                AddLine(speaker, Localize(text));
            }
        }

        /// <summary>A bubble that follows a point in the world (the host, the wisp).</summary>
        static UISpeechBubble ShowFloatingLine(string text, SpeechBubblePreset preset, UIBasicBubble.ForceCornerPosition corner,
                                               float fixedShowTime, int speakerId, Func<Vector3> worldPosition,
                                               AnimationComponent mouth, WgoData portrait = null, bool overBlackout = false)
        {
            // The bubble starts at the current screen point and follows the worldPosition
            // function. Voice: the portrait NPC's own, unless unset or None, else Feather.
            Vector3 screen = CameraSystem.WorldToScreenPoint(worldPosition());
            VoiceID voice = portrait?.Definition != null && portrait.Definition.voiceId != null
                            && portrait.Definition.voiceId != VoiceID.None
                ? portrait.Definition.voiceId : VoiceID.Feather;
            UISpeechBubble bubble = UISpeechBubble.ShowMessage(speakerId, text, (Vector2)screen, preset, voice, null, null,
                () => (Vector2)CameraSystem.WorldToScreenPoint(worldPosition()), null, corner, fixedShowTime, true, default(Vector3));
            if (bubble is UIDialogBubble dialog)
            {
                // The voice-over flag follows the player's settings; mouth, when given, animates
                // with the line.
                BubbleVoiceOverField?.SetValue(dialog, LazyAudio.VoiceOverPlayer.HasVoiceOver && VoiceOverSettings.IsEnabled);
                if (mouth != null) BubbleAnimationField?.SetValue(dialog, mouth);
                var canvas = dialog.GetComponent<Canvas>();
                if (canvas != null)
                {
                    canvas.overrideSorting = true;
                    // Sorting order 900 puts it over blackouts, 350 otherwise.
                    canvas.sortingOrder = overBlackout ? 900 : 350;
                }
                if (portrait != null)
                {
                    try
                    {
                        // Setting phraseData before DrawNPCRelatedStuff gives the bubble the NPC's
                        // portrait.
                        BubblePhraseField?.SetValue(dialog, new PhraseData { text = text, isPlayer = false, npcWgoData = portrait, cornerPosition = corner });
                        DrawNpcStuffMethod?.Invoke(dialog, null);
                    }
                    catch (Exception e) { CoopLog.Debug("Couldn't show " + portrait.id + "'s portrait: " + e.Message); }
                }
            }
            return bubble;
        }

        /// <summary>Closes the mirrored bubbles (only the one with this voice key, if given).</summary>
        static void CloseMirroredBubbles(string why, string onlyKey = null)
        {
            // Gone or inactive bubbles are pruned. With a key, only matching ones close.
            // Voice-over stops only if something was closed.
            bool closed = false;
            for (int i = mirroredBubbles.Count - 1; i >= 0; i--)
            {
                var bubble = mirroredBubbles[i];
                if (bubble == null || !bubble.gameObject.activeSelf) { mirroredBubbles.RemoveAt(i); continue; }
                if (onlyKey != null && KeyOf(bubble) != onlyKey) continue;
                try
                {
                    ForceHideMethod?.Invoke(bubble, null);
                    closed = true;
                }
                catch (Exception e) { CoopLog.Debug("Closing a bubble (" + why + ") failed: " + e.Message); }
                mirroredBubbles.RemoveAt(i);
            }
            if (closed && LazyAudio.VoiceOverPlayer.IsPlaying) LazyAudio.VoiceOverPlayer.Stop();
        }

        /// <summary>A dialogue line on the host's screen ended: close it on the partners' too.</summary>
        public static void HostLineEnded(UISpeechBubble bubble)
        {
            // Only dialog bubbles with a voice key are sent; others have nothing to match on.
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || !(bubble is UIDialogBubble)) return;
            string key = KeyOf(bubble);
            if (string.IsNullOrEmpty(key)) return;
            Send(null, w => { w.WriteValueSafe(OpLineEnd); CoopMessages.WriteString(ref w, key); });
        }

        /// <summary>
        /// Partners may skip only outside the world, when the host doesn't run the world, or during
        /// a sermon.
        /// </summary>
        public static bool ClientMaySkip =>
            CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld || !Plugin.HostRunsWorld.Value || SermonSync.Active;

        // --- Partner: watching the host's scenes ------------------------------

        static void TickClient()
        {
            if (!CoopSession.ClientInWorld) return;
            // Answer-menu upkeep runs every tick, before the 0.25 s throttle below.
            TickRealAnswers();
            TickClosingAnswers();
            TickDismissed();
            // A story that started while watching wasn't possible (outside the world or setting
            // off) is retried each tick.
            if (hostInStory && !watching) BeginWatch(hostStoryKind);
            if (!watching || Time.unscaledTime < nextLockCheck) return;
            nextLockCheck = Time.unscaledTime + 0.25f;
            var player = MainGame.PlayerController;
            // Cutscene control is taken again if the game has given it back.
            if (player != null && player.IsControlEnabledByType(TakenControlType.GamePlayCutscene))
                player.SetControlTakenType(TakenControlType.GamePlayCutscene, false);
            if (!cameraOnHost && !StandIn.Enabled) FollowHostCamera();
        }

        public static bool EndingWatch => endingWatch;

        public static bool HostStoryActive => hostStoryActive;

        /// <summary>
        /// A scene of 2 s with no lines isn't substantial; after 4 s, or with one line or a
        /// cinematic, it is.
        /// </summary>
        public static bool StoryIsSubstantial =>
            hostInStory && (hostStoryKind == "cinematic" || storyLines > 0 || Time.unscaledTime - storyStartedAt > 4f);

        static void BeginWatch(string kind)
        {
            // Already watching: a pending end is called off instead.
            if (watching)
            {
                endingWatch = false;
                StandIn.CancelEnd();
                return;
            }
            if (!CoopSession.ClientInWorld || !Plugin.WatchHostScenes.Value) return;
            watching = true;
            endingWatch = false;
            var player = MainGame.PlayerController;
            PlayerSync.StopOwnWork("the host's scene");
            // Taking cutscene control keeps the partner from moving while watching.
            player.SetControlTakenType(TakenControlType.GamePlayCutscene, false);
            if (!StandIn.Enabled)
            {
                BringNearHost();
                FollowHostCamera();
            }
            CoopLog.Info("Watch mode on (" + kind + ").");
        }

        static void EndWatch(string why)
        {
            if (!watching) return;
            if (StandIn.Engaged)
            {
                endingWatch = true;
                StandIn.RequestEnd();
                CoopLog.Info("Watch ending (" + why + "); waiting a moment in case another scene follows.");
                return;
            }
            FinishWatch(why);
        }

        public static void FinishWatch(string why)
        {
            if (!watching) return;
            watching = false;
            endingWatch = false;
            try
            {
                // Control returns before the camera; any error is logged and watch mode still
                // reads as off.
                MainGame.PlayerController?.SetControlTakenType(TakenControlType.GamePlayCutscene, true);
                RestoreCamera();
            }
            catch (Exception e) { CoopLog.Error("Leaving watch mode failed", e); }
            CoopLog.Info("Watch mode off (" + why + ").");
        }

        static void BringNearHost()
        {
            var host = PlayerSync.Host;
            var player = MainGame.PlayerController;
            if (host == null || !host.HasState || player == null) return;
            // A different scene means no teleport, only a hint.
            if (!SameScene(host.Scene, player.PlayerData.currentGameSceneId))
            {
                CoopRunner.Toast("The host's story scene is in another area. Go to them to see it.", 5f);
                CoopLog.Info("Host story is in scene '" + host.Scene + "', we're in '" + player.PlayerData.currentGameSceneId + "'; not teleporting.");
                return;
            }
            float distance = Vector3.Distance(player.PhysicalBody.transform.position, host.Target);
            // Only beyond TeleportDistance, to a spot 1.2 m to the side and 0.4 m back from the
            // host.
            if (distance > Plugin.TeleportDistance.Value)
            {
                Vector3 spot = host.Target + new Vector3(1.2f, 0f, -0.4f);
                player.SetPosition(spot, true, true);
                CoopLog.Info(string.Format("Brought the joining player next to the host ({0:0} m away) at {1}.", distance, spot));
            }
        }

        static void FollowHostCamera()
        {
            var host = PlayerSync.Host;
            CameraController cam = CameraSystem.Instance?.ActiveCameraController;
            if (host?.Body == null || !host.Visible || cam == null) return;
            // The target is saved only on the first switch, so a repeat call doesn't save the
            // host.
            if (!cameraOnHost) savedCameraTarget = cam.Target;
            cam.SetTarget(host.Body.PlayerView.transform, 0.5f, null);
            cameraOnHost = true;
            CoopLog.Debug("Camera now follows the host.");
        }

        static void RestoreCamera()
        {
            if (!cameraOnHost) return;
            cameraOnHost = false;
            CameraController cam = CameraSystem.Instance?.ActiveCameraController;
            Transform own = MainGame.PlayerController?.View?.transform;
            Transform target = savedCameraTarget != null ? savedCameraTarget : own;
            if (cam != null && target != null)
            {
                Transform current = cam.Target;
                // Far away: jump there rather than pan across the map.
                if (current != null && (current.position - target.position).sqrMagnitude > 225f) cam.SetTargetInstant(target);
                else cam.SetTarget(target, 0.5f, null);
            }
            savedCameraTarget = null;
            CoopLog.Debug("Camera back on our character.");
        }

        // --- Partner: the story panel -----------------------------------------

        static void AddLine(string speaker, string text)
        {
            // Empty text is ignored; only the newest four lines are kept.
            if (string.IsNullOrEmpty(text)) return;
            lines.Add(new StoryLine { Speaker = speaker, Text = text });
            if (lines.Count > 4) lines.RemoveAt(0);
        }

        public static void DrawPanel(GUIStyle style)
        {
            // Partners only. Lines are drawn only alongside pending answers, which expire after
            // 300 s.
            if (CoopSession.Role != CoopRole.Client || lines.Count == 0 && answerIds.Count == 0) return;
            if (answerIds.Count > 0 && Time.unscaledTime - answerShownAt > 300f) ClearAnswers();
            if (answerIds.Count == 0) return;

            float width = Mathf.Min(760f, Screen.width - 40f);
            // The panel grows 30 px per answer: three answers give 218 px.
            float height = 128f + answerIds.Count * 30f;
            GUILayout.BeginArea(new Rect((Screen.width - width) / 2f, Screen.height - 22f - height, width, height), GUI.skin.box);
            GUILayout.Label(watching ? "Watching with the host" : "Host's story", style);
            foreach (StoryLine line in lines)
                GUILayout.Label(line.Speaker + ": " + line.Text, style);
            for (int i = 0; i < answerIds.Count; i++)
            {
                if (GUILayout.Button((i + 1) + ". " + answerTexts[i], GUILayout.Height(26f)))
                {
                    SendAnswer(i);
                    // SendAnswer clears the lists, so the loop must stop.
                    break;
                }
            }
            GUILayout.EndArea();

            // Number keys pick too.
            UnityEngine.Event e = UnityEngine.Event.current;
            // Keys 1 to 9 map to indexes 0 to 8; an index with no answer is ignored.
            if (answerIds.Count > 0 && e.type == EventType.KeyDown && e.keyCode >= KeyCode.Alpha1 && e.keyCode <= KeyCode.Alpha9)
            {
                int index = e.keyCode - KeyCode.Alpha1;
                if (index < answerIds.Count)
                {
                    SendAnswer(index);
                    e.Use();
                }
            }
        }

        /// <summary>
        /// The cursor is wanted only while the panel shows answers.
        /// </summary>
        public static bool WantsCursor => CoopSession.Role == CoopRole.Client && answerIds.Count > 0;

        // --- Names ------------------------------------------------------------

        static string Localize(string key)
        {
            // Falls back to the key when it is empty, unknown or throws.
            if (string.IsNullOrEmpty(key)) return key;
            try
            {
                string text = LLBase.L(key);
                return string.IsNullOrEmpty(text) ? key : text;
            }
            catch { return key; }
        }

        public static string DisplayName(WgoData data)
        {
            // A localized definition id wins; otherwise the id is prettified.
            string name = Localize(data.id);
            if (!string.IsNullOrEmpty(name) && name != data.id) return name;
            return PrettyId(data.id);
        }

        static string PrettyId(string id)
        {
            if (string.IsNullOrEmpty(id)) return "someone";
            // Drops an "npc_" prefix, turns underscores into spaces and capitalises the first
            // letter, so "npc_old_man" becomes "Old man".
            string name = id.StartsWith("npc_") ? id.Substring(4) : id;
            name = name.Replace('_', ' ');
            if (name.Length <= 0) return name;
            return char.ToUpperInvariant(name[0]) + name.Substring(1);
        }
    }
}
