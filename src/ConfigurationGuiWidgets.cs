/*
 * Widget sources use this helper to build labels, buttons, text fields, rows and columns from the
 * shared templates. Each button and text field it creates is tracked. SetInteractable can then
 * switch them all at once, and new widgets start in the current state. ConsumesEscape asks every
 * created text field whether it used the Escape press.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ModUtils;

/// <summary>Imperative widget helper passed to widget sources.</summary>
public sealed class ConfigurationGuiWidgets
{
    internal const float Spacing = 4f;
    /// <summary>
    /// Children of a row are spaced wider apart than children of a column.
    /// </summary>
    private const float RowSpacing = 8f;

    private readonly ConfigurationGuiTemplates _templates;
    private readonly List<ConfigurationGuiInputField> _fields = new();
    private readonly List<Selectable> _selectables = new();
    private bool _interactable = true;

    internal ConfigurationGuiWidgets(ConfigurationGuiTemplates templates)
    {
        _templates = templates;
    }

    /// <summary>
    /// Button template height, shared by buttons so rows line up.
    /// </summary>
    public float ControlHeight => ConfigurationGuiTemplates.ControlHeight(_templates.Button);

    public TMP_Text CreateLabel(Transform parent, string text)
    {
        TextMeshProUGUI label = ConfigurationGuiTemplates.CreateText(parent, "Label", _templates.Label, 1f);
        label.text = text ?? "";
        return label;
    }

    public Button CreateButton(Transform parent, string label, UnityAction onClick)
    {
        Button button = ConfigurationGuiTemplates.Clone(_templates.Button, parent, "Button");
        ConfigurationGuiTemplates.SetLabel(button, label ?? "");
        ConfigurationGuiTemplates.SetFixedButtonLabel(button, _templates.Label, 0f, TextAlignmentOptions.Center);
        // Min and preferred height are equal, which fixes the button's height.
        ConfigurationGuiTemplates.AddLayout(button.gameObject, -1f, ControlHeight, -1f, ControlHeight);
        button.onClick.AddListener(onClick);
        // Starts in the helper's current interactable state.
        button.interactable = _interactable;
        _selectables.Add(button);
        return button;
    }

    /// <summary>Create a single-line TMP input field owned by the window.</summary>
    public ConfigurationGuiInputField CreateTextField(Transform parent, UnityAction<string> editFinished)
    {
        // Returns null when no input field template exists, so callers must check the result.
        if (_templates.InputField == null) return null;
        ConfigurationGuiInputField field = ConfigurationGuiInputField.Create(_templates, parent, "TextField", editFinished);
        float height = ConfigurationGuiTemplates.ControlHeight(_templates.InputField);
        ConfigurationGuiTemplates.AddLayout(field.Input.gameObject, -1f, height, -1f, height);
        field.Input.interactable = _interactable;
        _fields.Add(field);
        _selectables.Add(field.Input);
        return field;
    }

    public RectTransform CreateRow(Transform parent)
    {
        RectTransform row = ConfigurationGuiTemplates.CreateRect("Row", parent);
        HorizontalLayoutGroup layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = RowSpacing;
        layout.childAlignment = TextAnchor.MiddleLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        // Row children keep their own widths unless a flexible width is set through SetLayout.
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        return row;
    }

    public RectTransform CreateColumn(Transform parent)
    {
        RectTransform column = ConfigurationGuiTemplates.CreateRect("Column", parent);
        VerticalLayoutGroup layout = column.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = Spacing;
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        // Column children stretch to the column's full width.
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        return column;
    }

    /// <summary>Set the layout sizes of a widget; a negative value leaves that dimension unspecified.</summary>
    public void SetLayout(GameObject target, float minWidth = -1f, float preferredWidth = -1f,
        float flexibleWidth = -1f, float height = -1f)
    {
        // The single height argument sets both min and preferred height; flexible height stays
        // unspecified.
        ConfigurationGuiTemplates.AddLayout(target, minWidth, height, preferredWidth, height, flexibleWidth, -1f);
    }

    internal void SetInteractable(bool interactable)
    {
        _interactable = interactable;
        foreach (Selectable selectable in _selectables)
        {
            // Skips widgets whose objects were destroyed, which Unity's null comparison reports as
            // null.
            if (selectable != null) selectable.interactable = interactable;
        }
    }

    internal bool ConsumesEscape()
    {
        foreach (ConfigurationGuiInputField field in _fields)
        {
            // True when any field is focused or ended editing in this frame.
            if (field.Input != null && field.ConsumesEscape()) return true;
        }
        return false;
    }
}
