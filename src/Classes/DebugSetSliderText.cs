/*
 * Shows a slider's normalised value as a whole number between zero and maxValue.
 */
using UnityEngine;
using UnityEngine.UI;

public class DebugSetSliderText : MonoBehaviour {

	public Text text;
	public int maxValue = 300000;

	public void updateUraniumText(float normalizedValue) {
		if (!!text) {
			// The scaled value is rounded and clamped, e.g. 0.99 × 300000 × 1.012123 ≈ 300601,
			// which is clamped to 300000.
			text.text = (Mathf.Clamp(Mathf.RoundToInt(1.012123f * normalizedValue * maxValue), 0, maxValue)).ToString();
		}
	}

}
