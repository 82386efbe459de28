/*
 * Keeps the local player's session state as a scene singleton: profile data, resource collection
 * from owned planets, troops and weaponries for battle, special building levels, XP and rank,
 * explored galaxy areas, offline events and timed invasions of the player's colonies. Loading goes
 * initPlayerProfile, then onPlayerProfileLoaded when the cloud is used, then init; init builds
 * unit type descriptors, fills the landing pads in initTroops and derives the battle lists in
 * getBattleTroopsAndWeaponries. Cloud reads and writes go through the AmazonCloud singleton and
 * finish in callbacks. Update drives invasion timing, offline upgrade timers and tutorial
 * auto-deploys each frame, and postponed effects wait in a queue until the game state matches
 * their location.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.Runtime;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Amazon.DynamoDBv2.DataModel;

/// <summary>
/// Scene singleton reached through PrefabSingleton&lt;Player&gt;.instance; most methods read or
/// write m_playerProfile, so that field must be set (initPlayerProfile or onPlayerProfileLoaded)
/// before they run.
/// </summary>
[Serializable]
[PrefabAttribute("managers/CWPlayer", true, "Controllers")]
public class Player : PrefabSingleton<Player>
{
	/// <summary>
	/// Stored in the static LoadingState: initPlayerProfile sets LOADING and init ends with LOADED
	/// on both its branches.
	/// </summary>
	public enum ePlayerLoadingState
	{
		NEEDINIT,
		LOADING,
		LOADED
	};

	public enum eRaceType
	{
		Alterian,
		Terran,
		LAST
	};

    /// <summary>
    /// Written by OnAttacked, then read and reset by confirmIfHomeBaseWasRaided.
    /// </summary>
    public enum eHomeBaseRaidMode
    {
        NotRaided,
        PartialDamage,
        TotalDestruction
    }

	/// <summary>
	/// Picks the tutorial attacker set that ClearTroops puts on the landing pads.
	/// </summary>
	public enum troopsEnum
	{
		NONE,
		MARINES,
		HERO_AND_MARINES
	}

	public const uint SCAVENGER_ID = 0;

	/// <summary>
	/// Static, so its value is shared by every Player instance and stays across scene reloads.
	/// </summary>
	public static ePlayerLoadingState LoadingState = ePlayerLoadingState.NEEDINIT;

	public PlayerProfileData m_playerProfile;

	/// <summary>
	/// Static id that keys every cloud read and write for this player; getStoredPlayerID returns 0
	/// when no id is stored.
	/// </summary>
	public static uint m_playerid = 0;
	
	public eRaceType	m_debugRace;
	public bool	m_cheatResources;
	public bool	m_cheatExpandResourceCapacity;
	public bool	m_cheatMedalsNow;
	public bool	m_debugEconomyActions;
	public bool	m_debugDisableStory;
	public bool	m_debugUseDemoTroops;	// Demo troop prefabs are manually dragged from the resources...
	public bool	m_debugUseDemoWeaponries;

	public bool	m_debugDisableProjectileDamage;
    /// <summary>
    /// Goes from NotRaided to PartialDamage after a repelled attack and to TotalDestruction after a
    /// lost one; a repelled attack never lowers TotalDestruction.
    /// </summary>
    private eHomeBaseRaidMode m_homeBaseWasRaided;
	
	/* Remaining action points in current base */
	public int		m_actionPoints;

    // events read for offline events
    [NonSerialized]public SortedList<uint, EventBase> m_offlineEvents;

    /// <summary>
    /// Maps a slot number, taken from the digits after "inf" in the queue's property names, to the
    /// event in that slot; a null value marks a free slot for UploadEventInfo.
    /// </summary>
    public Dictionary<int, EventBase> m_EventInfos;

	[TooltipAttribute("Use updated unit and building prefabs, or leave prefab settings")]
	public bool		m_enableUpdateFromSheet = true;
	
	/* Cheat initial resources. If these are set, the values below are instead used for resource allocation. */
	public int		m_cheatIridium = 10000;
	public int		m_cheatCarbon = 10000;
	public int		m_cheatUranium = 10000;
	public int		m_cheatQuanta = 10000;

	/// <summary>
	/// Added to the medal count once, when applyCheatMedals runs with m_cheatMedalsNow set.
	/// </summary>
	public int		m_cheatMedalsDiff = 1;
	
	public int		m_debugWeaponryLevel = 1;

	
	public bool	m_allAreasDiscovered = true;
	/// <summary>
	/// Set by the first LoadOfflineEvents call and not cleared anywhere in this class, so the
	/// offline queue is requested once per instance.
	/// </summary>
	private bool onlyOnce = false;

	/// <summary>
	/// The lastKeepAlive value this client last wrote; checkSetOnlineKeepAlive writes only if the
	/// stored value still equals it.
	/// </summary>
	private uint
					OnlineKeepAlive;

	/// <summary>
	/// Raised by InitTutorialAttackerTroops and consumed by the next Update, which schedules the
	/// tutorial auto-deploys.
	/// </summary>
	private bool m_nextUpdate = false;

	private int m_XpLevel = 1;

	/// <summary>
	/// File name relative to Application.persistentDataPath, used by the three static player id
	/// helpers.
	/// </summary>
	private static string LocalPlayerIDPath = "playerid.txt";
	
	/// <summary>
	/// Filled by calculateMaxStorages from cheat values or warehouse capacities.
	/// </summary>
	public int m_iridiumMaxStorage { get; set; }
	public int m_carbonMaxStorage { get; set; }
	public int m_uraniumMaxStorage { get; set; }

	/// <summary>
	/// The setter calls OnRankStatChange only when the level actually changes, so assigning the
	/// same level again does not re-check the rank.
	/// </summary>
	public int m_xpLevel
	{
		get
		{
			return m_XpLevel;
		}
		set
		{
			if (m_XpLevel != value)
			{
				m_XpLevel = value;
				OnRankStatChange();
			}
		}
	}
	
	/// <summary>
	/// Replaces the bits with 32 cleared ones; galaxyData.exploredAreas is left as it is and
	/// nothing is saved.
	/// </summary>
	public void resetDiscoveredAreas() {
		m_discoveredAreas = new System.Collections.BitArray(32);
	}

	
	/* current dictionary set for special buildings (like upgrade HQ) to modify player`s action points
	 */
	private Dictionary<Building.eSpecialBuildingType, int>	m_specialBuildingLevels = new Dictionary<Building.eSpecialBuildingType, int>();

	/* List of troops available. */
	private List<UnitTypeDescriptor>	m_unitTypeDescriptors = new List<UnitTypeDescriptor>();
	/// <summary>
	/// Rebuilt from m_troopsInLandingPads by getBattleTroopsAndWeaponries, with at most one hero at
	/// the end.
	/// </summary>
	public List<Troop>					m_troopsForBattle = new List<Troop>();
	public List<Weaponry>				m_weaponriesForBattle = new List<Weaponry>();
	/// <summary>
	/// True while a rolled invasion waits for its matchmaking callback; Update does not start
	/// another check while it is set.
	/// </summary>
	private bool						m_invasionGoingOn = false;

	/* The current state of the troops in the landing pad. */
	public const int					kMaxTroops = 8;
	/// <summary>
	/// Size of m_demoWeaponryPrefabs, the weaponries used when m_debugUseDemoWeaponries is set.
	/// </summary>
	public const int					kMaxWeaponry = 8;
	
	/* LandingPad (1-10) * maxtype (4) */
	public List<Troop> m_troopsInLandingPads = new List<Troop>();
	
	/// <summary>
	/// Slots filled in the inspector; initTroops reads them instead of the profile when
	/// m_debugUseDemoTroops is set.
	/// </summary>
	public DemoTroop[] m_demoTroopPrefabs = new DemoTroop[kMaxTroops];
	public Weaponry[] m_demoWeaponryPrefabs = new Weaponry[kMaxWeaponry];

	/// <summary>
	/// Each timer is polled in Update; finished ones go into m_offlineUpgradeTimersToDestroy and
	/// are removed after the loop, because removing from a list during its foreach would throw.
	/// </summary>
	public List<OfflineUpgradeTimer> m_offlineUpgradeTimers = new List<OfflineUpgradeTimer>();
	private List<OfflineUpgradeTimer> m_offlineUpgradeTimersToDestroy = new List<OfflineUpgradeTimer>();
	
	/// <summary>
	/// Takes the first colony table row whose FreedPlanets equals the given count and returns its
	/// per-colony hourly output.
	/// </summary>
	public uint GetIridiumPerColonyPerHour(int nrOfFreePlanets)
	{
		var found = Singleton<GameData>.instance.m_Colonies.FirstOrDefault(x => x.FreedPlanets == nrOfFreePlanets);
		return found.ProductionPerHour;
	}

	/// <summary>
	/// Iridium comes from colonies: the count of my colonies times the per-colony rate at that
	/// count, e.g. 3 colonies at a table rate of 50 give 150 per hour.
	/// </summary>
	public long GetResourcePerHour(eResourceType type)
	{
		if(type == eResourceType.Iridium)
		{
			var found = Array.FindAll(PlanetController.instance.Planets, x => x.isColony() && x.GetPlanetOwnerType() == ePlanetOwnerType.Me).Length;
			return found * GetIridiumPerColonyPerHour(found);
		}
		// Other types add up resourcePerHour over my planets that produce that type; the sum is
		// kept as an int and widened to long.
		return Array.FindAll(PlanetController.instance.Planets, x => x.resourceType == type && x.GetPlanetOwnerType() == ePlanetOwnerType.Me).Aggregate(0, (current, p) => (int)(current + p.resourcePerHour));
	}

	/// <summary>
	/// Storage cap used to limit uncollected production in GetUncollectedResourceFromBases.
	/// </summary>
	public long GetMaxHoldForResource(eResourceType type)
	{
		if (type == eResourceType.Iridium)
		{
			var found = Array.FindAll(PlanetController.instance.Planets, x => x.isColony() && x.GetPlanetOwnerType() == ePlanetOwnerType.Me).Length;
			// Indexes the colony table by position with the colony count, while
			// GetIridiumPerColonyPerHour searches for the matching FreedPlanets value.
			return Singleton<GameData>.instance.m_Colonies[found].ShipCapacity;
		}
        else if (type == eResourceType.Carbon || type == eResourceType.Uranium)
		{
			var found = PlanetController.instance.Planets.Where(x => x.resourceType == type && x.GetPlanetOwnerType() == ePlanetOwnerType.Me);
			// Carbon and uranium caps are the sum of maxCapacity over my planets of that type.
			return found.Sum(x => x.maxCapacity);
		}
		// Fixed cap for any other type, such as Quanta.
		return 10000;
	}

	/// <summary>
	/// Returns how much of a resource has piled up on owned planets at a given unix time.
	/// </summary>
	public int GetUncollectedResourceFromBases(eResourceType type, uint atTimestamp)
	{
		// Quanta are collected on space port level  (So there`s no need for last collected check for quanta apparently)
		if (type == eResourceType.Quanta)
		{
			// if there was NO collection today, return with the default quanta amount; otherwise zero
			return m_playerProfile.dailyRewardLastCollected < getTodaysDailyRewardUnixTime()
				? EconomyController.instance.getDailyRewardQuantaAmount() 
				: 0;
		}

		// Seconds since the last collection turned into hours, e.g. 5400 seconds give 1.5.
		var timespanInHours = (atTimestamp - GetLastCollected(type)) / 3600.0f;
		// Capped by storage and cut to an int, e.g. 100 per hour over 1.5 hours is 150, which a
		// cap of 120 lowers to 120.
		return (int)Math.Min(GetMaxHoldForResource(type), GetResourcePerHour(type) * timespanInHours);
	}

	/// <summary>
	/// Inverse of the hourly rate: the seconds of production an amount stands for, e.g. 30 units at
	/// 120 per hour give 900 seconds; zero or negative amounts give 0.
	/// </summary>
	public uint GetUncollectedTimespan(eResourceType type, int amount)
	{
		if(amount <= 0)
			return 0;
		var rate = GetResourcePerHour(type);
		return (uint)(amount * 3600.0f / rate);
	}

	/// <summary>
	/// Timestamp that the uncollected amount is measured from; any type other than the four listed
	/// throws.
	/// </summary>
	public uint GetLastCollected(eResourceType type)
	{
		switch(type)
		{
		case eResourceType.Iridium:
			return m_playerProfile.iridiumLastCollected;
		case eResourceType.Carbon:
			return m_playerProfile.carbonLastCollected;
		case eResourceType.Uranium:
			return m_playerProfile.uraniumLastCollected;
		case eResourceType.Quanta:
			return m_playerProfile.dailyRewardLastCollected;
		default:
			throw new ArgumentOutOfRangeException("type", type, null);
		}
	}

	/// <summary>
	/// Adds the uncollected amount through AddResource, which reports what fitted (added) and what
	/// did not (remained), then moves the last collected time so the leftover still counts as
	/// uncollected.
	/// </summary>
	public void CollectResourceFromBases(eResourceType type, out int added, out int remained)
	{
		// The amount is worked out before the transaction so that added and remained split exactly
		// this value.
		var amount = GetUncollectedResourceFromBases(type, TimeUtil.UtcNowInUnix());
		var tp = new TransactionParams();
		tp.setAmountByType(type, amount);
		Player.instance.AddResource(tp);
		added = tp.getAddedByType(type);
		remained = tp.getRemainedByType(type);
		switch (type)
		{
			case eResourceType.Iridium:
				// Rewinds the timestamp by the production time of the leftover, e.g. 30 left at
				// 120 per hour sets it to now minus 900 seconds, so those 30 show up again on the
				// next query.
				m_playerProfile.iridiumLastCollected = TimeUtil.UtcNowInUnix() - GetUncollectedTimespan(type, remained);
				break;
			case eResourceType.Carbon:
				m_playerProfile.carbonLastCollected = TimeUtil.UtcNowInUnix() - GetUncollectedTimespan(type, remained);
				break;
			case eResourceType.Uranium:
				m_playerProfile.uraniumLastCollected = TimeUtil.UtcNowInUnix() - GetUncollectedTimespan(type, remained);
				break;
			case eResourceType.Quanta:
				// Stores today's reward moment rather than the collection time, so the quanta
				// reward comes back as soon as the local date changes and that day's moment is
				// later.
				m_playerProfile.dailyRewardLastCollected = getTodaysDailyRewardUnixTime();
				break;
			default:
				throw new ArgumentOutOfRangeException("type", type, null);
		}

		// Timestamps are reported as ints through casts from uint.
		GameStats.instance.ResourcesCollectedFromResourcePlanet((int) m_playerProfile.iridiumLastCollected,
			(int) m_playerProfile.carbonLastCollected, (int) m_playerProfile.uraniumLastCollected, (int) m_playerProfile.dailyRewardLastCollected);
	    ResourceHUDScreenController.instance.setRefresh(false);
	}

	/// <summary>
	/// Today's local midnight plus the configured reward hour, turned into UTC unix time; e.g. an
	/// hour of 10 gives today's 10:00 local time.
	/// </summary>
	public uint getTodaysDailyRewardUnixTime()
	{
        return TimeUtil.ConvertDateTimeToUnix(DateTime.Now.Date.AddHours(EconomyController.instance.getDailyRewardLocalHour()).ToUniversalTime());
	}

    /// <summary>
    /// Handles a finished attack on the home base: updates the defense rating, achievements and
    /// raid flag, takes loot on a loss and tells the story controller.
    /// </summary>
    public void OnAttacked(HomebaseAttacked hba)
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Homebase attacked");
        // A lost defense sets the rating back to 0, while each repelled attack adds 10, so three
        // repelled attacks in a row add 30.
        if (hba.attackerWon)
        {
            /* onse our homebase was raided, we shall be defended against further attacks for a while */
            m_playerProfile.defenseRating = 0;
        }
        else
        {
            /* gradual defense against multiple attacks */
            m_playerProfile.defenseRating += 10;
        }

        /* invictus : successfull base defenses */
        if (!hba.attackerWon)
        {
			// Invictus counts repelled attacks, and BloodHonor grows by the number of attacking
			// units that died.
			AchievementData achieve = PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.Invictus);
            achieve.Increment(1);
			achieve = PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.BloodHonor);
            achieve.Increment(hba.attackerunits.Aggregate(0, (current, ou) => current + ou.UnitDied));

            // Only raises NotRaided, so a TotalDestruction that is not yet confirmed is kept.
            if (m_homeBaseWasRaided == eHomeBaseRaidMode.NotRaided)
            {
                /* flag it for confirmation later */
                m_homeBaseWasRaided = eHomeBaseRaidMode.PartialDamage;
            }
        }
        else
        {
            /* Started! */
            GameStats.instance.BeginStealMode();

            // Runs between BeginStealMode and EndStealMode so the stats code can tell the loot
            // taken during the raid apart.
            LootController.HomebaseRaided(hba);

            /* Done */
            GameStats.instance.EndStealMode();

            m_homeBaseWasRaided = eHomeBaseRaidMode.TotalDestruction;
        }

        // Called after either outcome.
        StoryController.instance.onHomebaseAttacked();
    }

    /// <summary>
    /// Read-and-clear: each recorded raid is reported to one caller, and later calls get NotRaided
    /// until the next attack.
    /// </summary>
    public eHomeBaseRaidMode confirmIfHomeBaseWasRaided()
    {
        var retVal = m_homeBaseWasRaided;
        m_homeBaseWasRaided = eHomeBaseRaidMode.NotRaided;

        return retVal;
    }

    /// <summary>
    /// Nothing happens on a repelled attack; a lost colony is recorded in three steps below.
    /// </summary>
    public void OnResourcebaseAttacked(ResourceBaseAttacked rba)
	{
        if (rba.attackerWon)
        {
            // Records the attacker against the planet in the galaxy data, so BatchgetAllOpponents
            // will later fetch that opponent's profile.
            galaxyData.enemyPlanets.Add(new GalaxyData.Opponent() { opponentId = rba.opponentID, planetId = rba.planetID });
        }

        if (rba.attackerWon)
        {
            PostponedEffectEvent pee = new PostponedEffectEvent();
            pee.m_type = PostponedEffectType.ColonyLost;
            pee.m_location = PostponedEffectLocation.GalaxyMap;
            pee.m_soundGroupName = "GUI/GalaxyMap/Colony lost";
            pee.m_effectTargetTransform = PlanetController.instance.getPlanet(rba.planetID).transform;
            pee.m_effectPrefabName = "lossEffect";
            pee.m_systemMessageIsError = false;
            addPostponedEffectEvent(pee);

			// Removes the planet's cloud record keyed by this player and the planet id, without a
			// callback.
			PrefabSingleton<AmazonCloud>.instance.deleteAsync<PlanetData, uint, short>(m_playerid, rba.planetID, null);
        }
	}

	/// <summary>
	/// Queues the same galaxy-map loss effect as OnResourcebaseAttacked, without recording an
	/// opponent or deleting cloud data, and only when the newly built event reports attackerWon.
	/// </summary>
	public void OnColonyLost()
	{
		ResourceBaseAttacked rba = new ResourceBaseAttacked();
		if (rba.attackerWon)
		{
			PostponedEffectEvent pee = new PostponedEffectEvent();
			pee.m_type = PostponedEffectType.ColonyLost;
			pee.m_location = PostponedEffectLocation.GalaxyMap;
			pee.m_soundGroupName = "GUI/GalaxyMap/Colony lost";
			pee.m_effectTargetTransform = PlanetController.instance.getPlanet(rba.planetID).transform;
			pee.m_effectPrefabName = "lossEffect";
			pee.m_systemMessageIsError = false;
			addPostponedEffectEvent(pee);
		}
	}


	/// <summary>
	/// INVALID is rejected by addPostponedEffectEvent; the last three values are unique types (see
	/// isUnique).
	/// </summary>
	public enum PostponedEffectType
	{
		INVALID = 0,
		ColonyLost,
		EnemyDefeated,
		AchievementUnlocked,
		HeroDied,
		RankChanged,
	};

	/// <summary>
	/// Where an effect may fire; firePostponedEffects releases only the events that match the
	/// current location.
	/// </summary>
	public enum PostponedEffectLocation
	{
		INVALID = 0,
		HomeBase,
		GalaxyMap
	};

	/// <summary>
	/// An effect, message, sound and optional screen held back until the player is at the matching
	/// location.
	/// </summary>
	public class PostponedEffectEvent
	{

		public PostponedEffectType m_type;
		public PostponedEffectLocation m_location;
		public Transform m_effectTargetTransform;
		public string m_effectPrefabName;
		public string m_soundGroupName;
        public string m_systemMessageTerm;
		public bool m_systemMessageIsError;

		/// <summary>
		/// At most one event of each of these types can be queued at a time;
		/// addPostponedEffectEvent drops further ones.
		/// </summary>
		public bool isUnique()
		{
			return (m_type == PostponedEffectType.AchievementUnlocked || m_type == PostponedEffectType.HeroDied || m_type == PostponedEffectType.RankChanged);
		}

		public void fire()
		{
			// The Unity bool check on the transform is false for a destroyed object, so no effect
			// spawns at a target that is gone.
			if (m_effectTargetTransform && !string.IsNullOrEmpty(m_effectPrefabName))
			{
				GameObject effectPrefab = Resources.Load<GameObject>(m_effectPrefabName);
				if (effectPrefab) {
					Instantiate(effectPrefab, m_effectTargetTransform.position, Quaternion.identity);
				}
			}

			// Shown as an error or a normal system message depending on m_systemMessageIsError.
			if (!string.IsNullOrEmpty(m_systemMessageTerm))
			{
		
				if (m_systemMessageIsError)
				{
					SystemMessages.showErrorMessage(m_systemMessageTerm);
				}
				else
				{
					SystemMessages.showMessage(m_systemMessageTerm);
				}
			}

			// The sound group plays whether or not a prefab or message was set.
			CWUtil.playSoundGroup(m_soundGroupName);
			// Rank-change events also open the rank-up screen.
			if (m_type == PostponedEffectType.RankChanged)
			{
				GUIController.instance.showScreen(ScreenType.rankUp);
			}
		}
	}

	/// <summary>
	/// Checks, queues and by default tries to fire the event at once; with fireEventsInstantly
	/// false it only waits in the queue.
	/// </summary>
	public void addPostponedEffectEvent(PostponedEffectEvent postponedEffectEvent, bool fireEventsInstantly = true)
	{
		if (postponedEffectEvent == null || postponedEffectEvent.m_type == PostponedEffectType.INVALID || postponedEffectEvent.m_location == PostponedEffectLocation.INVALID)
		{
			return;
		}
		// A unique type already in the queue makes the new event be dropped, not replaced.
		if (postponedEffectEvent.isUnique() && m_postponedEffectEvents.Any(x => {return x.m_type == postponedEffectEvent.m_type;}))
		{
			return;
		}

		m_postponedEffectEvents.Add(postponedEffectEvent);

		// The location comes from the game state: the galaxy map, or the home base only while on a
		// planet that is the home base; any other state leaves INVALID, which matches no queued
		// event, so the event waits.
		if (fireEventsInstantly)
		{
			PostponedEffectLocation location = PostponedEffectLocation.INVALID;
			if (Singleton<GameController>.instance.state == GameController.StateID.GalaxyMap)
			{
				location = PostponedEffectLocation.GalaxyMap;
			}
			else if (Singleton<GameController>.instance.state == GameController.StateID.Planet &&
			         Singleton<GameController>.instance.isAtHomeBase())
			{
				location = PostponedEffectLocation.HomeBase;
			}
			// Fires every queued event for this location, not only the new one.
			firePostponedEffects(location);
		}
	}

	/// <summary>
	/// Fires and removes the queued events whose location matches; the others stay in order.
	/// </summary>
	public void firePostponedEffects(PostponedEffectLocation currentLocation)
	{
		int i = 0;
		while (i < m_postponedEffectEvents.Count)
		{
			PostponedEffectEvent pee = m_postponedEffectEvents[i];
			if (pee != null && pee.m_location == currentLocation)
			{
				pee.fire();
				// RemoveAt shifts the next event into index i, so i only moves on when nothing was
				// removed; e.g. [A home, B galaxy, C home] fired for home fires A, skips B, fires
				// C and leaves [B].
				m_postponedEffectEvents.RemoveAt(i);
			}
			else
			{
				++i;
			}
		}
	}

	private List<PostponedEffectEvent> m_postponedEffectEvents = new List<PostponedEffectEvent>();

	public int nTroops() 
	{ 
		return m_troopsForBattle.Count; 
	}

	/// <summary>
	/// Reads and writes the galaxy data inside the profile, so it needs m_playerProfile to be set.
	/// </summary>
	public GalaxyData galaxyData
	{
		get { return m_playerProfile.galaxyData; }
		set { m_playerProfile.galaxyData = value; }
	}
	
	/// <summary>
	/// Index into the battle list; an index out of range throws.
	/// </summary>
	public Troop getTroop(int idx) 
	{ 
		return m_troopsForBattle[idx]; 
	}

	public List<Troop> getTroops()
	{
		return m_troopsForBattle;
	}

	/// <summary>
	/// Creates an opponent for every non-home planet in the area, counts the matchmaking callbacks
	/// down and, when all are in, batch-loads the opponents' profiles before calling act.
	/// </summary>
	public void populatePlanets(int area, Action act)
	{
		GalaxyMapArea mapArea = GalaxyMapAreaEditor.instance.getArea (area);
		Matchmaking matchMaker = Singleton<GameController>.instance.GetComponent<Matchmaking> ();

		// The counter is an IntObj so that all callbacks decrement one shared value instead of
		// copies of an int.
		var planetscount = new IntObj(mapArea.planet_list.Select(po => po != null ? po.GetComponent<Planet>() : null).Count(p => p != null && !p.isHomeBase()));
		PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "populatePlanets planet count {0}", planetscount.integer.ToString());

		// With no planets to populate, act runs here and the loop below has nothing to do.
		if(planetscount == 0)
			act.Invoke();

		foreach(var planet in mapArea.planet_list.Select(po => po != null ? po.GetComponent<Planet>() : null).Where(p => p != null && !p.isHomeBase())) {
			// The cause passed is EXPLORATION for every area number.
			matchMaker.GeneratePlanetWithOpponent(Player.m_playerid, planet.planetid, galaxyData, plid => onePopulated(planetscount, act), (area > 1) ? Matchmaking.eGenerateCause.EXPLORATION : Matchmaking.eGenerateCause.EXPLORATION);
		}
	}

	/// <summary>
	/// Callback for one generated planet; the last one to arrive starts the batch load and passes
	/// act on to it.
	/// </summary>
	protected void onePopulated(IntObj cntr, Action act)
	{
		PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "  populatePlanets remaining {0}", cntr.integer.ToString());

		// The IntObj decrement changes the shared object, then the implicit int conversion
		// compares it with zero.
		if(--cntr == 0)
			BatchgetAllOpponents(galaxyData, act, true);
	}

	/// <summary>
	/// Asks matchmaking for a new opponent on one planet with the INVASION cause; act gets the
	/// planet id in the callback.
	/// </summary>
	public void findNewOpponent(Planet planet, Action<short> act)
	{
		Matchmaking matchMaker = Singleton<GameController>.instance.GetComponent<Matchmaking> ();
		matchMaker.GeneratePlanetWithOpponent(m_playerid, planet.planetid, galaxyData, act, Matchmaking.eGenerateCause.INVASION);
	}
	
	// 32 area portions per GalaxyData
	private System.Collections.BitArray m_discoveredAreas = new System.Collections.BitArray (32);
	/// <summary>
	/// Sets one area's bit, growing the bit array when needed, and only on a real change packs the
	/// bits into galaxyData and saves the profile.
	/// </summary>
	public void SetAreaDiscovered(int area, bool discovered)
	{
		// Resize area if area is not in valid range
		if (m_discoveredAreas.Length <= area)
		{
			// Grows to exactly area+1 bits, e.g. length 32 and area 40 give 41; the new bits start
			// cleared.
			m_discoveredAreas.Length = area+1;
		}

		if (m_discoveredAreas [area] != discovered)
		{
			m_discoveredAreas [area] = discovered;
			
			// Save exploration details
			var bytes = new byte[(m_discoveredAreas.Count - 1) / 8 + 1];
			// Packs the bits into bytes, one byte per 8 bits rounded up, so 41 bits need 6 bytes;
			// onPlayerProfileLoaded turns the bytes back into 48 bits.
			m_discoveredAreas.CopyTo(bytes, 0);
			// Save to galaxy for use in matchmaking, and further visits
			if(galaxyData != null)
				galaxyData.exploredAreas = new System.Collections.Generic.List<byte> (bytes);

			// A profile save follows each change, so marking several areas saves several times.
			Singleton<GameController>.instance.SavePlayerData(GameController.SaveFlags.Profile);
		}
	}
	
	/// <summary>
	/// An area beyond the current length reads as not discovered, and the array is not grown.
	/// </summary>
	public bool IsAreaDiscovered(int area)
	{
		// If register is not valid, area was not discovered yet
		return m_discoveredAreas.Length > area && m_discoveredAreas[area];
	}

	public int GetDiscoveredAreasLength()
	{
		return m_discoveredAreas.Length;
	}
    
    
	
	/// <summary>
	/// Empties only the battle list; the landing pads and the saved profile are not touched.
	/// </summary>
	public void clearTroops() 
	{ 
		m_troopsForBattle.Clear(); 
	}
	
	/// <summary>
	/// Appends a troop to the battle list only; it is not on a landing pad, so savePlayerProfile
	/// does not store it.
	/// </summary>
	public void addTroop( string unitType, int unitCount, int level )
	{
		var troop = new Troop();

		troop.newTroop( unitType );
		troop.m_unitCount = unitCount;
		troop.m_level = level;

		m_troopsForBattle.Add( troop );
	}

	/// <summary>
	/// Replaces the landing-pad troops with a fixed tutorial attacker set; NONE leaves the pads
	/// empty.
	/// </summary>
	public void ClearTroops(troopsEnum troops)
	{
		switch (troops)
		{
		case troopsEnum.NONE:
			InitTutorialAttackerTroops(null);
			break;
		case troopsEnum.MARINES:
			// The marine prefab depends on whether race equals 1.
			GameObject loadPrefab = m_playerProfile.race == 1
				? CWFactory.instance.getPrefab("T_Space_marine_unit")
				: CWFactory.instance.getPrefab("A_Raider_unit");
			var marineTroops = new[]
			{
				new DemoTroop {m_unitPrefab = loadPrefab, m_forcedUnitCount = 3},
			};
			InitTutorialAttackerTroops(marineTroops);
			break;
		case troopsEnum.HERO_AND_MARINES:
			// This set uses the same two prefab names whatever the race.
			GameObject heroPrefab = CWFactory.instance.getPrefab("T_Hero");
			GameObject spaceMarinePrefab = CWFactory.instance.getPrefab("T_Space_marine_unit");
			var heroAndMarineTroops = new[]
			{
				new DemoTroop {m_unitPrefab = spaceMarinePrefab, m_forcedUnitCount = 3},
				new DemoTroop {m_unitPrefab = heroPrefab, m_forcedUnitCount = 1, m_level = 1},
			};
			InitTutorialAttackerTroops(heroAndMarineTroops);
			break;
		default:
			throw new ArgumentOutOfRangeException("troops", troops, null);
		}
	}

	/// <summary>
	/// Rebuilds the landing pads, from the profile's saved units or from the debug demo prefabs.
	/// </summary>
	public void initTroops()
	{
		m_troopsInLandingPads.Clear();

		MyPlayerProfileTable info = m_playerProfile.GetPlayerProfileTable();

		// The profile path always creates kMaxTroops pads; a slot with no saved data, a unitID of
		// 0 or an unknown hash stays an empty Troop, so pad positions keep matching the saved list
		// indexes.
		if (!m_debugUseDemoTroops) {
			for (int idx=0; idx<kMaxTroops; ++idx) {
				var troop = new Troop();
				if (info.units != null && info.units.Count > idx) { 
					UnitData ldi = info.units [idx]; 
					if (ldi.unitID != 0) {
						// Unit ids are MurMurHash3 hashes of the base type name, as written by
						// savePlayerProfile; the factory maps a hash back to a prefab path.
						string prefabFromHash = CWFactory.instance.getPrefabByMurMurHash (ldi.unitID);

						if (prefabFromHash != string.Empty) {
							// Keeps the part of the path after the last slash and strips it to the
							// base class name the descriptors use.
							string baseName = CWUtil.getPrefabBaseClassName (prefabFromHash.Substring (prefabFromHash.LastIndexOf ('/') + 1));

                            DateTime ldts =  TimeUtil.ConvertUnixToDateTime(ldi.unitLoadingStartedAt);
                            DateTime ldte = TimeUtil.ConvertUnixToDateTime(ldi.unitLoadingTime);

							// Saved unix timestamps for loading start and end are converted to
							// DateTime before the troop restores itself.
							troop.loadSerializedData (baseName, ldi.unitsReady, ldi.landingpadlevel, ldts, ldte);
						}
					}
				}
				m_troopsInLandingPads.Add(troop);
			}
		} else {
				// One pad per demo slot, so the pad count follows the array length; slots without
				// a prefab stay empty troops.
				for (int idx=0; idx < m_demoTroopPrefabs.Length; idx++) {
					var troop = new Troop ();
					if (m_demoTroopPrefabs [idx] != null && m_demoTroopPrefabs [idx].m_unitPrefab != null) {
						int emulatedLandingPadLevel = m_demoTroopPrefabs [idx].m_emulatedLandingPadLevel;
						string baseName = CWUtil.getPrefabBaseClassName (m_demoTroopPrefabs [idx].m_unitPrefab.name);
					    var noLoadStart = new DateTime(0);
					    int unitcount = 0;

						// Changes the level on the shared type descriptor and recalculates its
						// values, which affects every troop of that type.
						UnitTypeDescriptor utd = getUnitTypeDescriptor (baseName);
						if(utd != null) {
							utd.m_level = m_demoTroopPrefabs [idx].m_level;
							utd.getValues ();
						}

						troop.loadSerializedData (baseName, unitcount, emulatedLandingPadLevel, noLoadStart, null);

						// A positive forced count wins; otherwise the troop is filled to its
						// maximum for the emulated landing pad level.
						troop.m_unitCount = (m_demoTroopPrefabs [idx].m_forcedUnitCount > 0)? m_demoTroopPrefabs [idx].m_forcedUnitCount : troop.getMaxUnitCount ();
					}
					m_troopsInLandingPads.Add (troop);
			}
		}
	}

	/// <summary>
	/// Fills the landing pads with the given tutorial troops, a null array leaving them empty, and
	/// then flags Update to schedule their auto-deploys.
	/// </summary>
	public void InitTutorialAttackerTroops(DemoTroop[] demoTroop)
	{
		m_troopsInLandingPads.Clear();

		for (int i = 0; demoTroop != null && i < demoTroop.Length; i++)
		{
			var dt = demoTroop[i];
			var troop = new Troop();
			troop.m_autoDeployTutorial = dt.m_autoDeployTutorial;
			int emulatedLandingPadLevel = dt.m_emulatedLandingPadLevel;
			// Each entry needs m_unitPrefab set, since its name gives the unit type.
			string baseName = CWUtil.getPrefabBaseClassName(dt.m_unitPrefab.name);
			DateTime noLoadStart = new DateTime(0);
			int unitcount = 0;
			UnitTypeDescriptor utd = getUnitTypeDescriptor(baseName);
			if (utd != null)
			{
				utd.m_level = dt.m_level;
				utd.getValues();
			}
			troop.loadSerializedData(baseName, unitcount, emulatedLandingPadLevel, noLoadStart, null);
			troop.m_unitCount = (dt.m_forcedUnitCount > 0) ? dt.m_forcedUnitCount : troop.getMaxUnitCount();
			m_troopsInLandingPads.Add(troop);
		}
		// Update reads this on the next frame and schedules deploys for troops that carry
		// auto-deploy data.
		m_nextUpdate = true;
	}

	/// <summary>
	/// Builds the player's runtime state from the loaded profile; storage caps, XP level,
	/// descriptors, landing pads and battle lists must be set up in this order, because each step
	/// reads the earlier ones.
	/// </summary>
	public void init()
	{
		calculateMaxStorages();

		if (m_cheatResources) {
			applyCheatResources();
		}

		// Setting the level goes through the m_xpLevel setter, so the rank is re-checked when it
		// differs from the starting value of 1.
		m_xpLevel = Singleton<GameData> .instance.getXpLevel (m_playerProfile.xp);

		MyPlayerProfileTable info = m_playerProfile.GetPlayerProfileTable();

        // Descriptors cover units, mines and weaponries, so upgrade levels of all three are stored
        // in the same list.
        List<string> unitClasses = new List<string>();
        unitClasses.AddRange(CWFactory.instance.getPrefabClassesByType("Units"));
        unitClasses.AddRange(CWFactory.instance.getPrefabClassesByType("Mines"));
        unitClasses.AddRange(CWFactory.instance.getPrefabClassesByType("Weaponries"));

        // Load player units
        foreach (string uc in unitClasses)
        {
			// Select all units for which the level is unimportant (base prefab) or level is 1
			if (CWUtil.prefabclassHasLevel(uc) && CWUtil.getPrefabLevel(uc) != 1) {
				// Leveled variants other than level 1 are skipped, so each base type gets a single
				// descriptor.
				continue;
			}

			string baseName = CWUtil.prefabclassHasLevel(uc) ? CWUtil.getPrefabBaseClassName(uc) : uc;

            UnitTypeDescriptor utd = null;

			if (info.unitupgrade != null) {
				// Saved upgrades are matched by the MurMurHash3 of the base name, the same hash
				// savePlayerProfile writes; a type with no saved entry starts at level 1 with no
				// upgrade running.
				var uu = info.unitupgrade.Find (x => x.typeID == MurMurHash3.Hash(baseName));
				if (uu != null) {
					utd = new UnitTypeDescriptor (baseName, uu.level, TimeUtil.ConvertUnixToDateTime(uu.upgradeStartedAt));
				} else {
					Debug.LogWarning ("Unitupgrade hash not found " + baseName);
					int level = 1;
					utd = new UnitTypeDescriptor (baseName, level, null);
				}
			} else {
				int level = 1;
				utd = new UnitTypeDescriptor(baseName, level, null);
			}
			// Descriptors are appended to the list without clearing it first.
			m_unitTypeDescriptors.Add(utd);
		}

		initTroops();
		getBattleTroopsAndWeaponries( );
		
		// Check if Player is loaded
		if( !Singleton<GameController>.instance.m_useAmazonCloud )
		{
			// Without the cloud the profile is already in memory, so loading is marked done here.
			LoadingState = ePlayerLoadingState.LOADED;
		}
		else
		{
			// Sets LOADED too, so both branches end with the same state.
			CheckLoadAsyncState();
		}

		// Matchmaking is set up last, after the troops and special state are in place.
		Singleton<GameController>.instance.GetComponent<Matchmaking>().Init();
	}

	void Awake()
	{
	}
	
	void Start () {
	}

	/// <summary>
	/// Adds XP, recalculates the level and refreshes the player panel; returns the new level.
	/// </summary>
	public int addXp( int amount, bool enableLogging = true )
	{
		// Negative amounts are clamped to 0, so XP never goes down through this method.
		m_playerProfile.xp += (uint)Mathf.Max( 0, amount );
		
		// The level setter re-checks the rank only if the level changed.
		m_xpLevel = Singleton<GameData>.instance.getXpLevel ( m_playerProfile.xp );

		if (PrefabSingleton<Player>.instance.m_debugEconomyActions && enableLogging) {
			Debug.LogFormat( "Adding XP amount {0}, current level {1}, percent to next level {2}", amount, m_xpLevel, Singleton<GameData>.instance.getXpLevelPercentToNext ( m_playerProfile.xp ) * 100.0f );
		}

		PlayerPanel.setRefresh ();

		return m_xpLevel;
	}

	/// <summary>
	/// One-shot grant: the flag is cleared before the resources are added, so a second call adds
	/// nothing until the flag is set again.
	/// </summary>
	public void applyCheatResources()
	{
		if (! m_cheatResources) {
			return;
		}

		// Cleared before AddResource runs.
		m_cheatResources = false;
		AddResource (new TransactionParams(){ carbonAmount = m_cheatCarbon, iridiumAmount = m_cheatIridium, uraniumAmount = m_cheatUranium, quantaAmount = m_cheatQuanta});
	}

	/// <summary>
	/// One-shot medal grant on the same pattern as applyCheatResources.
	/// </summary>
	public void applyCheatMedals()
	{
		if (!m_cheatMedalsNow)
		{
			return;
		}

		m_cheatMedalsNow = false;

		// Medals change here without calling OnRankStatChange, so the rank is re-checked only on
		// the next XP level change.
		m_playerProfile.medals += m_cheatMedalsDiff;
		PlayerPanel.setRefresh ();
	}

	/// <summary>
	/// The profile applies the transaction with this player as context and writes the added and
	/// remaining amounts back into tp.
	/// </summary>
	public void AddResource(TransactionParams tp)
	{
		m_playerProfile.AddResources(this, tp);
	}

	/// <summary>
	/// Sets storage caps from the cheat values or, in editor mode, from warehouse buildings, and
	/// refreshes the resource HUD when the total changes.
	/// </summary>
	public void calculateMaxStorages()
	{
		// Only the sum of the three caps is compared later, to decide whether the HUD needs a
		// refresh.
		int previousTotal = m_iridiumMaxStorage + m_carbonMaxStorage + m_uraniumMaxStorage;

		// The cheat caps equal the cheat starting amounts, so the cheat resources just fit.
		if (m_cheatExpandResourceCapacity)
		{
			m_iridiumMaxStorage = m_cheatIridium;
			m_carbonMaxStorage = m_cheatCarbon;
			m_uraniumMaxStorage = m_cheatUranium;
		}
		else if (BasicSingleton<Playfield>.instance != null && BasicSingleton<PlayfieldPlayerController>.instance.mode == PlayfieldPlayerController.Mode.Editor)
		{
			// With no buildings the old caps are kept instead of being zeroed.
			List<Building> buildings = BasicSingleton<Playfield>.instance.buildings;
			if (buildings.Count != 0)
			{
				m_iridiumMaxStorage = 0;
				m_carbonMaxStorage = 0;
				m_uraniumMaxStorage = 0;

				// Only warehouses that are built (level not 0) and not Nature buildings add
				// capacity.
				foreach (Building building in buildings.Where(x => x.m_warehouse != null && x.m_level != 0 && x.m_specialBuildingType != Building.eSpecialBuildingType.Nature))
				{
					m_iridiumMaxStorage += building.m_warehouse.m_iridiumCapacity;
					m_carbonMaxStorage += building.m_warehouse.m_carbonCapacity;
					m_uraniumMaxStorage += building.m_warehouse.m_uraniumCapacity;
				}
			}
		}

		// The HUD controller may not exist yet during early init, hence the null check.
		if (previousTotal != m_iridiumMaxStorage + m_carbonMaxStorage + m_uraniumMaxStorage && ResourceHUDScreenController.instance != null)
		{
			ResourceHUDScreenController.instance.setRefresh(false);
		}
	}

	/// <summary>
	/// Moves the rank down while medals fall below the current rank's threshold, then up while both
	/// the XP level and the medals meet the next rank.
	/// </summary>
	public void OnRankStatChange()
	{
		int medals = m_playerProfile.medals;
		uint xpLevel = (uint)m_xpLevel;
		uint hqLevel = (uint)getSpecialBuildingLevel (Building.eSpecialBuildingType.Hq);

		// Rankings are indexed by the rank number itself.
		var rankings = Singleton<GameData>.instance.m_Rankings;
		
		// Demote check first
		while ((m_playerProfile.currentRank > 1) && (rankings[m_playerProfile.currentRank].Medals - rankings[m_playerProfile.currentRank].Demotion) > medals)
		{
			// Demotion stops at rank 1; e.g. a rank needing 100 medals with a demotion margin of
			// 20 is lost below 80 medals.
			--m_playerProfile.currentRank;

			if (m_debugEconomyActions)
			{
				Debug.LogFormat ("Demoting player rank to {0}", m_playerProfile.currentRank);
			}
		}

		// Actual rank promotion: loop just in case we have multiple increases
		while ( m_playerProfile.currentRank < rankings.Length - 1 &&
			xpLevel >= rankings[m_playerProfile.currentRank + 1].PlayerLevel &&
			medals >= rankings[m_playerProfile.currentRank + 1].Medals
		)
		{
			// Can go up several steps in one call, and stops at the last entry of the rankings
			// table.
			++m_playerProfile.currentRank;
			if (m_debugEconomyActions)
			{
				Debug.LogFormat ("Promoting player rank to {0}", m_playerProfile.currentRank);
			}
		}
	}


	/// <summary>
	/// Returns a placeholder when there is no profile yet or the rank is 0.
	/// </summary>
	public string GetCurrentRankName()
	{
		if (m_playerProfile != null && m_playerProfile.currentRank > 0)
		{
			return CWUtil.getRankingName(m_playerProfile.currentRank);
		}
		return "(RANK)";
	}

	/// <summary>
	/// Recalculates each descriptor's values, e.g. after game data or levels change.
	/// </summary>
	public void updateUnitTypeDescriptors()
	{
		foreach (var utd in m_unitTypeDescriptors)
		{
			if (utd != null)
			{
				utd.getValues ();
			}
		}
	}
	
	/// <summary>
	/// First descriptor with this base type, or null for a null or empty name or an unknown type.
	/// </summary>
	public UnitTypeDescriptor getUnitTypeDescriptor( string unitBaseType )
	{
		if( string.IsNullOrEmpty( unitBaseType ) )
		{
			return null;
		}
		return m_unitTypeDescriptors.Find( ( x ) => { return x.m_unitType == unitBaseType; } );
	}

	/// <summary>
	/// First descriptor with an upgrade running, or null when none is upgrading.
	/// </summary>
	public UnitTypeDescriptor getUpgradingUnitTypeDescriptor()
	{
		return m_unitTypeDescriptors.Find((x) => { return x.isUpgrading(); });
	}
	
	public int nAvailableWeaponries()
	{ 
		return m_weaponriesForBattle.Count;
	}

	/// <summary>
	/// Out-of-range indexes give null instead of throwing.
	/// </summary>
	public Weaponry getAvailableWeaponryPrefab( int idx )
	{
		return (idx < 0 || idx >= m_weaponriesForBattle.Count)? null: m_weaponriesForBattle[ idx ];
	}
	
	/// <summary>
	/// Appends to unitTypes each battle troop type not already in it and returns the list's total
	/// count, including entries the caller put there before.
	/// </summary>
	public int getUsedUnitTypes( List<string> unitTypes )
	{
		for( int i = 0; i < m_troopsForBattle.Count; ++i )
		{
			if( unitTypes.FindIndex( (x) => { return ( x == m_troopsForBattle[i].m_unitType ); } ) < 0 )
			{
				unitTypes.Add( m_troopsForBattle[i].m_unitType );
			}
		}
		
		return unitTypes.Count;
	}

	/// <summary>
	/// Starts loading the profile: from the cloud with onPlayerProfileLoaded as the callback, or in
	/// memory with an existing or new profile, followed at once by init.
	/// </summary>
	public void initPlayerProfile(bool useAmazonCloud)
	{
		LoadingState = ePlayerLoadingState.LOADING;

		if (useAmazonCloud)
		{
			PrefabSingleton<AmazonCloud>.instance.loadAsync<MyPlayerProfileTable, uint>(m_playerid, onPlayerProfileLoaded);
		}
		else
		{
			if (m_playerProfile == null)
			{
				m_playerProfile = new PlayerProfileData();
			}
			init();
		}
	}

	/// <summary>
	/// Writes the landing pads and unit upgrade levels into the profile table and saves it to the
	/// cloud when the story allows saving.
	/// </summary>
	public void savePlayerProfile()
	{
		PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Saving player profile");

		MyPlayerProfileTable info = m_playerProfile.GetPlayerProfileTable();
		// The keep-alive stamp in the table is updated with every save.
		info.lastKeepAlive = TimeUtil.UtcNowInUnix();

		// Both lists are rebuilt in full, so they mirror the current pads and descriptors exactly.
		info.units = new List<UnitData>();
		foreach (Troop troop in m_troopsInLandingPads)
		{
			// Empty pads store unitID 0, which initTroops skips on load; counts and pad levels are
			// stored as bytes, so values above 255 wrap.
			info.units.Add(new UnitData() {
				unitLoadingStartedAt = TimeUtil.ConvertDateTimeToUnix(troop.m_loadStartTimeUtc),
				unitID = troop.m_unitType == null ? 0 : MurMurHash3.Hash(troop.m_unitType),
				unitsReady = (byte)troop.m_unitCount,
				unitLoadingTime = TimeUtil.ConvertDateTimeToUnix(troop.m_loadingEnds),
				landingpadlevel = (byte)troop.m_landingPadLevel
			});
		}

		info.unitupgrade = new List<UnitUpgrade>();
		foreach (UnitTypeDescriptor utd in m_unitTypeDescriptors)
		{
			info.unitupgrade.Add(new UnitUpgrade() {
				level = (byte)utd.m_level,
				typeID = MurMurHash3.Hash(utd.m_unitType),
				upgradeStartedAt = TimeUtil.ConvertDateTimeToUnix(utd.m_upgradeStartTimeUtc)
			});
		}

		// The table in memory is updated even when saving is turned off; only the upload is
		// skipped.
		if (Singleton<StoryController>.instance.isSavingEnabled())
		{
			PrefabSingleton<AmazonCloud>.instance.saveAsync<MyPlayerProfileTable>(info, null);
		}
	}

	/// <summary>
	/// Marks loading as complete.
	/// </summary>
	private void CheckLoadAsyncState()
	{
		LoadingState = ePlayerLoadingState.LOADED;
	}

    /// <summary>
    /// Stores one event in a numbered slot of the player's cloud events item and in m_EventInfos;
    /// in tutorial mode nothing is written, not even locally.
    /// </summary>
    public void UploadEventInfo(EventBase eb)
    {
        // we never write the info!
        if(Singleton<StoryController>.instance.isInTutorialMode())
            return;

		// A slot of -1 means not yet placed: the first free slot found wins, otherwise the slot
		// with the oldest timestamp is reused.
		if (eb.slotId == -1) {
            uint maxTime = 0;
            int foundOldest = -1; //find earliest one or free one
            foreach (var keyvalue in m_EventInfos) {
                if(keyvalue.Value == null) {
                    eb.slotId = keyvalue.Key;
                    break;
                }
                
                // The first filled entry is always taken, then any older one replaces it; e.g.
                // slots holding timestamps 500, 300 and 400 pick the one at 300.
                if(foundOldest == -1 || maxTime > keyvalue.Value.timestamp) {
                    foundOldest = keyvalue.Key;
                    maxTime = keyvalue.Value.timestamp;
                }
            }
            if(eb.slotId == -1)
                eb.slotId = foundOldest;
		}

	    // The event is serialized into a memory stream sent as a binary attribute.
	    var upd = new MemoryStream();
        var updWrt = new BinaryWriter(upd);
		eb.serialize (updWrt);
        		
		// The attribute name is "inf" followed by the slot number, the same names onEventsLoaded
		// reads back.
		UpdateItemRequest request = new UpdateItemRequest {
			TableName = "events",
			Key = new Dictionary<string, AttributeValue>() { 
				{ "playerid", new AttributeValue { N = m_playerid.ToString() } }
			},
			ExpressionAttributeValues = new Dictionary<string, AttributeValue>() { 
				{ ":myval", new AttributeValue { B = upd } }
			},
			UpdateExpression = "SET inf" + eb.slotId + " = :myval"
		};
		
		// Sent without a callback, so the local slot below is updated whether or not the cloud
		// write succeeds.
		PrefabSingleton<AmazonCloud>.instance.updateItem(request, null);

	    AddEventInfo(eb);
    }

	/// <summary>
	/// Callback for the offline event queue: rebuilds the event slots, links attack info to home
	/// base attacks, runs new events and finishes the unprocessed ones.
	/// </summary>
	private void onEventsLoaded(AmazonDynamoDBResult<OfflineEventQueue> result, uint pid)
	{
		PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Offline events loaded");
		m_offlineEvents = new SortedList<uint, EventBase>();
		m_EventInfos = new Dictionary<int, EventBase>();
		// Starts with a null entry for every slot the queue type defines, so all slots count as
		// free when nothing was loaded.
		foreach(var member in typeof(OfflineEventQueue).GetProperties().Where(prop => prop.Name.StartsWith("inf")))
			m_EventInfos[int.Parse(member.Name.Substring(3))] = null;

		if(result.Result != null) {
			// A loaded queue replaces the prefilled dictionary; slots are added back from the
			// result's properties, and a stream that yields no event leaves its slot without an
			// entry.
			m_EventInfos = new Dictionary<int, EventBase>();
			PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Event inf read started");
			foreach(var member in result.Result.GetType().GetProperties().Where(prop => prop.Name.StartsWith("inf"))) {
				int slotId = int.Parse(member.Name.Substring(3));
			
				var read = (MemoryStream)member.GetValue(result.Result, null);
				if(read != null) {
					var evnt = OfflineEventTools.ReadEvent(read);
					if(evnt != null) {
						// ReadEvent moves the stream forward, so it is rewound before being kept
						// on the event for later reads.
						read.Seek(0,SeekOrigin.Begin);
						evnt.memStream = read;
                        evnt.slotId = slotId;
						m_EventInfos[slotId] = evnt;
					}
				} else
					m_EventInfos[slotId] = null;
			}

		    PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Event inf processing {0} infos", m_EventInfos.Count);
            // An AttackedInfoUpload is attached to every HomebaseAttacked event that has the same
            // timestamp.
            foreach(var pair in m_EventInfos) {
                if(pair.Value != null && pair.Value.offlineEventType == eOfflineEventTypes.AttackedInfoUpload) {
                    foreach(var pair2 in m_EventInfos) {
                        HomebaseAttacked hba = pair2.Value as HomebaseAttacked;
                        if(hba != null && pair2.Value.timestamp == pair.Value.timestamp) {
                            hba.attackInfo = pair.Value as AttackedInfoUpload;
                        }
                    }
                }
            }
		    
			PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Reading offline events");
			// Events are keyed by timestamp in a SortedList, so two events with the same timestamp
			// make Add throw.
			foreach(var evntData in result.Result.events) {
				var evnt = OfflineEventTools.ReadEvent(evntData);
				if(evnt != null) {
					evntData.Seek(0, SeekOrigin.Begin);
					evnt.memStream = evntData;
					m_offlineEvents.Add(evnt.timestamp, evnt);
				}
			}

            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Processing offline events. Count {0}.", result.Result.events.Count);

            bool rewrite = false;
            uint biggest = 0;
			// Events are visited in ascending timestamp order; those newer than the stored
			// processed mark run process, older ones get alreadyProcessed with the slot infos.
			foreach(var pair in m_offlineEvents) {
                if(pair.Value.timestamp > result.Result.procd) {
                    rewrite = true;
					pair.Value.process();
                } else
					pair.Value.alreadyProcessed(m_EventInfos);
                // Ends as the largest timestamp, or 0 when there are no events.
                biggest = pair.Value.timestamp;
			}
            // The new processed mark is uploaded, then the local list is cut down to 10 events.
            OfflineEventTools.UploadProcessed(biggest);
			OfflineEventTools.ClampEventCount(m_offlineEvents, 10);

            // The profile is saved only when at least one event was processed here.
            if(rewrite)
                Singleton<GameController>.instance.SavePlayerData(GameController.SaveFlags.Profile, false);
            
            // The active planet is told the events are ready after processing.
            Singleton<GameController>.instance.activePlanet.EventsLoaded();
		}
	}

	/// <summary>
	/// Overwrites whatever event is in the slot.
	/// </summary>
	public void AddEventInfo(EventBase eb)
	{
		m_EventInfos[eb.slotId] = eb;
	}

	/// <summary>
	/// Loads the profiles of the opponents on enemy planets in one batch get and updates each
	/// planet's cached opponent data; loaded always runs at the end, even on error.
	/// </summary>
	public void BatchgetAllOpponents(GalaxyData galaxydata, Action loaded, bool onlyNotAlreadyCached)
	{
		// The Where below is lazy, so ids added here during the loop filter out later duplicates
		// of the same opponent.
		HashSet<uint> alreadyDld = new HashSet<uint>();
		var batchRead = PrefabSingleton<AmazonCloud>.instance.createBatchGet<PlayerProfileTable>();
		// With onlyNotAlreadyCached, opponents whose cached name is already set are skipped.
		foreach(var opponent in galaxydata.enemyPlanets.Where(ep => ep.opponentId != 0 && !alreadyDld.Contains(ep.opponentId) && (!onlyNotAlreadyCached || string.IsNullOrEmpty(ep.cached_opponentName)))) {
			batchRead.AddKey(opponent.opponentId);
			alreadyDld.Add(opponent.opponentId);
		}

		// No keys to fetch: loaded runs at once and no request is made.
		if(alreadyDld.Count == 0) {
			loaded();
			return;
		}

		PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "BatchGetting opponent players` data, count {0}", batchRead.Keys.Count);
		BatchGet[] batchGet = { batchRead };
		PrefabSingleton<AmazonCloud>.instance.executeBatchGetAsync<PlayerProfileTable>(batchGet, (result2) => { 
			Dictionary<uint, PlayerProfileTable> loadedOpponents = new Dictionary<uint, PlayerProfileTable>();
			// On an exception nothing is loaded, so no cache is updated, but loaded still runs.
			if(result2.Exception == null) {
				foreach(PlayerProfileTable oppData in batchGet[0].Results) {
					PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "  player {0}`s data arrived", oppData.playerid);
					loadedOpponents[oppData.playerid] = oppData;
				}
			} else
				PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Error, "  BatchGetting resulted in error: ", result2.Exception);
			
			// Every enemy planet of a fetched opponent is updated, including several planets of
			// the same opponent.
			foreach(var opponent in galaxydata.enemyPlanets.Where(x => x.opponentId != 0)) {
				if(loadedOpponents.ContainsKey(opponent.opponentId)) {
					PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "  updating cache for player {0}", opponent.opponentId);
					opponent.updateCache(loadedOpponents[opponent.opponentId]);
				}
			}
			
			loaded();
		});
	}
	
	/// <summary>
	/// Requests the offline event queue once; returns true when this call started the load and
	/// false on any later call.
	/// </summary>
	public bool LoadOfflineEvents(Action cb = null)
	{
		
		if( !onlyOnce )
		{
			PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Offline events load started.");
			onlyOnce = true;
			
			PrefabSingleton<AmazonCloud>.instance.loadAsync<OfflineEventQueue, uint>(Player.m_playerid, onEventsLoaded);
			
			return true;
		}
		
		return false;
	}
	
	/// <summary>
	/// Callback for the profile load: always builds a new profile object, falls back to an empty
	/// table when the record is missing or the load failed, and runs init either way.
	/// </summary>
	protected void onPlayerProfileLoaded(AmazonDynamoDBResult<MyPlayerProfileTable> result, uint pid)
	{
		PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Player profile {0} async load", pid);
		LoadingScreen.instance.nudgeProgressBar();
		
		m_playerProfile = new PlayerProfileData();
		// Galaxy data comes from the loaded record, or a new GalaxyData when there is none.
		galaxyData = result.Result != null && result.Result.galaxyData != null ? result.Result.galaxyData : new GalaxyData();
		// Explored areas are rebuilt from the saved bytes, 8 bits per byte, so the length is a
		// multiple of 8.
		m_discoveredAreas = new System.Collections.BitArray(galaxyData.exploredAreas.ToArray());
		
		if(result.Result == null) {
			if (result.Exception != null) {
				PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Error, "  threw an exception: {0}", result.Exception);
			} else {
				PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Error, "  player profile couldnt be found");
			}
			
			// A missing profile gets a new table tagged with the current player id.
			m_playerProfile.SetPlayerProfileTable( new MyPlayerProfileTable() );
			m_playerProfile.playerid = Player.m_playerid;
			
			Debug.Log("---------------- AmazonCloud.amazonLoadPlayerProfile(): m_playerProfile null");
		}
		else
		{
			PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "  successful");
			m_playerProfile.SetPlayerProfileTable( result.Result );
		}
		
		// init runs in both cases, so the player always leaves here set up with some profile.
		init();
	}

	/// <summary>
	/// Records a placed building's special type and level; None, LAST and Nature buildings are
	/// ignored.
	/// </summary>
	public void setSpecialBuilding( Building building)
	{
		if( building == null || m_specialBuildingLevels == null )
		{
			return;
		}

		if( building.m_specialBuildingType == Building.eSpecialBuildingType.None ||
		    building.m_specialBuildingType == Building.eSpecialBuildingType.LAST ||
			building.m_specialBuildingType == Building.eSpecialBuildingType.Nature )
		{
			return;
		}
		
		setSpecialBuilding( building.m_specialBuildingType, building.m_level, building.typeName);
	}

	/// <summary>
	/// Stores the level and applies its side effects: a space port sets the action points, and the
	/// HQ level is remembered for loading hints and passed to matchmaking.
	/// </summary>
	public void setSpecialBuilding( Building.eSpecialBuildingType type, int newLevel, string typeName )
	{
		m_specialBuildingLevels[ type ] = newLevel;

		if( type == Building.eSpecialBuildingType.SpacePort )
		{
			// Action points are replaced by the table value for this level, 0 when the table has
			// none, not added to.
			m_actionPoints = Singleton<GameData>.instance.getParamInt( typeName, "SpacePortEnergy", newLevel, 0 );
		}
		if ( type == Building.eSpecialBuildingType.Hq )
		{
            // Kept in PlayerPrefs under this key so it is still there after a restart.
            PlayerPrefs.SetInt("Hq level for loading hints", newLevel);

			Matchmaking matchmaking = Singleton<GameController>.instance.GetComponent<Matchmaking>();
			if (matchmaking) {
				matchmaking.onHqLevelUp(newLevel);
			}
		}

	}
	
	/// <summary>
	/// Level of a special building type, 0 when none is recorded or the type is None or LAST.
	/// </summary>
	public int getSpecialBuildingLevel( Building.eSpecialBuildingType buildingType )
	{
		int level = 0;
		
		if( m_specialBuildingLevels == null ||
		    buildingType == Building.eSpecialBuildingType.None ||
		    buildingType == Building.eSpecialBuildingType.LAST )
		{
			return level;
		}

		// TryGetValue leaves level at 0 when the type is missing.
		m_specialBuildingLevels.TryGetValue( buildingType, out level );

		return level;
	}

	/// <summary>
	/// True once any level has been recorded for the type, even level 0.
	/// </summary>
	public bool hasSpecialBuilding( Building.eSpecialBuildingType buildingType )
	{
		return m_specialBuildingLevels != null && m_specialBuildingLevels.ContainsKey( buildingType );
	}
	
	/// <summary>
	/// Action points are reset together with the levels, since they come from the space port level.
	/// </summary>
	public void clearSpecialBuildings()
	{
		m_specialBuildingLevels = new Dictionary<Building.eSpecialBuildingType, int>();
		
		m_actionPoints = 0;
	}

	/// <summary>
	/// Adds up the slot capacity of the battle troops, counting null entries as 0.
	/// </summary>
	public int getTotalTroopsCapacity()
	{
		return m_troopsForBattle.Sum(x => x != null ? x.m_slotCapacity : 0);
	}

	/* due to cheat (or legit cases) landing pads can have no prefab,
	 * we can't solve this case in get troopstuffies, because the panel
	 * needs full size player troop data 
	 */
	public void getBattleTroopsAndWeaponries( )
	{
		// Both lists are rebuilt from scratch on each call.
		m_weaponriesForBattle.Clear();
		m_troopsForBattle.Clear();

		// Load player troops        
		if (Singleton<StoryController>.instance.isInTutorialMode ())
		{
			// In tutorial mode the story fills the landing pads first, and the battle list below
			// is read from them.
			Singleton<StoryController>.instance.initTroops ();
		}

		Troop hero = null;
		foreach (Troop troop in m_troopsInLandingPads)
		{
			// Empty pads and pads with no units are skipped.
			if (troop == null || troop.hasNoType() || troop.m_unitCount == 0)
			{
				continue;
			}

			if (troop.isHero())
			{
				// A hero counts as at most one unit; when several pads hold heroes, only the last
				// one is kept.
				troop.m_unitCount = Mathf.Min(1, troop.m_unitCount);
				hero = troop;
			}

			else
			{
				m_troopsForBattle.Add(troop);
			}
		}

		// The hero goes last in the battle list.
		if (hero != null)
		{
			m_troopsForBattle.Add (hero);
		}

		// only tutorial uses demotroops the maps and campaign uses the demo prefabs in the player
		if (!Singleton<StoryController>.instance.isInTutorialMode ()) {
			// Demo weaponries are fetched again from the factory by name, so the factory prefab's
			// Weaponry component is used.
			if (m_debugUseDemoWeaponries) {
				foreach (Weaponry weaponry in m_demoWeaponryPrefabs) {
					if (weaponry) {
						GameObject weaponObject = CWFactory.instance.getPrefab (weaponry.name);
						if (weaponObject) {
							Weaponry weaponComponent = weaponObject.GetComponent<Weaponry> ();
							if (weaponComponent) {
								m_weaponriesForBattle.Add (weaponComponent);
							}
						}
					}
				}
			} else {
				List<string> validWeaponries = CWFactory.instance.getWeaponries ();

				// order the weaponries by their build menu order
				validWeaponries.Sort (delegate(string x, string y) {
					// Ascending build menu order.
					return Singleton<GameData>.instance.getBuildMenuOrder (x) - Singleton<GameData>.instance.getBuildMenuOrder (y);
				});

				// A weaponry is offered only if it fits the race, has a type descriptor, meets its
				// level 1 build requirement and has a prefab with a Weaponry component.
				foreach (string classname in validWeaponries) {
					if (! Singleton<GameData>.instance.isRaceCompatible (classname)) {
						continue;
					}

					UnitTypeDescriptor utd = getUnitTypeDescriptor (classname);
					if (utd == null) {
						continue;
					}

					var req = Singleton<GameData>.instance.getBuildRequirement (classname, 1);
					if (! req.isFulfilled (0)) {
						continue;
					}
					
					GameObject prefab = CWFactory.instance.getPrefab (classname);
					if (prefab == null) {
						continue;
					}
					
					var weaponComponent = prefab.GetComponent<Weaponry> ();
					if (weaponComponent != null) {
						m_weaponriesForBattle.Add (weaponComponent);
					}
				}

				// upgrade the hero tab level to the troop one
				if (hero != null) {
					// The hero weaponry's descriptor takes the hero troop's level.
					var weapon = m_weaponriesForBattle.Find (x => x.m_isHeroWeaponry);
					if (weapon) {
						UnitTypeDescriptor tmp = getUnitTypeDescriptor (weapon.typeName);
						if (tmp != null) {
							tmp.m_level = hero.m_level;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Lists the partly filled landing-pad troops with the units and iridium needed to refill them
	/// and adds up the total cost; troopAmounts may be null when only the total is needed.
	/// </summary>
	public void getReinforcableTroops( List<ReinforcableTroop> troopAmounts, out int totalIridiumCost )
	{
		if (troopAmounts != null) {
			troopAmounts.Clear();
		}
		totalIridiumCost = 0;

		int unitCount = 0;
		EconomyData cost = null;
		// Reads the pads of the singleton instance, not of this object.
		foreach (var troop in instance.m_troopsInLandingPads)
		{
			if (troop == null || ! troop.isPartial ())
			{
				continue;
			}

			// Gets the unit count and cost needed to top up the troop in the refill mode.
			troop.getTheoreticalMultipliedCost (troop.m_unitType, out unitCount, out cost, Troop.TheoreticalMode.RefillIfThereAreSome);
			if (troopAmounts != null) {
				troopAmounts.Add (new ReinforcableTroop() { m_typeName = troop.m_unitType, m_unitCount = unitCount, m_iridiumCost = cost.m_iridium});
			}

			totalIridiumCost += cost.m_iridium;
		}
	}


	/// <summary>
	/// Deletes the stored player id file if it exists; any exception is logged and swallowed.
	/// </summary>
	public static void delStoredPlayerID()	// static
	{
		string playerIdFilePath = Application.persistentDataPath + "/" + LocalPlayerIDPath;
		try
		{
			if (File.Exists (playerIdFilePath)) {
				File.Delete (playerIdFilePath);
			}
		}
		catch (Exception e)
		{
			Debug.Log ("LoginUser.getStoredPlayerID exception: " + e.Message);
		}
	}

	
	/// <summary>
	/// Reads the player id from the first line of the stored file; a missing file, an empty file or
	/// a parse failure gives 0.
	/// </summary>
	public static uint getStoredPlayerID()	// static
	{
		uint pid = 0;
		string playerIdFilePath = Application.persistentDataPath + "/" + LocalPlayerIDPath;
		try
		{
			if (File.Exists (playerIdFilePath)) {
				
				StreamReader reader = new StreamReader (playerIdFilePath, Encoding.Default);
				string pids = reader.ReadLine ();
				// uint.Parse throws on text that is not a number, which the catch turns into a
				// returned 0.
				if (pids != null) {
					pid = uint.Parse (pids);
				}
				reader.Close ();
			}
		} catch (Exception e) {
			Debug.Log ("LoginUser.getStoredPlayerID exception: " + e.Message);
		}

		return pid;
	}
	
	/// <summary>
	/// File.CreateText replaces any existing file, so only the latest id is kept; failures are
	/// logged and swallowed.
	/// </summary>
	public static void storePlayerID(uint playerID)	// static
	{
		string playerIdFilePath = Application.persistentDataPath + "/" + LocalPlayerIDPath;
		try
		{
			StreamWriter writer = File.CreateText (playerIdFilePath);			
			writer.Write (playerID);
			writer.Close();
		}
		catch(Exception e)
		{
			Debug.Log ("LoginUser.storePlayerID exception: " + e.Message);
		}
	}

	public enum eUserStateFlag {
		USER_WANTS_TO_LOG_IN,
		USER_WANTS_TO_ATTACK
	}
	
	/// <summary>
	/// Claims the player's profile row for a login or an attack with a conditional cloud update and
	/// tells the callback whether the claim succeeded.
	/// </summary>
	public static void checkSetUserState(uint playerid, eUserStateFlag flag, Action<bool> callback)
	{
		PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Checking user state for uid {0}, flag {1}", playerid, flag.ToString());
		
		if(flag == eUserStateFlag.USER_WANTS_TO_LOG_IN && LoadingScreen.hasInstance())
			LoadingScreen.instance.hideMessageWindow();
		
		// The state values and the timeout are sent as numeric attributes; the timeout is 300
		// seconds before now, so an older keep-alive counts as stale.
		var timeNow = TimeUtil.UtcNowInUnix();
		UpdateItemRequest request = new UpdateItemRequest {
			TableName = "playerprofile",
			Key = new Dictionary<string, AttributeValue>() { 
				{ "playerid", new AttributeValue { N = playerid.ToString() } }
			},
			ExpressionAttributeValues = new Dictionary<string, AttributeValue>() { 
				{ ":timenow", new AttributeValue { N = timeNow.ToString() } },
				{ ":online", new AttributeValue { N = ((byte)eCurrentPlayerState.STATE_ONLINE).ToString() } },
				{ ":underattack", new AttributeValue { N = ((byte)eCurrentPlayerState.STATE_UNDER_ATTACK).ToString() } },
				{ ":timeout", new AttributeValue { N = (timeNow - 300).ToString() } }
			},
			ReturnValues = ReturnValue.NONE
		};
		
		switch (flag) {
		case eUserStateFlag.USER_WANTS_TO_LOG_IN:
			// A login succeeds when the row is not marked under attack or its keep-alive is stale,
			// and the keep-alive is not already this exact second.
			request.ConditionExpression = "lastKeepAlive <> :timenow AND (:underattack <> currentPlayerState OR lastKeepAlive < :timeout)";
			request.UpdateExpression = "SET lastKeepAlive = :timenow, currentPlayerState = :online";
			// The expected keep-alive is stored before the result is known, for later
			// checkSetOnlineKeepAlive calls.
			PrefabSingleton<Player>.instance.OnlineKeepAlive = timeNow;
			break;

		case eUserStateFlag.USER_WANTS_TO_ATTACK:
			// An attack succeeds when the player is not online or the keep-alive is stale; e.g. a
			// keep-alive at T blocks attacks until T+300 while the player stays online.
			request.ConditionExpression = ":online <> currentPlayerState OR lastKeepAlive < :timeout";
			request.UpdateExpression = "SET lastKeepAlive = :timenow, currentPlayerState = :underattack";
			break;

		default:
			throw new ArgumentOutOfRangeException ("flag", flag, null);
		}
		
		PrefabSingleton<AmazonCloud>.instance.updateItem(request,
			asc => {
				PSLog.Log(PSLog.FileFlag.Network, PSLog.Level.Normal, "checkSetUserState {1} returned exception {0}", asc.Exception == null ? "(no exception)" : asc.Exception.ToString(), flag.ToString());
				// Any exception, a failed condition included, counts as not effective.
				var updateEffective = asc.Exception == null;
				// A failed login means the row is held under attack, so the game switches to that
				// state; e.g. an attack marked at T blocks logins at T+100 but not at T+400.
				if(!updateEffective && flag == Player.eUserStateFlag.USER_WANTS_TO_LOG_IN) {
					Singleton<GameController>.instance.baseUnderAttack(); //we havent logged in, so its somebody else
				}
				callback(updateEffective);
			});		
	}

	/// <summary>
	/// Compare-and-set on the keep-alive: it writes the new time only if the stored value still
	/// equals what this client last wrote, so a write by another session makes the call fail.
	/// </summary>
	public void checkSetOnlineKeepAlive(Action<bool> callback)
	{
		PSLog.Log(PSLog.FileFlag.Network, PSLog.Level.Normal, "starting checkSetOnlineKeepAlive");
		var now = TimeUtil.UtcNowInUnix();
		UpdateItemRequest request = new UpdateItemRequest {
			TableName = "playerprofile",
			Key = new Dictionary<string, AttributeValue>() { 
				{ "playerid", new AttributeValue { N = Player.m_playerid.ToString() } }
			},
			ExpressionAttributeValues = new Dictionary<string, AttributeValue>() { 
				{ ":timenow", new AttributeValue { N = now.ToString() } },
				{ ":timelast", new AttributeValue { N = OnlineKeepAlive.ToString() } }
			},
			ConditionExpression = ":timelast = lastKeepAlive",
			UpdateExpression = "SET lastKeepAlive = :timenow",
			ReturnValues = ReturnValue.NONE
		};
		Debug.Log("Expected keepalive time: " + OnlineKeepAlive + " writing new: " + now);
		
		PrefabSingleton<AmazonCloud>.instance.updateItem(request,
			asc => {
				PSLog.Log(PSLog.FileFlag.Network, PSLog.Level.Normal, "checkSetOnlineKeepAlive returned exception {0}", asc.Exception == null ? "(no exception)" : asc.Exception.ToString());
				// The expected value moves to now whether or not the write succeeded.
				OnlineKeepAlive = now;
				callback(asc.Exception == null);
			});	
	}
	
	/* eventarrived: id of the planet invaded */
	protected void onPlanetInvaded(short planetid)
	{
		// Matchmaking callback after an invasion created an opponent on planetid: records a
		// ColonyLost event, saves the profile and checks for the next invasion.
		var planet = PlanetController.instance.getPlanet(planetid);
		var opponent = planet.GetOpponent();
		// The event is stamped with the invasion's slot time (lastInvasion), not with the current
		// time, and a missing opponent name becomes an empty string.
		var evnt = new ColonyLost() { planetID = planetid, timestamp = m_playerProfile.lastInvasion, playerName = opponent.cached_opponentName };
		if(evnt.playerName == null)
			evnt.playerName = string.Empty;

		PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "  planetid {0} invaded by oppid {1}, scavenger layoutid {2}, oppname {3}, timestamp {4}", planetid, opponent.opponentId, opponent.scavengerLayoutId, (opponent.cached_opponentName != null) ? opponent.cached_opponentName : string.Empty, m_playerProfile.lastInvasion);

        UploadEventInfo(evnt);
        Singleton<GameController>.instance.SavePlayerData(GameController.SaveFlags.Profile, false);

		// Calling nextInvasion again works through further wait periods that have passed.
		nextInvasion();
	}

	/// <summary>
	/// Per frame: invasion timing, offline upgrade timers and the tutorial auto-deploy scheduling.
	/// </summary>
	void Update()
	{
		/* if we have profile data and radar at base level then get a new planet after the radar cooldown time */
		if(m_playerProfile != null)
		{
			var planets = Singleton<PlanetController>.instance.Planets;
			int radarlvl = getSpecialBuildingLevel(Building.eSpecialBuildingType.Radar);
			if(planets != null && radarlvl != 0)
			{
				// The invasion clock starts when a radar first exists, so the first invasion can
				// come one wait period later.
				if(m_playerProfile.lastInvasion == 0)
					m_playerProfile.lastInvasion = TimeUtil.UtcNowInUnix();

				// No new check while a rolled invasion waits for its matchmaking callback.
				if(!m_invasionGoingOn)
					nextInvasion();
			}
		}

		foreach (var offlineUpgradeTimer in m_offlineUpgradeTimers) {
			bool finishIt = offlineUpgradeTimer.update();
			if(finishIt) {
				offlineUpgradeTimer.finishUpgradeProcess();
				m_offlineUpgradeTimersToDestroy.Add(offlineUpgradeTimer);
			}
		}

		// Finished timers are removed after the loop, and one finished message is sent for the
		// whole batch.
		if(m_offlineUpgradeTimersToDestroy.Count != 0) {
			foreach(var kill in m_offlineUpgradeTimersToDestroy) {
				if(kill != null) {
					m_offlineUpgradeTimers.Remove(kill);
				}
			}
			m_offlineUpgradeTimersToDestroy.Clear();
			MessageDispatcher.sendMessage(OfflineUpgradeTimer.onFinishedMessageType);
		}

		// Set by InitTutorialAttackerTroops and handled on one frame only.
		if (m_nextUpdate)
		{
			m_nextUpdate = false;
			
			for (int i = 0; i < BattleController.instance.m_troops.Count; i++)
			{
				if (BattleController.instance.m_troops[i].m_autoDeployTutorial != null)
				{
					// A copy of the loop index, so each delayed action deploys its own troop
					// instead of the index's final value.
					int i1 = i;
					Singleton<Scheduler>.instance.DelayAction(() => 
						{
							BattleController.instance.deployTroop(i1 ,BattleController.instance.m_troops[i1].m_autoDeployTutorial.Pos);
						}, BattleController.instance.m_troops[i1].m_autoDeployTutorial.Time);
				}
			}
		}
	}

	/// <summary>
	/// Rolls invasions for each radar wait period that has passed, starting from lastInvasion,
	/// until one invasion starts or the clock catches up with now.
	/// </summary>
	void nextInvasion()
	{
		int lvl = getSpecialBuildingLevel(Building.eSpecialBuildingType.Radar);
		// The wait depends on the radar level and on whether fewer fast invasions than the game
		// controller's limit have happened so far.
		uint waittime = Singleton<GameController>.instance.getInvasionTime(lvl, (m_playerProfile.radar1FastInvCount < Singleton<GameController>.instance.m_maxRadarLvl1FastInvasionCount));
		for (;;) {
			// A period has passed: the clock moves one wait forward before rolling, so a miss goes
			// on to the next period.
			if (m_playerProfile.lastInvasion + waittime <= TimeUtil.UtcNowInUnix()) {
				m_invasionGoingOn = true;
				m_playerProfile.lastInvasion += waittime;
				var planets = Singleton<PlanetController>.instance.Planets;
				int max = Singleton<GameData>.instance.m_InvasionInfo[lvl].InvasionCap;
				// Explored colonies not owned by me, compared with the level's invasion cap below.
				int current = planets.Count(p => p.isExplored() && p.isColony() && p.GetPlanetOwnerType() != ePlanetOwnerType.Me);
				var planetsNC = planets.Count(p => p.isExplored() && p.isColony() && p.GetPlanetOwnerType() == ePlanetOwnerType.Me && p.colonyType == Planet.eColonyType.NPC_PLANET);
				var planetsPVP = planets.Count(p => p.isExplored() && p.isColony() && p.GetPlanetOwnerType() == ePlanetOwnerType.Me && p.colonyType == Planet.eColonyType.PC_PLANET);
				var chancesOfScavengerInvasion = planets.Count(p => p.isExplored() && p.isColony() && p.GetPlanetOwnerType() == ePlanetOwnerType.Scavenger);
				var chancesOfPlayerInvasion = planets.Count(p => p.isExplored() && p.isColony() && p.GetPlanetOwnerType() == ePlanetOwnerType.OtherPlayer);

				if (max > current) {
				    if(planetsNC > 0 || planetsPVP > 0) {
						// The chance drops as the cap fills and as scavenger colonies grow, with a
						// floor of 0.1 on the second factor; e.g. cap 4, 1 taken and 1 scavenger
						// colony give 0.16 × 0.75 × 0.5 = 0.06.
						float offenderPVE = 0.16f * ((1.0f - (float)current / max) * Math.Max(1.0f - chancesOfScavengerInvasion / (0.5f * max), 0.1f));
						float offenderPVP = 0.13f * ((1.0f - (float)current / max) * Math.Max(1.0f - chancesOfPlayerInvasion / (0.5f * max), 0.1f));
						PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Invasion PVE chance: {0}%, PVP chance: {1}%", (planetsNC > 0) ? offenderPVE * 100.0f : 0, (planetsPVP > 0) ? offenderPVP * 100.0f : 0);
		    
						
						List<Planet> planetList = null;
						// check if we have any planets available
						if(planetsNC > 0 && UnityEngine.Random.Range(0.0f, 1.0f) < offenderPVE) {
							// PVE is rolled first; PVP gets a roll only when PVE was not chosen.
							PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, " ..starting PVE invasion");
							planetList = planets.Where(p => p.isExplored() && p.isColony() && p.GetPlanetOwnerType() == ePlanetOwnerType.Me && p.colonyType == Planet.eColonyType.NPC_PLANET).ToList();
						} else if(planetsPVP > 0 && UnityEngine.Random.Range(0.0f, 1.0f) < offenderPVP) {
							PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, " ..starting PVP invasion");
							planetList = planets.Where(p => p.isExplored() && p.isColony() && p.GetPlanetOwnerType() == ePlanetOwnerType.Me && p.colonyType == Planet.eColonyType.PC_PLANET).ToList();
						}
						
						if(planetList != null && planetList.Count > 0) {
						    // Counted toward the fast invasion limit used when working out the
						    // wait time.
						    m_playerProfile.radar1FastInvCount++;
							var planet = planetList[UnityEngine.Random.Range(0, planetList.Count)];
							//create opponent
							var matchmaker = Singleton<GameController>.instance.GetComponent<Matchmaking>();
							// m_invasionGoingOn stays true until onPlanetInvaded runs and calls
							// nextInvasion again.
							matchmaker.GeneratePlanetWithOpponent(Player.m_playerid, planet.planetid, galaxyData, onPlanetInvaded, Matchmaking.eGenerateCause.INVASION);
						} else {
							PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, " ..no invasion this time");
							// A miss loops to check the next passed period with the clock already
							// moved forward.
							continue;
						}
					} else {
						// Own colonies are missing, so the whole passed periods are skipped in the
						// same way as when the cap is reached.
						PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "No more invasions can be done. Invasion cap {0}/{1}, available PVE planets {2}, available PVP planets {3}", current, max, planetsNC, planetsPVP);
						//skip the time accumulated
						m_playerProfile.lastInvasion += (TimeUtil.UtcNowInUnix() - m_playerProfile.lastInvasion) / waittime * waittime;
						m_invasionGoingOn = false;
					}
				} else {
					// Skips whole passed periods only, e.g. last 1000, now 1750 and a wait of 300
					// move the clock to 1600.
					PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "No more invasions can be done. Invasion cap {0}/{1}, available PVE planets {2}, available PVP planets {3}", current, max, planetsNC, planetsPVP);
					//skip the time accumulated
					m_playerProfile.lastInvasion += (TimeUtil.UtcNowInUnix() - m_playerProfile.lastInvasion) / waittime * waittime;
					m_invasionGoingOn = false;
				}
				break;
			} else {
				// No period has passed yet; Update checks again on a later frame.
				m_invasionGoingOn = false;
				break;
			}
		}
	}

    /// <summary>
    /// Counter with reference semantics, so several callbacks can share and decrement one count.
    /// </summary>
    public class IntObj {
        public int integer;

        public IntObj(int val) {
            integer = val;
        }

        /// <summary>
        /// Changes the instance itself and returns it, so every holder sees the new value.
        /// </summary>
        public static IntObj operator --(IntObj io)
        {
            io.integer--;
            return io;
        }

        /// <summary>
        /// Lets the counter be compared with ints, as in planetscount == 0.
        /// </summary>
        public static implicit operator int (IntObj io)
        {
            return io.integer;
        }
    }
}
