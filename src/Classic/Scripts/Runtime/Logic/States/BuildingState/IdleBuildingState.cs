/*
 * Building state that adds nothing beyond what BuildingState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Building/IdleBuildingState")]
public class IdleBuildingState : BuildingState
{
	public IdleBuildingState() : base() { }
}
