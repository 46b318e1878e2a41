using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.UI;

namespace GK2Coop;

/// <summary>A vertical scroll bar for a <see cref="ScrollRect"/>, placed at the scroll area's
/// right edge and dressed in the Settings window's slider look when that can be found; a flat
/// look otherwise.</summary>
internal static class ScrollBars
{
    private const float Width = 4f;
    private const float Gap = 3f;

    /// <summary><paramref name="rowsWidth"/> is how wide the scroll area's own contents really are
    /// (the bar goes by spare width, not by where the area's edge happens to be).</summary>
    public static void Add(ScrollRect scroll, float rowsWidth)
    {
        Slider slider = null;
        Image track = null, fill = null;
        try
        {
            var window = LazyUI.GetWindow<UIGameSettingsWindow>();
            slider = window != null ? window.GetComponentInChildren<Slider>(true) : null;
            if (slider != null)
            {
                fill = slider.fillRect != null ? slider.fillRect.GetComponent<Image>() : null;
                // The track: the slider's image that is neither the fill nor part of the handle.
                track = slider.GetComponentsInChildren<Image>(true).FirstOrDefault(i =>
                    i != fill
                    && !(slider.handleRect != null && i.transform.IsChildOf(slider.handleRect))
                    && !(slider.fillRect != null && i.transform.IsChildOf(slider.fillRect)));
            }
        }
        catch (System.Exception ex)
        {
            CoopLog.Debug("The Settings window's slider wasn't there to copy the scroll bar's look from: " + ex.Message);
        }

        var area = (RectTransform)scroll.transform;
        int layer = scroll.gameObject.layer;
        // Sit in the spare room beside the rows when there is enough of it; otherwise just outside
        // the area's edge.
        float belowEdge = (area.rect.width - rowsWidth) / 2f;
        float push = belowEdge >= Width + 1f ? -(belowEdge - Width) / 2f : Width + Gap;

        var bar = new GameObject("GK2Coop rows bar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
        bar.layer = layer;
        var rect = (RectTransform)bar.transform;
        rect.SetParent(area, false);
        rect.anchorMin = new Vector2(1f, 0f);
        rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(1f, 0.5f);
        rect.sizeDelta = new Vector2(Width, 0f);
        rect.anchoredPosition = new Vector2(push, 0f);
        CopyLook(bar.GetComponent<Image>(), track, new Color(0.08f, 0.07f, 0.07f, 0.85f));

        var sliding = new GameObject("Sliding Area", typeof(RectTransform)) { layer = layer };
        var slidingRect = (RectTransform)sliding.transform;
        slidingRect.SetParent(rect, false);
        slidingRect.anchorMin = Vector2.zero;
        slidingRect.anchorMax = Vector2.one;
        slidingRect.offsetMin = new Vector2(0f, 1f);
        slidingRect.offsetMax = new Vector2(0f, -1f);

        var knob = new GameObject("Handle", typeof(RectTransform), typeof(Image)) { layer = layer };
        var knobRect = (RectTransform)knob.transform;
        knobRect.SetParent(slidingRect, false);
        knobRect.offsetMin = Vector2.zero;
        knobRect.offsetMax = Vector2.zero;
        var knobImage = knob.GetComponent<Image>();
        CopyLook(knobImage, fill, new Color(0.66f, 0.54f, 0.23f, 1f));

        var scrollbar = bar.GetComponent<Scrollbar>();
        scrollbar.handleRect = knobRect;
        scrollbar.targetGraphic = knobImage;
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        // Keys move the area themselves; arrows here would fight the two.
        scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
        var colors = scrollbar.colors;
        colors.highlightedColor = new Color(1.15f, 1.15f, 1.1f, 1f);
        colors.pressedColor = new Color(0.85f, 0.85f, 0.8f, 1f);
        scrollbar.colors = colors;

        scroll.verticalScrollbar = scrollbar;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        scroll.verticalScrollbarSpacing = 0f;
    }

    /// <summary>Dresses a scroll bar piece in a copied one's art and tint (Sliced pieces cope with any
    /// size); when the probe failed, a flat piece of its own.</summary>
    private static void CopyLook(Image image, Image from, Color fallback)
    {
        if (from == null || from.sprite == null)
        {
            image.color = fallback;
            return;
        }
        image.sprite = from.sprite;
        image.color = from.color;
        image.material = from.material;
        image.pixelsPerUnitMultiplier = from.pixelsPerUnitMultiplier;
        image.type = from.sprite.border.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple;
    }
}
