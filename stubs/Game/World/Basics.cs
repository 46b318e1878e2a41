// Stand-in of the game's own assembly (not the real game): ids, resource bags and small enums of the world.
using System;
using System.Collections.Generic;
using System.Linq;

[Serializable]
public class SGuid
{
    public Guid Guid;
    public static SGuid Empty => new SGuid(System.Guid.Empty);
    public SGuid() { Guid = System.Guid.NewGuid(); }
    public SGuid(Guid guid) { Guid = guid; }
    public string Id { get => Guid.ToString(); set => Guid = System.Guid.TryParse(value, out var g) ? g : System.Guid.Empty; }
    public void SetGuid(SGuid other) => Guid = other?.Guid ?? System.Guid.Empty;
    public bool IsEmpty => Guid == System.Guid.Empty;
    public static bool IsNullOrEmpty(SGuid guid) => guid == null || guid.IsEmpty;
    public static SGuid Parse(string text) => new SGuid(System.Guid.TryParse(text, out var g) ? g : System.Guid.Empty);
    public override bool Equals(object obj) => obj is SGuid other && other.Guid == Guid;
    public override int GetHashCode() => Guid.GetHashCode();
    public override string ToString() => Id;
    public static bool operator ==(SGuid a, SGuid b) => ReferenceEquals(a, b) || (!(a is null) && !(b is null) && a.Guid == b.Guid);
    public static bool operator !=(SGuid a, SGuid b) => !(a == b);
}

namespace LazyBearTechnology
{
    [Serializable]
    public class GameResAtom
    {
        public string type;
        public float value;
        public GameResAtom() { }
        public GameResAtom(string type, float value) { this.type = type; this.value = value; }
        public GameResAtom(GameResAtom other) { type = other?.type; value = other?.value ?? 0f; }
    }

    [Serializable]
    public class GameRes
    {
        public List<GameResAtom> List = new List<GameResAtom>();
        public GameRes() { }
        public GameRes(List<GameResAtom> atoms) { List = atoms ?? new List<GameResAtom>(); }
        public List<string> TypesList => List.Where(a => a != null).Select(a => a.type).ToList();
        public bool Has(string type) => List.Any(a => a != null && a.type == type);
        public float GetWithoutSystemsCheck(string type, float defaultValue = 0f)
        {
            var atom = List.FirstOrDefault(a => a != null && a.type == type);
            return atom != null ? atom.value : defaultValue;
        }
        public void SetWithoutSystemsCheck(string type, float value)
        {
            var atom = List.FirstOrDefault(a => a != null && a.type == type);
            if (atom != null) atom.value = value; else List.Add(new GameResAtom(type, value));
        }
        public float Get(string type, float defaultValue = 0f) => GetWithoutSystemsCheck(type, defaultValue);
        public int GetInt(string type) => (int)GetWithoutSystemsCheck(type, 0f);
        public void Set(string type, float value) => SetWithoutSystemsCheck(type, value);
        public void Add(string type, float value) => SetWithoutSystemsCheck(type, GetWithoutSystemsCheck(type, 0f) + value);
        public GameRes Clone() => new GameRes(List.Where(a => a != null).Select(a => new GameResAtom(a)).ToList());
    }
}

[Serializable]
public class GameResStr
{
    public List<string> Keys = new List<string>();
    public List<string> Values = new List<string>();
    public string Get(string key, string defaultValue)
    {
        int i = Keys.IndexOf(key);
        return i >= 0 && i < Values.Count ? Values[i] : defaultValue;
    }
    public void Set(string key, string value)
    {
        int i = Keys.IndexOf(key);
        if (i >= 0 && i < Values.Count) Values[i] = value;
        else { Keys.Add(key); Values.Add(value); }
    }
    public void Clear() { Keys.Clear(); Values.Clear(); }
}

public enum DropType { None, Basic }
public enum CraftStatus { Ready, Waiting, Hungry, MissingRequirements }
public enum CraftableType { WGO, CONVEYOR }
public enum PerkType { None, Buff }
public enum TechState { Hidden, Revealed, Unlockable, Unlocked }
public enum VendorOrderState { Active, Completed }

public enum ItemType
{
    None, Any, Armor, AvailableBlueprint, BaseballBat, Bow, Coat, Gun, Key, MapCaseItem, Notebook, Pass,
    SampleItem, Shield, SideQuestTool, Spear, Spitter, Sword, Sword_1, Ticket
}

public enum ItemSize { Small, Big, BigItem, Large, LARGE }

[Flags]
public enum ChunkingIgnoreType { None = 0, Active = 1, NonInteractable = 2, Saving = 4, Fighting = 8, Custom = 16, ChunkingIgnoreIsInactive = 32 }

public enum CraftComponentStatus { Idle, InProgress, ConsumeIngredients, Finished, AutoCollectReady }
public enum ConveyorConnectionType { Input, Output, Connected, Occupied }
public enum ConveyorElementType { None, Workbench, CRAFTER, send, Cell, Chest }
public enum CustomizablePartType { Head, Beard, Body, Hands, Arms }
// A quest's state, read by the plugin under two sets of names: a started quest is IN_PROGRESS (Active), a done one DONE
// (Completed, Finished), one not started NOT_STARTED (NotStarted).
public enum QuestStatus { NONE, NOT_STARTED, NotStarted = NOT_STARTED, WAITING, IN_PROGRESS, Active = IN_PROGRESS, DONE, Completed = DONE,
    Finished = DONE, Canceled, Removed }
public enum TechTreeTab { None }
