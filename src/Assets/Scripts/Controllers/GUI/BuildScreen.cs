using System.Collections.Generic;
using System.Linq;

public class BuildScreen : CWScreen {
	private const string upgradeInProgressTerm = "Home Base/Building Upgrade/Upgrade in progress";
	private const string unitLoadingInProgressTerm = "Home Base/Building Upgrade/Loading in progress";

	public BuildTab[]	m_tabs;				// List of tabs displayed by this instance.
	public enum buildScreenMode {			// Mode that this screen is in.
		Build,
		Upgrade,
        RemoveTerrain,
	};
	public BuildScreen.buildScreenMode m_buildMode;

	public ButtonNotification m_elementsNotification;

	private BuildTab m_activeTab;		// Active tab - determines which elements are displaying.
	public Troop m_troop;				// Troop to be built. If this is null, upgrades are to be displayed.
	public UnityEngine.UI.Text m_titleText;	// Label with title of this screen.
	
    private List<eBuildCategory> m_disabledCategories = new List<eBuildCategory>();

	public BuildElement m_elementInProgress;

    public bool m_rebuildOnNextOpen = true;

    #region screen functions
	private void Awake() {
		m_tabs = GetComponentsInChildren<BuildTab>(true);
        setDisabledCategories(m_disabledCategories);
		foreach(BuildTab tab in m_tabs) {
			tab.m_owner = this;
			if(tab.gameObject.activeSelf && isTabEnabled(tab)) {
				m_activeTab = tab;
			}
		}

		// Make sure that the first tab is selected / toggle is on.
		selectFirstTab();

        m_allScreens.Add(this);
	}

    private void OnDestroy() {
        m_allScreens.Remove(this);
    }

	private void OnEnable() {
		selectFirstTab();

		if(getNumAllElements() == 0 || m_rebuildOnNextOpen) {
            rebuildLists();
        } else {
            getNumAvailableElements(true);
        }

		StartCoroutine(resetPosition());
        Singleton<EconomyController>.instance.OnEconomyChanged += economyChanged;
	}

	private System.Collections.IEnumerator resetPosition() {
		int workaroundBeforeUnity5_4_0 = 2;
		while(workaroundBeforeUnity5_4_0-- > 0) {
			foreach(BuildTab buildTab in m_tabs) {
				UnityEngine.UI.ScrollRect sr = buildTab.transform.GetComponent<UnityEngine.UI.ScrollRect>();
				if(sr == null) {
					continue;
				}
				if(sr.horizontal) {
					sr.horizontalNormalizedPosition = 0.0f;
				}
				if(sr.vertical) {
					sr.verticalNormalizedPosition = 1.0f;
				}
				sr.velocity = new UnityEngine.Vector2(0.00001f, 0.00001f);
			}
			yield return new UnityEngine.WaitForEndOfFrame();
		}
		yield break;
	}

	private void OnDisable() {
		m_disabledCategories = new List<eBuildCategory>();
        if (Singleton<EconomyController>.instance != null)
            Singleton<EconomyController>.instance.OnEconomyChanged -= economyChanged;
	}
    #endregion

    #region main funcs

    /// <summary>
    /// Rebuilds all tabs, showing elements in their appropriate groups and queues.
    /// </summary>
    public void rebuildLists() {
		m_elementInProgress = null;
		foreach (BuildTab buildTab in m_tabs) {

			if(buildTab.m_owner == null) {
				buildTab.m_owner = this;
			}

			if (m_activeTab == null)
				m_activeTab = buildTab;
			buildTab.gameObject.SetActive(buildTab == m_activeTab);
			if(isTabEnabled(buildTab)) {
				buildTab.buildList();
			}
		}

		if (m_titleText != null) {
			I2.Loc.Localize localizator = m_titleText.GetComponent<I2.Loc.Localize>();
			if(localizator) {
				localizator.enabled = false;
			}
			if(m_elementInProgress != null) {
				if (m_elementInProgress.m_titleText != null) {
					string term = m_troop != null ? unitLoadingInProgressTerm : upgradeInProgressTerm;
					m_titleText.text = string.Format(I2.Loc.LocalizationManager.GetTermTranslation(term), m_elementInProgress.m_titleText.text);
				}
			} else {
				CWUtil.localizeWithPostfix(m_titleText);
			}
		}

        getNumAvailableElements(false);
	}

	private void selectFirstTab() {
		UnityEngine.UI.Toggle firstToggle = null;
		UnityEngine.UI.Toggle toggle = GetComponentInChildren<UnityEngine.UI.Toggle>();
		if(toggle) {
			UnityEngine.Transform toggleTransform = toggle.transform.parent;
			for(int i = toggleTransform.childCount-1; i >= 0; --i) {
				toggle = toggleTransform.GetChild(i).GetComponentInChildren<UnityEngine.UI.Toggle>();
				if(toggle) {
					toggle.isOn = false;
					if(toggle.gameObject.activeSelf) {
						firstToggle = toggle;
					}
				}
			}
			if(firstToggle) {
				firstToggle.isOn = true;
			}
		}
	}

	/// <summary>
	/// Switchs between two tabs.
	/// </summary>
	/// <param name="newCategory">New category.</param>
	public void switchTab(string newCategory) {
        BuildTab previousTab = m_activeTab;
		if (m_activeTab != null) {
			m_activeTab.hide();
		}
		m_activeTab = getTab(newCategory);
		if (m_activeTab != null) {
            m_activeTab.show();
		}
        if (previousTab != null && m_activeTab != null && previousTab != m_activeTab) {
            CWUtil.playSoundGroup("GUI/Button click");
        }
		Singleton<StoryController>.instance.m_checkButtonsOnNextUpdate = true;
	}

	/// <summary>
	/// Returns a category by name in active tabs.
	/// </summary>
	/// <returns>The category.</returns>
	/// <param name="categoryName">Category name.</param>
	private BuildTab getTab(string categoryName) {
		return getTab((eBuildCategory) System.Enum.Parse(typeof(eBuildCategory), categoryName));
	}

	private BuildTab getTab(eBuildCategory category) {
		return m_tabs.First(x => x.hasCategory(category));
	}

    /// <summary>
    /// Called when build / upgrade element is clicked / purchased, only if it has sufficient resource / level limits.
    /// </summary>
    /// <param name="source">Instance of build screen element that was used to buy build / upgrade.</param>
    public void onElementClicked(BuildElement source, bool timedUpgrade) {
        // Trigger building action.
        if (source.m_economyData == null)
            return;

        if (m_buildMode == BuildScreen.buildScreenMode.Build) {
            PendingEconomyOperation op = new PendingEconomyOperation();
            op.m_prefabTypeName = source.m_prefabTypeName;
            op.m_economyData = source.m_economyData;
            op.m_timedUpgrade = timedUpgrade && source.m_economyData.m_timeToFinish != 0;

            // Get mine level for future use.
            int mineLevel = 1;

            // If currently selected menu is Minas menu, then it must be a mine (not just possible units from minas menu).
            if (source.m_isMine) {
                op.m_operationType = PendingEconomyOperation.eOperationType.DeployMine;
                mineLevel = Singleton<EconomyController>.instance.getMineLevel(source.m_prefabTypeName);
            } else {
                // If building menu is currently active, then it must be a building, because weapons and mines are not listed here.
                if (isCategoryBuilding()) {
                    op.m_operationType = PendingEconomyOperation.eOperationType.DeployBuilding;
                }

                // If Troops screen is currently active, then it must be a units menu.
                else if (isCategoryTroop()) {
                    op.m_operationType = PendingEconomyOperation.eOperationType.LoadUnit;
                }

                // If Weaponry screen is active, unit must be a weapon. (Upgrader - not implemented - is the only other thing there and it's not upgrader.)
                else if (isCategoryWeaponry()) {
                    // Weapons need no operation type here.
                }
            }

            // Build / load selected object.
            Singleton<EconomyController>.instance.queueOperation(op);
            bool buildingCreated = false;
            if (isCategoryBuilding()) {
                if (BasicSingleton<Playfield>.instance.m_aboutToBuy != null) {
                    BasicSingleton<Playfield>.instance.removeBuilding(BasicSingleton<Playfield>.instance.m_aboutToBuy);
                }
                // Create a new building.
				if (!op.m_prefabTypeName.Contains("Landing_pad"))
				{
					var building = BasicSingleton<Playfield>.instance.build(op.m_prefabTypeName, mineLevel);
					BasicSingleton<Playfield>.instance.m_aboutToBuy = building;
					op.m_targetBuilding = building;
					building.m_upgradeTypeInProgess = Building.eUpgradeProcessType.NotBoughtYet;
					BasicSingleton<PlayfieldPlayerController>.instance.selectBuilding(building, false);

					building.m_pendingEcOp = op;
					building.m_pendingSource = source;
					buildingCreated = true;
				}
            }
            if (!buildingCreated) {
                // Execute directly only if can be paid from income.
                if (source.m_economyData.isFulfilled(1)
					&& (!op.requiresBuildTeam() || BasicSingleton<Playfield>.instance.getUpgradingBuilding() == null)
                    || Singleton<StoryController>.instance.isInTutorialMode()) {
                    Singleton<EconomyController>.instance.firePendingOperation();
                }
                // Show purchase for remaining amount / use neutral gold.
                else {
					UnityEngine.Debug.LogFormat("Not enough resources to start building. {0}", source.m_economyData.ToString());

					QuantaStoreScreen.setScreenNameToReShow(m_sceenType);
                    SmallCommonConfirmDialog cd = GUIController.instance.showScreen(ScreenType.confirmDialog) as SmallCommonConfirmDialog;
                    if (cd != null)
                        cd.createBuyMissing();
                }
            }
        } else {							// Upgrade mode.		
			// Show upgrade dialog.
            BuildingUpgradeDialog dialog = GUIController.instance.showScreen(ScreenType.buildingUpgrade) as BuildingUpgradeDialog;
            if (dialog != null) {
                UnitTypeDescriptor unitType = PrefabSingleton<Player>.instance.getUnitTypeDescriptor(source.m_prefabTypeName);
                dialog.create(BuildingUpgradeDialog.Mode.UnitUpgrade, unitType);
            }
		}
		
		// Close this screen.
		hide();
	}

	/// <summary>
	/// Determines if the given category name matches active tab's category.
	/// </summary>
	/// <returns><c>true</c>, if category building was ised, <c>false</c> otherwise.</returns>
	private bool isCategoryBuilding() {
		return isCategoryIn(new eBuildCategory[] { eBuildCategory.Defense, eBuildCategory.Economy, eBuildCategory.Support });
	}

	public bool isCategoryTroop() {
		return isCategoryIn(new eBuildCategory[] { eBuildCategory.Infantry, eBuildCategory.Mechanized, eBuildCategory.Hero });
	}

	private bool isCategoryMine() {
		if(m_activeTab == null) {
			return false;
		}
		return m_activeTab.hasCategory(eBuildCategory.Mine);
	}

	private bool isCategoryWeaponry() {
		if(m_activeTab == null) {
			return false;
		}
		return m_activeTab.hasCategory(eBuildCategory.Weaponry);
	}

	private bool isCategoryIn(eBuildCategory[] categoryList) {
		if(m_activeTab == null) {
			return false;
		}
		return categoryList.Any(x => m_activeTab.hasCategory(x));
	}

	/// <summary>
	/// Called when build / upgrade assets element details button is clicked.
	/// </summary>
	public void onUnitInfoClicked(BuildElement source) {
		BuildingUpgradeDialog dialog = GUIController.instance.showScreen(ScreenType.buildingUpgrade) as BuildingUpgradeDialog;
		if(dialog != null) {
            dialog.create(BuildingUpgradeDialog.Mode.UnitInfo, source.m_unitTypeDescriptor);
        }
	}

    #endregion

    #region disabled categories

    /// <summary>
    /// Sets disabled categories and reorders toggles... whose are disabled also change toggle group ordering.
    /// </summary>
    /// <param name="newCategories">New categories.</param>
	public void setDisabledCategories(List<eBuildCategory> newCategories) {
        if (newCategories == null)
            return;

        m_disabledCategories = newCategories;

        int firstActiveToggleIndex = -1;
        var allToggles = GetComponentsInChildren<UnityEngine.UI.Toggle>(true);
        for (int i = 0; i < allToggles.Length; ++i) {
            bool hasAtLeastOneEnabledCategory = m_tabs[i].m_categories.Any(cat => !m_disabledCategories.Contains(cat));

            allToggles[i].gameObject.SetActive(hasAtLeastOneEnabledCategory);
            if(firstActiveToggleIndex == -1 && hasAtLeastOneEnabledCategory) {
                firstActiveToggleIndex = i;
            }
        }
        if (m_tabs.Length > 0 && firstActiveToggleIndex != -1) {
            m_activeTab = m_tabs[firstActiveToggleIndex];
        }
        rebuildLists();
	}

	private bool isTabEnabled(BuildTab buildTab) {
		if(buildTab == null) {
			return false;
		}
		int numElements = buildTab.m_categories.Length;
		foreach (var buildCategory in buildTab.m_categories) {
			if (m_disabledCategories.Contains(buildCategory))
				--numElements;
		}
		return numElements != 0;
	}
    #endregion

    #region element count

    public int getNumAllElements() {
		return m_tabs
			.Where(x => isTabEnabled(x))
			.Sum(x => x.getNumAllElements());
	}

	private static HashSet <BuildScreen> m_allScreens = new HashSet<BuildScreen>();
    public int getNumAvailableElements(bool recalculate) {
        m_allScreens.Add(this);

        if (recalculate && getNumAllElements() == 0)
            return 0;

        int numAvailableGoodies = m_tabs
			.Where(x => isTabEnabled(x))
			.Sum(x => x.getNumAvailableElements(recalculate));

        if (m_elementsNotification) {
            m_elementsNotification.setValue(numAvailableGoodies);
        }

        return numAvailableGoodies;
    }

	public static void economyChanged() {
		foreach(var buildScreen in m_allScreens) {
			buildScreen.getNumAvailableElements(true);
		}
	}

    public bool isCategoryEnabled(eBuildCategory category) {
        return !m_disabledCategories.Contains(category);
    }
    #endregion
}
