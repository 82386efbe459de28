/*
 * Destroys the whole GameObject when OnTimerExpired is invoked on it.
 */
using UnityEngine;

public class DestroyOnTimerExpired : MonoBehaviour {

    public void OnTimerExpired() {
        Destroy(gameObject);
    }

}
