/*
 * Turns actor boxes, a native camera pose and room limits into a smoothed camera pose (centre X, Y
 * and half-height) for one to eight actors. Step checks its inputs and seeds the springs from the
 * native pose when not Ready. It then updates per-slot velocity hints and gets a leader and a
 * framing mask from the progress and cluster helpers. Finally it runs Integrate in equal substeps,
 * which builds bounding boxes with look-ahead, passes the target centre through dead-zone anchors
 * and damped axes, and settles zoom through a demand filter before clamping to legal limits. All
 * of this state persists between calls until Reset or Seed.
 */
using System;

namespace Cyrorix.Silksong.Core
{
    sealed class CameraFraming
    {
        readonly CameraClusterFocus focus=new CameraClusterFocus();
        readonly CameraProgressFocus progress=new CameraProgressFocus();
        /// <summary>
        /// Indexed by handle slot rather than array position, so an actor keeps its filtered
        /// velocity when the actor order changes; slots must stay below 8.
        /// </summary>
        readonly CameraVelocityHint[] hints=new CameraVelocityHint[8];
        /// <summary>
        /// Dead-zone anchors that the target centre passes through before the damped axes move
        /// toward it.
        /// </summary>
        CameraAnchor aimX,aimY;
        /// <summary>
        /// Springs for centre X, centre Y and half-height; only Seed restarts them, and Integrate
        /// writes their results into Pose.
        /// </summary>
        CameraDampedAxis motionX,motionY,motionZoom;
        CameraZoomDemand zoomDemand;

        internal CameraPose Pose { get; private set; }
        internal bool Ready { get; private set; }
        internal int Visible { get; private set; }
        internal int Focus { get { return focus.Anchor; } }
        internal int FocusChanges { get { return focus.Changes; } }
        internal int FramingMask { get { return focus.Mask; } }
        /// <summary>
        /// A default handle has an empty session, so -1 means there is no leader.
        /// </summary>
        internal int ProgressLeader { get { return progress.Leader.Session==Guid.Empty ? -1 : progress.Leader.Slot; } }
        internal int ProgressChanges { get { return progress.Changes; } }
        internal double ZoomTarget { get { return zoomDemand.Value; } }
        internal double AimX { get { return aimX.Value; } }
        internal double AimY { get { return aimY.Value; } }
        internal void Reset()
        {
            // Clearing Ready makes the next Step seed from the native pose; the damped axes keep
            // their values until then.
            Ready=false;Pose=default;Visible=0;
            aimX.Reset();aimY.Reset();zoomDemand.Reset();focus.Reset();progress.Reset();
            Array.Clear(hints,0,hints.Length);
        }
        internal void Seed(CameraPose native)
        {
            // A non-finite native pose is ignored, and Ready stays as it was.
            if(!native.Finite)return;
            Pose=native;
            motionX.Reset(native.X);motionY.Reset(native.Y);motionZoom.Reset(native.Half);
            // Zoom demand restarts, so its next step begins at the normal half-height.
            aimX.Reset();aimY.Reset();zoomDemand.Reset();
            Ready=true;
        }
        internal CameraPose Step(CameraActor[] actors,int count,CameraPose native,CameraBox room,CameraLockBounds area,CameraFramingSettings settings,double delta,bool settling=false,CameraEntryPoint entry=default,bool hazardHold=false)
        {
            // Any invalid argument returns the previous Pose without advancing any state; count is
            // capped at 8 to fit the hint array and the bit masks.
            if(!native.Finite||!room.Finite||!PartyMath.Finite(settings.Aspect)||settings.Aspect<.1||!PartyMath.Finite(settings.Normal)||settings.Normal<=0||!PartyMath.Finite(delta)||delta<=0||count<1||count>8||count>actors.Length)return Pose;
            // Each slot is used both as a hint index and as a mask bit, so it must be below 8.
            for(int i=0;i<count;i++)if(!actors[i].Box.Finite||actors[i].Handle.Session==Guid.Empty||actors[i].Handle.Generation==0||(uint)actors[i].Handle.Slot>=8)return Pose;
            if(!Ready)Seed(native);
            // A long frame advances the springs by at most 0.1 s.
            double clamped=Math.Min(delta,.1);
            for(int i=0;i<count;i++)hints[actors[i].Handle.Slot].Step(actors[i],clamped,settings.Stability);
            // cap becomes the zoom demand's maximum half-height and also feeds the lock targets
            // and LegalHalf.
            double cap=CameraFramingGeometry.RoomCap(room,settings.Normal,settings.Ratio,settings.Aspect);
            // The leader is chosen before the masks because the cluster selection takes it as an
            // input.
            var leader=progress.Select(actors,count,entry,clamped,settings.Smooth);
            int cohesiveMask=focus.CohesiveMask(actors,count,settings.Normal,settings.Aspect);
            int mask=focus.Select(actors,count,room,Pose,cap,settings.Aspect,native,clamped,leader,cohesiveMask);
            // When the selected mask contains the whole cohesive group, centring uses that group;
            // otherwise it uses the selected mask. If both masks are 0, centreMask is 0.
            int centreMask=cohesiveMask!=0&&(mask&cohesiveMask)==cohesiveMask?cohesiveMask:mask;
            // While centring on the cohesive group, the leader is dropped so that Integrate seeds
            // from the group centre instead of from one actor.
            if(centreMask==cohesiveMask)leader=default;
            // Detached rigs cannot move one spring through a discontinuity. Integrate at
            // no less than 30 Hz, then return only the final sample to the readable loop.
            int steps=Math.Max(1,(int)Math.Ceiling(clamped/.033333333333));
            // For example, delta 0.05 gives ceiling(1.5) = 2 substeps of 0.025 s, while a 0.016 s
            // frame runs one.
            double stepDelta=clamped/steps;
            for(int step=0;step<steps;step++)
                Integrate(actors,count,mask,centreMask,native,room,area,settings,cap,stepDelta,settling,hazardHold,leader);
            // Visible counts the actors that CameraFramingGeometry.Contains accepts for the final
            // pose, with 0.15 as its last argument.
            Visible=0;
            for(int i=0;i<count;i++)
                if(CameraFramingGeometry.Contains(actors[i].Box,Pose.X,Pose.Y,Pose.Half,settings.Aspect,.15))Visible++;
            return Pose;
        }
        void Integrate(CameraActor[] actors,int count,int mask,int centreMask,CameraPose native,CameraBox room,CameraLockBounds area,CameraFramingSettings settings,double cap,double dt,bool settling,bool hazardHold,ActorHandle leader)
        {
            // There are four accumulators. The fixed box covers masked actors, the centre box
            // covers centreMask actors, and the two look boxes add each actor's look-ahead.
            // Starting at opposite infinities lets the first actor set every bound.
            double minX=double.PositiveInfinity,minY=minX,maxX=double.NegativeInfinity,maxY=maxX;
            double centreMinX=double.PositiveInfinity,centreMinY=centreMinX,centreMaxX=double.NegativeInfinity,centreMaxY=centreMaxX;
            double lookMinX=double.PositiveInfinity,lookMinY=minX,lookMaxX=double.NegativeInfinity,lookMaxY=maxX;
            double centreLookMinX=double.PositiveInfinity,centreLookMinY=centreMinX,centreLookMaxX=double.NegativeInfinity,centreLookMaxY=centreMaxX;
            double maxVX=0,maxVY=0;
            for(int i=0;i<count;i++)
            {
                var actor=actors[i];var r=actor.Box;var hint=hints[actor.Handle.Slot];int bit=1<<actor.Handle.Slot;
                // Look-ahead comes from the filtered hint velocity, not from the raw actor
                // velocity.
                double lookX=LookAhead(hint.VX,false);
                double lookY=LookAhead(hint.VY,true);
                // The box grows only toward the direction of travel: lookX = 2 raises MaxX by 2
                // and leaves MinX as it is.
                var look=new CameraBox(r.MinX+Math.Min(0,lookX),r.MaxX+Math.Max(0,lookX),
                    r.MinY+Math.Min(0,lookY),r.MaxY+Math.Max(0,lookY));
                // The look box gathers every actor before the mask test, so the zoom requirement
                // still covers actors outside the framing mask.
                lookMinX=Math.Min(lookMinX,look.MinX);lookMaxX=Math.Max(lookMaxX,look.MaxX);
                lookMinY=Math.Min(lookMinY,look.MinY);lookMaxY=Math.Max(lookMaxY,look.MaxY);
                if((mask&bit)==0)continue;
                minX=Math.Min(minX,r.MinX);maxX=Math.Max(maxX,r.MaxX);
                minY=Math.Min(minY,r.MinY);maxY=Math.Max(maxY,r.MaxY);
                // Speed is taken from the raw velocities of masked actors only.
                maxVX=Math.Max(maxVX,Math.Abs(actor.VX));maxVY=Math.Max(maxVY,Math.Abs(actor.VY));
                if((centreMask&bit)==0)continue;
                centreMinX=Math.Min(centreMinX,r.MinX);centreMinY=Math.Min(centreMinY,r.MinY);
                centreMaxX=Math.Max(centreMaxX,r.MaxX);centreMaxY=Math.Max(centreMaxY,r.MaxY);
                centreLookMinX=Math.Min(centreLookMinX,look.MinX);centreLookMinY=Math.Min(centreLookMinY,look.MinY);
                centreLookMaxX=Math.Max(centreLookMaxX,look.MaxX);centreLookMaxY=Math.Max(centreLookMaxY,look.MaxY);
            }
            // With no actor to centre on, this substep leaves Pose and all springs untouched.
            if(centreMask==0)return;
            var fixedBox=new CameraBox(minX,maxX,minY,maxY);
            // fastX ramps from 0 at speed 10 to 1 at speed 20, and fastY reaches 1 at 24. Speed 15
            // gives fastX 0.5 and baseLook 0.42 + 0.155 = 0.575.
            double fastX=PartyMath.Clamp((maxVX-10)/10,0,1);
            double fastY=PartyMath.Clamp((maxVY-10)/14,0,1);
            double baseLook=.42+.31*fastX;
            double verticalBase=.45+.3*fastY;
            // The required zoom covers every actor including its look-ahead.
            double requiredHalf=PartyMath.HalfHeight(lookMinX,lookMaxX,lookMinY,lookMaxY,settings.Aspect,settings.Normal,settings.Ratio,
                room.MaxX-room.MinX,room.MaxY-room.MinY,settings.MarginX,settings.MarginY);
            // Only one side of each look box is extended, so the two summed extensions equal the
            // signed look offset. A box from 0 to 2 with lookX 3 and baseLook 0.42 gives 1 + 1.26
            // = 2.26.
            double seedX=(centreMinX+centreMaxX)*.5+(centreLookMinX-centreMinX+centreLookMaxX-centreMaxX)*baseLook;
            // The vertical seed sits 1.0 above the box centre before look-ahead is added.
            double seedY=(centreMinY+centreMaxY)*.5+1.0+(centreLookMinY-centreMinY+centreLookMaxY-centreMaxY)*verticalBase;
            // A leader that is still inside the framing mask replaces the group seed with its own
            // centre plus its own look-ahead.
            for(int i=0;i<count;i++)
                if(actors[i].Handle==leader&&(mask&(1<<leader.Slot))!=0)
                {
                    var actor=actors[i];var hint=hints[leader.Slot];
                    seedX=(actor.Box.MinX+actor.Box.MaxX)*.5+LookAhead(hint.VX,false)*baseLook;
                    seedY=(actor.Box.MinY+actor.Box.MaxY)*.5+1.0+LookAhead(hint.VY,true)*verticalBase;break;
                }
            // An active lock area constrains the seed using the fixed box, with cap times Aspect
            // as the horizontal extent.
            if(area.Active)
            {
                seedX=CameraFramingGeometry.LockTarget(seedX,minX,maxX,cap*settings.Aspect,area.MinX,area.MaxX);
                seedY=CameraFramingGeometry.LockTarget(seedY,minY,maxY,cap,area.MinY,area.MaxY);
            }
            // Look-ahead may request only a small zoom-out beyond the current pose
            // while actors move fast; otherwise the full required width is used.
            double minimumWidth=Math.Max(requiredHalf,Pose.Half);
            double preferredWidth=Math.Min(minimumWidth,
                Pose.Half+settings.Normal*.04*Math.Max(fastX,fastY));
            // On a fast axis the preferred extent still covers half the fixed box plus 0.35; on a
            // slow axis the full minimumWidth is used.
            double preferredHalfWidth=fastX>0?Math.Max(preferredWidth*settings.Aspect,(maxX-minX)*.5+.35):minimumWidth*settings.Aspect;
            double preferredHalfHeight=fastY>0?Math.Max(preferredWidth,(maxY-minY)*.5+.35):minimumWidth;
            seedX=CameraFramingGeometry.AxisTarget(seedX,minX,maxX,preferredHalfWidth,room.MinX,room.MaxX,native.X);
            seedY=CameraFramingGeometry.AxisTarget(seedY,minY,maxY,preferredHalfHeight,room.MinY,room.MaxY,native.Y);
            // The anchors move only when the seed leaves a band of 0.18 (horizontal) or 0.28
            // (vertical) times stability.
            double deadX=aimX.Step(seedX,.18*settings.Stability);
            double deadY=aimY.Step(seedY,.28*settings.Stability);
            // Per-scene vertical correction is applied after the dead zones, then
            // clamped again to the lock area and the room.
            if(settings.AuthoredY!=0)
            {
                deadY+=settings.AuthoredY;
                if(area.Active)deadY=CameraFramingGeometry.LockTarget(deadY,minY,maxY,cap,area.MinY,area.MaxY);
                deadY=CameraFramingGeometry.AxisTarget(deadY,minY,maxY,preferredHalfHeight,room.MinY,room.MaxY,native.Y);
            }
            // Position follows the dead-zone target with a speed limit that grows
            // with actor velocity, or a fixed limit while settling.
            double desiredX=motionX.Step(deadX,FollowSmooth(settings.Smooth,fastX),dt,
                settling?22.0:Math.Max(16,Math.Min(40,maxVX+7)));
            double desiredY=motionY.Step(deadY,FollowSmooth(settings.Smooth,fastY),dt,
                settling?22.0:Math.Max(14,Math.Min(36,maxVY+7)));
            // Re-evaluate the exact moved rectangle. A cached diagonal bound
            // leaves every overscan pixel later unused and produces shallow
            // tracking at every level edge or range limit.
            double moved=CameraFramingGeometry.Required(fixedBox,desiredX,desiredY,settings.Aspect,.35);
            // The requirement rises to moved + 0.45, but that added part never exceeds cap.
            requiredHalf=Math.Max(requiredHalf,Math.Min(cap,moved+.45));
            // Hazard hold and settling keep the demand from dropping below the current
            // half-height.
            double demand=hazardHold||settling?Math.Max(requiredHalf,Pose.Half):requiredHalf;
            double desired=zoomDemand.Step(demand,moved,settings.Normal,cap,dt,settings.Stability);
            double speed=Math.Max(fastX,fastY);
            // Zooming out uses shorter smoothing and a higher speed limit, both scaling with
            // speed. Zooming in is slow: Normal 5 caps it at 1.6 units per second.
            bool out_=desired>Pose.Half;
            double h=motionZoom.Step(desired,out_?(.3-.16*speed):1.05,dt,settings.Normal*(out_?(1.15+.55*speed):.32));
            // A zoom-in is cancelled when the moved requirement would come within 0.15 of the new
            // half-height.
            if(h<Pose.Half&&moved>h-.15)h=Pose.Half;
            double legal=CameraFramingGeometry.LegalHalf(desiredX,desiredY,room,settings.Aspect,settings.Normal,cap);
            // The half-height is kept between Normal and the largest legal value at the new
            // centre.
            h=PartyMath.Clamp(h,settings.Normal,legal);
            // This resyncs the zoom spring only when clamping changed the value beyond tolerance,
            // and in that case drops its velocity.
            motionZoom.Correct(h);
            Pose=new CameraPose(desiredX,desiredY,h);
        }
        /// <summary>
        /// For example, smooth 0.3 at urgency 1 gives 0.15; the result never drops below 0.08.
        /// </summary>
        static double FollowSmooth(double smooth,double urgency)
        {
            // Shorter smoothing time during rapid movement, never below a floor.
            return Math.Max(.08,smooth*(1-.5*urgency));
        }

        /// <summary>
        /// Look-ahead grows gently up to the threshold and steeply beyond it. It is capped at 6.5,
        /// or at 8 for negative vertical velocity. Horizontal velocity 20 gives 10.5*0.18 +
        /// 9.5*0.47 = 1.89 + 4.465 = 6.355, and velocity 30 reaches the 6.5 cap.
        /// </summary>
        internal static double LookAhead(double velocity,bool vertical)
        {
            double absolute=Math.Abs(velocity);
            double threshold=vertical?10:10.5;
            double quick=Math.Min(absolute,threshold)*(vertical?.13:.18);
            double extreme=Math.Max(0,absolute-threshold)*(vertical?(velocity<0?.41:.36):.47);
            return Math.Sign(velocity)*Math.Min(quick+extreme,vertical&&velocity<0?8:6.5);
        }
    }

    // Tracks the actor farthest from the scene entry. A new leader must keep a
    // clear lead for a smoothing-scaled time before it replaces the current one.
    sealed class CameraProgressFocus
    {
        /// <summary>
        /// pending is the challenger, pendingTime is how long it has kept its lead, and entry is
        /// the origin both belong to.
        /// </summary>
        CameraEntryPoint entry;ActorHandle leader,pending;double pendingTime;
        internal ActorHandle Leader { get { return leader; } }
        internal int Changes { get; private set; }
        internal void Reset(){entry=default;leader=pending=default;pendingTime=0;Changes=0;}
        /// <summary>
        /// Euclidean distance from the origin to the box centre, computed by dividing by the larger
        /// component first so that squaring cannot overflow. dx 3 and dy 4 give radius 4 and
        /// 4*sqrt(0.5625+1) = 5. A zero radius returns 0 instead of dividing by zero.
        /// </summary>
        static double Distance(CameraActor actor,CameraEntryPoint origin)
        {
            double dx=(actor.Box.MinX+actor.Box.MaxX)*.5-origin.X;
            double dy=(actor.Box.MinY+actor.Box.MaxY)*.5-origin.Y;
            double radius=Math.Max(Math.Abs(dx),Math.Abs(dy));
            if(radius==0)return 0;
            double unitX=dx/radius,unitY=dy/radius;
            return radius*Math.Sqrt(unitX*unitX+unitY*unitY);
        }
        internal ActorHandle Select(CameraActor[] actors,int count,CameraEntryPoint origin,double dt,double smooth)
        {
            // Without a valid origin, all state is cleared, Changes included.
            if(!origin.Valid){Reset();return default;}
            // A different scene or entry coordinate starts a fresh leadership history.
            if(!entry.Same(origin)){Reset();entry=origin;}
            // A bad count or delta keeps the current leader unchanged.
            if(count<=0||count>8||count>actors.Length||!PartyMath.Finite(dt)||dt<=0)return leader;
            int nearest=-1,current=-1;double nearestDistance=-1;
            for(int i=0;i<count;i++){
                CameraActor actor=actors[i];
                // Invalid actors are skipped rather than rejecting the whole call.
                if(!actor.Box.Finite||actor.Handle.Session==Guid.Empty||actor.Handle.Generation==0||(uint)actor.Handle.Slot>=8)continue;
                double distance=Distance(actor,origin);
                if(!PartyMath.Finite(distance))continue;
                if(actor.Handle==leader)current=i;
                // The strict comparison keeps the earliest actor on ties.
                if(distance>nearestDistance){nearestDistance=distance;nearest=i;}
            }
            // When no actor is valid, the leader is cleared; Changes is kept.
            if(nearest<0){leader=pending=default;pendingTime=0;return default;}
            // If the current leader is absent, the farthest actor takes over at once, with no
            // wait.
            if(current<0){Commit(actors[nearest].Handle);return leader;}
            CameraBox body=actors[current].Box;
            // A challenger must beat the leader by the leader's half extent, which is at least
            // 0.5. A 1 by 2 body gives 1, so a leader at distance 10 is challenged only beyond 11.
            // Failing that clears the pending timer.
            double currentRadius=Math.Max(.5,Math.Max(body.MaxX-body.MinX,body.MaxY-body.MinY)*.5);
            if(actors[nearest].Handle==leader||nearestDistance<=Distance(actors[current],origin)+currentRadius){
                pending=default;pendingTime=0;return leader;
            }
            // Switching challenger restarts the timer. Each call adds at most 0.15 s, and the
            // challenger commits after twice the value CameraFrameRules.Setting derives from
            // smooth.
            if(pending!=actors[nearest].Handle){pending=actors[nearest].Handle;pendingTime=0;}
            pendingTime+=Math.Min(dt,.15);
            double urgency=CameraFrameRules.Setting(smooth,.26,.08,.6);
            if(pendingTime+1e-9>=2*urgency)Commit(pending);
            return leader;
        }
        /// <summary>
        /// Changes counts real leader changes only; committing the same handle again just clears
        /// pending.
        /// </summary>
        void Commit(ActorHandle value)
        {
            if(value!=leader){leader=value;Changes++;}
            pending=default;pendingTime=0;
        }
    }
}
