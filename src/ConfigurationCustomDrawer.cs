using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ModUtils
{
    /// <summary>
    ///     Custom drawers for settings, and the texts they and the Mods tab show.
    /// </summary>
    public static class ConfigurationCustomDrawer
    {
        /// <summary>
        ///     Tells whether an editor or drawer is meant for a setting.
        /// </summary>
        public delegate bool IsMatchConfig(Type settingType, AcceptableValueBase acceptableValues);

        /// <summary>
        /// Texts per language, then per key. English is the fallback for a key another language
        /// lacks.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> DefaultTranslations =
            new Dictionary<string, Dictionary<string, string>>();

        static bool _translationsAdded;

        public static void RegisterDefaultDrawerTranslation(string language, string key, string text)
        {
            if (!DefaultTranslations.TryGetValue(language, out var words))
                DefaultTranslations[language] = words = new Dictionary<string, string>();
            words[key] = text;
        }

        /// <summary>
        /// Adds the texts once, as soon as the game has a localization.
        /// </summary>
        public static void EnsureDefaultTranslations()
        {
            if (!_translationsAdded) _translationsAdded = AddDefaultTranslations();
        }

        /// <summary>
        /// Adds the texts again, so they follow a change of the game's language.
        /// </summary>
        public static void RefreshDefaultTranslations()
        {
            _translationsAdded = AddDefaultTranslations();
        }

        static bool AddDefaultTranslations()
        {
            var localization = L10N.TryGetLocalization();
            if (localization == null) return false;

            // English goes in first, so the selected language's texts replace it where they exist.
            foreach (var language in new[] { "English", localization.GetSelectedLanguage() })
                if (DefaultTranslations.TryGetValue(language, out var words))
                    foreach (var pair in words)
                        localization.AddWord(L10N.GetTranslationKey(ConfigurationGui.L10NPrefix, pair.Key), pair.Value);
            return true;
        }

        /// <summary>
        ///     A drawer for a setting holding a collection of elements (such as <see cref="StringList" />)
        ///     that shows one checkbox per element. Put it into
        ///     <see cref="ConfigurationManagerAttributes.CustomDrawer" />; the Mods tab shows it as a
        ///     checklist.
        /// </summary>
        /// <paramref name="allElementSupplier">supplies every element that can be picked</paramref>
        /// <paramref name="labelGenerator">gives an element's label</paramref>
        public static Action<ConfigEntryBase> MultiSelect<T>(
            Func<IEnumerable<T>> allElementSupplier,
            Func<T, string> labelGenerator)
        {
            return new MultiSelectDrawer<T>(allElementSupplier, labelGenerator).Draw;
        }

        public static bool IsMultiSelect(Action<ConfigEntryBase> drawer)
        {
            return drawer?.Target is IMultiSelectDrawer;
        }

        /// <summary>
        /// Gives back what MultiSelect was called with; false for any other drawer, or one made for
        /// another element type.
        /// </summary>
        public static bool TryGetMultiSelectSource<T>(
            Action<ConfigEntryBase> drawer,
            out Func<IEnumerable<T>> allElementSupplier,
            out Func<T, string> labelGenerator)
        {
            var source = drawer?.Target as MultiSelectDrawer<T>;
            allElementSupplier = source?.AllElementSupplier;
            labelGenerator = source?.LabelGenerator;
            return source != null;
        }

        interface IMultiSelectDrawer
        {
        }

        sealed class MultiSelectDrawer<T> : IMultiSelectDrawer
        {
            internal MultiSelectDrawer(Func<IEnumerable<T>> allElementSupplier, Func<T, string> labelGenerator)
            {
                AllElementSupplier = allElementSupplier;
                LabelGenerator = labelGenerator;
            }

            internal Func<IEnumerable<T>> AllElementSupplier { get; }
            internal Func<T, string> LabelGenerator { get; }

            /// <summary>
            /// Called by ConfigurationManager inside its window. A changed selection sets the entry to
            /// a new collection of its own type.
            /// </summary>
            internal void Draw(ConfigEntryBase entry)
            {
                var selected = ((IEnumerable<T>)entry.BoxedValue).ToList();
                var changed = false;
                foreach (var element in AllElementSupplier())
                {
                    var isOn = selected.Contains(element);
                    if (GUILayout.Toggle(isOn, LabelGenerator(element) ?? element?.ToString()) == isOn) continue;
                    if (isOn) selected.Remove(element);
                    else selected.Add(element);
                    changed = true;
                }

                if (changed) entry.BoxedValue = Activator.CreateInstance(entry.SettingType, selected);
            }
        }
    }
}
