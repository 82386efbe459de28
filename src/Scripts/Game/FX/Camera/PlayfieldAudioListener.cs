/*
 * Keeps an audio listener placed relative to the playfield camera. Awake finds the camera
 * controller and the child transform to move, and Update moves that child every frame using the
 * camera's position, ground distance and field of view.
 */
using UnityEngine;

public class PlayfieldAudioListener : MonoBehaviour
{
	public	PlayfieldCameraController	playfieldCameraController;

	public		Transform	childAudioListener;

	public float	fovToDistanceMultiplier = 5.0f;
	public float	fovToDistanceOffset;

	//---------------------------------------------------------------------------------------------------------------------------
	private void	Awake()
	{
		// The controller is looked up in order from the singleton, then this object, then the
		// parent, and the first non-null result is used.
		playfieldCameraController = BasicSingleton<PlayfieldCameraController>.instance;
		if(playfieldCameraController == null)
		{
			playfieldCameraController = GetComponent<PlayfieldCameraController>();
		}
		if(playfieldCameraController == null && transform.parent != null)
		{
			playfieldCameraController = transform.parent.GetComponent<PlayfieldCameraController>();
		}

		if(childAudioListener == null && transform.childCount > 0)
		{
			childAudioListener = transform.GetChild(0);
		}
		if(transform.parent == null)
		{
			transform.rotation	= playfieldCameraController.transform.rotation;
			transform.position	= playfieldCameraController.transform.position;
		}
	}

	//---------------------------------------------------------------------------------------------------------------------------
	private void	Update()
	{
		playfieldCameraController = BasicSingleton<PlayfieldCameraController>.instance;
		childAudioListener.transform.position	= playfieldCameraController.transform.position;
		// This moves the child along its own forward axis, so the offset follows the child's
		// rotation.
		childAudioListener.transform.Translate(new Vector3(0.0f, 0.0f, playfieldCameraController.m_distanceFromGround), Space.Self);
		// Raises the child in world space; for example, an FOV of 60 with multiplier 5 and offset
		// 0 lifts it 300 units.
		childAudioListener.transform.Translate(new Vector3(0.0f, playfieldCameraController.m_curFOV * fovToDistanceMultiplier +  fovToDistanceOffset, 0.0f),Space.World);
	}
}
