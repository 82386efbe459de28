/*
 * Keeps a static registry of live game objects. Awake gives each object a sequential id and adds
 * it to the list, and OnDestroy removes it. Lookups by type or by id search that list linearly.
 */
using UnityEngine;
using System.Collections.Generic;

public abstract class CWGameObject : CWUpdatable {

	static List<CWGameObject> m_objects = new List<CWGameObject>();

	static int m_idCnt = 1;

	int m_id = 0;

	public int m_level = 1;

	Transform m_transform;

	string m_typeName;

	[HideInInspector]
	public string typeName {
		get {
			// The name is resolved on first read and cached, and the empty setter discards any
			// write.
			if (string.IsNullOrEmpty(m_typeName)) m_typeName = CWUtil.getPrefabBaseClassName(name);
			return m_typeName;
		}
		private set { }
	}

	public static List<CWGameObject> findObjectsOfType<T>() where T : CWGameObject {
		return m_objects.FindAll(x => x is T);
	}

	public virtual void factoryInit(int level) {
		// The level only rises: factoryInit(3) on a level-5 object keeps 5, but the sheet still
		// loads for level 3.
		m_level = Mathf.Max(level, m_level);
		SheetLoadable.loadParamsFromSheet(gameObject, level, typeName);
	}

	public override void Awake() {
		base.Awake();
		m_id = m_idCnt++;
		m_objects.Add(this);
		m_transform = transform;
	}

	public override void OnDestroy() {
		base.OnDestroy();
		m_objects.Remove(this);
	}

	public Transform getTransform() {
		return m_transform;
	}

	public int id { get { return m_id; } }

	public static CWGameObject findObject(int id) {
		return m_objects.Find(x => x.m_id == id);
	}

	public virtual Vector2 position {
		get {
			if (m_transform == null) m_transform = transform;
			// Projects onto the XZ plane, so a world position of (1, 4, 7) gives (1, 7).
			return new Vector2(getTransform().position.x, getTransform().position.z);
		}
	}
}
