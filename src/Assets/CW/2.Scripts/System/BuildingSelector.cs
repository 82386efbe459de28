/*
 * Highlights a selected building. set() swaps the building's shaders for selection variants, and
 * each frame Update raises a _SelectionHeight value fed to them. For buildings with a weapon, the
 * selector parents itself to the building and draws ring meshes for the minimum and maximum fire
 * range, plus decorative arcs that spin. The ring meshes are named children of a container made in
 * Awake and are found by name, so rebuilding them every Update reuses the same objects. hide()
 * undoes set(): it restores materials and shadow flags, deactivates and unparents the selector,
 * and clears the selection.
 */
using UnityEngine;

[AddComponentMenu("CW/BuildingSelector")]
public class BuildingSelector : MonoBehaviour
{
  #region Declarations

  public float m_outlineWidth = 4;
  public int m_nSegments = 100;
  public float m_decorWidth = 4f;
  public float m_decorSpaceing = 1f;
  public float m_startDecorAngle = 120;
  public float m_endDecorAngle = 240;
  public int m_nDecors = 3;

  public float m_min;
  public float m_max;

  public Color m_decorColor;

  public float m_selectionSpeed = 4f;

  public Material m_outlineMat;
  public Material m_rangeMat;
  public Material m_decorMat;
  public Texture m_selectionTexture;
  public Color m_selectionColor;

  /// <summary>
  /// Current height of the selection sweep sent to the shaders; Update raises it until it reaches
  /// 16.
  /// </summary>
  private float m_selectionHeightPos = 0;
  private Building m_selected;
  private Transform m_rangeDisplayTransform;
  /// <summary>
  /// Sweep speed chosen in startSelectionAnim: m_selectionSpeed, multiplied by the obstacle cell
  /// height when the building has a playfield obstacle.
  /// </summary>
  private float m_vertSelSpeed;

  #endregion

  #region internal Classes

  /// <summary>
  /// Indexes into m_rings: 0 Inner, 1 Outer, 2 Range, 3 to 5 and 6 to 8 the six decor arcs. Last
  /// equals DecorLast (9), so the array has nine slots and DecorLast itself is not a valid index.
  /// </summary>
  private enum RingID
  {
    Inner = 0,
    Outer,
    Range,
    Decor,
    Decor0inner = Decor,
    Decor1inner,
    Decor2inner,
    Decor0outer,
    Decor1outer,
    Decor2outer,
    DecorLast,
    Last = DecorLast
  } ;

  public class Ring
  {
    public RingMesh m_mesh;
    public float m_min;
    public float m_max;
    public float m_curMin;
    public float m_curMax;
    public float m_growSpeed;
  }

  private Ring[] m_rings;

  #endregion

  #region Get/Set

  private int m_decorCount;

  #endregion

  #region Mono

  private void Awake()
  {
    // Container for every ring mesh, attached with worldPositionStays false so it sits at the
    // selector's local origin and showRangeDisplay can toggle all rings at once.
    var vRangeGO = new GameObject();
    m_rangeDisplayTransform = vRangeGO.transform;
    m_rangeDisplayTransform.SetParent(gameObject.transform, false);
  }

  private void Start()
  {
  }

  private void Update()
  {
    if (m_selected == null)
    {
      return;
    }

    // Rings are rebuilt every frame; because createGetRing finds existing children by name, this
    // only reconfigures and remeshes them, picking up any change to the radius or width fields.
    if (m_selected.hasWeapon)
    {
      createRings();
      animateDecor();
    }

    // Example: with a cell height of 2 and m_selectionSpeed 4, the speed is 8 per second, so the
    // sweep reaches 16 in two seconds and the shaders stop being updated.
    if (m_selectionHeightPos < 16)
    {
      m_selectionHeightPos += Time.deltaTime * m_vertSelSpeed;
      updateSelectionAnim();
    }

    // Keeps the selector on the ground plane after it is parented at the building's position.
    transform.position = new Vector3(transform.position.x, 0f, transform.position.z);
  }

  #endregion

  #region Animation

  private void animateDecor()
  {
    for (var i = 0; i < m_decorCount/2; i++)
    {
      // d is -1 for pairs 0 and 2 and +1 for pair 1, so neighbouring arcs turn opposite ways.
      var d = (i == 1) ? 1f : -1;
      m_rings[(int)RingID.Decor + i].m_mesh.transform.Rotate(Vector3.up,
        GameController.deltaTime*360f*(i + 1)*Mathf.Sin(Time.deltaTime*(i + 1)*3f)*d);
      // The matching arc in the second half (slot 6+i) gets the negated angle, so each pair
      // counter-rotates.
      m_rings[(int)RingID.Decor + i + m_decorCount/2].m_mesh.transform.Rotate(Vector3.up,
        GameController.deltaTime*-360f*(i + 1)*Mathf.Sin(Time.deltaTime*(i + 1)*3f)*d);
    }
  }

  #endregion

  #region Mesh Animation

  private RingMesh createGetRing(string ringName, Material mat, float radius, float width, float startAngle = 0,
    float endAngle = 360)
  {
    RingMesh mesh = null;
    GameObject tgo = null;

    // Reusing a child by name keeps repeated calls from piling up new GameObjects and RingMesh
    // components.
    Transform child = m_rangeDisplayTransform.FindChild(ringName);
    if (child == null)
    {
      tgo = new GameObject();
      child = tgo.transform;
      tgo.name = ringName;
    }
    else
    {
      tgo = child.gameObject;
    }

    mesh = tgo.GetComponent<RingMesh>();
    if (tgo.GetComponent<RingMesh>() == null)
    {
      mesh = tgo.AddComponent<RingMesh>();
    }

    // worldPositionStays false puts a new ring at the container's origin.
    tgo.transform.SetParent(m_rangeDisplayTransform, false);

    if (mesh != null)
    {
      mesh.m_axis = RingMesh.Axis.XZ;
      mesh.m_axisOffset = 0.05f;
      mesh.setMaterial(mat);
      mesh.m_radius = radius;
      mesh.m_ringWidth = width;
      mesh.m_nSegments = m_nSegments;
      mesh.m_startAngle = startAngle;
      mesh.m_endAngle = endAngle;
    }
    mesh.recalculateMesh();
    return mesh;
  }

  public void createRings()
  {
    m_decorCount = 6;

    // A fresh array on every call; the meshes themselves are reused through createGetRing.
    m_rings = new Ring[(int)RingID.Last];
    for (int i = 0; i < m_rings.Length; i++)
    {
      m_rings[i] = new Ring();
    }

    //Min and max overall ring radius
    m_rings[(int)RingID.Outer].m_mesh = createGetRing("outer", m_outlineMat, m_max, m_outlineWidth);
    m_rings[(int)RingID.Inner].m_mesh = createGetRing("inner", m_outlineMat, m_min, m_outlineWidth);
    // The range band uses m_min as radius and m_max - m_min as width, e.g. min 2 and max 10 give
    // width 8.
    m_rings[(int)RingID.Range].m_mesh = createGetRing("range", m_rangeMat, m_min, (m_max - m_min));

    //Decors
    for (var i = 0; i < m_decorCount/2; i++)
    {
      // Arcs in slots 3 to 5 step inward from m_max: with m_max 10 and spacing 1 their radii are
      // 9, 8 and 7.
      m_rings[(int)RingID.Decor + i].m_mesh = createGetRing("outerDecor" + i, m_decorMat, m_max - (m_decorSpaceing*(i + 1)),
        m_decorWidth, m_startDecorAngle, m_endDecorAngle);
      // Slots 6 to 8 step outward from m_min: with m_min 2, outline 4, decor width 4 and spacing 1
      // the radii are 10, 11 and 12. The name concatenates left to right, giving innerDecor30,
      // innerDecor31 and innerDecor32.
      m_rings[m_decorCount/2 + i + (int)RingID.Decor].m_mesh = createGetRing("innerDecor" + m_decorCount/2 + i,
        m_decorMat,
        m_min + m_outlineWidth +
        (m_decorWidth + (m_decorSpaceing*i)), m_decorWidth, m_startDecorAngle, m_endDecorAngle);
    }
  }

  private void clearRings()
  {
    if (m_rings == null)
    {
      return;
    }

    // Drops only the Ring entries; the ring GameObjects stay under the container.
    for (int i = 0; i < m_rings.Length; i++)
    {
      m_rings[i] = null;
    }
  }

  #endregion

  #region Selection Methods

  private void updateSelectionAnim()
  {
    if (m_selected == null)
    {
      return;
    }

    Renderer[] rs = m_selected.GetComponentsInChildren<Renderer>();

    // Pushes the current sweep height to every material on every child renderer.
    foreach (Renderer r in rs)
    {
      for (var j = 0; j < r.materials.Length; j++)
      {
        Material m = r.materials[j];
        m.SetFloat("_SelectionHeight", m_selectionHeightPos);
      }
    }
  }

  private void stopSelectionAnim()
  {
    if (m_selected == null)
    {
      return;
    }
    m_selected.restoreOriginalMaterials();
  }

  private void startSelectionAnim()
  {
    m_vertSelSpeed = m_selectionSpeed;
    if (m_selected.m_playfieldObstacle != null)
    {
      m_vertSelSpeed = m_selected.m_playfieldObstacle.m_cellHeight*m_selectionSpeed;
    }
    m_selectionHeightPos = 0;
    Renderer[] rs = m_selected.GetComponentsInChildren<Renderer>();
    // Buildings with a landing pad use the " SelND" shader variant instead of " Sel".
    var tappendString = " Sel";
    if (m_selected.m_landingPadComponent != null)
    {
      tappendString = " SelND";
    }
    foreach (Renderer r in rs)
    {
      for (var j = 0; j < r.materials.Length; j++)
      {
        Material m = r.materials[j];
        // Decal materials keep their shader and get none of the selection parameters.
        if (m.shader.name == "CW/Decal")
        {
          continue;
        }

        string tString = m.shader.name + tappendString;
        Shader tShader = Shader.Find(tString);
        // Shader.Find returns null when no selection variant exists; the material then keeps its
        // shader and render queue but still receives the parameters below.
        if (tShader != null)
        {
          m.shader = tShader;
          m.renderQueue += 2800;
        }

        m.SetFloat("_SelectionHeight", 0f);
        m.SetTexture("_SelectionTex", m_selectionTexture);
        m.SetColor("_SelectionColor", m_selectionColor);
      }
    }
  }

  private void showRangeDisplay(bool show)
  {
    m_rangeDisplayTransform.gameObject.SetActive(show);
  }

  private BasicShadow[] m_bss;
  private bool[] m_oriShadowFlag;

  /// <summary>
  /// building must be non-null, since startSelectionAnim and GetComponentsInChildren dereference
  /// it.
  /// </summary>
  public void set(Building building)
  {
    m_selected = building;

    startSelectionAnim();
    enabled = true;
    gameObject.SetActive(true);
    m_bss = building.gameObject.GetComponentsInChildren<BasicShadow>();
    // Saves each shadow's static flag in a parallel array so hide can restore it, then clears the
    // flag while the building is selected.
    m_oriShadowFlag = new bool[m_bss.Length];
    for (var i = 0; i < m_bss.Length; i++)
    {
      m_oriShadowFlag[i] = m_bss[i].m_isStatic;
      m_bss[i].m_isStatic = false;
    }

    // Buildings without a weapon get the shader sweep but no rings, and the selector is not moved
    // or parented.
    if (!building.hasWeapon)
    {
      showRangeDisplay(false);
      return;
    }

    showRangeDisplay(true);

    transform.position = building.transform.position;
    transform.parent = building.transform;

    if (building.hasWeapon)
    {
      m_min = building.weapon.m_fireRangeMin;
      m_max = building.weapon.m_fireRangeMax;
      createRings();
    }
  }

  public void hide(bool fade = true)
  {
    // stopSelectionAnim runs first because it needs m_selected before it is cleared.
    stopSelectionAnim();
    gameObject.SetActive(false);
    transform.parent = null;
    m_selected = null;
    // restore shadow
    if (m_bss != null)
    {
      for (var i = 0; i < m_bss.Length; i++)
      {
        m_bss[i].m_isStatic = m_oriShadowFlag[i];
      }
    }
    m_bss = null;
  }

  #endregion
}
