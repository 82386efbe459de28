using UnityEngine;

// A flat filled circle mesh (e.g. the healing area). Holds its shape; no mesh is drawn here.
public class CircleMesh : MonoBehaviour
{
  public float m_radius = 1.0f;
  public bool visible = false;

  public void recalculateMesh()
  {
  }
}
