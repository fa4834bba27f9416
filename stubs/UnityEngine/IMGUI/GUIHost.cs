// Stand-in for Unity's engine (UnityEngine): the host side of IMGUI — queued input turned into the frame's event passes,
// and the record of what the last Repaint pass would have shown, window by window.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUIControlRecord
    {
        public string Kind { get; internal set; }
        public int Id { get; internal set; }
        public string Name { get; internal set; }
        public Rect Rect { get; internal set; }
        public Rect VisibleRect { get; internal set; }
        public bool Visible { get; internal set; }
        public string Text { get; internal set; }
        public string Tooltip { get; internal set; }
        public bool Enabled { get; internal set; }
        public bool On { get; internal set; }
        public float Value { get; internal set; }
        public bool Focused { get; internal set; }
        public int WindowId { get; internal set; }
        public bool InWindow { get; internal set; }

        public Vector2 Center {
            get { Rect r = Visible ? VisibleRect : Rect; return new Vector2(r.x + r.width * 0.5f, r.y + r.height * 0.5f); }
        }
    }

    public sealed class GUIWindowRecord
    {
        internal GUIWindowRecord(int id, string title, Rect rect, bool isScreen, int depth) {
            Id = id; Title = title ?? ""; Rect = rect; IsScreen = isScreen; Depth = depth;
        }

        public int Id { get; }
        public string Title { get; }
        public Rect Rect { get; }
        public bool IsScreen { get; }
        public int Depth { get; }
        public int Order { get; internal set; }
        public List<GUIControlRecord> Controls { get; } = new List<GUIControlRecord>();
    }

    public static class GUIHost
    {
        static readonly List<Event> queue = new List<Event>();
        static Vector2 mouse;
        static int lastButton;

        public static Vector2 MousePosition { get { return mouse; } }

        public static List<GUIWindowRecord> LastFrame { get { return GUIState.LastFrame; } }

        public static List<Event> BeginFrame() {
            GUIState.EndPass();
            GUIState.ClearRecord();
            var events = new List<Event>();
            foreach (Event e in queue) {
                events.Add(Event.Make(EventType.Layout, e.screenMouse, 0, e.modifiers));
                events.Add(e);
            }
            queue.Clear();
            events.Add(Event.Make(EventType.Layout, mouse, 0, EventModifiers.None));
            events.Add(Event.Make(EventType.Repaint, mouse, 0, EventModifiers.None));
            return events;
        }

        public static void EndFrame() {
            GUIState.EndPass();
            Event.current = null;
        }

        public static void SetMousePosition(Vector2 guiPos) { mouse = guiPos; }

        public static void QueueMouseDown(Vector2 guiPos, int button, int clickCount = 1, EventModifiers modifiers = EventModifiers.None) {
            Event e = Event.Make(EventType.MouseDown, guiPos, button, modifiers);
            e.clickCount = clickCount;
            Enqueue(e, guiPos, button);
        }

        public static void QueueMouseUp(Vector2 guiPos, int button, EventModifiers modifiers = EventModifiers.None) {
            Event e = Event.Make(EventType.MouseUp, guiPos, button, modifiers);
            e.clickCount = 1;
            Enqueue(e, guiPos, button);
        }

        public static void QueueMouseDrag(Vector2 guiPos, int button, EventModifiers modifiers = EventModifiers.None) {
            Event e = Event.Make(EventType.MouseDrag, guiPos, button, modifiers);
            e.delta = new Vector2(guiPos.x - mouse.x, guiPos.y - mouse.y);
            Enqueue(e, guiPos, button);
        }

        // delta.y > 0 scrolls down (Unity's wheel delta; a scroll view moves 20 px a unit).
        public static void QueueScroll(Vector2 guiPos, Vector2 delta) {
            Event e = Event.Make(EventType.ScrollWheel, guiPos, 0, EventModifiers.None);
            e.delta = delta;
            Enqueue(e, guiPos, lastButton);
        }

        // A KeyDown; typed text is a KeyDown with KeyCode.None and the character, as Unity sends it. A key that types a
        // character comes as two KeyDowns, as in Unity: the key code first, then KeyCode.None with the character.
        public static void QueueKey(KeyCode key, char character, EventModifiers modifiers = EventModifiers.None) {
            Event e = Event.Make(EventType.KeyDown, mouse, 0, modifiers);
            e.keyCode = key;
            e.character = key != KeyCode.None ? '\0' : character;
            queue.Add(e);
            if (key != KeyCode.None && character != '\0') QueueKey(KeyCode.None, character, modifiers);
        }

        static void Enqueue(Event e, Vector2 pos, int button) {
            mouse = pos; lastButton = button;
            queue.Add(e);
        }

        // The control of the last frame whose text or tooltip is the given text (else contains it): exact before partial,
        // visible before clipped, controls before labels, enabled before disabled, front windows before back ones.
        public static GUIControlRecord Find(string textOrTooltip) {
            if (string.IsNullOrEmpty(textOrTooltip)) return null;
            string t = textOrTooltip.Trim();
            GUIControlRecord best = null;
            long bestScore = long.MaxValue;
            int index = 0;
            foreach (GUIWindowRecord w in GUIState.LastFrame) {
                foreach (GUIControlRecord c in w.Controls) {
                    index++;
                    if (c.Kind == "Texture" || c.Kind == "ScrollView") continue;
                    bool exact = c.Text.Trim() == t || c.Tooltip.Trim() == t;
                    if (!exact && c.Text.IndexOf(t, StringComparison.OrdinalIgnoreCase) < 0 && c.Tooltip.IndexOf(t, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    bool control = c.Kind != "Label" && c.Kind != "Box";
                    long score = (exact ? 0L : 1L) << 60 | (c.Visible ? 0L : 1L) << 59 | (control ? 0L : 1L) << 58 | (c.Enabled ? 0L : 1L) << 57
                                 | (long)Math.Min(w.Order, 65535) << 40 | (long)index;
                    if (score < bestScore) { bestScore = score; best = c; }
                }
            }
            return best;
        }
    }
}
