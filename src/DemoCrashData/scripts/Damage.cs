/*
 * Declares an empty MonoBehaviourExt subclass that adds no members.
 */
using UnityEngine;

public class Damage : MonoBehaviourExt
{
}
