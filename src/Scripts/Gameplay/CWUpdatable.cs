/*
 * Base for objects driven by the game's own loop through static lists instead of Unity's Update.
 * Awake queues each object, and updateFirstFrameAll calls CWOnFirstFrame on queued objects whose
 * m_readyToUpdate is set, then moves them into the updated list. From there, updateAll runs
 * CWUpdate and then the object's invokes, and lateUpdateAll runs CWLateUpdate. m_readyToUpdate
 * follows Start, OnEnable and OnDisable, so a disabled object is skipped and its invokes pause.
 * CWInvoke and CWInvokeRepeating are per-object timers counted down with GameController.deltaTime.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class CWUpdatable : MonoBehaviourExt {

	[HideInInspector] public int m_updateLevel = 0;
	[HideInInspector] public bool m_readyToUpdate = false;

	[HideInInspector]
	public bool m_detachAfterParentDestroyed = false;

	static List<CWUpdatable> m_objects = new List<CWUpdatable>();
	private static List<CWUpdatable> m_fisrtFrameObjects = new List<CWUpdatable>();

	public Action m_onDestroy;

	#region MonoBehaviour
	public virtual void Awake() {
		m_fisrtFrameObjects.Add(this);
	}

	public virtual void Start() {
		m_readyToUpdate = true;
	}

	public virtual void OnEnable() {
		m_readyToUpdate = true;
	}

	public virtual void OnDisable() {
		m_readyToUpdate = false;
	}

	public virtual void OnDestroy() {

		var t = transform;
		var childCount = t.childCount;
		// The loop runs backwards because reparenting removes a child from this transform and
		// shifts later indices. Flagged children are unparented so they are not destroyed along
		// with this object.
		for (var i = childCount - 1; i >= 0; i--) {
			var child = t.GetChild(i);
			var childCWUObj = child.GetComponent<CWUpdatable>();
			if (childCWUObj != null) {
				if (childCWUObj.m_detachAfterParentDestroyed) {
					child.parent = null;
				}
			}
		}

		m_readyToUpdate = false;

		m_objects.Remove(this);

		if (m_onDestroy != null) {
			m_onDestroy();
		}
	}
	#endregion

	#region CWInvokes
	class CustomInvoke {

		/// <summary>
		/// Marks an entry as fired or cancelled, so later passes skip it.
		/// </summary>
		public bool m_played;
		public Action m_func;
		public float m_time;

		
	}

	class CustomInvokeRepeating : CustomInvoke {
		public float m_repeatRate;
		public float m_repeatTime;
	}

	List<CustomInvoke> m_invokes = new List<CustomInvoke>();
	List<CustomInvokeRepeating> m_invokeRepeaters = new List<CustomInvokeRepeating>();

	public void CWInvoke(Action func, float time) {
		// A delay of zero or less runs func synchronously and queues nothing.
		if (time <= 0) { func(); return; }

		CustomInvoke invoke = new CustomInvoke();
		invoke.m_func = func;
		invoke.m_time = time;
		m_invokes.Add(invoke);
	}

	public float getCWInvokeTime(Action func) {
		// Delegates compare by target and method, so a fresh method group for the same method
		// finds the entry. Only the first matching one-shot entry is used, and 0 is returned when
		// there is none.
		CustomInvoke invoke = m_invokes.Find(x => x.m_func == func);
		return invoke != null ? invoke.m_time : 0f;
	}

	public void setCWInvokeTime(Action func, float time) {
		CustomInvoke invoke = m_invokes.Find(x => x.m_func == func);
		if (invoke != null) {
			invoke.m_time = time;
		}
	}

	/// <summary>
	/// Can only extend the remaining time, never shorten it.
	/// </summary>
	public void setCWInvokeHighestTime(Action func, float time) {
		CustomInvoke invoke = m_invokes.Find(x => x.m_func == func);
		if (invoke != null) {
			if (time > invoke.m_time) {
				invoke.m_time = time;
			}
		}
	}

	/// <summary>
	/// m_time is the initial delay, after which m_repeatRate is counted before the first call. A
	/// delay of 0.1 and a rate of 1 fire about 1.1 s after scheduling, then every second. The entry
	/// stays until CWCancelInvoke removes it.
	/// </summary>
	public void CWInvokeRepeating(Action func, float time, float repeatRate) {
		CustomInvokeRepeating invoke = new CustomInvokeRepeating();
		invoke.m_func = func;
		invoke.m_time = time;
		invoke.m_repeatRate = repeatRate;
		invoke.m_repeatTime = invoke.m_repeatRate;
		m_invokeRepeaters.Add(invoke);
	}

	/// <summary>
	/// Cancels only the first matching entry, checking one-shots before repeaters.
	/// </summary>
	public void CWCancelInvoke(Action func) {
		for (int i = 0; i < m_invokes.Count; i++) {
			var invoke = m_invokes[i];
			if (invoke.m_func == func) {
				invoke.m_played = true;
				m_invokes.Remove(invoke);
				return;
			}
		}

		for (int i = 0; i < m_invokeRepeaters.Count; i++) {
			var invoke = m_invokeRepeaters[i];
			if (invoke.m_func == func) {
				invoke.m_played = true;
				m_invokeRepeaters.Remove(invoke);
				return;
			}
		}
	}

	public void updateInvokes() {
		if (m_invokes.Count > 0) {
			// Fired entries are removed after the loop, so indices stay valid while iterating.
			var rmInvokes = new List<CustomInvoke>();
			for (int i = 0; i < m_invokes.Count; i++) {
				var invoke = m_invokes[i];
				invoke.m_time -= GameController.deltaTime;
				if (invoke.m_time <= 0 && !invoke.m_played) {
					invoke.m_played = true;
					invoke.m_func();
					rmInvokes.Add(invoke);
				}
			}
			for (int i = 0; i < rmInvokes.Count; i++) {
				m_invokes.Remove(rmInvokes[i]);
			}
		}

		for (int i = 0; i < m_invokeRepeaters.Count; i++) {
			var invoke = m_invokeRepeaters[i];

			if (invoke.m_time > 0) {
				invoke.m_time -= GameController.deltaTime;
			} else if (!invoke.m_played) {
				invoke.m_repeatTime -= GameController.deltaTime;

				if (invoke.m_repeatTime <= 0) {
					invoke.m_repeatTime = invoke.m_repeatRate;
					invoke.m_func();
				}
			}
		}
	}
	#endregion

	public abstract void CWUpdate();

	public abstract void CWLateUpdate();

	public virtual void CWOnFirstFrame() {}

	public static void updateAll() {
		for (int i = 0; i < m_objects.Count; i++) {
			CWUpdatable obj = m_objects[i];
			if (obj.m_readyToUpdate) {
				m_objects[i].CWUpdate();
				m_objects[i].updateInvokes();
			}
		}
	}

	public static void lateUpdateAll() {
		for (int i = 0; i < m_objects.Count; i++) {
			CWUpdatable obj = m_objects[i];
			if (obj.m_readyToUpdate) {
				m_objects[i].CWLateUpdate();
			}
		}
	}

	public static void updateFirstFrameAll() {
		if (m_fisrtFrameObjects.Count > 0) {
			var updatedObjects = new List<CWUpdatable>();
			for (int i = 0; i < m_fisrtFrameObjects.Count; i++) {
				var obj = m_fisrtFrameObjects[i];
				// Objects that are not yet ready stay queued and are retried on the next call.
				if (obj.m_readyToUpdate) {
					obj.CWOnFirstFrame();
					m_objects.Add(obj);
					updatedObjects.Add(obj);
				}
			}
			for (int i = 0; i < updatedObjects.Count; i++) {
				m_fisrtFrameObjects.Remove(updatedObjects[i]);
			}
		}
	}
}
