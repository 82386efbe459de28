/*
 * Builds and drives the battle HUD. newBattle clears two layout groups and refills them with one
 * button per battle troop and one per available weaponry, pins any hero button to a fixed slot,
 * and resets the start/end labels and timer animation. Buttons and this controller share the
 * static selectedButton and requestGuiRefresh fields: a click or selectButtonByName sets them, and
 * the next Update runs updateStates. updateStates refreshes every button, moves the selection off
 * a unit that is deployed or unaffordable, and writes the action-point count. reset must run
 * before newBattle or updateStates, because only reset looks up the two containers.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class BattleScreenController : CWScreen
{
    public static BattleScreenController instance = null;

    //const
    const float numMinuteSlices = 4.0f;

    [Header("Prefabs")]

    public GameObject unitPrefab;
    public GameObject abilityPrefab;

    /// <summary>
    /// Not serialized; found by child name in reset, and newBattle, updateStates and
    /// selectButtonByName use them without null checks.
    /// </summary>
    private Transform unitsContainer;
    private Transform abilitiesContainer;

    [Header("Fly up energy")]

    public GameObject energyIcon;
    public GameObject energyCollector;
    public Transform spawnedEnergyCollectorHolder;

    [Header("Members")]
    public Text energyText;
    public Text timeText;
    public Image minutesBar;
    [Range(0.0f, 1.0f)]
    public float minutesMinFill;
    [Range(0.0f, 1.0f)]
    public float minutesMaxFill = 1.0f;
    public Image secondsBar;
    [Range(0.0f, 1.0f)]
    public float secondsMinFill;
    [Range(0.0f, 1.0f)]
    public float secondsMaxFill = 1.0f;
    public PlayerPanel m_playerPanel;

    public BattleEndButton battleEndButton;

    public Animator m_battleTimerAnimator;

    /// <summary>
    /// Consumed by Update, which runs updateStates once and clears it. It is set by newBattle, by
    /// selectButtonByName, by BattleUnitButton.onClick, and by BattleUnitButton.refresh while that
    /// button's animator is inactive.
    /// </summary>
    public static bool requestGuiRefresh = false;
    /// <summary>
    /// When true, the next updateStates lets ability buttons that just became usable flash;
    /// newBattle clears it so a fresh battle starts without flashing.
    /// </summary>
    public static bool flashNewlyActivatedButtons = false;
    /// <summary>
    /// Written by BattleUnitButton.onClick and selectButtonByName; updateStates compares each
    /// button against it to pick the selected look, and may move it to another unit button or clear
    /// it.
    /// </summary>
    public static BattleUnitButton selectedButton = null;
    
    private void Awake()
    {
        instance = this;
    }

    private void Start ()
    {
    }

    /// <summary>
    /// Fills references left empty in the inspector by searching fixed child paths, then starts a
    /// battle; newBattle needs both containers to have been found here.
    /// </summary>
    public void reset ()
    {
        if (unitsContainer == null)
        {
            unitsContainer = transform.FindChild("Ship Units Layout Group");
        }

        if (abilitiesContainer == null)
        {
            abilitiesContainer = transform.FindChild("Abilities Layout Group");
        }

        if(timeText == null)
        {
            Transform timeTextTr = transform.FindChild ("Countdown/Remaining Time");
            if(timeTextTr != null)
            {
                timeText = timeTextTr.GetComponent <Text>();
            }
        }

        if(energyText == null)
        {
            Transform energyTextTr = transform.FindChild ("Energy Amount/Text");
            if(energyTextTr != null)
            {
                energyText = energyTextTr.GetComponent <Text>();
            }
        }


        newBattle();

    }

    private void notStart()
    {
        newBattle();
    }

    /// <summary>
    /// Deferred refresh: any number of requests in one frame lead to a single updateStates call
    /// here.
    /// </summary>
    private void Update()
    {
        if (requestGuiRefresh)
            updateStates();
    }

    /// <summary>
    /// Each new button gets its troop or weaponry and the list index i, which BattleController,
    /// WeaponryManager and PlayfieldPlayerController use to identify it.
    /// </summary>
    public void newBattle()
    {
        flashNewlyActivatedButtons = false;
        if(m_playerPanel != null && Singleton<GameController>.instance.activePlanet != null )
        {
            m_playerPanel.setPlanet(Singleton<GameController>.instance.activePlanet);
        }


        foreach (Transform child in unitsContainer.transform)
        {
            Destroy(child.gameObject);
        }

        foreach (Transform child in abilitiesContainer.transform)
        {
            Destroy(child.gameObject);
        }

        if (battleEndButton)
        {
            battleEndButton.setState(BattleEndButton.State.Enabled);
        }


        Transform heroButtonTransform = null;
        // The loop stops at the first null troop, so later troops get no button; if several troops
        // are heroes, the last one is the one pinned.
        for (int i = 0; i < BasicSingleton<BattleController>.instance.nTroops(); ++i)
        {
            BattleTroop troop = BasicSingleton<BattleController>.instance.getTroop(i);
            if (troop == null)
                break;

            GameObject go = GameObject.Instantiate(unitPrefab);
            go.transform.SetParent(unitsContainer, false);
            go.transform.SetSiblingIndex(i);
            // Embeds the index and the first unit's name; selectButtonByName finds buttons by this
            // exact name. Reads m_units[0], so every troop needs at least one unit.
            go.name = "Unit Button " + i + " " + troop.m_units[0].name;

            BattleUnitButton buttonScript = go.GetComponent<BattleUnitButton>();
            buttonScript.troop = troop;
            buttonScript.unitImage.sprite = Singleton<GameData>.instance.getSprite(troop.m_unitTypeName, 1, eSpriteSize.Big);
            buttonScript.buttonIndexForBattleController = i;

            // hero
            if (troop.m_units[0].m_buildCategory == eBuildCategory.Hero)
            {
                heroButtonTransform = go.transform;
            }
        }

        // Passes nTroops(), not the number of buttons actually created, so a loop that broke early
        // on a null troop still counts the missing ones.
        setButtonFixedSieblingIndex(heroButtonTransform, unitsContainer, 4, BasicSingleton<BattleController>.instance.nTroops());

        //**************************************
        heroButtonTransform = null;
        for (int i = 0; i < PrefabSingleton<Player>.instance.nAvailableWeaponries(); ++i)
        {
            Weaponry weaponry = PrefabSingleton<Player>.instance.getAvailableWeaponryPrefab(i);
            if (weaponry == null)
                break;

            GameObject go = GameObject.Instantiate(abilityPrefab);
            BattleUnitButton buttonScript = go.GetComponent<BattleUnitButton>();
            go.transform.SetParent(abilitiesContainer, false);
            go.transform.SetSiblingIndex(i);
            go.name = "Ability Button " + i + " " + weaponry.name;

            buttonScript.weaponry = weaponry;
            buttonScript.unitImage.sprite = Singleton<GameData>.instance.getSprite(weaponry.name, 1, eSpriteSize.Big);
            buttonScript.buttonIndexForBattleController = i;

            // hero
            if (weaponry.m_isHeroWeaponry)
            {
                heroButtonTransform = go.transform;
                // Hero weaponry also gets its own background and highlight sprites.
                buttonScript.setHeroWeaponrySprites();
            }
        }

        setButtonFixedSieblingIndex(heroButtonTransform, abilitiesContainer, 4, PrefabSingleton<Player>.instance.nAvailableWeaponries());
        // Shows the pre-battle labels and timer, hides the reward panels, and the flag makes the
        // next Update draw the new buttons' states.
        switchMode(true);
        requestGuiRefresh = true;
    }

    // hero chargeButton should be ordinal in the list. still all buttons should be the same by position
    private void setButtonFixedSieblingIndex(Transform heroButton, Transform container, int ordinal, int numElements)
    {
        // Nothing is placed without a hero button or with an empty list.
        if (heroButton == null || container == null || numElements == 0)
            return;

        // setSibling changes the index, so can't put the dummies in one place
        for (int i = 0; i <= ordinal - numElements; ++i)
        {
            // Dummies pad a short list so the hero can still sit at position ordinal. With 2
            // buttons and ordinal 4, i runs 0..2, adding dummies at indices 2, 3 and 4 (five
            // children), and the hero then moves to index 4, the last slot. With five or more
            // elements no dummy is added. raycastTarget is off, so a dummy takes a layout slot but
            // never catches clicks.
            GameObject dummy = new GameObject();
            Text text= dummy.AddComponent<Text>();
            text.raycastTarget = false;
            dummy.name = "dummy";
            dummy.transform.SetParent(container, false);
            dummy.transform.SetSiblingIndex(i + numElements);
        }

        // Done last, because each dummy insert shifts the indices of the siblings after it.
        heroButton.SetSiblingIndex(ordinal);
    }

    public void disableUnitButton (int selectedTroopIdx)
    {
    }
    
    /// <summary>
    /// Works in order: unit buttons, then a selection fix-up, then ability buttons, then the energy
    /// text. selectedIndex stays 0 when the selection is not a unit button.
    /// </summary>
    public void updateStates ()
    {
        requestGuiRefresh = false;
        int i;
        int selectedIndex = 0;

        for (i= 0; i < unitsContainer.childCount; ++i)
        {
            Transform btnTr = unitsContainer.GetChild (i);
            BattleUnitButton baseButton = btnTr.GetComponent<BattleUnitButton> ();

            if (baseButton)
            {
                if (baseButton == selectedButton)
                {
                    selectedIndex = i;
                    baseButton.refresh(true);
                }
                else
                {
                    baseButton.refresh(false);
                }
            }
        }

        if (selectedButton && selectedButton.troop != null)
        {
            // A selected unit that is deployed or costs more than the current action points is
            // swapped for the next EnabledNormal unit. The scan is cyclic from the selected slot:
            // with 5 children and selectedIndex 3 it checks 3, 4, 0, 1, 2. It reads the states
            // refresh just assigned. The new button is set to EnabledSelected directly, and
            // PlayfieldPlayerController gets true as its second argument, where onClick passes
            // false.
            if (selectedButton.troop.m_deployed || selectedButton.troop.getDeployCost() > BasicSingleton<BattleController>.instance.m_calculatedActionPoints)
            {
                for (i = 0; i < unitsContainer.childCount; ++i)
                {
                    int childIndex = (i + selectedIndex) % unitsContainer.childCount;
                    Transform btnTr = unitsContainer.GetChild(childIndex);
                    BattleUnitButton baseButton = btnTr.GetComponent<BattleUnitButton>();
                    if (baseButton != null)
                    {
                        if (baseButton.state == BattleUnitButton.BattleButtonState.EnabledNormal)
                        {
                            selectedButton.state = BattleUnitButton.BattleButtonState.DisabledNormal;
                            selectedButton = baseButton;
                            selectedButton.state = BattleUnitButton.BattleButtonState.EnabledSelected;
                            BasicSingleton<PlayfieldPlayerController>.instance.onTroopSelected(baseButton.buttonIndexForBattleController, true);
                            break;
                        }
                    }

                    // no usable unit left, drop the selection
                    if (i + 1 == unitsContainer.childCount && selectedButton != null && selectedButton.troop != null)
                    {
                        // Reached only when the scan's last slot also failed. The old button is
                        // redrawn as unselected right away, since the unit pass above has already
                        // run this frame.
                        selectedButton.state = BattleUnitButton.BattleButtonState.DisabledNormal;
                        selectedButton.refresh(false);
                        selectedButton = null;
                    }
                }
            }
        }

        for (i = 0; i < abilitiesContainer.childCount; ++i)
        {
            Transform btnTr = abilitiesContainer.GetChild (i);
            BattleUnitButton baseButton = btnTr.GetComponent<BattleUnitButton> ();

            if (baseButton)
            {
                // refresh flashes only those ability buttons that turn from disabled to enabled
                // while the flag is set.
                baseButton.refresh (baseButton == selectedButton, flashNewlyActivatedButtons);
            }
        }


        if (energyText)
        {
            energyText.text = BasicSingleton<BattleController>.instance.m_calculatedActionPoints.ToString();
        }

        // Cleared after the ability pass, so a flash request affects one refresh only.
        flashNewlyActivatedButtons = false;
    }

    public void updateTimer (int secondsLeft)
    {
        // Example: 135 seconds gives "2:15"; the minute part uses integer division.
        timeText.text = string.Format("{0:0}:{1:00}", Mathf.FloorToInt (secondsLeft / 60), secondsLeft % 60);

        // The minutes bar steps per whole minute, clamped to numMinuteSlices: 135 seconds gives 2,
        // and 2/4 = 0.5 places it halfway between the min and max fill. The seconds bar uses the
        // remainder: Repeat(135, 60) = 15, and 15/60 = 0.25 of its range, so it drops to the
        // minimum on each whole minute.
        minutesBar.fillAmount = Mathf.Lerp (minutesMinFill, minutesMaxFill,  Mathf.Clamp (Mathf.FloorToInt (secondsLeft / 60f), 0 , numMinuteSlices) /numMinuteSlices) ;
        secondsBar.fillAmount = Mathf.Lerp (secondsMinFill, secondsMaxFill,   Mathf.Repeat(secondsLeft,60)/60 );
    }

    /// <summary>
    /// Labels are found by exact name anywhere below this object, inactive ones included, so
    /// renaming them in the hierarchy stops the toggle.
    /// </summary>
    public void switchMode (bool beforeBattle)
    {
        Transform[] childTransforms = GetComponentsInChildren<Transform>(true);

        foreach (Transform childTransform in childTransforms)
        {
            if (childTransform.name =="Battle Starts Text")
            {
                childTransform.gameObject.SetActive(beforeBattle);
            }
            if (childTransform.name == "Battle Ends Text")
            {
                childTransform.gameObject.SetActive(!beforeBattle);
            }
        }

        // Only the before-battle path touches the timer animator: it triggers "Move in" and, with
        // at least two children, shows child 0 and hides child 1. Calling with false leaves the
        // animator and those children unchanged.
        if (beforeBattle && m_battleTimerAnimator != null && m_battleTimerAnimator.isInitialized)
        {
            m_battleTimerAnimator.SetTrigger("Move in");

            if (m_battleTimerAnimator.transform.childCount >= 2)
            {
                GameObject childGo = null;

                childGo = m_battleTimerAnimator.transform.GetChild(0).gameObject;
                if (childGo)
                {
                    childGo.SetActive(beforeBattle);
                }

                childGo = m_battleTimerAnimator.transform.GetChild(1).gameObject;
                if (childGo)
                {
                    childGo.SetActive(!beforeBattle);
                }
            }
        }

        // Both panels are hidden in either mode; only the first component of each type found is
        // affected.
        VictoryRewardController childRewardController = GetComponentInChildren <VictoryRewardController>(true);
        if (childRewardController)
        {
            childRewardController.gameObject.SetActive(false);
        }

        ChanceToGetController childSomechanceController = GetComponentInChildren <ChanceToGetController>(true);
        if (childSomechanceController)
        {
            childSomechanceController.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Writes the energy text directly, without the null check updateStates uses.
    /// </summary>
    public void updateActionPoints(int amount)
    {
        energyText.text = amount.ToString();
    }

    public void cheatAddActionPoints()
    {
    }

    /// <summary>
    /// Does nothing for a building with no action points or when any prefab or holder is
    /// unassigned. The effect is parented under the holder, then moved to the building's world
    /// position.
    /// </summary>
    public void showEnergyCollectingEffect(Building building)
    {
        if (building == null || energyCollector == null || energyIcon == null || spawnedEnergyCollectorHolder == null || building.m_actionPoints == 0)
            return;

        GameObject instance = GameObject.Instantiate(energyCollector);
        instance.transform.SetParent(spawnedEnergyCollectorHolder);
        instance.transform.position = building.transform.position;

        CollectResource script = instance.GetComponent<CollectResource>();
        if (script)
        {
            script.create(building.gameObject, energyIcon, true, false);
        }
    }

    /// <summary>
    /// Searches direct children by exact name, unit buttons first; names follow newBattle's
    /// pattern, e.g. "Unit Button 0 " plus the first unit's name. Unlike onClick, it only sets the
    /// selection and requests a refresh, without notifying PlayfieldPlayerController. Returns false
    /// when no child matches or the match has no BattleUnitButton.
    /// </summary>
    public bool selectButtonByName(string buttonName)
    {
        Transform buttonTransform = unitsContainer.Find(buttonName);
        if (buttonTransform == null)
            buttonTransform = abilitiesContainer.Find(buttonName);

        if (buttonTransform == null)
            return false;

        BattleUnitButton script = buttonTransform.GetComponent<BattleUnitButton>();
        if (script == null)
            return false;

        selectedButton = script;
        requestGuiRefresh = true;
        
        return true;
    }
}
