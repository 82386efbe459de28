/*
 * Defines achievement tiers and per-player progress. AchievementSettings lists the tiers, each
 * with a goal, a reward and a social ID. AchievementData keeps one progress counter plus a reward
 * state per tier, and derives from them the current level, the fraction toward the next goal and
 * the summed available rewards. SetProgress, also reached through Increment, clamps the new value
 * and never lowers it. It marks newly reached tiers AVAILABLE, announces the highest one, queues a
 * homebase effect and saves the profile. RewardsTaken later moves AVAILABLE tiers to COLLECTED.
 */
using UnityEngine;
using System.IO;
using System;

[Serializable]
public class AchievementLevel
{
    public int Goal;
    public int Reward;
    public string SocialID;

    public AchievementLevel(int goal, int reward, string achivementID)
    {
        Goal = goal;
        Reward = reward;
        SocialID = achivementID;
    }

    public virtual int DescriptionValue
    {
        get { return Goal; }
    }
}

[Serializable]
public class DefeatOpponentAchievementLevel : AchievementLevel
{
    public int OpponentLevel;

    public DefeatOpponentAchievementLevel(int goal, int opponentXpLevel, int reward, string achivementID)
        : base(goal, reward, achivementID)
    {
        OpponentLevel = opponentXpLevel;
    }

    /// <summary>
    /// Base tiers expose their goal here, while this subclass exposes the opponent level instead.
    /// </summary>
    public override int DescriptionValue
    {
        get { return OpponentLevel; }
    }
}

[Serializable]
public class AchievementSettings
{
    public eAchievements EAchievement;
    public AchievementLevel[] Levels;

    public AchievementSettings(eAchievements enumVal, AchievementLevel[] levels)
    {
        EAchievement = enumVal;
        Levels = levels;
    }
}

public abstract class AchievementDataBase
{
    /// <summary>
    /// Backed by byte so that Serialize can write each state as a single byte.
    /// </summary>
    public enum eRewardState : byte
    {
        NOT_REACHED = 0,
        AVAILABLE = 1,
        COLLECTED = 2,
    }

    public eRewardState[] m_RewardState;

    public abstract float GetProgressPercentage();
    public abstract void Serialize(BinaryWriter bw);
    public abstract void Deserialize(BinaryReader br);

    protected AchievementDataBase()
    {
        // One state per tier; all start as NOT_REACHED, the zero default.
        m_RewardState = new eRewardState[AchievementController.MAX_ACHIEVEMENT_LEVEL];
    }

    public bool HasRewardAvailable()
    {
        for (int i = 0; i < AchievementController.MAX_ACHIEVEMENT_LEVEL; i++)
        {
            if (m_RewardState[i] == eRewardState.AVAILABLE)
                return true;
        }
        return false;
    }

    public void RewardsTaken()
    {
        for (int i = 0; i < AchievementController.MAX_ACHIEVEMENT_LEVEL; i++)
        {
            if (m_RewardState[i] == eRewardState.AVAILABLE)
                m_RewardState[i] = eRewardState.COLLECTED;
        }
    }
}

public class AchievementData : AchievementDataBase
{
    protected int m_Progress;
    public AchievementSettings m_Settings;

    public AchievementData(AchievementSettings settings)
    {
        m_Settings = settings;
        m_Progress = 0;
    }

    public int GetProgress()
    {
        return m_Progress;
    }

    public override float GetProgressPercentage()
    {
        // Once all three tiers are reached the bar is full.
        int level = GetCurrentLevel();
        if (level == AchievementController.MAX_ACHIEVEMENT_LEVEL)
            return 1f;

        int previousGoal = 0;
        if (level > 0)
            previousGoal = m_Settings.Levels[level - 1].Goal;

        // With goals 10, 50 and 100 and progress 30: level is 1 and previousGoal is 10, giving
        // (30-10)/(50-10) = 0.5.
        return (float)(m_Progress - previousGoal) / (float)(m_Settings.Levels[level].Goal - previousGoal);
    }

    /// <summary>
    /// Record layout is three state bytes followed by an Int32 progress, 7 bytes in total;
    /// Deserialize reads them back in the same order.
    /// </summary>
    public override void Serialize(BinaryWriter bw)
    {
        for (int i = 0; i < AchievementController.MAX_ACHIEVEMENT_LEVEL; i++)
            bw.Write((byte)m_RewardState[i]);
        bw.Write(m_Progress);
    }

    public override void Deserialize(BinaryReader br)
    {
        for (int i = 0; i < AchievementController.MAX_ACHIEVEMENT_LEVEL; i++)
            m_RewardState[i] = (eRewardState)br.ReadByte();
        m_Progress = br.ReadInt32();
    }

    public int GetCurrentLevel()
    {
        // Scans from the top tier down and returns how many tiers are reached, 0 to 3. With goals
        // 10, 50 and 100, progress 50 returns 2.
        for (int i = AchievementController.MAX_ACHIEVEMENT_LEVEL - 1; i >= 0; i--)
        {
            if (m_Progress >= m_Settings.Levels[i].Goal)
                return i + 1;
        }
        return 0;
    }

    public void SetProgress(int value)
    {
        var game = Singleton<GameController>.instance;
        // No progress is recorded outside Normal play mode or during the tutorial.
        if (game.m_playMode != GameCommandProcessor.Mode.Normal || Singleton<StoryController>.instance.isInTutorialMode())
            return;

        int previousLevelIndex = GetCurrentLevel() - 1;
        int maxGoal = m_Settings.Levels[AchievementController.MAX_ACHIEVEMENT_LEVEL - 1].Goal;
        // Progress is capped at the top goal and never decreases. With progress 30 and top goal
        // 100, a value of 20 keeps 30 and a value of 500 stores 100.
        m_Progress = Math.Max(m_Progress, Math.Min(maxGoal, value));
        int currentLevelIndex = GetCurrentLevel() - 1;

        // Visits only the tiers crossed by this update. Going from level 1 to level 3 visits
        // indices 1 and 2.
        for (int levelIndex = previousLevelIndex + 1; levelIndex <= currentLevelIndex; levelIndex++)
        {
            if (m_RewardState[levelIndex] == eRewardState.COLLECTED)
                continue;

            // Only the highest newly reached tier, and only if it was NOT_REACHED, shows the
            // message and reports to Social. Lower tiers crossed in the same jump just become
            // AVAILABLE.
            if (m_RewardState[levelIndex] == eRewardState.NOT_REACHED && levelIndex == currentLevelIndex)
            {
                string title = I2.Loc.LocalizationManager.GetTermTranslation(string.Format("Achievements/{0}/Title", m_Settings.EAchievement));
                SystemMessages.showMessageAt("Achievements/_Common/Achievement x reached level y",
                    SystemMessages.Location.NonBattle, null, new object[] { title, currentLevelIndex + 1 });
                ReportSocialProgress(m_Settings.Levels[levelIndex]);
            }

            m_RewardState[levelIndex] = eRewardState.AVAILABLE;

            HomebaseScreenController homebase = HomebaseScreenController.instance;
            // Falls back to looking up the screen; the effect is queued only if a homebase screen
            // is found.
            if (homebase == null)
                homebase = GUIController.instance.getScreenByType(ScreenType.homebase) as HomebaseScreenController;

            if (homebase != null)
            {
                PrefabSingleton<Player>.instance.addPostponedEffectEvent(new Player.PostponedEffectEvent()
                {
                    m_type = Player.PostponedEffectType.AchievementUnlocked,
                    m_location = Player.PostponedEffectLocation.HomeBase,
                    m_effectTargetTransform = homebase.m_achievementsNotification.transform,
                    m_effectPrefabName = "achievementEffect"
                }, true);
            }
        }

        if (HomebaseScreenController.instance != null)
            HomebaseScreenController.instance.requestAchievementsNotificationUpdate();

        // The save runs on every call that passes the mode check, even when progress did not
        // change.
        game.SavePlayerData(GameController.SaveFlags.Profile, false);
    }

    private void ReportSocialProgress(AchievementLevel level)
    {
        if (string.IsNullOrEmpty(level.SocialID))
            return;

        // Measured against this tier's goal, which progress already meets, so the value is at
        // least 100. For example, 120 against a goal of 100 gives 120.
        double percent = 100d * m_Progress / level.Goal;
        Social.ReportProgress(level.SocialID, percent, success =>
        {
            if (success)
            {
                Singleton<TrackingManager>.instance.AchievementCompleted(new TrackingManager.AchievementParams()
                {
                    Achievement_name = level.SocialID,
                    Achievement_reward = level.Reward
                });
                Debug.Log("Achievement unlocked:" + level.SocialID);
            }
            else
            {
                Debug.Log("Unlocking Achievement failed!:" + level.SocialID);
            }
        });
    }

    /// <summary>
    /// Sums rewards of AVAILABLE tiers only; COLLECTED and unreached tiers add nothing.
    /// </summary>
    public int GetRewardQuantaValue()
    {
        int total = 0;
        for (int i = 0; i < AchievementController.MAX_ACHIEVEMENT_LEVEL; i++)
        {
            if (m_RewardState[i] == eRewardState.AVAILABLE)
                total += m_Settings.Levels[i].Reward;
        }
        return total;
    }

    public void Increment(int incrementBy = 1)
    {
        SetProgress(m_Progress + incrementBy);
    }
}
