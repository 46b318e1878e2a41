/*
 * Keeps quest states, story triggers, talent operations and knowledge unlocks in step between the
 * host and partners over one "GK2Coop.Progress" channel, where the first byte picks the op. The
 * host's Tick polls packed quest states and sends the ones that changed. Partners apply them with
 * ApplyingRemote set, so their blocking and forwarding hooks let the change through without
 * echoing it back. A partner's triggers, talent ops and knowledge calls go to the host. The host
 * queues the triggers, replays the talent ops and knowledge calls, and its own patches then mirror
 * the results to every world client. Depth counters keep nested game calls from being reported
 * twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// Quest progress and story trigger parity. The host polls its quest states at a low rate and reports only
    /// what changed to the partners, and it sends every quest state to a partner when that partner connects.
    /// A partner sends the story triggers that move quests forward to the host's game.
    /// Talent operations and knowledge unlocks are mirrored between the games in the same way.
    /// </summary>
    internal static class ProgressSync
    {
        /// <summary>
        /// This is the first byte of every Progress message and OnProgress switches on it.
        /// OwnTalents.OpState sits in the same switch, so its value has to differ from these four.
        /// </summary>
        private const byte OpQuests = 1;
        private const byte OpTrigger = 2;
        private const byte OpTalent = 3;
        private const byte OpKnowledge = 4;

        /// <summary>
        /// A sermon-report trigger is forwarded only when its id equals this window name.
        /// </summary>
        private const string SermonReport = "UIPrayReportWindow";

        /// <summary>
        /// These fields hold the game's Action&lt;QuestData&gt; events. ApplyQuest reads them and
        /// invokes them itself, so listeners react to a status set from a remote report. A field
        /// that isn't found stays null and nothing is invoked.
        /// </summary>
        private static readonly FieldInfo QuestStartedField = AccessTools.Field(typeof(QuestSystemData), "OnQuestStarted");
        private static readonly FieldInfo QuestCompletedField = AccessTools.Field(typeof(QuestSystemData), "OnQuestCompleted");
        private static readonly FieldInfo QuestCanceledField = AccessTools.Field(typeof(QuestSystemData), "OnQuestCanceled");

        /// <summary>The last packed quest state reported per quest id.</summary>
        private static readonly Dictionary<string, int> sentQuests = new Dictionary<string, int>();
        /// <summary>
        /// Partner triggers wait here until their At time passes. The host's Tick runs them.
        /// </summary>
        private static readonly List<PendingTrigger> pendingTriggers = new List<PendingTrigger>();
        /// <summary>
        /// Maps a knowledge-call key to the time until which the same call from this partner is not
        /// sent again.
        /// </summary>
        private static readonly Dictionary<string, float> recentForwards = new Dictionary<string, float>();
        private const float QuestPollInterval = 0.5f;
        /// <summary>
        /// It starts at zero, so the first host Tick polls at once.
        /// </summary>
        private static float nextQuestPoll;
        /// <summary>
        /// Counts nested talent mutator calls on the deciding side, so only the outermost one is
        /// reported.
        /// </summary>
        private static int talentDepth;
        private static int knowledgeDepth;

        /// <summary>
        /// Message counters shown by Describe.
        /// </summary>
        public static int Sent;
        public static int Applied;

        /// <summary>True while applying quest states or triggers from another player's report (the game's own
        /// listeners then react normally).</summary>
        public static bool ApplyingRemote;

        /// <summary>A story trigger from a partner, waiting to run in the host's game.</summary>
        private struct PendingTrigger { public ulong Sender; public GlobalEventsSystem.Event.Type Type; public string Id; public float At; }

        /// <summary>The talent mutators that are synced.</summary>
        public enum TalentOp : byte
        {
            /// <summary>
            /// These values travel as a byte, so both ends need the same numbering.
            /// </summary>
            AddToInspiration = 1, AddTalentValue = 2, PurchaseInspiration = 3, PurchaseLevel = 4,
        }

        /// <summary>
        /// The partner uses this set to pick what to send, and the host uses it to reject anything
        /// else.
        /// </summary>
        private static readonly HashSet<GlobalEventsSystem.Event.Type> ForwardedTriggers = new HashSet<GlobalEventsSystem.Event.Type>
        {
            // The story triggers a partner's game sends to the host's game.
            GlobalEventsSystem.Event.Type.QuestStart, GlobalEventsSystem.Event.Type.QuestComplete,
            GlobalEventsSystem.Event.Type.QuestCancel, GlobalEventsSystem.Event.Type.QuestState,
            GlobalEventsSystem.Event.Type.Building, GlobalEventsSystem.Event.Type.CaseStartInspect,
            GlobalEventsSystem.Event.Type.OpenCaseWindow,
            GlobalEventsSystem.Event.Type.Apple, GlobalEventsSystem.Event.Type.ExplorationCamera,
        };

        /// <summary>Sermon reports also go to the host.</summary>
        private static bool IsSermonReport(GlobalEventsSystem.Event.Type type, string id) =>
            (type == GlobalEventsSystem.Event.Type.OpenSermonReport || type == GlobalEventsSystem.Event.Type.CloseSermonReport)
            && id == SermonReport;

        /// <summary>
        /// Clears per-session state. Once sentQuests is empty, the next poll rebuilds its baseline
        /// quietly instead of reporting every quest as changed.
        /// </summary>
        public static void Reset()
        {
            sentQuests.Clear();
            pendingTriggers.Clear();
            recentForwards.Clear();
            talentDepth = 0;
            knowledgeDepth = 0;
            Sent = Applied = 0;
            ApplyingRemote = false;
        }

        /// <summary>A partner whose world comes from the host — not the host itself.</summary>
        private static bool ClientInWorld => CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && Plugin.HostRunsWorld.Value;

        /// <summary>
        /// True on a partner that is in the world, or loading it, while the host runs the world. It
        /// is false while a remote report is being applied, so the host's states can still land.
        /// </summary>
        public static bool BlockLocalQuestChange =>
            (ClientInWorld || (CoopSession.ClientLoadingWorld && Plugin.HostRunsWorld.Value)) && !ApplyingRemote;

        public static void Tick()
        {
            // Only the host polls. Partners never send quest states.
            if (CoopSession.Role != CoopRole.Host || !CoopSession.IsInGame) return;
            if (Time.unscaledTime >= nextQuestPoll)
            {
                // The next poll is scheduled from now in unscaled time, so it happens at most
                // twice a second, whatever the game's time speed.
                nextQuestPoll = Time.unscaledTime + QuestPollInterval;
                PollQuests();
            }
            // Due triggers are checked every frame, not only on poll frames.
            RunPendingTriggers();
        }

        public static void OnClientReady(ulong clientId)
        {
            var quests = Quests();
            if (quests == null) return;
            // The snapshot covers every quest with an id, whatever its status.
            var started = quests.Where(q => q != null && !string.IsNullOrEmpty(q.id)).ToList();
            // Polling first brings sentQuests up to date. Changes found now go to every ready
            // client, and the next poll won't send them again after this snapshot.
            PollQuests();
            SendQuests(started, clientId);
            CoopLog.Info("Sent " + started.Count + " quest states to " + (PlayerSync.Get(clientId)?.Label ?? clientId.ToString()) + ".");
        }

        /// <summary>
        /// Any missing link gives null, which callers treat as nothing to do.
        /// </summary>
        private static List<QuestData> Quests() => MainGame.Instance?.GameSave?.questSystemData?.questCollection?.quests;

        /// <summary>Status + hidden + unknown flags in one int (status 1..4 fits 4 bits).</summary>
        private static int Pack(QuestData quest) => (int)quest.status | (quest.isHidden ? 16 : 0) | (quest.isUnknown ? 32 : 0);

        private static void PollQuests()
        {
            var quests = Quests();
            if (quests == null) return;
            var changed = new List<QuestData>();
            foreach (var quest in quests)
            {
                if (quest == null || string.IsNullOrEmpty(quest.id)) continue;
                var packed = Pack(quest);
                // The first time a quest is seen, only its baseline is stored. Only later
                // differences count, e.g. a packed 2 that becomes 18 (now hidden) is reported.
                var known = sentQuests.TryGetValue(quest.id, out var previous);
                sentQuests[quest.id] = packed;
                if (known && previous != packed) changed.Add(quest);
            }
            // The baseline advances even when no client is ready. Those changes are not sent
            // later; a client that joins gets the full snapshot from OnClientReady instead.
            if (changed.Count == 0 || !CoopSession.HasReadyClients) return;
            SendQuests(changed, null);
            CoopLog.Info("Quest changes: " + string.Join(", ", changed.Select(q => q.id + "=" + q.status)) + ".");
        }

        // Big quest lists are sent in chunks of 100.
        private static void SendQuests(List<QuestData> quests, ulong? onlyTo)
        {
            // Sent grows once per message. For example, 250 quests give chunks of 100, 100 and 50,
            // so three messages are sent and Sent rises by 3.
            for (var start = 0; start < quests.Count; start += 100, Sent++)
            {
                var chunk = quests.Skip(start).Take(100).ToList();
                using (var owner = CoopMessages.NewWriter())
                {
                    // A using variable is read-only and can't be passed by ref, so a copy is
                    // written to.
                    var writer = owner;
                    writer.WriteValueSafe(OpQuests);
                    // The count comes first, and the OpQuests branch of OnProgress reads exactly
                    // that many id/byte pairs.
                    writer.WriteValueSafe(chunk.Count);
                    foreach (var quest in chunk)
                    {
                        CoopMessages.WriteString(ref writer, quest.id);
                        // Written as a byte to match the byte that OnProgress reads.
                        writer.WriteValueSafe((byte)Pack(quest));
                    }
                    // ReliableSequenced keeps the chunks of one report in order.
                    if (onlyTo.HasValue) CoopMessages.SendTo("GK2Coop.Progress", onlyTo.Value, writer, NetworkDelivery.ReliableSequenced);
                    else CoopMessages.SendToReadyClients("GK2Coop.Progress", writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private static void ApplyQuest(string id, int packed)
        {
            var save = MainGame.Instance?.GameSave?.questSystemData;
            var cache = save?.questCollection?.questsCache;
            // Ids unknown in this game's quest cache are ignored.
            if (cache == null || !cache.TryGetValue(id, out var quest) || quest == null) return;
            // The low four bits are the status, bit 16 hidden and bit 32 unknown. For example, 18
            // gives status 2, hidden, not unknown.
            var status = (QuestStatus)(packed & 0xF);
            var hidden = (packed & 16) != 0;
            var unknown = (packed & 32) != 0;
            var before = quest.status;
            quest.status = status;
            quest.isHidden = hidden;
            quest.isUnknown = unknown;
            // The flags are written even when the status is unchanged. Listeners and Applied react
            // only to a status change.
            if (before == status) return;
            Applied++;
            CoopLog.Info("Quest '" + id + "': " + before + " -> " + status + " (from the host).");
            // Only Completed, Canceled and Active have an event. Other statuses are set without
            // notifying anyone.
            FieldInfo handler = status == QuestStatus.Completed ? QuestCompletedField
                : status == QuestStatus.Canceled ? QuestCanceledField
                : status == QuestStatus.Active ? QuestStartedField
                : null;
            // A failing listener is logged as a warning, so the rest of the chunk still applies.
            try { (handler?.GetValue(save) as Action<QuestData>)?.Invoke(quest); }
            catch (Exception e) { CoopLog.Warn("Quest '" + id + "' listeners failed: " + e.Message); }
        }

        /// <summary>Hooked by SyncPatches: story triggers from a partner's game go to the host.</summary>
        public static void OnLocalTrigger(GlobalEventsSystem.Event.Type type, string id)
        {
            var isReport = IsSermonReport(type, id);
            // Only a partner in the world sends, never while replaying a remote change, and only
            // listed triggers or the sermon report.
            if (!ClientInWorld || ApplyingRemote || (!isReport && !ForwardedTriggers.Contains(type))) return;
            // While TutorialSync.Active, no trigger is sent.
            if (TutorialSync.Active) return;
            // For a sermon report, SermonSync.OwnReport gets whether it is opening and decides
            // whether this partner's report goes out.
            if (isReport && !SermonSync.OwnReport(type == GlobalEventsSystem.Event.Type.OpenSermonReport)) return;
            // Changes that haven't gone out yet are sent before the trigger.
            ContainerSync.SendChangedEverywhere();
            // Only a copy is sent: the local FireTrigger still goes on after this prefix.
            using (var owner = CoopMessages.NewWriter())
            {
                var writer = owner;
                writer.WriteValueSafe(OpTrigger);
                writer.WriteValueSafe((int)type);
                CoopMessages.WriteString(ref writer, id ?? "");
                CoopMessages.SendToHost("GK2Coop.Progress", writer, NetworkDelivery.ReliableSequenced);
            }
            Sent++;
            CoopLog.Debug("Sent quest trigger " + type + " '" + id + "' to the host.");
        }

        private static void RunPendingTriggers()
        {
            if (pendingTriggers.Count == 0) return;
            var now = Time.unscaledTime;
            // Due entries are copied and removed before any of them fires, so each runs once and
            // the list isn't changed while it is being walked.
            var due = pendingTriggers.Where(t => t.At <= now).ToList();
            pendingTriggers.RemoveAll(t => t.At <= now);
            foreach (var trigger in due)
            {
                var label = PlayerSync.Get(trigger.Sender)?.Label ?? trigger.Sender.ToString();
                CoopLog.Info("Running " + label + "'s quest trigger " + trigger.Type + " '" + trigger.Id + "'.");
                // Applied counts only triggers that didn't throw.
                try { GlobalEventsSystem.FireTrigger(trigger.Type, trigger.Id); Applied++; }
                catch (Exception e) { CoopLog.Error(label + "'s quest trigger " + trigger.Type + " '" + trigger.Id + "' failed", e); }
            }
        }

        // --- talent --------------------------------------------------------------------------------------------

        /// <summary>Hooked (by SyncPatches) around the synced talent mutators: on a partner the op is sent to the
        /// host and the local change is skipped. The return value tells the caller whether to run the original;
        /// outermost marks the call to report, not the mutators it runs inside.</summary>
        public static bool BeforeTalentOp(TalentOp op, string id, int value, out bool outermost)
        {
            outermost = false;
            // A remote replay runs the original without touching the depth. AfterTalentOp returns
            // early in the same case, so the two stay balanced.
            if (ApplyingRemote) return true;
            // A partner sends the op and skips its own change; the host's mirror brings the result
            // back.
            if (ClientInWorld)
            {
                SendTalentOp(op, id, value, null);
                CoopLog.Debug("Sent talent " + op + " '" + id + "' " + value + " to the host.");
                return false;
            }
            // If a level purchase calls AddTalentValue inside it, the purchase sees depth 0 and is
            // outermost, while the inner call sees 1. Only the purchase is sent.
            outermost = talentDepth == 0;
            talentDepth++;
            return true;
        }

        public static void AfterTalentOp(TalentOp op, string id, int value, bool outermost, bool happened)
        {
            // Harmony runs postfixes even when a prefix skipped the original, so the partner case
            // must return here without changing the depth.
            if (ApplyingRemote || ClientInWorld) return;
            // Clamped at zero, so an unmatched call can't push it negative.
            talentDepth = Math.Max(0, talentDepth - 1);
            // Only a host with world clients sends. The happened flag lets a patch report only a
            // change that took effect, e.g. AddTalentValue's result.
            if (outermost && happened && CoopSession.Role == CoopRole.Host && CoopSession.HasWorldClients)
                SendTalentOp(op, id, value, null);
        }

        private static void SendTalentOp(TalentOp op, string id, int value, ulong? onlyTo)
        {
            using (var owner = CoopMessages.NewWriter())
            {
                var writer = owner;
                writer.WriteValueSafe(OpTalent);
                writer.WriteValueSafe((byte)op);
                CoopMessages.WriteString(ref writer, id ?? "");
                writer.WriteValueSafe(value);
                // The route depends on role. A partner sends to the host. A host with onlyTo
                // answers a single client, as for a duplicate purchase. Otherwise every world
                // client gets it.
                if (CoopSession.Role == CoopRole.Client) CoopMessages.SendToHost("GK2Coop.Progress", writer, NetworkDelivery.ReliableSequenced);
                else if (onlyTo.HasValue) CoopMessages.SendTo("GK2Coop.Progress", onlyTo.Value, writer, NetworkDelivery.ReliableSequenced);
                else CoopMessages.SendToWorldClients("GK2Coop.Progress", writer, NetworkDelivery.ReliableSequenced);
            }
            Sent++;
        }

        /// <summary>Sends one of a partner's own talent changes to the host's game; false when there is no host to take it.</summary>
        public static bool SendInspiration(TalentOp op, string id, int value)
        {
            // Only a partner with a non-empty id sends. Otherwise the caller learns that nothing
            // went out.
            if (CoopSession.Role != CoopRole.Client || string.IsNullOrEmpty(id)) return false;
            SendTalentOp(op, id, value, null);
            return true;
        }

        /// <summary>The talent level is already bought in this game's talent tree (a duplicate purchase report).</summary>
        private static bool LevelBought(string id)
        {
            // An unknown level id or a missing branch gives false, so the purchase goes ahead.
            var upgrade = GameBalance.Me.GetDataOrNull<TalentLevelUpDef>(id);
            var branch = upgrade != null ? MainGame.Instance.GameSave.talentSystemData.GetTalentBranch(upgrade.talentId) : null;
            return branch?.studiedLevelUps != null && branch.studiedLevelUps.Contains(id);
        }

        /// <summary>
        /// Runs a talent op. On a partner, a level purchase runs without the buy actions that change the shared
        /// world; the level's actions are restored afterwards.
        /// </summary>
        private static void RunTalentOp(TalentOp op, string id, int value)
        {
            var talents = MainGame.Instance.GameSave.talentSystemData;
            switch (op)
            {
                case TalentOp.AddToInspiration: talents.AddToInspiration(id, value); break;
                case TalentOp.AddTalentValue: talents.AddTalentValue(id, value); break;
                case TalentOp.PurchaseInspiration: talents.PurchaseInspiration(id); break;
                case TalentOp.PurchaseLevel:
                    // The level definition is looked up only on a partner. On the host upgrade
                    // stays null and the buy actions run as they are.
                    var upgrade = CoopSession.Role == CoopRole.Client ? GameBalance.Me.GetDataOrNull<TalentLevelUpDef>(id) : null;
                    var buyActions = upgrade != null ? upgrade.expressionsOnBuy : null;
                    try
                    {
                        // expressionsOnBuy is swapped on the definition object. The finally puts
                        // the original back even if the purchase throws, so later purchases see
                        // the full actions.
                        if (upgrade != null) upgrade.expressionsOnBuy = PartnerReplay.WithoutSharedWorld(buyActions, "Talent '" + id + "'");
                        // A nonzero value means free, as SyncPurchaseLevel encodes it with free ?
                        // 1 : 0.
                        talents.PurchaseLevel(id, value != 0);
                    }
                    finally { if (upgrade != null) upgrade.expressionsOnBuy = buyActions; }
                    break;
            }
        }

        // --- knowledge -----------------------------------------------------------------------------------------

        public static void BeginKnowledgeCall() => knowledgeDepth++;
        /// <summary>
        /// Clamped at zero, so an unmatched end can't push it negative.
        /// </summary>
        public static void EndKnowledgeCall() => knowledgeDepth = Math.Max(0, knowledgeDepth - 1);

        /// <summary>Hooked (by SyncPatches) around the knowledge calls: the host mirrors its outermost calls to
        /// the partners, a partner forwards its outermost calls to the host.</summary>
        public static void OnKnowledgeCall(System.Reflection.MethodBase method, object[] args)
        {
            // Prefix has already counted this call, so a depth of 1 means the outermost knowledge
            // call. Only single-argument calls are sent.
            if (ApplyingRemote || knowledgeDepth != 1 || args == null || args.Length != 1 || KnowledgeSync.ApplyingRemote) return;
            var host = CoopSession.Role == CoopRole.Host && CoopSession.HasWorldClients;
            var forward = ClientInWorld;
            if (!host && !forward) return;
            object o = args[0];
            byte kind;
            string text = "";
            int number = 0;
            // Kind 0 carries a string, kind 1 an enum as its int, kind 2 an alchemy mix by id. Any
            // other argument is not sent.
            if (o is string s) { kind = 0; text = s; }
            else if (o is Enum) { kind = 1; number = Convert.ToInt32(o); }
            else if (o is AlchemyMixDef mix) { kind = 2; text = mix.id; }
            else return;
            if (forward)
            {
                // The same call sent within the last 10 seconds is skipped.
                string key = method.Name + "|" + kind + "|" + text + "|" + number;
                // For example, a call at time 100 stores 110. A repeat at 105 is dropped; one at
                // 111 is sent and stores 121. Only a partner throttles; the host mirrors every
                // outermost call.
                if (recentForwards.TryGetValue(key, out var last) && Time.unscaledTime < last) return;
                recentForwards[key] = Time.unscaledTime + 10f;
            }
            using (var owner = CoopMessages.NewWriter())
            {
                var writer = owner;
                writer.WriteValueSafe(OpKnowledge);
                // The method name is the wire id. The receiver looks it up in KnowledgeMethods.
                CoopMessages.WriteString(ref writer, method.Name);
                writer.WriteValueSafe(kind);
                CoopMessages.WriteString(ref writer, text ?? "");
                writer.WriteValueSafe(number);
                if (host) CoopMessages.SendToWorldClients("GK2Coop.Progress", writer, NetworkDelivery.ReliableSequenced);
                else CoopMessages.SendToHost("GK2Coop.Progress", writer, NetworkDelivery.ReliableSequenced);
            }
            Sent++;
            CoopLog.Debug("Knowledge " + method.Name + "(" + (kind == 1 ? number.ToString() : text) + ") " + (host ? "mirrored" : "sent to the host") + ".");
        }

        /// <summary>The mirrored KnowledgeSystem methods with one argument; both ends resolve wire names from this.</summary>
        public static IEnumerable<MethodBase> KnowledgeMethods()
        {
            // A name that isn't found yields null, and both callers skip null entries.
            foreach (var name in new[] { "UnlockVendorForOrders", "UnlockTalentBranch", "AddPhraseToBlackList", "RemovePhraseFromBlackList",
                "UnlockPhrase", "RemoveTech", "HideTech", "UnlockMapFightIcon", "LockMapFightIcon", "UnlockMapDayIcon", "LockMapDayIcon",
                "RemoveUnlockedCraft", "LockTownBuilding", "BlackListCraft", "RemoveCraftFromBlackList", "LockBuilding",
                "RevealTalentLevelUp", "RevealInspiration" })
                yield return AccessTools.Method(typeof(KnowledgeSystem), name, new[] { typeof(string) });
            // These take enums, so their arguments travel as kind 1.
            yield return AccessTools.Method(typeof(KnowledgeSystem), "UnlockTechTab", new[] { typeof(TechTreeTab) });
            yield return AccessTools.Method(typeof(KnowledgeSystem), "LockTechTab", new[] { typeof(TechTreeTab) });
            yield return AccessTools.Method(typeof(KnowledgeSystem), "UnlockCharTab", new[] { typeof(CharacterWindowData.CharPage) });
            yield return AccessTools.Method(typeof(KnowledgeSystem), "LockCharTab", new[] { typeof(CharacterWindowData.CharPage) });
            yield return AccessTools.Method(typeof(KnowledgeSystem), "UnlockOrgan", new[] { typeof(ItemType) });
            yield return AccessTools.Method(typeof(KnowledgeSystem), "DiscoverAlchemyMix", new[] { typeof(AlchemyMixDef) });
        }

        private static void RunKnowledgeCall(string name, byte kind, string text, int number)
        {
            var method = KnowledgeMethods().FirstOrDefault(m => m != null && m.Name == name) as MethodInfo;
            if (method == null) { CoopLog.Warn("Unknown knowledge call '" + name + "'."); return; }
            // The parameter type turns the int back into the right enum.
            var type = method.GetParameters()[0].ParameterType;
            object arg;
            if (kind == 0) arg = text;
            else if (kind == 1) arg = Enum.ToObject(type, number);
            else
            {
                arg = GameBalance.GetAlchemyMixDef(text);
                // A mix unknown here is logged and skipped, so the method is never invoked with
                // null.
                if (arg == null) { CoopLog.Warn("Alchemy mix '" + text + "' isn't known here."); return; }
            }
            // The patches on this method still run. On the host ApplyingRemote is false, so the
            // call is mirrored on to every world client.
            method.Invoke(MainGame.Instance.GameSave.knowledgeSystem, new[] { arg });
        }

        public static void OnProgress(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte op);
            // A partner still loading drops every Progress message.
            if (CoopSession.Role == CoopRole.Client && !CoopSession.ClientInWorld) return; // not in its world yet; snapshots catch up
            switch (op)
            {
                case OpQuests:
                {
                    // Only partners take quest states.
                    if (CoopSession.Role != CoopRole.Client) return;
                    reader.ReadValueSafe(out int count);
                    // While set, BlockLocalQuestChange lets listener-driven quest changes through
                    // and nothing is forwarded back. The finally clears it even if a read throws.
                    ApplyingRemote = true;
                    try
                    {
                        for (var i = 0; i < count; i++)
                        {
                            var id = CoopMessages.ReadString(ref reader);
                            reader.ReadValueSafe(out byte packed);
                            ApplyQuest(id, packed);
                        }
                    }
                    finally { ApplyingRemote = false; }
                    break;
                }
                case OpTrigger:
                    // Only the host takes triggers.
                    if (CoopSession.Role != CoopRole.Host) break;
                    reader.ReadValueSafe(out int trigger);
                    var triggerId = CoopMessages.ReadString(ref reader);
                    var triggerType = (GlobalEventsSystem.Event.Type)trigger;
                    // Story triggers run only in the host's game: an unlisted trigger from a partner is ignored.
                    if (!ForwardedTriggers.Contains(triggerType) && !IsSermonReport(triggerType, triggerId))
                    {
                        CoopLog.Warn((PartnerProfiles.NameOf(sender) ?? sender.ToString()) + " sent story trigger " + trigger + " ('" + triggerId + "'), which players' games never send: ignored.");
                        break;
                    }
                    // Partner triggers run a moment later, within the sender's quota.
                    if (HostGuard.Within(sender, "trigger", 240, 60f, "sent story triggers"))
                        pendingTriggers.Add(new PendingTrigger { Sender = sender, Type = triggerType, Id = triggerId, At = Time.unscaledTime + 0.3f });
                    break;
                case OpTalent:
                {
                    reader.ReadValueSafe(out byte talentOpByte);
                    var id = CoopMessages.ReadString(ref reader);
                    reader.ReadValueSafe(out int arg);
                    var talentOp = (TalentOp)talentOpByte;
                    if (CoopSession.Role == CoopRole.Host)
                    {
                        CoopLog.Info((PlayerSync.Get(sender)?.Label ?? sender.ToString()) + ": talent " + talentOp + " '" + id + "' " + arg + ".");
                        // A level already learned is not bought twice; the sender gets the purchase back.
                        if (talentOp == TalentOp.PurchaseLevel && LevelBought(id))
                        {
                            CoopLog.Info("Talent level '" + id + "' is already bought: ignored.");
                            // The purchase is sent to the sender alone, whose own LevelBought
                            // check is false, so it replays the level.
                            SendTalentOp(talentOp, id, arg, sender);
                            break;
                        }
                        // ApplyingRemote stays false on the host, so the talent patches mirror the
                        // result to every world client, the sender included.
                        try { RunTalentOp(talentOp, id, arg); }
                        catch (Exception e) { CoopLog.Error("Talent " + talentOp + " '" + id + "' failed", e); }
                        break;
                    }
                    // A duplicate report is skipped here as well, so a level is never bought twice
                    // on a partner.
                    if (talentOp == TalentOp.PurchaseLevel && LevelBought(id))
                    {
                        CoopLog.Info("Talent level '" + id + "' is already bought here: skipped.");
                        break;
                    }
                    // While set, the talent patches let the original run and send nothing back.
                    ApplyingRemote = true;
                    try
                    {
                        RunTalentOp(talentOp, id, arg);
                        Applied++;
                    }
                    catch (Exception e) { CoopLog.Error("Replaying talent " + talentOp + " '" + id + "' failed", e); }
                    finally { ApplyingRemote = false; }
                    break;
                }
                case OwnTalents.OpState:
                    // The OwnTalents state shares this channel. Only the host reads it.
                    if (CoopSession.Role == CoopRole.Host) OwnTalents.OnState(sender, CoopMessages.ReadString(ref reader));
                    break;
                case OpKnowledge:
                {
                    var name = CoopMessages.ReadString(ref reader);
                    reader.ReadValueSafe(out byte kind);
                    var text = CoopMessages.ReadString(ref reader);
                    reader.ReadValueSafe(out int number);
                    var host = CoopSession.Role == CoopRole.Host;
                    // On a partner this blocks re-sending. On the host it stays false, so the
                    // knowledge patch mirrors the call to every world client.
                    ApplyingRemote = !host;
                    try
                    {
                        RunKnowledgeCall(name, kind, text, number);
                        Applied++;
                        CoopLog.Debug("Ran knowledge " + name + "(" + (kind == 1 ? number.ToString() : text) + ") from " + (host ? (PlayerSync.Get(sender)?.Label ?? sender.ToString()) : "the host") + ".");
                    }
                    catch (Exception e) { CoopLog.Error("Knowledge " + name + "(" + text + ") failed", e); }
                    finally { ApplyingRemote = false; }
                    break;
                }
            }
        }

        public static string Describe() => $"quests={sentQuests.Count} pendingTriggers={pendingTriggers.Count} sent={Sent} applied={Applied}";
    }

    /// <summary>
    /// While the host runs the world, a partner's own quest changes are skipped; the host's quest states
    /// arrive instead.
    /// </summary>
    [HarmonyPatch]
    internal static class HostRunsQuests
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var q = typeof(QuestSystemData);
            yield return AccessTools.Method(q, "StartQuest");
            yield return AccessTools.Method(q, "OnStartFailed");
            yield return AccessTools.Method(q, "AwaitQuest");
            yield return AccessTools.Method(q, "CompleteQuest");
            yield return AccessTools.Method(q, "CancelQuest");
            yield return AccessTools.Method(q, "ResetQuestToAvailable");
            var d = typeof(QuestData);
            yield return AccessTools.Method(d, "Start");
            yield return AccessTools.Method(d, "FailedStart");
            yield return AccessTools.Method(d, "Await");
            yield return AccessTools.Method(d, "Complete");
            yield return AccessTools.Method(d, "Cancel");
            yield return AccessTools.Method(d, "ResetToAvailable");
        }

        private static bool Prefix(MethodBase __originalMethod)
        {
            // A partner loading or in a host-run world skips every listed quest mutator unless a
            // host report is being applied. Returning false skips the original.
            if (!ProgressSync.BlockLocalQuestChange) return true;
            CoopLog.Debug("Skipped a local quest change (" + __originalMethod.DeclaringType?.Name + "." + __originalMethod.Name + "); the host's quest log is the real one.");
            return false;
        }
    }

    /// <summary>
    /// On a partner whose world the host runs, the after-sleep trigger is left to the host's game.
    /// </summary>
    [HarmonyPatch(typeof(GlobalEventsSystem), "FireTrigger")]
    internal static class AfterSleepRunsOnTheHost
    {
        private static bool Prefix(GlobalEventsSystem.Event.Type type)
        {
            // Only AfterSleep on a client whose host runs the world is skipped, whether or not it
            // is in the world yet.
            if (type != GlobalEventsSystem.Event.Type.AfterSleep || CoopSession.Role != CoopRole.Client || !Plugin.HostRunsWorld.Value) return true;
            CoopLog.Info("Left the after-sleep events (morning scenes, quest checks) to the host's game.");
            return false;
        }
    }

    /// <summary>Forwards story triggers to the host.</summary>
    [HarmonyPatch(typeof(GlobalEventsSystem), "FireTrigger")]
    internal static class ForwardQuestTriggers
    {
        private static void Prefix(GlobalEventsSystem.Event.Type type, string id)
        {
            // A failure in forwarding is logged, so the game's FireTrigger still runs.
            try { ProgressSync.OnLocalTrigger(type, id); }
            catch (Exception e) { CoopLog.Error("Forwarding a quest trigger failed", e); }
        }
    }

    /// <summary>
    /// Talent trees must develop the same for every player. The host's game decides; a partner's ops are sent
    /// to the host instead of running locally.
    /// </summary>
    [HarmonyPatch(typeof(TalentSystemData), "AddToInspiration")]
    internal static class SyncAddToInspiration
    {
        /// <summary>
        /// This op always counts as happened, so the outermost call is mirrored.
        /// </summary>
        private static bool Prefix(string inspirationId, int counterToAdd, out bool __state) =>
            ProgressSync.BeforeTalentOp(ProgressSync.TalentOp.AddToInspiration, inspirationId, counterToAdd, out __state);
        private static void Postfix(string inspirationId, int counterToAdd, bool __state) =>
            ProgressSync.AfterTalentOp(ProgressSync.TalentOp.AddToInspiration, inspirationId, counterToAdd, __state, true);
    }

    [HarmonyPatch(typeof(TalentSystemData), "AddTalentValue")]
    internal static class SyncAddTalentValue
    {
        private static bool Prefix(string talentId, int value, ref bool __result, out bool __state)
        {
            var proceed = ProgressSync.BeforeTalentOp(ProgressSync.TalentOp.AddTalentValue, talentId, value, out __state);
            // When the op goes to the host instead, the caller sees success. Postfix uses __result
            // as the happened flag, so a false result is not mirrored.
            if (!proceed) __result = true;
            return proceed;
        }
        private static void Postfix(string talentId, int value, bool __result, bool __state) =>
            ProgressSync.AfterTalentOp(ProgressSync.TalentOp.AddTalentValue, talentId, value, __state, __result);
    }

    [HarmonyPatch(typeof(TalentSystemData), "PurchaseInspiration")]
    internal static class SyncPurchaseInspiration
    {
        /// <summary>
        /// This op has no value, so 0 is sent.
        /// </summary>
        private static bool Prefix(string inspirationId, out bool __state) =>
            ProgressSync.BeforeTalentOp(ProgressSync.TalentOp.PurchaseInspiration, inspirationId, 0, out __state);
        private static void Postfix(string inspirationId, bool __state) =>
            ProgressSync.AfterTalentOp(ProgressSync.TalentOp.PurchaseInspiration, inspirationId, 0, __state, true);
    }
}
