// Stand-in of the game's own assembly (not the real game): items, item definitions and inventories.
using System;
using System.Collections.Generic;
using System.Linq;

[Serializable]
public class Item
{
    public string id;
    public int count = 1;
    public SGuid uniqueId = new SGuid();
    public List<Item> inventory = new List<Item>();
    public int inventorySize;
    public List<object> properties = new List<object>();

    public Item() { }
    public Item(string id, int count) { this.id = id; this.count = count; }
    public Item(Item other, int count) { id = other?.id; this.count = count; }

    public static Item Empty => new Item("empty", 0);
    public int Count { get => count; set => count = value; }
    public SGuid UniqueId => uniqueId;
    public bool IsEmpty => string.IsNullOrEmpty(id) || id == "empty" || count <= 0;
    public ItemDef Definition => GameBalance.Me?.GetDataOrNull<ItemDef>(id);
    public List<Item> Inventory => inventory;
    public int InventorySize { get => inventorySize; set => inventorySize = value; }
    public int InventoryFillSize => inventory.Count;
    public int InventoryCount => inventory.Count;
    public bool IsBag => Definition?.isBag ?? false;
    public Item GetItemByType(ItemType type) => inventory.FirstOrDefault(i => i?.Definition != null && i.Definition.type == type);
    public void AddItemsToInventory(List<Item> items) { if (items != null) inventory.AddRange(items.Where(i => i != null)); }

    public bool AddItemToInventory(Item item, bool notify = true)
    {
        if (item == null) return false;
        inventory.Add(item);
        return true;
    }

    public Item RemoveItemFromInventoryByUID(Guid guid, int count = -1)
    {
        Item found = inventory.FirstOrDefault(i => i?.uniqueId != null && i.uniqueId.Guid == guid);
        if (found == null) return null;
        if (count < 0 || count >= found.count) { inventory.Remove(found); return found; }
        found.count -= count;
        return new Item(found.id, count);
    }
    public List<Item> RemoveAllItems()
    {
        var all = new List<Item>(inventory);
        inventory.Clear();
        return all;
    }
    public void AddProperty(object property) { if (property != null) properties.Add(property); }
    public bool TryGetProperty<T>(out T property)
    {
        property = properties.OfType<T>().FirstOrDefault();
        return property != null;
    }
}

[Serializable]
public class ItemDef
{
    public string id;
    public ItemType type;
    public ItemSize itemSize;
    public int stackCount = 1;
    public List<string> itemGroupIds = new List<string>();
    public bool isBag, isBattlePotion, isFuel, isLinkedToWgo, isQuestItem, isTechPoint, isTool, isWeapon;
    public bool canBeUsed;
    public bool canNotBeDestroyed;
    public List<LazyExpression> useExpressions = new List<LazyExpression>();   // run when the item is used

    public bool CanBeUsed => canBeUsed;
    public bool CanNotBeDestroyed => canNotBeDestroyed;
    public bool CanItemBeEquipped() => isTool || isWeapon || type != ItemType.None;
    public string GetHeader() => id;
}

[Serializable]
public class Inventory
{
    public Item data;
    public event Action<List<Item>> OnItemsAdded;
    public event Action<List<Item>> OnItemsRemoved;

    public Inventory() { data = new Item(); }
    public Inventory(Item data) { this.data = data ?? new Item(); }

    public Item Data => data;

    public bool CanAddItemToInventory(Item item) => item != null && (data.inventorySize <= 0 || data.inventory.Count < data.inventorySize || data.inventory.Any(i => i.id == item.id));
    public bool CanAddItemToInventory(string id, int count) => CanAddItemToInventory(new Item(id, count));

    public bool AddItemToInventory(Item item) => AddItemToInventory(item, null, true);
    public bool AddItemToInventory(Item item, out List<Item> added)
    {
        added = new List<Item>();
        return AddItemToInventory(item, added.Add, true);
    }
    public bool AddItemToInventory(Item item, Action<Item> onAdded, bool notify = true)
    {
        if (item == null || !CanAddItemToInventory(item)) return false;
        data.inventory.Add(item);
        onAdded?.Invoke(item);
        if (notify) NotifyItemsAdded(new List<Item> { item });
        return true;
    }

    public bool RemoveItemFromInventoryByUID(Item item, int count = -1)
    {
        if (item?.uniqueId == null) return false;
        Item removed = data.RemoveItemFromInventoryByUID(item.uniqueId.Guid, count);
        if (removed == null) return false;
        NotifyItemsRemoved(new List<Item> { removed });
        return true;
    }

    public List<Item> RemoveItemById(string id, int count, Action<Item> onRemoved = null, WgoData from = null, bool notify = true)
    {
        var taken = new List<Item>();
        int left = count < 0 ? int.MaxValue : count;
        foreach (Item item in data.inventory.Where(i => i != null && i.id == id).ToList())
        {
            if (left <= 0) break;
            int n = Math.Min(left, item.count);
            if (n >= item.count) data.inventory.Remove(item); else item.count -= n;
            var part = new Item(id, n);
            taken.Add(part);
            onRemoved?.Invoke(part);
            left -= n;
        }
        if (notify && taken.Count > 0) NotifyItemsRemoved(taken);
        return taken;
    }

    public Item GetItemByGroupId(string groupId) =>
        data.inventory.FirstOrDefault(i => i?.Definition?.itemGroupIds != null && i.Definition.itemGroupIds.Contains(groupId));

    public void NotifyItemsAdded(List<Item> items) { OnItemsAdded?.Invoke(items); }
    public void NotifyItemsRemoved(List<Item> items) { OnItemsRemoved?.Invoke(items); }
}

public class MultiInventory
{
    public List<Inventory> inventoryList = new List<Inventory>();

    public MultiInventory() { }
    public MultiInventory(Inventory inventory) { if (inventory != null) inventoryList.Add(inventory); }
    public MultiInventory(List<Inventory> inventories) { if (inventories != null) inventoryList.AddRange(inventories); }
    public MultiInventory(WorldZoneData zone, Inventory extra, bool withExtra)
    {
        if (zone != null) inventoryList.AddRange(zone.MultiInventoryWgoDatas.Where(w => w?.Inventory != null).Select(w => w.Inventory));
        if (withExtra && extra != null) inventoryList.Add(extra);
    }

    public void Add(MultiInventory other) { if (other != null) inventoryList.AddRange(other.inventoryList); }
    public void Add(Inventory inventory) { if (inventory != null) inventoryList.Add(inventory); }
    public int GetTotalCount(string id) => inventoryList.Sum(inv => inv?.Data?.inventory.Where(i => i?.id == id).Sum(i => i.count) ?? 0);
    public bool HasItemsById(List<Item> items, WgoData wgo = null) => items == null || items.All(i => i == null || GetTotalCount(i.id) >= i.count);
    public List<Item> RemoveItemByCount(string id, int count)
    {
        var taken = new List<Item>();
        int left = count;
        foreach (Inventory inv in inventoryList)
        {
            if (left <= 0 || inv == null) break;
            var part = inv.RemoveItemById(id, left);
            left -= part.Sum(i => i.count);
            taken.AddRange(part);
        }
        return taken;
    }
    public List<Item> RemoveItems(List<Item> items, WgoData wgo = null)
    {
        var taken = new List<Item>();
        foreach (Item item in items ?? new List<Item>())
            if (item != null) taken.AddRange(RemoveItemByCount(item.id, item.count));
        return taken;
    }
    public bool RemoveItemFromInventoryByUID(Item item, int count = -1) => inventoryList.Any(inv => inv != null && inv.RemoveItemFromInventoryByUID(item, count));
}
