/*
 * Drives one shared confirm dialog in several modes: buying missing resources with quanta,
 * confirming a cancel or reclaim, reinforcing all troops, removing terrain and rushing work. Each
 * create method reads the pending operation from EconomyController, or queues a new one for
 * terrain removal. It then sets localized title and description text and shows only the button
 * holders that mode needs. The button handlers close the dialog and either fire the pending
 * operation or reopen the dialog in buy mode. createBuyMissing and createRush store
 * m_calculatedQuanta and m_missingEconomy, which onBuyButton later reads, so one of them must run
 * before onBuyButton.
 */
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

public class SmallCommonConfirmDialog : CWScreen
{
    /// <summary>
    /// Terms are built as prefix + midfix + postfix, so the builders-busy title becomes "Home
    /// Base/Missing Resources Dialog/Builders Busy/Window title" and its description ends in
    /// "/Description".
    /// </summary>
    private const string allTermsPrefix = "Home Base/";
    private const string titleTermPostfix = "/Window title";
    private const string descriptionTermPostfix = "/Description";

    /// <summary>
    /// These midfixes sit under the "Missing Resources Dialog" group, while the cancel, reinforce
    /// and remove midfixes below sit directly under the prefix.
    /// </summary>
    private const string m_buildersBusyTermMidfix = "Missing Resources Dialog/Builders Busy";
    private const string m_missingResourcesTermMidfix = "Missing Resources Dialog/Missing resources";
    private const string m_finishBuildingTermMidfix = "Missing Resources Dialog/Finish construction";
    private const string m_finishBuildingAndMissingResourcesTermMidfix = "Missing Resources Dialog/Finish construction and Missing resources";
    private const string m_rushTroopsTermMidfix = "Missing Resources Dialog/Rush Troops";
    private const string m_rushConstructionTermMidfix = "Missing Resources Dialog/Rush Construction";
    private const string m_rushUpgradeTermMidfix = "Missing Resources Dialog/Rush Upgrade";
    private const string m_instantUpgradeTermMidfix = "Missing Resources Dialog/Instant Upgrade";

    private const string m_cancelBuildingDeployTermMidfix = "Cancel Building Deploy";
    private const string m_cancelBuildingUpgradeTermMidfix = "Cancel Building Upgrade";
    private const string m_cancelUnitDeployTermMidfix = "Cancel Unit Deploy";
    private const string m_cancelUnitUpgradeTermMidfix = "Cancel Unit Upgrade";
    private const string m_unitReinforceAllTermMidfix = "Reinforce All Units";
    private const string m_removeTerrainTermMidfix = "Remove Terrain";

    /// <summary>
    /// The text and label fields are used without null checks in the buy, remove and rush modes, so
    /// they must be assigned. The holder objects are checked before use.
    /// </summary>
    public Text m_titleText;
    public Text m_descriptionText;
    public Text m_costQuantaText;
    public GameObject m_resourcesPanel;

    public GameObject m_iridiumLabel;
    public Text m_iridiumText;
    public GameObject m_carbonLabel;
    public Text m_carbonText;
    public GameObject m_uraniumLabel;
    public Text m_uraniumText;
    public GameObject m_quantaLabel;
    public Text m_quantaText;

    public GameObject m_reinforceUnitsHolder;
    public GameObject m_reinforceUnitsPrefab;

    public Text m_reinforceCostText;
    public Text m_removeCostText;

    public GameObject m_removeButtonHolder;
    public GameObject m_cancelButtonHolder;
    public GameObject m_buyWithQuantaHolder;
    public GameObject m_reinforceButtonHolder;
    public GameObject m_stopButtonHolder;

    /// <summary>
    /// Quanta price for the missing resources only, not for any builder rush. It is set by
    /// createBuyMissing (zero in the tutorial) or createRush (always zero) and added to the
    /// operation by onBuyButton.
    /// </summary>
    private int m_calculatedQuanta;
    /// <summary>
    /// Resources the player lacks for the pending operation. onBuyButton does nothing while this is
    /// null, so a create method has to fill it first.
    /// </summary>
    private EconomyData m_missingEconomy;

    void Awake()
    {
    }

    /// <summary>
    /// Fills the dialog for an operation the player cannot afford. It shows the missing resources
    /// and one quanta total that also covers rushing a building that holds the builders. It returns
    /// without changing the layout when no operation or economy data is pending.
    /// </summary>
    public void createBuyMissing()
    {
        PendingEconomyOperation pendingOperation = Singleton<EconomyController>.instance.getPendingOperation();
        if (pendingOperation == null || pendingOperation.m_economyData == null)
        {
            return;
        }

        EconomyData pendingEconomyData = pendingOperation.m_economyData;

        // A null result is replaced by an empty EconomyData so the isZero check and the field
        // reads below always have an object.
        m_missingEconomy = pendingEconomyData.getMissingResources();
        if (m_missingEconomy == null)
        {
            m_missingEconomy = new EconomyData();
        }

        // Instant buy what we dont have
        // This is fine... when we add it to the hq it only takes what it needs and this accurately counts up to that
        m_calculatedQuanta = pendingEconomyData.getMissingResourcesInQuanta();

        if (Singleton<StoryController>.instance.isInTutorialMode()) {
            // No charge during the tutorial since you always get a full refund or are redirected to the shop
            m_calculatedQuanta = 0;
        }

        // If builders are in progress, tell the player to pay for that as well
        int rushQuanta = 0;
        Building building = BasicSingleton<Playfield>.instance.getUpgradingBuilding();
        // The builder rush is charged only when the operation needs a build team and some building
        // is currently upgrading. Otherwise the dialog shows only the missing-resources text.
        if (pendingOperation.requiresBuildTeam() && building != null)
        {
            // A zero rush price means the value was never computed, for example after loading a
            // save. It is recalculated before being read.
            if (building.m_upgradeEconomy.rushQuanta == 0)
            {
                // This building was leftover from saved data
                building.calculateRemainingUpgradeQuanta();
            }

            rushQuanta = building.m_upgradeEconomy.rushQuanta;

            if (Singleton<StoryController>.instance.isInTutorialMode()) {
                // The tutorial flow does not lead you into doing this, so you may be stuck
                rushQuanta = 0;
            }

            // The title always says the builders are busy. The description tells whether resources
            // are missing as well. Its {0} is the upgrading building's display name and {1} is the
            // pending prefab's.
            if (m_missingEconomy.isZero())
            {
                // Just quanta
                setTitleAndDescriptionTerm(m_buildersBusyTermMidfix, m_finishBuildingTermMidfix, CWUtil.getDisplayName(building.typeName), CWUtil.getDisplayName(pendingOperation.m_prefabTypeName));
            }
            else
            {
                // Quanta and resources
                setTitleAndDescriptionTerm(m_buildersBusyTermMidfix, m_finishBuildingAndMissingResourcesTermMidfix, CWUtil.getDisplayName(building.typeName), CWUtil.getDisplayName(pendingOperation.m_prefabTypeName));
            }
        }
        else
        {
            // Just resources
            setTitleAndDescriptionTerm(m_missingResourcesTermMidfix, m_missingResourcesTermMidfix);
        }

        // For example, missing resources worth 40 quanta plus a 25-quanta builder rush give a cost
        // of 65.
        int costQuanta = m_calculatedQuanta + rushQuanta;
        m_costQuantaText.text = costQuanta.ToString();

        // Only resources with a positive shortfall get a visible label. The quanta label stays
        // hidden because the quanta price is shown in m_costQuantaText instead.
        m_iridiumLabel.SetActive(m_missingEconomy.m_iridium > 0);
        m_iridiumText.text = m_missingEconomy.m_iridium.ToString();
        m_carbonLabel.SetActive(m_missingEconomy.m_carbon > 0);
        m_carbonText.text = m_missingEconomy.m_carbon.ToString();
        m_uraniumLabel.SetActive(m_missingEconomy.m_uranium > 0);
        m_uraniumText.text = m_missingEconomy.m_uranium.ToString();
        m_quantaLabel.SetActive(false);

        // Buy mode shows the resources panel and only the buy-with-quanta button.
        if (m_resourcesPanel)
        {
            m_resourcesPanel.SetActive(true);
        }

        if (m_cancelButtonHolder)
        {
            m_cancelButtonHolder.SetActive(false);
        }
        if (m_buyWithQuantaHolder)
        {
            m_buyWithQuantaHolder.SetActive(true);
        }
        if (m_reinforceButtonHolder)
        {
            m_reinforceButtonHolder.SetActive(false);
        }
        if (m_stopButtonHolder)
        {
            m_stopButtonHolder.SetActive(false);
        }
        if (m_removeButtonHolder)
        {
            m_removeButtonHolder.SetActive(false);
        }
        if (m_reinforceUnitsHolder)
        {
            m_reinforceUnitsHolder.SetActive(false);
        }
    }

    public void onBuyButton()
    {
        // The dialog is hidden before anything else, so every early return below still leaves it
        // closed.
        hide();

        PendingEconomyOperation pendingOperation = Singleton<EconomyController>.instance.getPendingOperation();
        if (pendingOperation == null || pendingOperation.m_economyData == null || m_missingEconomy == null)
        {
            return;
        }

        // The rush price is read again from the current upgrading building and zeroed in the
        // tutorial, following the same rule createBuyMissing used. Unlike there, a zero rush price
        // is not recalculated here.
        Building upgradingBuilding = pendingOperation.requiresBuildTeam() ? BasicSingleton<Playfield>.instance.getUpgradingBuilding() : null;
        int pendingRushQuanta = pendingOperation.requiresBuildTeam() && upgradingBuilding != null ? upgradingBuilding.m_upgradeEconomy.rushQuanta : 0;

        if (Singleton<StoryController>.instance.isInTutorialMode()) {
            // The tutorial flow does not lead you into doing this, so you may be stuck
            pendingRushQuanta = 0;
        }

        int totalQuantaRequired = m_calculatedQuanta + pendingRushQuanta;
 
        // For example, with 50 quanta and 65 required, the store asks to reopen this confirm
        // dialog afterwards and the not-enough-quanta dialog is shown. No part of the operation
        // runs.
        if (PrefabSingleton<Player>.instance.m_playerProfile.quanta < totalQuantaRequired)
        {
            QuantaStoreScreen.setScreenNameToReShow(ScreenType.confirmDialog);
            GUIController.instance.showScreen(ScreenType.notEnoughQuantaDialog);

            if (PrefabSingleton<Player>.instance.m_debugEconomyActions)
            {
                Debug.LogFormat("Not enough quanta ({0} pending rush + {1} current needed) to buy missing resources: {2}", pendingRushQuanta, m_calculatedQuanta, m_missingEconomy);
            }
            return;
        }

        // The purchase is recorded with the operation's prefab and type before any state changes.
        Singleton<GameStats>.instance.SetPurchaseItem(pendingOperation.m_prefabTypeName, pendingOperation.m_operationType);

        // Remove the pending rush to avoid triggering the rush quanta discount
        if (upgradingBuilding != null)
        {
            // upgradingBuilding can only be non-null when the operation needs a build team, so a
            // rush happens only in that case. The rush part of the price is not added to the
            // operation below.
            upgradingBuilding.rush();
        }

        if (PrefabSingleton<Player>.instance.m_debugEconomyActions)
        {
            Debug.LogFormat("Will spend {0} quanta to buy missing resources (see next log entry)", m_calculatedQuanta);
        }
        // The missing resources are passed to discountPendingOperation, and then only
        // m_calculatedQuanta is added to the operation's quanta cost. For a rush, both are zero
        // and empty, so the operation's own price stands.
        Singleton<EconomyController>.instance.discountPendingOperation(m_missingEconomy);
        pendingOperation.m_economyData.m_quanta += m_calculatedQuanta;

        // Fire immediately
        Singleton<EconomyController>.instance.firePendingOperation();
    }

    /// <summary>
    /// Sets up the dialog for cancel-style and reinforce operations. It shows a title and
    /// description naming the affected building or unit, plus Cancel and Stop buttons and no
    /// resource labels. It returns without changes when nothing is pending.
    /// </summary>
    public void createReclaim(Building currentBuilding)
    {
        PendingEconomyOperation pendingOperation = Singleton<EconomyController>.instance.getPendingOperation();
        if (pendingOperation == null)
        {
            return;
        }

        string title = string.Empty;
        string buildingType = currentBuilding == null ? string.Empty : currentBuilding.typeName;
        // Each operation type maps to one term midfix. Any other type leaves title empty, and the
        // terms are then built from an empty midfix.
        switch (pendingOperation.m_operationType)
        {
            case PendingEconomyOperation.eOperationType.CancelDeployBuilding:
            case PendingEconomyOperation.eOperationType.CancelDeployMine:
                title = m_cancelBuildingDeployTermMidfix;
                break;
            case PendingEconomyOperation.eOperationType.CancelLoadUnit:
                // When cancelling a unit load, the landing pad's troop type replaces the building
                // name if a typed troop is present. Otherwise the building's own type name is
                // shown.
                if (currentBuilding != null && currentBuilding.m_landingPadComponent != null && 
                    currentBuilding.m_landingPadComponent.m_troop != null && !currentBuilding.m_landingPadComponent.m_troop.hasNoType())
                {
                    buildingType = currentBuilding.m_landingPadComponent.m_troop.m_unitType;
                }
                title = m_cancelUnitDeployTermMidfix;
                break;
            case PendingEconomyOperation.eOperationType.CancelUpgradeBuilding:
            case PendingEconomyOperation.eOperationType.CancelUpgradeMine:
                title = m_cancelBuildingUpgradeTermMidfix;
                break;
            case PendingEconomyOperation.eOperationType.CancelUpgradeUnit:
                // When cancelling a unit upgrade, the name comes from the player's currently
                // upgrading unit type, if there is one.
                var typeDescriptor = PrefabSingleton<Player>.instance.getUpgradingUnitTypeDescriptor();
                if (typeDescriptor != null)
                {
                    buildingType = typeDescriptor.m_unitType;
                }
                title = m_cancelUnitUpgradeTermMidfix;
                break;
            case PendingEconomyOperation.eOperationType.ReinforceAllTroops:
                title = m_unitReinforceAllTermMidfix;
                break;
        }
        // The display name fills {0} in the description. When currentBuilding is null and no unit
        // type was found, it is built from an empty type name.
        setTitleAndDescriptionTerm(title, title, CWUtil.getDisplayName(buildingType));

        if (m_iridiumLabel) { m_iridiumLabel.SetActive(false); }
        if (m_carbonLabel) { m_carbonLabel.SetActive(false); }
        if (m_uraniumLabel) { m_uraniumLabel.SetActive(false); }
        if (m_quantaLabel) { m_quantaLabel.SetActive(false); }
        if (m_resourcesPanel) { m_resourcesPanel.SetActive(false); }

        // Cancel only hides the dialog, while Stop fires the pending operation.
        if (m_cancelButtonHolder) { m_cancelButtonHolder.SetActive(true); }
        if (m_buyWithQuantaHolder) { m_buyWithQuantaHolder.SetActive(false); }
        if (m_stopButtonHolder) { m_stopButtonHolder.SetActive(true); }
        if (m_reinforceButtonHolder) { m_reinforceButtonHolder.SetActive(false); }
        if (m_removeButtonHolder) { m_removeButtonHolder.SetActive(false); }
        if (m_reinforceUnitsHolder) { m_reinforceUnitsHolder.SetActive(false); }
    }

    /// <summary>
    /// Lists every troop that can be reinforced, with icon and count, and the total reinforce cost.
    /// It does nothing unless the pending operation is ReinforceAllTroops and both the prefab and
    /// the holder are assigned.
    /// </summary>
    public void createReinforce()
    {
        PendingEconomyOperation pendingOperation = Singleton<EconomyController>.instance.getPendingOperation();
        if (pendingOperation == null || pendingOperation.m_operationType != PendingEconomyOperation.eOperationType.ReinforceAllTroops || m_reinforceUnitsPrefab == null || m_reinforceUnitsHolder == null)
        {
            return;
        }

        setTitleAndDescriptionTerm(m_unitReinforceAllTermMidfix, m_unitReinforceAllTermMidfix);

        // Remove old reinforce units
        foreach (Transform child in m_reinforceUnitsHolder.transform)
        {
            // Unity's Destroy takes effect only after the current frame's update, so the children
            // can be enumerated safely while they are being removed.
            GameObject.Destroy(child.gameObject);
        }

        // Create a unit element for each reinforceable unit
        int reinforceableCost;
        var reinforceableTroops = new System.Collections.Generic.List<ReinforcableTroop>();
        // Fills the list and returns the total cost of all listed troops through
        // reinforceableCost.
        PrefabSingleton<Player>.instance.getReinforcableTroops(reinforceableTroops, out reinforceableCost);
        foreach (var reinforceableTroop in reinforceableTroops)
        {
            var tempGameObject = GameObject.Instantiate(m_reinforceUnitsPrefab);
            // Passing false keeps the prefab's local layout values under the holder instead of
            // keeping its world position.
            tempGameObject.transform.SetParent(m_reinforceUnitsHolder.transform, false);
            // The prefab must carry an AttackingUnitElement, because its icon and amount fields
            // are set without a null check.
            AttackingUnitElement unitElement = tempGameObject.GetComponent<AttackingUnitElement>();
            // Each troop is shown with the small level-1 sprite for its type.
            unitElement.m_unitIcon.sprite = Singleton<GameData>.instance.getSprite(reinforceableTroop.m_typeName, 1, eSpriteSize.Small);
            unitElement.m_amountText.text = reinforceableTroop.m_unitCount.ToString();
        }

        if (m_reinforceCostText)
        {
            m_reinforceCostText.text = reinforceableCost.ToString();
        }

        if (m_resourcesPanel) { m_resourcesPanel.SetActive(false); }

        if (m_cancelButtonHolder) { m_cancelButtonHolder.SetActive(false); }
        if (m_buyWithQuantaHolder) { m_buyWithQuantaHolder.SetActive(false); }
        if (m_stopButtonHolder) { m_stopButtonHolder.SetActive(false); }
        if (m_reinforceButtonHolder) { m_reinforceButtonHolder.SetActive(true); }
        if (m_removeButtonHolder) { m_removeButtonHolder.SetActive(false); }
        if (m_reinforceUnitsHolder) { m_reinforceUnitsHolder.SetActive(true); }
    }

    public void onStopButtonClicked()
    {
        // Goes ahead with the pending operation as it stands, with no purchase of missing
        // resources.
        hide();

        // Run the pending operation i.e. go ahead with it anyway
        Singleton<EconomyController>.instance.firePendingOperation();
    }

    public void onCancelButton()
    {
        hide();
    }

    public void onRemoveButton()
    {
        // Relies on the operation queued by createRemoveNature, which always sets m_economyData.
        PendingEconomyOperation pendingOperation = Singleton<EconomyController>.instance.getPendingOperation();
        if (pendingOperation == null)
        {
            return;
        }

        // Remove the terrain (with its remainder refund) if the player has the resources, or if its free to remove
        if (pendingOperation.m_economyData.isFulfilled(1))
        {
            // Try to remove pending
            hide();
            Singleton<EconomyController>.instance.firePendingOperation();
        }
        else
        {
            // Offer to buy
            createBuyMissing();
        }
    }

    /// <summary>
    /// Queues a RemoveTerrain operation for a terrain building and shows its cost and refund. The
    /// operation's cost is the building's iridium and instant quanta, minus whatever the matching
    /// obstacle prefab stores. For example, an iridium cost of 100 with StoreIridium 30 and
    /// StoreCarbon 20 leaves iridium 70 and carbon -20.
    /// </summary>
    public void createRemoveNature(Building currentBuilding)
    {
        if (currentBuilding == null || currentBuilding.m_upgradeEconomy == null)
        {
            return;
        }

        EconomyData originalEconomy = currentBuilding.m_upgradeEconomy;

        PendingEconomyOperation pendingOperation = new PendingEconomyOperation();
        pendingOperation.m_targetBuilding = currentBuilding;
        pendingOperation.m_operationType = PendingEconomyOperation.eOperationType.RemoveTerrain;
        pendingOperation.m_economyData = new EconomyData();
        pendingOperation.m_economyData.m_iridium = originalEconomy.m_iridium;
        pendingOperation.m_economyData.m_instantQuanta = originalEconomy.m_instantQuanta;

        // The obstacle prefab is found by type name plus "_" plus level, using the Mars terrain
        // type. Its level and base class then key the refund parameters.
        string obstaclePrefabName = Singleton<GameData>.instance.getObstaclePrefabNameByTerrainType(currentBuilding.typeName + "_" + currentBuilding.m_level.ToString(), CWTerrain.Type.Mars);
        int level = CWUtil.getPrefabLevel(obstaclePrefabName);
        string baseClassName = CWUtil.getPrefabBaseClassName(obstaclePrefabName);

        EconomyData refund = new EconomyData();
        // Each Store parameter defaults to 0 when missing, which leaves that resource unchanged in
        // the operation.
        refund.m_carbon = Singleton<GameData>.instance.getParamInt(baseClassName, "StoreCarbon", level, 0);
        refund.m_iridium = Singleton<GameData>.instance.getParamInt(baseClassName, "StoreIridium", level, 0);
        refund.m_uranium = Singleton<GameData>.instance.getParamInt(baseClassName, "StoreUranium", level, 0);
        refund.m_quanta = Singleton<GameData>.instance.getParamInt(baseClassName, "StoreQuanta", level, 0);

        pendingOperation.m_economyData.m_carbon -= refund.m_carbon;
        pendingOperation.m_economyData.m_iridium -= refund.m_iridium;
        pendingOperation.m_economyData.m_uranium -= refund.m_uranium;
        pendingOperation.m_economyData.m_quanta -= refund.m_quanta;

        // Queuing makes this the pending operation that onRemoveButton and createBuyMissing later
        // read from EconomyController.
        Singleton<EconomyController>.instance.queueOperation(pendingOperation);

        setTitleAndDescriptionTerm(m_removeTerrainTermMidfix, m_removeTerrainTermMidfix, CWUtil.getDisplayName(currentBuilding.typeName));
        // The title is formatted with the building's display name after its term has been set.
        CWUtil.localizeTranslationFormat(m_titleText, CWUtil.getDisplayName(currentBuilding.typeName));
        // The remove cost shows the full iridium cost, not the net amount after the refund.
        m_removeCostText.text = originalEconomy.m_iridium.ToString();
        // Refund labels appear for any nonzero amount, unlike buy mode, which shows only positive
        // shortfalls.
        m_carbonLabel.SetActive(refund.m_carbon != 0);
        m_carbonText.text = refund.m_carbon.ToString();
        m_iridiumLabel.SetActive(refund.m_iridium != 0);
        m_iridiumText.text = refund.m_iridium.ToString();
        m_uraniumLabel.SetActive(refund.m_uranium != 0);
        m_uraniumText.text = refund.m_uranium.ToString();
        m_quantaLabel.SetActive(refund.m_quanta != 0);
        m_quantaText.text = refund.m_quanta.ToString();

        if (m_resourcesPanel)
        {
            m_resourcesPanel.SetActive(true);
        }

        if (m_cancelButtonHolder)
        {
            m_cancelButtonHolder.SetActive(false);
        }
        if (m_buyWithQuantaHolder)
        {
            m_buyWithQuantaHolder.SetActive(false);
        }
        if (m_stopButtonHolder)
        {
            m_stopButtonHolder.SetActive(false);
        }
        if (m_reinforceButtonHolder)
        {
            m_reinforceButtonHolder.SetActive(false);
        }
        if (m_removeButtonHolder)
        {
            m_removeButtonHolder.SetActive(true);
        }
        if (m_reinforceUnitsHolder)
        {
            m_reinforceUnitsHolder.SetActive(false);
        }
    }

    /// <summary>
    /// Shows the quanta price of rushing or instantly finishing the pending operation. The price is
    /// the operation's rush quanta plus its quanta cost.
    /// </summary>
    public void createRush()
    {
        PendingEconomyOperation pendingOperation = Singleton<EconomyController>.instance.getPendingOperation();
        if (pendingOperation == null || pendingOperation.m_economyData == null)
        {
            return;
        }

        // No actual quanta can be involved in the transaction
        m_calculatedQuanta = 0;
        m_missingEconomy = new EconomyData();

        // Handle rush builder needed
        EconomyData pendingEconomyData = pendingOperation.m_economyData;

        int costQuanta = pendingEconomyData.rushQuanta + pendingEconomyData.m_quanta;
        m_costQuantaText.text = costQuanta.ToString();

        // A free rush skips the dialog and goes straight to onBuyButton. That hides the dialog and
        // fires the operation once the player's quanta cover any builder rush it adds.
        if (costQuanta == 0)
        {
            // Zero so there can't be a dialog
            onBuyButton();
            return;
        }

        string title = null;
        if (pendingOperation.m_operationType == PendingEconomyOperation.eOperationType.RushAllTroops)
        {
            title = m_rushTroopsTermMidfix;
        }
        else if (pendingOperation.m_operationType == PendingEconomyOperation.eOperationType.RushBuilding ||
            pendingOperation.m_operationType == PendingEconomyOperation.eOperationType.RushUpgradeUnit ||
            pendingOperation.m_operationType == PendingEconomyOperation.eOperationType.RushLoadUnit)
        {
            // For rush operations on a building that is still upgrading, the title follows the
            // kind of work in progress. A building that is not upgrading gets the instant-upgrade
            // text.
            if (pendingOperation.m_targetBuilding != null && pendingOperation.m_targetBuilding.isUpgrading())
            {
                switch (pendingOperation.m_targetBuilding.m_upgradeTypeInProgess)
                {
                    case Building.eUpgradeProcessType.LandingPadLoad:
                        title = m_rushTroopsTermMidfix;
                        break;
                    case Building.eUpgradeProcessType.SelfUpgrade:
                        title = m_rushConstructionTermMidfix;
                        break;
                    case Building.eUpgradeProcessType.UnitUpgrade:
                        title = m_rushUpgradeTermMidfix;
                        break;
                }
            }
            else
            {
                title = m_instantUpgradeTermMidfix;
            }
        }
        else
        {
            title = m_instantUpgradeTermMidfix;
        }

        // In the description, {0} is the quanta cost and {1} is the pending prefab's display name.
        setTitleAndDescriptionTerm(title, title, costQuanta, CWUtil.getDisplayName(pendingOperation.m_prefabTypeName));

        if (m_resourcesPanel)
        {
            m_resourcesPanel.SetActive(false);
        }

        if (m_cancelButtonHolder)
        {
            m_cancelButtonHolder.SetActive(false);
        }
        if (m_buyWithQuantaHolder)
        {
            m_buyWithQuantaHolder.SetActive(true);
        }
        if (m_stopButtonHolder)
        {
            m_stopButtonHolder.SetActive(false);
        }
        if (m_reinforceButtonHolder)
        {
            m_reinforceButtonHolder.SetActive(false);
        }
        if (m_removeButtonHolder)
        {
            m_removeButtonHolder.SetActive(false);
        }
        if (m_reinforceUnitsHolder)
        {
            m_reinforceUnitsHolder.SetActive(false);
        }
    }

    /// <summary>
    /// Sets the title through its Localize component's term, and translates and formats the
    /// description immediately. An empty or null description midfix falls back to the title midfix.
    /// m_titleText must carry a Localize component. Because string.Format is used, a translation
    /// with more placeholders than the given parameters throws a FormatException, while extra
    /// parameters are ignored.
    /// </summary>
    private void setTitleAndDescriptionTerm(string titleMidfix, string descriptionMidfix, params object[] descriptionParams)
    {
        // Title
        Localize localize = m_titleText.GetComponent<Localize>();
        string titleTerm = allTermsPrefix + titleMidfix + titleTermPostfix;
        localize.SetTerm(titleTerm, null);

        // Description
        string descriptionTerm = allTermsPrefix + (string.IsNullOrEmpty(descriptionMidfix) ? titleMidfix : descriptionMidfix) + descriptionTermPostfix;
        m_descriptionText.text = string.Format(LocalizationManager.GetTermTranslation(descriptionTerm), descriptionParams);
    }
}
