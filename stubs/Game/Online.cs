// Stand-in for the game: the Steam lobby manager, its packets, peers, replay host and the DLC check.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial struct StartRequestPacket
{
    public uint seqNum, seed;
    public byte nrOfPlayers, currentLevel, nrOfAbilites;
    public ulong p1_id, p2_id, p3_id, p4_id;
    public byte p1_ability1, p1_ability2, p1_ability3, p2_ability1, p2_ability2, p2_ability3;
    public byte p3_ability1, p3_ability2, p3_ability3, p4_ability1, p4_ability2, p4_ability3;
}

public partial class SteamConnection
{
    public SteamId id;
    public Connection Connection;
    public bool Connected, hasAvatar;
}

// The purchase check: nothing in the game grants ownership; only a test's own call may.
public partial class DLC
{
    bool owned;
    public bool HasDLC() { return owned; }
    public void SetOwnedForTest(bool value) { owned = value; }
}

public static partial class NetworkTools
{
    public const byte StartRequestType = 1, LobbyReadyType = 2;
    public static void EncodeStartRequest(ref byte[] buffer, StartRequestPacket packet)
    {
        if (buffer == null || buffer.Length < 105) buffer = new byte[105];
        buffer[0] = StartRequestType;
        BitConverter.GetBytes(packet.seqNum).CopyTo(buffer, 1);
        BitConverter.GetBytes(packet.seed).CopyTo(buffer, 5);
        buffer[9] = packet.nrOfPlayers; buffer[10] = packet.currentLevel; buffer[11] = packet.nrOfAbilites;
        ulong[] ids = { packet.p1_id, packet.p2_id, packet.p3_id, packet.p4_id };
        for (int i = 0; i < 4; i++) BitConverter.GetBytes(ids[i]).CopyTo(buffer, 12 + 8 * i);
        byte[] abilities = { packet.p1_ability1, packet.p1_ability2, packet.p1_ability3, packet.p2_ability1, packet.p2_ability2, packet.p2_ability3,
            packet.p3_ability1, packet.p3_ability2, packet.p3_ability3, packet.p4_ability1, packet.p4_ability2, packet.p4_ability3 };
        abilities.CopyTo(buffer, 44);
    }
    public static StartRequestPacket ReadStartRequest(byte[] data, ref byte[] colors, ref byte[] teams, ref byte[] settings)
    {
        StartRequestPacket packet = new StartRequestPacket
        {
            seqNum = BitConverter.ToUInt32(data, 1), seed = BitConverter.ToUInt32(data, 5),
            nrOfPlayers = data[9], currentLevel = data[10], nrOfAbilites = data[11],
            p1_id = BitConverter.ToUInt64(data, 12), p2_id = BitConverter.ToUInt64(data, 20),
            p3_id = BitConverter.ToUInt64(data, 28), p4_id = BitConverter.ToUInt64(data, 36),
            p1_ability1 = data[44], p1_ability2 = data[45], p1_ability3 = data[46], p2_ability1 = data[47], p2_ability2 = data[48], p2_ability3 = data[49],
            p3_ability1 = data[50], p3_ability2 = data[51], p3_ability3 = data[52], p4_ability1 = data[53], p4_ability2 = data[54], p4_ability3 = data[55],
        };
        Array.Copy(data, 56, colors, 0, Math.Min(colors.Length, 4));
        Array.Copy(data, 60, teams, 0, Math.Min(teams.Length, 8));
        Array.Copy(data, 68, settings, 0, Math.Min(settings.Length, 2));
        return packet;
    }
    public static void EncodeLobbyReadyPacket(ref byte[] buffer, byte color, byte team, int ability1, int ability2, int ability3)
    {
        buffer = new byte[] { LobbyReadyType, color, team, (byte)ability1, (byte)ability2, (byte)ability3 };
    }
}

public partial class SteamSocket
{
    public void OnMessage(IntPtr data, int size)
    {
        byte[] bytes = new byte[size];
        Marshal.Copy(data, bytes, 0, size);
        if (size >= 105 && bytes[0] == NetworkTools.StartRequestType)
        {
            byte[] colors = new byte[4], teams = new byte[8], settings = new byte[2];
            SteamManager.startParameters = NetworkTools.ReadStartRequest(bytes, ref colors, ref teams, ref settings);
            CharacterSelectHandler_online.startReceived = true;
            CharacterSelectHandler_online.TryStartGame(true);
        }
    }
}

public partial class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public static StartRequestPacket startParameters;
    public static bool LocalPlayerIsLobbyOwner { get { return instance != null && instance.currentLobby.IsOwnedBy(SteamClient.SteamId); } }
    public Lobby currentLobby;
    public List<SteamConnection> connectedPlayers = new List<SteamConnection>();
    public DLC dlc = new DLC();
    public NamedSpriteList abilityIcons { get; set; }
    public readonly List<byte[]> sent = new List<byte[]>();

    void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }
    public void OnLevelWasLoaded(int level) { GameSession.inMenus = level < 6; }
    void Send(byte[] buffer)
    {
        // This stub sends nothing over the network. It adds the same buffer to sent once for each
        // player marked Connected, where the game sends the packet to those players over their
        // Steam connections.
        foreach (SteamConnection player in connectedPlayers) if (player.Connected) sent.Add(buffer);
    }
    public void HostGame()
    {
        byte[] buffer = new byte[105];
        startParameters.seqNum++;
        startParameters.nrOfPlayers = (byte)(connectedPlayers.Count + 1);
        startParameters.nrOfAbilites = (byte)Settings.Get().NumberOfAbilities;
        // The host takes the first seat, the connected players the next ones in order.
        startParameters.p1_id = SteamClient.SteamId;
        startParameters.p2_id = connectedPlayers.Count > 0 ? connectedPlayers[0].id.Value : 0UL;
        startParameters.p3_id = connectedPlayers.Count > 1 ? connectedPlayers[1].id.Value : 0UL;
        startParameters.p4_id = connectedPlayers.Count > 2 ? connectedPlayers[2].id.Value : 0UL;
        NetworkTools.EncodeStartRequest(ref buffer, startParameters);
        Send(buffer);
    }
    public void HostNextLevel()
    {
        byte[] buffer = new byte[105];
        startParameters.seqNum++;
        startParameters.currentLevel = GameSession.NextLevel();
        NetworkTools.EncodeStartRequest(ref buffer, startParameters);
        Send(buffer);
        ForceLoadNextLevel();
    }
    public void ForceLoadNextLevel()
    {
        GameSession.SetCurrentLevel(startParameters.currentLevel);
        GameSessionHandler.LoadNextLevelScene();
    }
    public byte[] EncodeCurrentStartParameters_forReplay()
    {
        byte[] buffer = new byte[105];
        NetworkTools.EncodeStartRequest(ref buffer, startParameters);
        return buffer;
    }
    public void BroadcastAbilityChoiceUpdate(int ability1, int ability2, int ability3)
    {
        byte[] buffer = null;
        NetworkTools.EncodeLobbyReadyPacket(ref buffer, 0, 0, ability1, ability2, ability3);
        Send(buffer);
    }
    public void LeaveLobby()
    {
        currentLobby.Leave();
        currentLobby = default(Lobby);
        connectedPlayers.Clear();
        GameLobby.isOnlineGame = false;
    }
    public void OnGameLobbyJoinRequestedCallback(Lobby lobby, SteamId friend) { TryJoinLobby(lobby); }
    public void TryJoinLobby(Lobby lobby)
    {
        currentLobby = lobby;
        currentLobby.AddMember(new Friend(SteamClient.SteamId));
        GameLobby.isOnlineGame = true;
    }
    public void StartMatchmaking() { GameLobby.isOnlineGame = true; }
}

public partial class Host : MonoBehaviour
{
    // Replays and input packets go nowhere here; the plug-in hooks these calls.
    public void RecordReplayFrame() { }
    public void SaveReplay() { }
    public void BroadcastInputPacket() { }
    public void ReadPacket(byte[] packet) { }
}

public partial class SteamFrameButton : MonoBehaviour
{
    public Image image;
}

public partial class SteamFrame : MonoBehaviour
{
    private SteamFrameButton SelfSquare;
    private List<SteamFrameButton> squares = new List<SteamFrameButton>();
    private SteamManager steamState;
    public UnityEngine.Color selected = UnityEngine.Color.white, unselected = UnityEngine.Color.gray;
    public void UpdateSquareColors(int selectedIndex)
    {
        if (steamState == null) steamState = SteamManager.instance;
        if (SelfSquare != null && SelfSquare.image != null) SelfSquare.image.color = selectedIndex < 0 ? selected : unselected;
        for (int i = 0; i < squares.Count; i++) if (squares[i] != null && squares[i].image != null) squares[i].image.color = i == selectedIndex ? selected : unselected;
    }
}
