/*
 * Collects content entries in ID order and rejects nulls, duplicate IDs, entries from the other
 * scope, and any registration after Seal. Seal returns a snapshot that lists the entries in
 * ordinal ID order. The snapshot hashes each entry's ID, numeric kind, revision and payload hash,
 * all formatted with the invariant culture, so the hash input does not depend on the order of
 * registration.
 */
namespace BoplReborn.Core;

internal sealed class ContentRegistry(bool localCosmetics = false) {
    private bool sealedRegistry;
    private readonly SortedDictionary<string, ContentEntry> entries = new(StringComparer.Ordinal);

    internal void Register(ContentEntry entry) {
        if (sealedRegistry) throw new InvalidOperationException("Content registry is sealed for this session.");
        if (entry == null) throw new ArgumentNullException(nameof(entry));
        // A registry built with localCosmetics accepts only CosmeticColor entries, and one built
        // without it accepts every other kind.
        if ((entry.Kind == ContentKind.CosmeticColor) != localCosmetics) throw new ArgumentException("The entry belongs to a different catalog scope.", nameof(entry));
        if (!entries.TryAdd(entry.Id, entry)) throw new ArgumentException("Duplicate content ID: " + entry.Id, nameof(entry));
    }

    internal ContentSnapshot Seal() {
        // Seal may be called again and returns a fresh snapshot of the same entries; only Register
        // is blocked.
        sealedRegistry = true;
        return new(entries.Values);
    }
}

internal sealed class ContentSnapshot {
    internal IReadOnlyList<ContentEntry> Added { get; }
    internal string Hash { get; }

    internal ContentSnapshot(IEnumerable<ContentEntry> orderedEntries) {
        Added = Array.AsReadOnly(orderedEntries.ToArray());
        Hash = CanonicalData.Hash("boplreborn.added-content.v1", Added.SelectMany(entry => new[] { entry.Id, ((int)entry.Kind).ToString(System.Globalization.CultureInfo.InvariantCulture), entry.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture), entry.PayloadHash }));
    }
}
