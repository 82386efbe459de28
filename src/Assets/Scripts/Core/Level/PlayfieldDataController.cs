/*
 * Keeps the current playfield data object and moves it between storage and the live Playfield
 * singleton. Each load starts from a fresh PlayfieldData and asks it to load; on success its
 * save/load data is passed to Playfield.initialize. Saving handles the selected building first,
 * rebuilds the building list from the Playfield's active buildings, and then asks the data object
 * to save. Name, file name and terrain prefab calls pass to the current data object, while
 * selection, deletion and grid visibility calls pass to the Playfield. init runs from Start and
 * replaces the data with an empty one only in freestyle mode.
 */
using UnityEngine;
using System.Collections.Generic;

public class PlayfieldDataController : Singleton<PlayfieldDataController>
{
    public System.Action m_onPlayfieldDataCreated;

    /// <summary>
    /// Replaced by a new instance on every clear, load and freestyle init, so a reference obtained
    /// earlier through playfieldData no longer points at the current data.
    /// </summary>
    private PlayfieldData m_playfieldData = new PlayfieldData();
	public PlayfieldData playfieldData
	{
		get { return m_playfieldData; }
	}

	void Awake()
    {
    }


    void Start()
    {
        init();
    }

    void Update()
    {
    }

    public void init()
    {
        GameController ctrl = Singleton<GameController>.instance;

        if (ctrl.isFreestyle())
        {
            freestyleInit();
        }
    }

    public void freestyleInit()
    {
        m_playfieldData = new PlayfieldData();
    }

    public void clear()
    {
        m_playfieldData = new PlayfieldData();
    }

    public void load()
    {
        // Clearing first means a failed load leaves an empty data object instead of the previous
        // one, and the Playfield is not reinitialized.
        clear();

        if (m_playfieldData.load())
        {
            BasicSingleton<Playfield>.instance.initialize(m_playfieldData.m_playfieldSaveLoadData, true);
        }
        else
        {
            Debug.Log("!!! PlayfieldDataController.load(): load error !!!");
        }
    }

    public bool load(string fileName, bool show = true)
    {
        bool success = false;

        // The clear on failure below replaces any partly loaded data with an empty object before
        // false is returned.
        clear();
        
        if (m_playfieldData.load(fileName))
        {
            success = true;
            // With show false the data is only loaded into this controller, and the Playfield
            // keeps what it currently displays.
            if (show) BasicSingleton<Playfield>.instance.initialize(m_playfieldData.m_playfieldSaveLoadData, true);
        }
        else
        {
            clear();

            Debug.Log("!!! PlayfieldDataController.load( string fileName): load error !!!");
        }

        return success;
    }

    public void save()
    {
        // Building data is rebuilt from scratch on each save, so buildings removed since the last
        // save are not written again.
        m_playfieldData.m_playfieldSaveLoadData.m_buildingData.Clear();

		Building selectedBuilding = BasicSingleton<Playfield>.instance.getSelectedBuilding();
		if (selectedBuilding != null)
		{
			// This runs only when a building is selected, and always before the active buildings
			// are collected.
			BasicSingleton<Playfield>.instance.setSelectedBuildingDrop(false);
		}

        List<Building> buildings = BasicSingleton<Playfield>.instance.getActiveBuildings();
        if (buildings != null)
        {
            m_playfieldData.addBuildings(buildings);
        }

        m_playfieldData.save();
    }


    public void saveAmazon()
    {
    }

    public void loadAmazon()
    {
    }

    public string getSelectedName()
    {

        return BasicSingleton<Playfield>.instance.getSelectedName();
    }


	public void deleteSelected()
	{

		BasicSingleton<Playfield>.instance.removeSelectedBuilding();
	}

    public void setName(string name)
	{
		m_playfieldData.setName(name);
	}		
	
	public string getName()
	{
		return m_playfieldData.getName();
	}		
	
	public string getFileName()
	{
		return m_playfieldData.getFileName();
	}		


    public void switchGrid(bool onoff)
    {
        BasicSingleton<Playfield>.instance.setGridVisible(onoff);
    }

    // terrain prefab
    public void setTerrainPrefab(string prefabName)
    {
        m_playfieldData.addTerrainPrefab(prefabName);
    }
}
