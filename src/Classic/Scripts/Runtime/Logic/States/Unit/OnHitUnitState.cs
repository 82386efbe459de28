/*
 * Unit state that adds nothing beyond what UnitState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Unit/OnHitUnitState")]
public class OnHitUnitState : UnitState
{
	public OnHitUnitState() : base() { }
}
