/*
 * Common base for building states; adds nothing beyond StateFX.
 */
using UnityEngine;
using System;

[System.Serializable]
public class BuildingState : StateFX
{
	public BuildingState() : base() { }
}
