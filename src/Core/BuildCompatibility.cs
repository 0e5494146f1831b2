namespace BoplReborn.Core
{
    /// <summary>
    /// One explicit identity for the game assembly whose signatures,
    /// field layout, and generator contracts are reflected. Never infer
    /// compatibility from engine version strings alone.
    /// </summary>
    internal static class BuildCompatibility
    {
        internal const string GameVersion = "2.5.1";
        internal const string GameAssemblySha256 =
            "06a154af64ad962e534587058219fb94216c5ce53605bb9af5f77cb433a4ae07";
        internal const string UnityVersion = "2022.3.60f1";
        /// <summary>
        /// Both values must match exactly. The comparison is ordinal, so an uppercase hash fails.
        /// GameVersion is not checked here.
        /// </summary>
        internal static bool Matches(string assemblySha256, string unity) =>
            string.Equals(assemblySha256, GameAssemblySha256, System.StringComparison.Ordinal) &&
            string.Equals(unity, UnityVersion, System.StringComparison.Ordinal);
    }
}
