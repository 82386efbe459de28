/*
 * Hero state under the unit states, adding nothing beyond UnitState.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Hero/TerranHeroEndingState")]
public class TerranHeroEndingState : UnitState
{
	public TerranHeroEndingState() : base() { }
}
