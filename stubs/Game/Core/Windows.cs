// Stand-in of the game's own assembly (not the real game): the game's windows (main menu, pause, bug report,
// settings, dialog, item count, save slots, loading overlay, customization, notes, tutorial, character) and the builder
// that makes them from uGUI/TMP objects of the Unity stand-in.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using LazyBearTechnology;

public class UIMainMenuWindow : LazyWindow<LazyWidgetDataBase>
{
    [SerializeField] private LazyButton continueGameButton;
    [SerializeField] private LazyButton startNewGameButton;
    [SerializeField] private LazyButton loadGameButton;
    [SerializeField] private LazyButton consolesGameButton;
    [SerializeField] private LazyButton settingsButton;
    [SerializeField] private LazyButton creditsButton;
    [SerializeField] private LazyButton quitButton;

    public override void Init()
    {
        base.Init();
        Bind(continueGameButton, OnContinueButtonClicked);
        Bind(startNewGameButton, OnStartNewGameButtonClicked);
        Bind(loadGameButton, OnLoadButtonClicked);
        Bind(consolesGameButton, OnConsolesGameButtonClicked);
        Bind(settingsButton, () => LazyUI.GetWindow<UIGameSettingsWindow>()?.Open(null));
        Bind(creditsButton, () => { });
        Bind(quitButton, () => Application.Quit());
    }

    private static void Bind(LazyButton button, UnityEngine.Events.UnityAction action)
    {
        if (button == null) return;
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(action);
    }

    public override void Open(LazyWidgetDataBase data)
    {
        bool anySave = SaveSystem.GetLastSaveSlot() != null;
        bool limited = SaveSystem.IsLimitedSaveSlotsEnabled;
        SetShown(startNewGameButton, !limited);
        SetShown(continueGameButton, anySave);
        SetShown(loadGameButton, anySave && !limited);
        SetShown(consolesGameButton, limited);
        base.Open(data);
    }

    private static void SetShown(LazyButton button, bool shown)
    {
        if (button != null) button.gameObject.SetActive(shown);
    }

    private void OnContinueButtonClicked()
    {
        var slot = SaveSystem.GetLastSaveSlot();
        var save = slot != null ? SaveSystem.Load(slot) : null;
        if (save != null) MainGame.Instance.ContinueGame(slot, save);
    }

    private void OnStartNewGameButtonClicked()
    {
        MainGame.Instance.SaveSlotData = new SaveSlotData { slotName = "slot" + DateTime.UtcNow.Ticks };
        MainGame.Instance.CreateGameSaveAndStart();
    }

    private void OnLoadButtonClicked()
    {
        var slots = SaveSystem.IsLimitedSaveSlotsEnabled
            ? (MonoBehaviour)LazyUI.GetWindow<UISaveSlotsWindowLimited>() : LazyUI.GetWindow<UISaveSlotsWindow>();
        if (slots is UISaveSlotsWindow full) full.Open(null);
        else if (slots is UISaveSlotsWindowLimited limited) limited.Open(null);
        else OnContinueButtonClicked();
    }

    private void OnConsolesGameButtonClicked()
    {
        OnContinueButtonClicked();
    }
}

public class UIGamePauseWindow : LazyWindow<LazyWidgetDataBase>
{
    [SerializeField] private LazyButton resumeBtn;
    [SerializeField] private LazyButton settingsBtn;
    [SerializeField] private LazyButton goToMenuBtn;

    public override void Init()
    {
        base.Init();
        resumeBtn.onClick.RemoveAllListeners();
        resumeBtn.onClick.AddListener(Close);
        settingsBtn.onClick.RemoveAllListeners();
        settingsBtn.onClick.AddListener(() => LazyUI.GetWindow<UIGameSettingsWindow>()?.Open(null));
        goToMenuBtn.onClick.RemoveAllListeners();
        goToMenuBtn.onClick.AddListener(() => { Close(); MainGame.Instance.GoToMenu(null); });
    }

    public override void Open(LazyWidgetDataBase data)
    {
        base.Open(data);
        MainGame.Instance?.OnPauseWindowShown(true);
    }

    public override void Close()
    {
        base.Close();
        MainGame.Instance?.OnPauseWindowShown(false);
    }
}

public class UIBugReportWindow : LazyWindow<LazyWidgetDataBase>
{
    [SerializeField] private TMP_Text headerLabel;
    [SerializeField] private TMP_InputField titleInput;
    [SerializeField] private TMP_InputField stepsInput;
    [SerializeField] private TMP_Text categoryHeader;
    [SerializeField] private RectTransform categoryContainer;
    [SerializeField] private UIDialogWindowButton categoryButtonTemplate;
    [SerializeField] private TMP_Text privacyLabel;
    [SerializeField] private TMP_Text statusLabel;
    [SerializeField] private UIDialogWindowButton sendButton;
    [SerializeField] private UIDialogWindowButton cancelButton;
    public List<string> sentReports = new List<string>();

    public override void Init()
    {
        base.Init();
        sendButton?.Draw(new UIDialogWindowData.ButtonData(Send, "Send", null, false, GameKey.Select, ""));
        cancelButton?.Draw(new UIDialogWindowData.ButtonData(Close, "Cancel", null, false, GameKey.Back, ""));
    }

    private void Send()
    {
        sentReports.Add((titleInput != null ? titleInput.text : "") + "\n" + (stepsInput != null ? stepsInput.text : ""));
        if (statusLabel != null) statusLabel.text = "Sent";
    }
}

public class UISwitchButton : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI amountLabel;
    [SerializeField] private TextMeshProUGUI headerLabel;
    [SerializeField] private LazyButton decreaseButton;
    [SerializeField] private LazyButton increaseButton;
    public List<string> options = new List<string>();
    public int index;
    public Action<int> onChanged;

    public void Initialize(Action<int> onChanged, string[] values, int index, string header, GameKey[] decreaseKeys,
        GameKey[] increaseKeys, bool loop)
    {
        options = new List<string>(values ?? new string[0]);
        this.onChanged = null;
        if (headerLabel != null && !string.IsNullOrEmpty(header)) headerLabel.text = header;
        decreaseButton?.onClick.RemoveAllListeners();
        decreaseButton?.onClick.AddListener(() => Select(this.index - 1));
        increaseButton?.onClick.RemoveAllListeners();
        increaseButton?.onClick.AddListener(() => Select(this.index + 1));
        Select(index);
        this.onChanged = onChanged;
    }

    private void Select(int i)
    {
        if (options.Count == 0) return;
        index = (i % options.Count + options.Count) % options.Count;
        if (amountLabel != null) amountLabel.text = options[index];
        onChanged?.Invoke(index);
    }
}

public class UISlider : MonoBehaviour
{
    public Slider slider;
}

public class UIGameSettingsWindow : LazyWindow<LazyWidgetDataBase>
{
    [SerializeField] private UISwitchButton vSyncButton;
    [SerializeField] private UISwitchButton languageButton;
    private static readonly string[] Languages = { "en", "de", "fr", "ru" };

    public override void Init()
    {
        base.Init();
        vSyncButton?.Initialize(null, new[] { "Off", "On" }, 1, "", new[] { GameKey.DecSlider }, new[] { GameKey.IncSlider }, true);
        // The game's language: LLBase.CurrentLang follows the switch.
        languageButton?.Initialize(i => LLBase.CurrentLang = Languages[i], Languages, Math.Max(0, Array.IndexOf(Languages, LLBase.CurrentLang)),
            "Language", new[] { GameKey.DecSlider }, new[] { GameKey.IncSlider }, true);
    }
}

public class UIDialogWindowData : LazyWidgetDataBase
{
    public class ButtonData
    {
        public Action onClick;
        public string text;
        public Sprite icon;
        public bool closeOnClick;
        public GameKey gameKey;
        public string id;

        public ButtonData(Action onClick, string text, Sprite icon, bool closeOnClick, GameKey gameKey, string id = "")
        {
            this.onClick = onClick;
            this.text = text;
            this.icon = icon;
            this.closeOnClick = closeOnClick;
            this.gameKey = gameKey;
            this.id = id;
        }
    }

    public string header;
    public string text;
    public ButtonData OkBtnData;
    public ButtonData BackBtnData;
    public bool canClose;

    public UIDialogWindowData() { }

    public UIDialogWindowData(string header, string text, Action onOk, Action onBack, bool canClose)
    {
        this.header = header;
        this.text = text;
        this.canClose = canClose;
        OkBtnData = new ButtonData(onOk, LLBase.L("btn_ok"), null, false, GameKey.Select);
        BackBtnData = new ButtonData(onBack, LLBase.L("btn_cancel"), null, false, GameKey.Back);
    }
}

public class UIDialogWindowButton : MonoBehaviour
{
    public LazyButton button;
    public TextMeshProUGUI label;
    public UIDialogWindowData.ButtonData data;

    public void Draw(UIDialogWindowData.ButtonData data)
    {
        this.data = data;
        if (label != null) label.text = data?.text ?? "";
        if (button != null)
        {
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => this.data?.onClick?.Invoke());
        }
        gameObject.SetActive(data != null);
    }
}

public class UIDialogWindow : LazyWindow<UIDialogWindowData>
{
    [SerializeField] private TMP_Text headerLabel;
    [SerializeField] private TMP_Text textLabel;
    [SerializeField] private UIDialogWindowButton okButton;
    [SerializeField] private UIDialogWindowButton backButton;

    public override void Draw(UIDialogWindowData data)
    {
        base.Draw(data);
        if (headerLabel != null) headerLabel.text = data?.header ?? "";
        if (textLabel != null) textLabel.text = data?.text ?? "";
        okButton?.Draw(Wrap(data?.OkBtnData));
        backButton?.Draw(Wrap(data?.BackBtnData));
    }

    private UIDialogWindowData.ButtonData Wrap(UIDialogWindowData.ButtonData b)
    {
        if (b == null) return null;
        return new UIDialogWindowData.ButtonData(() => { if (b.closeOnClick) Close(); b.onClick?.Invoke(); },
            b.text, b.icon, b.closeOnClick, b.gameKey, b.id);
    }
}

public class UISaveSlotsWindow : LazyWindow<LazyWidgetDataBase>
{
    private void OnSaveSlotSelectedHandler(SaveSlotData slot)
    {
        var save = SaveSystem.Load(slot);
        Close();
        if (save != null) MainGame.Instance.ContinueGame(slot, save);
    }
}

public class UISaveSlotsWindowLimited : LazyWindow<LazyWidgetDataBase>
{
    private void OnSaveSlotSelectedHandler(SaveSlotData slot)
    {
        var save = SaveSystem.Load(slot);
        Close();
        if (save != null) MainGame.Instance.ContinueGame(slot, save);
    }
}

public class UILoadingOverlay : LazyWidget<LazyWidgetDataBase>
{
    public override void Hide() { base.Hide(); }
}

public class UICustomizationWindowData : LazyWidgetDataBase
{
    public PlayerCustomizationData CurrentData;
}

public class UICustomizationWindow : LazyWindow<UICustomizationWindowData>
{
    [SerializeField] private LazyButton nextBodyButton;
    [SerializeField] private LazyButton applyButton;
    [SerializeField] private LazyButton cancelButton;

    public event Action<PlayerCustomizationData> OnCustomizationApplied;
    public event Action OnCustomizationCanceled;

    public override void Init()
    {
        base.Init();
        nextBodyButton.onClick.AddListener(NextBody);
        applyButton.onClick.AddListener(Apply);
        cancelButton.onClick.AddListener(Cancel);
    }

    public void NextBody()
    {
        var parts = data?.CurrentData?.parts;
        if (parts == null) return;
        parts.TryGetValue(CustomizablePartType.Body, out var body);
        parts[CustomizablePartType.Body] = body + 1;
    }

    public void Apply()
    {
        OnCustomizationApplied?.Invoke(data?.CurrentData);
        Close();
    }

    public void Cancel()
    {
        OnCustomizationCanceled?.Invoke();
        Close();
    }
}

public class UINotesWindowData : LazyWidgetDataBase
{
    public ItemDef NoteItem;

    public UINotesWindowData(ItemDef item) { NoteItem = item; }
}

public class UINotesWindow : LazyWindow<UINotesWindowData>
{
    public override void Draw(UINotesWindowData data) { base.Draw(data); }
}

public class UITutorialWindowData : LazyWidgetDataBase
{
    public string Page;
    public string text;
    public bool CanCloseFromAnyPage = true;
    public Action onClosed;

    public UITutorialWindowData(string text) { this.text = text; }

    public UITutorialWindowData(string page, Action onClosed) { Page = page; this.onClosed = onClosed; }
}

public class UITutorialWindow : LazyWindow<UITutorialWindowData>
{
    public override void Open(UITutorialWindowData data) { base.Open(data); }
}

public class CharacterWindowData : LazyWidgetDataBase
{
    public enum CharPage { Inventory, TechTree, Talents, Map, Quests }

    public CharPage page;
}

public class CharacterWindow : LazyWindow<CharacterWindowData>
{
    public CharacterWindowData.CharPage LastOpenedPage;
    public TechTreePageWidget TechTreePageWidget;

    public override void Open(CharacterWindowData data)
    {
        if (data != null) LastOpenedPage = data.page;
        base.Open(data);
    }
}

// Builds the stand-in's UI root, its windows, and the player prefab from uGUI/TMP objects.
internal static class StandInUI
{
    internal static GameObject Make(string name, Transform parent, bool layout = false)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        if (layout) go.AddComponent<VerticalLayoutGroup>();
        return go;
    }

    internal static TextMeshProUGUI Text(string name, Transform parent, string text)
    {
        var label = Make(name, parent).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    internal static LazyButton Button(string name, Transform parent, string text)
    {
        var go = Make(name, parent);
        go.AddComponent<Image>();
        var button = go.AddComponent<LazyButton>();
        go.AddComponent<GamepadNavigationItem>();
        var label = Text("Label", go.transform, text);
        var localized = label.gameObject.AddComponent<LocalizedLabel>();
        localized.langToken = text;
        button.LazyUIElementId = text;
        return button;
    }

    internal static UIDialogWindowButton DialogButton(string name, Transform parent, string text)
    {
        var lazy = Button(name, parent, text);
        var button = lazy.gameObject.AddComponent<UIDialogWindowButton>();
        button.button = lazy;
        button.label = lazy.GetComponentInChildren<TextMeshProUGUI>(true);
        return button;
    }

    internal static TMP_InputField Input(string name, Transform parent)
    {
        var go = Make(name, parent);
        var field = go.AddComponent<TMP_InputField>();
        field.textComponent = Text("Text", go.transform, "");
        field.placeholder = Text("Placeholder", go.transform, "");   // a TMP input field's hint, shown while it's empty
        return field;
    }

    private static T Window<T>(string name, Transform parent) where T : MonoBehaviour
    {
        var go = Make(name, parent, true);
        go.SetActive(false);
        go.AddComponent<GamepadNavigationController>();
        return go.AddComponent<T>();
    }

    internal static void Set(object target, string field, object value)
    {
        var type = target.GetType();
        while (type != null)
        {
            var f = type.GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
            if (f != null) { f.SetValue(target, value); return; }
            type = type.BaseType;
        }
        throw new MissingFieldException(target.GetType().Name, field);
    }

    internal static void BuildUI(Transform root)
    {
        // The scene's event system: what is pressed takes its selection.
        new GameObject("EventSystem").AddComponent<EventSystem>().transform.SetParent(root, false);
        var ui = Make("LazyUI", root);
        ui.AddComponent<Canvas>();
        ui.AddComponent<LazyUI>();
        var t = ui.transform;

        var menu = Window<UIMainMenuWindow>("UIMainMenuWindow", t);
        var list = Make("Buttons", menu.transform, true).transform;
        Set(menu, "continueGameButton", Button("ContinueButton", list, "Continue"));
        Set(menu, "startNewGameButton", Button("NewGameButton", list, "New game"));
        Set(menu, "loadGameButton", Button("LoadButton", list, "Load game"));
        Make("Spacing", list);
        Set(menu, "settingsButton", Button("SettingsButton", list, "Settings"));
        Set(menu, "creditsButton", Button("CreditsButton", list, "Credits"));
        Set(menu, "quitButton", Button("QuitButton", list, "Quit"));

        var pause = Window<UIGamePauseWindow>("UIGamePauseWindow", t);
        var pauseList = Make("Buttons", pause.transform, true).transform;
        Set(pause, "resumeBtn", Button("ResumeButton", pauseList, "Resume"));
        Set(pause, "settingsBtn", Button("SettingsButton", pauseList, "Settings"));
        Set(pause, "goToMenuBtn", Button("GoToMenuButton", pauseList, "Main menu"));
        Set(pause, "isModalWindow", true);

        // GK2COOP_GAME_NO_BUG_REPORT=1: a build of the game without the bug report window.
        UIBugReportWindow bug = null;
        if (System.Environment.GetEnvironmentVariable("GK2COOP_GAME_NO_BUG_REPORT") != "1")
        {
            bug = Window<UIBugReportWindow>("UIBugReportWindow", t);
            Set(bug, "headerLabel", Text("Header", bug.transform, "Report a bug"));
            Set(bug, "closeButton", Button("CloseButton", bug.transform, "X"));
            var body = Make("Body", bug.transform, true).transform;
            Set(bug, "titleInput", Input("Title", body));
            Set(bug, "stepsInput", Input("Steps", body));
            Input("Email", body);
            Set(bug, "categoryHeader", Text("CategoryHeader", body, "Category"));
            var categories = Make("Categories", body, true);
            Set(bug, "categoryContainer", (RectTransform)categories.transform);
            Set(bug, "categoryButtonTemplate", DialogButton("CategoryButton", categories.transform, "Category"));
            Set(bug, "privacyLabel", Text("Privacy", body, "Your report is sent with your save."));
            Set(bug, "statusLabel", Text("Status", body, ""));
            var bugButtons = Make("Buttons", bug.transform, true).transform;
            Set(bug, "sendButton", DialogButton("SendButton", bugButtons, "Send"));
            Set(bug, "cancelButton", DialogButton("CancelButton", bugButtons, "Cancel"));
            Set(bug, "isModalWindow", true);
        }

        var settings = Window<UIGameSettingsWindow>("UIGameSettingsWindow", t);
        Set(settings, "closeButton", Button("CloseButton", settings.transform, "Back"));
        var vsyncRow = Make("VsyncRow", settings.transform, true).transform;
        var vsync = Make("VsyncSwitchBtn", vsyncRow).AddComponent<UISwitchButton>();
        Set(vsync, "decreaseButton", Button("Decrease", vsync.transform, "<"));
        Set(vsync, "amountLabel", Text("Amount", vsync.transform, "On"));
        Set(vsync, "increaseButton", Button("Increase", vsync.transform, ">"));
        Set(settings, "vSyncButton", vsync);
        var language = Make("LanguageSwitchBtn", Make("LanguageRow", settings.transform, true).transform).AddComponent<UISwitchButton>();
        Set(language, "headerLabel", Text("Header", language.transform, "Language"));
        Set(language, "decreaseButton", Button("Decrease", language.transform, "Previous language"));
        Set(language, "amountLabel", Text("Amount", language.transform, "en"));
        Set(language, "increaseButton", Button("Increase", language.transform, "Next language"));
        Set(settings, "languageButton", language);
        Set(settings, "isModalWindow", true);

        var dialog = Window<UIDialogWindow>("UIDialogWindow", t);
        Set(dialog, "headerLabel", Text("Header", dialog.transform, ""));
        Set(dialog, "textLabel", Text("Text", dialog.transform, ""));
        var dialogButtons = Make("Buttons", dialog.transform, true).transform;
        Set(dialog, "okButton", DialogButton("OkButton", dialogButtons, "OK"));
        Set(dialog, "backButton", DialogButton("BackButton", dialogButtons, "Cancel"));
        Set(dialog, "isModalWindow", true);

        var count = Window<UIItemCountWindow>("UIItemCountWindow", t);
        Set(count, "headerLabel", Text("Header", count.transform, ""));
        var countInput = Input("Count", count.transform);
        countInput.contentType = TMP_InputField.ContentType.IntegerNumber;
        Set(count, "countInput", countInput);
        var countButtons = Make("Buttons", count.transform, true).transform;
        Set(count, "okButton", DialogButton("OkButton", countButtons, "OK"));
        Set(count, "backButton", DialogButton("BackButton", countButtons, "Cancel"));
        Set(count, "isModalWindow", true);

        var look = Window<UICustomizationWindow>("UICustomizationWindow", t);
        Set(look, "nextBodyButton", Button("NextBodyButton", look.transform, "Next body"));
        Set(look, "applyButton", Button("ApplyButton", look.transform, "Apply"));
        Set(look, "cancelButton", Button("CancelButton", look.transform, "Cancel"));
        Set(look, "isModalWindow", true);

        var loading = Window<UILoadingOverlay>("UILoadingOverlay", t);
        var notes = Make("UINotificator", t, true).AddComponent<UINotificator>();

        var hudGo = Make("HUD", t, true);
        hudGo.SetActive(false);
        var hud = hudGo.AddComponent<HUD>();
        foreach (var res in new[] { "tech_red", "tech_green", "tech_blue" })
            hud.labels[res] = Text(res, hudGo.transform, "0");
        var energy = Make("EnergySanityBar", hudGo.transform).AddComponent<UIEnergySanityBar>();
        Set(energy, "currentEnergySlider", Make("Energy", energy.transform).AddComponent<Slider>());
        Set(energy, "currentInsanitySlider", Make("Insanity", energy.transform).AddComponent<Slider>());
        Set(hud, "energySanityBar", energy);
        hudGo.AddComponent<GUIElements>();

        var fades = Make("Fades", t).transform;
        var fade = Make("UIFade", fades).AddComponent<UIFade>();
        var sleepFade = Make("UISleepFade", fades).AddComponent<UISleepFade>();
        var textFade = Make("UIFadeWithText", fades).AddComponent<UIFadeWithText>();
        var cinematic = Make("UICinematic", fades).AddComponent<UICinematic>();
        cinematic.gameObject.SetActive(false);

        var bubbles = Make("Bubble", t).AddComponent<Bubble>();
        var presets = new List<SpeechBubblePreset>();
        for (int i = 0; i < 4; i++) presets.Add(ScriptableObject.CreateInstance<SpeechBubblePreset>());
        Set(bubbles, "speechBubblePresets", presets);

        menu.Init();
        pause.Init();
        bug?.Init();
        settings.Init();
        dialog.Init();
        count.Init();
        look.Init();
        loading.Init();
        Make("UITutorialArrow", t).AddComponent<UITutorialArrow>();
        foreach (var element in new MonoBehaviour[] { notes, hud, fade, sleepFade, textFade, cinematic }) LazyUI.Register(element);
    }

    internal static GameObject BuildPlayerPrefab(Transform root)
    {
        var player = new GameObject("PlayerPrefab");
        player.SetActive(false);
        player.transform.SetParent(root, false);
        var controller = player.AddComponent<PlayerController>();
        var body = player.AddComponent<PlayerPhysicalBody>();
        body.Rb = player.AddComponent<Rigidbody>();
        var view = new GameObject("View");
        view.transform.SetParent(player.transform, false);
        body.PlayerView = view.AddComponent<PlayerView>();
        body.PlayerView.PlayerAnimation = view.AddComponent<PlayerAnimation>();
        body.PlayerView.PlayerAnimation.Animator = view.AddComponent<Animator>();
        var bubblePoint = new GameObject("BubblePoint");
        bubblePoint.transform.SetParent(player.transform, false);
        bubblePoint.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        var wisp = new GameObject("Wisp");
        wisp.transform.SetParent(player.transform, false);
        controller.WispController = wisp.AddComponent<WispController>();
        controller.PhysicalBody = body;
        controller.View = body.PlayerView;
        controller.BubblePoint = bubblePoint.transform;
        controller.PlayerInteractionComponent = player.AddComponent<PlayerInteractionComponent>();
        controller.PlayerWorkComponent = player.AddComponent<PlayerWorkComponent>();
        controller.AttackComponent = player.AddComponent<AttackComponent>();
        return player;
    }
}
