using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GK2Coop
{
    /// <summary>
    /// The co-op chat box: a history of lines and a typing field at the bottom-left of the screen, made
    /// from copies of the game's own HUD text and the bug report window's text box, plus name tags that
    /// float above the other players.
    /// </summary>
    internal sealed class ChatBox : MonoBehaviour
    {
        private const float Width = 380f;
        private const float HistoryHeight = 128f;
        private const float InputHeight = 24f;
        private const float Margin = 14f;
        private const float WidthShare = 0.30f;
        private const float HeightShare = 0.22f;
        private const float MinWidth = 170f;
        private const float MinHistory = 40f;

        /// <summary>The screen the box was measured to fit; re-measure when that changes.</summary>
        private Vector2 fittedTo;
        private const float FadeSpeed = 3f;
        private const float FaintAlpha = 0.4f;
        private const int SentMax = 30;
        private const int MaxAttempts = 3;
        // line colours: the host's name, system lines, and the story's speaker and text
        private const string HostColor = "F2C14E";
        private const string SystemColor = "B4A98F";
        private const string StorySpeakerColor = "D9B864";
        private const string StoryTextColor = "D8D0BF";

        private static readonly string[] PlayerColors =
            { "7FD1C7", "E58FA0", "A6D86E", "B79CE8", "F0A060", "8FB8F0" };

        private static readonly Color NameTagColor = new Color(1f, 0.93f, 0.55f, 1f);

        /// <summary>When the last one failed to appear, so it can wait before trying again (the scene's HUD isn't always there).</summary>
        private static float nextBuildAttempt;

        private static int buildFailures;

        /// <summary>How many times making one on the main menu failed outright (3 stops the tries).</summary>
        private static int menuFailures;

        /// <summary>The one on the main menu rather than the HUD's: made from the game's own bug report window.</summary>
        private bool forMenu;

        private Canvas canvas;
        private Canvas hudCanvas;
        private RectTransform box;
        private CanvasGroup group;
        private CanvasGroup backing;
        private ScrollRect scroll;
        private RectTransform content;
        private TMP_InputField field;
        private TextMeshProUGUI lineTemplate;
        private bool open;
        private int openedFrame;
        private bool keyReleased;
        private int refocuses;
        private RectTransform tagsRoot;

        public static ChatBox Instance { get; private set; }
        public static bool MenuFailed => menuFailures >= MaxAttempts;

        private static readonly AccessTools.FieldRef<UIBugReportWindow, TMP_InputField> TitleField =
            AccessTools.FieldRefAccess<UIBugReportWindow, TMP_InputField>("titleInput");

        public static bool NameTagsShown => Instance != null && Instance.tagsRoot != null;

        public static bool IsOpen => Instance != null && Instance.open;

        public static void Ensure()
        {
            // The HUD box exists only while co-op chat is available; otherwise the title screen's
            // box is used. Switching between them destroys the other one and clears the wait, so
            // the new box is tried at once.
            var menu = !CoopChat.Available;
            if (Instance != null && Instance.forMenu != menu)
            {
                var stale = Instance;
                Instance = null;
                Destroy(stale.gameObject);
                nextBuildAttempt = 0f;
            }
            // Each kind of box stops trying after MaxAttempts failures. Between tries it waits 1
            // second on the menu and 5 seconds in the game.
            if (Instance != null || (menu ? menuFailures : buildFailures) >= MaxAttempts || Time.unscaledTime < nextBuildAttempt)
                return;

            nextBuildAttempt = Time.unscaledTime + (menu ? 1f : 5f);
            try
            {
                if (menu) BuildForMenu(); else Build();
            }
            catch (Exception e)
            {
                // give up on it rather than trying (and logging) every few seconds for the rest of the session
                if (menu) menuFailures++; else buildFailures++;
                CoopLog.Error(menu ? "Making the main menu's chat box failed" : "Making the chat box failed", e);
            }
        }

        /// <summary>
        /// The one over the title screen: a copy of the bug report window's own text box, on a canvas of
        /// its own beside that window.
        /// </summary>
        private static bool BuildForMenu()
        {
            var bugWindow = LazyUI.GetWindow<UIBugReportWindow>();
            var source = bugWindow != null ? TitleField(bugWindow) : null;
            var template = source != null ? source.textComponent as TextMeshProUGUI : null;
            var uiCanvas = bugWindow != null ? bugWindow.GetComponentInParent<Canvas>(true) : null;
            if (template == null || uiCanvas == null || bugWindow.transform.parent == null)
            {
                // A missing window is not going to appear by retrying, so the failure count is set
                // straight to the limit.
                menuFailures = MaxAttempts;
                CoopLog.Warn("The game has no bug report window here to make the main menu's chat box from; notices stay plain.");
                return false;
            }

            // its own canvas, in its layer, on its parent at the end
            var root = new GameObject("GK2Coop menu chat", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            root.layer = bugWindow.gameObject.layer;
            var frame = (RectTransform)root.transform;
            frame.SetParent(bugWindow.transform.parent, false);
            frame.SetAsLastSibling();
            var menuBox = root.AddComponent<ChatBox>();
            menuBox.forMenu = true;
            menuBox.hudCanvas = uiCanvas.rootCanvas;
            menuBox.canvas = root.GetComponent<Canvas>();
            menuBox.SetUpCanvas();
            menuBox.Make(template, source);
            if (menuBox.field.placeholder is TMP_Text ph)
                ph.text = Lang.T("Click here to talk to the lobby...");
            Instance = menuBox;
            CoopLog.Info("Made the main menu's chat box from the game's bug report window.");
            var menu = Lobby.Menu;
            if (menu != null)
                menuBox.LogWhatsUnder(menu);
            return true;
        }

        private static bool Build()
        {
            var hud = LazyUI.Get<HUD>();
            var hudCanvas = hud != null ? hud.GetComponentInParent<Canvas>() : null;
            // A HUD not yet in the scene returns false without counting as a failure, so this is
            // retried after the wait.
            if (hudCanvas == null || hud.transform.parent == null)
                return false;

            // the lines and the field, copied from the game's own HUD text and the bug report window's text box
            var template = hud.GetHudLabel("tech_red");
            var bugWindow = LazyUI.GetWindow<UIBugReportWindow>();
            var textBox = bugWindow != null ? TitleField(bugWindow) : null;
            if (template == null || textBox == null)
            {
                // A missing template or text box is final for the session, so the failure count is
                // set straight to the limit.
                buildFailures = MaxAttempts;
                CoopLog.Warn("The game has no HUD text or bug report text box here to make the chat box from.");
                return false;
            }

            // a canvas of its own, in the HUD's layer, inside the HUD's parent right after it
            var root = new GameObject("GK2Coop chat", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            root.layer = hud.gameObject.layer;
            var frame = (RectTransform)root.transform;
            frame.SetParent(hud.transform.parent, false);
            // Placing the box right after the HUD in sibling order draws it above the HUD when
            // both share a parent canvas.
            frame.SetSiblingIndex(hud.transform.GetSiblingIndex() + 1);

            var box = root.AddComponent<ChatBox>();
            box.hudCanvas = hudCanvas;
            box.canvas = root.GetComponent<Canvas>();
            box.SetUpCanvas();
            box.Make(template, textBox);
            Instance = box;
            CoopLog.Info("Made the chat box from the game's HUD text and text box.");
            CoopChat.LogChatKey();
            box.LogWhatsUnder(hud);
            return true;
        }

        private void ScaleLikeHud()
        {
            // Only a root canvas has its own scaler to keep in step. A nested canvas already takes
            // its parent's scaling.
            if (!canvas.isRootCanvas || hudCanvas == null) return;
            var h = hudCanvas.GetComponent<CanvasScaler>();
            var mine = GetComponent<CanvasScaler>();
            if (h == null || mine == null) return;
            // The values are written only when one differs, so the scaler is not marked dirty
            // every frame.
            if (mine.scaleFactor != h.scaleFactor || mine.uiScaleMode != h.uiScaleMode
                || mine.referenceResolution != h.referenceResolution
                || mine.matchWidthOrHeight != h.matchWidthOrHeight)
            {
                mine.uiScaleMode = h.uiScaleMode;
                mine.referenceResolution = h.referenceResolution;
                mine.screenMatchMode = h.screenMatchMode;
                mine.matchWidthOrHeight = h.matchWidthOrHeight;
                mine.scaleFactor = h.scaleFactor;
            }
        }

        private void SetUpCanvas()
        {
            var me = (RectTransform)transform;
            if (canvas.isRootCanvas)
            {
                // like the HUD: fills the screen and scales with it
                canvas.renderMode = hudCanvas.renderMode;
                canvas.worldCamera = hudCanvas.worldCamera;
                canvas.planeDistance = hudCanvas.planeDistance;
                canvas.pixelPerfect = hudCanvas.pixelPerfect;
                var scaler = hudCanvas.GetComponent<CanvasScaler>();
                if (scaler != null)
                {
                    var copy = gameObject.AddComponent<CanvasScaler>();
                    copy.uiScaleMode = scaler.uiScaleMode;
                    copy.referenceResolution = scaler.referenceResolution;
                    copy.screenMatchMode = scaler.screenMatchMode;
                    copy.matchWidthOrHeight = scaler.matchWidthOrHeight;
                    copy.scaleFactor = scaler.scaleFactor;
                    copy.referencePixelsPerUnit = scaler.referencePixelsPerUnit;
                    copy.physicalUnit = scaler.physicalUnit;
                    copy.fallbackScreenDPI = scaler.fallbackScreenDPI;
                    copy.defaultSpriteDPI = scaler.defaultSpriteDPI;
                }
            }
            else
            {
                // inside another canvas: take its space, with its scaling
                Stretch(me, 0f);
            }
            // on their layer, above the game's own panels
            canvas.overrideSorting = true;
            canvas.sortingLayerID = hudCanvas.sortingLayerID;
            canvas.sortingOrder = hudCanvas.sortingOrder + 1;
            CoopLog.Debug("Chat canvas: " + (canvas.isRootCanvas ? "its own" : "inside the game's")
                          + ", " + canvas.renderMode + ", sorted " + canvas.sortingOrder + ".");
        }

        private void Make(TextMeshProUGUI template, TMP_InputField input)
        {
            // the name tags that float above the players, filled in LateUpdate
            var tagsGo = NewChild("GK2Coop name tags", transform, typeof(CanvasGroup));
            tagsRoot = (RectTransform)tagsGo.transform;
            Stretch(tagsRoot, 0f);
            var tagsGroup = tagsGo.GetComponent<CanvasGroup>();
            // Name tags never take clicks, so they cannot block the game's UI under them.
            tagsGroup.blocksRaycasts = false;
            tagsGroup.interactable = false;

            // the box at the bottom-left of the screen: history on top, the typing line at the bottom
            var boxGo = NewChild("GK2Coop chat box", transform, typeof(CanvasGroup));
            box = (RectTransform)boxGo.transform;
            box.anchorMin = box.anchorMax = Vector2.zero;
            box.pivot = Vector2.zero;
            box.anchoredPosition = new Vector2(Margin, Margin);
            box.sizeDelta = new Vector2(Width, HistoryHeight + InputHeight + 10f);
            group = boxGo.GetComponent<CanvasGroup>();
            group.alpha = 0f;
            group.blocksRaycasts = false;
            // The box's fade ignores any CanvasGroup above it, so the game's own HUD fades do not
            // hide the chat.
            group.ignoreParentGroups = true;

            var backingGo = NewChild("backing", box, typeof(Image), typeof(CanvasGroup));
            Stretch((RectTransform)backingGo.transform, 0f);
            backingGo.GetComponent<Image>().color = new Color(0.07f, 0.06f, 0.05f, 0.62f);
            backing = backingGo.GetComponent<CanvasGroup>();
            backing.alpha = 0f;

            var window = NewChild("history", box, typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            var area = (RectTransform)window.transform;
            area.anchorMin = Vector2.zero;
            area.anchorMax = Vector2.one;
            // The history sits above the typing line: its bottom edge leaves InputHeight plus 8
            // units for the field.
            area.offsetMin = new Vector2(6f, InputHeight + 8f);
            area.offsetMax = new Vector2(-6f, -4f);
            window.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

            var linesGo = NewChild("lines", area, typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content = (RectTransform)linesGo.transform;
            content.anchorMin = Vector2.zero;
            // The content is anchored to the bottom and grows upward through the
            // ContentSizeFitter, so new lines appear at the bottom.
            content.anchorMax = new Vector2(1f, 0f);
            content.pivot = new Vector2(0.5f, 0f);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;
            var layout = linesGo.GetComponent<VerticalLayoutGroup>();
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.spacing = 1f;
            layout.padding = new RectOffset(4, 4, 2, 2);
            layout.childAlignment = TextAnchor.LowerLeft;
            linesGo.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll = window.GetComponent<ScrollRect>();
            scroll.viewport = area;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = 18f;
            // The history snaps to each new line only while the view is at (or within 1% of) the
            // bottom. Scrolling up stops the snapping until the box resets it.
            scroll.onValueChanged.AddListener(_ => snapToEnd = scroll.verticalNormalizedPosition <= 0.01f);
            // Smooth scrolling is optional. If it fails, the ScrollRect still scrolls on its own.
            try
            {
                // the game's own smooth mouse wheel scrolling
                SmoothMouseWheelScroll.Ensure(scroll, 18f);
            }
            catch (Exception e)
            {
                CoopLog.Debug("The chat's smooth scrolling couldn't be set up: " + e.Message);
            }

            // a line of its own, copied from the HUD's: its colour, font and size
            var lineGo = UnityEngine.Object.Instantiate(template.gameObject, transform, false);
            lineGo.name = "GK2Coop chat line template";
            // The template is kept inactive and outside the history, so it is never shown or laid
            // out. Lines and name tags are copies of it.
            lineGo.SetActive(false);
            lineTemplate = lineGo.GetComponent<TextMeshProUGUI>();
            Lang.UseLanguageFont(lineTemplate);
            PrepareText(lineTemplate);

            // and the typing line: a copy of the bug report text box, without its gamepad navigation
            var fieldGo = UnityEngine.Object.Instantiate(input.gameObject, box, false);
            fieldGo.name = "GK2Coop chat input";
            // The copied field's gamepad navigation is removed so that the game's navigation does
            // not move focus out of the chat.
            foreach (var child in fieldGo.GetComponentsInChildren<GamepadNavigationItem>(true))
                UnityEngine.Object.DestroyImmediate(child);
            foreach (var text in fieldGo.GetComponentsInChildren<LocalizedLabel>(true))
                text.IgnoreLocalize = true; // this box's texts are set by the mod
            var copyLayout = fieldGo.GetComponent<LayoutElement>();
            if (copyLayout != null)
                copyLayout.ignoreLayout = true;
            var rect = (RectTransform)fieldGo.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.offsetMin = new Vector2(4f, 4f);
            rect.offsetMax = new Vector2(-4f, 4f + InputHeight);
            field = fieldGo.GetComponent<TMP_InputField>();
            // The listeners copied from the bug report box are cleared so that typing or
            // submitting here never triggers that window's handlers.
            field.onValueChanged.RemoveAllListeners();
            field.onSubmit.RemoveAllListeners();
            field.onEndEdit.RemoveAllListeners();
            field.onSelect.RemoveAllListeners();
            field.onDeselect.RemoveAllListeners();
            field.characterLimit = 120;
            field.lineType = TMP_InputField.LineType.SingleLine;
            // Rich text is off in the field, so typed tags show as plain characters.
            field.richText = false;
            field.restoreOriginalTextOnEscape = false;            // esc here closes the box
            // A tab is turned into '\0', which the field drops, so a tab is never inserted into
            // the text.
            field.onValidateInput = (text, index, added) => added == '\t' ? '\0' : added;
            if (field.textComponent != null)
                field.textComponent.richText = false;

            if (field.placeholder is TMP_Text placeholder)
                placeholder.text = Lang.T("Say something...");
            field.text = "";
            field.onSubmit.AddListener(OnSubmit);
            fieldGo.SetActive(false);
        }

        /// <summary>A game object on some rect, with the components it needs.</summary>
        private static GameObject NewChild(string name, Transform parent, params Type[] components)
        {
            // The RectTransform is created with the object, before any other component, so UI
            // components attach to a rect rather than a plain Transform.
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray())
            {
                layer = parent.gameObject.layer
            };
            go.transform.SetParent(parent, false);
            return go;
        }

        private static void Stretch(RectTransform rect, float inset)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
        }

        /// <summary>
        /// Strips a copied HUD text down to the text itself: its children and every other component go.
        /// </summary>
        private static void PrepareText(TextMeshProUGUI text)
        {
            // Children are removed from last to first, because DestroyImmediate reorders indices
            // as it goes.
            for (int i = text.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(text.transform.GetChild(i).gameObject);
            foreach (var c in text.GetComponents<Component>())
                if (!(c is RectTransform) && !(c is CanvasRenderer) && !(c is TextMeshProUGUI))
                    try { UnityEngine.Object.DestroyImmediate(c); } catch (Exception e) { CoopLog.Debug("Couldn't take " + c.GetType().Name + " off the chat's text: " + e.Message); }
            // empty, with rich text on (for the line colours) and wrapping lines
            text.richText = true;
            text.raycastTarget = false;
            text.enableAutoSizing = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.color = new Color(0.93f, 0.9f, 0.84f, 1f);
            text.text = "";
        }

        /// <summary>
        /// Shared between WorldRect and ScreenRectOf to avoid allocating on every call. This holds
        /// only because both run on the main thread.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        /// <summary>Which of the HUD's texts are overlapping the chat box.</summary>
        private void LogWhatsUnder(Component hud)
        {
            try
            {
                // Layout is forced first so the box's corners are measured at their final
                // positions.
                Canvas.ForceUpdateCanvases();
                var ours = WorldRect(box);
                var under = hud.GetComponentsInChildren<Graphic>(false)
                    .Where(g => g != null && g.enabled && g.gameObject.activeInHierarchy && WorldRect(g.rectTransform).Overlaps(ours))
                    .Select(g => g.gameObject.name).Distinct().Take(12).ToList();
                CoopLog.Info(under.Count == 0
                    ? "Chat box: none of " + hud.name + " is under it."
                    : "Chat box: " + hud.name + " has " + string.Join(", ", under) + " under it.");
            }
            catch (Exception e) { CoopLog.Debug("Checking the HUD under the chat box failed: " + e.Message); }
        }

        private static Rect WorldRect(RectTransform rect)
        {
            rect.GetWorldCorners(corners);
            return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
        }

        /// <summary>
        /// An overlay canvas uses screen coordinates directly, so the null camera here is required
        /// for the rect checks.
        /// </summary>
        private Camera EventCamera => canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera : null;

        private void Update()
        {
            // the keys go back one frame after typing ended (so the closing key doesn't reach the game)
            if (releaseInputFrame >= 0 && Time.frameCount >= releaseInputFrame)
            {
                releaseInputFrame = -1;
                SessionTools.SetChatTyping(false);
            }
            FitToScreen();
            // a root canvas that isn't an overlay needs the HUD's camera for the mouse to find the box
            if (canvas.isRootCanvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay && canvas.worldCamera == null
                && hudCanvas != null)
                canvas.worldCamera = hudCanvas.worldCamera;
            ScaleLikeHud(); // follow the HUD's scaling when it changes
            // When chat is unavailable, the box is hidden and closed and the tags are hidden, but
            // nothing is destroyed, so it comes back as it was.
            if (forMenu ? !CoopChat.MenuAvailable : !CoopChat.Available)
            {
                if (open) Close();
                group.alpha = 0f;
                group.blocksRaycasts = false;
                foreach (var t in tags.Values)
                    if (t != null) t.gameObject.SetActive(false);
                return;
            }

            SyncLines();
            if (open)
                TickOpen();
            else if (forMenu)
                TickMenuClosed();
            else if (Time.frameCount != closedFrame && CanOpen())
            {
                if (KeyPressed())
                    Open();
                else if (GamepadPressed())
                {
                    Open();
                    OpenSteamKeyboard(); // with the gamepad, typing goes through Steam's keyboard
                }
            }
            UpdateFade();
        }

        /// <summary>The players' name tags, once everything else has moved this frame (so they follow them without lagging).</summary>
        private void LateUpdate()
        {
            // Name tags run in LateUpdate, after the players move, so they do not trail their
            // owners by one frame.
            if (!forMenu && CoopChat.Available) // the main menu box has no place in the world to float them
                UpdateNameTags();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (open || releaseInputFrame >= 0)
            {
                if (open) CoopChat.SetLocalTyping(false);
                // If the box is destroyed while it is open or still waiting to give the keys back,
                // the keys are given back at once, because there will be no next Update to do it.
                SessionTools.SetChatTyping(false); // the box is gone, so the keys go back now
            }
        }

        /// <summary>Whether the configured gamepad combination went down this frame.</summary>
        private static bool GamepadPressed()
        {
            var entry = Plugin.ChatGamepadButtons.Value ?? "";
            // The setting is parsed again only when its text changes. Unknown names are warned
            // about and dropped, and an empty or all-invalid entry disables the combination.
            if (entry != gamepadSetting)
            {
                gamepadSetting = entry;
                var all = new List<KeyCode>();
                foreach (var part in entry.Split('+'))
                {
                    var name = part.Trim();
                    if (Enum.TryParse<KeyCode>(name, true, out var code) && code != KeyCode.None)
                        all.Add(code);
                    else if (name.Length > 0)
                        CoopLog.Warn("Chat/GamepadButtons: '" + name + "' isn't a button name Unity knows (like JoystickButton8).");
                }
                gamepadButtons = all.ToArray();
            }
            if (gamepadButtons.Length == 0) return false;
            var down = false;
            foreach (var code in gamepadButtons)
            {
                // Every button in the combination must be held, and at least one of them must have
                // gone down this frame. Holding the combination therefore fires once, not every
                // frame.
                if (!Input.GetKey(code)) return false;
                down |= Input.GetKeyDown(code);
            }
            return down;
        }

        private static string gamepadSetting;
        private static KeyCode[] gamepadButtons = new KeyCode[0];

        private static bool KeyPressed()
        {
            var chosen = Plugin.ChatKey.Value;
            // When the chosen key is Return, the keypad's Enter counts as the same key.
            return Input.GetKeyDown(chosen) || (chosen == KeyCode.Return && Input.GetKeyDown(KeyCode.KeypadEnter));
        }

        /// <summary>
        /// The menu's box, shut: its field is shown while typing is possible, and clicking on the box,
        /// focusing its field or pressing the gamepad combination opens it.
        /// </summary>
        private void TickMenuClosed()
        {
            var canType = CoopChat.MenuCanType;
            if (field.gameObject.activeSelf != canType)
                field.gameObject.SetActive(canType);
            // Nothing opens the menu's box while a mod menu is up or on the frame it was closed.
            if (!canType || Time.frameCount == closedFrame || CoopRunner.AnyMenuShown) return;
            // not while another text box has the keyboard
            var focus = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            var theirs = focus != null && focus != field.gameObject ? focus.GetComponent<TMP_InputField>() : null;
            if (theirs != null && theirs.isFocused) return;
            var clicked = Input.GetMouseButtonDown(0) && RectTransformUtility.RectangleContainsScreenPoint(box, Input.mousePosition, EventCamera);
            if (clicked || field.isFocused) Open();
            else if (GamepadPressed()) { Open(); OpenSteamKeyboard(); }
        }

        private static bool CanOpen()
        {
            // A focused TMP field elsewhere means the keys belong to it, so the chat key is left
            // for that field.
            if (LazyWindowsStackController.HasAnyModalWindowOpened || CoopRunner.AnyMenuShown || StorySync.AnswerMenuOpen) return false;
            var focused = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            var inputField = focused != null ? focused.GetComponent<TMP_InputField>() : null;
            return inputField == null || !inputField.isFocused;
        }

        private void Open()
        {
            open = true;
            openedFrame = Time.frameCount;
            keyReleased = false;
            refocuses = 0;
            recall = -1;
            // Any pending release from a close earlier in this frame is cancelled, so typing stays
            // on.
            releaseInputFrame = -1; // typing is on, no matter what a close just before asked for
            // so the game's keys stay out of it while the text is typed
            SessionTools.SetChatTyping(true);
            group.interactable = true;
            group.blocksRaycasts = true;
            field.gameObject.SetActive(true);
            field.text = "";
            Focus();
            CoopChat.SetLocalTyping(true);
            snapToEnd = true;
            ScrollToEnd();
        }

        private void OpenSteamKeyboard()
        {
            viaGamepad = true;
            // The gamepad button that opened the box is not the chat key, so the wait for the
            // opening key to go up is skipped.
            keyReleased = true; // the button that opened it must not send or close it
            var how = SteamKeyboard.Show(ScreenRectOf(field.GetComponent<RectTransform>()), text =>
            {
                // The callback can arrive after the box was already closed by Escape or a click.
                // Ignoring it then keeps a late answer from being sent.
                if (!open) return; // the keyboard only ever answers while the box is open
                // A null result means the keyboard was dismissed without text.
                if (text == null)
                    Close();
                else
                {
                    field.text = text;
                    OnSubmit(text);
                }
            });
            CoopLog.Debug("Chat opened with the gamepad; Steam's keyboard: " + how + ".");
        }

        private bool viaGamepad; // the box opened with the gamepad, and Steam's keyboard is up for it

        /// <summary>The box's rectangle in screen pixels, measured from the top of the screen.</summary>
        private Rect ScreenRectOf(RectTransform rect)
        {
            // Without a rect, this falls back to the top third of the screen.
            if (rect == null) return new Rect(0, 0, Screen.width, Screen.height / 3f);
            rect.GetWorldCorners(corners);
            var cam = EventCamera;
            var min = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            var max = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
            // Rect's y is flipped to count from the top of the screen. For a field spanning y 20
            // to 44 on a 1080-high screen, the result spans 1036 to 1060.
            return Rect.MinMaxRect(min.x, Screen.height - max.y, max.x, Screen.height - min.y);
        }

        /// <summary>
        /// Puts the keyboard focus on the field — as its selected object and a live caret — so typed keys
        /// go to the field instead of the game.
        /// </summary>
        private void Focus()
        {
            // The field is selected before being activated, because an activated field that is not
            // the selected object can lose its caret right away.
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != field.gameObject)
                EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.ActivateInputField();
        }

        private static bool KeyHeld()
        {
            var chosen = Plugin.ChatKey.Value;
            return Input.GetKey(chosen) || (chosen == KeyCode.Return && Input.GetKey(KeyCode.KeypadEnter));
        }

        private void Close()
        {
            open = false;
            if (viaGamepad) // the keyboard the gamepad opened for the box
            {
                viaGamepad = false;
                SteamKeyboard.Hide();
            }
            // The frame is recorded so that Update and TickMenuClosed skip opening checks for the
            // rest of this frame, and the same key press that closed the box cannot open it again.
            closedFrame = Time.frameCount; // the closing key must not reopen it in the same frame
            CoopChat.SetLocalTyping(false);
            if (field != null)
            {
                field.DeactivateInputField();
                // The field is emptied on close, so every opening starts with an empty field.
                field.text = ""; // an open field always begins empty
                if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == field.gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
                field.gameObject.SetActive(false);
            }
            // The keys are handed back one frame later, in Update, because the key that closed the
            // box may still be down this frame and would otherwise reach the game. Open clears
            // this, so a close followed by a reopen in the same frame leaves typing on.
            releaseInputFrame = Time.frameCount + 1; // not this frame (its closing key might still be down), next one
        }

        private void TickOpen()
        {
            // JoystickButton1 cancels only while Steam's keyboard is not full screen. When it is
            // full screen, the keyboard's own callback closes the box with a null result.
            if (Input.GetKeyDown(KeyCode.Escape) || (viaGamepad && !SteamKeyboard.FullScreen && Input.GetKeyDown(KeyCode.JoystickButton1)))
            {
                Close();
                return;
            }
            // wait for the opening key to go up, so it doesn't send right away
            if (!keyReleased && !KeyHeld())
                keyReleased = true;
            // a click outside the box closes it
            if ((Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
                && !RectTransformUtility.RectangleContainsScreenPoint(box, Input.mousePosition, EventCamera))
            {
                Close();
                return;
            }
            if (!field.isFocused)
            {
                // the chat key sends what's in the field, once the key that opened it has come up
                if (keyReleased && KeyPressed())
                {
                    OnSubmit(field.text);
                    return;
                }
                // For the first frame after opening, focus is left to settle. After that, the
                // field is re-focused on every frame it does not hold the keyboard.
                if (Time.frameCount > openedFrame + 1)
                {
                    // This logs only once, on the 31st re-focus, so a field that keeps losing
                    // focus leaves one line in the log and not one per frame.
                    if (refocuses++ == SentMax)
                    {
                        var thief = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                        CoopLog.Info("The chat's text box keeps losing the keyboard (to "
                                     + (thief != null ? thief.name : "nothing") + ").");
                    }
                    Focus();
                }
            }
            if (Input.GetKeyDown(KeyCode.UpArrow)) Recall(1);
            else if (Input.GetKeyDown(KeyCode.DownArrow)) Recall(-1);
            if (Input.GetKeyDown(KeyCode.PageUp)) Page(1);
            else if (Input.GetKeyDown(KeyCode.PageDown)) Page(-1);
        }

        private void OnSubmit(string text)
        {
            if (!open) return;
            // submitting while the key that opened it still holds would send at once; the box keeps the
            // keyboard and what was being typed
            if (!keyReleased) { Focus(); return; }
            var chat = text?.Trim();
            // The box closes before the empty check, so submitting blank or whitespace-only text
            // still closes it without sending anything.
            Close();  // submitting always closes it
            if (string.IsNullOrEmpty(chat)) return;
            // the most recent of them again, not a line added twice; and the front one goes once it's full
            sent.Remove(chat);
            sent.Add(chat);
            if (sent.Count > SentMax) sent.RemoveAt(0);
            SessionTools.Say(chat);
        }

        /// <summary>UpArrow reaches further back; stepping past the newest of them gives the field back.</summary>
        private void Recall(int step)
        {
            if (sent.Count == 0) return;
            // The recall index runs from -1 (an empty field) to Count-1 (the oldest line). With 3
            // lines, pressing UpArrow four times stops at 2, and pressing DownArrow from 0 gives
            // -1 and an empty field.
            recall = Mathf.Clamp(recall + step, -1, sent.Count - 1);
            field.text = recall < 0 ? "" : sent[sent.Count - 1 - recall];
            // Both the caret and the string position are moved to the end, so typing continues
            // after the recalled text rather than before it.
            field.caretPosition = field.text.Length;
            field.stringPosition = field.text.Length;
        }

        private void Page(int direction)
        {
            var extra = content.rect.height - scroll.viewport.rect.height;
            // When the content fits inside the viewport there is nothing to scroll, and dividing
            // by extra would give infinity or a negative value.
            if (extra <= 0f) return;
            // The step is a fraction of the scrollable range, equal to 90% of one viewport. For
            // example, with content 400 high and a viewport of 100, extra is 300 and the step is
            // 100/300×0.9 = 0.3.
            var step = scroll.viewport.rect.height / extra * 0.9f;
            scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + direction * step);
        }

        private void ScrollToEnd()
        {
            Canvas.ForceUpdateCanvases();
            scroll.verticalNormalizedPosition = 0f;
        }

        private void SyncLines()
        {
            // The lines are rebuilt only when CoopChat's version changes. Starting at -1 forces
            // the first sync.
            if (shownVersion == CoopChat.Version) return;
            shownVersion = CoopChat.Version;

            var lines = CoopChat.Lines;
            // Labels are reused by index: missing ones are added and extra ones are removed from
            // the end. Only text that changed is written.
            while (labels.Count < lines.Count)
            {
                var lineGo = UnityEngine.Object.Instantiate(lineTemplate.gameObject, content, false);
                lineGo.name = "GK2Coop chat line";
                lineGo.SetActive(true);
                labels.Add(lineGo.GetComponent<TextMeshProUGUI>());
            }
            while (labels.Count > lines.Count)
            {
                var last = labels[labels.Count - 1];
                labels.RemoveAt(labels.Count - 1);
                if (last != null) Destroy(last.gameObject);
            }
            for (var i = 0; i < lines.Count; i++)
            {
                var shown = Format(lines[i]);
                if (labels[i] != null && labels[i].text != shown)
                    labels[i].text = shown;
            }
            // A closed box always shows the latest line. An open one follows only while it is
            // snapped to the end.
            if (snapToEnd || !open) ScrollToEnd();
        }

        private static string Format(ChatLine line)
        {
            switch (line.Kind)
            {
                case ChatKind.Player:
                    return "<color=#" + NameColor(line.From) + ">" + line.Speaker + "</color>: " + line.Text;
                case ChatKind.Story:
                    return "<color=#" + StorySpeakerColor + ">" + line.Speaker + "</color>: "
                           + "<color=#" + StoryTextColor + ">" + line.Text + "</color>";
                case ChatKind.Choice: // who chose which answer in the story
                    // The translated text is split at {0} and {1}, so the speaker and the answer
                    // get their own colours while the rest stays in the system colour.
                    return "<color=#" + SystemColor + ">" + Lang.T("{0} chose \"{1}\"")
                        .Replace("{0}", "</color><color=#" + StorySpeakerColor + ">" + line.Speaker + "</color><color=#" + SystemColor + ">")
                        .Replace("{1}", "</color><color=#" + StoryTextColor + ">" + line.Text + "</color><color=#" + SystemColor + ">") + "</color>";
                default:
                    return "<color=#" + SystemColor + ">" + line.Text + "</color>";
            }
        }

        private static string NameColor(ulong clientId) =>
            clientId == 0 ? HostColor : PlayerColors[(int)(clientId % (ulong)PlayerColors.Length)];

        /// <summary>
        /// Keeps the box the same share of the screen, re-measured whenever the canvas's size changes.
        /// </summary>
        private void FitToScreen()
        {
            if (box == null) return;
            var view = ((RectTransform)transform).rect.size;
            // The box is re-measured only when the canvas's size changes by more than half a unit,
            // and never while the canvas has no size.
            if (view.x < 1f || view.y < 1f || (view - fittedTo).sqrMagnitude < 0.25f) return;
            fittedTo = view;
            // The width is 30% of the screen, kept between MinWidth and Width. On a screen
            // narrower than MinWidth plus the margins, the lower bound shrinks to fit. For
            // example, 1000 wide gives 300; 400 wide gives 170.
            var width = Mathf.Clamp(view.x * WidthShare, Mathf.Min(MinWidth, view.x - 2 * Margin), Width);
            // The height follows the same rule: 22% of the screen, between 74 and 162 units. For
            // example, 500 high gives 110.
            var height = Mathf.Clamp(view.y * HeightShare, Mathf.Min(MinHistory + 34f, view.y - 2 * Margin), HistoryHeight + InputHeight + 10f);
            // The margin is 2% of the height, between 4 and Margin. For example, 500 high gives
            // 10.
            var margin = Mathf.Min(Margin, Mathf.Max(4f, view.y * 0.02f));
            box.sizeDelta = new Vector2(width, height);
            box.anchoredPosition = new Vector2(margin, margin);
            CoopLog.Debug($"Chat box: {width:0}x{height:0} on a {view.x:0}x{view.y:0} screen (its units).");
        }

        private void UpdateFade()
        {
            var hasLines = CoopChat.Lines.Count > 0;
            var onTitle = forMenu && CoopChat.MenuCanType;
            // Hovering with a visible cursor over a box that has something to show brings it fully
            // in. In the game this does not happen while a modal window is open.
            var shown = (hasLines || onTitle) && Cursor.visible
                        && (forMenu || !LazyWindowsStackController.HasAnyModalWindowOpened)
                        && RectTransformUtility.RectangleContainsScreenPoint(box, Input.mousePosition, EventCamera);

            var fadeAfter = Plugin.ChatFadeAfter.Value;
            // A fade time of zero or less keeps lines visible forever.
            var recent = fadeAfter <= 0f || Time.unscaledTime - CoopChat.LastLineAt < fadeAfter;
            // Open or hovered gives full opacity. With no lines it is hidden. Recent lines are
            // shown fully, older ones faintly or not at all, depending on the setting.
            var target = open || shown
                ? 1f
                : !hasLines ? 0f
                : recent ? 1f
                : Plugin.ChatWhenFaded.Value == ChatFaded.Faint ? FaintAlpha : 0f;
            if (onTitle)
                target = Mathf.Max(target, FaintAlpha); // the title screen's box isn't gone with the last line

            var step = Time.unscaledDeltaTime * FadeSpeed;
            group.alpha = Mathf.MoveTowards(group.alpha, target, step);
            // The backing fades twice as fast as the box, and shows only while the box is open or
            // hovered.
            backing.alpha = Mathf.MoveTowards(backing.alpha, open || shown ? 1f : 0f, step * 2f);
            group.blocksRaycasts = open || shown;
            group.interactable = open;

            // closed, nothing to go over, and scrolled back up: the next open reads down from the last line
            if (!open && !shown && !snapToEnd)
            {
                snapToEnd = true;
                ScrollToEnd();
            }
        }

        /// <summary>
        /// A name over the head of each other player, placed from their position on screen.
        /// </summary>
        private void UpdateNameTags()
        {
            var hidden = PlayerSync.NameTagsHidden;
            var seen = new HashSet<ulong>();

            foreach (var remote in PlayerSync.Remotes)
            {
                seen.Add(remote.ClientId);
                if (!tags.TryGetValue(remote.ClientId, out var tag) || tag == null)
                {
                    tag = MakeNameTag();
                    tags[remote.ClientId] = tag;
                }

                // above where the player's lines rise from (the bubble point), when there is one
                var show = !hidden && remote.IsSpawned && remote.Visible;
                var screen = Vector3.zero;
                if (show)
                {
                    var at = remote.Controller != null ? remote.Controller.BubblePoint : null;
                    screen = CameraSystem.WorldToScreenPoint(at != null ? at.position : remote.Body.transform.position + Vector3.up * 2f);
                    // Points behind the camera have a negative z, and their x and y would place
                    // the tag wrongly.
                    show = screen.z > 0f; // not behind us
                }
                if (tag.gameObject.activeSelf != show) tag.gameObject.SetActive(show);
                if (show)
                {
                    // Look-alike angle brackets replace < and > so a player's name cannot inject
                    // rich-text tags.
                    var text = remote.Label.Replace("<", "‹").Replace(">", "›"); // never run as markup
                    if (tag.text != text) tag.text = text;
                    if (RectTransformUtility.ScreenPointToLocalPointInRectangle(tagsRoot, screen, EventCamera, out var local))
                        tag.rectTransform.anchoredPosition = local + new Vector2(0f, 12f);
                }
            }

            // Tags of players who are no longer remote are destroyed. The keys are copied to a
            // list first because the dictionary changes inside the loop.
            foreach (var left in tags.Keys.Where(id => !seen.Contains(id)).ToList())
            {
                if (tags[left] != null) Destroy(tags[left].gameObject);
                tags.Remove(left);
            }
        }

        private TextMeshProUGUI MakeNameTag()
        {
            var go = UnityEngine.Object.Instantiate(lineTemplate.gameObject, tagsRoot, false);
            go.name = "GK2Coop name tag";
            var tag = go.GetComponent<TextMeshProUGUI>();
            tag.alignment = TextAlignmentOptions.Bottom;
            tag.textWrappingMode = TextWrappingModes.NoWrap;
            tag.color = NameTagColor;
            var rect = tag.rectTransform;
            // anchored at the canvas's middle, so nothing set on the template's rect rides along
            var middle = new Vector2(0.5f, 0.5f);
            rect.anchorMin = rect.anchorMax = middle;
            // The pivot sits at the bottom centre, so the text rises from the point 12 units above
            // the head.
            rect.pivot = new Vector2(0.5f, 0f);
            rect.sizeDelta = new Vector2(240f, 30f);
            go.SetActive(false);
            return tag;
        }

        private readonly List<TextMeshProUGUI> labels = new List<TextMeshProUGUI>();
        private int shownVersion = -1;
        private bool snapToEnd = true;
        private int closedFrame = -1;
        private int releaseInputFrame = -1;

        // recalled with the arrow keys while it's open
        private readonly List<string> sent = new List<string>();
        private int recall = -1; // -1 = nothing recalled

        /// <summary>Name tags that float above the players.</summary>
        private readonly Dictionary<ulong, TextMeshProUGUI> tags = new Dictionary<ulong, TextMeshProUGUI>();
    }
}
