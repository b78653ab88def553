/*
 * Tracks, for each party slot, which infestation regions the hero touches and which cure waters it
 * stands in, and drives the game's own maggot calls for that hero. Contact and CureContact record
 * enters and exits as they are reported. Tick then feeds the charm shield, starts the drain, takes
 * one silk per half second, or times a cure for heroes outside every region. Release undoes only
 * what StartDrain set up, and exits, failures, stale identities and Retire all reach it. Calls
 * that change the hero run inside the session's context lease for that player.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Cyrorix.Silksong.Native;

internal sealed class PartyMaggots
{
    /// <summary>
    /// Per-slot infestation state. Identity ties the entry to the actor it was made for, so an
    /// entry that outlives that actor is replaced or released rather than reused.
    /// </summary>
    private sealed class Exposure
    {
        internal readonly ActorPreparation Identity;
        internal bool Draining;
        /// <summary>
        /// Set only when this entry turned silk regen blocking on, so Release lifts a block it
        /// placed and never one set by something else.
        /// </summary>
        internal bool OwnedSilkBlock;
        internal readonly HashSet<MaggotRegion> Regions = new(Cyrorix.Silksong.Core.ReferenceComparer<MaggotRegion>.Instance);
        /// <summary>
        /// Starts at the full interval, so the first silk is taken half a second after draining
        /// begins.
        /// </summary>
        internal float UntilDrain = DrainInterval;

        internal Exposure(LocalSession session, PlayerSlot player)
        {
            Identity = new(session, player);
        }
    }

    private sealed class Cures
    {
        internal readonly ActorPreparation Identity;
        /// <summary>
        /// Seconds spent continuously in cure water while infested; two seconds cleanses the hero.
        /// </summary>
        internal float Elapsed;
        internal readonly HashSet<UnMaggotRegion> Waters = new(Cyrorix.Silksong.Core.ReferenceComparer<UnMaggotRegion>.Instance);

        internal Cures(LocalSession session, PlayerSlot player)
        {
            Identity = new(session, player);
        }
    }

    private const float DrainInterval = 0.5f;
    /// <summary>
    /// Accessors for non-public fields and the IsActive getter on the game's region types, used by
    /// the surface and cure-area checks below.
    /// </summary>
    private static readonly FieldAccess.InstanceField<MaggotRegion, SurfaceWaterRegion> Surface = FieldAccess.Instance<MaggotRegion, SurfaceWaterRegion>("surfaceWater");
    private static readonly FieldAccess.InstanceField<UnMaggotRegion, SurfaceWaterRegion> CureSurface = FieldAccess.Instance<UnMaggotRegion, SurfaceWaterRegion>("surfaceWater");
    private static readonly FieldAccess.InstanceField<UnMaggotRegion, MaggotRegion> CureLink = FieldAccess.Instance<UnMaggotRegion, MaggotRegion>("maggotRegion");
    private static readonly Func<MaggotRegion, bool> IsInfestedRegion = FieldAccess.OpenMethod<Func<MaggotRegion, bool>>(typeof(MaggotRegion), "get_IsActive");
    private static readonly FieldAccess.InstanceField<UnMaggotRegion, AlertRange> CureAlert = FieldAccess.Instance<UnMaggotRegion, AlertRange>("alertRange");
    private static readonly FieldAccess.InstanceField<HeroController, bool> SilkBlocked = FieldAccess.Instance<HeroController, bool>("isSilkRegenBlocked");
    private readonly LocalSession session;
    /// <summary>
    /// Indexed by PlayerSlot.Index; null means the slot has no live region contact.
    /// </summary>
    private readonly Exposure?[] exposures = new Exposure[8];
    private readonly Cures?[] cures = new Cures[8];
    /// <summary>
    /// Cure regions without surface water, with their alert colliders; InsideCureArea rebuilds this
    /// at most every two seconds of unscaled time.
    /// </summary>
    private readonly List<(UnMaggotRegion Region, Collider2D[] Shapes)> cureAreas = [];
    private float nextCureScan;

    internal PartyMaggots(LocalSession session) => this.session = session;

    internal bool Inside(PlayerSlot p)
    {
        Exposure? entry = exposures[p.Index];
        // False for a stale entry even if its region set is not empty.
        return entry is not null && entry.Identity.Current && entry.Regions.Count != 0;
    }

    /// <summary>
    /// Exits are handled even for dead, suspended or ghost players, so region sets do not keep
    /// stale members. An enter acts only on the first region: a duplicate enter or a second
    /// overlapping region returns early, so the charm bonus and drain start happen once per
    /// continuous exposure.
    /// </summary>
    internal void Contact(MaggotRegion region, PlayerSlot p, bool exit)
    {
        if (exit)
        {
            RemoveRegion(p, region);
            return;
        }
        if (!p.Alive || p.Suspended || session.Rescue.IsGhost(p)) return;
        Exposure? entry = exposures[p.Index];
        // An entry left from a previous actor is replaced and its regions dropped, not merged.
        if (entry is null || !entry.Identity.Current) exposures[p.Index] = entry = new(session, p);
        if (!entry.Regions.Add(region) || entry.Regions.Count != 1) return;
        try
        {
            using (session.Context.Enter(p, false))
            {
                // With the shield up, entering adds the configured enter time to the charm timer
                // instead of infesting.
                if (HasShield(p)) p.Hero.AddToMaggotCharmTimer(GlobalSettings.Gameplay.MaggotCharmEnterWaterAddTime);
                // Identity is rechecked between game calls, so later steps are skipped once it
                // stops being current.
                if (entry.Identity.Current && !HasShield(p)) StartDrain(p, entry);
                if (entry.Identity.Current) EventRegister.SendEvent("MAGGOT CHECK", null);
            }
        }
        catch (Exception error)
        {
            ReportFailure(p, error);
        }
    }

    /// <summary>
    /// The shield holds while the hero is not yet infested, has taken fewer than three charm hits
    /// and has the charm equipped; the Unity bool test also rejects a destroyed charm object.
    /// </summary>
    private static bool HasShield(PlayerSlot p)
    {
        return !p.Hero.cState.isMaggoted && p.Data.MaggotCharmHits < 3 && GlobalSettings.Gameplay.MaggotCharm is { } charm && charm && charm.IsEquipped;
    }

    private void StartDrain(PlayerSlot p, Exposure entry)
    {
        entry.Draining = true;
        if (!SilkBlocked.Get(p.Hero))
        {
            entry.OwnedSilkBlock = true;
            p.Hero.SetSilkRegenBlocked(true);
        }
        // Release does not clear isMaggoted; only TickCure does, so the infestation stays after
        // leaving the water.
        if (entry.Identity.Current && !p.Hero.cState.isMaggoted) p.Hero.SetIsMaggoted(true);
        // Spool usage and the vignette are added only for slot 0, and Release removes them under
        // the same slot and Draining condition, so AddUsing and RemoveUsing stay paired.
        if (entry.Identity.Current && p.Index == 0)
        {
            GameCameras cameras = GameCameras.SilentInstance;
            if (cameras && cameras.silkSpool) cameras.silkSpool.AddUsing(SilkSpool.SilkUsingFlags.MaggotCharm, 1);
            StatusVignette.AddStatus(StatusVignette.StatusTypes.Maggots);
        }
        session.ReportFlow("maggots", "infestation started", p.Index + 1);
    }

    internal void Tick(float delta)
    {
        // A non-finite, zero or negative delta is ignored so no timer moves backwards or becomes
        // NaN.
        if (!session.GameplayAllowed || !Cyrorix.Silksong.Core.PartyMath.Finite(delta) || delta <= 0) return;
        foreach (PlayerSlot p in session.Slots)
        {
            Exposure? entry = exposures[p.Index];
            // A slot that is dead or no longer current loses both its exposure and its cure state.
            if (!session.IsCurrent(p) || !p.Alive)
            {
                Retire(p);
                continue;
            }
            if (!p.Connected || p.Suspended || p.WaitingForExit || session.Rescue.IsGhost(p)) continue;
            // A cure only progresses with no exposure entry, so a hero still touching infestation
            // cannot be cleansed.
            if (entry is null)
            {
                TickCure(p, delta);
                continue;
            }
            if (!entry.Identity.Current)
            {
                Release(p);
                continue;
            }
            Cures? clean = cures[p.Index];
            // Any tick spent in infestation restarts the cure timer.
            if (clean is not null) clean.Elapsed = 0;
            try
            {
                using (session.Context.Enter(p, false))
                {
                    if (!entry.Draining)
                    {
                        // While shielded, time in the water feeds the charm timer. Once HasShield
                        // fails, for example after the third charm hit, the next step starts the
                        // drain.
                        if (HasShield(p)) p.Hero.AddToMaggotCharmTimer(delta);
                        if (entry.Identity.Current && exposures[p.Index] == entry && !HasShield(p)) StartDrain(p, entry);
                        continue;
                    }
                    // Infestation is re-asserted each tick while draining, in case it was cleared
                    // during the exposure.
                    if (!p.Hero.cState.isMaggoted) p.Hero.SetIsMaggoted(true);
                    if (!entry.Identity.Current || exposures[p.Index] != entry) continue;
                    // With delta 0.2 the countdown goes 0.5, 0.3, 0.1, -0.1; then one silk is
                    // taken and the timer is reset to 0.5 with the overshoot dropped. At zero silk
                    // nothing is taken.
                    entry.UntilDrain -= delta;
                    if (entry.UntilDrain > 0) continue;
                    entry.UntilDrain = DrainInterval;
                    if (p.Data.silk > 0) p.Hero.TakeSilk(1);
                }
            }
            catch (Exception error)
            {
                ReportFailure(p, error);
            }
        }
    }

    private void RemoveRegion(PlayerSlot p, MaggotRegion region)
    {
        Exposure? entry = exposures[p.Index];
        // Release runs only when the last region is removed; removing an unknown region changes
        // nothing.
        if (entry is not null && entry.Regions.Remove(region) && entry.Regions.Count == 0) Release(p);
    }

    internal void Disable(MaggotRegion region)
    {
        foreach (PlayerSlot p in session.Slots) RemoveRegion(p, region);
    }

    internal void DisableSurface(SurfaceWaterRegion surface)
    {
        foreach (PlayerSlot p in session.Slots)
        {
            Exposure? entry = exposures[p.Index];
            // Destroyed regions are pruned together with those on the disabled surface. Removing a
            // cure water here also restarts that slot's cure timer.
            if (entry is not null && entry.Regions.RemoveWhere(region => !region || ReferenceEquals(Surface.Get(region), surface)) > 0 && entry.Regions.Count == 0) Release(p);
            Cures? clean = cures[p.Index];
            if (clean is not null && clean.Waters.RemoveWhere(region => !region || ReferenceEquals(CureSurface.Get(region), surface)) > 0) clean.Elapsed = 0;
        }
    }

    internal void Release(PlayerSlot p)
    {
        Exposure? entry = exposures[p.Index];
        // The slot is cleared before any game call, so even a failing cleanup leaves no entry
        // behind. Game calls are skipped for a stale entry or a destroyed hero.
        exposures[p.Index] = null;
        if (entry?.Identity.Current != true || !p.Hero) return;
        try
        {
            using (session.Context.Enter(p, false))
            {
                if (entry.OwnedSilkBlock) p.Hero.SetSilkRegenBlocked(false);
                if (entry.Identity.Current && entry.Draining && p.Index == 0)
                {
                    GameCameras cameras = GameCameras.SilentInstance;
                    if (cameras && cameras.silkSpool) cameras.silkSpool.RemoveUsing(SilkSpool.SilkUsingFlags.MaggotCharm, 1);
                    StatusVignette.RemoveStatus(StatusVignette.StatusTypes.Maggots);
                }
                if (entry.Identity.Current) EventRegister.SendEvent("MAGGOT CHECK", null);
            }
        }
        catch (Exception error)
        {
            // Logged directly rather than through ReportFailure, which itself calls Release.
            session.ReportFlow("maggots", "cleanup: " + error.GetBaseException().Message, p.Index + 1);
        }
    }

    private void ReportFailure(PlayerSlot p, Exception error)
    {
        // Releasing first undoes the silk block and HUD changes of the interrupted exposure.
        Release(p);
        session.ReportFlow("maggots", "exposure interrupted: " + error.GetBaseException().Message, p.Index + 1);
    }

    internal void CureContact(UnMaggotRegion region, PlayerSlot p, bool exit)
    {
        // Enters are ignored for dead players and exits for slots without cure state. Because
        // CureState replaces a stale entry, an exit can still start an empty entry for the current
        // actor.
        if (!exit && !p.Alive || exit && cures[p.Index] is null) return;
        Cures entry = CureState(p);
        if (!exit)
        {
            entry.Waters.Add(region);
            return;
        }
        // Leaving the last tracked water restarts the timer; leaving one of several does not.
        if (entry.Waters.Remove(region) && entry.Waters.Count == 0) entry.Elapsed = 0;
    }

    private Cures CureState(PlayerSlot p)
    {
        Cures? entry = cures[p.Index];
        if (entry is null || !entry.Identity.Current) cures[p.Index] = entry = new(session, p);
        return entry;
    }

    private void TickCure(PlayerSlot p, float delta)
    {
        // An uninfested hero has nothing to cure, so its timer is zeroed.
        if (!p.Hero.cState.isMaggoted)
        {
            Cures? entry = cures[p.Index];
            if (entry is not null) entry.Elapsed = 0;
            return;
        }
        try
        {
            Cures clean = CureState(p);
            // Destroyed or disabled waters are dropped so they cannot keep the timer running.
            clean.Waters.RemoveWhere(region => !region || !region.isActiveAndEnabled);
            bool standing = clean.Waters.Count != 0 || InsideCureArea(p);
            // With delta 0.1 the hero must stay in water for twenty straight ticks; a single tick
            // outside resets the count to zero.
            clean.Elapsed = standing ? clean.Elapsed + delta : 0;
            if (clean.Elapsed < 2) return;
            clean.Elapsed = 0;
            using (session.Context.Enter(p, false))
            {
                p.Hero.SetIsMaggoted(false);
                session.ReportFlow("maggots", "cleansed in a cure region", p.Index + 1);
            }
        }
        catch (Exception error)
        {
            session.ReportFlow("maggots", "cure: " + error.GetBaseException().Message, p.Index + 1);
        }
    }

    private bool InsideCureArea(PlayerSlot p)
    {
        // Unscaled time keeps the rescan interval moving even when the time scale is zero.
        if (Time.unscaledTime >= nextCureScan)
        {
            nextCureScan = Time.unscaledTime + 2;
            cureAreas.Clear();
            foreach (UnMaggotRegion cure in Object.FindObjectsByType<UnMaggotRegion>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Cure regions tied to surface water are skipped here.
                if (!cure || !cure.isActiveAndEnabled || CureSurface.Get(cure)) continue;
                MaggotRegion infestation = CureLink.Get(cure);
                // A cure region whose linked infestation region is still active does not count as
                // a cure area.
                if (infestation && IsInfestedRegion(infestation)) continue;
                AlertRange alert = CureAlert.Get(cure);
                if (alert) cureAreas.Add((cure, alert.GetComponents<Collider2D>()));
            }
        }
        foreach (var (cure, shapes) in cureAreas)
        {
            if (!cure || !cure.isActiveAndEnabled) continue;
            foreach (Collider2D shape in shapes)
                if (shape && shape.isActiveAndEnabled && shape.OverlapPoint(p.Hero.transform.position)) return true;
        }
        return false;
    }

    internal void Retire(PlayerSlot p)
    {
        // Both entries are dropped, so a returning actor starts with a fresh cure timer and
        // exposure.
        cures[p.Index] = null;
        Release(p);
    }

    internal void Clear()
    {
        foreach (PlayerSlot p in session.Slots) Retire(p);
        cureAreas.Clear();
        // Zero forces InsideCureArea to rescan on its next call.
        nextCureScan = 0;
    }

    internal void Restore(PlayerSlot p)
    {
        if (!p.InfestationFromPreviousRoom) return;
        // The flag is cleared before the game call, so a failing restore is not retried.
        p.InfestationFromPreviousRoom = false;
        try
        {
            using NativeContext.Lease _ = session.Context.Enter(p, false);
            if (!p.Hero.cState.isMaggoted) p.Hero.SetIsMaggoted(true);
        }
        catch (Exception error)
        {
            session.ReportFlow("maggots", "restore: " + error.GetBaseException().Message, p.Index + 1);
        }
    }
}
