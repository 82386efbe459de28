/*
 * Tracks one timed upgrade that runs while the game is away, and applies its result once the end
 * time passes. The owner polls update(), which returns true when the UTC clock reaches m_endTime.
 * It then calls finishUpgradeProcess(), which switches on m_type. A self upgrade raises the
 * player's storage caps, sets the special-building level and shows a message. A unit upgrade
 * finishes the upgrade of the player's current unit type, and a landing pad load finishes the
 * troop's loading.
 */
using System;

public class OfflineUpgradeTimer {
	public const String 	onFinishedMessageType = "OfflineUpgradeFinished";

	public DateTime				m_endTime;
	public string m_typeName;
	public Building.eSpecialBuildingType m_specialBuildingType;
	/// <summary>
	/// Stays -1 until set; a value of 1 is treated as a fresh build rather than an upgrade when the
	/// finished message is chosen.
	/// </summary>
	public int m_newBuildingLevel = -1;
	public Troop m_troop;
	public Building.eUpgradeProcessType m_type;
	public int m_carbonWarehouseAddendum;
	public int m_iridiumWarehouseAddendum;
	public int m_uraniumWarehouseAddendum;


	public bool update() {
		// special case for landing pad, dispatch unit creation
		if (m_type == Building.eUpgradeProcessType.LandingPadLoad && m_troop != null) {
			// While loading, each poll lets the troop count built units; a true result sends the
			// finished message, independent of the end time check below.
			bool finished = m_troop.checkBuildCount();
			if (finished) {
				MessageDispatcher.sendMessage(onFinishedMessageType);
			}
		}
		return DateTime.UtcNow.Ticks >= m_endTime.Ticks;
	}

	public void finishUpgradeProcess() {
		switch (m_type) {
			case Building.eUpgradeProcessType.SelfUpgrade:
				if (! String.IsNullOrEmpty(m_typeName)) {
					if (m_specialBuildingType != Building.eSpecialBuildingType.None) {
						PrefabSingleton<Player>.instance.setSpecialBuilding(m_specialBuildingType, m_newBuildingLevel, m_typeName);
					}
					PrefabSingleton<Player>.instance.m_carbonMaxStorage += m_carbonWarehouseAddendum;
					PrefabSingleton<Player>.instance.m_iridiumMaxStorage += m_iridiumWarehouseAddendum;
					PrefabSingleton<Player>.instance.m_uraniumMaxStorage += m_uraniumWarehouseAddendum;
					if (ResourceHUDScreenController.instance) {
						ResourceHUDScreenController.instance.setRefresh(false);
					}
					if (! Singleton<CWFactory>.instance.isMine(m_typeName)) {
						if (m_newBuildingLevel == 1) {
							CWFactory.AssetElem assetElem = Singleton<CWFactory>.instance.getAssetElem(m_typeName);
							// Matching "urret" catches both "Turret" and "turret" in the asset
							// path; a missing asset element counts as a plain building.
							bool turretBuild = assetElem != null && assetElem.m_assetPath.Contains("urret");
							SystemMessages.showMessage(turretBuild ? SystemMessages.buildTurretFinishedTerm : SystemMessages.buildFinishedTerm, null, CWUtil.getDisplayName(m_typeName), m_newBuildingLevel);
						} else {
							SystemMessages.showMessage(SystemMessages.upgradeFinishedTerm, null, CWUtil.getDisplayName(m_typeName), m_newBuildingLevel);
						}
					}
				}
				break;
			case Building.eUpgradeProcessType.UnitUpgrade:
				UnitTypeDescriptor upgradingUnitType = PrefabSingleton<Player>.instance.getUpgradingUnitTypeDescriptor();
				if (upgradingUnitType != null) {
					upgradingUnitType.finishUpgrade();
				}
				break;
			case Building.eUpgradeProcessType.LandingPadLoad:
				if (m_troop != null) {
					if (m_troop.checkLoadingFinished()) {
						m_troop.finishLoading(true);
					}
				}
				break;
			default:
				break;
		}
	}
}
