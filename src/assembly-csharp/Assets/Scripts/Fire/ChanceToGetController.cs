/*
 * Keeps a UI slider showing the battle controller's m_chanceToGet: Awake finds a child named
 * "Slider" when none is assigned, and each enable copies the current value.
 */
using UnityEngine;
using UnityEngine.UI;

public class ChanceToGetController : MonoBehaviour {

    public Slider slider;

    void Awake()
    {
        if (slider == null)
        {
            Transform child = transform.FindChild("Slider");
            if (child)
            {
                slider = child.GetComponent<Slider>();
            }
        }
    }

    void OnEnable()
    {
        if (slider == null)
        {
            return;
        }
        slider.value = (float)BasicSingleton<BattleController>.instance.m_chanceToGet;
    }
}
