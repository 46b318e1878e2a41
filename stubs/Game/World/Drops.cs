// Stand-in of the game's own assembly (not the real game): items lying on the ground (or held in their scene's queue
// while the scene isn't loaded) and their pickup.
using System;
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using UnityEngine;

[Serializable]
public class DropData
{
    public Item item;
    public SGuid uniqueId = new SGuid();
    public Vector3 position;
    public string worldId;
    public DropType dropType;
    public bool isDroppedFromPlayer;
    public bool isRemoving;

    public DropData() { }
    public DropData(Item item, Vector3 position, string worldId)
    {
        this.item = item;
        this.position = position;
        this.worldId = worldId;
    }
    public Item Item => item;
    public string Id => item?.id;
    public int Count => item?.Count ?? 0;
    public SGuid UniqueId => item?.UniqueId ?? uniqueId;   // a drop is known by its item's id
    public Vector3 Position { get => position; set => position = value; }
    public event Action OnCountChanged;
    public void NotifyCountChanged() => OnCountChanged?.Invoke();
    public string WorldId => worldId;
    public DropType DropType => dropType;
    public bool IsDroppedFromPlayer => isDroppedFromPlayer;
    public bool IsRemoving => isRemoving;
    public bool IsResDrop => item != null && item.id != null && item.id.StartsWith("game_res_", StringComparison.Ordinal);
    public ItemSize Size => item?.Definition?.itemSize ?? ItemSize.Small;
}

public class DropView : MonoBehaviour
{
    public DropData Data;
    public int updates;
    public static int dropSounds;
    public static void PlayItemDropSound(DropView dropView) => dropSounds++;
    public void UpdateView() => updates++;
    public void DespawnView() => Destroy(gameObject);
}

public class DropCollector : MonoBehaviour
{
    public List<DropView> collected = new List<DropView>();
    public bool TryCollectDrop(DropView dropView)
    {
        if (dropView == null) return false;
        collected.Add(dropView);
        return true;
    }
}

public class DropSearcher : MonoBehaviour
{
    public DropCollector collector;
    public bool TryFindAndMoveDropToCollector(TriggerColliderComponentLinker linker) =>
        linker?.Component is DropView view && collector != null && collector.TryCollectDrop(view);
}

public class DropSystem : ICustomUpdatable
{
    public float time;
    public void CustomUpdate(float deltaTime) => time += deltaTime;
    public static Transform playerDropCollector;
    public int viewlessCollections;

    public bool DropItem(Item droppableItem, string worldId, Vector3 pos, Action<DropData> onDropped = null)
    {
        if (droppableItem == null) return false;
        DropItemInternal(droppableItem, worldId, pos, onDropped);
        return true;
    }
    // A drop whose scene isn't ready waits in that scene's queue; else it goes into the world.
    public void DropItemInternal(Item droppableItem, string worldId, Vector3 pos, Action<DropData> onDropped = null)
    {
        if (!IsSceneReadyForDrops(worldId))
        {
            MainGame.WorldData?.GetGameSceneDataById(worldId)?.queuedDrops.Add(new DropData(droppableItem, pos, worldId));
            return;
        }
        onDropped?.Invoke(DropItemIntoWorld(droppableItem, worldId, pos));
    }
    private DropData DropItemIntoWorld(Item droppableItem, string worldId, Vector3 pos)
    {
        var drop = new DropData(droppableItem, pos, worldId);
        MainGame.WorldData?.GetGameSceneDataById(worldId)?.AddDrop(drop);
        return drop;
    }
    // A scene is ready for drops while it is loaded in this game.
    public static bool IsSceneReadyForDrops(string worldId) =>
        LazySingleton<GameSceneManager>.Instance?.LoadedGameScenes.Exists(s => s != null && s.Id == worldId) == true;
    public void RemoveDrop(DropData drop, string worldId)
    {
        MainGame.WorldData?.GetGameSceneDataById(worldId)?.RemoveDrop(drop);
    }
    public void CollectAllGameResDropsToPlayer(float duration)
    {
        foreach (GameSceneData scene in MainGame.WorldData?.gameSceneDataList ?? new List<GameSceneData>())
            foreach (DropData drop in scene?.droppedItems?.Where(d => d != null && d.IsResDrop).ToList() ?? new List<DropData>())
            {
                RemoveDrop(drop, scene.id);
                MainGame.PlayerData?.inventory?.AddItemToInventory(drop.Item);
            }
    }
    private static Transform GetPlayerDropCollectorTransform() => playerDropCollector;
    private void CollectViewlessTechPointDrops() => viewlessCollections++;
}

public static class TechPointDrop
{
    public static readonly List<KeyValuePair<Transform, float>> collections = new List<KeyValuePair<Transform, float>>();
    public static void CollectAllToPlayer(Transform collector, float duration) => collections.Add(new KeyValuePair<Transform, float>(collector, duration));
}

public static class FlyingTechPoint
{
    public static readonly List<Vector3> flying = new List<Vector3>();
    public static void Drop(Vector3 from, string type, Action onLanded, int count)
    {
        flying.Add(from);
        onLanded?.Invoke();
    }
}

public class RiverDropSystem
{
    public List<Item> dumped = new List<Item>();
    public bool BeginDump(Item item, RiverBodyReceiver receiver, Vector3 throwStartPos)
    {
        if (item == null || receiver == null) return false;
        dumped.Add(item);
        return true;
    }
}

public class RiverBodyReceiver : MonoBehaviour
{
    public Wgo Wgo;
}
