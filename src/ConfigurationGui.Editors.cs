/*
 * Provides the concrete setting editors that fill a row slot: a color sample, an on/off toggle, a
 * slider paired with a numeric text field, an enum dropdown, and a read-only text line. In each
 * editor, Build clones or creates its widgets under the slot and calls Refresh once to show the
 * staged value. Editors that take input attach their change listeners only after that first
 * Refresh, and Build returns the row height the editor needs. Player changes go through Commit in
 * the base editor, which stages the value and calls Refresh again, so every Refresh redraws
 * without raising change events. The slider editor coordinates the track, the text field and a
 * pointer-hold tracker, and stages a dragged value only when the button is released.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModUtils
{
    /// <summary>
    /// Draws a framed square color sample at the right edge of a slot and narrows a neighboring
    /// rect so the two do not overlap; after creation the fill's color is the only thing it
    /// changes.
    /// </summary>
    internal sealed class ConfigurationGuiSwatch
    {
        /// <summary>
        /// True only for a string of exactly '#' plus six or eight hex digits, such as "#FF8800" or
        /// "#FF8800CC"; unlike TryParseColor, this check needs the leading '#' and allows no
        /// surrounding spaces.
        /// </summary>
        internal static bool IsColorCode(object value)
        {
            return value is string text
                && ColorCodePattern.IsMatch(text);
        }

        /// <summary>
        /// Trims the text and adds a missing '#', so "FF8800" and " #FF8800 " both reach Unity's
        /// ColorUtility.TryParseHtmlString as "#FF8800"; the remaining format rules are that
        /// method's.
        /// </summary>
        internal static bool TryParseColor(string value, out Color color)
        {
            color = default;

            // Null, empty or whitespace-only text fails before any parsing, with color left at its
            // default.
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var code = value.Trim();
            if (!code.StartsWith("#", StringComparison.Ordinal))
            {
                code = "#" + code;
            }

            return ColorUtility.TryParseHtmlString(code, out color);
        }

        private readonly Image _fill;

        private static readonly Color FrameColor = new Color(0.05f, 0.05f, 0.05f, 0.9f);
        private static readonly Regex ColorCodePattern = new Regex("^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$");

        private const float Margin = 3f;
        private const float Spacing = 8f;
        private const float FrameWidth = 2f;

        private ConfigurationGuiSwatch(Image fill)
        {
            _fill = fill;
        }

        internal static ConfigurationGuiSwatch Create(RectTransform slot, RectTransform beside, float height)
        {
            // The square fits inside the row with Margin above and below: a height of 40 gives a
            // side of 40 - 3 * 2 = 34.
            var size = height - Margin * 2f;

            var swatch = ConfigurationGuiTemplates.CreateRect("Swatch", slot);
            // Anchoring and pivoting at the middle of the slot's right edge makes a zero anchored
            // position sit flush right and vertically centered.
            swatch.anchorMin = new Vector2(1f, 0.5f);
            swatch.anchorMax = new Vector2(1f, 0.5f);
            swatch.pivot = new Vector2(1f, 0.5f);
            swatch.sizeDelta = new Vector2(size, size);
            swatch.anchoredPosition = Vector2.zero;

            var frame = swatch.gameObject.AddComponent<Image>();
            frame.color = FrameColor;
            // The frame and fill ignore raycasts, so the sample never takes clicks from controls
            // under it.
            frame.raycastTarget = false;

            // The fill is inset by FrameWidth on every side, so a 2-unit border of FrameColor
            // shows around it.
            var fillRect = ConfigurationGuiTemplates.CreateRect("Fill", swatch);
            ConfigurationGuiTemplates.Stretch(fillRect, FrameWidth, FrameWidth, FrameWidth, FrameWidth);

            var fill = fillRect.gameObject.AddComponent<Image>();
            // The fill starts transparent, so nothing shows until Show is called.
            fill.color = Color.clear;
            fill.raycastTarget = false;

            // Pulls the neighbor's right edge in by the square plus Spacing, e.g. 34 + 8 = 42
            // units, keeping its vertical offset unchanged.
            beside.offsetMax = new Vector2(-(size + Spacing), beside.offsetMax.y);

            return new ConfigurationGuiSwatch(fill);
        }

        internal void Show(Color color)
        {
            _fill.color = color;
        }

        /// <summary>
        /// Text that does not parse as a color clears the sample instead of keeping the previous
        /// color.
        /// </summary>
        internal void Show(string text)
        {
            _fill.color = TryParseColor(text, out var color) ? color : Color.clear;
        }
    }

    /// <summary>
    /// Edits a bool setting with a copy of the toggle template and stages each change the player
    /// makes.
    /// </summary>
    internal sealed class ConfigurationGuiToggleEditor : ConfigurationGuiEditor
    {
        private Toggle _toggle;

        internal ConfigurationGuiToggleEditor(ConfigEntryBase entry) : base(entry) { }

        internal override float Build(RectTransform slot, ConfigurationGuiTemplates templates)
        {
            _toggle = ConfigurationGuiTemplates.Clone(templates.Toggle, slot, "Toggle");

            // Clear the template's caption texts, keeping the checkmark graphic.
            foreach (var text in _toggle.GetComponentsInChildren<TMP_Text>(true))
            {
                if (text != _toggle.graphic)
                {
                    text.text = "";
                }
            }

            // Keep the template's height and fill the slot's width.
            var height = ConfigurationGuiTemplates.ControlHeight(templates.Toggle);
            ConfigurationGuiTemplates.FillWidth((RectTransform)_toggle.transform, height);

            Refresh();

            // SetIsOnWithoutNotify already kept our handler quiet, so a change here is a player's.
            _toggle.onValueChanged.AddListener(value => Commit(value));

            return height;
        }

        internal override void Refresh()
        {
            // The unboxing cast needs the staged value to be a bool, which Select ensures by
            // choosing this editor only for bool settings; SetIsOnWithoutNotify keeps this redraw
            // from re-entering Commit.
            _toggle.SetIsOnWithoutNotify((bool)Value);
        }

        internal override void SetInteractable(bool interactable)
        {
            _toggle.interactable = interactable;
        }
    }

    /// <summary>
    /// Edits an int or float setting that has an acceptable range, showing a slider track and a
    /// fixed-width value field side by side in one row.
    /// </summary>
    internal sealed class ConfigurationGuiSliderEditor : ConfigurationGuiEditor
    {
        /// <summary>
        /// The bounds and integer mode are fixed at construction and copied onto the slider in
        /// Build.
        /// </summary>
        private readonly float _min;
        private readonly float _max;
        private readonly bool _wholeNumbers;

        private ConfigurationGuiInputField _field;
        private ConfigurationGuiPointerHold _hold;
        private Slider _slider;

        /// <summary>
        /// Holds the text Refresh last wrote to the field; comparing against it tells whether a
        /// drag or a typed edit actually changed anything.
        /// </summary>
        private string _shown = "";

        private const float ValueWidth = 110f;
        private const float ValueSpacing = 8f;

        internal ConfigurationGuiSliderEditor(ConfigEntryBase entry,
            float min, float max, bool wholeNumbers)
            : base(entry)
        {
            _min = min;
            _max = max;
            _wholeNumbers = wholeNumbers;
        }

        internal override float Build(RectTransform slot, ConfigurationGuiTemplates templates)
        {
            var height = ConfigurationGuiTemplates.ControlHeight(templates.Slider);

            _slider = ConfigurationGuiTemplates.Clone(templates.Slider, slot, "Slider");
            foreach (var text in _slider.GetComponentsInChildren<TMP_Text>(true))
            {
                text.text = "";
            }

            // The track fills the row but leaves room for the value field at the right.
            var track = (RectTransform)_slider.transform;
            ConfigurationGuiTemplates.FillWidth(track, height);
            // With ValueWidth 110 and ValueSpacing 8, the track ends 118 units before the slot's
            // right edge, leaving an 8-unit gap before the field.
            track.offsetMax = new Vector2(-(ValueWidth + ValueSpacing), track.offsetMax.y);

            // Only vertical navigation, so left and right adjust the slider.
            var navigation = _slider.navigation;
            navigation.mode = Navigation.Mode.Vertical;
            _slider.navigation = navigation;

            // These are set before the first Refresh so that SetValueWithoutNotify clamps to this
            // range and snaps to whole numbers when required.
            _slider.wholeNumbers = _wholeNumbers;
            _slider.minValue = _min;
            _slider.maxValue = _max;

            // OnEditFinished is handed over as the callback for a finished edit in the field.
            _field = ConfigurationGuiInputField.Create(templates, slot, "Value", OnEditFinished);

            // The value field sits at a fixed width on the right edge.
            var fieldRect = (RectTransform)_field.Input.transform;
            fieldRect.anchorMin = new Vector2(1f, 0.5f);
            fieldRect.anchorMax = new Vector2(1f, 0.5f);
            fieldRect.pivot = new Vector2(1f, 0.5f);
            fieldRect.sizeDelta = new Vector2(ValueWidth, height);
            fieldRect.anchoredPosition = Vector2.zero;

            // The hold tracker lets OnValueChanged tell a drag in progress from a single step such
            // as a key press, and it calls OnReleased when the left button comes up.
            _hold = _slider.gameObject.AddComponent<ConfigurationGuiPointerHold>();
            _hold.Released = OnReleased;

            Refresh();

            // Listeners are attached only after the first Refresh, so filling in the initial value
            // stages nothing.
            _slider.onValueChanged.AddListener(OnValueChanged);
            _field.Input.onValueChanged.AddListener(OnTextChanged);

            return height;
        }

        internal override void Refresh()
        {
            var value = Value;

            if (_wholeNumbers)
            {
                // Unboxing requires the staged value to be an int in integer mode and a float
                // otherwise; both are written in the invariant culture, so 0.5 shows as "0.5" in
                // any locale.
                var number = (int)value;
                _slider.SetValueWithoutNotify(number);
                _shown = number.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                var number = (float)value;
                _slider.SetValueWithoutNotify(number);
                _shown = number.ToString(CultureInfo.InvariantCulture);
            }

            // After this line _shown equals the field text until the player or the slider changes
            // it.
            _field.Input.SetTextWithoutNotify(_shown);
        }

        internal override void SetInteractable(bool interactable)
        {
            _slider.interactable = interactable;
            _field.Input.interactable = interactable;
        }

        internal override bool ConsumesEscape()
        {
            return _field.ConsumesEscape();
        }

        // The field follows the slider; while the pointer is held, the value is staged on release.
        private void OnValueChanged(float value)
        {
            // The field mirrors the slider: whole numbers are rounded, and floats are floored to
            // hundredths, so 3.456 shows as "3.45".
            _field.Input.SetTextWithoutNotify(_wholeNumbers
                ? Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture)
                : FloorToHundredths(value).ToString(CultureInfo.InvariantCulture));

            // During a drag only the field follows; the value is staged once in OnReleased instead
            // of a Commit and Refresh on every movement.
            if (_hold.IsHeld)
            {
                return;
            }

            // Changes made without a held pointer, such as keyboard steps, are staged immediately.
            Commit(ToEntryValue(value));
        }

        // Stages the value a drag ended on.
        private void OnReleased()
        {
            // A release on a disabled slider stages nothing, and neither does one whose drag left
            // the field on the text Refresh showed, such as a click that did not move the handle.
            if (_slider.interactable && !string.Equals(_field.Input.text, _shown, StringComparison.Ordinal))
            {
                // Stages the slider's position rather than the field text, converted the same way
                // OnValueChanged converts it.
                Commit(ToEntryValue(_slider.value));
            }
        }

        // Moves the slider along with typed numbers, clamped to its range; text that does not
        // parse is left alone.
        private void OnTextChanged(string text)
        {
            // Only moves the handle silently, and nothing is staged until the edit finishes;
            // typing 250 on a 0 to 100 slider puts the handle at 100 while the field still reads
            // 250.
            if (ConfigurationGuiInputField.TryParseNumber(text, _wholeNumbers, out var number))
            {
                _slider.SetValueWithoutNotify(Mathf.Clamp(_wholeNumbers ? (int)number : (float)number,
                    _min, _max));
            }
        }

        private void OnEditFinished(string text)
        {
            // Unchanged text stages nothing, and Refresh puts both the slider and the field back
            // to the staged value.
            if (string.Equals(text, _shown, StringComparison.Ordinal))
            {
                Refresh();
                return;
            }

            // Parsed text is committed as typed, without clamping to the slider range; Commit logs
            // a staging failure and still refreshes, so the controls show whatever ended up
            // staged.
            if (ConfigurationGuiInputField.TryParseNumber(text, _wholeNumbers, out var number))
            {
                Commit(number);
            }
            else
            {
                // Text that does not parse is discarded by redrawing the staged value.
                Refresh();
            }
        }

        /// <summary>
        /// Converts a slider position to the entry's boxed type: a rounded int in integer mode,
        /// otherwise a float floored to hundredths.
        /// </summary>
        private object ToEntryValue(float value)
        {
            return _wholeNumbers ? (object)Mathf.RoundToInt(value) : FloorToHundredths(value);
        }

        // Floors to two decimals; the small offset keeps float noise from dropping a hundredth.
        private static float FloorToHundredths(float value)
        {
            // For example, a value stored as 0.2899999 gives 28.99999 + 0.001 = 29.00099, which
            // floors to 29 and yields 0.29 instead of 0.28.
            return Mathf.Floor(value * 100f + 0.001f) / 100f;
        }
    }

    /// <summary>
    /// Edits a non-flags enum setting as a dropdown whose options are the enum members allowed by
    /// the entry's acceptable values.
    /// </summary>
    internal sealed class ConfigurationGuiDropdownEditor : ConfigurationGuiEditor
    {
        private TMP_Dropdown _dropdown;

        /// <summary>
        /// Holds the boxed enum values in option order; an option's dropdown index is its index
        /// here, which both Refresh and OnValueChanged rely on.
        /// </summary>
        private readonly List<object> _values = new List<object>();

        internal ConfigurationGuiDropdownEditor(ConfigEntryBase entry) : base(entry) { }

        internal override float Build(RectTransform slot, ConfigurationGuiTemplates templates)
        {
            _dropdown = ConfigurationGuiTemplates.Clone(templates.Dropdown, slot, "Dropdown");

            HideVanillaTitle(_dropdown);

            // Fit the caption to the row's height on a single line.
            var height = ConfigurationGuiTemplates.ControlHeight(templates.Dropdown);
            ConfigurationGuiTemplates.FillWidth((RectTransform)_dropdown.transform, height);

            var caption = _dropdown.captionText;
            caption.enableAutoSizing = false;
            // The caption takes the label template's font size instead of auto-sizing, so long
            // names are truncated on one line rather than shrunk.
            caption.fontSize = templates.Label.fontSize;
            caption.textWrappingMode = TextWrappingModes.NoWrap;
            caption.overflowMode = TextOverflowModes.Truncate;

            var captionRect = caption.rectTransform;
            // The caption box spans the row's full height with no vertical offsets or margins,
            // while its horizontal anchors, offsets and margins stay as the template set them.
            captionRect.anchorMin = new Vector2(captionRect.anchorMin.x, 0f);
            captionRect.anchorMax = new Vector2(captionRect.anchorMax.x, 1f);
            captionRect.offsetMin = new Vector2(captionRect.offsetMin.x, 0f);
            captionRect.offsetMax = new Vector2(captionRect.offsetMax.x, 0f);
            caption.margin = new Vector4(caption.margin.x, 0f, caption.margin.z, 0f);

            var type = Entry.SettingType;
            var acceptable = Entry.Description?.AcceptableValues;
            // Members stay in the order Enum.GetValues returns them; with no acceptable-values
            // list, every member is offered.
            foreach (var candidate in Enum.GetValues(type))
            {
                if (acceptable is null || acceptable.IsValid(candidate))
                {
                    _values.Add(candidate);
                }
            }

            // Clearing the template's options makes index 0 the first listed value.
            _dropdown.ClearOptions();
            _dropdown.AddOptions(_values.Select(value => GetEnumLabel(type, value)).ToList());

            Refresh();

            _dropdown.onValueChanged.AddListener(OnValueChanged);

            return height;
        }

        /// <summary>
        /// Silences the template's own texts while keeping the caption, the item label and
        /// everything inside the pop-up list template.
        /// </summary>
        private static void HideVanillaTitle(TMP_Dropdown dropdown)
        {
            var kept = new List<Transform>();
            if (dropdown.captionText != null)
            {
                kept.Add(dropdown.captionText.transform);
            }

            if (dropdown.itemText != null)
            {
                kept.Add(dropdown.itemText.transform);
            }

            foreach (var text in dropdown.GetComponentsInChildren<TMP_Text>(true))
            {
                var transform = text.transform;
                if (dropdown.template != null && transform.IsChildOf(dropdown.template))
                {
                    continue;
                }

                // Transform.IsChildOf is also true for the transform itself, so this skips the
                // caption, the item text and any text that contains either, since hiding such a
                // text would hide them too.
                if (kept.Any(x => x.IsChildOf(transform)))
                {
                    continue;
                }

                // A text whose subtree holds other graphics is only emptied; a lone one is hidden.
                if (transform.GetComponentsInChildren<Graphic>(true)
                    .Any(x => x != text && !(x is TMP_SubMeshUI)))
                {
                    // Emptying instead of deactivating keeps the other graphics under the text
                    // visible; TextMeshPro's own sub-mesh parts do not count in that check.
                    text.text = "";
                }
                else
                {
                    text.gameObject.SetActive(false);
                }
            }
        }

        internal override void Refresh()
        {
            var value = Value;

            // IndexOf compares boxed values with Equals, so a staged value of the same enum type
            // and number matches its option.
            var index = _values.IndexOf(value);
            if (index < 0)
            {
                // A value outside the listed ones gets an entry of its own so it still shows.
                _values.Add(value);
                _dropdown.AddOptions(new List<string> { GetEnumLabel(Entry.SettingType, value) });
                index = _values.Count - 1;
            }

            _dropdown.SetValueWithoutNotify(index);
        }

        internal override void SetInteractable(bool interactable)
        {
            _dropdown.interactable = interactable;
        }

        private void OnValueChanged(int index)
        {
            // An index outside the options list stages nothing.
            if (index >= 0 && index < _values.Count)
            {
                Commit(_values[index]);
            }
        }
    }

    // The read-only editor serves any entry one of the typed editors cannot, misconfigured ones
    // included, so it shows the value rather than assuming a valid one.
    internal sealed class ConfigurationGuiReadOnlyEditor : ConfigurationGuiEditor
    {
        /// <summary>
        /// Longer text is cut to 120 characters and gets "..." appended, so a line shows at most
        /// 123 characters.
        /// </summary>
        private const int MaxLength = 120;

        private ConfigurationGuiSwatch _swatch;
        private TMP_Text _text;

        internal ConfigurationGuiReadOnlyEditor(ConfigEntryBase entry) : base(entry) { }

        internal override bool IsEditable => false;

        internal override float Build(RectTransform slot, ConfigurationGuiTemplates templates)
        {
            _text = ConfigurationGuiTemplates.CreateText(slot, "Value", templates.Label, 1f);

            var rect = (RectTransform)_text.transform;
            ConfigurationGuiTemplates.Stretch(rect, 0f, 0f, 0f, 0f);

            if (Entry.SettingType == typeof(Color))
            {
                // Color values get a sample beside the text.
                _swatch = ConfigurationGuiSwatch.Create(slot, rect, ConfigurationGuiTemplates.DefaultControlHeight);
            }

            Refresh();

            // A read-only line always uses the default control height rather than a template's
            // height.
            return ConfigurationGuiTemplates.DefaultControlHeight;
        }

        internal override void Refresh()
        {
            string text;
            var value = Value;

            try
            {
                // TomlTypeConverter writes the value as the config file would show it; if that
                // throws, plain ToString is used, and a null value ends up as empty text.
                text = TomlTypeConverter.ConvertToString(value, Entry.SettingType);
            }
            catch (Exception)
            {
                text = value?.ToString();
            }

            // Line breaks become spaces so a multi-line value stays on one row: "a\r\nb" becomes
            // "a  b".
            text = (text ?? "").Replace('\r', ' ').Replace('\n', ' ');
            _text.text = text.Length > MaxLength ? text.Substring(0, MaxLength) + "..." : text;

            // _swatch exists only for Color settings, because Build creates it only in that case.
            _swatch?.Show((Color)value);
        }

        /// <summary>
        /// Nothing in this line takes input, so there is nothing to enable or disable.
        /// </summary>
        internal override void SetInteractable(bool interactable) { }
    }
}
