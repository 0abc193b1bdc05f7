/*
 * Shows a config entry as a button that, once clicked, captures the next key through a
 * ConfigurationGuiKeyCapture on the same object and commits it. In shortcut mode the result is a
 * KeyboardShortcut and a Clear button is added; otherwise it is a plain KeyCode. The static field
 * lets only one editor capture at a time, and starting a capture stops any other. Build must run
 * before Refresh, SetInteractable or StartCapture, since they dereference the controls it creates.
 */
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModUtils
{
  internal sealed class ConfigurationGuiKeyEditor : ConfigurationGuiEditor
  {
    /// <summary>
    /// Shared across all instances and null when no editor is capturing.
    /// </summary>
    private static ConfigurationGuiKeyEditor? _capturing;
    private readonly bool _shortcut;
    private const float ClearWidth = 110;
    private const float Spacing = 8;

    internal ConfigurationGuiKeyEditor(ConfigEntryBase entry, bool shortcut)
      : base(entry)
    {
      _shortcut = shortcut;
    }

    private Button? _button;
    private ConfigurationGuiKeyCapture? _capture;
    private Button? _clear;
    /// <summary>
    /// Frame on which capture last stopped; -1 until the first capture ends, so ConsumesEscape
    /// relies only on IsCapturing until then.
    /// </summary>
    private int _endFrame = -1;
    private bool IsCapturing => _capturing == this;

    internal override float Build(RectTransform slot,
      ConfigurationGuiTemplates templates)
    {
      var height = ConfigurationGuiTemplates.ControlHeight(templates.Button);
      var row = slot.gameObject.AddComponent<HorizontalLayoutGroup>();
      row.spacing = Spacing;
      row.childAlignment = TextAnchor.MiddleLeft;
      row.childControlWidth = true;
      row.childControlHeight = true;
      row.childForceExpandWidth = false;
      row.childForceExpandHeight = false;
      _button = ConfigurationGuiTemplates.Clone(templates.Button, slot, "Key");
      ConfigurationGuiTemplates.SetFixedButtonLabel(_button, templates.Label, 0,
        TextAlignmentOptions.Center);
      ConfigurationGuiTemplates.AddLayout(_button.gameObject, 0, -1, 0, height, 1,
        -1);
      _capture = _button.gameObject.AddComponent<ConfigurationGuiKeyCapture>();
      // Disabled here so Update polls nothing until StartCapture calls Begin.
      _capture.enabled = false;
      _capture.Owner = this;
      _button.onClick.AddListener(StartCapture);
      if (_shortcut) {
        _clear = ConfigurationGuiTemplates.Clone(templates.Button, slot, "Clear");
        ConfigurationGuiTemplates.SetLabel(_clear, ConfigurationGui.Translate(ConfigurationGui.ClearKey));
        ConfigurationGuiTemplates.SetFixedButtonLabel(_clear, templates.Label,
          ClearWidth, TextAlignmentOptions.Center);
        ConfigurationGuiTemplates.AddLayout(_clear.gameObject, ClearWidth, -1,
          ClearWidth, height, -1, -1);
        _clear.onClick.AddListener(() => {
          // Ends any capture in progress before the entry is set to an empty shortcut.
          StopCapture();
          Commit(KeyboardShortcut.Empty);
        });
      }
      Refresh();
      return height;
    }

    internal override void Refresh()
    {
      string text;
      if (IsCapturing) {
        text = ConfigurationGui.Translate(ConfigurationGui.PressKeyKey);
      }
      else if (_shortcut) {
        // Value is cast to KeyboardShortcut only in shortcut mode; the plain branch shows the
        // KeyCode's own name.
        text = ((KeyboardShortcut)Value).ToString();
      }
      else {
        text = Value.ToString();
      }
      ConfigurationGuiTemplates.SetLabel(_button!, text);
    }

    internal override void SetInteractable(bool interactable)
    {
      _button!.interactable = interactable;
      if (_clear != null) {
        _clear.interactable = interactable;
      }
    }

    internal override bool ConsumesEscape()
    {
      // Also claims Escape on the frame capture ended, so the press that cancelled capture is
      // reported as consumed for that whole frame.
      return IsCapturing || _endFrame == Time.frameCount;
    }

    internal void StopCapture()
    {
      // Returning early keeps OnDisable and the Clear button from touching another editor's
      // capture.
      if (!IsCapturing) {
        return;
      }
      _capturing = null;
      _endFrame = Time.frameCount;
      if (_capture != null) {
        _capture.enabled = false;
      }
      if (_button != null) {
        Refresh();
      }
    }

    internal void FinishCapture(KeyCode key, KeyCode[] heldKeys)
    {
      StopCapture();
      // In shortcut mode the released key becomes the main key and the keys still held become the
      // modifiers; otherwise only the released key is stored.
      Commit(_shortcut ? new KeyboardShortcut(key, heldKeys) : key);
    }

    private void StartCapture()
    {
      if (IsCapturing) {
        return;
      }
      // Cancels another editor's capture first, which restores that editor's label.
      if (_capturing != null) {
        _capturing.StopCapture();
      }
      _capturing = this;
      if (EventSystem.current != null) {
        EventSystem.current.SetSelectedGameObject(null);
      }
      _capture!.Begin();
      Refresh();
    }
  }
}
