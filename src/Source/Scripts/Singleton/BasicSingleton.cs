using UnityEngine;

/**
 * A component placed in a scene, reached through a static instance that is found when first asked for.
 */
public class BasicSingleton<T> : MonoBehaviour where T : MonoBehaviour {

	public static T m_instance;

	public static T instance {
		get {
			if (m_instance == null) {
				m_instance = FindObjectOfType<T>();
			}
			return m_instance;
		}
	}

	public static void clear() {
		m_instance = null;
	}

	protected virtual void Awake() {
		m_instance = this as T;
	}
}
