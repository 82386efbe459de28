/*
 * Describes an obstacle's footprint on the playfield both as a world polygon and as a block of
 * grid cells. refresh reads the CWPolygon points in reverse order and transforms them to world
 * X/Z. It derives vertex normals, edge vectors, edge normals and an inner impact polygon, and it
 * snaps a cell-aligned centre and rectangle from m_cellWidth and m_cellHeight. The distance and
 * containment queries use these vertices, so refresh must run after the obstacle is placed.
 * getOccupiableGroupFor builds and caches, per truncated vehicle size and attack distance, a group
 * of positions laid along outlines pushed out from the obstacle; reset discards that cache.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[AddComponentMenu("CW/Obstacle")]
public class PlayfieldObstacle : MonoBehaviour
{
    public int m_cellWidth;
    public int m_cellHeight;

    public Vector2[] m_vertices;			/**< Point vertices */
    public Vector2[] m_vertexNormals;		/**< Normals of the vertices */
    /// <summary>
    /// Each edge vector (x,y) turned to (-y,x). Which side this points to follows the winding of
    /// the reversed collider points.
    /// </summary>
    public Vector2[] m_edgeNormals;			/**< Normals of the edges/polynom */
    public Vector2[] m_edgeVectors;			/**< Vector between two points */

    public Vector2[] m_impactVertices;		/**< Vertices of the impact/weapon firing/inner polynom */
    /// <summary>
    /// Passed to MathUtil.extrudePolygon in refreshCollider to produce m_impactVertices.
    /// </summary>
    public float m_impactEdgeCorrection = -1.0f;	/**< Extrusion of the impact/weapon firing/inner polynom */
                                            
    public bool m_isEditorOnlyObstacle = false;
    
    [HideInInspector]
    public Vector2[] m_cellRectBound = new Vector2[2]; 
    [HideInInspector]
    public float m_cellCircleBound;   
    
    [HideInInspector]
    public Vector2 m_center = new Vector2(0.0f, 0.0f);

    /// <summary>
    /// Cached groups keyed by getGroupId. Units with the same truncated size and attack distance
    /// share one group until reset.
    /// </summary>
    Dictionary<int, PlayfieldOccupiableGroup> m_targetFences = new Dictionary<int, PlayfieldOccupiableGroup>();
    /// <summary>
    /// The last outline produced by extrudeToPolynom, overwritten on every line allocation.
    /// </summary>
    Vector2[] vertices;

	void Awake()
	{
        m_cellRectBound = new Vector2[4];
    }

    public bool isCellsInRadius(Vector2 center, float radius)
    {
        float radiusQuad = radius * radius;
        // Tests the centre first, then a circle against a box whose dimensions are twice the cell
        // counts.
        if ((m_center - center).sqrMagnitude <= radiusQuad)
        {
            return true;
        }
        else
        {
            return MathUtil.circlevsAABBIntersection(m_center, new Vector2(m_cellWidth * 2, m_cellHeight * 2), center, radius);
        }


    }

    // Simple funcs for circle <-> poly
    public float distanceFrom(Vector2 p)
    {
        
        return MathUtil.distanceFromPolygon(m_vertices, p);
    }
    public float distanceFrom(Vector2 p, ref Vector2 closestPoint)
    {
        return MathUtil.distanceFromPolygon(m_vertices, p, ref closestPoint);
    }

    public float impactDistanceFrom(Vector2 p)
    {
        return MathUtil.distanceFromPolygon(m_impactVertices, p);
    }

    public float impactDistanceFrom(Vector2 p, ref Vector2 closestPoint)
    {
        return MathUtil.distanceFromPolygon(m_impactVertices, p, ref closestPoint);
    }





    private Vector2[] extrudeToPolynom(float distance)
    {

        // Each edge is shifted by distance along its edge normal and kept as its own segment, so
        // the result has two points per vertex and the corners become short joining edges.
        // Example: 4 vertices give an 8-point outline.
        int polyLength = m_vertices.Length * 2;
        Vector2[] poly = new Vector2[polyLength];
        for (int i = 0; i < m_vertices.Length; i++)
        {
            Vector2 v = m_edgeNormals[i] * distance;
            int offset = i * 2;
            poly[offset] = m_vertices[i] + v;
            poly[offset + 1] = m_vertices[(i + 1) % m_vertices.Length] + v;
        }
        // Overwrites the obstacle's own edge vectors with those of the new outline. After any
        // group allocation, m_edgeVectors no longer match m_vertices until the next refresh.
        m_edgeVectors = new Vector2[poly.Length];
        for (int i = 0; i < poly.Length; i++)
        {
            m_edgeVectors[i] = (poly[(i + 1) % poly.Length] - poly[i]).normalized;
        }

        return poly;
    }

    private PlayfieldOccupiableGroup allocOccupiableLine(ref PlayfieldOccupiableGroup occupiables, float size, float distance, float dispersion)
    {
        vertices = extrudeToPolynom(distance);
        for (int i = 0; i < vertices.Length; i++)
        {
            float edgeLength = (vertices[i] - vertices[(i + 1) % vertices.Length]).magnitude;
            Vector2 v = m_edgeVectors[i] * size;
            // Rounds to the nearest count. Example: an edge of length 7 with size 2 gives
            // (int)(3.5 + 0.5) = 4 positions, at 0, 2, 4 and 6 from the edge start.
            int count = (int)(edgeLength / v.magnitude + 0.5f);

            
            
            Vector2 pos = vertices[i];

            for (int j = 0; j < count; j++)
            {
                // A spot is skipped when the group already holds one within a quarter size of it,
                // or when the Playfield rejects the point. The check uses the undispersed spot,
                // while the stored position is jittered by up to dispersion on each axis.
                if (occupiables.findNearest(pos, size / 4.0f) == null && BasicSingleton<Playfield>.instance.isPointValid(pos))
                {
                    PlayfieldOccupiable p = new PlayfieldOccupiable();
                    p.position = pos + new Vector2(CWRandom.Range(-dispersion, dispersion), CWRandom.Range(-dispersion, dispersion));
                    p.size = size;
                    occupiables.add(p);
                }
                pos += v;

            }
        }
        return occupiables;
    }

    private float getUnitAttackDistance(Unit u)
    {
        float distanceToCenter = (u.vehicle.m_size / 2.0f) + 1.5f;

        // Example: a fire range of 20 and a size of 4 give 20 - (2 + 1.5) = 16.5. Units without a
        // weapon get 1.
        return (u.hasWeapon) ? (u.weapon.m_fireRangeMax) - distanceToCenter : 1.0f;
    }

    private int getGroupId(Unit u)
    {
        // Example: size 4 and distance 16.5 give 4 * 256 + 16 = 1040. A distance of 256 or more
        // spills into the size part.
        return ((int)u.vehicle.m_size) * 256 + ((int)getUnitAttackDistance(u));
    }

    private PlayfieldOccupiableGroup allocOccupiableGroup(int groupId, float size, float distance, int numAttackLines, float attackLineSpacing, float dispersion)
    {
        // Jitter is capped at half a spot's size.
        if (dispersion > size / 2) dispersion = size / 2;

        PlayfieldOccupiableGroup pfog = new PlayfieldOccupiableGroup();
        // Dictionary.Add throws on an existing key, so this is reached only after
        // getOccupiableGroupFor has checked the key.
        m_targetFences.Add(groupId, pfog);
        for (int i = 0; i < numAttackLines; i++)
        {

            // Each further line moves attackLineSpacing closer to the obstacle and is raised to 1
            // if lower. Example: 16.5 with spacing 3 and 3 lines gives 16.5, 13.5 and 10.5.
            if (distance < 1)
                distance = 1;
            allocOccupiableLine(ref pfog, size, distance, dispersion);
            distance -= attackLineSpacing;
        }

        return pfog;
    }

    public PlayfieldOccupiableGroup getOccupiableGroupFor(Unit unit)
    {
        int groupId = getGroupId(unit);
        if (m_targetFences.ContainsKey(groupId))
        {
            return m_targetFences[groupId];
        }
        else
        {
            float attackDistance = getUnitAttackDistance(unit);

            return allocOccupiableGroup(groupId, unit.vehicle.m_size, attackDistance, unit.vehicle.m_attackLinesNum, unit.vehicle.m_attackLineSpacing, unit.vehicle.m_attackLineDispersion);
        }
    }

    Vector2[] colliderPoints
    {
        get
        {
            // Each access calls GetComponent again and builds a new reversed array, or returns
            // null when there is no CWPolygon.
            CWPolygon polygon = GetComponent<CWPolygon>();
            if (polygon == null)
            {
                return null;
            }

            Vector2[] s = new Vector2[polygon.m_Points.Count];
            for (int i = 0; i < polygon.m_Points.Count; i++)
                s[i] = polygon.m_Points[polygon.m_Points.Count - i - 1];

            return s;
        }
    }

    public bool contains(Vector2 pos)
    {
        return (MathUtil.isPointInPoly(m_vertices, pos));
    }

    void OnEnable()
    {
    }

    void OnDisable()
    {
    }

    public void refresh()
    {
        refreshCollider();
        refreshCellBound();
    }

    private Vector2 getAlignedCenter()
    {
        Vector2 tempPos = new Vector2(transform.position.x, transform.position.z);

        int gridSize = BasicSingleton<Playfield>.instance.gridSize;
        // Converts world X/Z to cell indices for cells 2 units wide centred on the grid, with
        // truncation toward zero. The extra step for odd sizes on the negative side keeps results
        // symmetric. Example: x 5 and width 3 give cell 51 and centre 5, while x -5 gives cell 46
        // and centre -5.
        int cellX = (int)(tempPos.x / 2.0f) + (gridSize / 2);
        int cellZ = (int)(tempPos.y / 2.0f) + (gridSize / 2);

        cellX -= m_cellWidth / 2;
        cellZ -= m_cellHeight / 2;
        if ((tempPos.y < 0) && (m_cellHeight % 2 == 1))
        {
            cellZ--;
        }
        if ((tempPos.x < 0) && (m_cellWidth % 2 == 1))
        {
            cellX--;
        }

        float toLX = (((float)cellX) - (gridSize / 2)) * 2.0f;
        float toLZ = (((float)cellZ) - (gridSize / 2)) * 2.0f;

        return new Vector2(toLX + m_cellWidth, toLZ + m_cellHeight);
    }

    private void refreshCellBound()
    {
        m_center = getAlignedCenter();

        // Corners start at minimum X and Z and go around. The half-extents equal the cell counts
        // because each cell is 2 units.
        m_cellRectBound[0].Set(m_center.x - m_cellWidth, m_center.y - m_cellHeight);
        m_cellRectBound[1].Set(m_center.x + m_cellWidth, m_center.y - m_cellHeight);
        m_cellRectBound[2].Set(m_center.x + m_cellWidth, m_center.y + m_cellHeight);
        m_cellRectBound[3].Set(m_center.x - m_cellWidth, m_center.y + m_cellHeight);

        // The distance from m_center to a corner of that rectangle.
        m_cellCircleBound = Mathf.Sqrt(m_cellWidth * m_cellWidth + m_cellHeight * m_cellHeight);
    }

    private Vector2[] transformPointsXZ(Vector2[] points, Transform t)
    {
        // Changes the given array in place. colliderPoints returns a new array, so the CWPolygon
        // points stay unchanged.
        for (int i = 0; i < points.Length; i++)
        {
            Vector3 transformed = t.TransformPoint(new Vector3(points[i].x, 0, points[i].y));
            points[i].x = transformed.x;
            points[i].y = transformed.z;
        }
        return points;
    }

    private void refreshCollider()
    {
        // Without a CWPolygon, the previous vertex data is kept as it is.
        if (colliderPoints == null)
        {
            return;
        }

        m_vertices = transformPointsXZ(colliderPoints, transform);



        m_vertexNormals = new Vector2[m_vertices.Length];
        for (int i = 0; i < m_vertices.Length; i++)
        {
            // a points to the next vertex and b to the previous one; the normal is their negated
            // bisector. At a collinear vertex a + b is zero, and normalizing gives a zero normal.
            Vector2 a = (m_vertices[(i + 1) % m_vertices.Length] - m_vertices[(i)]).normalized;
            Vector2 b = (m_vertices[((i == 0) ? m_vertices.Length - 1 : (i - 1))] - m_vertices[i]).normalized;
            m_vertexNormals[i] = -((a + b).normalized);
        }

        m_edgeVectors = new Vector2[m_vertices.Length];
        for (int i = 0; i < m_edgeVectors.Length; i++)
        {
            m_edgeVectors[i] = (m_vertices[(i + 1) % m_vertices.Length] - m_vertices[i]).normalized;
        }

        m_edgeNormals = new Vector2[m_vertices.Length];
        for (int i = 0; i < m_vertices.Length; i++)
        {
            m_edgeNormals[i].Set(-m_edgeVectors[i].y, m_edgeVectors[i].x);
        }

        // Recomputed from the new vertices on every refresh.
        m_impactVertices = MathUtil.extrudePolygon(m_vertices, m_impactEdgeCorrection);
    }

    private int clampListPos(int idx)
    {
        // Maps below-zero indices to the last index, the vertex count to 0 and anything above the
        // count to 1; other values pass unchanged.
        if (idx < 0)
        {
            idx = m_vertices.Length - 1;
        }
        if (idx > m_vertices.Length)
        {
            idx = 1;
        }
        else if (idx > m_vertices.Length - 1)
        {
            idx = 0;
        }
        return idx;
    }

    private Vector2 getCurve2D(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
    {
        // Catmull-Rom form: the curve returns p1 at t 0 and p2 at t 1.
        Vector2 a = 0.5f * (2.0f * p1);
        Vector2 b = 0.5f * (p2 - p0);
        Vector2 c = 0.5f * (2.0f * p0 - 5.0f * p1 + 4 * p2 - p3);
        Vector2 d = 0.5f * (-p0 + 3.0f * p1 - 3.0f * p2 + p3);

        //pos = 0.5 * ((2 * P1) + (P2 - P0) * t + (2 * P0 - 5 * P1 + 4 * P2 - P3) * t2 + (-P0 + 3 * P1 - 3 * P2 + P3) * t3);
        return a + b * t + c * t * t + d * t * t * t;
    }

    void OnDrawGizmos()
    {
        if (m_impactVertices != null)
        {
            Color col = new Color(1.0f, 1.0f, 0.0f, 1.0f);
            for (int i = 0; i < m_impactVertices.Length; i++)
            {
                int next = (i + 1) % m_impactVertices.Length;
                // The impact vertices already hold world X/Z, so they are drawn directly at height
                // 0.1.
                Debug.DrawLine(new Vector3(m_impactVertices[i].x, 0.1f, m_impactVertices[i].y), new Vector3(m_impactVertices[next].x, 0.1f, m_impactVertices[next].y), col);
            }
        }
    }

	public void reset()
	{
		// The next getOccupiableGroupFor call rebuilds groups from the current vertices.
		m_targetFences.Clear();
	}
}
