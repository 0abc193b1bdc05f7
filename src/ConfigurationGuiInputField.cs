/*
 * Wraps a TMP input field cloned from the templates and set up for single-line plain text at the
 * label template's font size. editFinished is wired to both submit and deselect. The frame in
 * which editing ended is recorded so the window can tell that an Escape press belonged to this
 * field. TryParseNumber reads int or float text in invariant culture.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ModUtils;

/// <summary>Window-owned TMP input field used by number and text-input widgets.</summary>
public sealed class ConfigurationGuiInputField
{
    private ConfigurationGuiInputField(TMP_InputField input)
    {
        Input = input;
    }

    public TMP_InputField Input { get; }

    /// <summary>
    /// Stays -1 until an edit has ended.
    /// </summary>
    private int _endEditFrame = -1;

    internal static ConfigurationGuiInputField Create(ConfigurationGuiTemplates templates, Transform parent, string name, UnityAction<string> editFinished)
    {
        TMP_InputField input = ConfigurationGuiTemplates.Clone(templates.InputField, parent, name);
        input.contentType = TMP_InputField.ContentType.Standard;
        input.lineType = TMP_InputField.LineType.SingleLine;
        // A limit of 0 means TMP imposes no character limit.
        input.characterLimit = 0;
        input.richText = false;
        input.readOnly = false;
        input.restoreOriginalTextOnEscape = true;
        if (input.placeholder is TMP_Text placeholder)
        {
            placeholder.text = "";
            SetFixedFontSize(placeholder, templates.Label.fontSize);
        }
        if (input.textComponent != null)
        {
            SetFixedFontSize(input.textComponent, templates.Label.fontSize);
            input.textComponent.alignment = TextAlignmentOptions.MidlineLeft;
        }
        ConfigurationGuiInputField field = new(input);
        input.onSubmit.AddListener(editFinished);
        // editFinished runs on submit and again when focus leaves, so handlers may see the same
        // text twice.
        input.onDeselect.AddListener(editFinished);
        // Recording the frame lets ConsumesEscape still claim the key in the frame editing ended,
        // when isFocused may already be false.
        input.onEndEdit.AddListener(_ => field._endEditFrame = Time.frameCount);
        return field;
    }

    internal static bool TryParseNumber(string text, bool wholeNumber, out object value)
    {
        if (wholeNumber)
        {
            // "12" yields 12, while "1.5" fails as a whole number; on failure value holds 0.
            bool result = int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed);
            value = parsed;
            return result;
        }
        // The invariant culture means "1.5" parses and "1,5" fails.
        bool floatResult = float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float floatParsed);
        value = floatParsed;
        return floatResult;
    }

    public bool ConsumesEscape()
    {
        return Input.isFocused || _endEditFrame == Time.frameCount;
    }

    private static void SetFixedFontSize(TMP_Text text, float size)
    {
        // Auto sizing is turned off so the fixed size takes effect.
        text.enableAutoSizing = false;
        text.fontSize = size;
    }
}
