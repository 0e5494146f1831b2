/*
 * Describes one registrable content item and, at construction, rejects any id, kind, revision or
 * payload hash outside the accepted formats.
 */
namespace BoplReborn.Core
{
    // The numbers enter the content hash, so they never change.
    internal enum ContentKind
    {
        Ability = 0,
        CosmeticColor = 1
    }
    internal sealed class ContentEntry
    {
        internal string Id { get; }
        internal ContentKind Kind { get; }
        internal int Revision { get; }
        internal string PayloadHash { get; }
        internal ContentEntry(string id, ContentKind kind, int revision, string payloadHash)
        {
            CanonicalData.ValidateKey(id);
            // Ids under "vanilla." are refused, which keeps them apart from the ids that
            // Palette.TryVanillaIndex resolves.
            if (id.StartsWith("vanilla.", System.StringComparison.Ordinal))
                throw new System.ArgumentException("The vanilla namespace is reserved.", "id");
            // IsDefined rejects casts such as (ContentKind)7, which the enum type alone would
            // allow.
            if (!System.Enum.IsDefined(typeof(ContentKind), kind))
                throw new System.ArgumentOutOfRangeException("kind");
            if (revision < 1) throw new System.ArgumentOutOfRangeException("revision");
            // Only 64 lowercase hex characters pass, which is the form CanonicalData.Hex produces.
            if (!CanonicalData.IsHash(payloadHash))
                throw new System.ArgumentException("Expected lowercase SHA-256.", "payloadHash");
            Id = id;
            Kind = kind;
            Revision = revision;
            PayloadHash = payloadHash;
        }
    }
}
