/*
 * Drives the UI scene's screens the way taps would. Each test passes a callback that builds screen
 * components under the GUI root and wires their fields to named children, texts and prefabs loaded
 * from Resources. The test then boots, calls the screens' handlers directly, and asserts on texts,
 * active flags, the controller state and the profile. Small builders shared between tests assemble
 * the home base with its resource HUD, the build list, the confirm dialogs and the upgrade dialog.
 * Most tests end by asserting Engine.exceptions is empty, so an exception logged anywhere along
 * the flow fails them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Purchasing;
using Xunit;

// The uiscene's screens: GUIController opens them, their buttons act on the player's profile.
public class ScreenTests : GameTest
{
    // Boots to GalaxyMapLoading; the uiscene's part is GUIController with the screens that addScreens puts under it.
    private static GameController bootWithScreens(Action<GameObject> addScreens)
    {
        // The callback runs when the boot loads the UI scene, so addScreens must finish wiring
        // every field before the screens are used.
        onScene("uiscene", () => uiScene(addScreens));
        GameController controller = boot();
        // Twenty frames let the boot load its scenes before the test reads GUIController.instance.
        frames(20);
        return controller;
    }

    [Fact]
    public void ScreenHostShowsHidesAndBringsTheResourcesScreen()
    {
        bootWithScreens(gui =>
        {
            screen<HomebaseScreenController>(gui, ScreenType.homebase);
            screen<ResourceHUDScreenController>(gui, ScreenType.resources);
            // Giving this dialog an Animator makes its hide animated. hideScreen then only starts
            // hiding, and the object stays active until the hide animation event arrives.
            CWScreen animated = screen<CWScreen>(gui, ScreenType.notEnoughQuantaDialog);
            animated.m_screenAnimator = animated.gameObject.AddComponent<Animator>();
        });
        GUIController gui = GUIController.instance;
        CWScreen dialog = gui.getScreenByType(ScreenType.notEnoughQuantaDialog);

        // showScreen returns the screen it showed. Showing the home base also brings up the
        // resources HUD, as the next two asserts expect.
        Assert.IsType<HomebaseScreenController>(gui.showScreen(ScreenType.homebase));
        Assert.True(gui.isActive(ScreenType.resources));
        Assert.True(gui.getScreenByType(ScreenType.resources).gameObject.activeSelf);

        // showScreenOnly hides every other screen, the HUD included.
        gui.showScreenOnly(ScreenType.notEnoughQuantaDialog);
        Assert.False(gui.getScreenByType(ScreenType.homebase).gameObject.activeSelf);
        Assert.False(gui.isActive(ScreenType.resources));
        Assert.True(dialog.isVisible());

        // Hiding makes the dialog invisible at once, but it is deactivated only by
        // hideAnimationFinished, which is sent by hand here.
        gui.hideScreen(ScreenType.notEnoughQuantaDialog);
        Assert.False(dialog.isVisible());
        Assert.True(dialog.gameObject.activeSelf);
        dialog.SendMessageUpwards("hideAnimationFinished"); // the Hide clip's animation event
        Assert.False(dialog.gameObject.activeSelf);

        gui.showScreen(ScreenType.homebase);
        gui.hideAllScreens();
        Assert.False(gui.isActive(ScreenType.homebase) || gui.isActive(ScreenType.resources));
        // A type for which no screen was added gives null rather than an exception.
        Assert.Null(gui.getScreenByType(ScreenType.leaderboard));
        Assert.Empty(Engine.exceptions);
    }

    /// <summary>
    /// Several tests show the home base, and it needs its achievements notification set and the
    /// resource HUD present.
    /// </summary>
    private static void homebaseAndHud(GameObject gui)
    {
        HomebaseScreenController home = screen<HomebaseScreenController>(gui, ScreenType.homebase);
        home.m_achievementsNotification = child(home.gameObject, "AchievementsButton").AddComponent<ButtonNotification>();
        resourceHud(gui);
    }

    /// <summary>
    /// Reads the text under the path bar + "/Amount" below the HUD, e.g. "Quanta Amount/Amount". A
    /// missing path makes Find return null and the call throw.
    /// </summary>
    private static string hudText(string bar)
    {
        return ResourceHUDScreenController.instance.transform.Find(bar + "/Amount").GetComponent<Text>().text;
    }

    [Fact]
    public void ResourceHudFollowsThePlayersResources()
    {
        bootWithScreens(resourceHud);
        Player player = PrefabSingleton<Player>.instance;
        int quanta = player.m_playerProfile.quanta;
        GUIController.instance.showScreen(ScreenType.resources);
        frames(1);
        Assert.Equal(quanta.ToString(), hudText("Quanta Amount"));
        // The iridium bar is shown exactly when the player has iridium storage.
        Assert.Equal(player.m_iridiumMaxStorage > 0, ResourceHUDScreenController.instance.transform.Find("Iridium Bar").gameObject.activeSelf);

        // With refresh set to false the HUD counts toward the new total over frames instead of
        // jumping to it.
        player.AddResource(new TransactionParams { quantaAmount = 500 });
        ResourceHUDScreenController.instance.setRefresh(false); // as the store, collect and reward buttons do
        frames(1);
        int shown = int.Parse(hudText("Quanta Amount"));
        // For example, with 100 quanta before, the first frame shows something from 101 to 599,
        // and after 150 more frames it shows exactly 600.
        Assert.InRange(shown, quanta + 1, quanta + 499);
        frames(150);
        Assert.Equal((quanta + 500).ToString(), hudText("Quanta Amount"));
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void EconomyConversionsFollowTheEconomySheet()
    {
        // Needs no screens: only the economy controller, loaded by the boot, is tested.
        boot();
        frames(20);
        EconomyController economy = Singleton<EconomyController>.instance;

        // Zero hours cost nothing, while a positive duration, however small, costs at least one
        // quanta.
        Assert.Equal(0, economy.hoursToQuanta(0));
        Assert.Equal(1, economy.hoursToQuanta(0.001f));
        Assert.Equal(161, economy.hoursToQuanta(16)); // 1 * 20.1472 * 16^0.7513 from the sheet (the script's own multiplier is 1.25)
        // timeToQuanta takes seconds: 16 × 3600 = 57600 seconds must give the same 161 as 16
        // hours.
        Assert.Equal(161, economy.timeToQuanta(16 * 3600));
        // The expected 49 is kept as a sum of three parts rather than a single figure.
        Assert.Equal(12 + 28 + 9, economy.resourcesToQuanta(new EconomyData { m_iridium = 1000, m_carbon = 1000, m_uranium = 200 }));
    }

    // The confirm dialog and the dialog it opens when the quanta are short.
    private static void confirmDialogs(GameObject gui)
    {
        confirmDialog(gui);
        screen<CWScreen>(gui, ScreenType.notEnoughQuantaDialog);
    }

    // The economy screen: a BuildTab per category (mines go with the economy buildings), its elements from the placeholder prefab.
    private static BuildScreen buildScreen(GameObject gui)
    {
        BuildScreen build = screen<BuildScreen>(gui, ScreenType.economy);
        foreach (eBuildCategory category in Enum.GetValues(typeof(eBuildCategory)))
        {
            // Mine gets no tab of its own because the Economy tab carries it. elements(screen,
            // Mine) therefore finds the Economy tab through hasCategory.
            if (category == eBuildCategory.Mine) continue;
            BuildTab tab = child(build.gameObject, category.ToString()).AddComponent<BuildTab>();
            tab.m_categories = category == eBuildCategory.Economy ? new[] { category, eBuildCategory.Mine } : new[] { category };
            tab.m_layoutGroup = child(tab.gameObject, "Content").transform;
            tab.m_elementPrefab = Resources.Load<GameObject>("Prefabs/GUI/BuildElement");
        }
        // The tabs are gathered only after all of them exist, inactive ones included, so m_tabs
        // matches the children just made.
        build.m_tabs = build.GetComponentsInChildren<BuildTab>(true);
        return build;
    }

    private static BuildElement[] elements(BuildScreen screen, eBuildCategory category)
    {
        // Picks the first tab whose categories include category and returns its elements, inactive
        // ones too. First throws if no tab has that category.
        return screen.m_tabs.First(tab => tab.hasCategory(category)).m_layoutGroup.GetComponentsInChildren<BuildElement>(true);
    }

    [Fact]
    public void BuildListHasATabPerCategoryWithTheCatalogsPricesAndLimits()
    {
        GameController game = bootToHomeBase(gui =>
        {
            buildScreen(gui);
            confirmDialogs(gui);
        });
        // bootToHomeBase ends with the home planet in play.
        Assert.Equal(GameController.StateID.Planet, game.state);
        BuildScreen screen = (BuildScreen)GUIController.instance.showScreen(ScreenType.economy);
        frames(1);
        GameData data = Singleton<GameData>.instance;
        // Sorting by name makes the check independent of the order in which the tab creates its
        // elements.
        Assert.Equal(new[] { "A_HQ", "A_Mine_carbon", "A_Mine_iridium", "A_Mine_uranium", "A_Warehouse" },
            elements(screen, eBuildCategory.Economy).Select(e => e.m_prefabTypeName).OrderBy(name => name));
        Assert.Empty(elements(screen, eBuildCategory.Weaponry)); // weaponries are only upgraded
        BuildElement laser = elements(screen, eBuildCategory.Defense).Single(e => e.m_prefabTypeName == "A_Laser");
        EconomyData price = data.getUpgradeRequirement("A_Laser", 1);
        Assert.Equal(price.m_iridium.ToString(), laser.m_iridiumAmount.text);
        // No laser is built yet, so the count is 0 against the catalog maximum for level 1.
        Assert.Equal("0 / " + data.getMaxAmount("A_Laser", 1), laser.m_currentAndMaxText.text);
        BuildElement pad = elements(screen, eBuildCategory.Support).Single(e => e.m_prefabTypeName == "A_Landing_pad");
        // The landing pads are already at their maximum of 2, so the element explains that the HQ
        // level caps it, with 2 filled into the term.
        Assert.Equal("2 / 2", pad.m_currentAndMaxText.text);
        Assert.Equal(string.Format(I2.Loc.LocalizationManager.GetTermTranslation("Build/_Common/Maxed Out for HQ Level"), 2), pad.m_upgradeNeededDescriptionText.text);
        BuildElement uraniumMine = elements(screen, eBuildCategory.Mine).Single(e => e.m_prefabTypeName == "A_Mine_uranium");
        // The uranium mine can't be built yet; its description names the HQ level 2 it needs.
        Assert.False(uraniumMine.isAvailable());
        Assert.Equal(string.Format(I2.Loc.LocalizationManager.GetTermTranslation("Build/_Common/Upgrade HQ"), 2), uraniumMine.m_upgradeNeededDescriptionText.text);

        // The laser goes on the playfield to be placed; its popup's buy button offers to buy the missing resources with quanta.
        screen.switchTab("Defense");
        // Clicking an element closes the build list, and two frames later the laser waits on the
        // playfield as m_aboutToBuy.
        laser.onClicked(false);
        Assert.False(screen.isVisible());
        frames(2);
        Building placed = BasicSingleton<Playfield>.instance.m_aboutToBuy;
        // Buying without enough resources opens the confirm dialog, listing the missing carbon and
        // their price in quanta.
        placed.GetComponentInChildren<BasicBuildingPopup>().onClickBuyButton();
        SmallCommonConfirmDialog dialog = (SmallCommonConfirmDialog)GUIController.instance.getScreenByType(ScreenType.confirmDialog);
        Assert.True(dialog.isVisible());
        Assert.Equal(price.m_carbon.ToString(), dialog.m_carbonText.text);
        int cost = price.getMissingResourcesInQuanta();
        Assert.Equal(cost.ToString(), dialog.m_costQuantaText.text);
        dialog.onBuyButton();
        // The player can't pay that price, so buying opens the not-enough-quanta dialog instead of
        // building.
        Assert.True(GUIController.instance.isActive(ScreenType.notEnoughQuantaDialog));

        // The purchase must take exactly cost. The expected 5 then also means the player had no
        // quanta left before this grant.
        PrefabSingleton<Player>.instance.AddResource(new TransactionParams { quantaAmount = cost + 5 });
        placed.GetComponentInChildren<BasicBuildingPopup>().onClickBuyButton();
        dialog.onBuyButton();
        Assert.Equal(5, PrefabSingleton<Player>.instance.m_playerProfile.quanta);
        // A successful buy places the laser at level 1 and counts it on the playfield.
        Assert.Equal(1, placed.m_level);
        Assert.Equal(1, BasicSingleton<Playfield>.instance.getBuildingAmount("A_Laser"));
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void QuantaStorePurchaseCreditsQuantaOnlyWhenPaid()
    {
        // no login scene on this path: the game starts the store controller itself
        bootToHomeBase(gui =>
        {
            resourceHud(gui);
            QuantaStoreScreen store = screen<QuantaStoreScreen>(gui, ScreenType.quantaStore);
            store.m_elementHolder = child(store.gameObject, "Elements").transform;
            store.m_elementPrefab = Resources.Load<GameObject>("Prefabs/GUI/QuantaStoreElement");
        });
        GUIController.instance.showScreen(ScreenType.resources);
        QuantaStoreScreen screen = (QuantaStoreScreen)GUIController.instance.showScreen(ScreenType.quantaStore);
        QuantaStoreElement[] packs = screen.m_elementHolder.GetComponentsInChildren<QuantaStoreElement>();
        // There is one element per pack amount, in the same order as getQuantaPackAmounts, and
        // each has a title.
        Assert.NotEmpty(packs[0].m_titleText.text);
        Assert.Equal(Singleton<GameData>.instance.getQuantaPackAmounts().Select(amount => amount.ToString()), packs.Select(pack => pack.m_amountText.text));
        PlayerProfileData profile = PrefabSingleton<Player>.instance.m_playerProfile;
        int quanta = profile.quanta;

        // Without a paid purchase, clicking a pack leaves the quanta unchanged.
        packs[1].onClick();
        Assert.Equal(quanta, profile.quanta);

        // TestPayNextPurchase lets the next purchase succeed. The pack's amount is credited and
        // the store closes.
        StandardPurchasingModule.TestPayNextPurchase();
        packs[1].onClick();
        Assert.Equal(quanta + Singleton<GameData>.instance.getQuantaPackAmounts()[1], profile.quanta);
        Assert.False(screen.isVisible());
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void AchievementLevelsUnlockWithProgressAndTheirRewardIsClaimedOnce()
    {
        bootToHomeBase(gui =>
        {
            homebaseAndHud(gui);
            AchievementScreenController achievements = screen<AchievementScreenController>(gui, ScreenType.achievements);
            achievements.m_LayoutGroup = child(achievements.gameObject, "Elements").transform;
            achievements.m_ElementPrefab = Resources.Load<GameObject>("Prefabs/GUI/AchievementElement");
        });
        // The player is logged in before the achievement is read, so its progress is the logged-in
        // profile's.
        logIn("Me", 7);
        HomebaseScreenController homebase = (HomebaseScreenController)GUIController.instance.showScreen(ScreenType.homebase);
        PlayerProfileData profile = PrefabSingleton<Player>.instance.m_playerProfile;
        AchievementData medalOfHonor = PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.MedalOfHonor);
        AchievementLevel[] levels = medalOfHonor.m_Settings.Levels;

        // Reaching the second level's goal puts the achievement at level 2, with its reward
        // waiting.
        profile.medals = levels[1].Goal; // won in battles
        Assert.Equal(2, medalOfHonor.GetCurrentLevel());
        Assert.True(medalOfHonor.HasRewardAvailable());

        homebase.onAchievementsButton();
        frames(1);
        AchievementElement element = GUIController.instance.getScreenByType(ScreenType.achievements).GetComponentsInChildren<AchievementElement>()
            .Single(e => e.m_Achievement == eAchievements.MedalOfHonor);
        // The element offers the rewards of both reached levels together; for example, rewards of
        // 10 and 20 show 30.
        int reward = levels[0].Reward + levels[1].Reward;
        Assert.Equal(reward.ToString(), element.m_RewardAmount2.text);
        Assert.NotEmpty(element.m_Title.text);
        Assert.True(element.m_ClaimReward.gameObject.activeSelf);
        int quanta = profile.quanta;

        // The second claim finds nothing left, so the quanta rise by reward only once and the
        // claim button hides.
        element.OnClaimRewards();
        element.OnClaimRewards();
        Assert.Equal(quanta + reward, profile.quanta);
        Assert.False(element.m_ClaimReward.gameObject.activeSelf);
        Assert.False(medalOfHonor.HasRewardAvailable());
        Assert.Empty(Engine.exceptions);
    }

    // Another player of the title: registered (his profile stored in DynamoDB), then signed in to PlayFab on his device (the new account
    // gets his "uid"); his game uploads the medals statistic.
    private static void registerPlayer(string name, int medals)
    {
        logIn(name, register(name));
        // The rvp statistic is uploaded as 100000 + medals. The leaderboard test expects 40 in the
        // row for an upload of 100040, so the rows show it without that offset.
        Singleton<Playfab>.instance.UpdateUserStats(new Dictionary<string, int> { { "rvp", 100000 + medals } });
        frames(2);
    }

    // The leaderboard screen: its tabs' toggles and lists, the row and loading sign prefabs.
    private static void leaderboardScreen(GameObject gui)
    {
        LeaderboardScreenController board = screen<LeaderboardScreenController>(gui, ScreenType.leaderboard);
        board.m_elementPrefab = Resources.Load<GameObject>("Prefabs/GUI/LeaderboardElement");
        board.m_loadingSignPrefab = Resources.Load<GameObject>("Prefabs/GUI/LoadingSign");
        board.m_globalGroup = child(board.gameObject, "Global").AddComponent<GridLayoutGroup>();
        board.m_friendGroup = child(board.gameObject, "Friends").AddComponent<GridLayoutGroup>();
        // Global is the first toggle and Friends the second.
        board.m_toggle = new[] { child(board.gameObject, "Global Tab").AddComponent<Toggle>(), child(board.gameObject, "Friends Tab").AddComponent<Toggle>() };
    }

    // A list's rows: position, name and medals.
    private static string[] rows(LayoutGroup list)
    {
        // Each row is joined with single spaces, e.g. "1 Name 40" for position 1 with 40 medals.
        return list.GetComponentsInChildren<LeaderboardElement>().Select(e => e.m_orderText.text + " " + e.m_titleText.text + " " + e.m_medalsAmountText.text).ToArray();
    }

    [Fact]
    public void LeaderboardScreenListsThePlayersByTheirUploadedMedalsWithTheirNames()
    {
        bootToHomeBase(gui => { homebaseAndHud(gui); leaderboardScreen(gui); });
        registerPlayer("Alice", 40);
        registerPlayer("Bob", 10);
        // This player is registered and logged in last, so the session continues as this player
        // when the board opens.
        registerPlayer("Me", 0);
        PrefabSingleton<Player>.instance.m_playerProfile.medals = 25; // uploads the medals statistic
        frames(3);

        ((HomebaseScreenController)GUIController.instance.getScreenByType(ScreenType.homebase)).onLeaderboardButton();
        frames(10);
        // The global list orders the uploads by medals, highest first: 40, 25, 10.
        Assert.Equal(new[] { "1 Alice 40", "2 Me 25", "3 Bob 10" }, rows(LeaderboardScreenController.instance.m_globalGroup));
        // The friends list holds only the current player.
        Assert.Equal(new[] { "1 Me 25" }, rows(LeaderboardScreenController.instance.m_friendGroup));
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void VisitingARivalsBaseScoutsItAndTheHomeButtonReturns()
    {
        // The galaxy map scene with its controller (found once the map has shown): arriving home marks the home area discovered.
        Singleton<StoryController>.instance.InTutorialHack = StoryController.eTutorialStates.NotInTutorial;
        onScene("uiscene", () => uiScene(gui => { homebaseAndHud(gui); scoutScreen(gui); new GameObject("InputManager").AddComponent<InputManager>(); }));
        // The map has two areas; the second, with ID 1, holds the Home planet at index 0.
        onScene("galaxymap", () => galaxyMapScene(root => new List<GalaxyMapArea> { new GalaxyMapArea(), new GalaxyMapArea { ID = 1, planet_list = { planet(root, "Home", 0).gameObject } } }));
        onScene("planet", () => planetScene());
        GameController controller = boot(useAmazonCloud: true);
        // The loop waits up to 20 frames and stops as soon as the boot reaches Login.
        for (int i = 0; i < 20 && controller.state != GameController.StateID.Login; i++) frames(1);
        uint rival = register("Rival", 1);
        uint me = register("Me");
        // The id is stored before logging in so the boot can carry on. The next loop then waits up
        // to 60 frames for the home planet.
        Player.storePlayerID(me);
        logIn("Me", me);
        for (int i = 0; i < 60 && controller.state != GameController.StateID.Planet; i++) frames(1);
        controller.goToGalaxyMap(false); // the player has looked at his map and come home
        frames(1);
        controller.goToHomeBase();
        frames(30);

        // Visiting takes 30 frames to load the rival's base. The active planet becomes a
        // VisitPlanet in scout mode, showing the scout screen and the rival's T_HQ.
        Singleton<Playfab>.instance.VisitHomebase(new GalaxyData.Opponent { opponentId = rival }, GameController.ScoutFrom.HomeBase); // a row's visit button
        frames(30);
        Assert.Equal(GameController.StateID.Planet, controller.state);
        Assert.IsType<VisitPlanet>(controller.activePlanet);
        Assert.Equal(PlayfieldPlayerController.Mode.Scout, PlayfieldPlayerController.instance.mode);
        Assert.True(GUIController.instance.isActive(ScreenType.scout));
        Assert.Contains(Playfield.instance.buildings, b => b.typeName == "T_HQ");

        // The visit was started from the home base, so the home button returns there rather than
        // to the map.
        ScoutScreenController.instance.onMapButton(); // its home button: scouted from the home base
        frames(30);
        // Back home, the home base is again the active planet with its A_HQ, and the home base
        // screen is shown.
        Assert.Same(Singleton<PlanetController>.instance.Homebase, controller.activePlanet);
        Assert.Contains(Playfield.instance.buildings, b => b.typeName == "A_HQ");
        Assert.True(GUIController.instance.isActive(ScreenType.homebase));
        Assert.Empty(Engine.exceptions);
    }

    private static Text localized(GameObject parent, string name, string term)
    {
        // Gives the label a Localize component set to term. An empty term is for labels whose term
        // the screen sets itself.
        Text label = text(parent, name);
        label.gameObject.AddComponent<I2.Loc.Localize>().mTerm = term;
        return label;
    }

    private static SlidingToggle slidingToggle(GameObject parent, string name)
    {
        // The slider is assigned by its field name so the toggle has a slider to drive.
        SlidingToggle toggle = child(parent, name).AddComponent<SlidingToggle>();
        set(toggle, "m_slider", child(toggle.gameObject, "Slider").AddComponent<Slider>());
        return toggle;
    }

    [Fact]
    public void SettingsToggleSoundAndMusicAndChangeTheLanguage()
    {
        bootToHomeBase(gui =>
        {
            homebaseAndHud(gui);
            SettingsScreen settings = screen<SettingsScreen>(gui, ScreenType.settings);
            // The settings fields are filled by name before activation, so the screen finds every
            // part it reads.
            GameObject go = settings.gameObject;
            set(settings, "m_musicToggle", slidingToggle(go, "Music"));
            set(settings, "m_soundToggle", slidingToggle(go, "Sound"));
            set(settings, "m_languagesHolder", child(go, "Languages").transform);
            set(settings, "m_languagePrefab", Resources.Load<GameObject>("Prefabs/GUI/LanguageElement"));
            set(settings, "m_languageDropdown", child(go, "Dropdown").AddComponent<Animator>());
            set(settings, "m_currentLanguage", localized(go, "CurrentLanguage", "").GetComponent<I2.Loc.Localize>());
            set(settings, "m_facebookButtonText", localized(go, "Facebook", "").GetComponent<I2.Loc.Localize>());
            set(settings, "m_playerIdText", localized(go, "PlayerId", "Loading screen/PlayerId"));
            CWScreen confirm = screen<CWScreen>(gui, ScreenType.languageConfirm);
            // The confirm window's single element is localized through the German language-name
            // term, so it shows the name of the chosen language.
            confirm.gameObject.AddComponent<ShowLanguageConfirm>().confirmWindowElements = new[] { localized(confirm.gameObject, "Language", "Settings/Language selector/Language name/German") };
        });
        HomebaseScreenController homebase = (HomebaseScreenController)GUIController.instance.showScreen(ScreenType.homebase);

        homebase.onSettingsButton();
        SettingsScreen screen = (SettingsScreen)GUIController.instance.getScreenByType(ScreenType.settings);
        Transform languages = get<Transform>(screen, "m_languagesHolder");
        // The language list shows each language under its own name, English first.
        Assert.Equal(new[] { "English", "Deutsch" }, languages.GetComponentsInChildren<Text>().Select(name => name.text));
        SlidingToggle sound = get<SlidingToggle>(screen, "m_soundToggle");
        Assert.True(sound.isOn);

        // Turning the sound off mutes the mixer.
        sound.isOn = false; // pressed
        Assert.True(DarkTonic.MasterAudio.PersistentAudioSettings.MixerMuted);
        // The music setting stays unset, null rather than false, until the music toggle itself is
        // pressed.
        Assert.Null(DarkTonic.MasterAudio.PersistentAudioSettings.MusicMuted);
        get<SlidingToggle>(screen, "m_musicToggle").isOn = false;
        Assert.True(DarkTonic.MasterAudio.PersistentAudioSettings.MusicMuted);

        ShowLanguageConfirm confirm = GUIController.instance.getScreenByType(ScreenType.languageConfirm).GetComponent<ShowLanguageConfirm>();
        // Asking to switch hides the settings and shows the confirm window with the language named
        // in that language.
        confirm.prepareScreenAndShow("German");
        Assert.False(screen.isVisible());
        Assert.Equal("Deutsch", confirm.confirmWindowElements[0].text);
        // Confirming switches the language. Reopening the settings shows the Facebook button in
        // German, with one of two labels depending on whether Facebook is connected.
        confirm.languageConfirmed();
        Assert.Equal("German", I2.Loc.LocalizationManager.CurrentLanguage);
        homebase.onSettingsButton();
        Text facebook = get<I2.Loc.Localize>(screen, "m_facebookButtonText").GetComponent<Text>();
        Assert.Contains(facebook.text, new[] { "Verbunden", "Verbinden" });

        // The first language row, English per the list above, switches back at once, and the
        // labels follow.
        languages.GetChild(0).GetComponent<ShowLanguageConfirm>().onLanguageButtonClicked(); // English
        Assert.Equal("English", I2.Loc.LocalizationManager.CurrentLanguage);
        Assert.Contains(facebook.text, new[] { "Connected", "Connect" });
        Assert.Equal("English", get<I2.Loc.Localize>(screen, "m_currentLanguage").GetComponent<Text>().text);
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void RankUpAndDownAsMedalsCrossTheRankingThresholds()
    {
        bootToHomeBase(gui =>
        {
            homebaseAndHud(gui);
            RankUpScreen rankUp = screen<RankUpScreen>(gui, ScreenType.rankUp);
            // The rank-up screen's images, texts and the groups shown for promotion, demotion and
            // first promotion are set by field name.
            GameObject go = rankUp.gameObject;
            set(rankUp, "m_previousRankImages", new[] { child(go, "PreviousRank").AddComponent<Image>() });
            set(rankUp, "m_newRankImages", new[] { child(go, "NewRank").AddComponent<Image>() });
            set(rankUp, "m_newRankDescriptionTexts", new[] { text(go, "RankName") });
            set(rankUp, "m_rewardQuantaText", text(go, "Reward"));
            set(rankUp, "m_showOnPromotionOnly", new[] { child(go, "Promoted") });
            set(rankUp, "m_showOnDemotionOnly", new[] { child(go, "Demoted") });
            set(rankUp, "m_showOnFirstPromotionOnly", new[] { child(go, "Collect") });
            set(rankUp, "m_showOnNonFirstPromotionOnly", new GameObject[0]);
        });
        logIn("Me", 7);
        Player player = PrefabSingleton<Player>.instance;
        PlayerProfileData profile = player.m_playerProfile;
        GameData.RankingInfo[] rankings = Singleton<GameData>.instance.m_Rankings;
        // A fresh profile starts at rank 0.
        Assert.Equal(0, profile.currentRank);
        GameData.RankingInfo first = rankings[1], second = rankings[2];
        // The added XP is the minimum for the second rank's player level, so the player's level
        // doesn't stop the medal thresholds below from applying.
        player.addXp(Singleton<GameData>.instance.m_xpLevels[(int)second.PlayerLevel].m_minimumXp);
        RankUpScreen screen = (RankUpScreen)GUIController.instance.getScreenByType(ScreenType.rankUp);

        // Reaching the first rank's medals promotes to rank 1 and opens the screen. It shows the
        // collect group for a first promotion and the rank's reward.
        profile.medals = (int)first.Medals;
        Assert.Equal(1, profile.currentRank);
        Assert.True(screen.isVisible());
        Assert.True(screen.transform.Find("Collect").gameObject.activeSelf);
        Assert.Equal(first.Reward.ToString(), screen.transform.Find("Reward").GetComponent<Text>().text);
        Assert.NotEmpty(screen.transform.Find("RankName").GetComponent<Text>().text);
        int quanta = profile.quanta;
        // Continuing pays the reward and, within 30 frames, closes the screen.
        screen.onContinueButton();
        frames(30);
        Assert.Equal(quanta + (int)first.Reward, profile.quanta);
        Assert.False(screen.isVisible());

        profile.medals = (int)second.Medals;
        Assert.Equal(2, profile.currentRank);
        screen.onContinueButton();
        frames(30);
        // Demotion lags behind the threshold: with Medals 100 and Demotion 20, 80 medals keep rank
        // 2 and 79 drop to rank 1.
        profile.medals = (int)(second.Medals - second.Demotion);
        Assert.Equal(2, profile.currentRank);
        profile.medals = (int)(second.Medals - second.Demotion) - 1;
        Assert.Equal(1, profile.currentRank);
        Assert.True(screen.isVisible());
        // On a demotion the screen shows the demoted group and hides the collect group.
        Assert.True(screen.transform.Find("Demoted").gameObject.activeSelf);
        Assert.False(screen.transform.Find("Collect").gameObject.activeSelf);
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void InboxShowsItsMessageUnreadUntilClosed()
    {
        bootToHomeBase(gui =>
        {
            homebaseAndHud(gui);
            InboxScreenController inbox = screen<InboxScreenController>(gui, ScreenType.inbox);
            inbox.m_elementsHolder = child(inbox.gameObject, "Messages").transform;
            inbox.m_elementPrefab = Resources.Load<GameObject>("Prefabs/GUI/InboxElement");
            // The inbox button is added under the home base screen's object, which is found by its
            // name, homebase.
            inbox.m_buttonNotification = child(gui.transform.Find("homebase").gameObject, "InboxButton").AddComponent<ButtonNotification>();
            inbox.m_buttonNotification.m_numberText = text(inbox.m_buttonNotification.gameObject, "Number");
        });
        HomebaseScreenController homebase = (HomebaseScreenController)GUIController.instance.showScreen(ScreenType.homebase);
        frames(1);
        InboxScreenController inbox = (InboxScreenController)GUIController.instance.getScreenByType(ScreenType.inbox);
        Assert.Equal("1", inbox.m_buttonNotification.m_numberText.text); // the home base asks for the messages

        homebase.onInboxButton();
        InboxElement message = inbox.m_elementsHolder.GetComponentsInChildren<InboxElement>().Single();
        // The single message opens unread, and its date takes the unread colour.
        Assert.False(message.m_inboxMessage.m_read);
        Assert.NotEmpty(message.m_titleText.text);
        Assert.Equal(message.m_unreadColor, message.m_dateText.color);

        // Closing the inbox marks the message read, so the counter drops to 0.
        GUIController.instance.hideScreen(ScreenType.inbox);
        Assert.Equal("0", inbox.m_buttonNotification.m_numberText.text);
        // The read state survives a new query, so the counter stays at 0.
        inbox.queryMessages(); // the next visit of the home base
        Assert.Equal("0", inbox.m_buttonNotification.m_numberText.text);
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void LostConnectionShowsTheNetworkErrorScreen()
    {
        GameController game = bootWithScreens(gui =>
        {
            NetworkErrorScreen error = screen<NetworkErrorScreen>(gui, ScreenType.networkError);
            error.m_titleText = text(error.gameObject, "Title");
        });

        Singleton<Playfab>.instance.UploadMedals(); // PlayFab answers 401: this game never logged in
        frames(3);
        // Three frames let the failed call reach the controller. The controller enters
        // NetworkError and shows the screen with its connection-lost title.
        Assert.Equal(GameController.StateID.NetworkError, game.state);
        NetworkErrorScreen screen = (NetworkErrorScreen)GUIController.instance.getScreenByType(ScreenType.networkError);
        Assert.True(screen.isVisible());
        Assert.Equal(I2.Loc.LocalizationManager.GetTermTranslation("Other/Connection Lost"), screen.m_titleText.text);

        // Closing the network error screen asks the engine to quit.
        screen.onCloseButton();
        Assert.True(Engine.quitRequested);
    }

    [Fact]
    public void LoginFromAnotherDeviceEndsTheGameWithTheLoadingScreenMessage()
    {
        bootToHomeBase(gui => { });

        // Two frames after the game is terminated, the loading screen's message window is active
        // with the matching title term.
        GameController.TerminateGame("Logged in from another device");
        frames(2);
        Assert.True(get<GameObject>(LoadingScreen.instance, "m_messageWindow").activeSelf);
        // The title is compared ignoring case, so a title shown in upper case still matches.
        Assert.Equal(I2.Loc.LocalizationManager.GetTermTranslation("Loading screen/LoggedInFromOtherDevice/Title"),
            get<Text>(LoadingScreen.instance, "m_messageTitleText").text, ignoreCase: true);
    }

    [Fact]
    public void SystemMessagesShowOutsideBattleAndFadeOut()
    {
        bootToHomeBase(gui =>
        {
            SystemMessages messages = screen<SystemMessages>(gui, ScreenType.systemMessages);
            // Messages are created from the prefab under messageHolder, so that holder's child
            // count is the number of messages on screen.
            messages.liveServersText = child(messages.gameObject, "LiveServers");
            messages.messageHolder = child(messages.gameObject, "Messages");
            messages.messagePrefab = Resources.Load<GameObject>("Prefabs/GUI/SystemMessage");
        });
        GameObject holder = ((SystemMessages)GUIController.instance.getScreenByType(ScreenType.systemMessages)).messageHolder;

        SystemMessages.enableMessages(SystemMessages.Location.EvenInBattle); // as a battle does
        // Adding 10 more iridium than can be stored causes an overflow, but messages limited to
        // battle don't show it.
        PrefabSingleton<Player>.instance.AddResource(new TransactionParams { iridiumAmount = PrefabSingleton<Player>.instance.m_iridiumMaxStorage + 10 });
        frames(1);
        Assert.Equal(0, holder.transform.childCount);

        // Allowing messages outside battle brings the held overflow message up on the next frame.
        SystemMessages.enableMessages(SystemMessages.Location.NonBattle);
        frames(1);
        Text message = holder.GetComponentInChildren<Text>();
        // The message shows its term in upper case.
        Assert.Equal(I2.Loc.LocalizationManager.GetTermTranslation("Home Base/Overflow Iridium").ToUpperInvariant(), message.text);
        // After 360 frames the message has faded out and its object is gone from the holder.
        frames(30 * 12);
        Assert.Equal(0, holder.transform.childCount);
        Assert.Empty(Engine.exceptions);
    }

    // A purchase spends quanta: the analytics stand-in gets the event and the player's totals.
    private static IDictionary<string, object> spendQuanta(int amount)
    {
        // Adding and then removing the same amount leaves the balance unchanged but records the
        // spending.
        PrefabSingleton<Player>.instance.AddResource(new TransactionParams { quantaAmount = amount });
        PrefabSingleton<Player>.instance.AddResource(new TransactionParams { quantaAmount = -amount });
        // The last tracked event must be the purchase, with its amount as a long.
        KeyValuePair<string, IDictionary<string, object>> tracked = Amplitude.Instance.events.Last();
        Assert.Equal("Purchase item", tracked.Key);
        Assert.Equal((long)amount, tracked.Value["Quanta Amount"]);
        return Amplitude.Instance.userProperties;
    }

    [Fact]
    public void GameStatsCountersSurviveARestartAndReachTheAnalytics()
    {
        // Analytics events pile up across the run, so Register events are counted against the
        // number seen before this boot.
        int registered = Amplitude.Instance.events.Count(e => e.Key == "Register");
        bootToHomeBase(homebaseAndHud);
        Assert.Equal(registered + 1, Amplitude.Instance.events.Count(e => e.Key == "Register")); // the first session registers the player
        // The first session has spent 40 quanta.
        IDictionary<string, object> totals = spendQuanta(40);
        Assert.Equal(1L, totals["Total number of sessions"]);
        Assert.Equal(40L, totals["Total quanta spent in game"]);

        // Quitting before the restart lets the counters be kept for the next session.
        Engine.Quit(); // the player closes the game and starts it again
        restart();
        // The second session adds one to the sessions and 10 to the spending: 2 sessions and 40 +
        // 10 = 50 quanta.
        bootToHomeBase(homebaseAndHud);
        totals = spendQuanta(10);
        Assert.Equal(2L, totals["Total number of sessions"]);
        Assert.Equal(50L, totals["Total quanta spent in game"]);
        // The player already exists on the second start, so no new Register event appears.
        Assert.Equal(registered + 1, Amplitude.Instance.events.Count(e => e.Key == "Register"));
        Assert.Empty(Engine.exceptions);
    }

    // The upgrade dialog: its unit info part lists rows from the UnitInfoRow placeholder prefab.
    private static void upgradeDialog(GameObject gui)
    {
        BuildingUpgradeDialog dialog = screen<BuildingUpgradeDialog>(gui, ScreenType.buildingUpgrade);
        GameObject go = dialog.gameObject;
        // The unit info part sits on the same object as the dialog, which is where the test looks
        // it up with GetComponent.
        UnitInfoDialog info = go.AddComponent<UnitInfoDialog>();
        info.m_titleText = text(go, "Title");
        info.m_levelText = text(go, "Level");
        info.m_unitDescriptionLongText = text(go, "Description");
        info.m_infoHolder = child(go, "Rows").transform;
        info.m_infoRowPrefab = Resources.Load<GameObject>("Prefabs/GUI/UnitInfoRow");
        dialog.m_unlocksHolder = child(go, "Unlocks").transform;
        dialog.m_infoDescriptionPanel = child(go, "InfoPanel");
        dialog.m_requirementsMetPanel = child(go, "RequirementsMet");
        dialog.m_requirementsNeededPanel = child(go, "RequirementsNeeded");
        dialog.m_setModeFromInfoToUpgradeButton = child(go, "ToUpgrade");
        dialog.m_instantQuantaText = text(dialog.m_requirementsMetPanel, "Instant");
        dialog.m_requiredIridiumText = text(dialog.m_requiredIridiumLabel = child(dialog.m_requirementsMetPanel, "Iridium"), "Amount");
        dialog.m_requiredCarbonText = text(dialog.m_requiredCarbonLabel = child(dialog.m_requirementsMetPanel, "Carbon"), "Amount");
        dialog.m_requiredUraniumText = text(dialog.m_requiredUraniumLabel = child(dialog.m_requirementsMetPanel, "Uranium"), "Amount");
        dialog.m_upgradeTimeText = text(dialog.m_requirementsMetPanel, "Time");
        // A single EnabledDisabledGraphic serves all four requirement fields.
        dialog.m_requiredQuantaEnableDisabler = dialog.m_requiredIridiumEnableDisabler = dialog.m_requiredCarbonEnableDisabler = dialog.m_requiredUraniumEnableDisabler = new EnabledDisabledGraphic();
    }

    [Fact]
    public void UnitInfoFromTheBuildListShowsTheSheetsRowsInTheUpgradeDialog()
    {
        bootToHomeBase(gui =>
        {
            buildScreen(gui);
            upgradeDialog(gui);
        });
        BuildScreen screen = (BuildScreen)GUIController.instance.showScreen(ScreenType.economy);
        frames(1);

        // Asking for the unit's info opens the upgrade dialog in info mode with the unit's rows.
        elements(screen, eBuildCategory.Infantry).Single(e => e.m_prefabTypeName == "A_Raider_unit").onInfoClicked();
        BuildingUpgradeDialog dialog = (BuildingUpgradeDialog)GUIController.instance.getScreenByType(ScreenType.buildingUpgrade);
        Assert.True(dialog.isVisible());
        UnitInfoRow[] rows = dialog.GetComponent<UnitInfoDialog>().m_infoHolder.GetComponentsInChildren<UnitInfoRow>();
        GameData data = Singleton<GameData>.instance;
        // The first two rows are the unit's HP and DPS at level 1, read from the sheet.
        Assert.Equal(new[] { data.getParamInt("A_Raider_unit", "HP", 1, 0), data.getParamInt("A_Raider_unit", "DPS", 1, 0) }.Select(value => value.ToString()),
            rows.Take(2).Select(row => row.m_valueTextWhenSlider.text));
        Assert.Equal(data.getParamInt("A_Raider_unit", "HP", -1, 0), rows[0].m_currentSlider.maxValue); // the bar runs to the last level's value
        // One row shows the unit's iridium build cost.
        Assert.Contains(rows, row => row.m_valueTextWhenSlider.text == data.getBuildRequirement("A_Raider_unit", 1).m_iridium.ToString());
        Assert.True(dialog.m_infoDescriptionPanel.activeSelf);

        // Switching to upgrade mode hides the info description.
        dialog.onSwitchToUpgradeButtonClicked();
        Assert.False(dialog.m_infoDescriptionPanel.activeSelf);
        // The requirements-met panel is shown exactly when the level 2 upgrade requirement is
        // fulfilled.
        Assert.Equal(data.getUpgradeRequirement("A_Raider_unit", 2).isFulfilled(0), dialog.m_requirementsMetPanel.activeSelf);
        Assert.Empty(Engine.exceptions);
    }

    // Tapping a building selects it and attaches the big popup to it.
    private static EnhancedBuildingPopup select(Building building)
    {
        BasicSingleton<PlayfieldPlayerController>.instance.selectBuilding(building, false);
        return EnhancedBuildingPopup.instance;
    }

    [Fact]
    public void ConfirmDialogRushesReclaimsAndRemovesNature()
    {
        bootToHomeBase(gui =>
        {
            homebaseAndHud(gui);
            buildScreen(gui);
            confirmDialogs(gui);
        });
        Player player = PrefabSingleton<Player>.instance;
        // The player gets enough resources that the laser is paid directly, with no confirm
        // dialog.
        player.AddResource(new TransactionParams { iridiumAmount = 2000, carbonAmount = 2000, quantaAmount = 500 });
        SmallCommonConfirmDialog dialog = (SmallCommonConfirmDialog)GUIController.instance.getScreenByType(ScreenType.confirmDialog);
        BuildScreen screen = (BuildScreen)GUIController.instance.showScreen(ScreenType.economy);
        frames(1);
        screen.switchTab("Defense");
        elements(screen, eBuildCategory.Defense).Single(e => e.m_prefabTypeName == "A_Laser").onClicked(true);
        frames(2);
        Building laser = BasicSingleton<Playfield>.instance.m_aboutToBuy;
        laser.GetComponentInChildren<BasicBuildingPopup>().onClickBuyButton(); // paid from the player's resources: construction starts
        Assert.Equal(Building.eUpgradeProcessType.SelfUpgrade, laser.m_upgradeTypeInProgess);

        // Reclaim: cancelling the construction asks first.
        select(laser).onClickCancelUpgradeButton();
        // Cancelling a construction first asks for confirmation, with a description.
        Assert.True(dialog.isVisible());
        Assert.NotEmpty(dialog.m_descriptionText.text);
        // Declining leaves the construction running.
        dialog.onCancelButton();
        Assert.Equal(Building.eUpgradeProcessType.SelfUpgrade, laser.m_upgradeTypeInProgess);

        // Rush: finishing the construction now costs quanta.
        int quanta = player.m_playerProfile.quanta;
        select(laser).onClickRushButton();
        // The rush price is read from the dialog, and buying subtracts exactly that amount.
        int rush = int.Parse(dialog.m_costQuantaText.text);
        Assert.True(rush > 0);
        dialog.onBuyButton();
        // After the rush, no upgrade is in progress.
        Assert.Equal(quanta - rush, player.m_playerProfile.quanta);
        Assert.Equal(Building.eUpgradeProcessType.None, laser.m_upgradeTypeInProgess);

        // Remove nature: a rock's removal cost and the resources it gives back.
        Building rock = BasicSingleton<Playfield>.instance.buildings.First(b => b.typeName == "Rock");
        // The remove cost shown is the rock's own iridium figure.
        select(rock).onClickRemoveTerrainButton();
        Assert.Equal(rock.m_upgradeEconomy.m_iridium.ToString(), dialog.m_removeCostText.text);
        // One frame after the removal the rock is no longer among the playfield's buildings.
        dialog.onRemoveButton();
        frames(1);
        Assert.DoesNotContain(rock, BasicSingleton<Playfield>.instance.buildings);
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void ConfirmDialogListsTheTroopsToReinforceAndReinforcesThem()
    {
        bootToHomeBase(gui =>
        {
            homebaseAndHud(gui);
            // The troop panel goes under the home base screen object, and its reinforce button
            // calls onClick(false) as a tap would.
            TroopInstantUpgrade troops = child(gui.transform.Find("homebase").gameObject, "Troops").AddComponent<TroopInstantUpgrade>();
            troops.m_reinforceButton = child(troops.gameObject, "Reinforce").AddComponent<Button>();
            troops.m_reinforceButton.onClick.AddListener(() => troops.onClick(false));
            confirmDialogs(gui);
            SmallCommonConfirmDialog dialog = gui.GetComponentInChildren<SmallCommonConfirmDialog>(true);
            dialog.m_reinforceUnitsHolder = child(dialog.gameObject, "Units");
            dialog.m_reinforceCostText = text(dialog.gameObject, "ReinforceCost");
            GameObject templates = child(dialog.gameObject, "Templates");
            // The unit template stays inactive outside the units holder, so the only unit element
            // found under the holder is the one the dialog lists.
            templates.SetActive(false);
            AttackingUnitElement unit = (dialog.m_reinforceUnitsPrefab = child(templates, "Unit")).AddComponent<AttackingUnitElement>();
            unit.m_unitIcon = child(unit.gameObject, "Icon").AddComponent<Image>();
            unit.m_amountText = text(unit.gameObject, "Amount");
        });
        Player player = PrefabSingleton<Player>.instance;
        player.AddResource(new TransactionParams { iridiumAmount = 1000 });
        Troop troop = BasicSingleton<Playfield>.instance.buildings.First(b => b.typeName == "A_Landing_pad").m_landingPadComponent.m_troop;
        troop.newTroop("A_Raider_unit");
        // With one unit left, missing is the maximum minus 1, and the cost is missing times one
        // unit's iridium: a maximum of 5 at 50 iridium gives 4 × 50 = 200.
        troop.m_unitCount = 1; // the rest fell in a battle
        int missing = troop.getMaxUnitCount() - 1, iridium = player.m_playerProfile.iridium;
        int cost = missing * Singleton<GameData>.instance.getBuildRequirement("A_Raider_unit", 1).m_iridium;
        TroopInstantUpgrade troopButtons = HomebaseScreenController.instance.GetComponentInChildren<TroopInstantUpgrade>();
        // After an update is requested and a frame passes, the reinforce button shows because
        // units are missing.
        troopButtons.requestUpdate();
        frames(1);
        Assert.True(troopButtons.m_reinforceButton.gameObject.activeSelf);

        troopButtons.m_reinforceButton.onClick.Invoke();
        SmallCommonConfirmDialog dialog = (SmallCommonConfirmDialog)GUIController.instance.getScreenByType(ScreenType.confirmDialog);
        Assert.True(dialog.isVisible());
        // The dialog lists the troop's single unit type with the missing count and the total cost.
        AttackingUnitElement listed = dialog.m_reinforceUnitsHolder.GetComponentsInChildren<AttackingUnitElement>().Single();
        Assert.Equal(missing.ToString(), listed.m_amountText.text);
        Assert.Equal(cost.ToString(), dialog.m_reinforceCostText.text);

        dialog.onStopButtonClicked(); // the dialog's reinforce button goes ahead with the reinforcement
        // Reinforcing starts loading the troop and takes the cost from the iridium.
        Assert.True(troop.isLoading());
        Assert.Equal(iridium - cost, player.m_playerProfile.iridium);
        // One frame later the reinforce button hides, since nothing is left to reinforce.
        frames(1);
        Assert.False(troopButtons.m_reinforceButton.gameObject.activeSelf);
        Assert.Empty(Engine.exceptions);
    }
}
