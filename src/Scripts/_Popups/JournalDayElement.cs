/*
 * Shows one day of journal stats as a list row. create totals the scout, raid and attack counts,
 * picks a background from the row's position and shows the time since the day's first event.
 * Opening the row marks the journal read, loads the day summary into the galaxy map popup, and
 * pans the camera before showing the popup.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public class JournalDayElement : MonoBehaviour
{
	public GameObject m_backgroundEven;
	public GameObject m_backgroundOdd;
	
	public Text m_scoutsText;
	public Text m_attacksText;
	public Text m_raidsText;
	public Text m_timestampText;
	
	private JournalScreenController.DayStats m_dayStats;
	
	public void create(JournalScreenController.DayStats dayStats)
	{
		m_dayStats = dayStats;
		
		// The background comes from the sibling index, so the row must already be parented when
		// create runs; index 0 counts as even.
		if(base.transform.parent != null && m_backgroundEven != null && m_backgroundOdd != null)
		{
			bool even = base.transform.GetSiblingIndex() % 2 == 0;
			m_backgroundEven.SetActive(even);
			m_backgroundOdd.SetActive(!even);
		}
		
		// Each count is the sum of the Value of every entry, so an empty collection shows 0.
		if(m_scoutsText) m_scoutsText.text = dayStats.m_scouts.Sum(x => x.Value).ToString();
		if(m_raidsText) m_raidsText.text = dayStats.m_raids.Sum(x => x.Value).ToString();
		if(m_attacksText) m_attacksText.text = dayStats.m_attacks.Sum(x => x.Value).ToString();
		// The time shown is measured from now at creation and is not updated afterward.
		CWUtil.localizeTranslationFormat(m_timestampText, HumanReadableTimer.formatTime(System.DateTime.UtcNow - dayStats.m_firstTimestampOfDay));
	}
	
	public void onOpenButtonClicked()
	{
		if(m_dayStats == null)
			return;
		
		JournalScreenController.setReadTimestampToNow();
		
		BasicSingleton<GalaxyMapController>.instance.setPlanetPopupToDailySummary(m_dayStats);
		// The popup is shown only in the pan's completion callback, once the camera has reached
		// the target.
		BasicSingleton<GalaxyMapController>.instance.panCameraToPlanet( null, JournalScreenController.instance.setPlanetPopupTarget(), ()=>{
			BasicSingleton<GalaxyMapController>.instance.showPlanetPopup();
			});
	}
}
