/*
 * Runs a building's behaviour as a CWStateMachine over StateID. The machine is built lazily by
 * initStateMachine, from CWOnFirstFrame or SetState, and starts in Initial. Initial's enter
 * callback dispatches at once: a damaged building goes to Rebuilding, an armed one to Sleep or
 * Idle, and an unarmed one to Idle or Freezed. Sleep wakes through Awake into Idle when a unit
 * comes near, Idle retargets every tick, and Rebuilding restores HP over time and then returns to
 * Initial. The Building's kill events switch to Destroyed or Idle, and CWLateUpdate ticks the
 * machine only while the building is alive.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[RequireComponent(typeof(Building))]
[AddComponentMenu("CW/BuildingController")]
public class BuildingController : KillableController {

	// auto cache
	Building m_building;

	CWStateMachine<StateID> m_stateMachine;
	BuildingState m_idleBS;
	BuildingState m_workBS;
	BuildingState m_awakeBS;
	BuildingState m_sleepBS;
	BuildingState m_destroyBS;
	BuildingState m_evalBS;
	BuildingState m_explodeBS;
	BuildingState m_freezedBS;
	BuildingState m_electroShockedBS;

	/// <summary>
	/// float.MaxValue marks that no rebuild is running. onEnterRebuild sets real values, and
	/// onUpdateRebuild restores the marker when the rebuild completes.
	/// </summary>
	float m_rebuildHp = float.MaxValue;
	float m_rebuildRate = float.MaxValue;

	#region : MonoBehaviour
	public override void Awake() {
		base.Awake();
		// m_killable is read only after base.Awake; the two events subscribed here are what drive
		// onKilled and onTargetKilled.
		m_building = m_killable as Building;
		m_building.m_onKilled += onKilled;
		m_building.m_onTargetKilled += onTargetKilled;
	}

	void OnEnable() {
		m_readyToUpdate = true;
	}
	#endregion

	#region : CWObject
	public override void CWOnFirstFrame() {
		base.CWOnFirstFrame();
		initStateMachine();
	}

	public void SetState(StateID sid) {

		// Builds the machine if needed. On the first build it enters Initial, which may already
		// switch to another state before sid is applied.
		initStateMachine();
		m_stateMachine.changeState(sid);
	}

	/// <summary>
	/// Each BuildingState field is read when its state is added. The fields must therefore be
	/// loaded before the first call; states loaded afterwards are not attached.
	/// </summary>
	void initStateMachine() {
		if (m_stateMachine == null) {

			m_stateMachine = new CWStateMachine<StateID>(this);

			m_stateMachine.addState(StateID.Initial, onEnterInitial);
			m_stateMachine.addState(StateID.Awake, onEnterAwake, onUpdateAwake, onLeaveAwake, m_awakeBS);
			m_stateMachine.addState(StateID.Sleep, onEnterSleep, onUpdateSleep, onLeaveSleep, m_sleepBS);
			m_stateMachine.addState(StateID.Idle, onEnterIdle, onUpdateIdle, onLeaveIdle, m_idleBS);
			m_stateMachine.addState(StateID.Work, onEnterWork, onUpdateWork, onLeaveWork, m_workBS);
			m_stateMachine.addState(StateID.Destroyed, onEnterDestroyed, onUpdateDestroyed, onLeaveDestroyed);
			m_stateMachine.addState(StateID.Explode, onEnterExplode, onUpdateExplode, onLeaveExplode);
			m_stateMachine.addState(StateID.Eval, onEnterEval, onUpdateEval, onLeaveEval);
			// Freezed and EnterElectroShocked get only enter callbacks, so updating them does
			// nothing.
			m_stateMachine.addState(StateID.Freezed, onEnterFreezed ,m_freezedBS);
			m_stateMachine.addState(StateID.EnterElectroShocked, onEnterElectroShocked ,m_electroShockedBS);			
			m_stateMachine.addState(StateID.Rebuilding, onEnterRebuild, onUpdateRebuild, onLeaveRebuild);

			m_stateMachine.changeState(StateID.Initial);
		}
	}

	/// <summary>
	/// Each branch calls changeState from inside Initial's enter callback. The target state's enter
	/// callback therefore runs before this method returns.
	/// </summary>
	void onEnterInitial() {
		// RESTORE BUILDINGS
		if (m_building.curHP < m_building.m_maxHP) {
			// The return also skips the explode alert scheduling below. That alert gets scheduled
			// once HP is full and Initial runs again after rebuilding.
			m_stateMachine.changeState(StateID.Rebuilding);
			return;
		} else {
			if (m_building.hasWeapon) {
				if (BasicSingleton<BattleController>.instance != null) {
					if (BasicSingleton<BattleController>.instance.currentState == BattleController.StateID.Eval || BasicSingleton<BattleController>.instance.currentState == BattleController.StateID.CloseBattle) {
						m_stateMachine.changeState(StateID.Eval);
					}
				}
				// With no sleep state available, an armed building starts directly in Idle.
				if (StateFX.isAvail(m_sleepBS)) {
													
					m_stateMachine.changeState(StateID.Sleep);
				} else {
					m_stateMachine.changeState(StateID.Idle);
				}

			} else {
				// Unarmed buildings stay Idle while the player is peeking or when they can
				// explode; otherwise they are Freezed.
				m_stateMachine.changeState((BasicSingleton<PlayfieldPlayerController>.instance.isPeeking() || m_explodeBS != null) ? StateID.Idle : StateID.Freezed);
			}
		}
		if (m_explodeBS != null) {
			// Checks for nearby units after a per-object timing offset, then once per second,
			// until startExplode cancels the check.
			CWInvokeRepeating(alertTest, getTimingOffset(0.1f), 1f);
		}
	}

	void onEnterFreezed() {
		if (m_idleBS) {
			m_idleBS.stop(m_animCtrl);
        }
	}

	void onEnterElectroShocked()
	{
	}

	void alertTest() {
		// Any unit inside the explode state's alert radius starts the explosion.
		if (BasicSingleton<BattleController>.instance.anyUnitInRadius(m_killable.position, (m_explodeBS as ExplodeBuildingState).m_alertRadius)) {
			startExplode();
		}
	}

	void startExplode() {
		if (m_idleBS) {
			m_idleBS.stop(m_animCtrl);
		}
		// Cancelling the repeating check first keeps startExplode from running again during the
		// explode animation.
		CWCancelInvoke(alertTest);
		var explBS = m_explodeBS as ExplodeBuildingState;
		explBS.play(m_animCtrl, transform);
		// explode runs once the explode animation has finished playing.
		CWInvoke(explode, explBS.getAnimDuration());
	}

	void explode() {

		var btlState = BasicSingleton<BattleController>.instance.currentState;
		// Damage is dealt only while the battle is in its Battle state. Otherwise the building
		// just removes itself.
		if (btlState == BattleController.StateID.Battle && btlState != BattleController.StateID.Retreat) {
			var explBS = m_explodeBS as ExplodeBuildingState;
			var ks = BasicSingleton<BattleController>.instance.findKillableUnitsInRadius(m_killable.position, explBS.m_damageRadius);
			foreach (var k in ks) {
				// Mechanical units take the multiplied damage; for example, 100 damage with a
				// multiplier of 1.5 gives 150.
				var damage = k.isMechanical() ? explBS.m_damage * explBS.m_damageMultOnMech : explBS.m_damage;
				k.onHit(damage, explBS.m_stunTime);
			}
		}
		m_killable.selfDestroy();
	}

	/// <summary>
	/// Angles come from Atan2(x, y) in degrees, measured from the +y axis toward +x: a unit
	/// straight up is 0 and one to the right is 90. DeltaAngle takes the shortest way round to the
	/// weapon rotation, so 350 against 10 counts as 20. Only units strictly closer than maxDiff are
	/// kept.
	/// </summary>
	List<Unit> findClosestUnitsByAngle(List<Unit> us, float maxDiff) {
		var us2 = new List<Unit>();
		foreach (var u in us) {
			var dir = (u.position - m_killable.position).normalized;
			float angle = Mathf.Atan2(dir.x, dir.y) * 180 / Mathf.PI;
			float diff = Mathf.Abs(Mathf.DeltaAngle(m_killable.weapon.weaponRotation, angle));
			if (diff < maxDiff) {
				us2.Add(u);
			}
		}
		return us2;
	}

	/// <summary>
	/// Applies the same angle filter as findClosestUnitsByAngle but returns the units as Killable.
	/// </summary>
	List<Killable> findClosestKillableUnitsByAngle(List<Unit> us, float maxDiff) {
		var us2 = new List<Killable>();
		foreach (var u in us) {
			var dir = (u.position - m_killable.position).normalized;
			float angle = Mathf.Atan2(dir.x, dir.y) * 180 / Mathf.PI;
			float diff = Mathf.Abs(Mathf.DeltaAngle(m_killable.weapon.weaponRotation, angle));
			if (diff < maxDiff) {
				us2.Add(u);
			}
		}
		return us2;
	}

	/// <summary>
	/// Searches units between the weapon's minimum and maximum fire range, stores the pick in
	/// m_killable.target and returns it. It returns null when no unit is in range, or when the
	/// current target is still the best choice, in which case the target is left unchanged.
	/// </summary>
	Unit findTarget() {
		// save
		var oldTargetId = m_killable.target != null ? m_killable.target.id : 0;
		// 361 is above any DeltaAngle result. So when the old target is not in range, any unit in
		// range beats it.
		var oldAngle = 361f;
		var unitsInRange = BasicSingleton<BattleController>.instance.findUnitsInRange(m_killable.position, m_killable.weapon.m_fireRangeMin, m_killable.weapon.m_fireRangeMax);
		if (unitsInRange.Count > 0) {
			Unit foundTarget = null;
			float minAngle = 361f;
			if (unitsInRange.Count == 1 ) {
				// A lone unit in range is taken regardless of its angle.
				foundTarget = unitsInRange[0];
				m_killable.target = foundTarget;
				return foundTarget;
			}
			// Damage-over-time weapons look only at units within 90 degrees of the weapon. Among
			// those they prefer the one with the least timed damage left, starting the comparison
			// from the current target or else the first such unit.
			if (m_killable.weapon.projectile.m_damageType == Projectile.DamageType.OverTime && unitsInRange.Count > 1) {
				var us = findClosestUnitsByAngle(unitsInRange, 90);
				if (us.Count > 0) {
					foundTarget = m_killable.target == null ? us[0] : (Unit)m_killable.target;
					for (int i = 0; i < us.Count; i++) {
						var hp = us[i].getTimedDamageLeft(m_killable.weapon.projectile.m_impactType);
						var foundTargetHp = foundTarget.getTimedDamageLeft(m_killable.weapon.projectile.m_impactType);
						if (hp < foundTargetHp) {
							foundTarget = us[i];
						}
					}
					m_killable.target = foundTarget;
					return foundTarget;
				}
			}

			foreach (var b in unitsInRange) {
				Vector2 dir = (b.position - m_killable.position).normalized;
				float angle = Mathf.Atan2(dir.x, dir.y) * 180 / Mathf.PI;
				float diff = Mathf.Abs(Mathf.DeltaAngle(m_killable.weapon.weaponRotation, angle));

				if (b.id == oldTargetId) oldAngle = diff; // save angle for old target
				if (minAngle > diff) {
					minAngle = diff;
					foundTarget = b;
				}
			}

			// Switching needs a strictly smaller angle, so a tie keeps the old target: with the
			// old target at 30 degrees and another unit also at 30, the method returns null.
			if (foundTarget != null && (minAngle < oldAngle)) {
				m_killable.target = foundTarget;
				return foundTarget;
			}
		}

		return null;
	}

	bool chaseEnemy() {
		if (m_killable.hasWeapon) {
			// A target Unit that is not visible is dropped, and no new target is searched for
			// until the next tick.
			var f = m_killable.target != null && m_killable.target is Unit && !(m_killable.target as Unit).isVisible;
			
			if (f) {
				m_killable.target = null;
				return false;
			}
			// The result of findTarget is not used; the method returns false on every path.
			findTarget();
		}
		return false;
	}

	void onEnterIdle() {
	}

	void onUpdateIdle() {
		chaseEnemy();
	}

	void onLeaveIdle() { }

	void onEnterWork() {
	}

	void onUpdateWork() { }

	void onLeaveWork() { }

	void onEnterAttackUnit() {
	}

	void onUpdateAttackUnit() { }

	void onLeaveAttackUnit() { }

	void onEnterStandAndFire() {
	}

	void onUpdateStandAndFire() { }

	void onLeaveStandAndFire() { }


	void onEnterAwake() {
		// Leaves Awake for Idle once the awake animation has played, so m_awakeBS must be set
		// whenever this state is entered.
		CWInvoke(endAwake, m_awakeBS.getAnimDuration());
	}

	void onUpdateAwake() { }

	void onLeaveAwake() { }

	public void endAwake() {
		m_stateMachine.changeState(StateID.Idle);
	}

	void onEnterSleep() {
		var sleepBS = m_sleepBS as SleepBuildingState;
		// A divider below 1 is treated as 1, so sleeping never raises the multiplier. A divider of
		// 4 turns 1 into 0.25, and onLeaveSleep multiplies it back.
		m_killable.damageMultiplier /= Mathf.Max(sleepBS.m_damageDivider, 1f);
	}

	void onUpdateSleep() {
		var sd = BasicSingleton<BattleController>.instance.findClosestUnitDistanceSq(m_building.position);
		var sleepBS = m_sleepBS as SleepBuildingState;
		// Comparing squared distances avoids a square root; a radius of 5 wakes the building at a
		// squared distance of 25 or less.
		if (sd <= (sleepBS.m_awakeRadius * sleepBS.m_awakeRadius)) {
			m_stateMachine.changeState(StateID.Awake);
		}
	}

	void onLeaveSleep() {
		var sleepBS = m_sleepBS as SleepBuildingState;
		m_killable.damageMultiplier *= Mathf.Max(sleepBS.m_damageDivider, 1f);
	}

	void onEnterDestroyed() {
		if (!m_building.isAlive) {
			return;
		}

		// destroyed overlay
		if (m_destroyBS) {
			m_destroyBS.play(m_animCtrl, m_building.getTransform());
		}

		// remove control panel HP
		m_building.refreshHPBar();

		// is destroyed Base
		if (m_building.m_specialBuildingType == Building.eSpecialBuildingType.Hq) {
			BasicSingleton<BattleController>.instance.onHqDestroyed();
		}

		//popup AP for killed buildings
		if (m_building.m_actionPoints != 0 && !(m_building.m_specialBuildingType == Building.eSpecialBuildingType.Mine)) {
			
			BattleScreenController.instance.showEnergyCollectingEffect(m_building);

			BasicSingleton<BattleController>.instance.incActionPoints(m_building.m_actionPoints);
		}
		// endDestroy runs after a sixth of the destroy state's duration, so 3 s gives 0.5 s.
		// Without a destroy state, CWInvoke runs it at once, which deactivates the object before
		// the shake below runs.
		CWInvoke(endDestroy, m_destroyBS == null ? 0 : m_destroyBS.getDuration() / 6f);

		// When ShakerTrigger.shake returns false, the camera plays its explosion preset instead.
		if (!ShakerTrigger.shake(transform, m_stateMachine.currentState)) {
			BasicSingleton<PlayfieldPlayerController>.instance.getCameraController().shaker.startShake(Shaker.PresetType.Explosion, false);
		}

	}

	void onUpdateDestroyed() {
	}

	void onLeaveDestroyed() { }
	void endDestroy() {
		// A missing destroy state casts to null, which skips only the decal step.
		var dstrBS = (DestroyBuildingState)m_destroyBS;
		if(dstrBS != null && dstrBS.m_explosionDecal != null)
        {
			dstrBS.playDestroy(m_building.getTransform());
		}
		m_building.removeShadows();
		gameObject.SetActive(false);
	}

	void onEnterExplode() { }

	void onUpdateExplode() { }

	void onLeaveExplode() { }

	void onEnterEval() {
	}

	void onUpdateEval() { }

	void onLeaveEval() { }

	void onEnterRebuild() {
		if (m_building == null) {
			return;
		}
		// A building already at full HP goes straight back to Initial.
		if (m_building.curHP == m_building.m_maxHP) { m_stateMachine.changeState(StateID.Initial); return; }
		m_building.setPopupAnimator("Hide now");
		// The rebuild starts from the current HP. m_rebuildHp accumulates as a float and is copied
		// into curHP on every tick.
		m_rebuildHp = m_building.curHP;

		if (m_building.m_specialBuildingType == Building.eSpecialBuildingType.Hq) {
			// Rates are in HP per second: 1500 for an HQ at level 7 or above, 1000 for other HQs,
			// 300 for armed buildings and 150 for the rest.
			m_rebuildRate = m_building.m_level >= 7 ? 1500 : 1000;
		} else {
			m_rebuildRate = m_building.hasWeapon ? 300 : 150;
		}

		// Below 15% of max HP the building is shown as wrecked. Every child except those named
		// "decal", in any letter case, is hidden and the destroy decal is played.
		var mediumHp = m_building.m_maxHP * 0.15f;
		if (m_building.curHP >= mediumHp) {
			// show destroyed and not repaired slot
			m_building.refreshHPBar();
		} else {

			// hide all visual!
			foreach (Transform t in transform) {
				if (t && t.name.ToLower() != "decal") {
					t.gameObject.SetActive(false);
				}
			}

			if (m_destroyBS && (m_destroyBS is DestroyBuildingState)) {
				(m_destroyBS as DestroyBuildingState).playDestroy(m_building.transform);
			}
		}
	}

	void onUpdateRebuild() {
		if (m_building == null) {
			return;
		}

		// For example, a rate of 150 at 0.02 s per frame adds 3 HP per tick.
		m_rebuildHp += m_rebuildRate * Time.deltaTime;
		var prevHp = m_building.curHP;
		var mediumHp = m_building.m_maxHP * 0.15f;
		// The lower clamp at curHP keeps HP from dropping if it was raised elsewhere. The upper
		// clamp at m_maxHP makes the rebuild end exactly at max.
		m_building.curHP = Mathf.Clamp(m_rebuildHp, m_building.curHP, m_building.m_maxHP);
		// Crossing 15% upward restores the hidden children and removes the decal, and this happens
		// once; with max 1000, HP crosses at 150.
		if (prevHp < mediumHp && m_building.curHP >= mediumHp) {

			// show back all visual!
			foreach (Transform t in transform) {
				if (t && t.name.ToLower() != "decal") {
					t.gameObject.SetActive(true);
				}
			}
			if (m_destroyBS && (m_destroyBS is DestroyBuildingState)) {
				(m_destroyBS as DestroyBuildingState).removeDecal();
			}
		}

		// This fires on the tick HP reaches max. Initial then redispatches, since HP is now full,
		// the markers are reset, and Playfield checks whether all rebuilds are complete.
		if (prevHp != m_building.m_maxHP && m_building.curHP == m_building.m_maxHP) {
			m_building.hideHPBar();
			m_building.setPopupAnimator("Show");
			m_stateMachine.changeState(StateID.Initial);
			m_rebuildHp = float.MaxValue;
			m_rebuildRate = float.MaxValue;

			BasicSingleton<Playfield>.instance.checkAllRebuildComplete();
		}
	}

	void onLeaveRebuild() { }

	public bool isRebuilding() {
		// Reads the machine, so it is valid only after initStateMachine has run.
		return m_stateMachine.currentState == StateID.Rebuilding;
	}

	public override void loadStates() {
		m_idleBS = loadState<IdleBuildingState>();
		m_workBS = loadState<WorkBuildingState>();
		m_awakeBS = loadState<AwakeBuildingState>();
		m_sleepBS = loadState<SleepBuildingState>();
		m_destroyBS = loadState<DestroyBuildingState>();
		m_explodeBS = loadState<ExplodeBuildingState>();
		m_evalBS = loadState<EvalBuildingState>();
		m_freezedBS = loadState<FreezedBuildingState>();
		m_electroShockedBS = loadState<ElectroShockedBuildingState>();
	}

	void onKilled() {
		// Called through the Building's kill event subscribed in Awake.
		m_stateMachine.changeState(StateID.Destroyed);
    
	}

	public void onTargetKilled() {
		m_stateMachine.changeState(StateID.Idle);
	}

	public override void CWUpdate() {
	}

	public override void CWLateUpdate() {
		// Dead buildings stop ticking. CWUpdate is empty, so all of this controller's per-frame
		// behaviour runs here.
		if (!m_building.isAlive) return;
		m_stateMachine.update();
	}
	#endregion

	public enum StateID {
		Initial,
		Awake,
		Sleep,
		Idle,
		Work,
		Destroyed,
		Explode,
		Eval,
		Freezed,
		EnterElectroShocked,
		Rebuilding,
	}

}
