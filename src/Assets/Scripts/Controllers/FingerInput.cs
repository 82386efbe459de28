/*
 * Per-finger record that InputManager creates when the finger goes down, updates each frame and
 * drops on release.
 */
using UnityEngine;

public class FingerInput
{
	public int m_fingerID;
	public Vector2 m_screenPosition;
	public Vector2 m_startPosition;
	public bool m_dragging = false;

	// the finger went down over a GUI element
	public bool IsOverGui;

	public FingerInput( int fingerID, Vector2 screenPosition, bool isOverGui )
	{
		m_fingerID = fingerID;
		m_screenPosition = m_startPosition = screenPosition;
		IsOverGui = isOverGui;
	}

	/// <summary>
	/// Start-to-current distance divided by InputManager.scalingFactor; e.g. 20 pixels on a
	/// 1536-high screen gives 10.
	/// </summary>
	public float scaledTotalDeltaMagnitude {
		get { return ( m_screenPosition - m_startPosition ).magnitude / InputManager.scalingFactor; }
	}
}
