/*
 * End-to-end tests of the plug-in's menus inside the running game: the lobby catalogue, modes,
 * match settings, random pool and maps. They also cover rules presets, a local draft with
 * timeouts, the main menu's mod settings and the map tools. Each test starts its own PluginRun,
 * clicks buttons by label text, then checks which labels are active and what reached the core
 * config file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BoplReborn.Abilities;
using BoplReborn.Core;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace BoplReborn.Tests;

[Collection("plugin")]
public class EditorTests
{
    /// <summary>
    /// Only labels active in the hierarchy count, so hidden pages are not seen; Shows needs an
    /// exact text match.
    /// </summary>
    static TextMeshProUGUI[] Shown() => Object.FindObjectsOfType<TextMeshProUGUI>().Where(label => label.gameObject.activeInHierarchy).ToArray();
    static bool Shows(string text) => Shown().Any(label => label.text == text);


    /// <summary>
    /// Returns what follows "key = " on the matching line; Single throws if the key is missing or
    /// repeated.
    /// </summary>
    static string Config(PluginRun run, string key) =>
        File.ReadAllLines(Path.Combine(run.Config, PluginRun.CoreConfig)).Single(line => line.StartsWith(key + " = "))[(key.Length + 3)..];

    // The main menu's Play with the DLC owned or not.
    static PluginRun Lobby(bool dlc, string? rules = null)
    {
        // A mode, when given, is written to [Reborn.Rules] before start, and DLC ownership is set
        // before Play is pressed.
        var run = new PluginRun(rules == null ? null : PluginRun.Configured("[Reborn.Rules]\nMode = " + rules + "\n"));
        SteamManager.instance.dlc.SetOwnedForTest(dlc);
        GameObject.Find("Play").GetComponent<CallOnHover>().onClick.Invoke();
        run.Frames(3);
        return run;
    }

    static CharacterSelectBox[] Boxes => Object.FindObjectsOfType<CharacterSelectHandler>().Single().characterSelectBoxes;

    static void Ready(PluginRun run)
    {
        foreach (var box in Boxes.Take(2)) { box.OnEnterSelect(); box.OnEnterReady(); }
        run.Frames(3);
        run.Click("Start");
        run.Frames(2);
    }

    [Fact]
    public void LobbyWithTheCatalogueSavesModesMatchSettingsAndTheRandomPoolAndRefusesAnInvalidStart()
    {
        int native;
        using (var plain = Lobby(false))
        {
            native = Boxes[0].abilityGrid.abilityIcons.sprites.Count;
            Assert.False(Shows("Modes"));
        }
        using var run = Lobby(true);
        var rules = LocalMatchRules.Instance!;
        var grid = Boxes[0].abilityGrid;
        // With the DLC every Reborn ability is added to the grid. Each icon has an active tile,
        // and every ability selector shares the grid's icon list.
        Assert.Equal(native + rules.RebornAbilities.Count, grid.abilityIcons.sprites.Count);
        Assert.Equal(grid.abilityIcons.sprites.Count, grid.GetComponentsInChildren<AbilityGridEntry>(true).Count(tile => tile.gameObject.activeSelf));
        Assert.All(Boxes[0].selectables.OfType<SelectAbility>(), selector => Assert.Same(grid.abilityIcons, selector.abilityIcons));
        Assert.All(new[] { "Modes", "Match settings", "Maps", "Random Pool" }, text => Assert.True(Shows(text)));

        run.Click("Modes");
        run.Click("Draft");
        Assert.StartsWith("reborn.mode.draft|", Config(run, "Mode"));
        Assert.True(Shows("Take turns choosing abilities") && Shows("Bans per player"));
        // On turns draft bans off; the new mode string is saved at once and the On button no
        // longer shows.
        run.Click("On");
        Assert.False(rules.Mode.DraftBans);
        Assert.Equal(rules.Mode.Serialize(), Config(run, "Mode"));
        Assert.False(Shows("On"));
        run.Click("Back");

        run.Click("Match settings");
        var before = Config(run, "Rules");
        run.Click("No limit");
        // No limit changes the saved rules and stays changed when the page is opened again.
        Assert.NotEqual(before, Config(run, "Rules"));
        Assert.False(Shows("No limit"));
        run.Click("Back");
        run.Click("Match settings");
        Assert.Equal(rules.Draft.Serialize(), Config(run, "Rules"));
        Assert.False(Shows("No limit"));
        run.Click("Back");

        var first = rules.Abilities.First(id => !AbilitySession.IsChineseAbility(id));
        run.Click("Random Pool");
        Assert.True(Shows("Allowed pool"));
        run.Click(rules.AbilityLabel(first));
        // Removing one ability from the random pool leaves Draft.Abilities null and sets
        // RandomAbilities to every other ability.
        Assert.Null(rules.Draft.Abilities);
        Assert.Equal(rules.Abilities.Where(id => id != first).Order(), rules.Draft.RandomAbilities!.Order());
        Assert.Equal(rules.Draft.Serialize(), Config(run, "Rules"));
        // A new filter starts at the first page.
        run.Click("All");
        Assert.True(Shows("Vanilla") && Shown().Any(label => label.text.StartsWith("Random 1/")));
        run.Click("Back");

        run.Click("Maps");
        run.Click("Disable all");
        Assert.True(Shows("Select an arena to start"));
        run.Click("Back");
        // With every arena disabled Start is refused, and the lobby stays in CharacterSelect with
        // a hint.
        Ready(run);
        Assert.Equal("CharacterSelect", SceneManager.GetActiveScene().name);
        Assert.True(Shows("Enable at least one arena"));
    }

    /// <summary>
    /// Preset names are saved as Base64 of their UTF-8 bytes plus a colon, ahead of the serialized
    /// rules.
    /// </summary>
    static string Name(string name) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(name)) + ":";

    [Fact]
    public void PresetsAreSavedRenamedDeletedAndRestored()
    {
        using var run = Lobby(true);
        var rules = LocalMatchRules.Instance!;
        run.Click("Match settings");
        run.Click("Presets");
        run.Click("Low Gravity");
        Assert.Equal(rules.BuiltIns[2].Serialize(), Config(run, "Rules"));
        run.Click("New");
        // The typed "Duel!" is saved as "Duel", as the next check shows, so the exclamation mark
        // is not kept.
        Keyboard.current.Type("Duel!");
        run.Frames(2);
        run.Click("Save");
        Assert.Equal(Name("Duel") + rules.BuiltIns[2].Serialize(), Config(run, "Presets"));
        run.Click("New");
        Keyboard.current.Type("Duel");
        run.Frames(2);
        run.Click("Save");
        // A second "Duel" is refused; typing X then extends the name left in the field to DuelX.
        Assert.True(Shows("Use a unique preset name"));
        Keyboard.current.Type("X");
        run.Frames(2);
        run.Click("Save");
        Assert.Equal(new[] { "Duel", "DuelX" }, rules.Presets.Names);
        run.Click("Rename");
        // Rename starts from DuelX, and erasing one letter and typing Y gives DuelY.
        run.Click("Erase letter");
        Keyboard.current.Type("Y");
        run.Frames(2);
        run.Click("Save");
        Assert.Equal(new[] { "Duel", "DuelY" }, rules.Presets.Names);
        run.Click("Restore defaults");
        Assert.Equal(MatchRules.Vanilla.Serialize(), Config(run, "Rules"));
        // Load and Delete act on DuelY, whose rules are the Low Gravity built-in that both presets
        // were saved from.
        run.Click("Load");
        Assert.Equal(rules.BuiltIns[2].Serialize(), Config(run, "Rules"));
        var saved = Config(run, "Presets");
        run.Click("Delete");
        Assert.Equal(new[] { "Duel" }, rules.Presets.Names);
        Assert.NotEqual(saved, Config(run, "Presets"));
        run.Click("Restore last");
        Assert.Equal(new[] { "Duel", "DuelY" }, rules.Presets.Names);
        Assert.Equal(saved, Config(run, "Presets"));
    }

    [Fact]
    public void LocalDraftBansAndPicksInTurnWithATimeoutThenStarts()
    {
        // Draft mode with five-second pick and ban timers and one ban per player, set through the
        // config.
        using var run = Lobby(true, new ModeSettings(GameMode.Draft, pickSeconds: 5, banSeconds: 5, bansPerPlayer: 1).Serialize());
        var boxes = Boxes;
        Ready(run);
        Assert.Contains("draft_start players=2 bots=0", run.Log);
        Assert.True(Shows("P1 Bans 1 5 sec."));
        // Only player 1's grid is open; player 2 waits in Ready until their turn.
        Assert.Equal(new[] { CharSelectMenu.AbilityGrid, CharSelectMenu.Ready }, boxes.Take(2).Select(box => box.menuState));
        boxes[0].CloseAbilityGrid(5);
        run.Frames(2);
        // The banned id is derived from the name of the sprite at grid index 5.
        var banned = LocalMatchRules.AbilityId(boxes[0].abilityGrid.abilityIcons.sprites[5].name);
        Assert.Contains($"draft_ban id={banned} player=1", run.Log);
        // Player 2's grid crosses out the ban and the Random tile, which no one may ban.
        Assert.Equal(2, boxes[1].abilityGrid.GetComponentsInChildren<TextMeshProUGUI>().Count(label => label.text == "X"));
        // Runs past player 2's five-second ban timer, so the timeout makes player 2's ban.
        run.Frames(5 * 60 + 2);
        Assert.Contains("player=2", run.Log[run.Log.LastIndexOf("draft_ban")..]);
        Assert.True(Shows("P1 Pick 5 sec."));
        // Index 5 is the earlier ban, so this pick is refused and player 1's grid stays open.
        boxes[0].CloseAbilityGrid(5);
        run.Frames(2);
        Assert.Equal(CharSelectMenu.AbilityGrid, boxes[0].menuState);
        var picks = new[] { new System.Collections.Generic.List<int>(), new() };
        // Six picks at indexes 10 to 15, each made by whichever seat has its grid open; with the
        // two bans they make the eight logged actions.
        for (var index = 10; index < 16; index++)
        {
            var seat = Array.FindIndex(boxes, box => box.menuState == CharSelectMenu.AbilityGrid);
            boxes[seat].CloseAbilityGrid(index);
            picks[seat].Add(index);
            run.Frames(2);
        }
        Assert.Contains("draft_complete seats=1,2 actions=8", run.Log);
        run.Frames(3);
        Assert.Equal("Level1", SceneManager.GetActiveScene().name);
        var icons = boxes[0].abilityGrid.abilityIcons.sprites;
        foreach (var player in PlayerHandler.Get().PlayerList())
            Assert.Equal(picks[player.Id - 1].Select(index => icons[index].sprite), player.AbilityIcons);
    }

    [Fact]
    public void ModSettingsFromTheMainMenuAreWrittenToTheConfigFile()
    {
        using var run = new PluginRun();
        run.Click("Mod settings");
        Assert.False(Shows("Player limit"));
        run.Click("Modes");
        run.Click("Chaos");
        Assert.StartsWith("reborn.mode.chaos|", Config(run, "Mode"));
        Assert.True(Shows("Slots replaced"));
        run.Click("Back");
        run.Click("Match settings");
        run.Click("No limit");
        // From this page, No limit saves the vanilla rules with wins set to 1.
        Assert.Equal(MatchRules.Vanilla.With(wins: 1).Serialize(), Config(run, "Rules"));
        run.Click("Back");
        // Each On here turns a setting off and writes false: hints, then decorative trails, then
        // the mode warning sound.
        run.Click("On");
        Assert.Equal("false", Config(run, "ShowHints"));
        run.Click("Graphics and sound");
        run.Click("On");
        Assert.Equal("false", Config(run, "DecorativeTrails"));
        run.Click("Previews and sound");
        run.Click("On");
        Assert.Equal("false", Config(run, "ModeWarningSound"));
        run.Click("Back");
        run.Click("Back");
        run.Click("Back");
        Assert.False(Shows("Training hints"));
        Assert.True(Shows("Mod settings"));
    }

    /// <summary>
    /// Writes an arena ZIP with MetaData.json and map.boplmap, the map holding one platform and two
    /// team spawns. Each entry's writer is closed before the next entry is made, and disposing the
    /// archive finishes the file.
    /// </summary>
    static void Arena(string maps, int uuid, string name)
    {
        using var zip = ZipFile.Open(Path.Combine(maps, name + ".zip"), ZipArchiveMode.Create);
        foreach (var (entry, text) in new[] { ("MetaData.json", $"{{\"MapUUID\":{uuid},\"MapName\":\"{name}\",\"MapType\":\"grass\",\"Author\":\"tester\"}}"),
            ("map.boplmap", "{\"platforms\":[{\"x\":-4,\"y\":-2,\"width\":6,\"height\":2}],\"teamSpawns\":[{\"x\":-4,\"y\":0},{\"x\":5,\"y\":2}]}") })
            using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(text);
    }

    [Fact]
    public void MapPageAndMapToolsFilterSearchDetailRemoveAndRefresh()
    {
        using var run = new PluginRun(folder => Arena(Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "plugins", "Maps")).FullName, 41, "Test Isle"));
        var maps = Path.Combine(run.Folder, "BepInEx", "plugins", "Maps");
        run.Click("Get maps");
        Assert.True(Shows("Choose one or more map ZIP files."));
        run.Click("Import ZIP");
        // The test run has no file picker, so Import ZIP shows its failure message.
        Assert.True(Shows("Could not open the ZIP file picker."));
        Arena(maps, 42, "Other Isle");
        run.Click("Refresh catalogue");
        Assert.True(Shows("Map folder checked"));
        run.Click("Back");
        // Seven arenas in all, two of them the custom ones, as the Custom filter then shows.
        Assert.True(Shows("Arenas 7") && Shows("Other Isle"));
        run.Click("Custom");
        Assert.True(Shows("Arenas 2") && !Shows("Level1"));
        run.Click("Test Isle");
        Assert.True(Shows("Local only"));
        run.Click("Remove map");
        run.Click("Confirm removal");
        // Confirming removal deletes the ZIP from the Maps folder and drops the arena from the
        // list.
        Assert.False(File.Exists(Path.Combine(maps, "Test Isle.zip")));
        Assert.True(Shows("Arenas 1") && !Shows("Test Isle"));
        // Opened again, the page still leaves the removed arena out.
        run.Click("Back");
        run.Click("Maps");
        run.Click("Custom");
        Assert.True(Shows("Arenas 1") && !Shows("Test Isle"));
        run.Click("All");
        run.Click("Search");
        // Search ignores case: "aster" finds only Asteroid Field.
        Keyboard.current.Type("aster");
        run.Frames(2);
        Assert.True(Shows("Arenas 1") && Shows("Asteroid Field"));
    }
}
