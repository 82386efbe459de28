/// <summary>
/// Hears a UI element's modifier; process answers whether the element goes on.
/// </summary>
public interface IUIElementListener
{
    int getListenerPriority();
    eProcessControl process(UIElementModifier mod);
    void onItemIdChange(UIElementModifier mod);
}
