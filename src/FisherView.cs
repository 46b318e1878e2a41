/*
 * Mirrors a mod's fisher list from host to clients, reaching the mod's types only by reflection.
 * Hook binds the list's All property, its static Add and Remove methods, and the row fields. If
 * any of them is missing, allRows is left null, and every other method then does nothing. On the
 * host, Tick builds a full snapshot of every row and sends it when a cheap signature changes or a
 * periodic refresh falls due. On a client, OnMessage creates or updates one row per zombie and
 * drops rows missing from the snapshot. The mirrored dictionary remembers which rows this side
 * added, so Reset can take them off the mod's list again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    // Mirrors the host's fishers from the ZombieChores mod to the clients. The host reads the
    // mod's list of fishers and sends each one's zombie, spot, area, dock and state; clients
    // add the same rows to their own copy of the list and keep them updated.
    internal static class FisherView
    {
        /// <summary>
        /// The first byte of each snapshot; the caller must have read it already, since OnMessage
        /// starts at the row count.
        /// </summary>
        public const byte OpFishers = 16;
        private const float SendInterval = 0.25f;
        /// <summary>
        /// An unchanged, non-empty list is still resent this often, so a client that missed a
        /// snapshot catches up; OnClientReady zeroes the timer to force an immediate send.
        /// </summary>
        private const float RefreshSeconds = 3f;

        private static PropertyInfo allRows;
        private static MethodInfo addRow, removeRow;
        private static FieldInfo zombieField, spotField, areaField, dockField, facingField, phaseField, leftField, landsField, pullField;
        /// <summary>
        /// Keyed by the host's zombie guid string; it holds only rows this side created through
        /// Add, so it stays empty on the host.
        /// </summary>
        private static readonly Dictionary<string, object> mirrored = new Dictionary<string, object>();
        /// <summary>
        /// Starts at 0, while an empty list hashes to 17, so the first host tick always sends one
        /// snapshot, even an empty one.
        /// </summary>
        private static int lastSignature;
        private static float nextSend, nextRefresh;

        /// <summary>
        /// Returns true only when every member resolves; callers treat false as the mod being
        /// absent or incompatible.
        /// </summary>
        public static bool Hook(Assembly mod)
        {
            Type fishersType = mod.GetType("ZombieChores.Fishers");
            Type row = mod.GetType("ZombieChores.Fisher");
            if (fishersType == null || row == null) return false;
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            allRows = fishersType.GetProperty("All", flags);
            addRow = AccessTools.Method(fishersType, "Add");
            removeRow = AccessTools.Method(fishersType, "Remove");
            zombieField = row.GetField("Zombie", flags);
            spotField = row.GetField("Spot", flags);
            areaField = row.GetField("Area", flags);
            dockField = row.GetField("Dock", flags);
            facingField = row.GetField("Facing", flags);
            phaseField = row.GetField("Phase", flags);
            leftField = row.GetField("Left", flags);
            landsField = row.GetField("Lands", flags);
            pullField = row.GetField("PullSeconds", flags);
            if (allRows != null && addRow != null && removeRow != null && zombieField != null && spotField != null && areaField != null
                && dockField != null && facingField != null && phaseField != null && leftField != null && landsField != null && pullField != null) return true;
            // Only allRows is cleared, but every other entry point tests allRows first, so the
            // other half-bound members are never used.
            allRows = null; return false;
        }

        public static void Reset()
        {
            // The rows this side added are taken off the mod's list before the map is cleared, so
            // no mirrored fishers linger after the session ends.
            if (allRows != null) foreach (object row in mirrored.Values) Remove(row);
            mirrored.Clear();
            lastSignature = 0; nextSend = 0f; nextRefresh = 0f;
        }

        public static void OnClientReady() { nextRefresh = 0f; }

        private static void Remove(object row)
        {
            // Remove is invoked as a static method with the row and a tag string; a failure is
            // only logged, so Reset's loop continues past a bad row.
            try { removeRow.Invoke(null, new object[] { row, "FisherView" }); }
            catch (Exception e) { CoopLog.Debug("Taking a fisher off our list failed: " + e.Message); }
        }

        public static void Tick()
        {
            if (allRows == null || !CoopSession.IsInGame) return;
            if (CoopSession.Role == CoopRole.Client)
            {
                // Between packets the remaining time keeps counting down locally.
                foreach (object row in mirrored.Values) leftField.SetValue(row, (float)leftField.GetValue(row) - Time.deltaTime);
                // Clients never send; only the host's snapshots change the rows' membership.
                return;
            }
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients || Time.unscaledTime < nextSend) return;
            nextSend = Time.unscaledTime + SendInterval;

            List<object> all = ((IEnumerable)allRows.GetValue(null)).Cast<object>().ToList();
            // Only zombie, phase and lands feed the signature, so a change to Left, PullSeconds,
            // Dock or Facing alone waits for the refresh. For one row with zombie hash h, phase 2
            // and lands true, the signature is ((17*31+h)*31+2)*31+1, with unchecked int overflow
            // wrapping.
            int signature = 17;
            foreach (object row in all)
            {
                signature = signature * 31 + zombieField.GetValue(row).GetHashCode();
                signature = signature * 31 + Convert.ToInt32(phaseField.GetValue(row));
                signature = signature * 31 + ((bool)landsField.GetValue(row) ? 1 : 0);
            }
            // Skips when nothing changed and either the list is empty or the refresh is not yet
            // due, so an empty list is sent once and then stays silent.
            if (signature == lastSignature && (all.Count == 0 || Time.unscaledTime < nextRefresh)) return;
            lastSignature = signature; nextRefresh = Time.unscaledTime + RefreshSeconds;

            using (FastBufferWriter owned = CoopMessages.NewWriter())
            {
                FastBufferWriter writer = owned;
                writer.WriteValueSafe(OpFishers);
                // The count is followed by fixed-order fields for each row; OnMessage reads them
                // back in exactly this order.
                writer.WriteValueSafe(all.Count);
                foreach (object row in all)
                {
                    CoopMessages.WriteString(ref writer, ((SGuid)zombieField.GetValue(row)).Id);
                    CoopMessages.WriteString(ref writer, ((SGuid)spotField.GetValue(row)).Id);
                    // A null area goes out as an empty string, so clients never see null there.
                    CoopMessages.WriteString(ref writer, (string)areaField.GetValue(row) ?? "");
                    Vector3 dock = (Vector3)dockField.GetValue(row);
                    writer.WriteValueSafe(dock);
                    writer.WriteValueSafe(Convert.ToInt32(facingField.GetValue(row)));
                    writer.WriteValueSafe(Convert.ToInt32(phaseField.GetValue(row)));
                    float left = (float)leftField.GetValue(row);
                    writer.WriteValueSafe(left);
                    byte lands = (byte)((bool)landsField.GetValue(row) ? 1 : 0);
                    writer.WriteValueSafe(lands);
                    float pull = (float)pullField.GetValue(row);
                    writer.WriteValueSafe(pull);
                }
                CoopMessages.SendToReadyClients("GK2Coop.Zombies", writer, NetworkDelivery.ReliableSequenced);
            }
        }

        public static void OnMessage(ref FastBufferReader reader)
        {
            // The whole payload is read even when hooking failed, so the reader is left fully
            // consumed.
            reader.ReadValueSafe(out int count);
            HashSet<string> seen = new HashSet<string>();
            for (int i = 0; i < count; i++)
            {
                string zombie = CoopMessages.ReadString(ref reader), spot = CoopMessages.ReadString(ref reader), area = CoopMessages.ReadString(ref reader);
                reader.ReadValueSafe(out Vector3 dock);
                reader.ReadValueSafe(out int facing);
                reader.ReadValueSafe(out int phase);
                reader.ReadValueSafe(out float left);
                reader.ReadValueSafe(out byte lands);
                reader.ReadValueSafe(out float pull);
                // Every id in the snapshot counts as seen, even if Apply cannot build its row yet.
                seen.Add(zombie);
                if (allRows != null) Apply(zombie, spot, area, dock, facing, phase, left, lands != 0, pull);
            }
            if (allRows == null) return;
            // The keys are copied with ToList because the loop removes entries from the same
            // dictionary.
            foreach (string key in mirrored.Keys.Where(k => !seen.Contains(k)).ToList()) { Remove(mirrored[key]); mirrored.Remove(key); }
        }

        private static void Apply(string zombie, string spot, string area, Vector3 dock, int facing, int phase, float left, bool lands, float pull)
        {
            try
            {
                // An existing row only gets phase, time left, lands and pull updated; spot, area,
                // dock and facing are fixed when the row is added.
                if (!mirrored.TryGetValue(zombie, out object row))
                {
                    // The zombie and the spot are found here by the host's guids.
                    ZombieWgoData zombieData = MainGame.ZombieSystemData?.GetZombie(SGuid.Parse(zombie));
                    WgoData spotData = MainGame.WorldData?.GetWgoData(SGuid.Parse(spot));
                    // When either object is not loaded here, nothing is stored, so the next
                    // snapshot tries again.
                    if (zombieData == null || spotData == null) return;
                    row = addRow.Invoke(null, new object[] { zombieData, spotData, area, dock, (Direction)facing });
                    mirrored[zombie] = row;
                }
                // The wire int is turned back into the field's own enum type, because SetValue
                // does not convert an int to an enum.
                phaseField.SetValue(row, Enum.ToObject(phaseField.FieldType, phase));
                leftField.SetValue(row, left);
                landsField.SetValue(row, lands);
                pullField.SetValue(row, pull);
            }
            catch (Exception e) { CoopLog.Debug("Showing a fisher here failed: " + e.Message); }
        }

        /// <summary>
        /// A one-line status: the number of mirrored rows, or a note that the hook is off.
        /// </summary>
        public static string Describe() { return allRows != null ? "fishers shown " + mirrored.Count : "fishers off"; }
    }
}
