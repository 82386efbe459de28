using UnityEngine;
using UnityEngine.UI;

public class SlowTyper : MonoBehaviour
{
    public bool m_alwaysShowFullText = false;

    public Animator m_animatorToNotify;

    [Header("Animation")]
    [Tooltip("0 means instant")]
    [Range(0f, 0.1f)]
    public float m_typeRate = 0.01f;

    [Range(0.01f, 0.2f)]
    public float m_spectrumBarNewValueRate = 0.05f;
    [Range(0.01f, 0.2f)]
    public float m_spectrumBarRefreshRate = 0.01f;
    [Range(0.01f, 0.2f)]
    public float m_spectrumBarDecayRate = 0.05f;

    [Space(10)]
    public Slider[] m_sliders;

    public Image[] m_fillImages;

    public Sprite[] m_randomWaveSources;
    public Image[] m_randomWaveTargets;

    [Space(10)]
    public Image[] m_spectrumBars;

    [Space(10)]
    public Image m_volumeBar;

    public float m_volumeBar1Value = 0.05f;
    public float m_volumeBar15Value = 0.95f;

    private string m_fullText;

    private Text m_text;
    private bool m_paused = false;
    private float m_fCursor;
    private float m_progressPercent;

    private DarkTonic.MasterAudio.PlaySoundResult m_playSoundResult;

    void Awake()
    {
        m_text = GetComponent<Text>();
    }

    void Update()
    {
        if (m_text == null) { return; }

        // Keep m_animatorToNotify updated with the progress, so other animations can stay synchronized
        if (m_animatorToNotify)
        {
            m_animatorToNotify.SetBool("SlowTyper finished", m_progressPercent >= 1f);
        }

        // Refresh spectrum bars only at given intervals
        if (Mathf.Repeat(Time.time, m_spectrumBarRefreshRate) < Mathf.Repeat(Time.time - Time.deltaTime, m_spectrumBarRefreshRate))
        {
            // Random chance to change all spectrum bars
            bool spectrumBarNewValue = isTypingInProgress() && !m_paused 
                && Mathf.Repeat(Time.time, m_spectrumBarNewValueRate) < Mathf.Repeat(Time.time - Time.deltaTime, m_spectrumBarNewValueRate);
            // A period boundary was crossed this frame when the wrapped time is smaller than last
            // frame's, so the decay fires at most once per frame however many periods passed. With
            // a rate of 0.05, going from 1.04 (0.04) to 1.06 (0.01) fires.
            bool decaySpectrumBarValue = Mathf.Repeat(Time.time, m_spectrumBarDecayRate) < Mathf.Repeat(Time.time - Time.deltaTime, m_spectrumBarDecayRate);
            foreach (var spectrumBar in m_spectrumBars)
            {
                if (spectrumBar == null) { continue; }

                if (decaySpectrumBarValue)
                {
                    spectrumBar.fillAmount = Mathf.Clamp01(spectrumBar.fillAmount - 0.2f);
                }
                // The integer overload excludes the maximum, so this picks 0 or 1 and about half
                // the bars get a new value.
                if (spectrumBarNewValue && Random.Range(0, 2) != 0)
                {
                    // The integer roll gives 0 to 5, so targets are 0, 0.2 … 1.0. Max means a new
                    // value only raises a bar, and decay lowers it by the same 0.2 step.
                    spectrumBar.fillAmount = Mathf.Max(spectrumBar.fillAmount, Random.Range(0, 6) * 0.2f);
                }
            }
        }

        if (string.IsNullOrEmpty(m_fullText))
        {
            m_text.text = string.Empty;
            return;
        }

        // Spectrum bars above still decay while paused, but typing and progress bars freeze.
        if (m_paused) { return; }

        // Debug mode... just show all text
        if (m_typeRate == 0f)
        {
            // Returning here also keeps the deltaTime / m_typeRate step from dividing by zero.
            m_text.text = m_fullText;
            CWUtil.changeCaseIfNeeded(m_text);
            return;
        }

        // Type the message, character by character
        var previousCursor = Mathf.FloorToInt(m_fCursor);

        // Progress the typing animation
        if (m_playSoundResult != null && m_playSoundResult.ActingVariation != null && m_playSoundResult.ActingVariation.VarAudio != null)
        {
            // InverseLerp clamps to 0..1, so a cursor driven by audio stays within 0..Length.
            if (m_playSoundResult.ActingVariation.VarAudio.isPlaying && m_playSoundResult.ActingVariation.VarAudio.clip != null)
            {
                // progress relative to the audio clip time
                m_fCursor = Mathf.InverseLerp(0, m_playSoundResult.ActingVariation.VarAudio.clip.length, m_playSoundResult.ActingVariation.VarAudio.time) * m_fullText.Length;
            }
            else if (!Mathf.Approximately(m_fCursor, m_fullText.Length))
            {
                // Hit the max when we have run out of vo, rather than by increasing m_fCursor like normal
                m_fCursor = m_fullText.Length;
            }
        }
        else
        {
            // progress relative to the sfx typing time
            m_fCursor += Time.deltaTime / m_typeRate;
        }

        // First workout what the current cursor is
        var currentCursor = Mathf.FloorToInt(m_fCursor);

        // Workout our current progress
        m_progressPercent = Mathf.Clamp01(m_fCursor / m_fullText.Length);

        // There are still more letters to type
        if (currentCursor < m_fullText.Length)
        {
            // currentCursor is below Length and never negative here, so Substring stays in range.
            // "|" is the visible typing cursor.
            m_text.text = m_alwaysShowFullText ? m_fullText : m_fullText.Substring(0, currentCursor) + "|";
            CWUtil.changeCaseIfNeeded(m_text);
        }
        // The cursor has reached the end from being the same as the previous cursor
        else if (previousCursor < m_fullText.Length)
        {
            // Runs only on the frame the cursor crosses the end, so later frames don't rewrite the
            // text.
            m_text.text = m_fullText;
            CWUtil.changeCaseIfNeeded(m_text);
        }

        // update any sliders with the new progressPercentage
        foreach (var slider in m_sliders)
        {
            if (slider != null)
            {
                slider.normalizedValue = m_progressPercent;
            }
        }
        foreach (var fillImage in m_fillImages)
        {
            if (fillImage != null)
            {
                fillImage.fillAmount = m_progressPercent;
            }
        }
    }

    public void setText(string newText, DarkTonic.MasterAudio.PlaySoundResult playSoundResult, bool autoStart = true)
    {
        m_playSoundResult = playSoundResult;

        // Begin animation
        m_fullText = newText;
        m_fCursor = 0;
        // With autoStart false, typing waits for resume().
        m_paused = !autoStart;

        // Animate text appearance
        if (m_text != null && !string.IsNullOrEmpty(m_fullText))
        {
            if (m_typeRate == 0)
            {
                m_text.text = m_fullText;
                CWUtil.changeCaseIfNeeded(m_text);
                m_progressPercent = 1f;
            }
            else
            {
                m_text.text = m_alwaysShowFullText ? m_fullText : string.Empty;
                CWUtil.changeCaseIfNeeded(m_text);
                m_progressPercent = 0f;
            }
        }

        // Generate random wave
        if (m_randomWaveSources.Length > 0 && m_randomWaveTargets.Length > 0)
        {
            // Choose a random sprite
            var newSprite = m_randomWaveSources[Random.Range(0, m_randomWaveSources.Length)];

            // Assign it to all random wave targets
            foreach (var randomWaveTarget in m_randomWaveTargets)
            {
                if (randomWaveTarget)
                {
                    randomWaveTarget.sprite = newSprite;
                }
            }
        }

        // Generate random volume bar
        if (m_volumeBar)
        {
            // The integer roll is 1 to 15, so rand runs from 1/15 to 1. A roll of 15 fills the bar
            // completely instead of lerping to m_volumeBar15Value. A roll of 8 gives 0.533, so the
            // fill is 0.05 + 0.9 × 0.533 ≈ 0.53.
            float rand = Random.Range(1, 16) / 15f; // 1-15
            if (rand != 1f)
            {
                // Lerp between 1 and 15, according to rand
                rand = Mathf.Lerp(m_volumeBar1Value, m_volumeBar15Value, rand);
            }
            m_volumeBar.fillAmount = rand;
        }
    }

    public void pause()
    {
        m_paused = true;
    }

    public void resume()
    {
        m_paused = false;
    }

    public void skipTyping()
    {
        if (!string.IsNullOrEmpty(m_fullText))
        {
            // Stop any sound playing
            if (m_playSoundResult != null && m_playSoundResult.ActingVariation != null && m_playSoundResult.ActingVariation.VarAudio != null &&
                m_playSoundResult.ActingVariation.VarAudio.isPlaying)
            {
                m_playSoundResult.ActingVariation.FadeOutNow(0.1f);
                // With no sound result, Update falls back to time-based progress, which is already
                // at the end.
                m_playSoundResult = null;
            }

            m_fCursor = m_fullText.Length;
            m_text.text = m_fullText;
            CWUtil.changeCaseIfNeeded(m_text);
            m_progressPercent = 1f;
        }
    }

    public bool isTypingInProgress()
    {
        // Floor keeps a cursor just below Length counted as still typing.
        return !string.IsNullOrEmpty(m_fullText) && Mathf.FloorToInt(m_fCursor) < m_fullText.Length;
    }
}
