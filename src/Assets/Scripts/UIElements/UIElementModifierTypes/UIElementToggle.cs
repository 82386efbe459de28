/*
 * Intercepts a Toggle's value changes the same way. The original onValueChanged event is saved and
 * replaced by one calling onClick. onClick passes the new value to the saved handlers only when
 * the controller returns CONTINUE_PROCESSING, and the finalizer restores the saved event.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UIElementModifierTypes
{
    public class UIElementToggle : UIElementBase
    {
        public Toggle               m_toggle;
        protected Toggle.ToggleEvent  onOriginalEvent;

        public UIElementToggle(UIElementModifier id, Toggle b)
            : base(id)
        {
            m_toggle = b;
            onOriginalEvent = b.onValueChanged;
            b.onValueChanged = new Toggle.ToggleEvent();
            b.onValueChanged.AddListener(onClick);
        }

        ~UIElementToggle()
        {
            m_toggle.onValueChanged = onOriginalEvent;
        }

        public void onClick(bool b)
        {
            if (Singleton<UIElementModifierController>.instance.Process(this) == eProcessControl.CONTINUE_PROCESSING)
            {
                onOriginalEvent.Invoke(b);
            }
        }
    }
}
