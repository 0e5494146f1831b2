/*
 * Unit tests for core bookkeeping with no game running. They cover the content registry's rules
 * and its order-free sealed hash, the order in which compatibility profiles report a difference,
 * field-separated hashing and order-free settings snapshots. They also cover a module host that
 * runs modules in a fixed order and drops any that throw.
 */
using System;
using System.Collections.Generic;
using BoplReborn.Core;
using Xunit;

namespace BoplReborn.Tests;

public class ContentTests
{
    static readonly string Hash = new('0', 64);

    [Fact]
    public void RegistryKeepsItsScopeAndSeals()
    {
        var abilities = new ContentRegistry();
        abilities.Register(new ContentEntry("reborn.b", ContentKind.Ability, 1, Hash));
        abilities.Register(new ContentEntry("reborn.a", ContentKind.Ability, 1, Hash));
        // An entry whose id is already registered is refused even though its third argument
        // differs. A CosmeticColor entry is refused by a registry that already holds Ability
        // entries.
        Assert.Throws<ArgumentException>(() => abilities.Register(new ContentEntry("reborn.a", ContentKind.Ability, 2, Hash)));
        Assert.Throws<ArgumentException>(() => abilities.Register(new ContentEntry("cosmetics.red", ContentKind.CosmeticColor, 1, Hash)));
        var snapshot = abilities.Seal();
        // Seal orders entries by id, so reborn.a comes first although it was registered second.
        Assert.Equal("reborn.a", snapshot.Added[0].Id);
        Assert.Throws<InvalidOperationException>(() => abilities.Register(new ContentEntry("reborn.c", ContentKind.Ability, 1, Hash)));
        var reordered = new ContentRegistry();
        reordered.Register(new ContentEntry("reborn.a", ContentKind.Ability, 1, Hash));
        reordered.Register(new ContentEntry("reborn.b", ContentKind.Ability, 1, Hash));
        // Registering the same entries in the opposite order gives the same hash, so the hash
        // depends on the set and not on call order.
        Assert.Equal(snapshot.Hash, reordered.Seal().Hash);
        Assert.Throws<ArgumentException>(() => new ContentEntry("vanilla.x", ContentKind.Ability, 1, Hash));
        Assert.Throws<ArgumentException>(() => new ContentEntry("reborn.x", ContentKind.Ability, 1, Hash.ToUpperInvariant() + "A"));
        Assert.Throws<ArgumentOutOfRangeException>(() => new ContentEntry("reborn.x", (ContentKind)9, 1, Hash));
    }

    [Fact]
    public void ProfilesCompareInPriorityOrder()
    {
        var local = new CompatibilityProfile("1", "2.5.1", "h", 8, "c", "s");
        Assert.Equal(PeerStatus.NoAdvertisement, local.Compare(null));
        // Checks run in a fixed order and only the first mismatch is reported. The third argument
        // decides GameMismatch, then the first ModMismatch, the fourth ProtocolMismatch, the fifth
        // ContentMismatch and the sixth SettingsMismatch. Each line below makes one more field
        // agree.
        Assert.Equal(PeerStatus.GameMismatch, local.Compare(new CompatibilityProfile("2", "2.5.1", "x", 9, "d", "t")));
        Assert.Equal(PeerStatus.ModMismatch, local.Compare(new CompatibilityProfile("2", "2.5.1", "h", 9, "d", "t")));
        Assert.Equal(PeerStatus.ProtocolMismatch, local.Compare(new CompatibilityProfile("1", "2.5.1", "h", 9, "d", "t")));
        Assert.Equal(PeerStatus.ContentMismatch, local.Compare(new CompatibilityProfile("1", "2.5.1", "h", 8, "d", "t")));
        Assert.Equal(PeerStatus.SettingsMismatch, local.Compare(new CompatibilityProfile("1", "2.5.1", "h", 8, "c", "t")));
        Assert.Equal(PeerStatus.Match, local.Compare(new CompatibilityProfile("1", "2.5.1", "h", 8, "c", "s")));
    }

    [Fact]
    public void HashesSeparateFieldsAndSettingsIgnoreOrder()
    {
        // Field boundaries count: "ab"+"c" and "a"+"bc" would collide if the fields were simply
        // joined.
        Assert.NotEqual(CanonicalData.Hash("d", "ab", "c"), CanonicalData.Hash("d", "a", "bc"));
        var settings = new[] { SyncSetting.Boolean("reborn.one", true), SyncSetting.Integer("reborn.two", 3, 0, 5) };
        Assert.Equal(new SyncSettingsSnapshot(settings).Hash, new SyncSettingsSnapshot(new[] { settings[1], settings[0] }).Hash);
        Assert.Throws<ArgumentException>(() => new SyncSettingsSnapshot(new[] { settings[0], settings[0] }));
        Assert.Throws<ArgumentOutOfRangeException>(() => SyncSetting.Integer("reborn.two", 6, 0, 5));
        Assert.Throws<ArgumentException>(() => SyncSetting.Boolean("coral", true));
    }

    /// <summary>
    /// Test module that logs each call as "init", "clear" or "dispose" plus its id. It throws from
    /// Initialize or ClearSession after logging when the matching flag is set.
    /// </summary>
    sealed class Module(string id, int order, List<string> log, bool failInit = false, bool failClear = false) : IRebornModule
    {
        public string Id => id;
        public int Order => order;
        public void Initialize() { log.Add("init " + id); if (failInit) throw new InvalidOperationException(); }
        public void ClearSession() { log.Add("clear " + id); if (failClear) throw new InvalidOperationException(); }
        public void Dispose() => log.Add("dispose " + id);
    }

    [Fact]
    public void ModuleHostIsolatesFailingModules()
    {
        var log = new List<string>();
        var reports = new List<string>();
        var host = new ModuleHost((id, what, _) => reports.Add(id + " " + what));
        host.Initialize(new IRebornModule[] { new Module("b", 1, log), new Module("a", 1, log, failClear: true), new Module("z", 0, log, failInit: true) });
        // Modules start sorted by Order, then by Id: z (order 0) first, then a before b. z throws
        // in Initialize, so it is disposed at once and reported through the callback.
        Assert.Equal(new[] { "init z", "dispose z", "init a", "init b" }, log);
        Assert.Contains("z initialization_failed", reports);
        log.Clear();
        host.ClearSession();
        host.ClearSession();
        // ClearSession walks the modules in reverse start order, b then a. a throws, so it is
        // disposed and removed, and the second ClearSession reaches only b.
        Assert.Equal(new[] { "clear b", "clear a", "dispose a", "clear b" }, log);
        Assert.Throws<InvalidOperationException>(() => host.Initialize(Array.Empty<IRebornModule>()));
        log.Clear();
        host.Dispose();
        // Dispose reaches only the modules still held, so z and a are not disposed a second time.
        Assert.Equal(new[] { "dispose b" }, log);
        Assert.Throws<ArgumentException>(() => new ModuleHost((_, _, _) => { }).Initialize(new IRebornModule[] { new Module("a", 0, log), new Module("a", 1, log) }));
    }
}
