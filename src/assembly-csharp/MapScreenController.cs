/*
 * On enable, shows the number of unread journal events on a notification badge, and passes journal
 * and home-base button presses on to the galaxy map controller.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public class MapScreenController : CWScreen
{
    public ButtonNotification m_journalElementsNotification;
    
	void OnEnable ()
    {
        updateJournalElementsNumber(m_journalElementsNotification);
	}

    public void updateJournalElementsNumber(ButtonNotification notification)
    {
        var readTimeStamp = TimeUtil.ConvertDateTimeToUnix(JournalScreenController.getReadTimestampTicks());
        // Counts offline events that are non-null, not NoEvent, and stamped later than the
        // journal's last read time, with both times in Unix form.
        var unreadMessages = PrefabSingleton<Player>.instance.m_offlineEvents.Count(x => x.Value != null && x.Value.offlineEventType != eOfflineEventTypes.NoEvent && x.Value.timestamp > readTimeStamp);
        if (notification)
        {
            notification.setValue(unreadMessages);
        }
    }

    public void onJournalButton()
    {
        BasicSingleton<GalaxyMapController>.instance.onJournalButton();
    }

    public void onHomeBaseButton()
    {
        BasicSingleton<GalaxyMapController>.instance.onHomeBaseButton();
    }
}
