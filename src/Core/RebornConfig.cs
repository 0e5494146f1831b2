/*
 * Reads the framework's settings from a BepInEx config file once, at construction, so later edits
 * to the file apply only when a new instance is built.
 */
using BepInEx.Configuration;

namespace BoplReborn.Core;

/// <summary>Configuration-file values for the framework.</summary>
internal sealed class RebornConfig
{
    internal RebornConfig(ConfigFile config)
    {
        Enabled = config.Bind("General", "Enabled", true, "Enable the framework. Changes apply on restart.").Value;
        LogFingerprint = config.Bind("Compatibility", "LogFingerprint", true, "Log the local compatibility tuple. This does not contact peers.").Value;
        // The synchronized snapshot always starts empty.
        Synchronized = new SyncSettingsSnapshot(System.Array.Empty<SyncSetting>());
    }

    internal bool Enabled { get; }
    internal bool LogFingerprint { get; }
    internal SyncSettingsSnapshot Synchronized { get; }
}
