/*
 * Gates, catalogues and runs custom abilities. AbilityAdmission decides whether local development
 * or an online catalogue may run, and checks that every roster member advertises the local
 * fingerprint. AbilityCatalog registers each definition into the shared content registry and, once
 * frozen, yields an AbilitySnapshot whose hash covers the vanilla names followed by the added
 * abilities in ordinal id order. At runtime AbilityDriver attaches to one native ability host and
 * forwards entry, input and exits to a framework-free AbilityLifecycle. An AbilityDevelopmentRound
 * tracks the drivers, ends all of them once, and then releases its shared objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoplReborn.Core;
using UnityEngine;
using BoplFixedMath;
using System.Globalization;
using Entwined;

namespace BoplReborn.Abilities;

/// Decides when abilities may run and whether a roster's catalogues match.
internal static class AbilityAdmission
{
    /// <summary>
    /// True only for an isolated, offline, non-replay session; for example (true, false, false)
    /// gives true, and any online or replay flag gives false.
    /// </summary>
    internal static bool AllowsLocalDevelopment(bool explicitlyIsolated, bool online, bool replay)
        => explicitlyIsolated && !online && !replay;

    internal static bool AllowsOnlineCatalogue(bool optedIn, bool transportReady, bool online, bool replay)
        => optedIn && transportReady && online && !replay;

    /// <summary>
    /// Protocol version is formatted with the invariant culture, so peers hash the same text
    /// whatever their locale; any differing core field or catalogue hash gives a different
    /// fingerprint.
    /// </summary>
    internal static string Fingerprint(AbilitySnapshot catalog, CompatibilityProfile core) => CanonicalData.Hash(
        "boplreborn.ability-match.v1", core.GameVersion, core.GameBuildHash,
        core.ModVersion, core.ProtocolVersion.ToString(CultureInfo.InvariantCulture),
        core.ContentHash, core.SettingsHash, catalog.Hash);

    /// <summary>
    /// Matches only when the fingerprint is a well-formed hash, there is at least one member, there
    /// are no duplicate ids, and every nonzero member advertises exactly that string under ordinal
    /// comparison.
    /// </summary>
    internal static bool MatchesRoster(string fingerprint,
        IEnumerable<ulong> members, IReadOnlyDictionary<ulong, string?> advertisements)
    {
        // Materialised once so the duplicate check, the count comparison and the per-member check
        // all see the same sequence.
        var ordered = members.ToArray();
        return CanonicalData.IsHash(fingerprint) && ordered.Length > 0 &&
            ordered.Distinct().Count() == ordered.Length &&
            ordered.Length == advertisements.Count &&
            ordered.All(member => member != 0UL &&
                advertisements.TryGetValue(member, out var value) &&
                string.Equals(fingerprint, value, StringComparison.Ordinal));
    }
}

/// One complete ability: identity, mode, cooldown, and presentation.
internal sealed class AbilityDefinition
{
    internal string Id { get; }
    internal int Revision { get; }
    internal ActivationMode Activation { get; }
    internal long CooldownRaw { get; }
    internal string GameplayHash { get; }
    internal string NameEn { get; }
    internal string NameRu { get; }
    internal string DescriptionEn { get; }
    internal string DescriptionRu { get; }
    internal string Icon { get; }
    internal string? Visual { get; }
    internal string? Sound { get; }
    internal bool IsOffensive { get; }

    /// <summary>
    /// Requires a valid key beginning with one of the two prefixes, revision 1 or more, a
    /// non-negative cooldown, a defined activation mode, a well-formed gameplay hash, and non-blank
    /// names, descriptions and icon. Visual and sound may be null.
    /// </summary>
    internal AbilityDefinition(string id, int revision, ActivationMode activation,
        long cooldownRaw, string gameplayHash, string nameEn, string nameRu,
        string descriptionEn, string descriptionRu, string icon, string? visual = null,
        string? sound = null, bool isOffensive = false)
    {
        CanonicalData.ValidateKey(id);
        if (!(id.StartsWith("abilities.", StringComparison.Ordinal) ||
            id.StartsWith("reborn.", StringComparison.Ordinal)) ||
            revision < 1 || cooldownRaw < 0 || !Enum.IsDefined(typeof(ActivationMode), activation) ||
            !CanonicalData.IsHash(gameplayHash))
            throw new ArgumentException("Invalid ability identity, revision, activation, cooldown, or gameplay hash.");
        // Icons, names, and descriptions drive player-facing definitions; required.
        if (new[] { nameEn, nameRu, descriptionEn, descriptionRu, icon }.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("Ability presentation is incomplete.");
        Id = id; Revision = revision; Activation = activation; CooldownRaw = cooldownRaw;
        GameplayHash = gameplayHash; NameEn = nameEn; NameRu = nameRu;
        DescriptionEn = descriptionEn; DescriptionRu = descriptionRu;
        Icon = icon; Visual = visual; Sound = sound; IsOffensive = isOffensive;
    }

    /// <summary>
    /// The payload hash covers activation, cooldown, the offensive flag and the gameplay hash only.
    /// Editing names, descriptions, icon, visual or sound leaves the content hash unchanged.
    /// </summary>
    internal ContentEntry ToContentEntry() => new(Id, ContentKind.Ability, Revision,
        CanonicalData.Hash("boplreborn.ability.v1",
            ((int)Activation).ToString(CultureInfo.InvariantCulture), CooldownRaw.ToString(CultureInfo.InvariantCulture),
            IsOffensive ? "1" : "0", GameplayHash));
}

/// Collects ability definitions in deterministic content order.
internal sealed class AbilityCatalog
{
    private readonly ContentRegistry registry;
    private bool closed;
    /// <summary>
    /// The ordinal sort makes snapshot order independent of registration order.
    /// </summary>
    private readonly SortedDictionary<string, AbilityDefinition> entries = new(StringComparer.Ordinal);
    internal AbilityCatalog(ContentRegistry registry) => this.registry = registry;
    internal void Register(AbilityDefinition ability)
    {
        if (closed) throw new InvalidOperationException("Ability catalog is frozen.");
        // Registers in the shared content registry first, then locally; SortedDictionary.Add
        // throws on a duplicate id.
        registry.Register(ability.ToContentEntry());
        entries.Add(ability.Id, ability);
    }
    /// <summary>
    /// Sets the frozen flag so any later Register throws. Repeated calls each return a new snapshot
    /// of the same entries.
    /// </summary>
    internal AbilitySnapshot Freeze() { closed = true; return new AbilitySnapshot([.. entries.Values]); }
}

internal sealed class AbilitySnapshot
{
    internal IReadOnlyList<AbilityDefinition> Added { get; }
    internal string Hash { get; }
    internal AbilitySnapshot(AbilityDefinition[] added)
    {
        Added = Array.AsReadOnly(added);
        // Hashes the vanilla names first, then id, revision and payload hash for each added
        // ability in order. Changing the vanilla list or any gameplay field of any ability changes
        // the catalogue hash.
        Hash = CanonicalData.Hash("boplreborn.ability-order.v1",
            VanillaNames.Concat(Added.SelectMany(ability => new[] { ability.Id,
                ability.Revision.ToString(CultureInfo.InvariantCulture), ability.ToContentEntry().PayloadHash })));
    }
    internal static IReadOnlyList<string> VanillaNames { get; } = Array.AsReadOnly(new[]
        { "NullAbility","Random","Dash","Grenade","Bow","Engine","Blink gun","Gust","Growth ray","Rock","Missile","Spike","Time stop","Smoke","Platform","Revival","Roll","Shrink ray","Black hole","Invisibility","Meteor","Throw","Push","Tesla coil","Mine","Teleport","Drill","Grappling hook","Beam","Duplicator","Magnet gun" });
}

/// Cancellable activation resources released once with the active ability.
internal sealed class AbilityScope
{
    private readonly List<Action> cleanup = [];
    private bool released;
    /// <summary>
    /// Rejects registrations after release and null callbacks, so every accepted callback runs at
    /// most once.
    /// </summary>
    internal void Own(Action release)
    {
        if (released) throw new InvalidOperationException("Activation scope is closed.");
        cleanup.Add(release ?? throw new ArgumentNullException(nameof(release)));
    }
    /// <summary>
    /// A second call is a no-op. Callbacks run last-registered first, and a failing callback does
    /// not stop the rest; the failures are thrown together afterwards as an AggregateException.
    /// </summary>
    internal void Release()
    {
        if (released) return;
        released = true;
        List<Exception>? failures = null;
        for (var i = cleanup.Count - 1; i >= 0; i--)
            try { cleanup[i](); }
            catch (Exception error) { (failures ??= []).Add(error); }
        cleanup.Clear();
        if (failures != null) throw new AggregateException(failures);
    }
}

/// <summary>
/// Unity component that connects one native ability host to an AbilityLifecycle and reports, rather
/// than rethrows, any exceptions raised by the logic.
/// </summary>
public sealed class AbilityDriver : MonoUpdatable, IAbilityComponent
{
    private AbilityLifecycle<PlayerInfo>? lifecycle;
    private Ability? transformed;
    private InstantAbility? instant;
    private PlayerInfo? owner;
    private Action? leaveNativeForm;
    private Action<Exception>? report;
    private bool wasHeld;
    private AbilityDevelopmentRound? round;

    internal static AbilityDriver Bind(GameObject instance, AbilityDefinition definition,
        IAbilityLogic<PlayerInfo> logic, AbilityDevelopmentRound round, Action<Exception> report,
        Action? leaveNativeForm = null)
    {
        // Requires an active round and an inactive instance without a driver, so Awake and
        // registration run only after setup.
        if (!round.IsActive) throw new InvalidOperationException("An explicitly isolated local development session is required.");
        if (instance == null || instance.activeInHierarchy || instance.GetComponent<AbilityDriver>() != null)
            throw new ArgumentException("Bind exactly once to an inactive instance.", nameof(instance));
        var transformed = instance.GetComponent<Ability>();
        var instant = instance.GetComponent<InstantAbility>();
        // The equality test rejects a host with both components and one with neither. A
        // transformed host must also supply leaveNativeForm.
        if ((transformed == null) == (instant == null) || (transformed != null && leaveNativeForm == null))
            throw new ArgumentException("A single native ability host with an explicit transformed exit is required.", nameof(instance));
        var driver = instance.AddComponent<AbilityDriver>();
        driver.lifecycle = new AbilityLifecycle<PlayerInfo>(definition, logic);
        driver.report = report; driver.round = round;
        driver.transformed = transformed; driver.instant = instant;
        driver.leaveNativeForm = leaveNativeForm;
        // Pushes the definition's raw fixed-point cooldown into the native host.
        var cooldown = Fix.FromRaw(definition.CooldownRaw);
        if (transformed != null) transformed.Cooldown = cooldown;
        if (instant != null)
        {
            instant.SetCoolDown(cooldown);
            // Creates the entry event if it is absent before subscribing; OnDestroy removes the
            // listener.
            instant.funcOnEnter ??= new UnityEngine.Events.UnityEvent();
            instant.funcOnEnter.AddListener(driver.OnEnterAbility);
        }
        // Tracking lets the round's End reach this driver.
        round.Track(driver);
        return driver;
    }

    private void Awake() => Updater.RegisterUpdatable(this);
    public override void Init() { }

    public void OnEnterAbility()
    {
        // Ignores entry once the round is inactive. NativeReady clears any remaining cooldown,
        // because the native host has already admitted the use. wasHeld is set so the press that
        // triggered entry is not counted as a fresh press on the first tick.
        if (lifecycle == null || !CanRun()) return;
        owner = transformed == null ? instant!.playerInfo : transformed.GetPlayerInfo();
        wasHeld = true;
        Guard(() => { lifecycle.NativeReady(); lifecycle.Activate(owner); });
        ReturnIfFinished();
    }

    public override void UpdateSim(Fix step)
    {
        // Runs only in the Active phase, so a Cooling lifecycle is never counted down here; the
        // next native entry returns it to Ready through NativeReady.
        if (lifecycle?.Phase != AbilityPhase.Active) return;
        if (!CanRun()) { End(AbilityEnd.SceneUnloaded); return; }
        var player = PlayerHandler.Get().GetPlayer(owner!.playerId);
        // A missing or dead player ends the ability as OwnerDied, which disposes it with no
        // cooldown.
        if (player == null || !player.IsAlive) { End(AbilityEnd.OwnerDied); return; }
        var held = player.AbilityButtonIsDown(owner.AbilityButtonUsedIndex012);
        // Rising edge: pressed is true only on the first tick the button is held after a tick when
        // it was not.
        var pressed = held && !wasHeld;
        wasHeld = held;
        Fix delta = BoplAbilityPhysics.PlayerStep(owner, step);
        // The step converted by PlayerStep is passed as a raw fixed-point value. Exceptions are
        // reported here; the lifecycle has already marked itself Faulted.
        try { lifecycle.Tick(owner, delta.m_rawValue, held, pressed); }
        catch (Exception error) { report?.Invoke(error); }
        ReturnIfFinished();
    }

    public void ExitAbility(AbilityExitInfo info)
        => End(info.isDead ? AbilityEnd.OwnerDied : AbilityEnd.Released);
    public void OnScaleChanged(Fix scale) { }
    internal void End(AbilityEnd reason) => Guard(() => lifecycle?.Finish(reason));
    /// <summary>
    /// Both destroy paths call End, and Finish on an already disposed lifecycle changes nothing
    /// further.
    /// </summary>
    public override void OnDestroyUpdatable() => End(AbilityEnd.SceneUnloaded);
    private void OnDestroy()
    {
        if (instant != null) instant.funcOnEnter?.RemoveListener(OnEnterAbility);
        End(AbilityEnd.SceneUnloaded);
    }
    private bool CanRun() => round?.IsActive == true;
    /// <summary>
    /// Runs the transformed host's exit whenever the lifecycle is no longer Active (finished,
    /// cooling, ready or faulted). Instant hosts have no exit.
    /// </summary>
    private void ReturnIfFinished()
    {
        var leave = leaveNativeForm;
        if (leave != null && lifecycle?.Phase != AbilityPhase.Active) Guard(leave);
    }
    /// <summary>
    /// Keeps exceptions from escaping into Unity callbacks by sending them to the report delegate.
    /// </summary>
    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception error) { report?.Invoke(error); }
    }

}

/// One explicitly local development match.
internal sealed class AbilityDevelopmentRound : IDisposable
{
    /// <summary>
    /// An online-catalogue round can be constructed, but it is never IsActive, so it cannot track
    /// drivers.
    /// </summary>
    private readonly bool onlineCatalogue;
    private readonly List<AbilityDriver> drivers = [];
    private bool ended;
    internal AbilityScope Objects { get; } = new();
    internal AbilityDevelopmentRound(bool explicitlyIsolated, bool onlineCatalogue = false)
    {
        this.onlineCatalogue = onlineCatalogue;
        // The construction check uses the online flag just stored, so the round must be built
        // while the lobby's online state matches that flag.
        if (!explicitlyIsolated || !CanBuildCatalogue)
            throw new InvalidOperationException("An explicitly isolated development session is required.");
    }
    /// <summary>
    /// Becomes false after End, or if the lobby's online state or replay state stops matching.
    /// </summary>
    internal bool CanBuildCatalogue => !ended && onlineCatalogue == GameLobby.isOnlineGame && !GameLobby.isPlayingAReplay;
    internal bool IsActive => !onlineCatalogue && CanBuildCatalogue;
    internal void Track(AbilityDriver driver)
    {
        if (!IsActive) throw new InvalidOperationException("The local development round is no longer active.");
        drivers.Add(driver);
    }
    internal void End(AbilityEnd reason)
    {
        // Only RoundEnded and SceneUnloaded are accepted; any other reason throws, even after the
        // round has ended.
        if (reason is not (AbilityEnd.RoundEnded or AbilityEnd.SceneUnloaded))
            throw new ArgumentOutOfRangeException(nameof(reason));
        if (ended) return;
        ended = true;
        // Round end and scene teardown each resolve once.
        for (var i = drivers.Count - 1; i >= 0; i--)
            if (drivers[i] != null) drivers[i].End(reason);
        drivers.Clear();
        Objects.Release();
    }
    public void Dispose() => End(AbilityEnd.SceneUnloaded);
}

/// Framework-free construction, activation, scope ownership, and cooldown.
internal sealed class AbilityLifecycle<TContext>
{
    private readonly AbilityDefinition definition;
    private readonly IAbilityLogic<TContext> logic;
    private AbilityScope? scope;
    internal AbilityPhase Phase { get; private set; }
    internal long RemainingRaw { get; private set; }
    /// <summary>
    /// Starts in the default phase with no cooldown remaining.
    /// </summary>
    internal AbilityLifecycle(AbilityDefinition definition, IAbilityLogic<TContext> logic)
    { this.definition = definition; this.logic = logic; }

    /// <summary>
    /// Returns false if not Ready or if the logic declines. Returns true once activation starts,
    /// even if the logic finishes at once; in that case the ability goes straight to cooldown. On
    /// an exception, Fail marks it Faulted and cleans up before the rethrow.
    /// </summary>
    internal bool Activate(TContext context)
    {
        if (Phase != AbilityPhase.Ready) return false;
        try
        {
            if (!logic.CanActivate(context)) return false;
            scope = new AbilityScope();
            Phase = AbilityPhase.Active;
            if (!logic.Activate(context, scope)) Finish(AbilityEnd.Completed);
            return true;
        }
        catch (Exception error) { Fail(error); throw; }
    }

    internal void Tick(TContext context, long deltaRaw, bool held, bool pressed)
    {
        // Negative steps are rejected. While Cooling, the step is clamped so the remainder never
        // goes below zero. For example, 30 remaining with a step of 10 leaves 20, and a step of 50
        // leaves 0 and returns to Ready.
        if (deltaRaw < 0) throw new ArgumentOutOfRangeException(nameof(deltaRaw));
        if (Phase == AbilityPhase.Cooling)
        {
            RemainingRaw -= Math.Min(deltaRaw, RemainingRaw);
            if (RemainingRaw == 0) Phase = AbilityPhase.Ready;
            return;
        }
        if (Phase != AbilityPhase.Active) return;
        try
        {
            // Releasing a Hold ability ends it as Released. A Recast press whose Recast returns
            // false completes it. Otherwise, including a successful recast, Step runs on the same
            // tick, and a false result completes it.
            if (definition.Activation == ActivationMode.Hold && !held) Finish(AbilityEnd.Released);
            else if (definition.Activation == ActivationMode.Recast && pressed && !logic.Recast(context))
                Finish(AbilityEnd.Completed);
            else if (!logic.Step(context, deltaRaw)) Finish(AbilityEnd.Completed);
        }
        catch (Exception error) { Fail(error); throw; }
    }

    /// <summary>
    /// Only a Cooling lifecycle is affected; Active, Faulted and Disposed phases stay as they are.
    /// </summary>
    internal void NativeReady()
    {
        if (Phase != AbilityPhase.Cooling) return;
        RemainingRaw = 0;
        Phase = AbilityPhase.Ready;
    }

    internal void Finish(AbilityEnd reason)
    {
        // OwnerDied, SceneUnloaded and RoundEnded dispose the ability with no cooldown. Released,
        // Completed and Fault apply the cooldown, or return straight to Ready when the cooldown is
        // zero. The phase is set before cleanup runs, and becomes Faulted if cleanup throws. A
        // non-terminal reason outside Active does nothing.
        var terminal = reason is AbilityEnd.OwnerDied or AbilityEnd.SceneUnloaded or AbilityEnd.RoundEnded;
        if (Phase == AbilityPhase.Active)
        {
            RemainingRaw = terminal ? 0 : definition.CooldownRaw;
            Phase = terminal ? AbilityPhase.Disposed : RemainingRaw == 0 ? AbilityPhase.Ready : AbilityPhase.Cooling;
            try { Release(reason); }
            catch { Phase = AbilityPhase.Faulted; throw; }
        }
        else if (terminal) { RemainingRaw = 0; Phase = AbilityPhase.Disposed; }
    }
    private void Release(AbilityEnd reason)
    {
        // The scope field is cleared before logic.End runs, so a re-entrant Finish cannot release
        // it twice. The scope is still released if End throws.
        var owned = scope;
        scope = null;
        try { logic.End(reason); }
        finally { owned?.Release(); }
    }
    private void Fail(Exception primary)
    {
        // Faulted has no cooldown. If cleanup also fails, both the original and the cleanup
        // exception are thrown together.
        RemainingRaw = 0; Phase = AbilityPhase.Faulted;
        if (scope == null) return;
        try { Release(AbilityEnd.Fault); }
        catch (Exception cleanup) { throw new AggregateException(primary, cleanup); }
    }
}
