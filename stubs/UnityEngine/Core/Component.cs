// Stand-in for Unity's UnityEngine.Component and Behaviour (stubs/UnityEngine/Core): forwarding to the GameObject, enabled state.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        public string tag { get { return m_gameObject.tag; } set { m_gameObject.tag = value; } }

        public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInParent<T>(includeInactive); }
        public void SendMessageUpwards(string methodName, SendMessageOptions options) { m_gameObject.SendMessageUpwards(methodName, null, options); }
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { m_gameObject.SendMessageUpwards(methodName, value, options); }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_awoken;
        internal bool m_on;

        public bool enabled
        {
            get { return m_enabled; }
            set { if (m_enabled == value) return; m_enabled = value; if ((object)m_gameObject != null) Sync(); }
        }

        public bool isActiveAndEnabled => m_enabled && (object)m_gameObject != null && m_gameObject.activeInHierarchy;

        // Awake on the first activation, then OnEnable/OnDisable whenever "active and enabled" changes.
        internal void Sync()
        {
            if (m_destroyed || m_dying) return;
            bool active = m_gameObject.activeInHierarchy;
            if (active && !m_awoken)
            {
                m_awoken = true;
                Engine.Send(this, "Awake");
                if (m_destroyed) return;
                active = m_gameObject.activeInHierarchy;
            }
            bool on = active && m_enabled;
            if (on == m_on) return;
            m_on = on;
            Engine.Send(this, on ? "OnEnable" : "OnDisable");
        }
    }
}
