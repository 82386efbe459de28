/*
 * Tracks one tutorial arrow and the transform it should sit under. Placement records the holder,
 * gives it a UIElementModifier if it has none, and asks the StoryController to recheck buttons on
 * its next update. spawnArrow then loads the named prefab from Resources, replacing any earlier
 * arrow, and parents a new instance to the holder. destroyArrow removes the current instance and
 * reports whether one existed.
 */
using UnityEngine;
using System;
using UnityEngine.UI;

public class StoryArrowHandler
{
    private GameObject m_currentArrowGo;
    private Transform m_currentArrowHolder;

    public bool isArrowVisible()
    {
        return m_currentArrowGo != null && m_currentArrowGo.activeInHierarchy;
    }

    public void setArrowTransform(Transform newTarget)
    {
        m_currentArrowHolder = newTarget;
    }

    public void placeArrowToBuilding(Building b)
    {
        if (!b)
            return;
        placeAndSpawnBuildingArrowToTransform(b.transform);
    }

    public void placeArrowToPos(string targetName, Vector2 p)
    {
        // Makes a new empty object at (p.x, 0, p.y), so the 2D point lands on the ground plane.
        // This class never destroys it.
        GameObject emptyObject = new GameObject();
        emptyObject.name = targetName;
        emptyObject.transform.Translate(new Vector3(p.x, 0, p.y));
        placeAndSpawnBuildingArrowToTransform(emptyObject.transform);
    }

    public void placeAndSpawnBuildingArrowToTransform(Transform t)
    {
        m_currentArrowHolder = t;

        UIElementModifier m = t.GetComponent<UIElementModifier>();
        if (m == null)
        {
            m = t.gameObject.AddComponent<UIElementModifier>();
            // The id drops the clone suffix, so a holder named "Tower(Clone)" gets the id "Tower".
            m.id = t.name.Replace("(Clone)", string.Empty);
        }

        Singleton<StoryController>.instance.m_checkButtonsOnNextUpdate = true;
    }
	
    public void spawnArrow(string arrowPrefabName, bool setAngleAndScale)
    {
        if (string.IsNullOrEmpty(arrowPrefabName) || m_currentArrowHolder == null)
            return;

        // An arrow already parented to the current holder is kept, so repeated calls don't respawn
        // it.
        if (m_currentArrowGo && m_currentArrowGo.transform.parent != null && m_currentArrowGo.transform.parent == m_currentArrowHolder)
            return;

        destroyArrow();

        m_currentArrowGo = Resources.Load<GameObject>("Prefabs/GUI/Tutorial Arrows/" + arrowPrefabName);

        if (m_currentArrowGo == null)
            return;

        m_currentArrowGo = GameObject.Instantiate(m_currentArrowGo) as GameObject;
        m_currentArrowGo.transform.SetParent(m_currentArrowHolder, false);
        
        if (setAngleAndScale)
        {
            m_currentArrowGo.transform.localEulerAngles = Vector3.zero;
            m_currentArrowGo.transform.localScale = Vector3.one;
        }
    }

    public bool destroyArrow()
    {
        if (m_currentArrowGo != null)
        {
            GameObject.Destroy(m_currentArrowGo);
            m_currentArrowGo = null;
            return true;
        }

        return false;
    }
}
