using System.Collections.Generic;

namespace BoplReborn.Cosmetics;

/// <summary>
/// The personal colours of the match being played, by player number. Begin and BeginOnline read
/// the sequences they are given at once, so later changes to the lobby do not reach the match.
/// </summary>
internal sealed class LocalCosmeticSession
{
    readonly Dictionary<int, (uint Color, int? Source)> choices = new();

    internal bool Active { get; private set; }

    /// <summary>
    /// players pairs each player number with its lobby seat; the seat's saved colour id becomes the
    /// player's choice. Classic preferences start a session with no personal colours.
    /// </summary>
    internal void Begin(IEnumerable<(int Player, int Seat)> players, CosmeticPreferences preferences)
    {
        Clear();
        foreach (var (player, seat) in players)
            if (!preferences.Classic && seat >= 0 && seat < preferences.Personal.Length)
                Add(player, preferences.Personal[seat]);
        Active = true;
    }

    /// <summary>
    /// Online, only presets count: they are the only ids that reach every peer, so each machine
    /// paints the same players the same way. An empty id means no choice.
    /// </summary>
    internal void BeginOnline(IEnumerable<(int Id, string ColorId)> players)
    {
        Clear();
        foreach (var (player, id) in players)
            if (OnlineColorToken.TryPreset(id, out _))
                Add(player, id);
        Active = true;
    }

    void Add(int player, string id)
    {
        // A vanilla id keeps its slot as the source, so the game's own material for that slot is
        // copied; presets and custom colours carry only their RGB.
        if (Palette.TryVanillaIndex(id, out int slot))
            choices[player] = (Palette.Vanilla[slot], slot);
        else if (Palette.TryResolve(id, out uint color))
            choices[player] = (color, null);
    }

    /// <summary>
    /// skipVanilla leaves out choices backed by a vanilla slot, skipRgb presets and custom colours.
    /// </summary>
    internal bool TryChoice(int player, bool skipVanilla, bool skipRgb, out (uint Color, int? Source) choice) =>
        choices.TryGetValue(player, out choice) && !(skipVanilla && choice.Source != null) && !(skipRgb && choice.Source == null);

    internal void Clear()
    {
        choices.Clear();
        Active = false;
    }
}
