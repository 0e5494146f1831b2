/*
 * Runs the plug-in inside the HostExample host and checks its start-up from outside: the log
 * lines, the config file it writes, the active scene, and the Harmony patch owners it leaves. A
 * normal run patches under ids starting with boplreborn and removes them all on quit. A changed
 * game assembly, or Enabled = false in the config, stops it before it patches anything.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using HostExample;
using Xunit;

namespace BoplReborn.Tests;

/// <summary>
/// The shared collection makes xUnit run these tests one at a time, since they share process-wide
/// patches and scene state.
/// </summary>
[Collection("plugin")]
public class StartTests
{
    [Fact]
    public void StartsInstallsLogsItsFingerprintAndStopsOnQuit()
    {
        var run = new PluginRun();
        using (run)
        {
            Assert.Contains("component=core event=initialized", run.Log);
            Assert.Contains("component=compatibility event=local game=2.5.1", run.Log);
            Assert.Contains("boplreborn.core.session", PatchOwners());
            var config = File.ReadAllText(Path.Combine(run.Config, PluginRun.CoreConfig));
            Assert.Contains("[General]", config);
            Assert.Contains("LogFingerprint", config);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        }
        // The stopped event is written when the run is disposed, so it is read from FinalLog after
        // the using block.
        Assert.Contains("component=core event=stopped", run.FinalLog);
        Assert.Empty(PatchOwners());
    }

    // The plug-in's own Harmony ids, beside the host's and the other plug-ins'.
    static string[] PatchOwners() => HarmonyLib.Harmony.GetAllPatchedMethods()
        .SelectMany(method => HarmonyLib.Harmony.GetPatchInfo(method).Owners).Where(owner => owner.StartsWith("boplreborn")).Distinct().ToArray();

    [Fact]
    public void AnotherGameBuildIsRefused()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var build = Path.Combine(folder, "other-build.dll");
        // One appended byte makes the assembly differ from the supported build, and that is enough
        // to refuse it.
        File.WriteAllBytes(build, File.ReadAllBytes(typeof(GameSessionHandler).Assembly.Location).Append((byte)0).ToArray());
        HostRun.Start(folder, build, new string[0]);
        try
        {
            var log = File.ReadAllText(Path.Combine(folder, "BepInEx", "LogOutput.log"));
            Assert.Contains("component=core event=unsupported_build", log);
            Assert.DoesNotContain("event=initialized", log);
            Assert.Empty(PatchOwners());
        }
        finally
        {
            // Quitting in finally stops the host and removes the temp folder even when an
            // assertion fails.
            HostRun.Quit();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void DisabledByConfigInstallsNothing()
    {
        using var run = new PluginRun(PluginRun.Configured("[General]\nEnabled = false\n"));
        Assert.Contains("event=disabled_by_config", run.Log);
        Assert.DoesNotContain("event=initialized", run.Log);
        Assert.Empty(PatchOwners());
    }
}
