/*
 * Vehicle state that adds nothing beyond what VehicleState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Vehicle/StartVehicleState")]
public class StartVehicleState : VehicleState
{
	public StartVehicleState() : base() { }
}
