/*
 * Drives a mounted weapon through a state machine that moves it from idle scanning to following a
 * target, warm-up, firing and cool-down, plus disabled, home-base and end-of-battle states. Awake
 * and CWOnFirstFrame subscribe to events from the weapon, its owner, an optional vehicle, rage and
 * the battle controller, then build the machine; CWUpdate ticks it and then applies any rotation
 * that setRotation flagged. Firing takes one of two paths: projectiles launched per muzzle with a
 * timed reload, or launches triggered by shot-animation events counted against the clip. The shot
 * states, the reload callbacks and the animation-event handler share the loaded flag, m_ammoInClip
 * and m_curProjs. Outside events such as death, stun, retreat, deactivation and battle end force
 * state changes.
 */
using UnityEngine;

// Manages the weapon state clock and such stuff
[AddComponentMenu("CW/WeaponController")]
[RequireComponent (typeof(Weapon))]
public class WeaponController : KillableController
{
    /// <summary>
    /// Keys for the states registered in initStateMachine; Initial only routes onward to
    /// OnHomeBase, EndBattle or Idle when it is entered.
    /// </summary>
    public enum StateID
	{
		Initial	= 0,
		Idle,
		FollowTarget,
		TargetLost,
		WarmUp,
		Shot,
        Disabled,
        CoolDown,
        EndBattle,
        OnHomeBase
    }

    /// <summary>
    /// Animation and effect states filled by loadStates; several are tested for null before use, so
    /// a weapon may lack some of them.
    /// </summary>
    protected WeaponState				m_idleWS;
	protected WeaponState				m_warmUpWS;
	protected WeaponState				m_shotWS;
    protected WeaponState               m_rageshotWS;
    /// <summary>
    /// Shot state in current use: m_shotWS normally, m_rageshotWS while raging if one exists.
    /// Timing and anim-event counts are still read from m_shotWS.
    /// </summary>
    protected WeaponState               m_actshotWS;
    protected WeaponState               m_coolDownWS;

    protected UnitState					m_winUS;

	protected TargetingWeaponState		m_targetingWS;
	/// <summary>
	/// Lets setTargetingSound act only on a change, and picks the 5 or 20 degree threshold in
	/// updateChase.
	/// </summary>
	protected bool						m_isTargetingSoundInPlay = false;

	protected Weapon		            m_weapon = null;
    protected Transform                 m_weaponTransform = null;
    protected Vehicle                   m_vehicle = null;
    /// <summary>
    /// Shots left before a reload; in anim-event mode this is the number of shot-animation events
    /// still to come.
    /// </summary>
    private int                         m_ammoInClip = 0;
    /// <summary>
    /// One slot per muzzle holding the last projectile launched from it; trace projectiles stay
    /// here until removed, so updateTrace refills only empty slots.
    /// </summary>
    private Projectile[]                m_curProjs;
    /// <summary>
    /// True while the weapon may fire; cleared by countShot or onShotAnimEvent, and set again by
    /// endReload or endShotAnim.
    /// </summary>
    private bool                        m_loaded = true;
    private bool                        m_active = true;
    /// <summary>
    /// Seconds until the next idle look-around; counted down in updateIdleAnim.
    /// </summary>
    private float                       m_animTime = 0f;

    private bool                        m_hasIdleAnim = false;
    /// <summary>
    /// Stays false from the start of a move until m_waitAfterArrived seconds after arrival;
    /// onUpdateShot blocks vehicle weapons that cannot shoot while moving until it is true again.
    /// </summary>
    private bool                        m_isArrived = true;

    public CWStateMachine<StateID>      m_stateMachine;

	private bool						loaded
	{
		get { return m_loaded; }
		set { m_loaded = value; }
	}

	/// <summary>
	/// Set by setRotation and cleared by updateWeaponRotation once the rotation has been applied.
	/// </summary>
	private bool						m_rotChanged = false;
    /// <summary>
    /// Selects the rage fire rate in countShot.
    /// </summary>
    private bool                        m_isInRageRange = false;
    /// <summary>
    /// In anim-event mode, true while a shot animation runs, so playShot unpauses it instead of
    /// restarting it.
    /// </summary>
    private bool                        m_shotPlaying = false;
	

    public Weapon weapon
	{
		get { return m_weapon; }
	}

    private Killable target
    {
        get { return this.m_weapon.m_target; }
    }

    /// <summary>
    /// Caches components, sizes m_curProjs to the muzzle count and subscribes to owner events.
    /// m_shotWS must already be loaded here, or m_actshotWS stays null and no anim-event hook is
    /// set.
    /// </summary>
    public override void Awake()
    {
        base.Awake();

		m_weapon = GetComponent<Weapon>();
        m_vehicle = GetComponent<Vehicle>();
        m_curProjs = new Projectile[m_weapon.m_muzzleTransforms.Length];

        m_weapon.m_onNewTarget += onNewTarget;
        m_killable.m_onStunnedStart += onImmobiliseStart;
        m_killable.m_onStunnedEnd += onImmobiliseEnd;
        m_killable.m_onActivated += onActivated;
        m_killable.m_onDeactivated += onDeactivated;

        // Arrival tracking is hooked only for vehicles with m_waitForArrive; otherwise m_isArrived
        // stays true.
        if (m_vehicle != null && m_weapon.m_waitForArrive)
        {
            m_vehicle.m_onStartMove += onStartMove;
            m_vehicle.m_onArrived += onArrived;
        }

        if (m_killable is Unit)
        {
            (m_killable as Unit).m_onStartRage += onRageStart;
            (m_killable as Unit).m_onStopRage += onRageEnd;
        }

        m_actshotWS = m_shotWS;
        if (m_shotWS != null)
        {
            m_shotWS.m_onAnimEvent += onShotAnimEvent;
        }

        if (m_rageshotWS != null)
        {
            m_rageshotWS.m_onAnimEvent += onShotAnimEvent;
        }

        // Win-state animation events also reach onShotAnimEvent, which in EndBattle only plays
        // muzzle effects and sound.
        if (m_winUS != null)
        {
            m_winUS.m_onAnimEvent += onShotAnimEvent;
        }
    }

    /// <summary>
    /// Restarts the pending reload at the normal rate, so with m_shotPerSec 2 the weapon reloads
    /// 0.5 s after rage starts.
    /// </summary>
    private void onRageStart()
    {
        m_isInRageRange = true;
        if (m_rageshotWS != null)
        {
            m_actshotWS = m_rageshotWS;
        }

        CWCancelInvoke(endReload);
        CWInvoke(endReload, 1f / m_weapon.m_shotPerSec);
    }

    private void onRageEnd()
    {
        // Idle is entered before m_actshotWS is restored, so any leave handler run by this change
        // still sees the rage shot state.
        m_stateMachine.changeState(StateID.Idle);
        m_isInRageRange = false;
        m_actshotWS = m_shotWS;
    }

    private void OnEnable()
    {
        m_isInRageRange = false;
        m_readyToUpdate = true;
    }

    /// <summary>
    /// Idle look-around runs only with both idle and targeting states, in Editor or Scout mode,
    /// outside freestyle play.
    /// </summary>
    public override void CWOnFirstFrame()
	{
        base.CWOnFirstFrame();

		m_hasIdleAnim = m_idleWS != null && m_targetingWS != null && (BasicSingleton<PlayfieldPlayerController>.instance.mode == PlayfieldPlayerController.Mode.Editor
            || BasicSingleton<PlayfieldPlayerController>.instance.mode == PlayfieldPlayerController.Mode.Scout) && !Singleton<GameController>.instance.isFreestyle();
		if (m_hasIdleAnim)
		{
            m_weapon.m_updateIdleTarget = true;
        }

		if (m_targetingWS != null)
        {
            // Targeting weapons start at localRot 90; updateWeaponRotation subtracts 90, so the
            // targeting animation starts at 0. The first muzzle is the source used by
            // setTargetingSound.
            m_weapon.localRot = 90f;

        m_weaponTransform = weapon.m_muzzleTransforms[0];
        
		}
		m_weapon.mountedOn.m_onTargetKilled		+= onTargetKilled;
		m_weapon.mountedOn.m_onKilled			+= onKilled;

        // Any owner that is not a building is cast to Unit here to receive retreat events.
        if (!m_weapon.isMountedOnBuilding)
        {
            Unit u = (Unit)m_weapon.mountedOn;
            u.m_onRetreat += onRetreat;
        }

        BasicSingleton<BattleController>.instance.m_onBattleFinished += onBattleFinished;

        // Clip size is the number of shot-animation events in anim-event mode (which needs
        // m_shotWS), otherwise m_ammoPerClip.
        m_ammoInClip = m_weapon.m_useShotAnimEvents ? m_shotWS.animEvents.Count : m_weapon.m_ammoPerClip;

        initStateMachine();
    }



    /// <summary>
    /// Applies a flagged rotation. Targeting weapons drive the targeting animation with localRot -
    /// 90. Other weapons set the transform yaw to rootRot - localRot, for example 200 - 90 = 110.
    /// </summary>
    void updateWeaponRotation()
    {
        if (m_rotChanged)
        {
            if (m_targetingWS != null)
            {
                m_targetingWS.set(m_animCtrl, m_weapon.localRot - 90f, m_weapon.localVertRot);
                m_weapon.m_rotation.Set(m_weapon.localRot - 90f, m_weapon.localVertRot);
            }
            else
            {
                transform.eulerAngles = new Vector3(transform.eulerAngles.x, m_weapon.rootRot - m_weapon.localRot, transform.eulerAngles.z);
                m_weapon.m_rotation.Set(m_weapon.rootRot, 0f);
            }
            m_rotChanged = false;
        }
    }

	public override void CWUpdate()
	{
        // The state update runs first so that a chase step in it flags a rotation that is applied
        // in the same frame; dead owners skip the rotation.
        m_stateMachine.update();

        if (m_killable.isAlive)
        {
            updateWeaponRotation();
        }
    }

    public override void CWLateUpdate()
    {
    }

	float getBaseRotation()
	{
		return (m_vehicle == null) ? 0f : m_vehicle.m_rotationOffset;
	}

	void initStateMachine()
	{
		// Builds the machine only once; a second call only logs a message. Idle and CoolDown
		// register their weapon states with addState.
		if(m_stateMachine == null)																	// New instance ?
		{
			m_stateMachine = new CWStateMachine<StateID>(this);
			m_stateMachine.addState(StateID.Initial,		onEnterInitial);							// Init
			m_stateMachine.addState(StateID.Idle,			onEnterIdle,			onUpdateIdle,			onLeaveIdle,			m_idleWS);
			m_stateMachine.addState(StateID.FollowTarget,	onEnterFollowTarget,	onUpdateFollowTarget,	onLeaveFollowTarget);
			m_stateMachine.addState(StateID.TargetLost,		onEnterTargetLost,		onUpdateTargetLost,		onLeaveTargetLost);
			m_stateMachine.addState(StateID.WarmUp,			onEnterWarmUp,			onUpdateWarmUp,			onLeaveWarmUp);
			m_stateMachine.addState(StateID.Shot,			onEnterShot,			onUpdateShot,			onLeaveShot);
            m_stateMachine.addState(StateID.CoolDown,       onEnterCoolDown,        onUpdateCoolDown,       onLeaveCoolDown,        m_coolDownWS);
            m_stateMachine.addState(StateID.Disabled,       onEnterDisabled,        onUpdateDisabled,       onLeaveDisabled);
            m_stateMachine.addState(StateID.EndBattle,      onEnterEndBattle,       onUpdateEndBattle);
            m_stateMachine.addState(StateID.OnHomeBase,     onEnterOnHomebase,      onUpdateHomebase);
            
            // Entering Initial runs onEnterInitial, which immediately routes to the real starting
            // state.
            m_stateMachine.changeState(StateID.Initial);
		}
		else
		{
			Debug.Log("----------Szolj Bodonak! MOST!!!!!!!!!!!!!!!!!!!!!!");
		}
	}

    private void onEnterOnHomebase()
    {
        if (m_hasIdleAnim)
        {
            // Picks a random delay first; startNewIdleAnim then starts the first look-around.
            m_animTime = Random.Range((m_idleWS as IdleWeaponState).m_timeBetweenIdleAnimsMin, (m_idleWS as IdleWeaponState).m_timeBetweenIdleAnimsMax);
            startNewIdleAnim();
        }
    }

    private void onUpdateHomebase()
    {
        // Look-around on the home base is applied only to weapons mounted on buildings.
        if (m_hasIdleAnim && m_weapon.isMountedOnBuilding)
        {
            updateIdleAnim();
            updateChase();
        }
    }

    public override void OnDisable()
    {
        base.OnDisable();
    }

    private void stopShotAnim()
    {
        // Building-mounted anim-event weapons keep their shot animation; otherwise the active shot
        // state stops it.
        if (m_actshotWS == null || (weapon.isMountedOnBuilding && weapon.m_useShotAnimEvents))
        {
            return;
        }
        m_actshotWS.stopAnim(m_animCtrl);
    }

	void onEnterInitial()
    {
        // A peeking player sees weapons on their home base; all other cases end in Idle.
        if (BasicSingleton<PlayfieldPlayerController>.instance.isPeeking())
        {
            m_stateMachine.changeState(StateID.OnHomeBase);
        }
        else
        {
            if (weapon.isMountedOnBuilding)
            {
                AlertTargetMarker marker = BasicSingleton<Playfield>.instance.alertTargetMarker;
                if (marker != null)
                {
                    // Faces the alert marker. Atan2(x, y) measures from +y, so a direction of (1,
                    // 0) gives 90 degrees and (0, -1) gives 180.
                    Vector2 pos = new Vector2(marker.transform.position.x, marker.transform.position.z);
                    Vector2 dir = (pos - weapon.mountedOn.position).normalized;
                    float angle = Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg;
                    setRotation(angle);
                    weapon.targetRotation = angle;
                    updateWeaponRotation();
                }
                else
                {
                    weapon.targetRotation = 180f;
                }

                // Buildings entering during Eval or CloseBattle pass through EndBattle; the change
                // to Idle that follows still runs after it.
                if (BasicSingleton<BattleController>.instance != null)
                {
                    if ((BasicSingleton<BattleController>.instance.currentState == BattleController.StateID.Eval || BasicSingleton<BattleController>.instance.currentState == BattleController.StateID.CloseBattle))
                    {
                        m_stateMachine.changeState(StateID.EndBattle);
                    }
                }
            }
            m_stateMachine.changeState(StateID.Idle);
        }
    }
	
	void onEnterIdle()
    {
    }

    /// <summary>
    /// Picks a random look direction near rootRot. The offset has a random sign; a sum outside 90
    /// to 270 is mirrored to rootRot - offset, then clamped. Example: rootRot 250 and offset 40
    /// give 290, so the result is 210. A point 30 units from the mount in that direction becomes
    /// detectedPos.
    /// </summary>
    private void startNewIdleAnim()
    {
        IdleWeaponState idleW = (m_idleWS as IdleWeaponState);
        float newRotTarget = Random.Range(idleW.m_towerRotMin, idleW.m_towerRotMax);

        if (Random.value >= 0.5)
        {
            newRotTarget = -newRotTarget;
        }

        float targetOffset = newRotTarget + m_weapon.rootRot;

        if (targetOffset >= 270 || targetOffset <= 90)
        {
            newRotTarget = m_weapon.rootRot - newRotTarget;
        }
        else
        {
            newRotTarget = targetOffset;
        }

        newRotTarget = Mathf.Clamp(newRotTarget, 90f, 270f);
        m_animTime = Random.Range(idleW.m_timeBetweenIdleAnimsMin, idleW.m_timeBetweenIdleAnimsMax);

        Vector2 v = new Vector2(0f, 30);
        MathUtil.rotate(newRotTarget, ref v);
        v += weapon.mountedOn.position;
        weapon.detectedPos = v;
    }
	
	void updateIdleAnim()
    {
        // The timer runs only while weapon.isTargetInLOS holds for the current aim point.
        if (this.m_hasIdleAnim && weapon.isTargetInLOS)
        {
            this.m_animTime -= GameController.deltaTime;
            if (this.m_animTime <= 0f)
            {
                this.startNewIdleAnim();
            }
        }
    }

	void onUpdateIdle()
	{
        // Units that are not visible stay in Idle and only keep turning.
        bool forceStopFire = m_killable is Unit && !(m_killable as Unit).isVisible;
        if (m_weapon.isTargetInRange && !forceStopFire)
        {
            m_stateMachine.changeState(StateID.FollowTarget);
		}
		else
		{
			bool hasMove = updateChase();
        }
	}
	
	void onLeaveIdle()
	{
    }

    void onEnterFollowTarget()
    {
    }

    void onUpdateFollowTarget()
	{
        // Returns to Idle when the target is out of range or the unit is hidden; moves to WarmUp
        // only when aimed within tolerance and loaded.
        bool forceStopFire = m_killable is Unit && !(m_killable as Unit).isVisible;
        updateChase();
        if (!m_weapon.isTargetInRange || forceStopFire)
        {
            m_stateMachine.changeState(StateID.Idle);
        }
		else if (m_weapon.isTargetInLOSWithTolerance && loaded)
        {
            m_stateMachine.changeState(StateID.WarmUp);
		}
	}
	
	void onLeaveFollowTarget()
	{
	}
	
	/// <summary>
	/// Plays the warm-up and schedules endWarmUp after its duration; without a warm-up state it
	/// switches to Shot inside this enter handler.
	/// </summary>
	void onEnterWarmUp()
    {
        if (m_warmUpWS != null)
		{
            if (m_vehicle != null && !m_vehicle.isMoving)
			{
                m_warmUpWS.play(m_animCtrl, transform);
            }
			else
			{
                m_warmUpWS.play(m_animCtrl, transform);
            }
            CWInvoke(endWarmUp, m_warmUpWS.getAnimDuration());
		}
		else
		{
            endWarmUp();
        }
    }
	
	void onUpdateWarmUp()
	{
        updateChase();
    }
	
	void onLeaveWarmUp()
	{
        // Cancels a pending endWarmUp so a WarmUp left early cannot jump into Shot later.
        CWCancelInvoke(endWarmUp);
	}
	
	public void endWarmUp()
	{
        m_stateMachine.changeState(StateID.Shot);
	}
	
	/// <summary>
	/// Silences the targeting sound. For non-event weapons, trace weapons start their effect here,
	/// using FX and sound only on a moving vehicle; looped shots also start once here, while
	/// non-looped shots are played per volley by updateShot.
	/// </summary>
	void onEnterShot()
    {
        if (m_targetingWS != null)
        {
            setTargetingSound(false);
        }

        if (m_weapon.m_muzzleTransforms.Length > 0 && !m_weapon.m_useShotAnimEvents)
        {
            if (m_weapon.projectile.m_type == Projectile.Type.Trace)
            {
                if (m_vehicle != null && m_vehicle.isMoving)
                {
                    m_actshotWS.playFX(m_weapon.m_muzzleTransforms, true);
                    m_actshotWS.playSound(m_weapon.m_muzzleTransforms[0], true);
                }
                else
                {
                    m_actshotWS.playMulti(m_animCtrl, m_weapon.m_muzzleTransforms, m_shotWS.m_parenting);
                }
            }
            else if (m_actshotWS.isAnimLooped())
            {
                m_actshotWS.playMulti(m_animCtrl, m_weapon.m_muzzleTransforms, m_shotWS.m_parenting);
            }
        }
        ShakerTrigger.shake(transform, m_stateMachine.currentState);
    }

    /// <summary>
    /// Removes at least one round. In anim-event mode an empty clip reloads after the animation
    /// tail past the last event: a 2.0 s animation with its last event at 1.5 s gives 0.5 s.
    /// Otherwise the weapon is always unloaded: with no clip reload time or ammo left the delay is
    /// 1/rate (4 shots/s gives 0.25 s), an empty clip waits m_clipReloadTime, and a negative reload
    /// time falls back to the rate.
    /// </summary>
    void countShot(int shotNum)
    {
        m_ammoInClip -= System.Math.Max(1, shotNum);

        if (weapon.m_useShotAnimEvents)
        {
            if (m_ammoInClip <= 0)
            {
                loaded = false;
                float time = m_shotWS.getAnimDuration() - m_shotWS.animEvents[m_shotWS.animEvents.Count - 1].m_time;
                CWInvoke(endReload, time);
            }
        }
        else
        {
            loaded = false;

            if (m_weapon.m_clipReloadTime == 0 || m_ammoInClip > 0)
            {
                CWInvoke(endReload, 1f / (m_isInRageRange ? m_weapon.m_shotPerSecRage : m_weapon.m_shotPerSec));
            }
            else if (m_weapon.m_clipReloadTime > 0)
            {
                CWInvoke(endReload, m_weapon.m_clipReloadTime);
            }
            else
            {
                CWInvoke(endReload, 1f / (m_isInRageRange ? m_weapon.m_shotPerSecRage : m_weapon.m_shotPerSec));
            }
        }
    }

    /// <summary>
    /// Aims level at muzzle height. For a building with an obstacle the aim point is the muzzle
    /// itself if it lies inside the attackable polygon, else where the muzzle-to-centre line
    /// crosses it, else the building position. Other targets use the attack transform or
    /// attackHitPos.
    /// </summary>
    private Vector3 setupTargetPos(Transform muzzleTransform, Killable target)
    {
        Vector3 targetPos = new Vector3();
        Vector2 muzzlePosition2D = new Vector2(muzzleTransform.position.x, muzzleTransform.position.z);

        if (target is Building)
        {
            Building building = (Building)target;

            if (building.m_playfieldObstacle != null)
            {
                Vector2 intersectingPoint;
                Vector2 buildingPos = target.position;

                if (MathUtil.isPointInPoly(building.attackablePoly, muzzlePosition2D))
                {
                    targetPos.Set(muzzlePosition2D.x, muzzleTransform.position.y, muzzlePosition2D.y);
                }
                else
                {
                    if (MathUtil.polyVsLineIntersection(building.attackablePoly, muzzlePosition2D, buildingPos, out intersectingPoint))
                    {
                        targetPos.Set(intersectingPoint.x, muzzleTransform.position.y, intersectingPoint.y);
                    }
                    else
                    {
                        targetPos.Set(target.getTransform().position.x, muzzleTransform.position.y, target.getTransform().position.z);
                    }
                }
            }
            else
            {
                targetPos.Set(target.getTransform().position.x, muzzleTransform.position.y, target.getTransform().position.z);
            }
        }
        else
        {
            return m_weapon.m_attackTransform != null ? m_weapon.m_attackTransform.position : new Vector3(m_weapon.attackHitPos.x, muzzleTransform.position.y, m_weapon.attackHitPos.y);
        }

        return targetPos;
    }
    /// <summary>
    /// Launches only into empty muzzle slots, so each trace persists until it is removed; building
    /// targets get a per-muzzle point, others follow the attack transform.
    /// </summary>
    void updateTrace()
    {


        {
            for (int i = 0; i < m_weapon.m_muzzleTransforms.Length; ++i)
            {
                if (m_curProjs[i] == null)
                {
                    if (target is Building)
                    {
                        Vector3 targetPos = setupTargetPos(m_weapon.m_muzzleTransforms[i], target);

                        m_curProjs[i] = m_weapon.launchProjectile(targetPos, i);
                    }
                    else
                    {
                        m_curProjs[i] = m_weapon.launchProjectile(weapon.m_attackTransform, i);
                    }
                }
            }
        }
    }

    /// <summary>
    /// When not on a moving vehicle, non-event weapons play the full shot. Event weapons start the
    /// animation only at a clip boundary (ammo full or empty) and otherwise unpause it. On a moving
    /// vehicle, only non-event weapons play FX and sound.
    /// </summary>
    void playShot()
    {
        if (m_vehicle == null || !m_vehicle.isMoving)
        {
            if (!m_weapon.m_useShotAnimEvents)
            {
                m_actshotWS.playMulti(m_animCtrl, m_weapon.m_muzzleTransforms, m_shotWS.m_parenting);
            }
            else
            {
                if (!m_shotPlaying && (m_ammoInClip <= 0 || m_ammoInClip == m_shotWS.animEvents.Count))
                {
                    m_shotPlaying = true;
                    m_actshotWS.playAnim(m_animCtrl, false, true);
                }
                else
                {
                    m_actshotWS.paused = false;
                }
            }
        }
        else if (!m_weapon.m_useShotAnimEvents)
        {
            m_actshotWS.playFX(m_weapon.m_muzzleTransforms, m_shotWS.m_parenting);
            m_actshotWS.playSound(m_weapon.m_muzzleTransforms);
        }
    }

    /// <summary>
    /// Fires one projectile per muzzle and counts them all as one volley. A non-looped shot then
    /// plays and hands over to CoolDown, while a looped shot stays in Shot.
    /// </summary>
    void updateShot()
    {
        for (int i = 0; i < m_weapon.m_muzzleTransforms.Length; ++i)
        {
            Vector3 targetPos = setupTargetPos(m_weapon.m_muzzleTransforms[i], target);

            m_curProjs[i] = m_weapon.launchProjectile(targetPos,i);
        }

        countShot(m_weapon.m_muzzleTransforms.Length);

        if (!m_actshotWS.isAnimLooped())
        {
            playShot();
            m_stateMachine.changeState(StateID.CoolDown);
        }
    }

    void vehicleFinallyArrived()
    {
        m_isArrived = true;
    }

    void onStartMove()
    {
        m_isArrived = false;
    }

    /// <summary>
    /// A new arrival restarts the wait, so firing resumes only m_waitAfterArrived seconds after the
    /// latest arrival.
    /// </summary>
    void onArrived()
    {
        m_isArrived = false;
        CWCancelInvoke(vehicleFinallyArrived);
        CWInvoke(vehicleFinallyArrived, weapon.m_waitAfterArrived);
    }

    /// <summary>
    /// Keeps turning even when it cannot fire. A hidden owner, or a vehicle weapon still waiting
    /// for arrival, skips firing this frame.
    /// </summary>
    void onUpdateShot()
    {
		updateChase();
        if (!m_killable.isVisible)
        {
            return;
        }

        if (!m_weapon.m_canShootWhileMoving && !m_weapon.isMountedOnBuilding && !m_isArrived)
        {
            return;
        }

        if (m_weapon.m_target != null && m_weapon.isTargetInLOSWithTolerance && m_weapon.isTargetInRange)
		{
            if (loaded)
            {
                if (!m_weapon.m_useShotAnimEvents)
                {
                    if (m_weapon.projectile.m_type == Projectile.Type.Trace)
                    {
                        updateTrace();
                    }
                    else
                    {
                        updateShot();
                    }
                }
                else
                {
                    playShot();
                }
            }
            else if (!m_actshotWS.isAnimLooped() && m_weapon.projectile.m_type != Projectile.Type.Trace)
            {
                m_stateMachine.changeState(StateID.FollowTarget);
            }
		}
        else
        {
            m_stateMachine.changeState(StateID.CoolDown);
        }
    }

    /// <summary>
    /// Stops and kills live trace projectiles unless a unit-mounted weapon still has its target in
    /// tolerance and range. For building-mounted weapons the flag is never set, so their traces are
    /// always cleared here.
    /// </summary>
    void removeTraceProjectiles()
    {
        if (m_curProjs != null && m_weapon.projectile != null && m_weapon.projectile.m_type == Projectile.Type.Trace)
        {
            bool isTargetOnLOSAndInRange = false;

            if (m_weapon.isMountedOnBuilding)
            {
                BasicSingleton<BattleController>.instance.anyUnitInRange(m_killable.position, m_weapon.m_fireRangeMin, m_weapon.m_fireRangeMax);
            }
            else if (m_killable.target != null && m_weapon.isTargetInLOSWithTolerance && m_weapon.isTargetInRange)
            {
                isTargetOnLOSAndInRange = true;
            }

            if (!isTargetOnLOSAndInRange)
            {
                for (int i = 0; i < m_curProjs.Length; ++i)
                {
                    if (m_curProjs[i] != null)
                    {
                        // Detaches each projectile before stopping it, then frees the slot for a
                        // later launch.
                        m_curProjs[i].transform.parent = null;
                        m_curProjs[i].stop();
                        m_curProjs[i].kill();
                        m_curProjs[i] = null;
                    }

                }
            }
        }
    }

    /// <summary>
    /// Kills trace projectiles without checking the target and without calling stop.
    /// </summary>
    void killProjectiles()
    {
        if (m_weapon == null)
        {
            return;
        }

        if (m_curProjs != null && m_weapon.projectile.m_type == Projectile.Type.Trace)
        {
            for (int i = 0; i < m_curProjs.Length; ++i)
            {
                if (m_curProjs[i] != null)
                {
                    m_curProjs[i].transform.parent = null;
                    m_curProjs[i].kill();
                    m_curProjs[i] = null;
                }
            }
        }
    }

    void onLeaveShot()
    {
        // Unit-mounted weapons leave with the clip refilled to the shot-animation event count.
        if (!m_weapon.isMountedOnBuilding)
        {
            m_shotPlaying = false;
            m_ammoInClip = m_shotWS.animEvents.Count;
        }

        // Looped animations or effects and trace weapons would keep running, so the muzzles'
        // sounds are stopped through MasterAudio and the animation, FX and SFX are ended.
        if (m_actshotWS.isAnimLooped() || m_actshotWS.isFXLooped() || weapon.projectile.m_type == Projectile.Type.Trace)
        {
            foreach (Transform t in m_weapon.m_muzzleTransforms)
            {
                DarkTonic.MasterAudio.MasterAudio.StopAllSoundsOfTransform(t);
            }
            if (m_actshotWS.isAnimLooped())
            {
                m_actshotWS.stopAnim(m_animCtrl);
            }
            m_actshotWS.killFX();
            m_actshotWS.stopSFX();
        }

        removeTraceProjectiles();
    }

	void onEnterCoolDown()
    {
        // Waits for the cool-down animation's duration when there is one; otherwise it leaves
        // CoolDown immediately.
        if (m_coolDownWS != null)
		{
            CWInvoke(endCoolDown, m_coolDownWS.getAnimDuration());
		}
		else
		{
            endCoolDown();
        }
    }

	void onUpdateCoolDown()
	{
        updateChase();
    }

	void onLeaveCoolDown()
	{
        CWCancelInvoke(endCoolDown);
    }

	void endCoolDown()
	{
		// Returns to FollowTarget when a target remains, otherwise to Idle.
		m_stateMachine.changeState(target == null ? StateID.Idle : StateID.FollowTarget);
	}

    void onEnterDisabled()
    {
        // Clearing the target stops the weapon from aiming at or firing on it while disabled.
        m_active = false;
        m_weapon.setTarget(null);
    }

    void onUpdateDisabled()
    {
    }

	void onLeaveDisabled()
	{
    }

    void loadClip()
    {
        m_ammoInClip = weapon.m_useShotAnimEvents ? m_shotWS.animEvents.Count : weapon.m_ammoPerClip;
    }

    void endReload()
    {
        loaded = true;
        loadClip();
    }

    /// <summary>
    /// Like endReload, but also ends the anim-event shot so the next clip restarts the animation.
    /// </summary>
    void endShotAnim()
    {
        loaded = true;
        m_shotPlaying = false;
        loadClip();
        m_actshotWS.stopAnim(m_animCtrl);
    }

    void onEnterTargetLost()
	{
	}
	
	void onUpdateTargetLost()
	{
	}
	
	void onLeaveTargetLost()
	{
	}

    /// <summary>
    /// In EndBattle an event only plays muzzle FX and sound. Otherwise it fires that barrel only
    /// with a target, in Shot or FollowTarget, aimed within tolerance; the last round schedules
    /// endShotAnim after the animation tail. In all other cases the last anim event is reset and
    /// nothing is launched.
    /// </summary>
    public void onShotAnimEvent(int barrelIndex)
    {
        if (m_stateMachine.currentState == StateID.EndBattle)
        {
            m_actshotWS.playFX(m_weapon.m_muzzleTransforms[barrelIndex], m_shotWS.m_parenting);
            m_actshotWS.playSound(m_weapon.m_muzzleTransforms[barrelIndex],true);
            return;
        }

        if (target != null && (m_stateMachine.currentState == StateID.Shot || m_stateMachine.currentState == StateID.FollowTarget) && m_weapon.isTargetInLOSWithTolerance)
        {
            m_ammoInClip--;
            if (m_ammoInClip <= 0)
            {
                loaded = false;
                float time = m_shotWS.getAnimDuration() - m_shotWS.animEvents[m_shotWS.animEvents.Count - 1].m_time;
                CWInvoke(endShotAnim, time);
            }
            m_actshotWS.paused = false;
            m_actshotWS.playFX(m_weapon.m_muzzleTransforms[barrelIndex], m_shotWS.m_parenting);
            m_actshotWS.playSound(m_weapon.m_muzzleTransforms[barrelIndex], true);
            Vector3 targetPos = setupTargetPos(m_weapon.m_muzzleTransforms[barrelIndex], target);
            m_curProjs[barrelIndex] = m_weapon.launchProjectile(targetPos, barrelIndex);
        }
        else
        {
            m_actshotWS.resetLastAnimEvent();
        }
    }
	

	public override void loadStates()
	{
		m_idleWS			=	this.loadState<IdleWeaponState>();
		m_warmUpWS			=	this.loadState<WarmUpWeaponState>();
		m_shotWS			=	this.loadState<ShotWeaponState>();
        m_rageshotWS        =   this.loadState<RageShotWeaponState>();
        m_coolDownWS        =   this.loadState<CoolDownWeaponState>();
		m_targetingWS		=	this.loadState<TargetingWeaponState>();
        m_winUS             =   this.loadState<WinUnitState>();
    }

	/// <summary>
	/// Does nothing without a targeting state or when the sound is already in the requested state.
	/// </summary>
	void setTargetingSound(bool play)
	{
		if(m_targetingWS == null)
			return;

		if(m_isTargetingSoundInPlay == play)
			return;
		
		m_isTargetingSoundInPlay = play;
		
		if(play)
		{
			m_targetingWS.playSound(m_weaponTransform, true);
		}
		else
		{
			m_targetingWS.stopSFX();
		}
	}
	
	/// <summary>
	/// Turns toward targetRotation by at most m_rotateSpeed * deltaTime, capped by the remaining
	/// angle: 90 deg/s at 0.02 s gives 1.8 degrees, or 1 degree if only 1 remains. MoveTowardsAngle
	/// takes the shorter way around. The vertical axis uses the same speed.
	/// </summary>
	bool updateChase()
	{
		m_rotChanged = false;
		
		float angle = m_weapon.angleToTarget;
        float targetRot = m_weapon.targetRotation;
        targetRot = MathUtil.clampAngle(targetRot, 0f, 360f);

        float currentRootRot = m_weapon.weaponRotation;
        currentRootRot  = MathUtil.clampAngle(currentRootRot, 0f, 360f);

        float naturalTurnDelta = m_weapon.m_rotateSpeed * GameController.deltaTime; // The delta angle between the current angle and the target angle
		if (naturalTurnDelta > angle)
		{
			naturalTurnDelta = angle;
		}

        float angleRest = Mathf.MoveTowardsAngle(currentRootRot, targetRot, naturalTurnDelta);
        
        setRotation(angleRest);

        float vertAngleToTarget = m_weapon.vertangleToTarget;
        float targetVertRot = m_weapon.targetVerticalRotation;
        targetVertRot = MathUtil.clampAngle(targetVertRot, 0f, 360f);

        float currentVertRot = m_weapon.localVertRot;
        currentVertRot = MathUtil.clampAngle(currentVertRot, 0f, 360f);

        float naturalVertTurnDelta = m_weapon.m_rotateSpeed * GameController.deltaTime; // The delta angle between the current angle and the target angle
        if (naturalVertTurnDelta > vertAngleToTarget)
        {
            naturalVertTurnDelta = vertAngleToTarget;
        }

        m_weapon.localVertRot = Mathf.MoveTowardsAngle(currentVertRot, targetVertRot, naturalVertTurnDelta);




        // Hysteresis: the sound starts at 20 degrees or more and stops only below 5 once playing.
        // Both branches return true.
        if (angle < (m_isTargetingSoundInPlay ? 5 : 20))
		{
			setTargetingSound(false);
			return true;
		}
		else
		{
		    setTargetingSound(true);
		    return true;
        }
	}
	
	/// <summary>
	/// Always records rootRot. Targeting weapons store localRot relative to the mount's yaw (rot
	/// 200 with yaw 30 gives 170); other weapons are flagged only on a vehicle that is not moving.
	/// </summary>
	void setRotation(float rot)
	{
        if (m_targetingWS != null)
		{
            m_rotChanged = true;
            m_weapon.localRot = rot - m_weapon.mountedOn.transform.rotation.eulerAngles.y;
        }
        else if (m_vehicle != null && !m_vehicle.isMoving)
        {
            m_rotChanged = true;
        }

        m_weapon.rootRot = rot;
	}
	
	void onNewTarget(Killable target)
    {
	}
	
	void onTargetKilled()
	{
	}
	
	/// <summary>
	/// Stops the shot animation if dying while firing or following, then disables the weapon and
	/// silences the targeting loop.
	/// </summary>
	void onKilled()
	{
        if (m_stateMachine.currentState == StateID.Shot || m_stateMachine.currentState == StateID.FollowTarget)
        {
            stopShotAnim();
        }
        m_stateMachine.changeState(StateID.Disabled);

        setTargetingSound(false);
    }

	/// <summary>
	/// Retreat, stun and deactivation all disable the weapon; the end of a stun and reactivation
	/// return it to Idle.
	/// </summary>
	void onRetreat(Vector2 pos)
	{
        m_stateMachine.changeState(StateID.Disabled);
    }

    public void onImmobiliseStart()
    {
        m_stateMachine.changeState(StateID.Disabled);
    }

    public void onImmobiliseEnd()
    {
        m_stateMachine.changeState(StateID.Idle);
    }

    void onActivated()
    {
        m_stateMachine.changeState(StateID.Idle);
    }

    void onDeactivated()
    {
        m_stateMachine.changeState(StateID.Disabled);
    }

    public void onBattleFinished()
    {
        // Battle end switches the weapon to EndBattle, which clears its target.
        m_stateMachine.changeState(StateID.EndBattle);
    }

    void onEnterEndBattle()
    {
        weapon.setTarget(null);
    }

    /// <summary>
    /// Applies rotation directly as well as in CWUpdate, which skips it once the owner is dead.
    /// </summary>
    void onUpdateEndBattle()
    {
        updateChase();
        updateWeaponRotation();
    }

    void OnDrawGizmos()
    {
    }
}
