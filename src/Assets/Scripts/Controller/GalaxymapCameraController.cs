/*
 * Drives a touch camera over a flat map in the z = 0 plane. NewUpdate turns a one-finger drag into
 * a pan and a two-finger pinch into a field-of-view zoom that also pans by the midpoint, and
 * leaves the camera coasting after release. Update then clamps the view inside bounds taken from a
 * root BoxCollider2D, adds a gyro tilt and rescales overlays by zoom. playTransition runs a
 * scripted move and zoom that blocks input until it ends. m_curpos holds the untilted position
 * between frames, so code that moves the camera outside Update must set it, as setPos does.
 */
using System;
using UnityEngine;

public class GalaxymapCameraController : BasicSingleton<GalaxymapCameraController>
{
	const float minfovmultiplier = 1.1f;

	public float m_groundPlaneZ = 0;
	
	public bool m_disabled = true;
	public float m_tapTreshold = 0.1f;
	public float m_pitchAngle = 45;
	public float m_distanceFromGround = 100;
	public float m_minFOV = 3;
	public float m_maxFOV = 24;
	public float FOV_DumpingSpeed = 3;
	public Vector2 m_moveLimit = new Vector2(100, 100);
	public float m_wheelSpeed = 2;
	public float m_speedMultiplier = 20;
	public float m_maxAcceleration = 10;
	public float m_accelerationDamping = 6;
	float m_startFOV;
	
	readonly float kMinPossibleSmooth = 99;

	// reference to the camera
	private UnityEngine.Camera m_camera;
	
	private float m_curSmooth;
	float m_maxAcc;
	float m_tapTimer = 0;
	Plane m_groundPlane;
	
	[HideInInspector]
	bool m_userControlEnabled = true;

	public UnityEngine.Camera camera { get { return m_camera; } }
	public bool userControlEnabled { get { return m_userControlEnabled; } set { m_userControlEnabled = value; } }

	//tilt
	private float HorizontalTilt = 0;
	private float VerticalTilt = 0;
	public float MaxTiltAgle = 4;
	public float CamPosTiltFactor = 100;
	public float StartOrientationX = 0;
	public float StartOrientationY = 0;
	public float StartOrientationZ = 0;
	//

	//smooting
	public float Smooth = 2.0f;
	//


	bool m_planetOverlayVisible = false;
	[Header("Camera distance - Area overlay")]
	public Vector3 m_areaScale = Vector3.one;
	[Range(0.00001f, 20f)]
	public float m_areaMinScale = 1f;
	[Range(0.00001f, 20f)]
	public float m_areaMaxScale = 1f;
	
	[Header("Camera distance - Planet overlay")]
	public float m_planetOverlayScale = 1f;
	[Range(0.00001f, 20f)]
	public float m_planetOverlayMinScale = 1f;
	[Range(0.00001f, 20f)]
	public float m_planetOverlayMaxScale = 1f;
	[Range(0f, 2f)]
	public float m_planetOverlayFadeOutTime = 0.2f;
	[Range(0f, 120f)]
	public float m_planetOverlayFovTreshold = 20;

	public delegate void m_planetOverlayTresholdExceedDelegate(bool above);
	public m_planetOverlayTresholdExceedDelegate m_planetOverlayTresholdExceedDelegates;

	void Awake()
	{ 
		Input.gyro.enabled = true;

		StartOrientationX = Input.gyro.gravity.x;
		StartOrientationY = Input.gyro.gravity.y;
		StartOrientationZ = Input.gyro.gravity.z;

		// Bounds are the collider offset plus or minus half its size. For example, offset (0,0)
		// and size (200,100) give min (-100,-50) and max (100,50). With no root node, both stay at
		// zero.
		if (CWScene<GalaxyMapRoot>.instance.rootNode != null)
		{
			BoxCollider2D c = CWScene<GalaxyMapRoot>.instance.rootNode.GetComponent<BoxCollider2D>();
			if (c != null)
			{
				Vector2 cCenter = c.offset;
				Vector2 cSize = c.size * 0.5f;
					
				m_collisionMin = cCenter - cSize;
				m_collisionMax = cCenter + cSize;
			}
			else
			{
				m_collisionMin.Set(-9000,-9000);
				m_collisionMax.Set(9000,9000);
			}
		}

		m_camera = GetComponent<UnityEngine.Camera>();
		// All three points have z = 0, so every screen-to-ground raycast hits the z = 0 plane.
		m_groundPlane = new Plane( new Vector3(0,1,0), new Vector3(1,1,0), new Vector3(1,0,0) );
		reset();
		
	} 
	int m_ltc;
	Vector2[] m_lastscreenposition = new Vector2[2];
	Vector2[] m_actscreenposition = new Vector2[2];
	Vector3[] m_lastworldposition = new Vector3[2];
	Vector3[] m_actworldposition = new Vector3[2];
	
	private int ft = 0;//frame tick
	private Vector3 velocity = new Vector3(0,0,0);
	
	
	public float zoomrate = 1f*0.015f;
	public float zoombackrate = 1f*0.1f;
	public float velocitydamp = 1f*0.93f;
	
	private int tc = 0;//touch count
	private bool moving = false;
	
	/// <summary>
	/// Moves the camera opposite to the grabbed ground point's shift, so the point stays under the
	/// finger, and blends that step 50/50 into velocity for inertia. For example, a point going
	/// from x=10 to x=12 moves the camera by -2, and a zero velocity becomes (-1,0,0).
	/// </summary>
	void translate(Vector3 act, Vector3 last) {
		float velocityBlend = 0.5f;
		velocity = velocityBlend*(last-act)+(1.0f-velocityBlend)*velocity;
		transform.position -= (act - last);
	}
	
	/// <summary>
	/// The FOV changes by how much the finger gap grew along its previous direction. At 100 px
	/// growing to 120 px on the same line, the dot is 20 and df = -20 × 0.015 = -0.3, so spreading
	/// the fingers zooms in.
	/// </summary>
	void zoom() {
		if (tc<2) {
			return;
		}
		Vector2 vlast = m_lastscreenposition[1]-m_lastscreenposition[0]; 
		Vector2 vact = m_actscreenposition[1]-m_actscreenposition[0];
		vact-=vlast;
		float df = -Vector3.Dot(vlast.normalized, vact);
		df *=zoomrate;
		float tmp = m_camera.fieldOfView;
		tmp+=df;
		
		m_camera.fieldOfView = Mathf.Clamp(tmp, m_minFOV, m_maxFOV);
		
		Vector3 cpos = (m_actworldposition[0]+m_actworldposition[1])/2;
		Vector3 lpos = (m_lastworldposition[0]+m_lastworldposition[1])/2;
		translate(cpos, lpos);
	}	
	
	
	
	void Start()
	{
		m_curSmooth = m_accelerationDamping;
		// -1 makes the first NewUpdate see a changed finger count, so it stores the start
		// positions before any pan.
		m_ltc = -1;
		moving = false;
		m_curpos = transform.position;
	}
	
	/// <summary>
	/// Samples the ground point under screen corner (0,0) at both FOV limits, which Update
	/// interpolates to know how far the view reaches. The FOV ends at 0.8 × m_minFOV, below the
	/// user range, and the idle zoom-back in NewUpdate then raises it.
	/// </summary>
	public void reset()
	{
		transform.eulerAngles = new Vector3(m_pitchAngle, 0, 0);
	    Vector3 pos = Quaternion.AngleAxis(m_pitchAngle, Vector3.up) * Vector3.forward * m_distanceFromGround;
		m_curpos = pos;
		transform.position = pos;
		m_camera = GetComponent<UnityEngine.Camera>();

		m_camera.fieldOfView = m_minFOV;
		m_frustumVecMin = getWorldPoint(new Vector2(0, 0));
		
		m_camera.fieldOfView = m_maxFOV;
		m_frustumVecMax = getWorldPoint(new Vector2(0, 0));
		
		m_camera.fieldOfView = m_minFOV*0.8f;
	}
	
	void NewUpdate() {		
		tc = 0;
		// At most two touches are taken, and only finger ids 0 and 1, so tc ends as 0, 1 or 2.
		for (int i = 0; i < Input.touchCount && tc<2; i++) {
			if (Input.GetTouch(i).fingerId<2 && Input.GetTouch(i).phase != TouchPhase.Canceled && Input.GetTouch(i).phase != TouchPhase.Ended) {
				m_actscreenposition[tc++] = Input.GetTouch(i).position;
			}
		}
		for (int i=0; i<tc; ++i) {
			Ray ray = m_camera.ScreenPointToRay(m_actscreenposition[i]);
			float dist;
			m_groundPlane.Raycast(ray, out dist);
			m_actworldposition[i] = ray.origin + (dist * ray.direction);
		}
		// Coasting: velocity shrinks by 0.93 each frame, to about half after 10 frames. An FOV
		// below 1.1 × m_minFOV closes 10% of that gap each frame.
		if (tc == 0) {
			velocity *= velocitydamp;
			m_camera.transform.position += velocity;
			float minimalPossibleFov = m_minFOV * minfovmultiplier;
			if (m_camera.fieldOfView < minimalPossibleFov)
				m_camera.fieldOfView += (minimalPossibleFov-m_camera.fieldOfView)*zoombackrate;
			moving = false;
		}
		// Moving starts only once a finger drifts past 10 × scalingFactor pixels. Last positions
		// aren't refreshed before then, so slow drift from the touch-down point still adds up to
		// the threshold.
		if (tc == m_ltc) {
			if (!moving) {
				float thr = 10 * InputManager.scalingFactor;
				for (int i=0; i<tc; ++i) {
					if (Mathf.Abs(m_actscreenposition[i].x - m_lastscreenposition[i].x) > thr ||
					       Mathf.Abs(m_actscreenposition[i].y - m_lastscreenposition[i].y) > thr) {
						moving = true;
						break;
					}
				}
			}
			if (moving) {
				switch (tc) {
				case 1:
					translate (m_actworldposition[0], m_lastworldposition[0]);
					break;
				case 2:
					zoom();
					break;
				}
			}
		}
		// Refreshing when the count changes keeps an added or lifted finger from counting as
		// movement. Refreshing while moving makes each pan use only the last frame's delta.
		if (m_ltc != tc || moving) {
			for (int i=0; i<tc; ++i) {
				m_lastscreenposition[i] = m_actscreenposition[i];
				Ray ray = m_camera.ScreenPointToRay(m_actscreenposition[i]);
				float dist;
				m_groundPlane.Raycast(ray, out dist);
				m_lastworldposition[i] = ray.origin + (dist * ray.direction);
			}
		}
		m_ltc = tc;
	}
	
	private bool m_isAnimPLaying = false;
	private Vector3 m_transPosFrom = new Vector3();
	private Vector3 m_transPosTo = new Vector3();
	private float m_transZoomFrom;
	private float m_transZoomTo;
	private float m_transTime;
	private float m_transDelta;
	private bool m_useFade;
	/// <summary>
	/// Snapshots the current position and FOV as the start, and the target keeps the current z.
	/// Velocity is cleared so inertia doesn't resume afterwards.
	/// </summary>
	public void playTransition(Vector3 targetPos, float targetZoom,float time, bool useFade = false, bool clamping = false, System.Action onFinished = null)
	{
		m_onTransFinishedCallBack = onFinished;
		m_useFade = useFade;
		m_transPosFrom = transform.position;
		m_transPosTo = targetPos;
		m_transPosTo.z = transform.position.z;
		m_transZoomFrom = m_camera.fieldOfView;
		if (clamping)
		{
			m_transZoomTo = Mathf.Clamp(targetZoom, m_minFOV * minfovmultiplier, m_maxFOV);
		}
		else
		{
			m_transZoomTo = targetZoom;
		}
		m_transTime = time;
		m_isAnimPLaying = true;
		m_transDelta = 0;
		velocity = Vector3.zero;
	}
	
	private System.Action m_onTransFinishedCallBack;
	
	/// <summary>
	/// Quarter-circle ease-out that maps 0 to 0 and 1 to 1; for example, 0.5 gives about 0.866.
	/// </summary>
	float circlerp(float x)
	{
		return Mathf.Pow(1 - Mathf.Pow(x -1, 2), 0.5f);
	}
	
	void updateTransition()
	{
		// Progress is taken before the timer advances, so the first frame uses p = 0. A time of
		// zero or less ends the transition on the first call, before the ratio is applied.
		float p = (m_transDelta/m_transTime);
		p =  circlerp(p);
		float zoom = Mathf.Lerp(m_transZoomFrom, m_transZoomTo, p);
		Vector3 pos = Vector3.Lerp(m_transPosFrom, m_transPosTo, p);

		m_transDelta += Time.deltaTime;
		if (m_transDelta >= m_transTime)
		{
			stopTransAnim();
			return;
		}

		m_camera.fieldOfView = zoom;
		setPos(pos);
		// When fading, the fade runs from 0 toward 1 while zooming in and from 1 toward 0 while
		// zooming out.
		if ((m_useFade) && (m_transZoomTo != m_transZoomFrom))
		{
			PrefabSingleton<ScreenFader>.instance.setFade(m_transZoomTo < m_transZoomFrom ? m_transDelta / m_transTime : 1.0f - m_transDelta / m_transTime);
		}
	}

	/// <summary>
	/// The playing flag is cleared before the callback runs, so the callback may start another
	/// transition.
	/// </summary>
	private void stopTransAnim()
	{
		m_camera.fieldOfView = m_transZoomTo;
		setPos(m_transPosTo);
		m_isAnimPLaying = false;
		if (m_useFade)
		{
			PrefabSingleton<ScreenFader>.instance.setFade(m_transZoomTo < m_transZoomFrom ? 1 : 0);
		}
		if (m_onTransFinishedCallBack != null) m_onTransFinishedCallBack();
	}

	Vector3 m_curpos;
	
	Vector2 m_collisionMin = new Vector2(); 
	Vector2 m_collisionMax = new Vector2(); 

	void Update()
	{
		if (m_isAnimPLaying)
		{
			updateTransition();
			return;
		}
		
		if (!m_userControlEnabled)
			return;
		
		if (InputManager.guiInUse) {
			return;
		}

		// Starts from the untilted position, which removes last frame's tilt offset.
		transform.position = m_curpos;

		NewUpdate();
		
		float actCamWidth = m_camera.fieldOfView;
		Vector2 campos = new Vector2(transform.position.x, transform.position.y);
		
		Vector2 clampedPos = campos;
		
		// Vector2.Lerp clamps this fraction, so an FOV below m_minFOV uses the minimum-FOV vector.
		float FOVLerpFactor = (m_camera.fieldOfView - m_minFOV) / (m_maxFOV - m_minFOV);
		Vector2 frustumVec = Vector2.Lerp(m_frustumVecMin, m_frustumVecMax, FOVLerpFactor);
		
		Vector2 frustumposa = clampedPos+frustumVec;
		Vector2 frustumposb = clampedPos-frustumVec;
		
		// Each view edge found past the bounds is pushed back onto them. The max checks run last,
		// so they win when the view is wider than the bounds.
		if (frustumposa.x < m_collisionMin.x) {
			clampedPos.x = m_collisionMin.x - frustumVec.x;
		}
		if (frustumposa.y < m_collisionMin.y) {
			clampedPos.y = m_collisionMin.y - frustumVec.y;
		}
		if (frustumposb.x > m_collisionMax.x) {
			clampedPos.x = m_collisionMax.x + frustumVec.x;
		}
		if (frustumposb.y > m_collisionMax.y) {
			clampedPos.y = m_collisionMax.y + frustumVec.y;
		}
		
		transform.position += new Vector3(clampedPos.x - campos.x, clampedPos.y - campos.y, 0);
		
		m_curpos = transform.position;
		
		#region ios
		
		m_tapTimer -= GameController.deltaTime;
		
		// Tilt scales with FOV / m_maxFOV, so at FOV 12 of 24 it has half strength. It replaces
		// the rotation, including the pitch set by reset, and then shifts the camera along its
		// local axes.
		if ((!Singleton<StoryController>.instance.isInTutorialMode()) && (actCamWidth >= m_minFOV))
		{
		HorizontalTilt = Input.gyro.gravity.x * MaxTiltAgle* (actCamWidth/m_maxFOV);
		VerticalTilt = - Input.gyro.gravity.z * MaxTiltAgle * (actCamWidth/m_maxFOV);
			
		transform.eulerAngles = new Vector3( VerticalTilt, HorizontalTilt, 0 );
		transform.Translate( new Vector3(-HorizontalTilt  * CamPosTiltFactor, VerticalTilt * CamPosTiltFactor,0));
		}
		#endregion ios




		#region scale factor
		
		float lerpVal = Mathf.InverseLerp(m_minFOV, m_maxFOV, m_camera.fieldOfView);
		float scale = Mathf.Lerp(m_areaMinScale, m_areaMaxScale, lerpVal);
		m_areaScale.Set(scale, scale, scale);
		
		scale = Mathf.Lerp(m_planetOverlayMinScale, m_planetOverlayMaxScale, lerpVal);
		m_planetOverlayScale = scale;
		// The flag flips on each crossing, so listeners get true once when the FOV rises above the
		// threshold and false once when it falls below. Because the flag starts false, the first
		// frame below the threshold reports false.
		if (m_planetOverlayVisible)
		{
			if (m_camera.fieldOfView > m_planetOverlayFovTreshold)
			{
				if (m_planetOverlayTresholdExceedDelegates != null) m_planetOverlayTresholdExceedDelegates(true);
				m_planetOverlayVisible = !m_planetOverlayVisible;
			}
		}
		else
		{
			if (m_camera.fieldOfView < m_planetOverlayFovTreshold)
			{
				if (m_planetOverlayTresholdExceedDelegates != null) m_planetOverlayTresholdExceedDelegates(false);
				m_planetOverlayVisible = !m_planetOverlayVisible;
			}
		}
		
		#endregion
	}
	
	
/////////////

	Vector2 m_frustumVecMin = Vector2.zero;
	Vector2 m_frustumVecMax = Vector2.zero;
	
	public Vector2 getWorldPoint(Vector2 screenPoint)
	{
		return getWorldPoint(screenPoint,m_camera.fieldOfView);
	}

	public Vector2 getWorldPoint(Vector2 screenPoint, float targetFov)
	{
		Vector3 result = getWorldPoint3(screenPoint, targetFov);
		return new Vector2(result.x, result.y);
	}

	public Vector3 getWorldPoint3(Vector2 screenPoint)
	{
		return getWorldPoint3(screenPoint,m_camera.fieldOfView);
	}

		/// <summary>
		/// The target FOV is set only while the ray is built, so callers can ask about another zoom
		/// without changing the view. A ray that misses the plane gives the origin.
		/// </summary>
		public Vector3 getWorldPoint3(Vector2 screenPoint, float targetFov)
	{
		float oldFOV = m_camera.fieldOfView;
		m_camera.fieldOfView = targetFov;
		Ray ray = m_camera.ScreenPointToRay(screenPoint);
		m_camera.fieldOfView = oldFOV;
		
		float dist;
		if (m_groundPlane.Raycast(ray, out dist))
		{
			return ray.GetPoint(dist);
		}
		
		return new Vector3(0,0,0);
	}
	
	/// <summary>
	/// Writes m_curpos, so the next Update starts here instead of restoring the old spot.
	/// </summary>
	public void setPos(Vector2 pos)
	{
		m_lastscreenposition[0] =  m_lastscreenposition[1] = pos;
		m_lastscreenposition[1] = pos;
		transform.position = new Vector3(pos.x, pos.y, transform.position.z);
		m_curpos = m_lastworldposition[0] =  m_lastworldposition[1] = transform.position;
	}
	
	
////////////////////
	
	void OnDrawGizmos()
	{
		if (m_camera == null) return;
		
		// Lines run to the ground under each screen corner, plus a red line to the interpolated
		// frustum vector used by Update's clamping.
		Vector3 upLeft = getWorldPoint3(new Vector2(0, 0));
		Vector3 upRight = getWorldPoint3(new Vector2(Screen.width, 0));
		Vector3 downRight = getWorldPoint3(new Vector2(Screen.width, Screen.height));
		Vector3 downLeft = getWorldPoint3(new Vector2(0, Screen.height));

		Vector3 cameraPos = camera.transform.position;

		
		Gizmos.color = Color.white;
		Gizmos.DrawLine(cameraPos, upLeft);
		
		Gizmos.color = Color.yellow; 
		Gizmos.DrawLine(cameraPos, upRight);
		Gizmos.DrawLine(cameraPos, downRight);
		Gizmos.DrawLine(cameraPos, downLeft);


		float FOVLerpFactor2 = (m_camera.fieldOfView - m_minFOV) / (m_maxFOV - m_minFOV);
		Vector2 frustumVec2 = Vector2.Lerp(m_frustumVecMin, m_frustumVecMax, FOVLerpFactor2);

		Vector3 red = new Vector3(frustumVec2.x, frustumVec2.y, upLeft.z) + new Vector3(camera.transform.position.x, camera.transform.position.y, upLeft.z);
		Gizmos.color = Color.red;
		Gizmos.DrawLine(red, cameraPos);

	}
}
