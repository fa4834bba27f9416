// Stand-in for Unity's engine (UnityEngine): GameObject with its component list, activation and the
// component queries.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public sealed class GameObject : Object {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_DontDestroyOnLoad;
        int m_Layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) {
            m_Name = name ?? "";
            m_Transform = (Transform)EngineCore.Construct(typeof(Transform), this);
            m_Components.Add(m_Transform);
            EngineCore.Register(this);
        }

        public Transform transform { get { return m_Transform; } }

        public int layer {
            get { return m_Layer; }
            set {
                if (value < 0 || value > 31) { Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]"); return; }
                m_Layer = value;
            }
        }

        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws a
        /// UnityException when the tag is not defined in the tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy {
            get {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return !m_Destroyed;
            }
        }

        public void SetActive(bool value) {
            if (m_Destroyed || value == m_ActiveSelf) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            EngineCore.ActivationChanged(this, before);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType) { return EngineCore.AddComponent(this, componentType); }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type) {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>() {
            var result = new List<T>();
            Collect(this, result);
            return result.ToArray();
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive) {
            var result = new List<T>();
            GetComponentsInChildren(includeInactive, result);
            return result.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) {
            result.Clear();
            CollectChildren(m_Transform, includeInactive, result);
        }

        public T GetComponentInParent<T>() {
            for (Transform t = m_Transform; t != null; t = t.m_Parent) {
                if (!t.m_GameObject.activeInHierarchy) continue;
                Component c = t.m_GameObject.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default(T);
        }

        public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }

        public T[] GetComponentsInParent<T>(bool includeInactive) {
            var result = new List<T>();
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy) Collect(t.m_GameObject, result);
            return result.ToArray();
        }

        static void Collect<T>(GameObject go, List<T> result) {
            foreach (Component c in go.m_Components)
                if (c is T item) result.Add(item);
        }

        static void CollectChildren<T>(Transform t, bool includeInactive, List<T> result) {
            if (!includeInactive && !t.m_GameObject.activeInHierarchy) return;
            Collect(t.m_GameObject, result);
            foreach (Transform child in t.m_Children) CollectChildren(child, includeInactive, result);
        }

        // A name with '/' is a path, as in Unity; only active objects are found.
        public static GameObject Find(string name) {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name[0] == '/';
            string path = rooted ? name.Substring(1) : name;
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            foreach (GameObject go in EngineCore.AllGameObjects()) {
                if (go.m_Name != first || !go.activeInHierarchy || (rooted && go.m_Transform.m_Parent != null)) continue;
                if (slash < 0) return go;
                Transform found = go.m_Transform.Find(path.Substring(slash + 1));
                if (found != null && found.m_GameObject.activeInHierarchy) return found.m_GameObject;
            }
            return null;
        }
    }
}
