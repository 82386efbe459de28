/*
 * Scene-wide singleton holding the terrain type, an NPC flag and a shadow colour that defaults to
 * opaque white.
 */
using UnityEngine;

public class CWTerrain : BasicSingleton<CWTerrain>
{
  public enum Type
  {
    Asteroid,
    Mars,
    Jungle,
    Ice,
  }

  public Type m_type;
  public bool m_isNpc;
  public Color m_shadowColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
}
