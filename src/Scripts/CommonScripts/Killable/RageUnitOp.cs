using UnityEngine;

//
// rage soldier op
//
public class RageUnitOp : KillableOperator {

	Unit		m_unit;
	GameObject	m_unitFx;

	//----------------------------------
	public override void activate(float duration = 0f) {
		base.activate(duration);

		m_unit = m_killable as Unit;

		//= once only
		if( !enabled ) {
			enabled = true;
			m_readyToUpdate = true;

			m_unit.startRage();

			//= soldier fx on
			m_unitFx = Singleton<CWFactory>.instance.create( "T_rage_stims" );
			if( m_unitFx != null ) {
				m_unitFx.transform.SetParent( m_unit.transform, false );
			}
		}

		// rage is unlimited in time
	}

	//---------------------------------------------------------------
	public override void deactivate() {

		m_unit.stopRage();

		//= soldier fx off
		if( m_unitFx != null ) {
			Destroy( m_unitFx );
		}

		enabled = false;
	}

	//----------------------------------
	public override void	CWUpdate() {
		//
		// out of the frame => remove the op
		//
		if( !RageWeaponry.IsInRageRange( m_unit.position ) ) {
			deactivate();
		}
	}

	public override void	CWLateUpdate() {}

}
