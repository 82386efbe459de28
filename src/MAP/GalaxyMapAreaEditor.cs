/*
 * Draws the galaxy map's fog as a hex grid of cell_count_horizontal by cell_count_vertical cells,
 * where cell_area maps each cell index (column times cell_count_vertical plus row) to an index in
 * the area list. generate_mesh builds six unshared vertices per cell; set_color makes vertices of
 * discovered cells and the edges of unrevealed cells that border revealed ones transparent;
 * generate_indices then sorts cells into an opaque and a partial submesh. OnEnable runs these
 * steps in that order and area_discovered repeats the last two. Editing helpers build the area
 * adjacency graph, drop empty areas, assign planets and map positions and rays to cells.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public class GalaxyMapAreaEditor : BasicSingleton<GalaxyMapAreaEditor> {
	private const float flash_speed = 5f;
	public int cell_count_horizontal = 50;
	public int cell_count_vertical = 50;
	[Range(0.0f,1000.0f)]public float _cellsize = 100.0f;
	public Texture2D texture;
    private GalaxyMapArea m_selectedArea = null;
	private GameObject selectionInnerGO = null;
	private GameObject selectionOuterGO = null;	
	public Shader selectionInnerShader = null;
	public Shader selectionOuterShader = null;
	
	[HideInInspector]
    public List<int> cell_area = new List<int> ();
    public List<GalaxyMapArea> area = new List<GalaxyMapArea> ();
	public Color m_selectionColor = new Color(1.0f,1.0f,0.0f,1.0f);
	//working variables
	Mesh mesh = null;
	Camera camera = null;
	Color[] colors = null;	
	Vector3[] vertices = null;
	Vector3 mousedown = new Vector3(0.0f,0.0f,0.0f);
	/// <summary>
	/// Field initializers run first, so this starts with 50 by 50 cells all assigned to a single
	/// default area at index 0.
	/// </summary>
	public GalaxyMapAreaEditor() {
		generatehexgrid();
	}
	
	public float cellsize
	{
		get
		{
			return _cellsize;
		}
		
		set
		{
			_cellsize = value;
		}
	}

    public List<GalaxyMapArea> getAreasDiscoverableOnScanLevelAndBelow(int scanLevel)
    {
        // Areas that need no more than the given scan level; getAreasDiscoverableOnScanLevel keeps
        // only an exact match.
        return area.Where((a) => a.ScanLevel <= scanLevel).ToList();
    }

    public List<GalaxyMapArea> getAreasDiscoverableOnScanLevel(int scanLevel)
    {
        return area.Where((a) => a.ScanLevel == scanLevel).ToList();
    }


    public GalaxyMapArea getArea(int areaIndex)
    {
        // Matches on ID rather than list position and returns null when no area has that ID; after
        // renumberAreaIds the two agree.
        return area.Find((a) => a.ID == areaIndex);
    }

	public Vector3 getPopupIconPosition(GalaxyMapArea a) {
		int cell_index = a.popup_icon_cell_index;
		if (cell_index == -1) {
			return transform.position;
		}
		
		// Inverts the cell index layout, e.g. with 50 rows index 127 is column 2, row 27.
		int cell_x = cell_index / cell_count_vertical;
		int cell_y = cell_index % cell_count_vertical;
		
		float width = 1.5f * cellsize;
		float height = (float)System.Math.Sqrt (3)*cellsize;
		
		// Gives the hexagon's centre: its vertices span 0 to 2·cellsize in x and one cell height
		// in y, and odd columns sit half a height higher; with cellsize 100, cell (1,0) gives x =
		// 150 + 100 = 250 and y = 86.6 + 86.6 ≈ 173.2.
		Vector3 area_origin = new Vector3 ( cell_x*width + cellsize, (cell_x % 2 == 0 ? cell_y*height : cell_y*height+height/2) + height/2);		

		return transform.TransformPoint(area_origin);
	}
	
	public Vector3 getPopupIconPosition(int areaIndex) {
		// Takes a list position, not an area ID.
		return getPopupIconPosition (area [areaIndex]);
	}
	
	void OnEnable() {
		GameObject go = GameObject.Find("galaxymapCamera");
		if (go != null) {
			camera = go.GetComponent<Camera>();
		}

        if (Player.instance.m_allAreasDiscovered)
        {
            if (area.Count > 0)
            {
                // With every area unlocked, index 0 is the one area left undiscovered so it keeps
                // its fog.
                area[0].discovered = GalaxyMapArea.eDiscoverState.not_discovered;
            }
            for (int i = 1; i < area.Count; i++)            
            {
                area[i].discovered = GalaxyMapArea.eDiscoverState.discovered;
            }
        }
        else
        {
            foreach (GalaxyMapArea a in area)
            {
                a.discovered = GalaxyMapArea.eDiscoverState.not_discovered;          
            }
            if (area.Count >= 2)
            {
                area[1].discovered = GalaxyMapArea.eDiscoverState.discovered;                
            }

            // Assigns every area from the player's record by ID, so it replaces the states set
            // just above.
            CheckDiscoveredAreas();
        }
		
		// The mesh must exist before set_color and generate_indices, which write into its colours
		// and triangles.
		generate_mesh ();
        GalaxyMapController.instance.updateAreaPopups();
        set_color ();
		generate_indices ();
		GetComponent<MeshFilter>().mesh = mesh;
	}

    public void CheckDiscoveredAreas()
    {
        foreach (var a in area)
        {
            a.discovered = Player.instance.IsAreaDiscovered(a.ID) ? GalaxyMapArea.eDiscoverState.discovered : GalaxyMapArea.eDiscoverState.not_discovered;
        }
    }

    void OnDisable() {
		// Assumes OnEnable has already created the mesh.
		mesh.Clear();
		GetComponent<MeshFilter> ().mesh = mesh;
	}
	
	/// <summary>
	/// Clamps v into the range m to M.
	/// </summary>
	int cl(int v, int m, int M) {
		if (v < m) {
			v = m;
		}
		if (v > M) {
			v = M;
		}
		return v;
	}
	
	bool rv(int i) {
		// True only when i already lies within 0 to cell_count_vertical - 1, because clamping
		// leaves it unchanged only then.
		return i == cl (i, 0, cell_count_vertical - 1);
	}
	
	bool rh(int i) {
		return i == cl (i, 0, cell_count_horizontal - 1);
	}
	
	int ci(int i, int j) {
		// Same column-major cell index used throughout the class.
		return i * cell_count_vertical + j;
	}

    public bool has_discovered_neighbour(GalaxyMapArea a) {
        foreach (int i in a.adjacent_areas)
        {
            // Only the exact discovered state counts; selected or discover_in_progress neighbours
            // do not.
            if (area[i].discovered == GalaxyMapArea.eDiscoverState.discovered ) {
                return true;
            }
        }
        return false;
    }
	
	/// <summary>
	/// Scratch flags for the six vertices of the cell being processed, reused by every colourmemine
	/// call.
	/// </summary>
	bool[] cellvertexindex = new bool[6];
	/// <summary>
	/// True for an in-grid cell whose area is in any state except not_discovered; cells outside the
	/// grid count as hidden.
	/// </summary>
	bool colorvertex(int i, int j) {
		if (!rh(i)) {
			return false;
		}
		if (!rv(j)) {
			return false;
		}
		int vertexindex = i * cell_count_vertical + j;
		int areaindex = cell_area[vertexindex];
		if (area [areaindex].discovered == GalaxyMapArea.eDiscoverState.not_discovered) {
			return false;
		}
		return true;
	}
	
	/// <summary>
	/// Vertices run 0 bottom-left, 1 bottom-right, 2 right, 3 top-right, 4 top-left, 5 left; each
	/// revealed neighbour marks the two vertices on the shared edge, then those vertex colours are
	/// zeroed, alpha included. Repeated calls for the same cell give the same result.
	/// </summary>
	void colourmemine(int i, int j) {
		cellvertexindex[0] = false;
		cellvertexindex[1] = false;
		cellvertexindex[2] = false;
		cellvertexindex[3] = false;
		cellvertexindex[4] = false;
		cellvertexindex[5] = false;
		int vertexindex=i * cell_count_vertical + j;
		if (colorvertex(i,j-1)) {
			cellvertexindex[0] = cellvertexindex[1] = true;
		}
		if (colorvertex(i,j+1)) {
			cellvertexindex[3] = cellvertexindex[4] = true;
		}
		// Odd columns sit half a cell higher, so diagonal neighbours are in row j-1 for even
		// columns and row j+1 for odd ones; e.g. for an even column, (i+1, j-1) touches the 1 to 2
		// edge.
		if (i%2==0) {
			if (colorvertex(i-1,j)) {
				cellvertexindex[4] = cellvertexindex[5] = true;
			}
			if (colorvertex(i+1,j)) {
				cellvertexindex[2] = cellvertexindex[3] = true;
			}
			if (colorvertex(i-1,j-1)) {
				cellvertexindex[0] = cellvertexindex[5] = true;
			}
			if (colorvertex(i+1,j-1)) {
				cellvertexindex[1] = cellvertexindex[2] = true;
			}
		} else {
			if (colorvertex(i-1,j)) {
				cellvertexindex[0] = cellvertexindex[5] = true;
			}
			if (colorvertex(i+1,j)) {
				cellvertexindex[1] = cellvertexindex[2] = true;
			}
			if (colorvertex(i-1,j+1)) {
				cellvertexindex[4] = cellvertexindex[5] = true;
			}
			if (colorvertex(i+1,j+1)) {
				cellvertexindex[2] = cellvertexindex[3] = true;
			}
		}
		float k = Mathf.Pow(0.98f,1.0f/(GameController.deltaTime*30.0f));
		for (int l=0; l < 6; l++) {
			if (cellvertexindex[l]) {
				colors[6*vertexindex+l] *= 0.0f;
			}
		}
	}
	
	HashSet<area_edge> edgelist = new HashSet<area_edge>();
	/// <summary>
	/// The areaindex &lt; neighbour test records each pair of areas once and skips cells bordering
	/// their own area.
	/// </summary>
	void add_edge(int areaindex,int i, int j) {
		if (!rh(i)) {
			return;
		}
		if (!rv(j)) {
			return;
		}
		int vertexindex = i * cell_count_vertical + j;
		int neighbour_areaindex = cell_area[vertexindex];
		if (areaindex<neighbour_areaindex) {
			edgelist.Add (new area_edge (areaindex, neighbour_areaindex));
		}
	}
	
	public void generate_area_graph() {
		edgelist.Clear();
		for (int i=0; i<cell_count_horizontal; i++) {
			for (int j=0; j<cell_count_vertical; j++) {
				int index = i*cell_count_vertical+j;
				int areaindex = cell_area[index];
				if (areaindex >= area.Count) {
					// Pauses play in the Unity editor to flag a cell whose area index is past the
					// end of the list.
					Debug.Break();
				}
				add_edge(areaindex,i,j-1);
				add_edge(areaindex,i,j+1);
				add_edge(areaindex,i-1, j);
				add_edge(areaindex,i+1, j);
				if (i%2==0) {
					add_edge(areaindex,i-1, j-1);
					add_edge(areaindex,i+1, j-1);
				} else {
					add_edge(areaindex,i-1, j+1);
					add_edge(areaindex,i+1, j+1);
				}
			}
		}
		// Adjacency lists are rebuilt from scratch, so edges from earlier layouts do not survive.
		foreach (GalaxyMapArea area in area) {
			area.adjacent_areas.Clear();
		}
		foreach (area_edge edge in edgelist) {
			// Each edge is stored once in the set but added to both areas' lists.
			area [edge.i].adjacent_areas.Add (edge.j);
			area [edge.j].adjacent_areas.Add (edge.i);
		}
	}

    float ct = 0.0f;
	void Update() {
	}
	
	public GalaxyMapArea getAreaByRay(Ray screenRay) {
		// Intersects the ray with the map's plane through its origin, facing transform.forward; no
		// hit or a point outside the grid gives null.
		MathUtil.Plane plane = new MathUtil.Plane (transform.forward, transform.position);
		MathUtil.Ray ray = new MathUtil.Ray (screenRay.origin, screenRay.direction);
		float distance = 0.0f;
		if (!plane.Raycast (ref ray, out distance)) {
			return null;
		}
		Vector3 point = screenRay.origin + distance * screenRay.direction;
		int cell_index = find_cell (point);
		if (cell_index == -1) {
			return null;
		}
		int area_index = cell_area [cell_index];
		return area [area_index];
	}
	
	void generate_indices() {
		List<int> tris = new List<int>();
		List<int> tris2 = new List<int>();
		
		for (int i = 0; i < cell_count_horizontal; i++) {			
			for (int j = 0; j < cell_count_vertical; j++) {
				int index = i*cell_count_vertical+j;
				
				float f = 0.0f;
				for (int k=0;k<6;k++) {
					f += colors[6*index+k].a;
				}
				// A sum of 6 means all six vertices are still fully opaque, so the cell goes to
				// submesh 0.
				if (f == 6.0f) {
					for (int k=0;k<4;k++) {
						// Fans the hexagon from vertex 0 into four triangles: (0,1,2), (0,2,3),
						// (0,3,4), (0,4,5).
						tris.Add(6*index);
						tris.Add(6*index+k+1);
						tris.Add(6*index+k+2);
					}	
				} else if (f > 0.05f) {
					for (int k=0;k<4;k++) {
						tris2.Add(6*index);
						tris2.Add(6*index+k+1);
						tris2.Add(6*index+k+2);
					}						
				}
			}
		}
	
		// Relies on generate_mesh having set subMeshCount to 2.
		mesh.SetTriangles(tris,0);
		mesh.SetTriangles(tris2,1);
	}
	
	void generate_mesh() {
		
		mesh = new Mesh ();
		// Columns step 1.5·cellsize apart and a hexagon is √3·cellsize tall; with cellsize 100
		// that is 150 by about 173.2.
		float width = 1.5f*cellsize;
		float height = (float)System.Math.Sqrt (3)*cellsize;	
		float startx = 0.0f+cellsize/2;
		float starty = 0.0f;
		Vector3[] points = new Vector3[6];
		points[0] = new Vector3 (startx,starty);
		points[1] = new Vector3 (startx+cellsize,starty);
		points[2] = new Vector3 (startx+width,starty+height/2);
		points[3] = new Vector3 (startx+cellsize,starty+height);
		points[4] = new Vector3 (startx,starty+height);
		points[5] = new Vector3 (startx-cellsize/2,starty+height/2);
		
		// Vertices are not shared between cells so each cell's edges can be coloured on their own.
		int vertices_count = cell_count_horizontal*cell_count_vertical*6;
		colors = new Color[vertices_count];
		vertices = new Vector3[vertices_count];
		Vector2[] uvs = new Vector2[vertices_count];
		int tri_count = cell_count_horizontal*cell_count_vertical*4*3;
		float minx = 0.0f;
		float miny = 0.0f;
		float maxx = width * cell_count_horizontal;
		float maxy = height * cell_count_vertical;
		
		for (int i = 0; i < cell_count_horizontal; i++) {			
			for (int j = 0; j < cell_count_vertical; j++) {
				int index = i*cell_count_vertical+j;
				Vector3 origin = new Vector3 (i*width, i%2==0 ? j*height : j*height+height/2);
				int areaindex = cell_area[index];
				for (int k=0;k<6;k++) {
					int vertexindex = 6*index+k;
					vertices[vertexindex] = origin + points[k];
					colors[vertexindex] = Color.white;
					// UVs spread the texture over the full grid extent, width times columns by
					// height times rows.
					uvs[vertexindex] = new Vector2(vertices[vertexindex].x/maxx,vertices[vertexindex].y/maxy);
					if (area[areaindex].discovered == GalaxyMapArea.eDiscoverState.discovered ) {
						colors[vertexindex].a = 0.0f;							
					}						
				}
			}
		}
		
		mesh.vertices = vertices;
		mesh.colors = colors;
		mesh.uv = uvs;
		mesh.subMeshCount = 2;
		
		MeshRenderer mr = GetComponent<MeshRenderer>();
		
		GetComponent<MeshFilter>().mesh = mesh;
	}
	
	void set_color() {
		ct += GameController.deltaTime;
		float width = 1.5f*cellsize;
		float height = (float)System.Math.Sqrt (3)*cellsize;
		for (int i = 0; i < cell_count_horizontal; i++) {			
			for (int j = 0; j < cell_count_vertical; j++) {
				int index = i*cell_count_vertical+j;
				Vector3 origin = new Vector3 (i*width, i%2==0 ? j*height : j*height+height/2);
				int areaindex = cell_area[index];
                bool has_discovered_neighbour = this.has_discovered_neighbour(area[areaindex]);
				bool partially_transparent = areaindex != 0 && has_discovered_neighbour;
				for (int k=0;k<6;k++) {
					int vertexindex = 6*index+k;
					// Starts each vertex white again so edges cleared on a previous call return
					// when a neighbour is no longer revealed.
					colors[vertexindex] = Color.white;
					if (area[areaindex].discovered == GalaxyMapArea.eDiscoverState.discovered ) {
						colors[vertexindex].a *= 0.0f;							
					} else if (has_discovered_neighbour) {
						// Only unrevealed cells next to a discovered area get their bordering
						// edges cleared; cells deeper in fog stay opaque.
						colourmemine(i,j);
					}
				}
			}
		}		
		mesh.colors = colors;
	}
	
	public void area_discovered() {
		// Does nothing until generate_mesh has created the colour array.
		if (colors == null) {
			return;
		}
		set_color();
		generate_indices();
		GetComponent<MeshFilter>().mesh = mesh;
	}

    // select area
    public void selectArea( GalaxyMapArea selectedArea )
    {
        m_selectedArea = selectedArea;
    }	

	void generateMeshGO(List<Vector3> vertices, List<int> triangles, ref GameObject go, Material material) {
		// Replaces any previous selection object through the ref parameter.
		if (go != null) {
			Object.Destroy (go);
		}
		go = new GameObject ("Galaxy Map Selection");
		go.transform.SetParent (gameObject.transform, false);
		MeshRenderer mr = go.AddComponent<MeshRenderer>();
		MeshFilter mf = go.AddComponent<MeshFilter>();
		mr.material = material;
		Mesh mesh = new Mesh ();
		mesh.vertices = vertices.ToArray ();
		mesh.triangles = triangles.ToArray ();
		mf.mesh = mesh;
	}
	
	// Query functions
    public int find_cell(Vector3 world_position)
	{
         
       Vector3 localpoint = transform.InverseTransformPoint(world_position);
	   
	   float width = 1.5f * cellsize;
       float height = (float)System.Math.Sqrt(3) * cellsize;

        int cell_x = (int)System.Math.Floor( localpoint.x / width);
        // Treats each cell as a width by height rectangle, odd columns shifted up half a height;
        // e.g. cellsize 100, local (160, 100) gives column 1 and floor(0.577 - 0.5) = 0, so row 0.
        // Points near slanted hexagon edges can land in the neighbouring cell.
        int cell_y = (int)System.Math.Floor( (cell_x & 1) == 0 ? localpoint.y / height : localpoint.y /height - 0.5f);		
		if (cell_x < 0 || cell_x >= cell_count_horizontal) {
			return -1;
		}
		
		if (cell_y < 0 || cell_y >= cell_count_vertical) {
			return -1;
		}
			
		return cell_x * cell_count_vertical + cell_y;		
	}
	
	// Generators
	
	public void generatehexgrid()
	{
		// Leaves a single default area at index 0 and assigns every cell to it.
		cell_area.Clear();
		area.Clear();
        area.Add(new GalaxyMapArea());
		float width = 2.0f * cellsize;
		float height = (float)System.Math.Sqrt(3) * cellsize;
		float incrementx = width * 0.75f;
		float startwidth = cellsize/2;
		for (int i=0; i<cell_count_horizontal; i++) {
			float x = (i*incrementx + startwidth);
			for (int j=0; j<cell_count_vertical; j++) {
				cell_area.Add(0);
			}
		}
	}

    public void shrink_areas()
    {
        int[] area_counts = new int[area.Count];
        for (var i = 0; i < cell_area.Count; i++)
        {
            // A cell referring to an index beyond the area list makes this throw.
            area_counts[cell_area[i]]++;
        }

        int count = 0;
        for (var i = 0; i < area_counts.Length; i++)
        {
            if (area_counts[i] == 0)
            {
                // count is how many areas have already been removed, so i - count is the original
                // area i's current position; e.g. counts [5,0,3] removes index 1 and cells of area
                // 2 become 1.
                area.RemoveAt(i - count);
                for (var j = 0; j < cell_area.Count; j++)
                {
                    if (cell_area[j] >= i-count) cell_area[j]--;                    
                }
                count++;                
            }
        }

        // IDs are left unchanged; renumberAreaIds makes them match list positions again.
        generate_area_graph();
    }

    public void setPlanets()
    {
        Planet[] planets = FindObjectsOfType<Planet>();
        // With no planets in the scene the existing lists are kept.
        if (planets.Length == 0)
        {
            return;
        }
        foreach (GalaxyMapArea area_i in area)
        {
            area_i.planet_list.Clear();
        }
        foreach (Planet p in planets)
        {
            GameObject go = p.gameObject;
            int cell_index = find_cell(p.transform.position);
            if (cell_index != -1)
            {
                int area_index = cell_area[cell_index];
                area[area_index].planet_list.Add(go);
                // The index is stored as a short; planets outside the grid get -1.
                p.areaIndex = (short)area_index;
            }
            else
            {
                p.areaIndex = -1;
            }
        }

    }

    public void renumberAreaIds()
    {
        for (int i=0; i<area.Count; i++)
        {
            if (area[i] != null)
            {
                // Makes each ID equal its list position, as getArea and getPopupIconPosition(int)
                // expect.
                area[i].ID = i;
            }
        }
    }

    private class area_edge
    {
        public int i, j;

        public area_edge(int _i, int _j)
        {
            i = _i;
            j = _j;
        }

        public override bool Equals(object o)
        {
            area_edge ae = o as area_edge;
            // Direction does not matter, so (2,5) equals (5,2).
            return (i == ae.i && j == ae.j) || (i == ae.j && j == ae.i);
        }

        public override int GetHashCode()
        {
            // XOR is symmetric, so equal edges in either order hash the same.
            return i ^ j;
        }
    }

    public float m_pulsingSize = 0.2f;
    public float m_pulsingSpeed = 80.0f;

    public float m_stripeSize = 10.0f;
    public float m_stripeSpeed = 0.2f;
    public float m_stripeAngle = 60.0f;

    public Color m_selectAreaColor = new Color(152f / 255, 225f / 255, 249f / 255, 0.5f);
}
