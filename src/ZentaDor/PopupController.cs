/*
 * Base behaviour for world-space popups over buildings and miners. Awake reads fields on sibling
 * components that carry PopupButtonVisible and records, for each referenced GameObject, the base
 * types on which it may appear. setShowType writes the current base type into a static shared by
 * every popup and sets the popup and button flags from the player mode. showButton and
 * showIndicator then use shouldBeVisible, which joins that table with tutorial gating.
 * setZoomLevel rescales the popup from the camera FOV, placeButtonsInArc shapes the button
 * heights, and resource taps collect from the miner and play the fly-up feedback.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.UI;


public class PopupController : MonoBehaviour
{
    /// <summary>
    /// Contexts an element can be listed for; TutorialAlways is tested in shouldBeVisible to exempt
    /// an element from the tutorial's button check.
    /// </summary>
    public enum BaseType
    {
        HomeBase = 0,
        OwnResourceBase = 1,
        Scout = 2,
        Combat = 3,
        Replay = 4,
        TutorialAlways = 5,
        LAST = 6
    };

    /// <summary>
    /// Holds the set of base types on which one GameObject may be shown.
    /// </summary>
    private class ElementVisibility
    {
        private HashSet<BaseType> m_visibleOnBaseTypes = new HashSet<BaseType>();
        public ElementVisibility(HashSet<BaseType> visibleOnBaseTypes)
        {
            // The passed set is stored by reference and replaces the initialiser's empty set.
            this.m_visibleOnBaseTypes = visibleOnBaseTypes;
        }

        /// <summary>
        /// Static, so one value is shared by all popups and is written only by setShowType; while
        /// it is LAST, isVisible is false unless a set lists LAST.
        /// </summary>
        public static BaseType m_currentBaseType = BaseType.LAST;

        public bool isVisible()
        {
            return (this.m_visibleOnBaseTypes.Contains(m_currentBaseType));
        }

        /// <summary>
        /// Tests membership regardless of the current base type, as shouldBeVisible does for
        /// TutorialAlways.
        /// </summary>
        public bool isVisibleAtSpecific(BaseType theoreticalBaseType)
        {
            return (this.m_visibleOnBaseTypes.Contains(theoreticalBaseType));
        }
    }

    protected bool m_showButtons = false;
    /// <summary>
    /// Filled in Awake and keyed by GameObject; objects absent from it are treated as visible.
    /// </summary>
    private Dictionary<GameObject, ElementVisibility> m_elementVisibilities = new Dictionary<GameObject, ElementVisibility>();
    protected bool m_showPopup = true;

    public Miner m_miner;
    public Building m_building;

    public Canvas[] m_canvases;

    public Animator m_flyUpAnimator;
    public Text m_flyUpAmountText;

    public Transform m_buttonsHolder;

    [Header("Camera distance")]
    [Range(-10f,+10f)]
    public float m_camDistanceToZoomMultiplier = 0.6f;
    [Range(-100f, +100f)]
    public float m_camDistanceToZoomOffset = 1f;

    [Range(-10f, +10f)]
    [Header("Camera distance for Upgrade Available")]
    public float m_upgAvailableCamDistanceToZoomMultiplier = 0;
    [Range(-100f, +100f)]
    public float m_upgAvailableCamDistanceToZoomOffset = 1f;

    public RectTransform m_buildingRect;
    [Header("Building Rect")]
    public float m_buildingRectToDecalMultiplier = 100f;
    public float m_buildingRectNearHeight = 260f;
    public float m_buildingRectFarHeight = 470f;

    public Animator m_animator = null;

    private void Awake()
    {
        // For each MonoBehaviour on this GameObject, takes its public instance fields, keeps those
        // with a PopupButtonVisible attribute of exactly that type, and pairs component with
        // field.
        var exposes = GetComponents<MonoBehaviour>().SelectMany(b => b.GetType().GetFields(), (b, fls) => new { b, fls }).Where(a => a.fls.GetCustomAttributes(typeof(PopupButtonVisible), false).Count(atr => atr.GetType() == typeof(PopupButtonVisible)) > 0).Select(a => new ExposedProp(a.b, a.fls));
        List<ExposedProp> props = new List<ExposedProp>();

        props = exposes.ToList();

        foreach (var p in props)
        {
            if (p.Key == null)
            {  
                continue;
            }

            // The attribute's visible types become the element's set below.
            var attr = Attribute.GetCustomAttribute(p.Value, typeof(PopupButtonVisible)) as PopupButtonVisible;

            MonoBehaviour c = p.Value.GetValue(p.Key) as MonoBehaviour;

            // The field may hold a component, which resolves to its GameObject, or a GameObject
            // directly.
            var g = c == null ? p.Value.GetValue(p.Key) as GameObject : c.gameObject;

            // Unassigned or other-typed fields are skipped.
            if (g == null)
            {
                continue;
            }

            HashSet<BaseType> vistypes = new HashSet<BaseType>(attr.m_visibleTypes);

            // Indexer assignment, so if two fields reference the same GameObject the later field's
            // types win.
            this.m_elementVisibilities[g] = new ElementVisibility(vistypes);
        }
        
        // Overwrites any inspector value with this GameObject's Animator.
        m_animator = GetComponent<Animator>();
    }

    /// <summary>
    /// Resets the flags and gives each non-null canvas the playfield camera as its world camera.
    /// </summary>
    public virtual void Start()
    {
        this.m_showPopup = true;
        this.m_showButtons = false;

        foreach (var item in this.m_canvases)
        {
            if(item)
            {
                item.worldCamera = BasicSingleton<PlayfieldCameraController>.instance.getCamera();
            }
        }
    }

    /// <summary>
    /// Only the first canvas is toggled; the rest keep their state.
    /// </summary>
    public void setCanvasVisible(bool visible)
    {
        if(m_canvases.Length > 0 && m_canvases[0])
        {
            m_canvases[0].gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// False for nature and mine buildings, while upgrading, or with no building.
    /// </summary>
    protected bool upgradeAvailable()
    {
        return 
            (this.m_building != null && !this.m_building.isUpgrading() && 
            this.m_building.m_specialBuildingType != Building.eSpecialBuildingType.Nature && 
            this.m_building.m_specialBuildingType != Building.eSpecialBuildingType.Mine && 
            this.m_building.upgradeAvailable(true));
    }

    protected bool hasMoreLevels()
    {
        return (this.m_building != null && 
            this.m_building.m_specialBuildingType != Building.eSpecialBuildingType.Nature && 
            this.m_building.hasMoreLevels());
    }

    protected bool isInfoButtonCapable()
    {
        return (this.m_building != null && !(this.m_building.m_specialBuildingType == Building.eSpecialBuildingType.Nature));
    }

    /// <summary>
    /// Visibility is ANDed with shouldBeVisible, so callers can only hide, never force on; returns
    /// the state applied, or false for a null indicator.
    /// </summary>
    protected bool showIndicator(MonoBehaviour indicator, bool show)
    {
        if (indicator != null)
        {
            show &= shouldBeVisible(indicator.gameObject);
            indicator.gameObject.SetActive(show);
            return show;
        }

        return false;
    }

    protected bool showButton(Button button, bool show)
    {
        if (button == null)
        {
            return false;
        }

        //if true, TUTORIAL IS DISABLING
        show &= shouldBeVisible(button.gameObject);

        // SetActive and the StoryController recheck flag happen only when the active state
        // actually changes.
        if (button.gameObject.activeSelf != show)
        {
            //uncommon, it means we actually tryign to change something, show/hide
            button.gameObject.SetActive(show);

            StoryController.instance.m_checkButtonsOnNextUpdate = true;
        }
            
        return show;
    }

    /// <summary>
    /// Sets the shared base type and this popup's flags from the player mode and returns
    /// m_showPopup.
    /// </summary>
    protected bool setShowType()
    {
        PlayfieldPlayerController.Mode playerMode = BasicSingleton<PlayfieldPlayerController>.instance.mode;

        if (GameController.instance.activePlanet != null)
        {
            Planet p = GameController.instance.activePlanet;

            // In Editor mode a planet that is neither home nor resource base leaves the base type
            // unchanged.
            if (playerMode == PlayfieldPlayerController.Mode.Editor)
            {
                if (p.isHomeBase())
                    ElementVisibility.m_currentBaseType = BaseType.HomeBase;
                else if (p.isResourceBase())
                {
                    if (p.GetPlanetOwnerType() == ePlanetOwnerType.Me)
                        ElementVisibility.m_currentBaseType = BaseType.OwnResourceBase;
                    else
                        ElementVisibility.m_currentBaseType = BaseType.Scout;
                }
            }
            else if (playerMode == PlayfieldPlayerController.Mode.Replay)
            {
                ElementVisibility.m_currentBaseType = BaseType.Replay;
            }
            else if (playerMode == PlayfieldPlayerController.Mode.Scout)
            {
                ElementVisibility.m_currentBaseType = BaseType.Scout;
            }
            else if (playerMode == PlayfieldPlayerController.Mode.Combat)
            {
                ElementVisibility.m_currentBaseType = BaseType.Combat;
            }
        }

        // Replay mode matches no branch, so both flags keep their previous values; these flags are
        // set even with no active planet.
        if (playerMode == PlayfieldPlayerController.Mode.Scout)
        {
            this.m_showPopup = true;
            this.m_showButtons = true;
        }
        else if (playerMode == PlayfieldPlayerController.Mode.Editor)
        {
            this.m_showPopup = true;
            this.m_showButtons = true;
        }
        else if (playerMode == PlayfieldPlayerController.Mode.Combat)
        {
            this.m_showPopup = false;
            this.m_showButtons = false;
        }

        return this.m_showPopup;
    }

    /// <summary>
    /// A null target counts as visible.
    /// </summary>
    protected bool shouldBeVisible(GameObject target)
    {
        if (target == null)
            return true;

        ElementVisibility currentElementTarget = null;
        this.m_elementVisibilities.TryGetValue(target, out currentElementTarget);

        // Unregistered objects are visible; registered ones depend on the current base type.
        bool visible = currentElementTarget == null || currentElementTarget.isVisible();

        if (visible)
        {
            // During the tutorial, registered elements not marked TutorialAlways must also be
            // enabled by StoryController; unregistered ones skip this check.
            if (StoryController.instance.isInTutorialMode() && currentElementTarget != null && !currentElementTarget.isVisibleAtSpecific(BaseType.TutorialAlways))
            {
                visible &= StoryController.instance.checkButtonEnable(target, true);
            }
        }

        return visible;
    }

    /// <summary>
    /// Strict less-than, so at exactly max storage this is false; unknown resource types and a
    /// missing miner are false too.
    /// </summary>
    protected bool hasPlayerMoreCapacity()
    {

        if (this.m_miner == null)
        {
            return false;
        }
  
        switch (this.m_miner.m_miningType)
		{
		case eResourceType.Carbon: return Player.instance.m_playerProfile.carbon < Player.instance.m_carbonMaxStorage;
		case eResourceType.Iridium: return Player.instance.m_playerProfile.iridium < Player.instance.m_iridiumMaxStorage ;
		case eResourceType.Uranium: return Player.instance.m_playerProfile.uranium < Player.instance.m_uraniumMaxStorage ;
		default: return false;
		}
    }

    protected bool hasEnoughHarvestedToShowInnerButton()
    {
        return (this.m_miner == null)? false: this.m_miner.hasEnoughHarvestedToShowInnerButton();
    }

    protected bool hasEnoughHarvestedToShowUpButton()
    {
		return (this.m_miner == null)? false: this.m_miner.hasEnoughHarvestedToShowUpButton();
    }

    protected void showResourceEffect(int resource, eResourceType resourceType)
    {
        CollectResourceSpawner.spawnCollectResource(resourceType, this.gameObject, resource, false);
    }

    /// <summary>
    /// t = InverseLerp(minFOV, maxFOV, curFOV), clamped to 0..1; amount = t * multiplier + offset,
    /// e.g. defaults 0.6 and 1 at halfway FOV give 0.5 * 0.6 + 1 = 1.3. Returns t.
    /// </summary>
    public virtual float setZoomLevel()
    {
        float carmComplitionLevel = Mathf.InverseLerp(BasicSingleton<PlayfieldCameraController>.instance.m_minFOV, BasicSingleton<PlayfieldCameraController>.instance.m_maxFOV, BasicSingleton<PlayfieldCameraController>.instance.m_curFOV);
        float amount = (carmComplitionLevel * this.m_camDistanceToZoomMultiplier) + this.m_camDistanceToZoomOffset;

        // Resetting local scale first makes lossyScale equal the parent chain's scale, so dividing
        // by it yields a world scale of amount; a parent scale of 2 gives local 0.65 for world
        // 1.3.
        this.transform.localScale = Vector3.one;
        Vector3 deviders = this.transform.lossyScale;

        Vector3 newScale = this.transform.localScale;
        // Only the x axis is checked for zero; a zero x gives every axis a tiny scale instead.
        newScale.x = deviders.x == 0f ? 0.000001f : amount / deviders.x;
        newScale.y = deviders.x == 0f ? 0.000001f : amount / deviders.y;
        newScale.z = deviders.x == 0f ? 0.000001f : amount / deviders.z;
        this.transform.localScale = newScale;

        if (this.m_buildingRect && amount != 0)
        {
            float rectSize = this.m_building.getPopupRectHeight();

            // Divides by amount to undo the popup's own scaling, e.g. 100 * 2 / 1.3 ≈ 153.8 for a
            // rect height of 2.
            rectSize = (this.m_buildingRectToDecalMultiplier * rectSize) / amount;
            this.m_buildingRect.sizeDelta = new Vector2(rectSize, rectSize);
        }

        return (carmComplitionLevel);
    }

    /// <summary>
    /// Collection happens only at the home base; the tap sound plays before collecting, even when
    /// nothing is collected.
    /// </summary>
    public void onClickResourceButton()
    {
        if (this.m_miner != null && GameController.instance.isAtHomeBase()) // only colect in home base
        {
            DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget("GUI/Homebase/Resource tap");

            int amount = this.m_miner.collectResource();

            // Spawn effect, HUD refresh and fly-up run only for a positive amount.
            if(amount > 0)
            {
                this.showResourceEffect(amount, this.m_miner.m_miningType);

                if (ResourceHUDScreenController.instance)
                {
                    ResourceHUDScreenController.instance.setRefresh(false);
                }  
                this.flyUpAmount(amount);
            }
        }
    }
    
    public void flyUpAmount(int amount)
    {
        // Zero or negative amounts leave the text and animator untouched.
        if (amount <= 0)
        {
            return;
        }

        if (this.m_flyUpAmountText)
        {
            this.m_flyUpAmountText.text = amount.ToString();
        }

        if (this.m_flyUpAnimator)
        {
            this.m_flyUpAnimator.SetTrigger("Fly up");
        }
    }

    public virtual void onBuildingSelected()
    {
        // The cast uses as, so a popup that is not a BasicBuildingPopup passes null to attach.
        EnhancedBuildingPopup.instance.attach(this as BasicBuildingPopup);
    }

    protected void placeButtonsInArc()
    {
        if (this.m_buttonsHolder == null)
        {
            return;
        }

        LayoutElement holder = this.m_buttonsHolder.GetComponent<LayoutElement>();
        if (holder == null)
        {
            return;
        }

        // The holder's preferred height is the tallest height a button can get.
        float amount = holder.preferredHeight;

        List<LayoutElement> activeButtons = new List<LayoutElement>();
        // Only active children with a LayoutElement take part; holder is reused for each child.
        foreach (Transform item in this.m_buttonsHolder)
        {
            if (item.gameObject.activeSelf)
            {
                holder = item.GetComponent<LayoutElement>();
                if (holder != null)
                {
                    activeButtons.Add(holder);
                }
            }
        }

        // A lone button takes the full height, which also avoids dividing by zero when Count - 1
        // is 0.
        if (activeButtons.Count == 1)
        {
            activeButtons[0].preferredHeight = amount;
        }
        else
        {
            for (int i = 0; i < activeButtons.Count; ++i)
            {
                float width = activeButtons[i].preferredWidth;
                // lerp is 1 at both ends and 0 in the middle, so with three buttons the heights
                // are amount, width, amount; with none the loop does nothing.
                float lerp = Mathf.Abs(Mathf.Lerp(-1, 1, ((float)i / (float)(activeButtons.Count - 1))));
               
                activeButtons[i].preferredHeight = Mathf.Lerp(width, amount, lerp);
            }
        }
    }
}
