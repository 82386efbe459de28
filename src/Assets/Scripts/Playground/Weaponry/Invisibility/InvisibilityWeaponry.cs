/*
 * Makes units within m_InvisibilityRange of the target invisible for m_InvisibilityActiveTime
 * seconds. initialize places the object and schedules kill, so the lifetime counts from initialize
 * and includes the deploy delay. activate then gives each unit in range an InvisibilityUnitOp.
 */
using UnityEngine;
using System.Collections.Generic;

public class InvisibilityWeaponry : Weaponry, ISheetLoadable {
    [LoadFromSheet("Invisibility Active Time")]
    public float m_InvisibilityActiveTime = 10.0f;
    public float m_InvisibilityRange = 30.0f;

    public Material m_unitMaterial;

    public override string getFxDir() {
        return "A_Invisibility";
    }

    public override void kill() {
        // Cancelling first keeps the scheduled kill from running again after an early kill.
        CWCancelInvoke(kill);
        base.kill();
    }

    public override void initialize() {
        base.initialize();

        transform.position = new Vector3(targetPos.x, 0.5f, targetPos.y);
        CWInvoke(kill, m_InvisibilityActiveTime);
    }

    public override void activate() {
        base.activate();

        List<Unit> units = BasicSingleton<BattleController>.instance.findUnitsInRadius(targetPos, m_InvisibilityRange);

        foreach (Unit u in units) {
            InvisibilityUnitOp inv = u.gameObject.GetComponent<InvisibilityUnitOp>();

            // A unit gets its own copy of m_unitMaterial only the first time; later casts reuse
            // its existing operator and material and just call activate with the new duration.
            if (inv == null) {
                inv = u.gameObject.AddComponent<InvisibilityUnitOp>();
                inv.m_material = new Material(m_unitMaterial);
            }

            inv.activate(m_InvisibilityActiveTime);
        }
    }

    public override void CWUpdate() {
        if (!m_isActive) {
            return;
        }

    }

    public override void CWLateUpdate() {
    }

    public override void OnDrawGizmos() {
        base.OnDrawGizmos();
        Gizmos.color = new Color(1.0f, 1.0f, 0.0f, 1.0f);
        GizmosExtra.GizmosDrawCircle(new Vector3(targetPos.x, 0.0f, targetPos.y), Vector3.up, m_InvisibilityRange, 64);
    }
}
