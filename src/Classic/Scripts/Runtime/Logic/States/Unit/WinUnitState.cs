/*
 * Unit state that adds nothing beyond what UnitState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Unit/WinUnitState")]
public class WinUnitState : UnitState
{
	public WinUnitState() : base() { }
}
