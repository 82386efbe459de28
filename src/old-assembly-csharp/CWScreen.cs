/*
 * Base class for screens that show and hide through an animator and toggle objects by tutorial
 * phase. show and hide are guarded by m_visible, so repeated calls do nothing. While the screen is
 * visible in tutorial mode it listens to StoryController.onTutorialChanged and reapplies each
 * TutorialShowHideElements entry. Without Show and Hide triggers it activates or deactivates the
 * object at once; otherwise deactivation waits for hideAnimationFinished.
 */
using UnityEngine;

public class CWScreen : MonoBehaviour {
	[System.Serializable]
	public class TutorialShowHideElements{
		public int m_minimumStoryId;
		public int m_maximumStoryId;
		public GameObject[] m_gameObjectsToShow;
		public GameObject[] m_gameObjectsToHide;
		public void applyVisibilities(){
			// The range is inclusive on both ends; outside it nothing is changed, so objects keep
			// the visibility they last had.
			if (Singleton<StoryController>.instance.m_guiMode >= m_minimumStoryId && Singleton<StoryController>.instance.m_guiMode <= m_maximumStoryId ){
				foreach (var elem in m_gameObjectsToShow) {
					if (elem)
					{
						elem.SetActive(true);
					}
				}
				
				foreach (var elem in m_gameObjectsToHide) {
					if (elem)
					{
						elem.SetActive(false);
					}
				}
			} 
		}
	}
	
	//Inspector
    [Header("CWScreen")]
	public ScreenType					m_sceenType;
	public Animator 					m_screenAnimator;
	public TutorialShowHideElements[] 	m_tutorialVisibilities;
	
	[Header("CWScreen ends")]
	//Privates
	private bool						m_visible;
	
	public void show( ) {
		if( m_visible ) return;
		m_visible = true;
		// The subscription is made only when entries exist and tutorial mode is on; hide
		// unsubscribes under the same condition.
		if (m_tutorialVisibilities.Length != 0 && Singleton<StoryController>.instance.isInTutorialMode())
		{
			Singleton<StoryController>.instance.onTutorialChanged += checkTutorialPhase;
		}
		checkTutorialPhase();
		gameObject.SetActive(true);
		// When the triggers cannot be set, StoryController is told to recheck buttons on its next
		// update.
		if ( ! CWUtil.setResetAnimationTriggersIfExist(  m_screenAnimator, new string[]{ "Show" }, new string[]{ "Hide" } ) ){	
			Singleton<StoryController>.instance.m_checkButtonsOnNextUpdate = true;
		}
	}
	
	public void hide( ) {
		if( ! m_visible ) return;
		m_visible = false;
		if (m_tutorialVisibilities.Length != 0 && Singleton<StoryController>.instance.isInTutorialMode())
		{
			Singleton<StoryController>.instance.onTutorialChanged -= checkTutorialPhase;
		}
		// Without the Hide trigger the screen deactivates at once; otherwise hideAnimationFinished
		// completes it through reallyHide.
		if (! CWUtil.setResetAnimationTriggersIfExist(  m_screenAnimator, new string[]{ "Hide" }, new string[]{ "Show" } ) ){	
			reallyHide();
		}
			
	}
	
	public bool isVisible( ) {
		return m_visible;
	}
	
	private void checkTutorialPhase()
	{
		foreach (var elem in m_tutorialVisibilities) {
			elem.applyVisibilities();
		}
	}
	
	private void showAnimationFinished( ) {
	}
	
	private void hideAnimationFinished( ) {
		reallyHide();
	}
	
	private void reallyHide(){
		gameObject.SetActive(false);
		Singleton<StoryController>.instance.m_checkButtonsOnNextUpdate = true;
		
	}
}
