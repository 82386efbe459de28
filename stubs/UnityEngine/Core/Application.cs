// Stand-in for Unity's UnityEngine.Application (stubs/UnityEngine/Core): paths of this run; OpenURL and Quit go to Engine.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static string persistentDataPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "CommandWarfare");
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Assets");
        /// <summary>
        /// Fixed LinuxPlayer; Unity reports the platform actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version => "1.0";
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static void OpenURL(string url) { Engine.openedUrls.Add(url); }
        public static void Quit() { Engine.Quit(); }
    }

    public enum RuntimePlatform { OSXPlayer = 1, IPhonePlayer = 8, LinuxPlayer = 13 }
}
