/*
 * Keeps one listener per priority and fans events out to them. ItemChanged forwards id changes to
 * each listener, and Process asks the listeners whether a wrapped control's original handlers may
 * run.
 */
using System.Collections.Generic;
using System.Linq;

public class UIElementModifierController : Singleton<UIElementModifierController>
{
    protected Dictionary<int, IUIElementListener> m_Listeners = new Dictionary<int, IUIElementListener>();
    public eProcessControl Process(UIElementModifierTypes.UIElementBase tp)
    {
        // Any stops at the first listener returning STOP_PROCESSING, so the remaining listeners
        // are not called. With no listeners, the result is CONTINUE_PROCESSING.
        return m_Listeners.Values.Any(l => l.process(tp.getModifier()) == eProcessControl.STOP_PROCESSING) ? eProcessControl.STOP_PROCESSING : eProcessControl.CONTINUE_PROCESSING;
    }

    public void AddListener(IUIElementListener il)
    {
        // A second listener with the same priority replaces the first.
        m_Listeners[il.getListenerPriority()] = il;
    }

    public void RemoveListener(IUIElementListener il)
    {
        // Removes whichever listener holds this priority, even if it is a different instance.
        m_Listeners.Remove(il.getListenerPriority());
    } 

    public void ItemChanged(UIElementModifier mod)
    {
        foreach (KeyValuePair<int, IUIElementListener> l in m_Listeners)
        {
            l.Value.onItemIdChange(mod);
        }
    }
}
