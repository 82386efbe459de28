/*
 * Abstract base for game objects that have hit points, take damage, can be stunned and can aim a
 * Weapon component at another Killable. Projectile hits enter through onHit(Projectile): over-time
 * and deferred damage is stored per impact type and paid out by a repeating 0.1 s tick, while
 * direct damage goes straight to onHit(float), which applies the multiplier and shield and calls
 * kill once HP reaches zero. attack() registers the attacker in its target's m_attackers list so
 * that kill() can clear those attackers' weapon targets and raise their m_onTargetKilled. Awake
 * caches each renderer's shared materials so that setMaterial can swap in a highlight and
 * restoreOriginalMaterials can put the originals back. The HP bar is created on demand by
 * initHPBar and shown by refreshHPBar only while HP is below maximum.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public abstract class Killable : CWGameObject, ISheetLoadable
{
    /// <summary>
    /// Timed damage state for one impact type: m_damage is the amount paid each tick and
    /// m_damageLeft is the total still to pay.
    /// </summary>
    public class TimedDamagePOD
    {
        public float m_damage;
        public float m_damageLeft;

        public TimedDamagePOD()
        {
            m_damage = 0.0f;
            // processTimedDamages only acts on slots with m_damageLeft above zero, so -1 marks the
            // slot as idle.
            m_damageLeft = -1f;
        }
    }

    // visual bits when player is using drone to repair it
    protected GameObject m_popup;                           // The overhead data menu
    public PopupController m_popupController;               // class controls the popups

    // in-game object stats
    private GameObject m_hpBar;
    public float m_hpBarYOffset = 6f;
    protected Weapon m_weapon;
    protected bool m_isStunned;
    [HideInInspector]
    public float m_hitPushPower;

    // track attackers
    List<Killable> m_attackers = new List<Killable>();

    protected bool m_hasWeapon;
    public event Action m_onTargetKilled;
    /// <summary>
    /// Scales all incoming damage in onHit(float); 1 leaves damage unchanged.
    /// </summary>
    protected float m_damageMultiplier = 1f;    
    /// <summary>
    /// Incoming damage is multiplied by (1 - m_shieldPower), so 0.25 lets 75% through and 1 blocks
    /// everything.
    /// </summary>
    protected float m_shieldPower;
    public event Action<float> m_onHit;
    public event Action m_onKilled;
    public event Action<Projectile.ImpactType> m_onImpactStart;
    public event Action<Projectile.ImpactType> m_onImpactEnd;
    public event Action m_onStunnedStart;
    public event Action m_onStunnedEnd;
    public event Action m_onActivated;
    public event Action m_onDeactivated;

    public bool isStunned { get { return m_isStunned; } }

    /// <summary>
    /// Static, so one value is shared by every Killable subclass; initHPBar passes it to
    /// Resources.Load.
    /// </summary>
    protected static string m_hpBarPrefabName = "no default";

    [LoadFromSheet("HP")]
    public float m_maxHP;
    public float m_curHP;   // current HP
    private bool m_isSelected;
    public bool m_attackable = true;
    public bool m_flammable = true;
    private UnityEngine.Vector2 m_moveOriPos;

    public DamageMultAganstProjectile[] m_damageModsAgainstProjectiles;
    public eBuildCategory m_buildCategory;

    /// <summary>
    /// Fetches the Weapon component lazily if it was not cached, but m_hasWeapon is only set in
    /// Awake.
    /// </summary>
    public Weapon weapon { get 
    {
        if (m_weapon == null)
        {
            m_weapon = GetComponent<Weapon>();
        }
            return m_weapon; 
    } }
    public float damageMultiplier
    {
        get { return m_damageMultiplier; }
        set { m_damageMultiplier = value; }
    }

    protected Vector3 m_hitDir = new Vector3();
    public Vector3 hitDir { get { return m_hitDir; } }
    public bool hasWeapon { get { return m_hasWeapon; } }
    /// <summary>
    /// Setting the target goes through attack() so that the old and new targets' attacker lists
    /// stay in step with the weapon.
    /// </summary>
    public Killable target
    {
        get { return m_hasWeapon ? m_weapon.m_target : null; }
        set { attack(value); }
    }
    public virtual float curHP { get { return m_curHP; } set { m_curHP = value; } }

    private bool m_isAlive = true;
    public bool isAlive
    {
        get { return m_isAlive; }
        set { m_isAlive = value; }
    }

    private bool m_isVisible = true;
    public bool isVisible
    {
        get { return m_isVisible; }
        set { m_isVisible = value; }
    }

    private bool m_isActive = true;
    /// <summary>
    /// The activation events fire only when the value actually changes.
    /// </summary>
    public bool isActive
    {
        set {
            if (m_isActive == value) return;

            m_isActive = value;
            if (m_isActive)
            {
                if (m_onActivated != null) m_onActivated();
            }
            else 
            { 
                if (m_onDeactivated != null) m_onDeactivated(); 
            }
        }
        get { return m_isActive; }
    }

    public bool isSelected
    {
        get { return m_isSelected; }
        // Selected() is called only on a real change, never for a repeated value.
        set {
            if (value == m_isSelected)
                return;
            else
                m_isSelected = value;

            Selected(value);
        }
    }
    public UnityEngine.Vector2 moveOriPos
    {
        get { return m_moveOriPos; }
        set { m_moveOriPos = value; }
    }

    public virtual bool isMechanical() { return false; }

    public virtual void Selected(bool selected)
    {
    }

    /// <summary>
    /// Fills one TimedDamagePOD per impact type before startTimedDamage can index them, caches the
    /// weapon, sets up each projectile damage mod, and records every renderer's original shared
    /// materials and render queues.
    /// </summary>
    public override void Awake ()
    {
        base.Awake();

        for (int i =0; i<m_timedDamages.Length;++i)
        {
            m_timedDamages[i] = new TimedDamagePOD();
        }

        m_weapon = GetComponent<Weapon>();
        m_hasWeapon = (m_weapon == null) ? false : true;

        
        foreach (DamageMultAganstProjectile mult in m_damageModsAgainstProjectiles)
        {
            mult.setup();
        }


        // get renderers on the whole system.
         Renderer[] rendererList = GetComponentsInChildren<Renderer>();
         for (int r = 0; r < rendererList.Length; r++)
         {
             if ( rendererList[r].sharedMaterials.Length == 0 ) continue;   // skip empty renderers
             if ( rendererList[r].gameObject.name == "footstep" ) continue; // skip this renderer
     
             var materialHolderItem = new MaterialHolderItem();
             materialHolder.Add(materialHolderItem);
     
             materialHolderItem.renderer = rendererList[r];
     
             // matlist and renderQueuelist are kept parallel to the renderer's material slots, and
             // restoreOriginalMaterials reads them back by the same index.
             for (int m = 0; m < rendererList[r].sharedMaterials.Length; m++)
             {
                 materialHolderItem.matlist.Add(rendererList[r].sharedMaterials[m]);
                 materialHolderItem.renderQueuelist.Add(rendererList[r].sharedMaterials[m].renderQueue);
             }
         }
    }

    public class MaterialHolderItem
    {
        public Renderer renderer;
        public List<Material> matlist = new List<Material>();
        public List<int> renderQueuelist = new List<int>();
    }

    public override void Start()
    {
        base.Start();

        initPopup();
    }

    /// <summary>
    /// Slots using these shaders are left untouched by setMaterial unless transparentToo is true.
    /// </summary>
    static List<string> transparentShaderNames = new List<string> { "CW/Additive","CW/SoftAdditiveNOZTEST" };
    private List<MaterialHolderItem> materialHolder = new List<MaterialHolderItem>();					// maintain a list of this objects renderermats and its sharedmats s  
    /// <summary>
    /// Copies the main texture of the first cached material into mat, then puts mat into every
    /// eligible slot. For example, slots [opaque, CW/Additive] with transparentToo false become
    /// [mat, CW/Additive].
    /// </summary>
    public void setMaterial(Material mat, bool transparentToo)								// a call to reset the sharedmaterial to the highlight_enemy
    {
        // With no cached renderers there is nothing to replace, and indexing materialHolder[0]
        // would fail.
        if (materialHolder.Count == 0) return;

        mat.SetTexture("_MainTex", materialHolder[0].matlist[0].GetTexture("_MainTex"));

        foreach (MaterialHolderItem mh in materialHolder)				            // iterate through all the materials found on this Object.
        {
            // Unity's sharedMaterials getter returns a copy of the array, so the edited array must
            // be assigned back below for the change to take effect.
            var tempmatlist = mh.renderer.sharedMaterials;
            for (int i = 0; i < tempmatlist.Length; i++)		            // iterates each sub material
            {
                if (transparentToo == true || !transparentShaderNames.Contains(tempmatlist[i].shader.name))
                    tempmatlist[i] = mat;                          // set them to the highlighted version

            }

            mh.renderer.sharedMaterials = tempmatlist;
        }

    }

    /// <summary>
    /// Puts each slot back to the material cached in Awake and resets its render queue. Because
    /// these are shared materials, the queue reset affects every renderer that uses them.
    /// </summary>
    public void restoreOriginalMaterials()
    {
        foreach (MaterialHolderItem mh in materialHolder)
        {
            var tempmatlist = mh.renderer.sharedMaterials;
            for (int i = 0; i < tempmatlist.Length; i++)
            {
                tempmatlist[i] = mh.matlist[i];
                tempmatlist[i].renderQueue = mh.renderQueuelist[i]; 
            }
            mh.renderer.sharedMaterials = tempmatlist;
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();

        // Removes the bar created by initHPBar, if one was ever made.
        if (m_hpBar != null)
        {
            UnityEngine.Object.Destroy(m_hpBar);
        }
    }

    /// <summary>
    /// One slot per ImpactType name, indexed by the enum value cast to int.
    /// </summary>
    TimedDamagePOD[] m_timedDamages = new TimedDamagePOD[System.Enum.GetNames(typeof(Projectile.ImpactType)).Length];


    /// <summary>
    /// Runs every 0.1 s once started. For each active slot it routes one tick of damage through
    /// onHit(float), so the multiplier and shield apply per tick, then subtracts the unscaled tick
    /// from the remainder and raises m_onImpactEnd when it runs out.
    /// </summary>
    private void processTimedDamages()
    {
        for(int i =0; i<m_timedDamages.Length;++i)
        {
            TimedDamagePOD timedDamagePOD = m_timedDamages[i];
            if (timedDamagePOD.m_damageLeft > 0f)
            {
                onHit(timedDamagePOD.m_damage);
                timedDamagePOD.m_damageLeft -= timedDamagePOD.m_damage;

                if (timedDamagePOD.m_damageLeft <= 0f && m_onImpactEnd != null)
                    m_onImpactEnd((Projectile.ImpactType)i);
            }
        }
    }

    /// <summary>
    /// Returns -1 if this type was never started; a value of zero or below means it has finished.
    /// </summary>
    public virtual float getTimedDamageLeft(Projectile.ImpactType type)
    {
        return m_timedDamages[(int)type].m_damageLeft;
    }

/// <summary>
/// A stunning projectile uses its stun time as the duration and also stuns the target; otherwise
/// the damage lasts for the projectile's m_maxLifeSpan.
/// </summary>
public virtual void startTimedDamage(Projectile projectile)
{
    bool isStun = false;
    float duration = projectile.m_maxLifeSpan;
    if (projectile.m_stunTime > 0)
    {
        isStun = true;
        duration = projectile.m_stunTime;
    }

    startTimedDamage(projectile.m_impactType, duration, projectile.getHPDamage(isMechanical()),isStun);
}

private bool m_processStarted;
public virtual void startTimedDamage(Projectile.ImpactType impactType, float duration, float damage, bool isStun)
{

    TimedDamagePOD timedDamagePOD = m_timedDamages[(int)impactType];
    // Returns quietly if the slot has not been filled yet, which Awake normally does.
    if (timedDamagePOD == null)
    {
        return;
    }

    // The repeating tick is started once per object, on the first timed damage, and is not stopped
    // here.
    if (!m_processStarted)
    {
        m_processStarted = true;
        CWInvokeRepeating(processTimedDamages, 0f, 0.1f);
    }

    float origDamageLeft = timedDamagePOD.m_damageLeft;
    
    // Damage is treated as a rate per second. For example, damage 4 over 3 s gives 12 in total
    // over 30 ticks, so 0.4 is paid per tick.
    float ticksPerSecond = 10;
    float ticks = duration * ticksPerSecond;
    // Any damage still left of the same impact type is replaced, not added to.
    timedDamagePOD.m_damageLeft = damage * duration;
    timedDamagePOD.m_damage = timedDamagePOD.m_damageLeft / ticks; //damage is per tick


    if (isStun)
    {
        //stun is now stackable
        if (duration > Mathf.Epsilon)
        {
            stun(duration);
        }
    }

    // If an earlier effect of this type was still running, listeners get its end event before the
    // new start event.
    if (origDamageLeft > 0f && m_onImpactEnd != null)
        m_onImpactEnd(impactType);

    if (m_onImpactStart != null)
        m_onImpactStart(impactType);
}

/// <summary>
/// Scales the damage, reports it to GameController with a zero hit position and, while alive,
/// subtracts it from HP. For example, 10 damage with multiplier 1.5 and shield 0.2 removes 12 HP.
/// m_onKilled fires before kill(), and the scaled amount is returned even if the target is already
/// dead.
/// </summary>
public virtual float onHit(float damage, float immobiliseTime = 0)
{
    damage *= m_damageMultiplier * (1f - m_shieldPower);
    Unit unit = this as Unit;
    // -1 identifies a Killable that is not a Unit.
    int unitid = unit == null ? -1 : unit.m_index;
    GameController.instance.gcp.onHit(name, unitid, damage, transform.position.x, transform.position.z, 0, 0);
    if (isAlive)
    {
        curHP -= damage;
        if (curHP <= 0f)
        {
            if (m_onKilled != null)
            {
                m_onKilled();
            }
            kill();
        }
        else
        {
            // The immobilise stun applies only if the hit was not fatal.
            if (immobiliseTime > Mathf.Epsilon)
            {
                stun(immobiliseTime);
            }
        }
    }
    return damage;
}

/// <summary>
/// Pushes the whole of curHP through onHit, but the multiplier or shield can leave HP above zero.
/// For example, shield 0.5 and 100 HP deals only 50, so the branch below forces HP to zero and
/// kills.
/// </summary>
public virtual void selfDestroy()
{
    onHit(curHP);
    if (isAlive)
    {
        curHP = 0f;
        if (m_onKilled != null)
        {
            m_onKilled();
        }
        kill();
    }
}

/// <summary>
/// Does nothing unless currently stunned; otherwise clears the flag and raises m_onStunnedEnd.
/// </summary>
public virtual void cancelStun()
{
    if (!m_isStunned)
    {
        return;
    }

    m_isStunned = false;

    if (m_onStunnedEnd != null)
    {
        m_onStunnedEnd();
    }
}

/// <summary>
/// A stun with time 0 has no timed cancel and lasts until cancelStun is called.
/// </summary>
public virtual void stun(float time = 0f)
{
    // An existing stun does not raise m_onStunnedStart again; any new duration is passed to
    // setCWInvokeHighestTime for the pending cancel.
    if (m_isStunned)
    {
        if (time > 0f)
        {           
            setCWInvokeHighestTime(cancelStun, time);
        }
        
        return;
    }

    m_isStunned = true;

    if (m_onStunnedStart != null)
    {
        m_onStunnedStart();
    }

    if( time > 0f )
    {
        CWInvoke(cancelStun, time);
    }
}

/// <summary>
/// Returns the first mod, in array order, whose m_id appears anywhere in the projectile's name, or
/// null if none matches.
/// </summary>
private DamageMultAganstProjectile findProjectileDamageMod(Projectile p)
{
    foreach (DamageMultAganstProjectile mod in m_damageModsAgainstProjectiles)
    {
        if (p.name.Contains(mod.m_id))
        {
            return mod;
        }
    }
    return null;
}

    public virtual void onHit(Projectile projectile)
    {
        // Listeners receive the raw projectile damage, before any mod, multiplier or shield is
        // applied.
        if (m_onHit != null)
            m_onHit(projectile.getHPDamage(isMechanical()));

        // Over-time and deferred hits deal nothing now and only start the timed slot.
        if (projectile.m_damageType == Projectile.DamageType.OverTime ||
            projectile.m_damageType == Projectile.DamageType.Deferred)
        {
            startTimedDamage(projectile);
            Unit unit = this as Unit;
            int unitid = unit == null? -1 : unit.m_index;
            GameController.instance.gcp.onHit(name, unitid, projectile.getHPDamage(isMechanical()), transform.position.x, transform.position.z, projectile.hitPos().x, projectile.hitPos().y);
        }
        else
        {
            DamageMultAganstProjectile projMod = findProjectileDamageMod(projectile);
            float dmgMult = projMod==null ? 1f : projMod.m_damageMultiplier;

            float damage = projectile.getHPDamage(isMechanical()) * dmgMult;
            // onHit(float) already reports the hit with a zero hit position; the report below
            // carries the projectile's hit position and the damage scaled by the mod only.
            onHit(damage);

            Unit unit2 = this as Unit;
            int unitid2 = unit2 == null ? -1 : unit2.m_index;
            GameController.instance.gcp.onHit(name, unitid2, damage, transform.position.x, transform.position.z, projectile.hitPos().x, projectile.hitPos().y);

            // The stun is applied after the damage, whether or not the hit was fatal.
            if (projectile.m_stunTime > 0f)
            {
                stun(projectile.m_stunTime);
            }
        }

        // Hit direction and push power are recorded only while the target is still alive.
        if (isAlive)
        {
            m_hitDir = projectile.getHitDirection();
            m_hitPushPower = projectile.m_pushPower;         
        }
    }

    /// <summary>
    /// Only the first call has any effect. It clears the weapon target of each living, active
    /// attacker and raises that attacker's m_onTargetKilled; the attacker list itself is not
    /// emptied.
    /// </summary>
    public virtual void kill() 
    {
        if (isAlive)
        {
            m_isAlive = false;
			
			foreach (Killable attacker in m_attackers)
			{
                if (attacker != null && attacker.isAlive && attacker.isActive)
                {
                    attacker.m_weapon.m_target = null;
                    if (attacker.m_onTargetKilled != null)
                        attacker.m_onTargetKilled();
                }
			}

        }
    }
    public override void factoryInit (int level)
    {
        base.factoryInit (level);
        // Reading weapon fills m_weapon from the component if needed, so the next line can use the
        // field directly.
        if (weapon != null)
        {
       		m_weapon.factoryInit (level);
        }

		// Every factory init resets HP to full.
		curHP = m_maxHP;
    }

    /// <summary>
    /// The base version measures to this object's position; subclasses can override it to measure
    /// to a nearer point.
    /// </summary>
    public virtual float distanceFrom(UnityEngine.Vector2 p)
    {
        return (position - p).magnitude;
    }

    public virtual float distanceFrom(UnityEngine.Vector2 p, ref UnityEngine.Vector2 closestPoint)
    {
        closestPoint = position;
        return (position - p).magnitude;
    }

    public virtual float distanceFrom(UnityEngine.Vector2 p, ref Transform closestTransform)
    {
        closestTransform = getTransform();
        return (position - p).magnitude;
    }

    /// <summary>
    /// Goes through attack(null), which also removes this object from the old target's attacker
    /// list.
    /// </summary>
    public virtual void onTargetKilled()
    {
        target = null;
    }

    void removeAttacker(Killable attacker)
    {
        m_attackers.Remove(attacker);
    }

    void addAttacker(Killable attacker)
    {
        m_attackers.Add(attacker);
    }

    /// <summary>
    /// Without a weapon, no old target is deregistered, but a living new target still records this
    /// object as an attacker.
    /// </summary>
    public virtual void attack(Killable targetKillable)
    {
        // remove old target
        if (m_hasWeapon)
        {
            if (target != null)
                target.removeAttacker(this);

            m_weapon.setTarget(targetKillable);
        }

        if (targetKillable != null && targetKillable.isAlive)
        {
            targetKillable.addAttacker(this);
        }
    }

    /// <summary>
    /// In range means at least m_fireRangeMin and at most the desired range, or m_fireRangeMax when
    /// desired is false. For example, with min 2, desired 8 and max 10, a distance of 9 is false by
    /// default and true with desired false.
    /// </summary>
    public virtual bool isTargetInRange(bool desired = true)
    {
        if (!hasWeapon || m_weapon.m_target == null)
        {
            return false;
        }

        float distanceFromTarget = m_weapon.m_target.distanceFrom(position);
        bool hasNoTooFarAway = desired ? distanceFromTarget <= weapon.getDesiredFireRange() : distanceFromTarget <= weapon.m_fireRangeMax;

        if (distanceFromTarget >= weapon.m_fireRangeMin && hasNoTooFarAway)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Always checks against the desired range, and receives closestPoint from the target's
    /// distanceFrom.
    /// </summary>
    public virtual bool isTargetInRange(ref Vector2 closestPoint)
    {
        if (!hasWeapon || m_weapon.m_target == null)
        {
            return false;
        }

        float distanceFromTarget = m_weapon.m_target.distanceFrom(position, ref closestPoint);

        if (distanceFromTarget >= weapon.m_fireRangeMin &&
            distanceFromTarget <= weapon.getDesiredFireRange())
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Same test as above, but the target reports its closest Transform instead of a point.
    /// </summary>
    public virtual bool isTargetInRange(ref Transform closestTransform)
    {
        if (!hasWeapon || m_weapon.m_target == null)
        {
            return false;
        }

        float distanceFromTarget = m_weapon.m_target.distanceFrom(position, ref closestTransform);

        if (distanceFromTarget >= weapon.m_fireRangeMin &&
            distanceFromTarget <= weapon.getDesiredFireRange())
        {
            return true;
        }

        return false;
    }

    public virtual Transform getClosestTransform()
    {
        return getTransform();
    }

    /// <summary>
    /// The base class never reports line of sight.
    /// </summary>
    public virtual bool isTargetInLOS()
    {
        return false;
    }

    // redirect functions to support 2 parm vs 3 parm versions.
    public float distanceFrom(Killable k, ref Vector2 closestPoint) 
    {
        return k.distanceFrom(position, ref closestPoint);
    }

    public float distanceFrom(Killable k, ref Transform transform) 
    {
        return k.distanceFrom(position, ref transform);
    }

    /// <summary>
    /// Base size is zero; subclasses can override it.
    /// </summary>
    public virtual float getSize()
    {
        return 0;
    }

    /// <summary>
    /// instantiate hp bar when we need it
    /// </summary>
    public virtual void initHPBar ()
    {
        // refreshHPBar does nothing until this has run. The bar is parented to this object and
        // starts hidden.
        m_hpBar = (GameObject)UnityEngine.Object.Instantiate (UnityEngine.Resources.Load (m_hpBarPrefabName));
        m_hpBar.transform.position = new UnityEngine.Vector3(0, 0, 0);
        m_hpBar.transform.SetParent(transform);
        m_hpBar.gameObject.SetActive(false);
    }

    public virtual void hideHPBar()
    {
        if (m_hpBar != null)
        {
            m_hpBar.gameObject.SetActive(false);
        }
    }
	
    //updates the HP bar based on the current stats.
	public virtual void refreshHPBar ()
	{
	    if(m_hpBar != null)
        {
            // At full HP, or above it, the bar is hidden and not updated.
            if (curHP >= m_maxHP)
            {
                // only disable HPbar when at full HP
                if( m_hpBar.activeInHierarchy == true )
                    m_hpBar.SetActive(false);
                return;
            }
            else if(  m_hpBar.activeInHierarchy == false )
            {
                m_hpBar.SetActive(true);
            }

            HPBarController hpc = m_hpBar.GetComponentInChildren<HPBarController>();
            if (hpc != null)
            {
                hpc.setValue (curHP, m_maxHP);

                // set position
                Vector3 position = transform.position;
                // Repositioned in world space on each refresh, m_hpBarYOffset units above the
                // object.
                m_hpBar.transform.position = new Vector3 ( position.x, position.y + m_hpBarYOffset, position.z );
            }

            // A dead or zero-HP object hides its bar after the update.
            if (curHP <= 0)
            {
                m_hpBar.SetActive(false);
            }
        }
	}

	/// <summary>
	/// On first selection, records the ground-plane position (x, z) as moveOriPos; calling it again
	/// while selected does nothing.
	/// </summary>
	public void setSelected()
	{
		if (isSelected)
			return;

		isSelected = true;
		m_moveOriPos = new Vector2 (this.gameObject.transform.position.x, this.gameObject.transform.position.z);
	}

	/// <summary>
	/// Forwards to the popup controller's resource button handler if a controller is assigned.
	/// </summary>
	public void startHarvest()
	{
		if (m_popupController != null)
		{			
        	m_popupController.onClickResourceButton ();
		}
	}

    public virtual void initPopup()
    {
        //override if you want a popup
    }

}
