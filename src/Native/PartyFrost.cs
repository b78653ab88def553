/*
 * Keeps, per player, a record of the cold zones that player's hero body is inside, and adds a
 * zone's entry chill to the hero only when the zone is newly added to that record. Sample rebuilds
 * the record by scanning in two passes: it first drops recorded zones the body has left or that
 * are disabled, then adds active zones from the global region list that now contain the body.
 * AcceptedEntry adds one zone through the same add-and-apply step. ForgetExit, ForgetRegion,
 * Retire and Clear only remove records. Each record is bound to one actor handle and body, and
 * binding a different pair wipes it.
 */
using BepInEx;
using GlobalEnums;
using HarmonyLib;
using InControl;
using Cyrorix.Silksong.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cyrorix.Silksong.Native
{
    // Tracks, per player body, the frost regions that body is inside, so a region's entry frost
    // is applied once per entry. An exit forgets the region only for the body that left it.
    sealed class PartyFrost
    {
        /// <summary>
        /// Read only by ApplyEntry, to get a zone's per-entry amount through a named field
        /// accessor.
        /// </summary>
        static readonly FieldAccess.InstanceField<FrostRegion, float> EnterAmount =
            FieldAccess.Instance<FrostRegion, float>("addOnEnter");
        static readonly FieldAccess.InstanceField<HeroController, float> AmountField =
            FieldAccess.Instance<HeroController, float>("frostAmount");

        readonly LocalSession s;
        /// <summary>
        /// Indexed by PlayerSlot.Index, so every index passed in must be 0 to 7.
        /// </summary>
        readonly Contacts[] inside = new Contacts[8];
        internal PartyFrost(LocalSession s)
        {
            this.s = s;
            for (int i = 0; i < this.inside.Length; i++) this.inside[i] = new Contacts();
        }

        internal static bool Contains(FrostRegion region, GameObject body)
        {
            foreach (GameObject b in ((TrackTriggerObjects)region).InsideGameObjects)
                if ((object)b == body) return true;
            return false;
        }

        /// <summary>
        /// Yields 0 when the slot has no hero; Unity's bool conversion also treats a destroyed hero
        /// as absent.
        /// </summary>
        internal static float Amount(PlayerSlot p) { return p.Hero ? AmountField.Get(p.Hero) : 0f; }

        internal void Sample(PlayerSlot p)
        {
            if (!s.IsCurrent(p) || !p.Alive || p.Suspended || p.Hero.cState.isTriggerEventsPaused) return;
            Contacts contacts = inside[p.Index];
            // A nested call for the same player during a scan returns at once, so Scan is never
            // changed while it is being enumerated.
            if (contacts.Sampling) return;
            HeroController hero = p.Hero; GameObject body = hero.gameObject;
            ActorHandle handle = p.Handle; ActorPreparation identity = new ActorPreparation(s, p);
            // Checked again after each step that may run other code; if the record was rebound or
            // the player became ineligible, the scan stops and the finally block still clears Scan
            // and Sampling.
            bool Current()
            {
                return contacts.Matches(handle, body)
                    && identity.Current && p.Alive && !p.Suspended
                    && !hero.cState.isTriggerEventsPaused;
            }
            contacts.Bind(handle, body); contacts.Sampling = true;
            try
            {
                // Iterates a copy so that removing from Regions inside the loop does not
                // invalidate the enumeration.
                contacts.Scan.AddRange(contacts.Regions);
                foreach (FrostRegion region in contacts.Scan)
                {
                    // A null, destroyed or disabled zone counts as not inside, so it is removed
                    // below.
                    bool inside = region && region.isActiveAndEnabled && Contains(region, body);
                    if (!Current()) return;
                    if (!inside || !region || !region.isActiveAndEnabled) contacts.Regions.Remove(region);
                }
                contacts.Scan.Clear();
                // A snapshot of the global list, so changes to it during ApplyEntry cannot break
                // this loop.
                contacts.Scan.AddRange(FrostRegion.FrostRegions);
                foreach (FrostRegion region in contacts.Scan)
                {
                    if (!Current()) return;
                    if (!region || !region.isActiveAndEnabled || contacts.Regions.Contains(region)) continue;
                    if (!Contains(region, body)) continue;
                    // Contains may run Unity code, so eligibility and the zone's state are checked
                    // again before applying.
                    if (!Current()) return;
                    if (!region || !region.isActiveAndEnabled) continue;
                    // Add returns false for a zone already recorded (for example one AcceptedEntry
                    // added earlier), so the chill is not applied twice.
                    if (contacts.Regions.Add(region)) ApplyEntry(hero, region);
                }
            }
            finally { contacts.Scan.Clear(); contacts.Sampling = false; }
        }

        /// <summary>
        /// Ignored unless the body is this slot's current hero object; Bind resets the record first
        /// if the handle or body changed, so the zone then counts as a fresh entry.
        /// </summary>
        internal void AcceptedEntry(PlayerSlot p, FrostRegion region, GameObject body)
        {
            if (!p.Requested || !s.IsCurrent(p) || !p.Alive || p.Suspended
                || !region || !region.isActiveAndEnabled) return;
            HeroController hero = p.Hero;
            if ((object)hero.gameObject != body || hero.cState.isTriggerEventsPaused) return;
            Contacts contacts = inside[p.Index]; contacts.Bind(p.Handle, body);
            if (contacts.Regions.Add(region)) ApplyEntry(hero, region);
        }

        static void ApplyEntry(HeroController hero, FrostRegion region)
        {
            float amount = EnterAmount.Get(region);
            // Amounts that fail PartyMath.Finite, or that lie within Mathf.Epsilon of zero, add
            // nothing.
            if (PartyMath.Finite(amount) && Mathf.Abs(amount) > Mathf.Epsilon)
                hero.AddFrost(amount);
        }

        /// <summary>
        /// Only records bound to that exact body drop the zone, so another player still inside
        /// keeps it.
        /// </summary>
        internal void ForgetExit(FrostRegion region, GameObject body)
        {
            foreach (Contacts contacts in inside) contacts.Exit(region, body);
        }

        /// <summary>
        /// Drops the zone from every record whatever body it is bound to.
        /// </summary>
        internal void ForgetRegion(FrostRegion region)
        {
            foreach (Contacts contacts in inside) contacts.Disable(region);
        }

        internal void Retire(PlayerSlot p) { inside[p.Index].Reset(); }

        internal void Clear() { foreach (Contacts contacts in inside) contacts.Reset(); }

        internal sealed class Contacts
        {
            /// <summary>
            /// Zones counted as entered for the bound body; the presence of a zone here is what
            /// stops a repeat chill.
            /// </summary>
            internal readonly HashSet<FrostRegion> Regions =
                new HashSet<FrostRegion>(ReferenceComparer<FrostRegion>.Instance);
            internal readonly List<FrostRegion> Scan = new List<FrostRegion>();
            ActorHandle owner; GameObject body; internal bool Sampling;
            internal bool Matches(ActorHandle handle, GameObject candidate)
            {
                return owner == handle && (object)body == candidate;
            }
            /// <summary>
            /// Rebinding to another handle or body clears Regions, so the new body gets entry chill
            /// again for zones it is found in.
            /// </summary>
            internal void Bind(ActorHandle handle, GameObject candidate)
            {
                if (Matches(handle, candidate)) return;
                Reset(); owner = handle; body = candidate;
            }
            internal void Exit(FrostRegion region, GameObject candidate)
            {
                if ((object)body == candidate) Regions.Remove(region);
            }
            internal void Disable(FrostRegion region)
            {
                Regions.Remove(region);
            }
            internal void Reset()
            {
                // Leaves Sampling alone, so a reset during a running scan does not reopen the
                // re-entry guard.
                Regions.Clear(); owner = default(ActorHandle); body = null;
            }
        }
    }
}
