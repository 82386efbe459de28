/*
 * Decides whether the instant-rush and reinforce buttons appear for the troops on the landing
 * pads, and on click queues one combined economy operation and opens the matching dialog. OnEnable
 * counts once straight away and subscribes to economy and tutorial changes, but those events only
 * set a flag. Update clears that flag and recounts at most once per frame, however many events
 * arrive. Between recounts, while any troop is loading, Update re-sums the remaining rush cost
 * every frame so the shown price keeps falling as loading proceeds. onClick charges the cached
 * m_quantaAmountToDisplay, so it depends on the latest count or per-frame re-sum.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class TroopInstantUpgrade : MonoBehaviour
{
    public Button m_instantButton;
    public Text m_instantQuantaAmountText;
    public Button m_reinforceButton;

    /// <summary>
    /// Total remaining rush quanta of loading troops, both shown on the instant button and charged
    /// by onClick.
    /// </summary>
    private int m_quantaAmountToDisplay;

    private bool m_hasInProgress;
    private bool m_hasNotFull;

    private bool m_updateButtonsOnNextFrame = true;
    void OnEnable()
    {
        updateButtonVisibilities();
        // Set after the immediate count so the first Update counts again.
        m_updateButtonsOnNextFrame = true;

        if(Singleton<EconomyController>.isCreated()){
            EconomyController.instance.OnEconomyChanged += requestUpdate;
        }
		if (Singleton<StoryController>.isCreated())
		{
            Singleton<StoryController>.instance.onTutorialChanged += requestUpdate;
		}
    }

    void OnDisable()
    {
        if (Singleton<EconomyController>.isCreated())
        {
            EconomyController.instance.OnEconomyChanged -= requestUpdate;
        }
		if (Singleton<StoryController>.isCreated())
		{
			Singleton<StoryController>.instance.onTutorialChanged -= requestUpdate;
		}
    }

    /// <summary>
    /// Event handler; it defers the recount to Update instead of doing it inside the event.
    /// </summary>
    public void requestUpdate()
    {
        m_updateButtonsOnNextFrame = true;
    }

    private void Update()
    {
        if (m_updateButtonsOnNextFrame)
        {
            m_updateButtonsOnNextFrame = false;
            updateButtonVisibilities();
        }
        else if (m_hasInProgress && m_instantQuantaAmountText != null)
        {
            // Unlike the full recount, this sum does not skip troops that are typeless or at full
            // unit count; it only refreshes the price and never changes button visibility.
            m_quantaAmountToDisplay = Player.instance.m_troopsInLandingPads.Sum(x => x.isLoading() ? x.calculateRemainingRushQuanta(-999f) : 0);
            m_instantQuantaAmountText.text = m_quantaAmountToDisplay.ToString();
        }
    }

    public void updateButtonVisibilities()
    {
        m_quantaAmountToDisplay = 0;
        m_hasInProgress = false;
        m_hasNotFull = false;
		// In tutorial mode the loop is skipped, so both flags stay false, both buttons hide and
		// the text shows 0.
		if(!Singleton<StoryController>.isCreated() || !Singleton<StoryController>.instance.isInTutorialMode()){
	        foreach (Troop troop in Player.instance.m_troopsInLandingPads)
	        {
	            // A troop with 5 of 5 units is skipped even while loading, so it neither shows a
	            // button nor adds to the cost.
	            if (troop == null || troop.hasNoType() || troop.m_unitCount == troop.getMaxUnitCount())
	            {
	                continue;
	            }

	            if (troop.isLoading())
	            {
	                m_hasInProgress = true;
	                m_quantaAmountToDisplay += troop.calculateRemainingRushQuanta(-999);
	            }
	            else
	            {
	                m_hasNotFull = true;
	            }
	        }
		}

        if (m_instantButton)
        {
            m_instantButton.gameObject.SetActive(m_hasInProgress);
        }

        if (m_instantQuantaAmountText)
        {
            m_instantQuantaAmountText.text = m_quantaAmountToDisplay.ToString();
        }

        if (m_reinforceButton)
        {
            m_reinforceButton.gameObject.SetActive(m_hasNotFull);
        }
    }

    public void onClick(bool instantButtonClicked)
    {
        EconomyData combinedEconomyData = new EconomyData();
        PendingEconomyOperation operation = new PendingEconomyOperation();

        if (instantButtonClicked)
        {
            operation.m_operationType = PendingEconomyOperation.eOperationType.RushAllTroops;
            combinedEconomyData.m_quanta = m_quantaAmountToDisplay;
        }
        else
        {
            operation.m_operationType = PendingEconomyOperation.eOperationType.ReinforceAllTroops;

            // The reinforce cost is the iridium total filled in through the out parameter.
            Player.instance.getReinforcableTroops(null, out combinedEconomyData.m_iridium);
        }

        operation.m_timedUpgrade = false;
        operation.m_economyData = combinedEconomyData;

        // The operation is queued before affordability is checked, so the dialogs that follow act
        // on it.
        EconomyController.instance.queueOperation(operation);

        bool isFulfilled = combinedEconomyData.isFulfilled(1);

        QuantaStoreScreen.setScreenNameToReShow(null);
        SmallCommonConfirmDialog confirmDialog = GUIController.instance.getScreenByType(ScreenType.confirmDialog) as SmallCommonConfirmDialog;

        // Every reinforce click and any affordable rush opens the confirm dialog; an unaffordable
        // rush skips it and opens the not-enough-quanta dialog below.
        if (isFulfilled || instantButtonClicked == false)
        {
            GUIController.instance.showScreen(ScreenType.confirmDialog);

            if (confirmDialog == null)
            {
                return;
            }
        }

        if (!isFulfilled)
        {
            if (instantButtonClicked)
            {
                GUIController.instance.showScreen(ScreenType.notEnoughQuantaDialog);
                Debug.LogFormat("Not enough quanta to upgrade instantly. {0}", m_quantaAmountToDisplay.ToString());
            }
            else
            {
                // A reinforce the player cannot afford gets the buy-missing variant of the confirm
                // dialog.
                confirmDialog.createBuyMissing();
            }
        }
        else
        {
            if (instantButtonClicked)
            {
                confirmDialog.createRush();
            }
            else
            {
                confirmDialog.createReinforce();
            }
        }
    }
}
