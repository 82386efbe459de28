/*
 * Holds a playfield's saved state as plain serializable fields: prefab names with 2D positions and
 * levels for buildings, units and resources, troop entries with counts, and the terrain prefab
 * name, display name, file name and format version. It has no logic of its own, so code that saves
 * or loads a playfield fills in or reads these lists and fields directly.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[Serializable]
public class PlayfieldSaveLoadData
{
	public int	m_baseType;

	//---------------------------------------------------------------------------------------------------------------------------
	//
	//---------------------------------------------------------------------------------------------------------------------------
	[Serializable]
	public struct sBuildingData
	{
		public string		PrefabName;
		public float		PosX;
		public float		PosY;
		public int			Level;
		/// <summary>
		/// Per-building timestamp; it is default(DateTime) until set, because a struct field has no
		/// initializer.
		/// </summary>
		public DateTime		MinerLastCollected;
	}
	
	//---------------------------------------------------------------------------------------------------------------------------
	//
	//---------------------------------------------------------------------------------------------------------------------------
	[Serializable]
	public struct	sResourceData
	{
		public string		PrefabName;
		public float		PosX;
		public float		PosY;
		public int			Type;
	}
	
	//---------------------------------------------------------------------------------------------------------------------------
	//
	//---------------------------------------------------------------------------------------------------------------------------
	public struct sTroopData
	{
		public string					PrefabName;
		public int						Level;
		public	string					UnitType;
		public	int						UnitCount;
	}
	
	//---------------------------------------------------------------------------------------------------------------------------
	//
	//---------------------------------------------------------------------------------------------------------------------------
	[Serializable]
	public struct sUnitData
	{
		public string		PrefabName;
		public float		PosX;
		public float		PosY;
		public int			Level;
	}

	/// <summary>
	/// Current save format number; each new instance copies it into m_version by default.
	/// </summary>
	public const int				PLAYFIELDSAVELOADDATA_VER	= 1;

	
	/// <summary>
	/// The lists start empty rather than null, so a freshly constructed object can be appended to
	/// or iterated at once.
	/// </summary>
	public List<sBuildingData>		m_buildingData				= new List<sBuildingData>();
	public List<sTroopData>			m_troopsData				= new List<sTroopData>();
	public List<sUnitData>			m_unitData					= new List<sUnitData>();
	public List<sResourceData>		m_resourceData				= new List<sResourceData>();
	/// <summary>
	/// The string fields start as empty strings, not null.
	/// </summary>
	public string					m_terrainPrefabName			= string.Empty;
	public string					m_name						= string.Empty;
	public string					m_fileName					= string.Empty;
	public int						m_version					= PLAYFIELDSAVELOADDATA_VER;
}
