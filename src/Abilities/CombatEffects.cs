using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplReborn.Abilities;

/// <summary>
/// Pins a point of a moving platform to a point of a second body. Only the point is held, so the
/// platform still turns around it and swings.
/// </summary>
internal sealed class HingeConstraint : IDisposable
{
    private readonly PhysicsParent first, second;
    private readonly Vec2 firstLocal, secondLocal;
    private readonly Fix stiffness, cap;
    private readonly GameObject marker;
    private Fix remaining;
    internal int Owner { get; }

    internal HingeConstraint(int owner, PhysicsParent first, Vec2 firstLocal, RaycastInformation second,
        CombatBalance balance, Sprite icon)
    {
        Owner = owner; this.first = first; this.firstLocal = firstLocal; this.second = second.pp;
        var body = second.pp.monobehaviourCollider;
        secondLocal = ToLocal(body.position, body.rotation, second.pp.fixTrans.Scale, second.nearPos);
        stiffness = CombatCatalog.Fixed(balance.Strength);
        cap = CombatCatalog.Fixed(balance.Limit);
        remaining = CombatCatalog.Fixed(balance.Duration);
        if (icon == null) return;
        marker = new GameObject("Reborn hinge");
        var renderer = marker.AddComponent<SpriteRenderer>();
        renderer.sprite = icon; renderer.sortingOrder = 4;
        marker.transform.position = (Vector3)second.nearPos;
    }

    /// <summary>A body-local point turned and scaled into a world offset from the body's position.</summary>
    internal static Vec2 Offset(Vec2 local, Fix rotation, Fix scale) => Vec2.ComplexMul(local * scale, new Vec2(rotation));

    /// <summary>The inverse of Offset: position + Offset(ToLocal(position, r, s, point), r, s) is point again.</summary>
    internal static Vec2 ToLocal(Vec2 position, Fix rotation, Fix scale, Vec2 world) =>
        Vec2.ComplexMul(world - position, new Vec2(-rotation)) / scale;

    private bool Alive => PlayerHandler.Get()?.GetPlayer(Owner)?.IsAlive == true && first.Dynamic(false)
        && second.fixTrans != null && !second.fixTrans.IsDestroyed && second.fixTrans.Scale > Fix.Zero
        && second.monobehaviourCollider != null && !second.monobehaviourCollider.IsDestroyed;

    internal bool Step(Fix step)
    {
        if (!Alive) return false;
        Fix delta = GameTime.FixedDeltaTime(Owner, step); if (delta <= Fix.Zero) return true;
        IPhysicsCollider a = first.monobehaviourCollider, b = second.monobehaviourCollider;
        Vec2 armA = Offset(firstLocal, a.rotation, first.fixTrans.Scale), armB = Offset(secondLocal, b.rotation, second.fixTrans.Scale);
        Vec2 pinned = a.position + armA, pivot = b.position + armB;
        remaining -= delta * AbilitySession.ObjectTimerScale(pivot);
        if (remaining <= Fix.Zero) return false;
        // The pinned point is driven toward the pivot at stiffness per unit of gap, relative to the
        // pivot's own motion; the change is capped at cap × delta per tick.
        bool both = second.Dynamic(false);
        Vec2 pointA = a.velocity + Vec2.MulByI(armA) * a.angularVelocity;
        Vec2 pointB = both ? b.velocity + Vec2.MulByI(armB) * b.angularVelocity : Vec2.zero;
        Vec2 wanted = (pivot - pinned) * stiffness + pointB - pointA;
        Vec2 change = Vec2.NormalizedSafe(wanted) * CombatAbility.Clamp(Vec2.Magnitude(wanted), Fix.Zero, cap * delta);
        // Pushing at the pinned point rather than the centre lets the platform turn about the pivot.
        Vec2 impulse = change / a.inverseMass;
        a.AddForceAtPosition(impulse, pinned, ForceMode2D.Impulse);
        if (both) b.AddForceAtPosition(-impulse, pivot, ForceMode2D.Impulse);
        if (marker != null) marker.transform.position = (Vector3)pivot;
        return true;
    }

    internal void Sample(ref BoplReborn.Core.SimulationChecksum sum)
    {
        sum.Add(Owner); sum.Add(first.hierarchyNumber); sum.Add(second.hierarchyNumber);
        sum.Add(firstLocal.x.m_rawValue); sum.Add(firstLocal.y.m_rawValue);
        sum.Add(secondLocal.x.m_rawValue); sum.Add(secondLocal.y.m_rawValue); sum.Add(remaining.m_rawValue);
    }

    public void Dispose()
    {
        if (marker != null) UnityEngine.Object.Destroy(marker);
        AbilitySession.AbilityEvent(CombatKind.Hinge, Owner, "CLEANUP",
            "a=" + first.hierarchyNumber + " b=" + second.hierarchyNumber);
    }
}

/// <summary>
/// A flat two-sided surface, Limit long on each side of its centre, that reflects shots crossing
/// it. DetPhysics.Simulate moves each circle through ReflectProjectile (see RouteCircleMovement).
/// </summary>
internal sealed class ProjectileMirror : IDisposable
{
    private readonly Vec2 position, normal, along;
    private readonly Fix halfLength;
    private readonly AudioClip cue;
    private readonly GameObject marker;
    private Fix remaining;
    internal int Owner { get; }

    internal ProjectileMirror(int owner, Vec2 position, Vec2 normal, CombatBalance settings, Sprite art, AudioClip cue)
    {
        Owner = owner; this.position = position; this.normal = Vec2.NormalizedSafe(normal); this.cue = cue;
        along = Vec2.MulByI(this.normal);
        halfLength = CombatCatalog.Fixed(settings.Limit);
        remaining = CombatCatalog.Fixed(settings.Duration);
        if (art == null) return;
        marker = new GameObject("Reborn mirror");
        var renderer = marker.AddComponent<SpriteRenderer>();
        renderer.sprite = art; renderer.sortingOrder = 4;
        // The art's width is laid along the surface and stretched to its full length.
        marker.transform.SetPositionAndRotation((Vector3)position,
            Quaternion.Euler(0, 0, Mathf.Atan2((float)along.y, (float)along.x) * Mathf.Rad2Deg));
        marker.transform.localScale = Vector3.one * ((float)(halfLength * (Fix)2) / art.bounds.size.x);
    }

    /// <summary>
    /// A circle moving by movement from center touches the surface when its distance to the line
    /// falls to its radius while approaching, and its centre then lies within the surface's
    /// length. Ratio is the part of the movement done before the touch (0 when already touching).
    /// </summary>
    internal bool TryImpact(Vec2 center, Vec2 movement, Fix radius, out Fix ratio, out Vec2 contact)
    {
        ratio = Fix.Zero; contact = Vec2.zero;
        Fix start = Vec2.Dot(center - position, normal), end = Vec2.Dot(center + movement - position, normal);
        // Measured on the side the circle starts from, so both faces reflect.
        if (start < Fix.Zero) { start = -start; end = -end; }
        if (end >= start || end >= radius) return false;
        ratio = start <= radius ? Fix.Zero : (start - radius) / (start - end);
        Fix offset = Vec2.Dot(center + movement * ratio - position, along);
        if (Fix.Abs(offset) > halfLength) return false;
        contact = position + along * offset;
        return true;
    }

    /// <summary>
    /// The movement left after the touch and the velocity are mirrored across the surface:
    /// v' = v - 2(v·n)n, e.g. (3, -4) against normal (0, 1) becomes (3, 4).
    /// </summary>
    internal void Reflect(Vec2 center, Fix ratio, Vec2 contact, ref Vec2 movement, ref Vec2 velocity)
    {
        Vec2 done = movement * ratio;
        movement = done + Mirror(movement - done);
        velocity = Mirror(velocity);
        if (cue != null) CombatArt.PlaySound(cue, contact, 0.35f);
    }

    private Vec2 Mirror(Vec2 value) => value - normal * ((Fix)2 * Vec2.Dot(value, normal));

    internal bool Step(Fix step)
    {
        if (PlayerHandler.Get()?.GetPlayer(Owner)?.IsAlive != true) return false;
        remaining -= GameTime.FixedDeltaTime(Owner, step) * AbilitySession.ObjectTimerScale(position);
        return remaining > Fix.Zero;
    }

    internal void Sample(ref BoplReborn.Core.SimulationChecksum sum)
    {
        sum.Add(Owner); sum.Add(position.x.m_rawValue); sum.Add(position.y.m_rawValue);
        sum.Add(normal.x.m_rawValue); sum.Add(normal.y.m_rawValue);
        sum.Add(halfLength.m_rawValue); sum.Add(remaining.m_rawValue);
    }

    public void Dispose()
    {
        if (marker != null) UnityEngine.Object.Destroy(marker);
        AbilitySession.AbilityEvent(CombatKind.Mirror, Owner, "CLEANUP", "phase=surface_removed");
    }

    /// <summary>
    /// Transpiler for DetPhysics.Simulate: each call that moves a circle by its step's movement is
    /// preceded by AbilitySession.ReflectProjectile, which may bend that movement and the
    /// velocity at a mirror. Throws when Simulate has no such call, so a changed game is noticed.
    /// </summary>
    internal static IEnumerable<CodeInstruction> RouteCircleMovement(IEnumerable<CodeInstruction> instructions)
    {
        var move = AccessTools.DeclaredMethod(typeof(DetPhysics), "MoveCircle");
        var route = AccessTools.DeclaredMethod(typeof(ProjectileMirror), nameof(MoveCircle));
        int routed = 0;
        foreach (var instruction in instructions)
        {
            if (move != null && instruction.Calls(move)) { instruction.operand = route; routed++; }
            yield return instruction;
        }
        if (routed == 0) throw new InvalidOperationException("DetPhysics.Simulate moves no circle.");
    }

    // Takes the place of DetPhysics.MoveCircle, with the same arguments.
    private static void MoveCircle(PhysicsParent parent, ref Circle circle, ref Vec2 movement, ref Vec2 velocity)
    {
        AbilitySession.ReflectProjectile(parent, circle, ref movement, ref velocity);
        DetPhysics.MoveCircle(parent, ref circle, ref movement, ref velocity);
    }
}

/// <summary>
/// A timed status on a hit player: Bolas scales their input by Strength, Seal blocks one ability
/// Slot (-1 for the other kinds), Ink only marks them. The mark follows the player, even when
/// invisible.
/// </summary>
internal sealed class PlayerStatus : IDisposable
{
    private readonly SlimeController target;
    private readonly AudioClip ending;
    private readonly CombatIndicator mark;
    private Fix remaining;
    internal CombatKind Kind { get; }
    internal int SourceId { get; }
    internal int PlayerId { get; }
    internal int Slot { get; }
    internal Fix Strength { get; }

    internal PlayerStatus(CombatKind kind, int sourceId, SlimeController target, int slot, CombatBalance balance,
        Sprite art, AudioClip ending)
    {
        Kind = kind; SourceId = sourceId; this.target = target; PlayerId = target.playerNumber; Slot = slot;
        Strength = CombatCatalog.Fixed(balance.Strength);
        remaining = CombatCatalog.Fixed(balance.Duration);
        this.ending = ending;
        if (art != null && target.TryGetComponent(out FixTransform focus))
            mark = CombatIndicator.Create(art, focus, 1f, 0, 1.1f);
    }

    /// <summary>
    /// Counts down on the hit player's clock, so it pauses while their time is stopped. False
    /// once it runs out (with the ending sound) or the player is gone.
    /// </summary>
    internal bool Step(Fix step)
    {
        if (target == null || target.IsDestroyed || PlayerHandler.Get()?.GetPlayer(PlayerId)?.IsAlive != true) return false;
        remaining -= GameTime.FixedDeltaTime(PlayerId, step);
        if (remaining > Fix.Zero) return true;
        if (ending != null) CombatArt.PlaySound(ending, target.GetPos(), 0.3f);
        return false;
    }

    internal void Sample(ref BoplReborn.Core.SimulationChecksum sum)
    {
        sum.Add((int)Kind); sum.Add(SourceId); sum.Add(PlayerId); sum.Add(Slot);
        sum.Add(Strength.m_rawValue); sum.Add(remaining.m_rawValue);
    }

    public void Dispose()
    {
        if (mark != null) UnityEngine.Object.Destroy(mark.gameObject);
        AbilitySession.AbilityEvent(Kind, SourceId, "CLEANUP", "target=" + PlayerId);
    }
}

/// <summary>
/// Contacts of one ricochet shot, per tick. Record gathers this tick's colliders; Step compares
/// them with last tick's. A tick with any newly entered collider spends one ricochet, however
/// many it entered, so one bounce never costs several.
/// </summary>
internal sealed class RicochetContacts
{
    private SortedSet<int> pending = new SortedSet<int>(), previous = new SortedSet<int>();
    internal int Remaining { get; private set; }
    internal int PendingCount => pending.Count;
    internal IEnumerable<int> Pending => pending;
    internal int PreviousCount => previous.Count;
    internal IEnumerable<int> Previous => previous;

    internal RicochetContacts(int contacts) => Remaining = contacts;
    internal void Record(int collider) => pending.Add(collider);
    internal bool WasTouching(int collider) => previous.Contains(collider);

    /// <summary>Returns how many colliders were entered this tick.</summary>
    internal int Step()
    {
        int entered = 0;
        foreach (int collider in pending) if (!previous.Contains(collider)) entered++;
        if (entered > 0 && Remaining > 0) Remaining--;
        (previous, pending) = (pending, previous);
        pending.Clear();
        return entered;
    }
}

internal static class SawbladeCut
{
    /// <summary>
    /// Cuts every native rope that the blade, swept from start to end with the given radius,
    /// crosses, and returns how many.
    /// </summary>
    internal static int CutRopes(Vec2 start, Vec2 end, Fix radius)
    {
        int cut = 0;
        foreach (var rope in UnityEngine.Object.FindObjectsOfType<Rope>())
        {
            var points = rope.points;
            for (int index = 1; index < points.Count; index++)
            {
                if (!Intersects(start, end, points[index - 1], points[index], radius)) continue;
                rope.Cut(); cut++;
                break;
            }
        }
        return cut;
    }

    /// <summary>True when the segments start–end and a–b come within radius of each other.</summary>
    internal static bool Intersects(Vec2 start, Vec2 end, Vec2 a, Vec2 b, Fix radius)
    {
        Vec2 sweep = end - start, segment = b - a;
        Fix s1 = Cross(sweep, a - start), s2 = Cross(sweep, b - start);
        Fix s3 = Cross(segment, start - a), s4 = Cross(segment, end - a);
        // Strictly opposite sides both ways: the segments cross.
        if ((s1 > Fix.Zero && s2 < Fix.Zero || s1 < Fix.Zero && s2 > Fix.Zero) &&
            (s3 > Fix.Zero && s4 < Fix.Zero || s3 < Fix.Zero && s4 > Fix.Zero)) return true;
        Fix reach = radius * radius;
        return SqrDistance(start, a, b) <= reach || SqrDistance(end, a, b) <= reach
            || SqrDistance(a, start, end) <= reach || SqrDistance(b, start, end) <= reach;
    }

    private static Fix Cross(Vec2 u, Vec2 v) => u.x * v.y - u.y * v.x;

    private static Fix SqrDistance(Vec2 point, Vec2 a, Vec2 b)
    {
        Vec2 segment = b - a; Fix length = Vec2.SqrMagnitude(segment);
        Fix t = length == Fix.Zero ? Fix.Zero : CombatAbility.Clamp(Vec2.Dot(point - a, segment) / length, Fix.Zero, Fix.One);
        return Vec2.SqrMagnitude(point - (a + segment * t));
    }
}

internal static class ArenaEscape
{
    /// <summary>Past either blast-zone side or the top, or below the water line.</summary>
    internal static bool Outside(Vec2 position, Fix xMin, Fix xMax, Fix yMax, Fix water) =>
        position.x < xMin || position.x > xMax || position.y > yMax || position.y < water;
}
