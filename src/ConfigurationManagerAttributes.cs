using System;
using BepInEx.Configuration;

namespace ModUtils
{
    /// <summary>
    ///     Tag for a setting's <see cref="ConfigDescription" /> that says how the Mods tab shows it,
    ///     following the ConfigurationManager plugin's convention. A null field keeps the default.
    /// </summary>
    public sealed class ConfigurationManagerAttributes
    {
        /// <summary>False hides the setting.</summary>
        public bool? Browsable;
        /// <summary>Shown as the section instead of the config section.</summary>
        public string Category;
        /// <summary>Shown as the name instead of the config key.</summary>
        public string DispName;
        /// <summary>Shown instead of the description.</summary>
        public string Description;
        /// <summary>Higher comes first within a section.</summary>
        public int? Order;
        public bool? ReadOnly;
        /// <summary>Shown only with the advanced switch on, or while searching.</summary>
        public bool? IsAdvanced;
        /// <summary>Draws the setting in ConfigurationManager's window.</summary>
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
