/*
 * Makes the map loader plugin's network hooks give way to AbilitySession when it runs the online
 * map lifecycle. The constructor first checks the SHA-256 of the assembly files for the loader,
 * the platform plugin and, if installed, the preview plugin. It then finds the prefixes and the
 * one postfix that the loader registered with Harmony, and patches each of them with a prefix from
 * this class. Those prefixes read AbilitySession.OwnsOnlineMapLifecycle on every call, so the
 * loader's hooks stay active until the session takes over.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BoplReborn.Core;
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;

namespace BoplReborn.Abilities;

/// <summary>
/// Checks the map plugins by file hash, then patches the map loader's own hooks so that they stand
/// aside whenever AbilitySession owns the online map lifecycle.
/// </summary>
internal sealed class ArenaMapNetwork : IDisposable {
	/// <summary>
	/// Besides naming the plugin to verify, this id is the Harmony owner string used to pick out
	/// the loader's own patches.
	/// </summary>
	internal const string Loader = "com.MLT.MapLoader";
	internal const string Platform = "com.David_Loves_JellyCar_Worlds.PlatformApi";
	internal const string Preview = "com.pmod.mappreviewgenerator";
	/// <summary>
	/// UnpatchSelf in Dispose removes only patches made under this id, so the loader's patches stay
	/// registered.
	/// </summary>
	private readonly Harmony harmony = new("boplreborn.maps.network");

	internal ArenaMapNetwork() {
		var loader = Verify(Loader, "6e7c8b996f13733a782662bdb6dffb74d4e1a77e3e5000a1a1cf0647e9008bca");
		Verify(Platform, "406a7084eaa0a92adcab91baf875a43d30d7928e4e494a7bd6d70480c8682b98");
		// The preview plugin is optional and is only hash-checked when it is loaded.
		if (Chainloader.PluginInfos.ContainsKey(Preview))
			Verify(Preview, "24852b502356f14b84c8766c4317713cd17a8b24c5c5994620439e0c801bb8d8");
		try {
			// Finds the one prefix the loader put on the game method and patches that prefix
			// method itself. No patch info or no loader prefix gives MissingMethodException, and
			// more than one loader prefix makes SingleOrDefault throw.
			void Guard(Type native, string original, string replacement) {
				var patch = HarmonyLib.Harmony.GetPatchInfo(AccessTools.DeclaredMethod(native, original))?.Prefixes
					.SingleOrDefault(entry => entry.owner == Loader) ?? throw new MissingMethodException(native.Name, original);
				Install(patch.PatchMethod, replacement);
			}
			Guard(typeof(SteamManager), nameof(SteamManager.HostGame), nameof(OriginalInstead));
			Guard(typeof(SteamManager), nameof(SteamManager.HostNextLevel), nameof(OriginalInstead));
			Guard(typeof(CharacterSelectHandler_online), nameof(CharacterSelectHandler_online.ForceStartGame), nameof(OriginalInstead));
			Guard(typeof(SteamManager), nameof(SteamManager.OnLevelWasLoaded), nameof(OriginalInstead));
			Guard(typeof(Host), nameof(Host.BroadcastInputPacket), nameof(OriginalInstead));
			Guard(typeof(Host), nameof(Host.ReadPacket), nameof(OriginalInstead));
			var mapNetwork = loader.GetType("MapMaker.NetworkingStuff", true);
			foreach (var method in new[] { "StartSendingMapInChunks", "SendBetterStartRequestPacket", "OnStartPacket", "OnEndRoundIfRoundNotEndedAndHostTellsUsTo", "OnZipChunk", "OnNewMapSendingStatus" })
				Install(AccessTools.DeclaredMethod(mapNetwork, method), nameof(AllowLegacy));
			var endAnnounce = HarmonyLib.Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(GameSessionHandler), "ActivateWinnerTriangle"))?.Postfixes
				.SingleOrDefault(entry => entry.owner == Loader) ?? throw new MissingMethodException("GameSessionHandler", "ActivateWinnerTriangle");
			Install(endAnnounce.PatchMethod, nameof(AllowLegacy));
		} catch {
			Dispose();
			throw;
		}
	}

	/// <summary>
	/// A null from AccessTools.DeclaredMethod, for a hook name that cannot be found, ends here as
	/// MissingMethodException.
	/// </summary>
	private void Install(MethodInfo? method, string prefix) {
		if (method is null) throw new MissingMethodException("Map Loader 1.2.0 hook unavailable.");
		harmony.Patch(method, prefix: new HarmonyMethod(typeof(ArenaMapNetwork), prefix));
	}

	/// <summary>
	/// Hashes the plugin's assembly file on disk and compares the hex result to the expected
	/// string. A missing plugin throws FileNotFoundException and a mismatch throws
	/// InvalidDataException.
	/// </summary>
	internal static Assembly Verify(string plugin, string hash) {
		if (!Chainloader.PluginInfos.TryGetValue(plugin, out var info)) throw new FileNotFoundException(plugin);
		var assembly = info.Instance!.GetType().Assembly;
		using var input = File.OpenRead(assembly.Location);
		using var digest = SHA256.Create();
		if (CanonicalData.Hex(digest.ComputeHash(input)) != hash) throw new InvalidDataException(plugin);
		return assembly;
	}

	/// <summary>
	/// Used as a Harmony prefix, so returning false skips the loader's hook entirely.
	/// </summary>
	private static bool AllowLegacy() {
		return !AbilitySession.OwnsOnlineMapLifecycle;
	}

	/// <summary>
	/// The loader's prefixes return bool. Skipping one while setting its result to true tells
	/// Harmony to run the game's original method as if that prefix had allowed it.
	/// </summary>
	private static bool OriginalInstead(ref bool __result) {
		if (AllowLegacy()) return true;
		__result = true;
		return false;
	}

	public void Dispose() => harmony.UnpatchSelf();
}
