/*
 * Represents one synchronized setting as a key, a type tag and a culture-invariant text value,
 * built only through the typed factories.
 */
using System;

namespace BoplReborn.Core
{
    internal sealed class SyncSetting
    {
        internal string Key { get; }
        internal string Type { get; }
        internal string Value { get; }
        private SyncSetting(string key, string type, string value)
        {
            CanonicalData.ValidateKey(key);
            Key = key;
            Type = type;
            Value = value;
        }
        internal static SyncSetting Boolean(string key, bool value)
        {
            // Booleans become "1" or "0", so the text stays stable for hashing.
            return new SyncSetting(key, "bool", value ? "1" : "0");
        }
        internal static SyncSetting Integer(string key, int value, int minimum, int maximum)
        {
            // An inverted range such as minimum 5 and maximum 2 throws whatever the value is.
            if (minimum > maximum || value < minimum || value > maximum)
                throw new ArgumentOutOfRangeException("value");
            return new SyncSetting(key, "int32",
                value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
