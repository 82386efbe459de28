/*
 * Hero state under the unit states, adding nothing beyond UnitState.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Hero/TerranHeroPrepareState")]
public class TerranHeroPrepareState : UnitState
{
	public TerranHeroPrepareState() : base() { }
}
