using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using LazyBearTechnology;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GK2Coop;

internal partial class UICoopWindow
{
    // ---- Layout -----------------------------------------------------------

    /// <summary>
    /// Fits the menu on short screens: when the rows take more than their share of the screen,
    /// they move into a scroll box inside the body; the Close and Send/Cancel buttons stay.
    /// </summary>
    private void FitToScreen()
    {
        // Only the rows directly in the body.
        var drawn = rows.Where(r => r != null && r.activeSelf && r.transform.parent == body)
            .Select(r => (RectTransform)r.transform).ToList();
        // Nothing to move: no scroll box.
        if (drawn.Count == 0)
            return;

        // Laid out first, so the sizes read below are current.
        Canvas.ForceUpdateCanvases();
        UIExtensions.RefreshContentFitter((RectTransform)transform);

        var vertical = body.GetComponent<VerticalLayoutGroup>();
        var gap = vertical != null ? vertical.spacing : 0f;
        // What the rows want: their preferred heights plus the gaps between them.
        float want = drawn.Sum(r => LayoutUtility.GetPreferredHeight(r)) + gap * (drawn.Count - 1);

        // The rows get the screen's share less what the window's frame takes beside them.
        var outOfBody = body;
        // Up to the body's ancestor just under the window: that part holds the body and the
        // window's frame.
        while (outOfBody.parent != null && outOfBody.parent != transform)
            outOfBody = outOfBody.parent;
        // Its height is what the frame takes around the rows, once the rows' own height is taken
        // off below.
        var frameOutside = ((RectTransform)outOfBody).rect.height;
        var canvas = GetComponentInParent<Canvas>();
        // The root canvas's height in canvas units; 720 without a canvas.
        var screen = canvas != null ? ((RectTransform)canvas.rootCanvas.transform).rect.height : 720f;
        // At least 160; e.g. a 1080 high screen with 100 of frame gives 1080 × 0.85 − 100 = 818.
        var space = Mathf.Max(160f, screen * ScreenShare - Mathf.Max(0, frameOutside - want));
        // A pixel of leeway, so rounding doesn't bring in a scroll box.
        if (want <= space + 1f)
            return;

        var width = ((RectTransform)body).rect.width - (vertical != null ? vertical.padding.horizontal : 0);
        var box = new GameObject("GK2Coop rows scroll", typeof(RectTransform), typeof(Image),
            typeof(ScrollRect), typeof(LayoutElement));
        box.layer = body.gameObject.layer;
        var boxRect = (RectTransform)box.transform;
        boxRect.SetParent(body, false);
        // In the place of the first row, so it sits where the rows were.
        boxRect.SetSiblingIndex(drawn[0].GetSiblingIndex());
        boxRect.sizeDelta = new Vector2(width, space);
        var boxElement = box.GetComponent<LayoutElement>();
        boxElement.minHeight = space;
        boxElement.preferredHeight = space;
        boxElement.preferredWidth = width;
        // A transparent image, so the scroll box catches the wheel over the gaps between rows.
        box.GetComponent<Image>().color = new Color(0, 0, 0, 0);

        // RectMask2D clips the rows to the box.
        var viewport = new GameObject("GK2Coop rows view", typeof(RectTransform), typeof(RectMask2D)) { layer = body.gameObject.layer };
        var viewRect = (RectTransform)viewport.transform;
        viewRect.SetParent(boxRect, false);
        viewRect.anchorMin = Vector2.zero;
        viewRect.anchorMax = Vector2.one;
        viewRect.offsetMin = Vector2.zero;
        viewRect.offsetMax = Vector2.zero;

        var content = new GameObject("GK2Coop rows", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter))
        { layer = body.gameObject.layer };
        var contentRect = (RectTransform)content.transform;
        contentRect.SetParent(viewRect, false);
        // Anchored to the top, so content grows downward and position 0 shows the first row.
        contentRect.anchorMin = new Vector2(0, 1);
        contentRect.anchorMax = new Vector2(1, 1);
        contentRect.pivot = new Vector2(0.5f, 1);
        contentRect.offsetMin = Vector2.zero;
        contentRect.offsetMax = Vector2.zero;
        var group = content.GetComponent<VerticalLayoutGroup>();
        // The same layout as the body, so the rows look the same inside the box.
        if (vertical != null)
        {
            group.spacing = vertical.spacing;
            group.childAlignment = vertical.childAlignment;
            group.childControlWidth = vertical.childControlWidth;
            group.childControlHeight = vertical.childControlHeight;
            group.childForceExpandWidth = vertical.childForceExpandWidth;
            group.childScaleWidth = vertical.childScaleWidth;
            group.childScaleHeight = vertical.childScaleHeight;
        }
        // Off, so rows keep their own sizes: with it on the group squeezed the fixed-height
        // ones and pushed adjacent rows under each other.
        group.childForceExpandHeight = false;
        // Content is as high as its rows, which sets how far the box scrolls.
        content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        foreach (var part in drawn)
            part.SetParent(contentRect, false);

        // Wheel scrolling, without inertia.
        var scroll = box.GetComponent<ScrollRect>();
        scroll.viewport = viewRect;
        scroll.content = contentRect;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        SmoothMouseWheelScroll.Ensure(scroll, 24f);
        // Scroll bars, sized to the widest row.
        ScrollBars.Add(scroll, drawn.Count > 0 ? drawn.Max(r => r.rect.width) : width);
        rowsScroll = scroll;
        rowsContent = contentRect;

        CoopLog.Debug($"Co-op menu: {drawn.Count} rows, {want:0} high, scroll in {space:0}.");
    }

    /// <summary>Scrolls the rows box just enough to keep the focused one on screen.</summary>
    private void KeepFocusInView()
    {
        GameObject target = null;
        try { target = GamepadNavigationController?.FocusedItem != null ? GamepadNavigationController.FocusedItem.gameObject : null; } catch { }
        if (target == null && EventSystem.current != null)
            target = EventSystem.current.currentSelectedGameObject;
        // Only when focus moves, so the player can still scroll away from a focused row.
        if (target == focusedRow)
            return;
        focusedRow = target;
        // Rows outside the scroll box never need scrolling.
        if (target == null || rowsContent == null || !target.transform.IsChildOf(rowsContent))
            return;

        // The row of the scrolled list that holds the focused control, judged by its own
        // rectangle.
        var row = target.transform;
        // Up to the direct child of the content, the row itself.
        while (row.parent != null && row.parent != rowsContent)
            row = row.parent;

        var viewport = (RectTransform)rowsScroll.transform;
        ((RectTransform)row).GetWorldCorners(corners);
        var top = viewport.InverseTransformPoint(corners[1]).y;
        var bottom = viewport.InverseTransformPoint(corners[0]).y;
        var viewRect = viewport.rect;
        var pos = rowsContent.anchoredPosition;
        // Content moves down to show a row cut at the top, up for one cut at the bottom.
        if (top > viewRect.yMax)
            pos.y -= top - viewRect.yMax;
        else if (bottom < viewRect.yMin)
            pos.y += viewRect.yMin - bottom;
        else
            return;
        // Kept between the top and the end of the content.
        pos.y = Mathf.Clamp(pos.y, 0, Mathf.Max(0, rowsContent.rect.height - viewRect.height));
        rowsContent.anchoredPosition = pos;
    }

    // ---- Bottom buttons ---------------------------------------------------

    private void DrawBottomButtons()
    {
        if (leftButton != null)
        {
            IgnoreLocalization(leftButton.gameObject);
            // On the main page, Settings; on a sub-page, back where it came from; elsewhere, back
            // to main.
            leftButton.Draw(new UIDialogWindowData.ButtonData(
                () => ShowPage(IsSubPage ? subPageBack : page == Page.Main ? Page.Settings : Page.Main), page == Page.Main ? "Settings" : "Back", null, false, GameKey.Select, ""));
        }

        if (rightButton != null)
        {
            IgnoreLocalization(rightButton.gameObject);
            rightButton.Draw(new UIDialogWindowData.ButtonData(() => Close(), "Close", null, false, GameKey.Back, ""));
        }
    }

    // ---- Confirmations ----------------------------------------------------

    /// <summary>Removing and banning cut someone off, so both ask first.</summary>
    private void ConfirmRemove(ulong clientId, string name)
    {
        Confirm($"Remove {name}?",
            $"{name} goes back to their main menu. Their character is kept, and they can join again.",
            () => SessionTools.Remove(clientId));
    }

    private void ConfirmBan(ulong clientId, string name)
    {
        var steamId = CoopNetwork.SteamIdOf(clientId);
        // Zero: no Steam account known for this client.
        if (steamId == 0)
        {
            CoopRunner.Notify($"Couldn't tell {name}'s Steam account, so they can't be banned. Remove them instead.");
            return;
        }
        Confirm($"Ban {name}?",
            $"{name} goes back to their main menu and can't join your games again. " +
            "Their character is kept. You can unban them in Settings.",
            () =>
            {
                // The ban first, so the removed player can't come back before it's in place.
                HostRules.Ban(steamId, name);
                SessionTools.Remove(clientId);
            });
    }

    private void ConfirmStopHosting()
    {
        Confirm("Stop hosting?",
            "Everyone in your world goes back to their main menu. Their characters are kept with your next save.",
            () => CoopSession.Leave(true));
    }

    /// <summary>Asks in the game's own dialog; without one, goes ahead at once.</summary>
    private void Confirm(string header, string text, System.Action yes)
    {
        var dialog = LazyUI.GetWindow<UIDialogWindow>();
        // Without the game's dialog, the action runs without asking.
        if (dialog == null)
        {
            yes();
            return;
        }
        asking = true;
        dialog.Open(new UIDialogWindowData(Lang.T(header), Lang.T(text),
            () => { asking = false; dialog.Close(); yes(); },
            () => { asking = false; dialog.Close(); }, false));
    }

    private bool TryGetPort(out ushort port)
    {
        // ushort parsing refuses anything outside 0 to 65535 and 0 is refused after, so the port
        // is 1 to 65535.
        if (ushort.TryParse(portText, out port) && port > 0)
        {
            // Only a valid port is stored.
            Plugin.Port.Value = port;
            return true;
        }
        CoopSession.Status = "Enter a port between 1 and 65535.";
        return false;
    }

    // ---- Copied drawing pieces --------------------------------------------

    /// <summary>
    /// Copies a template into the body as a new row, after the rows drawn so far.
    /// </summary>
    private T AddRow<T>(T template) where T : Component
    {
        var copy = UnityEngine.Object.Instantiate(template.gameObject, body, false);
        copy.name = "GK2Coop " + template.gameObject.name;
        // After the rows drawn so far; firstRow keeps them before the template holder.
        copy.transform.SetSiblingIndex(firstRow + rows.Count);
        copy.SetActive(true);
        IgnoreLocalization(copy);
        rows.Add(copy);
        return copy.GetComponent<T>();
    }

    /// <summary>A general information text row.</summary>
    private TMP_Text AddText(string text)
    {
        var label = AddRow(textTemplate);
        SetText(label, text);
        FitTextHeight(label, MinTextHeight);
        return label;
    }

    /// <summary>
    /// A section title: the bug report's category header, in the section color, after a divider
    /// when rows come before it.
    /// </summary>
    private TMP_Text AddSection(string text)
    {
        // No divider before the first row.
        if (rows.Count > 0)
            AddDivider();
        var label = AddRow(sectionTemplate);
        var style = label.GetComponent<TextStyleComponent>();
        if (style != null)
            style.enabled = false;        // it would restyle the color set below
        SetText(label, text);
        label.color = sectionColor;
        FitTextHeight(label, MinTextHeight);
        return label;
    }

    /// <summary>A thin bar in the section color between groups.</summary>
    private void AddDivider()
    {
        var line = new GameObject("GK2Coop divider", typeof(RectTransform), typeof(CanvasRenderer),
            typeof(Image), typeof(LayoutElement))
        {
            layer = body.gameObject.layer
        };
        var rect = (RectTransform)line.transform;
        rect.SetParent(body, false);
        rect.SetSiblingIndex(firstRow + rows.Count);
        var width = ((RectTransform)body).rect.width;
        // 600 wide when the body isn't laid out yet.
        rect.sizeDelta = new Vector2(width > 10 ? width : 600, 2);
        var image = line.GetComponent<Image>();
        // It catches no clicks meant for the rows.
        image.raycastTarget = false;
        image.color = new Color(sectionColor.r, sectionColor.g, sectionColor.b, 0.35f);
        var element = line.GetComponent<LayoutElement>();
        element.minHeight = 2;
        element.preferredHeight = 2;
        element.flexibleWidth = 1;
        rows.Add(line);
    }

    /// <summary>A label whose text changes later.</summary>
    private TMP_Text AddStatus(string text)
    {
        // The bug report's status label when there is one, plain text otherwise.
        var label = AddRow(statusTemplate ?? textTemplate);
        SetText(label, text);
        FitTextHeight(label, MinTextHeight);
        return label;
    }

    /// <summary>
    /// An editable line box. With digitsOnly, non-digits never show up.
    /// </summary>
    private TMP_InputField AddField(string value, string placeholder, int limit, bool digitsOnly,
        System.Action<string> changed, System.Action<string> submitted = null, bool password = false)
    {
        var field = AddRow(inputTemplate);
        return SetUpField(field, value, placeholder, limit, digitsOnly, changed, submitted, password);
    }

    /// <summary>
    /// A text setting on the game's own setting row: its header and ? on top, and an entry box in
    /// place of the arrows and the value, with the placeholder as its hint. Falls back to a text
    /// line and a plain field when the row can't be taken apart.
    /// </summary>
    private TMP_InputField AddFieldSetting(string header, string tip, string value, string placeholder,
        int limit, System.Action<string> changed, bool password = false)
    {
        header = Lang.T(header);
        tip = Lang.T(tip);
        // A copy under the inactive holder while it's taken apart, so nothing shows half done.
        var row = switchTemplate != null ? UnityEngine.Object.Instantiate(switchTemplate, templates, false) : null;
        var settings = row != null ? row.GetComponentInChildren<UISwitchButton>(true) : null;
        var arrow = settings != null ? SwitchDecreaseField(settings) : null;
        var arrowOther = settings != null ? SwitchIncreaseField(settings) : null;
        var valueLabel = settings != null ? SwitchValueField(settings) : null;
        var middle = valueLabel != null ? valueLabel.transform.parent as RectTransform : null;
        // Off when the row has no arrows/label at all, or the value sits right on the row:
        // the entry box would have nowhere of its own to go.
        if (arrow == null || arrowOther == null || middle == null || middle == row.transform)
        {
            if (row != null)
                UnityEngine.Object.Destroy(row);
            AttachTip(AddText(header + ":").gameObject, header, tip);
            return AddField(value, placeholder, limit, false, changed, null, password);
        }

        row.name = "GK2Coop text setting";
        IgnoreLocalization(row);

        // The header's words, on the switch's header label or the row's first other text.
        var headerLabel = SwitchHeaderField(settings) ?? row.GetComponentsInChildren<TMP_Text>(true)
            .FirstOrDefault(t => t != valueLabel) as TextMeshProUGUI;
        SetText(headerLabel, header);
        AddTipIcon(row, settings, headerLabel, header, tip);

        // The entry box takes the space from one arrow to the other, where the value used to be.
        var decreaseRect = LocalRect(middle, (RectTransform)arrow.transform);
        var increaseRect = LocalRect(middle, (RectTransform)arrowOther.transform);
        var left = Mathf.Min(decreaseRect.xMin, increaseRect.xMin);
        var right = Mathf.Max(decreaseRect.xMax, increaseRect.xMax);
        // The switch component is off, so its arrows and keys change nothing.
        settings.enabled = false;
        arrow.gameObject.SetActive(false);
        arrowOther.gameObject.SetActive(false);
        valueLabel.gameObject.SetActive(false);
        var background = middle.GetComponent<Image>();
        if (background != null)
            background.enabled = false;

        var input = UnityEngine.Object.Instantiate(inputTemplate.gameObject, middle, false);
        input.name = "GK2Coop text box";
        input.SetActive(true);
        IgnoreLocalization(input);
        (input.GetComponent<LayoutElement>() ?? input.AddComponent<LayoutElement>()).ignoreLayout = true;
        var place = (RectTransform)input.transform;
        var height = ((RectTransform)inputTemplate.transform).rect.height;
        place.anchorMin = new Vector2(0, 0.5f);
        place.anchorMax = new Vector2(1, 0.5f);
        place.pivot = new Vector2(0.5f, 0.5f);
        // Stretched across the middle, so sizeDelta is its width beyond the middle's; e.g. arrows
        // from −80 to 80 in a middle 100 wide gives 60.
        place.sizeDelta = new Vector2(right - left - middle.rect.width, height > 4 ? height : 18);
        // Centered between the arrows, relative to the middle's center.
        place.anchoredPosition = new Vector2((left + right) * 0.5f - middle.rect.center.x, 0);

        // Into the body as a row.
        row.transform.SetParent(body, false);
        row.transform.SetSiblingIndex(firstRow + rows.Count);
        row.SetActive(true);
        rows.Add(row);
        return SetUpField(input.GetComponent<TMP_InputField>(), value, placeholder, limit, false, changed, null, password);
    }

    /// <summary>A rect measured in another one's space.</summary>
    private static Rect LocalRect(RectTransform space, RectTransform part)
    {
        var corners = new Vector3[4];
        part.GetWorldCorners(corners);
        var bottomLeft = (Vector2)space.InverseTransformPoint(corners[0]);
        var topRight = (Vector2)space.InverseTransformPoint(corners[2]);
        return Rect.MinMaxRect(Mathf.Min(bottomLeft.x, topRight.x), Mathf.Min(bottomLeft.y, topRight.y),
            Mathf.Max(bottomLeft.x, topRight.x), Mathf.Max(bottomLeft.y, topRight.y));
    }

    /// <summary>Fills an input (a copied template's, drawn or not yet) with the menu's own rules.</summary>
    private TMP_InputField SetUpField(TMP_InputField field, string value, string placeholder, int limit, bool digitsOnly,
        System.Action<string> changed, System.Action<string> submitted, bool password)
    {
        // Copies keep the template's handlers; they're dropped.
        field.onValueChanged.RemoveAllListeners();
        field.onSubmit.RemoveAllListeners();
        field.onEndEdit.RemoveAllListeners();
        // The same limit the hint asks for.
        field.characterLimit = limit;
        field.lineType = TMP_InputField.LineType.SingleLine;
        if (password)
            field.contentType = TMP_InputField.ContentType.Password;           // stars; the field's text stays the real one
        field.richText = false;                    // '<' and '>' (names, chat) are text, not markup
        // Tab and, with digitsOnly, non-digits become '\0', which the field drops.
        field.onValidateInput = (text, index, added) => added == '\t' || digitsOnly && !char.IsDigit(added) ? '\0' : added;
        if (field.textComponent != null)
            field.textComponent.richText = false;
        if (field.placeholder is TMP_Text hint)
            hint.text = Lang.T(placeholder);
        // Set before the listener below, so filling the field doesn't call changed.
        field.text = value ?? "";

        field.onValueChanged.AddListener(text => changed?.Invoke(text));
        if (submitted != null)
            field.onSubmit.AddListener(text => submitted(text));
        // In fields, so Update knows when something here is typed into.
        fields.Add(field);
        return field;
    }

    /// <summary>
    /// The game's own one-word buttons, laid out in rows under everything else.
    /// </summary>
    private void AddButtons(params (string text, System.Action action)[] buttons) =>
        AddButtons((IEnumerable<(string, System.Action)>)buttons);

    /// <summary>
    /// Lays one-word buttons across the body: as many per row as fit the body's width.
    /// </summary>
    private void AddButtons(IEnumerable<(string text, System.Action action)> buttons)
    {
        var width = ((RectTransform)body).rect.width;
        // Before layout the body may not be sized: the window less 40, then 380.
        if (width < 50)
            width = ((RectTransform)transform).rect.width - 40;
        if (width < 50)
            width = 380;                           // before the first Rebuild has laid the panel out

        RectTransform row = null;
        var used = 0f;
        foreach (var (text, action) in buttons)
        {
            // The first button makes the first row.
            if (row == null)
            {
                row = AddButtonRow();
                used = 0;
            }
            var button = UnityEngine.Object.Instantiate(buttonTemplate.gameObject, row, false);
            button.name = "GK2Coop button";
            button.SetActive(true);
            IgnoreLocalization(button);
            var lazyButton = button.GetComponent<UIDialogWindowButton>();
            var label = Lang.T(text);
            lazyButton.Draw(new UIDialogWindowData.ButtonData(() => action(), label, null, false, GameKey.Select, ""));
            var buttonWidth = FitButtonWidth(button, label);
            // A button that would pass the width starts a new row; a first button always stays,
            // however wide.
            if (used > 0 && used + 4 + buttonWidth > width)
            {
                row = AddButtonRow();
                button.transform.SetParent(row, false);
                used = 0;
            }
            used += (used > 0 ? 4 : 0) + buttonWidth;
        }
    }

    private RectTransform AddButtonRow()
    {
        var rowObject = new GameObject("GK2Coop button row", typeof(RectTransform),
            typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));
        rowObject.layer = body.gameObject.layer;
        var row = (RectTransform)rowObject.transform;
        row.SetParent(body, false);
        row.SetSiblingIndex(firstRow + rows.Count);
        var group = rowObject.GetComponent<HorizontalLayoutGroup>();
        group.spacing = 4;
        group.childAlignment = TextAnchor.MiddleCenter;
        group.childControlWidth = false;
        group.childControlHeight = false;
        group.childForceExpandWidth = false;
        group.childForceExpandHeight = false;
        var fitter = rowObject.GetComponent<ContentSizeFitter>();
        // The row is as wide as its buttons, centered in the body.
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        rows.Add(rowObject);
        return row;
    }

    /// <summary>
    /// The template's buttons have a fixed width; a longer label makes the button grow to the
    /// label's own width.
    /// </summary>
    private static float FitButtonWidth(GameObject button, string text)
    {
        var label = button.GetComponentInChildren<TMP_Text>(true);
        var rect = (RectTransform)button.transform;
        if (label == null)
            return rect.sizeDelta.x;

        // The fixed width, or the label's plus 24 of margin when longer.
        var width = Mathf.Max(rect.sizeDelta.x, label.GetPreferredValues(text).x + 24);
        rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
        var element = button.GetComponent<LayoutElement>();
        if (element != null)
        {
            element.preferredWidth = width;
            // minWidth not above the new width, so the layout can still shrink it to fit.
            element.minWidth = Mathf.Min(element.minWidth, width);
        }
        return width;
    }

    /// <summary>
    /// One of the game's settings switches (arrows around a value, copied from the Vsync row),
    /// with its header and a ? for the tip. Falls back to one-word buttons when the template
    /// could not be found.
    /// </summary>
    private void AddSwitch(string header, string tip, string[] values, int index, System.Action<int> changed)
    {
        header = Lang.T(header);
        tip = Lang.T(tip);
        values = Lang.T(values);
        if (switchTemplate == null)
        {
            AttachTip(AddText(header).gameObject, header, tip);
            // The current value marked with » «; each click stores the value and redraws to move
            // the mark.
            AddButtons(values.Select((v, i) => (i == index ? "» " + v + " «" : v, (System.Action)(() =>
            {
                changed(i);
                Rebuild();
            }))).ToArray());
            return;
        }

        var row = UnityEngine.Object.Instantiate(switchTemplate, body, false);
        row.name = "GK2Coop setting";
        row.transform.SetSiblingIndex(firstRow + rows.Count);
        // Copied straight into the body, outside the inactive holder, so it needs turning on.
        row.SetActive(true);                      // the template lives under an inactive holder
        IgnoreLocalization(row);
        rows.Add(row);

        var setting = row.GetComponentInChildren<UISwitchButton>(true);
        var valueText = SwitchValueField(setting);
        var headerText = SwitchHeaderField(setting)
            ?? row.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t != valueText)
            as TextMeshProUGUI;
        SetText(headerText, header);
        AddTipIcon(row, setting, headerText, header, tip);
        // The index is clamped to the values given; a failing change is logged and the switch
        // keeps working.
        setting.Initialize(i =>
        {
            try { changed(i); } catch (System.Exception e) { CoopLog.Error($"Changing the setting '{header}' failed", e); }
        }, values, Mathf.Clamp(index, 0, values.Length - 1), "",
            new GameKey[] { GameKey.DecSlider, GameKey.Left }, new GameKey[] { GameKey.IncSlider, GameKey.Right },
            true);
    }

    /// <summary>
    /// Shows the game's own tooltip, with the setting's header and tip, while the pointer is over
    /// the target.
    /// </summary>
    private static void AttachTip(GameObject target, string header, string tip, bool disableChildRaycasts = false)
    {
        header = Lang.T(header);
        tip = Lang.T(tip);
        // An empty tip attaches nothing.
        if (target == null || string.IsNullOrEmpty(tip))
            return;
        try
        {
            var rect = (RectTransform)target.transform;
            UIMouseTooltip.AttachCustom(target, () => UITooltip.ShowSimpleInfo(rect, tip, default, header),
                true, disableChildRaycasts);
        }
        catch (Exception e) { CoopLog.Debug($"Adding the tip for '{header}' failed: {e.Message}"); }
    }

    /// <summary>
    /// A ? beside the setting's name, made from a copy of the row's arrow with a ? drawn in the
    /// value label's text; the tip shows over it.
    /// </summary>
    private void AddTipIcon(GameObject rowObject, UISwitchButton switchButton, TMP_Text name, string header, string tip)
    {
        try
        {
            var arrow = SwitchDecreaseField(switchButton);
            var amount = SwitchValueField(switchButton);
            if (arrow == null || amount == null || name == null)
                return;

            var icon = UnityEngine.Object.Instantiate(arrow.gameObject, rowObject.transform, false);
            icon.name = "GK2Coop tip";
            // Whether the arrow is drawn by separate images, not the icon's own.
            var arrowHasOwnImages = false;
            // An inert ? must not be reachable by gamepad, so the navigation items go.
            foreach (var item in icon.GetComponentsInChildren<GamepadNavigationItem>(true))
                UnityEngine.Object.DestroyImmediate(item);
            var button = icon.GetComponent<LazyButton>();
            if (button != null)
            {
                // The private transitions list which images draw the arrow; a missing list counts
                // as empty.
                foreach (var transition in IconTransitionsField(button) ?? new List<IconTransition>())
                    if (transition?.targetImage != null && transition.targetImage.gameObject != icon)
                    {
                        transition.targetImage.gameObject.SetActive(false);   // the arrow's own images
                        arrowHasOwnImages = true;
                    }
                UnityEngine.Object.DestroyImmediate(button);                   // no sound, no hover/press states
            }
            // Without separate arrow images, the arrow is drawn by the icon's own image: hidden.
            var background = icon.GetComponent<Image>();
            if (!arrowHasOwnImages && background != null)
                background.enabled = false;

            var mark = UnityEngine.Object.Instantiate(amount.gameObject, icon.transform, false);
            mark.name = "GK2Coop tip mark";
            var place = (RectTransform)mark.transform;
            place.anchorMin = Vector2.zero;
            place.anchorMax = Vector2.one;
            place.pivot = new Vector2(0.5f, 0.5f);
            place.offsetMin = new Vector2(1, 0);
            // The same 1 on both sides shifts the ? one unit right without changing its width.
            place.offsetMax = new Vector2(1, 0);
            var word = mark.GetComponent<TMP_Text>();
            if (word != null)
            {
                word.margin = Vector4.zero;   // text margins shrink the anchored rect, which knocked it off centre
                word.alignment = TextAlignmentOptions.Midline;
                word.textWrappingMode = TextWrappingModes.NoWrap;
                word.raycastTarget = false;
                SetText(word, "?");
            }
            IgnoreLocalization(icon);
            (icon.GetComponent<LayoutElement>() ?? icon.AddComponent<LayoutElement>()).ignoreLayout = true;
            ((RectTransform)icon.transform).pivot = new Vector2(0.5f, 0.5f);

            // Kept beside the name's text.
            icon.AddComponent<BesideText>().Label = name;
            AttachTip(icon, header, tip, disableChildRaycasts: true);
        }
        catch (Exception e) { CoopLog.Debug($"Making the tip icon for '{header}' failed: {e.Message}"); }
    }

    // ---- Structure dump ---------------------------------------------------

    private void DumpOnce()
    {
        // Static: the structure is logged once per run.
        if (dumped)
            return;
        dumped = true;
        var text = new StringBuilder();
        Dump(transform, 0, text);
        CoopLog.Debug("Co-op menu parts:\n" + text);
    }

    private static void Dump(Transform part, int depth, StringBuilder text)
    {
        // Only six levels deep, so the log stays short.
        if (depth > 5)
            return;
        var rect = part as RectTransform;
        text.Append(' ', depth * 2).Append(part.name).Append(part.gameObject.activeSelf ? "" : " (off)");
        if (rect != null)
            text.Append($" {rect.rect.width:0}x{rect.rect.height:0} at {rect.anchoredPosition.x:0},{rect.anchoredPosition.y:0}");
        text.Append('\n');
        foreach (Transform child in part)
            Dump(child, depth + 1, text);
    }

    /// <summary>
    /// Shared by KeepFocusInView, on the main thread only.
    /// </summary>
    private static readonly Vector3[] corners = new Vector3[4];

    // ---- Text helpers -----------------------------------------------------

    /// <summary>
    /// Gives a text label its text and makes sure the game's localization leaves it alone.
    /// Labels of a copied template are instantiated with a LocalizedLabel component too, which
    /// would replace the text with the game's own translation.
    /// </summary>
    private static void SetText(TMP_Text label, string value)
    {
        if (label == null)
            return;
        // Translated here, so callers pass the English text.
        value = Lang.T(value);
        var localized = label.GetComponent<LocalizedLabel>();
        if (localized != null)
            localized.IgnoreLocalize = true;
        // Assigned only when changed: TMP_Text.text's setter marks the text changed on every
        // assignment, and the periodic refreshes assign many unchanged values.
        if (label.text != value)
            label.text = value;
    }

    /// <summary>Sets a label's layout height to what its text needs, at least minHeight.</summary>
    private static void FitTextHeight(TMP_Text label, float minHeight)
    {
        if (label == null)
            return;
        label.ForceMeshUpdate();
        var layout = label.GetComponent<LayoutElement>();
        if (layout != null)
        {
            var height = Mathf.Max(minHeight, label.preferredHeight);
            layout.minHeight = height;
            layout.preferredHeight = height;
        }
    }

    private static void IgnoreLocalization(GameObject root)
    {
        // Every label under it, inactive ones too, so none is translated over later.
        foreach (var localized in root.GetComponentsInChildren<LocalizedLabel>(true))
            localized.IgnoreLocalize = true;
    }

}
