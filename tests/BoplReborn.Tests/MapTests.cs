/*
 * Tests how the plug-in installs, imports, removes and plays arena archives. Each fact starts a
 * PluginRun on a temporary profile, sometimes seeding its Maps folder beforehand, and then checks
 * the files on disk, the log and the rule state. Zip and Meta build archives from literal JSON, so
 * each refused archive differs from the good one in a single property. StartLocalMatch drives the
 * real menu from the main menu into the first level and is reused by other test classes. The
 * "plugin" collection keeps these runs from executing in parallel with other tests that start the
 * plug-in.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using BoplFixedMath;
using BoplReborn.Abilities;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace BoplReborn.Tests;

[Collection("plugin")]
public class MapTests
{
    /// <summary>
    /// Two platforms and two team spawns. The last fact expects exactly these spawns, (-4, 0) and
    /// (5, 2), and two platforms built from them.
    /// </summary>
    const string Map = "{\"platforms\":[{\"x\":-4,\"y\":-2,\"width\":6,\"height\":2},{\"x\":5,\"y\":1,\"width\":4,\"height\":1}],\"teamSpawns\":[{\"x\":-4,\"y\":0},{\"x\":5,\"y\":2}]}";

    /// <summary>
    /// Doubled braces are literal braces in the interpolated string. The values are inserted
    /// without escaping, so callers pass plain names, types and ids.
    /// </summary>
    static string Meta(int uuid, string name = "Test Isle", string type = "grass", string id = "") =>
        $"{{\"MapUUID\":{uuid},\"MapName\":\"{name}\",\"MapType\":\"{type}\",\"RebornArenaId\":\"{id}\",\"Author\":\"tester\"}}";

    /// <summary>
    /// Returns the path so an archive can be built inline where it is used. A non-null meta is
    /// written first as MetaData.json. A null meta leaves that entry out, which the "Expected
    /// MetaData.json." case needs.
    /// </summary>
    static string Zip(string path, string? meta, params (string Name, string Text)[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in meta == null ? entries : entries.Prepend(("MetaData.json", meta)))
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        return path;
    }

    /// <summary>
    /// The profile folder where the plug-in keeps installed arena archives.
    /// </summary>
    static string MapsFolder(string root) => Path.Combine(root, "BepInEx", "plugins", "Maps");

    /// <summary>Main menu, Play, two seats ready, Start: the game loads the first level.</summary>
    internal static void StartLocalMatch(PluginRun run)
    {
        // Invoking onClick directly bypasses pointer input. The frames that follow let the lobby
        // scene load.
        GameObject.Find("Play").GetComponent<CallOnHover>().onClick.Invoke();
        run.Frames(2);
        // Single() also asserts that exactly one handler exists. Each of the first two seats must
        // select before it can be marked ready.
        foreach (var box in Object.FindObjectsOfType<CharacterSelectHandler>().Single().characterSelectBoxes.Take(2)) { box.OnEnterSelect(); box.OnEnterReady(); }
        run.Frames(3);
        run.Click("Start");
        run.Frames(2);
    }

    [Fact]
    public void BundledArenasAreInstalledAndADifferingFileIsReportedAndKept()
    {
        // The seed runs before the plug-in starts. It leaves a file with the bundled name but
        // different content, which the bundled install must report and leave untouched.
        using var run = new PluginRun(root => File.WriteAllText(Path.Combine(Directory.CreateDirectory(MapsFolder(root)).FullName, "reborn-archipelago.zip"), "mine"));
        var maps = MapsFolder(run.Folder);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(maps, "reborn-archipelago.zip")));
        // Byte equality with the embedded resource shows that an arena absent from the profile is
        // copied verbatim.
        using var shipped = typeof(ArenaMapLoader).Assembly.GetManifestResourceStream("Reborn.BundledArena.reborn-asteroid-field.zip")!;
        var bytes = new MemoryStream();
        shipped.CopyTo(bytes);
        Assert.Equal(bytes.ToArray(), File.ReadAllBytes(Path.Combine(maps, "reborn-asteroid-field.zip")));
        // Only the seeded file is reported. The freshly copied archive must not appear in the log.
        Assert.Contains("Bundled arena differs from the profile copy: reborn-archipelago.zip", run.Log);
        Assert.DoesNotContain("differs from the profile copy: reborn-asteroid-field.zip", run.Log);
    }

    [Fact]
    public void ImportChecksTheZipRefusesWithItsMessageReplacesOnRequestAndRemoves()
    {
        using var run = new PluginRun();
        // Set while the plug-in starts, so it is only read after the run exists.
        var folder = ArenaMapLoader.InstalledFolder!;
        var parser = ArenaMapLoader.CommunityMapParser();
        var downloads = Directory.CreateDirectory(Path.Combine(run.Folder, "downloads")).FullName;
        // Sources are written to a downloads folder outside the maps folder, so Import has to copy
        // them in.
        string Source(string name, string? meta, params (string, string)[] entries) => Zip(Path.Combine(downloads, name), meta, entries);

        var good = Source("isle.zip", Meta(4242), ("isle.boplmap", Map));
        // The last argument is false, so no existing arena may be replaced.
        ArenaArchives.Import(good, folder, parser, false);
        Assert.Equal("Test Isle", ArenaArchives.TryMetadata(Path.Combine(folder, "isle.zip"))!.MapName);
        Assert.Contains(4242, ArenaArchives.RequestedPreviews(folder));
        // A truncated metadata entry yields null rather than an exception.
        Assert.Null(ArenaArchives.TryMetadata(Source("broken-meta.zip", "{\"MapUUID\":", ("a.boplmap", Map))));

        // Each entry pairs an archive with the exact message it must raise. The first file does
        // not exist, the large case pads a valid map with 2 MiB of spaces, the deep case nests 65
        // empty arrays, and the last reuses a bundled file name under a new UUID.
        var refusals = new (string Zip, string Message)[]
        {
            (Path.Combine(downloads, "missing.zip"), "Missing or oversized ZIP."),
            (Source("unsafe.zip", Meta(7), ("../a.boplmap", Map)), "Unsafe archive entry."),
            (Source("no-meta.zip", null, ("a.boplmap", Map)), "Expected MetaData.json."),
            (Source("lava.zip", Meta(7, type: "lava"), ("a.boplmap", Map)), "Invalid arena identity, name or environment."),
            (Source("bundled-id.zip", Meta(7, id: "reborn.map.archipelago"), ("a.boplmap", Map)), "This ZIP uses a bundled arena identity."),
            (Source("bundled-uuid.zip", Meta(1870001), ("a.boplmap", Map)), "This ZIP uses a bundled arena identity."),
            (Source("two-maps.zip", Meta(7), ("a.boplmap", Map), ("b.boplmap", Map)), "Expected one .boplmap file."),
            (Source("large.zip", Meta(7), ("a.boplmap", Map + new string(' ', 2 * 1024 * 1024))), "Map JSON exceeds the size limit."),
            (Source("deep.zip", Meta(7), ("a.boplmap", new string('[', 65) + new string(']', 65))), "Map JSON is nested too deeply."),
            (Source("bad-json.zip", Meta(7), ("a.boplmap", "{\"platforms\":")), "Invalid map JSON."),
            (Source("no-spawns.zip", Meta(7), ("a.boplmap", "{\"platforms\":[]}")), "The .boplmap must define teamSpawns and platforms."),
            (Source("bad-spawn.zip", Meta(7), ("a.boplmap", "{\"platforms\":[],\"teamSpawns\":[{\"x\":1}]}")), "Invalid spawn coordinates in teamSpawns."),
            (good, "This ZIP is already in the map folder."),
            (Source("reborn-archipelago.zip", Meta(7), ("a.boplmap", Map)), "The filename is used by a different arena. Rename the downloaded ZIP."),
        };
        // Exception types vary between cases, so only the Message is compared.
        foreach (var (zip, message) in refusals)
            Assert.Equal(message, Assert.ThrowsAny<System.Exception>(() => ArenaArchives.Import(zip, folder, parser, false)).Message);

        // Another archive with the same UUID: a conflict naming the installed map, then its replacement.
        var update = Source("isle-v2.zip", Meta(4242, "Test Isle 2"), ("isle.boplmap", Map));
        // The conflict reports the installed name "Test Isle", not the incoming "Test Isle 2".
        Assert.Equal("Test Isle", Assert.Throws<ArenaArchives.ImportConflict>(() => ArenaArchives.Import(update, folder, parser, false)).MapName);
        // With replace set, the old isle.zip goes and the new archive keeps its own file name.
        ArenaArchives.Import(update, folder, parser, true);
        string[] Installed() => ArenaArchives.Files(folder).Select(Path.GetFileName).ToArray()!;
        Assert.Equal(new[] { "isle-v2.zip", "reborn-archipelago.zip", "reborn-asteroid-field.zip" }, Installed());

        // Removal moves the user archive out and drops its preview request; a bundled UUID is never removed.
        ArenaArchives.RemoveUserArena(folder, 4242);
        Assert.DoesNotContain(4242, ArenaArchives.RequestedPreviews(folder));
        // Nothing is left under 4242, so a second removal fails the same way as removing a bundled
        // UUID.
        Assert.Throws<FileNotFoundException>(() => ArenaArchives.RemoveUserArena(folder, 4242));
        Assert.Throws<FileNotFoundException>(() => ArenaArchives.RemoveUserArena(folder, 1870001));
        Assert.Equal(new[] { "reborn-archipelago.zip", "reborn-asteroid-field.zip" }, Installed());
    }

    [Fact]
    public void ParkedArenaIsPublishedAtStartListedVerifiedAndBuiltWhenTheRotationChoosesIt()
    {
        // Seeds an installed isle.zip with no platforms or spawns, plus an update parked under
        // .reborn-pending with the same UUID and a different environment.
        using var run = new PluginRun(root =>
        {
            // CreateDirectory also creates Maps, and Parent yields that Maps path.
            var maps = Directory.CreateDirectory(Path.Combine(MapsFolder(root), ".reborn-pending")).Parent!.FullName;
            Zip(Path.Combine(maps, "isle.zip"), Meta(4242, "Old Isle"), ("isle.boplmap", "{\"platforms\":[],\"teamSpawns\":[]}"));
            Zip(Path.Combine(maps, ".reborn-pending", "isle-v2.zip"), Meta(4242, type: "snow"), ("isle.boplmap", Map));
        });
        // At start the parked archive has replaced the old one, and the pending folder's file is
        // not listed.
        Assert.Equal(new[] { "isle-v2.zip", "reborn-archipelago.zip", "reborn-asteroid-field.zip" },
            ArenaArchives.Files(MapsFolder(run.Folder)).Select(Path.GetFileName));
        var rules = LocalMatchRules.Instance!;
        // Bundled arenas use reborn.map ids, and a user arena is keyed by its UUID as
        // user.map.4242.
        Assert.Equal(new[] { "reborn.map.archipelago", "reborn.map.asteroid-field", "user.map.4242" }, rules.Maps.Where(rules.IsCustomMap));

        // The bundled archives match the shipped catalogue line for line; a user arena has no online identity.
        Assert.True(rules.VerifyOnlineMaps());
        using var catalogue = new StreamReader(typeof(ArenaMapLoader).Assembly.GetManifestResourceStream("Reborn.ArenaCatalog.tsv")!);
        // The catalogue is split on '\n' with empty entries dropped, so a trailing newline adds no
        // line.
        Assert.Equal(catalogue.ReadToEnd().Split('\n', System.StringSplitOptions.RemoveEmptyEntries),
            new[] { "reborn.map.archipelago", "reborn.map.asteroid-field" }.Select(id => rules.LoadedArena(id)!.NetworkIdentity));
        Assert.Null(rules.LoadedArena("user.map.4242")!.NetworkIdentity);
        // Only the bundled arenas report eight-seat support.
        Assert.Equal(new[] { true, true, false }, rules.Maps.Where(rules.IsCustomMap).Select(rules.SupportsEight));

        // The rules own the rotation in the extended lobby, behind the purchase check.
        SteamManager.instance.dlc.SetOwnedForTest(true);
        // A pool holding only the user arena forces the rotation to pick it.
        rules.SetDraft(rules.Draft.With(maps: new[] { "user.map.4242" }));
        StartLocalMatch(run);
        Assert.Equal("Level2", SceneManager.GetActiveScene().name);
        var platforms = Object.FindObjectsOfType<StickyRoundedRectangle>();
        // Two MapPlatform objects and the Map spawns show that the parked map was built, not the
        // empty one it replaced.
        Assert.Equal(2, platforms.Length);
        Assert.All(platforms, platform => Assert.Equal("MapPlatform", platform.name));
        Assert.Equal(new[] { new Vec2((Fix)(-4), Fix.Zero), new Vec2((Fix)5, (Fix)2) },
            Traverse.Create(GameSessionHandler.instance).Field<Vec2[]>("teamSpawns").Value);
    }
}
