/*
 * Turns a native flea-game round into a shared round for two or more local players. BeforeState
 * creates a Round when the master machine enters its opening transition, then holds that
 * transition until Admit places every available member around a driver's point and ReleasePlayers
 * gives control back. Tick, when the game is not paused or in a transition, replays a held start,
 * settles launch ground and seats members who land out in Dodge or Bounce. It also ends, resumes
 * or recovers the round. In survivor games, native result states are held back while survivors
 * remain, and the round normally leaves through the native result entry or End Fadeout. Nearly
 * every step rechecks that the same Round is still live, because entering a player context or
 * setting a native state can clear or replace it.
 */
using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native
{
    /// <summary>
    /// A Party Fleas round starts when the native game controller enters its
    /// opening transition. This adapter waits for the game to admit the
    /// co-located participants, releases those players after the game accepts
    /// them, and leaves every game through its native exit.
    /// </summary>
    internal sealed class PartyFleaGames
    {
        /// <summary>
        /// Unknown means no flea game was recognised from names. Dodge and Bounce are the survivor
        /// games that eliminate players. A round's Kind can change from Unknown to Dodge later,
        /// when its bonk controller bonks.
        /// </summary>
        internal enum Game { Unknown, Juggle, Dodge, Bounce }

        /// <summary>
        /// Per-player state inside one round, stored in Round.Members under the slot index. It is
        /// never moved to another round; a new round builds fresh members.
        /// </summary>
        private sealed class Member
        {
            internal readonly PlayerSlot Player;
            /// <summary>
            /// MemberCurrent requires Identity.Current, so a member whose actor identity has gone
            /// stale stops counting everywhere without being removed from the dictionary.
            /// </summary>
            internal readonly ActorPreparation Identity;
            /// <summary>
            /// Placed is set by AdmitCore once the body has been moved. Eliminated is set as soon
            /// as a fall is captured, and Locked once the input blocker is added. GroundedAtLaunch
            /// is set after RefreshGround lands the hero. PositionHeld is true while this member's
            /// seat constraints are claimed. Retired is set by Retire, and Releasing stops
            /// ReleaseSeat from re-entering itself.
            /// </summary>
            internal bool Placed, Eliminated, Locked, GroundedAtLaunch, PositionHeld, Retired, Releasing;
            /// <summary>
            /// Point is the admission position. Standing is where the hero stood when eliminated,
            /// and it is restored on release. Seated is the position after the sit placement, used
            /// to check that the body has not moved since.
            /// </summary>
            internal Vector3 Point, Standing, Seated;
            /// <summary>
            /// PreviousConstraints is the baseline that release restores. SeatConstraints is the
            /// observed set plus frozen X and Y positions.
            /// </summary>
            internal RigidbodyConstraints2D PreviousConstraints, SeatConstraints;
            /// <summary>
            /// Platform is the shared floor height from admission. Later support reads are compared
            /// against it.
            /// </summary>
            internal float Platform;
            /// <summary>
            /// Fixed-step time of placement. RefreshLaunchGround measures its restore window from
            /// it, and CheckFalls skips the step it equals.
            /// </summary>
            internal double PlacedAtStep;
            internal FleaDodgeLanding Landing;
            internal FleaBounceLanding BounceLanding;
            /// <summary>
            /// The animation control version taken when the sit clip starts. ReleaseSeat hands it
            /// back to StartAnimationControl.
            /// </summary>
            internal int? Animation;
            /// <summary>
            /// HeroController.ControlVersion recorded when native code inside the round
            /// relinquished this player's control. It is null when control is not relinquished, and
            /// RecoverRound only regains control while this still matches.
            /// </summary>
            internal int? OwnedControl;

            internal Member(LocalSession session, PlayerSlot p)
            {
                Player = p;
                Identity = new ActorPreparation(session, p);
            }
        }

        /// <summary>
        /// One shared round bound to a single master machine. Clear discards it and BeforeState
        /// creates a new one, so per-round flags never need resetting.
        /// </summary>
        private sealed class Round
        {
            internal readonly Fsm Master;
            /// <summary>
            /// Keyed by PlayerSlot.Index. It holds only players eligible when the round started;
            /// later joiners are never added.
            /// </summary>
            internal readonly Dictionary<int, Member> Members = new Dictionary<int, Member>();
            /// <summary>
            /// Maps a bonk or bounce-water machine to the member whose contact it registered, so
            /// ScopeOwner routes that machine to that player. An entry is dropped when its machine
            /// enters Idle.
            /// </summary>
            internal readonly Dictionary<Fsm, Member> Contacts = new Dictionary<Fsm, Member>();
            internal Game Kind;
            /// <summary>
            /// Copied from roundEpoch at creation. RoundStateCurrent compares it to tell whether a
            /// newer round has started since.
            /// </summary>
            internal long Epoch;
            /// <summary>
            /// The member whose point the group is placed around and under whose context native
            /// states are driven. CheckFalls hands it to a survivor when it is eliminated.
            /// </summary>
            internal Member Driver;
            /// <summary>
            /// The hero position the game set during the opening transition, seen by
            /// ObservePlacement. It becomes the group point in Admit.
            /// </summary>
            internal Vector3 AuthoredPoint;
            /// <summary>
            /// AdmittedAt is Time.timeAsDouble at admission and gates bounce water. DeferredAt is
            /// when the opening transition was first held, for Tick's two-second limit.
            /// </summary>
            internal double AdmittedAt, DeferredAt;
            /// <summary>
            /// Admitting blocks re-entry into Admit. Fading and Idle select Tick's exit branches.
            /// Played is set once the master entered a playing state. StartRetried and PlayRetried
            /// each allow one resume in RepairInterruptedRound.
            /// </summary>
            internal bool Admitted, Admitting, Released, Ending, Fading, Idle, Played, StartRetried, PlayRetried;
            /// <summary>
            /// FadeTime counts time while Idle or Fading, ResultWait counts time at the results
            /// gate, and StalledTime counts time after a suppressed result while the master is not
            /// playing.
            /// </summary>
            internal float FadeTime, ResultWait, StalledTime;
            internal Member PlacedByGame;
            /// <summary>
            /// DeferredStart is the held opening transition, and NativeResult is the master's Take
            /// Control state, kept for FinishRound. SuppressedResult is the last result held back,
            /// and ResultGate is the dialogue state that an ending waits on.
            /// </summary>
            internal FsmState DeferredStart, NativeResult, SuppressedResult, ResultGate;

            internal Round(Fsm master, Game kind)
            {
                Master = master;
                Kind = kind;
            }
        }

        /// <summary>
        /// Delegate obtained through FieldAccess.OpenMethod for HeroController's
        /// CheckTouchingGround(bool), with the hero as first argument. RefreshGround passes true
        /// and CheckFalls passes false.
        /// </summary>
        private static readonly Func<HeroController, bool, bool> TouchingGround =
            FieldAccess.OpenMethod<Func<HeroController, bool, bool>>(
                typeof(HeroController), "CheckTouchingGround", typeof(bool));

        /// <summary>
        /// Delegate for HeroController's BackOnGround(bool). RefreshGround calls it only after
        /// ground or the launch floor is confirmed.
        /// </summary>
        private static readonly Action<HeroController, bool> Land =
            FieldAccess.OpenMethod<Action<HeroController, bool>>(
                typeof(HeroController), "BackOnGround", typeof(bool));

        /// <summary>
        /// Delegate for HeroController's ResetMotion(bool). AdmitCore calls it right after
        /// teleporting each body.
        /// </summary>
        private static readonly Action<HeroController, bool> ResetMotion =
            FieldAccess.OpenMethod<Action<HeroController, bool>>(
                typeof(HeroController), "ResetMotion", typeof(bool));

        /// <summary>
        /// Static, so every instance shares it. RecoverRound asks CanRestore before regaining a
        /// player's control.
        /// </summary>
        private static readonly WeakRecoveryBackend RecoveryControls = new WeakRecoveryBackend();

        private readonly LocalSession s;
        /// <summary>
        /// The live round or null. Methods copy it into a local and compare after each call that
        /// can re-enter, because such calls may clear it.
        /// </summary>
        private Round round;
        /// <summary>
        /// Incremented once per created round and never reset. This lets RoundStateCurrent detect a
        /// newer round even after round was set back to null.
        /// </summary>
        private long roundEpoch;
        /// <summary>
        /// The master and group point of the last Bounce admission that read a floor. A later
        /// Bounce round on the same master with no game placement reuses it. Only ResetRoom forgets
        /// it.
        /// </summary>
        private (Fsm, Vector3)? bouncePad;
        /// <summary>
        /// Per slot index, the member whose seat constraints currently apply to that body. It
        /// outlives rounds, so a new seat on a body still carrying an old seat can recover the real
        /// baseline.
        /// </summary>
        private readonly Dictionary<int, Member> physicalSeats = new Dictionary<int, Member>();
        /// <summary>
        /// Matched case-insensitively by IsMaster.
        /// </summary>
        private const string Master = "flea_game_master_control";
        /// <summary>
        /// Entering this master state creates the round, and the round keeps the master there until
        /// the players are released.
        /// </summary>
        private const string Start = "Transition To Game";
        /// <summary>
        /// The master's result entry that FinishRound falls back to when no native result was
        /// captured.
        /// </summary>
        private const string ResultEntry = "Take Control";

        internal PartyFleaGames(LocalSession session) { s = session; }

        internal bool Active { get { return round != null; } }
        /// <summary>
        /// True only once the member is Locked, meaning its input is blocked, not merely marked
        /// Eliminated. It also requires that the stored member belongs to this exact slot object.
        /// </summary>
        internal bool Eliminated(PlayerSlot p)
        {
            Member m;
            return round != null && round.Members.TryGetValue(p.Index, out m)
                && MemberCurrent(m) && m.Player == p && m.Locked;
        }

        /// <summary>
        /// True from round creation until release or ending, for a current and available member;
        /// false for everyone once Released or Ending is set.
        /// </summary>
        internal bool Preparing(PlayerSlot p) { Round current = round; Member member; return current != null && !current.Released && !current.Ending && TryMember(current, p, out member) && Available(member); }
        internal static bool IsMaster(string name) { return string.Equals(name, Master, StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Matches the listed names exactly, or any name starting with "End " or "Game Over". That
        /// includes "End Fadeout", so BeforeState treats the fade as a result too. A null name
        /// matches no case and fails both prefix tests.
        /// </summary>
        private static bool IsMasterResult(string state)
        {
            // Result states used by the native master graphs.
            switch (state)
            {
                case ResultEntry:
                case "Show Results":
                case "Take Hero Control":
                case "Inactive":
                case "Dialogue":
                case "Game End":
                case "Game Finished":
                case "Game Complete":
                case "Finish Game":
                case "Game Result":
                case "End":
                case "Results":
                    return true;
            }
            return (state != null && state.StartsWith("End ", StringComparison.Ordinal))
                || (state != null && state.StartsWith("Game Over", StringComparison.Ordinal));
        }

        /// <summary>
        /// Only these two kinds run fall checks and hold results back. Juggle and Unknown rounds
        /// play through natively after release.
        /// </summary>
        internal static bool SurvivorGame(Game game) { return game == Game.Dodge || game == Game.Bounce; }
        internal static bool IsPlayingState(string state)
        {
            return state == "Playing" || state == "Increment Score";
        }
        /// <summary>
        /// The master uses the master result list. Any other machine counts only when it is named
        /// Dialogue and enters one of the four listed states.
        /// </summary>
        internal static bool IsRoundResult(bool master, string machine, string state)
        {
            if (master) return IsMasterResult(state);
            return machine == "Dialogue" && (state == ResultEntry || state == "Take Hero Control"
                || state == "End On Ground" || state == "End Land");
        }
        /// <summary>
        /// Holds a result back in a survivor game that is not ending, when players are unreleased
        /// or at least one survivor remains. Example: Dodge, released, 2 survivors, master entering
        /// "Show Results" gives true and the state is refused; with 0 survivors it gives false and
        /// the round finishes.
        /// </summary>
        internal static bool HoldsRoundResult(Game game, bool ending, bool released, int survivors,
            bool master, string machine, string state)
        {
            return SurvivorGame(game) && !ending && (!released || survivors > 0)
                && IsRoundResult(master, machine, state);
        }
        /// <summary>
        /// Ground may be restored only shortly after placement and near the placement point.
        /// Example: 0.05s elapsed, 0.1 units away, vertical speed -0.2 gives true; 0.2s elapsed
        /// gives false. Negative elapsed time, as when fixed time is behind the placement step, is
        /// rejected.
        /// </summary>
        internal static bool MayRestoreGround(double sincePlacement, float distance, float verticalSpeed)
        {
            return sincePlacement >= 0d && sincePlacement <= .12d && distance <= .3f
                && Mathf.Abs(verticalSpeed) < .45f;
        }

        /// <summary>
        /// Example: admitted with 0.5s elapsed gives false; 0.7s gives true. Before admission it is
        /// always false.
        /// </summary>
        internal static bool AllowsBounceWater(bool admitted, double sincePlacement)
        {
            return admitted && sincePlacement >= .65d;
        }

        /// <summary>
        /// Requires "flea" anywhere, case-insensitively, then tests dodge, juggl and bounc in that
        /// order, so the first match wins. Example: "Flea Juggle Board" gives Juggle and "Bounce
        /// Pad" gives Unknown. The separate "dodging" test is needed because "dodging" does not
        /// contain "dodge".
        /// </summary>
        internal static Game Identify(string value)
        {
            if (value == null || value.Length == 0
                || value.IndexOf("flea", StringComparison.OrdinalIgnoreCase) < 0)
                return Game.Unknown;
            if (value.IndexOf("dodge", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("dodging", StringComparison.OrdinalIgnoreCase) >= 0)
                return Game.Dodge;
            if (value.IndexOf("juggl", StringComparison.OrdinalIgnoreCase) >= 0)
                return Game.Juggle;
            if (value.IndexOf("bounc", StringComparison.OrdinalIgnoreCase) >= 0)
                return Game.Bounce;
            return Game.Unknown;
        }

        /// <summary>
        /// Tries the machine's GameObjectName, then the owner's transform and up to three
        /// ancestors, four names in all, stopping early at a missing parent.
        /// </summary>
        private static Game Identify(Fsm fsm)
        {
            Game kind = Identify(fsm.GameObjectName);
            if (kind != Game.Unknown) return kind;
            // Otherwise identify the game from the owner's hierarchy.
            Transform at = fsm.Owner ? fsm.Owner.transform : null;
            for (int i = 0; at && i < 4; i++, at = at.parent)
            {
                kind = Identify(at.name);
                if (kind != Game.Unknown) return kind;
            }
            return Game.Unknown;
        }

        /// <summary>
        /// True for the master itself or any machine whose Host chain reaches it, so sub-machines
        /// of the master count as part of the round.
        /// </summary>
        private static bool Belongs(Fsm fsm, Round current)
        {
            for (Fsm p = fsm; p != null; p = p.Host)
                if (p == current.Master) return true;
            return false;
        }

        // A member counts only while it is not retired and its actor identity is current.
        private static bool MemberCurrent(Member member) { return !member.Retired && member.Identity.Current; }

        /// <summary>
        /// Requires both the same index and the same slot object, so a reused index with a new slot
        /// is rejected. On failure member is set to null.
        /// </summary>
        private static bool TryMember(Round current, PlayerSlot p, out Member member)
        {
            if (current.Members.TryGetValue(p.Index, out member) && member.Player == p
                && MemberCurrent(member)) return true;
            member = null;
            return false;
        }
        /// <summary>
        /// Rechecked after nearly every external call, since entering contexts or native calls can
        /// disconnect, suspend or kill a player mid-step.
        /// </summary>
        private static bool Available(Member member) { return MemberCurrent(member) && member.Player.Requested
            && member.Player.Alive && member.Player.Connected && !member.Player.Suspended; }
        /// <summary>
        /// Used for survivor counts, contact registration and fall checks. An unplaced member never
        /// survives, even if available.
        /// </summary>
        private static bool Survives(Member member) { return member.Placed && Available(member) && !member.Eliminated; }

        /// <summary>
        /// Returns the player a native machine should act for. A registered contact wins and yields
        /// null if its member went stale, without falling back. Otherwise bounce water and any
        /// machine under the master map to the driver, and everything else to null.
        /// </summary>
        internal PlayerSlot ScopeOwner(Fsm fsm)
        {
            Round current = round;
            if (current == null) return null;
            Member member;
            if (current.Contacts.TryGetValue(fsm, out member))
                return MemberCurrent(member) ? member.Player : null;
            // The Bounce water is a shared sibling controller with no per-member
            // host, so it falls back to the driver.
            if (fsm.Name == "Fake Surface Water" && current.Kind == Game.Bounce
                && (member = current.Driver) != null && MemberCurrent(member))
                return member.Player;
            return Belongs(fsm, current) && (member = current.Driver) != null
                && MemberCurrent(member) ? member.Player : null;
        }

        // Harpoon contact counts only while the released round is running; bounce
        // water only once the admission delay has passed.
        internal static bool AllowsFestivalContact(Game kind, string machine, bool admitted,
            bool released, bool ending, double sincePlacement)
        {
            if (kind == Game.Dodge && machine == "Bonk Hero")
                return admitted && released && !ending;
            if (kind == Game.Bounce && machine == "Fake Surface Water")
                return !ending && AllowsBounceWater(admitted, sincePlacement);
            // Machines other than the Dodge harpoon and Bounce water are never restricted here.
            return true;
        }
        /// <summary>
        /// The ticket must be this exact live round. Only harpoon and bounce-water contacts are
        /// checked and recorded; others pass without being stored. A bounce-water contact also
        /// needs the member's landing to have entered the course. A new contact replaces the
        /// machine's previous owner.
        /// </summary>
        internal bool RegisterContact(object ticket, Fsm fsm, PlayerSlot p)
        {
            Round current = round;
            if (current == null || !object.ReferenceEquals(current, ticket)) return false;
            string machine = fsm.Name;
            bool bounceWater = machine == "Fake Surface Water" && current.Kind == Game.Bounce;
            bool harpoon = machine == "Bonk Hero" && current.Kind == Game.Dodge;
            if (!bounceWater && !harpoon) return true;
            // Only bounce water uses the elapsed time, so the harpoon passes zero.
            if (!AllowsFestivalContact(current.Kind, machine, current.Admitted, current.Released,
                current.Ending, bounceWater ? Time.timeAsDouble - current.AdmittedAt : 0d))
                return false;
            Member contact;
            if (p == null || !TryMember(current, p, out contact)
                || !Survives(contact)) return false;
            if (bounceWater && !contact.BounceLanding.EnteredCourse) return false;
            current.Contacts[fsm] = contact;
            return true;
        }

        /// <summary>
        /// Records where the game put a player while the master is in its opening transition and
        /// admission has not happened. The target must be the resolved player's own hero transform,
        /// and a later call overwrites an earlier one.
        /// </summary>
        internal void ObservePlacement(Fsm fsm, Transform target)
        {
            Round current = round;
            if (current == null || !Belongs(fsm, current)
                || current.Master.ActiveStateName != Start || current.Admitted) return;
            PlayerSlot expected = s.Resolve(target);
            Member member;
            if (expected == null || expected.Hero.transform != target
                || !TryMember(current, expected, out member)) return;
            current.AuthoredPoint = target.position;
            current.PlacedByGame = member;
        }

        /// <summary>
        /// When a native target is some player's hero, it is swapped for the scope owner's hero.
        /// Non-hero objects and the owner's own hero pass through unchanged.
        /// </summary>
        internal GameObject Target(Fsm fsm, GameObject original)
        {
            PlayerSlot owner = ScopeOwner(fsm);
            if (owner == null || !original || original == owner.Hero.gameObject) return original;
            PlayerSlot claimed = s.Resolve(original);
            return claimed != null && original == claimed.Hero.gameObject
                ? owner.Hero.gameObject : original;
        }

        /// <summary>
        /// Runs before every native transition; returning false refuses it. The first branch starts
        /// rounds, and the rest only act while a round is live.
        /// </summary>
        internal bool BeforeState(Fsm fsm, FsmState next)
        {
            if (IsMaster(fsm.Name) && next.Name == Start)
            {
                // With fewer than two players in the session, the game runs natively.
                if (s.Count < 2) return true;
                // Clear can release seats and enter player contexts. If that re-entry created a
                // round or advanced the epoch, this call creates none of its own.
                long observed = roundEpoch;
                Clear();
                if (round != null || roundEpoch != observed) return true;
                Round created = new Round(fsm, Identify(fsm));
                foreach (PlayerSlot p in s.Slots)
                    if (s.IsCurrent(p) && p.Requested && p.Alive
                        && p.Connected && !p.Suspended)
                        created.Members.Add(p.Index, new Member(s, p));
                // With fewer than two eligible members, no round is created and the native
                // single-player flow continues.
                if (created.Members.Count >= 2)
                {
                    created.Epoch = ++roundEpoch;
                    round = created;
                    s.ReportFlow("flea", "round start; " + created.Kind, 0);
                }
                return true;
            }

            Round current = round;
            if (current == null) return true;
            // When a contact machine returns to Idle, its owner is forgotten, so the next contact
            // must register again.
            if (next.Name == "Idle" && (fsm.Name == "Bonk Hero" || fsm.Name == "Fake Surface Water"))
                current.Contacts.Remove(fsm);
            // Bounce water may not splash in before the admission delay has passed.
            if (fsm.Name == "Fake Surface Water" && current.Kind == Game.Bounce
                && next.Name == "Splash In" && !AllowsBounceWater(current.Admitted,
                Time.timeAsDouble - current.AdmittedAt)) return false;
            // An unidentified round whose bonk controller bonks is a dodge game.
            if (current.Admitted && current.Kind == Game.Unknown && fsm.Name == "Bonk Hero"
                && next.Name == "Bonk")
            {
                current.Kind = Game.Dodge;
                s.ReportFlow("flea", "dodge detected from its bonk controller", 0);
            }
            // Machines outside the master's hierarchy are otherwise left alone.
            if (!Belongs(fsm, current)) return true;

            bool master = fsm == current.Master;
            bool result = IsRoundResult(master, fsm.Name, next.Name);
            // While the master sits in its opening transition and is moving to a non-result state,
            // the move is held until all players are released.
            if (master && fsm.ActiveStateName == Start && !result && !current.Released)
            {
                // Admit the players the game placed, then release them before the
                // opening transition proceeds.
                if (!current.Admitted)
                {
                    // Admission uses the player the game itself placed, at the position it chose.
                    Member held = current.PlacedByGame;
                    if (held != null && Available(held))
                        Admit(current, held, current.AuthoredPoint);
                }
                if (current.Admitted) ReleasePlayers(current);
                // Admission or release may have replaced the round; the stale round does nothing
                // more.
                if (round != current) return true;
                if (!current.Released)
                {
                    // Hold the opening transition until the players are released.
                    if (current.DeferredStart == null)
                    {
                        current.DeferredStart = next;
                        current.DeferredAt = Time.timeAsDouble;
                    }
                    return false;
                }
                current.DeferredStart = null;
            }

            if (current.Admitted && result && SurvivorGame(current.Kind) && !current.Ending)
            {
                // Kept so FinishRound can re-enter the master's own result entry later.
                if (master && next.Name == ResultEntry) current.NativeResult = next;
                int survivors = SurvivorCount(current);
                if (HoldsRoundResult(current.Kind, current.Ending, current.Released,
                    survivors, master, fsm.Name, next.Name))
                {
                    // A result while survivors remain is not the end of the round.
                    if (!ReferenceEquals(current.SuppressedResult, next))
                        s.ReportFlow("flea", current.Kind + " kept playing at " + fsm.Name + "/"
                            + fsm.ActiveStateName + " -> " + next.Name + "; active=" + survivors,
                            0);
                    // A report is written only when a different state object is refused, so a
                    // repeated attempt does not flood the log. A non-null value also starts
                    // RepairInterruptedRound's stall timer.
                    current.SuppressedResult = next;
                    return false;
                }
                // No survivors remain, so the native result goes ahead after BeginEnding unseats
                // the eliminated players.
                BeginEnding(current);
                if (round != current) return true;
            }
            // Once ending, Tick's ending branch waits on this dialogue state, and its six-second
            // timer restarts here.
            if (current.Ending && fsm.Name == "Dialogue"
                && (next.Name == "Take Hero Control" || next.Name == "End On Ground"))
            { current.ResultGate = next; current.ResultWait = 0f; }

            if (master)
            {
                // Track play and report the master's transitions.
                if (IsPlayingState(next.Name)) current.Played = true;
                // Reports real master changes after admission, skipping same-state moves and
                // playing-to-playing moves such as Playing to Increment Score.
                if (current.Admitted && next.Name != fsm.ActiveStateName
                    && (!IsPlayingState(fsm.ActiveStateName) || !IsPlayingState(next.Name)))
                    s.ReportFlow("flea", current.Kind + " master " + fsm.ActiveStateName + " -> "
                        + next.Name, 0);
                // The native fade has begun; Tick gives it eight seconds to reach Inactive.
                if (next.Name == "End Fadeout")
                {
                    BeginEnding(current);
                    current.Fading = true;
                }
                // Inactive means the native round has returned to idle; Tick finishes after 0.75
                // seconds.
                if (next.Name == "Inactive")
                { BeginEnding(current); current.Idle = true; current.FadeTime = 0f; }
            }
            return true;
        }
        /// <summary>
        /// Called before native code releases a player from the master during its opening
        /// transition. It admits that player as driver at the game's placement point if one was
        /// seen, otherwise at the player's current position. It returns true when the call is out
        /// of scope, otherwise Admit's outcome.
        /// </summary>
        internal bool PrepareNativeRelease(Fsm source, PlayerSlot player)
        {
            Round current = round;
            Member member;
            if (current == null || current.Admitted || source != current.Master
                || current.Master.ActiveStateName != Start
                || !TryMember(current, player, out member) || !Available(member)) return true;
            return Admit(current, member, current.PlacedByGame != null ? current.AuthoredPoint
                : player.Hero.transform.position);
        }

        /// <summary>
        /// After the driver's native release, every other member is released too. It is ignored
        /// unless the ticket, driver, source machine and opening state all still match an admitted,
        /// unreleased round.
        /// </summary>
        internal void CompleteNativeRelease(object ticket, Fsm source, PlayerSlot player)
        {
            Round current = round;
            if (!OwnsControlTicket(ticket) || current == null || !current.Admitted || current.Released
                || current.Ending || current.Driver == null || current.Driver.Player != player
                || !Available(current.Driver) || source == null || !Belongs(source, current)
                || current.Master.ActiveStateName != Start) return;
            ReleasePlayers(current);
        }
        /// <summary>
        /// Relinquishing is expected to raise the control version by exactly one, and regaining to
        /// leave it unchanged; unknown method names give false. Example: RelinquishControl with 4
        /// then 5 gives true, and with 4 then 6 gives false.
        /// </summary>
        internal static bool ControlVersionMatches(string method, int before, int after)
        {
            switch (method)
            {
                case "RelinquishControl":
                case "RelinquishControlNotVelocity":
                    return after == before + 1;
                case "RegainControl":
                    return after == before;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Remembers the control version when native round code relinquished a member's control,
        /// and clears it when control is no longer relinquished. FinishIdle and RecoverRound rely
        /// on this record.
        /// </summary>
        internal void TrackNativeControl(object ticket, Fsm source, PlayerSlot player, string method)
        {
            Round current = round;
            Member member;
            if (!OwnsControlTicket(ticket) || current == null || source == null || !Belongs(source, current)
                || !TryMember(current, player, out member)) return;
            if (!player.Hero.controlReqlinquished) { member.OwnedControl = null; return; }
            if (method.StartsWith("RelinquishControl", StringComparison.Ordinal)) member.OwnedControl = HeroController.ControlVersion;
        }

        internal void Tick()
        {
            Round current = round;
            // Pauses, scene transitions, open panels and inventory stop all round timers, because
            // they accumulate Time.deltaTime only here.
            if (current == null || s.Manager.isPaused || s.Manager.IsInSceneTransition || s.PanelOpen || s.Inventory.Active) return;
            try
            {
                // A destroyed, inactive or finished master can no longer end the round natively,
                // so the round is recovered directly.
                if (!current.Master.Owner || !current.Master.GameObject.activeInHierarchy
                    || current.Master.Finished)
                {
                    RecoverRound(current, "native round controller was removed or stopped");
                    return;
                }
                if (current.Idle)
                {
                    current.FadeTime += Time.deltaTime;
                    if (current.FadeTime >= .75f) FinishIdle(current);
                    return;
                }
                if (current.Fading)
                {
                    current.FadeTime += Time.deltaTime;
                    if (current.FadeTime >= 8f) RecoverRound(current, "native fade did not return to idle");
                    return;
                }
                // Time accumulates only while the result gate, or Take Control when no gate is
                // known, is the active state. After six seconds there, the round leaves through
                // the native fade.
                if (current.Ending)
                {
                    FsmState gate = current.ResultGate;
                    if ((gate != null && gate.Fsm.ActiveState == gate)
                        || (gate == null && current.Master.ActiveStateName == ResultEntry))
                    {
                        current.ResultWait += Time.deltaTime;
                        if (current.ResultWait >= 6f) ExitThroughFade(current,
                            "the results dialogue did not advance past "
                            + (gate != null ? gate.Name : ResultEntry));
                    }
                    return;
                }
                FsmState deferred = current.DeferredStart;
                if (deferred != null)
                {
                    // Admission is retried every frame while the start is held, in case the game's
                    // placement target has become available again.
                    if (!current.Released && current.PlacedByGame != null
                        && Available(current.PlacedByGame)
                        && Admit(current, current.PlacedByGame, current.AuthoredPoint))
                        ReleasePlayers(current);
                    if (round != current) return;
                    // The held transition is replayed on its own machine, under the driver's
                    // context, or no player if the driver is unavailable.
                    if (current.Released)
                    {
                        current.DeferredStart = null;
                        using (s.Context.Enter(current.Driver != null
                            && Available(current.Driver) ? current.Driver.Player : null))
                        {
                            if (round != current) return;
                            deferred.Fsm.SetState(deferred.Name);
                            if (round != current) return;
                        }
                    }
                    else if (Time.timeAsDouble - current.DeferredAt >= 2.0)
                    {
                        // After two seconds without release, the held start is dropped and the
                        // round leaves through the native fade.
                        current.DeferredStart = null;
                        ExitThroughFade(current, "no native placement or control boundary");
                        return;
                    }
                }
                if (!current.Released) return;
                // Members not yet grounded may still be landed within their short window after
                // placement.
                RefreshLaunchGround(current);
                if (round != current || !SurvivorGame(current.Kind)) return;
                // Falls count once play has started, and in Bounce also once the master has left
                // the opening transition.
                if (current.Played || (current.Kind == Game.Bounce
                    && current.Master.ActiveStateName != Start)) CheckFalls(current);
                // The fall pass may have ended the round.
                if (!FallRoundCurrent(current)) return;
                // With no survivors, the native result is started; otherwise a stalled master is
                // nudged back into play.
                if (!HasSurvivor(current)) FinishRound(current);
                else RepairInterruptedRound(current);
            }
            catch (Exception ex)
            {
                // Any exception ends the round through recovery instead of leaving players held or
                // seated.
                RecoverRound(current, "round adaptation interrupted: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Seats are released as soon as the round starts ending, so eliminated players get their
        /// input and position back before results.
        /// </summary>
        private void BeginEnding(Round current)
        {
            current.Ending = true;
            current.SuppressedResult = null;
            ReleaseSeats(current);
        }

        /// <summary>
        /// Prefers the captured native result state, otherwise the master's Take Control state;
        /// with neither, the round leaves through the fade. The state is set under ResultDriver's
        /// context.
        /// </summary>
        private void FinishRound(Round current)
        {
            FsmState result = current.NativeResult ?? current.Master.GetState(ResultEntry);
            if (result == null)
            {
                ExitThroughFade(current, "no native result entry after the last player landed");
                return;
            }
            s.ReportFlow("flea", current.Kind + " starting native results with no active players", 0);
            BeginEnding(current);
            if (round != current) return;
            using (s.Context.Enter(ResultDriver(current)))
            {
                if (round != current) return;
                current.Master.SetState(result.Name);
            }
        }

        // After a suppressed result, a master that has not returned to play is
        // resumed once at its play or start state; a second stall exits the round.
        private void RepairInterruptedRound(Round current)
        {
            // The timer runs only while a result was suppressed and the master is outside a
            // playing state.
            if (current.SuppressedResult == null || IsPlayingState(current.Master.ActiveStateName))
            { current.StalledTime = 0f; return; }
            current.StalledTime += Time.deltaTime;
            if (current.StalledTime < 2f) return;
            // Resumes at Playing if play had started, otherwise at Begin Game, and each entry is
            // tried once. Example: stalled two seconds after play, PlayRetried is false, so
            // Playing is set. A second two-second stall finds PlayRetried true and exits through
            // the fade.
            string entry = current.Played ? "Playing" : "Begin Game";
            if ((current.Played ? current.PlayRetried : current.StartRetried) || current.Master.GetState(entry) == null)
            { ExitThroughFade(current, "native round stalled at " + current.Master.ActiveStateName); return; }
            if (current.Played) current.PlayRetried = true;
            else current.StartRetried = true;
            current.StalledTime = 0f;
            s.ReportFlow("flea", current.Kind + " resumed native " + entry + " after a suppressed finish", 0);
            using (s.Context.Enter(ResultDriver(current)))
            {
                if (round != current) return;
                current.Master.SetState(entry);
            }
        }

        /// <summary>
        /// If any available member still has relinquished control at the exact version this round
        /// recorded, recovery runs so that control is regained; otherwise the round is simply
        /// cleared.
        /// </summary>
        private void FinishIdle(Round current)
        {
            foreach (Member member in current.Members.Values)
                if (Available(member) && member.Player.Hero.controlReqlinquished
                    && member.OwnedControl == member.Player.ControlVersion)
                { RecoverRound(current, "the idle round still owned player control"); return; }
            Clear();
        }

        /// <summary>
        /// Uses the driver when available, otherwise s.Primary.
        /// </summary>
        private PlayerSlot ResultDriver(Round current) { return current.Driver != null && Available(current.Driver) ? current.Driver.Player : s.Primary; }

        /// <summary>
        /// Fading is set before the state change, so Tick's eight-second limit covers the fade. If
        /// the master has no End Fadeout state, the round is recovered directly.
        /// </summary>
        private void ExitThroughFade(Round current, string reason)
        {
            s.ReportFlow("flea", current.Kind + " recovery: " + reason, 0);
            BeginEnding(current);
            if (round != current) return;
            current.Fading = true;
            if (current.Master.GetState("End Fadeout") == null)
            { RecoverRound(current, "native exit is unavailable"); return; }
            using (s.Context.Enter(ResultDriver(current)))
            {
                if (round != current) return;
                current.Master.SetState("End Fadeout");
            }
        }

        private bool AdmissionCurrent(Round current, Member driver)
        { return round == current && !current.Ending && !current.Released && Available(driver); }

        /// <summary>
        /// Returns true if already admitted. Returns false on a re-entrant call or a stale round.
        /// Admitting is cleared in finally even if AdmitCore throws.
        /// </summary>
        private bool Admit(Round current, Member driver, Vector3 nativePoint)
        {
            if (round != current) return false; if (current.Admitted) return true;
            // Admission can be re-entered while placement is still in progress;
            // keep it idempotent rather than moving every player twice.
            if (current.Admitting || !AdmissionCurrent(current, driver)) return false;
            current.Admitting = true;
            try { return AdmitCore(current, driver, nativePoint); }
            finally { current.Admitting = false; }
        }

        /// <summary>
        /// Works in three passes: compute every target point, then move and reset each body under
        /// its own player context, then settle each on the ground. Only then is Admitted set. Any
        /// failed check returns false with Admitted still false, so Tick can retry while the start
        /// is held.
        /// </summary>
        private bool AdmitCore(Round current, Member driver, Vector3 nativePoint)
        {
            Vector3 group = nativePoint;
            // A Bounce round with no game placement reuses the remembered pad point if it is from
            // this master and a support is still found there.
            if (current.Kind == Game.Bounce && current.PlacedByGame == null && bouncePad != null)
            {
                var pad = bouncePad.Value;
                float measured;
                if (pad.Item1 == current.Master && s.Landing.FestivalSupport(driver.Player, pad.Item2, out measured))
                    group = pad.Item2;
            }
            if (!AdmissionCurrent(current, driver)) return false;
            // A non-finite group point cannot be placed, so admission fails.
            if (!PartyMath.Finite(group.x) || !PartyMath.Finite(group.y)) return false;
            current.Driver = driver;
            PlayerSlot measurement = driver.Player;
            // Measure the shared support under the driver.
            bool floorRead = s.Landing.FestivalSupport(measurement, group, out float sharedMeasuredFloor);
            if (!AdmissionCurrent(current, driver)) return false;
            // Without a measured support, fall back to the driver's feet height.
            float sharedFloor = floorRead ? sharedMeasuredFloor
                : s.Landing.FestivalFeet(measurement, group);
            foreach (Member member in current.Members.Values)
            {
                if (!AdmissionCurrent(current, driver)) return false;
                if (!Available(member)) continue;
                PlayerSlot p = member.Player;
                Vector3 expected = group; expected.z = p.Hero.transform.position.z;
                // Spread the other players to alternating sides of the driver.
                float x = group.x + (member == driver ? 0f : (p.Index % 2 == 0 ? 1f : -1f) * (.5f + p.Index * .18f));
                Vector3 placed = expected; Vector3 floorPoint;
                if (member != driver && floorRead
                    && s.Landing.FestivalPoint(p, placed, x, sharedFloor, out floorPoint)) placed = floorPoint;
                if (!AdmissionCurrent(current, driver)) return false;
                if (!Available(member)) continue;
                // Every member shares the driver's floor as Platform, so later landings are
                // compared with one height.
                member.Point = placed; member.Platform = sharedFloor;
                member.PlacedAtStep = Time.fixedTimeAsDouble;
            }
            foreach (Member member in current.Members.Values)
            {
                if (!AdmissionCurrent(current, driver)) return false;
                if (!Available(member)) continue;
                PlayerSlot p = member.Player;
                using (s.Context.Enter(p))
                {
                    if (!AdmissionCurrent(current, driver)) return false;
                    if (!Available(member)) continue;
                    HeroController h = p.Hero;
                    Vector3 ordered = member.Point;
                    // Both transform and rigidbody are moved so the physics body does not snap
                    // back to its old position.
                    h.transform.position = ordered; h.Body.position = ordered;
                    ResetMotion(h, false);
                    if (!AdmissionCurrent(current, driver)) return false;
                    if (!Available(member)) continue;
                    // Use the game's own jump-state reset.
                    h.ResetAirMoves();
                    h.ResetHardLandingTimer();
                    if (!AdmissionCurrent(current, driver)) return false;
                    if (!Available(member)) continue;
                    h.AffectedByGravity(true);
                    if (!AdmissionCurrent(current, driver)) return false;
                    if (!Available(member)) continue;
                    s.SetSimulation(p, true);
                    MeshRenderer mesh = h.GetComponent<MeshRenderer>();
                    if (mesh) mesh.enabled = true;
                    // Input state and queued input are cleared so nothing pressed before placement
                    // carries into the round.
                    p.Actions.ClearInputState();
                    if (!AdmissionCurrent(current, driver)) return false;
                    if (!Available(member)) continue;
                    Array.Clear(p.Queue, 0, p.Queue.Length);
                    // Set only after every step for this member succeeded, so a partly placed
                    // member is neither settled nor released.
                    member.Placed = true;
                }
            }
            // Moved transforms are synced to physics before ground checks read them.
            Physics2D.SyncTransforms();
            // Settle each placed body on its launch platform.
            foreach (Member member in current.Members.Values)
            {
                if (!AdmissionCurrent(current, driver)) return false;
                if (member.Placed && Available(member))
                {
                    RefreshGround(current, member);
                    if (!AdmissionCurrent(current, driver)) return false;
                    if (Available(member))
                        s.ReportFlow("flea", "placed before release for " + current.Kind
                        + " at " + member.Point + " platform=" + sharedFloor + " grounded=" + member.GroundedAtLaunch,
                        member.Player.Index + 1);
                }
            }
            // The driver must have been placed. Otherwise admission fails and no pad point is
            // stored.
            if (!AdmissionCurrent(current, driver) || !driver.Placed) return false;
            if (current.Kind == Game.Bounce && floorRead)
                bouncePad = (current.Master, group);
            current.AdmittedAt = Time.timeAsDouble;
            current.Admitted = true;
            return true;
        }

        private bool ReleaseRoundCurrent(Round current) { return round == current && !current.Ending; }

        /// <summary>
        /// Released is set first, so re-entrant calls return early. Members that admission did not
        /// place are skipped, and each release runs under that player's context.
        /// </summary>
        private void ReleasePlayers(Round current)
        {
            if (!ReleaseRoundCurrent(current) || current.Released) return;
            current.Released = true;
            foreach (Member member in current.Members.Values)
            {
                if (!ReleaseRoundCurrent(current)) return;
                if (!Available(member) || current.Admitted && !member.Placed) continue;
                PlayerSlot p = member.Player;
                using (s.Context.Enter(p))
                {
                    if (!ReleaseRoundCurrent(current)) return;
                    if (!Available(member)) continue;
                    // Control is only regained when it is actually relinquished.
                    if (p.Hero.controlReqlinquished) p.Hero.RegainControl(false);
                    if (!ReleaseRoundCurrent(current)) return;
                    if (!Available(member)) continue;
                    p.Hero.StartAnimationControl();
                }
            }
            if (ReleaseRoundCurrent(current) && current.Admitted)
                s.ReportFlow("flea", "controls released after group placement for " + current.Kind, 0);
        }

        /// <summary>
        /// Gives each survivor not yet grounded another landing attempt while it is still inside
        /// MayRestoreGround's window.
        /// </summary>
        private void RefreshLaunchGround(Round current)
        {
            foreach (Member member in current.Members.Values)
            {
                if (round != current) return;
                if (!Survives(member) || member.GroundedAtLaunch) continue;
                HeroController h = member.Player.Hero;
                float distance = Vector2.Distance(h.transform.position, member.Point);
                if (!MayRestoreGround(Time.fixedTimeAsDouble - member.PlacedAtStep, distance,
                    h.Body.linearVelocity.y)) continue;
                RefreshGround(current, member);
            }
        }

        /// <summary>
        /// The hero lands when the ground check passes or a support within 0.3 of Platform is
        /// found. Example: Platform 10 and floor 10.2 count; floor 10.4 does not. The dodge landing
        /// observer is also seeded with that floor.
        /// </summary>
        private void RefreshGround(Round current, Member member)
        {
            PlayerSlot p = member.Player; HeroController h = p.Hero;
            using (s.Context.Enter(p))
            {
                if (round != current || !Available(member)) return;
                bool floorAgain = s.Landing.FestivalSupport(p, h.transform.position, out float floor) && Mathf.Abs(floor - member.Platform) < .3f;
                if (round != current || !Available(member)) return;
                if (!TouchingGround(h, true) && !floorAgain) return;
                if (round != current || !Available(member)) return;
                Land(h, true);
                if (round != current || !Available(member)) return;
                member.GroundedAtLaunch = true;
                if (floorAgain) member.Landing.Observe(member.Platform, floor, Time.fixedTimeAsDouble);
            }
        }

        private bool FallRoundCurrent(Round current) { return round == current && !current.Ending && current.Released; }

        /// <summary>
        /// For each survivor, reads the floor under a nearly still body and feeds it to the round's
        /// landing observer, then eliminates anyone whose landing is captured. Afterwards it hands
        /// the driver role to a survivor if needed.
        /// </summary>
        private void CheckFalls(Round current)
        {
            foreach (Member member in current.Members.Values)
            {
                if (!FallRoundCurrent(current)) return;
                if (!Survives(member)) continue;
                // Skips the fixed step in which the body was placed, since it has not been
                // simulated yet.
                if (Time.fixedTimeAsDouble <= member.PlacedAtStep) continue;
                PlayerSlot p = member.Player; HeroController h = p.Hero;
                float? point = null;
                // Dodge reads the support whenever the body is nearly still; Bounce
                // and Juggle also require ground contact.
                if (h.Body.simulated && Mathf.Abs(h.Body.linearVelocity.y) < .6f
                    && (current.Kind == Game.Dodge || h.cState.onGround || TouchingGround(h, false)))
                { if (!FallRoundCurrent(current)) return; if (!Survives(member)) continue;
                    // A measured support is preferred; feet height is used only when the hero
                    // reports being on the ground.
                    bool f = s.Landing.FestivalSupport(p, h.transform.position, out float fp);
                    if (!FallRoundCurrent(current)) return; if (!Survives(member)) continue;
                    if (f) point = fp; else if (h.cState.onGround) point = s.Landing.FestivalFeet(p, h.transform.position); }
                if (!FallRoundCurrent(current)) return; if (!Survives(member)) continue;
                double at = Time.fixedTimeAsDouble;
                // Dodge uses the plain landing observer. Any other kind uses the bounce observer,
                // which also gets the time since placement and the x and y offsets from the
                // placement point.
                bool captured = current.Kind == Game.Dodge
                    ? member.Landing.Observe(member.Platform, point, at)
                    : member.BounceLanding.Observe(member.Platform, point, at,
                        at - member.PlacedAtStep,
                        h.transform.position.x - member.Point.x,
                        h.transform.position.y - member.Point.y);
                // Elimination needs both a captured landing and a known floor height.
                if (!captured || !point.HasValue) continue;
                float floor = point.Value;
                Eliminate(current, member, floor);
            }
            // Keep the driver while it survives; otherwise hand over to a survivor.
            if (!FallRoundCurrent(current)) return;
            // The driver keeps its role while it survives. Otherwise the first surviving member in
            // dictionary order takes over; with none, the driver is left as it is.
            Member primary = current.Driver;
            if (primary != null && Survives(primary)) return;
            foreach (Member replacement in current.Members.Values)
                if (Survives(replacement)) { current.Driver = replacement;
                    s.ReportFlow("flea", current.Kind + " continues with a survivor", replacement.Player.Index + 1);
                    return; }
        }

        private static int SurvivorCount(Round current)
        {
            int count = 0; foreach (Member m in current.Members.Values) if (Survives(m)) count++; return count;
        }

        private static bool HasSurvivor(Round current) { return SurvivorCount(current) > 0; }

        private bool SeatCurrent(Round current, Member member)
        { return FallRoundCurrent(current) && Available(member) && member.Locked; }

        // Block the eliminated player's input, hold its body in place and play
        // the sit animation on the floor it landed on.
        private void Eliminate(Round current, Member member, float floor)
        {
            // Eliminated is set before entering the player context, so Survives turns false
            // immediately for any re-entrant check.
            if (!FallRoundCurrent(current) || !Survives(member)) return;
            member.Eliminated = true;
            PlayerSlot p = member.Player;
            using (s.Context.Enter(p))
            {
                if (!FallRoundCurrent(current) || !Available(member)) return;
                // The member object is the blocker key, so ReleaseSeat can remove exactly this
                // blocker.
                p.Hero.AddInputBlocker(member);
                member.Locked = true;
                p.Actions.ClearInputState();
                if (!FallRoundCurrent(current) || !Available(member) || !member.Locked) return;
                Array.Clear(p.Queue, 0, p.Queue.Length);
                p.Hero.ResetVelocity();
                if (!SeatCurrent(current, member)) return;
                HeroController h = p.Hero;
                Rigidbody2D body = h.Body;
                // The current constraints are read before the claim, so ClaimPhysicalSeat can tell
                // a leftover seat from the real baseline.
                RigidbodyConstraints2D original = body.constraints;
                member.Standing = member.Seated = h.transform.position;
                ClaimPhysicalSeat(member, original);
                body.constraints = member.SeatConstraints;
                if (!SeatCurrent(current, member)) return;
                tk2dSpriteAnimator animator = p.Hero.GetComponent<tk2dSpriteAnimator>();
                if (animator)
                {
                    // Falls back to the "Sit" clip when "Sit Ground" is missing; with neither, the
                    // player stays standing but frozen.
                    tk2dSpriteAnimationClip sit = animator.GetClipByName("Sit Ground") ?? animator.GetClipByName("Sit");
                    if (sit != null)
                    {
                        // Take over animation control so nothing replaces the sit clip.
                        int owned = h.AnimationControlVersion + 1;
                        // Stored before stopping animation control, so release can hand it back
                        // even if a later check returns early. Each later check requires the
                        // hero's AnimationControlVersion to still equal this value.
                        member.Animation = owned;
                        h.StopAnimationControlVersioned();
                        if (!SeatCurrent(current, member) || h.AnimationControlVersion != owned) return;
                        animator.Play(sit);
                        if (!SeatCurrent(current, member) || h.AnimationControlVersion != owned) return;
                        Vector2 fixedOffset, fixedSize;
                        s.Landing.Shape(p, out fixedOffset, out fixedSize);
                        if (!SeatCurrent(current, member) || h.AnimationControlVersion != owned) return;
                        // The seated position comes from the standing point, the landed floor and
                        // the collider shape's y offset.
                        Vector3 seated = GroundSitting.Place(h, member.Standing, floor, fixedOffset.y);
                        if (!SeatCurrent(current, member) || h.AnimationControlVersion != owned) return;
                        member.Seated = seated;
                        h.transform.position = seated;
                        if (!SeatCurrent(current, member) || h.AnimationControlVersion != owned) return;
                        body.position = seated;
                    }
                }
                s.ReportFlow("flea", current.Kind + " eliminated after landing; active="
                    + SurvivorCount(current), p.Index + 1);
            }
        }

        /// <summary>
        /// Example: if the previous seat set the baseline plus frozen X and Y, and the same body
        /// still carries exactly that set, the previous baseline is returned. Any other combination
        /// returns the observed constraints.
        /// </summary>
        internal static RigidbodyConstraints2D SeatBaseline(RigidbodyConstraints2D observed,
            bool sameBody, RigidbodyConstraints2D previousSeat,
            RigidbodyConstraints2D previousBaseline)
        {
            // When the same body still carries the previous seat's constraints,
            // keep that seat's baseline instead of treating the seat as the baseline.
            return sameBody && observed == previousSeat ? previousBaseline : observed;
        }

        /// <summary>
        /// sameBody needs an earlier claim for the same slot, with a current identity, the same
        /// slot object and its position still held. SeatConstraints adds frozen X and Y to the
        /// observed set, and the new claim replaces any earlier one for the slot.
        /// </summary>
        private void ClaimPhysicalSeat(Member member, RigidbodyConstraints2D observed)
        {
            Member previous;
            bool sameBody = physicalSeats.TryGetValue(member.Player.Index, out previous)
                && previous.Identity.Current && previous.Player == member.Player && previous.PositionHeld;
            member.PreviousConstraints = SeatBaseline(observed, sameBody,
                previous != null ? previous.SeatConstraints : 0,
                previous != null ? previous.PreviousConstraints : 0);
            member.SeatConstraints = observed | RigidbodyConstraints2D.FreezePositionX
                | RigidbodyConstraints2D.FreezePositionY;
            member.PositionHeld = true;
            physicalSeats[member.Player.Index] = member;
        }

        /// <summary>
        /// Uses reference equality, so an older member of the same slot never counts as owner.
        /// </summary>
        private bool OwnsPhysicalSeat(Member member)
        {
            Member claim;
            return physicalSeats.TryGetValue(member.Player.Index, out claim) && object.ReferenceEquals(claim, member);
        }

        /// <summary>
        /// Removes the slot entry only when this member owns it, so a newer claim is left in place.
        /// </summary>
        private void ForgetPhysicalSeat(Member member)
        {
            if (OwnsPhysicalSeat(member)) physicalSeats.Remove(member.Player.Index);
            member.PositionHeld = false;
        }

        /// <summary>
        /// True while no newer round has started and round is either null or this one. A cleared
        /// round therefore still counts until the next round begins.
        /// </summary>
        private bool RoundStateCurrent(Round previous)
        {
            return roundEpoch == previous.Epoch && (round == null || object.ReferenceEquals(round, previous));
        }

        /// <summary>
        /// round is nulled before seats are released, so any re-entrant code sees no live round.
        /// </summary>
        internal void Clear()
        {
            Round leaving = round; round = null;
            if (leaving != null) ReleaseSeats(leaving);
        }

        /// <summary>
        /// The live round object itself, opaque to callers and compared by reference.
        /// </summary>
        internal object RecoveryTicket { get { return round; } }
        // A ticket is owned only when it is this exact live round.
        internal bool OwnsControlTicket(object ticket) { return ticket != null && round == ticket; }
        /// <summary>
        /// Does nothing unless the ticket is a Round; RecoverRound then ignores it unless it is
        /// still the live round.
        /// </summary>
        internal void RecoverNativeState(object ticket, string reason)
        {
            var current = ticket as Round;
            if (current != null) RecoverRound(current, reason);
        }
        internal void Recover(string reason) { Round current = round; if (current != null) RecoverRound(current, reason); }
        /// <summary>
        /// Clears first, so seats are released and no round is live. Then, for each member whose
        /// recorded version still equals HeroController.ControlVersion, it regains control if still
        /// relinquished and restorable. It stops once a newer round exists, and a failure for one
        /// member is reported without stopping the others.
        /// </summary>
        private void RecoverRound(Round previous, string reason)
        {
            if (round != previous) return; Clear();
            s.ReportFlow("flea", previous.Kind + " recovery: " + reason, 0);
            foreach (Member member in previous.Members.Values)
            {
                if (!RoundStateCurrent(previous)) return;
                if (!Available(member)) continue;
                int? owned = member.OwnedControl;
                if (owned == null) continue;
                int version = owned.Value; PlayerSlot player = member.Player;
                try
                {
                    using (s.Context.Enter(player))
                    {
                        if (!RoundStateCurrent(previous)) return; if (!Available(member)) continue;
                        if (HeroController.ControlVersion == version
                            && player.Hero.controlReqlinquished
                            && RecoveryControls.CanRestore(player)) player.Hero.RegainControl(false);
                    }
                }
                catch (Exception ex) { s.ReportFlow("flea", "control recovery: " + ex.GetBaseException().Message, player.Index + 1); }
            }
        }
        /// <summary>
        /// Forgets the remembered bounce pad as well, so a new room never reuses an old point.
        /// </summary>
        internal void ResetRoom() { Clear(); bouncePad = null; }
        /// <summary>
        /// Marks the member retired, so it stops counting everywhere, and gives back its seat.
        /// </summary>
        internal void Retire(PlayerSlot p)
        {
            Round current = round;
            Member member;
            if (current == null || !TryMember(current, p, out member)) return;
            member.Retired = true;
            ReleaseSeat(current, member);
        }

        private void ReleaseSeats(Round previous)
        {
            foreach (Member member in previous.Members.Values) ReleaseSeat(previous, member);
        }

        /// <summary>
        /// Locked and Releasing make this a no-op on repeat or re-entrant calls. It unfreezes the
        /// body, moves it back to its standing point if it has not moved, returns animation control
        /// and removes the input blocker.
        /// </summary>
        private void ReleaseSeat(Round previous, Member member)
        {
            if (member.Releasing || !member.Locked) return;
            // A stale member or a missing hero only drops its seat claim.
            if (!member.Identity.Current || !member.Player.Hero)
            { ForgetPhysicalSeat(member); return; }
            member.Releasing = true;
            try
            {
                PlayerSlot p = member.Player;
                using (s.Context.Enter(p))
                {
                    // Locked is cleared before any restore, so a re-entrant call returns early.
                    if (!member.Locked || !member.Identity.Current) return; member.Locked = false;
                    Rigidbody2D body = p.Hero.Body;
                    try
                    {
                        if (member.PositionHeld && body && OwnsPhysicalSeat(member))
                        {
                            // Restore the constraints only if they are still the seat's own.
                            if (body.constraints == member.SeatConstraints) body.constraints = member.PreviousConstraints;
                            // The hero is moved back only if it is still within 0.05 units of
                            // Seated, since 0.0025 is that distance squared.
                            if (member.Identity.Current && OwnsPhysicalSeat(member) && RoundStateCurrent(previous)
                                && (p.Hero.transform.position - member.Seated).sqrMagnitude < .0025f)
                            {
                                p.Hero.transform.position = member.Standing;
                                if (member.Identity.Current && OwnsPhysicalSeat(member) && RoundStateCurrent(previous)) body.position = member.Standing;
                            }
                        }
                        // Animation control is handed back with the version taken when sitting.
                        if (member.Identity.Current && member.Animation is int owned) p.Hero.StartAnimationControl(owned);
                    }
                    finally
                    {
                        // The blocker is removed even if restoring constraints, position or
                        // animation threw.
                        if (member.Identity.Current)
                        {
                            p.Hero.RemoveInputBlocker(member);
                            if (member.Identity.Current && RoundStateCurrent(previous)) p.Actions.ClearInputState();
                            if (member.Identity.Current && RoundStateCurrent(previous)) Array.Clear(p.Queue, 0, p.Queue.Length);
                        }
                    }
                }
            }
            catch (Exception ex) { s.ReportFlow("flea", "round control cleanup: " + ex.GetBaseException().Message, member.Player.Index + 1); }
            finally
            {
                // The seat claim is dropped once unlocked or stale. A member still locked with a
                // current identity keeps its claim.
                if (!member.Locked || !member.Identity.Current) ForgetPhysicalSeat(member);
                member.Releasing = false;
            }
        }
    }
}
