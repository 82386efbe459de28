// Stand-in for Unity's immediate-mode GUI and Gizmos (stubs/UnityEngine): inert; the settings are kept and nothing is drawn.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();
    }

    public static class GUI
    {
        public static Color contentColor = Color.white;
        public static Color backgroundColor = Color.white;

        /// <summary>
        /// Nothing is drawn here, unlike Unity's GUI.Label, which draws the text in the given
        /// rectangle during OnGUI.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
        }
    }

    public static class Gizmos
    {
        public static Color color = Color.white;

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }
    }
}
