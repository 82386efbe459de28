/*
 * Weapon state that adds nothing beyond what WeaponState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
public class RageShotWeaponState : WeaponState
{
    public RageShotWeaponState() : base() { }
}
