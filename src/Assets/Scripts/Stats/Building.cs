/*
 * Tracks one placed structure on the playfield: its footprint decal and move arrows, scaffolding,
 * the shared HQ shield, and one timed process at a time, which is a self upgrade, a unit upgrade
 * in the research center or a landing pad load. Awake looks up sibling components and registers
 * the building, and Start fills the upgrade economy and resumes any timer from the stored start
 * times. All timed processes share m_activeStartUpgradeUTC, m_upgradeDurationSeconds and
 * m_upgradeTypeInProgess. showUpgradeTimer sets the process type, and OnTimerExpired or
 * cancelUpgrade resets it to None. The static decal cache and the static shield reference are
 * cleared by cleanUp.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

public class Building : Killable {
	/// <summary>
	/// Chooses special behaviour: Hq subscribes to battle end and owns the shield, ResearchCenter
	/// runs unit upgrades, Mine and Nature change how FillEconomy looks up requirements, and
	/// removing a Nature building counts toward an achievement.
	/// </summary>
	public enum eSpecialBuildingType {
		None = 0,
		Hq = 1,
		Radar = 2,
		ResearchCenter = 3,
		Barracks = 4,
		Factory = 5,
		Mine = 6,
		Nature = 7,
		Bunker = 8,
        SpacePort = 9, 
		LAST
	};


	public eSpecialBuildingType	m_specialBuildingType;	
	public bool					m_isMoveable = true;

	public PlayfieldObstacle	m_playfieldObstacle;	
	public Miner				m_miner;
	public Warehouse			m_warehouse;			
	
	/// <summary>
	/// The process the upgrade bar is timing; None means idle, and rush, cancelUpgrade,
	/// OnTimerExpired and the quanta calculation all switch on it.
	/// </summary>
	public enum eUpgradeProcessType {
		None		= 0,
		SelfUpgrade,
		UnitUpgrade,
		LandingPadLoad,
		NotBoughtYet,			// only used in world map
		LAST
	};

	/// <summary>
	/// Set by showUpgradeTimer only after the timer component was found, and reset to None at the
	/// very end of OnTimerExpired and cancelUpgrade.
	/// </summary>
	public eUpgradeProcessType	m_upgradeTypeInProgess;	
	/// <summary>
	/// Seconds counted from m_activeStartUpgradeUTC; zero makes getRemainingUpgradeTime return 0.
	/// </summary>
	public float				m_upgradeDurationSeconds;
	private static string 		m_upgradeBarPrefabName = "Prefabs/GUI/Building Upgrade Timer";
	public GameObject			m_upgradeBar;

	public PendingEconomyOperation		m_pendingEcOp;
	public BuildElement					m_pendingSource;

	public bool							m_useDecal = true;
	// indicator arrows around building
	[HideInInspector]
	public GameObject			m_decal;
	public GameObject			m_gridDecal;

	/// <summary>
	/// Static, so one shield object is shared by every building; hasShield also requires this
	/// building to be the battle HQ.
	/// </summary>
	private static ScaffShield 			m_scaffShield = null;
	
	public EconomyData			m_upgradeEconomy = new EconomyData();
	/// <summary>
	/// Start of a self upgrade only; zero ticks means none is pending, and Start resumes the timer
	/// when it is nonzero. m_activeStartUpgradeUTC below holds the start of whichever process
	/// currently feeds the timer.
	/// </summary>
	public DateTime				m_startUpgradeUTC = new DateTime(0);
	public DateTime				m_activeStartUpgradeUTC = new DateTime(0);

	public BasicShadow[] 		m_shadows;

	[LoadFromSheet("AddEnergyReward")]
	public int					m_actionPoints = 2;

	public LandingPadComponent		m_landingPadComponent;
    public UnitTypeDescriptor    	m_upgradingUnitTypeDescriptor;

	[HideInInspector]
	public bool						m_showHarvestButtonOnly;

	/// <summary>
	/// Filled on the first call to setParticlesToLocalSpace with each child system's original
	/// simulation space.
	/// </summary>
	Dictionary<ParticleSystem, ParticleSystemSimulationSpace> m_particleSystems;

	private Scaff				m_scaff;

	/// <summary>
	/// Indexed by decal size minus one, so it covers footprints from 1x1 to 5x5.
	/// </summary>
	static Texture[] m_decalTextures = new Texture[5];

	// get decal texture
	static private Texture getDecalTexture(int decalSize) {
		// Returns null without a terrain or for sizes outside 1 to 5. For a 3x3 footprint the
		// cache slot is 2 and the texture path ends in "_3x3".
		if (CWTerrain.instance == null || decalSize < 1 || decalSize > 5)
			return null;

		int idx = decalSize - 1;
		if (m_decalTextures[idx] == null) {
			// The terrain name is taken by casting m_type to int and indexing GetNames, which
			// relies on the enum values running 0, 1, 2 in declaration order.
			string texname = "Textures/Decals/" + CWTerrain.Type.GetNames(typeof(CWTerrain.Type))[(int)CWTerrain.instance.m_type] +
				"_" + decalSize + "x" + decalSize;
			m_decalTextures[idx] = Resources.Load<Texture2D>(texname);
		}

		return m_decalTextures[idx];
	}

	/// <summary>
	/// The component lookups must come before addDecal, which reads the obstacle's cell size.
	/// </summary>
	public override void Awake() {
		base.Awake();

		m_playfieldObstacle = this.getComponentInHierarchy<PlayfieldObstacle>();
		m_landingPadComponent = this.getComponentInHierarchy<LandingPadComponent>();
		m_miner = this.getComponentInHierarchy<Miner>();
		m_warehouse = this.getComponentInHierarchy<Warehouse>();

		Playfield.instance.registerBuilding( this );

		// Only the HQ listens for battle end, so it can close the shared shield.
		if (m_specialBuildingType == eSpecialBuildingType.Hq)
			BattleController.instance.m_onBattleFinished += onBattleFinished;

		addDecal();
	}

	private void onBattleFinished()
	{
		closeScaffShield();
	}

	public bool	hasShield {
		get {
			return m_scaffShield != null && BattleController.instance.hqBuilding == this;
		}
	}

	/// <summary>
	/// While the shield is up, attackers target the cell bounding rectangle instead of the impact
	/// vertices.
	/// </summary>
	public Vector2[] attackablePoly {
		get {
			if (hasShield)
				return m_playfieldObstacle.m_cellRectBound;
			else
				return m_playfieldObstacle.m_impactVertices;
		}
	}

	/// <summary>
	/// Skips when a decal already exists, so repeated calls never stack decals.
	/// </summary>
	private void addDecal() {
		if (CWTerrain.instance == null || !m_useDecal || m_decal != null)
			return;

		int width = m_playfieldObstacle.m_cellWidth;
		int height = m_playfieldObstacle.m_cellHeight;

		// currently only square buildings
		if (width != height)
			return;

		// Only square footprints get a decal; a 4x4 building uses the 4x4 texture and a scale of
		// 8.
		Texture tex = getDecalTexture(width);
		if (tex == null)
			return;

		m_decal = CWFactory.instance.create( "BuildingDecal" );
		if (m_decal == null)
			return;

		// The decal's own rotation is saved before parenting and restored afterwards, so the
		// building's rotation does not turn it.
		Quaternion q = m_decal.transform.rotation;
		m_decal.transform.SetParent( this.transform, false );

		float scale = width * 2.0f;
		m_decal.transform.localScale = new Vector3(scale, scale, scale);

		m_decal.GetComponent<Renderer>().material.SetTexture("_MainTex", tex);
		m_decal.name = "BuildingDecal";
		m_decal.transform.rotation = q;


	}
	public void showDecal( bool show ) {
		if (m_decal == null)
			return;
		m_decal.gameObject.SetActive( show );
	}

	/// <summary>
	/// Toggles only the grid renderer; the arrow children keep their own active state.
	/// </summary>
	public void showBuildingGrid(bool show)
	{ 
		if (m_gridDecal)
		{ 
			MeshRenderer mr = m_gridDecal.GetComponent<MeshRenderer>();
			if (mr) { mr.enabled = show; }
		}
	}

    // Find the indicated arrow and show or hide it.
	protected void FindAndShow(string arrowname, bool show)
	{ 
		if (m_gridDecal)
		{ 
			Transform rootObj = m_gridDecal.transform.Find(arrowname);
			if (rootObj)
			{ 
				rootObj.gameObject.SetActive(show);
			}
		}
	}

	/// <summary>
	/// Arrows missing under the grid decal are skipped by FindAndShow.
	/// </summary>
	public void showMoveArrows(bool show)
	{ 
		FindAndShow("Arrow_UR", show);
		FindAndShow("Arrow_BL", show);
		FindAndShow("Arrow_BR", show);
		FindAndShow("Arrow_UL", show);
	}

	/// <summary>
	/// Sets the inherited update flag each time the component is enabled.
	/// </summary>
	void OnEnable() {
		m_readyToUpdate = true;
	}

	/// <summary>
	/// The scaffold is killed at once rather than animated, and the building is unregistered before
	/// the base cleanup runs.
	/// </summary>
	public override void OnDestroy() {

		if (m_scaff != null) {
			m_scaff.kill();
		}

		Playfield.instance.unregisterBuilding( this );

		base.OnDestroy();
	}

	/// <summary>
	/// Only Nature buildings count toward the DemolitionMan achievement.
	/// </summary>
	public void OnRemoved() {
		if(m_specialBuildingType == eSpecialBuildingType.Nature)
		{
			PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.DemolitionMan).Increment(1);
		}
	}

	// grab upgrade reuirement for this building type/level
	public void FillEconomy() {
		if (m_specialBuildingType == eSpecialBuildingType.Mine) {
			m_upgradeEconomy = Singleton<GameData>.instance.getBuildRequirement(typeName, m_level+1);
		}
		else if (m_specialBuildingType == eSpecialBuildingType.Nature) {
            string structName = Singleton<GameData>.instance.getObstaclePrefabNameByTerrainType(typeName + "_" + m_level.ToString(), CWTerrain.Type.Mars);
            m_upgradeEconomy = Singleton<GameData>.instance.getUpgradeRequirement(CWUtil.getPrefabBaseClassName(structName), CWUtil.getPrefabLevel(structName)); 
		}
		else {
			m_upgradeEconomy = Singleton<GameData>.instance.getUpgradeRequirement(typeName, m_level+1);
		}
	}

	/// <summary>
	/// Start clears a leftover scaffold, sets the building HP bar prefab before initHPBar, and
	/// resumes at most one process: a pending self upgrade comes before a unit upgrade, which comes
	/// before a landing pad load.
	/// </summary>
	public override void Start() {
		base.Start();

		// just to be sure
		if (m_scaff != null)
			removeScaff( false );

		m_hpBarPrefabName = "Prefabs/GUI/HP Bar for Buildings";
		initHPBar();

		FillEconomy();
		if (m_startUpgradeUTC.Ticks != 0)
			showUpgradeTimer( eUpgradeProcessType.SelfUpgrade );
		else if (isUnitUpgraderBuilding()) {
			m_upgradingUnitTypeDescriptor = PrefabSingleton <Player>.instance.getUpgradingUnitTypeDescriptor();
			if (m_upgradingUnitTypeDescriptor != null)
				startTimedUnitUpgrade();
		} else if (m_landingPadComponent != null && m_landingPadComponent.m_troop != null) {
			if (m_landingPadComponent.m_troop.isLoading())
				startTimedUnitLoad();
			m_landingPadComponent.updateDisplay();
		}
	}

	/// <summary>
	/// Destroying any building other than the HQ deals indirect damage to the HQ; the building
	/// leaves the active list before the base kill runs.
	/// </summary>
	public override void kill() {
		
		Building hqBuilding = BattleController.instance.hqBuilding;
		if (hqBuilding != null && this != hqBuilding)
			hqBuilding.castIndirectDanageOnHQ();

		Playfield.instance.removeActiveBuilding( this );

		base.kill();
	}

	/// <summary>
	/// Does not delete anything; each static shadow found under this object asks the shadow manager
	/// to recalculate its static geometry.
	/// </summary>
	public void removeShadows() {
		BasicShadow[] shadows = this.GetComponentsInChildren<BasicShadow>();
		if (shadows != null) {
			foreach (BasicShadow shadow in shadows) {
				if (shadow.m_isStatic) {
					Singleton<BasicShadowManager>.instance.recalculateStaticGeometry( shadow );
				}
			}	
		}
	}

	/// <summary>
	/// Deselecting hides the move arrows; the landing pad display refreshes on both selection and
	/// deselection.
	/// </summary>
	public override void Selected( bool selected ) {
		if (!selected) {
			showMoveArrows(false);
		}

		if (m_landingPadComponent)
			m_landingPadComponent.updateDisplay();
    }

    public override void CWUpdate() {
		refreshHPBar();
		refreshResource();
	}

	public override void CWLateUpdate() {
	}

	/// <summary>
	/// Without an obstacle the distance is measured to the building's position instead of its
	/// impact shape.
	/// </summary>
	public override float distanceFrom( Vector2 p ) {
		if (m_playfieldObstacle == null) {
			return (p - position).magnitude;
		}

        return m_playfieldObstacle.impactDistanceFrom(p);
    }

    /// <summary>
    /// Uses the obstacle's impact shape and writes the nearest point into closestPoint.
    /// </summary>
    public override float distanceFrom(Vector2 p, ref Vector2 closestPoint) {
        return (m_playfieldObstacle.impactDistanceFrom(p, ref closestPoint));
    }

	/// <summary>
	/// Leaves the flag unchanged when there is no miner or it mines nothing; otherwise only an
	/// unselected building with enough harvested shows the harvest button alone.
	/// </summary>
	public void refreshResource() {
		if (m_miner == null || m_miner.m_miningType == eResourceType.None)
			return;

		m_showHarvestButtonOnly = !isSelected && m_miner.hasEnoughHarvestedToShowUpButton();
	}

	/// <summary>
	/// currenciesAlso is passed to isFulfilled as 1 or 0; upgrades are never offered in tutorial
	/// mode.
	/// </summary>
	public bool upgradeAvailable( bool currenciesAlso ) {
		return hasMoreLevels() && m_upgradeEconomy.isFulfilled( currenciesAlso? 1 : 0 ) && !Singleton<StoryController>.instance.isInTutorialMode();
	}
	
	/// <summary>
	/// A null or zero economy means the building has reached its last level.
	/// </summary>
	public bool hasMoreLevels() {
		return !EconomyData.isNullOrZero( m_upgradeEconomy );
	}

	/// <summary>
	/// Both start fields get the same time, so Start can resume it later. With delayed set, the bar
	/// is not shown here, but the interaction message is still queued for the next update.
	/// </summary>
	public void startTimedUpgrade( DateTime startTime, bool delayed = false ) {
		m_startUpgradeUTC = startTime;
		m_activeStartUpgradeUTC = m_startUpgradeUTC;
		FillEconomy();
		m_upgradeDurationSeconds = (m_upgradeEconomy != null)? m_upgradeEconomy.m_timeToFinish : 0;
		
		if (!delayed)
			showUpgradeTimer( eUpgradeProcessType.SelfUpgrade );

		MessageDispatcher.sendMessage( PendingEconomyOperation.PlayerInteraction, EnumMessageDelay.kNextUpdate );
	}

	/// <summary>
	/// Runs only in a research center that has a descriptor; m_startUpgradeUTC is left untouched,
	/// so Start's self upgrade check stays false.
	/// </summary>
	public void startTimedUnitUpgrade() {
		if (!isUnitUpgraderBuilding())
			return;

		if (m_upgradingUnitTypeDescriptor == null)
			return;

		m_activeStartUpgradeUTC = m_upgradingUnitTypeDescriptor.m_upgradeStartTimeUtc;
		m_upgradeDurationSeconds = m_upgradingUnitTypeDescriptor.m_upgradeDuration;
		showUpgradeTimer( eUpgradeProcessType.UnitUpgrade );

		MessageDispatcher.sendMessage(PendingEconomyOperation.PlayerInteraction, EnumMessageDelay.kNextUpdate);
	}

	/// <summary>
	/// Duration is the load end minus the load start; a load from 10:00:00 to 10:02:30 gives 150
	/// seconds.
	/// </summary>
	public void startTimedUnitLoad() {
		if (m_landingPadComponent == null || m_landingPadComponent.m_troop == null || m_landingPadComponent.m_troop.hasNoType() || !m_landingPadComponent.m_troop.isLoading())
			return;

		m_activeStartUpgradeUTC = m_landingPadComponent.m_troop.m_loadStartTimeUtc;
		m_upgradeDurationSeconds = (float)(m_landingPadComponent.m_troop.m_loadingEnds - m_landingPadComponent.m_troop.m_loadStartTimeUtc).TotalSeconds;
		showUpgradeTimer( eUpgradeProcessType.LandingPadLoad );

		MessageDispatcher.sendMessage(PendingEconomyOperation.PlayerInteraction, EnumMessageDelay.kNextUpdate);
	}

	/// <summary>
	/// Needs a nonzero start time and reuses an existing bar. The process type is set before
	/// setDuration, because a timer that has already elapsed calls OnTimerExpired at once, and that
	/// method branches on the type.
	/// </summary>
	private void showUpgradeTimer( eUpgradeProcessType upgradeProcessType ) {
		if (m_activeStartUpgradeUTC.Ticks == 0 || string.IsNullOrEmpty( m_upgradeBarPrefabName ))
			return;

		if (m_upgradeBar == null)
			m_upgradeBar = (GameObject)Instantiate( Resources.Load( m_upgradeBarPrefabName ) );
		if (m_upgradeBar == null)
			return;

		m_upgradeBar.transform.SetParent( this.transform, false );
		m_upgradeBar.transform.localPosition = Vector3.zero;

		HumanReadableTimer hrt = m_upgradeBar.GetComponent<HumanReadableTimer>();
		if (hrt == null)
			return;

		m_upgradeTypeInProgess = upgradeProcessType;
		bool running = hrt.setDuration( m_activeStartUpgradeUTC, m_upgradeDurationSeconds );
		if (!running)
			OnTimerExpired();

		if (m_popupController) {
			m_popupController.onBuildingSelected();
		}
	}

	/// <summary>
	/// Goes negative once the finish time has passed; a start of 12:00:00 with 600 seconds, read at
	/// 12:04:00, gives 360.
	/// </summary>
	public float getRemainingUpgradeTime() {
		if (m_activeStartUpgradeUTC.Ticks == 0 || m_upgradeDurationSeconds == 0)
			return 0;

		DateTime finishTime = m_activeStartUpgradeUTC.AddSeconds(m_upgradeDurationSeconds);
		return (float)(finishTime - DateTime.UtcNow).TotalSeconds;
	}

	/// <summary>
	/// Tutorial mode never costs quanta. Each process asks its own economy or troop to price the
	/// remaining seconds.
	/// </summary>
	public int calculateRemainingUpgradeQuanta() {

		if(Singleton<StoryController>.instance.isInTutorialMode())
			return 0;
		
		switch (m_upgradeTypeInProgess) {
			case eUpgradeProcessType.LandingPadLoad:
				return m_landingPadComponent.m_troop.calculateRemainingRushQuanta( getRemainingUpgradeTime() );
            case eUpgradeProcessType.SelfUpgrade:
				return m_upgradeEconomy.calculateRemainingRushQuanta( getRemainingUpgradeTime() );
            case eUpgradeProcessType.UnitUpgrade:
                return m_upgradingUnitTypeDescriptor.m_upgradeEconomy.calculateRemainingRushQuanta(getRemainingUpgradeTime());
            default:
				return 0;
		}
	}

	/// <summary>
	/// A self or unit upgrade records the remaining seconds in the stats before rushing. A
	/// successful rush finishes through OnTimerExpired; a failed one opens the not-enough-quanta
	/// dialog.
	/// </summary>
	public void rush() {
		if (!isUpgrading())
			return;

		bool bRet = false;
		switch (m_upgradeTypeInProgess) {
			case eUpgradeProcessType.LandingPadLoad:
				bRet = m_landingPadComponent.m_troop.rushWithQuanta();
				break;
            case eUpgradeProcessType.SelfUpgrade:
				Singleton<GameStats>.instance.SetBuildAndResearchTimeReceived((int)getRemainingUpgradeTime());
				bRet = m_upgradeEconomy.rush();
				break;
            case eUpgradeProcessType.UnitUpgrade:
                Singleton<GameStats>.instance.SetBuildAndResearchTimeReceived((int)getRemainingUpgradeTime());
                bRet = m_upgradingUnitTypeDescriptor.m_upgradeEconomy.rush();
               break;
		}

		if (bRet) {
			OnTimerExpired();
			MessageDispatcher.sendMessage( PendingEconomyOperation.PlayerInteraction, EnumMessageDelay.kNextUpdate );
		} else {
			GUIController.instance.showScreen( ScreenType.notEnoughQuantaDialog );
		}
	}

	public bool isUpgrading() {
		return (m_upgradeTypeInProgess != eUpgradeProcessType.None);
	}

	// handler for upgrade finished message
	public void OnTimerExpired() {
		// The operation describes what finished and is passed to the story controller and to
		// playFinishSounds.
		PendingEconomyOperation operation = new PendingEconomyOperation();

		if (m_miner != null) {
			// set last mining time to be the end of this upgrade, so the player doesn't get free resources for the time off
			m_miner.m_lastMiningTimeUtc = TimeUtil.ConvertUnixToDateTime( TimeUtil.ConvertDateTimeToUnix( m_activeStartUpgradeUTC ) + (uint)m_upgradeDurationSeconds );
			// The finish time goes through whole unix seconds, so the uint cast drops any
			// fractional part of the duration.
			DateTime currTime = DateTime.UtcNow;
			// if the last mining time is the future, set it to the present
			// this happens because of server time corrections
			if (m_miner.m_lastMiningTimeUtc.Ticks > currTime.Ticks)
				m_miner.m_lastMiningTimeUtc = currTime;
		}

		// Clear upgrade start time
		m_activeStartUpgradeUTC = new DateTime( 0 );
		// Timing state is cleared first so nothing below sees a running process, while
		// m_upgradeTypeInProgess keeps the type until the end.
		m_upgradeDurationSeconds = 0;

		if (m_upgradeBar)
			Destroy(m_upgradeBar);

		bool isWeaponry = false;

		// At level 0 this was a deployment and the scaffold closes; otherwise the scaffold is
		// detached from the building, keeping its world position.
		if (m_upgradeTypeInProgess == eUpgradeProcessType.SelfUpgrade) {
			
			// If this was a deployment then remove the scaffolding
			if (m_level == 0) {
				removeScaff( false );
			} else if (m_scaff != null) {
				m_scaff.transform.SetParent( null, true );
			}

			// Do upgrade
			m_startUpgradeUTC = new DateTime( 0 );
			PrefabSingleton<Player>.instance.addXp( m_upgradeEconomy.m_xpReward );

			if (m_level == 0) {

				// A deployment becomes level 1 and refills the economy for level 2; mines report
				// DeployMine and other buildings DeployBuilding.
				m_level = 1;
				if (Singleton<GameController>.instance.isAtHomeBase())
					PrefabSingleton<Player>.instance.setSpecialBuilding(this);

				m_upgradeEconomy = Singleton<GameData>.instance.getUpgradeRequirement(typeName, m_level+1);
				operation.m_targetBuilding = this;
				if (m_specialBuildingType == eSpecialBuildingType.Mine)
					operation.m_operationType = PendingEconomyOperation.eOperationType.DeployMine;
				else
					operation.m_operationType = PendingEconomyOperation.eOperationType.DeployBuilding;
			}
			else {
				// For a real upgrade, the building returned by buildingLevelUp becomes the
				// operation target.
				operation.m_targetBuilding = Playfield.instance.buildingLevelUp( this, null, true );
				operation.m_operationType = PendingEconomyOperation.eOperationType.UpgradeBuilding;
			}

            // Storage limits are recomputed only at the home base and only when this building has
            // a warehouse.
            if (Singleton<GameController>.instance.isAtHomeBase() && m_warehouse != null)
				PrefabSingleton<Player>.instance.calculateMaxStorages();

			// Tell Story controller about deployment completion
			Singleton<StoryController>.instance.onEconomyEvent( operation, true );

            BuildScreen.economyChanged();
		}
        else if (m_upgradeTypeInProgess == eUpgradeProcessType.UnitUpgrade && m_upgradingUnitTypeDescriptor != null) {
            
			// Mine types report UpgradeMine. Other units report UpgradeUnit and record isWeaponry
			// for the sound. In both branches the descriptor finishes and is cleared, and no
			// target building is set.
			if (Singleton<CWFactory>.instance.isMine(m_upgradingUnitTypeDescriptor.m_unitType)) {
				
                operation.m_operationType = PendingEconomyOperation.eOperationType.UpgradeMine;
                Singleton<StoryController>.instance.onEconomyEvent(operation, true);
				m_upgradingUnitTypeDescriptor.finishUpgrade();
			}
			else {
				isWeaponry = Singleton<CWFactory>.instance.isWeaponry( m_upgradingUnitTypeDescriptor.m_unitType );
	            
				operation.m_operationType = PendingEconomyOperation.eOperationType.UpgradeUnit;
                Singleton<StoryController>.instance.onEconomyEvent(operation, true);
	            m_upgradingUnitTypeDescriptor.finishUpgrade();
			}

            BuildScreen.economyChanged();
            m_upgradingUnitTypeDescriptor = null;
        } else if (m_upgradeTypeInProgess == eUpgradeProcessType.LandingPadLoad &&
			m_landingPadComponent != null && m_landingPadComponent.m_troop != null) {
				
            // Loading finishes, the pad display refreshes, and a selected pad is deselected.
            m_landingPadComponent.m_troop.finishLoading(true);
            m_landingPadComponent.updateDisplay();

			operation.m_operationType = PendingEconomyOperation.eOperationType.LoadUnit;
            operation.m_targetBuilding = this;
            Singleton<StoryController>.instance.onEconomyEvent(operation, true);

            if (isSelected)
                Playfield.instance.clearSelectedBuilding();
        }

		playFinishSounds( operation.m_operationType, isWeaponry );

		// set that this building doesn't have anything in progress
		m_upgradeTypeInProgess = eUpgradeProcessType.None;
	}

	/// <summary>
	/// When the building has a Weapon child, the turret sound is tried first, and the building
	/// sound is used if that returns null. The LoadUnit sound result is not kept, so that case
	/// never chains the unlock sound.
	/// </summary>
	public void playFinishSounds( PendingEconomyOperation.eOperationType operationType, bool isWeaponry = false ) {

		bool hasWeapon = (GetComponentInChildren<Weapon>() != null);
		var playSoundResult = (DarkTonic.MasterAudio.PlaySoundResult)null;

		switch (operationType) {
		case PendingEconomyOperation.eOperationType.DeployBuilding:
		case PendingEconomyOperation.eOperationType.DeployMine:
			if (hasWeapon)
				playSoundResult = CWUtil.playSoundGroup( "GUI/Homebase/Deploy finished/Turret" );
			if (playSoundResult == null)
				playSoundResult = CWUtil.playSoundGroup( "GUI/Homebase/Deploy finished/Building" );
			break;

		case PendingEconomyOperation.eOperationType.LoadUnit:
			CWUtil.playSoundGroup( "GUI/Homebase/Deploy finished/Unit" );
			break;

		case PendingEconomyOperation.eOperationType.UpgradeBuilding:
		case PendingEconomyOperation.eOperationType.UpgradeBuildingInstant:
			if (hasWeapon)
				playSoundResult = CWUtil.playSoundGroup( "GUI/Homebase/Upgrade finished/Turret" );
			if (playSoundResult == null)
				playSoundResult = CWUtil.playSoundGroup( "GUI/Homebase/Upgrade finished/Building" );
			break;

		case PendingEconomyOperation.eOperationType.UpgradeMine:
		case PendingEconomyOperation.eOperationType.UpgradeUnit:
			playSoundResult = CWUtil.playSoundGroup( "GUI/Homebase/Upgrade finished/" + (isWeaponry? "Weaponry" : "Unit") );
			break;

		default:
			break;
		}

		if (playSoundResult != null && BuildingUpgradeDialog.checkIfBuildingUpgradeGivesUnlocks( this )) {
		    // The new-upgrades sound is chained to play when the finish sound ends, and only when
		    // this upgrade gives unlocks.
		    playSoundResult.ActingVariation.SoundFinished += delegate {
		        CWUtil.playSoundGroup("GUI/Homebase/Upgrade finished/New upgrades", 0.5f);
		    };
		}
	}

	public void debugSpeedUpUpgrade() {
		// Shortens the running upgrade bar to five seconds.
		m_upgradeBar.GetComponent<HumanReadableTimer>().setDuration( 5.0f );
	}

	// Cancel process
	public void cancelUpgrade() {
		if (!isUpgrading())
			return;
			
		m_activeStartUpgradeUTC = new DateTime( 0 );
		m_upgradeDurationSeconds = 0;

		// Remove progress bar
		if (m_upgradeBar)
			Destroy(m_upgradeBar);

		switch (m_upgradeTypeInProgess) {
			case eUpgradeProcessType.LandingPadLoad:
				m_landingPadComponent.m_troop.cancelLoading();
				m_landingPadComponent.updateDisplay();
				break;
			case eUpgradeProcessType.SelfUpgrade:	
			{
				// Cancel construction
				EconomyData halfEcon = EconomyData.multiply( m_upgradeEconomy, 0.5f );
				halfEcon.purchase(-1);

				// remove upgrade
				m_startUpgradeUTC = new DateTime( 0 );

				// A building cancelled during its first deployment is taken off the playfield.
				if (m_level == 0)
					Playfield.instance.removeBuilding( this );
				break;
			}
			case eUpgradeProcessType.UnitUpgrade:
				m_upgradingUnitTypeDescriptor.cancelUpgrade();
				break;
		}
		
		m_upgradeTypeInProgess = eUpgradeProcessType.None;
		removeScaff();
	}

	/// <summary>
	/// The snapshot is taken on the first call, inactive children included, so systems added later
	/// are not tracked. Moving switches them to Local so particles travel with the building;
	/// stopping restores the saved spaces, and destroyed systems are skipped.
	/// </summary>
	public void setParticlesToLocalSpace( bool isMoving ) {
		
		if (m_particleSystems == null) {
			m_particleSystems = new Dictionary<ParticleSystem, ParticleSystemSimulationSpace>();

			// Get particle systems and remember the default space parameter
			ParticleSystem[] particleSystems = transform.GetComponentsInChildren<ParticleSystem>(true);
			foreach (ParticleSystem particleSystem in particleSystems) {
				m_particleSystems[particleSystem] = particleSystem.simulationSpace;
			}
		}

		// move or restore
		foreach (KeyValuePair<ParticleSystem, ParticleSystemSimulationSpace> pair in m_particleSystems) {
			if (pair.Key != null) {
				pair.Key.simulationSpace = isMoving ? ParticleSystemSimulationSpace.Local : pair.Value;
			}
		}
	}

    public void reset() {
        m_playfieldObstacle.reset();
    }

    /// <summary>
    /// Only the research center runs unit upgrades.
    /// </summary>
    public bool isUnitUpgraderBuilding() {
        return m_specialBuildingType == eSpecialBuildingType.ResearchCenter;
    }

	// returns icon of thing being build/upgraded
	public Sprite getUpgradingIcon() {
		Sprite icon = null;

		string buildingType;
		if (m_level == 0)
			buildingType = "build";
		else
			buildingType = "upgrade";
		int buildingLevel = -1;

		if (m_upgradeTypeInProgess == eUpgradeProcessType.LandingPadLoad) {
			buildingType = m_landingPadComponent.m_troop.m_unitType;
			buildingLevel = m_landingPadComponent.m_troop.m_level;
		}
		else
		if (m_upgradeTypeInProgess == eUpgradeProcessType.UnitUpgrade) {
			UnitTypeDescriptor unitType = PrefabSingleton<Player>.instance.getUpgradingUnitTypeDescriptor();
			if (unitType != null) {
				buildingType = unitType.m_unitType;
				buildingLevel = unitType.m_level;
			}
		}

		icon = Singleton<GameData>.instance.getSprite(buildingType, buildingLevel, eSpriteSize.Small);

		if (m_upgradeBar) {
			HumanReadableTimer hrt = m_upgradeBar.GetComponent<HumanReadableTimer>();
			if (hrt != null && hrt.icon != null) {
				hrt.icon.sprite = icon;
			}
		}

		return icon;
	}

	/// <summary>
	/// Shows m_actionPoints, which is loaded from the AddEnergyReward sheet column, flying up from
	/// the popup.
	/// </summary>
	public void showEnergyCollectingEffect() {
		if (m_popupController != null)
			m_popupController.flyUpAmount( m_actionPoints );
	}

	/// <summary>
	/// Returns the existing shield if one exists. The prefab name joins the race prefix with the
	/// cell width and height, so a 4x4 non-Alterian building asks for "T_Scaff_shield_44".
	/// </summary>
	public Scaff addShieldScaff() {

		if (m_scaffShield != null)
			return m_scaffShield;

		string racePrefix = (PrefabSingleton<Player>.instance.m_playerProfile.race == (int)Player.eRaceType.Alterian) ? "A_" : "T_";
		string prefabName = racePrefix + "Scaff_shield_" + m_playfieldObstacle.m_cellWidth.ToString() + m_playfieldObstacle.m_cellHeight.ToString();

		GameObject scaffObj = Singleton<CWFactory>.instance.create( prefabName );
		if (scaffObj != null) {
			m_scaffShield = scaffObj.GetComponent<ScaffShield>();
			m_scaffShield.transform.position = transform.position;
			m_scaffShield.transform.SetParent( transform );
			m_scaffShield.playOpen();
		}

		return m_scaffShield;
	}

	public void flickShield() {
	}

	/// <summary>
	/// A building with a weapon uses the turret scaffold. Otherwise only 3x3, 4x4 and 5x5
	/// footprints have one, and any other size returns null. startNew plays the opening animation;
	/// otherwise the scaffold appears already standing.
	/// </summary>
	public Scaff addScaff( bool startNew = true ) {

		if (m_scaff != null)
			return m_scaff;

		string racePrefix = (PrefabSingleton<Player>.instance.m_playerProfile.race == (int)Player.eRaceType.Alterian) ? "A_" : "T_";
		string prefabName = racePrefix + "Scaff_";
		if (hasWeapon) {
			prefabName += "Turret";
		}
		else if (m_playfieldObstacle.m_cellWidth == 3 && m_playfieldObstacle.m_cellHeight == 3) {
			prefabName += "33";
		}
		else if (m_playfieldObstacle.m_cellWidth == 4 && m_playfieldObstacle.m_cellHeight == 4) {
			prefabName += "44";
		}
		else if (m_playfieldObstacle.m_cellWidth == 5 && m_playfieldObstacle.m_cellHeight == 5) {
			prefabName += "55";
		}
		else {
			return null;
		}

		GameObject scaffObj = Singleton<CWFactory>.instance.create( prefabName );
		if (scaffObj != null) {
			m_scaff = scaffObj.GetComponent<Scaff>();
			m_scaff.transform.position = transform.position;
			m_scaff.transform.SetParent( transform );
			if (startNew) {
				m_scaff.playOpen();
			} else {
				m_scaff.playStand();
			}
		}

		return m_scaff;
	}

	/// <summary>
	/// The non-immediate path re-parents the scaffold to this building before closing it, since
	/// OnTimerExpired may have detached it. The reference is dropped so addScaff can create a new
	/// one.
	/// </summary>
	public void removeScaff( bool immediately = false ) {
		if (m_scaff != null) {
			if (immediately) {
				m_scaff.kill();
			} else {
				m_scaff.transform.SetParent( transform );
				m_scaff.playClose();
			}

			m_scaff = null;
		}
	}

	/// <summary>
	/// Nature uses the vertical extent of the obstacle vertices, so y values from 1 to 4 give 3;
	/// empty vertices give 0. Every other type uses the cell height.
	/// </summary>
	public float getPopupRectHeight() {
		if (m_specialBuildingType == eSpecialBuildingType.Nature) {
			if (m_playfieldObstacle.m_vertices.Length > 0)
				return m_playfieldObstacle.m_vertices.Max( x => x.y ) - m_playfieldObstacle.m_vertices.Min( x => x.y );
			else
				return 0;
		}
		return m_playfieldObstacle.m_cellHeight;
	}

	/// <summary>
	/// Clearing the static reference makes hasShield false for every building and lets
	/// addShieldScaff create a new shield.
	/// </summary>
	public void closeScaffShield() {
		if (m_scaffShield == null)
			return;

		m_scaffShield.playClose();
		m_scaffShield = null;
	}

	/// <summary>
	/// The HQ drops its shield once HP is at or below a quarter of max; with 1000 max HP that is
	/// 250.
	/// </summary>
	public override float onHit( float damage, float immobiliseTime = 0.0f ) {
		
		damage = base.onHit( damage, immobiliseTime );
		if (m_specialBuildingType == eSpecialBuildingType.Hq && m_scaffShield != null && curHP <= m_maxHP * 0.25f)
			closeScaffShield();

		return damage;
	}

	/// <summary>
	/// Deals 75% of max HP divided by the attackable building count, capped at 20% of max HP, and
	/// never pushes HP below the 25% floor. With 1000 max HP and 5 buildings that is 150; with 2 it
	/// is 375, capped to 200. A count of zero gives an infinite float, which the cap turns into
	/// 200.
	/// </summary>
	private void castIndirectDanageOnHQ()
	{
		// minimum HQ HP
		float minHealth = m_maxHP * 0.25f;
		
		if (curHP <= minHealth)
			return;
		
		int cnt = BattleController.instance.m_attackableBuildingCount;
		
		float dmg = (m_maxHP * 0.75f) / cnt;
		dmg = Mathf.Min( m_maxHP * 0.2f, dmg );
		
		// A hit that would reach the floor is not applied; HP is set straight to the floor
		// instead.
		if (curHP - dmg > minHealth) {
			if (m_scaffShield != null)
				m_scaffShield.playFlick();
			onHit(dmg);
		}
		else {
			curHP = minHealth;
		}
	}

	/// <summary>
	/// Resets all triggers first so only the given trigger is pending afterwards.
	/// </summary>
	public void setPopupAnimator( string onlyTrigger ) {
		if (m_popupController == null || m_popupController.m_animator == null)
			return;

		CWUtil.resetAnimatorTriggers( m_popupController.m_animator );

		// ...and "switch on" only the given one.
		m_popupController.m_animator.SetTrigger( onlyTrigger );
    }

    /// <summary>
    /// Static teardown: the decal cache is emptied so the next terrain loads its own textures, and
    /// the shared shield is killed.
    /// </summary>
    public static void cleanUp() {

		for (int i = 0; i < m_decalTextures.Length; i++)
			m_decalTextures[i] = null;

		if (m_scaffShield != null)
			m_scaffShield.kill();
	}

	/// <summary>
	/// Creates the popup only once. It is parented keeping world space and scaled by the inverse of
	/// the building's scale, so a building scaled by 2 gives the popup 0.5.
	/// </summary>
	public override void initPopup() {

		if (m_popupController != null)
			return;

		GameObject popupPrefab = Resources.Load<GameObject>( "Prefabs/GUI/BuildingPopupBasic" );
		if (popupPrefab == null)
			return;

		GameObject buildingPopup = MonoBehaviourExt.Instantiate(popupPrefab);
		buildingPopup.transform.SetParent(this.transform, true);
		buildingPopup.transform.localScale = new Vector3(1.0f / this.transform.localScale.x, 1.0f / this.transform.localScale.y, 1.0f / this.transform.localScale.z);
		buildingPopup.transform.localPosition = Vector3.zero;

		m_popupController = buildingPopup.GetComponent<PopupController>();
	}

}
