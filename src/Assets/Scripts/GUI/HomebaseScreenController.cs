/*
 * Controls the home base screen and registers itself as the static instance on every Awake.
 * prepare() reads the active planet. On the home planet it shows the build button, refreshes the
 * economy build screen and points the map player panel at the planet; on a resource base it hides
 * the build button. In both cases it updates the player panel, the achievement badge and the map
 * journal count. Badge refreshes can also be requested through a flag, which Update picks up on
 * the next frame. The button handlers open other screens through GUIController.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;

public class HomebaseScreenController : CWScreen
{
	// instance
	public static HomebaseScreenController instance = null;

	private Planet m_planet;
	
	//GUI Stuff
	public Button m_buildButton;
	public PlayerPanel m_playerPanel;
	public PlayerPanel m_mapPlayerPanel;
	public ButtonNotification m_mapElementsNotification;
	public ButtonNotification m_achievementsNotification;

	// Debug properties
	public bool debugAddXp = false;

	private bool m_achievementsNotificationUpdateRequest = true;

	void Awake() 
	{
		// There is no duplicate check, so the last instance to wake becomes the static instance.
		instance = this;
	}

	void Start()
	{
		InboxScreenController inboxScreen = GUIController.instance.getScreenByType(ScreenType.inbox) as InboxScreenController;
		
		if(inboxScreen)
		{
			inboxScreen.queryMessages();
		}
	}

	// Update is called once per frame
	void Update () 
	{
		// Checks for add xp
		if(debugAddXp)
		{
			// While the debug flag is on, each frame adds one eighth of the XP gap to the next
			// level, rounded up; levels at 1000 and 1800 give 100 XP per frame. This needs an
			// entry for the next level.
			PrefabSingleton<Player>.instance.addXp(
                Mathf.CeilToInt((Singleton<GameData>.instance.m_xpLevels[PrefabSingleton<Player>.instance.m_xpLevel + 1].m_minimumXp - Singleton<GameData>.instance.m_xpLevels[PrefabSingleton<Player>.instance.m_xpLevel].m_minimumXp) * 0.125f)
				, false);
		}

		// updateAchievementsNotification clears the flag, so each request leads to one refresh.
		if(m_achievementsNotificationUpdateRequest)
		{
			updateAchievementsNotification();
		}
	}
	
	/** Map button has been clicked */
	public void onMapButton()
	{
        BasicSingleton<Playfield>.instance.setSelectedBuildingDrop(false);
        // Leaving for the galaxy map only happens from the planet state; otherwise only the
        // building drop selection is cleared.
        if (Singleton<GameController>.instance.state == GameController.StateID.Planet)
		{
			GUIController.instance.hideAllScreens();
			Singleton<GameController>.instance.goToGalaxyMap(true);
		}
	}
	/** event handler for build button */
	public void onBuildButton()
	{
        BasicSingleton<Playfield>.instance.setSelectedBuildingDrop(false);
        QuantaStoreScreen.setScreenNameToReShow(null);
		
		GUIController.instance.showScreen(ScreenType.economy);
	}

	public void onInboxButton()
	{	
		GUIController.instance.showScreen(ScreenType.inbox);
		
		// Unlike Start, this finds the inbox through a scene search rather than the GUIController
		// registry.
		InboxScreenController inboxScreen = GameObject.FindObjectOfType<InboxScreenController>();
		if(inboxScreen)
		{
			inboxScreen.queryMessages();
		}
	}
	
	// xp-debug methods
	public void setDebugAddXp(bool value) { debugAddXp=value; }

	public void prepare()
	{
		// prepare depends on the screen registry, so it does nothing until GUIController exists.
		if (GUIController.instance == null)
		{
			return;
		}
		m_planet = Singleton<GameController>.instance.activePlanet;

		if (m_planet != null)
		{
			if (m_planet.isHomeBase())
			{
				//Build BUtton is only visible if planet is home planet
				if (m_buildButton)
				{
					m_buildButton.gameObject.SetActive(true);
				}
				
				BuildScreen buildScreen = GUIController.instance.getScreenByType(ScreenType.economy) as BuildScreen;
				
				if(buildScreen)
				{
					// An empty build screen builds its lists the first time; otherwise it only
					// recounts the available elements.
					if (buildScreen.getNumAllElements() == 0)
					{
						buildScreen.rebuildLists();
					}
					else
					{
						buildScreen.getNumAvailableElements(true);
					}
				}
				if(m_mapPlayerPanel)
				{
					m_mapPlayerPanel.setPlanet(m_planet);
				}
			}
			else if (m_planet.isResourceBase())
			{
				//Build Button is only visible if planet is home planet
				if (m_buildButton)
				{
					m_buildButton.gameObject.SetActive(false);
				}
			}
			else
			{
				// Any planet that is neither a home base nor a resource base is logged as an
				// error, but the player panel is still set.
				Debug.LogErrorFormat("HomebaseScreenCotroller: invalid planet type {0}!",m_planet.resourceType.ToString());
			}
			
			if (m_playerPanel)
			{
				m_playerPanel.setPlanet(m_planet);
			}
		}

		// The badge and journal count are refreshed even when there is no active planet.
		updateAchievementsNotification();
		
		if(m_mapElementsNotification)
		{
			MapScreenController mapScreen = GUIController.instance.getScreenByType(ScreenType.map) as MapScreenController;
			mapScreen.updateJournalElementsNumber(m_mapElementsNotification);
		}
	}

	public void requestAchievementsNotificationUpdate()
	{
		m_achievementsNotificationUpdateRequest = true;
	}
	
	private void updateAchievementsNotification()
	{
		m_achievementsNotificationUpdateRequest = false;

		if(m_achievementsNotification)
		{
			// The badge shows how many achievements have a reward waiting to be claimed.
			int unlockedAchievements = PrefabSingleton<AchievementController>.instance.m_Achievements.Count(x => x.HasRewardAvailable());
			
			m_achievementsNotification.setValue(unlockedAchievements);
		}
	}

	//Show the Gamecenter achievements
	public void showAchievementsUI()
	{
		Social.ShowAchievementsUI();
	}
	
	public void showTestStory()
	{		
		// Queues a story whose completion dialog list has an empty entry followed by the test
		// dialog.
		Singleton<StoryController>.instance.enqueueStory(new GameData.StoryInfo()
		{
			DialogWhenCompleted = new string[] { string.Empty, "Test_01" }	//string.Empty is for brak wait
		}
		);
	}
	
	public void onAchievementsButton()
	{
		GUIController.instance.showScreen(ScreenType.achievements);
	}
	
    public void onLeaderboardButton()
    {
        GUIController.instance.showScreen(ScreenType.leaderboard);
    }

	public void onSettingsButton()
	{
		GUIController.instance.showScreen(ScreenType.settings);
	}
}
