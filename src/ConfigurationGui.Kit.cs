/*
 * Supplies the shared pieces of the settings editors: an abstract base that picks and builds one
 * editor per config entry and routes edits through a staging store, a tracker for a held left
 * mouse button, and a floating panel for a setting's full description. Create chooses the editor
 * from the setting's type, its acceptable values, any custom editor or drawer, and which UI
 * templates exist, then attaches the pending-values store. Editors read through Value, which asks
 * that store, and write through Commit, which stages and then redraws through Refresh. The
 * description panel is built hidden and is placed and shown by Show and hidden by Hide.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModUtils
{
    /// <summary>
    /// Builds one setting's editor, stages each committed value, and refreshes the controls when
    /// the staged value changes.
    /// </summary>
    internal abstract class ConfigurationGuiEditor
    {
        protected ConfigurationGuiEditor(ConfigEntryBase entry)
        {
            Entry = entry;
        }

        protected ConfigEntryBase Entry { get; }

        /// <summary>The staged value, falling back to the file's.</summary>
        protected object Value => Pending.Get(Entry);

        /// <summary>
        /// Create and CreateReadOnly set this once after construction; Value and Commit both depend
        /// on it.
        /// </summary>
        private protected ConfigurationGuiPendingValues Pending { get; private set; }

        internal float LineHeight { get; private protected set; }

        /// <summary>
        /// Pending is assigned only after Select returns, so the chosen editor's constructor cannot
        /// read or stage values.
        /// </summary>
        internal static ConfigurationGuiEditor Create(
            ConfigEntryBase entry, ConfigurationGuiPendingValues pending,
            ConfigurationGuiTemplates templates)
        {
            var editor = Select(entry, pending.PluginName, templates);
            editor.Pending = pending;
            return editor;
        }

        /// <summary>
        /// Skips selection entirely, for a setting that should be shown but never edited.
        /// </summary>
        internal static ConfigurationGuiEditor CreateReadOnly(
            ConfigEntryBase entry, ConfigurationGuiPendingValues pending)
        {
            return new ConfigurationGuiReadOnlyEditor(entry) { Pending = pending };
        }

        // Picks the first editor that fits the setting's type and the available templates;
        // anything else falls back to a read-only line.
        private static ConfigurationGuiEditor Select(
            ConfigEntryBase entry, string pluginName,
            ConfigurationGuiTemplates templates)
        {
            // A false result forces the read-only line, a true result with an editor wraps that
            // editor in a host, and true with null falls through to the built-in choices below.
            if (!ConfigurationGui.TryCreateCustomEditor(entry, pluginName, out var custom))
            {
                return new ConfigurationGuiReadOnlyEditor(entry);
            }

            if (custom != null)
            {
                return new ConfigurationGuiCustomEditorHost(entry, custom);
            }

            var type = entry.SettingType;
            var acceptable = entry.Description?.AcceptableValues;

            // The checks run in order and the first match wins, so a ranged int or float takes the
            // slider before the plain text case.
            if (type == typeof(bool) && templates.Toggle != null)
            {
                return new ConfigurationGuiToggleEditor(entry);
            }

            // An int or float gets a slider only when its acceptable values are a range of that
            // same type and both the slider and input-field templates exist; otherwise it falls to
            // the text editor.
            if (type == typeof(int) && acceptable is AcceptableValueRange<int> intRange
                && templates.Slider != null && templates.InputField != null)
            {
                return new ConfigurationGuiSliderEditor(entry, intRange.MinValue, intRange.MaxValue, true);
            }

            if (type == typeof(float) && acceptable is AcceptableValueRange<float> floatRange
                && templates.Slider != null && templates.InputField != null)
            {
                return new ConfigurationGuiSliderEditor(entry, floatRange.MinValue, floatRange.MaxValue, false);
            }

            // The same text editor class serves StringList further down, with its flag set to true
            // there.
            if ((type == typeof(int) || type == typeof(float) || type == typeof(string))
                && templates.InputField != null)
            {
                return new ConfigurationGuiTextEditor(entry, false);
            }

            // Both key types use the button-based key editor, with the flag true for
            // KeyboardShortcut and false for KeyCode.
            if (type == typeof(KeyboardShortcut) && templates.Button != null)
            {
                return new ConfigurationGuiKeyEditor(entry, true);
            }

            if (type == typeof(KeyCode) && templates.Button != null)
            {
                return new ConfigurationGuiKeyEditor(entry, false);
            }

            // Flags enums need the toggle template and other enums need the dropdown template;
            // without it they end at the read-only line.
            if (type.IsEnum)
            {
                if (type.IsDefined(typeof(FlagsAttribute), false))
                {
                    if (templates.Toggle != null)
                    {
                        return new ConfigurationGuiFlagsEditor(entry);
                    }
                }
                else if (templates.Dropdown != null)
                {
                    return new ConfigurationGuiDropdownEditor(entry);
                }
            }

            // A StringList uses the text editor unless its ConfigurationManagerAttributes tag
            // carries a custom drawer recognised as multi-select, which needs a string item
            // source, toggle and button templates, and a constructor taking IEnumerable<string>.
            if (type == typeof(StringList))
            {
                var customDrawer = entry.Description?.Tags?
                    .OfType<ConfigurationManagerAttributes>().FirstOrDefault()?.CustomDrawer;

                if (!ConfigurationCustomDrawer.IsMultiSelect(customDrawer))
                {
                    if (templates.InputField != null)
                    {
                        return new ConfigurationGuiTextEditor(entry, true);
                    }
                }
                else if (ConfigurationCustomDrawer.TryGetMultiSelectSource<string>(
                             customDrawer, out var items, out var format)
                         && templates.Toggle != null && templates.Button != null
                         && type.GetConstructor(new[] { typeof(IEnumerable<string>) }) != null)
                {
                    return new ConfigurationGuiMultiSelectEditor(entry, items, format);
                }
            }

            return new ConfigurationGuiReadOnlyEditor(entry);
        }

        /// <summary>Whether the editor handles the Escape key itself.</summary>
        internal virtual bool ConsumesEscape() => false;

        // Uses the enum member's Description attribute when present, otherwise its name.
        protected static string GetEnumLabel(Type type, object value)
        {
            // A value with no named member, such as an undefined number like 42, has a null name
            // and falls back to ToString.
            var name = Enum.GetName(type, value);

            var member = name == null ? null : type.GetMember(name).FirstOrDefault();
            var description = member?
                .GetCustomAttributes(typeof(DescriptionAttribute), false)
                .OfType<DescriptionAttribute>().FirstOrDefault();

            return description?.Description ?? value.ToString();
        }

        /// <summary>
        /// Goes through Commit like any edit, so the default is staged and the controls redraw.
        /// </summary>
        internal void ResetToDefault()
        {
            Commit(Entry.DefaultValue);
        }

        /// <summary>
        /// Stages the value; a failure is logged so the refresh still runs.
        /// </summary>
        protected void Commit(object value)
        {
            try
            {
                Pending.Stage(Entry, value);
            }
            catch (Exception e)
            {
                Debug.LogError($"[ModUtils] Failed to stage [{Entry.Definition.Section}:" +
                               $"{Entry.Definition.Key}]: {e}");
            }

            // Refresh runs even after a failed stage, so the widget snaps back to whatever is
            // still staged instead of showing the rejected input.
            Refresh();
        }

        /// <summary>Redraws the widget to match the staged value; never fires the change path.</summary>
        internal abstract void Refresh();

        internal abstract void SetInteractable(bool interactable);

        internal abstract float Build(RectTransform slot, ConfigurationGuiTemplates templates);

        internal virtual bool IsEditable => true;
    }

    /// <summary>
    /// Tracks whether the left button is held on a control and reports its release.
    /// </summary>
    internal sealed class ConfigurationGuiPointerHold : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// True from a left press on this object until the matching left release or until the
        /// object is disabled.
        /// </summary>
        internal bool IsHeld { get; private set; }

        /// <summary>
        /// Invoked only on a left release that follows a tracked press, never on disable.
        /// </summary>
        internal Action Released;

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                IsHeld = true;
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // Releases of other buttons, and left releases with no recorded press, are ignored.
            if (!IsHeld || eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            IsHeld = false;
            Released?.Invoke();
        }

        private void OnDisable()
        {
            // Disabling clears the hold without invoking Released, so the next press starts from a
            // clean state.
            IsHeld = false;
        }
    }

    /// <summary>
    /// A panel showing a setting's topic and full description, placed over a given area.
    /// </summary>
    internal sealed class ConfigurationGuiFullDescription
    {
        internal static ConfigurationGuiFullDescription Create(Transform panel, ConfigurationGuiTemplates templates)
        {
            // Without a tooltip frame template there is no panel, and callers get null.
            if (templates.TooltipFrame == null)
            {
                return null;
            }

            // This full-size layer ignores the parent's layout, so the panel can float anywhere
            // over the parent without pushing sibling rows aside.
            var layer = ConfigurationGuiTemplates.CreateRect("FullDescriptionLayer", panel);
            ConfigurationGuiTemplates.AddLayout(layer.gameObject, -1f, -1f, -1f, -1f, -1f, -1f)
                .ignoreLayout = true;
            ConfigurationGuiTemplates.Stretch(layer, 0f, 0f, 0f, 0f);

            var root = ConfigurationGuiTemplates.CreateRect("FullDescription", layer);

            // Free anchors let Show place the panel directly.
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.zero;
            root.pivot = Vector2.zero;

            // The vertical stack and the ContentSizeFitter make the panel's height follow its
            // text, while Show sets the width.
            var stack = root.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.padding = new RectOffset(Padding, Padding, Padding, Padding);
            stack.spacing = Spacing;
            stack.childControlWidth = true;
            stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;

            root.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;

            // With blocksRaycasts off, pointer events pass through the whole panel, so it never
            // takes hover or clicks from the rows beneath it.
            root.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;

            // The frame is a copy of the tooltip's background, emptied of its children and laid
            // behind the text outside the layout.
            var frame = ConfigurationGuiTemplates.Clone(templates.TooltipFrame, root, "Frame");
            // Every child that came with the frame copy is destroyed, leaving only its background
            // image.
            for (var i = frame.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(frame.transform.GetChild(i).gameObject);
            }

            frame.raycastTarget = false;

            // The frame is added before the texts, so it draws behind them, stretched over the
            // whole panel.
            ConfigurationGuiTemplates.AddLayout(frame.gameObject, -1f, -1f, -1f, -1f, -1f, -1f)
                .ignoreLayout = true;
            ConfigurationGuiTemplates.Stretch(frame.rectTransform, 0f, 0f, 0f, 0f);

            var topic = ConfigurationGuiTemplates.CreateText(root, "Topic", templates.Label, 1f);
            topic.fontStyle = FontStyles.Bold;

            // The description body uses TextScale, so it is drawn at 0.9 of the label size while
            // the bold topic keeps full size.
            var text = ConfigurationGuiTemplates.CreateText(root, "Text", templates.Label, TextScale);

            foreach (var label in new[] { topic, text })
            {
                label.textWrappingMode = TextWrappingModes.Normal;
                label.overflowMode = TextOverflowModes.Overflow;
                label.alignment = TextAlignmentOptions.TopLeft;
            }

            // The panel starts hidden until Show places it.
            root.gameObject.SetActive(false);

            return new ConfigurationGuiFullDescription(root, topic, text);
        }

        internal void Show(RectTransform area, string topic, string text)
        {
            _topic.text = topic;
            _text.text = text;

            // GetWorldCorners lists the bottom-left corner first; with the pivot at zero, the
            // panel's bottom-left lands there, so a longer text makes the panel grow upward.
            var corners = new Vector3[4];
            area.GetWorldCorners(corners);
            _root.position = corners[0];
            // The width matches the area, and the height is left to the content size fitter.
            _root.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, area.rect.width);
            _root.gameObject.SetActive(true);
        }

        internal void Hide()
        {
            _root.gameObject.SetActive(false);
        }

        private ConfigurationGuiFullDescription(RectTransform root, TMP_Text topic, TMP_Text text)
        {
            _root = root;
            _topic = topic;
            _text = text;
        }

        private readonly RectTransform _root;
        private readonly TMP_Text _text;
        private readonly TMP_Text _topic;

        /// <summary>
        /// Padding is applied on all four sides, and Spacing separates the topic from the text.
        /// </summary>
        private const int Padding = 12;
        private const float Spacing = 4f;
        private const float TextScale = 0.9f;
    }
}
