/*
 * Hides every object tagged Popup by firing its Hide animator trigger when a finger is lifted, but
 * only once a static gate is Enabled. Update reopens the gate one frame end plus 0.1 seconds after
 * it was set to Disabled, and hideAllPopups(true) closes it again, so the tap that just opened a
 * popup does not close it at once.
 */
using UnityEngine;
using System.Collections;

public class ScreenGuiPopupController : MonoBehaviour {

	void OnEnable()
	{
		InputManager.m_onFingerUpCB += onFingerUp;
	}
	
	void OnDisable()
	{
		if(BasicSingleton<InputManager>.instance)
			InputManager.m_onFingerUpCB -= onFingerUp;
	}
	
	private void onFingerUp( FingerInput fingerInput )
	{
		if( m_hidingState == HidingState.Enabled )
			hideAllPopups( false );
	}

	enum HidingState
	{
		Disabled,
		Preparing,
		Enabled
	}
	
	/// <summary>
	/// Static, so one gate is shared by every instance and by the static hideAllPopups.
	/// </summary>
	private static HidingState m_hidingState = HidingState.Disabled;
	
	void Update()
	{
		if( m_hidingState == HidingState.Disabled )
		{
			m_hidingState = HidingState.Preparing;
			
			StopAllCoroutines();
			StartCoroutine( resetHidingEnabled( 0.1f ) );
		}
	}
	
	IEnumerator resetHidingEnabled( float additionalDelay )
	{
		//Give buttons time to click and scripts time to dodge
		yield return new WaitForEndOfFrame();
		
		if( additionalDelay != 0 )
		{
			yield return new WaitForSeconds( Mathf.Abs( additionalDelay ) );
		}
		
		m_hidingState = HidingState.Enabled;
	}
	
	public void hideAllPopupsForGui()
	{
		hideAllPopups( false );
	}

	public static void hideAllPopups( bool disableHidingForSomeTime )
	{
		foreach( GameObject popup in GameObject.FindGameObjectsWithTag("Popup") )
		{
			Animator popupAnimator = popup.GetComponent<Animator>();
			if( popupAnimator )
			{
				popupAnimator.SetTrigger( "Hide" );
			}
		}
		
		if( disableHidingForSomeTime )
		{
			m_hidingState = HidingState.Disabled;
		}
	}
}
