// Stand-in of the game's own assembly (not the real game): world systems, scripts, environment, towns and tools.
using System;
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using UnityEngine;

public interface ICustomUpdatable
{
    void CustomUpdate(float deltaTime);
}

public interface IMovable { }

public class ScheduledUpdate
{
    public List<ICustomUpdatable> customUpdatables = new List<ICustomUpdatable>();
    public void CallUpdate(float deltaTime, bool applyTimeMultiplier)
    {
        if (applyTimeMultiplier) deltaTime *= MainGame.UpdateManager?.TimeMultiplier ?? 1f;
        foreach (ICustomUpdatable updatable in customUpdatables.ToList()) updatable?.CustomUpdate(deltaTime);
    }
}

public class WgoDelayedSpawnSystem : ICustomUpdatable { public float time; public void CustomUpdate(float deltaTime) => time += deltaTime; }
public class WgoCustomDeathSystem : ICustomUpdatable { public float time; public void CustomUpdate(float deltaTime) => time += deltaTime; }
public class GameLogicsSystem : ICustomUpdatable { public float time; public void CustomUpdate(float deltaTime) => time += deltaTime; }
public class WgoDelayedEventsSystem : ICustomUpdatable
{
    public void CustomUpdate(float deltaTime)
    {
        foreach (GameSceneData scene in MainGame.WorldData?.gameSceneDataList ?? new List<GameSceneData>())
            foreach (WgoData data in scene?.wgoDataList?.ToList() ?? new List<WgoData>())
                data?.UpdateDelayedEvents(deltaTime);
    }
}

[Serializable]
public class CraftSystemData
{
    public List<CraftComponent> activeCrafts = new List<CraftComponent>();
}

public class LazyExpressionBase
{
    public string rawExpression;
    public string GetRawExpressionString() => rawExpression;
    public static T ParseExpression<T>(string raw) where T : LazyExpressionBase, new() =>
        string.IsNullOrEmpty(raw) ? null : new T { rawExpression = raw };
}

public static class LazyExpressionEvaluationScope
{
    public static Item OverheadCandidate;
}

[Serializable]
public class LazyExpression : LazyExpressionBase
{
    public static readonly List<string> evaluated = new List<string>();
    // Running a script runs its one call (ScriptCalls: the calls the stand-in's scripts use).
    public string Evaluate() { evaluated.Add(rawExpression); ScriptCalls.Run(rawExpression, null, null); return ""; }
    public string Evaluate(Item item) { evaluated.Add(rawExpression); ScriptCalls.Run(rawExpression, item, null); return ""; }
    public bool EvaluateBool() { evaluated.Add(rawExpression); ScriptCalls.Run(rawExpression, null, null); return true; }
    public bool EvaluateBool(WgoData wgoData) { evaluated.Add(rawExpression); ScriptCalls.Run(rawExpression, null, wgoData); return true; }
}

public static class GameScriptUtility
{
    public static readonly List<string> ran = new List<string>();
    public static void RunGlobalScript(string globalScriptName, Action onFinished)
    {
        ran.Add(globalScriptName);
        onFinished?.Invoke();
    }
}

public static class WgoDataExtensions
{
    public static void StoreSermonResult(this WgoData data, SermonResultData sermonResultData)
    {
        if (data != null && sermonResultData != null) data.storedSermonResults.Add(sermonResultData);
    }
}

public class WgoDataCache
{
    public Dictionary<Guid, WgoData> wgoDataByUidCache = new Dictionary<Guid, WgoData>();
}

public class WgoDataScript : MonoBehaviour
{
    public WgoData WgoData;
}

[Serializable]
public class ConstDef
{
    public string id;
    public int IntValue;
    public static ConstDef Get(string id) => GameBalance.Me?.GetDataOrNull<ConstDef>(id);
}

public class GK2GameResSystem
{
    public string type;
    public float value;
    private static readonly Dictionary<string, GK2GameResSystem> systems = new Dictionary<string, GK2GameResSystem>();
    public static GK2GameResSystem GetSystem(string type)
    {
        if (string.IsNullOrEmpty(type)) return null;
        if (!systems.TryGetValue(type, out var system)) systems[type] = system = new GK2GameResSystem { type = type };
        return system;
    }
    public void Add(float amount, bool notify) => value += amount;
}

[Serializable]
public class EnvironmentData
{
    public int day = 1;
    public float timeOfDay = EnvironmentEngine.Morning;
    public string timeOfDayPresetName = "outdoor";
    public int Day => day;
    public int CurrentDayNumber => day;
    public float TimeOfDay => timeOfDay;
    public void SetTimeOfDay(float value) => timeOfDay = value;
}

// The world's clock: a day runs from 0 (midnight) to 1; a new game starts in the morning (0.25). MainGame runs it each
// frame in a world; crossing midnight starts the next day, and a night's sleep runs it on to the next morning.
public class EnvironmentEngine
{
    public const float Morning = 0.25f;
    public static EnvironmentEngine Instance { get; set; } = new EnvironmentEngine();
    public float timeOfDay;
    public float gameplayDayInMinutes = 24f;
    public bool IsPaused;
    public LightEnvironmentPreset TimesOfDay;
    public LightEnvironmentPreset overridePreset;
    public string overridePresetName;
    public float overrideIntensity;
    public string timeOfDayPreset;

    public EnvironmentData Data => MainGame.Instance?.GameSave?.environmentData;
    public void SetTimeOfDay(float value) => timeOfDay = value;
    public void SetTimeOfDayPreset(string presetName) => timeOfDayPreset = presetName;
    public void ApplyOverridePreset(string presetName, float intensity)
    {
        overridePresetName = presetName;
        overrideIntensity = intensity;
    }
    public void ApplyOverridePreset(LightEnvironmentPreset preset, float intensity)
    {
        overridePreset = preset;
        overridePresetName = preset?.name;
        overrideIntensity = intensity;
    }
    public float ConvertDeltaTimeToGameplayTime01(float deltaTime) => gameplayDayInMinutes <= 0f ? 0f : deltaTime / (gameplayDayInMinutes * 60f);
    public void CustomUpdate(float deltaTime)
    {
        if (IsPaused) return;
        timeOfDay += ConvertDeltaTimeToGameplayTime01(deltaTime);
        if (timeOfDay >= 1f)
        {
            timeOfDay -= 1f;
            if (Data != null) Data.day++;
        }
        Data?.SetTimeOfDay(timeOfDay);
    }

    // The seconds of play from now to the next morning.
    public float SecondsToMorning() => ((Morning - timeOfDay + 1f) % 1f) * gameplayDayInMinutes * 60f;
}

public class TownSystem
{
    public int Quality;
    public List<SGuid> townBuildings = new List<SGuid>();
    public void CreateTownBuildingOnWgo(WgoData wgoData, string townBuildingId)
    {
        if (wgoData == null) return;
        wgoData.TownBuildingWgoComponent = new TownBuildingWgoComponent { IsActive = true, TownBuildingId = townBuildingId };
        townBuildings.Add(wgoData.UniqueId);
    }
}

public class TownSoundZone : MonoBehaviour
{
    public List<Collider> inside = new List<Collider>();

    private void OnTriggerEnter(Collider other) { inside.Add(other); }

    private void OnTriggerExit(Collider other) { inside.Remove(other); }
}

public class ToolComponent : MonoBehaviour
{
    private AnimationComponentBase animation;
    public bool IsActionActive;
    public bool IsControlTakenByAnimation;
    public PlayerActivity ToolActor;
}

public class PinnedRecipeData
{
    public string craftId;
}
