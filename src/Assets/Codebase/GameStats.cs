using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = System.Object;
using Random = UnityEngine.Random;

/// <summary>
/// All stats live in one dictionary keyed by enum name, and each entry is saved to its own
/// PlayerPrefs key.
/// </summary>
internal class GameStats : Singleton<GameStats>
{
	/// <summary>
	/// Every name here is also a dictionary key and a PlayerPrefs key, so renaming a value drops
	/// its saved count. Reset loops cover each group from its _START marker up to but not including
	/// its _END marker, so a new value only takes part in its group's reset if it sits between that
	/// group's markers.
	/// </summary>
	public enum eVariables
	{
		/// <summary>
		/// Game start
		/// </summary>
		Game_VARIABLES_START = 0,


		/// <summary>
		/// Number of times the user had played the game.
		/// number 
		/// </summary>
		GameNumberOfSessions,

		/// <summary>
		/// Total number of payments made by the user.
		/// number 
		/// </summary>
		GameNumberOfPayments,

		/// <summary>
		/// Total amount of real money spent by the user.
		/// number 
		/// </summary>
		GameAmountOfRealMoneySpent,

		/// <summary>
		/// Total amount of iridium spent by the user.
		/// number 
		/// </summary>
		GameIridiumSpentInGame,

		/// <summary>
		/// Total amount of carbon spent by the user.
		/// number 
		/// </summary>
		GameCarbonSpentInGame,

		/// <summary>
		/// Total amount of uranium spent by the user.
		/// number 
		/// </summary>
		GameUraniumSpentInGame,

		/// <summary>
		/// Total amount of quanta spent by the user.
		/// number 
		/// </summary>
		GameQuantaSpentInGame,

		/// <summary>
		/// Total amount of iridium stolen from the player.
		/// number 
		/// </summary>
		GameIridiumStolenFromPlayer,

		/// <summary>
		/// Total amount of carbon stolen from the player.
		/// number 
		/// </summary>
		GameCarbonStolenFromPlayer,

		/// <summary>
		/// Total amount of uranium stolen from the player.
		/// number 
		/// </summary>
		GameUraniumStolenFromPlayer,

		/// <summary>
		/// Total number of raids attempted by the player.
		/// number
		/// </summary>
		GameNumberOfAttemptedRaids,

		/// <summary>
		/// Total number of wins by the player.
		/// number 
		/// </summary>
		GameNumberOfSuccessfulRaids,

		/// <summary>
		/// Total number of PVP battles player has played.
		/// number 
		/// </summary>
		GameNumberOfPvPBattles,

		/// <summary>
		/// Total amount of battles won by the PC.
		/// number 
		/// </summary>
		GameNumberOfWonPvPBattles,

		/// <summary>
		/// *Cumulative
		/// Total number of NPC battles player has played.
		/// number 
		/// </summary>
		GameNumberOfNPCBattles,

		/// <summary>
		/// Total amount of battles won by the PC.
		/// number
		/// </summary>
		GameNumberOfWonNPCBattles,

		/// <summary>
		/// Total amount of planets are unlocked for the player.
		/// number "*"
		/// </summary>
		GameUnlockedPlanetCount,

		/// <summary>
		/// Total amount of planets controlled by the player.
		/// number "*"
		/// </summary>
		GameOwnedPlanetCount,

		/// <summary>
		/// Stored in cumulative game-time seconds from GetGameTimeSecond, not wall-clock time.
		/// </summary>
		GameLastTutorialStepTimeStamp,

		
			
		/// <summary>
		/// Game end
		/// </summary>
		Game_VARIABLES_END,

		/// <summary>
		/// Start Session
		/// </summary>
		Session_VARIABLES_START,

		/// <summary>
		/// Iridium accumulated from PVP battles.
		/// number
		/// </summary>
		SessionIridiumFromPvPBattles,

		/// <summary>
		/// Iridium accumulated from NPC battles.
		/// number
		/// </summary>
		SessionIridiumFromNPCBattles,

		/// <summary>
		/// Iridium accumulated from main base.
		/// number
		/// </summary>
		SessionIridiumFromBase,

		/// <summary>
		/// Iridium accumulated from resource planets.
		/// number
		/// </summary>
		SessionIridiumFromResourcePlanets,

		/// <summary>
		/// Iridium purchased with quanta.
		/// number
		/// </summary>
		SessionIridiumPurchasedWithQuanta,

		/// <summary>
		/// Iridium stolen from opponents by the player.
		/// number
		/// </summary>
		SessionIridiumStolenFromPlayer,

		/// <summary>
		/// Carbon accumulated from PVP battles.
		/// number
		/// </summary>
		SessionCarbonFromPvPBattles,

		/// <summary>
		/// Carbon accumulated from NPC battles.
		/// number
		/// </summary>
		SessionCarbonFromNPCBattles,

		/// <summary>
		/// Carbon accumulated from main base.
		/// number
		/// </summary>
		SessionCarbonFromBase,

		/// <summary>
		/// Carbon accumulated from resource planets.
		/// number
		/// </summary>
		SessionCarbonFromResourcePlanets,

		/// <summary>
		/// Carbon purchased with quanta.
		/// number
		/// </summary>
		SessionCarbonPurchasedWithQuanta,

		/// <summary>
		/// Carbon stolen from opponents by the player.
		/// number
		/// </summary>
		SessionCarbonStolenFromPlayer,

		/// <summary>
		/// Uranium accumulated from PVP battles.
		/// number
		/// </summary>
		SessionUraniumFromPvPBattles,

		/// <summary>
		/// Uranium accumulated from NPC battles.
		/// number
		/// </summary>
		SessionUraniumFromNPCBattles,

		/// <summary>
		/// Uranium accumulated from main base.
		/// number
		/// </summary>
		SessionUraniumFromBase,

		/// <summary>
		/// Uranium accumulated from resource planets.
		/// number
		/// </summary>
		SessionUraniumFromResourcePlanets,

		/// <summary>
		/// Uranium purchased with quanta.
		/// number
		/// </summary>
		SessionUraniumPurchasedWithQuanta,

		/// <summary>
		/// Uranium stolen from opponents by the player.
		/// number
		/// </summary>
		SessionUraniumStolenFromPlayer,

		/// <summary>
		/// Quanta accumulated from clicking points on the map.
		/// number
		/// </summary>
		SessionQuantaFromMap,

		/// <summary>
		/// Quanta accumulated from achievements.
		/// number
		/// </summary>
		SessionQuantaFromAchievements,

		/// <summary>
		/// Quanta accumulated form IAPs.
		/// number
		/// </summary>
		SessionQuantaFromIAPs,

		/// <summary>
		/// Number of PvP battles that the player started. 
		/// number 
		/// </summary>
		SessionNumberOfPvPBattlesStarted,

		/// <summary>
		/// Number of NPC battles that the player started. 
		/// number 
		/// </summary>
		SessionNumberOfNPCBattlesStarted,

		/// <summary>
		/// Number of PvP battles that the player won. 
		/// number 
		/// </summary>
		SessionNumberOfPvPBattlesWon,

		/// <summary>
		/// Number of NPC battles that the player won. 
		/// number 
		/// </summary>
		SessionNumberOfNPCBattlesWon,


		/// <summary>
		/// What length was the sessions.
		/// number
		/// </summary>
		SessionLength,
		/// <summary>
		/// End Session
		/// </summary>
		Session_VARIABLES_END,


		/// <summary>
		/// Start Daily
		/// </summary>
		Daily_VARIABLES_START,

		/// <summary>
		/// Number of times the user has played the game in the current day.
		/// </summary>
		DailySessionNumber,

		/// <summary>
		/// End Daily
		/// </summary>
		Daily_VARIABLES_END,

		/// <summary>
		/// Start Misc
		/// </summary>
		Misc_VARIABLES_START,

		/// <summary>
		/// Game time in seconds when the player entered a battle.
		/// </summary>
		EnterBattleTimeStep,


		/// <summary>
		/// End Misc
		/// </summary>
		Misc_VARIABLES_END,


		/// <summary>
		/// Cache Start
		/// </summary>
		Cache_VARIABLES_START,

		/// <summary>
		/// For building and research.
		/// </summary>
		CacheItemName,

		/// <summary>
		/// building and research.
		/// </summary>
		CacheItemCategory,

		CacheBuildAndResearchTimeReceived,

		/// <summary>
		/// Troops one at a time.
		/// 
		/// </summary>
		CacheTroopTimeReceived,



		/// <summary>
		/// Cache End
		/// </summary>
		Cache_VARIABLES_END,


		/// <summary>
		/// Must stay last: ResetVariables seeds every name below this one with 0, and LoadStats
		/// only reads back keys that were seeded.
		/// </summary>
		MAX_VARIABLE
	}

	/// <summary>
	/// For Identify Power Users
	/// </summary>
	public Dictionary<string, object> variables { get; set; }

	/// <summary>
	/// For tracking time
	/// </summary>
	Stopwatch sessionTime = new Stopwatch();
	/// <summary>
	/// Time in MSEc here the session started stored from the player prefernece file on disk.
	/// </summary>
	long sessionStartedMSec;

	/// <summary>
	/// When user entered a battle were not to register the steal only in battle.
	/// </summary>
	bool stealMode = false;

	/// <summary>
	/// For tracking user
	/// </summary>
	string playfabId;

	#region GameStats Events
    void Awake()
    {
        // Order matters: ResetVariables fills the keys that LoadStats iterates, and LoadStats ends
        // by starting the session, so each Awake counts one session.
        variables = new Dictionary<string, object>();
        ResetVariables();
        LoadStats();

        PSLog.Log(PSLog.FileFlag.Analytics, PSLog.Level.Normal, "GameStats.Awake called");
    }

    void Start()
    {
        PSLog.Log(PSLog.FileFlag.Analytics, PSLog.Level.Normal, "GameStats.Start called");
    }
	
    public void OnApplicationPause(bool pauseStatus)
    {
		Debug.Log(string.Empty);

    }

    public override void OnApplicationQuit()
    {
        base.OnApplicationQuit();

		// EndSession stops the stopwatch before SaveStats runs, so the saved game time matches the
		// session length that was reported.
		EndSession();
        SaveStats();
		
    }

    /// <summary>
    /// Call at start. Puts variables into game state.
    /// </summary>
    void ResetVariables()
    {
        for (int i = (int)eVariables.Game_VARIABLES_START; i < (int)eVariables.MAX_VARIABLE; ++i)
        {
            // Every value, markers included, starts as 0L, so GetVarL works on each one before any
            // load.
            SetVar(((eVariables)i).ToString(), 0L);
        }
    }

	/// <summary>
	/// Call after a session has ended to reset the session variables to 0.
	/// </summary>
	void ResetSessionVariables()
    {
        // This also zeroes Session_VARIABLES_START itself, since the loop starts at the marker.
        for (int i = (int)eVariables.Session_VARIABLES_START; i < (int)eVariables.Session_VARIABLES_END; ++i)
        {
            SetVar(((eVariables)i).ToString(), 0L);
		}

		ResetCacheVariables();
	}

	/// <summary>
	/// Call when the day ends to reset them to zero.
	/// </summary>
	void ResetDailyVariables()
    {
        for (int i = (int)eVariables.Daily_VARIABLES_START; i < (int)eVariables.Daily_VARIABLES_END; ++i)
        {
            SetVar(((eVariables)i).ToString(), 0L);
        }
    }

    /// <summary>
    /// Call when the player recives the troops to reset them to zero.
    /// </summary>
    public void ResetCacheVariables()
    {
        for (int i = (int)eVariables.Cache_VARIABLES_START; i < (int)eVariables.Cache_VARIABLES_END; ++i)
        {
            SetVar(((eVariables)i).ToString(), 0L);
        }
    }

    /// <summary>
    /// Call at session (case app switching) end.
    /// Set up parameter of the event here and tracks the event.
    /// </summary>
    void EndSession()
    {
		// The stopwatch is stopped so that Session_length and any later game-time reads stay fixed
		// from here on.
		sessionTime.Stop();

		TrackingManager.EndSessionParams param = new TrackingManager.EndSessionParams
		{
			Iridium_from_PvP_battles = GetVarL(eVariables.SessionIridiumFromPvPBattles),
			Iridium_from_NPC_battles = GetVarL(eVariables.SessionIridiumFromNPCBattles),
			Iridium_from_base = GetVarL(eVariables.SessionIridiumFromBase),
			Iridium_from_resource_planets = GetVarL(eVariables.SessionIridiumFromResourcePlanets),
			Iridium_purchased_with_quanta = GetVarL(eVariables.SessionIridiumPurchasedWithQuanta),
			Iridium_stolen_from_player = GetVarL(eVariables.SessionIridiumStolenFromPlayer),

			Carbon_from_PvP_battles = GetVarL(eVariables.SessionCarbonFromPvPBattles),
			Carbon_from_NPC_battles = GetVarL(eVariables.SessionCarbonFromNPCBattles),
			Carbon_from_base = GetVarL(eVariables.SessionCarbonFromBase),
			Carbon_from_resource_planets = GetVarL(eVariables.SessionCarbonFromResourcePlanets),
			Carbon_purchased_with_quanta = GetVarL(eVariables.SessionCarbonPurchasedWithQuanta),
			Carbon_stolen_from_player = GetVarL(eVariables.SessionCarbonStolenFromPlayer),

			Uranium_from_PvP_battles = GetVarL(eVariables.SessionUraniumFromPvPBattles),
			Uranium_from_NPC_battles = GetVarL(eVariables.SessionUraniumFromNPCBattles),
			Uranium_from_base = GetVarL(eVariables.SessionUraniumFromBase),
			Uranium_from_resource_planets = GetVarL(eVariables.SessionUraniumFromResourcePlanets),
			Uranium_purchased_with_quanta = GetVarL(eVariables.SessionUraniumPurchasedWithQuanta),
			Uranium_stolen_from_player = GetVarL(eVariables.SessionUraniumStolenFromPlayer),

			Quanta_from_map = GetVarL(eVariables.SessionQuantaFromMap),
			Quanta_from_achievements = GetVarL(eVariables.SessionQuantaFromAchievements),
			Quanta_from_IAPs = GetVarL(eVariables.SessionQuantaFromIAPs),

			Number_of_PvP_battles_started = GetVarL(eVariables.SessionNumberOfPvPBattlesStarted),
			Number_of_NPC_battles_started = GetVarL(eVariables.SessionNumberOfNPCBattlesStarted),
			Number_of_PvP_battles_won = GetVarL(eVariables.SessionNumberOfPvPBattlesWon),
			Number_of_NPC_battles_won = GetVarL(eVariables.SessionNumberOfNPCBattlesWon),

			Session_number = GetVarL(eVariables.GameNumberOfSessions),
			Session_length = GetSessionTimeSecond(),
		};

		TrackingManager.UserParams userProp = GetUserProperties();

		// The end-of-session event and the user properties are saved as XML strings in prefs under
		// fixed keys, and each call replaces the previous pair.
		SetPref("EndSession-Event", SerializeToString(param));
		SetPref("EndSession-UserProperties", SerializeToString(userProp));
    }

    string DictionaryToString(Dictionary<string, Object> inVar)
    {
        // The format is "key=value;key=value". The values are written with ToString, so a key or
        // value containing '=' or ';' will not read back the same.
        return string.Join(";",inVar.Select(x => x.Key + "=" + x.Value).ToArray());
    }
    
    Dictionary<string, Object> StringToDictionary(string inVar)
    {
        // Values come back as strings. A part without '=' throws on split[1], and a repeated key
        // makes ToDictionary throw.
        return inVar.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(part => part.Split('=')).ToDictionary(split => split[0], split => (Object)split[1]);
    }

    /// <summary>
    /// called at app start for variables stored in local preferences
    /// Start the session.
    /// </summary>
    void StartSession()
    {
	    sessionTime.Start();

	    // The count loaded from prefs is still 0 only on the first session ever, so Register runs
	    // once per install, before the increment below.
	    if(GetVarL(eVariables.GameNumberOfSessions) == 0)
		    Singleton<TrackingManager>.instance.Register();

	    IncVar(eVariables.GameNumberOfSessions);
		
	    // This also clears the cache group, because ResetSessionVariables calls
	    // ResetCacheVariables.
	    ResetSessionVariables();
	    
	    string endSessionEvent = GetPrefRaw("EndSession-Event");
	    string endSessionUserProperties = GetPrefRaw("EndSession-UserProperties");
    }

    /// <summary>
    /// Mainly just resets the time.
    /// </summary>
    void Reset()
    {
        sessionTime.Reset();
    }

    /// <summary>
    /// Called to save the game state to player preferences on device.
    /// </summary>
    void SaveStats()
    {
        long gameTimeMSec = GetGameTimeMSec();
        SetPref("gameTimeMSec", gameTimeMSec.ToString());

        // Every dictionary entry is written back as a string, including the markers and any
        // "Attempt." keys added during play.
        foreach (var i in variables)
        {
            SetPref(i.Key, i.Value.ToString());
        }
    }

    /// <summary>
    /// Called at application start to load stats from device.
    /// </summary>
    void LoadStats()
    {
        sessionStartedMSec = GetPrefL("gameTimeMSec");

        // The keys are copied first because SetVar writes into the same dictionary, and writing to
        // it while enumerating it directly can throw. Only keys already present are loaded;
        // "Attempt." keys are read later, one by one, in EndBattle.
        List<string> keys = new List<string>(variables.Keys);
        foreach (var key in keys)
        {
            string currentPref = GetPref(key);
            long val = 0;
            decimal valD = 0;

            // The parse order decides the stored type: whole numbers become long, other numerals
            // become decimal, and anything else is kept as a string. A missing pref comes back as
            // "0" from GetPref, so it loads as 0L.
            if (Int64.TryParse(currentPref, out val))
            {
                SetVar(key, val);
                continue;
            }

            if (Decimal.TryParse(currentPref, out valD))
            {
                SetVar(key, valD);
                continue;
            }

            SetVar(key, currentPref);


        }
        Reset();
        StartSession();
    }
    #endregion

    #region Helper Pref functions
    void SetPref(string key, string val)
    {
        PlayerPrefs.SetString(key, val);
    }

    string GetPrefRaw(string key)
    {
        return PlayerPrefs.GetString( key );
    }
    
    string GetPref(string key)
    {
        string val = PlayerPrefs.GetString(key);
        // A missing key and an empty stored value both read as "0", so GetPrefL and GetPrefD
        // return 0 instead of failing. GetPrefRaw keeps the empty string.
        if (val.Length == 0) return "0";
        return val;
    }
    long GetPrefL(string key)
    {
        // A stored value that is not an integer makes Convert throw.
        return Convert.ToInt64(GetPref(key));
    }
    decimal GetPrefD(string key)
    {
        return Convert.ToDecimal(GetPref(key));
    }
    #endregion

    #region Time Calc
    /// <summary>
    /// Gets the number of MSec passed since session start.
    /// </summary>
    /// <returns></returns>
    public long GetSessionTimeMSec()
    {
        return sessionTime.ElapsedMilliseconds;
    }
    /// <summary>
    /// Gets the number of Sec passed since session start.
    /// </summary>
    /// <returns></returns>
    public long GetSessionTimeSecond()
    {
        // Integer division truncates, e.g. 1999 ms gives 1 s.
        return GetSessionTimeMSec() / 1000;
    }

    public long GetNumberOfSessions()
    {
        return GetVarL(eVariables.GameNumberOfSessions);
    }

    public long GetGameTimeMSec()
    {
        // Game time adds up across sessions. The saved total plus this session's stopwatch, e.g.
        // 120000 saved + 30000 elapsed = 150000 ms, is what SaveStats writes back.
        return sessionStartedMSec + sessionTime.ElapsedMilliseconds;
    }

    public long GetGameTimeSecond()
    {
        return GetGameTimeMSec() / 1000;
    }


    public long GetElapsedTimeFromLastTutorialStepSecond()
    {
        // Both values are cumulative game-time seconds, so time spent while the app is closed is
        // not counted.
        return GetGameTimeSecond() - GetVarL(eVariables.GameLastTutorialStepTimeStamp);
    }
    #endregion

    #region Events
    public void SpendRealMoney(decimal amountOfRealMoney)
    {
        // The int literal picks the long overload, while the amount goes to the decimal overload,
        // so the money total is kept as a decimal.
        AddVar(eVariables.GameNumberOfPayments, 1);
        AddVar(eVariables.GameAmountOfRealMoneySpent, amountOfRealMoney);
    }

    public void SaveTutorialStepTimeStamp()
    {
        SetVar(eVariables.GameLastTutorialStepTimeStamp, GetGameTimeSecond());
    }

    public void BeginStealMode()
    {
        stealMode = true;
    }

    public void EndStealMode()
    {
        stealMode = false;
    }

    public void LoseResource( eResourceType resType, int amount)
    {
        // While steal mode is on, losses count as stolen rather than spent. Quanta has no stolen
        // counter, so losing quanta in steal mode throws.
        if (stealMode)
        {
            switch (resType)
            {
                case eResourceType.Iridium:
                    AddVar(eVariables.GameIridiumStolenFromPlayer, amount);
                    break;
                case eResourceType.Carbon:
                    AddVar(eVariables.GameCarbonStolenFromPlayer, amount);
                    break;
                case eResourceType.Uranium:
                    AddVar(eVariables.GameUraniumStolenFromPlayer, amount);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("res", resType, null);
            }
        }
        else
        {
            switch (resType)
            {
                case eResourceType.Iridium:
                    AddVar(eVariables.GameIridiumSpentInGame, amount);
                    break;
                case eResourceType.Carbon:
                    AddVar(eVariables.GameCarbonSpentInGame, amount);
                    break;
                case eResourceType.Uranium:
                    AddVar(eVariables.GameUraniumSpentInGame, amount);
                    break;
                case eResourceType.Quanta:
                    AddVar(eVariables.GameQuantaSpentInGame, amount);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("res", resType, null);
            }
        }
    }

    public void AttempRaid(bool isWon)
    {
        IncVar(eVariables.GameNumberOfAttemptedRaids);
        if(isWon)
            IncVar(eVariables.GameNumberOfSuccessfulRaids);
    }

    public void EnterBattle(Planet pl)
    {
        // The timestamp is recorded even when no planet is given. In that case neither battle
        // counter changes.
        SetVar(eVariables.EnterBattleTimeStep, GetGameTimeSecond());

        if (pl == null)
        return;

        bool isPlayerOpponent = false;
        GalaxyData.Opponent o = pl.GetOpponent();
        if( o != null )
        {
            // Opponent id 0, or no opponent at all, counts as an NPC battle.
            isPlayerOpponent = o.opponentId != 0;
        }

        if(isPlayerOpponent)
            IncVar(eVariables.GameNumberOfPvPBattles);
        else
            IncVar(eVariables.GameNumberOfNPCBattles);
    }

    /// <summary>
    /// Erturn the attempt count on the opponnet team id.
    /// </summary>
    /// <param name="win"></param>
    /// <param name="isPlayerOpponent"></param>
    /// <param name="opponentPlayFabId"></param>
    /// <returns></returns>
    public long EndBattle(bool win, bool isPlayerOpponent,string opponentPlayFabId,int iridiumFromBattles, int carbonFromBattles, int uraniumFromBattles)
    {
        if (isPlayerOpponent)
        {
            if(win)
            {
                IncVar(eVariables.GameNumberOfWonPvPBattles);
                IncVar(eVariables.SessionNumberOfPvPBattlesWon);
            }

            // Session "started" counters go up here, at battle end, together with the resources
            // won, whether or not the battle was won.
            IncVar(eVariables.SessionNumberOfPvPBattlesStarted);
            AddVar(eVariables.SessionIridiumFromPvPBattles, iridiumFromBattles);
            AddVar(eVariables.SessionCarbonFromPvPBattles, carbonFromBattles);
            AddVar(eVariables.SessionUraniumFromPvPBattles, uraniumFromBattles);
        }
        else
        {
            if(win)
            {
                IncVar(eVariables.GameNumberOfWonNPCBattles);
                IncVar(eVariables.SessionNumberOfNPCBattlesWon);
            }

            IncVar(eVariables.SessionNumberOfNPCBattlesStarted);
            AddVar(eVariables.SessionIridiumFromNPCBattles, iridiumFromBattles);
            AddVar(eVariables.SessionCarbonFromNPCBattles, carbonFromBattles);
            AddVar(eVariables.SessionUraniumFromNPCBattles, uraniumFromBattles);
        }

        if (opponentPlayFabId != String.Empty)
        {
            // Attempt counts are kept per opponent under "Attempt." plus the id, and are read from
            // prefs the first time that id is seen this run. The return value is the count after
            // this battle, e.g. 2 saved before gives 3. An empty id counts nothing and returns 0.
            string attemptKey = "Attempt." + opponentPlayFabId;
            if (!variables.ContainsKey(attemptKey))
                SetVar(attemptKey, GetPrefL(attemptKey));
            return AddVar(attemptKey, 1);
        }

        return 0;
    }

    public void BuyQuantaIAP(int amountOfQuanta)
    {
        AddVar(eVariables.SessionQuantaFromIAPs, amountOfQuanta);
    }

    public void ResourcesCollectedFromResourcePlanet(int iridiumCollected, int carbonCollected, int uraniumCollected, int quantaCollected)
    {
        AddVar(eVariables.SessionIridiumFromResourcePlanets, iridiumCollected);
        AddVar(eVariables.SessionCarbonFromResourcePlanets, carbonCollected);
        AddVar(eVariables.SessionUraniumFromResourcePlanets, uraniumCollected);
    }

    public void QuantaRewardFromAchievements(int quanta)
    {
        AddVar(eVariables.SessionQuantaFromAchievements, quanta);
    }

    public void ResourcePurchasedWithQuanta(int iridium, int carbon, int uranium)
    {
        AddVar(eVariables.SessionIridiumPurchasedWithQuanta, iridium);
        AddVar(eVariables.SessionCarbonPurchasedWithQuanta, carbon);
        AddVar(eVariables.SessionUraniumPurchasedWithQuanta, uranium);
    }

    public void ResourceStoleFromPlayer(int iridium, int carbon, int uranium)
    {
        AddVar(eVariables.SessionIridiumStolenFromPlayer, iridium);
        AddVar(eVariables.SessionCarbonStolenFromPlayer, carbon);
        AddVar(eVariables.SessionUraniumStolenFromPlayer, uranium);
    }

    public void SetTroopTimeReceived(int val)
    {
        SetVar(eVariables.CacheTroopTimeReceived, val);
    }

    public void AccumlateTroopTimeReceived(int val)
    {
        SetVar(eVariables.CacheTroopTimeReceived, val);
    }

    public void SetBuildAndResearchTimeReceived(int val)
    {
        SetVar(eVariables.CacheBuildAndResearchTimeReceived, val);
    }

    public void SetPurchaseItem(string itemName, PendingEconomyOperation.eOperationType opType)
    {
        string boost = string.Empty;
        string category = string.Empty;

        bool isResearch = false;

        // Already completed items in PendingEconomyOperation.
	    switch (opType)
	    {
		    case PendingEconomyOperation.eOperationType.LoadUnit:
			    category = "Troop_Training";
			    boost = "buy";
			    break;

		    case PendingEconomyOperation.eOperationType.DeployBuilding:
		    case PendingEconomyOperation.eOperationType.DeployMine:
			    boost = "buy";
			    break;

		    case PendingEconomyOperation.eOperationType.RemoveTerrain:
			    category = "Crystal_removal";
			    break;

		    case PendingEconomyOperation.eOperationType.DiscoverGalaxyMapArea:
			    category = "Map_Selector_Discover";
			    break;

		    case PendingEconomyOperation.eOperationType.RushAllTroops:
			    category = "Troop_Training";
			    boost = "speedup";
			    break;

		    case PendingEconomyOperation.eOperationType.RushBuilding:
		    case PendingEconomyOperation.eOperationType.RushUpgradeUnit:
		    case PendingEconomyOperation.eOperationType.RushLoadUnit:
			    boost = "speedup";
			    break;

		    case PendingEconomyOperation.eOperationType.UpgradeBuildingInstant:
			    boost = "instant";
			    break;
	    }

        // Items without a plain prefab are looked up again under their first level name, with "_1"
        // appended.
        GameObject prefab = Singleton<CWFactory>.instance.getPrefab(itemName, -1);
        if(prefab == null)
        {
            prefab = Singleton<CWFactory>.instance.getPrefab(itemName + "_1", -1);
        }

        if(prefab)
        {
            Killable k = prefab.GetComponent<Killable>();
            if (k)
            {
                // Determines whether the item was begin upgraded.
                switch (opType)
                {
                    case PendingEconomyOperation.eOperationType.UpgradeBuilding:
                    case PendingEconomyOperation.eOperationType.UpgradeBuildingInstant:
                    case PendingEconomyOperation.eOperationType.UpgradeMine:
                    case PendingEconomyOperation.eOperationType.UpgradeUnit:
                        isResearch = true;
                        break;
                }

                // A build category that is not listed leaves the category from the operation
                // switch above, which is empty unless that switch set one.
                if (isResearch)
                {
                    switch (k.m_buildCategory)
                    {
                        case eBuildCategory.Infantry:
                        case eBuildCategory.Mechanized:
                        case eBuildCategory.Hero:
                            category = "Research_Units_and_Defense";
                            break;
                            
                        case eBuildCategory.Weaponry:
                            category = "Research_Command_Abilities";
                            break;
                    }
                }
                else // Everything else must be some form of building??
                {
                    switch (k.m_buildCategory)
                    {
                        case eBuildCategory.Economy:
                            category = "Base_Economy";
                            break;

                        case eBuildCategory.Support:
                            category = "Base_Support";
                            break;

                        case eBuildCategory.Defense:
                        case eBuildCategory.Mine:
                            category = "Base_Defense";
                            break;
                    }
                }
            }
        }

        // The underscore is added only when both parts are non-empty, e.g. "Barracks" and "buy"
        // give "Barracks_buy", and an empty boost gives just "Barracks".
        string separator = (itemName.Length == 0 || boost.Length == 0)? string.Empty:"_";
        SetVar(eVariables.CacheItemName, itemName + separator + boost);
        SetVar(eVariables.CacheItemCategory, category);
    }

    #endregion

    public TrackingManager.UserParams GetUserProperties()
    {
        Player play = PrefabSingleton<Player>.instance;
        TrackingManager.UserParams param = new TrackingManager.UserParams();

        // Balances and rating stay at their defaults when no profile is loaded. The fields below
        // are filled either way.
        if(play.m_playerProfile != null)
        {
            param.Balance_iridium = play.m_playerProfile.iridium;
            param.Balance_carbon = play.m_playerProfile.carbon;
            param.Balance_uranium = play.m_playerProfile.uranium;
            param.Balance_quanta = play.m_playerProfile.quanta;
            param.Player_rating = play.m_playerProfile.medals;
            param.Player_XP_amount = play.m_playerProfile.xp;
        }

        {
			param.Player_XP_level = play.m_xpLevel;
			// Special building levels and troop capacity are read from the player object, so they
			// reflect its state at the time of this call.
			param.Base_CC_level = play.getSpecialBuildingLevel(Building.eSpecialBuildingType.Hq);
			param.Base_Space_Scanner_level = play.getSpecialBuildingLevel( Building.eSpecialBuildingType.Radar);
			param.Base_Bunker_level = play.getSpecialBuildingLevel( Building.eSpecialBuildingType.Bunker);
			param.Base_Research_Lab_level = play.getSpecialBuildingLevel( Building.eSpecialBuildingType.ResearchCenter);
			param.Base_Factory_level = play.getSpecialBuildingLevel( Building.eSpecialBuildingType.Factory);
			param.Base_Troop_capacity = play.getTotalTroopsCapacity();
			param.Map_planets_unlocked = GetVarL( eVariables.GameUnlockedPlanetCount);
			param.Map_planets_controlled = GetVarL( eVariables.GameOwnedPlanetCount);
			param.Total_number_of_payments = GetVarL( eVariables.GameNumberOfPayments);
			param.Total_amount_of_real_money_spent = GetVarD( eVariables.GameAmountOfRealMoneySpent);
			param.Total_time_spent_in_game = GetGameTimeSecond();
			param.Total_iridium_spent_in_game = GetVarL( eVariables.GameIridiumSpentInGame);
			param.Total_carbon_spent_in_game = GetVarL( eVariables.GameCarbonSpentInGame);
			param.Total_uranium_spent_in_game = GetVarL( eVariables.GameUraniumSpentInGame);
			param.Total_quanta_spent_in_game = GetVarL( eVariables.GameQuantaSpentInGame);
			param.Total_iridium_stolen_from_player = GetVarL( eVariables.GameIridiumStolenFromPlayer);
			param.Total_carbon_stolen_from_player = GetVarL( eVariables.GameCarbonStolenFromPlayer);
			param.Total_uranium_stolen_from_player = GetVarL( eVariables.GameUraniumStolenFromPlayer);
			param.Total_number_of_sessions = GetNumberOfSessions();
			param.UserID = playfabId;
		}

	    param.Device_type = SystemInfo.deviceModel;
	    string Country_IP = string.Empty;
	    // Takes the region part of the culture name, e.g. "en-US" gives "US". A neutral name such
	    // as "en" leaves it empty.
	    string[] split = System.Globalization.CultureInfo.CurrentCulture.Name.Split(new char[] { '-' });
	    if (split.Length > 1)
	    {
		    Country_IP = split[1];
	    }
	    param.Country_IP = Country_IP;

	    param.Country_store = string.Empty;
	    param.Marketing_user = true;
	    param.Platform = "Android";
		param.OS = SystemInfo.operatingSystem;
		param.Client_version = Application.version;

	    TimeZone localZone = TimeZone.CurrentTimeZone;
	    // The offset is in minutes, e.g. UTC+2 gives "120". Fractional offsets keep their
	    // decimals.
	    param.UTC_offset = localZone.GetUtcOffset(DateTime.Now).TotalMinutes.ToString();

		param.Time_stamp = DateTime.UtcNow.ToString();

		return param;
    }

	public void OnLogin()
	{
		// Until this runs, UserID in GetUserProperties stays null.
		playfabId = Singleton<Playfab>.instance.PlayFabId;
	}

	public void CalcPlanetStats(PlanetController pc)
    {
        int unlockedPlanetCount = 0;
        int ownedPlanetCount = 0;

        // Both counts are rebuilt from scratch on each call. An explored planet the player owns
        // counts in both.
        foreach(var p in pc.Planets)
        {
            if (p.GetPlanetOwnerType() ==  ePlanetOwnerType.Me)
            {
                ownedPlanetCount++;
            }
            if (p.isExplored())
            {
                unlockedPlanetCount++;
            }
        }
        SetVar(eVariables.GameUnlockedPlanetCount, unlockedPlanetCount);
        SetVar(eVariables.GameOwnedPlanetCount, ownedPlanetCount);
    }

    #region Helper Var functions
    void SetVar(eVariables key, string val)
    {
        SetVar(key.ToString(), val);
    }
    void SetVar(eVariables key, long val)
    {
        SetVar(key.ToString(), val);
    }
    void SetVar(eVariables key, Decimal val)
    {
        SetVar(key.ToString(), val);
    }
    void SetVar(string key, string val)
    {
        variables[key] = val;
    }
    void SetVar(string key, long val)
    {
        variables[key] = val;
    }
    void SetVar(string key, Decimal val)
    {
        variables[key] = val;
    }

    public long GetVarL(eVariables key)
    {
        return GetVarL(key.ToString());
    }
    public Decimal GetVarD(eVariables key)
    {
        return GetVarD(key.ToString());
    }

    public string GetVarS(eVariables key)
    {
        return GetVarS(key.ToString());
    }
       
    long GetVarL(string key)
    {
        Object val;
        // A missing key is stored as 0 before returning, so the key is written out by the next
        // SaveStats. A string that is not a number makes Convert throw.
        variables.TryGetValue(key, out val);
        if (val == null)
        {
            SetVar(key, 0L);
            return 0;
        }
        return Convert.ToInt64(val);
    }
    Decimal GetVarD(string key)
    {
        Object val = new Object();
        // TryGetValue sets val to null when the key is absent, which replaces the object created
        // above.
        variables.TryGetValue(key, out val);
        if (val == null)
        {
            SetVar(key, 0m);
            return 0;
        }
        return Convert.ToDecimal(val);
    }
    string GetVarS(string key)
    {
        Object val = new Object();
        variables.TryGetValue(key, out val);
        if (val == null)
        {
            SetVar(key, String.Empty);
            return String.Empty;
        }
        return val.ToString();
    }

    long AddVar(eVariables key, long val)
    {
        return AddVar(key.ToString(), val);
    }
    /// <summary>
    /// Adding a decimal stores a decimal from then on. GetVarL on that key converts it back to
    /// long.
    /// </summary>
    Decimal AddVar(eVariables key, Decimal val)
    {
        return AddVar(key.ToString(), val);
    }
    long IncVar(eVariables key)
    {
        return AddVar(key.ToString(), 1);
    }
    long AddVar(string key, long val)
    {
        Object oldVarObj;
        variables.TryGetValue(key, out oldVarObj);
        // A missing key gives null here, which Convert turns into 0, so adding to an unknown key
        // starts from 0.
        long oldVar = Convert.ToInt64(oldVarObj);
        long newVar = oldVar + val;
        SetVar(key, newVar);
        return newVar;
    }
    Decimal AddVar(string key, Decimal val)
    {
        Object oldVarObj;
        variables.TryGetValue(key, out oldVarObj);
        Decimal oldVar = Convert.ToDecimal(oldVarObj);
        Decimal newVar = oldVar + val;
        SetVar(key, newVar);
        return newVar;
    }

    #endregion

    #region XML

    /// <summary>
    /// Serializes an object of type T in to an xml string
    /// </summary>
    /// <typeparam name="T">Any class type</typeparam>
    /// <param name="toSerialize">Object to serialize</param>
    /// <returns>A string that represents Xml, empty oterwise</returns>
    public static string SerializeToString<T>(T toSerialize)
    {
        // The runtime type is serialized, not T, so a derived object keeps its own fields. A null
        // argument throws.
        XmlSerializer xmlSerializer = new XmlSerializer(toSerialize.GetType());
        System.IO.StringWriter textWriter = new System.IO.StringWriter();

        xmlSerializer.Serialize(textWriter, toSerialize);
        return textWriter.ToString();
    }

    /// <summary>
    /// Converts an xml formatted string into an object of type typeparamref name="T"
    /// </summary>
    /// <typeparam name="T">The type of object to deserialize</typeparam>
    /// <param name="toDeserialize">the xml string</param>
    /// <returns>A new object that is a different stae given the xml doc</returns>
    public static T DeserializeFromString<T>(string toDeserialize)
    {
        // Unlike SerializeToString, this uses T itself, so the XML must have been written for that
        // exact type.
        XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
        System.IO.StringReader textReader = new System.IO.StringReader(toDeserialize);

        T result = (T)xmlSerializer.Deserialize(textReader);
        return result;
    }

    #endregion
}
