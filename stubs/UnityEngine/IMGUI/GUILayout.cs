// Stand-in for Unity's engine (UnityEngine): GUILayout, GUILayoutOption and GUILayoutUtility over a simple, deterministic
// stacking layout (the Layout pass collects entries, later passes of the frame read the computed rects).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Type { fixedWidth, fixedHeight, minWidth, maxWidth, minHeight, maxHeight, stretchWidth, stretchHeight }
        internal readonly Type type;
        internal readonly float value;
        internal GUILayoutOption(Type type, float value) { this.type = type; this.value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(GUILayoutOption.Type.fixedWidth, width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(GUILayoutOption.Type.fixedHeight, height); }
        /// <summary>
        /// Unity also provides GUILayout.MaxWidth, MinHeight and MaxHeight, which this stub leaves
        /// out.
        /// </summary>
        public static GUILayoutOption MinWidth(float minWidth) { return new GUILayoutOption(GUILayoutOption.Type.minWidth, minWidth); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(GUILayoutOption.Type.stretchWidth, expand ? 1f : 0f); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption(GUILayoutOption.Type.stretchHeight, expand ? 1f : 0f); }

        public static void Label(string text, params GUILayoutOption[] options) { Label(new GUIContent(text), GUI.skin.label, options); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Label(new GUIContent(text), style, options); }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) {
            GUI.Label(GUILayoutUtility.GetRect(content, style, options), content, style);
        }

        /// <summary>
        /// Unity also has Button overloads without a style that use GUI.skin.button, but this stub
        /// has only the styled forms.
        /// </summary>
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return Button(new GUIContent(text), style, options); }
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) {
            return GUI.Button(GUILayoutUtility.GetRect(content, style, options), content, style);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) {
            var content = new GUIContent(text);
            GUIStyle style = GUI.skin.toggle;
            return GUI.Toggle(GUILayoutUtility.GetRect(content, style, options), value, content, style);
        }

        public static string TextField(string text, params GUILayoutOption[] options) { return TextField(text, GUI.skin.textField, options); }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) {
            return GUI.TextField(GUILayoutUtility.GetRect(new GUIContent(text), style, options), text, style);
        }

        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) {
            return GUI.TextArea(GUILayoutUtility.GetRect(new GUIContent(text), style, options), text, style);
        }

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) {
            GUIStyle style = GUI.skin.button;
            var contents = new GUIContent[texts == null ? 0 : texts.Length];
            float w = 0f, h = 0f;
            for (int i = 0; i < contents.Length; i++) {
                contents[i] = new GUIContent(texts[i]);
                Vector2 size = style.CalcSize(contents[i]);
                if (size.x > w) w = size.x;
                if (size.y > h) h = size.y;
            }
            Rect r = GUILayoutState.GetRect(w * contents.Length, w * contents.Length, h, h, style, options);
            return GUIState.DoToolbar(r, selected, contents, style);
        }

        public static void Space(float pixels) { GUILayoutState.Space(pixels); }
        public static void FlexibleSpace() { GUILayoutState.FlexibleSpace(); }

        public static void BeginHorizontal(params GUILayoutOption[] options) { GUILayoutState.BeginGroup(false, GUIStyle.none, options); }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { GUILayoutState.BeginGroup(false, style, options); }
        public static void EndHorizontal() { GUILayoutState.EndGroup(); }
        public static void BeginVertical(params GUILayoutOption[] options) { GUILayoutState.BeginGroup(true, GUIStyle.none, options); }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { GUILayoutState.BeginGroup(true, style, options); }
        public static void EndVertical() { GUILayoutState.EndGroup(); }

        public static void BeginArea(Rect screenRect) { GUILayoutState.BeginArea(screenRect); }
        public static void EndArea() { GUILayoutState.EndArea(); }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) {
            return GUILayoutState.BeginScrollView(scrollPosition, false, false, options);
        }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) {
            return GUILayoutState.BeginScrollView(scrollPosition, alwaysShowHorizontal, alwaysShowVertical, options);
        }
        public static void EndScrollView() { GUILayoutState.EndScrollView(); }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) {
            return GUIState.DoWindow(id, screenRect, func, new GUIContent(text), GUI.skin.window, true, options);
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) {
            return GUILayoutState.GetRect(width, width, height, height, GUIStyle.none, options);
        }
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) {
            return GUILayoutState.GetRect(content, style, options);
        }
        public static Rect GetLastRect() { return GUILayoutState.LastRect(); }
    }

    internal class LayoutEntry
    {
        internal float minW, maxW, minH, maxH, stretchW, stretchH;
        internal bool growW, growH, userW, userH, wrap;
        internal float ml, mr, mt, mb;
        internal Rect rect = new Rect(0f, 0f, 1f, 1f);
        internal GUIStyle style = GUIStyle.none;
        internal GUIContent content;
        internal GUILayoutOption[] options;

        internal void SetStyle(GUIStyle s) {
            style = s ?? GUIStyle.none;
            RectOffset m = style.margin;
            if (m != null) { ml = m.left; mr = m.right; mt = m.top; mb = m.bottom; }
            stretchW = style.stretchWidth ? 1f : 0f;
            stretchH = style.stretchHeight ? 1f : 0f;
        }

        internal void ApplyW() {
            if (options == null) return;
            foreach (GUILayoutOption o in options) {
                if (o == null) continue;
                switch (o.type) {
                    case GUILayoutOption.Type.fixedWidth: minW = maxW = o.value; userW = true; stretchW = 0f; break;
                    case GUILayoutOption.Type.minWidth: minW = o.value; if (maxW < minW) maxW = minW; break;
                    case GUILayoutOption.Type.maxWidth: maxW = o.value; if (minW > maxW) minW = maxW; break;
                    case GUILayoutOption.Type.stretchWidth: stretchW = o.value; break;
                }
            }
        }

        internal void ApplyH() {
            if (options == null) return;
            foreach (GUILayoutOption o in options) {
                if (o == null) continue;
                switch (o.type) {
                    case GUILayoutOption.Type.fixedHeight: minH = maxH = o.value; userH = true; stretchH = 0f; break;
                    case GUILayoutOption.Type.minHeight: minH = o.value; if (maxH < minH) maxH = minH; break;
                    case GUILayoutOption.Type.maxHeight: maxH = o.value; if (minH > maxH) minH = maxH; break;
                    case GUILayoutOption.Type.stretchHeight: stretchH = o.value; break;
                }
            }
        }

        internal virtual void CalcWidth() { }
        internal virtual void SetHorizontal(float x, float w) { rect.x = x; rect.width = w; }
        internal virtual void CalcHeight() {
            if (wrap && !userH && style.fixedHeight <= 0f) { minH = maxH = style.CalcHeight(content, rect.width); ApplyH(); }
        }
        internal virtual void SetVertical(float y, float h) { rect.y = y; rect.height = h; }

        internal float Lead(bool horizontal) { return horizontal ? ml : mt; }
        internal float Trail(bool horizontal) { return horizontal ? mr : mb; }
        internal float Min(bool horizontal) { return horizontal ? minW : minH; }
        internal float Max(bool horizontal) { return horizontal ? maxW : maxH; }
        internal float Stretch(bool horizontal) { return horizontal ? stretchW : stretchH; }
        internal bool Grows(bool horizontal) { return horizontal ? stretchW > 0f || growW : stretchH > 0f || growH; }
        internal void Set(bool horizontal, float pos, float size) { if (horizontal) SetHorizontal(pos, size); else SetVertical(pos, size); }
    }

    internal sealed class LayoutGroup : LayoutEntry
    {
        internal bool vertical, scroll, alwaysH, alwaysV, computed;
        internal float pl, pr, pt, pb, contentW, contentH;
        internal int cursor;
        internal readonly List<LayoutEntry> children = new List<LayoutEntry>();
        float contentMinW, contentMinH, viewW;

        internal LayoutGroup(bool vertical, GUIStyle style, GUILayoutOption[] options) {
            this.vertical = vertical;
            SetStyle(style);
            RectOffset p = this.style.padding;
            if (p != null) { pl = p.left; pr = p.right; pt = p.top; pb = p.bottom; }
            this.options = options;
        }

        internal void MakeScroll(bool h, bool v) {
            scroll = true; alwaysH = h; alwaysV = v; vertical = true;
            stretchW = stretchH = 1f;
        }

        float MainMargins(bool horizontal) {
            if (children.Count == 0) return 0f;
            float m = children[0].Lead(horizontal) + children[children.Count - 1].Trail(horizontal);
            for (int i = 1; i < children.Count; i++) m += System.Math.Max(children[i - 1].Trail(horizontal), children[i].Lead(horizontal));
            return m;
        }

        void Measure(bool horizontal, bool along, out float min, out float max, out bool grow) {
            min = max = 0f; grow = false;
            foreach (LayoutEntry c in children) {
                grow |= c.Grows(horizontal);
                if (along) { min += c.Min(horizontal); max += c.Max(horizontal); }
                else {
                    float m = c.Lead(horizontal) + c.Trail(horizontal);
                    min = System.Math.Max(min, c.Min(horizontal) + m); max = System.Math.Max(max, c.Max(horizontal) + m);
                }
            }
            if (along) { float m = MainMargins(horizontal); min += m; max += m; }
        }

        internal override void CalcWidth() {
            foreach (LayoutEntry c in children) c.CalcWidth();
            float min, max; bool grow;
            Measure(true, !vertical, out min, out max, out grow);
            if (scroll) {
                contentMinW = min + pl + pr;
                minW = 0f; maxW = contentMinW + (alwaysV ? GUIState.ScrollbarWidth : 0f); growW = false;
            } else {
                minW = min + pl + pr; maxW = System.Math.Max(minW, max + pl + pr); growW = grow;
            }
            ApplyW();
        }

        internal override void SetHorizontal(float x, float w) {
            base.SetHorizontal(x, w);
            if (scroll) { LayoutContentWidth(w - (alwaysV ? GUIState.ScrollbarWidth : 0f)); return; }
            if (vertical) Cross(true, x + pl, w - pl - pr);
            else Along(true, x + pl, w - pl - pr);
        }

        void LayoutContentWidth(float view) {
            viewW = view;
            contentW = System.Math.Max(view, contentMinW);
            Cross(true, pl, contentW - pl - pr);
        }

        internal override void CalcHeight() {
            foreach (LayoutEntry c in children) c.CalcHeight();
            float min, max; bool grow;
            Measure(false, vertical, out min, out max, out grow);
            if (scroll) {
                contentMinH = min + pt + pb;
                minH = 0f; maxH = contentMinH + (contentW > viewW ? GUIState.ScrollbarHeight : 0f); growH = false;
            } else {
                minH = min + pt + pb; maxH = System.Math.Max(minH, max + pt + pb); growH = grow;
            }
            ApplyH();
        }

        internal override void SetVertical(float y, float h) {
            base.SetVertical(y, h);
            if (scroll) {
                float viewH = h - (alwaysH || contentW > viewW ? GUIState.ScrollbarHeight : 0f);
                if (!alwaysV && contentMinH > viewH && viewW > rect.width - GUIState.ScrollbarWidth) {
                    LayoutContentWidth(rect.width - GUIState.ScrollbarWidth);
                    foreach (LayoutEntry c in children) c.CalcHeight();
                    float min, max; bool grow;
                    Measure(false, true, out min, out max, out grow);
                    contentMinH = min + pt + pb;
                    viewH = h - (alwaysH || contentW > viewW ? GUIState.ScrollbarHeight : 0f);
                }
                contentH = System.Math.Max(contentMinH, viewH);
                Along(false, pt, contentH - pt - pb);
                return;
            }
            if (vertical) Along(false, y + pt, h - pt - pb);
            else Cross(false, y + pt, h - pt - pb);
        }

        // Children side by side along the axis: Unity's rule (interpolate min..max, the rest to stretching children by weight).
        void Along(bool horizontal, float start, float size) {
            float avail = size - MainMargins(horizontal), sumMin = 0f, sumMax = 0f, sumStretch = 0f;
            foreach (LayoutEntry c in children) { sumMin += c.Min(horizontal); sumMax += c.Max(horizontal); sumStretch += c.Stretch(horizontal); }
            float t = 0f, extra = 0f;
            if (avail > sumMin) {
                if (sumMax > sumMin) t = System.Math.Min(1f, (avail - sumMin) / (sumMax - sumMin));
                if (avail > sumMax && sumStretch > 0f) extra = (avail - sumMax) / sumStretch;
            }
            float pos = start;
            for (int i = 0; i < children.Count; i++) {
                LayoutEntry c = children[i];
                pos += i == 0 ? c.Lead(horizontal) : System.Math.Max(children[i - 1].Trail(horizontal), c.Lead(horizontal));
                float s = c.Min(horizontal) + (c.Max(horizontal) - c.Min(horizontal)) * t + extra * c.Stretch(horizontal);
                c.Set(horizontal, pos, s);
                pos += s;
            }
        }

        // Children across the axis: each gets the full size (stretching or growing) or its clamped size.
        void Cross(bool horizontal, float start, float size) {
            foreach (LayoutEntry c in children) {
                float avail = size - c.Lead(horizontal) - c.Trail(horizontal);
                float s = c.Grows(horizontal) ? System.Math.Max(avail, c.Min(horizontal))
                    : System.Math.Max(c.Min(horizontal), System.Math.Min(avail, c.Max(horizontal)));
                c.Set(horizontal, start + c.Lead(horizontal), s);
            }
        }

        internal void Compute(float x, float y, float w, float h, bool autoW, bool autoH) {
            CalcWidth();
            float width = autoW ? System.Math.Max(w, minW) : w;
            SetHorizontal(x, width);
            CalcHeight();
            float height = autoH ? System.Math.Max(h, minH) : h;
            SetVertical(y, height);
            computed = true;
        }
    }

    internal static class GUILayoutState
    {
        sealed class Ctx
        {
            internal string key;
            internal LayoutGroup root;
            internal readonly List<LayoutGroup> stack = new List<LayoutGroup>();
            internal int areas;
            internal Rect last = new Rect(0f, 0f, 1f, 1f);
            internal float w, h;
            internal bool autoW, autoH;
            internal LayoutGroup Top { get { return stack[stack.Count - 1]; } }
        }

        static readonly Rect Dummy = new Rect(0f, 0f, 1f, 1f);
        static Dictionary<string, LayoutGroup> roots = new Dictionary<string, LayoutGroup>();
        static readonly Dictionary<int, Vector2> windowSizes = new Dictionary<int, Vector2>();
        static readonly List<Ctx> ctxs = new List<Ctx>();
        static bool layoutPass;
        static int script;

        internal static void BeginPass(bool isLayout) {
            layoutPass = isLayout;
            if (isLayout) roots = new Dictionary<string, LayoutGroup>();
        }

        internal static void ResetContexts(int scriptIndex) { ctxs.Clear(); script = scriptIndex; }

        static bool Building { get { return layoutPass || GUIState.PassEvent == null; } }

        static Ctx Push(string key, GUIStyle style, GUILayoutOption[] options, float w, float h, bool autoW, bool autoH) {
            var c = new Ctx { key = key, w = w, h = h, autoW = autoW, autoH = autoH };
            LayoutGroup root;
            if (Building || !roots.TryGetValue(key, out root)) {
                root = new LayoutGroup(true, style, options);
                if (Building && GUIState.PassEvent != null) roots[key] = root;
            } else if (!root.computed) {
                Finish(c, root);
            }
            root.cursor = 0;
            c.root = root;
            c.stack.Add(root);
            ctxs.Add(c);
            return c;
        }

        static void Finish(Ctx c, LayoutGroup root) {
            Rect screen = GUIState.ScreenRect();
            if (c.autoW && c.autoH && c.w < 0f) {
                root.CalcWidth();
                float w = System.Math.Min(screen.width, root.maxW);
                root.SetHorizontal(0f, w);
                root.CalcHeight();
                root.SetVertical(0f, System.Math.Min(screen.height, root.maxH));
                root.computed = true;
            } else root.Compute(0f, 0f, c.w, c.h, c.autoW, c.autoH);
        }

        static Ctx Current {
            get {
                if (ctxs.Count == 0) Push("top" + script, GUIStyle.none, null, -1f, -1f, true, true);
                return ctxs[ctxs.Count - 1];
            }
        }

        internal static void BeginWindowRoot(int id, Rect rect, GUIStyle style, bool auto, GUILayoutOption[] options) {
            Push("w" + id, style, auto ? options : null, rect.width, rect.height, auto, auto);
        }

        internal static Vector2 EndWindowRoot(int id, Rect rect, bool auto) {
            string key = "w" + id;
            int at = ctxs.FindLastIndex(x => x.key == key);
            if (at >= 0) {
                Ctx c = ctxs[at];
                ctxs.RemoveRange(at, ctxs.Count - at);
                if (Building && GUIState.PassEvent != null) {
                    Finish(c, c.root);
                    if (auto) windowSizes[id] = new Vector2(c.root.rect.width, c.root.rect.height);
                }
            }
            Vector2 size;
            if (auto && windowSizes.TryGetValue(id, out size)) return size;
            return new Vector2(rect.width, rect.height);
        }

        internal static bool TryGetWindowSize(int id, out Vector2 size) { return windowSizes.TryGetValue(id, out size); }

        internal static void BeginArea(Rect rect) {
            Ctx parent = Current;
            parent.areas++;
            GUIState.BeginGroup(rect);
            Push(parent.key + "/a" + parent.areas, GUIStyle.none, null, rect.width, rect.height, false, false);
        }

        internal static void EndArea() {
            if (ctxs.Count > 0 && ctxs[ctxs.Count - 1].key.Contains("/a")) {
                Ctx c = ctxs[ctxs.Count - 1];
                ctxs.RemoveAt(ctxs.Count - 1);
                if (Building && GUIState.PassEvent != null) Finish(c, c.root);
            }
            GUIState.EndGroup();
        }

        static LayoutEntry Next(Ctx c) {
            LayoutGroup g = c.Top;
            if (g.cursor < g.children.Count) {
                LayoutEntry e = g.children[g.cursor++];
                c.last = e.rect;
                return e;
            }
            // Running past the recorded entries gives a zero-size rect just below the last one. In
            // the same case Unity throws an ArgumentException saying the group has fewer controls
            // than the current event is asking for.
            c.last = new Rect(c.last.x, c.last.y + c.last.height, 0f, 0f);
            return null;
        }

        static Rect Add(LayoutEntry e) {
            Ctx c = Current;
            if (Building) { c.Top.children.Add(e); c.last = Dummy; return Dummy; }
            Next(c);
            return c.last;
        }

        internal static Rect GetRect(GUIContent content, GUIStyle style, GUILayoutOption[] options) {
            if (!Building) return Add(null);
            var e = new LayoutEntry { options = options };
            e.SetStyle(style);
            Vector2 size = e.style.CalcSize(content);
            if (e.style.wordWrap && e.style.fixedWidth <= 0f) {
                float min, max;
                e.style.CalcMinMaxWidth(content, out min, out max);
                e.minW = min; e.maxW = max; e.wrap = true; e.content = content;
            } else e.minW = e.maxW = size.x;
            e.minH = e.maxH = size.y;
            if (e.style.fixedWidth > 0f) e.stretchW = 0f;
            if (e.style.fixedHeight > 0f) e.stretchH = 0f;
            e.ApplyW(); e.ApplyH();
            return Add(e);
        }

        internal static Rect GetRect(float minW, float maxW, float minH, float maxH, GUIStyle style, GUILayoutOption[] options) {
            if (!Building) return Add(null);
            var e = new LayoutEntry { options = options };
            e.SetStyle(style);
            e.minW = minW; e.maxW = maxW; e.minH = minH; e.maxH = maxH;
            e.ApplyW(); e.ApplyH();
            return Add(e);
        }

        internal static void Space(float pixels) {
            if (!Building) { Add(null); return; }
            bool v = Current.Top.vertical;
            var e = new LayoutEntry();
            if (v) { e.minH = e.maxH = pixels; } else { e.minW = e.maxW = pixels; }
            Add(e);
        }

        internal static void FlexibleSpace() {
            if (!Building) { Add(null); return; }
            var e = new LayoutEntry();
            if (Current.Top.vertical) e.stretchH = 10000f; else e.stretchW = 10000f;
            Add(e);
        }

        internal static LayoutGroup BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options) {
            Ctx c = Current;
            LayoutGroup g;
            if (Building) {
                g = new LayoutGroup(vertical, style, options);
                c.Top.children.Add(g);
            } else {
                LayoutEntry e = Next(c);
                g = e as LayoutGroup;
                // When the recorded entry is not a group, this stub makes a fresh group at the
                // last rect, while Unity throws a mismatched LayoutGroup error.
                if (g == null) g = new LayoutGroup(vertical, style, options) { rect = c.last };
                g.cursor = 0;
            }
            c.stack.Add(g);
            return g;
        }

        internal static void EndGroup() {
            Ctx c = Current;
            if (c.stack.Count <= 1) return;
            LayoutGroup g = c.Top;
            c.stack.RemoveAt(c.stack.Count - 1);
            c.last = Building ? Dummy : g.rect;
        }

        internal static Vector2 BeginScrollView(Vector2 scroll, bool alwaysH, bool alwaysV, GUILayoutOption[] options) {
            bool building = Building;
            LayoutGroup g = BeginGroup(true, GUI.skin.scrollView, options);
            if (building) g.MakeScroll(alwaysH, alwaysV);
            Rect position = building ? Dummy : g.rect;
            var view = new Rect(0f, 0f, g.contentW, g.contentH);
            return GUIState.BeginScrollView(position, scroll, view, alwaysH, alwaysV);
        }

        internal static void EndScrollView() {
            EndGroup();
            GUIState.EndScrollView(true);
        }

        /// <summary>
        /// Right after a group begins outside the Layout pass, this gives that group's own rect
        /// with no message. In that case Unity logs that GetLast cannot be called immediately after
        /// beginning a group and returns its dummy rect.
        /// </summary>
        internal static Rect LastRect() { return ctxs.Count == 0 ? Dummy : ctxs[ctxs.Count - 1].last; }
    }
}
