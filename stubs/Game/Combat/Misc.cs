// Stand-in of the game's own assembly (not the real game): control locks, sound space, weather, sermons,
// inspirations, fishing, flags and flag stands, the character state behaviour, ground casts, and the
// fight/body script nodes.
using System;
using System.Collections.Generic;
using FlowCanvas;
using FlowCanvas.Nodes;
using LazyBearTechnology;
using UnityEngine;

public enum TakenControlType
{
    Movement, Physical, Interaction, Inventory, UI, UIKit, Dialog, DialogUIBlockControls, GamePlayCutscene,
    GamePlayMovement, LevelElementsLoading, PerformScripts, Teleport
}

namespace LazyBearTechnology
{
    public enum SpatialType { TwoD, ThreeD }
}

[Serializable]
public class WeatherData
{
    public string stateName = "";
    public List<string> enabledWeatherComponents = new List<string>();
}

public class WeatherSystem : LazySingleton<WeatherSystem>
{
    public List<string> states = new List<string>();

    private static WeatherData Save => MainGame.Instance?.GameSave?.weatherData;

    public void RollNextWeatherState()
    {
        var save = Save;
        if (save == null || states.Count == 0) return;
        int next = (states.IndexOf(save.stateName) + 1) % states.Count;
        SetWeatherState(states[next], false);
    }

    public void SetWeatherState(string stateName, bool instant)
    {
        var save = Save;
        if (save != null) save.stateName = stateName;
    }

    public void SetWeatherComponent(string componentId, bool enabled)
    {
        var save = Save;
        if (save == null) return;
        if (enabled && !save.enabledWeatherComponents.Contains(componentId)) save.enabledWeatherComponents.Add(componentId);
        else if (!enabled) save.enabledWeatherComponents.Remove(componentId);
    }
}

[Serializable]
public class SermonDef
{
    public string id;
    public string successRewardBuff;
}

[Serializable]
public class SermonResultData
{
    public int Money;
    public bool success;
}

[Serializable]
public class InspirationDef
{
    public string id;
    public int completionGoalValue;
}

[Serializable]
public class InspirationLevelData
{
    public List<InspirationDef> levels = new List<InspirationDef>();
}

[Serializable]
public class InspirationProgressData
{
    public string id;
    public int currentValue;
    public int completionGoalValue;
    public int level;

    public InspirationProgressData() { }
    public InspirationProgressData(string id, int currentValue, int completionGoalValue)
    {
        this.id = id;
        this.currentValue = currentValue;
        this.completionGoalValue = completionGoalValue;
    }
}

namespace LazyBearTechnology
{
    public enum FishGfxUnderwaterType { None, Small, Medium, Big, Junk }

    public class FishUnderwaterGfx : MonoBehaviour
    {
        public enum FishGfxState { Hidden, Swimming, Biting, Caught }

        private FishGfxUnderwaterType fishGfxType;

        public FishGfxState FishState { get; private set; }

        public void SetFishState(FishGfxState state) { FishState = state; }

        public void UpdateGfx(FishGfxUnderwaterType type) { fishGfxType = type; }
    }

    public class RopeRenderer : MonoBehaviour
    {
        private float emissionIntensity;

        public Color ropeColor = Color.white;

        public void SetColor(Color color) { ropeColor = color; }

        public void SetEmission(float intensity) { emissionIntensity = intensity; }
    }

    public class FishingContainer : MonoBehaviour
    {
        public AnimationComponent AnimationComponent;
        public GameObject Bob;
        public FishUnderwaterGfx FishUnderwaterGfx;
        public RopeRenderer Rope;
        public GameObject SignGameObject;
        public Color defaultRopeColor = Color.white;

        public void ResetColor() { if (Rope != null) Rope.SetColor(defaultRopeColor); }
    }
}

public class FishingMiniGame : MonoBehaviour
{
    public int successes;

    private void HandleSuccess() { successes++; }
}

public class FlagStandComponent : MonoBehaviour
{
    public Wgo AttachedFlag;
    public int positionSyncs;

    public void AttachFlag(Wgo flag, bool playEffects) { AttachedFlag = flag; TryToSyncFlagPosition(); }

    public void TryToSyncFlagPosition()
    {
        positionSyncs++;
        if (AttachedFlag?.Data != null) AttachedFlag.Data.Position = transform.position;
    }
}

public class FlagPlacementPoint : MonoBehaviour
{
    public Wgo FlagWgo;
    public WgoData SpawnedStand;

    public void TrySpawnPlacementPointAndAttachFlag()
    {
        if (FlagWgo?.Data == null || SpawnedStand != null) return;
        SpawnedStand = new WgoData("flag_stand_one_time", transform.position, FlagWgo.Data.WorldId);
        SpawnedStand.GameResStr.Set("flag_stand_sguid", FlagWgo.Data.UniqueId.Id);
        MainGame.WorldData?.AddWgoData(SpawnedStand);
    }
}

public class CharacterSelfStateMachineBehaviour : StateMachineBehaviour
{
    private AnimationComponentBase animationComponent;
    public int enters;
    public int exits;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { enters++; }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { exits++; }
}

public static class SpecialPhysicsCastUtils
{
    public static bool TryGetTopmostGroundHit(Vector3 position, ref RaycastHit hit)
    {
        return Physics.Raycast(position + Vector3.up * 100f, Vector3.down, out hit, 200f);
    }
}

namespace GK2.FlowCanvasNodes
{
    public enum AttackEmulationAction { PerformAttack, StartLoop, StopLoop }

    public class Flow_EmulateBowAttack : FlowControlNode
    {
        private ValueInput<WgoData> attackerWgo = new ValueInput<WgoData>();
        private ValueInput<List<WgoData>> targets = new ValueInput<List<WgoData>>();
        private ValueInput<float> delay = new ValueInput<float>();
        public AttackEmulationAction action;
        public FlowOutput output = new FlowOutput();

        private void Execute(Flow flow) { output.Call(flow); }
    }

    public class Flow_EmulateSwordAttack : FlowControlNode
    {
        private ValueInput<WgoData> targetWgo = new ValueInput<WgoData>();
        private ValueInput<float> delay = new ValueInput<float>();
        public AttackEmulationAction action;
        public FlowOutput output = new FlowOutput();

        private void Execute(Flow flow) { output.Call(flow); }
    }

    public class Flow_Body : FlowControlNode
    {
        private FlowOutput success = new FlowOutput();
        private FlowOutput fail = new FlowOutput();
        public float chance = 1f;

        private void DoAction(Flow flow)
        {
            if (UnityEngine.Random.value <= chance) success.Call(flow); else fail.Call(flow);
        }
    }

    public class Flow_ShowNewBodyNotification : FlowControlNode
    {
        private ValueInput<string> bodyId = new ValueInput<string>();
        public string shownBodyId;

        private void ShowWindow() { shownBodyId = bodyId.value; }
    }
}
