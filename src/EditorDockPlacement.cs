/*
 * Measures where the editor's own UI sits on screen and passes those measurements to
 * EditorDockLayout.Calculate, which turns them into dock rectangles. Current measures at most once
 * per Unity frame and reuses the stored values for any further calls in that frame.
 * MeasureNativeUi reads private editor fields through reflection: the part list grid, the ship
 * name field and the top panel buttons. It finds each one's screen bounds with TryBounds and
 * widens a bounds box to its enclosing top bar with TopFrame. All rectangles use GUI coordinates,
 * with y measured down from the top of the screen.
 */
using System;
using System.Reflection;
using UnityEngine;
using KSP.UI.Screens;
namespace CraftSettings {
 public static class EditorDockPlacement {
  /// <summary>
  /// Scratch buffer for GetWorldCorners; TryBounds overwrites it on every call.
  /// </summary>
  static readonly Vector3[] corners = new Vector3[4];
  static readonly FieldInfo PartGrid = typeof(EditorPartList).GetField("partGrid", BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);
  static readonly FieldInfo ShipName = typeof(EditorLogic).GetField("shipNameField", BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);
  static readonly FieldInfo[] TopButtons = Array.ConvertAll(new string[]{"partPanelBtn","actionPanelBtn","crewPanelBtn","cargoPanelBtn","switchEditorBtn"}, name => typeof(EditorLogic).GetField(name, BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance));
  /// <summary>
  /// Frame number of the last measurement; -1 forces a measurement on the first call.
  /// </summary>
  static int frame = -1;
  static float measuredRight, measuredTop = 28f, measuredTools;
  static float measuredSidebarTop = 28f;
  static float measuredHeaderRight, measuredHeaderY, measuredHeaderHeight = 28f;
  public static EditorDockRects Current(float preferredHeaderWidth) {
   if (frame!=Time.frameCount) { frame=Time.frameCount; MeasureNativeUi(); }
   return EditorDockLayout.Calculate(Screen.width, Screen.height, measuredRight, measuredTop, measuredTools, preferredHeaderWidth, measuredSidebarTop, measuredHeaderRight, measuredHeaderY, measuredHeaderHeight);
  }
  static void MeasureNativeUi(){
   // Resets every value to its default first, so a UI element that has disappeared does not leave
   // an old value behind.
   measuredRight=0f; measuredTop=28f; measuredTools=0f; measuredSidebarTop=28f; measuredHeaderRight=0f; measuredHeaderY=0f; measuredHeaderHeight=28f;
   var list=EditorPartList.Instance;
   // With no part list, assumes a left panel that is 17% of the screen wide, capped at 300; at
   // 1920 wide, 326.4 is capped to 300.
   if(list==null) measuredRight=Mathf.Min(300f, Screen.width*0.17f);
   else if(list.isActiveAndEnabled && list.gameObject.activeInHierarchy){
    var grid=PartGrid==null?null:PartGrid.GetValue(list) as RectTransform;
    // Walks up from the grid (or from the list itself) and stops at the first ancestor that looks
    // like the left panel: it starts within 8 px of the left edge, is wider than 50 and narrower
    // than 520 or 60% of the screen, and is taller than 80.
    for(var item=(Transform)(grid!=null?grid:list.transform); item!=null; item=item.parent){
     if(TryBounds(item as RectTransform,out var rect) && rect.xMin<=8f && rect.xMax>8f && rect.width>50f && rect.width<Mathf.Min(520f,Screen.width*0.6f) && rect.height>80f){ measuredRight=rect.xMax; break; }
    }
   }
   var logic=EditorLogic.fetch;
   // Without EditorLogic, the values after this point keep their defaults: tools at 0 and sidebar
   // top at 28.
   if(logic==null) return;
   var header=ShipName==null?null:ShipName.GetValue(logic) as Component;
   if(header!=null && header.gameObject.activeInHierarchy && TryBounds(header.transform as RectTransform,out var top) && top.width>20f && top.height>8f && top.y<80f){
    // The header's left edge goes into measuredHeaderRight, its top is clamped at 0 and its height
    // at 1 or more, and measuredTop becomes the header's bottom edge.
    top=TopFrame(header.transform,top); measuredHeaderRight=top.xMin; measuredHeaderY=Mathf.Max(0f,top.yMin); measuredHeaderHeight=Mathf.Max(1f,top.yMax-measuredHeaderY); measuredTop=measuredHeaderY+measuredHeaderHeight;
   }
   bool found=false; Rect union=default(Rect); Transform unionParent=null;
   foreach(var field in TopButtons){
    var button=field==null?null:field.GetValue(logic) as Component;
    if(button==null || !button.gameObject.activeInHierarchy || !TryBounds(button.transform as RectTransform,out var rect) || !EditorDockLayout.IsTopTool(rect,Screen.width)) continue;
    unionParent=button.transform;
    // Grows one bounding box over all accepted buttons; unionParent ends up as the last accepted
    // button, and TopFrame widens the box from there.
    if(!found){union=rect;found=true;}else union=Rect.MinMaxRect(Mathf.Min(union.xMin,rect.xMin),Mathf.Min(union.yMin,rect.yMin),Mathf.Max(union.xMax,rect.xMax),Mathf.Max(union.yMax,rect.yMax));
   }
   // With no visible top buttons, the tools edge falls back to the header's left edge.
   if(found) measuredTools=TopFrame(unionParent,union).xMax; else measuredTools=measuredHeaderRight;
   measuredSidebarTop=measuredTop;
   var tools=logic.toolsUI;
   if(tools!=null){
    foreach(var item in tools.GetComponentsInChildren<RectTransform>(false)){
     // Considers only visible pieces in the top 100 px band that are between 8 and 80 tall and
     // between 8 px and 60% of the screen wide; GetComponentsInChildren also includes the tools
     // root itself.
     if(!item.gameObject.activeInHierarchy || !TryBounds(item,out var rect) || rect.yMin<0f || rect.yMin>100f || rect.height<8f || rect.height>80f || rect.width<8f || rect.width>Screen.width*0.6f) continue;
     measuredSidebarTop=EditorDockLayout.AvoidNativeToolbar(measuredRight,EditorDockLayout.BarWidth,measuredSidebarTop,rect);
    }
   }
  }
  static Rect TopFrame(Transform child, Rect content){
   var result=content;
   // Checks every ancestor without stopping early; each accepted frame must cover the previous
   // result horizontally, so the outermost matching ancestor wins.
   for(var item=child.parent; item!=null; item=item.parent){
    if(TryBounds(item as RectTransform,out var rect) && EditorDockLayout.IsTopFrame(rect,content,Screen.width) && rect.x<=result.x && rect.xMax>=result.xMax) result=rect;
   }
   return result;
  }
  internal static bool TryBounds(RectTransform item,out Rect rect){
   rect=default(Rect); if(item==null) return false;
   // Overlay canvases need a null camera for WorldToScreenPoint; other render modes use the
   // canvas's world camera.
   var canvas=item.GetComponentInParent<Canvas>(); var cam=canvas!=null && canvas.renderMode!=RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
   item.GetWorldCorners(corners); var first=RectTransformUtility.WorldToScreenPoint(cam,corners[0]);
   // Flips screen y (origin at the bottom) to GUI y (origin at the top), then takes the min and
   // max over all four corners.
   float left=first.x,right=first.x,top=Screen.height-first.y,bottom=top;
   for(int i=1;i<corners.Length;i++){var p=RectTransformUtility.WorldToScreenPoint(cam,corners[i]); float y=Screen.height-p.y; left=Mathf.Min(left,p.x); right=Mathf.Max(right,p.x); top=Mathf.Min(top,y); bottom=Mathf.Max(bottom,y);}
   // Rejects bounds that are NaN or infinite on the left, or that lie entirely off screen.
   if(float.IsNaN(left)||float.IsInfinity(left)||right<0||left>Screen.width||bottom<0||top>Screen.height) return false;
   rect=Rect.MinMaxRect(left,top,right,bottom); return true;
  }
 }
}
