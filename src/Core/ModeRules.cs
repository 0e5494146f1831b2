/*
 * Holds match-mode options that are range-checked on construction, so a bad value throws instead
 * of being clamped. With copies the options with overrides, Serialize and Parse round-trip them as
 * a pipe-separated string, and Hash combines that string with a rules hash. ChaosMask and Shuffle
 * use a caller-supplied draw function that returns an index below its argument. ModeRound is the
 * per-round clock. It counts time in fixed-point units, fires one Chaos reselection per interval
 * and one warning per cycle, and derives the staged Survival water rise from elapsed time.
 */
namespace BoplReborn.Core;

/// <summary>
/// ModeSettings indexes Ids and Russian by this order.
/// </summary>
internal enum GameMode { Classic, Reborn, Chaos, Draft, Survival, Training }

internal sealed class ModeSettings(GameMode mode = GameMode.Reborn, int interval = 15, bool allSlots = false, bool keepCooldown = true, bool warning = true,
    bool shuffleDraft = false, int pickSeconds = 20, int waterDelay = 25, int waterSpeed = 25, int waterLimit = 12, bool flood = true, bool draftBans = true,
    int bansPerPlayer = 3, int? banSeconds = null, int chaosWarningSeconds = 3, bool survivalWarning = true, int survivalWarningSeconds = 3, int chaosSlotCount = 1) {
    /// <summary>
    /// An int cast to GameMode can fall outside the enum, and this check throws for it; this
    /// includes the -1 that Parse produces for an unknown mode ID.
    /// </summary>
    internal GameMode Mode { get; } = mode is >= GameMode.Classic and <= GameMode.Training ? mode : throw new ArgumentOutOfRangeException(nameof(mode));
    internal int Interval { get; } = InRange(interval, 5, 30);
    internal bool AllSlots { get; } = allSlots;
    internal int ChaosSlotCount { get; } = InRange(chaosSlotCount, 1, 3);
    internal bool KeepCooldown { get; } = keepCooldown;
    internal bool Warning { get; } = warning;
    internal int ChaosWarningSeconds { get; } = InRange(chaosWarningSeconds, 1, 8);
    internal bool ShuffleDraft { get; } = shuffleDraft;
    internal bool DraftBans { get; } = draftBans;
    internal int BansPerPlayer { get; } = InRange(bansPerPlayer, 0, 10);
    internal int PickSeconds { get; } = InRange(pickSeconds, 5, 60);
    /// <summary>
    /// If no ban time is given, the ban time defaults to the pick time.
    /// </summary>
    internal int BanSeconds { get; } = InRange(banSeconds ?? pickSeconds, 5, 60);
    internal int WaterDelay { get; } = InRange(waterDelay, 5, 90);
    internal int WaterSpeed { get; } = InRange(waterSpeed, 5, 100);
    internal int WaterLimit { get; } = InRange(waterLimit, 2, 20);
    internal bool Flood { get; } = flood;
    internal bool SurvivalWarning { get; } = survivalWarning;
    internal int SurvivalWarningSeconds { get; } = InRange(survivalWarningSeconds, 1, 8);

    /// <summary>
    /// Both arrays must follow the GameMode order because Id and Name index them by (int)Mode.
    /// </summary>
    private static readonly string[] Ids = ["classic", "reborn", "chaos", "draft", "survival", "training"];
    private static readonly string[] Russian = ["Классика", "Reborn", "Хаос", "По очереди", "Выживание", "Тренировка"];
    internal string Id => "reborn.mode." + Ids[(int)Mode];
    internal string Name(bool russian) => russian ? Russian[(int)Mode] : Mode.ToString();
    internal ModeSettings With(GameMode? mode = null, int? interval = null, bool? allSlots = null, bool? keepCooldown = null, bool? warning = null,
        bool? shuffleDraft = null, int? pickSeconds = null, int? waterDelay = null, int? waterSpeed = null, int? waterLimit = null, bool? flood = null, bool? draftBans = null,
        int? bansPerPlayer = null, int? banSeconds = null, int? chaosWarningSeconds = null, bool? survivalWarning = null, int? survivalWarningSeconds = null, int? chaosSlotCount = null) =>
        new(mode ?? Mode, interval ?? Interval, allSlots ?? AllSlots, keepCooldown ?? KeepCooldown, warning ?? Warning, shuffleDraft ?? ShuffleDraft, pickSeconds ?? PickSeconds, waterDelay ?? WaterDelay,
            waterSpeed ?? WaterSpeed, waterLimit ?? WaterLimit, flood ?? Flood, draftBans ?? DraftBans, bansPerPlayer ?? BansPerPlayer, banSeconds ?? BanSeconds, chaosWarningSeconds ?? ChaosWarningSeconds,
            survivalWarning ?? SurvivalWarning, survivalWarningSeconds ?? SurvivalWarningSeconds, chaosSlotCount ?? ChaosSlotCount);

    internal int DraftSeconds(DraftPhase phase) => phase == DraftPhase.Bans ? BanSeconds : PickSeconds;

    internal MatchRules Apply(MatchRules rules, IEnumerable<string> vanilla) => Mode switch {
        GameMode.Classic => MatchRules.Vanilla.With(abilities: vanilla, maps: rules.Maps),
        GameMode.Training => rules.With(wins: 0, drops: false, infinite: true, clearMaps: true),
        _ => rules
    };

    /// <summary>
    /// The string has 19 fields in a fixed order, and field 6 is always written as "1".
    /// </summary>
    internal string Serialize() => string.Join("|", [Id, Interval.ToString(System.Globalization.CultureInfo.InvariantCulture), AllSlots ? "1" : "0", KeepCooldown ? "1" : "0", Warning ? "1" : "0", ShuffleDraft ? "1" : "0", "1", PickSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
        WaterDelay.ToString(System.Globalization.CultureInfo.InvariantCulture), WaterSpeed.ToString(System.Globalization.CultureInfo.InvariantCulture), WaterLimit.ToString(System.Globalization.CultureInfo.InvariantCulture), Flood ? "1" : "0",
        DraftBans ? "1" : "0", BansPerPlayer.ToString(System.Globalization.CultureInfo.InvariantCulture), BanSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ChaosWarningSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture), SurvivalWarning ? "1" : "0", SurvivalWarningSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture), ChaosSlotCount.ToString(System.Globalization.CultureInfo.InvariantCulture)]);
    internal string Hash(string rulesHash) => CanonicalData.Hash("boplreborn.mode.v3", new[] { Serialize(), rulesHash });
    internal static ModeSettings Parse(string serialized) {
        var parts = serialized.Split('|');
        // NumberStyles.None accepts digits only, so a sign, whitespace or separators make the
        // parse throw.
        int Number(int index) => int.Parse(parts[index], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
        bool Flag(int index) => InRange(Number(index), 0, 1) != 0;
        // Shorter forms get defaults. With 12 fields, bans are on with 3 per player. With fewer
        // than 18 fields, ban time equals pick time, both warnings last 3 s and the survival
        // warning is on. With fewer than 19 fields, there is one chaos slot.
        if ((parts.Length is not (12 or 14 or 18 or 19)) || !parts[0].StartsWith("reborn.mode.", StringComparison.Ordinal)) throw new FormatException("Invalid mode settings.");
        var mode = (GameMode)Array.IndexOf(Ids, parts[0]["reborn.mode.".Length..]);
        // Field 6 is only checked to be 0 or 1, and its value is not used.
        _ = Flag(6);
        return new(mode, Number(1), Flag(2), Flag(3), Flag(4), Flag(5), Number(7), Number(8), Number(9), Number(10), Flag(11), parts.Length == 12 || Flag(12), parts.Length == 12 ? 3 : Number(13),
            parts.Length >= 18 ? Number(14) : Number(7), parts.Length >= 18 ? Number(15) : 3, parts.Length < 18 || Flag(16), parts.Length >= 18 ? Number(17) : 3, parts.Length == 19 ? Number(18) : 1);
    }
    /// <summary>
    /// Picks ChaosSlotCount distinct slot bits. Each draw(remaining) indexes among the bits still
    /// set in all, and the chosen bit moves into result. For example, with 3 slots and 2 to pick,
    /// draw(3)=1 takes 0b010 and leaves 0b101, then draw(2)=1 takes 0b100, giving 0b110.
    /// </summary>
    internal int ChaosMask(int slots, Func<int, int> draw) {
        var all = (1 << slots) - 1;
        if (AllSlots || ChaosSlotCount >= slots) return all;
        var result = 0;
        for (var remaining = slots; remaining > slots - ChaosSlotCount; remaining--) {
            var pick = draw(remaining);
            for (var bit = 1; bit <= all; bit <<= 1) {
                if ((all & bit) == 0) continue;
                if (pick-- == 0) { all ^= bit; result |= bit; break; }
            }
        }
        return result;
    }
    internal static void Shuffle<T>(T[] players, Func<int, int> draw) {
        // This is a Fisher–Yates shuffle: draw(i + 1) must return a value from 0 to i.
        for (var i = players.Length - 1; i > 0; i--) {
            var j = draw(i + 1);
            (players[i], players[j]) = (players[j], players[i]);
        }
    }
    private static int InRange(int value, int min, int max) => value >= min && value <= max ? value : throw new ArgumentOutOfRangeException(nameof(value));
}

internal sealed class ModeRound {
    /// <summary>
    /// Times are fixed-point numbers with 32 fractional bits, so 1.5 s is 1.5 × 2^32.
    /// </summary>
    internal const long Second = 1L << 32;
    private long next, survivalElapsed;
    private int warnedCycle;
    private const int SurvivalStages = 5;
    private ModeSettings survivalSettings;
    private (int Stage, long Countdown, long Rise) survivalPhase;

    internal long Elapsed { get; private set; }

    /// <summary>
    /// The first Chaos selection falls at one interval. Clearing survivalSettings forces the
    /// Survival phase to be recalculated.
    /// </summary>
    internal void Reset(int interval) { Elapsed = 0; next = interval * Second; warnedCycle = 0; survivalSettings = null; }

    internal (bool Warning, bool Select) Step(long delta, ModeSettings mode) {
        if (delta <= 0) return default;
        Elapsed += delta;
        // next moves by only one interval, so a large delta yields at most one selection per Step.
        // A selection step also skips the warning check.
        if (mode.Mode == GameMode.Chaos && Elapsed >= next) { next += mode.Interval * Second; return (false, true); }
        var cycle = WarningCycle(mode);
        // A warning fires once, when the countdown first enters its window in a new cycle.
        if (WarningCountdown(mode) > 0 && cycle != warnedCycle) { warnedCycle = cycle; return (true, false); }
        return default;
    }

    internal int WarningCountdown(ModeSettings mode) {
        var (remaining, window) = mode.Mode switch {
            GameMode.Chaos when mode.Warning => (next - Elapsed, Math.Min(mode.Interval, mode.ChaosWarningSeconds)),
            GameMode.Survival when mode.SurvivalWarning && mode.Flood => (SurvivalPhase(mode).Countdown, mode.SurvivalWarningSeconds),
            _ => (0L, 0)
        };
        // The countdown rounds up to whole seconds, so 2.3 s left shows 3. For Chaos, the window
        // never exceeds the interval.
        return remaining > 0 && remaining <= window * Second ? (int)((remaining + Second - 1) / Second) : 0;
    }

    /// <summary>
    /// For Chaos, the cycle is the index of the next selection, for example interval 15 with next
    /// at 30 s gives 2.
    /// </summary>
    internal int WarningCycle(ModeSettings mode) => mode.Mode == GameMode.Survival ? SurvivalPhase(mode).Stage + 1 : (int)(next / (mode.Interval * Second));

    internal long WaterRise(ModeSettings mode) => mode.Mode == GameMode.Survival && mode.Flood ? SurvivalPhase(mode).Rise : 0;

    private (int Stage, long Countdown, long Rise) SurvivalPhase(ModeSettings mode) {
        // The cache is keyed by settings reference and Elapsed, so an equal but different
        // ModeSettings instance forces a recalculation.
        if (ReferenceEquals(survivalSettings, mode) && survivalElapsed == Elapsed) return survivalPhase;
        survivalSettings = mode;
        survivalElapsed = Elapsed;
        return survivalPhase = CalculateSurvivalPhase(mode);
    }

    /// <summary>
    /// After WaterDelay, each stage raises the water by a fifth of the limit at WaterSpeed/100
    /// units per second and then pauses for the warning time. For example, with limit 10, speed 50,
    /// pause 3 and delay 25, the rise time is 4 s. At 31 s this gives stage 1, a 1 s countdown and
    /// water at 2. At 34 s the water is at 3.
    /// </summary>
    private (int Stage, long Countdown, long Rise) CalculateSurvivalPhase(ModeSettings mode) {
        var limit = mode.WaterLimit * Second;
        var fifth = limit / SurvivalStages;
        var riseTime = (fifth * 100 + mode.WaterSpeed - 1) / mode.WaterSpeed;
        var pause = mode.SurvivalWarningSeconds * Second;
        var afterDelay = Elapsed - mode.WaterDelay * Second;
        // Before the delay ends, the countdown is the time until the first rise.
        if (afterDelay < 0) return (0, -afterDelay, 0);
        if (afterDelay < riseTime) return (0, 0, afterDelay * mode.WaterSpeed / 100);
        var stageLength = riseTime + pause;
        var sinceStage = afterDelay - riseTime;
        var stage = sinceStage / stageLength + 1;
        // After five stages the water stays at the limit and there is no further countdown.
        if (stage >= SurvivalStages) return (SurvivalStages, 0, limit);
        // A negative offset means the stage is still in its pause, and the countdown is the pause
        // time left.
        var offset = sinceStage % stageLength - pause;
        var start = stage * fifth;
        return ((int)stage, Math.Max(0, -offset), start + Math.Max(0, offset) * mode.WaterSpeed / 100);
    }
}
