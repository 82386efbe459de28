/*
 * Unit state holding only a transform reference for its effect.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Unit/Immobilise Unit State")]
public class ImmobilisedUnitState : UnitState
{
    public Transform m_FXTransform;

	public ImmobilisedUnitState() : base() { }
}
