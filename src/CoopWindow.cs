/*
 * Builds the co-op menu window on first use and passes open, close and settings requests to it,
 * and supplies a widget that keeps itself beside a label's text. Get caches the window from
 * UICoopWindow.Build; a null result or an exception sets failed, which turns Enabled false and
 * stops later retries. TryOpen and TryOpenSettings return false when no window exists, so callers
 * can take another path. BesideText moves itself every LateUpdate from the label's world corners
 * and text bounds.
 */
using GK2Coop;
using HarmonyLib;
using LazyBearTechnology;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GK2Coop
{
    internal static class CoopWindow
    {
        private static UICoopWindow window;

        public static bool Enabled
        {
            get { return !failed; }
        }

        public static bool IsShown
        {
            get { return window != null && window.IsShown; }
        }

        /// <summary>
        /// An already shown window is not opened again, because Open resets it to the main page and
        /// redraws it.
        /// </summary>
        public static bool TryOpen()
        {
            UICoopWindow built = Get();
            if (built == null)
            {
                return false;
            }
            if (!built.IsShown)
            {
                built.Open(null);
            }
            return true;
        }

        public static void Close()
        {
            if (window != null && window.IsShown)
            {
                window.Close();
            }
        }

        public static bool TryOpenSettings()
        {
            if (!TryOpen())
            {
                return false;
            }
            // TryOpen returned true, so window is set here.
            window.ShowSettings();
            return true;
        }

        public static bool SettingsShown
        {
            get { return IsShown && window.OnSettings; }
        }

        // Set once building has failed, so it is not tried again this session.
        private static bool failed;

        private static UICoopWindow Get()
        {
            // Returns the cached window, or null once building has failed.
            if (window != null || failed)
            {
                return window;
            }
            try
            {
                window = UICoopWindow.Build();
            }
            catch (Exception e)
            {
                CoopLog.Error("Making the co-op menu from the game's windows failed; F8 opens the plain co-op window instead", e);
                window = null;
            }
            if (window == null)
            {
                failed = true;
            }
            return window;
        }
    }

    // Keeps this widget just left of a label's text, centred on the label's
    // height, with a small gap between them.
    internal sealed class BesideText : MonoBehaviour
    {
        private const float Gap = 6f;
        public TMP_Text Label;

        /// <summary>
        /// Reused by every instance so no array is allocated each frame; each call fills it before
        /// reading.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        private void LateUpdate()
        {
            if (Label == null)
            {
                return;
            }
            RectTransform rect = (RectTransform)transform;
            // Positions are in world units; the gap and width are scaled by
            // this widget's own scale.
            float scale = Mathf.Abs(transform.lossyScale.x);
            Label.rectTransform.GetWorldCorners(corners);
            float left = Mathf.Min(Mathf.Min(corners[0].x, corners[1].x), Mathf.Min(corners[2].x, corners[3].x));
            // Bottom-left and top-right corners give the vertical centre: y 100 and 140 give 120.
            float middle = (Mathf.Min(corners[0].y, corners[2].y) + Mathf.Max(corners[0].y, corners[2].y)) * 0.5f;
            // The text's own left edge; with no text the rectangle's is used.
            Bounds text = Label.textBounds;
            if (text.size.x > 0.01f)
            {
                left = Mathf.Min(Label.transform.TransformPoint(text.min).x,
                    Label.transform.TransformPoint(text.max).x);
            }
            // Places the widget's centre: left 200, width 20, scale 2 gives 200 - (6 + 10) * 2 =
            // 168.
            rect.position = new Vector3(left - (Gap + rect.rect.width * 0.5f) * scale, middle, transform.position.z);
        }
    }
}
