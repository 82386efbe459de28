using UnityEngine;

public class BuildElement : MonoBehaviour {
	[Header("GUI")]
	// Interactive elements
	public UnityEngine.UI.Button buyButton;

	// References to updateable fields.
	public UnityEngine.UI.Image m_unitIcon;                    // Texture of the unit represented by this object.
	public UnityEngine.UI.Image m_unitIconBackground;			// Background texture of the unit represented by this object.
	public UnityEngine.UI.Text m_titleText;
	public UnityEngine.UI.Text m_descriptionText;
	public GameObject m_detailsPanel;						// Panel containing resources and construction time.
	public GameObject m_iridiumHolder;
	public UnityEngine.UI.Text m_iridiumAmount;			// Label of required amount of iridium.
	public UnityEngine.UI.Image m_iridiumAmountIcon;		// Required resource icon.
	public GameObject m_carbonHolder;								
	public UnityEngine.UI.Text m_carbonAmount;				// Label of required amount of carbon.
	public GameObject m_uraniumHolder;
	public UnityEngine.UI.Text m_uraniumAmount;			// Label of required amount of uranium.
    public EnabledDisabledGraphic[] m_graphicToChangeWhenDisabled;
    public GameObject m_buildTimeHolderToHide;							// Gameobject that holds build time, so that it can be hidden if needed.
	public UnityEngine.UI.Text m_buildTimeText;							// Label of required amount of time.
	public bool m_timeInMinutesOnly;
	public UnityEngine.UI.Text m_buildAmountText;
	public UnityEngine.UI.Text m_currentAndMaxText;						// Label of used amount/maximum amount of given structure.

	public GameObject m_upgradeNeededPanel;								// Panel containing Upgrade needed message.
	public UnityEngine.UI.Text m_upgradeNeededDescriptionText;				// Description text of upgrade requirements.

	[Header("Runtime variables")]
	public BuildScreen m_owner;										// Owner of this instance.
	public string m_prefabTypeName;										// Original Prefab Name
	public string m_cwPrefabType; // Type of Prefab
	public EconomyData m_economyData;									// Data of resource requirements and building.
	public UnitTypeDescriptor m_unitTypeDescriptor;						// Descriptor of this unit type from player's profile.
	public UnityEngine.Color m_resourceEnoughColor = UnityEngine.Color.white;	// Color of resource value with enough resources.
	public UnityEngine.Color m_resourceMissingColor = UnityEngine.Color.red;		// Color of resource value with missing resources.

	private int m_builtAmount;															// Current count of constructed building of this kind.
	private int m_maxAmount;															// Maximum possible count of constructed building of this kind at current HQ level.
	private int m_buildAmount;															// Maximum count of units that is possible to build currently.
	public int m_currentLevel;													// Current level of given unit.
	private bool m_isEnabled;															// Has the user enough resources to build or upgrade current item, and is the HQ level high enough to allow this unit.
	private bool m_isMaxedOutForThisHQLevel;											// Is the user's count of current object the same as maximum possible at current HQ level.
	private bool m_isMaxedOutTotally;													// Is the user's count of current object the same as maximum possible at current HQ level and HQ level is maximum possible considering the given unit type.
	private bool m_isFulfilled;															// Is enough resources for current upgrade available.
    private bool m_isBuilding;
	public bool m_isMine;
	private bool m_isUnit;
	private bool m_isWeaponry;

	private const string m_alreadyBuildingTerm = "Build/_Common/Already building";
	private const string m_alreadyLoadedTerm = "Build/_Common/Already loaded";
	private const string m_notEnoughSpaceTerm = "Build/_Common/Not enough space";
	private bool m_isAlreadyBuilding;
	/// <summary>
	/// Fills in data about this build / upgrade element.
	/// </summary>
	/// <param name="prefabTypeName">Prefab type name.</param>
	public bool create(string prefabTypeName) {
		if (string.IsNullOrEmpty(prefabTypeName)) {
			return false;
		}

		// The base class name is the key for every later lookup, so it must be set before anything
		// else.
		m_prefabTypeName = CWUtil.getPrefabBaseClassName(prefabTypeName);
		CWFactory.AssetElem assetElem = Singleton<CWFactory>.instance.getAssetElem(m_prefabTypeName);
		if (assetElem == null) {
			return false;
		}

		// The modulo keeps the two lowest decimal digits of the asset's user data as the class id,
		// so 1203 gives 3; only buildings whose id matches the Mine special type count as mines.
		int classId = assetElem.m_userData % 100;
		m_cwPrefabType = assetElem.getClassType();
		m_isUnit = (m_cwPrefabType == "Units");
		m_isWeaponry = (m_cwPrefabType == "Weaponries");
		m_isBuilding = !m_isWeaponry && !m_isUnit;
		m_isMine = (m_isBuilding && classId == ((int)Building.eSpecialBuildingType.Mine));
		if(buyButton == null) {
			buyButton = GetComponent<UnityEngine.UI.Button>();
		}

		if(buyButton) {
			UIElementModifier uem = buyButton.GetComponent<UIElementModifier>();
			if(!uem) {
				uem = buyButton.gameObject.AddComponent<UIElementModifier>();
			}
			// The id becomes "Build_" plus the base name, for example "Build_" followed by the
			// prefab's base class name.
			uem.id = "Build_" + m_prefabTypeName;
		}

		if(m_isWeaponry) {
			// Weaponry is offered only in Upgrade mode, and names containing "Hero" in any case
			// are never listed.
			if(m_owner == null || m_owner.m_buildMode != BuildScreen.buildScreenMode.Upgrade) {
				return false;
			}
			if(m_prefabTypeName.IndexOf("Hero", System.StringComparison.OrdinalIgnoreCase) >= 0) {
				// Heroes are special and cannot be bought.
				return false;
			}
		}

		// A false return from create or recalculate means this element should not be shown.
		return recalculate();
	}

	public bool recalculate() {
		if (!Singleton<GameData>.instance.isRaceCompatible(m_prefabTypeName)) {
			return false;
		}

		bool alreadyLoaded = false;
        bool someSpaceLeft = true;
		// These flags are reset on every call, so a stale state from an earlier troop does not
		// persist.
		m_isAlreadyBuilding = false;
		int requestedLevel = 1;
		m_unitTypeDescriptor = PrefabSingleton<Player>.instance.getUnitTypeDescriptor(m_prefabTypeName);
		// Determine number of instances of a given unit/building that a player already has.
		if (m_owner.m_buildMode == BuildScreen.buildScreenMode.Build) {
			if (m_isBuilding) {
				m_builtAmount = BasicSingleton<Playfield>.instance.getBuildingAmount(m_prefabTypeName);
				m_maxAmount = Singleton<GameData>.instance.getMaxAmount(m_prefabTypeName, 0);
				m_isMaxedOutForThisHQLevel = m_builtAmount >= m_maxAmount;
				if(m_maxAmount == 0 // if there is maximum 0 of given type on a map
				&& Singleton<GameData>.instance.getMaxAmount(m_prefabTypeName, 999) == 0) // if there is even maximum 0 on any HQ level
				{
					return false; // Don't even bother with anything and don't show this element.
				}

                // Maxed out totally needs both the limit reached and the HQ level from
                // getHqLevelOfMoreAmount equal to the player's current HQ level; compare() sorts
                // these to the very end.
                m_isMaxedOutTotally = m_isMaxedOutForThisHQLevel && Singleton<GameData>.instance.getHqLevelOfMoreAmount(m_prefabTypeName, 0) == PrefabSingleton<Player>.instance.getSpecialBuildingLevel(Building.eSpecialBuildingType.Hq);
				if(m_isMine) {
					m_currentLevel = m_unitTypeDescriptor != null ? m_unitTypeDescriptor.m_level : 1;
					m_economyData = Singleton<GameData>.instance.getBuildRequirement(m_prefabTypeName, m_currentLevel);

                } else {
					m_currentLevel = 1;
					m_economyData = Singleton<GameData>.instance.getUpgradeRequirement(m_prefabTypeName, m_currentLevel);	// Cost of 1st instance of given building.
				}
			} else if (m_isUnit) {
				m_currentLevel = m_unitTypeDescriptor != null ? m_unitTypeDescriptor.m_level : 1;

				if (m_owner != null && m_owner.m_troop != null) {
					m_buildAmount = 0;
					Troop troop = m_owner.m_troop;
					troop.getTheoreticalMultipliedCost(m_prefabTypeName, out m_buildAmount, out m_economyData, Troop.TheoreticalMode.RefillIfThereAreSome);
					if (m_buildAmount == 0) {
						someSpaceLeft = false;
					}

					if (troop.isLoading()) {
						if (troop.m_unitType == m_prefabTypeName) {
							// Setting someSpaceLeft back to true makes the "already building"
							// message win over the "not enough space" one for the loading type.
							m_isAlreadyBuilding = true;
							someSpaceLeft = true;
							m_owner.m_elementInProgress = this;
						}
						// While a troop is loading, what it has already committed is subtracted
						// from this cost and the result clamped at zero, so the player only sees
						// the remainder.
						m_economyData = EconomyData.difference(m_economyData, troop.m_multipliedBuildEconomy, true);
						m_economyData = m_economyData.clampToZero();

					} else if (!troop.hasNoType()) {
						if (troop.m_unitType == m_prefabTypeName) {
							// A full troop of the same type counts as already loaded, and the
							// build amount shows the troop's unit count.
							if (troop.m_unitCount == troop.getMaxUnitCount()) {
								m_buildAmount = troop.m_unitCount;
								alreadyLoaded = true;
								someSpaceLeft = true;
							}
						} else {
							int dummy = 0;
							EconomyData discount = null;
							// A troop of another type is valued at its actual count, and that
							// value is taken off this unit's cost. Unlike the loading branch, no
							// clamp to zero follows.
							troop.getTheoreticalMultipliedCost(troop.m_unitType, out dummy, out discount, Troop.TheoreticalMode.UseActualTroopCountForDiscount);
							m_economyData = EconomyData.difference(m_economyData, discount, true);
						}
					}
				} else {
					m_economyData = Singleton<GameData>.instance.getBuildRequirement(m_prefabTypeName, m_currentLevel);
				}
			} else if (m_isWeaponry) {
				m_currentLevel = m_unitTypeDescriptor != null ? m_unitTypeDescriptor.m_level : 1;
			}
		}
		// Upgrade Mode
		else if(m_owner.m_buildMode == BuildScreen.buildScreenMode.Upgrade) {
			// Non-mine buildings always upgrade from level 1, so the requested level is 2; mines
			// and units start from the level stored in the profile.
			if (m_isBuilding && !m_isMine) {
				m_currentLevel = 1;
			}
			else if (m_unitTypeDescriptor != null) {
				m_currentLevel = m_unitTypeDescriptor.m_level;
			}

			requestedLevel = m_currentLevel + 1;
			m_economyData = Singleton<GameData>.instance.getUpgradeRequirement(m_prefabTypeName, requestedLevel);
		}

		// Situations where we don't care about cost:
		if(m_owner.m_buildMode == BuildScreen.buildScreenMode.Upgrade && EconomyData.isNullOrZero(m_economyData)) {
			m_isMaxedOutForThisHQLevel = true; // There's no budget for it, so it's not possible to upgrade this.
		}

        // m_economyData must be set by here. Weaponry in Build mode assigns none, but create()
        // rejects weaponry outside Upgrade mode.
        m_isFulfilled = m_economyData.isFulfilled(0);

		CWUtil.localizeTermFormat(m_titleText, new object[] { m_prefabTypeName });
		CWUtil.localizeTermFormat(m_descriptionText, new object[] { m_prefabTypeName });
		if(m_iridiumHolder) {
			// Resource rows show only for a resource with a nonzero cost when the item is
			// fulfilled and not maxed out.
			m_iridiumHolder.SetActive(m_isFulfilled && !m_isMaxedOutForThisHQLevel && (m_economyData.m_iridium > 0));
		}
		if(m_carbonHolder) {
			m_carbonHolder.SetActive(m_isFulfilled && !m_isMaxedOutForThisHQLevel && (m_economyData.m_carbon > 0));
		}
		if(m_uraniumHolder) {
			m_uraniumHolder.SetActive(m_isFulfilled && !m_isMaxedOutForThisHQLevel && (m_economyData.m_uranium > 0));
		}
		if(m_buildTimeHolderToHide && m_owner) {
            m_buildTimeHolderToHide.SetActive(m_owner.m_buildMode == BuildScreen.buildScreenMode.Build);
		}

		if(m_buildTimeText) {
			int time = m_economyData.m_timeToFinish;

			if(Singleton<StoryController>.instance.isInTutorialMode() &&
				m_owner &&
				m_owner.m_buildMode == BuildScreen.buildScreenMode.Build &&
				m_isUnit) {

				float shortTutorialMaxTime = Singleton<GameData>.instance.getParamFloat(m_prefabTypeName, "BuildTime", m_currentLevel, float.NaN);
				if(!float.IsNaN(shortTutorialMaxTime)) {
                    // BuildTime is in hours, scaled per unit and multiplied by the build amount:
                    // 0.01 gives 36 seconds, and 5 units give 180 seconds. NaN means the parameter
                    // is absent, so the economy time stays.
                    time = Mathf.RoundToInt(3600 * shortTutorialMaxTime) * m_buildAmount;
				}
			}
			m_buildTimeText.text = HumanReadableTimer.formatTime(time, m_timeInMinutesOnly);
		}

		// Show current/maxAmount if it's limited
		if(m_currentAndMaxText) {
			// For example "3 / 5". The label is hidden when there is no limit, that is when the
			// maximum is 0.
			m_currentAndMaxText.text = m_builtAmount + " / " + m_maxAmount;
			m_currentAndMaxText.gameObject.SetActive(m_maxAmount != 0);
		}

		// All five conditions must hold. The details panel, the amount label, the upgrade-needed
		// panel and click handling follow this one flag.
		m_isEnabled = m_isFulfilled && !m_isMaxedOutForThisHQLevel && !m_isAlreadyBuilding && !alreadyLoaded && someSpaceLeft;
		if(m_buildAmountText) {
			// For example "5x". It is hidden when nothing can be built or the element is disabled.
			m_buildAmountText.text = m_buildAmount + "x";
			m_buildAmountText.gameObject.SetActive(m_buildAmount != 0 && m_isEnabled);
		}
		if(m_upgradeNeededPanel) {
			m_upgradeNeededPanel.SetActive(!m_isEnabled);
		}
		if(m_detailsPanel) {
			m_detailsPanel.SetActive(m_isEnabled);
		}

        // Icon and fail reason use the level being requested in Upgrade mode and the current level
        // otherwise.
        int level = m_owner.m_buildMode == BuildScreen.buildScreenMode.Upgrade ? requestedLevel : m_currentLevel;
		if(m_upgradeNeededDescriptionText && !m_isEnabled) {
			string message = "";
			if(m_isAlreadyBuilding) {
				message = I2.Loc.LocalizationManager.GetTermTranslation(m_alreadyBuildingTerm);
			} else if(alreadyLoaded) {
				message = I2.Loc.LocalizationManager.GetTermTranslation(m_alreadyLoadedTerm);
			} else {
				message = Singleton<EconomyController>.instance.getEconomyFailReason(m_prefabTypeName, level, m_economyData, m_owner.m_buildMode, m_builtAmount);
			}

			// "Not enough space" is only a fallback when the economy controller gives no reason
			// and the troop has no room for this unit.
			if(string.IsNullOrEmpty(message) && !someSpaceLeft && m_unitTypeDescriptor != null) {
				message = string.Format(I2.Loc.LocalizationManager.GetTermTranslation(m_notEnoughSpaceTerm), m_unitTypeDescriptor.m_slotsNeeded);
			}

			m_upgradeNeededDescriptionText.text = message;
		}

		// Load Icon.
		if (m_unitIcon) {
			m_unitIcon.sprite = Singleton<GameData>.instance.getSprite(m_prefabTypeName, level, eSpriteSize.Big);
		}

		// Fill in resource amounts.
		if(m_isEnabled){
			if (m_iridiumAmount) {
				m_iridiumAmount.text = m_economyData.m_iridium.ToString();
				// Each amount turns red as soon as the profile holds less than the cost; the
				// iridium icon follows its label.
				m_iridiumAmount.color = PrefabSingleton<Player>.instance.m_playerProfile.iridium >= m_economyData.m_iridium ? m_resourceEnoughColor : m_resourceMissingColor;
				if (m_iridiumAmountIcon) {
					m_iridiumAmountIcon.color = PrefabSingleton<Player>.instance.m_playerProfile.iridium >= m_economyData.m_iridium ? m_resourceEnoughColor : m_resourceMissingColor;
				}
			}

			if (m_carbonAmount) {
				m_carbonAmount.text = m_economyData.m_carbon.ToString();
				m_carbonAmount.color = PrefabSingleton<Player>.instance.m_playerProfile.carbon >= m_economyData.m_carbon ? m_resourceEnoughColor : m_resourceMissingColor;
			}

			if (m_uraniumAmount) {
				m_uraniumAmount.text = m_economyData.m_uranium.ToString();
				m_uraniumAmount.color = PrefabSingleton<Player>.instance.m_playerProfile.uranium >= m_economyData.m_uranium ? m_resourceEnoughColor : m_resourceMissingColor;
			}
		}

        foreach (var element in m_graphicToChangeWhenDisabled) {
            element.changeGraphic(m_isEnabled);
        }
		
		return true;
	}
	
	/// <summary>
	/// Compare two build screen elements.
	/// </summary>
	/// <returns>The compare.</returns>
	/// <param name="be1">Be1.</param>
	/// <param name="be2">Be2.</param>
	public static int compare(BuildElement be1, BuildElement be2) {
		// Returns 0 when either element lacks data. Otherwise the order is: totally maxed out
		// last, then unfulfilled, then maxed for this HQ level, then menu order.
		if(!be2 || be2.m_economyData == null || be1.m_economyData == null || string.IsNullOrEmpty(be2.m_prefabTypeName) || string.IsNullOrEmpty(be1.m_prefabTypeName)) {
			return 0;
		}
		// Note that coparison returns int:
		// 0 for equality
		//+1 for items without proper requirements
		//-1 for items with requirements met.

		// SPECIAL CASE: Maxed out elements go to the very END.
		if(be1.m_isMaxedOutTotally && !be2.m_isMaxedOutTotally) {
            return 1;
        } else if(!be1.m_isMaxedOutTotally && be2.m_isMaxedOutTotally) {
            return -1;
        }

		// SPECIAL CASE: Non-fulfilled requirements go to the very END.
		if(!be1.m_isFulfilled && be2.m_isFulfilled) {
			return 1;
		} else if(be1.m_isFulfilled && !be2.m_isFulfilled) {
			return -1;
		}

		// SPECIAL CASE: At further end, there are maximized elements that can be maximized by increasing HQ level.
		if(be1.m_isMaxedOutForThisHQLevel && !be2.m_isMaxedOutForThisHQLevel) {
			return 1;
		} else if(!be1.m_isMaxedOutForThisHQLevel && be2.m_isMaxedOutForThisHQLevel) {
			return -1;
		}

		// Default case: Sort by build menu order.
		return Singleton<GameData>.instance.getBuildMenuOrder(be1.m_prefabTypeName) - Singleton<GameData>.instance.getBuildMenuOrder(be2.m_prefabTypeName);
	}

	public static int troopCompare(BuildElement be1, BuildElement be2) {
		if(!be2 || be2.m_economyData == null || be1.m_economyData == null || string.IsNullOrEmpty(be2.m_prefabTypeName) || string.IsNullOrEmpty(be1.m_prefabTypeName)) {
			return 0;
		}
		return Singleton<GameData>.instance.getBuildMenuOrder(be1.m_prefabTypeName) - Singleton<GameData>.instance.getBuildMenuOrder(be2.m_prefabTypeName);
	}

	/// <summary>
	/// Called when build / upgrade assets button is clicked.
	/// </summary>
	public void onClicked(bool timedUpgrade) {
		// The error text comes from the last recalculate(), so that must have run before a click.
		if(m_isEnabled) {
			// There is owner - handle click via owner.
			if(m_owner) {
                m_owner.onElementClicked(this, timedUpgrade);
			}
		} else {
            // Not available - show localized message about lacking resources and/or unfulfilled level requirements.
            if (m_upgradeNeededDescriptionText)
                SystemMessages.showErrorMessage(m_upgradeNeededDescriptionText.text);
        }
	}

	public void onInfoClicked() {
		if(m_owner) {
			m_owner.onUnitInfoClicked(this);
		}
	}

	public bool isAvailable() {
		return m_isEnabled;
	}

    /// <summary>
    /// The attach here and the detach in OnDisable are paired, so each graphic is hooked to the
    /// saturator only while this element is active.
    /// </summary>
    public void OnEnable() {
        foreach (var element in m_graphicToChangeWhenDisabled) {
            if (element != null)
                element.attachToImageMaskableSaturator();
        }
    }

    public void OnDisable() {
        foreach (var element in m_graphicToChangeWhenDisabled) {
            if (element != null)
                element.detachFromImageMaskableSaturator();
        }
    }
}
