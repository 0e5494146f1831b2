/*
 * Drives the plug-in's online rules room from start to finish inside a hosted run. Each test
 * builds a Steam lobby of the local player and one peer and opens the online lobby scene. It then
 * reads what the plug-in queued on the Entwined packet channel and feeds the peer's replies back
 * in. A packet's text is a room epoch, a newline, a one-letter kind and a payload, and
 * acknowledgement tokens are cut from the second line of a sent snapshot and echoed back. The
 * helpers share global state (the Steam client, SteamManager's lobby and the channel's static
 * lists), so Lobby must run before Deliver. Sent drains the queue on every call, and each test
 * ends with Leave in a finally block.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BoplReborn.Abilities;
using BoplReborn.Core;
using BoplReborn.Cosmetics;
using HarmonyLib;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace BoplReborn.Tests;

// The online rules room as the plug-in registers it, with a Steam lobby of the stand-in and a peer
// played here: its packets read from the channel's queue, its replies delivered, its member data set.
[Collection("plugin")]
public class OnlineTests
{
    /// <summary>
    /// MemberKey holds each member's fingerprint in lobby member data. EpochKey holds lobby data
    /// whose third colon-separated field is the room epoch.
    /// </summary>
    const string MemberKey = "boplreborn.d10.member.v6", EpochKey = "boplreborn.d10.epoch.v6";
    static readonly Friend Peer = new(76561198000000002UL, "Peer");
    static ulong Local => SteamClient.SteamId;
    /// <summary>
    /// Caller text is appended after the line that enables D10, so extra settings land in the same
    /// section; `without` names plug-in files left out of the run.
    /// </summary>
    static PluginRun Start(string config, params string[] without) =>
        new(PluginRun.Configured("[Development.Online]\nEnableD10 = true\n" + config), without);

    /// <summary>
    /// Looked up on every use; First throws if no loaded assembly is named Entwined.
    /// </summary>
    static Type Channel => AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "Entwined").GetType("Entwined.PacketChannel")!;

    // What the plug-in sent since the last call, as text.
    static List<string> Sent()
    {
        var queue = (System.Collections.IEnumerable)Channel.GetField("Sent")!.GetValue(null)!;
        var texts = queue.Cast<object>().Select(p => Encoding.UTF8.GetString((byte[])p.GetType().GetProperty("Body")!.GetValue(p)!)).ToList();
        // Clearing is what limits each call to packets sent since the last one; without it the
        // Single() assertions would also see earlier snapshots.
        queue.GetType().GetMethod("Clear")!.Invoke(queue, null);
        return texts;
    }

    // The peer's reply in the room's envelope, epoch taken from the lobby data.
    static void Deliver(PluginRun run, char kind, string payload = "")
    {
        // With the layout written in Lobby, "peer:local,peer:guid" splits on ':' into ["peer",
        // "local,peer", "guid"], so index 2 is the Guid in N form.
        var epoch = SteamManager.instance.currentLobby.GetData(EpochKey).Split(':')[2];
        var open = (System.Collections.IList)Channel.GetField("Open")!.GetValue(null)!;
        // Delivers to the most recently opened channel, with the peer as sender; an
        // acknowledgement arrives as "epoch\nA" followed by the token.
        Channel.GetMethod("Deliver")!.Invoke(open[open.Count - 1], [Encoding.UTF8.GetBytes(epoch + "\n" + kind + payload), (SteamId)Peer.Id]);
        // One frame lets the plug-in handle the packet before the caller asserts.
        run.Frames(1);
    }

    /// <summary>
    /// Single throws unless exactly one active label with this text sits in a text area. Unlike
    /// PluginRun.Click, this invokes onClick directly without a mouse and runs no frames.
    /// </summary>
    static void Click(string text)
    {
        // The editor's buttons hold their labels in a text area; the scene's own Back button doesn't.
        var label = Object.FindObjectsOfType<TextMeshProUGUI>().Single(l => l.text == text && l.gameObject.activeInHierarchy && l.transform.parent.name == "Visible text area");
        label.GetComponentInParent<CallOnHover>().onClick.Invoke();
    }

    static bool Shows(string text) => Object.FindObjectsOfType<TextMeshProUGUI>().Any(l => l.text == text && l.gameObject.activeInHierarchy);
    static LobbyRulesEditor Editor => Object.FindObjectsOfType<LobbyRulesEditor>().Single();
    /// <summary>
    /// Reads the editor's private onlineRoom field; Editor throws unless the scene holds exactly
    /// one LobbyRulesEditor.
    /// </summary>
    static OnlineRulesLobby Room => (OnlineRulesLobby)AccessTools.Field(typeof(LobbyRulesEditor), "onlineRoom").GetValue(Editor)!;

    // Steam, a lobby of the local player and the peer (who owns it when hostIsPeer), and the online lobby scene.
    static PluginRun Lobby(string config, bool hostIsPeer = false, string? fingerprint = null)
    {
        SteamClient.Init(1686940);
        // MapMaker.dll is left out because, with it present, the room is blocked as a
        // MapLoaderConflict (see the refused-rooms test).
        var run = Start(config, "MapMaker.dll");
        // Drains whatever the plug-in queued during startup, so tests see only the room's packets.
        Sent();
        // Blocks on the lobby's creation; Value throws if it yields null.
        Lobby lobby = SteamMatchmaking.CreateLobbyAsync(4).Result!.Value;
        SteamManager.instance.TryJoinLobby(lobby);
        lobby.AddMember(Peer);
        // Registers the peer as a connected player alongside its lobby membership.
        SteamManager.instance.connectedPlayers.Add(new SteamConnection { id = Peer.Id, Connection = 2u, Connected = true });
        if (hostIsPeer)
        {
            // Only the owner writes lobby data here, so the peer's room epoch is written before the lobby is handed on.
            lobby.SetData(EpochKey, $"{Peer.Id}:{Local},{Peer.Id}:{Guid.NewGuid():N}");
            lobby.Owner = Peer;
        }
        // The main menu's Online button loads the online lobby scene, where the room starts.
        GameObject.Find("Online").GetComponent<CallOnHover>().onClick.Invoke();
        run.Frames(2);
        // Runs after two frames so the local member's fingerprint is already published. The peer
        // copies it, which makes the builds match, unless a fingerprint is passed, as the mismatch
        // test does.
        lobby.SetMemberData(Peer, MemberKey, fingerprint ?? lobby.GetMemberData(new Friend(Local), MemberKey));
        run.Frames(20);
        return run;
    }

    static void Leave()
    {
        // The conditional access skips leaving when no SteamManager instance exists.
        SteamManager.instance?.LeaveLobby();
        SteamClient.Shutdown();
    }

    static string Packet(StartRequestPacket packet, out byte[] bytes)
    {
        // The request is encoded into a 105-byte buffer and hashed with SHA-256 in the hex form a
        // commit carries; the bytes are returned so the peer-owner test can replay the request.
        bytes = new byte[105];
        NetworkTools.EncodeStartRequest(ref bytes, packet);
        return CanonicalData.Hex(SHA256.HashData(bytes));
    }

    // Job 15: with EnableD10 on, the owner's room goes from the lobby to a started match with the peer.
    [Fact]
    public void RoomStartsAMatchOnceThePeerAcknowledgesTheOwnersRules()
    {
        // The finally block runs Leave even when an assertion fails, so Steam and the lobby don't
        // carry into the next test in the collection.
        try
        {
            using var run = Lobby("");
            Assert.Contains("event=d10_transport_registered version=1.1.0", run.Log);
            Assert.True(GameObject.Find("Reborn host crown").GetComponent<UnityEngine.UI.Image>().enabled);
            var snapshot = Sent().Single();
            Assert.Contains("\nS1:", snapshot);
            Assert.Contains("reborn.mode.classic", snapshot);
            // The second line starts with "S1:", so dropping its first character leaves the
            // acknowledgement token, for example "1:…".
            var ack = snapshot.Split('\n')[1][1..];
            var handler = Object.FindObjectsOfType<CharacterSelectHandler_online>().Single();
            // Readies the local player, so the peer's acknowledgement is the only remaining gate.
            handler.characterSelectBox.OnEnterReady();
            run.Frames(2);
            // Before the peer acknowledges, the start is refused and the editor says why.
            GameObject.Find("StartButton").GetComponent<CallOnHover>().onClick.Invoke();
            Assert.Equal("ChSelect_online", SceneManager.GetActiveScene().name);
            Assert.True(Shows("Waiting for compatible players"));
            // Closes the editor page before the acknowledgement arrives.
            Click("Back");
            Deliver(run, 'A', ack);
            Assert.Contains($"event=d10_ack revision=1 sender={Peer.Id} all=True", run.Log);
            run.Click("Start");
            run.Frames(1);
            Assert.Equal("Level1", SceneManager.GetActiveScene().name);
            // The commit names the acknowledged revision and the exact start request the peer was sent.
            var commit = Sent().Single().Split('\n');
            // The commit's second line is 'C' plus the token; the third is the hash of the one
            // start request SteamManager sent.
            Assert.Equal(['C' + ack, CanonicalData.Hex(SHA256.HashData(SteamManager.instance.sent.Single()))], commit[1..3]);
            Assert.Contains("event=d10_classic_start mode=reborn.mode.classic revision=1", run.Log);
            Assert.Equal(Peer.Id.Value, SteamManager.startParameters.p2_id);
        }
        finally { Leave(); }
    }

    [Fact]
    public void OwnersDraftNeedsANewAcknowledgementAndTakesBansAndPicksFromBothSides()
    {
        // One ability per player makes the draft end after 8 turns; finally restores 3.
        Settings.Get().NumberOfAbilities = 1;
        try
        {
            using var run = Lobby("ExperimentalGameplay = true\n");
            // Acknowledges revision 1 at once, so the later refusal can only come from the edit.
            Deliver(run, 'A', Sent().Single().Split('\n')[1][1..]);
            Click("Modes");
            Click("Draft");
            // The edit is a new revision, and the peer's acknowledgement of the first no longer counts.
            var snapshot = Sent().Single();
            Assert.Contains("\nS2:", snapshot);
            Assert.Contains("reborn.mode.draft", snapshot);
            Click("Back");
            Object.FindObjectsOfType<CharacterSelectHandler_online>().Single().characterSelectBox.OnEnterReady();
            run.Frames(2);
            GameObject.Find("StartButton").GetComponent<CallOnHover>().onClick.Invoke();
            Assert.True(Shows("Waiting for compatible players"));
            // No draft begins while the current revision is unacknowledged.
            Assert.Null(Room.Draft);
            Click("Back");
            var ack = snapshot.Split('\n')[1][1..];
            Deliver(run, 'A', ack);
            GameObject.Find("StartButton").GetComponent<CallOnHover>().onClick.Invoke();
            var draft = Room.Draft!;
            Assert.Equal(DraftPhase.Bans, draft.Phase);
            Assert.Equal("ChSelect_online", SceneManager.GetActiveScene().name);
            // Drains the queue so each loop pass sees only its own action's packet.
            Sent();
            // Each pass takes the first unblocked tile. The local player picks through the room,
            // and the peer sends an 'X' packet of token, turn and tile. Each action republishes
            // the full encoded action list.
            while (draft.Phase != DraftPhase.Complete)
            {
                var id = draft.Tiles.First(tile => draft.Block(tile) == DraftBlock.None);
                if (draft.ActivePlayer == Local) Room.PickDraft(id);
                else Deliver(run, 'X', $"{ack}\n{draft.Turn}\n{id}");
                Assert.EndsWith("\n" + draft.EncodeActions(), Sent().Last());
            }
            Assert.Equal(8, draft.Turn);
            GameObject.Find("StartButton").GetComponent<CallOnHover>().onClick.Invoke();
            run.Frames(1);
            var packet = SteamManager.startParameters;
            // The local owner sits in seat 1 and the peer in seat 2.
            Assert.Equal(AbilitySession.OnlineAbilityIndex(draft.Pick(Local, 0)), packet.p1_ability1);
            Assert.Equal(AbilitySession.OnlineAbilityIndex(draft.Pick(Peer.Id, 0)), packet.p2_ability1);
            // The commit carries the acknowledged revision, the packet, each seat's colour and the first arena.
            var commit = Sent().Single().Split('\n');
            var rules = LocalMatchRules.Instance!;
            // Colours are sampled for the seats in the order [Local, Peer] and joined with '|'.
            Assert.Equal(['C' + ack, Packet(packet, out _), string.Join("|", CosmeticsModule.SampleOnlineColors([Local, Peer.Id]).Select(OnlineColorToken.Encode)),
                rules.ArenaIdentity(rules.StockArena(packet.currentLevel))], commit[1..]);
            Assert.Contains("event=d10_experimental_start mode=reborn.mode.draft revision=2", run.Log);
            Assert.Equal(packet.currentLevel + 6, SceneManager.GetActiveScene().buildIndex);
        }
        finally { Settings.Get().NumberOfAbilities = 3; Leave(); }
    }

    [Fact]
    public void PeerOwnersRoomIsReadOnlyItsDraftIsReplayedAndItsCommitConsumedOnce()
    {
        Settings.Get().NumberOfAbilities = 1;
        try
        {
            using var run = Lobby("ExperimentalGameplay = true\n", hostIsPeer: true);
            // Before the owner's snapshot arrives, the member sends only 'Q' packets.
            Assert.Equal(["Q"], Sent().Select(text => text.Split('\n')[1]).Distinct());
            var rules = LocalMatchRules.Instance!;
            var mode = new ModeSettings(GameMode.Draft);
            var snapshot = new OnlineRoomRules.Snapshot(1, mode, MatchRules.Vanilla);
            Deliver(run, 'S', snapshot.Encode());
            // The member answers a snapshot with 'A' and that snapshot's acknowledgement token.
            Assert.EndsWith("\nA" + snapshot.Acknowledgement, Sent().Last());
            // A member who doesn't own the lobby sees the owner's rules and can't change them.
            Click("Modes");
            Assert.True(Shows("Read only"));
            Click("Reborn");
            // Choosing a mode as a member leaves the room's rules hash unchanged and sends no
            // snapshot.
            Assert.Equal(snapshot.Hash, Room.Current!.Hash);
            Assert.DoesNotContain(Sent(), text => text.Contains("\nS"));
            Click("Back");
            // The owner publishes the draft as it runs; the member replays both sides' actions.
            var epoch = Guid.ParseExact(SteamManager.instance.currentLobby.GetData(EpochKey).Split(':')[2], "N");
            // Rebuilds the owner's draft from the same seats, abilities, mode and epoch, and runs
            // it to completion by timeouts to get the full action list.
            var owners = new OnlineDraft([Local, Peer.Id], rules.Abilities, mode, 1, epoch);
            while (owners.Phase != DraftPhase.Complete) owners.Timeout();
            var actions = owners.EncodeActions().Split('|');
            // Only the first three actions are sent, so the member stops at turn 3.
            Deliver(run, 'D', $"{snapshot.Acknowledgement}\n1\n20\n{string.Join("|", actions.Take(3))}");
            Assert.Equal(3, Room.Draft!.Turn);
            // The full list repeats the prefix already applied and carries the member to
            // completion.
            Deliver(run, 'D', $"{snapshot.Acknowledgement}\n1\n20\n{string.Join("|", actions)}");
            Assert.Equal(DraftPhase.Complete, Room.Draft!.Phase);
            Assert.Equal(owners.Pick(Local, 0), Room.Draft.Pick(Local, 0));
            // Here the peer owns the lobby, so it takes seat 1 and colours are sampled in the
            // order [Peer, Local].
            var packet = new StartRequestPacket { seqNum = 1, nrOfPlayers = 2, nrOfAbilites = 1, p1_id = Peer.Id, p2_id = Local,
                p1_ability1 = AbilitySession.OnlineAbilityIndex(owners.Pick(Peer.Id, 0)), p2_ability1 = AbilitySession.OnlineAbilityIndex(owners.Pick(Local, 0)) };
            var colors = CosmeticsModule.SampleOnlineColors([Peer.Id, Local]);
            // The commit ties the token to the exact request bytes, the seat colours and an arena.
            var commit = new OnlineRoomRules.StartCommit(snapshot.Acknowledgement, Packet(packet, out var bytes), colors, rules.ArenaIdentity(rules.StockArena(0)));
            Deliver(run, 'C', commit.Encode());
            var socket = new SteamSocket();
            // OnMessage takes a pointer and a length, so the bytes are copied to unmanaged memory
            // and freed afterwards.
            void Request()
            {
                var pointer = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, pointer, bytes.Length);
                socket.OnMessage(pointer, bytes.Length);
                Marshal.FreeHGlobal(pointer);
            }
            Request();
            // The request alone doesn't start the match until the local player is ready.
            Assert.Equal("ChSelect_online", SceneManager.GetActiveScene().name);
            Object.FindObjectsOfType<CharacterSelectHandler_online>().Single().characterSelectBox.OnEnterReady();
            run.Frames(3);
            Assert.Equal("Level1", SceneManager.GetActiveScene().name);
            Assert.Contains("event=d10_experimental_start mode=reborn.mode.draft revision=1", run.Log);
            Assert.True(AbilitySession.TryOnlineMatchColor(Peer.Id, out var peerColor));
            // The peer's colour is the one sampled for its seat, the first one.
            Assert.Equal(colors[0], peerColor);
            // The same commit doesn't start a second time.
            var match = Object.FindObjectsOfType<GameSessionHandler>().Single();
            // Forcing a second start must not replace the running session, since the commit is
            // consumed once.
            CharacterSelectHandler_online.ForceStartGame();
            run.Frames(1);
            Assert.Same(match, Object.FindObjectsOfType<GameSessionHandler>().Single());
        }
        finally { Settings.Get().NumberOfAbilities = 3; Leave(); }
    }

    // The editor's online status page for what Steam and the loader left in the room.
    static void StatusPage(PluginRun run, string status)
    {
        // Opens the online scene and its Modes page, where a blocked room explains itself.
        GameObject.Find("Online").GetComponent<CallOnHover>().onClick.Invoke();
        run.Frames(2);
        Click("Modes");
        Assert.True(Shows("Online lobby"));
        Assert.True(Shows(status));
        Assert.True(Shows("Check Reborn and dependency versions"));
    }

    [Fact]
    public void RefusedRoomsSayWhyOnTheStatusPage()
    {
        // A default run keeps MapMaker.dll, so the Map Loader's owner blocks D10.
        using (var run = Start(""))
        {
            Assert.Contains("event=d10_plugins_blocked owners=com.MLT.MapLoader", run.Log);
            Assert.Contains("event=d10_status state=MapLoaderConflict", run.Log);
            StatusPage(run, "Map Loader has a separate online start");
        }
        // Leaving out Entwined.dll as well removes the transport, so none is registered.
        using (var run = Start("", "MapMaker.dll", "Entwined.dll"))
        {
            Assert.Contains("event=d10_status state=TransportUnavailable", run.Log);
            Assert.DoesNotContain("d10_transport_registered", run.Log);
            StatusPage(run, "D10 needs EntwinedFixed 1.1.0");
        }
        try
        {
            // An owner whose build or plug-ins differ publishes another fingerprint: its room isn't joined.
            using var run = Lobby("", hostIsPeer: true, fingerprint: new string('a', 64));
            Assert.Contains("event=d10_status state=PeerMismatch", run.Log);
            // No packets are sent to a room whose fingerprint differs.
            Assert.Empty(Sent());
            Click("Modes");
            Assert.True(Shows("Player builds or mods differ"));
        }
        finally { Leave(); }
    }
}
