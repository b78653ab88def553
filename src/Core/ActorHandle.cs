/*
 * Identifies an actor by session, slot and generation, so a reused slot with a new generation
 * compares unequal to its older handle.
 */
using System;

namespace Cyrorix.Silksong.Core
{
    internal readonly struct ActorHandle : IEquatable<ActorHandle>
    {
        internal readonly Guid Session;
        internal readonly int Slot;
        internal readonly uint Generation;

        internal ActorHandle(Guid session,int slot,uint generation)
        {
            Session=session;Slot=slot;Generation=generation;
        }

        public bool Equals(ActorHandle other)=>Session==other.Session&&Slot==other.Slot&&Generation==other.Generation;
        public override bool Equals(object value) => value is ActorHandle a && Equals(a);
        /// <summary>
        /// By operator precedence this is (session hash * 397) ^ (Slot * 31) ^ Generation, with
        /// overflow wrapping in the unchecked context; equal handles always hash alike.
        /// </summary>
        public override int GetHashCode() => unchecked(Session.GetHashCode()*397^Slot*31^(int)Generation);
        public static bool operator==(ActorHandle a,ActorHandle b)=>a.Equals(b);
        public static bool operator!=(ActorHandle a,ActorHandle b)=>!a.Equals(b);
    }
}
