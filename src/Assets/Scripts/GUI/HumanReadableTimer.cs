/*
 * Counts down to an absolute UTC end time set by setDuration. Each frame while active, a target is
 * scaled by the playfield camera's zoom. When selfHandledTimer is set, Update also computes the
 * time left and refreshes the text, slider and filled image whenever the seconds component
 * changes. Once the end time has passed, it sends OnTimerExpired upward and deactivates itself.
 * The static formatTime helpers build localized strings with at most two non-zero time units,
 * using the separator terms below.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class HumanReadableTimer : MonoBehaviour
{
	/// <summary>
	/// Localization term keys for the unit suffix after each number.
	/// </summary>
	private const string daySeparatorTerm = "Other/Human Readable Timer/Day separator";
	private const string hourSeparatorTerm = "Other/Human Readable Timer/Hour separator";
	private const string minuteSeparatorTerm = "Other/Human Readable Timer/Minute separator";
	private const string secondSeparatorTerm = "Other/Human Readable Timer/Second separator";
	
	
	[Header("Camera distance")]
	[Range(-10, 10)]
	public float m_camDistanceToZoomMultiplier;
	[Range(-100, 100)]
	public float m_camDistanceToZoomOffset = 1;
	public Transform m_camDistanceTarget;
	
	[Tooltip("Can be left blank to use the Text component of the containing GameObject automatically")]
	public Text textFieldToUpdate;
	public Slider timerSliderToUpdate;
    public bool sliderWholeNumbers = true;

    public Image filledImageToUpdate;
	public Image icon;
	public CanvasGroup canvasGroup;

	[Tooltip("Clear this flag if you want to update the time manually")]
	public bool selfHandledTimer;
	public bool reversedLikeAProgressBar;

	[Tooltip("Timer will start at game start, no matter if the GameObject is inactive")]
	public int debugSeconds = 0;
	
	/// <summary>
	/// Only setDuration sets this; Update clears it once the end time has passed.
	/// </summary>
	private bool active = false;
	private int lastSeconds = 0;
    /// <summary>
    /// Absolute UTC moment at which the countdown reaches zero.
    /// </summary>
    private DateTime timeStamp = default(DateTime);
    /// <summary>
    /// Whole-second duration from the last setDuration, used as the denominator for the image fill.
    /// </summary>
    private int totalSeconds;

	void Start()
	{
		if(!textFieldToUpdate)
		{
			textFieldToUpdate = GetComponent<Text>();
		}
		
		if(!timerSliderToUpdate)
		{
			timerSliderToUpdate = GetComponent<Slider>();
		}

		//debug initialisation
		if(totalSeconds == 0 && debugSeconds != 0)
		{
			setDuration((float)debugSeconds);
		}
	}

    void Update()
    {
        if (!active)
        {
            return;
        }

		// Zoom scaling runs for every active timer, including timers updated by hand.
		setZoomLevel();

        if (!selfHandledTimer)
        {
            return;
        }

        TimeSpan timeLeft = timeStamp - DateTime.UtcNow;

        // After expiring, this frame still runs the refresh below once more, and that refresh
        // shows zero.
        if (timeLeft.TotalSeconds < 0)
        {
            active = false;

            if (textFieldToUpdate)
            {
                // The message is sent from the text field's GameObject up through its parents, and
                // a missing receiver is allowed.
                textFieldToUpdate.SendMessageUpwards("OnTimerExpired", SendMessageOptions.DontRequireReceiver);
            }
        }

        // Only the seconds component (within a minute) is compared, so the fields are redrawn
        // about once per second rather than every frame.
        if (lastSeconds != timeLeft.Seconds)
        {
            if (timeLeft.TotalSeconds < 0)
            {
                // A negative remainder is clamped to zero before display.
                timeLeft -= timeLeft;
            }

            lastSeconds = timeLeft.Seconds;

            //Update fields on GUI
            if (textFieldToUpdate)
            {
                textFieldToUpdate.text = formatTime(timeLeft);
            }

            if (timerSliderToUpdate)
            {
                var value = (float) timeLeft.TotalSeconds;
                if (sliderWholeNumbers)
                {
                    value = Mathf.FloorToInt(value);
                }

                // Reversed sliders fill up instead of draining: with max 60 and 45 seconds left,
                // the value is 15.
                timerSliderToUpdate.value = (reversedLikeAProgressBar) ? (timerSliderToUpdate.maxValue - value) : value;
            }

            if (filledImageToUpdate && totalSeconds != 0)
            {
                // The time left is truncated before dividing: 45.7 seconds left of 60 gives 45/60
                // = 0.75.
                filledImageToUpdate.fillAmount = (float) (int) timeLeft.TotalSeconds / totalSeconds;
            }
        }
    }

	private void setZoomLevel()
	{
		if(m_camDistanceTarget == null)
		{
			return;
		}
		float lerpValue = Mathf.InverseLerp(BasicSingleton<PlayfieldCameraController>.instance.m_minFOV, BasicSingleton<PlayfieldCameraController>.instance.m_maxFOV, BasicSingleton<PlayfieldCameraController>.instance.m_curFOV);
		float scale = lerpValue * m_camDistanceToZoomMultiplier + m_camDistanceToZoomOffset;
		m_camDistanceTarget.localScale = new Vector3(scale, scale, scale);
	}

    public void setDuration(TimeSpan durationTime)
    {
        // Fractional seconds are dropped before starting.
        setDuration((float) (int) durationTime.TotalSeconds);
    }

    /* Sets the duration starts the countdown. */
    public void setDuration(float durationSeconds)
    {
        timeStamp = DateTime.UtcNow.AddSeconds(durationSeconds);
        active = true;
        // -1 never matches a positive seconds component, so the first Update after this call
        // always redraws.
        lastSeconds = -1;
        totalSeconds = (int) durationSeconds;

        //also set max for timer slider
        if (timerSliderToUpdate)
        {
            timerSliderToUpdate.wholeNumbers = sliderWholeNumbers;
            timerSliderToUpdate.minValue = 0;
            timerSliderToUpdate.maxValue = totalSeconds;
            timerSliderToUpdate.value = (reversedLikeAProgressBar) ? 0 : (1-totalSeconds);
        }
    }

    /* Gets the duration from the starttime and the durationSeconds and starts the countdown. */
    public bool setDuration(DateTime startTimeUtc, float durationSeconds)
    {
        // Zero means the start time is unset, the duration is zero or the end has already passed;
        // the timer is then left untouched and false is returned.
        float remainingDurationSeconds = getDuration(startTimeUtc, durationSeconds);
		if (remainingDurationSeconds == 0)
		{
			return false;
		}
        setDuration(remainingDurationSeconds);

        // Anchors the countdown end to the given start time instead of to the current time.
        timeStamp = startTimeUtc.AddSeconds(durationSeconds);

        //also set max for timer slider
        if(timerSliderToUpdate)
        {
            timerSliderToUpdate.maxValue = (int)remainingDurationSeconds;
        }
		return true;
    }

    /* Gets the duration until the end time based on the startTime and durationSeconds*/
    public static float getDuration(DateTime startTimeUtc, float durationSeconds)
    {
        // A DateTime with zero ticks is the default value, treated as "no start time".
        if (startTimeUtc.Ticks == 0 || durationSeconds == 0)
        {
            return 0;
        }
        DateTime endTime = startTimeUtc.AddSeconds(durationSeconds);
        if (DateTime.UtcNow >= endTime)
        {
            return 0;
        }
        // While the end is still in the future, this returns the span from start to end.
        return (float)(endTime - startTimeUtc).TotalSeconds;
    }

    /// <summary>
    /// Emits units from days down to seconds, skipping zero units and stopping after two shown
    /// units. For example, 3725 gives 1h then 2m and returns before the 5 seconds; 86460 gives 1d
    /// then 1m. An input of 0 gives "0" with the seconds suffix.
    /// </summary>
    public static string formatTime(int seconds, bool minutesDecimal=false)
	{
        int visibleComps = 0; //this controls how many components will be displayed in the string - 1h 1m= max 2
        string retStr = string.Empty;

        int valToHandle = seconds;

        //Calc days
        int currVal = valToHandle / 86400;
        // Reaching two units after the days step is impossible, so only the hour and minute steps
        // check the cap.
        if (currVal != 0)
        {
            retStr += currVal + I2.Loc.ScriptLocalization.Get(daySeparatorTerm) + " ";
            valToHandle %= 86400;
            visibleComps++;
        }

        //Calc hours
        currVal = valToHandle / 3600;
        if (currVal != 0)
        {
            retStr += currVal + I2.Loc.ScriptLocalization.Get(hourSeparatorTerm) + " ";
            valToHandle %= 3600;
            visibleComps++;
            if(visibleComps == 2)
            {
                return retStr.Trim();
            }
        }

        //Calc Minutes or Minutes if space is left
        if (minutesDecimal)
        {
            float retVal = (float)valToHandle / 60.0f;
            if (retVal != 0)
            {
                retStr += string.Format("{0:0.##}{1}", retVal, I2.Loc.ScriptLocalization.Get(minuteSeparatorTerm));
            }
        }
        else //go this route by default
        {
            currVal = valToHandle / 60;
            if (currVal != 0)
            {
                retStr += currVal + I2.Loc.ScriptLocalization.Get(minuteSeparatorTerm) + " ";
                valToHandle %= 60;
                visibleComps++;
                if (visibleComps == 2)
                {
                    return retStr.Trim();
                }
            }

            //Calc Seconds if space is left
            currVal = valToHandle;
            // Zero seconds are only written when the whole input is zero.
            if (currVal != 0 || seconds == 0)
            {
                retStr += currVal + I2.Loc.ScriptLocalization.Get(secondSeparatorTerm);
            }
        }
        return retStr.Trim();
    }
	
	public static string formatTimeSplitSeconds(float seconds)
	{
		// Shows one decimal, e.g. 12.34 becomes "12.3" with the seconds suffix; exactly zero gives
		// an empty string.
		return seconds != 0 ? string.Format("{0:0.0}{1}", seconds, I2.Loc.ScriptLocalization.Get(secondSeparatorTerm)) : string.Empty;
	}

	/// <summary>
	/// Same two-unit cap as the int overload, but days and hours are both shown whenever they are
	/// non-zero; minutes and seconds only fill the remaining slots. For example, 1 day, 0 hours, 5
	/// minutes and 3 seconds gives "1d 5m".
	/// </summary>
	public static string formatTime(TimeSpan timeSpan)
	{
		string retStr = string.Empty;

        int visibleComps = 0; //this controls how many components will be displayed in the string - 1h 1m= max 2

        if (timeSpan.Days != 0)
		{
            visibleComps++;
            retStr += timeSpan.Days + I2.Loc.ScriptLocalization.Get(daySeparatorTerm) + " ";
		}

		if (timeSpan.Hours != 0)
		{
			visibleComps++;
			retStr += timeSpan.Hours + I2.Loc.ScriptLocalization.Get(hourSeparatorTerm) + " ";
		}

		if (visibleComps < 2 && timeSpan.Minutes != 0)
		{
			visibleComps++;
			retStr += timeSpan.Minutes + I2.Loc.ScriptLocalization.Get(minuteSeparatorTerm) + " ";
		}

		if (visibleComps < 2)
		{
			// Spans under one second still show "0" seconds, so the text is never empty.
			if (timeSpan.Seconds != 0 || (int)timeSpan.TotalSeconds == 0)
			{
				retStr += timeSpan.Seconds + I2.Loc.ScriptLocalization.Get(secondSeparatorTerm);
			}
		}

		return retStr.Trim();
    }
}
