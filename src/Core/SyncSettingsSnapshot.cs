/*
 * Reduces a set of settings to one hash that does not depend on the order in which the settings
 * were supplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace BoplReborn.Core
{
    internal sealed class SyncSettingsSnapshot
    {
        internal string Hash { get; }
        internal SyncSettingsSnapshot(IEnumerable<SyncSetting> settings)
        {
            SortedDictionary<string, SyncSetting> sorted =
                new SortedDictionary<string, SyncSetting>(StringComparer.Ordinal);
            // A repeated key throws rather than letting one value silently replace another.
            foreach (SyncSetting setting in settings)
                if (!sorted.TryAdd(setting.Key, setting))
                    throw new ArgumentException("Duplicate synchronized setting: "
                        + setting.Key, "settings");
            // Each setting adds its key, type and value, in ordinal key order.
            Hash = CanonicalData.Hash("boplreborn.sync-settings.v1",
                sorted.Values.SelectMany(setting =>
                    new[] { setting.Key, setting.Type, setting.Value }));
        }
    }
}
