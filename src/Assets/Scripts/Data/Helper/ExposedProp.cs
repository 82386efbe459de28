using UnityEngine;
using System.Reflection;

/**
 * This is a helper class for LINQ queries to extend results with matching monobehaviours.
 **/

public class ExposedProp
{
    public MonoBehaviour Key;
    public FieldInfo Value;

    public ExposedProp(MonoBehaviour key, FieldInfo val)
    {
        Key = key;
        Value = val;
    }
}
