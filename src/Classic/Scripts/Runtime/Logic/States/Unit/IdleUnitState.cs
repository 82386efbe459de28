/*
 * Unit state that adds nothing beyond what UnitState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Unit/IdleUnitState")]
public class IdleUnitState : UnitState
{
	public IdleUnitState() : base() { }
}
