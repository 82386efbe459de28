/*
 * Holds economy tuning values and uses them to turn time and carbon, iridium and uranium amounts
 * into quanta through floored power curves. It also keeps one pending economy operation:
 * queueOperation stores it, discountPendingOperation lowers its resource cost, and
 * firePendingOperation runs it and clears it. getEconomyFailReason checks a requirement against
 * the player's HQ, XP and building levels and returns the first unmet condition as a localized
 * message, or an empty string. Awake asks GameData to load the LoadFromSheet fields from the
 * economy sheet, and the field initializers are the values in effect if that load sets nothing.
 */
using UnityEngine;

public class EconomyController : Singleton<EconomyController>, ISheetLoadable
{
	#region Const value.

	/// <summary>
	/// These are I2 localization term keys used by getEconomyFailReason; every key except
	/// upgradeMaxedOutTerm is passed to string.Format with a level as the argument.
	/// </summary>
	private const string upgradeMaxedOutTerm = "Build/_Common/Upgrade Maxed Out";
	private const string maxedOutTerm = "Build/_Common/Maxed Out";
	private const string maxedOutForHqTerm = "Build/_Common/Maxed Out for HQ Level";
	private const string hqRequiredTerm = "Build/_Common/Upgrade HQ";
	private const string xpRequiredTerm = "Build/_Common/Upgrade XP";
	private const string researchCenterRequiredTerm = "Build/_Common/Upgrade Research Center";
	private const string factoryRequiredTerm = "Build/_Common/Upgrade Factory";
	private const string barracksRequiredTerm = "Build/_Common/Upgrade Barracks";
	private const string removeTerrainHqTerm = "Build/_Common/Remove terrain HQ level needed";

	#endregion

    #region Data

    /// <summary>
    /// Holds only one operation at a time: queueOperation replaces it, and firePendingOperation
    /// sets it back to null after running it.
    /// </summary>
    PendingEconomyOperation m_currentPendingOperation = null;

    #endregion

    #region ISheetLoadable_______________________________________________________

    /// <summary>
    /// The multiplier and the base are multiplied together in hoursToQuanta; with the defaults this
    /// factor is 1.25 × 20.14716 ≈ 25.184.
    /// </summary>
    [HideInInspector][LoadFromSheet("Time to Quanta Multiplier")]
    public float m_timeToQuantaMultiplier = 1.25f; //AKA A. Pt 2
    [HideInInspector][LoadFromSheet("Time to Quanta Base")]
    public float m_timeToQuantaBase = 20.14716f; //AKA A. Pt 1
    [LoadFromSheet("Time to Quanta Exponent")][HideInInspector]
    public float m_timeToQuantaHoursExponent = 0.75130f; //AKA B
    [HideInInspector][LoadFromSheet("Not Iridium to Quanta Multiplier")]
    public float m_notIridiumToQuantaMultiplier = 0.04080f; //AKA E. Pt 1
    [HideInInspector][LoadFromSheet("Not Iridium to Quanta Exponent")]
    public float m_notIridiumToQuantaExponent = 0.71210f; //AKA E. Pt 2
    [HideInInspector][LoadFromSheet("Iridium to Quanta Multiplier")]
    public float m_iridiumToQuantaMultiplier = 0.01700f; //AKA D. Pt 1
    [LoadFromSheet("Iridium to Quanta Exponent")][HideInInspector]
    public float m_iridiumToQuantaExponent = 0.7200f; //AKA D. Pt 2
    [LoadFromSheet("Daily Reward Quanta Amount")][HideInInspector]
    public int m_dailyRewardQuantaAmount = 5;
    [LoadFromSheet("Daily Reward Local Hour")][HideInInspector]
    public int m_dailyRewardLocalHour = 6;
    [HideInInspector]
    [LoadFromSheet("Days before new opponent button is enabled for colonies")]
    public readonly float m_daysBeforeNewOpponentButtonIsEnabledForColonies = 3; // Days when button is enabled since the last time the opponent changed
    [LoadFromSheet("Days before new opponent button is enabled for resource bases")][HideInInspector]
    public readonly float m_daysBeforeNewOpponentButtonIsEnabledForResourceBases = 3; // Days when button is enabled since the last time the opponent changed

    #endregion
    
    #region MonoBehaviourExt Implementation______________________________________

    /// <summary>
    /// Passes this GameObject and the economy sheet type to GameData, so the fields marked
    /// LoadFromSheet can be filled before other code reads them.
    /// </summary>
    void Awake()
    {
        Singleton<GameData>.instance.loadParamsFromSheet(GameData.eSheetsType.SHEETSTYPE_ECONOMY, this.gameObject);    
    }

    #endregion

    #region Delegates

    public delegate void OnEconomyChangedDelegate();
    public OnEconomyChangedDelegate OnEconomyChanged;

    #endregion
    #region Public implementation________________________________________________

    #region Convertion functions
    /**
     * Convert time to quanta. Cryptic.
     */
    public int hoursToQuanta(float hours)
    {
        // An exact zero returns 0, and any other positive input returns at least 1. For example, 1
        // hour gives floor(25.184) = 25 and 16 hours gives floor(25.184 × 16^0.7513 ≈ 202.2) =
        // 202.
        if(hours == 0) return 0;
        return Mathf.Max(1, Mathf.FloorToInt(m_timeToQuantaMultiplier * m_timeToQuantaBase * Mathf.Pow(hours, m_timeToQuantaHoursExponent)));
    }

    /**
     * Convert time to quanta. Cryptic.
     */
    public int timeToQuanta(float time)
    {
        // The time is in seconds, so 3600 becomes 1 hour, which gives 25 quanta with the defaults.
        return hoursToQuanta(time/3600);
    }
    
    /**
     * Convert resources to quanta. Cryptic.
     */
    public int resourcesToQuanta(EconomyData economyData)
    {
        // Each resource is floored and clamped to at least 1 separately before summing. With the
        // defaults, 100 carbon gives floor(0.0408 × 1000^0.7121 ≈ 5.58) = 5, and 100 iridium gives
        // floor(0.017 × 1000^0.72 ≈ 2.46) = 2.
        if(economyData == null || economyData.m_carbon + economyData.m_iridium + economyData.m_uranium == 0) return 0;
        int ret = 0;
        ret += carbonOrUraniumToQuanta(economyData.m_carbon);
        ret += iridiumToQuanta(economyData.m_iridium);
        ret += carbonOrUraniumToQuanta(economyData.m_uranium);
        return ret;
    }
    
    /**
     * Convert iridium to quanta. Cryptic.
     */
    public int iridiumToQuanta(int iridiumAmount)
    {
        if(iridiumAmount == 0) return 0;
        // The amount is scaled by 10 before the exponent is applied, and any nonzero input is
        // clamped up to at least 1 quantum.
        return Mathf.Max(1, Mathf.FloorToInt(m_iridiumToQuantaMultiplier * Mathf.Pow(iridiumAmount*10, m_iridiumToQuantaExponent)));
    }
    
    /**
     * Convert carbon or uranium to quanta. Cryptic.
     */
    public int carbonOrUraniumToQuanta(int carbonOrUraniumAmount)
    {
        if(carbonOrUraniumAmount == 0) return 0;
        return Mathf.Max(1, Mathf.FloorToInt(m_notIridiumToQuantaMultiplier * Mathf.Pow(carbonOrUraniumAmount*10, m_notIridiumToQuantaExponent)));
    }
    #endregion
    
    public int getMineLevel(string prefabTypeName)
    {
        // Stays at 1 when the player has no unit type descriptor for the given name.
        int level = 1;
        
        UnitTypeDescriptor defenceUnitDescriptor = PrefabSingleton<Player>.instance.getUnitTypeDescriptor(prefabTypeName);
        if (defenceUnitDescriptor != null)
        {
            level = defenceUnitDescriptor.m_level;
        }

        return level;
    }

    /**
     * Call this when quanta are converted to make the operation cheaper
     */
    public void discountPendingOperation(EconomyData resourcesConvertedFromQuanta)
    {
        // Requires an operation to have been queued first. Each converted amount is subtracted
        // from the queued operation's cost with no floor, so converting more than the cost leaves
        // a negative amount.
        EconomyData operationEconomyData = m_currentPendingOperation.m_economyData;

        operationEconomyData.m_carbon -= resourcesConvertedFromQuanta.m_carbon;
        operationEconomyData.m_iridium -= resourcesConvertedFromQuanta.m_iridium;
        operationEconomyData.m_uranium -= resourcesConvertedFromQuanta.m_uranium;
    }

    public string getEconomyFailReason(string baseTypeName, int level, EconomyData requirement, BuildScreen.buildScreenMode buildMode, int builtAmount)
    {
        // Establish defaults
        string failReason = string.Empty;
        int hqLevel = PrefabSingleton<Player>.instance.getSpecialBuildingLevel(Building.eSpecialBuildingType.Hq);
        // Only Build mode loads these limits. In every other mode they stay 0, and the max-amount
        // check below cannot match.
        int maxAmount = 0;
        int atHqLevel = 0;
        if(buildMode == BuildScreen.buildScreenMode.Build)
        {
            maxAmount = Singleton<GameData>.instance.getMaxAmount(baseTypeName);
            atHqLevel = Singleton<GameData>.instance.getHqLevelOfMoreAmount(baseTypeName);
        }
        // Evaluate
        if(EconomyData.isNullOrZero(requirement))
        {
            if(buildMode == BuildScreen.buildScreenMode.Upgrade)
            {
                return I2.Loc.LocalizationManager.GetTermTranslation(upgradeMaxedOutTerm);
            }
            else
            {
                return failReason;
            }
        }
        else if(requirement.m_hqLevel != 0 && requirement.m_hqLevel > hqLevel)
        {
            if(buildMode == BuildScreen.buildScreenMode.RemoveTerrain)
            {
                return string.Format(I2.Loc.LocalizationManager.GetTermTranslation(removeTerrainHqTerm), requirement.m_hqLevel);
            }
            else
            {
                return string.Format(I2.Loc.LocalizationManager.GetTermTranslation(hqRequiredTerm), requirement.m_hqLevel);
            }
        }
        else if(buildMode == BuildScreen.buildScreenMode.Build && builtAmount >= maxAmount && atHqLevel != 0)
        {
            // atHqLevel is the HQ level that GameData returns for a larger amount of this
            // building. For example, with atHqLevel 5 and HQ 3, the message is "maxed out for HQ
            // level" with 5; if the HQ is already at 5, the plain "maxed out" message is used.
            if(atHqLevel != hqLevel)
            {
                return string.Format(I2.Loc.LocalizationManager.GetTermTranslation(maxedOutForHqTerm), atHqLevel);
            }
            else
            {
                return string.Format(I2.Loc.LocalizationManager.GetTermTranslation(maxedOutTerm), atHqLevel);
            }
        }
        else if(requirement.m_xpLevel != 0 && requirement.m_xpLevel > PrefabSingleton<Player>.instance.m_xpLevel)
        {
            return string.Format(I2.Loc.LocalizationManager.GetTermTranslation(xpRequiredTerm), requirement.m_xpLevel);
        }
        else if(requirement.m_researchCenterLevel != 0 && requirement.m_researchCenterLevel > PrefabSingleton<Player>.instance.getSpecialBuildingLevel(Building.eSpecialBuildingType.ResearchCenter))
        {
            return string.Format(I2.Loc.LocalizationManager.GetTermTranslation(researchCenterRequiredTerm), requirement.m_researchCenterLevel);
        }
        else if(requirement.m_factoryLevel != 0 && requirement.m_factoryLevel > PrefabSingleton<Player>.instance.getSpecialBuildingLevel(Building.eSpecialBuildingType.Factory))
        {
            return string.Format(I2.Loc.LocalizationManager.GetTermTranslation(factoryRequiredTerm), requirement.m_factoryLevel);
        }
        else if(requirement.m_barracksLevel != 0 && requirement.m_barracksLevel > PrefabSingleton<Player>.instance.getSpecialBuildingLevel(Building.eSpecialBuildingType.Barracks))
        {
            return string.Format(I2.Loc.LocalizationManager.GetTermTranslation(barracksRequiredTerm), requirement.m_barracksLevel);
        }
        else
        {
            // An empty string means no fail reason, the same value returned for a zero requirement
            // outside Upgrade mode.
            return string.Empty;
        }
    }

    public void queueOperation(PendingEconomyOperation newOperation)
    {
        // Null operations and the INVALID and LAST operation types are dropped, which leaves any
        // operation already queued in place. A valid operation replaces the previous one without
        // firing it.
        if (newOperation == null || newOperation.m_operationType == PendingEconomyOperation.eOperationType.INVALID
            || newOperation.m_operationType == PendingEconomyOperation.eOperationType.LAST) return;

        m_currentPendingOperation = newOperation;
    }

    public bool firePendingOperation()
    {
        // Returns false when nothing is queued. The field is cleared only after fireOperation
        // returns, so if that call throws, the operation stays queued. If fireOperation queues a
        // new operation, that new one is cleared as well.
        if (m_currentPendingOperation == null) return false;

        m_currentPendingOperation.fireOperation();
        m_currentPendingOperation = null;

        return true;
    }

    public PendingEconomyOperation getPendingOperation()
    {
        return m_currentPendingOperation;
    }

    public int getDailyRewardQuantaAmount()
    {
        return m_dailyRewardQuantaAmount;
    }

    public double getDailyRewardLocalHour()
    {
        // The stored int hour is widened to a double for the caller.
        return m_dailyRewardLocalHour;
    }
    
    #endregion
}
