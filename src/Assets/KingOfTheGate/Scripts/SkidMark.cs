using UnityEngine;

// The trail a vehicle leaves on the ground while m_emit is set.
public class SkidMark : MonoBehaviour
{
	public bool m_emit = false;
}
