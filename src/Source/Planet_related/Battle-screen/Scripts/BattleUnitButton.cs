/*
 * Drives one troop or weaponry button on the battle screen. BattleScreenController.updateStates
 * calls refresh, which works out whether the troop or weaponry is usable now, updates the texts
 * and assigns the state property. The setter fires the matching animator trigger and shows the
 * corner image for selected states. In tutorial mode, a UIElementModifier with m_enable off forces
 * the disabled look. Awake gives each button its own material copies, which Update feeds with the
 * three Saturator values every frame.
 */
using UnityEngine;
using UnityEngine.UI;

public class BattleUnitButton : MonoBehaviour
{
    /// <summary>
    /// Each value except Invalid is used as an animator trigger name, so renaming a value means
    /// renaming its trigger. Invalid is m_state's default, so the first assignment is never skipped
    /// as a repeat.
    /// </summary>
    public enum BattleButtonState
    {
        Invalid,
        DisabledNormal,
        DisabledSelected,
        EnabledNormal,
        EnabledSelected
    }

    public Text amountText;

    public GameObject deployCostHolder;
    public Text deployCostText;

    public Image unitImage;

    // button with cornerImage enabled
    public Image cornerImage;

    // background_deployed, background_undeployed
    public Image backgroundImage;
    public Sprite heroWeaponrySprite;

    // enabled, selected
    public Image enabledSelectedImage;
    public Sprite heroWeaponryHighlightedSprite;


    /// <summary>
    /// Index into the troop or weaponry list that newBattle read; stays -1 until newBattle sets it.
    /// </summary>
    public int buttonIndexForBattleController = -1;
    
    /// <summary>
    /// newBattle sets only one of these two per button; refresh checks troop first.
    /// </summary>
    public BattleTroop troop;
    public Weaponry weaponry;

    private BattleButtonState m_state;
    private Animator animator;

    [System.Serializable]
    public struct Saturator
    {
        public float Contrast;
        public float Brightness;
        public float Saturation;
    }

    private Material buttonMaterial;
    private Material buttonCornerMaterial;
    private Material imageMaterial;

    public Saturator buttonSaturator;
    public Saturator cornerSaturator;
    public Saturator imageSaturator;

    /// <summary>
    /// Shader property IDs shared by all buttons; contrastId still being 0 means they have not been
    /// looked up yet.
    /// </summary>
    private static int contrastId = 0;
    private static int brightnessId;
    private static int saturationId;

    public BattleButtonState state
    {
        get
        {
            // While a tutorial locks this button, enabled states are reported as their disabled
            // counterparts without changing m_state, so updateStates never picks a locked button
            // as the next selection.
            if (Singleton<StoryController>.instance.isInTutorialMode())
            {
                UIElementModifier uiElementModifier = GetComponent <UIElementModifier>();
                if (uiElementModifier != null && !uiElementModifier.m_enable)
                {
                    if (m_state == BattleButtonState.EnabledNormal)
                    {
                        return BattleButtonState.DisabledNormal;
                    }
                    if (m_state == BattleButtonState.EnabledSelected)
                    {
                        return BattleButtonState.DisabledSelected;
                    }
                }
            }
            return m_state;
        }

        set
        {
            // Outside the tutorial, a repeated value is ignored; in tutorial mode every assignment
            // replays the trigger.
            if (m_state == value && !Singleton<StoryController>.instance.isInTutorialMode())
                return;

            m_state = value;
            if (animator)
            {
                // Setting the new trigger and resetting all the others keeps a stale trigger from
                // firing after a quick state change.
                foreach (BattleButtonState status in System.Enum.GetValues(typeof(BattleButtonState)))
                {
                    if (status == BattleButtonState.Invalid)
                        continue;

                    if (status == m_state)
                    {
                        animator.SetTrigger(status.ToString());
                    }
                    else
                    {
                        animator.ResetTrigger(status.ToString());
                    }

                }
            }

            if (cornerImage != null)
            {
                cornerImage.enabled = m_state == BattleButtonState.DisabledSelected || m_state == BattleButtonState.EnabledSelected;
            }
        }
    }

    //should be called from BattleScreenController::updateStates
    public void refresh (bool isSelected, bool flashNewlyActivatedButton = false)
    {
        // With neither troop nor weaponry set, these stay false and 0, so the button ends up
        // disabled.
        bool enabledState = false;
        int deployCost = 0;

        if (troop != null)
        {
            deployCost = troop.getDeployCost();

            if (amountText)
            {
                amountText.text = "x" + troop.getActiveUnitCount().ToString();
            }

            if (deployCostText)
            {
                deployCostText.text = deployCost.ToString();
            }

            // A troop is usable only if it is undeployed and its cost fits the current action
            // points; the cost badge shows only for a usable troop with a positive cost.
            enabledState = !troop.m_deployed && !(BasicSingleton<BattleController>.instance.m_calculatedActionPoints < deployCost);


            if (deployCostHolder)
            {
                deployCostHolder.SetActive(enabledState && deployCost > 0);
            }

        }
        else if (weaponry != null)
        {
            // Weaponry cost and readiness come from WeaponryManager by button index; here the
            // badge shows whenever the cost is positive, usable or not.
            deployCost = UpdatableSingleton<WeaponryManager>.instance.getWeaponryDeployCost(buttonIndexForBattleController);

            if (deployCostText)
            {
                deployCostText.text = deployCost.ToString();
            }


            enabledState = (BasicSingleton<BattleController>.instance.m_calculatedActionPoints >= deployCost 
                && UpdatableSingleton<WeaponryManager>.instance.isWeaponryReady(buttonIndexForBattleController));

            if (weaponry.m_isHeroWeaponry)
            {
                enabledState &= BasicSingleton<BattleController>.instance.isHeroActive();
            }

            // Flashes only on a transition, judged from the stored state: for example,
            // DisabledNormal becoming usable flashes, while EnabledNormal staying usable does not.
            flashNewlyActivatedButton &= enabledState && (m_state == BattleButtonState.DisabledNormal || m_state == BattleButtonState.DisabledSelected);

            if (deployCostHolder)
            {
                deployCostHolder.SetActive(deployCost > 0);
            }
        }

        // While the animator is inactive, setting the flag again makes updateStates run once more
        // next frame.
        if(animator && !animator.isActiveAndEnabled)
            BattleScreenController.requestGuiRefresh = true;

        bool isTutorial = false;

        if (Singleton<StoryController>.instance.isInTutorialMode())
        {
            UIElementModifier uiElementModifier = GetComponent <UIElementModifier>();
            if (uiElementModifier != null)
            {
                isTutorial = !uiElementModifier.m_enable;
            }
        }

        // A locked tutorial button keeps its selected or unselected look but is always shown
        // disabled.
        if (isTutorial)
        {
            state = isSelected ? BattleButtonState.DisabledSelected : BattleButtonState.DisabledNormal;
        }
        else
        {
            state = enabledState ?
               (isSelected ? BattleButtonState.EnabledSelected : BattleButtonState.EnabledNormal)
               : (isSelected ? BattleButtonState.DisabledSelected : BattleButtonState.DisabledNormal);
        }

        if(flashNewlyActivatedButton && animator)
        {
            animator.SetTrigger("Flash");
        }    
    }

    //**************************************************************************
    //Owr own events
    public void onClick()
    {
        // Ignored while this component is disabled.
        if (!enabled)
            return;

        BattleScreenController.selectedButton = this;
        BattleScreenController.requestGuiRefresh = true;

        if (troop != null)
        {
            // A click passes false, while updateStates passes true when it moves the selection
            // automatically.
            BasicSingleton<PlayfieldPlayerController>.instance.onTroopSelected(buttonIndexForBattleController, false);
        }

        if (weaponry != null)
        {
            BasicSingleton<PlayfieldPlayerController>.instance.onWeaponrySelected(buttonIndexForBattleController);
        }
    }

    //****************************************************
    private void Awake()
    {
        Transform transform;

        // Fallback lookups by child name fill references left empty in the inspector.
        if (amountText == null)
        {
            transform = this.transform.FindChild("Amount Text");
            amountText = transform != null ? transform.GetComponent<Text>() : null;
        }

        if (deployCostText == null)
        {
            transform = this.transform.FindChild("Energy Text");
            deployCostText = transform != null ? transform.GetComponent<Text>() : null;
        }

        if (unitImage == null)
        {
            transform = this.transform.FindChild("Image");
            unitImage = transform != null ? transform.GetComponent<Image>() : null;
        }

        if (cornerImage == null)
        {
            transform = this.transform.FindChild("Selected");
            cornerImage = transform != null ? transform.GetComponent<Image>() : null;
        }

        animator = GetComponent<Animator>();
        
        Image buttonImage = GetComponent<Image>();
        if (buttonImage)
        {
            // Each image gets its own material copy, so the per-frame shader values set in Update
            // affect this button only, not every user of the shared material.
            buttonImage.material = Instantiate(buttonImage.material);
            buttonMaterial = buttonImage.material;
        }

        if (unitImage)
        {
            unitImage.material = Instantiate(unitImage.material);
            imageMaterial = unitImage.material;
        }

        if (cornerImage)
        {
            cornerImage.material = Instantiate(cornerImage.material);
            buttonCornerMaterial = cornerImage.material;
        }

        // The lookup happens only once some button with a background material awakes; later
        // buttons reuse the stored IDs.
        if (contrastId == 0 && buttonMaterial != null)
        {
            contrastId = Shader.PropertyToID("_Contrast");
            brightnessId = Shader.PropertyToID("_Brightness");
            saturationId = Shader.PropertyToID("_Saturation");
        }
    }

    /// <summary>
    /// Copies the three Saturator values into each material every frame, so changes to those public
    /// fields show on the next frame.
    /// </summary>
    private void Update()
    {
        if (buttonMaterial)
        {
            buttonMaterial.SetFloat(brightnessId, buttonSaturator.Brightness);
            buttonMaterial.SetFloat(contrastId, buttonSaturator.Contrast);
            buttonMaterial.SetFloat(saturationId, buttonSaturator.Saturation);
        }

        if (buttonCornerMaterial)
        {
            buttonCornerMaterial.SetFloat(brightnessId, cornerSaturator.Brightness);
            buttonCornerMaterial.SetFloat(contrastId, cornerSaturator.Contrast);
            buttonCornerMaterial.SetFloat(saturationId, cornerSaturator.Saturation);
        }

        if (imageMaterial)
        {
            imageMaterial.SetFloat(brightnessId, imageSaturator.Brightness);
            imageMaterial.SetFloat(contrastId, imageSaturator.Contrast);
            imageMaterial.SetFloat(saturationId, imageSaturator.Saturation);
        }
    }

    public void setHeroWeaponrySprites()
    {
        // Called by newBattle for hero weaponry; each sprite is swapped only when both its image
        // and its replacement are assigned.
        if (backgroundImage && heroWeaponrySprite)
        {
            backgroundImage.sprite = heroWeaponrySprite;
        }

        if (enabledSelectedImage && heroWeaponryHighlightedSprite)
        {
            enabledSelectedImage.sprite = heroWeaponryHighlightedSprite;
        }
    }
}
