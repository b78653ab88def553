/*
 * Discovers game types at runtime by walking the class chain of live components, then patches
 * their declared instance methods with Harmony hooks chosen by type and method name. At call time
 * the hooks decide which local player a native call belongs to. Each prefix either skips the
 * original by returning false, or opens a NativeContext lease for a player that the paired
 * finalizer later closes. ScopePrefix is the shared resolver: the charge, control, blocker,
 * state-trace and FSM-event prefixes run their own routing or tracing first and then delegate to
 * it. Slide, particle and status hooks hand off to session helpers instead.
 */
using BepInEx;
using BepInEx.Bootstrap;
using GlobalEnums;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using System.Diagnostics;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
namespace Cyrorix.Silksong.Native;

internal sealed partial class NativeHooks : IDisposable
{
    /// <summary>
    /// Each live component's class chain is walked up to, but not including, MonoBehaviour, so
    /// methods declared on game base classes are patched too. Destroyed components test false in
    /// Unity and are skipped.
    /// </summary>
    internal void EnsureActorTypes(Component[] components)
    {
        foreach (Component component in components)
            if (component)
                for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                    ScanActorType(type);
    }
    /// <summary>
    /// GetComponentsInChildren with true also collects components on inactive children, so panes
    /// that are hidden when the menu is built still get patched.
    /// </summary>
    internal void EnsureInventoryTypes(GameObject root)
    {
        foreach (MonoBehaviour component in root.GetComponentsInChildren<MonoBehaviour>(true))
            if (component)
                for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                    ScanInventoryType(type);
    }

    void ScanInventoryType(Type type)
    {
        // Only non-generic types from the assembly that defines InventoryPaneList are accepted.
        // HashSet.Add returns false for a type already seen, so each type is patched once however
        // many panes share it.
        if (type.Assembly != typeof(InventoryPaneList).Assembly || type.IsGenericType || !inventoryTypes.Add(type))
            return;
        // DeclaredOnly keeps inherited methods out; those are handled when the walk in
        // EnsureInventoryTypes reaches the declaring base type.
        foreach (MethodInfo method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance
            | BindingFlags.NonPublic | BindingFlags.Public))
        {
            // Abstract methods, open generics and methods with no IL body have nothing Harmony can
            // patch.
            if (method.IsAbstract || method.ContainsGenericParameters || method.GetMethodBody() == null)
                continue;
            bool pane = typeof(InventoryPaneBase).IsAssignableFrom(type);
            string prefix;
            // The order of these checks matters. Pane start and end are tested first, then Update
            // on the five input-driven menu types, then InventoryPaneInput enable and disable.
            // Every other method falls back to the generic inventory scope.
            if (method.Name == "PaneStart" && pane)
                prefix = "InteractionPaneStartPrefix";
            else if (method.Name == "PaneEnd" && pane)
                prefix = "InteractionPaneEndPrefix";
            else if (method.Name == "Update"
                && (type == typeof(InventoryPaneInput) || type == typeof(UISelectionList)
                    || type == typeof(ShopSubItemSelection) || type == typeof(SimpleShopMenu)
                    || type == typeof(MapMarkerMenu)))
                prefix = "InventoryInputScopePrefix";
            else if (type == typeof(InventoryPaneInput) && method.Name is "OnEnable" or "OnDisable")
                prefix = "InventoryInputLifecyclePrefix";
            else
                prefix = "InventoryScopePrefix";
            // Each method gets a prefix and ScopeFinalizer, with no postfix. Of the three
            // transpiler predicates the first match wins: a method that both reads the shop
            // balance and confirms a purchase gets only ShopBalanceTranspiler.
            Patch(method, prefix, null, "ScopeFinalizer",
                ShopBalanceReader(method) ? "ShopBalanceTranspiler"
                : ShopConfirmationTarget(method) ? "ShopConfirmTranspiler"
                : ShopCloseTarget(method) ? "ShopCloseTranspiler" : null);
        }
    }

    void ScanActorType(Type type)
    {
        // The filters run before the dedup set. Rejected types are re-tested on later scans but
        // are never recorded, and only accepted types enter scanned.
        if (type.IsGenericType || type.ContainsGenericParameters)
            return;
        // Besides the hero's own assembly, only PlayMakerFSM and tk2dSpriteAnimator are admitted
        // from other assemblies.
        if (type.Assembly != typeof(HeroController).Assembly && type != typeof(PlayMakerFSM) && type != typeof(tk2dSpriteAnimator))
            return;
        if (!scanned.Add(type))
            return;
        // Methods of these hero-side types are all patched. Any other type has only its Unity
        // messages, OnAnimation callbacks and coroutine-returning methods patched, which is what
        // the filter below enforces.
        bool heroType = type == typeof(HeroController) || type == typeof(HeroAnimationController)
            || type == typeof(HeroWaterController) || type == typeof(HeroBox) || type == typeof(HeroVibrationController)
            || type == typeof(HeroTalkAnimation) || type == typeof(HeroChargeEffects)
            || type == typeof(CollectableItemHeroReaction) || type == typeof(VibrationPlayer);
        bool hero = type == typeof(HeroController);
        foreach (MethodInfo method in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance
            | BindingFlags.NonPublic | BindingFlags.Public))
        {
            // IsSpecialName excludes property and event accessors and operators, so only ordinary
            // methods are hooked.
            if (method.IsSpecialName || method.ContainsGenericParameters || method.IsAbstract || method.GetMethodBody() == null)
                continue;
            // A method counts as a coroutine when its return type is assignable to IEnumerator. In
            // the fallback branch such methods also get RoutinePostfix.
            bool routine = typeof(IEnumerator).IsAssignableFrom(method.ReturnType);
            if (!heroType && !Messages.Contains(method.Name)
                && !method.Name.StartsWith("OnAnimation", StringComparison.Ordinal) && !routine)
                continue;
            string name = method.Name;
            // The branches are tried first-match in order. HeroChargeEffects is claimed before any
            // HeroController check. Overloads are told apart by parameter count: the two-argument
            // Move, the six-argument TakeDamage, and RegainControl with one argument for the
            // interaction transpiler.
            if (type == typeof(HeroChargeEffects))
                Patch(method, "ChargeOwnerPrefix", routine ? "RoutinePostfix" : null, "ScopeFinalizer", null);
            else if (hero && name is "Die" or "DieFromHazard")
                Patch(method, "DeathPrefix", "DeathPostfix", "DeathFinalizer", null);
            else if (hero && name is "Awake" or "Start")
                Patch(method, "ScopePrefix", name == "Start" ? "StartedPostfix" : null, "RoomActorInitFinalizer",
                    name == "Start" ? "GuestStartupHealthTranspiler" : null);
            else if (hero && name is "Update" or "FixedUpdate")
                Patch(method, "WeakHeroLoopPrefix", name == "FixedUpdate" ? "HeroLoopProbePostfix" : null,
                    "WeakHeroLoopFinalizer", name == "Update" ? "NailChargeHoldTranspiler" : "BoundedSilkRegenTranspiler");
            else if (hero && name == "Move" && method.GetParameters().Length == 2)
                Patch(method, "SilkFinaleMove", null, "ScopeFinalizer", null);
            else if (hero && name is "EnterUpdraft" or "ExitUpdraft")
                Patch(method, "UpdraftNativePrefix", "UpdraftNativePostfix", "ScopeFinalizer", null);
            else if (hero && name is "DownspikeBounce" or "DownspikeBounceSlightlyShort" or "DownspikeBounceShort")
                Patch(method, "PogoBouncePrefix", "PogoBouncePostfix", "ScopeFinalizer", null);
            else if (hero && name is "Jump" or "CancelJump" or "JumpReleased" or "FinishDownspike" or "CancelDownSpike")
                Patch(method, "PogoPhasePrefix", "PogoPhasePostfix", "ScopeFinalizer", null);
            else if (hero && name == "TickFrostEffect")
                Patch(method, "FrostTickPrefix", null, "ScopeFinalizer", null);
            else if (hero && name == "MaxRegenSilk")
                Patch(method, "ScopePrefix", null, "ScopeFinalizer", "BoundedSilkRegenTranspiler");
            else if (hero && name is "Invulnerable" or "StartRecoil")
                Patch(method, "ScopePrefix", "DamageWindowPostfix", "ScopeFinalizer", null);
            else if (hero && name == "LookForQueueInput")
                Patch(method, "ScopePrefix", null, "ScopeFinalizer", "InteractionQueueTranspiler");
            else if (hero && name == "CanNailArt")
                Patch(method, "NailArtPrefix", "NailArtPostfix", "ScopeFinalizer", null);
            else if (hero && name is "RelinquishControl" or "RelinquishControlNotVelocity" or "RegainControl")
                Patch(method, "ControlTracePrefix", "ControlTracePostfix", "ControlTraceFinalizer",
                    name == "RegainControl" && method.GetParameters().Length == 1 ? "InteractionRegainTranspiler" : null);
            else if (hero && name == "StopAnimationControl")
                Patch(method, "WeakAnimationStopPrefix", "WeakAnimationStopPostfix", "WeakAnimationStopFinalizer", null);
            else if (hero && name is "AddInputBlocker" or "RemoveInputBlocker")
                Patch(method, "BlockerTracePrefix", "BlockerTracePostfix", "BlockerTraceFinalizer", null);
            else if (hero && name == "TakeDamage" && method.GetParameters().Length == 6)
                Patch(method, "IncomingHitPrefix", "IncomingHitPostfix", "IncomingHitFinalizer", "IncomingDamageTranspiler");
            else if (TestAbilityReader(method))
                Patch(method, "ScopePrefix", null, "ScopeFinalizer", "TestAbilityTranspiler");
            else if (hero && name == "SetState")
                Patch(method, "HeroStateTracePrefix", null, "ScopeFinalizer", null);
            else
                Patch(method, "ScopePrefix",
                    hero && name == "IsInputBlocked" ? "WaitingInputPostfix"
                    : hero && name == "IsPaused" ? "InventoryPausedPostfix"
                    : hero && name == "CanOpenInventory" ? "InventoryCanOpenPostfix"
                    : routine ? "RoutinePostfix" : null,
                    "ScopeFinalizer", null);
        }
    }

	/// <summary>
	/// Charge effects with a recorded owner enter that owner's scope through
	/// ChargeEffectsOwnership. Unrecorded effects that belong to a retired player's object are
	/// skipped. Everything else goes to the general resolver. With no active session the original
	/// runs with no lease.
	/// </summary>
	static bool ChargeOwnerPrefix(HeroChargeEffects __instance, MethodBase __originalMethod, out NativeContext.Lease __state)
		{
			__state = default;
			LocalSession session = LocalSession.Active;
			if (session == null)
				return true;
			if (ChargeEffectsOwnership.Known(__instance))
				return ChargeEffectsOwnership.Enter(session, __instance, out __state);
			if (session.RetiredSource(__instance.gameObject))
				return false;
			return ScopePrefix(__instance, __originalMethod, out __state);
		}
	/// <summary>
	/// Resolves which player owns a native call and opens a lease for that player. Returning true
	/// with a default lease lets the original run unscoped, and returning false skips it. Special
	/// machines and menus are handled first, then unowned or stale objects are rejected, then an
	/// owner is looked up through a fallback chain, and finally per-frame work is suppressed for
	/// players who should not act.
	/// </summary>
	static bool ScopePrefix(object __instance, MethodBase __originalMethod, out NativeContext.Lease __state)
{
    __state = default;
    LocalSession session = LocalSession.Active;
    // The updraft check runs before the null-session test because it receives the possibly null
    // session itself.
    if (TryUpdraftScope(session, __instance, out bool updraftAllowed, out __state))
        return updraftAllowed;
    if (session == null)
        return true;
    if (__instance is Fsm delayedFsm && DelayedSpikeScope(session, delayedFsm, out __state))
        return true;
    if (__instance is Fsm motherFsm && GrandMotherSilk.TryScope(session, motherFsm, out __state))
        return true;
    // Lift and gate machines that these controllers direct always run as the primary player,
    // whoever triggered them.
    if (__instance is Fsm transportFsm
        && (GrandGateControl.Directs(session, transportFsm) || UnderworksLift.Directs(session, transportFsm)))
    {
        __state = session.Context.Enter(session.Primary);
        return true;
    }
    // UpgradeCinematics only observes the call here; it does not decide whether the call runs or
    // who owns it.
    if (__instance is Fsm voiceFsm)
        UpgradeCinematics.Observe(session, voiceFsm, __originalMethod.Name);
    if (__instance is Fsm wakeFsm
        && (session.MemoryWake?.OwnsWorldFsm(wakeFsm) == true
            || SilkHeartPickup.Hero(session, wakeFsm) != null))
    {
        __state = session.Context.Enter(session.Primary);
        return true;
    }
    if (__instance is YesNoBox confirmation
        && __originalMethod.Name is "SelectYes" or "SelectNo"
        && !MenuWindows.Allows(session, __instance))
        return false;
    // TryOwner returning true with a null owner means the menu is known but its player is gone, so
    // the call is dropped.
    bool ownsMenu = MenuWindows.TryOwner(session, __instance, out PlayerSlot menuOwner);
    if (ownsMenu && menuOwner == null)
        return false;
    if (!ownsMenu && __instance is Fsm && session.InteractionRouting?.StaleMenu(__instance) == true)
        return false;
    // FSMs that WeakWalkGraph does not permit are blocked, except for exit and teardown calls,
    // which still run so the machine can stop cleanly.
    if (__instance is Fsm unknownFsm && !WeakWalkGraph.Permitted(unknownFsm)
        && __originalMethod.Name is not ("OnExit" or "OnDisable" or "OnDestroy" or "Stop" or "StopAndReset"))
        return false;
    // The first non-null owner wins: flea game, then bench, then departure menu, then bellway
    // rider. Non-FSM instances start with no owner.
    PlayerSlot owner = __instance is Fsm fleaFsm
        ? session.FleaGames?.ScopeOwner(fleaFsm) ?? session.Benches?.BenchOwner(fleaFsm)
            ?? session.Transports?.Menus.Departure.Owner(fleaFsm) ?? BellwayMapOpening.ActiveRider(session, fleaFsm)
        : null;
    // Discover is called for its side effect on every FSM, and its result later gates the
    // primary-player and motion fallbacks.
    bool discovered = __instance is Fsm sceneFsm && SceneHeroBindings.Discover(session, sceneFsm);
    if (__instance is Fsm staticActorFsm && ActorFsmOwnership.TryOwner(session, staticActorFsm, out PlayerSlot staticActorOwner)
        && staticActorOwner == null)
        return false;
    if (owner == null && __instance is Fsm claimed
        && !ActorFsmOwnership.TryOwner(session, claimed, out _)
        && NativeControlOwners.TryOwner(session, claimed, out PlayerSlot nativeControlOwner) && nativeControlOwner == null)
        return false;
    // A lifetime-tracked reader whose player has left is blocked, except for OnDisable and
    // OnDestroy.
    if (session.Transitions?.Lifetimes.KnownReader(__instance) == true
        && session.Transitions.Lifetimes.For(__instance) == null
        && __originalMethod.Name is not ("OnDisable" or "OnDestroy"))
        return false;
    bool terminal = session.Transitions?.Lifetimes.TerminalReader(__instance) == true;
    // While spawning is above zero the pool owner decides alone. Otherwise the menu owner, then
    // the FSM owner, then the terminal lifetime owner or general resolution is used. Later steps
    // only fill in a still-null actor.
    PlayerSlot actor = spawning > 0
        ? PreparedPoolOwner(session, __instance)
        : menuOwner ?? owner ?? (terminal ? session.Transitions.Lifetimes.For(__instance)
            : session.Resolve(__instance));
    // targeted becomes true only when an enemy lookup below supplies the actor.
    bool targeted = false;
    PlayerSlot inventoryOwner = menuOwner ?? session.Inventory.For(__instance);
    if (actor == null)
        actor = inventoryOwner;
    if (actor == null)
        actor = session.Transports?.Menus.For(__instance);
    if (actor == null)
        actor = session.Transitions?.Lifetimes.For(__instance);
    if (actor == null)
        actor = session.InteractionRouting?.For(__instance);
    if (actor == null)
        actor = DialogueHandoff.ConversationActor(session, __instance);
    // An Update on an FSM that the inventory listens to is scoped to the listening player, and
    // counts as inventory-owned so the idle suppression below does not apply.
    if (actor == null && __instance is Fsm scannerOwned && __originalMethod.Name == "Update"
        && session.Inventory.Listen(scannerOwned) is PlayerSlot scanningPlayer)
    {
        actor = scanningPlayer;
        inventoryOwner = scanningPlayer;
    }
    if (actor == null && discovered && session.Context.IsTargetSelection)
        actor = session.Primary;
    if (actor == null && !discovered
        && __instance is Fsm motionFsm && motionFsm.Owner
        && __originalMethod.Name is not ("OnDisable" or "OnDestroy"))
    {
        // Machines on HUD objects run as the primary player. Other owned machines fall back to an
        // enemy lookup only when no player is in scope or a target is being chosen.
        if (session.IsHud(motionFsm.Owner))
            actor = session.Primary;
        else if (session.Context.Current == null || session.Context.IsTargetSelection)
        {
            actor = session.Enemies.For(motionFsm.Owner, false);
            targeted = actor != null;
        }
    }
    // No owner found: the original runs natively with no lease.
    if (actor == null)
        return true;
    // Dialogue targets are bound before the original starts the conversation, so routing already
    // knows them during it.
    if (__instance is InteractableBase interactable
        && __originalMethod.Name is "SendEvent" or "OnStartDialogue" or "OnStartingDialogue")
        session.InteractionRouting?.BindTargets(interactable);
    string methodName = __originalMethod.Name;
    // Per-frame and contact callbacks are skipped for players who are down, suspended, waiting to
    // exit, in error, riding a transport or ghosted. Terminal and inventory-owned calls are
    // exempt. && binds tighter than ||, so the room checks apply only to guests: a player with
    // Index 1 who is Ready while RoomReady is false is skipped, but Index 0 in the same state
    // still runs.
    if (!terminal && inventoryOwner == null && methodName is "Update" or "FixedUpdate"
            or "LateUpdate" or "LateFixedUpdate" or "OnTriggerStay2D" or "OnUpdate"
            or "OnFixedUpdate" or "OnLateUpdate" or "OnTriggerEnter2D" or "OnCollisionEnter2D"
            or "OnCollisionStay2D"
        && (actor.Down || actor.Suspended || actor.WaitingForExit || actor.Error.Length > 0
            || session.Transports?.Has(actor) == true
            || actor.Index != 0 && (actor.Ready && !session.RoomReady
                || session.Arrival?.Holds(actor) == true) || session.Rescue.IsGhost(actor)))
        return false;
    // The lease is what ScopeFinalizer later disposes. HeroController calls also refresh that
    // player's input queue.
    __state = session.Context.Enter(actor, targeted);
    if (__instance is HeroController)
        session.UpdateQueue(actor);
    return true;
}
	static void ParticleScaleEnabled(SetParticleScale __instance)
		{
			// Particle scale is refreshed on enable only while a session is bound.
			if (LocalSession.Active?.Bound == true)
				ParticleScaleLifecycle.Refresh(__instance, true);
		}

	/// <summary>
	/// While bound, a null reference is skipped outright, and a destroyed Unity object (which tests
	/// false) is dropped from tracking and skipped. Live instances are refreshed before the
	/// original Update runs.
	/// </summary>
	static bool ParticleScaleUpdate(SetParticleScale __instance)
	{
		if (LocalSession.Active?.Bound != true)
			return true;
		if (__instance is null)
			return false;
		if (!__instance)
		{
			ParticleScaleLifecycle.RemoveDead(__instance);
			return false;
		}
		ParticleScaleLifecycle.Refresh(__instance, false);
		return true;
	}

	static bool SlideContactPrefix(SlideSurface __instance, Collider2D collision,
		MethodBase __originalMethod, out NativeContext.Lease __state)
	{
		__state = default;
		LocalSession session = NativeSession();
		if (session?.Bound != true || session.Slides == null)
			return true;
		// The collider is resolved to a player first. A collider that resolves but is not that
		// player's hero object is rejected below.
		PlayerSlot player = session.Resolve(collision);
		// A surface collision is the exact local hero volume in the shared
		// world scene; native continues to treat a correctly scoped hero
		// overlap as an ordinary trigger.
		if (player != null && (!collision || collision.gameObject != player.Hero.gameObject))
			return false;
		// A null or destroyed collider is passed on as a null source. Slides.Contact decides
		// whether the original runs and supplies the lease.
		return session.Slides.Contact(__instance, player,
			session.RetiredSource(collision ? collision.gameObject : null),
			__originalMethod.Name, out __state);
	}

	static bool SlideOwnerPrefix(SlideSurface __instance, MethodBase __originalMethod,
		out NativeContext.Lease __state)
	{
		__state = default;
		// Lifecycle calls read the active session directly, while other slide calls go through
		// NativeSession.
		LocalSession session = __originalMethod.Name is "OnEnable" or "OnDisable" or "OnDestroy"
			? LocalSession.Active : NativeSession();
		// With no bound session or slide tracker the original runs unchanged; otherwise
		// Slides.Scope decides and supplies the lease.
		return session?.Bound != true || session.Slides == null
			|| session.Slides.Scope(__instance, __originalMethod.Name, out __state);
	}

	static void SlideDestroyedPostfix(SlideSurface __instance)
	{
		LocalSession.Active?.Slides?.Forget(__instance);
	}

	/// <summary>
	/// When bound with a slide tracker, the original query never runs; Slides.Query supplies the
	/// result by method name.
	/// </summary>
	static bool SlideQueryPrefix(MethodBase __originalMethod, ref bool __result)
	{
		LocalSession session = NativeSession();
		if (session?.Bound != true || session.Slides == null)
			return true;
		session.Slides.Query(__originalMethod.Name, out __result);
		return false;
	}

	static bool PersonalScreenStatusPrefix()
	{
		LocalSession session = LocalSession.Active;
		PlayerSlot owner = session?.Context.Current;
		// The original runs when unbound, with no player in scope, during target selection, or for
		// player index 0. Calls scoped to any other player are skipped.
		return session?.Bound != true || owner == null || session.Context.IsTargetSelection || owner.Index == 0;
	}

	static Exception ControlTraceFinalizer(Exception __exception, ControlTraceState __state)
		{
			return ScopeFinalizer(__exception, __state.Lease);
		}

	/// <summary>
	/// Silk-heart and memory-wake routing may veto the call before anything else. Recovery and
	/// source state is captured next, then the call goes through ScopePrefix. The owner's
	/// preparation and control snapshot are stored in __state for the later hooks of this call.
	/// </summary>
	static bool ControlTracePrefix(HeroController __instance, MethodBase __originalMethod,
		object[] __args, out ControlTraceState __state)
	{
		LocalSession session = LocalSession.Active;
		__state = default;
		if (__originalMethod.Name == "RelinquishControl" && session?.Bound == true
			&& !SilkHeartPickup.RouteTakeControl(session, __instance, FsmOrigins.ExecutingAction))
			return false;
		// Comparing with == false lets a missing MemoryWake, which yields null, through. A
		// RegainControl call with no arguments is treated as a true argument.
		if (__originalMethod.Name == "RegainControl" && session != null
			&& session.MemoryWake?.RouteRelease(__instance, FsmOrigins.ExecutingAction,
				__args.Length == 0 || (bool)__args[0]) == false)
			return false;
		__state.Festival = session?.FleaGames;
		__state.Ticket = __state.Festival?.RecoveryTicket;
		__state.Source = FsmOrigins.ExecutingMachine;
		// Tracing fires only when the call would change control, meaning a regain while control is
		// relinquished or a relinquish while it is held. The field name controlReqlinquished is
		// the game's own spelling.
		if (session?.Trace?.Enabled == true && (__originalMethod.Name == "RegainControl"
			? __instance.controlReqlinquished : !__instance.controlReqlinquished))
		{
			session.Trace.ControlBoundary(session, __instance, __originalMethod.Name, "before");
			PlayerSlot actor = session.Resolve(__instance);
			PlayerSlot source = session.Context.Current;
			session.Trace.Record("control",
				__originalMethod.Name + " source=" + (source == null ? "native" : "P" + (source.Index + 1))
					+ " selection=" + session.Context.IsTargetSelection + " | " + new StackTrace(1).ToString(),
				actor?.Index + 1 ?? 0);
		}
		bool allowed = ScopePrefix(__instance, __originalMethod, out __state.Lease);
		try
		{
			if (!allowed)
				return false;
			SharedWeakness.BeforeNativeControl(__instance);
			if (session?.Bound != true)
				return true;
			Fsm executingFsm = FsmOrigins.ExecutingMachine;
			PlayerSlot controlOwner = session.Resolve(__instance);
			if (controlOwner != null)
			{
				__state.Actor = new ActorPreparation(session, controlOwner);
				__state.ActorSession = session;
				NativeControlOwners.CaptureCurrent(session, controlOwner, __originalMethod.Name);
				// A flea game may refuse a native release; the lease already sits in __state, so
				// the finalizer still disposes it.
				if (__originalMethod.Name == "RegainControl"
					&& session.FleaGames?.PrepareNativeRelease(executingFsm, controlOwner) == false)
					return false;
			}
			if (__originalMethod.Name.StartsWith("RelinquishControl", StringComparison.Ordinal))
				SharedWeakness.Boundary(session, __instance, __originalMethod.Name, executingFsm);
			WeakEventRecovery.BeforeControl(session, __instance, __originalMethod.Name, executingFsm);
			// The control version and prior free state are recorded only when this lease is
			// current and the context matches the owner outside target selection, so later
			// comparisons refer to this player alone.
			if (__state.Ticket != null || executingFsm != null)
			{
				if (__state.Actor.Current && LocalSession.Active == session
					&& session.Context.Current == controlOwner
					&& session.Context.CurrentIdentity && !session.Context.IsTargetSelection)
				{
					__state.ControlVersionBefore = HeroController.ControlVersion;
					__state.SteamWasFree = !__instance.controlReqlinquished;
				}
			}
		return true;
		}
		catch
		{
			__state.Lease.Dispose();
			__state = default;
			throw;
		}
	}

	static bool BlockerTracePrefix(HeroController __instance, object blocker,
		MethodBase __originalMethod, out BlockerScope __state)
	{
		LocalSession session = LocalSession.Active;
		PlayerSlot actor = session?.Resolve(__instance);
		__state = default;
		Fsm confirmationOwner = FsmOrigins.Action is AddHeroInputBlocker or RemoveHeroInputBlocker
			? FsmOrigins.ExecutingMachine : null;
		// Using is false lets a null result, meaning no interaction routing, through. Only an
		// explicit refusal skips the blocker call.
		if (session != null && session.InteractionRouting?.RouteInputBlock(
			__instance, blocker, confirmationOwner, __originalMethod.Name == "AddInputBlocker",
			out __state.Confirm) is false)
			return false;
		// Blockers added by a FSM AddHeroInputBlocker action may get a cinematic callback, which
		// is chained onto any confirmation already set.
		if (__originalMethod.Name == "AddInputBlocker" && session != null
			&& FsmOrigins.Action is AddHeroInputBlocker && confirmationOwner != null
			&& UpgradeCinematics.CaptureBlocker(session, confirmationOwner, __instance, blocker) is Action scoped)
			__state.Confirm += scoped;
		// Trace failures are swallowed so that diagnostics cannot break the blocker call itself.
		try
		{
			if (session?.Trace?.Enabled == true && actor != null)
				session.Trace.Record("input-blocker", __originalMethod.Name + " token="
					+ (blocker?.GetType().FullName ?? "null") + " | " + new StackTrace(1).ToString(),
					actor?.Index + 1 ?? 0);
		}
		catch (Exception)
		{
		}
		return ScopePrefix(__instance, __originalMethod, out __state.Lease);
	}

	static Exception BlockerTraceFinalizer(Exception __exception, BlockerScope __state)
	{
		return ScopeFinalizer(__exception, __state.Lease);
	}

	static bool HeroStateTracePrefix(HeroController __instance, ActorStates newState,
		MethodBase __originalMethod, out NativeContext.Lease __state)
	{
		LocalSession session = LocalSession.Active;
		PlayerSlot actor = session?.Resolve(__instance);
		// Only real transitions into no_input are recorded; repeating the same state is ignored.
		if (session?.Trace?.Enabled == true && actor != null
			&& newState == ActorStates.no_input && __instance.hero_state != newState)
			session.Trace.Record("no-input-request", "SetState "
				+ __instance.hero_state + " -> " + newState + " | "
				+ new StackTrace(1).ToString(), actor.Index + 1);
		return ScopePrefix(__instance, __originalMethod, out __state);
	}

	static bool FsmEventPrefix(object __instance, MethodBase __originalMethod, object[] __args,
		out NativeContext.Lease __state)
	{
		__state = default;
		LocalSession session = LocalSession.Active;
		if (session == null)
			return true;
		// When several arguments qualify, the last string or FsmEvent argument gives the event
		// name.
		string eventName = null;
		foreach (object argument in __args)
		{
			if (argument is string text)
				eventName = text;
			else if (argument is FsmEvent fsmEvent)
				eventName = fsmEvent.Name;
		}
		// The death check pairs the instance's player with the current scope, or the primary
		// player when nothing is in scope. Rejected events are logged and skipped.
		if (session.Death?.BlockNotification(session.Resolve(__instance),
			session.Context.Current ?? session.Primary, eventName) == true)
		{
			Cyrorix.Silksong.Diagnostics.RuntimeDiagnostics.TravelEvent(session, __instance, eventName, "death-rejected");
			return false;
		}
		// Personal events need an owner found through bench, resolution or inventory, and
		// PersonalNotificationAllowed must accept that owner.
		if (eventName != null && PersonalEvents.Contains(eventName))
		{
			PlayerSlot owner = __instance is Fsm benchFsm
				? session.Benches?.BenchOwner(benchFsm)
				: null;
			if (owner == null)
				owner = session.Resolve(__instance) ?? session.Inventory.For(__instance);
			if (!PersonalNotificationAllowed(session, owner))
			{
				Cyrorix.Silksong.Diagnostics.RuntimeDiagnostics.TravelEvent(session, __instance, eventName, "personal-rejected");
				return false;
			}
		}
		// Every event that passes still goes through the general resolver, and each outcome is
		// recorded for travel diagnostics.
		bool allowed = ScopePrefix(__instance, __originalMethod, out __state);
		Cyrorix.Silksong.Diagnostics.RuntimeDiagnostics.TravelEvent(session, __instance, eventName, allowed ? "allowed-by-mod" : "scope-rejected");
		return allowed;
	}
}
