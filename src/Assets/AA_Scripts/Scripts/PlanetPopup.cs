/*
 * Drives the galaxy-map planet popup, filling its buttons, owner line, level, race icons, loot and
 * side panels from a planet or from a journal raid event. There are three entry points: populate()
 * for a clicked planet, populate(JournalElement, EventBase) for a journal entry, and
 * populateDailySummary. The two populate overloads set shared fields (m_owner, m_opponent,
 * m_eventBase, m_loot, the term postfix and reward title term) and then call setLootDisplay and
 * populateInner, which read them. m_parentPlanet has to be assigned before any populate call.
 * show() and hide() drive the Animator and a coroutine that hides the buttons, and onButtonClicked
 * routes button presses to controllers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class PlanetPopup : MonoBehaviour {
	public Transform[] m_transformsToScaleWithCamera;

	[Header("Buttons")]
	public Button m_scoutButton;
	public Button m_attackButton;
	public Button m_goHereButton;
	public Button m_replayButton;
	public Button m_collectQuantaButton;
	public Button m_findNewOpponentButton;
	public GameObject m_noQuantaToEarn;

	public Text m_attackCost;

	[Header("Planet and user info")]
	public GameObject[] m_infoPanelElements;
	public GameObject[] m_showIfHomeBase;
	public GameObject[] m_headerToHide;
	public Text m_planetTypeText;
	public Text m_xpLevelText;
	public Text m_playerNameText;
	public Image m_ownerMedalIcon;
	public Image m_planetTypeIcon;
	public Image m_raceIconLeft;
	public Image m_raceIconRight;
	/// <summary>
	/// Each populate overload overwrites this before populateInner reads it; populateDailySummary
	/// leaves it as it was.
	/// </summary>
	private ePlanetOwnerType m_owner = ePlanetOwnerType.Scavenger;

	[Header("Rewards")]
	public GameObject m_rewardHolder;
	public Text m_rewardTitle;
	public Text m_rewardUranium;
	public Text m_rewardIridium;
	public Text m_rewardCarbon;
	public Text m_rewardMedals;
	/// <summary>
	/// Localization term keys for the loot header; setLootDisplay translates whichever one
	/// m_rewardTitleTerm currently holds.
	/// </summary>
	private const string m_rewardPossibleVictoryTerm = "Attack and Scout/Reward title/Resources earnable";
	private const string m_rewardMyVictoryTerm = "Attack and Scout/Reward title/Resources gained";
	private const string m_rewardMyLossTerm = "Attack and Scout/Reward title/Resources lost";

	/// <summary>
	/// Replaced with the planet attack cost each time populateInner shows a planet not owned by the
	/// player, so it holds the cost last shown on the attack button.
	/// </summary>
	public EconomyData m_attackEconomy = new EconomyData();

	[Header("Colony")]
	public GameObject[] m_colonyPanelElements;
	public Text m_iridiumPerHourText;

	[Header("Production")]
	public GameObject m_productionPerHourPanel;
	public Text m_productionPerHourText;

	[Header("Journal objects")]
	public GameObject m_attackersPanel;
	public GameObject m_noAttackersPanel;
	public Transform m_attackersHLG;
	public Text m_attackersTitle;
	public GameObject m_attackerPrefab;
	public Text m_earnableQuantaAmount;
	/// <summary>
	/// populateInner hides this set and shows m_hideIfJournalClicked; the journal overload then
	/// inverts both sets after populateInner returns.
	/// </summary>
	public GameObject[] m_hideIfPlanetClicked;
	public GameObject[] m_hideIfJournalClicked;
	/// <summary>
	/// Appended to a planet type term to pick a journal-specific title, e.g. Colony term + "
	/// defense failed" + "/PlanetPopup".
	/// </summary>
	public const string m_termAttackSuccessfulPostfix = " attack successful";
	public const string m_termAttackFailedPostfix = " attack failed";
	public const string m_termDefenseSuccessfulPostfix = " defense successful";
	public const string m_termDefenseFailedPostfix = " defense failed";
	public const string m_termEndingPopupTitle = "/PlanetPopup";
	public const string m_termEndingJournalElement = "/JournalElement";
	public const string m_unitsDeployedByMeTerm = "Journal/Raid overview popup/Units deployed and destroyed by me";
	public const string m_unitsDeployedByEnemyTerm = "Journal/Raid overview popup/Units deployed and destroyed by enemy";

	[Header("Daily summary objects")]
	public GameObject[] m_dailySummaryPanelElements;
	public Text m_dailySummaryTimestampText;
	public Text m_dailySummaryScoutsText;
	public Text m_dailySummaryAttacksText;
	public Text m_dailySummaryRaidsText;

	[HideInInspector] public Planet m_parentPlanet;
	private GalaxyData.Opponent m_opponent;
	private JournalElement m_journalElement;
	private EventBase m_eventBase;
	private Loot m_loot;

	public const string m_planetTypeResourceBaseTerm = "Attack and Scout/Planet Type/Space Mine";
	public const string m_planetTypeColonyTerm = "Attack and Scout/Planet Type/Colony";
	public const string m_planetTypeHomeBaseTerm = "Attack and Scout/Planet Type/Home Base";
	/// <summary>
	/// Empty for a plain planet click; the journal overload sets it to a result postfix plus
	/// m_termEndingPopupTitle.
	/// </summary>
	private string m_planetTypeTermPostfix = string.Empty;
	/// <summary>
	/// Can be null after the journal overload, and setLootDisplay then hides the loot block.
	/// </summary>
	private string m_rewardTitleTerm = string.Empty;

	[SerializeField] private ResourcePopupController m_resourcePopupController = null;
	
	/// <summary>
	/// Marks an opponent name that is really a localization key under "Map/Planet name/".
	/// </summary>
	public const string m_mapFamilyNamePrefix = "<MAP_FAMILY>";

	/// <summary>
	/// Anchors the popup to the parent planet through the galaxy map camera; each populate method
	/// calls this last, so m_parentPlanet must be set.
	/// </summary>
	public void followPlanetTransform() {
		if (m_resourcePopupController) {
			m_resourcePopupController.followNew3DTransform(m_parentPlanet.transform, BasicSingleton<GalaxymapCameraController>.instance.camera, true);
		}
	}

	/// <summary>
	/// Shared body of both populate overloads; it reads the fields they set and returns without
	/// changing any UI when no planet is assigned.
	/// </summary>
	void populateInner() {
		if (m_parentPlanet == null) {
			return;
		}

		bool enemyPlanetOrScavenger = m_owner != ePlanetOwnerType.Me;
		bool planetIsColony = m_parentPlanet.isColony();
		// Never set to true in this method, so populateInner always hides the replay button.
		bool planetIsResourceBase = false;

		foreach (GameObject element in m_hideIfJournalClicked) {
			if (element) {
				element.SetActive(true);
			}
		}
		foreach (GameObject element in m_hideIfPlanetClicked) {
			if (element) {
				element.SetActive(false);
			}
		}

		// Go-here appears only on the player's own non-colony planets; attack and scout appear on
		// every planet the player does not own.
		m_goHereButton.gameObject.SetActive(!enemyPlanetOrScavenger && !planetIsColony);
		m_attackButton.gameObject.SetActive(enemyPlanetOrScavenger);
		m_scoutButton.gameObject.SetActive(enemyPlanetOrScavenger);
		m_replayButton.gameObject.SetActive(planetIsResourceBase);
		// Only for a live (non-journal) planet of another player. Example: with a colony threshold
		// of 3 days, an opponent discovered 4 days ago is older than now minus 3 days, so the
		// button shows; at 2 days it stays hidden.
		if (m_eventBase == null && m_owner == ePlanetOwnerType.OtherPlayer && m_opponent != null) {
			DateTime discoverTime = TimeUtil.ConvertUnixToDateTime(m_opponent.discoverTime);
			m_findNewOpponentButton.gameObject.SetActive(discoverTime < DateTime.UtcNow.AddDays(
				planetIsColony ? -Singleton<EconomyController>.instance.m_daysBeforeNewOpponentButtonIsEnabledForColonies :
				-Singleton<EconomyController>.instance.m_daysBeforeNewOpponentButtonIsEnabledForResourceBases)
			);
		} else {
			m_findNewOpponentButton.gameObject.SetActive(false);
		}

		// A planet that is none of the three kinds leaves the empty term, which is still passed to
		// translation.
		string planetType = string.Empty;
		if (m_parentPlanet.isResourceBase()) {
			planetType = m_planetTypeResourceBaseTerm + m_planetTypeTermPostfix;
		}
		else if (m_parentPlanet.isColony()) {
			planetType = m_planetTypeColonyTerm + m_planetTypeTermPostfix;
		}
		else if (m_parentPlanet.isHomeBase()) {
			planetType = m_planetTypeHomeBaseTerm + m_planetTypeTermPostfix;
		}
		m_planetTypeText.text = I2.Loc.LocalizationManager.GetTermTranslation(planetType);

		int showRace = -1;
		int xpLevel = -1000; //-1000 is a nonexistant level
		bool mapOfHome = m_parentPlanet.isHomeBase();
		// Rewards header starts hidden for home bases; the owner cases below can hide it further,
		// and a journal event turns it back on.
		bool showRewards = !mapOfHome;
		string planetResourceSpecificIcon = "map_empty";

		switch (m_owner) {
			case ePlanetOwnerType.Me:
				showRace = PrefabSingleton<Player>.instance.m_playerProfile.race;
				m_playerNameText.text = PrefabSingleton<Player>.instance.m_playerProfile.name;
				MyPlayerProfileTable playerProfileTable = PrefabSingleton<Player>.instance.m_playerProfile.GetPlayerProfileTable();
				m_ownerMedalIcon.gameObject.SetActive(true);
				m_ownerMedalIcon.sprite = CWUtil.getPlayerRankSprite(playerProfileTable.race, playerProfileTable.currentRank);

				planetResourceSpecificIcon = "map_player";

				// The player's own resource base has nothing to win, so its header stays hidden.
				if (m_parentPlanet.isResourceBase()) {
					showRewards = false;
				}
			break;
			case ePlanetOwnerType.OtherPlayer:
				if (m_opponent != null) {
					Debug.Log("Opponent playerid: " + m_opponent.opponentId);
					showRace = m_opponent.cached_opponentRace;
					m_playerNameText.text = m_parentPlanet.getFriendlyName(false);
					m_ownerMedalIcon.gameObject.SetActive(true);
					m_ownerMedalIcon.sprite = CWUtil.getPlayerRankSprite((byte)showRace, (byte)m_opponent.cached_opponentRank);

					// An opponent without a cached name hides the rewards header.
					if (string.IsNullOrEmpty(m_opponent.cached_opponentName)) {
						showRewards = false;
					}

					planetResourceSpecificIcon = "map_enemy";
				} else {
					showRewards = false;
				}
			break;
			case ePlanetOwnerType.Scavenger:
				showRace = -1;
				m_playerNameText.text = m_parentPlanet.getFriendlyName(false);
				m_ownerMedalIcon.gameObject.SetActive(false);

				planetResourceSpecificIcon = m_parentPlanet.isResourceBase() ? "map_enemy" : "map_empty";
			break;
		}

		if (m_eventBase != null) {
			showRewards = true;
		}

		// For a raid event on a resource base in a solar system slot, the term key ends with the
		// name of enum value 1 (opponent id 0) or 2 (any other id); for a player the translation
		// is used as a format string filled with the opponent name.
		if (m_eventBase != null && m_eventBase is HomebaseAttacked) {
			string explicitName = null;
			if (m_parentPlanet.isResourceBase() && m_eventBase.slotId != -1) {
				string opponent = ((ePlanetOwnerType)(m_opponent.opponentId == 0u ? 1 : 2)).ToString();
				explicitName = I2.Loc.LocalizationManager.GetTermTranslation("Map/Planet name/Resource base/" + opponent);
				if (m_opponent.opponentId != 0u) {
					explicitName = string.Format(explicitName, m_opponent.cached_opponentName);
				}
			} else {
				// Otherwise the event's opponent name is used, and a prefixed name is translated:
				// "<MAP_FAMILY>X" looks up "Map/Planet name/X".
				explicitName = ((HomebaseAttacked)m_eventBase).opponentName;
				if (explicitName.StartsWith(m_mapFamilyNamePrefix)) {
					explicitName = I2.Loc.LocalizationManager.GetTermTranslation("Map/Planet name/" + explicitName.Replace(m_mapFamilyNamePrefix , string.Empty));
				}
			}
			if (!string.IsNullOrEmpty(explicitName)) {
				m_playerNameText.text = explicitName;
			}
		}
		Debug.LogFormat("Clicked planetId: {0}, name {1}, aka {2}", m_parentPlanet.planetid, m_parentPlanet.planetName, m_parentPlanet.getFriendlyName(false));

		// Appends the lowercase resource type name, so "map_enemy" with a type named Carbon gives
		// "map_enemy_carbon".
		if (m_parentPlanet.resourceType != eResourceType.None) {
			planetResourceSpecificIcon = planetResourceSpecificIcon + "_" + m_parentPlanet.resourceType.ToString().ToLower();
		}

		m_planetTypeIcon.sprite = Singleton<GameData>.instance.getSprite(planetResourceSpecificIcon, -1, eSpriteSize.Small);

	//calculating the level of the root of the planet
		if (m_parentPlanet.isResourceBase()) {
			xpLevel = GalaxyDataUtility.getPlanetLevel(m_parentPlanet, GalaxyDataUtility.eGetPlanetLevelOptions.CAN_USE_CACHED_DATA);
		} else if (m_opponent != null) {
			if (m_opponent.opponentId == 0 && Singleton<GameData>.instance.m_LevelInfos.ContainsKey((int)m_opponent.scavengerLayoutId)) {
				//scavenger base
				GameData.LevelInfo levelInfo = Singleton<GameData>.instance.m_LevelInfos[(int)m_opponent.scavengerLayoutId];
				xpLevel = levelInfo.Rating;
				showRace = levelInfo.Race;
			} else if (m_opponent.cached_opponentXPLevel > 0) {
				//if this is a colony the opponent is usually null or empty, so this code block won't run
				xpLevel = m_opponent.cached_opponentXPLevel;
				showRace = m_opponent.cached_opponentRace;
			}
		} else {
			xpLevel = PrefabSingleton<Player>.instance.m_xpLevel;
		}
		// The -1000 default, or any negative level, is displayed as "?".
		m_xpLevelText.text = xpLevel > -1 ? xpLevel.ToString() : "?";

		// Race -1 gets the scavenger logo; the left icon shows for player owners and the right one
		// only for scavengers.
		string iconName = showRace == -1 ? "racelogo_scavenger" : "racelogo_" + CWUtil.getRaceName(showRace).ToLower();
		m_raceIconRight.sprite = m_raceIconLeft.sprite = Singleton<GameData>.instance.getSprite(iconName, -1, eSpriteSize.Small);
		m_raceIconLeft.gameObject.SetActive(m_owner != ePlanetOwnerType.Scavenger);
		m_raceIconRight.gameObject.SetActive(m_owner == ePlanetOwnerType.Scavenger);

		if (enemyPlanetOrScavenger) {
			m_attackEconomy = Singleton<GameData>.instance.getPlanetAttackCost();
			if (m_attackCost) {
				m_attackCost.text = m_attackEconomy.m_iridium.ToString();
			}
		}

		// The colony panel shows only for the player's own colony outside the journal; otherwise
		// the info panel shows. The daily summary panel is always hidden here.
		planetIsColony = planetIsColony && !enemyPlanetOrScavenger && m_eventBase == null;
		foreach (GameObject element in m_colonyPanelElements) {
			if (element) {
				element.SetActive(planetIsColony);
			}
		}
		foreach (GameObject element in m_infoPanelElements) {
			if (element) {
				element.SetActive(!planetIsColony);
			}
		}
		foreach (GameObject element in m_dailySummaryPanelElements) {
			if (element) {
				element.SetActive(false);
			}
		}

		if (planetIsColony) {
			// The iridium rate depends on how many colonies the player owns, counted across all
			// planets.
			int colonyCount = Array.FindAll(Singleton<PlanetController>.instance.Planets, x => x.isColony() && x.GetPlanetOwnerType() == ePlanetOwnerType.Me).Length;
			CWUtil.localizeTranslationFormat(m_iridiumPerHourText, PrefabSingleton<Player>.instance.GetIridiumPerColonyPerHour(colonyCount));
		}

		foreach (GameObject element in m_showIfHomeBase) {
			if (element) {
				element.SetActive(mapOfHome);
			}
		}

		foreach (GameObject element in m_headerToHide) {
			if (element) {
				element.SetActive(showRewards);
			}
		}

		// The production panel shows for resource bases only, whoever owns them.
		bool amountPanelVisible = m_parentPlanet.isResourceBase();
		m_productionPerHourPanel.SetActive(amountPanelVisible);
		if (amountPanelVisible && m_productionPerHourText) {
			m_productionPerHourText.text = m_parentPlanet.resourcePerHour.ToString();
		}
	}

	/// <summary>
	/// Shows loot only when visible is requested and the loot is non-empty, then hides each
	/// resource row whose value is 0; e.g. Uranium 0 and Iridium 50 shows only the iridium row.
	/// Medals show only when showMedals is set, which only the journal overload does.
	/// </summary>
	void setLootDisplay(bool visible, bool showMedals) {
		visible = visible && m_loot != null && !m_loot.isEmpty();
		m_rewardHolder.SetActive(visible);
		if (visible) {
			m_rewardUranium.transform.parent.gameObject.SetActive(m_loot.Uranium != 0);
			m_rewardIridium.transform.parent.gameObject.SetActive(m_loot.Iridium != 0);
			m_rewardCarbon.transform.parent.gameObject.SetActive(m_loot.Carbon != 0);
			m_rewardMedals.transform.parent.gameObject.SetActive(showMedals && m_loot.Medal != 0);
			m_rewardUranium.text = m_loot.Uranium.ToString();
			m_rewardIridium.text = m_loot.Iridium.ToString();
			m_rewardCarbon.text = m_loot.Carbon.ToString();
			m_rewardMedals.text = m_loot.Medal.ToString();
		}
		// Translated even when the loot block is hidden.
		if (m_rewardTitle) {
			m_rewardTitle.text = I2.Loc.LocalizationManager.GetTermTranslation(m_rewardTitleTerm);
		}
	}

	/// <summary>
	/// Entry point for a clicked map planet: it clears journal state, takes owner and opponent from
	/// the planet, and loads loot only for planets the player does not own, before filling the
	/// rest.
	/// </summary>
	public void populate() {
		if (m_parentPlanet == null) {
			return;
		}
		// Cleared so populateInner treats this as a live planet rather than a journal entry.
		m_eventBase = null;
		m_owner = m_parentPlanet.GetPlanetOwnerType();
		m_opponent = m_parentPlanet.GetOpponent();
		m_planetTypeTermPostfix = string.Empty;
		m_rewardTitleTerm = m_rewardPossibleVictoryTerm;
		bool enemyOrScavenger = m_owner != ePlanetOwnerType.Me;
		m_loot = enemyOrScavenger ? m_parentPlanet.GetPlanetLoot() : null;
		setLootDisplay(enemyOrScavenger, false);
		populateInner();
		followPlanetTransform();
	}

	/// <summary>
	/// Entry point for a journal entry. m_journalElement and m_eventBase are stored before the
	/// early return for null, AddFriend and ColonyLost events.
	/// </summary>
	public void populate(JournalElement journalElement, EventBase eventBase) { //from the journal screen
		m_journalElement = journalElement;
		m_eventBase = eventBase;
		if (m_eventBase == null || m_eventBase.offlineEventType == eOfflineEventTypes.AddFriend || m_eventBase.offlineEventType == eOfflineEventTypes.ColonyLost) {
			return;
		}
		// A set slot id is handled as the player's own attack: "attack" postfixes, "Resources
		// gained" on a win and the "deployed by me" units title.
		bool fromSolarSystem = eventBase.slotId != -1;
		bool homebaseAttacked = m_eventBase.offlineEventType == eOfflineEventTypes.HomebaseAttacked;
		bool resourcebaseAttacked = m_eventBase.offlineEventType == eOfflineEventTypes.ResourcebaseAttacked;
		HomebaseAttacked args = m_eventBase as HomebaseAttacked;
		m_opponent = null;
		m_loot = null;
		if (homebaseAttacked || resourcebaseAttacked || fromSolarSystem) {
			// Builds a stand-alone opponent from the event fields with planetId 0; the id is
			// overwritten below only for resource base attacks.
			m_opponent = new GalaxyData.Opponent() {
				opponentId = args.opponentID,
				cached_opponentMedals = args.opponentMedals,
				loot = null,
				cached_opponentName = args.opponentName,
				planetId = 0,
				cached_opponentXPLevel = args.opponentLevel,
				cached_opponentRace = args.opponentRace,
				cached_opponentRank = (sbyte)args.opponentRank,
			};
			if (args.attackInfo != null) {
				m_loot = args.attackInfo.loot;
			}
			if (resourcebaseAttacked) {
				m_opponent.planetId = ((ResourceBaseAttacked)m_eventBase).planetID;
			}
		}

		// Opponent id 0, or no opponent at all, is treated as a scavenger.
		m_owner = m_opponent != null && m_opponent.opponentId != 0 ? ePlanetOwnerType.OtherPlayer : ePlanetOwnerType.Scavenger;
		// Example: a home base attack the attacker won gives " defense failed/PlanetPopup" and the
		// "Resources lost" title; a lost defense-free case gives a null title.
		if (fromSolarSystem) {
			m_planetTypeTermPostfix = args.attackerWon ? m_termAttackSuccessfulPostfix : m_termAttackFailedPostfix;
			m_rewardTitleTerm = args.attackerWon ? m_rewardMyVictoryTerm : null;
		} else {
			// With neither attack flag the postfix is null, and the += below leaves just
			// "/PlanetPopup".
			m_planetTypeTermPostfix = homebaseAttacked || resourcebaseAttacked ? args.attackerWon ? m_termDefenseFailedPostfix : m_termDefenseSuccessfulPostfix : null;
			m_rewardTitleTerm = args.attackerWon ? m_rewardMyLossTerm : null;
		}
		m_planetTypeTermPostfix += m_termEndingPopupTitle;
		// Loot, with medals, is shown only when a reward title was chosen, i.e. when the attacker
		// won.
		setLootDisplay(m_rewardTitleTerm != null, true);

		populateInner();
		// Runs after populateInner so the journal layout overrides the planet-click layout it just
		// set.
		foreach (GameObject element in m_hideIfJournalClicked) {
			if (element) {
				element.SetActive(false);
			}
		}
		foreach (GameObject element in m_hideIfPlanetClicked) {
			if (element) {
				element.SetActive(true);
			}
		}

		switch (m_eventBase.offlineEventType) {
			case eOfflineEventTypes.HomebaseAttacked:
			case eOfflineEventTypes.ResourcebaseAttacked:
				if (m_attackersPanel) {
					m_attackersPanel.SetActive(args.attackerunits.Count != 0);
				}
				if (m_noAttackersPanel) {
					m_noAttackersPanel.SetActive(args.attackerunits.Count == 0);
				}

		if (m_attackersTitle) {
					m_attackersTitle.text = I2.Loc.LocalizationManager.GetTermTranslation(fromSolarSystem ? m_unitsDeployedByMeTerm : m_unitsDeployedByEnemyTerm);
		}

				if (m_attackersHLG != null && m_attackerPrefab != null && args.attackerunits.Count != 0) {
					//destroy old lines
					while (m_attackersHLG.childCount > 0) {
						Transform child = m_attackersHLG.GetChild(0);
						if (child && child.gameObject) {
							DestroyImmediate(child.gameObject);
						}
					}

					//create lines
					foreach (UnitsDeployedAndCasualties item in args.attackerunits) {
						GameObject newElement = Instantiate(m_attackerPrefab);
						newElement.transform.SetParent(m_attackersHLG, false);
						AttackingUnitElement element = newElement.GetComponent<AttackingUnitElement>();
						// A prefab without the component or its fields stops row creation; the row
						// already instantiated stays in the grid.
						if (element == null || element.m_amountText == null || element.m_deployedText == null || element.m_level == null || element.m_unitIcon == null) break;

						element.m_amountText.text = item.UnitDied.ToString();
						element.m_deployedText.text = item.UnitDeployed.ToString();
						element.m_level.text = item.UnitLevel.ToString();
						// The unit icon is resolved from the unit type hash to a prefab name, at
						// the unit's level.
						element.m_unitIcon.sprite = Singleton<GameData>.instance.getSprite(Singleton<CWFactory>.instance.getPrefabNameByMurMurHash(item.UnitType), item.UnitLevel, eSpriteSize.Big);
					}

					GridLayoutGroup hlg = m_attackersHLG.GetComponent<GridLayoutGroup>();
					if (hlg) {
						// One column per row up to four, e.g. 2 rows give 2 columns and 6 rows
						// give 4.
						hlg.constraintCount = Mathf.Clamp(hlg.transform.childCount, 1, 4);
					}
				}

				int collectAmount = args.reward;
				// The collect button is offered only for a non-zero reward whose attack info says
				// it is not yet collected, and only when the amount text is assigned.
				bool showPanel = collectAmount != 0 && args.attackInfo != null && args.attackInfo.rewardCollected == 0;
				if (m_earnableQuantaAmount) {
					m_collectQuantaButton.gameObject.SetActive(showPanel);
					m_earnableQuantaAmount.text = collectAmount.ToString();
				}
				if (m_noQuantaToEarn) {
					// The "no quanta" note is shown for a zero reward on defenses only, never on
					// the player's own attacks.
					m_noQuantaToEarn.SetActive(collectAmount == 0 && !fromSolarSystem);
				}
			break;
		}

		followPlanetTransform();
	}

	/// <summary>
	/// Fills the daily summary without calling populateInner, so buttons and owner info keep their
	/// last state. Null stats change nothing.
	/// </summary>
	public void populateDailySummary(JournalScreenController.DayStats dayStats) {
		if (dayStats == null) {
			return;
		}

		if (m_dailySummaryTimestampText) {
			// Shows time elapsed since the day's first entry, measured against UTC now.
			m_dailySummaryTimestampText.text = HumanReadableTimer.formatTime(DateTime.UtcNow - dayStats.m_firstTimestampOfDay);
		}
		if (m_dailySummaryScoutsText) {
			// Each stat passes the sum of its entry values and the entry count, e.g. values 2 and
			// 3 give 5 and 2.
			CWUtil.localizeTranslationFormat(m_dailySummaryScoutsText, dayStats.m_scouts.Sum(x => x.Value), dayStats.m_scouts.Count);
		}
		if (m_dailySummaryAttacksText) {
			CWUtil.localizeTranslationFormat(m_dailySummaryAttacksText, dayStats.m_attacks.Sum(x => x.Value), dayStats.m_attacks.Count);
		}
		if (m_dailySummaryRaidsText) {
			CWUtil.localizeTranslationFormat(m_dailySummaryRaidsText, dayStats.m_raids.Sum(x => x.Value), dayStats.m_raids.Count);
		}

		foreach (GameObject element in m_colonyPanelElements) {
			if (element) {
				element.SetActive(false);
			}
		}
		foreach (GameObject element in m_infoPanelElements) {
			if (element) {
				element.SetActive(false);
			}
		}
		foreach (GameObject element in m_dailySummaryPanelElements) {
			if (element) {
				element.SetActive(true);
			}
		}

		followPlanetTransform();
	}

	/// <summary>
	/// Compares the clicked button with each button field by reference; a button matching none does
	/// nothing.
	/// </summary>
	public void onButtonClicked(Button sourceButton) {
		if (sourceButton == m_scoutButton) {
			BasicSingleton<GalaxyMapController>.instance.onPlanetScoutButton(this);
		} else if (sourceButton == m_attackButton) {
			BasicSingleton<GalaxyMapController>.instance.onPlanetAttackButton(this);
		} else if (sourceButton == m_goHereButton) {
			BasicSingleton<GalaxyMapController>.instance.onPlanetGoHereButton(this);
		} else if (sourceButton == m_replayButton) {
			Singleton<GameController>.instance.replayBattle();
		} else if (sourceButton == m_collectQuantaButton) {
			collectQuanta();
		} else if (sourceButton == m_findNewOpponentButton) {
			BasicSingleton<GalaxyMapController>.instance.onFindNewOpponentButton(this);
		}
	}

	/// <summary>
	/// Pays the reward only for events of type HomebaseAttacked with attack info still marked
	/// uncollected. Marking it collected makes a second click a no-op; the HUD and the journal row
	/// are then refreshed.
	/// </summary>
	void collectQuanta() {
		if (m_eventBase == null) {
			return;
		}
		HomebaseAttacked args = m_eventBase as HomebaseAttacked;
		if (args != null && args.attackInfo != null) {
			if (args.attackInfo.rewardCollected == 0) {
				Debug.LogFormat("Collecting quanta. You should get {0}.", args.reward);
				PrefabSingleton<Player>.instance.AddResource(new TransactionParams() {
					quantaAmount = args.reward,
				});
				CollectResourceSpawner.spawnCollectResource(eResourceType.Quanta, gameObject, args.reward);
				args.RewardCollected();
				ResourceHUDScreenController.instance.setRefresh(false);

				if (m_journalElement) {
					m_journalElement.updateQuantaVisibility();
				}
			}
		}
	}

	#region Animations

	/// <summary>
	/// Stopping coroutines cancels a pending hide, so the buttons are not switched off after the
	/// popup reopens.
	/// </summary>
	public void show() {
		if (m_resourcePopupController) {
			m_resourcePopupController.showPopup();
		}
		StopAllCoroutines();
		Singleton<StoryController>.instance.m_checkButtonsOnNextUpdate = true;
	}

	/// <summary>
	/// Resetting "Show" keeps a queued show trigger from firing after "Hide". The button-hiding
	/// coroutine starts only while this component is enabled.
	/// </summary>
	public void hide() {
		Animator animator = GetComponent<Animator>();
		if (animator) {
			animator.ResetTrigger("Show");
			animator.SetTrigger("Hide");
		}
		StopAllCoroutines();
		if (enabled) {
			StartCoroutine(hideAllButtonsWhenAnimHasFinished());
		}
	}

	IEnumerator hideAllButtonsWhenAnimHasFinished() {
		Animator animator = GetComponent<Animator>();
		if (animator) {
			// A bool is not a yield instruction, so Unity resumes the coroutine on the next frame.
			yield return !animator.IsInTransition(0);
		}
		if (m_scoutButton) {
			m_scoutButton.gameObject.SetActive(false);
		}
		if (m_attackButton) {
			m_attackButton.gameObject.SetActive(false);
		}
		if (m_goHereButton) {
			m_goHereButton.gameObject.SetActive(false);
		}
		if (m_replayButton) {
			m_replayButton.gameObject.SetActive(false);
		}
		if (m_collectQuantaButton) {
			m_collectQuantaButton.gameObject.SetActive(false);
		}
		if (m_findNewOpponentButton) {
			m_findNewOpponentButton.gameObject.SetActive(false);
		}
		Singleton<StoryController>.instance.m_checkButtonsOnNextUpdate = true;
	}

	#endregion

	/// <summary>
	/// Returns 0 without a popup controller. It resets localScale to one before measuring, and that
	/// change to the transform persists, then returns the vertical extent of the world corners.
	/// </summary>
	public float getHeight() {
		if (!m_resourcePopupController) {
			return 0.0f;
		}
		transform.localScale = Vector3.one;
		List<Vector3> corners = m_resourcePopupController.getWorldCorners(true);
		return corners.Max(corner => corner.y) - corners.Min(corner => corner.y);
	}
}
