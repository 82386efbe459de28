using System;
using UnityEngine;

/**
 * Names the Resources prefab that a singleton is made from, whether it outlives scene loads, and the
 * GameObject it is placed under.
 */
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public class PrefabAttribute : Attribute {

	public readonly string m_resourcePath;
	public readonly bool m_persistent;
	public readonly string m_group;

	public PrefabAttribute(string resourcePath, bool persistent, string group = null) {
		m_resourcePath = resourcePath;
		m_persistent = persistent;
		m_group = group;
	}

	public T instantiate<T>() where T : Component {
		GameObject go = (GameObject)UnityEngine.Object.Instantiate(Resources.Load(m_resourcePath));
		GameObject root = go;
		if (!string.IsNullOrEmpty(m_group)) {
			root = GameObject.Find(m_group);
			if (root == null) {
				root = new GameObject(m_group);
			}
			go.transform.SetParent(root.transform, false);
		}
		if (m_persistent) {
			UnityEngine.Object.DontDestroyOnLoad(root);
		}
		return go.GetComponent<T>();
	}
}
