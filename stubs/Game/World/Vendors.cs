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
    private int curMoney;
    private int curTier;
    private float usedHappinessThisWeek;
    private GameRes soldItemsWithHappinessThisWeek = new GameRes();
    private Inventory inventory = new Inventory();

    public VendorDef Definition => GameBalance.Me?.GetDataOrNull<VendorDef>(id);
    public Inventory Inventory => inventory;
    public List<VendorOrderData> Orders => orders;
}

[Serializable]
public class VendorSystem
{
    public List<Vendor> vendors = new List<Vendor>();
    public List<SGuid> currentOrders = new List<SGuid>();
    public int daysEnded, resolves;

    public void TryResolveOrders() => resolves++;
    public void UpdateSystemAtTheEndOfDay() => daysEnded++;
}

public class UIVendorWindowData : LazyWidgetDataBase
{
    public string vendorId;
    public Action onClose;
}

public class UIVendorWindow : LazyWindow<UIVendorWindowData> { }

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
