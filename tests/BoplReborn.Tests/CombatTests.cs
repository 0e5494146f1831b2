/*
 * Checks the combat abilities at two levels. CombatRulesTests calls the pure rules directly:
 * config clamping and freezing, the balance hash, mirror and sawblade geometry, ricochet counting
 * and random candidate picks. The two classes in the "plugin" collection, which xUnit never runs
 * in parallel with each other, start the game through PluginRun. They click through character
 * select, set player buttons, aim and move, and advance the simulation frame by frame before
 * checking positions, ability slots and HUD sprites in a live local match.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BoplFixedMath;
using BoplReborn.Abilities;
using BoplReborn.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace BoplReborn.Tests;

public class CombatRulesTests
{
    /// <summary>
    /// Shorthand that turns a double into the fixed-point Fix type, so the expected values below
    /// read as plain decimals.
    /// </summary>
    static Fix F(double value) => (Fix)value;
    static Vec2 V(double x, double y) => new Vec2((Fix)x, (Fix)y);

    // A config file holding the text, read once and then kept in memory only.
    static ConfigFile Config(string text = "")
    {
        // A fresh Guid in the name keeps tests that run at the same time from sharing or deleting
        // one another's file.
        var path = Path.Combine(Path.GetTempPath(), "combat-" + Guid.NewGuid().ToString("N") + ".cfg");
        File.WriteAllText(path, text);
        // The finally block deletes the file even if the constructor throws. Because
        // SaveOnConfigSet is false, later Bind and Value writes never create the file again.
        try { return new ConfigFile(path, false) { SaveOnConfigSet = false }; }
        finally { File.Delete(path); }
    }

    [Fact]
    public void CatalogueBindsTheDefaultsWithinTheirBoundsAndFreezesThem()
    {
        // Each value here lies outside its key's bounds. The asserts below show each one being
        // clamped to the nearest bound.
        var config = Config("[Development.Combat.Brake]\nCooldownMs = 50\nDurationMs = 900\n" +
            "[Development.Combat.Ballast]\nStrengthMilli = 10\n[Development.Combat.Siphon]\nStrengthMilli = 900\n" +
            "[Development.Combat.Pinball]\nLimitMilli = 5\nRicochets = 0\n[Development.Combat.Hammer]\nDurationMs = 99999\n");
        var catalog = new CombatCatalog(config);
        // Every kind the text does not mention must bind exactly its default balance.
        foreach (var kind in CombatCatalog.Kinds.Except(new[] { CombatKind.Brake, CombatKind.Ballast, CombatKind.Siphon, CombatKind.Pinball, CombatKind.Hammer }))
            Assert.Equal(CombatBalance.Default(kind), catalog.PreviewBalance(kind));
        // Out-of-range values are pulled into the bounds; a zero default binds no key, so it stays 0.
        Assert.Equal(new CombatBalance(100, 0, 0, 0, 0), catalog.PreviewBalance(CombatKind.Brake));
        // Ballast's StrengthMilli of 10 is raised to 1000.
        Assert.Equal(1000, catalog.PreviewBalance(CombatKind.Ballast).Strength);
        // Siphon's StrengthMilli of 900 is capped at 750.
        Assert.Equal(750, catalog.PreviewBalance(CombatKind.Siphon).Strength);
        // Pinball's LimitMilli of 5 becomes 1000, and its Ricochets of 0 becomes a Contacts of 1.
        Assert.Equal((1000, 1), (catalog.PreviewBalance(CombatKind.Pinball).Limit, catalog.PreviewBalance(CombatKind.Pinball).Contacts));
        // Hammer's DurationMs of 99999 is capped at 30000.
        Assert.Equal(30000, catalog.PreviewBalance(CombatKind.Hammer).Duration);
        // There are 27 kinds, so a value of 27 is one past the last one.
        Assert.Throws<ArgumentOutOfRangeException>(() => CombatBalance.Default((CombatKind)27));
        // The constructor takes the fields as cooldown, duration, strength, limit and contacts. It
        // rejects a 99 cooldown, which is below the same 100 floor the catalogue clamps to.
        Assert.Throws<ArgumentOutOfRangeException>(() => new CombatBalance(99, 0, 0, 0, 0));
        // Get reads the snapshot Freeze took; only a new Freeze sees a changed setting.
        Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => catalog.Get(CombatKind.Decoy));
        catalog.Freeze();
        // Binding an existing section and key hands back the live entry, so this changes Decoy's
        // setting in memory.
        config.Bind<int>("Development.Combat.Decoy", "CooldownMs", 0).Value = 9000;
        // 6000 is Decoy's default cooldown, still held in the earlier snapshot.
        Assert.Equal(6000, catalog.Get(CombatKind.Decoy).Cooldown);
        // PreviewBalance reads the live entry every time, so it already sees 9000.
        Assert.Equal(9000, catalog.PreviewBalance(CombatKind.Decoy).Cooldown);
        catalog.Freeze();
        Assert.Equal(9000, catalog.Get(CombatKind.Decoy).Cooldown);
        var spring = catalog.Definition(CombatKind.Spring);
        Assert.Equal(("reborn.spring", ActivationMode.TapTwice), (spring.Id, spring.Activation));
        // After the second Freeze, the 9000 ms cooldown appears in the definition as the raw bits
        // of Fix 9, that is, seconds.
        Assert.Equal(((Fix)9).m_rawValue, catalog.Definition(CombatKind.Decoy).CooldownRaw);
        // Fixed turns thousandths into Fix: 1500 becomes 1 + 0.5.
        Assert.Equal(Fix.One + F(0.5), CombatCatalog.Fixed(1500));
    }

    [Fact]
    public void NetworkBalanceHashFollowsTheKindOrderAndTheLiveSettings()
    {
        var config = Config();
        var catalog = new CombatCatalog(config);
        var kinds = CombatCatalog.Kinds.ToArray();
        // The hash depends on this order, so the first two kinds and the last one are pinned here.
        Assert.Equal(new[] { CombatKind.Brake, CombatKind.Ballast }, kinds.Take(2));
        Assert.Equal(CombatKind.Decoy, kinds[26]);
        // One settings hash per kind, built from default balances in Kinds order. This is the list
        // the network hash should combine.
        var fields = kinds.Select(kind => CombatBalance.Default(kind).Hash(kind)).ToArray();
        var hash = catalog.NetworkBalanceHash();
        Assert.Equal(CanonicalData.Hash("boplreborn.d10.balance.v2", fields), hash);
        // Hashing the same fields in reverse gives a different value, so the combined hash depends
        // on order and not just on content.
        Assert.NotEqual(CanonicalData.Hash("boplreborn.d10.balance.v2", fields.Reverse()), hash);
        // A kind's hash covers its id and then its five fields as decimal text, in constructor
        // order.
        Assert.Equal(CanonicalData.Hash("boplreborn.combat.settings.v1", "reborn.momentum_link", "8000", "8000", "500", "12000", "0"),
            CombatBalance.Default(CombatKind.MomentumLink).Hash(CombatKind.MomentumLink));
        // No Freeze follows this change, so the hash must read the live settings and not the
        // frozen snapshot.
        config.Bind<int>("Development.Combat.Seal", "CooldownMs", 0).Value = 7001;
        Assert.NotEqual(hash, catalog.NetworkBalanceHash());
    }

    [Fact]
    public void MirrorTouchesApproachingShotsWithinItsLength()
    {
        // A horizontal surface at the origin, 1.85 long on each side.
        var mirror = new ProjectileMirror(1, Vec2.zero, V(0, 1), CombatBalance.Default(CombatKind.Mirror), null!, null!);
        // The shot's radius of 0.5 touches the surface at y 0.5, which is 1.5 into its 2-unit
        // move, so the ratio is 0.75. The contact point is straight below the shot's centre.
        Assert.True(mirror.TryImpact(V(0.5, 2), V(0, -2), F(0.5), out var ratio, out var contact));
        Assert.Equal(F(0.75), ratio);
        Assert.Equal(V(0.5, 0), contact);
        // Coming from y -2 upward, the shot also touches after 1.5 of its 2 units, so both faces
        // count.
        Assert.True(mirror.TryImpact(V(0, -2), V(0, 2), F(0.5), out _, out _)); // the back face
        // The centre is already 0.25 from the surface, within the 0.5 radius, so the impact
        // happens at the start of the move.
        Assert.True(mirror.TryImpact(V(0, 0.25), V(0, -1), F(0.5), out ratio, out _));
        Assert.Equal(Fix.Zero, ratio); // already touching
        Assert.False(mirror.TryImpact(V(0, 2), V(3, 0), F(0.5), out _, out _)); // parallel
        Assert.False(mirror.TryImpact(V(0, 1), V(0, 2), F(0.5), out _, out _)); // moving away
        // A 1-unit move from y 3 ends at y 2, short of the y 0.5 where contact begins.
        Assert.False(mirror.TryImpact(V(0, 3), V(0, -1), F(0.5), out _, out _)); // stops short
        // x 2 lies past the 1.85 half-length, so no impact happens even though the shot would
        // cross the line.
        Assert.False(mirror.TryImpact(V(2, 2), V(0, -2), F(0.5), out _, out _)); // beyond Limit
    }

    [Fact]
    public void SawbladeCutsCrossingAndNearbySegmentsOnly()
    {
        // The last argument is the clearance. A distance at or under it between the two segments
        // counts as a cut.
        var radius = F(0.5);
        // With zero clearance, only a true crossing of the two segments counts.
        Assert.True(SawbladeCut.Intersects(V(-1, 0), V(1, 0), V(0, -1), V(0, 1), Fix.Zero));  // crossing
        // The nearest point of the vertical segment is 0.4 from the horizontal one, inside 0.5.
        Assert.True(SawbladeCut.Intersects(V(-1, 0), V(1, 0), V(0, 0.4), V(0, 3), radius));    // within radius
        // Here the gap is 0.6, just over the 0.5 clearance.
        Assert.False(SawbladeCut.Intersects(V(-1, 0), V(1, 0), V(0, 0.6), V(0, 3), radius));   // just beyond it
        Assert.False(SawbladeCut.Intersects(V(-1, 0), V(1, 0), V(-1, 2), V(1, 2), radius));    // parallel and far
        // A zero-length first segment acts as a point. It is 0.3 from the other segment, so it
        // still cuts.
        Assert.True(SawbladeCut.Intersects(V(0, 0), V(0, 0), V(-1, 0.3), V(1, 0.3), radius));  // a blade that has not moved
        // Two points sqrt(8), about 2.83, apart are far outside 0.5.
        Assert.False(SawbladeCut.Intersects(V(0, 0), V(0, 0), V(2, 2), V(2, 2), radius));      // both points
    }

    [Fact]
    public void RicochetsAreSpentOncePerTickWithNewContacts()
    {
        // The 2 is the bounce budget that Remaining counts down from.
        var contacts = new RicochetContacts(2);
        // The second Record of 5 is a duplicate, so only two distinct contacts are pending.
        contacts.Record(5); contacts.Record(7); contacts.Record(5);
        Assert.Equal(2, contacts.PendingCount);
        // Step reports both new contacts but takes only one bounce from the budget: 2 becomes 1.
        Assert.Equal(2, contacts.Step());
        Assert.Equal(1, contacts.Remaining);
        Assert.True(contacts.WasTouching(7));
        contacts.Record(7);
        Assert.Equal(0, contacts.Step()); // still touching: no new bounce
        Assert.Equal(1, contacts.Remaining);
        // A tick with nothing recorded clears the set of touching contacts. That is why 7 counts
        // as new again in the next tick.
        Assert.Equal(0, contacts.Step());
        contacts.Record(7);
        Assert.Equal(1, contacts.Step()); // touching again after a tick apart
        contacts.Record(9);
        // Contact 9 is new, but the budget is already spent, so Remaining stays at 0.
        Assert.Equal(1, contacts.Step());
        Assert.Equal(0, contacts.Remaining); // never below zero
        // Previous keeps only the contacts from the last Step, not everything seen before.
        Assert.Equal(new[] { 9 }, contacts.Previous);
    }

    [Fact]
    public void LayoutIndicesAndCandidateDraws()
    {
        // Each Definition call uses a separate catalogue over an empty config, so the snapshot
        // holds default Brake and Seal definitions.
        var snapshot = new AbilitySnapshot(new[] { CombatKind.Brake, CombatKind.Seal }.Select(kind => new CombatCatalog(Config()).Definition(kind, true)).ToArray());
        var layout = new NativeAbilityLayout(new[] { "NullAbility", "Random", "Dash" }, snapshot, true);
        // A count of zero is rejected before the draw function is called.
        Assert.Throws<ArgumentOutOfRangeException>(() => NativeAbilityLayout.CandidateIndex(0, -1, n => 0));
        // With one candidate that is also the current one, the index comes back without any draw.
        Assert.Equal(0, NativeAbilityLayout.CandidateIndex(1, 0, n => throw new InvalidOperationException()));
        int asked = 0;
        // With no current index the draw covers all five. Returning n - 1 picks index 4.
        Assert.Equal(4, NativeAbilityLayout.CandidateIndex(5, -1, n => (asked = n) - 1)); // no current: all five
        Assert.Equal(5, asked);
        // With a current index of 2, the draw covers the four others. Draws below 2 map straight
        // to the same index.
        Assert.Equal(1, NativeAbilityLayout.CandidateIndex(5, 2, n => 1));              // below current
        // Draws at or above the current index shift up by one, so a draw of 2 gives 3.
        Assert.Equal(3, NativeAbilityLayout.CandidateIndex(5, 2, n => 2));              // current is skipped
        // A draw of 3, the largest in a range of four, maps to index 4. The recorded n confirms
        // only four were offered.
        Assert.Equal(4, NativeAbilityLayout.CandidateIndex(5, 2, n => (asked = n) - 1));
        Assert.Equal(4, asked);
        var catalogue = ScriptableObject.CreateInstance<NamedSpriteList>();
        // The sprite list is filled from the layout's names, so every layout entry has a matching
        // sprite.
        foreach (var name in layout.Names) catalogue.sprites.Add(new NamedSprite { name = name });
        // Candidates come back as sprites in the order the ids were asked for.
        Assert.Equal(new[] { "reborn.seal", "Dash" }, NativeAbilityPool.FreezeRoundCandidates(catalogue, layout, new[] { "reborn.seal", "Dash" }).Select(s => s.name));
        // An id with no sprite in the list makes the whole freeze throw.
        Assert.ThrowsAny<ArgumentException>(() => NativeAbilityPool.FreezeRoundCandidates(catalogue, layout, new[] { "Dash", "Gone" }));
    }
}

[Collection("plugin")]
public class CombatMatchTests
{
    /// <summary>
    /// Builds a free body that ignores gravity: a sticky rounded rectangle when platform is set,
    /// otherwise a circle of radius 0.4.
    /// </summary>
    internal static GameObject Body(Vec2 at, bool platform)
    {
        var body = new GameObject("body");
        // Unity holds back a component's Awake and OnEnable while its object is inactive. So every
        // field below is set before the physics components first run.
        body.SetActive(false);
        body.AddComponent<FixTransform>().position = at;
        body.AddComponent<BoplBody>().gravityScale = Fix.Zero;
        if (platform) { body.AddComponent<DPhysicsRoundedRect>().halfHeight = (Fix)0.4; body.AddComponent<StickyRoundedRectangle>(); }
        else body.AddComponent<DPhysicsCircle>().radius = (Fix)0.4;
        body.SetActive(true);
        return body;
    }

    [Fact]
    public void CombatKindsCastInALocalMatchDropAndDrawFromTheFrozenPool()
    {
        // Half-second cooldowns, forms and statuses, and a Random Pool of two plug-in abilities.
        using var run = new PluginRun(PluginRun.Configured(
            "[Development.Abilities]\nAllowedRandomIds = reborn.seal, reborn.brake\n" + string.Concat(CombatCatalog.Kinds.Select(kind =>
                $"[Development.Combat.{kind}]\nCooldownMs = 500\nDurationMs = {(kind is CombatKind.Kite or CombatKind.Porcupine or CombatKind.Bolas or CombatKind.Seal or CombatKind.Pinball or CombatKind.Compass ? 500 : CombatBalance.Default(kind).Duration)}\n"))));
        // Ownership is forced on so the plug-in abilities are offered on the select screen.
        SteamManager.instance.dlc.SetOwnedForTest(true);
        GameObject.Find("Play").GetComponent<CallOnHover>().onClick.Invoke();
        run.Frames(2);
        var boxes = UnityEngine.Object.FindObjectsOfType<CharacterSelectHandler>()[0].characterSelectBoxes;
        var catalogue = boxes[0].abilityGrid.abilityIcons;
        // The ability grid holds 31 native sprites plus one for each of the 27 combat kinds.
        Assert.Equal(31 + 27, catalogue.sprites.Count);
        // Chooses slot `slot` and then picks the grid icon at `index` for it.
        void Choose(CharacterSelectBox box, int slot, int index) { box.SetSelected(slot); box.EnterAbilityGrid(); box.CloseAbilityGrid(index); }
        for (int seat = 0; seat < 3; seat++)
        {
            boxes[seat].OnEnterSelect();
            // The first two seats take Brake and the third takes Seal.
            Choose(boxes[seat], 1, catalogue.IndexOf(seat == 2 ? "reborn.seal" : "reborn.brake"));
            // The third player carries the seal alone.
            for (int slot = 2; seat == 2 && slot < 4; slot++) Choose(boxes[seat], slot, 0);
            boxes[seat].OnEnterReady();
        }
        // These frames let the ready states settle before the game is asked to start.
        run.Frames(3);
        CharacterSelectHandler.TryStartGame();
        // Thirty frames are enough for Level1 to load and the slimes to spawn.
        run.Frames(30);
        Assert.Equal("Level1", SceneManager.GetActiveScene().name);
        var players = PlayerHandler.Get().PlayerList();
        // Slimes are matched to players by player number, so the arrays line up with PlayerList
        // order.
        var slimes = players.Select(p => UnityEngine.Object.FindObjectsOfType<SlimeController>().First(s => s.playerNumber == p.Id)).ToArray();
        Assert.Equal("reborn.brake", players[0].CurrentAbilities[0].name);

        // Random draws come from the frozen pool, and avoid the sprite they are given.
        var brake = catalogue.sprites[catalogue.IndexOf("reborn.brake")];
        // Twenty draws produce only the two allowed ids, and both of them appear.
        Assert.Equal(new[] { "reborn.brake", "reborn.seal" }, Enumerable.Range(0, 20).Select(_ => RandomAbility.GetRandomAbilityPrefab(catalogue, catalogue).name).Distinct().OrderBy(n => n));
        // Passing Brake's sprite excludes it, so every draw from the two-id pool is Seal.
        Assert.All(Enumerable.Range(0, 5), _ => Assert.Equal("reborn.seal", RandomAbility.GetRandomAbilityPrefab(catalogue, catalogue, brake.sprite).name));

        var caster = players[0]; var slime = slimes[0];
        // Holds the button for exactly one frame, then waits 20 frames for the cast to play out.
        void Press(int slot) { caster.buttons[slot] = true; run.Frames(1); caster.buttons[slot] = false; run.Frames(20); }
        // Puts a catalogue ability straight into a slot, as picking it up would.
        void Give(int slot, string id) { var entry = catalogue.sprites[catalogue.IndexOf(id)]; slime.AddAdditionalAbility(slot, entry.sprite, entry.associatedGameObject); }

        // The first player's Pinball kills the third, who drops the seal; once the ball is spent the second walks over and takes it.
        caster.aim = new Vec2(Fix.One, Fix.Zero);
        Give(0, "reborn.pinball");
        Press(0);
        // The check comes right after Press, so the kill happens within those 21 frames.
        Assert.False(players[2].IsAlive);
        run.Frames(15);
        players[1].move = new Vec2(-Fix.One, Fix.Zero);
        // The walk lasts up to 60 frames and stops as soon as the dropped Seal is in the first
        // slot.
        for (int frame = 0; frame < 60 && players[1].CurrentAbilities[0].name != "reborn.seal"; frame++) run.Frames(1);
        players[1].move = Vec2.zero;
        Assert.Equal("reborn.seal", players[1].CurrentAbilities[0].name);
        // A HUD sprite is named after the id without its prefix, so reborn.seal shows seal-hud.
        Assert.Equal("seal-hud", slimes[1].AbilityReadyIndicators[0].GetSpriteRen().sprite.name);

        // A Bolas shot slows the second player's walk by its Strength, a Seal shot blocks a ready slot; both run out.
        Give(0, "reborn.bolas");
        Press(0);
        players[1].move = new Vec2(Fix.One, Fix.Zero);
        run.Frames(10);
        // A slowed walk moves at 8.0. Once the effect ends, the same input gives 20.0 (see below).
        Assert.Equal(8.0, (double)slimes[1].GetPlayerBody().selfImposedVelocity.x, 2);
        players[1].move = Vec2.zero;
        Give(0, "reborn.seal");
        Press(0);
        // The Seal shot blocks the target's first slot and leaves the second castable.
        Assert.Equal((false, true), (slimes[1].isAbilityCastable(0), slimes[1].isAbilityCastable(1)));
        run.Frames(30);
        // Thirty frames outlast the 500 ms Seal duration set in the config above.
        Assert.True(slimes[1].isAbilityCastable(0));
        players[1].move = new Vec2(Fix.One, Fix.Zero);
        run.Frames(10);
        Assert.Equal(20.0, (double)slimes[1].GetPlayerBody().selfImposedVelocity.x, 2);
        players[1].move = Vec2.zero;

        // Each kind, picked up into the first slot, shows its HUD sprite and is cast; the targets
        // sit on the aim: a moving platform, then a rock.
        var platform = Body(new Vec2((Fix)(-8.5), (Fix)(-1.5)), true);
        var rock = Body(new Vec2((Fix)(-10.5), (Fix)(-1.5)), false);
        // These frames let the two new bodies and the caster settle before the casts begin.
        run.Frames(60);
        // Slip first, for Eraser to take off; Orbit after every aimed kind (it carries the rock off);
        // the Compass lifts the caster, so the Kite starts in the air; the forms and the Hammer's recoil move the caster, so they come last.
        foreach (var kind in CombatCatalog.Kinds.OrderBy(kind => kind switch { CombatKind.Slip or CombatKind.Eraser => -1, CombatKind.Orbit or CombatKind.Compass => 1, CombatKind.Kite or CombatKind.Porcupine => 2, CombatKind.Hammer => 3, _ => 0 }))
        {
            var id = CombatBalance.Id(kind);
            Give(0, id);
            // Range syntax drops the "reborn." prefix; for example, reborn.seal becomes seal-hud.
            Assert.Equal(id["reborn.".Length..] + "-hud", slime.AbilityReadyIndicators[0].GetSpriteRen().sprite.name);
            // Shot kinds spawn a flying actor, which is checked after the cast.
            bool shot = CombatBalance.IsStatusShot(kind) || kind is CombatKind.Pinball or CombatKind.Boomerang or CombatKind.Sawblade or CombatKind.Decoy;
            // The Compass pulls up.
            caster.aim = shot ? new Vec2((Fix)(-3), (Fix)2) : kind switch { CombatKind.Compass => Vec2.up, _ => new Vec2(-Fix.One, Fix.Zero) };
            // This press sends the second slot into cooldown, so Time Debt has a cooldown to work
            // with.
            if (kind == CombatKind.TimeDebt) Press(1); // a cooling slot to borrow
            var from = slime.GetPos();
            Press(0);
            // Kinds with no CombatAbility component are treated as forms and found by name below.
            var ability = slime.GetComponentsInChildren<CombatAbility>(true).FirstOrDefault(a => a.Kind == kind);
            if (ability == null)
            {
                var form = slime.GetComponentsInChildren<NativeSlimeForm>(true).Single(f => f.name.StartsWith(id));
                // The form's own body moves each tick.
                var at = form.GetComponent<PlayerBody>().position;
                run.Frames(1);
                // The id is passed as the message, so a failure names the kind.
                Assert.True(form.gameObject.activeSelf && at != form.GetComponent<PlayerBody>().position, id);
            }
            else if (CombatBalance.UsesRecast(kind))
            {
                // A recast kind stays active after its first press. For every kind but Rebound, a
                // second press ends it.
                Assert.True(ability.Active, id);
                if (kind != CombatKind.Rebound) { Press(0); Assert.False(ability.Active, id); }
            }
            // A refused cast hands the slot back at once; a cast one keeps it cooling.
            if (kind != CombatKind.Rebound) Assert.False(slime.isAbilityReady(0), id);
            // Decoy makes a DecoyActor, and the other shot kinds make a PinballActor.
            if (shot) Assert.NotEmpty(kind == CombatKind.Decoy ? UnityEngine.Object.FindObjectsOfType<DecoyActor>() : UnityEngine.Object.FindObjectsOfType<PinballActor>());
            // The caster must rise more than one unit above where it cast from.
            if (kind == CombatKind.Compass) Assert.True(slime.GetPos().y > from.y + Fix.One);
            if (kind == CombatKind.Mirror)
            {
                // The mirror stands 1.5 to the caster's left, facing left: a shot reflects four times, then passes.
                var parent = new PhysicsParent { fixTrans = new GameObject("shot", typeof(FixTransform), typeof(Projectile)).GetComponent<FixTransform>(), hierarchyNumber = 999 };
                var bounces = Enumerable.Range(0, 5).Count(_ =>
                {
                    Vec2 movement = new Vec2((Fix)2, Fix.Zero), velocity = movement;
                    // Each call sends a circle moving 2 right toward the mirror from the same
                    // spot. A reflected call comes back with a negative x velocity.
                    AbilitySession.ReflectProjectile(parent, new Circle { center = new Vec2((Fix)(-9), (Fix)(-1.5)), radius = (Fix)0.4 }, ref movement, ref velocity);
                    return velocity.x < Fix.Zero;
                });
                // Only the first four of five calls reflect, so the mirror's reflections are
                // counted and run out.
                Assert.Equal(4, bounces);
            }
            // Fifteen frames between kinds let each effect clear before the next kind goes into
            // the slot.
            run.Frames(15);
        }
        Assert.True(caster.IsAlive);
        // Every cast in the loop must have gone through without logging a failure.
        Assert.DoesNotContain("combat_cast_failed", run.Log);
        // A hinge holds for its duration (0.09 s: five ticks), and never for a player who is gone.
        HingeConstraint Pin(int owner) => new(owner, platform.GetComponent<DPhysicsRoundedRect>().GetPhysicsParent(), Vec2.zero,
            new RaycastInformation { pp = rock.GetComponent<DPhysicsCircle>().GetPhysicsParent(), nearPos = rock.GetComponent<BoplBody>().position }, new CombatBalance(100, 90, 1000, 1000, 0), null!);
        var pin = Pin(caster.Id);
        // The count stops at the first false Step, so it gives the number of ticks the hinge held.
        Assert.Equal(5, Enumerable.Range(0, 30).TakeWhile(_ => pin.Step(Updater.SimDeltaTime)).Count());
        // The third player died earlier, so a hinge owned by them ends on its first step.
        Assert.False(Pin(players[2].Id).Step(Updater.SimDeltaTime));
    }
}

[Collection("plugin")]
public class SurfaceTests
{
    // A local match of two started with a mouse click on Start, the first player holding the kind (half-second cooldown) in its first slot.
    static PluginRun Duel(CombatKind kind, out Player[] players, out SlimeController[] slimes)
    {
        // Only the chosen kind's cooldown is set, and every other setting keeps its default.
        var run = new PluginRun(PluginRun.Configured($"[Development.Combat.{kind}]\nCooldownMs = 500\n"));
        SteamManager.instance.dlc.SetOwnedForTest(true);
        GameObject.Find("Play").GetComponent<CallOnHover>().onClick.Invoke();
        run.Frames(2);
        var boxes = UnityEngine.Object.FindObjectsOfType<CharacterSelectHandler>()[0].characterSelectBoxes;
        foreach (var box in boxes.Take(2)) box.OnEnterSelect();
        // Only the first box is given the kind, in slot 1. The second player keeps the default
        // abilities.
        boxes[0].SetSelected(1); boxes[0].EnterAbilityGrid(); boxes[0].CloseAbilityGrid(boxes[0].abilityGrid.abilityIcons.IndexOf(CombatBalance.Id(kind)));
        foreach (var box in boxes.Take(2)) box.OnEnterReady();
        run.Frames(2);
        // The match starts from a mouse click on the Start control, not from TryStartGame as in
        // the match test.
        run.Click("Start");
        // These frames are enough for the level to load and the two slimes to appear.
        run.Frames(40);
        players = PlayerHandler.Get().PlayerList().ToArray();
        var all = UnityEngine.Object.FindObjectsOfType<SlimeController>();
        slimes = players.Select(p => all.First(s => s.playerNumber == p.Id)).ToArray();
        return run;
    }

    /// <summary>
    /// Unlike the match test's Press, this one waits no frames after the release, so each caller
    /// advances time itself.
    /// </summary>
    static void Press(PluginRun run, Player player) { player.buttons[0] = true; run.Frames(1); player.buttons[0] = false; }

    [Fact]
    public void APlayerStandingOnItsConveyorIsCarriedAlongIt()
    {
        using var run = Duel(CombatKind.Conveyor, out var players, out var slimes);
        // Aiming down puts the conveyor under the player's feet.
        players[0].aim = -Vec2.up;
        Press(run, players[0]);
        var from = slimes[0].GetPos();
        run.Frames(20);
        // With no move input, the player is carried more than one unit to the right within 20
        // frames.
        Assert.True(slimes[0].GetPos().x > from.x + Fix.One, slimes[0].GetPos().ToString());
        // A rock on the belt behind it is driven along the floor.
        var load = CombatMatchTests.Body(from + new Vec2((Fix)(-1.2), (Fix)(-0.1)), false).GetComponent<BoplBody>();
        run.Frames(10);
        // A y velocity of exactly zero shows the belt drives the rock along the surface without
        // lifting it.
        Assert.True(load.velocity.x > Fix.One && load.velocity.y == Fix.Zero, load.velocity.ToString());
    }

    [Fact]
    public void AfterSlipAPlayerSlidesFartherThanOnPlainGround()
    {
        using var run = Duel(CombatKind.Slip, out var players, out var slimes);
        // How far the first player slides on after a walk of 40 ticks that way.
        Fix Slide(int direction)
        {
            // Each slide first walks 40 ticks to build up speed.
            players[0].move = new Vec2((Fix)direction, Fix.Zero);
            run.Frames(40);
            players[0].move = Vec2.zero;
            var from = slimes[0].GetPos().x;
            run.Frames(60);
            // The distance covered in the 60 ticks after the input stops, whichever way the slide
            // went.
            return Fix.Abs(slimes[0].GetPos().x - from);
        }
        // The baseline slide goes right, over ground Slip has not touched.
        var plain = Slide(1);
        players[0].aim = -Vec2.up;
        // Slip is aimed down, at the ground under the player.
        Press(run, players[0]);
        // The second slide goes left and must cover more than three times the baseline.
        Assert.True(Slide(-1) > plain * (Fix)3, plain.ToString());
    }

    [Fact]
    public void APorcupineWalkingIntoAnotherPlayerKillsIt()
    {
        using var run = Duel(CombatKind.Porcupine, out var players, out var slimes);
        players[0].move = new Vec2(Fix.One, Fix.Zero);
        // The walk goes right until the second player is within 1.5, or for at most 60 frames.
        for (int frame = 0; frame < 60 && players[1].Position.x - slimes[0].GetPos().x > (Fix)1.5; frame++) run.Frames(1);
        Press(run, players[0]);
        // This waits up to 10 frames for the kill, stopping once the second player is dead.
        for (int frame = 0; frame < 10 && players[1].IsAlive; frame++) run.Frames(1);
        Assert.Equal((true, false), (players[0].IsAlive, players[1].IsAlive));
    }
}
