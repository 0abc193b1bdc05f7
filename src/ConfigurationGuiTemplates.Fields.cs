using HarmonyLib;

namespace ModUtils;

internal sealed partial class ConfigurationGuiTemplates
{
    // Value of an instance field by name, private ones included; null when the source is null, the
    // field is missing or it does not hold a T
    private static T GetField<T>(object source, string fieldName) where T : class
    {
        return source == null ? null : AccessTools.Field(source.GetType(), fieldName)?.GetValue(source) as T;
    }
}
