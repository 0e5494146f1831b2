// Stand-in for the game's deterministic physics world (DetPhysics): the fixed step, contacts and their callbacks, ray and overlap queries.
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

public partial class DetPhysics
{
    public struct BeamColors
    {
        public Color white, yellow, orange, red;
    }

    static readonly DetPhysics world = new DetPhysics();
    public static int orbLayer = 9;
    internal static readonly Fix DefaultFriction = Fix.One / (Fix)2;
    static readonly Vec2 Gravity = new Vec2(Fix.Zero, (Fix)(-30));
    // Shapes this close count as touching, so a body resting on a platform keeps reporting its contact.
    static readonly Fix Slop = Fix.FromRaw(1L << 22);

    public PhysicsBodyList<Circle> circles = new PhysicsBodyList<Circle>();
    public PhysicsBodyList<RoundedRect> boxes = new PhysicsBodyList<RoundedRect>();
    public PhysicsBodyList<RoundedRect> roundedRects = new PhysicsBodyList<RoundedRect>();
    internal readonly List<DPhysicsCollider> waiting = new List<DPhysicsCollider>();
    internal Fix stepSize = Fix.One / (Fix)60;

    struct Entry
    {
        public DPhysicsCollider collider;
        public PhysicsBodyList list;
        public int index;
        public RoundedRect shape;
        public ref PhysicsBody Body => ref list.physicsBodies[index];
        public PhysicsParent Parent => list.parents[index];
    }
    struct Contact
    {
        public DPhysicsCollider first, second;
        public PhysicsParent firstParent, secondParent;
        public Vec2 normal, point;
    }
    readonly List<Entry> entries = new List<Entry>();
    readonly List<Contact> contacts = new List<Contact>();

    public static DetPhysics Get() => world;

    // One step: colliders enabled since the last step join, bodies fall and move (each circle through one
    // MoveCircle call), overlapping pairs are pushed apart and bounce, places go back to the FixTransforms,
    // and then each collider hears of its contacts.
    public void Simulate(Fix simDeltaTime)
    {
        stepSize = simDeltaTime;
        JoinWaiting();
        Advance(boxes, simDeltaTime);
        Advance(roundedRects, simDeltaTime);
        for (int i = 0; i < roundedRects.Length; i++) Collider(roundedRects, i).Measure(i);
        for (int i = 0; i < circles.Length; i++)
        {
            Collider(circles, i).Measure(i);
            ref PhysicsBody body = ref circles.physicsBodies[i];
            body.velocity += Gravity * (body.gravityScale * simDeltaTime);
            Vec2 movement = body.velocity * simDeltaTime;
            Vec2 velocity = body.velocity;
            MoveCircle(circles.parents[i], ref circles.shapes[i], ref movement, ref velocity);
            body.velocity = velocity;
            body.position += movement;
            body.rotation += body.angularVelocity * simDeltaTime;
        }
        Collect(-1);
        contacts.Clear();
        for (int a = 0; a < entries.Count; a++)
        {
            if (entries[a].list == roundedRects) continue;
            for (int b = 0; b < entries.Count; b++)
                if (b > a || entries[b].list == roundedRects) Touch(entries[a], entries[b]);
        }
        foreach (Entry entry in entries)
        {
            FixTransform anchor = entry.collider.Anchor;
            if (anchor == null) continue;
            anchor.position = entry.Body.position;
            anchor.rotation = entry.Body.rotation;
        }
        foreach (Contact contact in contacts)
        {
            if (contact.first.initHasBeenCalled)
                contact.first.OnCollide(new CollisionInformation { colliderPP = contact.secondParent, normal = contact.normal, contactPoint = contact.point });
            if (contact.second.initHasBeenCalled)
                contact.second.OnCollide(new CollisionInformation { colliderPP = contact.firstParent, normal = -contact.normal, contactPoint = contact.point });
        }
    }

    // Continuous collision for a circle against the platforms: the movement stops where the circle would first
    // touch one, so a fast circle cannot pass through a thin platform in one step.
    public static void MoveCircle(PhysicsParent parent, ref Circle circle, ref Vec2 movement, ref Vec2 velocity)
    {
        Fix length = Vec2.Magnitude(movement), reach = length;
        if (length == Fix.Zero) return;
        Vec2 direction = movement / length;
        PhysicsBodyList<RoundedRect> platforms = world.roundedRects;
        for (int i = 0; i < platforms.Length; i++)
        {
            RoundedRect grown = platforms.shapes[i];
            grown.radius += circle.radius;
            if (platforms.parents[i].hierarchyNumber != parent.hierarchyNumber &&
                Ray(grown, circle.center, direction, reach, out Fix distance) && distance > Fix.Zero)
                reach = distance;
        }
        if (reach < length) movement = direction * reach;
    }

    static void Advance(PhysicsBodyList list, Fix dt)
    {
        for (int i = 0; i < list.Length; i++)
        {
            ref PhysicsBody body = ref list.physicsBodies[i];
            body.velocity += Gravity * (body.gravityScale * dt);
            body.position += body.velocity * dt;
            body.rotation += body.angularVelocity * dt;
        }
    }

    static DPhysicsCollider Collider(PhysicsBodyList list, int index) => (DPhysicsCollider)list.parents[index].monobehaviourCollider;

    // Colliders enabled since the last step or query join now, once the code that made them has set them up.
    void JoinWaiting()
    {
        DPhysicsCollider[] joining = waiting.ToArray();
        waiting.Clear();
        foreach (DPhysicsCollider collider in joining) collider.Join();
    }

    // Fills entries with the colliders (circles, boxes, then platforms) on the layers of mask.
    void Collect(int mask, bool platformsOnly = false)
    {
        JoinWaiting();
        entries.Clear();
        foreach (PhysicsBodyList list in platformsOnly ? new PhysicsBodyList[] { roundedRects } : new PhysicsBodyList[] { circles, boxes, roundedRects })
            for (int i = 0; i < list.Length; i++)
            {
                DPhysicsCollider collider = Collider(list, i);
                if ((mask & (1 << collider.gameObject.layer)) == 0) continue;
                entries.Add(new Entry { collider = collider, list = list, index = i, shape = collider.Measure(i) });
            }
    }

    // A circle or a box (as its inscribed circle) against any shape.
    void Touch(Entry a, Entry b)
    {
        ref PhysicsBody first = ref a.Body;
        ref PhysicsBody second = ref b.Body;
        Fix total = first.inverseMass + second.inverseMass;
        // Of two immovable bodies only players' (a slime and a form) touch: each hears the contact, neither is pushed.
        bool immovable = total <= Fix.Zero;
        if (a.Parent.hierarchyNumber == b.Parent.hierarchyNumber || immovable && (a.collider.GetComponent<PlayerCollision>() == null || b.collider.GetComponent<PlayerCollision>() == null)) return;
        Fix reach = a.shape.radius + Fix.Min(a.shape.halfWidth, a.shape.halfHeight);
        Fix depth = reach - Closest(b.shape, a.shape.center, out Vec2 normal, out Vec2 point);
        if (depth < -Slop) return;
        contacts.Add(new Contact { first = a.collider, second = b.collider, firstParent = a.Parent, secondParent = b.Parent, normal = normal, point = point });
        if (immovable) return;
        if (depth > Fix.Zero)
        {
            Vec2 apart = normal * (depth / total);
            first.position += apart * first.inverseMass;
            second.position -= apart * second.inverseMass;
        }
        Vec2 relative = first.velocity - second.velocity;
        Fix closing = Vec2.Dot(relative, normal);
        if (closing < Fix.Zero)
        {
            // Slow contacts (a body resting under gravity) do not bounce, so resting bodies settle.
            Fix bounce = closing < -Fix.One ? Fix.Max(first.bounciness, second.bounciness) : Fix.Zero;
            Fix impulse = -(Fix.One + bounce) * closing / total;
            first.velocity += normal * (impulse * first.inverseMass);
            second.velocity -= normal * (impulse * second.inverseMass);
            // Friction: the sliding speed stops entirely under static friction, else is slowed by dynamic friction.
            Vec2 slide = relative - normal * closing;
            Fix speed = Vec2.Magnitude(slide);
            if (speed > Fix.Zero)
            {
                Fix stop = speed / total;
                if (stop > impulse * (first.staticFriction + second.staticFriction) / (Fix)2)
                    stop = impulse * (first.dynamicFriction + second.dynamicFriction) / (Fix)2;
                Vec2 along = slide / speed * stop;
                first.velocity -= along * first.inverseMass;
                second.velocity += along * second.inverseMass;
            }
        }
    }

    // Signed distance from p to the shape's outline, with the outward normal toward p and the nearest outline point.
    internal static Fix Closest(RoundedRect shape, Vec2 p, out Vec2 normal, out Vec2 point)
    {
        Vec2 turn = new Vec2(shape.rotation);
        Vec2 local = Vec2.ComplexMul(p - shape.center, new Vec2(turn.x, -turn.y));
        Vec2 core = new Vec2(Fix.Clamp(local.x, -shape.halfWidth, shape.halfWidth), Fix.Clamp(local.y, -shape.halfHeight, shape.halfHeight));
        Fix distance = Vec2.Magnitude(local - core);
        Vec2 outward;
        if (distance > Fix.Zero) outward = (local - core) / distance;
        else
        {
            // Inside the core: leave through the nearest side.
            Fix toSide = shape.halfWidth - Fix.Abs(local.x), toTop = shape.halfHeight - Fix.Abs(local.y);
            if (toSide <= toTop) { outward = new Vec2(local.x < Fix.Zero ? -Fix.One : Fix.One, Fix.Zero); core.x = outward.x * shape.halfWidth; distance = -toSide; }
            else { outward = new Vec2(Fix.Zero, local.y < Fix.Zero ? -Fix.One : Fix.One); core.y = outward.y * shape.halfHeight; distance = -toTop; }
        }
        normal = Vec2.ComplexMul(outward, turn);
        point = shape.center + Vec2.ComplexMul(core + outward * shape.radius, turn);
        return distance - shape.radius;
    }

    // Distance along a unit direction to where the ray enters the shape (zero from inside), if within reach.
    static bool Ray(RoundedRect shape, Vec2 origin, Vec2 direction, Fix reach, out Fix distance)
    {
        Vec2 turn = new Vec2(shape.rotation), back = new Vec2(turn.x, -turn.y);
        Vec2 o = Vec2.ComplexMul(origin - shape.center, back), d = Vec2.ComplexMul(direction, back);
        Fix w = shape.halfWidth, h = shape.halfHeight, r = shape.radius;
        distance = Fix.MaxValue;
        if (Slab(o, d, w + r, h, out Fix t)) distance = Fix.Min(distance, t);
        if (Slab(o, d, w, h + r, out t)) distance = Fix.Min(distance, t);
        for (int corner = 0; corner < 4; corner++)
        {
            Vec2 center = new Vec2(corner < 2 ? -w : w, corner % 2 == 0 ? -h : h);
            if (Disc(o - center, d, r, out t)) distance = Fix.Min(distance, t);
        }
        return distance <= reach;
    }

    static bool Slab(Vec2 o, Vec2 d, Fix x, Fix y, out Fix near)
    {
        near = Fix.Zero;
        Fix far = Fix.MaxValue;
        return Axis(o.x, d.x, x, ref near, ref far) && Axis(o.y, d.y, y, ref near, ref far);
    }

    static bool Axis(Fix o, Fix d, Fix extent, ref Fix near, ref Fix far)
    {
        if (d == Fix.Zero) return Fix.Abs(o) <= extent;
        Fix a = (-extent - o) / d, b = (extent - o) / d;
        near = Fix.Max(near, Fix.Min(a, b));
        far = Fix.Min(far, Fix.Max(a, b));
        return near <= far;
    }

    static bool Disc(Vec2 m, Vec2 d, Fix r, out Fix t)
    {
        Fix b = Vec2.Dot(m, d), c = Vec2.Dot(m, m) - r * r, disc = b * b - c;
        t = Fix.Zero;
        if (c <= Fix.Zero) return true;
        if (b > Fix.Zero || disc < Fix.Zero) return false;
        t = -b - Fix.Sqrt(disc);
        return true;
    }

    void Cast(Vec2 start, Vec2 direction, Fix distance, int mask, bool platformsOnly, List<RaycastInformation> hits, int maxHits)
    {
        Vec2 unit = Vec2.NormalizedSafe(direction);
        if (unit == Vec2.zero) return;
        Collect(mask, platformsOnly);
        foreach (Entry entry in entries)
            if ((maxHits <= 0 || hits.Count < maxHits) && Ray(entry.shape, start, unit, distance, out Fix at))
                hits.Add(new RaycastInformation { pp = entry.Parent, nearPos = start + unit * at, nearDist = at });
    }

    RaycastInformation Nearest(Vec2 start, Vec2 direction, Fix distance, int mask, bool platformsOnly)
    {
        List<RaycastInformation> hits = new List<RaycastInformation>();
        Cast(start, direction, distance, mask, platformsOnly, hits, 0);
        RaycastInformation best = RaycastInformation.Empty();
        foreach (RaycastInformation hit in hits) if (hit.nearDist < best.nearDist) best = hit;
        return best;
    }

    public RaycastInformation RaycastToClosest(Vec2 start, Vec2 direction, Fix distance, LayerMask mask) =>
        Nearest(start, direction, distance, mask, false);

    public RaycastInformation RaycastToClosestRoundedRect(Vec2 start, Vec2 direction, Fix distance) =>
        Nearest(start, direction, distance, ~0, true);

    // Adds every collider the ray crosses (at most maxHits when it is above zero) and returns how many it added.
    public int RaycastAll(Vec2 start, Vec2 direction, Fix distance, LayerMask mask, List<RaycastInformation> results, int maxHits)
    {
        int before = results.Count;
        Cast(start, direction, distance, mask, false, results, maxHits <= 0 ? 0 : before + maxHits);
        return results.Count - before;
    }

    // Fills the buffer with the colliders overlapping the circle and returns how many it holds.
    public int CircleCastAll(Vec2 center, Fix radius, LayerMask mask, ref PhysicsParent[] buffer)
    {
        Collect(mask);
        int found = 0;
        foreach (Entry entry in entries)
            if (found < buffer.Length && Closest(entry.shape, center, out _, out _) <= radius) buffer[found++] = entry.Parent;
        return found;
    }
}
