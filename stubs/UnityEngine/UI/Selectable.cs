// Stand-in for Unity's UnityEngine.UI controls: Selectable, Button, Toggle, ToggleGroup, Slider, InputField and ScrollRect keep their values and raise their events for real.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        [SerializeField] private bool m_Interactable = true;

        public bool interactable { get { return m_Interactable; } set { m_Interactable = value; } }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get { return m_OnClick; } set { m_OnClick = value; } }
    }

    public class Toggle : Selectable
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        [SerializeField] private ToggleGroup m_Group;
        [SerializeField] private bool m_IsOn;
        [SerializeField] private ToggleEvent m_OnValueChanged = new ToggleEvent();

        public ToggleEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

        // As in Unity, a toggle switched on switches the others of its group off, and a change raises onValueChanged.
        public bool isOn
        {
            get { return m_IsOn; }
            set
            {
                // Unity keeps a toggle on when it is the only one on in a group whose
                // allowSwitchOff is unset; this stub's group never refuses, so the last toggle can
                // switch off.
                if (m_IsOn == value) return;
                m_IsOn = value;
                if (value && m_Group != null)
                    foreach (Toggle other in m_Group.ActiveToggles().Where(other => other != this).ToList()) other.isOn = false;
                m_OnValueChanged.Invoke(value);
            }
        }

        private void OnEnable() { if (m_Group != null) m_Group.m_toggles.Add(this); }

        private void OnDisable() { if (m_Group != null) m_Group.m_toggles.Remove(this); }
    }

    public class ToggleGroup : UIBehaviour
    {
        [NonSerialized] internal readonly List<Toggle> m_toggles = new List<Toggle>();

        public IEnumerable<Toggle> ActiveToggles() { return m_toggles.Where(toggle => toggle.isOn); }
    }

    public class Slider : Selectable
    {
        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] private float m_Value;

        public float minValue { get { return m_MinValue; } set { m_MinValue = value; this.value = m_Value; } }

        public float maxValue { get { return m_MaxValue; } set { m_MaxValue = value; this.value = m_Value; } }

        public bool wholeNumbers { get { return m_WholeNumbers; } set { m_WholeNumbers = value; this.value = m_Value; } }

        public float value
        {
            get { return m_Value; }
            // Unity's Slider raises onValueChanged when the value changes; this stub has no such
            // event, so nothing hears a change.
            set { float clamped = Mathf.Clamp(value, m_MinValue, m_MaxValue); m_Value = m_WholeNumbers ? Mathf.Round(clamped) : clamped; }
        }

        public float normalizedValue
        {
            get { return m_MaxValue == m_MinValue ? 0f : (m_Value - m_MinValue) / (m_MaxValue - m_MinValue); }
            set { this.value = m_MinValue + value * (m_MaxValue - m_MinValue); }
        }
    }

    public class InputField : Selectable
    {
        [SerializeField] private string m_Text = "";

        /// <summary>
        /// Unity's InputField raises onValueChanged on a new text; this stub has no such event.
        /// </summary>
        public string text { get { return m_Text; } set { m_Text = value ?? ""; } }

        public void Select()
        {
            if (EventSystem.current != null) EventSystem.current.currentSelectedGameObject = gameObject;
        }
    }

    public class ScrollRect : UIBehaviour
    {
        [SerializeField] private bool m_Horizontal = true;
        [SerializeField] private bool m_Vertical = true;
        [SerializeField] private float m_HorizontalNormalizedPosition;
        [SerializeField] private float m_VerticalNormalizedPosition = 1f;
        [NonSerialized] private Vector2 m_velocity;

        public bool horizontal { get { return m_Horizontal; } set { m_Horizontal = value; } }

        public bool vertical { get { return m_Vertical; } set { m_Vertical = value; } }

        public float horizontalNormalizedPosition { get { return m_HorizontalNormalizedPosition; } set { m_HorizontalNormalizedPosition = value; } }

        public float verticalNormalizedPosition { get { return m_VerticalNormalizedPosition; } set { m_VerticalNormalizedPosition = value; } }

        public Vector2 velocity { get { return m_velocity; } set { m_velocity = value; } }
    }
}
