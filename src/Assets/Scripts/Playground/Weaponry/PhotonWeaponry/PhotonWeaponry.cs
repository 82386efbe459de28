/*
 * Fires a volley of m_maxPhoton torpedoes from beside the camera, one every m_timeBetweenTorpedos
 * seconds once active, then removes itself two seconds after the last one. Awake builds an
 * inactive, sheet-configured template child that each shot clones. initialize resets the remaining
 * count, and CWUpdate drives the volley.
 */
using UnityEngine;

public class PhotonWeaponry : Weaponry, ISheetLoadable {
    public int m_maxPhoton = 5;
    public float m_range = 30f;
    public float m_timeBetweenTorpedos = 1f;
    public Projectile m_photonWeaponryRocket;

    private int counter;
    private float m_timer;

    public override void Awake() {
        base.Awake();

        if (m_photonWeaponryRocket != null) {
            m_photonWeaponryRocket = (Projectile)Instantiate(m_photonWeaponryRocket);
            SheetLoadable.loadParamsFromSheet(m_photonWeaponryRocket.gameObject,m_level, typeName);
            m_photonWeaponryRocket.gameObject.SetActive(false);
            m_photonWeaponryRocket.transform.SetParent(transform, false);
			m_photonWeaponryRocket.lateAwake();
        }
    }

    public override string getFxDir() {
        return "T_Photon_torpedoes";
    }

    public override void initialize() {
        base.initialize();
        counter = m_maxPhoton;
    }

    public override void activate() {
        base.activate();
    }

    public override void CWUpdate() {
        if (!m_isActive) {
            return;
        }
        // m_timer starts at 0, so the first torpedo leaves on the first active update.
        m_timer -= GameController.deltaTime;

        if (m_timer < 0f) {

            PlayfieldCameraController cam = BasicSingleton<PlayfieldCameraController>.instance;
            Projectile proj = (Projectile)Instantiate(m_photonWeaponryRocket);

            Vector3 projStartPos = new Vector3(cam.transform.position.x + (startLeftSide ? 30.0f : -30.0f), cam.transform.position.y + (startLeftSide ? 0.0f : -30.0f), cam.transform.position.z);
            // Only the first torpedo aims exactly at the target; the rest land at random offsets
            // of up to m_range on each axis, a square around it, for example within ±30 on x and
            // z.
            Vector3 projTargetPos = counter == m_maxPhoton ? new Vector3(targetPos.x, 0.0f, targetPos.y) : new Vector3(targetPos.x + CWRandom.Range(-m_range, m_range), 0.0f, targetPos.y + CWRandom.Range(-m_range, m_range));
            proj.m_initialSpeed = proj.m_speed;
            proj.initialize(projStartPos, projTargetPos);

            counter--;
            // With 5 torpedoes the counter goes from 5 to 0 and the fifth shot ends the volley; at
            // least one shot fires even when m_maxPhoton is 0 or less.
            if (counter <= 0) {
                m_isActive = false;
                CWInvoke(kill, 2.0f);
                return;
            }

            m_timer = m_timeBetweenTorpedos;
        }
    }

    public override void CWLateUpdate() {
    }
}
