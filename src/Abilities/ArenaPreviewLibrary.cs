/*
 * Binds the arena menu to an external map-preview plugin found by reflection and, when its exact
 * expected version is loaded, patches its capture code with Harmony so previews are framed on the
 * arena's terrain. Find and Bind turn the plugin's public members into delegates. An instance then
 * serves sprites through GetPreview: it reads the plugin's disk caches at a throttled rate, starts
 * captures through StockArenaPreviewCapture and keeps decoded sprites in a small LRU. During a
 * capture, CaptureScene publishes the scene and terrain bounds in static fields that the patched
 * bounds query and RenderPreview read. The isolated paths are used only after InstallCustomFraming
 * completes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplReborn.Abilities;

/// <summary>
/// Instances hold per-menu state and bound delegates; the framing patches and the in-flight capture
/// state are static and shared by all instances.
/// </summary>
internal sealed class ArenaPreviewLibrary : IDisposable
{
    /// <summary>
    /// Maps each open archive object to its content hash so the hash is computed once per archive
    /// and dropped with it. A failed hash is stored as an empty string as well, so it is not
    /// retried for that archive.
    /// </summary>
    private static readonly ConditionalWeakTable<ZipArchive, string> PreviewIdentities = new ConditionalWeakTable<ZipArchive, string>();
    // A new process-local salt keeps previews of unhashable archives from being reused across sessions.
    private static readonly string UnknownArchiveSession = Guid.NewGuid().ToString("N");
    private const string AssemblyName = "PMod.MapPreviewGenerator";
    private const string TypeName = "PMod.MapPreviewGenerator.PreviewLibrary";
    /// <summary>
    /// Only its first 12 characters enter stock cache file names, so a different value gives stock
    /// previews new files instead of reusing old ones.
    /// </summary>
    private const string StockContract = "06a154af64ad962e534587058219fb94216c5ce53605bb9af5f77cb433a4ae07";
    /// <summary>
    /// Preview renderers are moved to this layer for the render, and the capture camera culls every
    /// other layer.
    /// </summary>
    private const int CaptureLayer = 31;
    /// <summary>
    /// Logged verbatim with each timed capture; it is not computed from the captured texture.
    /// </summary>
    private const int CaptureTextureBytes = 921600;
    /// <summary>
    /// Maximum number of sprites in cached; once the count passes it, the least recently used entry
    /// is destroyed.
    /// </summary>
    internal const int TextureCacheLimit = 24;
    private const BindingFlags PublicStatic = BindingFlags.Public | BindingFlags.Static;
    /// <summary>
    /// Shared by every instance and by CapturingVanillaArena. The constructor fills it only while
    /// it is still null, and without the bool return-type check that Bool performs.
    /// </summary>
    private static Func<bool> previewBusy;
    private static Func<bool> previewHasCustomMaps;
    /// <summary>
    /// Set after CapturingVanillaArena has tried to bind both probes, even if neither was found, so
    /// the lookup is not repeated.
    /// </summary>
    private static bool captureProbeBound;

    private readonly Func<bool> inMenu;
    private readonly Func<int, bool> hasRealPreview;
    private readonly Action<int> ensurePrepared;
    private readonly SpriteLookup tryGetSprite;
    private readonly EventInfo previewReady;
    private readonly Func<bool> customMapsAvailable;
    private readonly TextureLookup vanillaCache;
    private readonly TextureLookup customCache;
    private readonly Func<int, bool> hasCustomCacheFile;
    /// <summary>
    /// Ids for which a custom capture was started. Each id gets one attempt per instance; after
    /// that it is marked unavailable or dropped from the warm queue.
    /// </summary>
    private readonly HashSet<int> attemptedCustom = new HashSet<int>();
    /// <summary>
    /// Pairs of id and domain whose lookup failed with no capture left to try; BeginPage clears it
    /// so the next page asks the disk again.
    /// </summary>
    private readonly HashSet<(int, bool)> unavailable = new HashSet<(int, bool)>();
    private readonly HashSet<int> attemptedStock = new HashSet<int>();
    /// <summary>
    /// LRU entries keyed by id, domain and thumbnail percent, so changing the scale setting creates
    /// new entries instead of reusing another size. Each value carries its node in recent, so a hit
    /// moves to the front without a search.
    /// </summary>
    private readonly Dictionary<(int Id, bool Custom, int PixelScale), (Sprite Image, LinkedListNode<(int Id, bool Custom, int PixelScale)> Position)> cached =
        new Dictionary<(int, bool, int), (Sprite, LinkedListNode<(int, bool, int)>)>();
    private readonly LinkedList<(int Id, bool Custom, int PixelScale)> recent = new LinkedList<(int, bool, int)>();
    /// <summary>
    /// Built on the first eligible WarmCustom call, then consumed one head item at a time.
    /// </summary>
    private Queue<(int Index, int? Uuid)> warmCustom;
    private float nextWarm;
    /// <summary>
    /// Frame of the last disk read. -1 means no read yet, so the first read is never throttled.
    /// </summary>
    private int lastReadFrame = -1;

    private ArenaPreviewLibrary(
        Func<bool> inMenu,
        Func<int, bool> hasRealPreview,
        Action<int> ensurePrepared,
        SpriteLookup tryGetSprite,
        EventInfo previewReady,
        Type type)
    {
        this.inMenu = inMenu;
        this.hasRealPreview = hasRealPreview;
        this.ensurePrepared = ensurePrepared;
        this.tryGetSprite = tryGetSprite;
        this.previewReady = previewReady;
        // Optional members are looked up on the sibling generator type. Any that are missing leave
        // their delegate null, and callers then skip that path.
        Type generator = type.Assembly.GetType("PMod.MapPreviewGenerator.PreviewGenerator");
        customMapsAvailable = Create<Func<bool>>(type.GetProperty(
            "CustomMapsAvailable", PublicStatic)?.GetGetMethod());
        // Only the first instance binds the shared busy probe here.
        if (previewBusy == null)
        {
            previewBusy = Create<Func<bool>>(type.GetProperty(
                "Busy", PublicStatic)?.GetGetMethod());
        }
        vanillaCache = Create<TextureLookup>(generator?.GetMethod(
            "TryLoadSharedCache", PublicStatic));
        customCache = Create<TextureLookup>(generator?.GetMethod(
            "TryLoadCustomCache", PublicStatic));
        // Public and non-public methods are both searched here, unlike the other lookups.
        hasCustomCacheFile = Create<Func<int, bool>>(generator?.GetMethod(
            "HasCustomCacheFile", BindingFlags.Public | BindingFlags.NonPublic | PublicStatic));
    }

    private delegate bool SceneCapture(Scene scene, int index, int layer, Color background, out Sprite sprite);
    private static SceneCapture nativeCapture;
    private static Bounds? customBounds;
    private static Scene captureScene;

    /// <summary>
    /// Scans loaded assemblies by simple name and returns the first that defines the provider type;
    /// null means the plugin is not loaded.
    /// </summary>
    private static Type ProviderType()
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assembly.GetName().Name != AssemblyName)
            {
                continue;
            }
            Type type = assembly.GetType(TypeName, throwOnError: false);
            if (type != null)
            {
                return type;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null when the plugin is absent or when its public surface fails the checks in Bind.
    /// </summary>
    internal static ArenaPreviewLibrary Find()
    {
        Type type = ProviderType();
        if (type == null)
        {
            return null;
        }
        return Bind(type);
    }

    private delegate bool TextureLookup(int levelId, out Texture2D texture);
    private delegate bool SpriteLookup(int levelId, out Sprite sprite);

    /// <summary>
    /// A null method gives a null delegate; a signature mismatch throws from CreateDelegate
    /// instead.
    /// </summary>
    internal static T Create<T>(MethodInfo method) where T : Delegate
    {
        if (method == null)
        {
            return default;
        }
        return (T)method.CreateDelegate(typeof(T));
    }

    /// <summary>
    /// Returns null when the provider is null, the property is missing or it does not return bool,
    /// so callers can test with ?.Invoke().
    /// </summary>
    internal static Func<bool> Bool(Type provider, string name)
    {
        MethodInfo getter = provider?.GetProperty(name, PublicStatic)?.GetGetMethod();
        if (getter?.ReturnType != typeof(bool))
        {
            return null;
        }
        return (Func<bool>)getter.CreateDelegate(typeof(Func<bool>));
    }

    /// <summary>
    /// All patches go through one Harmony instance. A missing member or a failed patch throws, and
    /// the catch removes every patch already applied before rethrowing, so the provider is either
    /// fully rerouted or left unpatched.
    /// </summary>
    internal static void InstallCustomFraming()
    {
        const string providerId = "com.pmod.mappreviewgenerator";
        // Only an exact 1.0.2 provider with a live instance is patched. Otherwise nothing changes.
        if (!Chainloader.PluginInfos.TryGetValue(providerId, out BepInEx.PluginInfo info) ||
            info.Metadata.Version != new Version(1, 0, 2) || info.Instance == null)
        {
            return;
        }

        // Past the version gate, a mismatch throws instead of returning, because the version
        // matched but the members differ.
        Type type = info.Instance.GetType().Assembly.GetType(
            "PMod.MapPreviewGenerator.PreviewGenerator", true);
        MethodInfo capture = AccessTools.DeclaredMethod(type, "TryCapture");
        MethodInfo bounds = AccessTools.DeclaredMethod(type, "TryGetRenderBounds");
        MethodInfo core = AccessTools.DeclaredMethod(type, "CustomCaptureCore");
        // MoveNext of the enumerator behind CustomCaptureCore, which holds the custom capture call
        // to TryCapture.
        MethodInfo nativeMove = core == null ? null : AccessTools.EnumeratorMoveNext(core);
        Type capturePass = type.GetNestedType("<CaptureCore>d__21", BindingFlags.NonPublic);
        MethodInfo movePass = AccessTools.DeclaredMethod(capturePass, "MoveNext");
        if (capture == null || bounds == null || nativeMove == null || movePass == null)
        {
            throw new InvalidOperationException("MapPreviewGenerator custom capture differs from 1.0.2.");
        }

        Type owner = typeof(ArenaPreviewLibrary);
        Harmony patches = new Harmony("boplreborn.arena.preview.framing");
        try
        {
            // The UUID reroute is applied only when a map loader is installed; otherwise the
            // bridge is left alone.
            Type loaderType = ArenaMapLoader.InstalledLoader();
            if (loaderType != null)
            {
                Type bridge = type.Assembly.GetType(
                    "PMod.MapPreviewGenerator.MapMakerBridge", true);
                MethodInfo resolver = AccessTools.DeclaredMethod(bridge, "EnsureResolved");
                FieldInfo source = AccessTools.DeclaredField(bridge, "_currentMapUuidField");
                FieldInfo loaderUuid = loaderType.GetField("CurrentMapIntID",
                    BindingFlags.Public | BindingFlags.Static);
                if (resolver == null || source?.FieldType != typeof(FieldInfo) ||
                    loaderUuid?.FieldType != typeof(int))
                {
                    throw new MissingFieldException(
                        "MapPreviewGenerator custom map UUID contract changed.");
                }
                // EnsureResolved is rewritten to name the loader's integer id field, and the
                // bridge's cached FieldInfo is set to that field directly.
                patches.Patch(resolver,
                    transpiler: new HarmonyMethod(owner, nameof(RouteMapUuidField)));
                source.SetValue(null, loaderUuid);
            }
            patches.Patch(bounds,
                prefix: new HarmonyMethod(owner, nameof(UseCustomBounds)));
            patches.Patch(capture,
                transpiler: new HarmonyMethod(owner, nameof(RouteRender)));
            // CaptureScene calls the provider's TryCapture through this delegate. The call sites
            // inside the two capture passes are redirected to CaptureStock and CaptureCustom just
            // below.
            nativeCapture = (SceneCapture)capture.CreateDelegate(typeof(SceneCapture));
            patches.Patch(nativeMove,
                transpiler: new HarmonyMethod(owner, nameof(RouteCustomCapture)));
            patches.Patch(movePass,
                transpiler: new HarmonyMethod(owner, nameof(RouteCustomCapture)));
            // Further isolation patches live in ArenaPreviewIsolation; the catch calls Clear so
            // its state is undone if a later patch fails.
            ArenaPreviewIsolation.Install(patches, type);
            patches.Patch(AccessTools.DeclaredMethod(type, "PngCachePath"),
                postfix: new HarmonyMethod(owner, nameof(VersionStockCache)));
            patches.Patch(AccessTools.DeclaredMethod(type, "CustomCachePath"),
                postfix: new HarmonyMethod(owner, nameof(VersionCustomCache)));
            Type manager = type.Assembly.GetType(
                "PMod.MapPreviewGenerator.MapPreviewManager", true);
            // BuildCustomTexture is bracketed by a depth counter, so custom cache paths resolved
            // inside it keep the provider's own file name.
            MethodInfo temporaryCache = AccessTools.DeclaredMethod(manager, "BuildCustomTexture");
            MethodInfo realPreview = AccessTools.DeclaredMethod(manager, "InstallRealPreview");
            patches.Patch(temporaryCache,
                prefix: new HarmonyMethod(owner, nameof(BeginFallback)),
                finalizer: new HarmonyMethod(owner, nameof(EndFallback)));
            // Keeps the provider from installing the just-captured custom sprite, so custom
            // previews come from the disk cache only.
            patches.Patch(realPreview,
                prefix: new HarmonyMethod(owner, nameof(UseCustomDiskCacheOnly)));
            patches.Patch(AccessTools.DeclaredMethod(type, "SaveCustomCache"),
                finalizer: new HarmonyMethod(owner, nameof(ReleaseCustomCapture)));
            // Set last, so GetPreview and WarmCustom take the isolated paths only after every
            // patch has been applied.
            framingPatches = patches;
            isolatedProvider = true;
        }
        catch
        {
            patches.UnpatchSelf();
            ArenaPreviewIsolation.Clear();
            nativeCapture = null;
            throw;
        }
    }

    /// <summary>
    /// Single throws unless the method loads that literal exactly once, which aborts the whole
    /// install.
    /// </summary>
    private static IEnumerable<CodeInstruction> RouteMapUuidField(IEnumerable<CodeInstruction> source)
    {
        CodeInstruction[] instructions = source.ToArray();
        instructions.Single(call => call.opcode == OpCodes.Ldstr && Equals(call.operand, "CurrentMapUUID")).operand =
            "CurrentMapIntID";
        return instructions;
    }

    /// <summary>
    /// A capture sprite still waiting for SaveCustomCache is destroyed here. Every step tolerates
    /// already-cleared state, so a second call only repeats the clears.
    /// </summary>
    internal static void UninstallCustomFraming()
    {
        framingPatches?.UnpatchSelf();
        framingPatches = null;
        if (customCaptureImage != null)
        {
            Release(customCaptureImage);
        }
        customCaptureImage = null;
        isolatedProvider = false;
        ArenaPreviewIsolation.Clear();
    }

    /// <summary>
    /// Harmony prefix on InstallRealPreview: returning false skips the provider method, and it does
    /// so only when the sprite argument is the pending custom capture.
    /// </summary>
    private static bool UseCustomDiskCacheOnly(Sprite __1)
    {
        return customCaptureImage is null || !ReferenceEquals(customCaptureImage, __1);
    }

    /// <summary>
    /// Finalizer on SaveCustomCache. Once the pending capture's texture has been passed in, the
    /// sprite and texture are destroyed even if saving threw. The exception is returned unchanged,
    /// so it still propagates.
    /// </summary>
    private static Exception ReleaseCustomCapture(Texture2D __1, Exception __exception)
    {
        if (customCaptureImage != null && customCaptureImage.texture == __1)
        {
            Release(customCaptureImage);
            customCaptureImage = null;
        }
        return __exception;
    }

    /// <summary>
    /// Both enumerators share this transpiler. The declaring type's name selects the stock or the
    /// custom wrapper, and TryCapture is looked up on the enclosing generator type.
    /// </summary>
    private static IEnumerable<CodeInstruction> RouteCustomCapture(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        Type owner = __originalMethod.DeclaringType;
        MethodInfo target = owner.DeclaringType.GetMethod("TryCapture", BindingFlags.NonPublic | BindingFlags.Static);
        string replacement = owner.Name == "<CaptureCore>d__21"
            ? nameof(CaptureStock)
            : nameof(CaptureCustom);
        return ReplaceCall(instructions, target, replacement);
    }

    /// <summary>
    /// Makes three rewrites in TryCapture. The Render call goes to RenderPreview, the camera
    /// creation goes to CreateCaptureCamera, and every Behaviour.enabled assignment in the method
    /// becomes DisableCaptureCamera, which ignores the value. The camera therefore never renders by
    /// itself; only the explicit RenderPreview call draws it.
    /// </summary>
    private static IEnumerable<CodeInstruction> RouteRender(IEnumerable<CodeInstruction> instructions)
    {
        IEnumerable<CodeInstruction> fixedFrame = ReplaceCall(instructions,
            typeof(Camera).GetMethod("Render", Type.EmptyTypes),
            nameof(RenderPreview));
        MethodInfo addCamera = typeof(GameObject).GetMethods().Single(method =>
            method.Name == "AddComponent" && method.IsGenericMethodDefinition &&
            method.GetParameters().Length == 0)
            .MakeGenericMethod(typeof(Camera));
        fixedFrame = ReplaceCall(fixedFrame, addCamera, nameof(CreateCaptureCamera));
        MethodInfo enabled = typeof(Behaviour).GetProperty("enabled").SetMethod;
        foreach (CodeInstruction item in fixedFrame)
        {
            if (item.Calls(enabled))
            {
                // The setter is an instance call that takes the value, and the static replacement
                // has the same stack shape, so only the opcode and the target change.
                item.opcode = OpCodes.Call;
                item.operand = typeof(ArenaPreviewLibrary).GetMethod(
                    nameof(DisableCaptureCamera), BindingFlags.NonPublic | BindingFlags.Static);
            }
            yield return item;
        }
    }

    /// <summary>
    /// The camera is disabled before TryCapture ever receives it.
    /// </summary>
    private static Camera CreateCaptureCamera(GameObject host)
    {
        Camera camera = host.AddComponent<Camera>();
        camera.enabled = false;
        return camera;
    }

    private static void DisableCaptureCamera(Behaviour camera, bool enabled)
    {
        camera.enabled = false;
    }

    /// <summary>
    /// Prefix and finalizer on BuildCustomTexture. The finalizer runs even when that method throws,
    /// which keeps the depth balanced; nested calls just raise it further.
    /// </summary>
    private static void BeginFallback()
    {
        fallbackDepth++;
    }

    private static void EndFallback()
    {
        fallbackDepth--;
    }

    /// <summary>
    /// Postfix on PngCachePath. It keeps the directory and replaces the file name; for example, id
    /// 3 becomes reborn-preview-1.0.2-r4-stock-&lt;first 12 chars&gt;-3.png.
    /// </summary>
    private static void VersionStockCache(int __0, ref string __result)
    {
        __result = VersionedPath(__result, "stock-" + StockContract.Substring(0, 12) + "-" + __0);
    }

    /// <summary>
    /// Postfix on CustomCachePath. It names the file after the archive's content hash, so an edited
    /// archive gets a new preview file. Without a readable archive, the name uses the per-process
    /// salt and the index, such as missing-&lt;salt&gt;-5, which no later session will match.
    /// </summary>
    private static void VersionCustomCache(int __0, ref string __result)
    {
        if (fallbackDepth > 0)
        {
            return;
        }
        ZipArchive archive = ArenaMapLoader.PreviewArchive(__0);
        string digest = archive == null ? "" : PreviewIdentities.GetValue(archive, value =>
        {
            try
            {
                return ArenaMapLoader.ArchiveHash(value);
            }
            catch (Exception exception) when (exception is IOException || exception is InvalidDataException || exception is ObjectDisposedException)
            {
                AbilitySession.Log($"arena_preview_hash_unavailable index={__0}");
                return "";
            }
        });
        string key = digest.Length == 0 ? "missing-" + UnknownArchiveSession + "-" + __0 : "custom-" + digest;
        __result = VersionedPath(__result, key);
    }

    private static string VersionedPath(string previous, string key)
    {
        // Stock and custom names carry separate revision tags, so either naming can change without
        // touching the other's files.
        string name = key.StartsWith("stock-", StringComparison.Ordinal)
            ? "reborn-preview-1.0.2-r4-" + key + ".png"
            : "reborn-preview-1.0.2-r6-" + key + ".png";
        return Path.Combine(Path.GetDirectoryName(previous), name);
    }

    /// <summary>
    /// Exactly one call or callvirt to target must exist. It becomes a plain call to the named
    /// static method, whose first parameter receives the instance when the target is an instance
    /// method. Zero or several matches throw, which aborts installation.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceCall(IEnumerable<CodeInstruction> source, MethodInfo target, string replacement)
    {
        CodeInstruction[] instructions = source.ToArray();
        CodeInstruction[] matches = instructions.Where(item =>
            (item.opcode == OpCodes.Call || item.opcode == OpCodes.Callvirt) && Equals(item.operand, target)).ToArray();
        if (matches.Length != 1)
        {
            throw new InvalidOperationException("MapPreviewGenerator capture call site changed.");
        }
        matches[0].opcode = OpCodes.Call;
        matches[0].operand = typeof(ArenaPreviewLibrary).GetMethod(replacement, BindingFlags.NonPublic | BindingFlags.Static);
        return instructions;
    }

    /// <summary>
    /// The layer argument is discarded; CaptureScene passes CaptureLayer to the provider instead.
    /// </summary>
    private static bool CaptureStock(Scene scene, int index, int layer, Color background, out Sprite sprite)
    {
        return CaptureScene(scene, index, background, custom: false, out sprite);
    }

    private static bool CaptureCustom(Scene scene, int index, int layer, Color background, out Sprite sprite)
    {
        return CaptureScene(scene, index, background, custom: true, out sprite);
    }

    /// <summary>
    /// Unions the bounds of visible terrain sprites, publishes them with the scene for the patched
    /// bounds query and RenderPreview, runs the provider capture, and accepts the result only if it
    /// shows terrain. The static state is cleared in finally, so a throwing capture cannot leak
    /// bounds into a later one.
    /// </summary>
    private static bool CaptureScene(Scene scene, int index, Color background, bool custom, out Sprite sprite)
    {
        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        // Sizes of 0.05 units or less are ignored, so degenerate sprites do not pull the frame.
        static bool Usable(float value) => Finite(value) && value > 0.05f;
        bool Failed(string reason)
        {
            AbilitySession.Log($"arena_preview_failed domain={(custom ? "custom" : "stock")} id={index} reason={reason}");
            return false;
        }

        sprite = null;
        Bounds? bounds = null;
        foreach (GameObject root in scene.GetRootGameObjects())
        {
            foreach (StickyRoundedRectangle terrain in root.GetComponentsInChildren<StickyRoundedRectangle>())
            {
                if (terrain.IsDestroyed)
                {
                    continue;
                }
                foreach (SpriteRenderer renderer in terrain.GetComponentsInChildren<SpriteRenderer>())
                {
                    if (renderer.sprite == null || !IsPreviewRenderer(renderer))
                    {
                        continue;
                    }
                    Bounds current = renderer.bounds;
                    if (Usable(current.size.x) && Usable(current.size.y) && Finite(current.center.x) &&
                        Finite(current.center.y))
                    {
                        // On the first hit the union starts from current itself; later hits grow
                        // it. For example, boxes spanning x 0..4 and 6..10 give centre 5 and
                        // extent 5.
                        Bounds union = bounds ?? current;
                        union.Encapsulate(current);
                        bounds = union;
                    }
                }
            }
        }
        if (!bounds.HasValue)
        {
            return Failed("no_visible_terrain");
        }

        captureScene = scene;
        customBounds = bounds;
        Stopwatch timer = AbilitySession.CombatDiagnostics ? Stopwatch.StartNew() : null;
        try
        {
            if (!nativeCapture(scene, index, CaptureLayer, background, out sprite))
            {
                return Failed("provider_render");
            }
            // A blank capture is destroyed here instead of being returned, so the provider never
            // receives it as a success.
            if (sprite != null && ShowsTerrain(sprite.texture))
            {
                if (custom)
                {
                    // Kept until the SaveCustomCache finalizer or UninstallCustomFraming releases
                    // it.
                    customCaptureImage = sprite;
                }
                return true;
            }
            if (sprite != null)
            {
                Release(sprite);
            }
            sprite = null;
            return Failed("unusable_pixels");
        }
        finally
        {
            customBounds = null;
            captureScene = default;
            if (timer != null)
            {
                AbilitySession.Log($"arena_preview_capture index={index} ms={timer.ElapsedMilliseconds} texture_bytes={CaptureTextureBytes}");
            }
        }
    }

    private static Sprite customCaptureImage;
    private static Harmony framingPatches;
    private static bool isolatedProvider;
    private static int fallbackDepth;

    // A sample grid rather than one corner is compared, so sparse terrain with a flat sky band still qualifies.
    private static bool ShowsTerrain(Texture2D texture)
    {
        // Samples a 23 by 15 interior grid against the bottom-left pixel. Four samples whose
        // summed RGB difference exceeds 0.13 are enough. On a 1280-wide texture, column x=1 reads
        // pixel 53. Unreadable textures, or textures under 16 pixels on either side, fail.
        if (texture == null || !texture.isReadable || texture.width < 16 || texture.height < 16)
        {
            return false;
        }
        Color background = texture.GetPixel(0, 0);
        const int columns = 24;
        const int rows = 16;
        int matches = 0;
        for (int y = 1; y < rows; y++)
        {
            for (int x = 1; x < columns; x++)
            {
                Color pixel = texture.GetPixel(x * texture.width / columns, y * texture.height / rows);
                float difference = Mathf.Abs(pixel.r - background.r) + Mathf.Abs(pixel.g - background.g)
                                 + Mathf.Abs(pixel.b - background.b);
                if (difference > 0.13f && ++matches >= 4)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Prefix on TryGetRenderBounds. For the scene under capture, it supplies the terrain bounds,
    /// reports success and skips the provider method. Other scenes, or no capture in progress, run
    /// the provider method.
    /// </summary>
    private static bool UseCustomBounds(Scene __0, ref Bounds __1, ref bool __result)
    {
        if (__0.handle != captureScene.handle || customBounds == null)
        {
            return true;
        }
        __1 = (Bounds)customBounds;
        __result = true;
        return false;
    }

    /// <summary>
    /// Stands in for the single Render call in TryCapture. Without an active CaptureScene, it
    /// returns without rendering. Otherwise it centres the orthographic camera on the terrain,
    /// moves every preview renderer to CaptureLayer with rendering forced on, renders once, and
    /// restores everything in finally.
    /// </summary>
    private static void RenderPreview(Camera camera)
    {
        camera.enabled = false;
        if (camera.targetTexture == null)
        {
            throw new InvalidOperationException("Arena preview camera has no RenderTexture.");
        }
        if (customBounds == null || !captureScene.IsValid())
        {
            return;
        }
        Bounds bounds = (Bounds)customBounds;
        Vector3 cameraPosition = camera.transform.position;
        camera.transform.position = new Vector3(bounds.center.x, bounds.center.y, cameraPosition.z);
        // The half-height must fit both axes. Extents (16, 6) at aspect 16/9 give max(6, 9) = 9,
        // and padding max(1.4, 0.72) = 1.4 yields size 10.4. A radius of 30 gets the 8% padding
        // instead, giving 32.4.
        float verticalRadius = Mathf.Max(bounds.extents.y, bounds.extents.x / camera.aspect);
        camera.orthographicSize = verticalRadius + Mathf.Max(1.4f, verticalRadius * 0.08f);
        camera.cullingMask = 1 << CaptureLayer;

        List<(Renderer Renderer, bool Forced, int Layer)> restores = new List<(Renderer, bool, int)>();
        List<(Transform Transform, Vector3 Position, Vector3 Scale)> transformRestores = new List<(Transform, Vector3, Vector3)>();
        try
        {
            foreach (GameObject root in captureScene.GetRootGameObjects())
            {
                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>())
                {
                    if (!IsPreviewRenderer(renderer))
                    {
                        continue;
                    }
                    SpriteRenderer spriteRenderer = renderer as SpriteRenderer;
                    // Sprites scaled by camera width that sit outside terrain act as backdrops;
                    // they are stretched to cover the whole view and recentred on the terrain.
                    if (spriteRenderer != null && spriteRenderer.TryGetComponent(out ScaleBasedOnCameraWidth aspectScale) &&
                        spriteRenderer.GetComponentInParent<StickyRoundedRectangle>() == null)
                    {
                        Transform selectionImage = spriteRenderer.transform;
                        Bounds spriteBounds = spriteRenderer.bounds;
                        if (spriteBounds.size.x > 0.01f && spriteBounds.size.y > 0.01f)
                        {
                            transformRestores.Add((selectionImage, selectionImage.position, selectionImage.localScale));
                            // The factor is the larger of view width over sprite width and view
                            // height over sprite height, at least 1, plus 2%. At size 10.4 and
                            // aspect 16/9 the view is about 36.98 by 20.8, so a 20 by 10 sprite
                            // gets max(1.85, 2.08) times 1.02, about 2.12.
                            selectionImage.localScale *= Mathf.Max(1f, Mathf.Max(camera.orthographicSize * 2f * camera.aspect / spriteBounds.size.x,
                                camera.orthographicSize * 2f / spriteBounds.size.y)) * 1.02f;
                            Vector3 previousPosition = selectionImage.position;
                            // Bounds are read again after scaling, because scaling about an
                            // off-centre pivot moves the sprite's centre.
                            Vector3 pixelOffset = bounds.center - spriteRenderer.bounds.center;
                            selectionImage.position = previousPosition + new Vector3(pixelOffset.x, pixelOffset.y, 0f);
                        }
                    }
                    // The original flag and layer are saved before they change, so finally can put
                    // them back.
                    restores.Add((renderer, renderer.forceRenderingOff, renderer.gameObject.layer));
                    renderer.forceRenderingOff = false;
                    renderer.gameObject.layer = CaptureLayer;
                }
            }
            camera.Render();
        }
        finally
        {
            // Restores run in reverse order and skip transforms or renderers destroyed during the
            // render.
            for (int index = transformRestores.Count - 1; index >= 0; index--)
            {
                (Transform transform, Vector3 position, Vector3 scale) = transformRestores[index];
                if (transform != null)
                {
                    transform.localScale = scale;
                    transform.position = position;
                }
            }
            for (int index = restores.Count - 1; index >= 0; index--)
            {
                (Renderer renderer, bool forced, int layer) = restores[index];
                if (renderer != null)
                {
                    renderer.forceRenderingOff = forced;
                    renderer.gameObject.layer = layer;
                }
            }
        }
    }

    /// <summary>
    /// Excludes disabled renderers, anything under a FullScreenQuad or Canvas, and text objects, so
    /// UI and overlays enter neither the bounds nor the capture.
    /// </summary>
    private static bool IsPreviewRenderer(Renderer renderer)
    {
        return renderer.enabled && renderer.GetComponentInParent<FullScreenQuad>() == null &&
               renderer.GetComponentInParent<Canvas>() == null &&
               renderer.GetComponent<TMPro.TMP_Text>() == null;
    }

    /// <summary>
    /// True while the provider is busy and reports no custom maps, that is, during a stock-only
    /// capture; missing probes make it false.
    /// </summary>
    internal static bool CapturingVanillaArena()
    {
        if (!captureProbeBound)
        {
            // Type resolution and method binding happen at most once.
            Type provider = ProviderType();
            previewBusy = Bool(provider, "Busy");
            previewHasCustomMaps = Bool(provider, "CustomMapsAvailable");
            captureProbeBound = true;
        }
        return previewBusy?.Invoke() == true && previewHasCustomMaps?.Invoke() == false;
    }

    /// <summary>
    /// Checks each required member's return type, and that PreviewReady is an Action&lt;int&gt;
    /// event with add and remove accessors. Any mismatch returns null instead of throwing.
    /// </summary>
    internal static ArenaPreviewLibrary Bind(Type type)
    {
        MethodInfo menu = type.GetProperty("InMenu", BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
        MethodInfo real = type.GetMethod("HasRealPreview", BindingFlags.Public | BindingFlags.Static, null,
            new[] { typeof(int) }, null);
        MethodInfo prepare = type.GetMethod("EnsurePrepared", BindingFlags.Public | BindingFlags.Static, null,
            new[] { typeof(int) }, null);
        MethodInfo sprite = type.GetMethod("TryGetSprite", BindingFlags.Public | BindingFlags.Static, null,
            new[] { typeof(int), typeof(Sprite).MakeByRefType() }, null);
        EventInfo ready = type.GetEvent("PreviewReady", BindingFlags.Public | BindingFlags.Static);
        if (menu?.ReturnType != typeof(bool) || real?.ReturnType != typeof(bool) ||
            prepare?.ReturnType != typeof(void) || sprite?.ReturnType != typeof(bool) ||
            ready?.EventHandlerType != typeof(Action<int>) || ready.GetAddMethod() == null ||
            ready.GetRemoveMethod() == null)
        {
            return null;
        }

        return new ArenaPreviewLibrary(
            (Func<bool>)menu.CreateDelegate(typeof(Func<bool>)),
            (Func<int, bool>)real.CreateDelegate(typeof(Func<int, bool>)),
            (Action<int>)prepare.CreateDelegate(typeof(Action<int>)),
            (SpriteLookup)sprite.CreateDelegate(typeof(SpriteLookup)),
            ready,
            type);
    }

    /// <summary>
    /// PreviewReady is static, hence the null target.
    /// </summary>
    internal void Subscribe(Action<int> handler) => previewReady.AddEventHandler(null, handler);
    internal void Unsubscribe(Action<int> handler) => previewReady.RemoveEventHandler(null, handler);

    /// <summary>
    /// Set when a read or capture was postponed during this refresh. IsPreparing uses it to keep
    /// showing a preparing state, and BeginRefresh clears it.
    /// </summary>
    internal bool StockCaptureDeferred { get; private set; }

    internal void BeginRefresh() => StockCaptureDeferred = false;

    /// <summary>
    /// Warms custom previews in the menu, one queue step per call, at most once per 0.35 seconds
    /// times PreviewReadFrames (1.05 s when that setting is 3). It waits while the provider is busy
    /// or cooling down.
    /// </summary>
    internal void WarmCustom(LocalMatchRules rules)
    {
        if (!isolatedProvider || hasCustomCacheFile == null || Time.unscaledTime < nextWarm || !inMenu() ||
            previewBusy?.Invoke() == true || ArenaPreviewIsolation.CoolingDown)
        {
            return;
        }
        nextWarm = Time.unscaledTime + 0.35f * (AbilitySession.PresentationSettings?.PreviewReadFrames.Value ?? 1);
        string folder = ArenaMapLoader.InstalledFolder;
        if (warmCustom == null)
        {
            // Arenas whose previews were requested come first, then bundled ones, each group in
            // ordinal Id order. Only requested imports carry a UUID, so their request can be
            // marked complete.
            HashSet<int> imports = folder == null ? new HashSet<int>() : ArenaArchives.RequestedPreviews(folder);
            IOrderedEnumerable<ArenaMapLoader.Arena> candidates = rules.Maps.Select(rules.LoadedArena)
                .OfType<ArenaMapLoader.Arena>()
                .Where(arena => arena.Bundled || imports.Contains(arena.Uuid))
                .OrderBy(arena => !imports.Contains(arena.Uuid))
                .ThenBy(arena => arena.Id, StringComparer.Ordinal);
            warmCustom = new Queue<(int, int?)>(candidates.Select(arena => (
                arena.Index, imports.Contains(arena.Uuid) ? new int?(arena.Uuid) : null)));
        }
        if (warmCustom.Count == 0)
        {
            return;
        }
        (int index, int? uuid) = warmCustom.Peek();
        // For the head item, an existing cache file completes the request and drops it, and an
        // already attempted index is dropped without retry. Otherwise a capture starts and the
        // head stays until its file appears. If TryStart refuses, nothing changes and the same
        // head is tried next time.
        if (hasCustomCacheFile(index))
        {
            if (folder != null && uuid.HasValue)
            {
                ArenaArchives.CompletePreview(folder, uuid.Value);
            }
            warmCustom.Dequeue();
        }
        else if (attemptedCustom.Contains(index))
        {
            warmCustom.Dequeue();
        }
        else if (StockArenaPreviewCapture.TryStart(index, custom: true))
        {
            attemptedCustom.Add(index);
        }
    }

    /// <summary>
    /// Called per page, so ids marked unavailable get a fresh disk check.
    /// </summary>
    internal void BeginPage() => unavailable.Clear();

    /// <summary>
    /// &amp;&amp; binds tighter than ||, which gives three cases. The first is a deferred refresh
    /// in the menu for an id not yet attempted. The second is a stock capture running for scene
    /// id+6. The third is the provider busy while the request is custom or the provider lacks
    /// custom maps.
    /// </summary>
    internal bool IsPreparing(int id, bool custom)
    {
        return inMenu() && StockCaptureDeferred && (custom ? !attemptedCustom.Contains(id) : !attemptedStock.Contains(id)) ||
               !custom && StockArenaPreviewCapture.IsCapturingScene(id + 6) ||
               previewBusy?.Invoke() == true && (custom || customMapsAvailable?.Invoke() != true);
    }

    /// <summary>
    /// Custom previews need the isolated provider. With isolation or provider custom-map support,
    /// previews come from the separated caches. Otherwise the provider's own sprite API is used,
    /// and a missing preview is prepared first when asked and in the menu.
    /// </summary>
    internal Sprite GetPreview(int levelId, bool prepare, bool custom = false)
    {
        if (custom && !isolatedProvider)
        {
            return null;
        }
        if (isolatedProvider || customMapsAvailable?.Invoke() == true)
        {
            return FromSeparatedCache(levelId, custom, prepare);
        }
        if (custom)
        {
            return null;
        }
        if (prepare && inMenu() && !hasRealPreview(levelId))
        {
            ensurePrepared(levelId);
        }
        return hasRealPreview(levelId) && tryGetSprite(levelId, out Sprite result) ? result : null;
    }

    /// <summary>
    /// Checks run in this order: the page-level unavailable set, an LRU hit, the frame throttle,
    /// the disk lookup, then capture scheduling on a miss. A null with StockCaptureDeferred set
    /// means try again later; a null with the key in unavailable means stop for this page.
    /// </summary>
    private Sprite FromSeparatedCache(int id, bool custom, bool prepare)
    {
        AbilitySession settings = AbilitySession.PresentationSettings;
        int scale = settings?.ThumbnailPercent.Value ?? 100;
        (int, bool, int) key = (id, custom, scale);
        (int Id, bool Custom) unavailableKey = (id, custom);
        if (unavailable.Contains(unavailableKey))
        {
            return null;
        }
        if (cached.TryGetValue(key, out var previous))
        {
            recent.Remove(previous.Position);
            recent.AddFirst(previous.Position);
            return previous.Image;
        }
        TextureLookup lookup = custom ? customCache : vanillaCache;
        if (lookup == null)
        {
            return null;
        }
        // Allows at most one disk read per PreviewReadFrames frames. With a setting of 3 and a
        // read on frame 100, frames 101 and 102 defer and 103 reads.
        if (lastReadFrame >= 0 && Time.frameCount - lastReadFrame < (settings?.PreviewReadFrames.Value ?? 1))
        {
            StockCaptureDeferred = true;
            return null;
        }
        lastReadFrame = Time.frameCount;
        if (!lookup(id, out Texture2D image))
        {
            // Outside the menu or without prepare, a miss is final for this page.
            if (!prepare || !inMenu())
            {
                unavailable.Add(unavailableKey);
                return null;
            }
            if (isolatedProvider && (previewBusy?.Invoke() == true || ArenaPreviewIsolation.CoolingDown))
            {
                StockCaptureDeferred = true;
                return null;
            }
            if (!custom)
            {
                // A stock id gets one capture attempt. After that, or when no capture is
                // available, it is marked unavailable; a refused start only defers.
                if (!StockArenaPreviewCapture.Available || attemptedStock.Contains(id))
                {
                    unavailable.Add(unavailableKey);
                }
                else if (StockArenaPreviewCapture.TryStart(id, custom: false))
                {
                    attemptedStock.Add(id);
                }
                else
                {
                    StockCaptureDeferred = true;
                }
                return null;
            }
            if (!isolatedProvider || !StockArenaPreviewCapture.Available || attemptedCustom.Contains(id))
            {
                unavailable.Add(unavailableKey);
                return null;
            }
            // Defers whether or not the start succeeded, so the caller retries and later finds the
            // saved file.
            if (StockArenaPreviewCapture.TryStart(id, custom: true))
            {
                attemptedCustom.Add(id);
            }
            StockCaptureDeferred = true;
            return null;
        }
        if (image == null)
        {
            return null;
        }
        // Cached files that fail the terrain check are destroyed and marked unavailable.
        if (isolatedProvider && !ShowsTerrain(image))
        {
            UnityEngine.Object.Destroy(image);
            unavailable.Add(unavailableKey);
            return null;
        }
        image.filterMode = FilterMode.Bilinear;
        // A thumbnail percent of 50 halves the texture, and any other value keeps full size. If
        // halving fails, the full image is kept.
        if (scale == 50)
        {
            Texture2D half = TryHalfSize(image);
            if (half != null)
            {
                UnityEngine.Object.Destroy(image);
                image = half;
            }
        }
        Sprite sprite = Sprite.Create(image, new Rect(0f, 0f, image.width, image.height), new Vector2(0.5f, 0.5f), 100f,
            0, SpriteMeshType.FullRect);
        // Drops the CPU copy once the sprite exists. ShowsTerrain and TryHalfSize have already
        // read the pixels, so this must stay after them.
        if (image.isReadable)
        {
            image.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        }
        // New entries go to the front. Past 24 entries, the back one, which is least recently
        // used, is destroyed along with its texture.
        cached.Add(key, (sprite, recent.AddFirst(key)));
        if (cached.Count > TextureCacheLimit)
        {
            (int, bool, int) oldest = recent.Last.Value;
            Release(cached[oldest].Image);
            cached.Remove(oldest);
            recent.RemoveLast();
        }
        return sprite;
    }

    /// <summary>
    /// Halves with integer division, so 1280x720 becomes 640x360 and 5x3 becomes 2x1, while under 2
    /// pixels on either side returns null. The prior active RenderTexture is restored and the
    /// temporary released even on failure.
    /// </summary>
    private static Texture2D TryHalfSize(Texture2D source)
    {
        if (source.width < 2 || source.height < 2)
        {
            return null;
        }
        int width = source.width / 2;
        int height = source.height / 2;
        RenderTexture previous = RenderTexture.active;
        RenderTexture temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
        Texture2D half = null;
        try
        {
            // Blit scales the source into the half-size target. ReadPixels copies from the active
            // target, which is why the active target is switched before the read.
            Graphics.Blit(source, temporary);
            RenderTexture.active = temporary;
            half = new Texture2D(width, height, TextureFormat.RGBA32, false);
            half.filterMode = FilterMode.Bilinear;
            half.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            return half;
        }
        catch (UnityEngine.UnityException exception)
        {
            if (half != null)
            {
                UnityEngine.Object.Destroy(half);
            }
            AbilitySession.Log("arena_preview_resize_failed reason=" + exception.GetType().Name);
            return null;
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);
        }
    }

    /// <summary>
    /// Destroys every cached sprite with its texture and forgets all attempts and unavailable
    /// marks, so later lookups start over; the warm queue is kept.
    /// </summary>
    public void Dispose()
    {
        foreach ((Sprite image, _) in cached.Values)
        {
            Release(image);
        }
        cached.Clear();
        recent.Clear();
        attemptedCustom.Clear();
        unavailable.Clear();
        attemptedStock.Clear();
    }

    /// <summary>
    /// Destroys the texture as well as the sprite, because each sprite made here owns its texture.
    /// </summary>
    private static void Release(Sprite sprite)
    {
        UnityEngine.Object.Destroy(sprite.texture);
        UnityEngine.Object.Destroy(sprite);
    }
}
