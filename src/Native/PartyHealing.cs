/*
 * Moves healing beyond a donor's max health to other party members. Overflow computes the surplus,
 * then repeatedly asks SelectCore for the nearest valid target and heals or revives it until the
 * surplus is spent or a check fails. The transferring flag is held for the whole selection or
 * transfer, so Donor returns false for any call made meanwhile, while DonorEligible still
 * validates the donor inside the loops. Distance and plain healing go through a HealingBackend;
 * the default one uses hero positions and AddHealth.
 */
using System;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace Cyrorix.Silksong.Native;

/// <summary>
/// Passes healing that would overflow a healthy donor to the closest wounded or downed party member.
/// Downed players take priority over wounded ones.
/// </summary>
internal sealed class PartyHealing
{
    private readonly LocalSession s;
    private readonly HealingBackend backend;
    private bool transferring;
    internal PartyHealing(LocalSession s) : this(s, new NativeBackend()) { }
    internal PartyHealing(LocalSession s, HealingBackend backend) { this.s = s; this.backend = backend; }

    private sealed class NativeBackend : HealingBackend
    {
        /// <summary>
        /// Squared distance is enough because the value is only compared between candidates.
        /// </summary>
        internal override float Distance(PlayerSlot donor, PlayerSlot target) =>
            (donor.Hero.transform.position - target.Hero.transform.position).sqrMagnitude;
        internal override void Heal(PlayerSlot target, int masks) => target.Hero.AddHealth(masks);
    }
    internal bool Donor(PlayerSlot p) => !transferring && DonorEligible(p);

    private bool DonorEligible(PlayerSlot p)
    {
        // Ignores transferring on purpose, so SelectCore and Overflow can keep revalidating the
        // donor while the flag is set.
        return s.AcceptsNewWork &&
            (LocalSession.Active == null || LocalSession.Active == s) &&
            s.IsCurrent(p) && p.Requested && p.Ready && !p.Down &&
            !p.Suspended && !p.WaitingForExit && s.Transports?.Has(p) != true && p.Connected &&
            p.Error.Length == 0 && p.Data.health > 0 && s.Death?.Active != true;
    }
    private bool Target(PlayerSlot donor, PlayerSlot p)
    {
        // A standing target qualifies only when manual recovery is off and its health is above
        // zero and below max. A downed target qualifies only when Recovery reports it fatal and it
        // has donation room above zero.
        return p != donor && s.IsCurrent(p) && p.Requested && p.Ready && p.Connected && !p.Suspended &&
            !p.WaitingForExit && p.Error.Length == 0 && s.Transports?.Has(p) != true &&
            (!p.Down ? !s.Recovery.Manual && p.Data.health > 0 && p.Data.health < p.Data.CurrentMaxHealth : s.Recovery.Fatal(p) && s.Recovery.DonationRoom(p) > 0);
    }

    /// <summary>
    /// Binds validity to the session that was active when the work began and to the donor identity
    /// captured then, so a session switch or body change mid-loop ends the work.
    /// </summary>
    private bool Current(PlayerSlot donor, ActorPreparation identity, LocalSession active) =>
        LocalSession.Active == active && identity.Current && DonorEligible(donor);

    internal PlayerSlot Select(PlayerSlot donor)
    {
        if (!Donor(donor)) return null;
        transferring = true;
        try { return SelectCore(donor, new ActorPreparation(s, donor), LocalSession.Active); }
        finally { transferring = false; }
    }

    // The donor is revalidated around every distance query; on equal distance the earlier slot is kept.
    private PlayerSlot SelectCore(PlayerSlot donor, ActorPreparation identity, LocalSession active)
    {
        // wounded records whether the current best is downed, and a downed candidate replaces a
        // standing best at any distance. Example: a standing best at 4 is replaced by a downed
        // player at 100, which is replaced by a downed player at 50; a later standing player at 1
        // is ignored.
        PlayerSlot best = null; ActorPreparation bestIdentity = default; bool wounded = false; float distance = float.PositiveInfinity;
        foreach (var p in s.Slots)
        {
            if (!Current(donor, identity, active)) return null;
            if (!Target(donor, p)) continue;
            var candidate = new ActorPreparation(s, p);
            // The donor and the candidate are both checked again after the distance query, and a
            // NaN or infinite distance skips the candidate.
            float d = backend.Distance(donor, p);
            if (!Current(donor, identity, active)) return null;
            if (!candidate.Current || !Target(donor, p) || float.IsNaN(d) || float.IsInfinity(d)) continue;
            // A best that has gone stale is dropped, so the next valid candidate takes its place.
            if (best != null && (!bestIdentity.Current || !Target(donor, best))) best = null;
            if (best == null || (p.Down && !wounded) ||
                p.Down == wounded && d < distance)
            {
                best = p; bestIdentity = candidate; wounded = p.Down; distance = d;
            }
        }
        return best != null && bestIdentity.Current && Target(donor, best) && Current(donor, identity, active) ? best : null;
    }

    internal int Overflow(PlayerSlot donor, int before, int amount)
    {
        if (amount <= 0 || before <= 0 || !Donor(donor)) return 0;
        // The surplus is amount minus the room left to max health, computed in long so it cannot
        // overflow. Example: max 5, before 3 and amount 4 give 4 - 2 = 2 masks to pass on.
        int left = (int)Math.Max(0L, (long)amount - Math.Max(0, donor.Data.CurrentMaxHealth - before));
        if (left == 0) return 0;
        var identity = new ActorPreparation(s, donor); var active = LocalSession.Active;
        int used = 0;
        transferring = true;
        try
        {
            while (left > 0 && Current(donor, identity, active))
            {
                var t = SelectCore(donor, identity, active);
                if (t == null) break;
                var target = new ActorPreparation(s, t);
                // The heal runs inside the target's context, and the loop stops if the current
                // context is not the target.
                using var tc = s.Context.Enter(t);
                if (!Current(donor, identity, active) || !target.Current || !Target(donor, t) || s.Context.Current != t) break;
                // A downed target takes at most its donation room and a standing one at most its
                // missing health. Example: with 2 left and a target at 4 of 5, it gives 1, leaving
                // 1 for the next pass.
                int give = Math.Min(left, t.Down ? s.Recovery.DonationRoom(t) :
                    Math.Max(0, t.Data.CurrentMaxHealth - Math.Max(0, t.Data.health)));
                if (give == 0) break;
                // A failed revive ends the loop instead of picking the same target again.
                if (t.Down) { if (!s.Recovery.Revive(t, give)) break; }
                else backend.Heal(t, give);
                left -= give; used += give;
            }
        }
        finally { transferring = false; }
        // Returns the masks actually given, which can be less than the surplus when targets run
        // out or a check fails.
        return used;
    }
}
