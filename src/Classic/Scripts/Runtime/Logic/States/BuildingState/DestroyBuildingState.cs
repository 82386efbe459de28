/*
 * Plays a building's destruction: playDestroy drops the transform to y = 0, spawns the explosion
 * decal through playFXAndDie and moves it under the playfield's buildings root, right after the
 * building. The decal goes away through removeDecal, called by an animation event, or when the
 * battle closes, where kill also unsubscribes itself.
 */
using UnityEngine;
using System;

[System.Serializable]
[AddComponentMenu("CW/States/Building/DestroyBuildingState")]
public class DestroyBuildingState : BuildingState
{
	public GameObject m_explosionDecal;
	GameObject m_fxInst;

	public DestroyBuildingState() : base() { }
    
    public override void Awake ()
    {
        base.Awake();

        BattleController.instance.m_onBattleClose += kill;
    }
    public void playDestroy(Transform t)
    {
        Vector3 position = t.position;
        position.y = 0;
        t.position = position;
        m_fxInst = playFXAndDie(m_explosionDecal, t);
        if (m_fxInst != null)
        {
            m_fxInst.transform.SetParent(Playfield.instance.m_buildingsRootTransform);
            m_fxInst.transform.SetSiblingIndex(t.GetSiblingIndex() + 1);
        }
    }

    public void removeDecal()
    {//Called on Animation event
        if (m_fxInst)
        {
            Destroy(m_fxInst);
            m_fxInst = null;
        }
    }

    void kill()
    {
        BattleController.instance.m_onBattleClose -= kill;
        Destroy(m_fxInst);
    }
}
