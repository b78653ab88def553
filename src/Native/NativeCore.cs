/*
 * Routes the game's slide surfaces between several local players and retires guest player slots.
 * SlideSurfaceRouting keeps one claim per surface naming the player whose hero the surface holds.
 * Its Contact and Scope gates decide whether a patched native call runs, and when it does they
 * open a context lease for that player. Observe records control and animation versions, which
 * later decide whether a managed claim still owns the hero's movement. Disable and Retire cancel
 * the native slide under the owner's context, then clear the hero, contact and grace fields and
 * drop the claim. SlotRemoval issues per-player leave and body tickets, and SlotExit snapshots a
 * guest slot and releases its parts in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native
{
    // A slide surface has one native owner: the player whose hero the surface
    // currently holds. Claims remain small and identity-scoped.
    internal abstract class SlideOwnerBackend
    {
        internal abstract PlayerSlot Owner(SlideSurface surface);
        /// <summary>
        /// A true Retired makes Contact refuse, makes Scope return only its disable flag, and makes
        /// Disable and AllowRelease do nothing.
        /// </summary>
        internal abstract bool Retired(SlideSurface surface);
        internal abstract bool Exists(SlideSurface surface);
        /// <summary>
        /// Cancel and ClearContact are called only by Disable and Retire, always in that order:
        /// Cancel first, then ClearContact if the same owner survived.
        /// </summary>
        internal abstract void Cancel(SlideSurface surface);
        internal abstract void ClearContact(SlideSurface surface);
    }

    internal sealed class SlideSurfaceRouting
    {
        /// <summary>
        /// Owner builds unmanaged claims from the native hero. Contact (on enter) and Observe make
        /// a claim managed, which makes release, teardown and per-frame checks demand control,
        /// animation and gravity ownership. ReleasePending stays true when a Cancel throws, which
        /// blocks contacts and most Scope calls until teardown succeeds. Cleaning stops a claim
        /// from being torn down twice at once.
        /// </summary>
        private sealed class Claim
        {
            internal readonly PlayerSlot Player;
            internal readonly ActorPreparation Identity;
            internal int ControlVersion;
            internal int AnimationVersion;
            internal bool ControlTaken;
            internal bool AnimationTaken;
            internal bool ReleasePending;
            internal bool Cleaning;
            internal bool Managed;
            internal Claim(LocalSession s, PlayerSlot p, bool managed = false)
            {
                Player = p;
                Identity = new ActorPreparation(s, p);
                Managed = managed;
            }
        }
        private readonly LocalSession s;
        private readonly SlideOwnerBackend backend;
        // One pending lifecycle identifies the target slot for a slide. A stale
        // claim is dropped once the surface is idle, so a later slide by another
        // player does not resume the old owner.
        private readonly Dictionary<SlideSurface, Claim> claims = new Dictionary<SlideSurface, Claim>(ReferenceComparer<SlideSurface>.Instance);
        /// <summary>
        /// Holds the text of the last exception caught by Disable; a completed Disable resets it to
        /// empty.
        /// </summary>
        internal string LastError = "";

        internal SlideSurfaceRouting(LocalSession s, SlideOwnerBackend backend = null)
        { this.s = s; this.backend = backend ?? new NativeBackend(s); }
        /// <summary>
        /// Reflective accessors onto the surface's private state: Hero is its native owner, and
        /// Attached, Inside and Grace feed Busy and Query.
        /// </summary>
        static readonly FieldAccess.InstanceField<SlideSurface, HeroController> Hero = FieldAccess.Instance<SlideSurface, HeroController>("hc");
        static readonly FieldAccess.InstanceField<SlideSurface, bool> Attached = FieldAccess.Instance<SlideSurface, bool>("isHeroAttached");
        static readonly FieldAccess.InstanceField<SlideSurface, bool> Inside = FieldAccess.Instance<SlideSurface, bool>("isHeroInside");
        static readonly FieldAccess.InstanceField<SlideSurface, float> Grace = FieldAccess.Instance<SlideSurface, float>("jumpGraceTimeLeft");
        /// <summary>
        /// The game's static list of every slide surface; Tracking, Retire and Query walk it rather
        /// than only the claimed surfaces.
        /// </summary>
        static readonly FieldAccess.StaticField<List<SlideSurface>> Surfaces = FieldAccess.Static<List<SlideSurface>>(typeof(SlideSurface), "_slideSurfaces");

        sealed class NativeBackend : SlideOwnerBackend
        {
            /// <summary>
            /// Open delegates onto the surface's private Cancel and HeroNotInside methods, taking
            /// the surface as first argument.
            /// </summary>
            static readonly Action<SlideSurface> CancelNative = FieldAccess.OpenMethod<Action<SlideSurface>>(typeof(SlideSurface), "Cancel");
            static readonly Action<SlideSurface> ClearNative = FieldAccess.OpenMethod<Action<SlideSurface>>(typeof(SlideSurface), "HeroNotInside");
            readonly LocalSession s;
            internal NativeBackend(LocalSession s) { this.s = s; }
            internal override PlayerSlot Owner(SlideSurface surface)
            { return s.Resolve(Hero.Get(surface)); }
            internal override bool Retired(SlideSurface surface)
            { var hero = Hero.Get(surface); return !ReferenceEquals(hero, null) && (!hero || s.RetiredSource(hero.gameObject)); }
            internal override bool Exists(SlideSurface surface)
            { return surface; }
            internal override void Cancel(SlideSurface surface)
            { CancelNative(surface); }
            internal override void ClearContact(SlideSurface surface)
            { ClearNative(surface); }
        }

        /// <summary>
        /// A surface counts as busy while a hero is attached or inside, or while jump grace
        /// remains; for example, with 0.1 seconds of grace after jumping off, the surface stays
        /// busy until grace reaches 0.
        /// </summary>
        static bool Busy(SlideSurface surface)
        { return Attached.Get(surface) || Inside.Get(surface) || Grace.Get(surface) > 0f; }

        /// <summary>
        /// Keeps an existing claim only while its player is still the native owner and its identity
        /// is current. A mismatched claim survives, with null returned, while the surface is busy
        /// or its cleanup is pending. Once the surface is idle, the stale claim is dropped and an
        /// unmanaged claim is built for the native owner if that player is current. Example: a P2
        /// claim on an idle surface whose hero field is null is removed, and null is returned.
        /// </summary>
        Claim Owner(SlideSurface surface)
        {
            var native = backend.Owner(surface);
            if (claims.TryGetValue(surface, out var owner))
            {
                if (ReferenceEquals(native, owner.Player) && owner.Identity.Current) return owner;
                if (Busy(surface) || owner.ReleasePending || owner.Cleaning) return null;
                claims.Remove(surface);
            }
            if (native == null || !s.IsCurrent(native)) return null;
            owner = new Claim(s, native, false);
            claims[surface] = owner;
            return owner;
        }

        /// <summary>
        /// Gates trigger callbacks coming from source. It returns true with an open lease that the
        /// caller must dispose, or false with a default lease, which means the native call should
        /// be skipped.
        /// </summary>
        internal bool Contact(SlideSurface surface, PlayerSlot source, bool retired, string method, out NativeContext.Lease scope)
        {
            scope = default; // Routine: retired native instances are identity leases, not recoverable faults.
            if (retired || backend.Retired(surface)) return false;
            // A pending or running teardown refuses every contact, so a new slide cannot begin on
            // a surface being released.
            if (claims.TryGetValue(surface, out var cleanup) && (cleanup.ReleasePending || cleanup.Cleaning)) return false;
            var owner = Owner(surface);
            bool busy = Busy(surface);
            // While busy, only the claim's own player gets through; for example, P3 entering a
            // surface P2 is sliding on is refused.
            if (busy && (owner == null || !ReferenceEquals(owner.Player, source))) return false;
            bool enter = method == "OnTriggerEnter2D";
            // Stay and exit callbacks also need ownership, so an idle surface with no claim
            // accepts only enters.
            if (!enter && (owner == null || !ReferenceEquals(owner.Player, source))) return false;
            if (source == null) return enter && !busy; // Native global semantics.
            // A non-null source must be the session's current instance of that slot, requested,
            // ready and free of errors.
            if (!s.IsCurrent(source) || !source.Requested || !source.Ready || source.Error.Length > 0) return false;
            // Release observes the body that is already sliding, even though the
            // ordinary Enter predicate refuses a cutscene or transition.
            if (method != "OnTriggerExit2D"
                && ((source.Hero.cState?.isInCutsceneMovement ?? false)
                    || (source.Hero.cState?.transitioning ?? false)
                    || source.Hero.IsBlocked(GlobalEnums.HeroLockStates.ClampPosition)))
                return false;
            if (enter && !PartySwitches.Eligible(s, source)) return false;
            // An enter on an idle surface replaces any claim with a managed one for source before
            // the native code runs; on a busy surface the existing claim stays.
            if (enter && !busy) claims[surface] = new Claim(s, source, true);
            scope = s.Context.Enter(source);
            return true;
        }

        /// <summary>
        /// Gates lifecycle and per-frame methods under the claim owner's context. OnDisable,
        /// OnDestroy and OnEnable first attempt teardown and return true on every path, so they
        /// always run.
        /// </summary>
        internal bool Scope(SlideSurface surface, string method, out NativeContext.Lease scope)
        {
            scope = default; // Routine: lifecycle guards may observe retired natives normally.
            bool disable = method == "OnDisable" || method == "OnDestroy" || method == "OnEnable";
            if (disable) Disable(surface);
            if (backend.Retired(surface)) return disable;
            // While a release is pending or running, only Cancel still gets a lease; other
            // non-lifecycle methods are skipped.
            if (claims.TryGetValue(surface, out var cleanup) && (cleanup.ReleasePending || cleanup.Cleaning) && method != "Cancel")
                return disable;
            var owner = Owner(surface);
            // Without an owner, an idle surface's Update, FixedUpdate and OnHeroInterrupted run
            // without a lease; a busy unowned surface runs nothing.
            if (owner == null) return disable || (!Busy(surface) && (method == "Update" || method == "FixedUpdate" || method == "OnHeroInterrupted"));
            var p = owner.Player;
            if (method == "OnHeroInterrupted" && !NativeHooks.PersonalNotificationAllowed(s, p)) return false;
            // A managed claim that has taken both control and animation but lost movement
            // ownership is torn down, and the native method is suppressed.
            if ((method == "Update" || method == "FixedUpdate" || method == "JumpOff" || method == "Detach" || method == "OnAnimationCompleted")
                && owner.Managed && owner.ControlTaken && owner.AnimationTaken && !MovementOwned(owner))
            { Disable(surface); return false; }
            if ((method == "Update" || method == "FixedUpdate") && !PartySwitches.Eligible(s, p)) return false;
            scope = s.Context.Enter(p);
            return true;
        }

        internal PlayerSlot NotificationOwner(SlideSurface surface)
        { return Owner(surface)?.Player; }

        /// <summary>
        /// Records what the owner just took, only while that owner is the context player and not
        /// during target selection. Taking control stores the global control version and resets
        /// AnimationTaken, so animation must be observed again after every control take.
        /// </summary>
        internal void Observe(SlideSurface surface, bool control)
        {
            var owner = Owner(surface);
            if (owner == null || !ReferenceEquals(s.Context.Current, owner.Player) || s.Context.IsTargetSelection) return;
            owner.Managed = true;
            if (control)
            { owner.ControlVersion = HeroController.ControlVersion; owner.ControlTaken = true; owner.AnimationTaken = false; }
            else
            { owner.AnimationVersion = owner.Player.Hero.AnimationControlVersion; owner.AnimationTaken = true; }
        }

        /// <summary>
        /// The live global version applies to the context player, or to slot index 0 when no
        /// context is set; any other slot compares against its own stored version.
        /// </summary>
        int ControlVersion(PlayerSlot p)
        { return ReferenceEquals(s.Context.Current, p) || (s.Context.Current == null && p.Index == 0)
            ? HeroController.ControlVersion : p.ControlVersion; }
        /// <summary>
        /// True only while the claim's identity is current, both control and animation have been
        /// taken, the control version is unchanged, and the hero is alive, not down, not exiting,
        /// transitioning, in cutscene movement, carried by a transport or position-clamped.
        /// </summary>
        bool StillOwned(Claim owner)
        {
            var p = owner.Player;
            HeroControllerStates state = p.Hero.cState;
            return owner.Identity.Current && owner.ControlTaken && owner.AnimationTaken
                && ControlVersion(p) == owner.ControlVersion && state != null
                && !p.Down && !p.WaitingForExit && p.Error.Length == 0 && !state.dead
                && !state.hazardDeath && !state.hazardRespawning && !state.transitioning
                && !state.isInCutsceneMovement && s.Transports?.Has(p) != true
                && !p.Hero.IsBlocked(GlobalEnums.HeroLockStates.ClampPosition);
        }
        /// <summary>
        /// Extends StillOwned with an unchanged animation version and no direction-input or
        /// no-gravity lock; Scope and Tracking use it.
        /// </summary>
        bool MovementOwned(Claim owner)
        {
            return StillOwned(owner)
                && owner.Player.Hero.AnimationControlVersion == owner.AnimationVersion
                && !owner.Player.Hero.IsBlocked(GlobalEnums.HeroLockStates.ControlInputDirection)
                && !owner.Player.Hero.IsBlocked(GlobalEnums.HeroLockStates.NoGravity);
        }
        /// <summary>
        /// Decides whether a native release step may run. With no claim, it is allowed only when no
        /// claim is recorded and the surface has no native owner. A managed claim must still be
        /// owned by the context player. Then each kind checks its own locks: for example, Gravity
        /// passes whenever NoGravity is not blocked, even if the animation version changed, while
        /// Collider needs all three checks.
        /// </summary>
        internal bool AllowRelease(SlideSurface surface, SlideReleaseKind kind)
        {
            if (backend.Retired(surface)) return false;
            var owner = Owner(surface);
            if (owner == null) return !claims.ContainsKey(surface) && backend.Owner(surface) == null;
            // An unmanaged claim is guarded by identity only; a managed one also
            // requires that its owner still holds control, animation and gravity.
            if (!owner.Managed) return owner.Identity.Current;
            if (!StillOwned(owner) || !ReferenceEquals(s.Context.Current, owner.Player) || s.Context.IsTargetSelection) return false;
            var hero = owner.Player.Hero;
            return kind switch
            {
                SlideReleaseKind.Animation => hero.AnimationControlVersion == owner.AnimationVersion
                    && !hero.IsBlocked(GlobalEnums.HeroLockStates.ControlInputDirection),
                SlideReleaseKind.Gravity => !hero.IsBlocked(GlobalEnums.HeroLockStates.NoGravity),
                SlideReleaseKind.Collider => hero.AnimationControlVersion == owner.AnimationVersion
                    && !hero.IsBlocked(GlobalEnums.HeroLockStates.ControlInputDirection)
                    && !hero.IsBlocked(GlobalEnums.HeroLockStates.NoGravity),
                _ => true
            };
        }

        /// <summary>
        /// Reports whether p currently rides an attached, live surface through a claim that still
        /// owns its movement; an inactive, suspended or disconnected slot is never tracking.
        /// </summary>
        internal bool Tracking(PlayerSlot p)
        {
            if (!s.IsCurrent(p) || !p.Requested || !p.Ready || p.Suspended || !p.Connected) return false;
            foreach (var surface in Surfaces.Get())
                if (backend.Exists(surface) && !backend.Retired(surface) && Attached.Get(surface)
                    && Owner(surface) is Claim owner && ReferenceEquals(owner.Player, p)
                    && MovementOwned(owner)) return true;
            return false;
        }

        /// <summary>
        /// Tears down a managed claim only when the surface is busy or a release is pending, so
        /// idle surfaces and unmanaged claims are left alone.
        /// </summary>
        internal void Disable(SlideSurface surface)
        {
            var owner = Owner(surface);
            if (owner == null || !owner.Managed || backend.Retired(surface)) return;
            if (owner.Cleaning || (!Busy(surface) && !owner.ReleasePending)) return;
            // Cleaning makes a nested Disable or Retire on the same claim return at once; the
            // finally block always resets it.
            owner.Cleaning = true;
            try
            {
                // Cancel runs first; the remaining fields are cleared only when
                // that teardown completed for the still-current owner.
                using (s.Context.Enter(owner.Player))
                {
                // ReleasePending brackets Cancel, so if Cancel throws the flag stays set and
                // blocks new contacts until a later teardown retries.
                if (Attached.Get(surface) || owner.ReleasePending)
                { owner.ReleasePending = true; backend.Cancel(surface); owner.ReleasePending = false; }
                // If Cancel changed the owner or invalidated the identity, the fields and the
                // claim are left for the new state.
                if (!owner.Identity.Current || !ReferenceEquals(backend.Owner(surface), owner.Player)) return;
                backend.ClearContact(surface);
                // Zeroing grace and nulling the hero makes Busy false and the native owner null,
                // so Owner will not rebuild the claim.
                Grace.Set(surface, 0f);
                Hero.Set(surface, null);
                claims.Remove(surface);
                LastError = "";
                }
            }
            catch (Exception ex) { owner.ReleasePending = true; LastError = ex.ToString(); }
            finally { owner.Cleaning = false; }
        }
        /// <summary>
        /// Forget and Clear drop claims without any native teardown.
        /// </summary>
        internal void Forget(SlideSurface surface)
        { claims.Remove(surface); }

        internal void Clear()
        { claims.Clear(); }

        /// <summary>
        /// Releases every surface whose native owner is p. Each failure is recorded and the loop
        /// continues, so one bad surface does not stop the others; the recorded errors go to
        /// errors.Throw after the loop.
        /// </summary>
        internal void Retire(PlayerSlot p)
        {
            var swept = new HashSet<SlideSurface>(claims.Keys, ReferenceComparer<SlideSurface>.Instance);
            // A native surface can acquire an owner without a claim here, so
            // retirement sweeps the native list as well as the managed claims.
            foreach (var surface in Surfaces.Get()) swept.Add(surface);
            var errors = new RoutineErrors();
            foreach (var surface in swept)
            {
                if (!backend.Exists(surface) || !ReferenceEquals(backend.Owner(surface), p)) continue;
                // Owner returns null while another player's stale claim still blocks a busy
                // surface, and such a surface is skipped.
                var claim = Owner(surface);
                if (claim == null || !claim.Identity.Current || claim.Cleaning) continue;
                claim.Cleaning = true;
                try
                {
                    using (s.Context.Enter(p))
                    {
                    if (Attached.Get(surface) || claim.ReleasePending)
                    { claim.ReleasePending = true; backend.Cancel(surface); claim.ReleasePending = false; }
                    // When ownership moved during Cancel, the claim is kept and the fields are not
                    // cleared.
                    if (!claim.Identity.Current || !ReferenceEquals(backend.Owner(surface), p)) continue;
                    backend.ClearContact(surface); Grace.Set(surface, 0f); Hero.Set(surface, null);
                    claims.Remove(surface);
                }
                }
                catch (Exception x) { claim.ReleasePending = true; errors.Add(x); }
                finally { claim.Cleaning = false; }
            }
            errors.Throw("Native slope rider retirement failed.");
        }

        /// <summary>
        /// Answers the surface-state getters for the context player, or for the primary player when
        /// no context is set. It always returns true: result is true when a live surface owned by
        /// that player has the hero inside (get_IsHeroInside), attached (get_IsHeroSliding) or, for
        /// any other name, positive grace.
        /// </summary>
        internal bool Query(string name, out bool result)
        {
            result = false;
            var p = s.Context.Current ?? s.Primary;
            if (!s.IsCurrent(p)) return true; // not ours: unchanged
            foreach (var surface in Surfaces.Get())
                if (backend.Exists(surface) && !backend.Retired(surface) && Owner(surface) is Claim owner
                    && ReferenceEquals(owner.Player, p) && (name == "get_IsHeroInside" ? Inside.Get(surface)
                        : name == "get_IsHeroSliding" ? Attached.Get(surface) : Grace.Get(surface) > 0f))
                { result = true; break; }
            return true;
        }
    }

    // Only guest slots are retired here; each releases its memory, story
    // equipment, input actions and excluded device in separate phases.
    internal abstract class SlotExitBackend
    {
        /// <summary>
        /// Each call performs one SlotExitPhase; SlotExit records a throw as an error and treats
        /// the phase as failed.
        /// </summary>
        internal abstract void Apply(PlayerSlot player, SlotExitPhase phase,
            HeroActions actions, HeroActions primaryActions, InControl.InputDevice device);
    }

    // A leave and a body removal may be in progress for one player; each
    // holds its own ticket, and a pending body removal blocks new ones.
    internal sealed class SlotRemoval
    {
        /// <summary>
        /// Holds each player's pending leave and body tickets; an entry is removed once both are
        /// null.
        /// </summary>
        readonly Dictionary<PlayerSlot, (Ticket Leave, Ticket Body)> active = new Dictionary<PlayerSlot, (Ticket, Ticket)>(ReferenceComparer<PlayerSlot>.Instance);
        internal bool Active(PlayerSlot player)
        { return active.ContainsKey(player); }
        internal Ticket BeginLeave(PlayerSlot player)
        { return Begin(player, false); }
        internal Ticket BeginBody(PlayerSlot player)
        { return Begin(player, true); }
        /// <summary>
        /// Returns null when refused, so callers must check. A pending body refuses everything, and
        /// a pending leave refuses only another leave. Example: with a leave open, BeginBody
        /// succeeds, after which both BeginLeave and BeginBody return null.
        /// </summary>
        Ticket Begin(PlayerSlot player, bool body)
        {
            active.TryGetValue(player, out var pair);
            if (pair.Body != null || (!body && pair.Leave != null)) return null;
            var ticket = new Ticket(this, player, body);
            if (body) pair.Body = ticket; else pair.Leave = ticket;
            active[player] = pair;
            return ticket;
        }
        /// <summary>
        /// A ticket that no longer matches the recorded one changes nothing.
        /// </summary>
        void End(PlayerSlot player, Ticket ticket, bool body)
        {
            if (!active.TryGetValue(player, out var pair)) return;
            if (body)
            { if (!ReferenceEquals(pair.Body, ticket)) return; pair.Body = null; }
            else
            { if (!ReferenceEquals(pair.Leave, ticket)) return; pair.Leave = null; }
            if (pair.Leave == null && pair.Body == null) active.Remove(player); else active[player] = pair;
        }
        internal sealed class Ticket : IDisposable
        {
            SlotRemoval owner; readonly PlayerSlot player; readonly bool body;
            internal Ticket(SlotRemoval owner, PlayerSlot player, bool body)
            { this.owner = owner; this.player = player; this.body = body; }
            public void Dispose()
            { var o = owner; if (o == null) return; owner = null; o.End(player, this, body); }
        }
    }

    /// <summary>
    /// Captures a guest slot's session, handle, hero, data, actions, device and ownership flags
    /// when built; every release phase checks the slot still matches that snapshot.
    /// </summary>
    internal sealed class SlotExit
    {
        readonly LocalSession session, active;
        readonly PlayerSlot player;
        readonly ActorHandle handle;
        readonly HeroController hero;
        readonly PlayerData data;
        readonly HeroActions actions, primaryActions;
        readonly InControl.InputDevice device;
        readonly bool owned, excluded;
        readonly SlotExitBackend backend;

        internal SlotExit(LocalSession session, PlayerSlot player)
            : this(session, player, new NativeBackend(session)) { }

        internal SlotExit(LocalSession session, PlayerSlot player, SlotExitBackend backend)
        {
            // Only indexes 1 to 7 are accepted, so the primary slot 0 is never retired here.
            if (player.Index < 1 || player.Index > 7) throw new ArgumentOutOfRangeException(nameof(player));
            this.session = session;
            this.player = player;
            this.backend = backend;
            active = LocalSession.Active;
            handle = player.Handle;
            hero = player.Hero;
            data = player.Data;
            actions = player.Actions;
            primaryActions = session.Primary.Actions;
            device = player.Device;
            owned = player.OwnsActions;
            excluded = player.ExcludedDeviceAdded;
        }

        /// <summary>
        /// afterBody also accepts a slot whose hero is gone, but only once its handle is no longer
        /// current in the registry.
        /// </summary>
        bool Current(bool afterBody = false)
        {
            return ReferenceEquals(LocalSession.Active, active)
                && ReferenceEquals(session.Slots[player.Index], player)
                && player.Handle == handle
                && ReferenceEquals(player.Data, data)
                && ReferenceEquals(player.Actions, actions)
                && ReferenceEquals(player.Device, device)
                && ReferenceEquals(session.Primary.Actions, primaryActions)
                && (ReferenceEquals(player.Hero, hero) || afterBody && player.Hero == null && !session.Registry.IsCurrent(handle));
        }

        /// <summary>
        /// Throws when the slot no longer matches the snapshot, including its action ownership or
        /// excluded-device flag.
        /// </summary>
        internal void Require()
        {
            if (!Current() || player.OwnsActions != owned || player.ExcludedDeviceAdded != excluded)
                throw Changed();
        }

        static InvalidOperationException Changed()
        {
            return new InvalidOperationException("La retirada se interrumpió porque cambió la plaza o sus controles.");
        }

        /// <summary>
        /// Runs retire, then releases memory, story equipment, profile flags, input actions and the
        /// device, in that order. Each step needs a passing Check, and the first failed Check skips
        /// everything after it. The final status and error text are written only if every Check
        /// passed.
        /// </summary>
        internal void RetireAndRelease(Action retire)
        {
            Require();
            var errors = new RoutineErrors();
            bool stale = false, inputReleased = false;
            // A failure in retire is recorded; the release still proceeds while
            // the slot and its controls are unchanged.
            try { retire(); } catch (Exception e) { errors.Add(e); }
            if (Check())
            {
                Apply(SlotExitPhase.Memory);
                if (Check())
                {
                    Apply(SlotExitPhase.Story);
                    if (Check())
                    {
                        player.ProfileLoaded = false; player.DeferredProfile = null;
                        if (owned)
                        {
                            // Owned actions that are missing or shared with the primary player
                            // record a change, and the input steps are skipped.
                            if (!player.OwnsActions || actions == null || ReferenceEquals(actions, primaryActions))
                                errors.Add(Changed());
                            else
                            {
                                Apply(SlotExitPhase.DisableInput);
                                // DestroyInput is attempted even when DisableInput failed.
                                // OwnsActions is cleared only when both the destroy and the
                                // following Check succeed, and inputReleased makes later Checks
                                // expect false.
                                if (Check() && Apply(SlotExitPhase.DestroyInput) && Check())
                                { player.OwnsActions = false; inputReleased = true; }
                            }
                        }
                        if (Check())
                        {
                            // A device that was never excluded is simply reset; an excluded one is
                            // reset only if its removal from the primary exclusions succeeded.
                            bool releaseDevice = !excluded;
                            if (excluded)
                            {
                                if (!player.ExcludedDeviceAdded || primaryActions == null)
                                    errors.Add(Changed());
                                else releaseDevice = Apply(SlotExitPhase.ReleaseDevice);
                            }
                            if (Check())
                            {
                                if (releaseDevice)
                                { player.ExcludedDeviceAdded = false; player.Device = InControl.InputDevice.Null; }
                                player.Down = player.Suspended = false;
                                var failure = errors.Result("Slot exit cleanup failed.");
                                // The slot error keeps only the base exception's message, and the
                                // status names the slot one-based: index 1 gives P2.
                                player.Error = failure == null ? "" : "Retirada incompleta: " + failure.GetBaseException().Message;
                                session.Status = failure == null ? "P" + (player.Index + 1) + " retirado."
                                    : "P" + (player.Index + 1) + ": retirada incompleta; revisa el registro.";
                            }
                        }
                    }
                }
            }
            // Errors recorded from retire and from every phase go to errors.Throw only after the
            // slot state has been written.
            errors.Throw("Slot exit cleanup failed.");

            // Once stale, Check stays false without adding more errors; action ownership is
            // expected to be false after the input release, and the original value before it.
            bool Check()
            {
                if (stale)
                    return false;
                if (Current(true) && player.OwnsActions == (!inputReleased && owned)
                    && player.ExcludedDeviceAdded == excluded)
                    return true;
                stale = true;
                errors.Add(Changed());
                return false;
            }

            bool Apply(SlotExitPhase phase)
            {
                try
                {
                    backend.Apply(player, phase, actions, primaryActions, device);
                    return true;
                }
                catch (Exception x) { errors.Add(x); return false; }
            }
        }

        sealed class NativeBackend : SlotExitBackend
        {
            readonly LocalSession session;
            internal NativeBackend(LocalSession session) { this.session = session; }
            internal override void Apply(PlayerSlot player, SlotExitPhase phase,
                HeroActions actions, HeroActions primaryActions, InControl.InputDevice device)
            {
                switch (phase)
                {
                    case SlotExitPhase.Memory: session.Memories.Forget(player); break;
                    case SlotExitPhase.Story: session.StoryEquipment.Forget(player); break;
                    // A missing action set raises the same exception as a changed slot.
                    case SlotExitPhase.DisableInput: (actions ?? throw Changed()).Enabled = false; break;
                    case SlotExitPhase.DestroyInput: (actions ?? throw Changed()).Destroy(); break;
                    case SlotExitPhase.ReleaseDevice: (primaryActions ?? throw Changed()).ExcludeDevices.Remove(device); break;
                    default: throw new ArgumentOutOfRangeException(nameof(phase));
                }
            }
        }
    }
}
