/*
 * Overlay for a battle replay: init shows the enemy name, resets timer and speed and shows the
 * during-replay objects; the caller feeds remaining seconds through setTime, reads getSpeed, and
 * calls onReplayEnd to swap to the after-replay objects.
 */
using UnityEngine;
using UnityEngine.UI;

public class ReplayScreen : CWScreen
{
	public Text   m_nameText       = null;
	public Text   m_timeText	   = null;
	public Text	  m_speedAmountText= null;
	private int   m_currentTimeSeconds = 0;
	public GameObject[] m_duringReplayElements = null;
	public GameObject[] m_afterReplayElements  = null;

	/// <summary>
	/// The speed button cycles 1x, 2x, 4x and back to 1x, the modulo wrapping index 2 to 0.
	/// </summary>
	private int[] m_replaySpeeds = new int[] { 1, 2, 4};
	private int m_currentSpeedIndex = 1;

	public int getSpeed()
	{
		return m_replaySpeeds[m_currentSpeedIndex];
	}

	public void init(string enemyName)
	{
		if (m_nameText)
		{
			m_nameText.text = enemyName;
		}
		m_currentTimeSeconds = 0;

		// Every replay starts at 1x, whatever index was left from the last one.
		setSpeed(0);
		setGuiState(true);
	}

	public void setTime(int remainingSeconds)
	{
		if (m_timeText)
		{
			// The text is rewritten only on change; since init resets the stored value to 0, a
			// first call with 0 leaves the text as it was.
			if (remainingSeconds != m_currentTimeSeconds)
			{
				m_currentTimeSeconds = remainingSeconds;
				m_timeText.text = HumanReadableTimer.formatTime( m_currentTimeSeconds, false );
			}
		}
	}

	public void onMapButton()
	{
		Singleton<GameController>.instance.goToGalaxyMap(false);
	}

	public void onSpeedButton()
	{
		m_currentSpeedIndex = (m_currentSpeedIndex + 1) % m_replaySpeeds.Length;
		setSpeed(m_currentSpeedIndex);
	}

	private void setSpeed(int speedIndex)
	{
		m_currentSpeedIndex = speedIndex % m_replaySpeeds.Length;
		if (m_speedAmountText)
		{
			m_speedAmountText.text = "{0}x";
			CWUtil.localizeTranslationFormat(m_speedAmountText, m_replaySpeeds[m_currentSpeedIndex]);
		}
	}

	public void onReplayEnd()
	{
		setGuiState(false);
	}

	public void onReplayReplayButton()
	{
		setGuiState(true);
	}

	private void setGuiState(bool duringReplay)
	{
		foreach (var go in m_afterReplayElements)
		{
			go.SetActive(!duringReplay);
		}

		foreach (var go in m_duringReplayElements)
		{
			go.SetActive(duringReplay);
		}
	}
}
