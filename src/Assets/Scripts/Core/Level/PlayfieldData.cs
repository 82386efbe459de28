/*
 * Holds one playfield's save/load record. It fills the record either by deserializing a binary
 * TextAsset located through a file register, or by copying in a terrain prefab name, buildings and
 * a name. load(fileName) replaces the whole record, while addBuildings appends to its building
 * list, so repeated calls accumulate.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

[System.Serializable]
public class PlayfieldData
{
	[SerializeField]
	public PlayfieldSaveLoadData m_playfieldSaveLoadData = new PlayfieldSaveLoadData();
	
	public PlayfieldData() {}
	
	public bool load()
	{
		return true;
	}
	
	public bool load(string fileName)
	{
		try
		{
			// An empty name fails early; any exception from the lookup, load or cast is logged and
			// returns false.
			if (fileName.Length == 0)
			    return false;
			
			// find the filename in the register
			string resourcePath = FileIndexing.Files[fileName + ".txt"];
			
			Debug.Log("Planet to load: " + fileName + ".txt");
		
			// cut the Asset/Resource beginning and the .txt end
			int cut1 = resourcePath.IndexOf('/') + 1;
			// Keeps the text between the first '/' and the last '.', so "Resources/Levels/x.txt"
			// becomes "Levels/x".
			int cut2 = resourcePath.LastIndexOf(".");
			string find = resourcePath.Substring(cut1, cut2-cut1);
					
			// load by filename
			TextAsset asset = Resources.Load(find) as TextAsset;
			if (asset != null)
			{
				BinaryFormatter bf = new BinaryFormatter();
				Stream s = new MemoryStream(asset.bytes);
				// Replaces the entire record, discarding anything added earlier.
				m_playfieldSaveLoadData = (PlayfieldSaveLoadData)bf.Deserialize(s);
			}
			else
			{
				return false;
			}
		}
		catch (System.Exception problem)
		{
			Debug.LogError("PlayfieldData.Load exception: " + problem.Message);
			return false;
		}
		
		return true;
	}
	
	
	
	public bool save()
	{
		return true;
	}

    public void addTerrainPrefab(string prefabName)
    {
        m_playfieldSaveLoadData.m_terrainPrefabName = prefabName;
    }
	
    public void addBuildings(List<Building> buildings)
    {
        if (buildings == null) return;

        // Landing pads are split off and appended after all other buildings, in ascending marker
        // order.
        List<Building> landingPads = buildings.Where(x => x.m_landingPadComponent != null).ToList();
        buildings = buildings.Where(x => x.m_landingPadComponent == null).ToList();

        // Subtracting indices orders them ascending: with markers 3 and 1 the result is 2, so
        // marker 1 comes first.
        landingPads.Sort(delegate(Building x, Building y) { return (x.m_landingPadComponent.m_markerIndex - y.m_landingPadComponent.m_markerIndex); });
        buildings.AddRange(landingPads);
        
        foreach (Building building in buildings)
        {
            if (building == null) continue;

            PlayfieldSaveLoadData.sBuildingData bdata = new PlayfieldSaveLoadData.sBuildingData();
            bdata.PrefabName = building.typeName;
            bdata.PosX = building.transform.position.x;
            // PosY stores world z, the ground-plane coordinate.
            bdata.PosY = building.transform.position.z;
            bdata.Level = building.m_level;

            // Appends to the existing list, so calling this twice saves each building twice.
            m_playfieldSaveLoadData.m_buildingData.Add(bdata);
        }
    }
	public void setName(string name)
	{
		m_playfieldSaveLoadData.m_name = name;
	}		

	public string getName()
	{
		return m_playfieldSaveLoadData.m_name;
	}		

	public string getFileName()
	{
		return m_playfieldSaveLoadData.m_fileName;
	}		
}
