// Stand-in of the game's own assembly (not the real game): what happens when a player uses a world object, and zombies' work orders.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class WGOInteractionHandlerBase
{
    protected Wgo assignedWgo;
    protected PlayerController interactor;
    public int interactions;

    public Wgo AssignedWgo { get => assignedWgo; set => assignedWgo = value; }
    public virtual bool HasInteraction(PlayerController interactor) => assignedWgo != null;
    public virtual bool Interact(PlayerController interactor)
    {
        this.interactor = interactor;
        interactions++;
        return true;
    }
    private bool TryGetInsertableZombieOverhead(Item zombie) =>
        MainGame.PlayerData != null && MainGame.PlayerData.TryGetOverheadItem(i => i?.Definition?.itemGroupIds?.Contains("zombie") == true, out _);
}

public class CraftInteractionHandler : WGOInteractionHandlerBase
{
    private CraftComponent assignedCraftComponent;
    public int secondInteractions;
    public CraftComponent AssignedCraftComponent { get => assignedCraftComponent; set => assignedCraftComponent = value; }
    // Using a station opens its craft window.
    public override bool Interact(PlayerController interactor)
    {
        base.Interact(interactor);
        LazyBearTechnology.LazyUI.GetWindow<UICraftWindow>()?.Open(assignedWgo?.Data);
        return true;
    }
    public bool Interact2(PlayerController interactor)
    {
        this.interactor = interactor;
        secondInteractions++;
        return true;
    }
    private bool HasOneTimeCraftStarted() => assignedCraftComponent?.CurrentCraftElement?.Def is CraftDefBase def && def.isOneTimeCraft && assignedCraftComponent.CurrentCraftElement.IsStarted;
    private bool IsConveyorAutoCrafter() => assignedWgo?.Data?.CraftableType == CraftableType.CONVEYOR && assignedWgo.Data.Definition?.isAutoCrafter == true;
    private bool CanPlayerStartZombieServicedCraft() => assignedCraftComponent?.CurrentCraftElement != null;
}

public class ChestInteractionHandler : WGOInteractionHandlerBase
{
    public override bool Interact(PlayerController interactor)
    {
        base.Interact(interactor);
        LazyBearTechnology.LazyUI.GetWindow<UIChestWindow>()?.Open(assignedWgo?.Data);
        return true;
    }
}
public class BigDropInteractionHandler : WGOInteractionHandlerBase
{
    private DropView drop;
    public override bool Interact(PlayerController interactor) => drop != null && base.Interact(interactor);
}
// Using an object with a script fires its "interaction" event (its script runs: WorldStory.OnEvent).
public class ScriptInteractionHandler : WGOInteractionHandlerBase
{
    public override bool Interact(PlayerController interactor)
    {
        base.Interact(interactor);
        assignedWgo?.FireEvent("interaction");
        return true;
    }
}
// Using an object with a custom action runs the action's scripts on the object.
public class CustomInteractionHandler : WGOInteractionHandlerBase
{
    public override bool Interact(PlayerController interactor)
    {
        base.Interact(interactor);
        var data = assignedWgo?.Data;
        var custom = data?.Definition?.customInteraction;
        if (custom == null || !custom.IsInteractable(data)) return false;
        foreach (var script in custom.execution) script?.EvaluateBool(data);
        return true;
    }
}
public class StationInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
public class PorterStationInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
public class GardenStationInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
public class ConveyorTransporterStationInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
public class PowerSourceInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
// Using an order crate puts what the player carries (what the crate can take) onto it; then the town's orders are settled.
public class TownPaletteInteractionHandler : WGOInteractionHandlerBase
{
    public override bool Interact(PlayerController interactor)
    {
        base.Interact(interactor);
        var crate = assignedWgo?.Data;
        var data = interactor?.PlayerData;
        if (crate?.Inventory == null || data == null || !data.TryGetOverheadItem(i => crate.Inventory.CanAddItemToInventory(i), out var goods)) return false;
        data.InsertOverheadItemTo(crate, goods);
        MainGame.Instance?.GameSave?.vendorSystem?.TryResolveOrders();
        return true;
    }
}
public class ConveyorCellInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }
public class ReservoirInteractionHandler : WGOInteractionHandlerBase { public override bool Interact(PlayerController interactor) => base.Interact(interactor); }

public class GardenInteractionHandler : WGOInteractionHandlerBase
{
    public int plantingFeedbacks;
    public override bool Interact(PlayerController interactor) => base.Interact(interactor);
    public void TryAssignPerkSlotForNewestAddedPerk() { }
    private void PlayPlantingFeedback() => plantingFeedbacks++;
}

public static class GardenBedNavigation
{
    public static bool IsGardenPlot(WgoData wgoData) => wgoData?.id != null && wgoData.id.Contains("garden");
}

[Serializable]
public class CustomInteraction
{
    public List<LazyExpression> execution = new List<LazyExpression>();
    public string itemGroupId;
    public bool IsInteractable(WgoData wgoData) => wgoData != null && execution != null && execution.Count > 0;
    public bool TryGetInteractable(WgoData wgoData, out Item candidate)
    {
        candidate = null;
        PlayerData player = MainGame.PlayerData;
        return player != null && player.TryGetOverheadItem(i => itemGroupId == null || (i?.Definition?.itemGroupIds?.Contains(itemGroupId) ?? false), out candidate);
    }
}

public interface IOrderExecutor
{
    bool CanAddItem(Item item);
    bool HasItem(Item item);
    void AddItem(Item item);
    void RemoveItem(Item item);
}

[Serializable]
public abstract class OrderBase
{
    private SGuid uniqueId = new SGuid();
    private SGuid targetWgoUniqueId;
    private Item item;

    protected OrderBase(SGuid target, Item item)
    {
        targetWgoUniqueId = target;
        this.item = item;
    }
    public SGuid UniqueId => uniqueId;
    public SGuid TargetWgoUniqueId => targetWgoUniqueId;
    public Item Item => item;
    public abstract bool TryExecuteOrder(IOrderExecutor executor, ref string why);
}

[Serializable]
public class DeliveryOrder : OrderBase
{
    public DeliveryOrder(SGuid target, Item item) : base(target, item) { }
    public override bool TryExecuteOrder(IOrderExecutor executor, ref string why)
    {
        if (Item == null || Item.IsEmpty) return true;
        if (!executor.HasItem(Item)) { why = "missing " + Item.id; return false; }
        executor.RemoveItem(Item);
        MainGame.WorldData?.GetWgoData(TargetWgoUniqueId)?.Inventory?.AddItemToInventory(new Item(Item.id, Item.Count));
        return true;
    }
}

[Serializable]
public class PickupOrder : OrderBase
{
    public PickupOrder(SGuid target, Item item) : base(target, item) { }
    private Inventory Source => MainGame.WorldData?.GetWgoData(TargetWgoUniqueId)?.Inventory;
    public bool HasItemsToPickUp() => Source?.Data?.inventory.Any(i => i != null && Item != null && i.id == Item.id) ?? false;
    public bool CanBeTakenBy(ZombieWgoData zombie) => zombie != null && HasItemsToPickUp();
    public override bool TryExecuteOrder(IOrderExecutor executor, ref string why)
    {
        if (!HasItemsToPickUp()) { why = "nothing to pick up"; return false; }
        if (!executor.CanAddItem(Item)) { why = "no room"; return false; }
        var taken = Source.RemoveItemById(Item.id, Item.Count);
        foreach (Item i in taken) executor.AddItem(i);
        return true;
    }
}

[Serializable]
public class StartCraftOrder : OrderBase
{
    public StartCraftOrder(SGuid target) : base(target, null) { }
    public override bool TryExecuteOrder(IOrderExecutor executor, ref string why) =>
        MainGame.WorldData?.GetWgoData(TargetWgoUniqueId)?.CraftComponent?.TryContinueFromQueue(true) ?? false;
}

[Serializable]
public class FinishCraftOrder : OrderBase
{
    public FinishCraftOrder(SGuid target) : base(target, null) { }
    public WgoData TargetWgoData => MainGame.WorldData?.GetWgoData(TargetWgoUniqueId);
    public bool CanBeTakenBy(ZombieWgoData zombie) => zombie != null;
    public override bool TryExecuteOrder(IOrderExecutor executor, ref string why)
    {
        var component = MainGame.WorldData?.GetWgoData(TargetWgoUniqueId)?.CraftComponent;
        if (component == null) { why = "no station"; return false; }
        component.TryFinishCurCraft();
        return true;
    }
}
