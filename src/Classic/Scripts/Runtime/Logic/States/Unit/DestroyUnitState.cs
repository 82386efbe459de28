/*
 * Unit state holding only a flag for rotating toward the hit direction.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Unit/DestroyUnitState")]
public class DestroyUnitState : UnitState
{
    public bool m_rotateToHitDir = false;

	public DestroyUnitState() : base() { }
}
