/*
 * Heals every unit inside m_healingRange of the target from a fixed pool of m_healingHP, spread
 * over m_healingActiveTime seconds, and removes itself once the pool is spent. initialize starts
 * healUnits every 0.1 s right away, so healing does not wait for the deploy delay that gates
 * activate.
 */
using UnityEngine;
using System.Collections.Generic;

public class HealingAbility : Weaponry, ISheetLoadable {
    /// <summary>
    /// Static, so it is shared by all healing abilities; each initialize overwrites it with its own
    /// rate.
    /// </summary>
    public static float m_healPerSec = 0;

    private float m_healPerPass;
    private float m_hpLeft;

    private float m_time;
    private float m_timer;
    private float m_lastTime;

    [LoadFromSheet("Healing HP")]
    public float m_healingHP = 1000.0f;
    public float m_healingActiveTime = 10.0f;
    public float m_healingRange = 30.0f;

    public override string getFxDir() {
        return "T_Medkit";
    }

    public override void kill() {
        base.kill();
    }

    public override void initialize() {
        base.initialize();

        CircleMesh cm = GetComponent<CircleMesh>();

        if (cm) {
            cm.m_radius = m_healingRange;
            cm.recalculateMesh();
            cm.visible = true;
        }

        transform.position = new Vector3(targetPos.x, 0.5f, targetPos.y);

        // Example: 1000 HP over 10 s gives 100 HP per second, so a 0.1 s tick grants 10 HP to each
        // unit in range.
        m_healPerSec = m_healingHP / m_healingActiveTime;
        m_hpLeft = m_healingHP;
        m_time = m_healingActiveTime;
        m_timer = GameController.time;
        m_lastTime = GameController.time;

        CWInvokeRepeating(healUnits, 0.0f, 0.1f);
    }

    void healUnits() {
        BattleController bc = BasicSingleton<BattleController>.instance;

        int c = bc.activeUnitCount;

        // Uses the real time since the last tick rather than the 0.1 s interval; the first tick
        // runs immediately, sees a dT of 0 and heals nothing.
        var dT = GameController.time - m_lastTime;
        m_lastTime = GameController.time;

        float gainHp = m_healPerSec * dT;

        if (m_hpLeft < gainHp) {
            gainHp = m_hpLeft;
        }

        List<Unit> units = BasicSingleton<BattleController>.instance.findUnitsInRadius(targetPos, m_healingRange);

        for (int i = 0; i < units.Count; i++) {
            units[i].heal(gainHp);
        }

        // The pool is reduced once per tick, not once per unit, so the number of units in range
        // does not shorten the duration.
        m_hpLeft -= gainHp;

        if (m_hpLeft <= 0.0f) {
            m_timer -= GameController.time;

            CWCancelInvoke(healUnits);
            kill();
        }
    }


    public override void CWUpdate() {
    }

    public override void CWLateUpdate() {
    }

    public override void OnDrawGizmos() {
        base.OnDrawGizmos();
        Gizmos.color = new Color(1.0f, 1.0f, 0.0f, 1.0f);
        GizmosExtra.GizmosDrawCircle(new Vector3(targetPos.x, 0.0f, targetPos.y), Vector3.up, m_healingRange, 64);
    }
}
