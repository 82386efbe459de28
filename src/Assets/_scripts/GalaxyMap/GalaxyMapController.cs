/*
 * Drives the galaxy map. It turns finger taps and drags into planet or area selection, keeps one
 * popup per undiscovered area, and hands attack, scout, travel and area-discovery requests to
 * other controllers. Start caches the camera and the map screen's planet popup and static area
 * popup. prepare then resets the selection and rebuilds the area popups, planet overlays and
 * areas. OnEnable runs prepare again on later enables and subscribes to input, and OnDisable
 * undoes that. Taps write the shared selection fields (m_selectedPlanet, m_activeArea,
 * m_activeAreaPopup), and planetClicked, areaClicked and the button handlers read them. Attacks
 * and area scans are queued as a PendingEconomyOperation, then either fired at once or followed by
 * a buy-missing dialog.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Map controller reached through the BasicSingleton base; Start keeps its parent object alive
/// across scene loads.
/// </summary>
public class GalaxyMapController : BasicSingleton<GalaxyMapController>
{
    /// <summary>
    /// Taken from GalaxymapCameraController in Start; onFingerTap uses it to turn a screen position
    /// into a ray.
    /// </summary>
    private Camera m_camera;

    /// <summary>
    /// Planet from the last tap, icon click, journal event or daily summary; cleared by prepare, by
    /// taps that hit no planet and by the journal button.
    /// </summary>
    public Planet m_selectedPlanet = null;

    /// <summary>
    /// Area resolved by the last tap or icon click; an area whose ID is 0 is always stored as null
    /// here.
    /// </summary>
    private GalaxyMapArea m_activeArea = null;
    /// <summary>
    /// True from discoverArea until discoverAreaContinue runs, so areaClicked and onAreaBuyButton
    /// do nothing while planets for an area are being populated.
    /// </summary>
    private bool m_blockAreaClick;

    private PlanetPopup m_planetPopup;
    /// <summary>
    /// At most one spawned popup per area; updateAreaPopups and clearAllPopups keep it in step with
    /// each area's m_hasPopup flag.
    /// </summary>
    Dictionary<GalaxyMapArea, GalaxyMapAreaPopup> m_areaPopups = new Dictionary<GalaxyMapArea, GalaxyMapAreaPopup>();
    private GalaxyMapAreaPopup m_activeAreaPopup = null; // popup the player interacted with
    /// <summary>
    /// Popup found on the map screen; areaClicked reuses it to show the clicked area's details and
    /// discover button.
    /// </summary>
    private GalaxyMapAreaPopup m_staticAreaPopup = null;

    private GameObject m_planetScanEffectPrefab = null; // special overlay, played once to highlight a planet
    /// <summary>
    /// When set, OnDisable destroys it and makes every other overlay under the same parent visible
    /// again.
    /// </summary>
    private PlanetOverlay m_planetScanEffect = null;

    public GameObject m_alterianHomePlanet;
    public GameObject m_terranHomePlanet;

    /// finger can't drag farther than this distance, or the interaction is considered a drag
    [Range(0, 50)]
    public float m_dragMagnitude = 5.0f;

    /// <summary>
    /// Unity calls OnEnable before Start, so this flag stops the first OnEnable from running
    /// prepare before Start has cached the popups.
    /// </summary>
    private bool m_started = false;

	private float cameraTravrelSpeed = 1.0f;
    public float m_panCameraToPlanetZoomIn = 16.0f;

    /// <summary>
    /// Static so the static Attack method can write it too; set by attackPlanet and Attack, cleared
    /// by onHomeBaseButton.
    /// </summary>
    private static Planet m_attackedPlanet = null;

    /// <summary>
    /// Listens for finished offline upgrades; OnDestroy removes the same handler so the dispatcher
    /// keeps no reference to a destroyed controller.
    /// </summary>
    void Awake()
    {
        MessageDispatcher.addListener(OfflineUpgradeTimer.onFinishedMessageType, onOfflineUpgradeFinished);
    }

    void OnDestroy()
    {
        MessageDispatcher.removeListener(OfflineUpgradeTimer.onFinishedMessageType, onOfflineUpgradeFinished);
    }

    /// <summary>
    /// Popups refresh with animated transitions here, unlike the instant rebuild in prepare.
    /// </summary>
    public void onOfflineUpgradeFinished( IMessage msg )
    {
        setAreaPopupInstant(false);
        updateAreaPopups();
    }

    // Use this for initialization
    public void Start()
    {
        // Start runs after OnEnable has subscribed to input, so the camera is cached here rather
        // than in the input handlers.
        m_camera = BasicSingleton<GalaxymapCameraController>.instance.camera;

        // Keeps the parent object, and this controller with it, alive across scene loads.
        if (transform.parent != null)
            DontDestroyOnLoad(transform.parent.gameObject);

        // Destroys leftover popups and resets every area's m_hasPopup, so updateAreaPopups in
        // prepare spawns a fresh set.
        clearAllPopups();

        CWScreen mapScreen = GUIController.instance.getScreenByType(ScreenType.map);
        if (mapScreen)
        {
            m_planetPopup = mapScreen.GetComponentInChildren<PlanetPopup>();
            m_staticAreaPopup = mapScreen.GetComponentInChildren<GalaxyMapAreaPopup>();
            if (m_staticAreaPopup)
            {
                // The static popup animates and starts with its discover button hidden until an
                // area is clicked.
                m_staticAreaPopup.m_instantTransition = false;
                m_staticAreaPopup.hideDiscoverButton();
            }
        }

        prepare();

        m_started = true;
    }

    /// <summary>
    /// Clears the selection, makes the existing popups instant so the rebuild does not animate,
    /// refreshes popups, overlays and areas, then hands camera control back to the user.
    /// </summary>
    private void prepare()
    {
        m_activeArea = null;
        m_selectedPlanet = null;
        m_activeAreaPopup = null;
        setAreaPopupInstant(true);
        updateAreaPopups();
        generatePlanetOverlays();

        refreshAreas();

        BasicSingleton<GalaxymapCameraController>.instance.userControlEnabled = true;
    }

    /// <summary>
    /// Each += adds another handler, so calls must alternate with unsubscribeFingerEvents;
    /// attackPlanet relies on that pairing when a check fails.
    /// </summary>
    private void subscribeFingerEvents()
    {
        InputManager.m_onFingerTapCB += onFingerTap;
        InputManager.m_onFingerDragCB += onFingerDrag;

        BasicSingleton<InputManager>.instance.reset();
    }

    private void unsubscribeFingerEvents()
    {
        InputManager.m_onFingerTapCB -= onFingerTap;
        InputManager.m_onFingerDragCB -= onFingerDrag;
    }

    /// <summary>
    /// On the first enable only the input and home planet are set up, because Start runs prepare;
    /// the economy-change subscription is added only on later enables.
    /// </summary>
    void OnEnable()
    {
        if (m_started)
        {
            prepare();
            Singleton<EconomyController>.instance.OnEconomyChanged += updateAreaPopups;
        }

        enableHomePlanet();
        subscribeFingerEvents();
    }

    void enableHomePlanet()
    {
        // Both sides are cast to int before comparing; any race other than Alterian shows the
        // Terran home planet, and a null home-planet reference is skipped.
        if ((int)PrefabSingleton<Player>.instance.m_playerProfile.race == (int)Player.eRaceType.Alterian)
        {
            if (m_alterianHomePlanet != null)
            {
                m_alterianHomePlanet.SetActive(true);
            }
            if (m_terranHomePlanet != null)
            {
                m_terranHomePlanet.SetActive(false);
            }
        }
        else
        {
            if (m_alterianHomePlanet != null)
            {
                m_alterianHomePlanet.SetActive(false);
            }
            if (m_terranHomePlanet != null)
            {
                m_terranHomePlanet.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Null entries in the editor's area list are skipped.
    /// </summary>
    void refreshAreas()
    {
        foreach (GalaxyMapArea area in BasicSingleton<GalaxyMapAreaEditor>.instance.area)
        {
            if (area != null)
            {
                area.refreshPlanets();
            }
        }
    }

    /// <summary>
    /// Undoes OnEnable. The EconomyController null check covers teardown, when that singleton may
    /// already be gone.
    /// </summary>
    void OnDisable()
    {
        if (m_planetScanEffect)
        {
            PlanetOverlay[] allOverlays = m_planetScanEffect.transform.parent.GetComponentsInChildren<PlanetOverlay>();
            foreach (PlanetOverlay overlay in allOverlays)
            {
                if (overlay == m_planetScanEffect)
                {
                    Destroy(m_planetScanEffect.gameObject);
                }
                else
                    overlay.setVisible(true);
            }
        }

        unsubscribeFingerEvents();

        if (Singleton<EconomyController>.instance != null)
            Singleton<EconomyController>.instance.OnEconomyChanged -= updateAreaPopups;
    }

    /// <summary>
    /// Ignores gestures that moved farther than m_dragMagnitude or began over GUI; with the default
    /// of 5, a scaled total delta of 6 is left to onFingerDrag. A planet hit wins over the area
    /// under the ray, because a planet's areaIndex overrides the area found by the ray.
    /// </summary>
    public void onFingerTap(FingerInput finger)
    {
        if (!gameObject.activeInHierarchy)
            return;

        if (finger.scaledTotalDeltaMagnitude > m_dragMagnitude || finger.IsOverGui)
        {
            return;
        }

        BasicSingleton<GalaxyMapAreaEditor>.instance.selectArea(null);

        // The close-popup sound plays only when something was selected before this tap and no
        // later branch played its own sound or closed the journal.
        bool playSound = m_activeArea != null || m_selectedPlanet != null;

        Ray ray = m_camera.ScreenPointToRay(finger.m_screenPosition);
        RaycastHit hit;
        // Only the "planets" layer is tested and the return value is ignored; on a miss hit stays
        // default, so hit.transform is null.
        Physics.Raycast(ray, out hit, Mathf.Infinity, LayerMask.GetMask("planets"));

        m_selectedPlanet = null;
        if (hit.transform != null)
        {
            // A collider on a child object falls back to the Planet component on its direct
            // parent.
            m_selectedPlanet = hit.transform.GetComponent<Planet>();
            if (m_selectedPlanet == null)
            {
                Transform parent = hit.transform.parent;
                if (parent != null)
                    m_selectedPlanet = parent.transform.GetComponent<Planet>();
            }
        }

        // Also detecting area

        m_activeArea = BasicSingleton<GalaxyMapAreaEditor>.instance.getAreaByRay(ray);
        if (m_activeArea != null && m_activeArea.ID == 0)
            m_activeArea = null;

        m_activeAreaPopup = null;
        // An areaIndex of -1 means the planet has no area; any other value indexes the editor's
        // area list directly.
        if (m_selectedPlanet != null && m_selectedPlanet.areaIndex != -1)
            m_activeArea = BasicSingleton<GalaxyMapAreaEditor>.instance.area[m_selectedPlanet.areaIndex];

        // False when no area was found, so a tap on empty space takes the areaClicked branch,
        // which returns at once for a null area.
        bool bAreaDiscovered = (m_activeArea != null) && (m_activeArea.discovered == GalaxyMapArea.eDiscoverState.discovered);

        // Good planet was just clicked?
        if (m_selectedPlanet != null && !string.IsNullOrEmpty(m_selectedPlanet.planetName) && bAreaDiscovered)
        {
            planetClicked();
            playSound = false; // planet select has it's own sound group
        }
        else if (!bAreaDiscovered)
        {
            areaClicked();
            playSound = false; // area select has it's own sound group
        }

        // Hide popup when deselecting
        if (m_planetPopup != null && m_selectedPlanet == null)
            m_planetPopup.hide();

        // Every area popup except the one just opened hides its discover button with an animation.
        foreach (GalaxyMapAreaPopup popup in m_areaPopups.Values)
            if (popup != null && popup != m_activeAreaPopup)
            {
                popup.m_instantTransition = false;
                popup.hideDiscoverButton();
            }

        // A tap that closes an open journal counts as the feedback, so the close sound is skipped.
        if( hideJournal() )
        {
            playSound = false;
        }

        if (playSound)
            CWUtil.playSoundGroup("GUI/GalaxyMap/Close popup");
    }

    /// <summary>
    /// Selection path for a planet given directly rather than by raycast. It plays no close sound,
    /// opens no area popup and hides no popups; a null planet clears the selection.
    /// </summary>
    public void onPlanetIconClicked(Planet planet)
    {
        m_selectedPlanet = planet;

        // Uses getArea instead of indexing the list, so a null planet never touches areaIndex.
        m_activeArea = planet == null ? null : BasicSingleton<GalaxyMapAreaEditor>.instance.getArea(planet.areaIndex);
        if (m_activeArea != null && m_activeArea.ID == 0)
            m_activeArea = null;

        m_activeAreaPopup = null;

        bool areaDiscovered = (m_activeArea != null) && (m_activeArea.discovered == GalaxyMapArea.eDiscoverState.discovered);

        // Good planet was just clicked?
        if (m_selectedPlanet != null && !string.IsNullOrEmpty(m_selectedPlanet.planetName) && areaDiscovered)
        {
            planetClicked();
        }

        hideJournal();
    }

    /// <summary>
    /// Runs only past the drag threshold: with the default of 5, a delta of exactly 5 is still a
    /// tap and returns here.
    /// </summary>
    public void onFingerDrag(FingerInput finger)
    {
        if (!gameObject.activeInHierarchy)
            return;

        if (finger.scaledTotalDeltaMagnitude <= m_dragMagnitude || finger.IsOverGui)
        {
            return; // haven't dragged far enough to do anything yet
        }

        BasicSingleton<GalaxyMapAreaEditor>.instance.selectArea(null);

        // Hide popup
        if (m_planetPopup != null)
            m_planetPopup.hide();

        // If the static popup was showing an area, that area's own popup is made visible again and
        // the static popup's area is cleared, so later drags skip this block.
        if (m_staticAreaPopup != null)
        {
            m_staticAreaPopup.m_instantTransition = false;
            m_staticAreaPopup.hideDiscoverButton();
            if (m_staticAreaPopup.m_area != null)
            {
                GalaxyMapAreaPopup popup = null;
                m_areaPopups.TryGetValue(m_staticAreaPopup.m_area, out popup);
                if (popup)
                {
                    popup.makeVisible();
                    m_staticAreaPopup.m_area = null;
                }
            }
        }
    }

    void Update()
    {
    }

    /// <summary>
    /// In tutorial mode the popup is skipped. The attack starts at once if the story enables the
    /// planet's own UIElementModifier; if there is none, the popup's attack button is renamed
    /// "AttackPlanet_" plus the planet id and checked the same way. Otherwise, or if both lookups
    /// fail, the planet popup is bound and filled.
    /// </summary>
    public void planetClicked()
    {
        if (m_selectedPlanet == null)
            return;

        // play planet selection sound
        CWUtil.playSoundGroup("GUI/GalaxyMap/Planet select");

        if (Singleton<StoryController>.instance.isInTutorialMode())
        {
            UIElementModifier modifier = m_selectedPlanet.GetComponentInChildren<UIElementModifier>();
            if (modifier != null)
            {
                if (Singleton<StoryController>.instance.checkButtonEnable(modifier.gameObject))
                    attackPlanet(m_selectedPlanet, new EconomyData());
                return;
            }
            else
            {
                Debug.LogError("Planet clicked in tutorial: First method failed.");

                if (m_planetPopup && m_planetPopup.m_attackButton)
                {
                    UIElementModifier press = m_planetPopup.m_attackButton.GetComponent<UIElementModifier>();
                    if (press)
                        press.id = "AttackPlanet_" + m_selectedPlanet.planetid;
                    if (Singleton<StoryController>.instance.checkButtonEnable(m_planetPopup.m_attackButton.gameObject))
                        attackPlanet(m_selectedPlanet, new EconomyData());
                    return;
                }
                else
                    Debug.LogError("Planet clicked in tutorial: Second method failed.");
            }
        }

        spawnPlanetPopupIfNeeded();
        if (m_planetPopup != null)
            m_planetPopup.populate();
    }

    /// <summary>
    /// Binds the popup to the selected planet and names the attack button "AttackPlanet_" plus the
    /// planet id so story checks can match it; show false binds without showing.
    /// </summary>
    void spawnPlanetPopupIfNeeded(bool show = true)
    {
        if (m_selectedPlanet == null || m_planetPopup == null)
            return;

        m_planetPopup.m_parentPlanet = m_selectedPlanet;
        UIElementModifier modifier = m_planetPopup.m_attackButton.GetComponent<UIElementModifier>();
        if (modifier)
            modifier.id = "AttackPlanet_" + m_selectedPlanet.planetid;

        if (show)
            m_planetPopup.show();
    }

    /// <summary>
    /// Expects m_planetPopup to have been found in Start; it is used without a null check.
    /// </summary>
    public void showPlanetPopup(bool followPlanetTransform = true)
    {
        if (followPlanetTransform)
            m_planetPopup.followPlanetTransform();

        m_planetPopup.show();
    }

    /// <summary>
    /// Attacks the planet the popup is bound to, with the popup's attack economy.
    /// </summary>
    public void onPlanetAttackButton(PlanetPopup planetPopup)
    {
        if (planetPopup == null)
            return;
        attackPlanet(planetPopup.m_parentPlanet, planetPopup.m_attackEconomy);
    }

    /// <summary>
    /// Input stays off from here until the attack fails a check. The operation is queued before any
    /// check, and firing happens only in Attack. With no troops outside tutorial mode, an error is
    /// shown and input comes back. An opponent with a non-zero id is passed to
    /// Player.checkSetUserState, whose callback either attacks or reports the player online; no
    /// opponent, or id 0, attacks directly.
    /// </summary>
    public void attackPlanet(Planet planet, EconomyData attackEconomy)
    {
        unsubscribeFingerEvents();

        m_attackedPlanet = planet;
        // store pending operation
        PendingEconomyOperation pendingOperation = new PendingEconomyOperation();
        pendingOperation.m_operationType = PendingEconomyOperation.eOperationType.AttackPlanet;
        pendingOperation.m_targetPlanet = planet;
        pendingOperation.m_economyData = attackEconomy;
        Singleton<EconomyController>.instance.queueOperation(pendingOperation);

        // check if we have units
        if ((PrefabSingleton<Player>.instance.nTroops() == 0) && !Singleton<StoryController>.instance.isInTutorialMode())
        {
            SystemMessages.showErrorMessageAt("Map/No attacking units", SystemMessages.Location.EvenInBattle);
            subscribeFingerEvents();
            return;
        }

        // check if player is online
        var opponent = planet.GetOpponent();
        if (opponent != null && opponent.opponentId != 0)
        {
            // query if player is online
            Player.checkSetUserState(opponent.opponentId, Player.eUserStateFlag.USER_WANTS_TO_ATTACK, (bool canAttack) =>
                {
                    if (canAttack)
                    {
                        Attack(planet, pendingOperation);
                    }
                    else
                    {
                        SystemMessages.showErrorMessage("Map/Player is online");
                        subscribeFingerEvents();
                    }
                });
        }
        else
            Attack(planet, pendingOperation);
    }

    /// <summary>
    /// Static so the checkSetUserState callback can call it. Fires the queued operation when its
    /// economy is fulfilled or the tutorial is running. Otherwise it logs the shortfall and opens
    /// the confirm dialog with createBuyMissing, without firing the operation.
    /// </summary>
    private static void Attack(Planet planet, PendingEconomyOperation pendingOperation)
    {
        m_attackedPlanet = planet;

        // check if resources are enough to attack
        if (pendingOperation.m_economyData.isFulfilled() || Singleton<StoryController>.instance.isInTutorialMode())
        {
            // resources fulfilled - go battle directly
            Singleton<EconomyController>.instance.firePendingOperation();
        }
        else
        {
            // resources are not enough - go to shop
			Debug.LogWarningFormat("You don't have enough Iridium ({0}) to attack '{2}' planet ({1} needed)!",
                PrefabSingleton<Player>.instance.m_playerProfile.iridium, pendingOperation.m_economyData.m_iridium,
                planet.planetName);

            QuantaStoreScreen.setScreenNameToReShow(null);
            SmallCommonConfirmDialog screen = GUIController.instance.showScreen(ScreenType.confirmDialog) as SmallCommonConfirmDialog;
            if (screen != null)
                screen.createBuyMissing();
        }
    }

    /// <summary>
    /// Scouts the planet bound to m_planetPopup; the planetPopup argument is not read.
    /// </summary>
    public void onPlanetScoutButton(PlanetPopup planetPopup)
    {
        Singleton<GameController>.instance.scoutPlanet(m_planetPopup.m_parentPlanet, GameController.ScoutFrom.GalaxyMap);
    }

    /// <summary>
    /// Same scout call as the button handler, but does nothing when m_planetPopup is null.
    /// </summary>
    void invokableScoutPlanet()
    {
        if( m_planetPopup )
            Singleton<GameController>.instance.scoutPlanet(m_planetPopup.m_parentPlanet, GameController.ScoutFrom.GalaxyMap);
    }

    /// <summary>
    /// Input is dropped before travelling to the popup's planet.
    /// </summary>
    public void onPlanetGoHereButton(PlanetPopup planetPopup)
    {
        if (planetPopup == null)
            return;
        unsubscribeFingerEvents();

        Singleton<GameController>.instance.goToPlanet(planetPopup.m_parentPlanet);
    }

    /// <summary>
    /// The planet is cached so the callback refills the popup only if it still exists and still
    /// shows the same planet; overlays are regenerated either way.
    /// </summary>
    public void onFindNewOpponentButton(PlanetPopup planetPopup)
    {
        if (planetPopup == null)
            return;
        Planet cachedPlanet = planetPopup.m_parentPlanet;
        PrefabSingleton<Player>.instance.findNewOpponent(cachedPlanet, plid =>
        {
            if (planetPopup && planetPopup.m_parentPlanet == cachedPlanet)
                planetPopup.populate();
            generatePlanetOverlays();
        });
    }

    /// <summary>
    /// Destroys every spawned popup object, empties the dictionary and resets m_hasPopup on every
    /// area, including areas with no entry.
    /// </summary>
    void clearAllPopups()
    {
        foreach (KeyValuePair<GalaxyMapArea, GalaxyMapAreaPopup> kvPair in m_areaPopups)
        {
            if (kvPair.Value != null && kvPair.Value.gameObject)
                Destroy(kvPair.Value.gameObject);
        }

        m_areaPopups.Clear();
        
        foreach (GalaxyMapArea area in BasicSingleton<GalaxyMapAreaEditor>.instance.area)
            area.m_hasPopup = false;
    }

    /// <summary>
    /// Sets the transition mode for every spawned area popup, skipping destroyed ones.
    /// </summary>
    void setAreaPopupInstant(bool instant)
    {
        foreach(GalaxyMapAreaPopup popup in m_areaPopups.Values)
        {
            if(popup != null)
                popup.m_instantTransition = instant;
        }
    }

    /// <summary>
    /// Loads the popup prefab and does nothing if it is missing. Each area's unlock cost is built
    /// once from ScanCoins and ScanLevel. Popups are then matched to shouldShowAreaPopup: stale
    /// ones are destroyed, hidden ones reactivated and missing ones spawned. Every remaining popup
    /// is repopulated.
    /// </summary>
    public void updateAreaPopups()
    {
        GameObject areaPopupPrefab = Resources.Load<GameObject>("Prefabs/GUI/AreaPopup");
        if (areaPopupPrefab == null)
            return;

        foreach (GalaxyMapArea area in BasicSingleton<GalaxyMapAreaEditor>.instance.area)
        {
            // Computed only while m_unlockEconomy is null, so later changes to ScanCoins or
            // ScanLevel are not picked up.
            if (area.m_unlockEconomy == null)
            {
                area.m_unlockEconomy = new EconomyData();
                area.m_unlockEconomy.m_iridium = area.ScanCoins;
                area.m_unlockEconomy.m_radarLevel = area.ScanLevel;

                area.m_unlockEconomy.calculateResourcesAndTimeToQuanta();
            }

            bool shouldPopupExist = area.shouldShowAreaPopup();

            // An area flagged m_hasPopup with no dictionary entry is left unchanged.
            if (area.m_hasPopup)
            {
                if(m_areaPopups.ContainsKey(area))
                {
                    if (!shouldPopupExist)
                    {
                        // destroy its popup as conditions are no longer true
                        Destroy(m_areaPopups[area].gameObject);
                        m_areaPopups.Remove(area);
                        area.m_hasPopup = false;
                    }
                    else if (!m_areaPopups[area].gameObject.activeSelf)
                        m_areaPopups[area].gameObject.SetActive(true);
                }
            }
            else if(shouldPopupExist)
            {
                // we need to spawn a popup for this area
                GameObject newPopup = Instantiate(areaPopupPrefab);
                GalaxyMapAreaPopup controller = newPopup.GetComponent<GalaxyMapAreaPopup>();
                // A prefab without GalaxyMapAreaPopup ends the whole method, so later areas and
                // the repopulate pass are skipped.
                if (controller == null)
                    return;

                // Parented to the area editor with its world position kept.
                newPopup.transform.SetParent(BasicSingleton<GalaxyMapAreaEditor>.instance.transform, true);
                newPopup.name = area.name + " popup";
                
                controller.m_area = area;
                controller.m_instantTransition = true;
                controller.populate(true);

                m_areaPopups[area] = controller;
                area.m_hasPopup = true;
            }
        }

        // Popups spawned above are populated a second time here.
        foreach (KeyValuePair<GalaxyMapArea, GalaxyMapAreaPopup> kvPair in m_areaPopups)
        {
            if (kvPair.Value != null)
            {
                kvPair.Value.populate(true);
            }
        }
    }

    /// <summary>
    /// Returns for no area, an already discovered area or a pending discovery. With the static
    /// popup present, it shows the clicked area's details and discover button and the area is
    /// selected in the editor; otherwise the area's own popup shows its button.
    /// </summary>
    void areaClicked()
    {
        // block interaction if some popup is locked
        if (m_activeArea == null || m_activeArea.discovered == GalaxyMapArea.eDiscoverState.discovered || m_blockAreaClick)
            return;

        m_areaPopups.TryGetValue(m_activeArea, out m_activeAreaPopup);
        if (m_activeAreaPopup == null)
            return;

        // show popup too...
        if (m_staticAreaPopup)
        {
            m_staticAreaPopup.m_area = m_activeAreaPopup.m_area;
            m_staticAreaPopup.populate(false);
            m_staticAreaPopup.m_instantTransition = false;
            m_staticAreaPopup.showDiscoverButton();
            BasicSingleton<GalaxyMapAreaEditor>.instance.selectArea(m_activeArea);
        }
        else
            m_activeAreaPopup.showDiscoverButton();

        // The "Unlocked" animator trigger fires unless the popup is in NotEnoughRadar mode.
        if (m_activeAreaPopup.mode != GalaxyMapAreaPopup.Mode.NotEnoughRadar)
        {
            Animator anim = m_activeAreaPopup.GetComponentInChildren<Animator>();
            if (anim)
                anim.SetTrigger("Unlocked");
        }

        // play planet selection sound
        CWUtil.playSoundGroup("GUI/GalaxyMap/Area select");
    }

    /// <summary>
    /// Needs a prior areaClicked that set both m_activeArea and m_activeAreaPopup. The discover
    /// operation is queued with the area's unlock cost, then fired or followed by the buy-missing
    /// dialog.
    /// </summary>
    public void onAreaBuyButton()
    {
        if (m_activeArea == null || m_activeAreaPopup == null || m_blockAreaClick)
            return;

        // store pending operation
        PendingEconomyOperation pendingOperation = new PendingEconomyOperation();
        pendingOperation.m_operationType = PendingEconomyOperation.eOperationType.DiscoverGalaxyMapArea;
        pendingOperation.m_targetGalaxyMapArea = m_activeArea;
        pendingOperation.m_economyData = m_activeAreaPopup.m_area.m_unlockEconomy;
        Singleton<EconomyController>.instance.queueOperation(pendingOperation);

        // check if resources are enough to scan
        if (pendingOperation.m_economyData.isFulfilled())
        {
            // resources fulfilled - scan directly
            Singleton<EconomyController>.instance.firePendingOperation();
        }
        else
        {
            // resources are not enough - go to shop
			Debug.LogWarningFormat("You don't have enough Iridium ({0}) to scan '{2}' area ({1} needed)!",
                PrefabSingleton<Player>.instance.m_playerProfile.iridium, pendingOperation.m_economyData.m_iridium,
                m_activeArea.name);

            QuantaStoreScreen.setScreenNameToReShow(null);
            SmallCommonConfirmDialog screen = GUIController.instance.showScreen(ScreenType.confirmDialog) as SmallCommonConfirmDialog;
            if (screen != null)
                screen.createBuyMissing();
        }

        // Whatever the outcome, discover buttons are hidden and the selection is cleared.
        GalaxyMapAreaPopup popup = null;
        m_areaPopups.TryGetValue(m_activeArea, out popup);
        if(popup)
            popup.hideDiscoverButton();
        if (m_staticAreaPopup)
            m_staticAreaPopup.hideDiscoverButton();

        m_activeArea = null;
        m_activeAreaPopup = null;
    }

    /// <summary>
    /// Returns when the player already has this area. Otherwise it marks the area in progress,
    /// hides its popup and blocks area clicks until populatePlanets calls back into
    /// discoverAreaContinue.
    /// </summary>
    public void discoverArea(GalaxyMapArea thisArea)
    {
        BasicSingleton<GalaxyMapAreaEditor>.instance.selectArea(null);

        if (PrefabSingleton<Player>.instance.IsAreaDiscovered(thisArea.ID))
            return;

        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Discovering area {0}", thisArea.ID);

        thisArea.discovered = GalaxyMapArea.eDiscoverState.discover_in_progress;

        if (m_areaPopups.ContainsKey(thisArea))
        {
            m_areaPopups[thisArea].gameObject.SetActive(false);
        }

        m_blockAreaClick = true;
        PrefabSingleton<Player>.instance.populatePlanets(thisArea.ID, () =>
        {
            discoverAreaContinue(thisArea);
        });
    }

    /// <summary>
    /// Marks the area discovered, stores it on the player, counts the Stargazer achievement, plays
    /// the unlock sound outside the tutorial, and rebuilds popups with animation and the planet
    /// overlays. Area clicks are unblocked only after that, and the editor is notified last.
    /// </summary>
    public void discoverAreaContinue(GalaxyMapArea thisArea)
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "  discovering area finished {0}", thisArea.ID);

        thisArea.discovered = GalaxyMapArea.eDiscoverState.discovered;
        PrefabSingleton<Player>.instance.SetAreaDiscovered(thisArea.ID, true);

        PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.Stargazer).Increment();

        if( !Singleton<StoryController>.instance.isInTutorialMode() )
            CWUtil.playSoundGroup("GUI/GalaxyMap/Area unlocked");
        setAreaPopupInstant(false);
        updateAreaPopups();

        generatePlanetOverlays();

        m_blockAreaClick = false;

        BasicSingleton<GalaxyMapAreaEditor>.instance.area_discovered();
    }

    /// <summary>
    /// Clears the remembered attacked planet before going home.
    /// </summary>
    public void onHomeBaseButton()
    {
        m_attackedPlanet = null;
        Singleton<GameController>.instance.goToHomeBase();
    }

    /// <summary>
    /// Handles only planets with areaIndex above 0. An overlay is shown when the index is within
    /// the area list and that area is discovered. In the tutorial galaxy, planet 1 also needs
    /// m_guiMode below 32 and planet 2 needs it between 35 and 57 exclusive; at 40, planet 2 shows
    /// if discovered and planet 1 stays hidden.
    /// </summary>
    void generatePlanetOverlays()
    {
        foreach (Planet planet in Singleton<PlanetController>.instance.Planets)
        {
            if(planet.areaIndex > 0)
            {
                bool showPlanet = (planet.areaIndex > 0 && planet.areaIndex < BasicSingleton<GalaxyMapAreaEditor>.instance.area.Count && BasicSingleton<GalaxyMapAreaEditor>.instance.area[planet.areaIndex].discovered == GalaxyMapArea.eDiscoverState.discovered);
                if( Singleton<StoryController>.instance.isInTutorialGalaxy() )
                {
                    if (planet.planetid == 1)   // first planet is where player must perform 1st attack, can't reveal it too soon
                        showPlanet = showPlanet && Singleton<StoryController>.instance.m_guiMode < 32;
                    else if( planet.planetid == 2 ) // second planet is where we show journal and collect rewards
                        showPlanet = showPlanet && Singleton<StoryController>.instance.m_guiMode > 35 && Singleton<StoryController>.instance.m_guiMode < 57;
                }

                PlanetOverlay overlay = null;
                // Uses the first direct child carrying a PlanetOverlay; only when none exists is
                // one instantiated with its local transform kept.
                foreach (Transform child in planet.transform)
                {
                    if ((overlay = child.GetComponent<PlanetOverlay>()) != null)
                        break;
                }

                if (overlay == null)
                {
                    GameObject overlayPrefab = Resources.Load<GameObject>("Prefabs/GUI/PlanetOverlay");
                    // A missing overlay prefab stops the whole pass, so later planets keep their
                    // current overlay state.
                    if (overlayPrefab == null)
                        return;

                    overlayPrefab = Instantiate(overlayPrefab);
                    overlayPrefab.transform.SetParent(planet.transform, false);

                    overlay = overlayPrefab.GetComponent<PlanetOverlay>();
                }

                // Overlays are populated only while visible.
                overlay.gameObject.SetActive(showPlanet);
                if (showPlanet)
                    overlay.populate();
            }
        }
    }

    /// <summary>
    /// Clears all selection and hides every area popup's discover button before opening the
    /// journal.
    /// </summary>
    public void onJournalButton()
    {
        if (m_planetPopup != null)
            m_planetPopup.hide();

        m_selectedPlanet = null;
        m_activeAreaPopup = null;
        m_activeArea = null;

        foreach (KeyValuePair<GalaxyMapArea, GalaxyMapAreaPopup> kvPair in m_areaPopups)
        {
            if (kvPair.Value != null)
            {
                kvPair.Value.hideDiscoverButton();
            }
        }

        GUIController.instance.showScreen(ScreenType.journal);
    }

    /// <summary>
    /// Returns whether the journal was visible before hiding it; expects the journal screen to
    /// exist.
    /// </summary>
    public bool hideJournal()
    {
        bool wasVisible = GUIController.instance.getScreenByType(ScreenType.journal).isVisible();
        GUIController.instance.hideScreen(ScreenType.journal);
        return wasVisible;
    }

    /// <summary>
    /// Homebase attacks use the home base's planet id, while resource-base attacks and lost
    /// colonies use the event's planetID. Any other event type, or an unknown planet, returns
    /// without changes.
    /// </summary>
    public void setPlanetPopupToEvent(JournalElement journalElement, EventBase eventBase, bool show = true)
    {
        if (eventBase == null || eventBase.offlineEventType == eOfflineEventTypes.None)
            return;

        short planetID = -1;
        switch (eventBase.offlineEventType)
        {
            case eOfflineEventTypes.HomebaseAttacked:
                planetID = Singleton<PlanetController>.instance.Homebase.planetid;
                break;
            case eOfflineEventTypes.ResourcebaseAttacked:
                planetID = (eventBase as ResourceBaseAttacked).planetID;
                break;
            case eOfflineEventTypes.ColonyLost:
                planetID = (eventBase as ColonyLost).planetID;
                // A lost colony binds and fills the popup without showing it, whatever show was
                // passed.
                show = false;
                break;
            default:
                return;
        }

        m_selectedPlanet = Singleton<PlanetController>.instance.getPlanet(planetID);
        if (m_selectedPlanet == null)
            return;

        spawnPlanetPopupIfNeeded(show);

        if (m_planetPopup != null)
            m_planetPopup.populate(journalElement, eventBase);
    }

    /// <summary>
    /// Daily summaries are always bound to the home base, and nothing happens without one.
    /// </summary>
    public void setPlanetPopupToDailySummary(JournalScreenController.DayStats dayStats, bool show = true)
    {
        if (dayStats == null)
            return;

        m_selectedPlanet = Singleton<PlanetController>.instance.Homebase;
        if (m_selectedPlanet == null)
            return;

        spawnPlanetPopupIfNeeded(show);

        if (m_planetPopup != null)
            m_planetPopup.populateDailySummary(dayStats);
    }

    /// <summary>
    /// A null planet falls back to m_selectedPlanet. The offset is a screen point where the planet
    /// should end up, not a delta.
    /// </summary>
    public void panCameraToPlanet(Planet planet, Vector3 screenSpaceOffset, System.Action onFinished = null)
    {
        if (planet == null)
            planet = m_selectedPlanet;
        if (planet == null)
            return;

        Vector3 destination = planet.transform.position;

        if (screenSpaceOffset != Vector3.zero)
        {
            // a point on screen where to center the planet per recieved offset
            screenSpaceOffset.z = 0;

            // World distance between the screen centre and the target point at zoom depth
            // m_panCameraToPlanetZoomIn. Adding it to the planet position puts the planet at that
            // point: a point left of centre moves the camera right of the planet, and passing the
            // exact centre gives zero.
            Vector3 worldOffset = BasicSingleton<GalaxymapCameraController>.instance.getWorldPoint(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f), m_panCameraToPlanetZoomIn)
                - BasicSingleton<GalaxymapCameraController>.instance.getWorldPoint(screenSpaceOffset, m_panCameraToPlanetZoomIn);
            worldOffset.z = 0;

            destination += worldOffset;
        }

        BasicSingleton<GalaxymapCameraController>.instance.playTransition(destination, m_panCameraToPlanetZoomIn, 0.2f, onFinished: onFinished);
    }

    public float getPlanetPopupHeight()
    {
        // Returns 0 when no planet popup was found.
        return m_planetPopup != null ? m_planetPopup.getHeight() : 0;
    }
}
