// Stand-in of the game's own assembly (not the real game): the player — controller, data, view, animation,
// physical body, interaction/work components, energy/stamina, movement, customization and the wisp.
using System;
using System.Collections.Generic;
using UnityEngine;
using LazyBearTechnology;

public class ObservableValue<T>
{
    public T Value;

    public ObservableValue() { }
    public ObservableValue(T value) { Value = value; }
}

public class MultiFlag<T>
{
    public Dictionary<T, bool> flags = new Dictionary<T, bool>();

    public void UpdateFlag(T flag, bool value) { flags[flag] = value; }
}

public enum AnimationState { None = 0, Normal = 1, Idle = 2, Walk = 3, AttackHostile = 4, DeathStart = 5, Die = 6, ToolUse = 20 }

public enum MovementType { Running, WalkAndRunNavMesh, ByTeleport }

public enum WispType { One, Two, Three, Four }

public enum SleepAnimType { None, Bed, Ground }

public class AnimationComponentBase : MonoBehaviour
{
    public static readonly int idStateAnimator = Animator.StringToHash("State");
    public static readonly int idDirectionAnimator = Animator.StringToHash("Direction");

    public Animator Animator;
    private SkinPresetGK2 skinPreset;
    private Action<ItemType> OnToolLoopFinished;
    protected AnimationState state;
    protected Vector2 direction;
    public List<int> triggers = new List<int>();

    public AnimationState GetState() => state;

    public void SetState(AnimationState animationState)
    {
        state = animationState;
        if (Animator != null) Animator.SetInteger(idStateAnimator, (int)animationState);
    }

    public void SetTrigger(string trigger) => SetTrigger(Animator.StringToHash(trigger));

    public void SetTrigger(int trigger)
    {
        triggers.Add(trigger);
        if (Animator != null) Animator.SetTrigger(trigger);
    }

    public SkinPresetGK2 SkinPreset => skinPreset;

    public void SetDirection(Direction direction)
    {
        switch (direction)
        {
            case Direction.Up: this.direction = Vector2.up; break;
            case Direction.Down: this.direction = Vector2.down; break;
            case Direction.Left: this.direction = Vector2.left; break;
            case Direction.Right: this.direction = Vector2.right; break;
        }
    }

    public Vector2 GetDirection() => direction;
}

public class AnimationComponent : AnimationComponentBase
{
    public enum Layers
    {
        Base, Light, Breath, Overhead, Backpack, FistAttack, SwordAttack, BowAttack, WoodenStickSpecialAttack,
        ArmorStandard, ArmorRobe, ArmorArmsWeapon, ArmorArmsWeaponRanged
    }

    private bool setCustomLayersOnInit;
    private bool enableLightLayer;
    private bool enableBreathLayer;
    private bool enableOverheadLayer;
    private bool enableBackpackLayer;
    private readonly Dictionary<Layers, float> layerWeights = new Dictionary<Layers, float>();

    public float GetLayerWeight(Layers layer) => layerWeights.TryGetValue(layer, out var w) ? w : 0f;

    public float GetLayerWeight(int layer) => GetLayerWeight((Layers)layer);

    public void SetLayerWeight(Layers layer, float weight) { layerWeights[layer] = weight; }

    public void SetLayerWeight(int layer, float weight) => SetLayerWeight((Layers)layer, weight);

    private void ApplyCustomLayers()
    {
        SetLayerWeight(Layers.Light, enableLightLayer ? 1f : 0f);
        SetLayerWeight(Layers.Breath, enableBreathLayer ? 1f : 0f);
        SetLayerWeight(Layers.Overhead, enableOverheadLayer ? 1f : 0f);
        SetLayerWeight(Layers.Backpack, enableBackpackLayer ? 1f : 0f);
    }
}

public class PlayerAnimation : AnimationComponent
{
    public enum EyesBlinkingReason { Default, Armor, Sleep }

    public int PlayerDeathExitTriggerId = Animator.StringToHash("DeathExit");
    public MultiFlag<EyesBlinkingReason> EyesBlinkingMultiflag = new MultiFlag<EyesBlinkingReason>();
    public Texture2D appliedPalette;
    public List<CustomizablePartType> colorizedParts = new List<CustomizablePartType>();
    public List<ItemType> toolSounds = new List<ItemType>();
    public List<string> attacks = new List<string>();
    private Action customDeathFinished;
    private AnimationState playedState;

    // A tool-use state (20 to 23) plays its stroke, whose clip sends the work event to the view.
    private void Update()
    {
        if (state == playedState) return;
        playedState = state;
        if ((int)state >= 20 && (int)state <= 23) GetComponent<PlayerView>()?.OnAnimationEvent("tool_stroke");
    }

    public void ApplyPlayerColors(Texture2D palette, List<CustomizablePartType> partTypes, SkinPresetGK2 preset)
    {
        appliedPalette = palette;
        colorizedParts = new List<CustomizablePartType>(partTypes ?? new List<CustomizablePartType>());
    }

    public void PlayToolUseSound(ItemType type)
    {
        toolSounds.Add(type);
        LazyAudio.PlayAtGameObject("tool_" + type.ToString().ToLowerInvariant(), transform, SpatialType.ThreeD);
    }

    public void ResetArmorLayers()
    {
        SetLayerWeight(Layers.ArmorStandard, 0f);
        SetLayerWeight(Layers.ArmorRobe, 0f);
        SetLayerWeight(Layers.ArmorArmsWeapon, 0f);
        SetLayerWeight(Layers.ArmorArmsWeaponRanged, 0f);
    }

    public void SetCustomDeathAnimationFinishedCallback(Action callback) { customDeathFinished = callback; }

    public bool TryPlayResetClip()
    {
        SetState(AnimationState.Normal);
        return true;
    }

    public void OnSwordAttack() { attacks.Add(nameof(OnSwordAttack)); }
    public void OnSpearAttack() { attacks.Add(nameof(OnSpearAttack)); }
    public void OnBowAimStart() { attacks.Add(nameof(OnBowAimStart)); }
    public void OnBowAimShot() { attacks.Add(nameof(OnBowAimShot)); }

    private void OnDeathAnimationFinished()
    {
        var then = customDeathFinished;
        customDeathFinished = null;
        then?.Invoke();
    }
}

public class PlayerView : MonoBehaviour
{
    public PlayerAnimation PlayerAnimation;
    public bool ControllingWispView = true;
    private Transform sermonContainer;
    private Transform wispTargetRightDirection;
    private Transform wispTargetLeftDirection;
    private Transform wispTargetUpDirection;
    private Transform wispTargetDownDirection;
    public Sprite sermonIcon;
    public bool sermonContainerActive;
    public bool? sermonFinished;
    public bool staminaBarShown;
    public SkinPresetGK2 preset;
    public List<string> workActionEvents = new List<string>();
    private readonly List<LazyWidgetDataBase> bubbleWidgets = new List<LazyWidgetDataBase>();

    public List<LazyWidgetDataBase> BubbleDrawableWidgets => new List<LazyWidgetDataBase>(bubbleWidgets);

    public void SetPlayerPreset(SkinPresetGK2 preset) { this.preset = preset; }

    public void SetSermonIcon(Sprite sprite) { sermonIcon = sprite; }

    public void FinishSermon(bool success) { sermonFinished = success; SetSermonContainerActive(false); }

    public void UpdateAnimationDirection(Vector2 direction)
    {
        if (PlayerAnimation != null) PlayerAnimation.SetDirection(direction.ConvertFromVector2());
    }

    public FishingContainer FishingContainer;
    public bool preparedForGame = true;

    public void UnPrepareFromGame() { preparedForGame = false; }

    public void UpdateStaminaBarState() { staminaBarShown = MainGame.PlayerData?.staminaSystem != null; }

    private void SetSermonContainerActive(bool active)
    {
        sermonContainerActive = active;
        if (sermonContainer != null) sermonContainer.gameObject.SetActive(active);
    }

    // The tool-use animation's work event: the player's work activity acts on its target.
    private void SendWorkActionAnimationEvent(string id)
    {
        workActionEvents.Add(id);
        GetComponentInParent<PlayerController>()?.PlayerWorkComponent?.Activity?.OnWorkAction();
    }

    // An animation clip's event reaches the view.
    internal void OnAnimationEvent(string id) => SendWorkActionAnimationEvent(id);

    private void Update()
    {
        var body = GetComponentInParent<PlayerPhysicalBody>();
        if (body?.playerData != null && PlayerAnimation != null) UpdateAnimationDirection(body.playerData.Direction);
    }

    // Each frame after the moves, every view (a partner's copy too) takes its place: its sprites sort by how far
    // south it stands.
    public float sortDepth;
    public void UpdatePosition() { sortDepth = -transform.position.z; }
    private void LateUpdate() => UpdatePosition();
}

public class PlayerPhysicalBody : MonoBehaviour, ICombatEntity
{
    internal PlayerData playerData;
    private bool isMovementLocked;
    public PlayerView PlayerView;
    public Rigidbody Rb;
    public bool IsActiveCombatant;
    public int ArmorValue { get; set; }
    public NetworkPlayer networkPlayer;

    public HPComponent CombatEntityHpComponent => playerData?.hpComponent;

    public Vector3 CombatEntityPosition => transform.position;

    public void InitNetworkPlayer(NetworkPlayer networkPlayer)
    {
        this.networkPlayer = networkPlayer;
        playerData = networkPlayer?.PlayerData;
        var controller = GetComponent<PlayerController>();
        if (controller != null) controller.PlayerData = playerData;
    }
}

public class PlayerInteractionComponent : MonoBehaviour
{
    public bool initialized;
    public Wgo interactingWgo;

    private void Init(PlayerController controller)
    {
        initialized = true;
        if (controller != null) controller.OnControlStateChanged += OnPlayerControlStateChanged;
    }

    private void OnPlayerControlStateChanged()
    {
        if (MainGame.PlayerController != null && !MainGame.PlayerController.IsControlsEnabled) ResetInteractionState();
    }

    public void ResetInteractionState() { interactingWgo = null; }
}

public class PlayerWorkComponent : MonoBehaviour
{
    public Wgo Wgo;
    public bool WorkInProgress;
    public bool WorkIsTookControl;
    public ToolComponent ToolComponent;
    public WgoData gardenBedWorkerOf;
    public PlayerActivity Activity;

    public void StopInteraction()
    {
        Wgo = null;
        WorkInProgress = false;
    }

    private void ReleaseStaleGardenBedWorker(WgoData wgoData)
    {
        if (gardenBedWorkerOf == wgoData) gardenBedWorkerOf = null;
    }
}

public class PlayerActivity
{
    public WgoData WgoData;

    protected virtual bool CanStartActivity() => WgoData != null;

    internal virtual void OnWorkAction() { }
}

public class PlayerCraftActivity : PlayerActivity
{
    public bool CanUseTool(Item tool) => tool != null;

    protected override bool CanStartActivity() => WgoData != null;
}

public class PlayerHPActivity : PlayerActivity
{
    public int uses;

    // One stroke: a point of the target's HP; at none left it dies.
    private void UseTool()
    {
        uses++;
        var hp = WgoData?.HpComponent;
        if (hp == null || WgoData.isDead || hp.Hp <= 0) return;
        bool first = !hp.WasDamagedAtLeastOnce;
        hp.ApplyDamage(1);
        WgoData.NotifyApplyTool(first);
        if (hp.Hp <= 0) WgoData.HandleDeath();
    }

    internal override void OnWorkAction() => UseTool();

    protected override bool CanStartActivity() => WgoData != null;
}

public class CharMoveCommand
{
    public Vector3 target;
    public bool executed;

    private void Execute() { executed = true; }
}

public class EnergySystem
{
    public float timeWithoutSleep;
    private float remainingSleepTime;
    private float prevFrameTime;
    public bool IsSleeping { get; private set; }
    public bool IsInTransitionBetweenSleep { get; private set; }
    public bool IsResting { get; private set; }
    public Action onSleepEnded;

    public void StartResting() { IsResting = true; }

    public void StopResting() { IsResting = false; }

    public void TrackTimeWithoutSleep(float deltaTime) { timeWithoutSleep += deltaTime; }

    public static float sleepTimeMultiplier = 50f;

    private static float GetSleepTimeMultiplier() => sleepTimeMultiplier;

    public void StartSleeping(Action onSleepEndedByEnergyCallback, Action onSleepDidNotStartedCallback,
        bool sleepWithoutSavingGame, bool sleepWithMaxEnergy, SleepAnimType sleepAnimType, float sleepDuration)
    {
        IsSleeping = true;
        remainingSleepTime = sleepDuration;
        onSleepEnded = onSleepEndedByEnergyCallback;
        LazyUI.Get<UISleepFade>()?.FadeIn(null, FadeFlag.Sleep, false, sleepAnimType, false);
    }

    // Energy comes back while asleep (time runs GetSleepTimeMultiplier times faster); the sleep lasts its
    // duration in real seconds, then the night has passed (the clock runs on to the next morning), the player wakes
    // up, the sleep screen fades out and the new day's weather rolls.
    internal void RestoreEnergyWhileSleeping(float deltaTime)
    {
        var data = MainGame.PlayerData;
        if (data != null && data.energySystem == this)
            data.SetRes("energy", Mathf.Min(PlayerEnergyGameResSystem.GetSystem().Max, data.GetRes("energy", 0f) + deltaTime * GetSleepTimeMultiplier() * 0.5f));
        remainingSleepTime -= deltaTime;
        prevFrameTime = Time.time;
        if (IsSleeping && remainingSleepTime <= 0f)
        {
            var clock = EnvironmentEngine.Instance;
            clock?.CustomUpdate(clock.SecondsToMorning());
            IsSleeping = false;
            LazyUI.Get<UISleepFade>()?.FadeOut(null, false);
            WeatherSystem.Instance?.RollNextWeatherState();   // the new day's weather
            onSleepEnded?.Invoke();
        }
    }
}

public class StaminaSystem
{
    public float value = 100f;
    public float max = 100f;
    public bool regenerationDelayed;

    public void SetMax() { value = max; }

    public void ConsumeStamina(float amount) { value = Mathf.Max(0f, value - amount); }

    public void BeginRegenerationDelayIfSuspended() { regenerationDelayed = true; }

    public void UpdateStaminaLogic(float deltaTime)
    {
        if (!regenerationDelayed) value = Mathf.Min(max, value + deltaTime);
    }
}

public class PlayerEnergyGameResSystem
{
    private static readonly PlayerEnergyGameResSystem system = new PlayerEnergyGameResSystem();
    public float Max = 100f;

    public static PlayerEnergyGameResSystem GetSystem() => system;

    public bool HasMax() => MainGame.PlayerData != null && MainGame.PlayerData.GetRes("energy", 0f) >= Max;
}

public class MovementComponent
{
    private IMovable assignedMovableObject;
    public Vector3 target;
    public bool IsMoving;

    public void Update(float deltaTime) { }
}

public class MovementSystem
{
    public float time;

    public void CustomUpdate(float deltaTime) { time += deltaTime; }
}

public class WispController : MonoBehaviour
{
    private Transform animationObjectForPositionChange;
    private WispType wispType;
    public bool active;
    public Transform target;

    public void ChangeActiveState(bool active) { this.active = active; }

    public void ChangeWispType(WispType type) { wispType = type; }

    public void TeleportToTarget(bool instant)
    {
        if (target != null) transform.position = target.position;
    }
}

public class PlayerController : MonoBehaviour, IWorker
{
    private ToolComponent toolComponent;
    private bool isArmorViewActive;
    private bool armorViewUsesHelmet;
    public PlayerData PlayerData;
    public PlayerView View;
    public PlayerPhysicalBody PhysicalBody;
    public PlayerInteractionComponent PlayerInteractionComponent;
    public PlayerWorkComponent PlayerWorkComponent;
    public WispController WispController;
    public MovementComponent MovementComponent = new MovementComponent();
    public AttackComponent AttackComponent;
    public Transform BubblePoint;
    public GameScene CurrentGameScene;
    public Wgo attachedWgo;
    // The weapons in the tool belt, else the ones equipped otherwise.
    public Item Sword => Weapon(ItemType.Sword) ?? Weapon(ItemType.Sword_1);
    public Item Bow => Weapon(ItemType.Bow);
    public List<Item> overheadItems = new List<Item>();
    private readonly HashSet<TakenControlType> takenControls = new HashSet<TakenControlType>();
    public static List<TeleportDataBase> teleports = new List<TeleportDataBase>();

    public event Action OnControlStateChanged;

    public Inventory WorkerInventory => PlayerData?.inventory;

    public PlayerColorCustomizationData CharacterCustomizationData => PlayerSkinHelper.CharacterCustomizationData;

    public bool IsControlsEnabled => takenControls.Count == 0;

    public bool IsControlEnabledByType(TakenControlType type) => !takenControls.Contains(type);

    // enabled: false takes that control away, true gives it back.
    public void SetControlTakenType(TakenControlType type, bool enabled)
    {
        if (enabled) takenControls.Remove(type); else takenControls.Add(type);
        OnControlStateChanged?.Invoke();
    }

    public void SetPosition(Vector3 position, bool resetCamera = false, bool resetMovement = false)
    {
        transform.position = position;
        if (PhysicalBody != null && PhysicalBody.Rb != null) PhysicalBody.Rb.position = position;
        if (PlayerData?.position != null) PlayerData.position.Value = position;
    }

    public static bool Teleport(TeleportDataBase teleportData)
    {
        teleports.Add(teleportData);
        var pc = MainGame.PlayerController;
        if (pc == null || teleportData == null) return false;
        var scene = teleportData.GetDestinationSceneData();
        if (scene != null && pc.PlayerData != null) pc.PlayerData.currentGameSceneId = scene.id;
        pc.SetPosition(teleportData.GetPosition());
        teleportData.onDestinationReady?.Invoke();
        return true;
    }

    public bool TryTeleportPlayerToAnyFreePlace() => true;

    public void SetArmorView(bool active, Action onDone = null, bool withHelmet = true)
    {
        isArmorViewActive = active;
        armorViewUsesHelmet = withHelmet;
        onDone?.Invoke();
    }

    public void SetOverheadItems(List<Item> items) { overheadItems = new List<Item>(items); }

    public void RemoveOverheadItem() { overheadItems.Clear(); }

    public void AttachTheFlag(Wgo flag) { attachedWgo = flag; }

    public Wgo RemoveTheFlag()
    {
        var flag = attachedWgo;
        attachedWgo = null;
        return flag;
    }

    private Item Weapon(ItemType type) =>
        PlayerData?.toolBeltInventory?.Data?.GetItemByType(type) ?? PlayerData?.equipped.Find(i => i?.Definition?.type == type);

    // The player's mastery in a talent branch: the branch's value in the save's talent tree.
    public int GetMasteryLevelForTalentBranch(string talentId) =>
        MainGame.Instance?.GameSave?.talentSystemData?.GetTalentBranch(talentId)?.curTalentValue ?? 0;
    public int GetPerksCraftMasteryBonusValue(CraftDefBase craftDef) => 0;
    public int GetPerksCraftStartTicksBonusValue(CraftDefBase craftDef) => 0;
    public int GetPerksCraftAddTotalProgressTicksValue(CraftDefBase craftDef) => 0;
    public float GetPerksEnergyBonusValue(CraftDefBase craftDef) => 0f;
    public float GetPerksInsanityBonusValue(CraftDefBase craftDef) => 0f;
}

public static class DirectionExtensions
{
    public static Direction ConvertFromVector2(this Vector2 v)
    {
        if (v.sqrMagnitude < 0.0001f) return Direction.None;
        if (Mathf.Abs(v.x) > Mathf.Abs(v.y)) return v.x > 0 ? Direction.Right : Direction.Left;
        return v.y > 0 ? Direction.Up : Direction.Down;
    }
}
