using UnityEngine;
using UnityEngine.UI;

/**
 * @ingroup game
 * @brief Game scene
 * Base class for all CW game scenes. Each of your scenes have to inherit from CWScene.
 */
public abstract class CWScene<TObject> : MonoBehaviour where TObject : MonoBehaviour {

	protected static TObject m_instance;

	protected bool m_isShown;

	protected Transform m_rootNode;

	public static TObject instance { get { return m_instance; } }

	public bool isShown {
		get { return m_isShown; }
	}

	public Transform rootNode {
		get { return m_rootNode; }
	}

	/**
	 * Default initializator
	 */
	public virtual void Awake() {
		m_instance = GetComponent<TObject>();
		m_rootNode = transform;
	}

	/**
	 * Default show functionality
	 */
	public virtual void show() {
		if (m_isShown) {
			return;
		}

		m_isShown = true;
		m_rootNode.gameObject.SetActive(true);
	}

	/**
	 * Default hide functionality
	 */
	public virtual void hide() {
		if (!m_isShown) {
			return;
		}
		m_isShown = false;

		m_rootNode.gameObject.SetActive(false);
	}
}
