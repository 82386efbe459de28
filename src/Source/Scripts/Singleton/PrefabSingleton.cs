using UnityEngine;

/**
 * A singleton made from the Resources prefab that the [Prefab] on its type names (Singleton does the making).
 */
public class PrefabSingleton<T> : Singleton<T> where T : MonoBehaviour {
}
