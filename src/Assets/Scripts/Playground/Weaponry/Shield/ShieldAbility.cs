/*
 * Protects the circle of m_ShieldRange around the target for m_ShieldActiveTime seconds by listing
 * itself in a static registry that IsInShieldRange queries. initialize places the object,
 * registers it at once, before the deploy delay, and schedules kill. The entry is removed in
 * OnDisable, which runs when kill destroys the object.
 */
using UnityEngine;
using System.Collections.Generic;

public class ShieldAbility : Weaponry, ISheetLoadable {
    [LoadFromSheet("Shield Active Time")]
    public float m_ShieldActiveTime = 10.0f;
    public float m_ShieldRange = 30.0f;
    public float m_DamageReductionPercentage = 60.0f;

    public static List<ShieldAbility> activeShieldAreas = new List<ShieldAbility>();

    public override string getFxDir() {
        return "A_Shield";
    }

    public bool IsInRange(Vector3 position) {
        // Compares on the ground plane, matching the x and z of the 3D position against the 2D
        // target.
        if ((targetPos - new Vector2(position.x, position.z)).sqrMagnitude < m_ShieldRange * m_ShieldRange) {
            return true;
        }
        return false;
    }

    public static ShieldAbility IsInShieldRange(Vector3 position) {
        // Returns the first registered shield, in registration order, that contains the position,
        // or null when none does.
        for (int i = 0; i < activeShieldAreas.Count; ++i) {
            if (activeShieldAreas[i].IsInRange(position)) return activeShieldAreas[i];
        }
        return null;
    }

    public override void OnDisable() {
        base.OnDisable();
        if (activeShieldAreas.Contains(this)) {
            activeShieldAreas.Remove(this);
        }
    }

    public override void kill() {
        base.kill();
    }

    public override void initialize() {
        base.initialize();
        transform.position = new Vector3(targetPos.x, 0.0f, targetPos.y);

        onShieldCompleted();
    }

    public void onShieldCompleted() {
        activeShieldAreas.Add(this);
        CWInvoke(kill, m_ShieldActiveTime);
    }

    public override void CWUpdate() {
        if (!m_isActive) {
            return;
        }

    }

    public override void CWLateUpdate() {
    }
}
