// Stand-in of the game's own assembly (not the real game): fights — the fight controller, levels, waves,
// capture points, ally spawns, the military base and its build pointers.
using System;
using System.Collections.Generic;
using System.Linq;
using LazyBearTechnology;
using UnityEngine;

namespace LazyConsts.Fighting
{
    public enum TeamType { Neutral, Player, Enemy, TeamA }
}

public enum FightState : byte { None, NONE = None, Idle = None, InitState, Loading, Level, Start }

public class FightingGameController : LazySingleton<FightingGameController>
{
    private bool wasLevelLoaded;
    private FightingLevelPresetProcessor presetProcessor;
    private UIFightingOverlayData uiFightingOverlayData;
    private readonly List<WgoData> temporaryWgoDatas = new List<WgoData>();
    private readonly List<ICombatEntity> targets = new List<ICombatEntity>();
    private readonly List<Wgo> combatants = new List<Wgo>();

    public FightState CurrentFightState { get; private set; }
    public FightingLevel CurrentLevel { get; set; }
    public List<FlagStandComponent> FlagStandComponents = new List<FlagStandComponent>();
    public FightEffectsManager FightEffectsManager = new FightEffectsManager();
    public UIFightingOverlayData UIFightingOverlayData => uiFightingOverlayData;

    private void EnsureFightingLevelLoaded(string levelId)
    {
        var level = MainGame.GetFightingLevel(levelId);
        if (level != null) CurrentLevel = level;
        wasLevelLoaded = true;
    }

    public void SetFightState(FightState newState)
    {
        CurrentFightState = newState;
        if (newState == FightState.Start)
        {
            if (presetProcessor == null) presetProcessor = gameObject.AddComponent<FightingLevelPresetProcessor>();
            presetProcessor.Play(CurrentLevel != null ? CurrentLevel.WavesDuration : 0f);
        }
        else if (presetProcessor != null) presetProcessor.Halt();
    }

    public void Stop()
    {
        ClearEnvironment();
        SetFightState(FightState.None);
    }

    public void ClearEnvironment()
    {
        foreach (var data in temporaryWgoDatas) MainGame.WorldData?.RemoveWgoDataFromGameScene(data, true);
        temporaryWgoDatas.Clear();
        FlagStandComponents.Clear();
    }

    public void AddTemporaryWgoData(WgoData data) { if (data != null) temporaryWgoDatas.Add(data); }

    public void RegisterCombatantTarget(Wgo target, bool persistent) { if (target != null && !combatants.Contains(target)) combatants.Add(target); }

    public void RegisterTargetNonPersistent(ICombatEntity target, int lineIndex, int sectorIndex, bool force)
    {
        if (target != null && !targets.Contains(target)) targets.Add(target);
    }

    public void UnregisterTarget(ICombatEntity target)
    {
        targets.Remove(target);
        if (target is Wgo wgo) combatants.Remove(wgo);
    }

    // A fight level begins: its enemies (the objects with hit points in its bounds) become the fight's combatants.
    public void StartFight(FightingLevel level)
    {
        CurrentLevel = level;
        EnsureFightingLevelLoaded(level.id);
        SetFightState(FightState.Loading);
        foreach (var data in MainGame.WorldData?.GetGameSceneDataById(level.WorldId)?.wgoDataList.ToList() ?? new List<WgoData>())
            if (data?.HpComponent != null && data.HpComponent.Hp > 0 && level.LevelBounds.Contains(data.Position) && FightWorld.IsEnemy(data))
            {
                var view = FightWorld.View(data);
                view.IsActiveCombatant = true;
                RegisterCombatantTarget(view, false);
            }
        SetFightState(FightState.Start);
        LazyAudio.PlayAndForget("fight_start");
    }

    // While the fight runs, every BlowSeconds each enemy strikes the nearest target (the player or a registered
    // one) within its reach, in its attack pose; the fight is won when no enemy stands: its win window opens, and
    // the fight keeps its state, with no more blows, until that window is closed.
    public const float BlowSeconds = 1f, Reach = 2f;
    private float nextBlow;
    private FightWinWindow winWindow;

    private void Update()
    {
        if (winWindow != null)
        {
            if (winWindow.IsShown) return;
            winWindow = null;
            Stop();
            return;
        }
        if (CurrentFightState != FightState.Start || Time.time < nextBlow) return;
        nextBlow = Time.time + BlowSeconds;
        var standing = combatants.Where(c => c != null && c.Data?.HpComponent != null && c.Data.HpComponent.Hp > 0).ToList();
        if (standing.Count == 0)
        {
            LazyAudio.PlayAndForget("fight_win");
            winWindow = LazyUI.GetWindow<FightWinWindow>();
            winWindow.Open(new FightEndWindowData(GameBalance.Me.GetData<FightDef>(CurrentLevel?.id)));
            return;
        }
        var all = new List<ICombatEntity>(targets);
        if (MainGame.PlayerController != null) all.Add(MainGame.PlayerController.PhysicalBody);
        foreach (var enemy in standing)
        {
            var target = all.OfType<Component>().Where(t => t != null && Vector3.Distance(t.transform.position, enemy.Data.Position) <= Reach)
                .OrderBy(t => Vector3.Distance(t.transform.position, enemy.Data.Position)).FirstOrDefault();
            var agent = enemy.GetComponent<FightingAgent>();
            if (target == null || agent == null) continue;
            enemy.MainWgoPart?.AnimationComponent?.SetState(AnimationState.AttackHostile);
            var blow = new ZombieMeleeAttackCommand(FightWorld.EnemyDamage);
            agent.MobCommand = blow;
            blow.Strike((ICombatEntity)target);
        }
    }

    public void TryCloseFightEndWindows()
    {
        var win = LazyUI.GetWindow<FightWinWindow>();
        if (win != null && win.IsShown) win.Close();
        var lose = LazyUI.GetWindow<FightLoseWindow>();
        if (lose != null && lose.IsShown) lose.Close();
    }
}

public class FightEffectsManager
{
    public DecalsCollection bonesDecalsCollection = new DecalsCollection();
    public DecalsCollection gutsDecalsCollection = new DecalsCollection();
    public List<Vector3> bloodPaddles = new List<Vector3>();

    public void SpawnBloodPaddle(Vector3 position, Direction direction) { bloodPaddles.Add(position); }
}

public class DecalsCollection
{
    public List<(Vector3 position, string id)> spawned = new List<(Vector3, string)>();

    public void SpawnDecal(Vector3 position, Direction direction, string id) { spawned.Add((position, id)); }
}

public class FightingLevel : MonoBehaviour
{
    public string id;
    public string WorldId;
    public string LevelGdPointId;
    public string FightbackGdPointId;
    public string EnvironmentPreset;
    public bool IsInsideDungeon;
    public float WavesDuration = 300f;
    public Bounds LevelBounds;
    public FightingLevelPreset FightingLevelPreset;
    public List<AlliesSpawn> AlliesSpawns = new List<AlliesSpawn>();
    public List<FightingLine> FightingLines = new List<FightingLine>();
    public List<BoxCollider> ZoneDefineColliders = new List<BoxCollider>();
    public List<SGuid> WgoUniqueIds = new List<SGuid>();
    public int StageId;
    public bool IsPlaying;
    public bool BorderObjectsActive;

    public void ApplyStageId(int stageId) { StageId = stageId; }
    public void SetActive(bool active) { gameObject.SetActive(active); }
    public void SetBorderObjectsActive(bool active) { BorderObjectsActive = active; }
    public void OnPlay() { IsPlaying = true; }
    public void OnStop() { IsPlaying = false; }
}

[Serializable]
public class FightingLevelData
{
    public string id;
    public int stage;
    public int CurStageId { get => stage; set => stage = value; }
}

public class FightingLevelPreset : ScriptableObject
{
}

[Serializable]
public class FightingLine
{
    public List<FightingSector> sectors = new List<FightingSector>();
}

[Serializable]
public class FightingSector
{
    public FightingCapturePoint point;
}

namespace LazyBearTechnology
{
    public class FightingLevelPresetProcessor : MonoBehaviour
    {
        public Action<float> OnProgressChanged;

        public float CurrentProgress { get; private set; }
        public float TotalDuration { get; private set; }
        public bool IsPlaying { get; private set; }
        public float ProgressNormalized => TotalDuration > 0f ? CurrentProgress / TotalDuration : 0f;

        internal void Play(float totalDuration)
        {
            TotalDuration = totalDuration;
            CurrentProgress = 0f;
            IsPlaying = true;
        }

        internal void Halt() { IsPlaying = false; }

        private void Update()
        {
            if (!IsPlaying) return;
            CurrentProgress = Mathf.Min(CurrentProgress + Time.deltaTime, TotalDuration);
            OnProgressChanged?.Invoke(ProgressNormalized);
            if (CurrentProgress >= TotalDuration) IsPlaying = false;
        }
    }

    public class AlliesSpawn : MonoBehaviour
    {
        private List<WgoData> fighters = new List<WgoData>();
        private int squadSlotIndex = -1;

        public List<WgoData> Fighters => fighters;
        public int SquadSlotIndex => squadSlotIndex;
    }

    public class FightingBuildPointer : BuildPointerObject
    {
        public override bool TryDoBuildAction() => base.TryDoBuildAction();
    }

    // Builds its building where it points, as a building of the military base.
    public class MilitaryBaseBuildPointer : BuildPointerObject
    {
        public void PointAt(BuildData build, Vector3 position)
        {
            buildData = build;
            transform.position = position;
        }

        public override bool TryDoBuildAction()
        {
            var world = MainGame.WorldData;
            var save = MainGame.Instance?.GameSave;
            if (!base.TryDoBuildAction() || buildData?.Definition == null || world == null || save == null
                || !world.AddWgoData(buildData.Definition.wgoId, transform.position, MainGame.PlayerData.currentGameSceneId, "", out var building, true)) return false;
            (save.militaryBaseData ??= new MilitaryBaseData()).AddBaseBuilding(building);
            return true;
        }
    }

    [Serializable]
    public class MilitaryBaseData
    {
        public List<SGuid> baseBuildings = new List<SGuid>();
        public List<MilitaryBaseFightBuilding> fightBuildings = new List<MilitaryBaseFightBuilding>();

        [Serializable]
        public class MilitaryBaseFightBuilding
        {
            public SGuid uniqueId;
        }

        public void AddBaseBuilding(WgoData building)
        {
            if (building?.UniqueId != null && !baseBuildings.Contains(building.UniqueId)) baseBuildings.Add(building.UniqueId);
        }

        public void RemoveBaseBuilding(WgoData building)
        {
            if (building?.UniqueId != null) baseBuildings.Remove(building.UniqueId);
        }

        public void AddFightBuilding(WgoData building)
        {
            if (building?.UniqueId != null && !fightBuildings.Exists(f => f.uniqueId == building.UniqueId))
                fightBuildings.Add(new MilitaryBaseFightBuilding { uniqueId = building.UniqueId });
        }

        public void RemoveFightBuilding(WgoData building)
        {
            if (building?.UniqueId != null) fightBuildings.RemoveAll(f => f.uniqueId == building.UniqueId);
        }
    }
}

public class FightingCapturePoint : MonoBehaviour
{
    private enum CaptureProgress { None, Steady, Up, Down }

    private Action<FightingCapturePoint> OnCapturedByTeam;
    private CaptureProgress vfxState;

    public LazyConsts.Fighting.TeamType OwnedByTeam { get; private set; }
    public LazyConsts.Fighting.TeamType OwnedByTeamDefault;
    public float CurrentProgress { get; private set; }
    public bool LockedForCapture;
    public List<ICombatEntity> allies = new List<ICombatEntity>();
    public List<ICombatEntity> enemies = new List<ICombatEntity>();
    public List<CapturePointAction> OnCaptureActions = new List<CapturePointAction>();
    public List<CapturePointAction> OnLostActions = new List<CapturePointAction>();

    public void SetOwnedByTeam(LazyConsts.Fighting.TeamType team)
    {
        OwnedByTeam = team;
        OnCapturedByTeam?.Invoke(this);
    }

    private void SetProgress(float progress) { CurrentProgress = progress; }

    private void SetVfxActive(CaptureProgress state, bool instant) { vfxState = state; }
}

public abstract class CapturePointAction
{
    public abstract void Execute(LazyConsts.Fighting.TeamType team, FightingCapturePoint point);
    public abstract void Execute(LazyConsts.Fighting.TeamType team, FightingLevel level);
}

public class CPA_SetGameObjectActive : CapturePointAction
{
    public GameObject target;
    public bool active;

    public override void Execute(LazyConsts.Fighting.TeamType team, FightingCapturePoint point) { if (target != null) target.SetActive(active); }
    public override void Execute(LazyConsts.Fighting.TeamType team, FightingLevel level) { if (target != null) target.SetActive(active); }
}

public class CPA_SetZombieFogActive : CapturePointAction
{
    public GameObject fog;
    public bool active;

    public override void Execute(LazyConsts.Fighting.TeamType team, FightingCapturePoint point) { if (fog != null) fog.SetActive(active); }
    public override void Execute(LazyConsts.Fighting.TeamType team, FightingLevel level) { if (fog != null) fog.SetActive(active); }
}

public class FightDef
{
    public string id;
    public bool isBarricadesUnavailable;
    public bool isTowersUnavailable;
}
