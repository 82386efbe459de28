using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

// The galaxy map scene's part: "GalaxyMap" with its planets, the area editor and the map's controllers, then the game's own classes.
public class GalaxyMapTests : GameTest
{
    [Fact]
    public void BuyingAnAreaExploresItAndFillsItsPlanetsWithOpponents()
    {
        bootToGalaxyMap("vp");
        Player player = Player.instance;
        GalaxyMapArea area = GalaxyMapAreaEditor.instance.getArea(2);
        int iridium = player.m_playerProfile.iridium;

        Assert.Equal(0, PlanetController.instance.Homebase.planetid);
        Assert.False(PlanetController.instance.getPlanet(1).gameObject.activeSelf);
        buyArea(area);

        Assert.Equal(iridium - area.ScanCoins, player.m_playerProfile.iridium);
        Assert.Equal(GalaxyMapArea.eDiscoverState.discovered, area.discovered);
        Assert.True(player.IsAreaDiscovered(2));
        Assert.Equal(1 << 2, player.galaxyData.exploredAreas[0] & (1 << 2));
        Assert.True(PlanetController.instance.getPlanet(1).gameObject.activeSelf);
        Assert.Equal(ePlanetOwnerType.Scavenger, PlanetController.instance.getPlanet(1).GetPlanetOwnerType());
        Assert.Equal(m_secondId, PlanetController.instance.getPlanet(2).GetOpponent().opponentId);
        Assert.Equal("Second", PlanetController.instance.getPlanet(2).GetOpponent().cached_opponentName);
        Assert.Equal(201, PlanetController.instance.getPlanet(3).GetOpponent().scavengerLayoutId);
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void MatchmakingTakesNpcLayoutsByQueueAndFindNewOpponentReplacesAResourceBaseOwner()
    {
        bootToGalaxyMap("vp_3");
        Player.instance.m_playerProfile.npcQueue = new List<byte> { 3 };
        buyArea(GalaxyMapAreaEditor.instance.getArea(2));
        Planet resourceBase = PlanetController.instance.getPlanet(3);

        Assert.Equal(104, PlanetController.instance.getPlanet(1).GetOpponent().scavengerLayoutId);
        Assert.Equal(m_rivalId, resourceBase.GetOpponent().opponentId);

        PlanetPopup popup = selectPlanet(resourceBase);
        Assert.False(popup.m_findNewOpponentButton.gameObject.activeSelf);
        resourceBase.GetOpponent().discoverTime -= 4 * 24 * 3600;
        popup.populate();
        popup.m_findNewOpponentButton.onClick.Invoke();
        frames(5);

        Assert.Equal(m_secondId, resourceBase.GetOpponent().opponentId);
        Assert.Single(Player.instance.galaxyData.enemyPlanets, opponent => opponent.planetId == 3);
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void WithoutTroopsTheAttackIsRefusedButScoutingShowsThePlanetAndGoesBackToTheMap()
    {
        GameController controller = bootToGalaxyMap();
        buyArea(GalaxyMapAreaEditor.instance.getArea(2));
        Planet colony = PlanetController.instance.getPlanet(1);
        int iridium = Player.instance.m_playerProfile.iridium;
        PlanetPopup popup = selectPlanet(colony);

        Assert.True(popup.m_attackButton.gameObject.activeSelf);
        popup.m_attackButton.onClick.Invoke();
        frames(2);
        Assert.Equal(GameController.StateID.GalaxyMap, controller.state);
        Assert.Equal(iridium, Player.instance.m_playerProfile.iridium);

        popup.m_scoutButton.onClick.Invoke();
        frames(30);
        Assert.Equal(GameController.StateID.Planet, controller.state);
        Assert.Same(colony, controller.activePlanet);
        Assert.Equal(PlayfieldPlayerController.Mode.Scout, PlayfieldPlayerController.instance.mode);
        Assert.True(GUIController.instance.isActive(ScreenType.scout));
        Assert.NotEmpty(Playfield.instance.buildings);

        ScoutScreenController.instance.onMapButton();
        frames(2);
        Assert.Equal(GameController.StateID.GalaxyMap, controller.state);
        Assert.True(GUIController.instance.isActive(ScreenType.map));
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void AttackFromThePlanetPopupPaysTheAttackCostAndStartsTheBattle()
    {
        GameController controller = bootToGalaxyMap("vp", profile => profile.units = new List<UnitData> { marines });
        buyArea(GalaxyMapAreaEditor.instance.getArea(2));
        Planet colony = PlanetController.instance.getPlanet(1);
        int iridium = Player.instance.m_playerProfile.iridium;
        PlanetPopup popup = selectPlanet(colony);
        int cost = GameData.instance.getPlanetAttackCost().m_iridium;

        Assert.True(cost > 0);
        Assert.Equal(cost.ToString(), popup.m_attackCost.text);
        popup.m_attackButton.onClick.Invoke();
        frames(30);

        Assert.Equal(iridium - cost, Player.instance.m_playerProfile.iridium);
        Assert.Equal(GameController.StateID.Planet, controller.state);
        Assert.Same(colony, controller.activePlanet);
        Assert.Equal(PlayfieldPlayerController.Mode.Combat, PlayfieldPlayerController.instance.mode);
        Assert.Equal(1, BattleController.instance.nTroops());
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void ConqueredResourceBaseIsUpgradedAndItsIncomeComesHomeByCargoShipUpToTheHold()
    {
        GameController controller = bootToGalaxyMap("vp", profile => profile.units = new List<UnitData> { marines });
        buyArea(GalaxyMapAreaEditor.instance.getArea(2));
        Planet resourceBase = PlanetController.instance.getPlanet(3);
        selectPlanet(resourceBase).m_attackButton.onClick.Invoke();
        frames(30);
        Assert.Equal(1, GalaxyDataUtility.getPlanetLevel(resourceBase, GalaxyDataUtility.eGetPlanetLevelOptions.NEED_ACTUAL_DATA));

        resourceBase.PlanetConqueredByMe(); // the battle's evaluation, on a victory
        frames(2);
        Assert.Equal(2, GalaxyDataUtility.getPlanetLevel(resourceBase, GalaxyDataUtility.eGetPlanetLevelOptions.NEED_ACTUAL_DATA));
        Assert.Equal(ePlanetOwnerType.Me, resourceBase.GetPlanetOwnerType());
        Assert.Equal(100, Player.instance.GetResourcePerHour(eResourceType.Carbon));

        Player.instance.m_playerProfile.carbonLastCollected -= 10 * 3600; // ten hours away: 1000 carbon, the hold takes 500
        int carbon = Player.instance.m_playerProfile.carbon;
        controller.goToHomeBase();
        frames(30);
        ResourceCollectorShip ship = HomeBaseController.instance.m_collectorships[(int)eResourceType.Carbon];
        Assert.NotNull(ship);
        frames(100); // the ship flies in and hovers with its collect button
        FlyerCargoPopupController popup = ship.GetComponentInChildren<FlyerCargoPopupController>();
        Assert.True(popup.m_buttonResource.gameObject.activeSelf);
        popup.onClickResourceButton(); // the button's click

        Assert.Equal(carbon + 500, Player.instance.m_playerProfile.carbon);
        Assert.Equal(0, Player.instance.GetUncollectedResourceFromBases(eResourceType.Carbon, TimeUtil.UtcNowInUnix()));
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void RadarInvasionTakesAnOwnedColonyWithinTheSheetsCapAndReportsTheLoss()
    {
        bootToGalaxyMap("vp", profile =>
        {
            // Built a radar; explored area 2 and conquered colonies 1 and 4; the radar last scanned a week ago.
            List<BuildingData> buildings = profile.homebase.buildings;
            buildings.Add(new BuildingData { buildingId = (uint)CWFactory.instance.getBuildingPrefabID("T_Radar_1"), xpos = 40, ypos = 40, level = 1 });
            profile.homebase.buildings = buildings;
            profile.galaxyData.exploredAreas = new List<byte> { 1 << 1 | 1 << 2 };
            profile.galaxyData.enemyPlanets.Add(new GalaxyData.Opponent { planetId = 2, scavengerLayoutId = 103 });
            profile.galaxyData.enemyPlanets.Add(new GalaxyData.Opponent { planetId = 3, scavengerLayoutId = 201 });
            profile.lastInvasion = TimeUtil.UtcNowInUnix() - 7 * 24 * 3600;
        });
        Planet[] colonies = PlanetController.instance.Planets.Where(p => p.isColony()).ToArray();

        Assert.Equal(1, Player.instance.getSpecialBuildingLevel(Building.eSpecialBuildingType.Radar));
        ColonyLost lost = Assert.Single(Player.instance.m_EventInfos.Values.OfType<ColonyLost>());
        Assert.Contains(lost.planetID, new short[] { 1, 4 });
        Assert.Equal(ePlanetOwnerType.Scavenger, PlanetController.instance.getPlanet(lost.planetID).GetPlanetOwnerType());
        Assert.Equal(GameData.instance.m_InvasionInfo[1].InvasionCap, colonies.Count(p => p.GetPlanetOwnerType() != ePlanetOwnerType.Me));
        Assert.Single(colonies, p => p.GetPlanetOwnerType() == ePlanetOwnerType.Me);
        Assert.Equal(1, Player.instance.m_playerProfile.radar1FastInvCount);
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void RaidUploadedForThePlayerIsProcessedOnHisNextLoadAndListedInTheJournal()
    {
        bootToGalaxyMap("vp", profile =>
        {
            profile.medals = 50;
            // The rival's game, on winning against the player's home base an hour ago.
            OfflineEventTools.UploadEvent(m_playerId, new HomebaseAttacked { timestamp = TimeUtil.UtcNowInUnix() - 3600, opponentID = m_rivalId, attackerWon = true, opponentName = "Rival" });
        });
        Player player = Player.instance;
        HomebaseAttacked raid = Assert.IsType<HomebaseAttacked>(Assert.Single(player.m_offlineEvents.Values, e => e.offlineEventType != eOfflineEventTypes.NoEvent));

        Assert.Equal(48, player.m_playerProfile.medals);
        Assert.True(raid.attackInfo.loot.Carbon > 0 && raid.attackInfo.loot.Iridium > 0);
        Assert.Equal(1500 - raid.attackInfo.loot.Carbon, player.m_playerProfile.carbon);
        Assert.Equal(1500 - raid.attackInfo.loot.Iridium, player.m_playerProfile.iridium);

        ((MapScreenController)GUIController.instance.getScreenByType(ScreenType.map)).onJournalButton();
        JournalElement element = Assert.Single(JournalScreenController.instance.m_eventsHolder.GetComponentsInChildren<JournalElement>());
        Assert.Equal("Home Base defense failed", element.m_titleText.text);
        Assert.Empty(Engine.exceptions);
    }

    private static readonly UnitData marines = new UnitData { unitID = MurMurHash3.Hash("T_Space_marine_unit"), unitsReady = 5, landingpadlevel = 1 };

    private uint m_playerId;
    private uint m_rivalId;
    private uint m_secondId;

    // The buy button of an area's popup: the discovery waits as an economy operation and fires when the player can pay.
    private static void buyArea(GalaxyMapArea area)
    {
        EconomyController.instance.queueOperation(new PendingEconomyOperation { m_operationType = PendingEconomyOperation.eOperationType.DiscoverGalaxyMapArea, m_targetGalaxyMapArea = area, m_economyData = area.m_unlockEconomy });
        Assert.True(area.m_unlockEconomy.isFulfilled());
        EconomyController.instance.firePendingOperation();
        frames(10);
    }

    // A tap on a planet's icon: the map screen's planet popup shows it.
    private static PlanetPopup selectPlanet(Planet planet)
    {
        GalaxyMapController.instance.onPlanetIconClicked(planet);
        PlanetPopup popup = GUIController.instance.getScreenByType(ScreenType.map).GetComponentInChildren<PlanetPopup>(true);
        Assert.Same(planet, popup.m_parentPlanet);
        return popup;
    }

    // A player registered past the tutorial, as the login scene's NewUserSetup does it.
    private static uint register(string name)
    {
        StoryController.instance.InTutorialHack = StoryController.eTutorialStates.NotInTutorial;
        new NewUserSetup { username = name, race = 1, callback = ok => Assert.True(ok) }.SetupNewUser();
        frames(10);
        return Player.m_playerid;
    }

    // The login scene's PlayFab sign-in, with the medals statistic as the player's game uploads it.
    private static void signIn(string login, uint playerid, string statistic, int medals)
    {
        Playfab.instance.LoginWithCustomId(login, playerid, error => Playfab.instance.UpdateUserStats(new Dictionary<string, int> { { statistic, medals } }));
        frames(5);
    }

    // Registers the player and two rivals (signed in to PlayFab with 120 and 80 medals on the statistic) on an earlier run, where
    // earlierRun changes the player's profile; then the player's run boots, signs him in to PlayFab, goes to the home base and opens the map.
    private GameController bootToGalaxyMap(string rivalStatistic = "vp", Action<MyPlayerProfileTable> earlierRun = null)
    {
        Player.LoadingState = Player.ePlayerLoadingState.NEEDINIT;
        boot(useAmazonCloud: true);
        playerIdText();
        frames(10);
        m_playerId = register("Commander");
        MyPlayerProfileTable profile = Player.instance.m_playerProfile.GetPlayerProfileTable();
        m_rivalId = register("Rival");
        m_secondId = register("Second");
        signIn("rival", m_rivalId, rivalStatistic, 120);
        signIn("second", m_secondId, rivalStatistic, 80);
        if (earlierRun != null)
        {
            earlierRun(profile);
            AmazonCloud.instance.saveAsync(profile);
            frames(2);
        }
        Engine.Reset(m_dataPath);
        // Listeners of objects gone with the engine's reset (earlier runs and tests) stay in this static of the project: drop them.
        ((System.Collections.IDictionary)typeof(MessageDispatcher).GetField("m_listeners", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        Player.storePlayerID(m_playerId);
        Player.LoadingState = Player.ePlayerLoadingState.NEEDINIT;
        SceneManager.sceneLoaded += (scene, mode) =>
        {
            if (scene.name == "uiscene")
                uiScene();
            if (scene.name == "galaxymap")
                galaxyMapScene();
            if (scene.name == "planet")
            {
                planetScene();
                BasicSingleton<PlayfieldCameraController>.instance.gameObject.AddComponent<Camera>();
            }
        };
        GameController controller = boot(useAmazonCloud: true);
        playerIdText();
        frames(1);
        signIn("me", m_playerId, "vp", 0);
        for (int i = 0; i < 60 && controller.state != GameController.StateID.Planet; i++)
            frames(1);
        controller.goToGalaxyMap(false);
        frames(1);
        return controller;
    }

    // The loading screen's player id text (PlayFab's sign-in shows the id there).
    private static void playerIdText()
    {
        SceneManager.sceneLoaded += (scene, mode) =>
        {
            if (scene.name == "loadingscreen")
            {
                Text id = child(Object.FindObjectOfType<LoadingScreen>().gameObject, "PlayerId").AddComponent<Text>();
                id.gameObject.AddComponent<I2.Loc.Localize>().Term = "Loading screen/PlayerId";
                Object.FindObjectOfType<LoadingScreen>().m_playerIdText = id;
            }
        };
    }

    // The uiscene's part: GUIController with the map screen and its planet popup (its buttons press the popup), the journal, battle and
    // scout screens, the resources HUD, and the InputManager.
    private static void uiScene()
    {
        GameObject gui = new GameObject("GUIController");
        gui.SetActive(false);
        GameObject templates = child(gui, "Templates");
        templates.SetActive(false);
        PlanetPopup popup = fill(child(screen<MapScreenController>(gui, ScreenType.map).gameObject, "PlanetPopup").AddComponent<PlanetPopup>());
        foreach (Button button in popup.GetComponentsInChildren<Button>(true))
            button.onClick.AddListener(() => popup.onButtonClicked(button));
        JournalScreenController journal = fill(screen<JournalScreenController>(gui, ScreenType.journal));
        journal.m_journalPrefab = fill(child(templates, "JournalElement").AddComponent<JournalElement>()).gameObject;
        journal.m_journalDayOverviewPrefab = child(templates, "JournalDay");
        BattleScreenController battle = screen<BattleScreenController>(gui, ScreenType.battle);
        child(battle.gameObject, "Ship Units Layout Group");
        child(battle.gameObject, "Abilities Layout Group");
        battle.timeText = child(battle.gameObject, "Remaining Time").AddComponent<Text>();
        battle.minutesBar = child(battle.gameObject, "Minutes").AddComponent<Image>();
        battle.secondsBar = child(battle.gameObject, "Seconds").AddComponent<Image>();
        battle.unitPrefab = child(templates, "Unit Button");
        battle.abilityPrefab = child(templates, "Ability Button");
        battle.unitPrefab.AddComponent<BattleUnitButton>().unitImage = battle.unitPrefab.AddComponent<Image>();
        battle.abilityPrefab.AddComponent<BattleUnitButton>().unitImage = battle.abilityPrefab.AddComponent<Image>();
        screen<ResourceHUDScreenController>(gui, ScreenType.resources);
        ScoutScreenController scout = fill(screen<ScoutScreenController>(gui, ScreenType.scout));
        fill(scout.m_playerPanel = child(scout.gameObject, "PlayerPanel").AddComponent<PlayerPanel>());
        gui.AddComponent<GUIController>();
        gui.SetActive(true);
        new GameObject("InputManager").AddComponent<InputManager>();
    }

    private static T screen<T>(GameObject gui, ScreenType type) where T : CWScreen
    {
        GameObject go = child(gui, type.ToString());
        go.SetActive(false);
        T screen = go.AddComponent<T>();
        screen.m_sceenType = type;
        screen.m_tutorialVisibilities = new CWScreen.TutorialShowHideElements[0];
        return screen;
    }

    // The inspector references of a piece of UI: a child object (with the component asked for) for each, empty arrays.
    private static T fill<T>(T component) where T : Component
    {
        foreach (var field in typeof(T).GetFields().Where(f => f.DeclaringType == typeof(T) && !f.IsStatic && f.GetValue(component) == null))
        {
            if (field.FieldType.IsArray)
                field.SetValue(component, Array.CreateInstance(field.FieldType.GetElementType(), 0));
            else if (field.FieldType == typeof(GameObject))
                field.SetValue(component, child(component.gameObject, field.Name));
            else if (field.FieldType == typeof(Transform))
                field.SetValue(component, child(component.gameObject, field.Name).transform);
            else if (typeof(Component).IsAssignableFrom(field.FieldType))
                field.SetValue(component, child(component.gameObject, field.Name).AddComponent(field.FieldType));
        }
        return component;
    }

    // "GalaxyMap" > "galaxymapRoot" (shown with the map: planets, areas, controller), "galaxymapCamera".
    private static void galaxyMapScene()
    {
        GameObject root = new GameObject("GalaxyMap");
        GameObject mapRoot = child(root, "galaxymapRoot");
        mapRoot.SetActive(false);
        root.AddComponent<GalaxyMapRoot>();
        child(root, "galaxymapCamera").AddComponent<Camera>().gameObject.AddComponent<GalaxymapCameraController>();
        Planet home = planet(mapRoot, "home_terran", 0, 1, Planet.eColonyType.NPC_PLANET, eResourceType.None);
        Planet npc = planet(mapRoot, "Colony1", 1, 2, Planet.eColonyType.NPC_PLANET, eResourceType.None);
        Planet pc = planet(mapRoot, "Colony2", 2, 2, Planet.eColonyType.PC_PLANET, eResourceType.None);
        Planet resourceBase = planet(mapRoot, "201_c1_01_rb", 3, 2, Planet.eColonyType.NPC_PLANET, eResourceType.Carbon);
        Planet npc2 = planet(mapRoot, "Colony3", 4, 2, Planet.eColonyType.NPC_PLANET, eResourceType.None);
        resourceBase.maxCapacity = 500;
        resourceBase.terrain = Resources.Load<GameObject>("Prefabs/Terrains/PlayfieldPrefabAsteroid");
        GameObject areas = child(mapRoot, "Areas");
        areas.AddComponent<MeshFilter>();
        areas.AddComponent<MeshRenderer>();
        areas.AddComponent<GalaxyMapAreaEditor>().area = new List<GalaxyMapArea>
        {
            new GalaxyMapArea { ID = 0 },
            new GalaxyMapArea { ID = 1, planet_list = { home.gameObject }, adjacent_areas = { 2 } },
            new GalaxyMapArea { ID = 2, ScanLevel = 0, ScanCoins = 100, planet_list = { npc.gameObject, pc.gameObject, resourceBase.gameObject, npc2.gameObject }, adjacent_areas = { 1 } },
        };
        mapRoot.AddComponent<GalaxyMapController>();
    }

    private static Planet planet(GameObject map, string name, short id, short area, Planet.eColonyType type, eResourceType resource)
    {
        Planet planet = child(map, name).AddComponent<Planet>();
        planet.planetName = name;
        planet.planetid = id;
        planet.areaIndex = area;
        planet.colonyType = type;
        planet.resourceType = resource;
        return planet;
    }
}
