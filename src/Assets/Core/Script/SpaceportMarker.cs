/*
 * Registers itself as the playfield's spaceport marker and draws a cyan wire box in the editor.
 */
using UnityEngine;

public class SpaceportMarker : MonoBehaviour 
{
	// Use this for initialization
	void Awake () 
	{
        Playfield.instance.m_spaceportMarker = this;
	}

    void OnDrawGizmos()
    {
        Gizmos.color = new Color(0, 1, 1, 1);
        Gizmos.DrawWireCube(transform.position, new Vector3(8, 2, 8));
    }
}
