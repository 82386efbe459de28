/*
 * Plays a story as a sequence of localized dialog lines on one screen. The static startStoryDialog
 * overloads find the StoryDialog screen through GUIController, skip stories recorded as shown
 * unless forced, and pass a StoryController.StoryQueue to startStoryDialogInner. That method
 * gathers every localization term under the story's prefix, sorts them and drops race variants
 * that don't match the player. It then parses each term's suffix into a StoryElement.
 * showStoryElement and updateTextField show one element at a time with its voice sound group.
 * onCloseButton, autoAdvance and showNextStoryElementIfExists move m_currentIndex on, and
 * storyFinished clears the state, hides the screen and raises OnStoryFinished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using I2.Loc;
using DarkTonic.MasterAudio;
using UnityEngine;
using UnityEngine.UI;

public class StoryDialog : CWScreen
{
	private const string m_storyPrefabDirectory = "Prefabs/GUI/Story/";
	private const string m_playerPrefsKey = "StoryShown";
	private const string m_recapStayVisibleTrigger = "Stay visible";
	private const string m_recapFadeInTrigger = "Fade in";
	private const string m_recapAutoAdvanceBool = "Auto advance";
	private const string m_recapFadeOutTrigger = "Fade out";

	/// <summary>
	/// Raised from storyFinished after the screen is hidden, with the queue's storyInfo.
	/// </summary>
	public static StoryFinished OnStoryFinished;
	/// <summary>
	/// Raised with the next element's term just before showNextStoryElementIfExists switches to it,
	/// so it is not raised for the first element.
	/// </summary>
	public static StoryAboutToShow OnStoryAboutToShow;
	/// <summary>
	/// Controls how onCloseButton reacts. The bit test there treats TyperAndDismiss (1) and
	/// DismissOnly (2) as flags, so DismissAllTerms (3) passes that test too.
	/// </summary>
	public enum SkipMode
	{
		None,
		TyperAndDismiss,
		DismissOnly,
		DismissAllTerms
	}

	
	/// <summary>
	/// Static, so every StoryDialog shares it, and startStoryDialogInner resets it to DismissOnly
	/// whenever a story starts.
	/// </summary>
	public static SkipMode m_skipMode = SkipMode.DismissOnly;
	/// <summary>
	/// Seconds, measured by StoryElement.LifeTime, during which onCloseButton ignores clicks.
	/// </summary>
	public float m_unskippableTime = 0.5f;
	

	public delegate void StoryAboutToShow(string term);
	public delegate void StoryFinished(GameData.StoryInfo storyInfo);

	public GameObject m_leftHolder;
	public GameObject m_centerHolder;
	public GameObject m_rightHolder;
	public GameObject m_recapHolder;
	public Image m_leftImage;
	public Image m_centerImage;
	public Image m_rightImage;
	public SlowTyper m_leftText;
	public SlowTyper m_centerText;
	public SlowTyper m_rightText;
	public SlowTyper m_recapText;
	public CanvasGroup m_darkeningCanvasGroup;
	/// <summary>
	/// Voice playback of the current element, which autoAdvance waits on and which updateTextField
	/// and storyFinished fade out.
	/// </summary>
	private PlaySoundResult m_playSoundResult;
	public Animator m_recapAnimator;

	/// <summary>
	/// -1 means no story is running, and the show methods return early on it.
	/// </summary>
	private int m_currentIndex = -1;
	/// <summary>
	/// Pipe-separated ids of stories finished in this session, e.g. "Story/Intro|";
	/// startStoryDialog may replace it with the PlayerPrefs value.
	/// </summary>
	private string m_shownStories = String.Empty;

	private StoryController.StoryQueue m_storyQueue;
	private List<StoryElement> m_storyElements;

	//-------------------------------------------------
	/// <summary>
	/// Helper class
	/// </summary>
	private class StoryElement
	{
		public string m_term;
		public string m_spriteName;
		/// <summary>
		/// Optional transform applied to the translated text, looked up in fillParams by the term's
		/// last path segment.
		/// </summary>
		public Func<string, string> m_fillparams;
		/// <summary>
		/// Seconds to wait after typing and voice end. It is -1 when the queue has no times, and
		/// only values above 0 start autoAdvance.
		/// </summary>
		public float m_autoAdvanceTime;
		public bool m_unskippable;
		public Placement m_placement = Placement.Center;
		/// <summary>
		/// Set when the element is built in startStoryDialogInner, not when it appears, so all
		/// elements of a story start near the story's start time.
		/// </summary>
		public float m_birthTime;

		public StoryElement()
		{
			m_birthTime = Time.timeSinceLevelLoad;
		}

		public float LifeTime { get { return Time.timeSinceLevelLoad - m_birthTime; } }
	}

	/// <summary>
	/// Parsed from the second character of the term's suffix: L, C, R or B, case-insensitive. Any
	/// other letter leaves the default Center.
	/// </summary>
	private enum Placement
	{
		Left,
		Center,
		Right,
		BackgroundRecap
	}

	//-------------------------------------------------
	/// <summary>
	/// Initialisation
	/// </summary>
	private void Start()
	{
	}

	//-------------------------------------------------
	/// <summary>
	/// Initialisation
	/// </summary>
	private void OnEnable()
	{
	}

	//-------------------------------------------------
	/// <summary>
	/// Starts showing a story dialog if the story has not been shown before.
	/// </summary>
	/// <param name="storyId">Story to be shown.</param>
	/// <param name="forceShowAgain">Show the story even if it has been shown before</param>
	public static void startStoryDialog(string storyId, bool forceShowAgain = false, List<float> autoAdvanceTimes = null, bool soundOnly = false, bool unskippable = false)
    {
            // Wraps the single id in a new StoryQueue so both overloads share one path.
            startStoryDialog(new StoryController.StoryQueue(null) { storyID = storyId, soundOnly = soundOnly, autoAdvanceTimes = autoAdvanceTimes }, forceShowAgain, unskippable);
	}

	//-------------------------------------------------
	/// <summary>
	/// Starts showing a story dialog if the story has not been shown before.
	/// This version uses a StoryQueue, which contains both a base ID and a list of other story IDs.
	/// </summary>
	/// <param name="storyId">Story to be shown.</param>
	/// <param name="forceShowAgain">Show the story even if it has been shown before</param>
	public static void startStoryDialog(StoryController.StoryQueue storyId, bool forceShowAgain = false, bool unskippable=false)
	{
		if (string.IsNullOrEmpty(storyId.storyID) == true)
		{
			return;
		}

		// The dialog is a single screen owned by GUIController, and without it the request is
		// dropped silently.
		StoryDialog storyDialog = GUIController.instance.getScreenByType ( ScreenType.story ) as StoryDialog;

		if (storyDialog == null)
		{
			return;
		}

        bool shouldShowStory = true;

        // The stored list is read only when this session's string is non-empty and PlayerPrefs
        // holds the key. The session string is then replaced by the stored one and matched by
        // substring, so an id contained in a longer stored id also counts as shown.
        if (!String.IsNullOrEmpty(storyDialog.m_shownStories) && PlayerPrefs.HasKey(m_playerPrefsKey))
        {
            storyDialog.m_shownStories = PlayerPrefs.GetString(m_playerPrefsKey);

            if (storyDialog.m_shownStories.Contains(storyId.storyID))
            {
                shouldShowStory = false;
            }
        }

        // forceShowAgain bypasses the check. A running story is replaced, because
        // startStoryDialogInner hides the current element and overwrites the queue.
        if(forceShowAgain || shouldShowStory)
        {
            storyDialog.startStoryDialogInner(storyId, unskippable);
        }
	}

    /// <summary>
    /// Starts showing a story dialog. 
    /// This version uses a StoryQueue, which contains both a base ID and a list of other story IDs.
    /// </summary>
    /// <param name="storyQueue">Story to be shown.</param>
    private void startStoryDialogInner(StoryController.StoryQueue storyQueue, bool unskippable)
    {
        // Resetting the shared skip mode first keeps a mode set for an earlier story from carrying
        // over.
        m_skipMode = SkipMode.DismissOnly;
        hideStoryElement ();

        m_storyQueue = storyQueue;
        // Normalizes the id to "Story/<id>/" so the prefix search matches only terms inside that
        // folder; e.g. "Intro" becomes "Story/Intro/" and won't match "Story/Intro2/...".
        if (!m_storyQueue.storyID.StartsWith("Story/"))
            m_storyQueue.storyID = "Story/" + m_storyQueue.storyID;
        if (!m_storyQueue.storyID.EndsWith("/"))
            m_storyQueue.storyID += "/";

		List<string> storyTerms = LocalizationManager.GetTermsList().FindAll(s => s.StartsWith(m_storyQueue.storyID));
		// The trailing slash is removed again because later code appends "/" itself and uses the
		// id's length to cut off each term's suffix.
		if (m_storyQueue.storyID.EndsWith("/"))
			m_storyQueue.storyID = m_storyQueue.storyID.Substring(0, m_storyQueue.storyID.Length - 1);

		// Sound-only stories finish at once and only play the sound group named by the id. Because
		// storyFinished runs first, the new m_playSoundResult survives it and the voice keeps
		// playing after the screen hides.
		if (m_storyQueue.soundOnly)
		{
			storyFinished();

			MasterAudio.StopBus("voice");
			m_playSoundResult = CWUtil.playSoundGroup(m_storyQueue.storyID, 0.1f);

			return;
		}

		// Sorting orders the lines by their suffix, so the leading characters of each term set the
		// display order.
		storyTerms.Sort();

        if(m_darkeningCanvasGroup)
            m_darkeningCanvasGroup.alpha = m_storyQueue.transparentBackground ? 0 : 1;

        m_storyElements = new List<StoryElement>();
        
        // A fill parameter whose key names no term of this story is only logged.
        foreach(var missedFillParam in m_storyQueue.fillParams.Where(fp=>!storyTerms.Contains(m_storyQueue.storyID + "/" + fp.Key)))
        {
            UnityEngine.Debug.LogError("String parameter filler cannot find dialog " + missedFillParam.Key + " in " + m_storyQueue.storyID);            
        }

		// An unknown id still shows a fallback line instead of finishing with no elements.
		if (storyTerms.Count == 0)
		{
			storyTerms.Add("Story/DialogNotFound/1L-P_Hero_Story");
			Debug.LogWarningFormat("Story id {0} not found!", m_storyQueue.storyID);
		}

        //handle situations in-which the story terms are tailored to a specific race.
        var racialStoryTerms = storyTerms.FindAll(t => t.Contains("-P_"));
        // Race variants are marked by "-P_". For each one, the text before "-P_" is its family
        // prefix, and every term with that prefix that lacks "-X_" is removed, where X is the
        // first letter of the player's race name. E.g. with letter H, "Story/Intro/1L-P_Hero" is
        // dropped and "Story/Intro/1L-H_Hero" kept.
        if (racialStoryTerms != null && racialStoryTerms.Count > 0 && Player.instance.m_playerProfile != null)
        {
            var raceNumber = Player.instance.m_playerProfile.race;
            var raceCharacter = string.Format("-{0}_", CWUtil.getRaceName(raceNumber)[0]);
            var termsToBeRemoved = new List<string>();

            foreach (var racialTerm in racialStoryTerms)
            {
                string familyPrefix;

                var endOfPrefixIndex = racialTerm.IndexOf("-P_");
                if (endOfPrefixIndex == -1)
                    continue;
                else
                    familyPrefix = racialTerm.Substring(0, endOfPrefixIndex);

                var allFamilyTerms = storyTerms.FindAll(x => x.StartsWith(familyPrefix));

                foreach (var family in allFamilyTerms)
                {
                    if (!family.Contains(raceCharacter))
                    {
                        termsToBeRemoved.Add(family);
                    }
                }
            }

            // Removal waits until the loops above finish, so the lists they walk don't change
            // under them.
            foreach (var term in termsToBeRemoved)
            {
                storyTerms.Remove(term);
            }
        }

        //setup storyElements
        for (int i=0; i<storyTerms.Count; i++)
        {
			string term = storyTerms[i];
            // Terms shorter than the id plus a slash and three characters can't hold an index, a
            // placement letter and a separator, so they are skipped.
            if (term.Length < m_storyQueue.storyID.Length + 4)
				continue;

            //find where the placement sequence starts
			string placementSequence = term.Substring(m_storyQueue.storyID.Length + 1);

            // Example: in story "Story/Intro", the term "Story/Intro/1L-P_Hero" gives suffix
            // "1L-P_Hero", placement Left from 'L', and sprite name "P_Hero" after the first '-'.
            StoryElement element = new StoryElement();
            element.m_term = term;

            // Times are indexed by how many elements were accepted so far, not by term index, so
            // skipped terms use no time. When the list is shorter than the elements, the rest get
            // 1 second.
            var currentStoryElementCount = m_storyElements.Count;
            if (m_storyQueue.autoAdvanceTimes != null)
             {
                if (currentStoryElementCount < m_storyQueue.autoAdvanceTimes.Count)
                    element.m_autoAdvanceTime = m_storyQueue.autoAdvanceTimes[currentStoryElementCount];
                else
                    element.m_autoAdvanceTime = 1;
            }
            else
                element.m_autoAdvanceTime = -1;

            // TryGetValue leaves m_fillparams null when no filler matches.
            m_storyQueue.fillParams.TryGetValue(term.Substring(term.LastIndexOf('/') + 1), out element.m_fillparams);

            switch(char.ToUpper(placementSequence[1]))
            {
            case 'L':
                element.m_placement = Placement.Left;
                break;
            case 'C':
                element.m_placement = Placement.Center;
                break;
            case 'R':
                element.m_placement = Placement.Right;
                break;
            case 'B':
                element.m_placement = Placement.BackgroundRecap;
                break;
            }

			// Recap elements can always be skipped, whatever the caller asked.
			if (element.m_placement == Placement.BackgroundRecap)
				element.m_unskippable = false;
			else
				element.m_unskippable = unskippable;

			//for dialog lines none of placement or speaker can be empty
			int sep = placementSequence.IndexOf('-');
			if (element.m_placement != Placement.BackgroundRecap)
			{
				// Dialog lines need the '-' at index 2 or later and at least four suffix
				// characters, so that an actor sprite name exists.
				if (sep < 2 || placementSequence.Length < 4)
				{
					Debug.LogErrorFormat("Story term {0} has no actor specified. This is allowed only with BackgroundRecap displays.", element.m_term);
					continue;
				}
			}

			element.m_spriteName = placementSequence.Substring(sep + 1);

			m_storyElements.Add(element);
        }

        // Setting the index to 0 also marks the story as running for the guards in the show
        // methods.
        m_currentIndex = 0;

        // With story disabled for debugging, the story is recorded and finished without being
        // shown.
        if (Player.instance.m_debugDisableStory)
        {
            Debug.LogFormat("Story is disabled for debug reasons in CWPlayer. Not showing {0}", m_storyQueue);
            storyFinished();            
        }
        else
        {
            show();
            showStoryElement();
        }
    }

    private void showNextStoryElementIfExists()
    {
        if (m_currentIndex < 0 || m_storyElements == null) return;

        if (m_currentIndex + 1 < m_storyElements.Count)
        {
			//in a stack of contigous sprites - lower should take the result stack time as time passed since level started
			StoryElement firstElement = m_storyElements[m_currentIndex];
            StoryElement nextElement = m_storyElements[m_currentIndex + 1];

			if(OnStoryAboutToShow != null)
				OnStoryAboutToShow(nextElement.m_term);

			// When the next line keeps the same placement and sprite and isn't a recap, the
			// outgoing element's birth time is set to now.
			bool sameSpriteAsPrev =
				firstElement.m_placement == nextElement.m_placement &&
				firstElement.m_spriteName == nextElement.m_spriteName &&
				firstElement.m_placement != Placement.BackgroundRecap;
			//only for the first one
			if(sameSpriteAsPrev)
				firstElement.m_birthTime = Time.timeSinceLevelLoad;

            // Hiding first finishes any typing in all four text fields before the index moves.
            hideStoryElement();
            m_currentIndex++;
            showStoryElement();
        }
        else
        {
            storyFinished();
        }
    }

    private void hideStoryElement()
    {
        // skipTyping runs before the holders are deactivated, so each text field ends in its
        // finished state.
        m_leftText.skipTyping ();
        m_centerText.skipTyping ();
        m_rightText.skipTyping ();
        m_recapText.skipTyping ();

		m_leftHolder.gameObject.SetActive(false);
		m_centerHolder.gameObject.SetActive(false);
		m_rightHolder.gameObject.SetActive(false);
		m_recapHolder.gameObject.SetActive(false);
    }

	//-------------------------------------------------
	/// <summary>
	/// Shows the current story element.
	/// </summary>
	private void showStoryElement()
    {
        if (m_currentIndex < 0 || m_storyElements == null) return;

        if (m_currentIndex >= m_storyElements.Count)
        {
            storyFinished();
            return;
        }

        StoryElement element = m_storyElements[m_currentIndex];
        // An element without a sprite name or term ends the whole story instead of showing an
        // empty panel.
        if (string.IsNullOrEmpty(element.m_spriteName) || string.IsNullOrEmpty(element.m_term))
        {
            Debug.LogErrorFormat("Story fatal error: element #{1} of id {0} prefab or term is empty!", m_storyQueue, m_currentIndex);
            storyFinished();
            return;
        }

		// Exactly one holder is active, the one matching the element's placement.
		bool isLeft = element.m_placement == Placement.Left;
		bool isCenter = element.m_placement == Placement.Center;
		bool isRight = element.m_placement == Placement.Right;
		bool isRecap = element.m_placement == Placement.BackgroundRecap;
        m_leftHolder.gameObject.SetActive(isLeft);
        m_centerHolder.gameObject.SetActive(isCenter);
        m_rightHolder.gameObject.SetActive(isRight);
        m_recapHolder.gameObject.SetActive(isRecap);

        // Animator triggers stay set until consumed, so leftover fade-out and hide triggers from
        // the previous line are cleared before this line's triggers are set.
        m_recapAnimator.SetBool(m_recapAutoAdvanceBool, isRecap && element.m_autoAdvanceTime==0);
        m_recapAnimator.ResetTrigger(m_recapFadeOutTrigger);
        m_recapAnimator.ResetTrigger("Hide Dialog");
        if(isRecap)
        {
            m_recapAnimator.ResetTrigger(m_recapStayVisibleTrigger);
            m_recapAnimator.SetTrigger(m_recapFadeInTrigger);
        }
        else
        {
            m_recapAnimator.ResetTrigger(m_recapFadeInTrigger);
            m_recapAnimator.SetTrigger(m_recapStayVisibleTrigger);
            m_recapAnimator.SetTrigger ( "Show Dialog" );
        }

        // Side portraits use the Big size and the center one Huge. Recap lines have no image.
        switch (element.m_placement)
        {
            case Placement.Left:
                m_leftImage.sprite = GameData.instance.getSprite(element.m_spriteName, -1, eSpriteSize.Big);
                break;
            
            case Placement.Center:
                m_centerImage.sprite = GameData.instance.getSprite(element.m_spriteName, -1, eSpriteSize.Huge);
                break;

            case Placement.Right:
                m_rightImage.sprite = GameData.instance.getSprite(element.m_spriteName, -1, eSpriteSize.Big);
                break;
        }

        updateTextField(element);
    }

    /// <summary>
    /// Started by updateTextField for times above 0. It waits briefly, then until all four typers
    /// finish, then until the voice stops, then the element's own delay. It then sets the fade-out
    /// or hide trigger, and calls showNextStoryElementIfExists directly only when m_recapAnimator
    /// is missing.
    /// </summary>
    private IEnumerator autoAdvance(float autoAdvanceTime)
    {
        yield return new WaitForSeconds(0.1f);                
        yield return new WaitWhile(() => m_leftText.isTypingInProgress () || m_centerText.isTypingInProgress () || m_rightText.isTypingInProgress () || m_recapText.isTypingInProgress ());
        if (m_playSoundResult != null && m_playSoundResult.ActingVariation != null)
            yield return new WaitWhile(()=>m_playSoundResult.ActingVariation.IsPlaying);
        yield return new WaitForSeconds(autoAdvanceTime);

        if (m_storyElements[m_currentIndex].m_placement == Placement.BackgroundRecap && m_recapAnimator)
        {
            m_recapAnimator.SetTrigger(m_recapFadeOutTrigger);
        }
        else if (m_storyElements[m_currentIndex].m_placement != Placement.BackgroundRecap && m_recapAnimator)
	    {
	        m_recapAnimator.SetTrigger ( "Hide Dialog" );
	    }   
        else
            showNextStoryElementIfExists ();
    }

    private void updateTextField(StoryElement element)
    {  
        // The previous line's voice is faded and the voice bus stopped, so lines don't overlap.
        if (m_playSoundResult != null)
            m_playSoundResult.ActingVariation.FadeOutNow(0.1f);

        MasterAudio.StopBus("voice");
        // The sound group has the term's name, and its result goes to the typer along with the
        // text.
        m_playSoundResult = CWUtil.playSoundGroup(element.m_term, 0.1f);

        var translation = LocalizationManager.GetTermTranslation(element.m_term);
		// Fillers receive the translated text and return the final string.
		if (element.m_fillparams != null)
            translation = element.m_fillparams(translation);

		switch (element.m_placement)
        {
            case Placement.Left:
                m_leftText.setText(translation, m_playSoundResult);
                break;
            
            case Placement.Center:
                m_centerText.setText(translation, m_playSoundResult);
                break;

            case Placement.Right:
                m_rightText.setText(translation, m_playSoundResult);
                break;

            case Placement.BackgroundRecap:
                // The recap typer gets false as a third argument, and onFadeInFinished later calls
                // resume on it.
                m_recapText.setText(translation, m_playSoundResult, false);
                break;
        }

		//we have to stop all coroutines when any skip action happens: on backbutton, close button and next button
		StopAllCoroutines ();
		//this way we check whether another one is needed
		if (element.m_autoAdvanceTime > 0)
			StartCoroutine (autoAdvance (element.m_autoAdvanceTime));
    }

    private void storyFinished()
    {
		// Gets the level-1 build requirement keyed by the story id; when it is neither null nor
		// zero, purchase is called with -1.
		EconomyData storyActions = Singleton<GameData>.instance.getBuildRequirement(m_storyQueue.storyID, 1);
		if (!EconomyData.isNullOrZero(storyActions))
		{
			storyActions.purchase(-1);
		}

        // Appends the id and a '|' separator, e.g. "" becomes "Story/Intro|". The Contains test
        // keeps ids from repeating.
        if (!m_shownStories.Contains(m_storyQueue.storyID))
        {
            m_shownStories = string.Format("{0}{1}|", m_shownStories, m_storyQueue.storyID);

            Debug.LogWarningFormat("Story {0} has been shown. This should be saved for the player, but now i will SKIP it for debug reasons. Shown stories in this session: {1}", m_storyQueue.storyID, m_shownStories);
        }

		// Clearing these makes isStoryInProgress false and makes the index guards in the show
		// methods return.
		m_currentIndex = -1;
		m_storyElements = null;

		if (m_playSoundResult != null)
		{
			m_playSoundResult.ActingVariation.FadeOutNow(0.1f);
			m_playSoundResult = null;
		}

        // The screen is hidden before OnStoryFinished runs, so handlers may start another story.
        hide();

        if (OnStoryFinished != null)
            OnStoryFinished(m_storyQueue.storyInfo);

    }



	/// <summary>
	/// True when any animator layer's current state has the given name.
	/// </summary>
	private bool isPlaying(string name)
	{
		for ( int i = 0; i < m_recapAnimator.layerCount; ++i )
		{
			if ( m_recapAnimator.GetCurrentAnimatorStateInfo(i).IsName(name) )
				return true;
		}
		return false;
	}

	//-------------------------------------------------
	/// <summary>
	/// Advances the story to next dialog or ends the story if there's no following dialogs.
	/// </summary>
	public void onCloseButton()
    {
		// Indexes the current element without a guard, so it must only be called while a story is
		// in progress.
		StoryElement element = m_storyElements[m_currentIndex]; 

		// Clicks are ignored on unskippable lines and within m_unskippableTime of the element's
		// birth time.
		if (m_storyElements[m_currentIndex].m_unskippable || m_storyElements[m_currentIndex].LifeTime < m_unskippableTime)
			return;

		//any skip action stops a pending auto advance
		if (!element.m_unskippable && m_skipMode != SkipMode.None)
			StopAllCoroutines();

		// goOn starts true in every mode but None, where it needs an auto-advance time. The
		// branches below clear it unless the mode is TyperAndDismiss and no typer is busy, so in
		// the other modes a click only sets animator triggers.
		bool goOn = ((m_skipMode & (SkipMode.TyperAndDismiss | SkipMode.DismissOnly)) != SkipMode.None || element.m_autoAdvanceTime > 0);

		//in this case we have to check whether there is any typing happening
		if (m_skipMode == SkipMode.TyperAndDismiss)
		{
			if (m_leftText.isTypingInProgress())
			{
				m_leftText.skipTyping();
				goOn = false;
			}
			if (m_centerText.isTypingInProgress())
			{
				m_centerText.skipTyping();
				goOn = false;
			}
			if (m_rightText.isTypingInProgress())
			{
				m_rightText.skipTyping();
				goOn = false;
			}
			// A busy recap typer is finished and the recap faded out. The hide trigger is added
			// only if the disappear state isn't already playing.
			if (m_recapText.isTypingInProgress())
			{
				m_recapText.skipTyping();
				m_recapAnimator.SetTrigger(m_recapFadeOutTrigger);
				if (!isPlaying("Story_Dialog_Disappear"))
				{
					m_recapAnimator.SetTrigger("Hide Dialog");
				}
				goOn = false;
			}
		}
		else if ( element.m_placement == Placement.BackgroundRecap )
		{
			// Recap lines are dismissed by fading the recap out.
			m_recapAnimator.SetTrigger(m_recapFadeOutTrigger);
			goOn = false;
		}
		else
		{
			// The hide trigger is not set again while the disappear state plays.
			if ( !isPlaying("Story_Dialog_Disappear") )
			{
				m_recapAnimator.SetTrigger ( "Hide Dialog" );
			}
			goOn = false;
		}

		if (goOn)
		{
			// DismissAllTerms ends the whole story, while other modes step one line.
			if(m_skipMode == SkipMode.DismissAllTerms)
				storyFinished();
			else
				showNextStoryElementIfExists();

		}
    }

    /// <summary>
    /// Resumes recap typing that waited through the fade-in, or finishes the story when the index
    /// is past the last element. Like onCloseButton, it needs m_storyElements to be set.
    /// </summary>
    public void onFadeInFinished()
    {
        if (m_currentIndex >= m_storyElements.Count)
        {
            storyFinished();
            return;
        }

        StoryElement element = m_storyElements[m_currentIndex];
        if (element != null && element.m_placement == Placement.BackgroundRecap)
        {
            m_recapText.resume();
        } 
    }

    public bool isStoryInProgress()
    {
        // False after storyFinished, when the list is null, and when parsing produced no elements.
        return m_storyElements != null && m_storyElements.Count != 0;
    }
}
