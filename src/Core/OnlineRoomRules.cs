namespace BoplReborn.Core;

using BoplReborn.Cosmetics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Room-side rule state: who may publish, which snapshot members confirmed, and the one start
/// awaiting consumption. Any change to lobby, owner, epoch or roster discards all of it.
/// </summary>
internal sealed class OnlineRoomRules
{
    internal const int Protocol=8;
    internal const int MaxWireSeats=16;
    internal const int MaxWireCharacters=16000;
    private readonly HashSet<ulong> members=new();
    private readonly HashSet<ulong> acknowledged=new();
    private StartCommit? pendingStart;
    internal ulong Owner{get;private set;}
    internal ulong Lobby{get;private set;}
    internal Guid Epoch{get;private set;}
    internal Snapshot? Current{get;private set;}
    internal Snapshot? Frozen{get;private set;}
    internal StartCommit? PendingStart=>pendingStart;
    /// <summary>
    /// Needs at least two members, so a room of one is never fully acknowledged. Every member,
    /// owner included, must be in the acknowledged set.
    /// </summary>
    internal bool AllAcknowledged=>Current!=null&&members.Count>1&&
        members.SetEquals(acknowledged);

    internal sealed class Snapshot
    {
        internal Snapshot(int revision,ModeSettings mode,MatchRules rules)
        {Revision=revision;Mode=mode;Rules=rules;Hash=mode.Hash(rules.Hash);}
        internal int Revision{get;}
        internal ModeSettings Mode{get;}
        internal MatchRules Rules{get;}
        internal string Hash{get;}
        /// <summary>
        /// For revision 3 this is "3:" followed by the combined hash. Acknowledgements and start
        /// commits must match it exactly.
        /// </summary>
        internal string Acknowledgement=>Revision.ToString(
            CultureInfo.InvariantCulture)+":"+Hash;
        internal string Encode()=>Acknowledgement+"\n"+Mode.Serialize()+"\n"+
            Rules.Serialize();
        internal static Snapshot? Decode(string wire)
        {
            // Cap the length before splitting, so oversized input is never split.
            if(wire.Length>MaxWireCharacters)return null;
            var parts=wire.Split('\n');
            if(parts.Length!=3)return null;var revision=parts[0].Split(':');
            // NumberStyles.None rejects signs and spaces, and revisions start at 1.
            if(revision.Length!=2||!int.TryParse(revision[0],NumberStyles.None,
                CultureInfo.InvariantCulture,out var value)||value<=0)return null;
            try
            {
                // Re-encoding must reproduce the wire exactly, so a leading zero or a hash that
                // differs from the recomputed one is rejected.
                var decoded=new Snapshot(value,ModeSettings.Parse(parts[1]),
                    MatchRules.Parse(parts[2]));
                // Online rounds never use Training; reject it at the authority
                // boundary instead of standing up an impossible eight-round match.
                return decoded.Mode.Mode==GameMode.Training||
                    decoded.Encode()!=wire?null:decoded;
            }
            catch(Exception error)when(error is ArgumentException or
                OverflowException or FormatException){return null;}
        }
    }

    internal sealed class StartCommit
    {
        private readonly string[] colors;
        internal string Revision{get;}
        internal string PacketHash{get;}
        internal string Arena{get;}
        internal int Count=>colors.Length;
        internal string Color(int slot)=>colors[slot];
        internal StartCommit(string revision,string packetHash,
            IEnumerable<string> palette,string arena="")
        {Revision=revision;PacketHash=packetHash;Arena=arena;
            // Reject a stale or malicious cosmetic id. Never substitute a local
            // colour: both hosts must start from the identical committed palette.
            colors=palette.Select(id=>OnlineColorToken.TryPreset(id,out _)?id:
                null!).ToArray();}

        internal string Encode()=>Revision+"\n"+PacketHash+"\n"+
            string.Join("|",colors.Select(OnlineColorToken.Encode))+"\n"+Arena;

        internal static StartCommit? Decode(string payload)
        {
            if(payload.Length>800)return null;var parts=payload.Split('\n');
            if(parts.Length!=4||!CanonicalData.IsHash(parts[1]))return null;
            var colours=parts[2].Split('|');
            // Between two and sixteen colour tokens, one per seat.
            if(colours.Length<2||colours.Length>MaxWireSeats)return null;
            var decoded=new StartCommit(parts[0],parts[1],
                colours.Select(OnlineColorToken.Decode),parts[3]);
            // A peer must encode the exact same canonical colour names.
            return decoded.Encode()==payload?decoded:null;
        }
    }

    internal void SetRoom(ulong lobby,ulong owner,Guid epoch,
        IEnumerable<ulong> roster)
    {var list=roster.ToArray();
        // A zero lobby or owner, an empty epoch, or an owner outside the roster leaves the room
        // cleared, so IsMember is false for everyone.
        if(lobby==0||owner==0||epoch==Guid.Empty||!list.Contains(owner))
        {Owner=Lobby=0;Epoch=Guid.Empty;members.Clear();}
        else if(Lobby!=lobby||Owner!=owner||Epoch!=epoch||
            !members.SetEquals(list)){Lobby=lobby;Owner=owner;Epoch=epoch;
            members.Clear();members.UnionWith(list);}
        else return;
        // Reached only when the room changed or was cleared, so nothing from the previous room
        // carries over. An identical call returns early and keeps acknowledgements.
        Current=Frozen=null;pendingStart=null;acknowledged.Clear();
    }
    internal bool IsMember(ulong player)=>Lobby!=0&&members.Contains(player);
    /// <summary>
    /// The length check rejects duplicates. [A, A, B] has three entries against two members, though
    /// SetEquals alone would pass.
    /// </summary>
    internal bool MatchesRoster(ulong[] players)=>
        players.Length==members.Count&&members.SetEquals(players);
    /// <summary>
    /// The header is 32 hex digits of the epoch, a newline and the kind char, so the payload starts
    /// at index 34.
    /// </summary>
    internal string Envelope(char kind,string payload)=>
        Epoch.ToString("N")+"\n"+kind+payload;
    /// <summary>
    /// A message holds at most the 34-char header plus MaxWireCharacters. Messages from another
    /// epoch or from non-members are dropped.
    /// </summary>
    internal bool ReadEnvelope(ulong sender,string message,out char kind,
        out string payload)
    {kind=default;payload="";if(!IsMember(sender)||
        message.Length<34||message.Length>34+MaxWireCharacters||message[32]!='\n'||
        !Guid.TryParseExact(message[..32],"N",out var epoch)||epoch!=Epoch)
            return false;
        kind=message[33];payload=message[34..];return true;}
    internal static bool SameClient(string expected,string advertised)=>
        CanonicalData.IsHash(expected)&&string.Equals(expected,advertised,
            StringComparison.Ordinal);

    /// <summary>
    /// Only the owner publishes, and only while nothing is frozen or pending.
    /// </summary>
    internal bool Publish(ulong sender,ModeSettings mode,MatchRules rules)
    {if(sender!=Owner||!IsMember(sender)||Frozen!=null||pendingStart!=null||
        mode.Mode==GameMode.Training)return false;
        // Refuse to wrap the revision past int.MaxValue.
        var revision=Current?.Revision??0;if(revision==int.MaxValue)return false;
        var next=new Snapshot(revision+1,mode,rules);
        // Owner keeps its own acknowledgement; only a materially changed
        // snapshot therefore invalidates the room for other members.
        if(next.Hash==Current?.Hash||next.Encode().Length>MaxWireCharacters)
            return false;Current=next;acknowledged.Clear();acknowledged.Add(Owner);
        return true;}

    /// <summary>
    /// The revision must strictly increase, so replayed or reordered snapshots are ignored.
    /// </summary>
    internal bool Receive(ulong sender,Snapshot snapshot)
    {if(sender!=Owner||!IsMember(sender)||Frozen!=null||
        snapshot.Mode.Mode==GameMode.Training||
        snapshot.Revision<=(Current?.Revision??0))return false;
        // A newer snapshot voids any offered start and the acknowledgements of the old revision;
        // the owner's own stands, as on Publish.
        Current=snapshot;pendingStart=null;acknowledged.Clear();acknowledged.Add(Owner);
        return true;}

    /// <summary>
    /// HashSet.Add makes a repeated acknowledgement return false.
    /// </summary>
    internal bool Acknowledge(ulong sender,string value)=>IsMember(sender)&&
        Current is {} current&&Frozen==null&&value==current.Acknowledgement&&
        acknowledged.Add(sender);
    /// <summary>
    /// Keeps Current and acknowledgements, so a new start can follow without re-confirming an
    /// unchanged snapshot.
    /// </summary>
    internal void ReturnToLobby(){Frozen=null;pendingStart=null;}

    // Only Classic is allowed by default. Every other mode except Training needs
    // the experimental flag; never let a player bypass this from unvetted rules.
    internal static bool Supports(GameMode mode,bool experimental)=>
        mode==GameMode.Classic||(experimental&&mode!=GameMode.Training);

    // The person who creates a Steam lobby is its permanent host until that
    // lobby closes; handing host to another Steam ID would not transfer it.
    internal static bool CanEditLobby(ulong lobby,ulong owner,ulong local)=>
        local!=0&&(lobby==0||owner==local);

    // The owner can prepare a start from its own evaluated snapshot. Every other
    // member must acknowledge that exact snapshot before a start is admitted.
    internal bool OfferStart(ulong sender,ulong local,StartCommit commit,
        bool experimental=false)
    {if(sender!=Owner||!IsMember(local)||Frozen!=null||pendingStart!=null||
        Current is not {} current||!Supports(current.Mode.Mode,experimental)||
        commit.Revision!=current.Acknowledgement||commit.Count!=members.Count||
        (local==Owner&&!AllAcknowledged))return false;
        // Only one start may be pending. Publish and further offers refuse until it is consumed or
        // a newer snapshot arrives.
        pendingStart=commit;return true;}

    // Never freeze a placeholder socket slot as a match participant. It must
    // exactly match the finite member set and the locally prepared commit.
    internal bool CanConsumeStart(ulong local,string packetHash,ulong[] players)=>
        Frozen==null&&IsMember(local)&&MatchesRoster(players)&&
        pendingStart?.PacketHash==packetHash;

    internal StartCommit? ConsumeStart(ulong local,string packetHash,ulong[] players)
    {if(!CanConsumeStart(local,packetHash,players))return null;
        // Freezing the current snapshot blocks Publish, Receive and Acknowledge until
        // ReturnToLobby.
        var commit=pendingStart!;pendingStart=null;Frozen=Current;return commit;}
}
