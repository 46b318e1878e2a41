/*
 * Keeps each co-op player's talent levels, talent values and talent-perk effects apart from the
 * host's. On a client, OnPartnerWorld rewrites the world's talent system before it is unpacked:
 * the host's bought levels are swapped for ours, points are recounted, values, talent keys and
 * talent perks are replaced, and any progress from 1.3.0 that gets ahead of the host is queued.
 * Tick then sends that queue once, and after that sends a text snapshot whenever it changes. On
 * the host, OnState keeps each sender's snapshot in partners. ActingPartner decides whose effect
 * is running, from the player data, the craft-owner stack or the craft doer, and TryRes,
 * TryPerkSum and MasteryDelta answer with that partner's numbers. Build lazily caches the talent
 * perk and key sets from the game balance, and most methods do nothing until it succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Unity.Netcode;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// All state is static and spans a session. Reset clears the per-session parts but keeps the
    /// talentPerks and talentKeys cache, since that cache comes only from the game balance.
    /// </summary>
    internal static class OwnTalents
    {
        // Our talent state, sent to the host every couple of seconds when it has changed.
        public const byte OpState = 5;
        /// <summary>
        /// Measured in Time.unscaledTime, so a paused or slowed game still sends at the same pace.
        /// </summary>
        private const float StateInterval = 2f;
        // What our talents are, kept with the world: the text is stored in GameRes key names, in numbered chunks.
        public const string ChunkMarker = "gk2coop_talents|";
        /// <summary>
        /// Each chunk key is the marker, a three-digit index, a '|' and up to 900 characters. A
        /// 2000-character text becomes chunks 000 and 001 of 900 characters each and chunk 002 of
        /// 200.
        /// </summary>
        private const int ChunkLength = 900;

        /// <summary>
        /// The last snapshot sent. Null means nothing has been sent yet, which makes the first send
        /// log at Info.
        /// </summary>
        private static string sentState;
        /// <summary>
        /// The unscaled time at which Tick may next build a snapshot. Zero lets the first tick in a
        /// world send at once.
        /// </summary>
        private static float nextState;

        // The perks talent levels give, and the GameRes keys those perks set: each player has their own.
        private static HashSet<string> talentPerks;
        private static HashSet<string> talentKeys;

        public static void Reset()
        {
            partners.Clear();
            from130.Clear();
            craftOwners.Clear();
            sentState = null;
            nextState = 0f;
        }

        /// <summary>
        /// Without a State for that client, Acting returns null, so the client's effects fall back
        /// to the host's own values.
        /// </summary>
        public static void Forget(ulong clientId) => partners.Remove(clientId);

        /// <summary>
        /// Runs its work once: a non-null talentKeys marks the cache as built. It returns false
        /// while the balance or its level list is missing or empty, and callers then leave the
        /// game's behaviour alone. Zombie perks and levels without a linked perk are skipped.
        /// </summary>
        private static bool Build()
        {
            if (talentKeys != null) return true;
            GameBalance balance = GameBalance.Me;
            if (balance?.talentLevelUpDefs == null || balance.talentLevelUpDefs.Count == 0) return false;
            var perks = new HashSet<string>();
            var keys = new HashSet<string>();
            foreach (var def in balance.talentLevelUpDefs)
            {
                if (def == null || def.isZombiePerk || string.IsNullOrEmpty(def.linkedPerk)) continue;
                perks.Add(def.linkedPerk);
                PerkDef perk = balance.GetDataOrNull<PerkDef>(def.linkedPerk);
                // Keys come from both the set and the add lists of each linked perk. A missing
                // perk or list yields an empty list, so it adds nothing.
                foreach (GameRes res in new[] { perk?.setGameResOnAdd, perk?.addGameResOnAdd })
                    foreach (GameResAtom atom in res?.List ?? new List<GameResAtom>())
                        if (!string.IsNullOrEmpty(atom?.type)) keys.Add(atom.type);
            }
            // Both sets are assigned only after the loop ends, so a half-built cache is never
            // marked as built.
            talentPerks = perks;
            talentKeys = keys;
            CoopLog.Info($"Talents are each player's own: {perks.Count} talent perks, {keys.Count} values they set.");
            return true;
        }

        // The GameRes keys talent perks set: each player has their own values for these.
        public static bool IsTalentKey(string type) => type != null && Build() && talentKeys.Contains(type);

        private static bool IsTalentPerk(string id) => id != null && Build() && talentPerks.Contains(id);

        /// <summary>
        /// A lazy iterator that yields the linked perk of every studied, non-zombie level. The same
        /// perk can appear more than once, so callers use a set or Distinct.
        /// </summary>
        private static IEnumerable<string> StudiedPerks(TalentSystemData data)
        {
            foreach (var t in data?.talentData ?? new List<TalentData>())
                foreach (string id in t?.studiedLevelUps ?? new List<string>())
                {
                    TalentLevelUpDef def = GameBalance.Me.GetDataOrNull<TalentLevelUpDef>(id);
                    if (def != null && !def.isZombiePerk && !string.IsNullOrEmpty(def.linkedPerk)) yield return def.linkedPerk;
                }
        }

        // One line per talent: id, experience, level, points, value, indicator flag, studied levels, inspirations.
        public static string Write(TalentSystemData data)
        {
            if (data?.talentData == null) return null;
            var sb = new StringBuilder();
            foreach (var t in data.talentData.Where(t => t?.id != null))
                sb.Append(t.id).Append('|').Append(t.curExp).Append('|').Append(t.curTalentLevel).Append('|')
                    .Append(t.talentExpPoints).Append('|').Append(t.curTalentValue).Append('|')
                    .Append(t.isInspirationActionIndicatorBlocked ? 1 : 0).Append('|')
                    .Append(string.Join(",", (t.studiedLevelUps ?? new List<string>()).Where(s => !string.IsNullOrEmpty(s)))).Append('|')
                    .Append(string.Join(",", (t.inspirationsProgression ?? new List<InspirationProgressData>()).Where(p => !string.IsNullOrEmpty(p?.id))
                        .Select(p => $"{p.id}:{p.currentValue}:{p.completionGoalValue}")))
                    .Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Unparsable text reads as 0, and the result is clamped to ±1,000,000, so a bad field can
        /// neither throw nor overflow later sums.
        /// </summary>
        private static int Int(string s)
        {
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) return 0;
            return Math.Max(-1000000, Math.Min(1000000, value));
        }

        // Reads a talent system text onto a fresh system. A row that is missing or garbled leaves that talent as it starts.
        public static TalentSystemData Read(string text)
        {
            var data = Fresh();
            foreach (string line in (text ?? "").Split('\n'))
            {
                string[] f = line.Split('|');
                if (f.Length < 8) continue;
                TalentData t = data.talentData.Find(x => x.id == f[0]);
                if (t == null) continue;
                t.curExp = Int(f[1]);
                t.curTalentLevel = Math.Max(1, Int(f[2]));
                t.talentExpPoints = Int(f[3]);
                t.curTalentValue = Int(f[4]);
                t.isInspirationActionIndicatorBlocked = f[5] == "1";
                // Replaces the starting list from Fresh completely. Ids the balance no longer
                // knows are dropped and duplicates are removed.
                t.studiedLevelUps = f[6].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(id => GameBalance.Me.GetDataOrNull<TalentLevelUpDef>(id) != null).Distinct().ToList();
                t.inspirationsProgression = new List<InspirationProgressData>();
                foreach (string entry in f[7].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = entry.Split(':');
                    // An inspiration is kept only if it has exactly three parts and its id is in
                    // the inspiration cache.
                    if (parts.Length == 3 && GameBalance.Me.inspirationLevelsCache != null && GameBalance.Me.inspirationLevelsCache.ContainsKey(parts[0]))
                        t.inspirationsProgression.Add(new InspirationProgressData(parts[0], Int(parts[1]), Int(parts[2])));
                }
            }
            return data;
        }

        /// <summary>
        /// Builds one talent per definition at level 1, with no experience. Every free, non-zombie
        /// level of that talent is studied, and its positive value add is counted.
        /// </summary>
        private static TalentSystemData Fresh()
        {
            var data = new TalentSystemData();
            foreach (TalentDef def in GameBalance.Me.talentDefs)
            {
                if (def == null) continue;
                var t = new TalentData { id = def.id, curExp = 0, curTalentLevel = 1, curTalentValue = 0 };
                foreach (TalentLevelUpDef level in GameBalance.Me.talentLevelUpDefs)
                {
                    if (level == null || level.isZombiePerk || level.talentId != def.id || !level.availableAtStart) continue;
                    // The free first level counts toward the value, as it does on a new game's copy.
                    t.studiedLevelUps.Add(level.id);
                    t.curTalentValue += Math.Max(0, level.talentValueAdd);
                }
                data.talentData.Add(t);
            }
            return data;
        }

        // The text goes into the key names, in chunks numbered with three digits.
        public static void WriteChunks(GameRes res, string text)
        {
            if (res == null || string.IsNullOrEmpty(text)) return;
            // The chunks written before go first, so a changed text leaves none of its old keys behind.
            List<GameResAtom> atoms = res.List;
            List<string> types = res.TypesList;
            for (int i = atoms.Count - 1; i >= 0; i--)
                if (types[i] != null && types[i].StartsWith(ChunkMarker, StringComparison.Ordinal)) { atoms.RemoveAt(i); types.RemoveAt(i); }
            string flat = text.Replace('\n', ';');
            int n = 0;
            for (int i = 0; i < flat.Length; i += ChunkLength, n++)
                res.SetWithoutSystemsCheck(ChunkMarker + n.ToString("D3") + "|" + flat.Substring(i, Math.Min(ChunkLength, flat.Length - i)), 1f);
        }

        /// <summary>
        /// Keeps only keys with more than four characters after the marker: three digits, the '|',
        /// and at least one character of text. It orders them by the three-digit prefix, which
        /// sorts as numbers up to 999, strips those four characters, joins them and turns ';' back
        /// into newlines. It returns null when there is no chunk.
        /// </summary>
        public static string ReadChunks(IEnumerable<GameResAtom> atoms)
        {
            var chunks = (atoms ?? Enumerable.Empty<GameResAtom>())
                .Where(a => a != null && a.type != null && a.type.StartsWith(ChunkMarker, StringComparison.Ordinal) && a.type.Length > ChunkMarker.Length + 4)
                .Select(a => a.type.Substring(ChunkMarker.Length))
                .OrderBy(s => s.Substring(0, 3), StringComparer.Ordinal).Select(s => s.Substring(4)).ToList();
            return chunks.Count == 0 ? null : string.Concat(chunks).Replace(';', '\n');
        }

        /// <summary>
        /// Text from OurText starts with this header. Text without it is treated as kept from
        /// 1.3.0, and OnPartnerWorld then plans PlanFrom130.
        /// </summary>
        public static bool IsSharedFormat(string text) => text != null && text.StartsWith(SharedFormat, StringComparison.Ordinal);
        public const string SharedFormat = "shared|1.3.1";

        // ------------------------------------------------------------------ Applying answers
        private static bool NotBought(string levelId)
        {
            TalentLevelUpDef def = GameBalance.Me.GetDataOrNull<TalentLevelUpDef>(levelId);
            return def == null || def.availableAtStart || def.isZombiePerk;
        }

        /// <summary>
        /// Sums the point price of the bought levels. A free level plus levels priced 2 and 3 gives
        /// 5.
        /// </summary>
        private static int Spent(IEnumerable<string> levelIds)
        {
            int spent = 0;
            foreach (string id in levelIds ?? Enumerable.Empty<string>())
                if (!NotBought(id)) spent += GameBalance.Me.GetDataOrNull<TalentLevelUpDef>(id).talentExpPointsPrice;
            return spent;
        }

        // How many of an inspiration's levels a goal count gets through, starting at the first.
        private static int BoughtLevels(string inspirationId, int goals)
        {
            Dictionary<string, InspirationLevelData> levels = GameBalance.Me.inspirationLevelsCache;
            if (inspirationId == null || levels == null || !levels.TryGetValue(inspirationId, out InspirationLevelData data) || data?.levels == null) return 0;
            int n = 0;
            foreach (InspirationDef d in data.levels)
            {
                if (d == null) break;
                goals -= d.completionGoalValue;
                if (goals < 0) break;
                n++;
            }
            return n;
        }

        // The inspiration progress and levels we had on 1.3.0 ahead of where the host's world has the inspiration: the host's
        // game is told what we got.
        private static readonly List<Earned> from130 = new List<Earned>();

        /// <summary>
        /// Value is an amount of progress for AddToInspiration and a level number for
        /// PurchaseInspiration.
        /// </summary>
        private struct Earned { public ProgressSync.TalentOp Op; public string Id; public int Value; }

        /// <summary>
        /// Compares our inspirations with the world's, and only for talents the world has. Higher
        /// progress is sent as the difference. Levels are bought from one past the world's count up
        /// to ours: a world goal of 10 (1 level) against ours of 35 (2 levels) queues a purchase of
        /// level 2. An inspiration the world lacks counts as 0.
        /// </summary>
        private static void PlanFrom130(TalentSystemData ours, TalentSystemData world)
        {
            from130.Clear();
            Dictionary<string, InspirationLevelData> levels = GameBalance.Me.inspirationLevelsCache;
            int parts = 0, bought = 0;
            foreach (TalentData t in ours.talentData)
            {
                TalentData theirs = world.GetTalentBranch(t.id);
                if (theirs == null) continue;
                foreach (InspirationProgressData p in t.inspirationsProgression ?? new List<InspirationProgressData>())
                {
                    if (p?.id == null || levels == null || !levels.ContainsKey(p.id)) continue;
                    InspirationProgressData there = theirs.inspirationsProgression?.Find(x => x?.id == p.id);
                    int thereValue = there?.currentValue ?? 0;
                    if (p.currentValue > thereValue)
                    {
                        from130.Add(new Earned { Op = ProgressSync.TalentOp.AddToInspiration, Id = p.id, Value = p.currentValue - thereValue });
                        parts++;
                    }
                    int mine = BoughtLevels(p.id, p.completionGoalValue);
                    for (int level = BoughtLevels(p.id, there?.completionGoalValue ?? 0) + 1; level <= mine; level++)
                    {
                        from130.Add(new Earned { Op = ProgressSync.TalentOp.PurchaseInspiration, Id = p.id, Value = level });
                        bought++;
                    }
                }
            }
            if (from130.Count > 0)
                CoopLog.Info($"From 1.3.0: {bought} inspiration level(s) we bought and {parts} inspiration(s) we got further in than the host, " +
                    "for the host's game to make everyone's once we're in.");
        }

        // A player's talent value is what the levels they have studied add, plus what the active perks add through
        // AddTalentValue in their onAdd expressions.
        private static void SetValues(TalentSystemData data, PerkSystemData perks)
        {
            var bonus = new Dictionary<string, int>();
            foreach (PerkData p in perks?.activePerks ?? new List<PerkData>())
            {
                PerkDef def = p?.id == null ? null : GameBalance.Me.GetDataOrNull<PerkDef>(p.id);
                foreach (LazyExpression expr in def?.onAddExpressions ?? new List<LazyExpression>())
                {
                    string raw = expr?.GetRawExpressionString() ?? "";
                    foreach (Match m in TalentValueCall.Matches(raw))
                    {
                        bonus.TryGetValue(m.Groups[1].Value, out int before);
                        bonus[m.Groups[1].Value] = before + Int(m.Groups[2].Value);
                    }
                }
            }
            foreach (var t in data.talentData)
            {
                var values = new List<int>();
                foreach (string lv in t.studiedLevelUps)
                {
                    TalentLevelUpDef level = GameBalance.Me.GetDataOrNull<TalentLevelUpDef>(lv);
                    if (level != null && !level.isZombiePerk && level.talentValueAdd > 0) values.Add(level.talentValueAdd);
                }
                bonus.TryGetValue(t.id, out int buffed);
                // The comparison and log use the unclamped sum; only the stored value is floored.
                if (t.curTalentValue != values.Sum() + buffed)
                    CoopLog.Info($"Our {t.id} value: {t.curTalentValue} -> {values.Sum() + buffed} (levels {values.Sum()}, buffs here {buffed}).");
                t.curTalentValue = Math.Max(0, values.Sum() + buffed);
            }
        }

        // The GameRes values these perks set and add when they are added.
        private static Dictionary<string, float> PerkValues(IEnumerable<string> perks)
        {
            var values = new Dictionary<string, float>();
            foreach (string id in perks.Distinct())
            {
                PerkDef def = GameBalance.Me.GetDataOrNull<PerkDef>(id);
                foreach (GameResAtom a in def?.setGameResOnAdd?.List ?? new List<GameResAtom>())
                    if (!string.IsNullOrEmpty(a?.type)) values[a.type] = a.value;
                foreach (GameResAtom a in def?.addGameResOnAdd?.List ?? new List<GameResAtom>())
                    if (!string.IsNullOrEmpty(a?.type)) { values.TryGetValue(a.type, out float before); values[a.type] = before + a.value; }
            }
            return values;
        }

        // AddTalentValue("talent id", amount) in a perk's expression.
        private static readonly Regex TalentValueCall = new Regex(@"AddTalentValue\(\s*""([^""]+)""\s*,\s*(-?\d+)\s*\)");

        /// <summary>
        /// Where we are going. Runs before the world's own system is unpacked: the levels the host bought are taken out of it
        /// and ours put in, with the points recounted. A player new here gets none of the host's levels and the points to
        /// choose their own; a world from before 1.3.0 keeps the host's levels as we had them. The values talent perks set and
        /// the talent perks themselves are then made ours.
        /// </summary>
        public static void OnPartnerWorld(GameSave save, string ours, bool isNew, GameRes hostRes, GameRes res, GameRes own)
        {
            // Cleared first so that nothing planned for an earlier world is sent here.
            from130.Clear();
            if (save?.talentSystemData == null || !Build()) return;
            try
            {
                TalentSystemData theirs = save.talentSystemData;
                // Null when there is no text of ours, which selects either the new-player case or
                // the pre-1.3.0 case below.
                TalentSystemData mine = string.IsNullOrEmpty(ours) ? null : Read(ours);
                string label = mine == null ? (isNew ? "new here: none of the host's levels, the points to choose our own" : "from before 1.3.0: the host's levels, as we had them")
                    : IsSharedFormat(ours) ? "our own levels" : "our own levels, kept from 1.3.0";

                var dropped = new List<string>();
                foreach (TalentData t in theirs.talentData.Where(t => t?.studiedLevelUps != null))
                {
                    // The points the world has given in all: unspent points plus the price of the
                    // world's bought levels. With 1 unspent and 5 spent that is 6. If our bought
                    // levels cost 4, 2 are left.
                    int points = t.talentExpPoints + Spent(t.studiedLevelUps);
                    List<string> levels;
                    // With our text, the levels are the world's free ones plus our bought ones. A
                    // new player gets only the free ones. Otherwise the world's list is kept
                    // whole.
                    if (mine != null) levels = t.studiedLevelUps.Where(NotBought).Concat((mine.GetTalentBranch(t.id)?.studiedLevelUps ?? new List<string>()).Where(id => !NotBought(id))).ToList();
                    else levels = isNew ? t.studiedLevelUps.Where(NotBought).ToList() : new List<string>(t.studiedLevelUps);
                    t.studiedLevelUps = levels.Distinct().ToList();
                    t.talentExpPoints = points - Spent(t.studiedLevelUps);
                    // A negative balance is kept and only logged.
                    if (t.talentExpPoints < 0) dropped.Add($"{t.id} {t.talentExpPoints}");
                }
                if (dropped.Count > 0) CoopLog.Info($"Our levels took more points than the world's talent levels have given so far ({string.Join(", ", dropped)}): " +
                    "we keep them, and the next talent levels make it up.");
                // Levels kept from 1.3.0: what we got ahead of the host goes to the host's game.
                if (mine != null && !IsSharedFormat(ours)) PlanFrom130(mine, theirs);

                // Values are recounted from the levels now in place and from whatever perks are
                // active in the save at this moment.
                SetValues(theirs, save.perkSystemData);
                // Only a new player needs this: the values that the perks of our studied levels
                // would set.
                Dictionary<string, float> givenByPerks = isNew ? PerkValues(StudiedPerks(theirs)) : null;
                foreach (string key in talentKeys)
                {
                    // Every talent key is written. It takes our own value, or 0 if we never had
                    // that key, when we have text; the perk-given value for a new player;
                    // otherwise the host's value.
                    float value = mine != null ? (own != null && own.TypesList.Contains(key) ? own.GetWithoutSystemsCheck(key) : 0f)
                        : isNew ? (givenByPerks.TryGetValue(key, out float g) ? g : 0f)
                        : hostRes != null ? hostRes.GetWithoutSystemsCheck(key) : 0f;
                    res?.SetWithoutSystemsCheck(key, value);
                }
                List<PerkData> active = save.perkSystemData?.activePerks;
                int cut = 0, added = 0;
                if (active != null)
                {
                    // Removes every talent perk, then adds one for each distinct perk our studied
                    // levels link, with its definition's duration, and skips any already present.
                    cut = active.RemoveAll(p => p != null && IsTalentPerk(p.id));
                    foreach (string id in StudiedPerks(theirs).Distinct())
                    {
                        PerkDef def = GameBalance.Me.GetDataOrNull<PerkDef>(id);
                        if (def != null && !active.Any(p => p?.id == id)) { active.Add(new PerkData(id) { currentDuration = def.duration }); added++; }
                    }
                }
                CoopLog.Info($"Our talents here: {label} ({Summary(theirs)}); talent perks: the host's {cut} out, our {added} in.");
            }
            catch (Exception ex) { CoopLog.Error("Setting up our own talents failed; this copy keeps the host's", ex); }
        }

        /// <summary>
        /// Each talent reads as its id without "talent_", then level/studied count, then points,
        /// for example: x 2/3 4p.
        /// </summary>
        public static string Summary(TalentSystemData data) =>
            string.Join(", ", (data?.talentData ?? new List<TalentData>()).Select(t =>
                $"{t.id?.Replace("talent_", "")} {t.curTalentLevel}/{t.studiedLevelUps?.Count ?? 0} {t.talentExpPoints}p"));

        // ------------------------------------------------------------------ What the host is told
        public static string OurText()
        {
            string branch = Write(MainGame.Instance?.GameSave?.talentSystemData);
            return branch == null ? null : SharedFormat + "\n" + branch;
        }

        /// <summary>
        /// Runs on a client in the world: first sends the host's game what was earned on 1.3.0, then, every couple of
        /// seconds, our talent state when it has changed.
        /// </summary>
        public static void Tick()
        {
            if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld) return;
            if (from130.Count > 0)
            {
                int n = from130.Count(e => ProgressSync.SendInspiration(e.Op, e.Id, e.Value));
                CoopLog.Info($"Sent the host's game what we earned in 1.3.0 ({n} of {from130.Count} changes), to make it everyone's.");
                from130.Clear();
            }
            if (Time.unscaledTime < nextState) return;
            nextState = Time.unscaledTime + StateInterval;
            string state = OurState();
            if (state == null || state == sentState) return;
            using (FastBufferWriter w = CoopMessages.NewWriter())
            {
                // A using variable is read-only in C# and cannot be passed by ref, hence the copy.
                FastBufferWriter writer = w;
                writer.WriteValueSafe(OpState);
                CoopMessages.WriteString(ref writer, state);
                CoopMessages.SendToHost("GK2Coop.Progress", writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
            if (sentState == null)
                CoopLog.Info($"Sent the host our talents ({Summary(MainGame.Instance.GameSave.talentSystemData)}).");
            sentState = state;
        }

        /// <summary>
        /// Our talent values and the resources our studied talents set, by key: over every possible key, so that one that got
        /// to zero is sent too and the host forgets what it knew.
        /// </summary>
        private static string OurState()
        {
            string branch = OurText();
            PlayerData data = MainGame.PlayerData;
            if (branch == null || data == null || !Build()) return null;
            return branch + "#" + string.Join(";", talentKeys.OrderBy(k => k, StringComparer.Ordinal)
                .Select(k => k + "=" + data.GetRes(k).ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Text is the received talent text; Values maps talent id to value; Perks holds the linked
        /// perks of the studied levels; Flags maps talent key to value.
        /// </summary>
        private sealed class State
        {
            public string Text = "";
            public readonly Dictionary<string, int> Values = new Dictionary<string, int>();
            public readonly HashSet<string> Perks = new HashSet<string>();
            public readonly Dictionary<string, float> Flags = new Dictionary<string, float>();
        }

        /// <summary>
        /// Keyed by client id. Each message replaces the whole entry, so a value no longer sent
        /// cannot linger.
        /// </summary>
        private static readonly Dictionary<ulong, State> partners = new Dictionary<ulong, State>();

        /// <summary>
        /// One player's talent state, as the host keeps it for that player: talent values, talent perks and the values
        /// those perks set.
        /// </summary>
        public static void OnState(ulong sender, string state)
        {
            // Build must succeed before talentKeys is used further down.
            if (!Build() || string.IsNullOrEmpty(state) || state.Length > 60000) return;
            // Split at the last '#'. Without one, the whole message is talent text and Flags stays
            // empty.
            int cut = state.LastIndexOf('#');
            string text = cut < 0 ? state : state.Substring(0, cut);
            var branch = Read(text);
            var s = new State { Text = text };
            foreach (var t in branch.talentData) s.Values[t.id] = t.curTalentValue;
            foreach (string id in StudiedPerks(branch)) s.Perks.Add(id);
            if (cut >= 0)
                foreach (string entry in state.Substring(cut + 1).Split(';'))
                {
                    int eq = entry.IndexOf('=');
                    // Entries for keys that are not talent keys, with a key before '=' that is
                    // empty, with an unparsable value, with NaN, or with a size of 100000 or more
                    // are dropped. Readers then treat a missing key as 0.
                    if (eq <= 0 || !talentKeys.Contains(entry.Substring(0, eq))) continue;
                    if (float.TryParse(entry.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) && !float.IsNaN(value) && Math.Abs(value) < 100000f)
                        s.Flags[entry.Substring(0, eq)] = value;
                }
            bool first = !partners.ContainsKey(sender);
            partners[sender] = s;
            string message = $"{PlayerSync.Get(sender)?.Label ?? sender.ToString()}'s talents: {Summary(branch)}, {s.Perks.Count} talent perks.";
            if (first) CoopLog.Info(message); else CoopLog.Debug(message);
        }

        /// <summary>
        /// The player an effect belongs to: the one whose player data it is running for, when that is a partner's; otherwise
        /// the one whose craft is being built — innermost first — or the one doing the craft.
        /// </summary>
        public static ulong? ActingPartner(PlayerData data = null)
        {
            if (CoopSession.Role != CoopRole.Host) return null;
            data = data ?? MainGame.PlayerData;
            PlayerData ours = MainGame.PlayerController?.PlayerData;
            if (data != null && ours != null && data != ours)
            {
                foreach (RemotePlayer r in PlayerSync.Remotes)
                    if (ReferenceEquals(r.Controller?.PlayerData, data)) return r.ClientId;
                return null;
            }
            if (craftOwners.Count > 0) return craftOwners[craftOwners.Count - 1];
            ulong? doer = CraftSync.Doer;
            return doer.HasValue && doer.Value != CoopNetwork.LocalClientId ? doer : null;
        }

        /// <summary>
        /// Null when no partner has sent state, or when the acting partner has not sent any yet, so
        /// the host's own values apply.
        /// </summary>
        private static State Acting(PlayerData data)
        {
            if (partners.Count == 0) return null;
            ulong? who = ActingPartner(data);
            return who.HasValue && partners.TryGetValue(who.Value, out var s) ? s : null;
        }

        // The partners whose crafts are being applied, innermost last: taken from the craft's own marker.
        private static readonly List<ulong> craftOwners = new List<ulong>();

        /// <summary>
        /// Pushes only when the craft carries the owner key. Callers should call EndCraftOwner
        /// exactly when this returns true, or the stack goes out of step.
        /// </summary>
        public static bool BeginCraftOwner(CraftParamsData data)
        {
            if (CoopSession.Role != CoopRole.Host || partners.Count == 0 || data?.customRes == null || !data.customRes.TypesList.Contains(CraftOwnerKey))
                return false;
            craftOwners.Add((ulong)data.customRes.GetWithoutSystemsCheck(CraftOwnerKey));
            return true;
        }

        public static void EndCraftOwner()
        {
            // A pop on an empty stack does nothing.
            if (craftOwners.Count > 0) craftOwners.RemoveAt(craftOwners.Count - 1);
        }

        public const string CraftOwnerKey = "gk2coop_partner_craft_by";

        /// <summary>
        /// Stores the client id in the craft's custom resources, where BeginCraftOwner later reads
        /// it back as a float and casts it to ulong. A null anywhere in the chain means nothing is
        /// written.
        /// </summary>
        public static void MarkCraftOwner(CraftElementBase element, ulong client) =>
            element?.ParamsData?.customRes?.SetWithoutSystemsCheck(CraftOwnerKey, client);

        /// <summary>
        /// A partner's value for one of the talent keys, as last sent; null for an unknown partner or a key that is not a
        /// talent key.
        /// </summary>
        public static float? FlagFor(ulong client, string key) =>
            partners.TryGetValue(client, out State s) && IsTalentKey(key)
                ? (s.Flags.TryGetValue(key, out float v) ? v : 0f) : (float?)null;

        /// <summary>
        /// True means the caller should use the acting partner's value, which is 0 if that key was
        /// never sent. False leaves the caller's normal lookup in place.
        /// </summary>
        public static bool TryRes(PlayerData data, string type, out float value)
        {
            value = 0f;
            if (CoopSession.Role != CoopRole.Host || partners.Count == 0 || !IsTalentKey(type)) return false;
            State s = Acting(data);
            if (s == null) return false;
            value = s.Flags.TryGetValue(type, out float v) ? v : 0f;
            return true;
        }

        /// <summary>
        /// A talent perk counts only if the partner has studied it. Any other perk counts only if
        /// the host has it and BuffSync marks it village-wide. part picks the number taken from
        /// each definition. The method returns true whenever a partner is acting, even when the sum
        /// is 0.
        /// </summary>
        public static bool TryPerkSum(PlayerController controller, CraftDefBase craft, Func<PerkDef, float> part, out float sum)
        {
            sum = 0f;
            if (CoopSession.Role != CoopRole.Host || partners.Count == 0 || craft?.linkedPerks == null) return false;
            State s = Acting(controller?.PlayerData);
            if (s == null) return false;
            PerkSystemData ours = MainGame.Instance?.GameSave?.perkSystemData;
            foreach (string id in craft.linkedPerks)
            {
                PerkDef def = IsTalentPerk(id) ? (s.Perks.Contains(id) ? GameBalance.Me.GetDataOrNull<PerkDef>(id) : null)
                    : (ours != null && ours.HasPerk(id) && BuffSync.IsVillageWide(id) ? GameBalance.Me.GetDataOrNull<PerkDef>(id) : null);
                if (def != null) sum += part(def);
            }
            return true;
        }

        /// <summary>
        /// How far the acting partner's value for a talent is from ours.
        /// </summary>
        public static int MasteryDelta(PlayerController controller, string talentId)
        {
            // Partner value minus the host's: a partner at 7 and the host at 4 give 3. A talent
            // missing on either side counts as 0, and anything outside host play with an acting
            // partner gives 0.
            if (CoopSession.Role != CoopRole.Host || partners.Count == 0 || string.IsNullOrEmpty(talentId)) return 0;
            State s = Acting(controller?.PlayerData);
            if (s == null) return 0;
            int mine = MainGame.Instance?.GameSave?.talentSystemData?.GetTalentBranch(talentId)?.curTalentValue ?? 0;
            return (s.Values.TryGetValue(talentId, out int value) ? value : 0) - mine;
        }
    }
}
