// Stand-in for Unity's UnityEngine.Time (stubs/UnityEngine/Core): game time advanced by Engine.Frame, scaled by timeScale.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// Grows only by the unscaled deltas given to Advance, not by wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }
        public static float timeSinceLevelLoad { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float unscaledDeltaTime)
        {
            deltaTime = unscaledDeltaTime * timeScale;
            time += deltaTime;
            timeSinceLevelLoad += deltaTime;
            realtimeSinceStartup += unscaledDeltaTime;
            frameCount++;
        }

        internal static void LevelLoaded() { timeSinceLevelLoad = 0f; }
        internal static void Reset() { time = deltaTime = realtimeSinceStartup = timeSinceLevelLoad = 0f; timeScale = 1f; frameCount = 0; }
    }
}
