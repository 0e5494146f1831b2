using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HostExample;

/// <summary>
/// Does the loader's and the engine's part at the start: lays out a run folder, puts the plug-ins
/// into BepInEx/plugins, lets the loader start them, loads the main menu and runs frames.
/// </summary>
public static class HostRun
{
    static readonly string[] Plugins = { "BoplReborn.dll", "Entwined.dll", "MapMaker.dll" };
    static Harmony? gate;
    static string standInBuild = "";

    // A test may leave some stand-in plug-ins out, as a player who never installed them.
    public static void Start(string runFolder, params string[] leaveOut) => Start(runFolder, null, leaveOut);

    // A test may also lay out another game build than the stand-in's, as a player on another version.
    public static void Start(string runFolder, string? gameBuild, string[] leaveOut)
    {
        var managed = Path.Combine(runFolder, "Game_Data", "Managed");
        Directory.CreateDirectory(managed);
        Directory.CreateDirectory(Path.Combine(runFolder, "BepInEx", "config"));
        var plugins = Path.Combine(runFolder, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        var game = typeof(GameSessionHandler).Assembly.Location;
        File.Copy(gameBuild ?? game, Path.Combine(managed, "Assembly-CSharp.dll"), true);
        foreach (var plugin in Plugins.Except(leaveOut)) File.Copy(Path.Combine(AppContext.BaseDirectory, plugin), Path.Combine(plugins, plugin), true);
        Application.dataPath = Path.Combine(runFolder, "Game_Data");
        Paths.SetRoot(runFolder);
        using (var stream = File.OpenRead(game)) standInBuild = Convert.ToHexStringLower(SHA256.HashData(stream));
        AnswerBuildGate(LoadPlugin(Path.Combine(plugins, "BoplReborn.dll")));
        if (SceneManager.sceneCountInBuildSettings == 0) GameScenes.Register();
        Chainloader.Start();
        SceneManager.LoadScene("MainMenu");
        RunFrames(2);
    }

    public static void RunFrames(int count, float deltaTime = 1f / 60f)
    {
        for (var frame = 0; frame < count; frame++) PlayerLoop.RunFrame(deltaTime);
    }

    public static void Quit()
    {
        Application.Quit();
        Chainloader.Stop();
        gate?.UnpatchSelf();
        gate = null;
    }

    // The plug-in may already be loaded (a test references it); then that copy is the one started.
    static Assembly LoadPlugin(string path) =>
        AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == "BoplReborn") ?? Assembly.LoadFrom(path);

    // The plug-in starts only on the one game build it was made for, by the SHA-256 of the game's
    // assembly. No stand-in can carry the real build's hash, so the host answers that one call for
    // the stand-in build it laid out, and for nothing else.
    static void AnswerBuildGate(Assembly plugin)
    {
        var matches = plugin.GetType("BoplReborn.Core.BuildCompatibility", true)!.GetMethod("Matches", BindingFlags.Static | BindingFlags.NonPublic)!;
        gate = new Harmony("host.build-gate");
        gate.Patch(matches, prefix: new HarmonyMethod(typeof(HostRun), nameof(StandInBuild)));
    }

    static bool StandInBuild(string assemblySha256, string unity, ref bool __result)
    {
        if (assemblySha256 != standInBuild || unity != Application.unityVersion) return true;
        __result = true;
        return false;
    }
}
