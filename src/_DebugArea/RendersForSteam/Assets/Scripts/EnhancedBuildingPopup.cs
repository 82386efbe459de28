/*
 * Runs a single building popup that attaches to whichever BasicBuildingPopup is passed in. It
 * copies that popup's building and miner, sits beside it in the hierarchy, and decides every frame
 * which action buttons, labels and upgrade timer to show for the building's upgrade state. The
 * m_building and m_miner fields drive everything: attach sets them, detach clears them, and Update
 * does nothing while m_building is null. Click handlers queue a PendingEconomyOperation with
 * EconomyController and open confirm or upgrade dialogs through GUIController. Both attach and
 * detach set StoryController's m_checkButtonsOnNextUpdate after the visible set changes.
 */
using UnityEngine;
using DarkTonic.MasterAudio;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

public class EnhancedBuildingPopup : PopupController
{    
    /// <summary>
    /// Resources path of the prefab that the instance getter loads and instantiates on first
    /// access.
    /// </summary>
    private const string m_enhancedPopupPrefabName = "Prefabs/GUI/BuildingPopupEnhanced";

    /// <summary>
    /// The one live popup. OnDestroy clears it, so the next instance access builds a fresh one
    /// instead of returning a destroyed object.
    /// </summary>
    private static EnhancedBuildingPopup m_instance = null;

    /// <summary>
    /// Set by attach. Its building and miner are copied, its parent transform becomes this popup's
    /// parent, and hideAll also hides its buy and discard buttons.
    /// </summary>
    private BasicBuildingPopup m_parent; // basic building popup
    
    #region Timer in big label

    [Header("Labels")]
    public GameObject m_headerLabel;

    public GameObject m_levelLabel;
    public GameObject m_levelLabelBackground;

    public GameObject m_canvasLeft;
    public GameObject m_canvasRight;

    /// <summary>
    /// The scout holder is shown only when shouldBeVisible passes for it and the building is
    /// attackable. Both showLabels and onBuildingSelected check this.
    /// </summary>
    [PopupButtonVisible(BaseType.Scout)]
    public GameObject m_scoutHolder;
    public Text m_scoutHealth;
    public GameObject m_scoutDpsHolder;
    public Text m_scoutDps;

    #endregion

    #region Buttons

    [PopupButtonVisible(BaseType.HomeBase)]
    [Header("Buttons")]
    public Button m_buttonCancelUpgrade;

    [PopupButtonVisible(BaseType.HomeBase)]
    public Button m_buttonUpgrade;

    [PopupButtonVisible(BaseType.HomeBase, BaseType.OwnResourceBase)]
    public Button m_buttonInfo;

    [PopupButtonVisible(BaseType.HomeBase, BaseType.TutorialAlways)]
    public Button m_buttonResource;
    public Image m_buttonResourceIcon;
    public EnabledDisabledGraphic m_enableDisableResourceButton;
    public EnabledDisabledGraphic m_enableDisableResourceImage;

    [PopupButtonVisible(BaseType.HomeBase)]
    public Button m_buttonUnitUpgrade;

    [PopupButtonVisible(BaseType.HomeBase)]
    public Button m_buttonUnitLoad;
    public GameObject m_unitLoadPlusIcon;

    [PopupButtonVisible(BaseType.HomeBase, BaseType.OwnResourceBase)]
    public Button m_buttonRemoveTerrain;

    [PopupButtonVisible(BaseType.HomeBase)]
    public Text m_natureHqLevelRequiredText;

    [PopupButtonVisible(BaseType.HomeBase)]
    public Button m_buttonRush;
    [PopupButtonVisible(BaseType.HomeBase)]
    public Text m_rushQuantaAmount;

    [PopupButtonVisible(BaseType.HomeBase, BaseType.TutorialAlways)]
    [Header("Upgrade timer")]
    public GameObject m_bigTimerHolder;
    public Slider m_bigTimerSlider;
    public Text m_bigTimerText;

    [PopupButtonVisible(BaseType.HomeBase, BaseType.TutorialAlways)]
    public Image m_upgradingIcon;
    #endregion
    
    #region Instance

    /// <summary>
    /// Lets callers test for an existing popup without the getter's side effect of loading and
    /// instantiating the prefab.
    /// </summary>
    public static bool isCreated()
    {
        return m_instance != null;
    }

    /// <summary>
    /// Returns the cached popup when there is one. Otherwise it loads and instantiates the prefab
    /// and caches its EnhancedBuildingPopup component. If the prefab can't be loaded it returns
    /// null and caches nothing, so later accesses try again.
    /// </summary>
    public static EnhancedBuildingPopup instance
    {
        get
        {
            if (m_instance != null)
                return m_instance;

            GameObject prefab = Resources.Load<GameObject>(m_enhancedPopupPrefabName);
            if (prefab == null)
                return null;

            GameObject instantiatedPopup = Instantiate(prefab);
            m_instance = instantiatedPopup.GetComponent<EnhancedBuildingPopup>();

            return m_instance;
        }
    }

    #endregion

    #region MonoBehaviour functions

    void OnEnable()
    {
        Debug.Log("ENABLED");
    }

    void OnDisable()
    {
        Debug.Log("DISABLED");
    }

    void OnDestroy()
    {
        m_instance = null;
    }

    #endregion

    #region Attach/Detach (parenting)

    /// <summary>
    /// Static so it can be called before any attach. It does nothing when no popup exists. Clearing
    /// m_building makes Update return at once until the next attach.
    /// </summary>
    public static void detach()
    {
        if (m_instance != null)
        {
            m_instance.m_building = null;
            m_instance.m_miner = null;
            // Passing false for worldPositionStays keeps the local transform values instead of
            // preserving the world placement.
            m_instance.transform.SetParent(null, false);
            m_instance.hideAll();
            Singleton<StoryController>.instance.m_checkButtonsOnNextUpdate = true;
        }
    }
    
    /// <summary>
    /// Always detaches first, so buttons and labels are hidden and the parent reset even when the
    /// same base is attached again. A null newBase leaves the popup detached with m_parent null.
    /// </summary>
    public void attach(BasicBuildingPopup newBase)
    {
        detach();
        
        m_parent = newBase;
        if (newBase == null)
            return;

        m_building = m_parent.m_building;
        m_miner = m_parent.m_miner;

        setNameAndLevel(m_building);

        if (m_building != null)
        {
            // The resource button icon is looked up by the miner's mining type, converted to a
            // lowercase string and used as the sprite key in the small size.
            if (m_miner != null && m_buttonResourceIcon != null)
            {
                m_buttonResourceIcon.sprite = Singleton<GameData>.instance.getSprite(
                    m_miner.m_miningType.ToString().ToLower(), -1, eSpriteSize.Small);
            }

            // Gives the upgrade button's modifier an id built from type and level. For example, a
            // Mine at level 2 gets "UpgradeButton_Mine_Level_2".
            UIElementModifier modifier = m_buttonUpgrade.GetComponent<UIElementModifier>();
            if (modifier)
                modifier.id = "UpgradeButton_" + m_building.m_specialBuildingType + "_Level_" + m_building.m_level;

            // Starts with everything hidden, labels included. Update then reveals what applies on
            // the following frames.
            hideAll(true);
        }

        // Becomes a sibling of the basic popup, not its child, and keeps its local transform
        // values.
        transform.SetParent(m_parent.transform.parent, false);

        onBuildingSelected();
        
        Singleton<StoryController>.instance.m_checkButtonsOnNextUpdate = true;
    }

    #endregion

    /// <summary>
    /// Per-frame refresh. When setShowType returns false everything is hidden. While the building
    /// is NotBoughtYet it returns before changing anything, so the last shown state stays. A
    /// selected building with m_showButtons gets either the idle button set or the in-progress set.
    /// A selected building without it keeps its labels but loses its buttons, and an unselected one
    /// hides everything.
    /// </summary>
    public void Update()
    {
        if (m_building == null)
            return;

        setZoomLevel();

        if (!setShowType())
        {
            hideAll();
            return;
        }

        if (m_building.m_upgradeTypeInProgess == Building.eUpgradeProcessType.NotBoughtYet)
            return;
        
        if (m_building.isSelected)
        {
            showLabels(true);

            if (m_showButtons)
            {        
                // Null when the building has no landing pad component. The unit load checks below
                // test it before it is used.
                Troop landingTroop = m_building.m_landingPadComponent != null ? m_building.m_landingPadComponent.m_troop : null;        
                // Idle branch: no upgrade is running, so the action buttons apply while rush and
                // cancel are hidden.
                if (m_building.m_upgradeTypeInProgess == Building.eUpgradeProcessType.None)
                {
                    showButton(m_buttonInfo, isInfoButtonCapable());
                    // The resource button is requested only when a miner exists. Its inner state
                    // is refreshed only when showButton returns true.
                    if (showButton(m_buttonResource, m_miner != null))
                    {
                        bool sufficientHarvest = hasEnoughHarvestedToShowInnerButton();
                        // Enabled needs both player capacity and enough harvested. The button's
                        // disabled saturation is 1 when harvest is enough, so a capacity-only
                        // block still looks coloured, and 0 otherwise. The icon always desaturates
                        // when disabled. For example, enough harvest with no capacity gives a
                        // coloured but disabled button and a grey icon.
                        bool enabled = hasPlayerMoreCapacity() && sufficientHarvest;
                        
                        m_enableDisableResourceButton.m_disabledSaturation = sufficientHarvest ? 1f : 0f;
                        m_enableDisableResourceButton.changeGraphic(
                            enabled);
                        m_enableDisableResourceImage.m_disabledSaturation = 0f;
                        m_enableDisableResourceImage.changeGraphic(
                            enabled);
                    }
                    // Mines never get the upgrade button. Other buildings need another level to go
                    // to.
                    showButton(m_buttonUpgrade,
                        m_building.m_specialBuildingType != Building.eSpecialBuildingType.Mine && hasMoreLevels());
                    showButton(m_buttonRemoveTerrain, m_building.m_specialBuildingType == Building.eSpecialBuildingType.Nature);

                    #region button 5 - unit load

                    // A space port never shows unit load, even when it has a landing troop.
                    if (showButton(m_buttonUnitLoad,
                        landingTroop != null && m_building.m_specialBuildingType != Building.eSpecialBuildingType.SpacePort))
                    {
                        if (m_unitLoadPlusIcon)
                        {
                            // The plus icon shows while the troop has no type or is below its
                            // maximum. For example, 3 of 5 shows it and 5 of 5 hides it.
                            m_unitLoadPlusIcon.SetActive(
                                landingTroop.hasNoType() ||
                                landingTroop.m_unitCount != landingTroop.getMaxUnitCount());
                        }
                    }

                    #endregion

                    #region button 6 - unit & building upgrade

                    // Shown only on a unit upgrader building while the player has no unit type
                    // upgrade running, that is while the descriptor is null.
                    showButton(m_buttonUnitUpgrade,
                        m_building.isUnitUpgraderBuilding() &&
                        PrefabSingleton<Player>.instance.getUpgradingUnitTypeDescriptor() == null);

                    #endregion

                    showButton(m_buttonRush, false);
                    showButton(m_buttonCancelUpgrade, false);
                }
                else
                {
                    // In-progress branch: only rush, cancel and possibly unit load apply.
                    showButton(m_buttonInfo,  false);
                    showButton(m_buttonResource, false);
                    showButton(m_buttonUpgrade, false);
                    showButton(m_buttonRemoveTerrain, false);

                    // In tutorial mode unit load is always hidden during an upgrade. Otherwise it
                    // shows only while the running process is a LandingPadLoad.
                    if (!Singleton<StoryController>.instance.isInTutorialMode())
                    {
                        if (m_building.m_upgradeTypeInProgess == Building.eUpgradeProcessType.LandingPadLoad)
                        {
                            if (showButton(m_buttonUnitLoad,
                                landingTroop != null && m_building.m_specialBuildingType !=
                                Building.eSpecialBuildingType.SpacePort))
                            {
                                if (m_unitLoadPlusIcon)
                                {
                                    // Here units still being built count toward the maximum. For
                                    // example, 3 loaded plus 2 building of max 5 hides the plus
                                    // icon.
                                    m_unitLoadPlusIcon.SetActive(
                                        landingTroop.hasNoType() ||
                                        landingTroop.m_unitCount + landingTroop.m_buildAmount !=
                                        landingTroop.getMaxUnitCount());
                                }
                            }
                        }
                        else
                        {
                            showButton(m_buttonUnitLoad, false);
                        }
                    }
                    else
                    {
                        showButton(m_buttonUnitLoad, false);
                    }

                    showButton(m_buttonUnitUpgrade, false);

                    showButton(m_buttonRush, true);
                    showButton(m_buttonCancelUpgrade, true);

                    // The rush cost is recomputed on every frame this branch runs, so the label
                    // follows calculateRemainingUpgradeQuanta.
                    updateRushQuantaAmountDisplay();
                }

                // The timer and the arc layout run after every button's visibility for this frame
                // is set.
                cloneTimer();

                placeButtonsInArc();
            }
            else
            {
                // Buttons are hidden but labels stay, since the building is still selected.
                hideAll(false);
            }
        }
        else
        {
            hideAll();
        }
    }

    #region OnClick Button functions

    public void onClickInfoButton()
    {
        if (m_building == null)
            return;

        // Nothing opens if showScreen returns something other than a BuildingUpgradeDialog.
        BuildingUpgradeDialog dialog = GUIController.instance.showScreen(ScreenType.buildingUpgrade) as BuildingUpgradeDialog;
        if (dialog != null)
            dialog.create(BuildingUpgradeDialog.Mode.UnitInfo, m_building);
    }

    public void onClickUpgradeButton()
    {
        // The hasMoreLevels check repeats the visibility rule, so a stale click on a maxed
        // building does nothing.
        if (m_building == null || !m_building.hasMoreLevels())
            return;

        QuantaStoreScreen.setScreenNameToReShow(ScreenType.buildingUpgrade);
        BuildingUpgradeDialog dialog = GUIController.instance.showScreen(ScreenType.buildingUpgrade) as BuildingUpgradeDialog;
        if (dialog != null)
            dialog.create(BuildingUpgradeDialog.Mode.UnitUpgrade, m_building);
    }

    /// <summary>
    /// Queues a rush whose cost is the remaining upgrade quanta, then opens the rush confirm view.
    /// The three process types map to their rush operations. Any other value leaves m_operationType
    /// at its default.
    /// </summary>
    public void onClickRushButton()
    {
        if (m_building == null || m_building.m_upgradeTypeInProgess == Building.eUpgradeProcessType.None)
            return;

        PendingEconomyOperation operation = new PendingEconomyOperation();
        operation.m_economyData = new EconomyData();
        operation.m_economyData.m_quanta = m_building.calculateRemainingUpgradeQuanta();

        switch (m_building.m_upgradeTypeInProgess)
        {
            case Building.eUpgradeProcessType.LandingPadLoad:
                operation.m_operationType = PendingEconomyOperation.eOperationType.RushLoadUnit; break;
            case Building.eUpgradeProcessType.SelfUpgrade:
                operation.m_operationType = PendingEconomyOperation.eOperationType.RushBuilding; break;
            case Building.eUpgradeProcessType.UnitUpgrade:
                operation.m_operationType = PendingEconomyOperation.eOperationType.RushUpgradeUnit; break;
        }

        operation.m_prefabTypeName = m_building.typeName;
        operation.m_targetBuilding = m_building;
        operation.m_timedUpgrade = false;
        Singleton<EconomyController>.instance.queueOperation(operation);

        QuantaStoreScreen.setScreenNameToReShow(ScreenType.confirmDialog);
        SmallCommonConfirmDialog confirmDialog =GUIController.instance.showScreen(ScreenType.confirmDialog) as SmallCommonConfirmDialog;
        if (confirmDialog != null)
            confirmDialog.createRush();
    }

    /// <summary>
    /// The landing pad dialog is fetched with getScreenByType rather than showScreen, and
    /// createAndShow is what displays it.
    /// </summary>
    public void onClickLoadButton()
    {
        if (m_building == null || m_building.m_landingPadComponent == null ||
            m_building.m_landingPadComponent.m_troop == null)
            return;

        LandingPadOccupiedDialog dialog =
            GUIController.instance.getScreenByType(ScreenType.landingPadOccupied) as LandingPadOccupiedDialog;

        dialog.createAndShow(m_building.m_landingPadComponent);
    }

    /// <summary>
    /// Opens the research center screen and passes an empty list, so no category is named as
    /// disabled.
    /// </summary>
    public void onClickUnitUpgradeButton()
    {
        if (m_building == null || !m_building.isUnitUpgraderBuilding())
            return;

        QuantaStoreScreen.setScreenNameToReShow(ScreenType.researchCenter);
        BuildScreen buildScreen = GUIController.instance.showScreen(ScreenType.researchCenter) as BuildScreen;

        List<eBuildCategory> disabledCategories = new List<eBuildCategory>();

        buildScreen.setDisabledCategories(disabledCategories);
    }

    /// <summary>
    /// Acts only on Nature buildings that have an upgrade economy. If isFulfilled(0) passes, the
    /// remove-nature confirm opens. Otherwise EconomyController's fail reason for RemoveTerrain
    /// mode is shown as an error.
    /// </summary>
    public void onClickRemoveTerrainButton()
    {
        if (m_building == null || m_building.m_specialBuildingType != Building.eSpecialBuildingType.Nature)
            return;

        if (m_building.m_upgradeEconomy == null)
        {
            return;
        }

        if (m_building.m_upgradeEconomy.isFulfilled(0))
        {
            QuantaStoreScreen.setScreenNameToReShow(ScreenType.confirmDialog);
            SmallCommonConfirmDialog dialog = GUIController.instance.showScreen(ScreenType.confirmDialog) as SmallCommonConfirmDialog;
            if (dialog != null)
                dialog.createRemoveNature(m_building);
        }
        else
        {
            string failReason = Singleton<EconomyController>.instance.getEconomyFailReason(
                m_building.typeName, m_building.m_level, m_building.m_upgradeEconomy, BuildScreen.buildScreenMode.RemoveTerrain, 0);
            SystemMessages.showErrorMessage(failReason);
        }
    }

    /// <summary>
    /// Queues a cancel and opens the reclaim confirm. For SelfUpgrade, level 0 means a deploy is
    /// being cancelled and a higher level means an upgrade, with mines split out. For example, a
    /// Mine at level 0 gives CancelDeployMine and another building at level 3 gives
    /// CancelUpgradeBuilding. Unlike rush, no economy data is attached.
    /// </summary>
    public void onClickCancelUpgradeButton()
    {
        if (m_building == null || m_building.m_upgradeTypeInProgess == Building.eUpgradeProcessType.None)
            return;

        PendingEconomyOperation operation = new PendingEconomyOperation();
        operation.m_targetBuilding = m_building;

        switch (m_building.m_upgradeTypeInProgess)
        {
            case Building.eUpgradeProcessType.LandingPadLoad:
                operation.m_operationType = PendingEconomyOperation.eOperationType.CancelLoadUnit; break;
            case Building.eUpgradeProcessType.SelfUpgrade:
                if (m_building.m_specialBuildingType == Building.eSpecialBuildingType.Mine)
                {
                    if (m_building.m_level == 0)
                        operation.m_operationType = PendingEconomyOperation.eOperationType.CancelDeployMine;
                    else
                        operation.m_operationType = PendingEconomyOperation.eOperationType.CancelUpgradeMine;
                }
                else
                {
                    if (m_building.m_level == 0)
                        operation.m_operationType = PendingEconomyOperation.eOperationType.CancelDeployBuilding;
                    else
                        operation.m_operationType = PendingEconomyOperation.eOperationType.CancelUpgradeBuilding;
                }
                break;
            case Building.eUpgradeProcessType.UnitUpgrade:
                operation.m_operationType = PendingEconomyOperation.eOperationType.CancelUpgradeUnit; break;
        }

        Singleton<EconomyController>.instance.queueOperation(operation);

        // Passes null as the screen to re-show, unlike the other handlers.
        QuantaStoreScreen.setScreenNameToReShow(null);
        SmallCommonConfirmDialog confirmDialog = GUIController.instance.showScreen(ScreenType.confirmDialog) as SmallCommonConfirmDialog;
        if (confirmDialog != null)
            confirmDialog.createReclaim(m_building);
    }

    #endregion

    /// <summary>
    /// Hides the eight own buttons, the parent's buy and discard buttons when a parent is set, and
    /// the big timer. Labels are hidden only when labelsToo is true.
    /// </summary>
    private void hideAll(bool labelsToo = true)
    {
        showButton(m_buttonInfo, false);
        showButton(m_buttonRemoveTerrain, false);
        showButton(m_buttonResource, false);
        showButton(m_buttonRush, false);

        showButton(m_buttonUnitLoad, false);
        showButton(m_buttonUnitUpgrade, false);
        
        showButton(m_buttonUpgrade, false);
        showButton(m_buttonCancelUpgrade, false);

        if (m_parent)
        {
            showButton(m_parent.m_buttonBuy, false);
            showButton(m_parent.m_buttonDiscardBuy, false);
        }
        
        if (labelsToo)
            showLabels(false);

        if (m_bigTimerHolder)
            m_bigTimerHolder.SetActive(false);
    }

    /// <summary>
    /// The level label and its background are hidden for Nature buildings and whenever no building
    /// is set. The background is toggled whenever m_levelLabel exists.
    /// </summary>
    private void showLabels(bool show)
    {
        if (m_headerLabel != null)
            m_headerLabel.SetActive(show);
        if (m_levelLabel != null)
        {
            m_levelLabel.SetActive(show && m_building != null && m_building.m_specialBuildingType != Building.eSpecialBuildingType.Nature);
            m_levelLabelBackground.SetActive(show && m_building != null && m_building.m_specialBuildingType != Building.eSpecialBuildingType.Nature);
        }

        if (m_scoutHolder)
        {
            m_scoutHolder.SetActive(show && shouldBeVisible(m_scoutHolder.gameObject) && m_building != null && m_building.m_attackable);
        }
    }

    /// <summary>
    /// Mirrors the building's own upgrade bar onto the big timer. It shows only when
    /// shouldBeVisible passes, the upgrade start time is set and the bar exists. While shown, the
    /// original timer's canvas group alpha drops to 0 so only one timer is visible. When hidden it
    /// goes back to 1.
    /// </summary>
    private void cloneTimer()
    {
        // A start time with zero Ticks, as default DateTime has, means no upgrade start is
        // recorded, so the timer hides.
        bool show = shouldBeVisible(m_bigTimerHolder) && m_building != null &&
                    m_building.m_activeStartUpgradeUTC.Ticks != 0 && m_building.m_upgradeBar != null;

        m_bigTimerHolder.SetActive(show);

        HumanReadableTimer origTimer = m_building.m_upgradeBar != null ? m_building.m_upgradeBar.GetComponent<HumanReadableTimer>() : null;
        if (origTimer != null && origTimer.canvasGroup != null)
            origTimer.canvasGroup.alpha = show ? 0f : 1f;

        if (!show)
            return;
        
        if (origTimer)
        {
            // Slider max and value and the text are copied every frame, so the big timer tracks
            // the original without its own countdown.
            Slider origSlider = origTimer.timerSliderToUpdate;
            if (origSlider && m_bigTimerSlider)
            {
                m_bigTimerSlider.maxValue = origSlider.maxValue;
                m_bigTimerSlider.value = origSlider.value;
            }

            Text origText = origTimer.textFieldToUpdate;
            if (origText && m_bigTimerText)
            {
                m_bigTimerText.text = origText.text;
            }
        }
    }

    /// <summary>
    /// Fills the per-building display: gives camera-less canvases the playfield camera, sets the
    /// upgrading icon and the Nature HQ level requirement, and fills the scout health and DPS for
    /// attackable buildings.
    /// </summary>
    public override void onBuildingSelected()
    {
        if (m_building == null)
            return;

        #region canvases rendering

        // Only canvases with no world camera are assigned. Canvases that already have one keep it.
        foreach (Canvas canvas in m_canvases.Where(x => x.worldCamera == null))
        {
            canvas.worldCamera = BasicSingleton<PlayfieldCameraController>.instance.m_camera;
        }

        #endregion

        if (shouldBeVisible(m_upgradingIcon.gameObject))
        {
            Sprite upgradingIcon = m_building.getUpgradingIcon();
            if (m_upgradingIcon)
            {
                m_upgradingIcon.sprite = upgradingIcon;
            }

            if (m_building.m_specialBuildingType == Building.eSpecialBuildingType.Nature &&
                m_natureHqLevelRequiredText != null)
            {
                // For Nature buildings the text shows the HQ level that the upgrade economy asks
                // for.
                m_natureHqLevelRequiredText.text = m_building.m_upgradeEconomy.m_hqLevel.ToString();
            }
        }

        if (m_building.m_attackable && m_scoutHolder && shouldBeVisible(m_scoutHolder.gameObject))
        {
            if (m_scoutHealth)
            {
                m_scoutHealth.text = m_building.m_maxHP.ToString();
            }
            if (m_scoutDpsHolder)
            {
                // -1 is passed as the fallback, and a negative result hides the DPS holder. For
                // example, -1 hides it while 0 shows it with "0".
                int dps = Singleton<GameData>.instance.getParamInt(m_building.typeName, "DPS", m_building.m_level, -1);
                m_scoutDpsHolder.SetActive(dps >= 0);

                if (m_scoutDps)
                {
                    m_scoutDps.text = dps.ToString();
                }
            }
        }
    }

    public void updateRushQuantaAmountDisplay()
    {
        int rushAmount = m_building.calculateRemainingUpgradeQuanta();
        if (m_rushQuantaAmount)
            m_rushQuantaAmount.text = rushAmount.ToString();
    }

    #region Set name and level

    /// <summary>
    /// Null input changes nothing. The header gets the display name of the type. The level label is
    /// formatted with at least 1, so a building at level 0 shows as level 1.
    /// </summary>
    public void setNameAndLevel(Killable killable)
    {
        if (killable == null)
            return;

        Text text = null;

        if (m_headerLabel)
        {
            text = m_headerLabel.GetComponent<Text>();
            if (text)
            {
                text.text = CWUtil.getDisplayName(killable.typeName);
                CWUtil.changeCaseIfNeeded(text);
            }
        }
        if (m_levelLabel)
        {
            text = m_levelLabel.GetComponent<Text>();
            CWUtil.localizeTranslationFormat(text, Mathf.Max(1, killable.m_level));
            CWUtil.changeCaseIfNeeded(text);
        }
    }
    #endregion
}
