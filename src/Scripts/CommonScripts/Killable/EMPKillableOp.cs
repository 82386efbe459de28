/*
 * Stuns a killable for the given duration and, when it is a building with a playfield obstacle,
 * attaches an EMP effect whose size is picked from the obstacle's cell width. A repeat hit while
 * active only restarts the timer. deactivate destroys the effect and disables the op.
 */
using UnityEngine;

//
// EMP soldier op
//
public class EMPKillableOp : KillableOperator {

	GameObject			m_fx;

	//----------------------------------
	public override void activate(float duration = 0f) {
		base.activate(duration);

		//
		// init, 2nd time hit => resets the timer
		//
		if( !enabled ) {
			enabled = true;
			m_readyToUpdate = true;
			m_killable.stun(duration);

			//= init fx

			m_fx = createBuildingFX();
			if( m_fx != null ) {
				m_fx.transform.position = Vector3.zero;
				m_fx.transform.SetParent( m_killable.transform, false );
			}
		}
		else {
			//= 2nd hit -=> reset timer
		}

		// Cancelling first means a repeat hit counts the full duration from now, instead of
		// running two timers.
		CWCancelInvoke( deactivate );
		CWInvoke( deactivate, duration );
	}

	// creates building fx according to width
	GameObject createBuildingFX() {
		var building = m_killable as Building;
		if( building == null ) {
			return null;
		}

		var pfo = building.m_playfieldObstacle;
		if( pfo == null ) {
			return null;
		}

		// Example: a width of 2 is raised to 3 and a width of 7 is lowered to 5, so only suffixes
		// 3, 4 and 5 are requested.
		var fxWidth = Mathf.Clamp( pfo.m_cellWidth, 3, 5 );
		return Singleton<CWFactory>.instance.create( "T_EMP_mkdmg_"+fxWidth );
	}

	//---------------------------------------------------------------
	public override void deactivate() {
		if( m_fx != null ) {
			Destroy( m_fx );
			m_fx = null;
		}

		enabled = false;
	}

	//----------------------------------
	public override void	CWUpdate() {}
	public override void	CWLateUpdate() {}

}
