/*
 * Runs the combat abilities that sit beside an InstantAbility. Each time the host's funcOnEnter
 * event fires, Cast either finishes a pending two-step cast (TimeAnchor return, second Hinge or
 * link target, Orbit early end, Rebound release) or starts a fresh effect chosen by kind. Timed
 * effects call Activate, which sets the countdown from the balance duration and registers this
 * component with AbilitySession.TrackCombat. The session then drives Tick each step: it counts
 * down, notices when the button is let go for recast kinds, keeps targets alive, and finally calls
 * End, which clears all per-cast state and untracks. Failed casts go through Reject, whose flag is
 * read once by TakeRetry, and Sample folds the deterministic state into a checksum.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BoplFixedMath;
using BoplReborn.Abilities;
using BoplReborn.Core;
using BoplReborn.Cosmetics;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Steamworks;
using TMPro;

namespace BoplReborn.Abilities;

public sealed class CombatAbility : MonoBehaviour
{
    /// <summary>
    /// Selects which branch of CastInternal, Tick and Cue runs; it is either serialized or set by
    /// Configure.
    /// </summary>
    [SerializeField]
    private CombatKind kind;

    /// <summary>
    /// Main sprite for cues, markers and indicators; Mirror and Conveyor reject without it, while
    /// the other kinds just skip their visuals.
    /// </summary>
    [SerializeField]
    private Sprite? world;

    /// <summary>
    /// Used by Cue as the art for Hammer's phase-1 cue, and handed to AbilitySession.AddSiphon.
    /// </summary>
    [SerializeField]
    private Sprite? impact;

    /// <summary>
    /// Extra ring drawn by Cue behind a Hammer impact.
    /// </summary>
    [SerializeField]
    private Sprite? swing;

    /// <summary>
    /// Marks the first target of a Hinge or link cast while the second target is awaited.
    /// </summary>
    [SerializeField]
    private Sprite? targetMark;

    /// <summary>
    /// Template cloned by the projectile kinds and by Decoy; a null template rejects the cast
    /// instead of launching.
    /// </summary>
    [SerializeField]
    internal GameObject? Projectile;

    private InstantAbility? host;

    /// <summary>
    /// Copied from host.playerInfo only when a fresh cast starts, so PlayerId, Slot and Tick keep
    /// using the player of that cast; the recast branches read host.playerInfo directly.
    /// </summary>
    private PlayerInfo owner;

    /// <summary>
    /// Countdown for the current effect: Active is true while it is above zero, Tick subtracts the
    /// elapsed step, and End sets it back to zero.
    /// </summary>
    private Fix remaining;

    /// <summary>
    /// First body picked by Spring, MomentumLink or Siphon, kept while selectingSpring waits for
    /// the second pick.
    /// </summary>
    private PhysicsParent springFirst;

    private PhysicsParent hingeFirst;

    /// <summary>
    /// Hinge point in the first body's own frame (from HingeConstraint.ToLocal), so the recast can
    /// rebuild its world position after the body has moved or turned.
    /// </summary>
    private Vec2 hingeFirstLocal;

    /// <summary>
    /// Clips indexed by Cue phase 0 to 2; Reject and Ballast check for a third clip before using
    /// it, while other paths index directly.
    /// </summary>
    [SerializeField]
    private AudioClip[] sounds = Array.Empty<AudioClip>();

    /// <summary>
    /// Reused result list for RaycastAll in AimedHit; it is cleared before each query.
    /// </summary>
    private readonly List<RaycastInformation> aimedHits = new(16);

    /// <summary>
    /// Fixed buffer for the clearance query; a full buffer counts as blocked instead of being
    /// enlarged.
    /// </summary>
    private PhysicsParent[] anchorHits = new PhysicsParent[24];

    /// <summary>
    /// Up to three bodies captured by an Orbit cast; StepOrbit removes the ones that stop
    /// qualifying.
    /// </summary>
    private readonly List<PhysicsParent> orbiting = new(3);

    /// <summary>
    /// Per-strike sets so a player, or a BoplBody reached through several colliders, is pushed only
    /// once by Strike.
    /// </summary>
    private readonly HashSet<PlayerBody> struckPlayers = new();

    private readonly HashSet<BoplBody> struckBodies = new();

    /// <summary>
    /// Set by Reject and by a cast that throws, cleared at the start of each cast, and consumed by
    /// TakeRetry.
    /// </summary>
    private bool retryRequested;

    /// <summary>
    /// TimeAnchor snapshot taken at the first cast: position, self-imposed velocity (stored as
    /// Platform), external velocity, rotation and radius, all restored on the return.
    /// </summary>
    private (Vec2 Position, Vec2 Platform, Vec2 External, Fix Rotation, Fix Radius) anchor;

    /// <summary>
    /// Ground the player stood on at anchor time, with the player's local position on it, so
    /// AnchorPosition can follow a platform that moves.
    /// </summary>
    private StickyRoundedRectangle? anchorGround;

    private Fix anchorGroundPosition;

    /// <summary>
    /// Marker object for TimeAnchor, Hourglass or Slip; End destroys it. timedMarker is its
    /// renderer, which Tick fades.
    /// </summary>
    private GameObject? marker;

    private SpriteRenderer? timedMarker;

    private Vec2 hourglassCenter;

    private Vec2 slipCuePosition;

    /// <summary>
    /// True only between the first and second pick of a link kind; it gates the second-pick branch
    /// of CastInternal.
    /// </summary>
    private bool selectingSpring;

    private StickyRoundedRectangle? slipperyPlatform;

    /// <summary>
    /// Rebound charge built up by Store, kept between zero and the balance limit and spent on
    /// release.
    /// </summary>
    private Fix stored;

    /// <summary>
    /// Set by Tick once the button is no longer held for a recast kind; each recast branch ignores
    /// presses until it is true, so the press that started the cast cannot also finish it.
    /// </summary>
    private bool released;

    /// <summary>
    /// One-shot flags so the diagnostic EFFECT_APPLIED event for gyroscope and orbit fires once per
    /// activation; Activate resets them.
    /// </summary>
    private bool angularProof;

    private bool orbitProof;

    private HammerSwing? hammerSwing;

    /// <summary>
    /// Gyroscope target, the rotation it is held at (taken at lock time) and its hierarchy number
    /// for events and the checksum.
    /// </summary>
    private Fix targetAngle;

    private IPhysicsCollider? target;

    private int targetOrder;

    /// <summary>
    /// Tuning fetched per fresh cast; Strength, Limit and Duration mean different things per kind,
    /// such as force, radius or cap.
    /// </summary>
    private CombatBalance balance;

    /// <summary>
    /// Unit aim from the fresh cast; Strike, Cue's swing offset and CompassDirection reuse it after
    /// the cast.
    /// </summary>
    private Vec2 aim;

    /// <summary>
    /// Overlap buffer shared by Orbit and Strike; Strike doubles it while a query fills it, up to
    /// 512 entries.
    /// </summary>
    private PhysicsParent[] hits = new PhysicsParent[32];

    private CombatIndicator? indicator;

    /// <summary>
    /// Sorting overlaps by hierarchy number makes the iteration order the same on every run and
    /// puts duplicate entries for one parent next to each other, which the adjacent-duplicate
    /// checks in Orbit and Strike depend on.
    /// </summary>
    private static readonly IComparer<PhysicsParent> HitOrder = Comparer<PhysicsParent>.Create(
        (a, b) => a.hierarchyNumber.CompareTo(b.hierarchyNumber));

    /// <summary>
    /// Harmony field reference to the private field behind PlayerPhysics' groundedSpeed, letting
    /// Brake zero it directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerPhysics, Fix> GroundedSpeed =
        AccessTools.FieldRefAccess<PlayerPhysics, Fix>("<groundedSpeed>k__BackingField");

    internal CombatKind Kind => kind;

    internal int PlayerId => owner.playerId;

    internal int Slot => owner.AbilityButtonUsedIndex012;

    internal bool Active => remaining > Fix.Zero;

    internal bool ReadyToRelease => Active && released;

    internal InstantAbility? Host => host;

    /// <summary>
    /// Read-and-clear: a second call returns false until another rejection or failed cast sets the
    /// flag again.
    /// </summary>
    internal bool TakeRetry()
    {
        var requested = retryRequested;
        retryRequested = false;
        return requested;
    }

    internal Fix MassFactor => CombatCatalog.Fixed(balance.Strength);

    internal IPhysicsCollider? Target => target;

    /// <summary>
    /// Null when the player has no slime controller, or when that controller has no PlayerBody.
    /// </summary>
    internal PlayerBody? Body => owner.slimeController == null ? null : owner.slimeController.GetComponent<PlayerBody>();

    /// <summary>
    /// BoplBody above the player's active collision, used by Brake to stop that body too; null
    /// without a controller or collision.
    /// </summary>
    internal BoplBody? ActiveRigidBody()
    {
        if (owner.slimeController == null) return null;
        var collision = owner.slimeController.GetActivePlayerCollision();
        return collision == null ? null : collision.GetComponentInParent<BoplBody>();
    }



    /// <summary>
    /// Assigns kind, visuals and clips but leaves Projectile alone; clips needs an entry for every
    /// Cue phase the kind plays.
    /// </summary>
    internal void Configure(CombatKind value, Sprite? sprite, Sprite? impactSprite, Sprite? swingSprite, Sprite? selectionSprite, AudioClip[] clips)
    {
        kind = value;
        world = sprite;
        impact = impactSprite;
        swing = swingSprite;
        targetMark = selectionSprite;
        sounds = clips;
    }

    /// <summary>
    /// Requires an InstantAbility on the same GameObject; every trigger of its funcOnEnter becomes
    /// a Cast.
    /// </summary>
    private void Awake()
    {
        host = GetComponent<InstantAbility>();
        host.funcOnEnter.AddListener(Cast);
    }

    /// <summary>
    /// Unsubscribes first, then ends without a cooldown reset so visuals are destroyed and the
    /// session stops tracking this component.
    /// </summary>
    private void OnDestroy()
    {
        if (host != null)
        {
            host.funcOnEnter.RemoveListener(Cast);
        }
        End(false);
    }

    /// <summary>
    /// Aim from the player's PlayerHandler entry, or zero when that player is not found, with
    /// facing as the fallback.
    /// </summary>
    private static Vec2 Direction(PlayerInfo info)
    {
        return ResolveDirection(PlayerHandler.Get()?.GetPlayer(info.playerId)?.AimVector() ?? Vec2.zero, info.forwardsVector);
    }

    /// <summary>
    /// Normalizes aim, or facing when aim has zero length; when both are zero it returns zero,
    /// which callers report as no_aim. Example: aim (3,4) has length 5 and gives (0.6,0.8).
    /// </summary>
    private static Vec2 ResolveDirection(Vec2 aim, Vec2 facing)
    {
        var length = Vec2.Magnitude(aim);
        if (length > Fix.Zero)
        {
            return aim / length;
        }
        length = Vec2.Magnitude(facing);
        return length <= Fix.Zero ? Vec2.zero : facing / length;
    }

    /// <summary>
    /// A throwing cast is ended without a cooldown reset, flagged for retry and logged with the
    /// kind's id, so one failure does not leave a half-built effect behind.
    /// </summary>
    private void Cast()
    {
        try
        {
            CastInternal();
        }
        catch (Exception error)
        {
            End(false);
            retryRequested = true;
            AbilitySession.LogFailure("combat_cast_failed id=" + CombatBalance.Id(kind), error);
        }
    }

    /// <summary>
    /// The recast branches come first and each needs the same kind still Active; only when none
    /// applies does a fresh cast overwrite owner, balance and aim.
    /// </summary>
    private void CastInternal()
    {
        if (host == null || !AbilitySession.CanCast)
        {
            return;
        }
        retryRequested = false;
        if (kind == CombatKind.TimeAnchor && Active)
        {
            if (!released)
            {
                return;
            }
            var user = Body;
            var radius = host.playerInfo.radius;
            // Recomputed at return time with the current radius so a remembered platform's
            // movement since the anchor is followed.
            var destination = AnchorPosition(radius);
            if (user != null && user.ropeBody == null && AnchorIsClear(user, radius, destination))
            {
                var support = user.GetComponent<PlayerPhysics>();
                // The body is taken off its ground before being teleported, so it is not treated
                // as still grounded at the old spot.
                if (support != null && support.IsGrounded())
                {
                    support.UnGround(false, false);
                }
                user.position = destination;
                user.rotation = anchor.Rotation;
                user.externalVelocity = anchor.External;
                user.selfImposedVelocity = anchor.Platform;
                Cue(destination, 2, 1.25f, true);
                Event("EFFECT_APPLIED", $"phase=return x={destination.x.m_rawValue} y={destination.y.m_rawValue}");
            }
            else
            {
                // Returning without End keeps the anchor active, so the player can try again until
                // the countdown runs out.
                Reject("anchor_return_obstructed");
                return;
            }
            End(false);
            return;
        }
        if (kind == CombatKind.Hinge && Active)
        {
            if (!released)
            {
                return;
            }
            // Second pick skips the first body's hierarchy, so aiming at the same body again
            // cannot hinge it to itself.
            var hit = AimedHit(host.playerInfo, hingeFirst.hierarchyNumber, 14);
            if (hit.pp.fixTrans == null
                || hit.pp.monobehaviourCollider == null
                || hit.pp.fixTrans.Scale <= Fix.Zero
                || !hingeFirst.Dynamic(false)
                || hingeFirst.fixTrans.Scale <= Fix.Zero
                || hit.pp.fixTrans.GetComponentInParent<PlayerCollision>() != null)
            {
                Reject("hinge_second_target");
                return;
            }
            var first = hingeFirst.monobehaviourCollider;
            // World position of the first hinge point; the squared distance limit of 16 allows
            // four units. Example: a hit 3 right and 3 up gives 18, which is rejected.
            var anchor = first.position + HingeConstraint.Offset(hingeFirstLocal, first.rotation, hingeFirst.fixTrans.Scale);
            if (Vec2.SqrMagnitude(hit.nearPos - anchor) > (Fix)16)
            {
                Reject("hinge_anchors_more_than_four_units_apart");
                return;
            }
            Found(hit.pp, "second");
            // A rejection here leaves the first pick active, so another second target can be
            // tried.
            if (!AbilitySession.AddHinge(PlayerId, hingeFirst, hingeFirstLocal, hit, balance, world))
            {
                Reject("hinge_already_present");
                return;
            }
            Cue(hit.nearPos, 1, 1f, false);
            End(false);
            return;
        }
        if (kind == CombatKind.Orbit && Active)
        {
            if (!released)
            {
                return;
            }
            // A recast ends Orbit early without resetting the cooldown.
            Cue(host.playerInfo.position, 2, 1.2f, true);
            End(false);
            return;
        }
        if ((kind == CombatKind.Spring || kind == CombatKind.MomentumLink || kind == CombatKind.Siphon) && Active && selectingSpring)
        {
            if (!released)
            {
                return;
            }
            var hit = AimedHit(host.playerInfo, springFirst.hierarchyNumber, 14).pp;
            // Siphon checks only the second body with MassTransfer.Eligible; Spring and
            // MomentumLink need both bodies to still pass Dynamic.
            if (kind == CombatKind.Siphon ? !MassTransfer.Eligible(hit)
                : !hit.Dynamic(false) || !springFirst.Dynamic(false))
            {
                Reject("link_second_target");
                return;
            }
            Found(hit, "second");
            var ok = kind == CombatKind.Spring
                ? AbilitySession.AddSpring(PlayerId, springFirst, hit, balance)
                : kind == CombatKind.MomentumLink
                    ? AbilitySession.AddMomentumLink(PlayerId, springFirst, hit, balance)
                    : AbilitySession.AddSiphon(PlayerId, springFirst, hit, balance, impact, sounds[2]);
            if (!ok)
            {
                Reject("link_unavailable");
                return;
            }
            Cue(hit.fixTrans.position, 1, 1.15f, false);
            End(false);
            return;
        }
        // Release adds the stored charge along the current aim. Example: stored 5 and aim (1,0)
        // add (5,0) to external velocity; nothing stored or no aim rejects and keeps the charge.
        if (kind == CombatKind.Rebound && Active)
        {
            if (!released)
            {
                return;
            }
            var impulse = Direction(host.playerInfo);
            var user = Body;
            if (user == null || impulse == Vec2.zero || stored == Fix.Zero)
            {
                Reject(user == null ? "owner_body_missing" : stored == Fix.Zero ? "rebound_no_external_impulse" : "no_aim");
                return;
            }
            user.externalVelocity += impulse * stored;
            Event("EFFECT_APPLIED", $"phase=release impulse={stored.m_rawValue}");
            Cue(host.playerInfo.position, 2, 1.5f, false);
            End(false);
            return;
        }
        // Fresh cast: these values stay fixed for the whole effect, even if the player turns
        // afterwards.
        owner = host.playerInfo;
        balance = AbilitySession.Balance(kind);
        aim = Direction(owner);
        var body = Body;
        var active = ActiveRigidBody();
        switch (kind)
        {
            // Brake is instant and never calls Activate: it zeroes the player's velocity parts and
            // grounded speed, reports the speed before the stop to the session, then stops the
            // active rigid body if it is initialized.
            case CombatKind.Brake:
                if (body == null && active == null)
                {
                    Reject("owner_body_missing");
                    return;
                }
                if (body != null)
                {
                    var before = body.Velocity;
                    body.selfImposedVelocity = Vec2.zero;
                    body.externalVelocity = Vec2.zero;
                    body.extraSwingForce = Vec2.zero;
                    var support = body.GetComponent<PlayerPhysics>();
                    if (support != null)
                    {
                        GroundedSpeed(support) = Fix.Zero;
                    }
                    AbilitySession.ConfirmBrake(body, before, PlayerId);
                    if (AbilitySession.CombatDiagnostics)
                    {
                        Event("EFFECT_APPLIED", $"speed_before={Vec2.Magnitude(before).m_rawValue} speed_after={Vec2.Magnitude(body.Velocity).m_rawValue}");
                    }
                }
                if (active != null && active.HasBeenInitialized)
                {
                    active.velocity = Vec2.zero;
                    active.angularVelocity = Fix.Zero;
                }
                Cue(owner.position, 0, 1.35f, false);
                return;
            // All projectile kinds share one launch, spawning one unit beyond the player's radius
            // along the aim.
            case CombatKind.Pinball:
            case CombatKind.Boomerang:
            case CombatKind.Bolas:
            case CombatKind.Ink:
            case CombatKind.Seal:
            case CombatKind.Sawblade:
                if (Projectile == null || aim == Vec2.zero)
                {
                    Reject(Projectile == null ? "projectile_template_missing" : "no_aim");
                    return;
                }
                PinballActor.Launch(Projectile, owner.position + aim * (owner.radius + (Fix)1), aim, owner.playerId, balance);
                Cue(owner.position, 0, 0f, false);
                return;
            case CombatKind.Gyroscope:
                var lockHit = AimedHit(owner, 0, 12);
                var locked = lockHit.pp.monobehaviourCollider;
                // A collider that already has a gyroscope, or one that is not dynamic, is refused.
                if (locked == null || !lockHit.pp.Dynamic(false) || AbilitySession.HasGyroscope(locked))
                {
                    Reject("gyro_no_dynamic_target");
                    return;
                }
                target = locked;
                targetOrder = lockHit.pp.hierarchyNumber;
                targetAngle = locked.rotation;
                Found(lockHit.pp, "lock");
                Activate();
                Cue(locked.position, 0, 1.5f, true);
                ShowIndicator(lockHit.pp.fixTrans, 1.7f, 140f);
                return;
            case CombatKind.Orbit:
                if (body == null)
                {
                    Reject("owner_body_missing");
                    return;
                }
                // Overlaps within 7 units, sorted so duplicates are adjacent; the loop takes at
                // most three distinct bodies that pass Dynamic(true) and are not already claimed
                // by another orbit.
                var found = BoplAbilityPhysics.Circle(owner.position, (Fix)7, ~0, ref hits);
                Array.Sort(hits, 0, found, HitOrder);
                orbiting.Clear();
                for (var i = 0; i < found && orbiting.Count < 3; i++)
                {
                    var candidate = hits[i];
                    if (orbiting.Count > 0 && orbiting[^1].hierarchyNumber == candidate.hierarchyNumber)
                    {
                        continue;
                    }
                    if (candidate.Dynamic(true) && !AbilitySession.ClaimsOrbit(candidate.hierarchyNumber))
                    {
                        orbiting.Add(candidate);
                        Found(candidate, "orbit");
                    }
                }
                if (orbiting.Count == 0)
                {
                    Reject("orbit_no_small_bodies");
                    return;
                }
                Activate();
                ShowIndicator(body.GetComponent<FixTransform>(), 2.3f, 120f);
                Cue(owner.position, 0, 1.4f, true);
                return;
            // Compass only starts the countdown; its effect reads CompassDirection, the aim
            // captured above.
            case CombatKind.Compass:
                if (body == null || aim == Vec2.zero)
                {
                    Reject(body == null ? "owner_body_missing" : "no_aim");
                    return;
                }
                Activate();
                Event("EFFECT_APPLIED", "phase=gravity_direction");
                ShowIndicator(body.GetComponent<FixTransform>(), 1.65f, 0f);
                Cue(owner.position, 0, 1.2f, false);
                return;
            // Instant: it succeeds only if the session can borrow another slot's cooldown.
            case CombatKind.TimeDebt:
                if (owner.slimeController != null && AbilitySession.BorrowCooldown(owner.slimeController, Slot, world))
                {
                    Cue(owner.position, 1, 1.1f, false);
                }
                else
                {
                    Reject("debt_no_cooling_slot");
                }
                return;
            case CombatKind.Mirror:
                // Placement point one unit beyond the player's radius along aim; the mirror is
                // placed only inside scene bounds and with a sprite.
                var projection = owner.position + aim * (owner.radius + (Fix)1);
                if (world != null && aim != Vec2.zero && SceneBounds.IsInSceneBounds(projection)
                    && AbilitySession.PlaceMirror(PlayerId, projection, aim, balance, world, sounds[1]))
                {
                    CombatArt.PlaySound(sounds[0], projection, 0.4f);
                }
                else
                {
                    Reject("mirror_outside_arena_or_unavailable");
                }
                return;
            case CombatKind.Conveyor:
                var surface = AimedPlatform(owner, (Fix)9);
                if (world != null && AbilitySession.PlaceConveyor(PlayerId, surface, aim, balance, world))
                {
                    Found(surface.pp, "surface");
                    CombatArt.PlaySound(sounds[0], surface.nearPos, 0.4f);
                }
                else
                {
                    Reject("conveyor_no_available_platform");
                }
                return;
            case CombatKind.Decoy:
                if (Projectile == null || aim == Vec2.zero)
                {
                    Reject(Projectile == null ? "decoy_template_missing" : "no_aim");
                    return;
                }
                // Duration and strength from balance are passed straight to the decoy; failure
                // covers both missing art and the owner's decoy limit, as the reason says.
                if (!DecoyActor.Launch(Projectile, owner, aim, CombatCatalog.Fixed(balance.Duration), CombatCatalog.Fixed(balance.Strength)))
                {
                    Reject("decoy_missing_face_or_owner_limit");
                    return;
                }
                Cue(owner.position, 0, 0f, false);
                return;
            case CombatKind.Hourglass:
                // Field center four units along aim; a zero aim puts it on the player.
                var timerCenter = owner.position + aim * (Fix)4;
                if (!SceneBounds.IsInSceneBounds(timerCenter))
                {
                    Reject("hourglass_outside_arena");
                    return;
                }
                hourglassCenter = timerCenter;
                Activate();
                if (world != null)
                {
                    marker = new GameObject("Reborn timer field");
                    marker.transform.position = (Vector3)timerCenter;
                    // The sprite is scaled to span a diameter of twice the limit. Example: a limit
                    // of 3 and a 2-unit-wide sprite give an x scale of 6 / 2 = 3.
                    var radius = (float)CombatCatalog.Fixed(balance.Limit) * 2f;
                    marker.transform.localScale = new Vector3(radius / world.bounds.size.x,
                        radius / world.bounds.size.y, 1f);
                    timedMarker = AddTimedMarker(marker, world, true);
                    timedMarker.color = new Color(1f, 1f, 1f, 0.58f);
                }
                Cue(timerCenter, 0, 0.8f, true);
                Event("EFFECT_APPLIED", "phase=timer_field");
                return;
            case CombatKind.Eraser:
                // Erase reports how many temporary effects were removed from the hit; zero counts
                // as a rejection.
                var erased = AimedHit(owner);
                var count = AbilitySession.Erase(PlayerId, erased.pp);
                if (count > 0)
                {
                    Found(erased.pp, "temporary_effects");
                    Cue(erased.nearPos, 1, 1.2f, false);
                }
                else
                {
                    Reject("eraser_no_supported_effect");
                }
                return;
            case CombatKind.TimeAnchor:
                if (body == null || body.ropeBody != null)
                {
                    Reject(body == null ? "owner_body_missing" : "anchor_rope_attached");
                    return;
                }
                // Snapshot first; if the player is grounded on a live platform, the stored
                // position is rebuilt from the platform so the anchor rides along with it.
                anchor = (body.position, body.selfImposedVelocity, body.externalVelocity, body.rotation, owner.radius);
                var grounding = body.GetComponent<PlayerPhysics>();
                var remembered = grounding == null || !grounding.IsGrounded()
                    ? null : grounding.getAttachedGround();
                if (remembered != null && !remembered.IsDestroyed)
                {
                    anchorGround = remembered;
                    anchorGroundPosition = grounding!.LocalPlatformPos;
                    anchor.Position = AnchorPosition(owner.radius);
                }
                if (!AnchorIsClear(body, owner.radius, anchor.Position))
                {
                    // The remembered ground is dropped on rejection so a later clearance test does
                    // not use it.
                    anchorGround = null;
                    Reject("anchor_occupied");
                    return;
                }
                Activate();
                if (world != null)
                {
                    marker = new GameObject("Reborn time anchor marker");
                    marker.transform.position = (Vector3)anchor.Position;
                    timedMarker = AddTimedMarker(marker, world, false);
                }
                Cue(anchor.Position, 0, 1.2f, false);
                Event("EFFECT_APPLIED", "phase=anchor_stored");
                return;
            case CombatKind.Hinge:
                var first = AimedHit(owner);
                // The first hinge body must be dynamic, have positive scale and belong to a
                // StickyRoundedRectangle platform.
                if (!first.pp.Dynamic(false) || first.pp.fixTrans.Scale <= Fix.Zero
                    || first.pp.fixTrans.GetComponentInParent<StickyRoundedRectangle>() == null)
                {
                    Reject("hinge_requires_moving_platform");
                    return;
                }
                hingeFirst = first.pp;
                var firstCollider = hingeFirst.monobehaviourCollider;
                hingeFirstLocal = HingeConstraint.ToLocal(
                    firstCollider.position, firstCollider.rotation, hingeFirst.fixTrans.Scale,
                    first.nearPos);
                Activate();
                Found(hingeFirst, "first");
                ShowTarget(hingeFirst);
                Cue(first.nearPos, 0, 0.9f, false);
                return;
            case CombatKind.Slip:
                // Uses a 14-unit platform ray; a platform already made slippery by any cast is
                // refused.
                var slipSurface = AimedPlatform(owner, (Fix)14);
                var platform = slipSurface.pp.fixTrans == null ? null
                    : slipSurface.pp.fixTrans.GetComponentInParent<StickyRoundedRectangle>();
                if (platform == null || platform.IsDestroyed || AbilitySession.IsSlippery(platform))
                {
                    Reject("slip_no_available_platform");
                    return;
                }
                slipperyPlatform = platform;
                Activate();
                Found(slipSurface.pp, "surface");
                Event("EFFECT_APPLIED", $"friction={SurfaceFriction.m_rawValue}");
                slipCuePosition = slipSurface.nearPos;
                ShowSlipMarker(platform, slipSurface);
                Cue(slipSurface.nearPos, 0, 0.85f, false);
                return;
            case CombatKind.Spring:
            case CombatKind.MomentumLink:
            case CombatKind.Siphon:
                springFirst = AimedHit(owner).pp;
                if (kind == CombatKind.Siphon ? !MassTransfer.Eligible(springFirst) : !springFirst.Dynamic(false))
                {
                    Reject("link_first_target");
                    return;
                }
                // The countdown set by Activate is replaced by a fixed 4 for the selection window,
                // whatever the balance duration says.
                Activate();
                remaining = (Fix)4;
                selectingSpring = true;
                Found(springFirst, "first");
                ShowTarget(springFirst);
                Cue(springFirst.fixTrans.position, 0, 1f, false);
                return;
            // Only starts the countdown and swing visual; the hit itself happens in Strike when
            // Tick reaches zero.
            case CombatKind.Hammer:
                if (body == null || aim == Vec2.zero)
                {
                    Reject("hammer_no_body_or_aim");
                    return;
                }
                Activate();
                if (body != null && world != null)
                {
                    ShowIndicator(body.GetComponent<FixTransform>(), owner.radius, aim, CombatCatalog.Fixed(balance.Duration));
                }
                Cue(owner.position, 0, 0f, false);
                return;
            // Both just start the countdown; Rebound then gathers charge through Store while it is
            // Active.
            case CombatKind.Ballast:
            case CombatKind.Rebound:
                if (body == null)
                {
                    Reject("owner_body_missing");
                    return;
                }
                Activate();
                Cue(owner.position, 0, 1.15f, kind == CombatKind.Rebound);
                if (body != null)
                {
                    ShowIndicator(body.GetComponent<FixTransform>(), kind == CombatKind.Ballast ? 0.8f : 1.2f,
                        kind == CombatKind.Rebound ? 125f : 0f, kind == CombatKind.Ballast ? 0.85f : 0f);
                }
                return;
        }
    }

    /// <summary>
    /// Clearance radius: the player radius scaled by a fixed raw factor.
    /// </summary>
    private static Fix AnchorExtent(Fix radius) => radius * Fix.FromRaw(6442450944L);

    /// <summary>
    /// Without a live remembered ground this is the stored position; otherwise the platform maps
    /// the stored local position, lifted by the extent of the larger of the two radii plus a
    /// catalog offset.
    /// </summary>
    private Vec2 AnchorPosition(Fix currentRadius)
    {
        if (anchorGround == null || anchorGround.IsDestroyed)
        {
            return anchor.Position;
        }
        var extent = AnchorExtent(Fix.Max(currentRadius, anchor.Radius)) + CombatCatalog.Fixed(120);
        return anchorGround.PositionFromLocalPlayerPos(anchorGroundPosition, extent);
    }

    /// <summary>
    /// Blocked when the spot is outside scene bounds, when the bottom of the clearance circle is at
    /// or below the floor (a raised floor on space levels, water height otherwise), when the
    /// overlap buffer fills, or when any live overlap belongs to something other than this player's
    /// own body.
    /// </summary>
    private bool AnchorIsClear(PlayerBody body, Fix currentRadius, Vec2 destination)
    {
        var extent = AnchorExtent(Fix.Max(currentRadius, anchor.Radius));
        var floor = Constants.isSpaceLevel
            ? LocalMatchRules.RaisedSpaceFloor()
            : SceneBounds.WaterHeight;
        if (!SceneBounds.IsInSceneBounds(destination) || destination.y - extent <= floor)
        {
            return false;
        }
        var count = BoplAbilityPhysics.Circle(destination, extent, ~0, ref anchorHits);
        if (count >= anchorHits.Length)
        {
            return false;
        }
        for (var i = 0; i < count; i++)
        {
            var other = anchorHits[i].fixTrans;
            if (other != null && !other.IsDestroyed
                && other.GetComponentInParent<PlayerBody>() != body)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Clearing released means a recast kind must see its button released again in Tick before
    /// another recast counts.
    /// </summary>
    private void Reject(string reason)
    {
        retryRequested = true;
        released = false;
        Event("TARGET_REJECTED", "reason=" + reason);
        // The rejection sound is played only when a third clip exists.
        if (sounds.Length > 2)
        {
            CombatArt.PlaySound(sounds[2], owner.position, 0.18f);
        }
    }

    private void Event(string phase, string details)
    {
        AbilitySession.AbilityEvent(kind, PlayerId, phase, details);
    }

    private void Found(PhysicsParent hit, string stage)
    {
        Event("TARGET_FOUND", $"stage={stage} hierarchy={hit.hierarchyNumber}");
    }

    /// <summary>
    /// Zero aim gives an empty result instead of casting the ray.
    /// </summary>
    private static RaycastInformation AimedPlatform(PlayerInfo info, Fix range)
    {
        var aim = Direction(info);
        return aim == Vec2.zero ? RaycastInformation.Empty() : BoplAbilityPhysics.PlatformRay(info.position, aim, range);
    }

    /// <summary>
    /// Nearest hit along aim within range, skipping hierarchy 0, the ignored hierarchy, destroyed
    /// transforms, negative distances and the caster's own slime; equal distances go to the lower
    /// hierarchy number so the choice is the same on every run.
    /// </summary>
    private RaycastInformation AimedHit(PlayerInfo info, int ignored = 0, int range = 14)
    {
        var aim = Direction(info);
        if (aim == Vec2.zero)
        {
            return RaycastInformation.Empty();
        }
        aimedHits.Clear();
        DetPhysics.Get().RaycastAll(info.position, aim, (Fix)range, ~0, aimedHits, 0);
        var best = RaycastInformation.Empty();
        foreach (var hit in aimedHits)
        {
            var body = hit.pp;
            if (body.fixTrans == null || body.hierarchyNumber == 0
                || body.hierarchyNumber == ignored || body.fixTrans.IsDestroyed || hit.nearDist < Fix.Zero)
            {
                continue;
            }
            if (info.slimeController != null
                && body.fixTrans.GetComponentInParent<SlimeController>() == info.slimeController)
            {
                continue;
            }
            if (hit.nearDist < best.nearDist || hit.nearDist == best.nearDist && body.hierarchyNumber < best.pp.hierarchyNumber)
            {
                best = hit;
            }
        }
        return best;
    }

    /// <summary>
    /// Inside an active field of radius Limit the scale is Strength; outside it is One and the
    /// result is false. Example: a limit of 3 and a point 2 units away compare 4 to 9 and count as
    /// inside.
    /// </summary>
    internal bool TryHourglass(Vec2 position, out Fix scale)
    {
        scale = Fix.One;
        if (kind != CombatKind.Hourglass || !Active)
        {
            return false;
        }
        var radius = CombatCatalog.Fixed(balance.Limit);
        if (Vec2.SqrMagnitude(position - hourglassCenter) > radius * radius)
        {
            return false;
        }
        scale = CombatCatalog.Fixed(balance.Strength);
        return true;
    }

    internal Vec2 CompassDirection => aim;

    /// <summary>
    /// Exposed only while a Slip cast is active, so the session stops treating the platform as
    /// slippery once it ends.
    /// </summary>
    internal StickyRoundedRectangle? SlipperyPlatform => kind == CombatKind.Slip && Active ? slipperyPlatform : null;

    internal Fix SurfaceFriction => CombatCatalog.Fixed(balance.Strength);

    /// <summary>
    /// Lets the session stop one Orbit from capturing bodies that another active Orbit already
    /// holds.
    /// </summary>
    internal bool ClaimsOrbit(int hierarchy)
    {
        if (kind != CombatKind.Orbit || !Active)
        {
            return false;
        }
        foreach (var body in orbiting)
        {
            if (body.hierarchyNumber == hierarchy)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Drops bodies that no longer pass Dynamic(true), pulls the rest around the player's position
    /// and velocity with the catalog strength and limit, and returns false once none remain, which
    /// Tick treats as a lost target.
    /// </summary>
    private bool StepOrbit(Fix elapsed)
    {
        var user = Body;
        if (user == null)
        {
            return false;
        }
        orbiting.RemoveAll(body => !body.Dynamic(true));
        foreach (var body in orbiting)
        {
            var collider = body.monobehaviourCollider;
            var before = collider.velocity;
            collider.Orbit(user.position, user.Velocity, (Fix)3, elapsed,
                CombatCatalog.Fixed(balance.Strength), CombatCatalog.Fixed(balance.Limit));
            if (AbilitySession.CombatDiagnostics && !orbitProof && before != collider.velocity)
            {
                orbitProof = true;
                Event("EFFECT_APPLIED", $"target={body.hierarchyNumber} phase=velocity_changed");
            }
        }
        return orbiting.Count != 0;
    }

    private void ShowSlipMarker(StickyRoundedRectangle platform, RaycastInformation hit)
    {
        if (world == null)
        {
            return;
        }
        // The coating sits 0.05 off the surface along the normal, and the angle atan2(-x, y) turns
        // the sprite's up axis onto that normal. Example: normal (0,1) gives 0 degrees and (1,0)
        // gives -90.
        var normal = (Vector2)platform.currentNormal(hit.nearPos);
        marker = new GameObject("Reborn slip coating");
        // Parented to the hit platform so the coating moves with it; the position and rotation set
        // afterwards are in world space.
        marker.transform.SetParent(hit.pp.fixTrans.transform, false);
        Vector3 position = (Vector3)hit.nearPos + (Vector3)(normal * 0.05f);
        var rotation = Mathf.Atan2(-normal.x, normal.y) * Mathf.Rad2Deg;
        marker.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, 0f, rotation));
        marker.transform.localScale = new Vector3(1.6f, 0.48f, 1f);
        var renderer = marker.AddComponent<SpriteRenderer>();
        renderer.sprite = world;
        renderer.sortingOrder = 4;
    }

    /// <summary>
    /// Replaces any earlier indicator; a failure while creating it is logged and swallowed so the
    /// cast still goes through.
    /// </summary>
    private void ShowIndicator(FixTransform? focus, float size, float spin, float height = 0f)
    {
        if (world == null || focus == null)
        {
            return;
        }
        if (indicator != null)
        {
            UnityEngine.Object.Destroy(indicator.gameObject);
        }
        try
        {
            indicator = CombatIndicator.Create(world, focus, size, spin, height);
        }
        catch (Exception error)
        {
            AbilitySession.Log("combat_indicator_failed type=" + error.GetType().Name);
        }
    }

    /// <summary>
    /// Hammer overload: builds the swing visual that Tick updates with the countdown.
    /// </summary>
    private void ShowIndicator(FixTransform anchor, Fix radius, Vec2 direction, Fix duration)
    {
        if (world != null && anchor != null)
        {
            hammerSwing = HammerSwing.Create(world, anchor, radius, direction, duration);
        }
    }

    /// <summary>
    /// Attaches the selection mark to the picked body through the shared indicator field, which End
    /// destroys.
    /// </summary>
    private void ShowTarget(PhysicsParent hit)
    {
        if (targetMark != null && hit.fixTrans != null)
        {
            indicator = CombatIndicator.Create(targetMark, hit.fixTrans, 1.35f, 0f, 0f);
        }
    }

    /// <summary>
    /// Starts a timed effect: countdown from the catalog duration, fresh release and charge state,
    /// cleared one-shot flags, and registration with the session so Tick runs.
    /// </summary>
    private void Activate()
    {
        remaining = CombatCatalog.Fixed(balance.Duration);
        released = false;
        stored = Fix.Zero;
        angularProof = false;
        orbitProof = false;
        AbilitySession.TrackCombat(this);
    }

    /// <summary>
    /// Each step checks, in order: the owner and slot are still valid, release detection, target
    /// liveness, the countdown and fading, then the expiry actions and End.
    /// </summary>
    internal void Tick(Fix step)
    {
        // Respawn keeps the GameObject alive but settles it as dead before combat
        // updates run; never let a second life inherit the previous cast.
        var player = PlayerHandler.Get()?.GetPlayer(owner.playerId);
        if (player == null || !player.IsAlive || !AbilitySession.CanCast
            || !AbilitySession.OwnsSlot(this, owner.slimeController))
        {
            End(false, "owner_or_slot_lost");
            return;
        }
        // Per-player elapsed time; a non-positive step advances nothing.
        var elapsed = GameTime.FixedDeltaTime(owner.playerId, step);
        if (elapsed <= Fix.Zero)
        {
            return;
        }
        // The first step without the button held after a recast kind starts marks it ready and
        // arms the session's recast for the slot.
        if (CombatBalance.UsesRecast(kind) && !released && !player.AbilityButtonIsDown(Slot))
        {
            released = true;
            AbilitySession.ArmNativeRecast(this, owner.slimeController);
            Event("RECAST_READY", $"slot={Slot}");
        }
        // Losing the hinge, link or slip target, or every orbiting body, ends with a cooldown
        // reset; a lost gyroscope target below does not.
        if ((kind == CombatKind.Hinge && !hingeFirst.Dynamic(false))
            || (kind == CombatKind.Orbit && !StepOrbit(elapsed))
            || ((kind == CombatKind.Spring || kind == CombatKind.MomentumLink || kind == CombatKind.Siphon)
                && !springFirst.Dynamic(false))
            || (kind == CombatKind.Slip && (slipperyPlatform == null || slipperyPlatform.IsDestroyed)))
        {
            End(true, "target_lost");
            return;
        }
        if (kind == CombatKind.Gyroscope && !Stabilize(elapsed))
        {
            End(false, "target_lost");
            return;
        }
        if (kind == CombatKind.TimeAnchor && marker != null)
        {
            // Keeps the anchor marker on its platform as the platform moves.
            marker.transform.position = (Vector3)AnchorPosition(owner.slimeController.playerPhysics.radius);
        }
        remaining -= elapsed;
        if (hammerSwing != null)
        {
            hammerSwing.Remaining(remaining);
        }
        if (timedMarker != null)
        {
            // Alpha fades from full to 30% over the last half unit of countdown. Example:
            // remaining 0.25 gives lerp(0.3,1,0.5) = 0.65, and Hourglass scales that by 0.58.
            var visibility = kind == CombatKind.Hourglass ? 0.58f : 1f;
            timedMarker.color = new Color(1f, 1f, 1f,
                visibility * Mathf.Lerp(0.3f, 1f, Mathf.Clamp01((float)remaining * 2f)));
        }
        if (remaining > Fix.Zero)
        {
            return;
        }
        // Hammer lands its blow only when the countdown runs out.
        if (kind == CombatKind.Hammer)
        {
            Strike();
        }
        if (kind == CombatKind.Slip && marker != null)
        {
            Cue(slipCuePosition, 2, 0.45f, false);
        }
        else if (kind == CombatKind.Hourglass)
        {
            Cue(hourglassCenter, 2, 0.65f, false);
        }
        else if (kind == CombatKind.TimeAnchor)
        {
            Cue(AnchorPosition(owner.slimeController.playerPhysics.radius),
                2, 0.68f, false);
        }
        else if (kind == CombatKind.Ballast)
        {
            var ballast = Body;
            if (ballast != null && sounds.Length > 2)
            {
                CombatArt.PlaySound(sounds[2], ballast.position, 0.26f);
            }
        }
        // Only kinds that use recast reset the cooldown on normal expiry.
        End(CombatBalance.UsesRecast(kind), "elapsed");
    }

    /// <summary>
    /// Gyroscope control: the angle error is wrapped into [-π, π], then the correction (error times
    /// strength minus angular velocity times 3) times delta is clamped to plus or minus limit times
    /// delta. Example: error 0.5, strength 4, no spin, delta 0.1 give 0.2; a limit of 1 caps it at
    /// 0.1.
    /// </summary>
    private bool Stabilize(Fix delta)
    {
        if (target == null || target.IsDestroyed || target.inverseMass <= Fix.Zero)
        {
            return false;
        }
        var error = (targetAngle - target.rotation) % Fix.PiTimes2;
        if (error > Fix.Pi)
        {
            error -= Fix.PiTimes2;
        }
        if (error < -Fix.Pi)
        {
            error += Fix.PiTimes2;
        }
        var maximum = CombatCatalog.Fixed(balance.Limit) * delta;
        var correction = Clamp((error * CombatCatalog.Fixed(balance.Strength) - target.angularVelocity * (Fix)3) * delta, -maximum, maximum);
        target.angularVelocity += correction;
        if (!angularProof && correction != Fix.Zero)
        {
            angularProof = true;
            Event("EFFECT_APPLIED", $"target={targetOrder} angular_delta={correction.m_rawValue}");
        }
        return true;
    }

    private void Strike()
    {
        var user = Body;
        if (user == null)
        {
            return;
        }
        var radius = CombatCatalog.Fixed(balance.Limit);
        // The strike circle is centered ahead of the player, half its radius beyond the player's
        // radius along aim.
        var center = user.position + aim * (owner.radius + radius / (Fix)2);
        var force = CombatCatalog.Fixed(balance.Strength);
        var found = BoplAbilityPhysics.Circle(center, radius, ~0, ref hits);
        // The query is rerun with a doubled buffer while a query fills it, so crowded strikes are
        // not cut short before 512 entries.
        while (found == hits.Length && hits.Length < 512)
        {
            hits = new PhysicsParent[hits.Length * 2];
            found = BoplAbilityPhysics.Circle(center, radius, ~0, ref hits);
        }
        var strikes = 0;
        struckPlayers.Clear();
        struckBodies.Clear();
        Array.Sort(hits, 0, found, HitOrder);
        for (var i = 0; i < found; i++)
        {
            var hit = hits[i];
            if (hit.fixTrans == null || hit.fixTrans.IsDestroyed || hit.hierarchyNumber == 0)
            {
                continue;
            }
            // Adjacent equal hierarchy numbers come from one parent after sorting, so only the
            // first is struck.
            if (i > 0 && hit.hierarchyNumber == hits[i - 1].hierarchyNumber)
            {
                continue;
            }
            // Players get one AddForce each and the caster is skipped; other colliders need
            // positive inverse mass and get an impulse at the center, once per BoplBody.
            var player = hit.fixTrans.GetComponentInParent<PlayerPhysics>();
            if (player != null)
            {
                var targetBody = player.GetPlayerBody();
                if (targetBody != null && targetBody != user && struckPlayers.Add(targetBody))
                {
                    player.AddForce(aim * force);
                    strikes++;
                }
                continue;
            }
            var collider = hit.monobehaviourCollider;
            var rigid = hit.fixTrans.GetComponentInParent<BoplBody>();
            if (collider == null || collider.IsDestroyed || collider.inverseMass <= Fix.Zero
                || rigid != null && !struckBodies.Add(rigid))
            {
                continue;
            }
            BoplAbilityPhysics.Impulse(collider, aim * force, center);
            strikes++;
        }
        // The caster recoils along minus aim by one eighth of the strike force.
        user.externalVelocity -= aim * (force / (Fix)8);
        Cue(center, 1, 1.65f, true);
        Event("EFFECT_APPLIED", $"phase=strike overlaps={found} affected={strikes} impulse={force.m_rawValue}");
    }

    /// <summary>
    /// Adds the magnitude of each external velocity change times strength, clamped to [0, Limit].
    /// Example: stored 2, a change of magnitude 3, strength 0.5 and limit 3 give 3.5, clamped to 3.
    /// </summary>
    internal void Store(Vec2 delta)
    {
        if (!Active || kind != CombatKind.Rebound)
        {
            return;
        }
        var before = stored;
        stored = Clamp(stored + Vec2.Magnitude(delta) * CombatCatalog.Fixed(balance.Strength), Fix.Zero, CombatCatalog.Fixed(balance.Limit));
        // The positive-limit check keeps the charge ratio from dividing by zero.
        if (indicator != null && balance.Limit > 0)
        {
            indicator.SetCharge((float)(stored / CombatCatalog.Fixed(balance.Limit)));
        }
        // Charge feedback plays only on the step that takes the charge above zero.
        if (before == Fix.Zero && stored > Fix.Zero)
        {
            var user = Body;
            if (user != null)
            {
                Event("EFFECT_APPLIED", $"phase=charge impulse={stored.m_rawValue}");
                Cue(user.position, 1, 1.1f, true);
            }
        }
    }

    /// <summary>
    /// Safe to call when nothing is active: events are logged only when some state or a cooldown
    /// reset exists. Every per-cast field, visual and tracking entry is cleared, but owner is kept,
    /// so Slot and PlayerId still work.
    /// </summary>
    internal void End(bool startCooldown, string reason = "released_or_interrupted")
    {
        if (startCooldown)
        {
            AbilitySession.ResetCooldown(this, owner.slimeController);
        }
        var hadState = remaining != Fix.Zero || hammerSwing != null || indicator != null
            || marker != null || startCooldown;
        if (hadState)
        {
            Event("EFFECT_ENDED", $"reason={reason} cooldown_reset={startCooldown}");
        }
        if (hammerSwing != null)
        {
            UnityEngine.Object.Destroy(hammerSwing.gameObject);
        }
        hammerSwing = null;
        if (indicator != null)
        {
            UnityEngine.Object.Destroy(indicator.gameObject);
        }
        indicator = null;
        remaining = Fix.Zero;
        orbiting.Clear();
        springFirst = default;
        hingeFirst = default;
        hingeFirstLocal = Vec2.zero;
        anchor = default;
        anchorGround = null;
        anchorGroundPosition = Fix.Zero;
        hourglassCenter = Vec2.zero;
        if (marker != null)
        {
            UnityEngine.Object.Destroy(marker);
        }
        marker = null;
        timedMarker = null;
        slipperyPlatform = null;
        selectingSpring = false;
        stored = Fix.Zero;
        target = null;
        targetOrder = 0;
        released = false;
        AbilitySession.UntrackCombat(this);
        if (hadState)
        {
            Event("CLEANUP", $"slot={Slot}");
        }
    }

    /// <summary>
    /// Sorts the marker just below (Hourglass) or just above (TimeAnchor) the player's sprite on
    /// its layer; without a sprite it uses orders 3 or 7.
    /// </summary>
    private SpriteRenderer AddTimedMarker(GameObject marker, Sprite art, bool underPlayer)
    {
        var renderer = marker.AddComponent<SpriteRenderer>();
        renderer.sprite = art;
        var source = owner.slimeController == null ? null : owner.slimeController.GetPlayerSprite();
        if (source != null)
        {
            renderer.sortingLayerID = source.sortingLayerID;
            renderer.sortingOrder = source.sortingOrder + (underPlayer ? -1 : 1);
        }
        else
        {
            renderer.sortingOrder = underPlayer ? 3 : 7;
        }
        return renderer;
    }

    /// <summary>
    /// Size 0 plays only the phase sound; otherwise a visual cue needs art. Hammer's impact phase
    /// uses the impact sprite plus a swing ring one unit behind the point, since aim is a unit
    /// vector.
    /// </summary>
    private void Cue(Vec2 position, int phase, float size, bool ring = false)
    {
        var art = kind == CombatKind.Hammer && phase == 1 ? impact : world;
        if (size == 0f)
        {
            CombatArt.PlaySound(sounds[phase], position, 0.4f);
        }
        else if (art != null)
        {
            CombatArt.Cue(art, sounds[phase], position, size, ring);
        }
        if (kind == CombatKind.Hammer && phase == 1 && swing != null)
        {
            CombatArt.Cue(swing, null, position - aim, 1.7f, true);
        }
    }

    /// <summary>
    /// Adds raw fixed-point values and hierarchy numbers of the per-cast state in a fixed order,
    /// using 0 for absent references; the first link pick counts only while selection is open.
    /// </summary>
    internal void Sample(ref SimulationChecksum sum)
    {
        sum.Add((int)kind);
        sum.Add(PlayerId);
        sum.Add(Slot);
        sum.Add(remaining.m_rawValue);
        sum.Add(stored.m_rawValue);
        sum.Add(released ? 1 : 0);
        sum.Add(slipperyPlatform == null ? 0 : slipperyPlatform.HierarchyNumber);
        sum.Add(hourglassCenter.x.m_rawValue);
        sum.Add(hourglassCenter.y.m_rawValue);
        sum.Add(anchor.Position.x.m_rawValue);
        sum.Add(anchor.Position.y.m_rawValue);
        sum.Add(anchor.Rotation.m_rawValue);
        sum.Add(anchor.Radius.m_rawValue);
        sum.Add(anchor.Platform.x.m_rawValue);
        sum.Add(anchor.Platform.y.m_rawValue);
        sum.Add(anchor.External.x.m_rawValue);
        sum.Add(anchor.External.y.m_rawValue);
        sum.Add(anchorGround == null ? 0 : anchorGround.HierarchyNumber);
        sum.Add(anchorGroundPosition.m_rawValue);
        sum.Add(hingeFirst.hierarchyNumber);
        sum.Add(hingeFirstLocal.x.m_rawValue);
        sum.Add(hingeFirstLocal.y.m_rawValue);
        sum.Add(selectingSpring ? springFirst.hierarchyNumber : 0);
        sum.Add(orbiting.Count);
        foreach (var body in orbiting)
        {
            sum.Add(body.hierarchyNumber);
        }
        sum.Add(targetOrder);
        sum.Add(targetAngle.m_rawValue);
        sum.Add(aim.x.m_rawValue);
        sum.Add(aim.y.m_rawValue);
    }

    /// <summary>
    /// Returns min below min and max above max; Stabilize and Store use it to bound their results.
    /// </summary>
    internal static Fix Clamp(Fix value, Fix min, Fix max)
    {
        return value < min ? min : value > max ? max : value;
    }
}
