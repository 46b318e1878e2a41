// Stand-in of the game's own assembly (not the real game): saves — the save data, the save system with its
// Odin file serializer, save slots and the save fixer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sirenix.Serialization;
using LazyBearTechnology;

public class GameSave
{
    public WorldData worldData;
    public PlayerData playerData;
    public NetworkPlayer hostPlayer;
    public List<NetworkPlayer> clientPlayers = new List<NetworkPlayer>();
    public EnvironmentData environmentData;
    public KnowledgeSystem knowledgeSystem;
    public PerkSystemData perkSystemData;
    public TalentSystemData talentSystemData;
    public ZombieSystemData zombieSystemData;
    public QuestSystemData questSystemData;
    public AchievementsSystem achievementsSystem;
    public VendorSystem vendorSystem;
    public TownSystem townSystem;
    public MilitaryBaseData militaryBaseData;
    public WeatherData weatherData;
    public CraftSystemData craftSystemData;
    public ConveyorSystemData conveyorSystemData = new ConveyorSystemData();
    public MovementSystemData movementSystemData = new MovementSystemData();
    public QuestCollection questCollection;
    public bool preorderRewardGiven;

    public WorldData WorldData => worldData;

    public void OnBeforeSerialize() { }

    // The pre-order reward: an outfit unlocked on the player, and the bathhouse its global script puts in the world.
    public void GivePreorderReward()
    {
        preorderRewardGiven = true;
        var parts = playerData?.customization?.unlockedCustomizationPartsData;
        if (parts != null && !parts.Exists(p => p.unlockedIds.Contains("preorder_outfit")))
            parts.Add(new UnlockedCustomizationPartData { type = CustomizablePartType.Body, unlockedIds = { "preorder_outfit" } });
        GameScriptUtility.RunGlobalScript("DLC_BathhouseSpawn", null);
    }

    public void TryRemovePreorderReward()
    {
        preorderRewardGiven = false;
        playerData?.customization?.unlockedCustomizationPartsData?.RemoveAll(p => p.unlockedIds.Contains("preorder_outfit"));
        foreach (var bathhouse in worldData?.gameSceneDataList.SelectMany(s => s.wgoDataList).Where(w => w.id == "bathhouse").ToList() ?? new List<WgoData>())
            worldData.RemoveWgoDataFromGameScene(bathhouse, true);
    }
}

public class MovementSystemData
{
    public List<MovementComponent> movingObjects = new List<MovementComponent>();
}

public class SaveSlotData
{
    public string slotName;
}

public class OdinBinaryFileSerializer
{
    private SerializationContext serializationContext = new SerializationContext();
    private DeserializationContext deserializationContext = new DeserializationContext();

    public byte[] Serialize<T>(T value) => SerializationUtility.SerializeValue(value, DataFormat.Binary, serializationContext);

    public T Deserialize<T>(byte[] bytes) => SerializationUtility.DeserializeValue<T>(bytes, DataFormat.Binary, deserializationContext);
}

public static class SaveSystem
{
    public static string SaveFolder => Path.Combine(string.IsNullOrEmpty(UnityEngine.Application.persistentDataPath)
        ? Path.Combine(Path.GetTempPath(), "GK2StandIn") : UnityEngine.Application.persistentDataPath, "Saves");
    public static bool IsLimitedSaveSlotsEnabled;
    private static OdinBinaryFileSerializer OdinBinaryFileSerializer { get; } = new OdinBinaryFileSerializer();

    private static string PathOf(string slotName) => Path.Combine(SaveFolder, slotName + ".sav");

    public static SaveSlotData GetLastSaveSlot()
    {
        if (!Directory.Exists(SaveFolder)) return null;
        string last = null;
        DateTime when = DateTime.MinValue;
        foreach (var file in Directory.GetFiles(SaveFolder, "*.sav"))
        {
            var time = File.GetLastWriteTimeUtc(file);
            if (last == null || time > when) { last = file; when = time; }
        }
        return last == null ? null : new SaveSlotData { slotName = Path.GetFileNameWithoutExtension(last) };
    }

    public static void Save(GameSave gameSave, SaveSlotData slot, Action callbackSuccessful)
    {
        Directory.CreateDirectory(SaveFolder);
        File.WriteAllBytes(PathOf(slot?.slotName ?? "slot0"), OdinBinaryFileSerializer.Serialize(gameSave));
        callbackSuccessful?.Invoke();
    }

    public static GameSave Load(SaveSlotData slot)
    {
        var path = PathOf(slot?.slotName ?? "slot0");
        return File.Exists(path) ? OdinBinaryFileSerializer.Deserialize<GameSave>(File.ReadAllBytes(path)) : null;
    }
}

public class SaveFixContext
{
    public GameSave gameSave;
    public List<string> log = new List<string>();

    public SaveFixContext(GameSave gameSave) { this.gameSave = gameSave; }

    public static List<string> zoneChanges = new List<string>();

    private static void RemoveFromWorldZonesLive(GameSceneData scene, WgoData wgoData)
    {
        foreach (var zone in scene?.worldZones ?? new List<WorldZoneData>()) zone?.MultiInventoryWgoDatas?.Remove(wgoData);
        zoneChanges.Add("out " + wgoData?.id);
    }

    private static void AssignWorldZoneLive(GameSceneData scene, WgoData wgoData)
    {
        zoneChanges.Add("in " + wgoData?.id);
    }
}

public static class SaveFixer
{
    public static List<string> applied = new List<string>();

    public static void Apply(GameSave gameSave)
    {
        applied.Add("fixed");
    }
}

public static class SaveCodeFixes_Helper
{
    private static int CountBodyCorpses(WorldData worldData)
    {
        int count = 0;
        if (worldData?.gameSceneDataList == null) return 0;
        foreach (var scene in worldData.gameSceneDataList)
        {
            foreach (var wgo in scene?.wgoDataList ?? new List<WgoData>())
                count += CountBodyCorpsesInItems(wgo?.Inventory?.Data?.Inventory);
            foreach (var drop in (scene?.droppedItems ?? new List<DropData>()).Concat(scene?.queuedDrops ?? new List<DropData>()))
                if (drop?.Item?.id == "body_corpse") count++;
        }
        return count;
    }

    private static int CountBodyCorpsesInItems(IReadOnlyList<Item> items)
    {
        int count = 0;
        if (items == null) return 0;
        foreach (var item in items)
            if (item?.id == "body_corpse") count++;
        return count;
    }
}
