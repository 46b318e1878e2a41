// Stand-in of the game's own assembly (not the real game): zombies — worker zombie data, the zombie system
// and its store of zombies, work activities, skins, cremation.
using System;
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using UnityEngine;

public enum ZombieType
{
    None, Crafter, CrafterUnlimited, ConveyorCrafter, Gardener, Quarryman, Alchemist, Cannon, Companion,
    Caretaker, CARETAKER = Caretaker, ConveyorTransporter, CONVEYOR_TRANSPORTER = ConveyorTransporter, supplier, Fighter
}

namespace LazyBearTechnology
{
    public interface IWorker
    {
        Inventory WorkerInventory { get; }
    }

    public interface IWorkActivity
    {
    }

    public class ZombieCraftActivity : IWorkActivity
    {
        public WgoData Station;
        public ZombieWgoData Zombie;

        public ZombieCraftActivity(WgoData station, ZombieWgoData zombie) { Station = station; Zombie = zombie; }
    }

    [Serializable]
    public class ZombieTalentData
    {
        public string id;
        public int curTalentValue;
        public List<string> studiedLevelUps = new List<string>();
    }

    [Serializable]
    public class BodyZombieStartItemsSerializedItemProperty
    {
        public List<Item> items = new List<Item>();
    }

    public static class ZombieSkinHelper
    {
        public static void ApplySkinToZombieWgoData(ZombieWgoData zombie, int faceId, int hairId, string skinId, string hairMaterial)
        {
            if (zombie == null) return;
            zombie.faceId = faceId;
            zombie.hairId = hairId;
            zombie.skinId = skinId;
            zombie.hairMaterial = hairMaterial;
        }
    }

    public static class CrematoriumCremation
    {
        public static int releasedBodies;

        public static bool IsCrematableOverhead(Item item) => item != null && !item.IsEmpty && (item.id == "body_corpse" || IsWorkerZombie(item));

        public static bool IsWorkerZombie(Item item) => item != null && item.id == "body_zombie";

        public static void ReleaseBodyLimit(bool workerZombie, SGuid zombieId)
        {
            if (!workerZombie) return;
            releasedBodies++;
            var zombies = MainGame.ZombieSystemData;
            if (zombies == null || zombieId == null) return;
            zombies.zombieDrops.RemoveAll(z => z?.UniqueId == zombieId);
            zombies.zombieOnSceneWgoIds.Remove(zombieId);
            zombies.ResetCache();
        }
    }
}

[Serializable]
public class ZombieWgoData : WgoData, IWorker
{
    public enum ZombieQuarrymanState { Idle, GoingToWork, Working, Carrying }
    public enum ZombieGardenerState { Idle, GoingToBed, Working, Returning }
    public enum ZombieCaretakerState { Idle, GoingToPick, Carrying, Delivering }
    public enum ZombieConveyorTransporterState { Idle, GoingToPick, Carrying, Delivering }

    [NonSerialized] private IWorkActivity currentActivity;
    private SGuid attachedWgoDataUniqueId;
    [NonSerialized] private WgoData attachedWgoData;
    private SGuid gardenerStation;
    private AnimationState curAnimState;
    private Item zombieItem;
    private bool nameRandomed;
    private string name;

    public ZombieType zombieType;
    public SGuid equippedHand = SGuid.Empty;
    public SGuid equippedArmor = SGuid.Empty;
    public SGuid equippedCollar = SGuid.Empty;
    public SGuid equippedWeapon = SGuid.Empty;
    public List<ZombieTalentData> talentData = new List<ZombieTalentData>();
    public List<string> disabledTalentLevelUps = new List<string>();
    public int techRed;
    public int techBlue;
    public int techGreen;
    public List<SGuid> crafterOrders = new List<SGuid>();
    public int faceId;
    public int hairId;
    public string skinId;
    public string hairMaterial;
    public float updatedTime;
    public int toolChanges;

    public event Action<bool> OnAnimationStateChanged;

    public ZombieWgoData() { }
    public ZombieWgoData(string id, Vector3 position, string worldId) : base(id, position, worldId) { }

    public ZombieType ZombieType { get => zombieType; set => zombieType = value; }
    public string Name => name;
    public Item ZombieItem => zombieItem;
    public WgoData AttachedWgoData => attachedWgoData;
    public List<SGuid> CrafterOrders => crafterOrders;
    public Inventory WorkerInventory => Inventory;

    public Item CaretakerPortableItem { get; set; }
    public Item GardenerPortableItem { get; set; }
    public Item ConveyorTransporterPortableItem { get; set; }
    public ZombieQuarrymanState QuarrymanState { get; private set; }
    public ZombieGardenerState GardenerState { get; set; }
    public ZombieCaretakerState CaretakerState { get; set; }
    public ZombieConveyorTransporterState ConveyorTransporterState { get; set; }

    public void SetName(string newName, bool randomed)
    {
        name = newName;
        nameRandomed = randomed;
    }

    public void SetZombieItem(Item item) { zombieItem = item; }

    public void CustomUpdate(float deltaTime) { updatedTime += deltaTime; }

    public void PrepareForGameBase() { PrepareForGame(); }

    public void InvokeOnAnimationStateChanged(bool instant) { OnAnimationStateChanged?.Invoke(instant); }

    public void EnsureEquipmentSlotGuids()
    {
        equippedHand ??= SGuid.Empty;
        equippedArmor ??= SGuid.Empty;
        equippedCollar ??= SGuid.Empty;
        equippedWeapon ??= SGuid.Empty;
    }

    public void AttachToCraftWgoData(SGuid stationId, Item zombie, DockPointData dock) => Attach(stationId, zombie);
    public void AttachToConveyorCraftWgoData(SGuid stationId, Item zombie, DockPointData dock) => Attach(stationId, zombie);

    private void Attach(SGuid stationId, Item zombie)
    {
        attachedWgoDataUniqueId = stationId;
        attachedWgoData = MainGame.WorldData?.GetWgoData(stationId);
        if (zombie != null) zombieItem = zombie;
        attachedWgoData?.TrySetWorker(this, stationId);
    }

    public bool CrafterIsEnoughMastery(WgoData wgoData)
    {
        var def = wgoData?.CraftComponent?.CurrentCraftElement?.Def;
        return def == null || GetMasteryLevelForTalentBranch(wgoData.Definition?.talent, def) >= def.talentLock;
    }

    public int GetMasteryLevelForTalentBranch(string talentId, CraftDefBase def) => GetTalentBranch(talentId)?.curTalentValue ?? 0;

    public ZombieTalentData GetTalentBranch(string talentId) => talentData.Find(t => t?.id == talentId);

    public bool IsTalentLevelUpStudied(string levelUpId) => talentData.Any(t => t?.studiedLevelUps != null && t.studiedLevelUps.Contains(levelUpId));

    public TalentLevelUpDef.State GetLevelUpState(TalentLevelUpDef def)
    {
        if (def == null || GetTalentBranch(def.talentId) == null) return TalentLevelUpDef.State.Locked;
        if (IsTalentLevelUpStudied(def.id)) return TalentLevelUpDef.State.Purchased;
        return TalentLevelUpDef.State.Available;
    }

    public void PurchaseTalentLevelUp(TalentLevelUpDef def, bool free)
    {
        var branch = def != null ? GetTalentBranch(def.talentId) : null;
        if (branch == null || branch.studiedLevelUps.Contains(def.id)) return;
        branch.studiedLevelUps.Add(def.id);
    }

    public void CrafterOnOrderAdded(OrderBase order)
    {
        if (order?.UniqueId != null && !crafterOrders.Contains(order.UniqueId)) crafterOrders.Add(order.UniqueId);
    }

    public void CrafterOnOrderRemoved(OrderBase order)
    {
        if (order?.UniqueId != null) crafterOrders.Remove(order.UniqueId);
    }

    public void CrafterOnOrderExecuted(OrderBase order)
    {
        if (order?.UniqueId != null) crafterOrders.Remove(order.UniqueId);
    }

    public void CrafterOnToolChanged() { toolChanges++; }
    public void ConveyorCrafterOnToolChanged() { toolChanges++; }
    public void GardenerOnToolChanged() { toolChanges++; }
    public void QuarrymanOnToolChanged() { toolChanges++; }
    public void FighterOnEquipmentChange() { toolChanges++; }
}

[Serializable]
public class ZombieSystemData
{
    public List<ZombieWgoData> zombieDrops = new List<ZombieWgoData>();
    public List<SGuid> zombieOnSceneWgoIds = new List<SGuid>();
    [NonSerialized] private Dictionary<Guid, ZombieWgoData> cache;

    public void ResetCache() { cache = null; }

    public ZombieWgoData GetZombie(SGuid uniqueId)
    {
        if (uniqueId == null) return null;
        if (cache == null)
        {
            cache = new Dictionary<Guid, ZombieWgoData>();
            foreach (var zombie in zombieDrops)
                if (zombie?.UniqueId != null) cache[zombie.UniqueId.Guid] = zombie;
            foreach (var id in zombieOnSceneWgoIds)
                if (id != null && MainGame.WorldData?.GetWgoData(id) is ZombieWgoData placed) cache[id.Guid] = placed;
        }
        return cache.TryGetValue(uniqueId.Guid, out var found) ? found : null;
    }

    public ZombieWgoData CreateZombieDrop(string wgoId, Vector3 position, string worldId, Item bodyItem, string collarId, string name, bool nameRandomed)
    {
        var zombie = new ZombieWgoData(wgoId, position, worldId);
        if (bodyItem?.UniqueId != null) zombie.uniqueId = bodyItem.UniqueId;
        zombie.SetZombieItem(bodyItem);
        if (name != null) zombie.SetName(name, nameRandomed);
        zombieDrops.Add(zombie);
        cache = null;
        return zombie;
    }

    private ZombieWgoData PutZombieFromStoreToGameScene(SGuid uniqueId)
    {
        var zombie = zombieDrops.Find(z => z?.UniqueId == uniqueId);
        if (zombie == null) return null;
        zombieDrops.Remove(zombie);
        zombieOnSceneWgoIds.Add(zombie.UniqueId);
        MainGame.WorldData?.AddWgoData(zombie);
        cache = null;
        return zombie;
    }

    public ZombieWgoData PutZombieFromStoreToGameSceneAsCommon(PlayerData player, Item zombieItem, string sceneId, Vector3 position, Direction direction)
    {
        var zombie = zombieItem != null ? zombieDrops.Find(z => z?.UniqueId == zombieItem.UniqueId) : null;
        if (zombie == null)
        {
            zombie = new ZombieWgoData("zombie", position, sceneId);
            zombie.SetZombieItem(zombieItem);
            zombieDrops.Add(zombie);
        }
        zombie.Position = position;
        zombie.WorldId = sceneId;
        return PutZombieFromStoreToGameScene(zombie.UniqueId);
    }
}

public class ZombieSystem : ICustomUpdatable
{
    public float time;

    public void CustomUpdate(float deltaTime)
    {
        time += deltaTime;
        var zombies = MainGame.ZombieSystemData;
        if (zombies == null) return;
        foreach (var id in zombies.zombieOnSceneWgoIds.ToList())
            zombies.GetZombie(id)?.CustomUpdate(deltaTime);
    }
}

public class ZombiePorterSystem : ICustomUpdatable
{
    public float updatedTime;

    public void CustomUpdate(float deltaTime) { updatedTime += deltaTime; }
}
