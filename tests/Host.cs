/*
 * Shared setup and input helpers for the tests. A static constructor runs once, before Host is
 * first used. It points the config folder at a fresh temporary directory, records every log
 * message, loads the game scene and loads the five plugins in a fixed order through Chainloader.
 * The helpers find objects by path strings through Program.Find, and each simulated click or key
 * is followed by Engine.Step, so a test asserts on the state after that input. OpenSettings and
 * OpenPanel build a new Settings screen on every call, and OpenPanel also puts the plugin's
 * settings back to their defaults first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BetterPortal;
using Example;
using ModUtils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The library's registrations and its patch live for the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    [BepInPlugin("test.alpha", "alpha", "0.1.0")]
    public class AlphaPlugin : BaseUnityPlugin
    {
        void Awake() => ConfigurationGui.Register(this);
    }

    [BepInPlugin("test.beta", "Beta", "0.2.0")]
    public class BetaPlugin : BaseUnityPlugin
    {
        void Awake() => ConfigurationGui.Register(this);
    }

    // The host as the start joins it: a scene, the plugins loaded as the loader does, a player's input.
    static class Host
    {
        /// <summary>
        /// Holds every Unity log message as "type: message", in order, for the whole run; tests
        /// only search it, so entries from earlier tests stay in it.
        /// </summary>
        internal static readonly List<string> Log = new List<string>();
        internal static readonly ExamplePlugin Example;
        internal static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        static Host()
        {
            // This is set before any plugin binds a setting, and the folder name includes a new
            // GUID, so config files from an earlier run are never read back.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "modutils-tests-" + Guid.NewGuid().ToString("N"));
            Application.logMessageReceived += (message, _, type) => Log.Add(type + ": " + message);
            GameScene.Load();
            // ExamplePlugin must stay first, because Example is cast from Plugins[0] and tests use
            // the order of Plugins.
            foreach (var type in new[] { typeof(ExamplePlugin), typeof(AlphaPlugin), typeof(BetaPlugin), typeof(CustomEditorsPlugin), typeof(BetterPortalPlugin) })
                Plugins.Add(Chainloader.LoadPlugin(type));
            Example = (ExamplePlugin)Plugins[0];
            Engine.Step();
        }

        internal static GameObject Find(string path) => Program.Find(path);

        /// <summary>
        /// A path that finds nothing counts as absent in both cases: when Find returns null and
        /// when it throws ArgumentException.
        /// </summary>
        internal static bool Exists(string path)
        {
            try { return Find(path) != null; }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// The search covers the found object and its children, so a row's path gets the row's
        /// control; the first match in hierarchy order wins.
        /// </summary>
        internal static T Get<T>(string path) where T : Component => Find(path).GetComponentInChildren<T>();

        internal static string Text(string path) => Get<TMP_Text>(path).text;

        internal static void Click(string path) => Click(Find(path));

        internal static void Click(GameObject target)
        {
            Engine.Click(target);
            Engine.Step();
        }

        /// <summary>
        /// Press and release are stepped apart, so the key is seen down in one step and up in the
        /// next.
        /// </summary>
        internal static void Key(KeyCode key)
        {
            Engine.Press(key);
            Engine.Step();
            Engine.Release(key);
            Engine.Step();
        }

        /// <summary>
        /// The click comes first so the field has focus; the text is then set directly. Passing
        /// submit false skips Return, for fields that must react without a submit.
        /// </summary>
        internal static void Type(string path, string text, bool submit = true)
        {
            var field = Get<TMP_InputField>(path);
            Click(field.gameObject);
            field.text = text;
            Engine.Step();
            if (submit) Key(KeyCode.Return);
        }

        internal static Settings OpenSettings()
        {
            // DestroyImmediate takes the old screen away at once, so Settings.instance afterwards
            // can only be the newly opened one.
            if (Settings.instance) UnityEngine.Object.DestroyImmediate(Settings.instance.gameObject);
            UnifiedPopup.Pop();
            FejdStartup.instance.OnButtonSettings();
            Engine.Step();
            return Settings.instance;
        }

        // Opens a plugin's panel with every setting at its default, then as setUp leaves it.
        internal static GameObject OpenPanel(string guid = ExamplePlugin.Guid, Action setUp = null)
        {
            // Every entry of that plugin returns to its default before setUp runs; a guid that
            // matches no loaded plugin makes First throw.
            foreach (var pair in Plugins.First(x => x.Info.Metadata.GUID == guid).Config) pair.Value.BoxedValue = pair.Value.DefaultValue;
            setUp?.Invoke();
            OpenSettings();
            Click("ModUtils.ModsTab.v1.Button");
            Click("ModUtils.ModsTab.v1>List>" + guid);
            Engine.Step();
            return Find("Panels>" + guid);
        }

        /// <summary>
        /// This searches only ExamplePlugin's config; a missing section/key pair makes First throw.
        /// </summary>
        internal static ConfigEntryBase Entry(string section, string key) =>
            Example.Config.First(x => x.Key.Section == section && x.Key.Key == key).Value;

        internal static bool Interactable(string path) => Get<Selectable>(path).IsInteractable();

        /// <summary>
        /// Inactive headers are searched too. The match is on a text ending in a space plus the
        /// category, so "- Keys" and "+ Keys" both match "Keys" whether the section is open or
        /// collapsed.
        /// </summary>
        internal static GameObject SectionHeader(string category) =>
            Find("Scroll>Content").GetComponentsInChildren<Button>(true)
                .First(x => x.name == "Section" && x.GetComponentInChildren<TMP_Text>(true).text.EndsWith(" " + category)).gameObject;
    }
}
