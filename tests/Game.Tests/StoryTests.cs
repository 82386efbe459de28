using System;
using System.Linq;
using System.Reflection;
using Amazon.DynamoDBv2.Model;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

// The tutorial: StoryController walks the STORYLINE sheet on the home base, with the uiscene's screens the story uses.
public class StoryTests : GameTest
{
    StoryDialog m_story;
    TutorialNameInputDialog m_nameDialog;
    RaceChooseScreen m_raceScreen;
    Button m_buildButton;
    Button m_mapButton;
    int m_buildPressed;

    // A scene's component: Unity's serializer gives its array fields empty arrays.
    static T add<T>(GameObject go) where T : Component
    {
        T component = go.AddComponent<T>();
        // Each type in the chain is read with DeclaredOnly, so private fields declared on base
        // classes are reached too, and no field is seen twice.
        for (Type t = typeof(T); t != null; t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Only null arrays are filled; an array the constructor or an initializer already
                // set is kept.
                if (f.FieldType.IsArray && f.GetValue(component) == null)
                {
                    f.SetValue(component, Array.CreateInstance(f.FieldType.GetElementType(), 0));
                }
            }
        }
        return component;
    }

    static T screen<T>(GameObject gui, string name, ScreenType type) where T : CWScreen
    {
        GameObject go = child(gui, name);
        // Unity defers Awake and OnEnable on an inactive object, so the screen's fields are wired
        // before its own code first runs.
        go.SetActive(false);
        T screen = add<T>(go);
        screen.m_sceenType = type;
        return screen;
    }

    static SlowTyper typer(GameObject parent, string name)
    {
        GameObject go = child(parent, name);
        go.AddComponent<Text>();
        return add<SlowTyper>(go);
    }

    // The uiscene's part: GUIController over the story dialog, the home base screen with its buttons and the tutorial dialogs.
    void uiScene()
    {
        uiScene(screens);
        new GameObject("InputManager").AddComponent<InputManager>();
        GUIController.instance.showScreen(ScreenType.homebase);
    }

    void screens(GameObject gui)
    {
        m_story = screen<StoryDialog>(gui, "Story", ScreenType.story);
        GameObject story = m_story.gameObject;
        m_story.m_leftHolder = child(story, "Left");
        m_story.m_centerHolder = child(story, "Center");
        m_story.m_rightHolder = child(story, "Right");
        m_story.m_recapHolder = child(story, "Recap");
        m_story.m_leftImage = m_story.m_leftHolder.AddComponent<Image>();
        m_story.m_centerImage = m_story.m_centerHolder.AddComponent<Image>();
        m_story.m_rightImage = m_story.m_rightHolder.AddComponent<Image>();
        m_story.m_leftText = typer(m_story.m_leftHolder, "Text");
        m_story.m_centerText = typer(m_story.m_centerHolder, "Text");
        m_story.m_rightText = typer(m_story.m_rightHolder, "Text");
        m_story.m_recapText = typer(m_story.m_recapHolder, "Text");
        GameObject animator = child(story, "Animator");
        m_story.m_recapAnimator = animator.AddComponent<Animator>();
        animator.AddComponent<DummySendMessage>();

        CWScreen home = screen<CWScreen>(gui, "Homebase", ScreenType.homebase);
        m_buildButton = child(home.gameObject, "Build Button").AddComponent<Button>();
        m_buildButton.onClick.AddListener(() => m_buildPressed++);
        m_mapButton = child(home.gameObject, "Map Button").AddComponent<Button>();
        m_mapButton.onClick.AddListener(() => Assert.Fail("the map button is locked in the tutorial"));

        m_nameDialog = screen<TutorialNameInputDialog>(gui, "Name", ScreenType.tutorialNameInputDialog);
        m_nameDialog.m_nameField = child(m_nameDialog.gameObject, "Field").AddComponent<InputField>();
        m_nameDialog.m_okButton = child(m_nameDialog.gameObject, "OK Button").AddComponent<Button>();
        m_nameDialog.m_okButton.onClick.AddListener(m_nameDialog.onOkButtonClicked);

        m_raceScreen = screen<RaceChooseScreen>(gui, "Race", ScreenType.tutorialRaceSelect);
        GameObject race = m_raceScreen.gameObject;
        m_raceScreen.m_alterianDarkening = child(race, "AlterianDarkening").AddComponent<Animator>();
        m_raceScreen.m_terranDarkening = child(race, "TerranDarkening").AddComponent<Animator>();
        m_raceScreen.m_alterianDescription = child(race, "AlterianDescription").AddComponent<Animator>();
        m_raceScreen.m_terranDescription = child(race, "TerranDescription").AddComponent<Animator>();
        m_raceScreen.m_alterianReadMoreText = text(race, "AlterianReadMore");
        m_raceScreen.m_terranReadMoreText = text(race, "TerranReadMore");
        CWScreen confirm = screen<CWScreen>(gui, "RaceConfirm", ScreenType.tutorialRaceConfirmDialog);
        m_raceScreen.m_confirmDescriptionText = text(confirm.gameObject, "Description");
        m_raceScreen.m_confirmButtonText = text(confirm.gameObject, "Join");
    }

    // A player registered in the login scene (NewUserSetup, as LoginUser does it), booted to his tutorial home base; the galaxy map scene
    // holds the tutorial home planet with its terrain.
    GameController tutorialHomeBase(int savedPhase = 0, bool intro = false)
    {
        onScene("uiscene", uiScene);
        onScene("galaxymap_tutorial", () => galaxyMap("Home")[0].terrain = Resources.Load<GameObject>("Prefabs/Terrains/PlayfieldPrefabMars"));
        onScene("intro", () =>
        {
            GameObject go = new GameObject("Intro");
            // The object stays inactive until m_situationIntroAnimation is set, so IntroController
            // never wakes with it empty.
            go.SetActive(false);
            IntroController introController = go.AddComponent<IntroController>();
            introController.m_situationIntroAnimation = go.AddComponent<Animation>();
            go.AddComponent<DummySendMessage>();
            go.SetActive(true);
        });
        onScene("galaxymap", galaxyMapScene);
        onScene("planet", () => planetScene());
        GameController controller = boot(useAmazonCloud: true);
        // This is set after boot but before any frame runs, so it is read during the frames that
        // follow.
        controller.m_showIntro = intro;
        frames(10);
        Player.storePlayerID(register("Ann"));
        // Phase 0 is the profile's starting value, so nothing is saved for it.
        if (savedPhase != 0)
        {
            PrefabSingleton<Player>.instance.m_playerProfile.tutorialPhase = savedPhase;
            // The phase is saved to the cloud before the frames run, so the boot reads it from the
            // stored profile.
            PrefabSingleton<AmazonCloud>.instance.saveAsync(PrefabSingleton<Player>.instance.m_playerProfile.GetPlayerProfileTable());
        }
        frames(30);
        return controller;
    }

    // The player closes the dialog; the end of its "Hide Dialog" animation moves on.
    void closeDialog()
    {
        m_story.onCloseButton();
        animationEvent(m_story.m_recapAnimator, "showNextStoryElementIfExists");
    }

    // The galaxy map scene (after the tutorial one is unloaded): the home planet in the first area, the map's camera and controllers.
    static void galaxyMapScene()
    {
        // Any leftover object named "GalaxyMap" is destroyed first so lookups by that name find
        // only the new map.
        Object.DestroyImmediate(GameObject.Find("GalaxyMap"));
        // Area 0 stays empty; "Home" goes into the area with ID 1.
        galaxyMapScene(root => new List<GalaxyMapArea> { new GalaxyMapArea { ID = 0 }, new GalaxyMapArea { ID = 1, planet_list = { planet(root, "Home", 0).gameObject } } }).SetActive(true);
    }

    // An animation clip's event: sent to the animated object's components, here through its DummySendMessage.
    static void animationEvent(Component animated, string method)
    {
        // Method names travel as strings, so renaming a handler does not update these calls.
        animated.GetComponent<DummySendMessage>().sendMessageProxy(method);
        // Two frames let the handler's effects show before the caller checks them.
        frames(2);
    }

    static string storyText(SlowTyper typer)
    {
        return typer.GetComponent<Text>().text;
    }

    static int phase => PrefabSingleton<Player>.instance.m_playerProfile.tutorialPhase;

    static Dictionary<string, AttributeValue> profileRow()
    {
        Dictionary<string, AttributeValue> item = null;
        // Null credentials go to the client. The callback fills item, and if the request has not
        // finished after two frames, item stays null and the caller's indexer throws.
        new Amazon.DynamoDBv2.AmazonDynamoDBClient(null, Amazon.RegionEndpoint.USEast1).GetItemAsync(new GetItemRequest
        {
            TableName = "playerprofile",
            Key = new Dictionary<string, AttributeValue> { { "playerid", new AttributeValue { N = "1" } } },
        }, result => item = result.Response.Item);
        frames(2);
        return item;
    }

    static void upgradeInstantly(Building building)
    {
        // The instant upgrade skips the build time. Three frames let the level change reach the
        // story.
        new PendingEconomyOperation { m_operationType = PendingEconomyOperation.eOperationType.UpgradeBuildingInstant, m_targetBuilding = building }.fireOperation();
        frames(3);
    }

    [Fact]
    public void TheTutorialWalksTheStorylineOnTheHomeBase()
    {
        GameController controller = tutorialHomeBase();
        Assert.Equal(GameController.StateID.Planet, controller.state);
        Assert.True(StoryController.instance.isInTutorialMode());
        Assert.False(StoryController.instance.isSavingEnabled());

        // Phase 0: once the playfield is ready the hero's dialog opens and types its line.
        frames(30);
        Assert.True(GUIController.instance.isActive(ScreenType.story));
        Assert.Equal("COMMANDER, WELCOME TO YOUR BASE.", storyText(m_story.m_leftText));
        closeDialog();

        // Phase 1: only the build button works, and the arrow points at it.
        Assert.Equal(1, phase);
        Assert.False(GUIController.instance.isActive(ScreenType.story));
        // The arrow is a clone parented under the build button.
        Assert.NotNull(m_buildButton.transform.Find("Arrow(Clone)"));
        m_mapButton.onClick.Invoke();
        m_buildButton.onClick.Invoke();
        frames(2);
        // Only one press is counted, so the map press did not run the build button's listener.
        Assert.Equal(1, m_buildPressed);

        // Phase 2: the story waits for the HQ to reach level 2 (BLDNG); on this checkpoint (CHKPT) the profile is saved.
        Assert.Equal(2, phase);
        // The stored row still holds 0 from registration: phases 1 and 2 are not written, and the
        // save comes with phase 3.
        Assert.Equal("0", profileRow()["tutorialPhase"].N);
        Playfield playfield = BasicSingleton<Playfield>.instance;
        // Upgrading a building other than the HQ must leave the phase unchanged.
        upgradeInstantly(playfield.buildings.First(b => b.m_specialBuildingType != Building.eSpecialBuildingType.Hq));
        Assert.Equal(2, phase);
        upgradeInstantly(playfield.buildings.First(b => b.m_specialBuildingType == Building.eSpecialBuildingType.Hq));
        Assert.Equal(3, phase);
        Assert.Equal("3", profileRow()["tutorialPhase"].N);

        // Phase 3: after its dialog the CALL flag opens the name input dialog through StoryControllerCallables.
        frames(30);
        closeDialog();
        Assert.True(GUIController.instance.isActive(ScreenType.tutorialNameInputDialog));
        Assert.Equal(3, phase);
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void TheNamedPlayerChoosesHisRaceAndFinishesTheTutorialInHisNewHomeBase()
    {
        // A player who saved at the checkpoint before the name input.
        GameController controller = tutorialHomeBase(savedPhase: 3);
        frames(30);
        closeDialog();
        Assert.True(GUIController.instance.isActive(ScreenType.tutorialNameInputDialog));

        // An empty name is refused: the OK button is disabled and pressing it changes nothing.
        Assert.False(m_nameDialog.m_okButton.interactable);
        // An empty field leaves the OK button disabled, and this direct invoke must not close the
        // dialog or advance the phase.
        m_nameDialog.m_okButton.onClick.Invoke();
        Assert.True(GUIController.instance.isActive(ScreenType.tutorialNameInputDialog));
        Assert.Equal(3, phase);

        m_nameDialog.m_nameField.text = "Zed";
        // Validation runs explicitly after the text is set, so the OK button is enabled before it
        // is pressed.
        m_nameDialog.onFieldValidate();
        m_nameDialog.m_okButton.onClick.Invoke();
        Assert.False(GUIController.instance.isActive(ScreenType.tutorialNameInputDialog));
        Assert.Equal("Zed", PrefabSingleton<Player>.instance.m_playerProfile.name);
        Assert.Equal(4, phase);

        // Phase 4: the hero calls the player by his name, then the race choice opens.
        frames(30);
        // The name is shown in capitals, so "Zed" becomes "ZED".
        Assert.Equal("ZED, CHOOSE THE SIDE YOU FIGHT FOR.", storyText(m_story.m_leftText));
        closeDialog();
        Assert.True(GUIController.instance.isActive(ScreenType.tutorialRaceSelect));
        m_raceScreen.onJoinTerransButton();
        Assert.True(GUIController.instance.isActive(ScreenType.tutorialRaceConfirmDialog));
        m_raceScreen.onRaceConfirmedButton();
        frames(30);

        // A new Terran home base from NewUserPrefab's layout, saved with the profile; the final galaxy's home base is loaded.
        PlayerProfileData profile = PrefabSingleton<Player>.instance.m_playerProfile;
        Assert.Equal((byte)Player.eRaceType.Terran, profile.race);
        Assert.Equal((byte)StoryController.eTutorialStates.FinalGalaxy, profile.tutorialState);
        Assert.Contains(profile.homebase.buildings, b => Singleton<CWFactory>.instance.getBuildingPrefabName((int)b.buildingId).StartsWith("T_HQ"));
        Assert.Equal("1", profileRow()["race"].N);
        Assert.Equal(GameController.StateID.Planet, controller.state);
        Assert.Equal(5, phase);

        // Phase 5, the last: its dialog ends the tutorial, and from then on the game saves.
        frames(30);
        // Closing the last dialog turns tutorial mode off and saving on.
        closeDialog();
        Assert.False(StoryController.instance.isInTutorialMode());
        Assert.True(StoryController.instance.isSavingEnabled());
        Assert.Empty(Engine.exceptions);
    }

    [Fact]
    public void TheIntroPlaysTheRecapAndTheCrashThenLoadsTheHomeBase()
    {
        GameController controller = tutorialHomeBase(intro: true);
        Assert.Equal(GameController.StateID.Intro, controller.state);
        IntroController intro = IntroController.instance;
        Animator dialog = m_story.m_recapAnimator;

        // The background recap: each line fades in, types, and after its time the fade-out clip moves to the next.
        foreach (string line in new[] { "THE GALAXY IS AT WAR.", "TERRANS AND ALTERIANS FIGHT FOR THE PRIMAL ELEMENTS.", "A MINING SHIP IS FALLING OUT OF HYPERSPACE." })
        {
            Assert.True(m_story.m_recapHolder.activeSelf);
            animationEvent(dialog, "onFadeInFinished");
            // 170 frames give the typer time to finish the longest line before the text is
            // compared.
            frames(170);
            Assert.Equal(line, storyText(m_story.m_recapText));
            animationEvent(dialog, "showNextStoryElementIfExists");
        }
        // The story dialog closes after the third recap line.
        Assert.False(GUIController.instance.isActive(ScreenType.story));

        // The situation intro: its clips' events bring the crew's lines; the last one is followed by the fade-out.
        animationEvent(intro, "onSituationIntroFadeinFinsihed");
        animationEvent(intro, "onDialog1ShouldShow");
        frames(20);
        Assert.Equal("HULL BREACH! WE ARE GOING DOWN!", storyText(m_story.m_leftText));
        frames(40);
        // Each line moves on only when the dialog's fade-out event is sent, and the intro's next
        // dialog event follows it.
        animationEvent(dialog, "showNextStoryElementIfExists");
        animationEvent(intro, "onDialog2ShouldShow");
        frames(60);
        animationEvent(dialog, "showNextStoryElementIfExists");
        frames(40);
        Assert.Equal("WE MADE IT. BARELY.", storyText(m_story.m_leftText));
        frames(40);
        animationEvent(dialog, "showNextStoryElementIfExists");
        frames(40);
        animationEvent(intro, "onSituationIntroEnded");
        frames(10);

        Assert.Equal(GameController.StateID.Planet, controller.state);
        Assert.Empty(Engine.exceptions);
    }
}
