using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using I2.Loc;

public class JournalElement : MonoBehaviour
{
	public GameObject m_backgroundEven;
	public GameObject m_backgroundOdd;
	public Image m_planetSprite;
	public Image m_eventTypeSprite;
	public Text m_titleText;
	public Text m_quantaAmountText;
	public Text m_timestampText;
	public GameObject m_unreadIndicator;
	public GameObject m_openButton;
	
	public GameObject[] m_showIfHasQuanta;
	
	[HideInInspector]
	public bool m_isAttackEvent;
	
	private EventBase m_eventBase;
	
	void Awake()
	{
	}
	
	public void create(EventBase eventBase)
	{
		m_eventBase = eventBase;
		
		if(base.transform.parent != null)
		{
			bool even = base.transform.GetSiblingIndex() % 2 == 0;
			m_backgroundEven.SetActive(even);
			m_backgroundOdd.SetActive(!even);
		}
		
		ColonyLost colonyLost = m_eventBase as ColonyLost;
		m_isAttackEvent = (m_eventBase.slotId != -1 && colonyLost == null);
		
		bool isScouted = m_eventBase.offlineEventType == eOfflineEventTypes.HomebaseScouted;
		bool isHomebaseAttacked = m_eventBase.offlineEventType == eOfflineEventTypes.HomebaseAttacked;
		bool isSpaceMineAttacked = m_eventBase.offlineEventType == eOfflineEventTypes.ResourcebaseAttacked;
		
		HomebaseAttacked homebaseAttacked = m_eventBase as HomebaseAttacked;
		ResourceBaseAttacked resourceBaseAttacked = m_eventBase as ResourceBaseAttacked;
		
		Planet planet = Singleton<PlanetController>.instance.Homebase;
		if(colonyLost != null)
		{
			planet = Singleton<PlanetController>.instance.getPlanet(colonyLost.planetID);
		}
		else if (resourceBaseAttacked != null)
		{
			planet = Singleton<PlanetController>.instance.getPlanet(resourceBaseAttacked.planetID);
		}
		
		string title = null;
		
		System.DateTime timestamp = TimeUtil.ConvertUnixToDateTime(m_eventBase.timestamp);
		if(planet != null && planet.isHomeBase())
		{
			title = "Attack and Scout/Planet Type/Home Base";
		}
		else if(planet != null && planet.isResourceBase())
		{
			title = "Attack and Scout/Planet Type/Space Mine";
		}
		else
		{
			title = "Attack and Scout/Planet Type/Colony";
		}
		
		string spriteName = (planet == null) ? string.Empty : (planet.cwTerrainType.ToString().ToLower() + "planet");
		
		m_planetSprite.sprite = Singleton<GameData>.instance.getSprite(spriteName, -1, eSpriteSize.Small);
		
		string eventSpriteName = null;
		if(isScouted)
		{
			eventSpriteName = "galaxymap_planeticon_scouted";
		}
		else
		{
			if( m_isAttackEvent ) {
				if( homebaseAttacked.attackerWon ) {
					eventSpriteName = "galaxymap_planeticon_raided";
					title += " attack successful";
				}
				else {
					eventSpriteName = "galaxymap_planeticon_attacked02";
					title += " attack failed";
				}
			}
			else if ( colonyLost != null) {
				title += " defense failed";
				eventSpriteName = "galaxymap_planeticon_lost";
			}			
			else {
				if (homebaseAttacked.attackerWon)
				{
					if(isHomebaseAttacked)
					{
						title += " defense failed";
						eventSpriteName = "galaxymap_planeticon_raided2";
					}
					else
					{
						title += " defense failed";
						eventSpriteName = "galaxymap_planeticon_lost";
					}
				}
				else
				{
					title += " defense successful";
					eventSpriteName = "galaxymap_planeticon_defended";
				}
			}

			title += "/JournalElement";
		}
		
		switch (m_eventBase.offlineEventType)
		{
		case eOfflineEventTypes.HomebaseAttacked:
		case eOfflineEventTypes.ResourcebaseAttacked:
			string unitDetails = string.Empty;
			foreach(var unit in homebaseAttacked.attackerunits)
			{
				unitDetails += string.Format("Deployed {2} pieces of {0} level {1}, and {3} died.\n", 
				             Singleton<CWFactory>.instance.getPrefabNameByMurMurHash(unit.UnitType), unit.UnitLevel, unit.UnitDeployed, unit.UnitDied);
			}
			Debug.LogWarningFormat("{4} has been attacked at {0} by opponent {1}, {2} Opponent casualties:\n{3}",
                                   timestamp.ToString(), homebaseAttacked.opponentID, homebaseAttacked.attackerWon ? "and we have lost" : "but we defeated it!", unitDetails, isSpaceMineAttacked ? "Planet " + resourceBaseAttacked.planetID.ToString() : "Home base");
			break;
		case eOfflineEventTypes.ColonyLost:
			break;
		default:
			return;
		}
		
		m_titleText.text = LocalizationManager.GetTermTranslation(title);

		if( m_isAttackEvent )
		{
			string luckyTarget = string.Empty;
			
			if (planet != null)
			{
				luckyTarget = homebaseAttacked.opponentName;
				if (luckyTarget.StartsWith ("<MAP_FAMILY>"))
				{
					luckyTarget = LocalizationManager.GetTermTranslation ("Map/Planet name/" + luckyTarget.Replace ("<MAP_FAMILY>", string.Empty));
				}
			}

			m_titleText.text = string.Format( m_titleText.text, luckyTarget );
		}

		CWUtil.localizeTranslationFormat( m_timestampText, HumanReadableTimer.formatTime(System.DateTime.UtcNow - timestamp) );

		int quantaAmount = 0;
		if(homebaseAttacked != null)
		{
			quantaAmount = homebaseAttacked.reward;
		}
		if(m_quantaAmountText) m_quantaAmountText.text = quantaAmount.ToString();
		updateQuantaVisibility();
		
		if(m_eventTypeSprite) m_eventTypeSprite.sprite = Singleton<GameData>.instance.getSprite(eventSpriteName, -1, eSpriteSize.Small);
		
		bool unread = timestamp.Ticks > JournalScreenController.getReadTimestampTicks();
		m_unreadIndicator.SetActive(unread);
	}
	
	public void updateQuantaVisibility()
	{
		HomebaseAttacked homebaseAttacked = m_eventBase as HomebaseAttacked;
		bool showQuantaPanel = homebaseAttacked != null && (homebaseAttacked.reward > 0 && homebaseAttacked.attackInfo != null && homebaseAttacked.attackInfo.rewardCollected == 0);

		var list = m_showIfHasQuanta.Where(go => go);
		foreach(var go in list)
		{
			go.SetActive(showQuantaPanel);
		}
	}
	
	public void onOpenButtonClicked()
	{
		if(m_eventBase == null)
			return;
		
		JournalScreenController.setReadTimestampToNow();
		m_unreadIndicator.SetActive(false);
		
		BasicSingleton<GalaxyMapController>.instance.setPlanetPopupToEvent(this, m_eventBase);
		BasicSingleton<GalaxyMapController>.instance.panCameraToPlanet( null, JournalScreenController.instance.setPlanetPopupTarget(),
			()=>
		    {
				if( !(m_eventBase is ColonyLost) ) {
					BasicSingleton<GalaxyMapController>.instance.showPlanetPopup();
				}
			}
		);
	}
}
