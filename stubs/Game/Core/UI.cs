// Stand-in of the game's own assembly (not the real game): the UI framework — LazyUI, widgets and windows,
// the window stack, buttons, labels and text styles, gamepad navigation and UI helpers.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LazyBearTechnology;

namespace LazyBearTechnology
{
    public class LazyWidgetDataBase { }

    public class LazyWidget<T> : MonoBehaviour
    {
        protected T data;
        public bool IsShown { get; protected set; }

        public virtual void Init()
        {
            LazyUI.Register(this);
        }

        public virtual void Draw(T data)
        {
            this.data = data;
        }

        public virtual void Show()
        {
            IsShown = true;
            gameObject.SetActive(true);
        }

        public virtual void Hide()
        {
            IsShown = false;
            gameObject.SetActive(false);
        }
    }

    public class LazyWindow<T> : LazyWidget<T>
    {
        [SerializeField] protected LazyButton closeButton;
        [SerializeField] protected bool isModalWindow;
        [SerializeField] private string openSoundId = "window_open";
        [SerializeField] private string closeSoundId = "window_close";

        protected GamepadNavigationController GamepadNavigationController => GetComponent<GamepadNavigationController>();

        public override void Init()
        {
            base.Init();
            if (closeButton != null)
            {
                closeButton.onClick.RemoveAllListeners();
                closeButton.onClick.AddListener(Close);
            }
        }

        public virtual void Open(T data)
        {
            Draw(data);
            Show();
            GamepadNavigationController?.ReinitItems();
            LazyWindowsStackController.Push(this, isModalWindow);
            if (!string.IsNullOrEmpty(openSoundId)) LazyAudio.PlayAndForget(openSoundId);
        }

        public virtual void Close()
        {
            if (!IsShown) return;
            Hide();
            LazyWindowsStackController.Remove(this);
            if (!string.IsNullOrEmpty(closeSoundId)) LazyAudio.PlayAndForget(closeSoundId);
        }

        protected virtual bool OnPressedBack()
        {
            Close();
            return true;
        }

        protected virtual void TestDraw() { }

        protected virtual void Update()
        {
            if (!IsShown || !LazyInput.IsInputActive() || LazyWindowsStackController.ActiveWindow != (object)this) return;
            if (LazyWindowsStackController.BackHandledFrame == Time.frameCount) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                LazyWindowsStackController.BackHandledFrame = Time.frameCount;
                OnPressedBack();
            }
        }
    }

    public static class LazyWindowsStackController
    {
        private static readonly List<MonoBehaviour> stack = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> modal = new List<MonoBehaviour>();
        public static int BackHandledFrame = -1;

        public static MonoBehaviour ActiveWindow
        {
            get
            {
                stack.RemoveAll(w => w == null);
                return stack.Count > 0 ? stack[stack.Count - 1] : null;
            }
        }

        public static bool HasAnyModalWindowOpened
        {
            get
            {
                modal.RemoveAll(w => w == null);
                return modal.Count > 0;
            }
        }

        public static void Push(MonoBehaviour window, bool isModal)
        {
            Remove(window);
            stack.Add(window);
            if (isModal) modal.Add(window);
        }

        public static void Remove(MonoBehaviour window)
        {
            stack.Remove(window);
            modal.Remove(window);
        }
    }

    public class LazyUI : MonoBehaviour
    {
        private static readonly List<MonoBehaviour> elements = new List<MonoBehaviour>();
        public static float ScaleFactor = 1f;

        public static void Register(MonoBehaviour element)
        {
            if (!elements.Contains(element)) elements.Add(element);
        }

        private static T Find<T>() where T : class
        {
            elements.RemoveAll(e => e == null);
            foreach (var e in elements)
                if (e is T found) return found;
            return null;
        }

        public static T Get<T>() where T : class => Find<T>();

        public static T GetWindow<T>() where T : class => Find<T>();

        public static T GetElement<T>() where T : class => Find<T>();
    }
}

public class IconTransition
{
    public Image targetImage;
    public Sprite normal;
    public Sprite highlighted;
}

public class GamepadNavigationItem : MonoBehaviour
{
    public Action onSelect;
}

public class GamepadNavigationController : MonoBehaviour
{
    public GamepadNavigationItem FocusedItem;
    public List<GamepadNavigationItem> items = new List<GamepadNavigationItem>();

    public void ReinitItems()
    {
        items.Clear();
        items.AddRange(GetComponentsInChildren<GamepadNavigationItem>());
        if (!items.Contains(FocusedItem)) FocusedItem = items.Count > 0 ? items[0] : null;
    }
}

public class LazyButton : Button
{
    public string LazyUIElementId;
    [SerializeField] private List<IconTransition> iconTransitions = new List<IconTransition>();

    public void SetCallbacksIntoGamepadNavigationItem()
    {
        var item = GetComponent<GamepadNavigationItem>();
        if (item != null) item.onSelect = () => onClick.Invoke();
    }
}

public class LocalizedLabel : MonoBehaviour
{
    public string langToken;
    public bool IgnoreLocalize;

    public void Localize()
    {
        if (IgnoreLocalize) return;
        var text = GetComponent<TMP_Text>();
        if (text != null) text.text = LLBase.L(langToken);
    }
}

public class StaticFontLabel : MonoBehaviour
{
    public TMP_FontAsset font;
}

public class LocalizedFontAsset : ScriptableObject
{
    public Dictionary<string, TMP_FontAsset> fonts = new Dictionary<string, TMP_FontAsset>();
    public TMP_FontAsset defaultFont;

    public TMP_FontAsset GetFontAssetFor(string language, bool staticFont, bool fallbackToDefault) =>
        language != null && fonts.TryGetValue(language, out var font) ? font : (fallbackToDefault ? defaultFont : null);
}

public class TextStyleData
{
    public bool isAlwaysStaticFont;
}

public class TextStyle : ScriptableObject
{
    public LocalizedFontAsset Font;
    public TextStyleData data = new TextStyleData();

    public void ApplyStyleAndLanguage(TMP_Text label, string language, bool force, Material material, Color? outlineColor, Action onApplied)
    {
        if (label == null || Font == null) return;
        var font = Font.GetFontAssetFor(language, data != null && data.isAlwaysStaticFont, true);
        if (font != null) label.font = font;
        if (outlineColor.HasValue) label.outlineColor = outlineColor.Value;
        onApplied?.Invoke();
    }
}

public class TextStyleComponent : MonoBehaviour
{
    public TextStyle CurrentTextStyle;
    [SerializeField] private bool hasCustomOutlineColor;
    [SerializeField] private Color customOutlineColor;
}

public static class LabelSizeCalculator
{
    public static float CalculateFitWidth(TMP_Text label, string text, float maxWidth)
    {
        float size = label != null ? label.fontSize : 14f;
        return Mathf.Min((text ?? "").Length * size * 0.5f, maxWidth);
    }
}

public class SmoothMouseWheelScroll : MonoBehaviour
{
    public float speed;

    public static SmoothMouseWheelScroll Ensure(ScrollRect scroll, float speed)
    {
        var smooth = scroll.GetComponent<SmoothMouseWheelScroll>() ?? scroll.gameObject.AddComponent<SmoothMouseWheelScroll>();
        smooth.speed = speed;
        return smooth;
    }
}

public class UIMouseTooltip : MonoBehaviour
{
    public Action onShow;
    public bool hideOnExit;
    public bool disableChildRaycasts;

    public static UIMouseTooltip AttachCustom(GameObject target, Action onShow, bool hideOnExit, bool disableChildRaycasts)
    {
        var tooltip = target.GetComponent<UIMouseTooltip>() ?? target.AddComponent<UIMouseTooltip>();
        tooltip.onShow = onShow;
        tooltip.hideOnExit = hideOnExit;
        tooltip.disableChildRaycasts = disableChildRaycasts;
        return tooltip;
    }
}

public static class UITooltip
{
    public static string shownHeader;
    public static string shownText;

    public static bool ShowSimpleInfo(RectTransform rect, string text, Vector2 offset = default, string header = null)
    {
        shownText = text;
        shownHeader = header;
        return true;
    }
}

namespace UnityEngine.UI
{
    public static class UIExtensions
    {
        public static string FontIcon(string id) => "<sprite name=\"" + id + "\">";

        public static void RefreshContentFitter(RectTransform rect)
        {
            if (rect == null) return;
            LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
        }

        public static void RefreshContentFitterAndDisable(RectTransform rect)
        {
            if (rect == null) return;
            RefreshContentFitter(rect);
            foreach (var fitter in rect.GetComponentsInChildren<ContentSizeFitter>(true)) fitter.enabled = false;
        }
    }
}
