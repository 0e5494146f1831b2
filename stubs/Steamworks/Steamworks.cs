// Stand-in for the Steam client library (Facepunch.Steamworks): one local user, friends and the invite overlay; nothing is contacted.
namespace Steamworks
{
    public partial struct SteamId
    {
        public ulong Value;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public override string ToString() => Value.ToString();
    }

    public static partial class SteamClient
    {
        public static bool IsValid { get; private set; }
        // The local user; a test may pick another id before Init.
        public static SteamId SteamId { get; set; } = 76561198000000001UL;

        public static void Init(uint appid, bool asyncCallbacks = true) => IsValid = true;
        public static void Shutdown() => IsValid = false;
    }

    public partial struct Friend
    {
        public SteamId Id;
        // A test may name its peer; nothing here shows names.
        public Friend(SteamId id, string name = null) { Id = id; }
        public bool IsMe => Id.Value == SteamClient.SteamId.Value;
    }

    public static partial class SteamFriends
    {
        // There is no overlay to open here: each request is recorded.
        public static readonly System.Collections.Generic.List<SteamId> InviteOverlays = new System.Collections.Generic.List<SteamId>();
        public static void OpenGameInviteOverlay(SteamId lobbyId) => InviteOverlays.Add(lobbyId);
    }
}
