using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ModUtils;

// Pending, not yet applied edits, for one plugin's configuration
// This also determines whether a plugin has unsaved changes
internal sealed class ConfigurationGuiPendingValues
{
    private readonly Dictionary<ConfigEntryBase, object> _values = new Dictionary<ConfigEntryBase, object>();
    internal Action Changed;

    internal ConfigurationGuiPendingValues(string pluginName)
    {
        PluginName = pluginName;
    }

    internal string PluginName { get; }
    internal bool HasPending => _values.Count > 0;

    // What the control should show for a setting: the pending value, or the saved one
    internal object Get(ConfigEntryBase entry)
    {
        return _values.TryGetValue(entry, out object value) ? value : entry.BoxedValue;
    }

    internal void Stage(ConfigEntryBase entry, object value)
    {
        // Keep the value within the setting's acceptable values
        AcceptableValueBase range = entry.Description?.AcceptableValues;
        // Clamping comes first, so a value clamped back to the saved one also counts as unchanged.
        if (range is not null) value = range.Clamp(value);
        // Staging the saved value removes the entry, so editing a setting back to its saved value
        // clears HasPending.
        if (IsSame(entry, entry.BoxedValue, value))
            _values.Remove(entry);
        else
            _values[entry] = value;
        Changed?.Invoke();
    }

    // Write the pending values to their settings
    internal void Apply()
    {
        // Iterate over a copy because applied entries are removed from the dictionary inside the
        // loop.
        foreach (KeyValuePair<ConfigEntryBase, object> pair in _values.ToList())
        {
            try
            {
                pair.Key.BoxedValue = pair.Value;
                _values.Remove(pair.Key);
            }
            catch (Exception exception)
            {
                // One setting the plugin rejects should not stick the others
                ConfigDefinition definition = pair.Key.Definition;
                Debug.LogError($"[ModUtils] Failed to set [{definition.Section}:{definition.Key}] of {PluginName}: {exception}");
                // If the setting holds the staged value despite the exception, nothing is left
                // pending. Otherwise the edit stays staged for another apply.
                if (IsSame(pair.Key, pair.Key.BoxedValue, pair.Value)) _values.Remove(pair.Key);
            }
        }
        // Changed fires once after the whole batch, not once per setting.
        Changed?.Invoke();
    }

    // Revert changes made to the menu
    internal void Discard()
    {
        _values.Clear();
        Changed?.Invoke();
    }

    // Compare by the form written to the config file, so values it can't tell apart count as the same
    private static bool IsSame(ConfigEntryBase entry, object a, object b)
    {
        Type type = entry.SettingType;
        if (TomlTypeConverter.CanConvert(type))
        {
            try
            {
                // Ordinal comparison, so text differing only in case counts as a change.
                return string.Equals(
                    TomlTypeConverter.ConvertToString(a, type),
                    TomlTypeConverter.ConvertToString(b, type),
                    StringComparison.Ordinal);
            }
            catch (Exception)
            {
                // Fall back to plain equality
            }
        }
        return Equals(a, b);
    }
}
