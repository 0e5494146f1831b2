/*
 * Hooks the game's ability menu, random ability draws, HUD sprites and name lookup so the
 * session's added abilities sit beside the native ones. It also keeps the live registries that
 * combat effects share: conveyors, mirrors, decoys, balls, statuses, siphons and cooldown debts.
 * Every static entry reads the static `current` session, and it either does nothing or defers to
 * the game when there is no session or when CanCast or SafeLocal is false. The bool-returning
 * hooks follow Harmony's prefix convention: returning false skips the patched method, and
 * `__result` then supplies its value. LocalCatalog freezes the rules and computes roundAllowed and
 * the settings hash when a local match starts. FreezePool later builds `candidates` once, and Draw
 * and DrawDifferent sample from that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BoplFixedMath;
using BoplReborn.Core;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;

namespace BoplReborn.Abilities;

internal sealed partial class AbilitySession : IDisposable
    {
        /// <summary>
        /// Swaps in the session catalog for the Steam icon list only in a safe local game whose
        /// session has a catalog and whose active scene is LocalScene; in every other case the game
        /// keeps steam.abilityIcons.
        /// </summary>
        private static NamedSpriteList LocalCatalog(SteamManager steam)
        {
            var session = current;
            if (SafeLocal && session?.catalog != null &&
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == LocalScene)
            {
                // The rules are frozen first because the Training check below and
                // RefreshSettingsHash both read FrozenMode and Frozen.
                session.rules.Freeze(); session.FreezeBotDraft();
                if (session.rules.FrozenMode?.Mode == BoplReborn.Core.GameMode.Training &&
                    session.rules.Editor is { } editor) session.CaptureTrainingArtwork(editor);
                session.match = true;
                // Parses the comma-separated setting into a sorted set of distinct ids. For
                // example, " b, a,,b " becomes ["a","b"]. Sorting makes the hash independent of
                // the order in which the ids were typed.
                session.roundAllowed = session.allowedRandom.Value
                    .Split([','], StringSplitOptions.RemoveEmptyEntries)
                    .Select(id => id.Trim()).Where(id => id.Length != 0)
                    .Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal)
                    .ToArray();
                session.RefreshSettingsHash();
                Log("local_match_catalog_attached replay=disabled settings_hash=" +
                    session.settingsHash);
                return session.catalog;
            }
            return steam.abilityIcons;
        }

        /// <summary>
        /// Hashes the balance hash, the random flag, the frozen mode's hash (or the vanilla rules
        /// hash when no mode is frozen) and then each allowed id in order. It must run after
        /// roundAllowed and the rules are final, or the hash describes stale settings.
        /// </summary>
        private void RefreshSettingsHash() => settingsHash = CanonicalData.Hash("boplreborn.combat.session.v1",
            [balanceHash, includeRandom ? "1" : "0",
             rules.FrozenMode?.Hash(rules.Frozen.Hash) ?? MatchRules.Vanilla.Hash,
             ..roundAllowed]);

        /// <summary>
        /// Prefix on a menu pick, where __0 is the chosen index. The online expanded check runs
        /// first, then an unfinished local draft decides the pick on its own. Only after that do
        /// the editor rules apply, and indices 0 and 1 or any index outside the layout always pass
        /// through.
        /// </summary>
        private static bool AllowPoolSelection(CharacterSelectBox __instance, ref int __0)
        {
            var session = current;
            // Reject every expanded selection before it reaches vanilla storage.
            if (session?.onlineRoom.OwnsExpanded == true && __0 >= AbilitySnapshot.VanillaNames.Count) return false;
            if (SafeLocal && session?.draft is { Complete: false })
                return session.AcceptDraftPick(__instance, ref __0);
            var names = session?.rules.EffectiveDraft.Abilities;
            if (!SafeLocal || session?.rules.Editor == null || session.layout is null ||
                names is null || __0 <= 1 ||
                __0 >= session.layout.Names.Count) return true;
            // The layout name is mapped to its ability id before the allowed list is checked. An
            // index whose id is not in EffectiveDraft.Abilities is refused and logged.
            var id = LocalMatchRules.AbilityId(session.layout.Names[__0]);
            if (names.Contains(id, StringComparer.Ordinal)) return true;
            Log($"match_rule_selection_disabled id={id}");
            return false;
        }

        private static void LogSelection(CharacterSelectBox __instance, int __0)
        {
            // The phase is read before FinishDraftPick runs, so the ban check reflects the state
            // at the moment of the pick. Bans still reach FinishDraftPick but are never logged as
            // selections.
            bool banning = current?.draft?.Sequence.Phase == DraftPhase.Bans;
            if (SafeLocal) current?.FinishDraftPick(__instance, __0);
            if (banning) return;
            var names = current?.layout?.Names;
            // Only picks that name one of the session's own definitions are logged, and the index
            // is range-checked first because __0 can be negative.
            if (CombatDiagnostics && SafeLocal && names is not null && __0 >= 0 &&
                __0 < names.Count && current.definitions.ContainsKey(names[__0]))
                Log($"reborn_selected id={names[__0]} index={__0}");
        }

        /// <summary>
        /// Returns null when there is no session or the id is not one of its definitions, so
        /// callers can fall back to the game's text.
        /// </summary>
        internal static string AbilityLabel(string id)
            => current?.definitions.TryGetValue(id, out var definition) == true
                ? Russian ? definition.NameRu : definition.NameEn
                : null;

        internal static string AbilityDescription(string id)
            => current?.definitions.TryGetValue(id, out var definition) == true
                ? Russian ? definition.DescriptionRu : definition.DescriptionEn : null;

        internal static bool Russian => Settings.Get().Language == Language.RU;

        /// <summary>
        /// Russian and English return the supplied strings directly. Any other language looks the
        /// English text up case-insensitively among the table's English entries and translates
        /// through the stored entry. A missing table or no match returns the English text.
        /// </summary>
        internal static string LobbyText(string english, string russian)
        {
            var value = Settings.Get().Language;
            if (value == Language.RU) return russian;
            if (value == Language.EN) return english;
            var table = LocalizedText.localizationTable;
            var key = table?.en?.FirstOrDefault(entry =>
                string.Equals(entry, english, StringComparison.OrdinalIgnoreCase));
            return key is null ? english : table.GetText(key, value);
        }

        /// <summary>
        /// Replaces the game's name lookup only for the session's own ids, and only in a safe local
        /// game or an online simulation. Russian gets NameRu, and every other language gets NameEn.
        /// </summary>
        private static bool Localize(string __0, Language __1, ref string __result)
        {
            if ((!SafeLocal && !OnlineSimulation) || current?.definitions.TryGetValue(__0, out var definition) != true)
                return true;
            var russian = __1 == Language.RU;
            __result = russian ? definition.NameRu : definition.NameEn;
            return false;
        }
        private static bool IsReborn(GameObject prefab)
            => prefab != null && (current?.definitions.ContainsKey(prefab.name) ?? false);
        /// <summary>
        /// While casting is enabled, pickup swapping is blocked for the session's own prefabs;
        /// native prefabs, and everything when casting is off, keep the game's behaviour.
        /// </summary>
        private static bool AllowPickupSwap(GameObject ___abilityPrefab)
            => !CanCast || !IsReborn(___abilityPrefab);

        /// <summary>
        /// Fills two inverse maps, menu to HUD and HUD to menu. Dictionary.Add throws if the same
        /// sprite is registered twice.
        /// </summary>
        internal static void RegisterHud(Sprite menu, Sprite hud)
        { if (current is null) return; current.hudSprites.Add(menu, hud); current.menuSprites.Add(hud, menu); }

        /// <summary>
        /// Maps a HUD sprite back to its menu form, so code reading the sprite sees the menu
        /// version.
        /// </summary>
        private static void NormalizeHudSprite(ref Sprite __result)
        { if (CanCast && __result != null && current.menuSprites.TryGetValue(__result, out var normal)) __result = normal; }

        private static void ReplaceHudSprite(SpriteRenderer ___spriteRen)
        {
            if (___spriteRen == null) return;
            var existing = ___spriteRen.GetComponent<AbilityHudBackdrop>();
            var session = current;
            // && binds tighter than ||, so the final clause means "the sprite is in neither map".
            // On that path any backdrop left from an earlier sprite is hidden.
            if (!CanCast || session?.catalog == null || ___spriteRen.sprite == null ||
                !session.hudSprites.ContainsKey(___spriteRen.sprite) &&
                !session.menuSprites.ContainsKey(___spriteRen.sprite)) { if (existing != null) existing.Hide(); return; }
            // Only menu sprites are swapped for their HUD form; a sprite already in HUD form is
            // left as it is.
            if (session.hudSprites.TryGetValue(___spriteRen.sprite, out var hud)) ___spriteRen.sprite = hud;
            // The backdrop component is added once and then reused on later calls for the same
            // renderer.
            if (existing == null) existing = ___spriteRen.gameObject.AddComponent<AbilityHudBackdrop>();
            existing.Show(___spriteRen, session.catalog.sprites[0].sprite);
        }

        private static void LogNativeEnter(InstantAbility __instance, PlayerInfo __0)
        {
            // The debt mark runs on every native cast, whether or not diagnostics are on.
            MarkDebtCast(__instance);
            if (CombatDiagnostics && CanCast && __instance.TryGetComponent<CombatAbility>(out var effect))
                AbilityEvent(effect.Kind, __0.playerId, "CAST",
                    $"slot={__0.AbilityButtonUsedIndex012} grounded={__0.isGrounded}");
        }

        private static void LogDrop(GameObject __0)
        {
            if (CombatDiagnostics && CanCast && IsReborn(__0)) CombatLog("DROP", "id=" + __0.name);
        }

        private static void LogPickup(GameObject __2)
        {
            if (CombatDiagnostics && CanCast && IsReborn(__2)) CombatLog("PICKUP", "id=" + __2.name);
        }

        /// <summary>
        /// The prefix stores the real list in Harmony's __state and substitutes the catalog.
        /// RestoreDrop puts the stored list back afterwards, so the swap lasts only for the patched
        /// call.
        /// </summary>
        private static void RouteDrop(ref NamedSpriteList ___abilityIconsFull, out NamedSpriteList __state)
        {
            __state = ___abilityIconsFull;
            if (!CanCast || current?.catalog == null) return;
            ___abilityIconsFull = current.catalog;
        }

        private static void RestoreDrop(ref NamedSpriteList ___abilityIconsFull, NamedSpriteList __state)
            => ___abilityIconsFull = __state;

        /// <summary>
        /// Builds the round's candidate list once: the candidates null check makes every later call
        /// a no-op. The first two layout names are skipped, and the test projectile is kept only
        /// when includeRandom is set.
        /// </summary>
        private static void FreezePool()
        {
            var session = current;
            if (!CanCast || session?.catalog == null || session.candidates is not null) return;
            var nativeLayout = session.layout;
            var native = nativeLayout.Names.Skip(2)
                .Where(id => session.includeRandom || id != TestProjectileId).ToArray();
            IEnumerable<string> playable = session.rules.Frozen?.Abilities;
            var random = session.rules.Frozen?.RandomAbilities;
            // In an online simulation without frozen abilities, the live rule abilities stand in
            // as the playable set.
            if (OnlineSimulation && playable is null) playable = session.rules.Abilities.ToArray();
            if (playable is not null || random is not null)
            {
                // The playable set is intersected with the random list. For example, playable
                // {a,b,c} and random {b,c,d} leave {b,c}. In this branch the test projectile is
                // dropped even when includeRandom is set.
                var candidates = new HashSet<string>(playable ?? session.rules.Abilities, StringComparer.Ordinal);
                if (random is not null) candidates.IntersectWith(random);
                session.candidates = NativeAbilityPool.FreezeRoundCandidates(session.catalog,
                    nativeLayout, native.Where(id => id != TestProjectileId &&
                        candidates.Contains(LocalMatchRules.AbilityId(id))).ToArray());
                Log($"match_rules_random_pool count={session.candidates.Count}");

                return;
            }
            // With no shift-pool hook every native id counts as reachable. When the hook returns
            // true, each id is kept only if its layout index is enabled, and when it returns false
            // nothing is reachable.
            var reachable = session.ensureShiftPool is null ? native
                : session.ensureShiftPool() ? native.Where(
                    id => session.shiftPoolEnabled(nativeLayout.IndexOf(id))).ToArray()
                    : Array.Empty<string>();
            if (reachable.Length == 0)
            {
                // The fallback keeps only ids without a session definition, which are the game's
                // own abilities.
                reachable = native.Where(id => !session.definitions.ContainsKey(id)).ToArray();
                Log("random_pool_empty fallback=base_and_shift");
            }
            if (session.roundAllowed.Length != 0)
            {
                // The allowed ids narrow the pool only when some overlap. For example, reachable
                // [x,y] with allowed [y,z] gives [y], but allowed [z] leaves [x,y] unchanged.
                var filtered = reachable.Intersect(session.roundAllowed, StringComparer.Ordinal).ToArray();
                if (filtered.Length != 0)
                    reachable = filtered;
                else
                    Log("random_filter_empty fallback=menu_selection");
            }
            session.candidates = NativeAbilityPool.FreezeRoundCandidates(session.catalog, nativeLayout, reachable);
            Log($"random_pool_frozen count={session.candidates.Count} reborn={reachable.Count(session.definitions.ContainsKey)}");
        }

        private static bool Draw(ref NamedSprite __result) => DrawDifferent(null, ref __result);

        /// <summary>
        /// __2 is the sprite that must not repeat. Its first matching index, or -1 when none
        /// matches, is passed to CandidateIndex together with a draw from
        /// BoplAbilityPhysics.Random. The prefix then returns false so the game's own draw is
        /// skipped.
        /// </summary>
        private static bool DrawDifferent(Sprite __2, ref NamedSprite __result)
        {
            if (!CanCast || current?.candidates is null) return true;
            var savedCandidates = current.candidates;
            var previous = -1;
            if (__2 != null)
                for (var index = 0; index < savedCandidates.Count; index++)
                    if (savedCandidates[index].sprite == __2) { previous = index; break; }
            var selected = NativeAbilityLayout.CandidateIndex(savedCandidates.Count, previous,
                size => BoplAbilityPhysics.Random(0, size));
            __result = savedCandidates[selected];
            return false;
        }

        // ---- Combat-support effects ----
        internal static CombatBalance Balance(CombatKind kind) => current!.combat.Get(kind);
        /// <summary>
        /// A duplicate registration is ignored, so each effect appears at most once in the list.
        /// </summary>
        internal static void TrackCombat(CombatAbility effect)
        { if (current is not null && !current.effects.Contains(effect)) current.effects.Add(effect); }
        internal static void UntrackCombat(CombatAbility effect) => current?.effects.Remove(effect);
        /// <summary>
        /// Each owner may keep at most two live decoys, not counting training targets. For example,
        /// an owner with two decoys gets false until one is untracked or destroyed.
        /// </summary>
        internal static bool CanSpawnDecoy(int owner) => CanCast &&
            current!.decoys.Count(decoy => decoy != null && !decoy.IsTrainingTarget && decoy.Owner == owner) < 2;
        internal static void TrackDecoy(DecoyActor actor) => current?.decoys.Add(actor);
        internal static void UntrackDecoy(DecoyActor actor) => current?.decoys.Remove(actor);

        internal static bool PlaceConveyor(int owner, RaycastInformation hit, Vec2 aim,
            CombatBalance balance, Sprite art)
        {
            // The platform is searched from the hit transform upward; a hit with no transform
            // yields no platform and the placement fails.
            var platform = hit.pp.fixTrans == null
                ? null : hit.pp.fixTrans.GetComponentInParent<StickyRoundedRectangle>();
            // The platform must be live and have a positive FixTransform scale, and the collider
            // must be a rounded rectangle. There can be one belt per platform and one per owner,
            // so a second cast by the same owner fails even on another platform.
            if (!CanCast || current is null || !hit.HitSomething() ||
                platform == null || platform.IsDestroyed ||
                !platform.TryGetComponent<FixTransform>(out var transform) ||
                transform.Scale <= BoplFixedMath.Fix.Zero ||
                hit.pp.monobehaviourCollider is not DPhysicsRoundedRect shape ||
                current.conveyors.Any(belt => belt.Platform == platform || belt.Owner == owner)) return false;
            current.conveyors.Add(new PlatformConveyor(owner, platform, shape, hit.nearPos, aim, balance, art));
            AbilityEvent(CombatKind.Conveyor, owner, "EFFECT_APPLIED",
                $"platform={hit.pp.hierarchyNumber}");
            return true;
        }

        private static void ConveyorGroundMotion(StickyRoundedRectangle __instance,
            PlayerBody __0, ref BoplFixedMath.Fix __result)
        {
            if (!CanCast || current is null) return;
            // Every belt on this platform adds its speed to the ground motion result;
            // PlaceConveyor keeps this to a single belt per platform.
            foreach (var belt in current.conveyors)
                if (belt.Platform == __instance) __result += belt.GroundSpeed(__0);
        }

        private static void ConveyorContact(DPhysicsRoundedRect __instance, CollisionInformation __0)
        {
            if (!CanCast || current is null) return;
            foreach (var belt in current.conveyors) if (belt.Shape == __instance) belt.Contact(__0);
        }

        internal static bool PlaceMirror(int owner, Vec2 position, Vec2 normal,
            CombatBalance settings, Sprite art, AudioClip cue)
        {
            // Each owner can hold one mirror at a time, and a second placement fails until the
            // first expires in StepMirrors.
            if (!CanCast || current is null ||
                current.mirrors.Any(mirror => mirror.Owner == owner)) return false;
            current.mirrors.Add(new ProjectileMirror(owner, position, normal, settings, art, cue));
            AbilityEvent(CombatKind.Mirror, owner, "EFFECT_APPLIED", "phase=surface_ready");
            return true;
        }

        internal static void ReflectProjectile(PhysicsParent parent, Circle circle,
            ref Vec2 movement, ref Vec2 velocity)
        {
            var session = current;
            if (!CanCast || session is null || session.mirrors.Count == 0 ||
                parent.fixTrans == null || !parent.fixTrans.TryGetComponent<Projectile>(out var projectile))
                return;
            // The count is keyed by hierarchy number but reset to zero when that number now
            // belongs to a different projectile. This stops a reused number from inheriting an old
            // shot's count.
            var previous = session.mirrorReflections.TryGetValue(
                parent.hierarchyNumber, out var tracked) && tracked.Item1 == projectile ? tracked.Item2 : 0;
            // A shot is reflected at most four times, and further impacts pass through untouched.
            if (previous >= 4) return;
            ProjectileMirror selected = null;
            var ratio = BoplFixedMath.Fix.One;
            var contact = Vec2.zero;
            // The mirror with the smallest impact ratio, the earliest along this step's movement,
            // wins. Ties keep the earlier mirror in the list. For example, ratios 0.6 and 0.3
            // select the second mirror.
            foreach (var mirror in session.mirrors)
                if (mirror.TryImpact(circle.center, movement, circle.radius, out var candidateRatio, out var candidateContact) &&
                    (selected is null || candidateRatio < ratio))
                {
                    selected = mirror; ratio = candidateRatio; contact = candidateContact;
                }
            if (selected is null) return;
            selected.Reflect(circle.center, ratio, contact, ref movement, ref velocity);
            session.mirrorReflections[parent.hierarchyNumber] = (projectile, previous + 1);
            AbilityEvent(CombatKind.Mirror, selected.Owner, "COLLISION",
                $"shot={parent.hierarchyNumber} count={previous + 1}");
        }

        private void StepMirrors(BoplFixedMath.Fix step)
        {
            // The loop runs backwards so RemoveAt does not skip the next mirror. A mirror whose
            // Step returns false is disposed before it is removed.
            for (var index = mirrors.Count - 1; index >= 0; index--)
            {
                var mirror = mirrors[index];
                if (mirror.Step(step)) continue;
                mirror.Dispose(); mirrors.RemoveAt(index);
            }
            // Dead shots are gathered first and removed afterwards, because removing from a
            // Dictionary during its own foreach throws. The buffer is cleared so it can be reused
            // on the next step.
            foreach (var pair in mirrorReflections)
                if (pair.Value.Item1 == null || pair.Value.Item1.IsDestroyed) expiredReflections.Add(pair.Key);
            foreach (var key in expiredReflections) mirrorReflections.Remove(key);
            expiredReflections.Clear();
        }

        internal static void TrackBall(PinballActor ball) => current?.balls.Add(ball);
        internal static void UntrackBall(PinballActor ball) => current?.balls.Remove(ball);
        internal static bool HasGyroscope(IPhysicsCollider target)
        {
            var session = current;
            if (session is null) return false;
            // Matches by reference, so the same target object must have been passed in when the
            // gyroscope effect was created.
            return session.effects.Any(effect => effect != null &&
                effect.Kind == CombatKind.Gyroscope && ReferenceEquals(effect.Target, target));
        }

        internal static void ConfirmBrake(PlayerBody body, Vec2 previous, int player)
            => current?.brakeConfirmations.Add((body, previous, player));

        /// <summary>
        /// Counts what it clears: the target player's statuses (unless the hit is an abilityless
        /// clone), active Ballast, Slip and Gyroscope effects bound to the hit body, platform or
        /// collider, and siphons touching the collider. An event is logged only when the count is
        /// above zero.
        /// </summary>
        internal static int Erase(int owner, PhysicsParent hit)
        {
            if (!CanCast || current is null || hit.fixTrans == null || hit.fixTrans.IsDestroyed) return 0;
            var body = hit.fixTrans.GetComponentInParent<PlayerBody>();
            var platform = hit.fixTrans.GetComponentInParent<StickyRoundedRectangle>();
            var collider = hit.monobehaviourCollider;
            var slime = hit.fixTrans.GetComponentInParent<SlimeController>();
            var removed = slime != null && !slime.IsDestroyed &&
                !slime.isAbilitylessClone ? EraseStatuses(current.statuses, slime.playerNumber) : 0;
            var effects = current.effects;
            for (var index = effects.Count - 1; index >= 0; index--)
            {
                var effect = effects[index];
                if (effect == null || !effect.Active) continue;
                var matches = effect.Kind == CombatKind.Ballast && body != null &&
                        ReferenceEquals(effect.Body, body) ||
                    effect.Kind == CombatKind.Slip && platform != null &&
                        ReferenceEquals(effect.SlipperyPlatform, platform) ||
                    effect.Kind == CombatKind.Gyroscope && collider is not null &&
                        ReferenceEquals(effect.Target, collider);
                if (!matches) continue;
                // Ending the effect with false is reported as a release or interruption, and the
                // effect stays in the list here.
                effect.End(false, "released_or_interrupted"); removed++;
            }
            if (collider is not null)
                for (var index = current.siphons.Count - 1; index >= 0; index--)
                {
                    var siphon = current.siphons[index];
                    if (!siphon.Touches(collider)) continue;
                    siphon.Dispose(); current.siphons.RemoveAt(index); removed++;
                }
            if (removed > 0) AbilityEvent(CombatKind.Eraser, owner, "EFFECT_APPLIED",
                $"target={hit.hierarchyNumber} effects={removed}");
            return removed;
        }

        internal static bool ApplyStatus(CombatKind kind, int sourceId, SlimeController target,
            CombatBalance balance, Sprite art, AudioClip ending, bool reportRejection)
        {
            var session = current;
            var players = PlayerHandler.Get();
            var source = players?.GetPlayer(sourceId);
            var victim = players?.GetPlayer(target.playerNumber);
            // Rejections are logged only when reportRejection is set, and the method always
            // returns false.
            bool Reject(string reason)
            {
                if (reportRejection) AbilityEvent(kind, sourceId, "REJECTED", reason);
                return false;
            }
            // The checks run in a fixed order: an inactive round or target, then self-targeting,
            // then a teammate (outside FFA), then a duplicate status of the same kind, then an
            // invulnerable target.
            if (!CanCast || session is null || source is null || victim?.IsAlive != true || target.IsDestroyed)
                return Reject("target_or_round_inactive");
            if (sourceId == victim.Id) return Reject("self");
            if (Settings.Get().GameMode != GameModeSelection.FFA && source.Team == victim.Team)
                return Reject("same_team");
            if (session.statuses.Any(status => status.PlayerId == victim.Id && status.Kind == kind))
                return Reject("effect_already_present");
            var collision = target.GetPlayerCollision();
            if (collision == null || collision.IsInvulnerable) return Reject("target_invulnerable");
            int slot = -1;
            // Seal needs a slot. The first playable slot is the default, but the first slot whose
            // cooldown value exceeds its ability's cooldown wins. For example, with slot 0 empty,
            // slot 1 at 0.5 of 2 and slot 2 at 3 of 2, slot 2 is chosen. Every other kind uses -1.
            if (kind == CombatKind.Seal)
            {
                var slots = Slots(target);
                var cooldowns = Cooldowns(target);
                if (slots is null || cooldowns is null) return Reject("no_ability_slots");
                for (var index = 0; index < slots.Count && index < cooldowns.Length; index++)
                {
                    var ability = slots[index];
                    if (ability == null || ability.IsDestroyed || ability.TryGetComponent<NullAbility>(out _)) continue;
                    if (slot < 0) slot = index;
                    if (cooldowns[index] > ability.GetCooldown()) { slot = index; break; }
                }
                if (slot < 0) return Reject("no_playable_slot");
            }
            AbilityEvent(kind, sourceId, "TARGET_FOUND", $"target={victim.Id}");
            session.statuses.Add(new PlayerStatus(kind, sourceId, target, slot, balance, art, ending));
            AbilityEvent(kind, sourceId, "EFFECT_APPLIED", $"target={victim.Id} slot={slot}");
            return true;
        }

        /// <summary>
        /// Walks backwards so RemoveAt keeps unvisited indices valid, and disposes each status
        /// before dropping it.
        /// </summary>
        private static int EraseStatuses(List<PlayerStatus> active, int playerId)
        {
            var removed = 0;
            for (var index = active.Count - 1; index >= 0; index--)
            {
                var status = active[index];
                if (status.PlayerId != playerId) continue;
                status.Dispose();
                active.RemoveAt(index);
                removed++;
            }
            return removed;
        }

        /// <summary>
        /// Contact with a decoy never counts, and contact with a nonlethal pinball queues the
        /// player as a status target instead. Both set the result to false and skip the game's
        /// check, while any other contact runs the original.
        /// </summary>
        private static bool FilterNonlethalContact(PlayerCollision __instance,
            CollisionInformation __0, ref bool __result)
        {
            var transform = __0.colliderPP.fixTrans;
            if (!CanCast || transform == null) return true;
            if (!transform.TryGetComponent<DecoyActor>(out _))
            {
                if (!transform.TryGetComponent<PinballActor>(out var ball) || !ball.Nonlethal) return true;
                var target = __instance.GetComponentInParent<SlimeController>();
                if (target != null)
                    ball.QueueStatusTarget(target);
            }
            __result = false;
            return false;
        }

        private static void ScaleEntangledInput(PlayerPhysics __instance, ref Vec2 __0)
        {
            if (!CanCast || current is null || current.statuses.Count == 0 ||
                !__instance.TryGetComponent<SlimeController>(out var slime)) return;
            // Only the first Bolas status for the player scales the input, so several Bolas
            // statuses do not stack.
            foreach (var status in current.statuses)
                if (status.Kind == CombatKind.Bolas && status.PlayerId == slime.playerNumber)
                {
                    __0 = __0 * status.Strength;
                    return;
                }
        }

        /// <summary>
        /// Postfix that can only turn an allowed use into a refusal, and only for the slot named by
        /// a Seal status on this player.
        /// </summary>
        private static void FilterSealedSlot(SlimeController __instance, int __0, ref bool __result)
        {
            if (!CanCast || !__result || current is null || current.statuses.Count == 0) return;
            foreach (var status in current.statuses)
                if (status.Kind == CombatKind.Seal && status.PlayerId == __instance.playerNumber &&
                    status.Slot == __0) { __result = false; return; }
        }

        /// <summary>
        /// For a body under an active Compass effect, this replaces the game's gravity with
        /// acceleration along the compass direction. Other bodies run the original gravity.
        /// </summary>
        private static bool ApplyCompassGravity(PlayerPhysics __instance)
        {
            if (!CanCast || current is null || current.effects.Count == 0) return true;
            var body = __instance.GetPlayerBody();
            if (body == null) return true;
            foreach (var effect in current.effects)
                if (effect != null && effect.Kind == CombatKind.Compass && effect.Active &&
                    ReferenceEquals(effect.Body, body))
                {
                    var direction = effect.CompassDirection;
                    var scale = __instance.gravity_modifier *
                        (Constants.isSpaceLevel ? BoplFixedMath.Fix.FromRaw(0x80000000) : BoplFixedMath.Fix.One);
                    var scaledAcceleration = LocalMatchRules.Gravity(__instance.gravity_accel) * scale;
                    var velocity = body.selfImposedVelocity + direction * scaledAcceleration;
                    var alongFall = Vec2.Dot(velocity, direction);
                    // Drag proportional to speed along the direction caps the fall speed. For a
                    // unit direction with acceleration 1 and a maximum of 10, a speed of 9 becomes
                    // 10 and then loses 10*1/10, so it settles at 9 per step. A maximum of zero or
                    // less skips the drag.
                    if (__instance.gravity_maxFallSpeed > BoplFixedMath.Fix.Zero)
                        velocity -= direction * (alongFall * (scaledAcceleration / __instance.gravity_maxFallSpeed));
                    body.selfImposedVelocity = velocity;
                    return false;
                }
            return true;
        }

        /// <summary>
        /// Each slime can carry one debt. The caster's own slot, slots that cannot be borrowed and
        /// negative cooldown values are skipped. The slot with the largest gap between its
        /// ability's cooldown and its current value is chosen, and the gap must be above zero. For
        /// example, gaps of 3 and 1 pick the slot with 3.
        /// </summary>
        internal static bool BorrowCooldown(SlimeController slime, int self, Sprite icon)
        {
            var session = current;
            if (!CanCast || session is null || session.debts.Any(debt => debt.Owner == slime)) return false;
            var slots = Slots(slime);
            var cooldowns = Cooldowns(slime);
            if (slots is null || cooldowns is null) return false;
            var target = -1;
            var remaining = BoplFixedMath.Fix.Zero;
            for (var index = 0; index < slots.Count && index < cooldowns.Length; index++)
            {
                if (index == self || !Borrowable(slots[index]) || cooldowns[index] < BoplFixedMath.Fix.Zero) continue;
                var candidate = slots[index].GetCooldown() - cooldowns[index];
                if (candidate > remaining) { remaining = candidate; target = index; }
            }
            if (target < 0) return false;
            var source = slots[target];
            session.debts.Add(new CooldownDebt(slime, source, target, remaining, icon));
            // The chosen slot is set one raw step past its ability's cooldown, and the debt
            // records the gap that was borrowed.
            cooldowns[target] = source.GetCooldown() + BoplFixedMath.Fix.FromRaw(1);
            AbilityEvent(CombatKind.TimeDebt, slime.playerNumber, "EFFECT_APPLIED",
                $"slot={target} duration={remaining.m_rawValue}");
            return true;
        }
    }
