// Stand-in for Unity's engine (UnityEngine): the IMGUI Event (current event of an OnGUI pass).
namespace UnityEngine
{
    public sealed class Event
    {
        static Event s_Current;
        EventType m_Type = EventType.Ignore, m_RawType = EventType.Ignore;
        Vector2 m_Mouse;

        // Setting a different event starts a new GUI pass (group, layout and ID state are reset).
        public static Event current {
            get { return s_Current; }
            set { s_Current = value; GUIState.OnCurrentEventSet(value); }
        }

        public EventType type { get { return m_Type; } set { m_Type = value; m_RawType = value; } }
        public EventType rawType { get { return m_RawType; } }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public Vector2 delta { get; set; }

        public bool shift { get { return (modifiers & EventModifiers.Shift) != 0; } }
        public bool control { get { return (modifiers & EventModifiers.Control) != 0; } }
        public bool alt { get { return (modifiers & EventModifiers.Alt) != 0; } }
        public bool command { get { return (modifiers & EventModifiers.Command) != 0; } }

        // GUI coordinates of the current group/window/scroll view (top-left origin); the event stores screen GUI coordinates.
        public Vector2 mousePosition {
            get { return ReferenceEquals(this, s_Current) ? GUIState.ScreenToLocal(m_Mouse) : m_Mouse; }
            set { m_Mouse = ReferenceEquals(this, s_Current) ? GUIState.LocalToScreen(value) : value; }
        }

        public bool isMouse {
            get {
                return m_Type == EventType.MouseDown || m_Type == EventType.MouseUp || m_Type == EventType.MouseMove ||
                       m_Type == EventType.MouseDrag || m_Type == EventType.ContextClick;
            }
        }

        public void Use() {
            // On Repaint or Layout this returns without any message, while Unity reports that
            // Use() should not be called for those event types.
            if (m_Type == EventType.Repaint || m_Type == EventType.Layout) return;
            m_Type = EventType.Used;
        }

        internal Vector2 screenMouse { get { return m_Mouse; } set { m_Mouse = value; } }
        internal void SetTypeOnly(EventType t) { m_Type = t; }

        internal static Event Make(EventType type, Vector2 screen, int button, EventModifiers mods) {
            var e = new Event();
            e.type = type; e.m_Mouse = screen; e.button = button; e.modifiers = mods;
            return e;
        }
    }
}
