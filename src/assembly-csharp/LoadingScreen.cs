/*
 * Shows a loading screen that is loaded additively from the "loadingscreen" scene and driven
 * through a static instance. It shows the player id, picks a random background, and picks a
 * localized hint filtered by a stored HQ level. Callers size the progress bar with
 * setProgressBarMaxValue and advance it with setProgressBar or nudgeProgressBar. It can also raise
 * a message window whose texts come from localization terms named after the message type, with a
 * button row or a countdown depending on that type. Awake sets the static instance and OnDestroy
 * clears it, so static calls made before the scene finishes loading find no instance.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System;
using System.Linq;
using I2.Loc;
using UnityEngine.UI;

public class LoadingScreen : MonoBehaviour
{
    /// <summary>
    /// Each name is also a path segment of its localization terms, e.g. BaseUnderAttack reads
    /// "Loading screen/BaseUnderAttack/Title", so renaming a member needs matching terms.
    /// </summary>
    public enum MessageType
    {
        ServerVersionMismatch,
        BaseUnderAttack,
        LoggedInFromOtherDevice,
    }
    /// <summary>
    /// Hint term names must start with this prefix before OnEnable tries the level-range pattern on
    /// them.
    /// </summary>
    const string m_hintsTerms = "Loading hints";
    /// <summary>
    /// PlayerPrefs key whose int value selects hints; a missing key counts as level 0.
    /// </summary>
    public const string m_hqLevelKey = "Hq level for loading hints";
    const string m_iosUrl = "http://www.studio.example/ios";
    const string m_androidUrl = "http://www.studio.example/android";

    public UnityEngine.UI.Text m_hintText;
    public UnityEngine.UI.Text m_playerIdText;
    public UnityEngine.UI.Slider m_progressBar;
    public UnityEngine.UI.RawImage m_background;
    public Texture[] m_loadingImages;
    [SerializeField]
    GameObject m_messageWindow;
    [SerializeField]
    Text m_messageTitleText;
    [SerializeField]
    Text m_messageDescriptionText;
    [SerializeField]
    GameObject m_messageButtonHolder;
    [SerializeField]
    GameObject m_messageCountdownHolder;
    [SerializeField]
    Text m_messageTimeLeftText;
    float m_messageRemainingTime;

    public PrivacyAndTermsDialog m_privacyAndTerms;

    /// <summary>
    /// The single live screen; Awake sets it, and OnDestroy clears it only while it still points at
    /// that object.
    /// </summary>
    private static LoadingScreen m_instance;
    private static string m_playerId = null;
    /// <summary>
    /// Stores the id even when no screen exists, so Awake can show it later; with a live screen it
    /// also writes the id to the label unless it is empty or "0".
    /// </summary>
    public static string playerId
    {
        set
        {
            m_playerId = value;
            if (m_instance != null && !string.IsNullOrEmpty(value))
            {
                // "0" is skipped here, but Awake copies the stored value to the label as it is,
                // including "0".
                if (value != 0.ToString())
                {
                    m_instance.m_playerIdText.localizeTranslationFormat(value);
                }
            }
        }
    }
    public static bool hasInstance()
    {
        return m_instance != null;
    }
    /// <summary>
    /// Requests the scene lazily; LoadScene finishes on the next frame, so the call that triggers
    /// the load still returns null.
    /// </summary>
    public static LoadingScreen instance
    {
        get
        {
            if (m_instance == null)
            {
                Debug.Log("LoadingScreen instance was called, but there was no instance. Loading 'loadingscreen' scene...");
                load();
            }
            return m_instance;
        }
    }
    /// <summary>
    /// Only a live instance stops the request; extra copies loaded in the meantime are removed by
    /// the duplicate check in Awake.
    /// </summary>
    public static void load()
    {
        if (m_instance == null)
        {

            SceneManager.LoadScene("loadingscreen", LoadSceneMode.Additive);
        }
    }
    public static void unload()
    {
        if (m_instance != null)
        {

            SceneManager.UnloadScene("loadingscreen");
        }
    }
    // Use this for initialization
    void Awake()
    {
        // A second copy destroys its whole GameObject at once and returns before touching the
        // static or any UI.
        if (m_instance != null && m_instance != this)
        {
            DestroyImmediate(gameObject);
            return;
        }
        m_instance = this;


        if (m_background)
        {
            // Null slots are dropped first so the pick always lands on a real texture; Range's
            // upper bound is exclusive, so with 3 textures it returns 0, 1 or 2.
            var list = m_loadingImages.Where(x => x != null).ToList();
            if (list != null && list.Count > 0)
            {
                m_background.texture = list[UnityEngine.Random.Range(0, list.Count)];
            }
        }
        if (m_playerIdText)
        {
            m_playerIdText.text = m_playerId;
        }
        hideMessageWindow();
    }
    /// <summary>
    /// Runs on every enable, so each showing gets a fresh hint and an empty progress bar.
    /// </summary>
    void OnEnable()
    {
        if (m_hintText)
        {
            var m_hintsTag = string.Empty;
            // Term names carry their level range, e.g. "Loading hints/3_mincc2_maxcc5" gives min 2
            // and max 5, so that hint is kept for levels 2 through 5 inclusive.
            const string regExStr = @"\d+_mincc(\d+)_maxcc(\d+)";
            var regEx = new Regex(regExStr);
            var hqLevel = PlayerPrefs.HasKey(m_hqLevelKey) ? PlayerPrefs.GetInt(m_hqLevelKey) : 0;
            var validHintTerms = new List<string>();
            foreach (var item in LocalizationManager.GetTermsList().FindAll(x => x.StartsWith(m_hintsTerms)))
            {
                var groups = regEx.Match(item).Groups;
                if (groups.Count != 3)
                {
                    continue;
                }
                int minLevel = 0, maxLevel = int.MaxValue;
                // TryParse writes 0 to its out argument when parsing fails, so an unparsable
                // capture sets that bound to 0 rather than keeping the starting value.
                int.TryParse(groups[1].Value, out minLevel);
                int.TryParse(groups[2].Value, out maxLevel);
                if (hqLevel >= minLevel && hqLevel <= maxLevel)
                {
                    validHintTerms.Add(item);
                }
            }
            // When no term is in range, a fixed welcome line is shown instead of a translation.
            if (validHintTerms.Count == 0)
            {
                m_hintText.text = "Welcome to Colony Wars";
            }
            else
            {
                m_hintsTag = validHintTerms[UnityEngine.Random.Range(0, validHintTerms.Count)];
                m_hintText.text = LocalizationManager.GetTermTranslation(m_hintsTag);
            }
        }

        setProgressBar(0);
    }
    void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }
    public void setProgressBarMaxValue(int value)
    {
        if (m_progressBar)
        {
            m_progressBar.maxValue = value;
        }
    }

    public void setProgressBar(int value)
    {
        if (m_progressBar)
        {
            m_progressBar.value = value;
        }
    }

    public void nudgeProgressBar()
    {
        if (m_progressBar)
        {
            // The slider value is a float; the cast drops any fraction before adding one, and the
            // slider clamps the result to its max value.
            setProgressBar((int)m_progressBar.value + 1);
            Debug.LogFormat("Settings progress bar to {0} / {1} at {2}", m_progressBar.value, m_progressBar.maxValue, Time.realtimeSinceStartup);
        }
    }

    /// <summary>
    /// Does nothing unless every window reference is assigned; the countdown coroutine starts only
    /// for BaseUnderAttack with a positive time.
    /// </summary>
    public void showMessageWindow(MessageType messageType, float remainingTimeInSeconds = 0)
    {
        if (m_messageButtonHolder == null ||
            m_messageDescriptionText == null ||
            m_messageTimeLeftText == null ||
            m_messageTitleText == null ||
            m_messageWindow == null ||
            m_messageCountdownHolder == null)
        {
            return;
        }

        var messageIDStr = messageType.ToString();
        m_messageRemainingTime = remainingTimeInSeconds;
        m_messageWindow.SetActive(true);
        m_messageTitleText.text = LocalizationManager.GetTermTranslation("Loading screen/" + messageIDStr + "/Title");
        m_messageTitleText.changeCaseIfNeeded();
        m_messageDescriptionText.text = LocalizationManager.GetTermTranslation("Loading screen/" + messageIDStr + "/Description");
        m_messageDescriptionText.changeCaseIfNeeded();
        // The button row shows only for a version mismatch and the countdown row only for an
        // attack; LoggedInFromOtherDevice shows neither.
        m_messageButtonHolder.SetActive(messageType == MessageType.ServerVersionMismatch);
        m_messageCountdownHolder.SetActive(messageType == MessageType.BaseUnderAttack);

        if (messageType == MessageType.BaseUnderAttack)
        {
            if (remainingTimeInSeconds > 0)
            {
                StartCoroutine(messageTimerUpdater());
            }
        }
    }

    public void hideMessageWindow()
    {
        if (m_messageWindow)
        {
            m_messageWindow.SetActive(false);
        }
    }
    
    public void onStoreButton()
    {
        var url = string.Empty;
        {
            url = m_androidUrl;
        }
        Debug.LogFormat("Store button clicked. Opening {0}", url);
    }

    /// <summary>
    /// Shows the remaining time in whole seconds rounded up, so 0.2 s left reads as 1 second; the
    /// loop ends once the time reaches zero or below.
    /// </summary>
    IEnumerator messageTimerUpdater()
    {
        while (m_messageRemainingTime > 0)
        {
            if (m_messageTimeLeftText)
            {
                m_messageTimeLeftText.text = HumanReadableTimer.formatTime(Mathf.CeilToInt(m_messageRemainingTime));
            }

            // Waits for the end of the frame, then subtracts that frame's deltaTime from the
            // remaining time.
            yield return new WaitForEndOfFrame();
            m_messageRemainingTime -= Time.deltaTime;
        }

        Debug.LogWarning("Time is over. Trying to log in again.");
    }
}
