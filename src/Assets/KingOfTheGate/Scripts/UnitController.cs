/*
 * Drives one battle unit's behaviour through a state machine whose states are chosen by events
 * from the Unit, its Vehicle and the BattleController singleton. CWOnFirstFrame casts the killable
 * to Unit, subscribes the handlers and builds the machine. From then on the handlers switch
 * states, and CWLateUpdate ticks the machine once per frame. Movement orders go through
 * moveToTarget into the vehicle, and arrival comes back through onDestinationReached, which
 * decides between attacking, idling and finishing a retreat. The optional UnitState fields loaded
 * in loadStates supply animation, sound and FX for standing, destruction, stun, win, impacts and
 * hits.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[RequireComponent (typeof(Unit))]
public class UnitController : KillableController {
	/// <summary>
	/// Raised when the destroy animation ends; if nothing subscribes, endDestroy deactivates the
	/// GameObject itself.
	/// </summary>
	public event Action m_onEndDestroy;
	/// <summary>
	/// Last destination from moveToTarget or a retreat order, in playfield 2D coordinates (x, y map
	/// to world x, z); onEnterRetreat reads it and the gizmo draws it.
	/// </summary>
	private Vector2 m_targetPos = new Vector2();

	private Unit m_unit;
	private Vehicle m_vehicle;
	private PlayfieldOccupiable m_pfoc;
	/// <summary>
	/// Set once an order has been requested, so the idle state asks the BattleController only once
	/// per entry into Idle.
	/// </summary>
	private bool m_hasOrder = false;
	private UnitState m_idleUS;
	private UnitState m_retreatUS;
	private UnitState m_destroyUS;
	private UnitState m_evalUS;
	private UnitState m_flamingUS;
	private UnitState m_stunnedUS;
	private UnitState m_electroShockedUS;
	private UnitState m_winUS;
	private UnitState m_loseUS;
	private UnitState m_onHitUS;
	
	private CWStateMachine<StateID> m_stateMachine = null;

	private List<SkidMark> m_trailFXs=new List<SkidMark>();

	public enum StateID {
		Initial,
		JustDeployed,
		Idle,
		Moving,
		AttackBuilding,
		TargetLost,
		Destroyed,
		Retreat,
		Retreated,
		Win,
		Lose,
		Disabled,
		Stunned,
		Standing
	}
	

	// Use this for initialization
	public override void Awake() {
		base.Awake();
	}
	
	public override void CWOnFirstFrame() {
		base.CWOnFirstFrame();

		// m_killable is cast to Unit, and the cast throws if it holds another Killable type.
		m_unit=(Unit)m_killable;
		m_vehicle=GetComponent<Vehicle>();

		m_vehicle.m_onDestinationReached+=onDestinationReached;
		
		m_unit.m_onAttackBuuilding+=onAttackBuilding;

		m_unit.m_onMoveToTarget+=onMoveToTarget;
		m_unit.m_onRetreat+=onMoveToDeploy;

		m_unit.m_onEval+=onEval;
		m_unit.m_onKilled+=onKilled;
		m_unit.m_onTargetKilled+=onTargetKilled;

		m_unit.m_onImpactStart+=onImpactStart;
		m_unit.m_onImpactEnd+=onImpactEnd;

		m_unit.m_onStartRage+=onRageStart;
		m_unit.m_onStopRage+=onRageEnd;

		m_unit.m_onStunnedStart+=onStunnedStart;
		m_unit.m_onStunnedEnd+=onStunnedEnd;

		m_unit.m_onActivated+=onActivated;
		m_unit.m_onDeactivated+=onDeactivated;

		// The hit handler is subscribed only when an OnHitUnitState is already loaded at this
		// point; if m_onHitUS is still null here, hits never reach onHit later.
		if (m_onHitUS!=null) {
			m_unit.m_onHit+=onHit;
		}
		
		// This is the only subscription removed in OnDestroy, because the BattleController
		// singleton outlives the unit.
		BasicSingleton<BattleController>.instance.m_onBattleFinished+=onBattleFinished;

		m_unit.transform.localEulerAngles=new Vector3(0,m_unit.m_initialRot,0);
		initStateMachine();
	}

	public override void CWUpdate() {

	}
	
	/// <summary>
	/// The state machine is ticked here in late update, after other components' Update, and
	/// skid-mark trails are told to emit every frame.
	/// </summary>
	public override void CWLateUpdate(){
		m_stateMachine.update();
		m_trailFXs.ForEach(
			(SkidMark trail)=>{trail.m_emit=true;}
		);
	}

	/// <summary>
	/// The high-level states are registered, and the machine then starts in Initial, whose enter
	/// handler immediately picks the real starting state.
	/// </summary>
	private void initStateMachine() {
		if (m_stateMachine==null) {
			m_stateMachine=new CWStateMachine<StateID>(this);

			//HighLevel--------------------
			m_stateMachine.addState(StateID.Initial, onEnterInitial);
			m_stateMachine.addState(StateID.JustDeployed, onEnterJustDeployed, onUpdateJustDeployed, onLeaveJustDeployed);
			m_stateMachine.addState(StateID.Idle, onEnterIdle, onUpdateIdle, onLeaveIdle);
			m_stateMachine.addState(StateID.Moving, onEnterMoving, onUpdateMoving, onLeaveMoving);
			m_stateMachine.addState(StateID.AttackBuilding,onEnterAttackBuilding, onUpdateAttackBuilding, onLeaveAttackBuilding);
			m_stateMachine.addState(StateID.TargetLost,onEnterTargetLost, onUpdateTargetLost, onLeaveTargetLost);
			m_stateMachine.addState(StateID.Destroyed,onEnterDestroyed, onUpdateDestroyed, onLeaveDestroyed);
			m_stateMachine.addState(StateID.Win,onEnterWin, onUpdateWin, onLeaveWin);
			m_stateMachine.addState(StateID.Retreat,onEnterRetreat, onUpdateRetreat, onLeaveRetreat);
			m_stateMachine.addState(StateID.Retreated,onEnterRetreated, onUpdateRetreated, onLeaveRetreated);
			m_stateMachine.addState(StateID.Stunned,onEnterStunned, onUpdateStunned, onLeaveStunned);
			m_stateMachine.addState(StateID.Disabled,onEnterDisabled);
			m_stateMachine.addState(StateID.Standing, onEnterStanding);

			m_stateMachine.changeState(StateID.Initial);
		} else {
			// Reached only if the machine already exists; the existing machine is kept.
			Debug.Log("----------Szolj Tamasnak! MOST!!!!!!!!!!!!!!!!!!!!!!");
		}
	}
	
	private void onEnterInitial() {
		// During an active battle, or in freestyle mode, the unit starts as JustDeployed;
		// otherwise it only stands with its idle effects.
		m_stateMachine.changeState(BasicSingleton<BattleController>.instance.currentState==BattleController.StateID.Battle || Singleton<GameController>.instance.isFreestyle() ? StateID.JustDeployed : StateID.Standing);
	}

	private void onEnterStanding() {
		m_idleUS.playAnim(m_animCtrl, true, false);
		m_idleUS.playSound(transform,true);
		m_idleUS.playFX(transform, false);
	}

	private void onEnterJustDeployed() {
		m_unit.setTarget(m_unit.m_startPos); //start position from editor to prevent the crazy unit deployment chaos
		ShakerTrigger.shake(transform,m_stateMachine.currentState);
	}
	
	private void onUpdateJustDeployed() {

	}
	
	private void onLeaveJustDeployed() {
		m_unit.isStarted=true;
	}

	/// <summary>
	/// A request is sent only while the battle is running, no order is pending and the vehicle is
	/// in Normal mode. Units whose primary order is FreeRoam ask for free roaming; all others ask
	/// for a regular order.
	/// </summary>
	private void requestNewOrder(){
		if (BasicSingleton<BattleController>.instance.currentState==BattleController.StateID.Battle && !m_hasOrder && m_vehicle.mode==Vehicle.Mode.Normal) {
			if (m_unit.m_order==BattleController.PrimaryOrder.FreeRoam) {
				BasicSingleton<BattleController>.instance.requestFreeRoamForUnit(m_unit);
			} else {
				BasicSingleton<BattleController>.instance.requestOrderForUnit(m_unit);
			}
			m_hasOrder = true;
		}
	}

	private void onEnterIdle() {
		m_unit.target=null;
		m_hasOrder = false;
		// m_hasOrder is cleared first, so each entry into Idle can issue one new request. If the
		// conditions fail now, onUpdateIdle retries every frame until they hold.
		requestNewOrder();
	}
	
	private void onUpdateIdle() {
		requestNewOrder();

	}
	
	private void onLeaveIdle() {

	}

	private void onEnterRetreated() {
		m_unit.target=null;
		if (m_vehicle.mode==Vehicle.Mode.Normal) {
			BasicSingleton<BattleController>.instance.requestFreeRoamForUnit(m_unit);
		}
	}
	
	private void onUpdateRetreated() {
		// The unit waits until its troop's dropzone slot is occupied. It then marks the slot as
		// retreated, removes itself from the active units and deactivates its GameObject.
		if (m_unit.Troop.m_dropzoneSlot.occupied>0) {
			m_unit.Troop.m_dropzoneSlot.unit_retreated=true;
			BasicSingleton<BattleController>.instance.removeActiveUnit(m_unit,false);
			m_unit.gameObject.SetActive(false);
		}
	}
	
	private void onLeaveRetreated() {
		
	}

	private void onEnterMoving() {
	}
	
	private void onUpdateMoving() {
	}
	
	private void onLeaveMoving() {
	}
	
	private void onEnterAttackBuilding() {
	}
	
	private void onUpdateAttackBuilding() {
		
	}
	
	private void onLeaveAttackBuilding() {
	}
	
	private void onEnterTargetLost() {


	}
	
	private void onUpdateTargetLost() {
	}
	
	private void onLeaveTargetLost() {
	}

	private void onEnterStandAndFire() {
		ShakerTrigger.shake(transform,m_stateMachine.currentState);
	}
	
	private void onUpdateStandAndFire() {
	}
	
	private void onLeaveStandAndFire() {
	}
	
	/// <summary>
	/// Stops and disables the vehicle, then faces away from the hit direction if the destroy state
	/// asks for it. It plays the destroy state and schedules endDestroy after that state's
	/// animation length, or after 0 s without one. The local avoidance radius is zeroed last.
	/// </summary>
	private void onEnterDestroyed() {
		m_vehicle.stop();
		m_vehicle.isEnabled=false;
		m_unit.refreshHPBar();
		// A direct cast: a null field stays null, but a state of another type would throw.
		DestroyUnitState du=((DestroyUnitState)m_destroyUS);
		if (du!=null && du.m_rotateToHitDir) {
			Quaternion r=Quaternion.LookRotation(-m_killable.hitDir);
			m_killable.transform.rotation=r;
		}
		if (m_destroyUS!=null) {
			m_destroyUS.play(m_animCtrl,m_killable.transform,false);
		}
		CWInvoke(new Action(endDestroy), m_destroyUS==null ? 0f : m_destroyUS.getAnimDuration());
		ShakerTrigger.shake(transform,m_stateMachine.currentState);
		m_vehicle.m_localAvoidanceRadius=0;
	}
	
	private void onUpdateDestroyed() {
	}
	
	private void onLeaveDestroyed() {
	}

	/// <summary>
	/// A subscriber to m_onEndDestroy takes over cleanup entirely; the GameObject is deactivated
	/// only when there is none.
	/// </summary>
	private void  endDestroy(){
		if (m_onEndDestroy!=null) {
			m_onEndDestroy();
		} else {
			gameObject.SetActive(false);
		}
	}

	private void onEnterRetreat() {
		// Retreat mode also blocks requestNewOrder, which needs Normal mode.
		m_vehicle.mode=Vehicle.Mode.Retreat;
		m_vehicle.setDestination(m_targetPos);

	}
	
	private void onUpdateRetreat() {

	}
	
	private void onLeaveRetreat() {
		
	}

	private void onEnterEval() {
		
	}
	
	private void onUpdateEval() {
	}
	
	private void onLeaveEval() {
	
	}

	private void onEnterWin() {
		m_vehicle.stop();
		m_unit.target=null;
		// Unity's Invoke finds the method by name, so renaming startWinSeq breaks the win sequence
		// without a compile error. The delay is random between 2 and 2.2 s.
		Invoke("startWinSeq", UnityEngine.Random.Range(2f,2.2f));
	}
	
	
	private void onUpdateWin() {
	}
	
	private void onLeaveWin() {
		if(m_winUS != null)
			m_winUS.stop(m_animCtrl, false, false);
	}

	private void startWinSeq() {
		if (m_winUS != null) {
			m_winUS.play(m_animCtrl, transform, false);
		}

	}

	private void onEnterStunned() {
		if (m_stunnedUS!=null) {
			m_stunnedUS.play(m_animCtrl, m_killable.transform);
		}
	}
	
	
	private void onUpdateStunned() {
	}
	
	private void onLeaveStunned() {
		if (m_stunnedUS!=null) {
			m_stunnedUS.stop(m_animCtrl,false,true);
		}
	}

	/// <summary>
	/// The state changes only if the unit is not already Moving, so repeated orders update the
	/// destination without re-entering Moving. The weapon's detectedPos is set to the same point.
	/// </summary>
	public void moveToTarget(Vector2 targetPos) {
		m_targetPos=targetPos;
		m_vehicle.setDestination(m_targetPos);
		if (m_stateMachine.currentState!=StateID.Moving) {
			m_stateMachine.changeState(StateID.Moving);
		}
		m_unit.weapon.detectedPos=m_targetPos;
	}

	public void onMoveToDeploy(Vector2 targetPos) {
		m_targetPos = targetPos;
		m_stateMachine.changeState(StateID.Retreat);
	}

	private void onKilled() {
		m_stateMachine.changeState(StateID.Destroyed);
	}
	
	/// <summary>
	/// Arrival finishing a retreat moves to Retreated and sends a carrier to the troop's dropzone
	/// slot. Any other arrival goes to AttackBuilding if the weapon has a target; without one, the
	/// order becomes FreeRoam and the unit goes Idle, which requests free roaming.
	/// </summary>
	private void onDestinationReached() {

		if (m_stateMachine.currentState == StateID.Retreat) {
			m_stateMachine.changeState(StateID.Retreated);
			BasicSingleton<BattleController>.instance.sendRetreatCarrier(m_unit.Troop.m_dropzoneSlot);
		} else {
			if (m_unit.weapon.m_target==null) {
				m_unit.m_order=BattleController.PrimaryOrder.FreeRoam;
				m_stateMachine.changeState(StateID.Idle);
			} else {
				m_stateMachine.changeState(StateID.AttackBuilding);
			}
		}
		
	}
	
	/// <summary>
	/// Frees the previous playfield spot only if this unit is the one occupying it, then keeps the
	/// new one.
	/// </summary>
	private void setPfoc( PlayfieldOccupiable pfoc){
		if (m_pfoc!=null && m_pfoc.occupiedBy==m_unit.id){
			m_pfoc.free();
		}
		m_pfoc=pfoc;
	}

	public void onTargetLost() {

	}
	
	/// <summary>
	/// Each field receives the matching state for this unit; most callers null-check them before
	/// use.
	/// </summary>
	public override void loadStates() {
		m_idleUS		= loadState<IdleUnitState>();
		m_retreatUS		= loadState<RetreatUnitState>();
		m_destroyUS		= loadState<DestroyUnitState>();
		m_evalUS		= loadState<EvalUnitState>();
		m_flamingUS		= loadState<FlamingUnitState>();
		m_stunnedUS 	= loadState<StunnedUnitState>();
		m_electroShockedUS = loadState<ElectroShockedUnitState>();
		m_winUS			= loadState<WinUnitState>();
		m_loseUS 		= loadState<LoseUnitState>();
		m_onHitUS 		= loadState<OnHitUnitState>();
	}

	private void onAttackBuilding(Vector2 targetPos) {
		// Out of range, the unit moves to the building; in range, it only stops the vehicle.
		if (!m_unit.isTargetInRange(false)) {
			moveToTarget(targetPos);
		} else {
			m_vehicle.stop();
		}
	}

	public void onTargetKilled() {
		// A killed target never interrupts a retreat in progress.
		if (m_stateMachine.currentState!=StateID.Retreat) {
			m_stateMachine.changeState(StateID.Idle);
		}
	}

	private void onMoveToTarget(Vector2 targetPos) {
		m_unit.target=null;
		moveToTarget(targetPos);
	}
	

	private void onEval() {
	}
	
	private void onImpactStart(Projectile.ImpactType type) {
		// Flame impacts use the flaming state; every other impact type uses the electro-shock
		// state.
		StateFX s=type==Projectile.ImpactType.Flame?m_flamingUS:m_electroShockedUS;
		if (s!=null) {
			s.play(m_animCtrl,transform, false);
		}
	}
	
	private void onImpactEnd(Projectile.ImpactType type) {
		StateFX s=type==Projectile.ImpactType.Flame?m_flamingUS:m_electroShockedUS;
		if (s!=null) {
			s.stop(m_animCtrl, false);
		}
	}

	private void OnDrawGizmos() {
		Gizmos.color=new Color(1f,0f,1f,1f);
		if (m_pfoc!=null) {
			// The spot's sphere is white while occupiedBy is nonzero and green when it is 0.
			// Magenta is set only as a default.
			Gizmos.color=m_pfoc.occupiedBy!=0? new Color(1f,1f,1f):new Color(0f,1f,0f);
			Gizmos.DrawWireSphere( new Vector3(m_pfoc.position.x,0f,m_pfoc.position.y),1);
		}
		Gizmos.color=Color.black;
		Gizmos.DrawWireSphere(new Vector3(m_targetPos.x, 0f, m_targetPos.y), 0.7f);
	}

	private void onRageStart() {

	}

	private void onRageEnd() {

	}

	public void onStunnedStart() {
		// Unlike setPfoc, this frees the spot without checking who occupies it.
		if (m_pfoc!=null) {
			m_pfoc.free();
			m_pfoc=null;
		}
		m_stateMachine.changeState(StateID.Stunned);
	}

	public void onStunnedEnd() {
		m_stateMachine.changeState(StateID.Idle);
	}

	private void onEnterDisabled() {

	}

	public void onDeactivated() {
		m_stateMachine.changeState(StateID.Disabled);
	}

	public void onActivated() {
		m_stateMachine.changeState(StateID.Idle);
	}

	public void onBattleFinished() {
		// Victory leads to Win, and a loss leads back to Idle.
		m_stateMachine.changeState(BasicSingleton<BattleController>.instance.m_victory?StateID.Win:StateID.Idle);
	}

	public override void OnDestroy() {
		base.OnDestroy();
		BasicSingleton<BattleController>.instance.m_onBattleFinished-=onBattleFinished;

	}


	private void onHit(float damage) {
		if (m_onHitUS!=null) {
			m_onHitUS.playSound(transform, true);
			// Existing FX are killed before replaying, so each hit restarts the effect instead of
			// stacking.
			m_onHitUS.killFX();
			m_onHitUS.playFX(transform,true);
		}
	}
}
