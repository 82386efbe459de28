/*
 * Exercises the galaxy map through the game's controllers: buying an area, matchmaking of its
 * planets, the planet popup's attack, scout and find-new-opponent, a conquered resource base's
 * income, a radar invasion and an offline raid. bootToGalaxyMap registers the player and a rival,
 * lets a test edit the player's profile as an earlier run, restarts and boots again as the player,
 * then opens the map built by galaxyMapScene. It sets m_playerId and m_rivalId, which the tests
 * read afterwards, so it must run first. buyArea pays for and explores an area, and selectPlanet
 * opens a planet's popup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The galaxy map scene's part: "GalaxyMap" with its planets, the area editor and the map's controllers, then the game's own classes.
public class GalaxyMapTests : GameTest
{
    [Fact]
    public void BuyingAnAreaExploresItAndFillsItsPlanetsWithOpponents()
    {
        bootToGalaxyMap();
        Player player = Player.instance;
        GalaxyMapArea area = GalaxyMapAreaEditor.instance.getArea(2);
        int iridium = player.m_playerProfile.iridium;

        // Before the purchase the home base is planet 0 and the planets of area 2 are hidden.
        Assert.Equal(0, PlanetController.instance.Homebase.planetid);
        Assert.False(PlanetController.instance.getPlanet(1).gameObject.activeSelf);
        buyArea(area);

        // The purchase takes the area's ScanCoins (100 on this map) and sets bit 2 of the first
        // explored-areas byte: 1 << 2 = 4.
        Assert.Equal(iridium - area.ScanCoins, player.m_playerProfile.iridium);
        Assert.Equal(GalaxyMapArea.eDiscoverState.discovered, area.discovered);
        Assert.True(player.IsAreaDiscovered(2));
        Assert.Equal(1 << 2, player.galaxyData.exploredAreas[0] & (1 << 2));
        Assert.True(PlanetController.instance.getPlanet(1).gameObject.activeSelf);
        // The player colony goes to the rival, matched on his medals; the NPC colonies each take the next layout of the NPC queue, the
        // resource base, held by no player, the layout of its own file.
        Planet rivals = PlanetController.instance.getPlanet(2);
        Assert.Equal(ePlanetOwnerType.OtherPlayer, rivals.GetPlanetOwnerType());
        Assert.Equal(m_rivalId, rivals.GetOpponent().opponentId);
        Assert.Equal("Rival", rivals.GetOpponent().cached_opponentName);
        Planet[] colonies = { PlanetController.instance.getPlanet(1), PlanetController.instance.getPlanet(4) };
        Assert.All(colonies, p => Assert.Equal(ePlanetOwnerType.Scavenger, p.GetPlanetOwnerType()));
        // Both NPC colonies get a layout from 101 to 108 inclusive, and they differ, as each takes
        // the next one from the queue.
        Assert.All(colonies, p => Assert.InRange(p.GetOpponent().scavengerLayoutId, 101, 108)); // the NPC layouts
        Assert.NotEqual(colonies[0].GetOpponent().scavengerLayoutId, colonies[1].GetOpponent().scavengerLayoutId);
        // The resource base (planet 3) gets layout 201, the layout of its own file "201_c1_01_rb".
        Assert.Equal(201, PlanetController.instance.getPlanet(3).GetOpponent().scavengerLayoutId);
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void AnAreaWithAnIridiumResourceBaseIsExploredThoughNoScavengerLayoutIsOfIridium()
    {
        bootToGalaxyMap();
        GalaxyMapArea area = GalaxyMapAreaEditor.instance.getArea(2);
        // Marking planet 3 as iridium before the purchase must not stop the area from being
        // discovered.
        PlanetController.instance.getPlanet(3).resourceType = eResourceType.Iridium;
        buyArea(area);

        Assert.Equal(GalaxyMapArea.eDiscoverState.discovered, area.discovered);
        Assert.True(Player.instance.IsAreaDiscovered(2));
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void AnIridiumResourceBaseLayoutIsTheOneAnIridiumPlanetGets()
    {
        // An iridium layout among the game's resource bases (the carbon one's content under an iridium file name).
        string iridium = Path.Combine(Application.dataPath, "Iridium");
        // Creates the Iridium/Resources folder for the resource base files under the data path and
        // copies the carbon layout 201 there as layout 203; an existing copy is overwritten.
        string resourceBases = Directory.CreateDirectory(Path.Combine(iridium, "Resources", Matchmaking.resourceBaseFilesPath)).FullName;
        File.Copy(Path.Combine(Application.dataPath, "Resources", Matchmaking.resourceBaseFilesPath, "201_c1_01_rb.txt"), Path.Combine(resourceBases, "203_i1_01_rb.txt"), true);
        try
        {
            bootToGalaxyMap();
            PlanetController.instance.getPlanet(3).resourceType = eResourceType.Iridium;
            buyArea(GalaxyMapAreaEditor.instance.getArea(2));

            // The iridium planet must take layout 203, the copied file.
            Assert.Equal(203, PlanetController.instance.getPlanet(3).GetOpponent().scavengerLayoutId);
        }
        finally
        {
            // Deletes the whole Iridium folder even when the test fails, so the extra layout does
            // not reach other tests.
            Directory.Delete(iridium, true);
        }
    }

    [Fact]
    public void MatchmakingTakesNpcLayoutsByQueueAndFindNewOpponentReplacesTheRivalOnAResourceBase()
    {
        // Set inside the callback by register, so it holds the raider's id once bootToGalaxyMap
        // returns.
        uint raider = 0;
        bootToGalaxyMap(profile =>
        {
            // In their games the rival and then another player took the resource base from its scavengers.
            Playfab.instance.IHaveConqueredAResourcebaseFromScavenger(3, 120);
            // The second conquest is reported by the raider after he logs in, so two players have
            // taken planet 3.
            logIn("raider", raider = register("Raider"));
            Playfab.instance.IHaveConqueredAResourcebaseFromScavenger(3, 80);
            frames(3);
        });
        // With queue entry 3, the asserts expect the NPC colony on planet 1 to get layout 104.
        Player.instance.m_playerProfile.npcQueue = new List<byte> { 3 };
        buyArea(GalaxyMapAreaEditor.instance.getArea(2));
        Planet resourceBase = PlanetController.instance.getPlanet(3);

        Assert.Equal(104, PlanetController.instance.getPlanet(1).GetOpponent().scavengerLayoutId);
        Assert.Equal(m_rivalId, resourceBase.GetOpponent().opponentId);

        PlanetPopup popup = selectPlanet(resourceBase);
        // Moves the opponent's discovery four days back (4 × 24 × 3600 = 345600 seconds); populate
        // then shows the find-new-opponent button.
        resourceBase.GetOpponent().discoverTime -= 4 * 24 * 3600;
        popup.populate();
        Assert.True(popup.m_findNewOpponentButton.gameObject.activeSelf);
        popup.m_findNewOpponentButton.onClick.Invoke();
        frames(3);
        // Exactly one opponent remains for planet 3, now the raider; its new discovery time hides
        // the button again.
        GalaxyData.Opponent opponent = Assert.Single(Player.instance.galaxyData.enemyPlanets, o => o.planetId == 3);
        Assert.Equal(raider, opponent.opponentId);
        Assert.False(popup.m_findNewOpponentButton.gameObject.activeSelf); // just discovered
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
        // The profile has no troops, so the attack is refused: the map state stays and no iridium
        // is spent.
        popup.m_attackButton.onClick.Invoke();
        frames(2);
        Assert.Equal(GameController.StateID.GalaxyMap, controller.state);
        Assert.Equal(iridium, Player.instance.m_playerProfile.iridium);

        popup.m_scoutButton.onClick.Invoke();
        // Thirty frames let the planet load in scout mode with the enemy buildings laid out.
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
        // Five marines, the shared marines entry, give the player a troop to attack with.
        GameController controller = bootToGalaxyMap(profile => profile.units = new List<UnitData> { marines });
        buyArea(GalaxyMapAreaEditor.instance.getArea(2));
        Planet colony = PlanetController.instance.getPlanet(2); // the rival's
        int iridium = Player.instance.m_playerProfile.iridium;
        PlanetPopup popup = selectPlanet(colony);
        int cost = GameData.instance.getPlanetAttackCost().m_iridium;

        Assert.True(cost > 0);
        // The popup shows the attack cost read from the game data, and that much iridium is paid
        // when the battle starts.
        Assert.Equal(cost.ToString(), popup.m_attackCost.text);
        Assert.NotEmpty(popup.m_playerNameText.text);
        popup.m_attackButton.onClick.Invoke();
        frames(30);

        Assert.Equal(iridium - cost, Player.instance.m_playerProfile.iridium);
        Assert.Equal(GameController.StateID.Planet, controller.state);
        Assert.Same(colony, controller.activePlanet);
        Assert.Equal(PlayfieldPlayerController.Mode.Combat, PlayfieldPlayerController.instance.mode);
        Assert.Equal(1, BattleController.instance.nTroops());
        Assert.Contains(Playfield.instance.buildings, b => b.typeName == "T_HQ"); // the rival's home base, as he registered it
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void ConqueredResourceBaseIsUpgradedAndItsIncomeComesHomeByCargoShipUpToTheHold()
    {
        GameController controller = bootToGalaxyMap(profile => profile.units = new List<UnitData> { marines });
        buyArea(GalaxyMapAreaEditor.instance.getArea(2));
        Planet resourceBase = PlanetController.instance.getPlanet(3);
        selectPlanet(resourceBase).m_attackButton.onClick.Invoke();
        frames(30);
        // Level 1 before and level 2 after the conquest, read from the actual data.
        Assert.Equal(1, GalaxyDataUtility.getPlanetLevel(resourceBase, GalaxyDataUtility.eGetPlanetLevelOptions.NEED_ACTUAL_DATA));

        resourceBase.PlanetConqueredByMe(); // the battle's evaluation, on a victory
        frames(2);
        Assert.Equal(2, GalaxyDataUtility.getPlanetLevel(resourceBase, GalaxyDataUtility.eGetPlanetLevelOptions.NEED_ACTUAL_DATA));
        Assert.Equal(ePlanetOwnerType.Me, resourceBase.GetPlanetOwnerType());
        // The conquered level-2 carbon base yields 100 carbon per hour.
        Assert.Equal(100, Player.instance.GetResourcePerHour(eResourceType.Carbon));

        Player.instance.m_playerProfile.carbonLastCollected -= 10 * 3600; // ten hours away: 1000 carbon, the hold takes 500
        int carbon = Player.instance.m_playerProfile.carbon;
        controller.goToHomeBase();
        frames(30);
        // The collector ship for carbon is indexed by the resource type's number.
        ResourceCollectorShip ship = HomeBaseController.instance.m_collectorships[(int)eResourceType.Carbon];
        Assert.NotNull(ship);
        frames(100); // the ship flies in and hovers with its collect button
        FlyerCargoPopupController popup = ship.GetComponentInChildren<FlyerCargoPopupController>();
        Assert.True(popup.m_buttonResource.gameObject.activeSelf);
        popup.onClickResourceButton(); // the button's click

        // Ten hours at 100 per hour make 1000 carbon, but the hold (maxCapacity 500) caps the
        // delivery at 500, and nothing is left uncollected.
        Assert.Equal(carbon + 500, Player.instance.m_playerProfile.carbon);
        Assert.Equal(0, Player.instance.GetUncollectedResourceFromBases(eResourceType.Carbon, TimeUtil.UtcNowInUnix()));
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void RadarInvasionTakesAnOwnedColonyWithinTheSheetsCapAndReportsTheLoss()
    {
        bootToGalaxyMap(profile =>
        {
            // Built a radar; explored area 2 and conquered colonies 1 and 4; the radar last scanned a week ago.
            List<BuildingData> buildings = profile.homebase.buildings;
            // A level-1 radar at (40, 40) is added; the list is assigned back to the home base so
            // the change is in the saved profile.
            buildings.Add(new BuildingData { buildingId = (uint)CWFactory.instance.getBuildingPrefabID("T_Radar_1"), xpos = 40, ypos = 40, level = 1 });
            profile.homebase.buildings = buildings;
            // Bits 1 and 2: 2 | 4 = 6, areas 1 and 2 explored.
            profile.galaxyData.exploredAreas = new List<byte> { 1 << 1 | 1 << 2 };
            profile.galaxyData.enemyPlanets.Add(new GalaxyData.Opponent { planetId = 2, scavengerLayoutId = 103 });
            profile.galaxyData.enemyPlanets.Add(new GalaxyData.Opponent { planetId = 3, scavengerLayoutId = 201 });
            // The radar's last invasion was 7 × 24 × 3600 = 604800 seconds ago.
            profile.lastInvasion = TimeUtil.UtcNowInUnix() - 7 * 24 * 3600;
        });
        Planet[] colonies = PlanetController.instance.Planets.Where(p => p.isColony()).ToArray();

        Assert.Equal(1, Player.instance.getSpecialBuildingLevel(Building.eSpecialBuildingType.Radar));
        // Exactly one ColonyLost event is recorded, for colony 1 or 4, and that planet is back
        // with the scavengers.
        ColonyLost lost = Assert.Single(Player.instance.m_EventInfos.Values.OfType<ColonyLost>());
        Assert.Contains(lost.planetID, new short[] { 1, 4 });
        Assert.Equal(ePlanetOwnerType.Scavenger, PlanetController.instance.getPlanet(lost.planetID).GetPlanetOwnerType());
        // The colonies not held by the player must number the level-1 radar's InvasionCap, with
        // exactly one colony still the player's.
        Assert.Equal(GameData.instance.m_InvasionInfo[1].InvasionCap, colonies.Count(p => p.GetPlanetOwnerType() != ePlanetOwnerType.Me));
        Assert.Single(colonies, p => p.GetPlanetOwnerType() == ePlanetOwnerType.Me);
        Assert.Equal(1, Player.instance.m_playerProfile.radar1FastInvCount);
        ((MapScreenController)GUIController.instance.getScreenByType(ScreenType.map)).onJournalButton();
        // The journal lists exactly one element, the loss, with a title.
        Assert.NotEmpty(Assert.Single(JournalScreenController.instance.m_eventsHolder.GetComponentsInChildren<JournalElement>()).m_titleText.text);
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void RaidUploadedForThePlayerIsProcessedOnHisNextLoadAndListedInTheJournal()
    {
        bootToGalaxyMap(profile =>
        {
            profile.medals = 50;
            // The rival's game, on winning against the player's home base an hour ago.
            OfflineEventTools.UploadEvent(m_playerId, new HomebaseAttacked { timestamp = TimeUtil.UtcNowInUnix() - 3600, opponentID = m_rivalId, attackerWon = true, opponentName = "Rival" });
        });
        Player player = Player.instance;
        HomebaseAttacked raid = Assert.IsType<HomebaseAttacked>(Assert.Single(player.m_offlineEvents.Values, e => e.offlineEventType != eOfflineEventTypes.NoEvent));

        // The raid costs 2 medals (50 to 48) and takes the loot's carbon and iridium from 1500
        // each.
        Assert.Equal(48, player.m_playerProfile.medals);
        Assert.True(raid.attackInfo.loot.Carbon > 0 && raid.attackInfo.loot.Iridium > 0);
        Assert.Equal(1500 - raid.attackInfo.loot.Carbon, player.m_playerProfile.carbon);
        Assert.Equal(1500 - raid.attackInfo.loot.Iridium, player.m_playerProfile.iridium);

        ((MapScreenController)GUIController.instance.getScreenByType(ScreenType.map)).onJournalButton();
        JournalElement element = Assert.Single(JournalScreenController.instance.m_eventsHolder.GetComponentsInChildren<JournalElement>());
        Assert.Equal("Home Base defense failed", element.m_titleText.text);
        long opened = DateTime.UtcNow.Ticks;
        element.onOpenButtonClicked();
        // Opening the element stores a read time between the tick taken just before the click and
        // now.
        Assert.InRange(JournalScreenController.getReadTimestampTicks(), opened, DateTime.UtcNow.Ticks);
        Assert.Empty(Engine.exceptions);
    }

    /// <summary>
    /// One static UnitData shared by the tests that need a marine troop: five ready marines at
    /// landing pad level 1.
    /// </summary>
    private static readonly UnitData marines = new UnitData { unitID = MurMurHash3.Hash("T_Space_marine_unit"), unitsReady = 5, landingpadlevel = 1 };

    /// <summary>
    /// Set by bootToGalaxyMap; the tests read them to check opponents and upload events.
    /// </summary>
    private uint m_playerId;
    private uint m_rivalId;

    // The buy button of an area's popup: the discovery waits as an economy operation and fires when the player can pay.
    private static void buyArea(GalaxyMapArea area)
    {
        // The operation carries the area and its unlock price; isFulfilled asserts the player can
        // pay, then it is fired, and ten frames let the discovery and matchmaking finish.
        EconomyController.instance.queueOperation(new PendingEconomyOperation { m_operationType = PendingEconomyOperation.eOperationType.DiscoverGalaxyMapArea, m_targetGalaxyMapArea = area, m_economyData = area.m_unlockEconomy });
        Assert.True(area.m_unlockEconomy.isFulfilled());
        EconomyController.instance.firePendingOperation();
        frames(10);
    }

    // A tap on a planet's icon: the map screen's planet popup shows it.
    private static PlanetPopup selectPlanet(Planet planet)
    {
        // The icon click must open the map screen's popup with this planet as its parent; the
        // popup is searched among inactive children too.
        GalaxyMapController.instance.onPlanetIconClicked(planet);
        PlanetPopup popup = GUIController.instance.getScreenByType(ScreenType.map).GetComponentInChildren<PlanetPopup>(true);
        Assert.Same(planet, popup.m_parentPlanet);
        return popup;
    }

    // Registers the player and a rival (signed in to PlayFab with 120 medals, as his game uploads them) on an earlier run, where
    // earlierRun changes the player's profile; then the player's run boots, signs him in to PlayFab, goes to the home base and opens the map.
    private GameController bootToGalaxyMap(Action<MyPlayerProfileTable> earlierRun = null)
    {
        // First boot: the player and the rival register in it and the tutorial is switched off.
        boot(useAmazonCloud: true);
        frames(10);
        StoryController.instance.InTutorialHack = StoryController.eTutorialStates.NotInTutorial;
        m_playerId = register("Commander", 1);
        // The player's profile table is taken before the rival registers, so earlierRun edits the
        // player's row.
        MyPlayerProfileTable profile = Player.instance.m_playerProfile.GetPlayerProfileTable();
        m_rivalId = register("Rival", 1);
        // After the PlayFab login the rival's stats are set to 120 vp; the callback's error is not
        // checked.
        Playfab.instance.LoginWithCustomId("rival", m_rivalId, error => Playfab.instance.UpdateUserStats(new Dictionary<string, int> { { "vp", 120 } }));
        frames(5);
        if (earlierRun != null)
        {
            earlierRun(profile);
            // The edited profile is saved to the backend; the second boot loads it.
            AmazonCloud.instance.saveAsync(profile);
            frames(2);
        }
        // The second boot stands for the player's next run: his id is stored and the scene parts
        // are registered before the boot.
        restart();
        Player.storePlayerID(m_playerId);
        onScene("uiscene", () => uiScene(screens));
        onScene("galaxymap", galaxyMapScene);
        onScene("planet", () => planetScene());
        GameController controller = boot(useAmazonCloud: true);
        frames(1);
        logIn("me", m_playerId);
        // Waits up to 60 frames for the login to reach the home planet, then opens the galaxy map.
        for (int i = 0; i < 60 && controller.state != GameController.StateID.Planet; i++)
            frames(1);
        controller.goToGalaxyMap(false);
        frames(1);
        return controller;
    }

    // The uiscene's part: the map screen and its planet popup (its buttons press the popup), the journal, battle and scout screens, the
    // resources HUD, and the InputManager.
    private static void screens(GameObject gui)
    {
        // The templates are deactivated so the journal prefabs made under them stay inactive.
        GameObject templates = child(gui, "Templates");
        templates.SetActive(false);
        PlanetPopup popup = fill(child(screen<MapScreenController>(gui, ScreenType.map).gameObject, "PlanetPopup").AddComponent<PlanetPopup>());
        // Each listener passes its own button (a foreach variable is new for each pass) to the
        // popup's onButtonClicked.
        foreach (Button button in popup.GetComponentsInChildren<Button>(true))
            button.onClick.AddListener(() => popup.onButtonClicked(button));
        JournalScreenController journal = fill(screen<JournalScreenController>(gui, ScreenType.journal));
        journal.m_journalPrefab = fill(child(templates, "JournalElement").AddComponent<JournalElement>()).gameObject;
        journal.m_journalDayOverviewPrefab = child(templates, "JournalDay");
        battleScreen(gui);
        screen<ResourceHUDScreenController>(gui, ScreenType.resources);
        scoutScreen(gui);
        new GameObject("InputManager").AddComponent<InputManager>();
    }

    // The map: the home planet in area 1; in area 2 (explored for 100 iridium) an NPC colony, a player colony, a carbon resource base
    // (its layout's terrain, a hold of 500) and another NPC colony.
    private static void galaxyMapScene()
    {
        // Area 0 is empty, area 1 holds only the home planet and borders area 2, and area 2 costs
        // 100 coins and holds planets 1 to 4.
        galaxyMapScene(root =>
        {
            Planet home = planet(root, "home_terran", 0);
            Planet[] area2 = { planet(root, "Colony1", 1, 2), planet(root, "Colony2", 2, 2), planet(root, "201_c1_01_rb", 3, 2), planet(root, "Colony3", 4, 2) };
            // Planet 2 is the player colony that matchmaking gives to a rival.
            area2[1].colonyType = Planet.eColonyType.PC_PLANET;
            area2[2].resourceType = eResourceType.Carbon;
            // The resource base holds at most 500, the cap the cargo test collects.
            area2[2].maxCapacity = 500;
            area2[2].terrain = Resources.Load<GameObject>("Prefabs/Terrains/PlayfieldPrefabAsteroid");
            return new List<GalaxyMapArea>
            {
                new GalaxyMapArea { ID = 0 },
                new GalaxyMapArea { ID = 1, planet_list = { home.gameObject }, adjacent_areas = { 2 } },
                new GalaxyMapArea { ID = 2, ScanLevel = 0, ScanCoins = 100, planet_list = area2.Select(p => p.gameObject).ToList(), adjacent_areas = { 1 } },
            };
        });
    }
}
