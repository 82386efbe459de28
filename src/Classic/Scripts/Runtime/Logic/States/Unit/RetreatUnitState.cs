/*
 * Unit state that adds nothing beyond what UnitState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Unit/RetreatUnitState")]
public class RetreatUnitState : UnitState
{
	public RetreatUnitState() : base() { }
}
