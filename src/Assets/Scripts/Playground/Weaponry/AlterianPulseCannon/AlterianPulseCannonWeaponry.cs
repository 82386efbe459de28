/*
 * Fires one pulse-cannon projectile at the target point and removes itself two seconds after
 * impact. When a prefab is assigned, Awake turns it into a configured, inactive template parented
 * to this object. activate clones that template, launches the clone from beside the camera and
 * subscribes onProjectileHit. onProjectileHit plays the hit sound and schedules kill.
 */
using UnityEngine;

public class AlterianPulseCannonWeaponry : Weaponry {
    public int m_maxProjectile = 1;
    public float m_range = 4.0f;
    public Projectile m_AlterianPulseCannon;
    private int counter;
    private int m_factoryLevel;

    public override string getFxDir() {
        return "A_Pulse_cannon";
    }

    public override void Awake() {
        base.Awake();

        if (m_AlterianPulseCannon != null) {
            // Replaces the prefab reference with a private copy, so the sheet values for m_level
            // and typeName are loaded into it once; activate clones this copy, not the prefab.
            m_AlterianPulseCannon = (Projectile)Instantiate(m_AlterianPulseCannon);
            SheetLoadable.loadParamsFromSheet(m_AlterianPulseCannon.gameObject,m_level, typeName);
            m_AlterianPulseCannon.gameObject.SetActive(false);
            m_AlterianPulseCannon.transform.SetParent(transform, false);
			m_AlterianPulseCannon.lateAwake();
			// Uses the flag as it stands when Awake runs.
			m_AlterianPulseCannon.m_friendlyFire = m_friendlyFire;
        }
    }

    public override void activate() {
        base.activate();
        // Clears the flag that base.activate set; CWUpdate is empty, so the lifetime is driven
        // only by the hit callback.
        m_isActive = false;

        PlayfieldCameraController cam = BasicSingleton<PlayfieldCameraController>.instance;
        Projectile proj = (Projectile)Instantiate(m_AlterianPulseCannon);

        // Adds 30 on x when startLeftSide is true, otherwise subtracts 30 on both x and y: a
        // camera at (10, 50, -20) gives (40, 50, -20) or (-20, 20, -20).
        Vector3 projStartPos = new Vector3(cam.transform.position.x + (startLeftSide ? 30.0f : -30.0f), cam.transform.position.y + (startLeftSide ? 0.0f : -30.0f), cam.transform.position.z);
        Vector3 projTargetPos = new Vector3(targetPos.x, 0.0f, targetPos.y);

        // Moving to the target makes the hit sound in onProjectileHit play at the impact point.
        transform.position = projTargetPos;

        proj.m_initialSpeed = proj.m_speed;
        proj.initialize(projStartPos, projTargetPos);
        proj.m_onHit += onProjectileHit;
		
		Singleton<StoryController>.instance.onPulseCannonShot();
    }

    void onProjectileHit() {
        CWUtil.playSoundGroup(typeName + "/hit", 0.0f, transform);
        CWInvoke(kill, 2.0f);
    }

    public override void CWUpdate() {
    }

    public override void CWLateUpdate() {
    }

    public override void factoryInit(int level) {
        base.factoryInit(level);
    }
}
