/*
 * Weapon state that adds nothing beyond what WeaponState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Weapon/ShotWeaponState")]
public class ShotWeaponState : WeaponState
{
	public ShotWeaponState() : base() { }
}
