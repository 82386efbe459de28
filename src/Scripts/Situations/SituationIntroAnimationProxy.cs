/*
 * Gives this object a local target for calls that pass intro dialog and fade milestones on to the
 * IntroController singleton, with one method per milestone.
 */
using UnityEngine;

public class SituationIntroAnimationProxy : MonoBehaviour {
	
	public void playDialog1()
	{
		Singleton<IntroController>.instance.onDialog1ShouldShow();
	}
	
	public void playDialog2()
	{
		Singleton<IntroController>.instance.onDialog2ShouldShow();
	}
	
	public void playDialog3()
	{
		Singleton<IntroController>.instance.onDialog3ShouldShow();
	}
	
	public void fadeInFinished()
	{
		Singleton<IntroController>.instance.onSituationIntroFadeinFinsihed();
	}
	
	public void fadeoutFinished()
	{
		Singleton<IntroController>.instance.onSituationIntroEnded();
	}
}
