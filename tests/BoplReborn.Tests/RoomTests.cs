/*
 * Exercises OnlineRoomRules, the lobby state for an online room, where a room is set with an id,
 * an owner, an epoch Guid and a member list. Messages travel as envelopes tied to the epoch and
 * are read only from members. The owner publishes a Snapshot of mode and match rules, and every
 * other member acknowledges its Acknowledgement string. Only then may the owner offer a
 * StartCommit, which ConsumeStart hands out once before the room freezes. Snapshot and StartCommit
 * round-trip through Encode and Decode, which return null on text they refuse.
 */
using System;
using BoplReborn.Core;
using Xunit;

namespace BoplReborn.Tests;

public class RoomTests
{
    /// <summary>
    /// Two member ids; any other id, such as 99 below, stands for a sender outside the room.
    /// </summary>
    const ulong Owner = 10, Peer = 20;
    static readonly ModeSettings Classic = new(GameMode.Classic);

    /// <summary>
    /// Builds a fresh two-member room with Owner as owner, and hands out the epoch so a test can
    /// set the same room again later.
    /// </summary>
    static OnlineRoomRules Room(out Guid epoch)
    {
        var room = new OnlineRoomRules();
        epoch = Guid.NewGuid();
        room.SetRoom(1, Owner, epoch, new[] { Owner, Peer });
        return room;
    }

    [Fact]
    public void EnvelopesAreReadOnlyFromMembersOfTheSameEpoch()
    {
        var room = Room(out _);
        var message = room.Envelope('R', "payload");
        Assert.True(room.ReadEnvelope(Peer, message, out var kind, out var payload));
        Assert.Equal(('R', "payload"), (kind, payload));
        // A non-member is refused even with a valid envelope. So is a message built the same way
        // under a new Guid, and so is text too short to hold the prefix.
        Assert.False(room.ReadEnvelope(99, message, out _, out _));
        Assert.False(room.ReadEnvelope(Peer, Guid.NewGuid().ToString("N") + "\nRpayload", out _, out _));
        Assert.False(room.ReadEnvelope(Peer, "short", out _, out _));
    }

    [Fact]
    public void SnapshotsEncodeExactlyAndRefuseTraining()
    {
        var snapshot = new OnlineRoomRules.Snapshot(3, Classic, MatchRules.Vanilla.With(wins: 4));
        // The acknowledgement begins with the snapshot's revision and a colon, here 3.
        Assert.StartsWith("3:", snapshot.Acknowledgement);
        var decoded = OnlineRoomRules.Snapshot.Decode(snapshot.Encode());
        Assert.Equal(snapshot.Hash, decoded!.Hash);
        // Decode returns null rather than throwing: for one extra leading character, for a
        // Training snapshot, and for a run of 16001 characters.
        Assert.Null(OnlineRoomRules.Snapshot.Decode("0" + snapshot.Encode()));
        Assert.Null(OnlineRoomRules.Snapshot.Decode(new OnlineRoomRules.Snapshot(1, new ModeSettings(GameMode.Training), MatchRules.Vanilla).Encode()));
        Assert.Null(OnlineRoomRules.Snapshot.Decode(new string('x', 16001)));
    }

    [Fact]
    public void OnlyTheOwnerPublishesAndEveryMemberMustAcknowledgeBeforeTheStart()
    {
        var room = Room(out var epoch);
        // Only the owner may publish, and a second publish of the same mode and rules is refused.
        Assert.False(room.Publish(Peer, Classic, MatchRules.Vanilla));
        Assert.True(room.Publish(Owner, Classic, MatchRules.Vanilla));
        Assert.False(room.Publish(Owner, Classic, MatchRules.Vanilla));
        var ack = room.Current!.Acknowledgement;
        var colors = new[] { "cosmetics.coral-pop", "cosmetics.tangerine" };
        var commit = new OnlineRoomRules.StartCommit(ack, new string('a', 64), colors, "vanilla.map.one");
        // The start is refused while Peer has not acknowledged. The owner needs no acknowledgement
        // of its own, since Peer's alone makes AllAcknowledged true.
        Assert.False(room.OfferStart(Owner, Owner, commit));
        Assert.False(room.Acknowledge(Peer, "1:wrong"));
        Assert.True(room.Acknowledge(Peer, ack));
        Assert.False(room.Acknowledge(Peer, ack));
        Assert.True(room.AllAcknowledged);
        // A commit with a single colour and no arena is refused even after every member has
        // acknowledged.
        Assert.False(room.OfferStart(Owner, Owner, new OnlineRoomRules.StartCommit(ack, new string('a', 64), colors.AsSpan(0, 1).ToArray())));
        Assert.True(room.OfferStart(Owner, Owner, commit));
        // An offered start locks the rules: no new publish is taken until ReturnToLobby.
        Assert.False(room.Publish(Owner, Classic, MatchRules.Vanilla.With(wins: 2)));
        // ConsumeStart needs the commit's hash and a member list without duplicates, in any order.
        // It returns the offered instance once and null after that.
        Assert.Null(room.ConsumeStart(Owner, new string('b', 64), new[] { Owner, Peer }));
        Assert.Null(room.ConsumeStart(Owner, new string('a', 64), new[] { Owner, Owner }));
        var consumed = room.ConsumeStart(Owner, new string('a', 64), new[] { Peer, Owner });
        Assert.Same(commit, consumed);
        Assert.Null(room.ConsumeStart(Owner, new string('a', 64), new[] { Peer, Owner }));
        Assert.NotNull(room.Frozen);
        room.ReturnToLobby();
        Assert.True(room.Publish(Owner, Classic, MatchRules.Vanilla.With(wins: 2)));
        // Setting the room again with the same epoch but a third member drops the published
        // snapshot.
        room.SetRoom(1, Owner, epoch, new[] { Owner, Peer, 30UL });
        Assert.Null(room.Current);
    }

    [Fact]
    public void OtherModesNeedTheExperimentAndPeersOnlyTakeNewerRevisions()
    {
        Assert.True(OnlineRoomRules.Supports(GameMode.Classic, false));
        Assert.False(OnlineRoomRules.Supports(GameMode.Chaos, false));
        Assert.True(OnlineRoomRules.Supports(GameMode.Chaos, true));
        Assert.False(OnlineRoomRules.Supports(GameMode.Training, true));
        var room = Room(out _);
        Assert.True(room.Receive(Owner, new OnlineRoomRules.Snapshot(2, Classic, MatchRules.Vanilla)));
        Assert.False(room.Receive(Owner, new OnlineRoomRules.Snapshot(2, Classic, MatchRules.Vanilla)));
        Assert.False(room.Receive(Peer, new OnlineRoomRules.Snapshot(3, Classic, MatchRules.Vanilla)));
        // A newer revision needs the members' acknowledgements again.
        Assert.True(room.Acknowledge(Peer, room.Current!.Acknowledgement));
        Assert.True(room.Receive(Owner, new OnlineRoomRules.Snapshot(3, Classic, MatchRules.Vanilla.With(wins: 2))));
        Assert.False(room.AllAcknowledged);
        Assert.True(room.Acknowledge(Peer, room.Current!.Acknowledgement));
        Assert.True(room.AllAcknowledged);
        Assert.True(OnlineRoomRules.CanEditLobby(1, Owner, Owner));
        Assert.False(OnlineRoomRules.CanEditLobby(1, Owner, Peer));
    }

    [Fact]
    public void StartCommitsDecodeOnlyCanonicalPresetColours()
    {
        var commit = new OnlineRoomRules.StartCommit("1:" + new string('c', 64), new string('a', 64), new[] { "cosmetics.coral-pop", "cosmetics.tangerine" }, "vanilla.map.one");
        var decoded = OnlineRoomRules.StartCommit.Decode(commit.Encode());
        Assert.Equal(("cosmetics.tangerine", "vanilla.map.one"), (decoded!.Color(1), decoded.Arena));
        Assert.Null(OnlineRoomRules.StartCommit.Decode(commit.Encode().Replace("tangerine", "unknown")));
        Assert.Null(OnlineRoomRules.StartCommit.Decode("1\nnothash\n1:cosmetics.coral-pop|1:cosmetics.coral-pop\n"));
    }
}
