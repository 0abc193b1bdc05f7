/*
 * Finds controls in the game's settings menu to use as templates, then clones them and reshapes
 * the clones into this menu's controls. Find reads specific named fields first and falls back to
 * the first matching component outside the mods page. Clone and Sanitize strip a copy of the
 * template's listeners, explicit navigation, outside toggle group and game behaviours before
 * activating it. The layout helpers then size and place clones through anchors and LayoutElement.
 * The scaling helpers derive control heights from the vanilla sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using Valheim.SettingsGui;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ModUtils;

// Controls taken from the settings menu, cloned to keep the game's appearance
internal sealed partial class ConfigurationGuiTemplates
{
    /// <summary>
    /// Bounds and fallback used by VanillaControlHeight: heights below 24 become 24, heights above
    /// 56 become 56, and a rect under 1 unit tall counts as having no height and yields 36.
    /// </summary>
    private const float MinControlHeight = 24f;
    private const float DefaultVanillaControlHeight = 36f;
    private const float MaxVanillaControlHeight = 56f;
    /// <summary>
    /// Inset on each side of a button's label; SetFixedButtonLabel subtracts it twice from the fit
    /// width.
    /// </summary>
    private const float ButtonTextMargin = 8f;
    /// <summary>
    /// Lowest factor the button font may shrink to; beyond it the label is truncated rather than
    /// shrunk further.
    /// </summary>
    private const float MinButtonTextScale = 0.8f;
    /// <summary>
    /// Space between the checkbox's right edge and its label in LayOutToggleItem.
    /// </summary>
    private const float ToggleLabelGap = 8f;

    private ConfigurationGuiTemplates() { }

    // Default height of offered ui components
    internal const float DefaultControlHeight = 30f;

    /// <summary>
    /// Each template can be null when neither its named fields nor a fallback search turned one up.
    /// </summary>
    internal Toggle Toggle { get; private set; }
    internal Slider Slider { get; private set; }
    internal TMP_Dropdown Dropdown { get; private set; }
    internal Button Button { get; private set; }
    // The settings menu's back button
    internal Button BackButton { get; private set; }
    internal TMP_Text Label { get; private set; }
    internal Scrollbar Scrollbar { get; private set; }
    internal TMP_InputField InputField { get; private set; }
    // Background of the settings tooltip
    internal Image TooltipFrame { get; private set; }

    // Find the class instances, fields might not yet be assigned
    internal static ConfigurationGuiTemplates Find(Settings settings)
    {
        // Passing true includes components on inactive objects, so pages not currently shown are
        // searched too.
        GameplaySettings gameplaySettings = settings.GetComponentInChildren<GameplaySettings>(true);
        Valheim.SettingsGui.AudioSettings audioSettings = settings.GetComponentInChildren<Valheim.SettingsGui.AudioSettings>(true);
        GraphicsSettings graphicsSettings = settings.GetComponentInChildren<GraphicsSettings>(true);
        RadialSettings radialSettings = settings.GetComponentInChildren<RadialSettings>(true);

        // Each ?? chain only moves to the next source when the earlier one is null; for example, a
        // missing GameplaySettings or unassigned m_toggleRun falls through to m_continousMusic,
        // then to any vanilla Toggle.
        ConfigurationGuiTemplates templates = new ConfigurationGuiTemplates
        {
            // Named fields first, then any vanilla component of the type
            Toggle = GetField<Toggle>(gameplaySettings, "m_toggleRun") ?? GetField<Toggle>(audioSettings, "m_continousMusic") ?? FindVanilla<Toggle>(settings),
            Slider = GetField<Slider>(audioSettings, "m_volumeSlider") ?? GetField<Slider>(gameplaySettings, "m_autoBackups") ?? FindVanilla<Slider>(settings),
            Dropdown = GetField<TMP_Dropdown>(radialSettings, "m_radialSize") ?? GetField<TMP_Dropdown>(graphicsSettings, "m_renderScaleDropdown") ?? FindVanilla<TMP_Dropdown>(settings),
            Button = FindButton(settings),
            BackButton = GetField<Button>(settings, "m_backButton"),
            Label = FindLabel(settings),
            InputField = FindInputField()
        };

        // The graphics page's scroll view is the preferred scrollbar source; the ?. yields null
        // when the field is unassigned.
        ScrollRect scrollRect = GetField<ScrollRectEnsureVisible>(graphicsSettings, "m_settingsListScrollRectEnsureVisible")?.GetComponent<ScrollRect>();
        if (scrollRect == null || scrollRect.verticalScrollbar == null)
        {
            // Fallback for fields being unassigned, excludes ours in case our scrollbar was already inserted
            scrollRect = null;
            // Takes the first scroll view in hierarchy order that has a vertical scrollbar.
            foreach (ScrollRect candidate in settings.GetComponentsInChildren<ScrollRect>(true))
            {
                if (candidate.verticalScrollbar != null && !IsInModsPage(candidate.transform))
                {
                    scrollRect = candidate;
                    break;
                }
            }
        }
        // With no suitable scroll view, Scrollbar stays null.
        templates.Scrollbar = scrollRect != null ? scrollRect.verticalScrollbar : null;

        // The background frame inside the vanilla tooltip gameobject
        GameObject vanillaTooltip = GetField<GameObject>(FindVanilla<SettingsTooltip>(settings), "m_tooltip");
        // A breadth-first search for a child named Background; a missing tooltip, child or Image
        // leaves TooltipFrame null.
        Transform background = vanillaTooltip != null
            ? Utils.FindChild(vanillaTooltip.transform, "Background", Utils.IterativeSearchType.BreadthFirst)
            : null;
        templates.TooltipFrame = background != null ? background.GetComponent<Image>() : null;
        return templates;
    }

    // Prefer a gameplay settings button, then the back button
    internal static Button FindButton(Settings settings)
    {
        GameplaySettings gameplaySettings = settings.GetComponentInChildren<GameplaySettings>(true);
        // Each fallback applies only when the earlier field is null, and the back button is last,
        // so Button can end up the same template as BackButton.
        return GetField<Button>(gameplaySettings, "m_resetTutorial")
            ?? GetField<Button>(gameplaySettings, "m_radialSettingsButton")
            ?? GetField<Button>(settings, "m_backButton");
    }

    // Prefer a label in the settings page itself, not the shared widget prefabs
    internal static TMP_Text FindLabel(Settings settings)
    {
        // The run toggle's own text is preferred as the style source; GetComponentInChildren
        // checks the toggle itself before its children.
        Toggle checkbox = GetField<Toggle>(settings.GetComponentInChildren<GameplaySettings>(true), "m_toggleRun");
        TMP_Text label = checkbox != null ? checkbox.GetComponentInChildren<TMP_Text>(true) : null;
        // Compared with != null rather than ??, so Unity's null check applies and a destroyed text
        // also falls back to the search.
        return label != null ? label : FindVanilla<TMP_Text>(settings);
    }

    // InputField has no settings component using it, so take the feedback dialog instance
    private static TMP_InputField FindInputField()
    {
        // The start menu's instance is checked before the in-game menu's; with neither present, or
        // no input field in the prefab, the result is null.
        GameObject prefab = null;
        if (FejdStartup.instance != null) prefab = FejdStartup.instance.m_feedbackPrefab;
        if (prefab == null && Menu.instance != null) prefab = Menu.instance.m_feedbackPrefab;
        return prefab != null ? prefab.GetComponentInChildren<TMP_InputField>(true) : null;
    }

    // Clone a settings template
    internal static T Clone<T>(T source, Transform parent, string name) where T : Component
    {
        // Passing false keeps the template's local position, size and anchors under the new
        // parent.
        GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
        clone.name = name;
        // Sanitize runs before SetActive(true), so when the template is inactive, the removed
        // behaviours are gone before the clone is first enabled.
        Sanitize(clone);
        clone.SetActive(true);
        // T is read from the clone's root, so it must sit on the template's own GameObject.
        return clone.GetComponent<T>();
    }

    // Clear what a clone carries over from its original
    internal static void Sanitize(GameObject root)
    {
        Transform rootTransform = root.transform;

        // Clear the template's listeners
        foreach (Selectable selectable in root.GetComponentsInChildren<Selectable>(true))
        {
            switch (selectable)
            {
                case Button button:
                    // A fresh event object drops both persistent and runtime listeners, since both
                    // belong to the old event instance.
                    button.onClick = new Button.ButtonClickedEvent();
                    break;
                case Toggle toggle:
                    toggle.onValueChanged = new Toggle.ToggleEvent();
                    // A group outside the clone would tie it to the template's toggles, so
                    // switching one could turn the others off; a group inside the clone is kept.
                    if (toggle.group != null && !toggle.group.transform.IsChildOf(rootTransform)) toggle.group = null;
                    break;
                case Slider slider:
                    slider.onValueChanged = new Slider.SliderEvent();
                    break;
                case Scrollbar scrollbar:
                    scrollbar.onValueChanged = new Scrollbar.ScrollEvent();
                    break;
                case TMP_Dropdown dropdown:
                    dropdown.onValueChanged = new TMP_Dropdown.DropdownEvent();
                    break;
                // The input field carries several event fields, so all of them are replaced
                // through reflection.
                case TMP_InputField _:
                    ReplaceUnityEvents(selectable);
                    break;
            }

            // Explicit links would lead back to the template's neighbours
            Navigation navigation = selectable.navigation;
            if (navigation.mode == Navigation.Mode.Explicit)
            {
                // Automatic mode lets Unity choose neighbours from the clone's own position.
                navigation.mode = Navigation.Mode.Automatic;
                selectable.navigation = navigation;
            }
        }

        // Remove the game's behaviours that would act on the clone
        foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Missing scripts come back as null entries and are skipped.
            if (behaviour == null) continue;
            if (behaviour is UIGamePad gamePad)
            {
                // Hide the gamepad hint belonging to the clone
                if (gamePad.m_hint != null && gamePad.m_hint.transform.IsChildOf(rootTransform)) gamePad.m_hint.SetActive(false);
                // DestroyImmediate removes the component at once, so code running on the clone in
                // the same frame no longer finds it.
                UnityEngine.Object.DestroyImmediate(gamePad);
            }
            else if (behaviour is SettingsTooltip || behaviour is ISettingsTab || behaviour is TabHandler)
            {
                UnityEngine.Object.DestroyImmediate(behaviour);
            }
        }
    }

    // Replace every UnityEvent field with a fresh instance, dropping the template's listeners
    private static void ReplaceUnityEvents(Component component)
    {
        // DeclaredOnly returns only one level's fields, so the loop climbs the base types up to
        // MonoBehaviour to reach private fields declared in base classes too.
        for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                Type fieldType = field.FieldType;
                // Only concrete event types with a parameterless constructor can be made by
                // Activator; other event fields keep their instance.
                if (typeof(UnityEventBase).IsAssignableFrom(fieldType) && !fieldType.IsAbstract && fieldType.GetConstructor(Type.EmptyTypes) != null)
                    field.SetValue(component, Activator.CreateInstance(fieldType));
            }
        }
    }

    // Grid of toggles with a fixed number of columns per line
    internal static List<Toggle> CreateToggleGrid(RectTransform container, Toggle template, TMP_Text style, IList<string> labels, int columns, float itemHeight, float spacing)
    {
        // The container stacks lines vertically, and each line holds its items horizontally.
        VerticalLayoutGroup column = container.gameObject.AddComponent<VerticalLayoutGroup>();
        column.spacing = spacing;
        column.childControlWidth = true;
        column.childControlHeight = true;
        column.childForceExpandWidth = true;
        column.childForceExpandHeight = false;

        List<Toggle> toggles = new List<Toggle>(labels.Count);
        // Each pass builds one line from the next labels, up to columns of them; for example, 5
        // labels in 2 columns give lines starting at 0, 2 and 4.
        for (int start = 0; start < labels.Count; start += columns)
        {
            RectTransform line = CreateRect("Line", container);
            HorizontalLayoutGroup row = line.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = spacing;
            row.childControlWidth = true;
            row.childControlHeight = true;
            row.childForceExpandWidth = true;
            row.childForceExpandHeight = false;
            // Pins each line's minimum and preferred height to itemHeight.
            AddLayout(line.gameObject, -1f, itemHeight, -1f, itemHeight, -1f);

            for (int columnIndex = 0; columnIndex < columns; columnIndex++)
            {
                int option = start + columnIndex;
                // The last line is padded with fillers laid out like items, so its items keep the
                // width of those above; with 5 labels in 2 columns, the third line gets one item
                // and one filler.
                if (option >= labels.Count)
                {
                    RectTransform filler = CreateRect("Filler", line);
                    AddLayout(filler.gameObject, -1f, -1f, 0f, itemHeight, 1f);
                    continue;
                }

                Toggle toggle = Clone(template, line, "Item");
                LayOutToggleItem(toggle, template, style, labels[option]);
                // Preferred width 0 with flexible width 1 makes every column share the line's
                // width equally.
                AddLayout(toggle.gameObject, -1f, -1f, 0f, itemHeight, 1f);
                toggles.Add(toggle);
            }
        }
        return toggles;
    }

    // Lay out a cloned Toggle as a checkbox with its label next to it
    internal static TMP_Text LayOutToggleItem(Toggle toggle, Toggle template, TMP_Text style, string label)
    {
        // A toggle has no text property, the label is a child text component
        float boxSize = 0f;
        // The target graphic serves as the box and the toggle's graphic as the check mark inside
        // it.
        RectTransform checkBox = toggle.targetGraphic != null ? toggle.targetGraphic.rectTransform : null;
        if (checkBox != null)
        {
            // The box and mark sizes are read from the template's rects.
            Vector2 boxSizeVector = template.targetGraphic.rectTransform.rect.size;
            RectTransform mark = toggle.graphic != null ? toggle.graphic.rectTransform : null;
            Vector2 markSize = template.graphic != null ? template.graphic.rectTransform.rect.size : Vector2.zero;

            // Pin the box at the left edge, the label goes to its right
            if (checkBox.parent != toggle.transform) checkBox.SetParent(toggle.transform, false);
            checkBox.anchorMin = new Vector2(0f, 0.5f);
            checkBox.anchorMax = new Vector2(0f, 0.5f);
            checkBox.pivot = new Vector2(0f, 0.5f);
            checkBox.sizeDelta = boxSizeVector;
            checkBox.anchoredPosition = Vector2.zero;
            // The box width becomes the label's left inset.
            boxSize = boxSizeVector.x;

            // A mark lying outside the box is moved into it and centred at the template's mark
            // size.
            if (mark != null && !mark.IsChildOf(checkBox))
            {
                mark.SetParent(checkBox, false);
                mark.anchorMin = new Vector2(0.5f, 0.5f);
                mark.anchorMax = new Vector2(0.5f, 0.5f);
                mark.pivot = new Vector2(0.5f, 0.5f);
                mark.sizeDelta = markSize;
                mark.anchoredPosition = Vector2.zero;
            }
        }

        foreach (TMP_Text text in toggle.GetComponentsInChildren<TMP_Text>(true))
        {
            // Skips the text that serves as the toggle's mark graphic.
            if (text == toggle.graphic) continue;
            RectTransform rect = text.rectTransform;
            if (rect.parent != toggle.transform) rect.SetParent(toggle.transform, false);
            // The label fills the toggle from the box's right edge plus the gap; for example, a
            // 20-wide box gives a left inset of 28.
            Stretch(rect, boxSize + ToggleLabelGap, 0f, 0f, 0f);
            text.margin = Vector4.zero;
            text.enableAutoSizing = false;
            text.fontSize = style.fontSize;
            text.richText = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.text = label;
            // Only the first label text is styled and returned; any further texts keep their
            // cloned settings.
            return text;
        }
        // Null when the toggle has no text besides its mark.
        return null;
    }

    // A cloned button template does not inherit the text style, and auto sizing hides long labels
    // Returns the label text
    internal static TMP_Text SetFixedButtonLabel(Button button, TMP_Text style, float fitWidth = 0f, TextAlignmentOptions alignment = TextAlignmentOptions.Center)
    {
        // Only the first text found, including inactive ones, becomes the label.
        TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
        if (text == null) return null;
        if (text.transform.parent != button.transform) text.transform.SetParent(button.transform, false);
        // An inset of 8 on the left and right, none on top or bottom.
        Stretch(text.rectTransform, ButtonTextMargin, ButtonTextMargin, 0f, 0f);
        text.margin = Vector4.zero;
        text.enableAutoSizing = false;
        text.fontSize = style.fontSize;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Truncate;
        text.alignment = alignment;

        // Shrink the font until the measured width fits
        float fitTextWidth = fitWidth - 2f * ButtonTextMargin;
        // A fitWidth of 16 or less, including the default 0, leaves no positive width and skips
        // the shrink.
        if (fitTextWidth > 0f)
        {
            float textWidth = text.GetPreferredValues(text.text).x;
            // The font scales by available over measured width, but not below 0.8. For example,
            // 100 available against 120 measured gives 0.83 of the style size, while 100 against
            // 200 stops at 0.8 and Truncate cuts the rest.
            if (textWidth > fitTextWidth) text.fontSize = style.fontSize * Mathf.Max(fitTextWidth / textWidth, MinButtonTextScale);
        }
        return text;
    }

    // Full height of as many items as were laid out
    internal static float ToggleGridHeight(int count, int columns, float itemHeight, float spacing)
    {
        // Ceiling division, so 5 items in 2 columns give 3 rows; with height 30 and spacing 4, the
        // total is 3*30 + 2*4 = 98.
        int rows = (count + columns - 1) / columns;
        // Zero items give 0 rather than a negative spacing term.
        return rows != 0 ? rows * itemHeight + (rows - 1) * spacing : 0f;
    }

#region layout helpers

    // Empty rect on the parent's layer
    internal static RectTransform CreateRect(string name, Transform parent)
    {
        // A new GameObject starts on the default layer, so the parent's layer is copied.
        GameObject gameObject = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        RectTransform rectTransform = (RectTransform)gameObject.transform;
        rectTransform.SetParent(parent, false);
        return rectTransform;
    }

    // TMP text styled from the vanilla template, scaled by a factor of its size
    internal static TextMeshProUGUI CreateText(Transform parent, string name, TMP_Text style, float sizeScale = 1f)
    {
        GameObject gameObject = CreateRect(name, parent).gameObject;
        // Kept inactive while the component is added and styled, so the text is first enabled with
        // its final settings.
        gameObject.SetActive(false);
        TextMeshProUGUI text = gameObject.AddComponent<TextMeshProUGUI>();
        // Without a style, the text keeps TextMeshPro's default font, size and colour.
        if (style != null)
        {
            text.font = style.font;
            text.fontSharedMaterial = style.fontSharedMaterial;
            text.fontSize = style.fontSize * sizeScale;
            text.color = style.color;
        }
        text.richText = false;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        // Raycasts are off, so the text catches no pointer events meant for controls beneath it.
        text.raycastTarget = false;
        gameObject.SetActive(true);
        return text;
    }

    // Set the first child text
    internal static void SetLabel(Component component, string label)
    {
        // Searches the component itself and inactive children; with no text found, nothing
        // changes.
        TMP_Text text = component.GetComponentInChildren<TMP_Text>(true);
        if (text != null) text.text = label;
    }

    internal static void Stretch(RectTransform rect, float left = 0f, float right = 0f, float top = 0f, float bottom = 0f)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        // offsetMin holds the left and bottom insets, and offsetMax holds the right and top ones
        // negated, since it is measured from the top-right anchor.
        rect.offsetMin = new Vector2(left, bottom);
        rect.offsetMax = new Vector2(-right, -top);
    }

    // Full parent width at a fixed height, vertically centered
    internal static void FillWidth(RectTransform rect, float height)
    {
        rect.anchorMin = new Vector2(0f, 0.5f);
        rect.anchorMax = new Vector2(1f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        // Anchors at 0 and 1 with a width delta of 0 make the width match the parent's.
        rect.sizeDelta = new Vector2(0f, height);
        rect.anchoredPosition = Vector2.zero;
    }

    // Add or reuse a LayoutElement and set its sizes
    internal static LayoutElement AddLayout(GameObject gameObject, float minWidth = -1f, float minHeight = -1f, float preferredWidth = -1f, float preferredHeight = -1f, float flexibleWidth = -1f, float flexibleHeight = -1f)
    {
        LayoutElement layout = gameObject.GetComponent<LayoutElement>();
        if (layout == null) layout = gameObject.AddComponent<LayoutElement>();
        // Every size is written, so -1, which LayoutElement treats as unset, clears any value left
        // by the cloned template or an earlier call.
        layout.minWidth = minWidth;
        layout.minHeight = minHeight;
        layout.preferredWidth = preferredWidth;
        layout.preferredHeight = preferredHeight;
        layout.flexibleWidth = flexibleWidth;
        layout.flexibleHeight = flexibleHeight;
        return layout;
    }

#endregion

#region scaling

    // Height of a vanilla control, capped at the default height
    internal static float ControlHeight(Component source)
    {
        // For example, a vanilla control of 40 gives 30, one of 26 stays 26, and a null source
        // gives 30 from the fallback 36.
        return Mathf.Min(VanillaControlHeight(source), DefaultControlHeight);
    }

    // Height of a vanilla control clamped to a range, or a default when it has none
    internal static float VanillaControlHeight(Component source)
    {
        RectTransform rect = source != null ? source.transform as RectTransform : null;
        float height = rect != null ? rect.rect.height : 0f;
        // A missing or flat rect yields 36, and any other height is clamped to 24..56, so 20
        // becomes 24 and 70 becomes 56.
        return height >= 1f ? Mathf.Clamp(height, MinControlHeight, MaxVanillaControlHeight) : DefaultVanillaControlHeight;
    }

    // First component of the type outside the mods page
    private static T FindVanilla<T>(Settings settings) where T : Component
    {
        // Inactive components are included, and the hierarchy order of GetComponentsInChildren
        // decides which one wins.
        foreach (T candidate in settings.GetComponentsInChildren<T>(true))
        {
            if (!IsInModsPage(candidate.transform)) return candidate;
        }
        return null;
    }

    private static bool IsInModsPage(Transform transform)
    {
        // Checks the transform itself and every ancestor, matching the mods page by its exact
        // name.
        for (Transform current = transform; current != null; current = current.parent)
        {
            if (string.Equals(current.name, ConfigurationGui.PageName, StringComparison.Ordinal)) return true;
        }
        return false;
    }

#endregion
}
