/*
 * Common base for unit states; adds nothing beyond StateFX.
 */
using UnityEngine;
using System;

[System.Serializable]
public class UnitState : StateFX
{
	public UnitState() : base() { }
}
