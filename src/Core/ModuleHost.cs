/*
 * Starts a set of modules once, in ascending Order with ties broken by ordinal Id, and keeps only
 * those whose Initialize succeeded. Each outcome goes to the report callback as module id, event
 * name and error; a failing module is disposed and dropped without stopping the rest. Session
 * clearing and disposal walk the list backwards, reversing start order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BoplReborn.Core;

internal interface IRebornModule : IDisposable {
    string Id { get; }
    int Order { get; }
    void Initialize();
    void ClearSession();
}

internal sealed class ModuleHost : IDisposable {
    readonly Action<string, string, Exception> report;
    readonly List<IRebornModule> active = new();
    bool started;
    bool disposed;
    internal bool HasActiveModules => active.Count != 0;

    internal ModuleHost(Action<string, string, Exception> report) {
        this.report = report;
    }

    internal void Initialize(IEnumerable<IRebornModule> modules) {
        // The duplicate check below runs before started is set, so a rejected module set leaves
        // the host startable.
        if (started || disposed) throw new InvalidOperationException("Module host cannot be started again.");
        var ordered = modules.OrderBy(module => module.Order).ThenBy(module => module.Id, StringComparer.Ordinal).ToArray();
        if (ordered.Select(module => module.Id).Distinct(StringComparer.Ordinal).Count() != ordered.Length) throw new ArgumentException("Duplicate module ID.", nameof(modules));
        started = true;
        foreach (var module in ordered) {
            try {
                module.Initialize();
                active.Add(module);
                report(module.Id, "initialized", null);
            } catch (Exception error) {
                report(module.Id, "initialization_failed", error);
                Close(module);
            }
        }
    }

    internal void ClearSession() {
        for (var index = active.Count - 1; index >= 0; index--) {
            var module = active[index];
            try {
                module.ClearSession();
            } catch (Exception error) {
                active.RemoveAt(index);
                report(module.Id, "session_cleanup_failed", error);
                Close(module);
            }
        }
    }

    public void Dispose() {
        disposed = true;
        // Close reports and swallows each Dispose error, so every module still gets its turn.
        for (var index = active.Count - 1; index >= 0; index--) Close(active[index]);
        active.Clear();
    }

    private void Close(IRebornModule module) {
        try { module.Dispose(); }
        catch (Exception error) { report(module.Id, "shutdown_failed", error); }
    }
}
