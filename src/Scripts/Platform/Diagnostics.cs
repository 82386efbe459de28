using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Attribute to mark fields/properties to be tracked with Amplitude
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public class AmplitudeTracking : Attribute
{

}

/// <summary>
/// Attribute to mark fields/properties to be tracked with Appboy
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public class AppboyTracking : Attribute
{

}

#region Tracking Manager

/// <summary>
/// Tracking manager handles in-game analytics implementation which sends events to third party Analytics implementations.
/// Tracking manager is the manager of all implemented analytics third party systems.
/// </summary>
public class TrackingManager : Singleton<TrackingManager>
{
    #region Constants
    /// <summary>
    /// Attributes to be decorated with AmplitudeTracking, those class members 
    /// will be parsed and send as arguments to Amplitude tracking
    /// </summary>
    private const string amplitudeTrackingString = "AmplitudeTracking";

    /// <summary>
    /// Attributes to be decorated with AppboyTracking, those class members 
    /// will be parsed and send as arguments to Appboy tracking
    /// </summary>
    private const string appboyTrackingString = "AppboyTracking";

    #endregion

    #region Parameter classes

    /// <summary>
    /// Data passed to In game store purchase event.
    /// </summary>
    [AmplitudeTracking]
    public class PurchaseParams
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PurchaseParams"/> class.
        /// Intialize values in the instance to avoid null values
        /// </summary>
        public PurchaseParams()
        {
            // Ids start empty so CreateArgDictionary never sees null for them.
            this.Item_id = string.Empty;
            this.Item_category = string.Empty;
        }

        [AppboyTracking]
        public string Item_id { get; set; }      

        [AppboyTracking]
        public string Item_category { get; set; }

        [AppboyTracking]
        public long Iridium_Amount { get; set; }

        [AppboyTracking]
        public long Carbon_Amount { get; set; }

        [AppboyTracking]
        public long Uranium_Amount { get; set; }

        [AppboyTracking]
        public long Quanta_Amount { get; set; }

        /// <summary>
        /// Received fields carry no Appboy attribute, so they reach only the Amplitude group
        /// through the class attribute.
        /// </summary>
        public long Iridium_received { get; set; }

        public long Carbon_received { get; set; }

        public long Uranium_received { get; set; }

        public long Build_and_research_time_received { get; set; }

        public long Troop_time_received { get; set; }

        /// <summary>
        /// Sums only the numeric fields, e.g. buffered Iridium_Amount 100 plus 50 gives 150. Item
        /// id and category stay those of this instance.
        /// </summary>
        public void Add(PurchaseParams pp)
        {
            this.Iridium_Amount += pp.Iridium_Amount;
            this.Carbon_Amount  += pp.Carbon_Amount;
            this.Uranium_Amount += pp.Uranium_Amount;
            this.Quanta_Amount  += pp.Quanta_Amount;
            this.Iridium_received += pp.Iridium_received;
            this.Carbon_received  += pp.Carbon_received;
            this.Uranium_received += pp.Uranium_received;
            this.Build_and_research_time_received += pp.Build_and_research_time_received;
            this.Troop_time_received += pp.Troop_time_received;
        }
    }

    /// <summary>
    /// Data passed to IAP purchase event.
    /// </summary>
    [AmplitudeTracking]
    [AppboyTracking]
    public class BuyIAPParams
    {
        public BuyIAPParams()
        {
        }

        public decimal Real_amount { get; set; }

        public string Real_currency { get; set; }

        public int Amount_of_quanta_received { get; set; }

        public string Item_name { get; set; }

        public int Actual_Player_Level { get; set; }
    }

    /// <summary>
    /// Data passed to Tutorial event.
    /// </summary>
    [AmplitudeTracking]
    public class TutorialParams
    {
        public TutorialParams()
        {
        }

        public string Action  { get; set; }

        public long Elapsed_time { get; set; }

        public int Elapsed_session { get; set; }
    }

    /// <summary>
    /// Data passed to Battle end event.
    /// </summary>
    [AmplitudeTracking]
    public class EndBattleParams
    {
        public EndBattleParams()
        {
        }

        [AppboyTracking]
        public string Type { get; set; }

        [AppboyTracking]
        public string Location { get; set; }

        [AppboyTracking]
        public bool Result { get; set; }
        
        public long Opponent_rating { get; set; }

        public long Opponent_attack_rating { get; set; }

        public long Opponent_defense_rating { get; set; }

        public long Opponent_level { get; set; }

        public string End_condition { get; set; }

        [AppboyTracking]
        public long Time_total { get; set; }

        public long Time_remaining { get; set; }

        public long Attempt_number { get; set; }

        [AppboyTracking]
        public long Iridium_earned { get; set; }

        [AppboyTracking]
        public long Carbon_earned { get; set; }

        [AppboyTracking]
        public long Uranium_earned { get; set; }

        [AppboyTracking]
        public long Rating_earned { get; set; }
    }

    /// <summary>
    /// Data passed to Achievement completion event.
    /// </summary>
    [AppboyTracking]
    [AmplitudeTracking]
    public class AchievementParams
    {
        public AchievementParams()
        {
        }

        public string Achievement_name { get; set; }

        public decimal Achievement_reward { get; set; }
    }

    /// <summary>
    /// Data passed to Session end event.
    /// </summary>
    [AmplitudeTracking]
    [AppboyTracking]
    public class EndSessionParams
    {
        public EndSessionParams()
        {
        }

        public long Iridium_from_PvP_battles { get; set; }

        public long Iridium_from_NPC_battles { get; set; }

        public long Iridium_from_base { get; set; }
 
        public long Iridium_from_resource_planets { get; set; }    

        public long Iridium_purchased_with_quanta { get; set; }

        public long Iridium_stolen_from_player { get; set; }

        public long Carbon_from_PvP_battles { get; set; }

        public long Carbon_from_NPC_battles { get; set; }

        public long Carbon_from_base { get; set; }

        public long Carbon_from_resource_planets { get; set; }

        public long Carbon_purchased_with_quanta { get; set; }

        public long Carbon_stolen_from_player { get; set; }

        public long Uranium_from_PvP_battles { get; set; }

        public long Uranium_from_NPC_battles { get; set; }

        public long Uranium_from_base { get; set; }

        public long Uranium_from_resource_planets { get; set; }

        public long Uranium_purchased_with_quanta { get; set; }

        public long Uranium_stolen_from_player { get; set; }

        public long Quanta_from_map { get; set; }

        public long Quanta_from_achievements { get; set; }

        public long Quanta_from_IAPs { get; set; }

        public long Number_of_PvP_battles_started { get; set; }

        public long Number_of_NPC_battles_started { get; set; }

        public long Number_of_PvP_battles_won { get; set; }

        public long Number_of_NPC_battles_won { get; set; }

        public long Session_number { get; set; }

        public long Session_length { get; set; }
    }

    /// <summary>
    /// Data passed to User event.
    /// </summary>
    public class UserParams
    {
        /// <summary>
        /// This class has no class-level attribute, so each property lists its trackers.
        /// Player_rating goes only to Amplitude; UserID, Device_type, Platform and OS go only to
        /// Appboy.
        /// </summary>
        public UserParams()
        {
        }

        [AmplitudeTracking]
        [AppboyTracking]
        public int Balance_iridium { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public int Balance_carbon { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public int Balance_uranium { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public int Balance_quanta { get; set; }

        [AmplitudeTracking]
        public int Player_rating { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public uint Player_XP_amount { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public int Player_XP_level { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public int Base_CC_level { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public int Base_Space_Scanner_level { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public int Base_Bunker_level { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public int Base_Research_Lab_level { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public int Base_Factory_level { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public int Base_Troop_capacity { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Map_planets_unlocked { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Map_planets_controlled { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Total_number_of_payments { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public decimal Total_amount_of_real_money_spent { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Total_time_spent_in_game { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Total_iridium_spent_in_game { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Total_carbon_spent_in_game { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Total_uranium_spent_in_game { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Total_quanta_spent_in_game { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Total_iridium_stolen_from_player { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Total_carbon_stolen_from_player { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Total_uranium_stolen_from_player { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Total_number_of_sessions { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Total_number_of_attempted_raids { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Total_number_of_successful_raids { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Total_number_of_PvP_battles { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Total_number_of_won_PvP_battles { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Total_number_of_NPC_battles { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public long Total_number_of_won_NPC_battles { get; set; }

        [AppboyTracking]
        public string UserID { get; set; }

        [AppboyTracking]
        public string Device_type { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public string Country_IP { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public string Country_store { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public bool Marketing_user { get; set; }

        [AppboyTracking]
        public string Platform { get; set; }

        /// <summary>
        /// Operating system playing the game
        /// Apple or android related
        /// </summary>
        [AppboyTracking]
        public string OS { get; set; }

        [AppboyTracking]
        [AmplitudeTracking]
        public string Client_version { get; set; }

        [AppboyTracking]
        [AmplitudeTracking]
        public string UTC_offset { get; set; }

        [AmplitudeTracking]
        [AppboyTracking]
        public string Time_stamp { get; set; }
    }

    #endregion

    #region Tracking Variables

    [SerializeField]
    string amplitudeID = "YOUR_AMPLITUDE_API_KEY";
    #endregion

    #region Public Functions

    /// <summary>
    /// MonoBehaviour function Awake.
    /// Initialize all analytic tools on Awake.
    /// </summary>
    void Awake()
    {
        PSLog.Log(PSLog.FileFlag.Analytics, PSLog.Level.Normal, "TrackingManager.Awake called");

        // A failed init is logged and swallowed, so Awake completes. Later Amplitude calls still
        // go to Amplitude.Instance.
        try 
        {
            // Initialize Amplitude with logs
            Amplitude amplitudeInstance = Amplitude.Instance;
            amplitudeInstance.logging = true;
            amplitudeInstance.init(amplitudeID);
            PSLog.Log(PSLog.FileFlag.Analytics, PSLog.Level.Normal, "Amplitude is succesfully initialized");
        }
        catch (System.Exception)
        {
            PSLog.Log(PSLog.FileFlag.Analytics, PSLog.Level.Normal, "Amplitude initialization failed");
        }
    }

    void Start()
    {
        PSLog.Log(PSLog.FileFlag.Analytics, PSLog.Level.Normal, "TrackingManager.Start called");
    }

    /// <summary>
    /// Tracks the register event.
    /// </summary>
    public void Register()
    {
        PSLog.Log(PSLog.FileFlag.Analytics, PSLog.Level.Normal, "TrackingManager.Register called");
        Amplitude.Instance.logEvent("Register");
    }
		
    public void SetUserID()
    {
        Amplitude.Instance.setUserId(Singleton<Playfab>.instance.PlayFabId);
    }

    public void EnableAccumlatedPurchaseItem()
    {
        // Starts a fresh buffer; from now on PurchaseItem only sums into it until
        // FlushAccumlatedPurchases.
        accumlatedPurchase = true;
        purchaseBuffer = new PurchaseParams();
    }
    bool accumlatedPurchase = false;
    PurchaseParams purchaseBuffer = new PurchaseParams();

    public void FlushAccumlatedPurchases()
    {
        // The flag is cleared before calling PurchaseItem so the buffer is sent rather than added
        // to itself. Only EnableAccumlatedPurchaseItem replaces the buffer.
        accumlatedPurchase = false;
        PurchaseItem(purchaseBuffer);
    }

    /// <summary>
    /// Tracks the purchase item.
    /// </summary>
    /// <param name="purchaseParams">Purchase parameters.</param>
    public void PurchaseItem(PurchaseParams purchaseParams)
    {
        if (accumlatedPurchase)
        {
            purchaseBuffer.Add(purchaseParams);
        }
        else
        {
            // Track purchase
            TrackEvent<PurchaseParams>("Purchase item", purchaseParams);

            GameStats gameStats = Singleton<GameStats>.instance;
            // Cached stats are reset only when an event is actually sent, not while buffering.
            gameStats.ResetCacheVariables();
        }
    }

    /// <summary>
    /// Tracks the buy IAP.
    /// </summary>
    /// <param name="buyIapParams">Buy iap parameters.</param>
    public void BuyIAP(BuyIAPParams buyIapParams)
    {
        TrackEvent<BuyIAPParams>("Buy IAP", buyIapParams);
    }

    /// <summary>
    /// Tracks the tutorial step completed.
    /// </summary>
    /// <param name="tutorialParams">Tutorial parameters.</param>
    public void TutorialStepCompleted(TutorialParams tutorialParams)
    {
        GameStats gameStats = Singleton<GameStats>.instance;
        // Elapsed time is read before the new timestamp is saved; in the other order it would
        // measure from this step to itself.
        tutorialParams.Elapsed_time = gameStats.GetElapsedTimeFromLastTutorialStepSecond();

        TrackEvent<TutorialParams>("Tutorial", tutorialParams);

        gameStats.SaveTutorialStepTimeStamp();
    }

    /// <summary>
    /// Tracks the tutorial completed.
    /// </summary>
    public void TutorialCompleted()
    {
        Dictionary<string, string> eventParams = new Dictionary<string, string>();
        eventParams.Add("Tutorial completed", "true");
    }

    /// <summary>
    /// Tracks the end battle event.
    /// </summary>
    /// <param name="battleEndParams">Battle end parameters.</param>
    public void EndBattle(EndBattleParams battleEndParams, List<Unit> units)
    {
        // Track Battle end
        Dictionary<string, object> armyBroughtDict = new Dictionary<string, object>();
        Dictionary<string, object> armyDeployDict = new Dictionary<string, object>();
        Dictionary<string, object> armySurvivedDict = new Dictionary<string, object>();
        // Brought counts every unit of each troop, deployed counts them when their troop is
        // deployed, and survived counts those alive. Keys are raw type names.
        foreach(var u in units)
        {
            BattleTroop battleTroop = u.Troop;
            foreach(var v in battleTroop.m_units)
            {
                IncrementValInDictionary(ref armyBroughtDict, v.typeName);

                if (battleTroop.m_deployed)
                {
                    IncrementValInDictionary(ref armyDeployDict, v.typeName);     
                }

                if (v.isAlive)
                {
                    IncrementValInDictionary(ref armySurvivedDict, v.typeName);
                }
            }
        }

        WeaponryManager wm = WeaponryManager.instance;
        Dictionary<string, object> powerupUsdDict = new Dictionary<string, object>();
        for (int w = 0; w < wm.getWeaponryCount(); ++w)
        {
            int wu = wm.getWeaponryUsage(w);
            // A weaponry used any number of times counts once, e.g. a usage of 3 still adds 1.
            if (wu > 0)
            {
                Weaponry av = PrefabSingleton<Player>.instance.getAvailableWeaponryPrefab(w);
                IncrementValInDictionary(ref powerupUsdDict, av.typeName);
            }
        }
            
        Dictionary<string, Dictionary<string, object>> battleEndDict = CreateArgDictionary<EndBattleParams>(battleEndParams);
        // Unit and powerup counts go only into the Amplitude group, which every event type here
        // has from its class attribute.
        Dictionary<string, object> ampDict = battleEndDict[amplitudeTrackingString];

        // Prefixed keys keep the type names' underscores. A prefixed key equal to an existing one
        // throws in Add.
        MergeArgDictionary(ampDict, "Army_brought.", armyBroughtDict);
        MergeArgDictionary(ampDict, "Army_deployed.", armyDeployDict);
        MergeArgDictionary(ampDict, "Army_survived.", armySurvivedDict);
        MergeArgDictionary(ampDict, "Powerup_used.", powerupUsdDict);

        List<string> removables = new List<string>() { "T_", "_unit" };
        // Strips "T_" and "_unit" from every key of the Amplitude group, e.g.
        // "Army_brought.T_x_unit" becomes "Army_brought.x". Event parameter keys already had
        // underscores turned into spaces, so they are unaffected.
        BeautyfyDictionary(ampDict, removables);

        // TrackEventRaw adds the current user properties.
        TrackEventRaw("Battle", battleEndDict);
    }

    private void IncrementValInDictionary(ref Dictionary<string, object> dict, string key)
    {
        object val;
        if (!dict.TryGetValue(key, out val))
        {
            val = 0;
        }

        // Values are stored as boxed longs; Convert.ToInt64 also accepts the boxed int 0 used for
        // a new key.
        dict[key] = System.Convert.ToInt64(val) + 1L;
    }

    /// <summary>
    /// Tracks the achievement completed.
    /// </summary>
    /// <param name="achievementParams">Achievement parameters.</param>
    public void AchievementCompleted(AchievementParams achievementParams)
    {
       TrackEvent<AchievementParams>("Achievements", achievementParams);
    }

    /// <summary>
    /// Tracks the pending end session.
    /// </summary>
    /// <param name="userParams">User parameters.</param>
    /// <param name="endSessionParams">End session parameters.</param>
    public void PendingEndSession(UserParams userParams, EndSessionParams endSessionParams)
    {
        // Uses the passed user parameters instead of recomputing them from GameStats as
        // TrackEventRaw does.
        var logParamsDictionary = CreateArgDictionary<UserParams>(userParams);
        var sessionEndDictionary = CreateArgDictionary<EndSessionParams>(endSessionParams);
        TrackEventFunction("Session_end", sessionEndDictionary, logParamsDictionary);
    }

    /// <summary>
    /// Tracks the event.
    /// </summary>
    /// <param name="id">Identifier.</param>
    /// <param name="logParams">Log parameters.</param>
    /// <typeparam name="T">An object T containg parameters which need to be logged</typeparam>
    private void TrackEvent<T>(string id, T logParams)
    {
        var argDic = CreateArgDictionary<T>(logParams);
        TrackEventRaw(id, argDic);
    }

    private void TrackEventRaw(string id, Dictionary<string, Dictionary<string, object>> argDict)
    {
        GameStats gameStats = Singleton<GameStats>.instance;
        // Planet stats are recalculated before every event so the user properties sent with it are
        // current.
        gameStats.CalcPlanetStats(Singleton<PlanetController>.instance);
        UserParams userProperties = gameStats.GetUserProperties();
        var logParamsDictionary = CreateArgDictionary<UserParams>(userProperties);

        // Track event
        TrackEventFunction(id, argDict, logParamsDictionary);
    }

    /// <summary>
    /// Sends the event and the user properties to Amplitude and merges
    /// the user properties into the Appboy group of the event.
    /// </summary>
    /// <param name="id">Event identifier.</param>
    /// <param name="argDic">Event parameters grouped per tracker.</param>
    /// <param name="userProperties">User properties grouped per tracker.</param>
    void TrackEventFunction(string id, 
        Dictionary<string, Dictionary<string, object>> argDic,
        Dictionary<string, Dictionary<string, object>> userProperties)
    {
        // Trigger Amplitude events
        Amplitude.Instance.setUserProperties(userProperties[amplitudeTrackingString]);
        // Both lookups throw KeyNotFoundException if the type produced no Amplitude group. User
        // properties are set before the event is logged.
        Amplitude.Instance.logEvent(id, argDic[amplitudeTrackingString]);

        // Trigger Appboy events
        if (argDic.ContainsKey(appboyTrackingString))
        {
            // Appboy only gets the user properties merged into its group here. A key present in
            // both dictionaries throws on Add.
            MergeArgDictionary(argDic[appboyTrackingString], string.Empty, userProperties[appboyTrackingString]);
        }
    }

    #endregion

    #region Private Functions       
    /// <summary>
    /// Creates a dictionary of string and objects from the log params object.
    /// Dictionary is grouped in stuct, each type of logger is considered as a struct
    /// </summary>
    /// <returns>The string dictionary.</returns>
    /// <param name="logParams">The parameters to be logged</param>
    /// <typeparam name="T">Paramter memebers Class</typeparam>
    private static Dictionary<string, Dictionary<string, object>> CreateArgDictionary<T>(T logParams)
    {
        Dictionary<string, Dictionary<string, object>> dict = new Dictionary<string, Dictionary<string, object>>();

        // Class attributes come from the runtime type, properties from typeof(T).
        object[] typeAttrArray = logParams.GetType().GetCustomAttributes(true);
        foreach (var mi in typeof(T).GetProperties())
        {
            // Get value in the field
            var val = mi.GetValue(logParams, null);

            // Get all types decorated for the field
            object[] fieldAttrArray = mi.GetCustomAttributes(true);

            // Collate all the type and field attributes in one list
            List<object> decoratorAttrs = new List<object>();
            // Class attributes apply to every property. A property must not repeat an attribute
            // its class already has, or the second Add into the same group throws on the duplicate
            // key.
            decoratorAttrs.AddRange(typeAttrArray);
            decoratorAttrs.AddRange(fieldAttrArray);

            foreach (var attr in decoratorAttrs)
            {
                // Create string dictionaries per decorator and add it to object dictionory
                string group = attr.ToString();

                // Check if the decorator already present in dictionary
                Dictionary<string, object> objDict = null;
                dict.TryGetValue(group, out objDict);
                if (objDict == null)
                {
                    objDict = new Dictionary<string, object>();
                    dict.Add(group, objDict);
                }

                // Append variables to decorator dictionary
                if (val == null)
                {
                    // Null values are sent as an empty string.
                    val = string.Empty;
                }

                // Underscores become spaces, e.g. Item_id is sent as "Item id".
                objDict.Add(mi.Name.Replace('_', ' '), val);
            } // foreach decoratorAttrs
        }// foreach mi

        return dict;
    }   // CreateArgDictionary

    private static Dictionary<string, object> CreateArgDictionarySimple<T>(T logParams)
    {
        Dictionary<string, object> dict = new Dictionary<string, object>();
        foreach (var mi in typeof(T).GetProperties())
        {
            // Get value in the field
            var val = mi.GetValue(logParams, null);

            // Get all types decorated for the field
            object[] fieldAttrArray = mi.GetCustomAttributes(true);

            dict.Add(mi.Name.Replace('_', ' '), val);
        }// foreach mi

        return dict;
    }   // CreateArgDictionary

    private void BeautyfyDictionary(Dictionary<string, object> map,
        List<string> removables)
    {
        Dictionary<string, object> beautifiedMap = new Dictionary<string, object>();
        foreach(var p in map)
        {
            string key = p.Key;
            foreach(var r in removables)
            {
                // Removals apply in list order.
                key = key.Replace(r, string.Empty);
            }

            // Two keys that become equal after stripping throw here.
            beautifiedMap.Add(key, p.Value);
        }

        // The same instance is refilled rather than replaced, because the caller's outer
        // dictionary still holds this reference.
        map.Clear();
        foreach (var p in beautifiedMap)
        {
            map.Add(p.Key, p.Value);
        }
    }

    private void MergeArgDictionary(Dictionary<string, object> destMap, string prefix, Dictionary<string, object> mergeMap)
    {
        foreach (var p in mergeMap)
        {
            // Add throws if destMap already has the prefixed key.
            destMap.Add(prefix + p.Key, p.Value);
        }
    }

    private Dictionary<string, string> GetStringDictionary(Dictionary<string, object> srcDict)
    {
        Dictionary<string, string> stringDict = new Dictionary<string, string>();
        foreach (var e in srcDict)
        {
            // Convert.ToString returns an empty string for null values.
            stringDict.Add(e.Key, System.Convert.ToString(e.Value));
        }

        return stringDict;
    }   // GetStringDictionary


    #endregion
}

#endregion   // TrackingManager
