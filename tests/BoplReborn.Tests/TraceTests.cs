/*
 * Checks the tick trace, a text file with one entry per line. It opens with a header naming the
 * format and a 64-digit hex hash of the game assembly. Scene lines then open numbered segments,
 * tick lines carry a tick number and a 16-digit hex checksum, and an end line gives the reason and
 * the number of tick lines. The trace is driven through the plug-in config, through
 * TickTraceModule with a sample limit, and directly through TickTrace on a StringWriter. The last
 * test covers the arena performance log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BoplFixedMath;
using BoplReborn.Core;
using BoplReborn.Fixes;
using HostExample;
using Xunit;
using Object = UnityEngine.Object;

namespace BoplReborn.Tests;

[Collection("plugin")]
public class TraceTests
{
    static readonly string Hash = new('a', 64);

    static PluginRun Start(string config) => new(PluginRun.Configured(config));

    /// <summary>
    /// The scene name is written as Base64 of its UTF-8 bytes, so a tab in a name cannot split the
    /// line.
    /// </summary>
    static string Scene(int segment, string name) => $"scene\t{segment}\t{Convert.ToBase64String(Encoding.UTF8.GetBytes(name))}";

    [Fact]
    public void TracedMatchLeavesATraceFileInTheConfigFolder()
    {
        using var run = Start("[Fixes]\nTickTrace = true\n");
        MapTests.StartLocalMatch(run);
        run.Frames(10);
        // The second player falls: the round ends, the next level loads and a new segment starts.
        PlayerHandler.Get().PlayerList()[1].IsAlive = false;
        run.Frames(10);
        var next = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        HostRun.Quit();
        var lines = File.ReadAllLines(Path.Combine(run.Config, "boplreborn.ticks-2.5.1.txt"));
        using (var game = File.OpenRead(typeof(GameSessionHandler).Assembly.Location))
            Assert.Equal("boplreborn-ticks-v1\t" + Convert.ToHexStringLower(SHA256.HashData(game)), lines[0]);
        Assert.Equal(Scene(1, "Level1"), lines[1]);
        Assert.Contains(Scene(2, next), lines);
        var ticks = lines.Where(line => line.StartsWith("tick")).ToArray();
        Assert.All(ticks, line => Assert.Matches(@"^tick\t\d+\t[0-9a-f]{16}$", line));
        // Only four lines are not ticks: the header, the two scene lines and the end line.
        Assert.Equal(lines.Length - 4, ticks.Length);
        Assert.Equal("end\tshutdown\t" + ticks.Length, lines[^1]);
    }

    // A match traced by the module itself, from the same start as a fresh process: the stand-in's
    // random state and tick count back at their first values.
    static string[] Trace(int limit, Action? change = null)
    {
        using var run = Start("");
        var path = Path.Combine(run.Config, "trace.txt");
        var reports = new List<string>();
        using (var module = new TickTraceModule(path, Hash, limit, (_, what, _) => reports.Add(what)))
        {
            module.Initialize();
            // Resetting both values before the match makes repeated calls trace identical ticks,
            // rather than continuing from the previous run's state.
            Updater.RandomState = 1;
            Updater.SimulationTicks = 0;
            MapTests.StartLocalMatch(run);
            change?.Invoke();
            run.Frames(20);
        }
        // The report callback gets limit_reached with the sample count once sampling stops.
        Assert.Contains("limit_reached samples=" + limit, reports);
        return File.ReadAllLines(path);
    }

    [Fact]
    public void TheSameMatchTracesTheSameChecksumsAMovedPlayerChangesThemAndTheLimitStopsSampling()
    {
        var first = Trace(12);
        Assert.Equal(12, first.Count(line => line.StartsWith("tick")));
        Assert.Equal("end\tlimit\t12", first[^1]);
        Assert.Equal(first, Trace(12));
        var moved = Trace(12, () => Object.FindObjectsOfType<PlayerBody>()[0].position += new Vec2(Fix.One, Fix.Zero));
        // The last line is the end line, so [^2] is the final tick. Moving the first player one
        // unit along x changes its checksum.
        Assert.NotEqual(first[^2], moved[^2]);
    }

    [Fact]
    public void TraceTagsEachSegmentAndStopsAtItsLimit()
    {
        var text = new StringWriter();
        var trace = new TickTrace(text, Hash, 4);
        // Checksums are written as 16 lowercase hex digits, so 255 becomes 00000000000000ff.
        trace.Record("Level1", 5, 255);
        trace.Record("Level1", 6, 1);
        // A tick count that goes back is a reset in the same process: a new segment.
        trace.Record("Level\t2", 2, 2);
        // ClearSession opens a new segment even though tick 3 does not go back.
        trace.ClearSession();
        trace.Record("Level3", 3, 3);
        // Four tick lines reach the limit of 4. A further Record throws, and Close writes the
        // reason with the count of 4.
        Assert.True(trace.AtLimit);
        Assert.Throws<InvalidOperationException>(() => trace.Record("Level3", 4, 4));
        trace.Close("limit");
        trace.Dispose();
        Assert.Equal(new[] { "boplreborn-ticks-v1\t" + Hash, Scene(1, "Level1"), "tick\t5\t00000000000000ff", "tick\t6\t0000000000000001",
            Scene(2, "Level\t2"), "tick\t2\t0000000000000002", Scene(3, "Level3"), "tick\t3\t0000000000000003", "end\tlimit\t4" },
            text.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        // The hash must be lowercase hex; the same digits in upper case are refused.
        Assert.Throws<ArgumentException>(() => new TickTrace(new StringWriter(), Hash.ToUpperInvariant(), 1));
    }

    [Fact]
    public void ArenaPerformanceLogsEveryTenSecondsOfAMatch()
    {
        using var run = Start("[Development.Training]\nArenaPerformance = true\n");
        MapTests.StartLocalMatch(run);
        // At a quarter second per frame, 36 frames are nine seconds and log nothing. Four more
        // reach ten seconds and the first arena_perf line, with about 40 samples at 4 fps.
        HostRun.RunFrames(36, 0.25f);
        Assert.DoesNotContain("arena_perf", run.Log);
        HostRun.RunFrames(4, 0.25f);
        Assert.Matches(@"event=arena_perf id=Level1 mode=classic samples=4\d seconds=10\.\d\d fps=4\.\d .* physics_ticks=[1-9]\d* ", run.Log);
    }
}
