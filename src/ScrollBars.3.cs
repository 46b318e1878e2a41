/*
 * Builds a vertical Unity scroll bar for a ScrollRect in code and styles it after a slider found
 * in the Settings window. Add first looks up that slider's track and fill images. It then creates
 * the bar, its sliding area and its handle as children of the scroll rect's own transform, and
 * wires them to a Scrollbar that the ScrollRect drives. CopyLook is the one place a borrowed image
 * is applied; when nothing could be borrowed, each part falls back to a fixed color, so the bar is
 * built either way.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GK2Coop;

/// <summary>
/// A scroll bar on a list of rows. Its look is copied from the Settings window's slider:
/// the bar takes the slider's track and the handle takes the slider's fill.
///
/// The bar sits at the scroll rect's right edge. If there is room beside the rows, it is
/// placed halfway into that gap. If there is no room, it sits just inside the frame.
/// </summary>
internal static class ScrollBars
{
    /// The width of the bar.
    const float Width = 4f;

    /// The gap between the bar and the frame's edge when the rows leave no room.
    const float Gap = 3f;

    /// <summary>
    /// Puts a bar on the scroll rect's right.
    /// <param name="rowsWidth"> is the width each row needs; the room left beside the rows
    /// decides where the bar goes.</param>
    /// </summary>
    public static void Add(ScrollRect scroll, float rowsWidth)
    {
        // Both stay null if the window or its slider is missing or the lookup throws, and CopyLook
        // then uses the fallback colors.
        Image track = null;
        Image fill = null;
        try
        {
            var settings = LazyBearTechnology.LazyUI.GetWindow<UIGameSettingsWindow>();
            var slider = settings != null ? settings.GetComponentInChildren<Slider>(true) : null;
            if (slider != null)
            {
                fill = slider.fillRect != null ? slider.fillRect.GetComponent<Image>() : null;
                // The track is the first image under the slider that is neither the fill nor
                // inside the handle or fill subtrees, so the knob and the filled part are never
                // taken for the background.
                track = slider
                    .GetComponentsInChildren<Image>(true)
                    .FirstOrDefault(i =>
                        i != fill
                        && (slider.handleRect == null || !i.transform.IsChildOf(slider.handleRect))
                        && (slider.fillRect == null || !i.transform.IsChildOf(slider.fillRect)));
            }
        }
        catch (System.Exception ex)
        {
            CoopLog.Debug("The Settings window's slider wasn't there to copy the scroll bar's look from: " + ex.Message);
        }

        var view = (RectTransform)scroll.transform;
        var layer = scroll.gameObject.layer;
        var width = view.rect.width;
        // Half the width the rows leave free. Example: a 300-wide view with 280-wide rows gives a
        // gap of 10, which is at least 5, so inset is -(10 - 4) / 2 = -3 and the 4-wide bar spans
        // 3 to 7 in from the right edge, centred 5 in, halfway into the gap. With a gap under 5,
        // inset is 3 + 4 = 7 and the bar spans 3 to 7 beyond the view's right edge.
        var gap = (width - rowsWidth) / 2f;
        var inset = gap >= 5f ? -(gap - Width) / 2f : Gap + Width;

        var barGo = new GameObject("GK2Coop rows bar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
        barGo.layer = layer;
        var bar = (RectTransform)barGo.transform;
        bar.SetParent(view, false);
        // Anchored to the right edge over the full height, with the pivot on the right, so the x
        // offset measures from that edge to the bar's right side.
        bar.anchorMin = new Vector2(1f, 0f);
        bar.anchorMax = new Vector2(1f, 1f);
        bar.pivot = new Vector2(1f, 0.5f);
        bar.sizeDelta = new Vector2(Width, 0f);
        bar.anchoredPosition = new Vector2(inset, 0f);
        CopyLook(barGo.GetComponent<Image>(), track, new Color(0.08f, 0.07f, 0.07f, 0.85f));

        var area = new GameObject("Sliding Area", typeof(RectTransform)) { layer = layer };
        var handleArea = (RectTransform)area.transform;
        handleArea.SetParent(bar, false);
        handleArea.anchorMin = Vector2.zero;
        handleArea.anchorMax = Vector2.one;
        // One unit of padding at the top and bottom keeps the handle inside the track's ends.
        handleArea.offsetMin = new Vector2(0f, 1f);
        handleArea.offsetMax = new Vector2(0f, -1f);

        // The handle takes the look of the slider's fill.
        var handleGo = new GameObject("Handle", typeof(RectTransform), typeof(Image)) { layer = layer };
        var handle = (RectTransform)handleGo.transform;
        handle.SetParent(handleArea, false);
        // Only the offsets are zeroed; the Scrollbar sets the handle's anchors itself from its
        // value and size.
        handle.offsetMin = Vector2.zero;
        handle.offsetMax = Vector2.zero;
        var knob = handleGo.GetComponent<Image>();
        CopyLook(knob, fill, new Color(0.66f, 0.54f, 0.23f, 1f));

        var scrollbar = barGo.GetComponent<Scrollbar>();
        scrollbar.handleRect = handle;
        scrollbar.targetGraphic = knob;
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        // With no navigation, keyboard or gamepad moves never select the bar.
        scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
        // Only a slight tint on highlight and press, so that the handle keeps its own color.
        var colors = scrollbar.colors;
        // The ColorBlock multiplies the handle image's color, so channels just over 1 brighten it
        // and channels under 1 darken it.
        colors.highlightedColor = new Color(1.15f, 1.15f, 1.10f, 1f);
        colors.pressedColor = new Color(0.85f, 0.85f, 0.80f, 1f);
        scrollbar.colors = colors;

        scroll.verticalScrollbar = scrollbar;
        // AutoHide hides the bar whenever the rows fit inside the view.
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        scroll.verticalScrollbarSpacing = 0f;
    }

    /// <summary>Takes one of the game's own graphics for ours; without one, the fallback's color.</summary>
    static void CopyLook(Image image, Image from, Color fallback)
    {
        // A source image with no sprite counts as missing, and only the fallback color is applied.
        if (from == null || from.sprite == null)
        {
            image.color = fallback;
            return;
        }

        image.sprite = from.sprite;
        image.color = from.color;
        image.material = from.material;
        image.pixelsPerUnitMultiplier = from.pixelsPerUnitMultiplier;
        // A sprite with any nonzero border is drawn nine-sliced, so its edges keep their size when
        // it is stretched to the bar's 4-unit width and full height; a borderless sprite is
        // stretched whole.
        image.type = from.sprite.border.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple;
    }
}
