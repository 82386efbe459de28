/*
 * Drives a pitched, yawed perspective camera over a ground plane from touch input. Each frame
 * one-finger drags pan a 2D ground position, two-finger pinches change the field of view, and
 * scripted transitions do both at once. reset() chooses the attack or scan pan limits, builds the
 * boundary quads and caches components. Update() restores the unshaken pose, turns touches into a
 * ground-space delta and clamps it against a quad blended by zoom. It then rebuilds the transform
 * and applies shake last. playTransition() arms a timed pan and zoom that Update() advances
 * through updateTransition(), setPos() and setFov(), ending in stopTransAnim() and an optional
 * callback.
 */
using UnityEngine;


public class PlayfieldCameraController : BasicSingleton<PlayfieldCameraController>
{
	/// <summary>
	/// Remembers which gesture ran last frame, so Update can tell when a gesture starts and must
	/// re-anchor its start point.
	/// </summary>
	enum CamCtrlState
	{
		None,
		SingleTouched,
		DoubleTouched,
		MouseWheeling,
		MousePressing,
	}
	
	private bool			m_userControlEnabled	= true;
	
	[Header("Attack state props")]
	public Vector2			m_moveLimitMin			= new Vector2(-100, -100);
	public Vector2			m_moveLimitMax			= new Vector2(100, 100);
	public Vector2			m_moveLimitMinZoom		= new Vector2(-200, -200);
	public Vector2			m_moveLimitMaxZoom		= new Vector2(200, 200);
	public Vector2			m_startPosition			= new Vector2(0, 0);
	
	[Header("Scan state props")]
	public Vector2			m_moveLimitMinScan		= new Vector2(0, 0);
	public Vector2			m_moveLimitMaxScan		= new Vector2(0, 0);
	public Vector2			m_moveLimitMinZoomScan	= new Vector2(0, 0);
	public Vector2			m_moveLimitMaxZoomScan	= new Vector2(0, 0);
	public Vector2			m_startPositionScan		= new Vector2(0, 0);
	
	[Header("Common props")]
	public float			m_pitchAngle			= 45;
	public float			m_distanceFromGround	= 100;
	public float			m_groundPlaneY			= 0;
	public float			m_minFOV				= 3;
	public float			m_maxFOV				= 24;
	
	/// <summary>
	/// FOV units per second that an FOV pushed below m_minFOV creeps back up once no finger is
	/// down.
	/// </summary>
	public float			FOV_DumpingSpeed		= 3;
	
	public float			m_wheelSpeed			= 2;
	
	/// <summary>
	/// Scales the averaged drag delta into the fling distance added on release.
	/// </summary>
	public float			m_speedMultiplier		= 20;
	public float			m_accelerationDamping	= 6;
	/// <summary>
	/// The largest smoothing rate: 99 * 0.016 = 1.584, which Vector2.Lerp clamps to 1, so the
	/// smoothed touch snaps to its target in one frame.
	/// </summary>
	private readonly float	kMinPossibleSmooth		= 99;
	
	public bool userControlEnabled	{
		get { return m_userControlEnabled; }
		set { m_userControlEnabled = value; }
	}
	
	CamCtrlState									m_ctrlState				= CamCtrlState.None;
	/// <summary>
	/// Active limits copied from the attack or scan set by reset().
	/// </summary>
	private Vector2									m_moveLimitMinU;
	private Vector2									m_moveLimitMaxU;
	private Vector2									m_moveLimitMinZoomU;
	private Vector2									m_moveLimitMaxZoomU;
	/// <summary>
	/// Ground point under the finger when the gesture began; m_worldDelta is the current ground
	/// point under the smoothed touch minus this.
	/// </summary>
	Vector2											m_worldStartPoint		= new Vector2(0, 0);
	Vector2											m_worldDelta			= new Vector2(0, 0);
	/// <summary>
	/// Offset taken at pinch start so the FOV does not jump on the first pinch frame.
	/// </summary>
	float											m_startFOV;
	/// <summary>
	/// Index of the touch treated as the first finger during a pinch.
	/// </summary>
	int												m_primaryTouch;
	float											m_aspectRatio;
	/// <summary>
	/// Smoothed screen positions that glide toward m_touchTargetPos at a rate set by m_curSmooth.
	/// </summary>
	Vector2[]										m_touchPos				= new Vector2[2];
	Vector2[]										m_touchTargetPos		= new Vector2[2];
	/// <summary>
	/// Running average of per-frame drag deltas, used to fling on release.
	/// </summary>
	Vector2											m_touchAcc				= new Vector2(0, 0);
	public	Camera																						m_camera;		
	private	Shaker																						m_shaker;
	private	ScoutPostFX																					m_scoutFX;
	private	Animator																					m_animator;
	
	/// <summary>
	/// Smoothing rate; Update multiplies it by 0.016 to get the per-frame Lerp factor.
	/// </summary>
	float											m_curSmooth;
	public float									m_curFOV;
	Plane											m_groundPlane;
	
	/// <summary>
	/// Corner quads built from the unzoomed and zoomed limits; the Final quad is their per-frame
	/// blend by zoom.
	/// </summary>
	private	Vector2[]		m_polyCollider				= new Vector2[4];
	private	Vector2[]		m_polyColliderZoom			= new Vector2[4];
	private	Vector2[]		m_polyColliderFinal			= new Vector2[4];
	/// <summary>
	/// Unshaken pose, restored at the start of each Update so shake offsets never accumulate.
	/// </summary>
	Quaternion				m_camRot;
	Vector3					m_camPos;
	
	/// <summary>
	/// Camera ground position in the frame before the -45 degree yaw is applied.
	/// </summary>
	public	Vector2			m_position					= new Vector2(0, 0);
	public	float			m_targetZoom				= 10;
	/// <summary>
	/// When true, reset() keeps the current m_curFOV instead of recomputing it; reset() clears it
	/// afterwards.
	/// </summary>
	public	static	bool	m_doReloadHomeBasePosition;

	//---------------------------------------------------------------
	//							play transition zoom position shift
	//---------------------------------------------------------------
	private		bool	m_zoomAnimPlayed	=	false;
	private		float	m_transZoomFrom		=	0.0f;
	private		float	m_transZoomTo		=	0.0f;
	private		float	m_transTime			=	0.0f;
	private		float	m_transDelta		=	0.0f;

	Vector2			m_transPosFrom				= (Vector2)Vector3.zero;
	Vector2			m_transPosTo				= (Vector2)Vector3.zero;
	
	private		bool		m_useFade					= false;
	
	private		System.Action	m_onTransFinishedCallBack;
	private		bool			m_isTransitionPlaying;
	
	public		static		bool		firstUse			= true;
	
	public	Shaker	shaker
	{
		get
		{
			if(m_shaker == null)
			{
				m_shaker = GetComponent<Shaker>();
			}
			
			return m_shaker;
		}
	}
	
	//-------------------------------------------------------------------------------
	//
	//-------------------------------------------------------------------------------
	void Awake()
	{
		// Only the first instance in tutorial mode does this, since playFirstFade clears the
		// static firstUse. Invoke finds the method by its name string, so renaming playFirstFade
		// stops the fade.
		if(Singleton<StoryController>.instance.isInTutorialMode() && firstUse)
		{
			PrefabSingleton<ScreenFader>.instance.setFade(1.0f);
			Invoke("playFirstFade", 1.0f);
		}
	}
	
	//---------------------------------------------------------------------------------------------------------------------------
	//---------------------------------------------------------------------------------------------------------------------------
	void playFirstFade()
	{
		PrefabSingleton<ScreenFader>.instance.playFade(true, 2.0f, null);
		firstUse	= false;
	}

	//-------------------------------------------------------------------------------
	//
	//-------------------------------------------------------------------------------
	void Start()
	{
		reset();
	}
	
	private void	OnEnable()
	{
		// Keeps the scout post effect in step with the player mode whenever the camera is enabled.
		setScoutFXActive(BasicSingleton<PlayfieldPlayerController>.instance.mode == PlayfieldPlayerController.Mode.Scout);
	}
	
	//-------------------------------------------------------------------------------
	//
	//-------------------------------------------------------------------------------
	public void reset()
	{
		// A scan set left at both zeros counts as unset and falls back to the attack limits.
		if(BasicSingleton<PlayfieldPlayerController>.instance.isPeeking() == false || (m_moveLimitMinScan == Vector2.zero && m_moveLimitMaxScan == Vector2.zero))
		{
			m_moveLimitMinU				= m_moveLimitMin;
			m_moveLimitMaxU				= m_moveLimitMax;
			m_moveLimitMinZoomU			= m_moveLimitMinZoom;
			m_moveLimitMaxZoomU			= m_moveLimitMaxZoom;
			m_position						= m_startPosition;
		}
		else
		{
			m_moveLimitMinU				= m_moveLimitMinScan;
			m_moveLimitMaxU				= m_moveLimitMaxScan;
			m_moveLimitMinZoomU			= m_moveLimitMinZoomScan;
			m_moveLimitMaxZoomU			= m_moveLimitMaxZoomScan;
			m_position						= m_startPositionScan;
		}

		
		// Corners go (minX,minY), (maxX,minY), (maxX,maxY), (minX,maxY); with the default limits
		// of -100 and 100 that gives (-100,-100), (100,-100), (100,100), (-100,100).
		m_polyCollider[0]				= m_moveLimitMinU;
		m_polyCollider[1].x				= m_moveLimitMaxU.x;
		m_polyCollider[1].y				= m_moveLimitMinU.y;
		m_polyCollider[2]				= m_moveLimitMaxU;
		m_polyCollider[3].x				= m_moveLimitMinU.x;
		m_polyCollider[3].y				= m_moveLimitMaxU.y;
		
		m_polyColliderZoom[0]			= m_moveLimitMinZoomU;
		m_polyColliderZoom[1].x			= m_moveLimitMaxZoomU.x;
		m_polyColliderZoom[1].y			= m_moveLimitMinZoomU.y;
		m_polyColliderZoom[2]			= m_moveLimitMaxZoomU;
		m_polyColliderZoom[3].x			= m_moveLimitMinZoomU.x;
		m_polyColliderZoom[3].y			= m_moveLimitMaxZoomU.y;
		
		m_camera						= GetComponent<Camera>();
		m_shaker						= GetComponent<Shaker>();
		m_scoutFX						= GetComponent<ScoutPostFX>();
		m_animator						= GetComponent<Animator>();
		// The cast is needed, or integer division would give, for example, 1 instead of 1.777 for
		// 1920x1080.
		m_aspectRatio					= (float)Screen.width/Screen.height;
		m_groundPlane					= new Plane(new Vector3(0, 1, 0), m_groundPlaneY);
		
		m_touchTargetPos[0]				= m_touchPos[0];
		m_touchTargetPos[1]				= m_touchPos[1];
		m_curSmooth						= m_accelerationDamping;
		
		transform.eulerAngles			= new Vector3(m_pitchAngle, 0, 0);
		Vector3	zPos					= Quaternion.AngleAxis(m_pitchAngle, Vector3.up) * Vector3.forward * m_distanceFromGround;
		zPos.x							+= m_position.x;
		zPos.z							+= m_position.y;
		transform.position				= new Vector3(0, zPos.x, -zPos.z);
		if(m_doReloadHomeBasePosition == false)
		{
			// With the defaults (24 - 3) / 2 gives 10.5, half the FOV range rather than its
			// midpoint.
			m_curFOV					= (m_maxFOV - m_minFOV)/2;
		}
		m_camera.fieldOfView			= m_curFOV;
		// Swings the camera around the world origin so it looks diagonally; Update undoes this yaw
		// on pan deltas by rotating them 45 degrees.
		transform.RotateAround(Vector3.zero, Vector3.up, -45);
		// Needs m_curFOV already set, because getWorldPoint3 writes it into the camera before
		// casting.
		m_worldStartPoint				= getWorldPoint(new Vector2(0, 0));
		m_camRot						= transform.rotation;
		m_camPos						= transform.position;
		m_doReloadHomeBasePosition		= false;
	}

	//-------------------------------------------------------------------------------
	//
	//-------------------------------------------------------------------------------
	protected virtual void OnDisable()
	{
	}

	//-------------------------------------------------------------------------------
	//
	//-------------------------------------------------------------------------------
	public Vector2 getWorldPoint(Vector2 screenPoint)
	{
		
		Vector3 point = getWorldPoint3(screenPoint);
		return new Vector2(point.x, point.z);
	}
	
	//-------------------------------------------------------------------------------
	//
	//-------------------------------------------------------------------------------
	public Vector3 getWorldPoint3(Vector2 screenPoint)
	{
		
		// The camera's FOV is set from m_curFOV first so the ray matches the zoom computed this
		// frame. The ray hits a plane rebuilt at height 0, not m_groundPlaneY. A ray that is
		// parallel to the plane or points away from it logs an error and yields the origin.
		Camera cam				= getCamera();
		cam.fieldOfView			= m_curFOV;
		Ray ray					= cam.ScreenPointToRay(screenPoint);
		m_groundPlane			= new Plane(new Vector3(0, 1, 0), 0);
		float hitDist			= 0.0f;
		
		if(m_groundPlane.Raycast(ray, out hitDist))
		{
			return ray.GetPoint(hitDist);
		}
		else
		{
			Debug.LogError("Cant find ScreenRay hit!!!");
			return new Vector3(0, 0, 0);
		}
		
	}

	/// <summary>
	/// Equals acc/4 + delta/2; for a steady delta d it settles at 2d/3, e.g. acc (8,0) and delta
	/// (4,0) give (4,0).
	/// </summary>
	void calcAcceleration(Vector2 delta)
	{
		m_touchAcc				= (m_touchAcc/2 + delta)/2;
	}
	
	//-------------------------------------------------------------------------------
	//
	//-------------------------------------------------------------------------------
	void Update()
	{
		// Transitions advance before the user-control check, so they still run while input is
		// disabled.
		if(m_isTransitionPlaying)
		{
			updateTransition();
		}

		if(m_userControlEnabled == false)
		{
			return;
		}

		Camera cam										= getCamera();
		// Strips last frame's shake so rays cast from touches use the clean pose.
		transform.rotation								= m_camRot;
		transform.position								= m_camPos;		
		int tCount										= Input.touchCount;
		bool oMDown										= Input.GetMouseButtonDown(0);
		bool oMUp										= Input.GetMouseButtonUp(0);
		bool oMHold										= Input.GetMouseButton(0);
		PlayfieldPlayerController	world					= BasicSingleton<PlayfieldPlayerController>.instance;
		// While a building is being dragged in the editor, Update returns before the camera moves
		// at all.
		if(BasicSingleton<PlayfieldPlayerController>.instance.mode == PlayfieldPlayerController.Mode.Editor)
		{
			if(world != null && world.movingSelectedBuilding)
			{
				return;
			}
		}
		
		// Input is cleared while a GUI is in use, unless the story screen or the tutorial name
		// dialog is active.
		if(InputManager.guiInUse)
		{
			if(GUIController.instance.isActive(ScreenType.story) == false && 
			   GUIController.instance.isActive(ScreenType.tutorialNameInputDialog) == false)
			{
				oMDown										= false;
				oMUp										= false;
				oMHold										= false;
				tCount										= 0;
		
			}
		}
		
		m_worldDelta.Set(0,0);
		if(tCount == 1)
		{
			Touch TF									= Input.GetTouch(0);
			// A new touch, or a switch from another gesture, re-anchors at the finger and snaps
			// smoothing.
			if(TF.phase == TouchPhase.Began || m_ctrlState != CamCtrlState.SingleTouched)
			{
				m_touchPos[0]							= m_touchTargetPos[0] = TF.position;
				m_worldStartPoint						= getWorldPoint(TF.position);
				m_curSmooth								= kMinPossibleSmooth;
			}
			else
				if(TF.phase == TouchPhase.Ended)
			{
				m_touchTargetPos[0]						= TF.position + m_touchAcc * m_speedMultiplier;
				m_curSmooth								= m_accelerationDamping;
				m_touchAcc.Set(0, 0);
			} 
			else
			{
				Vector2 moveTouch						= TF.position - m_touchTargetPos[0];
				calcAcceleration(moveTouch);
				
				// Smoothing is twice the pixel step, clamped to 12..99: a 10 px step gives 20
				// (factor 0.32), and 50 px or more snaps.
				m_curSmooth								= (m_touchTargetPos[0] - TF.position).magnitude * 2;
				m_curSmooth								= Mathf.Clamp(m_curSmooth, 12f, kMinPossibleSmooth);
				m_touchTargetPos[0]						= TF.position;
			}
			m_ctrlState									= CamCtrlState.SingleTouched;
		}
		else if (Input.touchCount == 2)
		{
			m_curSmooth									= kMinPossibleSmooth;
			Touch T1									= Input.GetTouch(m_primaryTouch);
			Touch T2									= Input.GetTouch(m_primaryTouch == 0 ? 1 : 0);
			// When the primary finger lifts, the other one becomes primary from the next frame.
			if(T1.phase == TouchPhase.Ended)
			{
				if(m_primaryTouch == 0)
				{
					m_primaryTouch						= 1;
				}
				else
				{
					m_primaryTouch						= 0;
				}
			}
			// 64 is 8 squared, so the second finger's target moves only after it drifts more than
			// 8 px, which filters jitter.
			if((m_touchTargetPos[0] - T1.position).SqrMagnitude() > 64)
			{
				m_touchTargetPos[0]						= T1.position;
			}
			if((m_touchTargetPos[1]- T2.position).SqrMagnitude() > 64)
			{
				m_touchTargetPos[1]						= T2.position;
			}
			// On the first pinch frame the smoothed positions jump to the targets and the pan
			// anchor is reset.
			if(m_ctrlState != CamCtrlState.DoubleTouched)
			{
				m_touchPos[0]							= m_touchTargetPos[0];
				m_touchPos[1]							= m_touchTargetPos[1];
				m_worldStartPoint						= getWorldPoint(m_touchPos[0]);
			}
		}
		else
		{
			// With zero or three or more touches the gesture ends, but m_touchPos[0] keeps gliding
			// toward a fling target below.
			m_primaryTouch								= 0;
			m_ctrlState									= CamCtrlState.None;
		}
		
		// A fixed per-frame factor that is not scaled by the frame time.
		float t											= m_curSmooth*0.016f;
		
		// Within 2 px the smoothed touch snaps, and m_worldDelta stays zero this frame.
		if((m_touchPos[0] - m_touchTargetPos[0]).SqrMagnitude() > 2*2)
		{
			m_touchPos[0]					= Vector2.Lerp(m_touchPos[0], m_touchTargetPos[0], t);
			m_worldDelta					= getWorldPoint(m_touchPos[0]) - m_worldStartPoint;
		}
		else
		{
			m_touchPos[0]					= m_touchTargetPos[0];
		}
		
		if(tCount == 2)
		{
			if((m_touchPos[1]- m_touchTargetPos[1]).SqrMagnitude() > 4*4)
			{
				m_touchPos[1]						= Vector2.Lerp(m_touchPos[1], m_touchTargetPos[1], t);
			}
			else
			{
				m_touchPos[1]						= m_touchTargetPos[1];
			}
			Vector3 p0								= getWorldPoint3(m_touchPos[0]);
			Vector3 p1								= getWorldPoint3(m_touchPos[1]);
			Vector3 newTargetPos					= p0 + (p1 - p0)*0.5f;
			Vector3 newPos							= transform.position;
			newPos.x								= newTargetPos.x;

			float pDelta							= (p1-p0).magnitude;
			// Distance from the camera to the ground midpoint between the fingers, used as the
			// depth for the subtended angle.
			float camFactor							= (transform.position - newTargetPos).magnitude;
			if(m_ctrlState != CamCtrlState.DoubleTouched)
			{
				// 114.59156 is 360/pi, so this is twice the atan in degrees: the angle the finger
				// span subtends. The stored value is the negated start angle.
				m_startFOV							= m_curFOV - 114.59156f*Mathf.Atan((pDelta/2)/(camFactor*m_aspectRatio));
				m_startFOV							= m_startFOV - m_curFOV;	//aa diff between two pos
				m_ctrlState							= CamCtrlState.DoubleTouched;
			}
			else
			{
				
				// Each frame the FOV moves by (start angle - current angle); spreading from 10 to
				// 12 degrees lowers it by 2 that frame. A narrower FOV shrinks the ground span
				// under fixed fingers, so the change continues until that span is back to its
				// start value.
				m_curFOV							-= 114.59156f*Mathf.Atan((pDelta/2)/(camFactor*m_aspectRatio));

				m_curFOV							= m_curFOV - m_startFOV;

				// Below m_minFOV only half the overshoot is kept, as a rubber band: with a minimum
				// of 3 and a value of 1, the overshoot of 2 halves to 1, giving 2.
				if(m_curFOV < 1)
				{
					m_curFOV = 1;
				}

				if(m_curFOV < m_minFOV)
				{
					float overhead					= m_minFOV - m_curFOV;
					overhead						= overhead/2.0f;
					m_curFOV						= m_minFOV - overhead;
					cam.fieldOfView					= m_curFOV;
				}
				
				m_curFOV							= Mathf.Min(m_curFOV, m_maxFOV);
				
				m_worldDelta						= getWorldPoint(m_touchPos[0]) - m_worldStartPoint;
			}
		}
		if(tCount == 0)
		{
			// Recovery, e.g. 2 + 3 * 0.1 = 2.3, capped at m_minFOV.
			if(m_curFOV < m_minFOV)
			{
				m_curFOV						= m_curFOV + FOV_DumpingSpeed*GameController.deltaTime;
				if(m_curFOV > m_minFOV)
				{
					m_curFOV					= m_minFOV;
				}
				cam.fieldOfView					= m_curFOV;
			}
		}
		// Negated because dragging should carry the ground with the finger. Moving the camera
		// brings the anchor back under the finger on the next frame, so the delta shrinks.
		if(m_worldDelta.sqrMagnitude > 0.005)
		{
			Vector2	delta						= -m_worldDelta;
			MathUtil.rotate (45, ref delta);
			Vector2 targetPos					= new Vector2();
			targetPos							= m_position + delta;
			// k is 0 at m_maxFOV (unzoomed limits), 1 at m_minFOV and 0.5 at 13.5 with the
			// defaults. It exceeds 1 during the rubber band, but Vector3.Lerp clamps it.
			float k								= (m_maxFOV - m_curFOV)/(m_maxFOV - m_minFOV);
			for(int i = 0; i != m_polyColliderFinal.Length; i++)
			{
				m_polyColliderFinal[i]			= Vector3.Lerp(m_polyCollider[i], m_polyColliderZoom[i], k);
			}
			// The blended quad passes through MathUtil.projectMotionOnPoly, and only the returned
			// target's offset is applied.
			targetPos							= MathUtil.projectMotionOnPoly(m_polyColliderFinal, m_position, targetPos);
			delta.x								= targetPos.x - m_position.x;
			delta.y								= targetPos.y - m_position.y;
			m_position							+= delta;
		}
		transform.eulerAngles					= new Vector3(m_pitchAngle, 0, 0);
		// The offset is dist * (sin p, 0, cos p); with 45 degrees and 100 that sets the height to
		// 70.71 and z to -70.71 + m_position.y before the yaw.
		Vector3		pos							= Quaternion.AngleAxis(m_pitchAngle, Vector3.up) * Vector3.forward * m_distanceFromGround;
		transform.position						= new Vector3(m_position.x, pos.x, -pos.z + m_position.y);
		transform.RotateAround(Vector3.zero, Vector3.up, -45);
		// Cached before shaking so the next Update can restore the clean pose.
		m_camRot								= transform.rotation;
		m_camPos								= transform.position;
		if(m_shaker != null)
		{
			// Shake is applied last, on top of the cached pose.
			transform.Translate(m_shaker.shakedPosition);
			transform.Rotate(m_shaker.shakedRotation);
		}
	}

	//---------------------------------------------------------------------------------------------------------------------------
	//---------------------------------------------------------------------------------------------------------------------------
	public	Camera	getCamera()
	{
		if(m_camera == null)
		{
			m_camera				= GetComponent<Camera>();
		}

		return m_camera;
	}
	
	//-------------------------------------------------------------------------------
	//
	//-------------------------------------------------------------------------------
	public	ScoutPostFX	getScoutFx()
	{
		if(m_scoutFX != null)
		{
			return m_scoutFX;
		}
		
		m_scoutFX			= GetComponent<ScoutPostFX>();
		return m_scoutFX;
	}
	
	//-------------------------------------------------------------------------------
	//
	//-------------------------------------------------------------------------------
	public void	setScoutFXActive(bool	active)
	{
		ScoutPostFX		scoutFX		= getScoutFx();
		
		if(scoutFX != null)
		{
			scoutFX.setActive(active);
		}
	}
	
	//-------------------------------------------------------------------------------
	//
	//-------------------------------------------------------------------------------
	void OnGUI()
	{
		for(int i = 0; i != m_polyCollider.Length; i++)
		{
			// Draws the unzoomed boundary at height 6, white while the camera's x/z is inside it
			// and red otherwise.
			Debug.DrawLine(new Vector3(m_polyCollider[i].x, 6, m_polyCollider[i].y), new Vector3(m_polyCollider[(i+1)%m_polyCollider.Length].x, 6, m_polyCollider[(i+1)%m_polyCollider.Length].y), MathUtil.isPointInPoly(m_polyCollider, new Vector2(transform.position.x, transform.position.z))?Color.white:Color.red);
		}
	}
	
	//-------------------------------------------------------------------------------
	//
	//-------------------------------------------------------------------------------
	public void setPos(Vector2 pos)
	{
		//Story FIX
		if(Singleton<StoryController>.instance.isInTutorialMode())
			m_startPosition = pos;
		
		// In tutorial mode m_startPosition is also overwritten, so a later reset() returns here.
		m_position				= pos;
		
		transform.eulerAngles						= new Vector3(m_pitchAngle, 0, 0);
		Vector3	zPos								= Quaternion.AngleAxis(m_pitchAngle, Vector3.up) * Vector3.forward * m_distanceFromGround;
		transform.position							= new Vector3(m_position.x, zPos.x, -zPos.z + m_position.y);
		transform.RotateAround(Vector3.zero, Vector3.up, -45);
		m_camPos									= transform.position;
		// Makes the smoothed touch equal its target, so no stale drag delta is produced on the
		// next frame.
		m_touchPos[0] = m_touchTargetPos[0]			= m_camPos;
		m_worldStartPoint							= getWorldPoint(m_touchPos[0]);
	}
	
	//-------------------------------------------------------------------------------
	//
	//-------------------------------------------------------------------------------
	public void setWorldPosition()
	{
		
		// Works backwards from the current transform: the view ray's ground hit gives the
		// position, distance and pitch. If the ray misses the ground, nothing changes.
		Vector3 camPos										= getCamera().transform.position;
		m_curFOV											= getCamera().fieldOfView;
		Plane plane											= new Plane(Vector3.up, 0);
		float hitDist										= 0.0f;
		
		Vector3 cameraDirection								= getCamera().transform.forward;
		Ray groundRay										= new Ray(camPos, cameraDirection);
		
		if(!plane.Raycast(groundRay, out hitDist))
		{
			return;
		}
		
		Quaternion rot 										= Quaternion.AngleAxis(45, Vector3.up);
		Vector3 offset										= camPos + hitDist * cameraDirection;
		// A +45 degree yaw undoes the -45 degree yaw used when building the pose.
		offset												= rot * offset;
		m_position.x										= offset.x;
		m_position.y										= offset.z;
		m_distanceFromGround								= hitDist;
		m_camPos											= camPos;
		
		m_camRot											= transform.rotation;
		m_touchPos[0] = m_touchTargetPos[0]					= m_camPos;
		m_worldStartPoint									= getWorldPoint(m_touchPos[0]);
		
		float azimuthAngle, polarAngle;
		azimuthAngle										= 0.0f;
		polarAngle											= 0.0f;
		MathUtil.Vector3ToEuler(cameraDirection, ref polarAngle, ref azimuthAngle);
		// Converts the polar angle from radians to degrees and negates it to get the pitch.
		m_pitchAngle										= -polarAngle * 180/Mathf.PI;
	}
	
	//-------------------------------------------------------------------------------
	//
	//-------------------------------------------------------------------------------
	public void setFov(float fov)
	{
		// Keeps the camera and m_curFOV in step, since Update and getWorldPoint3 read m_curFOV.
		getCamera().fieldOfView = fov;
		m_curFOV				= fov;
	}
	
	//-------------------------------------------------------------------------------
	//
	//-------------------------------------------------------------------------------
	public void resetFromTransform()
	{
		// Adopts the current transform as the unshaken position and re-anchors the pan.
		m_touchPos[0] = m_touchTargetPos[0]			= m_camPos	= transform.position;
		m_worldStartPoint							= getWorldPoint(m_touchPos[0]);
		
		Vector3	newPosOffset						= Quaternion.AngleAxis(-m_pitchAngle, Vector3.up) * Vector3.forward * m_distanceFromGround;
		Vector3 relTrPos							= new Vector3(m_position.x, newPosOffset.x, newPosOffset.z + m_position.y);
		
		relTrPos									= Quaternion.AngleAxis(-45, Vector3.up) * relTrPos;
	}
	
	
	
	
	
	
	
	//-------------------------------------------------------------------------------
	//
	//-------------------------------------------------------------------------------
	public void playTransition(Vector2 targetPos, float targetZoom, float time, bool useFade = false, System.Action onFinished = null)
	{
		m_onTransFinishedCallBack	=	onFinished;
		
		m_useFade						= useFade;
		
		m_transPosFrom					= m_position;
		m_transPosTo					= targetPos;

		// The zoom starts from the camera's actual FOV; time is in seconds of Time.deltaTime.
		m_transZoomFrom					= getCamera().fieldOfView;
		m_transZoomTo					= targetZoom;
		m_transTime						= time;

		m_isTransitionPlaying			= true;
		m_transDelta					= 0.0f;
	}
	
	//-------------------------------------------------------------------------------
	//							circlrep special circle
	//-------------------------------------------------------------------------------
	float circlerp(float x)
	{
		// Computes sqrt(1 - (x-1)^2), a quarter-circle ease-out: 0 gives 0, 0.5 gives 0.866 and 1
		// gives 1.
		return Mathf.Pow((1.0f - Mathf.Pow((x-1.0f), 2.0f)), 0.5f);
	}

	//-------------------------------------------------------------------------------
	//							updateTransition
	//-------------------------------------------------------------------------------
	void updateTransition()
	{
		// The factor is taken before time advances, so the first frame starts at the from values.
		float							wFactor			= m_transDelta/m_transTime;
		wFactor											= circlerp(wFactor);
		float							currentZoom		= Mathf.Lerp(m_transZoomFrom, m_transZoomTo, wFactor);
		Vector2							currentPos		= Vector2.Lerp(m_transPosFrom, m_transPosTo, wFactor);
		
		
		m_transDelta									+= Time.deltaTime;
		if(m_transDelta >= m_transTime)
		{
			stopTransAnim();
			if(m_useFade)
			{
				// At the end the fader is set to 0 when zooming in and 1 otherwise.
				PrefabSingleton<ScreenFader>.instance.setFade(m_transZoomTo < m_transZoomFrom?0:1);
			}
			return;
		}

		setFov(currentZoom);
		m_curFOV										= currentZoom;
		setPos(currentPos);
		if(m_useFade && m_transZoomTo != m_transZoomFrom)
		{
			// The fade follows elapsed time, rising when zooming out and falling when zooming in.
			PrefabSingleton<ScreenFader>.instance.setFade(m_transZoomTo > m_transZoomFrom?m_transDelta/m_transTime:1.0f-m_transDelta/m_transTime);
		}

	}
	
	//-------------------------------------------------------------------------------
	//
	//-------------------------------------------------------------------------------
	void stopTransAnim()
	{
		setFov(m_transZoomTo);
		m_curFOV							= m_transZoomTo;
		setPos(m_transPosTo);
		
		// The flag is cleared before the callback runs, so the callback may start another
		// transition.
		m_isTransitionPlaying				= false;
		
		
		if(m_onTransFinishedCallBack != null)
		{
			m_onTransFinishedCallBack();
		}
	}
}
