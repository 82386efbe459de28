/*
 * Routes playfield touch input according to the current mode. In Editor and Scout, finger down,
 * up, tap and drag select buildings; a press held for m_buildingSelectTime lifts a building,
 * dragging moves it and release drops it. In Combat, or whenever the battle is in Retreat, a tap
 * deploys the selected troop or weaponry at the tapped ground point. OnEnable and OnDisable attach
 * and detach the four finger handlers on InputManager's static callbacks, while Update polls the
 * shared finger-down timestamp to detect a long press. Mode must be set before prepare, which
 * resets selection and shows the matching screen.
 */
using UnityEngine;

[System.Serializable]
public class PlayfieldPlayerController : BasicSingleton<PlayfieldPlayerController>
{
	/// <summary>
	/// Decides which input handlers act and which screen prepare shows.
	/// </summary>
	public enum Mode
	{
		Combat,
		Scout,
		Replay,
		Editor
	}

	/// <summary>
	/// Remembered between a press and its release, so onFingerUp knows whether the release should
	/// drop the lifted building.
	/// </summary>
	private enum eLongClick
	{
		NOTHING,
		SHORT_TAP,
		LONG_FINGER_PRESS
	}

	/// <summary>
	/// Zero means no press is pending; any positive value is the Time.time of the press that Update
	/// is timing.
	/// </summary>
	private float m_fingerDownStartTime = 0f;
	private bool m_fingerIsOverGui;
	/// <summary>
	/// Incremented only when a press starts with no press pending, and decremented on every Editor
	/// or Scout release.
	/// </summary>
	private int m_fingerCount = 0;
	private Vector2 m_fingerDownPos;
	/// <summary>
	/// Backing field for m_movingSelectedBuilding; assign through that property so its visual side
	/// effects run.
	/// </summary>
	private bool m_movingSelectedBuildingImp = false;
	/// <summary>
	/// True after a release while the grid decal was red; it stops the property setter from
	/// restoring shadows, grid and popup on a later false assignment.
	/// </summary>
	private bool m_movedOnInvalidPos = false;

	public Camera m_camera;

	private Mode m_mode = Mode.Editor; 
	private Mode m_prevMode = Mode.Editor; 

	private int m_selectedTroopIdx = -1;
	private int m_selectedWeaponryIdx = -1;

	public float ElevationOfMovedBuilding = 3.0f;
	public float DecalBias = 0.05f;

	/// <summary>
	/// Hold time in seconds before a press counts as a long press.
	/// </summary>
	public float m_buildingSelectTime = 0.4f;

	// finger used for movement
	private int m_fingerID = -1;

        /// <summary>
        /// Static, so only the very first prepare call in the process skips the screen fade.
        /// </summary>
        private static bool firstUse = true;
    /// <summary>
    /// True only outside freestyle and only in Scout or Editor.
    /// </summary>
    public bool isPeeking() {
        if (!Singleton<GameController>.instance.isFreestyle())
            return (mode == Mode.Scout) || (mode == Mode.Editor);
        else
            return false;
    }

    public Mode mode {
		get { return m_mode; }
        // Every assignment overwrites m_prevMode, even when the value is unchanged. Editor allows
        // system messages only in non-battle locations; any other mode allows them even in battle.
        set {
			m_prevMode = m_mode; 
			m_mode = value;
			SystemMessages.enableMessages( m_mode == Mode.Editor ? SystemMessages.Location.NonBattle: SystemMessages.Location.EvenInBattle );
		}
	}

	public Mode prevMode {
		get {return m_prevMode; }
	}

	private eLongClick m_longclick;

    private bool m_movingSelectedBuilding {
        get { return m_movingSelectedBuildingImp; }
        // Lifting (true) hides shadows, shows the building grid and hides the popup canvas;
        // setting false reverses this unless the last release was on an invalid spot. Example:
        // after a release on a red decal, assigning false leaves the building looking lifted.
        set {
            m_movingSelectedBuildingImp = value;
            Building building = BasicSingleton<Playfield>.instance.getSelectedBuilding();
            if (building)
            {
                if (value || !m_movedOnInvalidPos)
                {
                    foreach (var shadow in building.m_shadows )
                    {
                            shadow.enabled = !value;
                    }
                    building.showBuildingGrid(value);
                    if (building.m_popupController)
                    {
                        building.m_popupController.setCanvasVisible(!value);
                    }
                }
            }
        }
    }

    public bool movingSelectedBuilding {
        get { return m_movingSelectedBuildingImp; }
    }

	public bool userInteractionEnabled {
		get { return m_userInteractionEnabled; }
		set { m_userInteractionEnabled = value; }
	}

	public bool m_userInteractionEnabled = true;

	/// <summary>
	/// A position slot tagged with an occupant id, where 0 means free; assigning a new position
	/// also frees it.
	/// </summary>
	private class UnitDestination
	{
		public Vector2 position {
			get { return m_position; }
			set { m_position = value; m_occupied = 0; }
		}

		public void occupy( int id ) {
			m_occupied = id;
		}
		
		public void free() {
			m_occupied = 0;
		}

		public int occupiedBy {
			get { return m_occupied; }
		}

		private int m_occupied = 0;
		private Vector2 m_position = new Vector2(0f,0f);
	}

	/// <summary>
	/// Reads the camera from the camera controller rather than from the m_camera field.
	/// </summary>
	public Camera getCamera() {
		return BasicSingleton<PlayfieldCameraController>.instance.GetComponent<Camera>();
	}

	public PlayfieldCameraController getCameraController() {
		return BasicSingleton<PlayfieldCameraController> .instance;
	}

	/// <summary>
	/// A troop and a weaponry selection exclude each other. The dropzone is shown unless the story
	/// is in tutorial mode.
	/// </summary>
	public void onTroopSelected( int index, bool skippedtonextunit = false ) {
		m_selectedTroopIdx = index;
		m_selectedWeaponryIdx = -1;

        if (!Singleton<StoryController>.instance.isInTutorialMode()) {
            BasicSingleton<Playfield>.instance.setDropzoneVisible(true, -1);
        }
    }

	public void onWeaponrySelected( int index ) {
		m_selectedTroopIdx = -1;
		m_selectedWeaponryIdx = index;
		
		BasicSingleton<Playfield>.instance.setDropzoneVisible( false, -1 );
	}

	public void onEndBattleClicked() {
		Singleton<GameController>.instance.gcp.endBattle();
	}

	void Start() {
		// Overwrites any inspector value with the Camera on this object.
		m_camera = gameObject.GetComponent<Camera>();

		if (Singleton<GameController>.instance.isFreestyle())
			mode = Mode.Combat;
	}

	/// <summary>
	/// Clears press tracking so a stale press cannot later trigger a long press.
	/// </summary>
	protected void initFinger() {
		m_fingerDownStartTime = 0;
		m_fingerIsOverGui = false;
		m_fingerID = -1;
		m_fingerCount = 0;
	}

	public void prepare() {
		initFinger();
		m_selectedTroopIdx=-1;
		m_selectedWeaponryIdx=-1;

		// The first call only clears the flag. Later calls play a fade that ends by disabling
		// fader rendering when the active planet changed, and otherwise set the fade straight to
		// 0.
		if (!firstUse) {
			if (Singleton<GameController>.instance.isActivePlanetChanged())
				PrefabSingleton<ScreenFader>.instance.playFade (true, 0.5f, onZoomAnimFinished);
			else
				PrefabSingleton<ScreenFader>.instance.setFade(0);
		} else
			firstUse = false;

		switch( mode ) {
		case Mode.Combat:
			if (GUIController.instance)
				GUIController.instance.showScreenOnly( ScreenType.battle );
			BasicSingleton<BattleController> .instance.startBattle();
			break;
		case Mode.Editor:
			if (GUIController.instance)
				GUIController.instance.showScreenOnly( ScreenType.homebase );
			if (HomebaseScreenController.instance)
				HomebaseScreenController.instance.prepare();
			break;
		case Mode.Scout:
			if (GUIController.instance)
				GUIController.instance.showScreenOnly( ScreenType.scout );
			// Unlike the other cases, this one calls the scout screen without a null check.
			ScoutScreenController.instance.prepare();
			break;
		case Mode.Replay:
			if (GUIController.instance)
				GUIController.instance.showScreenOnly( ScreenType.replay );
			BasicSingleton<BattleController> .instance.startBattle();
			break;
		}
	}

	void onZoomAnimFinished() {
		PrefabSingleton<ScreenFader>.instance.enableRender( false );
	}

	protected virtual void OnEnable()
	{
		initFinger();
		// Each handler added here is removed in OnDisable, so repeated enable and disable never
		// leave handlers registered twice.
		InputManager.m_onFingerTapCB  += onFingerTap;
		InputManager.m_onFingerDragCB += onFingerDrag;
		InputManager.m_onFingerDownCB  += OnFingerDown;
		InputManager.m_onFingerUpCB += onFingerUp;
	}
	
	protected virtual void OnDisable()
	{
		//disable FXs for that cam
		BasicSingleton<PlayfieldCameraController>.instance.setScoutFXActive(false);

		InputManager.m_onFingerTapCB  -= onFingerTap;
		InputManager.m_onFingerDragCB -= onFingerDrag;
		InputManager.m_onFingerDownCB  -= OnFingerDown;
		InputManager.m_onFingerUpCB -= onFingerUp;
	}

	void Update() {
		// Fires once per press, because the timestamp is reset to 0. Example: with 0.4 s and a
		// press at t=10.0, the first frame at or after t=10.4 drops the current building silently
		// and selects the one under the press point. It then swaps the decal for move arrows.
		if( m_fingerDownStartTime > 0 && Time.time - m_fingerDownStartTime >= m_buildingSelectTime) {
			m_fingerDownStartTime = 0f;

			m_longclick = eLongClick.LONG_FINGER_PRESS;
            dropSelectedBuilding(false);
			selectBuilding( m_fingerDownPos );

			Building building = BasicSingleton<Playfield>.instance.getSelectedBuilding ();
			if (building) {
				building.showMoveArrows (true);
                building.showDecal(false);
			}
		}
	}

    /// <summary>
    /// Restores the decal and hides the arrows before the playfield drops the building, optionally
    /// with a sound.
    /// </summary>
    public void dropSelectedBuilding(bool playDropSound)
    {
        Building building = BasicSingleton<Playfield>.instance.getSelectedBuilding();
        if (building)
        {
            building.showMoveArrows(false);
            building.showDecal(true);
            BasicSingleton<Playfield>.instance.setSelectedBuildingDrop(playDropSound);
        }
    }

	void LateUpdate() {

	}

	public Vector2 rotate2D( Vector2 v, float degrees ) {
		// Rotates about the z axis, so positive degrees turn counter-clockwise in the xy plane.
		return Quaternion.Euler(0,0,degrees)*v;
	}


	/// <summary>
	/// Intersects the camera ray with the ground plane y=0 and returns the hit's x and z as a 2D
	/// field position.
	/// </summary>
	public Vector2 screenToGroundPos( Vector2 screenPos ) {
		Ray r = getCamera().ScreenPointToRay( screenPos );
		Plane p = new Plane( new Vector3(0,1,0), 0 );

		float distance = 0f;
		p.Raycast(r, out distance);
		Vector3 ip = r.GetPoint(distance);

		return new Vector2( ip.x, ip.z );
	}

	public void OnFingerDown(FingerInput finger) {
		if( mode == Mode.Editor || mode == Mode.Scout) {
			// Ignored while a press is already pending. A press over GUI is flagged and never
			// starts the timer.
			if( m_fingerDownStartTime == 0 )
			{
				m_fingerCount++;
				if( InputManager.guiInUse ) {
					m_fingerDownStartTime = 0;
					m_fingerIsOverGui = true;
					return;
				}
				m_fingerIsOverGui = false;
				// Adopts this finger when none is tracked or when it is the only finger down.
				if (m_fingerID == -1 || m_fingerCount <= 1 )
				{
					m_fingerID = finger.m_fingerID;
				}
				
				m_fingerDownStartTime = Time.time;
				m_fingerDownPos = finger.m_screenPosition;
			}
		}
	}
    public void setSelectedColor(GameObject go, Color newColor)
    {
        
        if (go)
        {
            MeshRenderer meshRenderer = go.GetComponent<MeshRenderer>();
            // Writes the first material's _Color; Renderer.materials hands back per-renderer
            // material instances.
            meshRenderer.materials[0].SetColor("_Color", newColor);
        }
    }
    public bool isSelectedColor(GameObject go, Color color)
    {
        if (go)
        {
            MeshRenderer meshRenderer = go.GetComponent<MeshRenderer>();
            // Exact colour comparison; red marks a grid decal on an invalid position.
            return meshRenderer.materials[0].GetColor("_Color") == color;
        }
        return false;

    }
    public void onFingerUp( FingerInput finger ) {
		if( mode == Mode.Editor || mode == Mode.Scout) {
			// Any release cancels a pending long press.
			m_fingerDownStartTime = 0; 
			m_fingerCount--;
			// A release from the tracked finger forgets that finger only while a building is being
			// moved; releases from other fingers are ignored.
			if( m_fingerID == finger.m_fingerID) {
				if( m_movingSelectedBuilding )
					m_fingerID = -1;
			} else {
				//ignore, wrong finger
				return;
			}

			if( finger.IsOverGui || m_fingerIsOverGui ) {
				return;
			}

			Building selectedBuilding = BasicSingleton<Playfield>.instance.getSelectedBuilding();
			if (selectedBuilding && selectedBuilding.m_isMoveable) {
				// A red decal marks an invalid spot and leaves the building lifted. Otherwise it
				// is lowered to y=0, with the decal back at DecalBias, white, and the grid hidden.
				m_movedOnInvalidPos = isSelectedColor(selectedBuilding.m_gridDecal, Color.red);
				if (!m_movedOnInvalidPos) {
					selectedBuilding.showDecal (true);
					setSelectedColor (selectedBuilding.m_gridDecal, Color.white);
					BasicSingleton<Playfield>.instance.setGridVisible (false);
					Vector3 p = selectedBuilding.transform.position;
					selectedBuilding.transform.position = new Vector3 (p.x, 0, p.z);
                    if (selectedBuilding.m_gridDecal) {
                        selectedBuilding.m_gridDecal.transform.localPosition = new Vector3(0, DecalBias, 0);
                    }
                }

                // After a long press the release drops the building with a sound; after a short
                // tap it only ends the moving state.
                if (m_longclick == eLongClick.LONG_FINGER_PRESS ) {
                    m_movedOnInvalidPos = false;
                    m_movingSelectedBuilding = false;
                    dropSelectedBuilding(true);
                }
                else {
                    m_movingSelectedBuilding = false;
				}
				m_longclick = eLongClick.NOTHING;
			}
		}
	}

	public void onFingerDrag( FingerInput finger ) {
        //landing pads cannot be dragged
        Building org_building = BasicSingleton<Playfield>.instance.getSelectedBuilding();
        // Landing pads are excluded in every mode, before the mode check.
        if (org_building != null && org_building.gameObject.GetComponent<LandingPadComponent>() != null)
            return;

        if ( mode == Mode.Editor ){
			if( m_fingerID != finger.m_fingerID) {
				return;
			}

			// Dragging cancels a pending long press, so Update will not reselect.
			m_fingerDownStartTime = 0;

			Building selectedBuilding = BasicSingleton<Playfield>.instance.getSelectedBuilding();
			if( selectedBuilding != null && !Singleton<StoryController>.instance.isInTutorialMode() && selectedBuilding.m_isMoveable ) {

				Vector2 vWorldTarget = BasicSingleton<PlayfieldCameraController>.instance.getWorldPoint( finger.m_screenPosition );

				// While moving, the building is raised by ElevationOfMovedBuilding. The decal is
				// offset by the same amount, so it stays DecalBias above ground: 0.05 - 3.0 =
				// -2.95 local puts it at world y 0.05.
				if( m_movingSelectedBuilding ) {

                    selectedBuilding.showDecal(false);
                    BasicSingleton<Playfield>.instance.setBuildingNewPos( selectedBuilding, vWorldTarget );
				    Vector3 p = selectedBuilding.transform.position;
					selectedBuilding.transform.position = new Vector3( p.x, ElevationOfMovedBuilding, p.z );

                    if (selectedBuilding.m_gridDecal) {
                        selectedBuilding.m_gridDecal.transform.localPosition = new Vector3(0, DecalBias - ElevationOfMovedBuilding, 0);
					}
				}
				else if( BasicSingleton<Playfield>.instance.isBuildingInPos( BasicSingleton<Playfield>.instance.getSelectedBuilding(), vWorldTarget ) ) {
					BasicSingleton<Playfield>.instance.setBuildingNewPos( selectedBuilding, vWorldTarget );
					m_movingSelectedBuilding = true;
                    if (selectedBuilding.m_gridDecal) {
                        selectedBuilding.m_gridDecal.transform.localPosition = new Vector3(0, DecalBias, 0);

                    }
                }
			}
		}
	}

	public void onFingerTap( FingerInput finger ) {
        // Set on every tap, before any mode check.
        Singleton<StoryController>.instance.m_checkButtonsOnNextUpdate = true;

		if( mode == Mode.Editor || mode == Mode.Scout ) {
			// A GUI tap clears the over-GUI flag so the next tap on the field is handled.
			if( finger.IsOverGui || m_fingerIsOverGui ) {
				m_fingerIsOverGui = false;
				return;
			}
			if( m_fingerID != finger.m_fingerID ) {
				return;
			}
			m_fingerID = -1;
			m_fingerIsOverGui = false;
			m_fingerDownStartTime = 0;
			m_movedOnInvalidPos = false;
			m_movingSelectedBuilding = false;
			// SHORT_TAP is recorded only when a building was actually selected.
			if (selectBuilding( finger.m_screenPosition ) )
				m_longclick = eLongClick.SHORT_TAP;
			return;
		}

		// Retreat lets taps deploy even outside Combat and even when user interaction is disabled.
		bool stateForceRetreat =  BasicSingleton<BattleController>.instance.currentState == BattleController.StateID.Retreat; //force allow dropping when Retreat

		// in this case, on tap typically we want to deploy troops or weapons
		if (mode != Mode.Combat && !stateForceRetreat ) 
			return;

		if( finger.IsOverGui || (!userInteractionEnabled && !stateForceRetreat) ) {
			return;
		}

		Vector2 fieldPos = BasicSingleton<PlayfieldCameraController>.instance.getWorldPoint( finger.m_screenPosition );

		// A troop deploys only inside the dropzone, clamped into it with zero margin. The troop
		// selection is then cleared, while a weaponry selection stays for further taps.
		if( m_selectedTroopIdx >= 0 ) { // well, okay, but are we inside dropzone?
			if ( BasicSingleton<Playfield>.instance.isInDropzone( fieldPos ) ) {
				fieldPos = BasicSingleton<Playfield>.instance.forcePointIntoDropzone (fieldPos, 0.0f);
				
				Singleton<GameController>.instance.gcp.deployTroop( m_selectedTroopIdx, fieldPos );
				m_selectedTroopIdx=-1;
			}
			else {
				SystemMessages.showErrorMessageAt( "Attack and Scout/Invalid location", SystemMessages.Location.EvenInBattle );
                
				CWUtil.playSoundGroup("GUI/Battle/Invalid location");
			}
		} else if( m_selectedWeaponryIdx >= 0 ) {
			// tryForcePoint may adjust fieldPos through ref before it is used.
			if( BasicSingleton<Playfield>.instance.tryForcePoint( ref fieldPos, 8.0f ) ) {

				Weaponry wp = PrefabSingleton<Player>.instance.getAvailableWeaponryPrefab( m_selectedWeaponryIdx );
				// Hero weaponry deploys only while the hero is active; otherwise the tap is
				// silently ignored.
				if( !wp.m_isHeroWeaponry || BasicSingleton<BattleController>.instance.isHeroActive() ) {
					// Integer half of the screen width, e.g. 1081 gives 540, so taps with x below
					// 540 count as left.
					bool left = ( Screen.width/2 > finger.m_screenPosition.x );
				Singleton<GameController>.instance.gcp.deployWeaponry( m_selectedWeaponryIdx, fieldPos, left );
				}
			} else {
				SystemMessages.showErrorMessageAt( "Attack and Scout/Invalid location", SystemMessages.Location.EvenInBattle );
				CWUtil.playSoundGroup( "GUI/Battle/Invalid location");
			}
		}
	}

	/// <summary>
	/// Resets move state and any pending press, and drops the current selection with a sound. A
	/// null building therefore just deselects and returns false.
	/// </summary>
	public bool selectBuilding( Building building, bool canHarvest = true) {
		
		bool selected = false;
		m_movedOnInvalidPos = false;
		m_movingSelectedBuilding = false;
		m_fingerDownStartTime = 0f;

		Building selectedBuilding = BasicSingleton<Playfield>.instance.getSelectedBuilding();
		if (selectedBuilding != null) {
			//deselect current one first
			dropSelectedBuilding(true);
		}

		if (building != null) {
			// Harvest starts only in Editor at the home base, when the miner has enough harvested
			// and the building is not upgrading.
			if (mode == Mode.Editor && canHarvest && (Singleton<GameController>.instance.activePlanet != null) && Singleton<GameController>.instance.activePlanet.isHomeBase()
                && (building.m_miner != null) && (building.m_miner.hasEnoughHarvestedToShowUpButton()) && (!building.isUpgrading() )) {
				building.startHarvest ();
			}

			// select
			BasicSingleton<Playfield>.instance.selectBuilding( building );
			building.setSelected();
			building.showMoveArrows(true);
			building.setParticlesToLocalSpace (true);

			// Moveable buildings stop being playfield obstacles while selected, except in Scout.
			if( mode != Mode.Scout && building.m_isMoveable )
				BasicSingleton<Playfield>.instance.unregisterObstacle( building.m_playfieldObstacle );
			
			if( building.m_popupController ) {
				building.m_popupController.onBuildingSelected();
			}

            selected = true;
            BuildingHighlight highlight = BuildingHighlight.create(building.gameObject);
            if (highlight)
            {
                highlight.highlightLooped();
            }

		}
		return selected;
	}

	/// <summary>
	/// Harvesting on select is allowed only at the home base; a tap on empty ground finds no
	/// building and deselects.
	/// </summary>
	private bool selectBuilding( Vector2 screenPosition ) {
		return selectBuilding( BasicSingleton<Playfield>.instance.findBuildingOnGrid( BasicSingleton<PlayfieldCameraController>.instance.getWorldPoint( screenPosition ) ), Singleton<GameController>.instance.isAtHomeBase() )  ;
	}
}
