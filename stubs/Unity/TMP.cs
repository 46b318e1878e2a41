// Stand-in of TextMeshPro (not TextMeshPro): TMP_Text / TextMeshProUGUI / TextMeshPro holding their text and
// settings (preferred sizes measured as fontSize/2 per character and 1.2 x fontSize per line), TMP_InputField
// holding typed text and raising its events, TMP_FontAsset and the option enums.
// Typing (StandIn.TypeText) goes to the focused field: the first typing after the field is activated replaces
// its text (TMP selects all on focus), later typing appends; Return submits a single-line field, Escape
// cancels it, Backspace removes the last character.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        protected string m_text = "";
        public virtual string text
        {
            get { return m_text; }
            set { m_text = value ?? ""; }
        }
        /// <summary>
        /// font, alignment, enableAutoSizing, overflowMode and the outline are only stored and
        /// never change the measured size; TMP's auto sizing picks a font size between its limits
        /// to fit the rect.
        /// </summary>
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableAutoSizing { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public Color32 outlineColor { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }

        internal static string Plain(string s, bool rich) { return rich ? Regex.Replace(s ?? "", "<[^>]*>", "") : s ?? ""; }
        string Shown() { return Plain(m_text, richText); }

        public Vector2 GetPreferredValues() { return Measure(Shown(), float.PositiveInfinity); }
        public Vector2 GetPreferredValues(string text) { return Measure(Plain(text, richText), float.PositiveInfinity); }
        public Vector2 GetPreferredValues(float width, float height) { return Measure(Shown(), width); }
        public Vector2 GetPreferredValues(string text, float width, float height) { return Measure(Plain(text, richText), width); }
        Vector2 Measure(string s, float wrapWidth)
        {
            float charW = fontSize * 0.5f + characterSpacing, lineH = fontSize * 1.2f + lineSpacing;
            float marginW = margin.x + margin.z, marginH = margin.y + margin.w;
            float avail = wrapWidth - marginW;
            bool wrap = (textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace) && avail > 0f && !float.IsInfinity(avail);
            float widest = 0f; int lines = 0;
            foreach (var line in (s ?? "").Split('\n'))
            {
                float w = line.Length * charW;
                int count = wrap && w > avail ? (int)Math.Ceiling(w / avail) : 1;
                lines += count;
                widest = Math.Max(widest, wrap ? Math.Min(w, avail) : w);
            }
            if ((s ?? "").Length == 0) lines = 0;
            return new Vector2(widest + marginW, lines * lineH + marginH);
        }
        float RectWidth => rectTransform != null ? rectTransform.rect.width : float.PositiveInfinity;
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => Measure(Shown(), RectWidth).y;
        public Bounds textBounds
        {
            get
            {
                var size = Measure(Shown(), RectWidth);
                return new Bounds(Vector3.zero, new Vector3(size.x, size.y, 0f));
            }
        }
        /// <summary>
        /// Both overloads do nothing here, while TMP rebuilds the text mesh and its textInfo at
        /// once.
        /// </summary>
        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing = false) { }
        public float minWidth => 0f;
        public float flexibleWidth => -1f;
        public float minHeight => 0f;
        public float flexibleHeight => -1f;
        public int layoutPriority => 0;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        string m_Text = "";
        string originalText = "";
        bool selectAllPending;
        int caret;
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public OnValidateInput onValidateInput { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool onFocusSelectAll { get; set; } = true;
        public char asteriskChar { get; set; } = '*';
        public bool isFocused { get; private set; }
        public int caretPosition { get { return caret; } set { caret = Mathf.Clamp(value, 0, m_Text.Length); selectAllPending = false; } }
        public int stringPosition { get { return caret; } set { caretPosition = value; } }

        public string text { get { return m_Text; } set { SetText(value, true); } }
        public void SetTextWithoutNotify(string input) { SetText(input, false); }
        void SetText(string value, bool sendCallback)
        {
            value = value ?? "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == m_Text) { UpdateLabel(); return; }
            m_Text = value;
            caret = Math.Min(caret, m_Text.Length);
            UpdateLabel();
            if (sendCallback) onValueChanged.Invoke(m_Text);
        }
        void UpdateLabel()
        {
            if (textComponent != null)
                textComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string(asteriskChar, m_Text.Length) : m_Text;
            if (placeholder != null) placeholder.enabled = m_Text.Length == 0;
        }

        /// <summary>
        /// Focus is taken at once here; TMP only takes it at its next update, so there isFocused
        /// turns true a frame later.
        /// </summary>
        public void ActivateInputField()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            if (!isFocused)
            {
                isFocused = true;
                originalText = m_Text;
                selectAllPending = onFocusSelectAll;
                caret = m_Text.Length;
            }
            UIInput.lastInputField = this;
        }
        public void DeactivateInputField() { DeactivateInputField(false); }
        /// <summary>
        /// clearSelection is ignored here, while TMP uses it to decide whether the selected range
        /// is dropped.
        /// </summary>
        public void DeactivateInputField(bool clearSelection)
        {
            if (!isFocused) return;
            isFocused = false;
            selectAllPending = false;
            onEndEdit.Invoke(m_Text);
        }
        public override void OnSelect(BaseEventData eventData)
        {
            onSelect.Invoke(m_Text);
            ActivateInputField();
        }
        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            onDeselect.Invoke(m_Text);
        }
        public virtual void OnPointerClick(PointerEventData eventData) { ActivateInputField(); }
        protected virtual void OnDisable() { DeactivateInputField(); }

        // Called by StandIn with typed characters while the field has the keyboard.
        internal void Typed(string typed)
        {
            if (!isFocused || readOnly) return;
            if (selectAllPending) { selectAllPending = false; SetText("", true); caret = 0; }
            foreach (char raw in typed)
            {
                char c = raw;
                if (c == '\n' || c == '\r') { if (lineType != LineType.MultiLineNewline) continue; }
                // Only IntegerNumber, Pin and DecimalNumber are filtered here, and DecimalNumber
                // lets any number of '.' through; TMP allows a single decimal point and also
                // filters Alphanumeric, Name and EmailAddress content, which pass every character
                // here.
                if (onValidateInput != null) c = onValidateInput(m_Text, caret, c);
                else if ((contentType == ContentType.IntegerNumber || contentType == ContentType.Pin) && !char.IsDigit(c) && !(c == '-' && caret == 0)) c = '\0';
                else if (contentType == ContentType.DecimalNumber && !char.IsDigit(c) && c != '.' && !(c == '-' && caret == 0)) c = '\0';
                if (c == '\0') continue;
                if (characterLimit > 0 && m_Text.Length >= characterLimit) break;
                int at = Math.Min(caret, m_Text.Length);
                SetText(m_Text.Insert(at, c.ToString()), true);
                caret = at + 1;
            }
        }
        /// <summary>
        /// Only Backspace, Return or KeypadEnter, and Escape act here; TMP also handles Delete, the
        /// arrow keys, Home, End and clipboard shortcuts.
        /// </summary>
        internal void Key(KeyCode key)
        {
            if (!isFocused) return;
            if (key == KeyCode.Backspace)
            {
                if (selectAllPending) { selectAllPending = false; SetText("", true); caret = 0; return; }
                if (caret > 0 && m_Text.Length > 0) { int at = Math.Min(caret, m_Text.Length); SetText(m_Text.Remove(at - 1, 1), true); caret = at - 1; }
            }
            else if ((key == KeyCode.Return || key == KeyCode.KeypadEnter) && lineType != LineType.MultiLineNewline)
            {
                onSubmit.Invoke(m_Text);
                DeactivateInputField();
            }
            else if (key == KeyCode.Escape)
            {
                if (restoreOriginalTextOnEscape) SetText(originalText, true);
                DeactivateInputField();
            }
        }
    }
}
