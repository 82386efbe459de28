/*
 * Drops a projectile on the target and damages the buildings around it in two stages, selected by
 * the argument to onCastDamage. Awake hides the direct children, except those carrying a
 * DynamicSoundGroupCreator. onProjectileHit shows those children again, moves this object to the
 * impact point and enables the Animator. Nothing in this class calls onCastDamage or onFinish, so
 * their timing comes from elsewhere, and the object stays alive until onFinish runs.
 */
using UnityEngine;
using System.Collections.Generic;

public class SeismicWeaponry : Weaponry, ISheetLoadable {
    [LoadFromSheet("First Damage")]
    public float m_firstDamage = 70f;
    [LoadFromSheet("Second Damage")]
    public float m_secondDamage = 30f;
    public float m_firstDamageRadius = 10f;
    public float m_secondDamageRadius = 10f;
    public Projectile m_projectile;

    private Projectile m_projectileInst;
    private Vector3 m_target = new Vector3();
    private List<GameObject> m_activateChildrenOnHit = new List<GameObject>();

    public virtual void Awake() {
        base.Awake();

        for (int i = 0; i < transform.childCount; ++i) {
            Transform child = transform.GetChild(i);

            // Children carrying a DynamicSoundGroupCreator are left untouched; every other direct
            // child stays hidden until the hit.
            if (child && child.gameObject && child.GetComponent<DarkTonic.MasterAudio.DynamicSoundGroupCreator>() == null) {
                m_activateChildrenOnHit.Add(child.gameObject);
            }
        }

        foreach (GameObject go in m_activateChildrenOnHit) {
            go.SetActive(false);
        }
    }

    public override string getFxDir() {
        return "A_Seismic_disruptor";
    }

    public override void activate() {
        base.activate();
        startProjectile();
    }

    void startProjectile() {
        Singleton<StoryController>.instance.onSeismicShot();
        PlayfieldCameraController cam = BasicSingleton<PlayfieldCameraController>.instance;
        m_projectileInst = (Projectile)Instantiate(m_projectile);

        Vector3 projStartPos = new Vector3(cam.transform.position.x + (startLeftSide ? 30.0f : -30.0f), cam.transform.position.y + (startLeftSide ? 0.0f : -30.0f), cam.transform.position.z);
        m_target.Set(targetPos.x, 0.0f, targetPos.y);
        // Varies the speed by up to ±50 per cast, so a base of 200 gives 150 to 250, and stores
        // the result as the initial speed.
        m_projectileInst.m_speed += CWRandom.Range(-50.0f, 50.0f);
        m_projectileInst.m_initialSpeed = m_projectileInst.m_speed;
        m_projectileInst.initialize(projStartPos, m_target);
        m_projectileInst.m_onHit += onProjectileHit;
    }

    void onProjectileHit() {

        foreach (GameObject go in m_activateChildrenOnHit) {
            go.SetActive(true);
        }

        // Uses the projectile's actual position at impact, while the damage in onCastDamage stays
        // centred on targetPos.
        transform.position = m_projectileInst.transform.position;

        // Expects an Animator on this object.
        Animator anim = GetComponent<Animator>();
        anim.enabled = true;

        CWUtil.playSoundGroup(typeName + "/hit", 0.0f, transform);
    }

    public void onCastDamage(int num) {
        // num 0 selects the first damage and radius and any other value selects the second; with
        // the defaults that is 70 damage, then 30, both within 10 units.
        float damage = num == 0 ? m_firstDamage : m_secondDamage;
        List<Killable> buildings = BasicSingleton<Playfield>.instance.findKillableBuildingsInRadiusByGrid(targetPos, num == 0 ? m_firstDamageRadius : m_secondDamageRadius);

        foreach (Killable k in buildings) {
            k.onHit(damage);
        }

        // friendlyfire
        if (m_friendlyFire && !Singleton<StoryController>.instance.isInTutorialMode()) {
            // Units in the same radius take the same damage, except while the story is in tutorial
            // mode.
            buildings = BasicSingleton<BattleController>.instance.findKillableUnitsInRadius(targetPos, num == 0 ? m_firstDamageRadius : m_secondDamageRadius);

            foreach (Killable k in buildings) {
                k.onHit(damage);
            }
        }

    }

    public void onFinish() {
        kill();
    }

    public override void CWUpdate() {
    }

    public override void CWLateUpdate() {
    }

    public override void OnDrawGizmos() {
        base.OnDrawGizmos();
        Gizmos.color = new Color(1.0f, 1.0f, 0.0f, 1.0f);
        GizmosExtra.GizmosDrawCircle(new Vector3(targetPos.x, 0.0f, targetPos.y), Vector3.up, m_firstDamageRadius, 64);
        Gizmos.color = new Color(1.0f, 1.0f, 0.5f, 1.0f);
        GizmosExtra.GizmosDrawCircle(new Vector3(targetPos.x, 0.0f, targetPos.y), Vector3.up, m_secondDamageRadius, 64);
    }
}
