/*
 * Vehicle state that adds nothing beyond what VehicleState inherits.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Vehicle/StopVehicleState")]
public class StopVehicleState : VehicleState
{
	public StopVehicleState() : base() { }
}
