/*
 * Lays out up to eight status cards of 236×118 logical units in a centered grid and sizes their
 * small indicators. Fit uses four columns per row, or one row when rowMode is 1, and scales from a
 * 1280×720 reference times the user scale clamped to 0.7–1.4. It then shrinks the scale so the
 * grid fits inside an edge margin of at most 18 pixels, and anchors the grid to the bottom when
 * anchor is 1, else the top. X and Y place a card by ordinal, centering a short last row: six
 * cards in four columns shift the second row right by 252. Invalid input yields a default layout
 * with zero scale.
 */
namespace Cyrorix.Silksong.Core{internal readonly struct HudLayout{internal const double CardWidth=236,CardHeight=118,GapX=16,GapY=12;internal const int MaximumSilkColumns=24;internal readonly double Scale,Left,Top,Width,Height;internal readonly int Count,Columns,Rows;private HudLayout(double scale,double left,double top,int count,int columns,int rows){Scale=scale;Left=left;Top=top;Count=count;Columns=columns;Rows=rows;Width=columns*CardWidth+System.Math.Max(0,columns-1)*GapX;Height=rows*CardHeight+System.Math.Max(0,rows-1)*GapY;}internal static HudLayout Fit(double width,double height,int count,double userScale,int anchor,int rowMode=0){if(!PartyMath.Finite(width)||!PartyMath.Finite(height)||width<1||height<1||count<1)return default(HudLayout);count=System.Math.Min(8,count);if(!PartyMath.Finite(userScale))userScale=1;userScale=PartyMath.Clamp(userScale,0.7,1.4);int columns=rowMode==1?count:System.Math.Min(4,count),rows=(count+columns-1)/columns;double unitWidth=columns*CardWidth+(columns-1)*GapX,unitHeight=rows*CardHeight+(rows-1)*GapY,margin=System.Math.Min(18,System.Math.Min(width,height)*0.025),scale=System.Math.Min(width/1280,height/720)*userScale;scale=System.Math.Min(scale,System.Math.Min((width-margin*2)/unitWidth,(height-margin*2)/unitHeight));if(scale<=0)return default(HudLayout);double logicalWidth=width/scale,logicalHeight=height/scale;return new HudLayout(scale,(logicalWidth-unitWidth)*0.5,anchor==1?logicalHeight-unitHeight-margin/scale:margin/scale,count,columns,rows);}internal double X(int ordinal){int row=ordinal/System.Math.Max(1,Columns),span=System.Math.Min(Columns,Count-row*Columns);return Left+(Columns-span)*(CardWidth+GapX)*0.5+(ordinal%System.Math.Max(1,Columns))*(CardWidth+GapX);}internal double Y(int ordinal){return Top+ordinal/System.Math.Max(1,Columns)*(CardHeight+GapY);}internal static int MaskColumns(int maximum,int blue)=>System.Math.Min(10,System.Math.Min(20,System.Math.Max(1,maximum))+System.Math.Min(20,System.Math.Max(0,blue)));
/// <summary>
/// Example: three items with step 20 and width 12, inside the default 236, start at 92.
/// </summary>
internal static double CenteredRow(int count,double step,double itemWidth,double width=236)=>System.Math.Max(0,(width-(System.Math.Max(1,count)-1)*step-itemWidth)*0.5);
internal static double Ratio(int value,int capacity)=>capacity>0?PartyMath.Clamp(value/(double)capacity,0,1):0;
internal static int SilkColumns(int capacity)=>System.Math.Min(MaximumSilkColumns,System.Math.Max(1,capacity));
/// <summary>
/// Clamped to 0–1, so a cost above capacity reads as full.
/// </summary>
internal static double SilkThreshold(double cost,int capacity)=>PartyMath.Clamp(cost/System.Math.Max(1,capacity),0,1);
/// <summary>
/// Returns false for a degenerate triangle; the 1e-6 tolerance keeps points lying on an edge
/// inside.
/// </summary>
internal static bool Barycentric(double x,double y,double ax,double ay,double bx,double by,double cx,double cy,out double a,out double b,out double c){a=b=c=0;double denominator=(by-cy)*(ax-cx)+(cx-bx)*(ay-cy);if(!PartyMath.Finite(denominator)||System.Math.Abs(denominator)<1e-12)return false;a=((by-cy)*(x-cx)+(cx-bx)*(y-cy))/denominator;b=((cy-ay)*(x-cx)+(ax-cx)*(y-cy))/denominator;c=1-a-b;return PartyMath.Finite(a)&&PartyMath.Finite(b)&&PartyMath.Finite(c)&&a>=-1e-6&&b>=-1e-6&&c>=-1e-6;}}}
