/*
 * Periodic area-heal skill run by a state machine. While Charging, time accumulates only when the
 * unit is active, unstunned and its vehicle is still; moving, hits, and the start or end of a stun
 * reset the counter. Once the counter passes the recharge time and the unit, or a unit in heal
 * radius, is not intact, Casting deactivates the unit, plays the animation and heals everyone in
 * radius. After the animation's length it returns to Charging. Death cancels that return and parks
 * the machine in Disabled.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[System.Serializable]
[AddComponentMenu("CW/Skills/Wardancer Skill")]
public class WardancerSkill : Skill
{
	public float m_healPercentage = 50;
	public float m_healRadius = 10;
	public float m_recharcgeTimeMin = 5;
	public float m_recharcgeTimeMax = 6;
    /// <summary>
    /// Starts at 1 and is redrawn from the min–max range only when a cast begins, so the first
    /// charge waits 1 rather than a configured value.
    /// </summary>
    private float m_rechargeTime = 1;

    private StateMachine<StateID> m_stateMachine;

	private Unit m_unit;
	private Vehicle m_vehicle;

	private float m_counter;

	private Animation m_skillAnimCtrl;

	private enum StateID
	{
		Idle,
		Charging,
		Casting,
		Disabled
	}

	public WardancerSkill() : base() { }



	void startChargeTimer()
	{
		m_rechargeTime = CWRandom.Range(m_recharcgeTimeMin, m_recharcgeTimeMax);
	}

	void resetCounter()
	{
		m_counter = 0;
	}

	public override void Awake()
	{
		base.Awake();
		m_unit = GetComponent<Unit>();
		m_vehicle = GetComponent<Vehicle>();

		m_unit.m_onHit += onHit;
        m_unit.m_onKilled += onKilled;
        m_unit.m_onStunnedStart += onStunned;
        m_unit.m_onStunnedEnd += onStunnedEnd;

		m_skillAnimCtrl = GetComponent<Animation>();

		resetCounter();
		initStateMachine();
	}

	void initStateMachine()
	{
		if (m_stateMachine == null)
		{
			m_stateMachine = new StateMachine<StateID>();
			m_stateMachine.addState(StateID.Idle, onEnterIdle);
			m_stateMachine.addState(StateID.Charging, onEnterCharging, onUpdateCharging, onLeaveCharging);
			m_stateMachine.addState(StateID.Casting, onEnterCasting, onUpdateCasting, onLeaveCasting);
            m_stateMachine.addState(StateID.Disabled, onEnterDisabled);
		}

		m_stateMachine.changeState(StateID.Charging);
	}

	public void onEnterIdle()
	{

	}

	public void onEnterCharging()
	{
		resetCounter();
	}

	public void onUpdateCharging()
	{
        if (!m_unit.isActive || m_unit.isStunned)
            return;

		// Moving restarts the charge from zero instead of pausing it.
		if (m_vehicle.isMoving)
			m_counter = 0;
		else if (m_counter < m_rechargeTime)
			m_counter += GameController.deltaTime;
		else if (!m_unit.isIntact() || BattleController.instance.anyNonIntactUnitsInRadius(m_unit.position, m_healRadius))
		{
			m_stateMachine.changeState(StateID.Casting);
			startChargeTimer();
		}
	}

	public void onLeaveCharging()
	{

	}

	public void onEnterCasting()
	{
		m_unit.isActive = false;
		playAnim(m_skillAnimCtrl);
		CWInvoke(onWardancerFinished, getAnimDuration());

		onWardancerCast();
	}

    public void onEnterDisabled()
    {
        resetCounter();
    }

	public void onUpdateCasting()
	{

	}

	public void onLeaveCasting()
	{

	}

	public override void CWUpdate()
	{
		base.CWUpdate();
		m_stateMachine.update();
	}

	public void onHit(float damage)
	{
		// Hits reset progress only while Charging; entering Charging resets the counter anyway.
		if (m_stateMachine.currentState == StateID.Charging)
			resetCounter();
	}

	/// <summary>
	/// Plays only the effect and sound; healing already happened in onWardancerCast when Casting
	/// began.
	/// </summary>
	public void onWardancerHealAnimEvent()
	{//called on animation
		Transform t = transform;
		playFX(t, true);
		playSound(t);
	}


    void onKilled()
    {
        CWCancelInvoke(onWardancerFinished);

        enabled = false;
        m_stateMachine.changeState(StateID.Disabled);
    }

    void onStunned()
    {
        resetCounter();
    }

    void onStunnedEnd()
    {
        resetCounter();
    }

	public void onWardancerCast()
	{
		List<Unit> units = BattleController.instance.findUnitsInRadius(m_unit.position, m_healRadius);
        foreach (Unit unit in units)
		{
			// Healing scales with the caster's max HP, not the target's: with m_maxHP 200 and 50
			// percent, each unit in radius gets 100.
			unit.heal(m_unit.m_maxHP * m_healPercentage / 100);
		}
	}

	public void onWardancerFinished()
	{
		m_stateMachine.changeState(StateID.Charging);
		m_unit.isActive = true;
	}
}
