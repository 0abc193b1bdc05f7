/*
 * Binds one plugin's settings in Awake: booleans, ranged numbers, strings, a shortcut, a key,
 * enums, flags, string lists and a colour, with display options attached through
 * ConfigurationManagerAttributes. It then gives ConfigurationGui a custom editor and the plugin
 * itself. The editor is registered with a test on the setting's type and acceptable values, so
 * only string settings limited by an AcceptableValueList<string> (here Difficulty) pass it.
 * ChoiceEditor builds its row of buttons once in Build, each button committing its own value, and
 * Refresh relabels them so the current value is bracketed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BepInEx;
using BepInEx.Configuration;
using ModUtils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public enum Mode
    {
        Walk,
        [Description("Run fast")] Run,
        Sneak
    }

    /// <summary>
    /// Each member is a separate bit, so members combine; the default Map | Clock below is 1 + 4 =
    /// 5, and None, being zero, means no bit is set.
    /// </summary>
    [Flags]
    public enum Features
    {
        None = 0,
        Map = 1,
        Compass = 2,
        Clock = 4
    }

    // A plugin with a setting of every kind the Mods tab edits, and one editor of its own.
    [BepInPlugin(Guid, "Example Mod", "1.2.3")]
    public class ExamplePlugin : BaseUnityPlugin
    {
        public const string Guid = "example.modutils";

        /// <summary>
        /// These are the choices offered by the MultiSelect drawer on the Fruits setting; the
        /// setting itself stores the picked ones as a StringList that starts with Apple only.
        /// </summary>
        static readonly string[] Fruits = { "Apple", "Pear", "Plum", "Cherry" };

        private void Awake()
        {
            Config.Bind("General", "Enabled", true, "Turns the mod on.");
            // The range bounds the stored value, so setting Count to 12 leaves 10 and setting it
            // to -1 leaves 0.
            Config.Bind("General", "Count", 3, new ConfigDescription("How many.", new AcceptableValueRange<int>(0, 10)));
            Config.Bind("General", "Speed", 1.5f, new ConfigDescription("How fast.", new AcceptableValueRange<float>(0f, 2f),
                new ConfigurationManagerAttributes { DispName = "Walk speed" }));
            Config.Bind("General", "Seed", 42, new ConfigDescription("Random seed.", null,
                new ConfigurationManagerAttributes { IsAdvanced = true }));
            Config.Bind("General", "Scale", 1.25f, new ConfigDescription("Size of the marker.", null,
                new ConfigurationManagerAttributes { Category = "Display" }));
            Config.Bind("General", "Greeting", "Hello", new ConfigDescription(
                "The text shown when you enter a world. It is shown at the top of the screen for a few seconds and " +
                "can hold any text you like, including the name of the world and of the player, so a long greeting " +
                "needs more than the three lines of the description area.", null,
                new ConfigurationManagerAttributes { Order = 10 }));
            Config.Bind("General", "Tint", "#ff8800", "Colour code of the marker.");
            Config.Bind("Keys", "Toggle key", new KeyboardShortcut(KeyCode.F5, KeyCode.LeftShift), "Shows or hides the marker.");
            Config.Bind("Keys", "Jump key", KeyCode.Space, "Jumps.");
            Config.Bind("Lists", "Mode", Mode.Walk, "How to move.");
            Config.Bind("Lists", "Features", Features.Map | Features.Clock, "What the HUD shows.");
            Config.Bind("Lists", "Names", new StringList(new[] { "Ann", "Bob" }), "Names to greet.");
            Config.Bind("Lists", "Fruits", new StringList(new[] { "Apple" }), new ConfigDescription("Fruits to pick.", null,
                new ConfigurationManagerAttributes { CustomDrawer = ConfigurationCustomDrawer.MultiSelect(() => Fruits, x => x.ToUpperInvariant()) }));
            Config.Bind("Lists", "Highlight", new Color(1f, 0.5f, 0f, 1f), "Colour of the highlight.");
            Config.Bind("Lists", "Server", "localhost", new ConfigDescription("Set by the server.", null,
                new ConfigurationManagerAttributes { ReadOnly = true }));
            Config.Bind("Lists", "Internal", 7, new ConfigDescription("Not for players.", null,
                new ConfigurationManagerAttributes { Browsable = false }));
            Config.Bind("Lists", "Difficulty", "Normal", new ConfigDescription("How hard.",
                new AcceptableValueList<string>("Easy", "Normal", "Hard")));

            // The test sees the setting's type and its acceptable values: Difficulty passes, while
            // Server (a string with no list) and Mode (an enum) do not.
            ConfigurationGui.RegisterEditor(
                (type, acceptableValues) => type == typeof(string) && acceptableValues is AcceptableValueList<string>,
                () => new ChoiceEditor());
            ConfigurationGui.Register(this);
        }
    }

    // One button per allowed value; the current one is shown in brackets.
    public sealed class ChoiceEditor : ConfigurationGuiCustomEditor
    {
        readonly List<KeyValuePair<string, Button>> _buttons = new List<KeyValuePair<string, Button>>();

        protected override float Build(RectTransform slot, ConfigurationGuiWidgets widgets)
        {
            var row = widgets.CreateRow(slot);
            // The cast holds only because the test registered in ExamplePlugin admits no other
            // kind of acceptable values; there is one button per value, in the list's order (Easy,
            // Normal, Hard).
            foreach (var value in ((AcceptableValueList<string>)Entry.Description.AcceptableValues).AcceptableValues)
                _buttons.Add(new KeyValuePair<string, Button>(value, widgets.CreateButton(row, value, () => Commit(value))));
            // Labels are set at once, so the current value is bracketed before anything changes.
            Refresh();
            return widgets.ControlHeight;
        }

        protected override void Refresh()
        {
            foreach (var pair in _buttons)
                pair.Value.GetComponentInChildren<TMP_Text>(true).text = Equals(pair.Key, Value) ? "[" + pair.Key + "]" : pair.Key;
        }
    }
}
