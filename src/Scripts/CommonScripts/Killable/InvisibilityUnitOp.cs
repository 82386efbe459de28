/*
 * Makes a killable temporarily invisible. On the first hit, activate swaps in m_material and
 * clears isVisible. Each call restarts a timer, and when it expires deactivate restores visibility
 * and the original materials.
 */
using UnityEngine;

//
// Invisibility soldier op
//
public class InvisibilityUnitOp : KillableOperator {

	public Material		m_material;

	//----------------------------------
	public override void activate(float duration = 0f) {
		base.activate(duration);

		//= only add material & listen on fresh
		if( m_killable.isVisible ) {
			setMaterials();

			m_killable.isVisible = false;

			enabled = true;
			m_readyToUpdate = true;
		}
		else {
			//= 2nd hit -=> reset timer
		}

		// Cancelling first means a repeat hit extends the effect instead of queuing a second
		// timer.
		CWCancelInvoke( deactivate );
		CWInvoke( deactivate, duration );
	}

	//---------------------------------------------------------------
	public override void deactivate() {
		m_killable.isVisible = true;
		restoreMaterials();

		enabled = false;
	}

	//---------------------------------------------------------------
	void setMaterials() {
		m_killable.setMaterial( m_material, false );
	}

	public void restoreMaterials() {
		m_killable.restoreOriginalMaterials();
	}

	//----------------------------------
	public override void	CWUpdate() {}
	public override void	CWLateUpdate() {}

}
