// Stand-in for Unity's UnityEngine.Object (stubs/UnityEngine/Core): ids, names, Unity's null rules, Instantiate, Destroy, Find.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;
        int m_instanceId;
        internal string m_name;
        internal bool m_destroyed;
        internal bool m_dying;

        public Object() { m_instanceId = ++s_nextId; }

        public string name
        {
            get { return this is Component c && (object)c.gameObject != null ? c.gameObject.m_name : m_name; }
            set { if (this is Component c && (object)c.gameObject != null) c.gameObject.m_name = value; else m_name = value; }
        }

        /// <summary>
        /// Internal here; in Unity GetInstanceID is public.
        /// </summary>
        internal int GetInstanceID()
        {
            if (m_instanceId == 0) m_instanceId = ++s_nextId;
            return m_instanceId;
        }

        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_instanceId = ++s_nextId;
            copy.m_destroyed = copy.m_dying = false;
            return copy;
        }

        internal static bool IsAlive(Object o) { return (object)o != null && !o.m_destroyed; }

        static bool Same(Object a, Object b)
        {
            bool aNull = (object)a == null, bNull = (object)b == null;
            if (aNull && bNull) return true;
            if (aNull) return b.m_destroyed;
            if (bNull) return a.m_destroyed;
            return a.GetInstanceID() == b.GetInstanceID();
        }

        public static bool operator ==(Object a, Object b) { return Same(a, b); }
        public static bool operator !=(Object a, Object b) { return !Same(a, b); }
        public static implicit operator bool(Object o) { return IsAlive(o); }
        public override bool Equals(object other) { return (other == null || other is Object) && Same(this, other as Object); }
        public override int GetHashCode() { return GetInstanceID(); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        public static T Instantiate<T>(T original) where T : Object { return (T)Cloner.Copy(original, null); }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Copy(original, t => { t.position = position; t.rotation = rotation; });
        }

        public static void Destroy(Object obj, float t = 0f) { Engine.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { Engine.DestroyNow(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Marks the root of whatever is passed; Unity only honours root objects (or components
            // on them) and just warns for a child.
            if (go) go.transform.root.gameObject.m_persistent = true;
        }

        public static T FindObjectOfType<T>() where T : Object { return Engine.FindLive(typeof(T)).OfType<T>().FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return Engine.FindLive(typeof(T)).OfType<T>().ToArray(); }
    }
}
