// Stand-in for Unity's UI event system (UnityEngine.EventSystems): the current EventSystem and the input-module methods the plug-in patches.
using System.Runtime.CompilerServices;

namespace UnityEngine.EventSystems {
    public class EventSystem : MonoBehaviour {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        // Host hook: whether the pointer is over a uGUI object; nothing here lays out uGUI, so it stays false unless set.
        public bool HostPointerOverGameObject { get; set; }

        public bool IsPointerOverGameObject() => HostPointerOverGameObject;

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
