using UnityEngine;

/**
 * This is a minimal data class for XpLevels.
 **/

public class XpLevelRow
{
    public int m_minimumXp;
    public int m_attackCostIridium;
}
