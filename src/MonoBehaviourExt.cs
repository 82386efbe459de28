/*
 * Gives MonoBehaviour subclasses shortcuts for cloning prefabs with a placement or parent, for
 * collecting scene components by interface, and for finding components or transforms near the
 * object in the hierarchy. The Instantiate helpers clone first, then set parent and pose, and
 * return the clone. The lookup helpers search in a fixed order and return the first match or null.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class MonoBehaviourExt : MonoBehaviour {

	#region generic instatiations
	/// <summary>
	/// Sets the world position and rotation after cloning, overriding the pose copied from the
	/// original.
	/// </summary>
	public static T Instantiate<T>(T obj, Vector3 position, Quaternion rotation) where T : Component {
		T t = (T) GameObject.Instantiate (obj);
		t.transform.position = position;
		t.transform.rotation = rotation;
		return t;
	}

	public static T Instantiate<T>(T obj, GameObject root) where T : Component {
		T t = (T) GameObject.Instantiate (obj);
		// Assigning transform.parent keeps the clone's world pose, so it stays where the original
		// was.
		t.transform.parent = root.transform;
		
		return t;
	}

	public static T Instantiate<T>(T obj, GameObject root, Vector3 localPosition, Quaternion localRotation) where T : Component {
		T t = (T) GameObject.Instantiate (obj);
		// The parent is assigned first so that the local pose is relative to root.
		t.transform.parent = root.transform;
		t.transform.localPosition = localPosition;
		t.transform.localRotation = localRotation;
		
		return t;
	}
	#endregion

	#region non-generic instatiations
	public static GameObject Instantiate(GameObject obj){
		return GameObject.Instantiate (obj) as GameObject;
	}

	public static GameObject Instantiate(GameObject obj, Vector3 position, Quaternion rotation) {
		GameObject go = ((GameObject) GameObject.Instantiate (obj, position, rotation));
		return go;
	}

	public static GameObject Instantiate(GameObject obj, GameObject root) {
		GameObject go = (GameObject) GameObject.Instantiate (obj);
		go.transform.parent = root.transform;
		
		return go;
	}

	public static GameObject Instantiate(GameObject obj, GameObject root, Vector3 localPosition, Quaternion localRotation) {
		GameObject go = (GameObject) GameObject.Instantiate (obj);
		go.transform.parent = root.transform;
		go.transform.localPosition = localPosition;
		go.transform.localRotation = localRotation;
		
		return go;
	}
	#endregion

	#region interface functions	
	/// <summary>
	/// Scans only the MonoBehaviours that FindObjectsOfType returns and keeps those that implement
	/// I.
	/// </summary>
	public static List<I> FindObjectsOfInterface<I> () where I : class
	{	
		var allObjects = FindObjectsOfType<MonoBehaviour> ();
		var components = allObjects.Select (behaviour => behaviour as Component);
		var castComponents = components.OfType<I> ();
		
		return castComponents.ToList ();
	}
	#endregion

	public T getComponentInHierarchy<T>() where T : Component
	{
		// Search order: this object, then its children, then the parent, then the parent's whole
		// subtree. The first hit wins; if nothing is found, the result is null.
		T comp = this.GetComponent<T>();
		if(comp == null)
		{
			// find properly placed script
			comp = this.GetComponentInChildren<T>();
			if(comp == null)
			{
				// try to search siblings
				if(this.gameObject.transform.parent != null) {
					GameObject parent = this.gameObject.transform.parent.gameObject;
					comp = parent.GetComponent<T>();

					if(comp == null) {
						comp = parent.GetComponentInChildren<T>();
					}
				}
			}
		}
		
		return comp;
	}

	public Transform getTransformByeName(string name, bool searchInParentsChildren)
	{
		// Name search order: ancestors including this object, then descendants, then, if
		// requested, the parent's subtree. The first match is returned.
		Transform[] ts = this.GetComponentsInParent<Transform> ();
		foreach (var t in ts) {
			if(t.name == name)
				return t;
		}
		ts = this.GetComponentsInChildren<Transform> ();
		foreach (var t in ts) {
			if(t.name == name)
				return t;
		}

		if(!searchInParentsChildren)
			return null;
		else {
			if(this.transform.parent == null || this.transform.parent.gameObject == null)
				return null;

			GameObject parent = this.transform.parent.gameObject;
			if(parent != null) {
				ts = parent.GetComponentsInChildren<Transform> ();
				foreach (var t in ts) {
					if(t.name == name)
						return t;
				}
			}
		}

		return null;
	}
}
