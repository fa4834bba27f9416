/*
 * Hooks the Controller into two late points of each frame: just before every camera renders, and
 * in LateUpdate, which the high execution order runs after most other scripts.
 */
using UnityEngine;

namespace CraftSettings
{
    [DefaultExecutionOrder(32000)]
    public sealed class RulerLateRefresh : MonoBehaviour
    {
        public RulerController Controller;

        private void OnEnable()
        {
            // Unity raises this static event for every camera; OnDisable removes the handler so a
            // disabled component stops refreshing.
            Camera.onPreRender += BeforeRender;
        }

        private void OnDisable()
        {
            Camera.onPreRender -= BeforeRender;
        }

        private void BeforeRender(Camera camera)
        {
            if (Controller != null)
                Controller.RefreshForCamera(camera);
        }

        private void LateUpdate()
        {
            if (Controller != null)
                Controller.RefreshAfterEditor();
        }
    }
}
