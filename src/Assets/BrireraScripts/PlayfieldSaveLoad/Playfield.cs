/*
 * Keeps a square grid of cells over the play area, together with the buildings, landing pads,
 * obstacles and dropzones placed on it. Each cell holds 0 when free, -999 when blocked or outside,
 * or the id of the dropzone or object on it. initialize clears the scene, loads terrain and
 * buildings from saved data, and fixes their levels against the player profile at the home base.
 * After invalidate, LateUpdate rebuilds the grid through generateGrid; obstacles registered later
 * are written into cells either at once or on a later LateUpdate. Placement, move, upgrade and
 * removal keep cells in step with buildings through isFreeCells and setCellsAt, which share one
 * world-to-cell mapping. Combat queries scan m_activeBuildings, and grid-mesh fade coroutines show
 * free cells while a building is being moved.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

using UnityEngine.UI;
using System.Linq;

[Serializable]
public class Playfield : BasicSingleton<Playfield>
{
	public Planet m_planet;

	[SerializeField] private Material m_gridMaterial;
	[SerializeField] private Material m_dropzoneMaterial;
	public BuildingSelector m_buildingSelectorPrefab;
	/// <summary>
	/// Created on first read of buildingSelector and reused after that; it stays null while
	/// m_buildingSelectorPrefab is null.
	/// </summary>
	private BuildingSelector m_buildingSelectorInst;
	private	Mesh m_gridMesh;
	[SerializeField] private int	m_gridSize; // m_gridSize by m_gridSize grid must cover the playable area
    [SerializeField] private Vector2 m_origo;   // origo of grid for odd origo sizes like 5x5. center of the playable area
	[SerializeField] private float m_cellSize; // size of one gris cell
	[SerializeField] private bool m_debugDisplayGrid; // use grid display only for debugging purposes
	/// <summary>
	/// Row-major, m_gridSize × m_gridSize entries, indexed as x + z * m_gridSize. Entries are 0 for
	/// free, -999 for blocked or outside, a dropzone's m_id, or the id of the object on the cell.
	/// generateGrid replaces the whole array.
	/// </summary>
	[SerializeField] private int[]	m_grid;
	private bool m_isGridVisible;
	private float m_gridFadeVal;

	public enum	CellType : int
	{
		PS_OutOfBounds 	= 0,
		PS_Playfield 	= 1,
		PS_Dropzone 	= 2,
		PS_Object 		= 3,
	}

	/// <summary>
	/// Fixed at eight slots and indexed by LandingPadComponent.m_markerIndex; setBuildingPos reads
	/// from it and SetLandingPadMarker fills it. Any index outside 0..7 throws.
	/// </summary>
	[HideInInspector] private readonly LandingPadMarker[] m_landingPadMarkers_impl = new LandingPadMarker[8];

	[HideInInspector] public SpaceportMarker m_spaceportMarker;
	/// <summary>
	/// generateGrid resets this to 0, and addDropzone pre-decrements it, so dropzones get -1, -2, …
	/// in the order they are added.
	/// </summary>
	private int m_dropzoneIdCnt;
	/// <summary>
	/// m_obstacles holds obstacles already written into the grid. m_obstaclesToResolve holds
	/// obstacles waiting for LateUpdate to write them once their owning object has a non-zero id.
	/// </summary>
	private List<PlayfieldObstacle> m_obstacles = new List<PlayfieldObstacle>();
	private List<PlayfieldObstacle> m_obstaclesToResolve = new List<PlayfieldObstacle>();
	private List<PlayfieldDropzone>	m_dropzones = new List<PlayfieldDropzone>();

	[HideInInspector] public Transform	m_buildingsRootTransform;
	/// <summary>
	/// m_buildings holds every registered building. m_activeBuildings is the subset that the combat
	/// and selection queries scan; removeActiveBuilding drops a building from it while leaving it
	/// in m_buildings.
	/// </summary>
	private List<Building>			m_buildings = new List<Building>();
	public Building	m_aboutToBuy;
	private List<Building>			m_activeBuildings = new List<Building>();
	private List<LandingPadComponent>	m_landingPadComponents = new List<LandingPadComponent>();
	/// <summary>
	/// Read and reset once by initialize: for your own resource base, it sets the local raid mode
	/// to total destruction the next time the playfield is built.
	/// </summary>
	public static bool rebuildBaseOnNextOpen = false;

	/// <summary>
	/// World size of one grid cell, used by code outside this class; the instance grid code reads
	/// m_cellSize instead, except getCellAt, which divides by 2 directly.
	/// </summary>
	public static float kGridSize
	{
		get { return 2; }
	}

	public static int kGridSizeI
	{
		get { return (int)kGridSize; }
	}

	public void SetLandingPadMarker( int idx, LandingPadMarker marker ) { m_landingPadMarkers_impl[idx] = marker; }
	public LandingPadMarker GetLandingPadMarker( int idx ) { return m_landingPadMarkers_impl[idx]; }

	public Material gridMaterial
	{
		get { return m_gridMaterial; }
		set { m_gridMaterial = value; }
	}

	public Material dropzoneMaterial
	{
		get { return m_dropzoneMaterial; }
		set { m_dropzoneMaterial = value; }
	}

	/// <summary>
	/// Lazily instantiates the selector from the prefab on first access and caches it, so later
	/// reads return the same instance.
	/// </summary>
	public BuildingSelector buildingSelector
	{
		get
		{
			if (m_buildingSelectorInst != null)
				return m_buildingSelectorInst;

			if (m_buildingSelectorPrefab != null)
				m_buildingSelectorInst = (BuildingSelector)Instantiate(m_buildingSelectorPrefab);
			return m_buildingSelectorInst;
		}
	}

	public int gridSize
	{
		get { return m_gridSize; }
		set { m_gridSize = value; }
	}

	public Vector2 gridOrigo
	{
		get { return m_origo; }
		set { m_origo = value; }
	}

	public float cellSize
	{
		get { return m_cellSize; }
		set { m_cellSize = value; }
	}

	public bool debugDisplayGrid
	{
		get { return m_debugDisplayGrid; }
		set { m_debugDisplayGrid = value; }
	}

	public int[] grid
	{
		get { return m_grid; }
	}

	public List<Building> buildings
	{
		get { return m_buildings; }
	}

	public bool isValid
	{
		get { return m_isValid; }
	}

	public AlertTargetMarker alertTargetMarker
	{
		get { return m_alertTargetMarker; }
		set { m_alertTargetMarker = value; }
	}

	private bool m_isValid;
	public bool m_isInited;
	private AlertTargetMarker m_alertTargetMarker;
	private bool m_dropzoneVisible;

	private void Awake()
	{
		base.Awake();
	}

	/// <summary>
	/// Places a building by kind: the space port snaps to the space port marker, and landing pads
	/// snap to their landing pad marker. Any other building goes to the grid-aligned position of
	/// (x, y) at height 0, with y used as world z.
	/// </summary>
	private void setBuildingPos(Building b, float x, float y, bool	getNewPlaceIfLandingPad)
	{
		if (b.m_specialBuildingType == Building.eSpecialBuildingType.SpacePort)
		{
			if (m_spaceportMarker != null)
			{
				b.transform.position = m_spaceportMarker.transform.position;
			}
		}
		else if (b.m_landingPadComponent != null)
		{
			// A pad with a negative marker index falls back to counting the landing-pad buildings
			// in m_buildings, space ports excluded. For example, three such pads already
			// registered give index 3.
			var landingPadIndex = b.m_landingPadComponent.m_markerIndex >= 0
				? b.m_landingPadComponent.m_markerIndex
				: m_buildings.Count(building => building != null && building.m_landingPadComponent != null && !(building.m_specialBuildingType == Building.eSpecialBuildingType.SpacePort));
			var pos = GetLandingPadMarker(landingPadIndex).transform.position;
			// With getNewPlaceIfLandingPad false, the marker only supplies the height; x and z
			// come from the caller, as when findSuitablePlace moves a pad to a searched position.
			if (!getNewPlaceIfLandingPad)
			{
				pos.x = x;
				pos.z = y;
			}

			b.transform.position = pos;
		}
		else
		{
			var pos = getAlignedBuildingPos(b, new Vector2(x, y));
			b.transform.position = new Vector3(pos.x, 0, pos.y);
		}
	}
	
	private bool m_freezed;
	private Transform m_playfieldPrefabTransform;
	private Transform m_unitsRootTransform;

	/// <summary>
	/// Freezing hides the terrain, building and unit roots, and unfreezing shows them again. The
	/// setter passes the old value to SetActive, so setting true deactivates the roots and setting
	/// false activates them. Setting the current value returns early. The three transforms are
	/// assigned in initialize.
	/// </summary>
	public bool freezed
	{
		get { return m_freezed; }
		set
		{
			if (m_freezed == value)
				return;

			m_playfieldPrefabTransform.gameObject.SetActive(m_freezed);
			m_buildingsRootTransform.gameObject.SetActive(m_freezed);
			m_unitsRootTransform.gameObject.SetActive(m_freezed);

			m_freezed = value;
		}
	}

	// Handles initial placement of all buildings and landing pads in a newly initialized playfield. Homebase only? Called by GameController.initialize.
	// If calledFromEditorGui is true, do a generic clean reset of buildings.  If calledFromEditorGui is false, do fancy switch to a new playerprofile where
	// all troop levels must match the player profile's buildings and pads.  There is currently no other way to initialize the Playfield so I am baking this in for now...
	public void	initialize( PlayfieldSaveLoadData playfieldSaveLoadData, bool calledFromEditorGui )
	{
		// Replaces the scene: it tears down old buildings, shadows and environment, marks the grid
		// invalid so LateUpdate rebuilds it, then loads terrain and creates each saved building.
		// Passing null loads the PlayfieldDataController's stored data.
		m_planet = Singleton<GameController>.instance.activePlanet;

		Profiler perfProfiler = Profiler.start( "Playfield.initialize" );
		BasicSingleton<PlayfieldCameraController>.clear();

		// Runs before invalidate and before any building is created, so no old building or
		// dropzone survives into the new grid.
		cleanUp(false);
		Singleton<BasicShadowManager>.instance.cleanUp();
		invalidate();

		if( playfieldSaveLoadData == null )
			playfieldSaveLoadData = Singleton<PlayfieldDataController>.instance.playfieldData.m_playfieldSaveLoadData;

		// An empty terrain prefab name skips terrain creation; m_playfieldPrefabTransform is then
		// left as it was, which matters to the freezed setter.
		if (playfieldSaveLoadData.m_terrainPrefabName.Length > 0)
		{
			m_playfieldPrefabTransform = CWScene<PlanetRoot>.instance.playfieldNode;
			GameObject playfield = Singleton<CWFactory>.instance.create(playfieldSaveLoadData.m_terrainPrefabName);

			if (playfield != null)
			{
				playfield.transform.SetParent(m_playfieldPrefabTransform);

				var terrain = playfield.GetComponent<CWTerrain>();
				if(terrain)
				{
					Singleton<BasicShadowManager>.instance.setGlobalColor(terrain.m_shadowColor);
				}
			}
		}

		m_buildingsRootTransform = CWScene<PlanetRoot>.instance.buildingsNode;
		m_unitsRootTransform = CWScene<PlanetRoot>.instance.unitsNode;
		bool isHomeBase = Singleton<GameController>.instance.isAtHomeBase();
		// Counts landing pads in save-data order and pairs pad n with player profile unit n. It
		// advances only when a pad is actually given a marker index.
		int landingPadIdx = 0;

		PSLog.Log( PSLog.FileFlag.Game, PSLog.Level.Normal, "  {0}ms: starting buildings, count {1}", perfProfiler.elapsedTime, playfieldSaveLoadData.m_buildingData.Count );
		for( int i = 0; i < playfieldSaveLoadData.m_buildingData.Count; ++i )
		{
			PlayfieldSaveLoadData.sBuildingData buildingData = playfieldSaveLoadData.m_buildingData[i];

            string buildingPrefabClass = CWUtil.getPrefabBaseClassName( buildingData.PrefabName );
			int buildingLevel = buildingData.Level;

            // Hack to fix crash if state was saved badly and a building (specialized for homebase) is "upgraded" by user, then app restart.
            if( isHomeBase && Singleton<CWFactory>.instance.isMine(buildingPrefabClass) && !calledFromEditorGui) // TRUE when called from MainMenuGuiController (both on start and on exit), we don't want to fix playerprofile then.
            {
                // At the home base, outside the editor, a mine's saved level is overwritten by the
                // player's unit descriptor level whenever the two differ.
                UnitTypeDescriptor mineUnitTypeDescriptor = PrefabSingleton<Player>.instance.getUnitTypeDescriptor ( buildingPrefabClass );
				if( mineUnitTypeDescriptor != null && buildingLevel != mineUnitTypeDescriptor.m_level ) // Must do this only for initial creation of homebase.
				{
                    Debug.LogWarningFormat( "initialise: HomeBase mine {0} level {1} did not match player mine {0} level {2}. Replacing now.", buildingPrefabClass, buildingLevel, mineUnitTypeDescriptor.m_level );
                    buildingLevel = mineUnitTypeDescriptor.m_level;
                }
            }

            // Obstacle prefab names are rebuilt from the class name plus level, e.g. "Rock" at
            // level 2 gives "Rock_2", and then mapped to a terrain-specific prefab for the current
            // CWTerrain type.
            if (Singleton<CWFactory>.instance.isObstacle(buildingPrefabClass))
            {
                buildingPrefabClass = Singleton<GameData>.instance.getObstaclePrefabNameByTerrainType(buildingPrefabClass + "_" + buildingLevel.ToString(),
                        BasicSingleton<CWTerrain>.m_instance.m_type);
            }

            // Only pads that still have a matching profile unit are corrected; pads beyond the
            // profile's unit count keep their saved level.
            if( isHomeBase && buildingPrefabClass.Contains("Landing_pad_") && landingPadIdx < PrefabSingleton<Player>.instance.m_playerProfile.units.Count )
            {
				// If we made the enemy homebase placeholder profile by selecting the RESPAWN target (EditorOverrideUnitTypes == true here), we must avoid the code below.
                // Otherwise the buildingLevel GUMP stored in the Playfield file will be silently overridden by player profile version, and also build a new hero part if <= 0.
                UnitData playerProfileUnit = PrefabSingleton<Player>.instance.m_playerProfile.units[landingPadIdx];
                // A missing profile unit, or a pad level of 0, skips creating this pad entirely.
                // The skip happens before landingPadIdx is advanced, so the next saved pad is
                // matched against the same profile unit.
                if (playerProfileUnit == null || playerProfileUnit.landingpadlevel == 0)
                    continue;

                if (buildingLevel != playerProfileUnit.landingpadlevel)
                    Debug.LogWarningFormat("Player profile unit #{0} level is {1}, but serialized building has {2}. Correcting.",
						landingPadIdx, playerProfileUnit.landingpadlevel, buildingLevel);
                buildingLevel = playerProfileUnit.landingpadlevel;
            }

            // The prefab is always created at level 1 or higher, while m_level below keeps the raw
            // value. A saved level 0 therefore creates a level-1 prefab whose m_level is 0.
            var building_only_level = Mathf.Max( 1, buildingLevel );
			var building = createBuildingForGrid( buildingPrefabClass, building_only_level );

			if( building == null )
				continue;

			var buildingInst = building.GetComponent<Building>();
			if (buildingInst)
			{
                // FillEconomy runs after m_level is set, so it sees the corrected level rather
                // than the prefab's.
                buildingInst.m_level = buildingLevel;
                buildingInst.FillEconomy();

				if( buildingInst.m_miner != null )
					buildingInst.m_miner.m_lastMiningTimeUtc = buildingData.MinerLastCollected;

				if (buildingInst.m_landingPadComponent != null)
				{
					// Space ports use HeroMarker.staticIndex; every other pad takes the next
					// sequential index, 0, 1, 2, …
					if (buildingInst.m_specialBuildingType == Building.eSpecialBuildingType.SpacePort)
						buildingInst.m_landingPadComponent.m_markerIndex = HeroMarker.staticIndex;
					else
						buildingInst.m_landingPadComponent.m_markerIndex = landingPadIdx++;

                    if (isHomeBase)
						buildingInst.m_landingPadComponent.attachToTroop();
                }

				// Passing true puts pads and the space port on their markers regardless of the
				// saved coordinates; other buildings use the saved PosX/PosY.
				setBuildingPos(buildingInst, buildingData.PosX, buildingData.PosY, true);
				building.transform.SetParent(m_buildingsRootTransform);

				if( Singleton<GameController>.instance.activePlanet != null && isHomeBase )
				{
					// let's start the upgrade scene directly
					var pd = Singleton<GameController>.instance.activePlanet.data;

					if( pd != null )
					{
						// currentlyBuilding holds the save-data index of the building under
						// upgrade, so the loop index i picks it out and its timed upgrade resumes
						// from the stored start time.
						if( pd.currentlyBuilding == i )
						{
							buildingInst.startTimedUpgrade(TimeUtil.ConvertUnixToDateTime(pd.upgradeStarted), true );
							buildingInst.addScaff(false);
						}
					}
				}
			}
		}
		PSLog.Log( PSLog.FileFlag.Game, PSLog.Level.Normal, "  {0}ms: finished buildings", perfProfiler.elapsedTime );

		// Special buildings and storage limits can only be computed after every building exists,
		// so this runs once after the loop.
		if( isHomeBase )
		{
			collectSpecialBuildings();

			PrefabSingleton<Player>.instance.calculateMaxStorages();

            if (ResourceHUDScreenController.instance)
                ResourceHUDScreenController.instance.setRefresh(true);
		}

		// Handling the case of homebase has been raided.
		Player.eHomeBaseRaidMode homeBaseRaidMode = Player.eHomeBaseRaidMode.NotRaided;
		// A confirmed raid damages every building that has a BuildingController, skipping space
		// ports, nature and landing pads. Total destruction sets HP to 0; a partial raid rolls a
		// random HP.
		if (isHomeBase)
		{
            // This basically just puts the decision where it's needed, so we can fake the playerprofile response before it's committed server-side (feels better)
			if( (homeBaseRaidMode = PrefabSingleton<Player>.instance.confirmIfHomeBaseWasRaided()) != Player.eHomeBaseRaidMode.NotRaided )
			{
                PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Homebase raided, destroying buildings");
                foreach (Building building in m_buildings)
				{
					if (building == null || building.m_specialBuildingType == Building.eSpecialBuildingType.SpacePort || building.m_specialBuildingType == Building.eSpecialBuildingType.Nature || building.m_landingPadComponent != null)
						continue;

					var bctlr = building.GetComponent<BuildingController>();
					if( bctlr != null )
					{
						if (homeBaseRaidMode == Player.eHomeBaseRaidMode.TotalDestruction)
						{
							building.curHP = 0;
						}
						else // P.eHBRM.Partial
						{
                            // The roll covers -0.5×max to 1.5×max and is clamped to 0..max. That
                            // gives about 25% at 0 HP, about 25% at full HP, and the rest spread
                            // evenly between. With max 1000, a roll of -200 becomes 0 and a roll
                            // of 1300 becomes 1000.
                            building.curHP = Mathf.Clamp(UnityEngine.Random.Range(building.m_maxHP * -0.5f, building.m_maxHP * 1.5f), 0, building.m_maxHP);
                        }
                    }
                }
			}

			// Consumes the static flag once, resetting it so the next initialize does not see it
			// again.
			if (Singleton<GameController>.instance.activePlanet.isResourceBase() &&
				Singleton<GameController>.instance.activePlanet.GetPlanetOwnerType() == ePlanetOwnerType.Me &&
				rebuildBaseOnNextOpen == true)
			{
				homeBaseRaidMode = Player.eHomeBaseRaidMode.TotalDestruction;
				rebuildBaseOnNextOpen = false;
			}
		}

		PSLog.Log( PSLog.FileFlag.Game, PSLog.Level.Normal, "  {0}ms: GameController.instance.gcp.startProcessing start", perfProfiler.elapsedTime );
		// Runs after all buildings exist and after any raid damage is applied.
		Singleton<GameController>.instance.gcp.startProcessing();
		PSLog.Log( PSLog.FileFlag.Game, PSLog.Level.Normal, "  {0}ms: GameController.instance.gcp.startProcessing finished", perfProfiler.elapsedTime );

		m_isInited = true;


		PSLog.Log( PSLog.FileFlag.Game, PSLog.Level.Normal, "playfield.initialize finished in {0}ms", perfProfiler.stop() );

	}

	/// <summary>
	/// Plays the repairs-completed sound only when no building with a BuildingController is still
	/// rebuilding; the first building found rebuilding returns early and no sound plays.
	/// </summary>
	public void checkAllRebuildComplete()
	{
		foreach(var building in m_buildings.Where(x => x != null))
		{
			var bc = building.GetComponent<BuildingController>();
			if( bc == null )
                continue;

            if( bc.isRebuilding() )
                return;
		}
		CWUtil.playSoundGroup("GUI/Homebase/Repairs completed", 0f, null);
	}

	/// <summary>
	/// Marks the grid stale; the next LateUpdate calls generateGrid, which rebuilds everything from
	/// the scene.
	/// </summary>
	public void invalidate()
	{
		m_isValid = false;
	}

	// yes it is needed because my decal needs instantiation as a child for each building that has a highlight
	public GameObject createBuildingForGrid(string prefabClass, int level )
	{
		// Creates the building through the factory. For moveable buildings it also attaches a
		// Grid_Decal prefab as a child, so the decal follows the building as it moves.
		var building = Singleton<CWFactory>.instance.create(prefabClass, level );

		if (building)
		{
			var bc = building.GetComponent<Building>();
			if (bc && bc.m_isMoveable)
			{
				// The grid decal needs to move and stretch over all the cells that building
				// occupies.  So we add it as a child to the building, and use offset models.
				// Big models have multiply self-similar decals stretched as needed

				int decalSize = bc.m_playfieldObstacle.m_cellHeight;
				// The decal prefab holds one child per footprint, named like "3x3". The size comes
				// from m_cellHeight only, so footprints are treated as square. When no child
				// matches, m_gridDecal is not set.
				GameObject decalPrefab = Resources.Load<GameObject>( "Prefabs/GUI/Grid_Decal" );
				GameObject decal = (GameObject)Instantiate( decalPrefab );
				decal.transform.SetParent( building.transform );
				decal.transform.localPosition = Vector3.zero;

				Transform childDecal = decal.transform.FindChild(decalSize + "x" + decalSize);
				if (childDecal != null)
				{
					bc.m_gridDecal = childDecal.gameObject;
					bc.m_gridDecal.SetActive(true);
					bc.showBuildingGrid(false);
					bc.showMoveArrows(false);
				}

				bc.m_shadows = bc.GetComponentsInChildren<BasicShadow>();
			}
		}

		return building;
	}

	/// <summary>
	/// Rebuilds the player's special-building references from every building in m_buildings, then
	/// recomputes storage capacity. Outside the home base it does nothing.
	/// </summary>
	public void collectSpecialBuildings()
	{
        if ( !Singleton<GameController>.instance.isAtHomeBase() )
            return;

		PrefabSingleton<Player>.instance.clearSpecialBuildings();
		foreach (var building in m_buildings)
		{
			PrefabSingleton<Player>.instance.setSpecialBuilding(building);
		}

		PrefabSingleton<Player>.instance.calculateMaxStorages();
	}

	/// <summary>
	/// Creates a building and gives it a place, but leaves it off the grid; ReallyStartBuild
	/// registers its obstacle. Returns null when the prefab has no Building or when no free place
	/// is found.
	/// </summary>
	public Building build(string prefab, int forceLevel = 1)
	{
		var buildingGameObject = createBuildingForGrid( prefab, forceLevel );

		if (buildingGameObject == null)
			return null;

		var building = buildingGameObject.GetComponent<Building>();

		if (building == null)
			return null;

		if (m_buildingsRootTransform != null)
		{
			buildingGameObject.transform.SetParent(m_buildingsRootTransform);
		}

		if (building.m_landingPadComponent != null)
		{
			// The new pad takes one above the highest index among existing non-hero pads. For
			// example, pads 0, 1 and 3 give 4, and no pads gives 0.
			int highestLandingPadIndex = -1;
			foreach(var landingPad in m_landingPadComponents)
			{
				if(landingPad == null || landingPad.m_markerIndex == HeroMarker.staticIndex)
					continue;

				highestLandingPadIndex = Mathf.Max (highestLandingPadIndex, landingPad.m_markerIndex);
			}

			building.m_landingPadComponent.m_markerIndex = highestLandingPadIndex + 1;
			building.m_landingPadComponent.attachToTroop();
		}
		else
		{
			// The search starts from the first HQ found, or from the building's own position when
			// there is no HQ.
			UnityEngine.Vector2 pos = building.position;

			// Get HQ position as initial pos
			foreach (var b in m_buildings)
			{
				if (b != null && b.m_specialBuildingType == Building.eSpecialBuildingType.Hq)
				{
					pos = b.position;
					break;
				}
			}

			// Searches square rings up to 200 cells out; on failure it shows the base-full message
			// and destroys the new object.
			if (!findSuitablePlace(building, 200, pos))
			{
				SystemMessages.showErrorMessageAt(SystemMessages.baseIsFullTerm, SystemMessages.Location.NonBattle);
				Debug.LogErrorFormat( "Could not find suitable place for {0}! Starting transform {1}, {2}", prefab,  building.transform.localPosition.x, building.transform.localPosition.z );

				Destroy(buildingGameObject);
				return null;
			}
		}

		return building;
	}

	/// <summary>
	/// Commits a placed building. It drops it if it is selected, writes its footprint into the grid
	/// at once, updates special buildings, then either starts a timed build or finishes it
	/// immediately with a message.
	/// </summary>
	public void ReallyStartBuild(bool timedUpgrade, int forceLevel, Building building)
	{
		if (getSelectedBuilding() == building)
			BasicSingleton<PlayfieldPlayerController>.instance.dropSelectedBuilding(false);

		registerObstacle(building.m_playfieldObstacle, true);

		// A new timed build at level 1 starts from m_level 0; mines keep their level.
		if( timedUpgrade && forceLevel == 1 && building.m_specialBuildingType != Building.eSpecialBuildingType.Mine )
			building.m_level = 0;

		// Update special buildings
		collectSpecialBuildings();

		if (timedUpgrade)
		{
			building.startTimedUpgrade(DateTime.UtcNow, false);
			building.addScaff(true);
		}
		else
		{
			if (building.m_upgradeTypeInProgess == Building.eUpgradeProcessType.NotBoughtYet)
				building.m_upgradeTypeInProgess = Building.eUpgradeProcessType.None;

			SystemMessages.showMessageAt((building.hasWeapon) ? SystemMessages.buildTurretFinishedTerm : SystemMessages.buildFinishedTerm, SystemMessages.Location.EvenInBattle,
				null, CWUtil.getDisplayName(building.typeName), building.m_level);
		}

        if (ResourceHUDScreenController.instance)
            ResourceHUDScreenController.instance.setRefresh(false);

		m_aboutToBuy = null;
	}

	/// <summary>
	/// Tries placements in growing square rings around the rounded origin and takes the first
	/// aligned position whose footprint is all free. The tutorial and landing pads bypass the
	/// search. Returns false for a null building, a negative radius, or a missing
	/// PlayfieldObstacle.
	/// </summary>
	public bool findSuitablePlace(Building b, int maxRadius, Nullable<Vector2> explicitOrigin = null)
	{
		if (b == null || maxRadius < 0)
			return false;

		// The tutorial has its own findSuitablePlace function.
		if (Singleton<StoryController>.instance.isInTutorialMode())
		{
			Vector2 BuildingPos = getAlignedBuildingPos(b, Singleton<StoryController>.instance.findSuitablePlace(b));
			setBuildingPos(b, BuildingPos.x, BuildingPos.y, true);
			return true;
		}

		if (b.m_landingPadComponent != null)
		{
			setBuildingPos(b, 0f, 0f, true);
			return true;
		}

		// Without an explicit origin, the search starts at world (0, 0). The origin is rounded to
		// whole units, e.g. (3.6, -1.2) becomes (4, -1).
		Vector2 origin = explicitOrigin ?? Vector2.zero;
		origin.x = Mathf.RoundToInt( origin.x );
		origin.y = Mathf.RoundToInt( origin.y );

		PlayfieldObstacle obstacle = b.GetComponent<PlayfieldObstacle>();

		if (obstacle == null)
			return false;

		// Ring 0 tests only the origin. Ring r tests the 8r cells on the border of the
		// (2r+1)-square, e.g. 8 cells for r = 1 and 16 for r = 2. maxRadius 200 therefore tries
		// rings 0..199.
		for (int radius = 0; radius < maxRadius; radius++)
		{
			for (int y = -radius; y <= radius; y++)
			{
				for (int x = -radius; x <= radius; x++)
				{
					// Skips cells inside the square, which earlier, smaller rings have already
					// tested.
					if (radius != 0 && y != -radius && y != radius && x != -radius && x != radius)
						continue;

					// Several offsets can round to the same aligned position after parity
					// snapping, so some positions are tested more than once.
					var pos = getAlignedBuildingPos(b, new Vector2(origin.x + x, origin.y + y));
					if (isFreeCells(pos, obstacle.m_cellWidth, obstacle.m_cellHeight))
					{
						setBuildingPos(b, pos.x, pos.y, false);
						return true;
					}
				}
			}
		}

		return false;
	}

	// Homebase only
	public int getBuildingAmount(string typeName)
	{
		// Counts by typeName over m_activeBuildings only, so buildings removed through
		// removeActiveBuilding are not counted.
		int count = 0;
		foreach (var building in m_activeBuildings)
		{
			if (building.typeName == typeName)
				++count;
		}
		return count;
	}

	/// <summary>
	/// Only the first selected unit-upgrader building is used. If the player has no descriptor for
	/// the prefab type, nothing starts.
	/// </summary>
	public void researchCenterStartUnitUpgrade(string prefabTypeName, bool timedUpgrade)
	{
		foreach(var building in m_activeBuildings)
		{
			if( building == null || !building.isSelected || !building.isUnitUpgraderBuilding() )
				continue;

			building.m_upgradingUnitTypeDescriptor = PrefabSingleton<Player>.instance.getUnitTypeDescriptor(prefabTypeName);

			if (building.m_upgradingUnitTypeDescriptor == null)
				break;

			building.m_upgradingUnitTypeDescriptor.startUpgrade(timedUpgrade);

			if (timedUpgrade)
			{
				building.startTimedUnitUpgrade();
			}

			break;
		}
	}

	/// <summary>
	/// Loads the unit into the troop of the first selected landing pad that has one. A timed load
	/// also starts the building's load timer before the display refresh.
	/// </summary>
	public void landingPadStartUnitLoad(string prefabTypeName, bool timedUpgrade)
	{
		foreach(var building in m_activeBuildings)
		{
			if (building == null || !building.isSelected || building.m_landingPadComponent == null || building.m_landingPadComponent.m_troop == null)
				continue;

			building.m_landingPadComponent.m_troop.load(prefabTypeName, timedUpgrade);

			if (timedUpgrade)
			{
				building.startTimedUnitLoad();
			}

			building.m_landingPadComponent.updateDisplay();

			break;
		}

	}

	/// <summary>
	/// Adds to both building lists. Pads also go into m_landingPadComponents, which build,
	/// spawnHero and the troop routines read.
	/// </summary>
	public void registerBuilding(Building building)
	{
		m_buildings.Add(building);
		m_activeBuildings.Add(building);
		if (building != null && building.m_landingPadComponent != null)
			m_landingPadComponents.Add(building.m_landingPadComponent);
	}

	/// <summary>
	/// Also removes the building's obstacle from the pending list, so LateUpdate won't write cells
	/// for a building that is gone.
	/// </summary>
	public void unregisterBuilding(Building building)
	{
		if (building == null)
			return;
		m_buildings.Remove(building);
		m_obstaclesToResolve.Remove(building.m_playfieldObstacle);
		m_activeBuildings.Remove(building);
		if (building != null && building.m_landingPadComponent != null)
			m_landingPadComponents.Remove(building.m_landingPadComponent);
	}

	public void removeActiveBuilding(Building building)
	{
		m_activeBuildings.Remove(building);
	}

	/// <summary>
	/// Nearest living, attackable building by squared distance; returns null when none qualifies.
	/// </summary>
	public Building findClosestBuilding(Vector2 pos)
	{
		var minDistance = Mathf.Infinity;
		Building closest = null;

		foreach (var building in m_activeBuildings)
		{
			if (!building.isAlive || !building.m_attackable)
				continue;

			var distanceSqr = (building.position - pos).sqrMagnitude;
			if (minDistance > distanceSqr)
			{
				closest = building;
				minDistance = distanceSqr;
			}
		}

		return closest;
	}

	/// <summary>
	/// Returns the first active building whose obstacle shape contains pos, in list order.
	/// </summary>
	public Building findBuilding(Vector2 pos)
	{
		foreach (var building in m_activeBuildings)
		{
			if (building == null || building.m_playfieldObstacle == null)
				continue;

			if (building.m_playfieldObstacle.contains(pos))
				return building;
		}

		return null;
	}

	/// <summary>
	/// Looks up the cell's stored id and matches it against building ids. A free cell (0) or
	/// outside cell (-999) matches only a building that has that id.
	/// </summary>
	public Building findBuildingOnGrid(Vector2 pos)
	{
		int id = getCellAt(pos);
		return m_activeBuildings.Find(
			delegate(Building x)
			{
				return x.id == id;
			});
	}

	/// <summary>
	/// Destroys active buildings first, then everything in m_buildings, so registered buildings
	/// that are no longer active are destroyed too. Pad registrations are dropped last.
	/// </summary>
	public void destroyBuildings()
	{
		EnhancedBuildingPopup.detach();

		clearSelectedBuilding();

		foreach (var building in m_activeBuildings)
		{
			if (building != null)
			{
				building.gameObject.SetActive(false); // out of FindObjectsOfType now: the next base's graph is built before the frame ends
                Destroy(building.gameObject);
			}
		}

		m_activeBuildings.Clear();

		foreach (var building in m_buildings)
		{
			if (building != null)
			{
				building.gameObject.SetActive(false);
				Destroy(building.gameObject);
			}
		}
		m_buildings.Clear();

		m_landingPadComponents.Clear();
	}

	/// <summary>
	/// GetComponentsInChildren includes playfieldNode itself and inactive children. Every transform
	/// not named "PlayfieldPrefab" is destroyed.
	/// </summary>
	private void destroyEnvironment()
	{
		if( CWScene<PlanetRoot>.instance.playfieldNode != null )
		{
			var children = CWScene<PlanetRoot>.instance.playfieldNode.GetComponentsInChildren<Transform>( true );
			foreach( Transform t in children )
			{
				if( t.name != "PlayfieldPrefab" )
					Destroy( t.gameObject );
			}
		}
	}

	/// <summary>
	/// Destroys the first selected building in each list. Unity runs Destroy at the end of the
	/// frame, so a building present in both lists is still found in the second pass, where its
	/// footprint cells are reset to 0.
	/// </summary>
	public void removeSelectedBuilding()
	{
		Building selectedActiveBuilding = null;

		foreach (var building in m_activeBuildings)
		{
			if (building == null || !building.isSelected)
				continue;

			EnhancedBuildingPopup.detach();

			if (building.m_landingPadComponent != null)
			{
				m_landingPadComponents.Remove(building.m_landingPadComponent);
			}

			Destroy(building.gameObject);
			selectedActiveBuilding = building;
			break;
		}
		if (selectedActiveBuilding != null)
		{
			m_activeBuildings.Remove(selectedActiveBuilding);
		}

		Building selectedBuilding = null;

		foreach (var building in m_buildings)
		{
			if (building == null || !building.isSelected)
				continue;

			EnhancedBuildingPopup.detach();

			if (building.m_landingPadComponent != null)
			{
				m_landingPadComponents.Remove(building.m_landingPadComponent);
			}

			Destroy(building.gameObject);
			selectedBuilding = building;
			break;
		}

		if (selectedBuilding != null)
		{
			setCellsAt(selectedBuilding.position, selectedBuilding.m_playfieldObstacle.m_cellWidth, selectedBuilding.m_playfieldObstacle.m_cellHeight, 0);
			m_buildings.Remove(selectedBuilding);
		}
	}

	/// <summary>
	/// Frees the footprint cells and rebuilds the grid mesh before the object is destroyed, while
	/// its transform still gives the right position.
	/// </summary>
	public void removeBuilding(Building b)
	{
		EnhancedBuildingPopup.detach();

		unregisterObstacle( b.m_playfieldObstacle );

		if (b.m_landingPadComponent != null)
		{
			m_landingPadComponents.Remove(b.m_landingPadComponent);
		}

		Destroy(b.gameObject);
		m_buildings.Remove(b);
		m_activeBuildings.Remove(b);
	}

	/// <summary>
	/// b is the building being replaced, so its m_level + 1 equals the new level only after a
	/// one-step upgrade. For example, level 2 upgraded to 3 reports progress 3. Architect
	/// increments on every call.
	/// </summary>
	private void CheckAchievements(Building b)
	{
		if (b.typeName.Contains("Command_centre"))
		{
			PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.Starlord).SetProgress(b.m_level + 1);
			PrefabSingleton<Player>.instance.OnRankStatChange();
		}

		if(	b.typeName.Contains("Iridium_vault"))
		{
			PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.SpaceTycoon).SetProgress(b.m_level + 1);
		}

		if(	b.typeName.Contains("Barracks"))
		{
			PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.BrothersInArms).SetProgress(b.m_level + 1);
		}

		if (b.typeName.Contains("Factory"))
        {
            PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.MetalWarrior).SetProgress(b.m_level + 1);
        }
        PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.Architect).Increment(1);
	}

	/// <summary>
	/// Replaces a building with the same type at the next level, or at forceLevel. It returns null
	/// when no level is forced and the building has no more levels, or when the switch fails.
	/// </summary>
	public Building buildingLevelUp(Building b, int? forceLevel, bool showSystemMessage)
	{
		setSelectedBuildingDrop(false);

		if (forceLevel == null && !b.hasMoreLevels())
			return null;

		// A building that isn't selected has its footprint cleared here, and switchBuilding writes
		// the new footprint back at once. A selected building is re-selected instead.
		if (!b.isSelected)
		{
			unregisterObstacle(b.m_playfieldObstacle);
		}

		int level = forceLevel != null ? forceLevel.Value : b.m_level + 1;
		Building newBuilding = switchBuilding(b, b.typeName, level);

		if (Singleton<GameController>.instance.isAtHomeBase())
		{
			// Update special buildings
			collectSpecialBuildings();
			CheckAchievements(b);
		}

		// Show system message for the upgrade
		if (showSystemMessage)
		{
			SystemMessages.showMessageAt(SystemMessages.upgradeFinishedTerm, SystemMessages.Location.EvenInBattle,
				null, CWUtil.getDisplayName(b.typeName), level);
		}

        if (ResourceHUDScreenController.instance)
            ResourceHUDScreenController.instance.setRefresh(false);

		return newBuilding;
	}

	public void editorLevelMod(int levelMod)
	{
		var selectedBuilding = getSelectedBuilding();
		if (selectedBuilding)
			switchBuilding(selectedBuilding, selectedBuilding.typeName, selectedBuilding.m_level + levelMod );
	}

	/// <summary>
	/// Creates the replacement before removing the original, so a failed create leaves the original
	/// in place. The new object inherits the position, marker index, mining time and selection
	/// state.
	/// </summary>
	public Building switchBuilding(Building original, string prefab, int? level = null)
	{
		if (original == null || string.IsNullOrEmpty(prefab))
			return null;

		int actuallevel = level != null ? level.Value : original.m_level;

		GameObject newObject = createBuildingForGrid(prefab, actuallevel);

		if (newObject == null)
			return null;
		
		var transf = original.transform;

		// Read before removeBuilding destroys the original. Non-pads get -1 and buildings without
		// a miner get DateTime tick 0.
		int prevLandingPadIndex = original.m_landingPadComponent != null ? original.m_landingPadComponent.m_markerIndex : -1;

		DateTime lastMiningTimeUtc = original.m_miner != null ? original.m_miner.m_lastMiningTimeUtc : new DateTime(0);

		removeBuilding(original);

		newObject.transform.position = transf.position;
		Building buildingInst = newObject.GetComponentInChildren<Building>();

		if (buildingInst != null)
		{
			if (buildingInst.m_landingPadComponent != null)
			{
				buildingInst.m_landingPadComponent.m_markerIndex = prevLandingPadIndex;
				buildingInst.m_landingPadComponent.attachToTroop();
			}

			if (buildingInst.m_miner != null)
			{
				buildingInst.m_miner.m_lastMiningTimeUtc = lastMiningTimeUtc;
			}

			// A selected original hands its selection to the replacement and stays off the grid;
			// otherwise the replacement's footprint is written at once.
			if (original.isSelected)
			{
				BasicSingleton<PlayfieldPlayerController>.instance.selectBuilding(buildingInst, false);
				buildingInst.setSelected();
			}
			else
			{
				registerObstacle(buildingInst.m_playfieldObstacle, true);
			}

			buildingInst.setParticlesToLocalSpace(true);
		}

		newObject.transform.SetParent(m_buildingsRootTransform);

		if (Singleton<GameController>.instance.isAtHomeBase())
		{
			// Update special buildings
			collectSpecialBuildings();
		}

		return buildingInst;
	}

	/// <summary>
	/// Levels up every mine of the given type. The old level is the highest level among them. At
	/// the home base, the player's descriptor level replaces newLevel, and a missing descriptor
	/// aborts the call.
	/// </summary>
	public void minesLevelUp(string upgradedUnitBaseType, int newLevel, bool showSystemMessage)
	{
		int oldLevel = 0;		// Level of mines before levelup.

		List<Building> mines = new List<Building>();

		foreach (var building in m_buildings)
		{
			if (building.m_specialBuildingType == Building.eSpecialBuildingType.Mine && building.typeName == upgradedUnitBaseType)
			{
				mines.Add(building);
				// Find oldLevel before we change it.
				oldLevel = Mathf.Max(building.m_level, oldLevel);
			}
		}

		if (Singleton<GameController>.instance.activePlanet.isHomeBase())
		{
			UnitTypeDescriptor upgradeType = PrefabSingleton<Player>.instance.getUnitTypeDescriptor (upgradedUnitBaseType);
			if (upgradeType == null) {
				return;
			}

			newLevel = upgradeType.m_level;
		}
		
		// A negative level means one above the current highest, e.g. mines at levels 2 and 3 go to
		// 4.
		if (newLevel < 0)
		{
			newLevel = oldLevel + 1; // m_level starts from zero.
		}

		foreach (var building in mines)
		{
			buildingLevelUp (building, newLevel, false);
		}
	}

	/// <summary>
	/// Hides the selector, deselects every selected active building and deletes its highlight
	/// decal, then fades the grid out. Returns true if any building was selected.
	/// </summary>
	public bool clearSelectedBuilding()
	{
		if (buildingSelector != null)
			buildingSelector.hide(true);

		bool ret = false;

		foreach (var building in m_activeBuildings)
		{
			if (building != null && building.isSelected)
			{
				EnhancedBuildingPopup.detach();

				building.isSelected = false;

				building.setParticlesToLocalSpace(false);

				ret = true;

				// Remove grid highight decal
				var buildingHighlight = building.GetComponentInChildren<BuildingHighlight>();
				if (buildingHighlight)
				{
					Destroy(buildingHighlight.gameObject);
				}
			}
		}

		setGridVisible(false);
		return ret;
	}

	/// <summary>
	/// Before leaving for the galaxy map, a building still being moved is put back at its original
	/// spot if its current spot is not free. Its footprint is then written with its id.
	/// </summary>
	public void onGotoGalaxyMap()
	{
		var selectedBuilding = getSelectedBuilding();
		if (selectedBuilding != null)
		{
			Vector2 newPos = new Vector2(selectedBuilding.transform.position.x, selectedBuilding.transform.position.z);

      		if (!isBuildingPosValid(selectedBuilding, newPos))
      		{
                var oriPos = new Vector3(selectedBuilding.moveOriPos.x, 0, selectedBuilding.moveOriPos.y);
                selectedBuilding.transform.position = oriPos;
            }
			
            setCellsAt(new Vector2(selectedBuilding.m_playfieldObstacle.transform.position.x, selectedBuilding.m_playfieldObstacle.transform.position.z),
              selectedBuilding.m_playfieldObstacle.m_cellWidth, selectedBuilding.m_playfieldObstacle.m_cellHeight, selectedBuilding.id);
			clearSelectedBuilding();
            BasicSingleton<PlayfieldPlayerController>.instance.setSelectedColor(selectedBuilding.m_gridDecal, Color.white);
        }

		gridHide();
	}

    /// <summary>
    /// Snaps a position so the footprint lines up with cell edges: odd-width footprints get odd
    /// centres and even ones get even centres, with x and z handled separately. Truncation to int
    /// comes first. For example, width 3 at x 4 gives 5, width 2 at x 5 gives 6, and width 2 at x
    /// -3 gives -2.
    /// </summary>
    public static Vector2 getAlignedBuildingPos(Building b, Vector2 pos)
    {
        var obstacle = b.GetComponent<PlayfieldObstacle>();
        if (obstacle == null)
            return new Vector2(0, 0);

		int x = (int)pos.x;
		int z = (int)pos.y;

		// C# % keeps the sign, so for negative x a remainder of -1 also counts as odd.
		if( ((obstacle.m_cellWidth % 2 == 0) && (x%2 != 0)) || ((obstacle.m_cellWidth % 2 != 0) && (x%2 == 0)) )
			x++;

		if( ((obstacle.m_cellHeight % 2 == 0) && (z%2 != 0)) || ((obstacle.m_cellHeight % 2 != 0) && (z%2 == 0)) )
			z++;

        return new Vector2(x, z);
    }

	/// <summary>
	/// Finishes a move: it checks the new spot, optionally plays a deselect, success or fail sound,
	/// and reverts invalid spots to moveOriPos. It then writes the footprint and queues the
	/// obstacle for LateUpdate.
	/// </summary>
	public void	setSelectedBuildingDrop(bool playDropSound)
	{
		var selectedBuilding = getSelectedBuilding();

		if (selectedBuilding == null)
			return;

		var pos = selectedBuilding.position;
        bool isValid = isBuildingPosValid(selectedBuilding, pos);

        if (playDropSound)
        {
            // An unchanged position plays the deselect sound even when the spot is not free.
            if (selectedBuilding.position == selectedBuilding.moveOriPos)
            {
                CWUtil.playSoundGroup("GUI/Homebase/Building deselect");
            }
            else if (isValid)
            {
                CWUtil.playSoundGroup("GUI/Homebase/Building relocated success");
            }
            else
            {
                CWUtil.playSoundGroup("GUI/Homebase/Building relocated fail");
            }
        }

		// Revert to ori position if invalid
		if (!isValid)
		{
			setBuildingNewPos(selectedBuilding, selectedBuilding.moveOriPos);
		}

		setCellsAt(new Vector2(selectedBuilding.m_playfieldObstacle.transform.position.x, selectedBuilding.m_playfieldObstacle.transform.position.z),
			selectedBuilding.m_playfieldObstacle.m_cellWidth, selectedBuilding.m_playfieldObstacle.m_cellHeight, selectedBuilding.id);

		// Queued rather than instant; registerObstacle skips obstacles already listed in either
		// list.
		registerObstacle(selectedBuilding.m_playfieldObstacle, false);

		var buildingHighlight = selectedBuilding.GetComponentInChildren<BuildingHighlight>();
		if(buildingHighlight)
			buildingHighlight.Revert();

		clearSelectedBuilding();

        BasicSingleton<PlayfieldPlayerController>.instance.setSelectedColor(selectedBuilding.m_gridDecal, Color.white);
	}

	/// <summary>
	/// Snaps the building to the aligned grid position, plays the snap sound only when the position
	/// actually changes, tints the decal green on free cells and red otherwise, and fades the grid
	/// in.
	/// </summary>
	public void	setBuildingNewPos(Building b, Vector2 newPos)
	{
		if (b == null || !b.m_isMoveable)
			return;

        // Align building to grid center
        var pos = getAlignedBuildingPos(b, newPos);

        // Apply position
        Vector3 p = new Vector3(pos.x, 0.0f, pos.y);

        if (b.transform.position.x != pos.x || b.transform.position.z != pos.y)
        {
            DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget("GUI/Homebase/Building relocation snap to grid");
        }

        b.transform.position = p;

        BasicSingleton<PlayfieldPlayerController>.instance.setSelectedColor(b.m_gridDecal, isBuildingPosValid(b, pos) ? Color.green : Color.red);
        setGridVisible(true);
    }

	/// <summary>
	/// Box test around the building centre with half-extents of cellWidth and cellHeight world
	/// units. With 2-unit cells, that box matches the footprint, e.g. a 3-wide building at x 5
	/// covers 2..8.
	/// </summary>
	public bool isBuildingInPos(Building building, Vector2 pos)
    {
        bool bPosOnBuilding = false;
        PlayfieldObstacle buildingObstacle = building.GetComponent<PlayfieldObstacle>();
        Vector3 center = building.transform.position;
        if (center.x - buildingObstacle.m_cellWidth <= pos.x && center.x + buildingObstacle.m_cellWidth >= pos.x &&
            center.z - buildingObstacle.m_cellHeight <= pos.y && center.z + buildingObstacle.m_cellHeight >= pos.y)
        {
            bPosOnBuilding = true;
        }
        return bPosOnBuilding;
    }

	/// <summary>
	/// Tests the building's full footprint at pos against the grid. The building's own cells count
	/// as taken, so it passes only when those cells are cleared first.
	/// </summary>
	private bool isBuildingPosValid(Building building, Vector2 pos)
    {
        return isFreeCells(pos, building.m_playfieldObstacle.m_cellWidth, building.m_playfieldObstacle.m_cellHeight);
    }

	public bool isSelectedBuilding()
	{
		return m_activeBuildings.Any(x => x != null && x.isSelected);
	}

    public void selectBuilding(Building building)
    {
        CWUtil.playSoundGroup("GUI/Homebase/Building select");

        if (buildingSelector != null)
            buildingSelector.set(building);
    }

    public List<Building> getActiveBuildings()
	{
		return m_activeBuildings;
	}

	public string getSelectedName()
	{
		Building b = getSelectedBuilding();

		return (b != null) ? b.name : string.Empty;
	}

	public Building	getSelectedBuilding()
	{
		return m_activeBuildings.Find(
			delegate(Building x)
			{
				return x != null && x.isSelected;
			});
	}

	/// <summary>
	/// Uses a strict &lt; radius; findBuildingsInRange below uses inclusive bounds.
	/// </summary>
	public bool anyBuildingsInRadius(Vector2 pos, float radius)
	{
		foreach (var building in m_activeBuildings)
		{
			if (building.isAlive && building.m_attackable && building.m_playfieldObstacle != null && building.distanceFrom(pos) < radius)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Keeps living, attackable buildings with an obstacle whose distance lies in [minRadius,
	/// maxRadius], both ends included.
	/// </summary>
	public List<Building> findBuildingsInRange(Vector2 pos, float minRadius, float maxRadius)
	{
		var buildingsInRange = new List<Building>();

		foreach (var building in m_activeBuildings)
		{
			float distance = building.distanceFrom(pos);
			if (building.isAlive && building.m_attackable && building.m_playfieldObstacle != null && distance <= maxRadius && distance >= minRadius)
			{
				buildingsInRange.Add(building);
			}
		}

		return buildingsInRange;
	}

	public List<Building> findBuildingsInRadius(Vector2 pos, float radius)
	{
		var buildingsInRadius = new List<Building>();

		foreach (var building in m_activeBuildings)
		{
			if (building.isAlive && building.m_attackable && building.m_playfieldObstacle != null && building.distanceFrom(pos) < radius)
			{
				buildingsInRadius.Add(building);
			}
		}

		return buildingsInRadius;
	}

	/// <summary>
	/// Draws the four edges of one cell's square at height 0, with pos as its lower-left corner.
	/// </summary>
	private void drawGizmoGridCell(Vector2 pos)
	{
		Gizmos.DrawLine(new Vector3(pos.x, 0.0f, pos.y),
			new Vector3(pos.x + cellSize, 0.0f, pos.y));
		Gizmos.DrawLine(new Vector3(pos.x + cellSize, 0.0f, pos.y),
			new Vector3(pos.x + cellSize, 0.0f, pos.y + cellSize));
		Gizmos.DrawLine(new Vector3(pos.x + cellSize, 0.0f, pos.y + cellSize),
			new Vector3(pos.x, 0.0f, pos.y + cellSize));
		Gizmos.DrawLine(new Vector3(pos.x, 0.0f, pos.y + cellSize),
			new Vector3(pos.x, 0.0f, pos.y));
	}

	/// <summary>
	/// Gizmo-only debug drawing of grid cells around a circle. It scans a (2·radius)² block of cell
	/// offsets centred on the cell under pos.
	/// </summary>
	public void gridVsCircleTest2( Vector2 pos, float r )
	{
		Gizmos.color = Color.white;

		Vector2	getGrid = pos - gridOrigo;
		int		radius = (int)(r + cellSize*4.0f);
		int		limit = radius*radius;
		int		totalCells = limit << 2;
		int		maxWidth = radius << 1;
		int		curGridX = (int)(getGrid.x / cellSize) + gridSize/2;
		int		curGridY = (int)(getGrid.y / cellSize) + gridSize/2;

		for (int i = 0; i < totalCells; ++i)
		{
			int	curX = (i % maxWidth) - radius;
			int	curY = (i / maxWidth) - radius;
			if (curX*curX + curY*curY <= radius)
			{
				drawGizmoGridCell( new Vector2( curGridX*cellSize + curX*cellSize - gridSize, curGridY*cellSize + curY*cellSize - gridSize) + gridOrigo);
			}
		}

		Gizmos.color = Color.cyan;
		GizmosExtra.GizmosDrawCircle(new Vector3(pos.x, 0.0f, pos.y), Vector3.up, r, 60);
	}

	// Draws the grid cells that overlap the circle; returns false if the circle is outside the grid.
	public bool gridVsCircleTest( Vector2 pos, float radius )
	{
		// Returns false without drawing when no grid exists yet, or when the scan's corner cell
		// falls outside the grid.
		if (m_grid == null)
			return false;

		float	effectiveRadius= radius + 1.0f;
		Vector2 getGrid = pos - gridOrigo;
		int width = (int)effectiveRadius;
		int height = (int)effectiveRadius;
		// A position that isn't a whole number straddles cells, so the scan window widens by two
		// cells on that axis.
		if( (Mathf.Floor(pos.x)) != pos.x )
		{
			width += 2;
		}
		if( (Mathf.Floor(pos.y)) != pos.y )
		{
			height += 2;
		}

		int x = (int)(getGrid.x / cellSize) + gridSize/2;
		int y = (int)(getGrid.y / cellSize) + gridSize/2;
		// (int) truncates toward zero, so negative offsets need one more step down to reach the
		// correct cell. Without it, -0.5 and 0.5 would both map to the centre column.
		if( getGrid.x < 0.0f )
		{
			x -= 1;
		}
		if( getGrid.y < 0.0f )
		{
			y -= 1;
		}
		x-=width/2;
		y-=height/2;

		if (x < 0 || x >= gridSize || y < 0 || y >= gridSize)
			return false;

		int posAtTab = x + y * m_gridSize;

		for (int py = 1; py < height; ++py)
		{
			for (int px = 1; px < width; ++px)
			{
				// Converts each scanned cell back to world space. Cells whose corner lies within
				// the radius are drawn yellow when occupied and white when free.
				float tx = -(px*cellSize - x*cellSize - gridOrigo.x - width * 2) - gridSize;
				float ty = -(py*cellSize - y*cellSize - gridOrigo.y - height * 2) - gridSize;
				Vector2 cellPos = new Vector2( tx+1.0f, ty+1.0f );
				float r2 = (pos - cellPos).SqrMagnitude();
				var effectiveRadiusSq = effectiveRadius * effectiveRadius;
				if ( r2 <= effectiveRadiusSq )
				{
					int tileIndex = posAtTab + (width - px) + (height - py) * m_gridSize;
					if( m_grid[tileIndex] != 0 )
					{
						Gizmos.color = Color.yellow;
					}
					else
					{
						Gizmos.color = Color.white;
					}
					drawGizmoGridCell( new Vector2( tx, ty ) );
				}
			}
		}

		Gizmos.color = Color.cyan;
		GizmosExtra.GizmosDrawCircle(new Vector3(pos.x, 0.0f, pos.y), Vector3.up, radius, 60);
		return true;
	}

	/// <summary>
	/// Broad phase compares squared distance to the obstacle centre against (radius + circle
	/// bound)², so far buildings skip the box test. For example, radius 3, bound 2 and distance² 30
	/// skip because 25 &lt; 30.
	/// </summary>
	public List<Killable> findKillableBuildingsInRadiusByGrid(Vector2 pos, float radius)
	{
		var kilablesInRadius = new List<Killable>();

		foreach (var building in m_activeBuildings)
		{
			if (!building.isActive || building.m_playfieldObstacle == null)
				continue;

			float squareBoundDistanceSq = (building.m_playfieldObstacle.m_center - pos).sqrMagnitude;
			// It is okay to skip square bounding volume if it's too far away from the check point
			var boundRadius = radius + building.m_playfieldObstacle.m_cellCircleBound;
			if (boundRadius * boundRadius < squareBoundDistanceSq) {
				continue;
			}


			// Exact test of the circle against the box given by m_cellRectBound entries 0 and 2.
			if (MathUtil.circlevsAABBIntersection(
				building.m_playfieldObstacle.m_cellRectBound[0],
				building.m_playfieldObstacle.m_cellRectBound[2],
				pos, radius))
			{
				kilablesInRadius.Add(building);
			}
		}

		return kilablesInRadius;
	}

	/// <summary>
	/// Closest living building strictly within radius, using distanceFrom; attackability is not
	/// checked here.
	/// </summary>
	public Building	findClosestBuildingInRadius(Vector2 pos, float radius)
	{
		Building building = null;
		float minDistance = Mathf.Infinity;

		foreach (var b in m_activeBuildings)
		{
			if (b.isAlive)
			{
				float distanceToB = b.distanceFrom(pos);
				if (distanceToB < radius && minDistance > distanceToB)
				{
					minDistance = distanceToB;
					building = b;
				}
			}
		}

		return building;
	}

	/// <summary>
	/// Same broad phase and box test as findKillableBuildingsInRadiusByGrid, but it measures from
	/// building.position and keeps only the nearest hit by squared distance.
	/// </summary>
	public Building	findClosestBuildingInRadiusByGrid(Vector2 pos, float radius)
	{
		Building building = null;
		float minDistance = Mathf.Infinity;

		foreach (var b in m_activeBuildings)
		{
			// Check active && attackable first.
			if (!b.isActive || !b.m_attackable || b.m_playfieldObstacle == null)
				continue;

			
			var distanceToBSq = (b.position - pos).sqrMagnitude;
			var boundRadius = radius + b.m_playfieldObstacle.m_cellCircleBound;
			if (boundRadius * boundRadius < distanceToBSq) {
				continue;
			}

			if (!MathUtil.circlevsAABBIntersection(
					b.m_playfieldObstacle.m_cellRectBound[0],
					b.m_playfieldObstacle.m_cellRectBound[2],
					pos, radius))
			{
				continue;
			}

			var distanceToB = (b.position - pos).sqrMagnitude;
            if (distanceToB < minDistance)
            {
                minDistance = distanceToB;
                building = b;
            }
		}

		return building;
	}


	/// <summary>
	/// Both overloads forward to the Pathfinder's walkability test; the radius argument isn't
	/// passed on.
	/// </summary>
	public bool isPointValid(Vector2 point)
	{
		return BasicSingleton<Pathfinder>.instance.isPointValid(point);
	}

	public bool isPointValid(Vector2 point, float radius)
	{
		return BasicSingleton<Pathfinder>.instance.isPointValid(point);
	}

	public bool	tryForcePoint(ref Vector2 point, float tolerance)
	{
		return BasicSingleton<Pathfinder>.instance.tryForcePointToWalkable(ref point, tolerance);
	}

	/// <summary>
	/// Each obstacle is added at most once across both lists. Instant registration writes its cells
	/// with the owning object's id now; otherwise LateUpdate writes them once that object has a
	/// non-zero id.
	/// </summary>
	public void registerObstacle(PlayfieldObstacle obstacle, bool instant = false)
	{
		if (!m_obstacles.Contains(obstacle) && !m_obstaclesToResolve.Contains(obstacle))
		{
			if (!instant)
			{

				m_obstaclesToResolve.Add(obstacle);
			}
			else
			{
				m_obstacles.Add(obstacle);
				var cwGameObject = obstacle.GetComponent<CWGameObject>();
				if (cwGameObject == null)
				{
					cwGameObject = obstacle.GetComponentInParent<CWGameObject>();
				}
				setCellsAt(new Vector2(obstacle.transform.position.x, obstacle.transform.position.z),
					obstacle.m_cellWidth, obstacle.m_cellHeight, cwGameObject != null ? cwGameObject.id : 0);
			}
		}
	}

	/// <summary>
	/// Clears the obstacle's cells to 0 whether or not it was registered, then rebuilds the grid
	/// mesh so the freed cells show.
	/// </summary>
	public void unregisterObstacle(PlayfieldObstacle obstacle)
	{
		m_obstacles.Remove(obstacle);
		m_obstaclesToResolve.Remove(obstacle);

		setCellsAt(new Vector2(obstacle.transform.position.x, obstacle.transform.position.z),	obstacle.m_cellWidth, obstacle.m_cellHeight, 0);
		generateGridMesh();
	}

	/// <summary>
	/// Returns the next negative id: -1 after a grid rebuild, then -2, and so on.
	/// </summary>
	public int addDropzone(PlayfieldDropzone dropzone)
	{
		m_dropzones.Add(dropzone);

		return --m_dropzoneIdCnt;
	}

	public PlayfieldDropzone getDropZone(int idx = 0)
	{
		return m_dropzones[idx];
	}

	public void clearDropZoneSlots()
	{
		foreach(var dropzone in m_dropzones)
		{
			if(dropzone != null)
				dropzone.clearSlots();
		}
	}

	/// <summary>
	/// Asks each dropzone for its closest slot and keeps the nearest by squared distance; a tie
	/// keeps the earlier slot.
	/// </summary>
	public DropZoneSlot getClosestDropPointSlot(Vector2 pos)
	{
		DropZoneSlot closestDPS = null;

		foreach (var dz in m_dropzones)
		{
			if (dz != null)
			{
				DropZoneSlot dps = dz.getClosestDropPointSlot(pos);

				if (dps != null)
				{
					if (closestDPS != null)
					{
						if ((dps.position - pos).sqrMagnitude >= (closestDPS.position - pos).sqrMagnitude)
							continue;
					}

					closestDPS = dps;
				}
			}
		}

		return closestDPS;
	}

	/// <summary>
	/// Picks the dropzone whose polygon is nearest to pos and lets it pull the point inside, using
	/// extrusion.
	/// </summary>
	public Vector2	forcePointIntoDropzone(Vector2 pos, float extrusion)
	{
		float dropzoneNearestDistance = float.PositiveInfinity;
		PlayfieldDropzone nearestDropzone = null;

		foreach (PlayfieldDropzone dz in m_dropzones)
		{
			var distance = MathUtil.distanceFromPolygon(dz.points.ToArray(), pos);
			if (distance < dropzoneNearestDistance)
			{
				dropzoneNearestDistance = distance;
				nearestDropzone = dz;
			}
		}

		return nearestDropzone.forcePointInto(pos, extrusion);
	}

	// accept negative numbers up to -999
	public int getCellAt(int gridIdx)
	{
		// Raw index into m_grid with no range check.
		return m_grid[gridIdx];
	}

	// accept negative numbers up to -999
	public int getCellAt(Vector2 pos)
	{
		// -999 doubles as the answer for "no grid" and "outside the grid", matching the value used
		// for blocked cells.
		if (m_grid == null)
			return -999;

		pos -= gridOrigo;
		// Divides by a fixed 2 rather than cellSize. With gridSize 50 and origo (0,0), pos (3, -1)
		// gives x = 1 + 25 = 26, and z = 0 + 25 - 1 = 24, since -0.5 truncates to 0 and then steps
		// down. The index is 26 + 24·50 = 1226.
		int x = (int)(pos.x / 2) + gridSize/2;
		int z = (int)(pos.y / 2) + gridSize/2;
		if( pos.x < 0.0f )
		{
			x -= 1;
		}
		if( pos.y < 0.0f )
		{
			z -= 1;
		}
		if( x < 0 || x >= gridSize || z < 0 || z >= gridSize )
			return -999;

		return m_grid[x + z * m_gridSize];
	}

	/// <summary>
	/// Maps pos to the footprint's lower-left cell, then requires every cell in the width × height
	/// block to be 0. Dropzone cells, blocked cells and occupied cells all fail.
	/// </summary>
	public bool isFreeCells(Vector2 pos, int width, int height)
	{
		if (m_grid == null)
			return false;

		pos -= gridOrigo;
		int x = (int)(pos.x / cellSize) + gridSize/2;
		int y = (int)(pos.y / cellSize) + gridSize/2;
		// Only odd footprints step down for negative offsets; even footprints are centred on a
		// cell edge. For example, width 3 at (5, 5) with 2-unit cells and gridSize 50 gives column
		// 2 + 25 - 1 = 26, and the check covers columns 26..28.
		if( width%2 != 0 && pos.x < 0.0f )
		{
			x -= 1;
		}
		if( height%2 != 0 && pos.y < 0.0f )
		{
			y -= 1;
		}
		x-=width/2;
		y-=height/2;

		// Only the lower-left corner is range-checked; the loop below assumes the block stays
		// inside the array.
		if( x < 0 || x >= gridSize || y < 0 || y >= gridSize )
			return false;

		int posAtTab = x + y * m_gridSize;

		for (int i = 0; i < height; i++)
		{
			for (int j = 0; j < width; j++)
			{
				if (m_grid[posAtTab + j + i * m_gridSize] != 0)
					return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Writes cellVal into the width × height block at pos with the same mapping as isFreeCells; 0
	/// frees the block and an id claims it. Does nothing before the grid exists.
	/// </summary>
	public void setCellsAt(Vector2 pos, int width, int height, int cellVal)
	{
		if (m_grid == null)
			return;

		pos -= gridOrigo;
		int x = (int)(pos.x / cellSize) + gridSize/2;
		int z = (int)(pos.y / cellSize) + gridSize/2;

		x-=width/2;
		z-=height/2;

		if( x < 0 || x >= gridSize || z < 0 || z >= gridSize)
			return;

		// The negative-side step for odd sizes runs after the range check, so the block start can
		// move one cell past the edge that was checked.
		if (pos.y < 0.0f && height % 2 == 1)
		{
			z -= 1;
		}

		if (pos.x < 0.0f && width % 2 == 1)
		{
			x -= 1;
		}

		int posAtTab = x + z * m_gridSize;

		for (int i = 0; i < height; i++)
		{
			for (int j = 0; j < width; j++)
			{
				m_grid[posAtTab + j + i * m_gridSize] = cellVal;
			}
		}
	}

	/// <summary>
	/// A cell of the given class whose left and right neighbours both differ takes the left
	/// neighbour's value. Then, if the cells above and below both differ, it takes the value below.
	/// This removes strips one cell wide.
	/// </summary>
	private void smoothCells(int cellClassify)
	{
		int	sizeSum = m_gridSize * m_gridSize;
		for (int i = 0; i < sizeSum; ++i)
		{
			if (m_grid[i] == cellClassify)
			{
				if (m_grid[i-1] != cellClassify && m_grid[i+1] != cellClassify)
				{
					m_grid[i] = m_grid[i-1];
				}
				if (m_grid[i - m_gridSize] != cellClassify && m_grid[i + m_gridSize] != cellClassify)
				{
					m_grid[i] = m_grid[i - m_gridSize];
				}
			}
		}
	}

	/// <summary>
	/// True only for a dropzone that both contains pos (grown by extrusion) and is enabled.
	/// </summary>
	public bool	isInDropzone(Vector2 pos, float extrusion = 0.0f)
	{
		foreach(var d in m_dropzones)
		{
			if (d.contains(pos, extrusion) && d.isEnabled)
				return true;
		}

		return false;
	}

	/// <summary>
	/// Rebuilds the grid from scratch, and does nothing while the grid is valid. It collects every
	/// PlayfieldObstacle in the scene, starts the Pathfinder, and classifies each cell by dropzone
	/// or walkability. It then writes obstacle footprints and finishes with mode-specific setup.
	/// </summary>
	public void generateGrid()
	{
		if( m_isValid )
			return;

		// Add playfield obstacles
		m_obstacles.Clear();

		// FindObjectsOfType only sees active objects, which is why destroyBuildings deactivates
		// objects before destroying them.
		var obstaclesFound = FindObjectsOfType<PlayfieldObstacle>();

        foreach (var o in obstaclesFound)
        {
            o.refresh();
            m_obstacles.Add(o);
            registerObstacle(o);
        }
        Pathfinder.instance.initialize();

		// Initialize grid
		m_grid = new int[m_gridSize * m_gridSize];

        Vector2 p = new Vector2();

		for (int x = 0; x < m_gridSize; x++)
		{
			for (int y = 0; y < m_gridSize; y++)
			{
				// Samples the cell centre. With origo (0,0), gridSize 50 and cellSize 2, cell x 0
				// centres at -50 + 1 = -49 and cell x 49 at 49.
				p.Set(m_origo.x + (x - m_gridSize / 2) * m_cellSize + cellSize / 2, m_origo.y + (y - m_gridSize / 2) * m_cellSize + cellSize / 2);

				bool inDropzone = false;
                foreach (var d in m_dropzones)
                {
                    if (d != null && d.contains(p))
					{
						inDropzone = true;
                        m_grid[x + y * m_gridSize] = d.m_id;
                    }
                }

				if (!inDropzone)
				{
					// A cell outside every dropzone becomes free when the Pathfinder calls its
					// centre walkable, and -999 otherwise. Dropzone cells keep the last matching
					// dropzone's id.
					m_grid[x + y * m_gridSize] = Pathfinder.instance.isPointValid(p, true) ? 0 : -999;
				}
			}
		}

        // Solve the smoothing after building the grid
        foreach (var d in m_dropzones)
        {
            if(d != null && d.contains(p))
                smoothCells( d.m_id );
        }

		// Resets the counter that addDropzone reads, so ids restart at -1.
		m_dropzoneIdCnt = 0;

		// Mark cells occupied by playfield obstacles
		foreach (var o in m_obstacles)
		{
			if (o.m_cellHeight > 0 && o.m_cellWidth > 0)
			{
				var cwGameObject = o.GetComponent<CWGameObject>();
				
				if (cwGameObject == null)
				{
					cwGameObject = o.GetComponentInParent<CWGameObject>();
				}
				
				// When neither the obstacle nor its parents carry a CWGameObject, the first
				// Building under the parent's children supplies the id; with none found, the cells
				// are written as 0.
				if (cwGameObject == null)
				{
					var obstacleParentGameObject = o.transform.parent.gameObject;
					if (obstacleParentGameObject != null)
					{
						var children = obstacleParentGameObject.GetComponentsInChildren<Transform>();
						
						foreach (var child in children)
						{
							cwGameObject = child.GetComponentInChildren<Building>();
							if (cwGameObject != null)
							{
								break;
							}
						}
						
					}
				}

				setCellsAt(new Vector2(o.transform.position.x, o.transform.position.z),
					o.m_cellWidth, o.m_cellHeight, cwGameObject != null ? cwGameObject.id : 0);
			}
		}

		if (BasicSingleton<PlayfieldPlayerController>.instance.mode == PlayfieldPlayerController.Mode.Editor)
		{
			// Generate grid mesh only for editor (not needed in Game)
			generateGridMesh();
		}
		else if (BasicSingleton<PlayfieldPlayerController>.instance.mode == PlayfieldPlayerController.Mode.Combat)
		{
			// Dropzone for game (in editor dropzones not instantiate)
			foreach (var d in m_dropzones)
			{
				d.initialize();
			}
		}

		m_isValid = true;
	}

	/// <summary>
	/// Called every frame from Update; both branches are empty, so it has no effect.
	/// </summary>
	private void updateGrid()
	{
		if (m_dropzoneVisible)
		{
		}
		else if (isGridVisible)
		{
		}
	}


	/// <summary>
	/// Builds one quad per free cell (value 0), raised 0.1 units above the ground. Dropzone,
	/// blocked and occupied cells get no geometry. The mesh is assigned to the renderer only when
	/// the grid fades in.
	/// </summary>
	public void generateGridMesh()
	{   
		m_gridMesh = new Mesh();
		m_gridMesh.name = "Playfield Grid Mesh";

		var possibleCells = new int[m_grid.Length];
		var cellsCount = 0;
		for (var i = 0; i < m_grid.Length; ++i)
		{
			// Packs the indices of free cells to the front of possibleCells; cellsCount sizes
			// every array below.
			if (m_grid[i] == 0)
				possibleCells[cellsCount++] = i;
		}

		// UVs run from 0.01 to 1.0 on each axis, since the inset size is 1 - 0.01 = 0.99 measured
		// from 0.01.
		Vector2 cellInset = new Vector2(0.01f, 0.01f);
		Vector2 cellInsetSize = new Vector2(1.0f - cellInset.x, 1.0f - cellInset.y);

		// Four vertices and uvs per free cell
		var vertices = new Vector3[cellsCount * 4];
		var uvs = new Vector2[cellsCount * 4];

		// E.g.
		// vertices: (0;0), (1;0), (1;1), (0;1)
		// uvs: (0;0), (1;0), (1;1), (0;1)

		// Two triangles (six indices) per free cell
		var triangles = new int[cellsCount * 6];
		float gridLineWidth = 0.1f;
		float cellSize = m_cellSize;
		for (int i = 0; i < cellsCount; i++)
		{
			// Get position and translate vertices to it
            var cellPosInGrid = possibleCells[i];

			int cellVectorOffset = i * 4;

			var rectX = ((cellPosInGrid % m_gridSize) - m_gridSize / 2) * m_cellSize +
				m_origo.x;
			var rectZ = ((cellPosInGrid / m_gridSize) - m_gridSize / 2) * m_cellSize +
				m_origo.y;

            // The cell's column is index % gridSize and its row is index / gridSize, matching the
            // x + z·gridSize layout. For example, index 1226 with gridSize 50 is column 26, row
            // 24.
            vertices[cellVectorOffset] = new Vector3(rectX, gridLineWidth, rectZ);
            uvs[cellVectorOffset] = new Vector2(cellInset.x, cellInset.y);

            vertices[cellVectorOffset + 1] = new Vector3(rectX + cellSize, gridLineWidth, rectZ);
            uvs[cellVectorOffset + 1] = new Vector2(cellInset.x + cellInsetSize.x, cellInset.y);

            vertices[cellVectorOffset + 2] = new Vector3(rectX + cellSize, gridLineWidth, rectZ + cellSize);
            uvs[cellVectorOffset + 2] = new Vector2(cellInset.x + cellInsetSize.x, cellInset.y + cellInsetSize.y);

            vertices[cellVectorOffset + 3] = new Vector3(rectX, gridLineWidth, rectZ + cellSize);
            uvs[cellVectorOffset + 3] = new Vector2(cellInset.x, cellInset.y + cellInsetSize.y);

            // Triangle indices point into the quad formed above
            var triangleTableCellOffset = i * 6;
            // Two triangles per quad, (2,1,0) and (3,2,0), sharing the 0–2 diagonal.
            triangles[triangleTableCellOffset] =
                    triangles[triangleTableCellOffset + 4] = cellVectorOffset + 2;
            triangles[triangleTableCellOffset + 1] = cellVectorOffset + 1;
            triangles[triangleTableCellOffset + 2] =
                    triangles[triangleTableCellOffset + 5] = cellVectorOffset;
            triangles[triangleTableCellOffset + 3] = cellVectorOffset + 3;
		}

		m_gridMesh.vertices = vertices;
		m_gridMesh.uv = uvs;
		m_gridMesh.triangles = triangles;
	}

	public bool isGridVisible
	{
		get { return m_isGridVisible; }
	}



	/// <summary>
	/// Stops both fades and zeroes the shader fade at once; m_isGridVisible and m_gridFadeVal are
	/// left as they were.
	/// </summary>
	public void gridHide()
	{
		StopCoroutine("gridFadeOut");
		StopCoroutine("gridFadeIn");

		m_gridMaterial.SetFloat( "_Fade", 0.0f );
	}

	/// <summary>
	/// Starts a fade only when visibility actually changes, so repeated calls don't restart the
	/// coroutines.
	/// </summary>
	public void setGridVisible(bool visible)
	{
		if (m_isGridVisible == visible)
			return;

		m_isGridVisible = visible;
		startGridFade(visible);
	}

	private void startGridFade(bool fadeIn)
	{
		if (fadeIn)
		{
			// The mesh and material are assigned just before fading in, so the latest
			// generateGridMesh result is what shows.
			GetComponent<MeshFilter>().mesh = m_gridMesh;
			var renderer = GetComponent<Renderer>();
			renderer.sharedMaterial = m_gridMaterial;

			StopCoroutine("gridFadeOut");
			StartCoroutine("gridFadeIn");
		}
		else
		{
			StopCoroutine("gridFadeIn");
			StartCoroutine("gridFadeOut");
		}
	}

	/// <summary>
	/// Fades in at 4 per second, reaching full in 0.25 s from zero. It starts from the current
	/// value, so an interrupted fade-out resumes smoothly.
	/// </summary>
	private IEnumerator gridFadeIn()
	{
		while (m_gridFadeVal < 1.0f)
		{
			m_gridFadeVal += GameController.deltaTime * 4;
			if (m_gridFadeVal > 1.0f)
				m_gridFadeVal = 1.0f;

			m_gridMaterial.SetFloat( "_Fade", m_gridFadeVal );
			yield return null;
		}
	}

	private IEnumerator gridFadeOut()
	{
		while (m_gridFadeVal > 0.0f)
		{
			// Fades out at half the fade-in speed, taking 0.5 s from fully shown.
			m_gridFadeVal -= GameController.deltaTime * 2;
			if (m_gridFadeVal < 0.0f)
				m_gridFadeVal = 0.0f;

			m_gridMaterial.SetFloat( "_Fade", m_gridFadeVal );
			yield return null;
		}
	}

	/// <summary>
	/// A negative index toggles every dropzone; otherwise only the dropzone at that list index
	/// changes.
	/// </summary>
	public void setDropzoneVisible(bool visible, int dzIdx = -1)
	{
		if( dzIdx < 0 )
		{
			foreach( var dz in m_dropzones )
			{
				dz.isEnabled = visible;
			}
		}
		else
		{
			m_dropzones[ dzIdx ].isEnabled = visible;
		}
	}

	/// <summary>
	/// Gizmo view of the whole grid: occupied or blocked cells are drawn red and free cells green.
	/// </summary>
	public void drawGrid()
	{
		for (var x = 0; x < m_gridSize; x++)
		{
			for (var z = 0; z < m_gridSize; z++)
			{
				var x1 = x * m_cellSize + m_origo.x;
				var z1 = z * m_cellSize + m_origo.y;

				Gizmos.color = m_grid[x + z * m_gridSize] != 0 ? Color.red : Color.green;

				Gizmos.DrawLine(new Vector3(x1 - m_gridSize, 0.0f, z1 - m_gridSize),
						new Vector3(x1 - m_gridSize + m_cellSize, 0.0f, z1 - m_gridSize));
				Gizmos.DrawLine(new Vector3(x1 - m_gridSize + m_cellSize, 0.0f, z1 - m_gridSize),
						new Vector3(x1 - m_gridSize + m_cellSize, 0.0f, z1 - m_gridSize + m_cellSize));
				Gizmos.DrawLine(new Vector3(x1 - m_gridSize + m_cellSize, 0.0f, z1 - m_gridSize + m_cellSize),
						new Vector3(x1 - m_gridSize, 0.0f, z1 - m_gridSize + m_cellSize));
				Gizmos.DrawLine(new Vector3(x1 - m_gridSize, 0.0f, z1 - m_gridSize + m_cellSize),
						new Vector3(x1 - m_gridSize, 0.0f, z1 - m_gridSize));
			}
		}
	}

	private void Start()
	{
	}

	public void Update()
	{
		updateGrid();
	}

	/// <summary>
	/// Writes queued obstacles into the grid once their owning object has a non-zero id. Entries
	/// still lacking an id stay queued for later frames. It then rebuilds the grid if invalidate
	/// was called.
	/// </summary>
	public void LateUpdate()
	{
		if (m_isValid && m_obstaclesToResolve.Count > 0)
		{
			// Find cells to be added
			for (int i = 0; i < m_obstaclesToResolve.Count; i++)
			{
				PlayfieldObstacle obst = m_obstaclesToResolve[i];

				var cwGameObject = obst.GetComponent<CWGameObject>();
				if (cwGameObject == null)
				{
					cwGameObject = obst.GetComponentInParent<CWGameObject>();
				}
				
				if (cwGameObject == null)
				{
					var obstacleParentGameObject = obst.transform.parent.gameObject;
					if (obstacleParentGameObject != null)
					{
						var children = obstacleParentGameObject.GetComponentsInChildren<Transform>();
						
						foreach (var child in children)
						{
							cwGameObject = child.GetComponentInChildren<Building>();
							if (cwGameObject != null)
							{
								break;
							}
						}
						
					}
				}
				
				// Checking the id keeps a newly created building from writing its cells as 0
				// before its id is assigned.
				if (cwGameObject != null && cwGameObject.id != 0)
				{
					// Apply added obstacles
					m_obstacles.Add(obst);
					setCellsAt(new Vector2(obst.transform.position.x, obst.transform.position.z),
							obst.m_cellWidth, obst.m_cellHeight, cwGameObject != null ? cwGameObject.id : 0);

					m_obstaclesToResolve.Remove(obst);
				}
			}
		}

		if (!m_isValid)
		{
			generateGrid();
			m_isValid = true;
		}
	}

	/// <summary>
	/// Order matters: building static state is cleared and buildings destroyed before the
	/// environment and Pathfinder are reset, and dropzones are forgotten last.
	/// </summary>
	public void cleanUp(bool keepEnvironment = false)
	{
		Building.cleanUp();

		destroyBuildings();

		if (!keepEnvironment)
			destroyEnvironment();

		BasicSingleton<Pathfinder>.instance.cleanUp();

		m_dropzones.Clear();
	}
	
	/// <summary>
	/// Editor-style creation: it drops any building being moved, then creates the prefab from the
	/// name's base class and level. It requires a space port marker or a PlayfieldObstacle,
	/// destroying the object and returning null otherwise.
	/// </summary>
	public Building	createBuilding(string prefabName)
	{
		var selectedBuilding = getSelectedBuilding();
		if (selectedBuilding != null)
		{
			setSelectedBuildingDrop(false);
		}
		GameObject b   = Singleton<CWFactory>.instance.create(CWUtil.getPrefabBaseClassName(prefabName), CWUtil.getPrefabLevel(prefabName));
		
		b.transform.position.Set(1, 0, 1);
		Building newBuildingInstance = b.GetComponent<Building>();

		bool prepareSuccessful = false;
		if (newBuildingInstance.m_specialBuildingType == Building.eSpecialBuildingType.SpacePort)
		{
			if (m_spaceportMarker != null)
			{
				b.transform.position = m_spaceportMarker.transform.position;
				prepareSuccessful = true;
			}
		}
		else
		{
			PlayfieldObstacle obstacle = b.GetComponent<PlayfieldObstacle>();
			prepareSuccessful = obstacle != null;
		}
		
		// If settings were successfull start building process
		if (prepareSuccessful)
		{
			b.transform.SetParent(m_buildingsRootTransform);

			// No cells are written here; the grid is marked stale and LateUpdate rebuilds it with
			// the new building included.
			invalidate();
			collectSpecialBuildings();
			return newBuildingInstance;
		}
		
		Destroy(b);
		
		return null;
	}
	
	/// <summary>
	/// First building in m_buildings doing a self-upgrade; returns null away from the home base.
	/// </summary>
	public Building getUpgradingBuilding()
	{
		if (!Singleton<GameController>.instance.isAtHomeBase())
			return null;

		return m_buildings.Find(delegate(Building x) {
			return x.m_upgradeTypeInProgess == Building.eUpgradeProcessType.SelfUpgrade;
		});
	}

	/// <summary>
	/// Finds the pad whose building is the space port and loads a hero unit into its troop, named
	/// from the first element of the player's race name plus "_Hero".
	/// </summary>
	public void spawnHero()
	{
		Debug.LogFormat("Spawning Hero!");
		var spacePort = m_landingPadComponents.Find(x => x.m_building.m_specialBuildingType == Building.eSpecialBuildingType.SpacePort);
		if (spacePort == null)
			return;

		if (spacePort.m_troop != null)
		{
			// Passing false loads the hero without a timed load.
			spacePort.m_troop.load( CWUtil.getRaceName(PrefabSingleton<Player>.instance.m_playerProfile.race )[0] + "_Hero", false );
		}
		else
		{
			Debug.LogFormat("!!!spacePort.m_troop missing!!!");
		}

		spacePort.updateDisplay();
	}

	/// <summary>
	/// Rebuilds the player's offline timers from what is running now: at most one building
	/// self-upgrade, each loading landing pad, and one unit upgrade unless it is for a mine. Does
	/// nothing away from the home base.
	/// </summary>
	public void startOfflineUpgradeTimers()
	{
        if (!Singleton<GameController>.instance.isAtHomeBase())
            return;

		PrefabSingleton<Player>.instance.m_offlineUpgradeTimers.Clear();

		var building = getUpgradingBuilding();
		if (building)
		{
			int carbonWarehouseAddendum = 0;
			int iridiumWarehouseAddendum = 0;
			int uraniumWarehouseAddendum = 0;

			if (building.m_warehouse != null)
			{
				// Each addendum is the next level's storage value minus current capacity, or the
				// full value at level 0. For example, StoreCarbon 5000 with capacity 3000 gives
				// 2000.
				SheetElement param = Singleton<GameData>.instance.getParam(building.typeName, "StoreCarbon", building.m_level + 1);
				if (param != null)
					carbonWarehouseAddendum = param.m_int - ((building.m_level == 0) ? 0 : building.m_warehouse.m_carbonCapacity);

				param = Singleton<GameData>.instance.getParam(building.typeName, "StoreIridium", building.m_level + 1);
				if (param != null)
					iridiumWarehouseAddendum = param.m_int - ((building.m_level == 0) ? 0 : building.m_warehouse.m_iridiumCapacity);

				param = Singleton<GameData>.instance.getParam(building.typeName, "StoreUranium", building.m_level + 1);
				if (param != null)
					uraniumWarehouseAddendum = param.m_int - ((building.m_level == 0) ? 0 : building.m_warehouse.m_uraniumCapacity);
			}

			PrefabSingleton<Player>.instance.m_offlineUpgradeTimers.Add(new OfflineUpgradeTimer()
				{
					m_type = Building.eUpgradeProcessType.SelfUpgrade,
                    m_specialBuildingType = building.m_specialBuildingType,
					m_typeName = building.typeName,
					m_endTime = building.m_startUpgradeUTC.AddSeconds(building.m_upgradeDurationSeconds),
					m_newBuildingLevel = building.m_level + 1,
					m_carbonWarehouseAddendum = carbonWarehouseAddendum,
					m_iridiumWarehouseAddendum = iridiumWarehouseAddendum,
					m_uraniumWarehouseAddendum = uraniumWarehouseAddendum
				});
		}

		// Only pads whose troop is still loading get a timer; each ends at that troop's loading
		// end time.
		var landingPadComponentsUpgrading = m_landingPadComponents.Where(landingPadComponent => landingPadComponent != null && landingPadComponent.m_troop != null && landingPadComponent.m_troop.isLoading());
		foreach (var landingPadComponent in landingPadComponentsUpgrading)
		{
			PrefabSingleton<Player>.instance.m_offlineUpgradeTimers.Add(new OfflineUpgradeTimer()
				{
					m_type = Building.eUpgradeProcessType.LandingPadLoad,
					m_troop = landingPadComponent.m_troop,
					m_typeName = landingPadComponent.m_troop.m_unitType,
					m_endTime  = landingPadComponent.m_troop.m_loadingEnds
			});
		}

		// Mines are skipped because mine upgrades are handled through buildings rather than as
		// research.
		var upgradingUnitTypedDescriptor = PrefabSingleton<Player>.instance.getUpgradingUnitTypeDescriptor();
		if (upgradingUnitTypedDescriptor != null && !Singleton<CWFactory>.instance.isMine(upgradingUnitTypedDescriptor.m_unitType))
		{
			PrefabSingleton<Player>.instance.m_offlineUpgradeTimers.Add(new OfflineUpgradeTimer()
				{
					m_type = Building.eUpgradeProcessType.UnitUpgrade,
					m_specialBuildingType = Building.eSpecialBuildingType.ResearchCenter,
					m_typeName = upgradingUnitTypedDescriptor.m_unitType,
					m_endTime  = upgradingUnitTypedDescriptor.m_upgradeEndTimeUtc
			});
		}
	}

	/// <summary>
	/// Away from the home base the timers are left as they are.
	/// </summary>
	public void killOfflineUpgradeTimers()
	{
        if (!Singleton<GameController>.instance.isAtHomeBase())
            return;

		PrefabSingleton<Player>.instance.m_offlineUpgradeTimers.Clear();
	}

	/// <summary>
	/// With the home base screen showing, it restarts timed loads on every partially filled pad
	/// through its building. Otherwise it loads the player's stored troops directly, adds offline
	/// timers, and sends the finished message.
	/// </summary>
	public void reinforceAllTroops()
	{
		if (HomebaseScreenController.instance != null && HomebaseScreenController.instance.gameObject.activeSelf)
		{
			// isPartial marks a troop that is not fully loaded; load is called with the same unit
			// type and a timed load.
			var partialPads = m_landingPadComponents.Where(x => x.m_troop != null && x.m_troop.isPartial());
			foreach (var pad in partialPads)
			{
				pad.m_troop.load(pad.m_troop.m_unitType, true);
				pad.m_building.startTimedUnitLoad();
				pad.updateDisplay();
			}
		}
		else
		{
			var partialTroops = PrefabSingleton<Player>.instance.m_troopsInLandingPads.Where(x => x.isPartial());
			foreach (var troop in partialTroops)
			{
				troop.load(troop.m_unitType, true);

				PrefabSingleton<Player>.instance.m_offlineUpgradeTimers.Add(new OfflineUpgradeTimer()
				{
					m_type = Building.eUpgradeProcessType.LandingPadLoad,
					m_troop = troop,
					m_typeName = troop.m_unitType,
					m_endTime  = troop.m_loadingEnds
				});
			}

			MessageDispatcher.sendMessage(OfflineUpgradeTimer.onFinishedMessageType);
		}
	}

	/// <summary>
	/// Finishes every loading troop. It rushes through the pad's building when the home base screen
	/// is showing; otherwise it rushes each stored troop, finishes its load, and reports the load
	/// to the story controller.
	/// </summary>
	public void rushAllTroops()
	{
		if (HomebaseScreenController.instance != null && HomebaseScreenController.instance.gameObject.activeSelf)
		{
			var loadingPads = m_landingPadComponents.Where(x => x.m_troop != null && x.m_troop.isLoading());
			foreach (var pad in loadingPads)
			{
				pad.m_building.rush();
			}
		}
		else
		{
			var loadingTroops = PrefabSingleton<Player>.instance.m_troopsInLandingPads.Where(x => x.isLoading());
			foreach (var troop in loadingTroops)
			{
				// Rushes with quanta before finishing the load; finishLoading then receives true.
				troop.rushWithQuanta();
				troop.finishLoading(true);
			}
			
			PendingEconomyOperation op = new PendingEconomyOperation();
			op.m_operationType = PendingEconomyOperation.eOperationType.LoadUnit;
			Singleton<StoryController>.instance.onEconomyEvent(op, true);
			
			MessageDispatcher.sendMessage(OfflineUpgradeTimer.onFinishedMessageType);
			
		}
	}

	/// <summary>
	/// Refills every building's economy, skipping null entries in m_buildings.
	/// </summary>
	public void tutorialCompleted()
	{
		// refill HQ and mines fuel(armor)
		foreach (var building in m_buildings.Where(x => x != null))
		{
			building.FillEconomy ();
		}
	}

	private class Polygon
	{
		public Vector2[] m_points;

		public Polygon(Vector2[] points)
		{
			m_points = points;
		}
	}

	/// <summary>
	/// m_polygons lists walkable polygons first, then obstacle polygons, in their input order.
	/// </summary>
	private class PolyMap
	{
		public Polygon[] m_walkablePolygons;
		public Polygon[] m_obstaclePolygons;
		public Polygon[] m_polygons;

		public PolyMap(Polygon[] walkablePolys, Polygon[] obstaclePolys)
		{
			m_walkablePolygons = walkablePolys;
			m_obstaclePolygons = obstaclePolys;

			var polygons = new List<Polygon>();
			polygons.AddRange(walkablePolys);
			polygons.AddRange(obstaclePolys);
			m_polygons = polygons.ToArray();
		}
	}

	/// <summary>
	/// Carries start and end points with a callback that takes the resulting point array and a
	/// flag.
	/// </summary>
	private struct PathRequest
	{
		public Vector2 m_start;
		public Vector2 m_end;
		public Action<Vector2[], bool> m_callback;

		public PathRequest(Vector2 start, Vector2 end, Action<Vector2[], bool> callback)
		{
			m_start = start;
			m_end = end;
			m_callback = callback;
		}
	}
}
