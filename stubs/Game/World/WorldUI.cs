// Stand-in of the game's own assembly (not the real game): the windows and widgets of chests, crafting, items (the
// item count window) and the tech tree.
using System;
using System.Collections.Generic;
using LazyBearTechnology;
using TMPro;
using UnityEngine;

public class UIChestWindow : LazyWindow<WgoData> { }
public class UIConveyorChestWindow : LazyWindow<WgoData> { }
public class UIConveyorVegetablesChestWindow : LazyWindow<WgoData> { }
public class UIConveyorWineChestWindow : LazyWindow<WgoData> { }
public class UICraftWindow : LazyWindow<WgoData> { }
public class UIFuelCraftWindow : LazyWindow<WgoData> { }
public class UISingleCraftWindow : LazyWindow<WgoData> { }
public class UIMultiInventoryWindow : LazyWindow<MultiInventory> { }

public class UIResourceBasedCraftWindowData : LazyWidgetDataBase
{
    public WgoData WgoData;
    private CraftElementBase currentCraftElement;
    private SurveyDef currentSurveyDef;
    private Action onUpdateDataAction;

    public void OnStartSurvey()
    {
        if (currentCraftElement != null) WgoData?.CraftComponent?.TryStartCraft(currentCraftElement);
        onUpdateDataAction?.Invoke();
    }
}

public class UIResourceBasedCraftWindow : LazyWindow<UIResourceBasedCraftWindowData>
{
    public int redraws;
    public void Redraw()
    {
        redraws++;
        Draw(data);
    }
}

public class UICraftQueueElementWidgetData : LazyWidgetDataBase
{
    public WgoData WgoData;
    public CraftElementBase CraftQueueElement;
    public void AddCount(int delta) { if (CraftQueueElement != null) CraftQueueElement.Count += delta; }
    public void OnInf() { if (CraftQueueElement != null) CraftQueueElement.isInfinite = !CraftQueueElement.isInfinite; }
}

public class UIContextMenuWindowWidgetData : LazyWidgetDataBase
{
    public string Text;
    public Action OnPress;
    public bool IsEnabled;
    public UIContextMenuWindowWidgetData(string text, Action onPress, bool isEnabled)
    {
        Text = text;
        OnPress = onPress;
        IsEnabled = isEnabled;
    }
}

public class UIContextMenuWindowData : LazyWidgetDataBase
{
    public List<UIContextMenuWindowWidgetData> Options = new List<UIContextMenuWindowWidgetData>();
}

public class UIContextMenuWindow : LazyWindow<UIContextMenuWindowData> { }

public class PlayerInventoryUIItemOpHandler
{
    public void FillContextPressData(Item item, UIContextMenuWindowData contextMenuWindowData)
    {
        if (item == null || contextMenuWindowData == null) return;
        contextMenuWindowData.Options.Add(new UIContextMenuWindowWidgetData(item.id, null, true));
        if (item.Definition?.CanBeUsed == true) contextMenuWindowData.Options.Add(new UIContextMenuWindowWidgetData("Use", () => WorldStory.UseFromBag(item), true));
        contextMenuWindowData.Options.Add(new UIContextMenuWindowWidgetData("Drop", () => PlayerControls.DropFromBag(item), true));
    }
}

public class UIItemCountWindowData : LazyWidgetDataBase
{
    public Item Item;
    public int Min;
    public int Max;
    public Action<int> OnConfirm;
    public bool IsForVendor;
    public UIDialogWindowData.ButtonData OkBtnData;
    public UIDialogWindowData.ButtonData BackBtnData;
}

// The count window: the item, a field for the count (the most to begin with), OK and back. OK hands the count, kept
// between the least and the most, to OnConfirm.
public class UIItemCountWindow : LazyWindow<UIItemCountWindowData>
{
    [SerializeField] private TMP_Text headerLabel;
    [SerializeField] private TMP_InputField countInput;
    [SerializeField] private UIDialogWindowButton okButton;
    [SerializeField] private UIDialogWindowButton backButton;

    public override void Draw(UIItemCountWindowData data)
    {
        base.Draw(data);
        if (headerLabel != null) headerLabel.text = data?.Item?.id ?? "";
        if (countInput != null) countInput.text = (data?.Max ?? 0).ToString();
        okButton?.Draw(Wrap(data?.OkBtnData, Confirm));
        backButton?.Draw(Wrap(data?.BackBtnData, Close));
    }

    private static UIDialogWindowData.ButtonData Wrap(UIDialogWindowData.ButtonData b, Action action)
    {
        if (b == null) return null;
        return new UIDialogWindowData.ButtonData(() => { action(); b.onClick?.Invoke(); }, b.text, b.icon, b.closeOnClick, b.gameKey, b.id);
    }

    private void Confirm()
    {
        int.TryParse(countInput?.text, out var count);
        Close();
        data?.OnConfirm?.Invoke(Mathf.Clamp(count, data.Min, data.Max));
    }
}

public class UIItemCell : MonoBehaviour
{
    public Item DisplayingItem;
}

public class UIHotBarWidget : MonoBehaviour
{
    public int redraws;
    public void Redraw() => redraws++;
}

public class TechTreePageWidget : MonoBehaviour
{
    public int sphereRedraws, connectorUpdates, elementUpdates;
    private void RedrawSpheres() => sphereRedraws++;
    private void UpdateConnectors() => connectorUpdates++;
    public void UpdateElements() => elementUpdates++;
}
