/*
 * Represents one planet of the galaxy map and keeps the planet's PlanetData together with its
 * ownership. Ownership is worked out from galaxy data through planetid and areaIndex.
 * LoadPlanetData picks a data source by owner: the in-memory profile, bundled layout text assets
 * or asynchronous AWS loads. Data reaches data either directly or through OnPlanetLoaded.
 * CallPlanetLoaded then runs offline event processing before EventsLoaded fires the registered
 * callbacks once and clears them. Saving goes the other way: SavePlanetUpdatedByPlayfield rebuilds
 * the building list from the playfield and SavePlanetData writes it only for eligible owners. The
 * loaded flag and m_PlanetLoadedCallback are shared across these steps.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using Amazon.DynamoDBv2;
using UnityEngine.SceneManagement;
using I2.Loc;
using System.Linq;


// The planet component belongs to the scene's planet prefab, while the original is living through the scene.
[Serializable]
public class Planet : MonoBehaviour
{
	/// <summary>
	/// A planetid equal to this marks the home base, and owner loads of a non-resource planet fetch
	/// this id from the owner.
	/// </summary>
	public const short      HOMEBASE_ID = 0;
	public short            planetid = -1;	// used to index into galaxy data
	public string           planetName;
	public GameObject       terrain;
	/// <summary>
	/// None means the planet is not a resource base, which isResourceBase and isColony rely on.
	/// </summary>
	public eResourceType    resourceType = eResourceType.None;
	public uint             maxCapacity;
	public uint             resourcePerHour = 100;
	/// <summary>
	/// Cleared when loading starts and set true again by OnPlanetLoaded, CallPlanetLoaded or
	/// EventsLoaded.
	/// </summary>
	public bool             loaded;
	public bool             canBeAttacked = true;

	public enum eColonyType
	{
		NPC_PLANET = 0,
		PC_PLANET = 1,
	}

	public delegate void PlanetLoadedCallback();

	public eColonyType colonyType;
	public CWTerrain.Type cwTerrainType;
	/// <summary>
	/// Stays null until a load fills it; SavePlanetUpdatedByPlayfield creates one if it is still
	/// null.
	/// </summary>
	[NonSerialized] internal PlanetData data;        // planet details (could come from MatchMaking or Amazon)
	/// <summary>
	/// Filled only when an opposing player's profile has been fetched in LoadPlanetData.
	/// </summary>
	[NonSerialized] public PlayerProfileTable m_ownerPlayerProfile;

	public short            areaIndex = -1;

	/// <summary>
	/// Callbacks added by LoadPlanetData accumulate here until EventsLoaded invokes them once and
	/// clears the field.
	/// </summary>
	protected PlanetLoadedCallback m_PlanetLoadedCallback;


	/// <summary>
	/// The home base check comes first, so planet 0 is always Me. Otherwise a missing opponent
	/// gives Empty or None by exploration, and opponentId 0 gives Scavenger. For example, planetid
	/// 3 with an opponent whose id is 0 is a Scavenger planet.
	/// </summary>
	public ePlanetOwnerType GetPlanetOwnerType()
	{
		if (isHomeBase())
			return ePlanetOwnerType.Me;

		GalaxyData.Opponent opp = GetOpponent();
		if (opp == null)
			return isExplored() ? ePlanetOwnerType.Empty : ePlanetOwnerType.None;

		return (opp.opponentId == 0) ? ePlanetOwnerType.Scavenger : ePlanetOwnerType.OtherPlayer;
	}

	public bool isHomeBase()
	{
		return planetid == HOMEBASE_ID;
	}
	
	public bool isResourceBase()
	{
		return resourceType != eResourceType.None;
	}
	
	public bool isColony()
	{
		// A colony is neither home base nor resource base, e.g. planetid 5 with resourceType None.
		return !isHomeBase() && !isResourceBase();
	}
	
	public bool isExplored()
	{
		return GalaxyDataUtility.isExplored(areaIndex);
	}

	public eColonyType getColonyType()
	{
		return colonyType;
	}

	public virtual GalaxyData.Opponent GetOpponent()
	{
		return GalaxyDataUtility.GetOpponent(planetid);
	}
	
	/// <summary>
	/// Each call adds cb again, so two calls before completion make the callback run twice when
	/// EventsLoaded fires.
	/// </summary>
	public void LoadPlanetData(PlanetLoadedCallback cb = null)
	{
		loaded = false;
		if (null != cb)
		{
			m_PlanetLoadedCallback += cb;
		}

		// The own home base comes from the player's in-memory profile, with no network request.
		if (isHomeBase() && GetPlanetOwnerType() == ePlanetOwnerType.Me)
		{
			PSLog.Log (PSLog.FileFlag.Game, PSLog.Level.Normal, "Loading homebase from profile");
			OnPlanetLoaded(new AmazonDynamoDBResult<PlanetData>(PrefabSingleton<Player>.instance.m_playerProfile.homebase), Player.m_playerid, planetid);
		}
		else
		{
			// GalaxyData.Opponent.opponentId contains 0 for scavenger
			GalaxyData.Opponent opp = GetOpponent();
			PSLog.Log (PSLog.FileFlag.Game, PSLog.Level.Normal, "Loading planet. OpponentExists {0}, OpponentId {1}, IsColony {2}, IsResourceBase {3}, IsHomeBase {4}, ScavengerLayout {5}",
				opp != null, opp != null ? (opp.opponentId == 0 ? "Scavenger" : opp.opponentId.ToString()) : "NA", isColony(), isResourceBase(), isHomeBase(),  (opp != null && opp.opponentId == 0) ? opp.scavengerLayoutId.ToString () : "NA");
			if (opp != null && opp.scavengerLayoutId != 0)
			{
				PSLog.Log (PSLog.FileFlag.Game, PSLog.Level.Normal, "Loading scavenger layout " + opp.scavengerLayoutId);
				Debug.Log ("Loading scavenger layout " + opp.scavengerLayoutId);
			}

			// Scavenger planets that are not resource bases are built from bundled text layouts.
			// data is assigned synchronously, so OnPlanetLoaded is not called on this path.
			if (opp != null && opp.opponentId == 0 && !isResourceBase())
			{
				if (Singleton< StoryController >.instance.isInTutorialGalaxy())
				{
					// In the tutorial galaxy, layout id 901 selects the first named layout and any
					// other id selects the second.
					data = Matchmaking.SavePlanetFromTxtToAWS (Player.m_playerid, planetid, 
						opp.scavengerLayoutId == 901 ? "901_n4_01_jt" : "902_n2_01_jt", (uint) opp.scavengerLayoutId, 0, null, false);
					CallPlanetLoaded();
				}
				else
				{
					// The first asset whose name starts with the layout id's digits is used. If
					// none matches, data is unchanged and loaded stays false.
					TextAsset[] listeningPlanetTxt = Resources.LoadAll<TextAsset> ("planets/npc_planets");

					for (int i = 0; i < listeningPlanetTxt.Length; i++)
					{
						if (listeningPlanetTxt [i].name.StartsWith (opp.scavengerLayoutId.ToString ()))
						{
							data = Matchmaking.SavePlanetFromTxtToAWS (Player.m_playerid, planetid, 
								listeningPlanetTxt [i].name, (uint) opp.scavengerLayoutId, 0, null, false);
							CallPlanetLoaded();
							break;
						}
					}
				}
			}
			else if (opp != null && opp.opponentId != 0)
			{
				PSLog.Log (PSLog.FileFlag.Game, PSLog.Level.Normal, "Requesting Planet {0} owner {1} PlayerProfileTable", planetid, opp.opponentId);
				PrefabSingleton<AmazonCloud>.instance.loadAsync<PlayerProfileTable, uint>(opp.opponentId, (AmazonDynamoDBResult<PlayerProfileTable> result, uint pid) =>
				{
					PSLog.Log (PSLog.FileFlag.Game, PSLog.Level.Normal, "Planet {0} owner {1} PlayerProfileTable async load completed", planetid, opp.opponentId);
					m_ownerPlayerProfile = result.Result;
					opp.updateCache(m_ownerPlayerProfile);

					// Load planets from AWS
					PrefabSingleton<AmazonCloud>.instance.loadAsync<PlanetData, uint, short>(opp.opponentId, isResourceBase() ? planetid : HOMEBASE_ID, OnPlanetLoaded);	// contacts AWS, responds in OnPlanetLoaded
				});
			}
			else if ((opp == null || opp.opponentId == 0) && !isColony())
			{
				// Load our own planets
				PSLog.Log (PSLog.FileFlag.Game, PSLog.Level.Normal, "Requesting Planet {0} async load", planetid);
				// Reached by own planets or scavenger resource bases, which are requested under
				// our own player id.
				PrefabSingleton<AmazonCloud>.instance.loadAsync<PlanetData, uint, short>(Player.m_playerid, planetid, OnPlanetLoaded);	// contacts AWS, responds in OnPlanetLoaded
			}
			else
			{
				PSLog.Log (PSLog.FileFlag.Game, PSLog.Level.Error, "Planet cannot be loaded, no data found.");
				OnPlanetLoaded(new AmazonDynamoDBResult<PlanetData>(null, null, null), Player.m_playerid, planetid);
			}
		}
	}


	/// <summary>
	/// On success, broadcasts PLANET_CACHE_SAVE with the planet id and starts the callback chain.
	/// On failure, logs the exception or "not found" and returns to the galaxy map. In both cases
	/// loaded is set and the hero carrier is placed.
	/// </summary>
	public void OnPlanetLoaded(AmazonDynamoDBResult<PlanetData> result, uint _pid/*player id */, short _planetid)
	{
		string logstr = string.Format ("Planet {0} owner {1} planetdata download resulted in ", _planetid, _pid);
		data = result.Result;
		if (data != null)
		{
			PSLog.Log (PSLog.FileFlag.Game, PSLog.Level.Normal, logstr + "success");
			MessageDispatcher.sendMessage (this, PlanetData.PLANET_CACHE_SAVE, data.planetId);
			CallPlanetLoaded();
		}
		else
		{
			if (result.Exception != null)
				logstr += string.Format ("exception: {0}", result.Exception);
			else
				logstr += "planet couldnt be found";

			Debug.LogError("Planet load failed for player " + _pid + " planet " + _planetid);
			PSLog.Log (PSLog.FileFlag.Game, PSLog.Level.Error, logstr);

			Singleton< GameController >.instance.goToGalaxyMap(false);
		}
		loaded = true;
		
		Singleton< StoryController >.instance.placeHeroCarrier(_planetid);

	}

	/// <summary>
	/// With callbacks registered, offline events are loaded first. A false return runs the
	/// callbacks at once; a true return sets loaded but holds the callbacks until EventsLoaded is
	/// called.
	/// </summary>
	public void CallPlanetLoaded()
	{
		if (m_PlanetLoadedCallback != null)
		{
			bool offlineEventProcessing = PrefabSingleton< Player >.instance.LoadOfflineEvents(null);
			if(!offlineEventProcessing)
				EventsLoaded();
			else
				loaded = true;
		}
		else
		{
			loaded = true;
		}
	}

	public void EventsLoaded()
	{
		PSLog.Log (PSLog.FileFlag.Game, PSLog.Level.Normal, "Offline event processing completed.");
		// Invoking and then clearing keeps a later load from re-firing the callbacks of this one.
		m_PlanetLoadedCallback();
		m_PlanetLoadedCallback = null;
		loaded = true;
	}


	void SavePlanetData()
	{
		ePlanetOwnerType owner = GetPlanetOwnerType();
		// && binds tighter than ||, so this admits own non-colony planets or any scavenger planet.
		if (owner == ePlanetOwnerType.Me && !isColony() 
			|| owner == ePlanetOwnerType.Scavenger)
		{
			// Dont reach out to AWS to save a base that may not have data (to avoid overwritting cloud save).
			if (data != null && data.buildings!=null && data.buildings.Count>0 && Singleton< StoryController >.instance.isSavingEnabled())
			{
				PrefabSingleton<AmazonCloud>.instance.saveAsync<PlanetData>(data);
			}
		}
	}
	
	/// <summary>
	/// A resource base is upgraded, flagged for playfield rebuild, reassigned to us and saved.
	/// After that, for any planet, the opponent entry is removed, the profile is saved and
	/// achievements are updated.
	/// </summary>
	public void PlanetConqueredByMe()
	{
		GalaxyData.Opponent opponent = GetOpponent();
		
		if (isResourceBase())
		{
			// the player might be upgrading the resource base as we speak, this updates the data to support later levels
			PrefabSingleton<ResourceBaseController>.instance.upgradeBase(data);
			
			// force next playfield instance to rebuild as the layout/planetPath might have changed
			Playfield.rebuildBaseOnNextOpen = true;
			
			data.playerId = Player.m_playerid;
			Singleton<GameController>.instance.SavePlayerData(GameController.SaveFlags.Planet);
		}
		
		// this is taken care of as opponent's resource base need to be the real one, but must not remain in the profile after I conquer it.
		PrefabSingleton< Player >.instance.galaxyData.enemyPlanets.Remove(opponent);
		
		// this also saves the planet to AWS
		Singleton<GameController>.instance.SavePlayerData(GameController.SaveFlags.Profile);
		
		CheckAchievements();
	}

	private void CheckAchievements()
	{
		Planet[] planets = Singleton< PlanetController >.instance.Planets;
		PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.Overlord).SetProgress(Array.FindAll(planets, x => x.GetPlanetOwnerType()==ePlanetOwnerType.Me && x.isResourceBase()).Length);
	}

    /// <summary>
    /// Returns the opponent's own Loot object only when it is non-empty; otherwise returns a fresh
    /// empty Loot.
    /// </summary>
    public Loot GetPlanetLoot()
    {
        // if planet is NPC and the loot is greater than zero we show it, otherwise if not NPC we just show an empty default loot 
        // otherwise it means the planet is PC and loot is zero
        GalaxyData.Opponent o = GetOpponent();
        if(o != null && !o.loot.isEmpty())
        {
            return o.loot;
        }
        else
        {
            return new Loot();
        }
    }

    public void SavePlanetUpdatedByPlayfield()
    {
		// An empty playfield returns here, so a blank building list is never written over data.
		if (BasicSingleton<Playfield>.instance.buildings.Count == 0)
			return;	// We could possibly meet the preconditions (below) to wipe the saved base under initial conditions.
		
        PSLog.Log (PSLog.FileFlag.Game, PSLog.Level.Normal, "Saving planet");

        // The newly created PlanetData is also stored in data, so later saves reuse it.
        PlanetData updatedPlanetData = data = data ?? new PlanetData
        {
            planetId = planetid,
            playerId = Player.m_playerid
        };
		
		List<Building> blds1 = BasicSingleton< Playfield >.instance.buildings;
		if (null == blds1)
			return;

        // Landing pads are moved after all other buildings and sorted by marker index, e.g.
        // markers 2,0,1 become 0,1,2.
        List<Building> pads = blds1.Where(x => x.m_landingPadComponent != null).ToList();
        blds1 = blds1.Where(x => x.m_landingPadComponent == null).ToList();

        pads.Sort((x, y) => x.m_landingPadComponent.m_markerIndex - y.m_landingPadComponent.m_markerIndex);

        blds1.AddRange(pads);

		List<BuildingData> blds = new List<BuildingData>();
		bool allValidIds = false;
		// These reset values stay unless a SelfUpgrade building is found; the last one found wins,
		// indexed into blds.
		updatedPlanetData.currentlyBuilding = -1;
		updatedPlanetData.upgradeStarted = 0;
		// Null buildings and buildings not yet bought are left out of the saved list.
		foreach (Building building in blds1.Where(b => b != null && b.m_upgradeTypeInProgess != Building.eUpgradeProcessType.NotBoughtYet))
		{
			BuildingData bd = new BuildingData
			{
				buildingId = (uint)Singleton<CWFactory>.instance.getBuildingPrefabID(building.typeName+"_"+Math.Max(1,building.m_level)),
				xpos = (short) building.transform.position.x, 
				ypos = (short) building.transform.position.z,
				resourceCollectedAt = (building.m_miner!=null) ? TimeUtil.ConvertDateTimeToUnix(building.m_miner.m_lastMiningTimeUtc) : 0,
				level = (byte)building.m_level,
			};
			
			// uint.MaxValue marks an unknown prefab; one known id is enough to set the flag.
			if (bd.buildingId!=uint.MaxValue)
				allValidIds = true;
			
			blds.Add (bd);

			if(building.m_upgradeTypeInProgess == Building.eUpgradeProcessType.SelfUpgrade)
			{
				updatedPlanetData.currentlyBuilding = (short)(blds.Count-1);
				updatedPlanetData.upgradeStarted = TimeUtil.ConvertDateTimeToUnix(building.m_startUpgradeUTC);
			}
		}

		// The building list is assigned to data even when the save below is skipped.
		updatedPlanetData.buildings = blds;

		if (!allValidIds)
		{
			Debug.LogError("Cant save base, no buildings found.");
			return;	// Reached a base in an inconsistent state, probably after power/field loss.
		}

		SavePlanetData();
	}
	
	// Use this for initialization
	void Start () 
	{
	}
	
	// Update is called once per frame
	void Update () 
	{
		
	}
	
	void loadScene()
	{
		SceneManager.LoadScene(planetName);
	}
	
	void Awake()
	{
	}

	public string getLocalizedPlanetName()
	{
		// The tutorial key uses planetid, while other galaxies use planetName with surrounding
		// whitespace trimmed.
		if (Singleton<StoryController>.instance.isInTutorialGalaxy())
		{
            return LocalizationManager.GetTermTranslation("Map/Planet name/Tutorial/" + planetid.ToString());
        }
		else
		{
			return LocalizationManager.GetTermTranslation("Map/Planet name/"+planetName.Trim());
		}	
	}

	/// <summary>
	/// The name is chosen in order: tutorial, resource base by owner, scavenger family, opponent
	/// name, home base, then the localized planet name.
	/// </summary>
	public virtual string getFriendlyName(bool playerPanelCompatible)
	{
		if (Singleton<StoryController>.instance.isInTutorialGalaxy())
		{
			return (isHomeBase() && playerPanelCompatible) ? PrefabSingleton< Player >.instance.m_playerProfile.name : LocalizationManager.GetTermTranslation("Map/Planet name/Tutorial/"+planetid);
		}
		
		ePlanetOwnerType planetOwner = GetPlanetOwnerType();
		GalaxyData.Opponent opponent = GetOpponent();
		
		string tempPlanetName = string.Empty;
		if (isResourceBase())
		{
			tempPlanetName = LocalizationManager.GetTermTranslation("Map/Planet name/Resource base/"+planetOwner);
			// For OtherPlayer the translated term is used as a format string filled with the
			// opponent's cached name.
			if (planetOwner == ePlanetOwnerType.OtherPlayer)
				tempPlanetName = string.Format(tempPlanetName, opponent.cached_opponentName);
		}
		else if (null != opponent)
		{
			if (GetOpponent().opponentId == 0)
			{
				// Scavenger, with name from data
				if (Singleton<GameData>.instance.m_LevelInfos.ContainsKey((int)opponent.scavengerLayoutId))
				{
					GameData.LevelInfo scavengerInfo = Singleton<GameData>.instance.m_LevelInfos[(int)opponent.scavengerLayoutId];
					tempPlanetName = LocalizationManager.GetTermTranslation(string.Format("Map/Planet name/{0}", scavengerInfo.Family));
				}
			}
			else
			{
				// Player opponentId
				tempPlanetName = opponent.cached_opponentName;
				// An unnamed opponent shows as "???".
				if (string.IsNullOrEmpty(tempPlanetName))
					tempPlanetName = "???";
			}
		}
		else if (isHomeBase())
		{
			if (playerPanelCompatible)
				tempPlanetName = PrefabSingleton< Player >.instance.m_playerProfile.name;
			else
				tempPlanetName = LocalizationManager.GetTermTranslation("Map/Planet name/Homebase");
		}
		else
		{
			tempPlanetName = getLocalizedPlanetName();
		}
		return tempPlanetName;
	}
}
