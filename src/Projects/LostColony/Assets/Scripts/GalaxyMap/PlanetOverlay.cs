/*
 * Fills one galaxy-map overlay from the Planet on its parent transform, covering name text, owner
 * level label, race logo, planet-type icon and alert icon. It also sizes a rect and a transform
 * from a sphere collider's bounds. While enabled, it listens to the galaxy map camera controller's
 * threshold delegate and fades the name canvas group in or out. Every frame it cancels its
 * parents' scale and then applies the camera's overlay scale to the listed transforms. If the
 * parent has no Planet, populate returns early and leaves m_planet null, and icon clicks are then
 * ignored.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using I2.Loc;
using System.Linq;

public class PlanetOverlay : MonoBehaviour 
{
	//Sprite
	public Image m_alertIcon;
	public Image m_planetTypeIcon;
    public Text m_ownerLevelPc;
    public Text m_ownerLevelNpc;
    public Image m_ownerRaceIcon;
	public Text m_planetNameText;
    public CanvasGroup m_planetNameCanvasGroup;

    [SerializeField]
    private GameObject[] m_hideWhenScouting;

    //Planet relationship
    public Planet m_planet;

	public PlayerProfileTable m_enemyProfileTable;

    [Header("Collider radius to recttransform width, height")]
	public RectTransform m_rectToFitToSphere;

    /// <summary>
    /// Applied per axis to the collider's world x and z bounds; e.g. bounds 2 by 3 with (50, 50)
    /// give a 100 by 150 rect.
    /// </summary>
    public Vector2 m_colliderToRectMultiplier = Vector2.one;

    [SerializeField]
    [Header("Collider Radius to transform scale")]
    Transform m_transformToScaleWithCollider;

    [SerializeField]
    float m_colliderToScaleMultiplier;

    [Header("Scale according to galaxy map camera value")]
    public Transform[] m_transformsToScaleWithCamera;

    /// <summary>
    /// Looked up in populate, first among children and then among parents.
    /// </summary>
    SphereCollider m_collider;

	// Use this for initialization
	void OnEnable ()
    {
        // Paired with the removal in OnDisable so that a disabled overlay gets no fade callbacks.
        BasicSingleton<GalaxymapCameraController>.instance.m_planetOverlayTresholdExceedDelegates += animateAlphaCB;
	}
	void OnDisable()
	{
        BasicSingleton<GalaxymapCameraController>.instance.m_planetOverlayTresholdExceedDelegates -= animateAlphaCB;
	}

	void animateAlphaCB(bool fadeOut){
		// Stops a fade already running so two coroutines never write alpha at once; this also
		// stops any other coroutine started on this component.
		StopAllCoroutines();
		StartCoroutine(fadePlanetNameCanvasGroup(fadeOut, BasicSingleton<GalaxymapCameraController>.instance.m_planetOverlayFadeOutTime));
	}

    void Update()
    {
        // Reapplied every frame so the overlay keeps up with both the camera value and any change
        // in the parent's scale.
        setScale(BasicSingleton<GalaxymapCameraController>.instance.m_planetOverlayScale);
    }

    public void populate()
    {
        m_planet = transform.parent == null ? null : transform.parent.GetComponent<Planet>();
        if (m_planet == null)
        {
            return;
        }

        // The tutorial flag later changes the scavenger icon, the level numbers and the race logo.
        var isInTutorialGalaxy = Singleton<StoryController>.instance.isInTutorialGalaxy();
        var uiElementModifier = GetComponent<UIElementModifier>();
        if (uiElementModifier)
        {
            // Id built from the planet id, e.g. planet 7 gives "PlanetOverlay_7".
            uiElementModifier.id = "PlanetOverlay_" + m_planet.planetid;
        }
        
        //Name
        if (m_planetNameText) 
        {
            var displayPlanetName = true;
            // The player's own colonies show no name.
            if (m_planet.GetPlanetOwnerType() == ePlanetOwnerType.Me && m_planet.isColony())
            {
                displayPlanetName = false;
            }
            m_planetNameText.gameObject.SetActive(displayPlanetName);
            if (displayPlanetName)
            {
                m_planetNameText.text = m_planet.getFriendlyName(false);
                m_planetNameText.changeCaseIfNeeded();
            }
        }

        // scale
        m_collider = GetComponentInChildren<SphereCollider>();
        if (m_collider == null)
        {
            m_collider = GetComponentInParent<SphereCollider>();
        }
        if (m_collider)
        {
            // Uses the x and z extents, i.e. the sphere's footprint on the map plane.
            Vector2 colliderSizeInRectPixels = new Vector2(m_collider.bounds.size.x, m_collider.bounds.size.z);
            colliderSizeInRectPixels.Scale(m_colliderToRectMultiplier);

            if (m_rectToFitToSphere)
            {
                m_rectToFitToSphere.sizeDelta = colliderSizeInRectPixels;
            }

            if (m_transformToScaleWithCollider)
            {
                // Uses the larger side times the multiplier; e.g. 100 by 150 with multiplier 0.01
                // gives a uniform scale of 1.5.
                m_transformToScaleWithCollider.localScale = Vector3.one * Mathf.Max(colliderSizeInRectPixels.x, colliderSizeInRectPixels.y) * m_colliderToScaleMultiplier;
            }
        }

        setScale(BasicSingleton<GalaxymapCameraController>.instance.m_planetOverlayScale);

        var owerType = m_planet.GetPlanetOwnerType();
        if (m_planetTypeIcon)
        {
            // For the player's own colony this return skips everything below, so the level labels,
            // alert and race icon keep whatever state they had.
            if (m_planet.isColony() && owerType == ePlanetOwnerType.Me)
            {
                m_planetTypeIcon.gameObject.SetActive(false);
                return;
            }
            m_planetTypeIcon.gameObject.SetActive(true);
        }

        // Sentinel value: any level below -1 hides the label, -1 shows "?", and 0 or more shows
        // the number.
        int displayTextLevel = -1000;
        var displayRaceID = -1;
        // Kept for owner types that no switch case handles.
        string iconSpriteId = "map_empty";
        var opponent = m_planet.GetOpponent();
        switch (owerType)
        {
            case ePlanetOwnerType.Me:
                displayRaceID = PrefabSingleton<Player>.instance.m_playerProfile.race;
                iconSpriteId = "map_player";
                break;
            case ePlanetOwnerType.OtherPlayer:
                if (opponent != null)
                {
                    displayRaceID = opponent.cached_opponentRace;
                }
                iconSpriteId = "map_enemy";
                break;
            case ePlanetOwnerType.Scavenger:
                displayRaceID = -1;
                // Outside the tutorial, scavenger resource bases use the enemy icon and other
                // scavenger planets the empty one.
                iconSpriteId = m_planet.isResourceBase() && !isInTutorialGalaxy ? "map_enemy" : "map_empty";
                break;
        }

        // Level source, in order: resource bases use GalaxyDataUtility. Otherwise an opponent with
        // id 0 and a known scavenger layout uses that layout's rating and race, else a positive
        // cached XP level. With no opponent, the player's own XP level is used. An opponent
        // matching neither case keeps -1000, which hides the label.
        if (m_planet.isResourceBase())
        {
            displayTextLevel = GalaxyDataUtility.getPlanetLevel(m_planet, GalaxyDataUtility.eGetPlanetLevelOptions.CAN_USE_CACHED_DATA);
        }
        else if (opponent != null){
            if (opponent.opponentId == 0 && Singleton<GameData>.instance.m_LevelInfos.ContainsKey((int)opponent.scavengerLayoutId))
            {
                var levelInfo = Singleton<GameData>.instance.m_LevelInfos[(int)opponent.scavengerLayoutId];
                displayTextLevel = levelInfo.Rating;
                displayRaceID = levelInfo.Race;
            }
            else if (opponent.cached_opponentXPLevel > 0)
            {
                displayTextLevel = opponent.cached_opponentXPLevel;
                displayRaceID = opponent.cached_opponentRace;
            }
        }
        else {
            displayTextLevel = PrefabSingleton<Player>.instance.m_xpLevel;
        }
		
        // Fixed levels for tutorial planets 1 and 2 override every value above.
        if (isInTutorialGalaxy) {
            if (m_planet.planetid == 1) {
                displayTextLevel = 3;
            } else if (m_planet.planetid == 2) {
                displayTextLevel = 5;
            }
        }
        
        // visited icon
        if (m_alertIcon){
            var journalReadTimestamp = TimeUtil.ConvertDateTimeToUnix(JournalScreenController.getReadTimestampTicks());
			var hasUnreadNews = false;
			
			var opponentForPlanet = m_planet.GetOpponent();            
            // Shown only for other-player planets with an opponent, once it was discovered more
            // than the configured number of days ago, with colonies and resource bases using
            // separate settings; e.g. with 3 days, a planet found 4 days ago shows the alert.
            if (m_planet.GetPlanetOwnerType() == ePlanetOwnerType.OtherPlayer && opponentForPlanet != null){
                var discoverTime = TimeUtil.ConvertUnixToDateTime(opponentForPlanet.discoverTime);
                var now = DateTime.UtcNow;
                hasUnreadNews = discoverTime < now.AddDays(m_planet.isColony() ? -Singleton<EconomyController>.instance.m_daysBeforeNewOpponentButtonIsEnabledForColonies : -Singleton<EconomyController>.instance.m_daysBeforeNewOpponentButtonIsEnabledForResourceBases);
            }
			
            m_alertIcon.gameObject.SetActive(hasUnreadNews);
        }
        // planet type icon
        if (m_planetTypeIcon)
        {
            if (m_planet.resourceType != eResourceType.None){
                // Appends the lowercased resource type, e.g. "map_enemy" becomes "map_enemy_" plus
                // that type's name.
                iconSpriteId = iconSpriteId + "_" + m_planet.resourceType.ToString().ToLower();
            }
            m_planetTypeIcon.sprite = Singleton<GameData>.instance.getSprite(iconSpriteId, -1, eSpriteSize.Small);
        }

        // Non-resource scavenger planets use the NPC level label and all other planets the PC
        // label; the label not used is hidden.
        if (owerType == ePlanetOwnerType.Scavenger && !m_planet.isResourceBase())
        {
            if (m_ownerLevelNpc)
            {
                m_ownerLevelNpc.gameObject.SetActive(displayTextLevel >= -1);
                m_ownerLevelNpc.text = displayTextLevel > -1 ? displayTextLevel.ToString() : "?";
            }
            if (m_ownerLevelPc)
            {
                m_ownerLevelPc.gameObject.SetActive(false);
            }
        }
        else {
            if (m_ownerLevelPc)
            {
                m_ownerLevelPc.gameObject.SetActive(displayTextLevel >= -1);
                m_ownerLevelPc.text = displayTextLevel > -1 ? displayTextLevel.ToString() : "?";
            }
            if (m_ownerLevelNpc)
            {
                m_ownerLevelNpc.gameObject.SetActive(false);
            }
        }

        if (m_ownerRaceIcon)
        {
            var active = true;
            // In the tutorial the home base hides its logo, planet 1 shows the scavenger logo and
            // planet 2 uses race 0.
            if (isInTutorialGalaxy)
            {
                if (m_planet.isHomeBase())
                {
                    active = false;
                }
                if (m_planet.planetid == 1)
                {
                    displayRaceID = -1;
                }
                else if (m_planet.planetid == 2)
                {
                    displayRaceID = 0;
                }
            }
            // Race -1 maps to the scavenger logo; any other race maps to "racelogo_" plus its
            // lowercased name.
            var iconName = displayRaceID == -1 ? "racelogo_scavenger" : "racelogo_" + CWUtil.getRaceName(displayRaceID).ToLower();
            m_ownerRaceIcon.sprite = Singleton<GameData>.instance.getSprite(iconName, -1, eSpriteSize.Small);
            m_ownerRaceIcon.gameObject.SetActive(active);
        }
    }

    public void setScale(float scale)
    {
        // fix parent scale
        transform.localScale = Vector3.one;
        var scaleVector = transform.lossyScale;
        var localScaleVector = transform.localScale;
        // A zero scale would make the division infinite, so a tiny value is used instead.
        localScaleVector.x = scaleVector.x == 0 ? 1e-06f : 1 / scaleVector.x;
        localScaleVector.y = scaleVector.x == 0 ? 1e-06f : 1 / scaleVector.y;
        localScaleVector.z = scaleVector.x == 0 ? 1e-06f : 1 / scaleVector.z;
        transform.localScale = localScaleVector;

        //Scale appropriately
        foreach (var item in m_transformsToScaleWithCamera)
        {
            if (item)
            {
                item.localScale = new Vector3(scale, scale, scale);
            }
        }
    }

    /// <summary>
    /// t rises from 0 to 1 over time seconds, and alpha follows t or 1 - t. The last step can
    /// overshoot or stop short, so the final line sets exactly 0 or 1; e.g. time 0.5 at 60 fps
    /// takes about 30 frames.
    /// </summary>
    IEnumerator fadePlanetNameCanvasGroup(bool fadeOut, float time){
		var t = 0f;
		while(t < 1f){
			m_planetNameCanvasGroup.alpha = (fadeOut) ? (1 - t): t;
			yield return null;	
			t += Time.deltaTime/time ;
		}
		m_planetNameCanvasGroup.alpha = (fadeOut) ? 0 : 1;
	}

    public void setVisible(bool visible)
    {
        // Passing false hides every object in the list.
        foreach (var item in m_hideWhenScouting)
        {
            if (item)
            {
                item.SetActive(visible);
            }
        }
    }

    public void onIconClick()
    {
        // Ignored when populate found no Planet.
        if (m_planet)
        {
            BasicSingleton<GalaxyMapController>.instance.onPlanetIconClicked(m_planet);
        }
    }
}
