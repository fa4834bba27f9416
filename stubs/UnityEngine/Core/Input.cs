// Stand-in for Unity's engine (UnityEngine): Input state for the frame (keys, mouse buttons, pointer with a
// bottom-left origin, scroll), fed by the host through Host.KeyDown/KeyUp/MouseButton/MouseMove/MouseScroll.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public static class Input {
        internal enum QueuedKind { Key, Move, Scroll }

        internal struct Queued {
            public QueuedKind kind;
            public KeyCode key;
            public bool down;
            public Vector2 value;
        }

        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        static readonly Queue<Queued> s_Queue = new Queue<Queued>();
        static Vector3 s_MousePosition;
        static Vector2 s_Scroll;

        public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return s_Up.Contains(key); }

        public static bool GetMouseButton(int button) { return s_Held.Contains(MouseKey(button)); }
        public static bool GetMouseButtonDown(int button) { return s_Down.Contains(MouseKey(button)); }
        public static bool GetMouseButtonUp(int button) { return s_Up.Contains(MouseKey(button)); }

        public static Vector3 mousePosition { get { return s_MousePosition; } }
        public static Vector2 mouseScrollDelta { get { return s_Scroll; } }
        // No input method editor composes text in the stand-in.
        public static string compositionString { get { return ""; } }

        internal static KeyCode MouseKey(int button) {
            if (button < 0 || button > 6) throw new ArgumentException("Invalid mouse button index.");
            return KeyCode.Mouse0 + button;
        }

        internal static void Enqueue(Queued action) { s_Queue.Enqueue(action); }

        // Applies queued actions in order until one would change a key or button a second time in this
        // frame, or move the pointer after a button changed; the rest waits for the next frame.
        internal static void BeginFrame() {
            s_Down.Clear();
            s_Up.Clear();
            s_Scroll = Vector2.zero;
            var touched = new HashSet<KeyCode>();
            bool buttonChanged = false, scrolled = false;
            while (s_Queue.Count > 0) {
                Queued a = s_Queue.Peek();
                if (a.kind == QueuedKind.Key) {
                    if (!touched.Add(a.key)) break;
                    if (a.key >= KeyCode.Mouse0 && a.key <= KeyCode.Mouse6) buttonChanged = true;
                    if (a.down) { if (s_Held.Add(a.key)) s_Down.Add(a.key); }
                    else if (s_Held.Remove(a.key)) s_Up.Add(a.key);
                } else if (a.kind == QueuedKind.Move) {
                    if (buttonChanged) break;
                    s_MousePosition = new Vector3(a.value.x, a.value.y, 0f);
                } else {
                    if (scrolled) break;
                    scrolled = true;
                    s_Scroll = a.value;
                }
                s_Queue.Dequeue();
            }
        }

        internal static void Reset() {
            s_Held.Clear(); s_Down.Clear(); s_Up.Clear(); s_Queue.Clear();
            s_MousePosition = Vector3.zero;
            s_Scroll = Vector2.zero;
        }
    }
}
