/*
 * Intercepts a Button's clicks. The constructor sets the existing onClick event aside and installs
 * a fresh one that calls onClick. onClick runs the saved handlers only when the controller returns
 * CONTINUE_PROCESSING, and the finalizer puts the saved event back.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UIElementModifierTypes
{
    public class UIElementButton : UIElementBase
    {
        public Button                       m_button;
        protected Button.ButtonClickedEvent onClickOriginal;

        public UIElementButton(UIElementModifier id, Button b)
        : base(id)
        {
            m_button = b;
            onClickOriginal = b.onClick;
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(onClick);
        }

        ~UIElementButton()
        {
            m_button.onClick = onClickOriginal;
        }

        public void onClick()
        {
            if(Singleton<UIElementModifierController>.instance.Process(this) == eProcessControl.CONTINUE_PROCESSING)
            {
                onClickOriginal.Invoke();
            }
        }
    }
}
