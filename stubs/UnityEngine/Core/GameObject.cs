// Stand-in for Unity's UnityEngine.GameObject (stubs/UnityEngine/Core): components, activation with Awake/OnEnable/OnDisable, Find.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal Transform m_transform;
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_asset;
        internal bool m_persistent;

        public GameObject(string name = "New Game Object", params Type[] components) : this(name, false)
        {
            foreach (var type in components) AddComponent(type);
        }

        internal GameObject(string name, bool asset)
        {
            m_name = name;
            m_asset = asset;
            m_transform = new Transform { m_gameObject = this };
            m_components.Add(m_transform);
            if (!asset) Engine.s_objects.Add(this);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws a UnityException when the tag is not
        /// defined in its tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any integer is kept as the layer here; Unity only accepts layers 0 to 31 and logs an
        /// error for others.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool active => activeInHierarchy;
        public bool activeInHierarchy => m_activeSelf && !m_destroyed && (m_transform.m_parent == null ? !m_asset : m_transform.m_parent.gameObject.activeInHierarchy);
        internal bool activeChain => m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeChain);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            Sync();
        }

        // Brings every behaviour below this object in line with its activation: Awake once, OnEnable/OnDisable on change.
        internal void Sync()
        {
            foreach (var component in m_components.ToArray())
                (component as Behaviour)?.Sync();
            if (!activeInHierarchy) Engine.StopCoroutines(c => c.m_owner.m_gameObject == this);
            foreach (var child in m_transform.m_children.ToArray())
                child.gameObject.Sync();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
            if (type == typeof(RectTransform) && !(m_transform is RectTransform)) m_transform.SwapToRect();
            if (typeof(Transform).IsAssignableFrom(type)) return m_transform;
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            (component as Behaviour)?.Sync();
            return component;
        }

        public Component GetComponent(Type type) { return m_components.FirstOrDefault(type.IsInstanceOfType); }
        public Component GetComponent(string type) { return m_components.FirstOrDefault(c => c.GetType().Name == type); }
        public T GetComponent<T>() { return GetComponent(typeof(T)) is T found ? found : default(T); }
        public T[] GetComponents<T>() { return m_components.OfType<T>().ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return Descendants(includeInactive).SelectMany(g => g.m_components.OfType<T>()).ToArray(); }
        public T GetComponentInParent<T>() { return GetComponentsInParent<T>().FirstOrDefault(); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            for (var t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.gameObject.activeChain) found.AddRange(t.gameObject.m_components.OfType<T>());
            return found.ToArray();
        }

        IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeChain) yield break;
            yield return this;
            foreach (var child in m_transform.m_children.ToArray())
                foreach (var go in child.gameObject.Descendants(includeInactive))
                    yield return go;
        }


        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool received = false;
            for (var t = m_transform; t != null; t = t.m_parent)
                if (t.gameObject.activeInHierarchy)
                    foreach (var component in t.gameObject.m_components.ToArray())
                        received |= component is MonoBehaviour behaviour && Engine.Send(behaviour, methodName, value, true);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        public static GameObject Find(string name)
        {
            var path = name.Split('/');
            foreach (var go in Engine.s_objects)
            {
                if (!go.activeInHierarchy || go.m_name != path[path.Length - 1]) continue;
                var t = go.m_transform;
                int i = path.Length - 2;
                for (; i >= 0 && path[i].Length > 0; i--)
                {
                    t = t.m_parent;
                    if (t == null || t.name != path[i]) break;
                }
                if (i < 0 || (path[i].Length == 0 && i == 0 && t.m_parent == null)) return go;
            }
            return null;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            // A tag that was never defined just yields an empty array here, whereas Unity throws a
            // UnityException for it.
            return Engine.s_objects.Where(go => go.activeInHierarchy && go.tag == tag).ToArray();
        }
    }
}
