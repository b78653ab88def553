/*
 * Wraps a receptacle's native unlock iterator in a per-player Run, so stepping, animation control
 * and re-enabling interaction happen only for the player whose activation is bound to that
 * receptacle. Wrap builds the Run and registers it in the session's World and in weak tables keyed
 * by the native iterator, the outer OwnedRoutine and the receptacle. It then returns the
 * OwnedRoutine for the manager to schedule. The static Stop, Start, Play, Enable and Child hooks
 * find the Run by native iterator and route through it, or fall back to the plain game call. Tick,
 * Disable, Retire and Clear dispose runs from outside, and Clear also bumps the epoch so existing
 * runs stop counting as current.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Cyrorix.Silksong.Diagnostics;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

// Cada finalizador nativo escribe estado player-owned del absorbente para él solo.
internal static class ReceptacleUnlocks
{
	/// <summary>
	/// Per-session state; a ConditionalWeakTable entry does not keep its session key alive.
	/// </summary>
	private static readonly ConditionalWeakTable<LocalSession, World> Worlds = new();
	/// <summary>
	/// Maps each wrapped native iterator back to its Run so the static hooks, which receive only
	/// that iterator, can find the owner.
	/// </summary>
	private static readonly ConditionalWeakTable<IEnumerator, Run> Iterators = new();
	private static readonly ConditionalWeakTable<OwnedRoutine, Run> Outers = new();
	/// <summary>
	/// Holds only the newest Run per receptacle; Wrap removes before adding because Add throws on
	/// an existing key.
	/// </summary>
	private static readonly ConditionalWeakTable<ItemReceptacle, Run> LastOwners = new();
	/// <summary>
	/// Single throws if zero or several nested types match, so a changed layout fails when this
	/// class is first used rather than later.
	/// </summary>
	internal static readonly Type NativeType = typeof(ItemReceptacle).GetNestedTypes(BindingFlags.NonPublic).Single(t => t.Name.StartsWith("<UnlockSequence>", StringComparison.Ordinal));
	private static readonly FieldInfo NativeSource = FieldAccess.Field(NativeType, "<>4__this");
	/// <summary>
	/// The native iterator's numeric state; MoveNext, Advance and Dispose compare it with 1, 2, 3
	/// and 7.
	/// </summary>
	private static readonly FieldInfo State = FieldAccess.Field(NativeType, "<>1__state");
	private static readonly FieldAccess.InstanceField<ItemReceptacle, CollectableItem> Required = FieldAccess.Instance<ItemReceptacle, CollectableItem>("requiredItem");
	private static readonly FieldAccess.InstanceField<ItemReceptacle, int> RequiredCount = FieldAccess.Instance<ItemReceptacle, int>("requiredItemCount");
	private static readonly FieldAccess.InstanceField<ItemReceptacle, bool> Activated = FieldAccess.Instance<ItemReceptacle, bool>("isActivated");
	private static readonly FieldAccess.InstanceField<InteractableBase, bool> Check = FieldAccess.Instance<InteractableBase, bool>("checkControlVersion");
	private static readonly FieldAccess.InstanceField<InteractableBase, int> Version = FieldAccess.Instance<InteractableBase, int>("expectedControlVersion");

	/// <summary>
	/// Every game call a run makes, as replaceable delegates; each World starts with defaults and
	/// Configure swaps the whole set.
	/// </summary>
	internal sealed class Backend
	{
		/// <summary>
		/// Unity's bool conversion makes this false for destroyed objects as well as null.
		/// </summary>
		internal Func<UnityEngine.Object, bool> Alive = o => o;
		internal Func<UnityEngine.Object, bool> Active = o => o && o is Component c && c.gameObject.activeInHierarchy;
		internal Func<IEnumerator, bool> Step = r => r.MoveNext();
		internal Func<LocalSession, IEnumerator, UnityEngine.Coroutine> Schedule = (s, r) => s.Manager.StartCoroutine(r);
		/// <summary>
		/// False when the required item is missing or destroyed; otherwise compares amounts, e.g.
		/// count 3 with 2 collected gives false.
		/// </summary>
		internal Func<ItemReceptacle, bool> CanPay = o => Required.Get(o) && Required.Get(o).CollectedAmount >= RequiredCount.Get(o);
		internal Func<HeroController, bool> Animated = h => h.HasAnimationControl;
		internal Func<HeroController, bool> Locked = h => h.HeroLockState != GlobalEnums.HeroLockStates.None;
		internal Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip> Play = (a,c) => a.Play(c);
		internal Action<HeroController> Stop = h => h.StopAnimationControl();
		internal Action<HeroController, int> Start = (h,v) => h.StartAnimationControl(v);
		internal Func<InteractableBase> Blocker = () => InteractManager.BlockingInteractable;
		internal Action<InteractableBase> SetBlocker = o => InteractManager.BlockingInteractable = o;
		internal Action<HeroController> Regain = h => h.RegainControl(false);
		/// <summary>
		/// Resolves the EnableInteraction method into a delegate once per Backend instance.
		/// </summary>
		internal Action<InteractableBase> Enable = FieldAccess.OpenMethod<Action<InteractableBase>>(typeof(InteractableBase), "EnableInteraction");
	}
	private sealed class World
	{
		/// <summary>
		/// Incremented only by Clear; a Run captures it at construction and stops being BodyCurrent
		/// once it moves.
		/// </summary>
		internal long Epoch;
		/// <summary>
		/// Lets Wrap refuse a second run on one receptacle and lets HoldCompletion, Blocks and Tick
		/// scan open runs; Dispose removes entries.
		/// </summary>
		internal readonly HashSet<Run> Runs = new();
		internal Backend Engine = new();
	}
	// A native Coroutine child of the same source MonoBehaviour would stop with the
	// source. Keep the exact child iterator and exclude only its movement.
	private sealed class AnimationChild : IEnumerator, IDisposable
	{
		private readonly Run owner;
		private readonly IEnumerator inner;
		internal AnimationChild(Run r, IEnumerator inner) { owner = r; this.inner = inner; }
		public object Current => inner.Current;
		/// <summary>
		/// Once the owner loses MayAnimate, this returns false without stepping inner, so only this
		/// child stops.
		/// </summary>
		public bool MoveNext() => owner.MayAnimate && inner.MoveNext();
		public void Reset() => throw new NotSupportedException();
		public void Dispose() => (inner as IDisposable)?.Dispose();
	}
	/// <summary>
	/// Owns one native unlock iterator for one player, stepping it only while this session, epoch,
	/// body and routing token still match.
	/// </summary>
	private sealed class Run : IEnumerator, IDisposable
	{
		internal readonly LocalSession Session;
		internal readonly World World;
		internal readonly ItemReceptacle Source;
		internal readonly PlayerSlot Player;
		internal readonly ActorPreparation Identity;
		internal readonly object token;
		private readonly IEnumerator native;
		private readonly long epoch;
		private readonly int control;
		private readonly int observedControl;
		internal readonly bool initiallyAnimated;
		private readonly bool controlOwned;
		internal OwnedRoutine Outer, ChildRoutine;
		internal bool Closed, FinalEvent, AnimationTaken;
		internal int AnimationVersion;
		private bool done, stepping, closing;
		internal bool sourceReleased, AnimationRestored;
		internal bool Available => Session.InteractionRouting.Available(Player);
		internal Run(LocalSession s, World w, ItemReceptacle source, PlayerSlot p, object token, IEnumerator native)
		{
			Session = s; World = w; Source = source; Player = p; this.token = token; this.native = native;
			Identity = new(s, p); epoch = w.Epoch;
			observedControl = HeroController.ControlVersion;
			// Takes the receptacle's expected version when checking is already on, else one below
			// the global version, e.g. global 10 with checking off gives 9.
			control = Check.Get(source) ? Version.Get(source) : HeroController.ControlVersion - 1;
			// True only if the receptacle was already checking, its expected version equals the
			// global one, and it is the current blocker; Dispose needs this before regaining hero
			// control.
			controlOwned = Check.Get(source) && control == observedControl && (object)w.Engine.Blocker() == source;
			initiallyAnimated = w.Engine.Animated(p.Hero) || ReceptaclePrompts.CanTransferTalk(s, source, p);
			AnimationVersion = p.Hero.AnimationControlVersion;
			// Forces the receptacle's control check on with the version chosen above from the
			// moment the run exists.
			Check.Set(source, true);
			Version.Set(source, control);
		}
		/// <summary>
		/// Requires the active session to be this one, an unchanged epoch, a current identity, and
		/// both hero and receptacle alive.
		/// </summary>
		private bool BodyCurrent => LocalSession.Active == Session && epoch == World.Epoch && Identity.Current && World.Engine.Alive(Player.Hero) && World.Engine.Alive(Source);
		// Only source-owned movement requires this body's animation token. Blocking,
		// manager cleanup and resource finalization remain independent of it.
		internal bool MayAnimate => BodyCurrent && !Player.Down && !Player.Hero.cState.dead && !World.Engine.Locked(Player.Hero) && AnimationTaken && Player.Hero.AnimationControlVersion == AnimationVersion && HeroController.ControlVersion == observedControl;
		internal void RestoreAnimation()
		{
			// Restores at most once, and only if neither the hero's animation version nor the
			// global control version moved since Stop recorded them.
			if (AnimationRestored || !Identity.Current || LocalSession.Active != Session || !World.Engine.Alive(Player.Hero) || Player.Down || Player.Hero.cState.dead || World.Engine.Locked(Player.Hero) || !AnimationTaken || Player.Hero.AnimationControlVersion != AnimationVersion || HeroController.ControlVersion != observedControl) return;
			World.Engine.Start(Player.Hero, AnimationVersion); AnimationRestored = true;
		}
		internal void EnableSource()
		{
			// Runs at most once and only while the routing token is still this run's.
			if (sourceReleased || !BodyCurrent || Session.InteractionRouting.Token(Source) != token) return;
			sourceReleased = true; bool animated = !Player.Down && !Player.Hero.cState.dead && !World.Engine.Locked(Player.Hero) && initiallyAnimated && Player.Hero.AnimationControlVersion == AnimationVersion;
			// Hands back this run's version when the player is still able and was animated from
			// the start, otherwise one below the current global version.
			Check.Set(Source, true); Version.Set(Source, animated ? control : HeroController.ControlVersion - 1); World.Engine.Enable(Source);
		}
		public object CurrentYield => native.Current; public object Current => CurrentYield;
		/// <summary>
		/// FinalEvent is set from the state before the step; once set, Blocks stops counting this
		/// run.
		/// </summary>
		private bool Advance() { FinalEvent = (int)State.GetValue(native) >= 7; return World.Engine.Step(native); }
		/// <summary>
		/// Before the receptacle is released, stepping also needs the same routing token, global
		/// control version and, unless already restored, hero animation version.
		/// </summary>
		private bool CanAdvance() => !Closed && BodyCurrent && Available && (sourceReleased || Session.InteractionRouting.Token(Source) == token && HeroController.ControlVersion == observedControl && (AnimationRestored || Player.Hero.AnimationControlVersion == AnimationVersion));
		public bool MoveNext()
		{
			if (Closed) return false;
			// Losing any condition disposes the run so Dispose's cleanup still happens.
			if (!CanAdvance()) { Dispose(); return false; }
			// Permit terminal cleanup, not another immutable payment.
			if ((int)State.GetValue(native) == 1 && (!Session.AcceptsNewWork || !World.Engine.CanPay(Source) || !CanAdvance() || !Session.AcceptsNewWork)) { Dispose(); return false; }
			// The context lease scopes native calls to this player; the stepping flag makes a
			// Dispose reached during the step return without closing.
			using var _ = Session.Context.Enter(Player); stepping = true;
			try { bool more = Advance(); if (!more) done = true; return more; }
			catch { done = true; throw; }
			finally { stepping = false; }
		}
		public void Reset() => throw new NotSupportedException();
		public void Dispose()
		{
			if (Closed || closing) return;
			// Dispose during a step leaves the run open; a later Dispose or failed MoveNext closes
			// it.
			if (stepping) { return; }
			closing = true;
			try
			{
				// With no current identity a default lease is used and no player context is
				// entered.
				using var _ = Identity.Current ? Session.Context.Enter(Player) : default(NativeContext.Lease);
				ChildRoutine?.Dispose(); ChildRoutine = null;
				// If the vanilla coroutine completes, its residual states promote
				// delivering->removing and removing->spent. finish(true) runs only
				// in the retained promoted spent state. Drive it directly; this is
				// the only way to complete after InteractManager ownership is lost.
				if (!done && BodyCurrent && Activated.Get(Source))
				{
					if ((int)State.GetValue(native) is 2 or 3) State.SetValue(native, 3);
					if ((int)State.GetValue(native) >= 2) for (int i = 0; i < 6 && BodyCurrent; i++) { if (!Advance()) { done = true; break; } }
					// The finally block still closes and releases the run when this throws.
					if (!done && BodyCurrent) throw new InvalidOperationException("El footer nativo de entrega cambió su contrato.");
				}
				if (Identity.Current)
				{
					RestoreAnimation(); EnableSource();
					// Regains control only when the receptacle is gone, this run held the blocker,
					// the hero's control is relinquished and the player is able, and neither
					// control version changed.
					if (!World.Engine.Alive(Source) && controlOwned && initiallyAnimated && Player.Hero.controlReqlinquished && !Player.Down && !Player.Hero.cState.dead && !World.Engine.Locked(Player.Hero) && HeroController.ControlVersion == control && Player.Hero.AnimationControlVersion == AnimationVersion)
					{ var blocker = World.Engine.Blocker(); if (blocker == null || blocker == Source) { if (blocker == Source) World.Engine.SetBlocker(null); World.Engine.Regain(Player.Hero); } }
				}
				Session.Trace?.Record("interaction", "item-unlock finish paid=" + Activated.Get(Source) + " completed=" + done + " worldCurrent=" + (epoch == World.Epoch) + " bodyCurrent=" + Identity.Current, Player.Index + 1);
			}
			finally { Closed = true; World.Runs.Remove(this); (native as IDisposable)?.Dispose(); if (Identity.Current && Session.InteractionRouting.Token(Source) == token) Session.InteractionRouting.Complete(Source); }
		}
	}
	/// <summary>
	/// Replaces the Backend for this session, creating its World if needed.
	/// </summary>
	internal static void Configure(LocalSession s, Backend engine) => Worlds.GetOrCreateValue(s).Engine = engine;
	// The opening state mutates the shared receptacle before the vanilla coroutine
	// is wrapped.  Its manager-owned owner is established only by StartCoroutine.
	internal static IEnumerator Wrap(LocalSession s, ItemReceptacle source, IEnumerator native)
	{
		// A native iterator for an already activated receptacle is replaced with
		// PartyDeath.Empty() instead of running.
		if (native.GetType() == NativeType && NativeSource.GetValue(native) == source && Activated.Get(source)) return PartyDeath.Empty();
		var p = s.InteractionRouting.BoundFor(source); var token = s.InteractionRouting.Token(source);
		// Anything not bound to the current player's live activation is returned unchanged and
		// runs as vanilla.
		if (native.GetType() != NativeType || NativeSource.GetValue(native) != source || p == null || token == null || s.Context.IsTargetSelection || s.Context.Current != p || !s.InteractionRouting.CurrentActivation(source, token, p) || Activated.Get(source)) return native;
		// A second run for a receptacle that already has one is replaced with PartyDeath.Empty().
		var w = Worlds.GetOrCreateValue(s); if (w.Runs.Any(run => (object)run.Source == source)) return PartyDeath.Empty();
		var r = new Run(s, w, source, p, token, native); LastOwners.Remove(source); LastOwners.Add(source, r); w.Runs.Add(r); Iterators.Add(native, r);
		// Registering the outer routine in Outers is what lets OnManager recognise it.
		r.Outer = new OwnedRoutine(s, p, r, false, true); Outers.Add(r.Outer, r); return r.Outer;
	}
	// A second prompt must never restore the animation reservation of a first
	// native payment. Only the idempotent last finalizer owns that singleton.
	internal static bool TryCleanupOwner(LocalSession s, NPCControlBase source, out PlayerSlot player)
	{
		player = null;
		// Returns false when no Run was ever recorded for this receptacle, or below when another
		// token now holds it; player stays null if the run belongs to another session or body.
		if (source is not ItemReceptacle r || !LastOwners.TryGetValue(r, out var run)) return false;
		var token = s.InteractionRouting.Token(source);
		if (token != null && token != run.token) return false;
		if (run.Session == s && run.Identity.Current) player = run.Player;
		return true;
	}
	// The manager identifies only exact two-step OwnedRoutine shapes. Native descent keys are never
	// inserted here. Preparation/settlement (including first-use typing) is owned by
	// ReceptaclePrompts so both callbacks use one convergent path.
	internal static Coroutine Schedule(LocalSession s, IEnumerator routine) => Worlds.GetOrCreateValue(s).Engine.Schedule(s, routine);
	internal static bool OnManager(LocalSession s, IEnumerator routine) => routine is OwnedRoutine o && Outers.TryGetValue(o, out var r) && r.Session == s;
	/// <summary>
	/// True while an open run has not yet released its receptacle.
	/// </summary>
	internal static bool HoldCompletion(LocalSession s, InteractableBase source) => Worlds.TryGetValue(s, out var w) && w.Runs.Any(r => (object)r.Source == source && !r.Closed && !r.sourceReleased);
	internal static bool Blocks(LocalSession s) => Worlds.TryGetValue(s, out var w) && w.Runs.Any(r => !r.Closed && !r.FinalEvent);
	/// <summary>
	/// Disposes the outer routine when identity is lost, the receptacle is inactive, routing is
	/// unavailable, or taken animation changed; the Run itself is disposed directly only when
	/// identity is lost.
	/// </summary>
	internal static void Tick(LocalSession s) { if (Worlds.TryGetValue(s, out var w)) foreach (var r in w.Runs.ToArray()) if (!r.Identity.Current || !w.Engine.Active(r.Source) || !r.Available || r.AnimationTaken && !r.AnimationRestored && r.Player.Hero.AnimationControlVersion != r.AnimationVersion) { r.Outer?.Dispose(); if (!r.Identity.Current) r.Dispose(); } }
	internal static void Disable(LocalSession s, object source) { if (Worlds.TryGetValue(s, out var w)) foreach (var r in w.Runs.ToArray()) if (r.Source == source) r.Outer?.Dispose(); }
	internal static void Retire(LocalSession s, PlayerSlot p) { if (Worlds.TryGetValue(s, out var w)) foreach (var r in w.Runs.ToArray()) if (r.Player == p) r.Outer?.Dispose(); }
	/// <summary>
	/// Bumping the epoch first makes every existing run fail BodyCurrent, so Dispose skips driving
	/// the native footer.
	/// </summary>
	internal static void Clear(LocalSession s) { if (Worlds.TryGetValue(s, out var w)) { w.Epoch++; foreach (var r in w.Runs.ToArray()) { r.Outer?.Dispose(); r.Dispose(); } } }
	// Keep static takeover and any lazily copied thunk that reads the always-authored iterator.
	internal static void Stop(HeroController hero, IEnumerator native)
	{
		// An iterator with no Run gets the plain game call.
		if (!Iterators.TryGetValue(native, out var r)) { hero.StopAnimationControl(); return; }
		bool owned = r.World.Engine.Animated(hero) || r.initiallyAnimated && hero.AnimationControlVersion == r.AnimationVersion;
		// Only the run's own hero is stopped; the stored version is the hero's plus one, e.g. 5
		// becomes 6, which MayAnimate and RestoreAnimation then require.
		if (!owned || (object)hero != r.Player.Hero) return; int token = hero.AnimationControlVersion; r.World.Engine.Stop(hero); r.AnimationTaken = owned; r.AnimationVersion = token + 1;
	}
	/// <summary>
	/// Start is routed to RestoreAnimation, which may do nothing if conditions no longer hold.
	/// </summary>
	internal static void Start(HeroController hero, IEnumerator native) { if (Iterators.TryGetValue(native, out var r)) r.RestoreAnimation(); else hero.StartAnimationControl(); }
	/// <summary>
	/// A matched run plays the clip only while it may animate; otherwise the call is dropped.
	/// </summary>
	internal static void Play(tk2dSpriteAnimator sprite, tk2dSpriteAnimationClip clip, IEnumerator native) { if (!Iterators.TryGetValue(native, out var r)) sprite.Play(clip); else if (r.MayAnimate) r.World.Engine.Play(sprite, clip); }
	internal static bool MayPlay(IEnumerator native) => !Iterators.TryGetValue(native, out var r) || r.MayAnimate;
	/// <summary>
	/// A matched run re-enables through EnableSource, which applies its own token and version
	/// rules.
	/// </summary>
	internal static void Enable(InteractableBase source, IEnumerator native) { if (!Iterators.TryGetValue(native, out var r)) FieldAccess.OpenMethod<Action<InteractableBase>>(typeof(InteractableBase), "EnableInteraction")(source); else r.EnableSource(); }
	internal static IEnumerator Child(MonoBehaviour source, IEnumerator child, IEnumerator native)
	{
		if (!Iterators.TryGetValue(native, out var r)) return child;
		// The child is wrapped so it stops as soon as the run may no longer animate, and Dispose
		// disposes it.
		r.ChildRoutine = new OwnedRoutine(r.Session, r.Player, new AnimationChild(r, child), false, true); return r.ChildRoutine;
	}
}
