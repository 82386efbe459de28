/*
 * Attribute carrying the popup base types under which a marked button is visible.
 */
using System;

public class PopupButtonVisible : Attribute
{
    public readonly PopupController.BaseType[] m_visibleTypes;
    public PopupButtonVisible(params PopupController.BaseType[] visibleTypes)
    {
        this.m_visibleTypes = visibleTypes;
    }
}
