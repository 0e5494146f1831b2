/*
 * Holds the five integer tuning values of a combat ability as an immutable struct, checked when
 * constructed, with a table of defaults per kind. Id gives each kind a stable string that
 * CombatArt also trims into asset names. Hash combines that id with the five values, formatted
 * with invariant culture, so equal settings give the same hash in any locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BoplReborn.Core;

namespace BoplReborn.Abilities;

internal readonly struct CombatBalance
{
    internal int Cooldown { get; }
    internal int Duration { get; }
    internal int Strength { get; }
    internal int Limit { get; }
    internal int Contacts { get; }

    internal CombatBalance(int cooldown, int duration, int strength, int limit, int contacts)
    {
        // Cooldown must be at least 100 and the other values non-negative. Any violation throws,
        // naming the cooldown parameter whichever value failed.
        if (cooldown < 100 || duration < 0 || strength < 0 || limit < 0 || contacts < 0)
            throw new ArgumentOutOfRangeException(nameof(cooldown));
        Cooldown = cooldown;
        Duration = duration;
        Strength = strength;
        Limit = limit;
        Contacts = contacts;
    }

    /// <summary>
    /// Every listed default passes the constructor check, with cooldowns from 3,000 upward; an
    /// unlisted kind throws.
    /// </summary>
    internal static CombatBalance Default(CombatKind kind) => kind switch
    {
        CombatKind.Brake => new(3_000, 0, 0, 0, 0),
        CombatKind.Ballast => new(6_000, 3_000, 4_000, 0, 0),
        CombatKind.Hammer => new(3_500, 180, 16_000, 2_100, 0),
        CombatKind.Pinball => new(4_500, 5_000, 19_000, 23_000, 6),
        CombatKind.Rebound => new(7_000, 3_000, 600, 16_000, 0),
        CombatKind.Gyroscope => new(6_000, 4_000, 5_000, 7_000, 0),
        CombatKind.Orbit => new(7_000, 4_000, 9_000, 10_000, 0),
        CombatKind.Spring => new(5_000, 10_000, 6_500, 14_000, 0),
        CombatKind.MomentumLink => new(8_000, 8_000, 500, 12_000, 0),
        CombatKind.Slip => new(5_000, 8_000, 150, 0, 0),
        CombatKind.Kite => new(5_000, 4_000, 380, 0, 0),
        CombatKind.Porcupine => new(6_000, 2_500, 0, 0, 0),
        CombatKind.Hinge => new(6_000, 4_000, 11_000, 16_000, 0),
        CombatKind.Boomerang => new(4_000, 3_200, 17_000, 22_000, 0),
        CombatKind.TimeAnchor => new(9_000, 5_000, 0, 0, 0),
        CombatKind.Eraser => new(6_000, 0, 0, 0, 0),
        CombatKind.Compass => new(6_000, 3_000, 0, 0, 0),
        CombatKind.TimeDebt => new(12_000, 0, 0, 0, 0),
        CombatKind.Siphon => new(7_000, 5_000, 250, 0, 0),
        CombatKind.Hourglass => new(8_000, 5_000, 500, 3_400, 0),
        CombatKind.Bolas => new(5_000, 2_000, 400, 0, 0),
        CombatKind.Ink => new(4_000, 6_000, 0, 0, 0),
        CombatKind.Seal => new(7_000, 3_000, 0, 0, 0),
        CombatKind.Mirror => new(6_000, 3_000, 0, 1_850, 0),
        CombatKind.Conveyor => new(5_000, 8_000, 4_800, 1_700, 0),
        CombatKind.Sawblade => new(4_000, 3_100, 18_000, 23_000, 0),
        CombatKind.Decoy => new(6_000, 5_000, 6_200, 0, 0),
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// The domain string, the field order and the invariant formatting all feed the hash. Changing
    /// any of them changes the hash even for unchanged settings.
    /// </summary>
    internal string Hash(CombatKind kind) => CanonicalData.Hash(
        "boplreborn.combat.settings.v1",
        new List<string>
        {
            Id(kind),
            Cooldown.ToString(CultureInfo.InvariantCulture),
            Duration.ToString(CultureInfo.InvariantCulture),
            Strength.ToString(CultureInfo.InvariantCulture),
            Limit.ToString(CultureInfo.InvariantCulture),
            Contacts.ToString(CultureInfo.InvariantCulture)
        });

    /// <summary>
    /// These three kinds are the only ones for which CombatArt loads burst and mark sprites.
    /// </summary>
    internal static bool IsStatusShot(CombatKind kind) =>
        kind == CombatKind.Bolas || kind == CombatKind.Ink || kind == CombatKind.Seal;

    internal static bool UsesRecast(CombatKind kind) => kind is
        CombatKind.Rebound or CombatKind.Orbit or CombatKind.Spring or
        CombatKind.MomentumLink or CombatKind.Hinge or CombatKind.TimeAnchor or
        CombatKind.Siphon;

    /// <summary>
    /// Three kinds use underscored ids, and the rest use the lowercased enum name, so Hourglass
    /// becomes "reborn.hourglass". CombatArt strips "reborn." from these ids to find resource
    /// names, so changing an id also changes which art is loaded.
    /// </summary>
    internal static string Id(CombatKind kind) => kind switch
    {
        CombatKind.MomentumLink => "reborn.momentum_link",
        CombatKind.TimeAnchor => "reborn.time_anchor",
        CombatKind.TimeDebt => "reborn.time_debt",
        _ => "reborn." + kind.ToString().ToLowerInvariant()
    };
}
