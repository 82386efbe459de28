/*
 * Shows one achievement's state in a list row. UpdateElement pulls the achievement's data from the
 * AchievementController, fills the localized title, description, reward and progress, and toggles
 * object groups and level icons. OnClaimRewards grants the pending quanta, marks the reward taken
 * and calls UpdateElement again. The cached m_achievementData is set only by UpdateElement, so
 * UpdateElement must run before OnClaimRewards or compare can rely on it.
 */
using System.Linq;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class AchievementElement : MonoBehaviour
{
	public eAchievements m_Achievement;

	public Text m_Title;

	public Text m_Desc;

	public Text m_RewardAmount;

	public Text m_RewardAmount2;

	public Text m_ProgressValue;

	public Slider m_Progress;

	public Button m_ClaimReward;

	public Image[] m_Levels;

	public Image m_sliderGlow;

	[Tooltip("UNUSED")]
	public Material NormalMat;

	[Tooltip("UNUSED")]
	public Material GreyscaleMat;

	public GameObject[] m_HideOnAchievementCompleted;

	public GameObject[] m_ShowOnAchievementCompleted;

	public GameObject[] m_HideOnRewardClaimable;

	public GameObject[] m_ShowOnRewardClaimable;

	/// <summary>
	/// Cached by UpdateElement and null until the first update.
	/// </summary>
	private AchievementData m_achievementData;

	public EnabledDisabledGraphic[] m_changeGraphicOnCompleted;

	[Range(0f, 1f)]
	public float m_sliderGlowMinAlphaAtValue = 0.05f;

	[Range(0f, 1f)]
	public float m_sliderGlowMaxAlphaAtValue = 0.15f;

	protected void SetArrayActive(GameObject[] goa, bool show)
	{
		foreach (GameObject gameObject in goa)
		{
			gameObject.SetActive(show);
		}
	}

	/// <summary>
	/// Sets hide active to swap and show active to !swap. With swap false the hide group turns off
	/// and the show group on; with swap true it is the reverse.
	/// </summary>
	protected void HideShow(GameObject[] hide, GameObject[] show, bool swap = false)
	{
		SetArrayActive(hide, swap);
		SetArrayActive(show, !swap);
	}

	public void UpdateElement()
	{
		m_achievementData = PrefabSingleton<AchievementController>.instance.GetAchievement(m_Achievement);
		m_Title.text = LocalizationManager.GetTermTranslation(string.Format("Achievements/{0}/Title", m_Achievement));
		int currentLevel = m_achievementData.GetCurrentLevel();
		int previousLevel = Mathf.Max(currentLevel - 1, 0);
		// The index is clamped to MAX_ACHIEVEMENT_LEVEL - 1. A completed achievement, whose
		// current level equals the maximum, therefore shows its last level instead of reading past
		// the array.
		AchievementLevel achievementLevel = m_achievementData.m_Settings.Levels[Mathf.Min(currentLevel, AchievementController.MAX_ACHIEVEMENT_LEVEL - 1)];
		// A reached level whose reward is not yet collected is shown in place of the current one,
		// with the progress widgets hidden. Example: current level 2, level 1 not COLLECTED, so
		// Levels[1] is shown. At level 0 both indices are 0 and this branch is skipped.
		if (previousLevel != currentLevel && m_achievementData.m_RewardState[previousLevel] != AchievementDataBase.eRewardState.COLLECTED)
		{
			achievementLevel = m_achievementData.m_Settings.Levels[previousLevel];
			m_ProgressValue.gameObject.SetActive(false);
			m_Progress.gameObject.SetActive(false);
		}
		else
		{
			m_ProgressValue.gameObject.SetActive(true);
			m_Progress.gameObject.SetActive(true);
		}
		bool isCompleted = currentLevel >= AchievementController.MAX_ACHIEVEMENT_LEVEL;
		m_RewardAmount.text = achievementLevel.Reward.ToString();
		m_ProgressValue.text = string.Format("{0}/{1}", m_achievementData.GetProgress(), achievementLevel.Goal);
		m_Progress.minValue = 0f;
		m_Progress.maxValue = achievementLevel.Goal;
		m_Progress.value = m_achievementData.GetProgress();
		Color color = m_sliderGlow.color;
		// Glow alpha ramps from 0 to 1 as normalized progress moves between the two thresholds.
		// With 0.05 and 0.15, progress 0.10 gives alpha 0.5, and anything at or below 0.05 gives
		// 0.
		color.a = Mathf.Clamp01(Mathf.InverseLerp(m_sliderGlowMinAlphaAtValue, m_sliderGlowMaxAlphaAtValue, m_Progress.normalizedValue));
		m_sliderGlow.color = color;
		string term = string.Format("Achievements/{0}/Description", m_Achievement);
		// These two achievements format an extra value into their description: a ranking name, or
		// a hero display name built from the player's race.
		if (m_Achievement == eAchievements.ChainOfCommand)
		{
			m_Desc.text = string.Format(LocalizationManager.GetTermTranslation(term), CWUtil.getRankingName(achievementLevel.DescriptionValue));
		}
		else if (m_Achievement == eAchievements.UnfairAdvantage)
		{
			m_Desc.text = string.Format(LocalizationManager.GetTermTranslation(term), achievementLevel.DescriptionValue, CWUtil.getDisplayName(CWUtil.getRaceName(PrefabSingleton<Player>.instance.m_playerProfile.race)[0] + "_Hero"));
		}
		else
		{
			m_Desc.text = string.Format(LocalizationManager.GetTermTranslation(term), achievementLevel.DescriptionValue);
		}
		bool hasReward = m_achievementData.HasRewardAvailable();
		if (hasReward && (bool)m_RewardAmount2)
		{
			m_RewardAmount2.text = m_achievementData.GetRewardQuantaValue().ToString();
		}
		// Waiting-state objects show only while the achievement is neither completed nor
		// claimable. Claimable objects show whenever a reward is available.
		SetArrayActive(m_HideOnRewardClaimable, !isCompleted && !hasReward);
		SetArrayActive(m_ShowOnRewardClaimable, hasReward);
		HideShow(m_HideOnAchievementCompleted, m_ShowOnAchievementCompleted, !isCompleted);
		EnabledDisabledGraphic[] changeGraphicOnCompleted = m_changeGraphicOnCompleted;
		for (int j = 0; j < changeGraphicOnCompleted.Length; j++)
		{
			EnabledDisabledGraphic enabledDisabledGraphic = changeGraphicOnCompleted[j];
			if (enabledDisabledGraphic != null)
			{
				enabledDisabledGraphic.changeGraphic(!isCompleted);
			}
		}
		// Enables the first currentLevel icons and disables the rest. m_Levels needs at least
		// MAX_ACHIEVEMENT_LEVEL entries.
		for (int i = 1; i <= AchievementController.MAX_ACHIEVEMENT_LEVEL; i++)
		{
			if (i <= currentLevel)
			{
				m_Levels[i - 1].enabled = true;
			}
			else
			{
				m_Levels[i - 1].enabled = false;
			}
		}
	}

	public void OnClaimRewards()
	{
		// The amount is read before RewardsTaken, so the grant, the collect effect and the stats
		// all use the reward being claimed.
		int rewardQuantaValue = m_achievementData.GetRewardQuantaValue();
		PrefabSingleton<Player>.instance.AddResource(new TransactionParams
		{
			quantaAmount = rewardQuantaValue
		});
		CollectResourceSpawner.spawnCollectResource(eResourceType.Quanta, base.gameObject, rewardQuantaValue, true);
		Singleton<GameStats>.instance.QuantaRewardFromAchievements(rewardQuantaValue);
		m_achievementData.RewardsTaken();
		UpdateElement();
		if ((bool)HomebaseScreenController.instance)
		{
			HomebaseScreenController.instance.requestAchievementsNotificationUpdate();
		}
		if ((bool)ResourceHUDScreenController.instance)
		{
			ResourceHUDScreenController.instance.setRefresh(false);
		}
	}

	/// <summary>
	/// Orders rows by the achievement's enum value. Rows where either element or its cached data is
	/// null compare as equal.
	/// </summary>
	public static int compare(AchievementElement ae1, AchievementElement ae2)
	{
		if (ae1 == null || ae2 == null || ae1.m_achievementData == null || ae2.m_achievementData == null)
		{
			return 0;
		}
		return ae1.m_Achievement - ae2.m_Achievement;
	}
}
