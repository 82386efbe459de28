/*
 * Plays a dissolve-in effect on a newly deployed unit. On Start, renderers using "CW/DiffuseLit"
 * are grouped by main texture name, and each group gets its own copy of m_unitDeployMat carrying
 * that texture. Each frame, the dissolve threshold counts down from 1 on every renderer using
 * "CW/UnitDeploy". At zero, the unit's original materials are restored and the component removes
 * itself.
 */
using System.Collections.Generic;
using UnityEngine;

public class AlterianUnitDeployFX : MonoBehaviour
{
    private Unit m_unit;
    public Material m_unitDeployMat;
    public float m_animSpeed = 0.3f;

    /// <summary>
    /// Starts at 1 to match the _DissTreshold set on the new materials; with m_animSpeed 0.3,
    /// reaching zero takes about 3.3 seconds.
    /// </summary>
    private float m_animTimer = 1;

    private void Start()
    {
        m_unit = GetComponent<Unit>();
        setUnitMaterial();
    }
    void Update ()
    {
        animateUnitMaterial();
    }

    private void animateUnitMaterial()
    {
        Renderer[] renderers = m_unit.GetComponentsInChildren<Renderer>();        
        m_animTimer -= m_animSpeed * Time.deltaTime;
        foreach (Renderer rend in renderers)
        {
            // The second test lets the restore run on the step that first takes the timer to zero
            // or below.
            if (rend.material.shader.name == "CW/UnitDeploy"
                    && m_animTimer > -m_animSpeed * Time.deltaTime)
            {
                if (m_animTimer <= 0)
                {
                    m_unit.restoreOriginalMaterials();
                    // Returning right after Destroy skips the remaining renderers, since the
                    // originals are already back.
                    Destroy(this); 
                    return;
                }
                rend.material.SetFloat("_DissTreshold", m_animTimer);
            }
        }
    }

    private void setUnitMaterial()
    {
        Renderer[] renderers = m_unit.GetComponentsInChildren<Renderer>();

        Dictionary<string, List<Renderer>> texToRenderers = new Dictionary<string, List<Renderer>>();
        foreach (Renderer rend in renderers)
        {
            string shaderName = rend.material.shader.name;
            if (shaderName == "CW/DiffuseLit")
            {
                Material curMat = rend.material;
                var tex = curMat.GetTexture("_MainTex");
                // Renderers without a main texture share one group under this placeholder key.
                string matTextureName = (tex != null ?  tex.name : "@_@");
                List<Renderer> matchingRenderers = null;
                if (texToRenderers.TryGetValue(matTextureName, out matchingRenderers))
                {
                    matchingRenderers.Add(rend);
                }
                else
                {
                    List<Renderer> sharedTexTex = new List<Renderer>();
                    sharedTexTex.Add(rend);
                    texToRenderers.Add(matTextureName, sharedTexTex);
                }
            }
        }
        
        foreach (var matGroup in texToRenderers)
        {
            // Create the Material for the material texture group.
            Material newMat = new Material(m_unitDeployMat);
            List<Renderer> matchingRenderers = matGroup.Value;
            // All renderers in the group share a texture name, so the first one supplies the
            // texture.
            newMat.SetTexture("_MainTex", matchingRenderers[0].material.GetTexture("_MainTex"));
            newMat.SetFloat("_DissTreshold", 1);
            foreach (var rend in matchingRenderers)
            {
                rend.material = newMat;
            }
        }
    }
}
