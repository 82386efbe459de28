using UnityEngine;

//
// parent comp for building/vehicle controller
//
public abstract class KillableController : CWUpdatable {

	protected Animation		m_animCtrl;
	protected Killable		m_killable;

	///////////////////////////////////////////////////////
	// timing related staff, for a single player app
	// we can 'share' min offset between objects, since no actions will happen at the same time
	//
	static float m_timingOffset = 0.1f;
	// to start each game from '0'
	public static void resetTimingOffset() {
		m_timingOffset = 0.1f;
	}

	//---------------------------------------------------------------
	public override void Awake() {
		base.Awake();

		m_animCtrl = getComponentInHierarchy<Animation>();
		// must have (inherited)
		m_killable = GetComponent<Killable>();

		loadStates();
	}

	// just to add 'after' since 't0' activation needed
	public float getTimingOffset( float offset = 0.1f ) {
		return m_timingOffset;
	}

	//-------------------------------------------------------
	/// <summary>
	/// Loads the state FX if exists
	/// </summary>
	public T loadState<T>() where T : StateFX { 
		// not the best but has to do => since some buildings have land-mines attached on top of an empty
		var state = GetComponent<T>();
		if (state == null) {
			state = GetComponentInChildren<T>();
		}

		if (state != null) {
			return state.enabled ? state : null;
		}
		return null;
	}

	// can override to load states
	public virtual void loadStates() {
	}

	// special level fx
	//---------------------------------------------------------------
	public StateFX createStateFX( StateFX prefab, Transform trans, bool playImmediatley = true ) {
		//
		// just for now => play immediately
		//
		prefab.play( m_animCtrl, trans, false );

		return prefab;
	}

}
