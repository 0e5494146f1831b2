/*
 * Coordinates the online character-select lobby among clients running matching builds. Each Poll
 * reads the Steam lobby, publishes this client's fingerprint as member data and checks every other
 * member's fingerprint. Once all members match, the owner writes a room epoch to lobby data and
 * clients read it back. The host then publishes a rules snapshot over the Entwined channel,
 * clients acknowledge it, and a start commit ('C') carrying a packet hash gates the later native
 * start request, which FreezeNativeStart records. Draft picks ('D'/'X') and per-round arena
 * announcements ('R') use the same envelope. BindCatalog and Clear reset per-match state, and
 * Dispose also closes the channel and optional helpers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Entwined;
using HarmonyLib;
using Steamworks;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Security.Cryptography;
using BoplFixedMath;
using BoplReborn.Core;
using System.Linq;
using UnityEngine;

namespace BoplReborn.Abilities
{
    /// <summary>Transport and authority boundary inside the chainless vanilla browser.</summary>
    internal sealed class OnlineRulesLobby : System.IDisposable
    {
        /// <summary>
        /// Plugin key of the transport. Register always allows it and requires it to be loaded at
        /// exactly version 1.1.0 before opening the channel.
        /// </summary>
        private const string Transport = "com.entwinedteam.entwined";
        private const string Plugin = "boplreborn.core";
        /// <summary>
        /// Lobby member-data key under which each client publishes its fingerprint. CheckPeers
        /// reads it back for every other member.
        /// </summary>
        private const string MemberKey = "boplreborn.d10.member.v6";
        /// <summary>
        /// Lobby data key the owner writes as owner id, sorted roster and a Guid. Clients accept
        /// the epoch only when that prefix matches what they observe.
        /// </summary>
        private const string EpochKey = "boplreborn.d10.epoch.v6";
        // Four native seats, and at most four expanded peers beyond them.
        internal const int NativeSeatLimit = 4, MaxExpandedPeers = 4;
        /// <summary>
        /// Fallback editor mode used when there is neither a published snapshot nor an editable
        /// host draft. It is built from Reborn settings and then passed through
        /// With(GameMode.Classic).
        /// </summary>
        private static readonly ModeSettings DefaultMode = new ModeSettings(
            GameMode.Reborn, 15, false, true, true, false, 20, 25, 25, 12, true, true, 3, null, 3, true, 3, 1)
            .With(GameMode.Classic);
        /// <summary>
        /// Shared rule store used here for arena resolution, ability pools, validation and the
        /// rules editor UI.
        /// </summary>
        private readonly LocalMatchRules rules;
        /// <summary>
        /// Room state holding the current and frozen snapshots, acknowledgements, the pending start
        /// and envelope framing for every message.
        /// </summary>
        private readonly OnlineRoomRules room = new OnlineRoomRules();
        /// <summary>
        /// Colour ids per Steam id, taken from the consumed start commit. FreezeNativeStart fills
        /// it, and BindCatalog and Clear empty it.
        /// </summary>
        private readonly Dictionary<ulong, string> matchColors = new Dictionary<ulong, string>();
        private CharacterSelectHandler_online lobbyMenu;
        /// <summary>
        /// Set only by OpenChannel. While it is null, Poll, BindCatalog and CanEdit all refuse to
        /// act.
        /// </summary>
        private System.Action<Steamworks.Data.Connection, string> send;
        private System.IDisposable channel;
        /// <summary>
        /// Makes Register run its checks once per instance, including when they fail.
        /// </summary>
        private bool triedRegistration;
        private bool compatible;
        /// <summary>
        /// Latched by Poll once Admitted is seen, so GovernsStart keeps this adapter in charge of
        /// starts after a later dropout. Only Clear resets it.
        /// </summary>
        private bool roomWasAdmitted;
        /// <summary>
        /// The last lobby id, owner and sorted roster seen by Poll. A change in any of them resets
        /// the room.
        /// </summary>
        private ulong observedLobby;
        private ulong observedOwner;
        private string observedRoster;
        /// <summary>
        /// Hash of build, mods, abilities, arenas, balance and flags from BindCatalog. It stays
        /// null until then or on a catalog mismatch, which blocks Poll and editing.
        /// </summary>
        private string fingerprint;
        /// <summary>
        /// Epoch this client wrote as owner. Empty means Poll must generate and publish a new one
        /// on its next compatible pass.
        /// </summary>
        private System.Guid hostEpoch;
        /// <summary>
        /// Rules chosen while owning the lobby but not yet published, or carried over when this
        /// client becomes owner. Editor properties fall back to it while CanEdit.
        /// </summary>
        private (ModeSettings Mode, MatchRules Rules)? hostDraft;
        /// <summary>
        /// Unscaled-time gates: Poll runs every 0.3 s unless forced, and resends happen every 1.5
        /// s.
        /// </summary>
        private float pollAt;
        private float retryAt;
        /// <summary>
        /// Hash of the start packet consumed at freeze. Later round announcements must differ from
        /// it, and a replay of it outside menus is refused.
        /// </summary>
        private string initialPacketHash;
        /// <summary>Committed by map authority and reused when this player hosts later rounds.</summary>
        private string firstArena;
        /// <summary>
        /// Round count announced by the host or accepted by a client. On the host, loadedRound
        /// trails it by one between OfferRound and AllowRoundLoad.
        /// </summary>
        private int roundNumber;
        /// <summary>
        /// Client-side 'R' announcement (round, wire hash, arena) waiting for the matching round
        /// start request. Only one is held at a time.
        /// </summary>
        private (int Number, string Packet, string Arena)? nextRound;
        /// <summary>
        /// Wire hash of the latest round packet. Announcing or accepting that packet again is
        /// refused.
        /// </summary>
        private string lastRoundPacket;
        /// <summary>
        /// Native re-encoded hash of the same packet, which AllowRoundLoad compares with the
        /// request being loaded.
        /// </summary>
        private string lastNativeRoundPacket;
        private int loadedRound;
        /// <summary>
        /// Ability slots per player in the current draft, from 1 to 3.
        /// </summary>
        private int draftSlots;
        /// <summary>
        /// Unscaled time at which the current draft phase times out.
        /// </summary>
        private float draftDeadline;
        /// <summary>
        /// Map and expanded opt-ins are fixed at construction and already require experiments.
        /// </summary>
        private readonly bool mapOptIn;
        private ArenaMapNetwork mapNetwork;
        private readonly bool expandedOptIn;
        private BwfNetwork expanded;
        private OnlineProviderGuards providerGuards;
        /// <summary>
        /// Recorded when an expanded start is offered or allowed: the native packet hash, the wire
        /// hash the commit uses, and the full player list. FreezeNativeStart swaps to these when
        /// the native hash matches.
        /// </summary>
        private (string Raw, string Canonical, ulong[] Players)? expandedStart;

        /// <summary>
        /// Forgets the first arena and every round counter and hash, so the next match starts again
        /// from round 0.
        /// </summary>
        private void ResetArenaWire()
        {
            firstArena = lastRoundPacket = null;
            lastNativeRoundPacket = null;
            roundNumber = loadedRound = 0;
            nextRound = null;
        }

        /// <summary>
        /// Passes the committed first arena to the rule store together with the loaded level index.
        /// Does nothing when no arena was committed.
        /// </summary>
        internal void CommitFirstArena(byte level)
        {
            if (firstArena != null) rules.MarkFirstOnlineArena(level, firstArena);
        }

        /// <summary>Commit the acknowledged next arena before this peer leaves menus.</summary>
        internal bool OfferRound(StartRequestPacket packet, byte[] encoded, ulong[] expandedPlayers = null)
        {
            // Without map ownership or an arena-committing frozen snapshot, vanilla round starts
            // pass through unchanged.
            if (!OwnsMaps || !CommittedArena) return true;
            // The previous announcement has not been loaded yet. AllowRoundLoad must advance
            // loadedRound before another round can be offered.
            if (roundNumber != loadedRound) return false;
            OnlineRoomRules.Snapshot frozen = room.Frozen;
            // Frozen rules without a map list use the stock arena for the packet's level;
            // otherwise the store's current arena is used, or empty when there is none.
            string actual = frozen.Rules.Maps == null ? rules.StockArena(packet.currentLevel)
                : rules.CurrentArena ?? "";
            string canonical = rules.ArenaIdentity(actual);
            // Only the Steam lobby owner that is also the observed host may announce, with live
            // connections and packet players matching the roster. More than four players needs an
            // eight-seat arena, and the arena must still resolve under the frozen rules.
            if (!SteamManager.LocalPlayerIsLobbyOwner || !IsHost || !ConnectionsMatchRoster() ||
                !room.MatchesRoster(expandedPlayers ?? NativePlayers(packet)) ||
                packet.nrOfPlayers > NativeSeatLimit && !rules.SupportsEight(actual) ||
                rules.ResolveOnlineArena(canonical, packet.currentLevel, frozen.Rules,
                    frozen.Mode.Mode, OwnsMaps, packet.nrOfPlayers) == null)
            {
                AbilitySession.Log("d10_round_rejected stage=host reason=arena_or_roster");
                return false;
            }
            // Hash of the exact bytes being sent. Offering the start packet or the last round
            // packet again would let it be replayed, so both are refused.
            string wireHash = PacketHash(encoded);
            if (wireHash == initialPacketHash || wireHash == lastRoundPacket) return false;
            // Payload is round, hash and arena on three lines. For example, the second round sends
            // "2", the wire hash and the canonical arena id.
            int next = ++roundNumber;
            string payload = next.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "\n" + wireHash + "\n" + canonical;
            // Every entry in the connected list receives the announcement. Clients read it in
            // Receive even outside menus.
            foreach (SteamConnection player in SteamManager.instance.connectedPlayers)
                send(player.Connection, room.Envelope('R', payload));
            // Both hashes are stored so AllowRoundLoad can recognise the native request for this
            // round.
            lastRoundPacket = wireHash;
            lastNativeRoundPacket = PacketHash(packet);
            rules.SetRoundArena(actual);
            AbilitySession.Log($"d10_online_arena round={next} id={actual} packet={wireHash}");
            return true;
        }

        /// <summary>
        /// Host-side partner of OfferRound. Exactly one announced round may load, and only with the
        /// same native hash; loadedRound then catches up so the next OfferRound can proceed.
        /// </summary>
        internal bool AllowRoundLoad(StartRequestPacket packet)
        {
            if (!OwnsMaps || !CommittedArena) return true;
            if (roundNumber != loadedRound + 1 || lastNativeRoundPacket != PacketHash(packet))
                return false;
            loadedRound = roundNumber;
            return true;
        }

        /// <summary>
        /// Client parse of an 'R' payload. Malformed input is dropped, and at most one announcement
        /// is held pending.
        /// </summary>
        private void ReceiveRound(string payload)
        {
            // Payloads longer than 320 characters are dropped before splitting. A pending
            // announcement blocks newer ones until ConsumeRound clears it.
            if (payload.Length > 320 || nextRound.HasValue) return;
            string[] parts = payload.Split('\n');
            // The number must be exactly the next round (NumberStyles.None rejects signs and
            // spaces). The hash must be well-formed and differ from both the start packet and the
            // last round packet.
            if (parts.Length != 3 || !int.TryParse(parts[0],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out int number) || number != roundNumber + 1 ||
                !CanonicalData.IsHash(parts[1]) || parts[1] == initialPacketHash ||
                parts[1] == lastRoundPacket) return;
            // Takes the text before any tab as the id and requires its identity form to equal the
            // whole third field. Extra text therefore passes only if ArenaIdentity reproduces it.
            string canonical = parts[2].Split('\t')[0];
            if (parts[2].Length == 0 || rules.ArenaIdentity(canonical) != parts[2]) return;
            IReadOnlyList<string> maps = room.Frozen.Rules.Maps;
            // When the frozen rules carry a map list, the announced arena must be in it.
            if (maps != null && !maps.Contains(canonical)) return;
            nextRound = (number, parts[1], parts[2]);
        }

        /// <summary>
        /// Client-side pairing of a round start request with the pending announcement. The wire
        /// hash, or the native hash when no bytes are given, must equal the announced one and
        /// players must match the roster. A failure leaves the announcement pending.
        /// </summary>
        private bool ConsumeRound(StartRequestPacket packet, byte[] wire, ulong[] players)
        {
            string native = PacketHash(packet);
            string wireHash = wire == null ? native : PacketHash(wire);
            if (!nextRound.HasValue || wireHash != nextRound.Value.Packet ||
                !room.MatchesRoster(players ?? NativePlayers(packet))) return false;
            (int number, string _, string arena) = nextRound.Value;
            OnlineRoomRules.Snapshot frozen = room.Frozen;
            string resolved = rules.ResolveOnlineArena(arena, packet.currentLevel,
                frozen.Rules, frozen.Mode.Mode, OwnsMaps, packet.nrOfPlayers);
            // If the arena does not resolve, or does not support eight seats when more than four
            // play, the round state is left unchanged.
            if (resolved == null || packet.nrOfPlayers > NativeSeatLimit && !rules.SupportsEight(resolved))
                return false;
            // Acceptance advances the round number, records both hashes so a duplicate is refused,
            // and frees the slot for the next announcement.
            roundNumber = number;
            lastRoundPacket = wireHash;
            lastNativeRoundPacket = native;
            nextRound = null;
            rules.SetRoundArena(resolved);
            AbilitySession.Log($"d10_online_arena round={roundNumber} id={resolved} packet={wireHash}");
            return true;
        }

        /// <summary>
        /// Only arena-committed matches with more than four players use rule-defined spawns; all
        /// others keep the stock position.
        /// </summary>
        internal Vec2 ExpandedSpawn(int ordinal, Vec2 stock)
        {
            return CommittedArena && SteamManager.startParameters.nrOfPlayers > NativeSeatLimit
                ? rules.ExpandedSpawn(ordinal, stock)
                : stock;
        }

        internal OnlineDraft Draft { get; private set; }
        /// <summary>
        /// Whole seconds left, rounded up and never negative, or 0 when there is no draft or it is
        /// finished. For example, 4.2 s left shows 5.
        /// </summary>
        internal int DraftSeconds => Draft == null || Draft.Phase == DraftPhase.Complete
            ? 0 : Mathf.Max(0, Mathf.CeilToInt(draftDeadline - Time.unscaledTime));

        internal bool CanPickDraft
        {
            get
            {
                // A missing draft yields null here, which never equals a Steam id, so nobody can
                // pick.
                ulong? active = Draft?.ActivePlayer;
                return active == unchecked((ulong)SteamClient.SteamId);
            }
        }

        /// <summary>
        /// Builds a draft over the current Steam lobby members, using the snapshot's ability pool
        /// (or the local pool when it has none), its mode and the room epoch. Callers treat
        /// ArgumentException as an unusable pool.
        /// </summary>
        private OnlineDraft BuildDraft(int slots)
        {
            OnlineRoomRules.Snapshot snapshot = room.Current;
            return new OnlineDraft(SteamManager.instance.currentLobby.Members.Select(member => (ulong)member.Id),
                snapshot.Rules.Abilities ?? rules.Abilities, snapshot.Mode, slots, room.Epoch);
        }

        private bool BeginDraft()
        {
            // The slot count comes from the game settings and must be between 1 and 3, otherwise
            // no draft opens.
            draftSlots = Settings.Get().NumberOfAbilities;
            if (draftSlots < 1 || draftSlots > 3) return false;
            try { Draft = BuildDraft(draftSlots); }
            catch (System.ArgumentException) { rules.Editor?.ShowError("draft_pool"); return false; }
            // The first deadline comes from the mode's seconds for the opening phase, then every
            // member receives the initial state.
            draftDeadline = Time.unscaledTime + room.Current.Mode.DraftSeconds(Draft.Phase);
            PublishDraft();
            return true;
        }

        /// <summary>
        /// Host-only timeout driver called from Poll. Once the deadline passes, the draft times
        /// out, the next phase gets a fresh deadline and the state is rebroadcast.
        /// </summary>
        private void TickDraft(float now)
        {
            if (!IsHost || Draft == null || Draft.Phase == DraftPhase.Complete || now < draftDeadline) return;
            Draft.Timeout();
            draftDeadline = now + room.Current.Mode.DraftSeconds(Draft.Phase);
            PublishDraft();
        }

        internal void PickDraft(string id)
        {
            // Requires admission, this client's turn, a draft and a published snapshot.
            if (!Admitted || !CanPickDraft || Draft == null || room.Current == null) return;
            // The host applies its own pick directly. A client sends an 'X' message with
            // acknowledgement, turn and id to the owner and waits for the host's 'D' broadcast to
            // update its draft.
            if (IsHost)
            {
                ApplyDraftChoice(unchecked((ulong)SteamClient.SteamId), Draft.Turn, id);
                return;
            }
            Send(room.Owner, 'X', room.Current.Acknowledgement + "\n"
                + Draft.Turn.ToString(CultureInfo.InvariantCulture) + "\n" + id);
        }

        private void ApplyDraftChoice(ulong sender, int turn, string id)
        {
            // Choose decides whether sender, turn and id are valid; only an accepted pick resets
            // the timer and republishes.
            if (Draft?.Choose(sender, turn, id) != true) return;
            draftDeadline = Time.unscaledTime + room.Current.Mode.DraftSeconds(Draft.Phase);
            PublishDraft();
        }

        private void PublishDraft()
        {
            if (Draft == null || room.Current == null) return;
            // Four lines: acknowledgement, slot count, seconds left and the encoded action list.
            // ReceiveDraft expects exactly this layout.
            string payload = room.Current.Acknowledgement + "\n"
                + draftSlots.ToString(CultureInfo.InvariantCulture) + "\n"
                + DraftSeconds.ToString(CultureInfo.InvariantCulture) + "\n" + Draft.EncodeActions();
            foreach (SteamConnection player in SteamManager.instance.connectedPlayers)
            {
                // Only live connections that belong to the room roster receive the draft.
                if (player.Connected && room.IsMember(unchecked((ulong)player.id)))
                    send(player.Connection, room.Envelope('D', payload));
            }
        }

        /// <summary>
        /// Client handling of the host's draft broadcast. It builds or updates the local draft and
        /// keeps the timer from being extended by retransmits.
        /// </summary>
        private void ReceiveDraft(string payload)
        {
            OnlineRoomRules.Snapshot snapshot = room.Current;
            string[] parts = payload.Split('\n');
            // Requires experiments, Draft mode, four fields, the current acknowledgement, 1 to 3
            // slots, and a remaining time no longer than the longer of pick and ban time. The slot
            // count must also stay unchanged once a draft exists.
            if (!ExperimentEnabled || snapshot?.Mode.Mode != GameMode.Draft
                || parts.Length != 4 || parts[0] != snapshot.Acknowledgement
                || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int slots)
                || slots < 1 || slots > 3
                || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int remaining)
                || remaining > Mathf.Max(snapshot.Mode.PickSeconds, snapshot.Mode.BanSeconds)
                || Draft != null && draftSlots != slots) return;
            OnlineDraft proposed;
            // An existing draft is updated in place; otherwise one is built from the lobby so the
            // first broadcast can start it.
            try { proposed = Draft ?? BuildDraft(slots); }
            catch (System.ArgumentException) { return; }
            int previousTurn = proposed.Turn;
            // If the action list is rejected, the deadline and slot count keep their previous
            // values.
            if (!proposed.ReceiveActions(parts[3])) return;
            // Remaining time is capped by the local phase length. For example, a host value of 40
            // with a phase limit of 30 sets the deadline 30 s ahead.
            float proposedDeadline = Time.unscaledTime
                + Mathf.Min(remaining, snapshot.Mode.DraftSeconds(proposed.Phase));
            // Retransmits must not extend either the displayed timer or the timeout authority.
            draftDeadline = Draft == null || previousTurn != proposed.Turn
                ? proposedDeadline : Mathf.Min(draftDeadline, proposedDeadline);
            draftSlots = slots;
            Draft = proposed;
        }

        /// <summary>
        /// Host parse of an 'X' message. The acknowledgement must match the current snapshot, and
        /// the picking player is the transport sender, not a value in the payload.
        /// </summary>
        private void ReceiveDraftChoice(ulong sender, string payload)
        {
            string[] parts = payload.Split('\n');
            if (parts.Length != 3 || parts[0] != room.Current?.Acknowledgement
                || !int.TryParse(parts[1], NumberStyles.None,
                    CultureInfo.InvariantCulture, out int turn)) return;
            ApplyDraftChoice(sender, turn, parts[2]);
        }

        /// <summary>
        /// Overwrites each seated player's ability bytes with drafted picks, and slots beyond the
        /// draft count become 0. It fails unless the draft is complete and the packet's ability
        /// count equals the draft's slot count.
        /// </summary>
        private bool AssignDraft(ref StartRequestPacket packet)
        {
            byte Slot(ulong player, int slot) =>
                slot < draftSlots ? AbilitySession.OnlineAbilityIndex(
                    Draft.Pick(player, slot)) : (byte)0;
            if (Draft?.Phase != DraftPhase.Complete || packet.nrOfAbilites != draftSlots) return false;
            packet.p1_ability1 = Slot(packet.p1_id, 0);
            packet.p1_ability2 = Slot(packet.p1_id, 1);
            packet.p1_ability3 = Slot(packet.p1_id, 2);
            packet.p2_ability1 = Slot(packet.p2_id, 0);
            packet.p2_ability2 = Slot(packet.p2_id, 1);
            packet.p2_ability3 = Slot(packet.p2_id, 2);
            // Seats 3 and 4 are filled only when the packet has that many players; their bytes are
            // otherwise left as they were.
            if (packet.nrOfPlayers >= 3)
            {
                packet.p3_ability1 = Slot(packet.p3_id, 0);
                packet.p3_ability2 = Slot(packet.p3_id, 1);
                packet.p3_ability3 = Slot(packet.p3_id, 2);
            }
            if (packet.nrOfPlayers >= 4)
            {
                packet.p4_ability1 = Slot(packet.p4_id, 0);
                packet.p4_ability2 = Slot(packet.p4_id, 1);
                packet.p4_ability3 = Slot(packet.p4_id, 2);
            }
            return true;
        }

        /// <summary>Resolve the additional seats through their BWF contract.</summary>
        internal int ExpandedChoice(ulong player, int slot, int original, int slots, bool starting = true)
        {
            // Starting choices are checked against the live snapshot, and round choices against
            // the frozen one.
            OnlineRoomRules.Snapshot snapshot = starting ? room.Current : room.Frozen;
            // Slots beyond the configured count always resolve to 0.
            if (slot >= slots) return 0;
            // In a starting draft, a completed draft supplies the pick; -1 means no pick is
            // available yet.
            if (starting && snapshot?.Mode.Mode == GameMode.Draft)
                return Draft?.Phase == DraftPhase.Complete
                    ? AbilitySession.OnlineAbilityIndex(Draft.Pick(player, slot)) : -1;
            // Round choices outside Classic read the index through the online catalog. Classic and
            // starting choices use the vanilla names, where an out-of-range index gives null.
            string name = !starting && (snapshot is not { Mode.Mode: GameMode.Classic })
                ? AbilitySession.OnlineAbilityName(original)
                : original >= 0 && original < AbilitySnapshot.VanillaNames.Count
                ? AbilitySnapshot.VanillaNames[original] : null;
            // Classic is checked against vanilla abilities; other modes use the snapshot pool,
            // falling back to the local pool.
            IReadOnlyList<string> expected = snapshot?.Mode.Mode == GameMode.Classic
                ? rules.VanillaAbilities : snapshot?.Rules.Abilities;
            // Indices 0 and 1, unknown names and names outside the pool all become 1. For example,
            // original 5 absent from the pool returns 1, while present it returns 5.
            return original < 2 || name == null
                || !(expected ?? rules.Abilities).Contains(LocalMatchRules.AbilityId(name)) ? 1 : original;
        }

        internal bool Enabled { get; }
        internal bool ExperimentEnabled { get; }
        /// <summary>
        /// Both ownership flags need their helper created by Register and a live online game that
        /// is not a replay.
        /// </summary>
        internal bool OwnsMaps => mapNetwork != null && GameLobby.isOnlineGame && !GameLobby.isPlayingAReplay;
        internal bool OwnsExpanded => expanded != null && GameLobby.isOnlineGame && !GameLobby.isPlayingAReplay;

        /// <summary>Remote autonomous solo is only the inert fake BWF host.</summary>
        internal bool BwfSoloTest => expanded?.Fake == true
            && SteamManager.instance != null
            && SteamManager.instance.connectedPlayers.Count == 0
            && providerGuards != null && (!mapOptIn || OwnsMaps);

        /// <summary>
        /// True only with experiments on and a frozen snapshot in any mode other than Classic.
        /// </summary>
        internal bool ExperimentalMatch => ExperimentEnabled && room.Frozen is { Mode.Mode: not GameMode.Classic };
        internal bool CommittedArena
        {
            get
            {
                // No frozen snapshot means no match has started, so nothing is committed.
                OnlineRoomRules.Snapshot snapshot = room.Frozen;
                return snapshot != null && UsesArenaCommit(snapshot);
            }
        }

        /// <summary>
        /// Every non-Classic mode commits arenas. Classic does so only when this client owns maps
        /// and the rules carry a map list.
        /// </summary>
        private bool UsesArenaCommit(OnlineRoomRules.Snapshot snapshot) =>
            snapshot.Mode.Mode != GameMode.Classic || OwnsMaps && snapshot.Rules.Maps != null;

        /// <summary>
        /// Connected peers plus this client, at least 2, or 4 before Steam is available. For
        /// example, five connections give 6.
        /// </summary>
        private int SeatCount => SteamManager.instance == null
            ? 4 : Math.Max(2, SteamManager.instance.connectedPlayers.Count + 1);

        /// <summary>
        /// Reports why an arena cannot be used in rotation under the editor's mode and the live
        /// seat count.
        /// </summary>
        internal string ArenaIssue(string id) => rules.RotationIssue(id, EditorMode.Mode, true,
            OwnsMaps, SeatCount);

        internal OnlineRoomRules.Snapshot Frozen => room.Frozen;
        internal bool TransportReady => send != null;
        internal OnlineLobbyStatus Status { get; private set; }
        internal OnlineRoomRules.Snapshot Current => room.Current;

        /// <summary>The adapter has control only during its coherent room path; others retain vanilla starts.</summary>
        internal bool GovernsStart => roomWasAdmitted || OwnsMaps || OwnsExpanded
            || hostDraft is { Mode.Mode: not GameMode.Classic }
            || expandedOptIn && GameLobby.isOnlineGame && !GameLobby.isPlayingAReplay;
        /// <summary>
        /// Poll sets both parts: compatible after the peer check, and the room lobby after the
        /// epoch step.
        /// </summary>
        internal bool Admitted => compatible && room.Lobby != 0;
        /// <summary>
        /// Compares with the owner seen by Poll, so it is false before the first poll and after
        /// Clear.
        /// </summary>
        internal bool IsHost => observedOwner != 0 && unchecked((ulong)SteamClient.SteamId) == observedOwner;

        /// <summary>
        /// Editing needs transport, fingerprint and menu, a valid Steam client in online menus
        /// outside replays, lobby edit rights, no frozen snapshot and no draft in progress.
        /// </summary>
        internal bool CanEdit => send != null && fingerprint != null && lobbyMenu != null
            && SteamClient.IsValid && GameSession.inMenus && GameLobby.isOnlineGame
            && !GameLobby.isPlayingAReplay
            && OnlineRoomRules.CanEditLobby(observedLobby, observedOwner, SteamClient.SteamId)
            && room.Frozen == null && Draft == null;

        /// <summary>
        /// Prefers the published snapshot, then the host's unpublished draft while editable, then
        /// DefaultMode.
        /// </summary>
        internal ModeSettings EditorMode => Current?.Mode ?? (CanEdit ? hostDraft?.Mode : null) ?? DefaultMode;
        internal MatchRules EditorRules => Current?.Rules ?? (CanEdit ? hostDraft?.Rules : null)
            ?? MatchRules.Vanilla;
        /// <summary>
        /// Map ids offered to the editor for its mode and the current seat count.
        /// </summary>
        internal string[] Maps => rules.OnlineMaps(OwnsMaps, EditorMode.Mode, SeatCount).ToArray();

        internal bool MatchesPeers(ulong[] players) => room.MatchesRoster(players);

        internal OnlineRulesLobby(LocalMatchRules rules, bool enabled, bool experimentEnabled,
            bool experimentalMaps, bool experimentalExpanded)
        {
            // Experiment flags take effect only when the adapter is enabled, and the map and
            // expanded opt-ins also need experiments.
            this.rules = rules;
            Enabled = enabled;
            ExperimentEnabled = enabled && experimentEnabled;
            mapOptIn = ExperimentEnabled && experimentalMaps;
            expandedOptIn = ExperimentEnabled && experimentalExpanded;
            // Starting lasts until the first poll reaches Steam.
            Status = enabled ? OnlineLobbyStatus.Starting : OnlineLobbyStatus.Disabled;
        }

        private void SetStatus(OnlineLobbyStatus status)
        {
            // Logs only on transitions, so repeated polls with the same result stay quiet.
            if (Status == status) return;
            Status = status;
            AbilitySession.Log($"d10_status state={status}");
        }

        /// <summary>
        /// Always allows this mod, the transport and the song integration. Provider keys are
        /// allowed only once guards exist, and map keys only once the map network exists.
        /// </summary>
        private static bool AllowedPlugin(string key, bool guardedProviders, bool guardedMaps) =>
            key == Plugin || key == Transport || key == MoreSongsIntegration.Id
            || guardedProviders && (key == BwfNetwork.Id
                || key == OnlineProviderGuards.Shift || key == OnlineProviderGuards.Botl
                || key == OnlineProviderGuards.FixedLocal || key == OnlineProviderGuards.MoreTeams)
            || guardedMaps && (key == ArenaMapNetwork.Loader
                || key == ArenaMapNetwork.Platform
                || key == ArenaMapNetwork.Preview);

        /// <summary>
        /// One-shot setup. It verifies the song integration if loaded, creates the optional
        /// helpers, refuses any other plugin, then requires the transport at version 1.1.0 before
        /// opening the channel. Each failure sets a status and leaves send null.
        /// </summary>
        internal void Register()
        {
            if (!Enabled || triedRegistration) return;
            triedRegistration = true;
            var plugins = BepInEx.Bootstrap.Chainloader.PluginInfos;
            try
            {
                if (plugins.ContainsKey(MoreSongsIntegration.Id))
                {
                    // If Verify throws, the outer catch reports an adapter conflict; a recovery
                    // failure is only logged.
                    ArenaMapNetwork.Verify(MoreSongsIntegration.Id,
                        MoreSongsIntegration.Digest);
                    try { MoreSongsIntegration.Recover(); }
                    catch (System.Exception e) { AbilitySession.LogFailure("moresongs_recovery_failed", e); }
                }
                if (mapOptIn) mapNetwork = new ArenaMapNetwork();
                if (expandedOptIn) { expanded = new BwfNetwork(this); providerGuards = new OnlineProviderGuards(this); }
            }
            catch (System.Exception e)
            {
                SetStatus(OnlineLobbyStatus.AdapterConflict);
                AbilitySession.LogFailure("d10_adapter_failed", e);
                return;
            }
            // The blocked keys are sorted ordinally so the log line is the same for the same
            // plugin set.
            string[] owners = plugins.Keys.Where(key => !AllowedPlugin(key, providerGuards != null,
                mapNetwork != null)).OrderBy(key => key, StringComparer.Ordinal).ToArray();
            if (owners.Length > 0)
            {
                AbilitySession.Log("d10_plugins_blocked owners=" + string.Join(",", owners));
                // The shift provider takes precedence over the map loader when choosing which
                // conflict to report.
                SetStatus(owners.Contains(OnlineProviderGuards.Shift)
                    ? OnlineLobbyStatus.ShiftLoaded
                    : owners.Contains(ArenaMapNetwork.Loader) ? OnlineLobbyStatus.MapLoaderConflict
                    : OnlineLobbyStatus.ExtraMods);
                return;
            }
            if (!plugins.TryGetValue(Transport, out BepInEx.PluginInfo info)
                || info.Metadata.Version != new System.Version(1, 1, 0))
            {
                SetStatus(OnlineLobbyStatus.TransportUnavailable);
                return;
            }
            try
            {
                OpenChannel();
            }
            catch (System.Exception e)
            {
                SetStatus(OnlineLobbyStatus.TransportUnavailable);
                AbilitySession.Log("d10_transport_disabled reason=" + e.GetType().Name);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OpenChannel()
        {
            // The send delegate and the disposable channel come from one instance. Dispose
            // releases the channel and nulls send.
            EntwinedRoomChannel typed = new EntwinedRoomChannel(RebornPlugin.instance, Receive);
            // Keep every Entwined API use behind this noinline edge.
            send = typed.Send;
            channel = typed;
            AbilitySession.Log("d10_transport_registered version=1.1.0");
        }

        internal void BindCatalog(CharacterSelectHandler_online menu, string balanceHash,
            IReadOnlyList<string> expanded)
        {
            // Runs when the online select menu binds. It resets room and per-match state, then
            // computes the fingerprint, which stays null on any catalog or map mismatch.
            lobbyMenu = menu;
            room.ReturnToLobby(); matchColors.Clear(); initialPacketHash = null; ResetArenaWire();
            Draft = null; fingerprint = null;
            if (send == null || SteamManager.instance == null) return;
            List<NamedSprite> sprites = SteamManager.instance.abilityIcons?.sprites;
            // Experiments need an expanded ability list. With expanded seats only the first
            // vanilla-count icons are compared; otherwise the whole icon list must equal the
            // vanilla names in order.
            if (ExperimentEnabled && expanded == null || OwnsMaps && !rules.VerifyOnlineMaps()
                || sprites == null || !(OwnsExpanded ? sprites.Take(AbilitySnapshot.VanillaNames.Count)
                    : sprites).Select(entry => entry.name).SequenceEqual(AbilitySnapshot.VanillaNames))
            {
                SetStatus(OnlineLobbyStatus.CatalogMismatch);
                return;
            }
            ICollection<BepInEx.PluginInfo> installed = BepInEx.Bootstrap.Chainloader.PluginInfos.Values;
            // Each installed plugin contributes its GUID, version and module version id, so
            // separate builds carrying the same version string still hash differently.
            string mods = CanonicalData.Hash("boplreborn.d10.mods.v2",
                installed.SelectMany(info => new[] { info.Metadata.GUID, info.Metadata.Version.ToString(),
                    info.Instance.GetType().Assembly.ManifestModule.ModuleVersionId.ToString("N") }));
            string abilities = CanonicalData.Hash("boplreborn.d10.abilities.v2",
                expanded ?? AbilitySnapshot.VanillaNames);
            string arenas = rules.NetworkArenaHash();
            // Everything is hashed together, so any difference in version, mods, abilities,
            // arenas, balance or the three flags changes the fingerprint.
            // OnlineRoomRules.SameClient then judges the peers.
            fingerprint = CanonicalData.Hash("boplreborn.d10.peers.v2",
                RebornPlugin.FullVersion, "2.5.1", "06a154af64ad962e534587058219fb94216c5ce53605bb9af5f77cb433a4ae07",
                OnlineRoomRules.Protocol.ToString(CultureInfo.InvariantCulture), mods, abilities,
                arenas, balanceHash, ExperimentEnabled ? "experimental-on" : "experimental-off",
                OwnsMaps ? "maps-on" : "maps-off", OwnsExpanded ? "bwf-on" : "bwf-off");
            AbilitySession.Log(
                $"d10_catalog protocol=8 mods={mods} abilities={abilities} maps={arenas} balance={balanceHash}");
        }

        /// <summary>
        /// Throttled lobby sync, forced by edits, start checks and incoming packets. It tracks
        /// lobby, owner and roster changes, publishes the fingerprint, checks peers, sets up the
        /// epoch, then drives draft timeouts and resends.
        /// </summary>
        internal void Poll(bool force = false)
        {
            if (send == null || fingerprint == null || lobbyMenu == null || !GameSession.inMenus
                || !GameLobby.isOnlineGame || GameLobby.isPlayingAReplay || !SteamClient.IsValid
                || SteamManager.instance == null) return;
            float now = Time.unscaledTime;
            // Forced polls skip the 0.3 s wait but still push the next scheduled poll forward.
            if (!force && now < pollAt) return;
            pollAt = now + 0.3f;
            Steamworks.Data.Lobby lobby = SteamManager.instance.currentLobby;
            ulong id = (ulong)lobby.Id;
            // Without a lobby, any observed state is cleared and the status waits for players.
            if (id == 0)
            {
                if (observedLobby != 0) Clear();
                SetStatus(OnlineLobbyStatus.WaitingForPlayers);
                return;
            }
            ulong owner = (ulong)lobby.Owner.Id, local = (ulong)SteamClient.SteamId;
            Steamworks.Friend[] friends = lobby.Members.ToArray();
            ulong[] peers = friends.Select(friend => (ulong)friend.Id).OrderBy(id => id).ToArray();
            string roster = string.Join(",", peers);
            // On entering a new lobby, a host draft survives the clear only if no lobby was
            // observed before and this client owns the new one.
            if (id != observedLobby)
            {
                (ModeSettings Mode, MatchRules Rules)? draft = observedLobby != 0 || owner != local
                    ? null : hostDraft;
                Clear();
                observedLobby = id;
                hostDraft = draft;
            }
            // An owner or roster change invalidates the room. A new local owner keeps the current
            // snapshot as its draft, a non-owner drops its draft, and the epoch is regenerated on
            // the next compatible pass.
            if (owner != observedOwner || roster != observedRoster)
            {
                if (owner != local) hostDraft = null;
                else if (owner != observedOwner && room.Current is { } snapshot)
                    hostDraft = (snapshot.Mode, snapshot.Rules);
                observedOwner = owner; observedRoster = roster; Draft = null;
                hostEpoch = System.Guid.Empty;
                room.SetRoom(0, 0, System.Guid.Empty, System.Array.Empty<ulong>());
                retryAt = 0f;
            }
            Steamworks.Friend localMember = new Steamworks.Friend(SteamClient.SteamId);
            // Member data is written only when it differs, avoiding a lobby update on every poll.
            if (lobby.GetMemberData(localMember, MemberKey) != fingerprint)
                lobby.SetMemberData(MemberKey, fingerprint);
            OnlineLobbyStatus peerState = CheckPeers(friends, peers, owner, local, lobby);
            // Any mismatch or missing peer tears the room down until every fingerprint agrees
            // again.
            compatible = peerState == OnlineLobbyStatus.Ready;
            if (!compatible)
            {
                SetStatus(peerState);
                hostEpoch = System.Guid.Empty;
                Draft = null;
                room.SetRoom(0, 0, System.Guid.Empty, System.Array.Empty<ulong>());
                return;
            }
            // Binds the epoch to owner and sorted roster. For example, owner 7 with members 3 and
            // 7 gives the prefix "7:3,7:", followed by the Guid in N format.
            string epochText = $"{owner.ToString(CultureInfo.InvariantCulture)}:{roster}:";
            if (owner == local && hostEpoch == System.Guid.Empty)
            {
                System.Guid epoch = System.Guid.NewGuid();
                // If Steam refuses the write, hostEpoch stays Empty and the next poll tries again.
                if (!lobby.SetData(EpochKey, epochText + epoch.ToString("N")))
                {
                    SetStatus(OnlineLobbyStatus.WaitingForRules);
                    return;
                }
                hostEpoch = epoch;
                room.SetRoom(id, owner, epoch, peers);
                // The editor's rules are published under the new epoch, and ready states are
                // cancelled so players confirm them again.
                room.Publish(owner, EditorMode, EditorRules);
                ResetReady();
                AbilitySession.Log($"d10_room_host owner={owner} members={peers.Length} epoch={epoch:N}");
            }
            else if (owner != local)
            {
                // Clients accept only an epoch whose prefix matches the owner and roster they
                // observe now; a stale one from an earlier roster fails.
                string data = lobby.GetData(EpochKey);
                if (data == null || !data.StartsWith(epochText, StringComparison.Ordinal)
                    || !System.Guid.TryParseExact(data.Substring(epochText.Length), "N", out System.Guid epoch))
                {
                    SetStatus(OnlineLobbyStatus.WaitingForRules);
                    room.SetRoom(0, 0, System.Guid.Empty, System.Array.Empty<ulong>());
                    return;
                }
                room.SetRoom(id, owner, epoch, peers);
            }
            // Latched here so GovernsStart stays true for this lobby even if compatibility is lost
            // later.
            roomWasAdmitted |= Admitted;
            SetStatus(Current == null ? OnlineLobbyStatus.WaitingForRules : OnlineLobbyStatus.Ready);
            TickDraft(now);
            // Resends run at most every 1.5 s. The host resends the snapshot until all acknowledge
            // and repeats the draft; a client without a snapshot asks with 'Q', and one with an
            // unfrozen snapshot re-acknowledges.
            if (!Admitted || now < retryAt) return;
            retryAt = now + 1.5f;
            if (IsHost)
            {
                if (!room.AllAcknowledged && room.Current != null) SendSnapshot();
                if (Draft != null) PublishDraft();
            }
            else if (room.Current == null) Send(owner, 'Q');
            else if (room.Frozen == null) Send(owner, 'A', room.Current.Acknowledgement);
        }

        private OnlineLobbyStatus CheckPeers(Steamworks.Friend[] friends, ulong[] members,
            ulong owner, ulong local, Steamworks.Data.Lobby lobby)
        {
            // Needs at least two members including the owner and this client.
            if (members.Length < 2 || !members.Contains(owner) || !members.Contains(local))
                return OnlineLobbyStatus.WaitingForPlayers;
            // The member cap is the expanded live limit when expanded seats are owned, otherwise
            // four.
            if (members.Length > (OwnsExpanded ? BwfNetwork.LiveSeatLimit : NativeSeatLimit)) return OnlineLobbyStatus.PeerMismatch;
            bool waiting = false;
            foreach (Steamworks.Friend friend in friends)
            {
                if ((ulong)friend.Id == local) continue;
                string other = lobby.GetMemberData(friend, MemberKey);
                // A member with no fingerprint yet means waiting; any differing fingerprint fails
                // the lobby immediately.
                if (string.IsNullOrEmpty(other)) waiting = true;
                else if (!OnlineRoomRules.SameClient(fingerprint, other)) return OnlineLobbyStatus.PeerMismatch;
            }
            return waiting ? OnlineLobbyStatus.WaitingForPeer : OnlineLobbyStatus.Ready;
        }

        internal bool Edit(ModeSettings mode, MatchRules draft)
        {
            // Host edit from the rules editor. Mode and rules are validated against local pools
            // first. Before admission they are only kept as the host draft; afterwards they are
            // published, readies are cancelled and the snapshot is sent.
            Poll(true);
            if (!CanEdit || !OnlineRoomRules.Supports(mode.Mode, ExperimentEnabled)
                || draft.Validate(rules.Abilities, rules.OnlineMaps(OwnsMaps, mode.Mode, SeatCount),
                    System.Array.Empty<string>(), 1, true) != null) return false;
            if (!Admitted) { hostDraft = (mode, draft); return true; }
            if (!room.Publish(unchecked((ulong)SteamClient.SteamId), mode, draft)) return false;
            hostDraft = (mode, draft);
            ResetReady(); SendSnapshot();
            AbilitySession.Log(
                $"d10_snapshot_published revision={room.Current.Revision} hash={room.Current.Hash}");
            return true;
        }

        private void Receive(ulong sender, string packet)
        {
            // Outside menus, only 'R' announcements are read, and only from the owner to a client
            // in an arena-committed match owning maps.
            if (!GameSession.inMenus)
            {
                if (OwnsMaps && CommittedArena && sender == room.Owner && !IsHost
                    && room.ReadEnvelope(sender, packet, out char busyKind, out string busyPayload)
                    && busyKind == 'R')
                    ReceiveRound(busyPayload);
                return;
            }
            // In menus, a poll is forced first so admission and host checks use fresh lobby state.
            Poll(true);
            // Messages from this client or failing the room envelope check are ignored.
            if (lobbyMenu == null || !GameSession.inMenus || !Admitted
                || sender == unchecked((ulong)SteamClient.SteamId)
                || !room.ReadEnvelope(sender, packet, out char kind, out string payload)) return;
            switch (kind)
            {
                case 'Q':
                    // An empty query from a client is answered with the full encoded snapshot.
                    if (IsHost && payload.Length == 0 && room.Current != null)
                        Send(sender, 'S', room.Current.Encode());
                    break;
                case 'A':
                    if (IsHost && room.Acknowledge(sender, payload))
                        AbilitySession.Log(
                            $"d10_ack revision={room.Current.Revision} sender={sender} all={room.AllAcknowledged}");
                    break;
                // A start commit from the owner is recorded by OfferStart as pending, so
                // AllowIncomingNativeStart can match the later native request.
                case 'C':
                    if (sender != room.Owner || IsHost) break;
                    OnlineRoomRules.StartCommit commit = OnlineRoomRules.StartCommit.Decode(payload);
                    if (commit != null && room.OfferStart(sender,
                        unchecked((ulong)SteamClient.SteamId), commit, ExperimentEnabled))
                        AbilitySession.Log(
                            $"d10_start_offer_received revision={room.Current.Revision} packet={commit.PacketHash}");
                    break;
                case 'D':
                    // Draft broadcasts are accepted only from the owner, and only before the match
                    // freezes.
                    if (sender != room.Owner || IsHost || room.Frozen != null) break;
                    ReceiveDraft(payload);
                    break;
                case 'X':
                    // Picks reach only the host, and only before freezing.
                    if (!IsHost || room.Frozen != null) break;
                    ReceiveDraftChoice(sender, payload);
                    break;
                case 'S':
                    if (sender != room.Owner || IsHost) break;
                    // Snapshots are validated against the local pools before storing. A newly
                    // accepted one drops any draft and cancels ready.
                    OnlineRoomRules.Snapshot snapshot = OnlineRoomRules.Snapshot.Decode(payload);
                    if (snapshot == null || snapshot.Rules.Validate(rules.Abilities,
                        rules.OnlineMaps(OwnsMaps, snapshot.Mode.Mode, SeatCount),
                        System.Array.Empty<string>(), 1, true) != null) break;
                    if (room.Receive(sender, snapshot))
                    {
                        Draft = null;
                        SetStatus(OnlineLobbyStatus.Ready);
                        ResetReady();
                        AbilitySession.Log(
                            $"d10_snapshot_received revision={snapshot.Revision} hash={snapshot.Hash}");
                    }
                    // Acknowledges whenever the stored snapshot carries this acknowledgement, so a
                    // resent snapshot still gets an 'A' when the first reply was lost.
                    if (room.Frozen == null && room.Current?.Acknowledgement
                        == snapshot.Acknowledgement)
                        Send(sender, 'A', snapshot.Acknowledgement);
                    break;
            }
        }

        private void ResetReady()
        {
            // Ready is cancelled only while the select box is selecting or loading, so a rule
            // change forces players to ready up again.
            CharacterSelectBox select = lobbyMenu?.characterSelectBox;
            if (select != null
                && (select.menuState == CharSelectMenu.CharacterSelect
                    || select.menuState == CharSelectMenu.CharSelectLoading))
            {
                CharacterSelectHandler_online.CancelLocalReady();
                CharacterSelectHandler_online.OnReadyUpReject();
            }
        }

        private void SendSnapshot()
        {
            // One envelope is built and sent to every live room member except this client.
            string payload = room.Envelope('S', room.Current.Encode());
            foreach (SteamConnection player in SteamManager.instance.connectedPlayers)
            {
                if (player.Connected && room.IsMember(unchecked((ulong)player.id))
                    && unchecked((ulong)player.id) != unchecked((ulong)SteamClient.SteamId))
                    send(player.Connection, payload);
            }
        }

        private void Send(ulong player, char kind, string payload = "")
        {
            // The message is dropped when the player has no live connection; Poll's periodic
            // resend covers that.
            SteamConnection connection = SteamManager.instance.connectedPlayers
                .FirstOrDefault(item => unchecked((ulong)item.id) == player && item.Connected);
            if (connection != null) send(connection.Connection, room.Envelope(kind, payload));
        }

        internal bool AllowStartRequest()
        {
            // Outside admission, only lobbies this adapter does not govern may start natively.
            Poll(true);
            if (!Admitted) return !GovernsStart;
            // The host must not have the editor open, and non-hosts never start.
            if (!IsHost || rules.Editor?.Opened == true) return false;
            // Never silently substitute stock maps for a stale committed list.
            if (room.Current?.Rules.Maps?.Count == 0)
            {
                rules.Editor?.ShowError("maps");
                return false;
            }
            // A start also needs a supported mode, every acknowledgement and live connections
            // matching the roster; otherwise the editor shows the reason.
            bool supported = room.Current != null
                && OnlineRoomRules.Supports(room.Current.Mode.Mode, ExperimentEnabled);
            if (supported && room.AllAcknowledged && ConnectionsMatchRoster())
            {
                // Draft mode returns false until the draft completes, opening it only once the
                // native ready flag has held.
                if (room.Current.Mode.Mode != GameMode.Draft || Draft?.Phase == DraftPhase.Complete) return true;
                // The adapter's multi-frame ready gate must elapse before the draft opens.
                if (Draft == null && (bool)AccessTools
                    .DeclaredField(typeof(CharacterSelectHandler_online), "allReadyForMoreThanOneFrame")
                    .GetValue(null)) BeginDraft();
                return false;
            }
            rules.Editor?.ShowOnlineStartError(supported, ExperimentEnabled);
            return false;
        }

        /// <summary>
        /// Every connection must be live, and the connected ids plus this client must match the
        /// room roster.
        /// </summary>
        private bool ConnectionsMatchRoster()
        {
            List<SteamConnection> connected = SteamManager.instance.connectedPlayers;
            return connected.All(connection => connection.Connected)
                && room.MatchesRoster(connected.Select(connection => unchecked((ulong)connection.id))
                    .Append(unchecked((ulong)SteamClient.SteamId)).ToArray());
        }

        /// <summary>Commit the exact native request; remote peers consume it only after a later ready pass.</summary>
        internal bool PrepareNativeStart(ref StartRequestPacket packet, ulong[] expandedPlayers = null)
        {
            OnlineRoomRules.Snapshot snapshot = room.Current;
            // Only the admitted host with a published snapshot prepares starts, and an expanded
            // player list must match the roster.
            if (snapshot == null || !Admitted || !IsHost
                || expandedPlayers != null && !room.MatchesRoster(expandedPlayers)) return false;
            // An empty map list is refused, while a null list means stock arenas.
            if (snapshot.Rules.Maps?.Count == 0)
            {
                rules.Editor?.ShowError("maps");
                return false;
            }
            // More than four players needs expanded and map ownership plus a map list in which
            // every entry supports eight seats.
            if (packet.nrOfPlayers > NativeSeatLimit && (!OwnsExpanded || !OwnsMaps || snapshot.Rules.Maps == null
                || snapshot.Rules.Maps.Any(id => !rules.SupportsEight(id))))
            {
                rules.Editor?.ShowError("expanded_maps");
                return false;
            }
            bool vanillaOnly = snapshot.Mode.Mode == GameMode.Classic;
            bool arenaCommit = UsesArenaCommit(snapshot);
            // Classic without expanded seats or arena commit leaves the packet exactly as the game
            // built it.
            if (vanillaOnly && !OwnsExpanded && !arenaCommit) return true;
            // Other modes need support under the current experiment setting, 1 to 3 abilities, and
            // rules that validate for that ability count.
            if (!vanillaOnly && (!OnlineRoomRules.Supports(snapshot.Mode.Mode, ExperimentEnabled)
                || packet.nrOfAbilites < 1 || packet.nrOfAbilites > 3
                || snapshot.Rules.Validate(rules.Abilities, Maps,
                    System.Array.Empty<string>(), packet.nrOfAbilites, false) != null))
            {
                AbilitySession.Log("d10_start_rejected stage=rules reason=invalid_experimental_rules");
                rules.Editor?.ShowError(snapshot.Rules.Validate(rules.Abilities, Maps,
                    System.Array.Empty<string>(), packet.nrOfAbilites, false) ?? "pool");
                return false;
            }
            // The first arena is picked from the seed and may rewrite the packet's level index.
            firstArena = arenaCommit ? rules.ChooseFirstOnlineArena(
                snapshot.Rules, snapshot.Mode.Mode, packet.seed, OwnsMaps,
                packet.nrOfPlayers, ref packet.currentLevel) : null;
            if (arenaCommit && string.IsNullOrEmpty(firstArena))
            {
                rules.Editor?.ShowError("maps");
                return false;
            }
            // Draft mode replaces abilities with drafted picks; other modes map any ability
            // outside the pool to 1.
            if (snapshot.Mode.Mode == GameMode.Draft)
                return room.MatchesRoster(expandedPlayers ?? NativePlayers(packet)) && AssignDraft(ref packet);
            NormalizeSlots(ref packet, snapshot, true);
            return true;
        }

        /// <summary>Validate each eight-seat round choice against its frozen snapshot.</summary>
        internal void PrepareRoundChoices(ref StartRequestPacket packet)
        {
            // Runs only with expanded seats. Classic rounds judge indices by vanilla names, and
            // other modes through the online catalog.
            if (!OwnsExpanded) return;
            OnlineRoomRules.Snapshot snapshot = room.Frozen;
            if (snapshot != null)
                NormalizeSlots(ref packet, snapshot, snapshot.Mode.Mode == GameMode.Classic);
        }

        private void NormalizeSlots(ref StartRequestPacket packet, OnlineRoomRules.Snapshot snapshot,
            bool nativeOnly)
        {
            // The pool is vanilla abilities for Classic, otherwise the snapshot pool or the local
            // pool. nativeOnly decides whether an index is read as a vanilla name or through the
            // online catalog.
            bool vanillaOnly = snapshot.Mode.Mode == GameMode.Classic;
            IEnumerable<string> nativeList = vanillaOnly
                ? rules.VanillaAbilities
                : snapshot.Rules.Abilities ?? rules.Abilities;
            HashSet<string> pool = new HashSet<string>(nativeList, StringComparer.Ordinal);
            byte Playable(byte index)
            {
                string name = nativeOnly ? index < AbilitySnapshot.VanillaNames.Count
                    ? AbilitySnapshot.VanillaNames[index] : null
                    : AbilitySession.OnlineAbilityName(index);
                // Indices 0 and 1, unknown names and abilities outside the pool all become 1. For
                // example, an index whose ability is not in the pool becomes 1, while one that is
                // keeps its value.
                return index < 2 || name == null || !pool.Contains(LocalMatchRules.AbilityId(name))
                    ? (byte)1 : index;
            }
            packet.p1_ability1 = Playable(packet.p1_ability1);
            packet.p1_ability2 = Playable(packet.p1_ability2);
            packet.p1_ability3 = Playable(packet.p1_ability3);
            packet.p2_ability1 = Playable(packet.p2_ability1);
            packet.p2_ability2 = Playable(packet.p2_ability2);
            packet.p2_ability3 = Playable(packet.p2_ability3);
            // Seats 3 and 4 are normalised only when present in the packet.
            if (packet.nrOfPlayers >= 3)
            {
                packet.p3_ability1 = Playable(packet.p3_ability1);
                packet.p3_ability2 = Playable(packet.p3_ability2);
                packet.p3_ability3 = Playable(packet.p3_ability3);
            }
            if (packet.nrOfPlayers >= 4)
            {
                packet.p4_ability1 = Playable(packet.p4_ability1);
                packet.p4_ability2 = Playable(packet.p4_ability2);
                packet.p4_ability3 = Playable(packet.p4_ability3);
            }
        }

        /// <summary>Commit the exact roster and first scene once, waiting for every player before Bopl loads.</summary>
        internal bool OfferNativeStart(StartRequestPacket packet, byte[] encoded, ulong[] expandedPlayers = null)
        {
            // Starts outside this adapter's governance proceed as vanilla.
            if (!GovernsStart) return true;
            ulong[] players = expandedPlayers ?? NativePlayers(packet);
            if (!Admitted || !IsHost || !ConnectionsMatchRoster()
                || !room.MatchesRoster(players) || room.Current == null) return false;
            // No native rotation mutation exists yet, so rejection cannot advance shared state.
            string committedArena = firstArena == null ? "" : rules.ArenaIdentity(firstArena);
            // For arena-committing snapshots, the first arena chosen by PrepareNativeStart must
            // still resolve for this packet's level.
            if (UsesArenaCommit(room.Current) && rules.ResolveOnlineArena(committedArena,
                packet.currentLevel, room.Current.Rules, room.Current.Mode.Mode, OwnsMaps,
                packet.nrOfPlayers) == null) return false;
            // The commit binds acknowledgement, the hash of the encoded bytes, sampled colours and
            // the arena identity.
            OnlineRoomRules.StartCommit commit = new OnlineRoomRules.StartCommit(
                room.Current.Acknowledgement, PacketHash(encoded),
                BoplReborn.Cosmetics.CosmeticsModule.SampleOnlineColors(players), committedArena);
            // The host offers the commit to itself first, so its own FreezeNativeStart later
            // consumes the same commit as the clients.
            if (!room.OfferStart(unchecked((ulong)SteamClient.SteamId),
                unchecked((ulong)SteamClient.SteamId), commit, ExperimentEnabled)) return false;
            // For expanded starts, the native and wire hashes are remembered so the freeze can use
            // the full roster.
            if (expandedPlayers != null) expandedStart = (PacketHash(packet), commit.PacketHash, players);
            string payload = commit.Encode();
            foreach (ulong player in players)
                if (player != unchecked((ulong)SteamClient.SteamId))
                    Send(player, 'C', payload);
            AbilitySession.Log(
                $"d10_start_offer_sent revision={room.Current.Revision} packet={commit.PacketHash}");
            return true;
        }

        /// <summary>Host start is prospective only; clients consume it only after their own peer pass.</summary>
        internal bool AllowIncomingNativeStart(StartRequestPacket packet, byte[] wire = null,
            ulong[] expandedPlayers = null)
        {
            // Outside menus this is a round start. Without arena commits, only a replay of the
            // start packet is refused; with them, the pending round announcement must match.
            if (!GameSession.inMenus)
            {
                if (!OwnsMaps || !CommittedArena)
                    return initialPacketHash == null || initialPacketHash != PacketHash(packet);
                return ConsumeRound(packet, wire, expandedPlayers);
            }
            Poll(true);
            if (!GovernsStart) return true;
            string native = PacketHash(packet);
            string wireHash = wire == null ? native : PacketHash(wire);
            ulong[] players = expandedPlayers ?? NativePlayers(packet);
            // The pending commit must match this client, the wire hash and the player list.
            bool allow = Admitted && room.CanConsumeStart(unchecked((ulong)SteamClient.SteamId), wireHash, players);
            if (allow && room.Current is { } arenaSnapshot && UsesArenaCommit(arenaSnapshot))
                allow = rules.ResolveOnlineArena(room.PendingStart?.Arena ?? "", packet.currentLevel,
                    arenaSnapshot.Rules, arenaSnapshot.Mode.Mode, OwnsMaps, packet.nrOfPlayers) != null;
            // Draft picks are applied locally and must reproduce the received packet exactly, so
            // both sides agree on every pick.
            if (allow && room.Current?.Mode.Mode == GameMode.Draft)
                allow = AssignDraft(ref packet) && PacketHash(packet) == native;
            if (allow && expandedPlayers != null) expandedStart = (native, wireHash, players);
            if (!allow) AbilitySession.Log($"d10_start_rejected stage=incoming sequence={packet.seqNum}");
            return allow;
        }

        /// <summary>Re-validate and record the exact intact start produced by the distinct matchmaking lifecycle.</summary>
        internal bool FreezeNativeStart(StartRequestPacket packet)
        {
            Poll(true);
            if (!Admitted) return !GovernsStart;
            string native = PacketHash(packet);
            var expanded = expandedStart;
            // A recorded expanded start supplies the full roster and its wire hash in place of the
            // native ones.
            ulong[] players = expanded?.Raw == native ? expanded.Value.Players : NativePlayers(packet);
            if (expanded?.Raw == native) native = expanded.Value.Canonical;
            if (room.Current is { } arenaSnapshot && UsesArenaCommit(arenaSnapshot))
            {
                // The arena from the pending commit is resolved again and becomes firstArena for
                // CommitFirstArena.
                firstArena = rules.ResolveOnlineArena(room.PendingStart?.Arena ?? "", packet.currentLevel,
                    arenaSnapshot.Rules, arenaSnapshot.Mode.Mode, OwnsMaps, packet.nrOfPlayers);
                if (firstArena == null) return false;
            }
            OnlineRoomRules.StartCommit committed = room.ConsumeStart(unchecked((ulong)SteamClient.SteamId),
                native, players);
            if (committed == null)
            {
                AbilitySession.Log($"d10_start_rejected stage=freeze sequence={packet.seqNum}");
                return false;
            }
            // Colour slot i goes to players[i], following the roster order used in the commit.
            for (int slot = 0; slot < players.Length; slot++)
                matchColors.Add(players[slot], committed.Color(slot));
            expandedStart = null;
            // Stored as the start hash that later round announcements and out-of-menu replays are
            // checked against.
            initialPacketHash = committed.PacketHash;
            // The palette is hashed only for the log line, in player order.
            string palette = CanonicalData.Hash("boplreborn.d10.palette.v2", players.Select(player =>
                BoplReborn.Cosmetics.OnlineColorToken.Encode(matchColors[player])));
            string phase = ExperimentalMatch ? "d10_experimental_start" : "d10_classic_start";
            AbilitySession.Log($"{phase} mode={room.Frozen.Mode.Id} revision={room.Frozen.Revision} hash={room.Frozen.Hash} "
                + $"packet={committed.PacketHash} palette={palette} sequence={packet.seqNum} seed={packet.seed} level={packet.currentLevel}");
            return true;
        }

        internal bool TryMatchColor(ulong player, out string id) => matchColors.TryGetValue(player, out id);
        internal void TraceScene(string scene, int buildIndex)
        {
            // Logs scene loads only after a start has frozen, in online games, for build indices 6
            // and above.
            if (initialPacketHash != null && GameLobby.isOnlineGame && buildIndex >= 6)
                AbilitySession.Log(
                    $"d10_round_scene packet={initialPacketHash} scene={scene} level={GameSession.CurrentLevel()}");
        }

        internal static ulong[] NativePlayers(StartRequestPacket packet)
        {
            // Ids in seat order; any count other than 2 to 4 yields an empty array.
            switch (packet.nrOfPlayers)
            {
                case 2: return new[] { packet.p1_id, packet.p2_id };
                case 3: return new[] { packet.p1_id, packet.p2_id, packet.p3_id };
                case 4: return new[] { packet.p1_id, packet.p2_id, packet.p3_id, packet.p4_id };
                default: return System.Array.Empty<ulong>();
            }
        }

        private static string PacketHash(StartRequestPacket packet)
        {
            // The packet is re-encoded into a 105-byte buffer, so packets with equal encoded
            // fields share a hash whatever their origin.
            byte[] bytes = new byte[105];
            NetworkTools.EncodeStartRequest(ref bytes, packet);
            return PacketHash(bytes);
        }

        private static string PacketHash(byte[] bytes)
        {
            // SHA-256 of the bytes as hex. Wire and native hashes differ whenever the bytes
            // differ.
            using (SHA256 hash = SHA256.Create())
                return CanonicalData.Hex(hash.ComputeHash(bytes));
        }

        internal void Clear()
        {
            // Drops all lobby, room, draft and per-match state, and zeroes both timers so the next
            // Poll acts immediately. The transport stays open.
            compatible = roomWasAdmitted = false;
            observedLobby = observedOwner = 0;
            hostEpoch = System.Guid.Empty;
            observedRoster = null;
            matchColors.Clear(); initialPacketHash = null; expandedStart = null; ResetArenaWire();
            Draft = null; hostDraft = null;
            pollAt = retryAt = 0f;
            room.SetRoom(0, 0, System.Guid.Empty, System.Array.Empty<ulong>());
        }

        public void Dispose()
        {
            // Clears state first, then releases the channel and optional helpers. Nulling send
            // stops Poll, BindCatalog and editing from acting.
            Clear();
            lobbyMenu = null;
            channel?.Dispose();
            channel = null;
            mapNetwork?.Dispose();
            mapNetwork = null;
            expanded?.Dispose();
            expanded = null;
            providerGuards?.Dispose();
            providerGuards = null;
            send = null;
        }
    }
}
