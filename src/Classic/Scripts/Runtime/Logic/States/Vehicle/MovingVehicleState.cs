/*
 * Vehicle movement state holding tread, retreat and moving-while-shooting clips plus a random
 * voice timer. Each updateRandomVoice call subtracts frame time from the timer. When the timer
 * runs out, the voice's MasterAudio group plays and a new delay is drawn from the configured
 * range.
 */
using UnityEngine;
using System;
using DarkTonic.MasterAudio;

[System.Serializable]
[AddComponentMenu("CW/States/Vehicle/MovingVehicleState")]
public class MovingVehicleState : VehicleState
{
	public AnimationClip m_leftTread;
	public AnimationClip m_rightTread;

    public AnimationClip[] m_retreatAnimations;

    public AnimationClip[] m_movingWhileShootAnimations;

    public float m_retreatSpeedMultiplier = 2f;

    public GameObject m_idleMovingVoiceSound;

    [Tooltip("X is the time minimum, Y is the time maximum. If any value is zero, voice won't play!")]
    public Vector2 m_minMaxRandomVoiceDelay;
    /// <summary>
    /// MinValue marks the first call, which only draws a delay and plays nothing. MaxValue marks
    /// the voice as switched off for good. Example: with a range of (3, 7), a drawn delay of 5
    /// plays the voice about 5 seconds later.
    /// </summary>
    private float m_voiceTimer = float.MinValue;

	public MovingVehicleState () : base () { }

    public void updateRandomVoice()
    {
        if (m_voiceTimer == float.MaxValue)
            return;
        
        if (m_voiceTimer <= 0)
        {
            if(m_minMaxRandomVoiceDelay.x <= 0 || m_minMaxRandomVoiceDelay.y <= 0 || m_idleMovingVoiceSound == null)
            {
                m_voiceTimer = float.MaxValue;
                return;
            }

            // The group is looked up by the sound object's name. A missing group skips playback,
            // but a new delay is still drawn.
            if(m_voiceTimer != float.MinValue && MasterAudio.SoundGroupExists(m_idleMovingVoiceSound.name))
                MasterAudio.PlaySoundAndForget(m_idleMovingVoiceSound.name);
            m_voiceTimer = UnityEngine.Random.Range(m_minMaxRandomVoiceDelay.x, m_minMaxRandomVoiceDelay.y);
        }
        else
        {
            m_voiceTimer -= Time.deltaTime;
        }
    }
}
