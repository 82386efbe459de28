/*
 * Holds twenty achievement settings and their runtime progress records, both indexed by
 * eAchievements value. postLoadFromSheet must run after m_Settings is filled, so that one
 * AchievementData exists per setting. WriteAchievementProgress and ReadAchievementProgress then
 * save and restore progress as a count followed by each record's bytes.
 */
using UnityEngine;
using System.IO;
using System;

[PrefabAttribute("managers/CWAchievementController", true, "Controllers")]
[Serializable]
public class AchievementController : PrefabSingleton<AchievementController>
{
    public const int MAX_ACHIEVEMENT_LEVEL = 3;

    [NonSerialized]
    public AchievementData[] m_Achievements;
    public AchievementSettings[] m_Settings;

    public AchievementController()
    {
        m_Achievements = new AchievementData[20];
        m_Settings = new AchievementSettings[20];
    }

    public MemoryStream WriteAchievementProgress()
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(ms);

        // The count prefix tells the reader how many records follow.
        bw.Write(m_Achievements.Length);
        foreach (var ach in m_Achievements)
            ach.Serialize(bw);

        // The stream is returned positioned after the last byte written.
        return ms;
    }

    public void ReadAchievementProgress(MemoryStream ms)
    {
        var br = new BinaryReader(ms);

        try
        {
            // Records are filled in place, so postLoadFromSheet must already have created them.
            // Any read error is caught, which leaves earlier records restored and later ones
            // untouched.
            int achievementCnt = br.ReadInt32();
            for (int i = 0; i < achievementCnt; i++)
                m_Achievements[i].Deserialize(br);
        }
        catch(Exception e)
        {}
    }
    #region accesors
    public AchievementSettings GetSetting(eAchievements ach)
    {
        return m_Settings[(int)ach];
    }
    #endregion

    #region google sheet related

    public void postLoadFromSheet()
    {
        for( int i = 0; i < 20; i++ )
        {
            m_Achievements[i] = new AchievementData(m_Settings[i]);
        }
    }

    public AchievementData GetAchievement(eAchievements eAchievements)
    {
        return m_Achievements[(int)eAchievements];
    }

    #endregion google sheet related

}
