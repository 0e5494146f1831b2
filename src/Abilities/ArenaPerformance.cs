/*
 * Holds two helpers that share AbilitySession logging. ArenaPerformance gathers frame, physics,
 * CPU/GPU, GC and memory figures for one arena at a time and writes one log line per window of
 * roughly ten seconds. ArenaPreviewIsolation patches the map preview generator so that its scene
 * loads and unloads go through this class. Each preview scene is tracked by build index and
 * handle, menu objects made for it are moved into it, and its cameras, canvases, event systems,
 * listeners and renderers are switched off. It also enforces a cooldown between captures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.EventSystems;

namespace BoplReborn.Abilities;

internal sealed class ArenaPerformance {
	/// <summary>
	/// One-element buffer reused for every FrameTimingManager.GetLatestTimings call.
	/// </summary>
	private readonly FrameTiming[] timings = new FrameTiming[1];
	/// <summary>
	/// Frame durations in milliseconds, allocated on first use with 16384 slots. Reset only sets
	/// frames back to 0, and later samples overwrite the old values.
	/// </summary>
	private float[] milliseconds;
	private ulong latestFrameTimestamp;
	/// <summary>
	/// Lets Frame ignore repeated calls within one Unity frame.
	/// </summary>
	private int lastFrame = -1;
	private string arena;
	private double frameTime;
	private double longestFrame;
	private double physicsTime;
	private double physicsMax;
	private double cpuTime;
	private double gpuTime;
	private int frames;
	private int ticks;
	private int cpuSamples;
	private int gpuSamples;
	private int gcAtStart;
	private int majorGcAtStart;
	private int peakRebornActors;
	private long monoAtStart;
	internal bool Active => arena is not null;

	/// <summary>
	/// A null id stops collection, so Active becomes false. GC and Mono baselines are only taken
	/// when a new window actually starts.
	/// </summary>
	internal void Reset(string id = null) {
		arena = id;
		latestFrameTimestamp = 0;
		frameTime = longestFrame = physicsTime = physicsMax = cpuTime = gpuTime = 0;
		frames = ticks = cpuSamples = gpuSamples = 0;
		peakRebornActors = 0;
		if (id is not null) {
			gcAtStart = GC.CollectionCount(0);
			majorGcAtStart = GC.CollectionCount(GC.MaxGeneration);
			monoAtStart = Profiler.GetMonoUsedSizeLong();
		}
	}

	/// <summary>
	/// Converts the Stopwatch tick difference to milliseconds. For example, 50,000 ticks at a
	/// frequency of 10,000,000 gives 5 ms. Each call counts as one physics tick.
	/// </summary>
	internal void Physics(long start) {
		var elapsed = (Stopwatch.GetTimestamp() - start) * (1000d / Stopwatch.Frequency);
		physicsTime += elapsed;
		physicsMax = Math.Max(physicsMax, elapsed);
		ticks++;
	}

	/// <summary>
	/// A change of arena id discards the current window and starts a new one.
	/// </summary>
	internal void Frame(string id, string mode, int liveActors) {
		if (lastFrame == Time.frameCount) return;
		lastFrame = Time.frameCount;
		if (arena != id) Reset(id);
		var delta = Time.unscaledDeltaTime;
		// NaN fails the greater-than test too, so zero, negative, NaN and infinite deltas are all
		// dropped.
		if (!(delta > 0f) || float.IsInfinity(delta)) return;
		milliseconds ??= new float[16384];
		milliseconds[frames] = delta * 1000f; frames++;
		peakRebornActors = Math.Max(peakRebornActors, liveActors);
		frameTime += delta; longestFrame = Math.Max(longestFrame, delta);
		// Unity frame timings are sampled every 15th recorded frame. Each reading is counted only
		// if its completion stamp differs from the last one, so the same frame is never counted
		// twice.
		if (frames % 15 == 0 && FrameTimingManager.IsFeatureEnabled()) {
			if (FrameTimingManager.GetLatestTimings(1, timings) > 0) {
				var sample = timings[0];
				var stamp = sample.cpuTimeFrameComplete;
				if (stamp != latestFrameTimestamp) {
					latestFrameTimestamp = stamp;
					if (sample.cpuFrameTime > 0) { cpuTime += sample.cpuFrameTime; cpuSamples++; }
					if (sample.gpuFrameTime > 0) { gpuTime += sample.gpuFrameTime; gpuSamples++; }
				}
			}
			// Requests a capture after reading, so the next sampled frame has fresh timings to
			// read.
			FrameTimingManager.CaptureFrameTimings();
		}
		// The report is written once ten seconds of unscaled time have built up or the buffer is
		// full. At 60 fps that is about 600 samples.
		if (frameTime < 10d && frames < milliseconds.Length) return;
		var (fps, p95, p99) = Distribution(milliseconds, frames);
		var graphics = Profiler.GetAllocatedMemoryForGraphicsDriver();
		AbilitySession.Log(FormattableString.Invariant($"arena_perf id={id} mode={mode} samples={frames} seconds={frameTime:F2} fps={frames / frameTime:F1} fps_1pct_low={fps:F1} frame_p95_ms={p95:F2} frame_p99_ms={p99:F2} frame_max_ms={longestFrame * 1000d:F1} cpu_ms={Mean(cpuTime, cpuSamples)} gpu_ms={Mean(gpuTime, gpuSamples)} physics_ticks={ticks} physics_ms={Mean(physicsTime, ticks)} physics_max_ms={physicsMax:F2} gc_gen0={GC.CollectionCount(0) - gcAtStart} gc_major={GC.CollectionCount(GC.MaxGeneration) - majorGcAtStart} mono_delta_bytes={Profiler.GetMonoUsedSizeLong() - monoAtStart} process_rss_bytes={WorkingSet()} unity_allocated_bytes={Profiler.GetTotalAllocatedMemoryLong()} unity_graphics_bytes={BytesOrUnavailable(graphics)} peak_reborn_actors={peakRebornActors}"));
		// Starts a new window for the same arena, with new GC and memory baselines.
		Reset(id);
	}

	/// <summary>
	/// Sorts the buffer in place. The 1% low fps comes from the slowest ceil(count/100) frames. For
	/// 600 frames that is the 6 slowest, and if they sum to 120 ms the result is 1000*6/120 = 50
	/// fps. Percentiles use nearest rank, so p95 of 600 is sorted index ceil(570)-1 = 569. Frame
	/// always calls this with a count of at least 1 and positive values, so the sum is never zero.
	/// </summary>
	internal static (double Fps, float Frame95Ms, float Frame99Ms) Distribution(float[] values, int count) {
		Array.Sort(values, 0, count);
		var sample = (count + 99) / 100;
		var slow = 0d;
		for (var index = count - sample; index < count; index++) slow += values[index];
		return (1000d * sample / slow, values[(int)Math.Ceiling(count * 0.95) - 1],
			values[(int)Math.Ceiling(count * 0.99) - 1]);
	}

	/// <summary>
	/// Each of the three listed process errors makes the figure print as unavailable instead of
	/// throwing.
	/// </summary>
	private static string WorkingSet() {
		try { using var process = Process.GetCurrentProcess(); return BytesOrUnavailable(process.WorkingSet64); }
		catch (Exception exception) when (exception is
			System.ComponentModel.Win32Exception or NotSupportedException or InvalidOperationException) { return "unavailable"; }
	}
	/// <summary>
	/// Any count of zero or below prints as unavailable.
	/// </summary>
	private static string BytesOrUnavailable(long count) => count <= 0 ? "unavailable" : count.ToString(CultureInfo.InvariantCulture);
	/// <summary>
	/// A mean with no samples prints as unavailable, so it is never a division by zero.
	/// </summary>
	private static string Mean(double time, int samples) => samples == 0 ? "unavailable" :
		(time / samples).ToString("F2", CultureInfo.InvariantCulture);
}

internal static class ArenaPreviewIsolation {
	internal const int CaptureLayer = 31;
	/// <summary>
	/// Build index of the scene an isolated load is waiting for, or -1 when none is pending.
	/// AllowEventSystem and Loaded both check it.
	/// </summary>
	private static int expectedIndex = -1;
	/// <summary>
	/// Bound to the generator's MoveNewMenuRootsToScene so that Loaded can call it directly.
	/// </summary>
	private static Action<UnityEngine.SceneManagement.Scene, System.Collections.Generic.List<GameObject>,
		UnityEngine.SceneManagement.Scene> moveProviderRoots;
	private static UnityEngine.SceneManagement.Scene menu;
	private static System.Collections.Generic.List<GameObject> menuRoots;
	/// <summary>
	/// Terrain that was already in the menu when the load began. Terrain not in this set counts as
	/// made for the preview.
	/// </summary>
	private static System.Collections.Generic.HashSet<StickyRoundedRectangle> existingTerrain;
	/// <summary>
	/// Handle of the loaded preview scene. 0 means no scene is tracked, and HideScene does nothing
	/// then.
	/// </summary>
	private static int handle;
	private static double nextCaptureAt;
	private static System.Diagnostics.Stopwatch loadTimer;
	private static float peakFrameMs;
	private static long managedBefore;
	private static long nativeBefore;
	/// <summary>
	/// The next capture may start 0.65 s after a load begins, and no sooner than 0.35 s after the
	/// preview scene unloads.
	/// </summary>
	internal static bool CoolingDown => Time.realtimeSinceStartupAsDouble < nextCaptureAt;

	internal static void Install(Harmony harmony, Type generator) {
		var type = typeof(ArenaPreviewIsolation);
		moveProviderRoots = Delegate.CreateDelegate(typeof(Action<UnityEngine.SceneManagement.Scene,
			System.Collections.Generic.List<GameObject>, UnityEngine.SceneManagement.Scene>),
			AccessTools.DeclaredMethod(generator, "MoveNewMenuRootsToScene")) as
			Action<UnityEngine.SceneManagement.Scene, System.Collections.Generic.List<GameObject>,
				UnityEngine.SceneManagement.Scene>;
		// Both capture coroutines have their MoveNext bodies rewritten by RouteLoad, so their
		// scene loads go through this class.
		foreach (var name in new[] { "<CaptureCore>d__21", "<CustomCaptureCore>d__24" }) {
			var nested = generator.GetNestedType(name, BindingFlags.NonPublic);
			harmony.Patch(AccessTools.DeclaredMethod(nested, nameof(IEnumerator.MoveNext)), transpiler: new HarmonyMethod(type,
				nameof(RouteLoad)));
		}
		// With __0 as its parameter, HideScene receives the scene argument of
		// SetLayersAndDisableCameras and hides that scene before the generator's own code runs.
		harmony.Patch(AccessTools.DeclaredMethod(generator, "SetLayersAndDisableCameras"), prefix: new HarmonyMethod(type,
			nameof(HideScene)));
		harmony.Patch(AccessTools.DeclaredMethod(typeof(EventSystem), "OnEnable"), prefix: new HarmonyMethod(type,
			nameof(AllowEventSystem)));
		foreach (var name in new[] { "StartPreloadAll", "QueueAllMissing" })
			harmony.Patch(AccessTools.DeclaredMethod(generator, name), prefix: new HarmonyMethod(type, nameof(LoadOnDemand)));
	}

	/// <summary>
	/// Skips both bulk preload entry points, so previews are only loaded when a capture asks for
	/// one.
	/// </summary>
	private static bool LoadOnDemand() => false;

	/// <summary>
	/// While an isolated load is pending, an EventSystem in a scene with the expected build index
	/// is kept from enabling, unless that scene is the menu.
	/// </summary>
	private static bool AllowEventSystem(EventSystem __instance) {
		if (expectedIndex < 0) return true;
		var scene = __instance.gameObject.scene;
		return scene == menu || scene.buildIndex != expectedIndex;
	}

	/// <summary>
	/// Redirects the single LoadSceneAsync(int, mode) call and the single UnloadSceneAsync(Scene)
	/// call. Any other count throws, so the patch fails rather than half-applying.
	/// </summary>
	private static IEnumerable<CodeInstruction> RouteLoad(IEnumerable<CodeInstruction> source) {
		var instructions = source.ToArray();
		var load = typeof(UnityEngine.SceneManagement.SceneManager).GetMethod(nameof(UnityEngine.SceneManagement.SceneManager.LoadSceneAsync),
			[typeof(int), typeof(UnityEngine.SceneManagement.LoadSceneMode)])!;
		var unload = typeof(UnityEngine.SceneManagement.SceneManager).GetMethod(nameof(UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync),
			[typeof(UnityEngine.SceneManagement.Scene)])!;
		Replace(load, nameof(LoadIsolated));
		Replace(unload, nameof(UnloadIsolated));
		var mask = typeof(Camera).GetProperty(nameof(Camera.cullingMask))!.SetMethod!;
		// Each call to the cullingMask setter becomes a static call to KeepMenuMask. Its (Camera,
		// int) signature takes the same two stack values, so camera masks stay unchanged.
		foreach (var instruction in instructions.Where(instruction => instruction.Calls(mask))) {
			instruction.opcode = OpCodes.Call;
			instruction.operand = typeof(ArenaPreviewIsolation).GetMethod(nameof(KeepMenuMask),
				BindingFlags.Static | BindingFlags.NonPublic);
		}
		return instructions;

		void Replace(MethodInfo native, string name) {
			var calls = instructions.Where(instruction => instruction.opcode == OpCodes.Call && Equals(instruction.operand, native)).ToArray();
			if (calls.Length != 1) throw new InvalidOperationException("MapPreviewGenerator scene load contract changed.");
			calls[0].operand = typeof(ArenaPreviewIsolation).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
		}
	}

	private static void KeepMenuMask(Camera _, int __) { }

	/// <summary>
	/// Clear runs first so handlers from an earlier load are not subscribed twice. The active scene
	/// is recorded as the menu along with its root list. For custom captures, the terrain already
	/// present is recorded so that newly made pieces can be told apart.
	/// </summary>
	private static AsyncOperation LoadIsolated(int index, UnityEngine.SceneManagement.LoadSceneMode mode) {
		Clear();
		nextCaptureAt = Time.realtimeSinceStartupAsDouble + 0.65d;
		menu = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
		menuRoots = menu.IsValid() && menu.isLoaded ? menu.GetRootGameObjects().ToList() : null;
		if (StockArenaPreviewCapture.IsCapturingCustom && menuRoots is not null) {
			existingTerrain = new();
			foreach (var root in menuRoots)
				existingTerrain.UnionWith(root.GetComponentsInChildren<StickyRoundedRectangle>(true));
		}
		expectedIndex = index;
		if (AbilitySession.CombatDiagnostics) {
			loadTimer = Stopwatch.StartNew();
			peakFrameMs = 0f;
			managedBefore = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong();
			nativeBefore = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong();
		}
		UnityEngine.SceneManagement.SceneManager.sceneLoaded += Loaded;
		UnityEngine.SceneManagement.SceneManager.sceneUnloaded += Unloaded;
		try {
			var operation = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(index, mode);
			// A null operation or an exception means no load will arrive, so the handlers and
			// state are cleared.
			if (operation is null) Clear();
			return operation;
		} catch { Clear(); throw; }
	}

	private static AsyncOperation UnloadIsolated(UnityEngine.SceneManagement.Scene scene) {
		// An invalid or unloaded scene means no unload event will arrive, so state is cleared here
		// and the caller gets null.
		if (!scene.IsValid() || !scene.isLoaded) { Clear(); return null; }
		return UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(scene);
	}

	private static void Loaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode) {
		// Only the additive load of the expected build index is tracked.
		if (mode != UnityEngine.SceneManagement.LoadSceneMode.Additive || scene.buildIndex != expectedIndex) return;
		handle = scene.handle;
		// Unless the stock capture is for this very scene, menu roots and terrain made for the
		// preview are moved into the preview scene before it is hidden.
		if (!StockArenaPreviewCapture.IsCapturingScene(scene.buildIndex) && menuRoots != null &&
		    menu.IsValid() && menu.isLoaded) {
			moveProviderRoots?.Invoke(menu, menuRoots, scene);
			MoveCustomTerrain(scene);
		}
		HideScene(scene);
	}

	private static void MoveCustomTerrain(UnityEngine.SceneManagement.Scene scene) {
		if (existingTerrain == null) return;
		foreach (var candidate in menu.GetRootGameObjects()) {
			foreach (var terrain in candidate.GetComponentsInChildren<StickyRoundedRectangle>()) {
				if (terrain == null || existingTerrain.Contains(terrain) || terrain.IsDestroyed ||
				    terrain.gameObject.scene != menu) continue;
				// Unparented first, because Unity moves only root objects between scenes.
				terrain.transform.SetParent(null, true);
				UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(terrain.gameObject, scene);
			}
		}
	}

	private static void HideScene(UnityEngine.SceneManagement.Scene __0) {
		// Ignores every scene except the tracked preview scene.
		if (handle == 0 || __0.handle != handle) return;
		foreach (var root in __0.GetRootGameObjects()) {
			HidePresentation<Camera>(root);
			HidePresentation<Canvas>(root);
			HidePresentation<EventSystem>(root);
			HidePresentation<AudioListener>(root);
			foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
				renderer.forceRenderingOff = true;
		}
	}

	private static void HidePresentation<T>(GameObject root) where T : Behaviour {
		foreach (var behaviour in root.GetComponentsInChildren<T>(true))
			behaviour.enabled = false;
	}

	/// <summary>
	/// Tracks the worst frame only while a diagnostic load timer is running.
	/// </summary>
	internal static void ObserveFrame() {
		if (loadTimer is not null) peakFrameMs = Mathf.Max(peakFrameMs, Time.unscaledDeltaTime * 1000f);
	}

	private static void Unloaded(UnityEngine.SceneManagement.Scene scene) {
		if (scene.handle != handle) return;
		// Extends the cooldown without ever shortening a later deadline set by LoadIsolated.
		nextCaptureAt = Math.Max(nextCaptureAt, Time.realtimeSinceStartupAsDouble + .35d);
		if (loadTimer is not null) {
			var managed = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong() - managedBefore;
			var native = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() - nativeBefore;
			AbilitySession.Log($"arena_preview_cycle scene={expectedIndex} " +
				$"elapsed_ms={loadTimer.ElapsedMilliseconds} " +
				$"peak_frame_ms={peakFrameMs:0.0} mono_delta_bytes={managed} " +
				$"unity_delta_bytes={native}");
		}
		Clear();
	}

	/// <summary>
	/// Removing a handler that is not subscribed has no effect, so Clear can run any number of
	/// times.
	/// </summary>
	internal static void Clear() {
		UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Loaded;
		UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= Unloaded;
		expectedIndex = -1; handle = 0; menuRoots = null; existingTerrain = null; loadTimer = null;
	}
}
