using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop;

/// <summary>
/// <para>
/// Fixes to the world as it is loaded.
/// </para>
///
/// <para>
/// Zombies placed twice, bodies kept in two places at once, and stores
/// locked as built that never got built are mended in a save before it is
/// used, and the ways the running game makes such copies are refused.
/// </para>
/// </summary>
internal static class SaveMend
{
    /// <summary>
    /// When the zombie system's update fails with a
    /// <see cref="NullReferenceException"/>, the zombies' lists are mended
    /// and their cache rebuilt; the exception is swallowed only when every
    /// id on the scene is then known again.
    /// </summary>
    [HarmonyPatch(typeof(ZombieSystem), "CustomUpdate")]
    internal static class ZombieLoopGoesOn
    {
        /// <summary>
        /// A Harmony finalizer rethrows whatever it returns; returning null swallows the exception.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            // Other exceptions, or a world not yet loaded, pass through unchanged.
            if (!(__exception is NullReferenceException) ||
                MainGame.WorldData == null || MainGame.ZombieSystemData == null)
                return __exception;

            var data = MainGame.ZombieSystemData;
            var mended = Mend(MainGame.WorldData, data);
            // The cache is rebuilt from the mended lists.
            ZombieCacheField(data) = null;

            // An id the rebuilt cache still does not know means the mend did
            // not help.
            foreach (var uid in data.zombieOnSceneWgoIds)
                if (data.GetZombie(uid) == null)
                    return __exception;

            CoopLog.Warn(
                $"The zombies' list had {mended} bad entries, and its cache was rebuilt.");
            // The failed update is still skipped, but the loop runs on later updates.
            return null;
        }
    }

    /// <summary>
    /// Ids taken and wgos counted, in every place they live: a zombie in the
    /// store is not also in a scene, every wgo id is in the world once, and
    /// every id on the scene names one zombie that is in a scene.
    /// </summary>
    internal static int Mend(WorldData world, ZombieSystemData zombies)
    {
        var mended = 0;

        // The store first: later copies of the same zombie go.
        var drops = zombies.zombieDrops;
        var inDrops = new HashSet<Guid>();
        for (var i = 0; i < drops.Count; i++)
            if (drops[i]?.UniqueId != null)
            {
                if (!inDrops.Add(drops[i].UniqueId.Guid))
                {
                    // Stepping back checks the entry that moved into this place; the first copy
                    // always stays.
                    drops.RemoveAt(i--); // Later ones have no say
                    mended++;
                }
            }

        // Every id can be taken once in the whole save, and a zombie in the
        // store is not in a scene as well.
        var taken = new HashSet<Guid>();
        // Only zombies that stay on a scene end up here.
        var placed = new HashSet<Guid>();
        foreach (var scene in world.gameSceneDataList)
        {
            var list = scene?.wgoDataList;
            for (var i = 0; list != null && i < list.Count; i++)
            {
                var wgo = list[i];
                if (wgo?.UniqueId == null)
                    continue;

                // The store was read first, so a zombie both stored and placed leaves the scene
                // and stays in the store.
                if (!taken.Add(wgo.UniqueId.Guid) ||
                    wgo is ZombieWgoData && inDrops.Contains(wgo.UniqueId.Guid))
                {
                    CoopLog.Info(
                        $"Took a second copy of {wgo.id} ({wgo.UniqueId.Id}) off '{scene.id}'.");
                    list.RemoveAt(i--);
                    mended++;
                }
                else if (wgo is ZombieWgoData)
                    placed.Add(wgo.UniqueId.Guid);
            }
        }

        // The ids on the scene must name a zombie that is in a scene, once.
        var onSceneIds = zombies.zombieOnSceneWgoIds;
        var shown = new HashSet<Guid>();
        // Entries that are null, name no placed zombie, or repeat an id are dropped; the first one
        // stays.
        for (var i = 0; i < onSceneIds.Count; i++)
            if (onSceneIds[i] == null || !placed.Contains(onSceneIds[i].Guid) || !shown.Add(onSceneIds[i].Guid))
            {
                onSceneIds.RemoveAt(i--);
                mended++;
            }

        return mended;
    }

    /// <summary>
    /// An item carrying a zombie's id is kept in one place only: the zombie
    /// in a scene wins, then the host's hands, the partners' carried items,
    /// and the scenes' dropped and queued items, in that order.
    /// </summary>
    public static int MendDrops(WorldData world, ZombieSystemData zombies, PlayerData player)
    {
        // Only ids of zombies in the store or in a scene are looked at; items with any other id
        // are never removed here.
        var known = new HashSet<Guid>();
        foreach (var stored in zombies.zombieDrops)
            if (stored?.UniqueId != null)
                known.Add(stored.UniqueId.Guid);

        var taken = new HashSet<Guid>();
        foreach (var scene in world.gameSceneDataList)
            foreach (var wgo in scene?.wgoDataList ?? new List<WgoData>())
                if (wgo is ZombieWgoData zombie && zombie.UniqueId != null)
                {
                    known.Add(zombie.UniqueId.Guid);
                    // A zombie standing in a scene already holds its id, so every item carrying
                    // that id counts as a second copy.
                    taken.Add(zombie.UniqueId.Guid);
                }

        // Each call records the id it passes, so the first caller keeps the item and later ones
        // lose theirs. For example, a zombie only in the store with its item both in the hands and
        // on the ground keeps the hands' copy, and the ground copy is removed.
        Func<Item, bool> second = item =>
            item?.UniqueId != null && known.Contains(item.UniqueId.Guid) && !taken.Add(item.UniqueId.Guid);

        var mended = 0;
        // The hands are read straight from the private field.
        var hands = player != null ? PlayerHands(player) : null;
        mended += hands?.RemoveAll(i => second(i)) ?? 0;
        mended += PartnerProfiles.MendCarried(second);
        foreach (var scene in world.gameSceneDataList)
        {
            // A drop with no item gives false and is kept.
            mended += scene?.droppedItems?.RemoveAll(d => second(d?.Item)) ?? 0;
            mended += scene?.queuedDrops?.RemoveAll(d => second(d?.Item)) ?? 0;
        }

        return mended;
    }

    /// <summary>
    /// Town buildings locked as built whose building, or any of its level-ups,
    /// is not active anywhere in the world are unlocked again.
    /// </summary>
    public static List<string> MendTownLocks(WorldData world, KnowledgeSystem knowledge)
    {
        var unlocked = new List<string>();
        var built = new HashSet<string>();
        foreach (var scene in world.gameSceneDataList)
            foreach (var wgo in scene?.wgoDataList ?? new List<WgoData>())
                if (wgo?.TownBuildingWgoComponent?.IsActive == true)
                    built.Add(wgo.TownBuildingWgoComponent.TownBuildingId);

        // Walked over a copy, because ids are removed from the list inside the loop.
        foreach (var id in new List<string>(knowledge.lockedTownBuildings))
        {
            var found = false;
            var chain = new HashSet<string>();
            // Follows the level-up chain; chain.Add ends the walk if an id comes round again, and
            // a built level ends it early.
            for (var def = GameBalance.Me.GetDataOrNull<TownBuildingDef>(id);
                 def != null && chain.Add(def.id) && !found;
                 def = string.IsNullOrEmpty(def.lvlUpId) ? null : GameBalance.Me.GetDataOrNull<TownBuildingDef>(def.lvlUpId))
                found = built.Contains(def.id);

            // An id with no definition leaves the chain empty and stays locked.
            if (!found && chain.Count > 0)
            {
                knowledge.lockedTownBuildings.Remove(id);
                unlocked.Add(id);
            }
        }

        return unlocked;
    }

    /// <summary>
    /// Runs every mend on a save, and has the zombies' cache rebuilt.
    /// </summary>
    public static void MendSave(GameSave gameSave)
    {
        if (gameSave?.worldData == null || gameSave.zombieSystemData == null)
            return;

        try
        {
            // Duplicate zombies go first, so the item pass sees each placed zombie once.
            var zombies = Mend(gameSave.worldData, gameSave.zombieSystemData) +
                MendDrops(gameSave.worldData, gameSave.zombieSystemData, gameSave.playerData);
            if (zombies > 0)
                CoopLog.Warn(
                    $"This save had {zombies} leftover(s) of a zombie placed twice: mended.");

            var bodies = BodyCopies.Mend(gameSave);
            if (bodies > 0)
                CoopLog.Warn(
                    $"This save had {bodies} body(ies) in two places at once: each copy is a body of its own now.");

            var locks = gameSave.knowledgeSystem != null
                ? MendTownLocks(gameSave.worldData, gameSave.knowledgeSystem)
                : new List<string>();
            if (locks.Count > 0)
                CoopLog.Warn(
                    $"This save had store(s) locked as built that never got built: {string.Join(", ", locks)}. They can be built again.");
        }
        catch (Exception e)
        {
            CoopLog.Error("Mending the save failed", e);
        }

        // This runs outside the try, so the cache is cleared even when a mend failed partway and
        // left the lists changed.
        ZombieCacheField(gameSave.zombieSystemData) = null;
    }

    private static readonly AccessTools.FieldRef<ZombieSystemData, Dictionary<Guid, ZombieWgoData>> ZombieCacheField =
        AccessTools.FieldRefAccess<ZombieSystemData, Dictionary<Guid, ZombieWgoData>>("cache");
    private static readonly AccessTools.FieldRef<PlayerData, List<Item>> PlayerHands =
        AccessTools.FieldRefAccess<PlayerData, List<Item>>("overheadItems");
}

/// <summary>
/// An item already in the host's hands – the same instance, or a wgo or
/// body item with the same id – is not added again.
/// </summary>
[HarmonyPatch(typeof(PlayerData), "AddOverheadItem")]
internal static class CarriedOnce
{
    private static bool Prefix(PlayerData __instance, Item item)
    {
        if (item == null || __instance.OverheadItems == null)
            return true;

        // Only items linked to a wgo, and bodies, are told apart by their id.
        var byId = item.UniqueId != null && !item.UniqueId.IsEmpty &&
            item.Definition != null &&
            (item.Definition.isLinkedToWgo || BodyCopies.IsBody(item));

        // The same instance always matches; an equal id matches only for wgo-linked items and
        // bodies.
        var same = false;
        foreach (var other in __instance.OverheadItems)
            if (other == item ||
                byId && other?.UniqueId != null &&
                other.UniqueId.Guid == item.UniqueId.Guid)
            {
                same = true;
                break;
            }

        if (!same)
            return true;

        CoopLog.Warn(
            $"{item.id} ({item.UniqueId?.Id}) is already in these hands: left out.");
        // Returning false skips the original, so nothing is added.
        return false;
    }
}

/// <summary>
/// An empty item in the host's hands is not dropped, it is let go of.
/// </summary>
[HarmonyPatch(typeof(PlayerData), "DropOverheadItem", new Type[] { typeof(Item) })]
internal static class EmptyHandsLetGo
{
    private static bool Prefix(PlayerData __instance, Item item)
    {
        // Only an empty item that is really in these hands is removed; every other case falls
        // through to the original drop.
        if (item == null || !item.IsEmpty || __instance.OverheadItems == null ||
            !__instance.OverheadItems.Contains(item))
            return true;

        CoopLog.Warn(
            $"An empty {item.id} ({item.UniqueId?.Id}) was in these hands: let go of.");
        __instance.RemoveOverheadItem(item);
        return false;
    }
}

/// <summary>
/// After an item is put in hand, every empty item left in the host's hands
/// is let go of.
/// </summary>
[HarmonyPatch(typeof(PlayerData), "InsertOverheadItemTo", new Type[] { typeof(WgoData), typeof(Item) })]
internal static class NothingEmptyStaysCarried
{
    private static void Postfix(PlayerData __instance)
    {
        var hands = __instance.OverheadItems;
        if (hands == null)
            return;

        // The matches are gathered before any is removed.
        foreach (var left in hands.Where(i => i != null && i.IsEmpty && i.InventoryCount <= 0)
            .ToList())
        {
            CoopLog.Warn(
                $"An empty {left.id} ({left.UniqueId?.Id}) stayed in these hands: let go of.");
            __instance.RemoveOverheadItem(left);
        }
    }
}

/// <summary>
/// Body items kept in more than one place of a save – a wgo's inventories,
/// the ground, the queued drops or the host's hands – each become a body of
/// their own with a fresh id.
/// </summary>
internal static class BodyCopies
{
    public static bool IsBody(Item item)
    {
        var groups = item?.Definition?.itemGroupIds;
        return groups != null && (groups.Contains("body") || groups.Contains("corpse"));
    }

    internal static int Mend(GameSave save)
    {
        var seen = new HashSet<Guid>();
        // Reference equality, so two items that compare equal are still told apart as objects.
        var objects = new HashSet<object>(new SameObject());
        var mended = 0;

        // The first copy found keeps its id; a later one with the same id,
        // or the very same object found again, gets a fresh one.
        void Check(List<Item> items, string where)
        {
            for (var i = 0; items != null && i < items.Count; i++)
            {
                var item = items[i];
                // Empty items and items linked to a wgo are left to the other mends.
                if (item?.UniqueId == null || item.IsEmpty || !IsBody(item) ||
                    item.Definition.isLinkedToWgo)
                    continue;

                // The object's reference is checked before its id; both sets are always updated.
                var again = !objects.Add(item);
                if (!seen.Add(item.UniqueId.Guid) || again)
                {
                    // The same object in two places is split into two
                    // objects first, so each can carry an id of its own.
                    if (again)
                    {
                        // The deep copy lets each place hold its own object; if it is not an Item,
                        // that place is left as it was and not counted.
                        item = Sirenix.Serialization.SerializationUtility.CreateCopy(item) as Item;
                        if (item == null)
                            continue;
                        items[i] = item;
                    }

                    var oldId = item.UniqueId.Id;
                    GiveOwnId(item);
                    // The fresh id and the copy are recorded, so a later duplicate of either is
                    // caught.
                    seen.Add(item.UniqueId.Guid);
                    objects.Add(item);
                    mended++;
                    CoopLog.Info(
                        $"A second copy of {item.id} {oldId} ({where}) is a body of its own now: {item.UniqueId.Id}.");
                }
            }
        }

        foreach (var scene in save?.worldData?.gameSceneDataList ?? new List<GameSceneData>())
        {
            foreach (var wgo in scene?.wgoDataList ?? new List<WgoData>())
            {
                if (wgo == null)
                    continue;
                Check(InventoryField(wgo)?.Data?.Inventory,
                    $"{wgo.id} in '{scene.id}'");
                Check(CraftInventoryField(wgo)?.Data?.Inventory,
                    $"{wgo.id} in '{scene.id}'");
            }
            foreach (var list in new[] { scene?.droppedItems, scene?.queuedDrops })
                foreach (var drop in list ?? new List<DropData>())
                {
                    if (drop?.Item == null)
                        continue;
                    // Wrapped in a list so Check can swap in a copy, which is then written back to
                    // the drop.
                    var held = new List<Item> { drop.Item };
                    Check(held, $"on the ground in '{scene.id}'");
                    if (held[0] != drop.Item)
                        DropItemField(drop) = held[0];
                }
        }

        if (save?.playerData != null)
            Check(HandsField(save.playerData), "in the host's hands");

        return mended;
    }

    /// <summary>
    /// Gives an item a fresh <c>UniqueId</c>.
    /// </summary>
    public static void GiveOwnId(Item item)
    {
        ItemIdField(item) = new SGuid();
    }

    private static readonly AccessTools.FieldRef<WgoData, Inventory> InventoryField =
        AccessTools.FieldRefAccess<WgoData, Inventory>("inventory");
    private static readonly AccessTools.FieldRef<WgoData, Inventory> CraftInventoryField =
        AccessTools.FieldRefAccess<WgoData, Inventory>("craftInventory");
    private static readonly AccessTools.FieldRef<PlayerData, List<Item>> HandsField =
        AccessTools.FieldRefAccess<PlayerData, List<Item>>("overheadItems");
    private static readonly AccessTools.FieldRef<DropData, Item> DropItemField =
        AccessTools.FieldRefAccess<DropData, Item>("item");
    private static readonly AccessTools.FieldRef<Item, SGuid> ItemIdField =
        AccessTools.FieldRefAccess<Item, SGuid>("uniqueId");

    // Compares by reference, whatever the items' own equality says.
    private sealed class SameObject : IEqualityComparer<object>
    {
        public new bool Equals(object a, object b)
        {
            // On object operands == compares references.
            return a == b;
        }

        public int GetHashCode(object o)
        {
            // This hash ignores any GetHashCode override, matching the reference comparison.
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}

[HarmonyPatch(typeof(ZombieSystemData), "PutZombieFromStoreToGameScene")]
internal static class ZombieGoesOutOnce
{
    // A zombie that is already in the world comes out of the store instead
    // of being placed a second time, and the scene gets the one already there.
    private static bool Prefix(ZombieSystemData __instance, SGuid uniqueId, ref ZombieWgoData __result)
    {
        if (uniqueId == null ||
            !(MainGame.WorldData?.GetWgoData(uniqueId) is ZombieWgoData zombie))
            return true;

        CoopLog.Warn(
            $"Something tried to place {zombie.id} ({uniqueId.Id}), which is already in the world.");
        // The stored copy is removed so it cannot be placed again later.
        __instance.zombieDrops.Remove(zombie);
        // The caller gets the zombie already in the world instead of a new one.
        __result = zombie;
        return false;
    }
}

[HarmonyPatch(typeof(GameSceneData), "AddWgoData", new Type[] { typeof(WgoData), typeof(bool) })]
internal static class NothingGoesInTwice
{
    // A wgo whose id the scene's cache already holds is not added again.
    private static bool Prefix(GameSceneData __instance, WgoData wgoData)
    {
        var cache = SceneCacheField(__instance);
        // With no id or no cache, the original adds the wgo as usual.
        if (wgoData?.UniqueId == null || cache == null ||
            !cache.wgoDataByUidCache.ContainsKey(wgoData.UniqueId.Guid))
            return true;

        CoopLog.Warn(
            $"Something tried to add {wgoData.id} ({wgoData.UniqueId.Id}) to '{__instance.id}' twice.");
        return false;
    }

    private static readonly AccessTools.FieldRef<GameSceneData, WgoDataCache> SceneCacheField =
        AccessTools.FieldRefAccess<GameSceneData, WgoDataCache>("cache");
}
