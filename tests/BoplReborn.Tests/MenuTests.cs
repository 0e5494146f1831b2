/*
 * Tests the rebuilt main menu, the information overlay, the per-match module reset, and a run with
 * none of the optional integrations. Input comes through the simulated Mouse and Keyboard devices
 * or by invoking CallOnHover events. Covered checks that every label the plug-in styled survives
 * its font's glyph filter unchanged. The menu tests change the global Language setting, so each
 * restores English in a finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoplReborn.Abilities;
using BoplReborn.Core;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace BoplReborn.Tests;

[Collection("plugin")]
public class MenuTests
{
    static MainMenu Menu => GameObject.Find("mainMenu_leaveACTIVE").GetComponent<MainMenu>();
    /// <summary>
    /// GameObject.Find only returns active objects, so this is null whenever the overlay is closed.
    /// </summary>
    static GameObject? Overlay => GameObject.Find("Reborn information");


    /// <summary>
    /// GetWorldCorners fills the corners bottom-left, top-left, top-right, bottom-right, so index 1
    /// gives the top edge.
    /// </summary>
    static float Top(RectTransform rect) { var corners = new Vector3[4]; rect.GetWorldCorners(corners); return corners[1].y; }

    static string[] Texts(GameObject root) => root.GetComponentsInChildren<TextMeshProUGUI>().Select(label => label.text).ToArray();

    // Every label the plug-in styled keeps its text through the font's glyph filter: no letter becomes "?".
    static void Covered(GameObject root)
    {
        // Only labels with a preprocessor were styled by the plug-in. Requiring at least one stops
        // the check from passing on an empty set.
        var styled = root.GetComponentsInChildren<TextMeshProUGUI>().Where(label => label.textPreprocessor != null).ToArray();
        Assert.NotEmpty(styled);
        foreach (var label in styled)
            Assert.Equal(label.text, label.textPreprocessor.PreprocessText(label.text));
    }

    /// <summary>
    /// Applies the config writer from Configured directly to the given folder.
    /// </summary>
    static void Configure(string folder, string text) => PluginRun.Configured(text)(folder);

    [Fact]
    public void HomeScreenIsRebuiltAndItsButtonsAnswerMouseAndAccept()
    {
        using var run = new PluginRun();
        try
        {
            Assert.NotNull(GameObject.Find("Approved Reborn logo").GetComponent<Image>().sprite);
            Assert.Equal("Bopl Reborn 0.12.0-rc4-40\nBopl Battle 2.5.1", GameObject.Find("Bopl Battle Reborn").GetComponentInChildren<TextMeshProUGUI>().text);
            foreach (var added in new[] { "Mod settings", "Maps", "Get maps", "Create a map", "Community", "Info" })
                Assert.True(GameObject.Find(added).activeInHierarchy, added);
            Assert.NotNull(GameObject.Find("Info").transform.Find("SelectionBorder(Clone)/Document").GetComponent<Image>().sprite);
            Assert.False(Menu.transform.Find("invite friend").gameObject.activeSelf);
            Assert.False(GameObject.Find("version").GetComponent<TextMeshProUGUI>().enabled);
            var play = GameObject.Find("Play").GetComponentInChildren<TextMeshProUGUI>();
            Assert.Equal("Local game", play.text);
            // Cyrillic passes through unchanged, so the font covers it.
            Assert.Equal("Bopl Reborn: Локальная игра", play.textPreprocessor.PreprocessText("Bopl Reborn: Локальная игра"));
            // A glyph the font lacks is drawn as one "?", even when it takes two UTF-16 units.
            Assert.Equal("a?b", play.textPreprocessor.PreprocessText("a\U0001F600b"));

            // Mouse: a click on the Info frame opens the overlay and disables the menu; Escape closes it.
            Mouse.current.Click(PluginRun.Centre(GameObject.Find("Info")));
            run.Frames(3);
            Assert.NotNull(Overlay);
            Assert.False(Menu.IsEnabled);
            Keyboard.current.Tap(Key.Escape);
            run.Frames(3);
            Assert.Null(Overlay);
            Assert.True(Menu.IsEnabled);

            // Keyboard: Down wraps from Info, the last of the rebuilt order, to Play; Up comes back and Accept opens it.
            Mouse.current.MoveTo(Vector2.zero);
            Keyboard.current.Tap(Key.DownArrow);
            run.Frames(2);
            Keyboard.current.Tap(Key.UpArrow);
            run.Frames(2);
            Keyboard.current.Tap(Key.Enter);
            run.Frames(2);
            Assert.NotNull(Overlay);
            Keyboard.current.Tap(Key.Escape);
            run.Frames(3);

            // The stock Language button, hovered and clicked through its CallOnHover, relabels the rebuilt menu.
            var language = GameObject.Find("LanguageSelector").GetComponent<CallOnHover>();
            language.onHover.Invoke();
            language.onClick.Invoke();
            run.Frames(1);
            Assert.Equal("Локальная игра", play.text);
            Covered(Menu.gameObject);
        }
        finally { Settings.Get().Language = Language.EN; }
    }

    [Fact]
    public void InfoOverlayShowsChangelogAndAboutAndEasesTheWheel()
    {
        using var run = new PluginRun();
        try
        {
            GameObject.Find("Info").GetComponent<CallOnHover>().onClick.Invoke();
            run.Frames(2);
            var shown = Texts(Overlay!);
            string[] notes;
            using (var reader = new StreamReader(typeof(RebornPlugin).Assembly.GetManifestResourceStream("Reborn.Changelog.md")!))
                notes = reader.ReadToEnd().Split('\n').Where(line => line.StartsWith("- ")).ToArray();
            Assert.NotEmpty(notes);
            Assert.Contains("0.12.0-rc4-40", shown);
            // Only the English part, before the marker, is shown in English.
            foreach (var note in notes) Assert.Contains(note[..note.IndexOf(" <!-- ru: ")], shown);
            Covered(Overlay!);
            // The changelog, shorter than its view, starts at the view's top.
            var scroll = Overlay!.GetComponentInChildren<InformationScroll>();
            // The tops are compared to one decimal place.
            Assert.Equal(Top(scroll.viewport), Top(scroll.content), 1);

            Mouse.current.Click(PluginRun.Centre(Overlay!.transform.Find("Information card/About").gameObject));
            run.Frames(3);
            shown = Texts(Overlay!);
            Assert.Contains("Welcome to Bopl Reborn", shown);
            Assert.Contains("New abilities", shown);
            Assert.Contains("Time Anchor", shown);
            Covered(Overlay!);

            // One wheel notch glides over several frames instead of jumping.
            Assert.Equal(1f, scroll.verticalNormalizedPosition);
            Mouse.current.MoveTo(PluginRun.Centre(scroll.gameObject));
            Mouse.current.Scroll(new Vector2(0, -1));
            var positions = new List<float>();
            for (var frame = 0; frame < 6; frame++) { run.Frames(1); positions.Add(scroll.verticalNormalizedPosition); }
            Assert.True(positions[0] < 1f);
            for (var frame = 1; frame < positions.Count; frame++) Assert.True(positions[frame] < positions[frame - 1]);
            // The first frame covers less than half the total distance, so the scroll glides
            // rather than jumps.
            Assert.True(1f - positions[0] < (1f - positions[^1]) / 2);

            // In Russian the Changelog tab shows each note's translation.
            Settings.Get().Language = Language.RU;
            Mouse.current.Click(PluginRun.Centre(Overlay!.transform.Find("Information card/Changelog").gameObject));
            run.Frames(3);
            shown = Texts(Overlay!);
            // 9 is the length of "<!-- ru: ", so the slice is the translation between the marker
            // and " -->".
            foreach (var note in notes) Assert.Contains("- " + note[(note.IndexOf("<!-- ru: ") + 9)..note.LastIndexOf(" -->")], shown);
            Covered(Overlay!);
            Mouse.current.Click(PluginRun.Centre(Overlay!.transform.Find("Information card/About").gameObject));
            run.Frames(3);
            Assert.Contains("Знакомьтесь: Bopl Reborn", Texts(Overlay!));
            Covered(Overlay!);
        }
        finally { Settings.Get().Language = Language.EN; }
    }

    [Fact]
    public void ModuleStateIsClearedAtEachMatchBoundaryAndSceneChange()
    {
        // The tick trace is the module whose session state shows: it stays buffered between boundaries, and each
        // clear flushes it.
        using var run = new PluginRun(folder => Configure(folder, "[Fixes]\nTickTrace = true\n"));
        string Trace()
        {
            // The plug-in keeps the trace open for writing, so it must be read with ReadWrite
            // sharing.
            using var stream = new FileStream(Path.Combine(run.Config, "boplreborn.ticks-2.5.1.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }
        // The prefix of the trace line for the current tick, used to check whether it has been
        // flushed.
        string LastTick() => "tick\t" + Updater.SimulationTicks + "\t";
        SceneManager.LoadScene("Level1");
        run.Frames(5);
        // Five frames in, the current tick is still buffered and absent from the file.
        Assert.DoesNotContain(LastTick(), Trace());
        GameSessionHandler.instance.prepareNextlevel();
        // prepareNextlevel is a match boundary, so the buffered ticks are flushed.
        Assert.Contains(LastTick(), Trace());
        run.Frames(5);
        // A scene change on its own also clears it.
        var beforeChange = LastTick();
        SceneManager.LoadScene("Level1");
        run.Frames(5);
        Assert.Contains(beforeChange, Trace());
        // The reload flushed the earlier tick, while the ticks since then are still buffered.
        Assert.DoesNotContain(LastTick(), Trace());
        GameSessionHandler.LeaveGame(false, false);
        Assert.Contains(LastTick(), Trace());
    }

    [Fact]
    public void AbsentIntegrationsTakeTheirOwnPathsAndTheRestRuns()
    {
        // None of the bot, soundtrack, preview, expanded-lobby or Shift plug-ins is installed here.
        using var run = new PluginRun(folder => Configure(folder, "[Development.Online]\nEnableD10 = true\n"));
        SteamManager.instance.dlc.SetOwnedForTest(true);
        SceneManager.LoadScene("CharacterSelect");
        run.Frames(3);
        // No bot plug-in is installed, so the lobby has no bots.
        Assert.Null(AbilitySession.LobbyBots);
        var handler = UnityEngine.Object.FindObjectsOfType<CharacterSelectHandler>().Single();
        foreach (var box in handler.characterSelectBoxes.Take(2)) { box.OnEnterSelect(); box.OnEnterReady(); }
        run.Frames(2);
        run.Click("Start");
        run.Frames(5);
        Assert.Equal("Level1", SceneManager.GetActiveScene().name);
        GameSessionHandler.LeaveGame(false, true);
        SceneManager.LoadScene("MainMenu");
        run.Frames(2);
        GameObject.Find("Online").GetComponent<CallOnHover>().onClick.Invoke();
        run.Frames(3);
        Assert.Equal("ChSelect_online", SceneManager.GetActiveScene().name);
        Assert.False(MoreSongsIntegration.Available);
        // Without the expanded-lobby and preview plug-ins, both lookups return null instead of
        // failing.
        Assert.Null(BwfNetwork.MenuCapacity);
        Assert.Null(ArenaPreviewLibrary.Find());
        var log = run.Log;
        // The extended catalogue built every ability's art, with the native pager since Shift is absent.
        Assert.Contains("event=catalog_ready index=-1 count=58 pager=native", log);
        Assert.Contains("event=random_pool_frozen count=56 reborn=27", log);
        // The absent integrations must not log any error or warning.
        Assert.DoesNotContain("[Error", log);
        Assert.DoesNotContain("[Warning", log);
    }
}
