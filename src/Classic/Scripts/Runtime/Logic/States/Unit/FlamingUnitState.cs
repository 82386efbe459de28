/*
 * Unit state that adds nothing beyond what UnitState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Unit/FlamingUnitState")]
public class FlamingUnitState : UnitState
{
	public FlamingUnitState() : base() { }
}
