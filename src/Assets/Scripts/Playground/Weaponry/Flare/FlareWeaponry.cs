/*
 * Marks a target: a projectile flies in from beside the camera and, on impact, the flare registers
 * itself with BattleController and shows an effect for m_flareActiveTime seconds before removing
 * itself. initialize picks the building under targetPos and keeps it only if it can be attacked.
 * onProjectileHit uses that building to place and scale the effect. kill cancels the pending timed
 * kill and unregisters the flare from BattleController.
 */
using UnityEngine;

public class FlareWeaponry : Weaponry, ISheetLoadable {
    [LoadFromSheet("Flare Active Time")]
    public float m_flareActiveTime = 15.0f;

    public Building m_targetBuilding;

    public override string getFxDir() {
        return PrefabSingleton<Player>.instance.m_playerProfile.race == (int)Player.eRaceType.Alterian ? "A_Homing_beacon" : "T_Homing_beacon";
    }

    public override void initialize() {
        base.initialize();

        m_targetBuilding = BasicSingleton<Playfield>.instance.findBuildingOnGrid(targetPos);

        if (m_targetBuilding != null && m_targetBuilding.m_attackable == false) {
            m_targetBuilding = null;
        }
    }

    public override void activate() {
        PlayfieldCameraController cam = BasicSingleton<PlayfieldCameraController>.instance;
        // Does not call base.activate, so m_isActive stays false and the base effect and act sound
        // are not produced here.
        Projectile proj = Singleton<CWFactory>.instance.create(getFxDir() + "_projectile").GetComponent<Projectile>();

        Vector3 projStartPos = new Vector3(cam.transform.position.x + (startLeftSide ? 30.0f : -30.0f), cam.transform.position.y + (startLeftSide ? 0.0f : -30.0f), cam.transform.position.z);
        Vector3 projTargetPos = new Vector3(targetPos.x, 0.0f, targetPos.y);

        proj.initialize(projStartPos, projTargetPos);
        proj.m_onHit += onProjectileHit;
    }

    void onProjectileHit() {
        Transform target = null;
        BasicSingleton<BattleController>.instance.addFlare(this);
        m_vfx = Singleton<CWFactory>.instance.create(getFxDir() + "_fx");

        if (m_vfx != null) {
            Transform vfxTransform = m_vfx.transform;
            // The default scale is 3; over a living target building the effect takes the
            // building's cell width instead, so it matches the building's grid size.
            float m_scale = 3.0f;

            if (m_targetBuilding != null && m_targetBuilding.isAlive) {
                m_scale = m_targetBuilding.m_playfieldObstacle.m_cellWidth;
                Transform buildingTransform = m_targetBuilding.transform;
                vfxTransform.position = new Vector3(buildingTransform.position.x, 0.0f, buildingTransform.position.z);
            } else {
                vfxTransform.position = new Vector3(targetPos.x, 0.0f, targetPos.y);
            }

            target = vfxTransform;

            vfxTransform.localScale = new Vector3(m_scale, m_scale, m_scale);
        }

        // target stays null when the factory returned no effect.
        CWUtil.playSoundGroup(typeName + "/hit", 0.0f, target);
        CWInvoke(kill, m_flareActiveTime);
    }

    public override void kill() {
        // Cancelling first stops the timed kill from firing again when kill is called early, for
        // example at battle close.
        CWCancelInvoke(kill);
        base.kill();

        BasicSingleton<BattleController>.instance.removeFlare(this);
    }

    public override void CWUpdate() {
        if (!m_isActive) {
            return;
        }
    }

    public override void CWLateUpdate() {
    }
}
