/*
 * A Unity component that holds a single size value on its game object.
 */
using UnityEngine;

[AddComponentMenu("CW/Target Locator")]
public class TargetLocator : MonoBehaviour
{
    /// <summary>
    /// Because it is public, Unity serializes it and shows it in the Inspector.
    /// </summary>
    public float m_size = 1;
}
