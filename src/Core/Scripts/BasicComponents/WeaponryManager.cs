using System.Collections.Generic;
using UnityEngine;

// The battle's weaponry slots (the player's available weaponries by index): readiness, deploy cost and use counts.
public class WeaponryManager : UpdatableSingleton<WeaponryManager> {
    int[] m_usage = new int[Player.kMaxWeaponry];
    float[] m_lastUseTime = new float[Player.kMaxWeaponry];

    public void initialize() {
        for (int i = 0; i < Player.kMaxWeaponry; ++i) {
            m_usage[i] = 0;
            m_lastUseTime[i] = float.NegativeInfinity;
        }
    }

    Weaponry getPrefab(int idx) {
        return PrefabSingleton<Player>.instance.getAvailableWeaponryPrefab(idx);
    }

    public int getWeaponryCount() {
        return PrefabSingleton<Player>.instance.nAvailableWeaponries();
    }

    public int getWeaponryUsage(int idx) {
        return m_usage[idx];
    }

    public bool anyWeaponryFired() {
        foreach (int usage in m_usage) {
            if (usage > 0) return true;
        }
        return false;
    }

    // ready again once its repeat delay has passed since the last use
    public bool isWeaponryReady(int idx) {
        Weaponry prefab = getPrefab(idx);
        return prefab != null && GameController.time - m_lastUseTime[idx] >= prefab.m_repeatDelay;
    }

    // the sheet's DeployCost row gives the cost of each further use; the last one holds for the rest
    public int getWeaponryDeployCost(int idx) {
        Weaponry prefab = getPrefab(idx);
        if (prefab == null) return 0;

        List<int> costs = Singleton<GameData>.instance.getDeployCosts(prefab.typeName);
        return costs.Count == 0 ? 0 : costs[Mathf.Min(m_usage[idx], costs.Count - 1)];
    }

    // an inactive weaponry at the player's level of it, counted as used
    public Weaponry createWeaponry(int idx) {
        Weaponry prefab = getPrefab(idx);
        if (prefab == null) return null;

        Player player = PrefabSingleton<Player>.instance;
        UnitTypeDescriptor utd = player.getUnitTypeDescriptor(prefab.typeName);
        int level = player.m_debugUseDemoWeaponries ? player.m_debugWeaponryLevel : (utd != null ? utd.m_level : 1);

        GameObject go = Singleton<CWFactory>.instance.create(prefab.typeName, level);
        if (go == null) return null;
        go.SetActive(false);

        m_usage[idx]++;
        m_lastUseTime[idx] = GameController.time;
        return go.GetComponent<Weaponry>();
    }
}
