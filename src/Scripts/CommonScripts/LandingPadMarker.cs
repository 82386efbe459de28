/*
 * Registers a landing pad marker with the Playfield under a zero-based slot parsed from its object
 * name, and finds child unit markers by path.
 */
using UnityEngine;

//this component is attached to MobileBase landing pad markers;
public class LandingPadMarker : MonoBehaviour {

	[HideInInspector]
	public int m_index = -1;
	
	void Awake()
	{
		// Tries the last character, then the one before it, so "Pad3" and "Pad3a" both give slot
		// 2. Non-digits give -1 and are rejected, as is any digit outside 1 to 8.
		m_index = (int)char.GetNumericValue(name, name.Length-1);

		if (m_index > 8 || m_index < 1)
		{
			m_index = (int)char.GetNumericValue(name, name.Length-2);
		}
		
		if (m_index > 8 || m_index < 1)
		{
			Debug.LogWarning("LandingPadMarker: Invalid index in name!!!");
			return;
		}

		m_index -= 1;

		BasicSingleton<Playfield>.instance.SetLandingPadMarker(m_index, this);
	}

	void OnDrawGizmos()
	{
		Gizmos.color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
		Gizmos.DrawWireCube(transform.position, new Vector3(4.0f, 4.0f, 4.0f));
	}

	//for internal use
	public Transform getUnitMarkerTransform(string typeName, int idx)
	{
		// The path is typeName/typeName_idx.
		return transform.Find(typeName + "/" + typeName + "_" + idx);
	}
}
