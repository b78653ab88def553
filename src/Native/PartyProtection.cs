/*
 * Gives local players damage immunity by registering Token objects as sources with the game's
 * HeroInvincibilitySource, and keeps one optional timed grace token per player slot that counts
 * down only during gameplay. Each token remembers the session and actor handle it was made for, so
 * Covers and Current let grace handling and Purge drop tokens whose actor is no longer current or
 * registered. Disposing a token goes through Release, which takes it out of the game's
 * invincibility set and the local list even if the removal callback throws. RecoveryBackend
 * declares the hooks a respawn implementation supplies, with defaults for optional landing and
 * blink behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using GlobalEnums;
using Cyrorix.Silksong.Core;
using TeamCherry.Cinematics;

namespace Cyrorix.Silksong.Native
{
    internal sealed class PartyProtection : IDisposable
    {
        /// <summary>
        /// Reads the game's static MANAGED_SOURCES set so Release can drop a token from it
        /// directly, even when the remove callback failed.
        /// </summary>
        private static readonly FieldAccess.StaticField<System.Collections.Generic.HashSet<object>> Sources =
            FieldAccess.Static<System.Collections.Generic.HashSet<object>>(typeof(HeroInvincibilitySource), "MANAGED_SOURCES");
        private readonly LocalSession s;
        private readonly Action<object> remove;
        private readonly System.Collections.Generic.List<Token> tokens = new System.Collections.Generic.List<Token>();
        /// <summary>
        /// Both arrays are indexed by PlayerSlot.Index, so they hold eight slots and an index
        /// outside 0 to 7 throws.
        /// </summary>
        private readonly Token[] grace = new Token[8];
        private readonly double[] remaining = new double[8];
        internal string LastError = "";

        internal PartyProtection(LocalSession session, Action<object> remove = null)
        {
            s = session;
            this.remove = remove ?? delegate(object source) { HeroInvincibilitySource.Remove(source); };
        }

        internal sealed class Token : IDisposable
        {
            private PartyProtection owner;
            internal readonly ActorHandle Handle;
            internal readonly bool Grace;

            internal Token(PartyProtection owner, ActorHandle handle, bool grace)
            {
                this.owner = owner;
                Handle = handle;
                Grace = grace;
            }

            /// <summary>
            /// A token covers a player only while it is undisposed, belongs to this exact session
            /// object, matches the slot's Handle, and the session still reports the slot as
            /// current.
            /// </summary>
            internal bool Covers(LocalSession session, PlayerSlot player)
            {
                return owner != null && ReferenceEquals(owner.s, session) && Handle == player.Handle &&
                    session.IsCurrent(player);
            }

            internal bool Current
            {
                get
                {
                    HeroController _;
                    // Only the registry lookup is checked here, not IsCurrent, so Purge keeps
                    // tokens whose actor is still registered.
                    return owner != null && owner.s.Registry.TryGet(Handle, out _);
                }
            }

            public void Dispose()
            {
                PartyProtection owner = this.owner;
                if (owner == null) return;
                // Clearing owner before Release means a second Dispose returns early, so Release
                // runs once per token.
                this.owner = null;
                owner.Release(this);
            }
        }

        internal Token Acquire(PlayerSlot p)
        {
            return Create(p, false);
        }

        private Token Create(PlayerSlot p, bool grace)
        {
            if (!s.IsCurrent(p))
                throw new InvalidOperationException("Protection requires a current actor.");
            Token token = new Token(this, p.Handle, grace);
            // The token is listed before Add so that, if Add throws, Dispose can still remove it
            // through Release before the exception is rethrown.
            tokens.Add(token);
            try
            {
                HeroInvincibilitySource.Add(token);
                return token;
            }
            catch
            {
                token.Dispose();
                throw;
            }
        }

        private void Release(Token source)
        {
            // Callback exceptions are stored in LastError instead of propagating, and the nested
            // finally blocks still remove the token from the game set and from tokens.
            try { remove(source); }
            catch (Exception e) { LastError = e.ToString(); }
            finally
            {
                try { Sources.Get().Remove(source); }
                finally { tokens.Remove(source); }
            }
        }

        internal void Grant(PlayerSlot p, double seconds)
        {
            if (!Core.PartyMath.Finite(seconds) || seconds <= 0) return;
            int i = p.Index;
            // A new grace token is made only when the slot has none or its token no longer covers
            // this player, and the stale one is disposed first.
            if (grace[i] == null || !grace[i].Covers(s, p))
            {
                if (grace[i] != null) grace[i].Dispose();
                grace[i] = Create(p, true);
                remaining[i] = 0;
            }
            // Keeps the longer of the time left and the new request capped at 10 seconds: 3 s left
            // plus Grant(12) gives 10, while 8 s left plus Grant(2) stays 8.
            remaining[i] = Math.Max(remaining[i], Core.PartyMath.Clamp(seconds, 0, 10));
        }
        internal double Remaining(PlayerSlot p) { return grace[p.Index] != null && grace[p.Index].Covers(s, p) ? remaining[p.Index] : 0; }
        internal void Advance(PlayerSlot p, double delta, bool gameplay)
        {
            int i = p.Index;
            Token token = grace[i];
            if (token == null) return;
            if (!token.Covers(s, p)) { Clear(p); return; }
            // Outside gameplay the timer pauses, though a token that stopped covering the player
            // has already been cleared above.
            if (!gameplay || !Core.PartyMath.Finite(delta) || delta <= 0) return;
            remaining[i] = Math.Max(0, remaining[i] - delta);
            // The small threshold treats floating-point residue as expired, so 0.5 s minus two
            // 0.25 s steps clears the token.
            if (remaining[i] <= 0.000001) Clear(p);
        }
        internal void Clear(PlayerSlot p)
        {
            int i = p.Index;
            Token token = grace[i];
            // The slot is emptied before Dispose so it stays reset even if disposal throws.
            grace[i] = null;
            remaining[i] = 0;
            if (token != null) token.Dispose();
        }
        internal void Purge()
        {
            // Walks backwards because Dispose removes the token from tokens through Release.
            for (int i = tokens.Count - 1; i >= 0; --i)
                if (!tokens[i].Current) tokens[i].Dispose();
        }
        /// <summary>
        /// The remaining array is cloned so callers cannot change the live timers.
        /// </summary>
        internal object Snapshot() { return new { sources = tokens.Count, graceSeconds = (double[])remaining.Clone(), error = LastError }; }
        public void Dispose()
        {
            // Grace slots are reset without disposing here; the next loop disposes every listed
            // token, grace ones included, newest first.
            for (int i = 0; i < grace.Length; ++i) { grace[i] = null; remaining[i] = 0; }
            while (tokens.Count > 0) tokens[tokens.Count - 1].Dispose();
        }
    }

    internal abstract class RecoveryBody
    {
        internal abstract void Hold();
        internal abstract void Release(bool completed);
    }
    /// <summary>
    /// Every backend must supply the abstract members; the virtual ones default to reusing
    /// Advancing, reporting false or null, or taking the slot's own silk maximum.
    /// </summary>
    internal abstract class RecoveryBackend
    {
        internal abstract bool Available(PlayerSlot p);
        internal abstract RecoveryBody Prepare(PlayerSlot p);
        internal abstract bool Advancing(PlayerSlot p);
        internal abstract bool Landing(PlayerSlot p, bool hazard, out Vector3 point);
        internal virtual bool AdvancingKnockout(PlayerSlot p) { return Advancing(p); }
        internal virtual bool VisibleWakeClock(PlayerSlot p) { return false; }
        internal virtual bool AdvancingHazard(PlayerSlot p) { return Advancing(p); }
        internal virtual void NotifyHazardPrepared(PlayerSlot p) { }
        internal virtual bool ConfirmedSteamPeer(PlayerSlot p) { return false; }
        /// <summary>
        /// A non-emergency impact is handled as a hazard Landing; an emergency one goes to
        /// EmergencyLanding, which by default fails with a zero point.
        /// </summary>
        internal virtual bool CentipedeLanding(PlayerSlot p, Vector2 impact, bool emergency, out Vector3 point)
        {
            if (!emergency) return Landing(p, true, out point);
            return EmergencyLanding(p, out point);
        }
        internal virtual bool BenchLanding(PlayerSlot bench, PlayerSlot actor, out Vector3 point) { point = new Vector3(); return false; }
        internal abstract void Restore(PlayerSlot p, Vector3 point, bool hazard);
        internal virtual void Reveal(PlayerSlot p) { }
        internal abstract void LeavingScene(PlayerSlot p, bool hazard);
        internal virtual bool EmergencyLanding(PlayerSlot p, out Vector3 point) { point = new Vector3(); return false; }
        internal virtual RecoveryBlink Blink(PlayerSlot p) { return null; }
        internal virtual bool BlinkAllowed(PlayerSlot p) { return true; }
        internal virtual string LandingSource(PlayerSlot p) { return "backend"; }
        internal virtual int SilkCapacity(PlayerSlot p) { return p.SilkMaximum; }
    }
}
