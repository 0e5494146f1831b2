/*
 * Draws tethers between fixed-point transforms, runs the projectile bodies of several combat
 * kinds, and drives a conveyor strip attached to a platform. PinballActor.Template builds an
 * inactive prefab per kind, Launch clones and arms it, OnCollide gathers contact data, and
 * UpdateSim uses it on the next simulation tick through a routine chosen by kind until Retire and
 * Detach unregister and destroy the body. PlatformConveyor keeps its anchor, direction and normal
 * in the platform shape's unrotated frame, so its geometry follows the platform's rotation and
 * scale. Contact collects hits, Step pushes the bodies it collected and then clears them, and
 * Dispose removes the marker. Both Sample methods feed state into a checksum in a fixed order,
 * using sorted collections so iteration order is stable.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplReborn.Abilities
{
public sealed class SpringVisual : MonoBehaviour
{
    /// <summary>
    /// Twelve points give eleven segments: the two ends sit on the transforms and the ten interior
    /// points alternate sides to draw the zigzag.
    /// </summary>
    private readonly Vector3[] points = new Vector3[12];
    private FixTransform first;
    private FixTransform second;
    private LineRenderer line;
    private Material material;
    private bool straight;
    private float flash;
    private SpriteRenderer flow;
    private float flowPhase;

    /// <summary>
    /// Returns null when the sprite shader is missing, so callers must handle that. The object has
    /// no parent and removes itself in LateUpdate once either endpoint is gone; its material is per
    /// instance and freed in OnDestroy.
    /// </summary>
    internal static SpringVisual Create(FixTransform first, FixTransform second, bool straight,
        Sprite flowArt = null)
    {
        var shader = Shader.Find("Sprites/Default");
        if (shader == null) return null;
        var owner = new GameObject("Reborn spring coil");
        var visual = owner.AddComponent<SpringVisual>();
        visual.straight = straight;
        visual.first = first;
        visual.second = second;
        visual.material = new Material(shader);
        visual.line = owner.AddComponent<LineRenderer>();
        visual.line.sharedMaterial = visual.material;
        visual.line.positionCount = visual.points.Length;
        visual.line.startWidth = visual.line.endWidth = 0.13f;
        visual.line.startColor = new Color(0.99f, 0.77f, 0.32f);
        visual.line.endColor = new Color(0.85f, 0.4f, 0.22f);
        visual.line.sortingOrder = 5;
        // A missing settings object counts as trails enabled.
        if (flowArt != null && (AbilitySession.PresentationSettings?.DecorativeTrails.Value ?? true))
        {
            var motif = new GameObject("Siphon transfer");
            motif.transform.SetParent(owner.transform, false);
            visual.flow = motif.AddComponent<SpriteRenderer>();
            visual.flow.sprite = flowArt;
            visual.flow.sortingOrder = visual.line.sortingOrder + 1;
        }
        return visual;
    }

    /// <summary>
    /// Only straight tethers show the flash, because only that branch uses it for width: at 0.18
    /// the width is 0.09 + 0.144 = 0.234, and it shrinks back to 0.09 over 0.18 seconds.
    /// </summary>
    internal void Pulse() { flash = 0.18f; }

    private void LateUpdate()
    {
        if (first == null || second == null || first.IsDestroyed || second.IsDestroyed)
        {
            Destroy(gameObject);
            return;
        }
        if (line == null) return;
        Vector3 a = (Vector3)first.position, b = (Vector3)second.position, delta = b - a;
        flash = Mathf.Max(0, flash - Time.deltaTime);
        // Straight mode rewrites the colours and width every frame, so the colours set in Create
        // only last for the coiled form.
        if (straight)
        {
            line.startColor = new Color(0.95f, 0.62f, 0.23f);
            line.endColor = new Color(0.47f, 0.82f, 0.9f);
            line.startWidth = line.endWidth = 0.09f + flash * 0.8f;
        }
        // The zigzag amplitude grows with length up to 0.28: a span of 2 gives 2/14 ≈ 0.143, and
        // any span of 3.92 or more gives the cap.
        Vector3 normal = straight ? Vector3.zero
            : new Vector3(-delta.y, delta.x).normalized * Mathf.Min(0.28f, delta.magnitude / 14f);
        for (int i = 0; i < points.Length; i++)
        {
            Vector3 wave = i == 0 || i == points.Length - 1 ? Vector3.zero
                : normal * ((i & 1) == 0 ? 1 : -1);
            // Points are spaced at i/11 of the span, so index 11 lands exactly on the second
            // endpoint.
            points[i] = Vector3.Lerp(a, b, i / (float)(points.Length - 1)) + wave;
        }
        line.SetPositions(points);

        // A distinct flow makes energy transfer readable without changing the durable spring geometry.
        if (flow != null)
        {
            // The phase wraps from 1 back to 0, so one trip takes about 1/1.4 ≈ 0.71 seconds.
            flowPhase = Mathf.Repeat(flowPhase + Time.deltaTime * 1.4f, 1);
            float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
            flow.transform.SetPositionAndRotation(Vector3.Lerp(a, b, flowPhase),
                Quaternion.Euler(0, 0, angle));
            // The sprite is fully opaque between phases 1/7 and 6/7 and fades at both ends; at
            // phase 0.05 the alpha is 0.35.
            float alpha = Mathf.Min(1, Mathf.Min(flowPhase, 1 - flowPhase) * 7);
            flow.color = new Color(1f, 1f, 1f, alpha);
        }
    }

    private void OnDestroy()
    {
        if (material != null) Destroy(material);
    }
}

/// <summary>
/// One component serves every combat kind; the kind picks the step routine in UpdateSim and decides
/// which fields are used.
/// </summary>
public sealed class PinballActor : MonoUpdatable, ICollisionCallback
{
    /// <summary>
    /// Keyed by player number so iteration is ordered and a player can be queued only once per
    /// tick.
    /// </summary>
    private readonly SortedDictionary<int, SlimeController> targets = new SortedDictionary<int, SlimeController>();
    /// <summary>
    /// Player numbers already passed to ApplyStatus with the diagnostic flag, so each target gets
    /// that flag only once per projectile.
    /// </summary>
    private readonly HashSet<int> reportedTargets = new HashSet<int>();
    /// <summary>
    /// First normal reported per collider hierarchy number during a tick; the ricochet step clears
    /// it.
    /// </summary>
    private readonly SortedDictionary<int, Vec2> normals = new SortedDictionary<int, Vec2>();

    [SerializeField] private CombatKind kind;
    [SerializeField] private Sprite icon;
    [SerializeField] private Sprite statusIcon;
    [SerializeField] private Sprite impactArt;
    [SerializeField] private AudioClip bounce;
    [SerializeField] private AudioClip statusEnd;
    private DPhysicsCircle circle;
    private int owner;
    private Fix remaining;
    private Fix age;
    /// <summary>
    /// Set to 1 by any non-player boomerang contact and never reset, so the return phase begins and
    /// stays on.
    /// </summary>
    private int terrainContacts;
    private Fix maxSpeed;
    private CombatBalance statusBalance;
    private bool hitTerrain;
    /// <summary>
    /// Position at the previous saw step; the segment from here to the current position is the
    /// sweep used for cutting.
    /// </summary>
    private Vec2 sawLastPosition;
    /// <summary>
    /// Only ordinary ricochet shots get a tracker; boomerang, saw and status kinds leave it null.
    /// </summary>
    private RicochetContacts contacts;
    private bool listening, loggedInit, retired;
    /// <summary>
    /// Velocity at the end of the previous tick, used as the pre-collision velocity when mirroring.
    /// </summary>
    private Vec2 incoming;
    private bool Saw => kind == CombatKind.Sawblade;
    private bool boomerang => kind == CombatKind.Boomerang;
    internal bool Nonlethal => CombatBalance.IsStatusShot(kind);

    /// <summary>
    /// The body stays inactive, so the added PinballActor's Awake does not run and the template
    /// itself is never registered; the scope destroys it and its trail material. Throws when the
    /// Projectile layer does not exist.
    /// </summary>
    internal static GameObject Template(Sprite sprite, AudioClip cue, AbilityScope scope, CombatKind kind,
        Sprite mark, Sprite impact, AudioClip end)
    {
        int layer = LayerMask.NameToLayer("Projectile");
        if (layer < 0) throw new InvalidOperationException("Native Projectile layer is missing.");
        var body = new GameObject(CombatBalance.Id(kind) + ".body");
        body.SetActive(false);
        DontDestroyOnLoad(body);
        scope.Own(() => Destroy(body));
        body.layer = layer;
        body.AddComponent<FixTransform>();
        var rigidbody = body.AddComponent<BoplBody>();
        // Full bounciness and no gravity make the native body keep its speed; the step routines
        // then cap it.
        rigidbody.bounciness = Fix.One;
        rigidbody.gravityScale = Fix.Zero;
        body.AddComponent<DPhysicsCircle>().radius = CombatCatalog.Fixed(kind == CombatKind.Sawblade ? 480 : 420);
        var projectile = body.AddComponent<Projectile>();
        projectile.IgnitesExplosives = false;
        projectile.canHurtOwner = false;
        var renderer = body.AddComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        var shader = Shader.Find("Sprites/Default");
        if (shader != null)
        {
            var material = new Material(shader);
            scope.Own(() => Destroy(material));
            var trail = body.AddComponent<TrailRenderer>();
            trail.sharedMaterial = material;
            trail.time = kind == CombatKind.Sawblade ? 0.07f : 0.115f;
            trail.startWidth = 0.3f;
            trail.endWidth = 0.025f;
            // A translucent echo keeps the profile readable while letting the body share the native palette.
            trail.startColor = kind switch
            {
                CombatKind.Boomerang => new Color(1f, 0.66f, 0.27f, 0.78f),
                CombatKind.Sawblade => new Color(0.82f, 0.9f, 0.95f, 0.64f),
                CombatKind.Ink => new Color(0.44f, 0.33f, 1f, 0.72f),
                CombatKind.Seal => new Color(1f, 0.41f, 0.5f, 0.72f),
                CombatKind.Bolas => new Color(0.91f, 0.76f, 0.4f, 0.62f),
                _ => new Color(0.95f, 0.32f, 0.5f, 0.8f)
            };
            // The tail uses the same hue at zero alpha, so the trail fades out instead of ending
            // abruptly.
            var fadedTail = trail.startColor;
            fadedTail.a = 0;
            trail.endColor = fadedTail;
            trail.minVertexDistance = 0.14f;
            // One sorting step below the sprite keeps the trail behind the body.
            trail.sortingOrder = renderer.sortingOrder - 1;
        }
        // These serialized fields carry over to clones; owner, timers and speeds are not
        // serialized and are set per launch.
        var pinball = body.AddComponent<PinballActor>();
        pinball.kind = kind; pinball.statusIcon = mark; pinball.impactArt = impact; pinball.statusEnd = end;
        pinball.icon = sprite;
        pinball.bounce = cue;
        return body;
    }

    /// <summary>
    /// Any exception destroys the new instance and rethrows, so no half-configured body is left
    /// behind. Status shots use a fixed lifetime of 2 and speed 18. Other kinds clamp strength into
    /// zero..Limit, so strength 30 with limit 20 gives 20. Aim is multiplied as given, so its
    /// length also scales speed.
    /// </summary>
    internal static void Launch(GameObject template, Vec2 origin, Vec2 aim, int player, CombatBalance balance)
    {
        var instance = FixTransform.InstantiateFixed(template, origin, Fix.Zero);
        try
        {
            var actor = instance.GetComponent<PinballActor>();
            actor.owner = player;
            actor.statusBalance = balance;
            actor.remaining = actor.Nonlethal ? (Fix)2 : CombatCatalog.Fixed(balance.Duration);
            actor.sawLastPosition = origin;
            if (!actor.boomerang && !actor.Nonlethal && !actor.Saw) actor.contacts = new RicochetContacts(balance.Contacts);
            actor.maxSpeed = actor.Nonlethal ? (Fix)18 : CombatCatalog.Fixed(balance.Limit);
            var projectile = instance.GetComponent<Projectile>();
            projectile.SetPlayerId(player);
            actor.incoming = aim * (actor.Nonlethal ? actor.maxSpeed
                : CombatAbility.Clamp(CombatCatalog.Fixed(balance.Strength), Fix.Zero, actor.maxSpeed));
            var rigidbody = instance.GetComponent<BoplBody>();
            rigidbody.StartVelocity = actor.incoming;
            // StartVelocity covers a body that has not yet initialized; one that already has takes
            // the velocity directly.
            if (rigidbody.HasBeenInitialized) rigidbody.velocity = actor.incoming;
            // Activation runs Awake, which registers the actor for simulation updates.
            instance.SetActive(true);
            if (instance.TryGetComponent(out TrailRenderer trail))
            {
                trail.Clear();
                // Clearing first discards any points recorded before the body reached its launch
                // position.
                trail.enabled = AbilitySession.PresentationSettings?.DecorativeTrails.Value ?? true;
            }
            AbilitySession.TrackBall(actor);
        }
        catch
        {
            BoplAbilityPhysics.Destroy(instance);
            throw;
        }
    }

    private void Awake()
    {
        circle = GetComponent<DPhysicsCircle>();
        Updater.RegisterUpdatable(this);
    }

    /// <summary>
    /// The listening flag makes registration happen once even if Init runs again.
    /// </summary>
    public override void Init()
    {
        if (!listening && circle != null)
        {
            circle.RegisterCollisionCallback(this);
            listening = true;
        }
    }

    public void OnCollide(CollisionInformation hit)
    {
        // Retired actors, colliders without a transform and hierarchy number 0 are ignored.
        var tracker = hit.colliderPP.fixTrans; if (retired || tracker == null || hit.colliderPP.hierarchyNumber == 0) return;
        if (Nonlethal)
        {
            if (tracker.GetComponentInParent<SlimeController>() is SlimeController contact) QueueStatusTarget(contact);
            else if (tracker.GetComponentInParent<StickyRoundedRectangle>() != null) hitTerrain = true;
            return;
        }
        // Lethal kinds do not react to player bodies here.
        if (tracker.GetComponentInParent<PlayerBody>() != null) return;
        if (Saw)
        {
            // Physical cutters own the body until terrain or their timer. They do not need the whole-hit tether rule.
            if (tracker.GetComponentInParent<StickyRoundedRectangle>() != null) hitTerrain = true;
            return;
        }
        if (boomerang)
        {
            // Corner-only rounded colliders can briefly report no contact while still overlapping a side.
            terrainContacts = 1;
            return;
        }
        int id = hit.colliderPP.hierarchyNumber;
        // Only the first normal per collider in a tick is kept, so repeated reports of one surface
        // cannot change the bounce.
        contacts?.Record(id);
        if (!normals.ContainsKey(id)) normals.Add(id, hit.normal);
    }

    internal void QueueStatusTarget(SlimeController target)
    {
        // Skips destroyed players, ability-less clones, the owner and players already queued.
        if (retired || target.IsDestroyed || target.isAbilitylessClone || target.playerNumber == owner
            || targets.ContainsKey(target.playerNumber)) return;
        targets.Add(target.playerNumber, target);
    }

    public override void UpdateSim(Fix step)
    {
        // Casting being disabled or the owner not being alive ends the shot; time stop or an
        // uninitialized circle only pauses it.
        if (retired || !(AbilitySession.CanCast && PlayerHandler.Get()?.GetPlayer(owner)?.IsAlive == true))
        { Retire("owner_or_round_ended"); return; }
        if (GameTime.IsTimeStoppedFor(owner) || circle == null || !circle.initHasBeenCalled) return;
        if (!loggedInit)
        {
            loggedInit = true;
            if (AbilitySession.CombatDiagnostics)
                AbilitySession.AbilityEvent(kind, owner, "BODY_CREATED",
                    $"hierarchy={HierarchyNumber} speed={Vec2.Magnitude(circle.velocity).m_rawValue} listener={listening}");
        }
        if (Nonlethal) { StepStatusShot(step); return; }
        if (boomerang) { StepBoomerang(step); return; }
        if (Saw) { StepSaw(step); return; }
        // A ricochet-kind actor without a tracker is retired at once.
        if (contacts == null) { Retire(); return; }
        if (contacts.Remaining > 0)
        {
            // Rounded native blocks can report the same flat top over several ticks. Only the first newly
            // entered contact may mirror, so one bounce cannot consume several
            // charges or alternate its response while waiting.
            foreach (var contact in normals)
            {
                if (contacts.WasTouching(contact.Key)) continue;
                Vec2 normal = Vec2.NormalizedSafe(contact.Value);
                // outgoing is the incoming velocity's component along the normal; separation is
                // the same for the current velocity.
                Fix outgoing = Vec2.Dot(incoming, normal);
                Fix separation = Vec2.Dot(circle.velocity, normal);
                // A sustained overlap can briefly let native integration move past the wall without entering
                // its newly-contacted set. A still-inward flow is still the same hit, so bounce at most once.
                if (outgoing == Fix.Zero || separation != Fix.Zero
                    && (separation < Fix.Zero) != (outgoing < Fix.Zero)) break;
                // Mirrors incoming across the surface: incoming (3, -4) against normal (0, 1)
                // gives outgoing -4 and a result of (3, 4). The break after it means at most one
                // reflection per tick, taken from the lowest new hierarchy number.
                circle.velocity = incoming - normal * ((Fix)2 * outgoing);
                break;
            }
        }
        // Cleared before Step so the next tick sees only normals reported after this one.
        normals.Clear();
        int bounced = contacts.Step();
        if (bounced > 0)
        {
            if (icon != null) CombatArt.Cue(icon, bounce, circle.position, 0.85f);
            AbilitySession.AbilityEvent(kind, owner, "COLLISION",
                $"new_contacts={bounced} remaining={contacts.Remaining}");
        }
        // Speed is capped after the bounce so a reflection cannot exceed the limit.
        if (Vec2.Magnitude(circle.velocity) > maxSpeed) circle.velocity = Vec2.NormalizedSafe(circle.velocity) * maxSpeed;
        incoming = circle.velocity;
        remaining -= GameTime.FixedDeltaTime(owner, step);
        // When several end conditions hold, the reason favours elapsed, then ricochets spent, then
        // out of bounds.
        if (remaining <= Fix.Zero || contacts.Remaining == 0 || !SceneBounds.IsInSceneBounds(circle.position))
        { Retire(remaining <= Fix.Zero ? "elapsed" : contacts.Remaining == 0 ? "ricochets_spent" : "out_of_bounds"); }
    }

    /// <summary>
    /// Retires on the first queued target that ApplyStatus accepts; rejected targets are skipped
    /// and the queue is emptied, so each player must collide again to be retried.
    /// </summary>
    private void StepStatusShot(Fix step)
    {
        if (circle == null) return;
        foreach (var target in targets.Values)
        {
            if (target == null) continue;
            bool reportStale = AbilitySession.CombatDiagnostics && reportedTargets.Add(target.playerNumber);
            if (!AbilitySession.ApplyStatus(kind, owner, target, statusBalance, statusIcon, statusEnd, reportStale)) continue;
            AbilitySession.AbilityEvent(kind, owner, "COLLISION",
                $"target={target.playerNumber}");
            var hitPosition = target.GetPos();
            if (impactArt != null)
                CombatArt.StatusCue(impactArt, bounce, hitPosition, target.GetPlayerSprite(),
                    kind == CombatKind.Ink ? 1.9f : 1.45f, 0.4f);
            else if (bounce != null) CombatArt.PlaySound(bounce, hitPosition, 0.4f);
            Retire("status_applied");
            return;
        }
        targets.Clear();
        remaining -= GameTime.FixedDeltaTime(owner, step) * AbilitySession.ObjectTimerScale(circle.position);
        // A terrain hit takes priority over elapsed time and leaving the scene when naming the
        // reason.
        if (remaining <= Fix.Zero || hitTerrain || !SceneBounds.IsInSceneBounds(circle.position))
        {
            if (hitTerrain && impactArt != null) CombatArt.Cue(impactArt, bounce, circle.position, 0.8f);
            Retire(hitTerrain ? "terrain" : remaining <= Fix.Zero ? "elapsed" : "out_of_bounds");
        }
    }

    /// <summary>
    /// The boomerang flies out until its unscaled age reaches the threshold or it touches
    /// something, then steers toward the owner. Age advances with plain elapsed time while
    /// remaining uses the object timer scale, so the two can diverge.
    /// </summary>
    private void StepBoomerang(Fix step)
    {
        var owningPlayer = PlayerHandler.Get()?.GetPlayer(owner); if (owningPlayer == null || circle == null) { Retire(); return; }
        Fix elapsed = GameTime.FixedDeltaTime(owner, step); if (elapsed <= Fix.Zero) return; age += elapsed;
        remaining -= elapsed * AbilitySession.ObjectTimerScale(circle.position); circle.angularVelocity = (Fix)12;
        if (age >= CombatCatalog.Fixed(650) || terrainContacts != 0)
        {
            Vec2 delta = owningPlayer.Position - circle.position;
            // Caught when within one unit of the owner (squared distance at most 1).
            if (Vec2.SqrMagnitude(delta) <= (Fix)1)
            {
                if (icon != null) CombatArt.Cue(icon, bounce, circle.position, 0.85f);
                Retire("caught_by_owner"); return;
            }
            // Steers toward full speed at the owner, changing velocity by at most 60 × elapsed per
            // tick. Wanting (10, 0) while moving at (0, 10), with elapsed 0.1, the correction is
            // about 14.1 long but capped at 6, adding about (4.24, -4.24).
            Vec2 correction = Vec2.NormalizedSafe(delta) * maxSpeed - circle.velocity;
            circle.velocity += Vec2.NormalizedSafe(correction) * CombatAbility.Clamp(
                Vec2.Magnitude(correction), Fix.Zero, (Fix)60 * elapsed);
        }
        if (Vec2.SqrMagnitude(circle.velocity) > maxSpeed * maxSpeed)
            circle.velocity = Vec2.NormalizedSafe(circle.velocity) * maxSpeed;
        if (remaining <= Fix.Zero || !SceneBounds.IsInSceneBounds(circle.position))
            Retire(remaining <= Fix.Zero ? "elapsed" : "out_of_bounds");
    }

    /// <summary>
    /// Cuts ropes and springs crossed by the sweep from the previous to the current position with
    /// the circle's radius, then retires on terrain or timeout. The last position updates every
    /// non-paused step, so segments never overlap.
    /// </summary>
    private void StepSaw(Fix step)
    {
        if (circle == null) return;
        Fix elapsed = GameTime.FixedDeltaTime(owner, step); if (elapsed <= Fix.Zero) return;
        Vec2 position = circle.position;
        int cut = SawbladeCut.CutRopes(sawLastPosition, position, circle.radius)
            + AbilitySession.CutSprings(sawLastPosition, position, circle.radius); sawLastPosition = position;
        // The cue and log fire once per step with any cut or terrain contact; the terrain case
        // then retires below.
        if (cut > 0 || hitTerrain)
        {
            if (icon != null) CombatArt.Cue(icon, bounce, position, 0.85f);
            AbilitySession.AbilityEvent(kind, owner, "COLLISION",
                $"tethers={cut} terrain={hitTerrain}");
        }
        circle.angularVelocity = (Fix)18;
        if (Vec2.SqrMagnitude(circle.velocity) > maxSpeed * maxSpeed)
            circle.velocity = Vec2.NormalizedSafe(circle.velocity) * maxSpeed;
        remaining -= elapsed * AbilitySession.ObjectTimerScale(position);
        if (hitTerrain || remaining <= Fix.Zero || !SceneBounds.IsInSceneBounds(position))
            Retire(hitTerrain ? "terrain" : remaining <= Fix.Zero ? "elapsed" : "out_of_bounds");
    }

    /// <summary>
    /// Detach sets the retired flag before destruction, so OnDestroy's second Detach call and any
    /// later Retire return immediately.
    /// </summary>
    internal void Retire(string reason = "round_cleanup")
    {
        if (retired) return;
        AbilitySession.AbilityEvent(kind, owner, "EFFECT_ENDED",
            $"reason={reason} hierarchy={HierarchyNumber}");
        Detach();
        BoplAbilityPhysics.Destroy(gameObject);
    }

    private void Detach()
    {
        // The flag is set first so calls reached again during cleanup return at once.
        if (retired) return; retired = true;
        AbilitySession.UntrackBall(this);
        if (listening && circle != null && !circle.IsDestroyed) circle.UnRegisterCollisionCallback(this);
        // CLEANUP is only logged when the body reached its first simulated step.
        if (loggedInit) AbilitySession.AbilityEvent(kind, owner, "CLEANUP", $"hierarchy={HierarchyNumber}");
    }

    /// <summary>
    /// Both destroy callbacks lead into Detach, so unregistering happens however the body is
    /// removed.
    /// </summary>
    public override void OnDestroyUpdatable() { Detach(); }
    private void OnDestroy() { Detach(); }

    /// <summary>
    /// The order of Add calls defines the checksum, so any field change must be mirrored on every
    /// peer. -1 marks a missing tracker and ends the sample there.
    /// </summary>
    internal void Sample(ref BoplReborn.Core.SimulationChecksum sum)
    {
        sum.Add(HierarchyNumber);
        sum.Add(owner); sum.Add(remaining.m_rawValue); sum.Add(maxSpeed.m_rawValue);
        sum.Add(sawLastPosition.x.m_rawValue); sum.Add(sawLastPosition.y.m_rawValue);
        sum.Add(age.m_rawValue); sum.Add(terrainContacts); sum.Add((int)kind); sum.Add(hitTerrain ? 1 : 0);
        sum.Add(targets.Count);
        foreach (int index in targets.Keys) sum.Add(index);
        sum.Add(incoming.x.m_rawValue); sum.Add(incoming.y.m_rawValue);
        sum.Add(normals.Count);
        foreach (var contact in normals) { sum.Add(contact.Key); sum.Add(contact.Value.x.m_rawValue); sum.Add(contact.Value.y.m_rawValue); }
        sum.Add(contacts?.Remaining ?? -1);
        if (contacts == null) return;
        sum.Add(contacts.PendingCount);
        foreach (int id in contacts.Pending) sum.Add(id);
        sum.Add(contacts.PreviousCount);
        foreach (int id in contacts.Previous) sum.Add(id);
    }
}

/// <summary>
/// Each simulation tick runs Contact for each hit, then Step, which returns false when the strip
/// should be removed; Dispose then deletes the marker.
/// </summary>
internal sealed class PlatformConveyor : IDisposable
{
    private readonly Vec2 anchor, direction, normal;
    private readonly FixTransform platformTransform;
    /// <summary>
    /// Platform scale at placement; SurfaceScale divides by it, so the strip starts at 1 and
    /// shrinks with its platform.
    /// </summary>
    private readonly Fix placementScale;
    private readonly Fix speed;
    private readonly Fix halfWidth;
    private readonly float visibleScaleX;
    private readonly SortedDictionary<int, CollisionInformation> contacts = new SortedDictionary<int, CollisionInformation>();
    private readonly GameObject marker;
    private Fix remaining;
    internal int Owner { get; }
    internal StickyRoundedRectangle Platform { get; }
    internal DPhysicsRoundedRect Shape { get; }

    internal PlatformConveyor(int owner, StickyRoundedRectangle platform, DPhysicsRoundedRect shape,
        Vec2 location, Vec2 aim, CombatBalance balance, Sprite sprite)
    {
        Owner = owner; Platform = platform; Shape = shape;
        Vec2 ambientNormal = platform.currentNormal(location);
        // Rotating the normal by -i gives the tangent: an upward normal (0, 1) becomes (1, 0),
        // pointing right.
        Vec2 forward = Vec2.MulByNegI(ambientNormal);
        // The cast preview and simulation both use the aim sign; right is the default when it is exactly zero.
        if (Vec2.Dot(forward, aim) < Fix.Zero) forward = -forward;
        // Multiplying by the vector built from the negated rotation maps world offsets into the
        // shape's unrotated frame; the World properties apply the current rotation to map them
        // back.
        Vec2 localRotation = new Vec2(-shape.rotation);
        anchor = Vec2.ComplexMul(location - shape.position, localRotation);
        direction = Vec2.ComplexMul(forward, localRotation);
        normal = Vec2.ComplexMul(ambientNormal, localRotation);
        platformTransform = platform.GetComponent<FixTransform>();
        placementScale = platformTransform.Scale;
        speed = CombatCatalog.Fixed(balance.Strength);
        halfWidth = CombatCatalog.Fixed(balance.Limit);
        remaining = CombatCatalog.Fixed(balance.Duration);
        marker = new GameObject("Reborn conveyor");
        var renderer = marker.AddComponent<SpriteRenderer>();
        renderer.sprite = sprite; renderer.sortingOrder = 3;
        // Native scale separates backing width from drum thickness. A wide seven-piece backing therefore
        // keeps a longer-than-thick stripe instead of inflating both dimensions with the base width.
        visibleScaleX = (float)(halfWidth * (Fix)2) / (sprite.bounds.size.x * 0.94f);
        Render();
    }

    /// <summary>
    /// A platform scaled to half its placement size gives 0.5, halving both the anchor offset and
    /// the covered half width.
    /// </summary>
    private Fix SurfaceScale => platformTransform.Scale / placementScale;

    private Vec2 WorldDirection => Vec2.ComplexMul(direction, new Vec2(Shape.rotation));
    private Vec2 WorldNormal => Vec2.ComplexMul(normal, new Vec2(Shape.rotation));
    private Vec2 Center => Shape.position + Vec2.ComplexMul(anchor * SurfaceScale, new Vec2(Shape.rotation));
    /// <summary>
    /// The strip also stops working once its owner is no longer alive.
    /// </summary>
    private bool Alive => Platform != null && !Platform.IsDestroyed && Shape != null && !Shape.IsDestroyed
        && PlayerHandler.Get()?.GetPlayer(Owner)?.IsAlive == true;

    /// <summary>
    /// The surface normal at the point must closely match the strip's normal, and the point's
    /// distance along the strip from its centre must be within the scaled half width.
    /// </summary>
    private bool Covers(Vec2 position, Vec2 outward)
    {
        Vec2 local = position - Center;
        return Vec2.Dot(outward, WorldNormal) > CombatCatalog.Fixed(700)
            && Fix.Abs(Vec2.Dot(local, WorldDirection)) <= halfWidth * SurfaceScale;
    }

    /// <summary>
    /// Facing along the strip yields +speed, facing against it yields -speed, and off the strip it
    /// yields zero.
    /// </summary>
    internal Fix GroundSpeed(PlayerBody player)
    {
        if (!Alive) return Fix.Zero;
        Vec2 ambientNormal = Platform.currentNormal(player);
        if (!Covers(player.position, ambientNormal)) return Fix.Zero;
        // Native movement samples both the strip and the rounded box below it. Only the strip provides
        // this variant's direction; the full body and arc still supply floor, wall and ceiling handling.
        return Vec2.Dot(Platform.forwardsDirection(player), WorldDirection) * speed;
    }

    internal void Contact(CollisionInformation hit)
    {
        // Only circles and boxes are pushed, and only the first hit per collider in a tick is
        // kept.
        if (!Alive || hit.colliderPP.monobehaviourCollider is not (DPhysicsCircle or DPhysicsBox)) return;
        if (!contacts.ContainsKey(hit.colliderPP.hierarchyNumber) && Covers(hit.contactPoint, Platform.currentNormal(hit.contactPoint)))
            contacts.Add(hit.colliderPP.hierarchyNumber, hit);
    }

    internal bool Step(Fix step)
    {
        if (!Alive) return false;
        Fix dt = GameTime.FixedDeltaTime(Owner, step); remaining -= dt;
        // Returning false when time runs out or the strip is not alive signals its removal.
        if (remaining <= Fix.Zero) return false;
        foreach (CollisionInformation hit in contacts.Values)
        {
            if (dt <= Fix.Zero || !PhysicsExpansion.Dynamic(hit.colliderPP, false)) continue;
            var collider = hit.colliderPP.monobehaviourCollider; Vec2 wanted = WorldDirection;
            // Belt motion is measured against the platform's own surface velocity at the contact,
            // so a moving platform does not distort the push.
            Fix beltMotion = Vec2.Dot(collider.velocity - Platform.VelocityAtPos(hit.contactPoint), wanted);
            // Each tick changes velocity by at most 24 × dt: speed 5, belt motion 1 and dt 0.1
            // give 4, capped to 2.4.
            Fix acceleration = CombatAbility.Clamp(speed - beltMotion, -dt * (Fix)24, dt * (Fix)24);
            // This mutates velocity before NativeBody.CollideAll runs. Its frame-normal response keeps
            // independent normal and tangential coefficients after this effectively frictionless step.
            collider.velocity += wanted * acceleration;
        }
        // Contacts are cleared every tick, so bodies must be reported again to keep being pushed.
        contacts.Clear(); Render(); return true;
    }

    private void Render()
    {
        Vec2 flow = WorldDirection;
        // The marker floats a short fixed offset above the surface along the strip normal.
        marker.transform.position = (Vector3)(Center + WorldNormal * CombatCatalog.Fixed(70));
        marker.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2((float)flow.y, (float)flow.x) * Mathf.Rad2Deg);
        var target = new Vector3(visibleScaleX * (float)SurfaceScale, 0.95f, 1);
        // The scale is written only when it differs, which avoids reassigning it every tick.
        if (marker.transform.localScale != target) marker.transform.localScale = target;
    }

    internal void Sample(ref BoplReborn.Core.SimulationChecksum sum)
    {
        // Only placement data, owner and remaining time are sampled; contacts are cleared each
        // tick.
        sum.Add(Owner); sum.Add(Shape.HierarchyNumber);
        sum.Add(anchor.x.m_rawValue); sum.Add(anchor.y.m_rawValue);
        sum.Add(direction.x.m_rawValue); sum.Add(direction.y.m_rawValue); sum.Add(remaining.m_rawValue);
    }

    public void Dispose()
    {
        contacts.Clear(); if (marker != null) UnityEngine.Object.Destroy(marker);
        AbilitySession.AbilityEvent(CombatKind.Conveyor, Owner, "CLEANUP", "phase=surface_removed");
    }
}
}
