/*
 * Wraps a Troop for one battle. initialize copies the troop's type, count and level and creates
 * that many disabled, inactive units through the factory. setStartPos and setDeployPos then spread
 * those units over rings around a point. deploy only records the chosen point, and commitChanges
 * afterwards subtracts killed units from the original troop.
 */
using UnityEngine;

public class BattleTroop
{
    public bool m_deployed = false;
    public Vector2 m_deployPos = new Vector2();
    public DropZoneSlot m_dropzoneSlot;
    public Unit[] m_units;
    public string m_unitTypeName;
    /// <summary>
    /// Source troop; initialize may overwrite its level and commitChanges writes its new unit
    /// count.
    /// </summary>
    Troop m_oriTroop;
    public StoryController.AutoDeployParams m_autoDeployTutorial;

    public void unit_retreated() {
        m_dropzoneSlot.unit_retreated = true;
    }

    /// <summary>
    /// Sums each unit's m_deployCost; an empty array gives 0.
    /// </summary>
    public int getDeployCost() {
        int cost = 0;
        foreach(Unit unit in m_units) {
            cost += unit.m_deployCost;
        }
            
        return cost;
    }

    /// <summary>
    /// Reads the first unit's runtime type, so m_units must hold at least one unit.
    /// </summary>
    public System.Type getType() {
        return m_units[0].GetType();
    }

    public int getActiveUnitCount() {
        int count = 0;
        for(int i=0;i<m_units.Length;i++){
            if(m_units[i].isAlive)
                count++;
        }
        return count;
    }

    public void initialize(Troop troop) {
        m_oriTroop = troop;
        GameObject gameObject = GameObject.Find("Units");
        Transform trans = null;
        // If no object named "Units" exists, trans stays null and SetParent(null) leaves the units
        // at the scene root.
        if( gameObject != null) {
            trans = gameObject.GetComponent<Transform>();
        }

        m_autoDeployTutorial = troop.m_autoDeployTutorial;
        m_unitTypeName = troop.m_unitType;
        m_units = new Unit[troop.m_unitCount];
        // Outside demo mode the player's level for this unit type overwrites the original troop's
        // level before the factory uses it.
        if(!PrefabSingleton<Player>.instance.m_debugUseDemoTroops) {
            troop.m_level = PrefabSingleton<Player>.instance.getUnitTypeDescriptor(m_unitTypeName).m_level;
        }
        
        for(int i=0; i < troop.m_unitCount; i++) {
                
            m_units[i] = CWFactory.instance.create(m_unitTypeName, troop.m_level).GetComponent<Unit>();
            m_units[i].transform.SetParent(trans);
            m_units[i].enabled = false;
            m_units[i].Troop = this;
            m_units[i].gameObject.SetActive(false);
        }
    }

    public void commitChanges() {
        // save destroyed count
        if(m_oriTroop.isHero()) {
            return;
        }
        int killed = 0;
        foreach(Unit unit in m_units) {
            if(unit.m_isKilledInAction) {
                killed++;
            }
        }

        // Clamped at zero, e.g. a count of 3 with 5 killed becomes 0 rather than -2.
        m_oriTroop.m_unitCount = Mathf.Max(0, m_oriTroop.m_unitCount - killed);
    }

    public void setDeployPos(Vector2 pos) {
        // The vehicle size spaces units along each ring and also separates one ring from the next.
        float wt = m_units[0].vehicle.m_size;
        Vector2 deployPos = new Vector2();

        float r = 1;
        int maxCount = 22;
        int i = 0;
        // r is never reset, so once 22 rings fill without placing every unit, placement continues
        // on larger rings.
        while(i < m_units.Length) {
            for(int j = 0; j < maxCount; j++) {
                //increase the vehicle coverage per row
                float arcLength = r * 2 * Mathf.PI;
                // With r = 1 and wt = 0.5, the arc is 6.283, giving 12.566 slots, rounded to 13,
                // each 28.65 degrees apart; the next ring has r = 1.5.
                float howManyCanFit = arcLength / wt;
                //angle in degrees
                float deltaAngle = 360f / howManyCanFit;
                int iHowManyCanFit = Mathf.RoundToInt(howManyCanFit);

                for(int j2 = 0; j2 < iHowManyCanFit; j2++) {
                    // Rotating up about the z axis gives a point in the xy plane, which is later
                    // mapped to world x and z at height 0.
                    deployPos = Quaternion.AngleAxis((deltaAngle * j2), Vector3.forward) * Vector2.up * r;
                    deployPos += pos;
                    m_units[i].m_deployPos = deployPos;
                    m_units[i++].transform.position = new Vector3(deployPos.x, 0, deployPos.y);
                    if(i >= m_units.Length) {
                        break;
                    }
                }
                if(i >= m_units.Length) {
                    break;
                }

                //increase radius for next iteration
                r+=wt;
            }
        }
    }

    public void setStartPos(Vector2 pos) {
        float wt = m_units[0].vehicle.m_size;
        Vector2 spawnStartPos = new Vector2();

        float r = 1;
        int maxCount = 22;
        int i = 0;
        while(i < m_units.Length) {
            int placedBefore = i;
            for(int j = 0; j < maxCount; j++) {
                //increase the vehicle coverage per row
                float arcLength = r * 2 * Mathf.PI;
                float howManyCanFit = arcLength / wt;
                //angle in degrees
                float deltaAngle = 360f / howManyCanFit;
                int iHowManyCanFit = Mathf.RoundToInt(howManyCanFit);

                bool bValid = false;
                for(int j2 = 0; j2 < iHowManyCanFit; j2++) {
                    spawnStartPos = Quaternion.AngleAxis((deltaAngle * j2), Vector3.forward) * Vector2.up * r;
                    spawnStartPos += pos;
                    // Slots the pathfinder rejects are skipped, so a ring can place fewer units
                    // than it has slots.
                    bValid = BasicSingleton<Pathfinder>.instance.isPointValid(spawnStartPos, false);
                    if(!bValid)
                        continue;
                    m_units[i++].m_startPos = spawnStartPos;
                    if(i >= m_units.Length) {
                        break;
                    }
                }
                if(i >= m_units.Length) {
                    break;
                }

                //increase radius for next iteration
                r+=wt;
            }
            // If a full pass of 22 rings places nothing, every remaining unit starts exactly at
            // pos, which also ends the outer loop.
            if(i == placedBefore) {
                // no valid point found in these rings: remaining units start at pos
                while(i < m_units.Length) {
                    m_units[i++].m_startPos = pos;
                }
            }
        }
    }

    /// <summary>
    /// Only stores the position and raises the GUI refresh flag; it returns true in every case.
    /// </summary>
    public bool deploy(Vector2 pos, float angle=0) {
        m_deployPos = pos;

        m_deployed = true;
        BattleScreenController.requestGuiRefresh = true;
        return true;
    }

    /// <summary>
    /// Places the unit on the ground plane at pos, turns it about the vertical axis by angle
    /// degrees, and makes pos its start point.
    /// </summary>
    void initUnit(Unit unit, Vector2 pos, float angle) {
        unit.transform.position = new Vector3(pos.x, 0, pos.y);
        unit.transform.eulerAngles = new Vector3(0, angle, 0);
        unit.m_startPos = pos;
    }
}
