/*
 * Keeps each player's achievement progress with their own character while they play in the host's
 * world, and relays unlocks and two shared tallies between players over the "GK2Coop.Achievements"
 * message. Progress is stored as prefixed entries in the player's own game resources:
 * WriteOurRecords puts the running records there, and ApplyOurRecords rebuilds a loaded save's
 * achievement system from them. Harmony postfixes on Unlock and TriggerCountable call OnHostUnlock
 * and OnCounted. The host sends its unlocks to clients, while shared tallies go from a client to
 * the host and from the host to the other clients. The applyingCount flag stops a received tally
 * from being sent again when it is applied locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Unity.Netcode;
using Object = UnityEngine.Object;
using LBT = LazyBearTechnology;
using TMPro;
using Steamworks;
using HarmonyLib;

namespace GK2Coop
{
    internal static class AchievementSync
    {
        /// <summary>
        /// Resource entry names are this prefix plus the achievement id; progress entries hold the
        /// count and done entries hold 1.
        /// </summary>
        private const string ProgressKey = "gk2coop_ach|";
        private const string DoneKey = "gk2coop_achdone|";
        /// <summary>
        /// These are looked up by reflection; any that is not found stays null, and the methods
        /// below skip it or return rather than use it.
        /// </summary>
        private static readonly Type DataType = AccessTools.Inner(typeof(AchievementsSystem), "AchievementData");
        private static readonly FieldInfo DatasField = AccessTools.Field(typeof(AchievementsSystem), "achievementDatas");
        private static readonly FieldInfo IdField = DataType != null ? AccessTools.Field(DataType, "id") : null;
        private static readonly FieldInfo CountField = DataType != null ? AccessTools.Field(DataType, "countProgress") : null;
        private static readonly FieldInfo CompletedField = DataType != null ? AccessTools.Field(DataType, "isCompleted") : null;
        private static readonly FieldInfo ProgressCalledField = DataType != null ? AccessTools.Field(DataType, "isPlatformProgressCalled") : null;
        private static readonly FieldInfo UnlockCalledField = DataType != null ? AccessTools.Field(DataType, "isPlatformUnlockCalled") : null;
        /// <summary>
        /// The first byte of each achievements message: an unlock carries only the id, and a count
        /// carries the trigger and then an int amount.
        /// </summary>
        private const byte OpUnlock = 1, OpCount = 2;
        private const float RepeatSeconds = 30f;
        /// <summary>
        /// The last send time per achievement id, so the same unlock is sent at most once in any 30
        /// seconds.
        /// </summary>
        private static readonly Dictionary<string, float> sentAt = new Dictionary<string, float>();
        private static bool applyingCount;

        public static void Reset() { sentAt.Clear(); applyingCount = false; }

        /// <summary>The host's save carries the host's own achievement records, so replace them with the
        /// records kept in our own game resources.</summary>
        public static void ApplyOurRecords(GameSave save, LBT.GameRes ours)
        {
            if (save == null || DataType == null || DatasField == null) return;
            try
            {
                // Builds a new system and fills its record list, and then replaces the save's
                // system with it.
                var system = new AchievementsSystem();
                var list = (System.Collections.IList)DatasField.GetValue(system);
                var counts = new Dictionary<string, int>();
                var done = new HashSet<string>();
                foreach (LBT.GameResAtom atom in ours?.List ?? new List<LBT.GameResAtom>())
                {
                    if (atom == null || atom.type == null) continue;
                    if (atom.type.StartsWith(ProgressKey, StringComparison.Ordinal))
                        counts[atom.type.Substring(ProgressKey.Length)] = Mathf.RoundToInt(atom.value);
                    else if (atom.type.StartsWith(DoneKey, StringComparison.Ordinal) && atom.value > 0)
                        done.Add(atom.type.Substring(DoneKey.Length));
                }
                // An id that has only a done entry gets a count of zero.
                foreach (string id in counts.Keys.Union(done).ToList())
                {
                    object record = Activator.CreateInstance(DataType, id);
                    counts.TryGetValue(id, out int count);
                    CountField?.SetValue(record, count);
                    CompletedField?.SetValue(record, done.Contains(id));
                    // Marks the platform progress and unlock calls as already made for records
                    // that have progress or are done.
                    ProgressCalledField?.SetValue(record, count > 0);
                    UnlockCalledField?.SetValue(record, done.Contains(id));
                    list.Add(record);
                }
                save.achievementsSystem = system;
                CoopLog.Info($"Using our own achievement records in the host's world ({done.Count} done, {counts.Count} with progress).");
            }
            catch (Exception e)
            {
                // On any failure the player starts with an empty achievement system rather than
                // the host's records.
                save.achievementsSystem = new AchievementsSystem();
                CoopLog.Error("Reading our achievement records failed; starting them fresh", e);
            }
        }

        /// <summary>Writes the achievement records of the running game into the given game resources,
        /// so they travel with the character.</summary>
        public static void WriteOurRecords(LBT.GameRes res)
        {
            AchievementsSystem system = MainGame.Instance?.GameSave?.achievementsSystem;
            if (res?.List == null || system == null || DatasField == null || !CoopSession.ClientInWorld)
                return;
            // Drop the records written before, so they are written afresh.
            List<LBT.GameResAtom> atoms = res.List;
            List<string> types = res.TypesList;
            // The values and their names are parallel lists, so entries are removed by index only
            // when the two lists line up.
            if (atoms.Count != types.Count)
            {
                CoopLog.Warn($"Our character's values are out of step ({atoms.Count} values, {types.Count} names); not writing achievement records.");
                return;
            }
            // Walks backwards so that removing an entry does not shift the ones still to be
            // checked.
            for (int i = atoms.Count - 1; i >= 0; i--)
            {
                string type = types[i];
                if (type != null && (type.StartsWith(ProgressKey, StringComparison.Ordinal) || type.StartsWith(DoneKey, StringComparison.Ordinal)))
                {
                    atoms.RemoveAt(i);
                    types.RemoveAt(i);
                }
            }
            var list = (System.Collections.IList)DatasField.GetValue(system) ?? new List<object>();
            foreach (object record in list)
            {
                string id = IdField?.GetValue(record) as string;
                if (string.IsNullOrEmpty(id)) continue;
                int count = CountField != null ? (int)CountField.GetValue(record) : 0;
                bool completed = CompletedField != null && (bool)CompletedField.GetValue(record);
                // Zero counts and records that are not completed write nothing, so they simply
                // drop out.
                if (count > 0) res.SetWithoutSystemsCheck(ProgressKey + id, count);
                if (completed) res.SetWithoutSystemsCheck(DoneKey + id, 1);
            }
        }

        public static void OnHostUnlock(string id)
        {
            // Only the host sends, and only when it has ready clients; a client's own Unlock
            // calls, including the ones received from the host, stop here.
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || string.IsNullOrEmpty(id))
                return;
            // Example: unlocking the same id at 100s and again at 120s sends once, and unlocking
            // it at 131s sends again.
            if (sentAt.TryGetValue(id, out float at) && Time.unscaledTime - at < RepeatSeconds)
                return;
            sentAt[id] = Time.unscaledTime;
            using (var buffer = CoopMessages.NewWriter())
            {
                var w = buffer;
                byte op = OpUnlock;
                w.WriteValueSafe(in op);
                CoopMessages.WriteString(ref w, id);
                CoopMessages.SendToReadyClients("GK2Coop.Achievements", w, NetworkDelivery.ReliableSequenced);
            }
            CoopLog.Info($"Achievement {id} unlocked here: unlocking it for the partners too.");
        }

        /// <summary>Tallied achievements that count for everyone: town orders done and sermons given.
        /// Every other tally stays each player's own.</summary>
        private static readonly HashSet<string> SharedCounts = new HashSet<string> { "order_done", "sermon_done" };

        public static void OnCounted(string trigger, int amount)
        {
            // Returning while applyingCount is set keeps a received tally from being sent back
            // out.
            if (applyingCount || !SharedCounts.Contains(trigger))
                return;
            // The host needs ready clients to send to, and a client must be in the world.
            if (CoopSession.Role == CoopRole.Host ? !CoopSession.HasReadyClients : !CoopSession.ClientInWorld)
                return;
            SendCount(trigger, amount, except: null);
            CoopLog.Info($"Achievement progress '{trigger}' +{amount} here: counting it for the other players too.");
        }

        private static void SendCount(string trigger, int amount, ulong? except)
        {
            using (var buffer = CoopMessages.NewWriter())
            {
                var w = buffer;
                byte op = OpCount;
                w.WriteValueSafe(in op);
                CoopMessages.WriteString(ref w, trigger);
                w.WriteValueSafe(in amount);
                // A client always reports to the host, which forwards the tally; the host sends to
                // every ready client except the one the tally came from.
                if (CoopSession.Role == CoopRole.Client)
                    CoopMessages.SendToHost("GK2Coop.Achievements", w, NetworkDelivery.ReliableSequenced);
                else
                    CoopMessages.SendToReadyClients("GK2Coop.Achievements", w, NetworkDelivery.ReliableSequenced, except);
            }
        }

        public static void OnAchievements(ulong sender, FastBufferReader reader)
        {
            // Reads in the order the writers use: the op, then the id or trigger, then the amount
            // for a count.
            reader.ReadValueSafe(out byte op);
            string id = CoopMessages.ReadString(ref reader);
            // Counts are handled on both host and client, but unlocks only on a client in the
            // world.
            if (op == OpCount)
            {
                reader.ReadValueSafe(out int amount);
                ApplyCount(sender, id, amount);
                return;
            }
            if (op != OpUnlock || CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld) return;
            AchievementsSystem system = AchievementsSystem.Instance;
            // Skipping an id that is already completed avoids unlocking it twice.
            if (system == null || system.IsCompleted(id)) return;
            system.Unlock(id);
            CoopLog.Info($"Achievement {id} unlocked for us (the host's game unlocked it).");
        }

        private static void ApplyCount(ulong sender, string trigger, int amount)
        {
            bool host = CoopSession.Role == CoopRole.Host;
            AchievementsSystem system = AchievementsSystem.Instance;
            // Only the shared tallies, in small steps; on the host only from an admitted partner within its limit.
            if (!SharedCounts.Contains(trigger) || amount < 1 || amount > 10 || system == null
                || !(host ? PartnerProfiles.IsAdmitted(sender) && HostGuard.Within(sender, "achievements", 20, 60f, "said it did town orders or sermons") : CoopSession.ClientInWorld))
                return;
            // Set around the local calls so the TriggerCountable postfix does not resend this
            // tally, and cleared in finally so an exception cannot leave later local tallies
            // unshared.
            applyingCount = true;
            try
            {
                // A town order done also unlocks the first-order achievement, then the tally counts.
                if (trigger == "order_done")
                    system.Unlock("ach_first_town_order");
                system.TriggerCountable(trigger, amount);
            }
            finally { applyingCount = false; }
            CoopLog.Info($"Achievement progress '{trigger}' +{amount}: {(host ? (PartnerProfiles.NameOf(sender) ?? "a partner") : "another player")} did it.");
            // The host forwards an accepted partner tally to everyone else, skipping the sender.
            if (host) SendCount(trigger, amount, except: sender);
        }
    }

    /// <summary>Shares progress on the shared tallies whenever the game counts one here.</summary>
    [HarmonyPatch(typeof(AchievementsSystem), "TriggerCountable")]
    internal static class SharedAchievementCounted
    {
        /// <summary>
        /// Exceptions are caught so that a sharing failure does not reach the game's own
        /// TriggerCountable caller.
        /// </summary>
        static void Postfix(string trigger, int countProgress)
        {
            try { AchievementSync.OnCounted(trigger, countProgress); }
            catch (Exception e) { CoopLog.Debug($"Sharing achievement progress '{trigger}' failed: {e.Message}"); }
        }
    }

    [HarmonyPatch(typeof(AchievementsSystem), "Unlock")]
    internal static class SharedAchievementUnlocked
    {
        /// <summary>
        /// Runs after every Unlock, and OnHostUnlock decides whether anything is sent.
        /// </summary>
        static void Postfix(string achievementId)
        {
            try { AchievementSync.OnHostUnlock(achievementId); }
            catch (Exception e) { CoopLog.Debug($"Sharing achievement {achievementId} failed: {e.Message}"); }
        }
    }
}
