using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BoplReborn.Abilities;

/// <summary>
/// The ability names in grid order: the game's own catalogue names, then (when appended) the
/// plug-in's ability ids in snapshot order. An index here is an index into the extended catalogue.
/// </summary>
internal sealed class NativeAbilityLayout
{
    private readonly List<string> names;
    internal IReadOnlyList<string> Names { get; }

    internal NativeAbilityLayout(IEnumerable<string> nativeNames, AbilitySnapshot snapshot, bool append)
    {
        names = nativeNames.ToList();
        if (append) names.AddRange(snapshot.Added.Select(ability => ability.Id));
        Names = names.AsReadOnly();
    }

    /// <summary>-1 for an unknown name.</summary>
    internal int IndexOf(string name) => names.IndexOf(name);

    /// <summary>
    /// Draws one of count indices, never current when another exists: draw(count - 1) picks among
    /// the others and indices from current on shift up by one. With one index there is nothing to
    /// draw.
    /// </summary>
    internal static int CandidateIndex(int count, int current, Func<int, int> draw)
    {
        if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
        if (count == 1) return 0;
        if (current < 0 || current >= count) return draw(count);
        int pick = draw(count - 1);
        return pick >= current ? pick + 1 : pick;
    }
}

internal static class NativeAbilityPool
{
    /// <summary>
    /// A new catalogue holding the game's entries and then (when appended) one entry per added
    /// ability, with its template and icon. The round owns it.
    /// </summary>
    internal static NamedSpriteList BuildCatalogue(NamedSpriteList native, AbilitySnapshot snapshot,
        AbilityDevelopmentRound round, Func<string, (GameObject Prefab, Sprite Icon)> prefab, bool append)
    {
        if (!round.CanBuildCatalogue) throw new InvalidOperationException("The development round can no longer build a catalogue.");
        var catalogue = ScriptableObject.CreateInstance<NamedSpriteList>();
        round.Objects.Own(() => UnityEngine.Object.Destroy(catalogue));
        catalogue.sprites = new List<NamedSprite>(native.sprites);
        if (append)
            foreach (var ability in snapshot.Added)
            {
                var (template, icon) = prefab(ability.Id);
                catalogue.sprites.Add(new NamedSprite { name = ability.Id, sprite = icon, associatedGameObject = template });
            }
        return catalogue;
    }

    /// <summary>The catalogue entries of the given names, in their order; an unknown name throws.</summary>
    internal static IReadOnlyList<NamedSprite> FreezeRoundCandidates(NamedSpriteList catalogue, NativeAbilityLayout layout, string[] names) =>
        Array.AsReadOnly(names.Select(name => catalogue.sprites[layout.IndexOf(name)]).ToArray());
}
