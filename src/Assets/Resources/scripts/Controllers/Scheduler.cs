/*
 * Runs deferred work from a per-frame Update: timed one-shot actions, named trigger lists that run
 * once when fired, and named queues that run one action at a time. Every method takes the same
 * lock, so the collections are only touched inside it. A queue stays blocked after starting an
 * action until CompletedAction is called with that queue's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class Scheduler : Singleton<Scheduler>
{
	private readonly List<DelayedAction> m_Actions = new List<DelayedAction>();

	private readonly List<DelayedAction> m_CallActions = new List<DelayedAction>();

	private readonly object thisLock = new object();

	private readonly Dictionary<string, List<Action>> m_TriggerActions = new Dictionary<string, List<Action>>();
	private readonly Dictionary<string, Actions> m_Queue = new Dictionary<string, Actions>();

	public void DelayAction(Action action, float delay = 0)
	{
		if (action == null)
		{
			return;
		}

		lock (thisLock)
		{
			m_Actions.Add(new DelayedAction
			{
				m_Action = action,
				m_Delay = delay,
			});
		}
	}

	public void SaveTriggeredAction(string trigger, Action action)
	{
		if (action == null)
		{
			return;
		}

		lock (thisLock)
		{
			if (!m_TriggerActions.ContainsKey(trigger))
			{
				m_TriggerActions[trigger] = new List<Action>();
			}
			m_TriggerActions[trigger].Add(action);
		}
	}

	/// <summary>
	/// Runs every action stored for the trigger, then empties the list, so each action runs at most
	/// once per save.
	/// </summary>
	public void TriggerActions(string trigger)
	{
		lock (thisLock)
		{
			if (m_TriggerActions.ContainsKey(trigger))
			{
				PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Triggering actions for " + trigger);
				foreach (var action in m_TriggerActions[trigger])
				{
					if (action != null)
					{
						action();
					}
				}
				m_TriggerActions[trigger].Clear();
			}
		}
	}

	public void EnqueueAction(string queue, Action action)
	{
		if (action == null)
		{
			return;
		}

		lock (thisLock)
		{
			if (!m_Queue.ContainsKey(queue))
			{
				m_Queue[queue] = new Actions();
			}
			PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Enqueuing action in queue {0}, prev queue len {1} running {2}",
				queue, m_Queue[queue].actions.Count, m_Queue[queue].running);
			m_Queue[queue].actions.Enqueue(action);
		}
	}

	public void Update()
	{
		lock (thisLock)
		{
			float dt = GameController.deltaTime;
			// Where runs during the foreach, so every pending delay drops by dt each frame. For
			// example, a delay of 0.5 with dt 0.2 becomes 0.3, then 0.1, then -0.1, and fires on
			// the third Update. A delay of 0 fires on the next Update.
			foreach (var da in m_Actions.Where(da => (da.m_Delay -= dt) <= 0.0f))
			{
				m_CallActions.Add(da);
			}

			// Due actions are gathered in m_CallActions first, because removing items from
			// m_Actions while enumerating it would throw.
			foreach (var da in m_CallActions)
			{
				da.m_Action();
				m_Actions.Remove(da);
			}

			m_CallActions.Clear();

			foreach (var queue in m_Queue)
			{
				// Starts at most one action per queue per frame; running stays true until
				// CompletedAction resets it.
				if (!queue.Value.running && queue.Value.actions.Count > 0)
				{
					queue.Value.running = true;
					PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Starting action in queue {0}", queue.Key);
					queue.Value.actions.Dequeue()();
				}
			}
		}
	}

	public void CompletedAction(string queue)
	{
		lock (thisLock)
		{
			// Indexes the dictionary directly, so an unknown queue name throws
			// KeyNotFoundException.
			m_Queue[queue].running = false;
			PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Completed action in queue {0}", queue);
		}
	}

	#region Helper Classes

	private class Actions
	{
		public readonly Queue<Action> actions = new Queue<Action>();
		public bool running;
	}

	private class DelayedAction
	{
		public Action m_Action;
		public float m_Delay;
	}

	#endregion
}
