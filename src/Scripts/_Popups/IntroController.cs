/*
 * Runs the game intro as a chain of story dialogs and animations. Update starts it once when
 * m_startIntroNow is set. startIntro hides all screens, plays the background recap, and then
 * starts the situation intro. The situation intro moves through SituationState:
 * onDialog1/2/3ShouldShow set the state, and each finished story restarts
 * nudgeSituationIntroAfterTime, which acts on the current state. Those methods, the fade-in
 * handler and onSituationIntroEnded are public and are not called inside this class. finishIntro
 * hands control to GameController.
 */
using System.Collections;
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using UnityEngine;

public class IntroController : Singleton<IntroController>
{
    /// <summary>
    /// States advance in the order they are declared, from Start through the three dialogs to
    /// Finish.
    /// </summary>
    enum SituationState
    {
        None,
        Start,
        Dialog1,
        Dialog2,
        Part2,
        Dialog3,
        Finish
    }

    [Header("Situation intro")]

    public Animation m_situationIntroAnimation;

    private SituationState m_situationState;

    [Header("Debug (default: all on)")]
    public bool m_startIntroNow = true;
    public bool m_enableBackgroundRecap = true;
    public bool m_enableSituationIntro = true;
    public bool m_goToPlanetWhenFinished = true;

    void Update()
    {
        if (m_startIntroNow)
        {
            // The flag is cleared before starting, so each time it is set the intro starts once.
            m_startIntroNow = false;
            startIntro();
        }
    }

    public void startIntro()
    {
        if (GUIController.instance)
        {
            GUIController.instance.hideAllScreens();
        }
 
        // With the recap off, the situation intro starts directly; with both off, the screens are
        // only hidden.
        if (m_enableBackgroundRecap)
        {
            startBackgroundRecap();
        }
        else if (m_enableSituationIntro)
        {
            startSituationIntro();
        }
    }

    private void startBackgroundRecap()
    {
        StoryDialog.startStoryDialog("BackgroundRecap", true, new List<float>(){5f, 4.2f, 2.8f});
        StoryDialog.m_skipMode = StoryDialog.SkipMode.DismissOnly;
        // Both handlers are removed in onBackgroundRecapEnded, so they react only to the recap
        // story.
        StoryDialog.OnStoryFinished += onBackgroundRecapEnded;
        StoryDialog.OnStoryAboutToShow += onBackgroundRecapStoryWillShow;
    }

    public void onBackgroundRecapStoryWillShow(string term)
    {
        // Any term containing "3B-" plays the rumble sound.
        if (term.Contains("3B-"))
        {
            CWUtil.playSoundGroup("Intro/Galaxy rumble");
        }
    }

    public void onBackgroundRecapEnded(GameData.StoryInfo storyId)
    {
        StoryDialog.OnStoryFinished -= onBackgroundRecapEnded;
        StoryDialog.OnStoryAboutToShow -= onBackgroundRecapStoryWillShow;

        //Dereference this function to next frame so that GUIController.instance can handle setting screen to homebase first!
        Invoke("startSituationIntro", 0.01f);
    }

    private void startSituationIntro()
    {
        // This handler stays subscribed until onSituationIntroEnded, so every story that finishes
        // in between runs the nudge again.
        StoryDialog.OnStoryFinished += onSituationIntroStoryFinished;

        m_situationState = SituationState.Start;


        if (m_situationIntroAnimation)
        {
            m_situationIntroAnimation.Play("fade_in");
        }

        // In state Start the nudge takes no action, so the dialogs only move forward when the
        // public dialog methods are called.
        StartCoroutine(nudgeSituationIntroAfterTime());
    }

    public void onSituationIntroFadeinFinsihed()
    {
        if (m_situationIntroAnimation)
        {
            m_situationIntroAnimation.Play("Intro_ship_flyin");
        }
    }

    public void onSituationIntroStoryFinished(GameData.StoryInfo storyId)
    {
        // This stops any pending nudge so that two timed steps cannot both act. It stops every
        // coroutine on this object, not just the nudge.
        StopAllCoroutines();

        StartCoroutine(nudgeSituationIntroAfterTime());
    }

    private IEnumerator nudgeSituationIntroAfterTime() 
    {
        StoryController.StoryQueue sq = new StoryController.StoryQueue(null);
        sq.transparentBackground = true;
        
        switch (m_situationState) 
        {
            // Start and Dialog1 take no action, so going from dialog 1 to dialog 2 depends on
            // onDialog2ShouldShow being called.
            case SituationState.Start:
                break;
            case SituationState.Dialog1:
                break;
            // Example: DLG 3.2 finishes, the state is Dialog2, and after 1.1 s dialog 3 starts,
            // which sets the state to Dialog3.
            case SituationState.Dialog2:
                yield return new WaitForSeconds(1.1f);
                onDialog3ShouldShow();
                break;
            // When DLG 3.3 finishes, after 1 s the scene fades out, both sounds fade over 2 s and
            // the state becomes Finish, so any later finished story does nothing.
            case SituationState.Dialog3:
                yield return new WaitForSeconds(1.0f);
                if (m_situationIntroAnimation)
                {
                    m_situationIntroAnimation.Play("fade_out");
                }
                MasterAudio.FadeOutAllOfSound("Intro/Galaxy rumble", 2f);
                MasterAudio.FadeOutAllOfSound("Intro/layers/loop", 2f);
                m_situationState = SituationState.Finish;
                break;
            case SituationState.Finish:
                break;
        }
    }

    public void onDialog1ShouldShow()
    {
        StoryController.StoryQueue sq = new StoryController.StoryQueue(null);
        sq.transparentBackground = true;
        sq.storyID = "DLG 3.1";
        sq.autoAdvanceTimes = new List<float>(){1f};
        StoryDialog.startStoryDialog(sq);
        StoryDialog.m_skipMode = StoryDialog.SkipMode.DismissOnly;
        m_situationState = SituationState.Dialog1;
    }


    public void onDialog2ShouldShow()
    {
        if (m_situationIntroAnimation)
        {
            // Blends the loop clip up to full weight over 0.2 s.
            m_situationIntroAnimation.Blend("Intro_ship_loop", 1f, 0.2f);
        }

        StoryController.StoryQueue sq = new StoryController.StoryQueue(null);
        sq.transparentBackground = true;
        sq.storyID = "DLG 3.2";
        sq.autoAdvanceTimes = new List<float> { 1f };
        StoryDialog.startStoryDialog(sq);
        StoryDialog.m_skipMode = StoryDialog.SkipMode.DismissOnly;
       
        m_situationState = SituationState.Dialog2;
    }

    public void onDialog3ShouldShow()
    {
        StoryController.StoryQueue sq = new StoryController.StoryQueue(null);

        sq.transparentBackground = true;
        sq.storyID = "DLG 3.3";
        sq.autoAdvanceTimes = new List<float>() { 1f };

        StoryDialog.startStoryDialog(sq);
        StoryDialog.m_skipMode = StoryDialog.SkipMode.DismissOnly;

        m_situationState = SituationState.Dialog3;
    }

    public void onSituationIntroEnded()
    {
        StoryDialog.OnStoryFinished -= onSituationIntroStoryFinished;
        finishIntro();
    }

    public void finishIntro()
    {
        // With m_goToPlanetWhenFinished off, the intro ends without handing control to
        // GameController.
        if (m_goToPlanetWhenFinished)
        {
            GameController.instance.introFinished();
        }
    }
}
