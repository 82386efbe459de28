/*
 * playFade sets up a timed fade that Update steps each frame by linear interpolation, while
 * setFade jumps straight to a value and stops any running fade.
 */
using System;
using UnityEngine;

// A full-screen black overlay: 0 = transparent, 1 = black.
[PrefabAttribute("managers/ScreenFader", true)]
public class ScreenFader : PrefabSingleton<ScreenFader>
{
	public float m_fade = 0.0f;
	public bool m_renderEnabled = false;

	bool m_fading = false;
	float m_fadeFrom;
	float m_fadeTo;
	float m_fadeDuration;
	float m_fadeTime;
	Action m_onFadeEnd;

	public void setFade(float fade)
	{
		m_fading = false;
		m_fade = Mathf.Clamp01(fade);
		m_renderEnabled = true;
	}

	// fadeIn: the scene fades in from black; otherwise it fades out to black
	public void playFade(bool fadeIn, float seconds, Action onFadeEnd = null)
	{
		m_fadeFrom = fadeIn ? 1.0f : 0.0f;
		m_fadeTo = 1.0f - m_fadeFrom;
		m_fadeDuration = seconds;
		m_fadeTime = 0.0f;
		m_onFadeEnd = onFadeEnd;
		m_fade = m_fadeFrom;
		m_renderEnabled = true;
		m_fading = true;
	}

	public void enableRender(bool enable)
	{
		m_renderEnabled = enable;
	}

	void Update()
	{
		if (!m_fading)
			return;

		m_fadeTime += Time.deltaTime;
		// A duration of zero or less finishes in the first Update; e.g. 0.5 s into a 2 s fade-in
		// gives t 0.25 and fade 0.75.
		float t = m_fadeDuration > 0.0f ? Mathf.Clamp01(m_fadeTime / m_fadeDuration) : 1.0f;
		m_fade = Mathf.Lerp(m_fadeFrom, m_fadeTo, t);

		if (t >= 1.0f)
		{
			m_fading = false;
			// The callback is cleared before it runs, so a new fade started from it keeps its own
			// callback.
			Action onFadeEnd = m_onFadeEnd;
			m_onFadeEnd = null;
			if (onFadeEnd != null)
				onFadeEnd();
		}
	}
}
