/*
 * Each frame, Update feeds either every touch or, when there are none, the left mouse button into
 * updateFinger. updateFinger keeps one FingerInput per finger in m_fingers from its down to its up
 * and raises the static callbacks. After that pass, guiInUse is recomputed as whether any tracked
 * finger started over a GUI element.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

// Turns Unity's touches (or the left mouse button) into finger down, drag, up and tap events.
public class InputManager : BasicSingleton<InputManager>
{
	public static Action<FingerInput> m_onFingerTapCB;
	public static Action<FingerInput> m_onFingerDragCB;
	public static Action<FingerInput> m_onFingerDownCB;
	public static Action<FingerInput> m_onFingerUpCB;

	const float kReferenceScreenHeight = 768.0f;
	const float kDragThreshold = 5.0f;	// in scaled pixels
	const int kMouseFingerID = 0;
	const int kMousePointerID = -1;

	Dictionary<int, FingerInput> m_fingers = new Dictionary<int, FingerInput>();

	public static bool guiInUse { get; private set; }

	/// <summary>
	/// The height is taken as at least 1, so the factor is never 0 and FingerInput's division stays
	/// finite; e.g. 1536 gives 2.
	/// </summary>
	public static float scalingFactor {
		get { return Mathf.Max( 1, Screen.height ) / kReferenceScreenHeight; }
	}

	public void reset()
	{
		m_fingers.Clear();
		guiInUse = false;
	}

	void Update()
	{
		if( Input.touchCount > 0 ) {
			for( int i = 0; i < Input.touchCount; ++i ) {
				Touch touch = Input.GetTouch( i );
				bool released = touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled;
				updateFinger( touch.fingerId, touch.fingerId, touch.position, touch.phase == TouchPhase.Began, released );
			}
		} else if( Input.GetMouseButtonDown( 0 ) || Input.GetMouseButton( 0 ) || Input.GetMouseButtonUp( 0 ) ) {
			// The mouse is tracked as finger 0 but asked about GUI with pointer id -1, the
			// EventSystem's id for the left mouse button.
			updateFinger( kMouseFingerID, kMousePointerID, Input.mousePosition, Input.GetMouseButtonDown( 0 ), Input.GetMouseButtonUp( 0 ) );
		}

		guiInUse = false;
		foreach( FingerInput finger in m_fingers.Values ) {
			guiInUse |= finger.IsOverGui;
		}
	}

	void updateFinger( int fingerID, int pointerID, Vector2 screenPosition, bool began, bool released )
	{
		FingerInput finger;
		if( !m_fingers.TryGetValue( fingerID, out finger ) ) {
			// A finger never seen going down, such as one held through reset, is ignored until it
			// is lifted and pressed again.
			if( !began ) {
				return;
			}
			EventSystem eventSystem = EventSystem.current;
			finger = new FingerInput( fingerID, screenPosition, eventSystem != null && eventSystem.IsPointerOverGameObject( pointerID ) );
			m_fingers[fingerID] = finger;
			raise( m_onFingerDownCB, finger );
		}

		if( finger.m_screenPosition != screenPosition ) {
			finger.m_screenPosition = screenPosition;
			// Once past 5 scaled pixels the flag stays set even if the finger comes back, so its
			// release never counts as a tap.
			finger.m_dragging |= finger.scaledTotalDeltaMagnitude > kDragThreshold;
			if( finger.m_dragging ) {
				raise( m_onFingerDragCB, finger );
			}
		}

		if( released ) {
			// Removed before the callbacks run, so a handler already sees the finger gone.
			m_fingers.Remove( fingerID );
			raise( m_onFingerUpCB, finger );
			if( !finger.m_dragging ) {
				raise( m_onFingerTapCB, finger );
			}
		}
	}

	static void raise( Action<FingerInput> callback, FingerInput finger )
	{
		if( callback != null ) {
			callback( finger );
		}
	}
}
