// Stand-in of the Unity engine (not Unity): what the host's part feeds in and reads back through StandIn —
// clicks on labelled controls, typing, keys reaching the focused TMP_InputField, and the text on screen.
// A click on a label goes, in this order, to: an active uGUI control (any component with an onClick
// UnityEvent, Button, Toggle) whose own texts include the label (it takes the EventSystem's selection first, as
// a press does, so a focused field loses the keyboard), an active TMP_InputField showing that text or
// placeholder (it gets selected and focused), an active TMP_InputField near a plain text with that label (in
// the text's parent, up to three levels), then an IMGUI control drawn in the last OnGUI pass.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    static class UIInput
    {
        internal static TMP_InputField lastInputField;

        internal static TMP_InputField FocusedField()
        {
            var es = EventSystem.current;
            var sel = es != null ? es.currentSelectedGameObject : null;
            var f = sel != null ? sel.GetComponent<TMP_InputField>() : null;
            if (f != null && f.isFocused && f.isActiveAndEnabled) return f;
            if (lastInputField != null && lastInputField.isFocused && lastInputField.isActiveAndEnabled) return lastInputField;
            return null;
        }

        internal static void BeforeUpdate()
        {
            var f = FocusedField();
            if (f == null) return;
            foreach (var k in new[] { KeyCode.Backspace, KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Escape })
                if (Input.down.Contains(k) && f.isFocused) f.Key(k);
        }

        internal static void Type(string text)
        {
            var f = FocusedField();
            if (f != null) { f.Typed(text ?? ""); return; }
            if (GUIRunner.HasField) { GUIRunner.Type(text ?? ""); return; }
            Debug.LogWarning("StandIn: nothing has the keyboard; typed text dropped: " + text);
        }

        static readonly Dictionary<Type, MemberInfo> onClickMember = new Dictionary<Type, MemberInfo>();
        static UnityEvent OnClickOf(Component c)
        {
            var t = c.GetType();
            if (!onClickMember.TryGetValue(t, out var m))
            {
                m = (MemberInfo)t.GetProperty("onClick", BindingFlags.Public | BindingFlags.Instance) ?? t.GetField("onClick", BindingFlags.Public | BindingFlags.Instance);
                onClickMember[t] = m;
            }
            object v = m is PropertyInfo p ? p.GetValue(c) : m is FieldInfo fi ? fi.GetValue(c) : null;
            return v as UnityEvent;
        }

        static bool Matches(string shown, string label)
        {
            return GUIRunner.Same(TMP_Text.Plain(shown, true), label);
        }
        static IEnumerable<string> TextsOf(Component c)
        {
            return c.GetComponentsInChildren<TMP_Text>().Where(t => t.isActiveAndEnabled).Select(t => t.text);
        }

        internal static bool Click(string label)
        {
            var comps = Object.FindObjectsOfType<Component>();
            foreach (var c in Enumerable.Reverse(comps))
            {
                if (c is Transform || c is TMP_InputField) continue;
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                if (c is Selectable s && !s.IsInteractable()) continue;
                bool clickable = c is Toggle || (c is Button) || OnClickOf(c) != null;
                if (!clickable || !TextsOf(c).Any(t => Matches(t, label))) continue;
                // As Unity's event system does on a press: a selectable control takes the selection (anything else
                // clears it), so a text field that had it loses the keyboard.
                var es = EventSystem.current;
                if (es != null) es.SetSelectedGameObject(c is Selectable ? c.gameObject : null);
                if (c is IPointerClickHandler h) h.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, clickCount = 1 });
                else OnClickOf(c).Invoke();
                return true;
            }
            foreach (var f in Enumerable.Reverse(comps.OfType<TMP_InputField>().ToArray()))
            {
                if (!f.isActiveAndEnabled || !f.IsInteractable()) continue;
                bool shows = Matches(f.text, label) || (f.placeholder is TMP_Text ph && Matches(ph.text, label));
                if (!shows) continue;
                Focus(f);
                return true;
            }
            foreach (var t in Enumerable.Reverse(comps.OfType<TMP_Text>().ToArray()))
            {
                if (!t.isActiveAndEnabled || !Matches(t.text, label) || t.GetComponentInParent<TMP_InputField>() != null) continue;
                var near = t.transform.parent;
                for (int up = 0; up < 3 && near != null; up++, near = near.parent)
                {
                    var f = near.GetComponentsInChildren<TMP_InputField>().FirstOrDefault(x => x.isActiveAndEnabled && x.IsInteractable());
                    if (f == null) continue;
                    Focus(f);
                    return true;
                }
            }
            if (GUIRunner.HasClickable(label)) { GUIRunner.queuedClicks.Add(label); return true; }
            return false;
        }
        static void Focus(TMP_InputField f)
        {
            var es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(f.gameObject);
            f.ActivateInputField();
        }

        // Lines of text on screen: active, enabled texts (TMP_Text) in hierarchy order of the root objects (in
        // the order they were made), skipping disabled Canvases and CanvasGroups with alpha 0; buttons as
        // [label], toggles as [x]/[ ], input fields as "field: text"; then what the last IMGUI pass drew.
        internal static List<string> ScreenText()
        {
            var lines = new List<string>();
            var roots = Object.LiveSnapshot().OfType<GameObject>().Where(g => g.transform != null && g.transform.parent == null && g.activeInHierarchy)
                .OrderBy(g => g.GetInstanceID()).ToList();
            foreach (var root in roots) Collect(root.transform, lines, true);
            lines.AddRange(GUIRunner.lastDrawn);
            return lines;
        }
        static void Collect(Transform t, List<string> lines, bool visible)
        {
            if (!t.gameObject.activeInHierarchy) return;
            var group = t.GetComponent<CanvasGroup>();
            if (group != null && group.enabled && group.alpha <= 0f) return;
            var canvas = t.GetComponent<Canvas>();
            if (canvas != null && !canvas.enabled) return;
            var field = t.GetComponent<TMP_InputField>();
            if (field != null && field.enabled && field.text.Length == 0 && !(field.placeholder is TMP_Text ph && ph.isActiveAndEnabled && ph.text.Length > 0))
                lines.Add("field" + (field.isFocused ? "*" : "") + ": ");
            foreach (var text in t.GetComponents<TMP_Text>())
                if (text.enabled) Add(lines, text, TMP_Text.Plain(text.text, text.richText));
            foreach (Transform child in t) Collect(child, lines, visible);
        }
        static void Add(List<string> lines, TMP_Text text, string plain)
        {
            if (string.IsNullOrWhiteSpace(plain)) return;
            var field = text.GetComponentInParent<TMP_InputField>();
            if (field != null)
            {
                if (field.textComponent == text) lines.Add("field" + (field.isFocused ? "*" : "") + ": " + plain);
                else if (field.placeholder == text) lines.Add("field" + (field.isFocused ? "*" : "") + " (" + plain + ")");
                else lines.Add(plain);
                return;
            }
            var toggle = text.GetComponentInParent<Toggle>();
            if (toggle != null) { lines.Add((toggle.isOn ? "[x] " : "[ ] ") + plain); return; }
            var clickable = text.GetComponentsInParent<Component>().FirstOrDefault(c => c is Button || (!(c is Transform) && !(c is TMP_Text) && OnClickOf(c) != null));
            lines.Add(clickable != null ? "[" + plain + "]" : plain);
        }
    }
}
