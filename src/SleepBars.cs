/*
 * Draws one energy bar with a name for each player over the sleep screen while everyone sleeps.
 * Update takes the sleeping flag and a name-to-energy list. It builds the rows on first use or
 * when the player count changes, by cloning the HUD's energy bar through private-field accessors.
 * Each later call only writes slider values and names. The root object and the rows list are
 * shared state, and Clear drops both together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace GK2Coop
{
    internal static class SleepBars
    {
        /// <summary>
        /// Smallest visible slider value, so that a small remainder still shows: energy of 0.02 is
        /// drawn at 0.058, while exactly zero stays empty.
        /// </summary>
        private const float MinShown = 0.058f;
        private const float RowGap = 10f;
        private static GameObject root;
        /// <summary>
        /// Set after an error and blocks any rebuild until a call with sleeping false resets it.
        /// </summary>
        private static bool failed;
        private static readonly AccessTools.FieldRef<HUD, UIEnergySanityBar> HudBarField = AccessTools.FieldRefAccess<HUD, UIEnergySanityBar>("energySanityBar");
        private static readonly AccessTools.FieldRef<UIEnergySanityBar, UnityEngine.UI.Slider> EnergySliderField = AccessTools.FieldRefAccess<UIEnergySanityBar, UnityEngine.UI.Slider>("currentEnergySlider");
        private static readonly AccessTools.FieldRef<UIEnergySanityBar, UnityEngine.UI.Slider> InsanitySliderField = AccessTools.FieldRefAccess<UIEnergySanityBar, UnityEngine.UI.Slider>("currentInsanitySlider");
        private static readonly AccessTools.FieldRef<UIEnergySanityBar, Transform> InsanityIconField = AccessTools.FieldRefAccess<UIEnergySanityBar, Transform>("insanityIcon");
        private static readonly AccessTools.FieldRef<UIEnergySanityBar, GameObject> InsanityBlickField = AccessTools.FieldRefAccess<UIEnergySanityBar, GameObject>("insanityBlick");

        /// <summary>Shows everyone's energy while the sleep screen is up; gives up for this sleep after an error.</summary>
        public static void Update(bool sleeping, List<KeyValuePair<string, float>> players)
        {
            UISleepFade screen = null;
            // Any failure looking up the sleep screen counts as no screen, which takes the
            // clear-and-return path below.
            try { screen = LazyBearTechnology.LazyUI.Get<UISleepFade>(); } catch { }
            if (!sleeping || players.Count == 0 || screen == null || !screen.IsFadeShowing)
            {
                if (root != null) { Clear(); }
                // Only the end of sleep clears the failure flag, so a fade that hides mid-sleep
                // does not retry a failed build.
                if (!sleeping) { failed = false; }
                return;
            }
            if (failed) { return; }
            try
            {
                // Rows are rebuilt only when they are missing or when the player count has
                // changed; otherwise the existing sliders are reused, and row i shows players[i].
                if (root == null || rows.Count != players.Count) { Build(screen.transform, players.Count); }
                for (int i = 0; i < rows.Count; i++)
                {
                    Row row = rows[i];
                    float amount = Mathf.Clamp01(players[i].Value);
                    if (row.Energy != null) { row.Energy.value = amount > 0f && amount < MinShown ? MinShown : amount; }
                    if (row.Name != null && row.Name.text != players[i].Key) { row.Name.text = players[i].Key; }
                }
            }
            catch (Exception e)
            {
                CoopLog.Warn("Showing everyone's energy on the sleep screen failed: " + e.Message);
                Clear();
                failed = true;
            }
        }

        /// <summary>
        /// One copy of the HUD's energy bar per player, without its tooltips, its own
        /// driver and its insanity parts, with a name label to its left.
        /// </summary>
        private static void Build(Transform parent, int count)
        {
            Clear();
            HUD hud = LazyBearTechnology.LazyUI.Get<HUD>();
            UIEnergySanityBar original = hud != null ? HudBarField(hud) : null;
            if (original == null) { throw new InvalidOperationException("the HUD has no energy bar"); }
            TextMeshProUGUI nameLabel = hud.GetHudLabel("tech_red");

            root = new GameObject("GK2Coop sleep energy", typeof(RectTransform));
            // The root stays inactive while the copies are stripped and is shown only once all
            // rows are in place.
            root.SetActive(false);
            var area = (RectTransform)root.transform;
            area.SetParent(parent, false);
            area.anchorMin = area.anchorMax = new Vector2(0.5f, 0f);
            area.pivot = new Vector2(0.5f, 0f);
            area.anchoredPosition = new Vector2(0f, 90f);
            var bar = (RectTransform)original.transform;
            // Row size follows the HUD bar but never drops below 120 by 16. With a 200 by 20 bar
            // and three players, the area is 200 wide and 3 * (20 + 10) = 90 tall.
            float width = Mathf.Max(120f, bar.rect.width), height = Mathf.Max(16f, bar.rect.height);
            area.sizeDelta = new Vector2(width, count * (height + RowGap));
            for (int i = 0; i < count; i++)
            {
                GameObject copy = UnityEngine.Object.Instantiate(original.gameObject, area, false);
                UIEnergySanityBar own = copy.GetComponent<UIEnergySanityBar>();
                UnityEngine.UI.Slider energy = EnergySliderField(own), insanity = InsanitySliderField(own);
                GameObject blick = InsanityBlickField(own);
                Transform icon = InsanityIconField(own);
                // Tooltips and the bar's own component are removed immediately, not at frame end,
                // so the copy never drives its sliders itself. The insanity parts read from it
                // beforehand are then hidden.
                foreach (UIMouseTooltip tooltip in copy.GetComponentsInChildren<UIMouseTooltip>(true)) { UnityEngine.Object.DestroyImmediate(tooltip); }
                UnityEngine.Object.DestroyImmediate(own);
                if (insanity != null && insanity != energy) { insanity.gameObject.SetActive(false); }
                if (icon != null) { icon.gameObject.SetActive(false); }
                if (blick != null) { blick.SetActive(false); }
                copy.SetActive(true);
                var rect = (RectTransform)copy.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
                rect.pivot = new Vector2(0.5f, 0f);
                rect.sizeDelta = new Vector2(width, height);
                // The first player gets the highest row. With three players, index 0 sits at row 2
                // and the last player sits at y 0.
                int row = count - 1 - i;
                rect.anchoredPosition = new Vector2(0f, row * (height + RowGap));

                TextMeshProUGUI label = null;
                if (nameLabel != null)
                {
                    GameObject labelObject = UnityEngine.Object.Instantiate(nameLabel.gameObject, rect, false);
                    labelObject.SetActive(true);
                    label = labelObject.GetComponent<TextMeshProUGUI>();
                    Lang.UseLanguageFont(label);
                    label.alignment = TextAlignmentOptions.MidlineRight;
                    label.textWrappingMode = TextWrappingModes.NoWrap;
                    var labelRect = (RectTransform)labelObject.transform;
                    labelRect.anchorMin = labelRect.anchorMax = new Vector2(0f, 0.5f);
                    // A right pivot at the bar's left edge, offset 12 to the left, puts the
                    // right-aligned name just left of the bar.
                    labelRect.pivot = new Vector2(1f, 0.5f);
                    labelRect.sizeDelta = new Vector2(200f, height);
                    labelRect.anchoredPosition = new Vector2(-12f, 0f);
                }
                rows.Add(new Row { Energy = energy, Name = label });
            }
            root.SetActive(true);
            CoopLog.Debug(string.Format("Sleep screen: energy bars for {0} player(s).", count));
        }

        public static void Clear()
        {
            // Destroying the root takes every copied bar and label with it. The rows list is
            // cleared now so that the next Update rebuilds.
            if (root != null) { UnityEngine.Object.Destroy(root); }
            root = null;
            rows.Clear();
        }

        private class Row
        {
            public UnityEngine.UI.Slider Energy;
            public TextMeshProUGUI Name;
        }
        private static readonly List<Row> rows = new List<Row>();
    }
}
