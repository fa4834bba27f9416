// Stand-in for Unity's engine (UnityEngine): Transform with a real parent/child hierarchy and world/local
// pose, RectTransform (size, point anchors and corners) and RectTransformUtility.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
    public class Transform : Component, IEnumerable {
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }
        public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = value; } }
        public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }

        public Vector3 position {
            get { return m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition); }
            set { m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation {
            get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }

        /// <summary>
        /// This stub multiplies the parent and local scales axis by axis and ignores rotation.
        /// Unity derives the scale from the world matrix, so a rotated child of a parent with
        /// non-uniform scale gets a different value there: for example, a child turned 90 degrees
        /// about z under a parent scaled (2,1,1) gives (2,1,1) here but about (1,2,1) in Unity.
        /// </summary>
        public Vector3 lossyScale { get { return m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); } }

        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 right { get { return rotation * Vector3.right; } }

        public Matrix4x4 localToWorldMatrix {
            get {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 TransformPoint(Vector3 position) {
            Vector3 p = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, position);
            return m_Parent == null ? p : m_Parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position) {
            Vector3 p = m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
            return Vector3.Scale(Reciprocal(m_LocalScale), Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition));
        }

        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }
        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }

        static Vector3 Reciprocal(Vector3 s) {
            return new Vector3(s.x == 0f ? 0f : 1f / s.x, s.y == 0f ? 0f : 1f / s.y, s.z == 0f ? 0f : 1f / s.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) {
            this.position = position;
            this.rotation = rotation;
        }

        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp) {
            Vector3 forward = worldPosition - position;
            if (forward.sqrMagnitude < 1e-12f) return;
            rotation = Quaternion.LookRotation(forward, worldUp);
        }

        /// <summary>
        /// Setting the parent of a RectTransform through this property logs nothing in this stub,
        /// unlike Unity, which warns and advises calling SetParent with worldPositionStays set to
        /// false.
        /// </summary>
        public Transform parent { get { return m_Parent; } set { SetParent(value, true); } }

        public void SetParent(Transform parent) { SetParent(parent, true); }

        public void SetParent(Transform parent, bool worldPositionStays) {
            if (ReferenceEquals(parent, m_Parent)) return;
            if (parent != null && parent.IsChildOf(this)) {
                Debug.LogError("Cannot set the parent of '" + name + "' to itself or one of its children.");
                return;
            }
            if (m_Destroyed || (object)parent != null && parent.m_Destroyed) return;
            bool before = m_GameObject.activeInHierarchy;
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = parent;
            if (parent != null) parent.m_Children.Add(this);
            if (worldPositionStays) {
                position = worldPosition;
                rotation = worldRotation;
                m_LocalScale = parent == null ? worldScale : Vector3.Scale(worldScale, Reciprocal(parent.lossyScale));
            }
            EngineCore.ActivationChanged(m_GameObject, before);
        }

        public int childCount { get { return m_Children.Count; } }

        public Transform GetChild(int index) {
            // A bad index throws ArgumentOutOfRangeException in this stub, unlike Unity, which
            // throws a UnityException with this message.
            if (index < 0 || index >= m_Children.Count) throw new ArgumentOutOfRangeException("index", "Transform child out of bounds");
            return m_Children[index];
        }

        public bool IsChildOf(Transform parent) {
            if ((object)parent == null) return false;
            for (Transform t = this; t != null; t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        // Direct children only; a name with '/' walks a path. Inactive children are found too.
        public Transform Find(string n) {
            if (n == null) return null;
            Transform current = this;
            foreach (string part in n.Split('/')) {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in current.m_Children)
                    if (child.m_GameObject.m_Name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// This stub iterates over a copy of the child list, so children that are added or
        /// reparented during a foreach do not change the pass. Unity's enumerator reads the live
        /// children by index, so a child reparented during the loop can cause later children to be
        /// skipped there.
        /// </summary>
        public IEnumerator GetEnumerator() { return m_Children.ToArray().GetEnumerator(); }
    }

    public sealed class RectTransform : Transform {
        public enum Axis { Horizontal, Vertical }

        Vector2 m_SizeDelta, m_Pivot = new Vector2(0.5f, 0.5f);

        internal RectTransform() { }

        public Vector2 sizeDelta { get { return m_SizeDelta; } set { Resize(value, m_Pivot); } }
        public Vector2 pivot { get { return m_Pivot; } set { Resize(m_SizeDelta, value); } }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        // The pivot's place from the anchors' point in the parent's rect (the point between anchorMin and anchorMax at the pivot).
        public Vector2 anchoredPosition {
            get { Vector2 a = AnchorPoint(); return new Vector2(m_LocalPosition.x - a.x, m_LocalPosition.y - a.y); }
            set { Vector2 a = AnchorPoint(); m_LocalPosition = new Vector3(a.x + value.x, a.y + value.y, m_LocalPosition.z); }
        }

        Vector2 AnchorPoint() {
            RectTransform parent = m_Parent as RectTransform;
            if (parent == null) return new Vector2();
            Rect r = parent.rect;
            return new Vector2(r.x + r.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * m_Pivot.x), r.y + r.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * m_Pivot.y));
        }

        // A new size or pivot keeps each child rect at its anchored position, as the engine's layout does.
        void Resize(Vector2 size, Vector2 pivot) {
            var kept = new List<KeyValuePair<RectTransform, Vector2>>();
            foreach (Transform child in m_Children) if (child is RectTransform rect) kept.Add(new KeyValuePair<RectTransform, Vector2>(rect, rect.anchoredPosition));
            m_SizeDelta = size;
            m_Pivot = pivot;
            foreach (var child in kept) child.Key.anchoredPosition = child.Value;
        }

        public Rect rect {
            // The size here is sizeDelta alone. Unity adds the parent's size times (anchorMax -
            // anchorMin), so the rect matches Unity only where anchorMin equals anchorMax on each
            // axis; stretched anchors give a different rect.
            get { Vector2 size = sizeDelta, p = pivot; return new Rect(-p.x * size.x, -p.y * size.y, size.x, size.y); }
        }

        /// <summary>
        /// Here the given size is written straight into sizeDelta. Unity subtracts the parent's
        /// size times the anchor spread on that axis, so the two agree only when the anchors meet
        /// on that axis.
        /// </summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size) {
            Vector2 s = sizeDelta;
            if (axis == Axis.Horizontal) s.x = size; else s.y = size;
            sizeDelta = s;
        }

        // Bottom-left, top-left, top-right, bottom-right, as in Unity.
        public void GetWorldCorners(Vector3[] fourCornersArray) {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class RectTransformUtility {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 p = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(p.x, p.y);
        }
    }
}
