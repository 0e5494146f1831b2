/*
 * Runs a turn-based ban and pick draft that peers can replay identically from shared inputs.
 * Players are sorted, the pool deduplicated and sorted, and the seed taken from the epoch Guid, so
 * each peer derives the same order and timeout choices. Accepted choices go into a log that
 * EncodeActions sends, ReceiveActions merges and Pick reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BoplReborn.Core;

internal sealed class OnlineDraft {
    readonly string[] pool;
    readonly ulong[] players;
    readonly int slots;
    readonly int bans;
    DraftSequence sequence;
    readonly uint seed;
    readonly List<string> actions = new();

    internal OnlineDraft(IEnumerable<ulong> members, IEnumerable<string> abilities, ModeSettings mode, int slots, Guid epoch) {
        players = members.OrderBy(id => id).ToArray();
        if (players.Length < 2 || players.Length > 16) throw new ArgumentOutOfRangeException(nameof(members));
        pool = abilities.Where(id => id != DraftSequence.RandomId).Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToArray();
        this.slots = slots;
        // Caps bans so all of them leave at least one ability: 10 abilities and 3 players give (10
        // - 1) / 3 = 3.
        bans = mode.DraftBans ? Math.Min(mode.BansPerPlayer, Math.Max(0, pool.Length - 1) / players.Length) : 0;
        var bytes = epoch.ToByteArray();
        // The seed is the Guid's first four bytes read little-endian.
        seed = bytes[0] | (uint)bytes[1] << 8 | (uint)bytes[2] << 16 | (uint)bytes[3] << 24;
        var shuffle = seed;
        if (mode.ShuffleDraft) ModeSettings.Shuffle(players, length => Draw(ref shuffle, length));
        sequence = NewSequence();
    }

    internal DraftPhase Phase => sequence.Phase;
    internal ulong ActivePlayer => Phase == DraftPhase.Complete ? 0UL : players[sequence.Player];
    internal int Turn => actions.Count;
    internal int Slot => sequence.Slot;
    internal int RemainingBans => sequence.RemainingBans;
    internal IEnumerable<string> Tiles => pool.Append(DraftSequence.RandomId);
    internal DraftBlock Block(string id) => sequence.Block(id);

    internal bool Choose(ulong player, int turn, string id) {
        if (player == 0 || player != ActivePlayer || turn != Turn || !sequence.Choose(id)) return false;
        actions.Add(id);
        return true;
    }

    internal void Timeout() {
        // Depends only on seed and turn, so peers timing out the same turn choose the same id.
        var random = seed ^ unchecked((uint)((Turn + 1) * unchecked((int)0x9e3779b1)));
        var id = sequence.TimeoutChoice(length => Draw(ref random, length));
        if (id != null) Choose(ActivePlayer, Turn, id);
    }

    internal string EncodeActions() => string.Join("|", actions);
    internal bool ReceiveActions(string value) {
        var received = value.Length == 0 ? Array.Empty<string>() : value.Split('|');
        // The received log must extend the local one; it is replayed on a fresh sequence and
        // adopted only if every choice is accepted, so a bad log changes nothing.
        if (received.Length < actions.Count || received.Length > (bans + slots) * players.Length) return false;
        if (!actions.SequenceEqual(received.Take(actions.Count), StringComparer.Ordinal)) return false;
        if (received.Length == actions.Count) return true;
        var replay = NewSequence();
        foreach (var id in received) if (!replay.Choose(id)) return false;
        sequence = replay;
        actions.AddRange(received.Skip(actions.Count));
        return true;
    }

    internal string Pick(ulong player, int slot) {
        if (Phase != DraftPhase.Complete || slot < 0 || slot >= slots) throw new InvalidOperationException();
        var participant = Array.IndexOf(players, player);
        if (participant < 0) throw new ArgumentOutOfRangeException(nameof(player));
        // Reads the log as rounds of one action per player in players order, ban rounds first: 2
        // bans, 4 players, slot 1, third player gives (2 + 1) * 4 + 2 = 14.
        return actions[(bans + slot) * players.Length + participant];
    }

    private DraftSequence NewSequence() => new(pool, players.Length, slots, bans, true);

    /// <summary>
    /// One linear congruential step, then the new state modulo length is the drawn index.
    /// </summary>
    private static int Draw(ref uint state, int length) {
        state = unchecked(state * 1_664_525 + 1_013_904_223);
        return (int)(state % (uint)length);
    }
}
