using System;
using System.Linq;

namespace BoplReborn.Cosmetics;

/// <summary>
/// The saved cosmetic choices: one colour id per lobby seat ("vanilla.N", a preset id or
/// "custom.rrggbb"; null keeps the game's own colour) and the swatch each of the four teams shows.
/// </summary>
internal sealed class CosmeticPreferences
{
    public string[] Personal = new string[4];
    public int[] TeamSwatches = { 0, 1, 2, 3 };
    // Classic shows and publishes no personal colour.
    public bool Classic;
    public bool Accessible;

    public void RemoveCustomColors()
    {
        for (int seat = 0; seat < Personal.Length; seat++)
            if (Personal[seat]?.StartsWith("custom.", StringComparison.Ordinal) == true)
                Personal[seat] = null;
    }

    // The arrays are copied, so a copy can be edited and saved while this one stays in use.
    internal CosmeticPreferences Copy() => new()
    {
        Personal = Personal.ToArray(),
        TeamSwatches = TeamSwatches.ToArray(),
        Classic = Classic,
        Accessible = Accessible,
    };
}
