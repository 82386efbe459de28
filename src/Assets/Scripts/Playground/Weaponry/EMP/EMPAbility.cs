/*
 * Fires a projectile at the target and, on impact, applies an EMPKillableOp to every killable
 * building within m_EMPRange of targetPos for m_EMPActiveTime seconds, then removes itself after
 * that time. activate only launches the projectile. The base activate, which creates the
 * race-dependent effect, sets m_isActive and plays the act sound, is deferred to onProjectileHit,
 * so all of it happens at impact rather than after the deploy delay. activateOperator reuses an
 * operator already on a building or adds one.
 */
using UnityEngine;
using System.Collections.Generic;

public class EMPAbility : Weaponry, ISheetLoadable {
    [LoadFromSheet("EMP Active Time")]
    public float m_EMPActiveTime = 10.0f;
    public float m_EMPRange = 30.0f;
    public Projectile m_projectile;

    public override string getFxDir() {
        return PrefabSingleton<Player>.instance.m_playerProfile.race == (int)Player.eRaceType.Alterian ? "A_Hacking" : "T_EMP";
    }

    /// <summary>
    /// Compares squared distances and excludes the edge: with a range of 30, a point 20 units off
    /// on both axes gives 800 &lt; 900 and is in range.
    /// </summary>
    public bool IsInRange(Vector2 position) {
        if ((targetPos - position).sqrMagnitude < m_EMPRange * m_EMPRange) {
            return true;
        }
        return false;
    }

    public override void initialize() {
        base.initialize();
    }

    public override void activate() {
        PlayfieldCameraController cam = BasicSingleton<PlayfieldCameraController>.instance;

        // With no projectile assigned nothing is launched, so onProjectileHit and its scheduled
        // kill never run.
        if (m_projectile != null) {
            Projectile proj = (Projectile)Instantiate(m_projectile);

            Vector3 projStartPos = new Vector3(cam.transform.position.x + (startLeftSide ? 30.0f : -30.0f), cam.transform.position.y + (startLeftSide ? 0.0f : -30.0f), cam.transform.position.z);
            Vector3 projTargetPos = new Vector3(targetPos.x, 0.0f, targetPos.y);

            transform.position = projTargetPos;

            proj.initialize(projStartPos, projTargetPos);
            proj.m_onHit += onProjectileHit;
            proj.m_delayedDestroyTime = m_EMPActiveTime;
        }
    }

    void onProjectileHit() {
        base.activate();
        List<Killable> buildings = BasicSingleton<Playfield>.instance.findKillableBuildingsInRadiusByGrid(targetPos, m_EMPRange);

        foreach (Killable k in buildings) {
            activateOperator<EMPKillableOp>(k, m_EMPActiveTime);
        }

        CWInvoke(kill, m_EMPActiveTime);
        CWUtil.playSoundGroup(typeName + "/hit", 0.0f, transform);
    }

    public override void CWUpdate() {
    }

    public override void CWLateUpdate() {
    }

    public override void OnDrawGizmos() {
        base.OnDrawGizmos();
        Gizmos.color = new Color(1.0f, 1.0f, 0.0f, 1.0f);
        GizmosExtra.GizmosDrawCircle(new Vector3(targetPos.x, 0.0f, targetPos.y), Vector3.up, m_EMPRange, 64);
    }
}
