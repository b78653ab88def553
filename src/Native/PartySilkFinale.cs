/*
 * Tracks the final boss's bind ending for a local session. StateEntered watches state entries of
 * machines whose parent is "Boss Scene": a "Needolin Strum" records who started the snare, "Void
 * Appear Antic" builds spectators facing that player, and "To Bind 2" opens a Run for the
 * absorbing player. Tick runs each frame. It presents the spectators, advances the drain, and on
 * each due step takes one silk from every donor while particles fly from the donors. Clear drops
 * the run, the spectators and the snare record together, disposing what they own.
 */
using System;
using HutongGames.PlayMaker;
using UnityEngine;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native
{
    internal sealed class PartySilkFinale
    {
        private readonly LocalSession session;
        private Run run;
        /// <summary>
        /// The strum's machine, the player who strummed, and that player's actor preparation, kept
        /// until a cancel, bind or idle state, or until Clear.
        /// </summary>
        private (Fsm Fsm, PlayerSlot Player, ActorPreparation Actor)? snareInitiator;
        private SilkEndingSpectators spectators;

        internal PartySilkFinale(LocalSession session)
        {
            this.session = session;
        }

        /// <summary>
        /// A run stays valid only while this session is the active one and still accepts work, the
        /// room is "Cradle_03" with the same handle captured when the run began, the absorber's
        /// preparation is still current, and the machine's owner object still exists.
        /// </summary>
        private bool Current(Run active) => object.ReferenceEquals(LocalSession.Active, session)
            && session.AcceptsNewWork
            && session.RoomName == "Cradle_03"
            && session.RoomHandle == active.Room
            && active.Absorber.Current
            && active.Machine.Owner;

        /// <summary>
        /// Returns the absorbing player only for the run's own machine while the run is valid;
        /// otherwise it returns null.
        /// </summary>
        internal PlayerSlot Owner(Fsm fsm)
        {
            // The field is read once, so the null check, the validity check and the result all use
            // the same Run.
            Run active = run;
            return active != null && fsm == active.Machine && Current(active) ? active.Player : null;
        }

        internal void StateEntered(Fsm fsm, string state)
        {
            Transform parent = fsm.GameObject.transform.parent;
            // The second test catches destroyed Unity objects whose reference is not null.
            if (parent == null || !parent || parent.name != "Boss Scene") return;
            if (state == "Needolin Strum" && !session.Context.IsTargetSelection)
            {
                // Uses the player in the current context, or the primary player when none is set.
                var caster = session.Context.Current ?? session.Primary;
                if (session.IsCurrent(caster))
                    snareInitiator = (fsm, caster, new ActorPreparation(session, caster));
            }
            else if (state == "Needolin Cancel"
                || state == "Bind 1"
                || state == "Idle")
            {
                // Forgetting the initiator here keeps a later "Void Appear Antic" from posing
                // spectators for an earlier, finished strum.
                snareInitiator = null;
            }
            if (state == "Void Appear Antic"
                && snareInitiator is { } snare && snare.Fsm == fsm && snare.Actor.Current)
            {
                // The spectators are set up only for the machine that strummed, and the old set is
                // disposed before it is replaced.
                spectators?.Dispose();
                spectators = new(session, fsm, snare.Player);
                // The slot index is reported one-based, so slot 0 is reported as 1.
                session.TryReportFlow("silk-boss", "Snared Silk spectators face the Needolin initiator",
                    snare.Player.Index + 1);
            }
            if (run?.Machine == fsm)
            {
                // Once a run owns this machine, a committed state only advances run.State, and any
                // other state ends the run. The return keeps a repeated "To Bind 2" from starting
                // a second run.
                if (SilkFinaleDrain.Committed(state)) run.State = state;
                else Clear();
                return;
            }
            if (state != "To Bind 2" || session.Context.IsTargetSelection) return;
            var player = session.Context.Current ?? session.Primary;
            if (!session.IsCurrent(player)) return;
            // Clear runs first so the particles and spectators of any earlier run are disposed
            // before they are replaced.
            Clear();
            run = new(session, fsm, player);
            session.TryReportFlow("silk-boss", "Bind ending absorption began", player.Index + 1);
        }

        /// <summary>
        /// A donor is any other slot that is present, playing and alive; the absorbing player never
        /// gives silk to itself.
        /// </summary>
        private bool Donor(Run active, PlayerSlot p) => p != active.Player && p.Requested && p.Ready
            && p.Connected && !p.Down && !p.WaitingForExit && !p.Suspended && p.Error.Length == 0
            && p.Data.health > 0 && session.IsCurrent(p);

        internal float Motion(PlayerSlot p)
        {
            Run active = run;
            // Gives a factor of 1 for every player who is not a donor in a valid run.
            return active != null && Current(active) && Donor(active, p) ? active.Drain.Motion : 1;
        }

        internal void Tick(float delta, bool advancing)
        {
            SilkEndingSpectators pose = spectators;
            if (pose != null)
            {
                // Spectators that are no longer current are disposed, and the field is cleared
                // before disposal.
                if (!pose.Current) { spectators = null; pose.Dispose(); }
                else if (advancing)
                {
                    try { pose.Present(); }
                    catch (Exception failure)
                    {
                        // A failure to present ends posing for this ending, and it is reported
                        // under slot 0.
                        spectators = null;
                        pose.Dispose();
                        session.TryReportFlow("silk-boss",
                            "Snared Silk pose unavailable: " + failure.GetBaseException().Message, 0);
                    }
                }
            }
            Run active = run;
            if (active == null) return;
            // The run also ends when the owning component is disabled.
            if (!Current(active) || !active.Machine.Owner.isActiveAndEnabled) { Clear(); return; }
            // When the game is not advancing, the particles pause and neither the drain nor the
            // silk moves.
            if (!advancing) { active.Particles?.Pause(); return; }
            bool drawing = SilkFinaleDrain.Drawing(active.State);
            bool due = active.Drain.Advance(active.State, delta);
            UpdateParticles(active, delta, drawing);
            foreach (PlayerSlot p in session.Slots)
            {
                // Each due step takes exactly one silk from each donor. For example, with donors
                // holding 3 and 0 silk, the first drops to 2 and the second is skipped.
                if (!Donor(active, p) || !due || p.Data.silk <= 0) continue;
                p.Data.TakeSilk(1);
                session.TryReportFlow("silk-boss",
                    "silk drawn to P" + (active.Player.Index + 1) + "; remaining=" + p.Data.silk, p.Index + 1);
            }
        }

        /// <summary>
        /// Particles are created only once the drain is drawing. A Follow result other than true
        /// stops emission, and VisualFailed blocks any retry after an exception for the rest of
        /// this run.
        /// </summary>
        private void UpdateParticles(Run active, float delta, bool drawing)
        {
            if (active.VisualFailed) return;
            try
            {
                if (drawing) active.Particles ??= new(active.Machine);
                if (active.Particles?.Follow(delta, drawing) != true) return;
                foreach (PlayerSlot p in session.Slots)
                {
                    if (!Donor(active, p) || p.Data.silk <= 0) continue;
                    active.Particles.Emit(p.Hero.transform.position);
                }
            }
            catch (Exception failure)
            {
                active.VisualFailed = true;
                active.Particles?.Dispose();
                active.Particles = null;
                session.TryReportFlow("silk-boss",
                    "Bind particles unavailable: " + failure.GetBaseException().Message,
                    active.Player.Index + 1);
            }
        }

        /// <summary>
        /// The fields are nulled before anything is disposed, and the finally block disposes the
        /// spectators even if disposing the particles throws.
        /// </summary>
        internal void Clear()
        {
            Run old = run;
            run = null;
            SilkEndingSpectators pose = spectators;
            spectators = null;
            snareInitiator = null;
            try { old?.Particles?.Dispose(); }
            finally { pose?.Dispose(); }
        }

        internal void Retire(PlayerSlot p) => spectators?.Retire(p);

        /// <summary>
        /// Room records the handle at creation, so Current can tell when the room has changed.
        /// State starts at "To Bind 2", the state that created the run.
        /// </summary>
        private sealed class Run
        {
            internal readonly SilkFinaleDrain Drain = new();
            internal readonly ActorPreparation Absorber;
            internal readonly PlayerSlot Player;
            internal readonly int Room;
            internal readonly Fsm Machine;
            internal SilkFinaleParticles Particles;
            internal bool VisualFailed;
            internal string State = "To Bind 2";
            internal Run(LocalSession session, Fsm machine, PlayerSlot player)
            {
                Absorber = new(session, player);
                Player = player;
                Room = session.RoomHandle;
                Machine = machine;
            }
        }
    }
}
