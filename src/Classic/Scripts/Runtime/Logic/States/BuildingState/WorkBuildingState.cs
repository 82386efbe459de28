/*
 * Building state that adds nothing beyond what BuildingState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Building/WorkBuildingState")]
public class WorkBuildingState : BuildingState
{
	public WorkBuildingState() : base() { }
}
