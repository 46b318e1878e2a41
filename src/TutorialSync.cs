/*
 * Keeps partners in step with the host's tutorial and intro. Over the named message
 * GK2Coop.Tutorial, whose first byte picks the operation, the host sends four things: its tutorial
 * mode and excluded-object list, the tutorial pages it opens, the items its story script gives or
 * takes during the intro, and its first item of each starter kind. TutorialSync.Tick has to be
 * called regularly, because it drives StarterTools.Tick and, on the host, resends the mode
 * whenever its text signature changes. On a client, OnTutorial reads each message and changes the
 * player's data only once the player is in the world; starter kinds are held in StarterTools'
 * pending list until then. Intro state comes from quest ids in the save and is cached for two
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using LazyBearTechnology;
using Sirenix.Serialization;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// The tutorial is a story-script thing: `Flow_AddItem` runs on whoever sees the line, it only adds
    /// to THAT player's inventory, and none of it is networked. The mode flag and the excluded-object
    /// list come straight from the host.
    /// </summary>
    internal static class TutorialSync
    {
        /// <summary>
        /// These are the op codes written as the first byte of each message. OpTools is public
        /// because StarterTools writes its own messages on the same name and OnTutorial hands them
        /// back to it.
        /// </summary>
        private const byte OpMode = 1, OpPage = 2, OpItem = 3;
        public const byte OpTools = 4;
        private const float PollInterval = 0.5f;

        /// <summary>
        /// Holds the tutorial mode last reported in the log. It decides only whether SendMode logs,
        /// not whether it sends.
        /// </summary>
        private static bool sentMode;
        /// <summary>
        /// Holds the mode and list last sent by Tick, for example "True|a,b". Tick sends again only
        /// when this text changes, and since Reset sets it to null, the first poll after a Reset
        /// always sends.
        /// </summary>
        private static string sentSignature = null;
        private static float nextPoll;
        /// <summary>
        /// Client side: the mode last received from the host. It is set even before the player is
        /// in the world, so Active already reflects it.
        /// </summary>
        private static bool hostTutorial;
        /// <summary>
        /// Counts the items the host sent during the intro; Describe reports it.
        /// </summary>
        public static int ItemsShared;

        public static void Reset()
        {
            sentMode = false;
            sentSignature = null;
            hostTutorial = false;
            ItemsShared = 0;
            // The starter-kind memory and the held starter messages are cleared together with the
            // tutorial state.
            StarterTools.Reset();
        }

        /// <summary>
        /// On the host, true while its own game is in tutorial mode or the intro is under way. On a
        /// client, true while the host last reported tutorial mode or the client's own quest log
        /// shows the intro. With no session role it is false.
        /// </summary>
        public static bool Active
            => CoopSession.Role == CoopRole.Host
                ? (MainGame.PlayerData != null && MainGame.PlayerData.isInTutorialMode) || IntroActive()
                : CoopSession.Role == CoopRole.Client && (hostTutorial || IntroActive());

        /// <summary>Quest items, and anything with an intro_ or _quest id.</summary>
        public static bool IsStoryItem(Item item)
        {
            if (item == null || item.id == null) return false;
            // The id checks are case-sensitive: "intro_axe" and "key_quest_2" match, but
            // "Intro_axe" does not.
            if (item.id.StartsWith("intro_") || item.id.Contains("_quest")) return true;
            // A definition that throws counts as not a story item, so the exception never reaches
            // the pickup patches.
            try { return item.Definition != null && item.Definition.isQuestItem; } catch { return false; }
        }

        /// <summary>
        /// The group captures an intro quest's chapter, so "2_intro_farm" gives chapter 2. Any
        /// started quest whose id begins with 8_ or 9_ sets afterIntro.
        /// </summary>
        private static readonly Regex IntroQuest = new Regex(@"^(\d+)_intro_");
        private static readonly Regex AfterIntroQuest = new Regex(@"^[89]_");
        /// <summary>
        /// The start value is far in the past, so the first ReadIntro scans at once.
        /// </summary>
        private static float introReadAt = -100f;
        private static int introChapter;
        private static bool introChapterOpen;
        private static bool afterIntro;

        /// <summary>
        /// This is the player's pickup event, raised by ShowPickup. If the field isn't found it is
        /// null, and ShowPickup then shows nothing.
        /// </summary>
        private static readonly FieldInfo DropCollectedField =
            AccessTools.Field(typeof(PlayerData), "OnDropCollected");
        /// <summary>
        /// Holds the last IntroActive result, kept only so that a change is logged once.
        /// </summary>
        private static bool introActive;

        /// <summary>
        /// Which part of the intro we're in — read from the quest log, cached for two seconds.
        /// The highest started intro chapter, whether that chapter is open right now, and whether
        /// a quest past the intro has started.
        /// </summary>
        private static void ReadIntro()
        {
            // Scans at most once every two seconds of unscaled time. The three fields are cleared
            // before the scan, so a missing quest list reads as no intro.
            if (Time.unscaledTime - introReadAt < 2f) return;
            introReadAt = Time.unscaledTime;
            introChapter = 0;
            introChapterOpen = false;
            afterIntro = false;
            var quests = MainGame.Instance?.GameSave?.questSystemData?.questCollection?.quests;
            if (quests == null) return;
            foreach (var q in quests)
            {
                // Skips quests that are not started or are removed. Every other status counts
                // towards the highest chapter and the after-intro flag.
                if (q == null || string.IsNullOrEmpty(q.id) || q.status == QuestStatus.NotStarted || q.status == QuestStatus.Removed) continue;
                if (AfterIntroQuest.IsMatch(q.id)) afterIntro = true;
                var m = IntroQuest.Match(q.id);
                // Keeps the highest chapter: with 1_intro_a and 3_intro_b started, introChapter is
                // 3.
                if (m.Success && int.TryParse(m.Groups[1].Value, out var n) && n > introChapter) introChapter = n;
            }
            if (introChapter == 0) return;
            // A second pass looks for an active or finished quest of that highest chapter; finding
            // one is enough.
            foreach (var q in quests)
                if (q != null && !string.IsNullOrEmpty(q.id) && (q.status == QuestStatus.Active || q.status == QuestStatus.Finished))
                {
                    var m = IntroQuest.Match(q.id);
                    if (m.Success && int.TryParse(m.Groups[1].Value, out var n) && n == introChapter) { introChapterOpen = true; break; }
                }
        }

        /// <summary>An intro chapter between 1 and 3 that's open right now.</summary>
        public static bool GuidedIntro
        {
            // Unlike IntroActive, a started 8_ or 9_ quest does not turn this off.
            get { ReadIntro(); return introChapter >= 1 && introChapter <= 3 && introChapterOpen; }
        }

        /// <summary>
        /// Whether the group is inside the intro — when a story item is worth handing out to everyone.
        /// </summary>
        private static bool IntroActive()
        {
            ReadIntro();
            // Chapters 4 and up count here, unlike GuidedIntro, but a started 8_ or 9_ quest ends
            // the intro.
            var activeNow = introChapter >= 1 && introChapterOpen && !afterIntro;
            // Logs only on a change, since this runs on every Active read.
            if (activeNow != introActive)
                CoopLog.Info(activeNow ? $"The intro is under way (chapter {introChapter}): everyone gets its items."
                    : "The intro is over: items aren't shared any more.");
            introActive = activeNow;
            return activeNow;
        }

        // ---- the mode flag + the excluded-object list ----------------------------------------

        public static void Tick()
        {
            // StarterTools runs before the host-only checks, because its client side also relies
            // on this tick.
            StarterTools.Tick();
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || !CoopSession.IsInGame) return;
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + PollInterval;

            var data = MainGame.PlayerData;
            if (data == null) return;
            // With the mode on and objects a and b excluded, the text is "True|a,b". A change to
            // either part changes the text and sends the mode to every ready client.
            var signature = data.isInTutorialMode + "|" +
                            string.Join(",", data.tutorialModeExcludedList ?? new List<string>());
            if (signature == sentSignature) return;
            sentSignature = signature;
            SendMode(null);
        }

        /// <summary>A partner that connects mid-tutorial must know — not wait for the list to change.</summary>
        public static void OnClientReady(ulong clientId)
        {
            // Sent to this client even when nothing has changed, so a partner who joins after the
            // last change still gets the current mode and list.
            SendMode(clientId);
            StarterTools.OnClientReady(clientId);
        }

        /// <summary>
        /// Writes the op, a 0 or 1 mode byte, the list count, then each id, with null ids sent as
        /// empty strings. OnTutorial's OpMode case reads in this same order. The message is sent
        /// reliable and in order.
        /// </summary>
        private static void SendMode(ulong? onlyTo)
        {
            var data = MainGame.PlayerData;
            if (data == null) return;
            var excluded = data.tutorialModeExcludedList ?? new List<string>();
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                byte op = OpMode; w.WriteValueSafe(ref op);
                byte active = (byte)(data.isInTutorialMode ? 1 : 0); w.WriteValueSafe(ref active);
                int n = excluded.Count; w.WriteValueSafe(ref n);
                foreach (var id in excluded) CoopMessages.WriteString(ref w, id ?? "");
                if (onlyTo != null)
                    CoopMessages.SendTo("GK2Coop.Tutorial", onlyTo.Value, w, NetworkDelivery.ReliableSequenced);
                else
                    CoopMessages.SendToReadyClients("GK2Coop.Tutorial", w, NetworkDelivery.ReliableSequenced);
            }
            // Logs only when the mode itself changes; a change to the list alone is sent without a
            // log line.
            if (data.isInTutorialMode != sentMode)
            {
                sentMode = data.isInTutorialMode;
                CoopLog.Info($"Tutorial mode {(sentMode ? "on" : "off")} (sent to partners).");
            }
        }

        // ---- tutorial pages --------------------------------------------------------------------

        /// <summary>Mirrors a tutorial page the host's game just opened.</summary>
        public static void OnHostPage(UITutorialWindowData data)
        {
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients) return;
            // Pages without a name and pages that can close from any page are not mirrored. Only
            // the page name is sent.
            if (data == null || string.IsNullOrEmpty(data.Page) || data.CanCloseFromAnyPage) return;
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                byte op = OpPage; w.WriteValueSafe(ref op);
                CoopMessages.WriteString(ref w, data.Page);
                CoopMessages.SendToReadyClients("GK2Coop.Tutorial", w, NetworkDelivery.ReliableSequenced);
            }
            CoopLog.Info($"Tutorial page '{data.Page}' sent to partners.");
        }

        // ---- story items handed out by the host's script --------------------------------------

        /// <summary>
        /// An object worth giving to the whole group during the intro: tools, weapons, bags and a set
        /// of item kinds — but not story items, which the script hands out itself.
        /// </summary>
        public static bool SharedInIntro(Item item)
        {
            if (item == null || item.id == null || item.IsEmpty || IsStoryItem(item)) return false;
            ItemDef def;
            // A definition that throws or is missing means the item is not shared.
            try { def = item.Definition; } catch { return false; }
            if (def == null) return false;
            // The tool, weapon and bag flags are checked first. Only an item with none of them
            // falls through to the type list.
            if (def.isTool || def.isWeapon || def.isBag) return true;
            switch (def.type)
            {
                case ItemType.BaseballBat:
                case ItemType.Shield:
                case ItemType.Gun:
                case ItemType.Coat:
                case ItemType.Key:
                case ItemType.Ticket:
                case ItemType.Pass:
                case ItemType.AvailableBlueprint:
                case ItemType.SideQuestTool:
                case ItemType.SampleItem:
                case ItemType.MapCaseItem:
                case ItemType.Notebook:
                    return true;
                default: return false;
            }
        }

        public static void OnHostScriptItem(Item item, bool add)
        {
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients) return;
            if (item == null || item.IsEmpty || !Active) return;
            // Nothing is serialized unless the host has ready partners, the tutorial or intro is
            // active, and SharedInIntro accepts the item.
            if (!SharedInIntro(item)) return;

            byte[] serialized;
            // The whole item is serialized in Odin's binary format, so the client rebuilds it with
            // its count. A failure is logged and nothing is sent.
            try { serialized = SerializationUtility.SerializeValue(item, DataFormat.Binary); }
            catch (Exception ex) { CoopLog.Warn($"Couldn't send the tutorial item {item.id}: {ex.Message}"); return; }

            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                byte op = OpItem; w.WriteValueSafe(ref op);
                // 1 means the script gave the item and 0 means it took it; the client adds or
                // removes to match.
                byte direction = (byte)(add ? 1 : 0); w.WriteValueSafe(ref direction);
                CoopMessages.WriteBytes(ref w, serialized);
                CoopMessages.SendToReadyClients("GK2Coop.Tutorial", w, NetworkDelivery.ReliableSequenced);
            }
            ItemsShared++;
            CoopLog.Info($"Tutorial: the story {(add ? "gave" : "took")} {item.id} x{item.Count}; partners {(add ? "get" : "lose")} theirs too.");
        }

        // ---- client side ----------------------------------------------------------------------

        public static void OnTutorial(ulong sender, FastBufferReader reader)
        {
            // The op byte is read before the role check, and a host ignores the rest of the
            // message.
            reader.ReadValueSafe(out byte op);
            if (CoopSession.Role != CoopRole.Client) return;
            switch (op)
            {
                case OpMode:
                {
                    reader.ReadValueSafe(out byte active);
                    reader.ReadValueSafe(out int n);
                    var excluded = new List<string>();
                    // Reads the list as SendMode wrote it: a count, then that many strings.
                    for (int i = 0; i < n; i++) excluded.Add(CoopMessages.ReadString(ref reader));
                    // hostTutorial is updated even outside the world, but the player's data
                    // changes only once the player is in it.
                    hostTutorial = active != 0;
                    var data = MainGame.PlayerData;
                    if (data != null && CoopSession.ClientInWorld)
                    {
                        // Copying both values makes the client's own tutorial restrictions follow
                        // the host's.
                        data.isInTutorialMode = hostTutorial;
                        data.tutorialModeExcludedList = excluded;
                        CoopLog.Debug($"Tutorial mode {(hostTutorial ? "on" : "off")}, {excluded.Count} objects allowed.");
                    }
                    break;
                }
                case OpPage:
                {
                    var page = CoopMessages.ReadString(ref reader);
                    // A page that arrives while the client is outside the world is dropped, not
                    // held.
                    if (CoopSession.ClientInWorld)
                        try
                        {
                            // Opening the window here runs MirrorTutorialWindow too, but
                            // OnHostPage returns at once on a client, so the page isn't echoed.
                            LazyUI.GetWindow<UITutorialWindow>()?.Open(new UITutorialWindowData(page, null));
                            CoopLog.Info($"Showing the host's tutorial page '{page}'.");
                        }
                        catch (Exception ex) { CoopLog.Warn($"Couldn't show tutorial page '{page}': {ex.Message}"); }
                    break;
                }
                case OpTools:
                    // OnTools reads the rest of the message itself.
                    StarterTools.OnTools(ref reader);
                    break;
                case OpItem:
                {
                    reader.ReadValueSafe(out byte direction);
                    // If the deserialized item is null, or the client isn't in the world, the
                    // message changes nothing.
                    var item = SafeOdin.Deserialize<Item>(CoopMessages.ReadBytes(ref reader));
                    var data = MainGame.PlayerData;
                    if (item != null && data != null && CoopSession.ClientInWorld)
                    {
                        // A gift goes through GiveToMe so that a second equippable of a kind is
                        // refused. A take removes by id and count from the main inventory.
                        if (direction != 0) GiveToMe(item);
                        else data.inventory.RemoveItemById(item.id, item.Count);
                        CoopLog.Info($"Tutorial item {item.id} x{item.Count} {(direction != 0 ? "added to" : "taken from")} our inventory.");
                    }
                    break;
                }
            }
        }

        /// <summary>Hands a host-granted story item to us WITHOUT the AddItems window.</summary>
        public static void GiveToMe(Item item)
        {
            var data = MainGame.PlayerData;
            if (item == null || item.IsEmpty || data?.inventory == null) return;
            // If an equippable item's kind is already carried, in the toolbelt, the inventory or
            // the bags, the gift is refused. The kind is still marked as had, so StarterTools
            // won't hand one out later.
            if (item.Definition != null && item.Definition.CanItemBeEquipped() && StarterTools.Has(data, item.Definition.type))
            {
                // already carrying one of this kind: keep it and don't take a second one
                CoopLog.Info($"Already have a {item.Definition.type}: not taking another {item.id}.");
                StarterTools.MarkHad(data, item.Definition.type);
                return;
            }
            // From here on this kind counts as had.
            if (item.Definition != null) StarterTools.MarkHad(data, item.Definition.type);
            // An empty toolbelt slot of the item's type takes it directly; otherwise it goes to
            // the inventory.
            if (EquipIfFree(data, item))
            {
                ShowPickup(new List<Item> { item });
                return;
            }
            // The id and count are copied before the add. The pop-up shows leftIn when that list
            // has entries, and this copy otherwise.
            var added = new Item(item.id, item.Count);
            data.inventory.AddItemToInventory(item, out var leftIn);
            ShowPickup((leftIn != null && leftIn.Count > 0) ? leftIn : new List<Item> { added });
        }

        /// <summary>A partner already carrying an equippable intro item of this kind doesn't pick
        /// up another one.</summary>
        public static bool PartnerSkipsPickup(Item item)
        {
            // Any exception counts as no skip, so the pickup goes ahead.
            try
            {
                var data = MainGame.PlayerData;
                return CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && data != null && Active
                    && SharedInIntro(item) && item.Definition.CanItemBeEquipped()
                    && StarterTools.Has(data, item.Definition.type);
            }
            catch { return false; }
        }

        /// <summary>
        /// A tool the way a same-type toolbelt slot wants it, if that slot is empty: going through the
        /// inventory would instead stack another one with the one already there.
        /// </summary>
        public static bool EquipIfFree(PlayerData data, Item item)
        {
            try
            {
                var def = item.Definition;
                if (def == null || !def.CanItemBeEquipped()) return false;
                var taken = data.toolBeltInventory.Data.GetItemByType(def.type);
                // A slot holding an empty item or the id "empty" counts as free. A real item there
                // returns false, and the caller uses the inventory instead.
                if (taken != null && !taken.IsEmpty && taken.id != "empty") return false;
                return data.toolBeltInventory.AddItemToInventory(item, null);
            }
            catch { return false; }
        }

        public static void ShowPickup(List<Item> items)
        {
            var data = MainGame.PlayerData;
            // Null and empty items are dropped first; if none are left, no pop-up is shown.
            items = items?.Where(i => i != null && !i.IsEmpty).ToList();
            if (data == null || items == null || items.Count == 0) return;
            try
            {
                // the same pop-up a player gets from collecting a drop themselves
                (DropCollectedField?.GetValue(data) as Action<List<Item>>)?.Invoke(items);
            }
            catch (Exception ex)
            {
                CoopLog.Debug($"Couldn't show the pop-up for {items[0]?.id}: {ex.Message}");
                // If raising the event throws, a feed line naming only the first item is shown
                // instead.
                CoopRunner.Feed($"Got {Name(items[0]?.id)}.", 5f);
            }
        }

        private static string Name(string id)
        {
            try
            {
                var n = LLBase.L(id);
                // Falls back to the raw id when LLBase.L returns nothing or returns the id
                // unchanged, and also when it throws.
                return string.IsNullOrEmpty(n) || n == id ? id : n;
            }
            catch { return id; }
        }

        /// <summary>
        /// One-line status text, for example "tutorial=True itemsShared=3".
        /// </summary>
        public static string Describe() => $"tutorial={Active} itemsShared={ItemsShared}";
    }

    /// <summary>Mirrors the host's tutorial pages to the clients.</summary>
    [HarmonyPatch(typeof(UITutorialWindow), "Open", new Type[] { typeof(UITutorialWindowData) })]
    internal static class MirrorTutorialWindow
    {
        static void Postfix(UITutorialWindowData data)
        {
            // Runs after every opening of the window. OnHostPage acts only on a host with ready
            // partners, and a failure is logged instead of reaching the game.
            try { TutorialSync.OnHostPage(data); }
            catch (Exception ex) { CoopLog.Debug($"Couldn't mirror a tutorial page: {ex.Message}"); }
        }
    }

    /// <summary>
    /// The host's first item of each starter kind is mirrored: partners that never had one of that
    /// kind get their own first-tier copy.
    /// </summary>
    internal static class StarterTools
    {
        /// <summary>
        /// Uses the same message name and op table as TutorialSync.
        /// </summary>
        private const byte Op = TutorialSync.OpTools;
        /// <summary>The starter kinds that are shared.</summary>
        private static readonly ItemType[] Kinds = { ItemType.BaseballBat, ItemType.Gun, ItemType.Shield, ItemType.Coat };
        /// <summary>Host's first item of each kind.</summary>
        private static readonly Dictionary<ItemType, string> hostHad = new Dictionary<ItemType, string>();
        /// <summary>
        /// False until the host's first poll. That poll records what the host already carries
        /// without sending it, so Tick announces only the kinds gained later.
        /// </summary>
        private static bool seeded;
        /// <summary>
        /// nextPoll paces the host's scan every second; nextMark paces the client's marking every
        /// two seconds.
        /// </summary>
        private static float nextPoll, nextMark;
        private const float PollInterval = 1f;

        public static void Reset()
        {
            hostHad.Clear();
            seeded = false;
            nextPoll = 0f;
            nextMark = 0f;
            pending.Clear();
        }

        /// <summary>Any object of a starter kind.</summary>
        public static bool IsStarterKind(Item item)
        {
            // A definition that throws counts as not a starter kind.
            try { return Array.IndexOf(Kinds, item?.Definition?.type ?? 0) >= 0; }
            catch { return false; }
        }

        /// <summary>Depth-first search of a container: carried, or a bag's content (up to three
        /// levels deep) all count as "having" one.</summary>
        public static Item FindIn(Item container, ItemType kind, int depth = 0)
        {
            var list = container?.Inventory;
            // The container itself is depth 0 and each nested bag adds one, so bags nested up to
            // three deep are searched and deeper ones are not.
            if (list == null || depth > 3) return null;
            // Direct items are checked before any bag is opened, so an item carried directly is
            // found first. The id "empty" never matches.
            foreach (var i in list)
                if (i != null && !i.IsEmpty && i.id != "empty" && i.Definition != null && i.Definition.type == kind) return i;
            foreach (var i in list)
                if (i != null && i.IsBag)
                {
                    var deeper = FindIn(i, kind, depth + 1);
                    if (deeper != null) return deeper;
                }
            return null;
        }

        /// <summary>Looks into the toolbelt, then the carried inventory and the bags in it.</summary>
        private static Item Find(PlayerData data, ItemType kind)
        {
            // The toolbelt is searched first, so an equipped item wins. A missing inventory counts
            // as empty.
            return FindIn(data.toolBeltInventory?.Data, kind) ?? FindIn(data.inventory?.Data, kind);
        }

        public static bool Has(PlayerData data, ItemType kind) => data != null && Find(data, kind) != null;

        // remembered in the save, so a kind the player once had isn't handed out again
        private static string Marker(ItemType kind) => "gk2coop_had_" + kind.ToString().ToLowerInvariant();

        public static void MarkHad(PlayerData data, ItemType kind)
        {
            // Only a client writes the marker, and only for the four shared kinds. It is stored as
            // 1 and read back as had when above 0.5.
            if (data == null || CoopSession.Role != CoopRole.Client || Array.IndexOf(Kinds, kind) < 0) return;
            if (HadBefore(data, kind)) return;
            data.SetResWithoutSystemsCheck(Marker(kind), 1f);
        }

        private static bool HadBefore(PlayerData data, ItemType kind)
            => data.GetRes(Marker(kind), 0f) > 0.5f;

        public static void Tick()
        {
            if (CoopSession.Role == CoopRole.Client)
            {
                var data = MainGame.PlayerData;
                if (!CoopSession.ClientInWorld || data == null) return;
                // Tools received before the client entered the world are applied on its first tick
                // there. The list is copied and cleared first, so Apply works on a snapshot.
                if (pending.Count > 0) { var held = pending.ToList(); pending.Clear(); Apply(held); }
                // "had one before" is recorded by seeing one on the player
                if (Time.unscaledTime >= nextMark)
                {
                    // Every two seconds, each starter kind the player carries is marked as had,
                    // however it was obtained, so it blocks a later hand-out.
                    nextMark = Time.unscaledTime + 2f;
                    foreach (var kind in Kinds)
                        if (Has(data, kind)) MarkHad(data, kind);
                }
                return;
            }
            if (CoopSession.Role != CoopRole.Host || !CoopSession.IsInGame) return;
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + PollInterval;
            var host = MainGame.PlayerData;
            if (host == null) return;
            var firsts = new List<KeyValuePair<ItemType, string>>();
            foreach (var kind in Kinds)
            {
                var found = Find(host, kind);
                // Only the first item found of each kind is kept. A kind already recorded is never
                // announced again, even if the host later carries a different item of it.
                if (found == null || hostHad.ContainsKey(kind)) continue;
                hostHad[kind] = found.id;
                // On the first poll only hostHad is filled. For example, a bat carried at load is
                // never announced, but a gun found later is.
                if (seeded) firsts.Add(new KeyValuePair<ItemType, string>(kind, found.id));
            }
            seeded = true;
            // Without a ready partner, the firsts are still recorded and so never sent by Tick. A
            // partner joining later gets the host's current kinds from OnClientReady.
            if (firsts.Count > 0 && CoopSession.HasReadyClients)
            {
                Send(firsts, null);
                CoopLog.Info($"Our first {string.Join(", ", firsts.Select(t => t.Value))}: partners without one get theirs.");
            }
        }

        public static void OnClientReady(ulong clientId)
        {
            var data = MainGame.PlayerData;
            if (data == null) return;
            var have = new List<KeyValuePair<ItemType, string>>();
            foreach (var kind in Kinds)
            {
                var found = Find(data, kind);
                if (found != null) have.Add(new KeyValuePair<ItemType, string>(kind, found.id));
            }
            // Sends every starter kind the host carries right now to this client, not only the
            // kinds recorded in hostHad.
            if (have.Count > 0) Send(have, clientId);
        }

        private static void Send(List<KeyValuePair<ItemType, string>> tools, ulong? onlyTo)
        {
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                byte op = Op; w.WriteValueSafe(ref op);
                int n = tools.Count; w.WriteValueSafe(ref n);
                // After the op byte come a count, then for each entry the kind as an int and the
                // item id; OnTools reads them in this order.
                foreach (var t in tools) { var kind = (int)t.Key; w.WriteValueSafe(ref kind); CoopMessages.WriteString(ref w, t.Value); }
                if (onlyTo.HasValue)
                    CoopMessages.SendTo("GK2Coop.Tutorial", onlyTo.Value, w, NetworkDelivery.ReliableSequenced);
                else
                    CoopMessages.SendToReadyClients("GK2Coop.Tutorial", w, NetworkDelivery.ReliableSequenced);
            }
        }

        public static void OnTools(ref FastBufferReader reader)
        {
            // All entries are read before the role check; a host then discards them.
            reader.ReadValueSafe(out int n);
            var tools = new List<KeyValuePair<ItemType, string>>();
            for (int i = 0; i < n; i++)
            {
                reader.ReadValueSafe(out int kind);
                tools.Add(new KeyValuePair<ItemType, string>((ItemType)kind, CoopMessages.ReadString(ref reader)));
            }
            if (CoopSession.Role != CoopRole.Client) return;
            if (!CoopSession.ClientInWorld || MainGame.PlayerData == null) // too early: held until we're in the world
            {
                // Messages that arrive before the world are added to the pending list. A repeated
                // kind does no harm, because Apply skips a kind once it is carried or marked.
                pending.AddRange(tools);
                return;
            }
            Apply(tools);
        }

        /// <summary>
        /// The first tier of the same item: an id ending in "_N" becomes "_0" if that exists,
        /// otherwise the id itself if it exists.
        /// </summary>
        private static Item FirstTier(string id)
        {
            // For example, "bat_2" tries "bat_0" and uses it if that id has a definition. "bat_0",
            // or an id without a trailing number, tries the id itself.
            var m = Regex.Match(id ?? "", @"^(.*_)(\d+)$");
            if (m.Success && m.Groups[2].Value != "0")
            {
                var t0 = new Item(m.Groups[1].Value + "0", 1);
                if (t0.Definition != null) return t0;
            }
            var same = new Item(id, 1);
            return same.Definition != null ? same : null;
        }

        private static void Apply(List<KeyValuePair<ItemType, string>> tools)
        {
            var data = MainGame.PlayerData;
            var given = new List<Item>();
            foreach (var t in tools)
            {
                if (string.IsNullOrEmpty(t.Value)) continue;
                // A kind already carried is only marked, and nothing is given.
                if (Has(data, t.Key)) { MarkHad(data, t.Key); continue; }
                if (HadBefore(data, t.Key))
                {
                    // had one before and doesn't any more: they dropped or sold it — don't hand one back
                    CoopLog.Info($"The host has a {t.Key}; we had one before (not on us now): not getting another.");
                    continue;
                }
                try
                {
                    var toTier = FirstTier(t.Value);
                    if (toTier == null) continue;
                    var added = new Item(toTier.id, toTier.Count);
                    // into a free toolbelt slot first, then the inventory, else dropped at our feet
                    if (!TutorialSync.EquipIfFree(data, toTier) && !data.inventory.AddItemToInventory(toTier))
                        MainGame.Instance.dropSystem.DropItem(toTier, data.currentGameSceneId,
                            MainGame.PlayerController.PhysicalBody.transform.position);
                    // Counted as given even when it went to the ground; the kind is marked so it
                    // is not handed out again.
                    given.Add(added);
                    MarkHad(data, t.Key);
                    CoopLog.Info($"The host has a {t.Key} ({t.Value}) and we had none: got ours ({added.id}).");
                }
                catch (Exception ex) { CoopLog.Warn($"Couldn't get our own {t.Value}: {ex.Message}"); }
            }
            // Shows one pop-up for everything given in this batch; an empty list shows nothing.
            TutorialSync.ShowPickup(given);
        }

        /// <summary>
        /// Holds starter kinds received before the client was in the world; Tick applies them.
        /// </summary>
        private static readonly List<KeyValuePair<ItemType, string>> pending = new List<KeyValuePair<ItemType, string>>();
    }

    /// <summary>
    /// `Flow_AddItem` is what the story script uses to give or take items; during the tutorial the
    /// host's version is mirrored to the partners.
    /// </summary>
    [HarmonyPatch(typeof(GK2.FlowCanvasNodes.Flow_AddItem), "ChangeGameRes")]
    internal static class ShareTutorialItems
    {
        /// <summary>
        /// These read the node's item, itemId and itemCount inputs: a whole item or an id with a
        /// count, depending on instanceAsInput.
        /// </summary>
        private static readonly AccessTools.FieldRef<GK2.FlowCanvasNodes.Flow_AddItem, FlowCanvas.ValueInput<Item>> ItemField =
            AccessTools.FieldRefAccess<GK2.FlowCanvasNodes.Flow_AddItem, FlowCanvas.ValueInput<Item>>("item");
        private static readonly AccessTools.FieldRef<GK2.FlowCanvasNodes.Flow_AddItem, FlowCanvas.ValueInput<string>> IdField =
            AccessTools.FieldRefAccess<GK2.FlowCanvasNodes.Flow_AddItem, FlowCanvas.ValueInput<string>>("itemId");
        private static readonly AccessTools.FieldRef<GK2.FlowCanvasNodes.Flow_AddItem, FlowCanvas.ValueInput<int>> CountField =
            AccessTools.FieldRefAccess<GK2.FlowCanvasNodes.Flow_AddItem, FlowCanvas.ValueInput<int>>("itemCount");

        static void Prefix(GK2.FlowCanvasNodes.Flow_AddItem __instance)
        {
            try
            {
                // Acts only for a node that gives to the player, only while the tutorial or intro
                // is active, and only on the host.
                if (!__instance.addToPlayer || !TutorialSync.Active || CoopSession.Role != CoopRole.Host) return;
                // An id-based node yields a fresh Item. A missing count input gives a count of 1.
                var item = __instance.instanceAsInput
                    ? ItemField.Invoke(__instance)?.value
                    : new Item(IdField.Invoke(__instance)?.value, CountField.Invoke(__instance)?.value ?? 1);
                if (item == null) return;
                // the node's own instance may keep changing between givings: send a copy, and the
                // give/take direction of the original
                TutorialSync.OnHostScriptItem(__instance.instanceAsInput ? SerializationUtility.CreateCopy(item) as Item : item,
                    __instance.giveType == GK2.FlowCanvasNodes.Flow_AddItem.ItemGiveType.GiveToPlayer);
            }
            catch (Exception ex) { CoopLog.Debug($"Couldn't share a tutorial item: {ex.Message}"); }
        }
    }
}
