using UnityEngine;

// A blob shadow under a building or unit; static ones are baked into the shadow manager's geometry.
public class BasicShadow : MonoBehaviour
{
  public Material m_shadowMaterial;
  public bool m_isStatic = false;
}
