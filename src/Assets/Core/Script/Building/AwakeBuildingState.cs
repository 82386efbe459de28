/*
 * An empty BuildingState subclass, added to objects through the component menu.
 */
using System;
using UnityEngine;

[Serializable]
[AddComponentMenu("BELROREN/States/Building/AwakeBuildingState")]
public class AwakeBuildingState : BuildingState
{
}
