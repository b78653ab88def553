/*
 * Looks up a fixed list of HeroController death-effect prefab fields by reflection and tells
 * whether a given object is exactly one of the prefabs a hero holds.
 */
using System.Linq;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal static class ClothBodyPrefabs
{
    private static readonly FieldAccess.InstanceField<HeroController, GameObject>[] prefabs =
        new[]
        {
            "heroDeathPrefab", "heroDeathCursedPrefab", "heroDeathNonLethalPrefab", "heroDeathMemoryPrefab",
            "heroDeathFrostPrefab", "spikeDeathPrefab", "acidDeathPrefab", "lavaDeathPrefab",
            "coalDeathPrefab", "zapDeathPrefab", "sinkDeathPrefab", "steamDeathPrefab", "coalSpikeDeathPrefab",
        }.Select(FieldAccess.Instance<HeroController, GameObject>).ToArray();

    /// <summary>
    /// Matches by reference only, so an instantiated copy never matches, and a null prefab never
    /// matches even when a field is null.
    /// </summary>
    internal static bool Matches(HeroController owner, GameObject? prefab)
    {
        if (prefab is null) return false;
        foreach (var field in prefabs)
            if (ReferenceEquals(field.Get(owner), prefab))
                return true;
        return false;
    }
}
