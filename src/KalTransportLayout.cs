/*
 * Normalizes the displayed, snapped and applied values of a 0–100 speed slider, and squeezes
 * captions onto one line that fits a measured width, ending in an ellipsis when cut.
 */
using System;
using System.Globalization;
using UnityEngine;
namespace CraftSettings{public static class KalSpeedSlider{public const float Minimum=0f;public const float Maximum=100f;
public static float VisualValue(float current){return float.IsNaN(current)||float.IsInfinity(current)?Maximum:Mathf.Clamp(current,Minimum,Maximum);}
/// <summary>
/// In-range values round to whole numbers, so 42.5 becomes 43; other values pass through unchanged
/// for ShouldApply to reject.
/// </summary>
public static float SnapValue(float proposed){return float.IsNaN(proposed)||float.IsInfinity(proposed)||proposed<0f||proposed>Maximum?proposed:(float)Math.Round(proposed,MidpointRounding.AwayFromZero);}
public static bool ShouldApply(float current,float proposed,bool deliberateInput){return deliberateInput&&!float.IsNaN(proposed)&&!float.IsInfinity(proposed)&&proposed>=Minimum&&proposed<=Maximum&&(float.IsNaN(current)||float.IsInfinity(current)||Math.Abs((double)current-proposed)>.0001);}}
public static class KalCaption{public static string OneLine(string value){return (value??"").Replace('\r',' ').Replace('\n',' ').Replace('\t',' ').Replace('\u2028',' ').Replace('\u2029',' ');}
/// <summary>
/// Binary-searches how many text elements fit with "…" appended, so combining marks are never
/// split; returns "" if even "…" alone doesn't fit.
/// </summary>
public static string Fit(string value,float width,Func<string,float> measure){string full=OneLine(value);if(float.IsNaN(width)||width<=0f||measure==null)return "";if(measure(full)<=width)return full;if(measure("…")>width)return "";int[] starts=StringInfo.ParseCombiningCharacters(full);int low=0,high=starts.Length;while(low<high){int count=(low+high+1)/2;int end=count<starts.Length?starts[count]:full.Length;if(measure(full.Substring(0,end)+"…")<=width)low=count;else high=count-1;}return full.Substring(0,low<starts.Length?starts[low]:full.Length)+"…";}}}
