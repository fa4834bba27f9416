/*
 * Builds evenly spaced keys for a waveform held as normalized 0–1 key times plus delay links that
 * name an origin key and child keys by exact time, and copies, mirrors and compares such data.
 * KalUniformPlacement either replaces an event track's keys or fills between a curve's two end
 * keys. Both placement results, and the results of Horizontal and Vertical, pass Validate before
 * they are returned.
 */
using System;using System.Collections.Generic;using System.Linq;using UnityEngine;
namespace CraftSettings{
public static class KalUniformPlacement{
public const int MaximumCount=10000;
public const string CountError="키 개수는 1부터 10000 사이의 정수로 입력하세요.";
public const string InteriorError="배치 구간 안에 기존 키가 있습니다. 균등 배치를 적용하지 않았습니다.";
const string LengthError="컨트롤러 길이는 0보다 큰 유한한 숫자여야 합니다.";
const string PrecisionError="키 사이의 간격이 너무 작아 균등 배치할 수 없습니다.";
public static KalWaveformData Build(KalWaveformData original,int count,double sequenceLength){
if(count<1||count>MaximumCount)throw new ArgumentException(CountError);
if(double.IsNaN(sequenceLength)||double.IsInfinity(sequenceLength)||sequenceLength<=0||sequenceLength>float.MaxValue)throw new ArgumentException(LengthError);
if(original==null||original.Keys==null||original.Links==null)throw new ArgumentException("키 목록이 변경되었습니다. 다시 선택하세요.");
// Empty keys are accepted only for an event track without links.
if(original.Keys.Length>0)KalWaveformMath.Validate(original);else if(!original.Events||original.Links.Count!=0)throw new ArgumentException("키 추가에는 첫 키와 마지막 키가 필요합니다.");
if(original.Events)return Events(original,count,sequenceLength);
return Curve(original,count,sequenceLength);}
static KalWaveformData Events(KalWaveformData original,int count,double length){
// Existing keys at exactly 0 or 1 are allowed but dropped: the result holds only the new keys, all
// with value 1, at i/(count−1), so a count of 3 gives 0, 0.5 and 1, and a single key sits at 0.5.
foreach(var key in original.Keys)if(key.time>0&&key.time<1)throw new ArgumentException(InteriorError);
var keys=new Keyframe[count];for(int i=0;i<count;i++)keys[i]=new Keyframe(count==1?.5f:(float)(i/(double)(count-1)),1);
VerifyTimes(keys,length);
var result=new KalWaveformData{Events=true,Keys=keys,Links=new List<KalDelayLink>()};KalWaveformMath.Validate(result);return result;}
static KalWaveformData Curve(KalWaveformData original,int count,double length){
if(original.Keys.Length<2)throw new ArgumentException("키 추가에는 첫 키와 마지막 키가 필요합니다.");
if(original.Keys.Length>2||original.Links.Count>0)throw new ArgumentException(InteriorError);
var first=original.Keys[0];var second=original.Keys[1];var keys=new Keyframe[count+2];keys[0]=first;keys[keys.Length-1]=second;
double timeDelta=(double)second.time-first.time,valueDelta=(double)second.value-first.value;
// Interior keys lie on the straight line between the ends: from (0,0) to (1,10), a count of 4
// gives times 0.2–0.8 with values 2, 4, 6 and 8.
for(int i=1;i<=count;i++){double ratio=i/(double)(count+1);keys[i]=new Keyframe((float)(first.time+timeDelta*ratio),(float)(first.value+valueDelta*ratio));}
VerifyTimes(keys,length);for(int i=0;i<keys.Length-1;i++){var slope=(float)(((double)keys[i+1].value-keys[i].value)/((double)keys[i+1].time-keys[i].time));if(float.IsNaN(slope)||float.IsInfinity(slope))throw new ArgumentException("키 기울기를 계산할 수 없습니다.");
// Both sides of each segment get its straight-line slope, with weights of 1/3.
var left=keys[i];var right=keys[i+1];left.outTangent=right.inTangent=slope;left.outWeight=right.inWeight=.33333334f;
// Masking leaves a left key with only In and a right key with only Out, so the facing sides of
// each segment are unweighted, and interior keys, which are masked both ways, end with neither.
left.weightedMode&=WeightedMode.In;right.weightedMode&=WeightedMode.Out;keys[i]=left;keys[i+1]=right;}
var result=new KalWaveformData{Events=false,Keys=keys,Links=new List<KalDelayLink>()};KalWaveformMath.Validate(result);return result;}
/// <summary>
/// Times must rise strictly both as 0–1 values and after scaling to seconds in float, so keys that
/// are too close to stay distinct at this length are rejected.
/// </summary>
static void VerifyTimes(Keyframe[] keys,double length){float previousTime=-1,previousScaled=-1;foreach(var key in keys){float scaled=(float)(key.time*length);if(float.IsNaN(key.time)||float.IsInfinity(key.time)||key.time<0||key.time>1||key.time<=previousTime||float.IsNaN(scaled)||float.IsInfinity(scaled)||scaled<=previousScaled)throw new ArgumentException(PrecisionError);previousTime=key.time;previousScaled=scaled;}}
}
/// <summary>
/// Keys must be strictly ascending in time, and event tracks carry no links.
/// </summary>
public sealed class KalWaveformData{public bool Events;public Keyframe[] Keys;public List<KalDelayLink> Links;}
public static class KalWaveformMath{
static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
static float TimeMirror(float time)=>(float)(1-(double)time);
public static KalWaveformData Copy(KalWaveformData source){Validate(source);return new KalWaveformData{Events=source.Events,Keys=(Keyframe[])source.Keys.Clone(),Links=source.Links.Select(link=>link.Copy()).ToList()};}
public static void Validate(KalWaveformData source){
if(source==null||source.Keys==null||source.Keys.Length==0||source.Links==null)throw new ArgumentException("키 목록이 변경되었습니다. 다시 선택하세요.");
// Tangents may be infinite but not NaN, weights must stay within 0–1, and the weighted mode within
// 0–3.
float previous=-1;foreach(var key in source.Keys){if(!Finite(key.time)||!Finite(key.value)||key.time<0||key.time>1||key.time<=previous||float.IsNaN(key.inTangent)||float.IsNaN(key.outTangent)||!Finite(key.inWeight)||!Finite(key.outWeight)||key.inWeight<0||key.inWeight>1||key.outWeight<0||key.outWeight>1||(int)key.weightedMode<0||(int)key.weightedMode>3)throw new ArgumentException("시간은 재생 길이 범위로, 값은 유한한 숫자로 입력하세요.");previous=key.time;}
if(source.Events&&source.Links.Count>0)throw new ArgumentException("키 목록이 변경되었습니다. 다시 선택하세요.");
var origins=new HashSet<float>();var children=new HashSet<float>();foreach(var link in source.Links){
// Links match keys by exact float time. Each origin appears in only one link, each child in only
// one link and never as its own origin, and no origin may also be a child.
if(link==null||!Finite(link.origin)||!Finite(link.delay)||link.delay<=0||link.children==null||!origins.Add(link.origin)||!source.Keys.Any(key=>key.time==link.origin))throw new ArgumentException("키 목록이 변경되었습니다. 다시 선택하세요.");
foreach(var child in link.children)if(!Finite(child)||child==link.origin||!children.Add(child)||!source.Keys.Any(key=>key.time==child))throw new ArgumentException("키 목록이 변경되었습니다. 다시 선택하세요.");}
if(origins.Any(children.Contains))throw new ArgumentException("키 목록이 변경되었습니다. 다시 선택하세요.");
}
public static KalWaveformData Horizontal(KalWaveformData source){
var result=Copy(source);
for(int i=0;i<result.Keys.Length;i++){var key=result.Keys[i];float oldInTangent=key.inTangent,oldInWeight=key.inWeight;int oldMode=(int)key.weightedMode;
key.time=TimeMirror(key.time);key.inTangent=-key.outTangent;key.outTangent=-oldInTangent;key.inWeight=key.outWeight;key.outWeight=oldInWeight;
// Swapping sides also swaps the In bit (1) and the Out bit (2), so In becomes Out and Both stays
// Both.
key.weightedMode=(WeightedMode)(((oldMode&1)<<1)|((oldMode&2)>>1));result.Keys[i]=key;}
// Mirroring reverses the key order, so keys and links are re-sorted; link times go through the
// same TimeMirror as key times, so they still match exactly.
result.Keys=result.Keys.OrderBy(key=>key.time).ToArray();
foreach(var link in result.Links){link.origin=TimeMirror(link.origin);link.children=link.children.Select(TimeMirror).OrderBy(time=>time).ToList();}
result.Links=result.Links.OrderBy(link=>link.origin).ToList();Validate(result);return result;
}
public static KalWaveformData Vertical(KalWaveformData source,float minimum,float maximum){
if(source==null||source.Events||!Finite(minimum)||!Finite(maximum))throw new ArgumentException("키 값은 유한한 숫자로 입력하세요.");
var result=Copy(source);double sum=(double)minimum+maximum;
// Each value v becomes minimum+maximum−v, so 3 in a 0–10 range becomes 7; tangents flip sign, and
// a result outside float range is rejected.
for(int i=0;i<result.Keys.Length;i++){var key=result.Keys[i];double mirrored=sum-key.value;if(mirrored<float.MinValue||mirrored>float.MaxValue)throw new ArgumentException("키 값은 유한한 숫자로 입력하세요.");key.value=(float)mirrored;key.inTangent=-key.inTangent;key.outTangent=-key.outTangent;result.Keys[i]=key;}
Validate(result);return result;
}
public static bool Equivalent(KalWaveformData a,KalWaveformData b){
// Compares exactly and in order, including the order of link children; both arguments and their
// lists must be non-null.
if(a.Events!=b.Events||a.Keys.Length!=b.Keys.Length||a.Links.Count!=b.Links.Count)return false;
for(int i=0;i<a.Keys.Length;i++){var x=a.Keys[i];var y=b.Keys[i];if(x.time!=y.time||x.value!=y.value||x.inTangent!=y.inTangent||x.outTangent!=y.outTangent||x.inWeight!=y.inWeight||x.outWeight!=y.outWeight||x.weightedMode!=y.weightedMode)return false;}
for(int i=0;i<a.Links.Count;i++){if(a.Links[i].origin!=b.Links[i].origin||a.Links[i].delay!=b.Links[i].delay||!a.Links[i].children.SequenceEqual(b.Links[i].children))return false;}
return true;}
}
}
