using BepInEx.Configuration;

namespace ModUtils
{
    /// <summary>
    ///     Binds settings whose category, name and description are translated texts.
    /// </summary>
    internal sealed class Configuration
    {
        readonly ConfigFile _config;
        readonly L10N _l10n;

        internal Configuration(ConfigFile config, L10N l10n)
        {
            _config = config;
            _l10n = l10n;
        }

        /// <summary>
        /// The texts are looked up under @config_{section}_section, @config_{section}_{key}_name and
        /// @config_{section}_{key}_description. Category and name go into the attributes tag unless
        /// the caller set them; the description goes into the entry's description.
        /// </summary>
        internal ConfigEntry<T> Bind<T>(string section, string key, T defaultValue,
            AcceptableValueBase acceptableValues, ConfigurationManagerAttributes attributes)
        {
            attributes ??= new ConfigurationManagerAttributes();
            attributes.Category ??= _l10n.Translate($"@config_{section}_section");
            attributes.DispName ??= _l10n.Translate($"@config_{section}_{key}_name");
            var description = _l10n.Translate($"@config_{section}_{key}_description");
            return _config.Bind(section, key, defaultValue,
                new ConfigDescription(description, acceptableValues, attributes));
        }
    }
}
