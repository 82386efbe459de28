/*
 * Building state that adds nothing beyond what BuildingState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Building/FreezedBuildingState")]
public class FreezedBuildingState : BuildingState
{
	public FreezedBuildingState() : base() { }
}
