using UnityEngine;

public class AlertTargetMarker : MonoBehaviour
{

    // Use this for initialization
	void Awake ()
    {
        Playfield.instance.alertTargetMarker = this;    // We memorize ourselves - since we are the GameObject with an AlertTargetMarker script component.
    }
}
