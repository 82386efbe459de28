/*
 * Shows one inbox message as a list row. create fills the logo, the localized title and
 * description, the date and an alternating background from an InboxMessage, and shows a button
 * only for YouTube messages that have a video id. Clicking the row's button opens that video and
 * marks the message read. setSeenState writes the read flag into the shared message object,
 * recolors the date and asks the inbox screen to refresh its unread badge.
 */
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

public class InboxElement : MonoBehaviour
{
	public GameObject m_backgroundEven;
	public GameObject m_backgroundOdd;
	
	public Image m_logo;
	public Text m_titleText;
	public Text m_descriptionText;
	public Text m_dateText;
	public GameObject m_buttonHolder;
	
	public Color m_unreadColor = Color.yellow;
	public Color m_readColor = Color.white;
	
	[HideInInspector]
	public InboxMessage m_inboxMessage;
	
	private bool hasVideo = false;
	
	void Awake()
	{
	}
	
	public void create(InboxMessage message, bool even)
	{
		m_inboxMessage = message;

		// A null message leaves the row unfilled, and a later setSeenState or onButtonClicked
		// would then fail on m_inboxMessage.
		if( m_inboxMessage == null ) {
			return;
		}

		m_backgroundEven.SetActive(even);
		m_backgroundOdd.SetActive(!even);
		
		// The sprite name is the enum name plus "_logo", so LogoType.youtube asks for
		// "youtube_logo".
		m_logo.sprite = Singleton<GameData>.instance.getSprite(message.m_logoType + "_logo", -1, eSpriteSize.Small);
		m_titleText.text = LocalizationManager.GetTermTranslation(m_inboxMessage.m_titleTerm);
        CWUtil.changeCaseIfNeeded(m_titleText);
        m_descriptionText.text = LocalizationManager.GetTermTranslation(m_inboxMessage.m_descriptionTerm);
        CWUtil.changeCaseIfNeeded(m_descriptionText);
		m_dateText.text = m_inboxMessage.m_date.ToShortDateString();
		setSeenState(m_inboxMessage.m_read);
		
		// hasVideo controls both whether the button is visible and whether onButtonClicked opens a
		// URL.
		hasVideo = m_inboxMessage.m_logoType == InboxMessage.LogoType.youtube && !string.IsNullOrEmpty(m_inboxMessage.m_videoUrl);
		m_buttonHolder.gameObject.SetActive(hasVideo);
	}
	
	public void onButtonClicked()
	{
		if (hasVideo) {
			Application.OpenURL("http://www.youtube.com/watch?v=" + m_inboxMessage.m_videoUrl);
		}
		
		// The message is marked read even when no video opens.
		setSeenState(true);
	}
	
	public void setSeenState(bool seen)
	{
		m_inboxMessage.m_read = seen;
		
		m_dateText.color = seen ? m_readColor : m_unreadColor;
		
		// The screen is found by search on each call, so no screen reference has to be kept on the
		// row.
		InboxScreenController inboxController = FindObjectOfType<InboxScreenController>();
		if( inboxController ) {
			inboxController.updateNotification();
		}
	}
}
