/*
 * Plays one effect state made of animation clips that are sampled by hand each update, particle or
 * DemoFX prefabs instantiated at transforms, and a 3D sound through MasterAudio. play or playMulti
 * is the entry point: it calls playAnim to choose a clip and switch on manual sampling, then
 * playFX to spawn and time the instances, then playSound, and finally takes an id from a static
 * counter. CWUpdate advances the sampled clip and fires copied clip events through m_onAnimEvent,
 * while CWLateUpdate re-aims DemoFX children toward a stored target. m_instancedFXs holds the
 * spawned objects that the positioning, stop and kill methods work on.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using DarkTonic.MasterAudio;

[Serializable]
public class StateFX : CWUpdatable
{
    /// <summary>
    /// Shared by all instances. Each play or playMulti call takes the current value as its id and
    /// then increments it, so the first call in the program returns 0, the next returns 1, and so
    /// on across every StateFX.
    /// </summary>
    private static int m_idCnt = 0;

    public GameObject m_sound;
    /// <summary>
    /// Result of the latest playSound. stopSFX fades out its acting variation and stopFX clears its
    /// SoundPlayed flag. When sounds are started for several transforms, only the last one is kept
    /// here.
    /// </summary>
    private PlaySoundResult m_sfxRes = null;
    public GameObject m_fx;
    public AnimationClip[] m_animClips;
    /// <summary>
    /// Position in seconds within m_curAnimClip. It is written to the state before each Sample and
    /// then advanced by GameController.deltaTime.
    /// </summary>
    private float m_animTime;

    /// <summary>
    /// playAnim sets this to true, and only then does CWUpdate drive processAnim. The branches in
    /// playAnim and stopAnim that rely on Unity's own state playback run only while it is false.
    /// </summary>
    bool m_animUseFixedFrameRate = false;

    public bool m_loopAnims = false;

    Animation m_animCtrl = null;
    bool m_isAnimPlaying = false;
    AnimationClip m_curAnimClip = null;
    AnimationState m_curAnimState = null;

    bool m_useLookAtTarget = false;
    public Transform m_spawnTransform;

    Vector3 m_lookAtTarget = new Vector3();
    float m_animEventTime = 0;
    /// <summary>
    /// Longest non-looping particle life measured by playFX. It is -1 before the first playFX call
    /// and 0 when nothing was measured or a system loops.
    /// </summary>
    float m_fxLifeSpan = -1;
    /// <summary>
    /// Delay range in seconds before a finished non-looping clip replays. A y of 0 or less turns
    /// restarts off; with (2, 5) the restart comes after a random delay between 2 and 5 seconds.
    /// </summary>
    public Vector2 m_restartTimeRange = new Vector2(0, 0);
    bool m_randomStart = false;

    private int m_id = -1;
    /// <summary>
    /// Cleared by a non-immediate stopAnim until enableAnimSwitch runs through CWInvoke. While it
    /// is false, playAnim resumes a looping current clip instead of picking a new one.
    /// </summary>
    private bool m_isAnimSelectionEnabled = true;
    private bool m_curParenting = false;

    /// <summary>
    /// When true, firing any clip event also sets m_paused, which halts processAnim until paused is
    /// cleared or playAnim resets it.
    /// </summary>
    private bool m_pauseAtEvent = false;
    private bool m_paused = false;

    public bool paused
    {
        get
        {
            return m_paused;
        }
        set
        {
            m_paused = value;
        }
    }
    public bool m_parenting;

    /// <summary>
    /// Slerp factor that updateLookAt uses to pull each aimed DemoFX local rotation back toward
    /// identity. 0 keeps the full LookAt result and 1 discards it; it is virtual so derived types
    /// can change it.
    /// </summary>
    [HideInInspector]
    public virtual float getSnapAngleMult()
    {
        return 0;
    }
    /// <summary>
    /// Copies of the events of the current clip, or of the first clip if none is chosen, rebuilt by
    /// collectAnimEvents. m_lastEvent is the most recently fired one, and resetLastAnimEvent can
    /// rearm it.
    /// </summary>
    List<AnimEvent> m_animEvents;
    AnimEvent m_lastEvent = null;
    public List<AnimEvent> animEvents
    {
        get
        {
            return m_animEvents;
        }
    }

    private int id
    {
        get
        {
            return m_id;
        }
    }

    private bool needRestart
    {
        get
        {
            // Restarts apply only when the upper bound of the range is positive.
            return (m_restartTimeRange.y > 0);
        }
    }
	
	public override void Awake (){
		base.Awake ();
        // No clip is chosen yet, so events come from m_animClips[0] and m_animEvents exists before
        // the first play.
        collectAnimEvents();
    }

    public void resetLastAnimEvent()
    {
        if (m_lastEvent != null)
        {
            m_lastEvent.reset();
        }
    }
    private void collectAnimEvents()
    {
        // With no clips, or a null chosen clip, the early returns leave the previous event list in
        // place.
        if (m_animClips == null || m_animClips.Length == 0)
            return;

        AnimationClip clip = m_curAnimClip != null ? m_curAnimClip : m_animClips[0];
        if (clip == null)
            return;

        m_animEvents = new List<AnimEvent>();

        // Events are copied into AnimEvent so each can carry its own played flag. Only the time,
        // int parameter and function name are kept.
        AnimationEvent[] animEvents = clip.events;
        for (int i = 0; i < animEvents.Length; i++)
        {
            AnimEvent animEvent = new AnimEvent();
            animEvent.m_played = false;
            animEvent.m_time = animEvents[i].time;
            animEvent.m_param = animEvents[i].intParameter;
            animEvent.m_name = animEvents[i].functionName;

            m_animEvents.Add(animEvent);
        }
    }
    private void resetAnimEvents()
    {
        // Without a handler nothing is rearmed: the played flags and the event clock keep their
        // values.
        if (m_onAnimEvent == null || m_animEvents == null)
            return;

        m_lastEvent = null;

        m_animEventTime = 0;
        for (int i = 0; i < m_animEvents.Count; i++)
        {
            m_animEvents[i].m_played = false;
        }
    }
    /// <summary>
    /// Updates animation events.
    /// </summary>
    /// <returns><c>true</c>, if animation event was run, <c>false</c> otherwise.</returns>
    private bool updateEvents()
    {
        // The event clock runs separately from m_animTime and is reset only by resetAnimEvents.
        if (m_onAnimEvent == null && m_animEvents == null)
            return false;

        m_animEventTime += GameController.deltaTime;

        for (int i = 0; i < m_animEvents.Count; i++)
        {
            AnimEvent animEvent = m_animEvents[i];
            // An event fires once its time is strictly below the clock, and only once until it is
            // rearmed.
            if (animEvent.m_time < m_animEventTime && !animEvent.m_played)
            {
                animEvent.m_played = true;

                m_lastEvent = animEvent;

                if (m_pauseAtEvent)
                {
                    m_paused = true;
                }

                // With a handler, the method returns after the first event it runs, so at most one
                // call happens per update. With events at 0.1 and 0.15 and a deltaTime of 0.2, the
                // first update fires 0.1 and the next update fires 0.15. Without a handler, every
                // due event is marked played in the same pass.
                if (m_onAnimEvent != null)
                {
                    m_onAnimEvent(animEvent.m_param);

                    return true;
                }
            }
        }

        return false;
    }
    private void restart()
    {
        // Replays with the transform given to the last play call, before any spawn substitution.
        // Parenting is false, but play applies m_spawnTransform again.
        play(m_animCtrl, m_curTrans, false);
    }
    void OnEnable()
    {
        m_readyToUpdate = true;
    }
    /// <summary>
    /// Processes the animation.
    /// </summary>
    private void processAnim()
    {
        // The state is enabled only around Sample and then disabled, so Unity does not advance the
        // clip on its own. The pose comes solely from m_animTime.
        if (m_paused || m_animCtrl == null || !m_isAnimPlaying || m_curAnimClip == null)
            return;


        bool runEvents = updateEvents();

        m_animCtrl.clip = m_curAnimClip;

        if (m_curAnimState != null)
        {
            //normal
            m_curAnimState.enabled = true;

            m_curAnimState.blendMode = AnimationBlendMode.Blend;
            m_curAnimState.weight = 1.0f;
            m_curAnimState.layer = 0;
            m_curAnimState.time = m_animTime;
            m_animCtrl.Sample();

            m_curAnimState.enabled = false;

            // The pose sampled above is for the time before this increment, so the first update
            // shows the starting time.
            m_animTime += GameController.deltaTime;

            if (m_animTime >= m_curAnimClip.length)
            {
                if (m_curAnimState.wrapMode == WrapMode.Loop)
                {
                    // Keeps the overshoot: with a length of 1.0 and a time of 1.05, the time
                    // becomes 0.05. The events are then rearmed for the next cycle.
                    m_animTime -= m_curAnimClip.length;
                    resetAnimEvents();
                }
                else
                {
                    // Picks another clip at random, which may be the same one, starts it at 0 and
                    // rebuilds its event list.
                    if (m_loopAnims)
                    {
                        //select a new one
                        setNewRandomAnimClip();
                        collectAnimEvents();
                        resetAnimEvents();
                    }
                    else
                    {
                        m_isAnimPlaying = false;
                        if (needRestart)
                        {
                            // Unity's Invoke calls restart by name after a random delay taken from
                            // m_restartTimeRange.
                            Invoke("restart", UnityEngine.Random.RandomRange(m_restartTimeRange.x, m_restartTimeRange.y));
                        }
                    }

                }
            }

        }
    }

    private void setNewRandomAnimClip()
    {
        // If the chosen slot is null, it falls back to slot 0 and gives up if that slot is null
        // too.
        m_curAnimClip = m_animClips[CWRandom.Range(0, m_animClips.Length)];
        if (m_curAnimClip == null)
        {
            m_curAnimClip = m_animClips[0];
            if (m_curAnimClip == null)
                return;
        }

        if (m_curAnimClip.wrapMode == WrapMode.Default)
        {
            // This writes to the clip object itself, so the resolved wrap mode stays on it for
            // later calls.
            m_curAnimClip.wrapMode = m_animCtrl.wrapMode;
        }

        m_animCtrl.clip = m_curAnimClip;
        m_animTime = 0;

        // The state is looked up by clip name, so the clip must be present on the Animation
        // component under that name.
        m_curAnimState = m_animCtrl[m_curAnimClip.name];
    }

    public override void CWUpdate()
    {
        if (m_animUseFixedFrameRate)
        {
            processAnim();
        }
    }

    public override void CWLateUpdate()
    {
        updateLookAt();
    }

    public void setParent(Transform parent)
    {
        // Entries that are null, because they were stopped or killed, are skipped.
        foreach (GameObject go in m_instancedFXs)
        {
            if (go != null)
            {
                go.transform.parent = parent;
            }
        }
    }

    public float getDuration()
    {
        float animDuration = getAnimDuration();
        // Takes the larger of the two values. A clip of 1.5 and an effect of 2.2 give 2.2. Before
        // any playFX call the lifespan is -1, so the clip length wins; a looping effect gives 0.
        return animDuration > m_fxLifeSpan ? animDuration : m_fxLifeSpan;
    }

    public float getAnimDuration()
    {
        // Prefers the current clip. Before one is chosen, it reports the first slot.
        if (m_curAnimClip != null)
        {
            return m_curAnimClip.length;
        }
        else if (m_animClips.Length > 0)
        {
            if (m_animClips[0] == null)
                return 0;

            return m_animClips[0].length;
        }

        return 0;
    }

    public bool isAnimLooped()
    {
        // Decides from the first non-null clip only. Default defers to the controller's wrap mode,
        // and with no controller the result is false.
        foreach (AnimationClip clip in m_animClips)
        {
            if (clip != null)
            {
                if (clip.wrapMode == WrapMode.Default)
                {
                    if (m_animCtrl == null)
                        return false;

                    return (m_animCtrl.wrapMode == WrapMode.Loop);
                }
                else
                {
                    return (clip.wrapMode == WrapMode.Loop);
                }
            }
        }
        return false;
    }

    public bool isFXLooped()
    {
        // Checks the prefab rather than the spawned instances. It is looped if DemoFXBase says so
        // or if the root or any child system loops; Unity's GetComponentsInChildren includes the
        // root object.
        if (m_fx != null)
        {
            DemoFXBase demoFX = m_fx.GetComponent<DemoFXBase>();
            if (demoFX != null && demoFX.isLooped())
            {
                return true;
            }

            ParticleSystem particleSys = m_fx.GetComponent<ParticleSystem>();
            if (particleSys != null && particleSys.loop)
                return true;

            ParticleSystem[] particleSystems = m_fx.GetComponentsInChildren<ParticleSystem>();
            foreach (ParticleSystem ps in particleSystems)
            {
                if (ps.loop)
                    return true;
            }
        }
        return false;
    }

    public void playAnim(Animation animCtrl, bool randomStart = false, bool pauseAtEvent = false)
    {
        // A single null slot aborts. With several slots, a null pick falls back to slot 0.
        if (animCtrl == null || m_animClips.Length == 0 || (m_animClips.Length == 1 && m_animClips[0] == null))
            return;

        m_paused = false;

        m_randomStart = randomStart;

        m_pauseAtEvent = pauseAtEvent;

        resetAnimEvents();

        m_animCtrl = animCtrl;

        m_animUseFixedFrameRate = true;

        // A looping clip that is already playing keeps running, so repeated play calls do not
        // restart it. The pause and event state above is still reset.
        if (m_isAnimPlaying && m_curAnimClip != null && m_curAnimClip.wrapMode == WrapMode.Loop)
        {
            return;
        }

        AnimationClip lastAnimClip = m_curAnimClip;
        // A new clip is picked when selection is enabled or the current clip is non-looping.
        // Otherwise the same looping clip resumes from its current m_animTime.
        if (m_isAnimSelectionEnabled || (m_curAnimClip != null && m_curAnimClip.wrapMode != WrapMode.Loop))
        {
            m_curAnimClip = m_animClips[CWRandom.Range(0, m_animClips.Length)];

            if (m_curAnimClip == null)
            {
                m_curAnimClip = m_animClips[0];
                if (m_curAnimClip == null)
                    return;
            }

            if (m_curAnimClip.wrapMode == WrapMode.Default)
            {
                m_curAnimClip.wrapMode = animCtrl.wrapMode;
            }

            // Events are rebuilt only when the clip changes. Keeping the same clip keeps its list,
            // whose flags resetAnimEvents cleared if a handler is set.
            if (lastAnimClip != m_curAnimClip)
            {
                collectAnimEvents();
            }

            animCtrl.clip = m_curAnimClip;

            // Looping clips, or any clip when randomStart is set, begin at a random point in the
            // clip; a 2-second clip might start at 1.3. All others start at 0.
            m_animTime = (randomStart || m_curAnimClip.wrapMode == WrapMode.Loop) ? CWRandom.Range(0f, m_curAnimClip.length) : 0f;
        }


        m_isAnimPlaying = true;

        // m_animUseFixedFrameRate was set just above, so the state is fetched here and the first
        // pose is sampled at once.
        if (m_animUseFixedFrameRate)
        {
            m_curAnimState = m_animCtrl[m_curAnimClip.name];
            processAnim();
        }
        else if (m_curAnimClip != null)
        {
            animCtrl.Stop(m_curAnimClip.name);
            AnimationState animState = m_animCtrl[m_curAnimClip.name];
            animState.blendMode = AnimationBlendMode.Blend;
            animState.weight = 1.0f;
            animState.layer = 0;
            animState.time = m_animTime;
            animState.enabled = true;
        }
    }
    private void enableAnimSwitch()
    {
        m_isAnimSelectionEnabled = true;
    }
    public System.Action<int> m_onAnimEvent;

    /// <summary>
    /// Stops the animation, then the spawned effects, then the sound.
    /// </summary>
    public void stop(Animation animCtrl, bool loopOnly = false, bool immediately = false)
    {
        stopAnim(animCtrl, loopOnly, immediately);
        stopFX();
        stopSFX();
    }
    public void stopAnim(Animation animCtrl, bool loopOnly = false, bool immediately = false)
    {
        // Acts only while a clip is playing. A non-immediate stop blocks new clip selection until
        // enableAnimSwitch runs, so a quick replay continues a looping clip.
        if (!m_isAnimPlaying)
            return;

        m_isAnimPlaying = false;

        if (immediately)
        {
            m_isAnimSelectionEnabled = true;
        }
        else
        {
            m_isAnimSelectionEnabled = false;
            CWInvoke(enableAnimSwitch, 1f);
        }

        // This block is for states driven by Unity's own playback. In manual mode, clearing
        // m_isAnimPlaying is enough because processAnim stops sampling.
        if (!m_animUseFixedFrameRate && animCtrl != null && m_animClips.Length > 0 && m_curAnimState != null)
        {
            m_curAnimState.blendMode = AnimationBlendMode.Blend;
            m_curAnimState.weight = 1.0f;
            m_curAnimState.layer = 0;
            m_curAnimState.enabled = false;

            // With loopOnly, Stop is issued only for a looping state; a one-shot state is just
            // disabled above.
            if (loopOnly)
            {
                if (m_curAnimState.wrapMode == WrapMode.Loop)
                {
                    animCtrl.Stop(m_curAnimClip.name);
                }
            }
            else
            {
                animCtrl.Stop(m_curAnimClip.name);
            }
        }
    }

    /// <summary>
    /// Returns 0 when the root has no ParticleSystem or any system loops, which means no timed
    /// destruction. Otherwise it returns the largest duration plus start lifetime: a root of 1+0.5
    /// and a child of 2+1 give 3.
    /// </summary>
    float calcParticleSysLifeTime(GameObject go)
    {
        float res = 0;
        ParticleSystem ps = go.GetComponent<ParticleSystem>();

        if (ps == null || ps.loop)
            return 0;

        res = ps.duration + ps.startLifetime;

        ParticleSystem[] pss = go.GetComponentsInChildren<ParticleSystem>();
        foreach (ParticleSystem ps1 in pss)
        {
            if (ps1.loop)
                return 0;

            float time = ps1.duration + ps1.startLifetime;
            if (time > res)
                res = time;
        }
        return res;
    }

    /// <summary>
    /// Requires a ParticleSystem on the root object.
    /// </summary>
    bool isParticleSysLooped(GameObject go)
    {
        ParticleSystem ps = go.GetComponent<ParticleSystem>();
        if (ps.loop)
            return true;

        ParticleSystem[] pss = go.GetComponentsInChildren<ParticleSystem>();
        foreach (ParticleSystem ps1 in pss)
        {
            if (ps1.loop)
                return true;
        }

        return false;
    }

    public void playFX(Transform trans, bool parenting)
    {
        // A configured spawn transform overrides both the caller's transform and the caller's
        // parenting.
        if(m_spawnTransform!=null){
			trans = m_spawnTransform;
			parenting = m_parenting;
		}
        Transform[] trans1 = { trans };
        playFX(trans1, parenting);
    }
    private Transform m_curTrans = null;

    public void playFX(Transform[] trans, bool parenting)
    {
        if (m_fx == null || trans.Length <= 0 || trans[0] == null)
            return;

        // The lifespan is measured from the first instance that yields a positive value, and later
        // instances reuse it.
        m_fxLifeSpan = 0;

        // Replaces the array, so instances from earlier calls are no longer reached by the stop,
        // kill or positioning methods.
        m_instancedFXs = new GameObject[trans.Length];

        for (int i = 0; i < m_instancedFXs.Length; i++)
        {
            m_instancedFXs[i] = MonoBehaviourExt.Instantiate(m_fx, trans[i].position, trans[i].rotation);
            if (parenting)
            {
                m_instancedFXs[i].transform.parent = trans[i];
            }

            if (m_fxLifeSpan <= 0)
            {
                float fxTimeSpan = calcParticleSysLifeTime(m_instancedFXs[i]);
                if (fxTimeSpan > m_fxLifeSpan)
                {
                    m_fxLifeSpan = fxTimeSpan;
                }
            }

            // With a lifespan of 0, the instance stays until stopFX or killFX removes it.
            if (m_fxLifeSpan > 0)
                Destroy(m_instancedFXs[i], m_fxLifeSpan);
        }

    }

    public void setRot(Vector3 rot)
    {
        if (m_instancedFXs != null && m_instancedFXs.Length > 0)
        {
            for (int i = 0; i < m_instancedFXs.Length; i++)
            {
                m_instancedFXs[i].transform.eulerAngles = rot;
            }
        }
    }

    public void setLookat(Vector3 target, bool immediate = false)
    {
        // immediate aims every DemoFX once now. Otherwise the target is stored and re-applied in
        // each CWLateUpdate with the snap blend.
        if (immediate)
        {
            if (m_instancedFXs != null && m_instancedFXs.Length > 0)
            {
                for (int i = 0; i < m_instancedFXs.Length; i++)
                {
                    DemoFX[] demoFXs = m_instancedFXs[i].GetComponentsInChildren<DemoFX>();
                    if (demoFXs != null)
                    {
                        for (int j = 0; j < demoFXs.Length; j++)
                        {
                            Transform fx = demoFXs[j].transform;
                            fx.LookAt(target, Vector3.forward);
                        }
                    }
                }
            }
        }
        else
        {
            m_useLookAtTarget = true;
            m_lookAtTarget = target;
        }
    }
    void updateLookAt()
    {
        if (m_useLookAtTarget)
        {
            // Runs only after setLookat stored a target, and skips instances that are already
            // destroyed.
            for (int i = 0; i < m_instancedFXs.Length; i++)
            {
                if (m_instancedFXs[i] != null)
                {
                    DemoFX[] demoFXs = m_instancedFXs[i].GetComponentsInChildren<DemoFX>();
                    if (demoFXs != null)
                    {
                        for (int j = 0; j < demoFXs.Length; j++)
                        {
                            Transform fx = demoFXs[j].transform;
                            fx.LookAt(m_lookAtTarget, Vector3.forward);
                            fx.localRotation = Quaternion.Slerp(fx.localRotation, Quaternion.identity, getSnapAngleMult());
                        }
                    }
                }

            }

        }
    }

    public Transform[] getDemoFXTransforms()
    {
        // Reads only the first spawned instance.
        DemoFX[] demoFXs = m_instancedFXs[0].GetComponentsInChildren<DemoFX>();
        Transform[] trans = new Transform[demoFXs.Length];
        for (int j = 0; j < demoFXs.Length; j++)
        {
            trans[j] = demoFXs[j].transform;
        }
        return trans;
    }
    public void stopSFX()
    {
        // Fades the latest sound out over 0.1 seconds.
        if (m_sfxRes != null)
            m_sfxRes.ActingVariation.FadeOutNow(0.1f);
    }
    /// <summary>
    /// Stop and remove all effects.
    /// </summary>
    public void killFX()
    {
        // Entries are nulled after Destroy, so later calls skip them.
        for (int i = 0; i < m_instancedFXs.Length; i++)
        {
            if (m_instancedFXs[i] != null)
            {
                Destroy(m_instancedFXs[i]);
                m_instancedFXs[i] = null;
            }
        }
    }

    /// <summary>
    /// Stop and destroy this component game object and all the effects associated.
    /// </summary>
    public void kill()
    {
        killFX();

        Destroy(this.gameObject);
    }

    public void stopFX()
    {
        // Particles stop emitting, and the object is destroyed after the longest start lifetime so
        // live particles can finish. Lifetimes of 0.8 and 1.5 give a delay of 1.5 seconds.
        // DemoFXBase instances are destroyed at once.
        if (m_sfxRes != null)
            m_sfxRes.SoundPlayed = false;

        for (int i = 0; i < m_instancedFXs.Length; i++)
        {
            if (m_instancedFXs[i] != null)
            {
                ParticleSystem[] psArray = m_instancedFXs[i].GetComponentsInChildren<ParticleSystem>();
                float fadeTime = 0;
                foreach (ParticleSystem ps in psArray)
                {
                    ps.Stop();
                    fadeTime = Mathf.Max(fadeTime, ps.startLifetime);
                }

                DemoFXBase fx = m_instancedFXs[i].GetComponent<DemoFXBase>();
                if (fx != null)
                {
                    Destroy(m_instancedFXs[i]);
                }
                else
                {
                    Destroy(m_instancedFXs[i], fadeTime);
                }
                m_instancedFXs[i] = null;
            }
        }

    }
    protected GameObject[] m_instancedFXs = new GameObject[1];

    public void playSound(Transform trans, bool parenting = true)
    {
        if (m_sound != null && trans != null)
        {
            
            // The sound is chosen by the name of the m_sound object and follows trans. The
            // parenting argument is not used for sound.
            m_sfxRes = MasterAudio.PlaySound3DFollowTransform(m_sound.name, trans);
        }
    }
    public void playSound(Transform[] trans, bool follow = true)
    {
        // Each call overwrites m_sfxRes, so only the last transform's sound is tracked.
        foreach (Transform sound_trans in trans)
            playSound(sound_trans, follow);
    }

    /// <summary>
    /// Play given animation, fx, and sound
    /// </summary>
    /// <returns>Play id.</returns>
    /// <param name="animCtrl">Animation control.</param>
    /// <param name="trans">Transform.</param>
    /// <param name="parenting">If set to <c>true</c> fx instantiated becomes child of trans.</param>
    public int play(Animation animCtrl, Transform trans, bool parenting = false)
    {
        // The caller's transform is stored before substitution so that restart can replay at it.
        m_curTrans = trans;
        m_curParenting = parenting;

        if (m_spawnTransform != null)
        {
            trans = m_spawnTransform;
            parenting = m_parenting;
        }
        Transform[] trans1 = { trans };
        // playAnim runs with its defaults: no random start and no pause at events.
        playAnim(animCtrl);
        playFX(trans1, parenting);
        playSound(trans1[0], parenting);
        m_id = m_idCnt++;
        return id;
    }

    public void setFXPos(Vector3 pos, bool local = true)
    {
        foreach (GameObject instFX in m_instancedFXs)
        {
            if (instFX != null)
            {
                if (local)
                    instFX.transform.localPosition = pos;
                else
                    instFX.transform.position = pos;
            }
        }
    }

    /// <summary>
    /// No spawn-transform substitution happens here, and sound plays only at the first transform.
    /// </summary>
    public int playMulti(Animation animCtrl, Transform[] trans, bool parenting)
    {
        playAnim(animCtrl);
        playFX(trans, parenting);
        playSound(trans[0]);
        m_id = m_idCnt++;
        return id;
    }

    public bool isEmpty()
    {
        // An empty clip array is not null, so it still counts as content.
        if (m_sound == null && m_fx == null && m_animClips == null)
            return true;

        return false;
    }
    public void setDemoFXLength(float l)
    {
        for (int i = 0; i < m_instancedFXs.Length; i++)
        {
            if (m_instancedFXs[i] != null)
            {
                DemoFXBase demoFXBase = m_instancedFXs[i].GetComponent<DemoFXBase>();
                if (demoFXBase != null)
                {
                    demoFXBase.setLength(l);
                }
            }
        }
    }
    public void setShowFx(bool show)
    {
        for (int i = 0; i < m_instancedFXs.Length; i++)
        {
            if (m_instancedFXs[i] != null)
            {
                var demoFXBase = m_instancedFXs[i].GetComponent<DemoFXBase>();
                if (demoFXBase != null)
                {
                    demoFXBase.gameObject.SetActive(show);
                }
            }
        }
    }

    /// <summary>
    /// Spawns fx at trans, using identity rotation when zeroRotation is set. It returns the
    /// instance, or null when either argument is null.
    /// </summary>
    public static GameObject playFXAndDie(GameObject fx, Transform trans, bool zeroRotation = false)
    {
        if (fx != null && trans != null)
        {
            float fxTimeSpan = 0;
            GameObject fxInstance = MonoBehaviourExt.Instantiate(fx, trans.position, zeroRotation ? Quaternion.identity : trans.rotation);
            ParticleSystem ps = fxInstance.GetComponent<ParticleSystem>();
            if (ps != null)
            {
                fxTimeSpan = ps.startLifetime;
                fxTimeSpan += ps.duration;
            }
            ParticleSystem[] pss = fxInstance.GetComponentsInChildren<ParticleSystem>();
            foreach (ParticleSystem ps1 in pss)
            {
                float t = ps1.duration + ps1.startLifetime;
                if (t > fxTimeSpan)
                {
                    fxTimeSpan = t;
                }
            }

            return fxInstance;
        }

        return null;
    }
    public static bool isAvail(StateFX stateFX)
    {
        if (stateFX == null || stateFX.isEmpty())
            return false;

        return true;
    }
    /// <summary>
    /// Mutable copy of one clip event: its time, int parameter and function name, plus the played
    /// flag that updateEvents sets and reset clears.
    /// </summary>
    public class AnimEvent
    {
        public string m_name;
        public float m_time;
        public int m_param;
        public bool m_played;

        public void reset()
        {
            m_played = false;
        }
    }
}
