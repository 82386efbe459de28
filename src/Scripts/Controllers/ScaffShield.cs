/*
 * Adds a distortion flicker to a scaffold shield by animating a shader value on a per-instance
 * material copy.
 */
using UnityEngine;

public class ScaffShield : Scaff
{
	public Material m_material;
	private Material m_materialInst;	
	private bool m_isInPlay = false;
	private float m_distortPower = 0.0f;
	
	public override void Awake()
	{
		base.Awake();
		// The copy goes to every child whose name starts with "grid", so changing it affects only
		// this shield.
		m_materialInst = Object.Instantiate(m_material) as Material;
		int n = transform.GetChildCount(); 
		for(int i = 0; i < n; ++i)
		{
			Transform child = transform.GetChild(i);
			if(child.name.StartsWith("grid"))
				child.GetComponent<Renderer>().sharedMaterial = m_materialInst;
		}
	}
	
	public void playFlick()
	{
		m_isInPlay = true;
		m_distortPower = 1.0f;
	}
	
	void Update()
	{
		if(m_isInPlay)
		{
			// The value starts at 1.0 and falls 1.7 per second, reaching the 0.144 floor after
			// about 0.5 seconds.
			m_distortPower -= Time.deltaTime * 1.7f;
			if(m_distortPower < 0.144f)
			{
				m_distortPower = 0.144f;
				m_isInPlay = false;
			}
			m_materialInst.SetFloat("_DistortPower", m_distortPower);
		}
	}
}
