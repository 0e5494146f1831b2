/*
 * Sets up one process-wide ability session. The constructor binds BepInEx config entries and
 * builds the combat catalog, the local match rules, the online rules lobby and the training input.
 * Install publishes the instance through a static field and attaches Harmony hooks to game types,
 * ordering several of them against the plugin identified by ShiftId. The static properties read
 * that shared instance, so before Install runs, or when Enabled is false, they yield false, null
 * or nothing. Optional integrations are wrapped in try/catch and reported through the injected
 * callback, so one failed adapter does not stop the hooks after it.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BoplFixedMath;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BoplReborn.Abilities {
internal sealed partial class AbilitySession : IDisposable {
  /// <summary>
  /// Stays null until Install gets past the Enabled check; every static accessor below null-checks
  /// it before use.
  /// </summary>
  private static AbilitySession current;
  private const string LocalScene = "CharacterSelect";
  /// <summary>
  /// Used in two ways: as the plugin key looked up in the Chainloader, and as the Harmony owner id
  /// in before/after lists, so these hooks run on a known side of that plugin's patches.
  /// </summary>
  private const string ShiftId = "local.boplarsenal.possession";
  internal const string TestProjectileId = "abilities.reborn.diagnostic";
  /// <summary>
  /// This single Harmony instance owns every patch attached in Install.
  /// </summary>
  private readonly Harmony harmony = new Harmony("boplreborn.abilities.dev");
  /// <summary>
  /// Called as (category, message key, optional exception); every failure and log line in this
  /// class goes through it.
  /// </summary>
  private readonly Action<string, string, Exception> report;
  /// <summary>
  /// enabled gates the whole of Install; arenaDiagnostics is bound here but read elsewhere.
  /// </summary>
  private readonly ConfigEntry<bool> enabled, arenaDiagnostics;
  private readonly CombatCatalog combat;
  private readonly LocalMatchRules rules;
  /// <summary>
  /// Bound only when the ShiftId plugin is present. shiftPoolOpen stays null unless that plugin
  /// exposes a static bool field, and in that case ShiftPoolOpen reports false.
  /// </summary>
  private Func<bool> ensureShiftPool, shiftPoolOpen;
  private Func<int, bool> shiftPoolEnabled;
  private readonly OnlineRulesLobby onlineRoom;
  /// <summary>
  /// Read once in the constructor, so later edits to the config entry do not change it for this
  /// instance.
  /// </summary>
  private readonly bool botlOptIn;
  private bool botlChecked;
  private readonly List<(PlayerBody, Vec2, int)> brakeConfirmations = new List<(PlayerBody, Vec2, int)>();
  private readonly HashSet<int> ballastLeased = new HashSet<int>(), ballastProof = new HashSet<int>();
  private readonly List<PlayerStatus> statuses = new List<PlayerStatus>();
  private readonly List<MassTransfer> siphons = new List<MassTransfer>();
  private readonly List<CooldownDebt> debts = new List<CooldownDebt>();
  private readonly List<HingeConstraint> hinges = new List<HingeConstraint>();
  private readonly List<SpringTether> springs = new List<SpringTether>();
  private readonly List<SpringTether> momentum = new List<SpringTether>();
  private readonly List<NativeSlimeForm> forms = new List<NativeSlimeForm>();
  private List<MassChange> freeMassChanges;
  private List<(DPhysicsRoundedRect shape, Fix static0, Fix kinetic0, Fix static1, Fix kinetic1)> freeFrictionChanges;
  private readonly List<CombatAbility> effects = new List<CombatAbility>();
  private readonly List<PlatformConveyor> conveyors = new List<PlatformConveyor>();
  private readonly List<ProjectileMirror> mirrors = new List<ProjectileMirror>();
  /// <summary>
  /// SortedDictionary iterates in ascending key order, unlike Dictionary, so walking the
  /// reflections follows a fixed order on every run.
  /// </summary>
  private readonly SortedDictionary<int, (Projectile Shot, int Count)> mirrorReflections = new SortedDictionary<int, (Projectile, int)>();
  private readonly List<int> expiredReflections = new List<int>();
  private readonly List<DecoyActor> decoys = new List<DecoyActor>();
  private readonly List<PinballActor> balls = new List<PinballActor>();
  /// <summary>
  /// The ordinal comparer makes id lookups case-sensitive and culture-independent, so "Abc" and
  /// "abc" are distinct keys.
  /// </summary>
  private readonly Dictionary<string, AbilityDefinition> definitions = new Dictionary<string, AbilityDefinition>(StringComparer.Ordinal);
  private string balanceHash = "", settingsHash = "";
  private readonly ArenaPerformance arenaPerformance = new ArenaPerformance();
  private readonly Dictionary<Sprite, Sprite> hudSprites = new Dictionary<Sprite, Sprite>(), menuSprites = new Dictionary<Sprite, Sprite>();
  private readonly Dictionary<SelectAbility, NamedSpriteList> selectors = new Dictionary<SelectAbility, NamedSpriteList>();
  private readonly Dictionary<AbilityGrid, NamedSpriteList> grids = new Dictionary<AbilityGrid, NamedSpriteList>();
  /// <summary>
  /// Starts as an empty array rather than null, so code can iterate it before any round sets it.
  /// </summary>
  private string[] roundAllowed = Array.Empty<string>();
  private readonly List<SlimeController> chaosOrder = new List<SlimeController>(8);
  /// <summary>
  /// Sorted for the same reason as mirrorReflections: enumeration follows key order.
  /// </summary>
  private readonly SortedDictionary<int, int> swaps = new SortedDictionary<int, int>();
  private readonly List<DynamicAbilityPickup> trainingProps = new List<DynamicAbilityPickup>();
  private readonly List<(Transform Art, Vector3 OriginalPosition)> survivalWater = new List<(Transform, Vector3)>();
  private readonly Dictionary<int, (List<GameObject> Abilities, List<Sprite> Icons)> trainingLoadout = new Dictionary<int, (List<GameObject>, List<Sprite>)>();
  private readonly Dictionary<int, Vec2> trainingStarts = new Dictionary<int, Vec2>();
  /// <summary>
  /// These presentation entries are internal so other code can read them through
  /// PresentationSettings. GraphicsProfile and UseGraphicsProfile treat six of them as one preset.
  /// </summary>
  internal readonly ConfigEntry<int> EffectsLimit, EffectsScale, EffectsVolume;
  internal readonly ConfigEntry<bool> ModeWarningSound, DecorativeTrails, ExtendedSoundtrack;
  internal readonly ConfigEntry<int> CameraShake, ThumbnailPercent, PreviewReadFrames;
  /// <summary>
  /// Returns false when there is no session, no bound delegate, or the delegate reports the menu as
  /// closed.
  /// </summary>
  internal static bool ShiftPoolOpen { get { return current?.shiftPoolOpen?.Invoke() ?? false; } }
  internal static AbilitySession PresentationSettings { get { return current; } }
  private readonly List<Vec2> trainingSpawnChoices = new List<Vec2>(8);
  /// <summary>
  /// A preallocated buffer of 32 entries. It is not readonly, so code can replace it.
  /// </summary>
  private PhysicsParent[] trainingSpawnHits = new PhysicsParent[32];
  private readonly ConfigEntry<string> allowedRandom;
  private bool hasShift;
  private AbilityDevelopmentRound lifetime;
  private NamedSpriteList catalog;
  private NativeAbilityLayout layout;
  private IReadOnlyList<NamedSprite> candidates;
  private bool match, includeRandom;
  private BotlLobby botl;
  /// <summary>
  /// Returns null in online games and replays even when a session exists, so the bot lobby is
  /// reachable only in local play.
  /// </summary>
  internal static BotlLobby LobbyBots {get{return SafeLocal ? current?.botl : null;}}
  private DraftTurn draft;
  private NamedSprite[][] botDraftLoadouts;
  private GameSessionHandler roundHandler;
  private int trainingSlot;
  private TrainingAction? trainingAction;
  private NamedSprite? trainingChoice;
  internal const int MaxTrainingTargets = 4;
  private readonly TrainingInput trainingInput;
  private LobbyRulesEditor trainingEditor;
  private (GameObject owner, CallOnHover button, TextMeshProUGUI label, Image backdrop)? trainingArtwork;
  private bool trainingUiUnavailable;
  private bool changingTrainingArena;
  private Fix visibleWaterRise;
  private bool checkedWaterArt;
  private Sprite survivalBoundarySprite;
  private Transform survivalBoundary;

  private TextMeshProUGUI modeWarning;
  private GameObject warningCanvas;
  private int displayedWarning, displayedWarningCycle;
  private float retryWarningHudAt;
  private (int Owner, Vec2 Position, StickyRoundedRectangle Platform, Vec2 PlatformPosition, Fix PlatformRotation, Fix PlatformScale)? lastSafeTraining;
  /// <summary>
  /// Only binds config and constructs the collaborators. No hooks are attached and current is not
  /// set until Install runs.
  /// </summary>
  internal AbilitySession(ConfigFile config, Action<string, string, Exception> report) {
    this.report = report;
    // Reads .Value right away and stores the bool. The entry object is not kept.
    botlOptIn = config.Bind("Development.Bots", "IntegrateBotl", true, "Enable the BoplBotl 1.1.0 controller for local lobbies and Training.").Value;
    combat = new CombatCatalog(config);
    rules = new LocalMatchRules(config);
    // All four online flags are read once here and passed by value, so OnlineRulesLobby sees the
    // settings as they were at construction.
    onlineRoom = new OnlineRulesLobby(rules, config.Bind("Development.Online", "EnableD10", false, "Enable Experimental Multiplayer with matching clients and dependency builds.").Value, config.Bind("Development.Online", "ExperimentalGameplay", false, "Enable experimental online gameplay. Every client must enable this setting.").Value, config.Bind("Development.Online", "ExperimentalMaps", false, "Experimental Map Loader adapter. Every participant needs the same maps stack.").Value, config.Bind("Development.Online", "ExperimentalExpanded", false, "Experimental BoplWithFriends 0.3.1 bridge. Maximum eight players.").Value);
    trainingInput = new TrainingInput(config);
    // Each range entry carries an acceptable-value range (here 0 to 12), which BepInEx uses to
    // constrain the stored value.
    EffectsLimit = config.Bind("Reborn.Presentation", "CombatEffectsLimit", 12, new ConfigDescription("Maximum simultaneous extra combat cues.", new AcceptableValueRange<int>(0, 12)));
    EffectsScale = config.Bind("Reborn.Presentation", "CombatEffectsScale", 100, new ConfigDescription("Size of extra combat cues in percent.", new AcceptableValueRange<int>(50, 150)));
    EffectsVolume = config.Bind("Reborn.Presentation", "CombatEffectsVolume", 100, new ConfigDescription("Volume of extra combat sounds in percent.", new AcceptableValueRange<int>(0, 100)));
    ModeWarningSound = config.Bind("Reborn.Presentation", "ModeWarningSound", true, "Play the warning signal in Chaos and Survival.");
    DecorativeTrails = config.Bind("Reborn.Presentation", "DecorativeTrails", true, "Draw Reborn projectile trails.");
    ExtendedSoundtrack = config.Bind("Reborn.Presentation", "ExtendedSoundtrack", true, "Enable MoreSongs at startup. Restart Bopl Battle after changing this setting.");
    CameraShake = config.Bind("Reborn.Presentation", "CameraShakePercent", 100, new ConfigDescription("Local visual camera shake amplitude in percent.", new AcceptableValueRange<int>(0, 100)));
    // This is a value list rather than a range, so only 50 or 100 are accepted.
    ThumbnailPercent = config.Bind("Reborn.Presentation", "ThumbnailPercent", 100, new ConfigDescription("Display cached previews at full or half linear resolution.", new AcceptableValueList<int>(50, 100)));
    PreviewReadFrames = config.Bind("Reborn.Presentation", "PreviewReadFrames", 1, new ConfigDescription("Minimum frames between preview file reads.", new AcceptableValueRange<int>(1, 4)));
    enabled = config.Bind("Development.Abilities", "Enabled", true, "Enable Reborn gameplay and match rules for this process.");
    arenaDiagnostics = config.Bind("Development.Training", "ArenaPerformance", false, "Sample frame, CPU, GPU, DetPhysics and managed GC in active Reborn matches.");
    allowedRandom = config.Bind("Development.Abilities", "AllowedRandomIds", "", "Optional comma-separated native catalog names for the local Random Pool. Leave empty to use the selected mode and pool.");
  }
  /// <summary>
  /// True only for offline games that are not replays. Most local-only features key off this.
  /// </summary>
  static bool SafeLocal { get { return !GameLobby.isOnlineGame && !GameLobby.isPlayingAReplay; } }
  /// <summary>
  /// Online play counts as simulated only when the session exists, this is not a replay, and the
  /// online room has marked the match experimental.
  /// </summary>
  internal static bool OnlineSimulation { get { return GameLobby.isOnlineGame && !GameLobby.isPlayingAReplay && current != null && current.onlineRoom.ExperimentalMatch; } }
  internal static bool OwnsCommittedArena { get { return current != null && current.onlineRoom.CommittedArena; } }
  internal static bool OwnsOnlineMapLifecycle { get { return current != null && current.onlineRoom.OwnsMaps; } }
  /// <summary>
  /// Casting needs two things: a local or experimental-online context, and the session's match flag
  /// being true. With no session it is false.
  /// </summary>
  internal static bool CanCast { get { return (SafeLocal || OnlineSimulation) && current != null && current.match; } }
  internal static void Log(string message) { current?.report("abilities.dev", message, null); }
  internal static bool TrainingHintsEnabled {
    get { return current != null && current.trainingInput.ShowHints; }
    set { if (current != null) current.trainingInput.ShowHints = value; }
  }
  internal static CombatCatalog PreviewCatalog { get { return current?.combat; } }
  internal static void LogFailure(string message, Exception error) { current?.report("abilities.dev", message, error); }
  /// <summary>
  /// A constant false. Because CombatLog and AbilityEvent test it before concatenating, no
  /// diagnostic strings are built at run time.
  /// </summary>
  internal static bool CombatDiagnostics { get { return false; } }
  internal static void CombatLog(string phase, string details) { if (CombatDiagnostics) Log(phase + " tick=" + Updater.SimulationTicks + " " + details); }
  internal static void AbilityEvent(CombatKind kind, int owner, string phase, string details="") {
    if (CombatDiagnostics) CombatLog(phase, "id=" + CombatBalance.Id(kind) + " owner=" + owner + " " + details);
  }

  /// <summary>
  /// Returning before current is assigned means a disabled session attaches no hooks and leaves
  /// every static accessor inert.
  /// </summary>
  internal void Install() {
    if (!enabled.Value) { return; }
    // Assigned before any hook is attached, so hooks and static accessors find this instance from
    // their first call.
    current = this;
    // Passes the soundtrack setting as read at install time; changing it later has no effect on
    // this install.
    try { MoreSongsIntegration.Install(harmony, ExtendedSoundtrack.Value); } catch (Exception error) { report("audio", "moresongs_path_adapter_failed", error); }
    // A downloader cannot replace the running archive on Windows; publish it now.
    try { string folder = ArenaMapLoader.InstalledFolder; if (folder != null) ArenaArchives.ApplyPendingReplacements(folder); }
    catch (Exception error) { report("maps", "pending_replacements_failed", error); }
    // Each preview adapter is attempted on its own. A failure is reported under "lobby.dev" and
    // installation goes on.
    try { ArenaMapLoader.IsolateVanillaPreviews(harmony); }
    catch (Exception error) { report("lobby.dev", "preview_isolation_unavailable", error); }
    try { StockArenaPreviewCapture.Install(harmony); }
    catch (Exception error) { report("lobby.dev", "stock_preview_capture_unavailable", error); }
    try { ArenaPreviewLibrary.InstallCustomFraming(); }
    catch (Exception error) { report("lobby.dev", "custom_preview_framing_unavailable", error); }
    try { BwfNetwork.HideDebugUi(harmony); } catch (Exception error) { report("lobby.dev", "bwf_debug_ui_patch_failed", error); }
    // The string arguments name static handler methods on this class. The Patch helper resolves
    // them by name.
    Patch(typeof(CharacterSelectHandler), "Start", "PrepareMenu", "AttachRulesEditor");
    Patch(typeof(CharacterSelectHandler), "Update", null, "UpdateDraft");
    Patch(typeof(CharacterSelectBox), "Update", "DraftInput");
    Patch(typeof(CharacterSelectBox), "EnterAbilityGrid", "DraftInput");
    Patch(typeof(CharacterSelectBox), "OnEnterReady", "DraftReady");
    // Patched directly so ordering can be set: this postfix runs after the ShiftId plugin's patch
    // and at Priority.Last, behind other postfixes on AbilityGrid.Update.
    harmony.Patch(AccessTools.DeclaredMethod(typeof(AbilityGrid), "Update"), postfix: new HarmonyMethod(typeof(AbilitySession), "UpdateDraftGrid") { after = new[] { ShiftId }, priority = Priority.Last });
    Patch(typeof(GameSessionHandler), "Update", null, "UpdateTraining");
    Patch(typeof(ShakableCamera), "Update", null, null, "RouteCameraShake");
    Patch(typeof(ExitGameMenu), "Update", "AllowNativePauseInput");
    Patch(typeof(GameSessionHandler), "SpawnPlayers", "RestoreTrainingLoadout", null, null, "ReleaseTrainingLoadout");
    Patch(typeof(PlayerCollision), "killPlayer", "BeginTrainingRevive", null, null, "EndTrainingRevive");
    Patch(typeof(CharacterSelectHandler), "TryStartGame_inner", "ValidateRules");
    Patch(typeof(CharacterSelectHandler_online), "Start", null, "AttachOnlineModes");
    // The online transport and start-flow hooks are attached only when the online room reports it
    // is enabled. Otherwise stock online behavior is left unpatched.
    if (onlineRoom.Enabled) {
      Patch(typeof(SteamManager), "Awake", "RegisterD10Transport");
      Patch(typeof(SteamManager), "LeaveLobby", "ClearOnlineRoom");
      Patch(typeof(CharacterSelectHandler_online), "TryStartGame", "AllowOnlineStart");
      // The prefix uses Priority.First and runs before the BoplWithFriends patch, so it acts on
      // ForceStartGame ahead of that plugin. The transpiler rewrites the method body itself.
      harmony.Patch(AccessTools.DeclaredMethod(typeof(CharacterSelectHandler_online), "ForceStartGame"), prefix: new HarmonyMethod(typeof(AbilitySession), "FreezeOnlineStart") { priority = Priority.First, before = new[] { "com.deeroot.boplwithfriends" } }, transpiler: new HarmonyMethod(typeof(AbilitySession), "RouteOnlineFirstScene"));
      Patch(typeof(SteamManager), "HostGame", null, null, "RouteHostStart");
      Patch(typeof(SteamManager), "HostNextLevel", null, null, "RouteHostRound");
      Patch(typeof(SteamManager), "ForceLoadNextLevel", "AllowOnlineRoundLoad", null, null, null, true);
      Patch(typeof(SteamSocket), "OnMessage", null, null, "RouteStartSuggestion");
      Patch(typeof(SteamManager), "get_abilityIcons", null, "OnlineMatchCatalog");
      Patch(typeof(NetworkTools), "EncodeLobbyReadyPacket", "KeepDraftIdsOffNativeLobby");
      Patch(typeof(SteamManager), "BroadcastAbilityChoiceUpdate", "KeepStockNativeChoices");
    }
    // If rules installation throws, the rules object is disposed and reported, and Install
    // continues with the remaining hooks.
    try { rules.Install(); } catch (Exception error) { rules.Dispose(); report("lobby.dev", "rules_install_failed", error); }
    // TryStartGame_inner was already patched above for validation. This second Patch call adds the
    // local start routing after rules.Install has run.
    Patch(typeof(CharacterSelectHandler), "TryStartGame_inner", null, null, "RouteLocalStart");
    // A prefix on Awake placed after the ShiftId plugin's patch, so the grid preparation here runs
    // after that plugin's prefix.
    harmony.Patch(AccessTools.DeclaredMethod(typeof(AbilityGrid), "Awake"), prefix: new HarmonyMethod(typeof(AbilitySession), "PrepareGrid") { after = new[] { ShiftId } });
    Patch(typeof(CharacterSelectBox), "CloseAbilityGrid", "AllowPoolSelection", "LogSelection");
    Patch(typeof(LocalizationTable), "GetText", "Localize");
    Patch(typeof(AbilityReadyIndicator), "GetPrimarySprite", null, "NormalizeHudSprite");
    Patch(typeof(AbilityReadyIndicator), "SetSprite", null, "ReplaceHudSprite");
    Patch(typeof(AbilityReadyIndicator), "UpdateOverriden", null, "ReplaceHudSprite");
    Patch(typeof(InstantAbility), "EnterAbility", "LogNativeEnter");
    Patch(typeof(Ability), "EnterAbility", "MarkDebtCast");
    Patch(typeof(SlimeController), "EnterAbility", null, "ChargeDebt");
    Patch(typeof(SlimeController), "onExitAbility", null, null, "RouteAbilityDeath");
    Patch(typeof(DynamicAbilityPickup), "InitPickup", null, "LogDrop");
    Patch(typeof(DynamicAbilityPickup), "SwapToRandomAbility", "AllowPickupSwap");
    Patch(typeof(SlimeController), "AddAdditionalAbility", null, "LogPickup");
    Patch(typeof(SlimeController), "DropAbilities", "RouteDrop", null, null, "RestoreDrop");
    // SpawnPlayers is also patched above for the training loadout. Harmony combines both sets of
    // handlers on the same method.
    Patch(typeof(GameSessionHandler), "SpawnPlayers", "FreezePool", "BeginModeRound", null, null, true);
    Patch(typeof(Updater), "PreLevelLoad", "LeaveRound");
    Patch(typeof(Updater), "TickSimulation", "BeforeTick", "AfterTick");
    // Run inside DetPhysics.Simulate, not after it. Restoring state after
    // Simulate replays accumulated time against the mutated projectile body.
    harmony.Patch(AccessTools.DeclaredMethod(typeof(DetPhysics), "Simulate"), prefix: Hook("BeginPhysicsStep"), transpiler: new HarmonyMethod(typeof(ProjectileMirror), "RouteCircleMovement"), finalizer: Hook("EndPhysicsStep"));
    Patch(typeof(PlayerPhysics), "AddGravityFactor", "ApplyCompassGravity");
    // AddGravityFactor receives a second set of handlers here, next to ApplyCompassGravity above.
    Patch(typeof(PlayerPhysics), "AddGravityFactor", "ScaleKiteGravity", null, null, "RestoreKiteGravity");
    Patch(typeof(PlayerPhysics), "Move", "ScaleEntangledInput");
    Patch(typeof(PlayerCollision), "KillPlayerOnCollision", "FilterNonlethalContact");
    Patch(typeof(SlimeController), "isAbilityCastable", null, "FilterSealedSlot");
    // Native actor-to-actor pushes also receive inverse momentum; walls and pickups do not.
    Patch(typeof(PlayerPhysics), "AddForce", "PhysicsForce");
    Patch(typeof(PlayerBody), "AddForce", "BodyForce");
    Patch(typeof(SlimeController), "isAbilityReady", null, "ReboundReady");
    // Native material direction carries texture motion; Reborn owns only strength.
    Patch(typeof(StickyRoundedRectangle), "externalForceAlongSurface", null, "ConveyorGroundMotion");
    Patch(typeof(DPhysicsRoundedRect), "OnCollide", null, "ConveyorContact");
    Patch(typeof(StickyRoundedRectangle), "get_isIcePlatform", null, "SlipIce");
    // Concrete overrides reuse DPhysicsCircle's virtual slot; match the declared bodies, not opaque delegates.
    foreach (Type type in new[] { typeof(DPhysicsCircle), typeof(DPhysicsBox), typeof(DPhysicsRoundedRect) }) {
      // DeclaredMethod looks only at members the type itself declares, so a type without its own
      // three-argument AddForceAtPosition returns null and is skipped.
      var method = AccessTools.DeclaredMethod(type, "AddForceAtPosition", new[] { typeof(Vec2), typeof(Vec2), typeof(ForceMode2D) });
      if (method != null) harmony.Patch(method, postfix: Hook("ShareMomentum"));
    }
    Patch(typeof(ShootDuplicator), "ApplyDuplicationEffect", "AllowDuplication");
    Patch(typeof(SteamManager), "OnGameLobbyJoinRequestedCallback", "AllowLobbyJoin");
    Patch(typeof(SteamManager), "TryJoinLobby", "AllowLobbyJoin");
    Patch(typeof(SteamManager), "StartMatchmaking", "AllowLobbyJoin");
    Patch(typeof(SteamManager), "EncodeCurrentStartParameters_forReplay", "AllowReplay");
    Patch(typeof(Host), "RecordReplayFrame", "AllowReplay");
    Patch(typeof(Host), "SaveReplay", "AllowReplaySave");
    // Only these stock random calls enter Reborn filtering; ShiftBopl manages its own layout.
    harmony.Patch(AccessTools.Method(typeof(RandomAbility), "GetRandomAbilityPrefab", new[] { typeof(NamedSpriteList), typeof(NamedSpriteList) }),
      prefix: RandomHook("Draw"));
    // Two overloads are patched separately: the two-list form goes to Draw, and the form with an
    // extra Sprite argument goes to DrawDifferent.
    harmony.Patch(AccessTools.Method(typeof(RandomAbility), "GetRandomAbilityPrefab", new[] { typeof(NamedSpriteList), typeof(NamedSpriteList), typeof(Sprite) }),
      prefix: RandomHook("DrawDifferent"));
    // Detects the other plugin by its ShiftId key in the loaded plugin table. The reflection block
    // below runs only when that key is present.
    hasShift = Chainloader.PluginInfos.ContainsKey(ShiftId);
    if (hasShift) {
      // If the settings type cannot be found, this throws out of Install. Hooks already attached
      // stay in place, but the scene subscription and the final log line are never reached.
      Type settings = AccessTools.TypeByName("BoplArsenal.RandomLobbySettings") ?? throw new TypeLoadException("BoplArsenal.RandomLobbySettings");
      var ensure = AccessTools.DeclaredMethod(settings, "EnsureCatalog");
      var enabledMethod = AccessTools.DeclaredMethod(settings, "IsEnabled", new[] { typeof(int) });
      // CreateDelegate binds the static methods directly, so a signature that differs from
      // Func<bool> or Func<int, bool> throws at this point.
      ensureShiftPool = (Func<bool>)ensure.CreateDelegate(typeof(Func<bool>));
      shiftPoolEnabled = (Func<int, bool>)enabledMethod.CreateDelegate(typeof(Func<int, bool>));
      FieldInfo blocking = AccessTools.DeclaredField(settings, "blockingMenu");
      // The field is accepted only if it is a static bool. Anything else leaves shiftPoolOpen
      // null.
      if (blocking != null && blocking.FieldType == typeof(bool) && blocking.IsStatic) {
        // StaticFieldRefAccess yields a by-ref getter, so each call to shiftPoolOpen reads the
        // field's current value rather than a snapshot.
        var read = AccessTools.StaticFieldRefAccess<bool>(blocking);
        shiftPoolOpen = () => read();
      }
      // The other plugin's EnsureCatalog is rewritten by RouteShiftPool, which is the same method
      // reached through the ensureShiftPool delegate above.
      harmony.Patch(ensure, transpiler: Hook("RouteShiftPool"));
    }
    // Subscribed last, so scene changes are handled only after every hook above is in place.
    SceneManager.activeSceneChanged += SceneChanged;
    Log("hooks_installed scope=isolated_local");
  }
  /// <summary>
  /// The random-draw prefixes run before the ShiftId plugin's prefix and at Priority.First, ahead
  /// of other prefixes.
  /// </summary>
  private static HarmonyMethod RandomHook(string name) { return new HarmonyMethod(typeof(AbilitySession), name) { before = new[] { ShiftId }, priority = Priority.First }; }
  /// <summary>
  /// Resolves the handler by name among this class's declared methods only, wrapping it for use as
  /// a prefix, transpiler, finalizer or postfix.
  /// </summary>
  private static HarmonyMethod Hook(string name) { return new HarmonyMethod(AccessTools.DeclaredMethod(typeof(AbilitySession), name)); }
  /// <summary>
  /// Array.IndexOf compares the six current values as one tuple against each preset, returning the
  /// first exact match or -1. For example, if every value matches a preset except CameraShake, the
  /// result is -1.
  /// </summary>
  internal int GraphicsProfile { get { return Array.IndexOf(GraphicsProfiles, (EffectsLimit.Value, EffectsScale.Value, DecorativeTrails.Value, CameraShake.Value, ThumbnailPercent.Value, PreviewReadFrames.Value)); } }
  /// <summary>
  /// Writes all six entries from the chosen preset through their Value setters. An index outside
  /// the preset table throws before anything is assigned.
  /// </summary>
  internal void UseGraphicsProfile(int index) {
    (EffectsLimit.Value, EffectsScale.Value, DecorativeTrails.Value, CameraShake.Value, ThumbnailPercent.Value, PreviewReadFrames.Value) = GraphicsProfiles[index];
  }
}
}
