/*
 * Building state storing only two inspector values, an awake radius and a damage divider.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Building/SleepBuildingState")]
public class SleepBuildingState : BuildingState
{
	public float m_awakeRadius = 30;
    public float m_damageDivider = 4;

    public SleepBuildingState() : base() { }
}
