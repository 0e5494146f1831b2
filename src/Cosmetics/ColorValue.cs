/*
 * Formats and parses six-digit hex colors and decides whether a color is bright enough to accept.
 */
using System;
using System.Globalization;
namespace BoplReborn.Cosmetics
{
internal static partial class ColorValue
{
    internal static string Hex(uint value) => "#" + value.ToString("X6", CultureInfo.InvariantCulture);
    internal static bool Visible(uint value)
    {
        if (value > 0xFFFFFF) return false;
        uint r = (value >> 16) & 255, g = (value >> 8) & 255, b = value & 255;
        // The weights sum to 10000, so the second test asks for a weighted channel mean of at
        // least 32. Pure blue 0x0000FF has a maximum channel of 255 but scores only 184110, so it
        // fails.
        return Math.Max(r, Math.Max(g, b)) >= 76 && 2126 * r + 7152 * g + 722 * b >= 320000;
    }
    internal static bool TryHex(string text, out uint value)
    {
        value = 0;
        if (text == null) return false;
        string digits = text.Trim().TrimStartOneHash();
        return digits.Length == 6 && uint.TryParse(digits, NumberStyles.AllowHexSpecifier,
            CultureInfo.InvariantCulture, out value) && Visible(value);
    }
    private static string TrimStartOneHash(this string text) =>
        text.StartsWith("#", StringComparison.Ordinal) ? text.Substring(1) : text;
}
}
