/*
 * Keeps the engine-independent state and arithmetic behind the party menu. Each frame the caller
 * runs MenuFocus.Begin, Adds the visible controls, then Commit. Commit keeps the focused id if it
 * still exists, otherwise falling back to the preferred id or the first control, and Cycle, Move
 * and Select then change focus within the committed list. The remaining types meter held input,
 * sounds and tooltips by time or frame, fit and scroll the menu, step slider values, order pages
 * and build a rounded frame mask from 64×64 art.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PartyMath = Cyrorix.Silksong.Core.PartyMath;

namespace Cyrorix.Silksong.Core{
internal readonly struct MenuBounds{internal readonly double X,Y,Width,Height;internal MenuBounds(double x,double y,double width,double height){X=x;Y=y;Width=width;Height=height;}internal bool Valid=>PartyMath.Finite(X)&&PartyMath.Finite(Y)&&PartyMath.Finite(Width)&&PartyMath.Finite(Height)&&Width>0&&Height>0;internal double CenterX=>X+Width*0.5;internal double CenterY=>Y+Height*0.5;}
internal readonly struct MenuControl{internal readonly string Id;internal readonly MenuBounds Bounds;internal readonly MenuControlKind Kind;internal readonly bool Scroll;internal MenuControl(string id,MenuBounds bounds,MenuControlKind kind,bool scroll){Id=id;Bounds=bounds;Kind=kind;Scroll=scroll;}}
/// <summary>
/// Controls for the next frame are gathered in a second list while the committed one stays
/// queryable; Commit swaps the two.
/// </summary>
internal sealed class MenuFocus{internal const int Capacity=512;private List<MenuControl> current=new List<MenuControl>(),next=new List<MenuControl>();private string focused="",preferred="";
internal string Id=>focused;internal int Count=>current.Count;internal MenuControl Selected=>Find(focused)>=0?current[Find(focused)]:default(MenuControl);
/// <summary>
/// Add refuses an empty id, invalid bounds, a full list, or an id already added this frame, so the
/// first registration of an id wins.
/// </summary>
internal void Begin(string preferred){this.preferred=preferred;next.Clear();}internal bool Add(string id,MenuBounds bounds,MenuControlKind kind,bool scroll){if(string.IsNullOrEmpty(id)||!bounds.Valid||next.Count>=Capacity||next.Any(x=>x.Id==id))return false;next.Add(new MenuControl(id,bounds,kind,scroll));return true;}
internal void Commit(){(current,next)=(next,current);next.Clear();if(Find(focused)>=0)return;focused=Find(preferred)>=0?preferred:current.Count>0?current[0].Id:"";}internal bool Select(string id){if(Find(id)<0)return false;focused=id;return true;}private int Find(string id){for(int i=0;i<current.Count;i++)if(current[i].Id==id)return i;return -1;}
internal void Clear(){current.Clear();next.Clear();focused=preferred="";}internal bool Cycle(bool reverse){if(current.Count==0)return false;int i=Find(focused);i=i<0?(reverse?current.Count-1:0):(i+(reverse?-1:1)+current.Count)%current.Count;focused=current[i].Id;return true;}
/// <summary>
/// Only a single unit step on one axis is accepted. A candidate must lie more than one unit ahead.
/// Its cost is the distance ahead, plus five times the sideways offset beyond half the two
/// controls' combined cross size, plus 0.08 of the whole offset. Moving right from a 40-high
/// control at (0,0), one at (100,60) costs 100+100+4.8=204.8, so one at (150,0) costing 150 wins.
/// </summary>
internal bool Move(int x,int y){if(current.Count==0||((x!=1&&x!=-1||y!=0)&&(y!=1&&y!=-1||x!=0)))return false;int start=Find(focused);if(start<0){focused=current[0].Id;return true;}var a=current[start].Bounds;double best=double.MaxValue;int chosen=-1;for(int i=0;i<current.Count;i++){if(i==start)continue;var b=current[i].Bounds;var dx=b.CenterX-a.CenterX;var dy=b.CenterY-a.CenterY;double along=x!=0?dx*x:dy*y;if(along<=1)continue;double side=Math.Abs(x!=0?dy:dx);double overlap=x!=0?(a.Height+b.Height)*.5:(a.Width+b.Width)*.5;double cost=along+Math.Max(0,side-overlap)*5+side*.08;if(cost<best){best=cost;chosen=i;}}if(chosen<0)return false;focused=current[chosen].Id;return true;}
/// <summary>
/// Returns a scroll amount: negative to bring content above the padded top into view, positive for
/// content below the padded bottom. Content taller than the padded viewport has its top aligned,
/// and padding is capped at a quarter of the viewport height.
/// </summary>
internal static double Reveal(MenuBounds content,MenuBounds viewport,double padding=10){if(!content.Valid||!viewport.Valid||!PartyMath.Finite(padding))return 0;padding=PartyMath.Clamp(padding,0,viewport.Height*0.25);if(content.Y<viewport.Y+padding||content.Height>viewport.Height-padding*2)return content.Y-viewport.Y-padding;if(content.Y+content.Height>viewport.Y+viewport.Height-padding)return content.Y+content.Height-viewport.Y-viewport.Height+padding;return 0;}}
/// <summary>
/// A new direction fires at once, then after 0.36 s and every 0.09 s while held; zero direction or
/// non-finite time resets.
/// </summary>
internal sealed class MenuRepeat{private int held;private double next;internal int Tick(int direction,double now){if(!PartyMath.Finite(now)){Reset();return 0;}if(direction==0){Reset();return 0;}if(direction!=held){held=direction;next=now+.36;return direction;}if(now<next)return 0;next=now+.09;return direction;}internal void Reset(){held=0;next=0;}}
/// <summary>
/// NaN or non-positive sizes give 0 because the tests are negated comparisons.
/// </summary>
internal static class MenuFrameLayout{internal static double Corner(double width,double height,double limit=21)=>!(width>0)||!(height>0)?0:Math.Min(limit,Math.Min(height*.42,width*.25));
internal static double Inset(double corner)=>corner*5.5/63;internal static double Stroke(double corner)=>corner*3/63;
/// <summary>
/// ThreadAlpha applies a smoothstep fade over up to 12 pixels from each end: width 100 at x 6 gives
/// alpha 0.5. Mask throws unless the corner fits twice in the smaller side and art holds 64×64
/// values.
/// </summary>
internal static double ThreadAlpha(int x,int width){if(width<2||x<0||x>=width)return 0;double soft=Math.Min(12,(width-1)*.5),s=Math.Min(1,Math.Min(x,width-1-x)/soft);return s*s*(3-2*s);}internal static byte[] Mask(int width,int height,int corner,float[]art){if(width<2||height<2||corner<1||2*corner>Math.Min(width,height)||art.Length!=64*64)throw new ArgumentOutOfRangeException();var destination=new byte[checked(width*height)];double inset=Inset(corner),stroke=Stroke(corner);
// Put keeps the highest alpha per pixel so overlapping passes never darken one another; Sample
// interpolates the art bilinearly with clamped coordinates.
void Put(int x,int y,double a){int at=y*width+x;byte b=(byte)Math.Round(255*Math.Max(0,Math.Min(1,a)));if(b>destination[at])destination[at]=b;}double Sample(double x,double y){x=Math.Max(0,Math.Min(63,x));y=Math.Max(0,Math.Min(63,y));int ax=(int)x,ay=(int)y,bx=Math.Min(63,ax+1),by=Math.Min(63,ay+1);double tx=x-ax,ty=y-ay;return(art[ay*64+ax]*(1-tx)+art[ay*64+bx]*tx)*(1-ty)+(art[by*64+ax]*(1-tx)+art[by*64+bx]*tx)*ty;}
double Coverage(int pixel,double center)=>Math.Max(0,Math.Min(pixel+1,center+stroke*.5)-Math.Max(pixel,center-stroke*.5));
// Corner pixels sample the art scaled to the corner size and are mirrored to all four corners. The
// edge bands start two pixels inside the corners so they overlap the art, and draw a stroke line
// at the inset distance.
for(int y=0;y<corner;y++)for(int x=0;x<corner;x++){double a=Sample(.5+(x+.5)*63.0/corner,.5+(y+.5)*63.0/corner);Put(x,y,a);Put(width-1-x,y,a);Put(x,height-1-y,a);Put(width-1-x,height-1-y,a);}for(int x=Math.Max(0,corner-2);x<Math.Min(width,width-corner+2);x++)for(int y=0;y<corner;y++){double a=Coverage(y,inset);Put(x,y,a);Put(x,height-1-y,a);}for(int y=Math.Max(0,corner-2);y<Math.Min(height,height-corner+2);y++)for(int x=0;x<corner;x++){double a=Coverage(x,inset);Put(x,y,a);Put(width-1-x,y,a);}return destination;}}
/// <summary>
/// Next wraps through Order, so page 6 goes forward to 0, and a page outside Order goes to 0.
/// </summary>
internal static class MenuPages{internal static readonly int[]PersonalOrder={0,7,1,2},Order={0,7,1,2,3,4,5,6};internal static bool Personal(int page)=>page==0||page==1||page==2||page==7;internal static int Next(int page,int direction){int at=Array.IndexOf(Order,page);return at<0?0:Order[(at+(direction<0?-1:1)+Order.Length)%Order.Length];}}
/// <summary>
/// Accept allows at most one sound per frame and drops a repeat of the same sound within 0.08 s for
/// Slider, 0.06 s for Select, or 0.025 s otherwise.
/// </summary>
internal sealed class MenuSoundGate{private int frame=-1;private double at=-1;private MenuSound previous;internal bool Accept(MenuSound sound,int currentFrame,double now){if(currentFrame<0||!PartyMath.Finite(now)||now<0||currentFrame==frame)return false;double window=sound==MenuSound.Slider?.08:sound==MenuSound.Select?.06:.025;if(now>=at&&sound==previous&&now-at<window)return false;frame=currentFrame;at=now;previous=sound;return true;}internal void Reset(){frame=-1;at=-1;previous=MenuSound.Select;}}
/// <summary>
/// Ready needs the same text for 0.4 s, and new text or time going backwards restarts the wait.
/// Place puts the box right of and below the pointer, flips it above when it would cross the
/// bottom, and keeps it at least 8 from the screen edges.
/// </summary>
internal sealed class MenuTooltip{private string text="";private double since;internal bool Ready(string next,double now){if(!PartyMath.Finite(now)||string.IsNullOrEmpty(next)){Reset();return false;}if(text!=next||now<since){text=next;since=now;return false;}return now-since>=.4;}internal void Reset(){text="";since=0;}internal static MenuBounds Place(double x,double y,double width,double height,double screenWidth,double screenHeight){if(!PartyMath.Finite(x)||!PartyMath.Finite(y)||!PartyMath.Finite(width)||!PartyMath.Finite(height)||!PartyMath.Finite(screenWidth)||!PartyMath.Finite(screenHeight)||screenWidth<40||screenHeight<40)return default(MenuBounds);width=PartyMath.Clamp(width,32,screenWidth-16);height=PartyMath.Clamp(height,24,screenHeight-16);double below=y+20;if(below+height>screenHeight-8)below=y-height-14;return new MenuBounds(PartyMath.Clamp(x+18,8,screenWidth-width-8),PartyMath.Clamp(below,8,screenHeight-height-8),width,height);}}
internal readonly struct MenuViewport{internal readonly double Scale,X,Y,Width,Height;private MenuViewport(double scale,double x,double y,double width,double height){Scale=scale;X=x;Y=y;Width=width;Height=height;}
internal static MenuViewport Fit(double screenWidth,double screenHeight,double width,double height,double padX=40,double padY=25){if(!PartyMath.Finite(screenWidth)||!PartyMath.Finite(screenHeight)||screenWidth<=0||screenHeight<=0||!PartyMath.Finite(width)||!PartyMath.Finite(height)||width<=0||height<=0||!PartyMath.Finite(padX)||!PartyMath.Finite(padY)||padX<0||padY<0)return default(MenuViewport);double scale=Math.Min(screenWidth/(width+padX*2),screenHeight/(height+padY*2));return new MenuViewport(scale,(screenWidth/scale-width)*0.5,(screenHeight/scale-height)*0.5,width,height);}}
/// <summary>
/// Rounds halves away from zero on the grid counted from the minimum: 1.25 in 0–2 with step 0.5
/// becomes 1.5.
/// </summary>
internal static class MenuValue{internal static double Snap(double value,double minimum,double maximum,double step){if(!PartyMath.Finite(minimum)||!PartyMath.Finite(maximum)||maximum<minimum)return 0;if(!PartyMath.Finite(value))value=minimum;value=PartyMath.Clamp(value,minimum,maximum);if(!PartyMath.Finite(step)||step<=0)return value;return PartyMath.Clamp(minimum+Math.Round((value-minimum)/step,MidpointRounding.AwayFromZero)*step,minimum,maximum);}
internal static double Adjust(double value,double minimum,double maximum,double step,int direction){if(!PartyMath.Finite(step)||step<=0)return Snap(value,minimum,maximum,step);value=Snap(value,minimum,maximum,step);return Snap(value+Math.Sign(direction)*step,minimum,maximum,step);}}
/// <summary>
/// A press counts once per hold and once per frame; Release must run before the next press
/// registers.
/// </summary>
internal sealed class PanelHotkey{private int frame=-1;private bool held;internal bool Press(int currentFrame){if(held||frame==currentFrame)return false;frame=currentFrame;held=true;return true;}internal void Release(){held=false;}}
}
