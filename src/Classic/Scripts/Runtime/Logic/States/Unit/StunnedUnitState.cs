/*
 * Unit state that adds nothing beyond what UnitState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Unit/StunnedUnitState")]
public class StunnedUnitState : UnitState
{
	public StunnedUnitState() : base() { }
}
