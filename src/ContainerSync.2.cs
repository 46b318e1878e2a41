using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using Sirenix.Serialization;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>Containers are shared, with the host as the authority. When a client reaches a
    /// scene, the host sends the contents of that scene's containers; after that, changes are
    /// sent as they happen. A client only sends changes in its own scene and within reach.</summary>
    internal static class ContainerSync
    {
        /// <summary>
        /// First byte of every container message; anything else is ignored on receipt.
        /// </summary>
        const byte OpContents = 1;
        /// <summary>
        /// Sent as a single byte and cast back on receipt, so these values must match on both ends.
        /// </summary>
        enum Slot : byte { Inventory = 0, CraftInventory = 1 }

        const float PollInterval = 1f;
        /// <summary>
        /// The value 16f used in the reach checks is this reach squared (4 × 4), compared against
        /// sqrMagnitude to avoid a square root.
        /// </summary>
        const float ClientReach = 4f;
        /// <summary>
        /// Last seen content signature per container slot, keyed by Key(); a slot is only sent when
        /// a known signature changes.
        /// </summary>
        static readonly Dictionary<string, int> signatures = new Dictionary<string, int>();
        /// <summary>
        /// Scene each client was last sent a full dump for; when the scene changes, the dump is
        /// sent again.
        /// </summary>
        static readonly Dictionary<ulong, string> sentSceneTo = new Dictionary<ulong, string>();
        /// <summary>
        /// Maps each live Inventory to its container and slot so an event on it can be traced back.
        /// </summary>
        static readonly Dictionary<Inventory, KeyValuePair<WgoData, Slot>> owners = new Dictionary<Inventory, KeyValuePair<WgoData, Slot>>();
        static readonly HashSet<Inventory> announced = new HashSet<Inventory>();
        static float nextPoll;

        public static int Sent;
        public static int Applied;

        public static void Reset()
        {
            signatures.Clear(); sentSceneTo.Clear();
            owners.Clear(); announced.Clear();
            nextPoll = 0f; Sent = 0; Applied = 0;
        }

        /// <summary>Called when a known Inventory fires an event: its change gets sent on the
        /// next tick instead of waiting for the next scan.</summary>
        public static void OnInventoryEvent(Inventory inventory)
        {
            if (inventory != null && owners.ContainsKey(inventory)) announced.Add(inventory);
        }

        /// <summary>Send whatever changed so far, right away, without waiting for the scan.</summary>
        static void SendAnnounced()
        {
            if (announced.Count == 0) return;
            bool client = CoopSession.Role == CoopRole.Client;
            Vector3 at = client && MainGame.PlayerController?.PhysicalBody != null
                ? MainGame.PlayerController.PhysicalBody.transform.position : Vector3.zero;
            bool open = client && ChestLocks.OwnWindowOpen;
            foreach (var inventory in announced.ToList())
            {
                if (!owners.TryGetValue(inventory, out var where)) continue;   // forgotten meanwhile
                var data = where.Key;
                if (data?.UniqueId == null) continue;
                if (client)
                {
                    if (ConveyorSync.IsBelt(data)) continue;
                    // An announced container out of reach is dropped here and left to the regular
                    // scan, which also skips it until it is in reach.
                    if (!open && (data.Position - at).sqrMagnitude > 16f) continue; // back to the scan
                }
                var items = Items(data, where.Value);
                if (items == null) continue;
                string key = Key(data, where.Value);
                int sig = Signature(items);
                // A container seen for the first time only records its signature and is not sent,
                // so the first sighting never overwrites the host.
                bool known = signatures.TryGetValue(key, out var before);
                signatures[key] = sig;
                if (known && before != sig) Send(data, where.Value, items, null);
            }
            announced.Clear();
        }

        /// <summary>Keep the announcement table complete.</summary>
        static void Watch(WgoData data)
        {
            if (data.Inventory != null && !owners.ContainsKey(data.Inventory))
                owners[data.Inventory] = new KeyValuePair<WgoData, Slot>(data, Slot.Inventory);
            if (data.CraftInventory != null && !owners.ContainsKey(data.CraftInventory))
                owners[data.CraftInventory] = new KeyValuePair<WgoData, Slot>(data, Slot.CraftInventory);
        }

        public static void Tick()
        {
            bool host = CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients && CoopSession.IsInGame;
            bool client = CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld;
            if (!host && !client) { announced.Clear(); return; }
            SendAnnounced();
            if (Time.unscaledTime < nextPoll) return;
            // Crude size cap: the table is rebuilt from scans, since Watch re-adds containers as
            // they are seen.
            if (owners.Count > 20000) owners.Clear();
            nextPoll = Time.unscaledTime + PollInterval;
            if (host)
            {
                // Every time a client reaches a new scene, the host sends its contents...
                foreach (var id in CoopSession.ReadyClients.ToList())
                {
                    var p = PlayerSync.Get(id);
                    if (p == null || !p.HasState || string.IsNullOrEmpty(p.Scene)) continue;
                    if (!sentSceneTo.TryGetValue(id, out var last) || last != p.Scene)
                    {
                        sentSceneTo[id] = p.Scene;
                        int n = SendScene(p.Scene, id);
                        CoopLog.Debug($"Sent {n} containers in '{p.Scene}' to {p.Label}.");
                    }
                }
                // ...and whatever changed since is sent to everyone.
                var scenes = new HashSet<string>(CoopSession.ReadyClients
                    .Select(c => PlayerSync.Get(c)?.Scene).Where(s => !string.IsNullOrEmpty(s)));
                foreach (var scene in scenes) SendChanged(scene, null);
            }
            else
            {
                string scene = MainGame.PlayerController?.PlayerData?.currentGameSceneId;
                // While our own chest window is open, changes are sent regardless of reach.
                if (!string.IsNullOrEmpty(scene)) SendChanged(scene, null, ChestLocks.OwnWindowOpen);
            }
        }

        static IEnumerable<WgoData> Containers(string sceneId)
        {
            var scene = MainGame.WorldData?.GetGameSceneDataById(sceneId);
            if (scene == null) yield break;
            var all = scene.wgoDataList;
            for (int i = 0; i < all.Count; i++)
            {
                var data = all[i];
                // Containers that refer to another container's inventory are skipped, so the same
                // stacks are never sent twice.
                if (data?.UniqueId == null || data.Definition == null
                    || data.Definition.hasRefToOtherWgoInventory) continue;   // part of another container
                yield return data;
            }
        }

        static List<Item> Items(WgoData data, Slot slot)
        {
            var inventory = slot == Slot.Inventory ? data.Inventory : data.CraftInventory;
            return inventory?.Data?.Inventory;
        }

        /// <summary>A cheap content signature: item ids, stack order and amounts, nested boxes.</summary>
        static int Signature(List<Item> items, int depth = 0)
        {
            if (items == null) return 0;
            unchecked
            {
                // Wraps silently by design. Example: an empty list gives 17; one null stack gives
                // (17+1)*31 = 558.
                int hash = 17 + items.Count;
                foreach (var item in items)
                {
                    if (item == null) { hash *= 31; continue; }
                    hash = hash * 31 + (item.id?.GetHashCode() ?? 0);
                    hash = hash * 31 + item.Count;
                    // Nested inventories count only two levels deep, which bounds the cost on
                    // deeply boxed items.
                    if (depth < 2 && item.Inventory != null && item.Inventory.Count > 0)
                        hash = hash * 31 + Signature(item.Inventory, depth + 1);
                }
                return hash;
            }
        }

        /// <summary>
        /// The craft slot gets a "#craft" suffix so both slots of one container have separate
        /// signatures.
        /// </summary>
        static string Key(WgoData data, Slot slot) => data.UniqueId.Id + (slot == Slot.Inventory ? "" : "#craft");

        /// <summary>Send every container of the scene whose contents changed since last seen.
        /// Client-side only those within reach of the player, unless
        /// <paramref name="ignoreReach"/> is set.</summary>
        static void SendChanged(string sceneId, ulong? onlyTo, bool ignoreReach = false)
        {
            bool client = CoopSession.Role == CoopRole.Client;
            Vector3 at = client && MainGame.PlayerController?.PhysicalBody != null
                ? MainGame.PlayerController.PhysicalBody.transform.position : Vector3.zero;
            foreach (var data in Containers(sceneId))
            {
                Watch(data);
                // Belts are the conveyor's channel.
                if (client && ConveyorSync.IsBelt(data)) continue;
                bool near = ignoreReach || !client || (data.Position - at).sqrMagnitude <= 16f;
                foreach (var slot in new[] { Slot.Inventory, Slot.CraftInventory })
                {
                    var items = Items(data, slot);
                    if (items == null) continue;
                    string key = Key(data, slot);
                    int sig = Signature(items);
                    bool known = signatures.TryGetValue(key, out var before);
                    signatures[key] = sig;
                    // Out-of-reach changes still update the signature, so they are not sent later
                    // when the player comes near.
                    if (known && before != sig && near) Send(data, slot, items, onlyTo);
                }
            }
        }

        /// <summary>Client-side: send every changed container in the current scene, regardless
        /// of reach.</summary>
        public static void SendChangedEverywhere()
        {
            if (CoopSession.Role != CoopRole.Client || !CoopSession.ClientInWorld) return;
            string scene = MainGame.PlayerController?.PlayerData?.currentGameSceneId;
            if (!string.IsNullOrEmpty(scene)) SendChanged(scene, null, ignoreReach: true);
        }

        static int SendScene(string sceneId, ulong clientId)
        {
            int sent = 0;
            foreach (var data in Containers(sceneId))
            {
                Watch(data);
                foreach (var slot in new[] { Slot.Inventory, Slot.CraftInventory })
                {
                    var items = Items(data, slot);
                    // Empty slots are sent too, so the client clears whatever it still holds there.
                    if (items == null) continue;
                    // Recording the signature first keeps the next scan from sending the same
                    // contents again, unless they changed since last seen; the scan then sends them
                    // to every client.
                    string key = Key(data, slot);
                    int sig = Signature(items);
                    if (!signatures.TryGetValue(key, out var seen) || seen == sig) signatures[key] = sig;
                    Send(data, slot, items, clientId);
                    sent++;
                }
            }
            return sent;
        }

        static void Send(WgoData data, Slot slot, List<Item> items, ulong? onlyTo, ulong? except = null)
        {
            byte[] bytes;
            try { bytes = SerializationUtility.SerializeValue(items, DataFormat.Binary); }
            catch (System.Exception ex) { CoopLog.Error($"Serializing the contents of {data.id} failed", ex); return; }
            using (var buffer = CoopMessages.NewWriter())
            {
                var writer = buffer;
                writer.WriteValueSafe(OpContents);
                CoopMessages.WriteString(ref writer, data.UniqueId.Id);
                writer.WriteValueSafe((byte)slot);
                CoopMessages.WriteBytes(ref writer, bytes);
                if (CoopSession.Role == CoopRole.Client) CoopMessages.SendToHost("GK2Coop.Containers", writer, NetworkDelivery.ReliableSequenced);
                else if (onlyTo != null) CoopMessages.SendTo("GK2Coop.Containers", onlyTo.Value, writer, NetworkDelivery.ReliableSequenced);
                else CoopMessages.SendToReadyClients("GK2Coop.Containers", writer, NetworkDelivery.ReliableFragmentedSequenced, except);
            }
            Sent++;
            CoopLog.Debug($"Sent contents of {data.id} ({slot}, {items.Count} stacks).");
        }

        public static void OnContainers(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte op);
            if (op != OpContents) return;
            string id = CoopMessages.ReadString(ref reader);
            reader.ReadValueSafe(out byte slotByte);
            byte[] bytes = CoopMessages.ReadBytes(ref reader);
            var slot = (Slot)slotByte;
            // The whole message is read before any early return, so the reader is fully consumed
            // either way.
            if (CoopSession.Role == CoopRole.Client && !CoopSession.ClientInWorld) return;
            var data = MainGame.WorldData?.GetWgoData(SGuid.Parse(id));
            var inventory = slot == Slot.Inventory ? data?.Inventory : data?.CraftInventory;
            if (inventory?.Data == null) { CoopLog.Debug($"Container {id} ({slot}) isn't in this world."); return; }
            try
            {
                var items = SafeOdin.Deserialize<List<Item>>(bytes) ?? new List<Item>();
                var before = CoopSession.Role == CoopRole.Host
                    ? new List<Item>(inventory.Data.Inventory ?? new List<Item>()) : null;
                if (before != null)
                {
                    // A client out of reach, or taking from storage it may not take from, is
                    // refused and gets the host's contents back.
                    if (!HostGuard.NearContainer(sender, data)
                        || (slot == Slot.Inventory && ActivityLog.IsStorage(data) && Took(before, items)
                            && HostGuard.RefuseTake(sender, ActivityLog.Called(data.id)))) { Send(data, slot, Items(data, slot), sender); return; }
                }
                Replace(inventory, items, data.id);
                // A vendor's crate changed: redraw the crates.
                if (CoopSession.Role == CoopRole.Client
                    && data.Definition?.interactionType == WGODef.InteractionType.VendorCrate)
                    VendorSync.RedrawCrates();
                if (before != null && slot == Slot.Inventory) ActivityLog.ContentsChanged(sender, data, before, items);
                // The signature is taken from what the inventory actually holds after replacing,
                // so the next scan does not echo this change back.
                signatures[Key(data, slot)] = Signature(Items(data, slot));
                Applied++;
                CoopLog.Debug($"Updated {data.id} ({slot}) from {(CoopSession.Role == CoopRole.Host ? $"client {sender}" : "host")}: {items.Count} stacks.");
                // The host relays the accepted contents to everyone except the client who sent
                // them.
                if (CoopSession.Role == CoopRole.Host) Send(data, slot, Items(data, slot), null, except: sender);
            }
            catch (System.Exception ex) { CoopLog.Error($"Applying the contents of {data.id} failed", ex); }
        }

        /// <summary>True if the new contents contain fewer of something than before: a player took
        /// it out. Plain movements never count.</summary>
        static bool Took(List<Item> before, List<Item> after)
        {
            var remaining = new Dictionary<string, int>();
            foreach (var item in before.Where(i => i?.id != null))
                { remaining.TryGetValue(item.id, out int n); remaining[item.id] = n + Mathf.Max(1, item.Count); }
            foreach (var item in after.Where(i => i?.id != null))
            { remaining.TryGetValue(item.id, out int n); remaining[item.id] = n - Mathf.Max(1, item.Count); }
            return remaining.Values.Any(n => n > 0);
        }

        /// <summary>The container's stacks if they changed since last seen or were never seen
        /// before; null otherwise.</summary>
        public static List<Item> TakeChangedInventory(WgoData data)
        {
            var items = data?.UniqueId != null ? Items(data, Slot.Inventory) : null;
            if (items == null) return null;
            string key = Key(data, Slot.Inventory);
            int sig = Signature(items);
            bool known = signatures.TryGetValue(key, out var before);
            signatures[key] = sig;
            // A container never seen before is returned too, and its signature is recorded either
            // way, so the same contents are only returned once.
            return !known || before != sig ? items : null;
        }

        /// <summary>Replace a remotely applied inventory (e.g. a player's, by CraftSync).</summary>
        public static void ApplyInventory(WgoData data, List<Item> items)
        {
            var inventory = data?.Inventory;
            if (inventory?.Data == null) return;
            Replace(inventory, items, data.id);
            signatures[Key(data, Slot.Inventory)] = Signature(Items(data, Slot.Inventory));
        }

        static void Replace(Inventory inventory, List<Item> items, string what)
        {
            var old = inventory.Data.RemoveAllItems() ?? new List<Item>();
            // An empty list just clears the container.
            if (items != null && items.Count > 0) inventory.Data.AddItemsToInventory(items);
            bool client = CoopSession.Role == CoopRole.Client;
            bool was = CraftSync.ApplyingRemote;
            // Marked as remote while notifying on a client, so our own craft sync does not treat
            // this as a local change; the earlier value is restored afterwards.
            if (client) CraftSync.ApplyingRemote = true;
            try
            {
                // Announce the old stacks gone and the new ones added, so the panel redraws.
                if (old.Count > 0) inventory.NotifyItemsRemoved(old);
                inventory.NotifyItemsAdded(items ?? new List<Item>());
            }
            catch (System.Exception ex) { CoopLog.Debug($"Redrawing {what}'s contents failed: " + ex.Message); }
            finally { CraftSync.ApplyingRemote = was; }
        }

        public static string Describe() => $"tracked={signatures.Count} sent={Sent} applied={Applied}";
    }
}
