/*
 * Lays out a bottom-docked timeline panel whose toolbar groups wrap onto extra rows as it narrows,
 * maps ruler pixels to seconds with snapping to tick steps, and places a playhead badge and an
 * editor window; a second class turns raw names into display text. TimeAt, MagneticTimeAt and
 * PlayheadBadge return zero or empty results for any ruler that IsUsableRuler refuses.
 */
using System;using System.Text.RegularExpressions;using UnityEngine;
namespace CraftSettings{
public static class KalTimelineLayout{public const int MaximumMinorTicks=3000;
/// <summary>
/// The panel takes 68.2% of the screen from left, or stretches to 8 px short of the right edge if
/// that leaves under 320 px. Each group scales below 1 only when the panel is narrower than the
/// group's natural width: a 100 px panel gives the name row 84/196 ≈ 0.43.
/// </summary>
public static KalTransportRects Calculate(float screenWidth,float screenHeight,float left,bool showWarning=false){screenWidth=Mathf.Max(1,screenWidth);screenHeight=Mathf.Max(1,screenHeight);left=Mathf.Clamp(Finite(left)?left:0,0,Mathf.Max(0,screenWidth-80));float panelRight=screenWidth*.682f;if(panelRight-left<320)panelRight=screenWidth-8;float width=Mathf.Max(1,panelRight-left);KalTransportRects r=new KalTransportRects();float controlHeight=24;float smallScale=Mathf.Min(1,Mathf.Max(1,width-16)/196);r.Name=new Rect(8,4,166*smallScale,controlHeight);r.Power=new Rect(r.Name.xMax+4*smallScale,4,26*smallScale,controlHeight);
float transportY=width>=800?4:36;float transportX=width>=800?r.Power.xMax+8:8;float transportScale=Mathf.Min(1,Mathf.Max(1,width-transportX-8)/228);r.Priority=new Rect(transportX,transportY,90*transportScale,controlHeight);r.Loop=new Rect(r.Priority.xMax+6*transportScale,transportY,132*transportScale,controlHeight);
// Rows step down by 32 px as width falls below 1400, 800 and 560. The playback controls total 422
// px, and 154 is the Play button's centre, so the group is centred on Play before the 8 px margin
// clamp.
float playbackY=width>=1400?4:width>=800?36:68;float playbackWidth=Mathf.Min(422,Mathf.Max(1,width-16));float playbackScale=playbackWidth/422;float playbackX=Mathf.Clamp(width*.5f-154*playbackScale,8,Mathf.Max(8,width-playbackWidth-8));r.Direction=new Rect(playbackX,playbackY,100*playbackScale,controlHeight);r.First=new Rect(r.Direction.xMax+4*playbackScale,playbackY,30*playbackScale,controlHeight);r.Play=new Rect(r.First.xMax+4*playbackScale,playbackY,32*playbackScale,controlHeight);r.Last=new Rect(r.Play.xMax+4*playbackScale,playbackY,30*playbackScale,controlHeight);r.SpeedLabel=new Rect(r.Last.xMax+8*playbackScale,playbackY,88*playbackScale,controlHeight);r.Speed=new Rect(r.SpeedLabel.xMax+4*playbackScale,playbackY,64*playbackScale,controlHeight);r.SpeedValue=new Rect(r.Speed.xMax+6*playbackScale,playbackY,48*playbackScale,controlHeight);
float rowY=width>=800?4:width>=560?36:100;float rowWidth=Mathf.Min(270,Mathf.Max(1,width-16));float rowX=width>=560?width-rowWidth-8:8;float rowScale=rowWidth/270;r.SizeLabel=new Rect(rowX,rowY,70*rowScale,controlHeight);r.SizeSlider=new Rect(r.SizeLabel.xMax+4*rowScale,rowY+6,90*rowScale,14);r.Editor=new Rect(r.SizeSlider.xMax+6*rowScale,rowY,100*rowScale,controlHeight);
// Transport never sits below playback, so the playback and size rows mark the toolbar's bottom.
// For a 1400 px panel on a 1080 px screen: rulerY is 36, panelHeight is max(108, 150) = 150, and
// visibleHeight is 150−36−22 = 92.
float toolbarBottom=Mathf.Max(r.Last.yMax,r.Editor.yMax);float rulerY=toolbarBottom+8;float availablePanelHeight=Mathf.Clamp(screenHeight*.114f,150,220);float panelHeight=Mathf.Max(rulerY+72,availablePanelHeight);float visibleHeight=Mathf.Max(1,Mathf.Min(panelHeight,screenHeight)-rulerY-22);
// The 22 px held back is added again only with showWarning, which gives a 128 or 150 px panel
// anchored to the screen's bottom in that example.
float visiblePanelHeight=Mathf.Min(rulerY+visibleHeight+(showWarning?22:0),screenHeight);r.Panel=new Rect(left,Mathf.Max(0,screenHeight-visiblePanelHeight),width,visiblePanelHeight);
// The widths sum so that the unit box ends exactly 8 px from the panel's right edge.
float lengthGroupWidth=Mathf.Min(88,Mathf.Max(32,(width-24)*.22f));r.Ruler=new Rect(8,rulerY,Mathf.Max(1,width-22-lengthGroupWidth),visibleHeight);r.Length=new Rect(r.Ruler.xMax+6,rulerY,lengthGroupWidth-18-4,22);r.LengthUnit=new Rect(r.Length.xMax+4,rulerY,18,22);
return r;}
/// <summary>
/// For a ruler at x 8 and 400 wide, with pointer 208 and 10 s, the fraction is 0.5, so the result
/// is 5 s.
/// </summary>
public static float TimeAt(float pointerX,Rect ruler,float seconds){if(!Finite(seconds)||seconds<=0||!Finite(pointerX)||!IsUsableRuler(ruler))return 0;double fraction=Math.Max(0,Math.Min(1,((double)pointerX-ruler.x)/ruler.width));return (float)(fraction*seconds);}
public static float MagneticTimeAt(float pointerX,Rect ruler,float seconds){
float time=TimeAt(pointerX,ruler,seconds);if(!Finite(time)||!Finite(seconds)||seconds<=0||!IsUsableRuler(ruler))return 0;
if(time<=0||time>=seconds)return time;
double step=MinorTickStep(seconds,ruler.width);
// With 10 s on 400 px the minor step is 0.2 s, so 4.93 s rounds to tick 25, about 5.0 s; the index
// is clamped to MinorTickCount.
int tick=(int)Math.Max(0,Math.Min(MinorTickCount(seconds,ruler.width),Math.Round(time/step,MidpointRounding.AwayFromZero)));
double snapped=tick*step;
double difference=Math.Abs(time-snapped);
double endDifference=(double)seconds-time;
// The end is a snap target too, and it is chosen only when it is strictly closer than the nearest
// counted tick.
if(endDifference<difference){snapped=seconds;difference=endDifference;}
return (float)snapped;
}
/// <summary>
/// Aims for 72 px between major ticks but no more than 300 of them, then rounds up to 1, 2 or 5
/// times a power of ten: 10 s over 400 px wants 1.8 s, so the step is 2 s.
/// </summary>
public static float TickStep(float seconds,float width){if(!Finite(seconds)||seconds<=0||!Finite(width)||width<=0)return 1;double desired=Math.Max(seconds*72d/Math.Max(1,width),seconds/300d);double magnitude=Math.Pow(10,Math.Floor(Math.Log10(Math.Max(1e-9,desired))));double ratio=desired/magnitude;double major=(ratio<=1?1:ratio<=2?2:ratio<=5?5:10)*magnitude;return (float)Math.Min(float.MaxValue,Math.Max(1e-9,major));}
public static float MinorTickStep(float seconds,float width){return (float)Math.Max(float.Epsilon,TickStep(seconds,width)/10d);}
public static int MinorTickCount(float seconds,float width){if(!Finite(seconds)||seconds<=0||!Finite(width)||width<=0)return 0;return (int)Math.Min(MaximumMinorTicks,Math.Floor((double)seconds/MinorTickStep(seconds,width)));}
/// <summary>
/// Checking xMax and yMax catches a position plus size that overflows.
/// </summary>
public static bool IsUsableRuler(Rect ruler)=>Finite(ruler.x)&&Finite(ruler.y)&&Finite(ruler.width)&&Finite(ruler.height)&&ruler.width>0&&ruler.height>0&&Finite(ruler.xMax)&&Finite(ruler.yMax);
public static KalPlayheadRects PlayheadBadge(Rect ruler,float cursorX,float captionWidth,float captionHeight){
KalPlayheadRects result=new KalPlayheadRects();if(!IsUsableRuler(ruler))return result;if(!Finite(cursorX))cursorX=ruler.x;if(!Finite(captionWidth)||captionWidth<0)captionWidth=0;if(!Finite(captionHeight)||captionHeight<0)captionHeight=14;
// The badge is the caption plus 14 px wide (34–180) and plus 4 px tall (20–40), and never larger
// than the ruler.
float badgeWidth=(float)Math.Min(ruler.width,Math.Min(180,Math.Max(34,captionWidth+14d)));float badgeHeight=(float)Math.Min(ruler.height,Math.Min(40,Math.Max(20,captionHeight+4d)));
float badgeX=Mathf.Clamp(cursorX-badgeWidth*.5f,ruler.x,ruler.xMax-badgeWidth);float badgeY=ruler.y+(float)Math.Min(1,ruler.height-badgeHeight);
result.Badge=new Rect(badgeX,badgeY,badgeWidth,badgeHeight);
float inset=(float)Math.Min(7,badgeWidth*.25);float textHeight=(float)Math.Min(badgeHeight,captionHeight);
result.Text=new Rect(badgeX+inset,badgeY+(badgeHeight-textHeight)*.5f,(float)Math.Max(0,badgeWidth-inset*2),textHeight);
// The stem follows the cursor rather than the clamped badge, so it still marks the true time at a
// ruler end; the pointer is then kept under the badge.
float stemWidth=(float)Math.Min(2,ruler.width);float stemX=Mathf.Clamp(cursorX-stemWidth*.5f,ruler.x,ruler.xMax-stemWidth);result.TipX=stemX+stemWidth*.5f;
float pointerWidth=(float)Math.Min(10,badgeWidth);float pointerHeight=(float)Math.Min(5,Math.Max(0,ruler.yMax-result.Badge.yMax));float pointerX=Mathf.Clamp(result.TipX-pointerWidth*.5f,badgeX,result.Badge.xMax-pointerWidth);
result.Pointer=new Rect(pointerX,result.Badge.yMax,pointerWidth,pointerHeight);
// The stem overlaps the pointer by 1 px so no gap shows between them.
float stemY=result.Pointer.yMax-(float)Math.Min(1,pointerHeight);result.Stem=new Rect(stemX,stemY,stemWidth,(float)Math.Max(0,ruler.yMax-stemY));
return result;}
/// <summary>
/// The screen less a 24 px margin wins over the 600 minimum: 1200 requested on 1280×720 gives
/// min(1.41, 1.48, 1.02), about 870×696.
/// </summary>
public static Rect EditorFit(Rect current,int screenWidth,int screenHeight,float requestedWidth){if(!Finite(requestedWidth))requestedWidth=850f;const float Width=850,MinimumWidth=600,MaximumWidth=2000,Height=680,Margin=24;float availableWidth=Mathf.Max(1,screenWidth-Margin);float availableHeight=Mathf.Max(1,screenHeight-Margin);float scale=Mathf.Min(Mathf.Clamp(requestedWidth,MinimumWidth,MaximumWidth)/Width,Mathf.Min(availableWidth/Width,availableHeight/Height));float fittedWidth=Width*scale;float fittedHeight=Height*scale;
return new Rect(Mathf.Clamp(current.x,0,Mathf.Max(0,screenWidth-fittedWidth)),Mathf.Clamp(current.y,0,Mathf.Max(0,screenHeight-fittedHeight)),fittedWidth,fittedHeight);}
static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
}
public static class KalDisplayLabels{
static readonly string[][] PartTerms={
new[]{"Telescoping Hydraulic Cylinder","텔레스코픽 유압 실린더"},new[]{"Turboshaft Engine","터보샤프트 엔진"},new[]{"Alligator Hinge","악어 힌지"},new[]{"Hydraulic Cylinder","유압 실린더"},new[]{"Light Duty Rotor","소형 로터"},new[]{"Standard Rotor","중형 로터"},new[]{"Heavy Rotor","대형 로터"},new[]{"Rotation Servo","회전 서보"},new[]{"Reaction Wheel","리액션휠"},new[]{"Command Pod","사령선"},new[]{"Controller","컨트롤러"},new[]{"Hinge","힌지"},new[]{"Engine","엔진"}};
/// <summary>
/// A changed result from DisplayPropertyName or L10n.Text wins; otherwise camel case and
/// underscores become spaces, so "maxSpeed_rpm" gives "max Speed rpm".
/// </summary>
public static string Action(string raw,string nativeCaption){raw=raw??"";string direct=PartPropertyEditor.DisplayPropertyName(raw??"");if(!string.Equals(direct,raw??"",StringComparison.Ordinal))return direct;string source=string.IsNullOrWhiteSpace(nativeCaption)?(raw??""):nativeCaption;string translated=L10n.Text(source);if(translated!=source)return translated;return Regex.Replace(Regex.Replace(source,"([a-z0-9])([A-Z])","$1 $2"),"[_]+"," ").Trim();}
/// <summary>
/// Only the first matching term is replaced, so longer phrases come before their shorter forms.
/// English terms match as whole words with case ignored, and text with no match goes whole through
/// L10n.Text.
/// </summary>
public static string PartTitle(string original){string text=original??"";foreach(string[] term in PartTerms){string localized=L10n.Text(term[1]);if(Regex.IsMatch(text,"\\b"+Regex.Escape(term[0])+"\\b",RegexOptions.IgnoreCase))return Regex.Replace(text,"\\b"+Regex.Escape(term[0])+"\\b",match=>localized,RegexOptions.IgnoreCase);if(text.IndexOf(term[1],StringComparison.Ordinal)>=0)return text.Replace(term[1],localized);}return L10n.Text(text);}
}}
