using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BoplReborn.Abilities;
using BoplReborn.Core;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace BoplReborn.Fixes;

/// <summary>
/// The modules that work on the unmodified game, each behind its own config entry.
/// </summary>
internal static class VanillaFixes
{
    internal static void AddEnabled(ICollection<IRebornModule> modules, ConfigFile config, string configPath,
        string gameVersion, string assemblyHash, Action<string, string, Exception> report)
    {
        if (config.Bind("Fixes", "TickTrace", false,
            "Write a checksum of every simulation tick of each match to the config folder. Restart required.").Value)
            modules.Add(new TickTraceModule(Path.Combine(configPath, "boplreborn.ticks-" + gameVersion + ".txt"),
                assemblyHash, TickTraceModule.DefaultLimit, report));
    }
}

/// <summary>
/// Samples the simulation after every tick of a running match into a TickTrace: the fixed-point
/// transforms and the random state, then the plug-in's own combat state. A new segment starts at
/// each match boundary.
/// </summary>
internal sealed class TickTraceModule : IRebornModule
{
    // About an hour of ticks at 60 per second, so a forgotten trace cannot fill the disk.
    internal const int DefaultLimit = 216000;
    private static TickTraceModule? active;
    private readonly string path;
    private readonly string gameHash;
    private readonly int limit;
    private readonly Action<string, string, Exception> report;
    private readonly Harmony harmony = new("boplreborn.fixes.trace");
    private readonly List<FixedTransformSample> samples = new();
    private TickTrace? trace;
    private int lastTick = -1;

    public string Id => "fixes.tick-trace";
    public int Order => 100;

    internal TickTraceModule(string path, string gameHash, int limit, Action<string, string, Exception> report)
    {
        this.path = path; this.gameHash = gameHash; this.limit = limit; this.report = report;
    }

    public void Initialize()
    {
        var tick = AccessTools.DeclaredMethod(typeof(Updater), "TickSimulation")
            ?? throw new MissingMethodException("Updater.TickSimulation");
        trace = new TickTrace(new StreamWriter(path, false), gameHash, limit);
        // A failed patch leaves the trace to Dispose, which the module host calls.
        harmony.Patch(tick, postfix: new HarmonyMethod(typeof(TickTraceModule), nameof(AfterTick)));
        active = this;
        report(Id, "tracing path=" + path, null);
    }

    public void ClearSession()
    {
        trace?.ClearSession();
        lastTick = -1;
    }

    private static void AfterTick() => active?.Sample();

    private void Sample()
    {
        // Only a running match is traced, once per tick, and no sample goes past the limit.
        if (trace is null || GameSession.inMenus || Updater.SimulationTicks == lastTick) return;
        if (trace.AtLimit)
        {
            trace.Close("limit");
            report(Id, "limit_reached samples=" + limit, null);
            trace = null;
            return;
        }
        lastTick = Updater.SimulationTicks;
        samples.Clear();
        foreach (var transform in UnityEngine.Object.FindObjectsOfType<FixTransform>())
            samples.Add(new FixedTransformSample(transform.position.x.m_rawValue, transform.position.y.m_rawValue,
                transform.rotation.m_rawValue, transform.Scale.m_rawValue));
        var sum = new SimulationChecksum(TransformChecksum.Compute(samples, Updater.RandomState));
        AbilitySession.SampleCombat(ref sum);
        trace.Record(SceneManager.GetActiveScene().name, lastTick, sum.Value);
    }

    public void Dispose()
    {
        if (active == this) active = null;
        harmony.UnpatchSelf();
        trace?.Dispose();
        trace = null;
    }
}
