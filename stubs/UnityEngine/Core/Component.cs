// Stand-in for Unity's engine (UnityEngine): Component, Behaviour (enabled) and Collider (plain holder;
// Physics tests its shapes).
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public class Component : Object {
        internal GameObject m_GameObject;

        public Component() { m_GameObject = EngineCore.s_Constructing; }

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject == null ? null : m_GameObject.m_Transform; } }

        internal override string GetName() { return m_GameObject == null ? m_Name : m_GameObject.name; }
        internal override void SetName(string value) { if (m_GameObject == null) m_Name = value ?? ""; else m_GameObject.name = value; }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_GameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }
        public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { m_GameObject.GetComponentsInChildren(includeInactive, result); }
        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return m_GameObject.GetComponentsInParent<T>(includeInactive); }
    }

    public class Behaviour : Component {
        internal bool m_Enabled = true;

        public bool enabled {
            get { return m_Enabled; }
            set {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb) EngineCore.EnabledChanged(mb);
            }
        }

        public bool isActiveAndEnabled { get { return m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy; } }
    }

    public class Collider : Component {
        /// <summary>
        /// This stub keeps only an enabled flag; Unity's Collider also has bounds, trigger and
        /// material state and a physics presence.
        /// </summary>
        public bool enabled { get; set; } = true;
    }
}
