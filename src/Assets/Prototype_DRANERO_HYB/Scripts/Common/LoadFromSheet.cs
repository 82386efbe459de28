using UnityEngine;

/**
 * This attribute marks class fields whose values are loaded from a spreadsheet entry of the given name.
 **/

public class LoadFromSheet : System.Attribute {
    public readonly string m_name;

    public LoadFromSheet(string name) : base()
    {
        m_name = name;
    }
}
