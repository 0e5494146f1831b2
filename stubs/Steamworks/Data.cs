// Stand-in for the Steam client library's data types (Facepunch.Steamworks): lobbies kept in memory, connections and identities.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Steamworks.Data
{
    public partial struct Connection
    {
        public uint Id;
        public static implicit operator Connection(uint id) => new Connection { Id = id };
        public override string ToString() => Id.ToString();
    }

    public partial struct NetIdentity
    {
        public SteamId SteamId { get; set; }
    }

    public partial struct Lobby
    {
        sealed class State
        {
            public Friend Owner;
            public readonly List<Friend> Members = new List<Friend>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public readonly Dictionary<(ulong, string), string> MemberData = new Dictionary<(ulong, string), string>();
        }

        static readonly Dictionary<ulong, State> lobbies = new Dictionary<ulong, State>();
        static ulong nextId = 109775240000000001UL;

        public SteamId Id { get; }
        public Lobby(SteamId id) { Id = id; }

        State Find() => lobbies.TryGetValue(Id, out State state) ? state : null;

        // Makes a lobby owned by the local user, the only member at first; the stand-in sets no member limit.
        internal static Lobby Create()
        {
            var state = new State { Owner = new Friend(SteamClient.SteamId) };
            state.Members.Add(state.Owner);
            lobbies[nextId] = state;
            return new Lobby(nextId++);
        }

        public Friend Owner
        {
            get => Find()?.Owner ?? default;
            // Only the owner may hand the lobby on, and only to a member.
            set { State s = Find(); if (s != null && s.Owner.IsMe && s.Members.Any(m => m.Id.Value == value.Id.Value)) s.Owner = value; }
        }
        public IEnumerable<Friend> Members => Find()?.Members.ToArray() ?? new Friend[0];
        public bool IsOwnedBy(SteamId id) => Find() is State s && s.Owner.Id.Value == id.Value;

        public string GetData(string key) => Find() is State s && s.Data.TryGetValue(key, out string v) ? v : "";
        // As on Steam, only the owner writes lobby data.
        public bool SetData(string key, string value)
        {
            State s = Find();
            if (s == null || !s.Owner.IsMe || key == null) return false;
            s.Data[key] = value ?? "";
            return true;
        }
        public bool SetJoinable(bool joinable) => Find() is State s && s.Owner.IsMe;

        public string GetMemberData(Friend member, string key)
            => Find() is State s && s.MemberData.TryGetValue((member.Id.Value, key), out string v) ? v : "";
        // Each member writes only its own data.
        public void SetMemberData(string key, string value) => SetMemberData(new Friend(SteamClient.SteamId), key, value);
        // Test hook: what a remote member publishes.
        public void SetMemberData(Friend member, string key, string value)
        {
            State s = Find();
            if (s != null && s.Members.Any(m => m.Id.Value == member.Id.Value)) s.MemberData[(member.Id.Value, key)] = value ?? "";
        }

        // Test hook: a remote player joining.
        public void AddMember(Friend member)
        {
            State s = Find();
            if (s != null && !s.Members.Any(m => m.Id.Value == member.Id.Value)) s.Members.Add(member);
        }
        public void Leave()
        {
            State s = Find();
            if (s == null) return;
            s.Members.RemoveAll(m => m.IsMe);
            // Steam hands a lobby whose owner left to a remaining member.
            if (s.Members.Count == 0) lobbies.Remove(Id);
            else if (s.Owner.IsMe) s.Owner = s.Members[0];
        }
    }
}

namespace Steamworks
{
    public static partial class SteamMatchmaking
    {
        public static Task<Data.Lobby?> CreateLobbyAsync(int maxMembers = 100)
            => Task.FromResult<Data.Lobby?>(Data.Lobby.Create());
    }
}
