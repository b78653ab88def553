/*
 * Decides whether a nail hit touching another should be cancelled when the two belong to different
 * party members. A NailClashBackend turns each contact object into an AlliedSlash holding the
 * player, attack, damager and direction, and rechecks that slash against live objects. Block
 * returns true to cancel and false to leave the contact alone. Slashes in the same cardinal
 * direction are cancelled and logged, and slashes in different ones are left alone.
 */
using System;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

/// <summary>
/// Values taken when the contact was read; Active reflects that moment, while
/// NailClashBackend.Current rechecks the live objects.
/// </summary>
internal readonly struct AlliedSlash
{
    internal readonly PlayerSlot Player;
    internal readonly ActorPreparation Identity;
    internal readonly object Attack;
    internal readonly object Damager;
    internal readonly float Direction;
    internal readonly bool Active;

    internal AlliedSlash(LocalSession s, PlayerSlot p, object attack, object damager, float direction, bool active)
        : this(p, new(s, p), attack, damager, direction, active)
    {
    }

    internal AlliedSlash(PlayerSlot p, ActorPreparation identity, object attack, object damager, float direction, bool active)
    {
        Player = p;
        Identity = identity;
        Attack = attack;
        Damager = damager;
        Direction = direction;
        Active = active;
    }
}

internal abstract class NailClashBackend
{
    internal abstract bool Read(object contact, out AlliedSlash slash);
    internal abstract bool Current(AlliedSlash slash);
}

internal sealed class PartyNailClashes
{
    private readonly LocalSession s;
    private readonly NailClashBackend backend;
    private int reports;

    internal PartyNailClashes(LocalSession s, NailClashBackend? backend = null)
    {
        this.s = s;
        this.backend = backend ?? new NativeBackend(s);
    }

    internal bool Block(object source, object target)
    {
        // Contacts that are not allied slashes, or two hits from the same player, are not handled
        // here.
        if (!backend.Read(source, out AlliedSlash a) || !backend.Read(target, out AlliedSlash b) || a.Player == b.Player) return false;
        // If either slash is not ready or fails the live check, the contact is cancelled as well.
        if (!Ready(a) || !Ready(b) || !backend.Current(a) || !backend.Current(b) || !Ready(a) || !Ready(b)) return true;
        // A non-finite angle cannot be compared, so the contact is cancelled.
        if (!Cyrorix.Silksong.Core.PartyMath.Finite(a.Direction) || !Cyrorix.Silksong.Core.PartyMath.Finite(b.Direction)) return true;
        if (DirectionUtils.GetCardinalDirection(a.Direction) != DirectionUtils.GetCardinalDirection(b.Direction)) return false;
        // The counter moves only while diagnostics are on, capping this instance at 32 logged
        // clashes.
        if (s.FlowDiagnosticsEnabled && reports++ < 32)
            s.ReportFlow("clash", "same-direction cancelled vs P" + (b.Player.Index + 1) + " angles=" + a.Direction + "," + b.Direction +
                " generation=" + a.Player.Handle.Generation + "," + b.Player.Handle.Generation, a.Player.Index + 1);
        return true;
    }

    private bool Ready(AlliedSlash a)
    {
        // True only while the slash's identity is current, its damager was active when read, and
        // its player is requested, ready, connected, not suspended, not down, not waiting to exit,
        // and above zero health.
        return a.Identity.Current && a.Active && a.Player.Requested && a.Player.Ready && a.Player.Connected && !a.Player.Suspended && !a.Player.Down && !a.Player.WaitingForExit && a.Player.Data.health > 0;
    }

    private sealed class NativeBackend : NailClashBackend
    {
        private readonly LocalSession s;
        internal NativeBackend(LocalSession s) => this.s = s;

        internal override bool Read(object contact, out AlliedSlash slash)
        {
            slash = default;
            // Accepts a GameObject or a live Component; anything else, or a destroyed object, is
            // not a slash.
            GameObject? owner = contact as GameObject ?? (contact is Component part && part ? part.gameObject : null);
            if (!owner) return false;
            NailAttackBase? nail = owner.GetComponentInParent<NailAttackBase>();
            if (!nail) return false;
            PlayerSlot? player = s.Resolve(nail);
            // The hit object and its nail attack must resolve to the same player.
            if (player is null || s.Resolve(owner) != player) return false;
            ActorPreparation identity = new(s, player);
            DamageEnemies damager = owner.GetComponent<DamageEnemies>();
            // Falls back to the nail's own damager when the hit object has none.
            if (!damager) damager = nail.EnemyDamager;
            // Circle-direction damagers have no single direction to compare and are skipped.
            if (!damager || damager.CircleDirection) return false;
            float direction = damager.GetDirection();
            slash = new(player, identity, nail, damager, direction, nail.IsDamagerActive && damager.isActiveAndEnabled);
            return true;
        }

        internal override bool Current(AlliedSlash slash)
        {
            // Rechecks the live nail and damager, and that both still resolve to the player
            // recorded in the slash.
            return slash.Attack is NailAttackBase nail && nail && nail.IsDamagerActive &&
                slash.Damager is DamageEnemies hit && hit && hit.isActiveAndEnabled &&
                s.Resolve(nail) == slash.Player && s.Resolve(hit) == slash.Player;
        }
    }
}
