/*
 * Reads and writes private hierarchy caches of SetParticleScale through named field accessors.
 * Refresh re-derives the cached parent transform and rigidbody when told the effect was enabled,
 * or when a cached object has been destroyed. It counts each call that changed something.
 * RemoveDead detaches an effect's OnUpdate from the callback-hooks singleton. A backend supplies
 * liveness and hierarchy lookups so the logic can run against substitutes.
 */
using System.Reflection;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

/// <summary>SetParticleScale hierarchy probe boundary.</summary>
internal abstract class ParticleScaleBackend {
  internal abstract bool Alive(Object value);
  internal abstract Transform Parent(SetParticleScale effect);
  internal abstract Rigidbody2D Body(SetParticleScale effect);
}

/// <summary>Repairs source-owned hierarchy caches and removes only destroyed effects.</summary>
internal static class ParticleScaleLifecycle {
  private static readonly FieldAccess.InstanceField<SetParticleScale, Transform> Parent =
    FieldAccess.Instance<SetParticleScale, Transform>("parent");
  private static readonly FieldAccess.InstanceField<SetParticleScale, Rigidbody2D> Body =
    FieldAccess.Instance<SetParticleScale, Rigidbody2D>("parentBody");
  private static readonly FieldAccess.InstanceField<SetParticleScale, bool> HasParent =
    FieldAccess.Instance<SetParticleScale, bool>("hasParent");
  private static readonly FieldAccess.InstanceField<SetParticleScale, bool> HasBody =
    FieldAccess.Instance<SetParticleScale, bool>("hasParentBody");
  private static readonly FieldAccess.InstanceField<SetParticleScale, bool> Started =
    FieldAccess.Instance<SetParticleScale, bool>("started");
  private static readonly FieldAccess.InstanceField<SetParticleScale, bool> Unparented =
    FieldAccess.Instance<SetParticleScale, bool>("unparented");
  private static readonly FieldAccess.InstanceField<SetParticleScale, bool> Grand =
    FieldAccess.Instance<SetParticleScale, bool>("grandParent");
  private static readonly FieldAccess.InstanceField<SetParticleScale, bool> Great =
    FieldAccess.Instance<SetParticleScale, bool>("greatGrandParent");
  private static readonly FieldAccess.StaticField<SetParticleScaleCallbackHooks> Hooks =
    FieldAccess.Static<SetParticleScaleCallbackHooks>(
      typeof(ComponentSingleton<SetParticleScaleCallbackHooks>), "s_Instance");
  private static readonly MethodInfo Update = typeof(SetParticleScale)
    .GetMethod("OnUpdate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
  private static readonly ParticleScaleBackend Native = new NativeBackend();

  /// <summary>
  /// Each only grows, by one per repairing Refresh or per Unsubscribe call.
  /// </summary>
  internal static int Repaired { get; private set; }
  internal static int Removed { get; private set; }

  internal static bool Refresh(SetParticleScale effect,
                               bool enabled, ParticleScaleBackend backend = null) {
    backend ??= Native;
    // An enabled call before the effect has started changes nothing and returns false.
    if (enabled && !Started.Get(effect)) return false;
    // When enabled, both caches are always recomputed. Otherwise only a cache flagged present
    // whose object is now destroyed is redone, and a cache flagged absent stays as it is.
    bool parentDead = enabled || HasParent.Get(effect)
      && !backend.Alive(Parent.Get(effect));
    bool bodyDead = enabled || HasBody.Get(effect)
      && !backend.Alive(Body.Get(effect));
    if (parentDead) {
      Transform owner = backend.Parent(effect);
      Parent.Set(effect, owner);
      // The flag follows the new lookup, so when no parent is found it becomes false and later
      // non-enabled calls skip it.
      HasParent.Set(effect, backend.Alive(owner));
    }
    if (bodyDead) {
      Rigidbody2D body = backend.Body(effect);
      Body.Set(effect, body);
      HasBody.Set(effect, backend.Alive(body));
    }
    if (enabled) Unparented.Set(effect, false);
    bool repaired = parentDead || bodyDead;
    // One call counts once even if both caches were redone.
    if (repaired) Repaired++;
    return repaired;
  }

  internal static void RemoveDead(SetParticleScale effect) {
    SetParticleScaleCallbackHooks hooks = Hooks.Get();
    // Missing or destroyed hooks leave the effect alone and do not count as a removal.
    if (!hooks) return;
    Unsubscribe(hooks, effect);
  }

  internal static void Unsubscribe(SetParticleScaleCallbackHooks hooks,
                                   SetParticleScale effect) {
    // The new delegate equals the subscribed one by target and method, which is what delegate
    // removal matches; the count rises even if nothing was subscribed.
    hooks.OnUpdate -= (System.Action)System.Delegate.CreateDelegate(
      typeof(System.Action), effect, Update);
    Removed++;
  }

  private sealed class NativeBackend : ParticleScaleBackend {
    /// <summary>
    /// Unity's implicit bool, false for null or destroyed objects.
    /// </summary>
    internal override bool Alive(Object value) => value;
    internal override Transform Parent(SetParticleScale effect) {
      Transform value = effect.transform.parent;
      // Climbs 1, 2 or 3 levels, grand taking priority over great. With great set, effect under A
      // under B under C returns C, and the climb stops early at a missing level.
      int distance = Grand.Get(effect) ? 2 : Great.Get(effect) ? 3 : 1;
      for (int step = 1; step < distance && value; step++) value = value.parent;
      return value;
    }
    /// <summary>
    /// Nearest Rigidbody2D on the effect or any ancestor.
    /// </summary>
    internal override Rigidbody2D Body(SetParticleScale effect) =>
      effect.GetComponentInParent<Rigidbody2D>();
  }
}
