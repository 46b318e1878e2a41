/*
 * Keeps item stack sizes in line with the host's during a co-op session. Tick runs on a timer. The
 * host sends its list of sizes that are not 1 to each ready client that has not yet had it, and to
 * all of them again when the list changes. A client stores the received list in OnMessage, and
 * ClientApply writes it into the local item definitions. Each item's size before its first change
 * is kept so that Reset can restore it and clear all session state.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// Clients follow the host's item stack sizes for the session and get their own back
    /// when it ends.
    /// </summary>
    internal static class StackSizes
    {
        public const byte Op = 13;
        private const float HostCheckInterval = 5f;
        private const float ClientCheckInterval = 2f;
        /// <summary>
        /// Hash of the last list sent; a different hash means the list changed and every client is
        /// due it again.
        /// </summary>
        private static int sentHash;
        private static Dictionary<string, int> hostSizes;
        private static float nextCheck;
        private static readonly HashSet<ulong> sentTo = new HashSet<ulong>();
        /// <summary>
        /// Each changed item's stack size from before its first change, so repeated applies never
        /// overwrite the saved value.
        /// </summary>
        private static readonly Dictionary<string, int> ownSizes = new Dictionary<string, int>();

        public static void Tick()
        {
            // The host checks every 5 seconds and an in-world client every 2. OnMessage and Reset
            // set nextCheck to 0 so that the next Tick runs at once.
            if (Time.unscaledTime < nextCheck) { return; }
            if (CoopSession.Role == CoopRole.Host)
            {
                nextCheck = Time.unscaledTime + HostCheckInterval;
                HostSend();
                return;
            }
            if (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld)
            {
                nextCheck = Time.unscaledTime + ClientCheckInterval;
                ClientApply();
            }
        }

        /// <summary>Every item whose stack size is not 1, by id.</summary>
        private static List<KeyValuePair<string, int>> Ours()
        {
            // Items with stack size 1 are left out, because the client treats any id missing from
            // the list as 1.
            List<ItemDef> defs = GameBalance.Me?.itemDefs;
            if (defs == null) { return null; }
            return defs
                .Where(d => d != null && !string.IsNullOrEmpty(d.id) && d.stackCount != 1)
                .Select(d => new KeyValuePair<string, int>(d.id, d.stackCount))
                .ToList();
        }

        private static void HostSend()
        {
            if (!CoopSession.HasReadyClients) { return; }
            List<KeyValuePair<string, int>> sizes = Ours();
            if (sizes == null) { return; }
            // An order-dependent hash over ids and sizes, used only to notice a changed list.
            int hash = sizes.Aggregate(17, (h, p) => h * 31 + p.Key.GetHashCode() * 7 + p.Value);
            if (hash != sentHash)
            {
                sentHash = hash;
                sentTo.Clear();
            }
            // ToList copies the pending ids first because sentTo is changed inside the loop.
            foreach (ulong id in CoopSession.ReadyClients.Where(c => !sentTo.Contains(c)).ToList())
            {
                using (FastBufferWriter w = CoopMessages.NewWriter())
                {
                    FastBufferWriter writer = w;
                    writer.WriteValueSafe(Op);
                    writer.WriteValueSafe(sizes.Count);
                    foreach (KeyValuePair<string, int> size in sizes)
                    {
                        CoopMessages.WriteString(ref writer, size.Key);
                        writer.WriteValueSafe(size.Value);
                    }
                    CoopMessages.SendTo("GK2Coop.Session", id, writer, NetworkDelivery.ReliableFragmentedSequenced);
                }
                sentTo.Add(id);
                CoopLog.Debug(string.Format("Sent our stack sizes ({0} items) to {1}.", sizes.Count,
                    PartnerProfiles.NameOf(id) ?? id.ToString()));
            }
        }

        public static void OnMessage(ref FastBufferReader reader)
        {
            // The layout mirrors HostSend: a count, then id and size pairs. At most 20000 entries
            // are read, and empty ids or negative sizes are skipped.
            reader.ReadValueSafe(out int count);
            Dictionary<string, int> sizes = new Dictionary<string, int>();
            for (int i = 0; i < count && i < 20000; i++)
            {
                string id = CoopMessages.ReadString(ref reader);
                reader.ReadValueSafe(out int size);
                if (!string.IsNullOrEmpty(id) && size >= 0) { sizes[id] = size; }
            }
            hostSizes = sizes;
            CoopLog.Debug(string.Format("The host's stack sizes: {0} items.", sizes.Count));
            // Forces ClientApply on the next Tick instead of waiting out the interval.
            nextCheck = 0f;
        }

        private static void ClientApply()
        {
            List<ItemDef> defs = GameBalance.Me?.itemDefs;
            if (hostSizes == null || defs == null) { return; }
            List<string> changed = new List<string>();
            foreach (ItemDef def in defs)
            {
                if (def == null || string.IsNullOrEmpty(def.id)) { continue; }
                // An item absent from the host's list gets 1, so an item we stack at 10 that the
                // host stacks at 1 becomes 1.
                int size = hostSizes.TryGetValue(def.id, out int hostSize) ? hostSize : 1;
                if (def.stackCount == size) { continue; }
                if (!ownSizes.ContainsKey(def.id)) { ownSizes[def.id] = def.stackCount; }
                // Only the first five changes are described. Later ones add null, so the count
                // stays correct and the log ends with an ellipsis.
                if (changed.Count < 5) { changed.Add(string.Format("{0} {1} -> {2}", def.id, def.stackCount, size)); }
                else { changed.Add(null); }
                def.stackCount = size;
            }
            if (changed.Count > 0)
            {
                CoopLog.Info(string.Format("Stack sizes follow the host's: {0} items changed here ({1}{2}).", changed.Count,
                    string.Join(", ", changed.Where(c => c != null)), changed.Count > 5 ? ", ..." : ""));
            }
        }

        public static void Reset()
        {
            // Restores only the ids recorded before their first change, then drops all session
            // state so that a new session starts from nothing.
            if (ownSizes.Count > 0)
            {
                List<ItemDef> defs = GameBalance.Me?.itemDefs;
                if (defs != null)
                {
                    foreach (ItemDef def in defs)
                    {
                        if (def != null && def.id != null && ownSizes.TryGetValue(def.id, out int own))
                        {
                            def.stackCount = own;
                        }
                    }
                }
                CoopLog.Info(string.Format("Our own stack sizes are back ({0} items).", ownSizes.Count));
            }
            ownSizes.Clear();
            hostSizes = null;
            sentTo.Clear();
            sentHash = 0;
            nextCheck = 0f;
        }
    }
}
