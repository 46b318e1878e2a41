// Stand-in of the game's own assembly (not the real game): conveyor belts, their links and their steps. WorldBelts: the
// balance's conveyor belt, which build mode lays (ConveyorBuildPointer, stubs/Game/World/Build.cs).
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
[Serializable] public class ConveyorChestComponent : ConveyorComponent { public List<ConveyorChestSlotData> SlotsData = new List<ConveyorChestSlotData>(); }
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
        time += deltaTime;
        OnUpdated?.Invoke();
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
    public const string Belt = "conveyor_belt";
    public static readonly BuildingDef BuildBelt = new BuildingDef { id = "build_conveyor_belt", wgoId = Belt };

    internal static void AddDefs(GameBalance balance)
    {
        if (balance == null || balance.data.ContainsKey(Belt)) return;
        var belt = new WGODef { id = Belt, conveyorType = ConveyorElementType.Cell };
        balance.data[Belt] = belt;
        balance.data[BuildBelt.id] = BuildBelt;
        balance.buildableWgos[Belt] = belt;
        balance.conveyorWgosCache[Belt] = belt;
    }
}
