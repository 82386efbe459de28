/*
 * Weapon state that adds nothing beyond what WeaponState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Weapon/WarmUpWeaponState")]
public class WarmUpWeaponState : WeaponState
{
	public WarmUpWeaponState() : base() { }
}
