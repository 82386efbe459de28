/*
 * Drives a Unity object along a 2D path on the ground plane, mapping Vector2 x and y onto world x
 * and z. setDestination asks Pathfinder.instance for a route and passes setPath as the callback
 * that stores it. Each CWLateUpdate then steers toward the first remaining waypoint with seek or
 * arrive forces, clamps the speed, pushes away from nearby registered agents and moves the
 * transform. Waypoints are dropped as they are reached or skipped by line-of-sight checks, and
 * stop, onArrived and onInvalid clear the state before raising the callback and events. Every
 * enabled agent sits in one static list that lookAhead reads for local avoidance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[AddComponentMenu("CW/Pathfinder/Agent")]
public class PathfinderAgent : CWUpdatable
{
    /// <summary>
    /// Upper bound on the length of each steering vector, applied in seek and arrive before it is
    /// divided by m_mass.
    /// </summary>
    const float kMaxForce = 100;

    public float m_maxSpeed = 3.5f;
    /// <summary>
    /// Working copies of the public speed limits, reset from m_maxSpeed and m_rotationSpeed in
    /// OnEnable.
    /// </summary>
    protected float m_curMaxSpeed = 3.5f;
    protected float m_curRotationSpeed = 300;
    /// <summary>
    /// Ramp factor kept in 0..1 by Clamp01; it scales velocity while the agent is outside the
    /// slowing distance.
    /// </summary>
    float m_curAacceleration;
    /// <summary>
    /// Each frame's steering force is divided by this, so a larger mass changes velocity more
    /// slowly.
    /// </summary>
    public float m_mass = 20;

    public float m_stoppingDistance = 0.1f;
    public float m_slowingDistance = 1;

    public float m_accelerationRate = 2;
    public float m_decelerationRate = 2;
    public float m_rotationSpeed = 350;
    public float m_turningSpeed = 1;

    public float m_size = 1.0f;
    public bool m_rotateTransform;
    public float m_localAvoidanceRadius;
    public float m_lookAheadDistance = 1;

    Vector2 m_velocity = Vector2.zero;

    List<Vector2> m_activePath = new List<Vector2>();

    Vector2 m_primeGoal = Vector2.zero;

    public bool m_doRepath;
    public bool m_restrictToValidAreas;
    public bool m_findCloserPointIfInvalid = false;
    public float m_rotationOffset = 0;
    public float m_obstacleAvoidanceOffset = 0;
    /// <summary>
    /// Count of path requests sent to Pathfinder and not yet answered; setPath decrements it and
    /// stop resets it to zero.
    /// </summary>
    int m_requests;

    /// <summary>
    /// Shared by all agents: OnEnable adds each one and OnDisable removes it, and lookAhead walks
    /// it for avoidance.
    /// </summary>
    static List<PathfinderAgent> m_agents = new List<PathfinderAgent>();

    bool m_isEnabled = true;

    public bool m_debugPath = true;

    Transform m_transform;

    public Vector2 velocity
    {
        get
        {
            return m_velocity;
        }
    }

    public bool isEnabled
    {
        get { return m_isEnabled; }
        set
        {
            m_isEnabled = value;
        }
    }

    public bool isInMove() { return false; }

    /// <summary>
    /// Reading drops the world y; writing sets world y to 0, so any height on the transform is
    /// lost.
    /// </summary>
    public Vector2 position
    {
        get
        {
            return new Vector2(m_transform.position.x, m_transform.position.z);
        }
        set
        {
            m_transform.position = new Vector3(value.x, 0, value.y);
        }
    }

    public List<Vector2> activePath
    {
        get { return m_activePath; }
        // Stores the given list itself, not a copy, and removes its first element, so the caller's
        // list is changed too.
        set
        {
            m_activePath = value;

            if (m_activePath.Count > 0)
                m_activePath.RemoveAt(0);
        }
    }

    public Vector2 primeGoal
    {
        get { return m_primeGoal; }
        set { m_primeGoal = value; }
    }

    public bool pathPending
    {
        get
        {
            return m_requests > 0;
        }
    }

    public bool hasPath
    {
        get { return activePath.Count > 0; }
    }

    public Vector2 nextPoint
    {
        get
        {
            if (hasPath)
                return activePath[0];
            else
                return position;
        }
    }

    /// <summary>
    /// Adds the distance to the first waypoint and the length of each segment after it; for
    /// example, position (0,0) with path [(3,0),(3,4)] gives 3 + 4, and the last index adds 0.
    /// </summary>
    public float remainingDistance
    {
        get
        {
            if (!hasPath)
                return 0;
            else
            {
                float dist = Vector2.Distance(position, activePath[0]);

                for (int i = 0; i < activePath.Count; i++)
                {
                    dist += Vector2.Distance(activePath[i], activePath[i == activePath.Count - 1 ? i : i + 1]);
                }

                return dist;
            }
        }
    }

    public Vector2 movingDirection
    {
        get { return hasPath ? m_velocity.normalized : Vector2.zero; }
    }

    public float currentSpeed
    {
        get
        {
            return m_velocity.magnitude;
        }
    }

    public event Action m_onNavigationStarted;
    public event Action m_onDestinationReached;
    public event Action m_onDestinationInvalid;
    public event Action<Vector2> m_onNavigationPointReached;

    event Action<bool> m_onReached;

    /// <summary>
    /// Changes both the configured and the working limit, so the new speed also survives the next
    /// OnEnable.
    /// </summary>
    public void setMaxSpeed(float speed)
    {
        m_maxSpeed = speed;
        m_curMaxSpeed = speed;
    }

    void OnEnable()
    {
        m_curMaxSpeed = m_maxSpeed;
        m_curRotationSpeed = m_rotationSpeed;
        m_agents.Add(this);
        m_readyToUpdate = true;
    }

    public override void OnDisable()
    {
        base.OnDisable();
        m_agents.Remove(this);
    }

    public override void Awake()
    {
        base.Awake();
        m_transform = transform;
    }

    /// <summary>
    /// Returns true when a request is sent or the goal is handled at once, and false when
    /// Pathfinder is missing or an invalid goal is not redirected.
    /// </summary>
    public virtual bool setDestination(Vector2 goal, Action<bool> callback = null)
    {
        if (Pathfinder.instance == null)
        {
            Debug.LogError("no CWPathfinder");
            return false;
        }

        //if already in move
        if ((goal - primeGoal).sqrMagnitude < Mathf.Epsilon)
        {
            return true;
        }

        m_onReached = callback;

        primeGoal = goal;

        //if destintaion point is in already near
        if ((goal - position).sqrMagnitude < m_stoppingDistance)
        {
            onArrived();
            return true;
        }

        //if destination point is in invalid space
        if (!Pathfinder.instance.isPointValid(goal, false))
        {
            if (m_findCloserPointIfInvalid)
            {
                // Retries with the nearest edge point and the same callback, so the callback fires
                // for the substitute goal.
                setDestination(Pathfinder.instance.getCloserEdgePoint(goal), callback);
                return true;
            }
            else
                onInvalid();

            return false;
        }

        //if already in pathfinding request
        if (m_requests > 0)
            return true;

        m_requests++;

        Unit agent = GetComponent<Unit>();

        //request path from pathfinder
        Pathfinder.instance.findPath(position, goal, setPath, m_obstacleAvoidanceOffset, agent == null ? -1 : agent.m_index);

        return true;
    }

    public virtual void stop()
    {
        activePath.Clear();
        m_velocity = Vector2.zero;
        m_requests = 0;
        primeGoal = position;
    }

    public virtual void setPath(Vector2[] path, bool success)
    {
        // Answers that arrive after stop has zeroed m_requests are ignored.
        if (m_requests == 0)
            return;

        m_requests--;

        if (!success || path.Length == 0)
        {
            onInvalid();
            return;
        }

        //the path to a goal that a newer destination replaced: find the way to the new goal
        if (path[path.Length - 1] != primeGoal)
        {
            repath();
            return;
        }

        // Goes through the activePath setter, which removes the path's first point.
        activePath = path.ToList<Vector2>();

        if (m_onNavigationStarted != null)
            m_onNavigationStarted();
    }

    public override void CWUpdate()
    {
    }

    /// <summary>
    /// Steering and movement run here, once per late update, scaled by GameController.deltaTime.
    /// </summary>
    public override void CWLateUpdate()
    {
        if (Pathfinder.instance == null || !isEnabled)
            return;

        if (!hasPath)
        {
           restrict();
            return;
        }

        if (remainingDistance < m_slowingDistance)
        {
            m_curAacceleration = 0;
            m_velocity += arrive(nextPoint) / m_mass;
        }
        else
        {
            m_velocity += seek(nextPoint) / m_mass;

            // Example: with an acceleration rate of 2 and deltaTime 0.1, the factor grows by 0.2
            // each frame and reaches full speed after five frames.
            m_curAacceleration += m_accelerationRate * GameController.deltaTime;
            m_curAacceleration = Mathf.Clamp01(m_curAacceleration);
            m_velocity *= m_curAacceleration;
        }

        if (remainingDistance < m_slowingDistance)
            m_velocity += arrive(nextPoint) / m_mass;
        else
            m_velocity += seek(nextPoint) / m_mass;

        // Caps speed at m_curMaxSpeed before lookAhead adds its avoidance push.
        m_velocity = truncate(m_velocity, m_curMaxSpeed);

        lookAhead();

        position += m_velocity * GameController.deltaTime;

        restrict();

        if (m_rotateTransform)
        {
            // Atan2(x, y) gives a heading in degrees measured from the +y axis, which is world +z,
            // matching Unity's yaw around y.
            float newTargetRotation = Mathf.Atan2(movingDirection.x, movingDirection.y) * 180 / Mathf.PI + m_rotationOffset;
            float maxRotationAngle = m_curRotationSpeed * GameController.deltaTime;
            float rotation = Mathf.MoveTowardsAngle(transform.eulerAngles.y, newTargetRotation, maxRotationAngle);

            transform.eulerAngles = new Vector3(transform.eulerAngles.x, rotation, transform.eulerAngles.z);
        }

        if (m_doRepath)
        {
            // This check uses the negated avoidance offset, while the waypoint-skipping checks
            // below use it unchanged.
            if (!Pathfinder.instance.checkLOS(position, nextPoint, -m_obstacleAvoidanceOffset))
                repath();

            if (!hasPath)
            {
                onArrived();
                return;
            }
        }

        // The final waypoint uses m_stoppingDistance; intermediate ones use the fixed 0.05
        // threshold against the squared distance.
        float checkDist = activePath[activePath.Count - 1] == nextPoint ? m_stoppingDistance : 0.05f;

        if ((position - nextPoint).sqrMagnitude <= checkDist)
        {
            activePath.RemoveAt(0);

            if (!hasPath)
            {
                onArrived();
                return;
            }

            if (m_doRepath)
                repath();

            if (m_onNavigationPointReached != null)
                m_onNavigationPointReached(position);
        }

        // When the second waypoint is directly visible, the first is skipped; otherwise the first
        // is pulled toward the second if that point is visible.
        if (activePath.Count > 1)
        {
            if (Pathfinder.instance.checkLOS(position, activePath[1], m_obstacleAvoidanceOffset))
            {
                activePath.RemoveAt(0);

                if (m_onNavigationPointReached != null)
                    m_onNavigationPointReached(position);
            }
            else
            {
                // Example: waypoints (0,0) and (4,0) give a shortcut point of (1,0), a quarter of
                // the way along the segment.
                Vector2 shortcutPoint = activePath[0] + (activePath[1] - activePath[0]) / 4f;

                if (Pathfinder.instance.checkLOS(position, shortcutPoint, m_obstacleAvoidanceOffset))
                    activePath[0] = shortcutPoint;
            }
        }
    }

    /// <summary>
    /// Asks for a new route from the current position to primeGoal unless a request is already
    /// pending; the answer comes back through setPath.
    /// </summary>
    void repath()
    {
        if (m_requests > 0)
            return;

        m_requests++;

        Unit agent = GetComponent<Unit>();

        //request path from pathfinder
        Pathfinder.instance.findPath(position, primeGoal, setPath, m_obstacleAvoidanceOffset, agent == null ? -1 : agent.m_index);
    }

    /// <summary>
    /// stop runs first, so handlers see an agent with no path and primeGoal equal to its position.
    /// </summary>
    protected virtual void onArrived()
    {
        stop();

        if (m_onReached != null)
            m_onReached(true);

        if(m_onDestinationReached != null)
            m_onDestinationReached();
    }

    void onInvalid()
    {
        stop();

        if (m_onReached != null)
            m_onReached(false);

        if (m_onDestinationInvalid != null)
            m_onDestinationInvalid();
    }

    /// <summary>
    /// Returns the change needed to go from the current velocity to full speed toward pos,
    /// truncated to kMaxForce and scaled by m_turningSpeed.
    /// </summary>
    Vector2 seek(Vector2 pos)
    {
        Vector2 desired = (pos - position).normalized * m_curMaxSpeed;
        Vector2 steer = desired - m_velocity;

        steer = truncate(steer, kMaxForce);
        steer *= m_turningSpeed;

        return steer;
    }

    Vector2 arrive(Vector2 pos)
    {
        Vector2 toDest = pos - position;

        float dist = toDest.magnitude;

        if (dist > 0)
        {
            // Desired speed shrinks in proportion to distance; with a deceleration rate of 2, the
            // divisor is 0.6, so 0.3 units away gives 0.5, and a limit of 3.5 is reached at 2.1
            // units.
            float rampedSpeed = dist / (m_decelerationRate  * 0.3f);
            rampedSpeed = Mathf.Min(rampedSpeed, m_curMaxSpeed);

            toDest *= rampedSpeed / dist;
        }

        Vector2 steer = toDest - m_velocity;

        steer = truncate(steer, kMaxForce);
        // The turning factor is at least 2.5 here, so braking near the goal reacts faster than
        // seeking.
        steer *= Mathf.Max(m_turningSpeed, 2.5f);

        return steer;
    }

    void lookAhead()
    {
        if (m_lookAheadDistance <= 0 || m_maxSpeed <= 0)
            return;

        // Probe length grows with speed: at half of m_curMaxSpeed with a look-ahead distance of 1,
        // the probe point is 0.5 units ahead.
        float lookAheadRatio = Mathf.Lerp(0, m_lookAheadDistance, m_velocity.magnitude / m_curMaxSpeed);

        Vector2 targetPosition = position + m_velocity.normalized * lookAheadRatio;

        Debug.DrawLine(new Vector3(position.x, 0, position.y), new Vector3(targetPosition.x, 0, targetPosition.y), Color.blue);

        if (m_localAvoidanceRadius > 0)
        {
            for (int i = 0; i < m_agents.Count; i++)
            {
                PathfinderAgent pfAgent = m_agents[i];

                if (pfAgent == this || pfAgent.m_localAvoidanceRadius <= 0)
                    continue;

                float unitRadius = pfAgent.m_localAvoidanceRadius + m_localAvoidanceRadius;

                float dist = (targetPosition - pfAgent.position).magnitude;

                // The push has the length of the combined radii and points from the other agent to
                // the probe point.
                Vector2 avoidVector = (targetPosition - pfAgent.position).normalized * (unitRadius);

                // Lerp clamps its factor, so the push is full at distance 0 and zero at or beyond
                // the combined radius; radii 0.5 and 0.5 at distance 0.25 give 0.75.
                Vector3 lerpedAvoid = Vector3.Lerp(avoidVector, Vector3.zero, dist / (unitRadius));

                m_velocity += new Vector2(lerpedAvoid.x, lerpedAvoid.y);

                Debug.DrawLine(new Vector3(pfAgent.position.x, 0, pfAgent.position.y), new Vector3((pfAgent.position + avoidVector).x, 0, (pfAgent.position + avoidVector).y), new Color(1, 0, 0, 0.7f));
            }
        }
    }

    void restrict()
    {
        if (!m_restrictToValidAreas) return;

        //restrict to playfield
        if (!Pathfinder.instance.isPointValid(position, false))
        {
            position = Pathfinder.instance.getCloserEdgePoint(position);
        }
    }

    /// <summary>
    /// Clamps the vector's length to max; a max of zero or less yields a zero vector.
    /// </summary>
    Vector2 truncate(Vector2 vec, float max)
    {
        if (max <= 0)
            vec.Set(0, 0);

        if (vec.magnitude > max)
        {
            vec.Normalize();
            vec *= max;
        }

        return vec;
    }

    /// <summary>
    /// Draws the avoidance radius and, when m_debugPath is set, the route from the agent through
    /// each waypoint one unit above the ground.
    /// </summary>
    public virtual void OnDrawGizmos()
    {
        Gizmos.color = new Color(1, 1, 1, 0.6f);
        Gizmos.DrawWireSphere(transform.position, m_localAvoidanceRadius);

        if (!hasPath)
            return;

        if (m_debugPath)
        {
            Gizmos.color = new Color(1, 1, 1, 1);
            Gizmos.DrawLine(new Vector3(position.x, 1, position.y), new Vector3(activePath[0].x, 1, activePath[0].y));

            for (int i = 0; i < activePath.Count; i++)
            {
                Gizmos.DrawLine(new Vector3(activePath[i].x, 1, activePath[i].y), new Vector3(activePath[i == activePath.Count - 1 ? i : i + 1].x, 1, activePath[i == activePath.Count - 1 ? i : i + 1].y));
            }
        }
    }
}
