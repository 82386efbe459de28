/*
 * Unit state that adds nothing beyond what UnitState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Unit/EvalUnitState")]
public class EvalUnitState : UnitState
{
	public EvalUnitState():base(){}
}
