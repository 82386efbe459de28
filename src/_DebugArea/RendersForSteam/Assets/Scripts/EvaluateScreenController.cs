/*
 * Builds the after-battle results screen each time it is enabled. It clears the old entries, reads
 * victory and the planet's loot, adds a reward entry per nonzero resource and a loss entry per
 * casualty, or a "nothing" entry for either, and queues each with a sound. A coroutine then
 * reveals the entries one by one with segmentDelay between them. At the end it enables
 * after-battle system messages and refreshes the player panel.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using Enumerable = System.Linq.Enumerable;

public class EvaluateScreenController : CWScreen
{
    [Header("Private members")]
    public GameObject rewardsContainer;
    public GameObject lossesContainer;
    public GameObject victoryObject;
    public GameObject defeatObject;
    public GameObject rewardAndLossElement;
    public GameObject rewardNothingElement;
    public GameObject lossNothingOnVictoryElement;
    public GameObject lossNothingOnDefeatElement;
    [Tooltip("Delay between animation states in seconds")]
    public float segmentDelay = 1.0f;

    /// <summary>
    /// Kept in step with animationSounds: index i's sound plays when element i is revealed. The
    /// victory or defeat object is always index 0.
    /// </summary>
    private List<GameObject> animationElements = new List<GameObject>();
    private List<string> animationSounds = new List<string>();
    
    void Awake()
    {
        // victory / defeat
        victoryObject.SetActive(false);
        defeatObject.SetActive(false);
    }

    /// <summary>
    /// Restarts the whole build and animation on every enable.
    /// </summary>
    void OnEnable()
    {
        startAnimation();
    }

    public void startAnimation()
    {
        SystemMessages.setCallout(null);
        victoryObject.SetActive(false);
        defeatObject.SetActive(false);

        // purge rewards and losses
        foreach (Transform child in rewardsContainer.transform)
        {
            // Destroy is deferred until the end of the frame, so the old children disappear
            // shortly after new ones are added.
            Destroy(child.gameObject);
        }

        foreach (Transform child in lossesContainer.transform)
        {
            Destroy(child.gameObject);
        }

        // Cleared so entries from an earlier run are not revealed again.
        animationElements.Clear();
        animationSounds.Clear();

        // On defeat the loot stays all zero, so rewards come out empty and the "nothing" entry is
        // used.
        bool victory = BattleController.instance.m_victory;

        int medal = 0;
        int iridium = 0;
        int carbon = 0;
        int uranium = 0;

        if (victory)
        {
            // acquire victory informations
            Planet attackedPlanet = Singleton<GameController>.instance.activePlanet;
            if (attackedPlanet != null)
            {
                Loot loot = attackedPlanet.GetPlanetLoot();
                medal = loot.Medal;
                iridium = loot.Iridium;
                carbon = loot.Carbon;
                uranium = loot.Uranium;
            }
        }

        // construct rewards dictionary
        Dictionary<string, int> rewards = new Dictionary<string, int>();

        // Zero resources are left out. For example, medal 0 and iridium 120 give a single
        // "iridium" entry. Each key is also used as the sprite name, the sound suffix and the
        // localization term.
        if (medal != 0)
            rewards["medal"] = medal;

        if (iridium != 0)
            rewards["iridium"] = iridium;

        if (carbon != 0)
            rewards["carbon"] = carbon;

        if (uranium != 0)
            rewards["uranium"] = uranium;

        animationElements.Add(victory ? victoryObject : defeatObject);
        animationSounds.Add(victory ? "GUI/Evaluate/Victory" : "GUI/Evaluate/Defeat");

        #region rewards
        // add keys to evaluate grid
        // rewards

        if (rewards.Count == 0)
        {
            addToContainer(rewardsContainer, rewardNothingElement);
            animationSounds.Add("GUI/Evaluate/No rewards");
        }
        else
        {
            foreach (KeyValuePair<string, int> pair in rewards)
            {
                // The sound path ends with the key, e.g. "GUI/Homebase/Resource arrive/iridium".
                animationSounds.Add("GUI/Homebase/Resource arrive/" + pair.Key.ToString());

                GameObject go = addToContainer(rewardsContainer, rewardAndLossElement);

                EvaluateElement element = go.GetComponent<EvaluateElement>();
                if (element == null)
                    continue;

                element.image.sprite = Singleton<GameData>.instance.getSprite(pair.Key, -1, eSpriteSize.Big);
                element.amountText.text = pair.Value.ToString();

                CWUtil.localizeTermFormat(element.popupText, pair.Key);
                // Reward entries can catch raycasts for their popup. Loss entries turn that off.
                element.enablePopup(true);
            }
        }

        #endregion

        #region losses
        // losses
        if (BattleScreenController.instance == null)
        {
            // In this case no loss entry or sound is added, so the losses container stays empty.
            Debug.LogError("BattleScreenController.instance is null. Cannot fill casualties.");
        }
        else if (BattleController.instance.m_casualties.Count == 0)
        {
            addToContainer(lossesContainer, victory ? lossNothingOnVictoryElement : lossNothingOnDefeatElement);
            animationSounds.Add("GUI/Evaluate/No losses");
        }
        else
        {
            foreach (BattleController.Casualty cas in BattleController.instance.m_casualties)
            {
                animationSounds.Add("GUI/Evaluate/Unit loss");
                GameObject go = addToContainer(lossesContainer, rewardAndLossElement);

                EvaluateElement element = go.GetComponent<EvaluateElement>();
                if (element == null)
                    continue;

                element.image.sprite = Singleton<GameData>.instance.getSprite(cas.type.ToString(),
                    1, //level 1 for losses
                    eSpriteSize.Big);
                element.amountText.text = cas.amount.ToString();
                element.enablePopup(false);
            }
        }

        #endregion
        // Started only after both lists are complete, since the coroutine walks them by index.
        StartCoroutine(animationCoroutine());
    }

    /// <summary>
    /// Steps through every queued entry. An inactive one is activated and given a frame, then its
    /// sound plays, its "show" trigger is set, and it waits segmentDelay. For example, victory, two
    /// rewards and one loss make 4 segments, about 4 seconds at the default delay.
    /// </summary>
    public IEnumerator animationCoroutine()
    {
        for (int i = 0; i < animationElements.Count; i++)
        {
            GameObject element = animationElements[i];
            // The frame wait puts the trigger after the object has been active for a frame.
            if (!element.activeSelf)
            {
                element.SetActive(true);
                yield return new WaitForEndOfFrame();
            }
            MasterAudio.PlaySoundAndForget(animationSounds[i]);

            playAnimationByName(element, true, "show");
            yield return new WaitForSeconds(segmentDelay);
        }

        // Runs only after the last segment, so the messages follow the full reveal.
        SystemMessages.enableMessages(SystemMessages.Location.AfterBattle);
        PlayerPanel.setRefresh();
    }    

    /// <summary>
    /// Add new element to Container (allows object pooling in the future)
    /// </summary>
    /// <param name="container">Target container, that has Grid layout</param>
    /// <param name="element">Prototype of new Element</param>
    private GameObject addToContainer(GameObject container, GameObject element)
    {
        // A missing container or prototype returns null and records nothing.
        if (container == null || element == null)
            return null;

        GameObject go = Instantiate(element);
        go.transform.SetParent(container.transform, false);

        // Registered for the reveal and kept inactive until animationCoroutine switches it on.
        animationElements.Add(go);
        go.SetActive(false);

        return go;
    }

    /// <summary>
    /// Play animation of attached animation script
    /// </summary>
    /// <param name="target">GameObject with animation script attached</param>
    /// <param name="isTrigger">isTrigger - true, animationName is name of the trigger; false, animationName is animation name (Binded with Animator node)</param>
    /// <param name="animationName">Trigger name or Animation name</param>
    private void playAnimationByName(GameObject target, bool isTrigger, string animationName)
    {
        if (target == null)
            return;

        var animator = target.GetComponent<Animator>();
        if (!animator) return;
        // When isTrigger is true the name is set as a trigger. Otherwise Animator.Play jumps
        // straight to that state.
        if (isTrigger)
        {
            animator.SetTrigger(animationName);
        }
        else
        {
            animator.Play(animationName);
        }
    }

    #region button actions

    public void onReplayButtonClicked()
    {
        GUIController.instance.hideScreen(ScreenType.journal);
    }

    public void onHomeButtonClicked()
    {
    }

    public void onMapButtonClicked()
    {
        // Leaving for the map closes the battle through BattleController.
        BattleController.instance.closeBattle();
    }

    #endregion
}
