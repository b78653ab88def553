/*
 * Redirects native game routines to the right player when several local players share a session,
 * using Harmony prefixes, postfixes, finalizers and transpilers that route into session services.
 * Each hook first reads the active LocalSession and leaves native behaviour alone when no session
 * is bound (or, in the steam co-op checks, when that mode is off). Prefixes open per-player
 * context leases that they hand through Harmony state to finalizers, which close them even when
 * the original throws. Transpilers rewrite one known call site each and throw if they find a
 * different count, so a changed native method stops the patch instead of being half-rewritten.
 * Observation hooks for arenas and bosses report their own failures to the session flow log rather
 * than throw into native code.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using GlobalEnums;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Native
{
	internal sealed partial class NativeHooks : IDisposable
	{
		internal const int SteamImpactDamage = 1;
        internal const HazardType SteamImpactHazard = HazardType.ACID;
        private const string SteamWoundState = "Multihit Hazard - Steam";
        private const string PollenWound = "Roar and Wound States";
        private const string PollenEvent = "MULTI POLLEN HIT";
        private const string AbyssTendrilHitEvent = "ABYSS DAMAGE";
        private const string AbyssTowerHazard = "ABYSS TENDRIL HAZARD";
        private const string CentipedeEvent = "CENTIPEDE DAMAGE";
        private const string CentipedeDamager = "Sand Centipede Hero Damager";
        private const string Owner = "io.github.dalrerix-code.silksonglocal8.actors";
		/// <summary>
		/// Instance methods of either visibility, with inherited members included because
		/// DeclaredOnly is absent; used to reflect the PlayMaker action members patched for bench
		/// targets.
		/// </summary>
		private const BindingFlags WaterInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

		private readonly Harmony harmony;
		private readonly LocalSession s;
		private readonly bool planning;
		private int planned;
		private Dictionary<MethodBase, string[]> plannedBindings;
		private static int spawning;
		private static Action<GameObject, bool> activatePooled;
		/// <summary>
		/// Per-thread ambient state passed between hooks within one native call; ThreadStatic
		/// fields take no initializer, so each starts at its default on every thread.
		/// </summary>
		[ThreadStatic] private static InteractionEnableFrame interactionEnable;
		[ThreadStatic] private static TravelMenus.Activation registeringMenu;
		[ThreadStatic] private static RosaryReservation inFlightRosaryTake;
		[ThreadStatic] private static long drainedGrossDebit;
		[ThreadStatic] private static PlayerData drainedGrossWallet;
		[ThreadStatic] private static CurrencyDrainPhase currencyDrainPhase;
		[ThreadStatic] private static NpcEndActionFrame npcEndAction;
		[ThreadStatic] private static NpcEndActionFrame npcDialogueEnd;
		[ThreadStatic] private static HarvestContact harvestContact;
		[ThreadStatic] private static HeroController environmentalHit;
		[ThreadStatic] private static TrapWitness trapWitness;
		[ThreadStatic] private static ClashContact clashContact;
		[ThreadStatic] private static PollenContact pollenContact;
		[ThreadStatic] private static Fsm currentPulse;
		[ThreadStatic] private static SteamContact steamContact;
		[ThreadStatic] private static SteamDamageGate steamDamageGate;
		[ThreadStatic] private static FsmStateAction coalAction;
		[ThreadStatic] private static bool enteringCoalHit;
		[ThreadStatic] private static Stack<CombatPoolSpawn> poolSpawns;
        [ThreadStatic] private static ToolUnlockOrigin toolUnlockOrigin;
        [ThreadStatic] private static UpdraftContact updraftContact;

        /// <summary>
        /// Hooks the trigger entry of the event-sending trigger component so Abyss tendril contact
        /// can be handled here per player.
        /// </summary>
        private void InstallAbyssTendrils()
		{
            Named(typeof(SendEventToRegisterOnTriggerEnter), "OnTriggerEnter2D",
                nameof(AbyssTendrilPrefix));
        }

        /// <summary>
        /// Pure predicate: room names match case-insensitively, object names ordinally. Example:
        /// room "abyss_07", name "Abyss Tendrils (3)", signal "ABYSS DAMAGE" gives true; name
        /// "Abyss Tendrils Big" gives false, being neither the exact name nor the "(" prefixed
        /// copy.
        /// </summary>
        internal static bool AbyssTendrilSource(
            string room, string name, string signal)
        {
            if (signal != AbyssTendrilHitEvent)
                return false;
            bool abyss = room.Equals("Abyss_05",
                StringComparison.OrdinalIgnoreCase) ||
                    room.Equals("Abyss_07",
                        StringComparison.OrdinalIgnoreCase) ||
                room.Equals("Abyss_08",
                    StringComparison.OrdinalIgnoreCase);
            return abyss && (name == "Abyss Tendrils" ||
                name.StartsWith("Abyss Tendrils (",
                    StringComparison.Ordinal));
        }

        /// <summary>
        /// Returns true, letting the native trigger run, only when steam co-op is off or the
        /// trigger is not a tendril source; every later path returns false, so tendril contact is
        /// never sent through the native event and damage is delivered directly here.
        /// </summary>
        private static bool AbyssTendrilPrefix(
            SendEventToRegisterOnTriggerEnter __instance,
            Collider2D __0)
        {
            LocalSession active = LocalSession.Active;
            if (!SteamCoop(active)) return true;
            if (!AbyssTendrilSource(active.RoomName, __instance.name,
                ContactSignal.Get(__instance))) return true;
            // The collider must sit on layer 20 and the trigger's contact mask must include that
            // layer's bit (1048576 is 1 << 20); otherwise the contact is dropped while the native
            // handler stays suppressed.
            if (!__0 || __0.gameObject.layer != 20 ||
                (ContactLayers.Get(__instance).value & 1048576) == 0)
                return false;
            PlayerSlot victim = active.Resolve(__0);
            if (victim == null || !HazardBody(active, victim, __0,
                __instance.gameObject)) return false;
            // The room's tendril damager machine supplies the authored damage amount and source
            // object; if no usable one is found the miss is reported against the victim's
            // one-based number and nothing is hit.
            PlayMakerFSM damage = DamageReceiver(active.RoomHandle,
                AbyssTendrilHitEvent, "Abyss Tendril Hero Damager", true);
            DamageHeroDirectly harm = damage ? CentipedeHitAction(damage.Fsm) :
                null;
            Fsm fsm = harm?.Fsm;
            if (fsm == null)
            {
                active.TryReportFlow("trap",
                    "no unique Abyss Tendril Hero Damager in " +
                    active.RoomName, victim.Index + 1);
                return false;
            }
            GameObject source = fsm.GetOwnerDefaultTarget(harm.damager);
            int amount = harm.damageAmount?.Value ?? 0;
            // The source must belong to the room's scene and the amount must be positive, or no
            // damage is dealt.
            if (!source || source.scene.handle != active.RoomHandle ||
                amount <= 0) return false;
            // Preparation state and both health pools are captured before the hit so the outcome
            // can be judged afterwards.
            ActorPreparation prepared = new ActorPreparation(active, victim);
            int health = victim.Data.health;
            int blue = victim.Data.healthBlue;
            // Entering the victim's context makes hero-scoped native code see this player as
            // current until the lease is disposed.
            using (active.Context.Enter(victim))
            {
                // White flower, shrine protection or an invulnerable hero cancel the hit silently.
                if (!HazardContext(active, victim, __0, __instance.gameObject) ||
                    victim.Data.HasWhiteFlower ||
                    (active.ShrineSkills?.Protects(victim) ?? false) ||
                    !victim.Hero.CanTakeDamage()) return false;
                HeroController hero = victim.Hero;
                // Knockback side follows the source: source at x=10 and hero at x=4 gives right,
                // and equal positions give left.
                CollisionSide side = source.transform.position.x >
                    hero.transform.position.x ? CollisionSide.right :
                        CollisionSide.left;
                hero.TakeDamage(source, side, amount, HazardType.SINK,
                    DamagePropertyFlags.None, true);
            }
            // Stops unless the preparation is still current and the hit landed, meaning the victim
            // is down or lost normal or blue health; a hit that changed nothing is not reported.
            if (!prepared.Current || !victim.Down && victim.Data.health >= health &&
                victim.Data.healthBlue >= blue) return false;
            active.TryReportFlow("trap",
                "Abyss tendril sink hit delivered to the collider in " +
                active.RoomName, victim.Index + 1);
            // In Abyss_08 only, each delivered hit also raises the tower hazard event, unless the
            // tower machine is already in its pause state or the room is not the active scene; the
            // event is sent under the primary player's context.
            if (active.RoomName.Equals("Abyss_08",
                StringComparison.OrdinalIgnoreCase))
            {
                PlayMakerFSM tower = DamageReceiver(active.RoomHandle,
                    AbyssTowerHazard, "weaver_spire_base control", false);
                if (tower != null && tower.Fsm.ActiveStateName != "Hazard Pause" &&
                    SceneManager.GetActiveScene().handle == active.RoomHandle)
                {
                    using (active.Context.Enter(active.Primary))
                        EventRegister.SendEvent(AbyssTowerHazard, null);
                }
            }
            return false;
        }

        /// <summary>
        /// Each callback action type gets enter, update and exit hooks; when the type registers its
        /// callbacks in a separate method, the callback transpiler goes there instead of OnEnter,
        /// and only the V3 action gets the replay rewrite of OnUpdate.
        /// </summary>
        private void InstallAnimationCallbacks()
		{
            Patch(typeof(tk2dSpriteAnimator).GetMethod("Play",
                new[] { typeof(tk2dSpriteAnimationClip) }),
                postfix: nameof(SharedWeakPlayPostfix));
            foreach (Type type in AnimationCallbacks.Types)
            {
                BindingFlags own = BindingFlags.Instance | BindingFlags.NonPublic |
                    BindingFlags.Public | BindingFlags.DeclaredOnly;
                MethodInfo registration = type.GetMethod(
                    "DoPlayAnimationWithEvents", own) ??
                        type.GetMethod("DoWatchAnimationWithEvents", own);
                Patch(type.GetMethod("OnEnter", own),
                    nameof(AnimationEnterPrefix), finalizer: nameof(AnimationFinalizer),
                    transpiler: registration == null ?
                        nameof(AnimationCallbackTranspiler) : null);
                if (registration != null)
                    Patch(registration, nameof(AnimationRegisterPrefix),
                        finalizer: nameof(AnimationFinalizer),
                        transpiler: nameof(AnimationCallbackTranspiler));
                Patch(type.GetMethod("OnUpdate", own), nameof(EffectActionPrefix),
                    finalizer: nameof(EffectFinalizer),
                    transpiler: type == typeof(Tk2dPlayAnimationWithEventsV3) ?
                        nameof(AnimationReplayTranspiler) : null);
                MethodInfo exit = type.GetMethod("OnExit", own);
                if (exit != null) Patch(exit, nameof(AnimationExitPrefix),
                    finalizer: nameof(EffectFinalizer));
            }
        }

        /// <summary>
        /// Reports every clip started through Play to the shared weakness tracker, tagged with the
        /// action currently being run.
        /// </summary>
        private static void SharedWeakPlayPostfix(
            tk2dSpriteAnimator __instance, tk2dSpriteAnimationClip clip)
        {
            LocalSession active = LocalSession.Active;
            if (active?.Bound != true) return;
            SharedWeakness.Played(active, __instance, clip,
                FsmOrigins.Action);
        }

        private static bool AnimationEnterPrefix(
            FsmStateAction __instance, MethodBase __originalMethod,
            out AnimationScope __state) =>
            AnimationBegin(__instance, __originalMethod, true, out __state);

        private static bool AnimationRegisterPrefix(
            FsmStateAction __instance, MethodBase __originalMethod,
            out AnimationScope __state) =>
            AnimationBegin(__instance, __originalMethod, false, out __state);

        /// <summary>
        /// Runs the effect prefix first; if it declines, the original is skipped and no callback
        /// run is opened. A callback run is created only for a bound session, and if anything here
        /// throws the already-open effect scope is disposed before rethrowing.
        /// </summary>
        private static bool AnimationBegin(FsmStateAction action,
            MethodBase method, bool entry, out AnimationScope state)
        {
            state = default(AnimationScope);
            if (!EffectActionPrefix(action, method, out EffectScope effect))
                return false;
            try
            {
                LocalSession active = LocalSession.Active;
                state = new AnimationScope(effect,
                    active?.Bound != true ? null :
                        AnimationCallbacks.Begin(active, action, entry));
                if (active?.Bound == true)
                    SharedWeakness.StartingAction(active, action);
                return true;
            }
            catch { effect.Dispose(); throw; }
        }

        /// <summary>
        /// Callbacks are retired before the effect prefix decides, so they are dropped even if the
        /// exit body is skipped.
        /// </summary>
        private static bool AnimationExitPrefix(FsmStateAction __instance,
            MethodBase __originalMethod, out EffectScope __state)
        {
            AnimationCallbacks.Retire(__instance);
            return EffectActionPrefix(__instance, __originalMethod,
                out __state);
        }

        /// <summary>
        /// On failure the callback run is marked failed and the shared weakness tracker is told
        /// which machine failed, taken from the action origin or else the state origin; a failure
        /// in that cleanup is joined to the original exception. The effect scope is disposed in
        /// finally, even if the scope finalizer throws.
        /// </summary>
        private static Exception AnimationFinalizer(
            Exception __exception, AnimationScope __state)
        {
            try
            {
                if (__exception != null)
                {
                    AnimationCallbacks.Failed(__state.Run);
                    try
                    {
                        LocalSession active = LocalSession.Active;
                        Fsm machine = FsmOrigins.Action?.Fsm ??
                            FsmOrigins.State?.Fsm;
                        SharedWeakness.Failed(active, machine);
                    }
                    catch (Exception failure)
                    {
                        __exception = RoutineErrors.Join(
                            "Native animation and shared event cleanup failed.",
                            __exception, failure);
                    }
                }
                return ScopeFinalizer(__exception, default(NativeContext.Lease));
            }
            finally { __state.Effect.Dispose(); }
        }

        /// <summary>
        /// Tracks the method loaded by the last ldftn; when the next newobj builds the
        /// three-argument event delegate from AnimationEventDelegate, or the two-argument
        /// completion delegate from AnimationCompleteDelegate, a call passing that delegate and the
        /// action instance to OwnEvent or OwnComplete is appended after it.
        /// </summary>
        private static IEnumerable<CodeInstruction> AnimationCallbackTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> result = new List<CodeInstruction>();
            int events = 0;
            int completes = 0;
            MethodInfo pending = null;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldftn)
                    pending = instruction.operand as MethodInfo;
                result.Add(instruction);
                if (instruction.opcode != OpCodes.Newobj ||
                    !(instruction.operand is ConstructorInfo constructor))
                    continue;
                string method = null;
                if (pending?.Name == "AnimationEventDelegate" &&
                    constructor.DeclaringType == typeof(Action<
                        tk2dSpriteAnimator, tk2dSpriteAnimationClip, int>))
                {
                    method = nameof(AnimationCallbacks.OwnEvent);
                    events++;
                }
                if (pending?.Name == "AnimationCompleteDelegate" &&
                    constructor.DeclaringType == typeof(Action<
                        tk2dSpriteAnimator, tk2dSpriteAnimationClip>))
                {
                    method = nameof(AnimationCallbacks.OwnComplete);
                    completes++;
                }
                // Any constructor clears the pending method, so an ldftn pairs only with the
                // newobj that follows it.
                pending = null;
                if (method == null) continue;
                // The copy keeps the constructor's labels but loses end-of-exception-block
                // markers, which move to the appended call so a protected region still closes
                // after the wrapped delegate.
                CodeInstruction load = new CodeInstruction(instruction);
                load.blocks.RemoveAll(block => block.blockType ==
                    ExceptionBlockType.EndExceptionBlock);
                result[result.Count - 1] = load;
                result.Add(new CodeInstruction(OpCodes.Ldarg_0));
                CodeInstruction wrapped = new CodeInstruction(
                    OpCodes.Call, typeof(AnimationCallbacks).GetMethod(method,
                        BindingFlags.NonPublic | BindingFlags.Static));
                foreach (ExceptionBlock block in instruction.blocks)
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock)
                        wrapped.blocks.Add(block);
                result.Add(wrapped);
            }
            // Exactly one of each delegate must be found; any other count aborts patching rather
            // than leaving a callback unwrapped.
            if (events != 1 || completes != 1)
                throw new InvalidOperationException(
                    "Native animation registration changed: events=" +
                        events + " completions=" + completes);
            return result;
        }

        /// <summary>
        /// Stands in for the native Play call, whose sprite and clip are already on the stack; the
        /// clip plays only when the callback tracker approves a replay for this action.
        /// </summary>
        private static void AnimationReplay(tk2dSpriteAnimator sprite,
            tk2dSpriteAnimationClip clip, FsmStateAction action)
        {
            if (AnimationCallbacks.Replay(action, sprite)) sprite.Play(clip);
        }

        private static IEnumerable<CodeInstruction>
            AnimationReplayTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> result = new List<CodeInstruction>();
            int replay = 0;
            MethodInfo play = typeof(tk2dSpriteAnimator).GetMethod("Play",
                new[] { typeof(tk2dSpriteAnimationClip) });
            foreach (CodeInstruction instruction in instructions)
            {
                if (!instruction.Calls(play))
                {
                    result.Add(instruction);
                    continue;
                }
                // The replacement call needs the action as a third argument: ldarg.0 inherits the
                // original call's labels so branches still land on it, and block-start markers
                // stay there while end markers move to the helper call.
                CodeInstruction action = new CodeInstruction(instruction)
                    { opcode = OpCodes.Ldarg_0, operand = null };
                action.blocks.Clear();
                CodeInstruction helper = new CodeInstruction(OpCodes.Call,
                    Callback(nameof(AnimationReplay)));
                foreach (ExceptionBlock block in instruction.blocks)
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock)
                        helper.blocks.Add(block);
                    else action.blocks.Add(block);
                result.Add(action);
                result.Add(helper);
                replay++;
            }
            // Exactly one Play call must be rewritten, otherwise patching fails.
            if (replay != 1)
                throw new InvalidOperationException(
                    "Native animation replay changed: " + replay);
            return result;
        }

        /// <summary>
        /// A collider that is not a player runs the native contact unless it belongs to a retired
        /// source. A player's collider must be the hero's own object and the arena must allow that
        /// player to start it; otherwise the native contact is skipped. The context and
        /// contact-origin leases are kept in state for the finalizer and released in reverse order
        /// if setup throws.
        /// </summary>
        private static bool BattleContactPrefix(BattleScene __instance,
			Collider2D collision, out BattleContactScope __state)
		{
			__state = default(BattleContactScope);
			LocalSession active = NativeSession();
			if (active?.Bound != true || active.Arenas == null) return true;
			PlayerSlot victim = active.Resolve(collision);
			if (victim == null)
				return !active.RetiredSource(collision ? collision.gameObject : null);
			if (!collision || collision.gameObject !=
				victim.Hero.gameObject || !active.Arenas.CanInitiate(victim))
				return false;
			NativeContext.Lease context = active.Context.Enter(victim);
			ContactOrigin.Lease source = ContactOrigin.Enter(collision);
			try
			{
				__state = new BattleContactScope(context, source,
					PartyArenas.EnterContact(active, __instance,
						victim, collision));
				return true;
			}
			catch { source.Dispose(); context.Dispose(); throw; }
		}

		private static Exception BattleContactFinalizer(Exception __exception,
			BattleContactScope __state)
		{
			// A default scope means the prefix opened nothing, so the exception passes through
			// unchanged.
			if (!__state.Active) return __exception;
			// Each part is disposed even if an earlier one throws, and all errors, including the
			// original one, are combined into a single result.
			RoutineErrors failure = new RoutineErrors();
			if (__exception != null) failure.Add(__exception);
			try { __state.Source.Dispose(); } catch (Exception error) {
				failure.Add(error); }
			try { __state.Origin.Dispose(); } catch (Exception error) {
				failure.Add(error); }
			try { __state.Context.Dispose(); } catch (Exception error) {
				failure.Add(error); }
			return failure.Result("Battle contact and source cleanup failed.");
		}

		/// <summary>
		/// Failures are reported, not thrown, so the native gate lock completes regardless.
		/// </summary>
		private static void BattleLockedPostfix(BattleScene __instance)
		{
			LocalSession active = NativeSession();
			if (active?.Bound != true) return;
			try { active.Arenas.ObserveLock(__instance); }
			catch (Exception error) { active.TryReportFlow("arena",
					"native gate observation failed: " +
				error.GetBaseException().Message, 0); }
		}

		private static void BattleLockingPrefix(BattleScene __instance)
		{
			LocalSession active = NativeSession();
			if (active?.Bound != true) return;
			try { active.Arenas.BeforeNativeGate(__instance); }
			catch (Exception error) { active.TryReportFlow("arena",
				"native gate preparation failed: " +
					error.GetBaseException().Message, 0); }
		}

		/// <summary>
		/// Acts only with two or more players, for a "BG CLOSE" or "CLOSE" event aimed at a
		/// resolvable object inside a battle scene. Sends with a delay under 0.001 s are ignored; a
		/// missing delay variable compares as false and therefore passes.
		/// </summary>
		private static void PrepareAuthoredBattleGate(SendEventByName __instance)
		{
			LocalSession active = NativeSession();
			Fsm machine = __instance.Fsm;
			if (active?.Bound != true || active.Count < 2 ||
				machine?.GameObject == null || __instance.sendEvent?.Value !=
					"BG CLOSE" && __instance.sendEvent?.Value != "CLOSE" ||
						__instance.delay?.Value < 0.001f ||
						__instance.eventTarget?.gameObject == null) return;
			BattleScene arena = machine.GameObject
				.GetComponentInParent<BattleScene>();
			if (!arena) return;
			GameObject destination = machine.GetOwnerDefaultTarget(
				__instance.eventTarget.gameObject);
			if (!destination) return;
			try { active.Arenas.BeforeAuthoredGate(arena, destination); }
			catch (Exception error) { active.TryReportFlow("arena",
					"authored gate preparation failed: " +
						error.GetBaseException().Message, 0); }
		}

        private static void BattleRoutinePostfix(BattleScene __instance,
		    ref IEnumerator __result)
	    {
		    LocalSession active = NativeSession();
		    if (active?.Bound != true || active.Arenas == null) return;
		    // Only the native battle start iterator whose host is this arena is wrapped; a result
		    // that is already a WorldRoutine is left alone so it is never wrapped twice.
		    if (__result is WorldRoutine ||
		        __result?.GetType() != BattleStartIterator ||
		        BattleStartHost.GetValue(__result) != __instance)
			    return;
		    __result = active.Arenas.Wrap(__instance, __result,
			    PartyArenas.Source(active, __instance));
	    }

        /// <summary>
        /// Observes scripted arena signals only after the original ran and the transition
        /// succeeded.
        /// </summary>
        private static void BossTransitionPostfix(Fsm __instance,
		    FsmTransition __0, bool __result, bool __runOriginal)
	    {
		    if (!__runOriginal || !__result ||
			    !PartyArenas.ScriptedArenaSignal(__0?.FsmEvent?.Name)) return;
		    LocalSession active = NativeSession();
		    if (active?.Bound != true || !__instance.GameObject) return;
		    try
		    {
			    active.Arenas.ObserveScripted(__instance.GameObject,
				    __0.FsmEvent.Name);
		    }
		    catch (Exception error)
		    {
			    active.TryReportFlow("arena",
				    "scripted gate observation failed: " +
					    error.GetBaseException().Message, 0);
		    }
	    }

        /// <summary>
        /// Prepares for a closing gate before the transition, for the player in the current
        /// context; skipped while targets are being chosen or when the destination state belongs to
        /// another machine.
        /// </summary>
        private static void BossGatePrefix(Fsm __instance,
			FsmTransition __0)
		{
			string signal = __0?.FsmEvent?.Name;
			if (!PartyArenas.GateClosing(signal)) return;
			LocalSession active = NativeSession();
			if (active?.Bound != true || active.Count < 2 ||
				active.Context.IsTargetSelection ||
				!__instance.GameObject || __0.ToFsmState?.Fsm != __instance)
				return;
			try
			{
				active.Arenas.BeforeScriptedGate(__instance.GameObject,
					signal, active.Context.Current);
			}
			catch (Exception error)
			{
				active.TryReportFlow("arena",
					"scripted gate preparation failed: " +
						error.GetBaseException().Message, 0);
			}
		}

		/// <summary>
		/// Spike contact in Bone_05 from a live source is treated as Bell Beast contact.
		/// </summary>
		private static bool BellBeastContact(LocalSession s,
			GameObject source, HazardType hazard)
		{
			return hazard == HazardType.SPIKES &&
				s.Manager.sceneName == "Bone_05" && source;
		}

		/// <summary>
		/// Looks for a health component up the source's parent chain; failing that, the first
		/// ancestor named as the Bell Beast is searched downwards, inactive children included. Only
		/// a health object whose own name passes the Bell Beast check is observed, with the
		/// touching player as witness.
		/// </summary>
		private static void ObserveBellBeastContact(LocalSession s,
			GameObject source, PlayerSlot witness)
		{
			try
			{
				HealthManager health =
					source.GetComponentInParent<HealthManager>();
				if (!health)
				{
					for (Transform current = source.transform; current;
						current = current.parent)
					{
						if (!PartyArenas.BellBeast(s.Manager.sceneName,
							current.name)) continue;
						health = current.GetComponentInChildren<
							HealthManager>(true);
						break;
					}
				}
				if (health && PartyArenas.BellBeast(s.Manager.sceneName,
					health.name))
					s.Arenas.ObserveScripted(health.gameObject,
						"boss contact", health, witness);
			}
			catch (Exception error) { s.TryReportFlow("arena",
				"Bell Beast observation failed: " +
					error.GetBaseException().Message, 0); }
		}

        /// <summary>
        /// Observes only when the original ran, the prefix allowed the hit, a hero caused it, and
        /// the boss lost health but survived: 300 to 280 counts, 300 to 0 does not. Only bosses the
        /// arena already witnessed are attributed, to the player resolved from the hit source.
        /// </summary>
        private static void BossDamagePostfix(
		HealthManager __instance, HitInstance hitInstance,
		CombatHitScope __state, bool __runOriginal)
	    {
		    if (!__runOriginal || !__state.Allowed ||
			    !hitInstance.IsHeroDamage || __instance.hp >= __state.HealthBefore ||
			    __instance.hp <= 0) return;
		    LocalSession active = NativeSession();
		    if (active?.Bound != true || active.Count < 2) return;
		    try
		    {
			    if (active.Arenas.WitnessedBoss(__instance))
			    {
				    PlayerSlot victim = active.Resolve(hitInstance.Source);
				    if (victim != null)
					    active.Arenas.ObserveScripted(
						    __instance.gameObject, "damage to boss",
						    __instance, victim);
			    }
		    }
		    catch (Exception error)
		    {
			    active.TryReportFlow("arena",
				    "boss damage observation failed: " +
					    error.GetBaseException().Message, 0);
		    }
	    }

		/// <summary>
		/// In Bone_05 with two or more players, a Bell Beast cue, matched by name or original event
		/// name, marks every Bell Beast health object in the active scripted scene as observed,
		/// with no witness.
		/// </summary>
		private static void BossMusicPostfix(MusicCue __0, bool __runOriginal)
		{
			if (!__runOriginal) return;
			LocalSession active = NativeSession();
			MusicCue cue = __0;
			if (active?.Bound != true || active.Count < 2 ||
				active.Manager.sceneName != "Bone_05" || !cue) return;
			try
			{
				if (!BellBeastMusic(cue.name) &&
					!BellBeastMusic(cue.OriginalMusicEventName))
					return;
				Scene scene = SceneManager.GetActiveScene();
				foreach (HealthManager health in UnityEngine.Object
					.FindObjectsByType<HealthManager>(
						FindObjectsSortMode.None))
					if (health && PartyArenas.BellBeast(scene.name,
						health.name) && PartyArenas.InScriptedScene(scene,
							health.gameObject.scene, true))
						active.Arenas.ObserveScripted(health.gameObject,
							"boss music", health, null);
			}
			catch (Exception error)
			{
				active.TryReportFlow("arena",
					"boss music observation failed: " +
						error.GetBaseException().Message, 0);
			}
		}

		internal static bool BellBeastMusic(string name)
		{
			if (string.IsNullOrEmpty(name)) return false;
			// Separators are stripped before matching: "Bell_Beast-Theme" becomes "BellBeastTheme"
			// and "bone beast" becomes "bonebeast", both accepted case-insensitively.
			string compact = name.Replace(" ", "").Replace("_", "")
				.Replace("-", "");
			return compact.IndexOf("BellBeast", StringComparison.OrdinalIgnoreCase)
				>= 0 || compact.IndexOf("BoneBeast",
					StringComparison.OrdinalIgnoreCase) >= 0;
		}

        /// <summary>
        /// Deregisters only when the manager's registered-skippable record is non-null.
        /// </summary>
        private static void TravelDeregisterIfRegistered(GameManager manager,
		    GameManager.ISkippable source)
	    {
		    if (RegisteredSkips.Get(manager) != null)
			    manager.DeregisterSkippable(source);
	    }

	    internal static IEnumerable<CodeInstruction> TravelDestroyTranspiler(
		    IEnumerable<CodeInstruction> instructions)
	    {
		    int matches = 0;
		    MethodInfo original = typeof(GameManager).GetMethod(
			    nameof(GameManager.DeregisterSkippable), new[] {
				    typeof(GameManager.ISkippable) });
		    foreach (CodeInstruction instruction in instructions)
		    {
			    if (!instruction.Calls(original)) { yield return instruction; continue; }
			    // The static helper takes the same manager and source arguments the instance call
			    // left on the stack; the copy keeps the call's labels and blocks.
			    yield return new CodeInstruction(instruction)
			    {
				    opcode = OpCodes.Call,
				    operand = Callback(nameof(TravelDeregisterIfRegistered))
			    };
			    matches++;
		    }
		    // Runs once Harmony enumerates to the end; exactly one call must have been replaced.
		    if (matches != 1) throw new InvalidOperationException(
				    "Native travel destruction contract changed: " + matches);
	    }

		/// <summary>
		/// Besides postfixing the standard owner lookup, actions that resolve their target object
		/// by other routes are rewritten so they reach the same redirection.
		/// </summary>
		private void InstallBenchTargets()
		{
			MethodInfo owner = typeof(Fsm).GetMethod(
				nameof(Fsm.GetOwnerDefaultTarget), new[]
				{ typeof(FsmOwnerDefault) });
			Patch(owner, postfix: nameof(BenchTargetPostfix));
			Patch(typeof(CallMethodProper).GetMethod("DoMethodCall", WaterInstance),
				transpiler: nameof(BenchLookupTranspiler));
			Patch(typeof(SendMessage).GetMethod("DoSendMessage", WaterInstance),
				transpiler: nameof(BenchLookupTranspiler));
			Patch(typeof(SetMeshRenderer).GetMethod("OnEnter", WaterInstance),
				transpiler: nameof(BenchLookupTranspiler));
			Patch(typeof(SetPosition).GetMethod("DoSetPosition", WaterInstance),
				transpiler: nameof(BenchPositionTranspiler));
			foreach (Type actionType in new[] {
				typeof(Tk2dPlayAnimationWait), typeof(Tk2dPlayAnimationWaitV2) })
			{
				Patch(actionType.GetMethod("GetSprite", WaterInstance),
					transpiler: nameof(BenchLookupTranspiler));
			}
			foreach (Type actionType in new[] {
				typeof(Tk2dPlayAnimation), typeof(Tk2dPlayAnimationV2),
				typeof(Tk2dPlayAnimationWithEvents),
				typeof(Tk2dPlayAnimationWithEventsV2),
				typeof(Tk2dPlayAnimationWithEventsV3) })
			{
				Patch(actionType.GetMethod("_getSprite", WaterInstance),
					transpiler: nameof(BenchLookupTranspiler));
			}
		}

		/// <summary>
		/// Redirections are tried in fixed order: updraft (even with no session), pollen wound,
		/// hero resolution for explicitly named objects, memory wake, silk heart; the first that
		/// applies returns. Otherwise the bench redirect applies, and flea games may override it.
		/// </summary>
		private static void BenchTargetPostfix(Fsm __instance,
			FsmOwnerDefault __0, ref GameObject __result)
		{
			if (TryUpdraftTarget(__instance, out GameObject updraft))
			{
				__result = updraft;
				return;
			}
			LocalSession active = LocalSession.Active;
			if (active?.Bound != true) return;
			GameObject pollenTarget = PollenWoundTarget(active, __instance);
			if (pollenTarget != null) { __result = pollenTarget; return; }
			if (__0?.OwnerOption == OwnerDefaultOption.SpecifyGameObject)
				__result = ResolveGlobalHero(active, __0.GameObject, __result);
			GameObject memoryActor = active.MemoryWake?.ActorTarget(
				__instance, __result);
			if (memoryActor != null) { __result = memoryActor; return; }
			GameObject silkTarget = SilkHeartPickup.Target(active,
				__instance,
				__result);
			if (silkTarget != __result)
			{
				__result = silkTarget;
				return;
			}
			__result = active.Benches.BenchTarget(__instance, __result);
			if (active.FleaGames != null)
				__result = active.FleaGames.Target(__instance, __result);
		}

		/// <summary>
		/// Runs the native lookup and then the same redirection chain explicitly, so callers
		/// receive the redirected target.
		/// </summary>
		private static GameObject BenchLookup(Fsm machine,
			FsmOwnerDefault target)
		{
			GameObject result = machine.GetOwnerDefaultTarget(target);
			BenchTargetPostfix(machine, target, ref result);
			return result;
		}

		/// <summary>
		/// Moves the object, then records the placement against the action.
		/// </summary>
		private static void BenchWorldPlacement(Transform target,
			Vector3 position, SetPosition action)
		{
			target.position = position;
			RecordBenchPlacement(action, target);
		}
	}
}
