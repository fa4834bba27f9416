// Stand-in for Unity's UI event system (UnityEngine.EventSystems): the current EventSystem, whether the pointer is over
// uGUI, and the input-module methods the plug-in patches.
using System.Runtime.CompilerServices;

namespace UnityEngine.EventSystems {
    public class EventSystem : MonoBehaviour {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        int rayFrame = -1;
        bool pointerOver;
        readonly Vector3[] corners = new Vector3[4];

        // The pointer's raycast, once a frame: is an active rect of a screen canvas (not the canvas itself) under the pointer?
        public bool IsPointerOverGameObject() {
            if (rayFrame == Time.frameCount) return pointerOver;
            rayFrame = Time.frameCount;
            pointerOver = false;
            Vector3 pointer = Input.mousePosition;
            foreach (Canvas canvas in FindObjectsOfType<Canvas>()) {
                if (canvas.renderMode != RenderMode.ScreenSpaceOverlay || !canvas.enabled) continue;
                foreach (RectTransform rect in canvas.GetComponentsInChildren<RectTransform>(false)) {
                    if (rect == canvas.transform) continue;
                    rect.GetWorldCorners(corners);
                    if (pointer.x >= corners[0].x && pointer.x <= corners[2].x && pointer.y >= corners[0].y && pointer.y <= corners[2].y) pointerOver = true;
                }
            }
            return pointerOver;
        }

        protected virtual void OnEnable() { if (current == null) current = this; }
        protected virtual void OnDisable() { if (current == this) current = null; }
    }

    public class PointerEventData {
        public PointerEventData(EventSystem eventSystem) { }

        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
    }

    public abstract class BaseInputModule : MonoBehaviour { }

    // ProcessDrag and StandaloneInputModule.ProcessMousePress are Harmony targets: real, not inlined, one overload each.
    public abstract class PointerInputModule : BaseInputModule {
        public class MouseButtonEventData {
            public PointerEventData buttonData;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void ProcessDrag(PointerEventData pointerEvent) { }
    }

    public class StandaloneInputModule : PointerInputModule {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void ProcessMousePress(MouseButtonEventData data) { }
    }
}
