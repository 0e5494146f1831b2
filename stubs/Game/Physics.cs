// Stand-in for the game's deterministic physics: fixed-point transforms, rigid bodies, circle/box/rounded-rectangle colliders, the step and ray and overlap queries.
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

public partial class FixTransform : MonoBehaviour
{
    [SerializeField] Vec2 fixedPosition;
    [SerializeField] Fix fixedRotation;
    public Fix Scale = Fix.One;

    // Setting the fixed position or rotation also places the engine transform, which is what is drawn.
    public Vec2 position
    {
        get => fixedPosition;
        set { fixedPosition = value; transform.position = new Vector3((float)value.x, (float)value.y, transform.position.z); }
    }
    public Fix rotation
    {
        get => fixedRotation;
        set { fixedRotation = value; transform.rotation = Quaternion.Euler(0f, 0f, (float)value * Mathf.Rad2Deg); }
    }
    public bool IsDestroyed => this == null;

    public static GameObject InstantiateFixed(GameObject prefab, Vec2 position, Fix rotation)
    {
        GameObject instance = Instantiate(prefab);
        FixTransform anchor = instance.GetComponent<FixTransform>();
        if (anchor != null) { anchor.position = position; anchor.rotation = rotation; }
        return instance;
    }
    public static T InstantiateFixed<T>(T prefab, Vec2 position, Fix rotation) where T : Component =>
        InstantiateFixed(prefab.gameObject, position, rotation).GetComponent<T>();
}

// The simulated state of one collider, held in its DetPhysics list while it takes part in the simulation.
public partial struct PhysicsBody
{
    public Vec2 position, velocity;
    public Fix rotation, angularVelocity, inverseMass, inverseInertia;
    public Fix staticFriction, dynamicFriction, bounciness, gravityScale;
}

public partial struct PhysicsParent
{
    public FixTransform fixTrans;
    public int hierarchyNumber;
    public IPhysicsCollider monobehaviourCollider;
    public int instanceId;
}

public partial struct Circle
{
    public Vec2 center;
    public Fix radius;
}

// A rectangle (half extents around the center, turned by rotation) grown by radius: a point with a radius is a circle, a radius of zero a box.
public partial struct RoundedRect
{
    public Vec2 center;
    public Fix halfWidth, halfHeight, radius, rotation;
}

public partial struct RaycastInformation
{
    public PhysicsParent pp;
    public Vec2 nearPos;
    public Fix nearDist;
    public bool HitSomething() => pp.monobehaviourCollider != null;
    public static RaycastInformation Empty() => new RaycastInformation { nearDist = Fix.MaxValue };
}

public partial struct CollisionInformation
{
    // The other collider, the normal pointing from its surface toward this collider, and the point on its surface.
    public PhysicsParent colliderPP;
    public Vec2 normal, contactPoint;
}

public interface ICollisionCallback
{
    void OnCollide(CollisionInformation collision);
}

public interface IPhysicsCollider
{
    Vec2 position { get; set; }
    Fix rotation { get; set; }
    Vec2 velocity { get; set; }
    Fix angularVelocity { get; set; }
    Fix inverseMass { get; set; }
    Fix inverseMomentOfInertia { get; set; }
    bool initHasBeenCalled { get; }
    bool IsDestroyed { get; }
    void UpdatePhysicsPositions();
    void AddForceAtPosition(Vec2 force, Vec2 position, ForceMode2D mode);
    void RegisterCollisionCallback(ICollisionCallback callback);
    void UnRegisterCollisionCallback(ICollisionCallback callback);
    BoplBody GetBody();
}

public abstract partial class PhysicsBodyList
{
    public PhysicsBody[] physicsBodies = new PhysicsBody[8];
    public PhysicsParent[] parents = new PhysicsParent[8];
    public int Length;

    public int ColliderIndex(int instanceId)
    {
        for (int i = 0; i < Length; i++) if (parents[i].instanceId == instanceId) return i;
        return -1;
    }
    internal virtual void Add(PhysicsParent parent, PhysicsBody body)
    {
        if (Length == parents.Length)
        {
            System.Array.Resize(ref parents, Length * 2);
            System.Array.Resize(ref physicsBodies, Length * 2);
        }
        parents[Length] = parent;
        physicsBodies[Length++] = body;
    }
    // Later entries move down, so the order (and with it the simulation) stays the order of joining.
    internal virtual void RemoveAt(int index)
    {
        Length--;
        System.Array.Copy(parents, index + 1, parents, index, Length - index);
        System.Array.Copy(physicsBodies, index + 1, physicsBodies, index, Length - index);
        parents[Length] = default;
    }
}

public partial class PhysicsBodyList<T> : PhysicsBodyList where T : struct
{
    public T[] shapes = new T[8];

    internal override void Add(PhysicsParent parent, PhysicsBody body)
    {
        base.Add(parent, body);
        if (shapes.Length < parents.Length) System.Array.Resize(ref shapes, parents.Length);
    }
    internal override void RemoveAt(int index)
    {
        System.Array.Copy(shapes, index + 1, shapes, index, Length - index - 1);
        base.RemoveAt(index);
    }
}

// What the three collider kinds share. A collider joins the simulation at the first step or query after it is
// enabled (initHasBeenCalled), taking its place from its FixTransform and its start velocity, gravity and bounce from
// its BoplBody; without a BoplBody it is immovable. Once joined, the simulation owns its place: move it through
// position/rotation and UpdatePhysicsPositions, not through the FixTransform.
public abstract partial class DPhysicsCollider : MonoUpdatable, IPhysicsCollider
{
    PhysicsBody detached;
    bool everJoined;
    FixTransform anchor;
    readonly List<ICollisionCallback> callbacks = new List<ICollisionCallback>();

    public bool initHasBeenCalled { get; private set; }
    bool IPhysicsCollider.IsDestroyed => IsDestroyed || this == null;

    internal abstract PhysicsBodyList List { get; }
    // Writes the collider's shape into its list and returns it as a rounded rectangle.
    internal abstract RoundedRect Measure(int index);
    public abstract void AddForceAtPosition(Vec2 force, Vec2 position, ForceMode2D mode);
    public abstract void OnCollide(CollisionInformation collision);

    internal Fix Scale => anchor != null ? anchor.Scale : Fix.One;
    internal FixTransform Anchor => anchor;

    ref PhysicsBody State
    {
        get
        {
            int index = initHasBeenCalled ? List.ColliderIndex(GetInstanceID()) : -1;
            if (index >= 0) return ref List.physicsBodies[index];
            return ref detached;
        }
    }

    public Vec2 position { get => State.position; set => State.position = value; }
    public Fix rotation { get => State.rotation; set => State.rotation = value; }
    public Vec2 velocity { get => State.velocity; set => State.velocity = value; }
    public Fix angularVelocity { get => State.angularVelocity; set => State.angularVelocity = value; }
    public Fix inverseMass { get => State.inverseMass; set => State.inverseMass = value; }
    public Fix inverseMomentOfInertia { get => State.inverseInertia; set => State.inverseInertia = value; }

    public BoplBody GetBody() => GetComponentInParent<BoplBody>();
    public PhysicsParent GetPhysicsParent()
    {
        BoplBody body = GetBody();
        return new PhysicsParent
        {
            fixTrans = anchor != null ? anchor : GetComponentInParent<FixTransform>(),
            hierarchyNumber = body != null ? body.HierarchyNumber : HierarchyNumber,
            monobehaviourCollider = this,
            instanceId = GetInstanceID(),
        };
    }

    // Copies the simulated place back to the FixTransform.
    public void UpdatePhysicsPositions()
    {
        if (anchor == null) return;
        anchor.position = State.position;
        anchor.rotation = State.rotation;
    }

    public void RegisterCollisionCallback(ICollisionCallback callback) { if (!callbacks.Contains(callback)) callbacks.Add(callback); }
    public void UnRegisterCollisionCallback(ICollisionCallback callback) => callbacks.Remove(callback);

    protected void Push(Vec2 force, Vec2 point, ForceMode2D mode)
    {
        ref PhysicsBody body = ref State;
        Fix scale = mode == ForceMode2D.Impulse ? Fix.One : DetPhysics.Get().stepSize;
        body.velocity += force * (body.inverseMass * scale);
        Vec2 arm = point - body.position;
        body.angularVelocity += (arm.x * force.y - arm.y * force.x) * body.inverseInertia * scale;
    }

    protected void Report(CollisionInformation collision)
    {
        foreach (ICollisionCallback callback in callbacks.ToArray()) callback.OnCollide(collision);
    }

    void Awake() => Updater.RegisterUpdatable(this);
    void OnEnable() => DetPhysics.Get().waiting.Add(this);
    void OnDisable() => Leave();
    public override void OnDestroyUpdatable() => Leave();

    internal void Join()
    {
        if (initHasBeenCalled) return;
        anchor = GetComponentInParent<FixTransform>();
        BoplBody body = GetBody();
        if (!everJoined)
        {
            everJoined = true;
            bool moving = body != null;
            detached.velocity = moving ? body.StartVelocity : Vec2.zero;
            detached.inverseMass = detached.inverseInertia = moving ? Fix.One : Fix.Zero;
            detached.gravityScale = moving ? body.gravityScale : Fix.Zero;
            detached.bounciness = moving ? body.bounciness : Fix.Zero;
            detached.staticFriction = detached.dynamicFriction = DetPhysics.DefaultFriction;
        }
        if (anchor != null) { detached.position = anchor.position; detached.rotation = anchor.rotation; }
        List.Add(GetPhysicsParent(), detached);
        initHasBeenCalled = true;
    }

    void Leave()
    {
        DetPhysics.Get().waiting.Remove(this);
        if (!initHasBeenCalled) return;
        int index = List.ColliderIndex(GetInstanceID());
        if (index >= 0) { detached = List.physicsBodies[index]; List.RemoveAt(index); }
        initHasBeenCalled = false;
    }
}

public partial class DPhysicsCircle : DPhysicsCollider
{
    public Fix radius;

    internal override PhysicsBodyList List => DetPhysics.Get().circles;
    internal override RoundedRect Measure(int index)
    {
        PhysicsBodyList<Circle> list = DetPhysics.Get().circles;
        PhysicsBody body = list.physicsBodies[index];
        list.shapes[index] = new Circle { center = body.position, radius = radius * Scale };
        return new RoundedRect { center = body.position, rotation = body.rotation, radius = radius * Scale };
    }
    public override void AddForceAtPosition(Vec2 force, Vec2 position, ForceMode2D mode) => Push(force, position, mode);
    public override void OnCollide(CollisionInformation collision) => Report(collision);
}

public partial class DPhysicsBox : DPhysicsCollider
{
    public Fix halfWidth = Fix.One / (Fix)2, halfHeight = Fix.One / (Fix)2;

    internal override PhysicsBodyList List => DetPhysics.Get().boxes;
    internal override RoundedRect Measure(int index)
    {
        PhysicsBodyList<RoundedRect> list = DetPhysics.Get().boxes;
        PhysicsBody body = list.physicsBodies[index];
        return list.shapes[index] = new RoundedRect
        {
            center = body.position, rotation = body.rotation, halfWidth = halfWidth * Scale, halfHeight = halfHeight * Scale,
        };
    }
    public override void AddForceAtPosition(Vec2 force, Vec2 position, ForceMode2D mode) => Push(force, position, mode);
    public override void OnCollide(CollisionInformation collision) => Report(collision);
}

// A platform's shape: outer half extents with corners rounded by radius.
public partial class DPhysicsRoundedRect : DPhysicsCollider
{
    public Fix halfWidth = Fix.One, halfHeight = Fix.One / (Fix)2, radius = Fix.One / (Fix)4;

    internal override PhysicsBodyList List => DetPhysics.Get().roundedRects;
    internal override RoundedRect Measure(int index) => DetPhysics.Get().roundedRects.shapes[index] = Outline();
    // The inner box where the simulation holds it, and the radius around it.
    internal RoundedRect Outline()
    {
        Fix scale = Scale, round = radius * scale;
        return new RoundedRect
        {
            center = position, rotation = rotation, radius = round,
            halfWidth = Fix.Max(Fix.Zero, halfWidth * scale - round), halfHeight = Fix.Max(Fix.Zero, halfHeight * scale - round),
        };
    }
    public override void AddForceAtPosition(Vec2 force, Vec2 position, ForceMode2D mode) => Push(force, position, mode);
    public override void OnCollide(CollisionInformation collision) => Report(collision);
}

// The rigid body of an object; its colliders carry the simulated state once they have joined.
public partial class BoplBody : MonoUpdatable
{
    public Vec2 StartVelocity;
    public Fix gravityScale = Fix.One, bounciness;

    // The first collider that has joined the simulation.
    DPhysicsCollider Shape
    {
        get
        {
            foreach (DPhysicsCollider shape in GetComponentsInChildren<DPhysicsCollider>()) if (shape.initHasBeenCalled) return shape;
            return null;
        }
    }
    public Vec2 position { get { DPhysicsCollider shape = Shape; return shape != null ? shape.position : GetComponent<FixTransform>().position; } }
    public Fix rotation { get { DPhysicsCollider shape = Shape; return shape != null ? shape.rotation : GetComponent<FixTransform>().rotation; } }
    public Vec2 velocity
    {
        get { DPhysicsCollider shape = Shape; return shape != null ? shape.velocity : StartVelocity; }
        set { DPhysicsCollider shape = Shape; if (shape != null) shape.velocity = value; else StartVelocity = value; }
    }
    public Fix angularVelocity
    {
        get { DPhysicsCollider shape = Shape; return shape != null ? shape.angularVelocity : Fix.Zero; }
        set { DPhysicsCollider shape = Shape; if (shape != null) shape.angularVelocity = value; }
    }
    public bool HasBeenInitialized => Shape != null;
    public bool IsComposite() => GetComponentsInChildren<DPhysicsCollider>().Length > 1;

    void Awake() => Updater.RegisterUpdatable(this);
}
