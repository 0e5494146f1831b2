/*
 * Checks the plain-text rule formats and the presets store. MatchRules serialize to a
 * pipe-separated line whose first field is a format version. Parse fills in fields that older,
 * shorter lines lack and throws FormatException on bad structure, while values out of range fail
 * in the constructor. With builds a changed copy. ModeSettings follow the same pattern, and
 * RulePresets keeps named MatchRules up to a cap and skips entries it cannot read.
 */
using System;
using System.Linq;
using BoplReborn.Core;
using Xunit;

namespace BoplReborn.Tests;

public class MatchRulesTests
{
    [Fact]
    public void VanillaSerializesToTheDocumentedLineAndParsesBack()
    {
        // The leading 4 is the format version, and a version 4 line has 21 fields.
        const string vanilla = "4|0|100|100|100|100|100|1|1|0|*|*|*|100|100|100|0|100|100|100|100";
        Assert.Equal(vanilla, MatchRules.Vanilla.Serialize());
        // The abilities go in unsorted and with a duplicate. They parse back sorted and
        // deduplicated, an empty map list stays empty, and the Hash agrees with the original's.
        var rules = MatchRules.Vanilla.With(wins: 5, gravity: 50, abilities: new[] { "vanilla.b", "vanilla.a", "vanilla.a" }, maps: Array.Empty<string>(), suddenDeathSeconds: 30, friction: 0);
        var parsed = MatchRules.Parse(rules.Serialize());
        Assert.Equal(rules.Serialize(), parsed.Serialize());
        Assert.Equal(new[] { "vanilla.a", "vanilla.b" }, parsed.Abilities);
        Assert.Empty(parsed.Maps);
        Assert.Null(parsed.RandomAbilities);
        Assert.Equal(rules.Hash, parsed.Hash);
    }

    [Fact]
    public void OlderFormatsFillMissingFieldsWithDefaults()
    {
        // A version 1 line has 13 fields, with wins in the second. Fields added later, such as
        // acceleration, sudden death and pickup rate, take their defaults.
        var v1 = MatchRules.Parse("1|3|100|100|100|100|100|1|1|0|*|*|*");
        Assert.Equal(3, v1.Wins);
        Assert.Equal(100, v1.Acceleration);
        Assert.Equal(0, v1.SuddenDeathSeconds);
        Assert.Equal(100, v1.PickupRate);
    }

    /// <summary>
    /// Each case breaks one rule: too few fields, a version 3 header on a 21-field line, a flag of
    /// 2 where only 0 or 1 is read, and a negative number.
    /// </summary>
    [Theory]
    [InlineData("4|0|100")]                                                    // field count
    [InlineData("3|0|100|100|100|100|100|1|1|0|*|*|*|100|100|100|0|100|100|100|100")] // version field
    [InlineData("4|0|100|100|100|100|100|2|1|0|*|*|*|100|100|100|0|100|100|100|100")] // flag above 1
    [InlineData("4|0|-5|100|100|100|100|1|1|0|*|*|*|100|100|100|0|100|100|100|100")]  // sign
    public void ParseRejectsMalformedText(string text) => Assert.Throws<FormatException>(() => MatchRules.Parse(text));

    [Fact]
    public void ConstructorRejectsOutOfRangeValuesAndBadIds()
    {
        // A third field of 10 is well formed but out of range, so the error is
        // ArgumentOutOfRangeException from the constructor, not FormatException. Ten seconds of
        // sudden death fails the same way, while 30 is accepted above.
        Assert.Throws<ArgumentOutOfRangeException>(() => MatchRules.Parse("4|0|10|100|100|100|100|1|1|0|*|*|*|100|100|100|0|100|100|100|100"));
        Assert.Throws<ArgumentOutOfRangeException>(() => MatchRules.Vanilla.With(suddenDeathSeconds: 10));
        // Ids are checked as well: one with capitals and one containing a comma are both refused.
        Assert.Throws<ArgumentException>(() => MatchRules.Vanilla.With(abilities: new[] { "Vanilla.Grenade" }));
        Assert.Throws<ArgumentException>(() => MatchRules.Vanilla.With(maps: new[] { "a,b" }));
    }

    [Fact]
    public void ValidateReportsTheFirstFailedCheck()
    {
        // Validate returns null when every check passes, and otherwise the name of the first
        // failed check.
        var known = new[] { "vanilla.a", "vanilla.b", "vanilla.c" };
        var maps = new[] { "vanilla.map.one" };
        Assert.Null(MatchRules.Vanilla.Validate(known, maps, new[] { "vanilla.z" }, 3));
        // An empty map pool fails the maps check unless allowEmptyMapPool is set, as does a pool
        // naming a map outside the known list.
        Assert.Equal("maps", MatchRules.Vanilla.With(maps: Array.Empty<string>()).Validate(known, maps, known, 3));
        Assert.Null(MatchRules.Vanilla.With(maps: Array.Empty<string>()).Validate(known, maps, known, 3, allowEmptyMapPool: true));
        Assert.Equal("maps", MatchRules.Vanilla.With(maps: new[] { "vanilla.map.two" }).Validate(known, maps, known, 3));
        // With 3 as the count, a pool of two abilities fails, and so does a random set of two. A
        // pool of a and b with only c in the third list fails the selection check even at a count
        // of 1.
        Assert.Equal("pool", MatchRules.Vanilla.With(abilities: new[] { "vanilla.a", "vanilla.b" }).Validate(known, maps, known, 3));
        Assert.Equal("random", MatchRules.Vanilla.With(randomAbilities: new[] { "vanilla.a", "vanilla.b" }).Validate(known, maps, known, 3));
        Assert.Equal("selection", MatchRules.Vanilla.With(abilities: known.Take(2)).Validate(known, maps, new[] { "vanilla.c" }, 1));
    }

    [Fact]
    public void DerivedValues()
    {
        // The value grows as the square root of the percentage in whole permille: 200 gives 1414,
        // which is 1000 times the square root of 2, and 50 gives 707.
        Assert.Equal(1000, MatchRules.JumpVelocityPermille(100));
        Assert.Equal(1414, MatchRules.JumpVelocityPermille(200));
        Assert.Equal(707, MatchRules.JumpVelocityPermille(50));
        // Vanilla carries 0 in the wins field, and even 99 wins do not reach it.
        Assert.False(MatchRules.Vanilla.WinsReached(99));
        Assert.True(MatchRules.Vanilla.With(wins: 3).WinsReached(3));
        // The Assets/Scenes prefix and the .unity extension are dropped, the rest is lower-cased
        // with slashes as dots and spaces as underscores, and the result goes under vanilla.map.
        Assert.Equal("vanilla.map.levels.snow_map", MatchRules.ArenaId("Assets/Scenes/Levels/Snow Map.unity"));
        var builtIns = MatchRules.BuiltIns(new[] { "vanilla.a" }, new[] { "reborn.b" });
        // The second built-in preset merges both lists and sorts them, so reborn.b comes first.
        Assert.Equal(new[] { "reborn.b", "vanilla.a" }, builtIns[1].Abilities);
    }
}

public class ModeSettingsTests
{
    [Fact]
    public void SerializeRoundTripsAndOlderFormatsTakeDefaults()
    {
        // The parsed copy serializes to the same line and maps Survival to its id.
        var mode = new ModeSettings(GameMode.Survival, interval: 20, waterLimit: 8, banSeconds: 30, chaosSlotCount: 2);
        var parsed = ModeSettings.Parse(mode.Serialize());
        Assert.Equal(mode.Serialize(), parsed.Serialize());
        Assert.Equal(GameMode.Survival, parsed.Mode);
        Assert.Equal("reborn.mode.survival", parsed.Id);
        // Keeping only the first 12 fields mimics an older line. The later fields take their
        // defaults: draft bans on, three bans per player, one chaos slot, and a ban time equal to
        // the pick time even though 30 was set.
        var twelve = ModeSettings.Parse(string.Join("|", mode.Serialize().Split('|').Take(12)));
        Assert.True(twelve.DraftBans);
        Assert.Equal(3, twelve.BansPerPlayer);
        Assert.Equal(twelve.PickSeconds, twelve.BanSeconds);
        Assert.Equal(1, twelve.ChaosSlotCount);
    }

    [Fact]
    public void RangesAndFormatAreEnforced()
    {
        // An interval of 4 and four chaos slots are out of range, and (GameMode)6 is refused as
        // well.
        Assert.Throws<ArgumentOutOfRangeException>(() => new ModeSettings(interval: 4));
        Assert.Throws<ArgumentOutOfRangeException>(() => new ModeSettings(chaosSlotCount: 4));
        Assert.Throws<ArgumentOutOfRangeException>(() => new ModeSettings((GameMode)6));
        Assert.Throws<FormatException>(() => ModeSettings.Parse("reborn.mode.chaos|15"));
        var fields = new ModeSettings().Serialize().Split('|');
        fields[2] = "2";
        // The third field replaced by 2 is read but out of range, so the constructor throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => ModeSettings.Parse(string.Join("|", fields)));
    }

    [Fact]
    public void ChaosMaskPicksItsSlotsOrAll()
    {
        // With one chaos slot the picker's 2 sets bit 2, giving 0b100. With allSlots all 3 bits
        // are set whatever the picker returns.
        Assert.Equal(0b100, new ModeSettings(GameMode.Chaos).ChaosMask(3, n => 2));
        Assert.Equal(0b111, new ModeSettings(GameMode.Chaos, allSlots: true).ChaosMask(3, n => 0));
    }
}

public class RulePresetsTests
{
    [Fact]
    public void LimitAndCorruptEntries()
    {
        var presets = new RulePresets();
        // Twenty-four names are accepted and a 25th is refused. Overwriting or renaming an
        // existing name still works at the cap.
        for (var i = 0; i < 24; i++) Assert.True(presets.Save("p" + i, MatchRules.Vanilla));
        Assert.False(presets.Save("one more", MatchRules.Vanilla));
        Assert.True(presets.Save("p0", MatchRules.Vanilla.With(wins: 2)));
        Assert.True(presets.Rename("p1", "renamed"));
        // Unreadable entries on both sides of the serialized list are skipped, leaving the 24
        // names and p0 with its overwritten 2 wins.
        var parsed = RulePresets.Parse("garbage;" + presets.Serialize() + ";bm9wZQ==:1|2|3");
        Assert.Equal(24, parsed.Names.Count);
        Assert.Equal(2, parsed.Get("p0").Wins);
    }
}
