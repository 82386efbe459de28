using UnityEngine;

// Draws the blob shadows of the playfield in one colour. Holds the state; no geometry is built here.
public class BasicShadowManager : Singleton<BasicShadowManager>
{
  public Color m_globalColor = Color.white;

  public void cleanUp()
  {
  }

  public void setGlobalColor(Color color)
  {
    m_globalColor = color;
  }

  public void recalculateStaticGeometry(BasicShadow removedShadow)
  {
  }
}
