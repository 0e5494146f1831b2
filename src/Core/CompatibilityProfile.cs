/*
 * Holds the values a player advertises for matchmaking and compares two such profiles, naming the
 * first group of fields that disagrees.
 */
namespace BoplReborn.Core
{
    internal enum PeerStatus
    {
        NoAdvertisement,
        GameMismatch,
        ModMismatch,
        ProtocolMismatch,
        ContentMismatch,
        SettingsMismatch,
        Match
    }
    internal sealed class CompatibilityProfile
    {
        internal string ModVersion { get; }
        internal string GameVersion { get; }
        internal string GameBuildHash { get; }
        internal int ProtocolVersion { get; }
        internal string ContentHash { get; }
        internal string SettingsHash { get; }
        internal CompatibilityProfile(string modVersion, string gameVersion, string gameBuildHash,
            int protocolVersion, string contentHash, string settingsHash)
        {
            ModVersion = modVersion;
            GameVersion = gameVersion;
            GameBuildHash = gameBuildHash;
            ProtocolVersion = protocolVersion;
            ContentHash = contentHash;
            SettingsHash = settingsHash;
        }
        /// <summary>
        /// The checks run in a fixed order and stop at the first difference, so a peer that differs
        /// in both game build and content reports GameMismatch. A null peer means nothing was
        /// advertised. Strings compare ordinally, and two null hashes count as equal.
        /// </summary>
        internal PeerStatus Compare(CompatibilityProfile peer)
        {
            if (peer == null) return PeerStatus.NoAdvertisement;
            // A difference in either the version string or the build hash counts as a game
            // mismatch.
            if (GameVersion != peer.GameVersion || GameBuildHash != peer.GameBuildHash)
                return PeerStatus.GameMismatch;
            if (ModVersion != peer.ModVersion) return PeerStatus.ModMismatch;
            if (ProtocolVersion != peer.ProtocolVersion) return PeerStatus.ProtocolMismatch;
            if (ContentHash != peer.ContentHash) return PeerStatus.ContentMismatch;
            if (SettingsHash != peer.SettingsHash) return PeerStatus.SettingsMismatch;
            return PeerStatus.Match;
        }
    }
}
