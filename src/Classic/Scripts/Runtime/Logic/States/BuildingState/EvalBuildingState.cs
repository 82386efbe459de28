/*
 * Building state that adds nothing beyond what BuildingState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Building/EvalBuildingState")]
public class EvalBuildingState : BuildingState
{
	public EvalBuildingState() : base() { }
}
