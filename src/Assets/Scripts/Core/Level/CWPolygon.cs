using System.Collections.Generic;
using UnityEngine;

// A polygon on the ground plane (x, z of the object's local space): dropzones, walkable area, obstacle outlines.
public class CWPolygon : MonoBehaviour
{
    public List<Vector2> m_Points = new List<Vector2>();
}
