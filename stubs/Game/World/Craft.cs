// Stand-in of the game's own assembly (not the real game): crafting (stations' queues, elements, definitions).
using System;
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using UnityEngine;

public interface ICraftable { }

[Serializable]
public class CraftDefBase
{
    public string id;
    public bool isAuto;
    public bool isOneTimeCraft;
    public bool isStarCraft;
    public bool isAutopsyCraft;
    public bool isPocketExtractCraft;
    public int talentLock;
    public string globalScriptOnCraftEnd;
    public List<string> linkedPerks = new List<string>();
    public List<Item> needs = new List<Item>();
    public List<Item> output = new List<Item>();
    public List<string> craftsIn = new List<string>();
    public bool IsOneTimeCraft() => isOneTimeCraft;
}

[Serializable] public class CraftDef : CraftDefBase { }
[Serializable] public class SurveyDef : CraftDefBase { public bool isScienceFuelCraft; }
[Serializable] public class AlchemyMixDef { public string id; }

[Serializable]
public class CraftParamsData
{
    public GameRes customRes = new GameRes();
    public float mastery;
    public float perksCraftStartTicksBonus;
    public float perksCraftAddTotalProgressTicks;
    public float MasteryValue => mastery;
    public float PerksCraftStartTicksBonusValue => perksCraftStartTicksBonus;
    public float PerksCraftAddTotalProgressTicksValue => perksCraftAddTotalProgressTicks;
}

[Serializable]
public class CraftElementBase
{
    public string craftId;
    public int count = 1;
    public bool isInfinite;
    public List<Item> craftInput = new List<Item>();
    public List<Item> requirements = new List<Item>();
    public List<Item> preOutputItems = new List<Item>();
    public int currentProgressTicks;
    public int failedProgressTicks;
    public int succeededProgressTicks;
    public int totalProgressTicks = 1;
    public bool isPaused;
    public bool isAllRequirementsTaken;
    public bool isStarted;
    public bool isFinished;
    public bool isPreFinishUpdated;
    public CraftStatus craftStatus;
    public CraftParamsData paramsData = new CraftParamsData();
    [NonSerialized] public ICraftable craftable;

    public string CraftId => craftId;
    public int Count { get => count; set => count = value; }
    public bool IsInfinite { get => isInfinite; set => isInfinite = value; }
    public List<Item> Requirements => requirements;
    public List<Item> PreOutputItems => preOutputItems;
    public bool IsStarted => isStarted;
    public bool IsFinished => isFinished;
    public bool IsPreFinishUpdated => isPreFinishUpdated;
    public int TotalProgressTicks => totalProgressTicks;
    public int ProgressTicks => currentProgressTicks;
    public int FailedProgressTicks => failedProgressTicks;
    public int SucceededProgressTicks => succeededProgressTicks;
    public float ProgressTimeNormalized => totalProgressTicks <= 0 ? 0f : (float)currentProgressTicks / totalProgressTicks;
    public CraftStatus CraftStatus { get => craftStatus; set => craftStatus = value; }
    public CraftParamsData ParamsData => paramsData;
    public CraftDefBase Def => GameBalance.Me?.GetDataOrNull<CraftDefBase>(craftId);

    public void BindCraftable(ICraftable craftable) => this.craftable = craftable;
    public List<Item> MakeOutput() => (Def?.output ?? new List<Item>()).Select(i => new Item(i.id, i.Count * Math.Max(1, count))).ToList();
    public void UpdateActualOutputBeforeFinish()
    {
        preOutputItems = MakeOutput();
        isPreFinishUpdated = true;
    }
    // Ready when its materials are taken already or are in the station's inventories (GetCraftableMultiInventory).
    public CraftStatus CanStartCraft(ICraftable craftableObject) =>
        isAllRequirementsTaken || requirements.Count == 0
            || (craftableObject as WgoData)?.GetCraftableMultiInventory(false)?.HasItemsById(requirements) == true
            ? CraftStatus.Ready : CraftStatus.MissingRequirements;
    // The materials leave the station's inventories and become the craft's input.
    public virtual void RemoveCraftRequirements(ICraftable craftable)
    {
        var from = (craftable as WgoData)?.GetCraftableMultiInventory(false);
        if (from != null) craftInput = from.RemoveItems(requirements);
        isAllRequirementsTaken = true;
    }
}

[Serializable]
public class CraftElement : CraftElementBase
{
    public CraftStatus CheckWorkerDependentValues(IWorker worker) => craftStatus;
}

[Serializable] public class CraftElementMix : CraftElementBase { }

[Serializable]
public class CraftElementSurvey : CraftElementBase
{
    public SurveyDef Definition => GameBalance.Me?.GetDataOrNull<SurveyDef>(craftId);
    public override void RemoveCraftRequirements(ICraftable craftable) => isAllRequirementsTaken = true;
}

[Serializable]
public class CraftComponent
{
    public List<CraftElementBase> craftElementsQueue = new List<CraftElementBase>();
    public int curCraftQueueIdx;
    public int prevQueueCount;
    public float restartQueueTimer;
    public CraftComponentStatus status;
    public float autoCraftTickDuration = 1f;
    public float currentAutoCraftTickTime;
    public int zombieSubTicks;
    public bool hasPreFinishUpdate;
    public float finishHeldTimer;
    public ICraftable craftableObject;
    public CraftElement destroyCraft;
    public List<Item> droppedItems = new List<Item>();
    public bool canContinueManualCraft;

    public event Action<CraftElementBase> OnCraftAddedToQueue;
    public event Action<CraftComponentStatus> OnStatusChanged;
    public event Action OnCurCraftIndexUpdate;
    public event Action<float> OnCraftCurProgressNormalizedChanged;
    public event Action<int> OnZombieSubTicksChanged;

    public CraftComponentStatus Status
    {
        get => status;
        private set { status = value; OnStatusChanged?.Invoke(value); }
    }
    public ICraftable CraftableObject => craftableObject;
    public CraftElementBase CurrentCraftElement =>
        curCraftQueueIdx >= 0 && curCraftQueueIdx < craftElementsQueue.Count ? craftElementsQueue[curCraftQueueIdx] : null;
    public bool IsDestroyingCraftActive => destroyCraft != null;
    public bool IsStarted => CurrentCraftElement?.IsStarted ?? false;
    public bool HasCraftsByBalance => true;

    public CraftElementBase AddToQueue(CraftElementBase craftElement, bool addToQueueTop, int index)
    {
        if (craftElement == null) return null;
        craftElement.BindCraftable(craftableObject);
        if (addToQueueTop) craftElementsQueue.Insert(0, craftElement);
        else if (index >= 0 && index <= craftElementsQueue.Count) craftElementsQueue.Insert(index, craftElement);
        else craftElementsQueue.Add(craftElement);
        OnCraftAddedToQueue?.Invoke(craftElement);
        (craftableObject as WgoData)?.AutoCrafterOrderPlacer?.EvaluateCurrentCraft();
        return craftElement;
    }
    public void RemoveFromQueue(CraftElementBase craftElement, bool dropItems)
    {
        if (craftElementsQueue.Remove(craftElement)) OnCurCraftIndexUpdate?.Invoke();
    }
    public bool TryStartCraft(CraftElementBase craftElement)
    {
        if (craftElement == null || craftElement.CanStartCraft(craftableObject) != CraftStatus.Ready) return false;
        if (!craftElement.isAllRequirementsTaken) craftElement.RemoveCraftRequirements(craftableObject);
        if (!craftElementsQueue.Contains(craftElement)) craftElementsQueue.Add(craftElement);
        curCraftQueueIdx = craftElementsQueue.IndexOf(craftElement);
        craftElement.isStarted = true;
        Status = CraftComponentStatus.InProgress;
        return true;
    }
    public bool TryContinueFromQueue(bool forceStart)
    {
        var next = craftElementsQueue.FirstOrDefault(e => e != null && !e.IsFinished);
        return next != null && TryStartCraft(next);
    }
    public void TryFinishCurCraft()
    {
        if (CurrentCraftElement != null) Finish();
    }
    public void Finish()
    {
        var element = CurrentCraftElement;
        if (element != null)
        {
            element.isFinished = true;
            var station = craftableObject as WgoData;
            // A craft locked behind a level of the station's talent (talentLock): the player making it below that level
            // fails the work, and nothing comes out.
            var locked = element.Def?.talentLock ?? 0;
            if (locked > 0 && (MainGame.PlayerController?.GetMasteryLevelForTalentBranch(station?.Definition?.talent) ?? 0) < locked)
                element.failedProgressTicks = element.totalProgressTicks;
            // What it makes drops at the station.
            else if (station != null) foreach (var item in element.MakeOutput()) station.MakeDrop(item);
        }
        Status = CraftComponentStatus.Finished;
    }
    public void ContinueAutoCraft()
    {
        if (Status != CraftComponentStatus.InProgress) Status = CraftComponentStatus.InProgress;
    }
    public void ProcessInstantCraft(ICraftable craftable, CraftElement craftElement)
    {
        if (craftElement == null) return;
        craftElement.isStarted = true;
        craftElement.isFinished = true;
    }
    public void UpdateQueueElementsCraftStatus()
    {
        foreach (var element in craftElementsQueue) if (element != null) element.craftStatus = element.CanStartCraft(craftableObject);
    }
    public CraftStatus GetStartCraftStatus(CraftElementBase element, MultiInventory inventory) =>
        element == null ? CraftStatus.MissingRequirements
        : inventory == null || inventory.HasItemsById(element.Requirements) ? CraftStatus.Waiting : CraftStatus.Hungry;
    public bool TryElementUpToQueue(CraftElementBase craftElement) => Move(craftElement, -1);
    public bool TryElementDownToQueue(CraftElementBase craftElement) => Move(craftElement, 1);
    private bool Move(CraftElementBase element, int step)
    {
        int i = craftElementsQueue.IndexOf(element);
        int j = i + step;
        if (i < 0 || j < 0 || j >= craftElementsQueue.Count) return false;
        craftElementsQueue[i] = craftElementsQueue[j];
        craftElementsQueue[j] = element;
        return true;
    }
    public void AddDestroyCraft(CraftElement craftElement) => destroyCraft = craftElement;
    public void RemoveDestroyCraft() => destroyCraft = null;
    public void Cancel()
    {
        var element = CurrentCraftElement;
        if (element != null && element.isStarted)
        {
            // A cancelled craft gives back the materials it took.
            element.isStarted = false;
            element.isAllRequirementsTaken = false;
            DropItems(element.craftInput);
            element.craftInput = new List<Item>();
        }
        Status = CraftComponentStatus.Idle;
    }
    public void Clear()
    {
        craftElementsQueue.Clear();
        curCraftQueueIdx = 0;
        Status = CraftComponentStatus.Idle;
    }
    public void DropItems(List<Item> items) { if (items != null) droppedItems.AddRange(items); }
    public void UpdateManual(int deltaTicks)
    {
        var element = CurrentCraftElement;
        if (element == null) return;
        element.currentProgressTicks += deltaTicks;
        OnCraftCurProgressNormalizedChanged?.Invoke(element.ProgressTimeNormalized);
        // Worked to its end, a started craft is finished.
        if (element.IsStarted && !element.IsFinished && element.currentProgressTicks >= element.totalProgressTicks) Finish();
    }
    public void Update(float deltaTime)
    {
        if (Status != CraftComponentStatus.InProgress) return;
        currentAutoCraftTickTime += deltaTime;
        while (autoCraftTickDuration > 0f && currentAutoCraftTickTime >= autoCraftTickDuration)
        {
            currentAutoCraftTickTime -= autoCraftTickDuration;
            UpdateManual(1);
        }
    }
    public void UpdateCanContinueManualCraftState(float deltaTime) => canContinueManualCraft = CurrentCraftElement != null;
}

public class CraftSystem : ICustomUpdatable
{
    public void CustomUpdate(float deltaTime)
    {
        foreach (var component in MainGame.Instance?.GameSave?.craftSystemData?.activeCrafts?.ToList() ?? new List<CraftComponent>())
            component?.Update(deltaTime);
    }
}

public class AutoCrafterOrderPlacer
{
    private WgoData wgoData;
    public int evaluations;
    public void Init(WgoData wgoData) => this.wgoData = wgoData;
    public static bool IsOperatedByZombie(WgoData wgoData) => wgoData?.Worker is ZombieWgoData;
    // A station a zombie works: its crew is ordered (in the station's zone) to deliver what its next craft needs.
    public void EvaluateCurrentCraft()
    {
        evaluations++;
        var zone = wgoData?.WorldZoneData;
        var next = wgoData?.CraftComponent?.craftElementsQueue.FirstOrDefault(e => e != null && !e.isStarted);
        if (zone == null || next == null || !IsOperatedByZombie(wgoData)) return;
        foreach (var need in next.requirements.Where(n => !zone.FindOrdersByTarget(wgoData.UniqueId, typeof(DeliveryOrder)).Any(o => o.Item?.id == n.id)).ToList())
            zone.PlaceNewOrder(new DeliveryOrder(wgoData.UniqueId, new Item(need.id, need.Count)));
    }
    public void RemoveStaleOrders() => wgoData?.WorldZoneData?.RemoveOrdersByTarget(wgoData.UniqueId);
}

public static class TechPointsSpawner
{
    public static readonly List<Vector3> spawned = new List<Vector3>();
    public static readonly List<Vector3> pending = new List<Vector3>();
    public static void CreateSpawner(Vector3 pos, int r, int g, int b, int h) => pending.Add(pos);
    public static void FlushPendingAsWorldDrops()
    {
        spawned.AddRange(pending);
        pending.Clear();
    }
}

[Serializable]
public class PrMachineDef
{
    public enum PrMachineInteractionType { Load, Upgrade }
    public string id;
    public PrMachineInteractionType interactionType;
    public string itemId;
    public int dayIncreasePerItem;
    public GameRes needRes = new GameRes();
    public List<LazyExpression> expressionsOnSelect = new List<LazyExpression>();
}
