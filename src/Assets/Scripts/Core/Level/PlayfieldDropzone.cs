/*
 * Drop zones are polygon areas of the playfield where units can be placed. In Awake each zone
 * registers with the Playfield, which returns its id, and splits its deploy edges into evenly
 * spaced slots. getClosestDropPointSlot hands out the nearest free slot and reserves it for a
 * fixed time, which Update counts down. contains and forcePointInto test or clamp positions
 * against the polygon, which can first be shrunk by an extrusion. initialize disables the zone and
 * builds a flat tiled mesh from the Playfield grid cells that carry the zone's id, choosing a tile
 * and a rotation for each cell from which of its eight neighbours share that id.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// A point on a deploy edge, stored as world X/Z, with a countdown of how long it stays reserved.
/// </summary>
public class DropZoneSlot
{
    public Vector2 position;
    /// <summary>
    /// Seconds of reservation left. A slot counts as free once this is zero or below, and Update
    /// keeps lowering it below zero while the slot is unused.
    /// </summary>
    public float occupied;
    public bool unit_retreated;
	 public bool m_retreatOccupied;
    [HideInInspector]
    public DropZoneSlot() { position = new Vector2(0, 0); occupied = 0f; }
}

/// @brief Noncollidable polynom with fill (transparent), which can be placed
/// into the Playfield.
[RequireComponent(typeof (CWPolygon))]
[AddComponentMenu("CW/Playfield Dropzone")]

public class PlayfieldDropzone : MonoBehaviour
{
    private CWPolygon m_DropZonePolygon;
    private Mesh m_dropzoneMesh;
    /// <summary>
    /// Needs an even number of points, because entries are read as consecutive start/end pairs.
    /// Each pair is one deploy edge in the zone's local X/Z plane.
    /// </summary>
    public List<Vector2> m_DeployEdges = new List<Vector2>();
    private List<DropZoneSlot> slotList = new List<DropZoneSlot>();
    /// <summary>
    /// Spacing of slots along an edge. createSlots treats values below 1 as 1, but the gizmo
    /// drawing does not.
    /// </summary>
    public float dropSlotSize = 10f;
    public float m_slotOccupiedDuration = 3f;
    /// <summary>
    /// Assigned by Playfield.addDropzone in Awake and compared against Playfield grid values when
    /// the mesh is built.
    /// </summary>
    public int m_id = -1;
    private bool m_isEnabled = true;

    /// @brief Returns the vertices of the dropzone in a list.
    public List<Vector2> points
    {
        get { return m_DropZonePolygon.m_Points; }
    }

    /// @brief Is the dropzone enabled or not
    /// 
    /// If disabled, dropships can't land here.
    /// Typically disabled on the enemy side.
    /// 
    /// Dropping outside of an enabled dropzone is triggered the DropUnits() of Playfield.cs.
    public bool isEnabled
    {
        set 
        {
            m_isEnabled = value;
            // Also activates or deactivates the GameObject, so while the zone is disabled its
            // Update countdown and rendering stop.
            gameObject.SetActive(value);
        }
        get { return m_isEnabled; }
    }

    /// @brief Generates the Mesh of the transparent fill.
    public void initialize()
    {
        // initialize leaves the zone disabled, so isEnabled must be set later to show it. The mesh
        // depends on m_id, which Awake assigns.
        isEnabled = false;
        m_dropzoneMesh = new Mesh();
        generateTiledGridMesh(out m_dropzoneMesh);
        m_dropzoneMesh.name = "Dropzone Mesh";

        // Components are added only when missing, so calling initialize again reuses the existing
        // filter and renderer.
        if (!gameObject.GetComponent("MeshFilter")) gameObject.AddComponent<MeshFilter>();
        if (!gameObject.GetComponent("MeshRenderer")) gameObject.AddComponent<MeshRenderer>();

        GetComponent<MeshFilter>().sharedMesh = m_dropzoneMesh;
        GetComponent<MeshRenderer>().sharedMaterial = BasicSingleton<Playfield>.instance.dropzoneMaterial;
        GetComponent<MeshRenderer>().enabled = true;
    }

    public Vector2 getSlotPosition(int index)
    {
        // The index is not checked and must fall within the slots built by createSlots.
        return slotList[index].position;
    }

    public DropZoneSlot getClosestDropPointSlot(Vector2 pos)
    {
        int res = getClosestSlotIndex(pos);
        if (res >= 0)
        {
            // The chosen slot is reserved even when every slot was already taken; in that case the
            // nearest slot is handed out again. Null is returned only when the zone has no slots.
            slotList[res].occupied = m_slotOccupiedDuration;
            return slotList[res];
        }
        return null;
    }

    /// @brief Checks whether a point lies inside the dropzone.
    ///
    /// @param pos Is the world position
    /// @param extrusion Inside extrusion, the shrink of the boundary.
    /// @return Boolean value whether the position is inside the shrink zone
    public bool contains(Vector2 pos, float extrusion = 0.0f)
    {
        if (m_DropZonePolygon == null || m_DropZonePolygon.m_Points == null)
        {
            return false;
        }
        // Zero skips the extrusion step and tests the raw polygon.
        if (extrusion == 0.0f)
        {
            return MathUtil.isPointInPoly(m_DropZonePolygon.m_Points, pos);
        }
        else
        {
            Vector2[] extrudedPoly = MathUtil.extrudePolygon(m_DropZonePolygon.m_Points, extrusion);
            return MathUtil.isPointInPoly(extrudedPoly, pos);
        }
    }

    /// @brief In order to prevent failure at placement of unit.
    ///
    /// @param pos X and Y value from the input. (Vector2)
    /// @param extrusion Shrink value of Vertices of the Dropzone, negative value. (float)
    /// @return the recalculated point
    public Vector2 forcePointInto(Vector2 pos, float extrusion)
    {
        // Unlike contains, this does not guard against a missing polygon, so the CWPolygon found
        // in Awake must exist.
        Vector2[] extrudedPoly = MathUtil.extrudePolygon(m_DropZonePolygon.m_Points, extrusion);
        if (MathUtil.isPointInPoly(extrudedPoly, pos))
        {
            return pos;
        }
        else
        {
            // A point outside the extruded polygon is replaced by the nearest point that MathUtil
            // finds on that polygon.
            return MathUtil.nearestPointOnPolygon(extrudedPoly, pos);
        }
    }

    private void createSlots()
    {
        slotList.Clear();

        // The floor of 1 keeps the step length and the slot count finite.
        float size = Mathf.Max(dropSlotSize, 1f);
        for (int j = 0; j < m_DeployEdges.Count; j += 2)
        {
            Vector2 start = m_DeployEdges[j];
            Vector2 end = m_DeployEdges[j + 1];

            Vector2 unitLength = end - start;
            float globalLength = unitLength.magnitude;
            // Scales the edge direction to one slot length. Example: an edge from (0,0) to (25,0)
            // with size 10 gives a step of (10,0) and (int)2.5 = 2 slots, centred at x 5 and 15,
            // and the last 5 units get no slot. A zero-length edge gives 0 slots.
            unitLength = unitLength * size / globalLength;

            int cellnum = (int)(globalLength / size);
            for (int i = 0; i < cellnum; ++i)
            {
                DropZoneSlot slot = new DropZoneSlot();
                slot.occupied = 0f;

                Vector2 local_v2 = (start + (i + 0.5f) * unitLength);
                // The local X/Z is placed in the X and Z of a 3D point so the transform's
                // position, rotation and scale apply. The world Z is then stored as the slot's Y.
                Vector3 v3wpos = transform.TransformPoint(new Vector3(local_v2.x, 0, local_v2.y));

                slot.position.x = v3wpos.x;
                slot.position.y = v3wpos.z;

                slotList.Add(slot);
            }
        }
    }

    public void clearSlots()
    {
        foreach (DropZoneSlot slot in slotList)
        {
            // Frees every slot at once without waiting for the countdowns.
            slot.occupied = 0f;
        }
    }

    private int getClosestSlotIndex(Vector2 pos)
    {
        // Returns -1 only when there are no slots; otherwise some index is always found.
        if (slotList.Count == 0) return -1;

        float closest = float.MaxValue;
        int closestIdx = -1;

        // find the slots wich not used
        for (int i = 0; i < slotList.Count; i++)
        {
            // The first pass considers only free slots. Squared distances keep the same ordering
            // as real distances without a square root.
            if (slotList[i].occupied > 0) continue;

            float dis_sqr = (slotList[i].position - pos).sqrMagnitude;

            if (dis_sqr < closest)
            {
                closest = dis_sqr;
                closestIdx = i;
            }
        }

        // if not found, find the closest one
        if (closestIdx == -1)
        {
            closest = float.MaxValue;

            for (int i = 0; i < slotList.Count; i++)
            {
                float dis_sqr = (slotList[i].position - pos).sqrMagnitude;

                if (dis_sqr < closest)
                {
                    closest = dis_sqr;
                    closestIdx = i;
                }
            }
        }

        return closestIdx;
    }

    /// @brief Awakening the monobehaviour, create some Dropzone Slots.
    void Awake()
    {
        m_DropZonePolygon = GetComponent<CWPolygon>();

        // Registration in Awake requires the Playfield singleton to exist before any drop zone
        // wakes. The returned id links the zone to its grid cells.
        m_id = BasicSingleton<Playfield>.instance.addDropzone(this);
        // Slot positions use the transform as it is in Awake; moving the zone later does not move
        // them.
        createSlots();
    }

    public void show()
    {
    }

    public void hide()
    {
    }

    void Update()
    {
        // Counts down with GameController.deltaTime rather than Unity's frame time.
        float dt = GameController.deltaTime;

        foreach (DropZoneSlot slot in slotList)
        {
            slot.occupied -= dt;
        }
    }

    void OnDrawGizmos()
    {
        Color col = new Color(1.0f, 1.0f, 0.0f, 1.0f);

        // draw deploy edges
        for (int i = 0; i < m_DeployEdges.Count; i += 2)
        {
            // With an odd point count, the last point pairs with the first instead of reading past
            // the end.
            int next = (i + 1) % m_DeployEdges.Count;
            Vector3 start = transform.TransformPoint(new Vector3(m_DeployEdges[i].x, 0, m_DeployEdges[i].y));
            Vector3 end = transform.TransformPoint(new Vector3(m_DeployEdges[next].x, 0, m_DeployEdges[next].y));
            Debug.DrawLine(start, end, col);

            Vector3 unitLength = end - start;
            float globalLength = unitLength.magnitude;
            // The tick loop below draws cellnum + 1 marks, one at each slot boundary including
            // both edge ends.
            unitLength = unitLength * dropSlotSize / globalLength;

            Vector3 d = unitLength;
            d.x = -unitLength.z;
            d.z = unitLength.x;
            d.Normalize();
            // The step turned a quarter turn in the X/Z plane and cut to a quarter of the slot
            // size, used as the tick length.
            d = d * dropSlotSize / 4;

            int cellnum = (int)(globalLength / dropSlotSize);
            for (int j = 0; j < cellnum + 1; j++)
            {

                Vector3 v = start + j * unitLength;

                Vector3 v1 = v + d;
                Vector3 v2 = v;

                Debug.DrawLine(v1, v2, col);
            }


        }

        // Draw the actual collider.
        if (m_DropZonePolygon != null)
        {
            for (int i = 0; i < m_DropZonePolygon.m_Points.Count; i++)
            {
                int next = (i + 1) % m_DropZonePolygon.m_Points.Count;
                // The collider outline is drawn at local height 1 in cyan to set it apart from the
                // deploy edges.
                Vector3 start = transform.TransformPoint(new Vector3(m_DropZonePolygon.m_Points[i].x, 1, m_DropZonePolygon.m_Points[i].y));
                Vector3 end = transform.TransformPoint(new Vector3(m_DropZonePolygon.m_Points[next].x, 1, m_DropZonePolygon.m_Points[next].y));
                Debug.DrawLine(start, end, Color.cyan);
            }
        }
    }


    /// @internal CustomMarching MeshGen for Dropzone, in order to not blink!
    private void generateTiledGridMesh(out Mesh mesh)
    {
        // Builds one quad per grid cell whose value equals m_id, reading the grid as rows of
        // gridSize cells.
        mesh = new Mesh();
        float cellSize = BasicSingleton<Playfield>.instance.cellSize;
        int gridSize = BasicSingleton<Playfield>.instance.gridSize;
        Vector2 gridOrigo = BasicSingleton<Playfield>.instance.gridOrigo;
        int[] grid = BasicSingleton<Playfield>.instance.grid;

        // Sized to the whole grid because every cell could match. pos ends as the count of
        // matching cells.
        int[] gloccells = new int[grid.Length];

        int pos = 0;
        for (int i = 0; i < grid.Length; ++i)
        {
            if (grid[i] == m_id)
            {
                gloccells[pos++] = i;
            }
        }

        //CellType
        Vector2[,] ct4 = new Vector2[3, 3];

        // Fills corner UVs of half-size atlas tiles with small insets: u takes 0.01, 0.5 and 0.99
        // and v takes 0.001, 0.491 and 0.981. Only indices 0 and 1 are used below.
        float cu = (0.01f);
        for (int iu = 0; iu < 3; iu++)
        {
            float cv = 0.001f;
            for (int iv = 0; iv < 3; iv++)
            {
                ct4[iu, iv].Set(cu, cv);
                cv += 0.49f;
            }
            cu += 0.49f;
        }

        Vector3[] vert = new Vector3[(pos) * 4];
        Vector2[] uv = new Vector2[(pos) * 4];
        int[] idx = new int[(pos) * 6];

        Vector2 temp_v = ct4[0, 0];
        Vector2 ctsSize = new Vector2(0.5f, 0.5f);
        float zHeight = 0.1f;

        for (int i = 0; i < pos; ++i)
        {
            int offset = gloccells[i];
            // Column and row are counted from the grid's middle, scaled by cellSize and shifted by
            // gridOrigo. Example: gridSize 100, cellSize 2 and offset 5050 give column 50 and row
            // 50, so the cell starts at (0,0) plus gridOrigo.
            float localPosX = ((offset % gridSize) - gridSize / 2) * cellSize + gridOrigo.x;
            float localPosZ = ((offset / gridSize) - gridSize / 2) * cellSize + gridOrigo.y;

            // Bitmask of neighbours with the same id: 1, 2 and 4 for the row at lower Z (left,
            // middle, right), 8 and 16 for left and right, and 32, 64 and 128 for the row at
            // higher Z. Neighbours are read without bounds checks, so every zone cell needs all
            // eight neighbours inside the grid.
            int type = ((grid[offset - gridSize - 1] == m_id) ? 1 : 0) + ((grid[offset - gridSize] == m_id) ? 2 : 0) + ((grid[offset - gridSize + 1] == m_id) ? 4 : 0) + ((grid[offset - 1] == m_id) ? 8 : 0) + ((grid[offset + 1] == m_id) ? 16 : 0) + ((grid[offset + gridSize - 1] == m_id) ? 32 : 0) + ((grid[offset + gridSize] == m_id) ? 64 : 0) + ((grid[offset + gridSize + 1] == m_id) ? 128 : 0);

            int rot = 0;

            // 255 selects the full tile. The listed edge masks select the edge tile ct4[0,1]; for
            // example, 111 lacks right and upper-right and gets rotation 3. Masks lacking exactly
            // one diagonal (251, 223, 127, 254) select the outward corner tile. The last four
            // tests catch cells lacking two adjacent sides and the corner between them. An
            // unmatched mask keeps the previous cell's tile with rotation 0.
            if (type == 255)
            {//all neighbours
                temp_v = ct4[0, 0];
                rot = 0;
            }
            else if (type == 111)
            {// border inline cell
                temp_v = ct4[0, 1];
                rot = 3;
            }
            else if (type == 235)
            {
                temp_v = ct4[0, 1];
                rot = 3;
            }
            else if (type == 239)
            {
                temp_v = ct4[0, 1];
                rot = 3;
            }

            else if (type == 246)
            {
                temp_v = ct4[0, 1];
                rot = 1;
            }
            else if (type == 215)
            {
                temp_v = ct4[0, 1];
                rot = 1;
            }
            else if (type == 247)
            {
                temp_v = ct4[0, 1];
                rot = 1;
            }

            else if (type == 252)
            {
                temp_v = ct4[0, 1];
                rot = 2;
            }
            else if (type == 249)
            {
                temp_v = ct4[0, 1];
                rot = 2;
            }
            else if (type == 253)
            {
                temp_v = ct4[0, 1];
                rot = 2;
            }

            else if (type == 159)
            {
                temp_v = ct4[0, 1];
                rot = 0;
            }
            else if (type == 63)
            {
                temp_v = ct4[0, 1];
                rot = 0;
            }
            else if (type == 191)
            {
                temp_v = ct4[0, 1];
                rot = 0;
            }

            else if (type == 251)
            {// border outdent
                temp_v = ct4[1, 0];
                rot = 3;
            }
            else if (type == 223)
            {
                temp_v = ct4[1, 0];
                rot = 1;
            }
            else if (type == 127)
            {
                temp_v = ct4[1, 0];
                rot = 0;
            }
            else if (type == 254)
            {
                temp_v = ct4[1, 0];
                rot = 2;
            }
            // for optional map sizes
            else if (type == 31)
            {// border extreme inline
                temp_v = ct4[0, 1];
            }
            else if (type == 248)
            {
                temp_v = ct4[0, 1];
                rot = 2;
            }
            else if (type == 214)
            {
                temp_v = ct4[0, 1];
                rot = 1;
            }
            else if (type == 107)
            {
                temp_v = ct4[0, 1];
                rot = 3;
            }
            else if ((255 - type & 22) == 22)
            {//bl
                temp_v = ct4[1, 1];
                rot = 3;
            }
            else if ((255 - type & 208) == 208)
            {//tl
                temp_v = ct4[1, 1];
                rot = 0;
            }
            else if ((255 - type & 11) == 11)
            {//br
                temp_v = ct4[1, 1];
                rot = 2;
            }
            else if ((255 - type & 104) == 104)
            {//tr
                temp_v = ct4[1, 1];
                rot = 1;
            }


            // Each cell owns four consecutive vertices and UVs starting at i * 4.
            int poffset = i * 4;

            vert[poffset] = new Vector3(localPosX, zHeight, localPosZ);
            // rot shifts which vertex receives each UV corner, and & 3 wraps the index into 0..3.
            // With rot 1, the tile's first UV corner lands on vertex 1, turning the tile by a
            // quarter.
            uv[poffset + (rot & 3)] = new Vector2(temp_v.x, temp_v.y);
            rot++;


            vert[poffset + 1] = new Vector3(localPosX + cellSize, zHeight, localPosZ);
            uv[poffset + (rot & 3)] = new Vector2(temp_v.x + ctsSize.x, temp_v.y);
            rot++;

            vert[poffset + 2] = new Vector3(localPosX + cellSize, zHeight, localPosZ + cellSize);
            uv[poffset + (rot & 3)] = new Vector2(temp_v.x + ctsSize.x, temp_v.y + ctsSize.y);
            rot++;

            vert[poffset + 3] = new Vector3(localPosX, zHeight, localPosZ + cellSize);
            uv[poffset + (rot & 3)] = new Vector2(temp_v.x, temp_v.y + ctsSize.y);


            // indices
            int poff = i * 6;
            // The triangles (2,1,0) and (3,2,0) run clockwise when seen from above, so the quad
            // faces upward.
            idx[poff] = idx[poff + 4] = poffset + 2;
            idx[poff + 1] = poffset + 1;
            idx[poff + 2] = idx[poff + 5] = poffset;
            idx[poff + 3] = poffset + 3;

        }



        mesh.vertices = vert;
        mesh.uv = uv;
        mesh.triangles = idx;

    }
}
