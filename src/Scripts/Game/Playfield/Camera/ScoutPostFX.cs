using UnityEngine;

// The scout view's post effect on the playfield camera. Holds whether it is on; nothing is drawn here.
public class ScoutPostFX : MonoBehaviour
{
	public bool m_active = false;

	public void setActive(bool active)
	{
		m_active = active;
	}
}
