/*
 * Shows short fading text notices and a separate one-line hint. The static show methods reach the
 * first SystemMessages created, translate the term or fall back to the raw text, format it with
 * the parameters and queue a SystemMessageData. checkQueue runs on each add and every frame. It
 * spawns a SystemMessageElement for each queued message allowed at the current Location and
 * removes the shown ones. Each element counts down its own timer, fades and destroys itself, while
 * setCallout drives the hint line directly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using I2.Loc;
using UnityEngine.UI;

/// <summary>
/// One notice on screen that fades and removes itself on a timer.
/// </summary>
public class SystemMessageElement : MonoBehaviour
{
    private Text text;
    private CanvasGroup canvasGroup;

    /// <summary>
    /// Defaults used when setupMessage gets no override: 10 seconds of life, the last 2 of them
    /// spent fading.
    /// </summary>
    private Color textColor = Color.white;
    private float fadeOutTime = 2.0f;
    private float fadeOutTimer = 10.0f;

    private void Awake()
    {
        text = GetComponentInChildren<Text>();
        canvasGroup = GetComponent<CanvasGroup>();
    }

    private void Update()
    {
        // Counts down with GameController.deltaTime, not Unity's frame time.
        fadeOutTimer -= GameController.deltaTime;
        // Alpha stays 1 until the timer drops below the fade time, then falls linearly; e.g. with
        // fade time 3 and 1.5 seconds left, alpha is 0.5.
        if (fadeOutTime != 0) canvasGroup.alpha = Mathf.Min(fadeOutTimer / fadeOutTime, 1);
        if(fadeOutTimer <= 0) Destroy(gameObject);
    }

    public void setupMessage(SystemMessages.SystemMessageData messageData)
    {
        // A null or empty message removes the object at once, so nothing is shown.
        if (messageData == null || string.IsNullOrEmpty(messageData.message))
        {
            DestroyImmediate(gameObject);
            return;
        }

        text.text = messageData.message;
        CWUtil.changeCaseIfNeeded(text);

        // The nullable fields override the defaults only when set.
        if (messageData.color != null)
        {
            textColor = messageData.color.Value;
        }

        text.color = textColor;

        if (messageData.messageDuration != null)
        {
            fadeOutTimer = messageData.messageDuration.Value;
        }

        if (messageData.fadeOutDuration != null)
        {
            fadeOutTime = messageData.fadeOutDuration.Value;
        }
    }
}

public class SystemMessages : CWScreen 
{
    private static SystemMessages instance;

    [Range(1,20)]
    public float messageDuration = 8;

    [Range(0.1f,10)]
    public float fadeOutDuration = 3;

    /// <summary>
    /// When a new notice pushes the count above this, the oldest one is destroyed.
    /// </summary>
    public int maxMessages = 6;
    public Color m_normalColor = Color.white;
    public Color m_errorColor = Color.red;
    public GameObject liveServersText;
    public static string buildFinishedTerm = "Build/_Common/Deploy building finished";
    public static string buildTurretFinishedTerm = "Build/_Common/Deploy turret finished";
    public static string upgradeFinishedTerm = "Build/_Common/Upgrade finished";
    public static string loadingFinishedTerm = "Build/_Common/Loading units finished";
    public static string baseIsFullTerm = "Build/_Common/Base is full";

    [Header("System Messages")]
    public GameObject messageHolder;
    public GameObject messagePrefab;

    // Region / Callout system message
    #region CalloutSystemMessage
    [Header("Hint Line")]
    public GameObject m_hintLineHolder;
	public Text m_hintText;
	#endregion

    /// <summary>
    /// Ordered NonBattle (0), AfterBattle (1), EvenInBattle (2). A message shows while the current
    /// location is at or below its own.
    /// </summary>
    public enum Location
    {
        NonBattle,
        AfterBattle,
        EvenInBattle
    }

    public class SystemMessageData
    {
        public Location location;
        public string message;
        public Color? color;
        public float? messageDuration;
        public float? fadeOutDuration;
        /// <summary>
        /// Set by showMessageNow, and checkQueue removes shown messages from the queue.
        /// </summary>
        public bool shown;

        public bool shouldShow(Location currentLocation)
        {
            // E.g. at current location AfterBattle, messages tagged AfterBattle or EvenInBattle
            // show, while NonBattle ones wait in the queue.
            return currentLocation <= location;
        }
    }

    /// <summary>
    /// Defaults to NonBattle, the lowest value, so every message shows until enableMessages raises
    /// it.
    /// </summary>
    private Location m_currentLocation;
    private List<SystemMessageData> m_messageQueue = new List<SystemMessageData>();

    //-------------------------------------------------
    /// <summary>
    /// Initialization
    /// </summary>
    private void Awake()
    {
        // Only the first instance becomes the static target, and later ones receive no static
        // calls.
        if (instance == null)
        {
            instance = this;
        }

        m_messageQueue.Clear();

        liveServersText.SetActive(false);
    }

    private void Update()
    {
        checkQueue();
    }

    //-------------------------------------------------
    /// <summary>
    /// Will display any of queued messages of that level and lower. Also sets the location to this.
    /// </summary>
    /// <param name="newLocation">requested message level</param>
    public static void enableMessages(Location newLocation)
    {
        if (instance)
        {
            instance.m_currentLocation = newLocation;
        }
    }

    public static void clearAllMessages ()
    {
        if (!instance) return;
        // Destroys spawned notices and also drops messages still waiting for their location.
        foreach(Transform child in instance.messageHolder.transform)
        {
            if(child.gameObject)
            {
                Destroy (child.gameObject);
            }
        }
        if (instance)
        {
            instance.m_messageQueue.Clear();
        }
    }

    public static void showErrorMessageAt(string message, Location location, float? duration = null, params object[] parameters)
    {
        if(instance)
        {
            instance.showMessageInternal(message, instance.m_errorColor, duration, location, parameters);
        }
    }

    public static void showErrorMessage ( string message, float? duration = null, params object[] parameters )
    {
        if(instance)
        {
            instance.showMessageInternal(message, instance.m_errorColor, duration, Location.NonBattle, parameters);
        }
    }

    public static void showMessage(string message, float? duration = null, params object[] parameters)
    {
        if(instance)
        {
            instance.showMessageInternal(message, instance.m_normalColor, duration, Location.NonBattle, parameters);
        }
    }

    public static void showMessageAt(string message, Location location, float? duration = null, params object[] parameters)
    {
        if(instance)
        {
            instance.showMessageInternal(message, instance.m_normalColor, duration, location, parameters);
        }
    }

    private void showMessageInternal(string message, Color? color, float? duration, Location location, params object[] parameters)
    {
        // An empty translation falls back to the raw text, so callers may pass plain strings as
        // well as terms.
        string localizedString = LocalizationManager.GetTermTranslation ( message );

        if(localizedString.Length == 0)
        {
            localizedString = message;
        }

        // The text is used as a composite format string filled from parameters.
        localizedString = string.Format(localizedString, parameters);

        SystemMessageData messageData = new SystemMessageData();
        messageData.message = localizedString;
        messageData.color = color;
        // A null duration keeps the element's 10-second default. The fade time always comes from
        // this screen's fadeOutDuration.
        messageData.messageDuration = duration;
        messageData.fadeOutDuration = fadeOutDuration;
        messageData.location = location;

        m_messageQueue.Add ( messageData );
        // Checked at once, so messages allowed now appear without waiting for Update.
        checkQueue();
    }

    private void checkQueue()
    {
        // Messages not allowed at the current location stay queued until the current location
        // falls to or below theirs.
        foreach(SystemMessageData messageData in m_messageQueue)
        {
            if (messageData.shouldShow(m_currentLocation))
            {
                showMessageNow(messageData);
            }
        }

        m_messageQueue.RemoveAll(x => x.shown);
    }

    private void showMessageNow(SystemMessageData messageData)
    {
        if(messageData == null)
        {
            return;
        }

        if (!messageData.shown)
        {
            GameObject messageObject = Instantiate(messagePrefab);
            messageObject.transform.SetParent(messageHolder.transform, false);

            SystemMessageElement messageElementComponent = messageObject.GetComponent<SystemMessageElement>();
            messageElementComponent.setupMessage(messageData);

            // After parenting, a child count above maxMessages destroys child 0, the oldest
            // notice; e.g. with maxMessages 6, the seventh removes the first.
            if (messageHolder.transform.childCount > maxMessages && messageHolder.transform.childCount > 0)
            {
                Transform firstMessageTransform = messageHolder.transform.GetChild(0);
                if (firstMessageTransform.gameObject)
                {
                    Destroy(firstMessageTransform.gameObject);
                }
            }
        }

        // Marked shown on every call, so checkQueue removes it from the queue.
        messageData.shown = true;
    }

    //-------------------------------------------------
    /// <summary>
    /// Same as setCallout, but uses a localization term instead of a raw text.
    /// </summary>
    /// <param name="term">localization term</param>
    public static void setCalloutLocalized(string term)
    {
        // A null term passes null on, which hides the hint line.
        setCallout(term == null ? null : LocalizationManager.GetTermTranslation ( term ));
    }

    //-------------------------------------------------
    /// <summary>
    /// Sets and displays a text on the console-like figure at the top of main screen.
    /// </summary>
    /// <param name="newText">text to be shown</param>
    public static void setCallout(string newText)
    {
        // Returns without doing anything when there is no instance or the hint widgets are
        // missing.
        if(instance == null || instance.m_hintLineHolder == null || instance.m_hintText == null)
        {
            return;
        }

        // Null or empty text hides the hint line instead of showing it blank.
        if (string.IsNullOrEmpty(newText))
        {
            instance.m_hintLineHolder.SetActive(false);
        }
        else
        {
            instance.m_hintLineHolder.SetActive(true);
			instance.m_hintText.text = newText;
            CWUtil.changeCaseIfNeeded(instance.m_hintText);
		}
    }
}
