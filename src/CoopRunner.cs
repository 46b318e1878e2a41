/*
 * Runs the co-op session's per-frame ticks and draws its IMGUI overlay: name tags, the story
 * panel, short notices and a window whose contents follow the session's role. Notices go through
 * static helpers that pick a route in turn: the co-op chat when it is available, then the game's
 * own notification feed when a world is loaded, then the overlay toasts list. Update ticks the
 * session, restores the borrowed notification canvas group once its time is up, and keeps the
 * cursor free while a panel needs it. OnGUI handles the F8 and settings keys and draws the window.
 * Awake sets the shared Instance, which the static menu helpers need before they can reach the
 * window. Styles are built on the first OnGUI call.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace GK2Coop
{
    internal class CoopRunner : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. ShowWindow, CloseMenus and AnyMenuShown check it for null, so until Awake
        /// has run they only deal with CoopWindow.
        /// </summary>
        public static CoopRunner Instance { get; private set; }

        // Short messages near the top of the screen, useful whether or
        // not the window is open.
        private static readonly List<(string Text, float Until)> toasts = new List<(string, float)>();
        /// <summary>
        /// Unscaled time until which the notification panel keeps its borrowed canvas group; -1
        /// means nothing is pending. TickNotificationVisibility restores the group once this time
        /// has passed.
        /// </summary>
        private static float keepNotificationsUntil = -1f;

        /// <summary>
        /// Empty text is dropped before anything else. When the chat can take the text, it becomes
        /// a chat system line and seconds is not used. Otherwise Feed gets it, and Feed may still
        /// hand it to the game's feed rather than the overlay.
        /// </summary>
        public static void Toast(string text, float seconds = 5f)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            text = Lang.T(text);
            // Chat comes first, whether it is usable in a world or only in the menu.
            if (CoopChat.Available || CoopChat.MenuAvailable)
            {
                CoopChat.AddSystem(text);
                return;
            }
            Feed(text, seconds);
        }

        // Plugin notices (caught errors, problems talking to the host)
        // go to the game's own notification feed when a world is loaded,
        // so they read like the rest of the game and rely on its timing
        // and cleanup; the overlay is the fallback elsewhere.
        public static void Feed(string text, float seconds = 5f)
        {
            text = Lang.T(text);
            // The empty check runs after translation. When GameNotice returns true, the game's
            // feed has taken the text, or already shows the same line, so no overlay toast is
            // added.
            if (string.IsNullOrEmpty(text) || GameNotice(text))
            {
                return;
            }
            // The expiry uses unscaled time, so toasts still run out while the game is paused with
            // a time scale of zero.
            toasts.Add((text, Time.unscaledTime + seconds));
            // The list holds at most four toasts. A fifth one pushes out the oldest at index 0, so
            // the newest four stay on screen.
            if (toasts.Count > 4)
            {
                toasts.RemoveAt(0);
            }
        }

        /// <summary>
        /// Returns true when the game's feed handled the text, either by showing it now or because
        /// an identical simple notice is already on it. Returns false to tell the caller to fall
        /// back. It needs a loaded save, a player controller and an active feed object. Any
        /// exception is logged at debug level and treated as false, so the notice still reaches the
        /// overlay.
        /// </summary>
        private static bool GameNotice(string text)
        {
            try
            {
                if (MainGame.Instance?.GameSave == null || MainGame.PlayerController == null)
                {
                    return false;
                }
                var feed = LazyBearTechnology.LazySingleton<UINotificator>.Instance;
                // A feed that is inactive in the hierarchy would accept the notice but not show
                // it, so the overlay is used instead.
                if (feed == null || !feed.gameObject.activeInHierarchy)
                {
                    return false;
                }
                // Repeats of the same notice (two ingredients spoiling at
                // once, say) fold into one.
                foreach (var shown in feed.DisplayingItems)
                {
                    // Only UISimpleTextNotification entries are compared, and only by exact text
                    // after translation.
                    if (shown is UISimpleTextNotification simple && simple.Text == text)
                    {
                        return true;
                    }
                }
                feed.ShowSimpleTextNotification(text);
                return true;
            }
            catch (System.Exception ex)
            {
                CoopLog.Debug("The game's notification feed couldn't show '" + text + "': " + ex.Message);
                return false;
            }
        }

        // Story notices ("players connected", asking who's around for a
        // talk, errors a player should see). Goes to the chat when it's
        // available, otherwise to the game's own feed with its look,
        // sound and timing; where there's no feed it falls back to the
        // overlay toasts.
        public static void Notify(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            text = Lang.T(text);
            if (CoopChat.Available || CoopChat.MenuAvailable)
            {
                CoopChat.AddSystem(text);
                return;
            }
            // If the feed refuses, Toast runs its chat check again, which fails, and then Feed,
            // which tries the feed once more before adding an overlay toast.
            if (!GameNotice(text))
            {
                Toast(text, 5f);
                return;
            }
            // This also runs when the notice was folded into an identical one already on the feed,
            // so the existing line becomes visible too.
            KeepNotificationsVisible(6f);
        }

        // The game hides the whole notification panel on its pause and
        // cutscene canvas groups, so a notice raised over one of those
        // screens sits invisible on its feed until the screen closes.
        // This borrows the panel's own visibility toggle for a few
        // seconds: the group is ignored so the pause's alpha of zero
        // doesn't travel with it, and once the time is up it is put
        // back to what this mod found (or removed, if it added it).
        private static CanvasGroup notificationGroup;
        /// <summary>
        /// True when this mod created the CanvasGroup itself. Cleanup then destroys the group
        /// instead of restoring its settings.
        /// </summary>
        private static bool notificationGroupAdded;
        /// <summary>
        /// The group's original ignoreParentGroups value, written back by
        /// TickNotificationVisibility.
        /// </summary>
        private static bool notificationGroupIgnored;

        /// <summary>
        /// The first call captures the group and its original setting. Later calls made while the
        /// group is still held only push the deadline forward, so the saved original is never
        /// overwritten with the mod's own true. For example, calls at t=10 and t=13 with 6 seconds
        /// restore the group at t=19.
        /// </summary>
        private static void KeepNotificationsVisible(float seconds)
        {
            try
            {
                var feed = LazyBearTechnology.LazySingleton<UINotificator>.Instance;
                if (feed == null)
                {
                    return;
                }
                if (notificationGroup == null)
                {
                    notificationGroup = feed.GetComponent<CanvasGroup>();
                    notificationGroupAdded = notificationGroup == null;
                    if (notificationGroupAdded)
                    {
                        notificationGroup = feed.gameObject.AddComponent<CanvasGroup>();
                    }
                    notificationGroupIgnored = notificationGroup.ignoreParentGroups;
                    // With ignoreParentGroups set, Unity stops this group from inheriting alpha
                    // and interactable from parent groups, so a parent's alpha of zero no longer
                    // hides the feed.
                    notificationGroup.ignoreParentGroups = true;
                }
                keepNotificationsUntil = Time.unscaledTime + seconds;
            }
            catch (System.Exception ex)
            {
                CoopLog.Debug("Keeping the game's notifications on screen failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Called from every Update. It does nothing until a group is held and the deadline has
        /// passed in unscaled time, so the countdown keeps running during pauses. Errors are
        /// swallowed and the fields are cleared either way, so the next KeepNotificationsVisible
        /// call captures the group's state fresh.
        /// </summary>
        private static void TickNotificationVisibility()
        {
            if (notificationGroup == null || Time.unscaledTime < keepNotificationsUntil)
            {
                return;
            }
            try
            {
                if (notificationGroupAdded)
                {
                    // Unity's Object.Destroy runs at the end of the frame, not at once.
                    Object.Destroy(notificationGroup);
                }
                else
                {
                    notificationGroup.ignoreParentGroups = notificationGroupIgnored;
                }
            }
            catch
            {
            }
            notificationGroup = null;
            keepNotificationsUntil = -1f;
        }

        // A thought bubble over the player, built from the game's own
        // speech bubble presets. Without a player or those presets it
        // falls back to a toast.
        private static readonly System.Reflection.FieldInfo BubbleInstanceField =
            AccessTools.Field(typeof(Bubble), "instance");
        /// <summary>
        /// Reads the Bubble's private preset list without reflection calls on each use. Think needs
        /// at least four entries, because it uses the preset at index 3.
        /// </summary>
        private static readonly AccessTools.FieldRef<Bubble, List<LazyBearTechnology.SpeechBubblePreset>> BubblePresetsField =
            AccessTools.FieldRefAccess<Bubble, List<LazyBearTechnology.SpeechBubblePreset>>("speechBubblePresets");

        private static string lastThought;
        /// <summary>
        /// The start value of -100 means the first thought is never treated as a repeat. A repeat
        /// of the same text within 2.5 seconds is dropped: "X" at t=10, again at t=11.5 is dropped,
        /// and at t=13 it shows.
        /// </summary>
        private static float lastThoughtAt = -100f;

        public static void Think(string text)
        {
            text = Lang.T(text);
            if (string.IsNullOrEmpty(text) || (text == lastThought && Time.unscaledTime - lastThoughtAt < 2.5f))
            {
                return;
            }
            // The repeat timestamp is stored before the display attempt, so a thought that fell
            // back to a toast still blocks a repeat for 2.5 seconds.
            lastThought = text;
            lastThoughtAt = Time.unscaledTime;
            try
            {
                // The null-conditional covers a field lookup that found nothing, and the cast
                // covers a static field that is empty or holds another type. Either way, presets
                // ends up null and the text goes to a toast.
                var bubble = BubbleInstanceField?.GetValue(null) as Bubble;
                var presets = bubble != null ? BubblePresetsField.Invoke(bubble) : null;
                if (MainGame.PlayerController == null || presets == null || presets.Count < 4)
                {
                    Toast(text, 5f);
                    return;
                }
                // True while the game has an active window, and passed as the last PhraseData
                // argument.
                var fold = LazyBearTechnology.LazyWindowsStackController.ActiveWindow != null;
                UIDialogBubble.ShowMessage(new PhraseData(true, null, text, () => { },
                    presets[3], 0, 0, 0f, fold));
            }
            catch (System.Exception ex)
            {
                // On any failure, the text still reaches the player through a toast.
                CoopLog.Debug("Thinking '" + text + "' failed: " + ex.Message);
                Toast(text, 5f);
            }
        }

        /// <summary>
        /// The height of 10 is only a start value. GUILayout.Window grows the rect to fit the
        /// laid-out contents, and OnGUI stores the returned rect, so dragged positions are kept.
        /// </summary>
        private Rect windowRect = new Rect(24f, 24f, 420f, 10f);
        /// <summary>
        /// Filled by OnOpened each time the window opens. DrawHost shows only the first
        /// space-separated token of each entry.
        /// </summary>
        private List<string> localAddresses = new List<string>();
        private bool visible;
        private string addressText;
        private string portText;
        private string initError;
        private string sayText = "";
        /// <summary>
        /// The name ties GUI.SetNextControlName to the focus checks in DrawSay. Focus is tracked by
        /// this name, not by control index.
        /// </summary>
        private const string SayControl = "gk2coop_say";
        /// <summary>
        /// Cleared at the start of each DrawWindow and set again only when DrawSay finds the say
        /// field focused. OnGUI passes it to SessionTools.SetTyping.
        /// </summary>
        private bool sayFocused;
        /// <summary>
        /// GUILayout.Window identifies the window by this id from frame to frame, so it has to stay
        /// the same.
        /// </summary>
        private const int WindowId = 0x6B3201;

        // Whether the public games list is shown.
        private bool plainBrowse;

        /// <summary>
        /// True if either the CoopWindow menu or this IMGUI window is showing.
        /// </summary>
        public static bool AnyMenuShown => CoopWindow.IsShown || (Instance != null && Instance.visible);

        public static void CloseMenus()
        {
            CoopWindow.Close();
            if (Instance != null)
            {
                Instance.visible = false;
            }
        }

        // Shows the menu (from a key or from a menu button).
        public static void ShowWindow()
        {
            // CoopWindow is preferred when it is enabled and agrees to open. Otherwise the IMGUI
            // window opens. OnOpened runs only on the change from hidden to shown, so a second
            // call does not refresh the addresses again.
            if (CoopWindow.Enabled && CoopWindow.TryOpen())
            {
                return;
            }
            if (Instance != null && !Instance.visible)
            {
                Instance.visible = true;
                Instance.OnOpened();
            }
        }

        // Two-step send for confirm-prone buttons: first press arms the
        // button and changes the text, pressing again within the time
        // limit confirms, otherwise it disarms on its own.
        private ulong removeArmed = ulong.MaxValue;
        /// <summary>
        /// removeArmed holds the id of the client whose Remove button is armed, with ulong.MaxValue
        /// meaning none; this field holds the deadline. A press at t=20 shows "Sure?" until t=23. A
        /// second press before then removes the player. After that the button quietly reads
        /// "Remove" again.
        /// </summary>
        private float removeArmedUntil;

        private void Awake()
        {
            Instance = this;
            // Both text fields start from the saved config. The port field is parsed only when a
            // host or join button is pressed.
            addressText = Plugin.LastHostAddress.Value;
            portText = Plugin.Port.Value.ToString();
        }

        /// <summary>
        /// A session tick that throws is handed to NoteError instead of propagating. The
        /// notification restore and the cursor handling below therefore still run that frame.
        /// </summary>
        private void Update()
        {
            try
            {
                CoopSession.Tick();
            }
            catch (System.Exception ex)
            {
                CoopSession.NoteError(ex);
            }
            TickNotificationVisibility();
            // Every frame, while the window or the story panel wants the
            // cursor, it stays visible and unlocked.
            if (visible || StorySync.WantsCursor)
            {
                // This is set again every frame because the game may hide or lock the cursor on
                // its own frames.
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
        }

        private void LateUpdate()
        {
            try
            {
                // Errors are caught the same way as in Update, so a failing late tick does not
                // break the component.
                CoopSession.LateTick();
            }
            catch (System.Exception ex)
            {
                CoopSession.NoteError(ex);
            }
        }

        /// <summary>
        /// OnGUI runs several times per frame, once for each event, which is why the key branches
        /// test for KeyDown. EnsureStyles has to run here, because GUI.skin is only available
        /// inside OnGUI.
        /// </summary>
        private void OnGUI()
        {
            EnsureStyles();
            var e = Event.current;

            // F8 toggles the Co-op menu.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.F8)
            {
                // F8 does the first of these that applies: close the CoopWindow, hide this window,
                // open the CoopWindow, or show this window.
                if (CoopWindow.IsShown)
                {
                    CoopWindow.Close();
                }
                else if (visible)
                {
                    visible = false;
                }
                else if (!CoopWindow.Enabled || !CoopWindow.TryOpen())
                {
                    visible = true;
                    OnOpened();
                }
                // Using the event stops the later GUI code in this pass from reacting to the same
                // key press.
                e.Use();
            }
            else if (e.type == EventType.KeyDown && e.keyCode == Plugin.SettingsKey.Value && e.keyCode != KeyCode.None && !ChatBox.IsOpen)
            {
                // This branch is an else-if, so a settings key bound to F8 never gets here. A key
                // of None, or an open chat box, also skips it. When the CoopWindow cannot show its
                // settings, the key toggles this window instead, and OnOpened runs only when it
                // opens.
                if (CoopWindow.SettingsShown)
                {
                    CoopWindow.Close();
                }
                else if (!CoopWindow.Enabled || !CoopWindow.TryOpenSettings())
                {
                    visible = !visible;
                    if (visible)
                    {
                        OnOpened();
                    }
                }
                e.Use();
            }

            // All overlay drawing shares one try block, so an error in any part is recorded
            // instead of breaking the rest of OnGUI, including the window.
            try
            {
                // Names hang over the other players, unless the chat box
                // shows them itself.
                if (!ChatBox.NameTagsShown)
                {
                    PlayerSync.DrawNameTags(nameTagStyle);
                }
                StorySync.DrawPanel(wrapStyle);
                // The gather overlay is drawn here only when the chat is not available.
                if (!CoopChat.Available)
                {
                    StorySync.DrawGather(wrapStyle);
                }
                DrawToasts();
            }
            catch (System.Exception ex)
            {
                CoopSession.NoteError(ex);
            }

            if (visible)
            {
                // A click outside the window takes away keyboard focus, so the say field stops
                // blocking game input right away.
                if (e.type == EventType.MouseDown && !windowRect.Contains(e.mousePosition))
                {
                    GUIUtility.keyboardControl = 0;
                    sayFocused = false;
                }
                // The title includes the release string. The returned rect keeps any drag for the
                // next call.
                windowRect = GUILayout.Window(WindowId, windowRect, DrawWindow, "GK2 Co-op beta " + Plugin.Release + "  (F8 to hide)");
                // Typing in the window shouldn't move the player.
                SessionTools.SetTyping(sayFocused);
            }
            else
            {
                // With the window hidden, typing mode is always released, so a focused say field
                // cannot keep blocking the game's keys.
                sayFocused = false;
                SessionTools.SetTyping(false);
            }
        }

        /// <summary>
        /// Expired toasts are removed on every OnGUI pass. The rest are centred and stacked from
        /// y=40 in steps of 34 pixels. The width is the smaller of 640 and the screen width minus
        /// 40: on a 1920-wide screen that gives a width of 640 at x=640, and on a 600-wide screen a
        /// width of 560 at x=20.
        /// </summary>
        private void DrawToasts()
        {
            toasts.RemoveAll(t => Time.unscaledTime > t.Until);
            if (toasts.Count == 0)
            {
                return;
            }
            var width = Mathf.Min(640f, Screen.width - 40f);
            var y = 40f;
            foreach (var toast in toasts)
            {
                var rect = new Rect((Screen.width - width) / 2f, y, width, 30f);
                GUI.Box(rect, GUIContent.none);
                GUI.Label(rect, toast.Text, toastStyle);
                y += 34f;
            }
        }

        /// <summary>
        /// This refreshes the address list, and only fills in an empty player name from the Steam
        /// name, cut to 24 characters to match the name field's limit. Network setup errors are
        /// kept in initError for the window and cleared on the next success, so the window always
        /// shows the latest attempt.
        /// </summary>
        private void OnOpened()
        {
            localAddresses = CoopNetwork.GetLocalAddresses();
            if (string.IsNullOrWhiteSpace(Plugin.PlayerName.Value))
            {
                var steamName = SteamLobby.LocalName?.Trim();
                if (!string.IsNullOrEmpty(steamName))
                {
                    Plugin.PlayerName.Value = steamName.Length > 24 ? steamName.Substring(0, 24) : steamName;
                }
            }
            try
            {
                CoopNetwork.EnsureInitialized();
                initError = null;
            }
            catch (System.Exception ex)
            {
                initError = ex.Message;
                CoopLog.Error("Network setup failed", ex);
            }
        }

        private void DrawWindow(int id)
        {
            // This reset means sayFocused is true only when DrawSay ran this pass and found its
            // field focused. In every other case the game's keys are released.
            sayFocused = false;

            if (initError != null)
            {
                GUILayout.Label("Network setup failed: " + initError, wrapStyle);
            }
            GUILayout.Label(CoopSession.Status, wrapStyle);
            switch (CoopSession.Role)
            {
                case CoopRole.None:
                    DrawOffline();
                    break;
                case CoopRole.Host:
                    DrawHost();
                    break;
                case CoopRole.Client:
                    DrawClient();
                    break;
            }
            if (StorySync.GatherActive && GUILayout.Button("Cancel the talk request"))
            {
                StorySync.CancelGather();
            }
            if (CoopSession.Role != CoopRole.None && CoopSession.IsInGame && GUILayout.Button("Change my look"))
            {
                try
                {
                    // The window is hidden first, so the customization screen is not covered. It
                    // stays hidden even if opening the screen fails.
                    visible = false;
                    PlayerSync.OpenCustomization();
                }
                catch (System.Exception ex)
                {
                    CoopLog.Error("Opening the customization window failed", ex);
                    Toast("Couldn't open the customization window here: " + ex.Message);
                }
            }

            if (CoopSession.Role != CoopRole.None)
            {
                // A snapshot is used so that the Remove button's action does not run against the
                // live collection while it is being looped over.
                foreach (var remote in PlayerSync.Remotes.ToList())
                {
                    string where;
                    if (!remote.HasState)
                    {
                        where = "no position yet";
                    }
                    else if (!remote.Visible)
                    {
                        where = "in another area";
                    }
                    else
                    {
                        where = string.Format("{0:0} m away", Vector3.Distance(remote.Position, MainGame.PlayerController?.PhysicalBody?.transform.position ?? remote.Position));
                    }
                    // Client id 0 takes SessionTools.OurPing, and every other id looks up its own
                    // ping. An empty ping string leaves the ping out of the row.
                    var ping = remote.ClientId == 0 ? SessionTools.OurPing() : SessionTools.PingOf(remote.ClientId);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(remote.Label + ": " + where + (ping.Length > 0 ? ", ping " + ping : ""));
                    if (CoopSession.Role == CoopRole.Host)
                    {
                        // The button counts as armed only for the same client and only before the
                        // deadline. Pressing Remove on another player moves the arming to that
                        // player.
                        var armed = removeArmed == remote.ClientId && Time.unscaledTime < removeArmedUntil;
                        if (GUILayout.Button(armed ? "Sure?" : "Remove", GUILayout.Width(70f)))
                        {
                            if (armed)
                            {
                                removeArmed = ulong.MaxValue;
                                SessionTools.Remove(remote.ClientId);
                            }
                            else
                            {
                                removeArmed = remote.ClientId;
                                removeArmedUntil = Time.unscaledTime + 3f;
                            }
                        }
                    }
                    GUILayout.EndHorizontal();
                }
                // The say box appears only in a world and only when at least one other player is
                // listed.
                if (CoopSession.IsInGame && PlayerSync.Remotes.Any())
                {
                    DrawSay();
                }
                GUILayout.Label("Messages: " + CoopLog.Counters(), wrapStyle);
            }
            if (!string.IsNullOrEmpty(CoopSession.LastError))
            {
                GUILayout.Label("Last error: " + CoopSession.LastError, wrapStyle);
            }
            GUILayout.Space(6f);
            GUILayout.Label("Synced: players (movement, outfits, carried items, work animations), villagers and zombies, time, weather, sleep, money and tech, objects and their damage, items on the ground, chests, crafting, conveyors, shops, fights, cutscenes and dialogue. Each player keeps their own inventory.", wrapStyle);

            if (!string.IsNullOrEmpty(CoopLog.FilePath))
            {
                GUILayout.Label("Debug log: " + CoopLog.FilePath, wrapStyle);
            }
            // Called with no rect, this makes the whole window a drag handle. It comes last so the
            // buttons get their clicks first.
            GUI.DragWindow();
        }

        private void DrawSay()
        {
            var e = Event.current;
            // Enter is detected before the TextField is drawn and the event is then used up, so
            // the field never sees the key. Enter then acts like pressing Send. Text that is only
            // whitespace is never sent and stays in the field.
            var enter = GUI.GetNameOfFocusedControl() == SayControl && e.type == EventType.KeyDown
                        && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
            if (enter)
            {
                e.Use();
            }
            GUILayout.BeginHorizontal();
            GUI.SetNextControlName(SayControl);
            // The field holds at most 120 characters. A null value is shown as empty.
            sayText = GUILayout.TextField(sayText ?? "", 120);
            if ((GUILayout.Button("Send", GUILayout.Width(60f)) || enter) && !string.IsNullOrWhiteSpace(sayText))
            {
                SessionTools.Say(sayText);
                sayText = "";
            }
            GUILayout.EndHorizontal();
            // This is read after the field is drawn, so a click that focuses the field this pass
            // already counts.
            sayFocused = GUI.GetNameOfFocusedControl() == SayControl;
            GUILayout.Label("While you type a message, the game ignores your keys. Click outside this window or press F8 to play.", wrapStyle);
        }

        /// <summary>
        /// The name field is limited to 24 characters, and the config is written only when the text
        /// changes. In the toolbar, index 0 is Steam and index 1 is IP, and any setting other than
        /// Steam shows as IP.
        /// </summary>
        private void DrawOffline()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Your name", GUILayout.Width(75f));
            var name = GUILayout.TextField(Plugin.PlayerName.Value ?? "", 24);
            if (name != Plugin.PlayerName.Value)
            {
                Plugin.PlayerName.Value = name;
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("Shown over your character. When you join, the host saves your character (inventory, money, energy) under this name, so use the same one each time.", wrapStyle);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Connect", GUILayout.Width(75f));
            var pick = GUILayout.Toolbar(Plugin.Connection.Value != ConnectVia.Steam ? 1 : 0, new[] { "Steam friends", "IP address" });
            var via = pick == 0 ? ConnectVia.Steam : ConnectVia.IP;
            if (via != Plugin.Connection.Value)
            {
                Plugin.Connection.Value = via;
            }
            GUILayout.EndHorizontal();

            if (via == ConnectVia.Steam)
            {
                if (SteamLobby.Available)
                {
                    DrawSteamOffline();
                }
                else
                {
                    GUILayout.Label("Steam isn't running here, or the game wasn't started through it, so Steam hosting is off. Start the game with Steam running, or use an IP address.", wrapStyle);
                }
                return;
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label("Port", GUILayout.Width(40f));
            // The field holds up to five characters. TryGetPort checks the text only when a host
            // or join button is pressed.
            portText = GUILayout.TextField(portText ?? "", 5, GUILayout.Width(70f));
            GUILayout.EndHorizontal();

            if (CoopSession.IsInGame)
            {
                // Load into a world, then host: your friends join with
                // one of these addresses.
                if (GUILayout.Button("Host this world") && TryGetPort(out var port))
                {
                    CoopSession.Host(port, false, false);
                }
                GUILayout.Label("Your friend joins with one of these addresses:");
                foreach (var address in localAddresses)
                {
                    GUILayout.Label("  " + address);
                }
                GUILayout.Label("Windows Firewall may ask to allow the game the first time you host.", wrapStyle);
            }
            else if (CoopSession.IsInMainMenu)
            {
                if (CoopSession.BlockSaves)
                {
                    // Only a warning is shown. The join controls below stay enabled.
                    GUILayout.Label("Return to the main menu fully before joining again.", wrapStyle);
                }
                GUILayout.BeginHorizontal();
                GUILayout.Label("Host IP", GUILayout.Width(55f));
                addressText = GUILayout.TextField(addressText ?? "", 64);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label("Password", GUILayout.Width(55f));
                plainIpPassword = GUILayout.PasswordField(plainIpPassword ?? "", '*', 32);
                GUILayout.EndHorizontal();
                GUILayout.Label("(Only if the host set one.)", wrapStyle);
                if (GUILayout.Button("Join") && TryGetPort(out var port))
                {
                    Plugin.LastHostAddress.Value = addressText.Trim();
                    // The password is handed over before Join. An empty password is passed along
                    // as it stands.
                    SteamLobby.UseIpPassword(plainIpPassword);
                    CoopSession.Join(addressText, port);
                }
                GUILayout.Space(6f);
                // Host from the menu: your partners get in first, then
                // whichever way your session begins (new game or save
                // load) carries everyone in together.
                if (GUILayout.Button("Host from here (partners join first)") && TryGetPort(out var menuPort))
                {
                    // The main-menu port is read from the same field as the in-game one.
                    CoopSession.Host(menuPort, true, false);
                }
                GUILayout.Label("Host from the menu, let your partners join, then start a new game (or load a save): they come in with you, and a new game's intro waits until everyone has loaded. Or load your save first and host from inside it.", wrapStyle);
            }
            else
            {
                GUILayout.Label("Load into your world to host, or go to the main menu to join.", wrapStyle);
            }
        }

        private string plainPassword = "";
        /// <summary>
        /// Both password fields keep their text between frames. The Steam one is cleared once it
        /// has been used or cancelled.
        /// </summary>
        private string plainIpPassword = "";

        private void DrawSteamOffline()
        {
            // Steam hosting takes the port from the config, not from the text field, so the
            // field's text is not used here.
            var port = (ushort)Plugin.Port.Value;
            if (CoopSession.IsInGame)
            {
                if (GUILayout.Button("Host this world on Steam"))
                {
                    CoopSession.Host(port, false, true);
                }
                GUILayout.Label("Your Steam friends then join from their Co-op menu, with Join Game on your Steam profile, or with an invite.", wrapStyle);
                return;
            }
            if (CoopSession.IsInMainMenu)
            {
                if (CoopSession.BlockSaves)
                {
                    GUILayout.Label("Return to the main menu fully before joining again.", wrapStyle);
                }
                // While a Steam join is underway, every control down to the restore below is
                // disabled. The in-game branch returns before this point, so it never changes
                // GUI.enabled.
                GUI.enabled = !SteamLobby.Joining;
                // A lobby id of zero means there is no pending invite, so no button is drawn.
                if (SteamLobby.InviteLobby != 0 && GUILayout.Button("Join " + SteamLobby.InviteFrom + "'s world (their invite)"))
                {
                    SteamLobby.Join(SteamLobby.InviteLobby, SteamLobby.InviteFrom, null);
                }
                if (SteamLobby.PasswordLobby != 0)
                {
                    GUILayout.Label(SteamLobby.PasswordFor + "'s world has a password" + (SteamLobby.PasswordWasWrong ? " (that one was wrong)" : "") + ":", wrapStyle);
                    plainPassword = GUILayout.PasswordField(plainPassword ?? "", '*', 32);
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("Join") && !string.IsNullOrEmpty(plainPassword))
                    {
                        // The lobby and host are copied first, then the pending prompt is
                        // cancelled, and then the join uses the copies. An empty password does
                        // nothing.
                        var lobby = SteamLobby.PasswordLobby;
                        var host = SteamLobby.PasswordFor;
                        SteamLobby.CancelPassword();
                        SteamLobby.Join(lobby, host, plainPassword);
                        plainPassword = "";
                    }
                    if (GUILayout.Button("Cancel"))
                    {
                        SteamLobby.CancelPassword();
                        plainPassword = "";
                    }
                    GUILayout.EndHorizontal();
                }
                GUILayout.Label("Friends hosting:");
                var friends = SteamLobby.FriendsHosting();
                if (friends.Count == 0)
                {
                    GUILayout.Label("  No one right now. Steam friends show up here once they host.", wrapStyle);
                }
                foreach (var world in friends)
                {
                    PlainWorldRow(world, "Join " + world.Host + "'s world");
                }
                plainBrowse = GUILayout.Toggle(plainBrowse, " Public games");
                if (plainBrowse)
                {
                    GUILayout.Label("  " + SteamLobby.BrowseStatus, wrapStyle);
                    // The list is drawn only while the toggle is on, along with the browse status
                    // line.
                    foreach (var world in SteamLobby.PublicGames(false))
                    {
                        PlainWorldRow(world, "Join " + (world.Title ?? world.Host + "'s world"));
                    }
                }
                GUILayout.Space(6f);
                // Host from the menu: friends join before you're in a
                // world; whichever path you take after carries them.
                if (GUILayout.Button("Host from here on Steam (friends join first)"))
                {
                    CoopSession.Host(port, true, true);
                }
                GUI.enabled = true;
                GUILayout.Label("Host from the menu, let your friends join, then start a new game (or load a save): they come in with you, and a new game's intro waits until everyone has loaded. Or load your save first and host from inside it.", wrapStyle);
                return;
            }
            GUILayout.Label("Load into your world to host, or go to the main menu to join.", wrapStyle);
        }

        /// <summary>
        /// A world on another mod version shows only a notice, and a full world shows a plain
        /// label. In the full case the label loses its first five characters, the "Join " that both
        /// callers put at the front, so "Join X's world" becomes "X's world". A locked world asks
        /// for a password instead of joining directly.
        /// </summary>
        private void PlainWorldRow(SteamLobby.HostedWorld world, string label)
        {
            var details = world.Details;
            if (!world.SameVersion)
            {
                GUILayout.Label("  " + world.Host + ": GK2 Co-op " + world.Version + " (you have " + Plugin.Release + "). You both need the same version.", wrapStyle);
                return;
            }
            if (world.Full)
            {
                GUILayout.Label("  " + label.Substring(5) + ": full (" + details + ").", wrapStyle);
                return;
            }
            // The details are added in brackets only when they are not empty.
            if (GUILayout.Button(label + (details.Length > 0 ? " (" + details + ")" : "")))
            {
                if (world.Locked)
                {
                    SteamLobby.AskPassword(world.Lobby, world.Host);
                }
                else
                {
                    SteamLobby.Join(world.Lobby, world.Host, null);
                }
            }
        }

        private void DrawHost()
        {
            if (CoopNetwork.UsingSteam)
            {
                GUILayout.Label("On Steam. " + SteamLobby.HostStatus, wrapStyle);
                if (SteamLobby.IsOpen && GUILayout.Button("Invite Steam friends"))
                {
                    SteamLobby.InviteFriends();
                }
            }
            else
            {
                // Only the part of each address before the first space is shown, to keep this line
                // short.
                GUILayout.Label("Your addresses: " + string.Join(", ", localAddresses.Select(a => a.Split(' ')[0]).ToArray()), wrapStyle);
            }

            foreach (var progress in WorldTransfer.SendProgress)
            {
                // P0 shows a fraction as a whole percentage, so 0.42 appears as 42%.
                GUILayout.Label(string.Format("Sending world to player {0}: {1:P0}", progress.Key, progress.Value));
            }

            var inWorld = CoopSession.ReadyClients.ToList();
            GUILayout.Label(inWorld.Count == 0 ? "No one is in your world yet."
                : "In your world: " + string.Join(", ", inWorld.Select(c => PlayerSync.Get(c)?.Label ?? ("Player " + c)).ToArray()));
            var waiting = PartnerProfiles.LobbyClients.ToList();
            if (waiting.Count > 0)
            {
                // The hint to start or load appears only while the host is still in the menu.
                GUILayout.Label("In your lobby: " + string.Join(", ", waiting.Select(c => PartnerProfiles.NameOf(c) ?? ("Player " + c)).ToArray())
                    + (CoopSession.IsInGame ? "" : ". Start a new game or load a save; they'll come in with you."), wrapStyle);
            }
            if (Lobby.Holding)
            {
                GUILayout.Label("Your intro starts once everyone has loaded.", wrapStyle);
            }
            if (GUILayout.Button("Stop hosting"))
            {
                CoopSession.Leave(true);
            }
        }

        private void DrawClient()
        {
            if (WorldTransfer.IsReceiving)
            {
                // This uses the same whole-percentage format as the host's sending progress.
                GUILayout.Label(string.Format("Download: {0:P0}", WorldTransfer.ReceiveProgress));
            }
            if (StorySync.Watching)
            {
                GUILayout.Label("Watching the host's story scene. Your controls come back when it ends.", wrapStyle);
            }
            if (GUILayout.Button("Disconnect"))
            {
                CoopSession.Leave(true);
            }
        }

        // The port field's value, or false with the status set.
        private bool TryGetPort(out ushort port)
        {
            if (ushort.TryParse(portText, out port) && port > 0)
            {
                Plugin.Port.Value = port;
                return true;
            }
            CoopSession.Status = "Enter a port between 1 and 65535.";
            return false;
        }

        /// <summary>
        /// wrapStyle serves as the marker that styles exist. All three styles are built together,
        /// so checking it alone is enough.
        /// </summary>
        private static void EnsureStyles()
        {
            if (wrapStyle != null)
            {
                return;
            }
            wrapStyle = new GUIStyle(GUI.skin.label) { wordWrap = true };
            toastStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontStyle = FontStyle.Bold };
            nameTagStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 14 };
            nameTagStyle.normal.textColor = new Color(1f, 0.93f, 0.55f);
        }

        private static GUIStyle toastStyle;
        private static GUIStyle nameTagStyle;
        private static GUIStyle wrapStyle;
    }
}
