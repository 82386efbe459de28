/*
 * Weapon state that adds nothing beyond what WeaponState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Weapon/CoolDownWeaponState")]
public class CoolDownWeaponState : WeaponState
{
	public CoolDownWeaponState() : base() { }
}
