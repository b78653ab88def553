/*
 * Remembers one actor handle per slot 0 to 7, with a time before which Blocks reports that exact
 * handle as blocked.
 */
using System;

namespace Cyrorix.Silksong.Core
{
    /// <summary>Session+slot scoped contact cooldown for reused world actors.</summary>
    internal sealed class ActorDamageCooldown
    {
        private readonly ActorHandle[] owners = new ActorHandle[8];
        private readonly double[] expires = new double[8];
        internal void Set(ActorHandle actor,double until){owners[actor.Slot]=actor;expires[actor.Slot]=until;}
        /// <summary>
        /// Example: after Set(h, 5.0), Blocks(h, 4.9) is true and Blocks(h, 5.0) is false.
        /// </summary>
        internal bool Blocks(ActorHandle actor,double now)=>owners[actor.Slot].Equals(actor)&&now<expires[actor.Slot];
    }
}
