/*
 * Fills a unit or building info dialog with stat rows, reading the type's prefab components to
 * decide which rows apply and the per-level data sheet for their numbers. create stores the type
 * name, the current level, the next level and whether the next level is shown, and the sheet
 * helpers read those fields on every lookup. Each helper returns the value at the current level,
 * the non-negative gain at the next level, and whether anything is worth showing.
 * setTitleAndLevelText reads the name and levels that create stored, so it must run after create.
 */
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class UnitInfoDialog : MonoBehaviour
{
	/// <summary>
	/// INVALID is member zero, so a default-initialised value of this enum is INVALID.
	/// </summary>
	public enum DisplaySpeedRange
	{
		INVALID,
		slow,   //1
		moderate,
		fast,
		very_slow,
	}

	public enum DisplayWeaponRange
	{
		INVALID,
		melee,
		low,
		medium,
		high,
		very_high,
	}

    /// <summary>
    /// These are localization keys. setTitleAndLevelText translates them and uses the result as a
    /// format string, with the display name as argument 0 and a level as argument 1.
    /// </summary>
    private const string m_upgradeFinishedTitleTerm    = "Home Base/Building Upgrade Finished/Window title";
    private const string m_upgradeTitleTerm            = "Home Base/Building Upgrade/Window title";
    private const string m_infoTitleTerm               = "Home Base/Building Info/Window title";

    private const string m_upgradeLevelTerm            = "Home Base/Building Upgrade/Level";
    private const string m_infoLevelTerm               = "Home Base/Building Info/Level";

    public Text m_titleText; // Building name
    public Text m_levelText; // Level
	
	public Transform m_infoHolder;
	public GameObject m_infoRowPrefab;
	
	public Image m_unitImage;
	public Text m_unitDescriptionHeaderText;
	public Text m_unitDescriptionLongText;

	/// <summary>
	/// Cleared at the start and end of create and by addPaddingIfNeeded.
	/// </summary>
	private bool m_requirePadding = false;
	
	/// <summary>
	/// m_actualLevel is at least 1 once create has run; m_nextLevel is 0 whenever the next level is
	/// not shown.
	/// </summary>
	private int m_actualLevel;
	private int m_nextLevel;
	
	private string m_baseTypeName;
	private bool m_showNextLevel;

	void Awake()
	{
	}

	/// <summary>
	/// Builds every row in one pass: it resolves the prefab, picks the economy and levels, sets the
	/// image and description, clears old rows, then appends rows in the fixed order of the blocks
	/// below.
	/// </summary>
	public void create(string baseTypeName, int currentLevel, bool showNextLevel, Building actualBuilding)
	{
		m_baseTypeName = baseTypeName;

		// Set before any UnitInfoRow.create call below, so the rows built in this pass use this
		// dialog's row prefab.
		UnitInfoRow.staticPrefab = m_infoRowPrefab;
		m_showNextLevel = showNextLevel;
		
		// For example, a currentLevel of 3 gives levels 3 and 4, and a currentLevel of 0 gives 1
		// and 1. If showNextLevel is false, the next level is 0.
		m_actualLevel = Mathf.Max(1, currentLevel);
		m_nextLevel = m_showNextLevel ? Mathf.Max(1, currentLevel + 1) : 0;
			
		CWFactory.AssetElem elem = Singleton<CWFactory>.instance.getAssetElem(m_baseTypeName);
		string className = elem.getClassType();
		bool bIsUnit = className == "Units";
		bool bIsWeapon = className == "Weaponries"; // Research class
			
		// Units and Weaponries use a single prefab name for every level. Other classes look up a
		// per-level prefab, so level 2 appends "_2" to the base name.
		string assetElem = ((bIsUnit || bIsWeapon) ? m_baseTypeName : m_baseTypeName + "_" + m_actualLevel.ToString());
		GameObject unitObj = Singleton<CWFactory>.instance.getPrefab(assetElem);

        // Without a prefab, create returns before touching the image, the text or the existing
        // rows.
        if (unitObj == null)
            return;

		Killable killable = unitObj.GetComponent<Killable>();
		Building building = unitObj.GetComponent<Building>();
		Miner miner = unitObj.GetComponent<Miner>();
		Weapon weapon = unitObj.GetComponent<Weapon>();
		Vehicle vehicle = unitObj.GetComponent<Vehicle>();
			
		UnitTypeDescriptor landingPadUnitType = Player.instance.getUnitTypeDescriptor(m_baseTypeName);
		bool isLandingPad = unitObj.GetComponent<LandingPadComponent>() != null;

		// A descriptor from the player wins over the sheet. Without one, the build cost is the
		// level-1 requirement and the upgrade cost is the requirement of m_nextLevel.
		EconomyData buildEconomy = landingPadUnitType == null ? Singleton<GameData>.instance.getUpgradeRequirement(m_baseTypeName, 1) : landingPadUnitType.m_buildEconomy;
		EconomyData upgradeEconomy = !m_showNextLevel ? null : (landingPadUnitType == null ? Singleton<GameData>.instance.getUpgradeRequirement(m_baseTypeName, m_nextLevel) : landingPadUnitType.m_upgradeEconomy);

		// This runs after the economies are chosen, so the descriptor's level only changes the
		// later sheet lookups, the sprite and the titles.
		if(landingPadUnitType != null){
			m_actualLevel = Mathf.Max(1, landingPadUnitType.m_level);
			m_nextLevel = m_showNextLevel ? Mathf.Max(1, landingPadUnitType.m_level + 1) : 0;
		}
		
		// With no upgrade cost, the dialog falls back to info mode: the helpers then report zero
		// gain and the info-only rows appear. It also means upgradeEconomy is non-null whenever
		// m_showNextLevel is still true.
		m_showNextLevel &= (upgradeEconomy != null);
			
		m_requirePadding = false;

		int value = 0, addendum = 0, maxValue = 0;
		
		CWUtil.localizeTermFormat(m_unitDescriptionLongText, new object[]{m_baseTypeName});
			
		if (m_unitImage)
		{
			// Uses the flag after the adjustment above, so the upgrade preview shows the next
			// level's sprite.
			m_unitImage.sprite = Singleton<GameData>.instance.getSprite(m_baseTypeName, m_showNextLevel ? m_nextLevel : m_actualLevel, eSpriteSize.Huge);
		}
		// Without a holder, the image and description are still set, but no rows are built.
		if (m_infoHolder == null) return;

		// Unity's Destroy is deferred until later in the frame, so childCount and the child
		// indices stay stable while this loop runs.
		for (int i = 0; i < m_infoHolder.childCount; ++i)
			GameObject.Destroy(m_infoHolder.GetChild(i).gameObject);

        if (killable != null && killable.m_attackable)
        {
			if (getIntValuesFromSheet("HP", out value, out addendum, out maxValue))
			{
				UnitInfoRow.create(m_infoHolder, "HP", "health", value, addendum, maxValue);
			}
        }
		
        if (weapon)
		{
			addPaddingIfNeeded(false);
			// For any prefab carrying a Weapon, the DPS parameter is labelled as damage per
			// second. The Weaponries block below shows the same parameter as a plain damage value.
			if (getIntValuesFromSheet("DPS", out value, out addendum, out maxValue))
			{
				UnitInfoRow.create(m_infoHolder, "Damage per second", "damage", value, addendum, maxValue);
			}
		}

		if (bIsWeapon)
		{
			if (getIntValuesFromSheet("DPS", out value, out addendum, out maxValue))
			{
				UnitInfoRow.create(m_infoHolder, "Damage", "damage", value, addendum, maxValue);
			}
			if (getIntValuesFromSheet("Healing HP", out value, out addendum, out maxValue))
			{
				UnitInfoRow.create(m_infoHolder, "Heal", "heal", value, addendum, maxValue);
			}

			// Each listed parameter that has a value adds its own Duration row, so one weaponry
			// can show several.
			string[] activeTimeParams = new string[] { "Flare Active Time", "Rage Active Time", "Invisibility Active Time", "Shield Active Time", "EMP Active Time", "Healing Active Time" };
			foreach (string activeTimeParam in activeTimeParams)
			{
				string strValue, strAddendum;
				if (getSemiRoundedFloatTimeValuesFromSheet(activeTimeParam, out strValue, out strAddendum))
				{
					UnitInfoRow.create(m_infoHolder, "Duration", "clock", strValue, strAddendum);
				}
			}
		}

      	if (bIsUnit)
       	{
            Hero hero = unitObj.GetComponent<Hero>();
			// Ability stats are read under the ability prefab's name instead of the unit's name.
			// The rocket row needs the MissileDamage parameter to exist at level -1.
			if (hero && hero.m_specialAbilityPrefab)
			{
				string heroAbilityClassName = hero.m_specialAbilityPrefab.name;
				if (Singleton<GameData>.instance.getParam(heroAbilityClassName, "MissileDamage", -1) != null)
				{
					if (getIntValuesFromSheet("DPS", out value, out addendum, out maxValue, heroAbilityClassName))
					{
						UnitInfoRow.create(m_infoHolder, "Rocket damage", "damage", value, addendum, maxValue);
					}
				}
				if (getIntValuesFromSheet("Healing HP", out value, out addendum, out maxValue, heroAbilityClassName))
				{
					UnitInfoRow.create(m_infoHolder, "Healing ability", "heal", value, addendum, maxValue);
				}
			}
        }

        // Speed and range have no per-level gain, so they only appear in info mode. A display
        // range named very_slow yields the term "TERM:Speed very slow".
        if (vehicle && !m_showNextLevel)
        {
            addPaddingIfNeeded(false);
            UnitInfoRow.create(m_infoHolder, "Speed", "speed", "TERM:Speed " + vehicle.m_displayRange.ToString ().Replace ('_', ' '), null);
        }

        if (weapon && !m_showNextLevel)
        {
            UnitInfoRow.create(m_infoHolder, "Range", "range", "TERM:Range " + weapon.m_displayRange.ToString ().Replace ('_', ' '), null);
        }

        if (building != null && building.m_specialBuildingType == Building.eSpecialBuildingType.Mine)
        {
            if (getIntValuesFromSheet("Mine Damage", out value, out addendum, out maxValue))
            {
                UnitInfoRow.create(m_infoHolder, "Mine Damage", "damage", value, addendum, maxValue);
            }
        }

        // The explode state and the weapon projectile are checked separately, so a building with
        // both can show two stun rows.
        if (building != null)
        {
            float stunTime = 0.0f;
            ExplodeBuildingState explodeBuilding = building.GetComponentInChildren<ExplodeBuildingState>(true);
            if (explodeBuilding)
            {
                stunTime = explodeBuilding.m_stunTime;
                if (stunTime != 0)
                {
                    UnitInfoRow.create(m_infoHolder, "Stun duration", "stun", HumanReadableTimer.formatTimeSplitSeconds(stunTime));
                }
            }
            
            if (weapon != null && weapon.projectile != null)
            {
                stunTime = weapon.projectile.m_stunTime;
                if (stunTime != 0)
                {
                    UnitInfoRow.create(m_infoHolder, "Stun duration", "stun", HumanReadableTimer.formatTimeSplitSeconds(stunTime));
                }
            }
        }

        if (building != null && building.GetComponent<Warehouse>() != null)
        {
            // For the HQ, the storage rows pass a null maximum instead of the sheet's level -1
            // value.
            bool isNotHeadquarter = building.m_specialBuildingType != Building.eSpecialBuildingType.Hq;
			
			if (getIntValuesFromSheet("StoreIridium", out value, out addendum, out maxValue))
			{
				UnitInfoRow.create(m_infoHolder, "Storage capacity iridium", "iridium", value, addendum, isNotHeadquarter ? maxValue : (int?)null);
			}
			if (getIntValuesFromSheet("StoreCarbon", out value, out addendum, out maxValue))
			{
				UnitInfoRow.create(m_infoHolder, "Storage capacity carbon", "carbon", value, addendum, isNotHeadquarter ? maxValue : (int?)null);
			}
			if (getIntValuesFromSheet("StoreUranium", out value, out addendum, out maxValue))
			{
				UnitInfoRow.create(m_infoHolder, "Storage capacity uranium", "uranium", value, addendum, isNotHeadquarter ? maxValue : (int?)null);
			}
			float percentValue, percentAddendum;
			// The multiplier of 100 turns sheet fractions into percents. For example, 0.25 rising
			// to 0.30 shows "25%" with "+5%". With no gain, the second text is null.
			if (getIntPercentValuesFromSheet("StoreProtectPercent", out percentValue, out percentAddendum, null, 100))
			{
				UnitInfoRow.create(m_infoHolder, "Protect percent", "protect", Mathf.RoundToInt(percentValue) + "%", percentAddendum != 0 ? "+" + Mathf.RoundToInt(percentAddendum) + "%" : null);
			}
        }
		
		// Shows a single production row chosen by the miner's resource type. It is added only when
		// ProdAmount has a value.
		if (miner && getIntValuesFromSheet("ProdAmount", out value, out addendum, out maxValue))
		{
            addPaddingIfNeeded(false);
            if  (miner.m_miningType == eResourceType.Carbon)
			{
                UnitInfoRow.create(m_infoHolder, "Miner carbon production", "carbon", value, addendum, maxValue);
			}
            if (miner.m_miningType == eResourceType.Iridium)
			{
                UnitInfoRow.create(m_infoHolder, "Miner iridium production", "iridium", value, addendum, maxValue);
			}
            if (miner.m_miningType == eResourceType.Uranium)
			{
                UnitInfoRow.create(m_infoHolder, "Miner uranium production", "uranium", value, addendum, maxValue);
			}
		}
		
        if (isLandingPad && building != null && building.m_specialBuildingType != Building.eSpecialBuildingType.SpacePort)
        {
			string unitSlotFormat = null;

			// In upgrade mode these sheet values are used as they are. In info mode the block
			// below zeroes the gain, reads the limit at the current level, and may replace value
			// with the troop's current occupancy.
			getIntValuesFromSheet("SlotsLimit", out value, out addendum, out maxValue);

			if(!m_showNextLevel){
				addendum = 0;
                maxValue = Singleton<GameData>.instance.getParamInt(m_baseTypeName, "SlotsLimit", m_actualLevel, 0);

				if (maxValue != 0)
				{
                    addPaddingIfNeeded(false);

                    if (actualBuilding != null && actualBuilding.m_landingPadComponent != null && actualBuilding.m_landingPadComponent.m_troop != null)
					{
						Troop troop = actualBuilding.m_landingPadComponent.m_troop;
						if (troop.hasNoType())
						{
							value = 0;
						}
						else if (troop.isLoading())
						{
							// A loading troop also counts slots already being built. For example,
							// 3 units needing 2 slots each plus a build amount of 1 gives 7, shown
							// as "7 / 10" against a limit of 10.
							value = (troop.m_unitCount * troop.m_unitTypeDescriptor.m_slotsNeeded) + troop.m_buildAmount;
						}
						else
						{
							value = (troop.m_unitCount * troop.m_unitTypeDescriptor.m_slotsNeeded);
						}
						unitSlotFormat = string.Format("{0} / {1}", value, maxValue);
					}
				}
			}

			// When no troop is attached, unitSlotFormat stays null and the row gets only the
			// numeric arguments.
			if (maxValue != 0)
			{
				UnitInfoRow.create(m_infoHolder, "Slot capacity", "size", value, addendum, maxValue, true, unitSlotFormat);
			}
        }
		
		// Not tied to any component, so any type with a SpacePortEnergy parameter gets this row.
		if(getIntValuesFromSheet("SpacePortEnergy", out value, out addendum, out maxValue)){
			UnitInfoRow.create(m_infoHolder, "Spaceport energy", "energy", value, addendum, maxValue);
		}
		
		if(building != null && building.m_specialBuildingType == Building.eSpecialBuildingType.Radar)
		{
			// Indexed directly by level. At level 2 moving to 3, value is 11 and addendum is 16 -
			// 11 = 5.
			int[] SectorListInfoRadar = new int[] { 0, 6, 11, 16, 21, 27, 33, 39, 45, 51, 57, 63, 69, 75, 82, 89, 95, 101, 108, 114, 120 };

			value = SectorListInfoRadar[m_actualLevel];
			addendum = m_showNextLevel ? SectorListInfoRadar[m_nextLevel] - value : 0;
			UnitInfoRow.create(m_infoHolder, "Explorable sectors", "radar", value, addendum);
		}
		
		// Cost rows only appear when looking at a unit's current level. The training-cost row's
		// last argument is true when the player's iridium covers the price.
		if(!m_showNextLevel && bIsUnit){
			addPaddingIfNeeded(true);
			
			if(landingPadUnitType != null && landingPadUnitType.m_slotsNeeded != 0){
				UnitInfoRow.create(m_infoHolder, "Unit slots", "size", landingPadUnitType.m_slotsNeeded, 0);
			}
			
			if(buildEconomy.m_iridium != 0){
                UnitInfoRow.create(m_infoHolder, "Training cost iridium", "iridium", buildEconomy.m_iridium, 0, null, (Player.instance.m_playerProfile.iridium >= buildEconomy.m_iridium));
			}
			
			if(buildEconomy.m_timeToFinish != 0){
				UnitInfoRow.create(m_infoHolder, "Training time", "clock", HumanReadableTimer.formatTime(buildEconomy.m_timeToFinish));
			}
		}
		
		// m_showNextLevel being true here guarantees upgradeEconomy is non-null, because of the
		// adjustment after the economy lookup. The reward is passed as a gain over zero.
		if(m_showNextLevel && upgradeEconomy.m_xpReward != 0){
			addPaddingIfNeeded(true);
			UnitInfoRow.create(m_infoHolder, "XP", "xp", 0, upgradeEconomy.m_xpReward);
		}

		m_requirePadding = false;
	}
	
	/// <summary>
	/// Reads the current level, the next level and level -1, the last being passed on as the row's
	/// maximum. For example, HP of 100 at level 2 and 120 at level 3 gives value 100 and addendum
	/// 20, while a drop to 90 gives addendum 0. It returns false when neither value is worth a row.
	/// </summary>
	private bool getIntValuesFromSheet(string paramname, out int value, out int addendum, out int maxValue, string forcedTypeName = null)
	{
		if (string.IsNullOrEmpty(forcedTypeName))
		{
			forcedTypeName = m_baseTypeName;
		}
		value = Singleton<GameData>.instance.getParamInt(forcedTypeName, paramname, m_actualLevel, 0);
		addendum = !m_showNextLevel ? 0 : Mathf.Max(0, Singleton<GameData>.instance.getParamInt(forcedTypeName, paramname, m_nextLevel, 0) - value);
		maxValue = Singleton<GameData>.instance.getParamInt(forcedTypeName, paramname, -1, 0);
		return value != 0 || (m_showNextLevel && addendum != 0);
	}

	/// <summary>
	/// Same scheme with floats. The gain is clamped before scaling, and both numbers are scaled by
	/// preMultiplier.
	/// </summary>
	private bool getIntPercentValuesFromSheet(string paramname, out float fValue, out float fAddendum, string forcedTypeName = null, float preMultiplier = 1.0f)
	{
		if (string.IsNullOrEmpty(forcedTypeName))
		{
			forcedTypeName = m_baseTypeName;
		}
		fValue = Singleton<GameData>.instance.getParamFloat(forcedTypeName, paramname, m_actualLevel, 0);
		fAddendum = !m_showNextLevel ? 0 : Mathf.Max(0, Singleton<GameData>.instance.getParamFloat(forcedTypeName, paramname, m_nextLevel, 0) - fValue);

		fValue *= preMultiplier;
		fAddendum *= preMultiplier;

		return fValue != 0 || (m_showNextLevel && fAddendum != 0);
	}

	/// <summary>
	/// Formats both times as text. The gain text is empty when there is no increase; otherwise it
	/// carries a leading "+".
	/// </summary>
	private bool getSemiRoundedFloatTimeValuesFromSheet(string paramname, out string strValue, out string strAddendum, string forcedTypeName = null)
	{
		if (string.IsNullOrEmpty(forcedTypeName))
		{
			forcedTypeName = m_baseTypeName;
		}
		float fValue = Singleton<GameData>.instance.getParamFloat(forcedTypeName, paramname, m_actualLevel, 0);
		float fAddendum = !m_showNextLevel ? 0 : Mathf.Max(0, Singleton<GameData>.instance.getParamFloat(forcedTypeName, paramname, m_nextLevel, 0) - fValue);
		strValue = HumanReadableTimer.formatTimeSplitSeconds(fValue);
		strAddendum = (fAddendum == 0) ? string.Empty : "+" + HumanReadableTimer.formatTimeSplitSeconds(fAddendum);
		return fValue != 0 || (m_showNextLevel && fAddendum != 0);
	}

    private void addPaddingIfNeeded(bool forceHere = false)
    {
        if (m_requirePadding || forceHere)
        {
            m_requirePadding = false;
        }
    }

    /// <summary>
    /// The upgrade modes show m_nextLevel, while HQUpgraded and the info modes show m_actualLevel.
    /// A mode not listed leaves the text unchanged, but its case is still adjusted.
    /// </summary>
    public void setTitleAndLevelText(BuildingUpgradeDialog.Mode upgradeMode)
    {
        string unitName = CWUtil.getDisplayName(m_baseTypeName);

        if (m_levelText)
        {
            switch (upgradeMode)
            {
                case BuildingUpgradeDialog.Mode.HQUpgraded:
                    m_levelText.text = string.Format(LocalizationManager.GetTermTranslation(m_upgradeLevelTerm), unitName, m_actualLevel);
                    break;
                case BuildingUpgradeDialog.Mode.UnitUpgrade:
                case BuildingUpgradeDialog.Mode.UnitUpgradeAndBackButton:
                    m_levelText.text = string.Format(LocalizationManager.GetTermTranslation(m_upgradeLevelTerm), unitName, m_nextLevel);
                    break;
                case BuildingUpgradeDialog.Mode.UnitInfo:
                case BuildingUpgradeDialog.Mode.UnitInfoAndUpgradeButton:
                    m_levelText.text = string.Format(LocalizationManager.GetTermTranslation(m_infoLevelTerm), unitName, m_actualLevel);
                    break;
            }

            CWUtil.changeCaseIfNeeded(m_levelText);
        }

        if (m_titleText)
        {
            switch (upgradeMode)
            {
                case BuildingUpgradeDialog.Mode.HQUpgraded:
                    m_titleText.text = string.Format(LocalizationManager.GetTermTranslation(m_upgradeFinishedTitleTerm), unitName, m_actualLevel);
                    break;
                case BuildingUpgradeDialog.Mode.UnitUpgrade:
                case BuildingUpgradeDialog.Mode.UnitUpgradeAndBackButton:
                    m_titleText.text = string.Format(LocalizationManager.GetTermTranslation(m_upgradeTitleTerm), unitName, m_nextLevel);
                    break;
                case BuildingUpgradeDialog.Mode.UnitInfo:
                case BuildingUpgradeDialog.Mode.UnitInfoAndUpgradeButton:
                    m_titleText.text = string.Format(LocalizationManager.GetTermTranslation(m_infoTitleTerm), unitName, m_actualLevel);
                    break;
            }

            CWUtil.changeCaseIfNeeded(m_titleText);
        }
    }
}
