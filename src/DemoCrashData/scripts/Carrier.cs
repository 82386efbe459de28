/*
 * Flies a carrier in to drop a troop of units at a deploy point. SetTroop must run first: it
 * places the carrier below ground, moves the StartWaypoint flag to the start position and marks
 * the troop deployed. On the first frame, playFx starts the fly-in and subscribes to the retreat
 * event, and Deploy is handed to CWInvoke with m_deployTime. Deploy activates the units and
 * reports the drop to both controllers unless a global retreat was raised. The carrier destroys
 * itself once its animation stops.
 */
using UnityEngine;

using DarkTonic.MasterAudio;

public class Carrier : CWUpdatable {
    #region MEMBER VARS_________________________________________________________
    protected BattleTroop m_troopToDeploy = null;
    public float m_deployTime = 2;

    Vector2 m_startPos;

    Transform flag;

    public GameObject m_flyInSound = null;
    public GameObject m_hoverSound = null;
    public GameObject m_deploySound = null;
    public GameObject m_flyAwaySound = null;

    PlaySoundResult m_flyInSoundResult = null;
    PlaySoundResult m_hoverSoundResult = null;

    bool globalretreat;

    #endregion
    public void SetTroop(BattleTroop troopToDeploy, Vector2 deployPos, Vector2 startpos)
    {
        m_troopToDeploy = troopToDeploy;
        
        // The 2D deploy position maps onto the x/z plane, so deployPos (3, 5) puts the carrier at
        // (3, -7, 5).
        transform.position = new Vector3(deployPos.x, -7, deployPos.y);
        transform.rotation = Quaternion.LookRotation(Vector3.left);

        m_startPos = startpos;
        flag = transform.FindChild("StartWaypoint");

        flag.position = new Vector3(m_startPos.x, 0, m_startPos.y);
        flag.parent = null; //unparent the flag or it will disappear with the carrier on destroy.

        StartWaypointController fonc = flag.GetComponent<StartWaypointController>();
        if(fonc != null)
        {
            fonc.setUnits(troopToDeploy);
        }

        // Set here in SetTroop, ahead of the timed Deploy, not when the units are activated.
        troopToDeploy.m_deployed = true;

        BattleScreenController.requestGuiRefresh = true;
    }

    #region EVENTS_______________________________________________________________
    private void onGlobalRetreat()
    {
        // Once set, Deploy skips unit activation and all deploy sounds; the flag is hidden rather
        // than destroyed.
        globalretreat = true;
        if (flag != null)
        {
            flag.gameObject.SetActive(false);
        }
    }
    #endregion
    public override void OnDisable()
    {
        base.OnDisable();
        BasicSingleton<BattleController>.instance.m_onRetreat -= onGlobalRetreat;
    }

    public virtual void playFx()
    {
        Animation anim = GetComponent<Animation>();
        // The retreat handler is attached here, so an override of playFx that skips base leaves
        // the carrier unaware of retreats; OnDisable detaches it.
        BasicSingleton<BattleController>.instance.m_onRetreat += onGlobalRetreat;

        if (anim != null)
        {
            AnimationState flyIn = anim["Fly_in"];
            if (flyIn != null)
            {
                flyIn.wrapMode = WrapMode.Once;
                anim.Play();

                MasterAudio.StopAllSoundsOfTransform(transform);
                
                if (m_flyInSound)
                {
                    m_flyInSoundResult = MasterAudio.PlaySound3DFollowTransform(m_flyInSound.name, transform, 1);
                }
            }
        }
    }

    public override void CWOnFirstFrame()
    {
        base.CWOnFirstFrame();

        m_troopToDeploy.setDeployPos(new Vector2(transform.position.x, transform.position.z));

        playFx();

        CWInvoke(Deploy, m_deployTime);
    }

    public override void CWLateUpdate()
    {
        
    }

    public override void CWUpdate()
    {
        Animation anim = GetComponent<Animation>();

        // Lifetime follows the animation: once nothing is playing the carrier is destroyed, while
        // the unparented flag stays; without an Animation component this never happens.
        if (anim != null && !anim.isPlaying)
        {
            Destroy(gameObject);
        }
    }

    public virtual void enableUnit(Unit u)
    {
        u.gameObject.SetActive(true);
        u.enabled = true;
        BasicSingleton<BattleController>.instance.addActiveUnit(u);
    }

    public virtual void enableUnits()
    {
        foreach (Unit u in m_troopToDeploy.m_units)
        {
            enableUnit(u);
        }
    }

    void Deploy()
    {
        // A null troop or an earlier global retreat makes Deploy do nothing.
        if (m_troopToDeploy != null && !globalretreat)
        {
            enableUnits();
            BasicSingleton<BattleController>.instance.RealDeploy(
                m_troopToDeploy,
                new Vector2(transform.position.x, transform.position.z),
                m_startPos);
            Singleton<GameController>.instance.gcp.RealDeploy();

            if (m_deploySound)
            {
                MasterAudio.PlaySound3DAtVector3AndForget(m_deploySound.name, transform.position, 1);
            }
            if (m_flyAwaySound)
            {
                // Before the fly-away sound starts, any fly-in or hover sound that actually played
                // is faded out over 0.1 seconds.
                if (m_flyInSoundResult != null && m_flyInSoundResult.SoundPlayed)
                {
                    m_flyInSoundResult.ActingVariation.FadeOutNow(0.1f);
                }

                if (m_hoverSoundResult != null && m_hoverSoundResult.SoundPlayed)
                {
                    m_hoverSoundResult.ActingVariation.FadeOutNow(0.1f);
                }

                MasterAudio.PlaySound3DFollowTransform(m_flyAwaySound.name, transform, 1);
            }
        }
    }
}
