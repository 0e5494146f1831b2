/*
 * Tests LocalMatchRules from config text to gameplay. Run writes a [Reborn.Rules] section,
 * StartMatch drives the lobby into a two-player round, and the assertions read physics, cooldowns,
 * pickups, water level, scenes and the log. A draft becomes Frozen when the match starts and is
 * cleared on return to the lobby. The mode, presets and training arena persist through the core
 * config file. Fixed-point results are compared within 0.001 by Near.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoplFixedMath;
using BoplReborn.Abilities;
using BoplReborn.Core;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace BoplReborn.Tests;

[Collection("plugin")]
public class LocalMatchRulesTests
{
    const string Level1 = "vanilla.map.level1", Level2 = "vanilla.map.level2", Level3 = "vanilla.map.level3", Isle = "reborn.map.archipelago";
    /// <summary>
    /// One unit along x, used as the movement input.
    /// </summary>
    static readonly Vec2 Right = new(Fix.One, Fix.Zero);

    // Starts the plug-in with these lines under [Reborn.Rules] in its config file.
    static PluginRun Run(string rules) => new(PluginRun.Configured("[Reborn.Rules]\n" + rules));

    /// <summary>
    /// Serialize produces the single-line value that the config reader parses back.
    /// </summary>
    static string Rules(MatchRules rules) => "Rules = " + rules.Serialize() + "\n";

    // A local match of two from the lobby (behind the purchase check, owned here), on the given teams.
    static SlimeController[] StartMatch(PluginRun run, int team0 = 0, int team1 = 1)
    {
        if (SceneManager.GetActiveScene().name != "CharacterSelect") Lobby(run);
        var boxes = Object.FindObjectsOfType<CharacterSelectHandler>().Single().characterSelectBoxes.Take(2).ToArray();
        for (int i = 0; i < 2; i++)
        {
            boxes[i].OnEnterSelect();
            // The team is set between select and ready so that the ready seat carries it.
            boxes[i].playerInit.team = i == 0 ? team0 : team1;
            boxes[i].OnEnterReady();
        }
        run.Frames(2);
        run.Click("Start");
        run.Frames(2);
        // Ordered by playerNumber, so index 0 is always the first seat.
        return Slimes();
    }

    static void Lobby(PluginRun run)
    {
        // Marks the purchase as owned, which the extended lobby checks.
        SteamManager.instance.dlc.SetOwnedForTest(true);
        GameObject.Find("Play").GetComponent<CallOnHover>().onClick.Invoke();
        run.Frames(2);
    }


    /// <summary>
    /// Unspawned controllers are excluded, so only players in the round are returned.
    /// </summary>
    static SlimeController[] Slimes() => Object.FindObjectsOfType<SlimeController>().Where(s => s.HasSpawned).OrderBy(s => s.playerNumber).ToArray();

    static void Near(double expected, Fix actual) => Assert.InRange((double)actual, expected - 0.001, expected + 0.001);

    /// <summary>
    /// Returns whether the kill took effect. The teammate and environmental cases depend on this.
    /// </summary>
    static bool Kill(SlimeController slime, int killer) => slime.GetPlayerCollision().killPlayer(killer, false, false, CauseOfDeath.Other);

    [Fact]
    public void FrozenRulesChangeWhatTheMatchDoes()
    {
        // Speed 200 doubles the vanilla 20 to 40, which the Classic fact confirms stays at 20.
        // Size 150 gives a scale of 1.5.
        var draft = MatchRules.Vanilla.With(cooldown: 50, gravity: 50, speed: 200, jump: 200, size: 150, friendlyFire: false, drops: false,
            acceleration: 200, braking: 50, airControl: 200, suddenDeathSeconds: 15, pickupRate: 300);
        // Teams mode makes two slimes on team 0 teammates. The finally block restores FFA because
        // the setting is global.
        Settings.Get().GameMode = GameModeSelection.Teams;
        try
        {
            using var run = Run(Rules(draft));
            var slimes = StartMatch(run, 0, 0);
            var physics = slimes[0].playerPhysics;
            var body = physics.GetPlayerBody();
            Near(40, physics.Speed);
            Near(40 * 1.414, physics.jumpStrength);
            Assert.All(PlayerHandler.Get().PlayerList(), player => Assert.Equal((Fix)1.5, player.Scale));

            // Ground acceleration 400/s x 200% movement x 200%, braking 400/s x 50%, in the air the 50% share x 200%.
            run.Frames(40);
            Assert.True(physics.IsGrounded());
            // From rest, one step at 400 × 2 × 2 = 1600 per second adds 1600/60.
            physics.Move(Right, Updater.SimDeltaTime, false);
            Near(1600.0 / 60, body.selfImposedVelocity.x);
            physics.Move(Vec2.zero, Updater.SimDeltaTime, false);
            // Releasing input brakes by 400 × 0.5 = 200 per second: 1600/60 − 200/60 = 1400/60.
            Near(1400.0 / 60, body.selfImposedVelocity.x);
            physics.UnGround(false, false);
            physics.Move(-Right, Updater.SimDeltaTime, false);
            Near(-200.0 / 60, body.selfImposedVelocity.x);
            // Half the gravity: 0.5 a step, less its drag of 0.5 / 60.
            physics.UnGround(false, false);
            // Clearing the velocity isolates the single gravity step.
            body.selfImposedVelocity = Vec2.zero;
            physics.AddGravityFactor(Updater.SimDeltaTime);
            Near(-0.5 * 119 / 120, body.selfImposedVelocity.y);

            // Half the cooldown: a 1 s ability is ready 0.7 s into the round, and again 0.6 s after a cast.
            Assert.True(slimes[1].isAbilityReady(1));
            slimes[1].EnterAbility(1);
            Assert.False(slimes[1].isAbilityReady(1));
            // At 60 frames per second, 36 frames are 0.6 s.
            run.Frames(36);
            Assert.True(slimes[1].isAbilityReady(1));

            // Pickups spawn three times as often: the first after 8 / 3 s.
            Assert.Empty(Object.FindObjectsOfType<DynamicAbilityPickup>());
            // The frames run so far are 40 + 36 + 90 = 166, past the 8/3 s (160 frames) of the
            // first spawn.
            run.Frames(90);
            Assert.Single(Object.FindObjectsOfType<DynamicAbilityPickup>());

            // The water starts rising after 15 s.
            run.Frames(14 * 60 - 170);
            Assert.Equal((Fix)(-12), SceneBounds.WaterHeight);
            run.Frames(90);
            Assert.True(SceneBounds.WaterHeight > (Fix)(-11));

            // No friendly fire: the teammate's kill does nothing, the arena's does, and drops nothing.
            Assert.False(Kill(slimes[0], slimes[1].playerNumber));
            int pickups = Object.FindObjectsOfType<DynamicAbilityPickup>().Length;
            // Drops are off, so the environmental kill succeeds but spawns no pickup.
            Assert.True(Kill(slimes[0], Constants.ENVIRONMENTAL_PLAYER_ID));
            Assert.Equal(pickups, Object.FindObjectsOfType<DynamicAbilityPickup>().Length);
        }
        finally
        {
            Settings.Get().GameMode = GameModeSelection.FFA;
        }
    }

    [Fact]
    public void WinsSetInTheLobbyEditorEndTheNextMatchBackInTheLobby()
    {
        using var run = Run("");
        Lobby(run);
        // The wins control labelled "No limit" is clicked once, leaving the draft at one win,
        // which the frozen rules then show.
        run.Click("Match settings");
        run.Click("No limit");
        run.Click("Back");
        var slimes = StartMatch(run);
        Assert.Equal(1, LocalMatchRules.Instance!.Frozen!.Wins);
        // With one win needed, a single round ends the match and returns to CharacterSelect.
        Assert.True(Kill(slimes[1], Constants.ENVIRONMENTAL_PLAYER_ID));
        run.Frames(3);
        Assert.Equal("CharacterSelect", SceneManager.GetActiveScene().name);
        Assert.Contains("match_won wins=1", run.Log);
        // Leaving the match clears the frozen rules.
        Assert.Null(LocalMatchRules.Instance.Frozen);
    }

    [Fact]
    public void ModeRulesPresetsAndTrainingArenaSurviveARestartAndCorruptValuesFallBack()
    {
        var mode = new ModeSettings(GameMode.Chaos, interval: 20);
        var draft = MatchRules.Vanilla.With(gravity: 50, maps: new[] { Level2, Isle });
        string saved;
        using (var run = Run(""))
        {
            var rules = LocalMatchRules.Instance!;
            rules.Mode = mode;
            rules.SetDraft(draft);
            Assert.True(rules.Presets.Save("Low", MatchRules.Vanilla.With(gravity: 25)));
            // Presets are written only by SavePresets, so the restart depends on this call.
            rules.SavePresets();
            // An id with no loaded arena is refused and leaves the training arena unchanged.
            Assert.False(rules.SelectTrainingArena("user.map.9"));
            Assert.True(rules.SelectTrainingArena(Level3));
            // Captures the whole core config so that the second run starts from exactly what was
            // saved.
            saved = File.ReadAllText(Path.Combine(run.Config, PluginRun.CoreConfig));
        }
        using (var run = new PluginRun(PluginRun.Configured(saved)))
        {
            var rules = LocalMatchRules.Instance!;
            Assert.Equal(mode.Serialize(), rules.Mode.Serialize());
            Assert.Equal(draft.Serialize(), rules.Draft.Serialize());
            Assert.Equal(25, rules.Presets.Get("Low").Gravity);
            Assert.Equal(Level3, rules.TrainingArena);
        }
        // Values that fail to parse fall back. The mode becomes the default settings, and the
        // draft becomes the very Vanilla instance, which Assert.Same checks.
        using (var run = Run("Mode = reborn.mode.chaos|99\nRules = 4|0|100|999\n"))
        {
            var rules = LocalMatchRules.Instance!;
            Assert.Equal(new ModeSettings().Serialize(), rules.Mode.Serialize());
            Assert.Same(MatchRules.Vanilla, rules.Draft);
        }
    }

    [Fact]
    public void RotationDrawsOnlyFromThePoolCustomArenasIncluded()
    {
        using var run = Run(Rules(MatchRules.Vanilla.With(maps: new[] { Level3, Isle })));
        var rules = LocalMatchRules.Instance!;
        // The codes are "missing" for an unknown arena, "seats" for Level1 at five players, and
        // null when the arena can be played.
        Assert.Equal("missing", rules.RotationIssue("user.map.9", GameMode.Reborn, false, false, 4));
        Assert.Equal("seats", rules.RotationIssue(Level1, GameMode.Reborn, false, false, 5));
        Assert.Null(rules.RotationIssue(Level1, GameMode.Reborn, false, false, 4));
        var played = new List<string?>();
        var slimes = StartMatch(run);
        // Four rounds of the two-arena pool, each ended by an environmental kill. The slimes are
        // fetched again because every round respawns them.
        for (int round = 0; round < 4; round++)
        {
            played.Add(rules.CurrentArena);
            // The bundled arena is expected in the Level1 scene here.
            Assert.Equal(rules.CurrentArena == Level3 ? "Level3" : "Level1", SceneManager.GetActiveScene().name);
            Assert.True(Kill(slimes[1], Constants.ENVIRONMENTAL_PLAYER_ID));
            run.Frames(3);
            slimes = Slimes();
        }
        // A shuffled bag: each arena of the pool once before any repeats.
        Assert.Equal(new[] { Isle, Level3 }, played.Take(2).Order());
        Assert.Equal(new[] { Isle, Level3 }, played.Skip(2).Order());
    }

    [Fact]
    public void ClassicPlaysTheVanillaRulesAndTrainingItsOwnOnTheChosenArena()
    {
        var draft = MatchRules.Vanilla.With(wins: 3, speed: 200, abilities: new[] { "vanilla.dash", "vanilla.grenade", "vanilla.bow" }, maps: new[] { Level1 });
        using (var run = Run("Mode = " + new ModeSettings(GameMode.Classic).Serialize() + "\n" + Rules(draft)))
        {
            var slimes = StartMatch(run);
            var rules = LocalMatchRules.Instance!;
            // Classic ignores the draft's three abilities and wins, using the sorted vanilla set
            // and no win limit.
            Assert.Equal(rules.VanillaAbilities.Order(), rules.Frozen!.Abilities);
            Assert.Equal(0, rules.Frozen.Wins);
            Near(20, slimes[0].playerPhysics.Speed);
        }
        // Training takes its arena from TrainingArena rather than the Level1 pool, and the draft's
        // speed of 200 still applies.
        using (var run = Run("Mode = " + new ModeSettings(GameMode.Training).Serialize() + "\nTrainingArena = " + Level3 + "\n" + Rules(draft)))
        {
            var slimes = StartMatch(run);
            var rules = LocalMatchRules.Instance!;
            Assert.Equal(("Level3", Level3), (SceneManager.GetActiveScene().name, rules.CurrentArena));
            Assert.Equal((0, false), (rules.Frozen!.Wins, rules.Frozen.Drops));
            Assert.Null(rules.Frozen.Maps);
            Near(40, slimes[0].playerPhysics.Speed);
            // Infinite abilities: ready again on the next tick.
            slimes[0].EnterAbility(1);
            run.Frames(1);
            Assert.True(slimes[0].isAbilityReady(1));
        }
    }
}
