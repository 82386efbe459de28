/*
 * Builds the inbox from one fixed message whose read flag and date come from PlayerPrefs, creates
 * an InboxElement row for each message, and keeps a badge showing the unread count. queryMessages
 * fills the list and then calls populate, which only shows what is already in the list. Disabling
 * the screen stores the read flag and marks everything read.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using DarkTonic.MasterAudio;
using I2.Loc;

public class InboxScreenController : CWScreen
{
	public Transform m_elementsHolder;
	public GameObject m_elementPrefab;
	public ButtonNotification m_buttonNotification;
	
	private List<InboxMessage> m_inboxMessages = new List<InboxMessage>();
	
	void Awake()
	{
	}
	
	public void queryMessages()
	{
		m_inboxMessages.Clear();
		
		string key_date = "message_v0_7_date";
		long nowTicks = DateTime.UtcNow.Ticks;
        // If no date is stored, the current UTC ticks are used, so the message shows today's date;
        // this class never writes the date key.
        string timestamp = PlayerPrefs.GetString(key_date, nowTicks.ToString());
        DateTime date = new DateTime(long.Parse(timestamp));

		InboxMessage message_0_7 = new InboxMessage()
		{
			m_titleTerm = "Inbox/Messages/0.7/Title",
			m_descriptionTerm = "Inbox/Messages/0.7/Description",
			m_read = PlayerPrefs.GetInt("message_v0_7_read", 0) == 0 ? false : true,
			m_date = date,
			m_logoType = InboxMessage.LogoType.brinorio,
			m_videoUrl = null
		};
		m_inboxMessages.Add(message_0_7);

        populate();
	}
	
	protected void OnDisable()
	{
		PlayerPrefs.SetInt("message_v0_7_read", 1);
		makeAllRead();
	}

	public void populate()
	{
		clear();
		
		// even starts false and flips after each row, so the first row gets the odd background.
		bool even = false;
		foreach(InboxMessage message in m_inboxMessages) {
            GameObject instanceGO = Instantiate(m_elementPrefab) as GameObject;
            instanceGO.transform.SetParent(m_elementsHolder, false);
            InboxElement instance = instanceGO.GetComponent<InboxElement>();
			instance.create(message, even);
			even = !even;
        }
        
        updateNotification();
	}
	
	public void clear()
	{
		while (m_elementsHolder.childCount != 0) {
			Transform child = m_elementsHolder.GetChild(0);
			// Destroy takes effect later, so the child is detached first; this lowers childCount
			// at once, and without it the loop would never end.
			child.SetParent(null);
			if( child.gameObject ) {
				Destroy(child.gameObject);
			}
		}
	}
	
	public void updateNotification()
	{
		if( m_buttonNotification ) {
			m_buttonNotification.setValue(m_inboxMessages.Count(x => !x.m_read));
		}
	}
	
	public void makeAllRead()
	{
        foreach(InboxMessage message in m_inboxMessages){
            if( message != null ) {
                message.m_read = true;
            }
        }

		// The true argument includes inactive rows, and each setSeenState call also runs
		// updateNotification.
		foreach(InboxElement child in m_elementsHolder.GetComponentsInChildren<InboxElement>(true)) {
			if( child ) {
				child.setSeenState(true);
			}
		}
		
		updateNotification();
	}
}
