/*
 * Fades a unit out after it is destroyed. Awake subscribes Death to the UnitController's
 * m_onEndDestroy event, and Death starts the UpdateDeath coroutine. The coroutine waits WaitForIt
 * seconds of game time, switches opaque shaders to a transparent one, gathers materials and shadow
 * materials, then lowers Transparency by deltaTime/FadingTime each frame and writes it into those
 * materials. When Transparency reaches zero the object is deactivated.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class SoldierDeath : MonoBehaviour
{

    bool StartsToFade = false;
    public Color TestColor;
    public Material[] fadematerials;
    public Renderer[] renderers;
    public BasicShadow[] fadeshadow; 
    public Material[] fadeshadowmaterial;
    public Color[] fadeshadowmaterialcolor;
    public bool isTank;
    public float WaitForIt=2; 
    public float FadingTime = 4;
    private float Transparency=1;
    // Use this for initialization
    void Awake()
    {
        GetComponent<UnitController>().m_onEndDestroy += Death;
    }
    void Start()
    {

    }

    /// <summary>
    /// Runs one step per frame; with FadingTime 4 the fade from 1 to 0 takes four seconds of game
    /// time after the initial wait.
    /// </summary>
    IEnumerator UpdateDeath()
    {
        while (Transparency>0)
        {
            if (StartsToFade == false)
            {
              
                if (WaitForIt > 0)
                    WaitForIt -= GameController.deltaTime;
                else
                {
                    // ChangeShader must run before GetMaterials and GetSingleMaterialsPerObject
                    // because it fills the renderers array they read.
                    ChangeShader();
                    GetMaterials();
                    if (isTank == true)
                        GetSingleMaterialsPerObject();
                    GetShadows();
                    StartsToFade = true;
                }
            }
            if (StartsToFade == true)
            {
                if (Transparency > 0)
                {
                    Transparency -= GameController.deltaTime / FadingTime;

                    int fadercount = 0;
                    while (fadercount<fadematerials.Length)
                    {
                        // Colour stays a fixed grey; only alpha follows Transparency.
                        fadematerials[fadercount].SetColor("_Color", new Color(.8f, .8f, .8f, Transparency));
                        fadercount++;
                    }

                    for (int i = 0; i < fadeshadowmaterial.Length; i++)
                    {
                        if(fadeshadowmaterial[i] != null)
                            fadeshadowmaterial[i].SetColor("_TintColor", new Color(1-Transparency, 1 - Transparency, 1 - Transparency, 0));
                    }
                }
            }
            yield return null;
        }
        // The loop ends only once Transparency is at or below zero, so this clamps it and hides
        // the object.
        if (Transparency <= .01f)
        {
            Transparency = 0;
            gameObject.SetActive(false);
            StartsToFade = false;
        }


    }

    /// <summary>
    /// Only materials using one of the two named shaders are switched, and only if the transparent
    /// shader can be found.
    /// </summary>
    void ChangeShader()
    {
          renderers = gameObject.GetComponentsInChildren<Renderer>();
        foreach (Renderer rendererItem in renderers)
        {
            for (int j = 0; j < rendererItem.materials.Length; j++)
            {
                Material material = rendererItem.materials[j];
                Shader newShader = Shader.Find("BELROREN/DiffuseLitTransp");

                if (newShader != null)
                {
                    if (material.shader.name == "BELROREN/DiffuseSpecMap" || material.shader.name == "BELROREN/DiffuseLit")
                    {
                        material.shader = newShader;
                    }
                }
            }
        }

    }
    /// <summary>
    /// Each shadow material is copied with new Material and assigned back, so tinting changes only
    /// this unit's shadows.
    /// </summary>
    void GetShadows()
    {
        fadeshadow = gameObject.GetComponentsInChildren<BasicShadow>();
        fadeshadowmaterial = new Material[fadeshadow.Length];
        for (int i = 0; i < fadeshadow.Length; i++)
        {
             fadeshadowmaterial[i] = new Material( fadeshadow[i].m_shadowMaterial);
            fadeshadowmaterialcolor[i] = fadeshadowmaterial[i].GetColor("_TintColor");
            fadeshadow[i].m_shadowMaterial = fadeshadowmaterial[i];
        }
    }
    /// <summary>
    /// Fills fadematerials in place by material slot index; the array keeps whatever length it
    /// already has.
    /// </summary>
    void GetMaterials()
    {
        foreach (Renderer rendererItem in renderers)
        {
            for (int j = 0; j < rendererItem.materials.Length; j++)
            {
                Material material = rendererItem.materials[j];
                fadematerials[j] = material;
            }
        }
    }

    /// <summary>
    /// For tanks, takes one material per renderer, indexed by renderer.
    /// </summary>
    void GetSingleMaterialsPerObject()
    {
        for (int i = 0; i < renderers.Length; i++)
        {
            fadematerials[i] = renderers[i].material;
        }
    }

    void Death()
    {
        // The coroutine is started only when the object is active.
        if (gameObject.active)
            StartCoroutine("UpdateDeath");
    }
}
