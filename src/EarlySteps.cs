/*
 * Completes quest steps that happened before their quest was open; this runs on any game that
 * isn't a partner's. The FireTrigger prefix calls OnTrigger, which writes a note into the player's
 * resource values when a step fires while none of its quests is in progress. The QuestData.Start
 * postfix, and a scan a few seconds after each save loads, turn noted or visibly done steps into
 * pending entries. Tick waits until the host has been quiet for a few seconds and is inside an
 * entry's scene and radius, then fires the step through the game's own trigger, one entry per
 * quiet spell. All state is static and is reset whenever the save object changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop
{
    /// A quest step done before its quest opened is noted, and counted once the quest
    /// is open, the host is where the step belongs and nothing else is going on.
    internal static class EarlySteps
    {
        /// <summary>
        /// Built on first use from the balance's quest definitions and never rebuilt. It maps
        /// "trigger type number|trigger id" to the ids of the non-intro quests that finish on that
        /// trigger.
        /// </summary>
        private static Dictionary<string, List<string>> questsFor;

        // The save the waits below belong to.
        private static GameSave seenSave;

        /// <summary>
        /// True on the host and in solo play while in game with player data; every public entry
        /// point checks it.
        /// </summary>
        private static bool RunsHere
        {
            get { return CoopSession.Role != CoopRole.Client && CoopSession.IsInGame && MainGame.PlayerData != null; }
        }

        public static void Tick()
        {
            var save = MainGame.Instance?.GameSave;
            if (!RunsHere || save == null)
                return;

            // A different GameSave object drops all waits that belonged to the previous one.
            if (!object.ReferenceEquals(save, seenSave))
            {
                seenSave = save;
                pending.Clear();
                leftAlone.Clear();
                quietSince = -1f;
                // A new save: its quests are looked at again once the game has settled.
                scanAt = Time.unscaledTime + LoadScanDelay;
            }

            // The scan waits LoadScanDelay after the save change and then until the loading
            // overlay is gone; setting scanAt to -1 makes it run once per save.
            if (scanAt > 0f && Time.unscaledTime >= scanAt && !CoopSession.IsLoadingOverlayShown())
            {
                scanAt = -1f;
                ScanOpenQuests();
            }

            if (pending.Count == 0)
                return;

            if (!Quiet())
            {
                // Any busy tick restarts the quiet clock, so the quiet must be unbroken. Quiet
                // from 10.0 s fires no earlier than a tick at 13.0 s; a modal window opened at 12
                // s pushes the fire to 3 s after the window closes.
                quietSince = -1f;
                return;
            }
            if (quietSince < 0f)
                quietSince = Time.unscaledTime;
            if (Time.unscaledTime - quietSince < QuietNeeded)
                return;

            // A copy is walked because entries are removed inside the loop.
            foreach (var kv in pending.ToList())
            {
                var quest = Quest(kv.Key);
                // An entry that came from a note is kept even when AlreadyDone no longer confirms
                // it; only done-looking entries depend on that check.
                if (quest == null || quest.status != QuestStatus.IN_PROGRESS
                    || (!kv.Value.Noted && !AlreadyDone(kv.Value.Type, kv.Value.Id)))
                {
                    // Finished already, or its step no longer shows as done: left to the game.
                    pending.Remove(kv.Key);
                    CoopLog.Info($"Quest '{kv.Key}' no longer waits for a step done earlier: left to the game.");
                    continue;
                }
                if (!HostAt(kv.Value))
                {
                    // ToldWaiting limits the waiting message to once per entry.
                    if (!kv.Value.ToldWaiting)
                    {
                        kv.Value.ToldWaiting = true;
                        CoopLog.Info($"Quest '{kv.Key}' counts its step done earlier when the host is back {kv.Value.Where}.");
                    }
                    continue;
                }

                // The entry is removed before firing, so a fire that fails is not retried on later
                // ticks.
                pending.Remove(kv.Key);
                Fire(kv.Key, kv.Value);
                // Quiet has to build up again, so a quest opened by this trigger also gets its
                // full quiet time before it fires.
                quietSince = -1f;
                return; // One fire can open the quest that fires the next: check again from there.
            }
        }

        /// <summary>
        /// A trigger fired while no quest was waiting for it is noted in the save, so that
        /// the quest waiting for it counts it once it opens.
        /// </summary>
        public static void OnTrigger(GlobalEventsSystem.Event.Type type, string id)
        {
            if (type != GlobalEventsSystem.Event.Type.QUEST_FINISH_CONDITION
                && type != GlobalEventsSystem.Event.Type.OBJECT_WAS_PLACED)
                return;
            if (string.IsNullOrEmpty(id))
                return;
            // Only the host notes steps, and only with ready partners and outside the tutorial;
            // solo play never writes notes.
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || !RunsHere || TutorialSync.Active)
                return;

            // A trigger that no quest finishes on returns here. Intro quests are never in these
            // lists.
            var waiting = QuestsFor(type, id);
            if (waiting == null)
                return;

            bool someoneWaits = false;
            foreach (var q in waiting)
            {
                var quest = Quest(q);
                if (quest != null && quest.status == QuestStatus.IN_PROGRESS)
                    return; // Somebody is in it, and the game counts the trigger for them.
                // A waiting quest counts as missing the trigger when it isn't in the save's cache
                // yet, hasn't started (NONE), or is DONE.
                someoneWaits |= quest == null || quest.status == QuestStatus.NONE || quest.status == QuestStatus.DONE;
            }
            // An existing note is not written again, so repeated triggers log only once.
            if (!someoneWaits || Noted(type, id))
                return;

            // This runs from a Prefix, so the note is written before the game handles the trigger
            // itself.
            SetNote(type, id, true);
            CoopLog.Info($"{type} '{id}' happened before the quest waiting for it opened ({string.Join(", ", waiting)}): it counts when that quest opens.");
        }

        /// A quest that opens waiting for a step already noted, or whose known step is
        /// already done, is kept to be counted where the host stands now.
        public static void OnQuestStarted(QuestData quest)
        {
            // Runs right after QuestData.Start. It skips quests started while the tutorial is
            // active, intro ids, and quests that are already pending.
            if (!RunsHere || quest == null || quest.status != QuestStatus.IN_PROGRESS || IsIntro(quest.id)
                || pending.ContainsKey(quest.id))
                return;

            if (!Step(quest, out var type, out var id))
                return;

            bool noted = Noted(type, id);
            // Without a note, a done-looking step is trusted only for quests listed in KnownSpots.
            if (!noted && !(KnownSpots.ContainsKey(quest.id) && AlreadyDone(type, id)))
                return;

            var host = MainGame.PlayerController?.PhysicalBody;
            if (host == null)
                return;

            // The entry uses the host's scene and position at the moment the quest opens, with
            // OpenedHereRadius, even for a quest in KnownSpots. A null scene id becomes empty,
            // which HostAt treats as any scene.
            pending[quest.id] = new Pending
            {
                Type = type, Id = id, Noted = noted,
                Scene = MainGame.PlayerData.currentGameSceneId ?? "", Spot = host.transform.position,
                Radius = OpenedHereRadius, Where = "where the quest opened"
            };
            CoopLog.Info($"Quest '{quest.id}' opened waiting for {type} '{id}', which was done before it opened " +
                         $"({(noted ? "noted then" : "its object is gone")}): it counts once the scene here is over.");
        }

        /// <summary>
        /// The quests already open in a loaded save: those waiting for a step already noted,
        /// or done at a known spot, are kept to be counted. A quest whose spot is gone from
        /// this world is left as it is.
        /// </summary>
        private static void ScanOpenQuests()
        {
            var quests = MainGame.Instance?.GameSave?.questSystemData?.questCollection?.quests;
            if (quests == null)
                return;

            foreach (var quest in quests)
            {
                // Step is evaluated last, so its out values are set whenever the loop gets past
                // this test.
                if (quest == null || quest.id == null || quest.status != QuestStatus.IN_PROGRESS
                    || IsIntro(quest.id) || pending.ContainsKey(quest.id) || !Step(quest, out var type, out var id))
                    continue;

                bool noted = Noted(type, id);
                bool hasSpot = KnownSpots.TryGetValue(quest.id, out var spotId);
                if (!noted && !(hasSpot && AlreadyDone(type, id)))
                    continue;

                // The GD point is looked up only for quests in KnownSpots.
                var spot = hasSpot ? MainGame.Instance.GameSave.worldData?.gdPointsData?.GetGDPointDataById(spotId) : null;
                // A done step whose point is absent is logged once per save through leftAlone and
                // never made pending; a noted step with no point falls back to where the host
                // stands.
                if (spot == null && !noted)
                {
                    if (leftAlone.Add(quest.id))
                        CoopLog.Warn($"Quest '{quest.id}' waits for {type} '{id}', which is done, but GD point '{spotId}' isn't in this world: left as it is.");
                    continue;
                }

                var host = MainGame.PlayerController?.PhysicalBody;
                if (spot == null && host == null)
                    continue;

                // With a spot, the entry takes the spot's scene and position with a 20-unit
                // radius; without one, it takes the host's current scene and position with a
                // 40-unit radius.
                pending[quest.id] = new Pending
                {
                    Type = type, Id = id, Noted = noted,
                    Scene = spot != null ? spot.GameSceneDataId ?? "" : MainGame.PlayerData.currentGameSceneId ?? "",
                    Spot = spot != null ? spot.Position : host.transform.position,
                    Radius = spot != null ? KnownSpotRadius : OpenedHereRadius,
                    Where = spot != null ? "near '" + spotId + "'" : "where they loaded"
                };
                CoopLog.Info($"Quest '{quest.id}' waits for {type} '{id}', which was done before it opened: it counts when the host is " +
                             $"{pending[quest.id].Where} with no scene playing.");
            }
        }

        /// Fires the step through the game's own trigger, taking back its note first.
        private static void Fire(string questId, Pending step)
        {
            // The note is cleared before the trigger fires, so it is gone even if FireTrigger
            // throws. While a waiting quest is in progress, OnTrigger, reached through the prefix,
            // does not write it back.
            CoopLog.Info($"Counting {step.Type} '{step.Id}' for quest '{questId}' (done before the quest opened).");
            if (step.Noted)
                SetNote(step.Type, step.Id, false);

            try
            {
                GlobalEventsSystem.FireTrigger(step.Type, step.Id);
            }
            catch (Exception ex)
            {
                CoopLog.Error($"Counting {step.Type} '{step.Id}' for quest '{questId}' failed", ex);
                return;
            }

            var quest = Quest(questId);
            // The trigger covers only the finish check's trigger; a quest still open afterwards is
            // reported but not retried.
            if (quest != null && quest.status == QuestStatus.IN_PROGRESS)
                CoopLog.Warn($"Quest '{questId}' is still open after counting {step.Type} '{step.Id}' (its other conditions aren't met).");
        }

        /// The quests waiting for a step, by the step's type and id.
        static System.Collections.Generic.List<string> QuestsFor(GlobalEventsSystem.Event.Type type, string id)
        {
            if (questsFor == null)
            {
                var quests = GameBalance.Me?.questDefs;
                // If the balance isn't loaded yet, this returns null and the build is tried again
                // on the next call.
                if (quests == null)
                    return null;
                EarlySteps.questsFor = new Dictionary<string, System.Collections.Generic.List<string>>();
                foreach (var quest in quests)
                {
                    if (quest == null || quest.id == null || IsIntroId(quest.id) || !IsStep(quest.finishCheck))
                        continue;
                    // The key uses the enum's number, the same form as the lookup below and the
                    // note keys in Noted and SetNote.
                    string key = ((int)quest.finishCheck.triggerType) + "|" + quest.finishCheck.triggerId;
                    System.Collections.Generic.List<string> list;
                    if (!EarlySteps.questsFor.TryGetValue(key, out list))
                        EarlySteps.questsFor[key] = list = new System.Collections.Generic.List<string>();
                    list.Add(quest.id);
                }
            }
            System.Collections.Generic.List<string> result;
            return questsFor.TryGetValue(((int)type) + "|" + id, out result) ? result : null;
        }

        private static bool Step(QuestData quest, out GlobalEventsSystem.Event.Type type, out string id)
        {
            // On false, type and id stay NONE and null.
            type = GlobalEventsSystem.Event.Type.NONE;
            id = null;
            var check = quest.Definition?.finishCheck;
            if (!IsStep(check))
                return false;

            type = check.triggerType;
            id = check.triggerId;
            return true;
        }

        private static bool IsStep(QuestCheck check)
        {
            // A check counts as a step only with hasTrigger set, a non-empty id, and one of the
            // two types OnTrigger listens for.
            return check != null && check.hasTrigger && !string.IsNullOrEmpty(check.triggerId)
                   && (check.triggerType == GlobalEventsSystem.Event.Type.QUEST_FINISH_CONDITION
                       || check.triggerType == GlobalEventsSystem.Event.Type.OBJECT_WAS_PLACED);
        }

        private static bool Noted(GlobalEventsSystem.Event.Type type, string id)
        {
            // The note lives in the player's resource values under NoteMarker plus the trigger
            // key. Any value above 0 counts; missing player data means not noted.
            var resource = MainGame.PlayerData != null ? ItemScripts.ResField.Invoke(MainGame.PlayerData) : null;
            return resource != null && resource.GetWithoutSystemsCheck(NoteMarker + ((int)type) + "|" + id, 0f) > 0f;
        }

        private static void SetNote(GlobalEventsSystem.Event.Type type, string id, bool on)
        {
            var resource = ItemScripts.ResField.Invoke(MainGame.PlayerData);
            // Turning a note off writes 0 instead of removing the key; Noted treats 0 as absent.
            resource?.SetWithoutSystemsCheck(NoteMarker + ((int)type) + "|" + id, on ? 1f : 0f);
        }

        private static bool AlreadyDone(GlobalEventsSystem.Event.Type type, string id)
        {
            var world = MainGame.Instance?.GameSave?.worldData;
            var balance = GameBalance.Me;
            // Without the world's cache or the balance, nothing counts as done, so only notes can
            // create waits at that point.
            if (world == null || !world.HasCache || balance == null)
                return false;

            // An object: known to the balance and not in the world.
            if (type == GlobalEventsSystem.Event.Type.OBJECT_WAS_PLACED)
                return balance.GetDataOrNull<WGODef>(id) != null && world.GetWgoData(id) == null;

            // A craft.
            var craft = balance.GetDataOrNull<CraftDef>(id);
            // Any trigger id other than a placed object is looked up as a craft; ids that aren't
            // crafts are never done.
            if (craft == null)
                return false;

            // A one-time craft already completed.
            if (craft.isOneTimeCraft && (MainGame.Instance.GameSave.knowledgeSystem?.IsOneTimeCraftCompleted(craft) ?? false))
                return true;

            var outputs = craft.craftsIn
                ?.Where(c => !string.IsNullOrEmpty(c))
                .ToList();
            // Otherwise every non-empty craftsIn entry must be a known WGO definition with no
            // object in the world, and a craft with no such entries is not done. For example, two
            // outputs with one still in the world gives false.
            return outputs != null && outputs.Count > 0
                   && outputs.All(c => balance.GetDataOrNull<WGODef>(c) != null && world.GetWgoData(c) == null);
        }

        private static bool HostAt(Pending step)
        {
            var host = MainGame.PlayerController?.PhysicalBody;
            if (host == null)
                return false;
            var scene = MainGame.PlayerData.currentGameSceneId ?? "";
            // The scene test is skipped when either scene id is empty.
            if (step.Scene.Length > 0 && scene.Length > 0 && scene != step.Scene)
                return false;
            var p = host.transform.position;
            // Only x and z count, so height is ignored. With radius 40, an offset of 30 by 30
            // gives 1800, above 1600, and fails; 20 by 20 gives 800 and passes.
            float dx = p.x - step.Spot.x, dz = p.z - step.Spot.z;
            return dx * dx + dz * dz <= step.Radius * step.Radius;
        }

        private static bool Quiet()
        {
            var energy = MainGame.PlayerData?.energySystem;
            // Sleeping, or moving into or out of sleep, is never quiet; neither is a missing
            // controller, a host scene, any modal window, the loading overlay or a shared sleep.
            if (energy != null && (energy.IsSleeping || energy.IsInTransitionBetweenSleep))
                return false;
            return MainGame.PlayerController != null
                   && !StorySync.HostSceneNow()
                   && !LazyBearTechnology.LazyWindowsStackController.HasAnyModalWindowOpened
                   && !CoopSession.IsLoadingOverlayShown()
                   && !SleepSync.InSharedSleep;
        }

        private static bool IsIntro(string questId)
        {
            // While TutorialSync is active every quest counts as intro. QuestsFor uses IsIntroId
            // alone, so its one-time list does not depend on the tutorial state.
            return IsIntroId(questId) || TutorialSync.Active;
        }

        private static bool IsIntroId(string questId)
        {
            // Uses an ordinal "0_tut" prefix, or "_intro_" anywhere in the id.
            return questId.StartsWith("0_tut", StringComparison.Ordinal) || questId.Contains("_intro_");
        }

        private static QuestData Quest(string id)
        {
            var cache = MainGame.Instance?.GameSave?.questSystemData?.questCollection?.questsCache;
            // A quest not yet in the save's cache, or any missing link in the chain, gives null.
            return cache != null && cache.TryGetValue(id, out var q) ? q : null;
        }

        /// <summary>
        /// Seconds of unbroken quiet that Tick needs before it fires an entry.
        /// </summary>
        private const float QuietNeeded = 3f;
        // Around where the host was when the quest opened.
        private const float OpenedHereRadius = 40f;
        private const float KnownSpotRadius = 20f;   // around a GD point from the quest data
        private const float LoadScanDelay = 8f;      // let the quests open first
        private const string NoteMarker = "gk2coop_step|"; // a step noted before its quest opened

        // Quests whose step belongs to a known GD point.
        private static readonly Dictionary<string, string> KnownSpots = new Dictionary<string, string>
        {
            { "20_doctor_meeting_blockage", "doctor_meeting_player_01" },
        };

        /// <summary>
        /// Keyed by quest id, so a quest has at most one entry; cleared when the save changes.
        /// </summary>
        private static readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>();
        // Quests whose spot was not in the world (logged once).
        private static readonly HashSet<string> leftAlone = new HashSet<string>();
        /// <summary>
        /// -1 means no scan is scheduled and the quiet clock hasn't started.
        /// </summary>
        private static float scanAt = -1f;
        private static float quietSince = -1f;

        /// <summary>
        /// One step waiting to be counted: its trigger, whether it came from a note, and the scene,
        /// flat centre and radius that HostAt tests. Where is used only in log messages.
        /// </summary>
        private sealed class Pending
        {
            public GlobalEventsSystem.Event.Type Type;
            public string Id;
            public bool Noted;
            public string Scene;
            public Vector3 Spot;
            public float Radius;
            public string Where;
            public bool ToldWaiting;
        }
    }

    [HarmonyPatch(typeof(QuestData), nameof(QuestData.Start))]
    internal static class CountStepsDoneEarly
    {
        /// <summary>
        /// As a postfix, OnQuestStarted sees the quest's status after Start; failures are logged
        /// and never reach the game.
        /// </summary>
        private static void Postfix(QuestData __instance)
        {
            try { EarlySteps.OnQuestStarted(__instance); }
            catch (Exception ex) { CoopLog.Error("Checking a newly opened quest for a step done earlier failed", ex); }
        }
    }

    [HarmonyPatch(typeof(GlobalEventsSystem), nameof(GlobalEventsSystem.FireTrigger))]
    internal static class NoteStepsDoneEarly
    {
        /// <summary>
        /// As a prefix, OnTrigger runs before the game handles the trigger, and its errors are
        /// logged without stopping the trigger.
        /// </summary>
        private static void Prefix(GlobalEventsSystem.Event.Type type, string id)
        {
            try { EarlySteps.OnTrigger(type, id); }
            catch (Exception ex) { CoopLog.Error("Noting a story step done before its quest opened failed", ex); }
        }
    }
}
