/*
 * Hooks an external MoreSongs plugin, but only when a MoreSongs.dll under the plugin folder
 * matches a pinned SHA-256 digest. Install finds that copy, patches the plugin's startup so it
 * runs only when the soundtrack setting is on and a songs folder beside the DLL holds .wav files,
 * and rewrites two of its calls. Those rewrites list songs from that folder in a fixed order and
 * leave absolute song paths as they are. Recover reruns startup when it was skipped, and it relies
 * on the static state that Install sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BoplReborn.Core;
using HarmonyLib;

namespace BoplReborn.Abilities
{
    internal static class MoreSongsIntegration
    {
        internal const string Id = "com.reallybaddev.MoreSongs";
        /// <summary>
        /// Lowercase hex SHA-256 of the only MoreSongs.dll build this integration will load.
        /// </summary>
        internal const string Digest = "1cfd148f63d55e8cd4538fa001b38d0acb7280799b62c6ba70ae3a3d395ea701";

        static MethodInfo awake;
        static string songsPath;
        static bool enabled;

        internal static bool Available => awake != null;

        internal static void Install(Harmony harmony, bool useSoundtrack)
        {
            // Every candidate is hashed in turn, and the first match wins; with no match, nothing
            // is patched and Available stays false.
            string path = Directory.EnumerateFiles(Paths.PluginPath, "MoreSongs.dll", SearchOption.AllDirectories).FirstOrDefault(candidate => FileDigest(candidate) == Digest);
            if (path == null) return;
            songsPath = Path.Combine(Path.GetDirectoryName(path), "songs");
            Assembly assembly = Assembly.LoadFrom(path);
            awake = AccessTools.DeclaredMethod(assembly.GetType("MoreSongs.Plugin", true), "Awake");
            MethodInfo getSongPath = AccessTools.DeclaredMethod(assembly.GetType("MoreSongs.Patches", true), "GetSongPath");
            enabled = useSoundtrack;
            harmony.Patch(awake, prefix: new HarmonyMethod(typeof(MoreSongsIntegration), nameof(AllowStartup)), transpiler: new HarmonyMethod(typeof(MoreSongsIntegration), nameof(RouteSongDirectory)));
            harmony.Patch(getSongPath, transpiler: new HarmonyMethod(typeof(MoreSongsIntegration), nameof(RouteSongPath)));
        }

        internal static void Recover()
        {
            if (!enabled || awake == null || !Chainloader.PluginInfos.TryGetValue(Id, out PluginInfo info) || info.Instance == null) return;
            // Startup is rerun only while the plugin's static audioFiles field is still null, so a
            // plugin that already loaded its songs is left alone.
            if (AccessTools.DeclaredField(awake.DeclaringType, "audioFiles").GetValue(null) == null) awake.Invoke(info.Instance, null);
        }

        static bool AllowStartup() => enabled && songsPath != null && Directory.Exists(songsPath) && Directory.EnumerateFiles(songsPath, "*.wav").Any();

        static string FileDigest(string path)
        {
            using FileStream stream = File.OpenRead(path);
            using SHA256 hash = SHA256.Create();
            return CanonicalData.Hex(hash.ComputeHash(stream));
        }

        static IEnumerable<CodeInstruction> RouteSongDirectory(IEnumerable<CodeInstruction> source)
        {
            CodeInstruction[] instructions = source.ToArray();
            MethodInfo enumerate = typeof(Directory).GetMethod("GetFiles", new[] { typeof(string) });
            // Single throws unless the startup code makes exactly one GetFiles(string) call.
            instructions.Single(instruction => instruction.Calls(enumerate)).operand = AccessTools.DeclaredMethod(typeof(MoreSongsIntegration), nameof(ProfileSongs));
            return instructions;
        }

        /// <summary>
        /// The original directory argument is ignored. An ordinal sort gives a stable order, so
        /// "B.wav" comes before "a.wav".
        /// </summary>
        static string[] ProfileSongs(string unused) => Directory.GetFiles(songsPath, "*.wav").OrderBy(path => path, StringComparer.Ordinal).ToArray();

        static IEnumerable<CodeInstruction> RouteSongPath(IEnumerable<CodeInstruction> source)
        {
            CodeInstruction[] instructions = source.ToArray();
            MethodInfo concatenate = typeof(string).GetMethod("Concat", new[] { typeof(string), typeof(string), typeof(string) });
            instructions.Single(instruction => instruction.Calls(concatenate)).operand = typeof(MoreSongsIntegration).GetMethod(nameof(ResolveSongPath), BindingFlags.Static | BindingFlags.NonPublic);
            return instructions;
        }

        /// <summary>
        /// With directory "songs", separator "/" and path "x.wav", this returns "songs/x.wav"; a
        /// rooted path or an absolute file URI comes back unchanged.
        /// </summary>
        static string ResolveSongPath(string directory, string separator, string path) =>
            Path.IsPathRooted(path) || Uri.TryCreate(path, UriKind.Absolute, out Uri uri) && uri.IsFile ? path : directory + separator + path;
    }
}
