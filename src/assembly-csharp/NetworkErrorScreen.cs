/*
 * Sets a localized title for the given network error and quits the application when its close
 * button is pressed.
 */
using UnityEngine;
using UnityEngine.UI;

public class NetworkErrorScreen : CWScreen
{
    public Text m_titleText;

    NetworkError m_networkError;

    public void create(NetworkError networkError)
    {
        m_networkError = networkError;

        switch (m_networkError)
        {
            case NetworkError.ConnectionLost:
                m_titleText.text = I2.Loc.LocalizationManager.GetTermTranslation("Other/Connection Lost");
                break;
            case NetworkError.BaseIsUnderAttack:
                m_titleText.text = I2.Loc.LocalizationManager.GetTermTranslation("Other/Base Is Under Attack");
                break;
            // Unlisted values fall back to the Connection Lost title and log an error.
            default:
                m_titleText.text = I2.Loc.LocalizationManager.GetTermTranslation("Other/Connection Lost");
                Debug.LogError("Unhandled enum: N");
                break;
        }
    }

    /// <summary>
    /// Closing quits the whole application rather than returning to an earlier screen.
    /// </summary>
    public void onCloseButton()
    {
        Application.Quit();
    }
}
