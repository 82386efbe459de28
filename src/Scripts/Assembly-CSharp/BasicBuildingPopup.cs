/*
 * Drives the popup over a building. Start finds the parent Miner and Building, and each Update
 * scales the upgrade-available icon with zoom and picks which buttons and indicators to show from
 * the building's upgrade state and selection. The buy and discard handlers act on a placed but not
 * yet bought building: buy fires the pending economy operation or opens a dialog to buy what is
 * missing, and discard removes the building from the playfield.
 */
using UnityEngine;
using UnityEngine.UI;

public class BasicBuildingPopup : PopupController
{
	[PopupButtonVisible(new PopupController.BaseType[] { PopupController.BaseType.HomeBase })]
	[Header("Overlay icons")]
	public Image m_upgradeAvailableIcon;

	[PopupButtonVisible(new PopupController.BaseType[] { PopupController.BaseType.HomeBase, PopupController.BaseType.TutorialAlways })]
	public Button m_buttonUpResource;

	public Image m_buttonUpIcon;

	public EnabledDisabledGraphic m_enableDisableUpResourceButton;

	public EnabledDisabledGraphic m_enableDisableUpResourceImage;

	[PopupButtonVisible(new PopupController.BaseType[] { PopupController.BaseType.HomeBase, PopupController.BaseType.TutorialAlways })]
	[Header("Buttons")]
	public Button m_buttonBuy;

	[PopupButtonVisible(new PopupController.BaseType[] { PopupController.BaseType.HomeBase, PopupController.BaseType.TutorialAlways })]
	public Button m_buttonDiscardBuy;

	public override void Start()
	{
		base.Start();
		m_miner = base.gameObject.GetComponentInParent<Miner>();
		m_building = base.gameObject.GetComponentInParent<Building>();
		if (m_building != null)
		{
			if (m_building.m_upgradeTypeInProgess != Building.eUpgradeProcessType.None)
			{
				m_building.getUpgradingIcon();
			}
			if (m_miner != null && m_buttonUpIcon != null)
			{
				m_buttonUpIcon.sprite = Singleton<GameData>.instance.getSprite(m_miner.m_miningType.ToString().ToLower(), -1, eSpriteSize.Small);
			}
			// If the building was selected before Start ran, onBuildingSelected is called so the
			// popup matches.
			if (m_building.isSelected)
			{
				onBuildingSelected();
			}
		}
	}

	public void Update()
	{
		setZoomLevel();
		// Without a building, or when setShowType returns false, nothing else happens this frame.
		if (!(m_building == null) && setShowType())
		{
			if (m_building.m_upgradeTypeInProgess == Building.eUpgradeProcessType.NotBoughtYet)
			{
				showButton(m_buttonBuy, true);
				showButton(m_buttonDiscardBuy, true);
				placeButtonsInArc();
			}
			else if (m_building.isSelected)
			{
				showIndicator(m_buttonUpResource, false);
				showIndicator(m_upgradeAvailableIcon, false);
			}
			else
			{
				if (showIndicator(m_buttonUpResource, hasEnoughHarvestedToShowUpButton() && m_building.m_upgradeTypeInProgess == Building.eUpgradeProcessType.None))
				{
					bool hasEnoughHarvested = hasEnoughHarvestedToShowInnerButton();
					// When disabled, the button keeps full saturation if enough is harvested for
					// the inner button and goes grey otherwise, while the image always goes grey.
					// Both switch on hasPlayerMoreCapacity.
					m_enableDisableUpResourceButton.m_disabledSaturation = (hasEnoughHarvested ? 1f : 0f);
					m_enableDisableUpResourceButton.changeGraphic(hasPlayerMoreCapacity());
					m_enableDisableUpResourceImage.m_disabledSaturation = 0f;
					m_enableDisableUpResourceImage.changeGraphic(hasPlayerMoreCapacity());
				}
				showIndicator(m_upgradeAvailableIcon, upgradeAvailable());
				// A nonzero start tick marks an upgrade that has begun, and its timer is forced
				// fully visible.
				if (m_building != null && m_building.m_activeStartUpgradeUTC.Ticks != 0L && m_building.m_upgradeBar != null)
				{
					HumanReadableTimer timer = ((!(m_building.m_upgradeBar != null)) ? null : m_building.m_upgradeBar.GetComponent<HumanReadableTimer>());
					if (timer != null && timer.canvasGroup != null)
					{
						timer.canvasGroup.alpha = 1f;
					}
				}
			}
		}
	}

	public override float setZoomLevel()
	{
		float zoom = base.setZoomLevel();
		if ((bool)m_upgradeAvailableIcon)
		{
			// Scale is linear in zoom: zoom 2, multiplier 0.5 and offset 0.1 give a uniform scale
			// of 1.1.
			float iconScale = zoom * m_upgAvailableCamDistanceToZoomMultiplier + m_upgAvailableCamDistanceToZoomOffset;
			m_upgradeAvailableIcon.transform.localScale = new Vector3(iconScale, iconScale, iconScale);
		}
		return zoom;
	}

	public void onClickBuyButton()
	{
		PendingEconomyOperation pendingEcOp = m_building.m_pendingEcOp;
		BuildElement pendingSource = m_building.m_pendingSource;
		// The operation fires when the cost for one unit is met and either no build team is needed
		// or no building is upgrading. Tutorial mode skips both checks; otherwise the buy-missing
		// dialog opens, with the quanta store set to return to it.
		if ((pendingSource.m_economyData.isFulfilled(1) && (!pendingEcOp.requiresBuildTeam() || BasicSingleton<Playfield>.instance.getUpgradingBuilding() == null)) || Singleton<StoryController>.instance.isInTutorialMode())
		{
			Singleton<EconomyController>.instance.firePendingOperation();
			return;
		}
		Debug.LogFormat("Not enough resources to start building. {0}", new object[1] { pendingSource.m_economyData.ToString() });
		QuantaStoreScreen.setScreenNameToReShow(ScreenType.confirmDialog);
		SmallCommonConfirmDialog smallCommonConfirmDialog = GUIController.instance.showScreen(ScreenType.confirmDialog) as SmallCommonConfirmDialog;
		if (smallCommonConfirmDialog != null)
		{
			smallCommonConfirmDialog.createBuyMissing();
		}
	}

	public void onClickDiscardBuyButton()
	{
		BasicSingleton<Playfield>.instance.removeBuilding(m_building);
		// Clearing m_building makes Update stop acting on the removed building.
		m_building = null;
		BasicSingleton<Playfield>.instance.m_aboutToBuy = null;
	}
}
