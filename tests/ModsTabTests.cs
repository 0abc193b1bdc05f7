/*
 * Tests of the Mods tab that ConfigurationGui adds to the game's Settings screen, driven through
 * Host's simulated clicks, keys, typing and hovering. The tests cover registration, placement of
 * the tab and its plugin list, panel layout, edits that wait for Apply, resets, leaving with
 * unapplied edits, Escape, filtering, hover descriptions, custom editors, language and closing.
 * CustomEditorsPlugin and ChoiceButton supply the custom-editor cases: two matchers for one type,
 * a matcher that throws, a Build that throws, and a read-only entry. All tests share one process
 * and the plugins' config entries. Tests that change shared switches or the language put them back
 * in finally blocks, and OpenPanel resets the opened plugin's settings to defaults.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ModUtils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each of these enums backs exactly one setting of CustomEditorsPlugin, so a matcher that
    /// tests the type picks out a single row.
    /// </summary>
    public enum Shade { Light, Dark }
    public enum Broken { A, B }
    public enum Fragile { A, B }
    public enum Locked { A, B }

    // Registers editors for types of its own, so they touch no other plugin's rows.
    [BepInPlugin("test.custom", "Custom editors", "1.0.0")]
    public class CustomEditorsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The Locked factory assigns this each time it creates an editor, so it holds the most
        /// recently created one.
        /// </summary>
        internal static ChoiceButton LockedEditor;

        void Awake()
        {
            Config.Bind("S", "Shade", Shade.Light);
            Config.Bind("S", "Broken", Broken.A);
            Config.Bind("S", "Fragile", Fragile.A);
            // ReadOnly marks this entry read-only; the custom-editor test checks that a commit
            // from its editor leaves the value and the Apply button unchanged.
            Config.Bind("S", "Locked", Locked.A, new ConfigDescription("", null, new ConfigurationManagerAttributes { ReadOnly = true }));
            ConfigurationGui.RegisterEditor((type, _) => type == typeof(Shade), () => new ChoiceButton("first"));
            // Both matchers accept Shade; the test expects the "last" editor, the one registered
            // later.
            ConfigurationGui.RegisterEditor((type, _) => type == typeof(Shade), () => new ChoiceButton("last"));
            // For Broken the matcher throws rather than answering; for every other type it answers
            // false. The test expects a logged failure and a read-only line for that row.
            ConfigurationGui.RegisterEditor((type, _) => type == typeof(Broken) ? throw new InvalidOperationException("matcher") : false,
                () => new ChoiceButton("never"));
            // A null name makes Build throw after it has created its button.
            ConfigurationGui.RegisterEditor((type, _) => type == typeof(Fragile), () => new ChoiceButton(null));
            ConfigurationGui.RegisterEditor((type, _) => type == typeof(Locked), () => LockedEditor = new ChoiceButton("locked"));
            ConfigurationGui.Register(this);
        }
    }

    // A button showing its name and the value; a click commits the next enum value. No name makes Build throw.
    public sealed class ChoiceButton : ConfigurationGuiCustomEditor
    {
        /// <summary>
        /// A null name makes Build throw; any other name prefixes the shown value.
        /// </summary>
        readonly string _name;
        Button _button;
        /// <summary>
        /// Counts Refresh calls; the Locked case checks that one CommitNext leads to exactly one
        /// more refresh.
        /// </summary>
        internal int Refreshes;

        public ChoiceButton(string name) => _name = name;

        protected override float Build(RectTransform slot, ConfigurationGuiWidgets widgets)
        {
            // The button exists before the null check, so a Build that fails has already put a
            // button into the slot.
            _button = widgets.CreateButton(slot, "", CommitNext);
            if (_name == null) throw new InvalidOperationException("build");
            Refresh();
            return widgets.ControlHeight;
        }

        /// <summary>
        /// The next value wraps over two members: Light is 0, (0 + 1) % 2 = 1 gives Dark, and Dark
        /// gives (1 + 1) % 2 = 0, which is Light again. Any member beyond the second is never
        /// reached.
        /// </summary>
        internal void CommitNext() => Commit(Enum.ToObject(Entry.SettingType, (Convert.ToInt32(Value) + 1) % 2));

        protected override void Refresh()
        {
            Refreshes++;
            // The label reads name, a colon, then the value, as in "last:Light".
            _button.GetComponentInChildren<TMP_Text>(true).text = _name + ":" + Value;
        }
    }

    public class ModsTabTests
    {
        /// <summary>
        /// Finds the toggle in the row that has a text exactly equal to label; flag and list
        /// choices are picked this way.
        /// </summary>
        static Toggle ToggleLabelled(string row, string label) =>
            Host.Find(row).GetComponentsInChildren<Toggle>().First(x => x.GetComponentsInChildren<TMP_Text>().Any(t => t.text == label));

        [Fact]
        public void Register_adds_the_hidden_setting_once_and_refuses_null()
        {
            var entry = Host.Example.Config.Single(x => x.Key.Section == "mod_utils").Value;
            Assert.Equal("show_on_settings_screen", entry.Definition.Key);
            Assert.Equal(true, entry.DefaultValue);
            var attributes = entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single();
            Assert.Equal("Settings screen", attributes.Category);
            Assert.Equal("Show on the Settings screen", attributes.DispName);
            Assert.StartsWith("Shows this mod on the Mods tab", entry.Description.Description);

            // A second Register call on the same plugin must not bind another entry, and the list
            // must still hold a single button for it.
            var count = Host.Example.Config.Count();
            ConfigurationGui.Register(Host.Example);
            Assert.Equal(count, Host.Example.Config.Count());
            Host.OpenSettings();
            Host.Click("ModUtils.ModsTab.v1.Button");
            Assert.Single(Host.Find("ModUtils.ModsTab.v1>List").GetComponentsInChildren<Button>(true), x => x.name == Example.ExamplePlugin.Guid);
            Assert.Throws<ArgumentNullException>(() => ConfigurationGui.Register(null));
        }

        [Fact]
        public void Mods_tab_follows_the_games_tabs_with_one_sorted_button_per_shown_plugin()
        {
            var settings = Host.OpenSettings();
            var tabs = settings.GetComponentInChildren<TabHandler>().m_tabs;
            Assert.Equal("ModUtils.ModsTab.v1", tabs.Last().m_page.name);
            // The tab before the Mods tab is the game's last tab; its button is the one the Mods
            // button is compared with for position and KeyHint.
            var source = tabs[tabs.Count - 2].m_button.transform;
            var clone = tabs.Last().m_button.transform;
            Assert.Equal(source.GetSiblingIndex() + 1, clone.GetSiblingIndex());
            Assert.Contains(source.GetComponentsInChildren<Transform>(true), x => x.name == "KeyHint");
            Assert.DoesNotContain(clone.GetComponentsInChildren<Transform>(true), x => x.name == "KeyHint");

            string[] Labels() => Host.Find("ModUtils.ModsTab.v1>List").GetComponentsInChildren<Button>(true)
                .Select(x => x.GetComponentInChildren<TMP_Text>().text).ToArray();
            Host.Click(clone.gameObject);
            // Ordinal order would put "alpha" last, so this order means the names are sorted
            // without regard to case. Only four buttons appear, although five plugins are loaded.
            Assert.Equal(new[] { "alpha", "Beta", "Custom editors", "Example Mod" }, Labels());
            Host.OpenSettings();
            Host.Click("ModUtils.ModsTab.v1.Button");
            Assert.Equal(4, Labels().Length);

            // Binding an existing section and key returns the entry already bound, so this
            // collects the hidden switch of every plugin except betterportal.
            var shown = Host.Plugins.Where(x => x.Info.Metadata.GUID != "betterportal")
                .Select(x => x.Config.Bind("mod_utils", "show_on_settings_screen", true)).ToList();
            try
            {
                shown.ForEach(x => x.Value = false);
                // With every switch off, no Mods tab is added at all.
                Assert.DoesNotContain(Host.OpenSettings().GetComponentInChildren<TabHandler>().m_tabs, x => x.m_page.name == "ModUtils.ModsTab.v1");
                // shown[0] belongs to Plugins[0], ExamplePlugin, so it alone is listed afterwards.
                shown[0].Value = true;
                Host.OpenSettings();
                Host.Click("ModUtils.ModsTab.v1.Button");
                Assert.Equal(new[] { "Example Mod" }, Labels());
            }
            finally
            {
                // The switches are turned back on even when an assertion fails, so later tests
                // still find every plugin listed.
                shown.ForEach(x => x.Value = true);
            }
        }

        [Fact]
        public void Panel_shows_title_hint_and_ordered_sections_and_rows()
        {
            var panel = Host.OpenPanel();
            Assert.Equal("Example Mod v1.2.3", Host.Text("Panels>example.modutils>Title"));
            Assert.Equal("Changes are saved when you press Apply.", Host.Text("example.modutils>Hint"));
            var content = Host.Find("Scroll>Content").transform;
            var headers = panel.GetComponentsInChildren<Button>().Where(x => x.name == "Section").Select(x => x.GetComponentInChildren<TMP_Text>().text);
            Assert.Equal(new[] { "- General", "- Display", "- Keys", "- Lists" }, headers);
            var general = content.GetChild(1);
            Assert.Equal(new[] { "Row:General/Greeting", "Row:General/Enabled", "Row:General/Count", "Row:General/Speed", "Row:General/Seed", "Row:General/Tint" },
                Enumerable.Range(0, general.childCount).Select(x => general.GetChild(x).name));
            Assert.Equal("Walk speed", Host.Text("Row:General/Speed>Name"));
            var rows = panel.GetComponentsInChildren<Transform>(true).Select(x => x.name).ToList();
            // Neither the hidden mod_utils switch nor Lists/Internal gets a row, not even an
            // inactive one.
            Assert.DoesNotContain("Row:mod_utils/show_on_settings_screen", rows);
            Assert.DoesNotContain("Row:Lists/Internal", rows);
        }

        [Fact]
        public void Editors_stage_by_type_until_Apply_and_Reset_stages_defaults()
        {
            Host.OpenPanel();
            var slider = Host.Get<Slider>("Row:General/Count");
            // The value changes while the pointer is held down; the input shows 7 at once, but
            // Apply is enabled only after the pointer is released.
            Engine.PointerDown(slider.gameObject);
            slider.value = 7;
            Engine.Step();
            Assert.Equal("7", Host.Get<TMP_InputField>("Row:General/Count>Value").text);
            Assert.False(Host.Interactable("Footer>Apply"));
            Engine.PointerUp(slider.gameObject);
            Engine.Step();
            Assert.True(Host.Interactable("Footer>Apply"));
            Host.Click("Row:General/Enabled>Toggle");
            Host.Type("Row:General/Scale", "2.5");
            Host.Click("Row:Keys/Toggle key>Key");
            Assert.Equal("Press a key...", Host.Text("Row:Keys/Toggle key>Key"));
            // Holding LeftControl while K is pressed during key capture records the shortcut K
            // with LeftControl as its modifier.
            Engine.Press(KeyCode.LeftControl);
            Engine.Step();
            Host.Key(KeyCode.K);
            Engine.Release(KeyCode.LeftControl);
            Engine.Step();
            // Index 2 of this dropdown is committed as Mode.Sneak, as asserted after Apply.
            Host.Get<TMP_Dropdown>("Row:Lists/Mode").value = 2;
            Host.Click(ToggleLabelled("Row:Lists/Features", "Compass").gameObject);
            Host.Type("Row:Lists/Names", "Ann, Cid");
            Host.Click("Row:Lists/Fruits>Summary");
            // The choice is labelled "PEAR" but stored as "Pear".
            Host.Click(ToggleLabelled("Row:Lists/Fruits", "PEAR").gameObject);
            Assert.Equal("Read-only", Host.Text("Row:Lists/Server>ReadOnly"));
            Assert.False(Host.Interactable("Row:Lists/Server>Input"));
            Assert.False(Host.Exists("Row:Lists/Highlight>Reset"));
            // Before Apply the entry keeps its old value, even though the edit is already shown in
            // the row.
            Assert.Equal(true, Host.Entry("General", "Enabled").BoxedValue);

            Host.Click("Footer>Apply");
            Assert.False(Host.Interactable("Footer>Apply"));
            Assert.Equal(false, Host.Entry("General", "Enabled").BoxedValue);
            Assert.Equal(7, Host.Entry("General", "Count").BoxedValue);
            Assert.Equal(2.5f, Host.Entry("General", "Scale").BoxedValue);
            Assert.Equal(new KeyboardShortcut(KeyCode.K, KeyCode.LeftControl), Host.Entry("Keys", "Toggle key").BoxedValue);
            Assert.Equal(Example.Mode.Sneak, Host.Entry("Lists", "Mode").BoxedValue);
            Assert.Equal(Example.Features.Map | Example.Features.Compass | Example.Features.Clock, Host.Entry("Lists", "Features").BoxedValue);
            Assert.Equal(new[] { "Ann", "Cid" }, (StringList)Host.Entry("Lists", "Names").BoxedValue);
            Assert.Equal(new[] { "Apple", "Pear" }, (StringList)Host.Entry("Lists", "Fruits").BoxedValue);
            // A new ConfigFile read from the same path shows that Apply wrote the values to disk.
            // Bind then returns the saved values, not the defaults passed here.
            var restarted = new ConfigFile(Host.Example.Config.ConfigFilePath, false);
            Assert.Equal(new[] { "Ann", "Cid" }, restarted.Bind("Lists", "Names", new StringList(new string[0])).Value);
            Assert.Equal(new KeyboardShortcut(KeyCode.K, KeyCode.LeftControl), restarted.Bind("Keys", "Toggle key", KeyboardShortcut.Empty).Value);

            // A row's Reset puts the default 3 into the slider only; the entry keeps 7 until
            // Apply.
            Host.Click("Row:General/Count>Reset");
            Assert.Equal(3, (int)slider.value);
            Assert.Equal(7, Host.Entry("General", "Count").BoxedValue);
            Host.Click("Footer>ResetAll");
            Host.Click("Footer>Apply");
            Assert.Equal(true, Host.Entry("General", "Enabled").BoxedValue);
            Assert.Equal(3, Host.Entry("General", "Count").BoxedValue);
            Assert.Equal(new[] { "Ann", "Bob" }, (StringList)Host.Entry("Lists", "Names").BoxedValue);
            Assert.Equal("localhost", Host.Entry("Lists", "Server").BoxedValue);
        }

        [Fact]
        public void Leaving_asks_about_unapplied_edits_and_Escape_goes_to_a_field_or_key_capture_first()
        {
            Host.OpenPanel();
            // Without edits, Back closes the panel at once and returns to the plugin list, with no
            // popup.
            Host.Click("Footer>Back");
            Assert.False(Host.Exists("Panels"));
            Assert.True(Host.Exists("ModUtils.ModsTab.v1>List"));

            Host.OpenPanel();
            Host.Click("Row:General/Enabled>Toggle");
            Host.Click("Footer>Back");
            Assert.Equal("Unsaved changes", Host.Text("UnifiedPopup>Header"));
            // No closes the popup and keeps the panel with its edit still shown.
            Host.Click("UnifiedPopup>No");
            Assert.False(UnifiedPopup.IsVisible());
            Assert.False(Host.Get<Toggle>("Row:General/Enabled").isOn);
            Host.Click("Footer>Back");
            // Yes leaves the panel and drops the edit, so Enabled keeps its default true.
            Host.Click("UnifiedPopup>Yes");
            Engine.Step();
            Assert.False(Host.Exists("Panels"));
            Assert.Equal(true, Host.Entry("General", "Enabled").BoxedValue);

            Host.OpenPanel();
            var field = Host.Get<TMP_InputField>("Row:General/Greeting");
            Host.Click(field.gameObject);
            field.text = "Hi";
            // The first Escape only leaves the field and restores its text "Hello"; the panel
            // stays open.
            Host.Key(KeyCode.Escape);
            Assert.False(field.isFocused);
            Assert.Equal("Hello", field.text);
            Host.Click("Row:Keys/Jump key>Key");
            // Escape during key capture cancels the capture and keeps the old binding "Space".
            Host.Key(KeyCode.Escape);
            Assert.Equal("Space", Host.Text("Row:Keys/Jump key>Key"));
            Assert.True(Host.Exists("Panels>example.modutils"));
            // Only when no field or key capture is active does Escape close the panel.
            Host.Key(KeyCode.Escape);
            Assert.False(Host.Exists("Panels"));
        }

        [Fact]
        public void Search_advanced_switch_and_collapsed_sections_filter_the_rows()
        {
            Host.OpenPanel();
            // Seed is hidden until a search or the advanced switch shows it.
            Assert.False(Host.Exists("Row:General/Seed"));
            // An uppercase query still finds Seed, and Keys' header is hidden because none of its
            // rows match.
            Host.Type("Filter>Search", "SEED random", submit: false);
            Assert.True(Host.Exists("Row:General/Seed"));
            Assert.False(Host.Exists("Row:General/Enabled"));
            Assert.False(SectionShown("Keys"));
            Host.Type("Filter>Search", "", submit: false);
            Assert.False(Host.Exists("Row:General/Seed"));
            Assert.True(SectionShown("Keys"));

            Host.Click("Filter>ShowAdvanced");
            Assert.True(Host.Exists("Row:General/Seed"));
            Host.Click("Filter>ShowAdvanced");
            Assert.False(Host.Exists("Row:General/Seed"));

            // Clicking a header collapses its section: its rows go away and the header's prefix
            // turns from "-" to "+".
            Host.Click(Host.SectionHeader("Keys"));
            Assert.False(Host.Exists("Row:Keys/Jump key"));
            Assert.Equal("+ Keys", Host.SectionHeader("Keys").GetComponentInChildren<TMP_Text>().text);
            Host.Click(Host.SectionHeader("Keys"));
            Assert.True(Host.Exists("Row:Keys/Jump key"));
        }

        /// <summary>
        /// activeInHierarchy is used because SectionHeader also returns headers that are inactive.
        /// </summary>
        static bool SectionShown(string category) => Host.SectionHeader(category).activeInHierarchy;

        [Fact]
        public void Hovering_a_row_shows_its_description_and_a_long_one_unfolds_after_a_while()
        {
            Host.OpenPanel();
            Engine.Hover(Host.Find("Row:Keys/Jump key>Name"));
            Engine.Step();
            Assert.Equal("Jumps.", Host.Text("DescriptionArea>Description"));
            // A short description never opens the full view, even after two seconds of hovering.
            Engine.Wait(2f);
            Assert.False(Host.Exists("FullDescription"));

            Engine.Hover(Host.Find("Row:General/Greeting>Name"));
            // After one second only the short area shows the long text; the full view appears only
            // after the second second.
            Engine.Wait(1f);
            Assert.StartsWith("The text shown", Host.Text("DescriptionArea>Description"));
            Assert.False(Host.Exists("FullDescription"));
            Engine.Wait(1f);
            Assert.Equal("Greeting", Host.Text("FullDescription>Topic"));
            // A mouse click closes the full view.
            Engine.Press(KeyCode.Mouse0);
            Engine.Step();
            Engine.Release(KeyCode.Mouse0);
            Assert.False(Host.Exists("FullDescription"));
            // Hovering nothing clears the description to an empty string.
            Engine.Hover(null);
            Engine.Step();
            Assert.Equal("", Host.Text("DescriptionArea>Description"));
        }

        [Fact]
        public void Custom_editors_last_registered_wins_and_failures_give_a_read_only_line()
        {
            Host.OpenPanel("test.custom");
            Assert.Equal("last:Light", Host.Text("Row:S/Shade>Editor"));
            Host.Click("Row:S/Shade>Editor>Button");
            Assert.Equal("last:Dark", Host.Text("Row:S/Shade>Editor"));
            // A commit from a custom editor counts as an edit that is waiting, so Apply becomes
            // enabled.
            Assert.True(Host.Interactable("Footer>Apply"));
            foreach (var broken in new[] { "Broken", "Fragile" })
            {
                // Both failing editors fall back to a read-only line showing the current value
                // "A".
                Assert.Equal("A", Host.Text($"Row:S/{broken}>Editor>Value"));
                Assert.True(Host.Exists($"Row:S/{broken}>ReadOnly"));
            }
            Assert.Contains(Host.Log, x => x.Contains("[ModUtils] Failed to create the registered editor for [S:Broken] of Custom editors"));
            Assert.Contains(Host.Log, x => x.Contains("[ModUtils] The registered editor for [S:Fragile] of Custom editors failed in Build"));

            // ResetAll undoes the Shade edit, so Apply is off again before the Locked commit is
            // tested on its own.
            Host.Click("Footer>ResetAll");
            var refreshes = CustomEditorsPlugin.LockedEditor.Refreshes;
            // Committing on the read-only entry still refreshes the editor once, but the value
            // stays A and Apply stays disabled.
            CustomEditorsPlugin.LockedEditor.CommitNext();
            Assert.Equal(refreshes + 1, CustomEditorsPlugin.LockedEditor.Refreshes);
            Assert.Equal("locked:A", Host.Text("Row:S/Locked>Editor"));
            Assert.False(Host.Interactable("Footer>Apply"));
        }

        [Fact]
        public void Settings_shows_the_Japanese_texts_after_the_language_changes()
        {
            try
            {
                Localization.instance.SetLanguage("Japanese");
                Host.OpenPanel();
                // The tab label reads "Mod" in Japanese, against "Mods" in English below.
                Assert.Equal("Mod", Host.Text("ModUtils.ModsTab.v1.Button"));
                Assert.Equal("変更は「確定」を押すと保存されます。", Host.Text("example.modutils>Hint"));
                Assert.Equal("確定", Host.Text("Footer>Apply"));
            }
            finally
            {
                // English is restored even when an assertion fails, because later tests expect
                // English texts.
                Localization.instance.SetLanguage("English");
            }
            Host.OpenSettings();
            Assert.Equal("Mods", Host.Text("ModUtils.ModsTab.v1.Button"));
        }

        [Fact]
        public void Ok_closes_Settings_with_the_Mods_tab_present()
        {
            Host.OpenSettings();
            Host.Click("ModUtils.ModsTab.v1.Button");
            Host.Click("Settings>Ok");
            // Settings.instance is checked only after two more steps.
            Engine.Step(2);
            Assert.False(Settings.instance);
        }
    }
}
