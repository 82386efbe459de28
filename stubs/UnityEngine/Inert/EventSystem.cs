// Stand-in for Unity's UnityEngine.EventSystems (stubs/UnityEngine): the current EventSystem and its selection; there is no UI raycasting, so no pointer is ever over the UI.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; internal set; }

        public bool IsPointerOverGameObject(int pointerId) { return false; }

        private void OnEnable() { if (current == null) current = this; }

        private void OnDisable() { if (current == this) current = null; }
    }
}
