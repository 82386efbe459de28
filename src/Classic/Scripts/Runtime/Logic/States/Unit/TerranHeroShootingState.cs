/*
 * Hero state under the unit states, adding nothing beyond UnitState.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Hero/TerranHeroShootingState")]
public class TerranHeroShootingState : UnitState
{
	public TerranHeroShootingState() : base() { }
}
