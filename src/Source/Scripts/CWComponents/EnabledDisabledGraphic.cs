using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public class EnabledDisabledGraphic
{
	public Graphic m_targetGraphic;
	public Sprite m_enabledSprite;
	public Sprite m_disabledSprite;

	public Color m_enabledColor = Color.white;
	public Color m_disabledColor = Color.white;

	public float m_disabledSaturation;
	public MaterialSaturator m_materialSaturator;

	// do not save the material from one caller to another!
	private Material m_targetMaterial;

	private int m_saturationId;
    private bool m_enabled = true;

	public void attachToImageMaskableSaturator ()
	{
		if (m_targetGraphic is ImageMaskableSaturator)
		{
			(m_targetGraphic as ImageMaskableSaturator).onMaterialChanged += onImageMaskableSaturatorMaterialChanged;
		}
	}


	public void detachFromImageMaskableSaturator ()
	{
		if (m_targetGraphic is ImageMaskableSaturator)
		{
			(m_targetGraphic as ImageMaskableSaturator).onMaterialChanged -= onImageMaskableSaturatorMaterialChanged;
		}
	}

	public void onImageMaskableSaturatorMaterialChanged(Material newMaterial)
	{
        m_targetMaterial = newMaterial;
		changeGraphic (m_enabled);
	}

	public void changeGraphic (bool newEnabled)
	{
        m_enabled = newEnabled;
		if (m_targetGraphic == null)
			return;

		if (m_targetGraphic is Image)
		{
			if (m_enabledSprite != null && m_disabledSprite != null)
			{
				(m_targetGraphic as Image).sprite = newEnabled ? m_enabledSprite : m_disabledSprite;
			}
		}

        m_targetGraphic.color = newEnabled ? m_enabledColor : m_disabledColor;

		//target graphic doesn't change material automatically via above if statement but cached material does change, thus it should be instantiated too.
		if (m_targetGraphic.material != null)
		{
			if (m_saturationId == 0)
			{
				m_saturationId = Shader.PropertyToID("_Saturation");
                //if m_targetMaterial is not null, thus we called due to changes in ImageMaskableSaturator
                if (m_targetMaterial == null)
                {
                    //it's safe to always instantiate because material will change due to enable/disable switch
                    if (!m_targetGraphic.material.name.EndsWith ("(Clone)"))
                    {
                        m_targetGraphic.material = GameObject.Instantiate (m_targetGraphic.material);
                    }
                    m_targetMaterial = m_targetGraphic.material;
                }
                
			}
		}

		if (m_targetMaterial)
		{
			m_targetMaterial.SetFloat(m_saturationId, newEnabled ? 1.0f : m_disabledSaturation);
		}

		if (m_materialSaturator)
		{
			m_materialSaturator._saturation = newEnabled ? 1.0f : m_disabledSaturation;
		}
	}
}
