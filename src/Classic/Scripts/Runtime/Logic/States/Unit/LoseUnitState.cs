/*
 * Unit state that adds nothing beyond what UnitState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Unit/LoseUnitState")]
public class LoseUnitState : UnitState
{
	public LoseUnitState() : base() { }
}
