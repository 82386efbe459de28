/*
 * Serializable trail settings, with size and color given either as simple start and end pairs or
 * as a curve and gradient.
 */
using System;
using UnityEngine;

[Serializable]
public class TrailRendererData
{
	public Material m_trailMaterial;
	public float m_lifetime = 1f;
	public bool m_usingSimpleSize;
	public float m_simpleSizeOverLifeStart;
	public float m_simpleSizeOverLifeEnd;
	public AnimationCurve m_sizeOverLife = new AnimationCurve();
	public bool m_usingSimpleColor;
	public Color m_simpleColorOverLifeStart;
	public Color m_simpleColorOverLifeEnd;
	public Gradient m_colorOverLife;
	public bool m_stretchSizeToFit;
	public bool m_stretchColorToFit;
	public float m_materialTileLength;
	public bool m_useForwardOverride;
	public Vector3 m_forwardOverride;
	public bool m_forwardOverrideRelative;
}
