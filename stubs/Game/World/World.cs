// Stand-in of the game's own assembly (not the real game): the world (scenes' objects, zones, points) and its views.
using System;
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using UnityEngine;

[Serializable]
public class WGODef
{
    public enum InteractionType
    {
        None, BarricadeBlocker, Grave, Machine_Waterworks_GeneratorAcis, PanicReductionMachine,
        VendingMachineWithCrateDispenser, crematorium
    }

    public string id;
    public InteractionType interactionType;
    public string attachedScript;
    public bool canInsertZombie;
    public ConveyorElementType conveyorType;
    public int craftInventorySize;
    public CustomInteraction customInteraction;
    public CustomInteraction customInteraction2;
    public bool hasRefToOtherWgoInventory;
    public bool isAutoCrafter;
    public bool reviveOnDie;
    public string talent;
    public bool usePortraitInDialogues;
    public VoiceID voiceId;
}

[Serializable]
public class WSODef
{
    public string id;
}

[Serializable]
public class WsoData
{
    public string id;
    public SGuid uniqueId = new SGuid();
    public Vector3 position;
    public string worldId;
    public int repairStage;

    public WsoData() { }
    public WsoData(WSODef def, SGuid guid, Vector3 position, string worldId)
    {
        id = def?.id;
        uniqueId = guid ?? new SGuid();
        this.position = position;
        this.worldId = worldId;
    }
    public SGuid UniqueId => uniqueId;
    public Vector3 Position => position;
    public string WorldId => worldId;
}

[Serializable]
public class GDPointData
{
    public string Id;
    public string GameSceneDataId;
    public Vector3 Position;
    public string CustomTag;
    private bool enabled = true;
    public bool Enabled { get => enabled; set => enabled = value; }
}

[Serializable]
public class GDPointsData
{
    public List<GDPointData> points = new List<GDPointData>();
    public GDPointData GetGDPointDataById(string id) => points.FirstOrDefault(p => p?.Id == id);
    public List<GDPointData> GetGDPointsDataById(string id) => points.Where(p => p?.Id == id).ToList();
}

public class GDPointTeleportData : TeleportDataBase
{
    public GDPointData point;
    public bool keepDirection;
    public GDPointTeleportData(GDPointData point, string environmentPreset, string soundId, Action onDestinationReady, bool withoutFade, float fadeTime)
        : base(environmentPreset, soundId, onDestinationReady, withoutFade, fadeTime) { this.point = point; }
    public GDPointTeleportData(string gdPointId, bool keepDirection, string environmentPreset, string soundId, Action onDestinationReady, bool withoutFade, float fadeTime)
        : this(MainGame.WorldData?.gdPointsData?.GetGDPointDataById(gdPointId), environmentPreset, soundId, onDestinationReady, withoutFade, fadeTime) { this.keepDirection = keepDirection; }
    public override string GetDestinationId() => point?.GameSceneDataId;
    public override GameSceneData GetDestinationSceneData() => MainGame.WorldData?.GetGameSceneDataById(point?.GameSceneDataId);
    public override Vector3 GetPosition() => point?.Position ?? Vector3.zero;
}

[Serializable]
public class WorldZoneDef
{
    public string id;
    public bool hasCustomQualityZones;
}

[Serializable]
public class WorldZoneData
{
    public string id;
    public int AdditionalQuality;
    public List<OrderBase> orders = new List<OrderBase>();
    public List<WgoData> MultiInventoryWgoDatas = new List<WgoData>();
    public int qualityExpressionCalls;
    public List<Rect> CustomQualityZonesRectList = new List<Rect>();
    public WorldZoneDef Definition => GameBalance.Me?.GetDataOrNull<WorldZoneDef>(id);
    public void AddCustomQualityRect(Rect rect) => CustomQualityZonesRectList.Add(rect);
    public void RemoveCustomQualityRect(Rect rect) => CustomQualityZonesRectList.Remove(rect);

    public OrderBase FindOrder(SGuid orderUniqueId) => orders.FirstOrDefault(o => o?.UniqueId == orderUniqueId);
    public List<OrderBase> FindOrdersByTarget(SGuid targetUniqueId, Type orderType) =>
        orders.Where(o => o != null && o.TargetWgoUniqueId == targetUniqueId && (orderType == null || orderType.IsInstanceOfType(o))).ToList();
    public void PlaceNewOrder(OrderBase orderBase) { if (orderBase != null) orders.Add(orderBase); }
    public void RemoveOrder(SGuid orderUniqueId) => orders.RemoveAll(o => o?.UniqueId == orderUniqueId);
    public void RemoveOrdersByTarget(SGuid targetUniqueId) => orders.RemoveAll(o => o?.TargetWgoUniqueId == targetUniqueId);
    public void TryCallOnMaxQualityChangedExpressions() => qualityExpressionCalls++;
}

[Serializable]
public class WorldData
{
    public List<GameSceneData> gameSceneDataList = new List<GameSceneData>();
    public GDPointsData gdPointsData = new GDPointsData();
    public GameRes worldGameRes = new GameRes();
    public List<WsoData> wsoDataList = new List<WsoData>();
    private readonly Dictionary<string, WgoData> wgoByUid = new Dictionary<string, WgoData>();
    public bool HasCache => gameSceneDataList.Count > 0;

    public GameSceneData GetGameSceneDataById(string id) => gameSceneDataList.FirstOrDefault(s => s != null && s.id == id);
    public WorldZoneData GetWorldZoneDataById(string id) =>
        gameSceneDataList.Where(s => s?.worldZones != null).SelectMany(s => s.worldZones).FirstOrDefault(z => z?.id == id);

    public WgoData GetWgoData(SGuid uniqueId)
    {
        if (uniqueId == null) return null;
        if (wgoByUid.TryGetValue(uniqueId.Id, out var found) && found.UniqueId == uniqueId) return found;
        return gameSceneDataList.Where(s => s?.wgoDataList != null).SelectMany(s => s.wgoDataList).FirstOrDefault(w => w?.UniqueId == uniqueId);
    }
    public WgoData GetWgoData(string wgoId) =>
        gameSceneDataList.Where(s => s?.wgoDataList != null).SelectMany(s => s.wgoDataList).FirstOrDefault(w => w?.id == wgoId);
    public WsoData GetWsoData(SGuid uniqueId) => wsoDataList.FirstOrDefault(w => w?.UniqueId == uniqueId);

    public void AddWgoData(WgoData data) => AddWgoData(data, true);
    public void AddWgoData(WgoData data, bool addToScene)
    {
        if (data?.UniqueId == null) return;
        wgoByUid[data.UniqueId.Id] = data;
        GameSceneData scene = GetGameSceneDataById(data.WorldId);
        if (scene != null && !scene.wgoDataList.Contains(data)) scene.wgoDataList.Add(data);
    }
    public bool AddWgoData(string wgoId, Vector3 position, string gameSceneId, string customTag, out WgoData wgoData, bool addToScene)
    {
        // A conveyor piece's id makes conveyor data.
        wgoData = GameBalance.Me != null && GameBalance.Me.conveyorWgosCache.TryGetValue(wgoId ?? "", out var conveyor)
            ? new ConveyorWgoData(conveyor.conveyorType, wgoId, position, gameSceneId) { CustomTag = customTag ?? "" }
            : new WgoData(wgoId, position, gameSceneId, customTag ?? "", false);
        AddWgoData(wgoData, addToScene);
        return true;
    }

    public void RemoveWgoDataFromGameScene(WgoData wgoData, bool destroyView = true)
    {
        if (wgoData?.UniqueId == null) return;
        wgoByUid.Remove(wgoData.UniqueId.Id);
        foreach (GameSceneData scene in gameSceneDataList) scene?.wgoDataList?.Remove(wgoData);
    }
    public void RemoveWgoDataFromGameScene(SGuid sGuid) => RemoveWgoDataFromGameScene(GetWgoData(sGuid), true);

    public WgoData ReplaceWgoData(WgoData wgoData, string newWgoId)
    {
        if (wgoData == null) return null;
        var replacement = new WgoData(newWgoId, wgoData.Position, wgoData.WorldId);
        RemoveWgoDataFromGameScene(wgoData, true);
        AddWgoData(replacement);
        return replacement;
    }
    public void ChangeWgoData(WgoData wgoData, string newWgoId) { if (wgoData != null) wgoData.id = newWgoId; }
    public void MoveWgoDataToAnotherGameScene(WgoData wgoData, string gameSceneIdTo)
    {
        if (wgoData == null) return;
        foreach (GameSceneData scene in gameSceneDataList) scene?.wgoDataList?.Remove(wgoData);
        wgoData.WorldId = gameSceneIdTo;
        AddWgoData(wgoData);
    }
    // Puts the object at a new place in its scene, with its main part's look and turn (none given: kept).
    public void RelocateWgoData(WgoData wgoData, Vector3 position, string variationId, int rotationIndex)
    {
        if (wgoData == null) return;
        wgoData.Position = position;
        if (wgoData.MainWgoPartData != null && !string.IsNullOrEmpty(variationId)) wgoData.MainWgoPartData.variationId = variationId;
        if (wgoData.MainWgoPartData != null && rotationIndex >= 0) wgoData.MainWgoPartData.rotationIndex = rotationIndex;
    }

    public bool AddWsoData(string wsoId, Vector3 position, string gameSceneId, out WsoData wsoData)
    {
        AddWsoData(wsoData = new WsoData(new WSODef { id = wsoId }, new SGuid(), position, gameSceneId));
        return true;
    }
    public void AddWsoData(WsoData wsoData) { if (wsoData != null && !wsoDataList.Contains(wsoData)) wsoDataList.Add(wsoData); }
    public void RemoveWsoDataFromGameScene(WsoData wsoData) => wsoDataList.Remove(wsoData);
    public void RemoveWsoDataFromGameScene(SGuid sGuid) => wsoDataList.RemoveAll(w => w?.UniqueId == sGuid);
}

public static class TownUtils
{
    public static int RepairHouse(WsoData wsoData, int stageIdx)
    {
        if (wsoData == null) return 0;
        wsoData.repairStage = stageIdx;
        return stageIdx;
    }
}

public static class ChunkedObjectUtility
{
    public static readonly Dictionary<UnityEngine.Object, ChunkingIgnoreType> flags = new Dictionary<UnityEngine.Object, ChunkingIgnoreType>();
    public static void UpdateFlag(UnityEngine.Object target, ChunkingIgnoreType flag, bool set)
    {
        if (target is null) return;
        flags.TryGetValue(target, out var current);
        flags[target] = set ? current | flag : current & ~flag;
    }
}

public class DockPoint : MonoBehaviour
{
    public Direction Direction;
    public bool DontUseForWorkerPlacement;
    public bool IsForZombie;
}

public class WgoPart : MonoBehaviour
{
    public Wgo Wgo;
    public WgoPartData WgoPartData;
    public AnimationComponent AnimationComponent;
    public bool visualsReady;
    public int dropViewUpdates;
    public void InitVisuals() => visualsReady = true;
    public void UpdateDropViewFromInventory(Inventory inventory) => dropViewUpdates++;
}

public class Wgo : MonoBehaviour, ICombatEntity
{
    public int ArmorValue => 0;
    public HPComponent CombatEntityHpComponent => Data?.HpComponent;
    public WgoData Data;
    public WgoPart MainWgoPart;
    public List<DockPoint> dockPoints = new List<DockPoint>();
    public WGOInteractionHandlerBase InteractionHandler;
    public RiverBodyReceiver RiverBodyReceiver;
    public LazyConsts.Fighting.TeamType TeamType;
    public bool IsActiveCombatant;
    public bool isVisible = true;
    public List<LazyWidgetDataBase> widgetData = new List<LazyWidgetDataBase>();
    public int widgetDraws;
    public bool visualBindingsReady;
    public bool isZombieFighter;
    public Inventory zombieItems;
    public static int panicReductionRedraws;

    public string Id => Data?.id;
    public IReadOnlyList<DockPoint> DockPoints => dockPoints;
    public WGODef Definition => Data?.Definition;
    public DockPoint TryGetDockPointForWorker(bool forZombie, Vector3 near) =>
        dockPoints.Where(d => d != null && !d.DontUseForWorkerPlacement && d.IsForZombie == forZombie)
            .OrderBy(d => Vector3.Distance(d.transform.position, near)).FirstOrDefault();
    public DockPointData GetDockPointData(DockPoint dockPoint)
    {
        int i = dockPoints.IndexOf(dockPoint);
        return Data?.MainWgoPartData?.GetDockPointByIndex(i);
    }
    public List<LazyWidgetDataBase> GetWidgetData() => new List<LazyWidgetDataBase>(widgetData);
    public void DrawWidgets() => widgetDraws++;
    public static void RedrawPanicReductionMachineWidgets() => panicReductionRedraws++;
    public void ForceDeath() => Data?.ForceDeath();
    public void FireEvent(string eventName) { Data?.FireEvent(eventName); WorldStory.OnEvent(this, eventName); }
    public List<AttackContext> hitsTaken = new List<AttackContext>();
    public void OnOtherCombatTargetHitMe(AttackContext context) => hitsTaken.Add(context);
    public bool IsBuildRemovable() => Data != null;
    public void DoBuildRemove() { if (Data != null) MainGame.WorldData?.RemoveWgoDataFromGameScene(Data, true); }
    public void InitVisualBindings() => visualBindingsReady = true;
    public void InitZombieFighter() => isZombieFighter = true;
    public void OnZombieItemsChanged(Inventory inventory) => zombieItems = inventory;
}
