/*
 * Runs the reveal of a rescued player. Construction takes a reveal lease from the party's
 * appearance and, if the hero's SpriteFlash and all its child flashes resolve to this player,
 * starts a white flash. Show passes opacity values to the lease while the player's identity stays
 * current, and disposes otherwise. Dispose releases the lease and cancels the flash, then clears
 * both references so a second call does nothing more.
 */
using System.Collections.Generic;
using Cyrorix.Silksong.Core;
using UnityEngine;

namespace Cyrorix.Silksong.Native {
    internal sealed class NativeRescueReveal : RescueReveal {
        private static readonly FieldAccess.InstanceField<SpriteFlash, List<SpriteFlash>> Children =
            FieldAccess.Instance<SpriteFlash, List<SpriteFlash>>("children");
        private readonly ActorPreparation identity;
        private PartyAppearance.RevealLease opacity;
        private SpriteFlash flash;
        private SpriteFlash.FlashHandle handle;
        private bool flashing;

        /// <summary>
        /// The identity check runs again after BeginReveal. Any exception disposes whatever was
        /// already acquired and is then rethrown.
        /// </summary>
        internal NativeRescueReveal(LocalSession s, PlayerSlot p) {
            identity = new ActorPreparation(s, p);
            identity.Require();
            try {
                opacity = s.Appearance.BeginReveal(p);
                identity.Require();
                SpriteFlash source = p.Hero.GetComponent<SpriteFlash>();
                if (source && OwnedGraph(s, p, source)) {
                    flash = source;
                    // The returned handle is kept so Dispose can cancel this flash.
                    handle = flash.Flash(Color.white, 1f, 0f, 0f, .4f, 0f, true, 1, -100, true);
                    flashing = true;
                }
            } catch { Dispose(); throw; }
        }

        /// <summary>
        /// Walks the SpriteFlash tree through each flash's private children list. Every node
        /// reached must be live and resolve to this player. Nodes already seen are skipped by
        /// reference, and reaching 128 queued nodes counts as not owned.
        /// </summary>
        private static bool OwnedGraph(LocalSession s, PlayerSlot p, SpriteFlash source) {
            List<SpriteFlash> pending = new List<SpriteFlash> { source };
            HashSet<SpriteFlash> seen = new HashSet<SpriteFlash>(ReferenceComparer<SpriteFlash>.Instance);
            for (int i = 0; i < pending.Count; i++) {
                SpriteFlash current = pending[i];
                if (!current || !ReferenceEquals(s.Resolve(current), p)) return false;
                if (!seen.Add(current)) continue;
                List<SpriteFlash> children = Children.Get(current);
                if (children == null) continue;
                foreach (SpriteFlash child in children) {
                    if (pending.Count >= 128) return false;
                    pending.Add(child);
                }
            }
            return true;
        }

        internal override void Show(float value) {
            // Once the identity is no longer current, Show disposes everything instead of updating
            // opacity.
            if (!identity.Current) { Dispose(); return; }
            opacity?.Show(value);
        }

        /// <summary>
        /// The lease is released first; the finally still cancels the flash and clears the fields
        /// if that release throws.
        /// </summary>
        public override void Dispose() {
            try { if (opacity != null) opacity.Dispose(); }
            finally {
                opacity = null;
                if (flashing) {
                    flashing = false;
                    if (flash) flash.CancelRepeatingFlash(handle);
                }
                flash = null;
            }
        }
    }
}
