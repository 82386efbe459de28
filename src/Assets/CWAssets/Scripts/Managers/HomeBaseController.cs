/*
 * Runs the home base flow as a small state machine and sends out resource collector ships.
 * startManage moves it to Init, which starts the Homebase playlist after a delay unless that
 * playlist is already current, then chains straight through Intro to StartManage. While in
 * StartManage, each resource type gets at most one ship. A ship is created when the player's bases
 * hold enough uncollected resource of that type and its cooldown has passed. shipIsFullyCollected
 * restarts a type's cooldown, and leaving StartManage destroys the ships.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
[Prefab("managers/CWHomeBaseController", true, "Controllers")]
public class HomeBaseController : PrefabSingleton<HomeBaseController>
{
    /// <summary>
    /// The game controller state identifier.
    /// </summary>
    public enum StateID
    {
        None = 0,
        Init,
        Intro,
        StartManage,
        LeftHomebase
    }

    StateMachine<StateID> m_stateMachine = null;

    /// <summary>
    /// The amount of resource there needs to be per type before a collector respawns.
    /// </summary>
    public int m_minimumAmountToCollect = 5;
    /// <summary>
    /// One slot per eResourceType, indexed by (int)rtype, so the enum values must run from 0
    /// upwards; a non-null slot means that type already has a ship out.
    /// </summary>
    public ResourceCollectorShip[] m_collectorships = new ResourceCollectorShip[System.Enum.GetValues(typeof(eResourceType)).Length ];
    /// <summary>
    /// When a collector ship finishes its pass over a base for a resource, it must wait this long before 
    /// another ship can be sent for the same resource - giving the player time to collect.
    /// </summary>
    float m_minimumTimeToAppearAgain = 300.0f; // 5 minutes
    /// <summary>
    /// Earliest Time.time at which a new ship may be created for each type.
    /// </summary>
    Dictionary<eResourceType, float> m_timesToAppearAgain = new Dictionary<eResourceType, float>();
    /// <summary>
    /// Seconds left before onUpdateStartManage checks again; set to 1 after each ship it creates.
    /// </summary>
    float collectorshiptimer = 0.0f;
    // current state, read only
    public StateID state { get { return m_stateMachine == null ? StateID.None : m_stateMachine.currentState; } }

    void Awake()
    {
        // Resource collectors always appear in the game - do not set this lower than the cargoship spawntime.
        m_timesToAppearAgain[eResourceType.Carbon ] = Time.time;
        m_timesToAppearAgain[eResourceType.Iridium] = Time.time;
        m_timesToAppearAgain[eResourceType.Uranium] = Time.time;
        m_timesToAppearAgain[eResourceType.Quanta ] = Time.time;
        initStateMachine();
    }

    void Update()
    {
        m_stateMachine.update();
    }

    // create state machine and add states
    private void initStateMachine()
    {
        if (m_stateMachine == null)
        {
            m_stateMachine = new StateMachine<StateID>();
            m_stateMachine.addState(StateID.None, onEnterNone);
            m_stateMachine.addState(StateID.Init , onEnterInit, onUpdateInit, onLeaveInit);
            m_stateMachine.addState(StateID.Intro, onEnterIntro, onUpdateIntro, onLeaveIntro);
            m_stateMachine.addState(StateID.StartManage, onEnterStartManage, onUpdateStartManage, onLeaveStartManage);
            m_stateMachine.addState(StateID.LeftHomebase, onEnterLeaveHomebase, onUpdateLeaveHomebase, onLeaveLeaveHomebase);
        }
        // The machine starts in None, and nothing happens until startManage is called.
        m_stateMachine.changeState(StateID.None);
    }

    void onEnterNone() 
    {

    }

    private void onEnterInit()
    {
        if (DarkTonic.MasterAudio.MasterAudio.OnlyPlaylistController != null)
        {
            bool isCurrentPlaylist = DarkTonic.MasterAudio.MasterAudio.OnlyPlaylistController.HasPlaylist
             && DarkTonic.MasterAudio.MasterAudio.OnlyPlaylistController.PlaylistName == "Homebase";
            if (!isCurrentPlaylist)
            {
                DelayBetweenSongs.StartPlaylistDelayed("Homebase", 5f);
            }
        }
        // Init does its work on entry and moves on immediately, and Intro does the same, so one
        // startManage call ends in StartManage.
        m_stateMachine.changeState(StateID.Intro);
    }
    void onUpdateInit() { }
    void onLeaveInit() { }

    void onEnterIntro()
    {
        m_stateMachine.changeState(StateID.StartManage);
    }

    void onUpdateIntro()
    { }
    void onLeaveIntro()
    { }

    void onEnterStartManage()
    {

        // On entry every type is checked in one go, so several ships can appear together; the
        // one-second throttle applies only during updates.
        if (updateCollectorShip(eResourceType.Iridium))
            m_collectorships[(int)eResourceType.Iridium].startOverRock();
        if (updateCollectorShip(eResourceType.Carbon ))
            m_collectorships[(int)eResourceType.Carbon ].startOverRock();
        if (updateCollectorShip(eResourceType.Uranium))
            m_collectorships[(int)eResourceType.Uranium].startOverRock();
        if (updateCollectorShip(eResourceType.Quanta ))
            m_collectorships[(int)eResourceType.Quanta ].startOverRock();
    }
    void onUpdateStartManage()
    {
        // Example: after a ship is created the timer is 1, so about a second of frames return
        // early. When no ship is created, the timer stays at or below zero and the checks run
        // every frame. At most one ship is created per pass, in the order Iridium, Carbon,
        // Uranium, Quanta.
        collectorshiptimer -= UnityEngine.Time.deltaTime;
        if (collectorshiptimer > 0f)
            return;
        if (updateCollectorShip(eResourceType.Iridium))
        {
            collectorshiptimer = 1f;
            return;
        }
        if (updateCollectorShip(eResourceType.Carbon))
        {
            collectorshiptimer = 1f;
            return;
        }
        if (updateCollectorShip(eResourceType.Uranium))
        {
            collectorshiptimer = 1f;
            return;
        }
        if (updateCollectorShip(eResourceType.Quanta))
        {
            collectorshiptimer = 1f;
            return;
        }
    }

    bool updateCollectorShip(eResourceType rtype)
    {
        // Unity reports a destroyed component as null, so a slot counts as free again once its
        // ship's object is gone.
        if(m_collectorships[(int)rtype] != null) return false;

        // Both conditions must hold: at least m_minimumAmountToCollect uncollected at the current
        // Unix time, and this type's cooldown has elapsed.
        if (Player.instance.GetUncollectedResourceFromBases(rtype, TimeUtil.UtcNowInUnix()) >= m_minimumAmountToCollect
            && m_timesToAppearAgain[rtype] <= Time.time)
        {
            int index = (int)rtype;
            switch (rtype)
            {
                case eResourceType.Iridium:
                    m_collectorships[index] = CWFactory.instance.create("Flyer_Cargoship_Iridium", -1).GetComponent<ResourceCollectorShip>();
                    break;
                case eResourceType.Carbon:
                    m_collectorships[index] = CWFactory.instance.create("Flyer_Cargoship_Carbon", -1).GetComponent<ResourceCollectorShip>();
                    break;
                case eResourceType.Uranium:
                    m_collectorships[index] = CWFactory.instance.create("Flyer_Cargoship_Uranium", -1).GetComponent<ResourceCollectorShip>();
                    break;
                case eResourceType.Quanta:
                    m_collectorships[index] = CWFactory.instance.create("Flyer_Cargoship_Quanta", -1).GetComponent<ResourceCollectorShip>();
                    break;
            }
            return true;
        }

        return false;
    }
    
    void onLeaveStartManage()
    {
        // Each existing ship is destroyed and its slot cleared, so re-entering StartManage starts
        // with empty slots; the cooldowns are kept.
        for (int i = 0; i < m_collectorships.Length; ++i)
        {
            if (m_collectorships[i] != null)
            {
                GameObject.Destroy(m_collectorships[i].gameObject);
                m_collectorships[i] = null;
            }
        }        
    }


    void onEnterLeaveHomebase()
    {

    }
    void onUpdateLeaveHomebase()
    {        
    }
    void onLeaveLeaveHomebase()
    {
    }


    /// <summary>
    /// Start manage of the state machine
    /// </summary>
    public void startManage()
    {
        m_stateMachine.changeState(StateID.Init);
    }

    /// <summary>
    /// Leaves the homebase.
    /// </summary>
    public void leaveHomebase()
    {
        m_stateMachine.changeState(StateID.LeftHomebase);
    }

    /// <summary>
    /// Called by a cargoship when it has taken all the resources possible from a base.
    /// </summary>
    public void shipIsFullyCollected(eResourceType rtype)
    {
        // Example: a ship finishing at Time.time 100 blocks its type until 400 with the default
        // 300 seconds.
        m_timesToAppearAgain[rtype] = Time.time + m_minimumTimeToAppearAgain;
    }
}
