// Stand-in for Unity's UnityEngine.Screen (stubs/UnityEngine/Core): a 1920x1080 screen that a test may resize.
namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 unless a test sets it; Unity's width is read-only and gives the real
        /// screen.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }
}
