/*
 * Shapes a RingMesh on this object into an arc centered on the XZ plane. initialize must run
 * first, since setRadius rebuilds the mesh it caches.
 */
using System;
using UnityEngine;

public class WaveFX : MonoBehaviourExt
{
	public Material m_material;

	private RingMesh m_mesh;

	public void initialize(float width, float arcAngle, int resolution)
	{
		this.m_mesh = base.GetComponent<RingMesh>();
		if (this.m_mesh == null)
		{
			this.m_mesh = base.gameObject.AddComponent<RingMesh>();
		}
		this.m_mesh.setMaterial(this.m_material);
		this.m_mesh.m_ringWidth = width;
		this.m_mesh.m_axis = RingMesh.Axis.XZ;
		// An arc of 90 spans -45 to 45.
		this.m_mesh.m_startAngle = -arcAngle / 2f;
		this.m_mesh.m_endAngle = arcAngle / 2f;
	}

	public void setRadius(float radius)
	{
		this.m_mesh.m_radius = radius;
		this.m_mesh.recalculateMesh();
	}

	public void kill()
	{
		UnityEngine.Object.Destroy(base.gameObject);
	}
}
