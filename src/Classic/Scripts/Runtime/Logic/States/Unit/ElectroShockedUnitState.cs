/*
 * Unit state that adds nothing beyond what UnitState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Unit/ElectroShockedUnitState")]
public class ElectroShockedUnitState : UnitState
{
	public ElectroShockedUnitState() : base() { }
}
