/*
 * Tests of the planet scene's home base: it is booted offline or from a stored profile, then
 * placing, buying, upgrading, cancelling, rushing, mining, loading troops, researching, moving,
 * removing and saving are driven by calling the game's singletons and screen handlers directly, in
 * the order a player's taps would reach them. Each test boots first, then works on the singletons
 * that boot leaves behind (Playfield, Player, EconomyController, GUIController). Frames are
 * stepped where the game reacts on its next updates. Every test ends by checking that the engine
 * logged no exception.
 */
using System.Linq;
using UnityEngine;
using Xunit;

// The home base: the planet scene's playfield holding the player's buildings.
public class HomeBaseTests : GameTest
{
    // A registered player: the game's own new user setup stores the profile, home base and event queue in the DynamoDB replacement;
    // then the game starts again with the player's stored id.
    GameController cloudHomeBase()
    {
        // Set before boot, so the boot runs with the player counted as out of the tutorial.
        Singleton<StoryController>.instance.InTutorialHack = StoryController.eTutorialStates.NotInTutorial;
        boot();
        frames(20);
        // The id that register returns is what storePlayerID hands to the second start, so that
        // start loads this player's stored data.
        uint id = register("Me");
        restart();
        Player.storePlayerID(id);
        // The same screens as the offline tests, with the true flag that the restarts in the save
        // tests also pass.
        return bootToHomeBase(screens, true);
    }

    // The uiscene's screens: the home screen (its troops buttons), the resources HUD, the build screen (a tab for the support buildings), the landing pad's
    // screens (a tab for the infantry) and the confirm dialog.
    static void screens(GameObject gui)
    {
        // The tests look up the TroopInstantUpgrade on the home screen's Troops child with
        // GetComponentInChildren.
        child(screen<HomebaseScreenController>(gui, ScreenType.homebase).gameObject, "Troops").AddComponent<TroopInstantUpgrade>();
        resourceHud(gui);
        buildScreen(gui, ScreenType.economy, eBuildCategory.Support);
        buildScreen(gui, ScreenType.landingPad, eBuildCategory.Infantry);
        screen<LandingPadOccupiedDialog>(gui, ScreenType.landingPadOccupied);
        confirmDialog(gui);
    }

    /// <summary>
    /// Sets up a build screen with a single tab for one category; its elements are laid out under
    /// the tab's Content child and made from the BuildElement prefab.
    /// </summary>
    static void buildScreen(GameObject gui, ScreenType type, eBuildCategory category)
    {
        BuildScreen build = screen<BuildScreen>(gui, type);
        BuildTab tab = child(build.gameObject, category.ToString()).AddComponent<BuildTab>();
        // The tab array holds this one tab, so the screen has nothing else to switch to.
        build.m_tabs = new[] { tab };
        tab.m_categories = new[] { category };
        tab.m_layoutGroup = child(tab.gameObject, "Content").transform;
        tab.m_elementPrefab = Resources.Load<GameObject>("Prefabs/GUI/BuildElement");
    }

    // The home screen's Build button opens the build screen; the element of the type in its list.
    static BuildElement buildElement(string typeName, ScreenType type = ScreenType.economy)
    {
        // Only the economy screen is opened here through the home screen's Build button; the
        // landing pad tests open their screen with the popup's load button first.
        if (type == ScreenType.economy) HomebaseScreenController.instance.onBuildButton();
        // First throws if no element carries that type name, so a type the screen does not list
        // fails the test.
        return GUIController.instance.getScreenByType(type).GetComponentsInChildren<BuildElement>().First(e => e.m_prefabTypeName == typeName);
    }

    // The element's tap places the building where it fits; its popup's buy and discard buttons are there from the next frames.
    static Building place(string typeName)
    {
        // The true argument is the same one the landing pad test uses for a timed load.
        buildElement(typeName).onClicked(true);
        // Read right after the click, because the tapped-to-be-bought building is only held in
        // m_aboutToBuy until it is bought or discarded.
        Building building = BasicSingleton<Playfield>.instance.m_aboutToBuy;
        // The popup's buy and discard buttons only exist after these frames, so callers can use
        // popup() at once.
        frames(2);
        return building;
    }

    static BasicBuildingPopup popup(Building building)
    {
        // The cast throws if the building has a different popup, which fails the test instead of
        // going on with null.
        return (BasicBuildingPopup)building.m_popupController;
    }

    // A long press selects the building, the drag moves it, the finger lifts.
    static void move(Building building, Vector2 to)
    {
        // Selecting comes first, because dropSelectedBuilding drops whatever is selected; the move
        // test shows that a target of (-24, 24) ends up at (-23, 25), and that a drop on the HQ
        // leaves the building where it was.
        BasicSingleton<PlayfieldPlayerController>.instance.selectBuilding(building);
        BasicSingleton<Playfield>.instance.setBuildingNewPos(building, to);
        BasicSingleton<PlayfieldPlayerController>.instance.dropSelectedBuilding(true);
    }

    // The wall clock reaches the end of the building's timer.
    static void timerRunsOut(Building building)
    {
        set(building.m_upgradeBar.GetComponent<HumanReadableTimer>(), "timeStamp", System.DateTime.UtcNow);
        // One frame lets the building's update see its timer as done; the tests check the new
        // level straight after.
        frames(1);
    }

    // The upgrade dialog's upgrade button: the timed operation for the building's next level.
    static void upgrade(Building building)
    {
        // The same operation the upgrade dialog queues: the target building, its type name, and
        // its m_upgradeEconomy price for the next level.
        fire(new PendingEconomyOperation { m_operationType = PendingEconomyOperation.eOperationType.UpgradeBuilding,
            m_targetBuilding = building, m_prefabTypeName = building.typeName, m_economyData = building.m_upgradeEconomy });
    }

    static void fire(PendingEconomyOperation operation)
    {
        // Queued, then fired at once, so the price is paid and the timer is started before the
        // helper returns.
        Singleton<EconomyController>.instance.queueOperation(operation);
        Singleton<EconomyController>.instance.firePendingOperation();
    }

    static SmallCommonConfirmDialog confirmDialog()
    {
        return (SmallCommonConfirmDialog)GUIController.instance.getScreenByType(ScreenType.confirmDialog);
    }

    static void noExceptions()
    {
        // Engine.exceptions collects what the engine logged; the failure message shows at most the
        // first three, separated by dashes.
        Assert.True(Engine.exceptions.Count == 0, string.Join("\n---\n", Engine.exceptions.Take(3)));
    }

    static Building building(string typeName)
    {
        // With two landing pads this returns the first one in the playfield's list.
        return BasicSingleton<Playfield>.instance.buildings.First(b => b.typeName == typeName);
    }

    static void assertLaidOut(Playfield playfield)
    {
        // The exact list and order of the eleven buildings, two landing pads included.
        Assert.Equal(new[] { "A_HQ", "A_Spaceport", "A_Landing_pad", "A_Landing_pad", "A_Mine_iridium", "A_Mine_carbon", "A_Warehouse", "A_Barracks", "A_Plasma_cannon", "Rock", "Crystal" },
            playfield.buildings.Select(b => b.typeName));
        // The Crystal is the only building whose level is checked here: it is 2.
        Assert.Equal(2, building("Crystal").m_level);
        // Each building's own id must be in the grid cell at its position, which proves it took
        // its cells.
        Assert.All(playfield.buildings, b => Assert.Equal(b.id, playfield.getCellAt(b.position)));
        // A world-space check that grid positions map to the scene: the warehouse stands at (17,
        // 0, 11).
        Assert.Equal(new Vector3(17, 0, 11), building("A_Warehouse").transform.position);
    }

    [Fact]
    public void OfflineLayoutIsLaidOutOnTheGrid()
    {
        // Offline boot: no register or restart, so the built-in layout is used.
        GameController controller = bootToHomeBase(screens);

        Assert.Equal(GameController.StateID.Planet, controller.state);
        assertLaidOut(BasicSingleton<Playfield>.instance);
        noExceptions();
    }

    // At the home base the player peeks at his base: the camera keeps to the scene's scan limits, the zoomed out ones when zoomed out.
    [Fact]
    public void TheHomeBaseCameraKeepsToTheScanLimitsZoomedInAndOut()
    {
        bootToHomeBase(screens);
        PlayfieldCameraController camera = BasicSingleton<PlayfieldCameraController>.instance;
        camera.m_moveLimitMinScan = new Vector2(-50, -40);
        camera.m_moveLimitMaxScan = new Vector2(50, 40);
        camera.m_moveLimitMinZoomScan = new Vector2(-80, -70);
        camera.m_moveLimitMaxZoomScan = new Vector2(80, 70);
        // Reset after the limits are set, so the camera's colliders are built from these values.
        camera.reset();

        Assert.True(BasicSingleton<PlayfieldPlayerController>.instance.isPeeking());
        // Corner 2 of each collider is the max limit, (50, 40) zoomed in and (80, 70) zoomed out.
        Assert.Equal(new Vector2(50, 40), get<Vector2[]>(camera, "m_polyCollider")[2]);
        Assert.Equal(new Vector2(80, 70), get<Vector2[]>(camera, "m_polyColliderZoom")[2]);
    }

    [Fact]
    public void ProfileHomeBaseIsLaidOutOnTheGrid()
    {
        GameController controller = cloudHomeBase();

        Assert.Equal(GameController.StateID.Planet, controller.state);
        assertLaidOut(BasicSingleton<Playfield>.instance);
        noExceptions();
    }

    [Fact]
    public void PlacedBuildingIsBuiltWhenItsTimerRunsOutForTheSheetsPrice()
    {
        bootToHomeBase(screens);
        Player player = PrefabSingleton<Player>.instance;
        player.AddResource(new TransactionParams { iridiumAmount = 1000, carbonAmount = 1000 });
        // The sheet's level-1 price; the radar starts at level 0 while it is being built.
        EconomyData price = Singleton<GameData>.instance.getUpgradeRequirement("A_Radar", 1);

        Building radar = place("A_Radar");
        // Until the buy button is pressed the radar is only placed and nothing is charged.
        Assert.Equal(Building.eUpgradeProcessType.NotBoughtYet, radar.m_upgradeTypeInProgess);
        popup(radar).onClickBuyButton();

        // Still level 0 while building: paying starts the timer but does not raise the level.
        Assert.Equal(0, radar.m_level);
        Assert.Equal(Building.eUpgradeProcessType.SelfUpgrade, radar.m_upgradeTypeInProgess);
        Assert.Equal(price.m_timeToFinish, radar.m_upgradeDurationSeconds);
        Assert.Equal(1000 - price.m_iridium, player.m_playerProfile.iridium);
        Assert.Equal(1000 - price.m_carbon, player.m_playerProfile.carbon);
        // Five frames alone do not finish it; the level only changes once the timer runs out.
        frames(5);
        Assert.Equal(0, radar.m_level);

        timerRunsOut(radar);
        Assert.Equal(1, radar.m_level);
        Assert.Equal(Building.eUpgradeProcessType.None, radar.m_upgradeTypeInProgess);
        // The player records the radar's level separately from the building, under the special
        // building type.
        Assert.Equal(1, player.getSpecialBuildingLevel(Building.eSpecialBuildingType.Radar));
        Assert.Equal(radar.id, BasicSingleton<Playfield>.instance.getCellAt(radar.position));
        noExceptions();
    }

    [Fact]
    public void PlacingWithoutEnoughResourcesOpensTheBuyMissingDialog()
    {
        bootToHomeBase(screens);
        Player player = PrefabSingleton<Player>.instance;
        // 100 iridium is not enough for the radar, while 1000 carbon is.
        player.AddResource(new TransactionParams { iridiumAmount = 100, carbonAmount = 1000 });

        Building radar = place("A_Radar");
        popup(radar).onClickBuyButton();

        SmallCommonConfirmDialog dialog = confirmDialog();
        Assert.True(dialog.isVisible());
        // The dialog shows 200 iridium still missing after the 100 held; the carbon label is
        // hidden because carbon covers its share.
        Assert.Equal("200", dialog.m_iridiumText.text);
        Assert.False(dialog.m_carbonLabel.activeSelf);
        Assert.Equal(Building.eUpgradeProcessType.NotBoughtYet, radar.m_upgradeTypeInProgess);
        // Nothing is charged and the radar stays unbought while the dialog is open.
        Assert.Equal(100, player.m_playerProfile.iridium);
        noExceptions();
    }

    [Fact]
    public void TimedUpgradeLevelsUpWhenItsTimerRunsOut()
    {
        bootToHomeBase(screens);
        Player player = PrefabSingleton<Player>.instance;
        player.AddResource(new TransactionParams { iridiumAmount = 2000, carbonAmount = 1000 });
        Building hq = building("A_HQ");
        // The level-2 price, because the HQ starts at level 1.
        EconomyData price = Singleton<GameData>.instance.getUpgradeRequirement("A_HQ", 2);

        upgrade(hq);
        Assert.Equal(Building.eUpgradeProcessType.SelfUpgrade, hq.m_upgradeTypeInProgess);
        Assert.Equal(price.m_timeToFinish, hq.m_upgradeDurationSeconds);
        Assert.Equal(2000 - price.m_iridium, player.m_playerProfile.iridium);
        Assert.Equal(1000 - price.m_carbon, player.m_playerProfile.carbon);

        timerRunsOut(hq);
        Building upgraded = building("A_HQ");
        // The upgraded HQ is a new object: the old one tests false once it is destroyed, so it is
        // looked up again by type.
        Assert.False(hq);
        Assert.Equal(2, upgraded.m_level);
        Assert.Equal(2, player.getSpecialBuildingLevel(Building.eSpecialBuildingType.Hq));
        Assert.Equal(upgraded.id, BasicSingleton<Playfield>.instance.getCellAt(upgraded.position));
        // The HQ's level-2 storage of 6000 plus the warehouse's capacity; at level 1 the total was
        // 3000 + 2000.
        Assert.Equal(6000 + building("A_Warehouse").m_warehouse.m_iridiumCapacity, player.m_iridiumMaxStorage);
        noExceptions();
    }

    [Fact]
    public void CancelRefundsHalfTheUpgradeAndRushFinishesItForQuanta()
    {
        bootToHomeBase(screens);
        Player player = PrefabSingleton<Player>.instance;
        player.AddResource(new TransactionParams { iridiumAmount = 2000, carbonAmount = 1000, quantaAmount = 500 });
        Building hq = building("A_HQ");
        EconomyData price = Singleton<GameData>.instance.getUpgradeRequirement("A_HQ", 2);
        upgrade(hq);
        // The HQ is selected so that EnhancedBuildingPopup acts on it for cancel and rush.
        BasicSingleton<PlayfieldPlayerController>.instance.selectBuilding(hq);

        EnhancedBuildingPopup.instance.onClickCancelUpgradeButton();
        // The stop button is the dialog's confirm for the cancel.
        confirmDialog().onStopButtonClicked();
        Assert.False(hq.isUpgrading());
        Assert.Equal(1, hq.m_level);
        // Half the price comes back with integer division; for example, a price of 1000 is paid
        // and 500 is refunded, leaving 1500.
        Assert.Equal(2000 - price.m_iridium / 2, player.m_playerProfile.iridium);
        Assert.Equal(1000 - price.m_carbon / 2, player.m_playerProfile.carbon);

        upgrade(hq);
        EnhancedBuildingPopup.instance.onClickRushButton();
        // The quanta quote is read from the dialog before buying, so it can be checked against
        // what is charged.
        int quoted = int.Parse(confirmDialog().m_costQuantaText.text);
        confirmDialog().onBuyButton();
        Assert.Equal(2, building("A_HQ").m_level);
        Assert.True(quoted > 0);
        Assert.Equal(500 - quoted, player.m_playerProfile.quanta);
        noExceptions();
    }

    [Fact]
    public void TappingAMineCollectsWhatItMinedUpToTheStorageAndKeepsTheRest()
    {
        bootToHomeBase(screens);
        Player player = PrefabSingleton<Player>.instance;
        Assert.Equal(3000 + 2000, player.m_iridiumMaxStorage); // the sheet's StoreIridium of the HQ and the warehouse
        // This leaves exactly 500 of room: with the 5000 storage, the player holds 4500.
        player.AddResource(new TransactionParams { iridiumAmount = player.m_iridiumMaxStorage - 500 });
        Miner mine = building("A_Mine_iridium").m_miner;
        // Set four hours back, so the mine has four hours of output to collect.
        mine.m_lastMiningTimeUtc = System.DateTime.UtcNow.AddHours(-4);
        // Four times the mining amount, matching the four hours set above.
        int mined = (int)(4 * mine.m_miningAmount);

        // Selecting the mine is the tap that collects.
        BasicSingleton<PlayfieldPlayerController>.instance.selectBuilding(building("A_Mine_iridium"));

        // Only the 500 of room is taken, so the player's iridium is now at the cap.
        Assert.Equal(player.m_iridiumMaxStorage, player.m_playerProfile.iridium);
        // What did not fit stays in the mine; the lower bound of mined - 501 allows for rounding
        // of the partial amount.
        Assert.InRange(mine.getCollectableResources(), mined - 500 - 1, mined - 500);
        noExceptions();
    }

    [Fact]
    public void TroopLoadsOnALandingPadAndIsReinforcedAndRushed()
    {
        bootToHomeBase(screens);
        Player player = PrefabSingleton<Player>.instance;
        player.AddResource(new TransactionParams { iridiumAmount = 1000, quantaAmount = 500 });
        Building pad = building("A_Landing_pad");
        // Price per unit at level 1; loading the pad multiplies it by the number of units.
        EconomyData price = Singleton<GameData>.instance.getBuildRequirement("A_Raider_unit", 1);
        BasicSingleton<PlayfieldPlayerController>.instance.selectBuilding(pad);
        // The load button opens the landing pad's build screen, so buildElement does not press
        // Build for it.
        EnhancedBuildingPopup.instance.onClickLoadButton();

        // true gives a timed load; the instant-load test passes false.
        buildElement("A_Raider_unit", ScreenType.landingPad).onClicked(true);
        Troop troop = pad.m_landingPadComponent.m_troop;
        int full = troop.getMaxUnitCount();
        Assert.True(troop.isLoading());
        Assert.Equal(Building.eUpgradeProcessType.LandingPadLoad, pad.m_upgradeTypeInProgess);
        // The time and cost both scale with a full pad; for example, 10 units at 20 iridium each
        // leave 1000 - 200 = 800.
        Assert.Equal(full * price.m_timeToFinish, pad.m_upgradeDurationSeconds);
        Assert.Equal(1000 - full * price.m_iridium, player.m_playerProfile.iridium);
        timerRunsOut(pad);
        Assert.False(troop.isLoading());
        Assert.Equal(full, troop.m_unitCount);

        troop.m_unitCount = 4; // the rest fell in a battle
        TroopInstantUpgrade troopButtons = HomebaseScreenController.instance.GetComponentInChildren<TroopInstantUpgrade>();
        // false reinforces on a timer, confirmed with the dialog's stop button.
        troopButtons.onClick(false);
        confirmDialog().onStopButtonClicked();
        Assert.True(troop.isLoading());
        // The first load paid for full units and the reinforcement pays for the full - 4 missing
        // ones, so 2 * full - 4 units in total.
        Assert.Equal(1000 - (2 * full - 4) * price.m_iridium, player.m_playerProfile.iridium);

        // A frame passes before the rush, after the reinforcement has started.
        frames(1);
        // true rushes the running reinforcement for quanta, refilling the pad to full at once.
        troopButtons.onClick(true);
        int quoted = int.Parse(confirmDialog().m_costQuantaText.text);
        confirmDialog().onBuyButton();
        Assert.False(troop.isLoading());
        Assert.Equal(full, troop.m_unitCount);
        Assert.True(quoted > 0);
        Assert.Equal(500 - quoted, player.m_playerProfile.quanta);
        noExceptions();
    }

    [Fact]
    public void InstantLoadFillsTheLandingPadAtOnce()
    {
        bootToHomeBase(screens);
        Player player = PrefabSingleton<Player>.instance;
        player.AddResource(new TransactionParams { iridiumAmount = 1000 });
        Building pad = building("A_Landing_pad");
        BasicSingleton<PlayfieldPlayerController>.instance.selectBuilding(pad);
        EnhancedBuildingPopup.instance.onClickLoadButton();

        // false loads at once: the pad is full with no timer, and the price is taken only in
        // iridium.
        buildElement("A_Raider_unit", ScreenType.landingPad).onClicked(false);
        Troop troop = pad.m_landingPadComponent.m_troop;
        Assert.False(troop.isLoading());
        Assert.Equal(troop.getMaxUnitCount(), troop.m_unitCount);
        Assert.Equal(1000 - troop.m_unitCount * Singleton<GameData>.instance.getBuildRequirement("A_Raider_unit", 1).m_iridium, player.m_playerProfile.iridium);
        noExceptions();
    }

    [Fact]
    public void ResearchCenterUpgradesAUnitTypeWhenItsTimerRunsOut()
    {
        bootToHomeBase(screens);
        Player player = PrefabSingleton<Player>.instance;
        player.AddResource(new TransactionParams { iridiumAmount = 3000, carbonAmount = 1000 });
        // m_timedUpgrade false deploys the research center with no timer; the next frame lets it
        // appear in the playfield's list.
        fire(new PendingEconomyOperation { m_operationType = PendingEconomyOperation.eOperationType.DeployBuilding, m_prefabTypeName = "A_Research_center",
            m_economyData = Singleton<GameData>.instance.getUpgradeRequirement("A_Research_center", 1), m_timedUpgrade = false });
        frames(1);
        Building center = building("A_Research_center");
        UnitTypeDescriptor raider = player.getUnitTypeDescriptor("A_Raider_unit");
        EconomyData price = raider.m_upgradeEconomy;
        // Read after the deploy, so only the unit upgrade's price is compared.
        int iridium = player.m_playerProfile.iridium;
        // The center is selected before firing, and the unit upgrade then runs on it as its
        // UnitUpgrade process.
        BasicSingleton<PlayfieldPlayerController>.instance.selectBuilding(center);

        fire(new PendingEconomyOperation { m_operationType = PendingEconomyOperation.eOperationType.UpgradeUnit, m_prefabTypeName = "A_Raider_unit", m_economyData = price });
        Assert.True(raider.isUpgrading());
        Assert.Equal(Building.eUpgradeProcessType.UnitUpgrade, center.m_upgradeTypeInProgess);
        Assert.Equal(iridium - price.m_iridium, player.m_playerProfile.iridium);
        // The unit upgrade finishes through the center's upgrade bar timer.
        timerRunsOut(center);

        Assert.False(raider.isUpgrading());
        Assert.Equal(2, raider.m_level);
        // Once it finishes, the unit's build price is refreshed to the sheet's level-2 price.
        Assert.Equal(Singleton<GameData>.instance.getBuildRequirement("A_Raider_unit", 2).m_iridium, raider.m_buildEconomy.m_iridium);
        noExceptions();
    }

    [Fact]
    public void MovedBuildingTakesItsNewCellsAndADropOnAnotherGoesBack()
    {
        bootToHomeBase(screens);
        Playfield playfield = BasicSingleton<Playfield>.instance;
        Building barracks = building("A_Barracks");
        Vector2 from = barracks.position;

        move(barracks, new Vector2(-24, 24));
        // The drop is snapped on the grid: (-24, 24) ends up at (-23, 25).
        Assert.Equal(new Vector2(-23, 25), barracks.position);
        Assert.Equal(barracks.id, playfield.getCellAt(barracks.position));
        // A cell of 0 is empty, so the old cells were released.
        Assert.Equal(0, playfield.getCellAt(from));

        // A drop onto the HQ's position is refused, and the barracks stays at its last place.
        move(barracks, building("A_HQ").position);
        Assert.Equal(new Vector2(-23, 25), barracks.position);
        Assert.Equal(barracks.id, playfield.getCellAt(barracks.position));
        Assert.Equal(building("A_HQ").id, playfield.getCellAt(building("A_HQ").position));
        noExceptions();
    }

    [Fact]
    public void DiscardedPlacementAndRemovedRockLeaveTheGrid()
    {
        bootToHomeBase(screens);
        Playfield playfield = BasicSingleton<Playfield>.instance;
        Player player = PrefabSingleton<Player>.instance;
        player.AddResource(new TransactionParams { iridiumAmount = 1000, carbonAmount = 1000 });
        Building radar = place("A_Radar");
        popup(radar).onClickDiscardBuyButton();
        // A frame passes so the destroyed radar tests false.
        frames(1);
        Assert.False(radar);
        Assert.Null(playfield.m_aboutToBuy);
        Assert.Equal(0, playfield.getCellAt(radar.position));
        // Discarding before buying costs nothing.
        Assert.Equal(1000, player.m_playerProfile.iridium);

        Building rock = building("Rock");
        BasicSingleton<PlayfieldPlayerController>.instance.selectBuilding(rock);
        BasicSingleton<PlayfieldPlayerController>.instance.selectBuilding(building("A_HQ")); // another building tapped
        BasicSingleton<PlayfieldPlayerController>.instance.selectBuilding(rock);
        EnhancedBuildingPopup.instance.onClickRemoveTerrainButton();
        // The remove button confirms the rock's removal, and its price is charged from the sheet's
        // Rock level-1 iridium.
        confirmDialog().onRemoveButton();
        frames(1);
        Assert.False(rock);
        Assert.DoesNotContain(playfield.buildings, b => b.typeName == "Rock");
        Assert.Equal(0, playfield.getCellAt(rock.position));
        Assert.Equal(1000 - Singleton<GameData>.instance.getUpgradeRequirement("Rock", 1).m_iridium, player.m_playerProfile.iridium);
        noExceptions();
    }

    static string[] layout()
    {
        // Type, level and world position for each building, sorted so that the list's order cannot
        // affect the comparison.
        return BasicSingleton<Playfield>.instance.buildings.Select(b => b.typeName + " " + b.m_level + " " + b.transform.position).OrderBy(b => b).ToArray();
    }

    [Fact]
    public void DelayedSaveStoresProfileAndBaseThatComeBackTheSameOnTheNextStart()
    {
        GameController controller = cloudHomeBase();
        Player player = PrefabSingleton<Player>.instance;
        // Bought with the new profile's own resources, with no AddResource first.
        Building radar = place("A_Radar");
        popup(radar).onClickBuyButton();
        move(building("A_Barracks"), new Vector2(-24, 24));
        string[] saved = layout();
        int[] resources = { player.m_playerProfile.iridium, player.m_playerProfile.carbon, player.m_playerProfile.quanta };
        // Kept in Unix seconds, so the check after the restart is at whole-second precision.
        uint started = TimeUtil.ConvertDateTimeToUnix(radar.m_startUpgradeUTC);
        frames(2);

        set(controller, "m_lastSaveRequestArrived", TimeUtil.UtcNowInUnix() - 3); // the requests wait a few seconds
        // With the last request pushed three seconds back, these frames let the delayed save go
        // out before the restart.
        frames(3);
        restart();
        bootToHomeBase(screens, true);

        // Fetched again, because the restart replaces the player.
        player = PrefabSingleton<Player>.instance;
        Assert.Equal(saved, layout());
        Assert.Equal(resources, new[] { player.m_playerProfile.iridium, player.m_playerProfile.carbon, player.m_playerProfile.quanta });
        // The new profile's 1500 iridium less the radar's 300.
        Assert.Equal(1500 - 300, resources[0]);
        radar = building("A_Radar");
        Assert.Equal(Building.eUpgradeProcessType.SelfUpgrade, radar.m_upgradeTypeInProgess);
        Assert.Equal(started, TimeUtil.ConvertDateTimeToUnix(radar.m_startUpgradeUTC));
        noExceptions();
    }

    [Fact]
    public void UnitUpgradeThatRanOutWhileAwayIsFinishedOnTheNextStart()
    {
        GameController controller = cloudHomeBase();
        PrefabSingleton<Player>.instance.AddResource(new TransactionParams { iridiumAmount = 3000, carbonAmount = 1000 });
        // As in the research test, the center is deployed without a timer and selected before the
        // unit upgrade is fired.
        fire(new PendingEconomyOperation { m_operationType = PendingEconomyOperation.eOperationType.DeployBuilding, m_prefabTypeName = "A_Research_center",
            m_economyData = Singleton<GameData>.instance.getUpgradeRequirement("A_Research_center", 1), m_timedUpgrade = false });
        frames(1);
        BasicSingleton<PlayfieldPlayerController>.instance.selectBuilding(building("A_Research_center"));
        UnitTypeDescriptor raider = PrefabSingleton<Player>.instance.getUnitTypeDescriptor("A_Raider_unit");
        fire(new PendingEconomyOperation { m_operationType = PendingEconomyOperation.eOperationType.UpgradeUnit, m_prefabTypeName = "A_Raider_unit", m_economyData = raider.m_upgradeEconomy });
        raider.m_upgradeStartTimeUtc = raider.m_upgradeStartTimeUtc.AddDays(-1); // started a day ago: it ran out while the game was closed
        set(controller, "m_lastSaveRequestArrived", TimeUtil.UtcNowInUnix() - 3);
        // These frames let the delayed save store the back-dated start time before the restart.
        frames(3);
        restart();
        bootToHomeBase(screens, true);

        // The descriptor is fetched from the new player, because the one above belongs to the game
        // before the restart.
        raider = PrefabSingleton<Player>.instance.getUnitTypeDescriptor("A_Raider_unit");
        Assert.False(raider.isUpgrading());
        Assert.Equal(2, raider.m_level);
        noExceptions();
    }
}
