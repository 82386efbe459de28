/*
 * Flies a single collected-resource object from a source object to a HUD resource display, or back
 * the other way when flyDown is set. create stores both ends, randomises spin and tilt, finds the
 * target's Animator, then resets and optionally starts the flight. While running, Update places
 * the object on a smoothstepped point between the two ends for the current phase. It calls
 * finished once phase reaches 1, which flashes the target and destroys the object. Every frame,
 * independent of the flight, setZoomLevel rescales an optional transform from the playfield
 * camera's field of view.
 */
using UnityEngine;
using System;

public class CollectResource : MonoBehaviour {

    [Tooltip("Animation starts from this position")]
    public GameObject source;
    [Tooltip("Animation ends at this position")]
    public GameObject targetResourceDisplay;

	Vector3 sourcePosition;
	Vector3 targetPosition;

	[Tooltip("Animation is active")]
	public bool running = false;

	[Range(0, 5)]
	[Tooltip("Animation length in seconds")]
    public float duration = 1;

    /// <summary>
    /// Read by setPosition and Update but never changed in this class, so the flight only moves if
    /// something else writes it; at 1 or above Update ends the flight.
    /// </summary>
    [Range(0, 1)]
    [Tooltip("Animation track position")]
    public float phase;
    
    [Range(0, 10)]
    [Tooltip("Number of smoothstep calculations applied to the phase. Creates exponential acceleration feel.")]
    public int m_smoothStepCount;

	/// <summary>
	/// When true the object travels from the target display towards the source, and the target
	/// flashes at the start instead of at the end.
	/// </summary>
	bool flyDown = false;
	Animator targetAnimator;

	/// <summary>
	/// Animator parameter hash shared by all collectors; it stays -1 until
	/// CollectResourceSpawner.Start fills it, and create passes it to SetFloat.
	/// </summary>
	public static int rotationSpeedId = -1;

	[Range(0.001f, 10f)]
	public float m_minRotationSpeedMultiplier = 0.75f;
	[Range(0.001f, 10f)]
	public float m_maxRotationSpeedMultiplier = 1.5f;

	public Vector3 m_minPathRandomRotation = new Vector3(-10f, 0f, -10f);
	public Vector3 m_maxPathRandomRotation = new Vector3(10f, 0f, 10f);

	public bool debugLooping = false;

	public bool m_fromScreenSpace = false;

	[Header("Camera distance")]
	public Transform m_camDistanceTransformTarget;
	public bool m_camDistanceCopyFromPopup = false;
	public float m_camDistanceToZoomMultiplier;
	public float m_camDistanceToZoomOffset = 1f;
	

	void Start() {
		setPosition();
	}

	void Update() {
        
        // Zoom scaling runs every frame, even while paused or before create has been called.
        setZoomLevel();

		if (!running) return;

		// A missing source or target makes the object destroy itself instead of staying at a stale
		// position.
		if (!setPosition()) {
            Debug.LogErrorFormat("CollectResource.setPosition() on {0} failed, destroying.", name);
            Destroy(gameObject);
			return;
		}
        
		// Checked after positioning, so the last frame is drawn at the end point before finished
		// runs.
		if (phase >= 1f) {
			finished();
			return;
		}
	}

	bool setPosition() {

        if (source == null || targetResourceDisplay == null) {
            Debug.LogError("source is " + (source == null ? "null" : source.ToString()));
            Debug.LogError("targetResourceDisplay is " + (targetResourceDisplay == null ? "null" : targetResourceDisplay.ToString()));
            return false;
        }

        float phaseCalculated = phase;
        for (int i = 0; i < m_smoothStepCount; i++)
        {
            // Each pass keeps 0 and 1 fixed and slows the start, for example 0.5 gives
            // SmoothStep(0, 2, 0.25) = 2 × 0.15625 = 0.3125, while 1 stays 1.
            phaseCalculated = Mathf.SmoothStep(0, 2, Mathf.Clamp01(phaseCalculated)/2);
        }
        
        Vector3 o = Vector3.zero;
        // Screen-space sources are used as they are; world sources are first projected through the
        // playfield camera, then lerped towards the target display's position.
        if (m_fromScreenSpace) {
            o = source.transform.position;
        } else {
			o = BasicSingleton<PlayfieldCameraController>.instance.m_camera.WorldToScreenPoint(source.transform.position);
        }

        if (flyDown)
        {
            transform.position = Vector3.Lerp(targetResourceDisplay.transform.position, o, phaseCalculated);
        }
        else
        {
            transform.position = Vector3.Lerp(o, targetResourceDisplay.transform.position, phaseCalculated);
        }

		transform.localScale = Vector3.one;

		return true;
	}

	/// <summary>
	/// Returns false without changing any fields when either end is missing; otherwise the object
	/// is set up and, with autoStart, already running.
	/// </summary>
	public bool create(GameObject source, GameObject targetResourceDisplay, bool autoStart = true, bool flyDown = false) {

		if (source == null || targetResourceDisplay == null) {
			Debug.LogErrorFormat("CollectResource {2} wants to spawn resource, but source is {0}, target resource is {1}", source, targetResourceDisplay, name);
			return false;
		}

		this.source = source;
		this.targetResourceDisplay = targetResourceDisplay;

		this.flyDown = flyDown;

		Animator anim = GetComponent<Animator>();

		// Each collector gets a random spin speed and tilt within the configured ranges, so
		// collectors spawned together do not look identical.
		if (!!anim) {
			anim.SetFloat(CollectResource.rotationSpeedId, UnityEngine.Random.Range(m_minRotationSpeedMultiplier, m_maxRotationSpeedMultiplier));
			transform.localEulerAngles = new Vector3(UnityEngine.Random.Range(m_minPathRandomRotation.x, m_maxPathRandomRotation.x),
													UnityEngine.Random.Range(m_minPathRandomRotation.y, m_maxPathRandomRotation.y),
													UnityEngine.Random.Range(m_minPathRandomRotation.z, m_maxPathRandomRotation.z));
		}

		// Looked up in the children first, then the parents; it may stay null, and run and
		// finished then skip the flash.
		targetAnimator = targetResourceDisplay.GetComponentInChildren<Animator>();
		if (targetAnimator == null) {
			targetAnimator = targetResourceDisplay.GetComponentInParent<Animator>();
		}

		// Clears running and places the object at the point for its current phase before any
		// flight starts.
		reset();

		if (autoStart) {
			run();
		}
		
		// Takes the zoom settings from the source's Killable popup controller when there is one;
		// otherwise the inspector values stay.
		if (m_camDistanceCopyFromPopup) {
			Killable k = source.GetComponent<Killable>();
			PopupController pc = !!k ? k.m_popupController : null;
			if (!!pc) {
				setCameraDistances(pc.m_camDistanceToZoomMultiplier, pc.m_camDistanceToZoomOffset);
			}
		}
		
		return true;
	}

	public void reset() {
		running = false;
		setPosition();
	}

	public void run() {
		running = true;
		// The start flash fires only for downward flights at phase zero; upward flights flash the
		// target in finished.
		if (phase == 0f && flyDown && targetAnimator != null) {
			targetAnimator.SetTrigger("Flash");
		}
	}

	public void pause() {
		running = false;
	}

	public void finished() {
		// In looping mode the object restarts instead of being destroyed; phase itself is not
		// reset here.
		if (debugLooping) {
			reset();
			run();
			return;
		}
		
		pause();
		if(!flyDown && targetAnimator != null)
			targetAnimator.SetTrigger("Flash");

		Destroy(gameObject);
	}

	public void setCameraDistances(float camDistanceToZoomMultiplier, float camDistanceToZoomOffset) {
		m_camDistanceToZoomMultiplier = camDistanceToZoomMultiplier;
		m_camDistanceToZoomOffset = camDistanceToZoomOffset;
	}

	/// <summary>
	/// Maps the current FOV into 0..1 between min and max, then applies the multiplier and offset,
	/// for example FOV 45 between 30 and 60 gives 0.5, and with multiplier 2 and offset 1 the
	/// result is 2.
	/// </summary>
	void setZoomLevel() {
		if (m_camDistanceTransformTarget == null) return;
		float normalizedZoomLevel = Mathf.InverseLerp(
			BasicSingleton<PlayfieldCameraController>.instance.m_minFOV, 
			BasicSingleton<PlayfieldCameraController>.instance.m_maxFOV, 
			BasicSingleton<PlayfieldCameraController>.instance.m_curFOV);
		float newZoomLevel = normalizedZoomLevel * m_camDistanceToZoomMultiplier + m_camDistanceToZoomOffset;
		// Local scale is set to one first, so lossyScale holds only the parents' scale; dividing
		// by it makes the world scale come out at newZoomLevel, e.g. 2 / 4 = 0.5.
		m_camDistanceTransformTarget.localScale = Vector3.one;
		Vector3 lossyScale = m_camDistanceTransformTarget.lossyScale;
		Vector3 changedScale = m_camDistanceTransformTarget.localScale;
        // When the parents' x scale is zero, all three axes fall back to 1e-6 instead of dividing.
        changedScale.x = lossyScale.x == 0.0f ? 1e-6f : newZoomLevel / lossyScale.x;
        changedScale.y = lossyScale.x == 0.0f ? 1e-6f : newZoomLevel / lossyScale.y;
        changedScale.z = lossyScale.x == 0.0f ? 1e-6f : newZoomLevel / lossyScale.z;
		m_camDistanceTransformTarget.localScale = changedScale;

    }

}
