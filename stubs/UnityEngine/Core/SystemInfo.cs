// Stand-in for Unity's UnityEngine.SystemInfo and QualitySettings (stubs/UnityEngine/Core): what this machine is.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static string deviceModel => RuntimeInformation.OSArchitecture + " PC";
        public static string deviceName => Environment.MachineName;
        public static DeviceType deviceType => DeviceType.Desktop;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string operatingSystem => RuntimeInformation.OSDescription;
    }

    public enum DeviceType { Unknown, Handheld, Console, Desktop }

    public static class QualitySettings
    {
        /// <summary>
        /// Does nothing here; Unity switches the active quality level.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { }
    }
}
