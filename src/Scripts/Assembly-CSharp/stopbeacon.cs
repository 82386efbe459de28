/*
 * Setting Kill turns off looping and emission on all three particle systems, and vfx1's object is
 * destroyed once it has no live particles.
 */
using UnityEngine;

public class stopbeacon : MonoBehaviour
{
	public ParticleSystem vfx1;

	public ParticleSystem vfx2;

	public ParticleSystem vfx3;

	public bool Kill;

	private void Start()
	{
	}

	private void Update()
	{
		if (Kill)
		{
			KillTheBeacon();
			Kill = false;
		}
		if (!vfx1.IsAlive())
		{
			Object.Destroy(vfx1.gameObject);
		}
	}

	private void KillTheBeacon()
	{
		vfx1.loop = false;
		vfx2.loop = false;
		vfx3.loop = false;
		vfx1.enableEmission = false;
		vfx2.enableEmission = false;
		vfx3.enableEmission = false;
	}
}
