/*
 * Turns per-ability balance settings from the BepInEx config into ability definitions, prefabs and
 * procedural sounds for a set of combat abilities, and adds runtime helpers for a cooldown-debt
 * marker and a decoy body. CombatCatalog binds one config section per CombatKind and keeps
 * factories that read the live entries. Freeze copies them into a snapshot, so Get and Create use
 * fixed numbers, while PreviewBalance and NetworkBalanceHash read the live config on each call.
 * CooldownDebt and DecoyActor each feed their state into the simulation checksum through Sample.
 * The decoy retires when hit, when its lifetime runs out, when it leaves the scene, or when its
 * owner dies.
 */
using BepInEx.Configuration;
using BoplFixedMath;
using BoplReborn.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace BoplReborn.Abilities
{
    internal sealed class CombatCatalog
    {
        /// <summary>
        /// Each factory builds a balance from the current config values whenever it is invoked. The
        /// frozen snapshot stays empty until Freeze runs, so Get throws KeyNotFoundException before
        /// that.
        /// </summary>
        private readonly Dictionary<CombatKind, Func<CombatBalance>> settings = new();
        private readonly Dictionary<CombatKind, CombatBalance> frozen = new();

        /// <summary>
        /// Enum.GetValues returns values sorted by their numeric value, so every loop and the
        /// network hash see the kinds in a stable order.
        /// </summary>
        internal static IEnumerable<CombatKind> Kinds => Enum.GetValues(typeof(CombatKind)).Cast<CombatKind>();

        internal CombatCatalog(ConfigFile config)
        {
            foreach (CombatKind kind in Kinds)
            {
                var defaults = CombatBalance.Default(kind);
                // Every kind gets its own section, for example "Development.Combat.Hammer".
                string section = "Development.Combat." + kind;
                ConfigEntry<int> cooldown = Bind("CooldownMs", defaults.Cooldown, 100, 60000);
                // Optional entries are bound only when the default is nonzero. Otherwise no key
                // appears in the config and the built balance always carries 0 for that field.
                ConfigEntry<int>? duration = defaults.Duration != 0 ? Bind("DurationMs", defaults.Duration, 40, 30000) : null;
                // The lower bound is 1000 for Ballast and 0 for every other kind. The upper bound
                // depends on the kind: 1000 for the listed kinds, 750 for Siphon and 40000
                // otherwise. After Fixed, a Siphon value of 750 becomes 0.75.
                ConfigEntry<int>? strength = defaults.Strength != 0
                    ? Bind(
                        "StrengthMilli",
                        defaults.Strength,
                        kind == CombatKind.Ballast ? 1000 : 0,
                        kind switch
                        {
                            CombatKind.Rebound or CombatKind.MomentumLink => 1000,
                            CombatKind.Slip or CombatKind.Kite or CombatKind.Hourglass or CombatKind.Bolas => 1000,
                            CombatKind.Siphon => 750,
                            _ => 40000
                        })
                    : null;
                // Pinball's limit cannot go below 1000, which is 1.0 after conversion.
                ConfigEntry<int>? limit = defaults.Limit != 0
                    ? Bind("LimitMilli", defaults.Limit, kind == CombatKind.Pinball ? 1000 : 0, 40000)
                    : null;
                // The contact count is stored under the key "Ricochets" as a plain count from 1 to
                // 30.
                ConfigEntry<int>? contacts = defaults.Contacts != 0
                    ? Bind("Ricochets", defaults.Contacts, 1, 30)
                    : null;
                // The lambda captures the entry objects rather than their values. The locals are
                // declared inside the loop body, so each kind's factory keeps its own entries and
                // reads whatever the config currently holds.
                settings.Add(kind, () => new CombatBalance(cooldown.Value, duration?.Value ?? 0, strength?.Value ?? 0, limit?.Value ?? 0, contacts?.Value ?? 0));

                // This local function uses the section of the current iteration.
                // AcceptableValueRange limits the stored value to lo..hi.
                ConfigEntry<int> Bind(string key, int value, int lo, int hi)
                    => config.Bind(section, key, value, new ConfigDescription("Frozen when the local ability catalog is prepared. Unit: milliseconds, thousandths, or count.", new AcceptableValueRange<int>(lo, hi)));
            }
        }

        /// <summary>
        /// Rebuilds the snapshot from scratch, so calling it again picks up config edits. Between
        /// calls, Get returns the same values even if the config changes.
        /// </summary>
        internal void Freeze()
        {
            frozen.Clear();
            foreach (CombatKind kind in Kinds) frozen.Add(kind, settings[kind]());
        }

        /// <summary>
        /// Converts thousandths into Fix by exact fixed-point division. For example, 2500 becomes
        /// 2.5 and 150 becomes 0.15.
        /// </summary>
        internal static Fix Fixed(int milli) => (Fix)milli / (Fix)1000;
        internal CombatBalance Get(CombatKind kind) => frozen[kind];

        /// <summary>
        /// Hashes the live settings, not the frozen snapshot, so the result reflects the config at
        /// call time. The label string is mixed in with each kind's own balance hash, taken in
        /// Kinds order.
        /// </summary>
        internal string NetworkBalanceHash() => CanonicalData.Hash(
            "boplreborn.d10.balance.v2",
            Kinds.Select(kind => settings[kind]().Hash(kind)));

        /// <summary>
        /// Picks English and Russian display text for the kind, and throws for any kind the switch
        /// does not list. With preview set, it reads the live config and needs no Freeze; otherwise
        /// it reads the frozen snapshot.
        /// </summary>
        internal AbilityDefinition Definition(CombatKind kind, bool preview = false)
        {
            var (name, localName, englishSummary, localSummary) = kind switch
            {
                CombatKind.Brake => ("Brake", "Тормоз", "Stop your current movement instantly.", "Мгновенно останавливает текущее движение."),
                CombatKind.Ballast => ("Ballast", "Балласт", "Temporarily become harder to push.", "Временно повышает сопротивление толчкам."),
                CombatKind.Hammer => ("Hammer", "Молот", "Wind up a short knockback strike.", "Замахивается и отбрасывает цели вблизи."),
                CombatKind.Pinball => ("Pinball", "Пинбол", "Shoot a dangerous bouncing ball.", "Выпускает опасный рикошетящий шар."),
                CombatKind.Rebound => ("Rebound", "Отдача", "Store part of incoming pushes, then redirect them.", "Копит часть внешних толчков и перенаправляет их."),
                CombatKind.Gyroscope => ("Gyroscope", "Гироскоп", "Stabilize a dynamic object's rotation.", "Стабилизирует вращение динамического объекта."),
                CombatKind.Orbit => ("Orbit", "Орбита", "Guide up to three small bodies around you, then release them.", "Направляет до трёх небольших тел по орбите. Повторное нажатие освобождает их."),
                CombatKind.Spring => ("Spring", "Пружина", "Select two dynamic bodies to connect them with a spring.", "Выбери два динамических тела, чтобы соединить их пружиной."),
                CombatKind.MomentumLink => ("Momentum Link", "Связь импульса", "Connect two bodies and share direct impulses.", "Связывает два тела и передаёт часть прямого импульса."),
                CombatKind.Slip => ("Slip", "Скольжение", "Apply a temporary slippery coating to a platform.", "Покрывает выбранную платформу скользким слоем."),
                CombatKind.Kite => ("Kite", "Воздушный змей", "Glide with reduced gravity and air steering.", "Планирует с ослабленной гравитацией и воздушным управлением."),
                CombatKind.Porcupine => ("Porcupine", "Дикобраз", "Grow dangerous contact spikes for a short time.", "Ненадолго покрывается опасными контактными шипами."),
                CombatKind.Hinge => ("Hinge", "Шарнир", "Pin a moving platform to a second body, allowing it to swing.", "Соединяет движущуюся платформу с другим телом, оставляя вращение."),
                CombatKind.Boomerang => ("Boomerang", "Бумеранг", "Throw a physical blade that steers back to its owner.", "Бросает снаряд, который возвращается к владельцу."),
                CombatKind.TimeAnchor => ("Time Anchor", "Якорь времени", "Set an anchor. Press again to return if the spot is clear.", "Ставит якорь. Повторное нажатие возвращает в свободную точку."),
                CombatKind.Eraser => ("Eraser", "Ластик", "Remove supported temporary effects from a target.", "Снимает поддерживаемые временные эффекты с выбранной цели."),
                CombatKind.Compass => ("Compass", "Компас", "Redirect your gravity along the aim direction.", "Перенаправляет собственную гравитацию по прицелу."),
                CombatKind.TimeDebt => ("Time Debt", "Временной долг", "Ready another slot now and add its remaining time to its next cooldown.", "Готовит другой слот сейчас и переносит остаток его КД на следующее применение."),
                CombatKind.Siphon => ("Siphon", "Сифон", "Transfer part of the first body's mass to a second body.", "Переносит часть массы первого тела во второе."),
                CombatKind.Hourglass => ("Hourglass", "Песочные часы", "Create a field that delays expiration of supported objects.", "Замедляет истечение срока жизни поддерживаемых объектов внутри области."),
                CombatKind.Bolas => ("Bolas", "Болас", "Entangle a hit player and limit movement for a short time.", "Спутывает противника и ненадолго ограничивает перемещение."),
                CombatKind.Ink => ("Ink", "Чернила", "Mark a hit player even while invisible.", "Помечает поражённого игрока даже в невидимости."),
                CombatKind.Mirror => ("Mirror", "Зеркало", "Place a surface that reflects physical projectiles.", "Ставит поверхность, отражающую физические снаряды."),
                CombatKind.Conveyor => ("Conveyor", "Конвейер", "Drive players and props along a strip of platform.", "Переносит игроков и физические предметы вдоль участка платформы."),
                CombatKind.Sawblade => ("Sawblade", "Пильный диск", "Throw a spinning blade that cuts ropes and springs.", "Бросает вращающийся диск, который перерезает верёвки и пружины."),
                CombatKind.Decoy => ("Decoy", "Приманка", "Send a physical dummy with your appearance and no abilities.", "Отправляет физическую копию с вашей внешностью без способностей."),
                CombatKind.Seal => ("Seal", "Печать", "Block one ability slot on the hit player, preferring a ready slot.", "Ненадолго блокирует один слот поражённого игрока. Сначала выбирает готовую способность."),
                _ => throw new ArgumentOutOfRangeException(nameof(kind))
            };
            var balance = preview ? PreviewBalance(kind) : Get(kind);
            // The cooldown is passed as the raw Fix value of the millisecond setting divided by
            // 1000. Kinds that use a recast become TapTwice. The final flag is true for the listed
            // projectile-style kinds and for status shots.
            return new AbilityDefinition(
                CombatBalance.Id(kind),
                1,
                CombatBalance.UsesRecast(kind) ? ActivationMode.TapTwice : ActivationMode.InstantCooldown,
                Fixed(balance.Cooldown).m_rawValue,
                balance.Hash(kind),
                name,
                localName,
                englishSummary,
                localSummary,
                CombatBalance.Id(kind),
                null,
                null,
                kind is CombatKind.Pinball or CombatKind.Hammer or CombatKind.Porcupine or CombatKind.Boomerang or CombatKind.Sawblade || CombatBalance.IsStatusShot(kind));
        }
        /// <summary>
        /// Builds a fresh balance from the current config on every call.
        /// </summary>
        internal CombatBalance PreviewBalance(CombatKind kind) => settings[kind]();

        /// <summary>
        /// Returns a disabled template prefab and its icon after registering the HUD art. Because
        /// it calls Get, Freeze must have run first.
        /// </summary>
        internal (GameObject Prefab, Sprite Icon) Create(CombatKind kind,
            AbilityDevelopmentRound round,
            GameObject nativeDash,
            Sprite targetMarker)
        {
            string name = CombatBalance.Id(kind);
            var art = CombatArt.Create(kind, round.Objects);
            // Kite and Porcupine are built as native slime forms instead of CombatAbility objects.
            // Sounds index 2 is read here, so art.Sounds needs at least three entries.
            if (kind is CombatKind.Kite or CombatKind.Porcupine)
            {
                GameObject nativeForm = NativeSlimeForm.Create(kind, nativeDash, art.World,
                    art.Sounds[0], art.Sounds[2], Fixed(Get(kind).Cooldown), round.Objects);
                AbilitySession.RegisterHud(art.Icon, art.HudIcon);
                return (nativeForm, art.Icon);
            }
            var go = new GameObject(name);
            // Deactivating before adding components keeps Unity from running their Awake on the
            // template itself.
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            // The template survives scene loads, so its destruction is tied to the round's object
            // scope instead.
            round.Objects.Own(() => UnityEngine.Object.Destroy(go));
            go.AddComponent<FixTransform>();
            var instant = go.AddComponent<InstantAbility>();
            instant.SetCoolDown(Fixed(Get(kind).Cooldown));
            instant.funcOnEnter = new UnityEvent();
            var runtime = go.AddComponent<CombatAbility>();
            runtime.Configure(kind, art.World, art.Impact, art.Swing, targetMarker, art.Sounds);
            AbilitySession.RegisterHud(art.Icon, art.HudIcon);
            // Projectile kinds and status shots get a PinballActor template, while Decoy gets a
            // DecoyActor template. Both are built in the same round scope.
            if (kind is CombatKind.Pinball or CombatKind.Boomerang or CombatKind.Sawblade || CombatBalance.IsStatusShot(kind))
                runtime.Projectile = PinballActor.Template(art.World, art.Sounds[1], round.Objects,
                    kind, art.Mark, art.Impact, art.Sounds[2]);
            if (kind == CombatKind.Decoy)
                runtime.Projectile = DecoyActor.Template(art.World, art.Sounds[1], round.Objects);
            return (go, art.Icon);
        }
    }

    internal static class CombatSound
    {
        /// <summary>
        /// Base pitches in hertz, indexed by the kind's integer value. A kind whose value falls
        /// outside these 27 entries throws IndexOutOfRangeException.
        /// </summary>
        private static readonly double[] Pitch = { 270, 125, 180, 490, 330, 660, 410, 210, 298, 445, 465, 235, 275, 370, 385, 530, 410, 320, 246, 592, 298, 386, 340, 730, 195, 265, 550 };

        /// <summary>
        /// Phase 1 is the cast sound, phase 2 the hit sound, and any other phase a neutral sound.
        /// The rate is samples per second, so a hit at 44100 gives (int)(44100 × 0.15) = 6615
        /// samples.
        /// </summary>
        internal static float[] Create(CombatKind kind, int phase, int rate)
        {
            bool cast = phase == 1, hit = phase == 2;
            bool low = kind is CombatKind.Ballast or CombatKind.Hammer or CombatKind.Hinge;
            bool glide = kind is CombatKind.Kite or CombatKind.Brake or CombatKind.Boomerang;
            bool bright = kind is CombatKind.Gyroscope or CombatKind.Mirror or CombatKind.Sawblade or CombatKind.Conveyor or CombatKind.Spring;
            double duration = low && cast ? .19 : hit ? .15 : .12;
            float[] data = new float[(int)(rate * duration)];
            // Cast raises the pitch and hit lowers it, so a base of 270 becomes 334.8 on cast and
            // 218.7 on hit.
            double frequency = Pitch[(int)kind] * (cast ? 1.24 : hit ? .81 : 1);
            // The sweep scales the phase by (1 + sweep × progress), so negative values bend the
            // pitch downward over the clip and positive values bend it upward.
            double sweep = glide || hit ? -.4 : low ? -.23 : .24;
            // The noise generator is seeded from the kind and phase, so each call returns an
            // identical clip.
            uint noise = 0x4D217B8DU + (uint)kind * 109U + (uint)phase;
            double previous = 0;
            for (int index = 0; index < data.Length; index++)
            {
                double time = (double)index / rate;
                double progress = (double)index / (data.Length - 1);
                double release = 1 - progress;
                // Rises linearly to full level over about 1/330 of a second, then decays
                // quadratically and reaches zero at the last sample.
                double envelope = Math.Min(1, time * 330) * release * release;
                double angle = 2 * Math.PI * frequency * time * (1 + sweep * progress);
                noise = unchecked(noise * 1664525U + 1013904223U);
                // Takes the top 16 bits of the linear congruential state and maps them to about
                // -1..1, so 0 gives -1 and 65535 gives roughly 1.
                double random = (noise >> 16) / 32767.5 - 1;
                // Subtracting the previous sample keeps only the change between samples, which
                // thins out the low end of the noise.
                double filtered = random - previous; previous = random;
                double tone = Math.Sin(angle);
                double body = Math.Sin(angle * (bright ? 2.73 : low ? .51 : 2.01)) * (bright ? .4 : .23);
                // The noise burst fades faster on non-cast phases, using 91 instead of 44 per
                // second in the exponent.
                double air = filtered * Math.Exp(-time * (cast ? 44 : 91)) * (glide ? .38 : cast ? .27 : .13);
                if (glide) tone *= .65;
                // The layers are summed and scaled by 0.2 to leave headroom below full scale.
                data[index] = (float)((tone + body + air) * envelope * .2);
            }
            return data;
        }
    }

    /// <summary>
    /// Records a deferred cooldown for one owner slot. The Entered and Due flags are set by other
    /// code and are read by Progress and Sample.
    /// </summary>
    internal sealed class CooldownDebt : IDisposable
    {
        private readonly CombatIndicator? indicator;
        private readonly SpriteRenderer? slotMarker;
        internal SlimeController Owner { get; }
        internal AbilityMonoBehaviour Ability { get; }
        internal int Slot { get; }
        internal Fix Amount { get; }
        internal bool Entered { get; set; }
        internal bool Due { get; set; }

        internal CooldownDebt(SlimeController owner, AbilityMonoBehaviour ability, int slot, Fix amount, Sprite icon)
        {
            Owner = owner;
            Ability = ability;
            Slot = slot;
            Amount = amount;
            // With no icon, no visual is created and Dispose does nothing.
            if (icon == null) return;
            // Attach to the slot disc the native HUD shows for this player and slot.
            var source = owner.AbilityReadyIndicators;
            // The marker is attached only when the owner has a ready indicator for this slot
            // index. Otherwise it falls back to a floating indicator over the player.
            if (source != null && slot < source.Length && source[slot] != null)
            {
                SpriteRenderer? disc = source[slot].GetSpriteRen();
                if (disc != null)
                {
                    var visual = new GameObject("Reborn cooldown debt marker");
                    visual.transform.SetParent(disc.transform, false);
                    // Sits 0.8 local units above the disc at 55% scale and is sorted one step
                    // above the disc so it draws on top.
                    visual.transform.localPosition = Vector3.up * .8f;
                    visual.transform.localScale = Vector3.one * .55f;
                    slotMarker = visual.AddComponent<SpriteRenderer>();
                    slotMarker.sprite = icon;
                    slotMarker.sortingLayerID = disc.sortingLayerID;
                    slotMarker.sortingOrder = disc.sortingOrder + 1;
                    return;
                }
            }
            if (owner.TryGetComponent(out FixTransform target))
                indicator = CombatIndicator.Create(icon, target, 1.25f, 0);
        }
        /// <summary>
        /// The debt counts as full until Due is set. After that, the remaining amount is the
        /// negated timer clamped to 0..Amount. For example, with Amount 2 and timer -0.5, value is
        /// 0.25 and alpha is 0.35 + 0.1625 = 0.5125. A zero or negative Amount returns early,
        /// before the division.
        /// </summary>
        internal void Progress(Fix timer)
        {
            if (Amount <= Fix.Zero) return;
            Fix remaining = Due ? CombatAbility.Clamp(-timer, Fix.Zero, Amount) : Amount;
            float value = (float)(remaining / Amount);
            if (indicator != null) indicator.SetCharge(value);
            if (slotMarker != null) slotMarker.color = new Color(1, 1, 1, .35f + .65f * value);
        }
        /// <summary>
        /// The field order here is part of the checksum, so reordering these calls changes every
        /// checksum.
        /// </summary>
        internal void Sample(ref SimulationChecksum sum)
        {
            sum.Add(Owner.HierarchyNumber);
            sum.Add(Slot);
            sum.Add(Amount.m_rawValue);
            sum.Add(Entered ? 1 : 0);
            sum.Add(Due ? 1 : 0);
        }
        public void Dispose()
        {
            if (indicator != null) UnityEngine.Object.Destroy(indicator.gameObject);
            if (slotMarker != null) UnityEngine.Object.Destroy(slotMarker.gameObject);
        }
    }

    public sealed class DecoyActor : MonoUpdatable, ICollisionCallback
    {
        /// <summary>
        /// Set only on the template in Template. As serialized fields, they are copied into every
        /// instance that Unity clones from it.
        /// </summary>
        [SerializeField] private Sprite burst = null!;
        [SerializeField] private AudioClip pop = null!;
        private DPhysicsCircle circle = null!;
        private int owner;
        /// <summary>
        /// Lifetime left, reduced each simulation step. Training targets ignore it.
        /// </summary>
        private Fix remaining;
        private bool struck;
        private bool listening;
        /// <summary>
        /// Once set, Retire and Detach do nothing, so cleanup runs at most once.
        /// </summary>
        private bool retired;
        /// <summary>
        /// Set after the first step with an initialized circle. It gates the BODY_CREATED and
        /// CLEANUP events so they come in pairs.
        /// </summary>
        private bool registered;

        /// <summary>
        /// Builds an inactive template whose destruction belongs to the given scope. Awake and
        /// physics therefore run only on spawned instances.
        /// </summary>
        internal static GameObject Template(Sprite effect, AudioClip sound, AbilityScope scope)
        {
            var go = new GameObject("reborn.decoy.body");
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            scope.Own(() => UnityEngine.Object.Destroy(go));
            go.AddComponent<FixTransform>();
            go.AddComponent<BoplBody>();
            go.AddComponent<DPhysicsCircle>();
            var visual = new GameObject("Reborn decoy sprite");
            visual.transform.SetParent(go.transform, false);
            visual.AddComponent<SpriteRenderer>();
            var actor = go.AddComponent<DecoyActor>();
            actor.burst = effect;
            actor.pop = sound;
            return go;
        }

        internal int Owner { get => owner; }
        internal bool IsTrainingTarget { get; private set; }

        /// <summary>
        /// Refuses a missing sprite, a non-positive radius, a zero heading, or a session that
        /// refuses the spawn. The body starts two radii plus 0.15 ahead, so a radius of 0.5 places
        /// it 1.15 units out.
        /// </summary>
        internal static bool Launch(GameObject prefab, PlayerInfo info, Vec2 heading, Fix lifetime, Fix speed)
        {
            if (info.EntrySprite == null || info.radius <= Fix.Zero || heading == Vec2.zero ||
                !AbilitySession.CanSpawnDecoy(info.playerId)) return false;
            Vec2 origin = info.position + heading * (info.radius * (Fix)2 + CombatCatalog.Fixed(150));
            return Spawn(prefab, origin, info.EntrySprite, info.playerMaterial, info.radius,
                info.playerId, heading, lifetime, speed, trainingTarget: false);
        }

        /// <summary>
        /// Places a stationary target three radii to the aimed side, lifted by one radius. If that
        /// point is out of bounds it tries the mirrored side, and it skips spawning when both are
        /// out. Zero speed and lifetime are harmless here because training targets never count
        /// down.
        /// </summary>
        internal static void PlaceTrainingTarget(GameObject prefab, Player player, SlimeController slime)
        {
            Sprite? sprite = slime.GetPlayerSprite()?.sprite;
            Fix radius = slime.playerPhysics.radius;
            if (sprite == null || radius <= Fix.Zero) return;
            Vec2 side = player.AimVector().x < Fix.Zero ? -Vec2.right : Vec2.right;
            Vec2 anchor = player.Position + Vec2.up * radius;
            Vec2 origin = anchor + side * (radius * (Fix)3);
            if (!SceneBounds.IsInSceneBounds(origin)) origin = anchor - side * (radius * (Fix)3);
            if (!SceneBounds.IsInSceneBounds(origin)) return;
            Spawn(prefab, origin, sprite, slime.GetPlayerMaterial(), radius,
                player.Id, side, Fix.Zero, Fix.Zero, trainingTarget: true);
        }

        private static bool Spawn(GameObject prefab, Vec2 origin, Sprite sprite, Material? material,
            Fix radius, int player, Vec2 heading, Fix lifetime, Fix speed, bool trainingTarget)
        {
            // If any setup step throws, the half-built instance is destroyed and the exception is
            // rethrown.
            GameObject instance = FixTransform.InstantiateFixed(prefab, origin, Fix.Zero);
            try
            {
                instance.layer = DetPhysics.orbLayer;
                DecoyActor actor = instance.GetComponent<DecoyActor>();
                actor.owner = player;
                actor.IsTrainingTarget = trainingTarget;
                actor.remaining = lifetime;
                SpriteRenderer visual = instance.GetComponentInChildren<SpriteRenderer>(true);
                visual.sprite = sprite;
                if (material != null)
                {
                    // When the cosmetics call returns the player's base material unchanged, the
                    // material passed in is used. Otherwise the personalized one is used.
                    Material? owner = PlayerHandler.Get()?.GetPlayer(player)?.Color ?? material;
                    Material personalized = BoplReborn.Cosmetics.CosmeticsModule.VisualMaterialFor(player, owner);
                    visual.sharedMaterial = ReferenceEquals(personalized, owner) ? material : personalized;
                }
                visual.flipX = heading.x < Fix.Zero;
                // Scales the sprite so its width equals the body diameter. For example, radius 0.5
                // on a sprite 2 units wide gives a scale of 0.5.
                float scale = (float)(radius * (Fix)2) / visual.sprite.bounds.size.x;
                visual.transform.localScale = new Vector3(scale, scale, 1);
                instance.GetComponent<DPhysicsCircle>().radius = radius;
                BoplBody body = instance.GetComponent<BoplBody>();
                body.StartVelocity = heading * speed;
                body.gravityScale = Fix.One;
                // Activating the instance runs Awake, which registers it with the updater.
                // Tracking follows only once setup has succeeded.
                instance.SetActive(true);
                AbilitySession.TrackDecoy(actor);
                return true;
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

        public override void Init()
        {
            // Registers the collision callback once, and only when the circle was found in Awake.
            if (listening || circle == null) return;
            circle.RegisterCollisionCallback(this);
            listening = true;
        }

        /// <summary>
        /// Only the first hit by a live projectile counts, and nonlethal pinballs are ignored.
        /// Retirement waits for the next UpdateSim so the effect and its reason are reported there.
        /// </summary>
        public void OnCollide(CollisionInformation hit)
        {
            if (retired || hit.colliderPP.fixTrans == null ||
                !hit.colliderPP.fixTrans.TryGetComponent(out Projectile projectile) ||
                projectile.IsDestroyed || struck ||
                (hit.colliderPP.fixTrans.TryGetComponent(out PinballActor pinball) && pinball.Nonlethal)) return;
            struck = true;
            AbilitySession.AbilityEvent(CombatKind.Decoy, owner, "COLLISION",
                $"shot={hit.colliderPP.hierarchyNumber}");
        }

        public override void UpdateSim(Fix step)
        {
            // Ends the decoy when casting is no longer allowed, or when a non-training decoy's
            // owner is missing or dead.
            if (retired || !AbilitySession.CanCast || (!IsTrainingTarget &&
                PlayerHandler.Get()?.GetPlayer(owner)?.IsAlive != true))
            {
                Retire();
                return;
            }
            // Physics has not set the circle's position yet, so no timing or bounds checks run
            // until it has.
            if (circle == null || !circle.initHasBeenCalled) return;
            if (!registered)
            {
                registered = true;
                AbilitySession.AbilityEvent(CombatKind.Decoy, owner, "BODY_CREATED", $"hierarchy={HierarchyNumber}");
            }
            if (!IsTrainingTarget)
            {
                // The lifetime drains by the owner's fixed delta time, scaled by any timer field
                // at the decoy's position.
                Fix delta = GameTime.FixedDeltaTime(owner, step) *
                    AbilitySession.ObjectTimerScale(circle.position);
                remaining -= delta;
            }
            // The decoy stays alive while it is unstruck, in scene bounds, and either a training
            // target or still holding lifetime.
            if (!struck && (IsTrainingTarget || remaining > Fix.Zero) && SceneBounds.IsInSceneBounds(circle.position))
                return;
            if (burst != null) CombatArt.Cue(burst, pop, circle.position, 1.4f);
            AbilitySession.AbilityEvent(CombatKind.Decoy, owner, "EFFECT_ENDED",
                struck ? "reason=hit" : !IsTrainingTarget && remaining <= Fix.Zero ? "reason=elapsed" : "reason=out_of_bounds");
            Retire();
        }

        internal void Sample(ref SimulationChecksum sum)
        {
            sum.Add(owner);
            sum.Add(HierarchyNumber);
            sum.Add(remaining.m_rawValue);
            sum.Add(struck ? 1 : 0);
            sum.Add(IsTrainingTarget ? 1 : 0);
        }

        /// <summary>
        /// Detach runs before destruction so the callback and tracking are removed while the circle
        /// still exists.
        /// </summary>
        internal void Retire()
        {
            if (retired) return;
            Detach();
            BoplAbilityPhysics.Destroy(gameObject);
        }

        private void Detach()
        {
            if (retired) return;
            retired = true;
            // Unregisters only when the callback was registered and the circle has not been
            // destroyed.
            if (circle != null && listening && !circle.IsDestroyed)
                circle.UnRegisterCollisionCallback(this);
            AbilitySession.UntrackDecoy(this);
            if (registered)
                AbilitySession.AbilityEvent(CombatKind.Decoy, owner, "CLEANUP", $"hierarchy={HierarchyNumber}");
        }

        /// <summary>
        /// Both destruction paths route through Detach, and its retired check makes repeated calls
        /// harmless.
        /// </summary>
        public override void OnDestroyUpdatable() => Detach();
        private void OnDestroy() => Detach();
    }
}
