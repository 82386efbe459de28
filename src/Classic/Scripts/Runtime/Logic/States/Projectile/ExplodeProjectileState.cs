using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Projectile/ExplodeProjectileState")]
public class ExplodeProjectileState : ProjectileState
{
	//prefab of exploding projectile
	public Projectile m_explodeProjectile;
	//number of projectiles to be shot
	public int m_numProjectiles;
	//time to explode
	public float m_timeToExplode;
	//maximum initial speed of the spawned projectiles
    public float m_maxInitialSpeed = 15.0f;
    public float m_targetAreeDispersion;
    //determins if this script is initialized
    public bool m_initialized;
    //projectile component that this state is attached to, used for certain checks for position, weapon.
    private Projectile m_carrier;
    //variable used for weapons owner components for certain effects like initialising fx.
    private Weapon m_weapon;
    //position this script should detonate on.
    private Vector3 m_expolodePos;
    //2d target position
    private Vector2 m_targetPos;
    //distance from target
    private float distFromTarget = Mathf.Infinity;
    //difference from collider bound or position. if object gets inside this zone, it explodes.
    public float m_explosionDiff = 1f;
    //minimum speed for this projectile when it explosions
    public float m_minInitialSpeed;
    //vfx gameobject that this script should detach when this preojectile explosion state kicks in.
    public GameObject m_vfxToDetach;

	public ExplodeProjectileState() : base() { }

    /// <summary>
    /// Initialize with carrier projectile component and target explosion position. gets projectile transform and rotation.
    /// Also gets the components weapon component. which is used for some internal effects methods initialization.
    /// </summary>
    /// <param name="carrier"></param>
    /// <param name="explodePos"></param>
    public void initialize(Projectile carrier, Vector3 explodePos)
    {
        this.m_carrier = carrier;
        this.m_weapon = carrier.m_owner;
        this.m_expolodePos = explodePos;
        m_targetPos.Set(m_expolodePos.x, m_expolodePos.z);
        transform.position = carrier.transform.position;
        transform.rotation = carrier.transform.rotation;
        m_initialized = true;
    }

    public override void CWUpdate()
    {
        base.CWUpdate();
        // checks if explode target is reached, if distance is within explosion diff, do explosion.
        float distFromTarget = (m_targetPos - m_carrier.position).sqrMagnitude;
        if(m_initialized && distFromTarget <= m_explosionDiff)
        {
            playExplode();
        }
    }
    /// <summary>
    /// This method initializes exploding projectiles, destroys the projectile that calls this state. It also adds some variations for the exploding projectiles.
    /// </summary>   
    private void playExplode()
    {
        // get ref to initial projectile
        Projectile initProj = GetComponent<Projectile>();
        if(m_explodeProjectile != null)
        {
            // if vfx to detach isnt null and parent isnt null, set its parent to null. This is done, since particle systems are prefabs child.
			// however, the prefab should not be deleted on explosion, because it has some streaks/trails that we want to fade and not just simply destroy.
            if(m_vfxToDetach != null && m_vfxToDetach.transform.parent != null)
            {
                m_vfxToDetach.transform.parent = null;
            }
            // initialize decal method, spawning decals at this projectiles current location.
            play(null, transform);
            // iterate thorough each projectile needing to be spawned.
            for (int i = 0; i < m_numProjectiles; i++)
            {
                //spawn projectile
                Projectile spawned = Instantiate(m_explodeProjectile);
                // load params for this projectile from a sheet.
                if (initProj != null && initProj.m_owner != null && initProj.m_owner.mountedOn != null)
                    SheetLoadable.loadParamsFromSheet(spawned.gameObject, initProj.m_owner.mountedOn.m_level, initProj.m_owner.mountedOn.typeName);
                //apply speed fovariations
                spawned.m_initialSpeed = CWRandom.Range(m_minInitialSpeed, m_maxInitialSpeed);
                // spawn at random position but get towards target
                Vector3 randomOffset = new Vector3
                    (m_expolodePos.x + CWRandom.Range(-m_targetAreeDispersion, m_targetAreeDispersion),
                     m_expolodePos.y,
                     m_expolodePos.z + CWRandom.Range(-m_targetAreeDispersion, m_targetAreeDispersion));
                spawned.initialize(transform, randomOffset, m_weapon);
            }
        }

        m_carrier.kill();
    }
}
