/*
 * Shows info and upgrade panels for a building or a unit type, and turns the panel buttons into
 * queued economy operations. One of the two create overloads stores the type name, level and
 * upgrade economy, and createInner builds the shared UnitInfoDialog, fills the unlock list and the
 * cost fields. setMode then switches the navigation buttons and panels for the chosen Mode, and
 * the switch buttons call it again later. The upgrade and instant buttons hide the screen, queue a
 * PendingEconomyOperation with EconomyController and either fire it or open a confirm or
 * not-enough-quanta dialog. Closing the dialog in HQUpgraded mode starts a story dialog.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using I2.Loc;

public class BuildingUpgradeDialog : CWScreen {
	public enum Mode { 
		UnitInfo,						// base panel is unit info
		UnitInfoAndUpgradeButton,		// base panel is unit info, with *move to upgrade* button
		UnitUpgrade,					// requirements met, basic info
		UnitUpgradeAndBackButton,		// with *back* button
		HQUpgraded						//hq has just upgraded so show "now you can upgrade" etc
	};
	
	//Buttons for navigation
	[Header("Buttons for navigation")]
	public GameObject					m_setModeFromInfoToUpgradeButton;
	[Tooltip("Back")]
	public GameObject					m_setModeFromUpgradeToInfoButton;
	
	//Unlocks
	[Header("Unlocks")]
	public bool							m_putUnlocksPanelInInfoList;
	public GameObject					m_unlocksPanel;
	public Transform					m_unlocksHolder;
	public GameObject					m_unlockPrefab;
	
	//description panel
	[Header("Description panel")]
	public GameObject					m_infoDescriptionPanel;
	
	//Requirements met panel
	[Header("Requirements met panel")]
	public GameObject					m_requirementsMetPanel;
	public Text							m_instantQuantaText;
	public EnabledDisabledGraphic		m_requiredQuantaEnableDisabler;
	public GameObject					m_requiredIridiumLabel;
	public Text							m_requiredIridiumText;
	public EnabledDisabledGraphic		m_requiredIridiumEnableDisabler;
	public GameObject					m_requiredCarbonLabel;
	public Text							m_requiredCarbonText;
	public EnabledDisabledGraphic		m_requiredCarbonEnableDisabler;
	public GameObject					m_requiredUraniumLabel;
	public Text							m_requiredUraniumText;
	public EnabledDisabledGraphic		m_requiredUraniumEnableDisabler;
	public Text							m_upgradeTimeText;
	
	//requirements needed panel
	[Header("Requirements needed panel")]
	public GameObject					m_requirementsNeededPanel;
	public Text							m_requirementsText;
	public GameObject					m_showMeButton;
	
	[Header("Misc")]
	public UnitInfoDialog				m_unitInfoDialog;
	
	/// <summary>
	/// Exactly one of m_currentBuilding and m_unitTypeDescriptor is set by each create call; the
	/// button handlers use it to choose the operation type.
	/// </summary>
	Building							m_currentBuilding = null;
	UnitTypeDescriptor					m_unitTypeDescriptor = null;
	EconomyData							m_upgradeEconomy = null;
	string								m_typeName;
	int									m_level = -1;
	Mode								m_mode;
	
	// Use this for initialization
	void Awake () {
		if( m_unitInfoDialog == null ) m_unitInfoDialog = GetComponent<UnitInfoDialog>( );
	}
	
	/// <summary>
	/// With a null descriptor or no upgrade economy this returns after the first three assignments,
	/// so m_upgradeEconomy, m_typeName and m_level keep the values from any earlier create.
	/// </summary>
	public void create( Mode mode, UnitTypeDescriptor unitTypeDescriptor ){
		m_unitTypeDescriptor = unitTypeDescriptor;
		m_currentBuilding = null;
		m_mode = mode;

		if (m_unitTypeDescriptor == null || m_unitTypeDescriptor.m_upgradeEconomy == null )
			return;
		
		m_upgradeEconomy = m_unitTypeDescriptor.m_upgradeEconomy;
		m_typeName = m_unitTypeDescriptor.m_unitType;
		m_level = m_unitTypeDescriptor.m_level;
		createInner();
		setMode( m_mode );
	}
	
	/// <summary>
	/// Same early return as the descriptor overload when the building or its upgrade economy is
	/// null.
	/// </summary>
	public void create( Mode mode, Building currentBuilding ){
		m_currentBuilding = currentBuilding;
		m_unitTypeDescriptor = null;
		m_mode = mode;
		
		if( m_currentBuilding == null || m_currentBuilding.m_upgradeEconomy == null )
			return;
		
		m_upgradeEconomy = currentBuilding.m_upgradeEconomy;
		m_typeName = currentBuilding.typeName;
		m_level = currentBuilding.m_level;
		createInner();
		setMode( m_mode );
	}
	
	private void createInner(){
		if( m_unitInfoDialog == null )
			return;

		// The unlocks panel is moved out of m_infoHolder while m_unitInfoDialog.create runs, then
		// put back into it afterwards.
		if ( m_unlocksPanel != null && m_putUnlocksPanelInInfoList )
				m_unlocksPanel.transform.SetParent( this.transform );
		// The third argument is true for the three modes that show the upgrade view rather than
		// plain unit info.
		m_unitInfoDialog.create( m_typeName, m_level,
		                        m_mode == Mode.UnitUpgrade || m_mode == Mode.UnitUpgradeAndBackButton || m_mode == Mode.HQUpgraded,
		                        m_currentBuilding);
		if ( m_unlocksPanel != null && m_putUnlocksPanelInInfoList )
			m_unlocksPanel.transform.SetParent( m_unitInfoDialog.m_infoHolder );
		
		populateUnlocks();
		var player = PrefabSingleton<Player>.instance;
		if (m_mode == Mode.HQUpgraded)
		{
			MasterAudio.StopBus("voice");
			CWUtil.playSoundGroup("GUI/Homebase/Upgrade finished/HQ",0f);
		} else {
			// When isFulfilled(0) holds, each resource row is filled; a row's label is hidden when
			// that resource cost is 0, and each EnabledDisabledGraphic reflects whether the
			// player's stock is at least the cost.
			if (m_upgradeEconomy.isFulfilled(0)){
				m_instantQuantaText.text = m_upgradeEconomy.m_instantQuanta.ToString();
				m_requiredQuantaEnableDisabler.changeGraphic(player.m_playerProfile.quanta >= m_upgradeEconomy.m_instantQuanta);
				m_requiredIridiumLabel.SetActive(m_upgradeEconomy.m_iridium != 0);
				m_requiredIridiumText.text = m_upgradeEconomy.m_iridium.ToString();
				m_requiredIridiumEnableDisabler.changeGraphic(player.m_playerProfile.iridium >= m_upgradeEconomy.m_iridium);
				m_requiredCarbonLabel.SetActive(m_upgradeEconomy.m_carbon != 0);
				m_requiredCarbonText.text = m_upgradeEconomy.m_carbon.ToString();
				m_requiredCarbonEnableDisabler.changeGraphic(player.m_playerProfile.carbon >= m_upgradeEconomy.m_carbon);
				m_requiredUraniumLabel.SetActive(m_upgradeEconomy.m_uranium != 0);
				m_requiredUraniumText.text = m_upgradeEconomy.m_uranium.ToString();
				m_requiredUraniumEnableDisabler.changeGraphic(player.m_playerProfile.uranium >= m_upgradeEconomy.m_uranium);
				m_upgradeTimeText.text = HumanReadableTimer.formatTime(m_upgradeEconomy.m_timeToFinish, false);
			} else if (m_requirementsText && m_currentBuilding != null)
				m_requirementsText.text = Singleton<EconomyController>.instance.getEconomyFailReason(m_typeName, m_level + 1, m_upgradeEconomy, BuildScreen.buildScreenMode.Upgrade, 0 );
			
		}
			
	}
	
	void populateUnlocks(){
		//Clear the unlocks holder
		while( m_unlocksHolder.childCount != 0 ){
			var child = m_unlocksHolder.GetChild(0);
			if( child ){
				if( child.gameObject ){
					child.SetParent( null );
					Destroy(child.gameObject);
				}
			}
		}
		
		EconomyData playerEconomyCurrent = EconomyData.getPlayerEconomy();
		EconomyData playerEconomyAfterUpgradingTarget = EconomyData.getPlayerEconomy();
		
		//Increase the playerHQ to the desired level
		if( m_currentBuilding == null ) return;
		// Two copies of the player economy model "before" and "after". In HQUpgraded mode the HQ
		// has already risen, so the before copy is lowered by one; otherwise the after copy gets
		// the matching special building raised by one.
		if (m_mode == Mode.HQUpgraded)
		{
			playerEconomyCurrent.m_hqLevel--;
		}
		else
		{
			switch( m_currentBuilding.m_specialBuildingType ){
			case Building.eSpecialBuildingType.Hq:
				playerEconomyAfterUpgradingTarget.m_hqLevel++;
				break;
			case Building.eSpecialBuildingType.Barracks:
				playerEconomyAfterUpgradingTarget.m_barracksLevel++;
				break;
			case Building.eSpecialBuildingType.Factory:
				playerEconomyAfterUpgradingTarget.m_factoryLevel++;
				break;
			case Building.eSpecialBuildingType.ResearchCenter:
				playerEconomyAfterUpgradingTarget.m_researchCenterLevel++;
				break;
			default:
				// nothing unlocks by other means
				return;
			}
		}
		
		//Add unlocks
		var unlockedElements = new Dictionary<string, EconomyData>();
		foreach (var typeName in Singleton<GameData>.instance.m_unitsAndBuildings.Keys){
			if (!Singleton<GameData>.instance.isRaceCompatible( typeName ))
				continue;
			
			// Mines are checked against their build requirement at the player's current mine
			// level; all other types use the upgrade requirement for level 1.
			int level = 1;
			EconomyData targetElementBuildReq = null;
			
			if (Singleton<CWFactory>.instance.isMine( typeName )){
				var descr = PrefabSingleton<Player>.instance.getUnitTypeDescriptor( typeName );
				if (descr != null)
					level = descr.m_level;
				targetElementBuildReq = Singleton<GameData>.instance.getBuildRequirement( typeName, level );
			}
			else
				targetElementBuildReq = Singleton<GameData>.instance.getUpgradeRequirement( typeName, level );
			
			
			var currentlyFulfilled =  targetElementBuildReq.canFulfillIf(playerEconomyCurrent,0);
			var afterUpgradeFulfilled =  targetElementBuildReq.canFulfillIf(playerEconomyAfterUpgradingTarget,0);
			
			var currentAnount =  Singleton<GameData>.instance.getMaxAmount( typeName, playerEconomyCurrent.m_hqLevel );
			var afterUpgradeAmount =  Singleton<GameData>.instance.getMaxAmount( typeName, playerEconomyAfterUpgradingTarget.m_hqLevel );
			// A type counts as unlocked when its requirement is newly met after the upgrade, or is
			// met after it and the HQ-based max amount changes, e.g. a max amount of 2 before and
			// 3 after.
			if ((!currentlyFulfilled && afterUpgradeFulfilled) || (afterUpgradeFulfilled && currentAnount != afterUpgradeAmount))
				unlockedElements[typeName] = targetElementBuildReq;
		}
		
		
		foreach (KeyValuePair<string, EconomyData> kvp in unlockedElements){
			var amount = Singleton<GameData>.instance.getMaxAmount( kvp.Key, playerEconomyAfterUpgradingTarget.m_hqLevel );;
			var oldAmount = Singleton<GameData>.instance.getMaxAmount( kvp.Key, playerEconomyCurrent.m_hqLevel );
			// A type that is not available before the upgrade gets an old amount of 0, which
			// addUnlockElement shows as the localized term instead of a count.
			if (!kvp.Value.canFulfillIf( playerEconomyCurrent,0 ))
				oldAmount = 0;
			addUnlockElement( kvp.Key, oldAmount, amount);
		}
	}
	
	/// <summary>
	/// Answers whether reaching the building's current level unlocked the next level of any owned
	/// mine, unit or weaponry. It compares the player economy with that building's level lowered by
	/// one against the actual economy. Level-1 buildings and other building kinds return false.
	/// </summary>
	public static bool checkIfBuildingUpgradeGivesUnlocks(Building building)
	{
		if (building == null || building.m_level < 2)
			return false;
		EconomyData playerEconomyCurrent = EconomyData.getPlayerEconomy();
		EconomyData playerEconomyAfterUpgradingTarget = EconomyData.getPlayerEconomy();
		
		//Increase the playerHQ to the desired level
		switch( building.m_specialBuildingType ){
		case Building.eSpecialBuildingType.Hq:
			playerEconomyCurrent.m_hqLevel--;
			break;
		case Building.eSpecialBuildingType.Barracks:
			playerEconomyCurrent.m_barracksLevel--;
			break;
		case Building.eSpecialBuildingType.Factory:
			playerEconomyCurrent.m_factoryLevel--;
			break;
		case Building.eSpecialBuildingType.ResearchCenter:
			playerEconomyCurrent.m_researchCenterLevel--;
			break;
		default:
			return false;
		}
	
		
		//Add unlocks
		foreach (var typeName in Singleton<GameData>.instance.m_unitsAndBuildings.Keys){
			if (!Singleton<GameData>.instance.isRaceCompatible( typeName ))
				continue; //not always AND CONCURRENTLY available -> troopCenter & hero upgrade
			if (!Singleton<CWFactory>.instance.isMine(typeName) && !Singleton<CWFactory>.instance.isUnit(typeName) && !Singleton<CWFactory>.instance.isWeaponry(typeName))
				continue;
			
			// Only types the player already has a descriptor for are checked.
			var descr = PrefabSingleton<Player>.instance.getUnitTypeDescriptor( typeName );
			if ( descr == null )
				continue;
			var level = descr.m_level;
			var nextLevelRequirement  = Singleton<GameData>.instance.getUpgradeRequirement( typeName, level + 1 );
			// Any difference in whether the next level can be met, with and without the lowered
			// building, counts as an unlock and returns true at once.
			if (nextLevelRequirement.canFulfillIf(playerEconomyCurrent,0) != nextLevelRequirement.canFulfillIf(playerEconomyAfterUpgradingTarget,0) )
				return true;
		}
		return false;
	}
	
	private void addUnlockElement( string typeName, int oldAmount, int newAmount){
		GameObject go = (GameObject)Instantiate(m_unlockPrefab);
		go.transform.SetParent(m_unlocksHolder, false);
		go.transform.localScale  = Vector3.one;

		var unlockElem = go.GetComponent<AttackingUnitElement>();
		unlockElem.m_unitIcon.sprite = Singleton<GameData>.instance.getSprite(typeName, 1, eSpriteSize.Small);
		string amountText = string.Empty;
		// With oldAmount 0 the label shows the prefab's own localized term; otherwise it shows the
		// gain, e.g. new 3 and old 2 give "x1".
		if (oldAmount == 0)
		{
			var localize = unlockElem.m_amountText.GetComponent<Localize>();
			amountText = LocalizationManager.GetTermTranslation(localize.Term);
		}
		else
			amountText = "x" +  (newAmount - oldAmount).ToString();
		CWUtil.localizeTermFormat(unlockElem.m_level,new object[]{typeName});
		CWUtil.localizeTermFormat(unlockElem.m_deployedText,new object[]{typeName});
		unlockElem.m_amountText.text = amountText;
	}
	
	/*
	 * Timed upgrade, clicked from info panel
	 */
	public void onUpgradeButtonClicked(){
		// The screen is hidden before the null checks, so a click with no target still closes it.
		hide();
		if( (m_currentBuilding == null && m_unitTypeDescriptor == null) || m_upgradeEconomy == null)
			return;
		PendingEconomyOperation operation = new PendingEconomyOperation();
		operation.m_economyData = m_upgradeEconomy;
		operation.m_prefabTypeName = m_typeName;
		operation.m_targetBuilding = m_currentBuilding;
		// A timed upgrade queues the full upgrade economy; the operation type depends on whether a
		// building, a mine or another unit type is being upgraded.
		operation.m_timedUpgrade = true;	
		if( m_currentBuilding != null )
			operation.m_operationType = PendingEconomyOperation.eOperationType.UpgradeBuilding;
		else if (Singleton<CWFactory>.instance.isMine(m_typeName))
			operation.m_operationType = PendingEconomyOperation.eOperationType.UpgradeMine;
		else 
			operation.m_operationType = PendingEconomyOperation.eOperationType.UpgradeUnit;
		Singleton<EconomyController>.instance.queueOperation( operation );
		
		// The queued operation fires at once only when isFulfilled(1) holds and it either needs no
		// build team or no building is being upgraded on the playfield; otherwise a buy-missing
		// confirm dialog opens.
		if (m_upgradeEconomy.isFulfilled(1) && ( !operation.requiresBuildTeam() || ( BasicSingleton<Playfield>.instance.getUpgradingBuilding() == null ) ))
		{
			Singleton<EconomyController>.instance.firePendingOperation();
		}else{
			// Records this screen type with QuantaStoreScreen before opening the other dialog.
			QuantaStoreScreen.setScreenNameToReShow(m_sceenType);
			var dialog = GUIController.instance.showScreen( ScreenType.confirmDialog ) as SmallCommonConfirmDialog;
			if( dialog != null )
				dialog.createBuyMissing();
			if( PrefabSingleton<Player>.instance.m_debugEconomyActions ){
				var neededQuanta = m_upgradeEconomy.getMissingResourcesInQuanta();
				Debug.LogFormat( "Not enough resources to start timed upgrade. It should cost you {0} quanta. {1}", neededQuanta, m_upgradeEconomy.ToString( ) );
			}
		}
	}
	
	/*
	 * Instant upgrade, clicked from info panel
	 */
	public void onInstantButtonClicked(){
		hide();
		// Needs a target and an upgrade economy for which isFulfilled(0) holds before an instant
		// upgrade can be queued.
		if( ( m_currentBuilding == null && m_unitTypeDescriptor == null ) || m_upgradeEconomy == null || ! m_upgradeEconomy.isFulfilled(0))
			return;
		
		// The rush operation carries only the XP reward and the instant quanta price, not the
		// timed resource costs.
		EconomyData rushData = new EconomyData();
		rushData.m_xpReward = m_upgradeEconomy.m_xpReward;
		rushData.m_quanta = m_upgradeEconomy.m_instantQuanta;
		
		PendingEconomyOperation operation = new PendingEconomyOperation();
		operation.m_economyData = rushData;
		operation.m_prefabTypeName = m_typeName;
		operation.m_targetBuilding = m_currentBuilding;
		operation.m_timedUpgrade = false;
		if( m_currentBuilding != null )
			operation.m_operationType = PendingEconomyOperation.eOperationType.UpgradeBuildingInstant;
		else if( Singleton<CWFactory>.instance.isMine( m_typeName ) )
			operation.m_operationType = PendingEconomyOperation.eOperationType.UpgradeMine;
		else
			operation.m_operationType = PendingEconomyOperation.eOperationType.UpgradeUnit;
		// The operation is queued in both branches below; the branches only choose which dialog
		// opens next.
		Singleton<EconomyController>.instance.queueOperation( operation );
		
		
		QuantaStoreScreen.setScreenNameToReShow(m_sceenType);
		// The rush data's isFulfilled(1) check opens the not-enough-quanta screen when it fails,
		// and a rush confirm dialog when it passes.
		if( !rushData.isFulfilled(1) ){ // not enough quanta
			GUIController.instance.showScreen(ScreenType.notEnoughQuantaDialog);
			Debug.LogFormat( "Not enough quanta to upgrade instantly. {0}", m_upgradeEconomy.ToString( ) );
		}
		else{
			var dialog = GUIController.instance.showScreen( ScreenType.confirmDialog ) as SmallCommonConfirmDialog;
			if( dialog == null ) return;
			dialog.createRush();
		}
	}
	
	public void onSwitchToInfoButtonClicked(){
		setMode( Mode.UnitInfoAndUpgradeButton );
	}
	
	public void onSwitchToUpgradeButtonClicked(){
		setMode( Mode.UnitUpgradeAndBackButton );
	}
	
	public void onShowMeButtonClicked(){
		Debug.LogErrorFormat( "TODO Go to {0} building", (!EconomyData.isNullOrZero(m_upgradeEconomy) ?
			m_upgradeEconomy.getSpecialBuildingTypeNeeded() :
			Building.eSpecialBuildingType.None).ToString() );
	}
	
	public void setMode( Mode mode ){
		// A null or zero upgrade economy counts as met, so the met panel shows rather than the
		// needed panel.
		var requirementsMet = EconomyData.isNullOrZero(m_upgradeEconomy) || m_upgradeEconomy.isFulfilled(0);
		var haveBuildingNeeded = false;
		
		switch(  mode ){
		case Mode.UnitInfo:
			setActiveIfExists( m_setModeFromUpgradeToInfoButton, false );
			setActiveIfExists( m_setModeFromInfoToUpgradeButton, false );
			setActiveIfExists( m_infoDescriptionPanel, true );
			setActiveIfExists( m_requirementsMetPanel, false );
			setActiveIfExists( m_requirementsNeededPanel, false );
			setUnlockActiveIfHolderHasChildren( false );	//m_unlockPanel turned off if no childern
			break;
		case Mode.UnitInfoAndUpgradeButton:
			setActiveIfExists( m_setModeFromUpgradeToInfoButton, false );
			setActiveIfExists( m_setModeFromInfoToUpgradeButton, true );
			setActiveIfExists( m_infoDescriptionPanel, true );
			setActiveIfExists( m_requirementsMetPanel, false );
			setActiveIfExists( m_requirementsNeededPanel, false );
			setUnlockActiveIfHolderHasChildren( false ); //m_unlockPanel turned off if no childern
			break;
		case Mode.UnitUpgrade:
		// HQUpgraded uses the same layout as UnitUpgrade; its differences are the sound in
		// createInner and the story dialog in OnDisable.
		case Mode.HQUpgraded:
			setActiveIfExists( m_setModeFromUpgradeToInfoButton, false );
			setActiveIfExists( m_setModeFromInfoToUpgradeButton, false );
			setActiveIfExists( m_infoDescriptionPanel, false );
			setActiveIfExists( m_requirementsMetPanel, requirementsMet );
			setActiveIfExists( m_requirementsNeededPanel, !requirementsMet );
			if ( ! requirementsMet){
				setActiveIfExists( m_showMeButton, haveBuildingNeeded );
			}
			setUnlockActiveIfHolderHasChildren( true ); //if has childern m_unlockPanel is set to turned on
			break;
		case Mode.UnitUpgradeAndBackButton:
			setActiveIfExists( m_setModeFromUpgradeToInfoButton, true );
			setActiveIfExists( m_setModeFromInfoToUpgradeButton, false );
			setActiveIfExists( m_infoDescriptionPanel, false );
			setActiveIfExists( m_requirementsMetPanel, requirementsMet );
			setActiveIfExists( m_requirementsNeededPanel, ! requirementsMet );
			if ( ! requirementsMet)
				setActiveIfExists( m_showMeButton, haveBuildingNeeded );
			setUnlockActiveIfHolderHasChildren( true );
			break;
		}
		m_unitInfoDialog.setTitleAndLevelText(mode);
	}
	/// <summary>
	/// Returns whether the target existed, so missing optional panels are skipped silently.
	/// </summary>
	bool setActiveIfExists( GameObject target, bool active ){
		if( target ){
			target.SetActive(active);
			return true;
		}
		return false;
	}
	bool setUnlockActiveIfHolderHasChildren( bool active ){ //determined by unlock holder having childrern
		if( m_unlocksHolder == null || m_unlocksPanel == null){
			return false;
		}
		// The panel is shown only when asked and the holder has at least one unlock entry;
		// otherwise it is hidden.
		active = active && m_unlocksHolder.childCount != 0; 
		m_unlocksPanel.SetActive(active);
		return active;
	}
	
	/// <summary>
	/// Closing the dialog in HQUpgraded mode starts a story dialog whose name is the type and
	/// level, e.g. type X at level 3 gives "X level 3".
	/// </summary>
	private void OnDisable(){
		if (m_mode == Mode.HQUpgraded)
		{ 
			var name = string.Format("{0} level {1}",m_typeName,m_level);
			StoryDialog.startStoryDialog(name,false);
		}
	}
	
}
