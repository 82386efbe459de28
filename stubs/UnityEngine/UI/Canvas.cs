// Stand-in for Unity's Canvas, CanvasGroup, CanvasRenderer and UnityEngine.UI.CanvasScaler: they keep their values; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// ForceUpdateCanvases has an empty body in this stub, while Unity's version rebuilds the
    /// layout and geometry of every canvas at once, so calling it here changes nothing.
    /// </summary>
    public class Canvas : Behaviour
    {
        [SerializeField] private Camera m_Camera;
        [SerializeField] private int m_SortingOrder;

        public Camera worldCamera { get { return m_Camera; } set { m_Camera = value; } }

        public int sortingOrder { get { return m_SortingOrder; } set { m_SortingOrder = value; } }

        public static void ForceUpdateCanvases()
        {
        }
    }

    public class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_Alpha = 1f;

        public float alpha { get { return m_Alpha; } set { m_Alpha = Mathf.Clamp01(value); } }
    }

    public class CanvasRenderer : Component
    {
        private readonly List<Material> m_materials = new List<Material>();
        private Mesh m_mesh;

        public int materialCount
        {
            get { return m_materials.Count; }
            set { while (m_materials.Count < value) m_materials.Add(null); m_materials.RemoveRange(value, m_materials.Count - value); }
        }

        public void SetMaterial(Material material, int index) { m_materials[index] = material; }

        public Material GetMaterial() { return m_materials.Count > 0 ? m_materials[0] : null; }

        public void SetMesh(Mesh mesh) { m_mesh = mesh; }

        public void Clear()
        {
            m_materials.Clear();
            m_mesh = null;
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : UIBehaviour
    {
        [SerializeField] private Vector2 m_ReferenceResolution = new Vector2(800f, 600f);

        public Vector2 referenceResolution { get { return m_ReferenceResolution; } set { m_ReferenceResolution = value; } }
    }
}
