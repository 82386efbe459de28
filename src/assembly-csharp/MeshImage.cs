/*
 * Draws a 3D mesh through a UI CanvasRenderer, scaled to fit this object's RectTransform, both in
 * the editor and in play. Each LateUpdate clones the source mesh (m_sharedMesh, or the
 * MeshFilter's mesh when that is unset) and destroys the previous clone. It then scales the
 * clone's vertices to the rect and hands the clone and its materials to the CanvasRenderer.
 * OnDisable clears the renderer.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
[AddComponentMenu("UI/MeshImage", 95)]
public class MeshImage : MonoBehaviour
{
    [Header("Explicit override MeshFilter and MeshRenderer components")]
    public Mesh m_sharedMesh;
    public Material[] m_materials;

    [Header("Common")]
    public bool m_preserveAspect = true;

	private MeshFilter m_meshFilter;
    private MeshRenderer m_meshRenderer;
    private CanvasRenderer m_canvasRenderer;
    private Mesh m_actualMesh;

    void Awake()
    {
        m_meshFilter = GetComponent<MeshFilter>();
        m_meshRenderer = GetComponent<MeshRenderer>();
        m_canvasRenderer = GetComponent<CanvasRenderer>();
    }
    
    // Update is called once per frame
    void LateUpdate()
	{
        // Needs a mesh source and a CanvasRenderer; without them the frame is skipped.
        if ( ((m_meshFilter == null || m_meshRenderer == null) && m_sharedMesh == null) || m_canvasRenderer == null)
        {
            return;
        }

        // create a copy of the mesh to manipulate
        if (m_actualMesh != null)
        {
            // Destroy is deferred and not allowed in edit mode, so the editor path uses
            // DestroyImmediate.
            if (Application.isPlaying) Destroy(m_actualMesh); else DestroyImmediate(m_actualMesh);
        }
        m_actualMesh = UnityEngine.Object.Instantiate(m_sharedMesh == null ? m_meshFilter.sharedMesh : m_sharedMesh) as Mesh;

        var vertices = m_actualMesh.vertices;

        // calculate mesh bounds and normalize vertices so mesh fits under widget rect
        Vector2 meshSize = m_actualMesh.bounds.size;
        // z starts at 1 so depth is kept; x and y stay 0 when the mesh or the rect has a zero
        // side, which flattens the mesh.
        Vector3 scale = Vector3.forward;
        var rt = (RectTransform)transform;
        var rtRect = rt.rect;
        if (meshSize.x != 0 && meshSize.y != 0 && rtRect.width != 0 && rtRect.height != 0)
        {
            scale.x = rtRect.width / meshSize.x;
            scale.y = rtRect.height / meshSize.y;
            // Shrinks the looser axis to keep proportions: a 2×1 mesh in a 100×100 rect starts
            // with scale 50 and 100, and since meshRatio 2 exceeds rectRatio 1, y becomes 50 and
            // the mesh fills 100×50.
            if (m_preserveAspect)
            {
                float meshRatio = meshSize.x / meshSize.y;
                float rectRatio = rtRect.width / rtRect.height;
                if (rectRatio > meshRatio)
                {
                    scale.x *= meshRatio / rectRatio;
                }
                else if (meshRatio > rectRatio)
                {
                    scale.y *= rectRatio / meshRatio;
                }
            }
        }

        for (int i = 0; i < vertices.Length; i++)
        {
            // Scaling is about the mesh origin, not its bounds center, so a mesh whose origin is
            // off-center sits off-center in the rect.
            vertices[i].Scale(scale);
        }
        m_actualMesh.vertices = vertices;

        // assign customized mesh to the canvas renderer
        m_canvasRenderer.SetMesh(m_actualMesh);

        // add all materials to render the mesh with
        if (m_materials.Length == 0)
        {
            // An empty m_materials falls back to the MeshRenderer's shared materials;
            // materialCount is written only when it differs.
            var materials = m_meshRenderer.sharedMaterials;
            if (m_canvasRenderer.materialCount != materials.Length)
            {
                m_canvasRenderer.materialCount = materials.Length;
            }
            for (int i = 0; i < materials.Length; ++i)
            {
                m_canvasRenderer.SetMaterial(materials[i], i);
            }
        }
        else
        {
            if (m_canvasRenderer.materialCount != m_materials.Length)
            {
                m_canvasRenderer.materialCount = m_materials.Length;
            }
            for (int i = 0; i < m_materials.Length; ++i)
            {
                m_canvasRenderer.SetMaterial(m_materials[i], i);
            }
        }
    }

    void OnDisable()
    {
        if (m_canvasRenderer)
        {
            m_canvasRenderer.Clear();
        }
    }
}
