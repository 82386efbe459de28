using UnityEngine;

// A flat ring (or ring arc) mesh: range circles and waves. Holds its shape; no mesh is drawn here.
public class RingMesh : MonoBehaviour
{
  public enum Axis
  {
    XZ
  }

  public Axis m_axis = Axis.XZ;
  public float m_axisOffset;
  public float m_radius = 1.0f;
  public float m_ringWidth = 0.1f;
  public int m_nSegments = 32;
  public float m_startAngle = 0.0f;
  public float m_endAngle = 360.0f;
  public Material m_material;

  public void setMaterial(Material material)
  {
    m_material = material;
  }

  public void recalculateMesh()
  {
  }
}
