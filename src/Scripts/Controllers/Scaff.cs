/*
 * Plays a scaffold's clips by their position in the Animation component: 0 opens, 1 stands, 2
 * closes. playClose waits for the close clip to finish, then destroys the object.
 */
using UnityEngine;

public class Scaff : MonoBehaviour
{
	private Animation m_animCtrl;
	private AnimationState m_curAnimState;
	
	public virtual void Awake()
	{
		m_animCtrl = GetComponent<Animation>();
	}
	
	private AnimationState getAnimStateByIndex(int index)
	{
		int n = 0;
		foreach(AnimationState anim in m_animCtrl)
		{
			if(n == index)
				return anim;
			++n;
		}
		return null;
	}
	
	private void playAnim(int index)
	{
		// Stops every clip, then enables only the chosen one at full weight on layer 0.
		m_animCtrl.Stop();
		m_curAnimState = getAnimStateByIndex(index);
		m_curAnimState.blendMode = AnimationBlendMode.Blend;
		m_curAnimState.weight = 1.0f;
		m_curAnimState.layer = 0;
		m_curAnimState.enabled = true;
	}
	
	public void playOpen()
	{
		playAnim(0);
	}
	
	public void playStand()
	{
		playAnim(1);
	}
	
	public void playClose()
	{
		playAnim(2);
		if(m_animCtrl.isPlaying)
		{
			// Waits for the time left in the clip; if the clip isn't playing, no destroy is
			// scheduled.
			Invoke("close", m_curAnimState.length - m_curAnimState.time);
		}
	}
	
	private void close()
	{
		playAnim(2);
		kill();
	}
	
	public void kill()
	{
		Destroy(gameObject);
	}
}
