/*
 * Common base for vehicle states; adds nothing beyond StateFX.
 */
using UnityEngine;
using System;

[System.Serializable]
public class VehicleState : StateFX
{
	public VehicleState() : base() { }
}
