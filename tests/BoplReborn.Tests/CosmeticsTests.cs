/*
 * End-to-end tests that start the plug-in inside the game and drive the local and online character
 * select screens. They check that a colour preset is saved, comes back after a restart, and paints
 * slimes, trails and clones. They also check that it travels through Steam lobby member data and
 * shows in the team legend. Helpers write the preferences and config files before start, open the
 * lobby, join seats and start a match. Tests in the "plugin" collection run one at a time, as
 * xUnit runs a collection's tests in sequence.
 */
using System;
using System.IO;
using System.Linq;
using BoplFixedMath;
using BoplReborn.Cosmetics;
using BoplReborn.UI;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace BoplReborn.Tests;

[Collection("plugin")]
public class CosmeticsTests
{
    /// <summary>
    /// Preferences file under BepInEx/config, holding seat lines such as seat1=&lt;preset id&gt;
    /// and a teams line.
    /// </summary>
    const string PrefsFile = "boplreborn.cosmetics-v1.txt";
    /// <summary>
    /// Shader property id of _ShadowColor, through which every check reads the painted colour.
    /// </summary>
    static readonly int Shadow = Shader.PropertyToID("_ShadowColor");

    /// <summary>
    /// Single throws unless exactly one preset has the given id.
    /// </summary>
    static Color Pigment(string preset) => CosmeticsModule.ToColor(Palette.Presets.Single(p => p.Id == preset).Pigment);

    // Writes the preferences file and the plug-in's config file before the start.
    static Action<string> Files(string? prefs, string? config = null) => folder =>
    {
        if (prefs != null) File.WriteAllText(Path.Combine(folder, "BepInEx", "config", PrefsFile), prefs);
        if (config != null) PluginRun.Configured(config)(folder);
    };

    // The local lobby from the main menu's Play, with the first seats joined.
    static CharacterSelectBox[] Lobby(PluginRun run, int seats)
    {
        GameObject.Find("Play").GetComponent<CallOnHover>().onClick.Invoke();
        run.Frames(2);
        return Seats(seats);
    }

    /// <summary>
    /// Takes the first seats of the only character select handler and joins each one. Single throws
    /// if the lobby scene has not loaded.
    /// </summary>
    static CharacterSelectBox[] Seats(int seats)
    {
        var boxes = Object.FindObjectsOfType<CharacterSelectHandler>().Single().characterSelectBoxes.Take(seats).ToArray();
        foreach (var box in boxes) box.OnEnterSelect();
        return boxes;
    }

    // Readies the seats on the given teams and starts the match.
    static void Start(PluginRun run, CharacterSelectBox[] boxes, params int[] teams)
    {
        for (int i = 0; i < boxes.Length; i++)
        {
            // Seats beyond the given teams go to team 0, so Start(run, boxes) puts everyone on one
            // team.
            boxes[i].playerInit.team = i < teams.Length ? teams[i] : 0;
            boxes[i].OnEnterReady();
        }
        run.Frames(2);
        run.Click("Start");
        run.Frames(2);
        Assert.Equal("Level1", SceneManager.GetActiveScene().name);
    }

    static SelectColor Selector(CharacterSelectBox box) => box.selectables.OfType<SelectColor>().Single();

    /// <summary>
    /// Reads the renderer's property block rather than its material, so only a per-renderer
    /// override is seen. A renderer with no override gives the default colour, which the check on
    /// the second slime expects.
    /// </summary>
    static Color Painted(Renderer renderer)
    {
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        return block.GetColor(Shadow);
    }

    [Fact]
    public void ColourPickedInTheLobbyIsSavedAndPaintsSlimeTrailAndClonesAfterARestart()
    {
        string saved;
        using (var run = new PluginRun())
        {
            var boxes = Lobby(run, 2);
            SelectColor selector = Selector(boxes[0]);
            // Back from the game's first colour wraps round to the last preset.
            selector.Move(false);
            // The choice is written at once, with no frame run and before any match starts.
            saved = File.ReadAllText(Path.Combine(run.Config, PrefsFile));
            Assert.Contains("seat1=cosmetics.plum-sand", saved);
            Assert.Equal(Pigment("cosmetics.plum-sand"), selector.character.material.GetColor(Shadow));
            // Only the preview material is repainted; the game's own selectedIndex stays at its
            // first colour.
            Assert.Equal(0, selector.selectedIndex);
        }
        // A fresh run whose preferences file is the one saved above, so the colour must come back
        // from disk.
        using (var restarted = new PluginRun(Files(saved)))
        {
            var boxes = Lobby(restarted, 2);
            Assert.Equal(Pigment("cosmetics.plum-sand"), Selector(boxes[0]).character.material.GetColor(Shadow));
            Start(restarted, boxes);
            var slimes = Object.FindObjectsOfType<SlimeController>();
            SlimeController mine = slimes.Single(slime => slime.playerNumber == 1), other = slimes.Single(slime => slime.playerNumber == 2);
            Color expected = Pigment("cosmetics.plum-sand");
            // In the match, the colour is set per renderer on player 1's sprite and trail, while
            // player 2, with no choice, gets no override.
            Assert.Equal(expected, Painted(mine.GetPlayerSprite()));
            Assert.Equal(expected, Painted(mine.GetComponentInChildren<SlimeTrailHandler>().GetComponent<SpriteRenderer>()));
            Assert.Equal(default, Painted(other.GetPlayerSprite()));
            Player player = PlayerHandler.Get().GetPlayer(1);
            // A clone spawned later gets the colour after one frame, on its sprite's shared
            // material and on its trail's property block.
            SlimeController clone = mine.GetPlayerCollision().SpawnClone(player, mine, Vec2.zero);
            restarted.Frames(1);
            Assert.Equal(expected, clone.GetPlayerSprite().sharedMaterial.GetColor(Shadow));
            Assert.Equal(expected, Painted(clone.GetComponentInChildren<SlimeTrailHandler>().GetComponent<SpriteRenderer>()));
            // The game's own material is left as it was.
            Assert.NotEqual(expected, player.Color.GetColor(Shadow));
        }
    }

    [Fact]
    public void PresetTravelsThroughTheLobbyDataToAnotherSeatsPortrait()
    {
        const string Key = "boplreborn.color.v1";
        SteamClient.Init(1686940);
        // The finally block leaves the lobby and shuts the Steam client down even when a check
        // fails, so later tests start without them.
        try
        {
            using var run = new PluginRun(Files("seat1=cosmetics.coral-pop"));
            Lobby lobby = SteamMatchmaking.CreateLobbyAsync().Result!.Value;
            SteamManager.instance.TryJoinLobby(lobby);
            var peer = new Friend(76561198000000002UL, "Peer");
            lobby.AddMember(peer);
            // Member data has the form "<seat>:<preset id>"; the peer advertises seat 1 before the
            // local player goes online.
            lobby.SetMemberData(peer, Key, "1:cosmetics.pool-blue");
            GameObject.Find("Online").GetComponent<CallOnHover>().onClick.Invoke();
            run.Frames(2);
            // Going online publishes the local seat1 preference under the same key.
            Assert.Equal("1:cosmetics.coral-pop", lobby.GetMemberData(new Friend(SteamClient.SteamId), Key));
            CSBox_online box = Object.FindObjectsOfType<CharacterSelectHandler_online>().Single().networkPlayerBoxes[0];
            Material own = box.characters[0].material;
            box.isVisible = true;
            // Making the box visible and tying it to the peer's id lets the next frame paint the
            // peer's preset on the portrait.
            box.connectedPlayer = new SteamConnection { id = peer.Id, Connected = true };
            run.Frames(1);
            Assert.Equal(Pigment("cosmetics.pool-blue"), box.characters[0].material.GetColor(Shadow));
            // A value that is no preset clears the peer's choice once the lobby is read again.
            lobby.SetMemberData(peer, Key, "1:custom.ff635a");
            run.Frames(30);
            // Assert.Same: the box gets back the very material it had before, not a repainted
            // copy.
            Assert.Same(own, box.characters[0].material);
        }
        finally
        {
            SteamManager.instance.LeaveLobby();
            SteamClient.Shutdown();
        }
    }

    [Fact]
    public void CorruptPreferencesFallBackToTheDefaults()
    {
        // The teams line makes the whole file invalid, so the seat1 line, valid on its own, is
        // dropped as well.
        using var run = new PluginRun(Files("seat1=cosmetics.plum-sand\nteams=1,1\n"));
        Assert.Contains("component=cosmetics.local event=preferences_invalid using_defaults=true", run.Log);
        SelectColor selector = Selector(Lobby(run, 1)[0]);
        // With the defaults, the preview keeps the game's first colour material.
        Assert.Same(selector.playerColors[0].playerMaterial, selector.character.material);
    }

    [Fact]
    public void BracketsTurnAPickToACustomColourThatLastsOneSession()
    {
        string saved;
        using (var run = new PluginRun())
        {
            SelectColor selector = Selector(Lobby(run, 1)[0]);
            selector.Move(false);
            // RightBracket after the pick turns it into a custom colour, saved under a custom. id
            // that Palette still resolves.
            Keyboard.current.Press(Key.RightBracket);
            run.Frames(2);
            saved = File.ReadAllText(Path.Combine(run.Config, PrefsFile));
            // Takes the first line after the seat1= prefix; Trim drops any trailing carriage
            // return or space.
            string id = saved.Split('\n')[0].Substring("seat1=".Length).Trim();
            Assert.True(Palette.TryResolve(id, out uint custom) && id.StartsWith("custom."), saved);
            Assert.NotEqual(Pigment("cosmetics.plum-sand"), CosmeticsModule.ToColor(custom));
            Assert.Equal(CosmeticsModule.ToColor(custom), selector.character.material.GetColor(Shadow));
        }
        using (var restarted = new PluginRun(Files(saved)))
        {
            SelectColor selector = Selector(Lobby(restarted, 1)[0]);
            // After a restart the custom id is not applied, so the seat falls back to the game's
            // first colour.
            Assert.Same(selector.playerColors[0].playerMaterial, selector.character.material);
        }
    }

    /// <summary>
    /// Legend rows are the direct children of every CosmeticHud, so the array is empty when no
    /// legend exists.
    /// </summary>
    static Transform[] Legend() => Object.FindObjectsOfType<CosmeticHud>().SelectMany(hud => hud.transform.Cast<Transform>()).ToArray();
    static string Label(Transform row) => row.Find("Label").GetComponent<TextMeshProUGUI>().text;
    static Color Swatch(Transform row) => row.Find("Swatch").GetComponent<Image>().color;

    [Fact]
    public void TeamLegendFollowsItsOptions()
    {
        // GameMode is global game state, so the finally block sets it back to FFA for the other
        // tests.
        Settings.Get().GameMode = GameModeSelection.Teams;
        try
        {
            using (var run = new PluginRun(Files(null, "[Cosmetics.Teams]\nAccessibleSymbols = true\nTeam2Swatch = 7\n")))
            {
                // Three seats on teams 0, 1 and 1 give one row per team in use, each naming its
                // players.
                Start(run, Lobby(run, 3), 0, 1, 1);
                Transform[] rows = Legend();
                Assert.Equal(new[] { "Team 1", "Team 2" }, rows.Select(row => row.name));
                Assert.Equal("● Red  P1", Label(rows[0]));
                // AccessibleSymbols puts a symbol before the colour name, and Team2Swatch = 7
                // gives team 2 the Cyan swatch.
                Assert.Equal("◇ Cyan  P2 P3", Label(rows[1]));
                Assert.Equal(CosmeticsModule.ToColor(0x42CAD7), Swatch(rows[1]));
                Assert.NotNull(rows[1].GetComponent<Image>());
                // Back in the lobby and into a game without teams: no legend.
                GameSessionHandler.LeaveGame(false, false);
                run.Frames(2);
                Settings.Get().GameMode = GameModeSelection.FFA;
                // Seats rejoins the same three boxes without reopening the menu.
                Start(run, Seats(3));
                Assert.Empty(Legend());
            }
            Settings.Get().GameMode = GameModeSelection.Teams;
            // Team 3 shares team 2's swatch, so the saved mapping is kept.
            using (var run = new PluginRun(Files("teams=4,5,6,7\n", "[Cosmetics.Teams]\nTeam1Swatch = 0\nTeam2Swatch = 1\nTeam3Swatch = 1\nTeam4Swatch = 3\n")))
            {
                // The saved line maps team 1 to swatch 4 and team 2 to swatch 5, seen below as
                // Purple and Orange.
                Assert.Contains("event=duplicate_team_swatches using_saved_mapping=true", run.Log);
                Start(run, Lobby(run, 2), 0, 1);
                Transform[] rows = Legend();
                // Without AccessibleSymbols the labels carry no symbol, and the rows have no Image
                // of their own.
                Assert.Equal(new[] { "Purple  P1", "Orange  P2" }, rows.Select(Label));
                Assert.Equal(CosmeticsModule.ToColor(0xA378E3), Swatch(rows[0]));
                Assert.Null(rows[0].GetComponent<Image>());
            }
            using (var run = new PluginRun(Files(null, "[Cosmetics.Teams]\nClassicDisplay = true\n")))
            {
                // ClassicDisplay turns the legend off even in a Teams match.
                Start(run, Lobby(run, 2), 0, 1);
                Assert.Empty(Legend());
            }
        }
        finally { Settings.Get().GameMode = GameModeSelection.FFA; }
    }
}
