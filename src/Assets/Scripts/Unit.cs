/*
 * Runs a single battlefield unit, built on Killable and a required Vehicle. Orders arrive as a
 * target occupiable plus building, a free target position, or a return to the deploy point, and
 * each order raises an event that listeners act on. Reaching 0 HP is blocked for units the story
 * controller marks invincible. kill() frees the held target slot, removes the unit from the battle
 * and flags its drop-zone slot. Distance queries use child TargetLocator points when there are
 * any, and the unit's own position otherwise. Each update refreshes the HP bar and takes the
 * shield reduction from any ShieldAbility in range.
 */
using System;
using UnityEngine;


[RequireComponent(typeof(Vehicle))]
public class Unit : Killable
{
    /// <summary>
    /// Shared by every unit; it numbers the units whose object has a TextMesh, in the order they
    /// are enabled.
    /// </summary>
    public static int unitcounter = 0;
    public const int kMaxUnits = 192;

    public bool m_debug = false;

    [LoadFromSheet("DeployCost")]
    public int    m_deployCost;
    public Vector2 targetPos { get { return m_targetPos; } }
    public bool   m_isMechanical;
    public float  m_initialRot;
    Vehicle       m_vehicle;
    public string m_moveToVoice;
    public string m_freeRoamVoice;
    public string m_attackVoice;
    public string m_retreatVoice;
    public string m_deployVoice;
    public PlayfieldOccupiable m_targetOccupiable;
    [HideInInspector]
    public BattleController.PrimaryOrder m_order;
    public int m_index;
    public Vehicle vehicle
    {
        // Loads the component on first use, which also covers access before Awake has run.
        get
        {
            if (m_vehicle == null)
            {
                m_vehicle = GetComponent<Vehicle>();
            }
            return m_vehicle;
        }
    }

    public float m_idleTime = 2.0f;

    public event Action<Vector2> m_onAttackBuuilding;
    public event Action<Vector2> m_onMoveToTarget;
    public event Action<Vector2> m_onRetreat;
    public event Action m_onEval;
    public event Action m_onStartRage;
    public event Action m_onStopRage;
    public BattleTroop Troop
    {
        get { return m_troop;  }
        set
        {
            m_troop = value;
        }
    }
    public bool isStarted
    {
        get{ return m_isStarted; }
        set
        {
            m_isStarted = value;
        }
    }
    private BattleTroop m_troop;

    [HideInInspector]
    public bool m_isKilledInAction = false;
    Vector2     m_targetPos = new Vector2();
    [HideInInspector]
    public Vector2 m_startPos = new Vector2();
    [HideInInspector]
    public Vector2 m_deployPos = new Vector2();
    
    public override bool isMechanical()
    {
        return m_isMechanical;
    }

    TargetLocator[] m_targetLocators;
    GameObject      m_shieldFX;
    public void startRage()
    {
        if(m_onStartRage != null)
        {
            m_onStartRage();
        }
    }

    public void stopRage()
    {
        if(m_onStopRage != null)
        {
            m_onStopRage();
        }
    }
    bool              m_isStarted = false;

    public override void Awake()
    {
        base.Awake();
        m_targetLocators = gameObject.GetComponentsInChildren<TargetLocator>();
        m_vehicle = GetComponent<Vehicle>();
    }

    public override float curHP
    {
        set
        {
            // If damage takes HP to 0 or below for a story-invincible unit, the unit stays at 1
            // HP.
            m_curHP = value;
            if (m_curHP <= 0)
            {
                if (Singleton<StoryController>.instance.isInvincible(this))
                {
                    m_curHP = 1;
                }
            }
        }

        get { return m_curHP;  }
    }

    void setOcc(PlayfieldOccupiable pfo)
    {
        // The previous slot is released before the new one is taken, so a retarget never holds two
        // slots.
        if (m_targetOccupiable != null)
        {
            freeOcc();
        }
        m_targetOccupiable = pfo;
        if(m_targetOccupiable != null)
        {
            m_targetOccupiable.occupy(id);
        }
    }

    public void freeOcc()
    {
        if (m_targetOccupiable != null)
        {
            m_targetOccupiable.free();
        }
    }

    public override void Start()
    {
        base.Start();
        // The HP bar prefab path lives in a static field shared by all Killables; each unit
        // assigns it just before initHPBar runs.
        Killable.m_hpBarPrefabName = "Prefabs/GUI/HP Bar for Units";
        initHPBar();
    }
    public override void kill()
    {
        base.kill();
        freeOcc();
        m_isKilledInAction = true;
        // Only the battle's hero queues the home-base "hero repaired" effect.
        if (BattleController.instance.m_hero == this)
        {
            PrefabSingleton<Player>.instance.addPostponedEffectEvent(new Player.PostponedEffectEvent()
            {
                m_type = Player.PostponedEffectType.HeroDied,
                m_location = Player.PostponedEffectLocation.HomeBase,
                m_soundGroupName = "GUI/Homebase/Hero repaired",
                m_systemMessageTerm = "Home Base/PostponedEffects/Hero repaired"
            }, true);
        }
        BasicSingleton<BattleController>.instance.removeActiveUnit(this, true);
        // Marks the unit's drop-zone slot as retreated on death as well as on retreat.
        Troop.m_dropzoneSlot.unit_retreated = true;
    }
    public void setTarget(PlayfieldOccupiable pfo, Building targetBuilding)
    {
        setOcc(pfo);
        if (m_targetOccupiable != null)
        {
            m_targetOccupiable.occupy(id);
        }
        attack(targetBuilding);
        if (m_onAttackBuuilding != null)
        {
            if (pfo != null)
            {
                m_onAttackBuuilding(pfo.position);
            }
            else
            {
                // Listeners receive the zero vector when no occupiable was given.
                m_onAttackBuuilding(new Vector2(0, 0));
            }
        }
    }
    public void setTarget(Vector2 target)
    {
        // Moving to a free point gives up the held slot; the reference stays set until setOcc
        // replaces it.
        freeOcc();
        m_targetPos = target;
        if (m_onMoveToTarget != null)
        {
            m_onMoveToTarget(target);
        }
    }
    public void moveToDeploy()
    {
        m_targetPos = m_deployPos;
        if (m_onRetreat != null)
        {
            m_onRetreat(m_deployPos);
        }
    }
    public void startEval()
    {
        if(m_onEval != null)
        {
            m_onEval();
        }
        hideHPBar();
        // From this point the unit counts as not alive, so heal() does nothing.
        isAlive = false;
    }

    public override float getSize()
    {
        return m_vehicle.m_size;
    }

    public override float distanceFrom(Vector2 p)
    {
        // Without locators, the base distance is reduced by the vehicle's size and clamped at 0,
        // so the range is measured to the unit's edge.
        if (m_targetLocators == null || m_targetLocators.Length <= 0)
        {
            float d2 = base.distanceFrom(p);
            if (m_vehicle != null)
            {
                d2 -= m_vehicle.m_size;
                d2 = Mathf.Max(0, d2);
            }
            return d2;
        }
        else
        {
            float ret = float.PositiveInfinity;
            foreach (TargetLocator t in m_targetLocators)
            {
                float f2 = t.m_size;
                Vector3 tr = t.transform.position;
                Vector2 tp = new Vector2(tr.x, tr.z);
                // Distance to each locator's edge: a center 5 away with size 1.5 gives 3.5. The
                // nearest edge wins; squared values are compared and the root is taken once at the
                // end.
                float d2 = Mathf.Max(0, (tp - p).magnitude - f2);
                d2 *= d2;
                
                if (d2 < 0)
                { 
                    d2 = 0;
                }
                if (d2 < ret)
                { 
                    ret = d2;
                }
            }

            return Mathf.Sqrt(ret);
        }
    }

    public override float distanceFrom(Vector2 p, ref Vector2 closestPoint)
    {
        if(m_targetLocators == null || m_targetLocators.Length <= 0)
        {
            return base.distanceFrom(p, ref closestPoint);
        }
        else
        {
            // Unlike the overload above, this one measures to locator centers and ignores their
            // size; closestPoint receives the nearest center.
            float d = float.PositiveInfinity;
            foreach(TargetLocator t in m_targetLocators)
            {
                Vector3 tr = t.transform.position;
                Vector2 tp = new Vector2(tr.x, tr.z);
                float d2 = (tp - p).SqrMagnitude();
                if(d2 < d)
                {
                    closestPoint = tp;
                    d = d2;
                }
            }
            return Mathf.Sqrt(d);
        }
    }

	public override float distanceFrom(Vector2 p, ref Transform closestTransform)
	{
		if(m_targetLocators == null || m_targetLocators.Length <= 0)
		{
			return base.distanceFrom(p, ref closestTransform);
		}
		else
		{
			// Like the closestPoint overload, this one returns the nearest locator's center
			// distance, and outputs that locator's transform.
			float d = float.PositiveInfinity;
			foreach(TargetLocator t in m_targetLocators)
			{
				Transform tf = t.transform;
				Vector3 tr = tf.position;
				Vector2 tp = new Vector2(tr.x, tr.z);
				float d2 = (tp - p).SqrMagnitude();
				if(d2 < d)
				{
					closestTransform = tf;
					d = d2;
				}
			}
			return Mathf.Sqrt(d);
		}
	}

	bool m_gotInRageRange = false;
    bool m_isInRageRange = false;
    bool m_prevIsInRageRange = false;

    private void OnEnable()
    {
        // Pooled objects are enabled again, so the rage-range flags reset here rather than in
        // Awake.
        m_gotInRageRange = false;
        m_isInRageRange = false;
        m_prevIsInRageRange = false;

        TextMesh tx = GetComponent<TextMesh>();
        if (tx != null)
        {
            tx.text = unitcounter.ToString();
            ++unitcounter;
        }
    }

    public override void CWUpdate()
    {
        refreshHPBar();
        refreshShield();
    }

    public override void CWLateUpdate()
    {
       
    }

    private void refreshShield()
    {
        ShieldAbility shieldAbility = ShieldAbility.IsInShieldRange(transform.position);
        if (shieldAbility != null)
        {
            // Applies the in-range ability's damage-reduction percentage divided by 100; outside
            // every shield the power goes back to 0, so it is never held from a previous update.
            this.m_shieldPower = shieldAbility.m_DamageReductionPercentage / 100;           
        }
        else
        {
            this.m_shieldPower =0;
        }
    }

    bool m_healEnabled = true;
    bool m_healFXEnabled = true;
    public void heal(float hp)
    {
        // Heals are ignored while the throttle is active, at full HP, or once the unit is no
        // longer alive.
        if(!m_healEnabled || curHP >= m_maxHP || !isAlive)
            return;

        m_healEnabled = false;
        // Allows at most one heal every 0.1 s, however many healers hit the unit.
        CWInvoke(enableHeal, 0.1f);

        curHP += hp;

        if (curHP > m_maxHP)
        {
            curHP = m_maxHP;
        }

        if (m_healFXEnabled)
        {
            // The effect spawns one unit above the unit's position.
            GameObject fx = Singleton<CWFactory>.instance.create("HealingFx");
            if (fx != null)
            {
                fx.transform.position = transform.position + new Vector3(0, 1, 0);
            }

            m_healFXEnabled = false;
            // Re-enables the effect after a random 0.7 to 5.5 s; the string must match the method
            // name enableHealingFX.
            Invoke("enableHealingFX", 0.5f + UnityEngine.Random.Range(0.2f, 5.0f));
        }
    }

    private void enableHealingFX()
    {
        m_healFXEnabled = true;
    }
    private void enableHeal()
    {
        m_healEnabled = true;
    }

    public bool isIntact()
    {
        return curHP >= m_maxHP;
    }
}
