/*
 * Wraps the game's input blockers, movement, state checks and animation calls in assignable
 * delegates so each can be swapped out, with defaults that reach the hero's private fields through
 * FieldAccess. Readiness checks grow stricter in turn: SourceFree, then its near inverse
 * Obstructed, then Compatible, which also checks bench, inventory, animation control and session
 * state. Stop, Version and Resume expose the hero's animation control so it can be halted and
 * restarted with a given version.
 */
using System;
using System.Collections.Generic;
using GlobalEnums;
using HutongGames.PlayMaker;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

internal sealed class WeaknessBackend {
    private static readonly FieldAccess.InstanceField<HeroController, HashSet<object>> Blockers =
        FieldAccess.Instance<HeroController, HashSet<object>>("inputBlockers");
    private static readonly FieldAccess.InstanceField<HeroController, HeroAnimationController> Animation =
        FieldAccess.Instance<HeroController, HeroAnimationController>("animCtrl");

    /// <summary>
    /// True when any blocker other than the caller's own token is present. Null entries and
    /// destroyed Unity objects are skipped, since a destroyed object converts to false.
    /// </summary>
    private static bool ForeignBlocker(PlayerSlot player, object token) {
        foreach (var blocker in Blockers.Get(player.Hero))
            if (blocker != token && blocker != null &&
                (blocker is not UnityEngine.Object unity || unity))
                return true;
        return false;
    }

    /// <summary>
    /// These resolvers return null when no session is active.
    /// </summary>
    internal Func<HeroController, PlayerSlot> Resolve =
        hero => LocalSession.Active?.Resolve(hero);
    internal Func<tk2dSpriteAnimator, PlayerSlot> SpriteOwner =
        animator => LocalSession.Active?.Resolve(animator);
    internal Func<object, PlayerSlot> TargetOwner = owner => LocalSession.Active?.Resolve(owner);
    internal Func<PlayerSlot, GameObject> Body = player => player.Hero.gameObject;
    /// <summary>
    /// A player counts only when requested, ready, not down, with empty error text, positive health
    /// and a living hero.
    /// </summary>
    internal Func<PlayerSlot, bool> Available = player =>
        player.Requested && player.Ready && !player.Down && player.Error.Length == 0 &&
        player.Data.health > 0 && player.Hero && !player.Hero.cState.dead;
    internal Func<Fsm, bool> SourceAlive = graph => graph.Owner && graph.Owner.isActiveAndEnabled;
    internal Func<int> Frame = () => Time.frameCount;
    internal Func<PlayerSlot, bool> Grounded = player => player.Hero.cState.onGround;
    internal Func<WeakWalkGraph, LocalSession, PlayerSlot, Func<bool>, IWeakWalker> Walk =
        (graph, session, player, current) => graph.Create(session, player, current);
    internal Action<PlayerSlot> Halt = player => {
        // Zeroes only the horizontal speed and keeps vertical motion such as a fall.
        var velocity = player.Hero.Body.linearVelocity; velocity.x = 0f;
        player.Hero.Body.linearVelocity = velocity;
    };
    /// <summary>
    /// Unlike Obstructed, this ignores controlReqlinquished, so with that set both this check and
    /// Obstructed can be true at once.
    /// </summary>
    internal Func<PlayerSlot, object, bool> SourceFree = (player, token) =>
        !player.Hero.IsStunned && !player.Hero.cState.recoiling &&
        !player.Hero.cState.isInCutsceneMovement && !player.Hero.cState.transitioning &&
        !player.Hero.cState.hazardDeath && !player.Hero.cState.hazardRespawning &&
        !player.Hero.IsBlocked(HeroLockStates.NoInput) &&
        !ForeignBlocker(player, token);
    internal Func<PlayerSlot, object, bool> Obstructed = (player, token) =>
        player.Hero.IsStunned || player.Hero.cState.recoiling ||
        player.Hero.controlReqlinquished || player.Hero.cState.isInCutsceneMovement ||
        player.Hero.cState.transitioning || player.Hero.cState.hazardDeath ||
        player.Hero.cState.hazardRespawning || player.Hero.IsBlocked(HeroLockStates.NoInput) ||
        ForeignBlocker(player, token);
    /// <summary>
    /// The strictest check. With no active session, the recovery, ghost and transport checks are
    /// skipped.
    /// </summary>
    internal Func<PlayerSlot, object, bool> Compatible = (player, token) =>
        !player.Suspended && !player.Hero.IsStunned && !player.Hero.cState.recoiling &&
        player.Hero.acceptingInput && !player.Hero.controlReqlinquished &&
        !player.Hero.cState.isInCutsceneMovement && !player.Hero.cState.transitioning &&
        !player.Hero.cState.hazardDeath && !player.Hero.cState.hazardRespawning &&
        !player.Hero.IsBlocked(HeroLockStates.NoInput) && !player.Data.atBench &&
        !player.Data.isInventoryOpen && Animation.Get(player.Hero).controlEnabled &&
        (LocalSession.Active is not { } session || (!session.Recovery.Active(player) &&
         !session.Rescue.IsGhost(player) && !session.Transports.Has(player))) &&
        !ForeignBlocker(player, token);
    internal Action<PlayerSlot, object> Add = (player, token) => player.Hero.AddInputBlocker(token);
    internal Action<PlayerSlot, object> Remove = (player, token) => player.Hero.RemoveInputBlocker(token);
    internal Func<PlayerSlot, tk2dSpriteAnimator> Sprite =
        player => player.Hero.GetComponent<tk2dSpriteAnimator>();
    /// <summary>
    /// Unity's bool conversion makes a destroyed animator count as not alive.
    /// </summary>
    internal Func<tk2dSpriteAnimator, bool> SpriteAlive = animator => animator;
    internal Func<PlayerSlot, string, tk2dSpriteAnimationClip> Clip =
        (player, name) => Animation.Get(player.Hero).GetClip(name);
    internal Action<PlayerSlot> Stop = player => player.Hero.StopAnimationControl();
    internal Func<PlayerSlot, int> Version = player => player.Hero.AnimationControlVersion;
    /// <summary>
    /// The session's current player uses the global HeroController.ControlVersion, and any other
    /// player uses its own counter.
    /// </summary>
    internal Func<PlayerSlot, int> Control = player =>
        (object)LocalSession.Active?.Context.Current == player
            ? HeroController.ControlVersion : player.ControlVersion;
    internal Action<PlayerSlot, int> Resume = (player, version) =>
        player.Hero.StartAnimationControl(version);
    internal Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip> Play =
        (animator, clip) => animator.Play(clip);
}
