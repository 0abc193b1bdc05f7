namespace ModUtils
{
    /// <summary>
    ///     Looks up texts in the game's localization under names made of a prefix and a key.
    /// </summary>
    internal sealed class L10N
    {
        internal L10N(string prefix)
        {
            Prefix = prefix;
        }

        internal string Prefix { get; }

        internal string Translate(string key)
        {
            return Translate(Prefix, key);
        }

        /// <summary>
        /// A key with no word in the game's localization, or no localization at all, comes back as it
        /// is.
        /// </summary>
        internal static string Translate(string prefix, string key)
        {
            var localization = TryGetLocalization();
            if (localization == null) return key;
            var token = "$" + GetTranslationKey(prefix, key);
            var text = localization.Localize(token);
            return text == token ? key : text;
        }

        /// <summary>
        /// The leading "@" is dropped: "@config_gui_back" under "mod_utils" gives
        /// "mod_utils_config_gui_back".
        /// </summary>
        internal static string GetTranslationKey(string prefix, string key)
        {
            return prefix + "_" + key.TrimStart('@');
        }

        internal static Localization TryGetLocalization()
        {
            return Localization.instance;
        }
    }
}
