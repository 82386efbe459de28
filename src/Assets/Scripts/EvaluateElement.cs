/*
 * Holds the image and two texts of one reward or loss entry, and switches whether its popup
 * graphic catches raycasts.
 */
using UnityEngine;
using UnityEngine.UI;

public class EvaluateElement : MonoBehaviour
{
    public Image image;
    public Text amountText;
    public Text popupText;

    [SerializeField]
    private Graphic popupEnabler;

    public void enablePopup(bool enable)
    {
        if (popupEnabler)
        {
            popupEnabler.raycastTarget = enable;
        }
    }
}
