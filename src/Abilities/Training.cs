/*
 * Groups several small pieces of local Training and combat physics code. TrainingInput binds one
 * keyboard key per Training action in the "Development.Training" config section and raises
 * Revision whenever a key binding or the hint setting changes. MassTransfer, SpringTether and
 * NativeSlimeForm are timed effects: each counts down a remaining time from its balance values,
 * ends when its owner dies or its bodies stop qualifying, and feeds its state into a
 * SimulationChecksum through Sample. MassTransfer only computes paired MassChange records, which
 * remember the old inverse mass and inertia so they can be put back later. PhysicsExpansion holds
 * the shared checks and forces: the Dynamic body test, orbit steering and a capped, damped spring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx.Configuration;
using BoplFixedMath;
using UnityEngine.InputSystem;

namespace BoplReborn.Abilities
{
    /// <summary>
    /// Reads Training key bindings, hint visibility and respawn mode from config, and builds the
    /// localized control hint lines.
    /// </summary>
    internal sealed class TrainingInput
    {
        private const string Section = "Development.Training";
        /// <summary>
        /// Filled once by the constructor. Pressed and Label index it directly, so they throw for
        /// any action the constructor did not bind.
        /// </summary>
        private readonly Dictionary<TrainingAction, ConfigEntry<Key>> bindings = new Dictionary<TrainingAction, ConfigEntry<Key>>();
        private readonly ConfigEntry<bool> hints;
        private readonly ConfigEntry<TrainingRespawnMode> respawn;

        internal TrainingInput(ConfigFile config)
        {
            Bind(config, TrainingAction.Menu, Key.F5);
            Bind(config, TrainingAction.Slot, Key.F6);
            Bind(config, TrainingAction.Next, Key.F7);
            Bind(config, TrainingAction.Previous, Key.F8);
            Bind(config, TrainingAction.Restart, Key.F9);
            Bind(config, TrainingAction.Pickup, Key.F10);
            Bind(config, TrainingAction.Hints, Key.F4);
            Bind(config, TrainingAction.Respawn, Key.Home);
            Bind(config, TrainingAction.ResetCooldowns, Key.End);
            hints = config.Bind(Section, "ShowHints", true, "Show controls during a local Training match.");
            respawn = config.Bind(Section, "RespawnMode", TrainingRespawnMode.Standard, "Local Training respawn location.");
            // Only hint visibility and key bindings raise Revision; a RespawnMode change does not.
            hints.SettingChanged += delegate { Revision++; };
        }

        /// <summary>
        /// Starts at zero and rises on each relevant setting change, so a caller can compare a
        /// stored value to see whether its hint text is stale.
        /// </summary>
        internal int Revision { get; private set; }
        internal bool ShowHints { get => hints.Value; set => hints.Value = value; }
        internal TrainingRespawnMode RespawnMode { get => respawn.Value; set => respawn.Value = value; }

        internal bool Pressed(TrainingAction action, Keyboard keyboard)
        {
            Key key = bindings[action].Value;
            // Short-circuit order keeps the keyboard indexer from being reached for an unbound key
            // or a missing keyboard; either case reads as not pressed.
            return key != Key.None && keyboard != null && keyboard[key].wasPressedThisFrame;
        }

        internal bool MenuPressed(Keyboard keyboard)
        {
            Gamepad gamepad = Gamepad.current;
            // Clicking the gamepad right stick opens the menu even when the Menu key is set to
            // None.
            return Pressed(TrainingAction.Menu, keyboard) || (gamepad?.rightStickButton.wasPressedThisFrame ?? false);
        }

        internal string Label(TrainingAction action, Keyboard keyboard)
        {
            // LobbyText takes an English and a Russian string.
            Key key = bindings[action].Value; if (key == Key.None) return AbilitySession.LobbyText("Unbound", "Не назначено");
            var control = keyboard == null ? null : keyboard[key];
            // Falls back from the short display name to the full name, then to the enum name, so
            // with no keyboard the label is just the key name, for example "F5".
            return control?.shortDisplayName ?? control?.displayName ?? key.ToString();
        }

        internal string[] Lines(Keyboard keyboard, Gamepad gamepad)
        {
            // Formats one hint as the key label, two spaces, then the localized description.
            string Line(TrainingAction action, string en, string ru) { return Label(action, keyboard) + "  " + AbilitySession.LobbyText(en, ru); }
            string menu = Label(TrainingAction.Menu, keyboard);
            // With a gamepad connected, the menu label becomes "<key> / <stick button>".
            if (gamepad != null) { var button = gamepad.rightStickButton; menu += " / " + (button.shortDisplayName ?? button.displayName); }
            // Returns eight lines in a fixed order; the ability line shows both keys, for example
            // "F8 / F7  Previous / next ability" with the defaults.
            return new[] { menu + "  " + AbilitySession.LobbyText("Training menu", "Меню тренировки"), Line(TrainingAction.Slot, "Select slot", "Выбрать слот"), Label(TrainingAction.Previous, keyboard) + " / " + Line(TrainingAction.Next, "Previous / next ability", "Пред. / след. способность"), Line(TrainingAction.Pickup, "Spawn pickup", "Создать предмет"), Line(TrainingAction.Restart, "Restart arena", "Перезапустить арену"), Line(TrainingAction.Respawn, "Respawn", "Возродиться"), Line(TrainingAction.ResetCooldowns, "Reset cooldowns", "Сбросить перезарядку"), Line(TrainingAction.Hints, "Hide hints", "Скрыть подсказки") };
        }

        private void Bind(ConfigFile config, TrainingAction action, Key key)
        {
            // Each action gets a config key named after it, such as "MenuKey". Dictionary.Add
            // throws if the same action is bound twice.
            var entry = config.Bind(Section, action + "Key", key, "Local Training keyboard binding. None disables it.");
            bindings.Add(action, entry);
            entry.SettingChanged += delegate { Revision++; };
        }
    }

    /// <summary>
    /// Pairs a body's inverse mass and inverse moment of inertia as they were at construction with
    /// the values to apply, so a change can be applied and later undone.
    /// </summary>
    internal readonly struct MassChange
    {
        private readonly IPhysicsCollider collider; private readonly Fix mass; private readonly Fix inertia; private readonly Fix appliedMass; private readonly Fix appliedInertia;
        internal IPhysicsCollider Body { get => collider; }
        /// <summary>
        /// The old values are read here, so the record must be built before Apply runs on that
        /// body.
        /// </summary>
        internal MassChange(IPhysicsCollider body, Fix nextMass, Fix nextInertia) { collider = body; mass = body.inverseMass; inertia = body.inverseMomentOfInertia; appliedMass = nextMass; appliedInertia = nextInertia; }
        internal void Apply() { Body.inverseMass = appliedMass; Body.inverseMomentOfInertia = appliedInertia; }
        /// <summary>
        /// Skips destroyed or uninitialized bodies. Each field is reverted only if it still holds
        /// the applied value; if other code has set it since, for example to 1/3 after 1/2 was
        /// applied, that newer value is kept.
        /// </summary>
        internal void Restore() { if (Body.IsDestroyed || !Body.initHasBeenCalled) return; if (Body.inverseMass == appliedMass) Body.inverseMass = mass; if (Body.inverseMomentOfInertia == appliedInertia) Body.inverseMomentOfInertia = inertia; }
    }

    /// <summary>
    /// A timed link that moves a fraction of one body's mass to another while its owner is alive,
    /// drawn as a spring visual between them.
    /// </summary>
    internal sealed class MassTransfer : IDisposable
    {
        private readonly PhysicsParent donor;
        private readonly PhysicsParent receiver;
        private readonly Fix fraction;
        private readonly SpringVisual visual;
        private readonly AudioClip ending;
        private Fix remaining;
        internal int Owner { get; }

        internal MassTransfer(int owner, PhysicsParent a, PhysicsParent b, CombatBalance balance, Sprite flow, AudioClip ending)
        {
            // Strength becomes the moved fraction and Duration the countdown.
            Owner = owner; donor = a; receiver = b; fraction = CombatCatalog.Fixed(balance.Strength); remaining = CombatCatalog.Fixed(balance.Duration); this.ending = ending;
            // A failed visual is logged and left null; Dispose checks for null before destroying
            // it.
            try { visual = SpringVisual.Create(a.fixTrans, b.fixTrans, true, flow); } catch (Exception error) { AbilitySession.LogFailure("siphon_view_failed", error); }
        }

        /// <summary>
        /// Both bounds apply to inverse mass, so heavier bodies have smaller values. Composite
        /// bodies are rejected.
        /// </summary>
        internal static bool Eligible(PhysicsParent target) { return PhysicsExpansion.Dynamic(target, false) && target.monobehaviourCollider.inverseMass >= CombatCatalog.Fixed(25) && target.monobehaviourCollider.inverseMass <= 10L && !target.monobehaviourCollider.GetBody().IsComposite(); }
        internal bool Touches(IPhysicsCollider body) { return donor.monobehaviourCollider == body || receiver.monobehaviourCollider == body; }
        /// <summary>
        /// Rechecked on every read, so Step and TryCompute both stop as soon as either body no
        /// longer qualifies or the owner dies.
        /// </summary>
        internal bool Active { get { return remaining > Fix.Zero && Eligible(donor) && Eligible(receiver) && PlayerHandler.Get()?.GetPlayer(Owner)?.IsAlive == true; } }
        internal bool Step(Fix step)
        {
            if (!Active) return false;
            Vec2 center = (donor.monobehaviourCollider.position + receiver.monobehaviourCollider.position) / 2;
            // Time runs at the owner's rate times the object timer scale at the midpoint between
            // the two bodies.
            remaining -= GameTime.FixedDeltaTime(Owner, step) * AbilitySession.ObjectTimerScale(center);
            if (remaining > Fix.Zero) return true;
            // The ending sound plays only when the timer runs out, not when Active turns false.
            if (ending != null) CombatArt.PlaySound(ending, center, 0.28f);
            return false;
        }
        internal bool TryCompute(out MassChange source, out MassChange target)
        {
            source = target = default(MassChange);
            if (!Active) return false;
            var a = donor.monobehaviourCollider; var b = receiver.monobehaviourCollider;
            // Masses come from inverse masses. Dynamic has already required inverseMass > 0
            // through Active. Example: source mass 2, target mass 4, fraction 0.25 gives moved
            // 0.5, so 1.5 and 4.5.
            Fix sourceMass = Fix.One / a.inverseMass, targetMass = Fix.One / b.inverseMass, moved = sourceMass * fraction, nextSource = sourceMass - moved, nextTarget = targetMass + moved;
            // A fraction of 1 or more empties the source, so nothing is computed.
            if (nextSource <= Fix.Zero || nextTarget <= Fix.Zero) return false;
            // Inverse inertia is scaled by old/new mass so inertia changes in step with mass; in
            // the example the source's inverse inertia is multiplied by 2/1.5.
            source = new MassChange(a, Fix.One / nextSource, a.inverseMomentOfInertia * (sourceMass / nextSource));
            target = new MassChange(b, Fix.One / nextTarget, b.inverseMomentOfInertia * (targetMass / nextTarget));
            return true;
        }

        /// <summary>
        /// The set and order of the added values determine the checksum, so changing either changes
        /// the result.
        /// </summary>
        internal void Sample(ref BoplReborn.Core.SimulationChecksum sum) { sum.Add(Owner); sum.Add(donor.hierarchyNumber); sum.Add(receiver.hierarchyNumber); sum.Add(remaining.m_rawValue); sum.Add(fraction.m_rawValue); }
        /// <summary>
        /// Destroys only the visual and leaves any applied mass in place; MassChange.Restore is the
        /// separate way back.
        /// </summary>
        public void Dispose() { if (visual != null) UnityEngine.Object.Destroy(visual.gameObject); }
    }

    /// <summary>
    /// Runs a timed transformation on a copy of the native dash body, moving it with player input
    /// until the time runs out or the caster dies.
    /// </summary>
    public sealed class NativeSlimeForm : MonoUpdatable, IAbilityComponent
    {
        /// <summary>
        /// Serialized so the copies Instantiate makes of the template carry the kind, sprite and
        /// sound clips.
        /// </summary>
        [SerializeField] private CombatKind kind;
        [SerializeField] private Sprite wing;
        [SerializeField] private AudioClip cue;
        [SerializeField] private AudioClip finishCue;
        private Ability ability;
        private PlayerBody body;
        private PlayerPhysics physics;
        private SpriteRenderer face;
        private SpriteRenderer sail;
        private Fix remaining;
        private bool active;
        private bool facingRight;
        private int ownerId;

        internal static GameObject Create(CombatKind kind, GameObject nativeDash, Sprite wing, AudioClip cue, AudioClip finishCue, Fix cooldown, AbilityScope scope)
        {
            // The template must carry Dash, DPhysicsBox and PlayerCollision; otherwise no form is
            // built and the call throws.
            if (nativeDash == null || nativeDash.GetComponent<Dash>() == null || nativeDash.GetComponent<DPhysicsBox>() == null || nativeDash.GetComponent<PlayerCollision>() == null) throw new InvalidOperationException("Audited native transformation body unavailable.");
            // The root is inactive, so clones placed under it stay inactive and do not run Awake.
            // It survives scene loads until the scope disposes it.
            var root = new GameObject("Inactive Reborn transformation template"); root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(root); scope.Own(delegate { UnityEngine.Object.Destroy(root); });
            var form = UnityEngine.Object.Instantiate(nativeDash, root.transform, false); form.name = CombatBalance.Id(kind); form.SetActive(false);
            // Keep the native body, physics and collider components; remove every ability component.
            foreach (var behaviour in form.GetComponents<MonoBehaviour>().OfType<IAbilityComponent>().ToArray()) { var mono = behaviour as MonoBehaviour; if (mono != null) UnityEngine.Object.Destroy(mono); }
            // The Ability component is kept from the native body and reused with this form's
            // cooldown; only the Porcupine form kills players on contact.
            var ability = form.GetComponent<Ability>(); ability.KillPlayersOnContact = kind == CombatKind.Porcupine; ability.Cooldown = cooldown;
            // Added to the inactive clone, so Awake and registration with the Updater wait until a
            // copy is activated.
            var native = form.AddComponent<NativeSlimeForm>(); native.kind = kind; native.wing = wing; native.cue = cue; native.finishCue = finishCue;
            return form;
        }

        /// <summary>
        /// Registers with the Updater so that UpdateSim runs each simulation step.
        /// </summary>
        private void Awake() { ability = GetComponent<Ability>(); body = GetComponent<PlayerBody>(); physics = GetComponent<PlayerPhysics>(); face = GetComponent<SpriteRenderer>(); Updater.RegisterUpdatable(this); }
        public override void Init() { }
        public void OnEnterAbility()
        {
            // The player's position, velocities and facing are copied into the body before the
            // cast check, so even an immediate exit leaves from the right place.
            if (ability == null || body == null || physics == null) return;
            var info = ability.GetPlayerInfo(); ownerId = info.playerId;
            AbilitySession.AbilityEvent(kind, ownerId, "CAST", "");
            body.position = info.position; body.selfImposedVelocity = info.selfImposedVelocity; body.externalVelocity = info.externalVelocity; facingRight = info.isFacingRight;
            if (face != null && info.EntrySprite != null) { face.sprite = info.EntrySprite; if (info.playerMaterial != null) face.sharedMaterial = info.playerMaterial; }
            // If casting is not allowed, the form leaves before active is set, so Finish logs no
            // EFFECT_ENDED but the ability still exits.
            if (!AbilitySession.CanCast) { Leave(); return; }
            remaining = CombatCatalog.Fixed(AbilitySession.Balance(kind).Duration); active = true;
            AbilitySession.TrackForm(this);
            if (wing != null)
            {
                // The sail is created on first entry and reused afterwards; EndRound only hides
                // it.
                if (sail == null)
                {
                    var sailObject = new GameObject(kind == CombatKind.Kite ? "Reborn kite sail" : "Reborn porcupine spikes"); sailObject.transform.SetParent(transform, false);
                    // Drawn one sorting order above the face, or on layer 0, order 1, when there
                    // is no face renderer.
                    sail = sailObject.AddComponent<SpriteRenderer>(); sail.sprite = wing; sail.sortingLayerID = face == null ? 0 : face.sortingLayerID; sail.sortingOrder = face == null ? 1 : face.sortingOrder + 1;
                    sailObject.transform.localScale = Vector3.one * 0.65f; sailObject.transform.localPosition = kind == CombatKind.Kite ? new Vector3(0, 0.85f, 0) : Vector3.zero;
                }
                sail.enabled = true; sail.flipX = !facingRight;
            }
            if (cue != null) CombatArt.PlaySound(cue, info.position, 0.4f);
            AbilitySession.AbilityEvent(kind, ownerId, "EFFECT_APPLIED", "duration=" + remaining.m_rawValue + " hierarchy=" + HierarchyNumber);
        }
        public override void UpdateSim(Fix step)
        {
            if (!active || ability == null || body == null || physics == null) return;
            var info = ability.GetPlayerInfo(); int player = info.playerId; var owner = PlayerHandler.Get()?.GetPlayer(player);
            // Ending this way calls only Finish, not ExitAbility, so the ability is not handed
            // exit info.
            if (!AbilitySession.CanCast || owner?.IsAlive != true) { Finish(); return; }
            // A paused or zero time step freezes both the timer and the steering.
            Fix delta = GameTime.FixedDeltaTime(player, step); if (delta <= Fix.Zero) return;
            remaining -= delta; if (remaining <= Fix.Zero) { Leave(); return; }
            // Porcupine always moves, and other forms move while grounded, through the native
            // player movement.
            if (kind == CombatKind.Porcupine || physics.IsGrounded()) { physics.Move(owner.InputVector(), step, true); return; }
            // Airborne: steer the horizontal velocity toward the input direction.
            var input = owner.InputVector().x; if (input != 0) facingRight = input > 0;
            // The target speed is input × 7 and the change per step is capped at 12 × delta; with
            // input 1, speed 0 and delta 1/60 the speed rises by 0.2.
            Fix target = input * 7, maximum = (Fix)12 * delta; var velocity = body.selfImposedVelocity;
            velocity.x += CombatAbility.Clamp(target - velocity.x, -maximum, maximum); body.selfImposedVelocity = velocity;
        }
        /// <summary>
        /// Always read from the Kite balance, whatever this form's kind.
        /// </summary>
        internal Fix GlideGravity { get { return CombatCatalog.Fixed(AbilitySession.Balance(CombatKind.Kite).Strength); } }
        internal bool IsGliding { get { return kind == CombatKind.Kite && active && AbilitySession.CanCast && physics != null && !physics.IsGrounded(); } }
        /// <summary>
        /// Render-only float code: the sail follows the face's alpha, and when under 1/8 time is
        /// left it shrinks toward 0.65; with 1/16 left the target scale is 0.825.
        /// </summary>
        private void LateUpdate() { if (sail != null && face != null) { sail.flipX = !facingRight; sail.color = new Color(1, 1, 1, face.color.a); float t = Mathf.Clamp01((float)remaining * 8); float scale = 0.65f + 0.35f * t; sail.transform.localScale = Vector3.MoveTowards(sail.transform.localScale, Vector3.one * scale, Time.deltaTime * 5); } }
        private void Leave()
        {
            // Without its components the form can only be marked finished, not exited.
            if (ability == null || body == null || physics == null) { Finish(); return; }
            var info = ability.GetPlayerInfo();
            if (finishCue != null) CombatArt.PlaySound(finishCue, body.position, 0.26f);
            // Finish runs first; the ExitAbility callback calls Finish again, but the active guard
            // makes that a no-op.
            Finish(); ability.ExitAbility(new AbilityExitInfo { position = body.position, externalVelocity = body.externalVelocity, selfImposedVelocity = body.selfImposedVelocity, radius = info.radius, isFacingRight = facingRight, lastSprite = face == null ? info.EntrySprite : face.sprite });
        }
        /// <summary>
        /// Idempotent through the active flag, so EFFECT_ENDED is logged once however many of
        /// disable, exit, destroy or round end call it.
        /// </summary>
        private void Finish() { if (!active) return; active = false; AbilitySession.AbilityEvent(kind, ownerId, "EFFECT_ENDED", "phase=native_form"); AbilitySession.UntrackForm(this); }
        internal void EndRound() { Finish(); if (sail != null) sail.enabled = false; }
        private void OnDisable() { Finish(); } public void ExitAbility(AbilityExitInfo info) { Finish(); } public void OnScaleChanged(Fix scale) { }
        public override void OnDestroyUpdatable() { Finish(); }
        internal void Sample(ref BoplReborn.Core.SimulationChecksum sum) { sum.Add(HierarchyNumber); sum.Add((int)kind); sum.Add(remaining.m_rawValue); sum.Add(facingRight ? 1 : 0); }
    }

    internal static class PhysicsExpansion
    {
        /// <summary>
        /// Accepts initialized, live, movable bodies (inverse mass above zero) that are not part of
        /// a player. With small set, it also requires scale at most 2, no sticky rectangle parent
        /// and a BoplBody parent.
        /// </summary>
        internal static bool Dynamic(this PhysicsParent hit, bool small)
        {
            var body = hit.monobehaviourCollider; var transform = hit.fixTrans;
            return hit.hierarchyNumber != 0 && transform != null && !transform.IsDestroyed
                && body != null && body.initHasBeenCalled && !body.IsDestroyed && body.inverseMass > Fix.Zero
                && transform.GetComponentInParent<PlayerCollision>() == null && (!small || (transform.Scale <= 2
                    && transform.GetComponentInParent<StickyRoundedRectangle>() == null && transform.GetComponentInParent<BoplBody>() != null));
        }
        /// <summary>Steers a body along a circle of the given radius around the center.</summary>
        internal static void Orbit(this IPhysicsCollider shape, Vec2 center, Vec2 velocity, Fix radius, Fix step, Fix acceleration, Fix maxCorrection)
        {
            // If the body sits exactly on the center, the direction falls back to right so the
            // tangent is defined.
            Vec2 offset = shape.position - center; Vec2 radial = Vec2.NormalizedSafe(offset);
            if (radial == Vec2.zero) radial = Vec2.right; Vec2 tangent = Vec2.MulByI(radial);
            // Wanted change: the reference velocity plus a tangent speed of 10, a radial pull of 3
            // × the radius error, minus the current velocity. At distance 5 with radius 3 the
            // inward term is 6.
            Vec2 desired = velocity + tangent * 10 - radial * ((Vec2.Magnitude(offset) - radius) * 3) - shape.velocity;
            // The correction is proportional to the error but limited to maxCorrection × step per
            // call.
            Fix correction = CombatAbility.Clamp(Vec2.Magnitude(desired) * acceleration * step, Fix.Zero, maxCorrection * step);
            shape.velocity += Vec2.NormalizedSafe(desired) * correction;
        }
        internal static bool Spring(IPhysicsCollider first, IPhysicsCollider second, Fix rest, Fix strength, Fix cap, Fix step)
        {
            Vec2 between = second.position - first.position; Fix distance = Vec2.Magnitude(between);
            // Returns false when stretched beyond 3 × rest + 2, which is 8 for rest 2. At zero
            // distance there is no direction, so no force is applied but the spring holds.
            if (distance > rest * 3 + 2) return false; if (distance == Fix.Zero) return true;
            Vec2 direction = between / distance; Fix closing = Vec2.Dot(second.velocity - first.velocity, direction);
            // Closing speed adds damping. The capped force pulls the ends together when stretched
            // and pushes them apart when compressed, each end scaled by its own inverse mass.
            Fix force = CombatAbility.Clamp((distance - rest) * strength + closing * 2, -cap, cap); Vec2 impulse = direction * (force * step);
            first.velocity += impulse * first.inverseMass; second.velocity -= impulse * second.inverseMass; return true;
        }
    }

    /// <summary>
    /// A timed link between two bodies that either springs them toward their starting distance or,
    /// when sharing momentum, passes impulses from one end to the other.
    /// </summary>
    internal sealed class SpringTether : IDisposable
    {
        private readonly PhysicsParent first;
        private readonly PhysicsParent second;
        private readonly Fix rest;
        private readonly Fix strength;
        private readonly Fix cap;
        private readonly SpringVisual visual;
        private Fix remaining;
        private readonly bool sharesMomentum;
        private bool impulseLogged;
        internal int Owner { get; }

        /// <summary>
        /// The rest length is the distance between the bodies when the tether is created.
        /// </summary>
        internal SpringTether(int owner, PhysicsParent a, PhysicsParent b, CombatBalance balance, bool sharesMomentum = false)
        { Owner = owner; this.sharesMomentum = sharesMomentum; first = a; second = b; rest = Vec2.Magnitude(b.monobehaviourCollider.position - a.monobehaviourCollider.position); strength = CombatCatalog.Fixed(balance.Strength); cap = CombatCatalog.Fixed(balance.Limit); remaining = CombatCatalog.Fixed(balance.Duration); visual = SpringVisual.Create(a.fixTrans, b.fixTrans, sharesMomentum, null); }
        /// <summary>
        /// True when the segment from start to end, with the given radius, meets the line between
        /// two live ends.
        /// </summary>
        internal bool Crosses(Vec2 start, Vec2 end, Fix radius) { return PhysicsExpansion.Dynamic(first, false) && PhysicsExpansion.Dynamic(second, false) && SawbladeCut.Intersects(start, end, first.monobehaviourCollider.position, second.monobehaviourCollider.position, radius); }
        /// <summary>
        /// Matches the pair in either order.
        /// </summary>
        internal bool Connects(int a, int b) { return first.hierarchyNumber == a && second.hierarchyNumber == b || first.hierarchyNumber == b && second.hierarchyNumber == a; }
        internal bool Step(Fix step)
        {
            var players = PlayerHandler.Get(); if (players == null || players.GetPlayer(Owner)?.IsAlive != true || !PhysicsExpansion.Dynamic(first, false) || !PhysicsExpansion.Dynamic(second, false)) return false;
            // A zero step keeps the tether alive without aging it.
            Fix delta = GameTime.FixedDeltaTime(Owner, step); if (delta <= Fix.Zero) return true;
            var center = (first.monobehaviourCollider.position + second.monobehaviourCollider.position) / 2; remaining -= delta * AbilitySession.ObjectTimerScale(center);
            // Momentum-sharing tethers apply no spring and end only on time; spring tethers also
            // end when Spring reports they have stretched too far.
            return remaining > Fix.Zero && (sharesMomentum || PhysicsExpansion.Spring(first.monobehaviourCollider, second.monobehaviourCollider, rest, strength, cap, delta));
        }

        internal void Pass(IPhysicsCollider source, Vec2 impulse)
        {
            if (!sharesMomentum || !PhysicsExpansion.Dynamic(first, false) || !PhysicsExpansion.Dynamic(second, false) || PlayerHandler.Get()?.GetPlayer(Owner)?.IsAlive != true) return;
            // Picks the opposite end; an impulse from a body that is not an end does nothing.
            var target = first.monobehaviourCollider == source ? second.monobehaviourCollider : second.monobehaviourCollider == source ? first.monobehaviourCollider : null; if (target == null) return;
            // The passed amount is |impulse| × strength, capped at Limit, applied along the
            // impulse direction and scaled by the target's inverse mass.
            Fix amount = CombatAbility.Clamp(Vec2.Magnitude(impulse) * strength, Fix.Zero, cap); target.velocity += Vec2.NormalizedSafe(impulse) * amount * target.inverseMass;
            // Logged at most once per tether, and only with diagnostics on.
            if (AbilitySession.CombatDiagnostics && !impulseLogged && amount > Fix.Zero) { impulseLogged = true; AbilitySession.AbilityEvent(CombatKind.MomentumLink, Owner, "EFFECT_APPLIED", "phase=impulse_shared impulse=" + amount.m_rawValue); }
            if (visual != null) visual.Pulse();
        }
        internal void Sample(ref BoplReborn.Core.SimulationChecksum sum) { sum.Add(Owner); sum.Add(sharesMomentum ? 1 : 0); sum.Add(first.hierarchyNumber); sum.Add(second.hierarchyNumber); sum.Add(rest.m_rawValue); sum.Add(remaining.m_rawValue); }
        /// <summary>
        /// Always logs CLEANUP, whether or not a visual exists.
        /// </summary>
        public void Dispose() { if (visual != null) UnityEngine.Object.Destroy(visual.gameObject); AbilitySession.AbilityEvent(sharesMomentum ? CombatKind.MomentumLink : CombatKind.Spring, Owner, "CLEANUP", "a=" + first.hierarchyNumber + " b=" + second.hierarchyNumber); }
    }
}
