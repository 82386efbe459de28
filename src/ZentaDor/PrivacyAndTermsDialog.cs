/*
 * Shows a privacy and terms dialog until the player accepts it once, storing acceptance in
 * PlayerPrefs. The static done action runs after acceptance, or immediately when acceptance was
 * already stored.
 */
using UnityEngine;

public class PrivacyAndTermsDialog : MonoBehaviour
{
    string key = "PrivacyAndTerms";
    public static System.Action sm_doneAction = null;
    public void onOkClick()
    {
        //save the values
        PlayerPrefs.SetInt(key, 1);

        gameObject.SetActive(false);

        if (sm_doneAction != null)
        {
            sm_doneAction();
        }
    }

    public void onTermsOfServicesClick()
    {
        // Records acceptance and closes the dialog before opening the page.
        onOkClick();
        Application.OpenURL("http://www.stellar-game.example/privacy");
    }

    public void showIfNecessary()
    {
        if (PlayerPrefs.GetInt(key, 0) == 0)
        {
            gameObject.SetActive(true);
        }
        else if (sm_doneAction != null)
        {
            sm_doneAction();
        }
    }
}
