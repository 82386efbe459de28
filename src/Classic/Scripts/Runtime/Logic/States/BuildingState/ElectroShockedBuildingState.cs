/*
 * Building state with no members of its own; all behaviour is inherited.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Building/ElectroShockedBuildingState")]
public class ElectroShockedBuildingState : BuildingState
{
	public ElectroShockedBuildingState() : base() { }
}
