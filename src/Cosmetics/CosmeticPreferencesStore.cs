using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BoplReborn.Cosmetics;

/// <summary>
/// Keeps CosmeticPreferences in a plain text file, one "key=value" line each: seat1..seat4 (a
/// colour id or empty), teams (four distinct swatch indices), classic and accessible.
/// </summary>
internal sealed class CosmeticPreferencesStore
{
    readonly string path;

    internal CosmeticPreferencesStore(string path) => this.path = path;

    /// <summary>
    /// A missing file gives the defaults. A file with any line that does not parse also gives the
    /// defaults, with invalid set, so nothing half-read is used.
    /// </summary>
    internal CosmeticPreferences Load(out bool invalid)
    {
        invalid = false;
        if (!File.Exists(path))
            return new CosmeticPreferences();
        CosmeticPreferences loaded = new();
        foreach (string line in File.ReadAllLines(path))
        {
            if (line.Trim().Length == 0)
                continue;
            int split = line.IndexOf('=');
            if (split < 0 || !Apply(loaded, line.Substring(0, split).Trim(), line.Substring(split + 1).Trim()))
            {
                invalid = true;
                return new CosmeticPreferences();
            }
        }
        return loaded;
    }

    static bool Apply(CosmeticPreferences target, string key, string value)
    {
        if (key.Length == 5 && key.StartsWith("seat", StringComparison.Ordinal) && key[4] >= '1' && key[4] <= '4')
        {
            target.Personal[key[4] - '1'] = value.Length == 0 ? null : value;
            return value.Length == 0 || Palette.TryResolve(value, out _);
        }
        switch (key)
        {
            case "classic": return bool.TryParse(value, out target.Classic);
            case "accessible": return bool.TryParse(value, out target.Accessible);
            case "teams":
                string[] parts = value.Split(',');
                int[] teams = new int[parts.Length];
                for (int team = 0; team < parts.Length; team++)
                    if (!int.TryParse(parts[team].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out teams[team]) || teams[team] >= Palette.Teams.Count)
                        return false;
                // One swatch per team, each its own, as ApplyTeamOptions requires of the config.
                if (teams.Length != target.TeamSwatches.Length || teams.Distinct().Count() != teams.Length)
                    return false;
                target.TeamSwatches = teams;
                return true;
            default: return false;
        }
    }

    // IOException and UnauthorizedAccessException reach the caller.
    internal void Save(CosmeticPreferences value)
    {
        var lines = new List<string>();
        for (int seat = 0; seat < value.Personal.Length; seat++)
            lines.Add($"seat{seat + 1}={value.Personal[seat]}");
        lines.Add("teams=" + string.Join(",", value.TeamSwatches.Select(team => team.ToString(CultureInfo.InvariantCulture))));
        lines.Add("classic=" + (value.Classic ? "true" : "false"));
        lines.Add("accessible=" + (value.Accessible ? "true" : "false"));
        File.WriteAllLines(path, lines);
    }
}
