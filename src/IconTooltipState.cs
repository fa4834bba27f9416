/*
 * Keeps one tooltip label with its anchor and pointer positions. An offer replaces the stored
 * label when the frame changes or its priority is equal or higher, so the last equal-priority
 * offer wins.
 */
using System;
using UnityEngine;
namespace CraftSettings {
 //단일 상태를 공유해도 한 프레임에는 자신이 그린 라벨만 남기며, 하위 라벨이 상위 라벨을 덮지 않게 우선순위를 둔다.
 public sealed class IconTooltipState {
  int priority;
  public string Label { get; private set; }
  public Vector2 ScreenPoint { get; private set; }
  public Vector2 ScreenPointer { get; private set; }
  public int Frame { get; private set; }
  public IconTooltipState() { Frame=-1; }
  public void Offer(int frame,string label,Vector2 point,int value) { Offer(frame,label,point,point,value); }
  public void Offer(int frame,string label,Vector2 point,Vector2 pointer,int value) {
   if(string.IsNullOrEmpty(label))return;
   if(Frame!=frame||value>=priority){Frame=frame;Label=label;ScreenPoint=point;ScreenPointer=pointer;priority=value;}
  }
  public bool Visible(int frame) { return Frame==frame&&!string.IsNullOrEmpty(Label); }
  /// <summary>
  /// The label stays visible for one frame after it was offered, as long as the pointer has not
  /// moved 0.01 or more: stored at frame 10, it shows at frame 11 and is hidden at 12.
  /// </summary>
  public bool Visible(int frame,Vector2 pointer) { int age=frame-Frame;return age>=0&&age<=1&&!string.IsNullOrEmpty(Label)&&Math.Abs(pointer.x-ScreenPointer.x)<0.01f&&Math.Abs(pointer.y-ScreenPointer.y)<0.01f; }
  public void Clear() { Frame=-1;Label=null;priority=0; }
  public void ClearSource(int value) { if(priority==value)Clear(); }
 }
}
