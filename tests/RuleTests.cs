/*
 * Tests ModUtils configuration GUI parts against BepInEx config entries: staged pending values,
 * invariant-culture number parsing and slider flooring, flags enum toggles, and the checklist
 * drawer's summary and height. Entries are either bound in a fresh temporary file from NewFile or
 * taken from the panel that Host opens. ConfigurationGuiPendingValues holds staged values apart
 * from the entries, and only Apply writes them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ModUtils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The flags editor shows four toggles, which the assertions match to Read, Write, ReadWrite
    /// and Exec in that order; None gets no toggle.
    /// </summary>
    [Flags]
    public enum Access { None = 0, Read = 1, Write = 2, ReadWrite = 3, Exec = 4 }

    public class RuleTests
    {
        /// <summary>
        /// A Guid file name gives each test its own file, and saveOnInit false leaves it unwritten
        /// at creation.
        /// </summary>
        static ConfigFile NewFile() => new ConfigFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg"), false);

        [Fact]
        public void Staged_values_clamp_clear_on_the_saved_value_compare_by_config_text_and_survive_a_rejected_apply()
        {
            var file = NewFile();
            var count = file.Bind("S", "Count", 5, new ConfigDescription("", new AcceptableValueRange<int>(0, 10)));
            var list = file.Bind("S", "List", new StringList(new[] { "a" }));
            var name = file.Bind("S", "Name", "abc");
            var pending = new ConfigurationGuiPendingValues("p");

            // 15 lies outside the acceptable range 0 to 10 and is clamped to 10.
            pending.Stage(count, 15);
            Assert.Equal(10, pending.Get(count));
            // Staging the saved value again removes the pending change instead of keeping an equal
            // one.
            pending.Stage(count, 5);
            Assert.False(pending.HasPending);
            pending.Stage(list, new StringList(new[] { "a" }));
            Assert.False(pending.HasPending);
            // "ABC" differs from "abc" in its text, so this comparison is case sensitive.
            pending.Stage(name, "ABC");
            Assert.True(pending.HasPending);

            pending.Stage(count, 7);
            // A plain string for the StringList entry cannot be set, so Apply writes Count and
            // Name, logs an error naming the section, key and owner "p", and keeps the list's text
            // staged, leaving HasPending true.
            pending.Stage(list, "not a list");
            pending.Apply();
            Assert.Equal(7, count.Value);
            Assert.Equal("ABC", name.Value);
            Assert.True(pending.HasPending);
            Assert.Equal("not a list", pending.Get(list));
            Assert.Contains(Host.Log, x => x.StartsWith("Error: [ModUtils] Failed to set [S:List] of p"));
        }

        [Fact]
        public void Numbers_parse_in_the_invariant_culture_and_the_slider_floors_to_hundredths()
        {
            // The current culture is swapped for de-DE and restored in finally so later tests see
            // the old one.
            var culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                // Under de-DE the comma is the decimal separator, yet only "1.5" parses, with
                // spaces trimmed; with the second argument true the same text is rejected.
                Assert.True(ConfigurationGuiInputField.TryParseNumber(" 1.5 ", false, out var number));
                Assert.Equal(1.5f, number);
                Assert.False(ConfigurationGuiInputField.TryParseNumber("1,5", false, out _));
                Assert.False(ConfigurationGuiInputField.TryParseNumber("1.5", true, out _));

                Host.OpenPanel();
                var slider = Host.Get<Slider>("Row:General/Speed");
                // 1.237 floors to 1.23 rather than rounding to 1.24, and the Value field shows the
                // staged number in invariant form.
                foreach (var (dragged, staged) in new[] { (0.29f, 0.29f), (1.237f, 1.23f) })
                {
                    Engine.PointerDown(slider.gameObject);
                    slider.value = dragged;
                    Engine.PointerUp(slider.gameObject);
                    Engine.Step();
                    Assert.Equal(staged.ToString(CultureInfo.InvariantCulture), Host.Get<TMP_InputField>("Row:General/Speed>Value").text);
                }
                Host.Click("Footer>Apply");
                Assert.Equal(1.23f, Host.Entry("General", "Speed").BoxedValue);

                // A click that leaves the handle where it is stages nothing, whatever the decimals.
                Host.Type("Row:General/Speed>Value", "1.555");
                // Applying first makes 1.555 the saved value, so the Apply button's state
                // afterwards reflects only the slider click.
                Host.Click("Footer>Apply");
                Host.Click(slider.gameObject);
                Assert.Equal("1.555", Host.Get<TMP_InputField>("Row:General/Speed>Value").text);
                Assert.False(Host.Interactable("Footer>Apply"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void A_flags_member_shows_checked_only_with_all_its_bits_and_unchecking_clears_them_all()
        {
            var settings = Host.OpenSettings();
            var templates = ConfigurationGuiTemplates.Find(settings);
            var entry = NewFile().Bind("S", "Access", Access.Read | Access.Exec);
            var pending = new ConfigurationGuiPendingValues("p");
            var slot = ConfigurationGuiTemplates.CreateRect("Slot", settings.transform);
            // The editor is built into a bare slot rect using templates found in the opened
            // settings.
            ConfigurationGuiEditor.Create(entry, pending, templates).Build(slot, templates);
            var toggles = slot.GetComponentsInChildren<Toggle>();
            bool[] Checked() => toggles.Select(x => x.isOn).ToArray();

            Assert.Equal(new[] { true, false, false, true }, Checked());
            // Clicking ReadWrite on Read|Exec adds Write, giving Read|Write|Exec.
            Host.Click(toggles[2].gameObject);
            Assert.Equal(Access.Read | Access.Write | Access.Exec, pending.Get(entry));
            // Unchecking Write drops ReadWrite too, since it needs both bits, so the toggles show
            // Read|Exec again.
            Host.Click(toggles[1].gameObject);
            Assert.Equal(new[] { true, false, false, true }, Checked());
            // The first click sets Read and Write; the second unchecks ReadWrite and clears both
            // its bits, leaving only Exec.
            Host.Click(toggles[2].gameObject);
            Host.Click(toggles[2].gameObject);
            Assert.Equal(Access.Exec, pending.Get(entry));
        }

        [Fact]
        public void Checklist_summary_height_and_drawer_follow_the_selection_and_the_grid()
        {
            // The results fit whole lines of 30 with 4 between: 5 items in 2 columns need 3 lines,
            // 3 × 30 + 2 × 4 = 98; 4 items need 2 lines, 2 × 30 + 4 = 64; no items give 0.
            Assert.Equal(98f, ConfigurationGuiTemplates.ToggleGridHeight(5, 2, 30f, 4f));
            Assert.Equal(64f, ConfigurationGuiTemplates.ToggleGridHeight(4, 2, 30f, 4f));
            Assert.Equal(0f, ConfigurationGuiTemplates.ToggleGridHeight(0, 2, 30f, 4f));

            Host.OpenPanel(setUp: () => Host.Entry("Lists", "Fruits").BoxedValue = new StringList(new[] { "Kiwi", "Plum", "Apple" }));
            // The summary starts with "+" while the drawer is closed and "-" while it is open,
            // followed by the element count.
            Assert.Equal("+ 3: APPLE, PLUM, Kiwi", Host.Text("Row:Lists/Fruits>Summary"));
            var layout = Host.Find("Row:Lists/Fruits>Editor").GetComponent<LayoutElement>();
            Host.Click("Row:Lists/Fruits>Summary");
            // A 30 high header, the spacing of 4 and two lines of 30 with 4 between them.
            Assert.Equal(98f, layout.preferredHeight);
            Assert.Equal("- 3: APPLE, PLUM, Kiwi", Host.Text("Row:Lists/Fruits>Summary"));
            Host.Click("Row:Lists/Fruits>Summary");
            // Closed, only the 30 high header remains.
            Assert.Equal(30f, layout.preferredHeight);
            Assert.Equal("+ 3: APPLE, PLUM, Kiwi", Host.Text("Row:Lists/Fruits>Summary"));

            // ConfigurationManager's own window draws the same drawer as one toggle per element.
            var entry = Host.Entry("Lists", "Fruits");
            Engine.ClickGui("PEAR");
            ((ConfigurationManagerAttributes)entry.Description.Tags[0]).CustomDrawer(entry);
            // "Pear" is added after the three existing elements, whose order stays as it was.
            Assert.Equal(new[] { "Kiwi", "Plum", "Apple", "Pear" }, (StringList)entry.BoxedValue);
        }
    }
}
