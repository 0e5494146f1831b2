/*
 * Boots the mod as a BepInEx plugin. Awake hashes the game's managed assembly to confirm a
 * supported build, then installs bundled arenas, a menu build label, an ability session and the
 * configured modules, and logs a compatibility fingerprint. Any exception thrown during startup
 * leads to Stop, which unwinds whatever was set up. SessionBoundaryHooks and the scene-change
 * handler both call the module host's ClearSession, so per-match module state is reset at match
 * and scene boundaries. HomeMenuAction runs a bound callback when a non-mouse accept input
 * arrives, and InformationScroll eases mouse-wheel scrolling.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BoplReborn.Abilities;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BoplReborn.Core;

/// <summary>
/// Soft dependencies only shape BepInEx load order; this plugin still loads when none of them are
/// installed.
/// </summary>
[BepInPlugin("boplreborn.core", "Bopl Reborn", PackageVersion)]
[BepInDependency("local.boplarsenal.possession", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.MLT.MapLoader", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.pmod.mappreviewgenerator", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.entwinedteam.entwined", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.deeroot.boplwithfriends", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class RebornPlugin : BaseUnityPlugin
{
    public const string PackageVersion = "0.12.0";
    /// <summary>
    /// The logs and FullVersion use this prerelease-tagged string, while the plugin attribute
    /// carries the plain PackageVersion.
    /// </summary>
    public const string ModVersion = "0.12.0-rc4-40";
    /// <summary>
    /// Assigned first thing in Awake; Stop does not clear it.
    /// </summary>
    internal static RebornPlugin? instance;
    public static string FullVersion => ModVersion;
    internal static bool IsPublicBeta => true;
    private AbilitySession? abilitySession;
    private ModuleHost? modules;
    private SessionBoundaryHooks? sessionHooks;
    private MainMenuBuildLabel? buildLabel;

    private void Awake()
    {
        instance = this;
        Report("core", "startup mod=" + FullVersion);
        try
        {
            // CreateProbe runs whenever Initialize returns without throwing, including its early
            // returns for a disabled config or an unsupported build.
            Initialize();
            CreateProbe();
        }
        catch (Exception exception)
        {
            Report("core", "startup_failed", exception);
            // Stop null-checks every field, so it also works after a partial startup.
            Stop();
        }
    }

    private void CreateProbe()
    {
        var probe = new GameObject("BoplReborn.Core.Probe");
        UnityEngine.Object.DontDestroyOnLoad(probe);
        // With DontDestroyOnLoad, the probe survives scene loads and stays out of the hierarchy
        // and saved scenes.
        probe.hideFlags = HideFlags.HideAndDontSave;
        probe.AddComponent<CoreProbe>();
    }

    private void Initialize()
    {
        var config = new RebornConfig(Config);
        if (!config.Enabled)
        {
            Report("core", "disabled_by_config");
            return;
        }
        // The SHA-256 of the on-disk game assembly, as hex, serves the build check, the
        // compatibility profile and the vanilla fixes.
        using var assembly = System.IO.File.OpenRead(System.IO.Path.Combine(Application.dataPath, "Managed", "Assembly-CSharp.dll"));
        using var sha = System.Security.Cryptography.SHA256.Create();
        var assemblyHash = CanonicalData.Hex(sha.ComputeHash(assembly));
        var unity = Application.unityVersion;

        // On a mismatch only a warning is logged and nothing else is installed.
        if (!BuildCompatibility.Matches(assemblyHash, unity))
        {
            Logger.LogWarning("component=core event=unsupported_build assembly=" + assemblyHash + " unity=" + unity);
            return;
        }
        try
        {
            // A failure here, like the build label failure below, is logged and startup continues.
            BundledArenas.Install(
                System.IO.Path.Combine(BepInEx.Paths.PluginPath, "Maps"),
                name => Logger.LogWarning("Bundled arena differs from the profile copy: " + name));
        }
        catch (Exception exception) { Report("maps", "bundled_install_failed", exception); }

        buildLabel = new MainMenuBuildLabel();
        try { buildLabel.Install(); } catch (Exception exception) { Report("core", "build_label_patch_failed", exception); }

        abilitySession = new AbilitySession(Config, Report);
        try { abilitySession.Install(); }
        catch (Exception exception) { Report("abilities.dev", "install_failed", exception); DisposeAbilitySession(); }

        // The catalog is built on the registry before the registry is sealed; the sealed content
        // hash feeds the compatibility profile.
        var registry = new ContentRegistry(false);
        var catalog = new AbilityCatalog(registry);
        var snapshot = catalog.Freeze();
        var content = registry.Seal();
        var compatibility = new CompatibilityProfile(
            ModVersion,
            BuildCompatibility.GameVersion,
            assemblyHash,
            0,
            content.Hash,
            config.Synchronized.Hash);
        // This block only writes the fingerprint to the log; the literal "peers=unverified" is
        // part of the output.
        if (config.LogFingerprint)
        {
            Report("compatibility", "local game=" + compatibility.GameVersion + " build=" + compatibility.GameBuildHash + " unity=" + unity
                + " " + string.Format("mod={0} protocol={1} content={2} ", compatibility.ModVersion, compatibility.ProtocolVersion, compatibility.ContentHash)
                + "settings=" + compatibility.SettingsHash + " abilities=" + snapshot.Hash + " ability_match=" + AbilityAdmission.Fingerprint(snapshot, compatibility) + " peers=unverified");
        }
        modules = new ModuleHost(Report);
        var enabled = new System.Collections.Generic.List<IRebornModule>();
        // Each AddEnabled appends the modules that its config enables, and the resulting list goes
        // to the host in that order.
        Fixes.VanillaFixes.AddEnabled(enabled, Config, BepInEx.Paths.ConfigPath,
                BuildCompatibility.GameVersion, assemblyHash, Report);
        Cosmetics.CosmeticsModule.AddEnabled(enabled, Config, Report);
        modules.Initialize(enabled);
        // Boundary hooks and the scene handler are wired only when a module is active. Stop's
        // unsubscribe is harmless otherwise, because removing an absent event handler does
        // nothing.
        if (modules.HasActiveModules)
        {
            sessionHooks = new SessionBoundaryHooks();
            sessionHooks.Install(modules.ClearSession);
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnSceneChanged;
        }
        Report("core", "paths bepinex=" + BepInEx.Paths.BepInExRootPath
            + " plugins=" + BepInEx.Paths.PluginPath
            + " assembly=" + typeof(RebornPlugin).Assembly.Location);
        Report("core", "initialized");
    }

    internal void ProbeUpdate()
    {
        ArenaPreviewIsolation.ObserveFrame();
    }
    private void OnSceneChanged(UnityEngine.SceneManagement.Scene previous, UnityEngine.SceneManagement.Scene next)
    {
        // Exceptions are caught and logged so they never propagate out of the SceneManager
        // callback.
        try
        {
            modules?.ClearSession();
            Report("core", "active_changed from=" + previous.name + " to=" + next.name);
        }
        catch (Exception exception) { Report("core", "scene_change_failed", exception); }
    }

    private void OnApplicationQuit() => Stop();

    /// <summary>
    /// Stop can run twice, after a failed Awake and again on quit. Each field is copied and nulled
    /// before disposal, so the second call finds nothing to release, even if a Dispose threw the
    /// first time.
    /// </summary>
    internal void Stop()
    {
        Report("core", "stopped");
        DisposeAbilitySession();
        UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= OnSceneChanged;
        var label = buildLabel;
        buildLabel = null;
        try { label?.Dispose(); } catch (Exception exception) { Report("core", "build_label_unpatch_failed", exception); }
        RebornTypography.Release();
        var hooks = sessionHooks;
        sessionHooks = null;
        try
        {
            hooks?.Dispose();
        }
        catch (Exception exception) { Report("core", "session_unpatch_failed", exception); }
        var host = modules;
        modules = null;
        host?.Dispose();
    }

    private void DisposeAbilitySession()
    {
        var old = abilitySession;
        abilitySession = null;
        try
        {
            old?.Dispose();
        }
        catch (Exception exception) { Report("abilities.dev", "cleanup_failed", exception); }
    }

    private void Report(string component, string message, Exception? error = null)
    {
        string line = "component=" + component + " event=" + message;
        // Errors go to LogError with the exception text appended; everything else goes to LogInfo
        // as key=value pairs.
        if (error == null) Logger.LogInfo(line); else Logger.LogError(line + " " + error);
    }
}

internal sealed class SessionBoundaryHooks : IDisposable
{
    /// <summary>
    /// Static because the Harmony postfix is a static method; only one handler can exist per
    /// process, which the Install guard enforces.
    /// </summary>
    private static Action? clearSession;
    private readonly Harmony harmony = new Harmony("boplreborn.core.session");

    internal void Install(Action handler)
    {
        if (clearSession != null) throw new InvalidOperationException("Session boundaries are already monitored.");
        // Both targets are resolved by exact parameter list, and the signature check below makes
        // Install throw instead of patching a method with another shape.
        var start = AccessTools.DeclaredMethod(typeof(GameSessionHandler), "prepareNextlevel", Type.EmptyTypes) ?? throw new MissingMethodException("GameSessionHandler.prepareNextlevel()");
        var exit = AccessTools.DeclaredMethod(typeof(GameSessionHandler), "LeaveGame", new[] { typeof(bool), typeof(bool) }) ?? throw new MissingMethodException("GameSessionHandler.LeaveGame(bool, bool)");
        if (start.IsStatic || start.ReturnType != typeof(void) || !exit.IsStatic || exit.ReturnType != typeof(void)) throw new InvalidOperationException("Unexpected match boundary signature.");
        var postfix = new HarmonyMethod(typeof(SessionBoundaryHooks), nameof(AfterBoundary));
        harmony.Patch(start, postfix: postfix);
        harmony.Patch(exit, postfix: postfix);
        // Set only after both patches succeed. A failed install leaves the guard open, and
        // Dispose's UnpatchSelf removes any patch that was already applied.
        clearSession = handler;
    }

    private static void AfterBoundary() => clearSession?.Invoke();
    public void Dispose()
    {
        // Clearing the handler first makes any postfix still running a no-op. Unpatching then lets
        // a later Install succeed.
        clearSession = null;
        harmony.UnpatchSelf();
    }
}

/// <summary>
/// A menu entry that runs the bound action. Init turns accept input off, and Submit only acts while
/// InputActive is true.
/// </summary>
internal sealed class HomeMenuAction : MonoBehaviour, IMenuItem
{
    private MainMenu? menu;
    private Action? action;
    private UnityEngine.InputSystem.InputAction? accept;

    public bool InputActive { get; set; }

    internal void Bind(MainMenu owner, Action click)
    {
        menu = owner;
        action = click;
    }
    public void Init() => InputActive = false;

    internal void Activate()
    {
        // Does nothing before Bind or while the owning menu is disabled.
        if (menu == null || !menu.IsEnabled) return;
        AudioManager.Get()?.Play("navigateMenu2");
        action?.Invoke();
    }

    private void OnEnable()
    {
        // Subscribing on every enable is balanced by OnDisable, so the handler is never attached
        // twice.
        accept = MenuInputHandler.Instance.MenuMap.Accept;
        accept.performed += Submit;
    }

    private void Submit(UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        // Accept events from a mouse are ignored; only other devices trigger Activate.
        if (InputActive && context.control.device is not UnityEngine.InputSystem.Mouse) Activate();
    }

    private void OnDisable()
    {
        if (accept != null) accept.performed -= Submit;
        accept = null;
    }
}

/// <summary>
/// A vertical scroll view whose mouse wheel eases toward its target instead of
/// jumping; any pointer drag cancels the pending wheel motion.
/// </summary>
internal sealed class InformationScroll : ScrollRect
{
    private const float WheelPixels = 32f;
    private const float WheelTicksPerEvent = 1.5f;
    private const float MaximumWheelTicksPerFrame = 2.5f;
    private const float WheelGain = 18f;
    private const float WheelStopTolerance = 0.15f;

    internal float WheelStep { get; set; } = WheelPixels;
    private float pending;

    public override void OnScroll(UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (!IsActive() || content == null || viewport == null) return;
        // Takes whichever axis moved more, so a horizontal wheel or trackpad also scrolls
        // vertically.
        float delta = Mathf.Abs(eventData.scrollDelta.y) >= Mathf.Abs(eventData.scrollDelta.x)
            ? eventData.scrollDelta.y : eventData.scrollDelta.x;
        // With WheelStep 32, an event delta of 3 is clamped to 1.5 and adds 48 px; a second such
        // event would reach 96, so it is capped at 80 (2.5 × 32).
        pending = Mathf.Clamp(pending + Mathf.Clamp(delta, -WheelTicksPerEvent, WheelTicksPerEvent) * WheelStep,
                              -MaximumWheelTicksPerFrame * WheelStep, MaximumWheelTicksPerFrame * WheelStep);
        // Stopping inertia keeps it from fighting the eased wheel motion; Use marks the event as
        // consumed.
        StopMovement();
        eventData.Use();
    }

    protected override void LateUpdate()
    {
        base.LateUpdate();
        if (pending == 0f || content == null || viewport == null) return;
        // Scrollable distance in pixels; content no taller than the viewport, within 0.5 px,
        // leaves nothing to scroll.
        float range = content.rect.height - viewport.rect.height;
        if (range <= 0.5f) { pending = 0f; return; }
        // Frame-rate independent easing on unscaled time. At 60 fps, 1 − exp(−18 × 0.0167) ≈ 0.26,
        // so a pending 48 px moves about 12.4 px this frame.
        float progress = pending * (1f - Mathf.Exp(-WheelGain * Time.unscaledDeltaTime));
        // Pixels become normalized units by dividing by the range; a positive pending value moves
        // toward 1.
        float position = Mathf.Clamp01(verticalNormalizedPosition + progress / range);
        verticalNormalizedPosition = position;
        pending -= progress;
        // Motion ends at either edge, or once less than 0.15 px remains.
        if (position <= 0f || position >= 1f || Mathf.Abs(pending) < WheelStopTolerance) pending = 0f;
    }

    public override void OnBeginDrag(UnityEngine.EventSystems.PointerEventData eventData)
    {
        // A pointer press or drag takes over from any wheel motion still in flight.
        CancelWheel();
        base.OnBeginDrag(eventData);
    }

    public override void OnInitializePotentialDrag(UnityEngine.EventSystems.PointerEventData eventData)
    {
        CancelWheel();
        base.OnInitializePotentialDrag(eventData);
    }

    internal void CancelWheel()
    {
        pending = 0f;
        StopMovement();
    }
}
