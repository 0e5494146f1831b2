/*
 * Reads the catalogue of an installed loader plugin through reflection, turns each usable map into
 * an Arena record, and lets a match pin or restore which map the loader will play. The constructor
 * checks the plugin's static fields and hook methods, builds the arena list, and layers Harmony
 * prefixes and a transpiler over the plugin's own hooks. VerifyOnlineArchives and StillMatches
 * give a bundled arena a network identity only while its zip archive still hashes to a row of the
 * embedded catalogue. Commit writes an arena into the plugin's static state, and Reset puts back
 * the values captured at construction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BoplFixedMath;
using BoplReborn.Core;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace BoplReborn.Abilities;

internal sealed class ArenaMapLoader : IDisposable
{
    private const BindingFlags PublicStatic = BindingFlags.Public | BindingFlags.Static;

    private readonly Harmony harmony;
    /// <summary>
    /// Handles to the plugin's public static fields; every read and write goes through them with a
    /// null target.
    /// </summary>
    private readonly FieldInfo current;
    private readonly FieldInfo next;
    private readonly FieldInfo uuid;
    private readonly FieldInfo inputLevel;
    private readonly FieldInfo archives;
    /// <summary>
    /// Values of the plugin's map state taken at construction, which Reset writes back.
    /// </summary>
    private readonly int previousIndex;
    private readonly int previousNext;
    private readonly int previousUuid;
    private readonly byte previousInput;

    internal static bool IsBundled(string id) => BundledIds.Value.Contains(id);
    internal static bool IsAccepted(string id) =>
        id == "reborn.map.archipelago" || id == "reborn.map.asteroid-field";
    /// <summary>
    /// True only for ids in the embedded catalogue that are not one of the two ids IsAccepted
    /// names.
    /// </summary>
    internal static bool AwaitsPlaytest(string id) => IsBundled(id) && !IsAccepted(id);

    /// <summary>
    /// Built on first use from the first tab-separated column of each catalogue row; a missing
    /// resource gives an empty set, so no id counts as bundled.
    /// </summary>
    private static readonly Lazy<HashSet<string>> BundledIds = new(() =>
    {
        using Stream? stream = typeof(ArenaMapLoader).Assembly
            .GetManifestResourceStream("Reborn.ArenaCatalog.tsv");
        if (stream is null) return new HashSet<string>(StringComparer.Ordinal);
        using var reader = new StreamReader(stream);
        // Both CR and LF split rows and empty entries are dropped, so CRLF and LF files give the
        // same ids.
        return reader.ReadToEnd().Split(new[] { '\r','\n' },
                StringSplitOptions.RemoveEmptyEntries)
            .Select(row => row.Split('\t')[0]).ToHashSet(StringComparer.Ordinal);
    });

    /// <summary>
    /// Sorted by Id with ordinal comparison, so every machine with the same maps gets the same
    /// order.
    /// </summary>
    internal IReadOnlyList<Arena> Arenas { get; }

    /// <summary>
    /// Removes only the patches made under this instance's Harmony id, leaving other patches on the
    /// same methods in place.
    /// </summary>
    public void Dispose() => harmony.UnpatchSelf();

    internal sealed class Arena
    {
        internal string Id { get; }
        internal string English { get; }
        internal string Russian { get; }
        /// <summary>
        /// Position of the map in the plugin's parallel JSON and archive arrays.
        /// </summary>
        internal int Index { get; }
        /// <summary>
        /// Plugin level id for the map type, checked to fit a byte.
        /// </summary>
        internal byte Level { get; }
        internal int Uuid { get; }
        internal string GeometryHash { get; }
        internal string Author { get; }
        internal bool Bundled { get; }
        /// <summary>
        /// Catalogue row this arena matched in the last VerifyOnlineArchives, or null when it did
        /// not match.
        /// </summary>
        internal string? NetworkIdentity { get; set; }
        internal int Version { get; set; } = 1;
        /// <summary>
        /// Eight points for bundled maps that supply exactly eight non-null spawns, otherwise
        /// empty.
        /// </summary>
        internal Vec2[] ExpandedSpawns { get; set; } = Array.Empty<Vec2>();
        internal Arena(string id, string english, string russian, int index, byte level,
            int uuid, string geometryHash, string author, bool bundled)
        {
            Id = id; English = english; Russian = russian; Index = index; Level = level;
            Uuid = uuid; GeometryHash = geometryHash; Author = author; Bundled = bundled;
        }
    }

    /// <summary>
    /// Spawn coordinates are stored as whole hundredths; X = 250 becomes 2.5 in the Arena.
    /// </summary>
    [Serializable]
    private sealed class Spawn
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Field names must match the metadata JSON keys, because JsonUtility maps keys to public
    /// fields by name.
    /// </summary>
    [Serializable]
    private sealed class Metadata
    {
        public int MapUUID;
        public string MapName = "";
        public string MapNameRU = "";
        public string MapType = "";
        public string RebornArenaId = "";
        public string Author = "";
        public string MapDeveloper = "";
        public int RebornArenaVersion = 1;
        public Spawn[] RebornExpandedSpawns = Array.Empty<Spawn>();
    }

    /// <summary>
    /// Takes the plugin's main type; any missing field, mismatched array length or unexpected hook
    /// layout throws instead of returning a partial loader.
    /// </summary>
    private ArenaMapLoader(Type loader)
    {
        harmony = new Harmony("boplreborn.maps.maploader");
        var jsons = (string[])Static<string[]>("MapJsons").GetValue(null)!;
        var metadataJsons = (string[])Static<string[]>("MetaDataJsons").GetValue(null)!;
        // Map and metadata arrays are indexed together, so their lengths have to match.
        if (jsons is null || metadataJsons is null || jsons.Length != metadataJsons.Length)
            throw new InvalidOperationException("Map Loader catalogue is not ready.");
        current = Static<int>("CurrentMapIndex");
        next = Static<int>("NextMapIndex");
        uuid = Static<int>("CurrentMapIntID");
        inputLevel = Static<byte>("CurrentLevelIdForInputsOnlineThingy");
        archives = Static<ZipArchive[]>("zipArchives");
        previousIndex = (int)current.GetValue(null)!;
        previousNext = (int)next.GetValue(null)!;
        previousUuid = (int)uuid.GetValue(null)!;
        previousInput = (byte)inputLevel.GetValue(null)!;
        var parsed = new List<(Metadata Metadata, int Index)>();
        for (var index = 0; index < metadataJsons.Length; index++)
        {
            // Slots with blank map or metadata text are skipped, but their index is kept so later
            // entries still point at the right array slot.
            if (string.IsNullOrWhiteSpace(metadataJsons[index]) ||
                string.IsNullOrWhiteSpace(jsons[index])) continue;
            try
            {
                var metadata = JsonUtility.FromJson<Metadata>(metadataJsons[index]);
                // A metadata record with MapUUID 0 is dropped along with any that fail to parse.
                if (metadata is not null && metadata.MapUUID != 0)
                    parsed.Add((metadata, index));
            }
            catch (ArgumentException) { AbilitySession.Log($"map_loader_rejected index={index} reason=metadata"); }
        }
        // Counted before filtering, so every copy of a repeated id or UUID is rejected, not just
        // the later ones.
        var duplicateIds = parsed.GroupBy(row => row.Metadata.RebornArenaId,
            StringComparer.Ordinal).Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet(StringComparer.Ordinal);
        var duplicateUuids = parsed.GroupBy(row => row.Metadata.MapUUID).Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet();
        // Map type names are matched without regard to case and resolved to the plugin's own level
        // ids.
        var levels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["grass"] = (int)Static<int>("GrassMapId").GetValue(null)!,
            ["snow"] = (int)Static<int>("SnowMapId").GetValue(null)!,
            ["space"] = (int)Static<int>("SpaceMapId").GetValue(null)!
        };
        var arenas = new List<Arena>();
        foreach (var (meta, jsonIndex) in parsed)
        {
            var bundled = IsBundled(meta.RebornArenaId);
            // Maps outside the catalogue get an id derived from their UUID, so a user map cannot
            // claim a bundled id.
            string id = bundled ? meta.RebornArenaId : ArenaArchives.UserId(meta.MapUUID);
            // Because && binds tighter than ||, a duplicate id rejects only bundled maps, while a
            // duplicate UUID rejects any map. A level outside 0–255 or with no scene at build
            // index level + 6 is also rejected, as is a blank name.
            if (bundled && duplicateIds.Contains(meta.RebornArenaId) || duplicateUuids.Contains(meta.MapUUID) ||
                !levels.TryGetValue(meta.MapType, out int level) || level is < 0 or > 255 ||
                level + 6 >= SceneManager.sceneCountInBuildSettings ||
                string.IsNullOrWhiteSpace(meta.MapName))
            {
                AbilitySession.Log($"map_loader_rejected id={meta.RebornArenaId} uuid={meta.MapUUID}"); continue;
            }
            // The Russian name falls back to the English one, and Author falls back to
            // MapDeveloper.
            arenas.Add(new Arena(id, meta.MapName,
                string.IsNullOrWhiteSpace(meta.MapNameRU) ? meta.MapName : meta.MapNameRU,
                jsonIndex, (byte)level, meta.MapUUID,
                CanonicalData.Hash("boplreborn.d10.map.geometry.v2",
                    new[] { jsons[jsonIndex], metadataJsons[jsonIndex] }),
                string.IsNullOrWhiteSpace(meta.Author) ? meta.MapDeveloper : meta.Author,
                bundled)
            {
                Version = meta.RebornArenaVersion,
                ExpandedSpawns = bundled && meta.RebornExpandedSpawns?.Length == 8 &&
                    meta.RebornExpandedSpawns.All(point => point is not null)
                        ? meta.RebornExpandedSpawns.Select(spawn =>
                            new Vec2((Fix)(long)spawn.X / (Fix)100L, (Fix)(long)spawn.Y / (Fix)100L)).ToArray()
                        : Array.Empty<Vec2>()
            });
        }
        Arenas = arenas.OrderBy(arena => arena.Id, StringComparer.Ordinal).ToArray();
        // Passing true makes GetType throw when a nested patch class is absent.
        var characterSelect = loader.Assembly.GetType("MapMaker.Patches+CharacterSelectHandlerPatches", true)!;
        var session = loader.Assembly.GetType("MapMaker.Patches+GameSessionPatches", true)!;
        var lobbyPrefix = AccessTools.DeclaredMethod(characterSelect, "Awake_MapMaker_Plug",
            new[] { typeof(CharacterSelectHandler) });
        var rotationPrefix = AccessTools.DeclaredMethod(session, "Awake_MapMaker_Plug",
            new[] { typeof(GameSession) });
        var sceneLoaded = AccessTools.DeclaredMethod(loader, "OnSceneLoaded",
            new[] { typeof(Scene), typeof(LoadSceneMode) });
        // Requires both plugin prefixes to return bool, and requires each to be registered under
        // the loader's owner id on TryStartGame_inner and RandomBagLevel; otherwise the hooks are
        // not patched.
        if (lobbyPrefix?.ReturnType != typeof(bool) ||
            rotationPrefix?.ReturnType != typeof(bool) ||
            sceneLoaded is null ||
            !(Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(CharacterSelectHandler),
                "TryStartGame_inner")) is { } lobbyPatches &&
              lobbyPatches.Prefixes.Any(patch => patch.PatchMethod == lobbyPrefix &&
                  patch.owner == ArenaMapNetwork.Loader)) ||
            !(Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(GameSession),
                "RandomBagLevel")) is { } rotationPatches &&
              rotationPatches.Prefixes.Any(patch => patch.PatchMethod == rotationPrefix &&
                  patch.owner == ArenaMapNetwork.Loader)))
        {
            throw new InvalidOperationException("Map Loader rotation hooks differ from 1.2.0.");
        }
        // If any patch fails, the ones already applied are removed before the exception is
        // rethrown.
        try
        {
            harmony.Patch(lobbyPrefix, new HarmonyMethod(typeof(ArenaMapLoader), nameof(LobbyRotation)));
            harmony.Patch(rotationPrefix, new HarmonyMethod(typeof(ArenaMapLoader), nameof(RoundRotation)));
            harmony.Patch(sceneLoaded,
                transpiler: new HarmonyMethod(typeof(ArenaMapLoader),
                    nameof(RouteLevelChecks)));
        }
        catch
        {
            harmony.UnpatchSelf();
            throw;
        }

        // Resolves a public static field on the plugin type and insists on the exact field type,
        // so the casts above cannot fail on a type mismatch.
        FieldInfo Static<T>(string name)
        {
            var field = loader.GetField(name, PublicStatic);
            if (field?.FieldType != typeof(T)) throw new MissingFieldException(loader.FullName, name);
            return field;
        }
    }

    /// <summary>
    /// Returns the plugin type only when version 1.2.0 is loaded; any other version is logged and
    /// treated as absent.
    /// </summary>
    internal static Type? InstalledLoader()
    {
        if (!Chainloader.PluginInfos.TryGetValue(ArenaMapNetwork.Loader, out var info)) return null;
        if (info.Metadata.Version != new Version(1, 2, 0))
        {
            AbilitySession.Log($"map_loader_version_unsupported version={info.Metadata.Version}");
            return null;
        }
        return info.Instance.GetType();
    }

    internal static ArenaMapLoader? Find()
    {
        var type = InstalledLoader();
        return type is null ? null : new ArenaMapLoader(type);
    }

    /// <summary>
    /// Binds the plugin's JSON Deserialize method as a delegate and throws if it cannot be found.
    /// </summary>
    internal static Func<string, object> CommunityMapParser()
    {
        var deserialize = InstalledLoader()?.Assembly.GetType("MiniJSON.Json")
            ?.GetMethod("Deserialize", PublicStatic, null, new[] { typeof(string) }, null);
        if (deserialize is null) throw new InvalidOperationException("Map Loader 1.2.0 is not available.");
        return (Func<string, object>)deserialize.CreateDelegate(typeof(Func<string, object>));
    }

    /// <summary>
    /// Null when the plugin is absent or the field is missing or not a string.
    /// </summary>
    internal static string? InstalledFolder => InstalledLoader() is { } type
        ? AccessTools.DeclaredField(type, "mapsFolderPath")?.GetValue(null) as string
        : null;

    /// <summary>
    /// Here the catalogue rows are kept whole, because each row is a complete id, version and
    /// archive-hash identity.
    /// </summary>
    internal void VerifyOnlineArchives()
    {
        using var catalogue = typeof(ArenaMapLoader).Assembly
            .GetManifestResourceStream("Reborn.ArenaCatalog.tsv");
        if (catalogue is null) throw new InvalidOperationException("Reborn online arena catalogue is missing.");
        using var reader = new StreamReader(catalogue);
        var expected = new HashSet<string>(reader.ReadToEnd().Split(new[] { '\r','\n' },
            StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        var loaded = (ZipArchive[])archives.GetValue(null)!;
        foreach (var arena in Arenas)
        {
            // Cleared first, so an arena that fails any check below ends with no network identity.
            arena.NetworkIdentity = null;
            if (!arena.Bundled || loaded is null || arena.Index >= loaded.Length ||
                loaded[arena.Index] is not { } archive) continue;
            try
            {
                var metaEntry = archive.GetEntry("MetaData.json");
                // Metadata entries over 64 KiB are skipped without being read.
                if (metaEntry is null || metaEntry.Length > 65536) continue;
                using var metaReader = new StreamReader(metaEntry.Open());
                var metadata = JsonUtility.FromJson<Metadata>(metaReader.ReadToEnd());
                // The archive's own metadata must agree with the arena on id, UUID and version
                // before it is hashed.
                if (metadata is null || metadata.RebornArenaId != arena.Id ||
                    metadata.MapUUID != arena.Uuid ||
                    metadata.RebornArenaVersion != arena.Version) continue;
                // Identity is id, version and archive hash joined by tabs, for example
                // "x\t2\t<hash>", which must equal a full catalogue row.
                string identity = arena.Id + "\t" + arena.Version
                    .ToString(CultureInfo.InvariantCulture) + "\t" +
                    ArchiveHash(archive);
                if (expected.Contains(identity)) arena.NetworkIdentity = identity;
            }
            catch (Exception exception) when (exception is IOException or
                InvalidDataException or ArgumentException or ObjectDisposedException)
            {
                AbilitySession.Log($"d10_map_rejected id={arena.Id} reason=archive");
            }
        }
    }

    /// <summary>
    /// Rebuilds the identity from the archive now loaded and compares it with the stored one; a
    /// missing identity or archive, or a read error, gives false.
    /// </summary>
    internal bool StillMatches(Arena arena)
    {
        var loaded = (ZipArchive[])archives.GetValue(null)!;
        if (arena.NetworkIdentity is null || loaded is null || arena.Index >= loaded.Length ||
            loaded[arena.Index] is not { } archive) return false;
        try
        {
            return arena.NetworkIdentity == arena.Id + "\t" +
                arena.Version.ToString(CultureInfo.InvariantCulture) + "\t" +
                ArchiveHash(archive);
        }
        catch (Exception exception) when (exception is IOException or
            InvalidDataException or ObjectDisposedException) { return false; }
    }

    /// <summary>
    /// Hashes each entry's path together with the SHA-256 of its contents, in ordinal path order,
    /// so entry order inside the zip does not change the result.
    /// </summary>
    internal static string ArchiveHash(ZipArchive archive)
    {
        var entries = archive.Entries.OrderBy(entry => entry.FullName, StringComparer.Ordinal).ToArray();
        // Throws on empty archives, more than 32 entries, over 16 MiB of uncompressed content, or
        // duplicate paths.
        if (entries.Length == 0 || entries.Length > 32 ||
            entries.Sum(entry => entry.Length) > 16 * 1024 * 1024 ||
            entries.Select(entry => entry.FullName).Distinct(StringComparer.Ordinal).Count() != entries.Length)
        {
            throw new InvalidDataException("Unsupported Reborn arena archive.");
        }
        using SHA256 sha = SHA256.Create();
        return CanonicalData.Hash("boplreborn.map.archive.v1", entries.SelectMany(entry =>
        {
            using Stream stream = entry.Open();
            return new[] { entry.FullName, CanonicalData.Hex(sha.ComputeHash(stream)) };
        }));
    }

    /// <summary>
    /// Returns null for a negative index, a missing plugin, a missing field or an index past the
    /// array end.
    /// </summary>
    internal static ZipArchive? PreviewArchive(int index)
    {
        if (index < 0 || InstalledLoader() is not { } type) return null;
        return AccessTools.DeclaredField(type, "zipArchives")?.GetValue(null) is ZipArchive[] archives &&
            index < archives.Length ? archives[index] : null;
    }

    /// <summary>
    /// Wraps the plugin's scene handler with a prefix that can skip it and a postfix that adds the
    /// menu panel.
    /// </summary>
    internal static void IsolateVanillaPreviews(Harmony patches)
    {
        if (InstalledLoader() is not { } type) return;
        var handler = AccessTools.DeclaredMethod(type, "OnSceneLoaded",
            new[] { typeof(Scene), typeof(LoadSceneMode) });
        if (handler == default) return;
        patches.Patch(handler,
            new HarmonyMethod(typeof(ArenaMapLoader), nameof(AllowLoaderScene)),
            new HarmonyMethod(typeof(ArenaMapLoader), nameof(PlaceMainMenuPanel)));
    }

    /// <summary>
    /// Adds one panel to the main menu's WarningCanvas root after a single-mode load, skipping
    /// roots that already have one.
    /// </summary>
    private static void PlaceMainMenuPanel(Scene __0, LoadSceneMode __1)
    {
        if (__0.name != "MainMenu" || __1 != LoadSceneMode.Single) return;
        foreach (var root in __0.GetRootGameObjects())
            if (root.name == "WarningCanvas" && root.TryGetComponent<Canvas>(out _) &&
                root.GetComponent<MapLoaderMenuPanel>() == null)
                root.AddComponent<MapLoaderMenuPanel>();
    }

    /// <summary>
    /// Skips the plugin handler only for additive loads of build index 6 or above while a preview
    /// capture is running.
    /// </summary>
    private static bool AllowLoaderScene(Scene __0, LoadSceneMode __1) =>
        __1 != LoadSceneMode.Additive || __0.buildIndex < 6 ||
        (!StockArenaPreviewCapture.IsCapturingScene(__0.buildIndex) &&
         !ArenaPreviewLibrary.CapturingVanillaArena());

    /// <summary>
    /// Replaces the plugin's lobby prefix when local rules own the lobby: it sets the prefix's
    /// result to true and skips its body, and a prefix returning true lets TryStartGame_inner run.
    /// </summary>
    private static bool LobbyRotation(CharacterSelectHandler __0, ref bool __result)
    {
        if (!LocalMatchRules.OwnsLoaderLobby(__0)) return true;
        __result = true;
        return false;
    }

    /// <summary>
    /// Same bypass for RandomBagLevel whenever local rules own the round.
    /// </summary>
    private static bool RoundRotation(ref bool __result)
    {
        if (!LocalMatchRules.OwnsLoaderRound) return true;
        __result = true;
        return false;
    }

    /// <summary>
    /// Points the current and next index at the same arena, so a round advance stays on it.
    /// </summary>
    internal void Commit(Arena arena)
    {
        current.SetValue(null, arena.Index);
        next.SetValue(null, arena.Index);
        uuid.SetValue(null, arena.Uuid);
        inputLevel.SetValue(null, arena.Level);
    }

    internal void Reset()
    {
        current.SetValue(null, previousIndex);
        next.SetValue(null, previousNext);
        uuid.SetValue(null, previousUuid);
        inputLevel.SetValue(null, previousInput);
    }

    /// <summary>
    /// After each of the exactly two IsLevelName calls, it pushes the LoadSceneMode argument and
    /// calls SkipLoaderLevel, which must take the check's result and the mode in that order.
    /// </summary>
    private static IEnumerable<CodeInstruction> RouteLevelChecks(
        IEnumerable<CodeInstruction> source, MethodBase __originalMethod)
    {
        var instructions = source.ToArray();
        var levelCheck = __originalMethod.DeclaringType!.GetMethod("IsLevelName",
            BindingFlags.Public | BindingFlags.Static);
        var suppress = typeof(LocalMatchRules).GetMethod("SkipLoaderLevel",
            BindingFlags.Static | BindingFlags.NonPublic);
        // Any other number of IsLevelName calls throws, so the method is never rewritten at
        // positions it was not checked against.
        if (levelCheck is null || suppress is null ||
            instructions.Count(instruction => instruction.opcode == OpCodes.Call &&
                Equals(instruction.operand, levelCheck)) != 2)
            throw new InvalidOperationException("Map Loader scene hook differs from 1.2.0.");
        int mode = Array.FindIndex(__originalMethod.GetParameters(),
            parameter => parameter.ParameterType == typeof(LoadSceneMode));
        if (mode < 0) throw new InvalidOperationException("Map Loader additive scene contract changed.");
        // Argument 0 of an instance method is this, so the parameter position shifts by one.
        if (!__originalMethod.IsStatic) ++mode;
        foreach (var instruction in instructions)
        {
            yield return instruction;
            if (instruction.opcode != OpCodes.Call || !Equals(instruction.operand, levelCheck)) continue;
            yield return new CodeInstruction(OpCodes.Ldarg, mode);
            yield return new CodeInstruction(OpCodes.Call, suppress);
        }
    }
}
