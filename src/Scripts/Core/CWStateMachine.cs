/*
 * Stores labelled states, each with optional enter, update and leave callbacks and an optional
 * StateFX, and switches between them by label. changeState cancels the invokes recorded through
 * invoke and runs the old state's leave callback. It then runs the new state's enter callback,
 * spawning that state's StateFX through the KillableController just before. update forwards each
 * tick to the current state's update callback. currentState can be read only after the first
 * changeState, because m_currentState is null until then.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class CWStateMachine<TLabel> {

	class SMState {
		public readonly Action m_onEnter;
		public readonly Action m_onUpdate;
		public readonly Action m_onLeave;
		public readonly TLabel m_label;
		public StateFX m_stateFX;

		public SMState(TLabel label, Action onEnter, Action onUpdate, Action onLeave, StateFX stateFX = null) {
			m_onEnter = onEnter;
			m_onUpdate = onUpdate;
			m_onLeave = onLeave;
			m_label = label;
			m_stateFX = stateFX;
		}
	}

	readonly Dictionary<TLabel, SMState> m_stateDictionary = new Dictionary<TLabel, SMState>();

	SMState m_currentState;

	SMState m_prevState;

	SMState m_nextState;

	KillableController m_ctrl;

	public StateFX m_debugCurStateFX;

	public CWStateMachine(KillableController ctrl) {
		m_ctrl = ctrl;
	}

	public TLabel currentState {
		get {
			return m_currentState.m_label;
		}
	}

	public void addState(TLabel label, Action onEnter, Action onUpdate, Action onLeave, StateFX stateFX = null) {
		// Adding a label that already exists replaces its state.
		m_stateDictionary[label] = new SMState(label, onEnter, onUpdate, onLeave, stateFX);
	}

	public void addState(TLabel label, Action onEnter, Action onUpdate, StateFX stateFX = null) {
		addState(label, onEnter, onUpdate, null, stateFX);
	}

	public void addState(TLabel label, Action onEnter, StateFX stateFX = null) {
		addState(label, onEnter, null, stateFX);
	}

	public void addState(TLabel label, StateFX stateFX = null) {
		addState(label, null, null, null, stateFX);
	}

	/// <summary>
	/// The enter callback switches substateMachine to substate, and the update callback forwards to
	/// substateMachine.update. The substate machine is therefore ticked only while this state is
	/// current.
	/// </summary>
	public void addState<TSubstateLabel>(TLabel label, StateMachine<TSubstateLabel> substateMachine, TSubstateLabel substate, StateFX stateFX = null) {
		addState(label, () => {
			substateMachine.changeState(substate);
		}, substateMachine.update, stateFX);
	}

	public void changeState(TLabel newState) {

		// A label that was never added throws KeyNotFoundException here, before anything else
		// changes.
		m_nextState = m_stateDictionary[newState];

		if (m_currentState != null) {
			cancelAllInvokes();
		}

		if (m_currentState != null && m_currentState.m_onLeave != null) {
			m_prevState = m_currentState;
			m_currentState.m_onLeave();
		}

		m_currentState = m_stateDictionary[newState];

		if (m_currentState.m_onEnter != null) {
			// The effect is created only for a state that has an enter callback and a StateFX, and
			// only when a controller was given; the result is kept in m_debugCurStateFX.
			if (m_ctrl != null && m_currentState.m_stateFX != null) {
				m_debugCurStateFX = m_ctrl.createStateFX(m_currentState.m_stateFX, m_ctrl.transform, true);
			}
			m_currentState.m_onEnter();
		}
	}

	public void update() {
		if (m_currentState != null && m_currentState.m_onUpdate != null) {
			m_currentState.m_onUpdate();
		}
	}

	//Invokes
	public MonoBehaviour m_owner;

	const int kMaxInvokesPerState = 100;

	/// <summary>
	/// Holds method names of pending owner invokes. It takes at most 100 calls between resets, and
	/// m_invokeCnt is reset only in cancelAllInvokes.
	/// </summary>
	string[] m_stateInvokeMethods = new string[kMaxInvokesPerState];

	int m_invokeCnt;

	/// <summary>
	/// m_owner must be set before the first call.
	/// </summary>
	public void invoke(string method, float time) {

		m_stateInvokeMethods[m_invokeCnt++] = method;

		m_owner.Invoke(method, time);
	}

	/// <summary>
	/// MonoBehaviour.CancelInvoke by name stops every pending invoke of that method on m_owner,
	/// including ones that were not started through this machine.
	/// </summary>
	public void cancelAllInvokes() {
		for (int i = 0; i < m_invokeCnt; i++) {

			if (m_owner.IsInvoking(m_stateInvokeMethods[i])) {
				m_owner.CancelInvoke(m_stateInvokeMethods[i]);
			}
		}
		m_invokeCnt = 0;
	}

	//Debug
	public override string ToString() {
		return currentState.ToString();
	}
}
