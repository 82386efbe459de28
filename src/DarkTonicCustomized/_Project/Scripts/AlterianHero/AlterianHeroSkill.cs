/*
 * Turns the hero toward a target and then sends out an expanding healing shockwave. activate
 * records the target, disables the unit, computes the facing angle and starts the skill animation.
 * CWUpdate eases the rotation each frame. When the animation event calls onShotHeroSkill, the wave
 * starts. From then on, CWUpdate grows the wave radius and heals units inside the ring swept that
 * frame. Once m_MaxTime has passed since activate, CWUpdate re-enables the unit and stops both the
 * wave and the rotation.
 */
using UnityEngine;
using DarkTonic.MasterAudio;
using System;


[AddComponentMenu("CW/Skills/Alterian Hero Skill")]

[Serializable]
public class AlterianHeroSkill : Skill
{
    /// <summary>
    /// Degrees compared against transform.right: a unit is healed when its direction lies within
    /// this angle of transform.right, so 120 covers every direction except a 120-degree wedge
    /// around -right.
    /// </summary>
    public float m_Angle = 120;
    public float m_ShockWaveStartSpeed = 300;
    public float m_ShockWaveEndSpeed = 100;
    public float m_ShockWaveSpeedDamp = 0.98f;
    /// <summary>
    /// Seconds counted from activate, not from the animation event, so a late event shortens the
    /// wave.
    /// </summary>
    public float m_MaxTime = 5;
    public float m_HealingHP = 5000;

    private float m_timerCountDown;
    private bool m_needUpdateRot; 
    [HideInInspector]
    public float m_targetRot;

    float timer;
    float speed;
    float dist;
    bool m_isActive;
    Unit m_unit;
    Vehicle m_vehicle;
    Animation m_skillAnimCtrl;
    Vector3   m_targetPos3;
    Vector2   m_targetPos;

    public override void Awake()
    {
        base.Awake();
        m_unit = GetComponent<Unit>();
        m_vehicle = GetComponent<Vehicle>();
        m_unit.m_onKilled += onKilled;
        m_unit.m_onStunnedStart += onStunnedStart;
        m_unit.m_onStunnedEnd += onStunnedEnd;
        m_skillAnimCtrl = GetComponent<Animation>();
    }

    void onStunnedStart()
    {
        BattleScreenController.requestGuiRefresh = true;
    }

    void onStunnedEnd()
    {
        BattleScreenController.requestGuiRefresh = true;
    }

    void onKilled()
    {
    }

    /// <summary>
    /// Handle Anim event: Shot Hero Skill
    /// </summary>
    /// <param name="val"></param>
    public void onShotHeroSkill(int val)
    {
        dist = 0;
        m_isActive = true;

        playFX(transform, false);

        // Snaps the rotation at fire time instead of easing, so the cone test uses this
        // orientation.
        setRot(new Vector3(0, m_targetRot + 90, 0));

        playSound(transform, true);


    }
    private void updateRot()
    {
        float newRotY = Mathf.MoveTowardsAngle(transform.eulerAngles.y, m_targetRot, 350.0f * GameController.deltaTime);
        transform.eulerAngles = new Vector3(transform.eulerAngles.x, newRotY, transform.eulerAngles.z);
    }

    public void activate(Vector2 targetPos)
    {
        m_targetPos = targetPos;
        m_needUpdateRot = true;
        timer = 0;
        m_unit.isActive = false;
        m_targetPos3 = new Vector3(targetPos.x, 0, targetPos.y);
        speed = m_ShockWaveStartSpeed;
        // The clip reaches onShotHeroSkill through this delegate, so until the event fires only
        // the rotation easing runs.
        m_onAnimEvent = onShotHeroSkill;

        Vector2 direction = (m_targetPos - m_unit.position).normalized;
        Vehicle vehicle = m_unit.gameObject.GetComponent<Vehicle>();
        // Atan2(x, y) measures the heading from the 2D +Y axis (world Z); for example, direction
        // (1, 0) gives 90 degrees before the vehicle's offset is added.
        m_targetRot = Mathf.Atan2(direction.x, direction.y) * (180f) / Mathf.PI + vehicle.m_rotationOffset;
        playAnim(m_skillAnimCtrl);
    }

    //--------------------------------------------------------------------------------
    public override void CWUpdate()
    {
        if(m_needUpdateRot)
            updateRot();
        base.CWUpdate();
        if(!m_isActive)
        return;
        BattleController battleController = BasicSingleton<BattleController>.instance;
        float dt = GameController.deltaTime;


        // The previous and new radius bound the ring swept this frame, so each unit is healed at
        // most once as the wave passes it.
        float prevDist = dist;

        timer += dt;

        dist += dt * speed;

        // At dt = 1/30, damp is 0.98; speed 300 moves 2% toward 100, giving 296, while dist grows
        // by 10.
        float damp = Mathf.Pow(m_ShockWaveSpeedDamp, 1.0f / (dt * 30.0f));
        speed += (1 - damp) * (m_ShockWaveEndSpeed - speed);

        float cosf = Mathf.Cos(Mathf.Deg2Rad * m_Angle);

        if (timer < m_MaxTime)
        {
            var unitCount = battleController.activeUnitCount;
            for (int i = 0; i < unitCount; ++i)
            {
                Unit unit = battleController.getActiveUnit(i);
                Vector3 dir = unit.transform.position - battleController.m_hero.transform.position;
                dir.y = 0;
                // This local shadows the field; this.dist below is the wave's outer radius,
                // measured from the battle hero's position.
                float dist = dir.magnitude;
                if (dist > prevDist && dist < this.dist)
                {
                    dir.Normalize();
                    float angle = Vector3.Dot(dir, transform.right);
                    if (cosf < angle)
                    {
                        unit.heal(m_HealingHP);
                    }
                }
            }
        }
        else
        {
            // Hands control back to the unit and stops both the rotation and the wave until the
            // next activate.
            m_unit.isActive = true;
            m_isActive = false;
            m_needUpdateRot = false;
        }
    }
}
