/*
 * Poses a weapon by sampling rotation clips rather than playing them. For each non-null vertical
 * clip and then each horizontal clip, set maps the angle to a time in that clip, samples the clip
 * once at that time and then disables its state. The horizontal angle is clamped first, while the
 * vertical angle is used as given. stop does nothing.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Weapon/TargetingWeaponState")]
public class TargetingWeaponState : WeaponState
{
    public AnimationClip[] m_verticalRotClips;
    public AnimationClip[] m_horizontalRotClips;

    public TargetingWeaponState() : base() { }

    public void set(Animation animCtrl, float horAngle, float vertAngle)
    {
        horAngle = MathUtil.clampAngle(horAngle);

        foreach (AnimationClip clip in m_verticalRotClips)
        {
            if (clip != null)
            {
                // A full clip spans 360 degrees. For a 2 s clip, 90 degrees gives 0.5 s, and -90
                // degrees gives -0.5 + 2 = 1.5 s.
                float time = clip.length / 360f * vertAngle;

                if (time < 0)
                    time += clip.length;

                animCtrl.clip = clip;
                // This is the clip's state found by name. A clip that the Animation component does
                // not hold yields null and is skipped.
                AnimationState animState = animCtrl[animCtrl.clip.name];

                if (animState != null)
                {
                    animState.enabled = true;
                    animState.blendMode = AnimationBlendMode.Blend;
                    animState.weight = 1;
                    animState.layer = 0;
                    animState.time = time;
                    // Sample applies the pose at once; disabling the state afterwards keeps it
                    // from advancing.
                    animCtrl.Sample();
                    animState.enabled = false;
                }
            }
        }

        foreach (AnimationClip clip in m_horizontalRotClips)
        {
            if (clip != null)
            {
                float time = clip.length / 360f * horAngle;

                if (time < 0)
                    time += clip.length;

                animCtrl.clip = clip;
                AnimationState animState = animCtrl[animCtrl.clip.name];

                if (animState != null)
                {
                    animState.enabled = true;
                    animState.blendMode = AnimationBlendMode.Blend;
                    animState.weight = 1;
                    animState.layer = 0;
                    animState.time = time;
                    animCtrl.Sample();
                    animState.enabled = false;
                }
            }
        }
    }

    public void stop()
	{
	}
}
