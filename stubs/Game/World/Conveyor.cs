// Stand-in of the game's own assembly (not the real game): conveyor belts, their links and their steps. WorldBelts: the
// balance's conveyor belt and conveyor chest, which build mode lays (ConveyorBuildPointer, stubs/Game/World/Build.cs), and
// the chest's slot window (ChooseSlot: the player picks an item for one of the chest's slots).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class ConveyorConnectionData
{
    public SGuid connectedUniqueId;
    public Direction connectionDirection;
}

[Serializable]
public class ConveyorChestSlotData
{
    public SGuid conveyorWgoDataUniqueId;
    public int slotIndex;
    public string slotItemId;
    public Direction slotPosDirection;
    public void SetItemSlotId(string itemId) => slotItemId = itemId;
    public void Clear()
    {
        conveyorWgoDataUniqueId = null;
        slotItemId = null;
    }
}

[Serializable]
public class ConveyorMovableItemData
{
    public string itemId;
    public Direction direction;
    public bool isCommon;
    public ConveyorMovableItemData() { }
    public ConveyorMovableItemData(string itemId, Direction direction, bool isCommon)
    {
        this.itemId = itemId;
        this.direction = direction;
        this.isCommon = isCommon;
    }
}

[Serializable]
public class ConveyorComponent
{
    public ConveyorElementType elementType;
    public SGuid wgoDataUniqueId;
    [NonSerialized] public ConveyorWgoData wgoData;
    public List<ConveyorConnectionData> connectorsData = new List<ConveyorConnectionData>();
    public List<ConveyorConnectionData> occupiedConnectorsData = new List<ConveyorConnectionData>();
    public List<Direction> occupiedConnectorsDirections = new List<Direction>();
    [NonSerialized] public Dictionary<SGuid, ConveyorWgoData> parentsData = new Dictionary<SGuid, ConveyorWgoData>();
    public List<SGuid> childIds = new List<SGuid>();
    public ConveyorMovableItemData InItem;
    public ConveyorMovableItemData OutItem;
    public int partStateUpdates;

    public ConveyorWgoData WgoData => wgoData;
    public Dictionary<SGuid, ConveyorWgoData> ParentsData => parentsData;

    public void Disconnect(ConveyorWgoData piece, ConveyorConnectionType type)
    {
        if (piece?.UniqueId == null) return;
        List<ConveyorConnectionData> list = type == ConveyorConnectionType.Occupied ? occupiedConnectorsData : connectorsData;
        foreach (var connection in list.Where(c => c?.connectedUniqueId == piece.UniqueId).ToList())
        {
            list.Remove(connection);
            if (type == ConveyorConnectionType.Occupied) occupiedConnectorsDirections.Remove(connection.connectionDirection);
        }
    }
    public void DisconnectChilds() => childIds.Clear();
    public void RemoveParentData(ConveyorWgoData parent) { if (parent?.UniqueId != null) parentsData.Remove(parent.UniqueId); }
    public void UpdateWgoPartState() => partStateUpdates++;
}

[Serializable] public class ConveyorCellComponent : ConveyorComponent { }
[Serializable] public class ConveyorCellUndergroundComponent : ConveyorComponent { }
[Serializable] public class ConveyorCellStationComponent : ConveyorComponent { }
[Serializable] public class ConveyorSplitterComponent : ConveyorComponent { }
[Serializable] public class ConveyorWorkbenchComponent : ConveyorComponent { }
[Serializable]
public class ConveyorChestComponent : ConveyorComponent
{
    public List<ConveyorChestSlotData> SlotsData = new List<ConveyorChestSlotData>();
    internal static ConveyorChestComponent WithSlots()
    {
        var chest = new ConveyorChestComponent();
        foreach (var side in new[] { Direction.Up, Direction.Down, Direction.Left, Direction.Right })
            chest.SlotsData.Add(new ConveyorChestSlotData { slotPosDirection = side });
        return chest;
    }
}
[Serializable] public class ConveyorChestOutComponent : ConveyorComponent { public List<ConveyorChestSlotData> SlotsData = new List<ConveyorChestSlotData>(); }

[Serializable]
public class ConveyorSystemData
{
    public List<ConveyorComponent> conveyorComponents = new List<ConveyorComponent>();
}

public class ConveyorSystem : ICustomUpdatable
{
    public float time;
    public void CustomUpdate(float deltaTime)
    {
        var before = time;
        time += deltaTime;
        OnUpdated?.Invoke();
        if (Mathf.Floor(time) > Mathf.Floor(before)) Step();
    }

    // Once a second: each item moves on to the piece linked on its way (if that one is free), a chest with a slot item puts
    // one out on that slot's side, and the belts play the step ("Out").
    private void Step()
    {
        var list = Components;
        if (list == null) return;
        var moved = new HashSet<ConveyorComponent>();
        foreach (var piece in list.Where(c => c?.InItem != null).ToList())
        {
            if (moved.Contains(piece)) continue;
            var link = piece.connectorsData.FirstOrDefault(l => l.connectionDirection == piece.InItem.direction);
            var next = link == null ? null : (MainGame.WorldData?.GetWgoData(link.connectedUniqueId) as ConveyorWgoData)?.ConveyorComponent;
            if (next == null || next.InItem != null) continue;
            next.InItem = piece.InItem;
            piece.InItem = null;
            moved.Add(next);
        }
        foreach (var chest in list.OfType<ConveyorChestComponent>().Where(c => c.InItem == null))
        {
            var slot = chest.SlotsData.FirstOrDefault(s => !string.IsNullOrEmpty(s.slotItemId));
            if (slot != null) chest.InItem = new ConveyorMovableItemData(slot.slotItemId, slot.slotPosDirection, true);
        }
        LazyBearTechnology.LazySingleton<ConveyorSystemAnimationOrchestrator>.Instance?.SetState("Out");
    }
    public Action OnUpdated;
    public int cacheRebuilds;
    private List<ConveyorComponent> Components => MainGame.Instance?.GameSave?.conveyorSystemData?.conveyorComponents;

    public void AddConveyorObject(ConveyorComponent component)
    {
        var list = Components;
        if (component != null && list != null && !list.Contains(component)) list.Add(component);
    }
    public void RemoveConveyorObject(ConveyorComponent component) => Components?.Remove(component);
    private void ReconstructConveyorsCache() => cacheRebuilds++;
}

public class ConveyorSystemAnimationOrchestrator : MonoBehaviour
{
    public string State;
    public void SetState(string name) => State = name;
}

public class ConveyorSoundSystem : MonoBehaviour
{
    public bool IsPaused;
    public void PauseSounds() => IsPaused = true;
    public void PlaySounds() => IsPaused = false;
}

public class ConveyorAnimator : MonoBehaviour
{
    public bool registered;
    public void TryRegister() => registered = true;
}

public static class WorldBelts
{
    public const string Belt = "conveyor_belt", Chest = "conveyor_chest";
    public static readonly BuildingDef BuildBelt = new BuildingDef { id = "build_conveyor_belt", wgoId = Belt };
    public static readonly BuildingDef BuildChest = new BuildingDef { id = "build_conveyor_chest", wgoId = Chest };

    internal static void AddDefs(GameBalance balance)
    {
        if (balance == null || balance.data.ContainsKey(Belt)) return;
        var belt = new WGODef { id = Belt, conveyorType = ConveyorElementType.Cell };
        balance.data[Belt] = belt;
        balance.data[BuildBelt.id] = BuildBelt;
        balance.buildableWgos[Belt] = belt;
        balance.conveyorWgosCache[Belt] = belt;
        var chest = new WGODef { id = Chest, conveyorType = ConveyorElementType.Chest };
        balance.data[Chest] = chest;
        balance.data[BuildChest.id] = BuildChest;
        balance.buildableWgos[Chest] = chest;
        balance.conveyorWgosCache[Chest] = chest;
    }

    // The chest's slot window: the nearest conveyor chest within 2 m gets the first item of the player's bag in its first
    // slot that has none.
    internal static void ChooseSlot(PlayerData player, Vector3 here)
    {
        var item = player?.inventory?.Data?.inventory.FirstOrDefault(i => i != null && !i.IsEmpty)?.id;
        var chest = MainGame.WorldData?.GetGameSceneDataById(player?.currentGameSceneId)?.wgoDataList.OfType<ConveyorWgoData>()
            .Where(c => c.ConveyorComponent is ConveyorChestComponent && Vector3.Distance(c.Position, here) <= 2f)
            .OrderBy(c => Vector3.Distance(c.Position, here)).FirstOrDefault();
        var slot = (chest?.ConveyorComponent as ConveyorChestComponent)?.SlotsData.FirstOrDefault(s => string.IsNullOrEmpty(s.slotItemId));
        if (item != null) slot?.SetItemSlotId(item);
    }
}
