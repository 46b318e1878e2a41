// Stand-in of the game's own assembly (not the real game): HUD, screen fades and cinematics, notifications,
// speech bubbles and answer menus, tutorial arrow, map page, and small UI/resource helpers.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LazyBearTechnology;

public enum HUDMode { Exploring, Fighting }

public enum FadeFlag { Default, Sleep, Cinematic }

public class GUIElements : MonoBehaviour
{
    public static GUIElements Instance;
    public bool visible = true;
    public Transform WorldMin;
    public Transform WorldMax;

    private void Awake() { Instance = this; }

    public void SetVisibilityState(bool visible) { this.visible = visible; }
}

public class UIEnergySanityBar : MonoBehaviour
{
    [SerializeField] private Slider currentEnergySlider;
    [SerializeField] private Slider currentInsanitySlider;
    [SerializeField] private Transform insanityIcon;
    [SerializeField] private GameObject insanityBlick;
}

public class HUD : MonoBehaviour
{
    [SerializeField] private UIHotBarWidget hotBarWidget;
    [SerializeField] private UIEnergySanityBar energySanityBar;
    public HUDMode Mode { get; private set; }
    public Dictionary<string, TextMeshProUGUI> labels = new Dictionary<string, TextMeshProUGUI>();
    public int techPointsUpdates;

    public void SetMode(HUDMode mode) { Mode = mode; }

    public TextMeshProUGUI GetHudLabel(string id) => labels.TryGetValue(id, out var label) ? label : null;

    public void UpdateTechPointsInstant() { techPointsUpdates++; }

    public UIFightingTimelineRendererData fightingTimeline;

    public void DrawFightingTimeline(UIFightingTimelineRendererData data) { fightingTimeline = data; }

    public void HideFightingTimeline() { fightingTimeline = null; }
}

public class UIBasicFade : MonoBehaviour
{
    [SerializeField] private bool locked;
    public bool IsFadeShowing { get; protected set; }

    public void FadeIn(float fadeTime, Action onFinished = null, FadeFlag fadeFlag = FadeFlag.Default, bool unscaled = false)
    {
        IsFadeShowing = true;
        onFinished?.Invoke();
    }

    public void FadeOut(float fadeTime, Action onFinished = null, FadeFlag fadeFlag = FadeFlag.Default)
    {
        IsFadeShowing = false;
        onFinished?.Invoke();
    }

    public void FadeInInstant(FadeFlag fadeFlag = FadeFlag.Default) { IsFadeShowing = true; }

    public void FadeOutInstant(FadeFlag fadeFlag = FadeFlag.Default) { IsFadeShowing = false; }
}

public class UIFade : UIBasicFade { }

public class UISleepFade : UIBasicFade
{
    [SerializeField] private Image hrs;
    [SerializeField] private Image brd;
    public SleepAnimType animType;

    public void FadeIn(Action onFinished, FadeFlag fadeFlag, bool unscaled, SleepAnimType sleepAnimType, bool instant)
    {
        animType = sleepAnimType;
        FadeIn(instant ? 0f : 1f, onFinished, fadeFlag, unscaled);
    }

    public void FadeOut(Action onFinished, bool instant)
    {
        FadeOut(instant ? 0f : 1f, onFinished, FadeFlag.Default);
    }

    private static void ApplySkinPart(Image image, string spriteId, SkinPresetGK2 skin, SkinPresetPartGK2 part)
    {
        if (image != null) image.name = spriteId;
    }
}

public class UIFadeWithText : UIBasicFade
{
    public List<string> shownTexts = new List<string>();

    public void ScreenTextFade(string text, float screenFadeTime, float textFadeTime, float pauseTime, float textHoldTime,
        Action onMiddle, Action onFinished, TextStyle textStyle)
    {
        shownTexts.Add(text);
        onMiddle?.Invoke();
        onFinished?.Invoke();
    }

    public void ScreenTextFade(List<string> ids, float screenFadeTime, float textFadeTime, float pauseTime, float textHoldTime,
        Action onMiddle, Action onFinished, TextStyle textStyle)
    {
        foreach (var id in ids) shownTexts.Add(LLBase.L(id));
        onMiddle?.Invoke();
        onFinished?.Invoke();
    }

    public void ScreenTextFade(string text, float fadeIn = 1f, float stay = 2f, float fadeOut = 1f, float delayTime = 0f) =>
        ScreenTextFade(text, fadeIn, fadeIn, delayTime, stay, null, null, null);

    public void ScreenTextFade(List<string> ids, float fadeIn = 1f, float stay = 2f, float fadeOut = 1f, float delayTime = 0f) =>
        ScreenTextFade(ids, fadeIn, fadeIn, delayTime, stay, null, null, null);
}

// The cinematic bars: their object is active only while a cinematic plays.
public class UICinematic : MonoBehaviour
{
    public void EnableCinematic(Action onFinished, bool instant)
    {
        gameObject.SetActive(true);
        onFinished?.Invoke();
    }

    public void DisableCinematic(Action onFinished, bool instant)
    {
        gameObject.SetActive(false);
        onFinished?.Invoke();
    }
}

public class UISimpleTextNotification : MonoBehaviour
{
    public string Text;
    public string iconId;
}

public class UINotificator : LazySingleton<UINotificator>
{
    public List<MonoBehaviour> DisplayingItems = new List<MonoBehaviour>();
    public List<string> shownTexts = new List<string>();
    private readonly HashSet<string> shownOnce = new HashSet<string>();

    private UISimpleTextNotification Add(string text, string iconId)
    {
        var go = new GameObject("Notification", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        var label = go.AddComponent<TextMeshProUGUI>();
        label.text = text;
        var note = go.AddComponent<UISimpleTextNotification>();
        note.Text = text;
        note.iconId = iconId;
        DisplayingItems.Add(note);
        shownTexts.Add(text);
        return note;
    }

    public void ShowSimpleTextNotification(string text)
    {
        Add(text, null);
    }

    public void ShowSimpleTextNotification(string text, int value)
    {
        Add(text + " " + value, null);
    }

    public void ShowSimpleTextNotificationOneTime(string text)
    {
        if (shownOnce.Add(text)) ShowSimpleTextNotification(text);
    }

    public void ShowSimpleTextWithIconNotification(string text, string iconId)
    {
        Add(text, iconId);
    }

    public void ShowNewBodyNotification(string bodyId)
    {
        Add(LLBase.L(bodyId), "body");
    }
}

public class UITutorialArrow : LazySingleton<UITutorialArrow>
{
    public WgoData target;

    public void Attach(WgoData wgo) { target = wgo; }

    public void UnAttach() { target = null; }
}

public class MapPageWidget : MonoBehaviour
{
    [SerializeField] private RectTransform playerIcon;
    [SerializeField] private RectTransform mapRect;
    private List<RectTransform> worldZonePoints = new List<RectTransform>();

    private void UpdatePlayerPos()
    {
        if (playerIcon != null && MainGame.PlayerController != null)
            playerIcon.anchoredPosition = new Vector2(MainGame.PlayerController.transform.position.x, MainGame.PlayerController.transform.position.z);
    }

    private void Update() { UpdatePlayerPos(); }

    // The map's icons in words: each shown icon on the map, by its label (else its name), where and how big.
    private void OnGUI()
    {
        if (mapRect == null) return;
        GUILayout.Window(73105, new Rect(10f, 220f, 300f, 120f), _ =>
        {
            foreach (Transform child in mapRect)
                if (child.gameObject.activeSelf && child is RectTransform icon)
                    GUILayout.Label((icon.GetComponentInChildren<TMPro.TMP_Text>()?.text ?? icon.name) + " at " + icon.anchoredPosition + ", size " + icon.localScale.x.ToString("0.##"));
        }, "Map");
    }
}

public class StaminaBarPlayerWidgetData : LazyWidgetDataBase { }

public class EasySpritesCollection : ScriptableObject
{
    public Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

    public Sprite GetSprite(string id, string fallbackId = null)
    {
        if (id != null && sprites.TryGetValue(id, out var s)) return s;
        return fallbackId != null && sprites.TryGetValue(fallbackId, out var f) ? f : null;
    }
}

public class GlobalResources : ScriptableObject
{
    public FightingResources fighting = new FightingResources();
}

public class FightingResources
{
    public float bonesDecalSpawnProbability;
    public float gutsDecalSpawnProbability;
}

public class TriggerColliderComponentLinker : MonoBehaviour
{
    public Component Component;
}

public enum ConditionalEventType { None, OnAgentActivated, OnAgentDeactivated }

public class ConditionalDrawerContext
{
    public WgoPart WgoPart;
    public bool IsFightingAgentActive { get; private set; }
    public int updates;

    public void UpdateCachedValues() { updates++; }
}

public class ConditionalDrawer : MonoBehaviour
{
    public ConditionalDrawerContext context = new ConditionalDrawerContext();
    public int visualUpdates;
    public List<ConditionalEventType> events = new List<ConditionalEventType>();

    public void UpdateVisualsByConditions()
    {
        context.UpdateCachedValues();
        visualUpdates++;
    }

    private void EvaluateByEvent(ConditionalEventType eventType)
    {
        events.Add(eventType);
        UpdateVisualsByConditions();
    }
}

public class OptionValue
{
    public int m_int32;
}

// ---- speech bubbles and answers ----

public class VoiceID : Enumeration
{
    public VoiceID(int value, string name) : base(value, name) { }

    public static readonly VoiceID None = new VoiceID(0, "None");
    public static readonly VoiceID Feather = new VoiceID(1, "Feather");
}

public enum SpeechBubbleType { Speech, Thought }

public class SpeechBubbleSettings
{
    public float preferredWidth = 300f;
}

namespace LazyBearTechnology
{
    public class SpeechBubblePreset : ScriptableObject
    {
        public UISpeechBubble prefab;
    }
}

public class PhraseData
{
    public bool isPlayer;
    public WgoData npcWgoData;
    public string text;
    public Action onFinished;
    public SpeechBubblePreset preset;
    public UIBasicBubble.ForceCornerPosition cornerPosition;
    public SpeechBubbleType speechType;
    public float fixedShowTimeValue;
    public bool isOverBlackout;

    public PhraseData() { }

    public PhraseData(bool isPlayer, WgoData npcWgoData, string text, Action onFinished = null, SpeechBubblePreset preset = null,
        UIBasicBubble.ForceCornerPosition cornerPosition = UIBasicBubble.ForceCornerPosition.None,
        SpeechBubbleType speechType = SpeechBubbleType.Speech, float fixedShowTimeValue = 0f, bool isOverBlackout = false)
    {
        this.isPlayer = isPlayer;
        this.npcWgoData = npcWgoData;
        this.text = text;
        this.onFinished = onFinished;
        this.preset = preset;
        this.cornerPosition = cornerPosition;
        this.speechType = speechType;
        this.fixedShowTimeValue = fixedShowTimeValue;
        this.isOverBlackout = isOverBlackout;
    }

    public Vector3 GetTargetPos()
    {
        if (isPlayer) return MainGame.PlayerController != null ? MainGame.PlayerController.BubblePoint.position : Vector3.zero;
        return Vector3.zero;
    }
}

public class UIBasicBubble : MonoBehaviour
{
    public enum ForceCornerPosition { None, ToLeft, ToRight }

    public Vector3 screenPos;
    public ForceCornerPosition corner;

    protected void UpdatePositionAndCorner(Vector3 screenPos, ForceCornerPosition forceCorner)
    {
        this.screenPos = screenPos;
        corner = forceCorner;
        transform.position = screenPos;
    }
}

public class UISpeechBubble : UIBasicBubble
{
    // A line without a fixed show time stays up this long.
    public const float DefaultShowSeconds = 4f;
    public static List<UISpeechBubble> shown = new List<UISpeechBubble>();

    [SerializeField] private TextMeshProUGUI textField;
    [SerializeField] private LayoutElement textLayout;
    [SerializeField] private SpeechBubbleSettings settings = new SpeechBubbleSettings();
    public int speakerId;
    public Func<Vector2> getPosition;
    public Func<bool> isCancelled;
    public Action onFinished;
    public float showTime;
    private float shownAt;
    protected string voiceOverLocalKey;

    public RectTransform RootTransform => (RectTransform)transform;
    private string VoiceOverLocalKey => voiceOverLocalKey;

    public static UISpeechBubble ShowMessage(int speakerId, string text, Vector2 screenPos, SpeechBubblePreset preset, VoiceID voice,
        Action onShown, Action onFinished, Func<Vector2> getPosition, Func<bool> isCancelled, ForceCornerPosition corner,
        float fixedShowTime, bool isOverBlackout, Vector3 offset)
    {
        var bubble = Create<UISpeechBubble>(text);
        bubble.speakerId = speakerId;
        bubble.getPosition = getPosition;
        bubble.isCancelled = isCancelled;
        bubble.onFinished = onFinished;
        bubble.showTime = fixedShowTime;
        bubble.UpdatePositionAndCorner(screenPos, corner);
        onShown?.Invoke();
        return bubble;
    }

    protected static T Create<T>(string text) where T : UISpeechBubble
    {
        var go = new GameObject(typeof(T).Name, typeof(RectTransform));
        var root = LazyUI.Get<LazyUI>();
        if (root != null) go.transform.SetParent(root.transform, false);
        var label = new GameObject("Text", typeof(RectTransform));
        label.transform.SetParent(go.transform, false);
        var bubble = go.AddComponent<T>();
        bubble.textField = label.AddComponent<TextMeshProUGUI>();
        bubble.textField.text = text;
        bubble.textLayout = label.AddComponent<LayoutElement>();
        bubble.shownAt = Time.time;
        shown.Add(bubble);
        return bubble;
    }

    // The player skips the line with a click.
    private void CheckSkip()
    {
        if (Input.GetMouseButtonDown(0)) DisableBubble();
    }

    private void DisableBubble()
    {
        shown.Remove(this);
        gameObject.SetActive(false);
        var then = onFinished;
        onFinished = null;
        then?.Invoke();
    }

    private void ForceHide() { DisableBubble(); }

    // Each frame the bubble follows its point and closes once its caller calls it off or its time is up.
    private void Update()
    {
        if (getPosition != null) UpdatePositionAndCorner(getPosition(), corner);
        if (isCancelled != null && isCancelled() || Time.time - shownAt >= (showTime > 0f ? showTime : DefaultShowSeconds)) DisableBubble();
        else CheckSkip();
    }
}

public class UIDialogBubble : UISpeechBubble
{
    private PhraseData phraseData;
    private AnimationComponent animationComponent;
    private bool hasVoiceOver;

    public static UIDialogBubble ShowMessage(PhraseData data)
    {
        var bubble = Create<UIDialogBubble>(data?.text);
        bubble.phraseData = data;
        bubble.onFinished = data?.onFinished;
        bubble.corner = data?.cornerPosition ?? ForceCornerPosition.None;
        bubble.showTime = data?.fixedShowTimeValue ?? 0f;
        bubble.DrawNPCRelatedStuff();
        return bubble;
    }

    private void SyncCornerFadeMask() { }

    private void DrawNPCRelatedStuff()
    {
        if (phraseData?.npcWgoData != null) name = "UIDialogBubble " + phraseData.npcWgoData.id;
    }
}

public class Bubble : MonoBehaviour
{
    private static Bubble instance;
    [SerializeField] private List<SpeechBubblePreset> speechBubblePresets = new List<SpeechBubblePreset>();
    public static List<PhraseData> talked = new List<PhraseData>();

    private void Awake() { instance = this; }

    public static UISpeechBubble Talk(PhraseData data)
    {
        talked.Add(data);
        return UIDialogBubble.ShowMessage(data);
    }

    public static void ShowMultiAnswer(List<AnswerVisualData> answers, Transform targetTransform, WgoData dialogParticipant,
        Action<string> onChosen, Action onDisappeared, bool isOverBlackout)
    {
        UIMultiAnswer.ShowAnswers(answers, targetTransform, dialogParticipant, onChosen, onDisappeared,
            UIBasicBubble.ForceCornerPosition.None, true, isOverBlackout);
    }
}

public class AnswerVisualData
{
    public string id;
    public bool hiddenByDefault;

    public AnswerVisualData() { }
    public AnswerVisualData(string id, bool hiddenByDefault = false) { this.id = id; this.hiddenByDefault = hiddenByDefault; }
}

public class UIMultiAnswerOption : MonoBehaviour
{
    [SerializeField] private AnswerVisualData visualData;
    [SerializeField] private UIMultiAnswer multiAnswer;
    public bool hovered;
    public LazyButton button;

    internal void Set(UIMultiAnswer menu, AnswerVisualData data)
    {
        multiAnswer = menu;
        visualData = data;
    }

    public void OnItemOver() { hovered = true; }

    public void OnItemOut() { hovered = false; }
}

public class UIMultiAnswer : MonoBehaviour
{
    private static List<UIMultiAnswer> multiAnswers = new List<UIMultiAnswer>();
    private List<AnswerVisualData> visualData = new List<AnswerVisualData>();
    [SerializeField] private List<UIMultiAnswerOption> answerOptions = new List<UIMultiAnswerOption>();
    private Action<string> onChosen;
    private Action onDisappeared;
    public bool interactable = true;

    public static void ShowAnswers(List<AnswerVisualData> answers, Transform point, WgoData participant, Action<string> onChosen,
        Action onDisappeared, UIBasicBubble.ForceCornerPosition corner, bool isMain, bool isOverBlackout)
    {
        var go = new GameObject("UIMultiAnswer", typeof(RectTransform));
        var root = LazyUI.Get<LazyUI>();
        if (root != null) go.transform.SetParent(root.transform, false);
        var menu = go.AddComponent<UIMultiAnswer>();
        menu.visualData = answers ?? new List<AnswerVisualData>();
        menu.onChosen = onChosen;
        menu.onDisappeared = onDisappeared;
        foreach (var answer in menu.visualData)
        {
            var button = StandInUI.Button("Answer " + answer.id, go.transform, LLBase.L(answer.id));
            var option = button.gameObject.AddComponent<UIMultiAnswerOption>();
            option.button = button;
            option.Set(menu, answer);
            var id = answer.id;
            button.onClick.AddListener(() => menu.OnAnswerSelect(id));
            menu.answerOptions.Add(option);
        }
        multiAnswers.Add(menu);
    }

    public void OnAnswerSelect(string answerId)
    {
        if (!interactable) return;
        ChangeInteractable(false);
        onChosen?.Invoke(answerId);
        StartDisappearAnimation();
    }

    private void ChangeInteractable(bool interactable) { this.interactable = interactable; }

    private void StartDisappearAnimation()
    {
        multiAnswers.Remove(this);
        gameObject.SetActive(false);
        onDisappeared?.Invoke();
    }
}
