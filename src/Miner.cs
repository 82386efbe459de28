/*
 * Accrues one resource type at an hourly rate loaded from sheet columns, capped at a maximum hold,
 * and hands it to the player on collection; any amount the player cannot take is kept by
 * backdating the mining timestamp.
 */
using UnityEngine;
using System;

public class Miner : MonoBehaviourExt, ISheetLoadable
{
    [LoadFromSheet("ProdType")]
    public eResourceType m_miningType;

    [LoadFromSheet("ProdAmount")]
    public float m_miningAmount;

    [LoadFromSheet("ProdHarvestMinAmount")]
    public int m_miningMinHarvest;

    /// <summary>
    /// Cap on how much can pile up between collections.
    /// </summary>
    [LoadFromSheet("ProdMaxHold")]
    public int m_maxHold = 200; 

    /// <summary>
    /// Starting at DateTime(0) makes the first reading hit m_maxHold.
    /// </summary>
    public DateTime m_lastMiningTimeUtc = new DateTime(0);
    public DateTime m_lastClickTimeUtc = DateTime.UtcNow;

    /// <summary>
    /// The amount is per hour, so elapsed seconds times m_miningAmount / 3600, capped; 360 per hour
    /// over 30 minutes gives 180.
    /// </summary>
    public int getCollectableResources()
    {          
        return (int)Math.Min((double)m_maxHold, (DateTime.UtcNow - m_lastMiningTimeUtc).TotalSeconds * (m_miningAmount / 3600.0f));
    }

    private int getUnclampedCollectableResourcesSinceLastClick()
    {
        return (int)((DateTime.UtcNow - m_lastClickTimeUtc).TotalSeconds * (m_miningAmount / 3600.0f));
    }

    /// <summary>
    /// Offers everything collectable; the part the player cannot take moves the mining timestamp
    /// back, so it stays collectable.
    /// </summary>
    public int collectResource()
    {
        int collectableResources = getCollectableResources();

        TransactionParams parms = new TransactionParams();
        parms.setAmountByType(m_miningType, collectableResources);
        Player.instance.AddResource(parms);

        int added = parms.getAddedByType(m_miningType);
        int remained = parms.getRemainedByType(m_miningType);

        m_lastMiningTimeUtc = CalcOverflowTimestamp(remained);
        m_lastClickTimeUtc = DateTime.UtcNow;
       
        return added;
    }

    /// <summary>
    /// Backdates now by the seconds needed to produce the remaining amount; 90 left at 360 per hour
    /// (0.1 per second) gives 900 seconds earlier.
    /// </summary>
    private DateTime CalcOverflowTimestamp(int remaining)
    {
        if (remaining <= 0)
            return DateTime.UtcNow;
        return TimeUtil.ConvertUnixToDateTime(TimeUtil.UtcNowInUnix() - (uint)(remaining / (m_miningAmount / 3600.0f)));
    }

    public bool hasEnoughHarvestedToShowUpButton()
    {
        return getCollectableResources() >= m_miningMinHarvest;
    }

    public bool hasEnoughHarvestedToShowInnerButton()
    {
        return getCollectableResources() != 0;
    }
}
