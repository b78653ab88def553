/*
 * Abstract contract for screen effects: camera targeting, listing renderers and checking or
 * toggling them, plus optional per-player register, retire and clear hooks that default to doing
 * nothing.
 */
using HarmonyLib;
using System.Collections.Generic;
using TeamCherry.NestedFadeGroup;
using UnityEngine;

using Cyrorix.Silksong.Core;
namespace Cyrorix.Silksong.Native {
	internal abstract class ScreenEffectsBackend {
		internal abstract bool Shared { get; }
		internal abstract bool Target(object camera);
		internal abstract IReadOnlyList<object> Renderers(object camera);
		internal abstract bool Alive(object renderer);
		internal abstract bool Enabled(object renderer);
		internal abstract void Enable(object renderer, bool enabled);
		internal virtual void Register(PlayerSlot p) {}
		internal virtual void Retire(PlayerSlot p) {}
		internal virtual void Clear() {}
	}
}
