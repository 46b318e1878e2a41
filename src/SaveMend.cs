/*
 * Repairs a loaded save so that each zombie, body and carried item exists in one place only, and
 * guards the live game against new duplicates. MendSave runs the passes in a set order: Mend
 * cleans the zombie store, the scene objects and the on-scene id list. MendDrops then removes
 * carried or dropped copies, BodyCopies gives duplicated bodies their own ids,
 * RepairsLeftBroken.Find notes wgos to fix, and MendTownLocks frees buildings. The zombie cache is
 * cleared last so it is rebuilt from the mended lists. Harmony patches refuse duplicates as they
 * happen. RepairsLeftBroken keeps static pending state that Find fills and Tick, called repeatedly
 * once the world is in, works off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using UnityEngine.SceneManagement;
using HarmonyLib;
using Sirenix.Serialization;

namespace GK2Coop
{
    /// <summary>
    /// Mends saves in which a zombie ended up placed twice: in the store and in a scene, or in two scenes.
    /// A zombie listed as on the scene that cannot be looked up makes the game's zombie update end in a
    /// NullReferenceException, and every living zombie stands still from then on.
    /// </summary>
    internal static class SaveMend
    {
        /// <summary>Mends the store of a save; how many things it took off. Safe to run often.</summary>
        public static int Mend(WorldData world, ZombieSystemData zombies)
        {
            // Counts every entry removed by all three passes below.
            int taken = 0;

            // Holds the store's zombie uids. The first entry with a uid is kept and later ones go:
            // for store uids A, B, A only the third entry is removed and taken becomes 1. Null
            // entries and entries without a uid are kept and never counted.
            var seen = new HashSet<Guid>();
            var drops = zombies.zombieDrops;
            for (int i = 0; i < drops.Count; i++)
                if (drops[i]?.UniqueId != null && !seen.Add(drops[i].UniqueId.Guid))
                {
                    // The index steps back after RemoveAt so the entry that shifted into slot i is
                    // checked next.
                    drops.RemoveAt(i--);
                    taken++;
                }

            // Scene objects by uid, and the zombies among them.
            var known = new HashSet<Guid>();
            // Ends up holding exactly the scene zombies that survived: placed once in the scenes
            // and absent from the store.
            var sceneZombies = new HashSet<Guid>();
            // The order of gameSceneDataList decides which duplicate survives, since the first
            // scene met keeps it.
            foreach (var scene in world.gameSceneDataList)
            {
                var list = scene?.wgoDataList;
                for (int i = 0; list != null && i < list.Count; i++)
                {
                    var wgo = list[i];
                    // Objects without a uid are kept and never enter known.
                    if (wgo?.UniqueId == null) continue;
                    // The same uid a second time in the scenes, or a zombie the store still holds: the first scene it is in keeps it, the store keeps its own.
                    if (!known.Add(wgo.UniqueId.Guid) || (wgo is ZombieWgoData && seen.Contains(wgo.UniqueId.Guid)))
                    {
                        CoopLog.Info($"Took a second copy of {wgo.id} ({wgo.UniqueId.Id}) off '{scene.id}'.");
                        list.RemoveAt(i--);
                        taken++;
                        continue;
                    }
                    // Only the single surviving scene copy of a zombie reaches this line.
                    if (wgo is ZombieWgoData) sceneZombies.Add(wgo.UniqueId.Guid);
                }
            }

            // An on-scene id is kept only if it is non-null, names a zombie in sceneZombies, and is met
            // for the first time. With ids [A, null, A, C] and only A in sceneZombies, [A] remains and
            // taken grows by 3.
            var onScene = zombies.zombieOnSceneWgoIds;
            var keptOnScene = new HashSet<Guid>();
            for (int i = 0; i < onScene.Count; i++)
                if (onScene[i] == null || !sceneZombies.Contains(onScene[i].Guid) || !keptOnScene.Add(onScene[i].Guid))
                {
                    onScene.RemoveAt(i--);
                    taken++;
                }

            // A second run on lists it already mended returns 0, because every pass keeps first
            // occurrences.
            return taken;
        }

        /// <summary>
        /// Takes off leftover copies of a zombie that is already in the store or in the world; how many it took off.
        /// </summary>
        public static int MendDrops(WorldData world, ZombieSystemData zombies, PlayerData player)
        {
            // Every zombie the save knows something about. A leftover copy keeps the unique id of the zombie it was copied from.
            var known = new HashSet<Guid>();
            foreach (var zombie in zombies.zombieDrops)
                if (zombie?.UniqueId != null) known.Add(zombie.UniqueId.Guid);
            // Starts with every scene zombie. A zombie held only in the store is missing from it,
            // so the first item copy of that zombie met later is kept.
            var alreadyPlaced = new HashSet<Guid>();
            foreach (var scene in world.gameSceneDataList)
                foreach (var wgo in scene?.wgoDataList ?? new List<WgoData>())
                    if (wgo is ZombieWgoData zombie && zombie.UniqueId != null)
                    {
                        known.Add(zombie.UniqueId.Guid);
                        alreadyPlaced.Add(zombie.UniqueId.Guid);
                    }

            // Has a side effect: Add marks the uid as placed. Items matching a scene zombie are
            // always leftovers. For a store-only zombie Z with copies in the host's hands and on
            // the ground, the hands copy is kept and the ground copy is removed, so the order of
            // the calls below decides which copy survives.
            bool IsLeftover(Item item) => item?.UniqueId != null && known.Contains(item.UniqueId.Guid) && !alreadyPlaced.Add(item.UniqueId.Guid);

            int taken = 0;

            // Leftover copies in the host's hands, in a partner's hands and on the ground of every scene.
            var hands = player != null ? PlayerHands(player) : null;
            // Nothing is removed when there is no player or the hands field is null.
            taken += hands?.RemoveAll(IsLeftover) ?? 0;
            // Gets the same predicate, and with it the same alreadyPlaced set that the host's
            // hands have already marked.
            taken += PartnerProfiles.MendCarried(IsLeftover);
            foreach (var scene in world.gameSceneDataList)
            {
                // Drops without an item are never leftovers and stay in place.
                taken += scene?.droppedItems?.RemoveAll(d => IsLeftover(d?.Item)) ?? 0;
                taken += scene?.queuedDrops?.RemoveAll(d => IsLeftover(d?.Item)) ?? 0;
            }

            return taken;
        }

        /// <summary>
        /// Unlocks town buildings the save holds as locked while neither they nor any of their upgrades stand active in the world,
        /// so they can be built again. Returns the ids it unlocked.
        /// </summary>
        public static List<string> MendTownLocks(WorldData world, KnowledgeSystem knowledge)
        {
            // Never returns null; missing world or knowledge gives an empty list.
            var cleared = new List<string>();
            if (world == null || knowledge == null) return cleared;
            // Town building ids of every active town building component across all scenes.
            var held = new HashSet<string>();
            foreach (var scene in world.gameSceneDataList)
                foreach (var wgo in scene?.wgoDataList ?? new List<WgoData>())
                    if (wgo?.TownBuildingWgoComponent?.IsActive == true)
                        held.Add(wgo.TownBuildingWgoComponent.TownBuildingId);

            // Iterates a copy because Remove below changes the set of locked buildings.
            foreach (var id in new List<string>(knowledge.lockedTownBuildings))
            {
                // Becomes true if the locked id or any definition reached through its lvlUpId
                // chain stands active.
                bool chainActive = false;
                // Stops the walk at a definition met twice, so a chain A to B to A ends after B.
                var seen = new HashSet<string>();
                // Walks the upgrade chain. For locked A with A to B to C, where only C is active,
                // chainActive turns true at C and A stays locked.
                for (var step = GameBalance.Me.GetDataOrNull<TownBuildingDef>(id);
                     step != null && seen.Add(step.id) && !chainActive;
                     step = string.IsNullOrEmpty(step.lvlUpId) ? null : GameBalance.Me.GetDataOrNull<TownBuildingDef>(step.lvlUpId))
                    chainActive = held.Contains(step.id);
                // seen stays empty when the id has no definition in GameBalance, so such locks are
                // left alone.
                if (!chainActive && seen.Count > 0)
                {
                    knowledge.lockedTownBuildings.Remove(id);
                    cleared.Add(id);
                }
            }
            return cleared;
        }

        public static void MendSave(GameSave gameSave)
        {
            // With world or zombie data missing, this returns before the cache reset below.
            if (gameSave?.worldData == null || gameSave.zombieSystemData == null) return;
            // A failing step skips the steps after it, but the cache reset below still runs.
            try
            {
                // Mend runs first, so MendDrops builds its sets from a store and scenes that are
                // already free of duplicates.
                int taken = Mend(gameSave.worldData, gameSave.zombieSystemData)
                    + MendDrops(gameSave.worldData, gameSave.zombieSystemData, gameSave.playerData);
                if (taken > 0) CoopLog.Warn($"This save had {taken} leftover(s) of a zombie placed twice: mended.");

                // Runs after the zombie passes and covers bodies anywhere in the save.
                int apart = BodyCopies.Mend(gameSave);
                if (apart > 0) CoopLog.Warn($"This save had {apart} body(ies) in two places at once: each copy is a body of its own now.");

                // Only notes what to repair once the world is in; the save itself is not changed here.
                try { RepairsLeftBroken.Find(gameSave.worldData); }
                catch (Exception e) { CoopLog.Error("Looking for repairs left broken failed", e); }

                // Locks are left unchanged when the save has no knowledge system.
                var cleared = gameSave.knowledgeSystem == null ? new List<string>() : MendTownLocks(gameSave.worldData, gameSave.knowledgeSystem);
                if (cleared.Count > 0)
                    CoopLog.Warn("This save had store(s) locked as built that never got built: " + string.Join(", ", cleared) + ". They can be built again.");
            }
            catch (Exception e) { CoopLog.Error("Mending the save failed", e); }

            // In all code paths: the cache is built again from the mended lists.
            ZombieCacheField(gameSave.zombieSystemData) = null;
        }

        /// <summary>
        /// The "cache" dictionary of ZombieSystemData, from Guid to zombie data, reached by field
        /// name through Harmony.
        /// </summary>
        static readonly AccessTools.FieldRef<ZombieSystemData, Dictionary<Guid, ZombieWgoData>> ZombieCacheField =
            AccessTools.FieldRefAccess<ZombieSystemData, Dictionary<Guid, ZombieWgoData>>("cache");

        /// <summary>
        /// The "overheadItems" list that MendDrops treats as the host's hands.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerData, List<Item>> PlayerHands =
            AccessTools.FieldRefAccess<PlayerData, List<Item>>("overheadItems");

        /// <summary>
        /// When the game's zombie update ends in a NullReferenceException, mends the zombie lists and lets the
        /// update go on, as long as every zombie listed as on the scene can then be looked up.
        /// </summary>
        [HarmonyPatch(typeof(ZombieSystem), "CustomUpdate")]
        internal static class ZombieLoopGoesOn
        {
            /// <summary>
            /// Harmony calls this after CustomUpdate, with or without an exception. Returning null
            /// swallows the exception and returning it rethrows it. A null exception is not a
            /// NullReferenceException, so it is returned as the same null, and other exceptions
            /// pass through unchanged.
            /// </summary>
            static Exception Finalizer(Exception __exception)
            {
                if (__exception is not NullReferenceException || MainGame.WorldData == null || MainGame.ZombieSystemData == null)
                    return __exception;

                var zombies = MainGame.ZombieSystemData;
                // Only the zombie pass runs here; carried items, bodies and locks are left as they
                // are.
                int taken = Mend(MainGame.WorldData, zombies);
                ZombieCacheField(zombies) = null;   // in all code paths
                // If something else was wrong too, the error still appears.
                foreach (var id in zombies.zombieOnSceneWgoIds)
                    if (zombies.GetZombie(id) == null) return __exception;
                CoopLog.Warn($"The zombies' list had {taken} bad entries, and its cache was rebuilt.");
                // The update that threw is not run again; the next CustomUpdate call works on the
                // mended lists and rebuilt cache.
                return null;
            }
        }
    }

    /// <summary>
    /// Keeps an item from going into the player's hands twice: the very same object, or a second copy with the same
    /// unique id of an item linked to a wgo or of a body.
    /// </summary>
    [HarmonyPatch(typeof(PlayerData), "AddOverheadItem")]
    internal static class CarriedOnce
    {
        /// <summary>
        /// Returning false skips AddOverheadItem. Items with a non-empty uid that are linked to a
        /// wgo or are bodies are compared by uid, all others only by reference. Two objects sharing
        /// a wgo-linked uid: the second is refused. Two plain items sharing a uid: both go in.
        /// </summary>
        static bool Prefix(PlayerData __instance, Item item)
        {
            if (item == null || __instance.OverheadItems == null) return true;
            bool byUid = item.UniqueId != null && !item.UniqueId.IsEmpty
                         && item.Definition != null && (item.Definition.isLinkedToWgo || BodyCopies.IsBody(item));
            foreach (var held in __instance.OverheadItems)
            {
                // Skips a held item that is a different object and either is not compared by uid
                // or has another uid.
                if (held != item && (!byUid || held?.UniqueId == null || held.UniqueId.Guid != item.UniqueId.Guid)) continue;
                CoopLog.Warn($"{item.id} ({item.UniqueId?.Id}) is already in these hands: left out.");
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Dropping an empty item the hands hold only lets go of it.
    /// </summary>
    [HarmonyPatch(typeof(PlayerData), "DropOverheadItem", new Type[] { typeof(Item) })]
    internal static class EmptyHandsLetGo
    {
        // Applies only to an empty item the hands actually hold; any other call runs the original
        // drop. Returning false means nothing lands on the ground.
        static bool Prefix(PlayerData __instance, Item item)
        {
            if (item == null || !item.IsEmpty || __instance.OverheadItems == null || !__instance.OverheadItems.Contains(item)) return true;
            CoopLog.Warn($"An empty {item.id} ({item.UniqueId?.Id}) was in these hands: let go of.");
            __instance.RemoveOverheadItem(item);
            return false;
        }
    }

    /// <summary>
    /// After an item is put into a wgo, lets go of every empty item still in the hands.
    /// </summary>
    [HarmonyPatch(typeof(PlayerData), "InsertOverheadItemTo", new Type[] { typeof(WgoData), typeof(Item) })]
    internal static class NothingEmptyStaysCarried
    {
        // Runs after every insert, whatever its outcome.
        static void Postfix(PlayerData __instance)
        {
            var hands = __instance.OverheadItems;
            if (hands == null) return;
            // Works on a snapshot because RemoveOverheadItem changes the list. An item reporting
            // IsEmpty but with InventoryCount above zero stays held.
            foreach (var item in hands.Where(i => i != null && i.IsEmpty && !(i.InventoryCount > 0)).ToList())
            {
                CoopLog.Warn($"An empty {item.id} ({item.UniqueId?.Id}) stayed in these hands: let go of.");
                __instance.RemoveOverheadItem(item);
            }
        }
    }

    /// <summary>Bodies that are in two places of a save at once: the same unique id, or the very same object.</summary>
    internal static class BodyCopies
    {
        /// <summary>
        /// False for a null item or definition, or a null group list; true if the groups contain
        /// "body" or "corpse".
        /// </summary>
        public static bool IsBody(Item item)
        {
            var groups = item?.Definition?.itemGroupIds;
            return groups != null && (groups.Contains("body") || groups.Contains("corpse"));
        }

        /// <summary>
        /// Inventories and the drop item are reached by field name so Check can read and replace
        /// list entries.
        /// </summary>
        static readonly AccessTools.FieldRef<WgoData, Inventory> InventoryField =
            AccessTools.FieldRefAccess<WgoData, Inventory>("inventory");
        static readonly AccessTools.FieldRef<WgoData, Inventory> CraftInventoryField =
            AccessTools.FieldRefAccess<WgoData, Inventory>("craftInventory");
        static readonly AccessTools.FieldRef<PlayerData, List<Item>> HandsField =
            AccessTools.FieldRefAccess<PlayerData, List<Item>>("overheadItems");
        static readonly AccessTools.FieldRef<DropData, Item> DropItemField =
            AccessTools.FieldRefAccess<DropData, Item>("item");

        /// <summary>Compares by reference.</summary>
        sealed class SameObject : IEqualityComparer<object>
        {
            /// <summary>
            /// Compares by reference, and RuntimeHelpers.GetHashCode ignores any hashing override,
            /// so one object in two lists is found even if Item defines its own equality.
            /// </summary>
            public bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }

        /// <summary>Gives every second copy of a body a unique id of its own, copying it first where the very same object is in two places; returns how many it mended.</summary>
        public static int Mend(GameSave save)
        {
            // Both sets are shared by every Check call, so across the whole save the first place a
            // body's uid is met keeps it.
            var seen = new HashSet<Guid>();
            var objects = new HashSet<object>(new SameObject());
            int mended = 0;
            void Check(List<Item> items, string where)
            {
                for (int i = 0; items != null && i < items.Count; i++)
                {
                    var item = items[i];
                    // Leaves empty items, non-bodies, wgo-linked items and items without a uid
                    // untouched.
                    if (item?.UniqueId == null || item.IsEmpty || !IsBody(item) || item.Definition.isLinkedToWgo) continue;
                    bool sameObject = !objects.Add(item);
                    // Three cases: a new uid on a new object is kept. A seen uid on another object
                    // gets a new id. An object met again is copied first and the copy gets the new
                    // id.
                    if (seen.Add(item.UniqueId.Guid) && !sameObject) continue;
                    // The Odin copy replaces only this slot, so the earlier place keeps the
                    // original object. A copy that fails the cast to Item leaves the slot as it
                    // was.
                    if (sameObject) { item = SerializationUtility.CreateCopy(item) as Item; if (item == null) continue; items[i] = item; }
                    string was = item.UniqueId.Id;
                    GiveOwnId(item);
                    // Records the new id and object so later checks treat them as already met.
                    seen.Add(item.UniqueId.Guid);
                    objects.Add(item);
                    mended++;
                    CoopLog.Info($"A second copy of {item.id} {was} ({where}) is a body of its own now: {item.UniqueId.Id}.");
                }
            }
            // Order of traversal per scene: wgo inventories, craft inventories, dropped items,
            // then queued drops; the host's hands come last. A body in both a scene and the hands
            // is therefore renamed in the hands.
            foreach (var scene in save?.worldData?.gameSceneDataList ?? new List<GameSceneData>())
            {
                foreach (var wgo in scene?.wgoDataList ?? new List<WgoData>())
                    if (wgo != null) { Check(InventoryField(wgo)?.Data?.Inventory, $"{wgo.id} in '{scene.id}'"); Check(CraftInventoryField(wgo)?.Data?.Inventory, $"{wgo.id} in '{scene.id}'"); }
                foreach (var drops in new[] { scene?.droppedItems, scene?.queuedDrops })
                    foreach (var drop in drops ?? new List<DropData>())
                        if (drop?.Item != null)
                        {
                            // A drop holds one item, so it is wrapped in a one-item list that
                            // Check can replace; a copy is written back to the drop below.
                            var list = new List<Item> { drop.Item };
                            Check(list, $"on the ground in '{scene.id}'");
                            if (!ReferenceEquals(list[0], drop.Item)) DropItemField(drop) = list[0];
                        }
            }
            if (save?.playerData != null) Check(HandsField(save.playerData), "in the host's hands");
            return mended;
        }

        /// <summary>Gives the item a new unique id.</summary>
        public static void GiveOwnId(Item item) => ItemIdField(item) = new SGuid();

        /// <summary>
        /// Writes the item's uniqueId field by name; GiveOwnId sets it to a freshly constructed
        /// SGuid.
        /// </summary>
        static readonly AccessTools.FieldRef<Item, SGuid> ItemIdField =
            AccessTools.FieldRefAccess<Item, SGuid>("uniqueId");
    }

    /// <summary>A zombie the store would place while it is already in the world: it is taken out of the store and the one already placed is returned.</summary>
    [HarmonyPatch(typeof(ZombieSystemData), "PutZombieFromStoreToGameScene")]
    internal static class ZombieGoesOutOnce
    {
        /// <summary>
        /// If the uid already resolves in the world to a zombie, the original placement is skipped.
        /// That zombie is removed from the store list and returned as the result. A null uid, or
        /// any other outcome, runs the original.
        /// </summary>
        static bool Prefix(ZombieSystemData __instance, SGuid uniqueId, ref ZombieWgoData __result)
        {
            if (uniqueId == null || !(MainGame.WorldData?.GetWgoData(uniqueId) is ZombieWgoData placed)) return true;
            CoopLog.Warn($"Something tried to place {placed.id} ({uniqueId.Id}), which is already in the world.");
            __instance.zombieDrops.Remove(placed);
            __result = placed;
            return false;
        }
    }

    /// <summary>Refuses a wgo whose unique id the scene already holds.</summary>
    [HarmonyPatch(typeof(GameSceneData), "AddWgoData", new Type[] { typeof(WgoData), typeof(bool) })]
    internal static class NothingGoesInTwice
    {
        static readonly AccessTools.FieldRef<GameSceneData, WgoDataCache> SceneCacheField =
            AccessTools.FieldRefAccess<GameSceneData, WgoDataCache>("cache");

        // Only the scene's own uid cache is checked, so the same uid in another scene is not
        // caught here. With no cache yet, the original always runs.
        static bool Prefix(GameSceneData __instance, WgoData wgoData)
        {
            var cache = SceneCacheField(__instance);
            if (wgoData?.UniqueId == null || cache == null || !cache.wgoDataByUidCache.ContainsKey(wgoData.UniqueId.Guid)) return true;
            CoopLog.Warn($"Something tried to add {wgoData.id} ({wgoData.UniqueId.Id}) to '{__instance.id}' twice.");
            return false;
        }
    }

    /// <summary>
    /// Wgos a repair craft is made in whose repair was reached but that kept their broken look: found when a save is mended,
    /// and repaired by running their repair event again once their view is loaded.
    /// </summary>
    internal static class RepairsLeftBroken
    {
        /// <summary>
        /// Selects craft defs by globalScriptOnCraftEnd and is also the event name fired again in
        /// Tick.
        /// </summary>
        const string RepairScript = "repair";
        const string Repaired = "repaired";
        /// <summary>
        /// Set on a held view while it waits and cleared in Done.
        /// </summary>
        const ChunkingIgnoreType ForMend = ChunkingIgnoreType.NonInteractable | ChunkingIgnoreType.Active;

        // One try a second at most.
        static float nextTry;

        /// <summary>Unique ids of the wgos still to repair.</summary>
        static readonly List<string> pending = new List<string>();
        /// <summary>The saved game values of a wgo.</summary>
        static readonly AccessTools.FieldRef<WgoData, GameRes> Values =
            AccessTools.FieldRefAccess<WgoData, GameRes>("gameRes");

        /// <summary>The view each pending wgo is kept loaded with until it is done.</summary>
        static readonly Dictionary<string, Wgo> holding = new Dictionary<string, Wgo>();
        /// <summary>
        /// Uids whose waiting reason has been logged, so passes once a second don't repeat it.
        /// </summary>
        static readonly HashSet<string> toldWaiting = new HashSet<string>();

        /// <summary>Notes every wgo a repair craft is made in that is not interactable, has reached its repair and doesn't show the repaired look.</summary>
        public static void Find(WorldData world)
        {
            // Each save load starts from empty state.
            pending.Clear();
            holding.Clear();
            toldWaiting.Clear();

            var balance = GameBalance.Me;
            if (world?.gameSceneDataList == null || balance?.craftDefs == null) return;

            // Every wgo id a repair craft is made in.
            var catalogued = new HashSet<string>(
                balance.craftDefs
                    .Where(c => c != null && c.globalScriptOnCraftEnd == RepairScript && c.craftsIn != null)
                    .SelectMany(c => c.craftsIn)
                    .Where(id => !string.IsNullOrEmpty(id)));
            // With no repair crafts in the balance, nothing can be pending.
            if (catalogued.Count == 0) return;

            foreach (var scene in world.gameSceneDataList)
            {
                if (scene?.wgoDataList == null) continue;
                foreach (var wgo in scene.wgoDataList)
                {
                    if (wgo?.UniqueId == null || wgo.id == null) continue;
                    // A wgo must be of a catalogued id, not interactable, have a main part, and
                    // show a variation other than repaired.
                    if (!catalogued.Contains(wgo.id) || wgo.IsInteractable || wgo.MainWgoPartData == null || wgo.MainWgoPartData.variationId == Repaired) continue;
                    var data = Values(wgo);
                    // Wgos whose game values lack this key are skipped.
                    if (data == null || !data.Has("reached_bronze")) continue;
                    pending.Add(wgo.UniqueId.Id);
                    CoopLog.Warn($"{wgo.id} had its repair done but kept its broken look ('{wgo.MainWgoPartData.variationId}'): repaired once the world is in.");
                }
            }
        }

        /// <remarks>Not run on a client.</remarks>
        public static void Tick()
        {
            // At most one pass per second of unscaled time, which Time.timeScale doesn't slow.
            if (pending.Count == 0 || UnityEngine.Time.unscaledTime < nextTry) return;
            // Runs only in the game scene with a world, and never on a client; pending entries
            // stay until these hold.
            if (MainGame.Instance == null || MainGame.Instance.gameState != MainGame.GameState.GameScene || MainGame.WorldData == null || CoopSession.Role == CoopRole.Client) return;
            // The next try is set only after the checks pass, so a blocked call retries on the
            // next Tick.
            nextTry = UnityEngine.Time.unscaledTime + 1f;
            // Iterates a copy because Done removes from pending.
            foreach (var uid in new List<string>(pending))
            {
                var data = MainGame.WorldData.GetWgoData(SGuid.Parse(uid));
                // A wgo that is gone or already shows the repaired look needs nothing more.
                if (data?.MainWgoPartData == null || data.MainWgoPartData.variationId == Repaired) { Done(uid); continue; }
                var wgo = GameScene.GetWgoViewGlobal(data.UniqueId);
                // Stays pending and is tried again on a later pass.
                if (wgo == null) { Waiting(uid, data, "its area isn't loaded here yet"); continue; }
                try
                {
                    // Records the current view for this uid so Done can clear its flags.
                    if (!holding.TryGetValue(uid, out var other) || other != wgo)
                        holding[uid] = wgo;   // kept loaded until done
                    // A failure here is only logged; the repair below still runs.
                    ChunkedObjectUtility.UpdateFlag(wgo, ForMend, true);
                }
                catch (Exception e) { CoopLog.Debug($"Loading {data.id}'s view for its repair failed: {e.Message}"); }
                // Variations not yet filled means the look cannot be set yet, so the uid waits
                // while its view stays held.
                if (data.MainWgoPartData.AvailableVariations == null || data.MainWgoPartData.AvailableVariations.Count == 0)
                {
                    Waiting(uid, data, "its looks aren't loaded yet");
                    continue;
                }
                try
                {
                    // Fires the repair event first; if the look is still not repaired afterwards,
                    // the wgo is made non-interactable and set to repaired directly.
                    data.FireEvent(RepairScript);
                    if (data.MainWgoPartData.variationId != Repaired)
                    {
                        data.IsInteractable = false;
                        data.ApplyWgoPartState(Repaired, -1);
                        CoopLog.Info($"{data.id}'s repair script left its look '{data.MainWgoPartData.variationId}': set to 'repaired' directly.");
                    }
                    CoopLog.Info($"{data.id}'s repair script ran again: now '{data.MainWgoPartData.variationId}'.");
                }
                catch (Exception e) { CoopLog.Warn($"Running {data.id}'s repair again failed: {e.Message}"); }
                // Reached after success or failure, so a failed repair is not tried again.
                Done(uid);
            }
        }

        /// <summary>
        /// Logs each uid's waiting reason once until Done clears it.
        /// </summary>
        static void Waiting(string uid, WgoData data, string why)
        {
            if (toldWaiting.Add(uid)) CoopLog.Info($"{data.id}'s repair waits: {why}.");
        }

        /// <summary>
        /// Removes the uid from all state and clears the flags on its held view; errors while
        /// clearing are ignored.
        /// </summary>
        static void Done(string uid)
        {
            pending.Remove(uid);
            toldWaiting.Remove(uid);
            if (holding.TryGetValue(uid, out var wgo))
            {
                holding.Remove(uid);
                try { if (!(wgo is null)) ChunkedObjectUtility.UpdateFlag(wgo, ForMend, false); }
                catch { }
            }
        }
    }

}
