using System;
using System.IO;
using System.Linq;
using BoplFixedMath;
using BoplReborn.Abilities;
using BoplReborn.Core;
using HarmonyLib;
using HostExample;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace BoplReborn.Tests;

[Collection("plugin")]
public class ModeTests
{
    // The mode (and the match rules) as [Reborn.Rules] in the config (Training on the first level), then a local match of the first seats started from the lobby.
    static PluginRun Match(ModeSettings mode, int seats, string rules = "")
    {
        var run = new PluginRun(PluginRun.Configured("[Reborn.Rules]\nMode = " + mode.Serialize() + "\nTrainingArena = vanilla.map.level1\n" + rules));
        SteamManager.instance.dlc.SetOwnedForTest(true);
        GameObject.Find("Play").GetComponent<CallOnHover>().onClick.Invoke();
        run.Frames(2);
        Start(run, seats);
        return run;
    }

    static void Start(PluginRun run, int seats)
    {
        var boxes = Object.FindObjectsOfType<CharacterSelectHandler>().Single().characterSelectBoxes.Take(seats).ToArray();
        foreach (var box in boxes) box.OnEnterSelect();
        foreach (var box in boxes) box.OnEnterReady();
        run.Frames(2);
        run.Click("Start");
        run.Frames(2);
        started = Updater.SimulationTicks;
    }

    static int started;
    // Runs the match to a time in seconds, six ticks a frame, or until it ends.
    static void RunTo(double seconds)
    {
        for (int frame = 0; frame < 1000 && Updater.SimulationTicks - started < seconds * 60; frame++) HostRun.RunFrames(1, 0.1f);
    }

    static TextMeshProUGUI? Warning() => GameObject.Find("Round countdown")?.GetComponent<TextMeshProUGUI>();
    static int Beeps() => AudioManager.Get().played.Count(sound => sound == "navigateMenu2");
    static string[] Slots(Player player) => player.CurrentAbilities.Select(ability => ability.name).ToArray();

    [Fact]
    public void ChaosSwapsOneSlotOfEachPlayerAfterTheWarning()
    {
        using var run = Match(new ModeSettings(GameMode.Chaos, interval: 5), 2);
        var players = PlayerHandler.Get().PlayerList();
        var before = players.Select(Slots).ToArray();
        int beeps = Beeps();
        RunTo(2.5);
        Assert.Equal("Ability change · 3 s", Warning()!.text);
        Assert.True(Warning()!.enabled);
        Assert.Equal(beeps + 1, Beeps());
        RunTo(5.5);
        // 3, 2 and 1 each beep; at the interval one slot of each player changes and the warning hides.
        Assert.Equal(beeps + 3, Beeps());
        Assert.False(Warning()!.enabled);
        for (int i = 0; i < players.Count; i++)
            Assert.Single(Slots(players[i]).Where((name, slot) => name != before[i][slot]));
        // The next round's HUD shows the icons of the swapped abilities.
        string[][] Hud() => Object.FindObjectsOfType<SlimeController>().OrderBy(slime => slime.playerNumber).Select(slime => slime.AbilityReadyIndicators.Select(indicator => indicator.GetSpriteRen().sprite.name).ToArray()).ToArray();
        var hud = Hud();
        var first = Object.FindObjectsOfType<SlimeController>().First();
        first.GetPlayerCollision().killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID, false, true, CauseOfDeath.Other);
        for (int frame = 0; frame < 600 && first != null; frame++) run.Frames(1);
        Assert.True(first == null);
        Assert.Equal(hud, Hud());
    }

    [Fact]
    public void SurvivalWaterRisesByStagesWithWarningAndDangerLineAndDrownsAPlayer()
    {
        // From 5 s the water rises 4 units a stage at one unit a second, with a 3 s warning before each stage.
        using var run = Match(new ModeSettings(GameMode.Survival, waterDelay: 5, waterSpeed: 100, waterLimit: 20), 2, "Rules = " + MatchRules.Vanilla.With(wins: 1).Serialize() + "\n");
        var players = PlayerHandler.Get().PlayerList();
        // Player 2 stands on the high platform, player 1 on the low one at -1.5.
        Object.FindObjectsOfType<SlimeController>().Single(slime => slime.playerNumber == 2).GetPlayerBody().position = new Vec2((Fix)8, (Fix)7);
        int beeps = Beeps();
        Transform line() => GameObject.Find("Survival danger threshold").transform;
        RunTo(2.5);
        Assert.Equal("Rising water · 3 s", Warning()!.text);
        Assert.Equal(beeps + 1, Beeps());
        Assert.Equal(-12f, line().position.y);
        Assert.Equal(-12, (float)SceneBounds.WaterHeight);
        RunTo(7);
        Assert.InRange((float)SceneBounds.WaterHeight, -10.1f, -9.9f);
        Assert.InRange(GameObject.Find("WaterGradient").transform.localPosition.y, -10.1f, -9.9f);
        Assert.Equal((float)SceneBounds.WaterHeight, line().position.y, 0.001f);
        Assert.False(Warning()!.enabled);
        // The first stage has risen; the water holds while the next warning counts down.
        RunTo(10.5);
        Assert.Equal(-8, (float)SceneBounds.WaterHeight);
        Assert.Equal("Rising water · 2 s", Warning()!.text);
        RunTo(21);
        Assert.All(players, player => Assert.True(player.IsAlive));
        // At -1.5 the water takes player 1, and player 2 wins the round.
        RunTo(22);
        Assert.Equal(new[] { 0, 1 }, players.Select(player => player.GamesWon));
        // The win ends the match; the next one's water art rises with its water again.
        run.Frames(3);
        Assert.Equal("CharacterSelect", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Start(run, 2);
        Assert.Equal("Level1", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        RunTo(7);
        Assert.InRange(GameObject.Find("WaterGradient").transform.localPosition.y, -10.1f, -9.9f);
    }

    static void Click(string text) => Object.FindObjectsOfType<CallOnHover>().First(button => button.GetComponentInChildren<TextMeshProUGUI>(true)?.text == text).onClick.Invoke();
    static bool Shows(string text) => Object.FindObjectsOfType<TextMeshProUGUI>().Any(label => label.isActiveAndEnabled && label.text.Contains(text));
    static void Press(PluginRun run, Key key) { Keyboard.current[key].Tap(); run.Frames(3); }

    [Fact]
    public void TrainingHudKeysMenuReviveAndReloads()
    {
        using var run = Match(new ModeSettings(GameMode.Training), 1);
        run.Frames(3);
        var rules = LocalMatchRules.Instance!;
        var player = PlayerHandler.Get().PlayerList().Single();
        SlimeController Slime() => Object.FindObjectsOfType<SlimeController>().Single();
        Assert.Contains("event=training_ui_attached", run.Log);
        Assert.True(Shows("F5  Training menu") && Shows("Home  Respawn") && Shows("End  Reset cooldowns"));
        Press(run, Key.F4);
        Assert.False(Shows("F5  Training menu"));
        Assert.Contains("ShowHints = false", File.ReadAllText(Path.Combine(run.Config, PluginRun.CoreConfig)));
        // F6 picks slot 2; F7, F8 and F7 step its ability forward, back and forward again.
        var start = Slots(player);
        Press(run, Key.F6);
        Press(run, Key.F7);
        var next = Slots(player);
        Assert.Equal(new[] { start[0], start[2] }, new[] { next[0], next[2] });
        Assert.NotEqual(start[1], next[1]);
        Press(run, Key.F8);
        Assert.Equal(start, Slots(player));
        Press(run, Key.F7);
        // Home brings the player back to its start; a death revives it there.
        Slime().GetPlayerBody().position = new Vec2((Fix)20, (Fix)10);
        Press(run, Key.Home);
        Assert.Equal(-6, (float)Slime().GetPos().x);
        Assert.Equal(-6, (float)player.SpawnPosition.x);
        Slime().GetPlayerCollision().killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID, false, true, CauseOfDeath.Other);
        run.Frames(3);
        Assert.True(player.IsAlive);
        Assert.Equal(-6, (float)Slime().GetPos().x);
        // F5 opens the menu; its Arena tab reloads on another arena with the loadout kept.
        Assert.Equal("vanilla.map.level1", rules.CurrentArena);
        Press(run, Key.F5);
        Assert.True(Shows("Abilities") && Shows("Arena") && Shows("Character") && Shows("Targets"));
        Click("Arena");
        run.Frames(2);
        Click("Random arena");
        run.Frames(5);
        Assert.NotEqual("vanilla.map.level1", rules.CurrentArena);
        Assert.Equal(next, Slots(player));
        // Character › Physics: a finite cooldown and 95% gravity apply on a reload.
        Press(run, Key.F5);
        Click("Character");
        run.Frames(2);
        Click("Physics");
        run.Frames(2);
        Click("Instant");
        Click("100%");
        Click("Apply");
        run.Frames(5);
        Assert.Equal(95, rules.Frozen!.Gravity);
        Assert.False(rules.Frozen.Infinite);
        // End makes every spent ability ready again.
        var timers = AccessTools.FieldRefAccess<SlimeController, Fix[]>("abilityCooldownTimers")(Slime());
        Array.Clear(timers);
        run.Frames(1);
        Assert.False(Slime().isAbilityReady(0));
        Press(run, Key.End);
        Assert.True(Enumerable.Range(0, 3).All(Slime().isAbilityReady));
        // F10 puts a pickup of the selected slot's ability (the first again after a reload) above the player.
        Press(run, Key.F10);
        Assert.Equal(player.AbilityIcons[0], Object.FindObjectsOfType<DynamicAbilityPickup>().Single().abilityIcon);
    }
}
