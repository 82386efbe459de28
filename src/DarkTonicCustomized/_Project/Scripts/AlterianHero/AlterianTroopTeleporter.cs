/*
 * Teleports a troop's units in one at a time rather than all together. playFx stops this
 * transform's sounds, plays the fly-in sound, then repeats startUnitFx every m_timeBetweenSpawn
 * seconds. Each tick places a teleport effect on the next unit and schedules enableUnit after
 * m_unitEnableTimeOffset. enableUnit turns that unit on and attaches its deploy animation. The two
 * callbacks share m_unitCnt and m_curUnit, and the carrier destroys itself once the last unit has
 * been handled.
 */
using UnityEngine;
using DarkTonic.MasterAudio;

public class AlterianTroopTeleporter : Carrier
{

    public float m_timeBetweenSpawn = 0.3f;
    public float m_unitEnableTimeOffset = 0.2f;
    public float m_animSpeed =0.3f;
    public Material m_unitDeployMat;
    private int m_unitCnt = 0;
    private int m_curUnit = 0;
    private int m_finishedAnimCount = 0;

    public override void playFx()
    {
        MasterAudio.StopAllSoundsOfTransform(this.transform);
        if (m_flyInSound)
        {
            MasterAudio.PlaySound3DFollowTransform(m_flyInSound.name, transform);
        }
        CWInvokeRepeating(startUnitFx, 0, m_timeBetweenSpawn);
    }

    private void startUnitFx()
    {
        // enableUnit reads m_curUnit only when it fires, so it targets this unit only while the
        // offset (0.2 s by default) is shorter than the spawn interval (0.3 s).
        m_curUnit = m_unitCnt;
        var unitTeleportFX = Singleton<CWFactory>.instance.create("unit_alt_teleport_vfx");
        if (unitTeleportFX != null)
        {
            unitTeleportFX.transform.position = m_troopToDeploy.m_units[m_curUnit].transform.position;
            if ( m_deploySound)
            {
                MasterAudio.PlaySound3DAtVector3AndForget(m_deploySound.name, unitTeleportFX.transform.position);
            }
            CWInvoke(enableUnit, m_unitEnableTimeOffset);
        }
        m_unitCnt++;
        // With 4 units, ticks handle indices 0 to 3 and the fourth tick cancels the repeat.
        if(m_unitCnt>= m_troopToDeploy.m_units.Length)
          CWCancelInvoke(startUnitFx);
    }

    /// <summary>
    /// Left empty: units are enabled one by one through enableUnit instead.
    /// </summary>
    public override void enableUnits()
    {
    }

    private void enableUnit()
    {
        Unit unit = m_troopToDeploy.m_units[m_curUnit];
        enableUnit(unit);

        var animFx = unit.gameObject.AddComponent<AlterianUnitDeployFX>();
        animFx.m_animSpeed = m_animSpeed;
        animFx.m_unitDeployMat = m_unitDeployMat;
        
        // m_unitCnt only reaches Length after the final tick, so only the last delayed call
        // destroys the carrier.
        if (m_unitCnt >= m_troopToDeploy.m_units.Length)
        {
            Destroy(this.gameObject);
        }
    }
}
