/*
 * Edits a setting as text in an input field: Build creates the field, adds a swatch for
 * colour-code strings, and shows the value through Refresh and Format. When an edit ends, the text
 * is converted back: through TOML conversion for serialized settings, number parsing for int and
 * float, or kept as a string. The result goes to Commit. Text that fails to convert, or is
 * unchanged, is replaced by the current value again.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace ModUtils;

// Editor for string settings, other serialized settings, and int/float values, which are edited as text
internal sealed class ConfigurationGuiTextEditor : ConfigurationGuiEditor
{
    private readonly bool _serialized;
    private ConfigurationGuiInputField _field;
    private ConfigurationGuiSwatch _swatch;
    /// <summary>
    /// The text last written by Refresh; an edit ending with this same text counts as no change.
    /// </summary>
    private string _shown = "";

    internal ConfigurationGuiTextEditor(ConfigEntryBase entry, bool serialized) : base(entry)
    {
        _serialized = serialized;
    }

    internal override float Build(RectTransform slot, ConfigurationGuiTemplates templates)
    {
        float height = ConfigurationGuiTemplates.ControlHeight(templates.InputField);
        _field = ConfigurationGuiInputField.Create(templates, slot, "Input", OnEditFinished);
        RectTransform inputRect = (RectTransform)_field.Input.transform;
        ConfigurationGuiTemplates.FillWidth(inputRect, height);

        // Color codes get a swatch next to the input
        if (!_serialized && ConfigurationGuiSwatch.IsColorCode(Entry.DefaultValue))
        {
            _swatch = ConfigurationGuiSwatch.Create(slot, inputRect, height);
            // The swatch follows every keystroke, not only finished edits.
            _field.Input.onValueChanged.AddListener(_swatch.Show);
        }
        Refresh();
        return height;
    }

    internal override void Refresh()
    {
        _shown = Format();
        _field.Input.SetTextWithoutNotify(_shown);
        _swatch?.Show(_shown);
    }

    internal override void SetInteractable(bool interactable)
    {
        _field.Input.interactable = interactable;
    }

    internal override bool ConsumesEscape()
    {
        return _field.ConsumesEscape();
    }

    // Serialized settings show in the config's own TOML form
    private string Format()
    {
        object value = Value;
        if (_serialized) return TomlTypeConverter.ConvertToString(value, Entry.SettingType);
        // Invariant culture keeps '.' as the decimal mark whatever the system locale, so 0.5 never
        // shows as 0,5.
        if (value is int number) return number.ToString(CultureInfo.InvariantCulture);
        if (value is float fraction) return fraction.ToString(CultureInfo.InvariantCulture);
        // A null value or any other type shows as empty text.
        return value as string ?? "";
    }

    private void OnEditFinished(string text)
    {
        if (string.Equals(text, _shown, StringComparison.Ordinal))
        {
            Refresh(); // The text was only clicked into
            return;
        }

        Type type = Entry.SettingType;
        if (_serialized)
        {
            object converted;
            try
            {
                converted = TomlTypeConverter.ConvertToValue(text, Entry.SettingType);
            }
            catch (Exception)
            {
                // A failed conversion leaves the setting untouched and restores the shown text.
                Refresh(); // Not convertible, show the current value again
                return;
            }
            Commit(converted);
        }
        else if (type == typeof(int) || type == typeof(float))
        {
            if (ConfigurationGuiInputField.TryParseNumber(text, type == typeof(int), out object number))
                Commit(number);
            else
                Refresh(); // Not a number
        }
        else
        {
            Commit(text);
        }
    }
}
