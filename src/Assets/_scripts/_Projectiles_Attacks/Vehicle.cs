/*
 * Drives a unit's movement through Start, Move and Stop states. Each state is a VehicleState
 * component found on the object or its children, and each switch plays that state's animation,
 * effects and sound. setPath enters Start; after Start's animation duration, endStartMove switches
 * to Move and raises m_onStartMove. Arrival, or stop while moving, enters Stop and raises
 * m_onArrived after that state's animation. The mode property retunes speed for Retreat and
 * knockback for Stunned, which CWLateUpdate then applies. CWLateUpdate also sets tread animation
 * speeds from how far the vehicle moved and turned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("CW/Vehicle")]
public class Vehicle : PathfinderAgent
{
	public enum Mode
	{
		Normal,
		Stunned,
		Retreat
	}

	public enum StateID
	{
		Start,
		Move,
		Stop,
		None
	}

	/// <summary>
	/// Scales both max speed and rotation speed in Retreat mode.
	/// </summary>
	public float m_retreatSpeedMultiplier = 2f;

	public int m_attackLinesNum = 1;

	public float m_attackLineSpacing = 1f;

	public float m_attackLineDispersion;

	private bool m_hasTreads;

	private AnimationState m_LTreadAnimState;

	private AnimationState m_RTreadAnimState;

	private Unit m_unit;

	[HideInInspector]
	public bool m_justDeployed = true;

	/// <summary>
	/// None until the first setState, which skips teardown of a previous state while None.
	/// </summary>
	public Vehicle.StateID m_currentState = Vehicle.StateID.None;

	/// <summary>
	/// Filled in Awake with three entries. A value may be null when its component is missing, which
	/// setState checks.
	/// </summary>
	public Dictionary<Vehicle.StateID, VehicleState> m_states = new Dictionary<Vehicle.StateID, VehicleState>();

	public AnimationClip[] m_movingAnims;

	/// <summary>
	/// Knockback speed. CWLateUpdate decays it and zeroes it once it falls to 1 or below.
	/// </summary>
	private float m_pushSpeed;

	public UnitInfoDialog.DisplaySpeedRange m_displayRange;

	private Vehicle.Mode m_mode;

	/// <summary>
	/// Saved on every change so onStunnedEnd can restore the mode from before the stun.
	/// </summary>
	private Vehicle.Mode m_oldMode;

	private bool m_isMoving;

	protected Animation m_animCtrl;

	private bool m_retreating;

	public event Action m_onArrived;

	public event Action m_onStartMove;

	public Vehicle.Mode mode
	{
		get
		{
			return this.m_mode;
		}
		set
		{
			// Setting the same mode is a no-op, so m_oldMode is not overwritten.
			if (this.m_mode == value)
			{
				return;
			}
			this.m_oldMode = this.m_mode;
			this.m_mode = value;
			switch (value)
			{
			case Vehicle.Mode.Normal:
				this.m_curMaxSpeed = this.m_maxSpeed;
				break;
			case Vehicle.Mode.Retreat:
			{
				// Retreat ignores valid-area limits and avoidance offset, and swaps in the retreat
				// clips. It forces a Move restart so those clips play.
				this.m_restrictToValidAreas = false;
				this.m_obstacleAvoidanceOffset = 0f;
				MovingVehicleState state = (MovingVehicleState)this.m_states[Vehicle.StateID.Move];
				state.stopAnim(this.m_animCtrl, false, true);
				if (state.m_retreatAnimations.Length > 0)
				{
					state.m_animClips = state.m_retreatAnimations;
					this.setState(Vehicle.StateID.Move, null, true);
				}
				// For example, a max speed of 4 with the default multiplier of 2 gives 8.
				this.m_curMaxSpeed = this.m_maxSpeed * this.m_retreatSpeedMultiplier;
				this.m_curRotationSpeed = this.m_rotationSpeed * this.m_retreatSpeedMultiplier;
				break;
			}
			case Vehicle.Mode.Stunned:
				this.stop();
				// For example, a push power of 10 on a mass of 2 gives 5, above the threshold of
				// 1, so the knockback is applied.
				this.m_pushSpeed = this.m_unit.m_hitPushPower / this.m_mass;
				break;
			}
		}
	}

	public Vehicle.StateID currentState
	{
		get
		{
			return this.m_currentState;
		}
	}

	public bool isMoving
	{
		get
		{
			return this.m_isMoving;
		}
		set
		{
			this.m_isMoving = value;
		}
	}

	private TSTATE loadState<TSTATE>() where TSTATE : StateFX
	{
		// Looks on this object first, then in its children.
		TSTATE state = base.GetComponent<TSTATE>();
		if (state == null)
		{
			state = base.GetComponentInChildren<TSTATE>();
		}
		return state;
	}

	private void addState<T>(Vehicle.StateID stateID) where T : VehicleState
	{
		this.m_states.Add(stateID, this.loadState<T>());
	}

	public Vector2 baseDirection
	{
		get
		{
			return Quaternion.AngleAxis(base.transform.eulerAngles.z, Vector3.forward) * Vector2.up;
		}
	}

	private void setState(Vehicle.StateID state, Action invokeFunc = null, bool force = false)
	{
		// Without force, Start is refused while moving, so a repath mid-move does not replay the
		// start animation. Re-entering the current state is also ignored.
		if (!force)
		{
			if (this.isMoving && state == Vehicle.StateID.Start)
			{
				return;
			}
			if (state == this.m_currentState)
			{
				return;
			}
		}
		if (this.m_currentState != Vehicle.StateID.None)
		{
			VehicleState oldState = this.m_states[this.m_currentState];
			if (oldState != null)
			{
				// The old state's animation and effects stop; its sound is stopped only when
				// leaving Move.
				this.m_states[this.m_currentState].stopAnim(this.m_animCtrl, false, false);
				this.m_states[this.m_currentState].killFX();
				if (this.m_currentState == Vehicle.StateID.Move)
				{
					this.m_states[this.m_currentState].stopSFX();
				}
			}
		}
		this.m_currentState = state;
		VehicleState newState = this.m_states[this.m_currentState];
		if (newState != null)
		{
			newState.playFX(base.transform, false);
			newState.playAnim(this.m_animCtrl, false, false);
			if (this.m_currentState == Vehicle.StateID.Start)
			{
				if (!this.m_retreating && !(this.m_unit.target != null) && BasicSingleton<BattleController>.instance.hasFlare())
				{
				}
			}
			else
			{
				newState.playSound(base.transform, true);
			}
			if (invokeFunc != null)
			{
				// The callback runs after the new state's animation length, which is how Start
				// hands off to Move and Stop hands off to endArrived.
				this.CWInvoke(invokeFunc, newState.getAnimDuration());
			}
		}
	}

	public override void Awake()
	{
		base.Awake();
		this.mode = Vehicle.Mode.Normal;
		this.m_animCtrl = base.GetComponent<Animation>();
		this.m_findCloserPointIfInvalid = true;
		// A Unit on the same object is required; its stun, activation and retreat events drive
		// this component.
		this.m_unit = base.GetComponent<Unit>();
		this.m_unit.m_onStunnedStart += new Action(this.onStunnedStart);
		this.m_unit.m_onStunnedEnd += new Action(this.onStunnedEnd);
		this.m_unit.m_onActivated += new Action(this.onActivated);
		this.m_unit.m_onDeactivated += new Action(this.onDeactivated);
		this.m_unit.m_onRetreat += new Action<Vector2>(this.onRetreat);
		this.addState<StartVehicleState>(Vehicle.StateID.Start);
		this.addState<MovingVehicleState>(Vehicle.StateID.Move);
		this.addState<StopVehicleState>(Vehicle.StateID.Stop);
		MovingVehicleState movingVehicleState = (MovingVehicleState)this.m_states[Vehicle.StateID.Move];
		// Keeps the original Move clips before any retreat swap replaces them.
		this.m_movingAnims = movingVehicleState.m_animClips;
		this.m_slowingDistance = 0.2f;
		this.m_stoppingDistance = 0.1f;
	}

	public void onStunnedStart()
	{
		this.mode = Vehicle.Mode.Stunned;
	}

	public void onStunnedEnd()
	{
		// A dead unit stays in Stunned mode.
		if (this.m_unit.isAlive)
		{
			this.mode = this.m_oldMode;
		}
	}

	private void onActivated()
	{
	}

	private void onDeactivated()
	{
		if (this.m_currentState != Vehicle.StateID.Stop)
		{
			this.stop();
		}
	}

	private void onRetreat(Vector2 pos)
	{
		this.m_retreating = true;
	}

	public override void CWOnFirstFrame()
	{
		base.CWOnFirstFrame();
		// The avoidance radius is capped at 1, and look-ahead is at least 16 times it; e.g. a
		// radius of 0.5 forces at least 8.
		this.m_localAvoidanceRadius = Mathf.Min(this.m_localAvoidanceRadius, 1f);
		if (this.m_lookAheadDistance < this.m_localAvoidanceRadius * 16f)
		{
			this.m_lookAheadDistance = this.m_localAvoidanceRadius * 16f;
		}
		MovingVehicleState movingVehicleState = (MovingVehicleState)this.m_states[Vehicle.StateID.Move];
		if ((movingVehicleState.m_leftTread == null) || (movingVehicleState.m_rightTread == null))
		{
			return;
		}
		// Treads are set up only when Move names both tread clips and the Animation has states for
		// them. Separate layers 1 and 2 let each tread play at its own speed.
		this.m_LTreadAnimState = this.m_animCtrl[movingVehicleState.m_leftTread.name];
		this.m_RTreadAnimState = this.m_animCtrl[movingVehicleState.m_rightTread.name];
		if (this.m_LTreadAnimState == null || this.m_RTreadAnimState == null)
		{
			return;
		}
		this.m_animCtrl.Play(this.m_LTreadAnimState.clip.name);
		this.m_LTreadAnimState.blendMode = AnimationBlendMode.Blend;
		this.m_LTreadAnimState.weight = 1f;
		this.m_LTreadAnimState.layer = 1;
		this.m_animCtrl.Play(this.m_RTreadAnimState.clip.name);
		this.m_RTreadAnimState.blendMode = AnimationBlendMode.Blend;
		this.m_RTreadAnimState.weight = 1f;
		this.m_RTreadAnimState.layer = 2;
		this.m_hasTreads = true;
	}

	public override void CWLateUpdate()
	{
		// Pose before the base moves the agent, so the movement of this frame can be measured.
		float yawBefore = base.transform.eulerAngles.y;
		Vector3 posBefore = base.transform.position;
		base.CWLateUpdate();
		if (this.m_hasTreads && this.m_LTreadAnimState != null && this.m_RTreadAnimState != null)
		{
			Vector3 posAfter = base.transform.position;
			float yawAfter = base.transform.eulerAngles.y;
			float moveSpeed = (this.currentSpeed != 0f) ? (Vector3.Distance(posAfter, posBefore) / GameController.deltaTime) : 0f;
			// Yaw change relative to the maximum turn per frame, times 20 overall.
			float turnRate = (this.m_curRotationSpeed != 0f) ? ((yawAfter - yawBefore) / (this.m_curRotationSpeed * GameController.deltaTime) * 2f) : 0f;
			turnRate *= 10f;
			// Dividing by a scale of at least 1 caps large values. Moving at 3 with no turn gives
			// 1 for both treads; spinning with turnRate 5 and no motion gives left 1 and right -1.
			float treadScale = Mathf.Max(1f, moveSpeed + Mathf.Abs(turnRate));
			this.m_LTreadAnimState.speed = (moveSpeed + turnRate) / treadScale;
			this.m_RTreadAnimState.speed = (moveSpeed - turnRate) / treadScale;
		}
		if (this.m_isMoving)
		{
			MovingVehicleState movingVehicleState = this.m_states[Vehicle.StateID.Move] as MovingVehicleState;
			if (movingVehicleState)
			{
				movingVehicleState.updateRandomVoice();
			}
		}
		// Knockback moves along hitDir and decays by a lerp factor of deltaTime × 4. If the unit
		// is pushed off walkable ground, it snaps to the nearest walkable point at height 0.
		if (this.m_pushSpeed > 1f)
		{
			Vector3 push = this.m_pushSpeed * this.m_unit.hitDir * GameController.deltaTime;
			this.m_unit.transform.position += push;
			this.m_pushSpeed = Mathf.Lerp(this.m_pushSpeed, 0f, GameController.deltaTime * 4f);
			Vector2 groundPos = new Vector2(this.m_unit.transform.position.x, this.m_unit.transform.position.z);
			if (!BasicSingleton<Pathfinder>.instance.isPointInWalkable(groundPos, 0.1f))
			{
				groundPos = BasicSingleton<Pathfinder>.instance.forcePointToWalkable(groundPos, 0.1f);
				push.Set(groundPos.x, 0f, groundPos.y);
				this.m_unit.transform.position = push;
			}
		}
		else
		{
			this.m_pushSpeed = 0f;
		}
	}

	public override void setPath(Vector2[] path, bool success)
	{
		base.setPath(path, success);
		this.setState(Vehicle.StateID.Start, new Action(this.endStartMove), false);
		// isMoving is set after setState, so the Start request is not refused by the moving check.
		this.isMoving = true;
	}

	protected void endStartMove()
	{
		this.setState(Vehicle.StateID.Move, null, false);
		if (this.m_onStartMove != null)
		{
			this.m_onStartMove();
		}
	}

	protected override void onArrived()
	{
		// Cleared before the base call and the Stop switch, so Stop is not treated as a mid-move
		// event.
		this.isMoving = false;
		base.onArrived();
		this.setState(Vehicle.StateID.Stop, new Action(this.endArrived), false);
	}

	protected void endArrived()
	{
		if (this.m_onArrived != null)
		{
			this.m_onArrived();
		}
	}

	public override void stop()
	{
		base.stop();
		// When not moving, only the base stop runs: no Stop state and no m_onArrived.
		if (!this.isMoving)
		{
			return;
		}
		this.isMoving = false;
		this.setState(Vehicle.StateID.Stop, new Action(this.endArrived), false);
	}
}
