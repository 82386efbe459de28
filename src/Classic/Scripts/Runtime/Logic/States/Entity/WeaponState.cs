/*
 * Common base for weapon states; adds nothing beyond StateFX.
 */
using UnityEngine;
using System;

[System.Serializable]
public class WeaponState : StateFX
{
	public WeaponState() : base() { }
}
