/*
 * Snapshots a player's hero control flags, lock states and version counters when a travel menu
 * opens, and lets callers check whether that snapshot still holds. The constructor reads these
 * values inside a context lease for the player. Current first rejects a slot that isn't current,
 * alive, requested and ready, or is down, suspended, disconnected, exiting, in error, at zero
 * health or otherwise unfit. It then re-enters the lease and requires the hero to be in none of
 * the listed blocking states, with every snapshot value unchanged.
 */
using System;

namespace Cyrorix.Silksong.Native
{
    internal sealed class TravelMenuReadiness
    {
        private readonly LocalSession s;
        private readonly PlayerSlot p;
        private readonly ActorPreparation identity;
        private readonly Func<bool> alive;
        private readonly int controlVersion,animationVersion;
        private readonly bool control,controlLocked,gravityLocked,animationLocked,bench,inventory;

        internal TravelMenuReadiness(LocalSession s,PlayerSlot p,Func<bool> alive=null)
        {
            // With no alive check supplied, the hero reference itself is tested.
            this.s=s;this.p=p;identity=new ActorPreparation(s,p);this.alive=alive??(()=>p.Hero);
            using(NativeContext.Lease ignored=s.Context.Enter(p,false)){
                var hero=p.Hero;controlVersion=HeroController.ControlVersion;animationVersion=hero.AnimationControlVersion;control=hero.controlReqlinquished;controlLocked=hero.IsBlocked(GlobalEnums.HeroLockStates.NoInput);gravityLocked=hero.IsBlocked(GlobalEnums.HeroLockStates.DisableGravity);animationLocked=hero.IsBlocked(GlobalEnums.HeroLockStates.AnimationControl);bench=p.Data.atBench;inventory=p.Data.isInventoryOpen;
            }
        }

        internal bool Current
        {
            get{
                // The slot checks run before entering the lease, so a gone or broken slot is
                // rejected without reading the hero.
                if(!identity.Current || !alive() || !p.Requested || !p.Ready || p.Down || p.Suspended || !p.Connected || p.WaitingForExit || p.Error.Length>0 || p.Data.health<=0)return false;
                using(NativeContext.Lease ignored=s.Context.Enter(p,false)){
                    var hero=p.Hero;var state=hero.cState;
                    return !state.dead && !state.hazardDeath && !state.hazardRespawning && !state.transitioning && !state.isInCutsceneMovement && !state.isBinding && !state.recoiling && HeroController.ControlVersion==controlVersion && hero.AnimationControlVersion==animationVersion && hero.controlReqlinquished==control && hero.IsBlocked(GlobalEnums.HeroLockStates.NoInput)==controlLocked && hero.IsBlocked(GlobalEnums.HeroLockStates.DisableGravity)==gravityLocked && hero.IsBlocked(GlobalEnums.HeroLockStates.AnimationControl)==animationLocked && p.Data.atBench==bench && p.Data.isInventoryOpen==inventory && !s.Rescue.IsGhost(p);
                }
            }
        }
    }
}
