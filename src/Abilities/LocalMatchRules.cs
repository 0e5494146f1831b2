using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BoplFixedMath;
using BoplReborn.Core;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace BoplReborn.Abilities;

/// <summary>
/// The local match rules: the selected mode, the draft rules and presets kept in the config, the
/// copy frozen for the running match, the arena catalogue and rotation, and the hooks that make the
/// frozen rules take effect in the game.
/// </summary>
internal sealed class LocalMatchRules : IDisposable
{
    private static readonly AccessTools.FieldRef<SlimeController, Fix[]> Timers =
        AccessTools.FieldRefAccess<SlimeController, Fix[]>("abilityCooldownTimers");
    private static readonly AccessTools.FieldRef<GameSessionHandler, SlimeController[]> Slimes =
        AccessTools.FieldRefAccess<GameSessionHandler, SlimeController[]>("slimeControllers");

    private readonly Harmony harmony = new("boplreborn.rules");
    private readonly ConfigEntry<string> modeEntry, draftEntry, presetsEntry, trainingEntry;
    private readonly List<string> stock = new();
    private readonly Dictionary<string, string> stockLabels = new(StringComparer.Ordinal);
    private Dictionary<string, ArenaMapLoader.Arena> custom = new(StringComparer.Ordinal);
    private string[] maps = Array.Empty<string>();
    private ArenaMapLoader? loader;
    private bool mapsLoaded;
    private ModeSettings mode;
    private MatchRules draft;
    private readonly Random random = new();
    private readonly List<string> bag = new();
    private string[]? pool;
    private GameSessionHandler? round;
    private Fix? nativeWater;
    private int nativeWins;

    internal LocalMatchRules(ConfigFile config)
    {
        modeEntry = config.Bind("Reborn.Rules", "Mode", new ModeSettings().Serialize(), "Selected local mode and its settings.");
        draftEntry = config.Bind("Reborn.Rules", "Rules", MatchRules.Vanilla.Serialize(), "Local match rules.");
        presetsEntry = config.Bind("Reborn.Rules", "Presets", "", "Saved rule presets.");
        trainingEntry = config.Bind("Reborn.Rules", "TrainingArena", "", "Training arena id; empty picks a random arena.");
        // A value that no longer parses (edited by hand, or from another version) falls back to the
        // defaults instead of stopping the plug-in.
        mode = Parse(modeEntry, ModeSettings.Parse, new ModeSettings());
        draft = Parse(draftEntry, MatchRules.Parse, MatchRules.Vanilla);
        Presets = RulePresets.Parse(presetsEntry.Value);
        Abilities = Array.AsReadOnly(VanillaAbilities.Concat(RebornAbilities).ToArray());
        BuiltIns = MatchRules.BuiltIns(VanillaAbilities, RebornAbilities);
    }

    private static T Parse<T>(ConfigEntry<string> entry, Func<string, T> parse, T fallback)
    {
        try { return parse(entry.Value); }
        catch (Exception error) when (error is FormatException or ArgumentException or OverflowException or IndexOutOfRangeException)
        {
            return fallback;
        }
    }

    internal static LocalMatchRules? Instance { get; private set; }
    internal bool Installed { get; private set; }
    internal LobbyRulesEditor? Editor { get; set; }

    internal ModeSettings Mode
    {
        get => mode;
        set { mode = value; modeEntry.Value = value.Serialize(); }
    }
    internal MatchRules Draft => draft;
    internal void SetDraft(MatchRules value) { draft = value; draftEntry.Value = value.Serialize(); }
    internal RulePresets Presets { get; }
    internal void SavePresets() => presetsEntry.Value = Presets.Serialize();
    /// <summary>Vanilla, Reborn, low gravity, fast and giant.</summary>
    internal IReadOnlyList<MatchRules> BuiltIns { get; }

    /// <summary>Null outside a match.</summary>
    internal ModeSettings? FrozenMode { get; private set; }
    internal MatchRules? Frozen { get; private set; }
    /// <summary>The rules a local start would freeze now: the draft as the selected mode plays it.</summary>
    internal MatchRules EffectiveDraft => mode.Apply(draft, VanillaAbilities);
    /// <summary>The mode clock: Chaos swaps, the Survival water and Training read it.</summary>
    internal ModeRound Round { get; } = new();

    internal void Freeze() => StartMatch(mode, draft);

    internal void FreezeOnline(OnlineRoomRules.Snapshot snapshot) => StartMatch(snapshot.Mode, snapshot.Rules);

    private void StartMatch(ModeSettings settings, MatchRules rules)
    {
        // The match ends through WinsReached, so the game's own limit is lifted for its length.
        if (FrozenMode == null) nativeWins = GameSessionHandler.winsToEndGame;
        GameSessionHandler.winsToEndGame = int.MaxValue;
        FrozenMode = settings;
        Frozen = settings.Apply(rules, VanillaAbilities);
        Round.Reset(settings.Interval);
        bag.Clear();
        // The rotation pool is the frozen map list less the arenas this mode can't play; a null
        // list leaves the rotation to the game.
        pool = Frozen.Maps?.Where(id => RotationIssue(id, settings.Mode, GameLobby.isOnlineGame, AbilitySession.OwnsOnlineMapLifecycle, 4) == null).ToArray();
    }

    internal void Clear()
    {
        if (FrozenMode != null) GameSessionHandler.winsToEndGame = nativeWins;
        FrozenMode = null;
        Frozen = null;
        pool = null;
        bag.Clear();
        CurrentArena = null;
        RestoreWater();
        round = null;
        loader?.Reset();
    }

    internal static Fix SurvivalRise => Instance?.FrozenMode is { } frozen ? Fix.FromRaw(Instance.Round.WaterRise(frozen)) : Fix.Zero;

    /// <summary>Space levels have no water: Survival raises a floor from the camera's bottom edge.</summary>
    internal static Fix RaisedSpaceFloor() => SceneBounds.Camera_YMin + SurvivalRise;

    /// <summary>The gravity a player falls with under the frozen rules.</summary>
    internal static Fix Gravity(Fix native) => Active is { } rules ? native * (Fix)rules.Gravity / (Fix)100 : native;

    private static MatchRules? Active => Instance?.Frozen is { } rules && !GameSession.inMenus ? rules : null;

    // Abilities

    internal static string AbilityId(string name) =>
        AbilitySnapshot.VanillaNames.Contains(name)
            ? "vanilla." + new string(name.ToLowerInvariant().Select(ch => ch is >= 'a' and <= 'z' or >= '0' and <= '9' ? ch : '_').ToArray())
            : name;

    /// <summary>Stock abilities less the empty slot and Random, which are no choices of their own.</summary>
    internal IReadOnlyList<string> VanillaAbilities { get; } = Array.AsReadOnly(AbilitySnapshot.VanillaNames.Skip(2).Select(AbilityId).ToArray());
    internal IReadOnlyList<string> RebornAbilities { get; } = Array.AsReadOnly(CombatCatalog.Kinds.Select(CombatBalance.Id).ToArray());
    internal IReadOnlyList<string> Abilities { get; }

    internal string AbilityLabel(string id) =>
        AbilitySession.AbilityLabel(id) ?? AbilitySnapshot.VanillaNames.FirstOrDefault(name => AbilityId(name) == id) ?? id;

    // Arenas

    internal void LoadMaps()
    {
        stock.Clear();
        stockLabels.Clear();
        // Levels start at build index 6; each id comes from the level's scene path.
        for (var index = 6; index < SceneManager.sceneCountInBuildSettings; index++)
        {
            var path = SceneUtility.GetScenePathByBuildIndex(index);
            var id = MatchRules.ArenaId(path);
            stock.Add(id);
            stockLabels[id] = System.IO.Path.GetFileNameWithoutExtension(path);
        }
        loader?.Dispose();
        loader = null;
        try { loader = ArenaMapLoader.Find(); }
        catch (Exception error) { AbilitySession.LogFailure("map_loader_unavailable", error); }
        // The map plug-in keeps a removed archive's arena in memory until the next start, so a
        // community arena counts only while its file is in the map folder.
        var folder = ArenaMapLoader.InstalledFolder;
        var installed = folder == null || !System.IO.Directory.Exists(folder) ? null
            : ArenaArchives.Files(folder).Select(ArenaArchives.TryMetadata).OfType<ArenaArchives.MapInfo>().Select(info => info.MapUUID).ToHashSet();
        custom = loader?.Arenas.Where(arena => arena.Bundled || installed?.Contains(arena.Uuid) != false)
            .ToDictionary(arena => arena.Id, StringComparer.Ordinal) ?? new(StringComparer.Ordinal);
        maps = stock.Concat(custom.Keys.OrderBy(id => id, StringComparer.Ordinal)).ToArray();
        mapsLoaded = true;
    }

    private void EnsureMaps() { if (!mapsLoaded) LoadMaps(); }

    /// <summary>Stock arenas in level order, then custom ones by id.</summary>
    internal IReadOnlyList<string> Maps { get { EnsureMaps(); return maps; } }
    internal IEnumerable<string> RotationMaps => Maps.Where(id => RotationIssue(id, mode.Mode, false, false, 4) == null);
    internal bool IsCustomMap(string id) { EnsureMaps(); return custom.ContainsKey(id); }
    internal ArenaMapLoader.Arena? LoadedArena(string id) { EnsureMaps(); return custom.TryGetValue(id, out var arena) ? arena : null; }

    internal string MapLabel(string id) =>
        LoadedArena(id) is { } arena ? AbilitySession.Russian ? arena.Russian : arena.English
        : stockLabels.TryGetValue(id, out var label) ? label : id;

    /// <summary>The preview key: the archive index for a custom arena, the level for a stock one.</summary>
    internal int MapPreviewId(string id) => LoadedArena(id)?.Index ?? stock.IndexOf(id);

    internal string StockArena(byte level) { EnsureMaps(); return level < stock.Count ? stock[level] : ""; }

    private int Level(string id) => LoadedArena(id)?.Level ?? stock.IndexOf(id);

    /// <summary>The arena of the running round, or null when the game chose it.</summary>
    internal string? CurrentArena { get; private set; }

    /// <summary>
    /// Why an arena can't be played: "missing", "hazard" (a custom arena Survival has not been
    /// checked on), "online", "archive" or "seats"; null when it can.
    /// </summary>
    internal string? RotationIssue(string id, GameMode mode, bool online, bool ownsMaps, int seats)
    {
        if (!Maps.Contains(id)) return "missing";
        var arena = LoadedArena(id);
        if (arena != null && mode == GameMode.Survival && !ArenaMapLoader.IsAccepted(id)) return "hazard";
        if (arena != null && online && (!ownsMaps || arena.NetworkIdentity == null)) return "online";
        if (arena != null && online && loader?.StillMatches(arena) != true) return "archive";
        return seats > 4 && !SupportsEight(id) ? "seats" : null;
    }

    internal void ForgetUserArena(string id)
    {
        if (custom.Remove(id)) maps = maps.Where(map => map != id).ToArray();
        if (TrainingArena == id) TrainingArena = "";
        if (draft.Maps?.Contains(id) == true) SetDraft(draft.With(maps: draft.Maps.Where(map => map != id).ToArray()));
    }

    /// <summary>
    /// Sets the arena the next level load shows: its level, and for a custom arena the map
    /// loader's selection.
    /// </summary>
    internal void SetRoundArena(string id)
    {
        var level = Level(id);
        if (level < 0) throw new ArgumentException("Unknown arena " + id, nameof(id));
        if (LoadedArena(id) is { } arena) loader!.Commit(arena);
        else loader?.Reset();
        GameSession.SetCurrentLevel((byte)level);
        CurrentArena = id;
    }

    private string? NextArena()
    {
        if (pool == null || pool.Length == 0) return null;
        // A shuffled bag: every arena of the pool plays once before any repeats, and a new bag
        // never starts with the arena just played.
        if (bag.Count == 0)
        {
            bag.AddRange(pool.OrderBy(_ => random.Next()));
            if (bag.Count > 1 && bag[^1] == CurrentArena) (bag[0], bag[^1]) = (bag[^1], bag[0]);
        }
        var next = bag[^1];
        bag.RemoveAt(bag.Count - 1);
        return next;
    }

    /// <summary>Replaces the game's LoadScene("Level1") at a local start.</summary>
    internal static void LoadFirstScene(string original)
    {
        var rules = Instance;
        string? first = null;
        // A Training arena that is gone falls back to a random one.
        if (rules?.FrozenMode?.Mode == GameMode.Training) _ = rules.TryTrainingArena(rules.TrainingArena, out first, null) || rules.TryTrainingArena("", out first, null);
        else first = rules?.NextArena();
        if (first == null) { SceneManager.LoadScene(original); return; }
        rules!.SetRoundArena(first);
        SceneManager.LoadScene(GameSession.CurrentLevel() + 6);
    }

    // Training

    /// <summary>"" picks a random arena each time Training starts.</summary>
    internal string TrainingArena { get => trainingEntry.Value; set => trainingEntry.Value = value; }

    internal bool TryTrainingArena(string arena, out string? selected, string? previous)
    {
        var playable = Maps.Where(id => RotationIssue(id, GameMode.Training, false, false, 4) == null).ToArray();
        if (arena != "") { selected = playable.Contains(arena) ? arena : null; return selected != null; }
        // Random avoids the arena just played when there is another.
        var others = playable.Where(id => id != previous).ToArray();
        var choices = others.Length > 0 ? others : playable;
        selected = choices.Length == 0 ? null : choices[random.Next(choices.Length)];
        return selected != null;
    }

    internal bool SelectTrainingArena(string arena)
    {
        if (arena != "" && RotationIssue(arena, GameMode.Training, false, false, 4) != null) return false;
        TrainingArena = arena;
        return true;
    }

    /// <summary>
    /// Training's physics replace the frozen rules; its ability pool stays, and as in every
    /// Training match nothing drops and no win ends it.
    /// </summary>
    internal void SetTrainingPhysics(MatchRules physics)
    {
        if (FrozenMode?.Mode != GameMode.Training) return;
        Frozen = physics.With(wins: 0, drops: false, abilities: Frozen?.Abilities, maps: Frozen?.Maps);
    }

    // Online arenas

    internal IEnumerable<string> OnlineMaps(bool ownsMaps, GameMode mode, int seats) =>
        Maps.Where(id => RotationIssue(id, mode, true, ownsMaps, seats) == null);

    /// <summary>The wire form: the verified "id\tversion\thash" of a custom arena, else the id.</summary>
    internal string ArenaIdentity(string id) => LoadedArena(id)?.NetworkIdentity ?? id;

    internal bool SupportsEight(string id) => LoadedArena(id)?.ExpandedSpawns.Length == 8;

    internal Vec2 ExpandedSpawn(int ordinal, Vec2 stockSpawn) =>
        CurrentArena != null && LoadedArena(CurrentArena) is { } arena && (uint)ordinal < (uint)arena.ExpandedSpawns.Length
            ? arena.ExpandedSpawns[ordinal] : stockSpawn;

    /// <summary>
    /// The arena an identity names, when the rules, the mode, the seats and the level all allow
    /// it; null rejects the round.
    /// </summary>
    internal string? ResolveOnlineArena(string identity, byte level, MatchRules rules, GameMode mode, bool ownsMaps, int players)
    {
        var id = identity.Split('\t')[0];
        if (id.Length == 0 || ArenaIdentity(id) != identity) return null;
        if (rules.Maps == null ? id != StockArena(level) : !rules.Maps.Contains(id)) return null;
        return RotationIssue(id, mode, true, ownsMaps, players) == null && Level(id) == level ? id : null;
    }

    /// <summary>
    /// The first arena of an online match, drawn from the seed so that it is the same on every
    /// host; the level is rewritten to the arena's.
    /// </summary>
    internal string? ChooseFirstOnlineArena(MatchRules rules, GameMode mode, uint seed, bool ownsMaps, int players, ref byte currentLevel)
    {
        if (rules.Maps == null) return StockArena(currentLevel) is { Length: > 0 } same ? same : null;
        var choices = rules.Maps.Where(id => RotationIssue(id, mode, true, ownsMaps, players) == null).ToArray();
        if (choices.Length == 0) return null;
        var chosen = choices[seed % (uint)choices.Length];
        currentLevel = (byte)Level(chosen);
        return chosen;
    }

    internal void MarkFirstOnlineArena(byte level, string arena)
    {
        if (Level(arena) == level) SetRoundArena(arena);
    }

    internal bool VerifyOnlineMaps()
    {
        EnsureMaps();
        if (loader == null) return false;
        try { loader.VerifyOnlineArchives(); return true; }
        catch (InvalidOperationException error) { AbilitySession.LogFailure("d10_maps_unverified", error); return false; }
    }

    internal string NetworkArenaHash() => CanonicalData.Hash("boplreborn.d10.arenas.v1", Maps.Select(ArenaIdentity));

    // Map loader hooks

    /// <summary>The local rules pick the first arena, so the map loader's lobby prefix stands aside.</summary>
    internal static bool OwnsLoaderLobby(CharacterSelectHandler handler) =>
        Instance is { Installed: true } rules && !GameLobby.isOnlineGame && !GameLobby.isPlayingAReplay &&
        (rules.EffectiveDraft.Maps != null || rules.mode.Mode == GameMode.Training);

    internal static bool OwnsLoaderRound => Instance is { pool: not null } or { FrozenMode.Mode: GameMode.Training };

    /// <summary>
    /// Replaces the loader's "is this a level" answer: a stock arena chosen by the rules is no
    /// place for the loader's custom map.
    /// </summary>
    private static bool SkipLoaderLevel(bool isLevel, LoadSceneMode mode) =>
        isLevel && !(mode == LoadSceneMode.Single && OwnsLoaderRound && Instance!.CurrentArena is { } id && !Instance.IsCustomMap(id));

    // The rules in the match

    internal void Install()
    {
        Instance = this;
        Patch(typeof(GameSessionHandler), "SpawnPlayers", postfix: nameof(StartRound));
        Patch(typeof(GameSessionHandler), "prepareNextlevel", prefix: nameof(EndMatch));
        Patch(typeof(GameSession), "RandomBagLevel", prefix: nameof(DrawArena));
        Patch(typeof(PlayerPhysics), "AddGravityFactor", transpiler: nameof(ScaleGravity));
        Patch(typeof(Updater), "TickSimulation", postfix: nameof(Tick));
        Patch(typeof(Updater), "PreLevelLoad", prefix: nameof(LeaveRound));
        Patch(typeof(SlimeController), "DropAbilities", prefix: nameof(AllowDrop));
        Patch(typeof(PlayerCollision), "killPlayer", prefix: nameof(AllowKill));
        Patch(typeof(DetPhysics), "Simulate", prefix: nameof(ScaleBodies), finalizer: nameof(RestoreBodies));
        Installed = true;
    }

    private void Patch(Type type, string method, string? prefix = null, string? postfix = null, string? transpiler = null, string? finalizer = null)
    {
        var original = AccessTools.DeclaredMethod(type, method) ?? throw new MissingMethodException(type.Name, method);
        HarmonyMethod? Hook(string? name) => name == null ? null : new HarmonyMethod(AccessTools.DeclaredMethod(typeof(LocalMatchRules), name));
        harmony.Patch(original, Hook(prefix), Hook(postfix), Hook(transpiler), Hook(finalizer));
    }

    public void Dispose()
    {
        Clear();
        harmony.UnpatchSelf();
        loader?.Dispose();
        loader = null;
        Installed = false;
        if (Instance == this) Instance = null;
    }

    /// <summary>Every round starts the players at the frozen size, movement, jump and mass, and the arena at the frozen pickup rate and sudden death time.</summary>
    private static void StartRound(GameSessionHandler __instance)
    {
        if (Active is not { } rules) return;
        Instance!.round = __instance;
        Instance.nativeWater ??= SceneBounds.WaterHeight;
        var size = (Fix)rules.Size / (Fix)100;
        foreach (var player in PlayerHandler.Get().PlayerList()) player.Scale = size;
        foreach (var slime in Slimes(__instance))
        {
            if (slime?.playerPhysics is not { } physics) continue;
            physics.Speed = physics.Speed * (Fix)rules.Speed / (Fix)100;
            // Movement scales the acceleration with the speed, so top speed takes as long to reach.
            physics.acceleration = physics.acceleration * (Fix)rules.Speed / (Fix)100 * (Fix)rules.Acceleration / (Fix)100;
            physics.braking = physics.braking * (Fix)rules.Braking / (Fix)100;
            physics.airControl = physics.airControl * (Fix)rules.AirControl / (Fix)100;
            physics.jumpStrength = physics.jumpStrength * (Fix)MatchRules.JumpVelocityPermille(rules.Jump) / (Fix)1000;
            // Twice the mass halves the response to every force.
            physics.inverseMass01 = physics.inverseMass01 * (Fix)100 / (Fix)rules.Mass;
        }
        // The arena's spawners drop pickups at the frozen rate; a sudden death time replaces the arena's own.
        foreach (var spawner in UnityEngine.Object.FindObjectsOfType<AbilitySpawner>()) spawner.spawnInterval = spawner.spawnInterval * (Fix)100 / (Fix)rules.PickupRate;
        if (rules.SuddenDeathSeconds > 0) foreach (var timer in UnityEngine.Object.FindObjectsOfType<SuddenDeath>()) timer.startTime = (Fix)rules.SuddenDeathSeconds;
    }

    /// <summary>A match with a win limit ends, back in the lobby, once a player reaches it.</summary>
    private static bool EndMatch()
    {
        if (Active is not { } rules || !rules.WinsReached(PlayerHandler.Get().PlayerList().Select(player => player.GamesWon).DefaultIfEmpty().Max())) return true;
        AbilitySession.Log("match_won wins=" + rules.Wins);
        GameSessionHandler.LeaveGame(false, false);
        return false;
    }

    /// <summary>
    /// The next round's arena comes from the frozen pool. Online only the host draws; clients
    /// take the arena it sends.
    /// </summary>
    private static bool DrawArena(ref byte __result)
    {
        if (Active == null || GameLobby.isOnlineGame && !SteamManager.LocalPlayerIsLobbyOwner || Instance!.NextArena() is not { } next) return true;
        Instance.SetRoundArena(next);
        __result = GameSession.CurrentLevel();
        return false;
    }

    private static IEnumerable<CodeInstruction> ScaleGravity(IEnumerable<CodeInstruction> source)
    {
        var field = AccessTools.DeclaredField(typeof(PlayerPhysics), nameof(PlayerPhysics.gravity_accel));
        var scale = AccessTools.DeclaredMethod(typeof(LocalMatchRules), nameof(Gravity));
        var found = false;
        foreach (var instruction in source)
        {
            yield return instruction;
            if (instruction.opcode != OpCodes.Ldfld || !Equals(instruction.operand, field)) continue;
            found = true;
            yield return new CodeInstruction(OpCodes.Call, scale);
        }
        if (!found) throw new InvalidOperationException("PlayerPhysics.AddGravityFactor reads no gravity_accel.");
    }

    /// <summary>Cooldowns run at the frozen rate, and the Survival water follows the mode clock.</summary>
    private static void Tick(Fix simDeltaTime)
    {
        if (Active is not { } rules || Instance!.round is not { } handler) return;
        foreach (var slime in Slimes(handler))
        {
            if (slime == null || rules.Cooldown == 100 && !rules.Infinite) continue;
            var timers = Timers(slime);
            var delta = GameTime.FixedDeltaTime(slime.playerNumber, simDeltaTime);
            for (var slot = 0; slot < timers.Length; slot++)
                // The game adds the player's delta a tick; this makes it delta * 100 / Cooldown.
                // Infinite abilities are always ready.
                timers[slot] = rules.Infinite ? Fix.Max(timers[slot], (Fix)1000)
                    : Fix.Max(Fix.Zero, timers[slot] + delta * (Fix)(100 - rules.Cooldown) / (Fix)rules.Cooldown);
        }
        if (Instance.FrozenMode?.Mode == GameMode.Survival && Instance.nativeWater is { } water)
            SceneBounds.WaterHeight = Constants.isSpaceLevel ? RaisedSpaceFloor() : water + SurvivalRise;
    }

    private static void LeaveRound()
    {
        Instance?.RestoreWater();
        if (Instance != null) Instance.round = null;
    }

    private void RestoreWater()
    {
        if (nativeWater is { } water) SceneBounds.WaterHeight = water;
        nativeWater = null;
    }

    private static bool AllowDrop() => Active?.Drops != false;

    /// <summary>Without friendly fire a teammate's kill does nothing.</summary>
    private static bool AllowKill(PlayerCollision __instance, int idOfKiller, ref bool __result)
    {
        if (Active is not { FriendlyFire: false } || !__instance.TryGetComponent(out SlimeController slime)) return true;
        var players = PlayerHandler.Get();
        var victim = players.GetPlayer(slime.playerNumber);
        var killer = players.GetPlayer(idOfKiller);
        if (victim == null || killer == null || killer == victim ||
            Settings.Get().GameMode == GameModeSelection.FFA || killer.Team != victim.Team) return true;
        __result = false;
        return false;
    }

    /// <summary>
    /// The bodies' gravity, contact friction and bounce are scaled for one physics step and put
    /// back after it, so no body carries a scaled value outside the step; bounce stays at most one.
    /// </summary>
    private static void ScaleBodies(out List<(PhysicsBodyList List, int Id, PhysicsBody Native)>? __state)
    {
        __state = null;
        if (Active is not { } rules || rules.Gravity == 100 && rules.Friction == 100 && rules.Restitution == 100) return;
        __state = new();
        var world = DetPhysics.Get();
        foreach (PhysicsBodyList list in new PhysicsBodyList[] { world.circles, world.boxes, world.roundedRects })
            for (var index = 0; index < list.Length; index++)
            {
                ref var body = ref list.physicsBodies[index];
                __state.Add((list, list.parents[index].instanceId, body));
                body.staticFriction = body.staticFriction * (Fix)rules.Friction / (Fix)100;
                body.dynamicFriction = body.dynamicFriction * (Fix)rules.Friction / (Fix)100;
                body.bounciness = Fix.Min(Fix.One, body.bounciness * (Fix)rules.Restitution / (Fix)100);
                body.gravityScale = body.gravityScale * (Fix)rules.Gravity / (Fix)100;
            }
    }

    private static void RestoreBodies(List<(PhysicsBodyList List, int Id, PhysicsBody Native)>? __state)
    {
        // Bodies are found again by id, since one may have left the list during the step.
        if (__state != null)
            foreach (var (list, id, native) in __state)
                if (list.ColliderIndex(id) is var index and >= 0)
                {
                    ref var body = ref list.physicsBodies[index];
                    (body.staticFriction, body.dynamicFriction, body.bounciness, body.gravityScale) =
                        (native.staticFriction, native.dynamicFriction, native.bounciness, native.gravityScale);
                }
    }
}
