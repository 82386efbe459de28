/*
 * Flies a carrier to a drop zone slot to collect retreating units, driven by a three-state machine
 * in CWUpdate: 0 waits for the fly-in animation to end, 1 hovers until checkRetreatingUnits
 * reports the slot empty, 2 waits for the fly-away animation and then destroys the carrier. Slot
 * must be assigned before the first update, since state 0 writes to it. Closing the battle also
 * calls kill, which unsubscribes before destroying.
 */
using UnityEngine;

using DarkTonic.MasterAudio;

public class CarrierRetreat : CWUpdatable
{
    DropZoneSlot m_Slot = null;
    int state;

    public GameObject m_flyInSound = null;
    public GameObject m_hoverSound = null;
    public GameObject m_flyAwaySound = null;
    PlaySoundResult m_flyInSoundResult = null;
    PlaySoundResult m_hoverSoundResult = null;

    public DropZoneSlot Slot
    { set { m_Slot = value; } }

    // Use this for initialization
    void OnEnable()
    {
        BasicSingleton<BattleController>.instance.m_onBattleClose += kill;
        // The StartWaypoint child is hidden, since nothing here positions it.
        Transform flag = transform.FindChild("StartWaypoint");
        if(flag != null)
        {
            flag.gameObject.SetActive(false);
        }
        Animation anim = GetComponent<Animation>();
        if (anim != null)
        {
            AnimationState flyIn = anim["Fly_in"];
            AnimationState hover = anim["Hower"];
            AnimationState flyAway = anim["Fly_away"];
            if (flyIn != null)
            {
                flyIn.wrapMode = WrapMode.Once;
                anim.Play(flyIn.name);
                if (hover != null)
                {
                    // Hover loops so the animation keeps playing through state 1, and fly-away
                    // plays once so state 2 can see it finish.
                    hover.wrapMode = WrapMode.Loop;
                }
                if (flyAway != null)
                {
                    flyAway.wrapMode = WrapMode.Once;
                }
            }
        }

        MasterAudio.StopAllSoundsOfTransform(transform);

        if(m_flyInSound)
        {
            m_flyInSoundResult = MasterAudio.PlaySound3DFollowTransform(m_flyInSound.name, transform, 1);
        }

        // Each enable restarts at the fly-in state.
        state = 0;
    }

    public override void CWLateUpdate()
    {
        
    }

    public override void CWUpdate()
    {
        Animation anim = GetComponent<Animation>();
        // Requires an Animation component; it is used here without a null check.
        switch (state)
        { 
            case 0:
                if (!anim.isPlaying)
                {
                    anim.Play("Hower");
                    state = 1;
                    // Writes 10000 to the slot's occupied field as hovering begins.
                    m_Slot.occupied = 10000;

                    if(m_hoverSound)
                    {
                        if (m_flyInSoundResult != null && m_flyInSoundResult.SoundPlayed)
                        {
                            m_flyInSoundResult.ActingVariation.FadeOutNow(0.1f);
                        }

                        m_hoverSoundResult = MasterAudio.PlaySound3DFollowTransform(m_hoverSound.name, transform, 1);
                    }
                }
                break;
            case 1:
                if (checkRetreatingUnits())
                {
                    state = 2;
                    anim.Play("Fly_away");

                    if (m_flyAwaySound)
                    {
                        if (m_flyInSoundResult != null && m_flyInSoundResult.SoundPlayed)
                        {
                            m_flyInSoundResult.ActingVariation.FadeOutNow(0.1f);
                        }
                        if (m_hoverSoundResult != null && m_hoverSoundResult.SoundPlayed)
                        {
                            m_hoverSoundResult.ActingVariation.FadeOutNow(0.1f);
                        }

                        m_flyInSoundResult = MasterAudio.PlaySound3DFollowTransform(m_flyAwaySound.name, transform, 1);
                    }
                }
                break;
            case 2:
                if (!anim.isPlaying)
                {
                    kill();
                }
                break;
        }
    }

    /// <summary>
    /// Returns true only when the controller has a retreat report for this slot and no active
    /// unit's troop still belongs to it; the report is cleared on every check that finds it, so
    /// with one unit still active the result is false and another report is needed before the
    /// carrier can leave.
    /// </summary>
    private bool checkRetreatingUnits()
    {
        BattleController bctrl = BasicSingleton<BattleController>.instance;
        if (bctrl.isUnitRetreated(m_Slot))
        {
            bctrl.clearUnitRetreatFlag(m_Slot);
            foreach (Unit unit in bctrl.activeUnits)
            {
                if (unit.Troop.m_dropzoneSlot == m_Slot)
                {
                    return false;
                }
            }
            return true;
        }
        return false;
    }

    private void kill()
    {
        BasicSingleton<BattleController>.instance.m_onBattleClose -= kill;
        Destroy(gameObject);
    }
}
