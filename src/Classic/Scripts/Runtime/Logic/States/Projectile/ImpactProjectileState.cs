/*
 * Projectile state that adds nothing beyond what ProjectileState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Projectile/ImpactProjectileState")]
public class ImpactProjectileState : ProjectileState
{
	public ImpactProjectileState() : base() { }
}
