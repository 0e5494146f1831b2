/*
 * Holds the built-in vanilla pigments, the preset swatches and the team colors. Resolves color ids
 * in three forms: "vanilla.N", a preset id, or "custom." followed by six lowercase hex digits.
 * CreateLocalCatalog registers each preset as content, so the presets feed the content hash.
 * MoveIndex steps through vanilla and preset entries as one ring.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BoplReborn.Core;
namespace BoplReborn.Cosmetics
{
    internal static class Palette
    {
        internal static ContentSnapshot CreateLocalCatalog()
        {
            ContentRegistry registry = new ContentRegistry(true);
            foreach (var preset in Presets)
            {
                // Each preset must be visible and must differ from every vanilla pigment; the
                // first failure stops building the catalog.
                if (System.Linq.Enumerable.Contains(Vanilla, preset.Pigment) ||
                    !ColorValue.Visible(preset.Pigment))
                    throw new System.InvalidOperationException("Invalid local swatch: " + preset.Id);
                // Each entry uses revision 1 and a payload hash of the uppercase "#RRGGBB" text,
                // so changing a preset's pigment changes its entry hash.
                registry.Register(new ContentEntry(preset.Id, ContentKind.CosmeticColor, 1,
                    CanonicalData.Hash("boplreborn.cosmetic-color.v1",
                        new[] { ColorValue.Hex(preset.Pigment) })));
            }
            // Duplicates among presets are checked only after registration; if this check throws,
            // the registry is never sealed.
            if (System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(Presets,
                    preset => preset.Pigment))) !=
                Presets.Count)
                throw new System.InvalidOperationException("Duplicate local swatches.");
            return registry.Seal();
        }

        internal static bool TryResolve(string id, out uint color)
        {
            // Vanilla ids are tried first, then presets, then custom ids.
            if (TryVanillaIndex(id, out int vanilla))
            {
                color = Vanilla[vanilla];
                return true;
            }
            foreach (var preset in Presets)
                if (preset.Id == id)
                {
                    color = preset.Pigment;
                    return true;
                }
            color = 0;
            // A custom id must round-trip: "custom.ff635a" resolves, but "custom.FF635A" and
            // "custom.#ff635a" parse and then fail the comparison with CustomId. Colors that fail
            // ColorValue.Visible are refused.
            return id != null && id.StartsWith("custom.", StringComparison.Ordinal) &&
                ColorValue.TryHex(id.Substring(7), out color) && id == CustomId(color);
        }

        internal static bool TryVanillaIndex(string id, out int index)
        {
            index = -1;
            // NumberStyles.None rejects signs and spaces. The final round-trip check rejects
            // "vanilla.01", which parses to 1 but formats as "vanilla.1".
            return id != null && id.StartsWith("vanilla.", StringComparison.Ordinal) &&
                int.TryParse(id.Substring(8), NumberStyles.None,
                    CultureInfo.InvariantCulture, out index) &&
                index >= 0 && index < Vanilla.Count && id == VanillaId(index);
        }

        internal static string VanillaId(int index) =>
            "vanilla." + index.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Indices below vanillaCount are vanilla slots and pass only if available approves them;
        /// higher indices are presets and always pass. Example with vanillaCount 12 and 36 presets:
        /// total is 48, and stepping back from 0 gives 47. Stepping forward from 47 wraps to 0 if
        /// available(0) is true, otherwise it moves on to 1 and so on. After one full lap with no
        /// match, the method returns -1.
        /// </summary>
        internal static int MoveIndex(int current, int vanillaCount, bool forward, Predicate<int> available)
        {
            int total = vanillaCount + Presets.Count;
            for (int step = 0; step < total; step++)
            {
                current = (current + (forward ? 1 : -1) + total) % total;
                if (current >= vanillaCount || available(current))
                    return current;
            }
            return -1;
        }

        /// <summary>
        /// Vanilla swatches occupy the first indices.
        /// </summary>
        private static readonly uint[] VanillaPigments = new uint[]
        {
            0xFCFF51,0xA488FA,0x4CF2FF,0xFFFFFF,0xFF727B,0xDF76CB,
            0xFFACC2,0xFAA01D,0xB9B9B9,0x48E972,0x73C8FF,0x6A6A6A,
        };
        internal static IReadOnlyList<uint> Vanilla { get; } =
            System.Array.AsReadOnly(VanillaPigments);

        internal static IReadOnlyList<(string Id, string Name, uint Pigment)> Presets { get; } =
            System.Array.AsReadOnly(new (string, string, uint)[]
            {
                ("cosmetics.coral-pop","Coral Pop",0xFF635A),
                ("cosmetics.cherry-soda","Cherry Soda",0xE34466),
                ("cosmetics.tangerine","Tangerine",0xFF823D),
                ("cosmetics.marigold","Marigold",0xFFC14E),
                ("cosmetics.lime-zest","Lime Zest",0xA8E642),
                ("cosmetics.meadow","Meadow",0x59CB4F),
                ("cosmetics.peacock","Peacock",0x24B2A3),
                ("cosmetics.pool-blue","Pool Blue",0x39B9E7),
                ("cosmetics.blueberry","Blueberry",0x5478DC),
                ("cosmetics.grape-jam","Grape Jam",0x995DDE),
                ("cosmetics.pitaya","Pitaya",0xED56AB),
                ("cosmetics.rhubarb","Rhubarb",0xBE5577),
                ("cosmetics.peach-cream","Peach Cream",0xFFD1AB),
                ("cosmetics.lemon-cream","Lemon Cream",0xF6DF95),
                ("cosmetics.mint-foam","Mint Foam",0xA1E3BA),
                ("cosmetics.glacier","Glacier",0xA5DCE8),
                ("cosmetics.periwinkle","Periwinkle",0xACB6EF),
                ("cosmetics.lilac-milk","Lilac Milk",0xD0ADE6),
                ("cosmetics.rose-clay","Rose Clay",0xDAA0AB),
                ("cosmetics.shell","Shell",0xF1DEC7),
                ("cosmetics.mulberry","Mulberry",0x824365),
                ("cosmetics.night-iris","Night Iris",0x695080),
                ("cosmetics.deep-lagoon","Deep Lagoon",0x33767B),
                ("cosmetics.pine","Pine",0x3F7859),
                ("cosmetics.storm","Storm",0x546A84),
                ("cosmetics.charcoal","Charcoal",0x55575E),
                ("cosmetics.pumice","Pumice",0x96949B),
                ("cosmetics.warm-stone","Warm Stone",0xB7A99D),
                ("cosmetics.cocoa","Cocoa",0x835749),
                ("cosmetics.chestnut","Chestnut",0xA65E49),
                ("cosmetics.caramel","Caramel",0xC48752),
                ("cosmetics.oat","Oat",0xD7B98D),
                ("cosmetics.olive-mist","Olive Mist",0x92985F),
                ("cosmetics.dusty-teal","Dusty Teal",0x69A5A1),
                ("cosmetics.ink-rose","Ink Rose",0x966E87),
                ("cosmetics.plum-sand","Plum Sand",0xB697AB),
            });

        internal static IReadOnlyList<(string Name, string Emblem, uint Pigment)> Teams { get; } =
            System.Array.AsReadOnly(new (string, string, uint)[] {
                ("Red","●",0xE9575B),("Blue","■",0x5684F0),("Green","▲",0x57C77C),
                ("Yellow","◆",0xF4D053),("Purple","✦",0xA378E3),("Orange","+",0xF09550),
                ("Pink","♥",0xEB78B4),("Cyan","◇",0x42CAD7),});

        /// <summary>
        /// Drops the "#" and lowercases, so 0xFF635A gives "custom.ff635a".
        /// </summary>
        internal static string CustomId(uint color)
        {
            return "custom." + ColorValue.Hex(color).Substring(1).ToLowerInvariant();
        }
    }
}
