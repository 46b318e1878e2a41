/*
 * Keeps achievement records per character inside a host's shared world and forwards host unlocks
 * to clients. When a client joins, ApplyOurRecords rebuilds the save's achievement list from
 * prefixed rows in the character's own values. WriteOurRecords later writes the live list back
 * into those rows. On the host, a Harmony postfix on Unlock calls OnHostUnlock, which sends an
 * unlock message to ready clients, and OnAchievements applies it on the client. A prefix and
 * finalizer pair around order-reward collection raises a depth counter, so unlocks made in that
 * span are not forwarded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// Achievements live in the save every character of the world shares.  A joined
    /// character keeps its own records in separate `type` rows of its own values, and
    /// uses them in place of the host's list while in the host's world.
    ///
    /// The host is authoritative: an unlock in the host's game is passed on to the
    /// clients, except for unlocks earned from order rewards, which stay personal.
    /// </summary>
    internal static class AchievementSync
    {
        /// <summary>
        /// Row names in the character's values are these prefixes followed by the achievement id;
        /// progress rows hold the count and done rows hold 1.
        /// </summary>
        private const string ProgressKey = "gk2coop_ach|";
        private const string DoneKey = "gk2coop_achdone|";
        private const byte OpUnlock = 1;
        /// <summary>
        /// Window in unscaled seconds within which a repeated unlock of the same id is not sent
        /// again.
        /// </summary>
        private const float RepeatSeconds = 30f;

        /// <summary>
        /// Resolved once by reflection; any of these may be null, and each use below checks before
        /// touching it.
        /// </summary>
        private static readonly Type DataType = AccessTools.Inner(typeof(AchievementsSystem), "AchievementData");
        private static readonly FieldInfo DatasField = AccessTools.Field(typeof(AchievementsSystem), "achievementDatas");
        private static readonly FieldInfo IdField = DataType != null ? AccessTools.Field(DataType, "id") : null;
        private static readonly FieldInfo CountField = DataType != null ? AccessTools.Field(DataType, "countProgress") : null;
        private static readonly FieldInfo CompletedField = DataType != null ? AccessTools.Field(DataType, "isCompleted") : null;
        private static readonly FieldInfo ProgressCalledField = DataType != null ? AccessTools.Field(DataType, "isPlatformProgressCalled") : null;
        private static readonly FieldInfo UnlockCalledField = DataType != null ? AccessTools.Field(DataType, "isPlatformUnlockCalled") : null;

        /// <summary>
        /// Unscaled time at which each id was last sent, used for the repeat window.
        /// </summary>
        private static readonly Dictionary<string, float> sentAt = new Dictionary<string, float>();
        /// <summary>
        /// Nesting depth of personal spans; while it is above zero, host unlocks are not shared.
        /// </summary>
        private static int personalDepth;

        /// <summary>
        /// Clears send times and the personal depth, so a span left open cannot keep blocking
        /// sharing.
        /// </summary>
        public static void Reset()
        {
            sentAt.Clear();
            personalDepth = 0;
        }

        // ------------------------------------------------------------------
        // Joining a host's world: keep what this character has earned
        // ------------------------------------------------------------------

        /// <summary>Replace the host's achievement list with this character's own.</summary>
        public static void ApplyOurRecords(GameSave save, GameRes ours)
        {
            if (save == null || DataType == null || DatasField == null) return;
            try
            {
                AchievementsSystem mine = new AchievementsSystem();
                // Entries from this character's rows are appended to the new system's own list,
                // and that system then replaces the one in the save.
                IList list = (IList)DatasField.GetValue(mine);

                Dictionary<string, int> progress = new Dictionary<string, int>();
                HashSet<string> done = new HashSet<string>();
                // Progress values are rounded to whole counts, and a done row counts only when its
                // value is above zero; a null value set is read as having no rows.
                foreach (GameResAtom atom in ours?.List ?? new List<GameResAtom>())
                {
                    if (atom == null || atom.type == null) continue;
                    if (atom.type.StartsWith(ProgressKey, StringComparison.Ordinal))
                        progress[atom.type.Substring(ProgressKey.Length)] = Mathf.RoundToInt(atom.value);
                    else if (atom.type.StartsWith(DoneKey, StringComparison.Ordinal) && atom.value > 0f)
                        done.Add(atom.type.Substring(DoneKey.Length));
                }

                // Union yields each id once even when it has both rows; an id with only a done row
                // gets count 0.
                foreach (string id in progress.Keys.Union(done))
                {
                    object entry = Activator.CreateInstance(DataType, id);
                    progress.TryGetValue(id, out int count);
                    CountField?.SetValue(entry, count);
                    CompletedField?.SetValue(entry, done.Contains(id));
                    // The platform-called flags follow the restored state: progress counts as
                    // reported when the count is above zero, and the unlock counts as reported
                    // when the id is done.
                    ProgressCalledField?.SetValue(entry, count > 0);
                    UnlockCalledField?.SetValue(entry, done.Contains(id));
                    list.Add(entry);
                }

                save.achievementsSystem = mine;
                CoopLog.Info($"Using our own achievement records in the host's world " +
                             $"({done.Count} done, {progress.Count} with progress).");
            }
            catch (Exception e)
            {
                // On any failure the save still gets a system of its own rather than keeping the
                // host's list.
                save.achievementsSystem = new AchievementsSystem();
                CoopLog.Error("Reading our achievement records failed; starting them fresh", e);
            }
        }

        public static void WriteOurRecords(GameRes res)
        {
            AchievementsSystem mine = MainGame.Instance?.GameSave?.achievementsSystem;
            // Only runs while this client is in the host's world, where the save holds this
            // character's list.
            if (res?.List == null || mine == null || DatasField == null || !CoopSession.ClientInWorld) return;

            // Parallel lists are not guaranteed to still line up here; touching own rows
            // in the wrong one would discard the host's values.
            if (res.List.Count != res.TypesList.Count)
            {
                CoopLog.Warn($"Our character's values are out of step ({res.List.Count} values, " +
                             $"{res.TypesList.Count} names); not writing achievement records.");
                return;
            }

            // Walking backwards keeps the indexes of unvisited rows valid after RemoveAt; old rows
            // are cleared first so ids no longer in the live list leave nothing behind.
            for (int i = res.List.Count - 1; i >= 0; i--)
            {
                string type = res.TypesList[i];
                if (type != null && (type.StartsWith(ProgressKey, StringComparison.Ordinal)
                                  || type.StartsWith(DoneKey, StringComparison.Ordinal)))
                {
                    res.List.RemoveAt(i);
                    res.TypesList.RemoveAt(i);
                }
            }

            IEnumerable datas = (IList)DatasField.GetValue(mine) ?? new List<object>();
            foreach (object entry in datas)
            {
                string id = IdField?.GetValue(entry) as string;
                if (string.IsNullOrEmpty(id)) continue;

                int count = CountField != null ? (int)CountField.GetValue(entry) : 0;
                bool done = CompletedField != null && (bool)CompletedField.GetValue(entry);
                // Rows are written only for non-zero progress and completed ids, and
                // ApplyOurRecords reads a missing row as 0 and not done. For example, id x with
                // count 3 that is done becomes ProgressKey+x = 3 and DoneKey+x = 1.
                if (count > 0) res.SetWithoutSystemsCheck(ProgressKey + id, count);
                if (done) res.SetWithoutSystemsCheck(DoneKey + id, 1f);
            }
        }

        // ------------------------------------------------------------------
        // Share an unlock
        // ------------------------------------------------------------------

        /// <summary>Unlocks made between these calls are not shared with the clients.</summary>
        public static void BeginPersonal() => personalDepth++;
        /// <summary>
        /// Clamped at zero so an unmatched end cannot leave the depth below zero for later spans.
        /// </summary>
        public static void EndPersonal() => personalDepth = Math.Max(0, personalDepth - 1);

        public static void OnHostUnlock(string id)
        {
            // Unlocks on a client also reach this through the postfix; the role check keeps them,
            // including unlocks received from the host, from being sent back.
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients
                || personalDepth > 0 || string.IsNullOrEmpty(id))
                return;

            // Example: if an id was sent at 100 s, the same id is dropped at 120 s and sent again
            // at 131 s. The time is stored before the send happens.
            if (sentAt.TryGetValue(id, out float at) && Time.unscaledTime - at < RepeatSeconds)
                return;
            sentAt[id] = Time.unscaledTime;

            using (FastBufferWriter w = CoopMessages.NewWriter())
            {
                // A using variable is read-only and cannot be passed by ref, so the writer is
                // copied to a local first.
                FastBufferWriter writer = w;
                // The layout is the op byte followed by the id string, and OnAchievements reads
                // them in that order.
                writer.WriteValueSafe(OpUnlock);
                CoopMessages.WriteString(ref writer, id);
                CoopMessages.SendToReadyClients("GK2Coop.Achievements", writer);
            }
            CoopLog.Info($"Achievement {id} unlocked here: unlocking it for the partners too.");
        }

        public static void OnAchievements(ulong sender, FastBufferReader reader)
        {
            // Both fields are read before any check, so the whole message is consumed even when it
            // is ignored.
            reader.ReadValueSafe(out byte op);
            string id = CoopMessages.ReadString(ref reader);
            if (op != OpUnlock || CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld)
                return;

            AchievementsSystem mine = AchievementsSystem.Instance;
            // An id that is already completed is skipped, so repeats from the host do nothing.
            if (mine == null || mine.IsCompleted(id)) return;
            mine.Unlock(id);
            CoopLog.Info($"Achievement {id} unlocked for us (the host's game unlocked it).");
        }
    }

    /// <summary>An unlock in the host's game is passed on to the clients.</summary>
    [HarmonyPatch(typeof(AchievementsSystem), nameof(AchievementsSystem.Unlock))]
    internal static class SharedAchievementUnlocked
    {
        /// <summary>
        /// Exceptions are caught so that a sharing failure does not escape from the game's Unlock.
        /// </summary>
        private static void Postfix(string achievementId)
        {
            try { AchievementSync.OnHostUnlock(achievementId); }
            catch (Exception e) { CoopLog.Debug("Sharing achievement " + achievementId + " failed: " + e.Message); }
        }
    }

    /// <summary>Unlocks earned while collecting an order reward stay with whoever earned them.</summary>
    [HarmonyPatch(typeof(UIVendorOrdersWindow), nameof(UIVendorOrdersWindow.OnGetOrderRewardPress))]
    internal static class PersonalOrderAchievement
    {
        private static void Prefix() => AchievementSync.BeginPersonal();
        /// <summary>
        /// Harmony runs finalizers whether or not the method throws, so the depth comes back down
        /// after the reward press.
        /// </summary>
        private static void Finalizer() => AchievementSync.EndPersonal();
    }
}
