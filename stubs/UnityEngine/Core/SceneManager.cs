// Stand-in for Unity's UnityEngine.SceneManagement (stubs/UnityEngine/Core): records scenes, raises sceneLoaded next frame; scenes hold no objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        public bool isLoaded { get; internal set; }
    }

    public static class SceneManager
    {
        static readonly List<string> s_loaded = new List<string>();
        static readonly List<KeyValuePair<string, LoadSceneMode>> s_pending = new List<KeyValuePair<string, LoadSceneMode>>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // Any name is queued and later loaded; Unity logs an error and loads nothing for a
            // scene missing from the build settings.
            s_pending.Add(new KeyValuePair<string, LoadSceneMode>(sceneName, mode));
        }

        public static bool UnloadScene(string sceneName) { return s_loaded.Remove(sceneName); }

        public static Scene GetSceneByName(string name) { return new Scene { name = name, isLoaded = s_loaded.Contains(name) }; }

        internal static void LoadPending()
        {
            foreach (var load in s_pending.ToArray())
            {
                s_pending.Remove(load);
                if (load.Value == LoadSceneMode.Single)
                {
                    foreach (var go in Engine.s_objects.Where(g => g.m_transform.m_parent == null && !g.m_persistent).ToArray())
                        Engine.DestroyNow(go);
                    s_loaded.Clear();
                    Time.LevelLoaded();
                }
                s_loaded.Add(load.Key);
                sceneLoaded?.Invoke(new Scene { name = load.Key, isLoaded = true }, load.Value);
            }
        }

        internal static void Reset()
        {
            s_loaded.Clear();
            s_pending.Clear();
            sceneLoaded = null;
        }
    }
}
