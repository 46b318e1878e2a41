// Stand-in of the Unity engine's immediate-mode GUI (IMGUI, not Unity): GUI, GUILayout, GUIStyle, GUISkin,
// GUIContent, Event, GUIUtility. Nothing is drawn; each frame StandIn runs OnGUI in passes like Unity: Layout,
// one KeyDown pass per key pressed this frame, a MouseUp pass when the host's part clicked a label, then
// Repaint. The Repaint pass records what is drawn (window titles, labels, buttons, fields, toggles) for
// StandIn.ScreenText.
// Clicking (StandIn.ClickLabel) a label makes GUI(Layout).Button with that text return true in the MouseUp
// pass, flips a Toggle with that text, picks that Toolbar entry; clicking a TextField's current text or its
// control name, or the Label drawn just before it, gives that field the keyboard focus.
// Keyboard focus: the focused field is the one clicked or named in GUI.FocusControl; typing
// (StandIn.TypeText) with no focused field focuses the last field drawn. The first typing after a field got
// focus replaces its text, later typing appends (up to maxLength).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7,
        Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14,
        DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21
    }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public EventType rawType { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public static GUIContent none => new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
            active = new GUIStyleState { textColor = other.active.textColor, background = other.active.background };
            focused = new GUIStyleState { textColor = other.focused.textColor, background = other.focused.background };
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle;
            wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", normal = new GUIStyleState { textColor = Color.white } };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window", alignment = TextAnchor.UpperCenter };
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly object value;
        internal GUILayoutOption(string kind, object value) { this.kind = kind; this.value = value; }
    }

    public static class GUIUtility
    {
        public static int keyboardControl
        {
            // This is not a real control id: it is a value derived from the focused field's key
            // and forced odd, so it is nonzero, or 0 when nothing has focus.
            get { return GUIRunner.focusKey == null ? 0 : GUIRunner.focusKey.GetHashCode() & 0x7FFFFFFF | 1; }
            // Only 0 has an effect, which clears focus; any other value is ignored here, whereas
            // Unity moves keyboard focus to that control id.
            set { if (value == 0) GUIRunner.focusKey = null; }
        }
    }
    public sealed class ExitGUIException : Exception { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin currentSkin;
        public static GUISkin skin { get { return currentSkin ?? (currentSkin = ScriptableObject.CreateInstance<GUISkin>()); } set { currentSkin = value; } }
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }

        public static void SetNextControlName(string name) { GUIRunner.nextName = name; }
        public static string GetNameOfFocusedControl() { return GUIRunner.focusKey != null && !GUIRunner.focusKey.StartsWith("#") ? GUIRunner.focusKey : ""; }
        public static void FocusControl(string name) { GUIRunner.focusKey = string.IsNullOrEmpty(name) ? null : name; GUIRunner.selectAll = true; }
        /// <summary>
        /// These do nothing here; Unity lets the user drag the window by this area.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }

        /// <summary>
        /// Position and style are ignored; only the text goes to GUIRunner, which records it in the
        /// Repaint pass and matches it against a pending click.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { GUIRunner.Draw("", text); }
        public static void Box(Rect position, GUIContent content) { GUIRunner.Draw("", content?.text); }
        public static bool Button(Rect position, string text) { return GUIRunner.Button(text); }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption("Width", width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption("Height", height); }

        public static void Label(string text, params GUILayoutOption[] options) { GUIRunner.Draw("", text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUIRunner.Draw("", text); }
        public static bool Button(string text, params GUILayoutOption[] options) { return GUIRunner.Button(text); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GUIRunner.Toggle(value, text); }
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) { return GUIRunner.Toolbar(selected, texts); }
        public static string TextField(string text, params GUILayoutOption[] options) { return GUIRunner.TextField(text, -1, false); }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { return GUIRunner.TextField(text, maxLength, false); }
        /// <summary>
        /// maskChar is ignored: the recorded screen line masks each character with '*' whatever the
        /// argument.
        /// </summary>
        public static string PasswordField(string password, char maskChar, int maxLength, params GUILayoutOption[] options) { return GUIRunner.TextField(password, maxLength, true); }
        /// <summary>
        /// These layout calls and the Width/Height options change nothing, since no layout is
        /// computed; unmatched Begin/End calls go unnoticed, which Unity reports as GUI errors.
        /// </summary>
        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        /// <summary>
        /// Returns screenRect unchanged; Unity's GUILayout.Window returns the rect resized to fit
        /// the laid-out contents.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) { return GUIRunner.Window(id, screenRect, func, text); }
    }

    // Runs the OnGUI passes and keeps IMGUI's per-frame state (clicks, focus, typing, what was drawn).
    static class GUIRunner
    {
        internal static string nextName;
        internal static string focusKey;
        internal static bool selectAll;
        internal static string pendingClick;
        internal static readonly List<string> queuedClicks = new List<string>();
        internal static string pendingTyping;
        internal static bool focusNextField;
        static int fieldOrdinal;
        static int windowId = -1;
        static string lastLabel;
        static bool recording;
        static List<string> drawing = new List<string>();
        internal static List<string> lastDrawn = new List<string>();
        internal static List<string> lastFieldKeys = new List<string>();
        static List<string> fieldKeys = new List<string>();

        internal static void Run(List<MonoBehaviour> list)
        {
            var passes = new List<Event> { new Event { type = EventType.Layout } };
            foreach (var k in Input.down.OrderBy(k => k)) passes.Add(new Event { type = EventType.KeyDown, keyCode = k, mousePosition = MouseGui() });
            var clicks = queuedClicks.ToList();
            queuedClicks.Clear();
            foreach (var c in clicks) passes.Add(new Event { type = EventType.MouseUp, mousePosition = MouseGui() });
            passes.Add(new Event { type = EventType.Repaint, mousePosition = MouseGui() });
            int clickIndex = 0;
            foreach (var e in passes)
            {
                pendingClick = e.type == EventType.MouseUp && clickIndex < clicks.Count ? clicks[clickIndex++] : null;
                recording = e.type == EventType.Repaint;
                drawing = new List<string>();
                fieldKeys = new List<string>();
                fieldOrdinal = 0;
                foreach (var b in list)
                {
                    if (!b.isActiveAndEnabled) continue;
                    Event.current = e;
                    e.rawType = e.type == EventType.Used ? e.rawType : e.type;
                    GUI.enabled = true;
                    windowId = -1; lastLabel = null; nextName = null;
                    try { Lifecycle.Call(b, "OnGUI"); }
                    catch (ExitGUIException) { }
                }
                if (recording) { lastDrawn = drawing; lastFieldKeys = fieldKeys; }
                if (e.rawType == EventType.MouseUp || e.type == EventType.MouseUp) { pendingClick = null; focusNextField = false; }
            }
            pendingClick = null;
            Event.current = null;
        }
        static Vector2 MouseGui() { var m = Input.mousePosition; return new Vector2(m.x, Screen.height - m.y); }

        static bool Clicking(string text)
        {
            var e = Event.current;
            return pendingClick != null && e != null && e.type == EventType.MouseUp && GUI.enabled && Same(text, pendingClick);
        }
        internal static bool Same(string a, string b) { return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.Ordinal); }

        internal static void Draw(string prefix, string text)
        {
            if (Clicking(text)) focusNextField = true;
            lastLabel = text;
            if (recording && !string.IsNullOrEmpty(text)) drawing.Add(prefix + text);
        }
        internal static bool Button(string text)
        {
            if (recording) drawing.Add("[" + text + "]" + (GUI.enabled ? "" : " (disabled)"));
            lastLabel = null;
            nextName = null;
            if (!Clicking(text)) return false;
            pendingClick = null;
            return true;
        }
        internal static bool Toggle(bool value, string text)
        {
            if (recording) drawing.Add((value ? "[x] " : "[ ] ") + text);
            nextName = null;
            if (!Clicking(text)) return value;
            pendingClick = null;
            return !value;
        }
        internal static int Toolbar(int selected, string[] texts)
        {
            if (recording) drawing.Add(string.Join(" | ", texts.Select((t, i) => i == selected ? "<" + t + ">" : "[" + t + "]")));
            nextName = null;
            for (int i = 0; i < texts.Length; i++)
                if (Clicking(texts[i])) { pendingClick = null; return i; }
            return selected;
        }
        internal static string TextField(string text, int maxLength, bool password)
        {
            text = text ?? "";
            string key = nextName ?? ("#" + windowId + ":" + fieldOrdinal);
            fieldOrdinal++;
            nextName = null;
            fieldKeys.Add(key);
            if (Clicking(text) || Clicking(key) || (focusNextField && Event.current?.type == EventType.MouseUp))
            {
                if (focusKey != key) selectAll = true;
                focusKey = key;
                focusNextField = false;
                pendingClick = null;
            }
            if (pendingTyping != null && focusKey == key && GUI.enabled)
            {
                text = selectAll ? pendingTyping : text + pendingTyping;
                selectAll = false;
                pendingTyping = null;
                if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
                GUI.changed = true;
            }
            if (recording) drawing.Add("field" + (focusKey == key ? "*" : "") + ": " + (password ? new string('*', text.Length) : text));
            lastLabel = null;
            return text;
        }
        internal static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title)
        {
            if (recording) drawing.Add("== " + title + " ==");
            int outer = windowId;
            windowId = id;
            lastLabel = null;
            try { func?.Invoke(id); }
            catch (ExitGUIException) { }
            finally { windowId = outer; }
            if (recording) drawing.Add("== end of " + title + " ==");
            return rect;
        }

        internal static bool HasClickable(string label)
        {
            return lastDrawn.Any(l => l == "[" + label + "]" || l == "[x] " + label || l == "[ ] " + label || l.Split(new[] { " | " }, StringSplitOptions.None).Any(p => p == "[" + label + "]" || p == "<" + label + ">")
                || Same(l, label) || l.EndsWith(": " + label) || lastFieldKeys.Contains(label));
        }
        internal static bool HasField => lastFieldKeys.Count > 0;
        internal static void Type(string text)
        {
            if (focusKey == null || !lastFieldKeys.Contains(focusKey)) { focusKey = lastFieldKeys.LastOrDefault(); selectAll = true; }
            pendingTyping = (pendingTyping ?? "") + text;
        }
    }
}
