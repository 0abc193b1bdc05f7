/*
 * Registers BepInEx plugins for a Mods tab on the game's Settings screen and builds that tab when
 * the screen wakes. Register stores one entry per plugin GUID and, on the first call only, patches
 * Settings.Awake with a Harmony prefix. Each time Settings wakes, if any registered plugin is
 * visible, the Mods page is found by name or built. Building clones an existing tab button, makes
 * a page with a list, a hidden panel container and a hidden button template, then appends the tab
 * to TabHandler.m_tabs. One template clone per visible plugin is added to the list, sorted by
 * label, and each clone opens that plugin's panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GUIFramework;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModUtils
{
    /// <summary>
    ///     Adds a Mods tab to <see cref="Settings" /> with a panel for each caller plugin.
    /// </summary>
    public static class ConfigurationGui
    {
        /// <summary>
        /// Shared by the Configuration wrapper in Register and by Translate, so UI keys and the
        /// bound setting resolve under the same prefix.
        /// </summary>
        internal const string L10NPrefix = "mod_utils";
        internal const string ModsTabKey = "@config_gui_mods_tab";
        internal const string BackKey = "@config_gui_back";
        internal const string ResetKey = "@config_gui_reset";
        internal const string StagedApplyHintKey = "@config_gui_staged_apply_hint";
        internal const string ResetAllKey = "@config_gui_reset_all";
        internal const string ApplyKey = "@config_gui_apply";
        internal const string DiscardHeaderKey = "@config_gui_discard_header";
        internal const string DiscardQuestionKey = "@config_gui_discard_question";
        internal const string SearchPlaceholderKey = "@config_gui_search";
        internal const string ShowAdvancedKey = "@config_gui_show_advanced";
        internal const string ReadOnlyKey = "@config_gui_read_only";
        internal const string PressKeyKey = "@config_gui_press_key";
        internal const string ClearKey = "@config_gui_clear";
        const string ShowOnSettingsScreenSection = "mod_utils";
        const string ShowOnSettingsScreenKey = "show_on_settings_screen";
        const string ShowOnSettingsScreenCategoryKey = "@config_mod_utils_section";
        const string ShowOnSettingsScreenNameKey = "@config_mod_utils_show_on_settings_screen_name";
        const string ShowOnSettingsScreenDescriptionKey = "@config_mod_utils_show_on_settings_screen_description";
        /// <summary>
        /// FindPage recognises an already-built Mods page by this exact name, so a later Awake
        /// reuses it instead of adding a second tab.
        /// </summary>
        internal const string PageName = "ModUtils.ModsTab.v1";
        internal const string TabButtonName = "ModUtils.ModsTab.v1.Button";
        /// <summary>
        /// These child names are written by CreatePageChildren and looked up again by
        /// AddPluginButtons through FindChild, so both must stay in step.
        /// </summary>
        internal const string ListName = "List";
        internal const string PanelsName = "Panels";
        internal const string ButtonTemplateName = "ButtonTemplate";
        const string HarmonyIdPrefix = "net.jalrotor.modutils.configurationgui.";
        const float ListPadding = 16f;
        const float ListSpacing = 8f;
        const float ModButtonMinWidth = 320f;
        /// <summary>
        /// One entry per GUID, in registration order; read every time Settings wakes.
        /// </summary>
        static readonly List<ConfigurationGuiPlugin> Plugins = new List<ConfigurationGuiPlugin>();

        /// <summary>
        /// Searched from the end by TryCreateCustomEditor, so a later registration wins over an
        /// earlier one.
        /// </summary>
        static readonly List<KeyValuePair<ConfigurationCustomDrawer.IsMatchConfig, Func<ConfigurationGuiCustomEditor>>>
            CustomEditors = new List<KeyValuePair<ConfigurationCustomDrawer.IsMatchConfig, Func<ConfigurationGuiCustomEditor>>>();

        /// <summary>
        /// Set before the patch is tried, so a failed patch is not retried for later plugins.
        /// </summary>
        static bool _patchAttempted;
        static bool _translationsRegistered;

        /// <summary>
        /// Copied once into ConfigurationCustomDrawer's default translations, one call per language
        /// and key.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> DefaultTranslations =
            new Dictionary<string, Dictionary<string, string>>
            {
                {
                    "English",
                    new Dictionary<string, string>
                    {
                        { ModsTabKey, "Mods" },
                        { BackKey, "Back" },
                        { ResetKey, "Reset" },
                        { StagedApplyHintKey, "Changes are saved when you press Apply." },
                        { ResetAllKey, "Reset all" },
                        { ApplyKey, "Apply" },
                        { DiscardHeaderKey, "Unsaved changes" },
                        { DiscardQuestionKey, "Discard the changes that are not applied and go back?" },
                        { SearchPlaceholderKey, "Search" },
                        { ShowAdvancedKey, "Show advanced settings" },
                        { ReadOnlyKey, "Read-only" },
                        { PressKeyKey, "Press a key..." },
                        { ClearKey, "Clear" },
                        { ShowOnSettingsScreenCategoryKey, "Settings screen" },
                        { ShowOnSettingsScreenNameKey, "Show on the Settings screen" },
                        { ShowOnSettingsScreenDescriptionKey, "Shows this mod on the Mods tab of the game's Settings screen. When no mod is shown there, the tab is not added. A change applies the next time the Settings screen opens. After turning this off, turn it back on in ConfigurationManager or in this mod's config file." }
                    }
                },
                {
                    "Japanese",
                    new Dictionary<string, string>
                    {
                        { ModsTabKey, "Mod" },
                        { BackKey, "戻る" },
                        { ResetKey, "リセット" },
                        { StagedApplyHintKey, "変更は「確定」を押すと保存されます。" },
                        { ResetAllKey, "すべて初期値に戻す" },
                        { ApplyKey, "確定" },
                        { DiscardHeaderKey, "未確定の変更" },
                        { DiscardQuestionKey, "確定していない変更を破棄して戻りますか？" },
                        { SearchPlaceholderKey, "検索" },
                        { ShowAdvancedKey, "上級者向けの設定を表示" },
                        { ReadOnlyKey, "読み取り専用" },
                        { PressKeyKey, "キーを押してください..." },
                        { ClearKey, "クリア" },
                        { ShowOnSettingsScreenCategoryKey, "設定画面" },
                        { ShowOnSettingsScreenNameKey, "設定画面に表示" },
                        { ShowOnSettingsScreenDescriptionKey, "ゲームの設定画面の「Mod」タブにこの Mod を表示します。表示する Mod がひとつもないときは、タブは追加されません。変更は次に設定画面を開いたときに反映されます。オフにしたあとで戻すときは、ConfigurationManager かこの Mod の設定ファイルで変更してください。" }
                    }
                }
            };

        /// <summary>
        ///     Adds the calling plugin's settings to the Mods tab on the Settings screen.
        /// </summary>
        /// <paramref name="plugin">a plugin instance whose Info refers to itself</paramref>
        public static void Register(BaseUnityPlugin plugin)
        {
            if (plugin == null) throw new ArgumentNullException(nameof(plugin));

            var metadata = plugin.Info.Metadata;
            // A GUID already registered is ignored without error; the ordinal compare treats GUIDs
            // that differ only in case as different plugins.
            if (Plugins.Any(x => String.Equals(x.Guid, metadata.GUID, StringComparison.Ordinal))) return;

            // Guarded by _translationsRegistered, so only the first Register copies the table.
            RegisterTranslations();
            ConfigurationCustomDrawer.EnsureDefaultTranslations();

            // Wraps the plugin's own ConfigFile, so the visibility setting is stored in that
            // plugin's config file under section mod_utils, defaulting to true.
            var config = new Configuration(plugin.Config, new L10N(L10NPrefix));
            var showOnSettingsScreen = config.Bind(
                ShowOnSettingsScreenSection,
                ShowOnSettingsScreenKey,
                true,
                null,
                null);

            Plugins.Add(new ConfigurationGuiPlugin(
                metadata.GUID,
                metadata.Name,
                metadata.Version,
                plugin.Config,
                showOnSettingsScreen));

            // Only the first registered plugin's GUID ends up in the Harmony ID, since later calls
            // return at the _patchAttempted check.
            ApplyPatch(metadata.GUID);
        }

        /// <summary>
        ///     Registers a factory for <see cref="ConfigurationGuiCustomEditor" /> of a setting to edit.
        /// </summary>
        /// <remarks>
        ///     When several editors match the same setting, the one registered last is used.
        /// </remarks>
        /// <paramref name="matcher">matches the setting the editor is registered for</paramref>
        /// <paramref name="factory">creates the editor of a setting</paramref>
        public static void RegisterEditor(
            ConfigurationCustomDrawer.IsMatchConfig matcher,
            Func<ConfigurationGuiCustomEditor> factory)
        {
            if (matcher == null) throw new ArgumentNullException(nameof(matcher));
            if (factory == null) throw new ArgumentNullException(nameof(factory));

            CustomEditors.Add(new KeyValuePair<ConfigurationCustomDrawer.IsMatchConfig, Func<ConfigurationGuiCustomEditor>>(
                matcher,
                factory));
        }

        internal static bool TryCreateCustomEditor(
            ConfigEntryBase entry,
            string pluginName,
            out ConfigurationGuiCustomEditor editor)
        {
            // Returning true with a null editor means no matcher accepted the entry; false means a
            // matcher or factory threw.
            editor = null;

            try
            {
                var type = entry.SettingType;
                var acceptableValue = entry.Description?.AcceptableValues;
                // Walks newest to oldest and stops at the first match: with A then B registered
                // and both matching, B's factory is used.
                for (var i = CustomEditors.Count - 1; i >= 0; i--)
                    if (CustomEditors[i].Key(type, acceptableValue))
                    {
                        editor = CustomEditors[i].Value();
                        break;
                    }

                return true;
            }
            catch (Exception exception)
            {
                var definition = entry.Definition;
                Debug.LogError(string.Format(
                    "[ModUtils] Failed to create the registered editor for [{0}:{1}] of {2}: {3}",
                    definition.Section,
                    definition.Key,
                    pluginName,
                    exception));
                return false;
            }
        }

        internal static string Translate(string key)
        {
            return L10N.Translate(L10NPrefix, key);
        }

        /// <summary>
        /// Checks direct children only and returns the first ordinal name match; a null parent or
        /// no match gives null.
        /// </summary>
        internal static Transform FindChild(Transform parent, string name)
        {
            if (parent == null) return null;

            for (var i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (String.Equals(child.name, name, StringComparison.Ordinal)) return child;
            }

            return null;
        }

        static void RegisterTranslations()
        {
            if (_translationsRegistered) return;
            _translationsRegistered = true;

            foreach (var language in DefaultTranslations)
            foreach (var pair in language.Value)
                ConfigurationCustomDrawer.RegisterDefaultDrawerTranslation(language.Key, pair.Key, pair.Value);
        }

        static void ApplyPatch(string guid)
        {
            // Applies once per process, whatever the outcome below.
            if (_patchAttempted) return;
            _patchAttempted = true;

            try
            {
                var awake = AccessTools.Method(typeof(Settings), "Awake");
                if (awake == null)
                {
                    Debug.LogWarning("[ModUtils] Settings.Awake was not found. The Mods settings tab is unavailable.");
                    return;
                }

                // A prefix runs before the game's Awake body each time a Settings instance wakes.
                var prefix = new HarmonyMethod(typeof(ConfigurationGui), nameof(OnSettingsAwake));
                new Harmony(HarmonyIdPrefix + guid).Patch(awake, prefix: prefix);
            }
            catch (Exception exception)
            {
                Debug.LogError(
                    $"[ModUtils] Failed to patch Settings.Awake. The Mods settings tab is unavailable. {exception}");
            }
        }

        /// <summary>
        /// Harmony fills __instance with the waking Settings object; exceptions are logged here so
        /// the game's Awake still runs.
        /// </summary>
        static void OnSettingsAwake(Settings __instance)
        {
            try
            {
                AddModsTab(__instance);
            }
            catch (Exception exception)
            {
                Debug.LogError($"[ModUtils] Failed to add the Mods tab to the settings screen: {exception}");
            }
        }

        static void AddModsTab(Settings settings)
        {
            // Read on each Awake, so toggling visibility takes effect the next time the screen
            // opens; with no visible plugin no tab is added.
            if (!Plugins.Any(x => x.ShowOnSettingsScreen.Value)) return;

            var tabHandler = settings.GetComponentInChildren<TabHandler>();
            // At least one tab is needed because CreatePage copies a tab button and takes
            // tabs[0]'s page as its layout source.
            if (tabHandler == null || tabHandler.m_tabs == null || tabHandler.m_tabs.Count == 0) return;
            ConfigurationCustomDrawer.RefreshDefaultTranslations();

            // A null page means CreatePage found nothing to copy or logged its warning.
            var page = FindPage(tabHandler) ?? CreatePage(settings, tabHandler);
            if (page == null) return;

            // A reused page keeps its buttons; only plugins not yet listed are added.
            AddPluginButtons(page);
        }

        static RectTransform FindPage(TabHandler tabHandler)
        {
            foreach (var tab in tabHandler.m_tabs)
                if (tab?.m_page != null && String.Equals(tab.m_page.name, PageName, StringComparison.Ordinal))
                    return tab.m_page;

            return null;
        }

        static RectTransform CreatePage(Settings settings, TabHandler tabHandler)
        {
            var tabs = tabHandler.m_tabs;
            // Takes the last tab that has a button, so the clone can be placed right after it.
            Button source = null;
            for (var i = tabs.Count - 1; i >= 0 && source == null; i--)
                if (tabs[i]?.m_button != null)
                    source = tabs[i].m_button;

            var firstPage = tabs[0]?.m_page;
            var template = ConfigurationGuiTemplates.FindButton(settings);
            // Checked before anything is created, so a missing piece leaves the screen untouched.
            if (source == null || firstPage == null || firstPage.parent == null || template == null)
            {
                Debug.LogWarning(
                    "[ModUtils] The settings screen has no usable tab button, page or button to copy. The Mods tab is not added.");
                return null;
            }

            GameObject tabButton = null;
            GameObject page = null;
            // On a failure, objects already made are destroyed and the exception rethrown to
            // OnSettingsAwake, which logs it; m_tabs is not changed.
            try
            {
                tabButton = CreateTabButton(settings, source);
                page = CreatePageObject(firstPage, tabs);
                CreatePageChildren(settings, (RectTransform)page.transform, template);
                page.AddComponent<ConfigurationGuiTab>();
            }
            catch
            {
                if (tabButton != null) UnityEngine.Object.Destroy(tabButton);
                if (page != null) UnityEngine.Object.Destroy(page);
                throw;
            }

            var pageRect = (RectTransform)page.transform;
            // Appended only after every step succeeded; not marked default, so the game's default
            // tab stays selected.
            tabs.Add(new TabHandler.Tab
            {
                m_button = tabButton.GetComponent<Button>(),
                m_page = pageRect,
                m_default = false,
                m_onClick = new UnityEngine.Events.UnityEvent()
            });
            return pageRect;
        }

        static GameObject CreateTabButton(Settings settings, Button source)
        {
            var sourceTransform = source.transform;
            // Cloned under the same parent as the source and moved one slot after it in the button
            // row.
            var clone = UnityEngine.Object.Instantiate(source.gameObject, sourceTransform.parent, false);
            clone.name = TabButtonName;
            clone.transform.SetSiblingIndex(sourceTransform.GetSiblingIndex() + 1);
            // Copies of the game's tab key hints under the source button are removed before
            // Sanitize runs.
            RemoveTabKeyHints(settings, sourceTransform, clone.transform);
            ConfigurationGuiTemplates.Sanitize(clone);

            // The label follows the game's language through the localization key.
            var translationKey = "$" + L10N.GetTranslationKey(L10NPrefix, ModsTabKey);
            // Every TMP_Text in the clone, inactive ones included, gets the key, and Localize then
            // replaces it when a localization object exists.
            foreach (var text in clone.GetComponentsInChildren<TMP_Text>(true)) text.text = translationKey;
            var localization = L10N.TryGetLocalization();
            localization?.Localize(clone.transform);
            return clone;
        }

        static void RemoveTabKeyHints(Settings settings, Transform source, Transform clone)
        {
            // Reads the private m_tabKeyHints field by reflection; if the field is missing or not
            // a GameObject array, nothing is removed.
            if (!(AccessTools.Field(typeof(Settings), "m_tabKeyHints")?.GetValue(settings) is GameObject[] hints)) return;

            foreach (var hint in hints)
            {
                // Only hints strictly below the source button are handled, never the button
                // itself.
                if (hint == null || hint.transform == source || !hint.transform.IsChildOf(source)) continue;

                var copy = FindCopy(source, clone, hint.transform);
                if (copy == null) continue;
                // Deactivated first because Destroy takes effect later in the frame, so the hint
                // is hidden at once.
                copy.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(copy.gameObject);
            }
        }

        /// <summary>
        /// Maps a descendant of sourceRoot to the matching object in cloneRoot by sibling indices:
        /// a target that is child 1 of child 0 gives path [1, 0], replayed as GetChild(0) then
        /// GetChild(1).
        /// </summary>
        static Transform FindCopy(Transform sourceRoot, Transform cloneRoot, Transform sourceTarget)
        {
            var path = new List<int>();
            // Needs sourceTarget to lie below sourceRoot; RemoveTabKeyHints ensures this with
            // IsChildOf.
            for (var t = sourceTarget; t != sourceRoot; t = t.parent)
                path.Add(t.GetSiblingIndex());

            var current = cloneRoot;
            for (var i = path.Count - 1; i >= 0; i--)
            {
                // Returns null when the clone has fewer children along the path than the source.
                if (path[i] >= current.childCount) return null;
                current = current.GetChild(path[i]);
            }

            return current;
        }

        static GameObject CreatePageObject(RectTransform firstPage, List<TabHandler.Tab> tabs)
        {
            // Created inactive, so it stays hidden while children are added.
            var page = new GameObject(PageName, typeof(RectTransform));
            page.SetActive(false);
            page.layer = firstPage.gameObject.layer;

            var rect = (RectTransform)page.transform;
            rect.SetParent(firstPage.parent, false);

            // Copies the first page's rect so the new page covers the same area under the same
            // parent.
            rect.anchorMin = firstPage.anchorMin;
            rect.anchorMax = firstPage.anchorMax;
            rect.pivot = firstPage.pivot;
            rect.sizeDelta = firstPage.sizeDelta;
            rect.anchoredPosition = firstPage.anchoredPosition;
            rect.localScale = firstPage.localScale;
            rect.localRotation = firstPage.localRotation;

            // Max never sees an empty sequence because the first page is itself under
            // firstPage.parent; the new page goes after the last such page.
            var siblingIndex = tabs
                .Where(x => x?.m_page != null && x.m_page.parent == firstPage.parent)
                .Max(x => x.m_page.GetSiblingIndex());
            rect.SetSiblingIndex(siblingIndex + 1);
            return page;
        }

        static void CreatePageChildren(Settings settings, RectTransform page, Button buttonStyle)
        {
            var list = ConfigurationGuiTemplates.CreateRect(ListName, page);
            ConfigurationGuiTemplates.Stretch(list, ListPadding, ListPadding, ListPadding, ListPadding);
            // Stacks buttons top-centered 8 units apart; sizes come from their layout elements and
            // are not stretched.
            var vertical = list.gameObject.AddComponent<VerticalLayoutGroup>();
            vertical.childAlignment = TextAnchor.UpperCenter;
            vertical.spacing = ListSpacing;
            vertical.childControlWidth = true;
            vertical.childControlHeight = true;
            vertical.childForceExpandWidth = false;
            vertical.childForceExpandHeight = false;

            // A full-size container, created hidden.
            var panels = ConfigurationGuiTemplates.CreateRect(PanelsName, page);
            ConfigurationGuiTemplates.Stretch(panels, 0f, 0f, 0f, 0f);
            panels.gameObject.SetActive(false);

            // Kept hidden as the source for AddPluginButtons' clones, which it activates.
            var button = ConfigurationGuiTemplates.Clone(buttonStyle, page, ButtonTemplateName);
            button.gameObject.SetActive(false);
            var text = button.GetComponentInChildren<TMP_Text>(true);
            // When the copied button has no TMP label, a centered one stretched over the button is
            // created from the game's label style.
            if (text == null)
            {
                text = ConfigurationGuiTemplates.CreateText(button.transform, "Label",
                    ConfigurationGuiTemplates.FindLabel(settings));
                ConfigurationGuiTemplates.Stretch((RectTransform)text.transform, 0f, 0f, 0f, 0f);
                text.alignment = TextAlignmentOptions.Center;
            }

            text.text = "";
            var rect = (RectTransform)buttonStyle.transform;
            // Preferred width is at least 320: a 200-wide source gives 320, a 400-wide one gives
            // 400.
            ConfigurationGuiTemplates.AddLayout(button.gameObject, -1f, -1f,
                Mathf.Max(rect.rect.width, ModButtonMinWidth),
                ConfigurationGuiTemplates.VanillaControlHeight(buttonStyle), -1f, -1f);
        }

        static void AddPluginButtons(RectTransform page)
        {
            var list = FindChild(page, ListName);
            var template = FindChild(page, ButtonTemplateName);
            // Both children come from CreatePageChildren; a page missing either lists no mods.
            if (list == null || template == null)
            {
                Debug.LogWarning("[ModUtils] The Mods tab has no mod list or button template. Mods cannot be listed.");
                return;
            }

            foreach (var plugin in Plugins)
            {
                if (!plugin.ShowOnSettingsScreen.Value) continue;
                // Each button is named by GUID, so a plugin already listed on a reused page is
                // skipped.
                if (FindChild(list, plugin.Guid) != null) continue;

                var clone = UnityEngine.Object.Instantiate(template.gameObject, list, false);
                clone.name = plugin.Guid;
                var button = clone.GetComponent<Button>();
                var text = clone.GetComponentInChildren<TMP_Text>(true);
                if (text != null) text.text = plugin.Name;

                // Each listener captures its own plugin entry.
                var owner = plugin;
                // Replaces the click event copied from the template, so the new button runs only
                // this listener.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => ConfigurationGuiPanel.Open(owner, page));
                clone.SetActive(true);
            }

            // Re-sorts all buttons, so ones added on a reused page fall into place.
            SortByLabel(list);
        }

        static void SortByLabel(Transform list)
        {
            var children = new List<Transform>();
            for (var i = 0; i < list.childCount; i++) children.Add(list.GetChild(i));

            // Case-insensitive by label, ties broken by GUID: labels beta and Alpha order as
            // Alpha, beta.
            var ordered = children
                .OrderBy(GetLabel, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.name, StringComparer.Ordinal)
                .ToList();

            // Writing indices 0 to n-1 in order makes sibling order equal the sorted order.
            for (var i = 0; i < ordered.Count; i++) ordered[i].SetSiblingIndex(i);
        }

        static string GetLabel(Transform button)
        {
            var text = button.GetComponentInChildren<TMP_Text>(true);
            // The first TMP_Text's text, empty when null; the object name when the button has no
            // TMP_Text.
            return text != null ? text.text ?? "" : button.name;
        }
    }

    /// <summary>
    /// Fixed data of one registration; the panel receives this object when its button is clicked.
    /// </summary>
    internal sealed class ConfigurationGuiPlugin
    {
        internal ConfigurationGuiPlugin(
            string guid,
            string name,
            Version version,
            ConfigFile config,
            ConfigEntry<bool> showOnSettingsScreen)
        {
            Guid = guid;
            Name = name;
            Version = version;
            Config = config;
            ShowOnSettingsScreen = showOnSettingsScreen;
        }

        internal string Guid { get; }
        internal string Name { get; }
        internal Version Version { get; }
        internal ConfigFile Config { get; }
        internal ConfigEntry<bool> ShowOnSettingsScreen { get; }
    }
}
