/*
 * Runs a turn-based draft: players ban in rotation for bansPerPlayer rounds, then pick in rotation
 * for one round per slot, and then the draft is complete. One turn counter drives both phases.
 * Player, Slot and RemainingBans are derived from that counter, and Choose advances it and resets
 * it to zero when the phase changes. Block decides whether an ID may be chosen now, and
 * TimeoutChoice makes a random allowed choice for a player who ran out of time. Capture translates
 * internal player indices into seat numbers.
 */
namespace BoplReborn.Core;

internal enum DraftPhase { Bans, Picks, Complete }

/// <summary>
/// Why a tile can't be chosen; None means it can.
/// </summary>
internal enum DraftBlock { None, Unavailable, RandomDuringBans, Banned, AlreadyPicked }

internal sealed class DraftSequence {
    internal const string RandomId = "vanilla.random";
    private readonly string[] order;
    private readonly HashSet<string> pool;
    private readonly Dictionary<string, int> bans = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> picks = new(StringComparer.Ordinal);
    /// <summary>
    /// Player here is the zero-based turn position, not a seat; Capture maps it to a seat.
    /// </summary>
    private readonly List<(DraftPhase Phase, int Player, int Slot, string Ability)> actions = [];
    private readonly int participants, slots, bansPerPlayer;
    private readonly bool random;
    private int turn;

    internal DraftPhase Phase { get; private set; }
    internal int Player => turn % participants;
    /// <summary>
    /// With 3 participants, turn 7 gives player 7 % 3 = 1 in slot 7 / 3 = 2.
    /// </summary>
    internal int Slot => Phase == DraftPhase.Picks ? turn / participants : 0;
    /// <summary>
    /// This counts ban rounds left, including the current one: 2 participants, 3 bans and turn 3
    /// give 3 - 3/2 = 2.
    /// </summary>
    internal int RemainingBans => Phase != DraftPhase.Bans ? 0 : bansPerPlayer - turn / participants;

    internal DraftSequence(IEnumerable<string> abilities, int participants, int slots, int bansPerPlayer, bool random) {
        if (participants < 1 || slots < 1 || bansPerPlayer < 0) throw new ArgumentOutOfRangeException();
        // The random tile is removed, and duplicates are dropped while first-seen order is kept;
        // TimeoutChoice draws over this order.
        order = abilities.Where(id => id != RandomId).Distinct(StringComparer.Ordinal).ToArray();
        pool = new(order, StringComparer.Ordinal);
        this.participants = participants; this.slots = slots; this.bansPerPlayer = bansPerPlayer; this.random = random;
        // Each player needs a distinct ban per round and, unless random picks are allowed, a
        // distinct pick per slot. For example, 4 players with 3 bans and 2 slots need 20
        // abilities, and the long arithmetic keeps the product from overflowing.
        if (order.Length < participants * (bansPerPlayer + (random ? 0L : slots))) throw new ArgumentException("Not enough distinct Draft abilities.", nameof(abilities));
        // With zero bans the sequence starts directly in Picks.
        Phase = bansPerPlayer == 0 ? DraftPhase.Picks : DraftPhase.Bans;
    }

    internal DraftBlock Block(string id) {
        if (Phase == DraftPhase.Complete) return DraftBlock.Unavailable;
        // The random tile can never be banned, and in Picks it is allowed only when random picks
        // are enabled.
        if (id == RandomId) return Phase == DraftPhase.Bans ? DraftBlock.RandomDuringBans : random ? DraftBlock.None : DraftBlock.Unavailable;
        if (!pool.Contains(id)) return DraftBlock.Unavailable;
        if (bans.ContainsKey(id)) return DraftBlock.Banned;
        return picks.ContainsKey(id) ? DraftBlock.AlreadyPicked : DraftBlock.None;
    }
    /// <summary>
    /// Returns the player index, not the seat, of whoever banned or picked the ID, or null if
    /// neither happened.
    /// </summary>
    internal int? BlockedBy(string id) => bans.TryGetValue(id, out var player) || picks.TryGetValue(id, out player) ? player : null;

    internal Snapshot Capture(IEnumerable<int> seats, int remainingMilliseconds) {
        var orderedSeats = seats.ToArray();
        // seats[i] is the seat of player index i, so the order given here fixes the turn order
        // shown.
        if (orderedSeats.Length != participants || orderedSeats.Distinct().Count() != participants) throw new ArgumentException("Every seat must be present exactly once.", nameof(seats));
        // A complete draft reports seat -1 and zero time, and a negative remaining time is clamped
        // to zero.
        return new(Phase, Phase == DraftPhase.Complete ? -1 : orderedSeats[Player], Slot, Phase == DraftPhase.Complete ? 0 : Math.Max(0, remainingMilliseconds), orderedSeats,
        actions.Select(action => (action.Phase, orderedSeats[action.Player], action.Slot, action.Ability)).ToArray());
    }

    internal bool Choose(string id) {
        if (Block(id) != DraftBlock.None) return false;
        // During bans the recorded slot is the ban round.
        actions.Add((Phase, Player, turn / participants, id));
        // A random pick is logged in actions but never added to picks, so the random tile can be
        // chosen again and again.
        if (Phase == DraftPhase.Bans) bans.Add(id, Player);
        else if (id != RandomId) picks.Add(id, Player);
        var limit = (long)participants * (Phase == DraftPhase.Bans ? bansPerPlayer : slots);
        // With 2 players and 3 bans, the sixth ban moves to Picks and resets turn to 0.
        if (++turn == limit) { Phase = Phase == DraftPhase.Bans ? DraftPhase.Picks : DraftPhase.Complete; turn = 0; }
        return true;
    }

    internal string TimeoutChoice(Func<int, int> draw) {
        if (Phase == DraftPhase.Complete) return null;
        var available = order.Where(id => Block(id) == DraftBlock.None).ToArray();
        // draw gets a count and must return an index below it. The random tile is the fallback
        // only when no concrete ability is left and random picks are allowed; otherwise the result
        // is null.
        return available.Length > 0 ? available[draw(available.Length)] : Block(RandomId) == DraftBlock.None ? RandomId : null;
    }

    internal sealed class Snapshot(DraftPhase phase, int activeSeat, int slot, int remainingMilliseconds, int[] order, (DraftPhase Phase, int Player, int Slot, string Ability)[] actions) {
        internal DraftPhase Phase { get; } = phase;
        internal int ActiveSeat { get; } = activeSeat;
        internal int Slot { get; } = slot;
        internal int RemainingMilliseconds { get; } = remainingMilliseconds;
        internal IReadOnlyList<int> Order { get; } = Array.AsReadOnly(order);
        internal IReadOnlyList<(DraftPhase Phase, int Player, int Slot, string Ability)> Actions { get; } = Array.AsReadOnly(actions);
    }
}
