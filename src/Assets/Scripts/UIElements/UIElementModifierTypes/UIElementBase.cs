/*
 * Common base for control wrappers, holding the modifier that listeners receive when events are
 * processed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UIElementModifierTypes
{
    public class UIElementBase
    {
        protected UIElementModifier m_mod;

        public UIElementBase(UIElementModifier mod)
        {
            m_mod = mod;
        }

        public UIElementModifier getModifier()
        {
            return m_mod;
        }
    }
}
