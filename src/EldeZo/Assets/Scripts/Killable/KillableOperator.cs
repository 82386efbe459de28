/*
 * Base for timed effects on a sibling Killable. On its first call, activate caches the Killable
 * and, when m_deactivateWhenKilled is set, hooks deactivate to its kill event.
 */
using UnityEngine;

public abstract class KillableOperator : CWGameObject {

	public bool		m_deactivateWhenKilled = true;

	protected Killable m_killable;

	//=====================================================================================

	//---------------------------------------------------------------
	public override void Awake() {
		base.Awake();

		// Starts disabled; subclasses enable it only when an effect actually begins.
		enabled = false;
	}

	// abort op if killed
	void onKillableKilled() {
		Destroy( this );
	}

	//=====================================================================================
	//= public API
	//---------------------------------------------------------------
	public virtual void activate(float duration = 0f) {
		//
		// append monitor comp to the killable
		//
		if( m_killable == null ) {
			// The lookup is cached, so the kill subscription is added once even if activate is
			// called repeatedly.
			m_killable = GetComponent<Killable>();

			if( m_deactivateWhenKilled ) {
				m_killable.m_onKilled += deactivate;
			}
		}
		
	}

	public abstract void deactivate();
}
