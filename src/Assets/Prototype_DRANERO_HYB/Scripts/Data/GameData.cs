/*
 * Loads game balance data from spreadsheet mirrors into in-memory tables and answers lookups on
 * them by prefab name, parameter name and level. loadData must run first: it replaces the unit,
 * economy and XP tables, optionally asks GoogleSheetsDataConnector to download again, and has
 * GoogleSheetsData fill every table. It then reads the sprite catalog that getSprite searches.
 * Most lookups take a 1-based level and read index level-1 of a per-parameter list. Missing
 * entries fall back to null, 0, -1 or a caller-given default rather than throwing.
 * loadParamsFromSheet uses reflection to copy economy values into fields marked with
 * LoadFromSheet.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using LitJson;

/**
 * Contains all public fields and properties like health, buildtime etc for all game objects.
 * You need to start calling this at some point (best after loading of the game is done - e.g. while
 * the player is gazing at the title screen).
 * 
 * Values can be fetched by prefab name + the same parameter name from GDD that you would use if
 * you'd acccess the direct C# parameter. 
 * 
 * The data comes from the spreadsheet mirrors, either the local copy or a fresh download.
 **/


[Prefab("managers/CWGameData", true, "Controllers")]
public class GameData : Singleton<GameData> {

    /// <summary>
    /// Names each spreadsheet that loadData reads. SHEETSTYPE_NONE is -1, so the first real sheet
    /// has the value 0. LAST sits after the final sheet and is used as a guard value by
    /// getParamFromSheet and loadParamsFromSheet.
    /// </summary>
    public enum eSheetsType
    {
        SHEETSTYPE_NONE = -1,
        SHEETSTYPE_TERRAN_UNIT,
        SHEETSTYPE_TERRAN_UNIT_ECONOMY,
        SHEETSTYPE_TERRAN_BUILDING,
        SHEETSTYPE_TERRAN_BUILDING_ECONOMY,
        SHEETSTYPE_TERRAN_ABILITIES,
        SHEETSTYPE_ALTERIAN_UNIT, 
        SHEETSTYPE_ALTERIAN_UNIT_ECONOMY,
        SHEETSTYPE_ALTERIAN_BUILDING,
        SHEETSTYPE_ALTERIAN_BUILDING_ECONOMY,
        SHEETSTYPE_ALTERIAN_ABILITIES,
        SHEETSTYPE_OBSTACLES, 
        SHEETSTYPE_XP_LEVEL,
        SHEETSTYPE_ECONOMY,
        SHEETSTYPE_HQ_AMOUNTS,
        SHEETSTYPE_RANKINGS,
        SHEETSTYPE_RACE_CHANGE,
        SHEETSTYPE_NATURE_CHANGE,
        SHEETSTYPE_ACHIEVEMENTS,
        SHEETSTYPE_COLONIES,
        SHEETSTYPE_LOOT,
        SHEETSTYPE_STORYLINE,
        SHEETSTYPE_LEVELS,
        SHEETSTYPE_NPCLOOT,
        SHEETSTYPE_STORYEVENTS,
        SHEETSTYPE_INVASION,
        LAST
    }
    
    /// <summary>
    /// Row arrays and tables filled through out parameters in loadData; until loadData has run they
    /// stay null.
    /// </summary>
    public RankingInfo[] m_Rankings;
    public JsonData[] m_raceChange;
    public JsonData[] m_natureChange;
    public ColonyInfo[] m_Colonies;
    public StoryInfo[] m_StoryInfos;
    public StoryInfo[] m_StoryEvents;
    public LootInfo m_LootInfo;
    public Dictionary<int,LevelInfo> m_LevelInfos;
    public NPCLoot[] m_NPCLootInfo;
    public Dictionary<int, InvasionInfo> m_InvasionInfo;

    /// <summary>
    /// Ordered by level key, so getXpLevel can walk levels from lowest to highest.
    /// </summary>
    public SortedDictionary<int, XpLevelRow> m_xpLevels = new SortedDictionary<int, XpLevelRow>();
    /// <summary>
    /// Outer key is the prefab name, inner key is the parameter name. Each list holds one
    /// SheetElement per level, with level 1 at index 0. Unit, building, ability and obstacle sheets
    /// all merge into this one table.
    /// </summary>
    public Dictionary<string, Dictionary<string, List<SheetElement>>> m_unitsAndBuildings = new Dictionary<string, Dictionary<string, List<SheetElement>>>();
    public Dictionary<string, SheetElement> m_economy = new Dictionary<string, SheetElement>();
    public Dictionary<string, List<int>> m_hqMaxAmounts = new Dictionary<string, List<int>>();
    public Dictionary<string, int> m_buildMenuOrder = new Dictionary<string, int>();
    //<Big, List<BG_Bays01_3>>
    public Dictionary<eSpriteSize, List<string>> m_spriteNames = new Dictionary<eSpriteSize, List<string>>();

    /// <summary>
    /// Loot settings filled from the loot sheet in loadData.
    /// </summary>
    public class LootInfo
    {
        public enum eResTypes
        {
            Iridium,
            Carbon,
            Uranium,
            LAST
        }

        public enum eQuantities
        {
            Minimum,
            Average,
            Maximum,
            LAST
        }

        public float[,] MaxLoot;
        public float[,] Percentages;

        public LootInfo()
        {
            // Sized 3 by 3, matching the three real members of eResTypes and eQuantities; MaxLoot
            // is left null by this constructor.
            Percentages = new float[3, 3];
        }
    }

    /// <summary>
    /// One storyline or story event entry. Its Flags are strings matched by prefix, such as the
    /// static prefixes declared below.
    /// </summary>
    public class StoryInfo
    {
        public static string fBuilding = "BLDNG";
        public static string fCall = "CALL";
        public static string fType = "TYPE";
        public static string fCheckpoint = "CHKPT";

        public static int fBuilding_SpecialType = 1;
        public static int fBuilding_Level = 2;

        public string[] DialogWhenCompleted;
        public string StoryType;
        public string[] Flags;

        public class EnabledObjs
        {
            public string[] objName;
            public string highlightPrefab;
        }
        public List<EnabledObjs> EnabledButtons = new List<EnabledObjs>();

        /// <summary>
        /// Per-entry state flags kept on the loaded object, so they change the shared instance
        /// stored in m_StoryInfos or m_StoryEvents.
        /// </summary>
        public bool dlgEnqueued = false;
        public bool canceled = false;

        //Callouts always use a fire-n-forget dialog in second position.
        public bool isCallout()
        {
            // Reads the second dialog entry, so it expects DialogWhenCompleted to hold at least
            // two items when it is not null.
            return (DialogWhenCompleted != null) && DialogWhenCompleted[1].StartsWith("CLT");
        }

        public bool hasFlag(string flag)
        {
            // Matches by prefix, so hasFlag("CALL") is also true for a flag such as "CALL|x".
            return (Flags != null) && (Flags.Any(s => s.StartsWith(flag)));
        }

        public string getFlag(string flag)
        {
            // Returns the first flag that starts with the prefix. It gives an empty string when
            // Flags is null, but null when no flag matches.
            return Flags == null ? string.Empty : System.Array.Find(Flags, s => s.StartsWith(flag));
        }

        public string [] splitFlag(string flag)
        {
            if (Flags == null) return null;
            string tmp = System.Array.Find(Flags, s => s.StartsWith(flag));
            // Splits the matched flag on '|'; for example "BLDNG|1|3" gives ["BLDNG","1","3"],
            // with the prefix itself at position 0.
            if (!string.IsNullOrEmpty(tmp)) return tmp.Split('|');
            return null;
        }
    }
    
    /// <summary>
    /// Resource path prefixes. readSpritesFromFile strips them from catalog entries, and getSprite
    /// puts them back before Resources.Load.
    /// </summary>
    private const string m_smallSpritePathPrefix = "Sprites/atlas_small/";
    private const string m_bigSpritePathPrefix   = "Sprites/atlas_big/";
    private const string m_hugeSpritePathPrefix  = "Sprites/huge/";

    public void loadData(bool fromCloud)
    {
        // New instances are made so a repeated load does not merge with stale rows. m_hqMaxAmounts
        // and m_buildMenuOrder are not recreated here.
        m_unitsAndBuildings = new Dictionary<string, Dictionary<string, List<SheetElement>>>();
        m_economy = new Dictionary<string, SheetElement>();
        m_xpLevels = new SortedDictionary<int, XpLevelRow>();

        if (fromCloud)
        {
            // Requested before any local sheet is read, so the loads below read whatever local
            // copy exists after this call returns.
            GoogleSheetsDataConnector.downloadNow(0); // reload
        }

        // Each sheet's parameters are added into the same m_unitsAndBuildings table, keyed by
        // prefab name.
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_TERRAN_UNIT, m_unitsAndBuildings);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_TERRAN_UNIT_ECONOMY, m_unitsAndBuildings);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_ALTERIAN_UNIT, m_unitsAndBuildings);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_ALTERIAN_UNIT_ECONOMY, m_unitsAndBuildings);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_TERRAN_ABILITIES, m_unitsAndBuildings);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_ALTERIAN_ABILITIES, m_unitsAndBuildings);

        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_TERRAN_BUILDING, m_unitsAndBuildings);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_TERRAN_BUILDING_ECONOMY, m_unitsAndBuildings);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_ALTERIAN_BUILDING, m_unitsAndBuildings);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_ALTERIAN_BUILDING_ECONOMY, m_unitsAndBuildings);

        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_OBSTACLES, m_unitsAndBuildings);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_XP_LEVEL, m_xpLevels);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_ECONOMY, m_economy);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_HQ_AMOUNTS, m_hqMaxAmounts);
        // The same HQ amounts sheet is read a second time; the different target type selects
        // another overload, which fills the build menu order.
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_HQ_AMOUNTS, m_buildMenuOrder);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_RANKINGS, out m_Rankings);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_RACE_CHANGE, out m_raceChange);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_NATURE_CHANGE, out m_natureChange);
        // Fills AchievementController's settings in place through ref. This is why
        // postLoadFromSheet runs only after every sheet has loaded.
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_ACHIEVEMENTS, ref PrefabSingleton<AchievementController>.instance.m_Settings);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_COLONIES, out m_Colonies);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_LOOT, out m_LootInfo);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_STORYLINE, out m_StoryInfos);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_STORYEVENTS, out m_StoryEvents);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_LEVELS, out m_LevelInfos);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_NPCLOOT, out m_NPCLootInfo);
        Singleton<GoogleSheetsData>.instance.loadLocalSheet(eSheetsType.SHEETSTYPE_INVASION, out m_InvasionInfo);
        
        PrefabSingleton<AchievementController>.instance.postLoadFromSheet();

        // writeSpritesToFile returns at once, so only readSpritesFromFile changes m_spriteNames.
        writeSpritesToFile();
        readSpritesFromFile();
    }

    public bool hasParamsInSheet(string prefabName)
    {
        // Only the unit, building, ability and obstacle table is checked; economy entries do not
        // count.
        return !string.IsNullOrEmpty(prefabName) && m_unitsAndBuildings.ContainsKey(prefabName);
    }

    //internal method to get sheet elements from all sheets in one unified way
    public SheetElement getParam(string prefabName, string paramName, int level)
    {
        SheetElement result = null;
        if (!m_unitsAndBuildings.ContainsKey(prefabName))
        {
            Debug.LogWarningFormat("Data tables do not contain {0}!", prefabName);
            return result;
        }

        //get the row for the param we're looking for in the unified dictionary
        Dictionary<string, List<SheetElement>> parametersDic = m_unitsAndBuildings[prefabName];

        if (!parametersDic.ContainsKey(paramName))
            return result;

        List<SheetElement> paramsList = parametersDic[paramName];

        // Hotfix(s) - Ranged Buildings (eg. Turret_P_Radar)
        level--;
        if (level < 0)
        {
            level = paramsList.Count - 1;
        }

        // Levels past the end of the list return null, so the typed getters below fall back to
        // their default value.
        if (paramsList.Count <= level)
            return result; //for values which dont have lv 1 implementations

        result = paramsList[level];

        return result;
    }

    //these are the setter methods defined the same way as in old GDD. They will simply internally call getParam and return the value
    public int getParamInt(string prefabName, string paramName, int level, int defaultValue)
    {
        // All three typed getters share getParam. They return the caller's default only when no
        // element exists; an element that exists but holds text still returns its m_int or
        // m_float, which SheetElement leaves at 0.
        SheetElement sheetElement = getParam(prefabName, paramName, level);
        return sheetElement == null? defaultValue: sheetElement.m_int;
    }

    public float getParamFloat(string prefabName, string paramName, int level, float defaultValue)
    {
        SheetElement sheetElement = getParam(prefabName, paramName, level);
        return sheetElement == null ? defaultValue : sheetElement.m_float;
    }

    public string getParamString(string prefabName, string paramName, int level, string defaultValue)
    {
        SheetElement sheetElement = getParam(prefabName, paramName, level);
        return sheetElement == null ? defaultValue : sheetElement.m_string;
    }

    public EconomyData getUpgradeRequirement(string prefabName, int level)
    {
        // Reads the columns named with the "Upg" prefix, such as UpgCarbon and UpgTime.
        return getRequirement(prefabName, level, "Upg");
    }

    public EconomyData getBuildRequirement(string prefabName, int level)
    {
        // Reads the columns named with the "Build" prefix, such as BuildCarbon and BuildTime.
        return getRequirement(prefabName, level, "Build");
    }

    public int getUnitSlotsNeeded(string prefabName, int level)
    {
        if (!m_unitsAndBuildings.ContainsKey(prefabName))
        {
            return 0;
        }

        Dictionary<string, List<SheetElement>> prefabParameters = m_unitsAndBuildings[prefabName];
        // Unlike getParam, a missing value, or a level of 0 or below, gives 0 here instead of the
        // last level's value.
        return getKillableInt(prefabParameters, "SlotsNeeded", level);
    }


    private EconomyData getRequirement(string prefabName, int level, string parameterPrefix)
    {
        EconomyData req = new EconomyData();
        // Unknown prefabs and levels of 0 or below return an EconomyData with no fields set here,
        // and the tutorial cap below is skipped.
        if (!m_unitsAndBuildings.ContainsKey(prefabName) || level <= 0)
        {
            return req;
        }

        Dictionary<string, List<SheetElement>> prefabParameters = m_unitsAndBuildings[prefabName];

        // Each field is read as a float and rounded, so a missing column or level simply
        // contributes 0.
        req.m_hqLevel = getKillableInt(prefabParameters, parameterPrefix + "HQLvl", level);
        req.m_xpLevel = getKillableInt(prefabParameters, parameterPrefix + "XPLevel", level);
        req.m_barracksLevel = getKillableInt(prefabParameters, parameterPrefix + "BarracksLvl", level);
        req.m_factoryLevel = getKillableInt(prefabParameters, parameterPrefix + "FactoryLvl", level);
        req.m_researchCenterLevel = getKillableInt(prefabParameters, parameterPrefix + "ResearchCenterLvl", level);
        req.m_radarLevel = getKillableInt(prefabParameters, parameterPrefix + "RadarLvl", level);
        req.m_carbon = getKillableInt(prefabParameters, parameterPrefix + "Carbon", level);
        req.m_iridium = getKillableInt(prefabParameters, parameterPrefix + "Iridium", level);
        req.m_uranium = getKillableInt(prefabParameters, parameterPrefix + "Uranium", level);
        req.m_quanta = getKillableInt(prefabParameters, parameterPrefix + "Quanta", level);
        // The sheet stores hours; for example 0.5 hours gives 1800 seconds and 1.25 hours gives
        // 4500 seconds.
        req.m_timeToFinish = Mathf.RoundToInt(getKillableFloat(prefabParameters, parameterPrefix + "Time", level) * 3600); //in hours so need to convert to seconds
        req.m_xpReward = getKillableInt(prefabParameters, parameterPrefix + "XPReward", level);
        req.m_instantQuanta = getKillableInt(prefabParameters, parameterPrefix + "InstantWithoutTime", level);
        // When the sheet gives no instant-finish price,
        // EconomyData.calculateResourcesAndTimeToQuanta is called for the requirement instead.
        if (req.m_instantQuanta == 0)
        {
            req.calculateResourcesAndTimeToQuanta();
        }

        // --HOTFIX: Cap build Time durations in Tutorial.
        if (Singleton<StoryController>.instance.isInTutorialMode())
        {
            // This runs after the quanta values are set, so in tutorial mode the time is capped at
            // 5 seconds and m_quanta is forced to 0 whatever the sheet holds.
            req.m_timeToFinish = Mathf.Min(req.m_timeToFinish, 5);
            req.m_quanta = 0;
        }
        // --HOTFIX.

        return req;
    }

    private int getKillableInt(Dictionary<string, List<SheetElement>> prefabParameters, string paramName, int level)
    {
        // Rounds half to even through Mathf.RoundToInt, so a cell value of 2.5 becomes 2 and 3.5
        // becomes 4.
        return Mathf.RoundToInt(getKillableFloat(prefabParameters, paramName, level));
    }
    private float getKillableFloat(Dictionary<string, List<SheetElement>> prefabParameters, string paramName, int level)
    {
        if (!prefabParameters.ContainsKey(paramName))
        {
            return 0;
        }

        List<SheetElement> paramList = prefabParameters[paramName];
        // Level 1 maps to index 0. Levels of 0 or below, levels past the end and null cells all
        // give 0.
        level--; //because GDD has lv0 based arrays
        if (paramList.Count <= level || level < 0)
            return 0;

        SheetElement element = paramList[level];
        return element == null ? 0 : element.m_float;
    }

    public int getXpLevel(uint xp)
    {
        int level = 0;
        int currentXp = (int)xp;
        // Keys come in ascending order, so the last level whose minimum XP has been reached wins.
        // For example, with minimums 0, 100 and 250, 120 XP gives level 1 and 250 XP gives level
        // 2.
        foreach (KeyValuePair<int, XpLevelRow> xpLvl in m_xpLevels)
        {
            if (currentXp >= xpLvl.Value.m_minimumXp)
            {
                level = xpLvl.Key;
            }
        }
        return level;
    }

    public float getXpLevelPercentToNext(uint xp)
    {
        int level = getXpLevel(xp);
        // Treats the keys as consecutive from 0, so Count-1 is taken as the highest level and
        // always reports 100 percent.
        if (level >= m_xpLevels.Count - 1)
        {
            return 1.0f;
        }
        int currentLevelXp = m_xpLevels[level].m_minimumXp;
        int nextLevelXp = m_xpLevels[level + 1].m_minimumXp;
        // InverseLerp clamps to 0..1; for example, minimums 100 and 250 with 175 XP give 0.5.
        return Mathf.InverseLerp(currentLevelXp, nextLevelXp, (float)xp);
    }

    public int getXpRequiredForNextLevel(uint xp)
    {
        int level = getXpLevel(xp);
        if (level >= m_xpLevels.Count - 1)
        {
            // At the highest level there is no next threshold, so the current XP is returned.
            return (int)xp;
        }
        // Returns the absolute XP threshold of the next level, not the XP still missing.
        return m_xpLevels[level + 1].m_minimumXp;
    }

    public EconomyData getPlanetAttackCost()
    {
        EconomyData result = new EconomyData();

        XpLevelRow row = null;
        // Looks up the row of the player's current XP level. With no such row only the iridium
        // stays unset before the quanta calculation.
        m_xpLevels.TryGetValue(PrefabSingleton<Player>.instance.m_xpLevel, out row);
        if (row != null)
        {
            result.m_iridium = row.m_attackCostIridium;
        }

        result.calculateResourcesAndTimeToQuanta();
        return result;
    }

    private SheetElement getParamFromSheet(eSheetsType sourceSheet, string paramName)
    {
        SheetElement result = null;
        if (sourceSheet == eSheetsType.LAST || string.IsNullOrEmpty(paramName))
        {
            return result;
        }

        // Only the economy sheet can be queried by name here. Every other sheet type,
        // SHEETSTYPE_NONE included, returns null.
        switch (sourceSheet)
        {
            case eSheetsType.SHEETSTYPE_ECONOMY: 
                m_economy.TryGetValue(paramName,out result);
                break;
            default:
                break;
        }

        return result;
    }

    public void loadParamsFromSheet(eSheetsType sourceSheet, GameObject targetObject)
    {
        if (sourceSheet == eSheetsType.LAST || targetObject == null)
        {
            return;
        }

        // Pairs every MonoBehaviour on the object with each public field of its runtime type.
        var fieldList =
        from b in targetObject.GetComponents<MonoBehaviour>()
        from fls in b.GetType().GetFields()
        select new {b, fls};

        // Keeps only fields that carry LoadFromSheet directly, with inherited attributes not
        // searched. The element name is then read from that attribute.
        var attrList =
        from a in fieldList
        where a.fls.GetCustomAttributes(typeof(LoadFromSheet), false).Count(atr => atr.GetType() == typeof(LoadFromSheet)) > 0
        select new ExposedProp(a.b, a.fls);

        // The empty list is replaced at once by the query result; running ToList here evaluates
        // the reflection query a single time.
        List<ExposedProp> fields = new List<ExposedProp>();
        fields = attrList.ToList<ExposedProp>();
        
        foreach (ExposedProp expProp in fields)
        {
            LoadFromSheet sheetAttribute = Attribute.GetCustomAttribute(expProp.Value, typeof(LoadFromSheet)) as LoadFromSheet;
            string sheetElementName = sheetAttribute.m_name;
            SheetElement sheetParam = getParamFromSheet(sourceSheet, sheetElementName);
            // Fields whose name is not in the sheet keep their current values.
            if (sheetParam == null)
            {
                continue;
            }

            Type propType = expProp.Value.FieldType;
            // Only float, int and string fields are written; fields of any other type are skipped
            // silently. The float and int come from the same parsed cell, so a cell of 2.6 gives
            // 2.6 to a float field and 3 to an int field.
            if (propType == typeof(float))
            {
                expProp.Value.SetValue(expProp.Key, sheetParam.m_float);
            }
            else if (propType == typeof(int))
            {
                expProp.Value.SetValue(expProp.Key, sheetParam.m_int);
            }
            else if (propType == typeof(string) && !string.IsNullOrEmpty(sheetParam.m_string))
            {
                expProp.Value.SetValue(expProp.Key, sheetParam.m_string);
            }
        }
    }

    public int getMaxAmount(string typeName, int hqLevel = 0)
    {
        //If code hasn't passed a HQ lv number, get it from player object.
        //Passing the lv number is still better for performance reasons.
        int maxAmount = -1;
        // A prefab of the other race, or an empty name, returns -1 before the table is read.
        if (!isRaceCompatible(typeName))
        {
            return maxAmount;
        }

        // DataTable format has two columns for Headquarters, an Upgrade and Build ones
        // which are named HQLvlBuild or HQLvlUpg. we iterate through the list to see
        // which value is higher - if we are upgrading means the Upg col has a higher
        // number and thus will overwrite the dictionary value a second time (even
        // not making sense, we end up having the correct value anyway
        if (!m_hqMaxAmounts.ContainsKey(typeName))
        {
            return maxAmount;
        }

        // 0 means "use the player's current HQ level", so HQ level 0 cannot be requested
        // explicitly.
        if (hqLevel == 0)
        {
            hqLevel = PrefabSingleton<Player>.instance.getSpecialBuildingLevel(Building.eSpecialBuildingType.Hq);
        }

        hqLevel--;

        List<int> amounts = m_hqMaxAmounts[typeName];

        if (amounts == null)
        {
            return maxAmount;
        }

        // Out-of-range levels use the nearest end of the list. For example, amounts [1,2,4] with
        // HQ level 5 give index 2, which is 4, and HQ level 1 gives index 0, which is 1.
        hqLevel = Mathf.Clamp(hqLevel, 0, amounts.Count - 1);

        return amounts[hqLevel]; //wrong if lv1 is not provided in the data - should be sanitized before on read
    }

    public int getHqLevelOfMoreAmount(string typeName, int hqLevel = 0)
    {
        int buildingAmount = getMaxAmount(typeName, hqLevel);
        if (buildingAmount == -1)
        {
            // When getMaxAmount has no data, the level passed in is returned unchanged, which may
            // still be 0.
            return hqLevel;
        }

        if (hqLevel == 0)
        {
            hqLevel = PrefabSingleton<Player>.instance.getSpecialBuildingLevel(Building.eSpecialBuildingType.Hq);
        }

        if (hqLevel < 0)
        {
            return 0;
        }

        List<int> amounts = m_hqMaxAmounts[typeName];
        // Walks the HQ levels upward from the current one and returns the first 1-based level that
        // allows more than the current amount. For example, amounts [1,1,2] at HQ 1 return 3; when
        // no level raises the limit, the input level is returned.
        for (int i = hqLevel; i <= amounts.Count; i++)
        {
            int amount = amounts[i - 1];
            if (amount > buildingAmount)
            {
                return i;
            }
        }

        return hqLevel;
    }

    public bool isRaceCompatible(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName))
        {
            return false;
        }

        char prefabRaceSuffix = ' ';

        // Profiles whose race is neither Alterian nor Terran leave the marker as a space, so only
        // names that start with a space would match.
        switch (PrefabSingleton<Player>.instance.m_playerProfile.race)
        {
            case (int)Player.eRaceType.Alterian:
                prefabRaceSuffix = 'A';
                break;
            case (int)Player.eRaceType.Terran:
                prefabRaceSuffix = 'T';
                break;
        }

        // The race is decided by the first character alone, 'A' or 'T', of the prefab name.
        return prefabName[0] == prefabRaceSuffix;
    }

    public List<int> getQuantaPackAmounts()
    {
        List<int> ret = new List<int>();
        SheetElement element = null;
        int idx = 1;
        // Probes "Quanta Pack 1 Amount", then 2 and onward, and stops at the first missing index.
        // A gap in the numbering therefore hides every later pack.
        while ((element = getParamFromSheet(eSheetsType.SHEETSTYPE_ECONOMY, "Quanta Pack " + idx + " Amount")) != null)
        {
            ret.Add(element.m_int);
            idx++;
        }

        return ret;
    }

    public List<string> getQuantaPackIDs()
    {
        List<string> ret = new List<string>();
        SheetElement element = null;
        int idx = 1;
        // Uses the same numbering as getQuantaPackAmounts, so position i in both lists refers to
        // the same pack.
        while ((element = getParamFromSheet(eSheetsType.SHEETSTYPE_ECONOMY, "Quanta Pack " + idx + " ID")) != null)
        {
            ret.Add(element.m_string);
            idx++;
        }

        return ret;
    }

    public int getQuantaAmountByID(string id)
    {
        SheetElement element = null;
        int idx = 1;
        
        // Walks the pack IDs in order and reads the amount with the same index as the matching ID.
        // If no ID matches, or the matched pack has no amount, the result is 0.
        while ((element = getParamFromSheet(eSheetsType.SHEETSTYPE_ECONOMY, "Quanta Pack " + idx + " ID")) != null)
        {
            if (element.m_string == id)
            {
                element = getParamFromSheet(eSheetsType.SHEETSTYPE_ECONOMY, "Quanta Pack " + idx + " Amount");
                if(element != null)
                {
                    return element.m_int;
                }
                else
                    break;
            }
            idx++;
        }
        return 0;
    }

    public List<int> getDeployCosts(string prefabName)
    {
        List<int> ret = new List<int>();
        if (!m_unitsAndBuildings.ContainsKey(prefabName))
        {
            return ret;
        }

        Dictionary<string, List<SheetElement>> prefabParameters = m_unitsAndBuildings[prefabName];

        if (!prefabParameters.ContainsKey("DeployCost"))
        {
            return ret;
        }

        List<SheetElement> deployCostParameters = prefabParameters["DeployCost"];
        // Null cells are dropped rather than kept as 0, so list positions can shift against levels
        // when a level in the middle is empty.
        foreach(SheetElement deployElement in deployCostParameters)
        {
            if (deployElement != null)
            {
                ret.Add(deployElement.m_int);
            }
                
        }

        return ret;
    }

    public Sprite getSprite(string baseName, int level, eSpriteSize spriteSize)
    {
        if (string.IsNullOrEmpty(baseName) || spriteSize == eSpriteSize.LAST)
        {
            return null;
        }

        string pathPrefix;
        switch (spriteSize)
        {
            case (eSpriteSize.Small):
                pathPrefix = m_smallSpritePathPrefix;
                break;
            case (eSpriteSize.Big):
                pathPrefix = m_bigSpritePathPrefix;
                break;
            case (eSpriteSize.Huge):
                pathPrefix = m_hugeSpritePathPrefix;
                break;

            default:
                return null;
        }

        //if provided lv 0 we will start (as always) at lv 1
        if (level == 0)
        {
            level = 1;
        }

        string result = null; //resulting sprite file name

        int bestLevel = 0; //best known level
        
        // Any negative level loads the base name without a level suffix and skips the catalog.
        if (level < 0)
        {
            return Resources.Load<Sprite>(pathPrefix + baseName);
        }
        // Requires readSpritesFromFile to have created the list for this size; until then the
        // dictionary has no key for it.
        foreach (string sprite in m_spriteNames[spriteSize])
        {
            // A cheap prefix test first; the exact base comparison follows below.
            if (!sprite.StartsWith(baseName))
            {
                continue;
            }

            // we have a sprite match here!
            int lastUnderscore = sprite.LastIndexOf("_"); // sometimes the baseName itself has an underscore, so we use LastIndexOf to check if the complete baseName without last underscore and number matches
            //if there is no underscore, it doesn't fit the lvling schema anyway (no match possible)
            if (lastUnderscore < 0)
            {
                continue;
            }
            string baseExtracted = sprite.Substring(0, lastUnderscore);

            if (baseExtracted != baseName)
            {
                continue;
            }

            string spriteLevelString = sprite.Substring(lastUnderscore + 1); // get the last part of the sprite name, i.e. NAME_1 -> 1
            int spriteLevel;
            bool success = int.TryParse(spriteLevelString, out spriteLevel);

            if (!success)
            {
                continue;
            }


            // An exact level match is loaded at once.
            if (spriteLevel == level)
            {
                return Resources.Load<Sprite>(pathPrefix + sprite);
            }

            //lazy evaluation but most likely success
            if (spriteLevel <= level && spriteLevel > bestLevel)
            {
                bestLevel = spriteLevel;
                result = sprite;
            }
        }
        
        // Reached when no catalog entry for this base has a level at or below the one requested.
        if (result == null)
        {
            Debug.LogWarningFormat("Icon {0} level {1} size {2} not found!", baseName, level, spriteSize.ToString() );
        }
        return Resources.Load<Sprite>(pathPrefix + result);
    }

    public string getObstaclePrefabNameByTerrainType(string prefabName, CWTerrain.Type terType)
    {
        string key = terType.ToString();
        // Each row maps column names to prefab names. When any value in a row equals prefabName
        // and the row has a column for this terrain type, that column's value is returned. Rows
        // are tried in order and the first hit wins; with no hit the input name is returned.
        for (int jsonIndex = 0; jsonIndex < m_natureChange.Length; jsonIndex++)
        {
            JsonData natureChange = m_natureChange[jsonIndex];
            foreach (string mapNature in natureChange.Keys)
            {
                if (natureChange[mapNature].ToString() == prefabName && natureChange.Keys.Contains(key))
                {
                    return natureChange[key].ToString();
                }
            }
        }

        return prefabName;
    }

    public string convertTypeRace(string oldTypeName, Player.eRaceType targetRace)
    {
        // Works like getObstaclePrefabNameByTerrainType, but the column is picked by the enum name
        // of the target race. Unknown names are returned unchanged.
        string key = targetRace.ToString();
        for (int jsonIndex = 0; jsonIndex < m_raceChange.Length; jsonIndex++)
        {
            JsonData raceChange = m_raceChange[jsonIndex];
            foreach (string race in raceChange.Keys)
            {
                if (raceChange[race].ToString() == oldTypeName && raceChange.Keys.Contains(key))
                {
                    return raceChange[key].ToString();
                }
            }
        }

        return oldTypeName;
    }

    public int getBuildMenuOrder(string typeName)
    {
        int result = 0;
        // Types missing from the HQ amounts sheet, and empty names, sort with order 0.
        if (!string.IsNullOrEmpty(typeName))
            m_buildMenuOrder.TryGetValue(typeName, out result);

        return result;
    }

    /// <summary>
    /// Row layouts filled by GoogleSheetsData from the rankings, colonies, levels, NPC loot and
    /// invasion sheets.
    /// </summary>
    public struct RankingInfo
    {   
        public uint PlayerLevel;
        public uint Medals;
        public uint Demotion;
        public uint Reward;
        public float ResourceMultiplier;
    }

    public struct ColonyInfo
    {
        public uint FreedPlanets;
        public uint ShipCapacity;
        public uint ProductionPerHour;
    }
    
    public class LevelInfo
    {
        public int MapId;
        public int CCLevel;
        public int Rating;
        public int FamLevel;
        public string Family;
        public int Race;
    }

    public struct NPCLoot
    {
        public int CCLevel;
        public int Iridium;
        public int Carbon;
        public int Uranium;
    }

    public class InvasionInfo
    {
        public int RadarLevel;
        public int InvasionCap;
    }

    private void writeSpritesToFile()
    {
        //no sprite generation on user devices (runtime)
        return;
    }

    private void readSpritesFromFile()
    {
        // Reads a text catalog from Resources with one sprite path per line. When the catalog is
        // missing, m_spriteNames keeps whatever lists it had.
        TextAsset catalogFile = (TextAsset)Resources.Load("spriteCatalog", typeof(TextAsset));
        if (catalogFile == null)
        {
            return;
        }

        // New lists are made for each size on every load, so sprites from an earlier load do not
        // linger.
        m_spriteNames[eSpriteSize.Big] = new List<string>();
        m_spriteNames[eSpriteSize.Small] = new List<string>();
        m_spriteNames[eSpriteSize.Huge] = new List<string>();

        string[] pngResources = catalogFile.text.Split('\n');
        foreach (string resource in pngResources)
        {
            // Each path is sorted into its size list with the prefix removed. Replace removes
            // every occurrence of the prefix string, not only the one at the start, and lines
            // matching no prefix are ignored.
            if (resource.StartsWith(m_bigSpritePathPrefix))
            {
                m_spriteNames[eSpriteSize.Big].Add(resource.Replace(m_bigSpritePathPrefix, string.Empty));
            }
            else if (resource.StartsWith(m_smallSpritePathPrefix))
            {
                m_spriteNames[eSpriteSize.Small].Add(resource.Replace(m_smallSpritePathPrefix, string.Empty));
            }
            else if (resource.StartsWith(m_hugeSpritePathPrefix))
            {
                m_spriteNames[eSpriteSize.Huge].Add(resource.Replace(m_hugeSpritePathPrefix, string.Empty));
            }
        }
    }
}

public abstract class GameDataParser
{
}
