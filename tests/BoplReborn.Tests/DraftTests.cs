/*
 * Unit tests for the draft rules with no game running. DraftSequence hands out bans, then picks,
 * in turn and blocks tiles already used. OnlineDraft replays the same draft on two peers from
 * exchanged action lists. Both refuse setups they cannot finish.
 */
using System;
using System.Linq;
using BoplReborn.Core;
using Xunit;

namespace BoplReborn.Tests;

public class DraftTests
{
    static readonly string[] Pool = Enumerable.Range(0, 10).Select(i => "vanilla.a" + i).ToArray();

    [Fact]
    public void BansThenPicksInTurn()
    {
        // The run below shows what these arguments give: two bans, one per player, then four
        // picks, two per player, with no Random tile.
        var draft = new DraftSequence(Pool, 2, 2, 1, random: false);
        Assert.Equal(DraftPhase.Bans, draft.Phase);
        Assert.Equal(DraftBlock.RandomDuringBans, draft.Block(DraftSequence.RandomId));
        Assert.True(draft.Choose("vanilla.a0"));
        Assert.Equal(DraftBlock.Banned, draft.Block("vanilla.a0"));
        // BlockedBy gives the index of the player who made the ban, here player 0.
        Assert.Equal(0, draft.BlockedBy("vanilla.a0"));
        Assert.False(draft.Choose("vanilla.a0"));
        Assert.Equal(1, draft.Player);
        Assert.True(draft.Choose("vanilla.a1"));
        Assert.Equal(DraftPhase.Picks, draft.Phase);
        Assert.Equal(DraftBlock.Unavailable, draft.Block(DraftSequence.RandomId));
        Assert.Equal(DraftBlock.Unavailable, draft.Block("vanilla.zz"));
        Assert.True(draft.Choose("vanilla.a2"));
        Assert.Equal(DraftBlock.AlreadyPicked, draft.Block("vanilla.a2"));
        Assert.True(draft.Choose("vanilla.a3"));
        Assert.Equal(1, draft.Slot);
        Assert.True(draft.Choose("vanilla.a4"));
        Assert.True(draft.Choose("vanilla.a5"));
        Assert.Equal(DraftPhase.Complete, draft.Phase);
        // Capture maps draft player indexes to the given seats, so player 0's first action belongs
        // to seat 3. A finished draft has no active seat, hence -1, and repeated seats are
        // refused.
        var snapshot = draft.Capture(new[] { 3, 1 }, 500);
        Assert.Equal(-1, snapshot.ActiveSeat);
        Assert.Equal(3, snapshot.Actions[0].Player);
        Assert.Throws<ArgumentException>(() => draft.Capture(new[] { 1, 1 }, 0));
    }

    [Fact]
    public void TimeoutDrawsFromWhatIsLeftAndTooSmallPoolsAreRefused()
    {
        var draft = new DraftSequence(Pool.Take(3), 1, 2, 2, random: true);
        // The timeout chooser gets a count and returns an index into the open tiles. Random cannot
        // be banned, so index 1 of a0..a2 is a1; once the pool is spent, Random is chosen.
        Assert.Equal("vanilla.a1", draft.TimeoutChoice(n => 1));
        draft.Choose("vanilla.a0"); draft.Choose("vanilla.a1");
        Assert.Equal("vanilla.a2", draft.TimeoutChoice(n => 0));
        draft.Choose("vanilla.a2");
        Assert.Equal(DraftSequence.RandomId, draft.TimeoutChoice(n => 0));
        // Without Random, three ids cannot cover two bans and four picks.
        Assert.Throws<ArgumentException>(() => new DraftSequence(Pool.Take(3), 2, 2, 1, random: false));
        Assert.Throws<ArgumentOutOfRangeException>(() => new DraftSequence(Pool, 0, 1, 0, false));
    }

    [Fact]
    public void OnlineDraftIsRebuiltFromThePeersActions()
    {
        var epoch = new Guid("0123456789abcdef0123456789abcdef");
        var mode = new ModeSettings(GameMode.Draft, bansPerPlayer: 1);
        var host = new OnlineDraft(new ulong[] { 7, 3 }, Pool, mode, 1, epoch);
        var peer = new OnlineDraft(new ulong[] { 3, 7 }, Pool.Reverse(), mode, 1, epoch);
        // The peers list players in different orders yet agree that 3 moves first, so turn order
        // does not follow the input order.
        Assert.Equal(3UL, host.ActivePlayer);
        Assert.False(host.Choose(7, 0, "vanilla.a0"));
        Assert.True(host.Choose(3, 0, "vanilla.a0"));
        // Choose needs both the right player and the current turn: 7 is refused out of turn, and
        // again with the stale turn 0.
        Assert.False(host.Choose(7, 0, "vanilla.a1"));
        Assert.True(host.Choose(7, 1, "vanilla.a1"));
        host.Timeout();
        Assert.Equal(3, host.Turn);
        Assert.True(peer.ReceiveActions(host.EncodeActions()));
        Assert.False(peer.ReceiveActions("vanilla.a9"));
        // A list that does not replay this draft is refused, and so is one that adds a choice of
        // the already banned a0.
        Assert.False(peer.ReceiveActions(host.EncodeActions() + "|vanilla.a0"));
        var last = peer.Tiles.First(id => id != DraftSequence.RandomId && peer.Block(id) == DraftBlock.None);
        Assert.True(peer.Choose(7, 3, last));
        Assert.True(host.ReceiveActions(peer.EncodeActions()));
        Assert.Equal(DraftPhase.Complete, host.Phase);
        Assert.Equal(last, host.Pick(7, 0));
        Assert.Equal(peer.Pick(3, 0), host.Pick(3, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new OnlineDraft(new ulong[] { 1 }, Pool, mode, 1, epoch));
    }
}
