using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ModUtils
{
    /// <summary>
    ///     A setting that holds a list of strings, written to the config file as its items joined by ", ".
    /// </summary>
    public sealed class StringList : List<string>
    {
        /// <summary>
        /// Runs before the first list exists, so the converter is added before a default value can be
        /// bound.
        /// </summary>
        static StringList()
        {
            TomlTypeConverter.AddConverter(typeof(StringList), new TypeConverter
            {
                ConvertToString = (value, _) => string.Join(", ", (StringList)value),
                // Blank items are dropped, so "a, , b" reads as two items.
                ConvertToObject = (text, _) => new StringList(text.Split(',')
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0))
            });
        }

        public StringList(IEnumerable<string> collection) : base(collection)
        {
        }
    }
}
