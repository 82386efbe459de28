/*
 * Runs the game's top-level flow as a persistent singleton state machine: start-up warm-up, login,
 * loading the galaxy map scenes, the title screen, the optional intro, then moving between the
 * galaxy map, planets and replays, plus a network-error state any caller can force. Start builds
 * the state machine, and LateUpdate drives it each frame; in the Planet and Replay states
 * LateUpdate also steps the command processor, pathfinding callbacks and every CWUpdatable,
 * several times per frame during fast replays. Requests to save player data are merged into
 * pending flags and flushed from Update after a quiet period. visitPlanet is the single entry for
 * going to a planet, and the Planet state's enter and leave handlers start and stop the home base
 * or resource base management.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using DarkTonic.MasterAudio;
using UnityEngine.Assertions;
using Amazon.Runtime;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Facebook.Unity;

public class GameController : Singleton<GameController>
{
    /// <summary>
    /// Scenes that showScene can swap between; only Planet and GalaxyMap have a case there, and any
    /// other value does nothing.
    /// </summary>
    private enum SceneID
    {
        GalaxyMap,
        Planet,
        Title,
        Login,
        Loading,
        Last
    }

    /// <summary>
    /// States of the top-level machine, in the usual start-up order None, WarmingUp, Login,
    /// GalaxyMapLoading, TitleScreen, then Intro or PlanetLoading, then Planet. Update compares
    /// states by their underlying value, so moving members changes which states count as later than
    /// TitleScreen.
    /// </summary>
    public enum StateID
    {
        None,
        WarmingUp,
        GalaxyMapLoading,
        Login,
        TitleScreen,
        PlanetLoading,
        Intro,
        Planet,
        GalaxyMap,
        ReplayLoading,
        Replay,
        GoogleTest,
        NetworkError,
    }

    /// <summary>
    /// Game time in seconds, advanced by deltaTime only while in the Planet or Replay state, so it
    /// stands still on the galaxy map and while a story dialog is open.
    /// </summary>
    public static float time;
    public bool m_useAmazonCloud = false;
    public bool m_useAmazonCloudAlwaysLogin = false;
    [Tooltip("Download latest Google Sheets data on every start (otherwise load from local cache)")]
    public bool m_alwaysDownloadSheets = false;
    public bool m_loadPropsFromSheetOnFreestyle = true;
    public bool m_freestyle = false;
    public bool m_showIntro = false;
    public float m_planetZoomInFrom = 10;
    public float m_planetZoomInTo = 100;
    public float m_planetZoomOutFrom = 100;
    public float m_planetZoomOutTo = 10;
    public float m_planetZoomSpeed = 100;
    public float m_gmZoomInFrom = 100;
    public float m_gmZoomInTo = 2;
    public float m_gmZoomOutFrom = 100;
    public float m_gmZoomOutTo = 1;
    public float m_gmZoomSpeed = 100;
    public int m_mmRange = 8;
    public int m_mmStreak = 3;
    public int m_mmAdvance = 4;
    public float m_InvasionTimeInMinutes = 19f;
    public int m_maxRadarLvl1FastInvasionCount = 10;
    public float m_fadeSpeed = 6f;

    Planet m_activePlanet = null;
    Planet m_lastVisitedPlanet = null;

    /// <summary>
    /// Steps battle and replay commands; LateUpdate calls Step and postStep around each simulation
    /// tick.
    /// </summary>
    GameCommandProcessor _gcp = new GameCommandProcessor();
    /// <summary>
    /// True only while LateUpdate is inside its Planet/Replay update block, so code called from
    /// there can tell it runs inside the simulation tick.
    /// </summary>
    private Boolean _updatelateupdate = false;

    /// <summary>
    /// Combinable save targets; Profile and Planet can be OR-ed together, as onLeavePlanet does.
    /// </summary>
    [Flags]
    public enum SaveFlags : int
    {
        None = 0,
        Profile = 1,
        Planet = 2,
    }
    /// <summary>
    /// Save targets requested but not yet written; SavePlayerData ORs into it and Update flushes it
    /// through SavePlayerData_impl, which clears it after a save.
    /// </summary>
    protected SaveFlags m_saveUserData = SaveFlags.None;
    /// <summary>
    /// Set by onPlayerInteraction and read in onUpdatePlanet, which turns it into a deferred save
    /// of the owned planet.
    /// </summary>
    protected Boolean m_saveActivePlanet = false;
    /// <summary>
    /// Unix second of the latest deferred save request; a save waits until more than two seconds
    /// have passed without a new one.
    /// </summary>
    private uint m_lastSaveRequestArrived = 0;
    /// <summary>
    /// Unix second of the first request in the current burst, zero when none is pending; it caps
    /// the wait at about eight seconds even while requests keep arriving.
    /// </summary>
    private uint m_firstReq = 0;
    
    public GameCommandProcessor.Mode m_playMode = GameCommandProcessor.Mode.Normal;

    StateMachine<StateID> m_stateMachine = null;

    public float FPS = 30;

    /// <summary>
    /// Counts outstanding warm-up async jobs once positive; the negative values -3 to -1 are a
    /// three-frame countdown before warm-up starts.
    /// </summary>
    int m_WarmupAsyncCounter = 0;

    private bool m_isAnimPLaying;
    private float m_zoomFrom;
    private float m_zoomTo;
    private float m_zoomAnimPos;
    private float m_zoomAnimSpeed;
    private Action m_zoomEndCallBack;
    private Vector3 m_zoomAnimTargetPos = default(Vector3);
    private Vector3 m_zoomAnimTargetPosOri = default(Vector3);

    /// <summary>
    /// Frame delta used by the simulation; LateUpdate overwrites it every frame and sets it to zero
    /// while a story dialog is shown.
    /// </summary>
    public static float deltaTime = 1.0f / 30.0f;

    /// <summary>
    /// Returns an invasion duration in seconds. With the default 19 minutes it gives 1140; when
    /// radarLevel is 1 and a fast invasion is still available it gives a fifth, rounded up, so 1140
    /// / 5 = 228 (19.5 minutes would give 1170 and 234).
    /// </summary>
    public uint getInvasionTime(int radarLevel, bool stillHaveFastInv)
    {

        if (stillHaveFastInv && radarLevel == 1)
        {
            return (uint)Math.Ceiling((m_InvasionTimeInMinutes * 60.0f) / 5.0f);
        }
        else
        {
            return (uint)(m_InvasionTimeInMinutes * 60.0f);
        }
    }

	/// <summary>
	/// Compared with the numeric ID read from the server's version item in onServerVersion; a
	/// mismatch stops warm-up.
	/// </summary>
	int GameVersion = 1;

    public Planet activePlanet
    {
        get
        {
            return m_activePlanet;
        }
        set
        {
            m_activePlanet = value;
        }
    }

    /// <summary>
    /// m_lastVisitedPlanet is set to the old active planet on each visitPlanet call, so this is
    /// true right after moving to a different planet and false after revisiting the same one.
    /// </summary>
    public bool isActivePlanetChanged()
    {
        return ((m_activePlanet != m_lastVisitedPlanet));
    }

    public bool updatelateupdate
    {
        get
        {
            return _updatelateupdate;
        }
    }

       /// <summary>
       /// Listener registered in Awake for player interaction messages; it only raises a flag, and
       /// the save itself is queued later in onUpdatePlanet.
       /// </summary>
       public void onPlayerInteraction(IMessage m)
    {
        m_saveActivePlanet = true;
    }

    /// <summary>
    /// Instant saves write at once and skip the tutorial check. Deferred saves are dropped during
    /// tutorial mode; otherwise they OR the flags into m_saveUserData, stamp the request time, and
    /// start the burst timer if none is running, leaving the write to Update.
    /// </summary>
    public void SavePlayerData(SaveFlags flags, bool instant = false)
    {
        if (instant)
        {
            SavePlayerData_impl(ref flags, true);
        }
        else
        {
            if (Singleton<StoryController>.instance.isInTutorialMode() == false)
            {
                m_lastSaveRequestArrived = TimeUtil.UtcNowInUnix();
                m_saveUserData |= flags;
                if (m_firstReq == 0)
                {
                    m_firstReq = TimeUtil.UtcNowInUnix();
                }
            }
        }
    }

    /// <summary>
    /// Writes the given flags only if forced, or if more than two seconds passed since the last
    /// request, or if more than eight passed since the burst began. Example: one request at second
    /// 100 is written at 103; requests every second from 100 onward are written at 109 via the
    /// burst limit. It runs every frame, so with no flags pending it only clears the burst timer.
    /// </summary>
    void SavePlayerData_impl(ref SaveFlags flags, bool instant = false)
    {
        uint utcNow = TimeUtil.UtcNowInUnix();
        if (instant || (m_lastSaveRequestArrived + 2 < utcNow) || ((m_firstReq != 0) && (utcNow > (m_firstReq + 8))))
        {
            m_firstReq = 0;

            // The planet is saved only when it is the one the playfield holds, belongs to the
            // player, and is a home base or resource base.
            if (
                ((flags & SaveFlags.Planet) != 0) && 
                ((activePlanet) && 
                (BasicSingleton<Playfield>.instance.m_planet == activePlanet) &&
                (activePlanet.GetPlanetOwnerType() == ePlanetOwnerType.Me)) &&
                    (activePlanet.isHomeBase() || activePlanet.isResourceBase())
                )
            {
                activePlanet.SavePlanetUpdatedByPlayfield();

                // The home base data is also kept in the player profile, so a home base save adds
                // Profile and writes the profile in the same pass.
                if (activePlanet.isHomeBase())
                {
                    PrefabSingleton<Player>.instance.m_playerProfile.homebase = activePlanet.data;
                    flags |= SaveFlags.Profile;
                }
            }

            if ((flags & SaveFlags.Profile) != 0)
            {
                PrefabSingleton<Player>.instance.savePlayerProfile();
            }

            // Clearing through the ref parameter empties m_saveUserData when Update is the caller,
            // so the same flags are not written again next frame.
            flags = SaveFlags.None;
        }
    }

    public GameCommandProcessor gcp
    {
        get
        {
            return _gcp;
        }
    }

    public StateID state
    {
        // Reports None until Start has built the state machine.
        get { return m_stateMachine != null ? m_stateMachine.currentState : StateID.None; }
    }

    /// <summary>
    /// Freestyle mode skips all scene swaps. Besides toggling the scene roots, each branch fires
    /// the player's effects postponed for that location, and for the planet only when the active
    /// planet is the home base.
    /// </summary>
    void showScene(SceneID sid)
    {
        if (isFreestyle())
            return;

        switch (sid)
        {
            case SceneID.Planet:
                Profiler scene_timer = Profiler.start("SceneID.Planet");

                CWScene<GalaxyMapRoot>.instance.hide();
                CWScene<PlanetRoot>.instance.show();
                
                PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "showScene SceneID.Planet finished in {0}ms", scene_timer.stop());
                if (isAtHomeBase())
                {
                    PrefabSingleton<Player>.instance.firePostponedEffects(Player.PostponedEffectLocation.HomeBase);
                }
                break;

            case SceneID.GalaxyMap:
                CWScene<PlanetRoot>.instance.hide();
                CWScene<GalaxyMapRoot>.instance.show();
                PrefabSingleton<Player>.instance.firePostponedEffects(Player.PostponedEffectLocation.GalaxyMap);
                break;
        }
    }

    /// <summary>
    /// Registers each state's enter, update and leave handlers only on the first call, then always
    /// enters None, whose handler moves straight on to WarmingUp, so every call restarts the
    /// start-up flow. NetworkError has no leave handler and None has only an enter handler.
    /// </summary>
    private void initStateMachine()
    {
        if (m_stateMachine == null)
        {
            m_stateMachine = new StateMachine<GameController.StateID>();
            m_stateMachine.logToFile = PSLog.FileFlag.Game;

            m_stateMachine.addState(StateID.None, onEnterNone);

            m_stateMachine.addState(StateID.WarmingUp, onEnterWarmingUp, onUpdateWarmingUp, onLeaveWarmingUp);
            m_stateMachine.addState(StateID.TitleScreen, onEnterTitleScreen, onUpdateTitleScreen, onLeaveTitleScreen);
            m_stateMachine.addState(StateID.Login, onEnterLogin, onUpdateLogin, onLeaveLogin);
            m_stateMachine.addState(StateID.GalaxyMapLoading, onEnterLoadGalaxyMap, onUpdateLoadGalaxyMap, onLeaveLoadGalaxyMap);
            m_stateMachine.addState(StateID.GalaxyMap, onEnterGalaxyMap, onUpdateGalaxyMap, onLeaveGalaxyMap);
            m_stateMachine.addState(StateID.PlanetLoading, onEnterPlanetLoading, onUpdatePlanetLoading, onLeavePlanetLoading);
            m_stateMachine.addState(StateID.Intro, onEnterIntro, onUpdateIntro, onLeaveIntro);
            m_stateMachine.addState(StateID.Planet, onEnterPlanet, onUpdatePlanet, onLeavePlanet);
            m_stateMachine.addState(StateID.ReplayLoading, onEnterReplayLoading, onUpdateReplayLoading, onLeaveReplayLoading);
            m_stateMachine.addState(StateID.Replay, onEnterReplay, onUpdateReplay, onLeaveReplay);
            m_stateMachine.addState(StateID.NetworkError, onEnterConnectionLost, onUpdateNewtworkErrorLost);
        }

        m_stateMachine.changeState(StateID.None);
    }

    // ----------------------------------------------------------------
    // None
    private void onEnterNone()
    {
        m_stateMachine.changeState(StateID.WarmingUp);
    }

    // WarmingUp
    private void onEnterWarmingUp()
    {
        // Logs device details and picks a quality level by RAM, then keeps the screen awake, loads
        // the loading screen and initializes the factory; the actual warm-up work waits for
        // onUpdateWarmingUp.
        PSLog.Log(PSLog.FileFlag.Common, PSLog.Level.Normal, "Device: " + SystemInfo.deviceModel + ", DeviceName: " + SystemInfo.deviceName + ", DeviceType: " + SystemInfo.deviceType);

        // Memory size check
        int deviceMemorySize = SystemInfo.systemMemorySize;
        PSLog.Log(PSLog.FileFlag.Common, PSLog.Level.Normal, "System Memory Size: "+deviceMemorySize);
        // systemMemorySize is in megabytes, so devices under 1100 MB get quality index 1, logged
        // as Low, and others get index 0, logged as High.
        if (deviceMemorySize < 1100)
        {
            PSLog.Log(PSLog.FileFlag.Common, PSLog.Level.Normal, "Switch graphics quality to Low");
            QualitySettings.SetQualityLevel(1, true);
        }
        else
        {
            PSLog.Log(PSLog.FileFlag.Common, PSLog.Level.Normal, "Switch graphics quality to High");
            QualitySettings.SetQualityLevel(0, true);
        }

        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        PSLog.Log(PSLog.FileFlag.Common, PSLog.Level.Normal, "Set Screen Timeout to inifinite!");

        LoadingScreen.load();

        m_WarmupAsyncCounter = -3; // magic number to delay warmup

        Singleton<CWFactory>.instance.initialize();
    }
    /// <summary>
    /// From -3 it takes three frames to reach 0, showing the loading screen with a 9-step progress
    /// bar on the way. At 0 it loads game data, indexes files and starts the two async jobs, which
    /// raise the counter to 2; later frames return early until both callbacks have brought it back
    /// to zero.
    /// </summary>
    private void onUpdateWarmingUp()
    {
        if (m_WarmupAsyncCounter == -3)
        {
            m_WarmupAsyncCounter = -2; // wait one frame
            return;
        }
        else if (m_WarmupAsyncCounter == -2)
        {
            LoadingScreen.instance.gameObject.SetActive(true);
            LoadingScreen.instance.setProgressBarMaxValue(9);
            m_WarmupAsyncCounter = -1; // wait one more frame
            return;
        }
        else if (m_WarmupAsyncCounter == -1)
        {
            m_WarmupAsyncCounter = 0;
            return;
        }
        else if (m_WarmupAsyncCounter > 0)
        {
            return;
        }

        Singleton<GameData>.instance.loadData(m_alwaysDownloadSheets);
        FileIndexing.Init();

        // connection test, check just version now
        GetItemRequest gir = new GetItemRequest
        {
            TableName = "NextPlayerID",
            ConsistentRead = true,
            Key = new Dictionary<String, AttributeValue> { { "NextID", new AttributeValue { S = "Version" } } },
            AttributesToGet = new List<string> { "ID" }
        };
        RunWarmupAsync(() => PrefabSingleton<AmazonCloud>.instance.getItem(gir, onServerVersion ));

        RunWarmupAsync(() => FB.Init(onFBInitCallback));        
    }

    /// <summary>
    /// The counter goes up before the action runs, so the job is already counted by the time its
    /// completion callback can decrement it.
    /// </summary>
    public void RunWarmupAsync(Action a)
    {
        m_WarmupAsyncCounter += 1;
        a.Invoke();
    }

    /// <summary>
    /// Reads the numeric ID attribute of the Version item. Only a matching version counts as a
    /// finished warm-up job; on mismatch the counter never reaches zero, so the game stays in
    /// WarmingUp behind the version mismatch message.
    /// </summary>
    void onServerVersion(AmazonServiceResult<GetItemRequest, GetItemResponse> result)
    {
        int server_game_version = int.Parse(result.Response.Item["ID"].N);
        if (GameVersion == server_game_version)
        {
            onWarmupAsyncItemComplete();
        }
        else
        {
            Debug.LogError("Player game version differs from server-required version. Game load halted.");
            LoadingScreen.instance.showMessageWindow(LoadingScreen.MessageType.ServerVersionMismatch, 0f);    // let's not show a connection lost message (i.e. the reason is they want to update...)
        }
    }

    /// <summary>
    /// Completion is reported whether or not the Facebook SDK initialized, so a failed init does
    /// not stop start-up.
    /// </summary>
    private void onFBInitCallback()
    {
        if (FB.IsInitialized)
        {
            FB.ActivateApp();
        }
        else
        {
            Debug.Log("Failed to Initialize the Facebook SDK");
        }
        onWarmupAsyncItemComplete();
    }

    /// <summary>
    /// Each finished job nudges the progress bar; the last one moves the game to Login.
    /// </summary>
    void onWarmupAsyncItemComplete()
    {
        if (--m_WarmupAsyncCounter == 0)
        {
            m_stateMachine.changeState(StateID.Login);
        }
        LoadingScreen.instance.nudgeProgressBar();
    }

    void onLeaveWarmingUp()
    {
    }    

    // -----------------------------------------------------------------
    // GalaxyMap
    private int loadGalaxyMapCounter;
    /// <summary>
    /// One step runs per frame, because an additive LoadScene only finishes on the next frame.
    /// Steps 0 to 2 load the UI, galaxy map (the tutorial variant while the story is in the
    /// tutorial galaxy) and planet scenes; step 3 collects every Planet under the GalaxyMap root,
    /// makes the home base active and moves to TitleScreen.
    /// </summary>
    private void onEnterLoadGalaxyMap()
    {
        loadGalaxyMapCounter = 0;
    }
    private void onUpdateLoadGalaxyMap()
    {

        switch (loadGalaxyMapCounter++)
        {
            case 0:
                PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Loading scene: uiscene");
                SceneManager.LoadScene("uiscene", LoadSceneMode.Additive);
                break;
            case 1:
                LoadingScreen.instance.nudgeProgressBar();
                PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Loading scene: galaxymap/tutorial");
                SceneManager.LoadScene(Singleton<StoryController>.instance.isInTutorialGalaxy() ? "galaxymap_tutorial" : "galaxymap", LoadSceneMode.Additive);
                break;
            case 2:
                LoadingScreen.instance.nudgeProgressBar();
                PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Loading scene: planet");
                SceneManager.LoadScene("planet", LoadSceneMode.Additive);
                break;
            case 3:
                LoadingScreen.instance.nudgeProgressBar();
                PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Scenes loaded");

                var galaxyMap = GameObject.Find("GalaxyMap");
                // If the root is missing, this frame returns, and later frames use counter values
                // with no case, so the state stays in GalaxyMapLoading.
                if (galaxyMap == null)
                {
                    Debug.LogError("GalaxyMap root gameobject not found");
                    return;
                }
                Singleton<PlanetController>.instance.Planets = galaxyMap.GetComponentsInChildren<Planet>(true);
                activePlanet = Singleton<PlanetController>.instance.Homebase;

                m_stateMachine.changeState(GameController.StateID.TitleScreen);

                break;
        }
    }

    private void onLeaveLoadGalaxyMap()
    {
    }

    /// <summary>
    /// Always-login mode deletes the stored player ID, so with the cloud enabled the login scene is
    /// loaded every time instead of reusing an earlier ID.
    /// </summary>
    void onEnterLogin()
    {
        if (m_useAmazonCloudAlwaysLogin)
        {
            Player.delStoredPlayerID();
        }

        if ((Player.getStoredPlayerID() == 0) && m_useAmazonCloud)
        {
            SceneManager.LoadScene("login", LoadSceneMode.Additive);
        }
    }

    bool OnlyOnce = false;
    /// <summary>
    /// Once a player ID is stored, or at once when the cloud is off, the profile is initialized a
    /// single time, guarded by OnlyOnce. After that the state waits until the profile reports
    /// LOADED, then starts loading the galaxy map.
    /// </summary>
    void onUpdateLogin()
    {
        uint storedUserId = Player.getStoredPlayerID();
        
        // init user if not yet initialized
        if ((OnlyOnce == false)
           && ((storedUserId != 0) || (m_useAmazonCloud == false)))
        { // no issue, we have an id proceed
            OnlyOnce = true;

            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Player profile init needed");
            Player.LoadingState = Player.ePlayerLoadingState.NEEDINIT;
            Player.m_playerid = storedUserId;
            PrefabSingleton<Player>.instance.initPlayerProfile(m_useAmazonCloud);
            var iap = Singleton<IAPController>.instance;
        }

        if (Player.LoadingState == Player.ePlayerLoadingState.LOADED)
        {
            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Player profile loaded");
            m_stateMachine.changeState(StateID.GalaxyMapLoading);
        }        
    }

    void onLeaveLogin()
    {
    }

    // -----------------------------------------------------------------
    // Titlescreen
    void onEnterTitleScreen()
    {
        LoadingScreen.instance.nudgeProgressBar();
    }
    /// <summary>
    /// The profile was already LOADED when Login ended, so this normally passes on its first
    /// update, going to Intro when m_showIntro is set and otherwise straight to PlanetLoading.
    /// </summary>
    void onUpdateTitleScreen()
    {
        switch (Player.LoadingState)
        {
            case Player.ePlayerLoadingState.NEEDINIT:
                break;
            case Player.ePlayerLoadingState.LOADING:
                break;
            case Player.ePlayerLoadingState.LOADED:
                PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Player profile loaded");
                m_stateMachine.changeState(m_showIntro ? StateID.Intro : StateID.PlanetLoading);
                break;
        }
    }
    void onLeaveTitleScreen()
    {
        Singleton<StoryController>.instance.Init();
    }

    // -----------------------------------------------------------------
    // Planet
    private void onEnterPlanet()
    {
        showScene(SceneID.Planet);

        BasicSingleton<PlayfieldPlayerController>.instance.prepare();

        if (isFreestyle())
        {
            if (m_loadPropsFromSheetOnFreestyle)
            {
                loadFreeStyleProps();
            }
        }
        else
        {
            if (activePlanet.isHomeBase())
            {
                BasicSingleton<Playfield>.instance.killOfflineUpgradeTimers();
                PrefabSingleton<HomeBaseController>.instance.startManage();
            }
            else
            {
                if (!activePlanet.isColony() && activePlanet.isResourceBase())
                {
                    PrefabSingleton<ResourceBaseController>.instance.startManage();
                }
            }
        }

        m_zp = false;
    }

    /// <summary>
    /// Turns a pending interaction flag into deferred saves of the planet and, for the home base,
    /// the profile. The flag is cleared only for an owned home or resource base, so elsewhere it
    /// stays set.
    /// </summary>
    private void onUpdatePlanet()
    {
        if (m_saveActivePlanet && (activePlanet) && (activePlanet.GetPlanetOwnerType() == ePlanetOwnerType.Me))
        {
            if (activePlanet.isHomeBase() || activePlanet.isResourceBase())
            {
                m_saveActivePlanet = false;
                SavePlayerData(SaveFlags.Planet);
                if (activePlanet.isHomeBase())
                {
                    SavePlayerData(SaveFlags.Profile);
                }
            }
        }
    }

    /// <summary>
    /// Home bases, and resource bases with no opponent, get an instant save (outside the tutorial),
    /// mark galaxy area 1 as discovered, restart offline upgrade timers and leave the home base.
    /// Visited planets also call leaveHomebase.
    /// </summary>
    private void onLeavePlanet()
    {
        if (activePlanet == null)
        {
            return;
        }

        if (activePlanet.isHomeBase() || (activePlanet.isResourceBase() && (activePlanet.GetOpponent() == null)))
        {
            if (Singleton<StoryController>.instance.isInTutorialMode() == false)
            {
                SavePlayerData(SaveFlags.Profile | SaveFlags.Planet, true);
            }

            // mark area as discovered
            BasicSingleton<GalaxyMapController>.instance.discoverArea(BasicSingleton<GalaxyMapAreaEditor>.instance.getArea(1));
            BasicSingleton<Playfield>.instance.startOfflineUpgradeTimers();
            PrefabSingleton<HomeBaseController>.instance.leaveHomebase();
        }

        if (activePlanet is VisitPlanet)
        {
            PrefabSingleton<HomeBaseController>.instance.leaveHomebase();
        }
    }

    // Resource Base
    private void onEnterResourceBase()
    {
        PrefabSingleton<ResourceBaseController>.instance.startManage();
    }

    private void onUpdateResourceBase()
    {
    }

    private void onLeaveResourceBase()
    {
    }


    private bool m_zp = false;

    /// <summary>
    /// Walks the CWTerrain.Type names by index and, for the first name found inside prefabName,
    /// replaces every occurrence of it with terType's name. A prefab name holding none of the names
    /// becomes "PlayfieldPrefabERROR".
    /// </summary>
    private String getTerrainPrefabNameByTerrainType(String prefabName, CWTerrain.Type terType)
    {
        bool found = false;

        int typeCount = Enum.GetNames(typeof(CWTerrain.Type)).Length;
        for (int i = 0; i < typeCount; ++i)
        {
            String name = Enum.GetName(typeof(CWTerrain.Type), i);
            if (prefabName.Contains(name))
            {
                prefabName = prefabName.Replace(name, terType.ToString());
                found = true;
                break;
            }
        }

        if (!found)
        {
            prefabName = "PlayfieldPrefabERROR";
        }
        return prefabName;
    }

    /// <summary>
    /// With the cloud on, the playfield is cleared and the planet data is loaded asynchronously;
    /// the callback builds the playfield data and only then enters Planet. Offline, the playfield
    /// is loaded by planet name, or set up for freestyle, and Planet is entered at once.
    /// </summary>
    private void onEnterPlanetLoading()
    {
        if (LoadingScreen.hasInstance())
        {
            LoadingScreen.instance.nudgeProgressBar();
        }

        if (m_useAmazonCloud)
        {
            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Planet load started");

            BasicSingleton<Playfield>.instance.cleanUp(false);
            activePlanet.LoadPlanetData(() => {

                PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Planet data arrived");

                // do some modification on the loaded data:
                // - assign loot
                // - set terrain
                if (
                    (activePlanet.GetOpponent() != null) &&
                    LootController.GenerateLoot(activePlanet)
                    )
                {
                    PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "  loot generated: " + activePlanet.GetPlanetLoot());

                    // inform the planet that was scouted
                    if ((activePlanet.isResourceBase() == false) && (activePlanet.GetPlanetOwnerType() == ePlanetOwnerType.OtherPlayer))   // currently, we send the message only if the loot has been generated, so that we don't spam the client with messages, which we would do as every time a player visits this planet while their own home planet was lootable, we use the same system to recalculate the loot. We could avoid the message being sent with recognizing the situation, or by sending out an information message to the planet just when we put the player's homebase up to be lootable (i.e. when it's finished)
                    {
                        HomebaseScouted evt = new HomebaseScouted() 
                        {
                            timestamp = TimeUtil.UtcNowInUnix(),
                            opponentID = Player.m_playerid
                        };

                        OfflineEventTools.UploadEvent(activePlanet.GetOpponent().opponentId, evt, null);
                    }

                    SavePlayerData(SaveFlags.Profile);
                }

                // convert PlanetBuildingData to PlayfieldSaveLoadData.sBuildingData
                PlayfieldSaveLoadData planetBuildingData = new PlayfieldSaveLoadData();
                planetBuildingData.m_name = activePlanet.planetName;

                if (activePlanet.data != null)
                {
                    foreach (BuildingData building in activePlanet.data.buildings)
                    {
                        planetBuildingData.m_buildingData.Add(
                            new PlayfieldSaveLoadData.sBuildingData()
                            {
                                PrefabName = Singleton<CWFactory>.instance.getBuildingPrefabName((int)building.buildingId),
                                Level = building.level,
                                PosX = building.xpos,
                                PosY = building.ypos,
                                MinerLastCollected = TimeUtil.ConvertUnixToDateTime(building.resourceCollectedAt)
                            }
                        );
                    }
                }

                // Terrain choice: home bases and visited planets outside the tutorial galaxy use
                // the player's race (race 0 gives Ice, anything else gives Mars). Other
                // non-resource planets outside tutorial mode use their terrain type, where an
                // opponent ID of 0 marks an NPC, whose stored terrain name has its type part
                // swapped. Everything else keeps the planet's own terrain object name.
                if ((activePlanet.isHomeBase() || activePlanet is VisitPlanet) && (Singleton<StoryController>.instance.isInTutorialGalaxy() == false))
                {
                    planetBuildingData.m_terrainPrefabName = 
                        (PrefabSingleton<Player>.instance.m_playerProfile.race == 0 ? "PlayfieldPrefabIce" : "PlayfieldPrefabMars");
                }
                else if ((activePlanet.isResourceBase() == false) && (Singleton<StoryController>.instance.isInTutorialMode() == false))
                {
                    String terrainName;
                    if (activePlanet.GetOpponent().opponentId != 0)
                    {
                        terrainName = "PlayfieldPrefab" + activePlanet.cwTerrainType.ToString();
                    }
                    else
                    {
                        terrainName = getTerrainPrefabNameByTerrainType(activePlanet.data._npcTerrainName, activePlanet.cwTerrainType);
                    }
                    planetBuildingData.m_terrainPrefabName = terrainName;
                }
                else
                {
                    planetBuildingData.m_terrainPrefabName = activePlanet.terrain.name;
                }

                // put it globally available
                Singleton<PlayfieldDataController>.instance.playfieldData.m_playfieldSaveLoadData = planetBuildingData;

                BasicSingleton<Playfield>.instance.initialize(planetBuildingData, false);
                m_stateMachine.changeState(StateID.Planet);
            });
        }
        else
        {
            if (isFreestyle() == false)
            {
                Singleton<PlayfieldDataController>.instance.load(activePlanet.planetName, true);
            }
            else
            {                
                freestyleInit();
            }
            m_stateMachine.changeState(StateID.Planet);
        }
    }

    private void onUpdatePlanetLoading()
    {
    }

    /// <summary>
    /// Runs for both the cloud and offline paths, so the intro scene, when it was loaded, and the
    /// loading screen are released once the planet is entered.
    /// </summary>
    private void onLeavePlanetLoading()
    {
        
        // Unload Intro
        if (m_showIntro && SceneManager.GetSceneByName("intro").isLoaded)
        {
            SceneManager.UnloadScene("intro");
        }

        LoadingScreen.unload();
    }

    // -----------------------------------------------------------------
    // Intro

    private void onEnterIntro()
    {
        LoadingScreen.instance.gameObject.SetActive(false);
        SceneManager.LoadScene("intro", LoadSceneMode.Additive);
    }

    /// <summary>
    /// Records in PlayerPrefs that the legal notice was shown, writing the key only while it is
    /// missing or 0.
    /// </summary>
    private void onUpdateIntro()
    {
        int legalstuff_shown = PlayerPrefs.HasKey("CW_LegalStuffShown") ? PlayerPrefs.GetInt("CW_LegalStuffShown") : 0;
        if (legalstuff_shown == 0)
        {
            PlayerPrefs.SetInt("CW_LegalStuffShown", 1);
        }
    }

    private void onLeaveIntro()
    {
    }

    public void introFinished() {
        m_stateMachine.changeState(StateID.PlanetLoading);
    }

    // -----------------------------------------------------------------
    // GalaxyMap
    private void onEnterGalaxyMap()
    {
        // stop homebase sound
        MasterAudio.StopBus("ambient");

        if (MasterAudio.OnlyPlaylistController != null)
        {
            if (MasterAudio.OnlyPlaylistController.HasPlaylist == false || MasterAudio.OnlyPlaylistController.PlaylistName != "Homebase")
            {
                DelayBetweenSongs.StartPlaylistDelayed("Homebase", 5.0f);
            }
        }
    }

    private void onUpdateGalaxyMap()
    {
    }

    private void onLeaveGalaxyMap()
    {
    }

    /// <summary>
    /// Loads the replay and moves straight to Replay, which shows the planet scene and prepares the
    /// controller.
    /// </summary>
    void onEnterReplayLoading()
    {
        _gcp.LoadReplay();
        m_stateMachine.changeState(StateID.Replay);
    }

    void onUpdateReplayLoading()
    {
    }

    void onLeaveReplayLoading()
    {
    }

    void onEnterReplay()
    {
        showScene(SceneID.Planet);
        BasicSingleton<PlayfieldPlayerController>.instance.prepare();
    }

    void onUpdateReplay()
    {
    }

    void onLeaveReplay()
    {
    }

    /// <summary>
    /// Frame counter for the network error state and the error that connectionLost or
    /// baseUnderAttack stored before switching to it.
    /// </summary>
    int m_onNetworkErrorCounter;
    NetworkError m_networkError;
    void onEnterConnectionLost()
    {
        m_onNetworkErrorCounter = 0;
    }

    /// <summary>
    /// Frame 0 loads the UI scene when no GUIController exists; frame 1, once that additive load
    /// has finished, shows the network error screen for the stored error. Later frames do nothing.
    /// </summary>
    void onUpdateNewtworkErrorLost()
    {
        switch (m_onNetworkErrorCounter++)
        {
            case 0: // make sure uiscene is loaded
                if (!GUIController.instance)
                {
                    SceneManager.LoadScene("uiscene", LoadSceneMode.Additive);
                }
                break;
            case 1: // show connection lost box
                GUIController.instance.showScreen(ScreenType.networkError);
                var screen = GUIController.instance.getScreenByType(ScreenType.networkError) as NetworkErrorScreen;
                screen.create(m_networkError);
                break;
        }
    }

    public Boolean isNetworkError()
    {
        return (m_stateMachine.currentState == StateID.NetworkError);
    }

    public void connectionLost()
    {
        m_networkError = NetworkError.ConnectionLost;
        m_stateMachine.changeState(StateID.NetworkError);
    }

    public void baseUnderAttack()
    {
        m_networkError = NetworkError.BaseIsUnderAttack;
        m_stateMachine.changeState(StateID.NetworkError);
    }

    public void startReplay()
    {
        m_playMode = GameCommandProcessor.Mode.Replay;
        BasicSingleton<PlayfieldPlayerController>.instance.mode = PlayfieldPlayerController.Mode.Replay;
        _gcp.LoadReplay();
    }

    /// <summary>
    /// Sets replay mode on both the command processor and the player controller before entering
    /// ReplayLoading, so the planet is shown in replay mode.
    /// </summary>
    public void replayBattle()
    {
        m_playMode = GameCommandProcessor.Mode.Replay;
        BasicSingleton<PlayfieldPlayerController>.instance.mode = PlayfieldPlayerController.Mode.Replay;

        m_stateMachine.changeState(StateID.ReplayLoading);
    }

    /// <summary>
    /// Re-enables non-battle system messages, swaps to the galaxy map scene, enters the GalaxyMap
    /// state and leaves the map as the only screen shown.
    /// </summary>
    public void goToGalaxyMap(Boolean save)
    {
        SystemMessages.enableMessages(SystemMessages.Location.NonBattle);

        showScene(SceneID.GalaxyMap);

        m_stateMachine.changeState(StateID.GalaxyMap);
        GUIController.instance.showScreenOnly(ScreenType.map);
    }

    public void attackPlanet(Planet planet)
    {
        m_playMode = GameCommandProcessor.Mode.Normal;
        BasicSingleton<PlayfieldPlayerController>.instance.mode = PlayfieldPlayerController.Mode.Combat;
        visitPlanet(planet);
    }

    public enum ScoutFrom
    {
        GalaxyMap = 0,
        HomeBase = 1
    }

    /// <summary>
    /// Remembered by scoutPlanet so that goBackFromScout returns to the galaxy map or the home base
    /// the scout began from.
    /// </summary>
    private ScoutFrom m_scoutFrom;

    public void scoutPlanet(Planet planet, ScoutFrom scoutFrom)
    {
        m_scoutFrom = scoutFrom;
        m_playMode = GameCommandProcessor.Mode.Normal;
        BasicSingleton<PlayfieldPlayerController>.instance.mode = PlayfieldPlayerController.Mode.Scout;
        visitPlanet(planet);
    }

    public void goBackFromScout()
    {
        switch (m_scoutFrom)
        {
            case ScoutFrom.GalaxyMap:
                goToGalaxyMap(false);
                break;

            case ScoutFrom.HomeBase:
                goToHomeBase();
                break;
        }
    }

    public void goToPlanet(Planet planet, bool forceLoad = false)
    {
        m_playMode = GameCommandProcessor.Mode.Normal;
        BasicSingleton<PlayfieldPlayerController>.instance.mode = PlayfieldPlayerController.Mode.Editor;
        visitPlanet(planet);
    }

    public void goToHomeBase()
    {
        goToPlanet(Singleton<PlanetController>.instance.Homebase);
    }

    /// <summary>
    /// Revisiting the active planet enters Planet at once, unless replay mode was active before or
    /// now, because a replay needs a fresh load. Otherwise the planet becomes active and is loaded,
    /// after a 0.4 s camera transition and fade when the galaxy map is showing, with user camera
    /// control switched off during it.
    /// </summary>
    private void visitPlanet(Planet planet)
    {
        GUIController.instance.hideAllScreens();

        // Remembered before any change, so isActivePlanetChanged can compare old and new.
        m_lastVisitedPlanet = m_activePlanet;

        if ((m_activePlanet == planet) && (BasicSingleton<PlayfieldPlayerController>.instance.prevMode != PlayfieldPlayerController.Mode.Replay) && (BasicSingleton<PlayfieldPlayerController>.instance.mode != PlayfieldPlayerController.Mode.Replay))
        {
            m_stateMachine.changeState(StateID.Planet);
        }
        else
        {
            activePlanet = planet;

            if (CWScene<GalaxyMapRoot>.instance.isShown)
            {
                BasicSingleton<GalaxymapCameraController>.instance.playTransition(planet.transform.position, m_gmZoomOutTo, 0.4f, false, false, setPlanetVisible);

                PrefabSingleton<ScreenFader>.instance.playFade(false, 0.4f);

                BasicSingleton<GalaxymapCameraController>.instance.userControlEnabled = false;
            }
            else
            {
                setPlanetVisible();
            }
        }
    }


    /// <summary>
    /// Logs the message and reloads the loading screen, then shows the
    /// logged-in-from-another-device message 0.01 s later through Invoke by method name, so
    /// renaming terminateGamePartTwo breaks it.
    /// </summary>
    public static void TerminateGame(String message, params object[] values)
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Error, message, values);
        
        Debug.LogError(message);

        LoadingScreen.load();
        Singleton<GameController>.instance.Invoke("terminateGamePartTwo", 0.01f);
    }

    void terminateGamePartTwo()
    {
        LoadingScreen.instance.showMessageWindow(LoadingScreen.MessageType.LoggedInFromOtherDevice);
    }

    /// <summary>
    /// Camera transition callback, and the direct path from visitPlanet: stops the ambient bus and
    /// starts loading the active planet.
    /// </summary>
    void setPlanetVisible()
    {
        MasterAudio.StopBus("ambient");
        m_stateMachine.changeState(StateID.PlanetLoading);
    }

    /// <summary>
    /// Clears the player's debug switches, keeps this object across scene loads and subscribes to
    /// player interaction messages; Start builds the state machine after this.
    /// </summary>
    void Awake()
    {
        PrefabSingleton<Player>.instance.m_debugUseDemoTroops = false;
        PrefabSingleton<Player>.instance.m_debugUseDemoWeaponries = false;
        PrefabSingleton<Player>.instance.m_debugDisableProjectileDamage = false;
        PrefabSingleton<Player>.instance.m_debugDisableStory = false;
        PrefabSingleton<Player>.instance.m_debugEconomyActions = false;

        DontDestroyOnLoad(this.gameObject);
        MessageDispatcher.addListener(PendingEconomyOperation.PlayerInteraction, onPlayerInteraction);
    }

    private DateTime m_keepAlive;

    /// <summary>
    /// Flushes deferred saves every frame, and records the moment the game first reaches a state
    /// whose value is above TitleScreen, which stays fixed from then on.
    /// </summary>
    void Update()
    {
        SavePlayerData_impl(ref m_saveUserData);

        if ((m_stateMachine != null) && (m_stateMachine.currentState > StateID.TitleScreen) && (m_keepAlive.Ticks == 0))
        {
            m_keepAlive = DateTime.Now;
        }
    }


    /// <summary>
    /// Fixes the frame's deltaTime first, setting it to zero while a story dialog is visible, then
    /// runs the state machine. In Planet and Replay it also advances game time and runs the
    /// simulation tick.
    /// </summary>
    void LateUpdate()
    {
        deltaTime = Time.deltaTime;

        if (GUIController.instance)
        {
            StoryDialog d = GUIController.instance.getScreenByType(ScreenType.story) as StoryDialog;
            if (d != null && d.isVisible())
            {
                deltaTime = 0.0f;
            }
        }

        if (m_stateMachine == null)
        {
            return;
        }

        if ((m_stateMachine.currentState == GameController.StateID.Planet || m_stateMachine.currentState == GameController.StateID.Replay) && (BasicSingleton<PlayfieldPlayerController>.instance != null))
        {
            time = time + deltaTime;
            PlayfieldPlayerController.Mode mode = BasicSingleton<PlayfieldPlayerController>.instance.mode;
            _updatelateupdate = true;

            // During combat and replays, one frame runs several ticks: the replay screen's speed
            // while the replay processor is busy, otherwise one. With speed 4 this loop runs four
            // full ticks, including four state machine updates, in one frame.
            if (mode == PlayfieldPlayerController.Mode.Replay || mode == PlayfieldPlayerController.Mode.Combat)
            {
                var replayscreen = GameObject.FindObjectOfType<ReplayScreen>();
                int speed = 1;
                if (replayscreen != null)
                {
                    speed = replayscreen.getSpeed();
                }

                for (int i = (m_playMode == GameCommandProcessor.Mode.Normal || !_gcp.isProcessing ? 1 : speed); i > 0; i--)
                {
                    if (_gcp != null)
                    {
                        _gcp.Step();
                    }

                    BasicSingleton<Pathfinder>.instance.processPendingPathCallbacks();
                    
                    if (m_playMode != GameCommandProcessor.Mode.Normal)
                    {
                        _gcp.ReplayProcessPathCallbacks();
                    }

                    // Outside this loop the same order is kept: first-frame updates, then updates,
                    // then late updates, then the state machine.
                    CWUpdatable.updateFirstFrameAll();

                    CWUpdatable.updateAll();
                    CWUpdatable.lateUpdateAll();

                    if (BasicSingleton<BattleController>.instance) {
                        BasicSingleton<BattleController>.instance.CWLateUpdate();
                    }

                    m_stateMachine.update();

                    if (_gcp != null)
                    {
                        _gcp.postStep();
                    }
                }
            }
            else
            {
                CWUpdatable.updateFirstFrameAll();

                CWUpdatable.updateAll();
                CWUpdatable.lateUpdateAll();
                m_stateMachine.update();
            }
            _updatelateupdate = false;
        }
        else
        {
            m_stateMachine.update();
        }
    }

    // Use this for initialization
    void Start()
    {
        initStateMachine();
    }

    /// <summary>
    /// Sets up freestyle play as a combat session in normal mode; called from the offline
    /// PlanetLoading path.
    /// </summary>
    public void freestyleInit()
    {
        m_playMode = GameCommandProcessor.Mode.Normal;
        BasicSingleton<PlayfieldPlayerController>.instance.mode = PlayfieldPlayerController.Mode.Combat;
        BasicSingleton<PlayfieldPlayerController>.instance.prepare();

    }

    public Boolean isFreestyle()
    {
        return m_freestyle;
    }

    public Boolean isAtHomeBase()
    {
        if (activePlanet == null)
        {
            return false;
        }
        return activePlanet.isHomeBase();
    }

    /// <summary>
    /// Every Building in the loaded scenes whose prefab name gives a level above zero is
    /// initialized at that level; others are left untouched.
    /// </summary>
    private void loadFreeStyleProps()
    {
        // search for props
        Building[] propy = GameObject.FindObjectsOfType<Building>();
        foreach (Building prop in propy)
        {
            string name = prop.name;

            int terrLevel = CWUtil.getPrefabLevel(name);
            if (terrLevel > 0)
                prop.factoryInit(terrLevel);
        }
    }

    /// <summary>
    /// Any HTTP status code reported here is treated as a lost connection.
    /// </summary>
    public void HttpErrorOccured(global::System.Net.HttpStatusCode code)
    {
        connectionLost();
    }

}
