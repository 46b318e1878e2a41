using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GK2Coop;

/// <summary>
/// The co-op menu. A copy of the game's own bug report window, so the menu looks like the rest
/// of the game: same panel, same title bar, same texts, Close and Send/Cancel buttons.
///
/// The copy sits beside the original in the window stack. Its body is laid out one row per
/// widget: setting switches, text fields, section headers, player names and buttons, drawn
/// again whenever what the page shows changes.
/// </summary>
internal partial class UICoopWindow : LazyWindow<LazyWidgetDataBase>
{
    /// <summary>The color of section titles and dividers; taken from the game's switch value once it is found.</summary>
    private Color sectionColor = new(0.95f, 0.72f, 0.25f);

    /// <summary>
    /// Twice a second: often enough for pings and distances to look live, rarely enough that
    /// building the signature string each frame is avoided.
    /// </summary>
    private const float RefreshInterval = 0.5f;
    /// <summary>
    /// The least height a text row gets, so an empty status label still takes a line and doesn't
    /// collapse to nothing.
    /// </summary>
    private const float MinTextHeight = 16f;
    /// <summary>
    /// The rows may take at most this share of the screen's height before they move into a scroll
    /// box; the title bar and bottom buttons take the rest.
    /// </summary>
    private const float ScreenShare = 0.85f;
    /// <summary>
    /// The player counts offered; a stored count that isn't one of them shows as the closest
    /// choice.
    /// </summary>
    private static readonly int[] PlayerChoices = { 2, 3, 4, 6, 8 };
    /// <summary>
    /// Paired by index with DayLengths: both arrays must keep the same length and order.
    /// </summary>
    private static readonly string[] DayLengthNames = { "As the game", "1.5 times", "Twice", "3 times" };
    private static readonly float[] DayLengths = { 1f, 1.5f, 2f, 3f };
    /// <summary>
    /// Paired by index with FadeSeconds; "Never" stays last, since FadeIndex maps zero or less to
    /// the last index.
    /// </summary>
    private static readonly string[] FadeNames = { "5 s", "8 s", "15 s", "Never" };
    /// <summary>
    /// Zero stands for never fading.
    /// </summary>
    private static readonly float[] FadeSeconds = { 5f, 8f, 15f, 0f };

    private const string VisibilityTip = "Friends: your Steam friends see your game in their Co-op menu. " +
        "Public: anyone with the mod finds it under Browse games. Invite only: only people you invite " +
        "through Steam (Invite Steam friends, once you host). Changes apply at once, also while you host.";

    private const string AskTip = "Whether you're asked before someone comes in: a yes or no question " +
        "(no answer in a minute is a no). Non-friends: only for people who aren't your Steam friends " +
        "(over an IP address, that's everyone). Everyone: for everyone, friends too. Off: no one is asked about.";

    private const string GameNameTip = "What your game is called in the list of public games and in your " +
        "friends' Co-op menu. Left empty, it's your name's world.";

    private const string PasswordTip = "Players type it to join, by Steam or by IP address. Empty: no password. " +
        "Only a check made from it is sent, never the password itself.";

    private const string ActivityTip = "What the other players build, take down and take from chests in your " +
        "world, as lines in the chat (\"Sam built a fence\", \"Sam took 5 logs from a chest\"), so everyone " +
        "knows who did what. Everyone: in everyone's chat. Only me: in yours. Off: none. Either way they're " +
        "in the co-op log.";

    private const string OtherModsTip = "Which other mods players joining your world may run. Mods that change " +
        "the world (moving buildings, new zombie work, shared chests) run in one player's game only, so the " +
        "worlds drift apart. Any: whatever they like. Same as mine: the same mods as you, same versions. " +
        "Approved: only the mods you approved on the Mods page. None: no other mods. Client-side mods (the " +
        "Mods page lists them) only change their own player's game, so they're always fine. (Each player's " +
        "game reports its own mods: this stops mistakes, not someone who changes the mod to lie.)";

    private const string GuestsTip = "What players who aren't your Steam friends may do in your world (over an " +
        "IP address, everyone counts as one). Do anything: everything a friend may. Build, not take: they " +
        "build, but don't take down buildings or take from chests and stockpiles. Only look: none of the " +
        "three. Trust a player in the Players list to let them do anything until they leave.";

    private const string SanityTip = "Limits on what other players' games may do in your world, against a game " +
        "changed to cheat: they only change things near their own character, earn or spend no more money, " +
        "tech points or reputation a minute than play can, hit no harder than the game's best weapon, and " +
        "don't flood your game with messages or the chat with lines. What's refused is undone and you hear " +
        "about it.";

    private const string ConnectTip = "How you host and join. Steam friends: through Steam, nothing to set up; " +
        "friends who host show up in this menu. IP address: a LAN, a virtual LAN like Tailscale, or a " +
        "forwarded UDP port (8889).";

    private const string DayLengthTip = "How long a day lasts while others are in your world. Alone, an open " +
        "window pauses the game; in co-op it doesn't, so days go by faster. Longer days give that time back. " +
        "It stretches the day another mod (GK2 Longer Days) sets too. Sleep is as fast as ever.";

    /// <summary>
    /// The order matters only where a page is compared by name; the switches below cast their own
    /// enums by position instead.
    /// </summary>
    private enum Page { Main, Settings, Browse, Bans, Mods }

    private TMP_Text header;
    private Transform body;
    private TMP_InputField inputTemplate;
    private TMP_Text sectionTemplate;
    private TMP_Text textTemplate;
    private TMP_Text statusTemplate;
    private UIDialogWindowButton buttonTemplate;
    private GameObject switchTemplate;
    private UIDialogWindowButton leftButton;
    private UIDialogWindowButton rightButton;
    private Transform templates;
    /// <summary>
    /// Static, so the structure of the menu is written to the log once per game run, not once per
    /// window.
    /// </summary>
    private static bool dumped;
    private ScrollRect rowsScroll;
    private RectTransform rowsContent;
    /// <summary>
    /// The control that had focus when the view was last scrolled to it; scrolling happens only
    /// when focus moves.
    /// </summary>
    private GameObject focusedRow;
    private TMP_Text statusLabel;
    private Page page;
    /// <summary>
    /// The Signature() the current rows were drawn from; Update compares against it to decide on a
    /// rebuild.
    /// </summary>
    private string builtSignature;
    private float nextRefresh;
    /// <summary>
    /// Set while game input is switched off for typing, so it is switched back exactly once.
    /// </summary>
    private bool inputSuspended;
    /// <summary>
    /// Whether game input was on before typing switched it off; RestoreInput puts back this value,
    /// not simply "on".
    /// </summary>
    private bool inputWasActive;
    private string address;
    private string portText;
    /// <summary>
    /// The page a sub-page (bans, mods) returns to; set only when entering a sub-page from a page
    /// that isn't one.
    /// </summary>
    private Page subPageBack;
    /// <summary>
    /// Set while one of this window's confirmations is open, so Close() can also close that dialog.
    /// </summary>
    private bool asking;

    private readonly List<GameObject> rows = new();
    private readonly List<TMP_InputField> fields = new();
    /// <summary>
    /// Details label of each remote player's line, by client id, rewritten by UpdateLive without a
    /// rebuild.
    /// </summary>
    private readonly Dictionary<ulong, TMP_Text> playerLines = new();
    private List<string> localAddresses = new();
    private string passwordText = "";
    /// <summary>
    /// Kept apart from passwordText: this is typed for an IP join, that one for a locked Steam
    /// world.
    /// </summary>
    private string ipPassword = "";

    /// <summary>Whether a page reached from another one (bans, mods) is shown.</summary>
    private bool IsSubPage => page == Page.Bans || page == Page.Mods;

    // Private fields of the game's windows, reached by name.
    private static readonly AccessTools.FieldRef<UIBugReportWindow, TMP_Text> HeaderField =
        AccessTools.FieldRefAccess<UIBugReportWindow, TMP_Text>("headerLabel");

    /// <summary>
    /// Each name below must match a private field in the game's windows; a renamed field leaves the
    /// reference failing, not silently null.
    /// </summary>
    private static readonly AccessTools.FieldRef<UIBugReportWindow, TMP_InputField> TitleField =
        AccessTools.FieldRefAccess<UIBugReportWindow, TMP_InputField>("titleInput");

    private static readonly AccessTools.FieldRef<UIBugReportWindow, TMP_InputField> StepsField =
        AccessTools.FieldRefAccess<UIBugReportWindow, TMP_InputField>("stepsInput");

    private static readonly AccessTools.FieldRef<UIBugReportWindow, TMP_Text> CategoryHeaderField =
        AccessTools.FieldRefAccess<UIBugReportWindow, TMP_Text>("categoryHeader");

    private static readonly AccessTools.FieldRef<UIBugReportWindow, RectTransform> CategoryContainerField =
        AccessTools.FieldRefAccess<UIBugReportWindow, RectTransform>("categoryContainer");

    private static readonly AccessTools.FieldRef<UIBugReportWindow, UIDialogWindowButton> CategoryButtonField =
        AccessTools.FieldRefAccess<UIBugReportWindow, UIDialogWindowButton>("categoryButtonTemplate");

    private static readonly AccessTools.FieldRef<UIBugReportWindow, TMP_Text> PrivacyField =
        AccessTools.FieldRefAccess<UIBugReportWindow, TMP_Text>("privacyLabel");

    private static readonly AccessTools.FieldRef<UIBugReportWindow, TMP_Text> StatusField =
        AccessTools.FieldRefAccess<UIBugReportWindow, TMP_Text>("statusLabel");

    private static readonly AccessTools.FieldRef<UIBugReportWindow, UIDialogWindowButton> SendField =
        AccessTools.FieldRefAccess<UIBugReportWindow, UIDialogWindowButton>("sendButton");

    private static readonly AccessTools.FieldRef<UIBugReportWindow, UIDialogWindowButton> CancelField =
        AccessTools.FieldRefAccess<UIBugReportWindow, UIDialogWindowButton>("cancelButton");

    // The Options window's Vsync switch is the setting row to copy; its arrows, value label and
    // header are used to draw the rows by hand.
    private static readonly AccessTools.FieldRef<UIGameSettingsWindow, UISwitchButton> VsyncField =
        AccessTools.FieldRefAccess<UIGameSettingsWindow, UISwitchButton>("vSyncButton");

    private static readonly AccessTools.FieldRef<UISwitchButton, TextMeshProUGUI> SwitchValueField =
        AccessTools.FieldRefAccess<UISwitchButton, TextMeshProUGUI>("amountLabel");

    private static readonly AccessTools.FieldRef<UISwitchButton, TextMeshProUGUI> SwitchHeaderField =
        AccessTools.FieldRefAccess<UISwitchButton, TextMeshProUGUI>("headerLabel");

    private static readonly AccessTools.FieldRef<UISwitchButton, LazyButton> SwitchDecreaseField =
        AccessTools.FieldRefAccess<UISwitchButton, LazyButton>("decreaseButton");

    private static readonly AccessTools.FieldRef<UISwitchButton, LazyButton> SwitchIncreaseField =
        AccessTools.FieldRefAccess<UISwitchButton, LazyButton>("increaseButton");

    /// <summary>The transition list on LazyButton is private too.</summary>
    private static readonly AccessTools.FieldRef<LazyButton, List<IconTransition>> IconTransitionsField =
        AccessTools.FieldRefAccess<LazyButton, List<IconTransition>>("iconTransitions");

    /// <summary>
    /// Sound ids on the base window: the copy plays the bug report window's open and close sounds.
    /// </summary>
    private static readonly AccessTools.FieldRef<LazyWindow<LazyWidgetDataBase>, string> OpenSoundField =
        AccessTools.FieldRefAccess<LazyWindow<LazyWidgetDataBase>, string>("openSoundId");

    private static readonly AccessTools.FieldRef<LazyWindow<LazyWidgetDataBase>, string> CloseSoundField =
        AccessTools.FieldRefAccess<LazyWindow<LazyWidgetDataBase>, string>("closeSoundId");

    private static readonly AccessTools.FieldRef<LazyWindow<LazyWidgetDataBase>, LazyButton> CloseButtonField =
        AccessTools.FieldRefAccess<LazyWindow<LazyWidgetDataBase>, LazyButton>("closeButton");

    /// <summary>The bug report window must already have run Init() (the game's menu does at start).</summary>
    public static UICoopWindow Build()
    {
        // The window as the game registered it, not a copy; everything below copies it without
        // changing it.
        var template = LazyUI.GetWindow<UIBugReportWindow>();
        if (template == null)
        {
            CoopLog.Warn("The game has no bug report window here to make the co-op menu from.");
            return null;
        }

        // Inactive while it is copied: an active copy would Awake()/Start() as a second bug
        // report window.
        var holder = new GameObject("GK2Coop window holder");
        // The holder is off before anything goes under it, so the copy starts inactive.
        holder.SetActive(false);
        holder.transform.SetParent(template.transform.parent, false);
        try
        {
            // A copy under the inactive holder: its components exist but none of them has run
            // Awake().
            var copy = UnityEngine.Object.Instantiate(template.gameObject, holder.transform, false);
            copy.name = "UICoopWindow";

            var copiedWindow = copy.GetComponent<UIBugReportWindow>();
            var window = copy.AddComponent<UICoopWindow>();
            // Parts are read from the copied bug report component before it is destroyed; the
            // sounds come from the original.
            window.TakeParts(copiedWindow, template);
            // Destroyed at once, so the copy never has two window components when it is moved and
            // activated.
            UnityEngine.Object.DestroyImmediate(copiedWindow);

            // Beside the original in the window stack, still inactive.
            copy.SetActive(false);
            copy.transform.SetParent(template.transform.parent, false);
            // Right after the original, so it shares the original's place in the window stack.
            copy.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + 1);

            // Init() runs only after the copy is in place beside the original.
            window.Init();
            CoopLog.Info("Made the co-op menu from the game's windows.");
            return window;
        }
        finally
        {
            // In finally: the holder goes on failure too; by then the copy has been moved out of
            // it on success.
            UnityEngine.Object.Destroy(holder);
        }
    }

    /// <summary>
    /// old is the copy's own bug report component, whose parts the menu takes over; source is the
    /// game's original, read only for its sounds.
    /// </summary>
    private void TakeParts(UIBugReportWindow old, UIBugReportWindow source)
    {
        // Title bar, text box under it (copied as a row template), Close, Send/Cancel.
        header = HeaderField(old);
        var titleInput = TitleField(old);
        var stepsInput = StepsField(old);
        var categoryHeader = CategoryHeaderField(old);
        var categoryContainer = CategoryContainerField(old);
        buttonTemplate = CategoryButtonField(old);
        textTemplate = PrivacyField(old);
        statusTemplate = StatusField(old);
        leftButton = SendField(old);
        rightButton = CancelField(old);
        closeButton = CloseButtonField(old);
        // A modal window, so clicks don't reach the game behind it.
        isModalWindow = true;             // the menu's controls don't talk to the game behind it
        OpenSoundField(this) = OpenSoundField(source);
        CloseSoundField(this) = CloseSoundField(source);

        // These three are the least the rows need: text fields, buttons and text. The other parts
        // may be missing.
        if (titleInput == null || buttonTemplate == null || textTemplate == null)
            throw new InvalidOperationException("the bug report window is missing its text box, buttons or text");

        inputTemplate = titleInput;
        // The text box's parent is the body every row goes into.
        body = titleInput.transform.parent;

        // Children the co-op menu has no use for are taken out.
        for (var i = body.childCount - 1; i >= 0; i--)
        {
            var child = body.GetChild(i);
            if (child.name == "Email" || child.name == "VsyncSwitchBtn")
                UnityEngine.Object.DestroyImmediate(child.gameObject);
        }
        // Without a category header, section titles are copies of the plain text label.
        sectionTemplate = categoryHeader != null ? categoryHeader : textTemplate;

        // The bug report's own parts become templates, under an inactive holder where the game
        // can't show them. Rows go in at firstRow, where the first of those parts was.
        var templateHolder = new GameObject("GK2Coop templates", typeof(RectTransform));
        templateHolder.SetActive(false);
        templateHolder.transform.SetParent(transform, false);
        templates = templateHolder.transform;
        // Read before any part is moved, while the title box still has its place in the body.
        var titleIndex = titleInput.transform.GetSiblingIndex();
        var bugReportParts = new List<Component> { titleInput, stepsInput, categoryContainer, textTemplate,
            statusTemplate, buttonTemplate, categoryHeader }
            .Where(p => p != null).ToList();
        // The parts above the title box in the body: once they move away, every index after them
        // drops by that many.
        var bugReportPartCount = bugReportParts.Select(p => p.transform).Distinct()
            .Count(t => t.parent == body && t.GetSiblingIndex() < titleIndex);
        foreach (var part in bugReportParts)
            if (!part.transform.IsChildOf(templates))
                part.transform.SetParent(templates, false);
        // Rows start where the first moved part used to be; e.g. title at 5 with 2 parts before it
        // gives 3.
        firstRow = titleIndex - bugReportPartCount;

        // The game's settings switch (arrows around a value), copied from the Options window's
        // Vsync row. Without it the co-op menu's settings fall back to text buttons.
        var settings = LazyUI.GetWindow<UIGameSettingsWindow>();
        // Without the Options window or its Vsync switch, switchTemplate stays null and AddSwitch
        // falls back to buttons.
        var vsync = settings != null ? VsyncField(settings) : null;
        if (vsync != null)
        {
            // Section titles take the color of the switch's value.
            var valueLabel = SwitchValueField(vsync);
            if (valueLabel != null)
                sectionColor = valueLabel.color;

            // The switch's outer part is copied when it holds nothing but this switch, no slider
            // and the switch has no other text; the switch alone otherwise.
            var switchHeader = SwitchHeaderField(vsync);
            // Any text besides the value means the outer part holds more than this switch, so only
            // the switch is copied.
            var otherHeaderParts = switchHeader != null ||
                vsync.GetComponentsInChildren<TMP_Text>(true).Any(t => t != valueLabel);
            var outer = vsync.transform.parent;
            // The outer part is copied only when it holds exactly one switch and no slider;
            // otherwise the copy would carry another setting's controls.
            var outerHoldsOnlySwitch = !otherHeaderParts &&
                outer != null && outer.GetComponentsInChildren<UISwitchButton>(true).Length == 1 &&
                outer.GetComponentsInChildren<UISlider>(true).Length == 0;
            var switchRow = UnityEngine.Object.Instantiate(
                outerHoldsOnlySwitch ? outer.gameObject : vsync.gameObject, templates, false);
            switchRow.name = "GK2Coop switch template";
            switchTemplate = switchRow;
        }
    }

    /// <summary>Shows the settings page unless it is already shown.</summary>
    public void ShowSettings()
    {
        if (page != Page.Settings)
            ShowPage(Page.Settings);
    }

    /// <summary>Whether the settings page is the one shown.</summary>
    public bool OnSettings => page == Page.Settings;

    public override void Open(LazyWidgetDataBase data)
    {
        base.Open(data);
        // Every opening starts on the main page, whatever page was shown when it closed.
        page = Page.Main;
        PrepareNetwork();
        // The address field starts at the last host joined; the port field at the stored port.
        address = Plugin.LastHostAddress.Value ?? "";
        portText = Plugin.Port.Value.ToString();
        localAddresses = CoopNetwork.GetLocalAddresses();
        // Drawn fresh, after the network setup above, so the page shows its result.
        Rebuild();
    }

    public override void Close()
    {
        // Input first: closing while a field had focus would otherwise leave the game's controls
        // off.
        RestoreInput();
        // Browsing stops too, so public game searches don't continue with the menu closed.
        SteamLobby.StopBrowsing();
        if (asking)
        {
            asking = false;
            var dialog = LazyUI.GetWindow<UIDialogWindow>();
            if (dialog != null && dialog.IsShown)
                dialog.Close();
        }
        base.Close();
    }

    protected override bool OnPressedBack()
    {
        if (page != Page.Main)
            ShowPage(IsSubPage ? subPageBack : Page.Main);
        else
            Close();
        // True: the back press was handled here and goes no further.
        return true;
    }

    protected override void TestDraw()
    {
    }

    protected override void Update()
    {
        base.Update();
        if (!IsShown)
            return;

        // The game's controls listen for the keyboard whenever no window has input, so keys
        // typed in here would drive the controls too.
        var typing = fields.Any(f => f != null && f.isFocused);
        // Input is switched off once, when typing starts, and restored once when it stops.
        if (typing && !inputSuspended)
        {
            inputWasActive = LazyInput.IsInputActive();
            LazyInput.SetInputActivity(false);
            inputSuspended = true;
        }
        else if (!typing && inputSuspended)
        {
            RestoreInput();
        }

        // Esc closes the whole menu while typing, since the game's own back handling is off with
        // input.
        if (typing && Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
            return;
        }

        if (rowsScroll != null)
            KeepFocusInView();

        // The checks below run at most every RefreshInterval, timed in unscaled time so a paused
        // game still refreshes.
        if (Time.unscaledTime < nextRefresh)
            return;
        nextRefresh = Time.unscaledTime + RefreshInterval;

        // The page is drawn again when what it shows has changed, never while a field is being
        // typed into; otherwise only the live values are rewritten.
        if (Signature() != builtSignature && !typing)
            Rebuild();
        else
            UpdateLive();
    }

    private void RestoreInput()
    {
        // Without a suspension, there is no stored state to put back.
        if (!inputSuspended)
            return;
        LazyInput.SetInputActivity(inputWasActive);
        inputSuspended = false;
    }

    private static void PrepareNetwork()
    {
        // Without a name of its own, the player goes by their Steam name.
        if (string.IsNullOrWhiteSpace(Plugin.PlayerName.Value))
        {
            var steamName = SteamLobby.LocalName?.Trim();
            if (!string.IsNullOrEmpty(steamName))
                Plugin.PlayerName.Value = steamName.Length > 24
                    ? steamName.Substring(0, 24)
                    : steamName;
        }

        // A failure here is shown in the status line; the menu still opens.
        try
        {
            CoopNetwork.EnsureInitialized();
        }
        catch (Exception e)
        {
            CoopLog.Error("Network setup failed", e);
            CoopSession.Status = "Network setup failed: " + e.Message;
        }
    }

    private void ShowPage(Page next)
    {
        // Leaving the browse page ends the search; Close ends it too.
        if (page == Page.Browse && next != Page.Browse)
            SteamLobby.StopBrowsing();
        // subPageBack only remembers a page that isn't a sub-page, so going from Mods to Bans still
        // returns to the page before both.
        if (next is Page.Bans or Page.Mods && page is not (Page.Bans or Page.Mods))
            subPageBack = page;
        page = next;
        if (next == Page.Browse)
            SteamLobby.PublicGames(true);
        Rebuild();
    }
}
