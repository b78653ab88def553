/*
 * Supplies the stateful filters and value types that the framing code steps each frame, plus lens
 * ownership tracking, projection conversions and a pixel weight. CameraModeOwnership pairs Prepare
 * and Capture around one write. It uses a revision counter, bumped by Changed, to tell its own
 * writes apart from edits made in between. The anchor, damped axis and zoom demand keep and return
 * their last value on non-finite input. CameraProjection converts between projection-matrix
 * entries, half-heights, fields of view and lens values.
 */
using System;

namespace Cyrorix.Silksong.Core
{
    // Lens ownership, simulation records, and corrected projection metrics.

    sealed class CameraModeOwnership
    {
        // Presentation can substitute zoom entries between simulation ticks. Each
        // local claim records the mode before this mod and the exact mode this mod
        // wrote, so an intervening presentation edit suppresses stale rollback.
        internal sealed class Claim
        {
            /// <summary>
            /// Previous is the value to restore and Applied is the exact value written.
            /// </summary>
            internal readonly int Previous,Applied;
            /// <summary>
            /// The claim is in control only while Revision still equals the counter.
            /// </summary>
            internal long Revision;
            internal bool Released;
            /// <summary>
            /// Parent is the claim this one was stacked on; it is used to hand control back on
            /// release.
            /// </summary>
            internal readonly Claim Parent;
            internal Claim(int previous,int applied,long revision,Claim parent)
            {
                Previous=previous;Applied=applied;Revision=revision;Parent=parent;
            }
        }
        // Prepare only the writer call. The exact stack cannot be mutated until
        // the write has been applied and captured.
        internal readonly struct Request
        {
            internal readonly int Previous;internal readonly long Revision;
            internal readonly Claim Owner,Parent;
            internal Request(int previous,long revision,Claim owner,Claim parent)
            {
                Previous=previous;Revision=revision;Owner=owner;Parent=parent;
            }
        }
        /// <summary>
        /// revision counts Changed calls, and owner is the active claim or null.
        /// </summary>
        long revision;Claim owner;
        internal void Changed(){revision++;}
        internal bool Controlled(int current)
        {
            // Control needs a live owner, no Changed call since its revision, and a current value
            // equal to what it wrote.
            return owner!=null&&!owner.Released&&owner.Revision==revision&&owner.Applied==current;
        }
        internal Request Prepare(int current)
        {
            bool controlled=Controlled(current);
            // While in control, the new request carries the original Previous forward and stacks
            // on the owner. Nested claims therefore still restore the value from before the first
            // claim.
            return new Request(controlled?owner.Previous:current,revision,owner,controlled?owner:null);
        }
        internal Claim Capture(Request request,int applied)
        {
            // Capture succeeds only if exactly one Changed happened since Prepare, and either the
            // owner is the same or the prepared owner has since been released with no new owner.
            // Otherwise it returns null.
            if(revision!=request.Revision+1
                ||(!ReferenceEquals(owner,request.Owner)
                    &&(owner!=null||request.Owner?.Released!=true)))return null;
            // Released ancestors are skipped, and a parent is kept only if its Applied matches the
            // newly applied value.
            var parent=request.Parent;
            while(parent!=null&&parent.Released)parent=parent.Parent;
            if(parent==null||parent.Applied!=applied)parent=null;
            // The new claim takes the current revision, so it stays in control until the next
            // Changed.
            return owner=new Claim(request.Previous,applied,revision,parent);
        }
        internal bool Release(Claim claim,int current,out int previous)
        {
            // previous is always filled in; a true result means the caller may write it.
            previous=claim.Previous;
            if(claim.Released)return false;
            claim.Released=true;
            // A superseded claim is marked released but cannot roll back.
            if(!ReferenceEquals(owner,claim))return false;
            owner=null;
            // Any Changed call since the claim, or a current value that differs from Applied,
            // means the mode was edited after this write, so rollback is suppressed.
            if(claim.Revision!=revision||current!=claim.Applied)return false;
            var parent=claim.Parent;
            while(parent!=null&&parent.Released)parent=parent.Parent;
            // A live parent regains control at the current revision, and previous becomes its
            // Applied. Release then restores the outer claim's value rather than the original one.
            if(parent!=null){owner=parent;parent.Revision=revision;previous=parent.Applied;}
            return true;
        }
    }

    readonly struct CameraEntryPoint
    {
        /// <summary>
        /// Valid only when both coordinates are finite.
        /// </summary>
        internal readonly int Scene;internal readonly double X,Y;internal readonly bool Valid;
        internal CameraEntryPoint(int scene,double x,double y)
        {Scene=scene;X=x;Y=y;Valid=PartyMath.Finite(x)&&PartyMath.Finite(y);}
        /// <summary>
        /// Both points must be valid with an exactly equal scene and coordinates, so any change
        /// counts as a new entry.
        /// </summary>
        internal bool Same(CameraEntryPoint other)
        {return Valid&&other.Valid&&Scene==other.Scene&&X==other.X&&Y==other.Y;}
    }

    struct CameraAnchor
    {
        double current;bool ready;
        internal double Value { get { return current; } private set { current=value; } }
        internal void Reset(){ready=false;Value=0;}
        /// <summary>
        /// Dead zone: the value moves only by the amount the input passes beyond the band. With
        /// Value 5 and band 0.18, input 5.5 gives 5.32, and inputs within 4.82..5.18 leave it
        /// unchanged. The first call snaps to the input.
        /// </summary>
        internal double Step(double value,double band)
        {
            if(!PartyMath.Finite(value)||!PartyMath.Finite(band)||band<0)return Value;
            if(!ready){ready=true;Value=value;}
            else if(value>Value+band)Value=value-band;
            else if(value<Value-band)Value=value+band;
            return Value;
        }
    }

    struct CameraDampedAxis
    {
        internal double Value { get; private set; }
        internal double Velocity { get; private set; }
        internal void Reset(double value)
        {
            Value=PartyMath.Finite(value)?value:0;Velocity=0;
        }
        /// <summary>
        /// Critically damped spring with angular frequency 2/smooth, where smooth is floored at
        /// 0.02. It steps at most 0.05 s per call, and invalid arguments return the last value.
        /// </summary>
        internal double Step(double target,double smooth,double delta,double maxSpeed=100)
        {
            if(!PartyMath.Finite(target)||!PartyMath.Finite(smooth)||!PartyMath.Finite(delta)
                ||!PartyMath.Finite(maxSpeed)||smooth<=0||delta<=0||maxSpeed<=0)return Value;
            double step=Math.Min(.05,delta);
            double angular=2/Math.Max(.02,smooth);
            double error=Value-target;
            double decay=Math.Exp(-angular*step);
            double saved=(Velocity+angular*error)*step;
            double next=target+(error+saved)*decay;
            double nextVelocity=(Velocity-angular*saved)*decay;
            if(!PartyMath.Finite(next)||!PartyMath.Finite(nextVelocity))
                return Value;
            // If the step carried past the target, the value stops on the target with zero
            // velocity.
            if((target-Value)*(next-target)>0)
            {
                next=target;
                nextVelocity=0;
            }
            // Position moves at most maxSpeed*step per call: maxSpeed 16 over 0.025 s allows 0.4.
            // Velocity is clamped only when that limit applies.
            double speed=maxSpeed*step;
            double bounded=PartyMath.Clamp(next,Value-speed,Value+speed);
            if(bounded!=next)
                nextVelocity=PartyMath.Clamp(nextVelocity,-maxSpeed,maxSpeed);
            next=bounded;
            Value=next;
            Velocity=nextVelocity;
            // Within 0.0005 of the target and nearly still, the value snaps exactly to the target.
            if(Math.Abs(Value-target)<.0005&&Math.Abs(Velocity)<.005)
            {
                Value=target;
                Velocity=0;
            }
            return Value;
        }
        // Reconcile only actual presentation edits. Small transform readback drift
        // must not replace the exact damped value with an unrelated readback.
        internal void Correct(double value)
        {
            // The tolerance is 2e-7 relative and at least 2e-7 absolute. For a value of 5, a
            // difference above 1e-6 is needed to reset the position and zero the velocity.
            if(!PartyMath.Finite(value)||Math.Abs(value-Value)<=2e-7*Math.Max(1,Math.Abs(value)))return;
            Reset(value);
        }
    }

    struct CameraZoomDemand
    {
        double current,shrinking;bool ready;
        internal double Value { get { return current; } private set { current=value; } }
        internal void Reset(){ready=false;Value=shrinking=0;}
        /// <summary>
        /// Grows at once, but shrinks only after the desired value stays below the band for
        /// patience seconds. At stability 1 the band is 0.12 and patience is 0.85 s. With Value 6,
        /// desired 5.9 holds, while desired 5 waits 0.85 s of capped deltas and then jumps to 5.
        /// Stability 0 removes both band and patience.
        /// </summary>
        internal double Step(double desired,double required,double normal,double maximum,double delta,double stability)
        {
            if(!PartyMath.Finite(desired)||!PartyMath.Finite(required)||!PartyMath.Finite(normal)
                ||!PartyMath.Finite(maximum)||!PartyMath.Finite(delta)||!PartyMath.Finite(stability)
                ||normal<=0||maximum<normal||delta<=0)return Value;
            stability=PartyMath.Clamp(stability,0,1);
            double band=.12*stability,patience=.85*stability;
            desired=PartyMath.Clamp(desired,normal,maximum);
            required=PartyMath.Clamp(required,normal,maximum);
            // The first call starts from normal.
            if(!ready){ready=true;Value=normal;}
            Value=PartyMath.Clamp(Value,normal,maximum);
            if(desired>Value+band){Value=desired;shrinking=0;}
            else if(desired<Value-band)
            {
                shrinking+=Math.Min(delta,.05);
                if(shrinking+1e-9>=patience)Value=desired;
            }else shrinking=0;
            // required is a hard floor applied last, and it also resets the shrink timer.
            if(required>Value){Value=required;shrinking=0;}
            return Value;
        }
    }

    struct CameraVelocityHint
    {
        ActorHandle handle;double x,y,stillX,stillY;bool ready;
        internal double VX { get; private set; }
        internal double VY { get; private set; }
        /// <summary>
        /// Filters one actor's velocity; a different handle in the slot restarts the filter from
        /// the raw velocity.
        /// </summary>
        internal void Step(CameraActor actor,double dt,double stability)
        {
            double nx=(actor.Box.MinX+actor.Box.MaxX)*.5;
            double ny=(actor.Box.MinY+actor.Box.MaxY)*.5;
            if(!ready||handle!=actor.Handle){
                handle=actor.Handle;x=nx;y=ny;stillX=stillY=0;
                VX=actor.VX;VY=actor.VY;ready=true;
            }
            // Each axis counts how long the centre stays within 0.001 of its last position, up to
            // 1 s. After 0.12 s still, the reported velocity is treated as 0.
            stillX=Math.Abs(nx-x)<.001?Math.Min(1,stillX+dt):0;
            stillY=Math.Abs(ny-y)<.001?Math.Min(1,stillY+dt):0;
            x=nx;y=ny;
            double sampleX=stillX>=.12?0:actor.VX;
            double sampleY=stillY>=.12?0:actor.VY;
            // Samples below 0.4 times stability are treated as zero.
            double noise=.4*stability;
            if(Math.Abs(sampleX)<noise)sampleX=0;
            if(Math.Abs(sampleY)<noise)sampleY=0;
            // Acceleration beyond the fast speed is followed with short lag;
            // reversals from fast movement and ordinary changes are smoothed
            // more slowly.
            VX=Filter(VX,sampleX,dt,stability,12);
            VY=Filter(VY,sampleY,dt,stability,10);
            if(Math.Abs(VX)<.001)VX=0;
            if(Math.Abs(VY)<.001)VY=0;
        }
        /// <summary>
        /// Exponential blend toward the sample, clamped to ±60, with a time constant chosen by
        /// case.
        /// </summary>
        static double Filter(double previous,double velocity,double dt,double stability,double fastSpeed)
        {
            double sample=PartyMath.Clamp(velocity,-60,60);
            // Only a sign change away from a fairly fast previous velocity counts as reversal.
            bool reversal=Math.Abs(previous)>fastSpeed*.5&&previous*sample<0;
            bool accelerating=Math.Abs(sample)>fastSpeed&&Math.Abs(sample)>Math.Abs(previous);
            // At stability 1 the time constants are 0.135 s for reversal, 0.036 s for acceleration
            // and 0.16 s otherwise. dt 0.016 with 0.16 gives blend 1 - e^-0.1 ≈ 0.095. Stability 0
            // passes the sample through unchanged.
            double duration=reversal?.085+.05*stability:
                accelerating?.02+.016*stability:.08+.08*stability;
            double blend=stability<=0?1:1-Math.Exp(-dt/duration);
            return previous+(sample-previous)*blend;
        }
    }

    readonly struct CameraBox
    {
        internal readonly double MinX,MaxX,MinY,MaxY;
        internal CameraBox(double minX,double maxX,double minY,double maxY)
        {MinX=minX;MaxX=maxX;MinY=minY;MaxY=maxY;}
        /// <summary>
        /// Requires strictly positive width and height, so a default or degenerate box is not
        /// Finite.
        /// </summary>
        internal bool Finite
        {
            get
            {
                return PartyMath.Finite(MinX)&&PartyMath.Finite(MaxX)
                    &&PartyMath.Finite(MinY)&&PartyMath.Finite(MaxY)
                    &&MaxX>MinX&&MaxY>MinY;
            }
        }
    }

    struct CameraHazardSample
    {
        CameraActor last;double missing;
        /// <summary>
        /// Stores the box with velocity zeroed and restarts the missing time.
        /// </summary>
        internal void Remember(CameraActor visible){last=new CameraActor(visible.Handle,visible.Box,0,0);missing=0;}
        /// <summary>
        /// Returns the remembered box for the same handle until the missing time reaches limit.
        /// Delta 0.25 with limit 0.5 holds once, then fails. Invalid deltas add no time.
        /// </summary>
        internal bool TryHold(ActorHandle actor,double delta,double limit,out CameraActor sample)
        {
            sample=default;
            if(last.Handle!=actor||!last.Box.Finite)return false;
            if(PartyMath.Finite(delta)&&delta>0)missing+=delta;
            if(missing>=limit)return false;
            sample=last;return true;
        }
    }

    // Caches an actor's body bounds relative to its position; later frames
    // only translate the cached box.
    sealed class CameraBodyEnvelope
    {
        ActorHandle handle;CameraBox local;bool ready;
        internal bool Current(ActorHandle value){return ready&&handle==value;}
        internal void Reset(){ready=false;handle=default;local=default;}
        /// <summary>
        /// Once a box is captured for a handle, later bounds are ignored. Otherwise the bounds are
        /// stored relative to (x, y): bounds 9..11 at x 10 are stored as -1..1.
        /// </summary>
        internal bool Capture(ActorHandle value,double x,double y,CameraBox bounds)
        {
            if(Current(value))return true;
            if(value.Session==Guid.Empty||value.Generation==0||(uint)value.Slot>=8
                ||!PartyMath.Finite(x)||!PartyMath.Finite(y)||!bounds.Finite)return false;
            var cached=new CameraBox(bounds.MinX-x,bounds.MaxX-x,bounds.MinY-y,bounds.MaxY-y);
            if(!cached.Finite)return false;
            local=cached;handle=value;ready=true;return true;
        }
        /// <summary>
        /// Translates the cached box, so the example above at x 20 gives 19..21. When not ready or
        /// given a non-finite position, it returns a default box, which is not Finite.
        /// </summary>
        internal CameraBox At(double x,double y)
        {
            return ready&&PartyMath.Finite(x)&&PartyMath.Finite(y)
                ? new CameraBox(x+local.MinX,x+local.MaxX,y+local.MinY,y+local.MaxY)
                : default;
        }
    }

    static class CameraProjection
    {
        /// <summary>
        /// In a standard projection matrix, the diagonal entry is 1/half-height for orthographic
        /// and cot(fov/2) for perspective. This therefore returns the half-height, taken at the
        /// given distance for perspective. Degenerate input gives NaN.
        /// </summary>
        internal static double HalfFromMatrix(double diagonal,double distance,bool orthographic)
        {
            return !PartyMath.Finite(diagonal)||Math.Abs(diagonal)<=1e-8
                   ||!PartyMath.Finite(distance)||distance<=0
                ? double.NaN
                : (orthographic?1:distance)/Math.Abs(diagonal);
        }
        /// <summary>
        /// Standard matrices set m00 to m11 divided by the aspect, so this ratio gives width over
        /// height.
        /// </summary>
        internal static double Aspect(double m00,double m11)
        {
            return !PartyMath.Finite(m00)||!PartyMath.Finite(m11)
                      ||Math.Abs(m00)<=1e-8||Math.Abs(m11)<=1e-8
                ? double.NaN
                : Math.Abs(m11/m00);
        }
        /// <summary>
        /// fov is in degrees, and fov*PI/360 is half the angle in radians. Distance 10 at 90
        /// degrees gives 10.
        /// </summary>
        internal static double HalfHeight(double distance,double fov)
        {
            return !PartyMath.Finite(distance)||!PartyMath.Finite(fov)||distance<=0
                      ||fov<=0||fov>=179.9
                ? double.NaN
                : distance*Math.Tan(fov*Math.PI/360);
        }
        /// <summary>
        /// Inverse of HalfHeight: half 10 at distance 10 gives 90 degrees.
        /// </summary>
        internal static double Fov(double half,double distance)
        {
            return !PartyMath.Finite(half)||!PartyMath.Finite(distance)||half<=0||distance<=0
                ? double.NaN
                : 2*Math.Atan(half/distance)*180/Math.PI;
        }
        /// <summary>
        /// Converts a half-height into the value the lens expects. Without tk, it returns the half
        /// itself for ortho, or the field of view at distance otherwise.
        /// </summary>
        internal static double Lens(bool tk,bool ortho,double baseZoom,double baseFov,
            double normalHalf,double half,double distance)
        {
            if(!PartyMath.Finite(baseZoom)||baseZoom<=0
                ||!PartyMath.Finite(baseFov)||baseFov<=0
                ||!PartyMath.Finite(normalHalf)||normalHalf<=0
                ||!PartyMath.Finite(half)||half<=0)return double.NaN;
            if(!tk)
                return ortho?half:Fov(half,distance);
            // With tk, the result scales baseZoom by how far half departs from normalHalf: ortho
            // with baseZoom 1, normalHalf 5 and half 10 gives 0.5. Perspective scales the base
            // field of view's unit-distance half-height and divides baseFov by the resulting
            // angle, so half equal to normalHalf returns baseZoom.
            return ortho
                ? baseZoom*normalHalf/half
                : baseZoom*baseFov/Fov(HalfHeight(1,baseFov)*half/normalHalf,1);
        }
    }

    // Weights reddish pixels: visible, with red clearly dominating green and blue.
    static class CloakPixel
    {
        internal static byte RedWeight(byte red,byte green,byte blue,byte alpha)
        {
            if(alpha<16||red<34)return 0;
            // Red 100, green 40, blue 30 gives range 60, passes every test and saturates at 255.
            // Red 60, green 45, blue 40 gives range 15 and weight 108.
            int range=red-Math.Max(green,blue);
            // Rejects a range under 10, a range under a fifth of red, or green and blue differing
            // by more than half the range plus 4.
            if(range<10||range*5<red||Math.Abs(green-blue)*2>range+8)return 0;
            return (byte)Math.Min(255,(range-9)*18);
        }
    }
}
