/*
 * Declares an edit-mode component that defines no members or behaviour.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class DebugAutoAlpha : MonoBehaviour {

}
