/*
 * Simulation-side hooks for the active ability session `current`. They charge and expire cooldown
 * debts, scale object timers, glide gravity, friction and mass, and register and step siphons,
 * hinges, springs, momentum links, conveyors, statuses and combat effects. They also adjust forces
 * and slot cooldowns and feed the session's state into a determinism checksum. BeginPhysicsStep
 * applies temporary friction and mass overrides and records them in a PhysicsStepState.
 * EndPhysicsStep undoes them in reverse and returns the recorded lists to per-session pools.
 * AfterTick advances every effect list, but only when the simulation tick counter moved since
 * BeforeTick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BoplFixedMath;
using BoplReborn.Core;
using HarmonyLib;
using Entwined;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Configuration;

namespace BoplReborn.Abilities
{
    internal sealed partial class AbilitySession : IDisposable
    {
        /// <summary>
        /// Only live, non-rope abilities with a positive cooldown qualify. A CombatAbility is
        /// decided by its kind alone: TimeDebt and recast kinds are refused, and it never reaches
        /// the instant or dash test below. Any other ability must be an InstantAbility or carry a
        /// Dash.
        /// </summary>
        private static bool Borrowable(AbilityMonoBehaviour ability)
        {
            if (ability == null || ability.IsDestroyed ||
                ability.GetCooldown() <= Fix.Zero || ability.IsRope) return false;
            if (ability.TryGetComponent(out CombatAbility combat))
                return combat.Kind != CombatKind.TimeDebt && !CombatBalance.UsesRecast(combat.Kind);
            if (ability is InstantAbility || ability.TryGetComponent<Dash>(out _)) return true;
            return false;
        }

        /// <summary>
        /// Flags every still-pending debt whose Ability is this instance as Entered, which is what
        /// lets ChargeDebt charge it on the next charge of that slot.
        /// </summary>
        private static void MarkDebtCast(AbilityMonoBehaviour __instance)
        {
            if (!CanCast || current == null) return;
            foreach (var debt in current.debts)
                if (!debt.Due && debt.Ability == __instance) debt.Entered = true;
        }

        /// <summary>
        /// __0 is the slot index. If the slot's CombatAbility grants a retry, entered flags on that
        /// slot's pending debts are cleared. The cooldown is then set to the full cooldown minus
        /// CombatCatalog.Fixed(250), clamped to [0, full cooldown], and no debt is charged.
        /// </summary>
        private static void ChargeDebt(SlimeController __instance, int __0)
        {
            if (!CanCast || current == null) return;
            var slots = Slots(__instance);
            var cooldowns = Cooldowns(__instance);
            if (slots != null && cooldowns != null && __0 >= 0 && __0 < slots.Count && __0 < cooldowns.Length &&
                slots[__0] != null && slots[__0].TryGetComponent(out CombatAbility combat) && combat.TakeRetry())
            {
                foreach (var retry in current.debts)
                    if (!retry.Due && retry.Owner == __instance && retry.Slot == __0) retry.Entered = false;
                cooldowns[__0] = CombatAbility.Clamp(slots[__0].GetCooldown() - CombatCatalog.Fixed(250),
                    Fix.Zero, slots[__0].GetCooldown());
                return;
            }
            // Each entered, pending debt on this owner and slot writes its negated Amount into the
            // cooldown, so an Amount of 2 leaves the cooldown at -2. If several match, the last
            // one written stays.
            foreach (var debt in current.debts)
                if (!debt.Due && debt.Entered && debt.Owner == __instance && debt.Slot == __0 &&
                    cooldowns != null && __0 < cooldowns.Length)
                {
                    cooldowns[__0] = -debt.Amount;
                    debt.Due = true;
                    AbilityEvent(CombatKind.TimeDebt, __instance.playerNumber, "EFFECT_ENDED",
                        $"slot={__0} charged={debt.Amount.m_rawValue}");
                }
        }

        /// <summary>
        /// Walks backwards so RemoveAt never skips an entry. A debt survives only while its owner
        /// is alive, its slot index is in range and still holds the same ability, and it is either
        /// uncharged or its cooldown is still below zero. Once a charged slot's cooldown climbs
        /// back to zero, the debt is disposed.
        /// </summary>
        private void StepDebts()
        {
            for (int i = debts.Count - 1; i >= 0; i--)
            {
                CooldownDebt debt = debts[i];
                SlimeController owner = debt.Owner;
                if (owner != null && !owner.IsDestroyed &&
                    (PlayerHandler.Get()?.GetPlayer(owner.playerNumber)?.IsAlive ?? false))
                {
                    var slots = Slots(owner);
                    var cooldowns = Cooldowns(owner);
                    if (slots != null && cooldowns != null && debt.Slot < slots.Count && debt.Slot < cooldowns.Length &&
                        slots[debt.Slot] == debt.Ability && debt.Ability != null &&
                        (!debt.Due || cooldowns[debt.Slot] < Fix.Zero))
                    {
                        debt.Progress(cooldowns[debt.Slot]);
                        continue;
                    }
                }
                debt.Dispose();
                debts.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns the smallest hourglass value among effects covering the position, capped at One,
        /// so effects can only slow a timer. Values 0.8 and 0.5 give 0.5, and a value of 1.5 is
        /// ignored.
        /// </summary>
        internal static Fix ObjectTimerScale(Vec2 position)
        {
            Fix scale = Fix.One;
            if (!CanCast || current == null) return scale;
            foreach (CombatAbility effect in current.effects)
                if (effect != null && effect.TryHourglass(position, out Fix value) && value < scale)
                    scale = value;
            return scale;
        }

        internal static void TrackForm(NativeSlimeForm form)
        {
            // Contains keeps a form from being tracked twice.
            if (CanCast && !current.forms.Contains(form)) current.forms.Add(form);
        }

        /// <summary>
        /// A no-op when no session exists.
        /// </summary>
        internal static void UntrackForm(NativeSlimeForm form) => current?.forms.Remove(form);

        /// <summary>
        /// While a tracked form glides, multiplies gravity_modifier by its GlideGravity. It records
        /// the original and new values in __state so RestoreKiteGravity can undo exactly this
        /// change. When nothing is changed, applied stays false.
        /// </summary>
        private static void ScaleKiteGravity(PlayerPhysics __instance, out (bool applied, Fix original, Fix changed) __state)
        {
            __state = default;
            if (!CanCast || current.forms.Count == 0 ||
                !__instance.TryGetComponent(out NativeSlimeForm form) || !form.IsGliding) return;
            Fix original = __instance.gravity_modifier;
            Fix changed = original * form.GlideGravity;
            __state = (true, original, changed);
            __instance.gravity_modifier = changed;
        }

        private static void RestoreKiteGravity(PlayerPhysics __instance, (bool applied, Fix original, Fix changed) __state)
        {
            // Restores only if the modifier still equals the value written here, so a change made
            // by anything else in between is kept.
            if (__state.applied && __instance.gravity_modifier == __state.changed)
                __instance.gravity_modifier = __state.original;
        }

        internal static bool ClaimsOrbit(int hierarchy)
        {
            // Reads current once, so the check sees one session even if current is replaced
            // meanwhile.
            var session = current;
            return session != null && session.effects.Any(effect =>
                effect != null && effect.ClaimsOrbit(hierarchy));
        }

        internal static bool AddSiphon(int owner, PhysicsParent first, PhysicsParent second,
            CombatBalance balance, Sprite flow, AudioClip ending)
        {
            // Refuses ineligible bodies and any body whose collider an existing siphon already
            // touches, so each collider is in at most one siphon.
            if (current == null || !MassTransfer.Eligible(first) || !MassTransfer.Eligible(second) ||
                current.siphons.Count(effect => effect.Touches(first.monobehaviourCollider) ||
                    effect.Touches(second.monobehaviourCollider)) != 0) return false;
            current.siphons.Add(new MassTransfer(owner, first, second, balance, flow, ending));
            AbilityEvent(CombatKind.Siphon, owner, "EFFECT_APPLIED",
                $"donor={first.hierarchyNumber} receiver={second.hierarchyNumber}");
            return true;
        }

        internal static bool AddHinge(int owner, PhysicsParent first, Vec2 firstLocal, RaycastInformation second,
            CombatBalance balance, Sprite icon)
        {
            // At most one hinge per owner.
            if (current == null || current.hinges.Any(hinge => hinge.Owner == owner)) return false;
            current.hinges.Add(new HingeConstraint(owner, first, firstLocal, second, balance, icon));
            AbilityEvent(CombatKind.Hinge, owner, "EFFECT_APPLIED",
                $"a={first.hierarchyNumber} b={second.pp.hierarchyNumber}");
            return true;
        }

        /// <summary>
        /// Only the springs list is cut; momentum links are never removed here. It walks backwards
        /// for safe removal and returns how many springs crossed the swept segment of the given
        /// radius.
        /// </summary>
        internal static int CutSprings(Vec2 start, Vec2 end, Fix radius)
        {
            var session = current;
            if (!CanCast || session == null) return 0;
            int cut = 0;
            for (int i = session.springs.Count - 1; i >= 0; i--)
            {
                SpringTether spring = session.springs[i];
                if (!spring.Crosses(start, end, radius)) continue;
                spring.Dispose();
                session.springs.RemoveAt(i);
                cut++;
            }
            return cut;
        }

        internal static bool AddSpring(int owner, PhysicsParent first, PhysicsParent second, CombatBalance balance)
        {
            var session = current;
            // An owner may hold at most two springs, and no two springs may join the same pair of
            // bodies.
            if (session == null || session.springs.Count(spring => spring.Owner == owner) >= 2) return false;
            foreach (SpringTether spring in session.springs)
                if (spring.Connects(first.hierarchyNumber, second.hierarchyNumber)) return false;
            session.springs.Add(new SpringTether(owner, first, second, balance, false));
            AbilityEvent(CombatKind.Spring, owner, "EFFECT_APPLIED",
                $"a={first.hierarchyNumber} b={second.hierarchyNumber}");
            return true;
        }

        internal static bool AddMomentumLink(int owner, PhysicsParent first, PhysicsParent second, CombatBalance balance)
        {
            var session = current;
            // Momentum links use the same SpringTether type with the last flag set to true and
            // live in their own list. Each owner may have one, and a pair may be joined only once.
            if (session == null || session.momentum.Any(link => link.Owner == owner ||
                    link.Connects(first.hierarchyNumber, second.hierarchyNumber))) return false;
            session.momentum.Add(new SpringTether(owner, first, second, balance, true));
            AbilityEvent(CombatKind.MomentumLink, owner, "EFFECT_APPLIED",
                $"a={first.hierarchyNumber} b={second.hierarchyNumber}");
            return true;
        }

        private static void ShareMomentum(IPhysicsCollider __instance, Vec2 __0, ForceMode2D __2)
        {
            // Only impulse-mode forces are passed on. __0 is the impulse vector, and each link's
            // Pass decides whether it applies to this collider.
            if (!CanCast || current == null || __2 != ForceMode2D.Impulse || current.momentum.Count == 0) return;
            foreach (SpringTether link in current.momentum) link.Pass(__instance, __0);
        }

        internal static bool IsSlippery(StickyRoundedRectangle platform) =>
            current?.effects.Any(effect => effect != null && effect.SlipperyPlatform == platform) == true;

        private static void SlipIce(StickyRoundedRectangle __instance, ref bool __result)
        {
            // Can only turn a false result into true; it never clears a result that is already
            // true.
            if (CanCast && !__result && IsSlippery(__instance)) __result = true;
        }

        /// <summary>
        /// The session is stored even when casting is off, so EndPhysicsStep can still record
        /// timing and recycle lists. TimedAt stays 0 when performance tracking is inactive, and 0
        /// means "not timed" later. Mass changes are applied before friction, and the end step
        /// restores them in the opposite order.
        /// </summary>
        private static void BeginPhysicsStep(out PhysicsStepState __state)
        {
            __state = default;
            var session = current;
            if (session == null) return;
            __state.Session = session;
            if (session.arenaPerformance.Active)
                __state.TimedAt = Stopwatch.GetTimestamp();
            if (!CanCast) return;
            session.ApplyBallastBodies(out __state.Masses);
            session.ApplySlip(out __state.Friction);
        }

        private static void EndPhysicsStep(PhysicsStepState __state)
        {
            // The nested finally blocks make sure the mass restore, list recycling and timing
            // still run if restoring friction throws.
            try { RestoreSlip(__state.Friction); }
            finally
            {
                try { RestoreBallastBodies(__state.Masses); }
                finally
                {
                    AbilitySession session = __state.Session;
                    if (session != null)
                    {
                        Recycle(ref session.freeMassChanges, __state.Masses);
                        Recycle(ref session.freeFrictionChanges, __state.Friction);
                        if (__state.TimedAt != 0)
                            session.arenaPerformance.Physics(__state.TimedAt);
                    }
                }
            }
        }

        /// <summary>
        /// Hands out the one cached list and empties the slot, so two leases never share a list. A
        /// second Borrow before Recycle simply gets a new list.
        /// </summary>
        private static List<T> Borrow<T>(ref List<T> available)
        {
            List<T> value = available ?? new List<T>();
            available = null;
            return value;
        }

        /// <summary>
        /// Clears the returned list and caches it if the slot is empty or the lease has more
        /// capacity. A cached capacity of 4 is replaced by a returned lease of 8.
        /// </summary>
        private static void Recycle<T>(ref List<T> available, List<T> lease)
        {
            if (lease == null) return;
            lease.Clear();
            if (available == null || available.Capacity < lease.Capacity) available = lease;
        }

        /// <summary>
        /// For each slippery platform with an initialized, indexed body, multiplies static and
        /// dynamic friction by the effect's SurfaceFriction and records the old and new values.
        /// Friction 0.5 with a factor of 0.2 becomes 0.1. Two effects on one platform compound,
        /// each adding its own entry. __state stays null, and nothing is borrowed, when no body
        /// changes.
        /// </summary>
        private void ApplySlip(out List<(DPhysicsRoundedRect shape, Fix static0, Fix kinetic0, Fix static1, Fix kinetic1)> __state)
        {
            __state = null;
            if (effects.Count == 0) return;
            PhysicsBodyList<RoundedRect> bodies = DetPhysics.Get()?.roundedRects;
            if (bodies == null) return;
            foreach (CombatAbility effect in effects)
            {
                if (effect == null || effect.SlipperyPlatform == null) continue;
                DPhysicsRoundedRect shape = effect.SlipperyPlatform.DPhysicsShape();
                if (shape == null || shape.IsDestroyed || !shape.initHasBeenCalled) continue;
                int index = bodies.ColliderIndex(shape.GetPhysicsParent().instanceId);
                if (index < 0 || index >= bodies.Length) continue;
                ref PhysicsBody body = ref bodies.physicsBodies[index];
                Fix staticFriction = body.staticFriction * effect.SurfaceFriction;
                Fix kinetic = body.dynamicFriction * effect.SurfaceFriction;
                __state ??= Borrow(ref freeFrictionChanges);
                __state.Add((shape, body.staticFriction, body.dynamicFriction, staticFriction, kinetic));
                body.staticFriction = staticFriction;
                body.dynamicFriction = kinetic;
            }
        }

        /// <summary>
        /// Unwinds entries newest first, so stacked changes undo in order: entries 1→0.5 and
        /// 0.5→0.25 restore 0.25→0.5, then 0.5→1. The index is looked up again each time, and each
        /// field is restored only if it still holds the value written.
        /// </summary>
        private static void RestoreSlip(List<(DPhysicsRoundedRect shape, Fix static0, Fix kinetic0, Fix static1, Fix kinetic1)> __state)
        {
            if (__state == null) return;
            PhysicsBodyList<RoundedRect> bodies = DetPhysics.Get()?.roundedRects;
            if (bodies == null) return;
            for (int i = __state.Count - 1; i >= 0; i--)
            {
                (DPhysicsRoundedRect shape, Fix static0, Fix kinetic0, Fix static1, Fix kinetic1) = __state[i];
                if (shape == null || shape.IsDestroyed) continue;
                int index = bodies.ColliderIndex(shape.GetPhysicsParent().instanceId);
                if (index < 0 || index >= bodies.Length) continue;
                ref PhysicsBody body = ref bodies.physicsBodies[index];
                if (body.staticFriction == static1) body.staticFriction = static0;
                if (body.dynamicFriction == kinetic1) body.dynamicFriction = kinetic0;
            }
        }

        /// <summary>
        /// Records the tick counter so AfterTick can tell whether a simulation tick actually ran.
        /// </summary>
        private static void BeforeTick(out int __state) =>
            __state = Updater.SimulationTicks;

        private static void AfterTick(Fix __0, int __state)
        {
            // Skips frames where no tick ran. CheckArenaEscape still runs when casting is off,
            // while the steps below need CanCast.
            if (Updater.SimulationTicks == __state || current == null) return;
            current.CheckArenaEscape();
            if (!CanCast) return;
            // A brake is confirmed when the body's velocity equals a nonzero expected velocity. It
            // then zeroes both velocity components the body imposes on itself or receives. The
            // list is cleared every tick, so each confirmation is checked once.
            foreach ((PlayerBody body, Vec2 expected, int owner) in current.brakeConfirmations)
            {
                if (body == null || body.IsDestroyed) continue;
                bool corrected = expected != Vec2.zero && body.Velocity == expected;
                if (corrected)
                {
                    body.selfImposedVelocity = Vec2.zero;
                    body.externalVelocity = Vec2.zero;
                }
                if (CombatDiagnostics)
                    AbilityEvent(CombatKind.Brake, owner, "EFFECT_ENDED",
                        $"same_tick_correction={corrected} speed={Vec2.Magnitude(body.Velocity).m_rawValue}");
            }
            current.brakeConfirmations.Clear();
            current.StepMode(__0);
            // The index advances only when the hinge is kept, because RemoveAt shifts the next
            // hinge into the same index.
            for (int index = 0; index < current.hinges.Count;)
            {
                HingeConstraint hinge = current.hinges[index];
                if (hinge.Step(__0))
                {
                    index++;
                    continue;
                }
                hinge.Dispose();
                current.hinges.RemoveAt(index);
            }
            current.StepDebts();
            current.StepMirrors(__0);
            // Conveyors, statuses and siphons are walked backwards so removal never skips an
            // entry.
            for (int index = current.conveyors.Count - 1; index >= 0; index--)
            {
                PlatformConveyor conveyor = current.conveyors[index];
                if (conveyor.Step(__0)) continue;
                conveyor.Dispose();
                current.conveyors.RemoveAt(index);
            }
            for (int index = current.statuses.Count - 1; index >= 0; index--)
            {
                PlayerStatus status = current.statuses[index];
                if (status.Step(__0)) continue;
                status.Dispose();
                current.statuses.RemoveAt(index);
            }
            for (int index = current.siphons.Count - 1; index >= 0; index--)
            {
                MassTransfer siphon = current.siphons[index];
                if (siphon.Step(__0)) continue;
                siphon.Dispose();
                current.siphons.RemoveAt(index);
            }
            StepTethers(current.springs, __0);
            StepTethers(current.momentum, __0);
            List<CombatAbility> effects = current.effects;
            // Null effects are dropped. A Tick that throws ends the effect and reports the
            // exception instead of aborting the loop. The index advances only if the same effect
            // still sits there, because Tick or End may remove it and shift the next effect into
            // that index.
            for (int index = 0; index < effects.Count;)
            {
                CombatAbility effect = effects[index];
                if (effect == null)
                {
                    effects.RemoveAt(index);
                    continue;
                }
                try { effect.Tick(__0); }
                catch (Exception exception)
                {
                    effect.End(false, "released_or_interrupted");
                    current.report("abilities.dev", $"combat_tick_failed kind={effect.Kind}", exception);
                }
                if (index < effects.Count && ReferenceEquals(effects[index], effect)) index++;
            }
        }

        /// <summary>
        /// Shared by springs and momentum links. A tether whose Step returns false is disposed and
        /// removed in place, with the same index then reread.
        /// </summary>
        private static void StepTethers(List<SpringTether> effects, Fix delta)
        {
            for (int index = 0; index < effects.Count;)
            {
                SpringTether spring = effects[index];
                if (spring.Step(delta)) { index++; continue; }
                spring.Dispose();
                effects.RemoveAt(index);
            }
        }

        /// <summary>
        /// Scales the stored rebound force by this body's inverseMass01.
        /// </summary>
        private static void PhysicsForce(PlayerPhysics __instance, ref Vec2 __0) =>
            ApplyForceModifiers(__instance.GetPlayerBody(), ref __0, __instance.inverseMass01);

        /// <summary>
        /// Uses a fixed native scale of 35 instead of a per-body value.
        /// </summary>
        private static void BodyForce(PlayerBody __instance, ref Vec2 __0) =>
            ApplyForceModifiers(__instance, ref __0, (Fix)35L);

        /// <summary>
        /// Divides the force by the largest MassFactor among active Ballast effects on this body,
        /// not their product. Factors 2 and 3 divide it by 3, and the factor never drops below One.
        /// ballastProof makes the diagnostic line appear once per body. Rebound effects on the body
        /// then store the already divided force times nativeScale, whether or not they are active.
        /// </summary>
        private static void ApplyForceModifiers(PlayerBody body, ref Vec2 force, Fix nativeScale)
        {
            if (!CanCast || current == null || body == null || current.effects.Count == 0) return;
            Fix factor = Fix.One;
            foreach (CombatAbility effect in current.effects)
                if (effect != null && effect.Active && effect.Kind == CombatKind.Ballast &&
                    effect.Body == body && effect.MassFactor > factor) factor = effect.MassFactor;
            force /= factor;
            if (CombatDiagnostics && factor > Fix.One &&
                current.ballastProof.Add(body.HierarchyNumber))
                CombatLog("EFFECT_APPLIED", $"id=reborn.ballast body={body.HierarchyNumber} factor=" +
                    $"{factor.m_rawValue} impulse={Vec2.Magnitude(force).m_rawValue}");
            foreach (CombatAbility effect in current.effects)
                if (effect != null && effect.Kind == CombatKind.Rebound && effect.Body == body)
                    effect.Store(force * nativeScale);
        }

        /// <summary>
        /// Siphon changes are applied first, donor then receiver. ballastLeased is cleared each
        /// step and lets a body be scaled only once even with several Ballast effects, using their
        /// largest factor. Inverse mass and inertia are divided by the factor, so a factor of 2
        /// halves inverse mass, which doubles the effective mass. Colliders with inverse mass at or
        /// below zero are skipped.
        /// </summary>
        private void ApplyBallastBodies(out List<MassChange> __state)
        {
            __state = null;
            foreach (MassTransfer transfer in siphons)
            {
                if (!transfer.TryCompute(out MassChange donor, out MassChange receiver)) continue;
                __state ??= Borrow(ref freeMassChanges);
                __state.Add(donor);
                donor.Apply();
                __state.Add(receiver);
                receiver.Apply();
            }
            ballastLeased.Clear();
            foreach (CombatAbility effect in effects)
            {
                if (effect == null || !effect.Active || effect.Kind != CombatKind.Ballast) continue;
                BoplBody body = effect.ActiveRigidBody();
                if (body == null || body.IsDestroyed || !body.HasBeenInitialized) continue;
                IPhysicsCollider collider = body.GetComponent<IPhysicsCollider>();
                if (collider == null || !collider.initHasBeenCalled ||
                    collider.inverseMass <= Fix.Zero || !ballastLeased.Add(body.HierarchyNumber)) continue;
                Fix factor = Fix.One;
                foreach (CombatAbility candidate in effects)
                    if (candidate != null && candidate.Active && candidate.Kind == CombatKind.Ballast &&
                        candidate.ActiveRigidBody() == body && candidate.MassFactor > factor)
                        factor = candidate.MassFactor;
                Fix originalMass = collider.inverseMass;
                Fix originalInertia = collider.inverseMomentOfInertia;
                Fix scaledMass = originalMass / factor;
                Fix scaledInertia = originalInertia / factor;
                var change = new MassChange(collider, scaledMass, scaledInertia);
                __state ??= Borrow(ref freeMassChanges);
                __state.Add(change);
                change.Apply();
                if (CombatDiagnostics && ballastProof.Add(body.HierarchyNumber))
                    CombatLog("EFFECT_APPLIED",
                        $"id=reborn.ballast body={body.HierarchyNumber} invmass={originalMass.m_rawValue}->{scaledMass.m_rawValue} " +
                        $"invinertia={originalInertia.m_rawValue}->{scaledInertia.m_rawValue}");
            }
        }

        private static void RestoreBallastBodies(List<MassChange> __state)
        {
            if (__state == null) return;
            // Restores in reverse of the order applied, so the latest change on a collider unwinds
            // first.
            for (int index = __state.Count - 1; index >= 0; index--) __state[index].Restore();
        }

        /// <summary>
        /// True only when the ability's slot index is in range and that slot holds the ability's
        /// Host.
        /// </summary>
        internal static bool OwnsSlot(CombatAbility ability, SlimeController slime)
        {
            if (slime == null) return false;
            var slots = Slots(slime);
            return slots != null && ability.Slot >= 0 && ability.Slot < slots.Count &&
                slots[ability.Slot] == ability.Host;
        }

        internal static void ArmNativeRecast(CombatAbility ability, SlimeController slime)
        {
            if (!OwnsSlot(ability, slime) || ability.Host == null) return;
            var cooldowns = Cooldowns(slime);
            if (cooldowns != null && ability.Slot < cooldowns.Length)
                cooldowns[ability.Slot] = ((AbilityMonoBehaviour)ability.Host).GetCooldown() + Fix.FromRaw(1);
        }

        internal static void ResetCooldown(CombatAbility ability, SlimeController slime)
        {
            if (!OwnsSlot(ability, slime)) return;
            Fix[] cooldowns = Cooldowns(slime);
            // Zero cooldown makes the owned slot available at once.
            if (cooldowns != null && ability.Slot < cooldowns.Length) cooldowns[ability.Slot] = Fix.Zero;
        }

        /// <summary>
        /// The first recast-kind effect that owns slot __0 decides readiness from ReadyToRelease.
        /// With no such effect, the original result is left as is.
        /// </summary>
        private static void ReboundReady(SlimeController __instance, int __0, ref bool __result)
        {
            if (!CanCast || current == null) return;
            foreach (CombatAbility effect in current.effects)
                if (effect != null && CombatBalance.UsesRecast(effect.Kind) && effect.Slot == __0 &&
                    OwnsSlot(effect, __instance))
                {
                    __result = effect.ReadyToRelease;
                    return;
                }
        }

        /// <summary>
        /// Blocks duplication only while casting is on and the object carries a PinballActor or
        /// DecoyActor.
        /// </summary>
        private static bool AllowDuplication(GameObject __3) =>
            !CanCast || __3 == null || (__3.GetComponent<PinballActor>() == null &&
                __3.GetComponent<DecoyActor>() == null);

        /// <summary>
        /// Writes 0 when no session is active and 1 followed by session state otherwise, in a fixed
        /// order that must match on every peer. Each list's count is written before its items, so
        /// lists of different lengths sample differently. Null forms, effects, decoys and balls are
        /// counted but add nothing else.
        /// </summary>
        internal static void SampleCombat(ref SimulationChecksum sum)
        {
            if (!CanCast || current == null)
            {
                sum.Add(0L);
                return;
            }
            var session = current;
            sum.Add(1L);
            foreach (char character in session.settingsHash) sum.Add(character);
            sum.Add(session.rules.Round.Elapsed);
            // Player and ability data is sampled only in online simulation. A null ability counts
            // as a name of length 0.
            if (OnlineSimulation)
            {
                List<Player> players = PlayerHandler.Get()?.PlayerList();
                if (players != null)
                    foreach (Player player in players)
                    {
                        sum.Add(player.Id);
                        sum.Add(player.Scale.m_rawValue);
                        sum.Add(player.GamesWon);
                        sum.Add(player.CurrentAbilities?.Count ?? -1);
                        if (player.CurrentAbilities != null)
                            foreach (GameObject ability in player.CurrentAbilities)
                            {
                                string name = ability == null ? "" : ability.name;
                                sum.Add(name.Length);
                                foreach (char character in name) sum.Add(character);
                            }
                    }
            }
            sum.Add(session.swaps.Count);
            foreach ((int player, int mask) in session.swaps)
            {
                sum.Add(player);
                sum.Add(mask);
            }
            sum.Add(session.statuses.Count);
            foreach (PlayerStatus status in session.statuses) status.Sample(ref sum);
            sum.Add(session.siphons.Count);
            foreach (MassTransfer transfer in session.siphons) transfer.Sample(ref sum);
            sum.Add(session.debts.Count);
            foreach (CooldownDebt debt in session.debts) debt.Sample(ref sum);
            sum.Add(session.hinges.Count);
            foreach (HingeConstraint hinge in session.hinges) hinge.Sample(ref sum);
            sum.Add(session.forms.Count);
            foreach (NativeSlimeForm form in session.forms)
                if (form != null) form.Sample(ref sum);
            sum.Add(session.momentum.Count);
            foreach (SpringTether link in session.momentum) link.Sample(ref sum);
            sum.Add(session.springs.Count);
            foreach (SpringTether spring in session.springs) spring.Sample(ref sum);
            sum.Add(session.effects.Count);
            foreach (CombatAbility effect in session.effects)
                if (effect != null) effect.Sample(ref sum);
            sum.Add(session.conveyors.Count);
            foreach (PlatformConveyor conveyor in session.conveyors) conveyor.Sample(ref sum);
            sum.Add(session.mirrors.Count);
            foreach (ProjectileMirror mirror in session.mirrors) mirror.Sample(ref sum);
            sum.Add(session.mirrorReflections.Count);
            // Each reflection contributes only its key and the second tuple item.
            foreach (var mirrorReflection in session.mirrorReflections)
            {
                sum.Add(mirrorReflection.Key);
                sum.Add(mirrorReflection.Value.Item2);
            }
            sum.Add(session.decoys.Count);
            foreach (DecoyActor decoy in session.decoys)
                if (decoy != null) decoy.Sample(ref sum);
            sum.Add(session.balls.Count);
            foreach (PinballActor ball in session.balls)
                if (ball != null) ball.Sample(ref sum);
        }

        private static bool AllowLobbyJoin()
        {
            // Allowed only when the session has no grids and is not a match. Otherwise the join is
            // logged and blocked.
            if ((current?.grids.Count ?? 0) == 0 && current?.match != true) return true;
            Log("steam_join_blocked reason=local_diagnostic_session");
            return false;
        }

        /// <summary>
        /// Replays are allowed only while casting is off.
        /// </summary>
        private static bool AllowReplay() => !CanCast;

        /// <summary>
        /// While casting is on, it stops the game loop flag and refuses the save.
        /// </summary>
        private static bool AllowReplaySave()
        {
            if (!CanCast) return true;
            Updater.gameHasStopped = true;
            return false;
        }

        /// <summary>
        /// Drops the candidate list, resets per-round mode state and clears spawned actors; it does
        /// nothing without a session.
        /// </summary>
        private static void LeaveRound()
        {
            if (current == null) return;
            current.candidates = null;
            current.ResetModeRound();
            current.ClearActors();
        }
    }
}
