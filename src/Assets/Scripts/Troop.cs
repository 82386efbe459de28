/*
 * Tracks one landing pad's troop stock: the unit type, how many units are ready, and a timed load
 * that builds the missing units. A load is started with load(), or restored from saved state with
 * loadSerializedData(). The missing count and its multiplied cost come from
 * calculateBuildAmount(). While the timer runs, checkBuildCount() moves finished units from
 * m_buildAmount into m_unitCount. finishLoading() or cancelLoading() ends the cycle and drops the
 * multiplied economy, so the next load recomputes it. A start time of tick 0 is the "not loading"
 * state that every timer check tests.
 */
using UnityEngine;

public class Troop
{
    /// <summary>
    /// Tick 0 here means no load is running; isLoading() and checkBuildCount() rely on that value.
    /// </summary>
    public System.DateTime m_loadStartTimeUtc = new System.DateTime(0);
    public System.DateTime m_loadingEnds = new System.DateTime(0);

    /// <summary>
    /// Units still to build in the current or next load, with the pad's capacity minus what is
    /// already present.
    /// </summary>
    public int m_buildAmount;
    public LandingPadComponent m_landingPadComponent;
    public int m_landingPadLevel;
    /// <summary>
    /// The unit type's build economy multiplied by m_buildAmount; it is null after a load finishes
    /// or is cancelled.
    /// </summary>
    public EconomyData m_multipliedBuildEconomy;
    public StoryController.AutoDeployParams m_autoDeployTutorial;
    /// <summary>
    /// Overwritten from game data by loadSerializedData(); getMaxUnitCount() divides it by each
    /// type's slot need.
    /// </summary>
    public int m_slotCapacity = 5;
    public string m_unitType;
    public int m_unitCount;
    public UnitTypeDescriptor m_unitTypeDescriptor;

    public int m_level
    {
        // Yields -1 when no type is set, and that value reaches the loading-finished message; the
        // setter ignores assignments.
        get { return m_unitTypeDescriptor != null ? m_unitTypeDescriptor.m_level : -1; }
        set { }
    }

    /**
     * Call this when you want to add a new troop, but only restore its timer.
     * This is for server side serialization.
     * If the troop is hero, that part is handled too.
     */

    public bool loadSerializedData(string unitType, int unitCount, int landingPadLevel,
        System.DateTime? loadStartTimeUtc = null, System.DateTime? loadingTime = null)
    {
        m_landingPadLevel = landingPadLevel;

        // The config entry is the first letter of the player's race name plus "_Landing_pad", read
        // at the pad level with a minimum of 1.
        string racename = CWUtil.getRaceName(PrefabSingleton<Player>.instance.m_playerProfile.race);

        string dataEntry = racename.Substring(0 , 1) + "_Landing_pad";
        m_slotCapacity = GameData.instance.getParamInt(dataEntry, "SlotsLimit", Mathf.Max(1, m_landingPadLevel), 1);

        if (string.IsNullOrEmpty(unitType) || Singleton<CWFactory>.instance.getPrefab(unitType) == null)
        {
            //erase pad record
            clearTimer();
            clearTroops();
            return false;
        }

        // This must run before the timer fields are assigned, because it clears the troops and
        // that also resets both timestamps.
        setNewTroopsDontRefund(unitType);
        m_loadStartTimeUtc = loadStartTimeUtc ?? new System.DateTime(0);
        m_loadingEnds = loadingTime ?? new System.DateTime(0);
        m_unitCount = unitCount;

        // A restored hero pad holds at most one unit, whatever count was saved.
        if (isHero())
        {
            m_unitCount = Mathf.Min(m_unitCount, 1);
        }

        calculateBuildAmount();
        // Passing false keeps the restored start and end times, so units that finished while the
        // game was away are credited through checkBuildCount() instead of restarting the timer.
        startLoadingTimer(false);
        return true;
    }

    private void setNewTroopsDontRefund(string troopName)
    {
        clearTroops();
        newTroop(troopName);
    }

    public void newTroop(string unitType)
    {
        m_unitType = unitType;
        m_unitTypeDescriptor = PrefabSingleton<Player>.instance.getUnitTypeDescriptor(m_unitType);
    }

    public bool hasNoType()
    {
        return string.IsNullOrEmpty(m_unitType);
    }

    public bool isHero()
    {
        if (hasNoType())
        {
            return false;
        }

        return (m_unitType.Contains("Hero"));
    }

    public enum TheoreticalMode
    {
        TreatAsLandingPadIsEmpty,
        RefillIfThereAreSome,
        UseActualTroopCountForDiscount
    }

    /// <summary>
    /// Previews the build amount and cost without changing the pad. For the same type,
    /// RefillIfThereAreSome prices only the gap (max 5, present 3 gives 2 units).
    /// UseActualTroopCountForDiscount prices the units already present. Any other case, or a
    /// different type, prices a full pad, because switching types erases the current troops.
    /// </summary>
    public bool getTheoreticalMultipliedCost(string newUnitBaseType, out int o_buildAmount, out EconomyData o_multipliedEconomy, TheoreticalMode theoreticalMode)
    {
        UnitTypeDescriptor utd_new = PrefabSingleton<Player>.instance.getUnitTypeDescriptor(newUnitBaseType);

        if (utd_new == null || utd_new.m_buildEconomy == null)
        {
            o_buildAmount = 0;
            o_multipliedEconomy = new EconomyData();
            return false;
        }

        if (newUnitBaseType == m_unitType && theoreticalMode != TheoreticalMode.TreatAsLandingPadIsEmpty)
        {
            if (theoreticalMode == TheoreticalMode.RefillIfThereAreSome)
            {
                o_buildAmount = Mathf.Max(0, getMaxUnitCount(m_unitType) - m_unitCount);
            }
            else
            {
                o_buildAmount = Mathf.Max(0, m_unitCount);
            }
            o_multipliedEconomy = EconomyData.multiply(m_unitTypeDescriptor.m_buildEconomy, o_buildAmount);
        }
        else
        {
            //the rate is computed anew - like when the pad is empty or changing troop types because that will erase the current troops
            o_buildAmount = getMaxUnitCount(newUnitBaseType);
            o_multipliedEconomy = EconomyData.multiply(utd_new.m_buildEconomy, o_buildAmount);
        }

        return true;
    }

    public void calculateBuildAmount()
    {
        if (m_unitTypeDescriptor == null || m_unitTypeDescriptor.m_buildEconomy == null)
        {
            m_buildAmount = 0;
            m_multipliedBuildEconomy = new EconomyData();
        }
        else
        {
            // With a max of 5 and 3 present, 2 units get built; a count above the max clamps the
            // result to 0.
            m_buildAmount = Mathf.Max(0, getMaxUnitCount() - m_unitCount);

            if (isHero())
            {
                m_buildAmount = Mathf.Min(m_buildAmount, 1);
            }

            m_multipliedBuildEconomy = EconomyData.multiply(m_unitTypeDescriptor.m_buildEconomy, m_buildAmount);
        }
    }

    public int getMaxUnitCount(string unitBaseType)
    {
        if (string.IsNullOrEmpty(unitBaseType)) return 0;

        UnitTypeDescriptor thisUTD = PrefabSingleton<Player>.instance.getUnitTypeDescriptor(unitBaseType);
        if (thisUTD == null) return 0;

        // The descriptor is looked up before this refresh, so the one used below is the object
        // fetched earlier.
        PrefabSingleton<Player>.instance.updateUnitTypeDescriptors();

        // Hero types fill the pad with a single unit no matter their slot need.
        if (unitBaseType.Contains("Hero")) return 1;

        // Capacity divided by slots per unit, rounded down: capacity 5 with 2 slots per unit gives
        // 2. A slot need of 0 gives 0 units.
        return (thisUTD.m_slotsNeeded == 0) ? 0 : Mathf.FloorToInt((float)(m_slotCapacity / thisUTD.m_slotsNeeded));
    }

    public int getMaxUnitCount()
    {
        return getMaxUnitCount(m_unitType);
    }

    public void clearTroops()
    {
        m_unitType = null;
        m_unitTypeDescriptor = null;
        m_multipliedBuildEconomy = null;
        m_buildAmount = 0;
        m_unitCount = 0;
        clearTimer();
    }

    public bool load(string newBaseType, bool timedLoading)
    {
        //if there's a new type of troop being passed we erase the last troops standing and work from there
        if (newBaseType != null)
        {
            // Changing the type discards the current troops with no refund; the same type keeps
            // the count so only the gap is built.
            if (hasNoType() || newBaseType != m_unitType)
            {
                setNewTroopsDontRefund(newBaseType);
            }
        }

        // A load is refused while another one runs, so a running timer is never restarted.
        if (hasNoType() || isLoading() || m_unitTypeDescriptor == null || !m_unitTypeDescriptor.isLoadable())
        {
            return false;
        }

        calculateBuildAmount();

        if (timedLoading)
        {
            startLoadingTimer(true);
        }
        else
        {
            // An instant load finishes right away; the message shows only if at least one unit was
            // actually built.
            finishLoading(m_buildAmount != 0);
        }

        return true;
    }

    public void startLoadingTimer(bool startFromNow)
    {
        if (hasNoType() || m_multipliedBuildEconomy == null) return;

        // A build time of 0 clears the timer, so the tick-0 end time below counts as past and a
        // from-now load finishes at once.
        if (m_multipliedBuildEconomy.m_timeToFinish != 0)
        {
            System.DateTime now = System.DateTime.UtcNow;

            if (startFromNow)
            {
                m_loadStartTimeUtc = now;
                m_loadingEnds = m_loadStartTimeUtc.AddSeconds(m_multipliedBuildEconomy.m_timeToFinish);
            }
            else //unfinished loading: eval the troops built
            {
                checkBuildCount();
            }
        }
        else
        {
            clearTimer();
        }

        if (startFromNow)
        {
            // This also catches a timed load whose end time is already past when it starts.
            if (m_loadingEnds.Ticks <= System.DateTime.UtcNow.Ticks)
            {
                finishLoading(true);
            }
        }
    }

    public bool isLoading()
    {
        return m_loadStartTimeUtc.Ticks != 0;
    }

    public int calculateRemainingRushQuanta(float remainingSeconds = -999f)
    {
        if (hasNoType() || m_multipliedBuildEconomy == null) return 0;

        // -999 acts as a marker meaning "use this pad's own remaining time".
        if (remainingSeconds == -999d)
        {
            remainingSeconds = getSelfRemainingSeconds();
        }

        return m_multipliedBuildEconomy.calculateRemainingRushQuanta(remainingSeconds);
    }

    public float getSelfRemainingSeconds()
    {
        return (float)(m_loadingEnds - System.DateTime.UtcNow).TotalSeconds;
    }

    public bool rushWithQuanta()
    {
        if (hasNoType() || m_multipliedBuildEconomy == null || !m_multipliedBuildEconomy.canFulfillRemainingRush())
        {
            return false;
        }

        // Records the seconds skipped by the rush before the rush takes effect.
        Singleton<GameStats>.instance.AccumlateTroopTimeReceived((int)getSelfRemainingSeconds());

        return m_multipliedBuildEconomy.rush();
    }


    public bool checkLoadingFinished()
    {
        if (m_loadStartTimeUtc.Ticks == 0) return false;

        return System.DateTime.UtcNow >= m_loadingEnds;
    }

    public bool checkBuildCount()
    {
        if (m_loadStartTimeUtc.Ticks == 0 || m_loadingEnds.Ticks == 0) return false;

        System.DateTime now = System.DateTime.UtcNow;
        // Remaining seconds divided by one unit's build time, rounded up, gives the units still
        // unbuilt. With 10 s per unit and 25 s left, 3 remain; if 5 were pending, 2 move into
        // m_unitCount. A past end time gives a negative value, which clamps to 0.
        int cooldown_seconds = (int)(m_loadingEnds - now).TotalSeconds;
        int new_m_buildAmount = System.Math.Max(0, Mathf.CeilToInt((float)cooldown_seconds / m_unitTypeDescriptor.m_buildEconomy.m_timeToFinish));
        bool ret = (m_buildAmount != new_m_buildAmount);
        if (ret)
        {
            m_unitCount += m_buildAmount - new_m_buildAmount;
            m_buildAmount = new_m_buildAmount;
            m_multipliedBuildEconomy = EconomyData.multiply(m_unitTypeDescriptor.m_buildEconomy, m_buildAmount);
        }
        return ret;
    }

    public void cancelLoading()
    {
        if (m_multipliedBuildEconomy == null || !isLoading()) return;

        //refund
        m_multipliedBuildEconomy.purchase(-1);

        clearTimer();

        //clearing the count will prompt refilling on entering
        m_buildAmount = 0;
        m_multipliedBuildEconomy = null;
    }

    /// <summary>
    /// The end time is set to now first, so checkBuildCount() sees no time left and credits every
    /// pending unit. Without a running timer, the whole m_buildAmount is added directly. The XP
    /// reward is read before the multiplied economy is dropped at the end.
    /// </summary>
    public void finishLoading(bool showSystemMessage)
    {
        m_loadingEnds = System.DateTime.UtcNow;

        var xpReward = m_multipliedBuildEconomy.m_xpReward;

        if (m_loadStartTimeUtc.Ticks == 0)
        {
            m_unitCount += m_buildAmount;
        }
        else
        {
            checkBuildCount();
        }

        //this is a weak function. must set the amount EVERYTIME this function is called because the loading circle uses it to adjust. if not, we start with 1,192 troopsize. 
        if (isHero())
        {
            m_unitCount = 1;
        }

        PrefabSingleton<Player>.instance.addXp(xpReward);
        clearTimer();
        
        //clearing the count will prompt refilling on entering
        m_buildAmount = 0;
        m_multipliedBuildEconomy = null;

        if (showSystemMessage)
        {
            SystemMessages.showMessage(SystemMessages.loadingFinishedTerm, null, CWUtil.getDisplayName(m_unitType), m_level);
        }

        if (ResourceHUDScreenController.instance)
        {
            ResourceHUDScreenController.instance.setRefresh(false);
        }
    }

    private void clearTimer()
    {
        m_loadStartTimeUtc = new System.DateTime(0);
        m_loadingEnds = new System.DateTime(0);
    }

    public bool isPartial()
    {
        // A pad that is typed, idle and not at its max count is partial, which covers both too few
        // and too many units.
        return !hasNoType() && !isLoading() && m_unitCount != getMaxUnitCount();
    }
}
