/*
 * Hands the target to the battle's hero, if there is one, sets the hero's missile damage from the
 * sheet value, and then removes itself at once. Its effect folder name is empty, so the base class
 * creates no aim or effect object.
 */
using UnityEngine;

public class TerranHeroWeaponry : Weaponry, ISheetLoadable {
    [LoadFromSheet("MissileDamage")]
    public float m_missileDamage = -1.0f;

    public override string getFxDir() {
        return string.Empty;
    }

    public override void activate() {
        base.activate();

        if (BasicSingleton<BattleController>.instance.m_hero != null) {
            TerranHeroController terranHero = BasicSingleton<BattleController>.instance.m_hero.GetComponent<TerranHeroController>();
            terranHero.m_projDamage = m_missileDamage;
            terranHero.start(targetPos);
        }
        kill();
    }

    public override void CWUpdate() {
    }

    public override void CWLateUpdate() {
    }
}
