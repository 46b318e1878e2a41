/*
 * Decides which game script expressions the partner's game runs itself and which the host's game
 * runs instead. Harmony prefixes on LazyExpression evaluation ask ItemScripts about each
 * expression while an item use, pickup, trade or build is open. Expressions whose text names a
 * shared-world call (PartnerReplay matches call names with regexes) are skipped and queued, and
 * the story values any inspected script sets are recorded as they were before it ran. When the
 * outermost open action ends, the value differences and then the queued calls are sent to the host
 * as messages tagged by an op byte. At the host, OnItemScripts puts the partner's PlayerData in as
 * MainGame.PlayerData, backed by the host's own resources, runs each call, and restores the host's
 * data in a finally block.
 */
using HarmonyLib;
using LazyBearTechnology;
using Sirenix.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    // Which script calls change the shared world (and so belong to the host's game), found by the calls' names.
    internal static class PartnerReplay
    {
        /// <summary>
        /// Exact-name lookup with the default string comparer, so the match is ordinal and
        /// case-sensitive. A name found neither here nor by the prefixes below counts as local.
        /// </summary>
        static readonly HashSet<string> SharedWorldCalls = new HashSet<string>
        {
            "SpawnWgo", "SpawnWgoOnGDPoint", "ReplaceWgoByIds", "ChangeWgo", "DestroyWgoData", "AddWgoPart",
            "RemoveWgoPart", "RemoveAllWgoParts", "SetWgoPartStateAll", "SetWgoVariation", "SetWgoInteractionState",
            "SetWgoGameResInt", "AddInteractionEvent", "RemoveInteractionEvent", "AddItemToWgoInv", "DropItem",
            "DropItemByGroup", "DropBurialRewards", "DropHappiness", "GSRun", "GSFireEvent", "WGOFireEvent",
            "FireEventOnWgo", "CreateTownBuilding", "DestroySignboard", "RepairTownCluster", "StartCraft",
            "StartCraftOnWgo", "Spawn_FightingLvl", "Despawn_FightingLvl", "SetStage_FightingLvl",
            "Replace_To_Broken_Barricade", "AddMoneyToVendor", "LvlUpVendor", "ResetVendors", "ClearTownPalettes",
            "AddOrderSlot", "StartQuest", "StartQuestDemoDependent", "AwaitQuest", "AwaitQuestDemoDependent",
            "CompleteQuest", "CompleteQuestDemoDependent", "CancelQuest", "SetWeatherState", "ResetWeatherState",
            "SetWeatherComponent", "AddRep", "SetRep", "AddRepWGO", "SetRepWGO", "AddWorldPar", "DecWorldPar",
            "MultiplyWorldPar", "DivideWorldPar", "SetWorldPar", "AddTownQuality", "WZAddAdditionalQuality",
            "AddCustomRectToWZ", "RemoveCustomRectFromWZ", "AddWGOPar", "DecWGOPar", "MultiplyWGOPar", "DivideWGOPar",
            "SetWGOPar", "SetWGOParByTag", "SetResWgo", "AddPerkToWgoByTag", "RemovePerkFromWgoByTag",
            "AddPerkWgoSelf", "RemovePerkWgoSelf", "RemoveAllPerksWgoSelf", "LazyExpressionOnWgo",
            "TryPlacePlantOrder", "TryPlaceGatherOrder", "Spawning", "SetRandomSpawnWgoStages", "SetRandomVariation",
            "AddItemToCrowNest"
        };
        /// <summary>
        /// Matched with an ordinal StartsWith, so for example "NPCSim_" covers every call name that
        /// begins with it.
        /// </summary>
        static readonly string[] SharedWorldPrefixes =
            { "SpawnConveyorWgo", "SetWgoHiddenState", "RepairHouses", "NPCSim_", "EnableGDPoint", "DisableGDPoint" };
        /// <summary>
        /// Captures each identifier directly followed by optional whitespace and "(", in text
        /// order, so "A(B())" yields A and then B.
        /// </summary>
        static readonly Regex CallName = new Regex("([A-Za-z_][A-Za-z0-9_]*)\\s*\\(");
        /// <summary>
        /// \G pins the match to the start offset given to Match, so it succeeds only when "(" and a
        /// quoted first argument come right there; group 1 is the text inside the quotes.
        /// </summary>
        static readonly Regex ScriptTarget = new Regex("\\G\\s*\\(\\s*\"([^\"]*)\"");
        // Calls about what the player carries overhead.
        static readonly HashSet<string> CarryCalls = new HashSet<string>
            { "InsertOvrhdItem", "InsertOvrhdItemWithSkulls", "TakeOvrhdItem", "TakeOvrhdItemByGroup" };
        /// <summary>
        /// A GSFireEvent or GSRun whose first argument is a string literal starting with "Event_".
        /// </summary>
        static readonly Regex StoryStart = new Regex("(GSFireEvent|GSRun)\\s*\\(\\s*\"Event_");
        /// <summary>
        /// \b stops matches inside longer names such as "MyTeleportTo(". "TeleportToGD(" still
        /// matches through the second alternative after the first fails on the "G".
        /// </summary>
        static readonly Regex Teleport = new Regex("\\b(TeleportTo|TeleportToGD)\\s*\\(");

        // A game script run by name that only touches this computer (music, zone scripts).
        static bool LocalScript(string expression, Match call)
        {
            // call.Index is where the name starts, so adding the name's length puts the offset
            // right after the name. For "GSRun(\"Music\")" the offset is 5, ScriptTarget reads
            // "(\"Music\"" and the name is "Music". A first argument that isn't a string literal
            // gives false, so the call counts as shared.
            var target = ScriptTarget.Match(expression, call.Index + call.Groups[1].Length);
            if (!target.Success) return false;
            var name = target.Groups[1].Value;
            // Exact, case-sensitive comparisons: "Music", or any name starting with "GDZone_".
            return name == "Music" || name.StartsWith("GDZone_", StringComparison.Ordinal);
        }

        // The first call in the expression that changes the shared world, or null.
        public static string SharedWorldCall(string expression)
        {
            // Null is read as empty, which gives no matches and so null. The first qualifying
            // match in text order wins. A local GSRun is skipped and scanning goes on, so
            // "GSRun(\"Music\"); SpawnWgo(...)" returns "SpawnWgo".
            foreach (Match match in CallName.Matches(expression ?? ""))
            {
                var name = match.Groups[1].Value;
                // Only these two calls are checked for a local target; other calls are judged by
                // name alone.
                if ((name == "GSFireEvent" || name == "GSRun") && LocalScript(expression, match)) continue;
                if (SharedWorldCalls.Contains(name)) return name;
                foreach (var prefix in SharedWorldPrefixes)
                    if (name.StartsWith(prefix, StringComparison.Ordinal)) return name;
            }
            return null;
        }

        // The first call in these expressions that belongs to the host: a shared-world change or a carry call.
        public static string HostCallIn(List<LazyExpression> expressions)
        {
            // Expressions are checked in list order. Within one expression the shared-world check
            // comes first, so a shared call is returned even when a carry call appears earlier in
            // its text.
            if (expressions == null) return null;
            foreach (var expression in expressions)
            {
                // A null expression is read as empty text and matches nothing.
                var raw = expression?.GetRawExpressionString() ?? "";
                var shared = SharedWorldCall(raw);
                if (shared != null) return shared;
                foreach (Match match in CallName.Matches(raw))
                    if (CarryCalls.Contains(match.Groups[1].Value)) return match.Groups[1].Value;
            }
            return null;
        }

        /// <summary>
        /// True when any non-null expression in the list starts a story event; false for a null
        /// list.
        /// </summary>
        public static bool StartsStory(List<LazyExpression> expressions)
        {
            return expressions != null
                && expressions.Any(e => e != null && StoryStart.IsMatch(e.GetRawExpressionString() ?? ""));
        }

        public static bool StartsStory(string expression)
        {
            return StoryStart.IsMatch(expression ?? "");
        }

        /// <summary>
        /// True when any non-null expression contains TeleportTo( or TeleportToGD(.
        /// </summary>
        public static bool MovesPlayer(List<LazyExpression> expressions)
        {
            return expressions != null
                && expressions.Any(e => e != null && Teleport.IsMatch(e.GetRawExpressionString() ?? ""));
        }

        // The expressions without the ones that change the shared world; the same list when there are none.
        public static List<LazyExpression> WithoutSharedWorld(List<LazyExpression> expressions, string what)
        {
            // A null or empty list is returned as the same reference.
            if (expressions == null || expressions.Count == 0) return expressions;
            // kept stays null until the first shared-world expression appears, so a list with none
            // comes back unchanged and nothing new is allocated.
            List<LazyExpression> kept = null;
            for (var i = 0; i < expressions.Count; i++)
            {
                var expression = expressions[i];
                var raw = expression?.GetRawExpressionString() ?? "";
                var shared = SharedWorldCall(raw);
                if (shared == null)
                {
                    kept?.Add(expression);
                    continue;
                }
                // At the first hit at index i, the i earlier expressions are all kept ones, so
                // they are copied, and later non-shared ones are appended at 114. For [a, S, b]
                // this gives [a, b]. Null entries read as empty text and are kept.
                if (kept == null) kept = new List<LazyExpression>(expressions.GetRange(0, i));
                // Each dropped expression is logged with the caller's label and the call name that
                // caused it.
                CoopLog.Info(what + ": left '" + raw + "' to the host's game (" + shared + " changes the shared world).");
            }
            return kept ?? expressions;
        }
    }

    // While the partner plays, the script calls of its items, pickups, trades and builds that change the shared
    // world are not run here but sent to the host's game, which runs them. Story values they changed here are sent
    // to the host as differences.
    internal static class ItemScripts
    {
        /// <summary>
        /// Reference to PlayerData's private overheadItems list; the host uses it to give the
        /// partner's PlayerData its carried items.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerData, System.Collections.Generic.List<Item>> OverheadField
            = AccessTools.FieldRefAccess<PlayerData, System.Collections.Generic.List<Item>>("overheadItems");
        /// <summary>
        /// Setter of the static MainGame.PlayerData property, which is why it is invoked with a
        /// null target.
        /// </summary>
        static readonly MethodInfo PlayerDataSetter = AccessTools.PropertySetter(typeof(MainGame), "PlayerData");
        /// <summary>
        /// Can be null if the method isn't found; its use at 448 is guarded with ?.
        /// </summary>
        static readonly MethodInfo RefreshOverheadMethod = AccessTools.Method(typeof(PlayerData), "RefreshOverheadVisuals");
        public static readonly AccessTools.FieldRef<PlayerData, GameRes> ResField
            = AccessTools.FieldRefAccess<PlayerData, GameRes>("res");

        /// <summary>
        /// Nesting count of Begin calls made while ClientActive held. Only the outermost Begin sets
        /// the state below, and only the End that brings it back to 0 sends anything.
        /// </summary>
        static int depth;
        /// <summary>
        /// Label of the outermost action, used in messages and logs.
        /// </summary>
        static string context;
        /// <summary>
        /// When false, shared calls that start a story event are dropped rather than queued.
        /// </summary>
        static bool allowStory;
        /// <summary>
        /// When false, every shared call is dropped, and story values go untracked because
        /// storyBefore stays null.
        /// </summary>
        static bool toHost;
        /// <summary>
        /// When non-null, only expressions in this set are inspected and all others run here as
        /// usual; set by BeginBuild.
        /// </summary>
        static HashSet<LazyExpression> onlyThese;
        /// <summary>
        /// Calls queued for the host; End sends and clears them.
        /// </summary>
        static readonly List<Call> forHost = new List<Call>();
        // The story values a script changed, as they were before it changed them.
        static Dictionary<string, float> storyBefore;

        /// <summary>
        /// The first byte of each message on the "GK2Coop.ItemScripts" channel; the host uses it to
        /// choose between running calls and applying story differences.
        /// </summary>
        const byte OpRun = 1, OpStoryValues = 2;
        /// <summary>
        /// Call.Kind: how the host evaluates the call, with the item, with nothing, or with the
        /// object's data.
        /// </summary>
        const byte OnItem = 0, OnNothing = 1, OnObject = 2;

        /// <summary>
        /// Counts messages sent, one per call batch and one per story batch, not individual calls.
        /// </summary>
        public static int Sent;
        /// <summary>
        /// At the host: counts calls that ran without throwing, plus each story batch that changed
        /// at least one value.
        /// </summary>
        public static int Ran;

        /// <summary>
        /// Item is only serialized for kind OnItem. Wgo, WgoId and Position only matter for
        /// OnObject.
        /// </summary>
        struct Call
        {
            public string Raw;
            public byte Kind;
            public Item Item;
            public string Wgo;       // kind 2: the object's unique id
            public string WgoId;     // kind 2: the object's id, for when the host doesn't have that object
            public Vector3 Position; // kind 2: where the object is
        }

        /// <summary>
        /// allowStory, toHost and onlyThese are left as they are; the next outermost Begin
        /// overwrites them anyway.
        /// </summary>
        public static void Reset()
        {
            depth = 0; context = null; forHost.Clear(); storyBefore = null;
            Sent = 0; Ran = 0;
        }

        /// <summary>
        /// True only when this game is the client, is in the world and the HostRunsWorld setting is
        /// on. Otherwise Begin does nothing and Keep lets every expression run.
        /// </summary>
        static bool ClientActive =>
            CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && Plugin.HostRunsWorld.Value;

        public static void Begin(string what)
        {
            // Story steps go to the host except while TutorialSync.Active; shared calls go to the
            // host.
            Begin(what, !TutorialSync.Active, true);
        }

        // An item the host's intro also shares stays with the intro.
        public static void Begin(string what, Item item)
        {
            // Outside the intro both flags are true. During the intro, story steps are dropped,
            // and an item the intro shares also gets its shared calls dropped. An unshared item
            // still has its shared calls sent.
            Begin(what, !TutorialSync.Active, !TutorialSync.Active || !TutorialSync.SharedInIntro(item));
        }

        public static void Begin(string what, bool storyToHost)
        {
            Begin(what, storyToHost, true);
        }

        // storyToHost is false when story steps are left out instead of sent; sharedToHost is false when the
        // shared-world calls are left out because the host's own copy does them.
        public static void Begin(string what, bool storyToHost, bool sharedToHost)
        {
            // When inactive, depth is not raised, so the matching End finds depth 0 and returns.
            if (!ClientActive) return;
            // Post-increment: a nested Begin only deepens the count and keeps the outer settings.
            // A pickup during an item use is therefore still labelled "Using ...".
            if (depth++ > 0) return;
            context = what;
            allowStory = storyToHost;
            toHost = sharedToHost;
            onlyThese = null;
            forHost.Clear();
            // Story values are tracked only when shared calls are being sent.
            storyBefore = sharedToHost ? new Dictionary<string, float>() : null;
        }

        // Only the scripts run after the object is built are watched.
        public static void BeginBuild(string what, List<LazyExpression> afterBuilding)
        {
            if (!ClientActive) return;
            // Read before Begin raises depth, so only the outermost build sets onlyThese. Begin
            // clears it at depth 0, so it must be set afterwards.
            var first = depth == 0;
            Begin(what);
            // A null list gives an empty set, and then every expression runs here unwatched.
            if (first) onlyThese = new HashSet<LazyExpression>((afterBuilding ?? new List<LazyExpression>()).Where(e => e != null));
        }

        public static void End()
        {
            // An End without a Begin that counted is ignored.
            if (depth == 0) return;
            if (--depth > 0) return;
            // The story differences are sent before the batch of calls.
            SendStoryValues();
            if (forHost.Count > 0 && ClientActive)
            {
                WorldSync.FlushNewObjects();
                using (var writer = CoopMessages.NewWriter())
                {
                    // A using variable is read-only and can't be passed by ref, so the writes go
                    // through the local copy w, and w is what gets sent.
                    var w = writer;
                    // Layout: op, context, count, then for each call its text, kind, item bytes
                    // (empty unless kind OnItem with an item), unique id, id and position.
                    // OnItemScripts reads the fields in this same order.
                    w.WriteValueSafe(OpRun);
                    CoopMessages.WriteString(ref w, context ?? "");
                    w.WriteValueSafe(forHost.Count);
                    foreach (var call in forHost)
                    {
                        CoopMessages.WriteString(ref w, call.Raw);
                        w.WriteValueSafe(call.Kind);
                        // The item is serialized with Odin's binary format.
                        CoopMessages.WriteBytes(ref w, call.Kind == OnItem && call.Item != null
                            ? SerializationUtility.SerializeValue(call.Item, DataFormat.Binary)
                            : new byte[0]);
                        CoopMessages.WriteString(ref w, call.Wgo ?? "");
                        CoopMessages.WriteString(ref w, call.WgoId ?? "");
                        CoopMessages.WriteVector3(ref w, call.Position);
                    }
                    CoopMessages.SendToHost("GK2Coop.ItemScripts", w, NetworkDelivery.ReliableFragmentedSequenced);
                }
                Sent++;
                CoopLog.Info($"{context}: {forHost.Count} script call(s) that change the shared world sent to the host's game: "
                    + string.Join(" | ", forHost.Select(c => c.Raw)) + ".");
            }
            // The queue is cleared even when nothing was sent, for example because ClientActive no
            // longer holds, so those calls are dropped.
            forHost.Clear();
            context = null;
            onlyThese = null;
        }

        static GameRes OurRes()
        {
            var playerData = MainGame.PlayerData;
            // Without PlayerData there are no values to read, and callers skip their work.
            if (playerData == null) return null;
            return ResField(playerData);
        }

        // Remembers the story values a script sets, as they are before it runs.
        static void NoteStoryWrites(string raw)
        {
            // Null means values aren't tracked for this action.
            if (storyBefore == null) return;
            var res = OurRes();
            // Runs for every inspected expression, local or shared, so values set by scripts that
            // run here are tracked too.
            foreach (var name in KnownScripts.ValuesSetBy(raw))
            {
                // !ContainsKey keeps the value from before the first script in this action that
                // set the name. Personal and currency values are never tracked.
                if (res != null && !storyBefore.ContainsKey(name) && !EconomySync.IsPersonal(name) && !EconomySync.IsCurrency(name))
                    storyBefore[name] = res.GetWithoutSystemsCheck(name, 0f);
            }
        }

        static void SendStoryValues()
        {
            var before = storyBefore;
            // Cleared first, so it is null after this call whichever return is taken.
            storyBefore = null;
            var res = OurRes();
            if (before == null || before.Count == 0 || res == null || !ClientActive) return;
            var changes = new List<KeyValuePair<string, float>>();
            foreach (var value in before)
            {
                var now = res.GetWithoutSystemsCheck(value.Key, 0f);
                // Sends now minus before. With before 2 and now 5 it sends +3, and the host adds 3
                // to its own value. Values within Mathf.Approximately of their old value are not
                // sent.
                if (!Mathf.Approximately(now, value.Value))
                    changes.Add(new KeyValuePair<string, float>(value.Key, now - value.Value));
            }
            if (changes.Count == 0) return;
            using (var writer = CoopMessages.NewWriter())
            {
                var w = writer;
                w.WriteValueSafe(OpStoryValues);
                CoopMessages.WriteString(ref w, context ?? "");
                w.WriteValueSafe(changes.Count);
                foreach (var change in changes)
                {
                    CoopMessages.WriteString(ref w, change.Key);
                    var difference = change.Value;
                    w.WriteValueSafe(difference);
                }
                CoopMessages.SendToHost("GK2Coop.ItemScripts", w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            Sent++;
            // The format shows a sign, for example "+3" or "-0.5".
            CoopLog.Info(context + ": story values changed here sent to the host: "
                + string.Join(", ", changes.Select(p => string.Format("{0} {1:+0.##;-0.##}", p.Key, p.Value))) + ".");
        }

        public static bool BeforeEvaluate(LazyExpression expression, Item item)
        {
            // True means the expression is evaluated here as usual.
            return Keep(expression, OnItem, item, null);
        }

        public static bool BeforeEvaluateNothing(LazyExpression expression)
        {
            return Keep(expression, OnNothing, null, null);
        }

        public static bool BeforeEvaluateOn(LazyExpression expression, WgoData wgo)
        {
            return Keep(expression, OnObject, null, wgo);
        }

        // Whether the expression runs here; a shared-world call is kept for the host (or left out) instead.
        static bool Keep(LazyExpression expression, byte kind, Item item, WgoData wgo)
        {
            // && binds tighter than ||, so a non-null onlyThese excludes only the expressions that
            // aren't in it. Outside an action, or when not ClientActive, every expression runs.
            if (depth == 0 || expression == null || !ClientActive || onlyThese != null && !onlyThese.Contains(expression))
                return true;
            var raw = expression.GetRawExpressionString() ?? "";
            // Recorded before the shared check, so tracking covers local scripts as well.
            NoteStoryWrites(raw);
            if (PartnerReplay.SharedWorldCall(raw) == null) return true;
            if (!toHost)
            {
                // With toHost false every shared call is dropped, whatever it is.
                CoopLog.Info(context + ": left out '" + raw + "' (the intro: the host's own copy did it).");
                return false;
            }
            // Only GSFireEvent or GSRun calls on "Event_" names count as story steps here.
            if (!allowStory && PartnerReplay.StartsStory(raw))
            {
                CoopLog.Info(context + ": left out '" + raw + "' (a story step; the host's game does those).");
                return false;
            }
            // Object details are captured now, so the host can still run the call by id and
            // position if the object is gone by then.
            forHost.Add(new Call
            {
                Raw = raw,
                Kind = kind,
                Item = item,
                Wgo = wgo?.UniqueId?.Id,
                WgoId = wgo?.id,
                Position = wgo?.Position ?? Vector3.zero
            });
            // False makes the patch skip evaluation here and return its fixed result.
            return false;
        }

        // At the host: runs the partner's calls with the partner standing in as the player.
        public static void OnItemScripts(ulong sender, FastBufferReader reader)
        {
            // The op is read before the role check; on a game that isn't the host the message is
            // dropped.
            reader.ReadValueSafe(out byte op);
            if (CoopSession.Role != CoopRole.Host) return;
            if (op == OpStoryValues)
            {
                OnStoryValues(sender, reader);
                return;
            }
            // A run message that HostGuard.Within rejects is dropped unread.
            if (op != OpRun || !HostGuard.Within(sender, "scripts", 120, 60f, "asked to run item and building scripts")) return;
            var what = CoopMessages.ReadString(ref reader);
            reader.ReadValueSafe(out int count);
            var calls = new List<Call>();
            for (var i = 0; i < count; i++)
            {
                var raw = CoopMessages.ReadString(ref reader);
                reader.ReadValueSafe(out byte kind);
                // Each call's fields are read whether or not it is accepted, so the next call
                // stays aligned.
                var itemBytes = CoopMessages.ReadBytes(ref reader);
                var wgo = CoopMessages.ReadString(ref reader);
                var wgoId = CoopMessages.ReadString(ref reader);
                var position = CoopMessages.ReadVector3(ref reader);
                Item item = null;
                try
                {
                    // An unreadable item leaves item null, and the call is still kept.
                    item = itemBytes != null && itemBytes.Length != 0 ? SafeOdin.Deserialize<Item>(itemBytes) : null;
                }
                catch (Exception e)
                {
                    CoopLog.Warn("Reading the item for '" + raw + "' failed: " + e.Message);
                }
                // HostGuard.MayRunScript decides call by call which calls join the run list.
                if (HostGuard.MayRunScript(sender, raw, what))
                    calls.Add(new Call { Raw = raw, Kind = kind, Item = item, Wgo = wgo, WgoId = wgoId, Position = position });
            }

            // With no known remote player or controller, partner is null and the calls run under
            // the host's own PlayerData.
            var remote = PlayerSync.Get(sender);
            var label = remote?.Label ?? $"Player {sender}";
            var partner = remote != null && remote.Controller != null ? remote.Controller.PlayerData : null;
            var own = MainGame.PlayerData;
            GameRes partnerRes = null;
            if (partner != null)
            {
                partnerRes = ResField(partner);
                // The partner's PlayerData gets the host's GameRes, so values the calls read and
                // write are the host's; its own is saved and restored at 446.
                ResField(partner) = ResField(own);
                // Position and scene come from the remote player, so the calls act where the
                // partner is.
                partner.position.Value = remote.Target;
                partner.currentGameSceneId = remote.Scene;
                try
                {
                    var carried = remote.CarryBytes != null
                        ? SafeOdin.Deserialize<List<Item>>(remote.CarryBytes) ?? new List<Item>()
                        : new List<Item>();
                    OverheadField(partner) = ZombieStore.AsHostItems(carried);
                }
                catch
                {
                    OverheadField(partner) = new List<Item>();
                }
                // For the rest of the run, MainGame.PlayerData is the partner's data.
                PlayerDataSetter.Invoke(null, new object[] { partner });
            }
            try
            {
                foreach (var call in calls)
                {
                    try
                    {
                        // Each call is parsed again from its text on this side; text that parses
                        // to null is skipped.
                        var expression = LazyExpressionBase.ParseExpression<LazyExpression>(call.Raw);
                        if (expression == null) continue;
                        switch (call.Kind)
                        {
                            case OnNothing:
                                expression.Evaluate();
                                break;
                            case OnObject:
                                // The object is found by its unique id; otherwise a new WgoData is
                                // built from its id, position and the partner's scene (or the
                                // host's).
                                var data = string.IsNullOrEmpty(call.Wgo) ? null : MainGame.WorldData?.GetWgoData(SGuid.Parse(call.Wgo));
                                if (data == null && !string.IsNullOrEmpty(call.WgoId))
                                {
                                    var scene = remote?.Scene ?? own?.currentGameSceneId;
                                    data = new WgoData(call.WgoId, call.Position, scene);
                                    CoopLog.Info($"{label}'s '{call.Raw}' ({what}) is for {call.WgoId}, gone now; running it at its spot {call.Position}.");
                                }
                                if (data == null)
                                {
                                    CoopLog.Warn(label + "'s '" + call.Raw + "' (" + what + ") is for an object that isn't here; skipped.");
                                    continue;
                                }
                                // The bool result is not used.
                                expression.EvaluateBool(data);
                                break;
                            default:
                                expression.Evaluate(call.Item);
                                break;
                        }
                        // Counted only when the call ran without throwing; a failing call is
                        // logged and the loop goes on.
                        Ran++;
                        CoopLog.Info("Ran " + label + "'s '" + call.Raw + "' (" + what + ") here.");
                    }
                    catch (Exception e)
                    {
                        CoopLog.Error("Running " + label + "'s '" + call.Raw + "' (" + what + ") failed", e);
                    }
                }
            }
            finally
            {
                // The finally restores the host's GameRes link and its PlayerData even if the loop
                // exits early.
                if (partner != null)
                {
                    ResField(partner) = partnerRes;
                    PlayerDataSetter.Invoke(null, new object[] { own });
                    // A failed overhead refresh is ignored.
                    try { RefreshOverheadMethod?.Invoke(own, null); }
                    catch { }
                }
            }
        }

        // At the host: applies the story value differences the partner's script made.
        static void OnStoryValues(ulong sender, FastBufferReader reader)
        {
            var what = CoopMessages.ReadString(ref reader);
            reader.ReadValueSafe(out int count);
            var own = MainGame.PlayerData;
            var res = own != null ? ResField(own) : null;
            var label = PlayerSync.Get(sender)?.Label ?? $"Player {sender}";
            var applied = new List<string>();
            // At most 64 entries are read and applied; any beyond that stay unread.
            for (var i = 0; i < count && i < 64; i++)
            {
                var name = CoopMessages.ReadString(ref reader);
                reader.ReadValueSafe(out float difference);
                // Entries are skipped when there is no PlayerData, the name is empty, personal or
                // currency, or HostGuard refuses the change.
                if (res == null || string.IsNullOrEmpty(name) || EconomySync.IsPersonal(name) || EconomySync.IsCurrency(name)
                    || !HostGuard.MayChangeStoryValue(sender, name, difference)) continue;
                var before = res.GetWithoutSystemsCheck(name, 0f);
                try
                {
                    // The difference is added to the host's current value: with the host at 4 and
                    // +3 sent it becomes 7. If SetRes throws, the value is written directly.
                    own.SetRes(name, before + difference);
                }
                catch (Exception e)
                {
                    CoopLog.Debug("SetRes(" + name + ") threw (" + e.Message + "); setting without the game's resource system.");
                    res.SetWithoutSystemsCheck(name, before + difference);
                }
                applied.Add(string.Format("{0} {1:0.##} -> {2:0.##}", name, before, before + difference));
            }
            if (applied.Count > 0)
            {
                Ran++;
                CoopLog.Info(label + "'s " + what + ": story values here " + string.Join(", ", applied) + ".");
            }
        }

        public static string Describe()
        {
            // For example "sent=2 ran=0".
            return $"sent={Sent} ran={Ran}";
        }
    }

    // An expression run with an item.
    [HarmonyPatch(typeof(LazyExpression), "Evaluate", new Type[] { typeof(Item) })]
    static class PartnerItemScriptCalls
    {
        // Returning false skips the game's Evaluate and gives it an empty string.
        static bool Prefix(LazyExpression __instance, Item item, ref string __result)
        {
            if (ItemScripts.BeforeEvaluate(__instance, item)) return true;
            __result = ""; return false;
        }
    }

    // An expression run without an item.
    [HarmonyPatch(typeof(LazyExpression), "Evaluate", new Type[] { })]
    static class PartnerScriptCallsOnNothing
    {
        static bool Prefix(LazyExpression __instance, ref string __result)
        {
            if (ItemScripts.BeforeEvaluateNothing(__instance)) return true;
            __result = ""; return false;
        }
    }

    /// <summary>
    /// A skipped condition evaluates to true.
    /// </summary>
    [HarmonyPatch(typeof(LazyExpression), "EvaluateBool", new Type[] { })]
    static class PartnerBoolScriptCallsOnNothing
    {
        static bool Prefix(LazyExpression __instance, ref bool __result)
        {
            if (ItemScripts.BeforeEvaluateNothing(__instance)) return true;
            __result = true; return false;
        }
    }

    // An expression run on an object's data.
    [HarmonyPatch(typeof(LazyExpression), "EvaluateBool", new Type[] { typeof(WgoData) })]
    static class PartnerScriptCallsOnObjects
    {
        // Skipping an object script also reports true; the call runs later at the host.
        static bool Prefix(LazyExpression __instance, WgoData wgoData, ref bool __result)
        {
            if (ItemScripts.BeforeEvaluateOn(__instance, wgoData)) return true;
            __result = true; return false;
        }
    }

    // Using an item and picking things up run their scripts watched.
    [HarmonyPatch(typeof(PlayerData), "UseItem")]
    static class PartnerItemUse
    {
        /// <summary>
        /// Only the main PlayerData is watched. At the host ClientActive is false, so Begin does
        /// nothing there either.
        /// </summary>
        static void Prefix(PlayerData __instance, Item item)
        { if (ReferenceEquals(__instance, MainGame.PlayerData)) ItemScripts.Begin("Using " + item?.id, item); }
        /// <summary>
        /// A Harmony finalizer runs even when UseItem throws, so depth comes back down.
        /// </summary>
        static void Finalizer(PlayerData __instance)
        { if (ReferenceEquals(__instance, MainGame.PlayerData)) ItemScripts.End(); }
    }

    [HarmonyPatch(typeof(PlayerData), "CollectDrop")]
    static class PartnerItemPickup
    {
        /// <summary>
        /// The label and item come from the drop view's data; null parts give an empty id and a
        /// null item.
        /// </summary>
        static void Prefix(PlayerData __instance, DropView dropView)
        { if (ReferenceEquals(__instance, MainGame.PlayerData)) ItemScripts.Begin("Picking up " + dropView?.Data?.Item?.id, dropView?.Data?.Item); }
        static void Finalizer(PlayerData __instance)
        { if (ReferenceEquals(__instance, MainGame.PlayerData)) ItemScripts.End(); }
    }
    [HarmonyPatch(typeof(PlayerData), "CollectResDrop")]
    static class PartnerResPickup
    {
        /// <summary>
        /// Resource drops are watched the same way as item pickups.
        /// </summary>
        static void Prefix(PlayerData __instance, DropData drop)
        { if (ReferenceEquals(__instance, MainGame.PlayerData)) ItemScripts.Begin("Picking up " + drop?.Item?.id, drop?.Item); }
        static void Finalizer(PlayerData __instance)
        { if (ReferenceEquals(__instance, MainGame.PlayerData)) ItemScripts.End(); }
    }

    // The scripts a trade runs while the deal is accepted.
    [HarmonyPatch(typeof(Trading), "DoAcceptDeal")]
    static class PartnerTradeScripts
    {
        /// <summary>
        /// No instance check here; story steps go to the host unless the intro is active.
        /// </summary>
        static void Prefix() { ItemScripts.Begin("A deal"); }
        static void Finalizer() { ItemScripts.End(); }
    }

    // The scripts a build (or a removal) runs.
    [HarmonyPatch]
    static class PartnerBuildScripts
    {
        /// <summary>
        /// One prefix and one finalizer are applied to the TryDoBuildAction of six pointer types,
        /// including removal.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(WgoBuildPointer), "TryDoBuildAction");
            yield return AccessTools.Method(typeof(UpgradeBuildPointer), "TryDoBuildAction");
            yield return AccessTools.Method(typeof(ConveyorBuildPointer), "TryDoBuildAction");
            yield return AccessTools.Method(typeof(FightingBuildPointer), "TryDoBuildAction");
            yield return AccessTools.Method(typeof(MilitaryBaseBuildPointer), "TryDoBuildAction");
            yield return AccessTools.Method(typeof(RemovePointer), "TryDoBuildAction");
        }

        /// <summary>
        /// Private buildData of a build pointer; its Definition gives the building being placed.
        /// </summary>
        static readonly AccessTools.FieldRef<BuildPointerObject, BuildData> PointerBuildData
            = AccessTools.FieldRefAccess<BuildPointerObject, BuildData>("buildData");
        /// <summary>
        /// A RemovePointer keeps its building in this private field instead.
        /// </summary>
        static readonly AccessTools.FieldRef<RemovePointer, BuildingDef> RemoveBuildingDef
            = AccessTools.FieldRefAccess<RemovePointer, BuildingDef>("currentSelectedBuildingDef");

        static void Prefix(BuildPointerObject __instance)
        {
            try
            {
                BuildingDef bd;
                // A RemovePointer uses its selected building; every other pointer uses its build
                // data's Definition.
                if (__instance is RemovePointer rp) bd = RemoveBuildingDef.Invoke(rp);
                else bd = PointerBuildData.Invoke(__instance)?.Definition;
                // The label falls back to the pointer's type name, and only the building's
                // after-build expressions are watched.
                ItemScripts.BeginBuild("Building " + (bd?.wgoId ?? __instance.GetType().Name), bd?.expressionAfterBuilding);
            }
            catch (Exception e) { CoopLog.Debug("Watching a build's scripts failed: " + e.Message); ItemScripts.BeginBuild("A build", null); }
        }
        /// <summary>
        /// Runs even when the build action throws.
        /// </summary>
        static void Finalizer() { ItemScripts.End(); }
    }
}
