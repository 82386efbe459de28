/*
 * Pairs a projectile prefab with a damage multiplier; setup derives m_id from the prefab's name
 * through CWUtil, and leaves m_id unchanged when no prefab is set.
 */
using UnityEngine;

[System.Serializable]
public class DamageMultAganstProjectile
{
    public GameObject m_projectile;
    public float m_damageMultiplier;

    [HideInInspector]
    public string m_id;

    public void setup()
    {      
        if (m_projectile != null)
        {
            m_id = CWUtil.getPrefabBaseClassName(m_projectile.name);
        }
    }
}
