/*
 * Builds and runs the settings panel for one plugin inside the game's settings page, letting the
 * user edit the plugin's BepInEx config entries. Open hides the mod list and creates this
 * component under the panels container. It then blocks settings navigation until Close or
 * OnDisable hands control back to the list one frame later. Build turns config entries into Row
 * records grouped under collapsible Section headers and queues them, so the first rows are built
 * at once and Update builds at most RowsPerFrame more each frame. Edits are staged in a
 * ConfigurationGuiPendingValues instance and committed by Apply, and leaving with staged values
 * first asks whether to discard them. A search field and an advanced toggle decide which rows
 * show, and hovering a row fills the description area, which unfolds into a full view after a
 * delay when truncated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModUtils
{
    /// <summary>A mod panel from mod settings screen with staged values and a top-level filter.</summary>
    sealed class ConfigurationGuiPanel : MonoBehaviour
    {
        const float Padding = 8f;
        const float Spacing = 6f;
        const float RowMinHeight = 34f;
        const int RowPadding = 2;
        const float RowSpacing = 8f;
        const float SectionRowSpacing = 2f;
        const float SectionHeaderHeight = 36f;
        /// <summary>
        /// Rows scrolled per wheel tick, multiplied by a fixed 36 units per row in
        /// CreateScrollView.
        /// </summary>
        const int WheelStepRows = 3;
        const float NameMinWidth = 120f;
        const float EditorMinWidth = 200f;
        const float ResetWidth = 120f;
        const float ScrollMinHeight = 120f;
        const float ScrollbarSpacing = 4f;
        /// <summary>
        /// The description area is this many lines of the description font tall, for example 20pt
        /// text gives 72 units.
        /// </summary>
        const float DescriptionLines = 3.6f;
        /// <summary>
        /// Seconds of unscaled time a row must stay hovered before a truncated description unfolds.
        /// </summary>
        const float UnfoldDelay = 1.5f;
        const float BackMinWidth = 120f;
        const float BackMaxWidth = 260f;
        /// <summary>
        /// Cap on rows built per BuildRows call, so 40 rows are built as 16, 16 and 8 over three
        /// calls.
        /// </summary>
        const int RowsPerFrame = 16;

        /// <summary>
        /// Static, so the advanced toggle's state is shared by every panel and survives closing and
        /// reopening a panel.
        /// </summary>
        static bool _showAdvanced;

        Button _apply;
        /// <summary>
        /// Set by Close or OnDisable so that teardown, which both can trigger, runs only once.
        /// </summary>
        bool _closed;
        TMP_Text _description;
        ConfigurationGuiFullDescription _fullDescription;
        ConfigurationGuiRowHover _hoveredRow;
        GameObject _list;
        GameObject _panels;
        ConfigurationGuiPendingValues _pending;
        /// <summary>
        /// True while the discard prompt is pushed, so a teardown from OnDisable knows to pop that
        /// prompt.
        /// </summary>
        bool _prompting;
        Button _resetAll;
        ConfigurationGuiInputField _search;
        bool _searching;
        string[] _searchTerms = Array.Empty<string>();
        ConfigurationGuiTemplates _templates;
        /// <summary>
        /// Positive infinity means no unfold is pending, since unscaled time can never reach it.
        /// </summary>
        float _unfoldTime = float.PositiveInfinity;
        /// <summary>
        /// Holds only rows that have been built, so each entry here has its Object and Editor set.
        /// </summary>
        readonly List<Row> _rows = new List<Row>();
        readonly List<Section> _sections = new List<Section>();
        /// <summary>
        /// Rows waiting to be built, in section order, each paired with the section whose body
        /// receives it.
        /// </summary>
        readonly Queue<(Section Section, Row Row)> _unbuiltRows = new Queue<(Section Section, Row Row)>();

        /// <summary>
        /// One category: a header button that toggles collapse and a body that holds the row
        /// objects. Normal and search collapse states are kept apart, so collapsing during a search
        /// does not change the state seen once the search is cleared.
        /// </summary>
        sealed class Section
        {
            internal Section(string category, Button header, TMP_Text headerLabel, RectTransform body)
            {
                Category = category;
                Header = header;
                HeaderLabel = headerLabel;
                Body = body;
            }

            /// <summary>
            /// Filled as rows are built, not when the section is created, so it can be empty for a
            /// few frames.
            /// </summary>
            internal List<Row> Rows { get; } = new List<Row>();
            internal string Category { get; }
            internal Button Header { get; }
            internal TMP_Text HeaderLabel { get; }
            internal RectTransform Body { get; }
            internal bool Collapsed { get; set; }
            internal bool CollapsedInSearch { get; set; }
        }

        /// <summary>
        /// One config entry with display values resolved from its attributes, plus the UI objects
        /// set once it is built.
        /// </summary>
        sealed class Row
        {
            Row(ConfigEntryBase entry, int index, string category, string name, string description,
                int order, bool readOnly, bool advanced)
            {
                Entry = entry;
                Index = index;
                Category = category;
                Name = name;
                Description = description;
                Order = order;
                ReadOnly = readOnly;
                Advanced = advanced;
            }

            internal ConfigEntryBase Entry { get; }
            /// <summary>
            /// Position among the entries kept by CreateRows, used to order sections and to break
            /// ties between rows.
            /// </summary>
            internal int Index { get; }
            internal string Category { get; }
            internal string Name { get; }
            internal string Description { get; }
            /// <summary>
            /// Sort key within a section, with higher values placed first.
            /// </summary>
            internal int Order { get; }
            internal bool ReadOnly { get; }
            internal bool Advanced { get; }
            internal GameObject Object { get; set; }
            internal ConfigurationGuiEditor Editor { get; set; }
            internal bool Editable { get; set; }

            /// <summary>
            /// Returns null for entries whose attributes set Browsable to false. A non-empty
            /// attribute category, display name or description replaces the definition's section,
            /// key or description text. Order defaults to 0 and the flags default to false when
            /// there are no attributes.
            /// </summary>
            internal static Row Create(ConfigEntryBase entry, int index)
            {
                var attributes = GetAttributes(entry);
                if (attributes?.Browsable == false) return null;
                var definition = entry.Definition;
                var category = string.IsNullOrEmpty(attributes?.Category) ? definition.Section : attributes.Category;
                var name = string.IsNullOrEmpty(attributes?.DispName) ? definition.Key : attributes.DispName;
                var description =
                    string.IsNullOrEmpty(attributes?.Description)
                        ? entry.Description?.Description
                        : attributes.Description;
                return new Row(entry, index, category, name, description ?? "", attributes?.Order ?? 0,
                    attributes?.ReadOnly == true, attributes?.IsAdvanced == true);
            }

            /// <summary>
            /// Every term must occur in at least one of the five fields, ignoring case. An empty
            /// term array matches every row, because All is true over no items. For example the
            /// terms "audio" and "vol" match a row named "Volume" in category "Audio".
            /// </summary>
            internal bool Matches(string[] terms)
            {
                var definition = Entry.Definition;
                return terms.All(x =>
                    Contains(Name, x) || Contains(Category, x) || Contains(Description, x) ||
                    Contains(definition.Section, x) || Contains(definition.Key, x));
            }

            static bool Contains(string text, string term)
            {
                return text != null && text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// Creates the panel for a plugin on the given settings page. It does nothing when the
        /// settings instance, the list or the panels container is missing.
        /// </summary>
        internal static void Open(ConfigurationGuiPlugin plugin, RectTransform page)
        {
            GameObject root = null;
            try
            {
                var settings = Settings.instance;
                var list = ConfigurationGui.FindChild(page, ConfigurationGui.ListName);
                var panels = ConfigurationGui.FindChild(page, ConfigurationGui.PanelsName);
                if (settings == null || list == null || panels == null) return;
                var templates = ConfigurationGuiTemplates.Find(settings);
                // Every control is cloned from the screen's own widgets, so without a label and a
                // button nothing can be built.
                if (templates.Label == null || templates.Button == null)
                {
                    Debug.LogWarning("[ModUtils] The settings screen has no label or button to copy. The mod panel cannot be shown.");
                    return;
                }
                var panelRect = ConfigurationGuiTemplates.CreateRect(plugin.Guid, panels);
                root = panelRect.gameObject;
                ConfigurationGuiTemplates.Stretch(panelRect);
                var panel = root.AddComponent<ConfigurationGuiPanel>();
                panel._list = list.gameObject;
                panel._panels = panels.gameObject;
                // The list is hidden only after Build succeeds, so if Build throws, the catch
                // destroys the half-built panel and the list stays visible.
                panel.Build(plugin, templates);
                list.gameObject.SetActive(false);
                panels.gameObject.SetActive(true);
                // Kept blocked until ReleaseNavigation runs after the panel closes.
                settings.BlockNavigation(true);
            }
            catch (Exception error)
            {
                if (root != null) Destroy(root);
                Debug.LogError("[ModUtils] Failed to open the configuration panel of " + plugin.Name + ": " + error);
            }
        }

        /// <summary>
        /// True when the search field or any built row editor claims the current Escape press, so
        /// Update does not leave the panel.
        /// </summary>
        internal bool IsEscapeConsumed()
        {
            if (_search != null && _search.ConsumesEscape()) return true;
            foreach (var row in _rows)
                if (row.Editor.ConsumesEscape()) return true;
            return false;
        }

        internal ConfigurationGuiRowHover HoveredRow => _hoveredRow;

        /// <summary>
        /// Passing null clears the text. Empty text sets no unfold time, and any change hides an
        /// unfolded description.
        /// </summary>
        internal void ShowDescription(ConfigurationGuiRowHover row)
        {
            var text = row != null ? row.Description : "";
            if (_description != null) _description.text = text ?? "";
            _hoveredRow = row;
            _unfoldTime = string.IsNullOrEmpty(text) ? float.PositiveInfinity : Time.unscaledTime + UnfoldDelay;
            _fullDescription?.Hide();
        }

        /// <summary>
        /// Clears the timer first, so the unfold is tried once per hover.
        /// </summary>
        void UnfoldDescription()
        {
            _unfoldTime = float.PositiveInfinity;
            // Does not unfold while a text field has focus, so the full description view never
            // opens over typing.
            if (IsEditingText()) return;
            // Refreshes the text layout so isTextTruncated reflects the text set in
            // ShowDescription.
            _description.ForceMeshUpdate();
            if (_description.isTextTruncated)
            {
                _fullDescription?.Show(
                    _description.rectTransform, _hoveredRow.RowName, _description.text);
            }
        }

        /// <summary>
        /// True only when the selected object has a TMP input field that currently has focus.
        /// </summary>
        static bool IsEditingText()
        {
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            var field = selected != null ? selected.GetComponent<TMP_InputField>() : null;
            return field != null && field.isFocused;
        }

        void FoldDescription()
        {
            _unfoldTime = float.PositiveInfinity;
            _fullDescription?.Hide();
        }

        /// <summary>
        /// The panel object is destroyed here, so navigation is released by a coroutine started on
        /// Settings, one frame later.
        /// </summary>
        void Close()
        {
            if (_closed) return;
            // Set before Destroy, so the OnDisable that follows returns early and does not
            // schedule a second restore.
            _closed = true;
            if (_panels != null) _panels.SetActive(false);
            if (_list != null) _list.SetActive(true);
            Destroy(gameObject);
            var settings = Settings.instance;
            if (settings != null && settings.isActiveAndEnabled)
                settings.StartCoroutine(ReleaseNavigationNextFrame(_list));
        }

        /// <summary>
        /// Ignored while a popup is showing or was showing in this frame, so one Escape press is
        /// not handled by both the popup and the panel. It closes at once with nothing staged and
        /// otherwise asks before discarding.
        /// </summary>
        void Leave()
        {
            if (_closed || UnifiedPopup.IsVisible() || UnifiedPopup.WasVisibleThisFrame()) return;
            if (!_pending.HasPending)
            {
                Close();
                return;
            }
            var header = ConfigurationGui.Translate(ConfigurationGui.DiscardHeaderKey);
            var question = ConfigurationGui.Translate(ConfigurationGui.DiscardQuestionKey);
            _prompting = true;
            UnifiedPopup.Push(new YesNoPopup(header, question,
                new PopupButtonCallback(OnDiscardConfirmed), new PopupButtonCallback(OnDiscardCancelled)));
        }

        /// <summary>
        /// The panel may have been destroyed while the prompt was open, which the Unity null check
        /// catches.
        /// </summary>
        void OnDiscardConfirmed()
        {
            UnifiedPopup.Pop();
            _prompting = false;
            if (this == null || _closed) return;
            _pending.Discard();
            Close();
        }

        void OnDiscardCancelled()
        {
            UnifiedPopup.Pop();
            _prompting = false;
        }

        /// <summary>
        /// Refreshes every built editor after committing so each one shows its current value.
        /// </summary>
        void Apply()
        {
            _pending.Apply();
            RefreshEditors();
        }

        /// <summary>
        /// Stages defaults only for editable rows, and only for built ones. BuildRows keeps Reset
        /// All disabled until the queue is empty, so when the button can be pressed it covers every
        /// row.
        /// </summary>
        void ResetAll()
        {
            foreach (var row in _rows)
                if (row.Editable) _pending.Stage(row.Entry, row.Entry.DefaultValue);
            RefreshEditors();
        }

        void RefreshEditors()
        {
            foreach (var row in _rows) row.Editor.Refresh();
        }

        /// <summary>
        /// Splits the search text on spaces and drops empty pieces, so "  fps  max" gives two
        /// terms. A search with terms reopens all sections in search mode, and clearing it falls
        /// back to each section's normal Collapsed flag.
        /// </summary>
        void ApplyFilter()
        {
            var text = _search != null ? _search.Input.text : "";
            _searchTerms = (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var searching = _searchTerms.Length > 0;
            if (searching)
                foreach (var section in _sections) section.CollapsedInSearch = false;
            _searching = searching;
            // Touches only built rows, while rows built later pick up the same rule through
            // IsShown in CreateRow.
            foreach (var row in _rows) row.Object.SetActive(IsShown(row));
            foreach (var section in _sections) ShowSection(section);
        }

        /// <summary>
        /// Advanced rows show only when the toggle is on or a search is active, and every row must
        /// also match the terms.
        /// </summary>
        bool IsShown(Row row)
        {
            return (!row.Advanced || _showAdvanced || _searching) && row.Matches(_searchTerms);
        }

        void ToggleSection(Section section)
        {
            // Toggles only the flag for the current mode, so search and normal collapse states
            // stay apart.
            if (_searching) section.CollapsedInSearch = !section.CollapsedInSearch;
            else section.Collapsed = !section.Collapsed;
            ShowSection(section);
        }

        /// <summary>
        /// A header is hidden when none of its built rows are active, and the body shows only when
        /// there are rows and the section is open. The label prefix "- " marks an open section and
        /// "+ " a collapsed one.
        /// </summary>
        void ShowSection(Section section)
        {
            var hasRows = section.Rows.Any(x => x.Object.activeSelf);
            var collapsed = _searching ? section.CollapsedInSearch : section.Collapsed;
            var open = !collapsed;
            section.Header.gameObject.SetActive(hasRows);
            section.Body.gameObject.SetActive(hasRows && open);
            if (section.HeaderLabel != null)
                section.HeaderLabel.text = (open ? "- " : "+ ") + section.Category;
        }

        void UpdateApplyButton()
        {
            // Apply can be pressed only while some value is staged.
            if (_apply != null) _apply.interactable = _pending.HasPending;
        }

        /// <summary>
        /// Builds queued rows first, then checks the unfold timer, and lets any mouse click fold
        /// the description. Escape or the gamepad B button then leaves, unless the panel is closed
        /// or a control consumed the press.
        /// </summary>
        void Update()
        {
            if (_unbuiltRows.Count > 0) BuildRows();
            if (Time.unscaledTime >= _unfoldTime) UnfoldDescription();
            if (_hoveredRow != null && (ZInput.GetKeyDown(KeyCode.Mouse0) || ZInput.GetKeyDown(KeyCode.Mouse1) || ZInput.GetKeyDown(KeyCode.Mouse2))) FoldDescription();
            if (_closed || (!ZInput.GetKeyDown(KeyCode.Escape) && !ZInput.GetButtonDown("JoyButtonB")) || IsEscapeConsumed()) return;
            Leave();
        }

        /// <summary>
        /// Handles the panel being disabled before Close has run. Restoring is deferred to a
        /// coroutine on Settings, with the needed objects passed in as arguments because this
        /// component may be gone by then.
        /// </summary>
        void OnDisable()
        {
            if (_closed) return;
            _closed = true;
            var settings = Settings.instance;
            if (settings != null && settings.isActiveAndEnabled)
                settings.StartCoroutine(RestoreListNextFrame(gameObject, _panels, _list, _prompting));
            _prompting = false;
        }

        static IEnumerator ReleaseNavigationNextFrame(GameObject list)
        {
            yield return null;
            ReleaseNavigation(list);
        }

        /// <summary>
        /// Pops the discard prompt only if this panel had pushed one and a popup is still visible,
        /// then removes the panel and shows the list again.
        /// </summary>
        static IEnumerator RestoreListNextFrame(GameObject panel, GameObject panels, GameObject list,
            bool prompting)
        {
            yield return null;
            if (prompting && UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
            if (panel != null) Destroy(panel);
            if (panels != null) panels.SetActive(false);
            if (list != null) list.SetActive(true);
            ReleaseNavigation(list);
        }

        /// <summary>
        /// Unblocks navigation only when the list is missing or active again, so a list hidden in
        /// the meantime keeps navigation blocked.
        /// </summary>
        static void ReleaseNavigation(GameObject list)
        {
            var settings = Settings.instance;
            if (settings != null && (list == null || list.activeSelf))
                settings.BlockNavigation(false);
        }

        /// <summary>
        /// Children are added in display order: title, hint, filter, scroll view, description area
        /// and footer. ApplyFilter runs while no row is built yet, so it only sets the search
        /// state, and each section header stays hidden until BuildRows adds rows to it.
        /// </summary>
        void Build(ConfigurationGuiPlugin plugin, ConfigurationGuiTemplates templates)
        {
            _pending = new ConfigurationGuiPendingValues(plugin.Name);
            _templates = templates;
            var rowList = CreateRows(plugin);
            var layout = gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset((int)Padding, (int)Padding,
                (int)Padding, (int)Padding);
            layout.spacing = Spacing;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            var bodyText = templates.Label;
            var title = ConfigurationGuiTemplates.CreateText(transform, "Title", bodyText, 1.25f);
            title.text = string.Format("{0} v{1}", plugin.Name, plugin.Version);
            title.fontStyle = FontStyles.Bold;
            var hint = ConfigurationGuiTemplates.CreateText(transform, "Hint", bodyText, 0.85f);
            hint.text = ConfigurationGui.Translate(ConfigurationGui.StagedApplyHintKey);
            // Dims the hint to three quarters of the label's opacity.
            hint.color = new Color(hint.color.r, hint.color.g, hint.color.b, hint.color.a * 0.75f);
            // The advanced toggle is only offered when at least one row is marked advanced.
            CreateFilter(templates, rowList.Any(x => x.Advanced));

            var content = CreateScrollView(transform, templates);
            var descriptionArea = ConfigurationGuiTemplates.CreateRect("DescriptionArea", transform);
            _description = ConfigurationGuiTemplates.CreateText(descriptionArea, "Description", bodyText, 0.9f);
            ConfigurationGuiTemplates.Stretch(_description.rectTransform);
            _description.textWrappingMode = TextWrappingModes.Normal;
            _description.alignment = TextAlignmentOptions.TopLeft;
            var descriptionHeight = _description.fontSize * DescriptionLines;
            ConfigurationGuiTemplates.AddLayout(descriptionArea.gameObject, -1f, descriptionHeight, -1f,
                descriptionHeight, -1f, -1f);
            CreateFooter(templates);
            _fullDescription = ConfigurationGuiFullDescription.Create(transform, templates);

            CreateSections(rowList, content, templates);
            ApplyFilter();
            // The Changed callback is hooked up after this first update, so the Apply button
            // tracks every later staging change.
            UpdateApplyButton();
            _pending.Changed = UpdateApplyButton;
            // Builds the first batch right away, and Update builds the rest.
            BuildRows();
        }

        /// <summary>
        /// Each touched section is refreshed once after the batch, and Reset All stays disabled
        /// while any row is still queued.
        /// </summary>
        void BuildRows()
        {
            var touched = new List<Section>();
            for (var built = 0; built < RowsPerFrame && _unbuiltRows.Count > 0; built++)
            {
                var (section, row) = _unbuiltRows.Dequeue();
                CreateRow(row, section.Body, _templates);
                section.Rows.Add(row);
                if (!touched.Contains(section)) touched.Add(section);
            }
            foreach (var section in touched) ShowSection(section);
            _resetAll.interactable = _unbuiltRows.Count == 0;
        }

        /// <summary>
        /// Adds nothing when there is neither a search field template nor an advanced toggle to
        /// show. The row height is the taller of the controls actually present.
        /// </summary>
        void CreateFilter(ConfigurationGuiTemplates templates, bool hasAdvanced)
        {
            var showToggle = hasAdvanced && templates.Toggle != null;
            if (templates.InputField == null && !showToggle) return;
            var fieldHeight = ConfigurationGuiTemplates.ControlHeight(templates.InputField);
            var toggleHeight =
                ConfigurationGuiTemplates.ControlHeight(templates.Toggle);
            var height = Mathf.Max(templates.InputField != null ? fieldHeight : 0f,
                showToggle ? toggleHeight : 0f);
            var filter = ConfigurationGuiTemplates.CreateRect("Filter", transform);
            var layout = filter.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = RowSpacing;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            ConfigurationGuiTemplates.AddLayout(filter.gameObject, -1f, height, -1f, height, -1f, -1f);
            if (templates.InputField != null)
            {
                // The creation callback is empty because filtering is wired to onValueChanged
                // below.
                _search = ConfigurationGuiInputField.Create(templates, filter, "Search", _ => { });
                // Escape leaves the typed search text in place instead of restoring the previous
                // text.
                _search.Input.restoreOriginalTextOnEscape = false;
                if (_search.Input.placeholder is TMP_Text placeholder)
                    placeholder.text = ConfigurationGui.Translate(ConfigurationGui.SearchPlaceholderKey);
                ConfigurationGuiTemplates.AddLayout(_search.Input.gameObject, EditorMinWidth, -1f, 0f,
                    fieldHeight, 1f, -1f);
                _search.Input.onValueChanged.AddListener(_ => ApplyFilter());
            }
            else
            {
                // With no search field, a flexible gap pushes the toggle to the right edge.
                ConfigurationGuiTemplates.AddLayout(ConfigurationGuiTemplates.CreateRect("Gap", filter).gameObject,
                    flexibleWidth: 1f);
            }
            if (!showToggle) return;
            var row = ConfigurationGuiTemplates.Clone(templates.Toggle, filter, "ShowAdvanced");
            var label = ConfigurationGuiTemplates.LayOutToggleItem(
                row, templates.Toggle, templates.Label, ConfigurationGui.Translate(ConfigurationGui.ShowAdvancedKey));
            if (label != null)
                label.overflowMode = TextOverflowModes.Overflow;
            // The width is the label's left offset plus its preferred text width, so the
            // translated label fits. Without a label the toggle gets a square cell.
            var rowWidth = label != null
                ? label.rectTransform.offsetMin.x + label.GetPreferredValues(label.text).x
                : toggleHeight;
            ConfigurationGuiTemplates.AddLayout(row.gameObject, rowWidth, -1f, rowWidth, toggleHeight, -1f, -1f);
            // Sets the saved state without firing the listener, so building the filter does not
            // call ApplyFilter.
            row.SetIsOnWithoutNotify(_showAdvanced);
            row.onValueChanged.AddListener(isOn =>
            {
                _showAdvanced = isOn;
                ApplyFilter();
            });
        }

        /// <summary>
        /// Returns the content rect that sections are added to. It is anchored to the top and sized
        /// to its preferred height, so it grows downward and scrolls only vertically.
        /// </summary>
        static RectTransform CreateScrollView(Transform parent, ConfigurationGuiTemplates templates)
        {
            var scroll = ConfigurationGuiTemplates.CreateRect("Scroll", parent);
            ConfigurationGuiTemplates.AddLayout(scroll.gameObject, -1f, ScrollMinHeight, -1f, -1f, -1f, 1f);
            var scrollRect = scroll.gameObject.AddComponent<ScrollRect>();
            var viewport = ConfigurationGuiTemplates.CreateRect("Viewport", scroll);
            ConfigurationGuiTemplates.Stretch(viewport);
            viewport.gameObject.AddComponent<Image>().color = Color.clear;
            viewport.gameObject.AddComponent<RectMask2D>();
            var content = ConfigurationGuiTemplates.CreateRect("Content", viewport);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            content.anchoredPosition = Vector2.zero;
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = Spacing;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scrollRect.viewport = viewport;
            scrollRect.content = content;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            // Three rows of 36 units per wheel tick, scaled by the input module's conversion of
            // one scroll step into ticks.
            scrollRect.scrollSensitivity = WheelStepRows * 36f *
                EventSystem.current.currentInputModule.ConvertPointerEventScrollDeltaToTicks(Vector2.up).y;
            if (templates.Scrollbar != null)
            {
                var scrollbarWidth = ((RectTransform)templates.Scrollbar.transform).rect.width;
                var scrollbar = ConfigurationGuiTemplates.Clone(templates.Scrollbar, scroll, "Scrollbar");
                var bar = (RectTransform)scrollbar.transform;
                bar.anchorMin = new Vector2(1f, 0f);
                bar.anchorMax = Vector2.one;
                bar.pivot = Vector2.one;
                // Uses the template's width capped at 32. When that width is under 1 the fixed 12
                // is used, so a 40-wide template gives 32.
                var barWidth = scrollbarWidth >= 1f ? Mathf.Min(scrollbarWidth, 32f) : 12f;
                bar.sizeDelta = new Vector2(barWidth, 0f);
                bar.anchoredPosition = Vector2.zero;
                scrollbar.direction = Scrollbar.Direction.BottomToTop;
                var navigation = scrollbar.navigation;
                navigation.mode = Navigation.Mode.None;
                scrollbar.navigation = navigation;
                scrollRect.verticalScrollbar = scrollbar;
                // Insets the viewport on the right by the bar width plus ScrollbarSpacing, so rows
                // never sit under the scrollbar.
                ConfigurationGuiTemplates.Stretch(viewport, 0f, barWidth + ScrollbarSpacing);
                scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            }
            return content;
        }

        /// <summary>
        /// Buttons copy the Back button when there is one. Their width is the sample's width
        /// clamped to 120–260, so a 300-wide sample gives 260. Reset All sits on the left and a
        /// flexible gap pushes Apply and Back to the right.
        /// </summary>
        void CreateFooter(ConfigurationGuiTemplates templates)
        {
            var sample = templates.BackButton != null ? templates.BackButton : templates.Button;
            var height = ConfigurationGuiTemplates.VanillaControlHeight(sample);
            var width = Mathf.Clamp(((RectTransform)sample.transform).rect.width, BackMinWidth, BackMaxWidth);
            var footer = ConfigurationGuiTemplates.CreateRect("Footer", transform);
            var layout = footer.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = Spacing;
            layout.childAlignment = TextAnchor.MiddleRight;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            ConfigurationGuiTemplates.AddLayout(footer.gameObject, -1f, height, -1f, height, -1f, -1f);
            _resetAll = CreateFooterButton(sample, footer, "ResetAll", ConfigurationGui.ResetAllKey, width, height,
                ResetAll);
            ConfigurationGuiTemplates.AddLayout(ConfigurationGuiTemplates.CreateRect("Gap", footer).gameObject,
                flexibleWidth: 1f);
            _apply = CreateFooterButton(sample, footer, "Apply", ConfigurationGui.ApplyKey, width, height, Apply);
            CreateFooterButton(sample, footer, "Back", ConfigurationGui.BackKey, width, height, Leave);
        }

        static Button CreateFooterButton(Button source, Transform footer,
            string name, string labelKey, float width, float height, UnityEngine.Events.UnityAction onClick)
        {
            var button = ConfigurationGuiTemplates.Clone(source, footer, name);
            ConfigurationGuiTemplates.SetLabel(button, ConfigurationGui.Translate(labelKey));
            ConfigurationGuiTemplates.AddLayout(button.gameObject, -1f, -1f, width, height, -1f, -1f);
            button.onClick.AddListener(onClick);
            return button;
        }

        /// <summary>
        /// Skips the entry that controls whether the plugin appears on the settings screen. Index
        /// counts only kept rows, so hidden entries leave no gaps.
        /// </summary>
        static List<Row> CreateRows(ConfigurationGuiPlugin plugin)
        {
            var rows = new List<Row>();
            foreach (var pair in plugin.Config)
            {
                if (ReferenceEquals(pair.Value, plugin.ShowOnSettingsScreen)) continue;
                var row = Row.Create(pair.Value, rows.Count);
                if (row != null) rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Sections are ordered by the smallest Index among their non-advanced rows, and sections
        /// with only advanced rows get int.MaxValue and sort after those. Ties are broken by the
        /// smallest Index overall. For example, a category with rows 0 (advanced) and 5 comes after
        /// a category with row 2.
        /// </summary>
        void CreateSections(List<Row> rows, RectTransform content, ConfigurationGuiTemplates templates)
        {
            foreach (var category in rows.GroupBy(x => x.Category)
                         .OrderBy(x => x.Where(y => !y.Advanced)
                             .Select(y => y.Index).DefaultIfEmpty(int.MaxValue).Min())
                         .ThenBy(x => x.Min(y => y.Index)))
            {
                var section = CreateSection(category.Key, content, templates);
                // Within a section, rows with a higher Order come first, and equal Orders keep
                // their Index order.
                foreach (var row in category.OrderByDescending(x => x.Order).ThenBy(x => x.Index))
                    _unbuiltRows.Enqueue((section, row));
                _sections.Add(section);
            }
        }

        /// <summary>
        /// The header starts with the "- " open marker, and its click toggles the section captured
        /// here.
        /// </summary>
        Section CreateSection(string category, RectTransform content, ConfigurationGuiTemplates templates)
        {
            var header = ConfigurationGuiTemplates.Clone(templates.Button, content, "Section");
            ConfigurationGuiTemplates.AddLayout(header.gameObject, -1f, SectionHeaderHeight, -1f,
                SectionHeaderHeight, -1f, -1f);
            var label = ConfigurationGuiTemplates.SetFixedButtonLabel(header, templates.Label, 0f,
                TextAlignmentOptions.Left);
            if (label != null)
            {
                // Rich text is off so that a category name containing tag-like text is shown
                // literally.
                label.richText = false;
                label.fontStyle = FontStyles.Bold;
                label.text = "- " + category;
            }
            var body = ConfigurationGuiTemplates.CreateRect("Rows", content);
            var layout = body.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = SectionRowSpacing;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            var section = new Section(category, header, label, body);
            header.onClick.AddListener(() => ToggleSection(section));
            return section;
        }

        /// <summary>
        /// The row is built while inactive and only shown at the end if IsShown allows it. The
        /// hover component gets the row's name and description for the description area.
        /// </summary>
        void CreateRow(Row row, RectTransform body, ConfigurationGuiTemplates templates)
        {
            var definition = row.Entry.Definition;
            var rowRect = ConfigurationGuiTemplates.CreateRect(
                "Row:" + definition.Section + "/" + definition.Key, body);
            rowRect.gameObject.SetActive(false);
            // The transparent Image gives the whole row area a raycast target.
            rowRect.gameObject.AddComponent<Image>().color = Color.clear;
            var layout = rowRect.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset((int)RowSpacing, (int)RowSpacing, RowPadding,
                RowPadding);
            layout.spacing = RowSpacing;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            ConfigurationGuiTemplates.AddLayout(rowRect.gameObject, minHeight: RowMinHeight);
            var hover = rowRect.gameObject.AddComponent<ConfigurationGuiRowHover>();
            hover.Panel = this;
            hover.RowName = row.Name;
            hover.Description = row.Description;
            var name = ConfigurationGuiTemplates.CreateText(rowRect, "Name", templates.Label);
            name.text = row.Name;
            var editorRect = ConfigurationGuiTemplates.CreateRect("Editor", rowRect);
            var editor = ConfigurationGuiEditor.Create(row.Entry, _pending, templates);
            var controlHeight = editor.Build(editorRect, templates);
            // The row height is the editor's line height when that is positive, else its control
            // height, and never less than DefaultControlHeight. The editor cell keeps its full
            // control height, so a multi-line editor can be taller than its name.
            var rowHeight = Mathf.Max(editor.LineHeight > 0f ? editor.LineHeight : controlHeight,
                ConfigurationGuiTemplates.DefaultControlHeight);
            var editorHeight = Mathf.Max(controlHeight, rowHeight);
            ConfigurationGuiTemplates.AddLayout(
                name.gameObject,
                NameMinWidth,
                rowHeight,
                0f,
                -1f,
                1f,
                -1f);
            ConfigurationGuiTemplates.AddLayout(
                editorRect.gameObject,
                EditorMinWidth,
                editorHeight,
                0f,
                editorHeight,
                1f,
                -1f);
            row.Object = rowRect.gameObject;
            row.Editor = editor;
            // A row is editable only when its editor can edit the value and the entry is not
            // marked read-only.
            row.Editable = editor.IsEditable && !row.ReadOnly;
            _rows.Add(row);
            if (row.Editable)
            {
                var reset = ConfigurationGuiTemplates.Clone(templates.Button, rowRect, "Reset");
                ConfigurationGuiTemplates.SetLabel(reset, ConfigurationGui.Translate(ConfigurationGui.ResetKey));
                ConfigurationGuiTemplates.SetFixedButtonLabel(reset, templates.Label, ResetWidth, TextAlignmentOptions.Center);
                ConfigurationGuiTemplates.AddLayout(
                    reset.gameObject,
                    ResetWidth,
                    -1f,
                    ResetWidth,
                    rowHeight,
                    -1f,
                    -1f);
                // Reset acts through the editor, which stages the default rather than writing it
                // at once.
                reset.onClick.AddListener(editor.ResetToDefault);
            }
            else
            {
                // A disabled editor gets a read-only marker as wide as the Reset button, so the
                // columns stay aligned across rows.
                editor.SetInteractable(false);
                var marker = ConfigurationGuiTemplates.CreateText(rowRect, "ReadOnly", templates.Label, 0.85f);
                marker.text = ConfigurationGui.Translate(ConfigurationGui.ReadOnlyKey);
                marker.alignment = TextAlignmentOptions.Center;
                ConfigurationGuiTemplates.AddLayout(
                    marker.gameObject,
                    ResetWidth,
                    rowHeight,
                    ResetWidth,
                    -1f,
                    -1f,
                    -1f);
            }
            rowRect.gameObject.SetActive(IsShown(row));
        }

        /// <summary>
        /// Returns the first ConfigurationManagerAttributes among the entry's description tags, or
        /// null when there is no description, no tags or no such tag.
        /// </summary>
        internal static ConfigurationManagerAttributes GetAttributes(ConfigEntryBase entry)
        {
            return entry.Description?.Tags?.OfType<ConfigurationManagerAttributes>().FirstOrDefault();
        }
    }
}
