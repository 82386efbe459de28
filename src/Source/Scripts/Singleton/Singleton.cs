using System.Reflection;
using UnityEngine;

/**
 * The one component of its type: the one already in the scene, else made from the Resources prefab that a
 * [Prefab] on the type names, else added to a new GameObject.
 */
public class Singleton<T> : MonoBehaviour where T : MonoBehaviour {

	protected static T m_instance;

	public static T instance {
		get {
			if (m_instance == null) {
				m_instance = FindObjectOfType<T>();
			}
			if (m_instance == null) {
				PrefabAttribute prefab = typeof(T).GetCustomAttribute<PrefabAttribute>(true);
				m_instance = prefab != null ? prefab.instantiate<T>() : new GameObject(typeof(T).Name).AddComponent<T>();
			}
			return m_instance;
		}
	}

	public static bool isCreated() {
		if (m_instance == null) {
			m_instance = FindObjectOfType<T>();
		}
		return m_instance != null;
	}

	public virtual void OnApplicationQuit() {
	}
}
