/*
 * Runs a unit's rocket-barrage ability as a five-state machine that advances in CWLateUpdate.
 * start() builds the projectile template, stores the target and enters Prepare. Prepare turns the
 * unit toward the target and, after the prepare animation's length, moves to Shooting. Each
 * shooting animation event fires one rocket. After m_rocketCount rockets, Ending plays and then
 * returns to Inactive, which reactivates the unit. Death or retreat also sends the machine to
 * Inactive. Awake needs the shooting state already loaded when it hooks that state's event.
 */
using UnityEngine;

[RequireComponent(typeof(Unit))]
public class TerranHeroController : KillableController, ISheetLoadable
{
    public enum StateID
    {
        Inactive,
        Targeting,
        Prepare,
        Shooting,
        Ending,
    }
    
    //-------------------------------------------------------------------------
    private Unit m_unit;

    private UnitState m_prepareTHUS;
    private UnitState m_shootingTHUS;
    private UnitState m_endingTHUS;

    private CWStateMachine<StateID> m_stateMachine;
    //-------------------------------------------------------------------------

    private Vector2 m_targetPos = new Vector2();

    /// <summary>
    /// The two muzzle transforms are indexed by the side value that onHeroShotAnimEvent receives,
    /// so side must be 0 or 1.
    /// </summary>
    private Transform[] m_startTrans = new Transform[2];

    public Projectile m_projectile;
    /// <summary>
    /// Half-width of the square scatter around the target. For a target at x = 10, rockets land at
    /// x between 3.02 and 16.98.
    /// </summary>
    public float m_range = 6.98f;
    public int m_rocketCount = 12;
    public float m_rotSpeed = 360;
    public float m_projDamage = -1;

    /// <summary>
    /// Counts the rockets fired in the current use; onEnterPrepare resets it to zero.
    /// </summary>
    private int m_counter;
    private float m_targetRot;

//-----------------------------------------------------------------------------
// Functions
//-----------------------------------------------------------------------------
    public override void loadStates()
    {
        m_prepareTHUS  = loadState<TerranHeroPrepareState>();
        m_shootingTHUS = loadState<TerranHeroShootingState>();
        m_endingTHUS   = loadState<TerranHeroEndingState>();
    }

    public override void Awake()
	{
        base.Awake();
        // The RequireComponent attribute ensures a Unit exists, which makes this cast hold.
        m_unit = (Unit)m_killable;

        //
        m_startTrans[0] = m_unit.transform.FindChild("body_shoulders/L_rocket_muzzle_LOC");
        m_startTrans[1] = m_unit.transform.FindChild("body_shoulders/L_rocket_muzzle_LOC1");

        m_shootingTHUS.m_onAnimEvent += onHeroShotAnimEvent;
        m_unit.m_onKilled += goToInactive;
        m_unit.m_onRetreat += onRetreat;
        m_unit.m_onStunnedStart += onStunnedStart;
        m_unit.m_onStunnedEnd += onStunnedEnd;

        initStateMachine();
    }

	private void onStunnedStart()
	{
        BattleScreenController.requestGuiRefresh = true;
    }

	private void onStunnedEnd()
	{
        BattleScreenController.requestGuiRefresh = true;
    }

    private void onRetreat(Vector2 p)
    {
        goToInactive();
    }

    public override void CWUpdate() { }

    public override void CWLateUpdate()
    {
        m_stateMachine.update();
    }

    //-------------------------------------------------------------------------
    private void initStateMachine()
    {
        if (m_stateMachine == null)
        {
            m_stateMachine = new CWStateMachine<StateID>(this);
            m_stateMachine.addState(StateID.Inactive, onEnterInactive);
            m_stateMachine.addState(StateID.Targeting, onEnterTargeting, onUpdateTargeting, onLeaveTargeting);
            m_stateMachine.addState(StateID.Prepare, onEnterPrepare, onUpdatePrepare, onLeavePrepare);
            m_stateMachine.addState(StateID.Shooting, onEnterShooting, onUpdateShooting, onLeaveShooting);
            m_stateMachine.addState(StateID.Ending, onEnterEnding, onUpdateEnding, onLeaveEnding);
            // The machine starts in Inactive until start() is called.
            m_stateMachine.changeState(StateID.Inactive);
        }
    }

    private void onEnterInactive()
    {
    }

    private void onEnterTargeting()
    {
    }

    private void onUpdateTargeting()
    {
    }

    private void onLeaveTargeting()
    {
    }

    private void onEnterPrepare()
    {
        m_counter = 0;
        // The unit stays inactive for the whole ability; goToInactive sets it active again.
        m_unit.isActive = false;
        m_prepareTHUS.play(m_animCtrl, transform);

        // The timed switch to Shooting is cancelled in onLeavePrepare. That stops a kill or
        // retreat during Prepare from starting the shooting late.
        CWInvoke(goToShooting, m_prepareTHUS.getAnimDuration());
    }

	void goToShooting()
	{
        m_stateMachine.changeState(StateID.Shooting);
    }

    private void onUpdatePrepare()
    {
        //calculate rotation vector
        Vector2 targetLoc = (m_targetPos - m_unit.position).normalized;
        Vehicle v = m_unit.gameObject.GetComponent<Vehicle>();
        // Atan2(x, y) measures the angle from the +y axis in degrees. A direction of (1, 0) gives
        // 90, plus the vehicle's offset. A target at the unit's own position gives a zero vector,
        // so Atan2(0, 0) returns 0.
        float newTargetRot = Mathf.Atan2(targetLoc.x, targetLoc.y) * 180 / Mathf.PI + v.m_rotationOffset;
        // Turns along the shortest arc by at most m_rotSpeed * deltaTime degrees per frame. At 360
        // degrees per second and a 0.02 s frame, that is 7.2 degrees.
        float rotationValue =  Mathf.MoveTowardsAngle(transform.eulerAngles.y, newTargetRot, m_rotSpeed * GameController.deltaTime);
        transform.eulerAngles = new Vector3(transform.eulerAngles.x, rotationValue, transform.eulerAngles.z);
    }

    private void onLeavePrepare()
    {
        CWCancelInvoke(goToShooting);
        m_prepareTHUS.stop(m_animCtrl);
    }

    private void onEnterShooting()
    {
        Unit hero = BattleController.instance.m_hero;
        // This deactivates the battle's hero unit, read from BattleController, not this
        // controller's m_unit.
        hero.isActive = false;

        Singleton<StoryController>.instance.onHeroStartRockets();

        m_shootingTHUS.play(m_animCtrl, transform);
    }

    private void onUpdateShooting()
    {
    }

    private void onLeaveShooting()
    {
        m_shootingTHUS.stop(m_animCtrl);
    }

    private void onEnterEnding()
    {
        m_endingTHUS.play(m_animCtrl, transform);

        // Ending leaves on its own once its animation length has passed.
        CWInvoke(goToInactive, m_endingTHUS.getAnimDuration());

        if (Singleton<StoryController>.instance.isInTutorialMode())
        {
            Singleton<StoryController>.instance.onHeroShotRockets();
        }
    }

	private void goToInactive()
	{
        m_stateMachine.changeState(StateID.Inactive);
        // Runs after the state change, so onLeave of the previous state has already stopped its
        // animation.
        m_unit.isActive = true;
    }

    private void onUpdateEnding()
    {
    }

    private void onLeaveEnding()
    {
        m_endingTHUS.stop(m_animCtrl);
        // Cancels the pending goToInactive so an earlier exit from Ending does not trigger it
        // again later.
        CWCancelInvoke(goToInactive);
    }

    private void onEnterDisabled()
    {
        m_unit.isActive = true;
    }

    public void onDeactivated()
    {
    }

    public void onActivated()
    {
    }

    public void onHeroShotAnimEvent(int side)
    {
        // Each axis gets an independent random offset in [-m_range, m_range] from the target.
        float randx = CWRandom.Range(-m_range, m_range) + m_targetPos.x;
        float randy = CWRandom.Range(-m_range, m_range) + m_targetPos.y;

        // The 2D target's y becomes world z, at height 0.
        launchRocket(m_startTrans[side].position , new Vector3(randx, 0, randy));

        m_counter++;

        // With 12 rockets, the twelfth event switches to Ending.
        if(m_counter >= m_rocketCount)
        {
            m_stateMachine.changeState(StateID.Ending);
        }
    }


    private void  launchRocket(Vector3 startPos, Vector3 targetPos)
    {
        // Each rocket is a new copy of the template that initProjectile created and parented under
        // this object.
        Projectile proj = Instantiate<Projectile>(m_projectile);
        proj.initialize(startPos, targetPos);
    }

    public void start(Vector2 targetPos)
    {

        // Each start call asks the factory for a new template object.
        initProjectile();
        m_targetPos = targetPos;

        m_stateMachine.changeState(StateID.Prepare);
    }

    //-------------------------------------------------------------------------
    private void initProjectile()
    {
        
        GameObject go = Singleton<CWFactory>.instance.create("T_Hero_ability_projectile");
        if (go != null)
        {
            go.SetActive(false);
            go.transform.SetParent(transform, false);

            m_projectile = go.GetComponent<Projectile>();

            // Copies the configured damage to the template, which has a default of -1, so every
            // rocket cloned from it carries that damage.
            m_projectile.m_damage = m_projDamage;
        }
    }
}
