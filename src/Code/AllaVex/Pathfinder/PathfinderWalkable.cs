/*
 * Registers its object with Pathfinder.instance as walkable each time the component is enabled.
 */
using UnityEngine;

[AddComponentMenu("Pathfinder/Walkable")]
public class PathfinderWalkable : MonoBehaviour
{
    public float m_extraExtrusion;

    void OnEnable()
    {
        Pathfinder.instance.setWalkable(this);
    }

    void OnDisable()
    {
    }
}
