/*
 * Building state holding only explosion settings: stun time, alert and damage radii, damage and a
 * mech multiplier. The damage value is marked for loading from a sheet.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Building/ExplodeBuildingState")]
public class ExplodeBuildingState : BuildingState, ISheetLoadable
{
	public float m_stunTime;
	public float m_alertRadius = 8;
	public float m_damageRadius = 8;
	[LoadFromSheet("Mine Damage")] public float m_damage = 100;
    public float m_damageMultOnMech = 1;

	public ExplodeBuildingState() : base() { }
}
