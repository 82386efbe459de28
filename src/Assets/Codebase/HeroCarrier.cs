/*
 * Plays the hero cargo ship's arrive, stay and leave animations when the story calls the matching
 * on_ methods, then checks each frame whether the animation has finished. When the arrive
 * animation ends, the story advances once. When the leave animation ends, the scene's carrier flag
 * is cleared, the story advances and the ship is destroyed.
 */
using UnityEngine;

public class HeroCarrier : CWUpdatable {

    enum State
    {
        arrive,
        stay,
        leave,
        hd,
    }

    UnityEngine.Animation anim;
    /// <summary>
    /// hd is the idle state, where CWUpdate does nothing; the stay animation also runs in this
    /// state.
    /// </summary>
    State state = State.hd;
    public override void CWUpdate()
    {
        switch (state)
        {
            case State.arrive:
                if (anim.isPlaying == false)
                {
                    // Returning to hd before advancing the story means ManualNextStory runs only
                    // once per arrival.
                    state = State.hd;
                    StoryController.StoryControllerCallables.ManualNextStory();
                }
                break;
            case State.leave:
                if (anim.isPlaying == false)
                {
                    Singleton<StoryController>.instance.heroCarrierOnScene = false;
                    StoryController.StoryControllerCallables.ManualNextStory();
                    GameObject.Destroy(gameObject);
                }
                break;
        }
    }

    public override void CWLateUpdate()
    {
        
    }

    public override void CWOnFirstFrame()
    {
        base.CWOnFirstFrame();
        // Moves the ship under the playfield node and keeps its current world position.
        transform.SetParent(CWScene<PlanetRoot>.instance.playfieldNode.transform, true);
    }

        public void on_arrive()
    {
        anim = GetComponent<UnityEngine.Animation>();
        anim.Play("CargoShip_Hero_Arrive");
        state = State.arrive;
    }

        public void on_stay()
    {
        anim = GetComponent<UnityEngine.Animation>();
        anim.Play("CargoShip_Hero_Stay");
        state = State.hd;
    }

        public void on_leave()
    {
        anim = GetComponent<UnityEngine.Animation>();
        anim.Play("CargoShip_Hero_FlayAway");
        state = State.leave;
    }
}
