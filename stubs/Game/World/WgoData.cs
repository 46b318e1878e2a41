// Stand-in of the game's own assembly (not the real game): world object data (WgoData) and its parts.
using System;
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using UnityEngine;

[Serializable]
public class InteractionEvent
{
    public string str;
    public bool isFake;
    public InteractionEvent() { }
    public InteractionEvent(string str, bool isFake) { this.str = str; this.isFake = isFake; }
}

[Serializable]
public class TownBuildingWgoComponent
{
    public bool IsActive;
    public string TownBuildingId;
}

[Serializable]
public class SpawnWGOComponent
{
    public int SpawnStages;
}

[Serializable]
public class WgoData : ICraftable
{
    public string id;
    public SGuid uniqueId = new SGuid();
    public Vector3 position;
    public string worldId;
    public string customTag = "";
    public bool isTempObject;
    public GameRes gameRes = new GameRes();
    public GameResStr gameResStr = new GameResStr();
    public Inventory inventory = new Inventory();
    public Inventory craftInventory = new Inventory();
    public bool isHidden;
    public bool isInteractable = true;
    public SGuid workerId;
    public Action OnWorkerChanged;
    public bool customDeathWasTriggered;
    public Action customDeathCallback;
    public SGuid takenDockPointsParentSGuid;
    public List<InteractionEvent> events = new List<InteractionEvent>();
    public List<PerkData> activePerks = new List<PerkData>();
    public List<WgoPartData> additionalWgoPartsData = new List<WgoPartData>();
    public WgoPartData mainWgoPartData = new WgoPartData();
    public List<SGuid> workbenchParents = new List<SGuid>();
    public List<SGuid> attachedWorkbenchExtensions = new List<SGuid>();
    public List<Item> droppedItems = new List<Item>();
    public List<SermonResultData> storedSermonResults = new List<SermonResultData>();
    public List<string> firedEvents = new List<string>();
    public List<string> animatorCalls = new List<string>();
    public bool isDead;
    public Vector2 movableDirection;
    public float delayedEventsTime;
    public bool preparedForGame;

    public WgoData() { }
    public WgoData(string id, Vector3 position, string worldId) { this.id = id; this.position = position; this.worldId = worldId; }
    public WgoData(string id, Vector3 position, string worldId, string customTag, bool isTempObject) : this(id, position, worldId)
    {
        this.customTag = customTag;
        this.isTempObject = isTempObject;
    }

    public SGuid UniqueId => uniqueId;
    public string Id => uniqueId?.Id;
    public Vector3 Position { get => position; set => position = value; }
    public string WorldId { get => worldId; set => worldId = value; }
    public string CustomTag { get => customTag; set => customTag = value; }
    public WGODef Definition => GameBalance.Me?.GetDataOrNull<WGODef>(id);
    public Inventory Inventory => inventory;
    public Inventory CraftInventory => craftInventory;
    public Inventory CraftableObjectCraftInventory => craftInventory;
    public GameResStr GameResStr => gameResStr;
    public List<InteractionEvent> Events => events;
    public List<PerkData> ActivePerks => activePerks;
    public List<WgoPartData> AdditionalWgoPartsData => additionalWgoPartsData;
    public WgoPartData MainWgoPartData => mainWgoPartData;
    public List<SGuid> WorkbenchParents => workbenchParents;
    public List<SGuid> AttachedWorkbenchExtensions => attachedWorkbenchExtensions;
    public SGuid LinkedFromTownBuildingUniqueId { get; set; }
    public SGuid LinkedToTownBuildingUniqueId { get; set; }
    public CraftComponent CraftComponent { get; set; }
    public CraftableType CraftableType { get; set; }
    public AutoCrafterOrderPlacer AutoCrafterOrderPlacer { get; set; }
    public WorldZoneData WorldZoneData { get; set; }
    public HPComponent HpComponent { get; set; }
    public TownBuildingWgoComponent TownBuildingWgoComponent { get; set; }
    public SpawnWGOComponent SpawnWGOComponent { get; set; } = new SpawnWGOComponent();
    [NonSerialized] private IWorker worker;
    public IWorker Worker => worker;
    public Vector3 BubblePos => position + new Vector3(0f, 2f, 0f);
    public Vector2 MovableDirection { get => movableDirection; set => movableDirection = value; }
    public Vector3 MovablePositionWithoutDirectionChange { get => position; set => position = value; }

    public bool IsHidden { get => isHidden; set => isHidden = value; }
    public bool IsInteractable { get => isInteractable; set => isInteractable = value; }

    public float GetGameRes(string type) => gameRes.GetWithoutSystemsCheck(type, 0f);
    public int GetGameResInt(string type) => (int)gameRes.GetWithoutSystemsCheck(type, 0f);
    public void SetGameRes(string type, float value) => gameRes.SetWithoutSystemsCheck(type, value);
    public void AddGameRes(string type, float value) => gameRes.SetWithoutSystemsCheck(type, GetGameRes(type) + value);
    public void SubGameRes(string type, float value) => gameRes.SetWithoutSystemsCheck(type, GetGameRes(type) - value);
    public void MultiplyGameRes(string type, float value) => gameRes.SetWithoutSystemsCheck(type, GetGameRes(type) * value);

    public bool HasPerk(string perkId) => activePerks.Any(p => p?.id == perkId);
    public void AddNewPerk(string perkId) { if (!HasPerk(perkId)) activePerks.Add(new PerkData(perkId)); }
    public void RemovePerk(PerkData perk) { activePerks.Remove(perk); }
    public void RemovePerk(string perkId) { activePerks.RemoveAll(p => p?.id == perkId); }

    public void AddWgoPart(string partId, string variationId, int rotationIndex) =>
        additionalWgoPartsData.Add(new WgoPartData { id = partId, variationId = variationId, rotationIndex = rotationIndex });
    public void RemoveWgoPart(string partId) => additionalWgoPartsData.RemoveAll(p => p?.id == partId);
    public void ApplyWgoPartState(string variationId, int rotationIndex) => mainWgoPartData.TryApplyState(uniqueId, variationId, rotationIndex);

    public void AddWorkbenchParent(SGuid parent) { if (!workbenchParents.Contains(parent)) workbenchParents.Add(parent); }
    public void RemoveWorkbenchParent(SGuid parent) => workbenchParents.Remove(parent);
    public void AddWorkbenchExtension(SGuid extension) { if (!attachedWorkbenchExtensions.Contains(extension)) attachedWorkbenchExtensions.Add(extension); }
    public void RemoveWorkbenchExtension(SGuid extension) => attachedWorkbenchExtensions.Remove(extension);

    public void AddInteractionEvent(string id, bool isFake = false) => events.Add(new InteractionEvent(id, isFake));
    public void RemoveInteractionEvent(string id) => events.RemoveAll(e => e?.str == id);
    public bool FireInteractionEvent()
    {
        if (events.Count == 0) return false;
        InteractionEvent first = events[0];
        events.RemoveAt(0);
        firedEvents.Add(first?.str);
        return true;
    }
    public void FireEvent(string eventName) => firedEvents.Add(eventName);

    public bool TrySetWorker(IWorker worker, SGuid dockPointParent)
    {
        if (this.worker != null) return false;
        this.worker = worker;
        workerId = (worker as WgoData)?.UniqueId;
        OnWorkerChanged?.Invoke();
        return true;
    }
    public void ClearWorker()
    {
        worker = null;
        workerId = null;
        OnWorkerChanged?.Invoke();
    }
    public void OccupyDockPoint(SGuid dockPointParent) => takenDockPointsParentSGuid = dockPointParent;
    public void UnOccupyDockPoint() => takenDockPointsParentSGuid = null;

    public MultiInventory GetCraftableMultiInventory(bool excludeWorkerInventory) => new MultiInventory(new List<Inventory> { inventory, craftInventory });
    public void MakeDrop(Item item) { if (item != null) droppedItems.Add(item); }
    public void DropStoredTechPoints(Vector3? position) { }

    public void ForceDeath() { HandleDeath(); }
    public void HandleDeath()
    {
        isDead = true;
        RunLogicsAfterDeath();
    }
    private void RunLogicsAfterDeath()
    {
        Action callback = customDeathCallback;
        customDeathCallback = null;
        customDeathWasTriggered = true;
        callback?.Invoke();
    }

    public void NotifyApplyTool(bool isFirstHit) => animatorCalls.Add("tool");
    public void SetStateToAnimator(AnimationState animationState) => animatorCalls.Add("state:" + animationState);
    public void SetLayerWeightToAnimator(int layerIndex, float weight) => animatorCalls.Add("layer:" + layerIndex + "=" + weight);
    public void SetTriggerToAnimator(string triggerName) => animatorCalls.Add("trigger:" + triggerName);
    public void SetCustomAnimationTrigger(string triggerName) => animatorCalls.Add("custom:" + triggerName);
    public void OnTeleportToTransitPoint(Vector3 from, Vector3 to) => position = to;
    public void UpdateDelayedEvents(float deltaTime) => delayedEventsTime += deltaTime;
    public void PrepareForGame() => preparedForGame = true;
}

[Serializable]
public class ConveyorWgoData : WgoData
{
    public ConveyorComponent conveyorComponent;
    public List<SGuid> hardConnectedWGOs = new List<SGuid>();
    public ConveyorWgoData() { }
    public ConveyorWgoData(ConveyorElementType type, string id, Vector3 position, string worldId) : base(id, position, worldId)
    {
        // A belt cell gets a cell's component, a chest a chest's with one empty slot on each side; the component knows its piece.
        conveyorComponent = type == ConveyorElementType.Cell ? new ConveyorCellComponent()
            : type == ConveyorElementType.Chest ? ConveyorChestComponent.WithSlots() : new ConveyorComponent();
        conveyorComponent.elementType = type;
        conveyorComponent.wgoDataUniqueId = UniqueId;
        conveyorComponent.wgoData = this;
        CraftableType = CraftableType.CONVEYOR;
    }
    public ConveyorComponent ConveyorComponent => conveyorComponent;
    public List<SGuid> HardConnectedWGOs => hardConnectedWGOs;
}

[Serializable]
public class WgoPartData
{
    public string id;
    public string variationId = "";
    public int rotationIndex;
    public List<string> AvailableVariations = new List<string>();
    public List<DockPointData> dockPoints = new List<DockPointData>();

    public int DockPointsCount => dockPoints.Count;
    public DockPointData GetDockPointByIndex(int index) => index >= 0 && index < dockPoints.Count ? dockPoints[index] : null;
    public int GetStateHash() => ((variationId ?? "").GetHashCode() * 31) + rotationIndex;
    public bool TryApplyState(SGuid parent, string variationId, int rotationIndex)
    {
        if (variationId == null) return false;
        this.variationId = variationId;
        if (rotationIndex >= 0) this.rotationIndex = rotationIndex;
        return true;
    }
}

[Serializable]
public class DockPointData
{
    public Baked BakedData = new Baked();
    public Direction Direction;
    public Vector3 offset;
    public SGuid OccupiedBy;
    public bool IsOccupied => OccupiedBy != null;
    public Vector3 GetPosFrom(Vector3 parentPosition) => parentPosition + offset;
    public void Occupy(SGuid by) => OccupiedBy = by;
    public void UnOccupy() => OccupiedBy = null;

    [Serializable]
    public class Baked
    {
        public bool DontUseForWorkerPlacement;
        public bool IsForZombie;
    }
}

public enum Direction { None, Up, Down, Left, Right }
