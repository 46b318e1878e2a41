using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using LazyBearTechnology;
using LazyAudio = LazyBearTechnology.LazyAudio;
using TextMeshProUGUI = TMPro.TextMeshProUGUI;
using Object = UnityEngine.Object;

namespace GK2Coop
{
    // CHAT.
    // The message history, who is typing, and the speech bubbles shown over players' heads. The bubbles
    // borrow Bubble.instance's presets and are shown through the game's own UISpeechBubble.
    // It's plain text: any markup would change how wide the text wraps, so it couldn't be measured.
    internal static class CoopChat
    {
        // How many lines the history keeps.
        public const int HistoryMax = 200;

        // The same system notice within this many seconds isn't added to the history again.
        private const float RepeatWindow = 10f;
        /// <summary>
        /// Read-only view of the history, oldest line first; once it passes HistoryMax the oldest
        /// line is dropped.
        /// </summary>
        public static IReadOnlyList<ChatLine> Lines => lines;

        /// <summary>
        /// Ticks up every time a line is added, so the open chat window knows when there's something new to
        /// draw rather than redrawing every frame.
        /// </summary>
        public static int Version { get; private set; }

        /// <summary>Chat is on, there's a character being played, and someone to talk to at all.</summary>
        public static bool Available =>
            Plugin.ChatEnabled.Value &&
            CoopSession.Role != CoopRole.None &&
            CoopSession.IsInGame &&
            (CoopSession.Role == CoopRole.Host || CoopSession.ClientInWorld) &&
            MainGame.PlayerController != null;

        /// <summary>
        /// On the main menu, before a game has begun, you can only talk to the other player(s).
        /// </summary>
        public static bool MenuAvailable =>
            Plugin.ChatEnabled.Value &&
            !CoopSession.IsInGame && !ChatBox.MenuFailed &&
            MainMenuShown;

        // Whether the main menu is on screen right now.
        private static bool MainMenuShown
        {
            // Lobby.MenuShown can throw before the menu exists, so any failure counts as the menu
            // not being shown.
            get { try { return Lobby.MenuShown; } catch { return false; } }
        }

        /// <summary>On the menu, the client can type only once they've reached the host's lobby.</summary>
        public static bool MenuCanType =>
            MenuAvailable &&
            (CoopSession.Role == CoopRole.Host
                 ? CoopNetwork.IsListening
                 : CoopSession.Role == CoopRole.Client && PartnerProfiles.InHostLobby);

        // ---------- Common ----------

        public static void Reset()
        {
            // Keep only the system notices from the last 30 seconds.
            lines.RemoveAll(l => l.Kind != ChatKind.System || Time.unscaledTime - l.At > 30f);
            // Who else is typing is forgotten too, since stale ids would keep their typing bubbles
            // up.
            typing.Clear();
            localTyping = false;
            // Set well in the past so nothing measuring time since the last line treats the reset
            // as a fresh line.
            LastLineAt = -100;
            // Bumped even when nothing was removed, so an open chat window redraws after the
            // reset.
            Version++;
        }

        public static void Tick()
        {
            // While chat can be shown, the chat box is made sure to exist every tick and nothing
            // else is done.
            if (Available || MenuAvailable) { ChatBox.Ensure(); return; }

            // Once chat is no longer available, a typing state left on is switched off so the
            // others stop seeing it.
            if (localTyping) SetLocalTyping(false);
        }

        // ---------- Messages ----------

        public static void AddMessage(ulong from, string name, string text)
        {
            // The bubble appears only when the line was kept; a message that is empty after Plain
            // gets neither a line nor a bubble.
            if (Add(ChatKind.Player, from, string.IsNullOrEmpty(name) ? "?" : name, text))
                ShowOverHead(from, text, false);
        }

        public static void AddSystem(string text)
        {
            // Notices are shown in the local player's language.
            text = Lang.T(text);
            // A notice can translate to nothing, and then it isn't added at all.
            if (string.IsNullOrEmpty(text)) return;

            // The same notice twice in a few seconds isn't said twice.
            string message = Plain(text);
            // Compared against the plain form, since that is what Add stores: "a<b" is stored as
            // "a‹b", so the raw text would never match.
            if (lines.Any(l => l.Kind == ChatKind.System && l.Text == message &&
                               Time.unscaledTime - l.At < RepeatWindow)) return;

            Add(ChatKind.System, 0, null, text);
        }

        /// <summary>
        /// A line of a story the local player is watching, added when the setting asks for every story line.
        /// </summary>
        public static void OwnStoryLine(PhraseData data)
        {
            // Only in the Always setting; other settings take story lines through AddStory
            // instead.
            if (Plugin.ChatStory.Value != ChatStoryLines.Always || !Available || string.IsNullOrEmpty(data.text)) return;

            // A blank configured name stays blank after Trim rather than falling back to "You",
            // since ?? only catches null.
            string name = data.isPlayer
                ? Plugin.PlayerName.Value?.Trim() ?? "You"
                : data.npcWgoData != null ? StorySync.DisplayName(data.npcWgoData) : "Someone";
            string text = data.text;
            // If localising fails the raw text is used as it stands.
            try { text = LLBase.L(data.text); }
            catch { }
            Add(ChatKind.Story, 0, name, text);
        }

        public static void AddStory(string speaker, string text)
        {
            var mode = Plugin.ChatStory.Value;
            // Choices mode keeps only choices, and WhenNotWatching skips the lines of a story the
            // local player is watching already.
            if (!Available || mode == ChatStoryLines.Off || mode == ChatStoryLines.Choices ||
                (mode == ChatStoryLines.WhenNotWatching && StorySync.Watching)) return;
            Add(ChatKind.Story, 0, speaker, text);
        }

        /// <summary>
        /// Another player is making a choice. Added to the chat unless story lines are off; returns false
        /// only when chat isn't available.
        /// </summary>
        public static bool AddChoice(string who, string text)
        {
            // The return value tells the caller whether chat could show it at all; being switched
            // off by the setting still counts as handled.
            if (!Available) return false;
            if (Plugin.ChatStory.Value != ChatStoryLines.Off)
                Add(ChatKind.Choice, 0, who, text);
            return true;
        }

        private static bool Add(ChatKind kind, ulong from, string speaker, string text)
        {
            // Both text and speaker are made plain here, so every caller can pass raw game text.
            text = Plain(text);
            if (string.IsNullOrWhiteSpace(text)) return false;

            lines.Add(new ChatLine { Kind = kind, From = from, Speaker = Plain(speaker), Text = text, At = Time.unscaledTime });
            // Only one line is added per call, so removing a single oldest line keeps the count at
            // HistoryMax.
            if (lines.Count > HistoryMax) lines.RemoveAt(0);
            // Time.unscaledTime keeps ages correct while the game is paused or slowed.
            LastLineAt = Time.unscaledTime;
            Version++;
            return true;
        }

        // Strips markup and line breaks, so every line is shown as plain text on one line.
        private static string Plain(string text) =>
            string.IsNullOrEmpty(text)
                ? text
                : text.Replace("[", "").Replace("]", "").Replace("<", "‹").Replace(">", "›").Replace("\n", " ").Trim();

        // ---------- "... is typing" ----------

        public static bool IsTyping(ulong who) => who == CoopNetwork.LocalClientId ? localTyping : typing.Contains(who);

        /// <summary>
        /// Repeated calls with the same state are ignored, so the network gets one message per
        /// change.
        /// </summary>
        public static void SetLocalTyping(bool on)
        {
            if (on == localTyping) return;
            localTyping = on;
            SessionTools.SendTyping(on);
            // Show the typing bubble over your own head straight away.
            if (on) ShowOverHead(CoopNetwork.LocalClientId, null, true);
        }

        /// <summary>
        /// Only a new typing state shows a bubble; a repeated "on" from the same player doesn't
        /// stack bubbles.
        /// </summary>
        public static void OnTyping(ulong who, bool on)
        {
            if (!on) { typing.Remove(who); return; }
            if (typing.Add(who)) ShowOverHead(who, null, true);
        }

        // ---------- Over their heads ----------

        // No chat bubbles while a story, a stand-in or a voice-over is playing.
        private static bool StoryBusy =>
            StorySync.Watching || StorySync.HostStoryActive || StorySync.HostInStory ||
            StandIn.Engaged || LazyAudio.VoiceOverPlayer.IsPlaying;

        /// <summary>
        /// Left, right, top, bottom, for the small "..." bubble.
        /// </summary>
        private static readonly UnityEngine.RectOffset TypingPadding = new UnityEngine.RectOffset(7, 7, 3, 3);
        /// <summary>
        /// These look up private members of the game's bubble classes by name; any of them may be
        /// null if a name doesn't exist, and a null is skipped or caught where it's used.
        /// </summary>
        private static readonly FieldInfo BubbleInstanceField = AccessTools.Field(typeof(Bubble), "instance");
        private static readonly AccessTools.FieldRef<Bubble, List<SpeechBubblePreset>> BubblePresetsField =
            AccessTools.FieldRefAccess<Bubble, List<SpeechBubblePreset>>("speechBubblePresets");
        private static readonly AccessTools.FieldRef<UISpeechBubble, TextMeshProUGUI> BubbleTextField =
            AccessTools.FieldRefAccess<UISpeechBubble, TextMeshProUGUI>("textField");
        private static readonly AccessTools.FieldRef<UISpeechBubble, LayoutElement> BubbleTextLayout =
            AccessTools.FieldRefAccess<UISpeechBubble, LayoutElement>("textLayout");
        private static readonly AccessTools.FieldRef<UISpeechBubble, SpeechBubbleSettings> BubbleSettings =
            AccessTools.FieldRefAccess<UISpeechBubble, SpeechBubbleSettings>("settings");
        private static readonly MethodInfo SyncCornerMaskMethod =
            AccessTools.Method(typeof(UIDialogBubble), "SyncCornerFadeMask");

        // The widest a bubble's text is allowed to be.
        private const float BubbleWrap = 160f;

        /// <summary>
        /// Keeps the typing bubble from being measured narrower than its dots.
        /// </summary>
        private const float TypingTextWidth = 18f;    // "...": the narrowest a line can be measured

        // The game's own padding and alignment of the bubble's text, read off the first bubble fitted.
        private static UnityEngine.RectOffset gamePadding;
        /// <summary>
        /// Null until the first bubble is fitted; after that the game's alignment is put back on
        /// message bubbles that follow a typing bubble.
        /// </summary>
        private static TMPro.TextAlignmentOptions? gameAlignment;

        // A few pixels up, so the bubble's point stands off their head rather than on it.
        private const float AboveName = 14f;

        // The speaker ID given to a player's bubble, offset so ours can't be confused with the game's own.
        private static int SpeakerId(ulong who) => unchecked(0x6b320000 ^ (int)who);

        /// <summary>
        /// The layout of the bubble is logged only once per run.
        /// </summary>
        private static bool bubbleDumped;

        private static void ShowOverHead(ulong who, string text, bool typingBubble)
        {
            // Bubbles are optional: a setting, chat being available and no story playing are all
            // needed.
            if (!Plugin.ChatOverHeads.Value || !Available || StoryBusy) return;

            try
            {
                var headOf = HeadOf(who, out Func<bool> shown);
                var instance = BubbleInstanceField?.GetValue(null) as Bubble;
                var presets = instance != null ? BubblePresetsField(instance) : null;
                // At least four presets, because indices 2 and 3 are used below.
                if (headOf == null || !shown() || presets == null || presets.Count < 4) return;

                // [3] for the typing bubble, [2] for a message.
                var preset = presets[typingBubble ? 3 : 2];

                // The typing bubble stays up while the player is still typing.
                Func<bool> cancelled = typingBubble
                    ? () => !IsTyping(who) || StoryBusy || !shown()
                    : () => StoryBusy || !shown();

                string words = typingBubble ? "..." : text;

                // The typing bubble is centred over the head rather than pinned at its corner.
                UISpeechBubble bubble = null;
                // Worked out again every frame from the head's position, so the bubble follows the
                // player and the camera; AboveName is multiplied by the UI scale so the gap stays
                // the same on screen.
                Func<Vector2> pointOf = () =>
                {
                    var point = (Vector2)CameraSystem.WorldToScreenPoint(headOf()) + Vector2.up * (AboveName * LazyUI.ScaleFactor);
                    // The bubble doesn't exist yet on the first call, so the first position is
                    // left uncentred until ShowMessage has returned it.
                    return typingBubble && bubble != null
                        ? point + CentreOver(bubble)
                        : point;
                };

                // The typing bubble is silent, pinned left, and given 600 seconds so it stays
                // until cancelled; a message uses the voice and the bubble's default duration.
                bubble = UISpeechBubble.ShowMessage(SpeakerId(who), words, pointOf(), preset,
                    typingBubble ? VoiceID.None : VoiceID.Feather,
                    null, null, pointOf,
                    cancelled, typingBubble ? UIBasicBubble.ForceCornerPosition.ToLeft : UIBasicBubble.ForceCornerPosition.None,
                    typingBubble ? 600f : 0f,
                    false, default);

                // Fitting has to come after ShowMessage, because the text field only exists once
                // the bubble has been made.
                if (bubble != null) FitBubble(bubble, words, typingBubble);
            }
            catch (Exception e)
            {
                // A failed bubble is only logged; the chat line has already been added.
                CoopLog.Debug($"Showing a chat bubble over player {who} failed: {e.Message}");
            }
        }

        // Fits the bubble's text field to the words, so a short line isn't wrapped and stays one line.
        private static void FitBubble(UISpeechBubble bubble, string text, bool typing)
        {
            // Any of these can be null if a field isn't found, and each use below checks for that
            // first.
            var textField = BubbleTextField(bubble);
            var layout = BubbleTextLayout(bubble);
            var settings = BubbleSettings(bubble);
            var group = textField != null && textField.transform.parent != null
                ? textField.transform.parent.GetComponent<HorizontalOrVerticalLayoutGroup>()
                : null;

            if (group != null)
            {
                // The padding is copied once, before it's ever changed, so message bubbles can get
                // the game's padding back after a typing bubble.
                if (gamePadding == null)
                    gamePadding = new RectOffset(group.padding.left, group.padding.right, group.padding.top, group.padding.bottom);
                var padding = typing ? TypingPadding : gamePadding;
                // Copied because the group keeps the RectOffset it's given, and changing it would
                // change TypingPadding or gamePadding too.
                group.padding = new RectOffset(padding.left, padding.right, padding.top, padding.bottom);
            }

            float width = -1f;
            float oldMinWidth = -1f;
            if (textField != null && layout != null)
            {
                // The wrap is the preset's preferred width when it has a real one, but never more
                // than BubbleWrap: a 300 preset wraps at 160, a 120 preset at 120.
                float wrap = Mathf.Min(settings != null && settings.preferredWidth > 1f ? settings.preferredWidth : BubbleWrap, BubbleWrap);
                width = LabelSizeCalculator.CalculateFitWidth(textField, text, wrap);
                if (!gameAlignment.HasValue) gameAlignment = textField.alignment;
                textField.alignment = typing ? TMPro.TextAlignmentOptions.Center : gameAlignment.Value;
                if (typing) width = Mathf.Max(width, TypingTextWidth);
                layout.preferredWidth = width;
                oldMinWidth = layout.minWidth;
                // The minimum width is only lowered, so a short line isn't stretched to the
                // preset's minimum; the old value is kept for the log.
                if (layout.minWidth > width) layout.minWidth = width;
            }

            // Rebuilt right away so the corner mask and content fitter below work from the new
            // sizes rather than last frame's.
            LayoutRebuilder.ForceRebuildLayoutImmediate(bubble.RootTransform);
            if (bubble is UIDialogBubble) SyncCornerMaskMethod?.Invoke(bubble, null);
            UIExtensions.RefreshContentFitter(bubble.RootTransform);

            if (!bubbleDumped)
            {
                bubbleDumped = true;
                var parts = new StringBuilder();
                DumpBubble(bubble.RootTransform, 0, parts);
                CoopLog.Debug(string.Format("Chat bubble '{0}': text fitted to {1:0} (its minimum was {2:0}), the bubble is {3:0} wide. Its parts:\n{4}",
                    text, width, oldMinWidth, bubble.RootTransform.rect.width, parts));
            }
        }

        private static void DumpBubble(Transform part, int depth, StringBuilder text)
        {
            // Stops at six levels so a deep hierarchy can't flood the log.
            if (depth > 5) return;

            text.Append(' ', depth * 2).Append(part.name).Append(part.gameObject.activeSelf ? "" : " (off)");
            if (part is RectTransform rect)
                text.Append(string.Format(" {0:0}x{1:0}", rect.rect.width, rect.rect.height));

            var layout = part.GetComponent<LayoutElement>();
            if (layout != null)
                text.Append(string.Format(" layout(min {0:0}, pref {1:0}, flex {2:0}{3})",
                    layout.minWidth, layout.preferredWidth, layout.flexibleWidth, layout.ignoreLayout ? ", ignored" : ""));

            var group = part.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null)
                text.Append(string.Format(" {0}(padding {1}/{2}/{3}/{4}, controls width {5}, expands {6})",
                    group.GetType().Name, group.padding.left, group.padding.right, group.padding.top, group.padding.bottom,
                    group.childControlWidth, group.childForceExpandWidth));

            var fitter = part.GetComponent<ContentSizeFitter>();
            if (fitter != null)
                text.Append(string.Format(" fitter({0}, {1})", fitter.horizontalFit, fitter.verticalFit));

            var label = part.GetComponent<TMPro.TMP_Text>();
            if (label != null)
                text.Append(string.Format(" text(wants {0:0} wide, autosize {1})", label.preferredWidth, label.enableAutoSizing));

            text.Append('\n');
            foreach (Transform child in part)
                DumpBubble(child, depth + 1, text);
        }

        // Centre one line's bubble over the middle of another, however wide each turns out to be - the point
        // they're pinned at is where it's centred, so each passes its own half-width to match the other's.
        private static Vector2 CentreOver(UISpeechBubble bubble)
        {
            var text = BubbleTextField(bubble);
            var textOnScreen = text != null ? text.transform.parent as RectTransform : null;
            var cornerDl = textOnScreen != null ? textOnScreen.Find("CornerDL") : null;
            // Without the corner part nothing is shifted, and the bubble stays at its plain point.
            if (cornerDl == null) return Vector2.zero;

            var centre = textOnScreen.TransformPoint(textOnScreen.rect.center);
            // Only sideways: the bubble is moved by the distance from its text's centre to its
            // pinned corner, so the text ends up centred over the head.
            return new Vector2(cornerDl.position.x - centre.x, 0f);
        }

        private static Func<Vector3> HeadOf(ulong who, out Func<bool> shown)
        {
            if (who == CoopNetwork.LocalClientId)
            {
                shown = () => MainGame.PlayerController != null && !StandIn.Engaged;
                return () =>
                {
                    var player = MainGame.PlayerController;
                    return player != null && player.BubblePoint != null
                        ? player.BubblePoint.position
                        : Vector3.zero;
                };
            }

            var remote = PlayerSync.Get(who);
            if (remote == null)
            {
                // A player who isn't known gets no bubble: ShowOverHead returns as soon as headOf
                // is null.
                shown = () => false;
                return null;
            }

            // Checked again every frame through the cancel callback; a player acting as host gets
            // no bubble.
            shown = () => remote.IsSpawned && remote.Visible && !remote.ActsAsHost;
            // Without a bubble point, a little above where they stand.
            return () => remote.Controller != null && remote.Controller.BubblePoint != null
                ? remote.Controller.BubblePoint.position
                : remote.Position + Vector3.up * 1.6f;
        }

        // ---------- Keys ----------

        public static void LogChatKey()
        {
            // Logged once per run, however often it's called.
            if (keyLogged) return;
            keyLogged = true;

            LogKey("Chat key", Plugin.ChatKey.Value);
            LogKey("Co-op settings key", Plugin.SettingsKey.Value);
        }

        // Logs which of the game's own key bindings also use this key.
        private static void LogKey(string what, KeyCode key)
        {
            try
            {
                // Return also counts KeypadEnter, because both keys enter; bindings with no game
                // key are skipped.
                var conflicting = (LazyInput.GameBindings?.keyBindings ?? new List<KeyBinding>())
                    .Where(b => b != null && (Enumeration)b.gameKey != null && (b.keyCode == key || (key == KeyCode.Return && b.keyCode == KeyCode.KeypadEnter)))
                    .Select(b => Enumeration.GetNameOfStaticField<GameKey>(((Enumeration)b.gameKey).value))
                    .ToList();

                CoopLog.Info(conflicting.Count == 0
                    ? $"{what} {key}: none of the game's keys use it."
                    : $"{what} {key}: the game also uses it for {string.Join(", ", conflicting)}.");
            }
            catch (Exception e) { CoopLog.Debug("Looking up the game's keys failed: " + e.Message); }
        }

        private static readonly List<ChatLine> lines = new List<ChatLine>();
        private static readonly HashSet<ulong> typing = new HashSet<ulong>();
        private static bool localTyping;
        private static bool keyLogged;

        /// <summary>When a line was last added.</summary>
        public static float LastLineAt { get; private set; } = -100;
    }
}
