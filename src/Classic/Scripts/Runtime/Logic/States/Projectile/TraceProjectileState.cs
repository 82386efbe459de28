/*
 * Controls when a projectile's trace effect shows. With a positive m_traceFxTime, the effect stays
 * hidden until the projectile's hit event and then turns off after that many seconds. Otherwise it
 * turns on in the first frame.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Projectile/TraceProjectileState")]
public class TraceProjectileState : ProjectileState
{
	public float m_traceFxTime;
	public bool m_snapToTarget = true;
	public float m_snapAngleMult = 0.5f;

	public TraceProjectileState() : base() { }

    public override float getSnapAngleMult()
    {
        return m_snapAngleMult;
    }

    public override void CWOnFirstFrame()
	{
		base.CWOnFirstFrame();
		if (m_traceFxTime > 0)
		{
			Projectile p = GetComponent<Projectile>();
			if (p != null)
			{
                // Without a Projectile component nothing subscribes, so this state never shows the
                // effect.
                p.m_onHit += startTimedFx;
			}
		}
		else
		{
			setShowFx(true);
		}
	}

	void startTimedFx()
	{
		setShowFx(true);
		CWInvoke(fxOff, m_traceFxTime);
	}
	public void fxOff()
	{
		setShowFx(false);
	}
}
