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
    /// Keeps the zombie list in step between host and partners. The host sends each
    /// zombie made on it to the placed-world clients. Before a save, each zombie's
    /// store item gets the zombie's own id back wherever it carried an id that no
    /// zombie has.
    /// </summary>
    internal static class ZombieStore
    {
        public const byte OpStored = 0x0A;      // host -> placed-world clients

        public static int Sent { get; private set; }

        public static void Reset() { made.Clear(); Sent = 0; }

        /// <summary>
        /// Swaps each carried zombie store item for the zombie's own copy of it,
        /// where the host's zombie list holds one.
        /// </summary>
        public static List<Item> AsHostItems(List<Item> carried)
        {
            if (carried == null || MainGame.ZombieSystemData == null) return carried;
            for (var i = 0; i < carried.Count; i++)
            {
                var item = carried[i];
                // Only items whose definition is linked to a world object can stand for a zombie.
                if (item?.UniqueId == null || item.Definition?.isLinkedToWgo != true) continue;
                var own = Stored(item.UniqueId)?.ZombieItem;
                // Only a non-empty stored copy replaces the item, and only when it is a different
                // object. A zombie with no copy leaves the carried item as it is.
                if (own != null && !own.IsEmpty && own != item) carried[i] = own;
            }
            return carried;
        }

        /// <summary>
        /// The zombie in the current zombie list with this id, also by the old id of
        /// an item that RepairSave gave the zombie's own.
        /// </summary>
        public static ZombieWgoData Stored(SGuid id)
        {
            var collection = MainGame.ZombieSystemData;
            if (collection == null || id == null) return null;
            var zombie = collection.GetZombie(id);
            // Carried items saved before RepairSave may still hold the old item id, so a miss on
            // the direct id is retried through the old-id-to-zombie-id map.
            if (zombie == null && repaired.TryGetValue(id.Guid, out var own)) zombie = collection.GetZombie(own);
            // A zombie that GetZombie finds but that is not in zombieDrops counts as not stored,
            // and null is returned.
            if (zombie == null || !collection.zombieDrops.Contains(zombie)) return null;
            return zombie;
        }

        private static readonly AccessTools.FieldRef<ZombieSystemData, Dictionary<Guid, ZombieWgoData>> CacheField =
            AccessTools.FieldRefAccess<ZombieSystemData, Dictionary<Guid, ZombieWgoData>>("cache");
        private static readonly AccessTools.FieldRef<PlayerData, List<Item>> OverheadField =
            AccessTools.FieldRefAccess<PlayerData, List<Item>>("overheadItems");
        private static readonly MethodInfo DropViewUpdateMethod = AccessTools.Method(typeof(DropView), "UpdateView");
        private static readonly MethodInfo RefreshOverheadMethod = AccessTools.Method(typeof(PlayerData), "RefreshOverheadVisuals");

        // old item id → the zombie's own id, filled by RepairSave.
        private static readonly Dictionary<Guid, SGuid> repaired = new Dictionary<Guid, SGuid>();

        /// <summary>
        /// Gives each zombie's store item the zombie's own id where the item carried an
        /// id that no zombie has, and does the same for copies of those items lying on
        /// the ground or carried by a player.
        /// </summary>
        public static void RepairSave(GameSave save)
        {
            // The map is rebuilt on every save, so Stored only resolves old ids from the most
            // recent repair.
            repaired.Clear();
            var data = save?.zombieSystemData;
            var scenes = save?.worldData?.gameSceneDataList;
            if (data?.zombieDrops == null) return;

            // Scene zombies count only when their id is listed in zombieOnSceneWgoIds. A missing
            // list is treated as empty.
            var onScene = new HashSet<Guid>((data.zombieOnSceneWgoIds ?? new List<SGuid>())
                .Where(g => g != null).Select(g => g.Guid));
            var zombies = data.zombieDrops.Where(z => z?.UniqueId != null).ToList();
            if (scenes != null)
                foreach (var scene in scenes)
                    if (scene?.wgoDataList != null)
                        zombies.AddRange(scene.wgoDataList.OfType<ZombieWgoData>()
                            .Where(z => z.UniqueId != null && onScene.Contains(z.UniqueId.Guid)));
            // This holds every zombie's own id. An item id found here belongs to some zombie and
            // is never taken over.
            var known = new HashSet<Guid>(zombies.Select(z => z.UniqueId.Guid));

            foreach (var zombie in zombies)
            {
                var item = zombie.ZombieItem;
                if (item?.UniqueId == null || item.IsEmpty || item.UniqueId.Guid == zombie.UniqueId.Guid) continue;
                if (known.Contains(item.UniqueId.Guid)) continue; // another zombie's own id — adopting it would leave two entries on one id
                repaired[item.UniqueId.Guid] = new SGuid(zombie.UniqueId.Guid);
                CoopLog.Info($"Zombie {zombie.Name} ({zombie.UniqueId.Id}): its item had the id {item.UniqueId.Id}, which no zombie has; gave it the zombie's own.");
                // The id object is changed in place, so everything sharing that SGuid instance
                // sees the new id.
                item.UniqueId.SetGuid(zombie.UniqueId);
            }
            // When nothing was repaired, there are no old ids for the ground and carried copies to
            // match.
            if (repaired.Count == 0) return;

            // Copies of the same items on the ground or carried get the zombie's id too.
            var copies = 0;
            if (scenes != null)
                foreach (var scene in scenes)
                    copies += Relink(scene?.droppedItems?.Select(d => d?.Item))
                            + Relink(scene?.queuedDrops?.Select(d => d?.Item));
            // The host's own carried items are read from the private overheadItems field, and each
            // client player's carried items are read the same way.
            copies += Relink(save.playerData != null ? OverheadField(save.playerData) : null);
            foreach (var player in save.clientPlayers ?? new List<NetworkPlayer>())
                copies += Relink(player?.playerData != null ? OverheadField(player.playerData) : null);
            CoopLog.Info($"Gave {repaired.Count} zombie(s) their own id back on their item, and {copies} copies of it on the ground or carried.");
        }

        private static int Relink(IEnumerable<Item> items)
        {
            var relinked = 0;
            foreach (var item in items ?? Enumerable.Empty<Item>())
                if (item?.UniqueId != null && repaired.TryGetValue(item.UniqueId.Guid, out var own)) { item.UniqueId.SetGuid(own); relinked++; }
            return relinked;
        }

        // Zombies made on the host since the last Tick.
        private static readonly List<ZombieWgoData> made = new List<ZombieWgoData>();

        public static void OnMade(ZombieWgoData zombie)
        {
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasWorldClients) return;
            // A zombie created twice before the next Tick is queued and sent only once.
            if (zombie?.UniqueId == null || made.Contains(zombie)) return;
            made.Add(zombie);
        }

        /// <summary>
        /// Sends each zombie made since the last call to the placed-world clients, as
        /// long as it is still in the host's zombie list.
        /// </summary>
        public static void Tick()
        {
            if (made.Count == 0) return;
            // The pending list is copied and cleared before the role check, so zombies noted while
            // hosting are dropped rather than kept once this side stops hosting or has no world
            // clients.
            var due = made.ToList();
            made.Clear();
            var collection = MainGame.ZombieSystemData;
            // Even when this returns early, the pending zombies have already been cleared above.
            if (CoopSession.Role != CoopRole.Host || !CoopSession.HasWorldClients || collection == null) return;
            foreach (var zombie in due)
                if (collection.zombieDrops.Contains(zombie)) SendStored(zombie);
        }

        private static void SendStored(ZombieWgoData zombie)
        {
            byte[] blob;
            try { blob = WorldTransfer.SerializeObject(zombie); }
            catch (Exception ex) { CoopLog.Warn($"Packing the new zombie {zombie.UniqueId.Id} failed: {ex.Message}"); return; }

            using (var writer = CoopMessages.NewWriter())
            {
                var message = writer;
                message.WriteValueSafe(OpStored);
                CoopMessages.WriteString(ref message, zombie.UniqueId.Id);
                CoopMessages.WriteBytes(ref message, blob);
                // Delivery is reliable and sequenced, so clients receive new zombies in the order
                // they were made.
                CoopMessages.SendToWorldClients("GK2Coop.Zombies", message, NetworkDelivery.ReliableSequenced);
            }
            Sent++;
            CoopLog.Info($"New zombie {zombie.Name} ({zombie.UniqueId.Id}) sent to the partners' zombie lists ({blob.Length} bytes).");
        }

        public static void OnStored(ref FastBufferReader reader)
        {
            // Both fields are read before any early return, so the whole message is always
            // consumed.
            var uid = CoopMessages.ReadString(ref reader);
            var blob = CoopMessages.ReadBytes(ref reader);
            var collection = MainGame.ZombieSystemData;
            if (!CoopSession.ClientInWorld || collection == null) return;

            var guid = SGuid.Parse(uid);
            // A zombie the client already has in its world data is not added to the zombie list as
            // well.
            if (MainGame.WorldData?.GetWgoData(guid) != null) return; // it's in our world already

            ZombieWgoData zombie;
            try { zombie = WorldTransfer.DeserializeObject(blob) as ZombieWgoData; }
            catch (Exception ex) { CoopLog.Warn($"Reading the host's new zombie {uid} failed: {ex.Message}"); return; }
            // The id inside the blob must match the id in the message header, or the zombie is
            // ignored.
            if (zombie?.UniqueId == null || zombie.UniqueId.Id != uid) { CoopLog.Warn($"The host's new zombie {uid} didn't match; left out."); return; }

            zombie.PrepareForGameBase();
            // Any entry already holding this id is removed first, so the list never ends up with
            // two zombies on one id.
            collection.zombieDrops.RemoveAll(z => z?.UniqueId != null && z.UniqueId.Id == uid);
            collection.zombieDrops.Add(zombie);
            // The private cache field is cleared after zombieDrops changes, so it does not keep
            // the list's earlier contents.
            CacheField(collection) = null;
            CoopLog.Info($"The host's new zombie {zombie.Name} ({uid}) is in our zombie list.");

            Redraw(guid.Guid);
        }

        /// <summary>
        /// Redraws whatever shows the zombie's store item with this id: drop views on
        /// the ground, the local player's carried items and the remote players' carry.
        /// </summary>
        private static void Redraw(Guid guid)
        {
            try
            {
                // Only drop views whose item carries this id are redrawn.
                foreach (var view in UnityEngine.Object.FindObjectsByType<DropView>(FindObjectsSortMode.None))
                {
                    var item = view != null ? view.Data?.Item : null;
                    if (item?.UniqueId != null && item.UniqueId.Guid == guid) DropViewUpdateMethod?.Invoke(view, null);
                }
                var player = MainGame.PlayerData;
                if (player != null && (OverheadField(player) ?? new List<Item>()).Any(i => i?.UniqueId != null && i.UniqueId.Guid == guid))
                    RefreshOverheadMethod?.Invoke(player, null);
                // Every remote player's carry is refreshed, whatever they hold. The list is copied
                // in case refreshing changes it.
                foreach (var remote in PlayerSync.Remotes.ToList()) PlayerSync.RefreshCarry(remote);
            }
            catch (Exception ex) { CoopLog.Debug($"Redrawing zombie {guid}: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Notes each zombie drop made by the zombie list, so the host can send it on to
    /// the partners.
    /// </summary>
    [HarmonyPatch(typeof(ZombieSystemData), "CreateZombieDrop")]
    internal static class NewZombiesReachPartners
    {
        private static void Postfix(ZombieWgoData __result)
        {
            // Exceptions are caught here so that a failure never escapes into the game's
            // CreateZombieDrop.
            try { ZombieStore.OnMade(__result); }
            catch (Exception ex) { CoopLog.Debug("Noting a new zombie failed: " + ex.Message); }
        }
    }
}
