/*
 * Re-points PlayMaker state-action fields that refer to one player's hero (its controller, object,
 * transform or components) at another player's hero, and records how to undo each write. Bind
 * edits each machine at most once. Dispose undoes writes in reverse order, and leaves alone any
 * field that was changed again afterwards.
 */
using System;
using System.Collections.Generic;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

// Only a replacement possessing the field's runtime type is accepted.
internal sealed class InteractionBodyTargets : IDisposable {
    private readonly Func<object, object> map; private bool disposed;
    private readonly LocalSession session;
    internal int Count => restore.Count;
    private readonly List<Action> restore = new();
    private readonly HashSet<object> seen = new(ReferenceComparer<object>.Instance);
    internal InteractionBodyTargets(Func<object, object> map) { this.map = map; }
    internal InteractionBodyTargets(LocalSession s, PlayerSlot p) : this(value => Map(s, p, value))
    { session = s; }
    /// <summary>
    /// Unchanged unless the value belongs to a current player and the target player is current.
    /// Components are matched by exact type on the target hero, which can yield null. Bind then
    /// skips that field.
    /// </summary>
    private static object Map(LocalSession s, PlayerSlot p, object value) {
        var owner = s.Resolve(value);
        if (owner == null || !s.IsCurrent(owner) || !s.IsCurrent(p)) return value;
        if (value is HeroController) return p.Hero;
        if (value is GameObject go && go == owner.Hero.gameObject) return p.Hero.gameObject;
        if (value is Transform tr && tr == owner.Hero.transform) return p.Hero.transform;
        if (value is Component c && c.gameObject == owner.Hero.gameObject)
            return p.Hero.GetComponent(c.GetType()); return value;
    }
    private object Replacement(object value) {
        // FSM wrappers are replaced with new wrappers instead of being edited, so shared wrapper
        // instances stay intact. Owner defaults that do not specify a GameObject are left alone.
        if (value is HutongGames.PlayMaker.FsmOwnerDefault owner) {
            if (owner.OwnerOption != HutongGames.PlayMaker.OwnerDefaultOption.SpecifyGameObject
                || owner.GameObject == null) return value;
            var old = owner.GameObject.Value; var next = map(old) as GameObject;
            return next == null || old == next ? value : new HutongGames.PlayMaker.FsmOwnerDefault {
                OwnerOption = HutongGames.PlayMaker.OwnerDefaultOption.SpecifyGameObject,
                GameObject = new HutongGames.PlayMaker.FsmGameObject { Value = next }
            };
        }
        if (value is HutongGames.PlayMaker.FsmGameObject fg) {
            var next = map(fg.Value) as GameObject;
            return next == null || fg.Value == next ? value
                : new HutongGames.PlayMaker.FsmGameObject { Value = next };
        }
        if (value is HutongGames.PlayMaker.FsmObject fo) {
            var next = map(fo.Value) as UnityEngine.Object;
            return next == null || fo.Value == next ? value
                : new HutongGames.PlayMaker.FsmObject { Value = next };
        }
        // Any other non-Unity value passes through unchanged.
        return value is UnityEngine.Object ? map(value) : value;
    }
    internal void Bind(HutongGames.PlayMaker.Fsm machine) {
        if (disposed) throw new ObjectDisposedException(nameof(InteractionBodyTargets));
        // A machine bound twice is skipped, as is a machine whose owner resolves to a player's own
        // body.
        if (!seen.Add(machine)) return;
        if (session != null && machine.Owner != null && session.Resolve(machine.Owner) != null)
            return;
        foreach (var state in machine.States ?? System.Array.Empty<HutongGames.PlayMaker.FsmState>()) {
            foreach (var action in state.Actions ?? System.Array.Empty<HutongGames.PlayMaker.FsmStateAction>()) {
                // Walks from the action's type up through its FsmStateAction base types.
                // DeclaredOnly picks up each level's private fields exactly once.
                for (Type type = action.GetType(); type != null
                         && typeof(HutongGames.PlayMaker.FsmStateAction).IsAssignableFrom(type);
                     type = type.BaseType)
                    foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance
                                 | System.Reflection.BindingFlags.Public
                                 | System.Reflection.BindingFlags.NonPublic
                                 | System.Reflection.BindingFlags.DeclaredOnly)) {
                        // Readonly fields are skipped. A replacement that does not fit the field's
                        // runtime type is refused.
                        if (field.IsInitOnly) continue;
                        var old = field.GetValue(action);
                        var next = Replacement(old);
                        if (next == null || ReferenceEquals(old, next)
                            || !field.FieldType.IsInstanceOfType(next)) continue;
                        field.SetValue(action, next);
                        // The undo writes back only if the field still holds this replacement, so
                        // a later change is not overwritten.
                        restore.Add(() => { if (ReferenceEquals(field.GetValue(action), next))
                            field.SetValue(action, old); });
                    }
            }
        }
    }
    public void Dispose() {
        if (disposed) return; disposed = true;
        for (int i = restore.Count - 1; i >= 0; i--) restore[i]();
        restore.Clear(); seen.Clear();
    }
}
