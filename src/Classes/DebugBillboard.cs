/*
 * Turns the object to face the same way as the main camera every frame.
 */
using UnityEngine;

public class DebugBillboard : MonoBehaviour {

	void Start() {
		// Aligns the object once at start, so it is already facing correctly on its first frame.
		LateUpdate();
	}

	void LateUpdate() {
		if(!!Camera.main)
			transform.LookAt(transform.position + Camera.main.transform.rotation * Vector3.forward, Camera.main.transform.rotation * Vector3.up);
	}

}
