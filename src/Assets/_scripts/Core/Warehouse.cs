/*
 * Holds per-resource storage capacities and a protection percentage, each filled from the named
 * sheet entry in its attribute.
 */
using UnityEngine;

public class Warehouse : MonoBehaviourExt, ISheetLoadable
{
	[LoadFromSheet("StoreCarbon")]
	public int m_carbonCapacity;

	[LoadFromSheet("StoreIridium")]
	public int m_iridiumCapacity;

	[LoadFromSheet("StoreUranium")]
	public int m_uraniumCapacity;

	[LoadFromSheet("StoreProtectPercent")]
	public float m_protectPercent;
}
