// Stand-in of the game's own assembly (not the real game): core — singletons, balance tables, localization,
// global events, key bindings and input, the time-speed manager.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LazyBearTechnology
{
    public class LazySingleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null) instance = UnityEngine.Object.FindObjectOfType<T>(true);
                return instance;
            }
        }

        protected virtual void Awake()
        {
            instance = this as T;
        }
    }

    public class LazySingletonSO<T> : ScriptableObject where T : ScriptableObject
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null) instance = ScriptableObject.CreateInstance<T>();
                return instance;
            }
        }
    }

    public static class LLBase
    {
        public static string CurrentLang = "en";
        public static Dictionary<string, string> texts = new Dictionary<string, string>();

        public static string L(string id)
        {
            if (id == null) return "";
            return texts.TryGetValue(id, out var text) ? text : id;
        }
    }

}

public static class ModsPaths
{
    public static string CodeRoot = System.IO.Path.Combine(AppContext.BaseDirectory, "Mods");
}

public class Enumeration
{
    public int value;
    public string name;

    public Enumeration() { }
    public Enumeration(int value, string name) { this.value = value; this.name = name; }

    public static string GetNameOfStaticField<T>(int value)
    {
        foreach (var field in typeof(T).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            if (field.GetValue(null) is Enumeration e && e.value == value) return field.Name;
        return null;
    }

    public override string ToString() => name;
}

public class GameKey : Enumeration
{
    public GameKey(int value, string name) : base(value, name) { }

    public static readonly GameKey Action = new GameKey(0, "Action");
    public static readonly GameKey Back = new GameKey(1, "Back");
    public static readonly GameKey Select = new GameKey(2, "Select");
    public static readonly GameKey Left = new GameKey(3, "Left");
    public static readonly GameKey Right = new GameKey(4, "Right");
    public static readonly GameKey IncSlider = new GameKey(5, "IncSlider");
    public static readonly GameKey DecSlider = new GameKey(6, "DecSlider");
}

public class KeyBinding
{
    public GameKey gameKey;
    public KeyCode keyCode;
}

public class GameBindings
{
    public List<KeyBinding> keyBindings = new List<KeyBinding>();
}

public class LazyInput : MonoBehaviour
{
    private static LazyInput instance;
    private List<GameKey> pressedKeys = new List<GameKey>();
    private List<GameKey> holdedKeys = new List<GameKey>();
    private Vector2 direction;
    private static bool inputActive = true;

    public static GameBindings GameBindings = new GameBindings();
    public static bool IsGamepadActive;

    private void Awake() { instance = this; }

    public static bool IsInputActive() => inputActive;
    public static void SetInputActivity(bool active) { inputActive = active; }

    public static bool GetKey(GameKey key) => inputActive && instance != null && instance.holdedKeys.Contains(key);

    private void Update()
    {
        pressedKeys.Clear();
        holdedKeys.Clear();
        if (!inputActive) return;
        foreach (var binding in GameBindings.keyBindings)
        {
            if (Input.GetKeyDown(binding.keyCode)) pressedKeys.Add(binding.gameKey);
            if (Input.GetKey(binding.keyCode)) holdedKeys.Add(binding.gameKey);
        }
    }
}

public class UpdateManager
{
    public float TimeMultiplier = 1f;

    public void SetTimeSpeedMultiplier(float multiplier) { TimeMultiplier = multiplier; }
}

public class GameBalance
{
    public static GameBalance Me;

    public Dictionary<string, object> data = new Dictionary<string, object>();
    // The item definitions are those among the balance's data.
    public List<ItemDef> itemDefs => data.Values.OfType<ItemDef>().ToList();
    public List<CraftDef> craftDefs = new List<CraftDef>();
    public List<QuestData> questDefs = new List<QuestData>();
    public List<SermonDef> sermonDefs = new List<SermonDef>();
    public List<TalentDef> talentDefs = new List<TalentDef>();
    public List<TalentLevelUpDef> talentLevelUpDefs = new List<TalentLevelUpDef>();
    public List<PrMachineDef> prMachineDefs = new List<PrMachineDef>();
    public HashSet<string> fighterWgoIdsCache = new HashSet<string>();
    public Dictionary<string, InspirationLevelData> inspirationLevelsCache = new Dictionary<string, InspirationLevelData>();
    public Dictionary<string, WGODef> buildableWgos = new Dictionary<string, WGODef>();
    public Dictionary<string, WGODef> removableWgos = new Dictionary<string, WGODef>();
    public Dictionary<string, WGODef> conveyorWgosCache = new Dictionary<string, WGODef>();
    public Dictionary<string, List<string>> wgoGroups = new Dictionary<string, List<string>>();

    public T GetData<T>(string id) where T : class
    {
        var found = GetDataOrNull<T>(id);
        if (found == null) throw new KeyNotFoundException($"no {typeof(T).Name} '{id}'");
        return found;
    }

    public T GetDataOrNull<T>(string id) where T : class
    {
        if (id == null) return null;
        return data.TryGetValue(id, out var value) ? value as T : null;
    }

    public bool HasWgoIdByGroup(string group, string wgoId) =>
        wgoId != null && wgoGroups.TryGetValue(group, out var ids) && ids.Contains(wgoId);

    public static AlchemyMixDef GetAlchemyMixDef(string id) => Me?.GetDataOrNull<AlchemyMixDef>(id);
}

public static class GlobalEventsSystem
{
    public static class Event
    {
        public enum Type
        {
            NONE = 0, GameStarted = 1, QUEST_FINISH_CONDITION, OBJECT_WAS_PLACED, ON_FLAG_INTERACT_STAND, AfterSleep, Apple, Building,
            CaseStartInspect, CloseSermonReport, CraftCollect, ExplorationCamera, InteractedWithWGO, OpenCaseWindow,
            OpenSermonReport, QuestCancel, QuestComplete, QuestStart, QuestState, WgoInteraction
        }
    }

    public static event Action<Event.Type, string> OnTrigger;
    public static List<KeyValuePair<Event.Type, string>> fired = new List<KeyValuePair<Event.Type, string>>();

    public static void FireTrigger(Event.Type type, string id)
    {
        fired.Add(new KeyValuePair<Event.Type, string>(type, id));
        OnTrigger?.Invoke(type, id);
        if (type == Event.Type.QuestStart) MainGame.Instance?.GameSave?.questSystemData?.StartQuest(id);
        // A quest in progress whose finish check is this trigger is done.
        var log = MainGame.Instance?.GameSave?.questSystemData;
        foreach (var quest in log?.questCollection.quests.Where(q => q?.status == QuestStatus.IN_PROGRESS && q.Definition?.finishCheck is QuestCheck c
                     && c.hasTrigger && c.triggerType == type && c.triggerId == id).ToList() ?? new List<QuestData>())
            log.CompleteQuest(quest.id);
    }
}
