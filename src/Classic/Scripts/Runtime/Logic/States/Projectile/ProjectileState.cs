/*
 * Common base for projectile states; adds nothing beyond StateFX.
 */
using UnityEngine;
using System;

[System.Serializable]
public class ProjectileState : StateFX
{
	public ProjectileState() : base() { }
}
