/*
 * Ties heart and silk upgrade PlayMaker graphs to the player who caused them, and clears the input
 * blockers those graphs leave on that player's hero. Observe binds a newly starting matching graph
 * once. The owner comes from the spawning graph, interaction routing or the current context, and
 * otherwise the primary. Owner resolves the binding only while its room and identity stay current.
 * CaptureBlocker returns a deferred callback that records a blocker token newly added by a bound
 * graph, and Tick removes that token once its source has stopped. WeakActorTargets separately
 * repoints movement and control actions at one player's body until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Cyrorix.Silksong.Native;
using UnityEngine;
namespace Cyrorix.Silksong.Native;

/// Binds the native Heart and Silk reward controller to its triggerer.
internal static class UpgradeCinematics
{
    internal static bool IsUpgrade(string graph, string objectName)
    {
        // Strips one "(Clone)" suffix so instances match, turning "Silk Spool UI(Clone)" into
        // "Silk Spool UI".
        if (objectName?.EndsWith("(Clone)", StringComparison.Ordinal) == true) objectName = objectName[..^"(Clone)".Length];
        return graph switch
        {
            "Heart Container Control" => objectName is "Heart Piece Instant" or "Silk Spool Instant",
            "Heart Container UI" => objectName is "Heart Container UI",
            "Silk Spool UI" => objectName is "Silk Spool UI",
            _ => false
        };
    }

    /// <summary>
    /// Records the bound player, an actor preparation for checking that identity later, and the
    /// room handle at binding time.
    /// </summary>
    sealed class Playback(LocalSession session, PlayerSlot player)
    {
        internal readonly ActorPreparation Identity = new(session, player);
        internal readonly PlayerSlot Player = player;
        internal readonly int Room = session.RoomHandle;
    }

    /// <summary>
    /// Keyed weakly by graph, so a binding disappears with its Fsm.
    /// </summary>
    static readonly ConditionalWeakTable<Fsm, Playback> Owners = new();
    static readonly ConditionalWeakTable<LocalSession, List<Blocker>> Blockers = new();
    /// <summary>
    /// Reads HeroController's non-public inputBlockers set, which is the set whose token membership
    /// is tracked below.
    /// </summary>
    static readonly FieldAccess.InstanceField<HeroController, HashSet<object>> InputBlockers = FieldAccess.Instance<HeroController, HashSet<object>>("inputBlockers");

    sealed class Blocker(Fsm source, Playback playback, object token, HashSet<object> set)
    {
        internal readonly Fsm Source = source;
        internal readonly Playback Playback = playback;
        internal readonly object Token = token;
        internal readonly HashSet<object> Set = set;
    }

    /// Routing events are observations, not actor instructions. FSMs already
    /// active when a session begins remain outside the session because they
    /// are authored before routing exists.
    internal static void Observe(LocalSession session, Fsm machine, string phase)
    {
        // Binds only a bound session with at least two players, on a start, enter or enable phase
        // of one of the three upgrade graphs, when the graph is not yet owned here or by
        // ActorFsmOwnership.
        if (!session.Bound || phase is not ("Start" or "OnEnter" or "OnEnable") || machine.Name is not "Heart Container Control" and not "Heart Container UI" and not "Silk Spool UI" || Owners.TryGetValue(machine, out _) || !IsUpgrade(machine.Name, machine.GameObjectName) || session.Registry.Count < 2 || ActorFsmOwnership.TryOwner(session, machine, out _)) return;
        var action = FsmOrigins.ExecutingAction;
        // Precedence: the owner of the graph whose CreateObject action spawned this one, then
        // interaction routing, then the primary during target selection, otherwise the current
        // context player or the primary.
        var player = action is CreateObject or CreateObjectV2 ? Owner(session, action.Fsm) : null; player ??= session.InteractionRouting?.For(machine); player ??= session.Context.IsTargetSelection ? session.Primary : session.Context.Current ?? session.Primary;
        if (!session.IsCurrent(player)) return;
        Owners.Add(machine, new(session, player));
        ActorFsmOwnership.BindScene(session, player, machine);
        session.TryReportFlow("upgrade", $"bound {machine.Name} to the reward actor", player.Index + 1);
    }

    /// <summary>
    /// Returns null when the graph is unbound, the room has changed, or the bound player's identity
    /// or slot is no longer current.
    /// </summary>
    internal static PlayerSlot Owner(LocalSession session, Fsm? source)
    {
        if (source is null || !Owners.TryGetValue(source, out var playback) || playback.Room != session.RoomHandle || !playback.Identity.Current || !session.IsCurrent(playback.Player)) return null;
        return playback.Player;
    }

    internal static Action CaptureBlocker(LocalSession s, Fsm source, HeroController receiver, object token)
    {
        var owner = Owner(s, source);
        if (owner is null || owner.Hero != receiver || !Owners.TryGetValue(source, out var run)) return null;
        var set = InputBlockers.Get(receiver);
        // A token that is already present is not tracked, so Tick never removes a lock that
        // existed before this graph acted.
        if (set.Contains(token)) return null;
        // Meant to run after the native add. It records only if the hero still has the same set
        // instance and that set now holds the token.
        return () => { if (run.Identity.Current && set == InputBlockers.Get(receiver) && set.Contains(token)) Blockers.GetOrCreateValue(s).Add(new(source, run, token, set)); };
    }

    /// The native acknowledgement can end the controller without a
    /// FINISHED callback or add `Action Waiting` back to either set. Release
    /// only the bearer recorded above after that source has stopped.
    internal static void Tick(LocalSession session, bool worldChanged = false)
    {
        if (!Blockers.TryGetValue(session, out var blockers)) return;
        // Walks backward so RemoveAt does not skip entries.
        for (int i = blockers.Count - 1; i >= 0; i--)
        {
            var block = blockers[i]; var owner = block.Playback.Player;
            // The set is native identity. This remains valid though the old
            // graph, FSM and scene objects have all been destroyed.
            if (!block.Playback.Identity.Current || !ReferenceEquals(block.Set, InputBlockers.Get(owner.Hero)) || !block.Set.Contains(block.Token)) blockers.RemoveAt(i);
            else if (worldChanged || block.Playback.Room != session.RoomHandle || block.Source.Finished || !block.Source.Owner || !block.Source.Owner.isActiveAndEnabled) { blockers.RemoveAt(i); block.Set.Remove(block.Token); session.TryReportFlow("upgrade", $"cleared the ended {block.Source.Name} input blocker", owner.Index + 1); }
        }
    }
}

/// Extra transform targets follow only the selected participant. Revisiting an
/// authored state replaces the prior pin instead of accumulating changes.
/// A player-owned movement or control actor resolves through the reverse
/// identity index exactly as authored `FindPlayer` resolves through shared
/// scene disambiguation. `Hero` remains a direct shared actor: if it names a
/// companion, the companion authored that actor's transform movement.
sealed class WeakActorTargets(WeaknessBackend engine, PlayerSlot owner, bool pinStoryHero = false) : IDisposable
{
    /// <summary>
    /// Per action type, the public instance fields typed FsmOwnerDefault, found once by reflection.
    /// </summary>
    static readonly Dictionary<Type, FieldInfo[]> fields = [];
    /// <summary>
    /// Each replaced field with its original value, for Dispose to put back.
    /// </summary>
    readonly List<(FsmStateAction? Action, FieldInfo Field, FsmOwnerDefault Original)> changes = [];
    /// <summary>
    /// One shared target for the owner's body, created on first use. Comparing by reference detects
    /// fields already pinned when a state is entered again.
    /// </summary>
    FsmOwnerDefault pinned;
    /// <summary>
    /// Raw value of the target's GameObject variable, read through its named variable when
    /// CastVariable gives one.
    /// </summary>
    internal static object Stored(FsmOwnerDefault target) { if (target.GameObject is { } value) return ((NamedVariable?)value.CastVariable ?? value).RawValue; return null; }

    internal void Bind(FsmState state)
    {
        foreach (FsmStateAction action in state.Actions ?? Array.Empty<FsmStateAction>())
        {
            if (!action.Enabled) continue;
            bool controlled = WeakWalkGraph.ControlAction(action);
            if (!controlled && !WeakWalkGraph.MovementAction(action)) continue;
            var type = action.GetType(); if (!fields.TryGetValue(type, out var all)) fields[type] = all = Array.FindAll(type.GetFields(BindingFlags.Public | BindingFlags.Instance), static field => field.FieldType == typeof(FsmOwnerDefault));
            foreach (var field in all)
            {
                if (field.GetValue(action) is not FsmOwnerDefault original || ReferenceEquals(original, pinned) || original.OwnerOption != OwnerDefaultOption.SpecifyGameObject) continue;
                var value = Stored(original);
                // Shared actors always resolve directly. `Hero` remains shared:
                // if its variable names a companion, the companion authored
                // that actor's transform movement and controller control.
                bool store = pinStoryHero && original.GameObject is { UseVariable: true, Name: "Hero" };
                var actor = store ? owner : engine.TargetOwner(value);
                // Skips the field unless an actor resolves and its body equals the stored value, a
                // control action's actor is the owner, and the owner has a body.
                if (actor is null || (!store && value != engine.Body(actor)) || controlled && !ReferenceEquals(actor, owner) || engine.Body(owner) is not { } body) continue;
                pinned ??= new() { OwnerOption = OwnerDefaultOption.SpecifyGameObject, GameObject = new() { Value = body } };
                changes.Add((action, field, original));
                field.SetValue(action, pinned);
            }
        }
    }

    /// <summary>
    /// Restores in reverse order, and only fields still holding the pin, so targets that were
    /// replaced since are kept.
    /// </summary>
    public void Dispose() { for (int i = changes.Count - 1; i >= 0; i--) { var change = changes[i]; if (ReferenceEquals(change.Field.GetValue(change.Action), pinned)) change.Field.SetValue(change.Action, change.Original); } changes.Clear(); }
}
