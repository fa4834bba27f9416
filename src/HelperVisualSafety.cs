/*
 * Outside the editor scene, turns off the renderers and colliders that belong to this part itself
 * and returns true; inside the editor it does nothing.
 */
using UnityEngine;
namespace CraftSettings {
 public static class HelperVisualSafety {
  public static bool HideOutsideEditor(Part part) {
   if(HighLogic.LoadedSceneIsEditor)return false;
   if(part!=null){
    foreach(Renderer r in part.GetComponentsInChildren<Renderer>(true))if(r.GetComponentInParent<Part>()==part)r.enabled=false;
    foreach(Collider c in part.GetComponentsInChildren<Collider>(true))if(c.GetComponentInParent<Part>()==part)c.enabled=false;
   }
   return true;
  }
 }
}
