/*
 * Shows the result of a rank change. create fills in the old and new rank art, the new rank's name
 * and its reward. It then picks which editor-assigned objects show for a promotion, a demotion, a
 * first promotion or a repeat promotion, and plays a matching sound. The continue button reads
 * that visibility back: if a first-promotion object is active, it pays the reward and waits for
 * the fly-ups to finish before closing; otherwise it closes at once. create must run before
 * onContinueButton, which pays out of m_rankingInfo.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using System.Linq;

public class RankUpScreen : CWScreen
{
	#region exposed to editor
	[SerializeField]
	private Image[] m_previousRankImages;
	[SerializeField]
	private Image[] m_newRankImages;
	
	[SerializeField]
	private Text[] m_newRankDescriptionTexts;
	[SerializeField]
	private Text m_rewardQuantaText;
	[SerializeField]
	private GameObject m_quantaFlyupSource;
	
	[SerializeField]
	private GameObject[] m_showOnPromotionOnly;
	[SerializeField]
	private GameObject[] m_showOnDemotionOnly;

	[SerializeField]
	private GameObject[] m_showOnFirstPromotionOnly;
	[SerializeField]
	private GameObject[] m_showOnNonFirstPromotionOnly;
	#endregion

	/// <summary>
	/// Entry for the current rank from GameData.m_Rankings, kept from create so onContinueButton
	/// can pay its Reward.
	/// </summary>
	private GameData.RankingInfo m_rankingInfo;

	public void create(int currentRankingIndex, int previousRankingIndex, bool firstPromotion)
	{
		m_rankingInfo = Singleton<GameData>.instance.m_Rankings[currentRankingIndex];
		
		foreach(var newRankImage in m_newRankImages)
		{
			if (newRankImage)
			{
				newRankImage.sprite = CWUtil.getPlayerRankSprite(PrefabSingleton<Player>.instance.m_playerProfile.race, (byte)currentRankingIndex, eSpriteSize.Huge);
			}
		}

		foreach (var prevRankImage in m_previousRankImages)
		{
			if (prevRankImage)
			{
				prevRankImage.sprite = CWUtil.getPlayerRankSprite(PrefabSingleton<Player>.instance.m_playerProfile.race, (byte)previousRankingIndex, eSpriteSize.Huge);
			}
		}

		foreach (var rankDesc in m_newRankDescriptionTexts)
		{
			if (rankDesc)
			{
				rankDesc.text = CWUtil.getRankingName(currentRankingIndex);
			}
		}

		if (m_rewardQuantaText)
		{
			m_rewardQuantaText.text = m_rankingInfo.Reward.ToString();
		}

		// The comparison is strict, so an unchanged rank (equal indices) takes the demotion branch
		// and the defeat sound.
		bool isPromotion = currentRankingIndex > previousRankingIndex;
		showGameObjects(m_showOnDemotionOnly, !isPromotion);
		showGameObjects(m_showOnPromotionOnly, isPromotion);

		// These two calls set the flag onContinueButton reads: first-promotion objects end up
		// active only when both isPromotion and firstPromotion hold.
		showGameObjects(m_showOnFirstPromotionOnly, isPromotion && firstPromotion);
		showGameObjects(m_showOnNonFirstPromotionOnly, isPromotion && !firstPromotion);

		DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget(isPromotion ? "GUI/Evaluate/Victory" : "GUI/Evaluate/Defeat");
	}

	public void showGameObjects(GameObject[] list, bool visible)
	{
		foreach (var x in list)
			if (x != null)
				x.SetActive(visible);
	}

	public void onContinueButton()
	{
		// Any is false on an empty array, so with no first-promotion objects assigned the button
		// just hides the screen.
		bool canCollectQuanta = m_showOnFirstPromotionOnly.Any(x => x != null && x.activeSelf);
		if (canCollectQuanta)
		{
			var quantaAmount = (int)m_rankingInfo.Reward;
			if (PrefabSingleton<Player>.instance.m_debugEconomyActions)
			{
				Debug.LogFormat("Adding {0} quanta in Player.currentRank.set", quantaAmount);
			}

			PrefabSingleton<Player>.instance.AddResource(new TransactionParams { quantaAmount = quantaAmount });

			if (m_quantaFlyupSource)
			{
				CollectResourceSpawner.spawnCollectResource(eResourceType.Quanta, m_quantaFlyupSource, quantaAmount, false);
			}

			// Don't let the player spam the collect button and get multiple rewards.
			showGameObjects(m_showOnFirstPromotionOnly, false);

			if (ResourceHUDScreenController.instance)
			{
				// Point the user to the quanta counter, so it's obvious where the quanta went.
				ResourceHUDScreenController.instance.setRefresh(false);
			}

			StartCoroutine(hideAfterCollectorsAreGone());
		}
		else
		{
			hide();
		}
	}
	
	/// <summary>
	/// Polls every half second and closes once no CollectResource is left in the scene, so the
	/// quanta fly-up finishes first; the check comes after the first wait, so the screen stays up
	/// at least 0.5 s.
	/// </summary>
	private IEnumerator hideAfterCollectorsAreGone()
	{
		while (true)
		{
			yield return new WaitForSeconds(0.5f);
			if (FindObjectOfType<CollectResource>() == null)
			{
				break;
			}
		}

		hide();
	}
}
