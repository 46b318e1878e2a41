// Stand-in of the game's own assembly (not the real game): vendors, their shops and their orders.
using System;
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using UnityEngine;

[Serializable]
public class VendorDef
{
    public string id;
    private string icon;
}

[Serializable]
public class VendorOrderDef
{
    public string id;
    public bool isRenewable;
    public string itemId;
}

[Serializable]
public class VendorOrderData
{
    public string id;
    public SGuid Guid = new SGuid();
    public VendorOrderState State;
    public int Count;
    public int Tier;
    public bool IsFinishedOnce;
    public bool IsFinishedThisWeek;
    public VendorOrderDef Definition => GameBalance.Me?.GetDataOrNull<VendorOrderDef>(id);
    public void MarkFinishedThisWeek()
    {
        IsFinishedThisWeek = true;
        IsFinishedOnce = true;
    }
}

[Serializable]
public class Vendor
{
    public string id;
    private List<VendorOrderData> orders = new List<VendorOrderData>();
    private int curMoney = 100;
    private int curTier;
    private float usedHappinessThisWeek;
    private GameRes soldItemsWithHappinessThisWeek = new GameRes();
    private Inventory inventory = new Inventory();

    public VendorDef Definition => GameBalance.Me?.GetDataOrNull<VendorDef>(id);
    public Inventory Inventory => inventory;
    public List<VendorOrderData> Orders => orders;
    public int Money => curMoney;

    // The vendor buys an item from the player: it goes into the stock, the price out of the vendor's money.
    public void Buy(Item item, int price)
    {
        inventory.AddItemToInventory(item);
        curMoney -= price;
    }
}

[Serializable]
public class VendorSystem
{
    public List<Vendor> vendors = new List<Vendor>();
    public List<SGuid> currentOrders = new List<SGuid>();
    public int daysEnded, resolves;

    // The active orders on the board whose goods lie on an order crate are done: one of their goods is taken off the
    // crate and counts as a delivery.
    public void TryResolveOrders()
    {
        resolves++;
        var crates = MainGame.WorldData?.gameSceneDataList.Where(s => s?.wgoDataList != null).SelectMany(s => s.wgoDataList)
            .Where(w => w?.id == WorldTown.Crate && w.Inventory != null).ToList() ?? new List<WgoData>();
        foreach (var order in vendors.SelectMany(v => v.Orders).Where(o => o.State == VendorOrderState.Active && currentOrders.Contains(o.Guid)).ToList())
        {
            var goods = order.Definition?.itemId;
            var crate = crates.FirstOrDefault(c => c.Inventory.Data.inventory.Any(i => i != null && i.id == goods));
            if (crate == null) continue;
            crate.Inventory.RemoveItemById(goods, 1);
            order.State = VendorOrderState.Completed;
            order.Count++;
        }
    }
    public void UpdateSystemAtTheEndOfDay() => daysEnded++;
}

public class UIVendorWindowData : LazyWidgetDataBase
{
    public string vendorId;
    public Action onClose;
}

// The shop, drawn as a window: the vendor's money and stock, a Sell button per item in the player's bag (one at
// Price), and Close, which hands on to the data's onClose.
public class UIVendorWindow : LazyWindow<UIVendorWindowData>
{
    public const int Price = 2;

    public override void Close()
    {
        bool was = IsShown;
        base.Close();
        if (was) data?.onClose?.Invoke();
    }

    private void OnGUI()
    {
        if (IsShown && data != null) GUILayout.Window(73306, new Rect(10f, 320f, 220f, 200f), DrawShop, "Shop");
    }

    private void DrawShop(int id)
    {
        var vendor = MainGame.Instance?.GameSave?.vendorSystem?.vendors.FirstOrDefault(v => v?.id == data.vendorId);
        var player = MainGame.PlayerData;
        if (vendor == null || player == null) return;
        GUILayout.Label(vendor.id + ": money " + vendor.Money);
        foreach (var item in vendor.Inventory.Data.inventory.ToList()) GUILayout.Label("Stock: " + item.id + " x" + item.Count);
        foreach (var item in player.inventory.Data.inventory.ToList())
        {
            if (item == null || item.IsEmpty || !GUILayout.Button("Sell " + item.id) || vendor.Money < Price) continue;
            var sold = player.inventory.RemoveItemById(item.id, 1, null, null, false);
            foreach (var one in sold) vendor.Buy(one, Price);
            player.AddRes("money", Price);
        }
        if (GUILayout.Button("Close shop")) Close();
    }
}

public class Trading
{
    public int deals;
    public void FillVendorWindowData(UIVendorWindowData data, string vendorId, Action onClose)
    {
        data.vendorId = vendorId;
        data.onClose = onClose;
    }
    private void DoAcceptDeal() => deals++;
}

public class UIVendorOrdersWindow : MonoBehaviour
{
    public bool IsShown;
    public void ShowWindow() => IsShown = true;
    public void HideWindow() => IsShown = false;
}

public static class UIVendorOrdersWorldWidget
{
    public static int refreshes;
    public static void RefreshViews() => refreshes++;
}
