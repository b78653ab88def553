/*
 * Harmony callbacks in the NativeHooks partial class decide which player each delayed hazard
 * action and direct steam hit applies to, and they make some native loops hold up with several
 * players. SteamDamagePrefix runs a chain of checks in a fixed order and may enter a player
 * identity through session.Context. The resulting lease, claim and gate travel in SteamDamageScope
 * to SteamDamageFinalizer, which releases them. SteamContactFinalizer confirms a contact the
 * prefix armed and puts back the static steamContact, pollenContact and updraftContact fields. The
 * water transpilers each reroute exactly one call. The tag-tick prefix, transpiler and finalizer
 * share a TagTickVisit per tracker in TagVisits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using Cyrorix.Silksong.Core;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Cyrorix.Silksong.Native;

internal sealed partial class NativeHooks : IDisposable {
  /// <summary>
  /// Pure gate: every flag must hold and the "RelinquishControl" version check must pass for the
  /// before and after values, so one failed condition is enough to refuse confirmation.
  /// </summary>
  internal static bool SteamContactCanConfirm(
      bool armed, bool ambiguous, bool samePrior, bool exactCollider,
      int before, int after) => armed && !ambiguous && samePrior &&
      exactCollider && PartyFleaGames.ControlVersionMatches("RelinquishControl",
                                                            before, after);
  /// <summary>
  /// Reached only from SteamContactFinalizer after the hooked method ran without an exception. It
  /// checks again that nothing changed since the contact was armed, requires exactly one matching
  /// wound graph, and only then records and confirms the claim.
  /// </summary>
  private static void CompleteSteamContact(SteamContact? contact) {
    // The null-forgiving operator rests on the finalizer passing this method a non-null Contact
    // only.
    SteamClaim claim = contact!.Claim;
    LocalSession session = claim.Session;
    PlayerSlot? p = claim.Player;
    Fsm fsm = contact.Source;
    // Each check returns silently and leaves the claim unconfirmed. The contact must still be the
    // active static steamContact, the session must be the same one and still current, and the
    // player must still be the context identity with control relinquished.
    if (!contact.Armed || contact.Ambiguous ||
        !ReferenceEquals(steamContact, contact) ||
        !ReferenceEquals(LocalSession.Active, session) || !session.Bound ||
        !session.AcceptsNewWork || session.Count < 2 ||
        !session.Context.CurrentIdentity ||
        session.Context.IsTargetSelection ||
        !ReferenceEquals(session.Context.Current, p) ||
        !session.NativeStateCurrent || !SteamSource(fsm) ||
        !claim.Current(session, SteamScene(fsm)) ||
        claim.Scene != SceneManager.GetActiveScene().handle || !p.Alive ||
        !p.Connected || p.Suspended || p.WaitingForExit ||
        !p.Hero.controlReqlinquished) {
      return;
    }
    // A missing entry leaves currentClaim null, so a contact armed with a null PriorClaim still
    // counts as unchanged. Any newer body owner makes the comparison fail.
    _ = SteamBodyOwners.TryGetValue(p, out SteamClaim? currentClaim);
    // The control version is read again now and compared with BeforeVersion, which was taken when
    // the contact was armed.
    int after = SteamControlVersion(session, p);
    // The collider must still exist, must still be the FSM's trigger collider, and must be the
    // hero's own object or sit under the same HeroController.
    if (!SteamContactCanConfirm(
        contact.Armed, contact.Ambiguous,
        ReferenceEquals(currentClaim, contact.PriorClaim),
        contact.Collider &&
            ReferenceEquals(fsm.TriggerCollider2D, contact.Collider) &&
            (ReferenceEquals(contact.Collider!.gameObject, p.Hero.gameObject) ||
             ReferenceEquals(
               contact.Collider.GetComponentInParent<HeroController>(),
               p.Hero)),
        contact.BeforeVersion, after)) {
      return;
    }
    Fsm? wound = null;
    // Scans every PlayMakerFSM on the hero for the pollen wound graph while it is in the steam
    // wound state.
    foreach (PlayMakerFSM candidate in p.Hero.GetComponents<PlayMakerFSM>())
      if (candidate &&
          candidate.Fsm is { Name: PollenWound,
                             ActiveStateName: SteamWoundState }) {
        // A second matching graph makes ownership ambiguous, so nothing is confirmed.
        if (wound is not null) {
          return;
        }
        wound = candidate.Fsm;
      }
    // The single wound graph must resolve back to this same player slot.
    if (wound is null || !ReferenceEquals(session.Resolve(wound), p)) {
      return;
    }
    // Another claim on the same steam source blocks this one when that claim is current for the
    // scene, its player is still in the wound state, and it is that player's latest claim.
    if (SteamOwners.TryGetValue(fsm, out SteamClaims? owners) &&
        owners.Blocks(p,
                      prior => prior.Current(session, claim.Scene) &&
                               SteamWoundStateActive(prior.Player) &&
                               LatestSteamClaim(prior))) {
      return;
    }
    // The claim is remembered even when Confirm then declines; the flow report is written only
    // after a confirmation succeeds.
    RememberSteam(fsm, claim, wound);
    if (LatestSteamClaim(claim) &&
        claim.Confirm(contact.BeforeVersion, after, true)) {
      session.ReportFlow("steam",
                         "wound lock confirmed by physical contact completion version=" +
                         after,
                         p.Index + 1);
    }
  }

  /// <summary>
  /// Harmony finalizer. It runs whether or not the hooked method threw. The stack is restored
  /// first, and completion is attempted only after a clean run that was not skipped.
  /// </summary>
  private static Exception? SteamContactFinalizer(Exception? __exception,
                                                  SteamContactScope __state,
                                                  bool __runOriginal) {
    __state.Stack.RestoreOnFailure(__exception);
    try {
      if (__exception is null && __runOriginal && __state.Contact is not null) {
        CompleteSteamContact(__state.Contact);
      }
    } catch (Exception e) {
      // A completion error is merged with any existing exception, so neither hides the other.
      __exception = RoutineErrors.Join("Steam contact completion failed.",
                                       __exception, e);
    } finally {
      // The static contact fields are put back only for the kinds this scope set. This lets nested
      // scopes unwind to their outer values even when completion fails.
      __state.SilkStrand?.Dispose();
      if (__state.Updraft is not null) {
        updraftContact = __state.PreviousUpdraft;
      }
      if (__state.Contact is not null) {
        steamContact = __state.Previous;
      }
      if (__state.Pollen is not null) {
        pollenContact = __state.Pollen.Previous;
      }
    }
    // ScopeFinalizer gets the joined exception and releases the scope's identity lease.
    return ScopeFinalizer(__exception, __state.Lease);
  }

  /// <summary>
  /// Decides whether a PlayMaker damage action runs and under which player identity. Cases are
  /// tried in order: gate re-entry, spike hazards, silk slash, coal, pollen, then steam hazards.
  /// Returning false skips the action; Finish() is called as well where the FSM must move on.
  /// </summary>
  private static bool SteamDamagePrefix(FsmStateAction __instance,
                                        out SteamDamageScope __state) {
    __state = default;
    // An action already inside the steam gate is being routed further up the stack, so this nested
    // call is skipped.
    if (steamDamageGate?.Contains(__instance) == true) {
      return false;
    }

    LocalSession? session = LocalSession.Active;
    Fsm? fsm = __instance.Fsm;
    // Without a bound session or an FSM, every action runs natively.
    if (session?.Bound != true || fsm is null) {
      return true;
    }
    // DelayedSpikeDamage decides both whether the action runs and which lease the finalizer
    // releases.
    if (__instance is DamageHeroDirectly { spikeHazard: true,
                                           sinkHazard: false } damage &&
        DelayedSpikeDamage(session, fsm, __instance, out bool run, out
                                                                NativeContext.
                                                                Lease
                                                                   delayedSpike)) {
      __state = new(delayedSpike);
      return run;
    }
    // With no captured victim the slash is finished without damage. Otherwise the action runs
    // under the victim's identity until the finalizer disposes the lease.
    if (GrandMotherSilk.Slash(session, fsm)) {
      PlayerSlot? slashed = GrandMotherSilk.SlashVictim(session, fsm);
      if (slashed is null) {
        __instance.Finish();
        return false;
      }
      NativeContext.Lease slashedIdentity =
          session.Context.Enter(slashed, false);
      __state = new(slashedIdentity);
      session.TryReportFlow("silk-boss",
                                "web slash applied to the captured body",
                                slashed.Index + 1);
      return true;
    }
    // A coal FSM the session owns never deals its native damage here; the action is finished and
    // skipped.
    if (session.Coal?.Owns(fsm) == true) {
      __instance.Finish();
      return false;
    }
    if (session.Count > 1 && fsm.Owner &&
        IsCoalDamage(fsm.GameObjectName, fsm.Name)) {
      return RunCoalDamage(session, fsm, __instance);
    }
    // Delayed pollen damage runs only for the player who owns this wound and may act. Any other
    // case is finished without damage.
    if (session.Count > 1 && fsm.Name == PollenWound &&
        fsm.ActiveStateName == "Polen Hit 2") {
      if (!OwnsPollenWound(session, fsm, out PlayerSlot? pollenVictim) ||
          pollenVictim is null || !PollenActor(session, pollenVictim)) {
        __instance.Finish();
        return false;
      }
      NativeContext.Lease identity =
          session.Context.Enter(pollenVictim, false);
      // Entering may not switch the context. In that case the lease is released at once, since
      // __state stays default and the finalizer would not release it.
      if (!session.Context.CurrentIdentity ||
          !ReferenceEquals(session.Context.Current, pollenVictim)) {
        identity.Dispose();
        __instance.Finish();
        return false;
      }
      __state = new(identity);
      session.TryReportFlow("pollen",
                                "delayed damage uses this player's wound",
                                pollenVictim.Index + 1);
      return true;
    }

    // A steam-claimed FSM whose owner object is gone is skipped without Finish.
    if (!fsm.Owner && SteamOwners.TryGetValue(fsm, out SteamClaims? direct)) {
      return false;
    }
    // Non-steam sources run natively, with one exception: a "Hazard Hit" on an owner with no
    // DamageHero is skipped when one of its steam claims reports SourceDestroyed.
    if (!SteamSource(fsm)) {
      return !fsm.Owner || fsm.ActiveStateName != "Hazard Hit" ||
             fsm.Owner.GetComponent<DamageHero>() ||
             !SteamOwners.TryGetValue(fsm, out SteamClaims?
                                             unavailable) ||
             !Array.Exists(unavailable.Owners,
                           claim => claim?.SourceDestroyed ==
                                    true);
    }
    if (fsm.ActiveStateName != "Hazard Hit") {
      return true;
    }
    // When steam co-op is on, delayed steam hits are finished without damage.
    if (SteamCoop(session)) {
      __instance.Finish();
      return false;
    }
    if (!session.AcceptsNewWork) {
      __instance.Finish();
      return false;
    }
    // No recorded claim means no proven contact, so the native hit runs. It is reported only when
    // two or more players are present.
    if (!SteamOwners.TryGetValue(fsm, out SteamClaims? owners)) {
      if (session.Count > 1) {
        session.ReportFlow("steam",
                           "unbound delayed hazard; native fallback (no proven contact)");
      }
      return true;
    }
    // With one player and no claim from this session, the stale entry is dropped and the native
    // hit runs.
    if (session.Count < 2 &&
        !Array.Exists(owners.Owners, c => c?.Session == session)) {
      _ = SteamOwners.Remove(fsm);
      return true;
    }
    int scene = SteamScene(fsm);
    // Counts the claims that pass every liveness, scene, wound-state, latest-claim and
    // control-version check. Exactly one must pass, and it comes back in claim; Select also sets
    // unsafeOwner.
    int owned = owners.Select(claim => claim.Current(session, scene) &&
                                       claim.Player.Alive &&
                                       claim.Player.Connected &&
                                       !claim.Player.Suspended &&
                                       !claim.Player.WaitingForExit &&
                                       InSteamWound(claim.Player) &&
                                       LatestSteamClaim(claim) &&
                                       claim.VersionMatches(
                                         SteamControlVersion(session,
                                                             claim.Player)) &&
                                       !claim.SourceDestroyed, out SteamClaim?
                                                                 claim,
                          out bool unsafeOwner);
    // With one player in the wound, no unsafe owner and no single match, stale claims are dropped
    // and the hit runs natively. Otherwise the report is written, and the hit still runs natively
    // unless unsafeOwner is set.
    if (owned != 1) {
      if (session.Count < 2 && !unsafeOwner &&
          InSteamWound(session.Primary)) {
        _ = SteamOwners.Remove(fsm);
        return true;
      }
      session.ReportFlow("steam",
                         owned > 1
                           ? "ambiguous delayed hazard; skipping hit"
                           : 
                             "retired or superseded wound owner; skipping delayed hit");
      if (!unsafeOwner) {
        return true;
      }
      __instance.Finish();
      return false;
    }
    PlayerSlot player = claim.Player;
    // The active state is captured before the identity switch so the recheck below can detect a
    // state change caused by entering.
    FsmState originalState = fsm.ActiveState;
    // The gate is created on first use. A refused Enter means this action is already being routed,
    // so the nested run is skipped.
    SteamDamageGate gate = steamDamageGate ??= new();
    if (!gate.Enter(__instance)) {
      return false;
    }
    NativeContext.Lease action = default;
    try {
      // Entering an identity can change session or FSM state, so every condition is checked again
      // afterwards.
      action = session.Context.Enter(player, false);
      if (!ReferenceEquals(LocalSession.Active, session) ||
          !session.AcceptsNewWork || !SteamSource(fsm) ||
          SteamScene(fsm) != scene ||
          !ReferenceEquals(fsm.ActiveState, originalState) ||
          fsm.ActiveStateName != "Hazard Hit" ||
          !claim.Current(session, scene) ||
          !LatestSteamClaim(claim) ||
          !session.Context.CurrentIdentity ||
          !ReferenceEquals(session.Context.Current, player) ||
          session.Context.IsTargetSelection || !InSteamWound(player) ||
          !claim.VersionMatches(SteamControlVersion(session, player)) ||
          claim.SourceDestroyed) {
        // The finalizer will see a default __state here, so the lease and the gate must both be
        // released before skipping.
        action.Dispose();
        gate.Exit(__instance);
        return false;
      }
      // The scope hands the lease, claim, gate and action to SteamDamageFinalizer, which exits the
      // gate and disposes the lease.
      __state = new(action, claim, gate, __instance);
      session.ReportFlow("steam",
                         "delayed hazard routed generation=" +
                         player.Handle.Generation,
                         player.Index + 1);
      return true;
    } catch {
      __state = default;
      try {
        action.Dispose();
      } finally {
        gate.Exit(__instance);
      }
      throw;
    }
  }

  /// <summary>
  /// Writes a trace only for routed actions (a non-null Claim) that are still the latest claim of
  /// the active session. The gate is exited even if ScopeFinalizer throws.
  /// </summary>
  private static Exception? SteamDamageFinalizer(Exception? __exception,
                                                 SteamDamageScope __state,
                                                 bool __runOriginal) {
    PlayerSlot? traceSlot = __state.Claim?.Player;
    try {
      if (traceSlot is not null) {
        LocalSession? session = __state.Claim?.Session;
        if (ReferenceEquals(LocalSession.Active, session) &&
            __state.Claim is {
              Actor.Current: true
            } claim &&
            session?.Bound == true &&
            LatestSteamClaim(claim)) {
          // The hp and blue "before" values come from the scope; the "after" values are read live.
          // The outcome is "failed" on an exception, "skipped" when the hooked method did not run,
          // and otherwise "returned".
          session.ReportFlow("steam",
                             "delayed action " +
                             (__exception is not null
                                ? "failed"
                                : __runOriginal ? "returned" : "skipped") +
                             " generation=" + traceSlot.Handle.Generation +
                             " hp=" + __state.Health + "->" +
                             traceSlot.Data.health + " blue=" +
                             __state.Blue + "->" + traceSlot.Data.healthBlue +
                             " recovery=" + session.Recovery.Active(
                               traceSlot) +
                             " relinquished=" +
                             traceSlot.Hero.controlReqlinquished + " wound=" +
                             SteamWoundStateActive(traceSlot),
                             traceSlot.Index + 1);
        }
      }
    } catch (Exception) { }

    try {
      return ScopeFinalizer(__exception, __state.Lease);
    } finally {
      if (__state.Action is not null) {
        __state.Gate?.Exit(__state.Action);
      }
    }
  }

  /// <summary>
  /// A null Death service counts as steam co-op being off.
  /// </summary>
  private static bool SteamCoop(LocalSession? s) =>
      s is { Bound: true } && s.Death?.Enabled == true;

  internal static bool SteamWoundNotification(string graph,
                                              string signal)
      => graph == PollenWound && signal == "MULTI WOUND STEAM";

  /// <summary>
  /// A true result tells the caller to drop the native steam wound notification. This happens only
  /// in steam co-op mode and only for the pollen wound graph with that signal. The report is
  /// written only when the receiver resolves to a slot.
  /// </summary>
  private static bool SuppressCoopSteamWound(LocalSession session,
                                             Fsm receiver, string signal) {
    if (!SteamCoop(session) || !SteamWoundNotification(receiver.Name, signal)) {
      return false;
    }
    if (session.Resolve(receiver) is { } slot) {
      session.TryReportFlow("steam",
                                "ignored native wound notification; physical impact owns recovery",
                                slot.Index + 1);
    }
    return true;
  }

  /// <summary>
  /// True when any bool variable named "z2 Steam Hazard" is set. Null variables, a null list or
  /// null entries all yield false.
  /// </summary>
  internal static bool SteamTemplateFlag(FsmVariables? vars) =>
      vars?.BoolVariables?.Any(flag => flag != null &&
                                       flag.Name == "z2 Steam Hazard" &&
                                       flag.Value) == true;

  private static bool SteamTemplate(Fsm fsm) => SteamSource(fsm) &&
                                                SteamTemplateFlag(fsm.
                                                    Variables);

  /// <summary>
  /// Accepts the hero's own object or its HeroBox object. A destroyed hero or collider is refused.
  /// </summary>
  private static bool SteamBodyCollider(PlayerSlot p,
                                        UnityEngine.Collider2D? collider) {
    if (!p.Hero || !collider) {
      return false;
    }
    HeroBox box = SteamHeroBox.Get(p.Hero);
    return ReferenceEquals(collider!.gameObject, p.Hero.gameObject) ||
           (box && ReferenceEquals(collider!.gameObject, box.gameObject));
  }

  /// <summary>
  /// Applies one steam contact directly to the accepted victim. It checks admission, holds a
  /// per-session impact gate for the actor, enters the victim's identity, checks again, and then
  /// calls TakeDamage.
  /// </summary>
  private static void RouteSteamImpact(LocalSession s, PlayerSlot acceptedVictim,
                                       DamageHero? damager, string origin) {
    if (!SteamCoop(s) || !s.AcceptsNewWork || !s.RoomReady ||
        !s.GameplayAllowed || s.Death.Active || !damager ||
        !damager!.isActiveAndEnabled || !damager.CanCauseDamage ||
        damager.hazardType != GlobalEnums.HazardType.STEAM ||
        damager.gameObject.scene.handle !=
        UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle ||
        !ContactAllowed(s, acceptedVictim) || !acceptedVictim.Connected ||
        !s.IsCurrent(acceptedVictim)) {
      return;
    }
    ActorPreparation admission = new(s, acceptedVictim);
    ActorHandle actor = acceptedVictim.Handle;
    HeroController victim = acceptedVictim.Hero;
    // One gate per session, created on first use. Exit in the finally block releases the actor on
    // every path after a successful Enter.
    PhysicalImpactGate gate = SteamImpacts.GetValue(
        s, _ => new PhysicalImpactGate());
    if (!gate.Enter(actor, Time.frameCount)) {
      return;
    }
    try {
      using NativeContext.Lease identity = s.Context.Enter(acceptedVictim, false);
      // The identity switch can change state, so admission, context and the damager are checked
      // again before damage. HeroBox.Inactive also blocks the hit.
      if (!admission.Current || !s.AcceptsNewWork || !s.NativeStateCurrent ||
          !s.Context.CurrentIdentity || s.Context.IsTargetSelection ||
          !ReferenceEquals(s.Context.Current, acceptedVictim) || !damager ||
          !((Behaviour)damager).isActiveAndEnabled || !damager.CanCauseDamage ||
          !ContactAllowed(s, acceptedVictim) || HeroBox.Inactive) {
        return;
      }
      GameObject hazard = damager.gameObject;
      // Example: hazard x = 2 and victim x = 5 gives left = true and CollisionSide.left.
      // InvertCollisionSide flips this to right, and OverrideCollisionSide uses the damager's own
      // side instead.
      bool left = hazard.transform.position.x <= victim.transform.position.x;
      if (damager.InvertCollisionSide) {
        left = !left;
      }
      GlobalEnums.CollisionSide collision =
          damager.OverrideCollisionSide
            ? damager.CollisionSide
            : left ? GlobalEnums.CollisionSide.left
                   : GlobalEnums.CollisionSide.right;
      int hpBefore = acceptedVictim.Data.health;
      // One point of damage is applied with hazard type ACID, not the damager's STEAM type, and
      // with the damager's property flags.
      victim.TakeDamage(hazard, collision, 1,
                        GlobalEnums.HazardType.ACID,
                        damager.damagePropertyFlags, true);
      // The report is written only if admission is still current after TakeDamage.
      if (admission.Current) {
        s.ReportFlow("steam",
                     "physical " + origin + " hp=" + hpBefore + "->" +
                     acceptedVictim.Data.health + " recovery=" +
                     s.Recovery.Active(acceptedVictim),
                     acceptedVictim.Index + 1);
      }
    } finally {
      gate.Exit(actor);
    }
  }

  /// <summary>
  /// Patch arguments run method, prefix, an unused slot, finalizer, transpiler. Each surface hook
  /// is either a prefix or a transpiler.
  /// </summary>
  private void InstallSurfaceEffects() {
    Patch(typeof(SurfaceWaterRegion).
          GetMethod("SetSpawnedGameObjectColorsTemp",
                    BindingFlags.NonPublic | BindingFlags.Public |
                    BindingFlags.Instance, null,
                    [typeof(List<GameObject>)], null), "WaterTintPrefix",
          null, null, null);
    Patch(typeof(SurfaceWaterRegion).
          GetMethod("DoSplashHeroOut",
                    BindingFlags.NonPublic | BindingFlags.Public |
                    BindingFlags.Instance), null, null, null,
          "WaterExitEffectsTranspiler");
    Patch(typeof(SurfaceWaterRegion).
          GetMethod("DoHeroExit",
                    BindingFlags.NonPublic | BindingFlags.Public |
                    BindingFlags.Instance), null, null, null,
          "WaterExitControllerTranspiler");
  }

  /// <summary>
  /// With two or more players, destroyed or null effect objects are removed in place from the
  /// caller's list before the native tint loop uses it.
  /// </summary>
  private static void WaterTintPrefix(List<GameObject> __0) {
    LocalSession? s = NativeSession();
    if (s is not { Count: >= 2 }) {
      return;
    }

    _ = __0.RemoveAll(effect => !effect);
  }

  /// <summary>
  /// Stands in for the single exit-effect call in DoSplashHeroOut. A NullReferenceException is
  /// swallowed only with two or more players and an actor that resolves to a player; in every other
  /// case it propagates.
  /// </summary>
  private static void WaterPlayExitEffect(SurfaceWaterRegion region,
                                          Transform actor, Vector2 offset,
                                          bool sound) {
    LocalSession? s = NativeSession();
    try {
      NativeHooks.WaterExitEffect.Play(region, actor, offset, sound);
    } catch (NullReferenceException) when
        (s is { Count: >= 2 } && s.Resolve(actor) is not null) {
      s.ReportFlow("water",
                   "skipped missing exit splash in " + region.name);
    }
  }

  /// <summary>
  /// The exit is skipped while the owning player is still inside another surface. Controllers with
  /// no owner always exit natively.
  /// </summary>
  private static void WaterExitController(HeroWaterController controller) {
    LocalSession? s = NativeSession();
    if (s?.Resolve(controller) is { } owner && s.Surfaces.InsideCount(owner) > 0) {
      return;
    }
    controller.ExitWaterRegion();
  }

  /// <summary>
  /// Copying the instruction keeps its labels and exception blocks. Any count other than exactly
  /// one replaced call throws, so the patch fails instead of applying partly.
  /// </summary>
  internal static IEnumerable<CodeInstruction> WaterExitEffectsTranspiler(
      IEnumerable<CodeInstruction> instructions) {
    List<CodeInstruction> transpiled = [];
    int replaced = 0;
    foreach (CodeInstruction instruction in instructions) {
      if (!instruction.Calls(NativeHooks.WaterExitEffect.Method)) {
        transpiled.Add(instruction);
        continue;
      }
      transpiled.Add(new CodeInstruction(instruction) {
        opcode = OpCodes.Call,
        operand = Callback(nameof(WaterPlayExitEffect))
      });
      replaced++;
    }
    return replaced == 1
             ? transpiled
             : throw new InvalidOperationException(
                 "Native water exit effect call changed: " +
                 replaced);
  }

  /// <summary>
  /// Targets the parameterless instance ExitWaterRegion. The receiver already on the stack becomes
  /// the controller argument of the static WaterExitController.
  /// </summary>
  internal static IEnumerable<CodeInstruction> WaterExitControllerTranspiler(
      IEnumerable<CodeInstruction> instructions) {
    List<CodeInstruction> transpiled = [];
    MethodInfo original =
        typeof(HeroWaterController).GetMethod(nameof(HeroWaterController.
                                                      ExitWaterRegion),
                                              BindingFlags.Instance |
                                              BindingFlags.NonPublic |
                                              BindingFlags.Public, null,
                                              Type.EmptyTypes, null);
    int replaced = 0;
    foreach (CodeInstruction instruction in instructions) {
      if (!instruction.Calls(original)) {
        transpiled.Add(instruction);
        continue;
      }

      transpiled.Add(new CodeInstruction(instruction) {
        opcode = OpCodes.Call,
        operand = Callback(nameof(WaterExitController))
      });
      replaced++;
    }
    return replaced == 1
             ? transpiled
             : throw new InvalidOperationException(
                 "Native water exit controller call changed: " +
                 replaced);
  }

  /// <summary>
  /// Rotates the queue once, drops every request equal to tag under the dictionary's comparer, and
  /// keeps the others in order. Example: pending [A, B, A] with tag A leaves [B], removes A from
  /// entries, and returns true. An empty queue returns false and leaves entries untouched.
  /// </summary>
  internal static bool SettleTagRemoval(
      Dictionary<DamageTag, DamageTagInfo> entries,
      Queue<DamageTag> pending, DamageTag tag) {
    if (pending.Count == 0) {
      return false;
    }

    bool removal = false;
    int count = pending.Count;
    for (int i = 0; i < count; i++) {
      DamageTag requested = pending.Dequeue();
      if (entries.Comparer.Equals(requested, tag)) {
        removal = true;
        continue;
      }
      pending.Enqueue(requested);
    }
    if (removal) {
      entries.Remove(tag);
    }
    return removal;
  }

  /// <summary>
  /// Runs for live tags only, either during a busy tick visit or when the owner thread of a bound
  /// session has requested party play. A queued removal of the same tag is settled here instead of
  /// staying in the queue.
  /// </summary>
  private static void SettleTagRemovalBeforeAdd(TagDamageTaker tracker,
                                                DamageTag tag) {
    if (!tag) {
      return;
    }
    LocalSession? s = NativeSession();
    bool active = TagVisits.TryGetValue(tracker, out TagTickVisit? visit) &&
                  visit.Busy;
    if (!active && (s is not { Bound: true } ||
                    !s.Context.IsOwnerThread ||
                    !SharedWeakness.RequestedParty(s))) {
      return;
    }
    Queue<DamageTag> pending = TagRemovalFields.Pending.Get(tracker);
    if (pending.Count != 0) {
      _ = SettleTagRemoval(TagRemovalFields.Entries.Get(tracker), pending, tag);
    }
  }

  /// <summary>
  /// Tick gets a prefix, finalizer and transpiler that share a TagTickVisit. ClearTagDamage gets a
  /// prefix that can replace it.
  /// </summary>
  private void InstallTagIteration() {
    Patch(typeof(TagDamageTaker).GetMethod(
          "Tick",
          BindingFlags.Instance | BindingFlags.NonPublic |
          BindingFlags.Public), "TagIterationPrefix",
          null, "TagIterationFinalizer", "TagIterationTranspiler");
    Patch(typeof(TagDamageTaker).GetMethod(
          "ClearTagDamage",
          BindingFlags.Instance | BindingFlags.NonPublic |
          BindingFlags.Public), "TagClearPrefix", null,
          null, null);
  }

  /// <summary>
  /// Snapshots the values and then empties both collections, so stop callbacks see cleared state.
  /// Every callback runs even if one throws; the first failure is rethrown afterwards with its
  /// stack trace kept.
  /// </summary>
  internal static void ClearTagBatch(
      Dictionary<DamageTag, DamageTagInfo> entries,
      Queue<DamageTag> pending,
      Action<DamageTagInfo> stop) {
    if (entries.Count == 0) {
      pending.Clear();
      return;
    }

    List<DamageTagInfo> removed = new(entries.Values);
    pending.Clear();
    entries.Clear();
    ExceptionDispatchInfo? failure = null;
    foreach (DamageTagInfo info in removed) {
      try {
        stop(info);
      } catch (Exception e) {
        failure ??= ExceptionDispatchInfo.Capture(e);
      }
    }

    failure?.Throw();
  }

  /// <summary>
  /// Takes over the clear during a busy visit or for party play on the owner thread. Pending tag
  /// additions are cancelled first, and returning false skips the native clear.
  /// </summary>
  private static bool TagClearPrefix(TagDamageTaker __instance) {
    LocalSession? session = NativeSession();
    bool active = TagVisits.TryGetValue(__instance, out TagTickVisit? visit) &&
                  visit.Busy;
    if (!active && (session is not { Bound: true }
         || !session.Context.IsOwnerThread ||
         !SharedWeakness.RequestedParty(session))) {
      return true;
    }
    LocalSession.Active?.Damage?.CancelTagAdditions(__instance);
    ClearTagBatch(TagRemovalFields.Entries.Get(__instance),
                  TagRemovalFields.Pending.Get(__instance),
                  info => info.StopLoopEffect());
    return false;
  }

  /// <summary>
  /// A busy visit means a re-entrant Tick, which is skipped. __state is set only when this call
  /// began the visit, so only that call's finalizer ends it.
  /// </summary>
  private static bool TagIterationPrefix(TagDamageTaker __instance,
                                         out TagTickVisit? __state) {
    __state = null;
    if (TagVisits.TryGetValue(__instance, out TagTickVisit? visit) &&
        visit.Busy) {
      return false;
    }
    LocalSession? session = NativeSession();
    if (session is not { Bound: true } ||
        !session.Context.IsOwnerThread ||
        !SharedWeakness.RequestedParty(session) ||
        __instance.TaggedDamage.Count == 0) {
      return true;
    }
    visit = TagVisits.GetValue(__instance, _ => new TagTickVisit());
    if (!visit.Begin()) {
      return false;
    }
    __state = visit;
    return true;
  }

  /// <summary>
  /// End runs even when Tick throws, and the exception passes through unchanged.
  /// </summary>
  private static Exception? TagIterationFinalizer(Exception? __exception,
                                                  TagTickVisit? __state) {
    __state?.End();
    return __exception;
  }

  /// <summary>
  /// Called in place of GetEnumerator inside Tick. During a busy visit the loop walks whatever
  /// visit.Capture returns.
  /// </summary>
  private static Dictionary<DamageTag, DamageTagInfo>.Enumerator
      TagIterationEnumerator(Dictionary<DamageTag, DamageTagInfo> source,
                             TagDamageTaker tracker) {
    return TagVisits.TryGetValue(tracker, out TagTickVisit? visit) &&
           visit.Busy
             ? visit.Capture(source)
             : source.GetEnumerator();
  }

  /// <summary>
  /// False makes the rewritten loop skip the rest of the body and advance. This happens when
  /// TagTickVisit.Current reports the pair as no longer current against entries and pending.
  /// </summary>
  private static bool TagIterationCurrent(TagDamageTaker tracker,
                                          KeyValuePair<DamageTag, DamageTagInfo>
                                              pair) {
    if (!TagVisits.TryGetValue(tracker, out TagTickVisit? visit) ||
        !visit.Busy) {
      return true;
    }
    return TagTickVisit.Current(TagRemovalFields.Entries.Get(tracker), pair,
                                TagRemovalFields.Pending.Get(tracker));
  }

  /// <summary>
  /// Reads the local slot from stloc and ldloca forms: the short opcodes carry 0 to 3 themselves,
  /// and the other forms carry a LocalVariableInfo or an integer operand. Example: Stloc_2 gives 2,
  /// Ldloca_S with a local of index 1 gives 1, and anything else gives -1.
  /// </summary>
  private static int TagLocalIndex(CodeInstruction row) {
    return row.opcode == OpCodes.Stloc_0 ? 0
             : row.opcode == OpCodes.Stloc_1 ? 1
             : row.opcode == OpCodes.Stloc_2 ? 2
             : row.opcode == OpCodes.Stloc_3 ? 3
             : row.operand is LocalVariableInfo local
                 ? local.LocalIndex
                 : row.operand is
                   byte b
                       ? b
                       : row.operand is sbyte sb ? sb : row.operand is
                                                               short
                                                                  s
                                                                 ? s :
                                                                 row.
                                                                 operand is
                                                                 ushort us
                                                                   ? us :
                                                                   row.
                                                                   operand is
                                                                   int i
                 ? i
                 : -1;
  }

  /// <summary>
  /// Rewrites Tick's dictionary loop. GetEnumerator is routed through TagIterationEnumerator, and a
  /// TagIterationCurrent check is added after the current pair is stored and again after OnHit. A
  /// failed check branches to the enumerator advance.
  /// </summary>
  internal static IEnumerable<CodeInstruction> TagIterationTranspiler(
      IEnumerable<CodeInstruction> instructions, ILGenerator generator) {
    List<CodeInstruction> rows = [.. instructions];
    System.Type dictionaryType =
        typeof(Dictionary<DamageTag, DamageTagInfo>);
    System.Type enumeratorType =
        typeof(Dictionary<DamageTag, DamageTagInfo>.Enumerator);
    int enumeratorIndex =
        rows.Index(dictionaryType.GetMethod(
                     nameof(System.Collections.Generic.Dictionary<DamageTag,
                             DamageTagInfo>.GetEnumerator)
                   ));
    int currentIndex =
        rows.Index(enumeratorType.GetProperty(nameof(System.Collections.Generic.
                                                     Dictionary<DamageTag,
                                                       DamageTagInfo>.
                                                     Enumerator.Current)
                                             )!.GetMethod);
    int moveIndex =
        rows.Index(enumeratorType.GetMethod(
                     nameof(System.Collections.Generic.Dictionary<DamageTag,
                             DamageTagInfo>.Enumerator.MoveNext)
                   ));
    int hitIndex = rows.Index(typeof(DamageTag).GetMethod(
                                nameof(DamageTag.OnHit)));
    // Example: get = 5, current = 9, hit = 14, move = 20 passes, since 5 < 9, 10 < 14 and 14 < 19.
    if (!(enumeratorIndex < currentIndex && currentIndex + 1 < hitIndex &&
          hitIndex < moveIndex - 1)) {
      throw new InvalidOperationException(
        "Changed native tag tick call order: get=" +
        enumeratorIndex + ", current=" + currentIndex + ", hit=" + hitIndex +
        ", move=" + moveIndex + "."
      );
    }
    CodeInstruction copyTag = rows[currentIndex + 1];
    CodeInstruction advance = rows[moveIndex - 1];
    // The inserted checks load local 2 as the pair and branch to the ldloca of local 1, so both
    // slots must match exactly.
    bool copiesCurrent = copyTag.opcode is
                           var op && (op == OpCodes.Stloc_2 ||
                                      op == OpCodes.Stloc_S ||
                                      op == OpCodes.Stloc) &&
                         TagLocalIndex(copyTag) == 2;
    bool advancesEnumerator = advance.opcode is
                                var ao && (ao == OpCodes.Ldloca_S ||
                                           ao == OpCodes.Ldloca) &&
                              TagLocalIndex(advance) == 1;
    // None of the anchors may carry exception-block markers, because the rewrite replaces one of
    // them and inserts code after two others.
    if (!copiesCurrent || !advancesEnumerator || rows[enumeratorIndex].blocks.Count != 0 ||
        copyTag.blocks.Count != 0 || rows[hitIndex].blocks.Count != 0 ||
        advance.blocks.Count != 0) {
      throw new InvalidOperationException(
        "Changed native tag tick loop layout. Store=" + copyTag.opcode + "/local" +
        TagLocalIndex(copyTag) + ", advance=" +
        advance.opcode + "/local" +
        TagLocalIndex(advance) + ", labels=" + advance.labels.Count +
        ", blocks=" + rows[enumeratorIndex].blocks.Count + "/" + copyTag.blocks.Count + "/" + rows[hitIndex].blocks.Count + "/" + advance.blocks.Count + "."
      );
    }
    Label nextDamage = generator.DefineLabel();
    // The label goes on the ldloca just before MoveNext, so a false check resumes with the next
    // entry.
    advance.labels.Add(nextDamage);
    List<CodeInstruction> result =
        new(rows.Count + 9);
    for (int index = 0; index < rows.Count; index++) {
      if (index == enumeratorIndex) {
        // The copy keeps the call's labels and blocks but loads this. The dictionary already on
        // the stack and the tracker then match TagIterationEnumerator's parameters.
        CodeInstruction first = new CodeInstruction(rows[index]) {
          opcode = OpCodes.Ldarg_0,
          operand = null
        };
        result.Add(first);
        result.Add(new(OpCodes.Call,
                       Callback(nameof(TagIterationEnumerator))));
        continue;
      }

      result.Add(rows[index]);
      // After the store, a stale pair skips OnHit. After OnHit, a pair removed during the hit
      // skips the rest of the body.
      if (index == currentIndex + 1 || index == hitIndex) {
        result.AddRange([
          new CodeInstruction(OpCodes.Ldarg_0),
          new CodeInstruction(OpCodes.Ldloc_2),
          new CodeInstruction(OpCodes.Call,
                              Callback(nameof(TagIterationCurrent))),
          new CodeInstruction(OpCodes.Brfalse, nextDamage)
        ]);
      }
    }
    return result;
  }

  /// <summary>
  /// With test tools active, the health capacity is replaced by TestTools.Capacity with the health
  /// flag; otherwise __result stays as it is.
  /// </summary>
  private static void TestHealthCapacity(PlayerData __instance,
                                         ref int __result)
    => __result = LocalSession.Active?.TestTools?.Capacity(__instance, __result, true) ?? __result;
  /// <summary>
  /// Same as the health case, with the flag set to false for silk capacity.
  /// </summary>
  private static void TestSilkCapacity(PlayerData __instance,
                                       ref int __result)
    => __result = LocalSession.Active?.TestTools?.Capacity(__instance, __result, false) ?? __result;
}
