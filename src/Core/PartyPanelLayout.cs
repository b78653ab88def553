/*
 * Defines fixed pixel rectangles for a 1200 by 850 party panel, a flag that can be held while its
 * wanted value is remembered, a bounded trace log, and a gate that coordinates one scene
 * transition at a time. TraceBuffer stamps each entry with a rising sequence and a time that never
 * goes backwards, then evicts oldest entries to stay within both an entry count and a character
 * budget. TransitionGate hands out a ticket in TryBegin; every later call must present it, and the
 * gate moves through Preparing, Loading and Arriving, then back to Idle on completion or cancel.
 */
using System;

namespace Cyrorix.Silksong.Core
{
    internal static class PartyPanelLayout
    {
        /// <summary>
        /// Canvas the rectangles below are laid out in as x, y, width, height; every rectangle here
        /// fits inside it.
        /// </summary>
        internal const int Width = 1200;
        internal const int Height = 850;

        internal static MenuBounds PartyMark => new MenuBounds(88, 36, 80, 60);
        internal static MenuBounds PartyCaption => new MenuBounds(54, 101, 148, 25);
        internal static MenuBounds Title => new MenuBounds(280, 24, 884, 44);
        internal static MenuBounds Ornament => new MenuBounds(622, 72, 200, 24);
        internal static MenuBounds Subtitle => new MenuBounds(290, 104, 590, 28);
        internal static MenuBounds GroupEquipment => new MenuBounds(916, 102, 246, 34);
        internal static MenuBounds Sidebar => new MenuBounds(24, 148, 232, 688);
        internal static MenuBounds PlayersLabel => new MenuBounds(42, 158, 194, 24);

        /// <summary>
        /// Eight rows 52 pixels apart and 48 tall leave a 4-pixel gap; index 7 starts at y 556 and
        /// ends at 604, above SessionLabel at 630. Out-of-range indexes get default(MenuBounds)
        /// instead of throwing.
        /// </summary>
        internal static MenuBounds Player(int index)
        {
            if (index < 0 || index >= 8) { return default(MenuBounds); }
            return new MenuBounds(34, 192 + index * 52, 212, 48);
        }

        internal static MenuBounds SessionLabel => new MenuBounds(42, 630, 194, 24);

        /// <summary>
        /// Five rows 34 apart and 32 tall; index 4, used by RemotePlay, sits at y 798 and ends at
        /// 830, inside the sidebar's bottom edge at 836.
        /// </summary>
        internal static MenuBounds Session(int index)
        {
            if (index < 0 || index >= 5) { return default(MenuBounds); }
            return new MenuBounds(34, 662 + index * 34, 212, 32);
        }

        internal static MenuBounds RemotePlay => Session(4);
        /// <summary>
        /// A 22-pixel square inset 18 from the row's left and centred vertically; for a 32-tall
        /// session row it lands 5 pixels below the row top.
        /// </summary>
        internal static MenuBounds SessionIcon(MenuBounds row) =>
            new MenuBounds(row.X + 18, row.Y + (row.Height - 22) * 0.5, 22, 22);
        internal static MenuBounds Content => new MenuBounds(286, 155, 876, 572);
        internal static MenuBounds Status => new MenuBounds(296, 746, 854, 32);
        internal static MenuBounds Hint => new MenuBounds(296, 782, 854, 19);
        internal static MenuBounds Close => new MenuBounds(458, 810, 550, 32);
    }

    /// <summary>
    /// Each method returns the value the caller should apply now: while held that is false, and the
    /// value wanted meanwhile is kept in desired.
    /// </summary>
    sealed class SuspendedFlag
    {
        bool desired;
        internal bool Held { get; private set; }

        /// <summary>
        /// Only the first Hold captures current, so repeated Holds keep the value seen before
        /// suspension.
        /// </summary>
        internal bool Hold(bool current) { if (!Held) { desired = current; } Held = true; return false; }
        /// <summary>
        /// Gives back the remembered value, including any Set made during the hold; without a hold
        /// it passes current through.
        /// </summary>
        internal bool Release(bool current) { if (!Held) { return current; } Held = false; return desired; }
        /// <summary>
        /// During a hold the new value is only remembered and false is returned; Release yields it
        /// later.
        /// </summary>
        internal bool Set(bool value) { desired = value; return !Held && value; }
        internal bool Desired(bool current) { return Held ? desired : current; }
        internal void Reset() { Held = false; desired = false; }
    }

    sealed class TraceEntry
    {
        public long Sequence { get; }
        public double Seconds { get; }
        public int Player { get; }
        public string Kind { get; }
        public string Detail { get; }

        internal TraceEntry(long sequence, double seconds, int player, string kind, string detail)
        { Sequence = sequence; Seconds = seconds; Player = player; Kind = kind; Detail = detail; }

        /// <summary>
        /// Adds a fixed 80 per entry to both string lengths when charging TraceBuffer's character
        /// budget.
        /// </summary>
        internal int Cost { get { return Kind.Length + Detail.Length + 80; } }
    }

    sealed class TraceBuffer
    {
        readonly System.Collections.Generic.Queue<TraceEntry> entries = new System.Collections.Generic.Queue<TraceEntry>();
        readonly int capacity;
        readonly int budget;
        /// <summary>
        /// Running sum of Cost over the queued entries, kept in step by Add and Clear.
        /// </summary>
        int chars;
        long sequence;
        /// <summary>
        /// Latest accepted timestamp; entries reuse it, so Seconds never decreases even when a
        /// caller passes an earlier, negative or non-numeric time.
        /// </summary>
        double time;

        internal long Dropped { get; private set; }
        internal long LastSequence { get { return sequence; } }
        internal int Count { get { return entries.Count; } }
        internal int Characters { get { return chars; } }

        /// <summary>
        /// A budget under 128 is refused because Add reserves 112 of it, 32 for kind plus the 80
        /// overhead, when sizing the detail limit.
        /// </summary>
        internal TraceBuffer(int capacity = 8192, int characterBudget = 2 * 1024 * 1024)
        { if (capacity < 1 || characterBudget < 128) { throw new ArgumentOutOfRangeException(); } this.capacity = capacity; budget = characterBudget; }

        /// <summary>
        /// Cuts to limit characters, drops a trailing high surrogate so a surrogate pair is never
        /// split, and turns control characters into spaces; "ab\ncd" with limit 4 becomes "ab c".
        /// </summary>
        internal static string Bounded(string text, int limit)
        {
            if (string.IsNullOrEmpty(text)) { return ""; }
            int used = Math.Min(text.Length, limit);
            if (used > 0 && char.IsHighSurrogate(text[used - 1])) { --used; }
            char[] value = text.Substring(0, used).ToCharArray();
            for (int i = 0; i < value.Length; ++i) { if (char.IsControl(value[i])) { value[i] = ' '; } }
            return new string(value);
        }

        internal TraceEntry Add(double seconds, int player, string kind, string detail)
        {
            // Only a finite time can move the clock, and one below the current time leaves it
            // unchanged.
            if (!double.IsNaN(seconds) && !double.IsInfinity(seconds)) { time = Math.Max(time, Math.Max(0, seconds)); }
            // Player numbers outside 1–8 are stored as 0. The detail limit keeps Cost at most the
            // budget, 32 + (budget - 112) + 80, so one entry always fits once older ones are gone.
            var record = new TraceEntry(++sequence, time, player >= 1 && player <= 8 ? player : 0,
                Bounded(kind, 32), Bounded(detail, Math.Min(768, budget - 112)));
            // Evicts oldest entries until the queue is below capacity and the new Cost fits,
            // counting each in Dropped; with capacity 2 and two entries queued, the first goes
            // before the third is added.
            while (entries.Count > 0 && (entries.Count >= capacity || chars + record.Cost > budget))
            { chars -= entries.Dequeue().Cost; ++Dropped; }
            entries.Enqueue(record); chars += record.Cost; return record;
        }

        internal TraceEntry[] Snapshot() { return entries.ToArray(); }

        /// <summary>
        /// Returns up to maximum entries newer than after, in queue order, which is ascending
        /// sequence, so a reader can pass the last Sequence it saw to page forward.
        /// </summary>
        internal TraceEntry[] After(long after, int maximum)
        {
            var result = new System.Collections.Generic.List<TraceEntry>();
            if (maximum <= 0) { return result.ToArray(); }
            foreach (var entry in entries)
            {
                if (entry.Sequence <= after) { continue; }
                result.Add(entry); if (result.Count == maximum) { break; }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Cleared entries count as dropped, and sequence is kept, so cursors passed to After stay
        /// valid.
        /// </summary>
        internal void Clear() { Dropped += entries.Count; entries.Clear(); chars = 0; }
    }

    /// <summary>
    /// Equality needs both the issuing gate's Guid and that gate's sequence, so a ticket from an
    /// earlier transition or another gate never matches.
    /// </summary>
    internal readonly struct TransitionTicket : IEquatable<TransitionTicket>
    {
        internal readonly Guid Coordinator;
        internal readonly long Sequence;
        internal TransitionTicket(Guid coordinator, long sequence) { Coordinator = coordinator; Sequence = sequence; }
        public bool Equals(TransitionTicket other) { return Coordinator == other.Coordinator && Sequence == other.Sequence; }
    }

    sealed class TransitionGate
    {
        readonly Guid identity = Guid.NewGuid();
        /// <summary>
        /// Handles indexed by slot, filled by TryBegin and cleared by Depart or Clear;
        /// IsParticipant requires the stored handle to compare equal, so a different handle in the
        /// same slot is refused.
        /// </summary>
        readonly ActorHandle[] participants = new ActorHandle[8];
        long sequence;
        TransitionTicket active;
        /// <summary>
        /// Bit n stands for slot n: expected is the set that must arrive, arrived the set that has.
        /// </summary>
        byte expected;
        byte arrived;

        internal TransitionPhase Phase { get; private set; }

        /// <summary>
        /// Succeeds only from Idle with 1–8 actors sharing one non-empty session, each with a slot
        /// below 8, a non-zero generation and no repeated slot; otherwise it returns false and
        /// changes nothing. The sequence check stops the increment from overflowing.
        /// </summary>
        internal bool TryBegin(ActorHandle[] actors, out TransitionTicket ticket)
        {
            ticket = default(TransitionTicket);
            if (actors == null) { throw new ArgumentNullException("actors"); }
            if (Phase != TransitionPhase.Idle || actors.Length == 0 || actors.Length > 8) { return false; }
            byte seen = 0; Guid session = actors[0].Session;
            if (session == Guid.Empty || sequence == long.MaxValue) { return false; }
            for (int i = 0; i < actors.Length; ++i)
            {
                var actor = actors[i];
                if ((uint)actor.Slot >= 8u || actor.Generation == 0u
                    || actor.Session != session || (seen & (byte)(1 << actor.Slot)) != 0) { return false; }
                // Slots 0 and 3 give seen = 0b1001 = 9, which becomes expected.
                seen |= (byte)(1 << actor.Slot);
            }
            // Written only after the whole list passes, so a rejected call leaves participants
            // untouched.
            for (int i = 0; i < actors.Length; ++i) { participants[actors[i].Slot] = actors[i]; }
            expected = seen; arrived = 0; active = ticket = new TransitionTicket(identity, ++sequence);
            Phase = TransitionPhase.Preparing; return true;
        }

        internal bool Advance(TransitionTicket ticket, TransitionPhase next)
        {
            if (!Matches(ticket)) { return false; }
            // Moves forward one phase at a time; skipping or going back returns false.
            if ((Phase == TransitionPhase.Preparing && next == TransitionPhase.Loading)
                || (Phase == TransitionPhase.Loading && next == TransitionPhase.Arriving))
            { Phase = next; return true; }
            return false;
        }

        internal bool Arrive(TransitionTicket ticket, ActorHandle actor)
        {
            if (!Matches(ticket) || Phase != TransitionPhase.Arriving || !IsParticipant(actor)) { return false; }
            // A second arrival from the same slot returns false.
            byte bit = (byte)(1 << actor.Slot); if ((arrived & bit) != 0) { return false; }
            arrived |= bit; return true;
        }

        internal bool Depart(TransitionTicket ticket, ActorHandle actor)
        {
            if (!Matches(ticket) || !IsParticipant(actor)) { return false; }
            byte bit = (byte)(1 << actor.Slot);
            // Removing the slot from both masks lets TryComplete succeed without it; this works in
            // any non-idle phase.
            expected &= (byte)~bit; arrived &= (byte)~bit; participants[actor.Slot] = default(ActorHandle);
            return true;
        }

        internal bool TryComplete(TransitionTicket ticket)
        {
            // If every participant has departed, expected and arrived are both 0, so completion in
            // Arriving succeeds.
            if (!Matches(ticket) || Phase != TransitionPhase.Arriving || arrived != expected) { return false; }
            Clear(); return true;
        }

        internal bool Cancel(TransitionTicket ticket)
        {
            if (!Matches(ticket)) { return false; } Clear(); return true;
        }

        bool IsParticipant(ActorHandle actor)
        {
            return (uint)actor.Slot < 8u && (expected & (1 << actor.Slot)) != 0
                && participants[actor.Slot] == actor;
        }

        /// <summary>
        /// An Idle gate matches no ticket, and Clear resets active to default.
        /// </summary>
        bool Matches(TransitionTicket ticket) { return Phase != TransitionPhase.Idle && ticket.Equals(active); }

        void Clear()
        {
            Phase = TransitionPhase.Idle;
            expected = arrived = 0; active = default(TransitionTicket); Array.Clear(participants, 0, participants.Length);
        }
    }
}
