/*
 * Drives one fired shot from launch to impact and picks which killables it damages. One of the
 * initialize overloads must run after Awake: Awake loads the optional FX state components, and
 * initialize sets the start and target, the per-type timers and the velocity, and sets
 * m_readyToUpdate. Each CWUpdate then moves or times the shot according to m_type. When it arrives
 * or its timer runs out, onHit calls castDamage, which calls Killable.onHit on every victim it
 * finds. Non-trace shots are then torn down through kill or delayedKill, and the m_destroyed flag
 * stops any further updates or hits.
 */
using UnityEngine;
using System.Collections.Generic;

public class Projectile : CWGameObject, ISheetLoadable
{
    [HideInInspector]
    public Weapon                   m_owner;
    private bool                    m_destroyed;
    /// <summary>
    /// Countdown whose meaning depends on m_type: the time until the next trace hit, the flight
    /// time left for bullets, or the expansion time left for waves.
    /// </summary>
    private float                   m_timeLeft;
    /// <summary>
    /// Elapsed flight time of a ballistic shot, advanced by deltaTime scaled by m_timeMult and used
    /// as t in the parabola.
    /// </summary>
    private float                   m_time;
    private Animation               m_animCtrl;
    protected ProjectileState       m_impactState;
    protected ProjectileState       m_traceState;
    protected ProjectileState       m_explodeState;
    protected Transform             m_targetTrans;
    protected Transform             m_startTrans;


    //
    //--------------------------------------------------------------------
    // Attributes
    //--------------------------------------------------------------------

    public enum Type
    {
        Trace       = 0,
        Bullet,
        Ballistic,
        Electric,
        Wave,
        LAST
    };

    public enum DamageScope
    {
        Point       = 0,
        Area,
        Line,
        Beam,
        LAST
    }

    public enum DamageType
    {
        Single      = 0,
        OverTime,
        Deferred,
        LAST,
    }

    public enum ImpactType
    {
        Flame = 0,
        Electric,
    }


    public DamageScope              m_damageScope       = DamageScope.Point;
    public DamageType               m_damageType        = DamageType.Single;
    public ImpactType               m_impactType        = ImpactType.Flame;

    [LoadFromSheet("Damage")]
    public float                    m_damage;
    public float                    m_maxDamage;
    [LoadFromSheet("Stun Time")]
    public float                    m_stunTime          = 0f;
    [LoadFromSheet("Push Power")]
    public float                    m_pushPower         = 0f;
    public float                    m_timeToExplode     = 0f;
    public Projectile               m_explodeProjectile = null;
    [LoadFromSheet("Num Projectiles")]
    public int                      m_numExplodeProj    = 0;
    public float                    m_shakePower        = 0;

    public float                    m_damagePercentageMult  = 0;


    //--------------------------------------------------------------------
    [LoadFromSheet("Damage Area")]
    public float                m_damageArea                = 1;        // Range of influence the blast has on hit
    [LoadFromSheet("Projectile Speed")]
    public float                m_speed                     = 10;
    [LoadFromSheet("Life Span")]
    public float                m_maxLifeSpan               = 3;
    /// <summary>
    /// For default-type shots this is overwritten in initialize with the travel time to the target;
    /// ballistic shots copy it into m_timeLeft.
    /// </summary>
    private float               m_lifeSpan                  = 3;
    public float                m_initialSpeed              = 100;       // (only for Ballistic)
    public Vector3              m_gravity                   = new Vector3(0f, -9.81f, 0f);
    [LoadFromSheet("Damage Mult On Mech")]
    public float                m_damageMultOntMech     = 1f;
    public float                m_traceFxTime               = 0f;
    public bool                 m_ballisticHump             = true;
    public Type                 m_type                 = Type.Bullet;

    /// <summary>
    /// Number of hits delivered since launch or since the last retarget; it sets the exponent of
    /// the damage growth in getHPDamage.
    /// </summary>
    private int                 m_hitCount              = 0;
    private WaveFX              m_waveFX;
    /// <summary>
    /// Current radius of the expanding wave ring. Each frame only units between the old and the new
    /// radius are hit, so each unit is struck once as the ring passes.
    /// </summary>
    private float               m_waveDist  = 0f;
    public float                m_waveArc   = 90;

    public float                m_ballisticTrajectoryScale = 1f;
    public float                m_timeMult                = 1f;
    public float                m_explosionOffsetMult = 1f;

    public bool                 m_friendlyFire = true;


    //
    //--------------------------------------------------------------------
    // Misc
    //--------------------------------------------------------------------

    [HideInInspector]
    public Vector3              m_startPos  = new Vector3();
    [HideInInspector]
    public Vector3              m_targetPos = new Vector3();
    [HideInInspector]
    public Vector3              m_direction = new Vector3();

    /// <summary>
    /// A positive value schedules kill this many seconds after initialize, whatever else the shot
    /// is doing.
    /// </summary>
    public float                    m_killTime      = -1;
    private Vector3                 m_velocity      = new Vector3();
    private Vector3                 m_dir           = new Vector3(0,0,0);


    public System.Action            m_onHit;
    public float                    m_delayedDestroyTime    = 0;
    public GameObject               m_vfxToDetach;


    //--------------------------------------------------------------------
    //--------------------------------------------------------------------
    //--------------------------------------------------------------------

    public Vector3 getHitDirection()
    {
        return transform.forward;
    }

    private Weapon owner{ get{ return m_owner; } }
    private Vector3 velocity{ get{ return m_velocity; } set{ m_velocity = value; } }


    //--------------------------------------------------------------------
    //--------------------------------------------------------------------
    //--------------------------------------------------------------------

    public override void Awake()
    {
        base.Awake();

        m_animCtrl  = GetComponent<Animation>();
        m_waveFX    = GetComponent<WaveFX>();

        loadStates();

        if ( m_waveFX != null )
        {
            m_waveFX.initialize( 10f, m_waveArc, 100 );
            m_waveFX.setRadius( 30 );
        }
    }

    public void lateAwake()
    {
    }

	//--------------------------------------------------------------------
    public float getHPDamage( bool onMech )
    {
        float dmg = m_damage * Mathf.Pow( 1f + m_damagePercentageMult, m_hitCount - 1 );
        if( onMech )
            dmg *= m_damageMultOntMech;

        return m_maxDamage != 1 ? (m_maxDamage > 0 ? Mathf.Min( dmg, m_maxDamage * m_damage ) : dmg) 
                                : (m_maxDamage > 0 ? Mathf.Min( dmg, m_maxDamage ) : dmg) ;
    }

    /// <summary>
    /// Returns the impact point on the XZ plane, with x in x and z in y. For trace shots that have
    /// a target transform and an owner, the point lies along the owner's aim direction at the
    /// current target distance, not exactly on the target.
    /// </summary>
    public Vector2 hitPos()
    {
        if( m_type == Type.Trace )
        {
            if( m_targetTrans!=null && m_owner!=null )
            {
                Vector2 owner   = new Vector2( m_startPos.x, m_startPos.z );
                Vector2 target  = new Vector2( m_targetTrans.position.x, m_targetTrans.position.z );
                float dist      = (target-owner).magnitude;
                // The shot vector starts along local +Y with the target distance as its length,
                // then is rotated by the owner's aim angle and offset to the start position.
                Vector2 hit     = new Vector2( 0, dist );
                MathUtil.rotate( m_owner.m_rotation.x + 180, ref hit );              // Rotate the shooting vector
                hit += owner;

                return hit;
            }
            else
                return new Vector2( m_targetPos.x, m_targetPos.z );
        }

        return position;
    }
    
    //--------------------------------------------------------------------
    public override void CWLateUpdate()
    {
    }

	//--------------------------------------------------------------------

    public override void CWUpdate()
    {
        // Once destroyed the shot does nothing more, even when kill was deferred through
        // delayedKill.
        if( m_destroyed )
            return;

        float  speed        = m_time*1.5f;
        GameController.instance.gcp.onProjectileUpdate();
                
        switch( m_type )
        {
        case Type.Trace:                                                            // Instantenous projection
            {
                // Trace shots are instantaneous beams, so each frame only re-measures the
                // horizontal start-to-end distance to stretch the beam and move the impact FX,
                // which follows moving endpoints.
                Vector2 startPos    = new Vector2();
                Vector2 endPos      = new Vector2();

                if( m_startTrans == null )
                    startPos.Set( m_startPos.x, m_startPos.z );
                else
                    startPos.Set( m_startTrans.position.x, m_startTrans.position.z );

                if( m_targetTrans != null )
                    endPos.Set( m_targetTrans.position.x, m_targetTrans.position.z );
                else
                    endPos.Set( m_targetPos.x, m_targetPos.z );

                float dist = ( endPos - startPos ).magnitude;
            
                TraceProjectileState trace = (TraceProjectileState)m_traceState;

                if( m_traceState != null )
                {
                    m_traceState.setDemoFXLength( dist );
                    if( trace.m_snapToTarget && m_targetTrans!=null )
                        trace.setLookat( m_targetTrans.position );
                }
                
                if( m_impactState != null )
                    m_impactState.setFXPos( new Vector3( 0, 0, dist ) );
                
                // initialize sets m_timeLeft to 0, so the first hit lands on the first update;
                // later hits repeat every 1 / shotPerSec seconds, for example 0.25 s at 4 shots
                // per second.
                if( m_timeLeft <= 0 )
                {
                    onHit();
                    if( m_owner != null ){
                        m_timeLeft = 1f / m_owner.m_shotPerSec;
                    }
                }

                m_timeLeft -= GameController.deltaTime;
                break;
            }
        case Type.Ballistic:
            {
                // Standard projectile motion: start + v*t + 0.5*g*t^2.
                Vector3 newPos  = velocity * m_time + 0.5f * m_gravity * Mathf.Pow( m_time, 2 );
                Vector3 realPos = m_startPos + newPos;

                // Take care of the height if pos is reached 
                // Project the height based on time if the y-goes negative
                float underSquare = velocity.y*velocity.y - 2*m_gravity.y*m_startPos.y;

                if( underSquare >= 0 )
                {
                    float hitTime   = (-velocity.y - Mathf.Sqrt( underSquare )) / m_gravity.y;
                    float timeNorm  = m_time / hitTime;
                    // Height of a straight line that falls from the start height to 0 over
                    // hitTime; only the arc's height above this line is multiplied by
                    // m_ballisticTrajectoryScale, so 0.5 flattens the hump to half while keeping
                    // the end points.
                    float projPosY  = m_startPos.y + timeNorm * -m_startPos.y;
                    
                    realPos.y = ( realPos.y - projPosY ) * m_ballisticTrajectoryScale + projPosY;
                }

                // Calculate the position and make sure the look at it
                Vector3 dir = transform.position - realPos;
                transform.rotation = Quaternion.LookRotation( dir );

                // Check if projectile has already arrived on the target (on the ground)
                if( dir.y > 0 &&  realPos.y < m_targetPos.y )
                {
                    realPos.y = m_targetPos.y;

                    onHit();
                }
                else
                {
                    transform.position = realPos;
                    m_time += GameController.deltaTime * m_timeMult;
                }
            }
            break;
        case Type.Wave:
            {
                float prevRadius    = m_waveDist;
                m_waveDist          += m_speed * GameController.deltaTime;

                m_waveFX.setRadius( m_waveDist );

                // arc projectile - show knockdown effect and give status
                float limit     = Mathf.Cos( Mathf.Deg2Rad * m_waveArc / 2 );

                List<Unit> hitUnits = new List<Unit>();
                foreach( Unit u in BasicSingleton<BattleController>.instance.activeUnits )
                {   
                    // This vector points from the unit to the shot, so its dot product is taken
                    // with -forward to test whether the unit lies in front.
                    Vector3 unitVec = transform.position - u.transform.position;
                    unitVec.y = 0;

                    float unitDist = unitVec.magnitude;
                    if( unitDist > prevRadius && unitDist < m_waveDist )
                    {
                        unitVec.Normalize();
                        float angle = Vector3.Dot( unitVec, -transform.forward );

                        if( limit < angle ){
                            hitUnits.Add( u );
                        }
                    }
                    
                }

                // Hit the units
                foreach( Unit u in hitUnits )
                    u.onHit( this );

                // The wave never calls onHit; when its range time runs out it is simply killed.
                m_timeLeft -= GameController.deltaTime;
                if( m_timeLeft <= 0 )
                    kill();
            }
            break;
        default:
            // Bullet, Electric and any other type move in a straight line. When the timer expires
            // they snap onto the target position, so they always hit exactly there.
            transform.position  += velocity * GameController.deltaTime;
            
            m_timeLeft -= GameController.deltaTime;
            if( m_timeLeft <= 0 ){
                transform.position = m_targetPos;
                onHit();
            }
            break;
        }
    }

	// 
    private Vector3 calcVelocity( Vector3 start, Vector3 end )
    {
        // The direction runs from end toward start, scaled to m_speed.
        return (start - end).normalized * m_speed;
    }
    
    public void setTargetTrans( Transform targetTrans )
    {
        m_targetTrans = targetTrans;
    }

    /// <summary>
    /// Subscribed to the owner weapon's m_onNewTarget. It follows the new target and restarts the
    /// damage growth of getHPDamage; a null target is ignored.
    /// </summary>
    public void onNewTarget( Killable newTarget )
    {
        if( newTarget != null )
        {
            m_targetTrans   = newTarget.transform;
            m_hitCount     = 0;
        }
    }
    
    /// <summary>
    /// Overload for a moving target. It stores the target transform so that the trace beam and
    /// hitPos follow it, and it kills the shot when the owner's mount is killed; then it passes the
    /// target's current position to the main overload.
    /// </summary>
    public void initialize( Transform startTrans, Transform targetTrans, Weapon owner = null )
    {
        if( owner != null )
        {
            m_owner = owner;
            Killable ownerMount = m_owner.mountedOn;
            if( ownerMount != null )
                ownerMount.m_onKilled += onOwnerKilled;
        }
        
        m_targetTrans = targetTrans;
        initialize( startTrans, targetTrans.position, owner );
    }

    /// <summary>
    /// Overload for fire-and-forget shots from a world position: the projectile's own transform
    /// becomes the start and there is no owner.
    /// </summary>
    public void initialize( Vector3 startpos, Vector3 endPos )
    {
        transform.position = startpos;
        initialize( this.transform, endPos, null );
    }

    public void initialize( Transform startTrans, Vector3 targetPos, Weapon owner = null  )
    {
        if( m_killTime > 0 )
            CWInvoke( kill, m_killTime );

        // Battle close kills any shot still in flight; kill and delayedKill remove this handler
        // again.
        BasicSingleton<BattleController>.instance.m_onBattleClose += kill;
        
        Vector3 start       = startTrans.position;
        GameController.instance.gcp.onProjectileStarted( name, start.x, start.y, start.z, targetPos.x, targetPos.y, targetPos.z );

        gameObject.SetActive( true );
        // Inherited flag that, from its name and this timing, lets the per-frame updates start
        // only after setup.
        m_readyToUpdate     = true;

        // Overwrites any owner set by the transform overload with the same or a null value, so the
        // owner passed here wins.
        m_owner             = owner;
        m_targetPos         = targetPos;
        m_startPos          = startTrans.position;
        m_startTrans        = startTrans;

        if( m_owner != null )
            m_owner.m_onNewTarget += onNewTarget;

        if( startTrans == null ) return;

        switch( m_type )
        {
        case Type.Trace:
            {
                m_timeLeft          = 0;
                // The target is flattened to the start height, so the beam length is a horizontal
                // distance.
                m_targetPos.y       = startTrans.position.y;
                Vector3 dest        = m_targetPos - startTrans.position;
                float dist          = dest.magnitude;
                
                TraceProjectileState trace = (TraceProjectileState)m_traceState;
                if( trace != null ){
                    trace.play( m_animCtrl, startTrans, true );
                    trace.setDemoFXLength( dist );
                    if( trace.m_snapToTarget )
                        trace.setLookat( m_targetPos );
                }

                if( m_impactState != null )
                {
                    // With snapping, the impact FX is attached to the beam's own FX transforms;
                    // otherwise it plays from the start transform and is pushed out along z by the
                    // beam length.
                    if( trace != null && trace.m_snapToTarget )
                    {
                        Transform[] demoFXTrans = trace.getDemoFXTransforms();
                        m_impactState.playFX( demoFXTrans, true );
                                    
                    }
                    else
                        m_impactState.play( null, m_startTrans );

                    m_impactState.setFXPos( new Vector3( 0, m_targetPos.y, dist ) );
                }
            }
            break;
        case Type.Ballistic:
            {
                if( m_explodeState != null )
                {
                    ExplodeProjectileState explode = (ExplodeProjectileState)m_explodeState;
                    // The explode state receives the real target before it is shifted below.
                    explode.initialize( this, m_targetPos );
                    
                    // Zero keeps the explode state's own projectile count.
                    if( m_numExplodeProj != 0 )
                        explode.m_numProjectiles = m_numExplodeProj;
                    
                    // The aim point is pushed past the target along the start-to-target line. With
                    // start (0,0,0), target (10,0,0) and the default multiplier 1, the shot aims
                    // at (20,0,0).
                    m_targetPos += ( m_targetPos - startTrans.position ) * m_explosionOffsetMult;
                }

				
                m_timeLeft = m_lifeSpan;
                transform.position = startTrans.position;

                
                Quaternion shootAngle       = new Quaternion();
                // The launch direction comes from the bearing solver for the fixed m_initialSpeed;
                // if it reports the target unreachable, velocity is left unchanged, which is zero
                // for a fresh projectile.
                bool moveable               = MathUtil.calcProjectileBearing( startTrans.position, m_targetPos, m_initialSpeed, out shootAngle, m_ballisticHump );
                if( moveable )
                    velocity = shootAngle * Vector3.forward * m_initialSpeed;
                
                m_time = 0;
                
                break;
            }
        case Type.Wave:
            {
                // Without an owner the wave range defaults to 100, so at speed 10 it expands for
                // 10 s.
                float range = m_owner != null ? m_owner.m_fireRangeMax : 100;

                m_timeLeft  = range / m_speed;
                transform.position = startTrans.position;
                Vector3 diff    = targetPos - startTrans.position;

                float waveDist  = diff.magnitude;
                if( waveDist <= 0 )
                    waveDist = 0.1f;

                // The facing set here defines the forward vector used by the arc test in CWUpdate.
                transform.LookAt( targetPos );
            }
            break;
        default:
            {
                transform.position = startTrans.position;

                // The distance is clamped to at least 0.1 so the travel time is never zero.
                m_lifeSpan          = (targetPos - startTrans.position).magnitude;

                if( m_lifeSpan <= 0 )
                    m_lifeSpan = 0.1f;

                velocity            = (targetPos - startTrans.position).normalized * m_speed;
                m_lifeSpan          = m_lifeSpan/m_speed;

                // With an owner, travel time is measured from the weapon rather than the muzzle,
                // and velocity is scaled so that the muzzle-to-target distance is covered in that
                // time. For a 20 m owner distance, an 18 m muzzle distance and speed 10, the time
                // is 2 s and velocity becomes 9.
                if( m_owner != null )
                {
                    Vector3 ownerPos    = m_owner.transform.position;
                    float ownerdist     = (targetPos-ownerPos).magnitude;
                    
                    if( ownerdist <= 0 )
                        ownerdist = 0.1f;
                    
                    Vector3 ownerDir    = (targetPos-ownerPos).normalized * m_speed;     // uses speed to get the direction calc
                    float ownerTime     = ownerdist/m_speed;
                    float ratio         = m_lifeSpan / ownerTime;

                    m_lifeSpan          = ownerTime;
                    m_velocity          *= ratio;           // anpassen der geschwindigkeit, to reach target in time
                }

                transform.LookAt( targetPos );
                m_timeLeft = m_lifeSpan;
            }
            break;
        }
    }

	//
    public void delayedKill( float delay )
    {
        // The battle-close handler is dropped so only the scheduled kill ends the shot; kill
        // cancels any pending scheduled kill.
        BasicSingleton<BattleController>.instance.m_onBattleClose -= kill;

        CWInvoke( kill, delay );
    }

    //
    public void kill()
    {
        CWCancelInvoke( kill );
        BasicSingleton<BattleController>.instance.m_onBattleClose -= kill;

        m_destroyed     = true;

        // The impact FX is killed and dropped here only for shots that have a trace state;
        // otherwise it is killed further down only when destruction is delayed.
        if( m_traceState != null )
        {
            m_traceState.killFX();
            if( m_impactState != null )
            {
                m_impactState.killFX();
                m_impactState = null;
            }
        }
        if( m_waveFX != null )
            m_waveFX.kill();

        if( m_delayedDestroyTime > 0 && m_impactState != null )
            m_impactState.killFX();

        // The detached VFX is unparented so it outlives this object for 1.5 s.
        if( m_vfxToDetach != null )
        {
            m_vfxToDetach.transform.parent = null;
            Destroy( m_vfxToDetach, 1.5f );
        }

        Destroy( gameObject );
    }

    /// <summary>
    /// Stops the beam and impact FX without destroying the object; the impact FX is stopped only
    /// when a trace state exists.
    /// </summary>
    public void stop()
    {
        if( m_traceState != null )
        {
            m_traceState.stopFX();
            if( m_impactState != null )
                m_impactState.stopFX();
        }
    }


    //--------------------------------------------------------------------
    private void onHit()
    {
        // screenshake
        if( m_shakePower > 0 )   
            BasicSingleton<PlayfieldCameraController>.instance.shaker.startShake( 0.0002f * m_shakePower, 0.0007f * m_shakePower, 0.0004f * m_shakePower );

        if( m_destroyed )
            return;

        castDamage();

        // Trace shots stay alive and keep hitting on their fire-rate timer; every other type hits
        // once and is then destroyed.
        if( m_type != Type.Trace )
        {
            // Start impact fx
            if( m_impactState != null )
                m_impactState.play( m_animCtrl, transform );

            // Destroy projectile
            m_destroyed = true;

            if( m_delayedDestroyTime <= 0 )
                kill();
            else
                delayedKill( m_delayedDestroyTime );
        }

        // Incremented after castDamage, so any damage read during this hit still sees the previous
        // count.
        m_hitCount ++;

        if( m_onHit != null )
            m_onHit();

    }
    
    //--------------------------------------------------------------------
    private TSTATE loadState<TSTATE>() where TSTATE : StateFX
    {
        TSTATE obj = GetComponent<TSTATE>();
        if( obj==null )
            obj = GetComponentInChildren<TSTATE>();

        return ( obj!=null && obj.enabled ) ? obj : default(TSTATE);
    }

    /// <summary>
    /// Gathers victims according to m_damageScope and calls Killable.onHit on each; scopes without
    /// a case, such as Beam, hit nothing.
    /// </summary>
    private void castDamage()
    {
        List<Killable> hitChars = new List<Killable>();

        switch( m_damageScope )
        {
        case DamageScope.Point:         // All Chars in a circle radius
            {
                // A zero area is widened to a 0.5 radius so point hits can still connect.
                float radius = (m_damageArea==0) ? 0.5f : m_damageArea;     // stretch point to 0.5f

                // Weapons not mounted on a building hit the closest building, plus the closest
                // unit when friendly fire is on.
                if( m_owner == null || !m_owner.isMountedOnBuilding )
                {
                    Killable building = BasicSingleton<Playfield>.instance.findClosestBuildingInRadiusByGrid( hitPos(), radius );
                    if( building != null )
                        hitChars.Add( building );

                    if( m_friendlyFire )
                    {
                        Killable unit = BasicSingleton<BattleController>.instance.findKClosestUnitInRadius( hitPos(), radius );
                        if( unit != null )
                            hitChars.Add( unit );
                    }
                }
                else
                {   
                    // A building-mounted weapon hits its own target when that target lies within
                    // the radius of the hit point on the XZ plane; only if it does not is the
                    // closest unit taken instead.
                    if( m_targetTrans != null )
                    {
                        Vector2 targetPos = new Vector2(m_targetTrans.position.x, m_targetTrans.position.z );
                        if( (targetPos-hitPos()).sqrMagnitude < radius*radius )
                        {   
                            Killable target = m_targetTrans.gameObject.GetComponent<Killable>();
                            if( target != null )
                                hitChars.Add( m_targetTrans.gameObject.GetComponent<Killable>() );
                        }
                    }
                
                    if( hitChars.Count == 0 )
                    {
                        Killable unit = BasicSingleton<BattleController>.instance.findKClosestUnitInRadius( hitPos(), radius );
                        if( unit != null )
                            hitChars.Add( unit );
                    }
                }
            }
            break;



        case DamageScope.Area:
            {
                // Area blasts hit every building in range, plus units when friendly fire is on;
                // building-mounted weapons hit only units.
                if( m_owner == null || !m_owner.isMountedOnBuilding )
                {
                    hitChars = BasicSingleton<Playfield>.instance.findKillableBuildingsInRadiusByGrid( hitPos(), m_damageArea );
                    if( m_friendlyFire )  
                        hitChars.AddRange( BasicSingleton<BattleController>.instance.findKillableUnitsInRadius( hitPos(), m_damageArea ) );
                }
                else
                    hitChars = BasicSingleton<BattleController>.instance.findKillableUnitsInRadius( hitPos(), m_damageArea );
            }
            break;
        case DamageScope.Line:              // for beams
            {
                // The line runs from the start position along the owner's aim for its full fire
                // range, with m_damageArea as its width; without an owner nothing is hit.
                if( m_owner != null )
                {
                    Vector2 owner   = new Vector2( m_startPos.x, m_startPos.z );
                    Vector2 end     = new Vector2( 0, m_owner.m_fireRangeMax );
                    MathUtil.rotate( m_owner.m_rotation.x + 180, ref end );              // Rotate the shooting vector
                    end += owner;

                    hitChars = BasicSingleton<BattleController>.instance.findKillableUnitsInLine( owner, end, m_damageArea );
                }
            }
            break;
        }


        // cast the hit chars a hit
        if( hitChars != null )
            foreach( Killable c in hitChars )
                if( c != null ){
                    c.onHit( this );
                }
    }

    //
    //--------------------------------------------------------------------
    public void onOwnerKilled()
    {
        m_owner = null;

        if( m_destroyed )
            return;

        kill();
    }

    //
    //--------------------------------------------------------------------
    //--------------------------------------------------------------------
    //--------------------------------------------------------------------
    
    // specify states
    private void loadStates()
    {
        m_impactState   = loadState<ImpactProjectileState>();
        m_traceState    = loadState<TraceProjectileState>();
        m_explodeState  = loadState<ExplodeProjectileState>();
    }

	//
    //--------------------------------------------------------------------
    //--------------------------------------------------------------------
    //--------------------------------------------------------------------

    private void OnDrawGizmos()
    {
        if( m_type == Type.Trace && m_owner != null )
        {
            Vector2 owner   = new Vector2( m_startTrans.position.x, m_startTrans.position.z );
            Vector2 end     = new Vector2( 0, m_owner.m_fireRangeMax );
            MathUtil.rotate( m_owner.m_rotation.x + 180, ref end );              // Rotate the shooting vector
            end += owner;

            // draw startfire bearing
            Color col = new Color(1,1,1,1);
            Debug.DrawLine( new Vector3(owner.x, m_startTrans.position.y,owner.y), new Vector3(end.x, m_startTrans.position.y, end.y), col );
        }

        // hit area
        GizmosExtra.GizmosDrawCircle( new Vector3( m_targetPos.x, 0 , m_targetPos.z), Vector3.up, m_damageArea );
    }
}
