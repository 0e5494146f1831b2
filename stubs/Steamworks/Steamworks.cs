// Stand-in for the Steam client library (Facepunch.Steamworks): one local user, friends and the invite overlay; nothing is contacted.
using System.Collections.Generic;

namespace Steamworks
{
    public partial struct SteamId
    {
        public ulong Value;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public bool IsValid => Value != 0;
        public override string ToString() => Value.ToString();
    }

    public static partial class SteamClient
    {
        public static bool IsValid { get; private set; }
        // The local user; a test may pick another id or name before Init.
        public static SteamId SteamId { get; set; } = 76561198000000001UL;
        public static string Name { get; set; } = "Local Player";

        public static void Init(uint appid, bool asyncCallbacks = true) => IsValid = true;
        public static void Shutdown() => IsValid = false;
    }

    public partial struct Friend
    {
        static readonly Dictionary<ulong, string> names = new Dictionary<ulong, string>();
        public SteamId Id;
        public Friend(SteamId id) { Id = id; }
        // A test names a remote player once; the name is kept for every Friend with that id.
        public Friend(SteamId id, string name) { Id = id; names[id] = name; }
        public string Name => Id.Value == SteamClient.SteamId.Value ? SteamClient.Name
            : names.TryGetValue(Id, out string name) ? name : Id.ToString();
        public bool IsMe => Id.Value == SteamClient.SteamId.Value;
        public override string ToString() => Name;
    }

    public static partial class SteamFriends
    {
        // Every overlay opened, for tests to read.
        public static readonly List<SteamId> InviteOverlays = new List<SteamId>();
        public static void OpenGameInviteOverlay(SteamId lobbyId) => InviteOverlays.Add(lobbyId);
    }
}
