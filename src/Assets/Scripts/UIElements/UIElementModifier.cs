/*
 * Wraps this object's Button or Toggle on Awake so that its events pass through the controller. It
 * reports the modifier to all listeners at Awake and on each id set.
 */
using UnityEngine;
using UnityEngine.UI;
using UIElementModifierTypes;


public class UIElementModifier : MonoBehaviour
{
    protected string m_id;
    new private string name
    {
        get { return base.name;  }
    }
    public string id
    {
        // Falls back to the GameObject's name until an id is assigned.
        get { return this.m_id ?? this.name; }
        set
        {
            this.m_id = value;
            Singleton<UIElementModifierController>.instance.ItemChanged(this);
        }
    } 

    public bool              m_enable = false;
    public UIElementBase     m_elementBase;

    public void Awake()
    {
        Button b = gameObject.GetComponent<Button>();
        if (b)
        {
            m_elementBase = new UIElementButton(this, b);
        }

        // This is checked after the Button, so a Toggle on the same object replaces the button
        // wrapper in m_elementBase.
        Toggle t = gameObject.GetComponent<Toggle>();
        if (t)
        {
            m_elementBase = new UIElementToggle(this, t);
        }

        Singleton<UIElementModifierController>.instance.ItemChanged(this);
    }
}
