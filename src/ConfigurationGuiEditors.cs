/*
 * Two config-entry editors are built from shared GUI templates. The flags editor shows one toggle
 * for each non-zero enum value that the entry's acceptable values allow, and it folds each click
 * into the enum with bitwise OR or AND-NOT. The multi-select editor shows a summary button that
 * expands a toggle grid of supplied string elements. It builds that grid lazily on first expand
 * and grows the slot's LayoutElement to fit. In both editors toggle i is paired with _bits[i] or
 * _elements[i], so the grid must keep label order. Build has to run before Refresh or
 * SetInteractable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ModUtils
{
    internal sealed class ConfigurationGuiFlagsEditor : ConfigurationGuiEditor
    {
        private const int Columns = 2;
        private const float Spacing = 4f;

        private List<Toggle> _toggles;
        /// <summary>
        /// Bit mask for each toggle, in the same order as the labels passed to the grid.
        /// </summary>
        private readonly List<long> _bits = new();

        internal ConfigurationGuiFlagsEditor(ConfigEntryBase entry) : base(entry)
        {
        }

        internal override float Build(RectTransform slot, ConfigurationGuiTemplates templates)
        {
            Type type = Entry.SettingType;
            AcceptableValueBase acceptable = Entry.Description?.AcceptableValues;
            List<string> labels = new();
            foreach (object value in Enum.GetValues(type))
            {
                // Values rejected by the entry's acceptable values get no toggle.
                if (acceptable != null && !acceptable.IsValid(value))
                {
                    continue;
                }
                long bits = Convert.ToInt64(value);
                // A zero value has no bits to set or clear, and its test in Refresh would always
                // read as on, so it is skipped.
                if (bits == 0)
                {
                    continue;
                }
                _bits.Add(bits);
                labels.Add(GetEnumLabel(type, value));
            }
            float rowHeight = ConfigurationGuiTemplates.ControlHeight(templates.Toggle);
            _toggles = ConfigurationGuiTemplates.CreateToggleGrid(slot, templates.Toggle, templates.Label,
                labels, Columns, rowHeight, Spacing);
            for (int i = 0; i < _toggles.Count; i++)
            {
                // Copied to a local so each listener captures its own mask rather than the loop
                // variable.
                long bits = _bits[i];
                _toggles[i].onValueChanged.AddListener(isOn => OnToggled(bits, isOn));
            }
            Refresh();
            LineHeight = rowHeight;
            // Reserves at least one row of height, even when no toggles were created.
            return Mathf.Max(rowHeight, ConfigurationGuiTemplates.ToggleGridHeight(_toggles.Count, Columns, rowHeight, Spacing));
        }

        internal override void Refresh()
        {
            long value = Convert.ToInt64(Value);
            for (int i = 0; i < _toggles.Count; i++)
            {
                // A toggle is on only when all of its bits are set: with value 0b0110, mask 0b0010
                // shows on, while a composite mask 0b0011 shows off because bit 0 is clear.
                _toggles[i].SetIsOnWithoutNotify((value & _bits[i]) == _bits[i]);
            }
        }

        internal override void SetInteractable(bool interactable)
        {
            foreach (Toggle toggle in _toggles) toggle.interactable = interactable;
        }

        private void OnToggled(long bits, bool isOn)
        {
            long value = Convert.ToInt64(Value);
            // With value 5 (0b101), turning on bits 2 gives 7; turning off bits 4 gives 1;
            // Enum.ToObject turns the result back into the setting's enum type.
            long next = isOn ? value | bits : value & ~bits;
            Commit(Enum.ToObject(Entry.SettingType, next));
        }
    }

    internal sealed class ConfigurationGuiMultiSelectEditor : ConfigurationGuiEditor
    {
        private const int Columns = 2;
        private const float Spacing = 4f;

        private readonly List<string> _elements = new();
        private readonly Dictionary<string, string> _labels = new();
        private readonly Func<IEnumerable<string>> _allElementSupplier;
        private readonly Func<string, string> _labelGenerator;
        private ConstructorInfo _constructor;
        private bool _expanded;
        private float _headerHeight;
        private RectTransform _list;
        private float _listHeight;
        private RectTransform _slot;
        /// <summary>
        /// Negative until the first expand, which records the slot's original preferred height so
        /// collapsing can restore it.
        /// </summary>
        private float _collapsedHeight = -1f;
        private Button _summary;
        private ConfigurationGuiTemplates _templates;
        private List<Toggle> _toggles;
        private bool _interactable = true;

        internal ConfigurationGuiMultiSelectEditor(ConfigEntryBase entry,
            Func<IEnumerable<string>> allElementSupplier, Func<string, string> labelGenerator) : base(entry)
        {
            _allElementSupplier = allElementSupplier;
            _labelGenerator = labelGenerator;
        }

        internal override float Build(RectTransform slot, ConfigurationGuiTemplates templates)
        {
            _slot = slot;
            _templates = templates;
            // Looks up a constructor taking IEnumerable<string>, which OnToggled uses to build a
            // new collection of the setting type.
            _constructor = Entry.SettingType.GetConstructor(new[] { typeof(IEnumerable<string>) });
            AcceptableValueBase acceptable = Entry.Description?.AcceptableValues;
            foreach (string element in _allElementSupplier())
            {
                if (acceptable != null && !acceptable.IsValid(element))
                {
                    continue;
                }
                _elements.Add(element);
                // Falls back to the raw element when the label generator returns null.
                _labels[element] = _labelGenerator(element) ?? element;
            }
            // Stacks the summary button above the element list, stretching both to the slot width.
            VerticalLayoutGroup layout = slot.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = Spacing;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            _headerHeight = ConfigurationGuiTemplates.ControlHeight(templates.Button);
            _summary = ConfigurationGuiTemplates.Clone(templates.Button, slot, "Summary");
            ConfigurationGuiTemplates.AddLayout(_summary.gameObject, -1f, _headerHeight, -1f, _headerHeight);
            TMP_Text label = ConfigurationGuiTemplates.SetFixedButtonLabel(_summary, templates.Label, 0f, TextAlignmentOptions.MidlineLeft);
            // Rich text is off so selected labels show literally in the summary.
            if (label != null) label.richText = false;
            _summary.onClick.AddListener(ToggleExpanded);
            _list = ConfigurationGuiTemplates.CreateRect("Elements", slot);
            // The list stays hidden and empty until the first expand.
            _list.gameObject.SetActive(false);
            Refresh();
            LineHeight = _headerHeight;
            // Only the header height is reported; the extra height when expanded is applied later
            // in ToggleExpanded.
            return _headerHeight;
        }

        internal override void Refresh()
        {
            // Duplicate values in the current setting collapse into one entry here.
            HashSet<string> selected = new((IEnumerable<string>) Value);
            if (_toggles != null)
            {
                for (int i = 0; i < _toggles.Count; i++)
                {
                    _toggles[i].SetIsOnWithoutNotify(selected.Contains(_elements[i]));
                }
            }
            // Known elements come first, in supplier order and by label. Selected values outside
            // the supplied or accepted set follow as raw strings.
            IEnumerable<string> selectedLabels = _elements.Where(selected.Contains).Select(x => _labels[x])
                .Concat(selected.Where(x => !_labels.ContainsKey(x)));
            // For example, when expanded with {a, b} labelled A and B, the text is "- 2: A, B";
            // when collapsed with nothing selected, it is "+ 0".
            string summary = (_expanded ? "- " : "+ ") + selected.Count;
            if (selected.Count > 0) summary += ": " + string.Join(", ", selectedLabels);
            ConfigurationGuiTemplates.SetLabel(_summary, summary);
        }

        internal override void SetInteractable(bool interactable)
        {
            // Stored so that toggles created on a later first expand start with the current state.
            _interactable = interactable;
            if (_toggles == null) return;
            foreach (Toggle toggle in _toggles) toggle.interactable = interactable;
        }

        private void ToggleExpanded()
        {
            _expanded = !_expanded;
            // The grid is built only once; later expands reuse it.
            if (_expanded && _toggles == null)
            {
                float rowHeight = ConfigurationGuiTemplates.ControlHeight(_templates.Toggle);
                _toggles = ConfigurationGuiTemplates.CreateToggleGrid(_list, _templates.Toggle, _templates.Label,
                    _elements.Select(x => _labels[x]).ToList(), Columns, rowHeight, Spacing);
                for (int i = 0; i < _toggles.Count; i++)
                {
                    string element = _elements[i];
                    _toggles[i].interactable = _interactable;
                    _toggles[i].onValueChanged.AddListener(isOn => OnToggled(element, isOn));
                }
                _listHeight = ConfigurationGuiTemplates.ToggleGridHeight(_toggles.Count, Columns, rowHeight, Spacing);
            }
            // With no elements the list stays hidden, even when expanded.
            bool showList = _expanded && _toggles.Count > 0;
            _list.gameObject.SetActive(showList);
            LayoutElement layout = _slot.GetComponent<LayoutElement>();
            if (layout != null)
            {
                if (_collapsedHeight < 0f) _collapsedHeight = layout.preferredHeight;
                // For example, collapsed height 30, header 30 and list 60 give max(30, 30+4+60) =
                // 94 when expanded and max(30, 0) = 30 when collapsed.
                float height = Mathf.Max(_collapsedHeight, showList ? _headerHeight + Spacing + _listHeight : 0f);
                layout.minHeight = height;
                layout.preferredHeight = height;
            }
            // Refresh also switches the "+"/"-" prefix in the summary.
            Refresh();
        }

        private void OnToggled(string element, bool isOn)
        {
            // Builds a new collection of the setting type from the current value, changes that
            // collection and commits it.
            ICollection<string> value = (ICollection<string>) _constructor.Invoke(new object[] { Value });
            if (isOn)
            {
                value.Add(element);
            }
            else
            {
                value.Remove(element);
            }
            Commit(value);
        }
    }
}
