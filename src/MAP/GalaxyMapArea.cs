/*
 * One region of the galaxy map: its ID, display colour, scan requirements, planet objects,
 * neighbouring areas and discovery state. Setting the discovery state immediately shows or hides
 * the area's planets. shouldShowAreaPopup decides whether the area may be offered for discovery,
 * combining neighbour discovery from the GalaxyMapAreaEditor singleton with the player's radar
 * building level and the radar level required by the unlock economy.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class GalaxyMapArea {
    public int ID = 1;
    public string name = "Unnamed Area";
    public int ScanLevel = 1; // scanlevel you need to discover area
    public int ScanCoins = 1;
    public Color color = Color.red;
    public List<GameObject> planet_list = new List<GameObject>();
    /// <summary>
    /// Holds indices into GalaxyMapAreaEditor's area list, not area IDs; rebuilt by
    /// generate_area_graph.
    /// </summary>
    public List<int> adjacent_areas = new List<int>();

    public EconomyData m_unlockEconomy;

    /// <summary>
    /// Not serialized, so it starts as not_discovered after every load until the editor's OnEnable
    /// assigns it.
    /// </summary>
    [System.NonSerializedAttribute, HideInInspector]
    private eDiscoverState m_discovered = eDiscoverState.not_discovered;

    [HideInInspector]
    public bool m_hasPopup = false;

	/// <summary>
	/// A value of -1 makes GalaxyMapAreaEditor place the popup icon at the map's own position;
	/// otherwise it is a grid cell index.
	/// </summary>
	[HideInInspector]
	public int popup_icon_cell_index = -1;

    public eDiscoverState discovered
    {
        get
        {
            return m_discovered;
        }

        set
        {
            m_discovered = value;
            // Any state other than discovered, including selected and discover_in_progress, hides
            // the planets.
            refreshPlanets();
        }
    }

    public void refreshPlanets()
    {
        foreach (GameObject planet in planet_list)
        {
            // Unity's null check skips planets whose objects have been destroyed.
            if (planet)
            {
                planet.SetActive(discovered == eDiscoverState.discovered);
            }
        }
    }

    public bool shouldShowAreaPopup()
    {
        bool res = true;

        bool hasDiscoveredNeighbour = GalaxyMapAreaEditor.instance.has_discovered_neighbour(this);
        
        if (m_unlockEconomy != null)
        {
            int radarLevel = Player.instance.getSpecialBuildingLevel(Building.eSpecialBuildingType.Radar);

            // Example with radar level 2: next to a discovered area, any requirement up to 3
            // qualifies; with no discovered neighbour only a requirement of exactly 3 does.
            if (hasDiscoveredNeighbour)
            {
                res &= (m_unlockEconomy.m_radarLevel <= radarLevel + 1);
            }
            else
            {
                res &= (m_unlockEconomy.m_radarLevel == (radarLevel + 1));
            }
        }
        else
        {
            // Without unlock economy data, being adjacent to a discovered area is the only
            // condition.
            res &= hasDiscoveredNeighbour;
        }

        // An already discovered area never gets a popup, whatever the checks above gave.
        res &= (discovered != eDiscoverState.discovered);

        return res;
    }

    public enum eDiscoverState
    {
        not_discovered = 0,
        discover_in_progress,
        discovered,
        selected,
    }
}
