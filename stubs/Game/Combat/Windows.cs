// Stand-in of the game's own assembly (not the real game): combat, zombie and body UI — fight end windows,
// the fight overlay and timeline, HP bars, the grave, resurrection, autopsy, embalm, zombie worker, prayer
// and panic reduction machine windows and their data.
using System;
using System.Collections.Generic;
using LazyBearTechnology;
using UnityEngine;

namespace LazyBearTechnology
{
    public class FightEndWindowData : LazyWidgetDataBase
    {
        public FightDef FightDef;

        public FightEndWindowData(FightDef def) { FightDef = def; }
    }

    public class FightWinWindow : LazyWindow<FightEndWindowData> { }

    public class FightLoseWindow : LazyWindow<FightEndWindowData> { }

    public class UIFightingOverlayData : LazyWidgetDataBase
    {
        public FightingGameController Controller;
        public Dictionary<int, FightingCapturePoint> CapturePoint = new Dictionary<int, FightingCapturePoint>();

        public UIFightingOverlayData(FightingGameController controller) { Controller = controller; }

        public void TrackCapturePoint(FightingCapturePoint point)
        {
            if (point != null) CapturePoint[point.GetInstanceID()] = point;
        }

        public void UntrackCapturePoint(FightingCapturePoint point)
        {
            if (point != null) CapturePoint.Remove(point.GetInstanceID());
        }
    }

    public class UIFightingOverlay : LazyWindow<UIFightingOverlayData> { }

    public class UIFightingTimelineRendererData : LazyWidgetDataBase
    {
        public FightingLevelPreset Preset;
        public FightingLevelPresetProcessor Processor;
        public FightingLevel Level;

        public UIFightingTimelineRendererData(FightingLevelPreset preset, FightingLevelPresetProcessor processor, FightingLevel level)
        {
            Preset = preset;
            Processor = processor;
            Level = level;
        }
    }

    public class HpBarWidgetData : LazyWidgetDataBase
    {
        public HPComponent HpComponent;
        public float Width;
        public float Height;

        public HpBarWidgetData(HPComponent hpComponent, float width, float height)
        {
            HpComponent = hpComponent;
            Width = width;
            Height = height;
        }
    }

    public class HpBarSimpleWidgetData : HpBarWidgetData
    {
        public enum SpriteType { Friend, Enemy }

        public SpriteType Type;

        public HpBarSimpleWidgetData(HPComponent hpComponent, float width, float height, SpriteType type) : base(hpComponent, width, height) { Type = type; }
    }

    public class HpBarPlayerWidgetData : HpBarWidgetData
    {
        public HpBarPlayerWidgetData(HPComponent hpComponent, float width, float height) : base(hpComponent, width, height) { }
    }

    public class HpWidgetDataCustomParameters : MonoBehaviour
    {
        public bool hasCustomWidth;
        public float customWidth;
        public bool hasCustomHeight;
        public float customHeight;

        public bool GetCustomWidthIfHasSet(ref float width)
        {
            if (hasCustomWidth) width = customWidth;
            return hasCustomWidth;
        }

        public bool GetCustomHeightIfHasSet(ref float height)
        {
            if (hasCustomHeight) height = customHeight;
            return hasCustomHeight;
        }
    }

    public class UIResurrectionWindowData : LazyWidgetDataBase
    {
        private MultiInventory currentMultiInventory;
        private CraftElement craftElementBodyToZombie;

        public WgoData Wgo;
        public Item Collar;
        public string ZombieName = string.Empty;
        public bool ZombieNameRandomed;
        public (int, int, string) RolledSkin;

        public UIResurrectionWindowData(WgoData wgo)
        {
            Wgo = wgo;
            currentMultiInventory = wgo?.GetCraftableMultiInventory(false);
        }

        public bool IsEmpty => Wgo?.Inventory?.GetItemByGroupId("body") == null;

        public void PrepareResurrection()
        {
            var zombies = MainGame.ZombieSystemData;
            if (zombies == null || IsEmpty) return;
            var zombie = zombies.CreateZombieDrop("zombie", Wgo.Position, Wgo.WorldId, Wgo.Inventory.GetItemByGroupId("body"),
                Collar != null && !Collar.IsEmpty ? Collar.id : null, ZombieName, ZombieNameRandomed);
            ZombieSkinHelper.ApplySkinToZombieWgoData(zombie, RolledSkin.Item1, RolledSkin.Item2, string.Empty, RolledSkin.Item3);
            Wgo.SetGameRes("resurrection_prepared", 1);
        }
    }

    public class UIResurrectionWindow : LazyWindow<UIResurrectionWindowData> { }

    public class UIAutopsyWindowData : LazyWidgetDataBase
    {
        private Item bodyItem;
        public WgoData Wgo;

        public UIAutopsyWindowData(Item body) { bodyItem = body; }
    }

    public class UIAutopsyWindow : LazyWindow<UIAutopsyWindowData>
    {
        private void OnGUI() => GUILayout.Window(73310, new Rect(230f, 520f, 200f, 80f), _ =>
        {
            GUILayout.Label("Body on the table: " + (data?.Wgo?.Inventory.GetItemByGroupId("body")?.id ?? "none"));
            if (GUILayout.Button("Close")) Close();
        }, "Autopsy");
    }

    public class UIEmbalmWindow : LazyWindow<LazyWidgetDataBase> { }

    public class UIZombieWorkerWindowData : LazyWidgetDataBase
    {
        public static event Action OnBodyItemAddOrRemove;

        public ZombieWgoData ZombieWgoData;

        public UIZombieWorkerWindowData(ZombieWgoData zombie) { ZombieWgoData = zombie; }

        internal static void BodyItemAddedOrRemoved() { OnBodyItemAddOrRemove?.Invoke(); }
    }

    public class UIZombieWorkerWindow : LazyWindow<UIZombieWorkerWindowData>
    {
        public int redraws;

        private void OnTechPointsChanged(PlayerData player, ZombieWgoData zombie, string techType, int delta) { redraws++; }
        private void OnTalentLevelUpPurchased() { redraws++; }
        private void RedrawSkulls() { redraws++; }
    }

    public class ZombieEquipmentInventoryWidgetData : LazyWidgetDataBase
    {
        public ZombieWgoData Zombie;
        public int updates;

        public ZombieEquipmentInventoryWidgetData(ZombieWgoData zombie) { Zombie = zombie; }

        private void TryUpdateZombie()
        {
            updates++;
            Zombie?.FighterOnEquipmentChange();
            UIZombieWorkerWindowData.BodyItemAddedOrRemoved();
        }
    }
}

public class UIFightingCaptureIcon : MonoBehaviour { }

public class UIFightingTimelineRendererWidget : LazyWidget<UIFightingTimelineRendererData> { }

public class UIGraveWindowData : LazyWidgetDataBase
{
    public Wgo Wgo;

    public UIGraveWindowData(Wgo wgo) { Wgo = wgo; }

    public WgoData WgoData => Wgo != null ? Wgo.Data : null;

    public void ExhumeBody()
    {
        var grave = WgoData;
        if (grave == null) return;
        MainGame.PlayerData?.inventory?.RemoveItemById("exhume_certificate", 1, null, null, false);
        var body = grave.Inventory?.GetItemByGroupId("body");
        if (body != null)
        {
            grave.Inventory.RemoveItemFromInventoryByUID(body, -1);
            grave.MakeDrop(body);
        }
    }
}

public class UIGraveWindow : LazyWindow<UIGraveWindowData>
{
    public override void Open(UIGraveWindowData data) { base.Open(data); }
}

public class UIPanicReductionMachineWindowData : LazyWidgetDataBase
{
    private Action onUpdateDataAction;

    public WgoData WgoData;
    public PrMachineDef UpgradePrMachineDef;
    public List<Item> loaded = new List<Item>();

    public UIPanicReductionMachineWindowData(WgoData wgoData, Action onUpdateData)
    {
        WgoData = wgoData;
        onUpdateDataAction = onUpdateData;
    }

    private bool TryRemoveLoadedItem(Item item, int count)
    {
        var removed = MainGame.PlayerData?.inventory?.RemoveItemById(item?.id, count, null, null, false);
        return removed != null && removed.Count > 0;
    }

    // Loading: an item the machine takes (its load definition) leaves the bag and gives it days.
    public void OnResourcePicked(UIItemCell uiItemCell, int count)
    {
        var item = uiItemCell?.DisplayingItem;
        var def = GameBalance.Me?.prMachineDefs.Find(d => d.interactionType == PrMachineDef.PrMachineInteractionType.Load && d.itemId == item?.id);
        if (item == null || def == null || !TryRemoveLoadedItem(item, count)) return;
        loaded.Add(new Item(item.id, count));
        MainGame.PlayerData.AddRes("pr_machine_left_active_days", count * def.dayIncreasePerItem);
        onUpdateDataAction?.Invoke();
    }

    public void UpgradePrMachine()
    {
        if (UpgradePrMachineDef == null || WgoData == null) return;
        WgoData.SetGameRes("pr_machine_level", WgoData.GetGameRes("pr_machine_level") + 1);
        onUpdateDataAction?.Invoke();
    }
}

public class UIPanicReductionMachineWindow : LazyWindow<UIPanicReductionMachineWindowData>
{
    public int redraws;

    public void Redraw()
    {
        redraws++;
        if (data != null) Draw(data);
    }
}

public class UIPrayWindowData : LazyWidgetDataBase
{
    public WgoData WgoData;
    public SermonDef ChosenSermon;
    public CraftElement CraftElement;
    public bool IsPraying;
    public WgoData CollectionBox;
    public const int Collection = 30;

    private void CreateCraftElementForChosenSermon()
    {
        CraftElement = ChosenSermon != null ? new CraftElement() : null;
    }

    private void EraseNonStartedCraft()
    {
        if (!IsPraying) CraftElement = null;
    }

    private void StartCraft()
    {
        if (CraftElement == null) CreateCraftElementForChosenSermon();
        IsPraying = CraftElement != null;
        if (IsPraying) MainGame.PlayerData?.SetRes("sermon_ready", 1f);
    }

    // The sermon ends: its collection goes into the church's box.
    private void OnPrayFinished()
    {
        IsPraying = false;
        CraftElement = null;
        var result = new SermonResultData { Money = Collection, success = true };
        if (MainGame.PlayerData != null) MainGame.PlayerData.currentSermon = result;
        CollectionBox?.StoreSermonResult(result);
    }

    // The prayer window's "Hold": the chosen sermon's craft is made and started; FinishSermon when its time is up.
    internal void BeginSermon()
    {
        CreateCraftElementForChosenSermon();
        StartCraft();
    }

    internal void FinishSermon() => OnPrayFinished();
}
