/*
 * Builds a vertical Scrollbar by hand and attaches it to a ScrollRect. The Settings window's first
 * slider is searched for a groove image and a fill image. A track, a sliding area and a handle are
 * then created as children of the scroll view, and CopyLook gives each part either the borrowed
 * sprite or a fallback colour. The bar hides itself whenever the content fits.
 */
using System;
using System.Linq;
using LazyBearTechnology;
using UnityEngine;
using UnityEngine.UI;

namespace GK2Coop
{
    // A bar you can grab and drag, on the Settings window's look: the window's
    // first slider is looked at, and the pictures of its groove and its fill
    // are reused; where they aren't there, plain colours stand in.
    internal static class ScrollBars
    {
        private const float Width = 4f;     // the groove's width
        private const float Gap = 3f;       // between the groove and the rows

        // Put beside a scroll view 'rowsWidth' wide, and make it the view's
        // ScrollRect.verticalScrollbar.
        public static void Add(ScrollRect scroll, float rowsWidth)
        {
            // These stay null if the window or slider is missing or the lookup throws, and
            // CopyLook then uses plain colours.
            Slider slider = null;
            Image groove = null, fill = null;
            try
            {
                UIGameSettingsWindow settings = LazyUI.GetWindow<UIGameSettingsWindow>();
                slider = settings != null ? settings.GetComponentInChildren<Slider>(true) : null;
                if (slider != null)
                {
                    fill = slider.fillRect != null ? slider.fillRect.GetComponent<Image>() : null;
                    // The groove is the first image on the slider that is neither the fill nor
                    // inside the handle or the fill; this can be the slider's own image.
                    groove = slider.GetComponentsInChildren<Image>(true)
                        .FirstOrDefault(i => i != fill
                            && !(slider.handleRect != null && i.transform.IsChildOf(slider.handleRect))
                            && !(slider.fillRect != null && i.transform.IsChildOf(slider.fillRect)));
                }
            }
            catch (Exception e) { CoopLog.Debug("The Settings window's slider wasn't there to copy the scroll bar's look from: " + e.Message); }

            RectTransform rows = (RectTransform)scroll.transform;
            int layer = scroll.gameObject.layer;

            // Only beside the rows, not into their panel: the groove sits in the
            // middle of the space the rows leave on each side.
            float space = (rows.rect.width - rowsWidth) / 2f;
            // With a 400 wide view and 360 wide rows, space is 20 and the bar's right edge sits 8
            // left of the view's edge, centring the 4 wide bar in the 20 margin. If the margin is
            // under 5, the bar sits 7 (Width plus Gap) right of the edge, outside the view.
            float overlap = space >= Width + 1f ? -(space - Width) / 2f : Width + Gap;

            GameObject trackGo = new GameObject("GK2Coop rows bar",
                typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            trackGo.layer = layer;
            RectTransform track = (RectTransform)trackGo.transform;
            track.SetParent(rows, false);
            // The track is anchored to the right edge and stretched over the full height, with a
            // width of Width.
            track.anchorMin = new Vector2(1f, 0f);
            track.anchorMax = new Vector2(1f, 1f);
            track.pivot = new Vector2(1f, 0.5f);
            track.sizeDelta = new Vector2(Width, 0f);
            track.anchoredPosition = new Vector2(overlap, 0f);
            CopyLook(trackGo.GetComponent<Image>(), groove, new Color(0.08f, 0.07f, 0.07f, 0.85f));

            RectTransform slide = (RectTransform)new GameObject("Sliding Area", typeof(RectTransform)) { layer = layer }.transform;
            slide.SetParent(track, false);
            slide.anchorMin = Vector2.zero;
            slide.anchorMax = Vector2.one;
            // The handle slides in an area 1 unit shorter than the track at the top and at the
            // bottom.
            slide.offsetMin = new Vector2(0f, 1f);
            slide.offsetMax = new Vector2(0f, -1f);

            GameObject knobGo = new GameObject("Handle", typeof(RectTransform), typeof(Image)) { layer = layer };
            RectTransform knob = (RectTransform)knobGo.transform;
            knob.SetParent(slide, false);
            // The offsets are zero because the Scrollbar sets the handle's anchors from its value
            // and size.
            knob.offsetMin = Vector2.zero;
            knob.offsetMax = Vector2.zero;
            Image knobImage = knobGo.GetComponent<Image>();
            CopyLook(knobImage, fill, new Color(0.66f, 0.54f, 0.23f, 1f));

            Scrollbar bar = trackGo.GetComponent<Scrollbar>();
            bar.handleRect = knob;
            bar.targetGraphic = knobImage;
            bar.direction = Scrollbar.Direction.BottomToTop;
            // With no navigation, keyboard or pad focus never lands on the bar.
            bar.navigation = new Navigation { mode = Navigation.Mode.None };
            ColorBlock colors = bar.colors;
            // Tints multiply the handle's colour, so values above 1 brighten it on hover and
            // values below 1 darken it when pressed.
            colors.highlightedColor = new Color(1.15f, 1.15f, 1.1f, 1f);
            colors.pressedColor = new Color(0.85f, 0.85f, 0.8f, 1f);
            bar.colors = colors;

            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            scroll.verticalScrollbarSpacing = 0f;
        }

        private static void CopyLook(Image image, Image from, Color fallback)
        {
            if (from == null || from.sprite == null) { image.color = fallback; return; }
            image.sprite = from.sprite;
            image.color = from.color;
            image.material = from.material;
            image.pixelsPerUnitMultiplier = from.pixelsPerUnitMultiplier;
            // A sprite with borders is drawn sliced, so its edges keep their size when it is
            // stretched to the bar's length.
            image.type = from.sprite.border.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple;
        }
    }
}
