/*
 * Holds one immutable set of match settings and moves it between a range-checking constructor, a
 * copy-with-changes helper, a pipe-separated text form and a hash of that text. Content lists are
 * deduplicated and sorted on entry, so the same choices serialize, and therefore hash, identically
 * whatever order they arrived in. A null list is kept apart from an empty one: Validate treats
 * null as no restriction beyond known content, and Serialize writes it as "*". Parse reads four
 * field layouts, filling fields an older layout lacks with the constructor defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BoplReborn.Core;

internal sealed class MatchRules {
    /// <summary>
    /// Throws ArgumentOutOfRangeException for a number outside its range and ArgumentException for
    /// a bad identifier list, so no instance holds invalid values; With and Parse both build
    /// through here.
    /// </summary>
    internal MatchRules(
        int wins = 0,
        int cooldown = 100,
        int gravity = 100,
        int speed = 100,
        int jump = 100,
        int size = 100,
        bool friendlyFire = true,
        bool drops = true,
        bool infinite = false,
        IEnumerable<string> abilities = null,
        IEnumerable<string> maps = null,
        IEnumerable<string> randomAbilities = null,
        int acceleration = 100,
        int braking = 100,
        int airControl = 100,
        int suddenDeathSeconds = 0,
        int mass = 100,
        int friction = 100,
        int restitution = 100,
        int pickupRate = 100
    ) {
        // A win count of 0 is allowed, and WinsReached then never returns true.
        Wins = InRange(wins, 0, 30);
        // 0 is kept as it stands; any other value must lie between 15 and 300, so 10 throws while
        // 0 and 15 pass.
        SuddenDeathSeconds = suddenDeathSeconds == 0 ? 0 : InRange(suddenDeathSeconds, 15, 300);
        Cooldown = InRange(cooldown, 25, 300);
        Gravity = InRange(gravity, 25, 200);
        Speed = InRange(speed, 50, 200);
        Acceleration = InRange(acceleration, 50, 200);
        Braking = InRange(braking, 50, 200);
        AirControl = InRange(airControl, 50, 200);
        Jump = InRange(jump, 50, 200);
        Size = InRange(size, 50, 200);
        Mass = InRange(mass, 50, 200);
        Friction = InRange(friction, 0, 200);
        Restitution = InRange(restitution, 0, 200);
        PickupRate = InRange(pickupRate, 25, 300);
        FriendlyFire = friendlyFire;
        Drops = drops;
        Infinite = infinite;
        Abilities = Freeze(abilities);
        Maps = Freeze(maps);
        RandomAbilities = Freeze(randomAbilities);
    }

    internal int Wins { get; }
    internal int SuddenDeathSeconds { get; }
    internal int Cooldown { get; }
    internal int Gravity { get; }
    internal int Speed { get; }
    internal int Acceleration { get; }
    internal int Braking { get; }
    internal int AirControl { get; }
    internal int Jump { get; }
    internal int Size { get; }
    internal int Mass { get; }
    internal int Friction { get; }
    internal int Restitution { get; }
    internal int PickupRate { get; }
    internal bool FriendlyFire { get; }
    internal bool Drops { get; }
    internal bool Infinite { get; }
    /// <summary>
    /// Layout number that Serialize writes first; Parse accepts it only when it matches the field
    /// count it sees.
    /// </summary>
    internal const int Format = 4;
    internal IReadOnlyList<string> Abilities { get; }
    internal IReadOnlyList<string> Maps { get; }
    internal IReadOnlyList<string> RandomAbilities { get; }

    /// <summary>
    /// Returns the value unchanged when min &lt;= value &lt;= max, both ends included; otherwise it
    /// throws, so callers never receive a clamped value.
    /// </summary>
    private static int InRange(int value, int min, int max) {
        if (value < min || value > max) throw new ArgumentOutOfRangeException(nameof(value));
        return value;
    }

    /// <summary>
    /// Null passes through as null; otherwise the ids are deduplicated and sorted by ordinal
    /// comparison into a read-only array.
    /// </summary>
    private static IReadOnlyList<string> Freeze(IEnumerable<string> ids) {
        if (ids == null) return null;
        var values = ids.Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToArray();
        // Rejects the whole list if more than 4096 distinct ids remain or any id is empty, longer
        // than 128 characters, or holds anything but lowercase ASCII letters, digits, '.', '_' or
        // '-'; an uppercase letter fails.
        if (values.Length > 4096 || values.Any(id =>
            string.IsNullOrEmpty(id) ||
            id.Length > 128 ||
            id.Any(c => c is not (>= 'a' and <= 'z' or >= '0' and <= '9' or '.' or '_' or '-'))
        )) throw new ArgumentException("Invalid content identifier.", nameof(ids));
        return Array.AsReadOnly(values);
    }

    /// <summary>
    /// Each null argument keeps the current value, and the result is validated again by the
    /// constructor. Because null means keep, a list cannot be reset to null this way, except the
    /// map list, which clearMaps sets to null whatever maps is given.
    /// </summary>
    internal MatchRules With(
        int? wins = null,
        int? cooldown = null,
        int? gravity = null,
        int? speed = null,
        int? jump = null,
        int? size = null,
        bool? friendlyFire = null,
        bool? drops = null,
        bool? infinite = null,
        IEnumerable<string> abilities = null,
        IEnumerable<string> maps = null,
        IEnumerable<string> randomAbilities = null,
        int? acceleration = null,
        int? braking = null,
        int? airControl = null,
        bool clearMaps = false,
        int? suddenDeathSeconds = null,
        int? mass = null,
        int? friction = null,
        int? restitution = null,
        int? pickupRate = null
    ) => new(
        wins ?? Wins,
        cooldown ?? Cooldown,
        gravity ?? Gravity,
        speed ?? Speed,
        jump ?? Jump,
        size ?? Size,
        friendlyFire ?? FriendlyFire,
        drops ?? Drops,
        infinite ?? Infinite,
        abilities ?? Abilities,
        clearMaps ? null : maps ?? Maps,
        randomAbilities ?? RandomAbilities,
        acceleration ?? Acceleration,
        braking ?? Braking,
        airControl ?? AirControl,
        suddenDeathSeconds ?? SuddenDeathSeconds,
        mass ?? Mass,
        friction ?? Friction,
        restitution ?? Restitution,
        pickupRate ?? PickupRate
    );

    /// <summary>
    /// Five presets, each Vanilla with one change; the second appends the reborn ids to the vanilla
    /// ones before Freeze sorts and deduplicates them together.
    /// </summary>
    internal static IReadOnlyList<MatchRules> BuiltIns(IEnumerable<string> vanilla, IEnumerable<string> reborn) {
        return Array.AsReadOnly(new[]{
            Vanilla.With(abilities: vanilla),
            Vanilla.With(abilities: vanilla.Concat(reborn)),
            Vanilla.With(gravity: 50),
            Vanilla.With(cooldown: 50),
            Vanilla.With(size: 150),
        });
    }

    /// <summary>
    /// Writes 21 fields: format, six numbers, three flags as 1 or 0, three encoded lists, then
    /// eight later numbers. Invariant culture keeps the digits readable by Parse, and ids cannot
    /// contain ',' or '|' because Freeze rejects them, so separators never collide.
    /// </summary>
    internal string Serialize() => string.Join("|", new[] {
        Format, Wins, Cooldown, Gravity, Speed, Jump, Size,
        FriendlyFire ? 1 : 0, Drops ? 1 : 0, Infinite ? 1 : 0,
    }.Select(number => number.ToString(System.Globalization.CultureInfo.InvariantCulture)).Concat(new[] {
        Encode(Abilities), Encode(Maps), Encode(RandomAbilities),
        Acceleration.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Braking.ToString(System.Globalization.CultureInfo.InvariantCulture),
        AirControl.ToString(System.Globalization.CultureInfo.InvariantCulture),
        SuddenDeathSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Mass.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Friction.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Restitution.ToString(System.Globalization.CultureInfo.InvariantCulture),
        PickupRate.ToString(System.Globalization.CultureInfo.InvariantCulture),
    }));

    /// <summary>
    /// The prefix and ".unity" suffix are removed ignoring case, the rest is lowercased, both slash
    /// kinds become '.', and any other character outside a-z, 0-9, '-' and '.' becomes '_';
    /// "Assets/Scenes/Levels/Ice Cave.unity" gives "vanilla.map.levels.ice_cave".
    /// </summary>
    internal static string ArenaId(string scenePath) {
        var id = scenePath.StartsWith("Assets/Scenes/", StringComparison.OrdinalIgnoreCase)
            ? scenePath["Assets/Scenes/".Length..] : scenePath;
        if (id.EndsWith(".unity", StringComparison.OrdinalIgnoreCase)) id = id[..^6];
        return "vanilla.map." + new string(id.ToLowerInvariant().Select(ch => ch is '/' or '\\' ? '.' : ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.' ? ch : '_').ToArray());
    }

    /// <summary>
    /// Null becomes "*" and an empty list an empty field, so Decode can tell the two apart.
    /// </summary>
    private static string Encode(IReadOnlyList<string> ids) => ids == null ? "*" : string.Join(",", ids);
    /// <summary>
    /// "*" gives null, an empty field gives an empty array, anything else is split on ','; the
    /// constructor's Freeze then checks each piece.
    /// </summary>
    private static IEnumerable<string> Decode(string value) => value == "*" ? null : value.Length == 0 ? Array.Empty<string>() : value.Split(',');

    /// <summary>
    /// Throws FormatException for a wrong field count, a format number that disagrees with it, or a
    /// flag above 1; int.Parse and the constructor throw for malformed or out-of-range values.
    /// </summary>
    internal static MatchRules Parse(string text) {
        var parts = text.Split('|');
        // Field count alone picks the layout: 13 fields mean 1, 16 mean 2, 17 mean 3, 21 mean 4.
        var version = parts.Length switch { 13 => 1, 16 => 2, 17 => 3, 21 => 4, _ => 0 };
        if (version == 0) throw new FormatException("Match Rules field count.");
        // NumberStyles.None accepts only plain digits, so signs and spaces make int.Parse throw
        // and negative numbers never appear.
        var numbers = parts.Take(10).Select(part => int.Parse(part, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        // Indexes 7 to 9 are the three flags; with no sign possible, only 0 and 1 pass.
        if (numbers[0] != version || numbers.Skip(7).Any(value => value > 1)) throw new FormatException("Match Rules format or flags.");
        // Gives 100 when the layout is too short to hold the field, so with 13 fields Percent(13)
        // returns 100.
        int Percent(int index) => parts.Length <= index ? 100 : int.Parse(parts[index], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
        // Sudden death seconds exist only from layout 3 on, at index 16, and are 0 before that,
        // which is why that field is not read through Percent.
        return new MatchRules(
            numbers[1], numbers[2], numbers[3], numbers[4], numbers[5], numbers[6],
            numbers[7] == 1, numbers[8] == 1, numbers[9] == 1,
            Decode(parts[10]), Decode(parts[11]), Decode(parts[12]),
            Percent(13), Percent(14), Percent(15),
            version >= 3 ? int.Parse(parts[16], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture) : 0,
            Percent(17), Percent(18), Percent(19), Percent(20)
        );
    }

    // Vanilla uses v = sqrt(2gh), so the velocity scale is the square root
    // of the height scale, rounded down to a permille step.
    internal static int JumpVelocityPermille(int heightPercent) {
        // Finds the largest integer whose square is at most heightPercent * 10000: 100 gives 1000,
        // 50 gives 707, and 200 gives 1414 because 1414² = 1999396 and 1415² = 2002225. The bound
        // 1500 lies above the largest answer.
        var scaled = InRange(heightPercent, 50, 200) * 10000;
        var lower = 0;
        var upper = 1500;
        while (lower < upper) {
            // Rounding the midpoint up keeps the range shrinking when lower takes the candidate;
            // with lower 0 and upper 1, rounding down would pick 0 forever. The long cast keeps
            // the square from overflowing.
            var candidate = (lower + upper + 1) / 2;
            if ((long)candidate * candidate <= scaled) lower = candidate;
            else upper = candidate - 1;
        }
        return lower;
    }

    internal static MatchRules Vanilla { get; } = new();
    /// <summary>
    /// With Wins 3, a count of 3 or more returns true.
    /// </summary>
    internal bool WinsReached(int wins) => Wins > 0 && wins >= Wins;
    /// <summary>
    /// Recomputed on each read from Serialize, so rule sets with equal fields and list contents
    /// give the same hash.
    /// </summary>
    internal string Hash => CanonicalData.Hash("boplreborn.rules.v2", Serialize());

    /// <summary>
    /// Returns the key of the first failed check, in the order "maps", "pool", "random",
    /// "selection", or null when all pass.
    /// </summary>
    internal string Validate(
        IEnumerable<string> knownAbilities, IEnumerable<string> knownMaps,
        IEnumerable<string> selectedAbilities, int slotCount,
        bool allowEmptyMapPool = false
    ) {
        // An empty map list fails unless allowEmptyMapPool is set; a null list skips this check
        // entirely.
        if (Maps != null && (!allowEmptyMapPool && Maps.Count == 0 || Maps.Except(knownMaps, StringComparer.Ordinal).Any()))
            return "maps";
        var known = new HashSet<string>(knownAbilities, StringComparer.Ordinal);
        // A slot count of 0 or less counts as 1, so a set pool always needs at least one ability.
        var slots = Math.Max(1, slotCount);
        // The pool needs one ability per slot and only known ids; with 3 slots a two-ability pool
        // fails.
        if (Abilities != null && (Abilities.Count < slots || !known.IsSupersetOf(Abilities)))
            return "pool";
        // Random abilities are counted against the pool when one is set, otherwise against all
        // known abilities.
        var allowed = Abilities == null ? known : new HashSet<string>(Abilities, StringComparer.Ordinal);
        if (RandomAbilities != null && (
            !known.IsSupersetOf(RandomAbilities) ||
            RandomAbilities.Count(allowed.Contains) < slots)
        ) return "random";
        // The selection is checked only when the pool is set; with a null pool any selection
        // passes.
        return Abilities != null && selectedAbilities.Any(id => !allowed.Contains(id)) ? "selection" : null;
    }
}
