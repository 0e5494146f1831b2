/*
 * Advances the frozen game mode each tick and applies its ability effects. In Chaos mode, random
 * ability slots are marked for alive players, and the marks wait until the player is idle; then
 * `ReplaceSlot` swaps in a new ability from the candidate pool. In Training mode, one queued
 * training action per tick is applied for the training player. Respawns choose a point from
 * several fallbacks, each checked by `SafeSpawn`. Private game fields are reached through Harmony
 * field references, and `HammerSwing` draws a sprite that orbits an anchor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoplFixedMath;
using BoplReborn.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
#pragma warning disable CS0169, CS0414

namespace BoplReborn.Abilities
{
    internal sealed partial class AbilitySession : IDisposable
    {
        /// <summary>
        /// Reference to the slime's own `abilities` list; writing through it changes the live
        /// ability slots, which run parallel to `Cooldowns` and the ready indicators.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, List<AbilityMonoBehaviour>> Slots = AccessTools.FieldRefAccess<SlimeController, List<AbilityMonoBehaviour>>("abilities");
        /// <summary>
        /// Per-slot timers; `ReplaceSlot` treats a timer as counting up toward the ability's
        /// `GetCooldown()` value.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, BoplFixedMath.Fix[]> Cooldowns = AccessTools.FieldRefAccess<SlimeController, BoplFixedMath.Fix[]>("abilityCooldownTimers");
        /// <summary>
        /// Three graphics presets ordered from lowest to highest: the effects limit rises 4, 8, 12,
        /// the effects scale 75, 90, 100, and the preview read frames fall 4, 2, 1.
        /// </summary>
        private static readonly (int EffectsLimit, int EffectsScale, bool DecorativeTrails, int CameraShake, int ThumbnailPercent, int PreviewReadFrames)[] GraphicsProfiles =
        {
            (4, 75, false, 40, 50, 4),
            (8, 90, true, 75, 100, 2),
            (12, 100, true, 100, 100, 1)
        };
        private static readonly AccessTools.FieldRef<AbilityGrid, AbilityGridEntry[]> DraftGridEntries =
            AccessTools.FieldRefAccess<AbilityGrid, AbilityGridEntry[]>("grid");
        private static readonly AccessTools.FieldRef<AbilityGridEntry, Image> DraftTileIcon =
            AccessTools.FieldRefAccess<AbilityGridEntry, Image>("iconRenderer");

        /// <summary>
        /// Nothing advances while there is no frozen mode or round handler, or while the game has
        /// ended, is paused or time is stopped, so the round state does not tick during pauses.
        /// </summary>
        private void StepMode(BoplFixedMath.Fix delta) {
            var mode = rules.FrozenMode;
            var handler = roundHandler;
            if (mode == null || handler == null || GameSessionHandler.HasGameEnded() || GameSessionHandler.GameIsPaused || GameTime.IsTimeStopped()) {
                return;
            }
            // The round state steps for every mode before the mode filter below; only the
            // `chaosChanged` flag drives the swap logic.
            var (rotated, chaosChanged) = rules.Round.Step(delta.m_rawValue, mode);
            if (mode.Mode != GameMode.Chaos && mode.Mode != GameMode.Training) {
                return;
            }
            var slimes = RoundSlimes(handler);
            var pool = candidates;
            if (slimes == null) {
                return;
            }
            // Training returns here in every case, so the Chaos logic never runs for it; actions
            // apply only when `SafeLocal` holds.
            if (mode.Mode == GameMode.Training) {
                if (SafeLocal) {
                    StepTraining(slimes, pool);
                }
                return;
            }
            // Chaos work is needed only on a new chaos tick or while swaps from earlier ticks are
            // still pending; with an empty pool there is nothing to swap in.
            if ((!chaosChanged && (swaps.Count == 0)) || pool == null || pool.Count == 0) {
                return;
            }
            // The list is rebuilt and sorted by player number each call, so `RandomInt` draws are
            // consumed in a fixed player order rather than in array order.
            chaosOrder.Clear();
            foreach (SlimeController controller in slimes) {
                if (controller != null) {
                    chaosOrder.Add(controller);
                }
            }
            chaosOrder.Sort(CompareChaosOrder);
            foreach (SlimeController controller in chaosOrder) {
                var player = PlayerHandler.Get()?.GetPlayer(controller.playerNumber);
                var slots = Slots(controller);
                // A missing or dead player loses any pending swap.
                if (player == null || !player.IsAlive) {
                    swaps.Remove(controller.playerNumber);
                } else if (slots != null && slots.Count != 0 && slots.Count <= 3) {
                    if (chaosChanged) {
                        // New picks are ORed into any pending mask, so slots chosen on successive
                        // ticks add up until applied; for example, pending 0b001 plus a new 0b100
                        // gives 0b101.
                        var current = swaps.TryGetValue(player.Id, out int existing) ? existing : 0;
                        swaps[player.Id] = current | mode.ChaosMask(slots.Count, count => Updater.RandomInt(0, count));
                    }
                    // While the slime has not spawned, has input suppressed, is mid-ability or is
                    // time-stopped, the mask stays in `swaps` and is retried next tick.
                    if (!controller.HasSpawned || controller.suppressInput || Casting(controller) || GameTime.IsTimeStoppedFor(player.Id) || !swaps.TryGetValue(player.Id, out int mask)) {
                        continue;
                    }
                    // The mask is removed before the loop, so each pending mask is applied once.
                    swaps.Remove(player.Id);
                    for (int slot = 0; slot < slots.Count && slot < player.CurrentAbilities.Count; slot++) {
                        // Each set bit selects a slot; mask 0b101 swaps slots 0 and 2. The loop is
                        // bounded by both the slot list and `CurrentAbilities`.
                        if ((mask & (1 << slot)) == 0) {
                            continue;
                        }
                        int current = PoolIndex(pool, player.CurrentAbilities[slot]);
                        // The current pool index, which is -1 when the ability is not in the pool,
                        // goes to `CandidateIndex` together with the random source.
                        int chosen = NativeAbilityLayout.CandidateIndex(pool.Count, current, count => Updater.RandomInt(0, count));
                        ReplaceSlot(player, controller, slot, pool[chosen], mode.KeepCooldown);
                    }
                }
            }
        }
        /// <summary>
        /// Ascending player-number order, used to sort `chaosOrder`.
        /// </summary>
        private static int CompareSlimeNumbers(SlimeController a, SlimeController b) {
            return a.playerNumber.CompareTo(b.playerNumber);
        }
        /// <summary>
        /// Sum of every tracked actor collection.
        /// </summary>
        private int CurrentActorCount() {
            return balls.Count + decoys.Count + mirrors.Count + conveyors.Count +
                statuses.Count + effects.Count + forms.Count + siphons.Count +
                debts.Count + hinges.Count + momentum.Count +
                springs.Count + trainingProps.Count;
        }
        /// <summary>
        /// Applies at most one queued training action. The early returns leave `trainingAction`
        /// untouched, so the action waits until the player is spawned, free to act and not
        /// time-stopped.
        /// </summary>
        private void StepTraining(SlimeController[] slimes, IReadOnlyList<NamedSprite> pool) {
            var player = TrainingPlayer;
            if (player == null || GameTime.IsTimeStoppedFor(player.Id)) {
                return;
            }
            var slime = slimes.FirstOrDefault(value => value != null && value.playerNumber == player.Id);
            if (slime == null || !slime.HasSpawned || slime.suppressInput || Casting(slime)) {
                return;
            }
            // The safe point is refreshed every eligible tick, even when no action is queued.
            UpdateTrainingSafePoint(player, slime);
            if (trainingAction is not TrainingAction action) {
                return;
            }
            var chosen = trainingChoice;
            // The action and choice are cleared before the switch, so an action that hits an early
            // `break` is still consumed and not retried.
            trainingAction = null;
            trainingChoice = null;
            var slots = Slots(slime);
            // The selected slot is clamped to the last ability, and is 0 when there are none; for
            // example, `trainingSlot` 5 with three abilities gives 2.
            int slot = player.CurrentAbilities.Count == 0
                ? 0
                : Math.Min(trainingSlot, player.CurrentAbilities.Count - 1);
            switch (action) {
                case TrainingAction.Restart: break;
                case TrainingAction.Respawn:
                    // The slime is ungrounded before being revived and respawned at the chosen
                    // point; without a `PlayerPhysics` component nothing happens.
                    if (slime.TryGetComponent(out PlayerPhysics physics)) {
                        var spawn = TrainingSpawn(player, physics);
                        physics.UnGround(true, true);
                        slime.PrepareToRevive(spawn);
                        slime.ReSpawn(spawn);
                    }
                    break;
                case TrainingAction.ResetCooldowns:
                    var cooldowns = Cooldowns(slime);
                    if (cooldowns != null && slots != null) {
                        for (int index = 0; index < cooldowns.Length; index++) {
                            if (index < slots.Count && slots[index] != null) {
                                // One raw unit past the cooldown puts each timer beyond its
                                // threshold, the same value `ReplaceSlot` writes when nothing is
                                // kept.
                                cooldowns[index] =
                                    slots[index].GetCooldown() + BoplFixedMath.Fix.FromRaw(1);
                            }
                        }
                    }
                    break;
                // `SelectAbility` matches only when a choice was queued; with no choice, no case
                // applies.
                case TrainingAction.SelectAbility when chosen is NamedSprite match:
                    if (slots == null || slot >= slots.Count || slot >= player.CurrentAbilities.Count) {
                        break;
                    }
                    ReplaceSlot(player, slime, slot, match, keepCooldown: false);
                    break;
                case TrainingAction.Next:
                case TrainingAction.Previous:
                    if (pool == null || pool.Count == 0 || slots == null ||
                        slot >= slots.Count || slot >= player.CurrentAbilities.Count) {
                        break;
                    }
                    int step = action == TrainingAction.Next ? 1 : -1;
                    int current = PoolIndex(pool, player.CurrentAbilities[slot]);
                    // Stepping wraps around the pool: with 5 entries, Next from 4 gives (4+1+5)%5
                    // = 0 and Previous from 0 gives 4. An ability not in the pool goes to the
                    // first entry on Next and the last on Previous.
                    int choiceIndex = current < 0
                        ? (step > 0 ? 0 : pool.Count - 1)
                        : (current + step + pool.Count) % pool.Count;
                    ReplaceSlot(player, slime, slot, pool[choiceIndex], keepCooldown: false);
                    break;
                case TrainingAction.Pickup:
                    if (pool == null || pool.Count <= 0) {
                        break;
                    }
                    int pickupIndex = slot < player.CurrentAbilities.Count
                        ? PoolIndex(pool, player.CurrentAbilities[slot])
                        : -1;
                    // The pickup carries the selected slot's ability, or the first pool entry when
                    // that ability is not in the pool, because Max(-1, 0) is 0.
                    PlaceTrainingPickup(slime, player, pool[Math.Max(pickupIndex, 0)]);
                    break;
                case TrainingAction.PlaceTarget:
                    var target = TrainingTargetPrefab;
                    // A target is placed only when the prefab exists and fewer than
                    // `MaxTrainingTargets` are present.
                    if (target != null && TrainingTargetCount < MaxTrainingTargets) {
                        DecoyActor.PlaceTrainingTarget(target, player, slime);
                    }
                    break;
                case TrainingAction.ClearTargets:
                    // The matching decoys are copied to an array first, so the loop does not
                    // depend on any change `Retire` makes to `decoys`.
                    foreach (var decoy in decoys
                        .Where(item => item != null && item.IsTrainingTarget)
                        .ToArray()) {
                        decoy.Retire();
                    }
                    break;
                case TrainingAction.ClearPickups:
                    // Every live pickup is destroyed, then the list is emptied, including entries
                    // that were already gone.
                    foreach (var prop in trainingProps) {
                        if (prop != null && !prop.IsDestroyed) {
                            Updater.DestroyFix(prop.gameObject);
                        }
                    }
                    trainingProps.Clear();
                    break;
            }
        }
        /// <summary>
        /// Matches by object reference on the prefab and returns the first hit, or -1 when absent.
        /// </summary>
        private static int PoolIndex(IReadOnlyList<NamedSprite> pool, GameObject prefab) {
            for (int index = 0; index < pool.Count; index++) {
                if (pool[index].associatedGameObject == prefab) {
                    return index;
                }
            }
            return -1;
        }
        /// <summary>
        /// Swaps one slot's ability instance, its cooldown timer and its icons. A slot that already
        /// holds the chosen prefab is left alone. When the cooldown array or indicator is missing,
        /// it returns before anything is created or destroyed.
        /// </summary>
        private static void ReplaceSlot(Player player, SlimeController slime, int slot, NamedSprite choice, bool keepCooldown) {
            if (player.CurrentAbilities[slot] == choice.associatedGameObject) {
                return;
            }
            var slots = Slots(slime);
            var cooldowns = Cooldowns(slime);
            var indicators = slime.AbilityReadyIndicators;
            if (cooldowns == null || indicators == null || slot >= cooldowns.Length ||
                slot >= indicators.Length || indicators[slot] == null) {
                return;
            }
            var current = slots[slot];
            // With `keepCooldown`, the remaining wait carries over: an old cooldown of 3 with
            // timer 1 leaves 2, and a new ability with cooldown 5 gets timer 3, so 2 remain.
            var keptCooldown = keepCooldown && current != null
                ? Fix.Max(Fix.Zero, current.GetCooldown() - cooldowns[slot])
                : Fix.Zero;
            var replacement = FixTransform.InstantiateFixed(choice.associatedGameObject, Vec2.zero, Fix.Zero);
            var behavior = replacement.GetComponent<AbilityMonoBehaviour>();
            // A prefab without an `AbilityMonoBehaviour` is destroyed and the slot keeps its old
            // ability.
            if (behavior == null) {
                Updater.DestroyFix(replacement);
                return;
            }
            if (current != null) {
                // A combat ability in progress is ended as interrupted before its object is
                // destroyed.
                var combat = current.GetComponent<CombatAbility>();
                if (combat != null) {
                    combat.End(false, "released_or_interrupted");
                }
                Updater.DestroyFix(current.gameObject);
            }
            slots[slot] = behavior;
            player.CurrentAbilities[slot] = choice.associatedGameObject;
            // The next round's HUD is built from the icons.
            if (player.AbilityIcons != null && slot < player.AbilityIcons.Count) player.AbilityIcons[slot] = choice.sprite;
            // When nothing was kept, the timer is set one raw unit past the new cooldown, so the
            // fresh ability starts ready.
            cooldowns[slot] = behavior.GetCooldown() - keptCooldown +
                (keptCooldown == Fix.Zero ? Fix.FromRaw(1) : Fix.Zero);
            // The ready indicator shows the new sprite and restarts its animation.
            indicators[slot].SetSprite(choice.sprite, true);
            indicators[slot].ResetAnimation();
        }
        private void PlaceTrainingPickup(
            SlimeController slime,
            Player player,
            NamedSprite choice) {
            // Pickups that are gone are pruned first, so the cap of four counts only live ones;
            // each new pickup spawns two units above the player.
            trainingProps.RemoveAll(prop => prop == null || prop.IsDestroyed);
            if (trainingProps.Count >= 4) {
                return;
            }
            var prefab = PickupPrefab(slime);
            if (prefab == null) {
                return;
            }
            var spawn = player.Position + Vec2.up * (Fix)2;
            var pickup = FixTransform.InstantiateFixed(prefab, spawn, Fix.Zero);
            pickup.InitPickup(choice.associatedGameObject, choice.sprite, Vec2.zero);
            trainingProps.Add(pickup);
        }
        /// <summary>
        /// Records each slime's position at round start as its training start point and forgets any
        /// last safe point.
        /// </summary>
        private void RememberTrainingStarts(GameSessionHandler handler) {
            trainingStarts.Clear();
            lastSafeTraining = null;
            var slimes = RoundSlimes(handler);
            if (slimes == null) {
                return;
            }
            foreach (var slime in slimes) {
                if (slime != null && slime.TryGetComponent(out FixTransform anchor)) {
                    trainingStarts[slime.playerNumber] = anchor.position;
                }
            }
        }
        /// <summary>
        /// Records a last safe point only in `LastSafe` mode, while the slime is grounded, idle and
        /// on ground that still exists. The point is two units above the body. It is saved together
        /// with the ground's position, rotation and scale, so a later respawn can reject ground
        /// that has moved.
        /// </summary>
        private void UpdateTrainingSafePoint(Player player, SlimeController slime) {
            if (trainingInput.RespawnMode != TrainingRespawnMode.LastSafe ||
                !slime.HasSpawned || slime.suppressInput || Casting(slime) ||
                !slime.TryGetComponent(out PlayerPhysics physics) || !physics.IsGrounded()) {
                return;
            }
            var ground = physics.getAttachedGround();
            if (ground == null || ground.IsDestroyed) {
                return;
            }
            var playerBody = physics.GetPlayerBody();
            var radius = TrainingRadius(physics);
            var spawn = playerBody.position + Vec2.up * (Fix)2;
            var body = ground.GetGroundBody();
            if (body != null && ground.TryGetComponent(out FixTransform anchor) &&
                SafeSpawn(spawn, radius, playerBody, ground)) {
                lastSafeTraining = new(
                    player.Id,
                    spawn,
                    ground,
                    body.position,
                    body.rotation,
                    anchor.Scale);
            }
        }
        /// <summary>
        /// Returns the first fallback that passes `SafeSpawn`, in this order: the last safe point,
        /// the start point, a safe team spawn or start point, a team spawn raised in steps, then a
        /// downward scan across the camera width.
        /// </summary>
        private Vec2 TrainingSpawn(Player player, PlayerPhysics physics) {
            var playerBody = physics.GetPlayerBody();
            var radius = TrainingRadius(physics);
            // The last safe point is reused only for the same player, on ground that still exists
            // and has moved at most 0.25 units (squared distance at most 0.0625), turned at most
            // 0.02 and kept its scale, and only if it is still safe.
            if (trainingInput.RespawnMode == TrainingRespawnMode.LastSafe &&
                lastSafeTraining is (int safeId, Vec2 safeSpawn, StickyRoundedRectangle safeGround,
                    Vec2 safePosition, Fix safeRotation, Fix safeScale) &&
                safeId == player.Id && safeGround != null && !safeGround.IsDestroyed &&
                safeGround.GetGroundBody() is BoplBody safeBody && safeBody != null &&
                Vec2.SqrMagnitude(safeBody.position - safePosition) <= (Fix)0.0625 &&
                Fix.Abs(safeBody.rotation - safeRotation) <= (Fix)0.02 &&
                safeGround.TryGetComponent(out FixTransform safeAnchor) &&
                safeAnchor.Scale == safeScale &&
                SafeSpawn(safeSpawn, radius, playerBody, safeGround)) {
                return safeSpawn;
            }

            bool started = trainingStarts.TryGetValue(player.Id, out var startSpawn);
            // The start point is returned directly unless the mode is `Random`, which instead
            // chooses among all safe candidates.
            if (started && trainingInput.RespawnMode != TrainingRespawnMode.Random &&
                SafeSpawn(startSpawn, radius, playerBody)) {
                return startSpawn;
            }
            trainingSpawnChoices.Clear();
            var teamSpawns = roundHandler == null
                ? null : TrainingTeamSpawns(roundHandler);
            if (teamSpawns != null) {
                foreach (var candidate in teamSpawns) {
                    if (!trainingSpawnChoices.Contains(candidate) &&
                        SafeSpawn(candidate, radius, playerBody)) {
                        trainingSpawnChoices.Add(candidate);
                    }
                }
            }
            if (started && !trainingSpawnChoices.Contains(startSpawn) &&
                SafeSpawn(startSpawn, radius, playerBody)) {
                trainingSpawnChoices.Add(startSpawn);
            }
            // In `Random` mode any collected candidate is chosen uniformly; otherwise the first,
            // which is the earliest safe team spawn.
            if (trainingSpawnChoices.Count != 0) {
                return trainingSpawnChoices[trainingInput.RespawnMode ==
                    TrainingRespawnMode.Random
                    ? Updater.RandomInt(0, trainingSpawnChoices.Count)
                    : 0];
            }
            if (teamSpawns != null) {
                foreach (var origin in teamSpawns) {
                    // Each team spawn is raised by 2 to 16 units in steps of 2, which gives eight
                    // heights per spawn.
                    for (int rise = 2; rise <= 16; rise += 2) {
                        var candidate = origin + Vec2.up * (Fix)rise;
                        if (SafeSpawn(candidate, radius, playerBody)) {
                            return candidate;
                        }
                    }
                }
            }
            Fix left = SceneBounds.Camera_XMin + radius;
            Fix right = SceneBounds.Camera_XMax - radius;
            Fix top = SceneBounds.Camera_YMax - radius;
            // The scan casts 33 rays (indices 0 to 32) evenly spaced from the left to the right
            // camera edge. A hit gives a candidate placed `radius` + 2 above the surface.
            const int steps = 32;
            for (int index = 0; index <= steps; index++) {
                Fix x = left + (right - left) * (Fix)index / (Fix)steps;
                var hit = DetPhysics.Get().RaycastToClosestRoundedRect(
                    new Vec2(x, top), -Vec2.up, top - SceneBounds.Camera_YMin);
                if (!hit.HitSomething()) {
                    continue;
                }
                var candidate = hit.nearPos + Vec2.up * (radius + (Fix)2);
                if (SafeSpawn(candidate, radius, playerBody)) {
                    return candidate;
                }
            }
            if (CombatDiagnostics) {
                Log("training_respawn_no_safe_terrain");
            }
            // Last resort: the start point or the player's spawn position, without any safety
            // check.
            return started ? startSpawn : player.SpawnPosition;
        }
        /// <summary>
        /// A point is safe when the body's bottom clears the floor, the point is in the scene, and
        /// ground lies within 22 + `radius` below it. It must also overlap nothing except the
        /// player's own body. The floor is the camera bottom on space levels and the water height
        /// otherwise.
        /// </summary>
        private bool SafeSpawn(
            Vec2 point, Fix radius, PlayerBody playerBody,
            StickyRoundedRectangle expectedGround = null) {
            var floorY = Constants.isSpaceLevel
                ? SceneBounds.Camera_YMin
                : SceneBounds.WaterHeight;
            if (point.y - radius <= floorY ||
                !SceneBounds.IsInSceneBounds(point)) {
                return false;
            }
            var support = DetPhysics.Get().RaycastToClosestRoundedRect(
                point, -Vec2.up, (Fix)22 + radius);
            // When `expectedGround` is given, the ground found below must belong to that platform,
            // so a last safe point is not accepted on some other surface.
            if (!support.HitSomething() || support.nearPos.y < floorY ||
                (expectedGround != null &&
                    (support.pp.fixTrans == null ||
                     support.pp.fixTrans.GetComponentInParent<StickyRoundedRectangle>() !=
                        expectedGround))) {
                return false;
            }
            int hits = BoplAbilityPhysics.Circle(
                point, radius, ~0, ref trainingSpawnHits);
            // A result that fills the whole hit buffer counts as unsafe, since further overlaps
            // might not have been reported.
            if (hits >= trainingSpawnHits.Length) {
                return false;
            }
            for (int index = 0; index < hits; index++) {
                var transform = trainingSpawnHits[index].fixTrans;
                if (transform != null && !transform.IsDestroyed &&
                    transform.GetComponentInParent<PlayerBody>() != playerBody) {
                    return false;
                }
            }
            return true;
        }
        private static readonly FieldInfo LobbyReady =
            AccessTools.DeclaredField(typeof(CharacterSelectHandler), "allReadyForMoreThanOneFrame");
        /// <summary>
        /// State for one draft turn. `Complete` reads `Sequence`, so `Sequence` must be set before
        /// `Complete` is checked.
        /// </summary>
        private sealed class DraftTurn {
            internal CharacterSelectHandler Lobby;
            internal CharacterSelectBox[] Players = Array.Empty<CharacterSelectBox>();
            internal HashSet<CharacterSelectBox> Bots = new();
            internal DraftSequence Sequence;
            internal Dictionary<string, int> Indices;
            internal Dictionary<Sprite, string> IconIds;
            internal readonly Dictionary<CharacterSelectBox, List<NamedSprite>> BotPicks = new();
            internal readonly Dictionary<AbilityGridEntry, TextMeshProUGUI> Crosses = new();
            internal readonly List<(SelectAbility Slot, int Index)> Picks = new();
            internal bool OpenPending = true;
            internal string Accepted;
            internal int CommittedIndex;
            internal float Remaining;
            internal bool ReturningToReady;
            internal bool StartPending;
            internal bool Complete => Sequence.Phase == DraftPhase.Complete;
        }
        /// <summary>
        /// True when any pending chaos swap belongs to a local player; false when there are no
        /// swaps or no player handler.
        /// </summary>
        private bool HasLocalPendingSwap() {
            if (swaps.Count == 0) {
                return false;
            }
            var round = PlayerHandler.Get();
            foreach (int id in swaps.Keys) {
                if (round?.GetPlayer(id)?.IsLocalPlayer is true) {
                    return true;
                }
            }
            return false;
        }
        private static readonly AccessTools.FieldRef<SlimeController, bool> Casting =
            AccessTools.FieldRefAccess<SlimeController, bool>("isInAbility");
        private static readonly AccessTools.FieldRef<GameSessionHandler, SlimeController[]> RoundSlimes =
            AccessTools.FieldRefAccess<GameSessionHandler, SlimeController[]>("slimeControllers");
        private static readonly AccessTools.FieldRef<SlimeController, DynamicAbilityPickup> PickupPrefab =
            AccessTools.FieldRefAccess<SlimeController, DynamicAbilityPickup>("abilityPickupPrefab");
        /// <summary>
        /// Cached delegate, so sorting `chaosOrder` each tick does not create a new delegate.
        /// </summary>
        private static readonly Comparison<SlimeController> CompareChaosOrder = CompareSlimeNumbers;
        private static readonly AccessTools.FieldRef<GameSessionHandler, Vec2[]> TrainingTeamSpawns =
            AccessTools.FieldRefAccess<GameSessionHandler, Vec2[]>("teamSpawns");
        private static readonly AccessTools.FieldRef<PlayerPhysics, BoplFixedMath.Fix> TrainingRadius =
            AccessTools.FieldRefAccess<PlayerPhysics, BoplFixedMath.Fix>("radius");
        private struct PhysicsStepState {
            internal AbilitySession Session;
            internal long TimedAt;
            internal List<MassChange> Masses;
            internal List<(DPhysicsRoundedRect shape, Fix static0, Fix kinetic0, Fix static1, Fix kinetic1)> Friction;
        }
    }
    /// <summary>
    /// Sprite that orbits its anchor each frame and destroys itself once the anchor is gone.
    /// </summary>
    public sealed class HammerSwing : MonoBehaviour {
        private FixTransform anchor;
        private Vector2 direction;
        private float radius, duration, progress;

        /// <summary>
        /// The radius has a floor of 0.8. `LateUpdate` is called at once, so the sprite is placed
        /// correctly before its first rendered frame.
        /// </summary>
        internal static HammerSwing Create(Sprite sprite, FixTransform anchor, Fix ownerRadius, Vec2 aim, Fix duration) {
            var host = new GameObject("Reborn hammer swing");
            var graphic = host.AddComponent<SpriteRenderer>();
            graphic.sprite = sprite;
            graphic.sortingOrder = 85;
            var swing = host.AddComponent<HammerSwing>();
            swing.anchor = anchor;
            swing.radius = Mathf.Max(0.8f, (float)ownerRadius);
            swing.duration = (float)duration;
            swing.direction = new((float)aim.x, (float)aim.y);
            swing.LateUpdate();
            return swing;
        }
        /// <summary>
        /// `time` is the time left: with a duration of 0.4 and 0.1 left, progress is 0.75. Progress
        /// is clamped to the range 0 to 1.
        /// </summary>
        internal void Remaining(Fix time) => progress = 1f - Mathf.Clamp01((float)time / duration);
        private void LateUpdate() {
            if (anchor == null || anchor.IsDestroyed) {
                Destroy(gameObject);
                return;
            }
            float aim = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            int side = direction.x < 0f ? -1 : 1;
            // The angle eases from 105 to -22 degrees relative to the aim, following progress
            // squared, and is mirrored for leftward aim; at progress 0.5 it is 105 - 127 × 0.25 =
            // 73.25.
            float swingAngle = Mathf.Lerp(105f, -22f, progress * progress) * side;
            float radiansAngle = (aim + swingAngle) * Mathf.Deg2Rad;
            // The sprite sits 1.28 radii from the anchor, tilted 37 degrees back toward the swing
            // side, and scaled to 1.3 radii.
            transform.position = (Vector3)anchor.position +
                new Vector3(Mathf.Cos(radiansAngle), Mathf.Sin(radiansAngle)) * (radius * 1.28f);
            transform.rotation = Quaternion.Euler(0f, 0f, (aim + swingAngle) - 37 * side);
            transform.localScale = Vector3.one * (radius * 1.3f);
        }
    }
}
