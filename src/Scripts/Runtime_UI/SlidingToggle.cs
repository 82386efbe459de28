using UnityEngine;
using UnityEngine.UI;

public class SlidingToggle : MonoBehaviour
{
    public delegate void ValueChangedDelegate(bool value);

    [SerializeField]
    private Slider m_slider;

    public ValueChangedDelegate onValueChanged;

    private float m_targetValue;

    [HideInInspector]
    public bool m_grabbed { get; set; }

    [SerializeField]
    private float m_lerpFactor = 1.0f;

    [HideInInspector]
    public bool m_instant = false;

    public bool isOn
    {
        set
        {
            bool oldValue = m_targetValue >= 0.5f;

            if (oldValue != value)
            {
                m_targetValue = value ? 1.0f : 0.0f;

                if (onValueChanged != null)
                {
                    onValueChanged(value);
                }
            }
        }
        get
        {
            return m_targetValue >= 0.5f;
        }
    }

    void Awake()
    {
    }

    // Pressing the toggle needs to instantically flip it
    // However on PC when clicking and releasing the dragged value, the toggle shouldn't change value until after release
    // This is because the value the slider ends on after release should be directed by the Lerp below
    void Update()
    {
        if (m_grabbed)
        {
            isOn = m_slider.value >= 0.5f;
        }
        else
        {
            m_slider.value = Mathf.Lerp(m_slider.value, m_targetValue, m_instant ? 1.0f : m_lerpFactor * Time.deltaTime);
        }
    }
}
