// Stand-in for Unity's engine (UnityEngine): the IMGUI machinery behind GUI/GUILayout/GUIUtility (passes, clips,
// control IDs, hot/keyboard control, windows, the per-frame record of what each control would show).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class GUIState
    {
        internal const int ButtonHint = 0x4255544E, ToggleHint = 0x544F4747, TextFieldHint = 0x54584644, TextAreaHint = 0x54584152,
            SliderHint = 0x534C4944, DragHint = 0x44524147, ScrollHint = 0x5343524C, ToolbarHint = 0x544F4F4C;

        struct Clip { public Vector2 Offset; public Rect Rect; }
        sealed class WinInfo { public int Id, Depth; public Rect Rect; }
        sealed class ScrollFrame { public Rect Position; public Vector2 Scroll, Max; public int Id; }
        internal sealed class ScrollState { public Vector2 Pending; public bool Apply; }

        // ---- pass ----
        internal static Event PassEvent;
        static EventType passType;
        static int scriptIndex;

        // ---- GUI globals ----
        internal static Color Color = Color.white, BackgroundColor = Color.white, ContentColor = Color.white;
        internal static bool Enabled = true;
        internal static int Depth;
        internal static string Tooltip = "";
        internal static Matrix4x4 Matrix = Matrix4x4.identity;
        static GUISkin skin, defaultSkin;

        // ---- clips ----
        static List<Clip> clips = new List<Clip>();
        static readonly List<ScrollFrame> scrolls = new List<ScrollFrame>();

        // ---- ids, names, focus ----
        static readonly Dictionary<(bool, int, int), int> idCounters = new Dictionary<(bool, int, int), int>();
        static bool idInWindow;
        static int idWindow;
        static readonly HashSet<int> passIds = new HashSet<int>();
        static string pendingName;
        static Dictionary<int, string> namesCur = new Dictionary<int, string>(), namesPrev = new Dictionary<int, string>();
        static Dictionary<string, int> idsCur = new Dictionary<string, int>(), idsPrev = new Dictionary<string, int>();
        static int hot, keyboard;
        static bool hotOwnerKnown, hotOwnerInWindow;
        static int hotOwnerWindow;
        static readonly HashSet<int> builtinHot = new HashSet<int>();
        static readonly Dictionary<int, object> stateObjects = new Dictionary<int, object>();

        // ---- windows ----
        static List<WinInfo> prevWindows = new List<WinInfo>(), curWindows = new List<WinInfo>();
        static readonly List<int> zOrder = new List<int>();
        static bool inWindow, hoverAllowed = true, targetComputed, targetIsWindow;
        static int windowId, targetWindow;
        static Rect windowRect;
        static readonly Dictionary<int, Vector2> movedWindows = new Dictionary<int, Vector2>();
        static Vector2 dragStartMouse, dragStartPos;

        // ---- record ----
        static List<GUIWindowRecord> record;
        static GUIWindowRecord recWindow;
        internal static List<GUIWindowRecord> LastFrame = new List<GUIWindowRecord>();

        // =====================================================================
        internal static void OnCurrentEventSet(Event ev) {
            if (ev == null || ReferenceEquals(ev, PassEvent)) return;
            EndPass();
            BeginPass(ev);
        }

        static void BeginPass(Event ev) {
            PassEvent = ev;
            passType = ev.type;
            scriptIndex = 0;
            ResetScriptState();
            if (passType == EventType.Repaint) Tooltip = "";
            idCounters.Clear(); passIds.Clear(); pendingName = null;
            namesPrev = namesCur; idsPrev = idsCur;
            namesCur = new Dictionary<int, string>(); idsCur = new Dictionary<string, int>();
            prevWindows = curWindows; curWindows = new List<WinInfo>();
            targetComputed = false;
            GUILayoutState.BeginPass(passType == EventType.Layout);
            record = null; recWindow = null;
            if (passType == EventType.Repaint) {
                var screen = new GUIWindowRecord(0, "screen", ScreenRect(), true, 0);
                record = new List<GUIWindowRecord> { screen };
                recWindow = screen;
            }
        }

        // Unity resets these for every OnGUI call; without the optional per-script hook they reset per pass.
        static void ResetScriptState() {
            clips = new List<Clip> { new Clip { Offset = new Vector2(0f, 0f), Rect = ScreenRect() } };
            scrolls.Clear();
            Matrix = Matrix4x4.identity;
            Color = BackgroundColor = ContentColor = Color.white;
            Enabled = true; Depth = 0; skin = null;
            inWindow = false; windowId = 0; hoverAllowed = true;
            idInWindow = false; idWindow = scriptIndex;
            GUILayoutState.ResetContexts(scriptIndex);
        }

        internal static void BeginScript() {
            if (PassEvent == null) return;
            scriptIndex++;
            ResetScriptState();
        }

        internal static void EndPass() {
            if (PassEvent == null) return;
            if (passType == EventType.MouseUp && hot != 0 && builtinHot.Contains(hot) && !passIds.Contains(hot)) hot = 0;
            if (passType == EventType.Repaint) zOrder.RemoveAll(id => !curWindows.Exists(w => w.Id == id));
            if (record != null) {
                var windows = new List<GUIWindowRecord>();
                foreach (var w in record) if (!w.IsScreen) windows.Add(w);
                windows.Sort((a, b) => a.Depth != b.Depth ? a.Depth.CompareTo(b.Depth) : ZIndex(a.Id).CompareTo(ZIndex(b.Id)));
                for (int i = 0; i < windows.Count; i++) windows[i].Order = i;
                record[0].Order = int.MaxValue;
                LastFrame = record;
            }
            record = null; recWindow = null;
            PassEvent = null;
        }

        internal static void ClearRecord() { LastFrame = new List<GUIWindowRecord>(); }

        internal static bool IsLayout { get { return PassEvent == null || passType == EventType.Layout; } }

        internal static Rect ScreenRect() {
            float w = Screen.width > 0 ? Screen.width : 100000f, h = Screen.height > 0 ? Screen.height : 100000f;
            return new Rect(0f, 0f, w, h);
        }

        // ---- skin ----
        internal static GUISkin Skin {
            get {
                if (skin != null) return skin;
                if (defaultSkin == null) defaultSkin = new GUISkin { name = "GameSkin" };
                return defaultSkin;
            }
            set { skin = value; }
        }

        // ---- coordinates ----
        static Clip Top { get { return clips[clips.Count - 1]; } }

        static Vector2 Xform(Matrix4x4 m, Vector2 p) {
            Vector3 r = m.MultiplyPoint3x4(new Vector3(p.x, p.y, 0f));
            return new Vector2(r.x, r.y);
        }

        internal static Vector2 LocalToScreen(Vector2 local) {
            Vector2 o = Top.Offset;
            return Xform(Matrix, new Vector2(o.x + local.x, o.y + local.y));
        }

        internal static Vector2 ScreenToLocal(Vector2 screen) {
            Vector2 abs = Xform(Matrix.inverse, screen), o = Top.Offset;
            return new Vector2(abs.x - o.x, abs.y - o.y);
        }

        static Vector2 AbsMouse() {
            Event ev = Event.current;
            return ev == null ? new Vector2(-100000f, -100000f) : Xform(Matrix.inverse, ev.screenMouse);
        }

        static bool Contains(Rect r, Vector2 p) { return p.x >= r.x && p.x < r.x + r.width && p.y >= r.y && p.y < r.y + r.height; }

        static Rect Intersect(Rect a, Rect b) {
            float x0 = Math.Max(a.x, b.x), y0 = Math.Max(a.y, b.y);
            float x1 = Math.Min(a.x + a.width, b.x + b.width), y1 = Math.Min(a.y + a.height, b.y + b.height);
            return new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0));
        }

        static Rect ToScreenBox(Rect abs) {
            Vector2 a = Xform(Matrix, new Vector2(abs.x, abs.y)), b = Xform(Matrix, new Vector2(abs.x + abs.width, abs.y));
            Vector2 c = Xform(Matrix, new Vector2(abs.x, abs.y + abs.height)), d = Xform(Matrix, new Vector2(abs.x + abs.width, abs.y + abs.height));
            float x0 = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), x1 = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x));
            float y0 = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)), y1 = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        internal static void RotateAroundPivot(float angle, Vector2 pivot) {
            Vector2 o = Top.Offset;
            var p = new Vector3(o.x + pivot.x, o.y + pivot.y, 0f);
            Matrix4x4 m = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) *
                          Matrix4x4.TRS(new Vector3(-p.x, -p.y, 0f), Quaternion.identity, Vector3.one);
            Matrix = m * Matrix;
        }

        // ---- groups and scroll views ----
        internal static void BeginGroup(Rect position) {
            Clip t = Top;
            var abs = new Rect(t.Offset.x + position.x, t.Offset.y + position.y, position.width, position.height);
            clips.Add(new Clip { Offset = new Vector2(abs.x, abs.y), Rect = Intersect(t.Rect, abs) });
        }

        internal static void EndGroup() { if (clips.Count > 1) clips.RemoveAt(clips.Count - 1); }

        static float VScrollbarWidth() {
            GUIStyle s = Skin.verticalScrollbar;
            if (s == null) return 15f;
            return (s.fixedWidth > 0f ? s.fixedWidth : 15f) + (s.margin == null ? 0 : s.margin.left + s.margin.right);
        }

        static float HScrollbarHeight() {
            GUIStyle s = Skin.horizontalScrollbar;
            if (s == null) return 15f;
            return (s.fixedHeight > 0f ? s.fixedHeight : 15f) + (s.margin == null ? 0 : s.margin.top + s.margin.bottom);
        }

        internal static float ScrollbarWidth { get { return VScrollbarWidth(); } }
        internal static float ScrollbarHeight { get { return HScrollbarHeight(); } }

        /// <summary>
        /// Unity's scroll view also draws horizontal and vertical scrollbars, each a draggable
        /// control with its own ID; here only their space is reserved and one ID is taken, so the
        /// view moves only by the value passed in or by the wheel in EndScrollView.
        /// </summary>
        internal static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view, bool alwaysH, bool alwaysV) {
            int id = NextId(ScrollHint);
            var st = (ScrollState)GetStateObject(typeof(ScrollState), id);
            if (st.Apply) { scroll = st.Pending; st.Apply = false; }
            float vsb = VScrollbarWidth(), hsb = HScrollbarHeight();
            bool needH = alwaysH || view.width > position.width;
            bool needV = alwaysV || view.height > position.height - (needH ? hsb : 0f);
            if (needV && !needH) needH = view.width > position.width - vsb;
            float cw = Math.Max(0f, position.width - (needV ? vsb : 0f)), ch = Math.Max(0f, position.height - (needH ? hsb : 0f));
            var max = new Vector2(Math.Max(0f, view.width - cw), Math.Max(0f, view.height - ch));
            if (!IsLayout) scroll = new Vector2(Clamp(scroll.x, 0f, max.x), Clamp(scroll.y, 0f, max.y));
            if (passType == EventType.Repaint && PassEvent != null) Record("ScrollView", position, "", "", id, false, scroll.y, false);
            Clip t = Top;
            var abs = new Rect(t.Offset.x + position.x, t.Offset.y + position.y, cw, ch);
            clips.Add(new Clip {
                Offset = new Vector2(t.Offset.x + position.x - scroll.x - view.x, t.Offset.y + position.y - scroll.y - view.y),
                Rect = Intersect(t.Rect, abs)
            });
            scrolls.Add(new ScrollFrame { Position = position, Scroll = scroll, Max = max, Id = id });
            return scroll;
        }

        internal static void EndScrollView(bool handleScrollWheel) {
            EndGroup();
            if (scrolls.Count == 0) return;
            ScrollFrame f = scrolls[scrolls.Count - 1];
            scrolls.RemoveAt(scrolls.Count - 1);
            Event ev = Event.current;
            if (handleScrollWheel && ev != null && ev.type == EventType.ScrollWheel && HitTest(f.Position)) {
                var st = (ScrollState)GetStateObject(typeof(ScrollState), f.Id);
                Vector2 d = ev.delta;
                st.Pending = new Vector2(Clamp(f.Scroll.x + d.x * 20f, 0f, f.Max.x), Clamp(f.Scroll.y + d.y * 20f, 0f, f.Max.y));
                st.Apply = true;
                ev.Use();
            }
        }

        static float Clamp(float v, float a, float b) { return v < a ? a : v > b ? b : v; }

        // ---- ids ----
        internal static int NextId(int hint) {
            var key = (idInWindow, idWindow, hint);
            int n;
            idCounters.TryGetValue(key, out n);
            idCounters[key] = n + 1;
            int id;
            unchecked {
                uint h = 2166136261u;
                h = (h ^ (idInWindow ? 1u : 2u)) * 16777619u;
                h = (h ^ (uint)idWindow) * 16777619u;
                h = (h ^ (uint)hint) * 16777619u;
                h = (h ^ (uint)n) * 16777619u;
                h ^= h >> 15;
                id = (int)(h & 0x7FFFFFFF);
            }
            if (id == 0) id = 1;
            passIds.Add(id);
            if (pendingName != null) { namesCur[id] = pendingName; idsCur[pendingName] = id; pendingName = null; }
            return id;
        }

        internal static void SetNextControlName(string name) { pendingName = name; }

        internal static string NameOfFocused() {
            if (keyboard == 0) return "";
            string name;
            if (namesCur.TryGetValue(keyboard, out name)) return name;
            if (passIds.Contains(keyboard)) return "";
            return namesPrev.TryGetValue(keyboard, out name) ? name : "";
        }

        internal static void FocusControl(string name) {
            int id;
            if (string.IsNullOrEmpty(name)) keyboard = 0;
            else if (idsCur.TryGetValue(name, out id) || idsPrev.TryGetValue(name, out id)) keyboard = id;
            else keyboard = 0;
        }

        internal static int HotControl {
            get { return hot; }
            set {
                hot = value;
                hotOwnerKnown = value != 0 && PassEvent != null;
                hotOwnerInWindow = inWindow; hotOwnerWindow = windowId;
            }
        }

        static void SetHot(int id) { HotControl = id; builtinHot.Add(id); }

        internal static int KeyboardControl { get { return keyboard; } set { keyboard = value; } }

        internal static object GetStateObject(Type t, int id) {
            object o;
            if (!stateObjects.TryGetValue(id, out o) || o == null || o.GetType() != t) {
                o = Activator.CreateInstance(t);
                stateObjects[id] = o;
            }
            return o;
        }

        // ---- windows ----
        static int ZIndex(int id) { int i = zOrder.IndexOf(id); return i < 0 ? int.MaxValue : i; }

        internal static void BringToFront(int id) { zOrder.Remove(id); zOrder.Insert(0, id); }

        static bool IsMouseEvent(EventType t) {
            return t == EventType.MouseDown || t == EventType.MouseUp || t == EventType.MouseDrag || t == EventType.MouseMove ||
                   t == EventType.ScrollWheel || t == EventType.ContextClick;
        }

        static void ComputeTarget() {
            targetComputed = true; targetIsWindow = false;
            if (PassEvent == null) return;
            if (hot != 0 && hotOwnerKnown && IsMouseEvent(PassEvent.rawType)) {
                targetIsWindow = hotOwnerInWindow; targetWindow = hotOwnerWindow;
                return;
            }
            Vector2 m = PassEvent.screenMouse;
            WinInfo best = null;
            foreach (WinInfo w in prevWindows) {
                if (!Contains(w.Rect, m)) continue;
                if (best == null || w.Depth < best.Depth || (w.Depth == best.Depth && ZIndex(w.Id) < ZIndex(best.Id))) best = w;
            }
            if (best != null) { targetIsWindow = true; targetWindow = best.Id; }
        }

        internal static Rect DoWindow(int id, Rect rect, GUI.WindowFunction func, GUIContent title, GUIStyle style, bool auto, GUILayoutOption[] options) {
            Event ev = Event.current;
            if (ev == null || func == null) return rect;
            if (!targetComputed) ComputeTarget();
            if (!zOrder.Contains(id)) zOrder.Insert(0, id);
            Vector2 autoSize;
            if (auto && GUILayoutState.TryGetWindowSize(id, out autoSize) && !IsLayout) { rect.width = autoSize.x; rect.height = autoSize.y; }
            Rect screenRect = ToScreenBox(rect);
            curWindows.Add(new WinInfo { Id = id, Rect = screenRect, Depth = Depth });
            GUIWindowRecord rec = null;
            if (record != null) { rec = new GUIWindowRecord(id, title == null ? "" : title.text, screenRect, false, Depth); record.Add(rec); }
            bool isTarget = targetIsWindow && targetWindow == id;
            EventType saved = ev.type;
            bool masked = IsMouseEvent(saved) && !isTarget;
            if (saved == EventType.MouseDown && isTarget) BringToFront(id);

            List<Clip> savedClips = clips;
            List<ScrollFrame> savedScrolls = new List<ScrollFrame>(scrolls);
            GUIWindowRecord savedRec = recWindow;
            bool savedIn = inWindow, savedIdIn = idInWindow, savedHover = hoverAllowed;
            int savedWin = windowId, savedIdWin = idWindow;
            Rect savedRect = windowRect;
            string savedTip = Tooltip;
            clips = new List<Clip> { new Clip { Offset = new Vector2(rect.x, rect.y), Rect = Intersect(rect, ScreenRect()) } };
            scrolls.Clear();
            inWindow = true; windowId = id; windowRect = rect; idInWindow = true; idWindow = id;
            recWindow = rec; Tooltip = ""; hoverAllowed = isTarget;
            if (masked) ev.SetTypeOnly(EventType.Ignore);
            Vector2 laidOut = new Vector2(rect.width, rect.height);
            GUILayoutState.BeginWindowRoot(id, rect, style, auto, options);
            try {
                func(id);
            } finally {
                laidOut = GUILayoutState.EndWindowRoot(id, rect, auto);
                if (masked && ev.type == EventType.Ignore) ev.SetTypeOnly(saved);
                clips = savedClips; scrolls.Clear(); scrolls.AddRange(savedScrolls);
                recWindow = savedRec; inWindow = savedIn; idInWindow = savedIdIn; hoverAllowed = savedHover;
                windowId = savedWin; idWindow = savedIdWin; windowRect = savedRect; Tooltip = savedTip;
            }
            Rect result = rect;
            Vector2 moved;
            if (movedWindows.TryGetValue(id, out moved)) { result.x = moved.x; result.y = moved.y; movedWindows.Remove(id); }
            if (auto) { result.width = laidOut.x; result.height = laidOut.y; }
            return result;
        }

        internal static void DragWindow(Rect position) {
            int id = NextId(DragHint);
            Event ev = Event.current;
            if (!inWindow || ev == null) return;
            switch (ev.type) {
                case EventType.MouseDown:
                    if (ev.button == 0 && HitTest(position)) {
                        SetHot(id); dragStartMouse = ev.screenMouse; dragStartPos = new Vector2(windowRect.x, windowRect.y); ev.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (hot == id) {
                        Vector2 m = ev.screenMouse;
                        movedWindows[windowId] = new Vector2(dragStartPos.x + m.x - dragStartMouse.x, dragStartPos.y + m.y - dragStartMouse.y);
                        ev.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (hot == id) { hot = 0; ev.Use(); }
                    break;
            }
        }

        // ---- hit tests, tooltip, record ----
        internal static bool HitTest(Rect r) {
            Event ev = Event.current;
            if (ev == null) return false;
            Vector2 abs = AbsMouse(), o = Top.Offset;
            return Contains(r, new Vector2(abs.x - o.x, abs.y - o.y)) && Contains(Top.Rect, abs);
        }

        static bool Hover(Rect r) { return hoverAllowed && HitTest(r); }

        internal static void OfferTooltip(Rect r, GUIContent content) {
            Event ev = Event.current;
            if (ev == null || ev.type != EventType.Repaint || content == null || string.IsNullOrEmpty(content.tooltip)) return;
            if (Hover(r)) Tooltip = content.tooltip;
        }

        /// <summary>
        /// Nothing is drawn: where Unity's Repaint pass renders a control, this stub only adds a
        /// GUIControlRecord to the current window's record, with its box mapped to screen space and
        /// cut to the top clip.
        /// </summary>
        internal static void Record(string kind, Rect r, string text, string tooltip, int id, bool on, float value, bool focused) {
            if (record == null || recWindow == null) return;
            Clip t = Top;
            Rect screen = ToScreenBox(new Rect(t.Offset.x + r.x, t.Offset.y + r.y, r.width, r.height));
            Rect visible = Intersect(screen, ToScreenBox(t.Rect));
            string name;
            namesCur.TryGetValue(id, out name);
            recWindow.Controls.Add(new GUIControlRecord {
                Kind = kind, Id = id, Name = name ?? "", Rect = screen, VisibleRect = visible,
                Visible = visible.width > 0f && visible.height > 0f, Text = text ?? "", Tooltip = tooltip ?? "",
                Enabled = Enabled, On = on, Value = value, Focused = focused,
                WindowId = recWindow.Id, InWindow = !recWindow.IsScreen
            });
        }

        // ---- controls ----
        internal static bool DoButton(Rect position, GUIContent content, GUIStyle style, int hint, string kind, bool on) {
            int id = NextId(hint);
            Event ev = Event.current;
            if (ev == null) return false;
            bool clicked = false;
            switch (ev.type) {
                case EventType.MouseDown:
                    if (Enabled && HitTest(position)) { SetHot(id); ev.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (hot == id) ev.Use();
                    break;
                case EventType.MouseUp:
                    if (hot == id) { hot = 0; ev.Use(); clicked = HitTest(position); }
                    break;
                case EventType.Repaint:
                    OfferTooltip(position, content);
                    Record(kind, position, content == null ? "" : content.text, content == null ? "" : content.tooltip, id, kind == "Toggle" ? on : false, 0f, false);
                    break;
            }
            return clicked;
        }

        internal static void DoLabel(string kind, Rect position, GUIContent content) {
            Event ev = Event.current;
            if (ev == null || ev.type != EventType.Repaint) return;
            OfferTooltip(position, content);
            Record(kind, position, content == null ? "" : content.text, content == null ? "" : content.tooltip, 0, false, 0f, false);
        }

        internal static void DoTexture(Rect position, Texture image) {
            Event ev = Event.current;
            if (ev == null || ev.type != EventType.Repaint || image == null) return;
            Record("Texture", position, image.name, "", 0, false, 0f, false);
        }

        internal static float DoSlider(Rect position, float value, float left, float right, GUIStyle thumb) {
            int id = NextId(SliderHint);
            Event ev = Event.current;
            if (ev == null) return value;
            switch (ev.type) {
                case EventType.MouseDown:
                    if (Enabled && ev.button == 0 && HitTest(position)) { SetHot(id); value = SliderValue(position, left, right, thumb, ev); ev.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (hot == id) { value = SliderValue(position, left, right, thumb, ev); ev.Use(); }
                    break;
                case EventType.MouseUp:
                    if (hot == id) { hot = 0; ev.Use(); }
                    break;
                case EventType.Repaint:
                    Record("Slider", position, "", "", id, false, value, false);
                    break;
            }
            return value;
        }

        static float SliderValue(Rect position, float left, float right, GUIStyle thumb, Event ev) {
            float tw = thumb != null && thumb.fixedWidth > 0f ? thumb.fixedWidth : 12f;
            float span = position.width - tw;
            float t = span <= 0f ? 0f : Clamp((ev.mousePosition.x - position.x - tw * 0.5f) / span, 0f, 1f);
            return left + (right - left) * t;
        }

        internal static int DoToolbar(Rect position, int selected, GUIContent[] contents, GUIStyle style) {
            int n = contents == null ? 0 : contents.Length;
            if (n == 0) return selected;
            float w = position.width / n;
            int result = selected;
            for (int i = 0; i < n; i++) {
                var r = new Rect(position.x + i * w, position.y, w, position.height);
                if (DoButton(r, contents[i], style, ToolbarHint, "Toolbar", false)) result = i;
            }
            Event ev = Event.current;
            if (ev != null && ev.type == EventType.Repaint && recWindow != null && record != null) {
                int start = recWindow.Controls.Count - n;
                for (int i = 0; i < n; i++) if (start + i >= 0) recWindow.Controls[start + i].On = i == selected;
            }
            return result;
        }

        /// <summary>
        /// Unity's text field also selects a word on a double click and answers the ValidateCommand
        /// and ExecuteCommand events for copy, paste and the like; here a click of any count only
        /// places the cursor, and those events go unhandled.
        /// </summary>
        internal static string DoTextField(Rect position, string text, GUIStyle style, bool multiline) {
            text = text ?? "";
            int id = NextId(multiline ? TextAreaHint : TextFieldHint);
            var ed = (TextEditor)GetStateObject(typeof(TextEditor), id);
            ed.multiline = multiline;
            if (ed.text != text) { ed.text = text; ed.Clamp(); }
            if (keyboard == id) { if (!ed.hasFocus) ed.OnFocus(); } else ed.hasFocus = false;
            Event ev = Event.current;
            if (ev == null) return text;
            bool changed = false;
            switch (ev.type) {
                case EventType.MouseDown:
                    if (Enabled && HitTest(position)) {
                        SetHot(id); keyboard = id; ed.hasFocus = true;
                        Vector2 m = ev.mousePosition;
                        ed.cursorIndex = ed.selectIndex = style.GetCursorStringIndex(position, new GUIContent(text), new Vector2(m.x + ed.scrollOffset.x, m.y + ed.scrollOffset.y));
                        ev.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (hot == id) {
                        Vector2 m = ev.mousePosition;
                        ed.cursorIndex = style.GetCursorStringIndex(position, new GUIContent(text), new Vector2(m.x + ed.scrollOffset.x, m.y + ed.scrollOffset.y));
                        ev.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (hot == id) { hot = 0; ev.Use(); }
                    break;
                case EventType.KeyDown:
                    if (keyboard == id && Enabled) changed = ed.HandleKey(ev);
                    break;
                case EventType.Repaint:
                    Record(multiline ? "TextArea" : "TextField", position, text, "", id, false, 0f, keyboard == id);
                    break;
            }
            return changed ? ed.text : text;
        }
    }
}
