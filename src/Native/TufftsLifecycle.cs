/*
 * Defines overridable seams around AbyssWater effects: leases given back by Release, host
 * activity, prefab matching, claiming effects, and optional hooks.
 */
using UnityEngine;

namespace Cyrorix.Silksong.Native;

/// <summary>Lease on an abyss effect, given back by Release.</summary>
internal abstract class AbyssEffectLease {
  internal abstract void Release();
}

/// <summary>Probe boundary around AbyssWater effects.</summary>
internal abstract class AbyssWaterBackend {
  internal abstract bool Active(AbyssWater host);
  internal abstract bool Matches(AbyssWater host, GameObject prefab);
  internal abstract AbyssEffectLease Claim(GameObject effect);

  /// <summary>
  /// Defaults treat every source as active, find no hero and track nothing.
  /// </summary>
  internal virtual bool SourceActive(SurfaceWaterRegion source) => true;
  internal virtual HeroController LegacyHero(Transform target) => null;
  internal virtual void Track(AbyssWater host, PartyAbyssWater owner) { }
}
