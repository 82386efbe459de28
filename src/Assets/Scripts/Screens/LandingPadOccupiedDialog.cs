/*
 * Shows a dialog for a landing pad that already holds a troop, or passes straight on to the
 * landing-pad build screen when the pad is empty and not loading. createAndShow caches the pad,
 * fills in the unit sprites and the current count, and, when the troop is below its maximum and
 * not loading, prices a refill through prepareRefill. The cached pad, unit type name and economy
 * data are shared state that the button handlers read later, so createAndShow must have run with a
 * valid pad before either button is used.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class LandingPadOccupiedDialog : CWScreen
{
    public Image m_smallUnitImage;
    public Image m_hugeUnitImage;
    public Text m_currentAmountText;
    public GameObject m_refillPanel;
    public Text m_refillAmountText;
    public Image m_refillSmallUnitImage;
    public Text m_refillCostIridium;
    public Text m_refillTime;

    LandingPadComponent m_landingPadComponent;
    string m_prefabTypeName;
    EconomyData m_economyData;

    void Awake()
    {    
    }

    public void createAndShow(LandingPadComponent newLandingPadComponent)
    {
        // A null pad or a pad without a troop clears the cached pad and returns without opening
        // any screen.
        if (newLandingPadComponent == null || newLandingPadComponent.m_troop == null)
        {
            m_landingPadComponent = null;
            return;
        }

        m_landingPadComponent = newLandingPadComponent;
        Troop troop = m_landingPadComponent.m_troop;
        // A troop with no type counts as zero units whatever its unit count, so it is never
        // offered a refill.
        int currentAmount = troop.hasNoType() ? 0 : troop.m_unitCount;
        int maxAmount = troop.getMaxUnitCount();
        // For example, 7 of 10 units shows a refill of 3, while 10 of 10 hides the refill panel.
        bool showRefillButton = currentAmount != maxAmount && !troop.hasNoType();

        // An empty pad that is not loading skips this dialog and opens the build screen instead.
        if (!troop.isLoading() && currentAmount == 0)
        {
            showLandingPadDialog();
            return;
        }

        m_prefabTypeName = troop.m_unitType;
        m_smallUnitImage.sprite = Singleton<GameData>.instance.getSprite(m_prefabTypeName, troop.m_level, eSpriteSize.Small);
        m_hugeUnitImage.sprite = Singleton<GameData>.instance.getSprite(m_prefabTypeName, troop.m_level, eSpriteSize.Huge);

        m_currentAmountText.text = currentAmount.ToString();

        m_refillPanel.SetActive(showRefillButton && !troop.isLoading());
        if (showRefillButton && !troop.isLoading())
        {
            // Must run before the cost and time labels are filled, because it sets m_economyData.
            prepareRefill();
            m_refillAmountText.text = (maxAmount - currentAmount).ToString();
            m_refillSmallUnitImage.sprite = m_smallUnitImage.sprite;
            m_refillCostIridium.text = m_economyData.m_iridium.ToString();
            m_refillTime.text = HumanReadableTimer.formatTime(m_economyData.m_timeToFinish, true);
        }

        // disable quanta store screen from being reopened if it was closed for this one
        QuantaStoreScreen.setScreenNameToReShow(m_sceenType);
        // open this screen
        GUIController.instance.showScreen(ScreenType.landingPadOccupied);
    }

    public void prepareRefill()
    {
        int availableCount = 0;
        // Gets the theoretical refill cost for this unit type, takes its difference against the
        // troop's multiplied build economy, and then clamps the result to zero.
        m_landingPadComponent.m_troop.getTheoreticalMultipliedCost(m_prefabTypeName, out availableCount, out m_economyData, Troop.TheoreticalMode.RefillIfThereAreSome);

        // edit economy data
        m_economyData = EconomyData.difference(m_economyData, m_landingPadComponent.m_troop.m_multipliedBuildEconomy, true/*set to that value*/);
        //we do not allow negative values
        m_economyData = m_economyData.clampToZero();
    }

    public void onChangeTroopsButtonClicked()
    {
        showLandingPadDialog();
    }

    public void onRefillButtonClicked()
    {
        // prepare the economy again:
        BuildElement buildElement = new BuildElement()
            {
                m_economyData = m_economyData,
                m_prefabTypeName = m_prefabTypeName,
            };

        var buildScreen = GUIController.instance.getScreenByType(ScreenType.landingPad) as BuildScreen;
        // Hands the refill to the build screen as an element priced with the economy computed in
        // createAndShow, and passes a copy of the pad's disabled categories.
        buildScreen.m_troop = m_landingPadComponent.m_troop;
        buildScreen.setDisabledCategories(new List<eBuildCategory>(m_landingPadComponent.m_disabledCategories));
        buildScreen.onElementClicked(buildElement, true); //the buildscreen deals with it from here
        
        hide();
    }

    void showLandingPadDialog()
    {
        //BuildScreen.landingpad by default
        hide();
        // The troop and a copy of the disabled categories are only set if the landingPad screen is
        // a BuildScreen, but that screen is shown either way.
        BuildScreen buildScreen = GUIController.instance.getScreenByType(ScreenType.landingPad) as BuildScreen;
        if (buildScreen)
        {
            buildScreen.m_troop = m_landingPadComponent.m_troop;
            buildScreen.setDisabledCategories(new List<eBuildCategory>(m_landingPadComponent.m_disabledCategories));
            // In case we come from a quanta store screen, that quanta store will destroy itself in this method at the next call. So we set our name invalid for the reopen:
            QuantaStoreScreen.setScreenNameToReShow(ScreenType.landingPad);
        }
        GUIController.instance.showScreen(ScreenType.landingPad);
    }
}
