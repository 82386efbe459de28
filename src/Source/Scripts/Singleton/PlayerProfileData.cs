/*
 * Wraps the local profile record and routes reads and writes of its fields, adding rules to some
 * of them. Most properties forward straight to m_table. The resource totals are read-only and
 * change only through AddResources, which clamps each amount to storage limits, logs it, shows
 * overflow notices and saves. Setters for medals, ranks and lastInvasion trigger achievements,
 * rank screens, uploads or saves when the value changes. SetPlayerProfileTable swaps the whole
 * record, and every property reads the new table from then on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Action = System.Action;

public class PlayerProfileData {

    /// <summary>
    /// Starts as an empty record so the properties work before any table is set; its galaxyData and
    /// homebase start null.
    /// </summary>
    private MyPlayerProfileTable m_table = new MyPlayerProfileTable();

    public void SetPlayerProfileTable(MyPlayerProfileTable ppt) {
        this.m_table = ppt;
    }
    public MyPlayerProfileTable GetPlayerProfileTable() {
        return m_table;
    }

    #region Set && Get


    public PlanetData homebase {
        get { return m_table.homebase; }
        set { m_table.homebase = value; }
    }

    public GalaxyData galaxyData {
        get { return m_table.galaxyData; }
        set { m_table.galaxyData = value; }
    }

    public ushort ver {
        get { return m_table.ver; }
        set { m_table.ver = value; }
    }

    /// <summary>
    /// Applies one resource change. At the home base the storage caps are recalculated first, so
    /// the limit reflects the current buildings. Iridium, carbon and uranium go through
    /// LimitResource; quanta has no cap, is floored at 0 and never overflows. Any other type
    /// throws.
    /// </summary>
    private void AddResource(Player pl, eResourceType res, int amount, out int added, out int remained, bool showOverflowNotification)
    {
        if (Singleton<GameController>.instance.isAtHomeBase()) {
            pl.calculateMaxStorages();
        }
        switch(res){
            case eResourceType.Iridium:
                LimitResource(m_table.iridium, amount, pl.m_iridiumMaxStorage, x => m_table.iridium = x, out added, out remained);
                break;
            case eResourceType.Carbon:
                LimitResource(m_table.carbon, amount, pl.m_carbonMaxStorage, x => m_table.carbon = x, out added, out remained);
                break;
            case eResourceType.Uranium:
                LimitResource(m_table.uranium, amount, pl.m_uraniumMaxStorage, x => m_table.uranium = x, out added, out remained);
                break;
            case eResourceType.Quanta:
                added = amount;
                m_table.quanta = Mathf.Max(0, m_table.quanta + amount);
                remained = 0;
                break;
            default:
                throw new ArgumentOutOfRangeException("res", res, null);
        }

        if (amount != 0) {
            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Resource change type {0}, amount {1}, added {2}, overflow {3}", res.ToString(), amount, added, remained);
        }
        // A loss is reported to GameStats as a positive amount.
        if (amount < 0) {
            Singleton<GameStats>.instance.LoseResource(res, -amount);
        }
        // The overflow notice plays a sound group named for the resource and falls back to the
        // generic storage-full group when that lookup returns null; it is skipped in the tutorial
        // galaxy.
        if (remained > 0 && showOverflowNotification && !Singleton<StoryController>.instance.isInTutorialGalaxy()) {
            SystemMessages.showMessage("Home Base/Overflow "+res);
            if (CWUtil.playSoundGroup("GUI/Homebase/Storage full/"+res) == null) {
                CWUtil.playSoundGroup("GUI/Homebase/Storage full");
            }
        }

        // Saves profile and planet only when a change was requested and some of it was applied.
        // For example, adding 50 to a full storage gives added 0 and no save. A call with four
        // nonzero amounts can save up to four times.
        if (amount != 0 && added != 0) {
            Singleton<GameController>.instance.SavePlayerData(GameController.SaveFlags.Profile | GameController.SaveFlags.Planet, false);
        }
    }

    /// <summary>
    /// Runs the four resources in a fixed order, writing results straight into tp's output fields
    /// through out parameters.
    /// </summary>
    public void AddResources(Player pl, TransactionParams tp)
    {
        AddResource(pl, eResourceType.Iridium, tp.iridiumAmount, out tp.oIridiumAdded, out tp.oIridiumRemained, tp.showOverflowNotification);
        AddResource(pl, eResourceType.Carbon, tp.carbonAmount, out tp.oCarbonAdded, out tp.oCarbonRemained, tp.showOverflowNotification);
        AddResource(pl, eResourceType.Uranium, tp.uraniumAmount, out tp.oUraniumAdded, out tp.oUraniumRemained, tp.showOverflowNotification);
        AddResource(pl, eResourceType.Quanta, tp.quantaAmount, out tp.oQuantaAdded, out tp.oQuantaRemained, tp.showOverflowNotification);

        // Any negative amount marks the transaction as a spend. A tracking purchase is then sent
        // with the spent amounts as positive numbers and the received amounts floored at 0; item
        // name and category come from GameStats cache variables.
        if (tp.iridiumAmount < 0 || tp.carbonAmount < 0 || tp.uraniumAmount < 0 || tp.quantaAmount < 0) {
            GameStats stats = Singleton<GameStats>.instance;
            Singleton<TrackingManager>.instance.PurchaseItem(new TrackingManager.PurchaseParams {
                Item_id = stats.GetVarS(GameStats.eVariables.CacheItemName),
                Item_category = stats.GetVarS(GameStats.eVariables.CacheItemCategory),
                Iridium_Amount = Mathf.Max(-tp.iridiumAmount, 0),
                Carbon_Amount = Mathf.Max(-tp.carbonAmount, 0),
                Uranium_Amount = Mathf.Max(-tp.uraniumAmount, 0),
                Quanta_Amount = Mathf.Max(-tp.quantaAmount, 0),
                Iridium_received = Math.Max(tp.oIridiumAdded, 0),
                Carbon_received = Mathf.Max(tp.oCarbonAdded, 0),
                Uranium_received = Mathf.Max(tp.oUraniumAdded, 0),
                Build_and_research_time_received = stats.GetVarL(GameStats.eVariables.CacheBuildAndResearchTimeReceived),
                Troop_time_received = stats.GetVarL(GameStats.eVariables.CacheTroopTimeReceived),
            });
        }
	}

	/// <summary>
	/// Stores the clamped sum through setVal and splits the request into what fit and what
	/// overflowed. Example: current 900, add 300, max 1000 stores 1000 with remained 200 and added
	/// 100. Below the cap the sum is floored at 0 and added equals addVal, so current 500, add -200
	/// stores 300 with added -200.
	/// </summary>
	public static void LimitResource(int currentVal, int addVal, int maxStore, Action<int> setVal, out int added, out int remained)
	{
        if (currentVal + addVal > maxStore)
        {
            setVal(maxStore);
            remained = (currentVal + addVal) - maxStore;
            added = (addVal) - remained;
        } else {
            setVal(Math.Max(0, currentVal + addVal));
            added = addVal;
            remained = 0;
        }
	}

    public int tutorialPhase {
		get { return m_table.tutorialPhase; }
		set { m_table.tutorialPhase = value; }
	}

	public byte tutorialState {
		get { return m_table.tutorialState; }
		set { m_table.tutorialState = value; }
	}

    public uint playerid {
        get { return m_table.playerid; }
        set { m_table.playerid = value; }
    }

    public string name {
        get { return m_table.name; }
        set { m_table.name = value; }
    }

    public byte race {
        get { return m_table.race; }
        set { m_table.race = value; }
    }

    public uint xp {
        get { return m_table.xp; }
        set { m_table.xp = value; }
    }

    /// <summary>
    /// No setter: resource totals change only through AddResources, which applies the storage
    /// limits.
    /// </summary>
    public int iridium{
        get { return m_table.iridium; }
    }

    public int carbon {
        get { return m_table.carbon; }
    }

    public int uranium {
        get { return m_table.uranium; }
    }

    public int quanta {
        get { return m_table.quanta; }
    }

    public ushort npcPos {
        get { return m_table.npcPos; }
        set { m_table.npcPos = value; }
    }

    public byte radar1FastInvCount {
        get { return m_table.radar1FastInvCount; }
        set { m_table.radar1FastInvCount = value; }
    }

    public byte npcWinStreak {
        get { return m_table.npcWinStreak; }
        set { m_table.npcWinStreak = value; }
    }

    public List<byte> npcQueue {
        get { return m_table.npcQueue; }
        set { m_table.npcQueue = value; }
    }

    public List<byte> storyFirsts {
        get { return m_table.storyFirsts; }
        set { m_table.storyFirsts = value; }
    }

    public List<UnitData> units {
        get { return m_table.units; }
        set { m_table.units = value; }
    }
    
    /// <summary>
    /// Stored as a byte and cast to and from the enum.
    /// </summary>
    public eCurrentPlayerState currentPlayerState {
        get { return (eCurrentPlayerState)m_table.currentPlayerState; }
        set { m_table.currentPlayerState = (byte)value; }
    }

	public uint lastKeepAlive{
        get { return m_table.lastKeepAlive; }
		set {
            m_table.lastKeepAlive = value;
		}
    }

    /// <summary>
    /// Unlike most setters, this one saves the profile at once.
    /// </summary>
    public uint lastInvasion {
        get { return m_table.lastInvasion; }
        set {
            m_table.lastInvasion = value;
            Singleton<GameController>.instance.SavePlayerData(GameController.SaveFlags.Profile, false);
        }
    }

    public List<byte> eventQueue {
        get { return m_table.eventQueue; }
        set { m_table.eventQueue = value; }
    }

    public uint iridiumLastCollected {
        get { return m_table.iridiumLastCollected; }
        set { m_table.iridiumLastCollected = value; }
    }

    public uint carbonLastCollected {
        get { return m_table.carbonLastCollected; }
        set { m_table.carbonLastCollected = value; }
    }

    public uint uraniumLastCollected{
        get { return m_table.uraniumLastCollected; }
        set { m_table.uraniumLastCollected = value; }
    }

    /// <summary>
    /// Negative values become 0. Only a real change updates the MedalOfHonor achievement, notifies
    /// the player of the rank stat change and uploads medals, so repeating the same value does
    /// nothing.
    /// </summary>
    public int medals {
        get { return m_table.medals; }
        set {
            int val = Math.Max(0, value);
            if (val != m_table.medals) {
                m_table.medals = Math.Max(0, val);
                if (PrefabSingleton<Player>.instance.m_debugEconomyActions)
                {
                    Debug.LogFormat("New medals value {0}", m_table.medals);
                }
                PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.MedalOfHonor).SetProgress(m_table.medals);
                PrefabSingleton<Player>.instance.OnRankStatChange();
                Singleton<Playfab>.instance.UploadMedals(null);
            }
        }
    }
    public int extraMedalPool
    {
        get { return m_table.extraMedalPool; }
        set
        {
            // Negative values are stored as 0.
            int storeval = Math.Max(0, value);
            if (storeval != m_table.extraMedalPool)
            {
                m_table.extraMedalPool = storeval;
            }
        }
    }

    public int attackRating {
        get { return m_table.attackRating; }
        set {
            int val = Math.Min(0, value);
            if (Math.Abs(val - medals) >= -25 && val != m_table.attackRating) {
                m_table.attackRating = val;
            }
        }
    }

    public int defenseRating {
        get { return m_table.defenseRating; }
        set {
            // A value is kept only when it lies within 50 of the current medals; for example, with
            // 100 medals, 160 is ignored and 140 is stored.
            int val = Math.Max(0, value);
            if (Math.Abs(val - medals) <= 50 && val != m_table.defenseRating) {
                m_table.defenseRating = val;
            }
        }
    }

    public MemoryStream achievementProgress {
        get{ return m_table.achievementProgress; }
        set { m_table.achievementProgress = value; }
    }

    public byte highestRank {
        get { return m_table.highestRank; }
        set
        {
            // Only a change updates the ChainOfCommand achievement, with the new rank as progress.
            if (m_table.highestRank != value)
            {
                m_table.highestRank = value;
                PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.ChainOfCommand).SetProgress(m_table.highestRank);
            }
        }
    }

    public byte currentRank {
        get { return m_table.currentRank; }
        set {
            if (value != m_table.currentRank) {
                // The rank-up screen receives the new rank, the old one and whether the new rank
                // beats the best so far, so this must run before m_table.currentRank is
                // overwritten.
                RankUpScreen rankUp = GUIController.instance.getScreenByType(ScreenType.rankUp) as RankUpScreen;
                if (rankUp != null) {
                    rankUp.create(value, m_table.currentRank, value > m_table.highestRank);
                }
                m_table.currentRank = value;
                // Goes through the highestRank property so the achievement is updated too.
                if (m_table.currentRank > highestRank) {
                    highestRank = m_table.currentRank;
                }
                // Queues a RankChanged effect for the home base and tells the story controller;
                // both happen for a drop in rank as well as a rise.
                PrefabSingleton<Player>.instance.addPostponedEffectEvent(new Player.PostponedEffectEvent
                {
                    m_type = Player.PostponedEffectType.RankChanged,
                    m_location = Player.PostponedEffectLocation.HomeBase
                }, true);
                Singleton<StoryController>.instance.onRankUp();
            }
        }
    }

    public uint dailyRewardLastCollected {
        get { return m_table.dailyRewardLastCollected; }
        set { m_table.dailyRewardLastCollected = value; }
    }

    /// <summary>
    /// Empties the lists in place, so any code holding these list references sees them empty; null
    /// lists stay null.
    /// </summary>
    public void clearAllTroops() {
        MyPlayerProfileTable ppt = GetPlayerProfileTable();
        if (ppt.units != null)
        {
            ppt.units.Clear();
        }
        if (ppt.unitupgrade != null)
        {
            ppt.unitupgrade.Clear();
        }
    }

    /// <summary>
    /// Appends a new entry with no loading in progress; the list is created on first use. The unit
    /// type is stored as the MurMurHash3 hash of the prefab name.
    /// </summary>
    public void addTroop(String unitPrefabName, byte count, byte landingPadLevel)
    {
        UnitData unit = new UnitData();
        unit.unitID = MurMurHash3.Hash(unitPrefabName);
        unit.unitLoadingStartedAt = 0;
        unit.unitLoadingTime = 0;
        unit.unitsReady = count;
        unit.landingpadlevel = landingPadLevel;
        MyPlayerProfileTable ppt = GetPlayerProfileTable();
        if (ppt.units == null)
        {
            ppt.units = new List<UnitData>();
        }
        ppt.units.Add(unit);
    }

    public void setTroop(int troopIdx, String unitPrefabName, byte count, byte landingPadLevel)
    {
        UnitData unit = new UnitData();
        unit.unitID = MurMurHash3.Hash(unitPrefabName);
        unit.unitLoadingStartedAt = 0;
        unit.unitLoadingTime = 0;
        unit.unitsReady = count;
        unit.landingpadlevel = landingPadLevel;
        MyPlayerProfileTable ppt = GetPlayerProfileTable();
        if (ppt.units == null)
        {
            ppt.units = new List<UnitData>();
        }
        // Replaces an existing entry, so troopIdx must be below the list count; on a freshly
        // created empty list any index throws.
        ppt.units[troopIdx] = unit;
    }
    #endregion
}
