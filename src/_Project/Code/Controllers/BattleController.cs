/*
 * Runs one battle from setup to teardown. It builds troops from the player's loadout, tracks which
 * units are on the field, spends action points on deployments, hands out movement and attack
 * targets, and settles rewards, statistics and uploads at the end. A state machine built in Awake
 * drives the flow: None, Init, Intro, StartBattle, Battle, optionally Retreat, then Eval or
 * ReplayEnded, and finally CloseBattle. startBattle, startRetreat, startEval and closeBattle are
 * the public entry points that switch it. Units and flares do not get orders directly; they queue
 * requests that CWLateUpdate resolves once per frame against the current primary order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DarkTonic.MasterAudio;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Scene singleton that owns the per-battle lists and queues. Playfield coordinates are Vector2
/// values whose y component maps to world z, as initUnit and sendRetreatCarrier show.
/// </summary>
[System.Serializable]
public class BattleController : BasicSingleton<BattleController>
{
	/// <summary>
	/// Seconds of the deployment countdown that onEnterStartBattle loads into m_battleTimer before
	/// onUpdateStartBattle counts it down.
	/// </summary>
	public const int kBattleStartsInTime = 30;
	/// <summary>
	/// Length of the fighting phase in seconds; onEnterBattle starts the countdown from it, and
	/// CheckAchievements subtracts the remaining time from it to get elapsed seconds.
	/// </summary>
	public const int kBattleEndsInTime = 240;	// 4 minutes.


	/// <summary>
	/// Only read and written by updateBattleTime, which tracks its own pre-attack and attack phases
	/// from absolute game time.
	/// </summary>
	private bool m_beforeAttack = true;
	private float m_battleStartTime;
	/// <summary>
	/// Reused by each timed state as a countdown: StartBattle counts down from 30 and Battle counts
	/// down from 240. After the battle, the remaining value feeds achievements and tracking.
	/// </summary>
	private float m_battleTimer;
	/// <summary>
	/// Null only before Awake runs; currentState reports None in that case.
	/// </summary>
	private StateMachine<StateID> m_stateMachine;


	/// <summary>
	/// Action points left to spend in this battle, seeded in startBattle and kept at zero or above
	/// by incActionPoints and decActionPoints.
	/// </summary>
	[HideInInspector] public int m_calculatedActionPoints;


    public int m_enemyExperience = 75;
    public string m_enemyName = "John";
    public int m_enemyMedals = 133;

    public int m_chanceToGet = 3;

    public float m_evalScreenDelay = 5.0f;      // time after victory to wait before showing Evaluation screen
    public float m_defeatScreenDelay = 2.0f;    // time after defeat to wait before showing Evaluation screen
    public float m_leavePlayfieldDelay = 4.0f;  // time after victory evaluation screen is shown to wait before closing the battle

    /// <summary>
    /// Set only by onHqDestroyed; every later step of Eval, Retreat and CloseBattle branches on it.
    /// </summary>
    [HideInInspector] public bool m_victory;
    /// <summary>
    /// Raised by startRetreat before the drop zones are cleared and units are queued for retreat.
    /// </summary>
    public event Action m_onRetreat;
    /// <summary>
    /// Raised at the very start of onEnterEval, before any reward or upload work.
    /// </summary>
    public event Action m_onBattleFinished;
    /// <summary>
    /// Raised by onEnterCloseBattle before cleanUp destroys the units.
    /// </summary>
    public event Action m_onBattleClose;

	public StateID currentState
	{
		get { return m_stateMachine == null ? StateID.None : m_stateMachine.currentState; }
	}

    public bool isHeroActive()
    {
        // False when there is no hero, it is dead, or it is stunned, so callers can use this
        // single check before issuing hero actions.
        return m_hero != null && m_hero.isAlive && !m_hero.isStunned;
    }

    public Vector3 HeroPosition
    {
        // Falls back to the world origin when the hero is missing or dead, so callers must not
        // treat zero as a real hero position.
        get { return m_hero != null && m_hero.isAlive ? m_hero.transform.position : Vector3.zero; }
    }

    /// <summary>
    /// The building whose special type is Hq, found in startBattle; it may be null when the
    /// playfield has none.
    /// </summary>
    Building m_hqBuilding = null;
    /// <summary>
    /// Guards the evaluation screen so it is shown once, and stops removeActiveUnit and startEval
    /// from triggering evaluation again afterwards.
    /// </summary>
    bool m_isEvalScreenShown = false;
    /// <summary>
    /// Makes the tutorial end in startEval scheduled only once per battle; startBattle resets it.
    /// </summary>
    bool m_tutorialEndScheduled = false;
    /// <summary>
    /// Time.time when Eval was entered; onUpdateEval measures the victory and defeat delays from
    /// it.
    /// </summary>
    float m_evalStart;

    [HideInInspector]
    public int m_attackableBuildingCount = 0;
	/// <summary>
	/// True when a retreat began without a victory; it is reset on entering StartBattle and
	/// reported as the Retreat end condition.
	/// </summary>
	public bool m_battleRetired = false;


    public Building hqBuilding
    {
        get { return m_hqBuilding; }
    }
	
	/// <summary>
	/// How many entries of m_unitDestinations were filled by the last formation pass; OnDrawGizmos
	/// draws only that many.
	/// </summary>
	private int m_nUnitDestinations = 0;
    /// <summary>
    /// Fixed pool of Unit.kMaxUnits destination slots; startBattle refills it with fresh objects. A
    /// unit list passed to the formation code must not exceed this size.
    /// </summary>
    private PlayfieldOccupiable[] m_unitDestinations = new PlayfieldOccupiable[Unit.kMaxUnits];
    /// <summary>
    /// Permutation from unit index to destination slot that setDestinationsForUnits reorders so
    /// paths do not cross.
    /// </summary>
    private int[] m_targIndices = new int[Unit.kMaxUnits];    // for any ordering algorithms
    public Unit m_hero = null; // hero, if any (for easy access, bypassing the list)

    /// <summary>
    /// Per-type count of units created from the loadout, incremented in initializeTroops.
    /// </summary>
    public Dictionary<string, uint> m_startingUnits = new Dictionary<string, uint>();

    /// <summary>
    /// One entry per unit type that lost units; addCasualty keeps one entry per type name.
    /// </summary>
    public class Casualty
    {
        public int amount { get; set; }
        public string type;
    }

    public List<Casualty> m_casualties = new List<Casualty>();


    /// <summary>
    /// Every unit of every troop, deployed or not, filled by initializeTroops. m_activeUnits holds
    /// only the units currently on the field.
    /// </summary>
    private List<Unit> m_units = new List<Unit>();

    public List<Unit> Units
    {
        get { return m_units; }
    }


    /// <summary>
    /// Units waiting for an order under the current primary order. resolveUnitOrders drains it once
    /// per frame, and several callers clear it before refilling it.
    /// </summary>
    private List<Unit> m_unitsRequestOrder = new List<Unit>();
    /// <summary>
    /// Units that asked to pick their own target; resolveFreeRoams sends them at the nearest
    /// building and then clears the list.
    /// </summary>
    private List<Unit> m_unitsRequestFreeRoam = new List<Unit>();
    public List<BattleTroop> m_troops = new List<BattleTroop>();
	private List<Weaponry> m_createdWeaponries = new List<Weaponry>();


    /// <summary>
    /// Units currently on the field, added through addActiveUnit and removed in removeActiveUnit;
    /// every distance query below scans this list.
    /// </summary>
    private List<Unit> m_activeUnits = new List<Unit>();

    public List<Unit> activeUnits
    {
        get { return m_activeUnits; }
    }

    public int activeUnitCount
    {
        get { return m_activeUnits.Count; }
    }

    public Unit getActiveUnit(int index)
    {
        // No bounds check; the index must be below activeUnitCount.
        return m_activeUnits[index];
    }

    Vector2 m_primaryDestination = new Vector2();
    /// <summary>
    /// The single active flare. addFlare kills any previous one, so there is never more than one.
    /// </summary>
    FlareWeaponry m_flare = null;
    /// <summary>
    /// Distinct drop-zone slots of the units that were on the field when a retreat began.
    /// </summary>
    List<DropZoneSlot> m_RetreatSlots = new List<DropZoneSlot>();

    public bool isUnitRetreated(DropZoneSlot slot)
    {
        return slot.unit_retreated;
    }

    public void clearUnitRetreatFlag(DropZoneSlot slot)
    {
        slot.unit_retreated = false;
    }

    public void setUnitRetreatFlag(DropZoneSlot slot)
    {
        slot.unit_retreated = true;
    }

    /// <summary>
    /// Collects each drop-zone slot once, by reference equality, from the troops of the active
    /// units. For example, three units from one troop plus one unit from another give two slots.
    /// </summary>
    private void fillRetreatSlots()
    {
        m_RetreatSlots.Clear();
        for(int ii=0; ii < m_activeUnits.Count; ++ii)
        {
            DropZoneSlot slot = m_activeUnits[ii].Troop.m_dropzoneSlot;
            bool Found = false;
            foreach (DropZoneSlot addedSlot in m_RetreatSlots)
            {
                if (addedSlot == slot)
                {
                    Found = true;
                    break;
                }
            }
            if(! Found)
            {
                m_RetreatSlots.Add(slot);
            }
        }
    }

    /// <summary>
    /// Spawns at most one retreat carrier per slot; m_retreatOccupied blocks repeat calls until
    /// something clears it.
    /// </summary>
    public void sendRetreatCarrier(DropZoneSlot slot)
    {
        if(slot.m_retreatOccupied)
        {
            return;
        }

        // The prefab name prefix depends on whether the player's race is Alterian.
        string prefix = PrefabSingleton<Player>.instance.m_playerProfile.race == (int)Player.eRaceType.Alterian ? "A_" : "T_";
        string name = prefix + "RetreatingCarrier";
        GameObject obj = Singleton<CWFactory>.instance.create(name, -1);
        // The carrier is placed 10 units below the ground plane under the slot; slot.position.y
        // becomes world z.
        obj.transform.position = new Vector3(slot.position.x, -10.0f, slot.position.y);
        obj.transform.rotation = Quaternion.LookRotation(Vector3.left);
        CarrierRetreat carrier = obj.GetComponent<CarrierRetreat>();
        // The slot is only handed over when the prefab has a CarrierRetreat component, but the
        // slot is marked occupied either way.
        if(carrier != null)
        {
            carrier.Slot = slot;
        }

        slot.m_retreatOccupied = true;

        return;
    }

    public bool hasFlare()
    {
        return m_flare != null;
    }

    /// <summary>
    /// Replacing a flare kills the old one first. During Retreat the flare is stored but the units'
    /// orders are left alone, so the retreat is not redirected.
    /// </summary>
    public void addFlare(FlareWeaponry flare)
    {
        if(m_flare != null)
        {
            m_flare.kill();
        }
        m_flare = flare;
        if(m_stateMachine.currentState != StateID.Retreat)
        {
            // setPrimaryDestination reads m_flare, so m_flare must be assigned before this call.
            setPrimaryDestination(flare.targetPos, flare);
        }
    }

    /// <summary>
    /// Only acts on the current flare; a flare that was already replaced is ignored. Calling it
    /// with null while no flare is set also matches, and falls through to the free-roam reset.
    /// </summary>
    public void removeFlare(FlareWeaponry flare)
    {
        // just in case that any existing flare cames again...
        if (flare == m_flare)
        {
            m_flare = null;
            if (m_stateMachine.currentState != StateID.Retreat)
            {
                m_unitsRequestOrder.Clear(); // we don't care previous requests since we are calculating now
                foreach (Unit unit in m_activeUnits)
                {
                    // Only armed units with no current target whose vehicle is in Normal mode are
                    // queued for a new free-roam target; the others keep what they are doing.
                    if (unit.hasWeapon &&
                        unit.weapon.m_target == null &&
                        unit.vehicle.mode == Vehicle.Mode.Normal)     // was attacking things while on available flare area
                    {
                        m_unitsRequestOrder.Add(unit);
                    }
                    // Every active unit is switched to FreeRoam, including those not queued for a
                    // new target.
                    unit.m_order = PrimaryOrder.FreeRoam;
                }
                m_primaryOrder = PrimaryOrder.FreeRoam;
            }
        }
    }

    public Vector2 primaryDestination
    {
        get { return m_primaryDestination; }
    }

    private Building m_buildingToAttack = null;

    public Building buildingToAttack
    {
        get { return m_buildingToAttack; }
    }


    public enum PrimaryOrder
    {
        None,
        FreeRoam,
        GoToDestination,
        GoToDeployPos,
        AttackBuilding,
    }

    /// <summary>
    /// Chooses which strategy resolveUnitOrders applies to queued units. It is set by flares, by
    /// removeFlare, by startRetreat (GoToDeployPos) and reset to FreeRoam in startBattle.
    /// </summary>
    private PrimaryOrder m_primaryOrder = PrimaryOrder.FreeRoam;

    public PrimaryOrder primaryOrder
    {
        get { return m_primaryOrder; }
    }

    /// <summary>
    /// Stored by setPrimaryDestination but not read in this class.
    /// </summary>
    private CWGameObject m_primaryOrderOwner = null; // who gave the order, mostly for queuing commands
    private bool m_lock;

    // @param	pos		:	position in the playfield
    public Unit findClosestUnit(Vector2 pos)	// will return hero itself if it's the unit
    {
        Unit closest = null;
        float closestDistSq = float.PositiveInfinity;

        foreach (Unit unit in m_activeUnits)
        {
			float distSq = (unit.position - pos).sqrMagnitude;

            if (distSq < closestDistSq)
            {
                closestDistSq = distSq;
                closest = unit;
            }
        }


        return closest;
    }


    // @param	pos		:	position in the playfield
    public float findClosestUnitDistanceSq(Vector2 pos)	// will return hero itself if it's the unit
    {
        Unit closest = null;
        float closestDistSq = float.PositiveInfinity;

        foreach (Unit unit in m_activeUnits)
        {
			float distSq = (unit.position - pos).sqrMagnitude;

            if (distSq < closestDistSq)
            {
                closestDistSq = distSq;
                closest = unit;
            }
        }


        return closestDistSq;
    }
	/// <summary>
	/// Both bounds are exclusive, compared as squares: with minDist 2 and maxDist 10, a unit
	/// exactly 2 or 10 away is skipped.
	/// </summary>
	public Unit findClosestUnitInRange(Vector2 pos, float minDist, float maxDist)	// will return hero itself if it's the unit
    {
        Unit closest = null;
        float minDistSq = minDist * minDist;
        float maxDistSq = maxDist * maxDist;
        float closestDistSq = float.PositiveInfinity;

        foreach(Unit unit in m_activeUnits)
        {
			float distSq = (unit.position - pos).sqrMagnitude;

            if (distSq > minDistSq && distSq < maxDistSq && distSq < closestDistSq)
            {
                closestDistSq = distSq;
                closest = unit;
            }
        }


        return closest;
    }

    /// <summary>
    /// Collects damaged units strictly inside the radius; the radius is squared once so no square
    /// roots are taken per unit.
    /// </summary>
    public List<Unit> findNonIntactUnitsInRadius(Vector2 pos, float radius)
    {
        List<Unit> units = new List<Unit>();
        float radiusSq = radius * radius;

        foreach(Unit unit in m_activeUnits)
        {
			float distSq = (unit.position - pos).sqrMagnitude;

			if (distSq < radiusSq && !unit.isIntact())
			{
                units.Add(unit);
            }
        }

        return units;
    }

    /// <summary>
    /// Returns at the first damaged unit found within the radius instead of building a list.
    /// </summary>
    public bool anyNonIntactUnitsInRadius(Vector2 pos, float radius)
    {
        List<Unit> units = new List<Unit>();
        float radiusSq = radius * radius;

        foreach (Unit unit in m_activeUnits)
        {
            float distSq = (unit.position - pos).sqrMagnitude;
            if (distSq < radiusSq && !unit.isIntact())
            {
                return true;
            }
        }
        return false;
    }

    public List<Unit> findUnitsInRadius(Vector2 pos, float radius)
    {
        List<Unit> units = new List<Unit>();
        float radiusSq = radius * radius;

        foreach(Unit unit in m_activeUnits)
        {
			float distSq = (unit.position - pos).sqrMagnitude;

			if (distSq < radiusSq)
			{
                units.Add(unit);
            }
        }

        return units;
    }

	/// <summary>
	/// Unlike the other queries, this one skips units that are not visible. Both distance bounds
	/// are exclusive.
	/// </summary>
	public List<Unit> findUnitsInRange(Vector2 pos, float minDist, float maxDist)	// will return hero itself if it's the unit
    {
        List<Unit> units = new List<Unit>();
        float minDistSq = minDist * minDist;
        float maxDistSq = maxDist * maxDist;

		foreach (Unit unit in m_activeUnits)
        {
			if (!unit.isVisible)
			{
				continue;
			}

			float distSq = (unit.position - pos).sqrMagnitude;

			if (distSq > minDistSq && distSq < maxDistSq)
            {
                units.Add(unit);
            }
        }

        return units;
    }

    // @param	pos		:	position in the playfield
    public bool anyUnitInRadius(Vector2 pos, float radius)
    {
        float radiusSq = radius * radius;

        foreach(Unit unit in m_activeUnits)
        {
			float distSq = (unit.position - pos).sqrMagnitude;

            if (distSq < radiusSq)
                return true;
        }


        return false;
    }

    // @param	pos		:	position in the playfield
	public bool anyUnitInRange(Vector2 pos, float minDist, float maxDist)
    {
        float minDistSq = minDist * minDist;
        float maxDistSq = maxDist * maxDist;

        foreach (Unit unit in m_activeUnits)
		{
			float distSq = (unit.position - pos).sqrMagnitude;

			if (distSq > minDistSq && distSq < maxDistSq)
				return true;
        }

		return false;
    }



    /// <summary>
    /// Same test as findUnitsInRadius, but typed as Killable for damage code.
    /// </summary>
    public List<Killable> findKillableUnitsInRadius(Vector2 pos, float radius)
    {
        List<Killable> killables = new List<Killable>();
        float radiusSq = radius * radius;

        foreach(Unit unit in m_activeUnits)
        {
			float distSq = (unit.position - pos).sqrMagnitude;

			if (distSq < radiusSq)
            {
                killables.Add(unit);
            }
        }

        return killables;
    }



	/// <summary>
	/// Uses the unit's own distanceFrom rather than squared centre distance; returns null if no
	/// unit lies closer than radius.
	/// </summary>
	public Unit findKClosestUnitInRadius(Vector2 pos, float radius)
    {
        Unit retVal = null;
        float minDist = float.PositiveInfinity;

        foreach(Unit unit in m_activeUnits)
        {
            float dist = unit.distanceFrom(pos);

			if (dist < radius && dist < minDist)
			{
                minDist = dist;
                retVal = unit;
            }
        }

        return retVal;
    }

    /// <summary>
    /// A unit with a vehicle counts as a circle of the vehicle's size, so a large unit can be hit
    /// by a line that misses its centre. Units without a vehicle fall back to point distance. AB is
    /// only a scratch value the helper fills.
    /// </summary>
    public List<Killable> findKillableUnitsInLine(Vector2 a, Vector2 b, float thickness)
    {
        List<Killable> killables = new List<Killable>();
        Vector2 AB;
        AB = new Vector2();

        foreach (Unit unit in m_activeUnits)
        {
            float dist = unit.vehicle != null ? MathUtil.distanceCircleFromLineSegment(a, b, unit.position, unit.vehicle.m_size) : MathUtil.distanceFromLineSegment(a, b, unit.position, ref AB);

            if (dist <= thickness)
            {
                killables.Add(unit);
            }
        }

        return killables;
    }

    /// <summary>
    /// Subscribed to the attacked building's m_onKilled. Clearing the flare drops the army back to
    /// FreeRoam, except during Retreat.
    /// </summary>
    private void onPrimaryTargetBuildingDestroyed()
    {
        removeFlare(m_flare);
        m_buildingToAttack = null;
    }

    /// <summary>
    /// Precondition: m_flare is set, because the flare's target building decides the order. A flare
    /// on a building gives AttackBuilding and moves the flare onto the building; otherwise the
    /// units go to the given destination.
    /// </summary>
    public void setPrimaryDestination(Vector2 destination, CWGameObject orderTakenFrom = null)
    {
        m_primaryOrderOwner = orderTakenFrom;
        // The old building's handler is removed first, so only the current target's death triggers
        // onPrimaryTargetBuildingDestroyed.
        if (m_buildingToAttack != null)
            m_buildingToAttack.m_onKilled -= onPrimaryTargetBuildingDestroyed;

        m_buildingToAttack = m_flare.m_targetBuilding;

        if (m_buildingToAttack != null)
        {
            m_buildingToAttack.m_onKilled += onPrimaryTargetBuildingDestroyed;
            m_primaryOrder = PrimaryOrder.AttackBuilding;
            m_flare.targetPos = m_buildingToAttack.position;

            // BuildingHighlight.create may return null, so the looped highlight is only started
            // when an object came back.
            BuildingHighlight bh = BuildingHighlight.create(m_buildingToAttack.gameObject);
			if (bh != null)
			{
				bh.highlightLooped();
			}
        }
        else
        {
            m_primaryDestination = destination;
            m_primaryOrder = PrimaryOrder.GoToDestination;
        }
        m_unitsRequestOrder.Clear();	// we don't care previous requests since we are calculating now
        // Stunned units are left out of the request queue but still get the new order value, so
        // they pick it up when they next request an order.
        foreach (Unit unit in m_activeUnits)
        {
            if (unit.vehicle.mode != Vehicle.Mode.Stunned)
            {
                m_unitsRequestOrder.Add(unit);
            }

            unit.m_order = m_primaryOrder;
        }
    }

    private void Start()
    {
    }

    private void Update()
    {
    }

    /// <summary>
    /// Works from absolute game time rather than the per-frame countdowns used by
    /// onUpdateStartBattle and onUpdateBattle. It flips m_beforeAttack after 30 seconds and ends
    /// the battle after 240 outside the tutorial.
    /// </summary>
    private void updateBattleTime()
    {
        m_battleTimer = GameController.time - m_battleStartTime;

        if (m_beforeAttack)
        {
            if (m_battleTimer >= kBattleStartsInTime)
            {
                m_beforeAttack = false;
                m_battleTimer = GameController.time;

                BattleScreenController.instance.switchMode(false);
            }
        }
        else
        {
            if (m_battleTimer >= kBattleEndsInTime)
            {
                if (!Singleton<StoryController>.instance.isInTutorialMode())
                {
                    onEndOfBattleTime();
                }
                m_battleTimer = kBattleEndsInTime;
            }
        }

        // Shows whole seconds remaining: for example, a timer of 12.7 before the attack shows 30 -
        // 12.7 = 17.3, truncated to 17.
        BattleScreenController.instance.updateTimer(m_beforeAttack ? (int)(kBattleStartsInTime - m_battleTimer) : (int)(kBattleEndsInTime - m_battleTimer));
    }

    /// <summary>
    /// Requests queued during the frame are resolved in one batch here, free-roam requests first,
    /// before the state machine gets its update.
    /// </summary>
    public void CWLateUpdate()
    {
        resolveFreeRoams();
        resolveUnitOrders();

        // StateMachine should be the last thing CWLateUpdate() should call!
        if (m_stateMachine != null)
        {
            m_stateMachine.update();
        }
    }

    /// <summary>
    /// The states are registered once; later calls only reset the machine to None.
    /// </summary>
    private void initStateMachine()
    {
        if (m_stateMachine == null)
        {
            m_stateMachine = new StateMachine<StateID>();
            m_stateMachine.addState(StateID.None, onEnterNone);
            m_stateMachine.addState(StateID.Init, onEnterInit, onUpdateInit, onLeaveInit);
            m_stateMachine.addState(StateID.Intro, onEnterIntro, onUpdateIntro, onLeaveIntro);
            m_stateMachine.addState(StateID.StartBattle, onEnterStartBattle, onUpdateStartBattle, onLeaveStartBattle);
            m_stateMachine.addState(StateID.Battle, onEnterBattle, onUpdateBattle, onLeaveBattle);
            m_stateMachine.addState(StateID.Retreat, onEnterRetreat, onUpdateRetreat, onLeaveRetreat);
            m_stateMachine.addState(StateID.Eval, onEnterEval, onUpdateEval, onLeaveEval);
            m_stateMachine.addState(StateID.ReplayEnded, onEnterReplayEnded, onUpdateReplayEnded, onLeaveReplayEnded);
            m_stateMachine.addState(StateID.CloseBattle, onEnterCloseBattle);
        }

        m_stateMachine.changeState(StateID.None);
    }

    private void Awake()
    {
        initStateMachine();
    }


    public enum StateID
    {
        None,
        Init,
        Intro,
        StartBattle,
        Battle,
        Retreat,
        Eval,
        ReplayEnded,
        CloseBattle,
    }

    /// <summary>
    /// Prepares a new battle and enters Init. The HQ shield is added four seconds later through
    /// Invoke, which cleanUp cancels if the battle is torn down first.
    /// </summary>
    public void startBattle()
    {
        m_hqBuilding = Playfield.instance.buildings.Find(x => x.m_specialBuildingType == Building.eSpecialBuildingType.Hq);
        if (m_hqBuilding)
        {
            Invoke("addShieldScaff", 4.0f);
        }

        m_attackableBuildingCount = Playfield.instance.buildings.Sum(x => x.m_attackable ? 1 : 0);
        m_tutorialEndScheduled = false;
        m_beforeAttack = true;
        m_battleTimer = 0;
        m_battleStartTime = GameController.time;
        m_victory = false;

        m_primaryOrder = PrimaryOrder.FreeRoam;

        // Action points come from the player, or from the story controller when in tutorial mode.
        m_calculatedActionPoints = PrefabSingleton<Player>.instance.m_actionPoints;

        if (Singleton<StoryController>.instance.isInTutorialMode())
        {
            m_calculatedActionPoints = Singleton<StoryController>.instance.getActionPoints();
        }

        m_activeUnits.Clear();
        m_units.Clear();
        m_casualties.Clear();
        m_hero = null;
        // Each destination slot is replaced by a new object, so positions from a previous battle
        // cannot carry over.
        for (int ii = 0; ii < m_unitDestinations.Length; ++ii)
            m_unitDestinations[ii] = new PlayfieldOccupiable();

        initializeTroops();

        m_stateMachine.changeState(StateID.Init);
    }

    private void addShieldScaff()
    {
        m_hqBuilding.addShieldScaff();
    }
	
    /// <summary>
    /// Builds one BattleTroop per loadout troop and copies their units into m_units. Each unit gets
    /// a running index across all troops: a troop of 3 followed by a troop of 2 gives indices 0 to
    /// 4.
    /// </summary>
    private void initializeTroops()
    {
        m_troops.Clear();

        bool supplyMaxHp = false;

        if (Singleton<StoryController>.instance.isInTutorialMode())
        {
            // In the tutorial, the story controller's result decides whether every unit is set to
            // 1 max HP and 1 current HP below.
            supplyMaxHp = Singleton<StoryController>.instance.initTroops();
        }

        // Convert troops from user loadout.
        if (Singleton<GameController>.instance.m_playMode == GameCommandProcessor.Mode.Normal) PrefabSingleton<Player>.instance.getBattleTroopsAndWeaponries();
        int idx = 0;
        for (int i = 0; i < PrefabSingleton<Player>.instance.nTroops(); i++)
        {
            BattleTroop btroop = new BattleTroop();
            btroop.initialize(PrefabSingleton<Player>.instance.getTroop(i));
            m_troops.Add(btroop);

            for (int ii = 0; ii < btroop.m_units.Length; ++ii)
            {
                m_units.Add(btroop.m_units[ii]);

                if (supplyMaxHp)
                {
                    btroop.m_units[ii].m_maxHP = 1;
                    btroop.m_units[ii].curHP = 1;
                }

                string unitType = btroop.m_units[ii].typeName;
                if (!m_startingUnits.ContainsKey(unitType))
                {
                    m_startingUnits[unitType] = 0;
                }
                m_startingUnits[unitType]++;

                btroop.m_units[ii].m_index = idx;
                ++idx;
            }
        }

        // The battle GUI is told to rebuild because the troop list changed.
        BattleScreenController.requestGuiRefresh = true;
    }

    public int nTroops()
    {
        return m_troops.Count;
    }

    public BattleTroop getTroop(int troopIdx)
    {
        return m_troops[troopIdx];
    }

    /// <summary>
    /// Duplicate requests are ignored here; free-roam requests are not deduplicated.
    /// </summary>
    public void requestOrderForUnit(Unit unit)
    {
        if (!m_unitsRequestOrder.Contains(unit))
            m_unitsRequestOrder.Add(unit);
    }
    public void requestFreeRoamForUnit(Unit unit)
    {
        m_unitsRequestFreeRoam.Add(unit);
    }

    /// <summary>
    /// Skipped during Eval so units are not sent to new buildings once the battle is over.
    /// </summary>
    private void resolveFreeRoams()
    {
        if (m_stateMachine.currentState == StateID.Eval)
            return;
        if (m_unitsRequestFreeRoam.Count > 0)
        {
            attackClosestBuilldingForUnits(m_unitsRequestFreeRoam);
            m_unitsRequestFreeRoam.Clear();
        }
    }
    /// <summary>
    /// Dispatches the queued units by primary order. FreeRoam picks the nearest buildings,
    /// GoToDestination and GoToDeployPos build a formation, and AttackBuilding surrounds the
    /// flare's building; None leaves the queue to be cleared unused.
    /// </summary>
    private void resolveUnitOrders()
    {
        if (m_unitsRequestOrder.Count > 0)
        {
            switch (m_primaryOrder)
            {
                case PrimaryOrder.FreeRoam:
                    attackClosestBuilldingForUnits(m_unitsRequestOrder);
                    break;
                case PrimaryOrder.GoToDestination:
                    setDestinationsForUnits(m_unitsRequestOrder);
                    break;
                case PrimaryOrder.AttackBuilding:
                    attackBuildingForUnits(m_unitsRequestOrder);
                    break;
                case PrimaryOrder.GoToDeployPos:
                    setDestinationsForUnits(m_unitsRequestOrder);
                    break;
                default: break;
            }
            m_unitsRequestOrder.Clear();
        }
    }

    /// <summary>
    /// Casts a camera ray onto the ground plane y = 0 and returns its x and z as a playfield
    /// position.
    /// </summary>
    private Vector2 screenToGroundPos(Vector2 screenPos)
    {
        Ray camray = PlayfieldPlayerController.instance.getCamera().ScreenPointToRay(screenPos);
        float dist;
        Plane plane = new Plane(new Vector3(0, 1, 0), 0);
        plane.Raycast(camray, out dist);
        Vector3 groundPos = camray.GetPoint(dist);

        return new Vector2(groundPos.x, groundPos.z);
    }

	/// <summary>
	/// The first deployment ends the deployment countdown early by moving from StartBattle to
	/// Battle, then a deploy voice plays after a random delay of up to one second.
	/// </summary>
	public void RealDeploy(BattleTroop troop, Vector2 deployPos, Vector2 startPos)
	{
        if (m_stateMachine.currentState == StateID.StartBattle)
        {
            m_stateMachine.changeState(StateID.Battle);
        }

        playUnitVoice(troop.m_units.ToList(), "/deploy", Random.RandomRange(0.0f, 1.0f));
    }

    /// <summary>
    /// Returns false, without spending points, during Retreat, for a troop already deployed, or
    /// when no drop slot is found. The slot and start position are recorded before the cost check.
    /// </summary>
    public bool deployTroop(int troopIdx, Vector2 pos)
    {
        if (m_stateMachine.currentState == StateID.Retreat)
        { // no deployment in retreat mode
            return false;
        }

        BattleTroop troop = m_troops[troopIdx];

        if (troop.m_deployed)
        {
            return false;
        }

        DropZoneSlot slot = Playfield.instance.getClosestDropPointSlot(pos);

        if (slot == null)
        {
            return false;
        }

        Vector2 closestPoint = slot.position;

        troop.m_dropzoneSlot = slot;

		troop.setStartPos(pos);

		// The full deploy cost must be available; for example, 5 points cannot pay a cost of 6 and
		// nothing is spent.
		if (m_calculatedActionPoints >= troop.getDeployCost())
        {
            decActionPoints(troop.getDeployCost());

            if (Singleton<StoryController>.instance.isInTutorialMode())
            {
                Singleton<StoryController>.instance.onTroopDeployed();
            }

            // The carrier prefab name starts with the first character of the troop's unit type
            // name.
            string name = troop.m_unitTypeName[0] + "_CarrierLeft";
            GameObject obj = Singleton<CWFactory>.instance.create(name, -1);
            Carrier carrier = obj.GetComponent<Carrier>();
            if (carrier != null)
            {
                carrier.SetTroop(troop, closestPoint, pos);
                return true;
            }
            else
            {
                // Without a Carrier component on the spawned object, the deployment is completed
                // immediately.
                RealDeploy(troop, closestPoint, pos);
                return true;
            }
            
        }

        return false;
    }

    public bool isTroopDeployed(int troopIdx)
    {
        return m_troops[troopIdx].m_deployed;
    }

    private void initUnit(Unit unit, Vector2 pos, float angle)		// angle will be used for visual purpose now
    {
        // Playfield (x, y) becomes world (x, 0, y), and the angle turns the unit about the
        // vertical axis.
        unit.transform.position = new Vector3(pos.x, 0, pos.y);
        unit.transform.eulerAngles = new Vector3(0, angle, 0);	// (0,0,0) -> (0,1,0)
    }

    /// <summary>
    /// Returns the created weaponry, or null when the point is not walkable, the weaponry is not
    /// ready, it is not allowed during Retreat, points are short, or creation fails. Points are
    /// only spent when creation succeeds.
    /// </summary>
    public Weaponry deployWeaponry(int weaponryIdx, Vector2 pos, bool startLeftSide)
    {
        Weaponry weaponry;

        if (!Pathfinder.instance.isPointValid(pos, true) || !WeaponryManager.instance.isWeaponryReady(weaponryIdx))
            return null;

        // The available prefab is read first only to check m_retreatEnabled; the instance that is
        // used is created below.
        weaponry = PrefabSingleton<Player>.instance.getAvailableWeaponryPrefab(weaponryIdx);

        if (m_stateMachine.currentState == StateID.Retreat && !weaponry.m_retreatEnabled)
        { // did not retreatEnabled
            return null;
        }

        int cost = WeaponryManager.instance.getWeaponryDeployCost(weaponryIdx);

        if (m_calculatedActionPoints - cost >= 0)
        {
            weaponry = WeaponryManager.instance.createWeaponry(weaponryIdx);

            if (weaponry != null)
            {
                decActionPoints(cost);
                weaponry.targetPos = pos;
                weaponry.startLeftSide = startLeftSide;
                weaponry.initialize();
                weaponry.gameObject.SetActive(true);

                if (m_stateMachine.currentState == StateID.StartBattle)	// should be temporary
                    m_stateMachine.changeState(StateID.Battle);
            }



            return weaponry;
        }

        return null;
    }
    /// <summary>
    /// Sorts ascending by squared distance to the primary destination.
    /// </summary>
    private int cmpunitsbydst(Unit u1, Unit u2)
    {
        float d1_square = (u1.position - m_primaryDestination).sqrMagnitude;
        float d2_square = (u2.position - m_primaryDestination).sqrMagnitude;
        return d1_square.CompareTo(d2_square);
    }


    /// <summary>
    /// Arguments are compared in reverse order, so sorting puts the largest units first.
    /// </summary>
    private int cmpunitsbysize(Unit u1, Unit u2)
    {
        return u2.getSize().CompareTo(u1.getSize());
    }



    /// <summary>
    /// Spreads units over at most three points on a circle around the primary destination, nearest
    /// units first. For 3 units the circle radius is 4 / (2·sin 60°) ≈ 2.31; a single unit gets
    /// radius 0 and goes straight to the destination.
    /// </summary>
    public void SetUnitDestination(List<Unit> unitlist)
    {
        int nUnit = unitlist.Count;
        if (nUnit == 0)
            return;
        // get up to three destinations at most

        unitlist.Sort(cmpunitsbydst);

        m_nUnitDestinations = nUnit > 3 ? 3 : nUnit;
        float unitsize = 4.0f;
        float bound_size = m_nUnitDestinations * unitsize;
        float csize = m_nUnitDestinations == 1 ? 0 : unitsize / (2.0f * Mathf.Sin(Mathf.PI / m_nUnitDestinations));

        // The angle step is stretched by 1 + 1/n². For n = 3 that is 1.111, giving angles 0°,
        // about 133° and about 267°, and units past the third wrap onto new angles instead of
        // repeating the first.
        float sscale = 1.0f + 1.0f / ((float)m_nUnitDestinations * (float)m_nUnitDestinations);

        for (int idx = 0; idx < nUnit; idx++)
        {
            int n = idx % m_nUnitDestinations;
            Vector2 offset = new Vector2();

            float angle = idx * sscale * 2.0f * Mathf.PI / m_nUnitDestinations;
            offset.x = csize * Mathf.Cos(angle);
            offset.y = csize * Mathf.Sin(angle);
            Vector2 destination = m_primaryDestination + offset;

            // A point that is not walkable falls back to the centre itself.
            if (!Pathfinder.instance.isPointValid(destination, true))
            {
                destination = m_primaryDestination;
            }

            m_unitDestinations[n].position = destination;
            unitlist[idx].freeOcc();
            unitlist[idx].setTarget(destination);
        }
    }

    /// <summary>
    /// Returns the first active unit of each distinct type name, in list order.
    /// </summary>
    private List<Unit> getActiveUnitTypes()
    {
        List<Unit> retVal = new List<Unit>();

        // Add only unique active unit.
        List<string> typeNames = new List<string>();
        foreach(Unit unit in m_activeUnits)
        {
            Unit tmpUnit = unit;	// can't use unit in lambda
            if (!typeNames.Exists(x => x == tmpUnit.typeName))
            {
                retVal.Add(unit);
                typeNames.Add(unit.typeName);
            }
        }

        return retVal;
    }

    // Return units types with the same name,
    // if they have voice record.
    List<Unit> getUnitsTypesWithVoice(List<Unit> units, string voice)
    {
        List<Unit> addedUnits = new List<Unit>();
        List<string> typeNames = new List<string>();
        List<Unit> retVal = new List<Unit>();
        // Add only unique active unit.
        foreach (Unit unit in units)
        {
            Unit tmpUnit = unit;	// can't use unit in lambda
            if (!typeNames.Exists(x => x == tmpUnit.typeName))
            {
                addedUnits.Add(unit);
                typeNames.Add(unit.typeName);

                if (PrefabSingleton<UnitVoiceManager>.instance.hasVoice(unit, voice))
                {
                    retVal.Add(unit);
                }
            }
        }

        return retVal;
    }

    /// <summary>
    /// Builds a formation of destination points in rings around the primary destination. During a
    /// retreat (GoToDeployPos) each unit's own deploy position is used instead. The points are then
    /// assigned so paths do not cross.
    /// </summary>
    public void setDestinationsForUnits(List<Unit> units)
    {
        if (units.Count == 0)
            return;

        // Largest units first, so the last unit is the smallest and sets the ring spacing below.
        units.Sort(cmpunitsbysize);

        // unit destinations are not valid no more, since unit count/level or primary destination can change
        foreach (Unit unit in units)
            unit.freeOcc();

        // The spacing is the smallest unit's size: with sizes 4 and 2, maxsize is 1 and diameter
        // is 2.
        float maxsize = units[units.Count - 1].getSize() / 2;
        float diameter = maxsize * 2.0f;

        m_nUnitDestinations = 0;

        Vector2 destination = new Vector2();

        float rad = 1.0f;		// base ring radius
        // Rings start at radius 1 and grow by one diameter for up to ten layers. With diameter 2
        // the first ring holds round(2π / 2) = 3 points about 115° apart, and the next ring at
        // radius 3 holds 9.
        for (int layer = 0; layer < 10; ++layer)
        {
            float perimeter = rad * 2.0f * Mathf.PI;
            float k = perimeter / diameter;		// k for this ring
            float qunit = 360.0f / k;			// angle quantification size
            int ik = Mathf.RoundToInt(k);		// integral k
            for (int i = 0; i < ik; ++i)
            {

                if (m_primaryOrder != PrimaryOrder.GoToDeployPos)
                {
                    // Rotating the up vector about the z axis puts each point at angle qunit·i in
                    // the playfield plane; the Vector3 is narrowed to its x and y.
                    destination = Quaternion.AngleAxis(qunit * i, Vector3.forward) * Vector3.up * rad;
                    destination += m_primaryDestination;
                }
                else
                {
                    // In the retreat case the ring loop only counts valid slots; each slot takes
                    // the deploy position of the unit whose turn it is.
                    destination = units[m_nUnitDestinations].m_deployPos;
                }


                // Only walkable points take a slot, so rings near obstacles may leave gaps and
                // push units to outer rings.
                if (Pathfinder.instance.isPointValid(destination, false))
                {
                    m_unitDestinations[m_nUnitDestinations++].position = destination;
                    if (m_nUnitDestinations >= units.Count)
                        break;
                }
            }
            if (m_nUnitDestinations >= units.Count)
                break;

            rad += diameter;
        }

        Vector2 curAr = new Vector2(0, 0);
        for (int i = 0; i < units.Count; ++i)
        {
            m_targIndices[i] = i;
        }

        // order Primary points to minimize total distance
        Vector2[] pointarr = new Vector2[units.Count];
        for (int i = 0; i < pointarr.Length; ++i)
        {
            pointarr[i] = units[i].position;
        }


        // Brute forcing is used for all cases
        {
            // Repeatedly swaps the destinations of two units whose straight paths cross. The outer
            // loop repeats the full pairwise sweep once per unit so that swaps made late in one
            // sweep get rechecked.
            for (int i = 0; i < pointarr.Length; ++i)
            {
                for (int j = 0; j < pointarr.Length - 1; ++j)
                {

                    for (int k = 1; k < pointarr.Length; ++k)
                    {
                        Vector2 p1 = pointarr[j];
                        Vector2 p1d = m_unitDestinations[m_targIndices[j]].position;

                        Vector2 p2 = pointarr[k];
                        Vector2 p2d = m_unitDestinations[m_targIndices[k]].position;


                        if (MathUtil.segmentsCross(p1, p1d, p2, p2d))
                        {
                            int tmp = m_targIndices[j];
                            m_targIndices[j] = m_targIndices[k];
                            m_targIndices[k] = tmp;
                        }
                    }
                }
            }
        }

        if (m_primaryOrder != PrimaryOrder.GoToDeployPos)
        {
            // Assigns the final targets in size order, pushing each target outward from earlier
            // ones until their half-sizes no longer overlap. For example, with half-sizes 1 and
            // 1.5 and targets 2 apart, the later target is moved to 2.5 away along the same
            // direction.
            for (int i = 0; i < units.Count; ++i)
            {
                Vector2 newtarget = m_unitDestinations[m_targIndices[i]].position;
                m_unitDestinations[m_targIndices[i]].size = units[i].getSize() / 2;
                float s1 = units[i].getSize() / 2;
                for (int j = 0; j < i; ++j)
                {
                    Vector2 pt2 = m_unitDestinations[m_targIndices[j]].position;
                    float s2 = units[j].getSize() / 2;
                    Vector2 dir = newtarget - pt2;
                    float d_square = dir.sqrMagnitude;
                    float totald = s1 + s2;

                    if (d_square < totald * totald)
                    {
                        newtarget = pt2 + totald * dir.normalized;
                        m_unitDestinations[m_targIndices[i]].position = newtarget;
                    }
                }
                playUnitVoice(units, "/ackBeacon", 1.0f);
                units[i].setTarget(newtarget);
            }
        }
        else
        {
            if(! m_victory)
            {
                // The retreat voice plays only when leaving after a defeat or voluntary retreat,
                // not after a victory.
                playUnitVoice(units, "/retreat", Random.Range(0.0f, 1.0f));
            }

            for(int ii=0; ii < units.Count; ++ii)
            {
                units[ii].moveToDeploy();
            }
        }
    }

    /// <summary>
    /// Each unit already in weapon range of some building targets the one its weapon is turned
    /// toward most. The rest are grouped by nearest building and by type, and spread over that
    /// building's attack spots without crossing paths.
    /// </summary>
    private void attackClosestBuilldingForUnits(List<Unit> units)
    {
        Dictionary<Building, List<Unit>> buildingUnitsRelation = new Dictionary<Building, List<Unit>>();

        foreach (Unit unit in units)
            unit.freeOcc();

        // computing building-unit relations
        foreach (Unit unit in units)
        {
            List<Unit> unitsPerBuilding = null;

            List<Building> buildingsInRange = Playfield.instance.findBuildingsInRange(unit.position, unit.weapon.m_fireRangeMin, unit.weapon.m_fireRangeMax);
            if (buildingsInRange.Count > 0)
            {
                Building targetBuilding = null;
                float minAngleDiff = 361.0f;
                foreach (Building target in buildingsInRange)
                {
                    Vector2 targetDirection = (unit.position - target.position).normalized;
                    // The angle is of the direction from building to unit, measured from the y
                    // axis in degrees. |difference − 180| is zero when the weapon faces the
                    // opposite way, that is toward the building: a weapon at 90° and a building
                    // direction at −90° score 0.
                    float angle = Mathf.Atan2(targetDirection.x, targetDirection.y) * 180 / Mathf.PI;
                    float angleDiff = MathUtil.clampAngle(unit.weapon.weaponRotation - angle, 0, 360);
                    angleDiff = Mathf.Abs(angleDiff - 180);
                    if (minAngleDiff > angleDiff)
                    {
                        minAngleDiff = angleDiff;
                        targetBuilding = target;
                    }
                }

                // In-range units get the building as target without an occupiable spot and skip
                // the grouping below.
                unit.setTarget((PlayfieldOccupiable)null, targetBuilding);
                continue;
            }

            Building building = Playfield.instance.findClosestBuilding(unit.position);

            if (building == null)
            {
                // When no building is found, the method returns at once: later units in the list
                // get no target and no targeting voice plays.
                return; // all buildings are destroyed
            }

            if (!buildingUnitsRelation.TryGetValue(building, out unitsPerBuilding))
            {
                unitsPerBuilding = new List<Unit>();
                buildingUnitsRelation.Add(building, unitsPerBuilding);
            }
            unitsPerBuilding.Add(unit);
        }

        // setting target for each unit
        foreach (KeyValuePair<Building, List<Unit>> pair in buildingUnitsRelation)
        {
            List<Unit> unitsPerType = null;
            Dictionary<string, List<Unit>> sameTypeUnitsPerTroops = new Dictionary<string, List<Unit>>();

            // separate units in same troops
            foreach (Unit unit in pair.Value)
            {
                if (!sameTypeUnitsPerTroops.TryGetValue(unit.typeName, out unitsPerType))
                {
                    unitsPerType = new List<Unit>();
                    sameTypeUnitsPerTroops.Add(unit.typeName, unitsPerType);
                }
                unitsPerType.Add(unit);
            }

            Building building = pair.Key;

            PlayfieldObstacle obstacle = building.m_playfieldObstacle;
            foreach (KeyValuePair<string, List<Unit>> sameTypeUnitPair in sameTypeUnitsPerTroops)
            {
                List<Unit> sameTypeUnits = sameTypeUnitPair.Value; // now all units type are same
                List<PlayfieldOccupiable> targets = new List<PlayfieldOccupiable>();
                // All units of one type share the occupiable group the obstacle keeps for that
                // type, so the group's occupancy state governs which spots are still free.
                PlayfieldOccupiableGroup group = obstacle.getOccupiableGroupFor(sameTypeUnits[0]);

                // collecting targets
                foreach (Unit unit in sameTypeUnits)
                {
                    PlayfieldOccupiable target = group.findClosestOccupiable(unit.position);
                    if (target == null)
                    {
                        // Once every spot of the group is taken, the group is reset and spots are
                        // reused, so more units than spots still get a target.
                        group.reset();
                        target = group.findClosestOccupiable(unit.position);
                    }
                    target.occupy(unit.id);
                    targets.Add(target);
                }

                // brute forcing
                Vector2 curAr = new Vector2(0, 0);
                int[] targIndex = new int[sameTypeUnits.Count];
                for (int ii = 0; ii < targIndex.Length; ++ii)
                {
                    targIndex[ii] = ii;
                }

                // order Primary points to minimize total distance
                Vector2[] unitPositions = new Vector2[sameTypeUnits.Count];
                for (int ii = 0; ii < unitPositions.Length; ++ii)
                {
                    unitPositions[ii] = sameTypeUnits[ii].position;
                }

                // Brute forcing is used for all cases
                for (int ii = 0; ii < unitPositions.Length; ++ii)
                {
                    for (int j = 0; j < unitPositions.Length - 1; ++j)
                    {
                        for (int k = 1; k < unitPositions.Length; ++k)
                        {
                            Vector2 p1 = unitPositions[j];
                            Vector2 p1d = targets[targIndex[j]].position;

                            Vector2 p2 = unitPositions[k];
                            Vector2 p2d = targets[targIndex[k]].position;

                            // Same crossing removal as in setDestinationsForUnits, applied within
                            // one building and unit type.
                            if (MathUtil.segmentsCross(p1, p1d, p2, p2d))
                            {
                                CWUtil.swap<int>(ref targIndex[j], ref targIndex[k]);
                            }
                        }
                    }
                }

                for (int ii = 0; ii < sameTypeUnits.Count; ++ii)
                {
                    sameTypeUnits[ii].setTarget(targets[targIndex[ii]], building);
                }
            }
        }
        playUnitVoice(units, "/targeting", Random.RandomRange(0.0f, 1.0f));
    }
	
    /// <summary>
    /// Like attackClosestBuilldingForUnits, but every unit is sent at m_buildingToAttack. This
    /// needs a flare on a building to have set it, because the building is used as a dictionary key
    /// and its obstacle is read.
    /// </summary>
    public void attackBuildingForUnits(List<Unit> units)
    {
        Dictionary<Building, List<Unit>> buildingUnitsRelation = new Dictionary<Building, List<Unit>>();

        foreach (Unit unit in units)
            unit.freeOcc();

        // computing building-unit relations
        foreach (Unit unit in units)
        {
            List<Unit> unitsPerBuilding = null;

            // Try to get target building
            Building building = m_buildingToAttack;

            if (!buildingUnitsRelation.TryGetValue(building, out unitsPerBuilding))
            {
                unitsPerBuilding = new List<Unit>();
                buildingUnitsRelation.Add(building, unitsPerBuilding);
            }
            unitsPerBuilding.Add(unit);
        }

        // setting target for each unit
        foreach (KeyValuePair<Building, List<Unit>> pair in buildingUnitsRelation)
        {
            List<Unit> unitsPerType = null;
            Dictionary<string, List<Unit>> sameTypeUnitsPerTroops = new Dictionary<string, List<Unit>>();

            // separate units in same troops
            foreach (Unit unit in pair.Value)
            {
                if (!sameTypeUnitsPerTroops.TryGetValue(unit.typeName, out unitsPerType))
                {
                    unitsPerType = new List<Unit>();
                    sameTypeUnitsPerTroops.Add(unit.typeName, unitsPerType);
                }
                unitsPerType.Add(unit);
            }

            PlayfieldObstacle obstacle = m_buildingToAttack.m_playfieldObstacle;
            foreach (KeyValuePair<string, List<Unit>> sameTypeUnitPair in sameTypeUnitsPerTroops)
            {
                List<Unit> sameTypeUnits = sameTypeUnitPair.Value; // now all units type are same
                List<PlayfieldOccupiable> targets = new List<PlayfieldOccupiable>();
                PlayfieldOccupiableGroup group = obstacle.getOccupiableGroupFor(sameTypeUnits[0]);

                // collecting targets
                foreach (Unit unit in sameTypeUnits)
                {
                    PlayfieldOccupiable target = group.findClosestOccupiable(unit.position);
                    if (target == null)
                    {
                        group.reset();
                        target = group.findClosestOccupiable(unit.position);
                    }
                    target.occupy(unit.id);
                    targets.Add(target);
                }

                // brute forcing
                Vector2 curAr = new Vector2(0, 0);
                int[] targIndex = new int[sameTypeUnits.Count];
                for (int ii = 0; ii < targIndex.Length; ++ii)
                {
                    targIndex[ii] = ii;
                }

                // order Primary points to minimize total distance
                Vector2[] unitPositions = new Vector2[sameTypeUnits.Count];
                for (int ii = 0; ii < unitPositions.Length; ++ii)
                {
                    unitPositions[ii] = sameTypeUnits[ii].position;
                }
                // Brute forcing is used for all cases
                for (int ii = 0; ii < unitPositions.Length; ++ii)
                {
                    for (int j = 0; j < unitPositions.Length - 1; ++j)
                    {
                        for (int k = 1; k < unitPositions.Length; ++k)
                        {
                            Vector2 p1 = unitPositions[j];
                            Vector2 p1d = targets[targIndex[j]].position;

                            Vector2 p2 = unitPositions[k];
                            Vector2 p2d = targets[targIndex[k]].position;


                            if (MathUtil.segmentsCross(p1, p1d, p2, p2d))
                            {
                                int tmp = targIndex[j];
                                targIndex[j] = targIndex[k];
                                targIndex[k] = tmp;
                            }
                        }
                    }
                }

                for (int ii = 0; ii < sameTypeUnits.Count; ++ii)
                {
                    sameTypeUnits[ii].setTarget(targets[targIndex[ii]], m_buildingToAttack);
                }
            }
            playUnitVoice(units, "/ackTarget", Random.RandomRange(0.0f, 1.0f));
        }
    }

	/// <summary>
	/// One randomly chosen unit among the types that have the voice speaks it, so a group plays a
	/// single line rather than one per unit.
	/// </summary>
	private void playUnitVoice(List<Unit> units, string voice, float delay = 0)
	{
        List<Unit> hasVoiceUnits = getUnitsTypesWithVoice(units, voice);
        if (hasVoiceUnits.Count == 0)
        {
            return;
        }

        // Random select unit to play one-time voice.
        Unit unit = hasVoiceUnits[Random.Range(0, hasVoiceUnits.Count)];

        if (unit == null)
            return;


        PrefabSingleton<UnitVoiceManager>.instance.playVoice(unit, voice, delay);
    }

    /// <summary>
    /// Never drops below zero; a gain also asks the GUI to flash buttons that just became
    /// affordable.
    /// </summary>
    public int incActionPoints(int points)
    {
        m_calculatedActionPoints = Mathf.Max(0, m_calculatedActionPoints + points);
        BattleScreenController.requestGuiRefresh = true;
        BattleScreenController.flashNewlyActivatedButtons = true;
        return m_calculatedActionPoints;
    }

    /// <summary>
    /// Clamped at zero, so subtracting 8 from 5 leaves 0.
    /// </summary>
    public int decActionPoints(int points)
    {
        m_calculatedActionPoints = Mathf.Max(0, m_calculatedActionPoints - points);
        BattleScreenController.requestGuiRefresh = true;
        return m_calculatedActionPoints;
    }

    // Battle state
    //
    // none: no battle
    // init: battle init after player hits Attack! in previous battle-screen
    // startBattle: player has 30seconds to deploy troops
    // battle: player has 4 minutes to complete the battle progress
    // eval: evaluation screen, no more deploy.

    private void onEnterNone()
    {
    }

    /// <summary>
    /// WeaponryManager is initialised here, and the battle screen is reset only in Combat mode.
    /// </summary>
    private void onEnterInit()
    {
        WeaponryManager.instance.initialize();
        if(BasicSingleton<PlayfieldPlayerController>.instance.mode == PlayfieldPlayerController.Mode.Combat)
        {
            BattleScreenController.instance.reset();
        }
    }
    private void onUpdateInit()
    {
        // wait until all infomation is initialized.
        if (Playfield.instance.isValid)
        {
            // Init stays active until the playfield reports valid data, then moves to Intro, which
            // immediately continues to StartBattle.
            m_stateMachine.changeState(StateID.Intro);
        }
    }
    private void onLeaveInit()
    {
    }

	private void onEnterIntro()
	{
		m_stateMachine.changeState(StateID.StartBattle);
	}
    private void onUpdateIntro()
    {
    }
    private void onLeaveIntro()
    {
    }


    /// <summary>
    /// Sets the planet loot's medal count and returns it. Another player's non-resource planet
    /// gives 2 and anything else gives 1. A scavenger non-resource planet may add one more, drawn
    /// from the profile's extra medal pool.
    /// </summary>
    private int calculateMedals(Planet pl)
    {
        byte medalCount = (byte)((pl.GetPlanetOwnerType() == ePlanetOwnerType.OtherPlayer && !pl.isResourceBase()) ? 2 : 1);
        if (pl.GetPlanetOwnerType() == ePlanetOwnerType.Scavenger && !pl.isResourceBase() && PrefabSingleton<Player>.instance.m_playerProfile.extraMedalPool > 0)
        {
            // The chance scales with how full the pool is and has a floor: a pool at half its
            // initial size gives half the highest chance, unless that falls below the lowest
            // chance.
            float chanceToGet = (float)PrefabSingleton<Player>.instance.m_playerProfile.extraMedalPool / NewUserPrefab.ExtraMedalGainInitialPoolSize * NewUserPrefab.ExtraMedalGainHighestChance;
            chanceToGet = Mathf.Max(chanceToGet, NewUserPrefab.ExtraMedalGainlowestChance);
            if (PrefabSingleton<Player>.instance.m_debugEconomyActions)
            {
                Debug.LogFormat("Extra medal chance: {0}", chanceToGet);
            }

            if (Random.Range(0.0f, 1.0f) < chanceToGet)
            {
                medalCount++;
                // Each extra medal granted uses up one point of the pool.
                PrefabSingleton<Player>.instance.m_playerProfile.extraMedalPool--;
                if (PrefabSingleton<Player>.instance.m_debugEconomyActions)
                {
                    Debug.LogFormat("Extra medal gained!");
                }
            }
        }

        pl.GetPlanetLoot().Medal = medalCount;

        if (PrefabSingleton<Player>.instance.m_debugEconomyActions)
        {
            Debug.LogFormat("Gained medal count: {0}", medalCount);
        }

        return medalCount;
    }

    /// <summary>
    /// Opens the deployment phase: shows drop zones outside the tutorial, hides the grid, resets
    /// per-battle flags, starts command processing and the Prepare playlist, and loads the
    /// 30-second countdown.
    /// </summary>
    private void onEnterStartBattle()
    {
        if (!Singleton<StoryController>.instance.isInTutorialMode())
        {
            Playfield.instance.setDropzoneVisible(true, -1);
        }

        PrefabSingleton<UnitVoiceManager>.instance.reset();
        Playfield.instance.setGridVisible(false);
        m_battleRetired = false;
        m_isEvalScreenShown = false;
        KillableController.resetTimingOffset();

        m_battleTimer = kBattleStartsInTime;

        BattleScreenController.instance.switchMode(true);

        GameController _gc = Singleton<GameController>.instance;
        _gc.gcp.startProcessing();

        MasterAudio.StartPlaylist("Prepare");
        Singleton<GameStats>.instance.EnterBattle(_gc.activePlanet);
    }

    private void onUpdateStartBattle()
    {
        m_battleTimer -= GameController.deltaTime;

        // When the countdown ends the fight starts, even if nothing was deployed.
        if (m_battleTimer < 0.0f)
        {
            m_battleTimer = 0.0f;
            m_stateMachine.changeState(StateID.Battle);
        }

        BattleScreenController.instance.updateTimer((int)m_battleTimer);
    }
    private void onLeaveStartBattle()
    {
    }

    private void onEnterBattle()
    {
        BattleScreenController.instance.switchMode(false);

        m_battleTimer = kBattleEndsInTime;

        MasterAudio.StartPlaylist("Battle");
    }

	/// <summary>
	/// While the timer stays at zero in the tutorial it is clamped each frame and the battle
	/// continues. Otherwise onEndOfBattleTime moves the machine to Eval or ReplayEnded.
	/// </summary>
	private void onUpdateBattle()
	{
        m_battleTimer -= GameController.deltaTime;

        if (m_battleTimer < 0.0f)
        {
            m_battleTimer = 0.0f;
            if (!Singleton<StoryController>.instance.isInTutorialMode())
            {
                onEndOfBattleTime();
            }
        }

        BattleScreenController.instance.updateTimer((int)m_battleTimer);
    }
    private void onLeaveBattle()
    {
    }

    /// <summary>
    /// The Retreat playlist and the retired flag apply only to a retreat without victory; after a
    /// win this state just lets units return.
    /// </summary>
    private void onEnterRetreat()
    {
        if(! m_victory)
        {
            MasterAudio.StartPlaylist("Retreat");
            m_battleRetired = true;
        }
    }

    private void onUpdateRetreat()
    {
        // Evaluation starts once every unit has left the field.
        if (m_activeUnits.Count == 0)
        {
            startEval();
        }
    }
    private void onLeaveRetreat()
    {
    }

    /// <summary>
    /// Called only after a victory. CommandAndConquer always counts one. WarHammer needs zero
    /// casualties, and BlazeOfGlory needs the battle won within 60 seconds. Each of those two also
    /// needs the opponent to meet the level threshold of the achievement's current level.
    /// </summary>
    private void CheckAchievements(Loot loot, int opponentLevel)
    {
        AchievementData CommandAndConquer = PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.CommandAndConquer);
        CommandAndConquer.Increment(1);

        // WarHammer
        if(m_casualties.Count == 0)
        {
            AchievementData WarHammer = PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.WarHammer);
            int WarhammerLevel = WarHammer.GetCurrentLevel();
            if(WarhammerLevel < AchievementController.MAX_ACHIEVEMENT_LEVEL)
            {
                DefeatOpponentAchievementLevel l = WarHammer.m_Settings.Levels[WarhammerLevel] as DefeatOpponentAchievementLevel;
                if(opponentLevel >= l.OpponentLevel)
                {
                    WarHammer.Increment(1);
                }
            }
        }

        // BlazeOfGlory
        float seconds = kBattleEndsInTime - m_battleTimer;
        if(seconds <= 60)
        {
            AchievementData BlazeOfGlory = PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.BlazeOfGlory);
            int level = BlazeOfGlory.GetCurrentLevel();
            if (level < AchievementController.MAX_ACHIEVEMENT_LEVEL)
            {
                DefeatOpponentAchievementLevel l = BlazeOfGlory.m_Settings.Levels[level] as DefeatOpponentAchievementLevel;
                if (opponentLevel >= l.OpponentLevel)
                {
                    BlazeOfGlory.Increment(1);
                }
            }
        }

        // Marauder
        AchievementData Marauder = PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.Marauder);
        Marauder.Increment(loot.Iridium);

        // CarbonFrenzy
        AchievementData CarbonFrenzy = PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.CarbonFrenzy);
        CarbonFrenzy.Increment(loot.Carbon);

        // RaidOActive
        AchievementData RaidOActive = PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.RaidOActive);
        RaidOActive.Increment(loot.Uranium);
    }

    /// <summary>
    /// Settles the battle in order: rating changes, victory popup, scavenger streak, end of command
    /// processing, committing troop losses, then loot, uploads, statistics and tracking, and
    /// finally achievements.
    /// </summary>
    private void onEnterEval()
    {
        if (m_onBattleFinished != null)
        {
            m_onBattleFinished();
        }

        Planet attackedPlanet = Singleton<GameController>.instance.activePlanet;
        
        if (attackedPlanet != null && attackedPlanet.GetPlanetOwnerType() == ePlanetOwnerType.OtherPlayer)
        {
			// reset rating counter
			if (m_victory)
			{
				// Against another player, a win resets the attack rating and a loss lowers it by
				// 5.
				PrefabSingleton<Player>.instance.m_playerProfile.attackRating = 0;
			}
			else
			{
				// reduce rating counter
				PrefabSingleton<Player>.instance.m_playerProfile.attackRating -= 5;

			}

        }

        // If gcp was indicating battle mode, and game ended w/o end command,
        // gcp could carry incorrect vairables. so we're cleaning variables below.
        // Make sure to reset gcp variables that should be clear on new game.

        if (m_victory)
        {
            Player.PostponedEffectEvent popupEffectEvent = new Player.PostponedEffectEvent();
            popupEffectEvent.m_type = Player.PostponedEffectType.EnemyDefeated;
            popupEffectEvent.m_location = Player.PostponedEffectLocation.GalaxyMap;
            popupEffectEvent.m_soundGroupName = Singleton<StoryController>.instance.isInTutorialMode() ? null : "GUI/GalaxyMap/Enemy defeated";
            popupEffectEvent.m_effectTargetTransform = attackedPlanet.transform;
            popupEffectEvent.m_effectPrefabName = "Prefabs/GUI/PlanetVictoryPopup";
            popupEffectEvent.m_systemMessageIsError = false;
            PrefabSingleton<Player>.instance.addPostponedEffectEvent(popupEffectEvent, true);
        }

		if (attackedPlanet.GetPlanetOwnerType() == ePlanetOwnerType.Scavenger)
		{
            if (m_victory)
            {
                if (!Singleton<StoryController>.instance.isInTutorialMode())
                {
                    // Each scavenger win outside the tutorial adds to the streak. On reaching
                    // m_mmStreak wins in a row, the streak restarts and npcPos advances by
                    // m_mmAdvance, with the queued opponents dropped. Any loss resets the streak.
                    if (++PrefabSingleton<Player>.instance.m_playerProfile.npcWinStreak >= Singleton<GameController>.instance.m_mmStreak)
                    {
                        PrefabSingleton<Player>.instance.m_playerProfile.npcWinStreak = 0;
                        PrefabSingleton<Player>.instance.m_playerProfile.npcPos += (ushort)Singleton<GameController>.instance.m_mmAdvance;

                        if (PrefabSingleton<Player>.instance.m_playerProfile.npcQueue != null)
                        {
                            PrefabSingleton<Player>.instance.m_playerProfile.npcQueue.Clear();
                        }
                    }
                }
            }
            else
            {
                PrefabSingleton<Player>.instance.m_playerProfile.npcWinStreak = 0;
            }
        }

        Singleton<GameController>.instance.gcp.endProcessing();

        commitLosses();

        if (attackedPlanet != null)
        {
            Singleton<GameStats>.instance.AttempRaid(m_victory);

            if (m_victory)
            {
                Loot planetLoot = attackedPlanet.GetPlanetLoot();

                // Medals are computed into the loot first, so the planetLoot.Medal added to the
                // profile below already includes them.
                calculateMedals(attackedPlanet);
                var tr = new TransactionParams();
                tr.carbonAmount = planetLoot.Carbon;
                tr.uraniumAmount = planetLoot.Uranium;
                tr.iridiumAmount = planetLoot.Iridium;
                tr.showOverflowNotification = false;

                PrefabSingleton<Player>.instance.AddResource(tr);
                PrefabSingleton<Player>.instance.m_playerProfile.medals += planetLoot.Medal;                

                if (PrefabSingleton<Player>.instance.m_debugEconomyActions)
                {
                    Debug.LogFormat("Loot finished, added {0} carbon, {1} uranium, {2} iridium", planetLoot.Carbon, planetLoot.Uranium, planetLoot.Iridium);
                }

                Singleton<GameController>.instance.SavePlayerData(GameController.SaveFlags.Profile, false);
            }

            GalaxyData.Opponent op = attackedPlanet.GetOpponent();

            int opponentLevel = 0;

            if (op != null)
            {
                uint timestamp = TimeUtil.UtcNowInUnix();

                List<UnitsDeployedAndCasualties> attackerUnits = new List<UnitsDeployedAndCasualties>();

                // Deployed troops are merged per hashed unit type, so two troops of one type give
                // a single entry whose counts are summed into bytes.
                foreach (BattleTroop troop in m_troops.Where(x => x.m_deployed))
                {
                    if (troop.m_units.Length == 0 && troop.m_deployed)
                    { // possible bug fix
                        continue;
                    }

                    var r = attackerUnits.FirstOrDefault(x => x.UnitType == MurMurHash3.Hash(troop.m_unitTypeName));
                    if (r != null)
                    {
                        r.UnitDeployed += (byte)troop.m_units.Length;
                        r.UnitDied += (byte)troop.m_units.Count(x => !x.isAlive);
                    }
                    else
                    {
                        attackerUnits.Add(new UnitsDeployedAndCasualties
                        {
                            UnitDeployed = (byte)troop.m_units.Length,
                            UnitDied = (byte)troop.m_units.Count(x => !x.isAlive),
                            UnitType = MurMurHash3.Hash(troop.m_unitTypeName),
                            UnitLevel = (byte)troop.m_units[0].m_level
                        });
                    }
                }

                // upload to the database the homebase attack event
                if (op.opponentId != 0)
                {
                    HomebaseAttacked hba = attackedPlanet.isResourceBase() ? new ResourceBaseAttacked() { planetID = attackedPlanet.planetid } : new HomebaseAttacked();
                    hba.opponentID = Player.m_playerid;
                    hba.opponentLevel = (byte)PrefabSingleton<Player>.instance.m_xpLevel;
                    hba.opponentName = PrefabSingleton<Player>.instance.m_playerProfile.name;
                    hba.opponentRace = PrefabSingleton<Player>.instance.m_playerProfile.race;
                    hba.opponentMedals = (ushort)PrefabSingleton<Player>.instance.m_playerProfile.medals;
                    hba.opponentRank = PrefabSingleton<Player>.instance.m_playerProfile.currentRank;
                    hba.timestamp = timestamp;
                    hba.attackerWon = m_victory;
                    // The reward flag is 0 or 1 with equal chance, because the int Random.Range
                    // excludes 2.
                    hba.reward = (byte)(UnityEngine.Random.Range(0, 2) == 0 ? 0 : 1);
                    hba.attackerunits = attackerUnits;

                    OfflineEventTools.UploadEvent(op.opponentId, hba, null, false);
                }
                else if(attackedPlanet.isResourceBase())
                {
                    Singleton<Playfab>.instance.IHaveConqueredAResourcebaseFromScavenger(attackedPlanet.planetid, PrefabSingleton<Player>.instance.m_playerProfile.medals);
                }

                opponentLevel = op.cached_opponentXPLevel;
                string opponentName = op.cached_opponentName ?? "scavenger";
                // For scavenger planets with a known layout, the level and display name come from
                // the layout's rating and family, overriding the cached opponent data.
                if (op.opponentId == 0 && Singleton<GameData>.instance.m_LevelInfos.ContainsKey((int)op.scavengerLayoutId))
                {
                    var scavengerInfo = Singleton<GameData>.instance.m_LevelInfos[(int)op.scavengerLayoutId];
                    opponentLevel = scavengerInfo.Rating;
                    opponentName = "<MAP_FAMILY>" + scavengerInfo.Family;
                }
                else if(attackedPlanet.isResourceBase())
                {
                    opponentLevel = GalaxyDataUtility.getPlanetLevel(attackedPlanet, GalaxyDataUtility.eGetPlanetLevelOptions.CAN_USE_CACHED_DATA);
                }

                ResourceBaseAttacked rba = new ResourceBaseAttacked()
                {
                    planetID = attackedPlanet.planetid,
                    opponentID = op.opponentId,
                    opponentLevel = (byte)opponentLevel,
                    opponentName = opponentName,
                    opponentRace = op.cached_opponentRace,
                    opponentRank = (byte)op.cached_opponentRank,
                    opponentMedals = op.cached_opponentMedals,
                    timestamp = timestamp,
                    attackerWon = m_victory,
                    reward = 0,
                    attackerunits = attackerUnits
                };

                // The event is uploaded only if the player actually deployed troops or fired any
                // weaponry.
                if (attackerUnits.Count != 0 || WeaponryManager.instance.anyWeaponryFired())
                {
                    PrefabSingleton<Player>.instance.UploadEventInfo(rba);
                }

                if (m_victory)
                {
                    rba.attackInfo = new AttackedInfoUpload()
                    {
                        loot = attackedPlanet.GetPlanetLoot(),
                        timestamp = timestamp,
                        rewardCollected = 0
                    };

                    PrefabSingleton<Player>.instance.UploadEventInfo(rba.attackInfo);

                    Singleton<GameStats>.instance.ResourceStoleFromPlayer(rba.attackInfo.loot.Iridium, rba.attackInfo.loot.Carbon, rba.attackInfo.loot.Uranium);
                }



                long attemptCount = Singleton<GameStats>.instance.EndBattle(m_victory, op.opponentId != 0, op.opponentPlayfabId, op.loot.Iridium, op.loot.Carbon, op.loot.Uranium);

                TrackingManager.EndBattleParams eba = new TrackingManager.EndBattleParams
                {
                    Type = op.opponentId != 0 ? "PvP" : "NPC",
                    Result = m_victory,
                    Opponent_rating = op.cached_opponentRank,
                    Time_total = Singleton<GameStats>.instance.GetGameTimeSecond() - Singleton<GameStats>.instance.GetVarL(GameStats.eVariables.EnterBattleTimeStep),
                    Time_remaining = (long)m_battleTimer,
                    Attempt_number = attemptCount,
                    Iridium_earned = op.loot.Iridium,
                    Carbon_earned = op.loot.Carbon,
                    Uranium_earned = op.loot.Uranium,
                    Rating_earned = op.loot.Medal
                };

                // Conditions are checked in this order, so a battle that ran out of time is
                // reported as Time over even after a retreat. A victory with time left and no
                // retreat leaves End_condition unset.
                if (m_battleTimer <= 0.0f)
                {
                    eba.End_condition = "Time over";
                }
                else if (!m_victory)
                {
                    eba.End_condition = "Army destroyed";
                }
                else if (m_battleRetired)
                {
                    eba.End_condition = "Retreat";
                }

                // Track battle deployment results.
                Singleton<TrackingManager>.instance.EndBattle(eba, Units);
            }

            if (m_victory)
            {
                CheckAchievements(attackedPlanet.GetPlanetLoot(), opponentLevel);
            }

            PlayerPanel.setRefresh();
        }
        m_evalStart = Time.time;
    }

    /// <summary>
    /// After a win, the screen appears m_evalScreenDelay seconds after Eval began, and
    /// leavePlayfield is scheduled m_leavePlayfieldDelay seconds later. After a defeat, only the
    /// shorter m_defeatScreenDelay applies.
    /// </summary>
    private void onUpdateEval()
    {
        if (m_isEvalScreenShown)
        { // already shown
            return;
        }

        if (m_victory)
        {
            if (Time.time - m_evalStart >= m_evalScreenDelay)
            {
                showEvalScreen();
                Invoke("leavePlayfield", m_leavePlayfieldDelay);
            }
        }
        else
        {   // defeat: close evaluation screen fast than victory(wait for defeat announcement)
            if (Time.time - m_evalStart >= m_defeatScreenDelay)
            {
                showEvalScreen();
            }
        }
    }

    private void showEvalScreen()
    {
        m_isEvalScreenShown = true;
        MasterAudio.StartPlaylist("Fade out 2 sec");
        DelayBetweenSongs.StartPlaylistDelayed("Evaluation", 6);
        GUIController.instance.showScreenOnly(ScreenType.evaluate);
        ResourceHUDScreenController.instance.setRefresh(false);
    }

    /// <summary>
    /// Reached after a victory: startRetreat sends the surviving units back to their drop zones,
    /// moving the machine from Eval to Retreat.
    /// </summary>
    private void leavePlayfield()
    {
        startRetreat();
    }

    /// <summary>
    /// Runs when leaving Eval, which after a win happens through leavePlayfield, so the planet is
    /// marked conquered then.
    /// </summary>
    private void onLeaveEval()
    {
        if(m_victory && Singleton<GameController>.instance.activePlanet != null)
        {
            Singleton<GameController>.instance.activePlanet.PlanetConqueredByMe();
        }
    }

    private void onEnterCloseBattle()
    {
        if (m_onBattleClose != null)
        {
            m_onBattleClose();
        }

        cleanUp();

        // After winning a resource base the game goes to that planet; every other outcome returns
        // to the galaxy map.
        if (Singleton<GameController>.instance.activePlanet.isResourceBase() && m_victory)
        {
            Singleton<GameController>.instance.goToPlanet(Singleton<GameController>.instance.activePlanet, false);
        }
        else
        {
            Singleton<GameController>.instance.goToGalaxyMap(false);
        }
    }

    /// <summary>
    /// Each troop commits its own battle changes, such as losses.
    /// </summary>
    private void commitLosses()
    {
        foreach (BattleTroop troop in m_troops)
        {
            troop.commitChanges();
        }
    }

    /// <summary>
    /// Replays end here instead of Eval, so no rewards, uploads or statistics are produced; the
    /// replay screen is notified and the field is cleaned.
    /// </summary>
    private void onEnterReplayEnded()
    {
        ReplayScreen _screen = FindObjectOfType<ReplayScreen>();
        if (_screen)
        {
            _screen.onReplayEnd();
        }

        cleanUp();
    }

    private void onUpdateReplayEnded()
    {
    }

    private void onLeaveReplayEnded()
    {
    }

    public void addActiveUnit(Unit unit)
    {
        m_activeUnits.Add(unit);
    }

    /// <summary>
    /// Each hit replaces the type's entry with a new Casualty object holding the incremented count,
    /// instead of changing the old one. A reference to the old entry keeps its old count.
    /// </summary>
    public void addCasualty(Unit unit)
    {
        for (int i = 0; i < m_casualties.Count; i++)
        {
            if (m_casualties[i].type == unit.typeName)
            {
                Casualty c = new Casualty();
                c.amount = m_casualties[i].amount + 1;
                c.type = unit.typeName;
                m_casualties[i] = c;

                return;
            }
        }

        Casualty c2 = new Casualty();
        c2.amount = 1;
        c2.type = unit.typeName;

        m_casualties.Add(c2);
    }

    /// <summary>
    /// True also when there are no troops at all.
    /// </summary>
    private bool allTroopsDeployed()
    {
        foreach(BattleTroop troop in m_troops)
        {
            if(!troop.m_deployed)
            {
                return false;
            }
        }

        return true;
    }


    /// <summary>
    /// Losing the last unit on the field ends the battle only during Retreat, when there are no
    /// units at all, or once every troop has been deployed. Otherwise the player can still deploy
    /// the remaining troops.
    /// </summary>
    public void removeActiveUnit(Unit unit, bool destroyed)
    {
        m_activeUnits.Remove(unit);

        if (destroyed)
        {
            addCasualty(unit);
        }


        if (!m_isEvalScreenShown && m_activeUnits.Count == 0)
        {
            if (m_stateMachine.currentState == StateID.Retreat || m_units.Count == 0)
            {
                startEval();
            }
            else if(allTroopsDeployed())
            {
                startEval();
            }
        }
        BattleScreenController.requestGuiRefresh = true;
    }

    /// <summary>
    /// Sends every active unit back toward its deploy position by queueing all of them under
    /// GoToDeployPos. The drop-zone slots are gathered before the orders are resolved. With nothing
    /// on the field, evaluation starts straight away.
    /// </summary>
    public void startRetreat()
    {
        m_unitsRequestOrder.Clear();	// we don't care previous requests since we are calculating now

        if (m_onRetreat != null)
        {
            m_onRetreat();
        }

        Playfield.instance.clearDropZoneSlots();

        fillRetreatSlots();

        if (m_activeUnits.Count > 0)
        {
            m_unitsRequestOrder.AddRange(m_activeUnits);
            m_primaryOrder = PrimaryOrder.GoToDeployPos;
            m_stateMachine.changeState(StateID.Retreat);
        }
        else
        {
            startEval();
        }
    }

    /// <summary>
    /// Runs 4.7 seconds after the tutorial battle on the home base ends. It reports the end to the
    /// story controller and tears the battle down without going through Eval.
    /// </summary>
    public void TutorialDelay()
    {
        Singleton<StoryController>.instance.onAttackedEnded();

        cleanUp();

        m_stateMachine.changeState(StateID.None);
    }

    /// <summary>
    /// Safe to call repeatedly. In the tutorial on the home base it only schedules TutorialDelay
    /// once. Otherwise it does nothing after the evaluation screen is shown or while already in
    /// Eval, and picks ReplayEnded in replay mode.
    /// </summary>
    public void startEval()
    {
		if (Singleton<StoryController>.instance.isInTutorialMode() && Singleton<GameController>.instance.activePlanet.isHomeBase())
		{
			if (m_tutorialEndScheduled)
			{
				return;
			}
			m_tutorialEndScheduled = true;
			Singleton<Scheduler>.instance.DelayAction(TutorialDelay, 4.7f);

			return;
		}

        if(m_isEvalScreenShown)
        {
            return;
        }

        if (m_stateMachine.currentState != StateID.Eval)
        {
            if (Singleton<GameController>.instance.m_playMode == GameCommandProcessor.Mode.Replay)
            {
                m_stateMachine.changeState(StateID.ReplayEnded);
            }
            else
            {
                m_stateMachine.changeState(StateID.Eval);
            }

            foreach (Unit unit in m_activeUnits)
            {
                // Each active unit is told the battle is over so it stops its action.
                unit.startEval();   // so that all units eventually stop its action
            }
        }
    }

    public void onEndOfBattleTime()
    {
        startEval();
    }

    public void onHqDestroyed()
    {
        m_victory = true;
        startEval();
    }

    /// <summary>
    /// Cancels pending Invokes before destroying every Unit object in the scene, so neither
    /// leavePlayfield nor addShieldScaff can run on a torn-down battle. All per-battle lists are
    /// then emptied and the drop zones and grid hidden.
    /// </summary>
    public void cleanUp()
    {
        CancelInvoke("leavePlayfield");
        CancelInvoke("addShieldScaff");
        List<CWGameObject> unitList = CWGameObject.findObjectsOfType<Unit>();
        foreach (CWGameObject unit in unitList)
        {
            Destroy(unit.gameObject);
        }
        m_activeUnits.Clear();
        m_units.Clear();
        m_casualties.Clear();
        m_troops.Clear();
        Playfield.instance.setDropzoneVisible(false, -1);
        Playfield.instance.setGridVisible(false);
    }

    public void closeBattle()
    {
        m_stateMachine.changeState(StateID.CloseBattle);
    }

    /// <summary>
    /// Draws the last formation's slots at ground height, white when walkable and red otherwise,
    /// with each slot's recorded half-size as the radius.
    /// </summary>
    private void OnDrawGizmos()
    {
        for (int i = 0; i < m_nUnitDestinations; ++i)
        {
            Gizmos.color = Pathfinder.instance.isPointValid(m_unitDestinations[i].position, false)
                ? new Color(1, 1, 1, 1)
                : new Color(1, 0, 0, 1);
            Gizmos.DrawWireSphere(
                new Vector3(m_unitDestinations[i].position.x, 0, m_unitDestinations[i].position.y),
                m_unitDestinations[i].size);
        }
    }
}
