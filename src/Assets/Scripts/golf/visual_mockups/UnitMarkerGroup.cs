/*
 * Declares an empty Unity component, with no fields or behaviour, that GameObjects can carry.
 */
using UnityEngine;

public class UnitMarkerGroup : MonoBehaviour {

}
