/*
 * Registers this marker with the Playfield under the fixed landing pad index 7 on Awake, and draws
 * a yellow wire box at its position in the editor.
 */
using UnityEngine;

public class HeroMarker : LandingPadMarker
{
    public const int staticIndex = 7;
    
    void Awake()
    {
        m_index = staticIndex;
        Playfield.instance.SetLandingPadMarker(m_index, this);
    }

    void OnDrawGizmos()
    {
        Gizmos.color = new Color(1f, 1f, 0f, 1f);
        Gizmos.DrawWireCube(transform.position, new Vector3(3, 5, 3));
    }
}
