namespace BoplReborn.Abilities;

/// <summary>
/// Where the online room stands; the rules editor shows it while no host rules are held.
/// </summary>
internal enum OnlineLobbyStatus
{
    Disabled, Starting, WaitingForPlayers, WaitingForPeer, WaitingForRules, Ready,
    ShiftLoaded, MapLoaderConflict, ExtraMods, AdapterConflict, TransportUnavailable, CatalogMismatch, PeerMismatch
}
