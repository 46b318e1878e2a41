using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace GK2Coop {
    /// <summary>
    /// Runs after the quest's own Start, so its status already reads IN_PROGRESS when checked.
    /// </summary>
    [HarmonyPatch(typeof(QuestData), nameof(QuestData.Start))]
    internal static class CountStepsDoneEarly {
        static void Postfix(QuestData __instance) {
            try { EarlySteps.OnQuestStarted(__instance); }
            catch (Exception e) { CoopLog.Error("Checking a newly opened quest for a step done earlier failed", e); }
        }
    }
    /// <summary>
    /// A prefix, so the step is noted before the game's handlers run for it.
    /// </summary>
    [HarmonyPatch(typeof(GlobalEventsSystem), nameof(GlobalEventsSystem.FireTrigger))]
    internal static class NoteStepsDoneEarly {
        static void Prefix(GlobalEventsSystem.Event.Type type, string id) {
            try { EarlySteps.OnTrigger(type, id); }
            catch (Exception e) { CoopLog.Error("Noting a story step done before its quest opened failed", e); }
        }
    }
    internal static class EarlySteps {
        // A step done BEFORE the quest waiting for it opened is never heard by that quest. The host notes such
        // steps, and once the quest is open, the host is back where it happened and nothing is playing, fires
        // the step again so the quest counts it.

        private static bool RunsHere => CoopSession.Role != CoopRole.Client && CoopSession.IsInGame
            && MainGame.PlayerData != null;

        /// <summary>
        /// Each call handles at most one pending step, then waits for a fresh stretch of quiet
        /// before the next.
        /// </summary>
        public static void Tick() {
            var save = MainGame.Instance?.GameSave;
            if (!RunsHere || save == null) return;
            // Pending steps belong to one save, so loading another save drops them and schedules a
            // new scan.
            if (save != seenSave) { // a different save was loaded
                seenSave = save;
                pending.Clear();
                leftAlone.Clear();
                quietSince = -1f;
                scanAt = Time.unscaledTime + LoadScanDelay;
            }
            // The scan waits LoadScanDelay seconds after load and for the loading overlay to be
            // gone, so the quest data is complete.
            if (scanAt > 0f && Time.unscaledTime >= scanAt && !CoopSession.IsLoadingOverlayShown()) {
                scanAt = -1f;
                ScanOpenQuests();
            }
            if (pending.Count == 0) return;
            // Any busy frame restarts the quiet timer; with QuietNeeded 3, three unbroken seconds
            // of quiet are needed.
            if (!Quiet()) { quietSince = -1f; return; }
            if (quietSince < 0f) { quietSince = Time.unscaledTime; }
            if (Time.unscaledTime - quietSince < QuietNeeded) return;
            // A copy is iterated because entries are removed inside the loop.
            foreach (var item in pending.ToList()) {
                var quest = Quest(item.Key);
                // A step counted only because its object was gone stops waiting once the object is
                // back; a noted step keeps waiting.
                if (quest == null || quest.status != QuestStatus.IN_PROGRESS
                    || (!item.Value.Noted && !AlreadyDone(item.Value.Type, item.Value.Id))) {
                    pending.Remove(item.Key);
                    CoopLog.Info($"Quest '{item.Key}' no longer waits for a step done earlier: left to the game.");
                    continue;
                }
                if (!HostAt(item.Value)) { // the host isn't where the step was done
                    if (!item.Value.ToldWaiting) {
                        item.Value.ToldWaiting = true;
                        CoopLog.Info($"Quest '{item.Key}' counts its step done earlier when the host is back {item.Value.Where}.");
                    }
                    continue;
                }
                pending.Remove(item.Key);
                Fire(item.Key, item.Value);
                quietSince = -1f; // wait for quiet again before the next one
                break;
            }
        }

        // Notes a step done while no quest waits for it yet, but one that hasn't opened will.
        public static void OnTrigger(GlobalEventsSystem.Event.Type type, string id) {
            // Only these two trigger kinds are tracked, matching IsStep.
            if (type != GlobalEventsSystem.Event.Type.OBJECT_HIT_RESULT &&
                type != GlobalEventsSystem.Event.Type.PLAYER_INVENTORY_COLLECTIBLE_ADD) return;
            if (string.IsNullOrEmpty(id)) return;
            // Only the host with ready clients notes steps, so solo play leaves the game as it is.
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients) return;
            if (!RunsHere || TutorialSync.Active) return; // never noted during the tutorial
            var waiting = QuestsFor(type, id);
            if (waiting == null) return;
            bool anyOpen = false;
            foreach (var questId in waiting) {
                var q = Quest(questId);
                // Any quest already in progress hears the trigger itself, so nothing is noted.
                if (q != null && q.status == QuestStatus.IN_PROGRESS) return; // a quest already waits for it: the game counts it
                // A quest missing from the cache counts as not yet opened.
                anyOpen |= q == null || q.status == QuestStatus.NOT_STARTED || q.status == QuestStatus.WAITING;
            }
            if (!anyOpen || Noted(type, id)) return;
            SetNote(type, id, true);
            CoopLog.Info($"{type} '{id}' happened before the quest waiting for it opened " + $"({string.Join(", ", waiting)}): it counts when that quest opens.");
        }

        public static void OnQuestStarted(QuestData quest) {
            if (!RunsHere || quest == null || quest.status != QuestStatus.IN_PROGRESS) return;
            if (IsIntro(quest.id) || pending.ContainsKey(quest.id)) return;
            if (!Step(quest, out var type, out var id)) return;
            bool noted = Noted(type, id);
            // An unnoted step is still taken up when the quest has a known spot and its object is
            // already gone.
            if (!noted && !(KnownSpots.ContainsKey(quest.id) && AlreadyDone(type, id))) return;
            var body = MainGame.PlayerController?.PhysicalBody;
            if (body == null) return;
            // The host's current position marks where the quest opened; the host must be within
            // OpenedHereRadius of it.
            pending[quest.id] = new Pending {
                Type = type, Id = id, Noted = noted, Scene = MainGame.PlayerData.currentGameSceneId ?? "",
                Spot = body.transform.position, Radius = OpenedHereRadius, Where = "where the quest opened",
            };
            CoopLog.Info($"Quest '{quest.id}' opened waiting for {type} '{id}', which was done before it opened " +
                         $"({(noted ? "noted then" : "its object is gone")}): it counts once the scene here is over.");
        }

        // A quest already in progress when the save loads gets no Start call here, so what is open is looked at
        // once the loading screen is down.
        private static void ScanOpenQuests() {
            var quests = MainGame.Instance?.GameSave?.questSystemData?.questCollection?.quests;
            if (quests == null) return;
            foreach (var quest in quests) {
                if (quest == null || quest.id == null || quest.status != QuestStatus.IN_PROGRESS
                    || IsIntro(quest.id) || pending.ContainsKey(quest.id)) continue;
                if (!Step(quest, out var type, out var id)) continue;
                bool noted = Noted(type, id);
                bool known = KnownSpots.TryGetValue(quest.id, out var token);
                if (!noted && !(known && AlreadyDone(type, id))) continue;
                // The GD point is looked up only when the quest has a known spot.
                GDPointData spot = known ? MainGame.Instance.GameSave.worldData?.gdPointsData?.GetGDPointDataById(token) : null;
                // Without a note and without the spot, there is nowhere to count the step, so the
                // quest is logged once and skipped.
                if (spot == null && !noted) { // its GD point isn't in this world: it can't be counted here
                    if (leftAlone.Add(quest.id))
                        CoopLog.Warn($"Quest '{quest.id}' waits for {type} '{id}', which is done, but GD point '{token}' isn't in this world: left as it is.");
                    continue;
                }
                var body = MainGame.PlayerController?.PhysicalBody;
                if (spot == null && body == null) continue; // can't tell where it happened
                pending[quest.id] = new Pending {
                    Type = type, Id = id, Noted = noted,
                    Scene = spot != null ? spot.GameSceneDataId ?? "" : MainGame.PlayerData.currentGameSceneId ?? "",
                    Spot = spot != null ? spot.Position : body.transform.position,
                    Radius = spot != null ? KnownSpotRadius : OpenedHereRadius,
                    Where = spot != null ? "near '" + KnownSpots[quest.id] + "'" : "where they loaded",
                };
                CoopLog.Info($"Quest '{quest.id}' waits for {type} '{id}', which was done before it opened: it counts when the host is {pending[quest.id].Where} with no scene playing.");
            }
        }

        private static void Fire(string questId, Pending step) {
            CoopLog.Info($"Counting {step.Type} '{step.Id}' for quest '{questId}' (done before the quest opened).");
            // The note is cleared before firing, so the trigger this call raises finds no note and
            // isn't noted again.
            if (step.Noted) SetNote(step.Type, step.Id, false);
            try {
                GlobalEventsSystem.FireTrigger(step.Type, step.Id);
            } catch (Exception e) {
                CoopLog.Error($"Counting {step.Type} '{step.Id}' for quest '{questId}' failed", e);
                return;
            }
            var quest = Quest(questId);
            // The fire succeeded but the quest stayed open, so it is only logged and not retried.
            if (quest != null && quest.status == QuestStatus.IN_PROGRESS)
                CoopLog.Warn($"Quest '{questId}' is still open after counting {step.Type} '{step.Id}' (its other conditions aren't met).");
        }

        // Marker of a noted step, kept in the host's game resources so it is saved with the game.
        private const string NoteMarker = "gk2coop_step|";

        private static bool Noted(GlobalEventsSystem.Event.Type type, string id) {
            var res = MainGame.PlayerData == null ? null : ItemScripts.ResField(MainGame.PlayerData);
            // Keyed by "gk2coop_step|", the numeric trigger type, "|" and the id; any value above
            // 0 counts as noted.
            return res != null && res.GetWithoutSystemsCheck(NoteMarker + (int)type + "|" + id, 0f) > 0f;
        }

        private static void SetNote(GlobalEventsSystem.Event.Type type, string id, bool on) {
            var res = MainGame.PlayerData == null ? null : ItemScripts.ResField(MainGame.PlayerData);
            if (res == null) return; // no game data, nothing to remember anyway
            // Clearing writes 0 rather than removing the key.
            res.SetWithoutSystemsCheck(NoteMarker + (int)type + "|" + id, on ? 1f : 0f);
        }

        private static bool Step(QuestData quest, out GlobalEventsSystem.Event.Type type, out string id) {
            type = default;
            id = null;
            var check = quest.Definition?.finishCheck;
            if (!IsStep(check)) return false;
            type = check.triggerType;
            id = check.triggerId;
            return true;
        }

        // Only a quest finished by a trigger of these two kinds, with an id, can have a step done earlier.
        private static bool IsStep(QuestCheck check) => check != null && check.hasTrigger
            && !string.IsNullOrEmpty(check.triggerId)
            && (check.triggerType == GlobalEventsSystem.Event.Type.OBJECT_HIT_RESULT
                || check.triggerType == GlobalEventsSystem.Event.Type.PLAYER_INVENTORY_COLLECTIBLE_ADD);

        // Which quests wait on each trigger, read from the balance's quest definitions once and kept.
        // Tutorial and intro quests are left out.
        private static System.Collections.Generic.List<string> QuestsFor(GlobalEventsSystem.Event.Type type, string id) {
            if (questsFor == null) {
                var defs = GameBalance.Me?.questDefs;
                if (defs == null) return null;
                questsFor = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
                foreach (var def in defs) {
                    if (def == null || def.id == null || IsIntroId(def.id) || !IsStep(def.finishCheck)) continue;
                    // The key matches the one built in the lookup below: numeric type, "|",
                    // trigger id.
                    var key = (int)def.finishCheck.triggerType + "|" + def.finishCheck.triggerId;
                    if (!questsFor.TryGetValue(key, out var list)) questsFor[key] = list = new System.Collections.Generic.List<string>();
                    list.Add(def.id);
                }
            }
            return questsFor.TryGetValue((int)type + "|" + id, out var found) ? found : null;
        }

        // Whether a step is done already: its object is gone from the world, or, for a craft, it is a one-time
        // craft already completed or every object it is made in is gone.
        private static bool AlreadyDone(GlobalEventsSystem.Event.Type type, string id) {
            var world = MainGame.Instance?.GameSave?.worldData;
            var balance = GameBalance.Me;
            // Without a world cache nothing can be confirmed, so the step counts as not done.
            if (world == null || !world.HasCache || balance == null) return false;
            if (type == GlobalEventsSystem.Event.Type.PLAYER_INVENTORY_COLLECTIBLE_ADD)
                return balance.GetDataOrNull<WGODef>(id) != null && world.GetWgoData(id) == null;
            var craft = balance.GetDataOrNull<CraftDef>(id);
            if (craft == null) return false;
            if (craft.isOneTimeCraft && (MainGame.Instance.GameSave.knowledgeSystem?.IsOneTimeCraftCompleted(craft) ?? false))
                return true;
            var madeIn = craft.craftsIn?.Where(s => !string.IsNullOrEmpty(s)).ToList();
            // An empty or missing craftsIn list counts as not done; otherwise every listed object
            // must be defined and gone.
            return madeIn != null && madeIn.Count > 0 && madeIn.All(s => balance.GetDataOrNull<WGODef>(s) != null && world.GetWgoData(s) == null);
        }

        // Whether the host's character is in the step's scene and within its radius (Pending.Spot/Radius).
        private static bool HostAt(Pending step) {
            var body = MainGame.PlayerController?.PhysicalBody;
            if (body == null) return false;
            var scene = MainGame.PlayerData.currentGameSceneId ?? "";
            // An empty scene id on either side skips the scene check and leaves only the distance.
            if (step.Scene.Length > 0 && scene.Length > 0 && scene != step.Scene) return false;
            var at = body.transform.position;
            // Only x and z are compared, so height is ignored: an offset of (30, 0, 30) lies about
            // 42.4 away, outside a radius of 40.
            float dx = at.x - step.Spot.x, dz = at.z - step.Spot.z;
            return dx * dx + dz * dz <= step.Radius * step.Radius;
        }

        private static bool Quiet() {
            var energy = MainGame.PlayerData?.energySystem;
            // Sleep and the transition into it count as busy.
            if (energy != null && (energy.IsSleeping || energy.IsInTransitionBetweenSleep)) return false;
            return MainGame.PlayerController != null && !StorySync.HostSceneNow()
                && !LazyBearTechnology.LazyWindowsStackController.HasAnyModalWindowOpened
                && !CoopSession.IsLoadingOverlayShown() && !SleepSync.InSharedSleep;
        }

        // While the tutorial runs, no quest counts a step done earlier.
        private static bool IsIntro(string questId) => IsIntroId(questId) || TutorialSync.Active;
        /// <summary>
        /// Ordinal prefix test, so only ids starting exactly with "0_tut" match, along with any id
        /// containing "_intro_".
        /// </summary>
        private static bool IsIntroId(string questId) => questId.StartsWith("0_tut", StringComparison.Ordinal) || questId.Contains("_intro_");

        private static QuestData Quest(string id) {
            var cache = MainGame.Instance?.GameSave?.questSystemData?.questCollection?.questsCache;
            return cache != null && cache.TryGetValue(id, out var q) ? q : null;
        }

        // GD points where the steps of some quests are done: quest id -> GD point id.
        private static readonly Dictionary<string, string> KnownSpots = new Dictionary<string, string> { { "20_doctor_meeting_blockage", "doctor_meeting_player_01" } };
        // Steps done earlier, waiting to be counted, by quest id.
        private static readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>();
        // Quests seen and left to the game (their GD point isn't in this save's world).
        private static readonly HashSet<string> leftAlone = new HashSet<string>();
        /// <summary>
        /// Unscaled time, so the delay keeps running when game time is paused or sped up.
        /// </summary>
        private static float scanAt = -1f;                             // in the game's own time (see Tick)
        private const float LoadScanDelay = 8f;

        // "trigger type|trigger id" -> quests waiting on it, read from the balance on first need.
        private static Dictionary<string, System.Collections.Generic.List<string>> questsFor;
        private static GameSave seenSave;
        private static float quietSince = -1f;
        /// <summary>
        /// Steps found where a quest opened get a 40-unit radius; known GD point spots get 20.
        /// </summary>
        private const float QuietNeeded = 3f, OpenedHereRadius = 40f, KnownSpotRadius = 20f;

        private sealed class Pending {
            public GlobalEventsSystem.Event.Type Type;
            public string Id;
            public bool Noted;
            public string Scene;
            public UnityEngine.Vector3 Spot;
            public float Radius;
            public string Where;
            public bool ToldWaiting;
        }
    }
}
