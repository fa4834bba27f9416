/*
 * Holds the key and event editing rules plus a numeric text input helper. KalKeyMath edits lists
 * of KalPoint: AddBetween builds a new key and hands it to Edit, and Edit replaces one key,
 * optionally with a delay plateau. Both end in Linearize, which gives each key straight-line
 * slopes to its neighbours. Invalid input throws ArgumentException, with KalOverlapException
 * naming the neighbour a delay ran into. KalNumericInputUi draws numeric text fields and a
 * blinking caret from static state shared by all fields.
 */
using System;
using System.Linq;
using UnityEngine;

namespace CraftSettings {
    /// <summary>Pure edit model for one keyframe; no Unity widget or clock state.</summary>
    public struct KalPoint {
        public float time, value; public float inSlope, outSlope;
        public KalPoint(float t, float v) {
            time = t; value = v; inSlope = outSlope = 0;
        }
    }

    /// <summary>Overlap failure with the neighboring key for user correction.</summary>
    public sealed class KalOverlapException : ArgumentException {
        /// <summary>
        /// Time of the neighbouring key the delay ran into; before is true when that neighbour
        /// precedes the edited key.
        /// </summary>
        public readonly float neighborTime;
        public readonly bool before;
        public KalOverlapException(float time, bool previous) : base("지연시간 안에 이웃 키가 있습니다. 지연시간을 줄이세요.") {
            neighborTime = time; before = previous;
        }
    }

    /// <summary>Pure piecewise-linear editing algorithms for normalized action time.</summary>
    public static class KalKeyMath {
        const float Epsilon = 0.00001f;

        /// <summary>Adds a key 0.01 s after the second to last key using linear interpolation.</summary>
        public static KalPoint[] AddBetween(KalPoint[] source, float length, float step = 0.01f) {
            if (source.Length < 2) throw new ArgumentException("키 추가에는 첫 키와 마지막 키가 필요합니다.");
            var points = source.OrderBy(p => p.time).ToArray();
            var before = points[points.Length - 2]; var after = points[points.Length - 1];
            float time = before.time + step;
            if (time <= before.time + Epsilon || time >= after.time - Epsilon) throw new ArgumentException("마지막 키 앞에 0.01초 간격이 없습니다.");
            float value = before.value + (after.value - before.value) * (time - before.time) / (after.time - before.time);
            var expanded = points.Concat(new[] { new KalPoint(time, value) }).ToArray();
            return Edit(expanded, expanded.Length - 1, time, value, null, length);
        }
        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        /// <summary>Replaces a user-selected parameter without touching unaffected keys.</summary>
        public static KalPoint[] Edit(KalPoint[] source, int index, float time, float value, float? delay, float length) {
            if (index < 0 || index >= source.Length) throw new ArgumentException("키 목록이 변경되었습니다. 다시 선택하세요.");
            if (!Finite(time) || !Finite(value) || time < 0 || time > length) throw new ArgumentException("시간은 재생 길이 범위로, 값은 유한한 숫자로 입력하세요.");
            var others = source.Where((_, at) => at != index).ToList();
            if (others.Any(p => Math.Abs(p.time - time) < Epsilon)) throw new ArgumentException("같은 시간에 다른 키가 있습니다.");
            others.Add(new KalPoint(time, value)); others = others.OrderBy(p => p.time).ToList();
            // An exact match finds the inserted key, because no other key lies within Epsilon of
            // time.
            int i = others.FindIndex(p => p.time == time);
            if (delay.HasValue) {
                float d = delay.Value;
                if (!Finite(d) || d <= 0) throw new ArgumentException("지연시간은 0보다 큰 숫자로 입력하세요.");
                if (i > 0 && time - d <= others[i - 1].time + Epsilon) throw new KalOverlapException(others[i - 1].time, true);
                if (i < others.Count - 1 && time + d >= others[i + 1].time - Epsilon) throw new KalOverlapException(others[i + 1].time, false);
                // A key that sorts first gets no leading copy.
                if (i > 0) others.Add(new KalPoint(time - d, value));
                if (i < source.Length - 1) others.Add(new KalPoint(time + d, value));
                others = others.OrderBy(p => p.time).ToList();
            }
            return Linearize(others.ToArray());
        }

        /// <summary>Applies linear chord slopes and returns an immutable sorted Linear-to-Linear list.</summary>
        public static KalPoint[] Linearize(KalPoint[] source) {
            var points = source.OrderBy(p => p.time).ToArray();
            for (int i = 0; i < points.Length; i++) {
                points[i].inSlope = points[i].outSlope = 0;
                if (i > 0) points[i].inSlope = (points[i].value - points[i - 1].value) / (points[i].time - points[i - 1].time);
                if (i + 1 < points.Length) points[i].outSlope = (points[i + 1].value - points[i].value) / (points[i + 1].time - points[i].time);
                if (!Finite(points[i].inSlope) || !Finite(points[i].outSlope)) throw new ArgumentException("키 기울기를 계산할 수 없습니다.");
            }
            return points;
        }
    }

    /// <summary>Keeps the endpoint invariants consistent for keys and events.</summary>
    public static class KalKeyRemovalRules {
        /// <summary>
        /// Events can be removed at any index, but the first and last keys must stay: with 3 keys
        /// only index 1 is removable.
        /// </summary>
        public static bool CanRemove(bool events, int index, int count) {
            return index >= 0 && index < count && (events || index > 0 && index < count - 1);
        }
    }

    /// <summary>Keeps numeric text visibly focused across controls; OnGUI does not draw TextEditor carets.</summary>
    public static class KalNumericInputUi {
        /// <summary>
        /// Shared by every field, so the caret state tracks only the most recently drawn focused
        /// field.
        /// </summary>
        static int caretPosition = -1;
        static float caretSince;
        static int caretFrame = -2;
        static string caretField;

        /// <summary>
        /// Layout and Field draw the same numeric field, in automatic layout or at a fixed rect.
        /// The control is named so that focus can be matched in DrawCaret, and the typed text goes
        /// through NumericDraft.Filter with the displayed text.
        /// </summary>
        public static string Layout(string name, string value, params GUILayoutOption[] options) {
            string display = NumericDraft.Display(value); GUI.SetNextControlName(name);
            string edited = NumericDraft.Filter(display, GUILayout.TextField(display, options));
            DrawCaret(name, GUILayoutUtility.GetLastRect(), edited);
            return edited;
        }

        public static string Field(string name, Rect rect, string value) {
            string display = NumericDraft.Display(value); GUI.SetNextControlName(name);
            string edited = NumericDraft.Filter(display, GUI.TextField(rect, display));
            DrawCaret(name, rect, edited);
            return edited;
        }

        /// <summary>
        /// Draws only during Repaint, for the focused and enabled field while the application has
        /// focus, reading the cursor index from that control's TextEditor.
        /// </summary>
        static void DrawCaret(string name, Rect rect, string value) {
            if (Event.current.type != EventType.Repaint || !GUI.enabled || !Application.isFocused || GUI.GetNameOfFocusedControl() != name) return;
            int control = GUIUtility.keyboardControl; if (control == 0) return;
            var editor = GUIUtility.GetStateObject(typeof(TextEditor), control) as TextEditor; if (editor == null) return;
            int index = Mathf.Clamp(editor.cursorIndex, 0, value.Length); float now = Time.realtimeSinceStartup;
            // The blink restarts when the field or caret position changes, or when a frame was
            // skipped since the last draw, so the caret shows at once after typing or refocusing.
            if (caretField != name || caretPosition != index || Time.frameCount > caretFrame + 1) { caretField = name; caretPosition = index; caretSince = now; }
            // The caret is visible for the first 0.65 s of each 1.1 s cycle.
            caretFrame = Time.frameCount; if ((now - caretSince) % 1.1f > .65f) return;
            var style = GUI.skin.textField;
            // scrollOffset is subtracted so the caret follows text that has scrolled inside the
            // field.
            Vector2 cursor = style.GetCursorPixelPosition(rect, new GUIContent(value), index) - editor.scrollOffset;
            float height = Mathf.Min(Mathf.Max(10, style.lineHeight), Mathf.Max(1, rect.height - 6)), offset = cursor.x - rect.x; Color color = GUI.color;
            // The previous tint is restored in finally, so the caret colour never leaks into later
            // GUI drawing.
            try {
                GUI.color = new Color(0.98f, 0.99f, 1f, 1);
                // Kept 3 px inside the field vertically; a caret within 3 px of either side edge
                // is not drawn.
                float y = Mathf.Clamp(cursor.y - rect.y, 3, Mathf.Max(3, rect.height - height - 3));
                if (offset >= 3 && offset <= rect.width - 3) GUI.DrawTexture(new Rect(rect.x + offset, rect.y + y, 1.6f, height), Texture2D.whiteTexture);
            } finally { GUI.color = color; }
        }
    }
}
