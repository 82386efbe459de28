/*
 * Each frame, combines up to three optional conditions (a GameObject's own active flag, a
 * behaviour's enabled flag, a toggle's on state) into one flag. It then recolors graphics and
 * switches GameObjects and behaviours on or off to match that flag. Sources left unassigned are
 * ignored, so with none set the flag is true.
 */
using UnityEngine;
using UnityEngine.UI;

public class ToggleTextColorizer : MonoBehaviour
{
    [SerializeField, Header("Sources to check")]
    private GameObject m_gameObjectToCheckIfActive = null;
    [SerializeField]
    private MonoBehaviour m_monobehaviourToCheckIfEnabled = null;
    [SerializeField]
    private Toggle m_toggleToCheckIfIsOn = null;

    [Header("Colorize targets"), SerializeField]
    private Graphic[] m_targetGraphicsToColorize = null;
    [SerializeField]
    private Color m_normalColor;
    [SerializeField]
    private Color m_highlightedColor;

    [Header("Enable/Disable targets"), SerializeField]
    private GameObject[] m_targetGameobjectsToEnable;
    [SerializeField]
    private GameObject[] m_targetGameobjectsToDisable;
    [SerializeField]
    private MonoBehaviour[] m_targetMonobehavioursToEnable;
    [SerializeField]
    private MonoBehaviour[] m_targetMonobehavioursToDisable;
    
    private void Update()
    {
        // Starts true so that &= works as a logical AND over only the assigned sources; for
        // example, object active and toggle off gives false.
        bool isChecked = true;

        if (m_gameObjectToCheckIfActive != null)
        {
            // activeSelf reads only the object's own flag, so a child of an inactive parent still
            // counts as active.
            isChecked &= m_gameObjectToCheckIfActive.activeSelf;
        }

        if (m_monobehaviourToCheckIfEnabled != null)
        {
            isChecked &= m_monobehaviourToCheckIfEnabled.enabled;
        }

        if (m_toggleToCheckIfIsOn)
        {
            isChecked &= m_toggleToCheckIfIsOn.isOn;
        }

        foreach(Graphic target in m_targetGraphicsToColorize)
        {
            // Unassigned or destroyed entries test false and are skipped.
            if (target)
            {
                target.color = isChecked ? m_highlightedColor : m_normalColor;
            }
        }

        foreach (GameObject target in m_targetGameobjectsToEnable)
        {
            if (target)
            {
                target.SetActive(isChecked);
            }
        }

        // Mirrors the loop above with the flag inverted, so these objects are active exactly when
        // the condition fails.
        foreach (GameObject target in m_targetGameobjectsToDisable)
        {
            if (target)
            {
                target.SetActive(!isChecked);
            }
        }

        foreach (MonoBehaviour target in m_targetMonobehavioursToEnable)
        {
            if (target)
            {
                target.enabled = isChecked;
            }
        }

        foreach (MonoBehaviour target in m_targetMonobehavioursToDisable)
        {
            if (target)
            {
                target.enabled = !isChecked;
            }
        }
    }
}
