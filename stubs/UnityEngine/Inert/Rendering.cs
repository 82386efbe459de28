// Stand-in for Unity's renderers, meshes, materials, shaders, textures and sprites (stubs/UnityEngine): inert holders of what the code sets and reads back; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        private readonly HashSet<Material> m_ownMaterials = new HashSet<Material>();

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }

        public Material[] sharedMaterials { get { return (Material[])m_Materials.Clone(); } set { m_Materials = (Material[])value.Clone(); } }

        // As in Unity, the first use of material(s) gives this renderer its own copies of the shared materials (a copy of the renderer makes its own again).
        public Material material { get { return materials.FirstOrDefault(); } set { sharedMaterial = value; m_ownMaterials.Add(value); } }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++)
                {
                    if (m_Materials[i] == null || m_ownMaterials.Contains(m_Materials[i])) continue;
                    m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
                    m_ownMaterials.Add(m_Materials[i]);
                }
                return (Material[])m_Materials.Clone();
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; } }

        /// <summary>
        /// Unity's mesh getter gives the filter its own copy of the shared mesh on first use; this
        /// stub returns the shared mesh itself, so a change reaches every user of it.
        /// </summary>
        public Mesh mesh { get { return m_Mesh; } set { m_Mesh = value; } }
    }

    public class Mesh : Object
    {
        [SerializeField] private Vector3[] m_Vertices = new Vector3[0];
        [SerializeField] private Vector2[] m_UV = new Vector2[0];
        [SerializeField] private Color[] m_Colors = new Color[0];
        [SerializeField] private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };

        public Vector3[] vertices { get { return (Vector3[])m_Vertices.Clone(); } set { m_Vertices = (Vector3[])value.Clone(); } }

        /// <summary>
        /// Unity rejects uv or color arrays whose length differs from the vertex count; any length
        /// is kept here.
        /// </summary>
        public Vector2[] uv { get { return (Vector2[])m_UV.Clone(); } set { m_UV = (Vector2[])value.Clone(); } }

        public Color[] colors { get { return (Color[])m_Colors.Clone(); } set { m_Colors = (Color[])value.Clone(); } }

        public int[] triangles { get { return m_SubMeshes.SelectMany(t => t).ToArray(); } set { m_SubMeshes = new List<int[]> { (int[])value.Clone() }; } }

        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set { m_SubMeshes = Enumerable.Range(0, value).Select(i => i < m_SubMeshes.Count ? m_SubMeshes[i] : new int[0]).ToList(); }
        }

        public Bounds bounds
        {
            get
            {
                if (m_Vertices.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
                Vector3 min = m_Vertices.Aggregate(Vector3.Min), max = m_Vertices.Aggregate(Vector3.Max);
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        public void SetTriangles(List<int> triangles, int submesh) { m_SubMeshes = new List<int[]>(m_SubMeshes) { [submesh] = triangles.ToArray() }; }

        public void Clear()
        {
            m_Vertices = new Vector3[0];
            m_UV = new Vector2[0];
            m_Colors = new Color[0];
            m_SubMeshes = new List<int[]> { new int[0] };
        }
    }

    public class Material : Object
    {
        [SerializeField] private Shader m_Shader;
        /// <summary>
        /// Unity's renderQueue follows the shader's queue until a custom one is set; this stub
        /// starts every material at 2000 whatever its shader.
        /// </summary>
        [SerializeField] private int m_CustomRenderQueue = 2000;
        // Replaced, never changed in place, so that a copy of the material never shares a change.
        [SerializeField] private Dictionary<int, object> m_Properties = new Dictionary<int, object>();

        internal Material()
        {
        }

        public Material(Material source)
        {
            name = source.name;
            m_Shader = source.m_Shader;
            m_CustomRenderQueue = source.m_CustomRenderQueue;
            m_Properties = new Dictionary<int, object>(source.m_Properties);
        }

        // A material without a shader shows Unity's error shader, as in Unity.
        public Shader shader { get { return m_Shader ??= Shader.Find("Hidden/InternalErrorShader"); } set { m_Shader = value; } }

        public int renderQueue { get { return m_CustomRenderQueue; } set { m_CustomRenderQueue = value; } }

        public void SetFloat(string name, float value) { set(Shader.PropertyToID(name), value); }

        public void SetFloat(int nameID, float value) { set(nameID, value); }

        public void SetColor(string name, Color value) { set(Shader.PropertyToID(name), value); }

        public Color GetColor(string name) { return get<Color>(name); }

        public void SetTexture(string name, Texture value) { set(Shader.PropertyToID(name), value); }

        public Texture GetTexture(string name) { return get<Texture>(name); }

        public void SetTextureOffset(string name, Vector2 value) { set(Shader.PropertyToID(name + "_Offset"), value); }

        private void set(int nameID, object value) { m_Properties = new Dictionary<int, object>(m_Properties) { [nameID] = value }; }

        private T get<T>(string name)
        {
            object value;
            return m_Properties.TryGetValue(Shader.PropertyToID(name), out value) ? (T)value : default(T);
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_propertyIds = new Dictionary<string, int>();

        /// <summary>
        /// Unity returns null for a shader name it cannot find; this stub makes a shader for any
        /// name.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }

        public static int PropertyToID(string name)
        {
            int id;
            if (!s_propertyIds.TryGetValue(name, out id)) s_propertyIds[name] = id = s_propertyIds.Count + 1;
            return id;
        }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
    }

    public class Sprite : Object
    {
    }

    public class TextMesh : Component
    {
        [SerializeField] private string m_Text = "";

        public string text { get { return m_Text; } set { m_Text = value; } }
    }
}
