/*
 * Destroys the whole GameObject when OnPopupClosed is invoked on it.
 */
using UnityEngine;

public class DebugDestroyOnClosed : MonoBehaviour {

    public void OnPopupClosed() {
        Destroy(gameObject);
    }

}
