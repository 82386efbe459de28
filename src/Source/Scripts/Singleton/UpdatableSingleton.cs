using UnityEngine;

/**
 * A singleton that is updated every frame through its own Update.
 */
public class UpdatableSingleton<T> : Singleton<T> where T : MonoBehaviour {
}
