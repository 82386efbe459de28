/*
 * Weapon idle state storing only ranges for the delay between idle animations and for tower
 * rotation.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Weapon/IdleWeaponState")]
public class IdleWeaponState : WeaponState
{
    public float m_timeBetweenIdleAnimsMin = 2f;
    public float m_timeBetweenIdleAnimsMax = 6f;
    public float m_towerRotMin = 30f;
    public float m_towerRotMax = 60f;

    public IdleWeaponState() : base() { }
}
