using System.Collections.Generic;
using HarmonyLib;
using Sirenix.Serialization;

namespace GK2Coop;

[HarmonyPatch(typeof(WorldZoneData), nameof(WorldZoneData.RemoveOrder))]
internal static class StationOrderRemoved
{
    /// <summary>
    /// A prefix, because the order has to be looked up before it is removed; a missing order passes
    /// null.
    /// </summary>
    private static void Prefix(WorldZoneData __instance, SGuid orderUniqueId)
    {
        try { StationOrders.OnZoneOrderChanged(__instance.FindOrder(orderUniqueId)?.TargetWgoUniqueId); }
        catch (System.Exception e) { CoopLog.Debug("Noting a removed order failed: " + e.Message); }
    }
}

[HarmonyPatch(typeof(WorldZoneData), nameof(WorldZoneData.RemoveOrdersByTarget))]
internal static class StationOrdersRemoved
{
    private static void Postfix(SGuid targetUniqueId)
    {
        try { StationOrders.OnZoneOrderChanged(targetUniqueId); }
        catch (System.Exception e) { CoopLog.Debug("Noting removed orders failed: " + e.Message); }
    }
}

[HarmonyPatch(typeof(AutoCrafterOrderPlacer), nameof(AutoCrafterOrderPlacer.RemoveStaleOrders))]
internal static class PartnersKeepTheHostsOrders
{
    // A client that follows the host keeps the host's orders instead of pruning its own.
    private static bool Prefix() => !NpcSync.ClientFollowsHost;
}

// A supplier only takes finished items when some chest in its zone has room for them.
internal static class SupplierRoom
{
    /// <summary>
    /// How long an order is left alone for, in seconds, after no chest had room for it.
    /// </summary>
    private const float Rest = 1f;
    private const int MostResting = 64;

    // Keyed by the order, so every supplier asking about it gets the same answer.
    private static readonly Dictionary<SGuid, float> resting = new();

    /// <summary>
    /// Whether some chest in the supplier's zone can take each of the items.
    /// </summary>
    internal static bool HasRoom(OrderBase order, ZombieWgoData supplier, System.Collections.Generic.IEnumerable<Item> items)
    {
        var zone = supplier.WorldZoneData;
        // With no zone, the supplier is let through as before.
        if (zone == null) return true;    // Nothing around it to ask.

        var now = UnityEngine.Time.unscaledTime;
        // An order that found no room a moment ago is refused outright until its rest runs out,
        // without scanning the chests again.
        if (resting.TryGetValue(order.UniqueId, out var until) && now < until) return false;

        foreach (var item in items)
        {
            // Empty slots need no room, so a station holding nothing passes.
            if (item == null || item.IsEmpty) continue;
            if (System.Linq.Enumerable.Any(zone.MultiInventoryWgoDatas,
                w => w.Inventory != null && w.Inventory.CanAddItemToInventory(item))) continue;

            // Once 64 orders are resting the whole table is dropped, so it stays bounded; dropped
            // orders are simply checked again.
            if (resting.Count >= MostResting) resting.Clear();
            // Logs only when an order starts resting, not on every renewal.
            if (!resting.ContainsKey(order.UniqueId))
                CoopLog.Info($"SupplierRoom: {item.id} x{item.Count} waits at its station, " +
                             $"no chest in {zone.id} has room.");
            resting[order.UniqueId] = now + Rest;
            return false;
        }

        // Every item fits, so any earlier rest is lifted.
        resting.Remove(order.UniqueId);
        return true;
    }

    /// <summary>
    /// What a station has finished but is still holding: its craft inventory, and the output
    /// of the craft element it is currently on.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<Item> FinishedAt(WgoData station)
    {
        // Lazy: items are only read as the room check walks them, and it stops at the first that
        // fits nowhere.
        foreach (var item in station.CraftableObjectCraftInventory.Data.Inventory) yield return item;
        var element = station.CraftComponent.CurrentCraftElement;
        if (element != null)
            foreach (var item in element.MakeOutput()) yield return item;
    }
}

[HarmonyPatch(typeof(PickupOrder), nameof(PickupOrder.CanBeTakenBy))]
internal static class SuppliersCheckPickups
{
    private static void Postfix(PickupOrder __instance, ZombieWgoData zombie, ref bool __result)
    {
        // Only a supplier that the game already allowed is checked; any other worker or refusal
        // stands.
        if (!__result || zombie.ZombieType != ZombieType.supplier) return;
        // If the check throws, the game's own answer is kept.
        try { __result = SupplierRoom.HasRoom(__instance, zombie, new[] { __instance.Item }); }
        catch (System.Exception e) { CoopLog.Debug($"Checking a pickup for room failed: {e.Message}"); }
    }
}

[HarmonyPatch(typeof(FinishCraftOrder), nameof(FinishCraftOrder.CanBeTakenBy))]
internal static class SuppliersCheckFinishedCrafts
{
    private static void Postfix(FinishCraftOrder __instance, ZombieWgoData zombie, ref bool __result)
    {
        if (!__result || zombie.ZombieType != ZombieType.supplier) return;
        try
        {
            __result = SupplierRoom.HasRoom(__instance, zombie,
                SupplierRoom.FinishedAt(__instance.TargetWgoData));
        }
        catch (System.Exception e) { CoopLog.Debug($"Checking a finished craft for room failed: {e.Message}"); }
    }
}

[HarmonyPatch(typeof(CraftInteractionHandler), nameof(CraftInteractionHandler.Interact2))]
internal static class StationOrdersOnHost
{
    private static bool Prefix(CraftInteractionHandler __instance, PlayerController interactor, ref bool __result)
    {
        // Returning true lets the game handle the interaction itself, including when forwarding
        // fails.
        try { return StationOrders.BeforeInteract2(__instance, interactor, ref __result); }
        catch (System.Exception e)
        {
            CoopLog.Warn($"Sending a zombie station's action to the host failed: {e.Message}");
            return true;
        }
    }
}
