/*
 * Listeners are multicast delegates keyed by message type. Immediate sends call them at once.
 * Delayed sends queue in m_nextUpdate, and a single coroutine on a Pump object that survives scene
 * loads delivers the whole batch one frame later. The sender argument is not kept in the message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/**
 * Delivers messages by type to their listeners, at once or on the next frame (through a hidden component's coroutine).
 */
public static class MessageDispatcher {

	class Message : IMessage {
		public string m_type;
		public object data { get; set; }
	}

	class Pump : MonoBehaviour {
	}

	static readonly Dictionary<string, Action<IMessage>> m_listeners = new Dictionary<string, Action<IMessage>>();
	static List<Message> m_nextUpdate = new List<Message>();
	static Pump m_pump;

	public static void addListener(string messageType, Action<IMessage> handler) {
		Action<IMessage> handlers;
		m_listeners.TryGetValue(messageType, out handlers);
		// For a new type, TryGetValue leaves handlers null, and null + handler gives just handler.
		m_listeners[messageType] = handlers + handler;
	}

	public static void removeListener(string messageType, Action<IMessage> handler) {
		Action<IMessage> handlers;
		if (m_listeners.TryGetValue(messageType, out handlers)) {
			// Removing the last handler leaves a null entry, which deliver skips.
			m_listeners[messageType] = handlers - handler;
		}
	}

	public static void sendMessage(string messageType) {
		deliver(new Message { m_type = messageType });
	}

	public static void sendMessage(string messageType, EnumMessageDelay delay) {
		sendLater(new Message { m_type = messageType });
	}

	public static void sendMessage(object sender, string messageType, object data) {
		deliver(new Message { m_type = messageType, data = data });
	}

	public static void sendMessage(object sender, string messageType, object data, EnumMessageDelay delay) {
		sendLater(new Message { m_type = messageType, data = data });
	}

	static void deliver(Message message) {
		Action<IMessage> handlers;
		if (m_listeners.TryGetValue(message.m_type, out handlers) && handlers != null) {
			handlers(message);
		}
	}

	static void sendLater(Message message) {
		if (m_pump == null) {
			// the pump went with its scene objects: messages waiting on it went too
			m_nextUpdate.Clear();
			m_pump = new GameObject("MessageDispatcher").AddComponent<Pump>();
			UnityEngine.Object.DontDestroyOnLoad(m_pump.gameObject);
		}
		// Only the first queued message starts the coroutine; later ones in the same frame join
		// its batch.
		if (m_nextUpdate.Count == 0) {
			m_pump.StartCoroutine(deliverNextUpdate());
		}
		m_nextUpdate.Add(message);
	}

	static IEnumerator deliverNextUpdate() {
		yield return null;
		// The list is swapped out before delivery, so a handler that sends a delayed message
		// starts a fresh batch for the following frame.
		List<Message> messages = m_nextUpdate;
		m_nextUpdate = new List<Message>();
		foreach (Message message in messages) {
			deliver(message);
		}
	}
}
