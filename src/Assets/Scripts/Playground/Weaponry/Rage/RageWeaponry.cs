/*
 * Applies a timed rage area for m_rageActiveTime seconds around targetPos. On activation it
 * registers itself in a shared static list and gives every unit then within m_rageRange a
 * RageUnitOp running for the same time. Other code can call IsInRageRange to test a point against
 * all active rage areas. kill removes it from the list and cancels the pending timer.
 */
using UnityEngine;
using System.Collections.Generic;

public class RageWeaponry : Weaponry, ISheetLoadable {
    [LoadFromSheet("Rage Active Time")]
    public float m_rageActiveTime = 10.0f;
    public float m_rageRange = 30.0f;

    public static List<RageWeaponry> activeRageWeaponries = new List<RageWeaponry>();
    public static bool IsInRageRange(Vector2 position) {
        for (int i = 0; i < activeRageWeaponries.Count; ++i) {
            if (activeRageWeaponries[i].IsInRange(position)) return true;
        }
        return false;
    }
    public bool IsInRange(Vector2 position) {
        // Compares squared distances to avoid a square root; a point exactly on the edge counts as
        // outside.
        if ((targetPos - position).sqrMagnitude < m_rageRange * m_rageRange) {
            return true;
        }
        return false;
    }

    public override string getFxDir() {
        return "T_rage";
    }

    public override void initialize() {
        base.initialize();
        // The expiry timer starts here, at initialization, not at activation.
        CWInvoke(kill, m_rageActiveTime);
    }

    public override void activate() {
        base.activate();
        activeRageWeaponries.Add(this);

        // Units are gathered only once; units entering the area later get no RageUnitOp from here.
        List<Unit> units = BasicSingleton<BattleController>.instance.findUnitsInRadius(targetPos, m_rageRange);

        foreach (Unit u in units) {
            RageUnitOp r = u.gameObject.GetComponent<RageUnitOp>();

            // Reuses an existing component so a unit holds at most one RageUnitOp.
            if (r == null) {
                r = u.gameObject.AddComponent<RageUnitOp>();
            }

            r.activate(m_rageActiveTime);
        }
    }

    public override void CWUpdate() {
        if (!m_isActive) {

            return;
        }

    }

    public override void CWLateUpdate() {
    }

    public override void kill() {
        activeRageWeaponries.Remove(this);
        // Cancelling the timer keeps an early kill from running a second time when the timer
        // fires.
        CWCancelInvoke(kill);
        base.kill();
    }

    public override void OnDrawGizmos() {
        base.OnDrawGizmos();
        Gizmos.color = new Color(1.0f, 1.0f, 0.0f, 1.0f);
        // targetPos is a ground point, so its y becomes the world z axis.
        GizmosExtra.GizmosDrawCircle(new Vector3(targetPos.x, 0.0f, targetPos.y), Vector3.up, m_rageRange, 64);
    }
}
