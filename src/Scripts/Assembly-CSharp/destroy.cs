/*
 * Destroys its own game object timer seconds after Start.
 */
using UnityEngine;

public class destroy : MonoBehaviour
{
	public float timer = 1f;

	private void Start()
	{
		Object.Destroy(base.gameObject, timer);
	}
}
