// Stand-in of the game's own assembly (not the real game): the player's saved data and its customization
// (skins, palettes, unlocked parts and colors).
using System;
using System.Collections.Generic;
using UnityEngine;
using LazyBearTechnology;

public class PlayerData
{
    private SGuid guid = new SGuid();
    private GameRes res = new GameRes();
    private List<Item> overheadItems = new List<Item>();
    public Inventory inventory;
    public Inventory toolBeltInventory;
    public EnergySystem energySystem = new EnergySystem();
    public StaminaSystem staminaSystem = new StaminaSystem();
    public HPComponent hpComponent;
    public PlayerCustomizationData customization = new PlayerCustomizationData();
    public string[] pinnedItems = new string[4];
    public string currentGameSceneId;
    public ObservableValue<Vector3> position = new ObservableValue<Vector3>();
    public ObservableValue<AnimationState> charState = new ObservableValue<AnimationState>();
    public SermonResultData currentSermon;
    public bool isInTutorialMode;
    public List<string> tutorialModeExcludedList = new List<string>();
    public Vector2 Direction;
    public WorldZoneData CurrentWorldZoneData;
    public Item interactingItem;
    public List<Item> equipped = new List<Item>();
    public List<Item> usedItems = new List<Item>();

    public event Action<List<Item>> OnDropCollected;

    public SGuid Guid => guid;
    public Inventory Inventory => inventory;
    public List<Item> OverheadItems => overheadItems;
    public bool HasOverheadItem => overheadItems.Count > 0;

    public static PlayerData CreatePlayerData()
    {
        return new PlayerData { inventory = new Inventory(new Item { InventorySize = 20 }), toolBeltInventory = new Inventory(), hpComponent = new HPComponent(100) };
    }

    public bool TryApplyStartState()
    {
        position.Value = Vector3.zero;
        charState.Value = AnimationState.Normal;
        StartingBag.Fill(this);
        return true;
    }

    public float GetRes(string type, float defaultValue = 0f) => res.Get(type, defaultValue);

    public int GetResInt(string type, int defaultValue = 0) => (int)res.Get(type, defaultValue);

    public void SetRes(string type, float value) { res.Set(type, value); }

    public void SetResWithoutSystemsCheck(string type, float value) { res.Set(type, value); }

    public void AddRes(string type, float value) { res.Set(type, res.Get(type, 0f) + value); }

    public void SubRes(string type, float value) { res.Set(type, res.Get(type, 0f) - value); }

    public bool IsEnoughRes(GameRes need)
    {
        if (need == null) return true;
        foreach (var atom in need.List)
            if (atom != null && res.Get(atom.type, 0f) < atom.value) return false;
        return true;
    }

    public void ApplyCustomization(PlayerCustomizationData customization) { this.customization = customization; }

    public void EquipItem(Item item) { equipped.Add(item); }

    // Using an item runs its use scripts and uses it up.
    public void UseItem(Item item)
    {
        usedItems.Add(item);
        foreach (var script in item?.Definition?.useExpressions ?? new List<LazyExpression>()) script?.Evaluate(item);
        if (item != null) inventory?.RemoveItemById(item.id, 1);
    }

    public void RemoveInteractingItem() { interactingItem = null; }

    public void AddOverheadItem(Item item)
    {
        overheadItems.Add(item);
        RefreshOverheadVisuals();
    }

    public bool TryAddOverheadItemNoReplace(Item item)
    {
        if (item == null || HasOverheadItem) return false;
        AddOverheadItem(item);
        return true;
    }

    public bool TryGetOverheadItem(Predicate<Item> match, out Item item)
    {
        item = overheadItems.Find(match);
        return item != null;
    }

    public void RemoveOverheadItem(Item item)
    {
        overheadItems.Remove(item);
        RefreshOverheadVisuals();
    }

    public void DropOverheadItem()
    {
        foreach (var item in overheadItems.ToArray()) DropOverheadItem(item);
    }

    public void DropOverheadItem(Item item)
    {
        RemoveOverheadItem(item);
    }

    public void InsertOverheadItemTo(WgoData wgoData, Item item)
    {
        RemoveOverheadItem(item);
        wgoData?.Inventory?.AddItemToInventory(item, null);
    }

    private void RefreshOverheadVisuals()
    {
        if (MainGame.PlayerController != null && MainGame.PlayerData == this)
            MainGame.PlayerController.SetOverheadItems(overheadItems);
    }

    public void CollectDrop(DropView dropView)
    {
        var item = dropView?.Data?.Item;
        if (item == null) return;
        inventory?.AddItemToInventory(item, null);
        MainGame.WorldData?.GetGameSceneDataById(dropView.Data.WorldId)?.RemoveDrop(dropView.Data);
        OnDropCollected?.Invoke(new List<Item> { item });
    }

    public void CollectResDrop(DropData drop)
    {
        if (drop?.Item == null) return;
        // A resource drop (game_res_<resource>) goes into the player's resource of that name.
        AddRes(drop.IsResDrop ? drop.Item.id.Substring("game_res_".Length) : drop.Item.id, drop.Item.count);
        MainGame.WorldData?.GetGameSceneDataById(drop.WorldId)?.RemoveDrop(drop);
        OnDropCollected?.Invoke(new List<Item> { drop.Item });
    }

    public void IncreaseInventorySize(int addValue) { inventory.Data.InventorySize += addValue; }   // the bag's slots

    public void ReduceInventorySize(int reduceValue) { inventory.Data.InventorySize -= reduceValue; }
}

public class PlayerCustomizationData
{
    public static Action<Item> OnCustomizationUnlocked;

    public List<UnlockedCustomizationPartData> unlockedCustomizationPartsData = new List<UnlockedCustomizationPartData>();
    public List<UnlockedColorCustomizationData> unlockedColorCustomizationData = new List<UnlockedColorCustomizationData>();
    public Dictionary<CustomizablePartType, int> parts = new Dictionary<CustomizablePartType, int>();
    public Dictionary<CustomizablePartType, int> colorIndices = new Dictionary<CustomizablePartType, int>();

    public static PlayerCustomizationData Copy(PlayerCustomizationData source)
    {
        var copy = new PlayerCustomizationData();
        if (source == null) return copy;
        foreach (var p in source.unlockedCustomizationPartsData)
            copy.unlockedCustomizationPartsData.Add(new UnlockedCustomizationPartData { type = p.type, unlockedIds = new List<string>(p.unlockedIds) });
        foreach (var c in source.unlockedColorCustomizationData)
            copy.unlockedColorCustomizationData.Add(new UnlockedColorCustomizationData
            {
                type = c.type, partSkinId = c.partSkinId,
                unlockedIndices = new List<int>(c.unlockedIndices), unlockedNames = new List<string>(c.unlockedNames)
            });
        copy.parts = new Dictionary<CustomizablePartType, int>(source.parts);
        copy.colorIndices = new Dictionary<CustomizablePartType, int>(source.colorIndices);
        return copy;
    }

    public int GetColorCustomizationIndexByType(CustomizablePartType type) => colorIndices.TryGetValue(type, out var i) ? i : 0;

    public List<string> GetUnlockedPartIds(CustomizablePartType type) =>
        unlockedCustomizationPartsData.Find(p => p.type == type)?.unlockedIds ?? new List<string>();

    public List<string> GetUnlockedColorNames(CustomizablePartType type, int partSkinId) =>
        unlockedColorCustomizationData.Find(c => c.type == type && c.partSkinId == partSkinId)?.unlockedNames ?? new List<string>();

    public bool UnlockCustomizationPart(string id, CustomizablePartType type)
    {
        var entry = unlockedCustomizationPartsData.Find(p => p.type == type);
        if (entry == null) unlockedCustomizationPartsData.Add(entry = new UnlockedCustomizationPartData { type = type });
        if (entry.unlockedIds.Contains(id)) return false;
        entry.unlockedIds.Add(id);
        return true;
    }

    public bool UnlockCustomizationColor(CustomizablePartType type, string name, int partSkinId, PlayerColorCustomizationData colors)
    {
        var entry = unlockedColorCustomizationData.Find(c => c.type == type && c.partSkinId == partSkinId);
        if (entry == null) unlockedColorCustomizationData.Add(entry = new UnlockedColorCustomizationData { type = type, partSkinId = partSkinId });
        if (entry.unlockedNames.Contains(name)) return false;
        entry.unlockedNames.Add(name);
        return true;
    }
}

public class UnlockedCustomizationPartData
{
    public CustomizablePartType type;
    public List<string> unlockedIds = new List<string>();
}

public class UnlockedColorCustomizationData
{
    public CustomizablePartType type;
    public int partSkinId;
    public List<int> unlockedIndices = new List<int>();
    public List<string> unlockedNames = new List<string>();
}

public class ColorReplacePalette
{
    public Texture2D palette;
}

public class PlayerColorCustomizationSkinElementData
{
    public int partSkinId;
    public List<string> paletteNames = new List<string>();
    public List<Texture2D> palettes = new List<Texture2D>();

    public int PaletteCount => paletteNames.Count;

    public string GetPaletteName(int index) => index >= 0 && index < paletteNames.Count ? paletteNames[index] : null;
}

public class PlayerColorCustomizationElementData
{
    public CustomizablePartType playerColorCustomizationType;
    public List<PlayerColorCustomizationSkinElementData> skinElements = new List<PlayerColorCustomizationSkinElementData>();

    public PlayerColorCustomizationSkinElementData GetSkinElement(int partSkinId) => skinElements.Find(e => e != null && e.partSkinId == partSkinId);

    public Texture2D GetPaletteByIndex(int index, int partSkinId)
    {
        var skin = GetSkinElement(partSkinId);
        return skin != null && index >= 0 && index < skin.palettes.Count ? skin.palettes[index] : null;
    }
}

public class ArmorPresetColorData
{
    public List<CustomizablePartType> affectedPartTypes = new List<CustomizablePartType>();
    public List<Texture2D> palettes = new List<Texture2D>();

    public ColorReplacePalette GetColorReplacePalette(int index) =>
        new ColorReplacePalette { palette = index >= 0 && index < palettes.Count ? palettes[index] : null };
}

public class PlayerColorCustomizationData
{
    public List<PlayerColorCustomizationElementData> customizationElements = new List<PlayerColorCustomizationElementData>();
    public List<CustomizablePartType> affectedPartTypes = new List<CustomizablePartType>();
    public Texture2D sourcePalette;
    public ArmorPresetColorData armorPresetData = new ArmorPresetColorData();
}

public static class PaletteReplaceHelper
{
    public static ColorReplacePalette CombinePalettes(List<Texture2D> palettes, Texture2D source)
    {
        var combined = new ColorReplacePalette { palette = source };
        foreach (var p in palettes) if (p != null) combined.palette = p;
        return combined;
    }
}

public class SkinPresetPartGK2
{
    public int id;
}

public class SkinPresetGK2 : ScriptableObject
{
    public bool isPlayerPreset;
    public SkinPresetPartGK2 body;
    public SkinPresetPartGK2 arms;
    public SkinPresetPartGK2 head;
    public SkinPresetPartGK2 hairstyle;
    public SkinPresetPartGK2 beard;

    public int GetSkinPresetPartId(CustomizablePartType type)
    {
        switch (type)
        {
            case CustomizablePartType.Body: return body?.id ?? 0;
            case CustomizablePartType.Arms: return arms?.id ?? 0;
            case CustomizablePartType.Head: return head?.id ?? 0;
            case CustomizablePartType.Beard: return beard?.id ?? 0;
            default: return 0;
        }
    }
}

public static class PlayerSkinHelper
{
    public static SkinPresetGK2 ArmorPreset;
    public static PlayerColorCustomizationData CharacterCustomizationData = new PlayerColorCustomizationData();

    public static SkinPresetGK2 GetPresetForCustomizationData(PlayerCustomizationData customization)
    {
        var preset = ScriptableObject.CreateInstance<SkinPresetGK2>();
        preset.isPlayerPreset = true;
        foreach (var part in customization?.parts ?? new Dictionary<CustomizablePartType, int>())
        {
            var p = new SkinPresetPartGK2 { id = part.Value };
            switch (part.Key)
            {
                case CustomizablePartType.Body: preset.body = p; break;
                case CustomizablePartType.Arms: preset.arms = p; break;
                case CustomizablePartType.Head: preset.head = p; break;
                case CustomizablePartType.Beard: preset.beard = p; break;
            }
        }
        return preset;
    }

    private static SkinPresetPartGK2 CopyPart(SkinPresetPartGK2 part) => part == null ? null : new SkinPresetPartGK2 { id = part.id };
}
