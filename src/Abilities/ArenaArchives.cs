/*
 * Checks, installs, removes and replaces map ZIPs in a map folder, and keeps a queue of map UUIDs
 * whose previews still need capturing. Import checks the whole archive in memory: entry count,
 * sizes and names, the metadata, and one .boplmap whose nesting and required fields are tested. It
 * then compares the archive with the installed ones by content hash and UUID, writes it to a
 * hidden temporary file, and renames it into place. When an older archive with the same UUID
 * cannot be deleted, the new one is parked in the pending folder, and ApplyPendingReplacements
 * publishes it later. RemoveUserArena moves archives into the removed folder instead of deleting
 * them. The preview queue is a text file that every change rewrites in full.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;

namespace BoplReborn.Abilities;

/// <summary>
/// The map archives in the Map Loader folder: checked imports, removal, replacements that wait for
/// the next start, and the queue of imported maps whose previews are still to be captured.
/// </summary>
internal static class ArenaArchives
{
    /// <summary>
    /// 16 × 1024 × 1024 = 16,777,216 bytes. Import applies it both to the ZIP's size on disk and to
    /// the total uncompressed size of its entries.
    /// </summary>
    private const long ArchiveLimit = 16 * 1024 * 1024;
    /// <summary>
    /// A 2 MiB cap on the uncompressed .boplmap entry, checked before the entry is read into a
    /// string.
    /// </summary>
    private const long MapLimit = 2 * 1024 * 1024;
    /// <summary>
    /// CheckMap allows up to 64 open braces and brackets outside strings; the 65th throws.
    /// </summary>
    private const int DepthLimit = 64;
    // Hidden names keep these out of the loader's top-level *.zip scan.
    private const string PendingFolder = ".reborn-pending";
    private const string RemovedFolder = ".reborn-removed";
    /// <summary>
    /// Holds UUIDs in invariant decimal, one per line. RequestedPreviews reads it and WriteQueue
    /// rewrites it.
    /// </summary>
    private const string PreviewQueue = ".reborn-previews.txt";

    /// <summary>
    /// JsonUtility maps MetaData.json onto these fields by name. A MapUUID of 0 counts as missing
    /// in Import.
    /// </summary>
    [Serializable]
    internal sealed class MapInfo
    {
        public string RebornArenaId = "";
        public int MapUUID;
        public string MapName = "";
        public string MapNameRU = "";
        public string MapType = "";
        public string Author = "";
        public string MapDeveloper = "";
    }

    /// <summary>
    /// Import throws this only when replace is false. It carries the installed arena's name, so the
    /// caller can ask before importing again with replace set.
    /// </summary>
    internal sealed class ImportConflict : Exception
    {
        internal string MapName { get; }
        internal ImportConflict(string mapName) : base("An arena with this UUID is already installed.") { MapName = mapName; }
    }

    /// <summary>
    /// A user map's id comes from its UUID alone, in the characters MatchRules accepts.
    /// </summary>
    internal static string UserId(int mapUuid) => "user.map." + mapUuid.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The listing does not recurse, so the hidden subfolders are never included. ToArray takes the
    /// listing once, at call time, so callers can delete or move files while they loop over it. The
    /// ordinal order decides which duplicate comes first, for example in ImportConflict's name.
    /// </summary>
    internal static IEnumerable<string> Files(string folder) => Directory.EnumerateFiles(folder)
        .Where(path => path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        .OrderBy(path => path, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Null when the file is not a readable archive with MetaData.json.
    /// </summary>
    internal static MapInfo? TryMetadata(string path)
    {
        // Only these exception types turn into null; any other exception reaches the caller.
        try
        {
            using var archive = ZipFile.OpenRead(path);
            return ReadMetadata(archive);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or
            ArgumentException or UnauthorizedAccessException or NotSupportedException) { return null; }
    }

    private static MapInfo? ReadMetadata(ZipArchive archive)
    {
        var entry = archive.GetEntry("MetaData.json");
        // GetEntry matches the exact name at the archive root. The 65536-byte cap applies to the
        // recorded uncompressed length and is checked before anything is read.
        if (entry is null || entry.Length > 65536) return null;
        using var reader = new StreamReader(entry.Open());
        var info = JsonUtility.FromJson<MapInfo>(reader.ReadToEnd());
        if (info is null) return null;
        // After this line, every string field that callers read is non-null, whatever FromJson
        // left in it.
        info.RebornArenaId ??= ""; info.MapName ??= ""; info.MapNameRU ??= ""; info.MapType ??= "";
        // Author falls back to MapDeveloper, as in ArenaMapLoader.
        if (string.IsNullOrWhiteSpace(info.Author)) info.Author = info.MapDeveloper ?? "";
        return info;
    }

    /// <summary>
    /// Checks the ZIP, then copies it into the folder under its own file name. Another archive
    /// with the same UUID raises ImportConflict unless replace is set; a replaced file that is in
    /// use is published by ApplyPendingReplacements at the next start.
    /// </summary>
    internal static void Import(string path, string folder, Func<string, object> parser, bool replace)
    {
        // The size is checked on disk before reading, so at most 16 MiB is loaded, and an empty
        // file fails here instead of inside ZipArchive.
        var file = new FileInfo(path);
        if (!file.Exists || file.Length == 0 || file.Length > ArchiveLimit)
            throw new InvalidDataException("Missing or oversized ZIP.");
        // Every check, the hash and the final copy all use this one byte array. The file written
        // is therefore exactly the content that was checked, even if the file at path changes in
        // the meantime.
        byte[] bytes = File.ReadAllBytes(path);
        MapInfo info;
        string hash;
        using (var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
        {
            var entries = archive.Entries;
            // Length is each entry's uncompressed size as the archive records it. An empty
            // archive, or one with 33 or more entries, also fails.
            if (entries.Count == 0 || entries.Count > 32 || entries.Sum(entry => entry.Length) > ArchiveLimit)
                throw new InvalidDataException("Missing or oversized ZIP.");
            // Names are compared without regard to case, so "A.boplmap" next to "a.boplmap" fails,
            // just as an exact duplicate does.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
                if (!SafeName(entry.FullName) || !names.Add(entry.FullName))
                    throw new InvalidDataException("Unsafe archive entry.");
            info = ReadMetadata(archive) ?? throw new InvalidDataException("Expected MetaData.json.");
            // MapType is matched without regard to case, so "Snow" passes, while an empty type or
            // "desert" fails.
            if (info.MapUUID == 0 || string.IsNullOrWhiteSpace(info.MapName) ||
                !new[] { "grass", "snow", "space" }.Contains(info.MapType, StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid arena identity, name or environment.");
            // Rejects a ZIP whose RebornArenaId ArenaMapLoader.IsBundled accepts, so a user
            // archive cannot claim that id.
            if (ArenaMapLoader.IsBundled(info.RebornArenaId))
                throw new InvalidDataException("This ZIP uses a bundled arena identity.");
            // The entry may sit in any folder, because only the suffix is matched. Zero or two
            // .boplmap files both fail.
            var maps = entries.Where(entry => entry.FullName.EndsWith(".boplmap", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (maps.Length != 1) throw new InvalidDataException("Expected one .boplmap file.");
            if (maps[0].Length > MapLimit) throw new InvalidDataException("Map JSON exceeds the size limit.");
            string json;
            using (var reader = new StreamReader(maps[0].Open())) json = reader.ReadToEnd();
            CheckMap(json, parser);
            // The hash is taken while the archive is still open. It lets the loop below refuse the
            // same content even when it has another file name.
            hash = ArenaMapLoader.ArchiveHash(archive);
        }
        Directory.CreateDirectory(folder);
        var installed = new List<(string Path, MapInfo Info)>();
        foreach (string existing in Files(folder))
        {
            MapInfo? other = null;
            string? otherHash = null;
            // An unreadable archive in the folder matches nothing, but still holds its file name.
            try
            {
                using var archive = ZipFile.OpenRead(existing);
                other = ReadMetadata(archive);
                otherHash = ArenaMapLoader.ArchiveHash(archive);
            }
            catch (Exception error) when (error is IOException or InvalidDataException or
                ArgumentException or UnauthorizedAccessException) { }
            // An unreadable archive leaves otherHash null, so it can never match here.
            if (otherHash == hash) throw new IOException("This ZIP is already in the map folder.");
            if (other != null) installed.Add((existing, other));
        }
        // An installed bundled archive with this UUID also blocks the import. As a result, the
        // same set below never contains a bundled archive, and replacing never deletes one.
        if (installed.Any(row => row.Info.MapUUID == info.MapUUID && ArenaMapLoader.IsBundled(row.Info.RebornArenaId)))
            throw new InvalidDataException("This ZIP uses a bundled arena identity.");
        string destination = Path.Combine(folder, Path.GetFileName(path));
        // An existing file at the destination is allowed only when it is a readable archive with
        // this UUID, which means it is among those being replaced. An unreadable file, or another
        // arena's archive, under that name stops the import.
        if (File.Exists(destination) && !installed.Any(row =>
                row.Path == destination && row.Info.MapUUID == info.MapUUID))
            throw new IOException("The filename is used by a different arena. Rename the downloaded ZIP.");
        // This gathers every archive with the UUID, whatever its file name. For example, with
        // a.zip and b.zip both holding UUID 7, importing c.zip with replace deletes both and then
        // writes c.zip.
        var same = installed.Where(row => row.Info.MapUUID == info.MapUUID).ToArray();
        if (same.Length > 0 && !replace) throw new ImportConflict(same[0].Info.MapName);
        // The temporary copy is written before any delete, so a failed write leaves the installed
        // archives untouched.
        string temporary = WriteTemporary(folder, bytes);
        try
        {
            try
            {
                // If one delete fails, the archives before it are already gone.
                // ApplyPendingReplacements removes the rest when it publishes the parked copy.
                foreach (var row in same) File.Delete(row.Path);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // The running loader still holds the old archive: park the new one until the next
                // start.
                string pending = Path.Combine(folder, PendingFolder);
                Directory.CreateDirectory(pending);
                // Overwriting replaces an earlier parked archive that has the same file name.
                File.Move(temporary, Path.Combine(pending, Path.GetFileName(path)), true);
                RequestPreview(folder, info.MapUUID);
                return;
            }
            File.Move(temporary, destination, true);
        }
        finally { File.Delete(temporary); }
        RequestPreview(folder, info.MapUUID);
    }

    /// <summary>
    /// "maps/arena.boplmap" passes, while "../x", "a/./b", "/x", "C:x" and "a\b" all fail. The
    /// limit is 260 characters.
    /// </summary>
    private static bool SafeName(string name) =>
        name.Length > 0 && name.Length <= 260 && !name.Contains('\\') && !name.Contains(':') &&
        !name.StartsWith("/", StringComparison.Ordinal) && name.Split('/').All(part => part is not (".." or "."));

    /// <summary>
    /// The nesting is measured before parsing, so a deep file cannot exhaust the parser's stack.
    /// </summary>
    private static void CheckMap(string json, Func<string, object> parser)
    {
        // Only brackets outside string literals count, and an escaped quote does not end a string,
        // so in {"a":"\"}{"} just one level is counted. ++depth runs only for an opener, because
        // && short-circuits.
        int depth = 0;
        bool quoted = false, escaped = false;
        foreach (char character in json)
        {
            if (quoted)
            {
                if (escaped) escaped = false;
                else if (character == '\\') escaped = true;
                else if (character == '"') quoted = false;
            }
            else if (character == '"') quoted = true;
            else if (character is '{' or '[' && ++depth > DepthLimit)
                throw new InvalidDataException("Map JSON is nested too deeply.");
            else if (character is '}' or ']') depth--;
        }
        object map;
        // The parser comes from the caller. Any exception from it except OutOfMemoryException
        // becomes InvalidDataException, with the original as the inner exception.
        try { map = parser(json); }
        catch (Exception error) when (error is not OutOfMemoryException) { throw new InvalidDataException("Invalid map JSON.", error); }
        // The top level must parse to an object; an array or a bare value fails.
        if (map is not IDictionary<string, object> fields) throw new InvalidDataException("Invalid map JSON.");
        // teamSpawns and platforms must both be lists. Only the spawns are inspected further, and
        // an empty spawn list passes.
        if (!fields.TryGetValue("teamSpawns", out object spawns) || spawns is not IList spawnList ||
            !fields.TryGetValue("platforms", out object platforms) || platforms is not IList)
            throw new InvalidDataException("The .boplmap must define teamSpawns and platforms.");
        // Each spawn is an object with finite numeric x and y.
        foreach (object spawn in spawnList)
            if (spawn is not IDictionary<string, object> point || !Finite(point, "x") || !Finite(point, "y"))
                throw new InvalidDataException("Invalid spawn coordinates in teamSpawns.");
    }

    /// <summary>
    /// The boxed number must be a double, long or int, so a numeric string such as "1" fails, and
    /// so does a NaN or an infinity that the parser returns as a double.
    /// </summary>
    private static bool Finite(IDictionary<string, object> point, string key) =>
        point.TryGetValue(key, out object value) && value is double or long or int &&
        double.IsFinite(Convert.ToDouble(value, CultureInfo.InvariantCulture));

    private static string WriteTemporary(string folder, byte[] bytes)
    {
        // A hidden temporary name, so a partly written archive never appears under a .zip name.
        string temporary = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".tmp");
        // CreateNew throws instead of overwriting if the name already exists. FileShare.None keeps
        // other openers out while the bytes are written.
        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            output.Write(bytes, 0, bytes.Length);
        return temporary;
    }

    /// <summary>
    /// Publishes the archives parked by Import: the older archives with the same UUID go first.
    /// </summary>
    internal static void ApplyPendingReplacements(string folder)
    {
        // A parked archive with unreadable metadata is deleted. For each readable one, every
        // community archive in the main folder with its UUID is deleted first, bundled archives
        // are kept, and then the parked file is moved in under its own name, overwriting any file
        // with that name.
        string pending = Path.Combine(folder, PendingFolder);
        if (!Directory.Exists(pending)) return;
        foreach (string parked in Files(pending))
        {
            if (TryMetadata(parked) is not { } info) { File.Delete(parked); continue; }
            foreach (string existing in Files(folder))
                if (TryMetadata(existing) is { } other && other.MapUUID == info.MapUUID &&
                    !ArenaMapLoader.IsBundled(other.RebornArenaId))
                    File.Delete(existing);
            File.Move(parked, Path.Combine(folder, Path.GetFileName(parked)), true);
        }
    }

    /// <summary>
    /// Moves every community archive with this UUID, and any parked replacement, out of the map
    /// folder. Bundled archives stay.
    /// </summary>
    internal static void RemoveUserArena(string folder, int uuid)
    {
        // Archives are moved, not deleted. A file with the same name in the removed folder is
        // overwritten, including one moved there by this same call.
        string removed = Path.Combine(folder, RemovedFolder);
        string pending = Path.Combine(folder, PendingFolder);
        var matches = Files(folder).Concat(Directory.Exists(pending) ? Files(pending) : Array.Empty<string>())
            .Where(path => TryMetadata(path) is { } info && info.MapUUID == uuid &&
                !ArenaMapLoader.IsBundled(info.RebornArenaId)).ToArray();
        // This throws before the removed folder is created, so a failed call changes nothing on
        // disk.
        if (matches.Length == 0) throw new FileNotFoundException("No community arena archive has this UUID.");
        Directory.CreateDirectory(removed);
        foreach (string path in matches) File.Move(path, Path.Combine(removed, Path.GetFileName(path)), true);
        CompletePreview(folder, uuid);
    }

    /// <summary>
    /// Lines that do not parse are skipped, and duplicates collapse into one.
    /// NumberStyles.AllowLeadingSign alone admits "-7", but skips " 7" and "7.0".
    /// </summary>
    internal static HashSet<int> RequestedPreviews(string folder)
    {
        string queue = Path.Combine(folder, PreviewQueue);
        var requested = new HashSet<int>();
        if (!File.Exists(queue)) return requested;
        foreach (string line in File.ReadAllLines(queue))
            if (int.TryParse(line, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int uuid))
                requested.Add(uuid);
        return requested;
    }

    internal static void CompletePreview(string folder, int uuid)
    {
        var requested = RequestedPreviews(folder);
        // The file is written only when the UUID was present, so an absent UUID neither creates
        // nor rewrites the queue.
        if (requested.Remove(uuid)) WriteQueue(folder, requested);
    }

    private static void RequestPreview(string folder, int uuid)
    {
        var requested = RequestedPreviews(folder);
        // The file is rewritten only for a new UUID, so asking again for a queued map changes
        // nothing.
        if (requested.Add(uuid)) WriteQueue(folder, requested);
    }

    /// <summary>
    /// The whole queue is rewritten in ascending order, so {12, -3} becomes "-3" then "12". Any
    /// lines that RequestedPreviews skipped are dropped.
    /// </summary>
    private static void WriteQueue(string folder, HashSet<int> requested) =>
        File.WriteAllLines(Path.Combine(folder, PreviewQueue),
            requested.OrderBy(uuid => uuid).Select(uuid => uuid.ToString(CultureInfo.InvariantCulture)));
}
