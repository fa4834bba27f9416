// Stand-in for Unity's engine (UnityEngine): the base object with its instance id, fake-null after destroy,
// Destroy/Instantiate and the object queries.
using System;

namespace UnityEngine {
    [Flags]
    public enum HideFlags {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object {
        static int lastInstanceId;
        internal int m_InstanceID;
        internal string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;

        public Object() { m_InstanceID = NewInstanceId(); }

        // Objects made at run time get negative ids, as in Unity.
        internal static int NewInstanceId() { lastInstanceId -= 2; return lastInstanceId; }

        /// <summary>
        /// In this stub the name can still be read and set after the object is destroyed, unlike
        /// Unity, which throws a MissingReferenceException on a destroyed object.
        /// </summary>
        public string name { get { return GetName(); } set { SetName(value); } }
        internal virtual string GetName() { return m_Name; }
        internal virtual void SetName(string value) { m_Name = value ?? ""; }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return m_InstanceID; }

        public override int GetHashCode() { return m_InstanceID; }

        public override bool Equals(object other) {
            Object o = other as Object;
            if (other != null && (object)o == null) return false;
            return Same(this, o);
        }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        internal static bool IsDead(Object o) { return (object)o == null || o.m_Destroyed; }

        static bool Same(Object a, Object b) {
            bool aNull = IsDead(a), bNull = IsDead(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static implicit operator bool(Object exists) { return !IsDead(exists); }
        public static bool operator ==(Object x, Object y) { return Same(x, y); }
        public static bool operator !=(Object x, Object y) { return !Same(x, y); }

        public static void Destroy(Object obj) { EngineCore.QueueDestroy(obj); }
        public static void DestroyImmediate(Object obj) { EngineCore.DestroyNow(obj); }

        public static void DontDestroyOnLoad(Object target) {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsDead(go)) return;
            if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            go.m_DontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)EngineCore.Clone(original); }
        public static Object Instantiate(Object original) { return EngineCore.Clone(original); }

        public static T FindObjectOfType<T>() where T : Object {
            T[] all = EngineCore.FindAll<T>();
            return all.Length > 0 ? all[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object { return EngineCore.FindAll<T>(); }
    }
}
