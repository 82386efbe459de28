// Stand-in for the Unity player's loop (stubs/UnityEngine/Core), not Unity API: Engine.Frame runs one frame, Engine.Reset starts clean.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        internal sealed class PendingInvoke
        {
            internal MonoBehaviour m_owner;
            internal string m_method;
            internal float m_time;
        }

        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<PendingInvoke> s_invokes = new List<PendingInvoke>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, float>> s_destroys = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string, int), MethodInfo> s_methods = new Dictionary<(Type, string, int), MethodInfo>();
        static float s_fixedTime;

        // Exceptions thrown by messages, invokes and coroutines: logged and kept going, as Unity does.
        public static readonly List<Exception> exceptions = new List<Exception>();
        public static readonly List<string> openedUrls = new List<string>();
        public static bool quitRequested { get; private set; }

        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            SceneManager.LoadPending();
            var behaviours = s_objects.ToArray().SelectMany(go => go.m_components.OfType<MonoBehaviour>()).ToArray();
            foreach (var b in behaviours)
                if (b.m_on && !b.m_started) { b.m_started = true; Send(b, "Start"); }
            // The step is a fixed 0.02 s and every owed step runs, whereas Unity reads
            // Time.fixedDeltaTime and limits catch-up through Time.maximumDeltaTime.
            for (s_fixedTime += Time.deltaTime; s_fixedTime >= 0.02f; s_fixedTime -= 0.02f)
                Run(behaviours, "FixedUpdate");
            Run(behaviours, "Update");
            foreach (var invoke in s_invokes.Where(i => i.m_time <= Time.time).ToArray())
            {
                s_invokes.Remove(invoke);
                if (invoke.m_owner) Send(invoke.m_owner, invoke.m_method);
            }
            RunCoroutines(false);
            foreach (var animator in s_objects.ToArray().SelectMany(go => go.m_components.OfType<Animator>()).ToArray())
                animator.SendClipEvents();
            Run(behaviours, "LateUpdate");
            RunCoroutines(true);
            for (KeyValuePair<Object, float>[] due; (due = s_destroys.Where(d => d.Value <= Time.time).ToArray()).Length > 0;)
                foreach (var d in due) { s_destroys.Remove(d); DestroyNow(d.Key); }
            Input.EndFrame();
        }

        public static void Reset(string persistentDataPath)
        {
            // Objects end as in a scene unload (OnDisable, OnDestroy), so the game's static lists (CWUpdatable) let go of them.
            for (int pass = 0; pass < 3 && s_objects.Count > 0; pass++)
                foreach (var go in s_objects.Where(o => o.m_transform.m_parent == null).ToArray()) DestroyNow(go);
            foreach (var go in s_objects) Kill(go);
            s_objects.Clear();
            s_invokes.Clear();
            s_coroutines.Clear();
            s_destroys.Clear();
            exceptions.Clear();
            openedUrls.Clear();
            quitRequested = false;
            s_fixedTime = 0f;
            Resources.Clear();
            Time.Reset();
            Random.ResetState();
            Input.Reset();
            SceneManager.Reset();
            Screen.width = 1920;
            Screen.height = 1080;
            Directory.CreateDirectory(persistentDataPath);
            Application.persistentDataPath = persistentDataPath;
            PlayerPrefs.Reset();
        }

        // Application.Quit: OnApplicationQuit to every live behaviour; the start program ends when it sees quitRequested.
        public static void Quit()
        {
            foreach (var b in s_objects.ToArray().SelectMany(go => go.m_components.OfType<MonoBehaviour>()).ToArray())
                Send(b, "OnApplicationQuit");
            quitRequested = true;
        }

        internal static void Kill(GameObject go)
        {
            go.m_destroyed = true;
            foreach (var c in go.m_components) c.m_destroyed = true;
        }

        static void Run(MonoBehaviour[] behaviours, string message)
        {
            foreach (var b in behaviours)
                if (b.m_on && b.m_started && !b.m_destroyed) Send(b, message);
        }

        internal static void Report(Exception e)
        {
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            exceptions.Add(e);
            Debug.LogException(e);
        }

        internal static MethodInfo FindMethod(Type type, string name, int maxParameters)
        {
            var key = (type, name, maxParameters);
            if (s_methods.TryGetValue(key, out var found)) return found;
            for (var t = type; found == null && t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                         .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= maxParameters && !m.IsGenericMethodDefinition);
            return s_methods[key] = found;
        }

        // Calls a message method by name whatever its access; an IEnumerator result runs as a coroutine, as Unity does with Start.
        internal static bool Send(Component target, string name, object value = null, bool withValue = false)
        {
            var method = FindMethod(target.GetType(), name, withValue ? 1 : 0);
            if (method == null) return false;
            try
            {
                var result = method.Invoke(target, method.GetParameters().Length == 0 ? null : new[] { value });
                if (result is IEnumerator routine && target is MonoBehaviour behaviour) StartCoroutine(behaviour, routine, null);
            }
            catch (Exception e) { Report(e); }
            return true;
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float delay)
        {
            if (FindMethod(owner.GetType(), method, 0) == null) { Debug.LogError("Trying to Invoke method: " + owner.GetType().Name + "." + method + " couldn't be called."); return; }
            s_invokes.Add(new PendingInvoke { m_owner = owner, m_method = method, m_time = Time.time + delay });
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (!owner.m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine { m_owner = owner, m_root = routine, m_methodName = methodName };
            coroutine.m_stack.Push(routine);
            s_coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        // A coroutine waiting on one that ends goes on at once, as in Unity.
        internal static void Finished(Coroutine coroutine)
        {
            s_coroutines.Remove(coroutine);
            foreach (var waiting in s_coroutines.Where(c => c.m_wait == coroutine && !c.m_done).ToArray()) waiting.Step();
        }

        internal static void StopCoroutines(Predicate<Coroutine> match)
        {
            foreach (var c in s_coroutines.Where(c => match(c)).ToArray()) { c.m_done = true; s_coroutines.Remove(c); }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in s_coroutines.ToArray())
            {
                if (!c.m_done && c.Ready(endOfFrame)) c.Step();
            }
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (Object.IsAlive(obj)) s_destroys.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj) || obj.m_dying) return;
            if (obj is GameObject go) DestroyGameObject(go);
            else if (obj is Transform) Debug.LogError("Can't destroy Transform component of '" + obj.name + "'.");
            else if (obj is Component component) DestroyComponent(component);
            else obj.m_destroyed = true;
        }

        static void DestroyGameObject(GameObject go)
        {
            go.m_dying = true;
            var components = go.m_components.ToArray();
            foreach (var b in components.OfType<Behaviour>())
                if (b.m_on) { b.m_on = false; Send(b, "OnDisable"); }
            foreach (var c in components) c.m_dying = true;
            foreach (var c in components.OfType<Behaviour>()) Ending(c);
            foreach (var child in go.m_transform.m_children.ToArray()) DestroyNow(child.gameObject);
            go.m_transform.Attach(null);
            Kill(go);
            s_objects.Remove(go);
        }

        static void DestroyComponent(Component component)
        {
            component.m_dying = true;
            if (component is Behaviour b)
            {
                if (b.m_on) { b.m_on = false; Send(b, "OnDisable"); }
                Ending(b);
            }
            component.m_gameObject?.m_components.Remove(component);
            component.m_destroyed = true;
        }

        static void Ending(Behaviour b)
        {
            if (b is MonoBehaviour mb)
            {
                StopCoroutines(c => c.m_owner == mb);
                s_invokes.RemoveAll(i => i.m_owner == mb);
            }
            if (b.m_awoken) Send(b, "OnDestroy");
        }

        internal static IEnumerable<Object> FindLive(Type type)
        {
            foreach (var go in s_objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.m_components)
                    if (type.IsInstanceOfType(c)) yield return c;
            }
        }
    }
}
