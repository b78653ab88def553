/*
 * Harmony callbacks that tie the game's hit, hazard, invulnerability, maggot-water, yes/no prompt,
 * map-marker and quest-board code to one local player each, and install the patches behind them.
 * Most prefixes follow the same path: read LocalSession.Active, let the original run unchanged
 * when no bound session exists, resolve the PlayerSlot that owns the patched instance, and then
 * either skip the original, forward the event to a session service, or enter a NativeContext for
 * that player. Entered contexts and pushed records travel in Harmony's __state to the postfix or
 * finalizer. The static trapWitness and pollenContact records are pushed in a prefix and popped
 * back to their Previous value in the finalizer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using GlobalEnums;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Cyrorix.Silksong.Native
{
    internal sealed partial class NativeHooks : IDisposable
    {
        /// <summary>
        /// Wraps the coroutine returned by a patched hero method in an OwnedRoutine tied to the
        /// resolving player, and records it as that player's current hit window. A method named
        /// StartRecoil fills the Recoil slot, and any other patched method fills the
        /// Invulnerability slot. Nothing changes when there is no bound session, the hero belongs
        /// to no player, the context is in target selection, or the original returned no routine.
        /// </summary>
        private static void DamageWindowPostfix(HeroController __instance, MethodBase __originalMethod,
            ref IEnumerator __result)
        {
            LocalSession session = LocalSession.Active;
            PlayerSlot player = session is { Bound: true } ? session.Resolve(__instance) : null;
            if (player == null || session.Context.IsTargetSelection || __result == null)
            {
                return;
            }

            // The HitWindows holder is created the first time this player needs one and is reused
            // after that, so a new window overwrites the previous one in the same slot.
            HitWindows windows = HitWindowOwners.GetValue(player, _ => new HitWindows());
            HitWindow window = new HitWindow(session, player, __result);
            if (__originalMethod.Name == "StartRecoil")
            {
                windows.Recoil = window;
            }
            else
            {
                windows.Invulnerability = window;
            }

            // From here on the game drives the wrapper instead of the raw routine, and the window
            // object records whether that run was interrupted.
            __result = new OwnedRoutine(session, player, window, false, false);
        }

        /// <summary>
        /// Returns false when this player has no interrupted window or when cleanup is not allowed
        /// at all. Returns true once cleanup was attempted, even if a later recheck stopped it
        /// before any hero state changed. The invulnerability window is cleared first, then the
        /// recoil window, each only if it is still marked interrupted.
        /// </summary>
        internal static bool ClearInterruptedHits(LocalSession s, PlayerSlot p)
        {
            HitWindows windows;
            if (!HitWindowOwners.TryGetValue(p, out windows) ||
                (windows.Invulnerability?.Interrupted != true &&
                 windows.Recoil?.Interrupted != true))
            {
                return false;
            }

            // Identity snapshot taken before the context is entered, so each later
            // HitCleanupAllowed call checks that the same actor is still current.
            ActorPreparation prepared = new ActorPreparation(s, p);
            if (!HitCleanupAllowed(s, p, prepared))
            {
                return false;
            }
            HeroController hero = p.Hero;
            HeroControllerStates state = hero.cState;
            // The recoil window is captured now so the second step can clear it only if the slot
            // still holds this exact window.
            HitWindow cancelledRecoil = windows.Recoil;
            // Entering the player context can run other code, so every guard is checked again
            // inside the lease, including that the hero still uses the same cState object.
            using (NativeContext.Lease lease = s.Context.Enter(p, false))
            {
                if (!HitCleanupAllowed(s, p, prepared) ||
                    !s.Context.CurrentIdentity || s.Context.IsTargetSelection ||
                    s.Context.Current != p || !s.NativeIdentityCurrent ||
                    hero.cState != state)
                {
                    return true;
                }
                HitWindow cancelled = windows.Invulnerability;
                if (cancelled is { Interrupted: true })
                {
                    windows.Invulnerability = null;
                    // When the window's actor is no longer current, only the stale record is
                    // dropped and the hero's invulnerability fields stay untouched.
                    if (cancelled.Actor.Current)
                    {
                        HazardInvulnerability.Set(hero, null);
                        state.invulnerable = false;
                        InvulnerablePulse pulse = DamagePulse.Get(hero);
                        if (pulse)
                        {
                            pulse.StopInvulnerablePulse();
                        }
                        ReportHitCleanup(s, p,
                            "cleared cancelled native invulnerability");
                    }
                }
                // The same guards are repeated before the recoil step, because the pulse stop and
                // the report between the two steps run other code that may have changed the
                // session or hero.
                if (!HitCleanupAllowed(s, p, prepared) ||
                    !s.Context.CurrentIdentity || s.Context.IsTargetSelection ||
                    s.Context.Current != p || !s.NativeIdentityCurrent ||
                    hero.cState != state)
                {
                    return true;
                }
                HitWindow recoil = cancelledRecoil;
                // The reference comparison keeps a recoil window stored after the snapshot from
                // being cleared by mistake.
                if (recoil is { Interrupted: true } && windows.Recoil == recoil)
                {
                    windows.Recoil = null;
                    if (recoil.Actor.Current)
                    {
                        DamageRecoil.Set(hero, null);
                        DamageRecoilTimer.Set(hero, 0);
                        // The recoil source is cleared, the timer is set to zero and both recoil
                        // flags are reset together, so the hero does not stay frozen with no timer
                        // running.
                        state.recoiling = state.recoilFrozen = false;
                        ReportHitCleanup(s, p,
                            "cleared cancelled native recoil");
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Any exception from reporting is swallowed so cleanup is never aborted by logging. The
        /// player number passed on is the slot index plus one, so slot 0 is reported as player 1.
        /// </summary>
        private static void ReportHitCleanup(LocalSession s, PlayerSlot p, string detail)
        {
            try
            {
                s.ReportFlow("hit", detail, p.Index + 1);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Cleanup is refused while the actor snapshot is stale, the session has been replaced or
        /// disallows gameplay, the player is dead, disconnected, suspended, exiting, held on
        /// arrival, transported or a ghost, or a transition or cinematic is running. It is also
        /// refused while the hero is transitioning, dying or respawning from a hazard, moving in a
        /// cutscene, or sitting at a bench.
        /// </summary>
        internal static bool HitCleanupAllowed(LocalSession s, PlayerSlot p,
            ActorPreparation actor)
        {
            if (!actor.Current || LocalSession.Active != s || !s.GameplayAllowed ||
                !p.Alive || !p.Connected || p.Suspended || p.WaitingForExit ||
                s.Transitions.Pending || (s.Arrival?.Holds(p) ?? false) ||
                s.Sequences.Cinematic || s.Transports.Has(p) || s.Rescue.IsGhost(p))
            {
                return false;
            }
            HeroControllerStates state = p.Hero.cState;
            return !state.transitioning && !state.hazardDeath &&
                   !state.hazardRespawning && !state.isInCutsceneMovement &&
                   !p.Data.atBench;
        }

        /// <summary>
        /// Registers each started particle damage component with the session's particle hit
        /// tracker, only when a bound session exists.
        /// </summary>
        private static void ParticleDamageStarted(ParticleDamageHero __instance)
        {
            LocalSession session = LocalSession.Active;
            if (session is { Bound: true })
            {
                session.ParticleHits.Track(__instance);
            }
        }

        /// <summary>
        /// The original trigger is skipped only when the tracker reports that it routed the hit.
        /// With no session the null-conditional gives null, which is not true, so the original
        /// runs.
        /// </summary>
        private static bool ParticleDamageTrigger(ParticleDamageHero __instance)
        {
            return LocalSession.Active?.ParticleHits.Route(__instance) != true;
        }

        /// <summary>
        /// Accepts the box only for a current, standing, active, non-ghost player. The box must be
        /// the hero's stored box or sit under that hero in the hierarchy, and its receiver is then
        /// pointed at the hero, written only when it differs.
        /// </summary>
        private static bool BindDamageReceiver(LocalSession s, PlayerSlot p, HeroBox box)
        {
            if (!s.IsCurrent(p) || p.Down || p.Suspended || s.Rescue.IsGhost(p))
            {
                return false;
            }
            HeroController hero = p.Hero;
            // The object casts compare references directly instead of using Unity's overloaded
            // equality.
            if ((object)SteamHeroBox.Get(hero) != box &&
                (object)box.GetComponentInParent<HeroController>() != hero)
            {
                return false;
            }
            if ((object)BoxReceiver.Get(box) != hero)
            {
                BoxReceiver.Set(box, hero);
            }
            return true;
        }

        /// <summary>
        /// Unbound sessions leave the buffered hit untouched. Boxes that belong to no player are
        /// blocked only when they come from a retired source, and boxes that fail receiver binding
        /// are blocked. Otherwise the player's context is entered and kept in __state for the
        /// patch's later callbacks.
        /// </summary>
        private static bool BufferedHitPrefix(HeroBox __instance, out NativeContext.Lease __state)
        {
            __state = default(NativeContext.Lease);
            LocalSession session = LocalSession.Active;
            if (session is not { Bound: true })
            {
                return true;
            }

            PlayerSlot player = session.Resolve(__instance);
            if (player == null)
            {
                return !session.RetiredSource(__instance.gameObject);
            }
            if (!BindDamageReceiver(session, player, __instance))
            {
                return false;
            }

            __state = session.Context.Enter(player);
            return true;
        }

        /// <summary>
        /// Ten hazard types count as traps. ENEMY and EXPLOSION are handled as combat hazards
        /// instead, and any other type returns false. For example, SPIKES gives true and ENEMY
        /// gives false.
        /// </summary>
        internal static bool TrapDamage(HazardType type)
        {
            return type is HazardType.SPIKES or HazardType.ACID or HazardType.LAVA
                       or HazardType.PIT or HazardType.COAL or HazardType.ZAP
                       or HazardType.SINK or HazardType.STEAM
                       or HazardType.COAL_SPIKES or HazardType.RESPAWN_PIT;
        }

        /// <summary>
        /// Returns the recorded centipede impact only while the witness belongs to this session and
        /// this player and its identity is still current. In every other case, including when there
        /// is no witness, it returns null.
        /// </summary>
        internal static Vector2? CurrentCentipedeImpact(LocalSession session,
            PlayerSlot player)
        {
            // The static field is read once into a local, so every check and the returned value
            // come from the same witness.
            TrapWitness witness = trapWitness;
            return witness != null && session == witness.Session &&
                   player == witness.Target && witness.Identity.Current
                ? witness.CentipedeImpact
                : null;
        }

        /// <summary>
        /// Applies only to the four hero damage and hazard event names while a Steam co-op trap
        /// witness for this session is active. Because &amp;&amp; binds tighter than ||, any other
        /// event name returns false. A receiver that resolves to no player is never blocked. A
        /// player receiver is blocked when the witness is stale or was recorded for another player.
        /// </summary>
        private static bool ForeignTrapNotification(LocalSession session,
            Fsm receiver, string name)
        {
            TrapWitness witness;
            if (!SteamCoop(session) || (witness = trapWitness) == null ||
                witness.Session != session || name != "HERO DAMAGED" &&
                    name != "HERO DAMAGED EXTRA" && name != "HERO HAZARD DEATH" &&
                    name != "HeroCtrl-HazardRespawned")
            {
                return false;
            }
            PlayerSlot recipient = session.Resolve(receiver);
            bool blocked = recipient != null &&
                           (!witness.Identity.Current || witness.Target != recipient);
            // blocked can only be true when recipient is not null, so the index read below is safe
            // to evaluate.
            if (blocked && session.TestTools?.Probe.Recording == true)
            {
                session.TestTools.Probe.Observe("trap-event-blocked",
                    witness.Target, null,
                    "event=" + name + " blocked=P" +
                    (recipient.Index + 1));
            }
            return blocked;
        }

        /// <summary>
        /// Points the hero's playerData back at this slot's data when it has been swapped, and
        /// reports whether it had to, so damage lands on the right player's health.
        /// </summary>
        internal static bool RepairDamageData(PlayerSlot p)
        {
            if (p.Hero.playerData == p.Data)
            {
                return false;
            }
            p.Hero.playerData = p.Data;
            return true;
        }

        /// <summary>
        /// Ordered gate before the hero takes a hit. A refused scope skips the hit. An unbound
        /// session passes it through. Heroes owned by no player are blocked only for retired
        /// sources. Downed, suspended, ghost or shrine-protected players are skipped, and so are
        /// combat hits that fall inside a hit window. Once a hit will run, the player's data is
        /// repaired, pollen and trap records are pushed, and health is snapshotted only when a
        /// later step needs it.
        /// </summary>
        private static bool IncomingHitPrefix(HeroController __instance,
            MethodBase __originalMethod, GameObject go, HazardType hazardType,
            out IncomingHit __state)
        {
            __state = default(IncomingHit);
            if (!ScopePrefix(__instance, __originalMethod, out __state.Lease))
            {
                return false;
            }
            LocalSession session = LocalSession.Active;
            if (session is not { Bound: true })
            {
                return true;
            }
            PlayerSlot player = session.Resolve(__instance);
            if (player == null)
            {
                return !session.RetiredSource(__instance.gameObject);
            }
            if (player.Down || player.Suspended || session.Rescue.IsGhost(player) ||
                session.ShrineSkills?.Protects(player) == true)
            {
                return false;
            }
            // With a single player, combat is always false, so no hit window gates or records the
            // hit.
            bool combat = session.Count > 1 && CombatHazard(hazardType);
            if (combat && HitWindowBlocks(session, player, Time.timeAsDouble))
            {
                return false;
            }
            bool repaired = RepairDamageData(player);
            if (session.Count > 1)
            {
                Transform pollen = PollenRoot(go);
                if ((object)pollen != null)
                {
                    // The pushed pollen record is kept in __state so the finalizer can restore
                    // pollenContact to its Previous value.
                    __state.Pollen = PushPollenContact(session, player, pollen, null, false);
                }
            }
            if (SteamCoop(session) && TrapDamage(hazardType))
            {
                // An impact point is recorded only for SINK hazards whose source name passes the
                // centipede check. It is the hero's position at the moment of the hit.
                Vector2? impact = hazardType == HazardType.SINK && go &&
                                  CentipedeDamageSource(go.name)
                    ? (Vector2)__instance.transform.position
                    : null;
                // The witness is published in the static field for nested notifications during the
                // original, and is also kept in __state so the finalizer can pop it afterwards.
                __state.Trap = trapWitness =
                    new TrapWitness(session, player, impact);
                if (impact.HasValue)
                {
                    session.TryReportFlow("centipede",
                        "impact at " + impact.Value, player.Index + 1);
                }
            }
            bool trace = session.Trace?.Enabled == true;
            // Returning here leaves __state.Player null, which makes the postfix a no-op. A
            // snapshot is taken only when a combat window, tracing, probe recording or a bell
            // beast contact needs one.
            if (!combat && !trace && session.TestTools?.Probe.Recording != true &&
                !BellBeastContact(session, go, hazardType))
            {
                return true;
            }
            __state.Player = player;
            __state.Actor = new ActorPreparation(session, player);
            // Normal and blue health are captured before the original applies damage, so the
            // postfix can measure the change. For example, health 5 and blue 1 become the
            // baseline.
            __state.Health = player.Data.health;
            __state.Blue = player.Data.healthBlue;
            __state.CombatWindow = combat;
            // Without tracing, the diagnostic fields stay at their defaults, since only the trace
            // output reads them.
            if (!trace)
            {
                return true;
            }

            __state.Mode = __instance.damageMode.ToString();
            __state.NativeInvulnerable = player.Data.isInvincible;
            // CombatHazard is called again here because the local combat flag also requires more
            // than one player, while protection depends only on the hazard type.
            __state.Protection = HasProtectionSource(session, player, CombatHazard(hazardType));
            __state.BoxInactive = HeroBox.Inactive;
            HeroControllerStates state = __instance.cState;
            __state.Guards = string.Format(
                "nativeInvuln={0} recoil={1} transition={2} pogo={3} evade={4} " +
                    "parry={5} noDamage={6} repairedData={7} tools={8}",
                state.Invulnerable, state.recoiling, state.transitioning,
                state.downspikeInvulnerabilitySteps, state.evading,
                state.parrying || state.parryAttack, IgnoreDamage.Get(__instance),
                repaired, ToolItemManager.ActiveState);
            __state.Grace = session.Protection.Remaining(player);
            return true;
        }

        /// <summary>
        /// Harmony sets __runOriginal to false when a prefix skipped the hit, and then nothing is
        /// recorded.
        /// </summary>
        private static void IncomingHitPostfix(GameObject go, int damageAmount,
            HazardType hazardType, IncomingHit __state, bool __runOriginal)
        {
            if (!__runOriginal || __state.Player is not { } player)
            {
                return;
            }
            LocalSession session = LocalSession.Active;
            // Work stops when the session was replaced, the actor snapshot went stale, or the
            // player is no longer current while the original ran.
            if (session is not { Bound: true } || !__state.Actor.Current ||
                !session.IsCurrent(player))
            {
                return;
            }
            int health = player.Data.health;
            int blue = player.Data.healthBlue;
            bool changed = health != __state.Health || blue != __state.Blue;
            // A hit window opens only for combat hits the player survived and that lowered normal
            // or blue health. For example, health going from 5 to 3 opens one, while health going
            // from 5 to 0 does not.
            if (__state.CombatWindow && health > 0 &&
                (health < __state.Health || blue < __state.Blue))
            {
                RememberHitWindow(session, player, Time.timeAsDouble);
            }
            // Bell beast contact is observed only when health actually changed.
            if (changed && BellBeastContact(session, go, hazardType))
            {
                ObserveBellBeastContact(session, go, player);
            }
            if (session.TestTools?.Probe.Recording == true)
            {
                session.TestTools.Probe.Observe("damage", player,
                    session.Context.IsTargetSelection ? null : session.Context.Current,
                    string.Format(
                        "hazard={0} source={1} amount={2} hp={3}->{4} blue={5}->{6}",
                        hazardType, SourceName(go), damageAmount, __state.Health,
                        health, __state.Blue, blue));
            }

            // Tracing is skipped when health did not change and the hit carried no damage. A hit
            // of amount 2 that changed nothing is still traced, through the limited path.
            if (session.Trace?.Enabled != true || (!changed && damageAmount <= 0))
            {
                return;
            }

            string source = SourceName(go);
            string result = changed ? "applied" : "no immediate health change";
            string detail = string.Format(
                "{0} source={1} hazard={2} amount={3} hp={4}->{5} blue={6}->{7} " +
                    "mode={8} invincible={9} protection={10} grace={11:0.00}s " +
                    "boxInactive={12} {13}",
                result, source, hazardType, damageAmount, __state.Health, health,
                __state.Blue, blue, __state.Mode, __state.NativeInvulnerable,
                __state.Protection, __state.Grace, __state.BoxInactive,
                __state.Guards);
            if (changed)
            {
                session.Trace.Record("incoming", detail, player.Index + 1);
            }
            else
            {
                // Hits that changed nothing go through RecordLimited. The key combines the source
                // instance id (0 when there is no source), the hazard, the damage mode and the
                // protection flag.
                session.Trace.RecordLimited("incoming", player.Index + 1,
                    (go ? go.GetInstanceID() : 0) + "/" + hazardType + "/" +
                    __state.Mode + "/" + __state.Protection, detail);
            }
        }

        /// <summary>
        /// A missing or destroyed source reads as "&lt;script&gt;". Otherwise the name is prefixed
        /// with the parent's name when there is a parent, for example Boss/Claw.
        /// </summary>
        private static string SourceName(GameObject source)
        {
            if (!source)
            {
                return "<script>";
            }
            Transform parent = source.transform.parent;
            return parent ? parent.name + "/" + source.name : source.name;
        }

        /// <summary>
        /// Runs even when the original throws. It pops the pollen and trap records pushed by this
        /// hit back to their previous values, so nested hits unwind in order, and then returns
        /// ScopeFinalizer's result as the exception Harmony should rethrow.
        /// </summary>
        private static Exception IncomingHitFinalizer(Exception __exception,
            IncomingHit __state)
        {
            if (__state.Pollen != null)
            {
                pollenContact = __state.Pollen.Previous;
            }
            if (__state.Trap != null)
            {
                trapWitness = __state.Trap.Previous;
            }
            return ScopeFinalizer(__exception, __state.Lease);
        }

        /// <summary>
        /// Only enemy and explosion hits count as combat. They drive hit windows and the combat
        /// form of protection checks.
        /// </summary>
        private static bool CombatHazard(HazardType hazard)
        {
            return hazard is HazardType.ENEMY or HazardType.EXPLOSION;
        }

        /// <summary>
        /// While the native CanTakeDamage runs, environmentalHit names this hero for non-combat
        /// hazards and is null for combat ones. The finally block restores the previous value even
        /// if the call throws, so nested checks stack correctly.
        /// </summary>
        private static bool CanTakeIncomingDamage(HeroController hero, HazardType hazard)
        {
            HeroController previous = environmentalHit;
            environmentalHit = CombatHazard(hazard) ? null : hero;
            try
            {
                return hero.CanTakeDamage();
            }
            finally
            {
                environmentalHit = previous;
            }
        }

        /// <summary>
        /// Falls back to the game's global invincibility flag when there is no session or player,
        /// or when the hero being hit is not the context's player. Otherwise it uses the player's
        /// own protection sources.
        /// </summary>
        private static bool HasIncomingProtection(HeroController hero, HazardType hazard)
        {
            LocalSession session = LocalSession.Active;
            // The player whose context is active is preferred, and the primary player is used when
            // no context is entered.
            PlayerSlot player =
                session?.Context.Current ?? session?.Primary;
            return session == null || player == null || player.Hero != hero
                ? HeroInvincibilitySource.IsActive
                : HasProtectionSource(session, player, CombatHazard(hazard));
        }

        /// <summary>
        /// Rewrites the incoming damage method so its one CanTakeDamage call and its one read of
        /// HeroInvincibilitySource.IsActive go through the per-player callbacks above. Argument
        /// slot 4 of the patched method must hold the HazardType.
        /// </summary>
        private static IEnumerable<CodeInstruction> IncomingDamageTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo canTake = typeof(HeroController).GetMethod("CanTakeDamage");
            MethodInfo invincible = typeof(HeroInvincibilitySource)
                .GetProperty(nameof(HeroInvincibilitySource.IsActive)).GetMethod;
            int checks = 0, direct = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                bool can = instruction.Calls(canTake);
                if (!can && !instruction.Calls(invincible))
                {
                    yield return instruction;
                    continue;
                }
                // The copy keeps the original instruction's labels, so any branch to the replaced
                // call now lands on the inserted load. Exception markers are split: block ends
                // move to the call and all other markers stay on the load.
                CodeInstruction load = new CodeInstruction(instruction)
                {
                    opcode = can ? OpCodes.Ldarg_S : OpCodes.Ldarg_0,
                    operand = can ? (byte)4 : null
                };
                load.blocks.Clear();
                CodeInstruction call = new CodeInstruction(OpCodes.Call,
                    Callback(can ? nameof(CanTakeIncomingDamage) : nameof(HasIncomingProtection)));
                foreach (ExceptionBlock block in instruction.blocks)
                {
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock)
                    {
                        call.blocks.Add(block);
                    }
                    else
                    {
                        load.blocks.Add(block);
                    }
                }
                // For CanTakeDamage the hero is already on the stack, so loading argument 4
                // supplies the hazard. For IsActive nothing is on the stack, so this and argument
                // 4 are both loaded as the two arguments.
                yield return load;
                if (can)
                {
                    checks++;
                }
                else
                {
                    direct++;
                    yield return new CodeInstruction(OpCodes.Ldarg_S, (byte)4);
                }
                yield return call;
            }
            // Exactly one of each call must be rewritten. Any other count throws, so patching
            // fails instead of leaving a check running without the per-player logic.
            if (checks != 1 || direct != 1)
            {
                throw new InvalidOperationException("Native incoming damage protection checks changed.");
            }
        }

        /// <summary>
        /// Records which player added each invincibility source, and drops the record when the game
        /// removes that source.
        /// </summary>
        private void InstallInvincibilitySources()
        {
            Type[] arguments = { typeof(UnityEngine.Object) };
            Patch(typeof(HeroInvincibilitySource).GetMethod("Add", arguments),
                nameof(InvincibilityAddPrefix), null, null, null);
            Patch(typeof(HeroInvincibilitySource).GetMethod("Remove", arguments),
                null, nameof(InvincibilityRemovePostfix), null, null);
        }

        /// <summary>
        /// Nothing is recorded without a bound session or for a null source. A source that is
        /// already recorded keeps its first owner, and a source that resolves to no player gets no
        /// owner.
        /// </summary>
        private static void InvincibilityAddPrefix(UnityEngine.Object __0)
        {
            LocalSession session = LocalSession.Active;
            InvincibilityOwner ignored;
            if (session is not { Bound: true } || (object)__0 == null ||
                InvincibilityOwners.TryGetValue(__0, out ignored))
            {
                return;
            }
            PlayerSlot owner = session.Resolve(__0);
            if (owner != null)
            {
                InvincibilityOwners.Add(__0, new InvincibilityOwner(session, owner));
            }
        }

        /// <summary>
        /// The record is dropped only when Remove reported that it removed something.
        /// </summary>
        private static void InvincibilityRemovePostfix(UnityEngine.Object __0,
            bool __result)
        {
            if (__result && (object)__0 != null)
            {
                InvincibilityOwners.Remove(__0);
            }
        }

        /// <summary>
        /// Bound protection covers a player only inside the session that recorded it, for the same
        /// player, and while that player's identity snapshot is still current.
        /// </summary>
        internal static bool BoundInvincibilityCovers(LocalSession current,
            LocalSession recorded, PlayerSlot queried, PlayerSlot original,
            bool identityCurrent)
        {
            return current == recorded && queried == original && identityCurrent;
        }

        /// <summary>
        /// A recorded owner is checked strictly. Otherwise a source that resolves to a player
        /// covers only that player. A source owned by no player covers everyone unless it comes
        /// from a retired source.
        /// </summary>
        private static bool UnityProtectionCovers(LocalSession session, PlayerSlot player,
            UnityEngine.Object source)
        {
            InvincibilityOwner owner;
            if (InvincibilityOwners.TryGetValue(source, out owner))
            {
                return BoundInvincibilityCovers(session, owner.Session, player,
                    owner.Player, owner.Actor.Current);
            }
            PlayerSlot resolved = session.Resolve(source);
            if (resolved != null)
            {
                return resolved == player;
            }
            // Sources that are neither GameObjects nor Components pass null to RetiredSource.
            GameObject gameObject = source as GameObject ??
                (source as Component)?.gameObject;
            return !session.RetiredSource(gameObject);
        }

        /// <summary>
        /// Contact with maggot water and cure water is routed through the session's maggot service,
        /// and the static IsInsideAny query answers for one player. The cure region's Entered and
        /// Exited both use UsePartyCure, which skips them whenever a bound session exists.
        /// </summary>
        private void InstallMaggotRoutes()
        {
            Named(typeof(MaggotRegion), "OnHeroEnteredWater",
                nameof(MaggotEntered), null, null);
            Named(typeof(MaggotRegion), "OnHeroExitedWater",
                nameof(MaggotExited), null, null);
            Named(typeof(MaggotRegion), "OnDisable",
                nameof(MaggotDisabled), null, null);
            Patch(typeof(MaggotRegion).GetProperty("IsInsideAny",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetMethod,
                nameof(MaggotInside), null, null, null);
            Named(typeof(UnMaggotRegion), "OnHeroEnteredWater",
                nameof(CureWaterEntered), null, null);
            Named(typeof(UnMaggotRegion), "OnHeroExitedWater",
                nameof(CureWaterExited), null, null);
            Named(typeof(UnMaggotRegion), "Entered",
                nameof(UsePartyCure), null, null);
            Named(typeof(UnMaggotRegion), "Exited",
                nameof(UsePartyCure), null, null);
        }

        private static bool MaggotEntered(MaggotRegion __instance, HeroController __0)
        {
            return MaggotContact(__instance, __0, false);
        }

        private static bool MaggotExited(MaggotRegion __instance, HeroController __0)
        {
            return MaggotContact(__instance, __0, true);
        }

        /// <summary>
        /// With a bound session the native handler never runs. Heroes that resolve to a player are
        /// forwarded to the session, and all others are ignored.
        /// </summary>
        private static bool MaggotContact(MaggotRegion region, HeroController hero, bool exit)
        {
            LocalSession session = LocalSession.Active;
            if (session is not { Bound: true })
            {
                return true;
            }
            PlayerSlot player = session.Resolve(hero);
            if (player == null)
            {
                return false;
            }
            session.Maggots.Contact(region, player, exit);
            return false;
        }

        /// <summary>
        /// Lets the session drop any state it holds for the region being disabled. Nothing happens
        /// without an active session or maggot service.
        /// </summary>
        private static void MaggotDisabled(MaggotRegion __instance)
        {
            LocalSession.Active?.Maggots?.Disable(__instance);
        }

        private static bool CureWaterEntered(UnMaggotRegion __instance, HeroController __0)
        {
            return CureWaterContact(__instance, __0, false);
        }

        private static bool CureWaterExited(UnMaggotRegion __instance, HeroController __0)
        {
            return CureWaterContact(__instance, __0, true);
        }

        /// <summary>
        /// Same routing as maggot contact, for cure water, through CureContact.
        /// </summary>
        private static bool CureWaterContact(UnMaggotRegion region, HeroController hero, bool exit)
        {
            LocalSession session = LocalSession.Active;
            if (session is not { Bound: true })
            {
                return true;
            }
            PlayerSlot player = session.Resolve(hero);
            if (player != null)
            {
                session.Maggots.CureContact(region, player, exit);
            }
            return false;
        }

        private static bool UsePartyCure()
        {
            return LocalSession.Active is not { Bound: true };
        }

        /// <summary>
        /// The static query is answered for the current context player, or the primary player when
        /// no context is entered. The original is always skipped in a bound session.
        /// </summary>
        private static bool MaggotInside(ref bool __result)
        {
            LocalSession session = LocalSession.Active;
            if (session is not { Bound: true })
            {
                return true;
            }
            __result = session.Maggots.Inside(session.Context.Current ??
                                              session.Primary);
            return false;
        }
        /// <summary>
        /// YesNoAction.OnEnter and ListenForPromptContinue.OnUpdate go through the effect scope.
        /// The DialogueYesNoBox and QuestYesNoBox entry points, the shared YesNoBox internals, the
        /// quest prompt and the map marker menu all use MenuWindowFinalizer or
        /// QuestPromptFinalizer. The InactiveYesText getter and the methods named &lt;Open&gt;b__1
        /// inside DialogueYesNoBox's non-public nested types are rewritten by transpilers.
        /// </summary>
        private void InstallMenuWindows()
        {
            Named(typeof(YesNoAction), "OnEnter", nameof(EffectActionPrefix), null, nameof(EffectFinalizer));
            Patch(typeof(DialogueYesNoBox).GetProperty("InactiveYesText",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetMethod,
                null, null, null, nameof(SpendCurrencyTranspiler));
            foreach (Type type in new[] { typeof(DialogueYesNoBox), typeof(QuestYesNoBox) })
            {
                Named(type, "Open", nameof(QuestionOpenPrefix), null, nameof(MenuWindowFinalizer));
                Named(type, "ForceClose", nameof(QuestionForcePrefix), null, nameof(MenuWindowFinalizer));
            }
            Patch(typeof(YesNoBox).GetMethod("InternalOpen", BindingFlags.Instance | BindingFlags.NonPublic),
                nameof(QuestionInternalPrefix), null, nameof(MenuWindowFinalizer),
                nameof(QuestionOpenCallbackTranspiler));
            Named(typeof(YesNoBox), "DoOpen", nameof(QuestionShowPrefix), null, nameof(MenuWindowFinalizer));
            Named(typeof(YesNoBox), "DoEnd", nameof(QuestionEndPrefix), null, nameof(MenuWindowFinalizer));
            Named(typeof(YesNoBox), "<Awake>b__13_0",
                nameof(QuestionFooterPrefix), nameof(QuestionFooterPostfix), nameof(MenuWindowFinalizer));
            Patch(typeof(QuestManager).GetMethod("ShowQuestPromptInternal",
                    BindingFlags.Instance | BindingFlags.NonPublic), nameof(QuestPromptPrefix),
                null, nameof(QuestPromptFinalizer), nameof(QuestPromptTranspiler));
            Named(typeof(ListenForPromptContinue), "OnUpdate",
                nameof(EffectActionPrefix), null, nameof(EffectFinalizer));
            Named(typeof(MapMarkerMenu), "Open", nameof(MarkerOpenPrefix),
                null, nameof(MenuWindowFinalizer));
            Patch(typeof(MapMarkerMenu).GetMethod("Close"),
                nameof(MarkerClosePrefix), null, nameof(MenuWindowFinalizer),
                nameof(MarkerFadeTranspiler));
            ScanInventoryType(typeof(MapMarkerMenu));
            Patch(typeof(InputHandler).GetMethod(nameof(InputHandler.ActionButtonToPlayerAction)),
                null, nameof(MenuBindingHintPostfix), null, null);
            foreach (Type nested in typeof(DialogueYesNoBox).GetNestedTypes(
                         BindingFlags.NonPublic))
            {
                foreach (MethodInfo method in nested.GetMethods(BindingFlags.Instance |
                             BindingFlags.Public | BindingFlags.NonPublic |
                             BindingFlags.DeclaredOnly))
                {
                    if (method.Name != "<Open>b__1")
                    {
                        continue;
                    }
                    Patch(method, null, null, null, nameof(QuestionCounterTranspiler));
                }
            }
        }

        /// <summary>
        /// Opening the quest board runs inside the routed player's context, and the board's close
        /// subscription is replaced by SubscribeQuestBoardClose.
        /// </summary>
        private void InstallQuestBoardMenu()
        {
            Patch(typeof(QuestBoardInteractable).GetMethod("OpenBoard",
                    BindingFlags.Instance | BindingFlags.NonPublic),
                nameof(QuestBoardOpenPrefix), null, nameof(ScopeFinalizer),
                nameof(QuestBoardOpenTranspiler));
            ScanInventoryType(typeof(QuestItemBoard));
        }

        /// <summary>
        /// Enters the player context only when routing maps this interactable to a player with a
        /// current activation ticket and the board has a pane. The board, all of its child
        /// components (inactive ones included) and each child FSM are offered to PaneOpened. A
        /// refusal or an exception disposes the lease. On success the lease stays in __state for
        /// ScopeFinalizer.
        /// </summary>
        private static void QuestBoardOpenPrefix(QuestBoardInteractable __instance,
            out NativeContext.Lease __state)
        {
            __state = default(NativeContext.Lease);
            LocalSession session = LocalSession.Active;
            PlayerSlot player;
            object ticket;
            if (session is not { Bound: true } || session.Context.IsTargetSelection ||
                (player = session.InteractionRouting.For(__instance)) == null ||
                (ticket = session.InteractionRouting.Token(__instance)) == null ||
                !session.InteractionRouting.CurrentActivation(__instance, ticket, player))
            {
                return;
            }
            QuestItemBoard board = QuestBoardView.Get(__instance);
            if (!board)
            {
                return;
            }
            InventoryPaneStandalone pane = QuestBoardPane.Get(board);
            if (!pane)
            {
                return;
            }

            NativeContext.Lease lease = session.Context.Enter(player);
            try
            {
                List<object> sources = new List<object> { board };
                foreach (Component component in board.GetComponentsInChildren<Component>(true))
                {
                    sources.Add(component);
                    if (component is PlayMakerFSM machine)
                    {
                        sources.Add(machine.Fsm);
                    }
                }
                if (!session.InteractionRouting.PaneOpened(pane, null, sources,
                        __instance))
                {
                    lease.Dispose();
                    return;
                }
                session.PrepareInventory(board.gameObject);
                session.PrepareInventory(pane.gameObject);
                __state = lease;
            }
            catch
            {
                lease.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Replaces the board's BoardClosed += callback in OpenBoard. Callbacks from outside a
        /// routed, current activation subscribe unchanged. Routed ones get a wrapper that runs at
        /// most once and always unsubscribes itself first. It calls the original callback inside
        /// the player's context only if the session, the identity and the activation ticket are all
        /// still current; otherwise the callback is dropped.
        /// </summary>
        private static void SubscribeQuestBoardClose(QuestItemBoard board,
            Action<List<BasicQuestBase>> callback)
        {
            QuestBoardInteractable source;
            object ticket;
            PlayerSlot player;
            LocalSession session = LocalSession.Active;
            if (session is not { Bound: true } ||
                (object)(source = callback.Target as QuestBoardInteractable) == null ||
                (object)QuestBoardView.Get(source) != board ||
                (player = session.InteractionRouting.For(board)) == null ||
                (ticket = session.InteractionRouting.Token(source)) == null ||
                !session.InteractionRouting.CurrentActivation(source, ticket, player))
            {
                board.BoardClosed += callback;
                return;
            }
            ActorPreparation identity =
                new ActorPreparation(session, player);
            // Declared as null first so the lambda can refer to itself when unsubscribing.
            Action<List<BasicQuestBase>> close = null;
            close = accepted =>
            {
                board.BoardClosed -= close;
                if (LocalSession.Active != session || !identity.Current ||
                    !session.InteractionRouting.CurrentActivation(source, ticket, player))
                {
                    return;
                }
                using (session.Context.Enter(player))
                {
                    callback(accepted);
                }
            };
            board.BoardClosed += close;
        }

        /// <summary>
        /// Exactly one BoardClosed subscription is expected. Its stack of board and delegate
        /// matches SubscribeQuestBoardClose's parameters, so the call can be swapped directly. Any
        /// other count throws.
        /// </summary>
        private static IEnumerable<CodeInstruction> QuestBoardOpenTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo add = typeof(QuestItemBoard).GetEvent(nameof(QuestItemBoard.BoardClosed))
                .GetAddMethod();
            int matches = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(add))
                {
                    matches++;
                    yield return ChangedCall(instruction,
                        nameof(SubscribeQuestBoardClose));
                    continue;
                }
                yield return instruction;
            }
            if (matches != 1)
            {
                throw new InvalidOperationException(
                    "Native quest board close subscription changed: " + matches);
            }
        }

        /// <summary>
        /// Starts a menu run for the box that belongs to the patched dialog type, marks it as
        /// opening, resets the selection and enters the run's scope. The first two arguments, the
        /// yes and no callbacks, are replaced with the run's Once wrappers.
        /// </summary>
        private static void QuestionOpenPrefix(MethodBase __originalMethod, object[] __args, out MenuWindows.Scope __state)
        {
            __state = default(MenuWindows.Scope);
            LocalSession session = LocalSession.Active;
            if (session == null)
            {
                return;
            }

            YesNoBox box = MenuWindows.Question(session, __originalMethod.DeclaringType);
            if ((object)box == null)
            {
                return;
            }
            MenuWindows.Run run = MenuWindows.Begin(session, box);
            if (run == null)
            {
                return;
            }

            run.Opening = true;
            MenuWindows.ResetSelection(box);
            __state = run.Enter();
            __args[0] = run.Once(__args[0] as Action);
            __args[1] = run.Once(__args[1] as Action);
        }

        /// <summary>
        /// The selection is reset only when Begin returns a different run than the one already
        /// current, so a run that is already open keeps its selection. The run is bound, its scope
        /// entered, and both answer callbacks are wrapped by the run.
        /// </summary>
        private static void QuestionInternalPrefix(YesNoBox __instance,
            ref Action yes, ref Action no, out MenuWindows.Scope __state)
        {
            __state = default(MenuWindows.Scope);
            LocalSession session = LocalSession.Active;
            if (session == null)
            {
                return;
            }

            MenuWindows.Run active = MenuWindows.Current;
            MenuWindows.Run run = MenuWindows.Begin(session, __instance);
            if (run == null)
            {
                return;
            }

            if (run != active)
            {
                MenuWindows.ResetSelection(__instance);
            }
            run.Bind();
            __state = run.Enter();
            yes = run.Answer(yes);
            no = run.Answer(no);
        }

        /// <summary>
        /// A box with a recorded owner of null is not shown. Boxes with a real owner or no record
        /// open within the session's menu scope, and any run found there is bound.
        /// </summary>
        private static bool QuestionShowPrefix(YesNoBox __instance, out MenuWindows.Scope __state)
        {
            __state = default(MenuWindows.Scope);
            LocalSession session = LocalSession.Active;
            PlayerSlot ignored;
            if (session == null)
            {
                return true;
            }
            if (MenuWindows.TryOwner(session, __instance, out ignored) &&
                ignored == null)
            {
                return false;
            }
            __state = MenuWindows.Enter(session, __instance);
            __state.Run?.Bind();
            return true;
        }

        /// <summary>
        /// Uses the same ownership gate as QuestionShowPrefix. A recorded owner of null skips the
        /// footer callback, and any other case runs it within the session's menu scope.
        /// </summary>
        private static bool QuestionFooterPrefix(YesNoBox __instance, out MenuWindows.Scope __state)
        {
            __state = default(MenuWindows.Scope);
            LocalSession session = LocalSession.Active;
            PlayerSlot ignored;
            if (session == null)
            {
                return true;
            }
            if (MenuWindows.TryOwner(session, __instance, out ignored) &&
                ignored == null)
            {
                return false;
            }
            __state = MenuWindows.Enter(session, __instance);
            return true;
        }

        /// <summary>
        /// Finishes the run once the footer callback has completed.
        /// </summary>
        private static void QuestionFooterPostfix(MenuWindows.Scope __state)
        {
            __state.Run?.Finish();
        }

        /// <summary>
        /// The original always runs. When the box has an active run it is marked as closing before
        /// DoEnd executes.
        /// </summary>
        private static void QuestionEndPrefix(YesNoBox __instance, out MenuWindows.Scope __state)
        {
            LocalSession session = LocalSession.Active;
            __state = session == null
                ? default(MenuWindows.Scope)
                : MenuWindows.Enter(session, __instance);
            if (__state.Run != null)
            {
                __state.Run.Closing = true;
            }
        }
    }
}
