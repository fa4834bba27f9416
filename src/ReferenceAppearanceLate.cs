/*
 * While in the editor, reapplies slice geometry, hover state and opacity to the assigned reference
 * image every frame.
 */
using HarmonyLib;
using UnityEngine;

namespace CraftSettings
{
    /// <summary>
    /// The high order value makes this LateUpdate run after lower-ordered scripts, so these
    /// refreshes are applied last in the frame.
    /// </summary>
    [DefaultExecutionOrder(32500)]
    public sealed class ReferenceAppearanceLate : MonoBehaviour
    {
        public ModuleCraftReferenceImage Target;

        private void LateUpdate()
        {
            if (Target != null && HighLogic.LoadedSceneIsEditor)
            {
                Target.RefreshSliceGeometry();
                Target.RefreshHover();
                Target.ApplyOpacity();
            }
        }
    }
}
