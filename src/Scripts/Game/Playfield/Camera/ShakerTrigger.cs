using System;
using UnityEngine;

// Put on a unit, building or weapon: shakes the playfield camera when the object's controller enters the named state.
public class ShakerTrigger : MonoBehaviour
{
	public string m_stateName;
	public Shaker.PresetType m_preset = Shaker.PresetType.Explosion;

	// true when a trigger of the object shook the camera for this state
	public static bool shake(Transform target, Enum state)
	{
		bool shaken = false;
		foreach (ShakerTrigger trigger in target.GetComponentsInChildren<ShakerTrigger>())
		{
			PlayfieldCameraController cameraController = BasicSingleton<PlayfieldCameraController>.instance;
			if (trigger.m_stateName == state.ToString() && cameraController != null && cameraController.shaker != null)
			{
				cameraController.shaker.startShake(trigger.m_preset, false);
				shaken = true;
			}
		}
		return shaken;
	}
}
