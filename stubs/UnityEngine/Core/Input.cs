// Stand-in for Unity's UnityEngine.Input (stubs/UnityEngine/Core): no input unless a test sets touches, keys, buttons or the gyro.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();

        public static Touch[] touches { get; set; } = new Touch[0];
        public static int touchCount => touches.Length;
        public static Touch GetTouch(int index) { return touches[index]; }
        public static Vector3 mousePosition { get; set; }
        public static Gyroscope gyro { get; private set; } = new Gyroscope();

        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
        public static bool GetMouseButton(int button) { return s_held.Contains(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return s_down.Contains(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return s_up.Contains(KeyCode.Mouse0 + button); }

        // For tests: press or release a key; its Down/Up state lasts for the next frame only.
        public static void SetKey(KeyCode key, bool held)
        {
            if (held && s_held.Add(key)) s_down.Add(key);
            if (!held && s_held.Remove(key)) s_up.Add(key);
        }

        public static void SetMouseButton(int button, bool held) { SetKey(KeyCode.Mouse0 + button, held); }

        internal static void EndFrame() { s_down.Clear(); s_up.Clear(); }

        internal static void Reset()
        {
            s_held.Clear();
            EndFrame();
            touches = new Touch[0];
            mousePosition = new Vector3(0f, 0f, 0f);
            gyro = new Gyroscope();
        }
    }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    /// <summary>
    /// Only these three keys are defined here; Unity's KeyCode has the full set, with the same
    /// numbers for these three.
    /// </summary>
    public enum KeyCode { Return = 13, KeypadEnter = 271, Mouse0 = 323 }

    public class Gyroscope
    {
        public bool enabled { get; set; }
        public Vector3 gravity { get; set; }
    }
}
